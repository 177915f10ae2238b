/*
 * Gives each kind of game entity a fixed integer code, from 0 for the base entity up to 25 for
 * InfoTarget.
 */
namespace Abducted
{
    /// <summary>
    /// Holds only constants: 26 distinct values running 0 through 25 with no gaps or repeats, so
    /// changing one alters which kind every stored or compared code stands for.
    /// </summary>
    class EntityTypes
    {
        public const int BaseEntity = 0;
        public const int StaticModelEntity = 1;
        public const int DynamicModelEntity = 2;
        public const int PlatformEntity = 3;
        public const int SpriteEntity = 4;
        public const int DoorEntity = 5;
        public const int CounterEntity = 6;
        public const int TriggerEntity = 7;
        public const int TimerEntity = 8;
        public const int SpawnerEntity = 9;
        public const int AutoSaveEntity = 10;
        public const int GameText = 11;
        public const int DecalEntity = 12;
        public const int ParticleEntity = 13;
        public const int UpgradeStation = 14;
        public const int SoundEntity = 15;
        public const int PointViewControl = 16;
        public const int ScriptedSequence = 17;
        public const int EnemySpawnPoint = 18;
        public const int ScriptedPlayer = 19;
        public const int ArenaController = 20;
        public const int SwitchEntity = 21;
        public const int GamePickup = 22;
        public const int DoorControl = 23;
        public const int SquadTimer = 24;
        public const int InfoTarget = 25;
    }
}
