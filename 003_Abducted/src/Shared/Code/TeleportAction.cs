/*
 * A zombie action with empty start and stop handlers whose Update returns Teleporting on every
 * call, ignoring the level, elapsed time and zombie data it receives.
 */
using System;

namespace Abducted
{
    class TeleportAction : BaseAction
    {
        public override void OnStart(GameLevel level, EnemyZombie zombie)
        {
        }
        public override void OnStop(EnemyZombie zombie)
        {
        }

        public override EnemyZombie.ZombieState Update(GameLevel level, EnemyZombie zombie, TimeSpan ElapsedGameTime, ref ZombieInfo.ZombieData zInfo)
        {
            return EnemyZombie.ZombieState.Teleporting;
        }
    }
}
