using System;
using Microsoft.Xna.Framework;

namespace Particle3D
{
    /// <summary>
    /// Spawns particles into one system: NumParticles an emission, at most ParticlesPerFrame a frame
    /// when Continuous, all at once otherwise. The shape of the emission is the subclass's.
    /// </summary>
    public abstract class ParticleEmitter
    {
        public int NumParticles = 1;
        public int ParticlesPerFrame = 1;
        public bool Continuous = true;

        protected internal ParticleSystem particleSystem;

        protected ParticleEmitter(ParticleSystem particleSystem)
        {
            this.particleSystem = particleSystem;
        }

        /// <summary>Particles one emission holds.</summary>
        protected internal virtual int Total(TimeSpan elapsed)
        {
            return NumParticles;
        }

        /// <summary>Spawns particle number of total; returns its index in the system.</summary>
        protected internal abstract int Emit(TimeSpan elapsed, int number, int total, Vector3 position, Vector3 velocity, Vector3 acceleration);
    }
}
