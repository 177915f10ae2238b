namespace Abducted
{
    /// <summary>
    /// Numbers of the effect parameters of the upgrade station's model.
    /// </summary>
    class EffectSettings
    {
        public enum EffectNames
        {
            Bones,
            View,
            Projection,
            Alpha,
            EyePosition,
            EnvMapTexture,
            ShadowBounds,
            MaxEffectParameters
        }
    }
}
