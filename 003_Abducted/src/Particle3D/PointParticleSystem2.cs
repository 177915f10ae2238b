using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Particle3D
{
    /// <summary>
    /// Spark particles, streaked along their flight over the distance covered in the last update.
    /// </summary>
    public class PointParticleSystem2 : ParticleSystem
    {
        public PointParticleSystem2(ContentManager content, string settingsName)
            : base(content, settingsName)
        {
        }

        public override int ParticleType
        {
            get { return 3; }
        }

        protected override void Orient(ref Particle p, float size, out Vector3 center, out Vector3 axis, out float height)
        {
            center = p.Position - p.Velocity * lastElapsed / 2;
            axis = p.Velocity;
            height = size * scale.Y + p.Velocity.Length() * lastElapsed;
        }
    }
}
