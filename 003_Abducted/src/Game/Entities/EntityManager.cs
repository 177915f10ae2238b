namespace Abducted
{
    /// <summary>
    /// Entity ids as the entity manager names them; the values are EntityTypes'.
    /// </summary>
    static class EntityManager
    {
        public static class EntityType
        {
            public const int EnemySpawner = EntityTypes.SpawnerEntity;
        }
    }
}
