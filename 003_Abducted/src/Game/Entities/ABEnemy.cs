namespace Abducted
{
    /// <summary>
    /// Enemy kinds by their look, as ZombieModel names them; the values are EnemyManager.EnemyModelType's model ids.
    /// </summary>
    static class ABEnemy
    {
        public enum EnemyType
        {
            HELI = EnemyManager.EnemyModelType.Copter,
            ROBOT = EnemyManager.EnemyModelType.Mech,
            SKELETON = EnemyManager.EnemyModelType.Skeleton,
            CYCLOPS = EnemyManager.EnemyModelType.Wraith,
            BOSS_KING = EnemyManager.EnemyModelType.Grunt,
            JACK = EnemyManager.EnemyModelType.SteamJack,
            COPTER = EnemyManager.EnemyModelType.Copter2,
            BUZZ = EnemyManager.EnemyModelType.Mechanic,
            BOSS_CYCLOPS = EnemyManager.EnemyModelType.Boss
        }
    }
}
