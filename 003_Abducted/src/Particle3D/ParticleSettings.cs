using Microsoft.Xna.Framework;

namespace Particle3D
{
    /// <summary>
    /// The look and motion of a particle system, loaded from content (e.g. "Particles/ExplosionSettings").
    /// </summary>
    public class ParticleSettings
    {
        public string TextureName;
        public string EffectName;
        /// <summary>
        /// Sets the size of the system's particle pool.
        /// </summary>
        public int MaxParticles = 100;
        /// <summary>Life of a particle in seconds, lengthened by up to DurationRandomness of itself.</summary>
        public float Duration = 1;
        public float DurationRandomness;
        /// <summary>How much of the emitter's velocity the particle takes.</summary>
        public float EmitterVelocitySensitivity = 1;
        /// <summary>
        /// Each Min/Max pair bounds a per-particle value; equal bounds give every particle the same
        /// value.
        /// </summary>
        public float MinHorizontalVelocity;
        public float MaxHorizontalVelocity;
        public float MinVerticalVelocity;
        public float MaxVerticalVelocity;
        public Vector3 Gravity;
        public Color MinColor = Color.White;
        public Color MaxColor = Color.White;
        public float MinRotateSpeed;
        public float MaxRotateSpeed;
        public float MinStartSize = 1;
        public float MaxStartSize = 1;
        public float MinEndSize = 1;
        public float MaxEndSize = 1;
        /// <summary>
        /// False leaves the system on its default blending.
        /// </summary>
        public bool AdditiveBlend;
    }
}
