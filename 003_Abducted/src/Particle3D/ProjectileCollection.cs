/*
 * Keeps a fixed pool of projectiles that share one optional sprite system and one set of trail
 * emitters. Allocate searches round-robin for a disabled projectile, starting at the slot after
 * the last one handed out, and restarts it with the new motion. Update steps only the enabled
 * projectiles and passes each of them the shared trails.
 */
using System;
using Microsoft.Xna.Framework;

namespace Particle3D
{
    /// <summary>
    /// A pool of projectiles sharing one sprite system and trail emitters; moved and trailed each update.
    /// When all are in flight the next one in turn is taken over.
    /// </summary>
    public class ProjectileCollection
    {
        Projectile[] projectiles;
        ParticleSystem sprite;
        EmitterCollection[] trails;
        int next;

        public ProjectileCollection(int maxProjectiles, ParticleSystem sprite, params EmitterCollection[] trails)
        {
            projectiles = new Projectile[maxProjectiles];
            for (int i = 0; i < maxProjectiles; i++)
                projectiles[i] = new Projectile();
            this.sprite = sprite;
            this.trails = trails;
        }

        /// <summary>
        /// Chains to the main constructor with a null sprite, so these projectiles leave only
        /// trails.
        /// </summary>
        public ProjectileCollection(int maxProjectiles, params EmitterCollection[] trails)
            : this(maxProjectiles, null, trails)
        {
        }

        public IBaseProjectile Allocate(Vector3 position, Vector3 velocity, Vector3 acceleration)
        {
            // If every projectile is enabled, the search finds none and the slot at next is
            // restarted, which cuts that projectile short.
            int index = next;
            for (int n = 0; n < projectiles.Length; n++)
            {
                if (!projectiles[(next + n) % projectiles.Length].Enabled)
                {
                    index = (next + n) % projectiles.Length;
                    break;
                }
            }
            // With 4 slots, next at 3, slot 3 busy and slot 0 free, index becomes 0 and next
            // becomes 1.
            next = (index + 1) % projectiles.Length;
            projectiles[index].Start(sprite, position, velocity, acceleration);
            return projectiles[index];
        }

        public void Update(TimeSpan elapsedGameTime)
        {
            foreach (Projectile projectile in projectiles)
            {
                if (projectile.Enabled)
                    projectile.Update(elapsedGameTime, trails);
            }
        }
    }
}
