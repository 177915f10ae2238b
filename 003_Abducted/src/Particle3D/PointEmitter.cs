/*
 * Places each emitted particle right at the given position with the source's velocity and
 * acceleration; elapsed time, batch number and total are not used.
 */
using System;
using Microsoft.Xna.Framework;

namespace Particle3D
{
    /// <summary>
    /// Emits every particle at the emission point.
    /// </summary>
    public class PointEmitter : ParticleEmitter
    {
        public PointEmitter(ParticleSystem particleSystem)
            : base(particleSystem)
        {
        }

        protected internal override int Emit(TimeSpan elapsed, int number, int total, Vector3 position, Vector3 velocity, Vector3 acceleration)
        {
            return particleSystem.AddParticle(position, velocity, acceleration);
        }
    }
}
