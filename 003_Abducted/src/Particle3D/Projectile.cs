/*
 * Moves one pooled projectile with simple Euler steps, keeps an optional sprite particle on it and
 * feeds its motion to the trail emitters on each update. Start must run first. Remove disables the
 * projectile and retires its sprite particle, so the pool can reuse the slot.
 */
using System;
using Microsoft.Xna.Framework;

namespace Particle3D
{
    /// <summary>
    /// A moving source of particles: an optional sprite kept on it and trails left behind it.
    /// </summary>
    public class Projectile : IBaseProjectile
    {
        public Vector3 Position, Velocity, Acceleration, Direction;
        bool enabled;
        ParticleSystem sprite;
        int spriteIndex;

        public bool Enabled
        {
            get { return enabled; }
        }

        internal void Start(ParticleSystem sprite, Vector3 position, Vector3 velocity, Vector3 acceleration)
        {
            enabled = true;
            this.sprite = sprite;
            Position = position;
            Velocity = velocity;
            Acceleration = acceleration;
            // Normalize cannot make a zero vector unit length, so the direction stays zero.
            Direction = velocity == Vector3.Zero ? Vector3.Zero : Vector3.Normalize(velocity);
            if (sprite != null)
            {
                // The sprite particle gets no motion of its own; Update repositions it every
                // frame.
                spriteIndex = sprite.AddParticle(position, Vector3.Zero, Vector3.Zero);
                sprite.UpdatePosition(spriteIndex, Position, Direction);
            }
        }

        internal void Update(TimeSpan elapsedGameTime, EmitterCollection[] trails)
        {
            float elapsed = (float)elapsedGameTime.TotalSeconds;
            // Position moves with the old velocity before acceleration is added: velocity 10,
            // acceleration 2 and 0.5 s move it by 5 and leave velocity at 11.
            Position += Velocity * elapsed;
            Velocity += Acceleration * elapsed;
            if (sprite != null)
            {
                sprite.UpdateAge(spriteIndex);
                sprite.UpdatePosition(spriteIndex, Position, Direction);
            }
            foreach (EmitterCollection trail in trails)
                trail.AddParticles(elapsedGameTime, Position, Velocity, Acceleration);
        }

        public void UpdatePosition(Vector3 position, Vector3 direction)
        {
            Position = position;
            Direction = direction;
        }

        public void Remove(Vector3 position, Vector3 direction)
        {
            UpdatePosition(position, direction);
            enabled = false;
            if (sprite != null)
                sprite.Retire(spriteIndex);
        }
    }
}
