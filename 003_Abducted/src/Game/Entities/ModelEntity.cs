namespace Abducted
{
    /// <summary>
    /// Ids of the model-like entities decals and sprites are; the values are EntityTypes'.
    /// </summary>
    static class ModelEntity
    {
        public enum EntityTypes
        {
            Decal = global::Abducted.EntityTypes.DecalEntity,
            /// <summary>A BaseSprite (a particle sprite).</summary>
            Sprite = global::Abducted.EntityTypes.ParticleEntity
        }
    }
}
