/*
 * Runs the particle systems against a content manager that returns one fixed settings object. The
 * tests check three things: particles retire after Duration unless UpdateAge refreshes them; a
 * continuous emitter spends its NumParticles budget ParticlesPerFrame at a time; and a projectile
 * moves, keeps its sprite alive and leaves trail particles until it is removed.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Particle3D;
using Xunit;

namespace Abducted.Tests
{
    public class ParticleTests
    {
        // hands out the settings for any asset name; textures and effects are loaded only by LoadContent
        class SettingsContent : ContentManager
        {
            readonly ParticleSettings settings;
            public SettingsContent(ParticleSettings settings) : base(new GameServiceContainer()) { this.settings = settings; }
            /// <summary>
            /// Casting through object lets the single settings object be returned for any T. A
            /// request for any other asset type would throw InvalidCastException.
            /// </summary>
            public override T Load<T>(string assetName) { return (T)(object)settings; }
        }

        static PointParticleSystem System(int maxParticles)
        {
            return new PointParticleSystem(new SettingsContent(new ParticleSettings { MaxParticles = maxParticles, Duration = 1 }), "Particles/Test");
        }

        /// <summary>
        /// At 0.6 s per step against a Duration of 1 s, one step leaves a particle alive and two
        /// steps (1.2 s) retire it.
        /// </summary>
        static readonly TimeSpan Step = TimeSpan.FromSeconds(0.6);

        [Fact]
        public void ParticlesAgeAndRetireUnlessKeptAlive()
        {
            PointParticleSystem system = System(4);
            int kept = system.AddParticle(Vector3.Zero, Vector3.Zero, Vector3.Zero);
            int left = system.AddParticle(Vector3.Zero, Vector3.Zero, Vector3.Zero);
            Assert.NotEqual(kept, left);

            system.Update(Step);
            // This refreshes kept after the first step, so at the second step kept is 0.6 s old
            // while left is 1.2 s old.
            system.UpdateAge(kept);
            Assert.True(system.CheckAge(left));
            system.Update(Step);

            Assert.False(system.CheckAge(left));
            Assert.True(system.CheckAge(kept));
        }

        [Fact]
        public void ContinuousEmitterSpreadsEmissionOverFrames()
        {
            PointParticleSystem system = System(5);
            EmitterCollection emitters = new EmitterCollection(new PointEmitter(system) { NumParticles = 5, ParticlesPerFrame = 2 });
            int[] first = new int[1];

            // The first index handed out is 0. With 2 particles per frame, slots 0 and 1 are live
            // now and slot 2 is not yet.
            emitters.AddParticles(TimeSpan.Zero, Vector3.Zero, Vector3.Zero, Vector3.Zero, first);
            Assert.Equal(0, first[0]);
            Assert.True(system.CheckAge(1));
            Assert.False(system.CheckAge(2));

            emitters.Update(Step);
            emitters.Update(Step);
            // Two more updates emit slots 2 and 3, then the last one, slot 4, of the budget of 5.
            Assert.True(system.CheckAge(4));
        }

        [Fact]
        public void ProjectileMovesKeepsItsSpriteAndLeavesTrail()
        {
            BillboardParticleSystem sprite = new BillboardParticleSystem(new SettingsContent(new ParticleSettings { MaxParticles = 1, Duration = 1 }), "Particles/Shot");
            PointParticleSystem trail = System(50);
            ProjectileCollection projectiles = new ProjectileCollection(2, sprite, new EmitterCollection(new TrailEmitter(trail, 10)));

            IBaseProjectile projectile = projectiles.Allocate(Vector3.Zero, Vector3.UnitX * 100, Vector3.Zero);
            for (int i = 0; i < 4; i++)
            {
                projectiles.Update(Step);
                sprite.Update(Step);
            }
            // Four steps of 0.6 s are 2.4 s, and at 100 units per second along x that puts the
            // projectile at x = 240.
            Assert.Equal(240f, ((Projectile)projectile).Position.X, 3);
            Assert.True(sprite.CheckAge(0));
            // A trail particle in slot 20 is live after the flight.
            Assert.True(trail.CheckAge(20));

            // Removing the projectile disables it and retires its sprite's particle in slot 0.
            projectile.Remove(Vector3.Zero, Vector3.Zero);
            Assert.False(projectile.Enabled);
            Assert.False(sprite.CheckAge(0));
        }
    }
}
