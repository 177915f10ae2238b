using Microsoft.Xna.Framework;

namespace Particle3D
{
    /// <summary>
    /// A projectile's particles (sprite and trails) as the weapon that fired it sees them.
    /// </summary>
    public interface IBaseProjectile
    {
        bool Enabled { get; }
        /// <summary>
        /// Moves the projectile's sprite and trails to position, heading along direction.
        /// </summary>
        void UpdatePosition(Vector3 position, Vector3 direction);
        /// <summary>Ends the projectile at position: its sprite goes, its trail stops.</summary>
        void Remove(Vector3 position, Vector3 direction);
    }
}
