/*
 * Runs a per-zombie cover routine as a small state machine: the zombie retreats to its cover
 * position, waits there for a random 1 to 3 seconds, then attacks the closest player for another 1
 * to 3 seconds before retreating again. OnStart resets the routine to Searching, which the next
 * Update turns straight into Retreating. Each Update writes the movement goal into the caller's
 * zInfo.target and picks a run or idle animation from horizontal speed. Update has a single
 * return, so it always reports the Cover state.
 */
using System;
using Microsoft.Xna.Framework;

namespace Abducted
{
    class CoverAction : BaseAction
    {
        /// <summary>
        /// Each action instance has its own generator, so zombies draw their timers independently.
        /// </summary>
        Random random = new Random();

        enum Behavior
        {
            Attacking,
            Retreating,
            Waiting,
            Searching
        };

        /// <summary>
        /// Seconds left in the current Waiting or Attacking phase; each phase change sets it to a
        /// new random value.
        /// </summary>
        float waitTime;
        Behavior behavior;

        public override void OnStart(GameLevel level, EnemyZombie zombie)
        {
            behavior = Behavior.Searching;
        }

        public override void OnStop(EnemyZombie zombie)
        {
        }

        public override EnemyZombie.ZombieState Update(GameLevel level, EnemyZombie zombie, TimeSpan ElapsedGameTime,
                                                       ref ZombieInfo.ZombieData zInfo)
        {
            PlayerModel closestPlayer = zombie.GetClosestPlayer();
            // Searching only lasts until this check, so the Retreating branch below runs in the
            // same call.
            if (behavior == Behavior.Searching)
            {
                behavior = Behavior.Retreating;
            }
            if (behavior == Behavior.Retreating)
            {
                zInfo.target = zombie.CoverPosition;
                // Compares squared distances, so 20 * 20 = 400 means the zombie counts as in cover
                // within 20 units.
                if (Vector3.DistanceSquared(zombie.Position, zombie.CoverPosition) < 20 * 20)
                {
                    behavior = Behavior.Waiting;
                    // NextDouble is in [0, 1), so the wait falls in [1, 3); a draw of 0.5 gives 2
                    // seconds.
                    waitTime = 1 + (float) random.NextDouble() * 2;
                }
            }
            else if (behavior == Behavior.Waiting)
            {
                // Targeting its own position keeps the zombie in place while it waits.
                zInfo.target = zombie.Position;
                waitTime -= (float) ElapsedGameTime.TotalSeconds;
                if (waitTime <= 0)
                {
                    behavior = Behavior.Attacking;
                    waitTime = 1 + (float) random.NextDouble() * 2;
                }
            }
            else if (behavior == Behavior.Attacking)
            {
                zInfo.target = closestPlayer.Position;
                // Fires only with line of sight, but the timer below counts down either way, so
                // the attack phase ends on time even when the player stays hidden.
                if (zombie.CheckLOS(level, closestPlayer))
                {
                    zombie.DoAttack(closestPlayer.Position, true, ElapsedGameTime);
                }
                waitTime -= (float) ElapsedGameTime.TotalSeconds;
                if (waitTime <= 0)
                {
                    behavior = Behavior.Retreating;
                    waitTime = 1 + (float) random.NextDouble() * 2;
                }
            }
            // Only X and Z are used, so vertical motion does not affect the animation choice.
            var velocity = new Vector2(zombie.Velocity.X, zombie.Velocity.Z);
            // Models without an idle clip keep running even when standing still.
            if (velocity.Length() > 0.50f || zombie.no_idle_clip)
            {
                zombie.AnimationPlayer.StartClip(zombie.ZombieModel.run_clip);
                zombie.AnimationPlayer.loopAnimation = true;
            }
            else
            {
                zombie.AnimationPlayer.StartClip(zombie.ZombieModel.idle_clip);
                zombie.AnimationPlayer.loopAnimation = zombie.loop_idle_clip;
            }
            return EnemyZombie.ZombieState.Cover;
        }
    }
}
