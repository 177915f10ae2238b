namespace Abducted
{
    /// <summary>
    /// Entity ids the view manager draws by; the values are EntityTypes'.
    /// </summary>
    static class GameEntities
    {
        public static class EntityList
        {
            /// <summary>A BaseSprite (a particle sprite).</summary>
            public const int SPRITE = EntityTypes.ParticleEntity;
            /// <summary>A SpriteInstance.</summary>
            public const int SPRITESHEET = EntityTypes.SpriteEntity;
            public const int SOUND = EntityTypes.SoundEntity;
            /// <summary>A DecalInstance.</summary>
            public const int PROJECTOR = EntityTypes.DecalEntity;
            /// <summary>A BaseProp (a dynamic model).</summary>
            public const int PROP = EntityTypes.DynamicModelEntity;
            public const int DOOR = EntityTypes.DoorEntity;
            public const int UPGRADE_STATION = EntityTypes.UpgradeStation;
            public const int PUSH_SWITCH = EntityTypes.SwitchEntity;
            public const int SPAWNER = EntityTypes.SpawnerEntity;
        }
    }
}
