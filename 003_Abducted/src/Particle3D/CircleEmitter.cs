using System;
using Microsoft.Xna.Framework;

namespace Particle3D
{
    /// <summary>
    /// Emits NumParticles rings of ParticlesPerFrame particles, one ring a frame, on a level circle
    /// of Radius about the emission point; each particle moves outwards.
    /// </summary>
    public class CircleEmitter : ParticleEmitter
    {
        public float Radius;

        public CircleEmitter(ParticleSystem particleSystem)
            : base(particleSystem)
        {
        }

        protected internal override int Total(TimeSpan elapsed)
        {
            return NumParticles * ParticlesPerFrame;
        }

        protected internal override int Emit(TimeSpan elapsed, int number, int total, Vector3 position, Vector3 velocity, Vector3 acceleration)
        {
            float angle = MathHelper.TwoPi * (number % ParticlesPerFrame) / ParticlesPerFrame;
            Vector3 offset = new Vector3((float)Math.Cos(angle), 0, (float)Math.Sin(angle)) * Radius;
            return particleSystem.AddParticle(position + offset, velocity, acceleration, angle);
        }
    }
}
