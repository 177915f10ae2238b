using System;
using Microsoft.Xna.Framework;

namespace Particle3D
{
    /// <summary>
    /// Spreads the particles evenly from the emission point to the end point passed as the velocity.
    /// </summary>
    public class LineEmitter : ParticleEmitter
    {
        public LineEmitter(ParticleSystem particleSystem)
            : base(particleSystem)
        {
        }

        protected internal override int Emit(TimeSpan elapsed, int number, int total, Vector3 position, Vector3 velocity, Vector3 acceleration)
        {
            float amount = total > 1 ? (float)number / (total - 1) : 0;
            return particleSystem.AddParticle(Vector3.Lerp(position, velocity, amount), Vector3.Zero, acceleration);
        }
    }
}
