/*
 * Keeps a dead zombie still while its death finishes: each update zeroes velocity, still runs
 * collision against the level, calls FinishDeath and reports Dead.
 */
using System;
using Microsoft.Xna.Framework;

namespace Abducted
{
    class DeadAction : BaseAction
    {
        public override void OnStart(GameLevel level, EnemyZombie zombie)
        {
        }

        public override void OnStop(EnemyZombie zombie)
        {
        }

        public override EnemyZombie.ZombieState Update(GameLevel level, EnemyZombie zombie, TimeSpan ElapsedGameTime, ref ZombieInfo.ZombieData zInfo)
        {
            zombie.Velocity = Vector3.Zero;
            zombie.DoCollideAndUpdate(level, (float)ElapsedGameTime.TotalSeconds);

            zombie.FinishDeath(ElapsedGameTime);

            return EnemyZombie.ZombieState.Dead;
        }
    }
}
