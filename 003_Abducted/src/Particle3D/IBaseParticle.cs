using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Particle3D
{
    /// <summary>
    /// A particle system as the game sees it: particles are added, kept alive by index, aged and drawn.
    /// </summary>
    public interface IBaseParticle
    {
        /// <summary>0 billboard, 1 point, 2 anchored billboard, 3 point (sparks).</summary>
        int ParticleType { get; }
        void LoadContent(GraphicsDevice graphics, ContentManager content);
        void Update(TimeSpan elapsedGameTime);
        void Draw(GameTime gameTime, Vector3 cameraPosition, Matrix view, Matrix projection);
        int AddParticle(Vector3 position, Vector3 velocity, Vector3 acceleration);
        /// <summary>True while the particle at index is alive.</summary>
        bool CheckAge(int index);
        /// <summary>Restarts the age of the particle at index, keeping it alive.</summary>
        void UpdateAge(int index);
    }
}
