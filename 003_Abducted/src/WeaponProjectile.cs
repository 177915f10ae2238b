/*
 * Keeps three fixed static pools of projectile objects (pistol bullets, fireballs and crossbow
 * bolts). Callers fill them through the Add methods, and UpdateProjectiles advances them each
 * frame. Each step moves a shot along its velocity, tests the segment it covered with the room's
 * GetShotIntersect, and applies damage, knockback, score and effects to whatever it hit. A slot is
 * freed by clearing busy, either on a hit or once the shot is more than 2500 units from its spawn
 * point. Bullets and fireballs appear as particle trails from the room's ParticleMgr, while bolts
 * are drawn with one shared model. Fireballs also carry a looping fly sound that is stopped when
 * they end. AllocateProjectiles must run first, because the Add, update, clear and draw methods
 * index the pools directly. VertexDataAccessor separately reads one vertex element out of a vertex
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using GeometricIntersection;
using Particle3D;

namespace Abducted
{
    class WeaponProjectile
    {
        /// <summary>
        /// With zero gravity, the velocity.Y decrement in the update methods changes nothing, so
        /// every shot flies in a straight line.
        /// </summary>
        const float gravity = 0;
        const int projectile_count = 200;
        /// <summary>
        /// Size of each of the three pools. All three are the same length, so the shared wraparound
        /// index in count is valid for whichever pool is used next.
        /// </summary>
        private const int maxProjectiles = 100;

        /// <summary>
        /// Spawn point, set by each Add method. It is used for the 2500-unit range check and passed
        /// to weaponsFire as the shot's origin. The update methods declare a local with the same
        /// name, so there the field is reached as this.startPosition.
        /// </summary>
        public Vector3 startPosition;

        public Vector3 position;
        public Vector3 velocity;
        public float rotation;
        public Matrix rotationMatrix;
        /// <summary>
        /// A point 50 units along negative local X, rotated to the shot's orientation by each Add
        /// method.
        /// </summary>
        Vector3 shotOffset;

        float damage;

        /// <summary>
        /// Static, so it only ever holds the position of the projectile updated most recently.
        /// </summary>
        static Vector3 testPos;

        int plasmaHitId;
        static Model boltModel;
        int boltHitId;

        int objectHitId;
        int missleFlyId;
        /// <summary>
        /// -1 means no fly-sound instance is held. It is reset only when SoundManager.Stop reports
        /// success, so a failed stop is retried on a later update.
        /// </summary>
        int missleFlyInstanceId = -1;

        /// <summary>
        /// Point light that the update methods refill and add to the level on every update while
        /// the shot exists (never for bolts).
        /// </summary>
        GameMgr.LightEntity light = new GameMgr.LightEntity();

        GeometricIntersection.Capsule capsule = new Capsule();

        TimeSpan plasmaHitDuration0 = TimeSpan.Zero;
        TimeSpan plasmaHitDuration1 = TimeSpan.Zero;

        /// <summary>
        /// Pool for pistol bullets. The other two pools are declared further down with the shared
        /// index.
        /// </summary>
        static WeaponProjectile[] projectileList = null;

        CollisionModel sourceModel;
        public enum ProjectileType
        {
            PistolBullet,
            Missle,
            Bolt,
            FireBall,
            PoisonBall,
        }
        /// <summary>
        /// Handle to the particle trail. It is null for bolts and after the trail has been removed,
        /// so every use is guarded by a null or type check.
        /// </summary>
        IBaseProjectile particleProjectile;

        GameMgr room;

        /// <summary>
        /// True while the slot is in flight. Updating and drawing only touch busy entries, and a
        /// slot with busy false may be taken by the next Add call.
        /// </summary>
        bool busy;
        /// <summary>
        /// Once true, the update methods stop moving the shot and skip the hit test.
        /// </summary>
        bool collide;

        ProjectileType projectileType;

        /// <summary>
        /// Passed to GetShotIntersect together with playerIndex, so the room can tell whose shot is
        /// being tested.
        /// </summary>
        bool playerSource;
        int playerIndex;

        public bool Busy
        {
            get { return busy; }
        }

        public bool Collide
        {
            get { return collide; }
        }

        Game game;

        /// <summary>
        /// Registers the hit, fly and object-impact sounds with SoundManager and keeps the returned
        /// ids per object. Plasma hits and bolt hits load the same asset.
        /// </summary>
        public WeaponProjectile(ContentManager content, Game game)
        {
            this.game = game;
            plasmaHitId = SoundManager.AddSound(content, @"Sounds/plasma_hit", 8, false);
            boltHitId = SoundManager.AddSound(content, @"Sounds/plasma_hit", 8, false);
            missleFlyId = SoundManager.AddSound(content, @"Sounds/missle_fly", 20, true);
            objectHitId = SoundManager.AddSound(content, @"Sounds/Dropped Wooden Floor", false);

        }

        static WeaponProjectile[] fireBallList = null;
        static WeaponProjectile[] boltList = null;
        /// <summary>
        /// One next-slot index shared by all three pools. For example, if count is 5, AddFireball
        /// fills fireBallList[5] and moves count to 6, and the next AddPlasmaProjectile then fills
        /// projectileList[6].
        /// </summary>
        static int count = 0;

        /// <summary>
        /// Each pool is built only while it is null, so a repeat call just reloads the bolt model.
        /// The first call constructs 300 objects, and each one runs the constructor's four AddSound
        /// calls.
        /// </summary>
        public static void AllocateProjectiles(ContentManager content, Game game)
        {
            boltModel = content.Load<Model>(@"characters/bolt");

            if (projectileList == null)
            {
                projectileList = new WeaponProjectile[maxProjectiles];
                for (int i = 0; i < maxProjectiles; ++i)
                {
                    projectileList[i] = new WeaponProjectile(content, game);
                }
            }

            if (fireBallList == null)
            {
                fireBallList = new WeaponProjectile[maxProjectiles];
                for (int i = 0; i < maxProjectiles; ++i)
                {
                    fireBallList[i] = new WeaponProjectile(content, game);
                    fireBallList[i].light = new GameMgr.LightEntity();
                }
            }

            if (boltList == null)
            {
                boltList = new WeaponProjectile[maxProjectiles];
                for (int i = 0; i < maxProjectiles; ++i)
                {
                    boltList[i] = new WeaponProjectile(content, game);
                }
            }
        }

        /// <summary>
        /// Takes the slot at count without checking busy, so when the index wraps, a shot still in
        /// flight is overwritten. The slot is always tagged PistolBullet, which is the only type
        /// UpdateProjectiles advances from this pool.
        /// </summary>
        public static void AddPlasmaProjectile(WeaponBase.Source projectileSource, int playerIndex, CollisionModel sourceModel, GameMgr room, Vector3 position, Vector3 velocity, float rotation, float damage, int type , Color shotColor)
        {
            WeaponProjectile projectile = projectileList[count];

            // Wraparound: after slot 99, count returns to 0, so the 101st allocation reuses slot
            // 0.
            ++count;
            if (count >= projectileList.Length)
            {
                count = 0;
            }
            projectile.room = room;

            projectile.damage = damage;
            projectile.sourceModel = sourceModel;
            projectile.position = position;
            projectile.velocity = velocity;
            projectile.rotation = rotation;
            projectile.projectileType = ProjectileType.PistolBullet;
            projectile.startPosition = position;

            // Starts the visible trail at the spawn point. The handle is kept so the trail can be
            // moved each frame and removed on impact.
            projectile.particleProjectile = room.ParticleMgr.AddProjectile(position, velocity);

            // Rotation about (0,0,-1), the same axis as Vector3.Forward in AddFireball. For
            // example, rotation π/2 turns (-50,0,0) into (0,50,0).
            Quaternion test = Quaternion.CreateFromAxisAngle(new Vector3(0,0,-1), rotation);

            projectile.shotOffset = Vector3.Transform(new Vector3(-50, 0, 0), test);

            // The activation flags are set after every other field, and collide is cleared so the
            // new shot moves and is hit-tested from its first update.
            projectile.busy = true;
            projectile.collide = false;
            projectile.playerSource = projectileSource == WeaponBase.Source.Player;
            projectile.playerIndex = playerIndex;
        }

        public static void AddFireball(WeaponBase.Source projectileSource, int playerIndex, CollisionModel sourceModel, GameMgr room, Vector3 position, Vector3 velocity, float rotation, float damage)
        {
            WeaponProjectile projectile = fireBallList[count];
            
            ++count ;
            if (count >= fireBallList.Length)
            {
                count = 0;
            }

            projectile.room = room;

            projectile.damage = damage;
            projectile.sourceModel = sourceModel;
            projectile.position = position;
            projectile.velocity = velocity;
            projectile.rotation = rotation;
            projectile.projectileType = ProjectileType.FireBall;
            projectile.startPosition = position;

            projectile.particleProjectile = room.ParticleMgr.AddFireBall(position, velocity);

            Matrix rotationMatrix = Matrix.CreateFromAxisAngle(Vector3.Forward, rotation);
            projectile.shotOffset = Vector3.Transform(new Vector3(-50, 0, 0), rotationMatrix);

            projectile.busy = true;
            projectile.collide = false;
            projectile.playerSource = projectileSource == WeaponBase.Source.Player;
            projectile.playerIndex = playerIndex;
            // Tries to stop any fly loop left from the slot's previous shot. The id is then
            // overwritten by the new Play call either way.
            if (projectile.missleFlyInstanceId >= 0)
            {
                if (SoundManager.Stop(room, projectile.missleFlyId, projectile.missleFlyInstanceId))
                {
                    projectile.missleFlyInstanceId = -1;
                }
            }
            // The volume is computed from the first player's position and the spawn point, with
            // the same 200 and 2000 arguments that UpdateFireBall uses each frame.
            float Vol = SoundManager.Volume(room.player[0].Position, position, 200.0f, 2000.0f);
            projectile.missleFlyInstanceId = SoundManager.Play(room, projectile.missleFlyId, Vol);
        }

        /// <summary>
        /// Bolts take a full rotation matrix instead of an angle. It is kept in rotationMatrix so
        /// Draw can orient the bolt model.
        /// </summary>
        public static void AddBolt(WeaponBase.Source projectileSource, int playerIndex, CollisionModel sourceModel, GameMgr room, Vector3 position, Vector3 velocity, Matrix rotation, float damage)
        {
            WeaponProjectile projectile = boltList[count];

            ++count;
            if (count >= boltList.Length)
            {
                count = 0;
            }

            projectile.room = room;

            projectile.damage = damage;
            projectile.sourceModel = sourceModel;
            projectile.position = position;
            projectile.velocity = velocity;
            projectile.rotationMatrix = rotation;
            projectile.projectileType = ProjectileType.Bolt;
            projectile.startPosition = position;
            // Bolts have no trail. A null handle keeps the trail calls in UpdateProjectile from
            // touching a stale handle.
            projectile.particleProjectile = null;

            projectile.shotOffset = Vector3.Transform(new Vector3(-50, 0, 0), rotation);

            projectile.busy = true;
            projectile.collide = false;
            projectile.playerSource = projectileSource == WeaponBase.Source.Player;
            projectile.playerIndex = playerIndex;

        }

        /// <summary>
        /// The projectile type's ordinal picks the explosion variant, for example FireBall gives 3.
        /// </summary>
        public void Explode()
        {
            room.ParticleMgr.AddPlasmaExplosion(position, (int)projectileType);
            room.ParticleMgr.AddHitSprite(position, null);
        }

        /// <summary>
        /// Advances bullets and bolts. The order is: move the shot, refresh its light, free it when
        /// out of range, otherwise hit-test the covered segment and resolve the hit. If nothing was
        /// hit, the trail is moved instead.
        /// </summary>
        public void UpdateProjectile(float elapsedTime)
        {
            //Setup an eleemnt of damge that wears off over time i.e increase damage the longer the enemy is in the lasers path
            if (plasmaHitDuration0 > TimeSpan.Zero)
            {
                // elapsedTime is in seconds and is converted to milliseconds for the TimeSpan
                // countdown.
                plasmaHitDuration0 -= TimeSpan.FromMilliseconds(elapsedTime * 1000.0f);
            }
            if (plasmaHitDuration1 > TimeSpan.Zero)
            {
                plasmaHitDuration1 -= TimeSpan.FromMilliseconds(elapsedTime * 1000.0f);
            }

            CollisionRoutines.CollisionType intersectedObject = CollisionRoutines.CollisionType.Unknown;
            Microsoft.Xna.Framework.Plane hitPlane;
            Vector3 intersectVector = Vector3.Zero;
            BSPLoader.Level.CollisionModel hitDoor;

            // The local starts at the position before this frame's move and becomes the start of
            // the hit-test segment, shadowing the spawn-point field.
            Vector3 startPosition = position;
            CollisionModel liveObject = null;



            if (!collide)
            {
                //Move the bullet
                position = position + (velocity * elapsedTime);
                velocity.Y -= elapsedTime * gravity;
            }
            Vector3 transVelocity = velocity;
            transVelocity.Normalize();

            testPos = position;
            // The segment starts 30 units behind the previous position, so consecutive segments
            // overlap. For example, a speed of 1500 along X with elapsedTime 0.02 moves the shot
            // 30 units, and the test covers 60 units, from old.x-30 to old.x+30.
            startPosition -= transVelocity * 30.0f;
            Vector3 checkVelocity = velocity;
            checkVelocity.Y = 0;
            checkVelocity.Normalize();

            if (projectileType != ProjectileType.Bolt)
            {
                light.position = position;
                light.falloff = 60.0f;
                light.intensity = 1.5f;
                light.color = Color.LightBlue;
                light.type = LightType.Point;
                room.Level.AddLight(light);
            }

            // Range is measured from the spawn field, not the local. Past 2500 units, the trail is
            // removed, the slot is freed and the method returns before any hit test.
            if (Vector3.Distance(this.startPosition, position) > 2500)
            {
                if (projectileType != ProjectileType.Bolt && particleProjectile != null)
                {
                    particleProjectile.Remove(position, Vector3.Normalize(velocity));
                }

                collide = true;
                busy = false;
                return;
            }
            
            //Determine If the ballistic has collided with something in the environment
            if (!collide && ((intersectedObject = room.GetShotIntersect(playerSource, playerIndex, startPosition, position, out hitPlane, out intersectVector, out liveObject, out hitDoor)) != CollisionRoutines.CollisionType.Unknown))
            {
                bool hitShield = false;
                float projectileOrientation = (float)Math.Atan2(-velocity.Z, velocity.X);
                // This is the frame's travel plus the 30-unit back-off. Effects are placed 10% of
                // it back from the hit point, for example 4.6 units when the shot moved 16 units
                // this frame.
                Vector3 shiftHack = (position - startPosition);
                collide = true;
                bool isplasma = false;
                bool headway = false;

                // The trail is removed on any hit. It is recreated below only when the shot misses
                // an enemy's custom shape and keeps flying.
                if (projectileType != ProjectileType.Bolt && particleProjectile != null)
                {
                    particleProjectile.Remove(position, Vector3.Normalize(velocity));
                    particleProjectile = null;
                }
                // Players take the full damage, with a push of one fifth of the shot's velocity.
                // No shield or headshot test is made.
                if (intersectedObject == CollisionRoutines.CollisionType.Player && liveObject != null)
                    liveObject.weaponsFire(velocity / 5.0f, (int)damage, false, intersectVector, WeaponBase.AttackType.Shot, this.startPosition);
                else if (intersectedObject == CollisionRoutines.CollisionType.Enemy && liveObject != null && liveObject.IsAlive)
                {
                    // Enemy hits are cast to EnemyZombie, so any object reported as Enemy must be
                    // one.
                    EnemyZombie enemy = ((EnemyZombie)liveObject);
                    Vector3 velocityTest = Vector3.Normalize(velocity);
                    Ray projTest = new Ray(this.startPosition, velocityTest);
                    // Model type 3 only changes which spark effect is spawned further down.
                    headway =  enemy.EnemyModelType == 3;
                    EnemyZombie.HitType shieldType = EnemyZombie.HitType.Hit;
                    Vector3 shieldpoint;
                    // Model types 4 and 5 get a second, finer test along a ray from the spawn
                    // point, which returns Hit, Shield or None. A non-zero shield point replaces
                    // the hit point used for effects and damage.
                    if (enemy.EnemyModelType == 5 || enemy.EnemyModelType == 4)
                    {
                        shieldType = enemy.CheckCustomCollision(projTest, out shieldpoint);
                        if (shieldType != EnemyZombie.HitType.None)
                        {
                            if(shieldpoint != Vector3.Zero)
                            intersectVector = shieldpoint;
                        }
                        // Body hits on model type 5 get the same green explosion as bolts.
                        if (enemy.EnemyModelType == 5 && shieldType == EnemyZombie.HitType.Hit)
                            isplasma = true;
                        else
                            isplasma = false;

                    }
                    // The knockback starts as the horizontal shot direction. Each branch then sets
                    // Y after normalizing, so the final push is not unit length.
                    velocityTest.Y = 0;
                    velocityTest.Normalize();


                    bool isHeadShot = false;
                    // Shield hits spawn sparks and call ShieldHit with the full damage, but
                    // weaponsFire is not called. The shot still ends.
                    if(shieldType == EnemyZombie.HitType.Shield)
                    {
                        room.ParticleMgr.AddPlasmaSparks3(intersectVector, -velocityTest * 50, 0);
                        float Vol1 = SoundManager.Volume(room.player[0].Position, intersectVector, 100.0f, 1200.0f);
                        enemy.ShieldHit(intersectVector, (int)damage, objectHitId, Vol1);
                    }
                    else if (shieldType == EnemyZombie.HitType.None)
                    {
                        collide = false;
                        if (projectileType != ProjectileType.Bolt)
                            particleProjectile = room.ParticleMgr.AddProjectile(position, velocity);
                    }
                    else if (projectileType == ProjectileType.Bolt)
                    {
                        // A bolt push of (1,0.4,0)×600 gives (600,240,0) for a shot along X. A
                        // headshot doubles damage, and only the first player's shots unlock the
                        // achievement.
                        velocityTest.Y = 0.4f;
                        if (liveObject.CheckHeadShot(projTest))
                        {
                            if (sourceModel == room.player[0])
                                room.SetAchievement(Achievements.AchievementType.headShot);
                            damage = damage * 2;
                        }
                        liveObject.weaponsFire(velocityTest * 600, (int)damage, false, intersectVector, WeaponBase.AttackType.Bolt, this.startPosition);
                    }
                    else
                    {
                        // A bullet push of (1,0.3,0)×300 gives (300,90,0). The headshot rules are
                        // the same as for bolts.
                        isHeadShot = liveObject.CheckHeadShot(projTest);
                        velocityTest.Y = 0.3f;
                        if (isHeadShot)
                        {
                            if (sourceModel == room.player[0])
                                room.SetAchievement(Achievements.AchievementType.headShot);
                            damage = damage * 2;
                        }
                        liveObject.weaponsFire(velocityTest * 300, (int)damage, false, intersectVector, WeaponBase.AttackType.Shot, this.startPosition);
                    }
                    // IsAlive is read after damage is applied, so only the killing shot credits
                    // the score. The weapon type recorded follows the projectile type.
                    if (!liveObject.IsAlive)  // if dead then add score
                    {
                        if (this.sourceModel != null)
                        {
                            if (projectileType == ProjectileType.Bolt)
                            {
                                this.sourceModel.AddScore(liveObject.killScore, WeaponBase.WeaponType.Crossbow, enemy.EnemyModelType, isHeadShot);
                            }
                            else
                            {
                                this.sourceModel.AddScore(liveObject.killScore, WeaponBase.WeaponType.Pistol, enemy.EnemyModelType, isHeadShot);
                            }
                        }
                    }
                }
                else if (intersectedObject == CollisionRoutines.CollisionType.Wall &&
                    hitDoor != null && hitDoor.owner != null)
                {
                    float Vol1 = SoundManager.Volume(room.player[0].Position, intersectVector, 100.0f, 1200.0f);
                    WeaponBase.Damage(room, hitDoor, 20, objectHitId, Vol1, sourceModel);
                }
                else if (intersectedObject == CollisionRoutines.CollisionType.Object ||
                         intersectedObject == CollisionRoutines.CollisionType.Wall ||
                         intersectedObject == CollisionRoutines.CollisionType.Door)
                {

                    Matrix rotationMatrix = Matrix.CreateFromAxisAngle(Vector3.Forward, rotation);
                    rotationMatrix.Translation = position;

                }
                // Bolts and type-5 body hits get a green explosion. Otherwise, plain walls give
                // plasma sparks, and enemies give Sparks3 at speed 100 for model type 3 or Sparks4
                // at speed 20 for other models. Every other hit gets Sparks3 at speed 20.
                if (!hitShield && collide)
                {
                    if (projectileType == ProjectileType.Bolt || isplasma)
                    {
                        room.ParticleMgr.AddGreenExplosion((intersectVector - shiftHack * 0.1f), -Vector3.Normalize(velocity) * 100, 1);
                    }
                    else
                    {
                        if (intersectedObject == CollisionRoutines.CollisionType.Wall && (hitDoor == null || hitDoor.owner == null))
                            room.ParticleMgr.AddPlasmaSparks((intersectVector - shiftHack * 0.1f), -Vector3.Normalize(velocity) * 100, 1);
                        else if (intersectedObject == CollisionRoutines.CollisionType.Enemy)
                        {
                            if (headway == true)
                            {
                                room.ParticleMgr.AddPlasmaSparks3((intersectVector - shiftHack * 0.1f), -Vector3.Normalize(velocity) * 100, 1);
                            }
                            else
                            {
                                room.ParticleMgr.AddPlasmaSparks4((intersectVector - shiftHack * 0.1f), -Vector3.Normalize(velocity) * 20, 1);
                            }
                        }
                        else
                            room.ParticleMgr.AddPlasmaSparks3((intersectVector - shiftHack * 0.1f), -Vector3.Normalize(velocity) * 20, 1);
                    }
                }
                if (collide)
                {
                    // The impact sound is placed at the segment start, 30 units behind the
                    // previous position.
                    float Vol = SoundManager.Volume(room.player[0].Position, startPosition, 100.0f, 1200.0f);
                    SoundManager.Play(room, plasmaHitId, Vol);
                }
                // Frees the slot unless the shot passed through an enemy's custom shape.
                busy = !collide;
            }
            else
            {
                if (projectileType != ProjectileType.Bolt && particleProjectile != null)
                {
                    // Still flying: the trail follows the new position and direction.
                    particleProjectile.UpdatePosition(position, Vector3.Normalize(velocity));
                }
            }
        }

        /// <summary>
        /// Advances one fireball. It differs from UpdateProjectile in several ways: the light is
        /// always added, with falloff 40; leaving range falls through instead of returning; any hit
        /// frees the slot. While the fireball flies, its looping fly sound has its volume updated
        /// each frame, and the sound is stopped once collide is set.
        /// </summary>
        public void UpdateFireBall(float elapsedTime)
        {
            //Setup an eleemnt of damge that wears off over time i.e increase damage the longer the enemy is in the lasers path
            if (plasmaHitDuration0 > TimeSpan.Zero)
            {
                plasmaHitDuration0 -= TimeSpan.FromMilliseconds(elapsedTime * 1000.0f);
            }
            if (plasmaHitDuration1 > TimeSpan.Zero)
            {
                plasmaHitDuration1 -= TimeSpan.FromMilliseconds(elapsedTime * 1000.0f);
            }

            CollisionRoutines.CollisionType intersectedObject = CollisionRoutines.CollisionType.Unknown;
            Microsoft.Xna.Framework.Plane hitPlane;
            Vector3 intersectVector = Vector3.Zero;
            BSPLoader.Level.CollisionModel hitDoor;

            Vector3 startPosition = position;
            CollisionModel liveObject = null;


            if (!collide)
            {
                //Move the bullet
                position = position + (velocity * elapsedTime);
                velocity.Y -= elapsedTime * gravity;
            }
            Vector3 transVelocity = velocity;
            transVelocity.Normalize();

            testPos = position;
            startPosition -= transVelocity * 30.0f;
            Vector3 checkVelocity = velocity;
            checkVelocity.Y = 0;
            checkVelocity.Normalize();


            light.position = position;
            light.falloff = 40.0f;
            light.intensity = 1.5f;
            light.color = Color.LightBlue;
            light.type = LightType.Point;
            room.Level.AddLight(light);

            // Past 2500 units the slot is freed. Because the hit test is in an else-if, it is
            // skipped, but the sound stop at the end still runs.
            if (Vector3.Distance(this.startPosition, position) > 2500)
            {
                if (particleProjectile != null)
                {
                    particleProjectile.Remove(position, Vector3.Normalize(velocity));
                    particleProjectile = null;
                }

                collide = true;
                busy = false;
            }

            else if (!collide && ((intersectedObject = room.GetShotIntersect(playerSource, playerIndex, startPosition, position, out hitPlane, out intersectVector, out liveObject, out hitDoor)) != CollisionRoutines.CollisionType.Unknown))
            {
                // The hit sound uses the 200/2000 range, wider than the 100/1200 used by bullets.
                float Vol = SoundManager.Volume(room.player[0].Position, startPosition, 200.0f, 2000.0f);
                SoundManager.Play(room, plasmaHitId, Vol);

                collide = true;
                if (particleProjectile != null)
                {
                    particleProjectile.Remove(position, Vector3.Normalize(velocity));
                    particleProjectile = null;
                }
                // The explosion is placed at the fireball's own position, not at the reported hit
                // point.
                room.ParticleMgr.AddFireBallExplosion(position, 1);

                // Players take normal damage with a push of velocity/5.
                if (intersectedObject == CollisionRoutines.CollisionType.Player && liveObject != null)
                    liveObject.weaponsFire(velocity / 5.0f, (int)damage, false, intersectVector, WeaponBase.AttackType.Fireball, this.startPosition);

                else if (intersectedObject == CollisionRoutines.CollisionType.Enemy && liveObject.IsAlive)
                {
                    // Enemies take double damage and a stronger push of velocity/2. Kills are
                    // scored as Fireball with headshot false.
                    liveObject.weaponsFire(velocity / 2.0f, (int)damage * 2, false, intersectVector, WeaponBase.AttackType.Fireball, this.startPosition);
                    if (!liveObject.IsAlive)  // if dead then add score
                    {
                        if (this.sourceModel != null)
                        {
                            this.sourceModel.AddScore(liveObject.killScore, WeaponBase.WeaponType.Fireball, ((EnemyZombie)liveObject).EnemyModelType, false);
                        }
                    }
                }
                else if (intersectedObject == CollisionRoutines.CollisionType.Wall && hitDoor != null && hitDoor.owner != null)
                {
                    float Vol1 = SoundManager.Volume(room.player[0].Position, intersectVector, 100.0f, 1200.0f);
                    WeaponBase.Damage(room, hitDoor, 20, objectHitId, Vol1, sourceModel);
                }
                else if (intersectedObject == CollisionRoutines.CollisionType.Object ||
                         intersectedObject == CollisionRoutines.CollisionType.Wall ||
                         intersectedObject == CollisionRoutines.CollisionType.Door)
                {
                    Matrix rotationMatrix = Matrix.CreateFromAxisAngle(Vector3.Forward, rotation);
                    rotationMatrix.Translation = position;

                    float projectileOrientation = (float)Math.Atan2(-velocity.Z, velocity.X);
                }
                // Every fireball hit ends the shot, whatever was struck.
                busy = false;
            }
            else
            {
                if (particleProjectile != null)
                {
                    particleProjectile.UpdatePosition(position, Vector3.Normalize(velocity));
                }

                // Keeps the fly loop's loudness tracking the distance between the first player and
                // the fireball.
                float Vol = SoundManager.Volume(room.player[0].Position, position, 200.0f, 2000.0f);
                SoundManager.SetVolume(room, missleFlyId, missleFlyInstanceId, Vol);

            }


            // Once collided, the loop is stopped. If Stop fails, the id is kept, and
            // UpdateProjectiles retries it after busy goes false.
            if (collide == true && missleFlyInstanceId >= 0)
            {
                if (SoundManager.Stop(room, missleFlyId, missleFlyInstanceId))
                {
                    missleFlyInstanceId = -1;
                }
            }
        }

        public void ExplodeProjectile()
        {
            collide = true;
        }

        /// <summary>
        /// Scans only the pistol-bullet pool, even though it is an instance method. Only the first
        /// busy bullet within 20 units is marked, and the method then returns true.
        /// </summary>
        public bool CheckProjectiles(Vector3 Position)
        {
            for (int i = 0; i < projectileList.Length; ++i)
            {
                if (projectileList[i].busy == true && Vector3.Distance(Position, projectileList[i].position) < 20)
                {
                    projectileList[i].ExplodeProjectile();
                    return true;
                }
            }

            return false;
        }

        public static void Paused()
        {
        }

        /// <summary>
        /// Each call runs in this order: the optional clear, then pistol bullets, then fireballs,
        /// then bolts. Bolts reuse UpdateProjectile, whose Bolt checks skip the light and the
        /// trail.
        /// </summary>
        public static void UpdateProjectiles(GameMgr gameMgr, float elapsedTime)
        {
            if (clearedProjectiles)
                ClearProjectiles(gameMgr);

            for (int i = 0; i < projectileList.Length; ++i)
            {
                if (projectileList[i].busy && projectileList[i].projectileType == ProjectileType.PistolBullet)
                    projectileList[i].UpdateProjectile(elapsedTime);
            }
            for (int i = 0; i < fireBallList.Length; ++i)
            {
                if (fireBallList[i].busy)
                    fireBallList[i].UpdateFireBall(elapsedTime);
                else
                {
                    // Idle fireball slots keep retrying to stop any fly loop that an earlier Stop
                    // failed to end.
                    if (fireBallList[i].missleFlyInstanceId >= 0)
                    {
                        if (SoundManager.Stop(gameMgr, fireBallList[i].missleFlyId, fireBallList[i].missleFlyInstanceId))
                        {
                            fireBallList[i].missleFlyInstanceId = -1;
                        }
                    }
               }
            }
            for (int i = 0; i < boltList.Length; ++i)
            {
                if (boltList[i].busy)
                    boltList[i].UpdateProjectile(elapsedTime);
            }
        }

        public static void CheckCollision(float elapsedTime, Camera camera)
        {
        }

        static bool clearedProjectiles = false;


        /// <summary>
        /// Frees every busy slot in all three pools. A trail is removed only if it is still
        /// enabled. The fireball sound id is reset to -1 whether or not Stop succeeds. Bolts only
        /// need busy cleared.
        /// </summary>
        public static void ClearProjectiles(GameMgr gameMgr)
        {
            clearedProjectiles = false;
            for (int i = 0; i < projectileList.Length; ++i)
            {
                if (projectileList[i].busy == true)
                {
                    if (projectileList[i].particleProjectile != null && projectileList[i].particleProjectile.Enabled)
                    {
                        projectileList[i].particleProjectile.Remove(Vector3.Zero, Vector3.Zero);
                        projectileList[i].particleProjectile = null;
                    }
                    projectileList[i].busy = false;
                }
            }
            for (int i = 0; i < fireBallList.Length; ++i)
            {
                if (fireBallList[i].busy == true)
                {
                    if (fireBallList[i].particleProjectile != null && fireBallList[i].particleProjectile.Enabled)
                    {
                        fireBallList[i].particleProjectile.Remove(Vector3.Zero, Vector3.Zero);
                        fireBallList[i].particleProjectile = null;
                    }
                    if (fireBallList[i].missleFlyInstanceId >= 0)
                    {
                        SoundManager.Stop(gameMgr, fireBallList[i].missleFlyId, fireBallList[i].missleFlyInstanceId);
                        fireBallList[i].missleFlyInstanceId = -1;
                    }

                    fireBallList[i].busy = false;
                }
            }
            for (int i = 0; i < boltList.Length; ++i)
            {
                if (boltList[i].busy == true)
                {
                    boltList[i].busy = false;
                }
            }
        }

        /// <summary>
        /// Only bolts are drawn here, because bullets and fireballs are shown by their particle
        /// trails.
        /// </summary>
        public static void DrawProjectiles(GameMgr gameMgr, Camera camera)
        {
            for (int i = 0; i < boltList.Length; ++i)
            {
                if (boltList[i].busy)
                    boltList[i].Draw(camera);
            }
        }

        void Draw(Camera camera)
        {
            // The model is first given a quarter turn about X and then the bolt's stored rotation.
            // Translation is set afterwards, so the position is not itself rotated.
            Matrix model = Matrix.CreateRotationX(MathHelper.PiOver2) * rotationMatrix;
            model.Translation = position;


            for (int i = 0; i < boltModel.Meshes.Count; i++)
            {
                ModelMesh mesh;
                mesh = boltModel.Meshes[i];
                
                foreach (Microsoft.Xna.Framework.Graphics.Effect effect in mesh.Effects)
                {
                    // Parameters are looked up by name, so every effect on the bolt model must
                    // expose World, View and Projection.
                    effect.Parameters["World"].SetValue(model);
                    effect.Parameters["View"].SetValue(camera.View);
                    effect.Parameters["Projection"].SetValue(camera.Projection);
                }

                mesh.Draw();
            }
        }
    }

    /// <summary>
    /// Reads one kind of per-vertex data, chosen by VertexElementUsage, out of a vertex buffer,
    /// using a declaration that describes the buffer's layout.
    /// </summary>
    class VertexDataAccessor
    {
        private VertexBuffer buffers;
        private VertexDeclaration vertexDeclaration;

        /// <summary>
        /// Uses the buffer's own declaration.
        /// </summary>
        public VertexDataAccessor(VertexBuffer vertexBuffer)
        {
            buffers = vertexBuffer;
            vertexDeclaration = vertexBuffer.VertexDeclaration;
        }

        /// <summary>
        /// Takes an explicit declaration, which must match the buffer's real layout for the offsets
        /// and stride to be right.
        /// </summary>
        public VertexDataAccessor(VertexBuffer vertexBuffers, VertexDeclaration declaration)
        {
            buffers = vertexBuffers;
            vertexDeclaration = declaration;
        }

        /// <summary>
        /// True if any element in the declaration has the requested usage.
        /// </summary>
        public bool IsUsagePresent(VertexElementUsage usage)
        {
            VertexElement[] elements = vertexDeclaration.GetVertexElements();

            foreach (VertexElement element in elements)
            {
                if (element.VertexElementUsage == usage)
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Returns one T per vertex for the requested usage, and throws when the usage is absent.
        /// </summary>
        public T[] GetData<T>(VertexElementUsage usage) where T : struct
        {
            VertexElement[] elements = vertexDeclaration.GetVertexElements();

            VertexElement element = new VertexElement();
            bool bFailed = false;

            // Find the specific usage from the list of elements in the vertex buffer
            foreach (VertexElement e in elements)
            {
                // There is no break, so if several elements share the usage (for example, two
                // TextureCoordinate sets), the last one in the declaration is read.
                if (e.VertexElementUsage == usage)
                {
                    element = e;
                    // Despite its name, bFailed becomes true when a match is found, and the throw
                    // below fires only when it stays false.
                    bFailed = true;
                }
            }

            if (!bFailed)
                throw new Exception("The requested data with the given VertexElementUsage is not present in the VertexBuffer");

            // GetData reads from the element's offset and steps by the vertex stride. For example,
            // with a 32-byte stride and a position at offset 0, it reads 12 bytes out of every 32
            // as a Vector3.
            int offset = element.Offset;
            int index = 0;
            int stride = vertexDeclaration.VertexStride;

            int length = buffers.VertexCount;
            // T must be the same size as the element's format for the values to line up.
            T[] data = new T[length];
            // Use GetData to get the raw vertex data from the vertex buffer
            buffers.GetData<T>(offset, data, index, length, stride);
            // Return the raw vertex data to the caller, it will have to interpret/use the information in some way.
            return data;
        }
    }
}
