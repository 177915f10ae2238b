/*
 * Holds two no-op zombie actions. Their start and stop hooks do nothing, and each Update call
 * returns one fixed state: Spawning for SpawnAction and Retreating for RetreatAction. The zombie
 * therefore stays in that state for as long as the action runs.
 */
using System;

namespace Abducted
{
    internal class SpawnAction : BaseAction
    {
        public override void OnStart(GameLevel level, EnemyZombie zombie)
        { }

        public override void OnStop(EnemyZombie zombie)
        { }

        public override EnemyZombie.ZombieState Update(GameLevel level, EnemyZombie zombie, TimeSpan ElapsedGameTime, ref ZombieInfo.ZombieData zInfo)
        {
            return EnemyZombie.ZombieState.Spawning;
        }
    }

    internal class RetreatAction : BaseAction
    {
        public override void OnStart(GameLevel level, EnemyZombie zombie)
        { }

        public override void OnStop(EnemyZombie zombie)
        { }

        public override EnemyZombie.ZombieState Update(GameLevel level, EnemyZombie zombie, TimeSpan ElapsedGameTime, ref ZombieInfo.ZombieData zInfo)
        {
            return EnemyZombie.ZombieState.Retreating;
        }        
    }
}
