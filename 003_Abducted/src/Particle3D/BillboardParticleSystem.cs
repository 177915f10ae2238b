using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Particle3D
{
    /// <summary>
    /// Animated sprite particles (a sheet of frames), stretched along their direction when they have one.
    /// </summary>
    public class BillboardParticleSystem : ParticleSystem
    {
        public BillboardParticleSystem(ContentManager content, string settingsName)
            : base(content, settingsName)
        {
        }

        public override int ParticleType
        {
            get { return 0; }
        }

        public DepthStencilState depthFormat
        {
            get { return depth; }
            set { depth = value; }
        }

        /// <summary>The texture holds xFrames by yFrames frames, played at frameRate a second.</summary>
        public void SetAnimationParameters(int xFrames, int yFrames, float frameRate)
        {
            this.xFrames = xFrames;
            this.yFrames = yFrames;
            this.frameRate = frameRate;
        }

        /// <summary>Scales the width (x) and height (y) of the quads.</summary>
        public void SetScale(float x, float y)
        {
            scale.X = x;
            scale.Y = y;
        }

        /// <summary>An immortal particle does not age until set mortal again.</summary>
        public void SetImmortal(int index, bool immortal)
        {
            particles[index].Immortal = immortal;
        }
    }
}
