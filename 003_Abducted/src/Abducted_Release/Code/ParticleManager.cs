/*
 * Builds and owns the game's particle effects. LoadContent creates each particle system from a
 * named settings asset and wraps systems in emitters. It groups the emitters into
 * EmitterCollection effects and projectile pools, and registers them in the lists that Update and
 * Draw walk each frame. Gameplay code fires an effect through an Add method with a position and,
 * for some effects, a velocity, an index or an int array; the call goes to the matching collection
 * with a zero time span. Index-array variants share that array with the matching Update and Clear
 * methods, and a few systems and collections are also reachable by string key. LoadContent must
 * run before any Add, Update or Draw call, because the fields and pools are only assigned there;
 * Reset empties the lists and dictionaries so that LoadContent can register everything again
 * without duplicate keys.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using Particle3D;

namespace Abducted
{
    /// <summary>
    /// All state is per instance, and every effect field stays null until LoadContent assigns it,
    /// so calling an Add or Update method first throws NullReferenceException.
    /// </summary>
    class ParticleManager
    {
        #region Fields
        /// <summary>
        /// A local variable of the same name in LoadContent hides this field, which is why
        /// LoadContent assigns it through this.sparkEmitter.
        /// </summary>
        private EmitterCollection sparkEmitter;
        private EmitterCollection sparkEmitter2;
        private EmitterCollection wraithHitEmitter;
        private EmitterCollection gSparkEmitter;
        private EmitterCollection lightningSparkEmitter;
        private EmitterCollection woodEmitter;
        private EmitterCollection metalEmitter;
        private EmitterCollection plasmaSparkEmitter;
        private EmitterCollection plasmaSparkEmitter2;
        private EmitterCollection plasmaSparkEmitter3;
        private EmitterCollection plasmaSparkEmitter4;
        private EmitterCollection plasmaSmokeEmitter;
        private EmitterCollection grenadeTrailEmitters;
        private EmitterCollection explosionEmitter;
        private EmitterCollection fireBallExplosionEmitter;
        private EmitterCollection grenadeExplosionEmitter;
        private EmitterCollection fireBallLargeExplosionEmitter;
        private EmitterCollection GreenExplosionEmitter;
        private EmitterCollection GreenExplosionEmitter3;
        private EmitterCollection smokeEmitter;
        private EmitterCollection largeSmokeEmitter;

        /// <summary>
        /// Effect groups fired by the Add and Update methods. Several of them are built from the
        /// same emitter instances, so changing one emitter's settings in LoadContent changes every
        /// group that holds it.
        /// </summary>
        private EmitterCollection shotEmitters;
        private EmitterCollection healEmitters;
        private EmitterCollection healthEmitters;
        private EmitterCollection splatEmitters;
        private EmitterCollection sjplasmaEmitter;
        private EmitterCollection plasmaEmitter;
        private EmitterCollection plasmaEmitter2;
        private EmitterCollection lightningEmitters;
        private EmitterCollection lightningEmitters2;
        private EmitterCollection TeleportEmitters;
        private EmitterCollection bloodEmitters;
        private EmitterCollection hitEmitters;
        private EmitterCollection hitEmitters2;
        private EmitterCollection hitEmitters3;
        private EmitterCollection flameShotEmitters;
        private EmitterCollection fireballShotEmitters;
        /// <summary>
        /// Projectile pools handed out by AddProjectile, AddFireBall and AddSmokeTrail. Update
        /// advances all three before any emitter collection, and Reset leaves them untouched.
        /// </summary>
        private ProjectileCollection projectiles;
        private ProjectileCollection FireBallProjectiles;
        private ProjectileCollection smokeTrailProjectiles;

        /// <summary>
        /// Collections that Update advances each frame, in the order they were added. Reset clears
        /// each one and then empties this list, so a collection that is missing from it is never
        /// advanced by Update.
        /// </summary>
        private List<EmitterCollection> emitters = new List<EmitterCollection>();
        /// <summary>
        /// Every particle system built in LoadContent. LoadContent, Update and Draw each walk this
        /// list in insertion order, so its order is also the draw order.
        /// </summary>
        private List<IBaseParticle> Particles = new List<IBaseParticle>();
        private Random random = new Random();
        /// <summary>
        /// Systems exposed by string key through AllocateParticle. The lookup uses the default
        /// ordinal, case-sensitive comparison, and Dictionary.Add throws on a repeated key, so each
        /// key may be registered only once per LoadContent.
        /// </summary>
        private Dictionary<string, IBaseParticle> ParticleList = new Dictionary<string, IBaseParticle>();
        /// <summary>
        /// Collections exposed by string key through AllocateEmitter. The same ordinal,
        /// case-sensitive lookup and one-registration-per-key rule apply here.
        /// </summary>
        private Dictionary<string, EmitterCollection> EmitterList = new Dictionary<string, EmitterCollection>();
        /// <summary>
        /// Single-slot buffer that UpdateLightningPos refills on each call instead of allocating a
        /// new array. Its contents are overwritten by the next call.
        /// </summary>
        private int[] indexPos = new int[1];
        #endregion

        #region Methods

        /// <summary>
        /// Empties every registry so that LoadContent can run again. Without clearing the
        /// dictionaries, the second LoadContent would throw ArgumentException on its first
        /// duplicate key. The effect fields and the three projectile pools keep their old
        /// references until LoadContent replaces them.
        /// </summary>
        public void Reset()
        {
            // Each collection is cleared while the list still holds it. Clearing the list first
            // would leave nothing to iterate.
            foreach (EmitterCollection emitter in emitters)
            {
                emitter.Clear();
            }
            ParticleList.Clear();
            EmitterList.Clear();
            Particles.Clear();
            emitters.Clear();
        }

        /// <summary>
        /// Builds everything in one fixed sequence. Each system is constructed from a settings
        /// asset and added to Particles, then wrapped in emitters whose ParticlesPerFrame and
        /// NumParticles are set. The emitters are grouped into collections, and each collection is
        /// registered in emitters and sometimes in a dictionary. The systems' own LoadContent runs
        /// only in the loop at the end, so any new system must be added to Particles before that
        /// loop.
        /// </summary>
        public void LoadContent(GraphicsDevice graphics, ContentManager Content)
        {
            // The constructors receive the content manager and a settings asset name, but the
            // graphics device is only supplied later, in the loading loop.
            PointParticleSystem genericExplosion = new PointParticleSystem(Content, "Particles/ExplosionSettings");
            Particles.Add(genericExplosion);
            PointParticleSystem GREXploParticleSystem = new PointParticleSystem(Content, "Particles/ExplosionLargeSettings");
            Particles.Add(GREXploParticleSystem);
            PointParticleSystem genericExplosionSmoke = new PointParticleSystem(Content, "Particles/ExplosionSmokeSettings");
            Particles.Add(genericExplosionSmoke);
            PointParticleSystem smokePlumeSystem = new PointParticleSystem(Content, "Particles/SmokePlumeSettings");
            Particles.Add(smokePlumeSystem);
            PointParticleSystem firePlumeSystem = new PointParticleSystem(Content, "Particles/FirePlumeSettings");
            Particles.Add(firePlumeSystem);
            PointParticleSystem smokePlumeSystem2 = new PointParticleSystem(Content, "Particles/SmokePlumeSettings2");
            Particles.Add(smokePlumeSystem2);
            PointParticleSystem sparkSystem = new PointParticleSystem(Content, "Particles/SparkSettings03");
            Particles.Add(sparkSystem);
            PointParticleSystem sparkSystem2 = new PointParticleSystem(Content, "Particles/SparkLargeSettings03");
            Particles.Add(sparkSystem2);


            // A pair of numbers, ParticlesPerFrame then NumParticles, is set on most emitters, for
            // example 2 and 30 here. The spark emitters below use 2 and 10, and 4 and 35.
            PointEmitter ex = new PointEmitter(genericExplosion);
            ex.ParticlesPerFrame = 2;
            ex.NumParticles = 30;

            PointEmitter exl = new PointEmitter(GREXploParticleSystem);
            exl.ParticlesPerFrame = 2;
            exl.NumParticles = 30;

            PointEmitter expSmoke = new PointEmitter(genericExplosionSmoke);
            expSmoke.ParticlesPerFrame = 5;
            expSmoke.NumParticles = 50;


            PointEmitter sEx = new PointEmitter(sparkSystem);
            sEx.ParticlesPerFrame = 2;
            sEx.NumParticles = 10;

            PointEmitter sExl = new PointEmitter(sparkSystem2);
            sExl.ParticlesPerFrame = 4;
            sExl.NumParticles = 35;

            // The small explosion pairs the generic explosion with the small sparks. It is added
            // to emitters only near the end of this method, after the projectile pools are built.
            explosionEmitter = new EmitterCollection(ex, sEx);

            PointParticleSystem smokePlumeSystem3 = new PointParticleSystem(Content, "Particles/SmokePlumeSettings3");
            Particles.Add(smokePlumeSystem3);
            PointEmitter fireBallSmoke = new PointEmitter(smokePlumeSystem3);
            fireBallSmoke.ParticlesPerFrame = 2;
            fireBallSmoke.NumParticles = 8;
            // Built from the same two emitter instances as explosionEmitter, so
            // AddFireBallExplosion and AddPlasmaExplosion feed identical emitters.
            fireBallExplosionEmitter = new EmitterCollection(ex, sEx);
            fireBallLargeExplosionEmitter = new EmitterCollection(exl, sExl);
            // The grenade blast is the large fireball explosion, exl and sExl, plus the explosion
            // smoke emitter, which sets ParticlesPerFrame 5 and NumParticles 50.
            grenadeExplosionEmitter = new EmitterCollection(exl, sExl, expSmoke);

            PointEmitter smokePlumeEmitter2 = new PointEmitter(smokePlumeSystem2);
            smokePlumeEmitter2.ParticlesPerFrame = 1;
            smokePlumeEmitter2.NumParticles = 1;

            PointEmitter firePlumeEmitter = new PointEmitter(firePlumeSystem);
            firePlumeEmitter.ParticlesPerFrame = 1;
            firePlumeEmitter.NumParticles = 1;
          
            // Combines a smoke plume with a fire plume. Each emits a single particle per
            // AddSmokePlume call, because both emitters set ParticlesPerFrame and NumParticles to
            // 1.
            smokeEmitter = new EmitterCollection();
            smokeEmitter.Add(smokePlumeEmitter2);
            smokeEmitter.Add(firePlumeEmitter);



            PointParticleSystem webgSysyem = new PointParticleSystem(Content, "Particles/metalgibsettings");
            Particles.Add(webgSysyem);
            // A ShatterEmitter is used here rather than a PointEmitter. Its pair of values is 3
            // per frame and 12 in total, against 3 and 9 for the emitter below.
            ShatterEmitter webE = new ShatterEmitter(webgSysyem);
            webE.ParticlesPerFrame = 3;
            webE.NumParticles = 12;
            woodEmitter = new EmitterCollection();
            woodEmitter.Add(webE);
            emitters.Add(woodEmitter);

            PointParticleSystem msgSysyem = new PointParticleSystem(Content, "Particles/shieldgibsettings");
            Particles.Add(msgSysyem);
            ShatterEmitter msgE = new ShatterEmitter(msgSysyem);
            msgE.ParticlesPerFrame = 3;
            msgE.NumParticles = 9;
            metalEmitter = new EmitterCollection();
            metalEmitter.Add(msgE);
            emitters.Add(metalEmitter);

            // Loads the same settings asset as smokePlumeSystem3, but as a separate system
            // instance with its own entry in Particles.
            PointParticleSystem Plasmagasmoke = new PointParticleSystem(Content, "Particles/SmokePlumeSettings3");
            Particles.Add(Plasmagasmoke);
            PointEmitter psmoke = new PointEmitter(Plasmagasmoke);
            psmoke.ParticlesPerFrame = 1;
            psmoke.NumParticles = 1;
            largeSmokeEmitter = new EmitterCollection();
            largeSmokeEmitter.Add(psmoke);
            // sEx is the same spark emitter that the explosion collections use, so a large smoke
            // plume also fires those sparks.
            largeSmokeEmitter.Add(sEx);

            BillboardParticleSystem Plasmaflare = new BillboardParticleSystem(Content, "Particles/PlasmaFlareSettings");
            Particles.Add(Plasmaflare);
            PointEmitter fe = new PointEmitter(Plasmaflare);
            fe.NumParticles = 1;
            fe.ParticlesPerFrame = 1;

            PointParticleSystem Plasmaspark = new PointParticleSystem(Content, "Particles/SparkSettings01");
            Particles.Add(Plasmaspark);
            PointEmitter es = new PointEmitter(Plasmaspark);
            es.NumParticles = 3;
            es.ParticlesPerFrame = 1;

            // Each plasma shot pairs one flare billboard with a spark emitter whose NumParticles
            // is 3. PlasmaShotSize reports this collection's Count.
            shotEmitters = new EmitterCollection();
            shotEmitters.Add(fe);
            shotEmitters.Add(es);
            emitters.Add(shotEmitters);

            PointParticleSystem healSystem = new PointParticleSystem(Content, "Particles/HealSettings");
            Particles.Add(healSystem);
            PointEmitter healEmitter = new PointEmitter(healSystem);
            healEmitter.NumParticles = 1;
            healEmitter.ParticlesPerFrame = 1;

            PointParticleSystem healSystem2 = new PointParticleSystem(Content, "Particles/HealSettings2");
            Particles.Add(healSystem2);
            PointEmitter healEmitter2 = new PointEmitter(healSystem2);
            healEmitter2.NumParticles = 1;
            healEmitter2.ParticlesPerFrame = 1;

            healEmitters = new EmitterCollection();
            healEmitters.Add(healEmitter);
            healEmitters.Add(healEmitter2);

            PointParticleSystem healthSystem = new PointParticleSystem(Content, "Particles/HealthSettings");
            Particles.Add(healthSystem);
            // A CircleEmitter with Radius 15 and ParticlesPerFrame 20. NumParticles is not set, so
            // the emitter keeps its default.
            CircleEmitter healthEmitter = new CircleEmitter(healthSystem);
            healthEmitter.Radius = 15f;
            healthEmitter.ParticlesPerFrame = 20;
            healthEmitters = new EmitterCollection();
            healthEmitters.Add(healthEmitter);
            // Both heal collections are registered only after the second one exists, so they are
            // advanced in this order.
            emitters.Add(healEmitters);
            emitters.Add(healthEmitters);

            PointParticleSystem sjplasmaSystem = new PointParticleSystem(Content, "Particles/SJPlasmaSettings");
            Particles.Add(sjplasmaSystem);
            PointEmitter sjplasmaEmitter1 = new PointEmitter(sjplasmaSystem);
            sjplasmaEmitter1.ParticlesPerFrame = 1;
            sjplasmaEmitter1.NumParticles = 1;

            sjplasmaEmitter = new EmitterCollection();
            sjplasmaEmitter.Add(sjplasmaEmitter1);
            emitters.Add(sjplasmaEmitter);

            PointParticleSystem plasmaSystem = new PointParticleSystem(Content, "Particles/PlasmaSettings");
            Particles.Add(plasmaSystem);
            PointEmitter plasmaEmitter1 = new PointEmitter(plasmaSystem);
            plasmaEmitter1.ParticlesPerFrame = 1;
            plasmaEmitter1.NumParticles = 1;
            plasmaEmitter = new EmitterCollection();
            plasmaEmitter.Add(plasmaEmitter1);
            emitters.Add(plasmaEmitter);

            PointParticleSystem plasmaSystem2 = new PointParticleSystem(Content, "Particles/PlasmaSettings2");
            Particles.Add(plasmaSystem2);
            LineEmitter plasmaEmitter3 = new LineEmitter(plasmaSystem2);
            plasmaEmitter3.ParticlesPerFrame = 5;
            plasmaEmitter3.NumParticles = 5;
            plasmaEmitter2 = new EmitterCollection();
            plasmaEmitter2.Add(plasmaEmitter3);
            emitters.Add(plasmaEmitter2);


            // The fireball shot sprite is registered in both dictionaries under the same key, so
            // AllocateParticle and AllocateEmitter return the system and its collection for that
            // one name.
            BillboardParticleSystem FireballShot = new BillboardParticleSystem(Content, "Particles/FireBallShotSettings");
            FireballShot.SetAnimationParameters(1, 8, 16);
            // DepthStencilState.None is XNA's state with depth testing and depth writes turned
            // off. The hit sprites below get the same setting.
            FireballShot.depthFormat = DepthStencilState.None;
            Particles.Add(FireballShot);
            this.ParticleList.Add("fireballShotSprite", FireballShot);
            PointEmitter fbshootEmitter = new PointEmitter(FireballShot);
            fbshootEmitter.NumParticles = 1;
            fbshootEmitter.ParticlesPerFrame = 1;
            fireballShotEmitters = new EmitterCollection();
            fireballShotEmitters.Add(fbshootEmitter);
            emitters.Add(fireballShotEmitters);
            EmitterList.Add("fireballShotSprite", fireballShotEmitters);

            BillboardParticleSystem FlameShot = new BillboardParticleSystem(Content, "Particles/FlameShotSettings");
            FlameShot.SetAnimationParameters(1, 8, 24);
            Particles.Add(FlameShot);
            PointEmitter shootEmitter = new PointEmitter(FlameShot);
            shootEmitter.NumParticles = 1;
            shootEmitter.ParticlesPerFrame = 1;
            flameShotEmitters = new EmitterCollection();
            flameShotEmitters.Add(shootEmitter);
            emitters.Add(flameShotEmitters);
            // Registered under the lower-case key flameshot. The lookup is case-sensitive, so
            // callers of AllocateEmitter must match that spelling.
            EmitterList.Add("flameshot", flameShotEmitters);

            BillboardParticleSystem bloodSprite = new BillboardParticleSystem(Content, "Particles/BloodSettings");
            bloodSprite.SetAnimationParameters(1, 8, 16);
            Particles.Add(bloodSprite);

            // Hit emitters also take SidewaysVelocityRange and VerticalVelocityRange, which are 40
            // and 10 for blood.
            HitEmitter bloodEmitter = new HitEmitter(bloodSprite);
            
            bloodEmitter.ParticlesPerFrame = 1;
            bloodEmitter.NumParticles = 10;
            bloodEmitter.SidewaysVelocityRange = 40;
            bloodEmitter.VerticalVelocityRange = 10;
            bloodEmitters = new EmitterCollection(bloodEmitter);
            emitters.Add(bloodEmitters);

            BillboardParticleSystem hitSprite = new BillboardParticleSystem(Content, "Particles/HitSettings");
            hitSprite.SetAnimationParameters(4, 3, 24);
            hitSprite.depthFormat = DepthStencilState.None;
            Particles.Add(hitSprite);
            this.ParticleList.Add("hitSprite", hitSprite); 
        
            // This local hides the sparkEmitter field for the rest of the method. Any later use of
            // the field needs the this. prefix.
            PointEmitter sparkEmitter = new PointEmitter(hitSprite);
            sparkEmitter.NumParticles = 1;
            sparkEmitter.ParticlesPerFrame = 1;
            hitEmitters = new EmitterCollection();
            hitEmitters.Add(sparkEmitter);
            emitters.Add(hitEmitters);
            EmitterList.Add("hitSprite", hitEmitters);

            BillboardParticleSystem plasmahitSprite = new BillboardParticleSystem(Content, "Particles/PlasmaHitSettings");
            plasmahitSprite.SetAnimationParameters(4, 3, 24);
            plasmahitSprite.depthFormat = DepthStencilState.None;
            Particles.Add(plasmahitSprite);
            this.ParticleList.Add("plasmaHitSprite", hitSprite);


            PointEmitter pEmitter = new PointEmitter(plasmahitSprite);
            pEmitter.NumParticles = 1;
            pEmitter.ParticlesPerFrame = 1;
            hitEmitters2 = new EmitterCollection();
            hitEmitters2.Add(pEmitter);
            emitters.Add(hitEmitters2);
            // pEmitter, the plasma hit sprite emitter, also goes into plasmaSparkEmitter,
            // plasmaSparkEmitter3 and plasmaSparkEmitter4, so each of those sparks effects shows
            // this hit sprite too.
            EmitterList.Add("plasmaHitSprite", hitEmitters2);

          
            BillboardParticleSystem plasmahitSprite2 = new BillboardParticleSystem(Content, "Particles/PlasmaHitSettings2");
            // Same frame layout as the two hit sprites above; only the third argument differs, 36
            // instead of 24.
            plasmahitSprite2.SetAnimationParameters(4, 3, 36);
            plasmahitSprite2.depthFormat = DepthStencilState.None;
            Particles.Add(plasmahitSprite2);

            PointEmitter pEmitter2 = new PointEmitter(plasmahitSprite2);
            pEmitter2.NumParticles = 1;
            pEmitter2.ParticlesPerFrame = 1;
            hitEmitters3 = new EmitterCollection();
            hitEmitters3.Add(pEmitter2);
            emitters.Add(hitEmitters3);
            EmitterList.Add("plasmaHitSprite2", hitEmitters3);


            PointParticleSystem GreenPParticleSystem = new PointParticleSystem(Content, "Particles/GreenExplosionSettings");
            Particles.Add(GreenPParticleSystem);
            PointEmitter GreenTWParticleEmitter = new PointEmitter(GreenPParticleSystem);
            GreenTWParticleEmitter.ParticlesPerFrame = 2;
            GreenTWParticleEmitter.NumParticles = 10;


            PointParticleSystem GreenPParticleSystem2 = new PointParticleSystem(Content, "Particles/GreenExplosionSettings2");
            Particles.Add(GreenPParticleSystem2);
            PointEmitter GreenPParticleEmitter2 = new PointEmitter(GreenPParticleSystem2);
            GreenPParticleEmitter2.ParticlesPerFrame = 4;
            GreenPParticleEmitter2.NumParticles = 8;
        
            PointParticleSystem GreenPParticleSystem3 = new PointParticleSystem(Content, "Particles/GreenExplosionSettings3");
            Particles.Add(GreenPParticleSystem3);
            PointEmitter GreenPParticleEmitter3 = new PointEmitter(GreenPParticleSystem3);
            GreenPParticleEmitter3.ParticlesPerFrame = 3;
            GreenPParticleEmitter3.NumParticles = 9;

            PointParticleSystem LSPParticleSystem = new PointParticleSystem(Content, "Particles/LightningSparkSettings");
            Particles.Add(LSPParticleSystem);
            HitEmitter LSPParticleEmitter = new HitEmitter(LSPParticleSystem);
            LSPParticleEmitter.ParticlesPerFrame = 4;
            LSPParticleEmitter.NumParticles = 10;
            lightningSparkEmitter = new EmitterCollection(LSPParticleEmitter);
            emitters.Add(lightningSparkEmitter);

            // PointParticleSystem2 is a separate system class. This one instance backs two hit
            // emitters: SPParticleEmitter, with 10 per frame and 10 in total, and
            // SParticleEmitter, with 10 per frame and 30 in total.
            PointParticleSystem2 SPParticleSystem = new PointParticleSystem2(Content, "Particles/SparkSettings02");
            Particles.Add(SPParticleSystem);
          
            HitEmitter SPParticleEmitter = new HitEmitter(SPParticleSystem);
            SPParticleEmitter.ParticlesPerFrame = 10;
            SPParticleEmitter.NumParticles = 10;
            SPParticleEmitter.SidewaysVelocityRange = 40;
            SPParticleEmitter.VerticalVelocityRange = 20;
            // The this. prefix is required because the local hit-sprite emitter above has the same
            // name. Without it, the assignment would target the local and the field would stay
            // null.
            this.sparkEmitter = new EmitterCollection(SPParticleEmitter, GreenPParticleEmitter2);
            emitters.Add(this.sparkEmitter);
            // Contains only the green emitter that sparkEmitter also holds, so AddWraithHit gives
            // the green part of AddSparks without the spark hit emitter.
            wraithHitEmitter = new EmitterCollection(GreenPParticleEmitter2);
            emitters.Add(wraithHitEmitter);

            HitEmitter SParticleEmitter = new HitEmitter(SPParticleSystem);
            SParticleEmitter.ParticlesPerFrame = 10;
            SParticleEmitter.NumParticles = 30;
            SParticleEmitter.SidewaysVelocityRange = 20;
            SParticleEmitter.VerticalVelocityRange = 10;
            sparkEmitter2 = new EmitterCollection(SParticleEmitter);
            emitters.Add(sparkEmitter2);

            PointParticleSystem2 PSPParticleSystem = new PointParticleSystem2(Content, "Particles/PlasmaSparkSettings2");
            Particles.Add(PSPParticleSystem);
            HitEmitter PS2ParticleEmitter = new HitEmitter(PSPParticleSystem);
            PS2ParticleEmitter.ParticlesPerFrame = 5;
            PS2ParticleEmitter.NumParticles = 10;
            PS2ParticleEmitter.SidewaysVelocityRange = 40;
            PS2ParticleEmitter.VerticalVelocityRange = 20;

            PointParticleSystem psparkSystem = new PointParticleSystem(Content, "Particles/PlasmaSparkSettings");
            Particles.Add(psparkSystem);
            HitEmitter PSParticleEmitter = new HitEmitter(psparkSystem);
            PSParticleEmitter.ParticlesPerFrame = 4;
            PSParticleEmitter.NumParticles = 8;

            PointParticleSystem psmokeSystem = new PointParticleSystem(Content, "Particles/PlasmaSmokeSettings");
            Particles.Add(psmokeSystem);
            PointEmitter PSmoParticleEmitter = new PointEmitter(psmokeSystem);
            PSmoParticleEmitter.ParticlesPerFrame = 1;
            PSmoParticleEmitter.NumParticles = 6;

            PointParticleSystem psmoke2System = new PointParticleSystem(Content, "Particles/PlasmaSmokeSettings3");
            Particles.Add(psmoke2System);
            PointEmitter PSmo2ParticleEmitter = new PointEmitter(psmoke2System);
            PSmo2ParticleEmitter.ParticlesPerFrame = 2;
            PSmo2ParticleEmitter.NumParticles = 4;

            // The plasma sparks variants are built from shared emitters. Variant 1 has sparks,
            // smoke and the plasma hit sprite. Variant 3 swaps in the second smoke and adds the
            // green explosion points, and variant 4 adds SParticleEmitter to variant 3. Variant 2
            // uses only its own PS2ParticleEmitter.
            plasmaSparkEmitter = new EmitterCollection(PSParticleEmitter, PSmoParticleEmitter, pEmitter);
            emitters.Add(plasmaSparkEmitter);
            plasmaSparkEmitter2 = new EmitterCollection(PS2ParticleEmitter);
            emitters.Add(plasmaSparkEmitter2);
            plasmaSparkEmitter3 = new EmitterCollection(PSParticleEmitter, PSmo2ParticleEmitter, GreenTWParticleEmitter, pEmitter);
            emitters.Add(plasmaSparkEmitter3);
            plasmaSparkEmitter4 = new EmitterCollection(PSParticleEmitter, PSmo2ParticleEmitter, SParticleEmitter, GreenTWParticleEmitter, pEmitter);
            emitters.Add(plasmaSparkEmitter4);
            // Reuses the smoke emitter from variant 1 on its own for AddPlasmaSmoke.
            plasmaSmokeEmitter = new EmitterCollection(PSmoParticleEmitter);
            emitters.Add(plasmaSmokeEmitter);
          
       //************************************** SPLAT***************************************

            PointParticleSystem splatSystem = new PointParticleSystem(Content, "Particles/SplatSettings");
            Particles.Add(splatSystem);
            PointEmitter splatEmitter = new PointEmitter(splatSystem);
            splatEmitter.ParticlesPerFrame = 2;
            splatEmitter.NumParticles = 4;
            splatEmitters = new EmitterCollection(splatEmitter);
            emitters.Add(splatEmitters);

            //--------------------------------------------GSPARKS---------------------------------

            PointParticleSystem2 GSPParticleSystem = new PointParticleSystem2(Content, "Particles/GSparkSettings");
            Particles.Add(GSPParticleSystem);
            
            HitEmitter GSPParticleEmitter = new HitEmitter(GSPParticleSystem);
            GSPParticleEmitter.ParticlesPerFrame = 20;
            GSPParticleEmitter.NumParticles = 40;
            GSPParticleEmitter.SidewaysVelocityRange = 40;
            GSPParticleEmitter.VerticalVelocityRange = 20;
            // Green sparks pair a 20-per-frame, 40-total hit emitter with the green explosion
            // points that the green explosion and plasma sparks variants also use.
            gSparkEmitter = new EmitterCollection(GSPParticleEmitter, GreenTWParticleEmitter);
            emitters.Add(gSparkEmitter);


            BillboardParticleSystem RGParticleSystem = new BillboardParticleSystem(Content, "Particles/RingSettings");
            Particles.Add(RGParticleSystem);

            PointEmitter REE = new PointEmitter(RGParticleSystem);
            REE.NumParticles = 1;
            REE.ParticlesPerFrame = 1;

            BillboardParticleSystem RGParticleSystem2 = new BillboardParticleSystem(Content, "Particles/RingSettings2");
            Particles.Add(RGParticleSystem2);

            PointEmitter RGPREE2 = new PointEmitter(RGParticleSystem2);
            RGPREE2.NumParticles = 1;
            RGPREE2.ParticlesPerFrame = 1;
          

            PointParticleSystem2 GSPParticleSystem2 = new PointParticleSystem2(Content, "Particles/GSparkSettings2");
            Particles.Add(GSPParticleSystem2);
     
            HitEmitter GSPParticleEmitter2 = new HitEmitter(GSPParticleSystem2);
            GSPParticleEmitter2.ParticlesPerFrame = 20;
            GSPParticleEmitter2.NumParticles = 40;
            GSPParticleEmitter2.SidewaysVelocityRange = 40;
            GSPParticleEmitter2.VerticalVelocityRange = 20;

            // Two green explosions share GSPParticleEmitter2. The default variant adds the first
            // green point emitter and a ring, and variant 3 uses the third green emitter and the
            // second ring. AddGreenExplosion picks between them.
            GreenExplosionEmitter = new EmitterCollection(GreenTWParticleEmitter, REE, GSPParticleEmitter2);
            emitters.Add(GreenExplosionEmitter);
            GreenExplosionEmitter3 = new EmitterCollection(GreenPParticleEmitter3, RGPREE2, GSPParticleEmitter2);
            emitters.Add(GreenExplosionEmitter3);

          
            PointParticleSystem GrenadePSystem = new PointParticleSystem(Content, "Particles/GrenadeTrailSettings");
            Particles.Add(GrenadePSystem);
            
            // No ParticlesPerFrame or NumParticles is set here, so the grenade trail runs on the
            // emitter's defaults.
            PointEmitter GrenadEmitter = new PointEmitter(GrenadePSystem);
            grenadeTrailEmitters = new EmitterCollection(GrenadEmitter);
            emitters.Add(grenadeTrailEmitters);

            PointParticleSystem projectilePSystem = new PointParticleSystem(Content, "Particles/ProjectileTrailSettings");
            Particles.Add(projectilePSystem);

            PointParticleSystem projectilePSystem2 = new PointParticleSystem(Content, "Particles/ProjectileTrailSettings2");
            Particles.Add(projectilePSystem2);

            PointEmitter projectileEmitter1 = new PointEmitter(projectilePSystem);
            projectileEmitter1.ParticlesPerFrame = 1;
            projectileEmitter1.NumParticles = 1;

            PointEmitter projectileEmitter2 = new PointEmitter(projectilePSystem2);
            projectileEmitter2.ParticlesPerFrame = 1;
            projectileEmitter2.NumParticles = 1;



            // A single collection is passed in all three emitter slots of the smoke trail pool.
            // Its two emitters each emit one particle per call.
            EmitterCollection smokeProjectileEmitters = new EmitterCollection(projectileEmitter2, projectileEmitter1);
            emitters.Add(smokeProjectileEmitters);
            smokeTrailProjectiles = new ProjectileCollection(10, smokeProjectileEmitters, smokeProjectileEmitters, smokeProjectileEmitters);

            EmitterCollection plasmaEmitters = new EmitterCollection();
            PointParticleSystem plasmaEtherSystem = new PointParticleSystem(Content, "Particles/PlasmaTrailSettings");
            Particles.Add(plasmaEtherSystem);
            // The numeric second argument is 500 for this trail and for the fireball trail, and 10
            // for the fireball's spark trail.
            TrailEmitter plasmaTrail = new TrailEmitter(plasmaEtherSystem, 500f);
            plasmaEmitters.Add(plasmaTrail);
            emitters.Add(plasmaEmitters);
            BillboardParticleSystem projectileSprite = new BillboardParticleSystem(Content, "Particles/ShotSettings");
            projectileSprite.SetAnimationParameters(16, 1, 16);
            // The shot sprite is reachable by the key shot, and it is also the sprite drawn for
            // each projectile in the plasma pool.
            ParticleList.Add("shot", projectileSprite);
            Particles.Add(projectileSprite);
            projectiles = new ProjectileCollection(50, projectileSprite, plasmaEmitters);

            EmitterCollection fireballEmitters = new EmitterCollection();
            // Loads the same SparkSettings02 asset as the PointParticleSystem2 above, but as a
            // plain PointParticleSystem with its own instance.
            PointParticleSystem trailParticleSystem = new PointParticleSystem(Content, "Particles/SparkSettings02");
            PointParticleSystem fireballParticleSystem = new PointParticleSystem(Content, "Particles/FireballTrailSettings");
            Particles.Add(trailParticleSystem);
            Particles.Add(fireballParticleSystem);
            // The two trails are built on swapped-looking systems: trail uses
            // fireballParticleSystem at 500, and fireballTrail uses the spark system at 10. Both
            // go into the fireball pool's collection.
            TrailEmitter trail = new TrailEmitter(fireballParticleSystem, 500f);
            TrailEmitter fireballTrail = new TrailEmitter(trailParticleSystem, 10f);
            fireballEmitters.Add(trail);
            fireballEmitters.Add(fireballTrail);
            emitters.Add(fireballEmitters);

            BillboardParticleSystem fireballSprite = new BillboardParticleSystem(Content, "Particles/FireBallSettings");
            fireballSprite.SetAnimationParameters(16, 1, 16);
            ParticleList.Add("FireBall", fireballSprite);
            Particles.Add(fireballSprite);
            FireBallProjectiles = new ProjectileCollection(50, fireballSprite, fireballEmitters);

            // The explosion and smoke collections were built earlier but are registered only here,
            // so they are advanced after every collection added above.
            emitters.Add(explosionEmitter);
            emitters.Add(fireBallExplosionEmitter);
            emitters.Add(grenadeExplosionEmitter);
            emitters.Add(fireBallLargeExplosionEmitter);
            emitters.Add(smokeEmitter);



            BillboardParticleSystem teleportSystem = new BillboardParticleSystem(Content, "Particles/TeleportSettings");
            Particles.Add(teleportSystem);
            PointEmitter teleportEmitter = new PointEmitter(teleportSystem);
            teleportEmitter.ParticlesPerFrame = 1;
            teleportEmitter.NumParticles = 1;
            TeleportEmitters = new EmitterCollection(teleportEmitter);
            emitters.Add(TeleportEmitters);

            PointParticleSystem GlowSystem = new PointParticleSystem(Content, "Particles/GlowSettings");
            // The glow system has no emitter here. It is reachable only through AllocateParticle
            // with the key glow, and it is still updated and drawn through Particles.
            ParticleList.Add("glow", GlowSystem);
            GlowSystem.DepthFormat = DepthStencilState.None;
            Particles.Add(GlowSystem);

            // An anchored billboard system for sky lightning, also reachable only by key, with no
            // emitter built here.
            AnchoredBillboardParticleSystem sLightningSystem = new AnchoredBillboardParticleSystem(Content, "Particles/skyLightningSettings");
            sLightningSystem.SetAnimationParameters(4, 4, 32);
            ParticleList.Add("skyLightning", sLightningSystem);
            Particles.Add(sLightningSystem);

            PointParticleSystem lightningSystem = new PointParticleSystem(Content, "Particles/LightningSettings");
            Particles.Add(lightningSystem);
            PointEmitter LightningParticleEmitter = new PointEmitter(lightningSystem);
            LightningParticleEmitter.ParticlesPerFrame = 1;
            LightningParticleEmitter.NumParticles = 1;
            // Both lightning emitters set Continuous to false and emit a single particle per call.
            LightningParticleEmitter.Continuous = false;
            lightningEmitters = new EmitterCollection(LightningParticleEmitter);
            emitters.Add(lightningEmitters);

            // Uses the same settings asset and emitter values as the first lightning system. The
            // visible difference set here is the ScaleSize(2f) applied after loading.
            PointParticleSystem lightningSystem2 = new PointParticleSystem(Content, "Particles/LightningSettings");
            Particles.Add(lightningSystem2);
            PointEmitter LightningParticleEmitter2 = new PointEmitter(lightningSystem2);
            LightningParticleEmitter2.ParticlesPerFrame = 1;
            LightningParticleEmitter2.NumParticles = 1;
            LightningParticleEmitter2.Continuous = false;
            lightningEmitters2 = new EmitterCollection(LightningParticleEmitter2);
            emitters.Add(lightningEmitters2);

            // Loads each system's graphics resources in Particles order, so every system
            // constructed above must already be in the list.
            foreach (IBaseParticle particle in Particles)
            {
                particle.LoadContent(graphics, Content);
            }
           

            // These scale changes run after the loading loop, so they act on systems that have
            // already loaded their content.
            lightningSystem2.ScaleSize(2f);
            projectileSprite.SetScale(0.2f, 1f);
        }

        /// <summary>
        /// Takes a projectile from the plasma shot pool with the given position and velocity, and a
        /// zero third vector. The caller receives the pooled projectile.
        /// </summary>
        public IBaseProjectile AddProjectile(Vector3 position, Vector3 velocity)
        {
            IBaseProjectile projectile = projectiles.Allocate(position, velocity, Vector3.Zero);
            return projectile;
        }

        /// <summary>
        /// The same as AddProjectile, but drawn from the fireball pool, whose emitters leave the
        /// fire and spark trails.
        /// </summary>
        public IBaseProjectile AddFireBall(Vector3 position, Vector3 velocity)
        {
            IBaseProjectile projectile = FireBallProjectiles.Allocate(position, velocity, Vector3.Zero);
            return projectile;
        }

        /// <summary>
        /// Advances everything by the frame's elapsed time in a fixed order: the three projectile
        /// pools, then each registered collection, then each particle system. Before LoadContent
        /// the pool fields are null and the first line throws.
        /// </summary>
        public void Update(TimeSpan ElapsedGameTime)
        {
            projectiles.Update(ElapsedGameTime);
            smokeTrailProjectiles.Update(ElapsedGameTime);
            FireBallProjectiles.Update(ElapsedGameTime);
            foreach (EmitterCollection emitter in emitters)
            {
                emitter.Update(ElapsedGameTime);
            }
            foreach (IBaseParticle particle in Particles)
            { 
                particle.Update(ElapsedGameTime); 
            }
        }

        /// <summary>
        /// Looks up a registered system by exact key. Despite the name, it returns the stored
        /// instance rather than creating one, and an unknown key throws KeyNotFoundException.
        /// </summary>
        public IBaseParticle AllocateParticle(string name)
        {
            return ParticleList[name];
        }

        /// <summary>
        /// Same lookup for collections. The registered keys are fireballShotSprite, flameshot,
        /// hitSprite, plasmaHitSprite and plasmaHitSprite2; any other name throws
        /// KeyNotFoundException.
        /// </summary>
        public EmitterCollection AllocateEmitter(string name)
        {
            return EmitterList[name];
        }

        public void AddSmokePlume(Vector3 position)
        {
            smokeEmitter.AddParticles(TimeSpan.Zero, position, Vector3.Zero);
        }

        public void AddLargeSmokePlume(Vector3 position)
        {
            largeSmokeEmitter.AddParticles(TimeSpan.Zero, position, Vector3.Zero);
        }

        /// <summary>
        /// Index 0 fires the first lightning system and 1 fires the second, larger one. Any other
        /// index does nothing.
        /// </summary>
        public void AddLightning(Vector3 position, int index)
        {
            switch (index)
            {
                case 0: lightningEmitters.AddParticles(TimeSpan.Zero, position, Vector3.Zero); break;
                case 1: lightningEmitters2.AddParticles(TimeSpan.Zero, position, Vector3.Zero); break;
            }
   
        }

        /// <summary>
        /// Same selection as the overload above, but it also passes the caller's int array through
        /// to AddParticles, along with an extra zero vector.
        /// </summary>
        public void AddLightning(Vector3 position, int index, int[] indexArray)
        {
            switch (index)
            {
                case 0: lightningEmitters.AddParticles(TimeSpan.Zero, position, Vector3.Zero, Vector3.Zero, indexArray); break;
                case 1: lightningEmitters2.AddParticles(TimeSpan.Zero, position, Vector3.Zero, Vector3.Zero, indexArray); break;
            }

        }

        /// <summary>
        /// Writes index into the shared one-slot buffer before the switch. The buffer changes even
        /// when type is neither 0 nor 1 and no position update happens.
        /// </summary>
        public void UpdateLightningPos(int index, int type, Vector3 position)
        {
            indexPos[0] = index;
            switch (type)
            {
                case 0: lightningEmitters.UpdatePosition(indexPos, position, Vector3.Up); break;
                case 1: lightningEmitters2.UpdatePosition(indexPos, position, Vector3.Up); break;
            }
        }

        /// <summary>
        /// Returns the hit sprite collection's Count, the same property that PlasmaShotSize reads
        /// for the shot collection.
        /// </summary>
        public int HitSpriteSize()
        {
            return hitEmitters.Count;
        }

        /// <summary>
        /// The index array given here is the one UpdateFireballShotSprite later takes, with
        /// Vector3.Up as its direction.
        /// </summary>
        public void AddFireballShotSprite(Vector3 position, int[] indicies)
        {
            fireballShotEmitters.AddParticles(TimeSpan.Zero, position, Vector3.Zero, Vector3.Zero, indicies);
        }
        public void UpdateFireballShotSprite(Vector3 position, int[] indicies)
        {
            fireballShotEmitters.UpdatePosition(indicies, position, Vector3.Up);
        }

        /// <summary>
        /// The same array should later go to UpdateHitSprite, which moves those particles with
        /// Vector3.Up as the direction.
        /// </summary>
        public void AddHitSprite(Vector3 position, int[] indicies)
        {
            hitEmitters.AddParticles(TimeSpan.Zero, position, Vector3.Zero, Vector3.Zero, indicies);
        }

        public void AddFlameShot(Vector3 position, Vector3 velocity)
        {
            flameShotEmitters.AddParticles(TimeSpan.Zero, position, velocity, Vector3.Zero);
        }
        /// <summary>
        /// Like the overload above, but it passes an index array so that UpdateFlameShot can
        /// reposition the same particles.
        /// </summary>
        public void AddFlameShot(Vector3 position, Vector3 velocity, int[] indicies)
        {
            flameShotEmitters.AddParticles(TimeSpan.Zero, position, velocity, Vector3.Zero, indicies);
        }
        public void UpdateFlameShot(Vector3 position, Vector3 velocity, int[] indicies)
        {
            flameShotEmitters.UpdatePosition(indicies, position, Vector3.Up);
        }

        public void AddHealSprite(Vector3 position)
        {
            healEmitters.AddParticles(TimeSpan.Zero, position, Vector3.Zero);
        }

        /// <summary>
        /// The velocity is Vector3.Up times 10, which is (0, 10, 0).
        /// </summary>
        public void AddHealthSprite(Vector3 position)
        {
            healthEmitters.AddParticles(TimeSpan.Zero, position, Vector3.Up*10, Vector3.Zero);
        }

        public void UpdateHitSprite(Vector3 position, int[] indicies)
        {
            hitEmitters.UpdatePosition(indicies, position, Vector3.Up);
        
        }

        public void AddTeleportSprite(Vector3 position)
        {
            TeleportEmitters.AddParticles(TimeSpan.Zero, position, Vector3.Zero);

        }

        private void AddFire(TimeSpan ElapsedGameTime, Vector3 position)
        {

        }

        /// <summary>
        /// Each shot's flare and sparks are added with the caller's index array. UpdatePlasmaShot
        /// and ClearPlasmaShot then act on that same array.
        /// </summary>
        public void AddPlasmaShot(Vector3 position, int[] indicies)
        {
            shotEmitters.AddParticles(TimeSpan.Zero, position, Vector3.Zero, Vector3.Zero, indicies);

        }

        public void AddSJPlasma(Vector3 position)
        {
            sjplasmaEmitter.AddParticles(TimeSpan.Zero, position, Vector3.Zero);
        }

        public void AddPlasma(Vector3 position)
        {
            plasmaEmitter.AddParticles(TimeSpan.Zero, position, Vector3.Zero);
        }

        /// <summary>
        /// The stop point is passed in the velocity slot of AddParticles, and the collection holds
        /// a LineEmitter with ParticlesPerFrame 5 and NumParticles 5.
        /// </summary>
        public void AddPlasma2(Vector3 start, Vector3 stop)
        {
            plasmaEmitter2.AddParticles(TimeSpan.Zero, start, stop, Vector3.Zero);
        }

        /// <summary>
        /// Unlike the other sprite updates, this passes the caller's direction instead of
        /// Vector3.Up.
        /// </summary>
        public void UpdatePlasmaShot(Vector3 position, Vector3 direction, int[] indicies)
        {
            shotEmitters.UpdatePosition(indicies, position, direction);
        }

        /// <summary>
        /// Hands the index array to the collection's UpdateAge.
        /// </summary>
        public void ClearPlasmaShot(Vector3 position, Vector3 direction, int[] indicies)
        {
            shotEmitters.UpdateAge(indicies);
        }

        public int PlasmaShotSize
        {
            get { return shotEmitters.Count; }
        }

        /// <summary>
        /// Fires explosionEmitter, which shares both of its emitters with the fireball explosion.
        /// </summary>
        public void AddPlasmaExplosion(Vector3 position, int index)
        {
                explosionEmitter.AddParticles(TimeSpan.Zero, position, Vector3.Zero);
       
        }

        /// <summary>
        /// Adds the large explosion, its large sparks and the heavy smoke together at one point.
        /// </summary>
        public void AddGrenadeExplosion(Vector3 position)
        {
            grenadeExplosionEmitter.AddParticles(TimeSpan.Zero, position, Vector3.Zero);
        }

        public void AddGrenadeTrail(Vector3 position)
        {
            grenadeTrailEmitters.AddParticles(TimeSpan.Zero, position, Vector3.Zero);
        }

        public void AddFireBallExplosion(Vector3 position, int index)
        {
                fireBallExplosionEmitter.AddParticles(TimeSpan.Zero, position, Vector3.Zero);
         
        }

        public void AddLargeFireBallExplosion(Vector3 position)
        {
            fireBallLargeExplosionEmitter.AddParticles(TimeSpan.Zero, position, Vector3.Zero);
        }


        public void AddBlood(Vector3 position, Vector3 velocity)
        {
            bloodEmitters.AddParticles(TimeSpan.Zero, position, velocity, Vector3.Zero);
        }

        /// <summary>
        /// Only index 3 selects the third green explosion. Every other value, such as 0, 1 or 4,
        /// falls through to the default one, and the velocity is passed unchanged in both cases.
        /// </summary>
        public void AddGreenExplosion(Vector3 position, Vector3 velocity,int index)
        {
            if (index == 3)
            {
                GreenExplosionEmitter3.AddParticles(TimeSpan.Zero, position, velocity, Vector3.Zero);
            }
            else
            {
                GreenExplosionEmitter.AddParticles(TimeSpan.Zero, position, velocity, Vector3.Zero);
            }
        }

        public void AddWoodExplosion(Vector3 position, int index)
        {
                woodEmitter.AddParticles(TimeSpan.Zero, position, Vector3.Zero);
      
        }
        /// <summary>
        /// Fires metalEmitter, whose shatter emitter is built on the shieldgibsettings system.
        /// </summary>
        public void AddShieldExplosion(Vector3 position, int index)
        {
                metalEmitter.AddParticles(TimeSpan.Zero, position, Vector3.Zero);
        }

        public void AddPlasterExplosion(Vector3 position, int index)
        {
        }

        public void AddPlasmaSparks(Vector3 position,Vector3 velocity, int index)
        {
            plasmaSparkEmitter.AddParticles(TimeSpan.Zero, position,velocity, Vector3.Zero);
        }
        public void AddPlasmaSparks2(Vector3 position, Vector3 velocity, bool flip)
        {
             

            plasmaSparkEmitter2.AddParticles(TimeSpan.Zero, position, velocity, Vector3.Zero);
        }

        public void AddPlasmaSparks3(Vector3 position, Vector3 velocity, int index)
        {
            plasmaSparkEmitter3.AddParticles(TimeSpan.Zero, position, velocity, Vector3.Zero);
        }

        public void AddPlasmaSparks4(Vector3 position, Vector3 velocity, int index)
        {
            plasmaSparkEmitter4.AddParticles(TimeSpan.Zero, position, velocity, Vector3.Zero);
        }

        public void AddPlasmaSmoke(Vector3 position, Vector3 velocity, int index)
        {
            plasmaSmokeEmitter.AddParticles(TimeSpan.Zero, position, velocity, Vector3.Zero);
        }

        /// <summary>
        /// When flip is true, the velocity is negated before it is passed on. For example, (3, 1,
        /// 0) becomes (-3, -1, 0). AddSparks2 and AddWraithHit apply the same rule.
        /// </summary>
        public void AddSparks(Vector3 position, Vector3 velocity, bool flip)
        {
            sparkEmitter.AddParticles(TimeSpan.Zero, position, flip ? -velocity : velocity, Vector3.Zero);
        }
        public void AddSparks2(Vector3 position, Vector3 velocity, bool flip)
        {
            sparkEmitter2.AddParticles(TimeSpan.Zero, position, flip ? -velocity : velocity, Vector3.Zero);
        }

        public void AddWraithHit(Vector3 position, Vector3 velocity, bool flip)
        {
            wraithHitEmitter.AddParticles(TimeSpan.Zero, position, flip ? -velocity : velocity, Vector3.Zero);
        }

       
        /// <summary>
        /// Allocates a projectile from the smoke trail pool; the returned projectile is not kept.
        /// </summary>
        public void AddSmokeTrail(Vector3 position, Vector3 velocity)
        {
            this.smokeTrailProjectiles.Allocate(position, velocity, Vector3.Zero);
        }

        public void AddGSparks(Vector3 position, Vector3 velocity, bool flip)
        {
            gSparkEmitter.AddParticles(TimeSpan.Zero, position, velocity, Vector3.Zero);
        }

        public void AddSplat(Vector3 position, Vector3 velocity, bool flip)
        { 
           splatEmitters.AddParticles(TimeSpan.Zero, position, velocity, Vector3.Zero);
        }

        /// <summary>
        /// Uses the collection's overload that takes a transform matrix and the flip flag directly,
        /// rather than a position and velocity.
        /// </summary>
        public void AddLightningSparks(Matrix position, bool flip)
        {
            lightningSparkEmitter.AddParticles(position, flip);
        }

        /// <summary>
        /// Draws each system in Particles insertion order, using the camera's position, view and
        /// projection for every one.
        /// </summary>
        public void Draw(GameTime gameTime, Camera camera)
        {
            foreach (IBaseParticle particle in Particles)
            {
                particle.Draw(gameTime, camera.CameraPosition, camera.View, camera.Projection);
            }
        }

        #endregion
    }
}
