/*
 * Runs a beam weapon as a small state machine driven by two per-frame calls. GetFire is called on
 * each frame the trigger is held. It spends charge from ammoValue, traces a ray up to
 * weaponDistance, damages a wall model or an enemy, lights the hit point and starts the looping
 * beam sound, then sets wasFiring. Update reads and clears that flag to enter or leave Firing, and
 * ends the equip, throw and reload clips once they finish. It also publishes the gun position,
 * beam end and a firing flag through DrawInfo, which DrawOverlay reads back to draw the lightning
 * bolt.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SkinnedModel;
using static BSPLoader.Level;

namespace Abducted
{
    /// <summary>
    /// The rifle ("Eradicator"): while the trigger is held a lightning beam burns what it points at and
    /// drains the charge; an empty rifle is reloaded with a cartridge of the player's ammo.
    /// </summary>
    class WeaponZapper : WeaponBase
    {
        /// <summary>
        /// Decides which clip plays and whether the weapon may fire; Update allows firing only in
        /// Idle and Firing.
        /// </summary>
        enum WeaponState
        {
            Idle,
            Equipping,
            Unequipping,
            Firing,
            Reloading,
            Throwing,
        }

        /// <summary>
        /// Charge in one full cartridge; LoadContent sets maxAmmoValue and ammoValue to it, and a
        /// finished reload refills ammoValue to maxAmmoValue.
        /// </summary>
        public const int StartAmmoValue = 100;
        /// <summary>
        /// Maximum reach of the beam in world units; also the range passed to SoundManager.Volume
        /// for the hit sound.
        /// </summary>
        const float weaponDistance = 1200.0f;
        /// <summary>
        /// Charge spent per second of held trigger: at 10, a full charge of 100 lasts 10 seconds of
        /// continuous fire.
        /// </summary>
        const float chargePerSecond = 10.0f;

        Game game;
        CollisionModel owner;
        AnimatedCharacter character;
        /// <summary>
        /// Index of the "Muzzle" bone in the skinned model, used by GetFireAngle.
        /// </summary>
        int muzzle;
        /// <summary>
        /// DrawInfo slot for the skinned model's bone transforms; while it is -1, Update publishes
        /// nothing to it and Draw returns early.
        /// </summary>
        int drawIndex2 = -1;
        AnimationClip idle_clip, walk_clip, fire_clip, reload_clip, throw_clip, equip_clip, unequip_clip;
        Model viewModel;
        Model model2;
        LightningBolt bolt;
        GameMgr.LightEntity lightEntity = new GameMgr.LightEntity();

        WeaponState weaponState = WeaponState.Idle;
        bool canFire;
        /// <summary>
        /// Set by GetFire on a frame that fires; Update copies it to a local and clears it, so
        /// firing must be reported again on every frame to stay in Firing.
        /// </summary>
        bool wasFiring;
        /// <summary>
        /// A reload asked for during a throw; Update carries it out once the throw clip is done.
        /// </summary>
        bool needsReloading;
        /// <summary>
        /// Set by Update; Deactivate clears it on a swap, so Draw stops drawing until Update runs
        /// again.
        /// </summary>
        bool drawFlag;
        /// <summary>
        /// Fractional charge carried between frames so short frames still add up: at 60 fps each
        /// frame adds about 0.167, and one unit is taken about every sixth frame.
        /// </summary>
        float drain;
        /// <summary>
        /// End of the beam on the last GetFire: the hit point, or the point weaponDistance along
        /// the direction when nothing was hit.
        /// </summary>
        Vector3 beamEnd;
        int fireSoundId = -1;
        /// <summary>
        /// -1 while no beam sound is playing; GetFire starts a sound only then, and StopBeam puts
        /// -1 back once the stop succeeds.
        /// </summary>
        int fireSoundInstanceId = -1;
        int loadSoundId = -1;
        int objectHitId = -1;

        /// <summary>
        /// Set when GetFire adds the hit light to the level; this class does not clear it.
        /// </summary>
        public bool lightAdded;

        /// <summary>
        /// Offset applied before the shot location; GetGunPosition uses it directly, and
        /// LoadContent folds it into reflectionMatrix.
        /// </summary>
        Matrix weaponMatrix = Matrix.CreateTranslation(8, -11, -20);
        /// <summary>
        /// Mirrors the X axis; LoadContent appends a Y rotation and weaponMatrix, and Update
        /// multiplies the result by the gun location to place the animated model.
        /// </summary>
        Matrix reflectionMatrix = Matrix.CreateReflection(new Plane(Vector3.Right, 0));

        public WeaponZapper(Game game, CollisionModel owner)
        {
            this.game = game;
            this.owner = owner;
            gunLength = 60;
        }

        public override bool AnimationLoopDone
        {
            get { return character.loopDone; }
        }

        public override bool CanFire
        {
            get { return canFire; }
        }

        /// <summary>
        /// Sets the clip's duration to the time of its last keyframe, so the clip ends on its final
        /// key; Last() throws on an empty keyframe list.
        /// </summary>
        AnimationClip LoadClip(SkinningData skinningData, string name)
        {
            AnimationClip clip = skinningData.AnimationClips[name];
            clip.SetDuration(clip.Keyframes.Last().Time);
            return clip;
        }

        /// <summary>
        /// Must run before Update, Draw or any firing call, because it creates the animated
        /// character, the bolt and the sounds those methods use. modelName supplies the clips and
        /// bones; model2 replaces it in Draw once Upgrades is above zero; viewModel is drawn by
        /// DrawView.
        /// </summary>
        public void LoadContent(ContentManager content, GameMgr room, string modelName, string modelName2, string viewModelName)
        {
            BeamWeapon = true;
            gameMgr = room;
            model = content.Load<Model>(modelName);
            SkinningData skinningData = model.Tag as SkinningData;
            // The clips and bone names come from the SkinningData tag, so a model without that tag
            // can't be used.
            if (skinningData == null)
                throw new InvalidOperationException("This model does not contain a SkinningData tag.");

            idle_clip = LoadClip(skinningData, "idle");
            walk_clip = LoadClip(skinningData, "walk");
            fire_clip = LoadClip(skinningData, "fire");
            reload_clip = LoadClip(skinningData, "reload");
            throw_clip = LoadClip(skinningData, "throw");
            equip_clip = LoadClip(skinningData, "equip");
            unequip_clip = LoadClip(skinningData, "unequip");

            character = new AnimatedCharacter(skinningData);
            character.StartClip(idle_clip, false);
            character.loopAnimation = true;
            character.NoMerge = false;
            muzzle = skinningData.BoneNames["Muzzle"];

            model2 = content.Load<Model>(modelName2);
            viewModel = content.Load<Model>(viewModelName);

            maxAmmoValue = StartAmmoValue;
            ammoValue = maxAmmoValue;
            type = WeaponType.Rifle;
            weaponOffset = new Vector3(0, 4.5f, 28);

            LightningDescriptor descriptor = LightningDescriptor.ThickBolt2;
            descriptor.ExteriorColor = new Color(70, 120, 255);
            bolt = new LightningBolt(game.GraphicsDevice, content, Vector3.Zero, Vector3.Zero, descriptor);

            fireSoundId = SoundManager.AddSound(content, "Sounds/newbeam7", true);
            loadSoundId = SoundManager.AddSound(content, "Sounds/shotgunLoad", false);
            objectHitId = SoundManager.AddSound(content, "Sounds/Dropped Wooden Floor", false);

            // Reserves a DrawInfo slot sized by the bone count for the skin transforms that Update
            // publishes.
            drawIndex2 = DrawInfo.GetDrawIndex(skinningData.BoneNames.Count);
            // Folds the same Y rotation and offset that GetGunPosition uses into reflectionMatrix,
            // so the animated model and the beam start line up.
            reflectionMatrix *= Matrix.CreateRotationY(3.2358403f) * weaponMatrix;
        }

        /// <summary>
        /// As a side effect, stores the combined matrix in RotationMatrix; weaponOffset transformed
        /// by that matrix gives the beam's start in world space.
        /// </summary>
        public override Vector3 GetGunPosition(Matrix shotLocation)
        {
            RotationMatrix = Matrix.CreateRotationY(3.2358403f) * weaponMatrix * shotLocation;
            return Vector3.Transform(weaponOffset, RotationMatrix);
        }

        /// <summary>
        /// Uses the muzzle bone's position from the last animation update, transformed by position,
        /// as the origin of the angle to target.
        /// </summary>
        public override float GetFireAngle(Matrix position, Vector3 target)
        {
            return GetSignedAngleBetween2DVectors(Vector3.Transform(character.WorldTransforms[muzzle].Translation, position), target);
        }

        /// <summary>
        /// The beam sound is stopped in every case; only a swap also hides the weapon and clears
        /// the drawInfoIndex slot.
        /// </summary>
        public override void Deactivate(GameMgr gameMgr, bool swap)
        {
            StopBeam();
            if (swap)
            {
                drawFlag = false;
                DrawInfo.ClearDrawInfo(drawInfoIndex);
            }
        }

        /// <summary>
        /// Both clips play once. Update returns Equipping to Idle when its clip is done, but Update
        /// has no case for Unequipping, so that state holds until another call sets a new one.
        /// </summary>
        public override void SetEquip(bool equipping)
        {
            if (equipping)
            {
                character.StartClip(equip_clip, false);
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
        /// Does nothing when the charge is full. From any state except Reloading or Throwing, it
        /// starts the reload at once if the player has cartridges. During a throw it only marks
        /// needsReloading, and during a reload it does nothing. The charge itself is refilled in
        /// Update when the reload clip ends.
        /// </summary>
        public override void SetReload(WeaponAmmo ammo)
        {
            if (ammoValue == maxAmmoValue)
                return;
            if (weaponState != WeaponState.Reloading && weaponState != WeaponState.Throwing)
            {
                // With no cartridges the state is left as it is, and GetFire keeps returning false
                // while the charge is empty.
                if (ammo.Ammo == 0)
                    return;
                StopBeam();
                character.StartClip(reload_clip);
                character.loopAnimation = false;
                weaponState = WeaponState.Reloading;
                SoundManager.Play(gameMgr, loadSoundId);
            }
            else if (weaponState != WeaponState.Reloading)
            {
                needsReloading = true;
            }
        }

        /// <summary>
        /// Refused while reloading or already throwing. Otherwise it stops the beam sound and plays
        /// the throw clip, which Update ends by going Idle or into a pending reload.
        /// </summary>
        public override bool ThrowAnimation()
        {
            if (weaponState == WeaponState.Reloading || weaponState == WeaponState.Throwing)
                return false;
            StopBeam();
            character.StartClip(throw_clip);
            character.loopAnimation = false;
            weaponState = WeaponState.Throwing;
            return true;
        }

        public override void SetIdle(bool isWalking)
        {
            // Switches between the walk and idle loops only while Idle, and not while the clip's
            // current time is still zero.
            if (character.CurrentTime == TimeSpan.Zero || weaponState != WeaponState.Idle)
                return;
            character.StartClip(isWalking ? walk_clip : idle_clip);
            character.loopAnimation = true;
        }

        /// <summary>
        /// One frame of the beam: uses up charge and damages what the beam reaches.
        /// </summary>
        public override bool GetFire(int playerIndex, WeaponAmmo ammo, Source source, GameMgr gameMgr, float elapsed,
            Matrix shotLocation, Vector3 initialVelocity, Vector3 start, Vector3 direction, float angle)
        {
            // With an empty charge, a reload is requested if cartridges remain, and no shot is
            // reported.
            if (ammoValue <= 0)
            {
                if (ammo.Ammo > 0)
                    SetReload(ammo);
                return false;
            }
            // Worked example: at elapsed 0.05 s drain grows by 0.5; after two such frames it
            // reaches 1.0, so used is 1 and drain drops back to 0.
            drain += elapsed * chargePerSecond;
            int used = (int)drain;
            drain -= used;
            // Clamped so that the charge does not go below zero.
            ammoValue = Math.Max(0, ammoValue - used);

            // Used here only for the hit sound's volume; the call also overwrites RotationMatrix.
            Vector3 gunPosition = GetGunPosition(shotLocation);
            Plane hitPlane;
            CollisionModel hitModel;
            BSPLoader.Level.CollisionModel wallModel;
            // The ray starts at start, not at the gun position, and direction is scaled by
            // weaponDistance as given, so a non-unit direction changes the reach; beamEnd receives
            // the hit point.
            CollisionRoutines.CollisionType hit = gameMgr.GetShotIntersect(true, playerIndex, start, start + direction * weaponDistance,
                out hitPlane, out beamEnd, out hitModel, out wallModel);
            if (hit == CollisionRoutines.CollisionType.None)
                beamEnd = start + direction * weaponDistance;

            if (hit == CollisionRoutines.CollisionType.Wall && wallModel != null)
            {
                // A wall model takes 1 damage on each frame of beam, with the hit sound's volume
                // computed from the gun-to-hit distance.
                Damage(gameMgr, wallModel, 1, objectHitId, SoundManager.Volume(gunPosition, beamEnd, 100.0f, weaponDistance), owner);
            }
            else if (hit == CollisionRoutines.CollisionType.Enemy && hitModel != null)
            {
                // Enemy hits are expected to be EnemyZombie instances; the cast throws for any
                // other model type.
                EnemyZombie zombie = (EnemyZombie)hitModel;
                // Damage scales with frame time and upgrades. Example: at elapsed 0.016 with no
                // upgrades it is 60*0.016*12 = 11.52, truncated to 11 when passed on. Each upgrade
                // adds 4 to the 12.
                float damage = 60 * elapsed * (12 + 4 * Upgrades);
                // The push is horizontal: Y is removed before normalizing, and the result is
                // scaled to 100.
                direction.Y = 0;
                direction.Normalize();
                zombie.weaponsFire(direction * 100.0f, (int)damage, false, beamEnd, AttackType.Beam, Position);
                // Score is awarded when the zombie is dead after this frame's hit.
                if (!zombie.IsAlive)
                    owner.AddScore(zombie.killScore, WeaponType.Rifle, zombie.EnemyModelType, false);
            }

            // Any hit gets a blue point light at the beam end. lightEntity is a single reused
            // object, so each frame adds the same instance with updated values.
            if (hit != CollisionRoutines.CollisionType.None)
            {
                lightEntity.position = beamEnd;
                lightEntity.falloff = 50.0f;
                lightEntity.color = new Color(70, 120, 255);
                lightEntity.intensity = 2.0f;
                lightEntity.type = LightType.Point;
                gameMgr.Level.AddLight(lightEntity);
                lightAdded = true;
            }

            // Starts the looping beam sound once; it keeps playing until StopBeam stops it.
            if (fireSoundInstanceId < 0)
                fireSoundInstanceId = SoundManager.Play(gameMgr, fireSoundId);
            wasFiring = true;
            return true;
        }

        void StopBeam()
        {
            // If Stop reports failure, the instance id is kept so that a later call tries again.
            if (fireSoundInstanceId >= 0 && SoundManager.Stop(gameMgr, fireSoundId, fireSoundInstanceId))
                fireSoundInstanceId = -1;
        }

        /// <summary>
        /// Returns to Idle and drops a pending reload and the firing flag, without touching the
        /// animation, the charge or the sound.
        /// </summary>
        public void Reset()
        {
            weaponState = WeaponState.Idle;
            needsReloading = false;
            wasFiring = false;
        }

        public void Update(float elapsed, WeaponAmmo ammo, Matrix gunLocation, Matrix gunViewLocation, float gunAngle, GameMgr gameMgr, bool active)
        {
            // Reads and clears the flag GetFire sets, so a held trigger needs a GetFire call on
            // each frame before this Update sees it.
            bool firing = wasFiring;
            wasFiring = false;
            // Firing is entered only from Idle; while equipping, throwing or reloading, the
            // trigger has no effect on the state.
            if (weaponState == WeaponState.Idle && firing)
            {
                weaponState = WeaponState.Firing;
                character.StartClip(fire_clip);
                character.loopAnimation = true;
            }
            // Computed before the switch, so a state change made below affects canFire only on the
            // next frame.
            canFire = weaponState == WeaponState.Idle || weaponState == WeaponState.Firing;

            switch (weaponState)
            {
                case WeaponState.Equipping:
                case WeaponState.Throwing:
                    // Both states end in Idle when the clip is done; a reload queued during a
                    // throw starts at that point in place of the idle clip.
                    if (character.loopDone)
                    {
                        weaponState = WeaponState.Idle;
                        if (needsReloading)
                        {
                            needsReloading = false;
                            SetReload(ammo);
                        }
                        else
                        {
                            character.StartClip(idle_clip);
                            character.loopAnimation = true;
                        }
                    }
                    break;
                case WeaponState.Reloading:
                    if (character.loopDone)
                    {
                        // The charge is refilled only if a cartridge could be taken from ammo;
                        // otherwise the reload ends with the charge unchanged.
                        if (ammo.GetAmmo())
                            ammoValue = maxAmmoValue;
                        weaponState = WeaponState.Idle;
                        character.StartClip(idle_clip);
                        character.loopAnimation = true;
                    }
                    break;
                case WeaponState.Firing:
                    // A frame without a report from GetFire ends the beam, and an empty rifle
                    // starts reloading right away.
                    if (!firing)
                    {
                        StopBeam();
                        weaponState = WeaponState.Idle;
                        character.StartClip(idle_clip);
                        character.loopAnimation = true;
                        if (ammoValue <= 0)
                            SetReload(ammo);
                    }
                    break;
            }

            // Only the active weapon animates and publishes draw data, but drawFlag is set either
            // way.
            if (active)
            {
                RotationMatrix = reflectionMatrix * gunLocation;
                character.Update(TimeSpan.FromSeconds(elapsed), true, RotationMatrix);
                if (drawIndex2 >= 0)
                    DrawInfo.UpdateDrawInfo(drawIndex2, character.GetSkinTransforms());
                if (drawInfoIndex >= 0)
                {
                    // Slot layout that DrawOverlay reads back: [0] gun position, [1] beam end, [2]
                    // scale 1 while firing and 0 otherwise, [3] view location.
                    world[0] = Matrix.CreateTranslation(GetGunPosition(gunLocation));
                    world[1] = Matrix.CreateTranslation(beamEnd);
                    world[2] = Matrix.CreateScale(firing ? 1 : 0);
                    world[3] = gunViewLocation;
                    DrawInfo.UpdateDrawInfo(drawInfoIndex, world);
                }
            }
            drawFlag = true;
        }

        public override void Draw(GameTime gameTime, Camera camera)
        {
            // Nothing is drawn until Update has run since the last swap, or when there is no bone
            // slot.
            if (!drawFlag || drawIndex2 < 0)
                return;
            DrawSkinned(Upgrades > 0 ? model2 : model, drawIndex2, camera);
        }

        public override void DrawView(GameTime gameTime, Camera camera, Matrix gunLocation)
        {
            DrawViewModel(viewModel, camera);
        }

        /// <summary>
        /// The beam, from the gun to where it hits, while firing.
        /// </summary>
        public override void DrawOverlay(GameTime gameTime, Camera camera, GameMgr gameMgr, bool firstPerson)
        {
            // Draws the bolt only when the slot has data and its firing flag, the X scale of entry
            // 2, is non-zero.
            if (drawInfoIndex < 0)
                return;
            Matrix[] worlds = DrawInfo.GetDrawInfo(drawInfoIndex);
            if (worlds == null || worlds[2].M11 == 0)
                return;
            bolt.Source = worlds[0].Translation;
            bolt.Destination = worlds[1].Translation;
            bolt.Update(gameTime.ElapsedGameTime, camera);
            bolt.Draw(gameTime, 0.8f, Matrix.Identity, camera.View, camera.Projection);
        }
    }
}
