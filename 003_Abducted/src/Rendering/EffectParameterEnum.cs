namespace Abducted
{
    /// <summary>
    /// Numbers of the effect parameters of animated props.
    /// </summary>
    enum EffectParameterEnum
    {
        Bones,
        View,
        Projection,
        Alpha,
        EyePosition,
        EnvmapTexture,
        Brightness,
        MaxParams
    }
}
