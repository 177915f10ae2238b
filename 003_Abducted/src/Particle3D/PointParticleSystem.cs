using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Particle3D
{
    /// <summary>
    /// Camera facing particles that grow or shrink, spin and fade over their life (smoke, fire, sparks).
    /// </summary>
    public class PointParticleSystem : ParticleSystem
    {
        public PointParticleSystem(ContentManager content, string settingsName)
            : base(content, settingsName)
        {
        }

        public override int ParticleType
        {
            get { return 1; }
        }

        public DepthStencilState DepthFormat
        {
            get { return depth; }
            set { depth = value; }
        }

        /// <summary>Multiplies the size of every particle.</summary>
        public void ScaleSize(float size)
        {
            scale = new Vector2(size);
        }
    }
}
