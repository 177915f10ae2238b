namespace Abducted
{
    /// <summary>
    /// A group of enemies spawned together, one enemy model type per member.
    /// </summary>
    class EnemyGroup
    {
        public int[] enemyTypes;

        public EnemyGroup(int[] enemyTypes)
        {
            this.enemyTypes = enemyTypes;
        }
    }
}
