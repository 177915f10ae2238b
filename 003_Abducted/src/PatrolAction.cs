/*
 * Walks a zombie along a chain of path nodes linked by each node's Target. Update is a three-state
 * machine: Moving until the zombie is within 20 units of the current node, then Turning for one
 * second toward the next node, then, for nodes whose Wait exceeds one, Waiting for the rest of
 * that time before moving again. OnStart must run first to take the starting node from the
 * zombie's InitialPathNode. Each update also writes the current node's position into zInfo and
 * picks a run or idle clip from the zombie's speed.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
#endregion

namespace Abducted
{
    #region PatrolAction
    class PatrolAction : BaseAction
    {
        enum PathState
        {
            Moving = 0,
            Turning = 1,
            Waiting = 2,
        }

        #region Local Variables
        PathNode initialPathNode;
        PathNode currentPathNode;

        /// <summary>
        /// startAngle is the heading when a node is reached; endAngle is the wrapped turn amount
        /// from there, not an absolute heading.
        /// </summary>
        float startAngle;
        float endAngle;
        /// <summary>
        /// Counts down the turn and then the remaining wait, in seconds.
        /// </summary>
        float turnTime = 1f;

        PathState pathState;

        #endregion

        #region Methods

        public override void OnStart(GameLevel level, EnemyZombie zombie)
        {
            initialPathNode = zombie.InitialPathNode;
            currentPathNode = initialPathNode;
            pathState = PathState.Moving;
        }

        public override void OnStop(EnemyZombie zombie)
        {
        }

        public override EnemyZombie.ZombieState Update(GameLevel level, EnemyZombie zombie, TimeSpan ElapsedGameTime, ref ZombieInfo.ZombieData zInfo)
        {
            if (pathState == PathState.Moving)
            {
                // Compares squared distance with 20 squared, 400, so no square root is needed.
                if (Vector3.DistanceSquared(zombie.Position, currentPathNode.Position) < 20 * 20)
                {
                    pathState = PathState.Turning;
                    currentPathNode = currentPathNode.Target;
                    startAngle = zombie.direction;

                    Vector3 direction = currentPathNode.Position - zombie.Position;

                    // Atan2(X, Z) gives the heading to the next node measured from +Z; subtracting
                    // the current heading and wrapping gives the turn to make.
                    endAngle = (float)Math.Atan2(direction.X, direction.Z);
                    endAngle = CollisionModel.WrapAngle(endAngle - startAngle);

                    turnTime = 1.0f;
                    zombie.Velocity = Vector3.Zero;
                }
            }
            else if (pathState == PathState.Turning)
            {
                turnTime -= (float)ElapsedGameTime.TotalSeconds;
                if (turnTime <= 0)
                {
                    if (currentPathNode.Wait <= 1)
                    {
                        pathState = PathState.Moving;
                    }
                    else
                    {
                        pathState = PathState.Waiting;
                        // The one-second turn counts toward the node's wait: Wait 3 gives one
                        // second of turning and two of waiting.
                        turnTime = currentPathNode.Wait - 1;
                    }
                }
                // Adding endAngle per elapsed second spreads the turn over the one-second turn
                // time, so the turn is roughly complete when the timer runs out.
                zombie.direction += endAngle * (float)ElapsedGameTime.TotalSeconds;
                zombie.Velocity = Vector3.Zero;
            }
            else if (pathState == PathState.Waiting)
            {
                turnTime -= (float)ElapsedGameTime.TotalSeconds;
                if (turnTime <= 0)
                {
                    pathState = PathState.Moving;
                }
                // Snaps to the exact final heading, removing drift left by the frame-by-frame
                // turn.
                zombie.direction = startAngle + endAngle;
                zombie.Velocity = Vector3.Zero;
            }

            zombie.DoCollideAndUpdate(level, (float)ElapsedGameTime.TotalSeconds);

            if (currentPathNode != null)
            {
                zInfo.target = currentPathNode.Position;
            }
            zInfo.attackDistance = 0;

            // Plays the looping run clip when horizontal speed is above 0.5 or no_idle_clip is
            // set; otherwise the idle clip, looping only if loop_idle_clip is set.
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

            // Returns Idle once there is no current node, and Patroling otherwise.
            return currentPathNode == null ? EnemyZombie.ZombieState.Idle : EnemyZombie.ZombieState.Patroling;
        }
        #endregion
    }
    #endregion
}
