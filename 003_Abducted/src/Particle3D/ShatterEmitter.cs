using System;
using Microsoft.Xna.Framework;

namespace Particle3D
{
    /// <summary>
    /// Breaks into pieces that fly out in directions spread evenly around the emission point.
    /// </summary>
    public class ShatterEmitter : ParticleEmitter
    {
        public ShatterEmitter(ParticleSystem particleSystem)
            : base(particleSystem)
        {
        }

        protected internal override int Emit(TimeSpan elapsed, int number, int total, Vector3 position, Vector3 velocity, Vector3 acceleration)
        {
            return particleSystem.AddParticle(position, velocity, acceleration, MathHelper.TwoPi * number / total);
        }
    }
}
