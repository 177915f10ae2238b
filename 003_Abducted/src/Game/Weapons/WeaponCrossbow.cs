/*
 * A one-bolt weapon whose loaded state is ammoValue (1 or 0), while spare bolts live in the
 * WeaponAmmo passed in. GetFire empties the crossbow, launches a bolt projectile and sets
 * wasFired. The next Update turns that flag into the fire clip. When a non-looping clip ends,
 * Update returns to idle and starts a reload, which takes a spare bolt only when the reload clip
 * finishes. LoadContent must run first, because it creates the animated character, clips and draw
 * slot.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SkinnedModel;

namespace Abducted
{
    /// <summary>
    /// The crossbow: one bolt at a time, shot as a projectile; after a shot it is loaded with a bolt
    /// from the player's bolts. Its upgrades (more damage) are lost when the bolts run out.
    /// </summary>
    class WeaponCrossbow : WeaponBase
    {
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
        /// Bolt speed in world units per second, to which the shooter's own velocity is added.
        /// </summary>
        const float boltSpeed = 2000.0f;

        Game game;
        CollisionModel owner;
        AnimatedCharacter character;
        /// <summary>
        /// Slot for the animated model's bone transforms. It stays -1 until LoadContent gets one,
        /// and Draw does nothing while it is negative.
        /// </summary>
        int drawIndex2 = -1;
        AnimationClip idle_clip, walk_clip, fire_clip, reload_clip, throw_clip, equip_clip, unequip_clip;
        Model viewModel;

        WeaponState weaponState = WeaponState.Idle;
        bool wasFired;
        bool drawFlag;
        int fireSoundId = -1;
        int loadSoundId = -1;

        Matrix weaponMatrix = Matrix.CreateTranslation(8, -11, -20);
        /// <summary>
        /// Mirrors the model across the plane x = 0. LoadContent appends the rotation and
        /// weaponMatrix, so Update only has to multiply by the gun location.
        /// </summary>
        Matrix reflectionMatrix = Matrix.CreateReflection(new Plane(Vector3.Right, 0));

        public WeaponCrossbow(Game game, CollisionModel owner)
        {
            this.game = game;
            this.owner = owner;
            gunLength = 50;
        }

        /// <summary>
        /// A bolt is on the crossbow.
        /// </summary>
        public bool Loaded
        {
            // This code only ever sets ammoValue to 0 or to maxAmmoValue (1).
            get { return ammoValue > 0; }
        }

        public override bool AnimationLoopDone
        {
            get { return character.loopDone; }
        }

        public override bool CanFire
        {
            get { return weaponState == WeaponState.Idle && Loaded; }
        }

        AnimationClip LoadClip(SkinningData skinningData, string name)
        {
            AnimationClip clip = skinningData.AnimationClips[name];
            // Each clip's length becomes the time of its last keyframe, so loopDone fires at that
            // keyframe. A clip with no keyframes throws here.
            clip.SetDuration(clip.Keyframes.Last().Time);
            return clip;
        }

        public void LoadContent(ContentManager content, GameMgr room, string modelName, string viewModelName)
        {
            gameMgr = room;
            model = content.Load<Model>(modelName);
            SkinningData skinningData = model.Tag as SkinningData;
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

            viewModel = content.Load<Model>(viewModelName);

            // Capacity is one bolt. The crossbow starts empty, so the first GetFire starts a
            // reload instead of shooting.
            maxAmmoValue = 1;
            ammoValue = 0;
            type = WeaponType.Crossbow;
            weaponOffset = new Vector3(0, 4.5f, 28);

            fireSoundId = SoundManager.AddSound(content, "Sounds/swordswing2", false);
            loadSoundId = SoundManager.AddSound(content, "Sounds/shotgunCock", false);

            drawIndex2 = DrawInfo.GetDrawIndex(skinningData.BoneNames.Count);
            // Appends the same Y rotation and offset that GetGunPosition uses, so the mirrored
            // model and the bolt's start point share one frame. Calling LoadContent a second time
            // would append them again.
            reflectionMatrix *= Matrix.CreateRotationY(3.2358403f) * weaponMatrix;
        }

        public override Vector3 GetGunPosition(Matrix shotLocation)
        {
            // Under XNA's row-vector order, the offset is rotated, then moved by weaponMatrix,
            // then placed by shotLocation. The call also stores RotationMatrix as a side effect.
            RotationMatrix = Matrix.CreateRotationY(3.2358403f) * weaponMatrix * shotLocation;
            return Vector3.Transform(weaponOffset, RotationMatrix);
        }

        public override void Deactivate(GameMgr gameMgr, bool swap)
        {
            // Only a swap hides the crossbow and frees its draw slot; any other deactivation
            // leaves it as it is.
            if (swap)
            {
                drawFlag = false;
                DrawInfo.ClearDrawInfo(drawInfoIndex);
            }
        }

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

        public override void SetReload(WeaponAmmo ammo)
        {
            // Reload is skipped when a bolt is already on, no spare bolts remain, or a reload or
            // throw is running. Any other state, including Firing, is replaced by the reload.
            if (Loaded || ammo.Ammo == 0 || weaponState == WeaponState.Reloading || weaponState == WeaponState.Throwing)
                return;
            character.StartClip(reload_clip);
            character.loopAnimation = false;
            weaponState = WeaponState.Reloading;
            SoundManager.Play(gameMgr, loadSoundId);
        }

        public override bool ThrowAnimation()
        {
            // Returns false during a reload or throw so the caller knows the throw did not start.
            if (weaponState == WeaponState.Reloading || weaponState == WeaponState.Throwing)
                return false;
            character.StartClip(throw_clip);
            character.loopAnimation = false;
            weaponState = WeaponState.Throwing;
            return true;
        }

        public override void SetIdle(bool isWalking)
        {
            // Only an idle crossbow switches between the walk and idle loops, and not while the
            // character's time is zero.
            if (character.CurrentTime == TimeSpan.Zero || weaponState != WeaponState.Idle)
                return;
            character.StartClip(isWalking ? walk_clip : idle_clip);
            character.loopAnimation = true;
        }

        public override bool GetFire(int playerIndex, WeaponAmmo ammo, Source source, GameMgr gameMgr, float elapsed,
            Matrix shotLocation, Vector3 initialVelocity, Vector3 start, Vector3 direction, float angle)
        {
            if (!Loaded)
            {
                SetReload(ammo);
                return false;
            }
            // The crossbow empties at once, but the fire clip starts only on the next Update,
            // through wasFired.
            ammoValue = 0;
            Vector3 gunPosition = GetGunPosition(shotLocation);
            // Aims at the point 1200 units along the view ray instead of along direction, so a
            // bolt leaving the offset gun crosses the line of sight there.
            Vector3 boltDirection = Vector3.Normalize(start + direction * 1200.0f - gunPosition);
            Matrix rotation = Matrix.CreateWorld(Vector3.Zero, boltDirection, Vector3.Up);
            // Damage grows by 500 per upgrade; two upgrades give 2000.
            WeaponProjectile.AddBolt(source, playerIndex, owner, gameMgr, gunPosition, boltDirection * boltSpeed + initialVelocity, rotation, 1000 + 500 * Upgrades);
            SoundManager.Play(gameMgr, fireSoundId);
            wasFired = true;
            return true;
        }

        public void Reset()
        {
            weaponState = WeaponState.Idle;
            wasFired = false;
        }

        public void Update(float elapsed, WeaponAmmo ammo, Matrix gunLocation, Matrix gunViewLocation, float gunAngle, GameMgr gameMgr, bool active)
        {
            if (wasFired)
            {
                wasFired = false;
                weaponState = WeaponState.Firing;
                character.StartClip(fire_clip);
                character.loopAnimation = false;
            }

            switch (weaponState)
            {
                case WeaponState.Equipping:
                case WeaponState.Throwing:
                case WeaponState.Firing:
                    // When the finished clip was a fire, throw or equip, the crossbow goes idle
                    // and immediately tries to reload. After a shot it therefore reloads itself
                    // while spare bolts remain.
                    if (character.loopDone)
                    {
                        weaponState = WeaponState.Idle;
                        character.StartClip(idle_clip);
                        character.loopAnimation = true;
                        SetReload(ammo);
                    }
                    break;
                case WeaponState.Reloading:
                    if (character.loopDone)
                    {
                        // The bolt is taken only at the end of the reload clip. If no spare bolt
                        // is left by then, the crossbow stays empty.
                        if (ammo.GetAmmo())
                            ammoValue = maxAmmoValue;
                        weaponState = WeaponState.Idle;
                        character.StartClip(idle_clip);
                        character.loopAnimation = true;
                    }
                    break;
            }
            // Upgrades are lost only when no bolt is loaded and none are spare.
            if (!Loaded && ammo.Ammo == 0)
                Upgrades = 0;

            // Animation and draw slots advance only while active. drawFlag is still set, so an
            // inactive crossbow keeps drawing with its last transforms.
            if (active)
            {
                RotationMatrix = reflectionMatrix * gunLocation;
                character.Update(TimeSpan.FromSeconds(elapsed), true, RotationMatrix);
                if (drawIndex2 >= 0)
                    DrawInfo.UpdateDrawInfo(drawIndex2, character.GetSkinTransforms());
                if (drawInfoIndex >= 0)
                {
                    world[3] = gunViewLocation;
                    DrawInfo.UpdateDrawInfo(drawInfoIndex, world);
                }
            }
            drawFlag = true;
        }

        public override void Draw(GameTime gameTime, Camera camera)
        {
            if (!drawFlag || drawIndex2 < 0)
                return;
            // Nothing is drawn after a swapping Deactivate until Update runs again.
            DrawSkinned(model, drawIndex2, camera);
        }

        public override void DrawView(GameTime gameTime, Camera camera, Matrix gunLocation)
        {
            DrawViewModel(viewModel, camera);
        }
    }
}
