/*
 * Picks a sideways dodge direction for a zombie and keeps it in the dodging state for a fixed
 * time. OnStart casts rays along the stored direction and its opposite against level collision.
 * Depending on which side has a wall and how near it is, it keeps or reverses that direction.
 * Update then counts the timer down each frame and reports Dodging until it runs out, then Idle.
 */
namespace Abducted
{
    using static BSPLoader.Level;
    using Microsoft.Xna.Framework;
    using System;

    internal class DodgeAction : BaseAction
    {
        private float dodgeTime;
        private Vector3 dodgeDirection;
        private Random random = new Random();

        public override void OnStart(GameLevel level, EnemyZombie zombie)
        {

            // A dodge lasts 0.3 seconds; Update subtracts frame time from this and switches to
            // Idle at or below zero.
            this.dodgeTime = 0.3f;
            Ray ray = new Ray(zombie.Position, this.dodgeDirection);
            Vector3 a;
            Vector3 b;
            CollisionPlane plane;
            BSPLoader.Level.CollisionModel model;
            // a receives the forward hit point; plane and model are not used afterwards and are
            // simply reused by the second cast.
            CollisionRoutines.CollisionType outWall1 = CollisionRoutines.GetIntersect(ray, level, out a, out plane, out model);

            ray = new Ray(zombie.Position, -this.dodgeDirection);
            CollisionRoutines.CollisionType outWall2 = CollisionRoutines.GetIntersect(ray, level, out b, out plane, out model);
            if (outWall1 == CollisionRoutines.CollisionType.None && outWall2 == CollisionRoutines.CollisionType.None)
            {
                // Next(0x80) yields 0 to 127 and only 65 to 127 pass, so the direction flips in 63
                // of 128 cases, slightly under half.
                if (random.Next(0x80) > 0x40)
                {
                    this.dodgeDirection = -this.dodgeDirection;
                }
            }
            else
            {
                // At least one side hit a wall here; if the forward side is clear, the current
                // direction is kept.
                if (outWall1 == CollisionRoutines.CollisionType.None)
                {
                    return;
                }
                // Only the forward side hit, so the direction is reversed to move away from that
                // wall.
                if (outWall2 == CollisionRoutines.CollisionType.None)
                {
                    this.dodgeDirection = -this.dodgeDirection;
                    return;
                }
                // Both sides are blocked, so the dodge heads toward the farther wall: a forward
                // hit 2 units away and a backward hit 5 units away flips the direction.
                if (Vector3.DistanceSquared(a, zombie.Position) < Vector3.DistanceSquared(b, zombie.Position))
                {
                    this.dodgeDirection = -this.dodgeDirection;
                }
            }
        }

        public override void OnStop(EnemyZombie zombie)
        {
        }

        public override EnemyZombie.ZombieState Update(GameLevel level, EnemyZombie zombie, TimeSpan ElapsedGameTime, ref ZombieInfo.ZombieData zInfo)
        {
            EnemyZombie.ZombieState newState = EnemyZombie.ZombieState.Dodging;
            // At 60 updates per second each frame removes about 0.0167, so the dodge lasts roughly
            // 18 frames.
            this.dodgeTime -= ((float)ElapsedGameTime.TotalSeconds);
            if (this.dodgeTime <= 0f)
            {
                newState = EnemyZombie.ZombieState.Idle;
            }


            zombie.Velocity = this.dodgeDirection * Vector3.Zero;
            
            return newState;
        }

        private enum DodgeAngle
        {
            Right = 0,
            Left = 1
        }
    }
}
