/*
 * Spawns each hit particle at the hit position with the given velocity plus a random sideways and
 * vertical push, each its range times a factor in [-1, 1).
 */
using System;
using Microsoft.Xna.Framework;

namespace Particle3D
{
    /// <summary>
    /// Sprays particles from a hit along the velocity, each pushed randomly sideways and up or down.
    /// </summary>
    public class HitEmitter : ParticleEmitter
    {
        public float SidewaysVelocityRange;
        public float VerticalVelocityRange;

        public HitEmitter(ParticleSystem particleSystem)
            : base(particleSystem)
        {
        }

        protected internal override int Emit(TimeSpan elapsed, int number, int total, Vector3 position, Vector3 velocity, Vector3 acceleration)
        {
            // Sideways is perpendicular to the velocity and to up; for a zero or vertical velocity
            // the cross product is zero and world right is used.
            Vector3 sideways = Vector3.Cross(velocity, Vector3.Up);
            sideways = sideways == Vector3.Zero ? Vector3.Right : Vector3.Normalize(sideways);
            Vector3 spread = sideways * SidewaysVelocityRange * (float)(ParticleSystem.random.NextDouble() * 2 - 1)
                + Vector3.Up * VerticalVelocityRange * (float)(ParticleSystem.random.NextDouble() * 2 - 1);
            return particleSystem.AddParticle(position, velocity + spread, acceleration);
        }
    }
}
