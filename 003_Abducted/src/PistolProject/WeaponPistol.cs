/*
 * Runs a player pistol: a skinned animation state machine (equip, idle or walk, fire, reload,
 * throw), plasma shots with a light at the hit point, and rendering of a third-person skinned
 * model, a first-person view model and a muzzle flare quad. GetFire records a shot by setting
 * wasPressed and flareTime, and the next Update consumes that flag to start the fire clip. Update
 * then advances states when clips finish or timers run out, queues sounds, and writes bone and
 * flare matrices into DrawInfo slots. Draw, DrawView and DrawOverlay read those slots back, and
 * Draw returns early until Update has set drawFlag. LoadContent must run first because it creates
 * the animated character, clips, sounds and draw slot that every other method uses.
 */
#region Using Statements
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using SkinnedModel;
using BSPLoader;
using static BSPLoader.Level;
using BehaviorTrees;
#endregion

namespace Abducted
{
	class WeaponPistol : WeaponBase
	{
		#region Fields
        #region General
        /// <summary>
        /// Each shot subtracts 400, so a full load of 4000 is ten shots; after the tenth, ammoValue
        /// is 0 and Update switches from Firing to Reloading.
        /// </summary>
        public const int StartAmmoValue = 4000;
        private const float MaxShotgunDistance = 500.0f;
        /// <summary>
        /// Lifetime in seconds of the muzzle flare that GetFire restarts and Update counts down.
        /// </summary>
        const float maxFlareTime = 0.1f;

        /// <summary>
        /// Set by GetFire and cleared by the next Update, which uses it to enter Firing and start
        /// the fire clip.
        /// </summary>
        bool wasPressed;
        float flareTime;

        CollisionModel owner;
        AnimatedCharacter character;
        int muzzle;
	
		public AnimationClip reload_clip;
		public AnimationClip idle_clip;
        public AnimationClip walk_clip;
        public AnimationClip throw_clip;
        public AnimationClip fire_clip;
        public AnimationClip equip_clip;
        public AnimationClip unequip_clip;

        SoundEffect shotgunFire;
        SoundEffect shotgunLoad;
        SoundEffect objectHit;
        SoundEffectInstance objectHitInstance;
        /// <summary>
        /// Each pool of three instances is cycled round-robin by mgfIdx and mglIdx as sounds are
        /// queued.
        /// </summary>
        SoundEffectInstance[] shotgunFireInstance = new SoundEffectInstance[3];
        SoundEffectInstance[] shotgunLoadInstance = new SoundEffectInstance[3];

		public SkinningData skinningData;
		

        AimQuad aimQuad;

        Model viewModel;
        Model model2;

        public bool needsReloading;


		float shotTime = 2.0f;
        float shotDuration;
        float shotAngle;
        Vector3 savedDirection;
        int hitCount;
        float weaponDistance;
        float hitTime;
		
		#endregion

        #region Draw
        /// <summary>
        /// DrawInfo slot for the skin bone transforms; it stays -1 until LoadContent obtains one,
        /// and Update and Draw skip it while it is negative.
        /// </summary>
        int drawIndex2 = -1;
        #endregion

        #region Sound Fields
        /// <summary>
        /// Limits the Firing and Reloading states to one queued sound each; it is cleared when
        /// those states end and in Deactivate.
        /// </summary>
        bool playFlag;
        float playTime;
    
        int mgfIdx;
        int mglIdx;
        #endregion

		WeaponState weaponState;

        GameMgr.LightEntity lightEntity = new GameMgr.LightEntity();

        Game game;
		
        /// <summary>
        /// Sized in LoadContent to the particle manager's PlasmaShotSize and passed to
        /// UpdatePlasmaShot.
        /// </summary>
        int[] shotIndicies;

		/// <summary>
		/// Cleared by GetFire and set again only when Update finds the weapon in Idle.
		/// </summary>
		bool canFire;

        /// <summary>
        /// Set at the end of every Update and cleared by a swapping Deactivate; Draw renders
        /// nothing while it is false.
        /// </summary>
        bool drawFlag;

		public bool lightAdded;

        Matrix weaponMatrix = Matrix.CreateTranslation(8, -4, -22);
        /// <summary>
        /// Mirrors across the plane whose normal is Vector3.Right; LoadContent then appends a Y
        /// rotation and weaponMatrix to give the gun transform Update uses.
        /// </summary>
        Matrix reflectionMatrix = Matrix.CreateReflection(new Plane(Vector3.Right, 0));
        Vector3[] shotRect = new Vector3[4];
        Matrix[] bones;
        float texOffset;
        #endregion

        #region Constructor
		/// <summary>
		/// Stores the game and the owning collision model; owner is later handed to each plasma
		/// projectile as its shooter.
		/// </summary>
		public WeaponPistol(Game game, CollisionModel owner)
		{
            this.game = game;
            this.owner = owner;
            gunLength = 40.0f;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Update leaves Equipping, Throwing and Reloading on the same character.loopDone flag once
        /// the non-looping clip has finished.
        /// </summary>
        public override bool AnimationLoopDone { get { return character.loopDone; } }
        #endregion

        #region Public Methods
		/// <summary>
		/// Loads the base skinned model (it must carry a SkinningData tag or this throws), the
		/// upgraded model2 and the first-person viewModel, then fills clips, sounds, ammo and draw
		/// slots.
		/// </summary>
		public void LoadContent(ContentManager content, GameMgr room, string modelName, string modelName2, string viewModelName)
		{
            BeamWeapon = false;

            gameMgr = room;
            model = content.Load<Model>(modelName);
			
			// Look up our custom skinning information.
			skinningData = model.Tag as SkinningData;
			
			if (skinningData == null)
				throw new System.InvalidOperationException("This model does not contain a SkinningData tag.");

			idle_clip = skinningData.AnimationClips["idle"];
            // Each clip's duration is set to the time of its last keyframe.
            idle_clip.SetDuration(idle_clip.Keyframes.Last().Time);

            reload_clip = skinningData.AnimationClips["reload"];
            reload_clip.SetDuration(reload_clip.Keyframes.Last().Time);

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


			// Create an animation player, and start decoding an animation clip.
			character = new AnimatedCharacter(skinningData);
            // The character starts on the looping idle clip, so it animates before any equip call.
            character.StartClip(idle_clip, false);
            character.loopAnimation = true;
            character.NoMerge = false;

            // Bone index used by GetFireAngle and for placing the flare in Update.
            muzzle = skinningData.BoneNames["Muzzle"];

            model2 = content.Load<Model>(modelName2);

            viewModel = content.Load<Model>(viewModelName);

            maxAmmoValue = StartAmmoValue;
            ammoValue = maxAmmoValue;

            aimQuad = new AimQuad(game.GraphicsDevice);
            aimQuad.LoadContent("sprites/flare", content, "effects/basicdiffuse");
            type = WeaponBase.WeaponType.Pistol;


            weaponOffset = new Vector3(1, -3, 10);

            shotgunFire = content.Load<SoundEffect>("Sounds/pistol");
            for (int i = 0; i < shotgunFireInstance.Length; i++)
            {
                shotgunFireInstance[i] = shotgunFire.CreateInstance();
            }

            shotgunLoad = content.Load<SoundEffect>("Sounds/pistolLoad");
            for (int i = 0; i < shotgunLoadInstance.Length; i++)
            {
                shotgunLoadInstance[i] = shotgunLoad.CreateInstance();
            }


            objectHit = content.Load<SoundEffect>("Sounds/Dropped Wooden Floor");
            objectHitInstance = objectHit.CreateInstance();

            // The slot is sized to the model's bone count because Update stores one skin transform
            // per bone in it.
            drawIndex2 = DrawInfo.GetDrawIndex(skinningData.BoneNames.Count);

            shotIndicies = new int[room.ParticleMgr.PlasmaShotSize];

            // 1.03π about Y matches the 3.2358403 radians GetGunPosition uses, so both transforms
            // share rotation and offset; only this one is mirrored.
            reflectionMatrix *= Matrix.CreateRotationY(MathHelper.Pi * 1.03f) * weaponMatrix;
		}

        public override bool CanFire { get { return canFire; } }

        /// <summary>
        /// Moves the muzzle bone's translation into the caller's frame and returns the base class's
        /// signed 2D angle from there to the target.
        /// </summary>
        public override float GetFireAngle(Matrix position, Vector3 target)
        {
            Vector3 sourcePos = Vector3.Transform(character.WorldTransforms[muzzle].Translation, 
                position);

            return GetSignedAngleBetween2DVectors(sourcePos, target);
        }

        public override Vector3 GetGunPosition(Matrix shotLocation)
        {
            // Also overwrites the shared RotationMatrix, which Update replaces with the mirrored
            // version on its next active frame.
            RotationMatrix = Matrix.CreateRotationY(3.2358403f) * weaponMatrix * shotLocation;
            Vector3 pos = Vector3.Transform(weaponOffset, RotationMatrix);

            return pos;
        }

        /// <summary>
        /// Resets range and sound timers; the draw state is dropped only when swap is true.
        /// </summary>
        public override void Deactivate(GameMgr gameMgr, bool swap)
        {
            weaponDistance = 0;
            playTime = 0;
            playFlag = false;

            if (swap)
            {
                drawFlag = false;

                DrawInfo.ClearDrawInfo(drawInfoIndex);
            }
        }

        /// <summary>
        /// Both clips play once; Update moves Equipping to Idle when the equip clip reports
        /// loopDone.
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
		/// While a throw is playing the reload is deferred through needsReloading, and Update
		/// starts it when the throw clip finishes; a second call during a reload does nothing.
		/// </summary>
		public override void SetReload(WeaponAmmo ammo)
		{
            if (weaponState != WeaponState.Reloading && weaponState != WeaponState.Throwing)
            {
                character.StartClip(reload_clip);
                character.loopAnimation = false;
                weaponState = WeaponState.Reloading;
            }
            else if (weaponState != WeaponState.Reloading)
            {
                needsReloading = true;
            }
        }

        /// <summary>
        /// Returns true only if the throw clip was started, which is refused during a reload or
        /// another throw.
        /// </summary>
        public override bool ThrowAnimation()
        {
            if (weaponState != WeaponState.Reloading && weaponState != WeaponState.Throwing)
            {
                character.StartClip(throw_clip);
                character.loopAnimation = false;
                weaponState = WeaponState.Throwing;
                return true;
            }
            return false;
        }

        

        /// <summary>
        /// Swaps between walk and idle loops only in Idle, and does nothing while the current
        /// clip's time is still zero.
        /// </summary>
        public override void SetIdle(bool isWalking)
		{
            if (character.CurrentTime == TimeSpan.Zero)
            {
                return;
            }

            if (weaponState != WeaponState.Idle)
            {
                return;
            }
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
		
        /// <summary>
        /// Traces up to weaponDistance (1200) from start along direction, aims from the gun
        /// position to the hit point, and spawns a plasma projectile whose damage depends on
        /// Upgrades.
        /// </summary>
        public override bool GetFire(int playerIndex, WeaponAmmo ammo, Source source, GameMgr gameMgr, 
            float elapsed, Matrix shotLocation, Vector3 initialVelocity,
            Vector3 start, Vector3 direction, float angle)
		{
            ammoValue -= 400;

            shotTime = Upgrades > 0 ? .85f : .6f;
            Vector3 sourcePos = GetGunPosition(shotLocation);

            weaponDistance = 1200.0f;

            Vector3 hitPos;
            CollisionModel hitModel;
            BSPLoader.Level.CollisionModel hitAABBModel;
            Plane hitPlane;

            CollisionRoutines.CollisionType hitCollision = gameMgr.GetShotIntersect(true, playerIndex, 
                start, start + direction * weaponDistance, out hitPlane, out hitPos, out hitModel,
                out hitAABBModel);


            // On a miss the aim point is the end of the trace, for example start + direction *
            // 1200.
            if (hitCollision == CollisionRoutines.CollisionType.None)
            {
                hitPos = start + direction * weaponDistance;
            }


            Vector3 gunDirection = hitPos - sourcePos;
            // The unnormalized gun-to-hit vector is kept for UpdatePlasmaShot in Update.
            savedDirection = gunDirection;
            gunDirection.Normalize();


            Vector3 normDirection = gunDirection;
            normDirection.Normalize();

            if (hitCollision != CollisionRoutines.CollisionType.None)
            {
                // The light sits 5 units back toward the gun from the hit point; its settings are
                // only refreshed when something was hit, but it is added to the level on every
                // shot.
                lightEntity.position = hitPos - normDirection * 5;
                lightEntity.falloff = 50;
                lightEntity.color = new Color(70, 120, 255);
                lightEntity.intensity = 2;
                lightEntity.type = LightType.Point;
            }

            gameMgr.Level.AddLight(lightEntity);
            lightAdded = true;

            // Sparks start 5 units behind the gun position and move at 100 along the shot plus the
            // shooter's initial velocity.
            gameMgr.ParticleMgr.AddPlasmaSparks2(sourcePos - normDirection * 5.0f, normDirection * 100.0f + initialVelocity, false);

            hitCount++;

            int damage = 0;
            // Only Upgrades values 0 and 1 set a damage (250 or 350); any other value leaves
            // damage at 0.
            switch (Upgrades)
            {
                case 0:
                    damage = 250;
                    break;
                case 1:
                    damage = 350;
                    break;
            }

            WeaponProjectile.AddPlasmaProjectile(WeaponBase.Source.Player, playerIndex, 
                owner, gameMgr, sourcePos, normDirection * shotLength, 0, damage, 
                0, Color.White);

            // Firing stays blocked until Update brings the state back to Idle.
            canFire = false;
            wasPressed = true;
            flareTime = maxFlareTime;
			return true;
        }
		
        public void Update(float elapsed, WeaponAmmo ammo, Matrix gunLocation, Matrix gunViewLocation, float gunAngle, GameMgr gameMgr, bool active)
		{
            // The frame after a shot enters Firing with a fresh 1.0 second timer and restarts the
            // fire clip.
            if (wasPressed)
            {
                shotTime = Math.Max(0, shotTime - elapsed);
                wasPressed = false;
                weaponState = WeaponState.Firing;
                shotTime = 1.0f;

                character.StartClip(fire_clip);
                character.loopAnimation = false;
            }
            else
            {
                shotTime -= elapsed;
            }

            // This runs before the switch, so a state that becomes Idle below only allows firing
            // from the next frame.
            if (weaponState == WeaponState.Idle)
            {
                canFire = true;
            }


            switch(weaponState)
            {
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
                        if (needsReloading)
                        {
                            character.StartClip(reload_clip);
                            character.loopAnimation = false;
                            weaponState = WeaponState.Reloading;
                            needsReloading = false;
                        }
                        else
                        {
                            character.StartClip(idle_clip);
                            character.loopAnimation = true;
                            weaponState = WeaponState.Idle;
                        }
                    }
                    break;
                case WeaponState.Reloading:
                    // If the sound cannot be queued, playFlag stays false and the queue is retried
                    // on the next frame.
                    if (!playFlag && gameMgr.QueueSoundEffect(shotgunLoadInstance[mglIdx]))
                    {
                        if (++mglIdx == shotgunLoadInstance.Length)
                        {
                            mglIdx = 0;
                        }
                        playFlag = true;
                    }

                    // The reload refills ammo only when its clip has finished, so interrupting the
                    // clip leaves the old count.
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
                    // Firing frames subtract elapsed here and once above, so the 1.0 timer runs
                    // out after about 0.5 seconds; at 60 frames per second that is about 30
                    // frames.
                    shotTime -= elapsed;

                    if (!playFlag && gameMgr.QueueSoundEffect(shotgunFireInstance[mgfIdx]))
                    {
                        if (++mgfIdx == shotgunFireInstance.Length)
                        {
                            mgfIdx = 0;
                        }
                        playFlag = true;
                    }

                    // Once the timer runs out, the gun returns to Idle if ammo remains, or reloads
                    // on its own when ammoValue has reached 0.
                    if (shotTime < 0)
                    {
                        playFlag = false;
                        if (ammoValue > 0)
                        {
                            weaponState = WeaponState.Idle;
                            character.StartClip(idle_clip);
                            character.loopAnimation = true;
                        }
                        else
                        {
                            weaponState = WeaponState.Reloading;

                            character.StartClip(reload_clip);
                            character.loopAnimation = false;
                        }
                    }
                    break;
            }
			
            hitTime -= elapsed;

            playTime -= elapsed;



			// Only the active weapon advances its animation and refreshes its draw data, but
			// drawFlag is still set below.
			if (active)
			{
                RotationMatrix = reflectionMatrix * gunLocation;

                Vector3 muzzlePos = Vector3.Transform(weaponOffset, RotationMatrix);
                character.Update(TimeSpan.FromSeconds(elapsed), true, RotationMatrix);

                if (shotDuration > 0)
                {
                    Matrix matrix = Matrix.CreateTranslation(new Vector3(0, 2, 15.0f)) * Matrix.CreateRotationY(shotAngle);
                    gameMgr.ParticleMgr.UpdatePlasmaShot(matrix.Translation + gunLocation.Translation, savedDirection, shotIndicies);
                    shotDuration -= elapsed;
                }

                Matrix muzzleTransform = character.WorldTransforms[muzzle] * RotationMatrix;

                // The skin transforms are published for Draw, which reads them back by the same
                // slot.
                if (drawIndex2 >= 0)
                {
                    bones = character.GetSkinTransforms();
                    DrawInfo.UpdateDrawInfo(drawIndex2, bones);
                }

                Matrix muzzleWorld = character.WorldTransforms[muzzle];

                // The flare ramps up over its first quarter and then fades: with maxFlareTime 0.1,
                // flareTime 0.09 gives (0.01*3)/0.1 = 0.3, and both branches give 0.75 at 0.075,
                // falling to 0 at the end.
                if (drawInfoIndex >= 0)
                {
                    flareTime -= elapsed;
                    if (flareTime > 0)
                    {
                        float time;
                        if (flareTime > maxFlareTime * .75f)
                        {
                            time = (maxFlareTime - flareTime) * 3.0f;
                        }
                        else
                        {
                            time = flareTime;
                        }
                        time /= maxFlareTime;

                        // world[0] is the flare base 4 units right of the muzzle, world[1] its tip
                        // pushed backward by 20*time, world[2] carries time as a scale that
                        // DrawOverlay reads as alpha, and world[3] is the view location.
                        world[0] = Matrix.CreateTranslation(Vector3.Right * 4.0f) * muzzleWorld;
                        world[1] = world[0] * Matrix.CreateTranslation(RotationMatrix.Backward * 20.0f * time);
                        world[2] = Matrix.CreateScale(time);
                    }
                    else
                    {
                        // Identity matrices make base and tip equal, which DrawOverlay treats as
                        // no flare.
                        world[0] = Matrix.Identity;
                        world[1] = Matrix.Identity;
                        world[2] = Matrix.Identity;
                    }

                    world[3] = gunViewLocation;

                    DrawInfo.UpdateDrawInfo(drawInfoIndex, world);
                }
			}
            
            drawFlag = true;
        }

        /// <summary>
        /// Draws the skinned model with the bone matrices from Update, using model2 once upgraded
        /// and setting the environment map only when the level has one.
        /// </summary>
        public override void Draw(GameTime gameTime, Camera camera)
        {
            if (!drawFlag || drawIndex2 < 0)
            {
                return;
            }

           
            Matrix[] worlds;

            worlds = DrawInfo.GetDrawInfo(drawIndex2);

            if (worlds == null)
            {
                return;
            }

            TextureCube cubeMap = gameMgr.Level.GetCubeMap(0);

            Model model = Upgrades > 0 ? model2 : this.model; 
            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {
                    if (cubeMap != null)
                    {
                        effect.Parameters["EnvmapTexture"].SetValue(cubeMap);
                    }
                    effect.Parameters["Bones"].SetValue(worlds);
                    effect.Parameters["View"].SetValue(camera.View);
                    effect.Parameters["Projection"].SetValue(camera.Projection);

                }
                GameMgr.drawPrimitivesCount++;
                mesh.Draw();
            }
        }

        /// <summary>
        /// Places the first-person model from worlds[3] with a fixed offset, a π turn about X and a
        /// -π/2 turn about Y.
        /// </summary>
        public override void DrawView(GameTime gameTime, Camera camera, Matrix gunLocation)
        {
            TextureCube cubeMap = gameMgr.Level.GetCubeMap(0);

            if (drawInfoIndex < 0)
            {
                return;
            }

            Matrix[] worlds = DrawInfo.GetDrawInfo(drawInfoIndex);

            if (worlds == null)
            {
                return;
            }
            Matrix relativeTransform = viewModel.Bones[viewModel.Bones.Count - 2].Transform;
            Matrix world = Matrix.CreateTranslation(new Vector3(1.0f, 1, 7)) * Matrix.CreateRotationX(MathHelper.Pi) * Matrix.CreateRotationY(-MathHelper.PiOver2) * worlds[3];

            foreach (ModelMesh mesh in viewModel.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {

                    effect.Parameters["World"].SetValue(world);
                    effect.Parameters["View"].SetValue(camera.View);
                    effect.Parameters["Projection"].SetValue(camera.Projection);

                }
                GameMgr.drawPrimitivesCount++;
                mesh.Draw();
            }
        }

        /// <summary>
        /// Builds a camera-facing quad along the flare from the DrawInfo slot and draws it with
        /// alpha taken from worlds[2].M11.
        /// </summary>
        public override void DrawOverlay(GameTime gameTime, Camera camera, GameMgr gameMgr, bool firstPerson)
        {
            if (drawInfoIndex < 0)
            {
                return;
            }

            // Advances 1.5 per second of game time.
            texOffset += (float)gameTime.ElapsedGameTime.TotalSeconds * 1.5f;

            Matrix[] worlds;

            worlds = DrawInfo.GetDrawInfo(drawInfoIndex);

            if (worlds == null)
            {
                return;
            }

            Vector3 base_position = worlds[0].Translation;
            Vector3 top_position = worlds[1].Translation;

            Vector3 offset = top_position - base_position;
            offset.Normalize();


            float alpha = worlds[2].M11;

            
            if (base_position != top_position)
            {
                // First person uses the flare's own base and tip; third person starts 13 units
                // along X and 2 down from the view location and stretches 16*alpha along the flare
                // direction.
                if (firstPerson)
                {
                    Vector3 normal = camera.CameraPosition - base_position;
                    normal.Normalize();
                    // The cross product gives a side vector perpendicular to both the flare axis
                    // and the line to the camera, so the quad faces the viewer.
                    Vector3 side = Vector3.Cross(offset, normal);

                    // The quad's half-width is 10*alpha; for example alpha 0.5 gives a quad 10
                    // units wide.
                    shotRect[0] = base_position - side * alpha * 10.0f;
                    shotRect[1] = base_position + side * alpha * 10.0f;
                    shotRect[2] = top_position - side * alpha * 10.0f;
                    shotRect[3] = top_position + side * alpha * 10.0f;
                }
                else
                {
                    Matrix matrix = Matrix.CreateTranslation(new Vector3(13, -2, 0)) * worlds[3];
                    base_position = matrix.Translation;
                    top_position = base_position + offset * alpha * 16.0f;

                    Vector3 normal = camera.CameraPosition - base_position;
                    normal.Normalize();
                    Vector3 side = Vector3.Cross(offset, normal);

                    shotRect[0] = base_position - side * alpha * 10.0f;
                    shotRect[1] = base_position + side * alpha * 10.0f;
                    shotRect[2] = top_position - side * alpha * 10.0f;
                    shotRect[3] = top_position + side * alpha * 10.0f;
                }

                aimQuad.SetAlpha(alpha);
                aimQuad.Draw(camera, shotRect, -1, 0.0f, 1.0f);
            }

        }
        #endregion

        #region Events
        #endregion

        /// <summary>
        /// Update advances Equipping, Throwing, Reloading and Firing, and only Idle lets GetFire's
        /// caller fire again.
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
    }
}
