/*
 * Drives an enemy in the idle state. Each update zeroes its velocity, runs collision, picks a run
 * or idle animation, and switches to Attacking once the closest player is in line of sight.
 */
using System;

using Microsoft.Xna.Framework;

namespace Abducted
{
    class IdleAction : BaseAction
    {
        public override void OnStart(GameLevel level, EnemyZombie zombie)
        {

        }
        public override void OnStop(EnemyZombie zombie)
        {
        }
        public override EnemyZombie.ZombieState Update(GameLevel level, EnemyZombie zombie,
            TimeSpan ElapsedGameTime, ref ZombieInfo.ZombieData zInfo)
        {
            zombie.Velocity = Vector3.Zero;
            zombie.DoCollideAndUpdate(level, (float)ElapsedGameTime.TotalSeconds);
            // Collision can leave a non-zero velocity, for example when the enemy is pushed.
            // Horizontal speed above 0.5, or a model flagged no_idle_clip, plays the looping run
            // clip instead of the idle clip.
            if (new Vector2(zombie.Velocity.X, zombie.Velocity.Z).Length() > 0.5f || zombie.no_idle_clip)
            {
                zombie.AnimationPlayer.StartClip(zombie.ZombieModel.run_clip);
                zombie.AnimationPlayer.loopAnimation = true;
            }
            else
            {
                zombie.AnimationPlayer.StartClip(zombie.ZombieModel.idle_clip);
                zombie.AnimationPlayer.loopAnimation = zombie.loop_idle_clip;
            }

            if (zombie.CheckLOS(level, zombie.GetClosestPlayer()))
            {
                return EnemyZombie.ZombieState.Attacking;
            }
            return EnemyZombie.ZombieState.Idle;
        }
    }
}
