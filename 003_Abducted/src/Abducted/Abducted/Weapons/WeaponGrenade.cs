/*
 * Manages a pool of up to four thrown grenades that fly under gravity, bounce, unfold into walkers
 * that head for the nearest opponent, and then explode. GetFire fills the next slot of a ring
 * buffer and spends ammo. Update moves each active grenade through a Launched, Bounced, Opening,
 * Attacking state machine using level ray casts, and explodes it once its fuse passes 4 seconds.
 * An explosion also starts a fading point light. Draw poses each active grenade's own animation
 * player with scratch bone arrays that all grenades share.
 */
using System;
using System.Linq;
using BSPLoader;
using GeometricIntersection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{
    class WeaponGrenade : WeaponBase
    {
        /// <summary>
        /// Sets the size of the grenade pool, the number of per-grenade models and the ammo cap;
        /// Reset starts ammo at half of this, which is 2.
        /// </summary>
        const int MaxGrenades = 4;
        const float gravityAcceleration = -500;

        SoundEffect expodeSound;
        SoundEffect hitSound;

        /// <summary>
        /// One instance per sound is reused by every grenade, so all queued clinks share one
        /// instance and all explosions share another.
        /// </summary>
        SoundEffectInstance expodeSoundInstance;
        SoundEffectInstance hitSoundInstance;

        /// <summary>
        /// Next ring slot that GetFire writes; it wraps to 0 after MaxGrenades, so a fifth throw
        /// overwrites the oldest slot whether or not that grenade is still active.
        /// </summary>
        int grenadeIndex = 0;

        /// <summary>
        /// Applied in the shot's local space before shotLocation, so the grenade spawns at (-5,
        /// -14, -32) relative to the shooter's transform.
        /// </summary>
        public static Matrix weaponMatrix = Matrix.CreateTranslation(-5.0f, -14.0f, -32.0f);

        /// <summary>
        /// Sized to the bone count in LoadContent and reused for every grenade in Draw.
        /// </summary>
        Matrix[] worldTransforms;
        Matrix[] skinTransforms;

        Capsule capsule = new Capsule();

        /// <summary>
        /// Because this is a struct, Update copies a slot into a local, changes the copy and writes
        /// it back; any change not written back is lost.
        /// </summary>
        struct GrenadeInfo
        {
            public Source source;
            public CollisionModel sourceModel;
            public int index;

            public Vector3 position;
            public Vector3 velocity;
            public Vector3 target;
            public float rotation;
            /// <summary>
            /// Fuse clock in seconds; the grenade explodes once this exceeds 4, and proximity
            /// checks add 4 to force that in the same frame.
            /// </summary>
            public float elapsed;
            public GrenadeState grenadeState;
            public bool active;
        };

        GrenadeInfo[] grenades = new GrenadeInfo[MaxGrenades];

        enum GrenadeState
        {
            Launched,
            Bounced,
            Opening,
            Attacking
        }

        /// <summary>
        /// Restores ammo to 2 of 4 and deactivates every slot, so no earlier grenade keeps flying
        /// or explodes later.
        /// </summary>
        public void Reset()
        {
            maxAmmoValue = MaxGrenades;
            ammoValue = MaxGrenades / 2;

            for (int i = 0; i < MaxGrenades; i++)
            {
                grenades[i].active = false;
            }
        }

        /// <summary>
        /// The model's Tag must hold skinning data, and the clips "idle", "open" and "walk" must
        /// exist, because the dictionary lookup throws on a missing name. Calling Reset here means
        /// that loading also refills ammo.
        /// </summary>
        public void LoadContent(ContentManager content, string modelName, GameMgr gameMgr)
        {
            model = content.Load<Model>(modelName);
            this.gameMgr = gameMgr;
            Reset();

            SkinnedModel.SkinningData skinningData = model.Tag as SkinnedModel.SkinningData;
            if (skinningData == null)
                throw new InvalidOperationException
                    ("This model does not contain a SkinningData tag.");

            animatedModel = new AnimatedModel(skinningData);
            // Each slot has its own animation player, so different grenades can play different
            // clips at the same time.
            for (int i = 0; i < MaxGrenades; i++)
                grenadeModels[i] = new AnimatedModel(skinningData);

            worldTransforms = new Matrix[skinningData.BindPose.Count];
            skinTransforms = new Matrix[skinningData.BindPose.Count];

            // Look up idle animation and start it playing.
            idle_clip = skinningData.AnimationClips["idle"];
            open_clip = skinningData.AnimationClips["open"];
            walk_clip = skinningData.AnimationClips["walk"];
            type = WeaponType.Grenade;

            // Sets the walk clip's duration to the time of its last keyframe, but only when that
            // time is positive.
            if (walk_clip.Keyframes.Last().Time > TimeSpan.Zero)
                walk_clip.SetDuration(walk_clip.Keyframes.Last().Time);

            expodeSound = content.Load<SoundEffect>("Sounds/explosion");
            hitSound = content.Load<SoundEffect>("Sounds/clink1");

            expodeSoundInstance = expodeSound.CreateInstance();
            hitSoundInstance = hitSound.CreateInstance();

            weaponOffset = new Vector3(0.0f, 0.0f, 30.0f);
        }

        float fireDelay = 0;

        private bool canFire = false;

        /// <summary>
        /// True only after Update has counted down the 2-second fireDelay while ammo is available;
        /// GetFire clears it.
        /// </summary>
        public override bool CanFire
        {
            get { return canFire; }
        }

        public void GetFire(Source source, CollisionModel sourceModel, int index, float elapsed, Matrix shotLocation, Vector3 initialVelocity, Vector3 direction)
        {
            // Without ammo, and unless InfiniteAmmo is set, the throw is ignored with no other
            // effect.
            if (ammoValue <= 0 && InfiniteAmmo == false)
                return;

            Matrix cameraPositionInverse = weaponMatrix * shotLocation;

            // Only the shooter's horizontal motion is added to the throw, so the vertical arc
            // comes from direction and gravity alone.
            initialVelocity.Y = 0;

            GrenadeInfo info =
                new GrenadeInfo()
                {
                    source = source,
                    sourceModel = sourceModel,
                    velocity = direction + initialVelocity,
                    position = cameraPositionInverse.Translation,
                    rotation = 0,
                    elapsed = 0,
                    index = index,
                    active = true,
                    target = Vector3.Zero,
                    grenadeState = GrenadeState.Launched
                };

            // Poses the slot's model at the start of the idle clip right away, so it draws
            // correctly before its first Update.
            grenadeModels[grenadeIndex].StartClip(idle_clip);
            grenadeModels[grenadeIndex].loopAnimation = false;
            grenadeModels[grenadeIndex].Update(TimeSpan.Zero, false);

            grenades[grenadeIndex++] = info;
            if (grenadeIndex >= MaxGrenades)
                grenadeIndex = 0;

            if (InfiniteAmmo == false)
                ammoValue--;

            fireDelay = 2;

            // Clears the shared clink throttle, so the new grenade's first impact can be heard.
            soundTime = 0;

            canFire = false;
        }

        /// <summary>
        /// Flash level, set to 2 on an explosion and drained at 4 per second, so the light lasts
        /// half a second.
        /// </summary>
        float lightLevel = 0;
        Vector3 lightPos;

        //point light
        GameMgr.LightEntity light = new GameMgr.LightEntity();

        AnimatedModel animatedModel;
        AnimatedModel[] grenadeModels = new AnimatedModel[MaxGrenades];

        SkinnedModel.AnimationClip idle_clip;
        SkinnedModel.AnimationClip open_clip;
        SkinnedModel.AnimationClip walk_clip;

        /// <summary>
        /// Shared by all grenades: each clink sets it to 0.5, so at most one clink plays per half
        /// second across the whole pool.
        /// </summary>
        float soundTime = 0;

        public void Update(float elapsed, GameMgr gameMgr)
        {
            Vector3 explodePosition = Vector3.Zero;

            fireDelay -= elapsed;
            if (fireDelay < 0)
            {
                if (AmmoValue > 0 || InfiniteAmmo)
                    canFire = true;
            }

            soundTime -= elapsed;

            for (int i = 0; i < MaxGrenades; i++)
            {
                if (grenades[i].active)
                {
                    GrenadeInfo info = grenades[i];

                    Vector3 lastPosition = info.position;

                    Vector3 newVelocity;
                    BSPLoader.Level.CollisionPlane plane;
                    BSPLoader.Level.CollisionModel collisionModel;

                    bool collided = false;


                    info.elapsed += elapsed;

                    // Gravity changes the velocity first, and then the new velocity moves the
                    // grenade. At 1/60 s the Y velocity drops by about 8.3 per frame.
                    info.velocity.Y += gravityAcceleration * elapsed;
                    info.position += info.velocity * elapsed;

                    Vector3 reflectVector = Vector3.Zero;

                    CollisionRoutines.CollisionType type;

                    // Casts along this frame's step. The out value named newVelocity receives the
                    // hit point, which the distance tests below compare with the grenade's
                    // position.
                    type = CollisionRoutines.GetIntersect(new Ray(info.position, info.velocity * elapsed), gameMgr.Level, out newVelocity, out plane, out collisionModel);
                    if (type != CollisionRoutines.CollisionType.None)
                    {
                        // A hit within about 14 units (squared distance 200) on a model that has
                        // an owner adds 4 to the fuse, so the grenade explodes this frame.
                        if (Vector3.DistanceSquared(info.position, newVelocity) < 200 &&
                            collisionModel != null && collisionModel.owner != null)
                        {
                            info.elapsed += 4;
                        }

                        // A surface within 15 units counts as a bounce. The velocity is reflected
                        // about the plane's normal, and each state decides how much of it to keep.
                        if (Vector3.DistanceSquared(info.position, newVelocity) < (15 * 15))
                        {
                            collided = true;
                            reflectVector = Vector3.Reflect(info.velocity, plane.plane.Normal);
                        }
                    }

                    // A grenade not thrown by an enemy detonates when the closest enemy is within
                    // 50 units of it.
                    if (info.source != Source.Enemy)
                    {
                        CollisionModel modelCollision = gameMgr.GetClosestEnemy(info.position);
                        if (modelCollision != null)
                        {
                            float distance = Vector3.DistanceSquared(info.position, modelCollision.Position);
                            if (distance < (50 * 50))
                            {
                                info.elapsed += 4;
                            }
                        }
                    }

                    bool rayHit = false;

                    // The floor probe starts from the higher of this frame's and last frame's
                    // height, raised by 20 units, and casts downward, so a grenade that sank
                    // through a floor during the step is lifted back onto it.
                    Vector3 startRay = info.position.Y > lastPosition.Y ? info.position : new Vector3(info.position.X, lastPosition.Y, info.position.Z);
                    startRay = startRay + new Vector3(0, 20, 0);

                    type = CollisionRoutines.GetLevelIntersect(new Ray(startRay, Vector3.Down), gameMgr.Level, out newVelocity, out plane, out collisionModel);
                    if (type != CollisionRoutines.CollisionType.None && info.position.Y < newVelocity.Y)
                    {
                        info.position.Y = newVelocity.Y;
                        info.velocity.Y = 0;
                        rayHit = true;
                    }

                    switch (info.grenadeState)
                    {
                        case GrenadeState.Launched:
                            // Tumbles at 3 radians per second while in flight.
                            info.rotation += elapsed * 3;

                            // Places trail particles at 1/5, 2/5 and 3/5 of this frame's travel,
                            // which fills the gap between frame positions.
                            Vector3 velStep = (info.position - lastPosition) / 5;

                            for (int j = 1; j < 4; j++)
                            {
                                gameMgr.ParticleMgr.AddGrenadeTrail(lastPosition + (velStep * j));
                            }

                            if (collided)
                            {
                                // Keeps 65% of the reflected horizontal velocity; the vertical
                                // part is left to gravity and the floor probe.
                                info.velocity.X = reflectVector.X * 0.65f;
                                info.velocity.Z = reflectVector.Z * 0.65f;
                                if (soundTime <= 0)
                                {
                                    // Volume falls with the first player's distance: 1.2 minus
                                    // distance over shotLength, clamped to 0.1–1. At half of
                                    // shotLength this gives 0.7, and anything within a fifth of it
                                    // clamps to 1.
                                    float dist = 1.2f - (Vector3.Distance(gameMgr.player[0].Position, lastPosition) / shotLength);
                                    dist = MathHelper.Clamp(dist, 0.1f, 1);
                                    gameMgr.QueueSoundEffect(hitSoundInstance, dist);
                                    soundTime = 0.5f;
                                }
                            }

                            if (rayHit)
                            {
                                // Negates the slot's stored velocity from before this frame's
                                // gravity, and the whole vector is then scaled by 0.65. A fall at
                                // -200 becomes a rise at 130.
                                info.velocity.Y = -grenades[i].velocity.Y;
            
                                if (soundTime <= 0)
                                {
                                    float dist = 1.2f - (Vector3.Distance(gameMgr.player[0].Position, lastPosition) / shotLength);
                                    dist = MathHelper.Clamp(dist, 0.1f, 1);
                                    gameMgr.QueueSoundEffect(hitSoundInstance, dist);
                                    soundTime = 0.5f;
                                }
            
                                info.grenadeState = GrenadeState.Bounced;
                                info.velocity = info.velocity * 0.65f;
                                // Wrapping keeps the rotation within -π..π, so Bounced can settle
                                // it to zero within a quarter second.
                                info.rotation = MathHelper.WrapAngle(info.rotation);
                            
                            } else {
                                // Ceiling probe cast upward from 15 units below the grenade. If
                                // the grenade is closer than 10 units to the surface above, it is
                                // pushed down to that gap and its vertical speed is stopped.
                                bool height = CollisionRoutines.GetIntersect(new Ray(info.position + new Vector3(0, -15, 0), Vector3.Up), gameMgr.Level, out newVelocity);
                            
                                if (height && info.position.Y > newVelocity.Y - 10)
                                {
                                    info.position.Y = newVelocity.Y - 10;
                                    info.velocity.Y = 0;
                                }
                            }
                            break;
                        case GrenadeState.Bounced:
                            // Turns the rotation back toward zero at 4π radians per second and
                            // snaps it to zero when less than one step remains; at 1/60 s a step
                            // is about 0.21 radians.
                            if (Math.Abs(info.rotation) < (4.0f * MathHelper.Pi) * elapsed)
                                info.rotation = 0;
                            else if (info.rotation < 0)
                                info.rotation += (4.0f * MathHelper.Pi) * elapsed;
                            else if (info.rotation > 0)
                                info.rotation -= (4.0f * MathHelper.Pi) * elapsed;


                            gameMgr.ParticleMgr.AddGrenadeTrail(info.position);
                            if (collided)
                            {
                                info.velocity.X = reflectVector.X * 0.35f;
                                info.velocity.Z = reflectVector.Z * 0.35f;

                                if (soundTime <= 0)
                                {
                                    float dist = 1.2f - (Vector3.Distance(gameMgr.player[0].Position, lastPosition) / shotLength);
                                    dist = MathHelper.Clamp(dist, 0.1f, 1);
                                    gameMgr.QueueSoundEffect(hitSoundInstance, dist);
                                    soundTime = 0.5f;
                                }
                            }
                            if (rayHit)
                            {
                                // A second floor landing starts the open animation, and the
                                // grenade waits in Opening until that animation finishes.
                                grenadeModels[i].StartClip(open_clip);
                                info.velocity = info.velocity * 0.65f;
                                info.grenadeState = GrenadeState.Opening;

                            }

                            break;
                        case GrenadeState.Opening:
                            info.rotation = 0;
                            // Damps the velocity by 0.65 every frame, so the slowdown is faster at
                            // higher frame rates.
                            info.velocity = info.velocity * 0.65f;
                            gameMgr.GrenadeWarning(info.position);
                            if (grenadeModels[i].animationDone)
                            {
                                info.grenadeState = GrenadeState.Attacking;

                                // Enemy grenades chase the closest player and all others chase the
                                // closest enemy. When no target is found, the grenade targets its
                                // own spot, gets zero velocity and never starts the walk clip.
                                if (info.source == Source.Enemy)
                                {
                                    PlayerModel playerModel = gameMgr.GetClosestPlayer(info.position);
                                    if (playerModel == null)
                                        info.target = info.position;
                                    else
                                        info.target = playerModel.Position;
                                }
                                else
                                {
                                    CollisionModel collisionModel2 = gameMgr.GetClosestEnemy(info.position);
                                    if (collisionModel2 == null)
                                        info.target = info.position;
                                    else
                                        info.target = collisionModel2.Position;
                                }

                                info.velocity = info.target - info.position;
                                if (info.velocity != Vector3.Zero)
                                {
                                    // The walk is horizontal at 30 units per second. If the target
                                    // lies straight above or below, zeroing Y leaves a zero
                                    // vector, Normalize yields NaN, and the guard after the switch
                                    // resets it.
                                    info.velocity.Y = 0;
                                    info.velocity = Vector3.Normalize(info.velocity);
                                    info.velocity = info.velocity * 30;

                                    grenadeModels[i].StartClip(walk_clip);
                                    grenadeModels[i].loopAnimation = true;
                                }
                            }
                            break;
                        case GrenadeState.Attacking:
                            // Raising the fuse to 2 limits the walk to about 2 seconds before the
                            // timed explosion.
                            if (info.elapsed < 2)
                                info.elapsed = 2;

                            gameMgr.GrenadeWarning(info.position);
                            // Coming within 100 units of the target forces detonation this frame.
                            if (Vector3.DistanceSquared(info.position, info.target) < (100 * 100))
                            {
                                info.elapsed += 4;
                            }
                            if (collided)
                            {
                                info.velocity.X = info.velocity.Z = 0;
                            }

                            // Adds a second step on top of the integration at the start of the
                            // loop, so a walker moves at about 60 units per second horizontally.
                            info.position += info.velocity * elapsed;
                            break;
                    }

                    // Stops the grenade and returns it to where it began the frame, so a NaN
                    // component does not spread into its position.
                    if (float.IsNaN(info.velocity.X) || float.IsNaN(info.velocity.Y) || float.IsNaN(info.velocity.Z))
                    {
                        info.velocity = Vector3.Zero;
                        info.position = lastPosition;
                    }

                    // Advances the slot's animation; Opening checks animationDone to know when the
                    // open clip has finished.
                    grenadeModels[i].Update(TimeSpan.FromSeconds(elapsed), true);

                    bool exploded = false;
                    // An exploding grenade skips the write-back, so its slot keeps last frame's
                    // state and is only marked inactive.
                    if (info.elapsed > 4)
                    {
                        exploded = true;
                        explodePosition = info.position;
                    }
                    else
                        grenades[i] = info;

                    if (exploded)
                    {
                        grenades[i].active = false;

                        //play explode sound
                        float dist = 1.2f - (Vector3.Distance(gameMgr.player[0].Position, lastPosition) / shotLength);
                        dist = MathHelper.Clamp(dist, 0.1f, 1);
                        gameMgr.QueueSoundEffect(expodeSoundInstance, dist);

                        // This reads the slot, which still holds last frame's velocity because
                        // info was not written back.
                        Vector3 vel = grenades[i].velocity;
                        // The loop revisits this slot, which is now inactive, so the second pass
                        // over it does nothing.
                        i--;

                        lightLevel = 2;
                        lightPos = explodePosition + Vector3.Up * 10;

                        // Passes the thrower's model, the explosion point and last frame's
                        // velocity scaled by this frame's time. The explosion particles are added
                        // only when Explode returns true.
                        if (gameMgr.Explode(info.sourceModel, explodePosition, vel * elapsed, 600, 2000, 150))
                        {
                            gameMgr.ParticleMgr.AddGrenadeExplosion(explodePosition + Vector3.Up * 20);
                        }
                    }
                }
            }

            // The light is added again every frame while lightLevel is positive. Its intensity
            // starts at 3 and fades to 0 over 0.5 s, and a later explosion moves it and restarts
            // it.
            if (lightLevel > 0)
            {
                lightLevel -= elapsed * 4;

                light.position = lightPos;
                light.intensity = lightLevel * 1.5f;
                light.falloff = 500.0f;
                light.color = Color.Orange;
                light.type = LightType.Point;

                gameMgr.Level.AddLight(light);
            }
        }

        /// <summary>
        /// Meshes form the outer loop, so each active grenade's bone transforms are rebuilt and
        /// uploaded once per mesh.
        /// </summary>
        public override void Draw(GameTime gameTime, Camera camera)
        {
            foreach (ModelMesh mesh in model.Meshes)
            {
                for (int i = 0; i < grenades.Length; i++)
                {
                    if (grenades[i].active)
                    {
                        // Applies a half turn about Y, then the grenade's tumble about X, and
                        // places the result at its position.
                        RotationMatrix =
                            Matrix.CreateRotationY(MathHelper.Pi) *
                            Matrix.CreateRotationX(grenades[i].rotation);

                        RotationMatrix.Translation = grenades[i].position;

                        // The shared scratch arrays are filled and sent to the effects before the
                        // next grenade overwrites them.
                        grenadeModels[i].UpdateWorldTransforms(RotationMatrix, worldTransforms);
                        grenadeModels[i].UpdateSkinTransforms(worldTransforms, skinTransforms);

                        foreach (Effect effect in mesh.Effects)
                        {
                            // Pass the skin transforms to the shader.
                            effect.Parameters["Bones"].SetValue(skinTransforms);


                            effect.Parameters["View"].SetValue(camera.View);
                            effect.Parameters["Projection"].SetValue(camera.Projection);
                        }

                        GameMgr.drawPrimitivesCount++;
                        mesh.Draw();
                    }
                }
            }
        }

    }
}
