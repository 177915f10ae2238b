using Microsoft.Xna.Framework;

namespace Particle3D
{
    /// <summary>
    /// One particle of a system's pool.
    /// </summary>
    public struct Particle
    {
        /// <summary>
        /// Only entries with Active set are live particles of the pool.
        /// </summary>
        public bool Active;
        public bool Immortal;
        public Vector3 Position;
        /// <summary>Second end of an anchored billboard.</summary>
        public Vector3 Anchor;
        public Vector3 Velocity;
        public Vector3 Acceleration;
        /// <summary>Axis the quad is stretched along; zero faces the camera.</summary>
        public Vector3 Direction;
        public Color Color;
        public float Age;
        public float Duration;
        public float BirthTime;
        /// <summary>
        /// StartSize and EndSize are picked per particle from the Min/Max pairs in
        /// ParticleSettings.
        /// </summary>
        public float StartSize;
        public float EndSize;
        public float Rotation;
        public float RotateSpeed;
    }
}
