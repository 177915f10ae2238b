using System;

namespace Abducted
{
    /// <summary>
    /// One state of an enemy's behaviour (idle, patrol, cover, dodge, ...): started, updated each frame, stopped.
    /// </summary>
    abstract class BaseAction
    {
        public abstract void OnStart(GameLevel level, EnemyZombie zombie);

        public abstract void OnStop(EnemyZombie zombie);

        /// <summary>
        /// Runs the action and returns the state the zombie is in afterwards.
        /// </summary>
        public abstract EnemyZombie.ZombieState Update(GameLevel level, EnemyZombie zombie, TimeSpan ElapsedGameTime, ref ZombieInfo.ZombieData zInfo);
    }
}
