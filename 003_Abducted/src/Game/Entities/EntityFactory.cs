namespace Abducted
{
    /// <summary>
    /// Entity ids as the entity factory names them; the values are EntityTypes'.
    /// </summary>
    static class EntityFactory
    {
        public enum EntityType
        {
            /// <summary>An EnemySpawnPoint.</summary>
            SpawnEntity = EntityTypes.EnemySpawnPoint
        }
    }
}
