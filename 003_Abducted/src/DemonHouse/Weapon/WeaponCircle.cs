/*
 * Drives a continuous beam weapon. GetFire casts a 1200-unit shot from the given start point,
 * draws the beam from the gun position to whatever it hit, adds impact light, effects and
 * time-scaled damage, and records both endpoints in the shared world array. Update then runs the
 * state machine, drains ammo over time, starts or stops the looping fire sound, animates the
 * skinned model and publishes bone and world matrices to two DrawInfo slots. Draw, DrawView and
 * DrawOverlay read those slots back, and DrawOverlay builds the camera-facing beam ribbon and its
 * flare from the recorded endpoints.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;

using static BSPLoader.Level;

namespace Abducted
{
    class WeaponCircle : WeaponBase
    {
        #region Constants
        /// <summary>
        /// Starting and maximum ammo. Update drains one unit per 0.3 s of firing, so a full load
        /// lasts about 4000 × 0.3 = 1200 s of continuous fire.
        /// </summary>
        public const int StartAmmoValue = 4000;
        const float MaxShotgunDistance = 500;

        /// <summary>
        /// Minimum gap in seconds between impact particle bursts. GetFire sets hitTime to this
        /// after spawning sparks and Update counts it down, so at most one burst spawns per 0.1 s.
        /// </summary>
        const float maxFlareTime = 0.1f;
        #endregion

        #region Fields
        private bool wasPressed;

        /// <summary>
        /// GetFire sets Firing, SetEquip sets Equipping or Unequipping, and ThrowAnimation sets
        /// Throwing. Update returns finished clips to Idle, but it has no case for Unequipping, so
        /// that state persists until another call changes it.
        /// </summary>
        private enum WeaponState
        {
            Idle,
            Equipping,
            Unequipping,
            Firing,
            Reloading,
            Empty,
            Throwing,
        }

        private WeaponState weaponState;

        private Game game;

        CollisionModel owner;

        AnimatedCharacter character;

        /// <summary>
        /// Index of the "Muzzle" bone, used to read the muzzle transform from
        /// character.WorldTransforms.
        /// </summary>
        int muzzle;

        public SkinnedModel.AnimationClip reload_clip, idle_clip, walk_clip, throw_clip, fire_clip, equip_clip, unequip_clip;

        /// <summary>
        /// Sound id used when the beam strikes a wall or a shield.
        /// </summary>
        int objectHitId;
        public SkinnedModel.SkinningData skinningData;

        /// <summary>
        /// aimQuad holds the four strips of the beam ribbon, and flareQuad draws the animated
        /// sprite at the beam's start.
        /// </summary>
        CustomQuadArray aimQuad = null;
        AimQuad flareQuad = null;

        Model viewModel = null;

        public bool needsReloading = false;

        public bool lightAdded;
        GameMgr.LightEntity lightEntity = new GameMgr.LightEntity();

        float shotDuration;
        float shotAngle;

        float ammoTime;
        float texOffset;
        float flareFrame;

        /// <summary>
        /// DrawInfo slot for the skinned model's bone palette. It stays -1 until LoadContent
        /// reserves it, and the draw methods return early while it is negative.
        /// </summary>
        int drawIndex2 = -1;
        Matrix[] bones;

        /// <summary>
        /// Offset applied after scaling the view model by 0.2, when placing it on the gun view
        /// matrix in DrawView and DrawOverlay.
        /// </summary>
        Vector3 viewOffset = new Vector3(-7, -5, 6);

        /// <summary>
        /// Corner buffers refilled by DrawOverlay each frame: shotRect for the beam ribbon and
        /// shotRect2 for the flare square.
        /// </summary>
        Vector3[] shotRect = new Vector3[4];
        Vector3[] shotRect2 = new Vector3[4];
        #endregion

        #region Properties
        public override bool AnimationLoopDone
        {
            get
            {
                return character.loopDone;
            }
        }
         #endregion

        #region Initialization
        /// <summary>
        /// Only stores references; the weapon needs LoadContent before it can update or draw.
        /// </summary>
        public WeaponCircle(Game game, CollisionModel owner)
        {
            this.game = game;
            this.owner = owner;
            gunLength = 40;
        }

        /// <summary>
        /// The model's Tag must be SkinningData or InvalidOperationException is thrown. The clips
        /// idle, walk, throw, fire, equip and unequip and the Muzzle bone are then looked up by
        /// name, and each clip's duration is set to its last keyframe's time.
        /// </summary>
        public void LoadContent(ContentManager content, GameMgr room, string modelName, string viewModelName)
        {
            BeamWeapon = false;
            gameMgr = room;

            model = content.Load<Model>(modelName);

            skinningData = model.Tag as SkinnedModel.SkinningData;
            if (skinningData == null)
                throw new InvalidOperationException
                    ("This model does not contain a SkinningData tag.");

            idle_clip = skinningData.AnimationClips["idle"];
            idle_clip.SetDuration(idle_clip.Keyframes.Last().Time);

            walk_clip = skinningData.AnimationClips["walk"];
            walk_clip.SetDuration(walk_clip.Keyframes.Last().Time);

            throw_clip = skinningData.AnimationClips["throw"];
            throw_clip.SetDuration(throw_clip.Keyframes.Last().Time);

            fire_clip = skinningData.AnimationClips["fire"];
            fire_clip.SetDuration(fire_clip.Keyframes.Last().Time);

            equip_clip = skinningData.AnimationClips["equip"];
            equip_clip.SetDuration(equip_clip.Keyframes.Last().Time);

            unequip_clip = skinningData.AnimationClips["unequip"];
            unequip_clip.SetDuration(unequip_clip.Keyframes.Last().Time);

            character = new AnimatedCharacter(skinningData);

            // Begins in the looping idle clip, which matches weaponState's default value of Idle.
            character.StartClip(idle_clip, false);
            character.loopAnimation = true;
            character.NoMerge = false;

            muzzle = skinningData.BoneNames["Muzzle"];
            viewModel = content.Load<Model>(viewModelName);

            maxAmmoValue = StartAmmoValue;
            ammoValue = maxAmmoValue;
            aimQuad = new CustomQuadArray(game.GraphicsDevice, 4);
            aimQuad.LoadContent("graphics/line2", content, "effects/diffusesin");

            flareQuad = new AimQuad(game.GraphicsDevice);
            flareQuad.LoadContent("particles/hitsprite2", content, "effects/basicdiffuse");
            flareQuad.SetFrame(4, 2);

            type = WeaponType.Circle;
            this.weaponOffset = new Vector3(-1, 2, 0);

            machineGunFireId = SoundManager.AddSound(content, "Sounds/grappleloop", 16, true);
            objectHitId = SoundManager.AddSound(content, "Sounds/Dropped Wooden Floor", false);
            // Reserves a DrawInfo slot sized for one matrix per bone. Update fills it with skin
            // transforms, and Draw and first-person DrawOverlay read it.
            drawIndex2 = DrawInfo.GetDrawIndex(skinningData.BoneNames.Count);
            shotIndicies = new int[room.ParticleMgr.PlasmaShotSize];
            // Replaces the reflection set by the field initializer with the rotation and gun
            // offset used by GetGunPosition. Update can then place the model on gunLocation the
            // same way GetGunPosition places the gun on shotLocation.
            reflectionMatrix = Matrix.CreateRotationY(3.2358403f) * weaponMatrix;
        }
        #endregion
        
        #region Overriden Methods
        /// <summary>
        /// Returns the value Update last computed: true only in Idle or Firing while ammo is above
        /// zero.
        /// </summary>
        public override bool CanFire
        {
            get
            {
                 return canFire;
            }
        }

        /// <summary>
        /// Returns false without change when already full; otherwise adds the value and clamps.
        /// Example: with max 4000 and ammo 3990, adding 50 gives 4040, which is clamped to 4000,
        /// and the method returns true.
        /// </summary>
        public bool AddAmmo(int value)
        {
            if (ammoValue >= maxAmmoValue)
            {
                return false;
            }

            ammoValue += value;

            if (ammoValue > maxAmmoValue)
            {
                ammoValue = maxAmmoValue;
            }

            return true;
        }

        /// <summary>
        /// Countdown for the Firing state. GetFire resets it to 0.3 and Update decrements it.
        /// </summary>
        float shotTime = 2;
        public override float GetFireAngle(Matrix position, Vector3 target)
        {
            // Uses the muzzle bone's world position from the last character.Update, moved into the
            // space given by position.
            Vector3 shotLocation = Vector3.Transform(character.WorldTransforms[muzzle].Translation, position);
            return GetSignedAngleBetween2DVectors(shotLocation, target);
        }

        /// <summary>
        /// Gun offset from the shot location. GetGunPosition, and reflectionMatrix after
        /// LoadContent, apply it after the Y rotation.
        /// </summary>
        Matrix weaponMatrix = Matrix.CreateTranslation(-1.0f, -5.0f, -16.0f);
        Matrix reflectionMatrix = Matrix.CreateReflection(new Plane(Vector3.Right, 0));

        /// <summary>
        /// Overwrites the shared RotationMatrix as a side effect; Update overwrites it again from
        /// gunLocation on its next active call. Returns weaponOffset, which is (-1, 2, 0) after
        /// LoadContent, transformed by that matrix.
        /// </summary>
        public override Vector3 GetGunPosition(Matrix shotLocation)
        {
            RotationMatrix = Matrix.CreateRotationY(3.2358403f) * weaponMatrix * shotLocation;
            Vector3 offset = Vector3.Transform(weaponOffset, RotationMatrix);
            return offset;
        }

        /// <summary>
        /// Resets the beam bookkeeping and stops the looping fire sound. The instance id is cleared
        /// only when Stop reports success, so a later Deactivate or Update retries the stop. With
        /// swap true, drawing is also turned off and the world-matrix DrawInfo slot is cleared
        /// until Update sets drawFlag again.
        /// </summary>
        public override void Deactivate(GameMgr gameMgr, bool swap)
        {
            weaponDistance = 0.0f;
            playTime = 0.0f;
            playFlag = false;

            if (machineGunFireInstanceId >= 0)
            {
                if (SoundManager.Stop(gameMgr, machineGunFireId, machineGunFireInstanceId))
                {
                    machineGunFireInstanceId = -1;
                }
            }

            if (swap)
            {
                drawFlag = false;
                DrawInfo.ClearDrawInfo(drawInfoIndex);
            }
        }

        /// <summary>
        /// Both branches end with loopAnimation false so that Update can watch loopDone. Update
        /// moves Equipping to Idle when the clip ends, but Unequipping has no Update case, so
        /// canFire stays false until another state change.
        /// </summary>
        public override void SetEquip(bool equipping)
        {
            if (equipping)
            {
                character.StartClip(equip_clip, false);
                character.loopAnimation = false;
                weaponState = WeaponState.Equipping;
            }
            else
            {
                character.StartClip(unequip_clip);
                weaponState = WeaponState.Unequipping;
            }

            character.loopAnimation = false;
        }
        /// <summary>
        /// Takes no action: this weapon's ammo drains in Update and is refilled by AddAmmo.
        /// </summary>
        public override void SetReload(WeaponAmmo ammo)
        {
        }
        /// <summary>
        /// Returns false while reloading or already throwing. Otherwise it starts the one-shot
        /// throw clip, which Update turns back into idle once it finishes.
        /// </summary>
        public override bool ThrowAnimation()
        {
            if ((weaponState != WeaponState.Reloading) && (weaponState != WeaponState.Throwing))
            {
                character.StartClip(throw_clip);
                character.loopAnimation = false;
                weaponState = WeaponState.Throwing;

                return true;
            }
            return false;
        }
        public override void SetIdle(bool isWalking)
        {
            // Skips the call while the current clip has not advanced at all.
            if (character.CurrentTime == TimeSpan.Zero)
                return;

            // Only an idle weapon switches between the looping walk and idle clips, so equip,
            // throw and fire animations are left to finish.
            if (weaponState == WeaponState.Idle)
            {
                if (isWalking)
                {
                    character.StartClip(walk_clip);
                    character.loopAnimation = true;
                }
                else
                {

                    character.StartClip(idle_clip);
                    character.loopAnimation = true;
                }
            }
        }

        /// <summary>
        /// Beam range for GetFire; it is set to 1200 on each shot and zeroed by Deactivate.
        /// </summary>
        float weaponDistance = 0.0f;

        /// <summary>
        /// Seconds left before another impact effect may spawn (see maxFlareTime).
        /// </summary>
        float hitTime = 0.0f;
        /// <summary>
        /// Unnormalised gun-to-hit vector from the last GetFire, which Update uses to steer plasma
        /// shot particles.
        /// </summary>
        Vector3 savedDirection;

        /// <summary>
        /// Cleared here, by Deactivate and by Update, and never set within this class, so Update's
        /// Firing case always takes its !playFlag branch.
        /// </summary>
        bool playFlag = false;
        float playTime = 0.0f;

        int machineGunFireId;
        /// <summary>
        /// -1 means the looping fire sound is not playing; otherwise this holds the instance
        /// returned by SoundManager.Play.
        /// </summary>
        int machineGunFireInstanceId = -1;

        int mgfIdx = -1;
        int mglIdx = -1;
        /// <summary>
        /// Casts from start along direction for up to 1200 units, applies damage and effects at the
        /// hit, and stores the gun position p0 and the hit point in world[0] and world[1] for
        /// Update to publish. Always returns true.
        /// </summary>
        public override bool GetFire(int playerIndex, WeaponAmmo ammo, WeaponBase.Source source,
            GameMgr gameMgr, float elapsed, Matrix shotLocation, Vector3 initialVelocity, 
            Vector3 start, Vector3 direction, float angle)
        {
            // Keeps the Firing countdown at 0.3 s from the latest shot.
            shotTime = 0.3f;
            Vector3 p0 = GetGunPosition(shotLocation);
            
            weaponState = WeaponState.Firing;
            weaponDistance = 1200.0f;

            Vector3 intersect;
            CollisionModel cm;
            BSPLoader.Level.CollisionModel wallCm;
            Plane p;
            CollisionRoutines.CollisionType i = gameMgr.GetShotIntersect(true, playerIndex,
                start, start + direction * weaponDistance, out p, out intersect, out cm, out wallCm);
            // On a miss the beam still ends at full range. For example, start (0,0,0) and
            // direction (0,0,-1) give an endpoint of (0,0,-1200).
            if (i == CollisionRoutines.CollisionType.None)
            {
                intersect = start + direction * weaponDistance;
            }

            Vector3 direction2 = intersect - p0;

            // Stored before normalising so that Update keeps the full length.
            savedDirection = direction2;
            direction2.Normalize();

            Vector3 v1 = direction2;
            v1.Normalize();
            if (i != CollisionRoutines.CollisionType.None)
            {
                // Pulls the light 5 units back along the beam toward the gun so it sits in front
                // of the struck surface rather than inside it. lightAdded records that a light was
                // added to the level.
                lightEntity.position = intersect - v1 * 5.0f;
                lightEntity.falloff = 50.0f;
                lightEntity.color = new Color(70, 120, 255);
                lightEntity.intensity = 2.0f;
                lightEntity.type = LightType.Point;
                gameMgr.Level.AddLight(lightEntity);
                lightAdded = true;
            }

            if (i != CollisionRoutines.CollisionType.None)
            {
                if (i == CollisionRoutines.CollisionType.Wall)
                {
                    if (wallCm != null)
                    {
                        
                        // SoundManager.Volume derives the impact volume from the gun and hit
                        // positions, with the 100 and 1200 limits passed in.
                        float p2 = SoundManager.Volume(p0, intersect, 100.0f, 1200.0f);
                        Damage(gameMgr, wallCm, 1, objectHitId, p2, owner);
                    }
                }

                bool shieldImpact = false;
                // The cast assumes every enemy collision model is an EnemyZombie; any other type
                // throws InvalidCastException.
                if ((i == CollisionRoutines.CollisionType.Enemy) && (cm != null))
                {
                    EnemyZombie z = (EnemyZombie)cm;
                    // Model types 4 and 5 get a finer test along the gun-to-hit ray that tells a
                    // shield hit from a body hit. If that test returns Vector3.Zero, there is no
                    // refined point and the coarse intersect is kept.
                    if ((z.EnemyModelType == 5) || (z.EnemyModelType == 4))
                    {
                        Ray test = new Ray(p0, Vector3.Normalize(intersect - p0));
                        EnemyZombie.HitType h2 = EnemyZombie.HitType.None;

                        Vector3 newIntersect;
                        h2 = z.CheckCustomCollision(test, out newIntersect);
                        // On a shield hit the intersect moves to the shield even when hitTime
                        // suppresses the sparks; the sparks point back toward the gun (-v1).
                        if (h2 == EnemyZombie.HitType.Shield)
                        {
                            shieldImpact = true;
                            if (newIntersect != Vector3.Zero)
                            {
                                intersect = newIntersect;
                            }
                            if (hitTime <= 0)
                            {
                                gameMgr.ParticleMgr.AddPlasmaSparks3(intersect,
                                    -v1 * 50.0f, 0);

                                hitTime = maxFlareTime;
                            }
                        }
                        else if (h2 == EnemyZombie.HitType.Hit)
                        {
                            // On a body hit the intersect moves only when the sparks are actually
                            // spawned.
                            if (hitTime <= 0)
                            {
                                if (newIntersect != Vector3.Zero)
                                {
                                    intersect = newIntersect;
                                }
                                gameMgr.ParticleMgr.AddSparks(intersect,
                                    -v1 * 50.0f, true);
                                hitTime = maxFlareTime;
                            }
                        }
                    }
                    else
                    {
                        // Other models except type 3 show lightning while their shield is active
                        // and sparks along the beam otherwise. Type 3 gets the wraith hit effect
                        // instead.
                        if (z.EnemyModelType != 3)
                        {
                            if (hitTime <= 0)
                            {

                                if ((z.HasShield) && (z.ShieldTime > 0))
                                {
                                    gameMgr.ParticleMgr.AddLightningSparks(Matrix.CreateRotationY(angle) *
                                        Matrix.CreateTranslation(intersect), false);
                                }
                                else
                                {
                                    gameMgr.ParticleMgr.AddSparks(intersect,
                                        v1 * 50.0f, true);
                                }
                                hitTime = maxFlareTime;
                            }
                        }
                        else
                        {
                            if (hitTime <= 0)
                            {
                                gameMgr.ParticleMgr.AddWraithHit(intersect,
                                    v1 * 50.0f, true);
                                hitTime = maxFlareTime;
                            }
                        }
                    }

                    // Upgrades levels 0 to 3 map to damage 12, 16, 20 and 25; any other value
                    // leaves damage at 0.
                    int damage = 0;
                    switch (Upgrades)
                    {
                        case 0: damage = 12; break;
                        case 1: damage = 16; break;
                        case 2: damage = 20; break;
                        case 3: damage = 25; break;
                    }
                    // Scaling by 60 × elapsed turns the table into a per-frame value at 60 fps. At
                    // Upgrades 2 and elapsed 1/60 s, dmg = 60 × 0.0167 × 20 ≈ 20. The (int) cast
                    // truncates, so elapsed 0.001 with damage 12 gives 0.72, which deals 0.
                    float dmg = 60 * elapsed * damage;

                    if (!shieldImpact)
                    {
                        // direction is a copy of the parameter; flattening it gives a horizontal
                        // knockback of length 100.
                        direction.Y = 0;
                        direction.Normalize();
                        z.weaponsFire(direction * 100.0f, (int)dmg, false, intersect, WeaponBase.AttackType.Circle, Position);
                        if (!z.IsAlive)
                        {
                            // The kill score goes to owner, tagged with WeaponType.Rifle.
                            owner.AddScore(z.killScore, WeaponType.Rifle, z.EnemyModelType, false);
                        }
                    }
                    else
                    {
                        float p2 = SoundManager.Volume(p0, intersect, 100.0f, 1200.0f);
                        // A shield takes the damage through ShieldHit instead of weaponsFire, so
                        // there is no knockback or kill scoring.
                        z.ShieldHit(intersect, (int)dmg, objectHitId, p2);
                    }
                }
            }

            Vector3 a1 = Vector3.Cross(v1, Vector3.Up);

            Vector3 A2 = intersect;
            // world[0] and world[1] carry the beam endpoints as translations until Update
            // publishes them and resets them to identity. DrawOverlay treats equal endpoints as
            // meaning there is no beam.
            world[0] = Matrix.CreateTranslation(p0);
            world[1] = Matrix.CreateTranslation(A2);
            world[2] = Matrix.CreateTranslation(Vector3.Zero);
            return true;
        }
        #endregion
        #region Update and Draw

        /// <summary>
        /// canFire is recomputed on each Update. drawFlag is set at the end of every Update and
        /// cleared by Deactivate with swap.
        /// </summary>
        bool canFire = false;
        bool drawFlag = false;

        int[] shotIndicies;

        /// <summary>
        /// Meant to run each frame after any GetFire and before drawing. It drains ammo, recomputes
        /// canFire, syncs the loop sound with the state, steps the animation and ages the timers,
        /// then, when active, poses the model and publishes draw data.
        /// </summary>
        public void Update(float elapsed, WeaponAmmo ammo, Matrix gunLocation, Matrix gunViewLocation, float gunAngle,
            GameMgr gameMgr, bool active)
        {
            if (weaponState == WeaponState.Firing)
            {
                // ammoTime starts at 0, so the first firing Update takes one unit at once and then
                // one every 0.3 s. Three seconds of steady fire therefore costs about 11 units.
                ammoTime -= elapsed;
                if (ammoTime <= 0)
                {
                    ammoValue--;
                    ammoTime = 0.3f;
                }
            }
            if ((weaponState == WeaponState.Idle) || (weaponState == WeaponState.Firing))
            {
                if (ammoValue > 0)
                    canFire = true;
                else
                    canFire = false;
            }
            else
            {
                canFire = false;
            }

            // Starts the loop sound on the first Update in Firing and stops it on the first Update
            // outside Firing. The id is reset only when Stop succeeds, so a failed stop is retried
            // next frame.
            if ((weaponState == WeaponState.Firing) && (machineGunFireInstanceId < 0))
            {
                machineGunFireInstanceId = SoundManager.Play(gameMgr, machineGunFireId);
            }
            else
            if ((weaponState != WeaponState.Firing) && (machineGunFireInstanceId >= 0))
            {
                playTime = 0;
                if (SoundManager.Stop(gameMgr, machineGunFireId, machineGunFireInstanceId))
                {
                    machineGunFireInstanceId = -1;
                }
            }
            #region Animation Checking 
            switch (weaponState)
            {
                // Equipping and Throwing both wait for their one-shot clip to finish, then return
                // to looping idle.
                case WeaponState.Equipping:
                    if (character.loopDone)
                    {
                        character.StartClip(idle_clip);
                        character.loopAnimation = true;

                        weaponState = WeaponState.Idle;
                    }
                    break;

                case WeaponState.Throwing:
                    if (character.loopDone)
                    {
                        character.StartClip(idle_clip);
                        character.loopAnimation = true;

                        weaponState = WeaponState.Idle;
                    }
                    break;

                case WeaponState.Reloading:
                    // Finishing a reload refills ammo to the maximum.
                    if (character.loopDone)
                    {
                        playFlag = false;
                        weaponState = WeaponState.Idle;

                        ammoValue = maxAmmoValue;
                        character.StartClip(idle_clip);
                        character.loopAnimation = true;
                    }
                    break;


                case WeaponState.Firing:

                    shotTime -= elapsed;
                    // Because playFlag is never set, each Update in Firing restarts the looping
                    // fire clip and drops the state to Idle. Firing therefore lasts only from a
                    // GetFire call to the next Update.
                    if (!playFlag)
                    {
                        character.StartClip(fire_clip);
                        character.loopAnimation = true;
                        weaponState = WeaponState.Idle;

                    }

                    if (shotTime < 0)
                    {
                        playFlag = false;

                        // Once the countdown has passed and ammo is gone, the idle clip replaces
                        // the fire clip.
                        if (ammoValue <= 0)
                        {
                            weaponState = WeaponState.Idle;
                            character.StartClip(idle_clip);
                            character.loopAnimation = true;
                        }
                    }

                    break;
            }
            #endregion

            // These timers age even while the weapon is inactive.
            hitTime -= elapsed;
            playTime -= elapsed;

            if (active)
            {
                // reflectionMatrix holds the same rotation and gun offset that GetGunPosition
                // uses, applied here to gunLocation; the result is the root transform for the
                // skinned animation.
                RotationMatrix = reflectionMatrix * gunLocation;
                Vector3 offset = Vector3.Transform(weaponOffset, RotationMatrix);

                character.Update(TimeSpan.FromSeconds(elapsed), true, RotationMatrix);
                // While shotDuration is positive, advances the plasma shot particles from a point
                // rotated by shotAngle about gunLocation's position, along savedDirection.
                if (shotDuration > 0)
                {
                    Matrix m = Matrix.CreateTranslation(new Vector3(0, 2, 15)) * Matrix.CreateRotationY(shotAngle);

                    gameMgr.ParticleMgr.UpdatePlasmaShot(m.Translation + gunLocation.Translation,
                        savedDirection, shotIndicies);

                    shotDuration -= elapsed;
                }

                Matrix shotLocation = character.WorldTransforms[muzzle] * RotationMatrix;

                if (drawIndex2 >= 0)
                {
                    // Skin transforms go to the drawIndex2 slot for Draw and for first-person
                    // DrawOverlay.
                    bones = character.GetSkinTransforms();

                    DrawInfo.UpdateDrawInfo(drawIndex2, bones);
                }

                Matrix gunMuzzle = character.WorldTransforms[muzzle];
                if (drawInfoIndex >= 0)
                {
                    // world[3] carries the gun view matrix to DrawView and DrawOverlay. After
                    // publishing, entries 0 to 2 are reset to identity, so on a later frame
                    // without a new GetFire both beam endpoints coincide and the beam is skipped.
                    world[3] = gunViewLocation;
                    DrawInfo.UpdateDrawInfo(drawInfoIndex, world);
                    world[0] = Matrix.Identity;
                    world[1] = Matrix.Identity;
                    world[2] = Matrix.Identity;
                }
            }
            // Set even when inactive, so Draw can render bones published on an earlier active
            // frame.
            drawFlag = true;
        }
        /// <summary>
        /// Renders mesh 0 of the skinned model with bones from the drawIndex2 slot, and does
        /// nothing until Update has enabled drawing.
        /// </summary>
        public override void Draw(GameTime gameTime, Camera camera)
        {
            if ((!drawFlag) || (drawIndex2 < 0))
                return;

            Matrix[] bones = DrawInfo.GetDrawInfo(drawIndex2);

            if (bones == null)
                return;

            Microsoft.Xna.Framework.Graphics.TextureCube cubeMap = gameMgr.Level.GetCubeMap(0);

            ModelMesh mesh = model.Meshes[0];
            foreach (Effect effect in mesh.Effects)
            {
                effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
                if (cubeMap != null)
                {
                    effect.Parameters["EnvmapTexture"].SetValue(cubeMap);
                }
                effect.Parameters["Bones"].SetValue(bones);
                effect.Parameters["View"].SetValue(camera.View);
                effect.Parameters["Projection"].SetValue(camera.Projection);
                // Alpha fades with remaining ammo: 1000 of 4000 gives 0.25. The float casts avoid
                // integer division, which would give 0.
                effect.Parameters["Alpha"].SetValue((float)ammoValue / (float)maxAmmoValue);
            }

            GameMgr.drawPrimitivesCount++;
            mesh.Draw();
        }

        /// <summary>
        /// Draws mesh 0 of the view model. Here bones is the world-matrix array, and entry 3 is the
        /// gun view matrix that Update wrote.
        /// </summary>
        public override void DrawView(GameTime gameTime, Camera camera, Matrix gunLocation)
        {
            Microsoft.Xna.Framework.Graphics.TextureCube cubeMap = gameMgr.Level.GetCubeMap(0);

            if (drawInfoIndex < 0)
                return;

            Matrix[] bones = DrawInfo.GetDrawInfo(drawInfoIndex);

            if (bones == null)
                return;

            Matrix viewRef = viewModel.Bones[viewModel.Bones.Count - 2].Transform;
            // Scales by 0.2, shifts by viewOffset, turns 90° about Y, then attaches the result to
            // the gun view matrix.
            Matrix worldOffset = Matrix.CreateScale(0.2f) * Matrix.CreateTranslation(viewOffset) * 
                Matrix.CreateRotationY(MathHelper.PiOver2) * bones[3];

            ModelMesh mesh = viewModel.Meshes[0];
            foreach (Effect effect in mesh.Effects)
            {
                effect.Parameters["World"].SetValue(worldOffset);
                effect.Parameters["View"].SetValue(camera.View);
                effect.Parameters["Projection"].SetValue(camera.Projection);
            }

            GameMgr.drawPrimitivesCount++;
            mesh.Draw();
        }

        /// <summary>
        /// Needs both DrawInfo slots. Draws mesh 1 of the skinned model with the transparent
        /// technique in first person, or mesh 1 of the view model otherwise, then the beam and
        /// flare if a shot was recorded this frame.
        /// </summary>
        public override void DrawOverlay(GameTime gameTime, Camera camera, GameMgr gameMgr, bool firstPerson)
        {
            if ((!drawFlag) || (drawIndex2 < 0) || (drawInfoIndex < 0))
                return;

            Matrix[] worldspace = DrawInfo.GetDrawInfo(drawInfoIndex);
            if (firstPerson)
            {
            Matrix[] bones = DrawInfo.GetDrawInfo(drawIndex2);

            if (bones == null)
                return;

            ModelMesh mesh = model.Meshes[1];
            foreach (Effect effect in mesh.Effects)
            {
                effect.CurrentTechnique = effect.Techniques["TransparentTechnique"];
                effect.Parameters["Bones"].SetValue(bones);
                effect.Parameters["View"].SetValue(camera.View);
                effect.Parameters["Projection"].SetValue(camera.Projection);
                effect.Parameters["Alpha"].SetValue((float)ammoValue / (float)maxAmmoValue);
            }

            GameMgr.drawPrimitivesCount++;
            mesh.Draw();
            }
            else
            {
                if (worldspace == null)
                    return;

                Matrix viewRef = viewModel.Bones[viewModel.Bones.Count - 2].Transform;
                Matrix worldOffset = Matrix.CreateScale(0.2f) * Matrix.CreateTranslation(viewOffset) *
                    Matrix.CreateRotationY(MathHelper.PiOver2) * worldspace[3];

                ModelMesh mesh = viewModel.Meshes[1];
                foreach (Effect effect in mesh.Effects)
                {
                    effect.Parameters["World"].SetValue(worldOffset);
                    effect.Parameters["View"].SetValue(camera.View);
                    effect.Parameters["Projection"].SetValue(camera.Projection);
                }

                mesh.Draw();
            }

            if (worldspace == null)
                return;

            #region Update Flare
            // The beam texture scroll advances 3 units per second of game time.
            texOffset += (float)gameTime.ElapsedGameTime.TotalSeconds * 3.0f;

            Vector3 A = worldspace[0].Translation;
            Vector3 B = worldspace[1].Translation;


            // Shadows the field with the beam length in hundreds of units; for example, 600 units
            // gives 6. It sets the texture size along the beam and scales the third-person flare.
            float weaponDistance = Vector3.Distance(A, B) / 100.0f;

            // The endpoints are equal when no GetFire ran since Update last reset them, so no beam
            // is drawn.
            if (A != B)
            {
                #region Draw the shotbeam
                if (!firstPerson)
                {
                    // Third-person beams start from the point (27, -2, 0) in the gun view matrix's
                    // frame instead of the recorded gun position.
                    Matrix gunWorld = Matrix.CreateTranslation(new Vector3(27, -2, 0)) * worldspace[3];
                    A = gunWorld.Translation;

                    Vector3 l1a = B - A;
                    l1a.Normalize();
                    Vector3 cp1 = CollisionRoutines.LinePointDistance(A, B, camera.CameraPosition);
                    Vector3 v2 = camera.CameraPosition - cp1;
                    v2.Normalize();
                    // l1c is perpendicular to the beam and to the direction from the beam's
                    // nearest point toward the camera, so the 6-unit-wide ribbon faces the viewer.
                    Vector3 l1c = Vector3.Cross(l1a, v2);

                    shotRect[0] = A - l1c * 3;
                    shotRect[1] = A + l1c * 3;
                    shotRect[2] = B - l1c * 3;
                    shotRect[3] = B + l1c * 3;


                    v2 = camera.CameraPosition - A;
                    v2.Normalize();
                    // Cross(A - v2, A + v2) equals 2·(A × v2), so once normalised vp1 is
                    // perpendicular to the view direction v2. vp2 completes a camera-facing square
                    // at A whose half-size grows with beam length: 30 units for a 600-unit beam.
                    Vector3 vp1 = Vector3.Cross(A - v2, A + v2);
                    vp1.Normalize();
                    Vector3 vp2 = Vector3.Cross(v2, vp1);

                    vp1 *= weaponDistance * 5.0f;
                    vp2 *= weaponDistance * 5.0f;

                    shotRect2[0] = A - vp1 - vp2;
                    shotRect2[1] = A - vp1 + vp2;
                    shotRect2[2] = A + vp1 - vp2;
                    shotRect2[3] = A + vp1 + vp2;
                }
                else
                {
                    Vector3 l1a = B - A;
                    l1a.Normalize();
                    Vector3 cp1 = CollisionRoutines.LinePointDistance(A, B, camera.CameraPosition);
                    Vector3 v2 = camera.CameraPosition - cp1;
                    v2.Normalize();
                    // First person uses a ribbon 10 units wide, perpendicular to both the beam and
                    // world up.
                    Vector3 l1c = Vector3.Cross(l1a, Vector3.Up);

                    shotRect[0] = A - l1c * 5;
                    shotRect[1] = A + l1c * 5;
                    shotRect[2] = B - l1c * 5;
                    shotRect[3] = B + l1c * 5;

                    v2 = camera.CameraPosition - A;
                    v2.Normalize();
                    Vector3 vp1 = Vector3.Cross(A - v2, A + v2);
                    vp1.Normalize();
                    Vector3 vp2 = Vector3.Cross(v2, vp1);

                    // The first-person flare has a fixed half-size of 5.
                    vp1 *= 5.0f;
                    vp2 *= 5.0f;

                    shotRect2[0] = A - vp1 - vp2;
                    shotRect2[1] = A - vp1 + vp2;
                    shotRect2[2] = A + vp1 - vp2;
                    shotRect2[3] = A + vp1 + vp2;
                }

                // Four strips share one rectangle and differ only in the second texture
                // coordinate, ±|sin t| and ±|sin(t + π/2)|, so the strands pulse out of phase as
                // texOffset grows.
                Vector2 size = new Vector2(weaponDistance, 1.0f);
                Vector2 tex1 = new Vector2(texOffset, (float)Math.Abs(Math.Sin((double)texOffset)));
                aimQuad.FillVertices(shotRect, 0, size, tex1);
                tex1 = new Vector2(texOffset, -(float)Math.Abs(Math.Sin((double)texOffset)));
                aimQuad.FillVertices(shotRect, 1, size, tex1);

                tex1 = new Vector2(texOffset + MathHelper.PiOver2,
                    (float)Math.Abs(Math.Sin((double)(texOffset + MathHelper.PiOver2))));
                aimQuad.FillVertices(shotRect, 2, size, tex1);
                tex1 = new Vector2(texOffset + MathHelper.PiOver2,
                    -(float)Math.Abs(Math.Sin((double)(texOffset + MathHelper.PiOver2))));
                aimQuad.FillVertices(shotRect, 3, size, tex1);

                aimQuad.Draw(camera);
                #endregion

                #region Draw the shotbeam flare
                // The flare animation advances 16 frames per second and wraps once it passes 8,
                // cycling through the sprite sheet that LoadContent set up with SetFrame(4, 2).
                flareFrame += (float)gameTime.ElapsedGameTime.TotalSeconds * 16.0f;
                if (flareFrame > 8)
                {
                    flareFrame -= 8;
                }
                flareQuad.Draw(camera, shotRect2, (int)flareFrame, 0, 0);
                #endregion
            }
            #endregion
        }
        #endregion
    }
}
