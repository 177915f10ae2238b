using System;
using Microsoft.Xna.Framework;

namespace Particle3D
{
    /// <summary>
    /// Leaves particlesPerSecond particles along the path a moving source covered in the elapsed time.
    /// </summary>
    public class TrailEmitter : ParticleEmitter
    {
        float particlesPerSecond;

        public TrailEmitter(ParticleSystem particleSystem, float particlesPerSecond)
            : base(particleSystem)
        {
            this.particlesPerSecond = particlesPerSecond;
            Continuous = false;
        }

        protected internal override int Total(TimeSpan elapsed)
        {
            // the fraction of a particle left over is emitted by chance, so the rate holds on average
            return (int)(elapsed.TotalSeconds * particlesPerSecond + ParticleSystem.random.NextDouble());
        }

        protected internal override int Emit(TimeSpan elapsed, int number, int total, Vector3 position, Vector3 velocity, Vector3 acceleration)
        {
            Vector3 behind = velocity * (float)elapsed.TotalSeconds * number / total;
            return particleSystem.AddParticle(position - behind, velocity, acceleration);
        }
    }
}
