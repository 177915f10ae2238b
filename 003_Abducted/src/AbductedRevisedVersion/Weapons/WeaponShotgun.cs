/*
 * Implements a pump shotgun: LoadContent builds the skinned gun and its named clips, sounds and
 * draw slots, and must run before anything else because the animated character is created there.
 * GetFire spends one shell, damages enemies inside a cone with damage that falls off with distance
 * and angle, casts six sweep rays and a cone query, and sets wasPressed. The next Update sees
 * wasPressed, starts the fire clip and drives a state machine through firing, cocking, reloading,
 * throwing and equipping as each non-looping clip finishes. Update also writes bone palettes and
 * flare matrices into DrawInfo slots, which Draw, DrawView and DrawOverlay read back.
 */
using System;
using System.Linq;

using static BSPLoader.Level;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using EasyStorage;

using SkinnedModel;

 namespace Abducted
{
    /// <summary>
    /// Shotgun whose magazine (ammoValue, at most maxAmmoValue shells) is refilled from a separate
    /// WeaponAmmo reserve through the Reloading state.
    /// </summary>
    class WeaponShotgun : WeaponBase
    {
        /// <summary>
        /// States of the animation state machine advanced in Update; Idle is the only state in
        /// which Update sets canFire back to true.
        /// </summary>
        enum WeaponState
        {
            Idle,
            Equipping,
            Unequipping,
            Firing,
            Cocking,
            Reloading,
            Empty,
            Throwing,
        }

        public const int StartAmmoValue = 5;

        /// <summary>
        /// Range used both for the distance falloff of enemy damage and as the length of each sweep
        /// ray in GetShotIntersect.
        /// </summary>
        const float MaxShotgunDistance = 500;

        #region Weapon Part Data Members
        /// <summary>
        /// Set by GetFire and consumed once by the next Update, which switches to the fire clip.
        /// </summary>
        bool wasPressed;
        /// <summary>
        /// Seconds left in the muzzle flare; GetFire sets it to 0.4 and Update turns it into a
        /// flare scale.
        /// </summary>
        float flareTime;
        float shotTime = 2;

        /// <summary>
        /// DrawInfo slot for the skinned bone palette; stays -1 until LoadContent allocates it, and
        /// Draw does nothing while it is negative.
        /// </summary>
        int drawIndex2 = -1;

        CollisionModel owner;
        AnimatedCharacter character;
        /// <summary>
        /// Index of the "Muzzle" bone, looked up in LoadContent.
        /// </summary>
        int muzzle;
        public AnimationClip reload_clip;
        public AnimationClip idle_clip;
        public AnimationClip walk_clip;
        public AnimationClip throw_clip;
        public AnimationClip cock_clip;
        public AnimationClip fire_clip;
        public AnimationClip equip_clip;
        public AnimationClip unequip_clip;

        /// <summary>
        /// Sound handles stay -1 until LoadContent registers the sounds.
        /// </summary>
        int shotgunFireId = -1;
        int shotgunCockId = -1;
        int shotgunLoadId = -1;

        int objectHitId = -1;


        public SkinningData skinningData;

        /// <summary>
        /// Light handed to the level on every shot in GetFire.
        /// </summary>
        GameMgr.LightEntity lightEntity = new GameMgr.LightEntity();

        /// <summary>
        /// Fixed offset applied after the Y rotation, both in GetGunPosition and in
        /// reflectionMatrix.
        /// </summary>
        Matrix weaponMatrix = Matrix.CreateTranslation(8, -11, -20);
        /// <summary>
        /// Mirror across the plane through the origin with normal along X. LoadContent multiplies
        /// the rotation and weaponMatrix onto it in place, so calling LoadContent twice on one
        /// instance would compound the transform.
        /// </summary>
        Matrix reflectionMatrix = Matrix.CreateReflection(new Plane(Vector3.Right, 0));

        AimQuad aimQuad = null;

        public bool needsReloading = false;

        /// <summary>
        /// While positive, Update moves the plasma shot particles listed in shotIndicies along
        /// savedDirection and counts this down.
        /// </summary>
        float shotDuration = 0;
        float shotAngle = 0;
        /// <summary>
        /// Unnormalized vector from the gun to the aim end point, stored by GetFire.
        /// </summary>
        Vector3 savedDirection = Vector3.Zero;
        int hitCount = 0;

        /// <summary>
        /// Set to 1200 by GetFire and cleared by Deactivate.
        /// </summary>
        float weaponDistance = 0;
        float hitTime = 0;

        /// <summary>
        /// Makes a state's sound play once per entry into Reloading, Cocking or Firing; cleared
        /// when that clip finishes or on Deactivate.
        /// </summary>
        bool playFlag = false;
        float playTime = 0;
        Vector3[] triangle = new Vector3[3];
        /// <summary>
        /// Sized in LoadContent to the particle manager's PlasmaShotSize.
        /// </summary>
        int[] shotIndicies;

        WeaponState weaponState = WeaponState.Idle;
        Game game;
        

        Model viewModel;
        Model model2;

        Vector3[] triangleshot = new Vector3[3];
        /// <summary>
        /// Four corners of the flare quad, refilled on each DrawOverlay call.
        /// </summary>
        Vector3[] shotRect = new Vector3[4];

        /// <summary>
        /// Cleared on each shot and set again only when Update finds the state Idle.
        /// </summary>
        bool canFire;
        /// <summary>
        /// Set at the end of every Update and cleared on a swapping Deactivate; Draw returns early
        /// while it is false.
        /// </summary>
        bool drawFlag = false;
        public bool lightAdded = false;

        Matrix[] bones;

        /// <summary>
        /// Grows by 1.5 per second of game time in DrawOverlay.
        /// </summary>
        float texOffset = 0f;
        #endregion

        #region Constructors
        /// <summary>
        /// Stores the game, whose GraphicsDevice LoadContent needs, and the owner, used for score
        /// and as the player in Damage. Nothing is loaded here, so LoadContent must follow before
        /// Update, Draw or the angle routines touch the character.
        /// </summary>
        public WeaponShotgun(Game game, CollisionModel owner)
        {
            this.game = game;
            this.owner = owner;
            gunLength = 60;
        }
        #endregion

        #region Properties
        public override bool AnimationLoopDone
        {
            // True once the current non-looping clip has finished; the character exists only after
            // LoadContent.
            get { return character.loopDone; }
        }
        #endregion

        #region LoadContent
        /// <summary>
        /// Loads the content required to run this part of the game
        /// </summary>
        /// <param name="content"></param>
        /// <param name="modelName"></param>
        public void LoadContent(ContentManager content, GameMgr room, string modelName,
            string modelName2, string viewModelName)
        {
            BeamWeapon = false;
            gameMgr = room;
            model = content.Load<Model>(modelName);
            // The skinning data supplies clips, bone names and the bone count for the draw slot,
            // so a model without it is rejected at once.
            skinningData = model.Tag as SkinningData;
            if (skinningData == null)
                throw new InvalidOperationException
                    ("This model does not contain a SkinningData tag.");

            // Setup all the animation clips with the animation speeds
            idle_clip = skinningData.AnimationClips["idle"];
            // Each clip's duration is set to the time of its final keyframe; Enumerable.Last
            // throws if a clip has no keyframes.
            idle_clip.SetDuration(idle_clip.Keyframes.Last().Time);

            reload_clip = skinningData.AnimationClips["reload"];
            reload_clip.SetDuration(reload_clip.Keyframes.Last().Time);

            walk_clip = skinningData.AnimationClips["walk"];
            walk_clip.SetDuration(walk_clip.Keyframes.Last().Time);

            throw_clip = skinningData.AnimationClips["throw"];
            throw_clip.SetDuration(throw_clip.Keyframes.Last().Time);

            cock_clip = skinningData.AnimationClips["cock"];
            cock_clip.SetDuration(cock_clip.Keyframes.Last().Time);

            fire_clip = skinningData.AnimationClips["fire"];
            fire_clip.SetDuration(fire_clip.Keyframes.Last().Time);

            equip_clip = skinningData.AnimationClips["equip"];
            equip_clip.SetDuration(equip_clip.Keyframes.Last().Time);

            unequip_clip = skinningData.AnimationClips["unequip"];
            unequip_clip.SetDuration(unequip_clip.Keyframes.Last().Time);


            // The character starts on the looping idle clip, so the weapon is Idle right after
            // loading.
            character = new AnimatedCharacter(skinningData);
            character.StartClip(idle_clip, false);

            character.loopAnimation = true;
            character.NoMerge = false;
            muzzle = skinningData.BoneNames["Muzzle"];

            viewModel = content.Load<Model>(viewModelName);
            model2 = content.Load<Model>(modelName2);

            // The magazine holds five shells and starts full.
            maxAmmoValue = 5;
            ammoValue = maxAmmoValue;

            // The aim quad draws the flare in DrawOverlay and needs the device taken from the game
            // given to the constructor.
            aimQuad = new AimQuad(game.GraphicsDevice);
            aimQuad.LoadContent("particles/shotgun", content, "effects/basicdiffuse");

            type = WeaponType.ShotGun;

            // Local point that GetGunPosition and Update carry through RotationMatrix to give the
            // gun position in the world.
            weaponOffset = new Vector3(0, 4.5f, 28);

            shotgunFireId = SoundManager.AddSound(content, "Sounds/shotgun", false);
            shotgunCockId = SoundManager.AddSound(content, "Sounds/shotgunCock", false);
            shotgunLoadId = SoundManager.AddSound(content, "Sounds/shotgunLoad", false);

            objectHitId = SoundManager.AddSound(content, "Sounds/Dropped Wooden Floor", false);

            // One matrix per bone, so the slot can hold the full skin palette written in Update.
            drawIndex2 = DrawInfo.GetDrawIndex(skinningData.BoneNames.Count);

            shotIndicies = new int[room.ParticleMgr.PlasmaShotSize];

            // reflectionMatrix becomes mirror, then Y rotation, then weaponMatrix; Update
            // multiplies gunLocation onto it every frame.
            reflectionMatrix *= Matrix.CreateRotationY(3.2358403f) * weaponMatrix;
        }
        #endregion

        /// <summary>
        /// Polled by callers; GetFire itself does not read canFire.
        /// </summary>
        public override bool CanFire
        {
            get { return canFire; }
        }


        #region Angle Routines
        /// <summary>
        /// Gets where the gun is located in space
        /// </summary>
        /// <param name="position">matrix that the weapon is attached to</param>
        /// <param name="target">target to shoot at</param>
        /// <returns></returns>
        public override float GetFireAngle(Matrix position, Vector3 target)
        {
            // Uses the muzzle bone translation from the last character.Update, carried into the
            // given matrix's space, as the origin of the angle toward the target.
            Vector3 drawOffset = Vector3.Transform(character.WorldTransforms[muzzle].Translation, position);

            return GetSignedAngleBetween2DVectors(drawOffset, target);
        }

        /// <summary>
        /// Obtains the exact position of the gun
        /// </summary>
        /// <param name="shotLocation"></param>
        /// <returns></returns>
        public override Vector3 GetGunPosition(Matrix shotLocation)
        {
            // Unlike Update, this leaves out the mirror; it also overwrites the inherited
            // RotationMatrix as a side effect. weaponOffset (0, 4.5, 28) is rotated about Y,
            // shifted by (8, -11, -20), then placed by shotLocation.
            RotationMatrix = Matrix.CreateRotationY(3.2358403f) * weaponMatrix * shotLocation;

            Vector3 gunPosition = Vector3.Transform(weaponOffset, RotationMatrix);

            return gunPosition;
        }
        #endregion

        #region Deactivate
        public override void Deactivate(GameMgr gameMgr, bool swap)
        {
            // Clears the aim distance and the once-per-state sound flag so a later activation
            // starts fresh.
            weaponDistance = 0;
            playTime = 0;
            playFlag = false;

            // Only a swap hides the gun: Draw stays silent until the next Update sets drawFlag
            // again.
            if (swap)
            {
                drawFlag = false;
                DrawInfo.ClearDrawInfo(drawInfoIndex);
            }
        }
        #endregion

        #region SetEquip
        /// <summary>
        /// Equips or unequips the weapon selected.
        /// </summary>
        /// <param name="equipping">A boolean, where true signifies we are equipping, and false indicates unequipping</param>
        public override void SetEquip(bool equipping)
        {
            // Equipping is left for Idle by Update once the equip clip finishes.
            if (equipping)
            {
                // play the appropriate animation clip for equipping.
                character.StartClip(equip_clip, false);
                character.loopAnimation = false;
                weaponState = WeaponState.Equipping;
            }
            else
            {
                character.StartClip(unequip_clip);
                weaponState = WeaponState.Unequipping;
            }

            // Both clips are one-shot, so loopDone can turn true and let Update react.
            character.loopAnimation = false;
        }
        #endregion

        #region SetReload
        /// <summary>
        /// Start to play the reload animation clip for the weapon.
        /// </summary>
        public override void SetReload(WeaponAmmo ammo)
        {
            // A full magazine makes a reload request do nothing.
            if (ammoValue == MaxAmmoValue)
                return;
            // From any state except Reloading and Throwing, this can interrupt the current clip,
            // as long as the reserve has shells. During a throw the request is only remembered in
            // needsReloading, which Update acts on when the throw ends; while already reloading,
            // calls are ignored.
            if ((weaponState != WeaponState.Reloading) && (weaponState != WeaponState.Throwing))
            {
                if (ammo.Ammo == 0)
                    return;
                character.StartClip(reload_clip);
                character.loopAnimation = false;
                weaponState = WeaponState.Reloading;
            }
            else
            {
                if (weaponState != WeaponState.Reloading)
                    needsReloading = true;
            }
        }

        /// <summary>
        /// sets up shotgun for melee attack
        /// </summary>
        /// <returns></returns>
        public override bool ThrowAnimation()
        {
            // Returns false without any change while reloading or already throwing, so callers can
            // tell whether the melee swing actually started.
            if ((weaponState != WeaponState.Reloading) && (weaponState != WeaponState.Throwing))
            {
                character.StartClip(throw_clip);
                character.loopAnimation = false;
                weaponState = WeaponState.Throwing;
                return true;
            }

            return false;
        }
        #endregion

        #region SetIdle
        /// <summary>
        /// Start to play the idle animation clip.
        /// </summary>
        /// <param name="isWalking">specifies if player is walking or not</param>
        public override void SetIdle(bool isWalking)
        {
            // Does nothing while the current clip time is exactly zero.
            if (character.CurrentTime == TimeSpan.Zero)
                return;

            // Only an Idle weapon switches between the looping walk and idle clips; every other
            // state keeps its own clip.
            if (weaponState != WeaponState.Idle)
                return;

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

        #endregion

        #region GetShotTriangle and GetIntersect
        /// <summary>
        /// Calculates the triangle for the shot
        /// </summary>
        /// <param name="start"></param>
        /// <param name="direction"></param>
        /// <param name="up"></param>
        protected void GetShotTriangle(Vector3 start, Vector3 direction, Vector3 up)
        {
            // right is direction × up; with direction (0,0,-1) and up (0,1,0) it is (1,0,0). The
            // triangle's tip lies 25 units behind start and its base 1500 units ahead, spanning
            // 500 units to each side.
            Vector3 right = Vector3.Cross(direction, up);

            triangleshot[0] = start - direction * 25.0f;
            triangleshot[1] = start + direction * 1500 + right * 500.0f;
            triangleshot[2] = start + direction * 1500 + right * -500.0f;
        }

        /// <summary>
        /// Finds the enemies within the blast cone and figures out what the shot hits
        /// </summary>
        /// <param name="index">who shot this</param>
        /// <param name="start">start of the shot</param>
        /// <param name="direction">direction they shot</param>
        protected void GetShotIntersect(int index, Vector3 start, Vector3 direction)
        {
            // save the start height, it is restored after the enemy checks
            float yStart = start.Y;
            // The cone apex is moved 30 units behind the gun along the normalized direction, and
            // all enemy distances are measured from that point.
            direction.Normalize();
            start -= direction * 30;

            CollisionModel enemy;
            BSPLoader.Level.CollisionModel door;
            Plane triPlane;
            Vector3 CollisionLocation;

            // setup shotgun blast for all the enemies
            int j = 0;
            foreach (CollisionModel cModel in gameMgr.Enemies)
            {
                // Only enemies that are alive and spawned are tested.
                if ((cModel.IsAlive) && (cModel.IsSpawned))
                {
                    Vector3 position = cModel.Position;
                    float dist = Vector3.Distance(cModel.Position, start);
                    // Damage falls off with the square of distance: at 250 units percent is 0.5,
                    // which squared becomes 0.25; at 0 units it stays 1.
                    if (dist < MaxShotgunDistance)
                    {
                        float percent = 1.0f - dist / MaxShotgunDistance;
                        // I need the percentage to go down faster, so I can adjust it by
                        // squaring the percentage
                        percent = percent * percent;

                        if (percent <= 0)
                            continue;

                        float damage = 0;
                        // Upgrade levels 0 to 3 set the base damage; any other value leaves it 0.
                        switch (this.Upgrades)
                        {
                            case 0:
                                damage = 800f;
                                break;

                            case 1:
                                damage = 1200f;
                                break;
                            case 2:
                                damage = 1600f;
                                break;
                            case 3:
                                damage = 2000f;
                                break;
                        }
                        bool isShield = false;
                        BoundingBox enemyBox = cModel.GetBoundingBox();
                        // Aims at the bounding box centre, lowered by yOffset for plain enemies;
                        // that branch and the later cast expect each enemy reaching here to be an
                        // EnemyZombie.
                        Vector3 enemyCenter = (enemyBox.Max + enemyBox.Min) / 2;
                        if (cModel.modelType == CollisionModel.ModelType.Enemy)
                            enemyCenter.Y-= (cModel as EnemyZombie).yOffset;
                        Vector3 CLocation;
                        float diff = CollisionRoutines.PointInCone(
                               new Ray(start, direction), enemyCenter, out CLocation);
                        // the blast spreads up to 30 degrees around the shot direction
                        if (diff < 0.5235988f)
                        {
                            // Angular falloff is also quadratic: an angle of half the limit gives
                            // 1 - 0.25 = 0.75.
                            float percent2 = diff / 0.5235988f;
                            percent2 = 1.0f - percent2 * percent2;

                            bool DirectHit = false;

                            EnemyZombie zombie = (EnemyZombie)cModel;
                            Vector3 CenterLocation = zombie.CenterLocation;
                            // Types 4 and 5 carry shields, and type 5 always takes a flat 0.3
                            // angular factor. When the ray misses the custom triangles, DirectHit
                            // becomes true and the damage goes to ShieldHit instead of
                            // weaponsFire.
                            if ((zombie.EnemyModelType == 5) || (zombie.EnemyModelType == 4))
                            {
                                // create a ray from the starting position towards the enemy shotguns
                                // hit direction at a long distance
                                Ray shotRay = new Ray(start, direction);
                                // check to see if it is hitting the green center (sensor) on the let
                                // domes
                                if (zombie.EnemyModelType == 5)
                                    percent2 = 0.3f;

                                isShield = true;
                                Vector3 hitLocation;
                                if (!zombie.CheckCustomTriangleCollision(shotRay, out hitLocation))
                                    DirectHit = true;

                                CenterLocation = hitLocation;
                            }

                            // A zero vector counts as no location, and the enemy position raised
                            // 50 units is used in its place.
                            CenterLocation = (CenterLocation == Vector3.Zero) ?
                                                  cModel.Position + new Vector3(0, 50, 0) : CenterLocation;

                            if (!DirectHit)
                            {
                                // The knockback direction is normalized and then has its Y
                                // replaced with 0.3 without being normalized again, so it always
                                // pushes upward.
                                Vector3 rDirection = direction; rDirection.Normalize();
                                rDirection.Y = 0.3f;

                                if (isShield)
                                    gameMgr.ParticleMgr.AddGreenExplosion(CenterLocation, -rDirection * 20f, 0);
                                else
                                    gameMgr.ParticleMgr.AddSparks2(CenterLocation, -rDirection * 20, true);

                                // Example with no upgrades, 250 units away and half the cone
                                // angle: damage is 800 × 0.75 × 0.25 = 150, and the push speed is
                                // 800 × sqrt(0.25) = 400 along rDirection.
                                cModel.weaponsFire(
                                                   rDirection * 800f * (float)Math.Sqrt(percent), // The minimum distance speed
                                                   (int)(damage * percent2 * percent),
                                                   false,
                                                   cModel.Position + new Vector3(0, 50, 0),
                                                   AttackType.Blast,
                                                   Position);

                                // An enemy that was alive before this hit and is dead after it
                                // credits the owner's score and leaves a splat.
                                if (!cModel.IsAlive)
                                {
                                    owner.AddScore(cModel.killScore,
                                            WeaponType.ShotGun, zombie.EnemyModelType, false);
                                    gameMgr.ParticleMgr.AddSplat(cModel.Position + new Vector3(0, 50, 0),
                                                                 direction * 20f, true);
                                }
                            }
                            else
                            {
                                // Volume comes from the shooter and enemy positions, and the
                                // shield receives the same scaled damage a direct hit would.
                                float volume1 = SoundManager.Volume(start, cModel.Position + new Vector3(0, 50, 0), 100, 1200);
                                zombie.ShieldHit(cModel.Position + new Vector3(0, 50, 0),
                                                 (int)(damage * percent2 * percent),
                                                 objectHitId, volume1);
                                gameMgr.ParticleMgr.AddPlasmaSparks3(CenterLocation, -direction * 20f, 0);
                            }
                        }
                    }
                    j++;
                }
            }
            // Only the height is restored; the 30-unit pullback in X and Z remains for the rays
            // and cone query below.
            start.Y = yStart;

            // Sweep the direction slightly left and right
            for (int i = 0; i < 6; i++)
            {
                // Steps of 2π/40 radians (9°) for i = 0 to 5 give -18°, -9°, 0°, 9°, 18° and 27°
                // around the Y axis.
                float rotationAngle = (-(MathHelper.Pi * 2 / 40) * 2) + i * (MathHelper.Pi * 2 / 40);
                Vector3 angleDirection = Vector3.Transform(direction, Matrix.CreateRotationY(rotationAngle));

                // Each ray runs from start out to MaxShotgunDistance along its rotated direction;
                // the results are not read here.
                CollisionRoutines.CollisionType shotType = gameMgr.GetShotIntersect(
                    true, index, start, start + angleDirection * MaxShotgunDistance, out triPlane,
                    out CollisionLocation, out enemy, out door);
            }

            // The pulled-back start and normalized direction go with this weapon to the manager's
            // cone query.
            gameMgr.GetConeIntersect(start, direction, this);
        }
        #endregion

        #region GetFire
        public override bool GetFire(int playerIndex, WeaponAmmo ammo, WeaponBase.Source source, 
                        GameMgr gameMgr, float elapsed,
                        Matrix shotLocation, Vector3 initialVelocity, 
                        Vector3 start, Vector3 direction, float angle)
        {
            // With an empty magazine no shot is made: a reload is requested if the reserve holds
            // shells, and false tells the caller nothing fired.
            if (ammoValue <= 0)
            {
                if (ammo.Ammo > 0)
                {
                    SetReload(ammo);
                }
                return false;
            }
            
            ammoValue--;
            // Upgraded guns set 0.6 seconds here, others 0.4; Update counts it down.
            shotTime = Upgrades > 0 ? 0.6f : 0.4f;
              
            
            // Also sets RotationMatrix to the unmirrored gun transform.
            Vector3 position = GetGunPosition(shotLocation);
            weaponDistance = 1200;
            
            // The shot aims from the gun toward the point 1200 units along the caller's aim ray,
            // so it meets the aim point even though the gun sits away from start.
            Vector3 end = start + direction * weaponDistance;
            Vector3 dist = end - position;
            savedDirection = dist;
            dist.Normalize();

            Vector3 test = dist;
            test.Normalize();

            // get intersections for individual points in a cone to 
            // thicken the beam.
            GetShotIntersect(playerIndex, position, test);

            // temporary,  just to try to get a light on the gun
            gameMgr.Level.AddLight(lightEntity);
            // Marks that the light was handed to the level for this shot.
            lightAdded = true;
            // Sparks leave the gun at 150 units per second along the shot, plus half the shooter's
            // velocity.
            gameMgr.ParticleMgr.AddGSparks(position, test * 150 + initialVelocity / 2, false);
            hitCount++;

            // Stays false until Update next finds the weapon Idle, which happens only after the
            // fire and cock clips finish.
            canFire = false;

            wasPressed = true;
            // Starts the 0.4-second flare that Update turns into the flare scale and DrawOverlay
            // draws.
            flareTime = 0.4f;

            return true;
        }
        #endregion
        /// <summary>
        /// Deals a fixed 20 damage to a level object, with volume measured from start to the centre
        /// of the object's bounds; the owner must be a PlayerModel for the cast to succeed.
        /// </summary>
        public void Damage(BSPLoader.Level.CollisionModel cModel, Vector3 start)
        {
            Vector3 position = (cModel.bounds.Max + cModel.bounds.Min) / 2;
            float volume1 = SoundManager.Volume(start, position, 100, 1200);
            WeaponBase.Damage(gameMgr, cModel, 20, objectHitId, volume1, (PlayerModel)owner);
        }

        /// <summary>
        /// Given a weaopn's previous direction vector, desired direction, approximate angle it
        /// can turn between frames, and the amount of time that has passed. This function spits
        /// out a new direction vector for the weapon.
        /// </summary>
        /// <param name="OldDirection">weapon's previous direction</param>
        /// <param name="DesiredDirection">desired direction for the weapon</param>
        /// <param name="elapsed">time since the last call</param>
        /// <param name="distance">distance of the cross-hairs from the player</param>
        /// <returns>new weapon direction</returns>
        public Vector3 GetNewDirection(Vector3 OldDirection, Vector3 DesiredDirection,
                                       float elapsed, float distance)
        {
            // The turn rate grows as the desired vector gets shorter than distance. With distance
            // 100 and length 50, working is 0.5 and angleMax is π/20 radians per second, so a
            // 0.016 s frame turns at most about 0.0025 radians. With length at or above distance,
            // or distance 0, angleMax is 0 and the old angle is kept.
            float Length = DesiredDirection.Length();

            // find the old angle of the player
            float angle0 = (float)Math.Atan2(OldDirection.Z, OldDirection.X);

            // Find the angle given the spread - for the uturn when the circle is zero, no need
            // to recompute vector to get a new angle, just return the desired direction, we have the right
            // one.
            float angle2 = (float)Math.Atan2(DesiredDirection.Z, DesiredDirection.X);
            // Signed difference between the desired and old headings, wrapped before it is
            // clamped.
            float angle6 = CollisionModel.WrapAngle(angle2 - angle0);

            // the value of the circle are about 0 and 1, find value
            float working;
            if ((Length > distance) || (distance == 0))
                working = 0;
            else
                working = (1.0f - Length / distance);

            // find max angle, at most 18 degrees
            float angleMax = MathHelper.Pi * working / 10;

            // early out hit, and also we need the time change to correspond
            // with the rotation of the weapon, so that the weapon won't be
            // in a random state cause the player didn't move the thumbsticks far enough
            if (Math.Abs(angle6) < angleMax * elapsed)
                return DesiredDirection;

            // clamp it to the angle we will use
            angle6 = MathHelper.Clamp(angle6, -angleMax * elapsed, angleMax * elapsed);

            // and finally adjust the angle for the hit missing just slightly
            angle0 += angle6;

            // compute the new direction given the distance
            OldDirection.Z = (float)Math.Sin(angle0);
            // The result has unit length in X and Z and keeps OldDirection's Y, whereas the early
            // exit returns DesiredDirection unchanged.
            OldDirection.X = (float)Math.Cos(angle0);

            // give it to the player
            return OldDirection;
        }

        #region Reset, Update, DrawView
        /// <summary>
        /// Only the state is forced back to Idle; the clip and flags are left as they are.
        /// </summary>
        public void Reset()
        {
            weaponState = WeaponState.Idle;
        }

        /// <summary>
        /// Updates the weapon's state, animation and draw information.
        /// </summary>
        /// <param name="elapsed">time since the last update</param>
        /// <param name="ammo">ammo the player is carrying</param>
        public void Update(float elapsed, WeaponAmmo ammo, Matrix gunLocation, 
                           Matrix gunViewLocation, float gunAngle, GameMgr gameMgr, bool active)
        {
            // A shot fired since the last frame forces the fire clip, whatever state the weapon
            // was in.
            if (wasPressed)
            {
                shotTime = Math.Max(0, shotTime - elapsed);
                wasPressed = false;
                // if needed, change to shooting animation
                weaponState = WeaponState.Firing;
                character.StartClip(fire_clip);
                character.loopAnimation = false;
            }
            else
            {
                shotTime -= elapsed;
            }

            // Tested before the switch, so a clip that finishes this frame enables firing only on
            // the next Update.
            if (weaponState == WeaponState.Idle)
            {
                canFire = true;
            }

            switch (weaponState)
            {
                // Once the equip clip ends, the gun settles into the looping idle clip.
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
                        // The state is set to Idle before SetReload runs, because while still
                        // Throwing SetReload would only set needsReloading again.
                        if (needsReloading)
                        {
                            character.StartClip(idle_clip);
                            character.loopAnimation = true;
                            weaponState = WeaponState.Idle;
                            SetReload(ammo);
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

                // At the end of the reload clip, one GetAmmo call is made on the reserve and the
                // magazine is refilled to full.
                case WeaponState.Reloading:
                    if (!playFlag)
                    {
                        SoundManager.Play(gameMgr, shotgunLoadId);
                        playFlag = true;
                    }
                    if (character.loopDone)
                    {
                        playFlag = false;
                        ammo.GetAmmo();

                        weaponState = WeaponState.Idle;
                        ammoValue = maxAmmoValue;

                        character.StartClip(idle_clip);
                        character.loopAnimation = true;
                    }
                    break;

                case WeaponState.Cocking:
                    if (!playFlag)
                    {
                        SoundManager.Play(gameMgr, shotgunCockId);
                        playFlag = true;
                    }
                    if (character.loopDone)
                    {
                        playFlag = false;
                        weaponState = WeaponState.Idle;
                        character.StartClip(idle_clip);
                        character.loopAnimation = true;
                    }
                    break;

                // When the fire clip ends, the gun cocks if shells remain, reloads if only the
                // reserve has some, and otherwise goes idle. SetReload passes its checks here
                // because the magazine is empty and the state is Firing.
                case WeaponState.Firing:
                    if (!playFlag)
                    {
                        SoundManager.Play(gameMgr, shotgunFireId);
                        playFlag = true;
                    }
                    // after firing sequence, play cocking only if we have more ammo
                    if (character.loopDone)
                    {
                        playFlag = false;
                        if (ammoValue > 0)
                        {
                            weaponState = WeaponState.Cocking;
                            character.StartClip(cock_clip);
                            character.loopAnimation = false;
                        }
                        else
                        {
                            if (ammo.Ammo > 0)
                            {
                                SetReload(ammo);
                            }
                            else
                            {
                                playFlag = false;
                                weaponState = WeaponState.Idle;
                                character.StartClip(idle_clip);
                                character.loopAnimation = true;
                            }
                        }
                    }
                    break;
            }

            hitTime -= elapsed;
            playTime -= elapsed;

            // Only the active weapon animates and writes draw data; an inactive one keeps its last
            // slots but still sets drawFlag.
            if (active)
            {
                // The mirrored transform is rebuilt from gunLocation every frame and drives both
                // skinning and the flare.
                this.RotationMatrix = reflectionMatrix * gunLocation;

                Vector3 position = Vector3.Transform(weaponOffset, RotationMatrix);
                
                character.Update(TimeSpan.FromSeconds(elapsed), true, RotationMatrix);

                if (shotDuration > 0)
                {
                    // The offset (0, 2, 15), turned about Y by shotAngle, is added to the gun
                    // location's translation as the plasma shot's origin.
                    Matrix matrix = Matrix.CreateTranslation(new Vector3(0, 2, 15)) * Matrix.CreateRotationY(shotAngle);

                    gameMgr.ParticleMgr.UpdatePlasmaShot(matrix.Translation + gunLocation.Translation, savedDirection, shotIndicies);

                    shotDuration -= elapsed;
                }

                Matrix muzzleTransform = character.WorldTransforms[muzzle] * RotationMatrix;
 
                
                // Copies the skin palette into the slot that Draw reads.
                if (drawIndex2 >= 0)
                {
                    bones = character.GetSkinTransforms();
                    DrawInfo.UpdateDrawInfo(drawIndex2, bones);
                }

                // The inherited slot holds four matrices: flare start, flare end, a flare scale in
                // M11, and the view location read by DrawView and DrawOverlay.
                if (drawInfoIndex >= 0)
                {
                    flareTime -= elapsed;
                    if (flareTime > 0)
                    {
                        float scale;
                        // Between 0.4 and 0.3 seconds the scale rises from 0 to 1; after that it
                        // shrinks toward 0, for example 0.35 gives 0.5 and 0.15 gives 0.495.
                        if (flareTime > 0.3f)
                        {
                            scale = (0.4f - flareTime) * 10f;
                        }
                        else
                            scale = flareTime * 3.3f;

                        world[0] = Matrix.CreateTranslation(GetGunPosition(gunLocation));
                        // The flare end lies along RotationMatrix's Backward axis, up to 120 units
                        // from the gun at full scale.
                        world[1] = Matrix.CreateTranslation(GetGunPosition(gunLocation) + RotationMatrix.Backward *
                                                     scale * 120);

                        world[2] = Matrix.CreateScale(scale);
                    }
                    else
                    {
                        // Equal start and end translations tell DrawOverlay there is no flare to
                        // draw.
                        world[0] = Matrix.Identity;
                        world[1] = Matrix.Identity;
                        world[2] = Matrix.Identity;
                    }

                    world[3] = gunViewLocation;

                    DrawInfo.UpdateDrawInfo(drawInfoIndex, world);
                }
            }

            // Set even when inactive, so Draw can still show the last palette.
            drawFlag = true;
        }

        /// <summary>
        /// Draws what the player is currently carrying.
        /// </summary>
        /// <param name="gameTime">timing values for the game</param>
        /// <param name="camera">viewing matrix</param>
        public override void Draw(GameTime gameTime, Camera camera)
        {
            // Draws only after an Update since the last swap, with an allocated slot holding bone
            // data.
            if (!drawFlag)
                return;

            if (drawIndex2 < 0)
                return;

            Matrix[] boneTransforms = DrawInfo.GetDrawInfo(drawIndex2);
            if (boneTransforms == null)
                return;

           TextureCube cubemap = gameMgr.Level.GetCubeMap(0);

           // Upgraded guns use the second model. Every effect of either model must expose Bones,
           // View and Projection, while EnvmapTexture is set only when the level has a cube map.
           Model tempModel = Upgrades > 0 ? model2 : model;

            // Render the skinned mesh.
            foreach (ModelMesh mesh in tempModel.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {
                    if (cubemap != null)
                    effect.Parameters["EnvmapTexture"].SetValue(cubemap);

                    effect.Parameters["Bones"].SetValue(boneTransforms);
                    effect.Parameters["View"].SetValue(camera.View);
                    effect.Parameters["Projection"].SetValue(camera.Projection);
                }
                GameMgr.drawPrimitivesCount++;
                mesh.Draw();
            }
        }

        /// <summary>
        /// Draws the shotgun for a view from another camera
        /// </summary>
        /// <param name="gameTime">game timing values</param>
        /// <param name="camera">The view where we will be providing the view matrix</param>
        /// <param name="gunPosition">Matrix of the gun's position</param>
        public override void DrawView(GameTime gameTime, Camera camera, Matrix gunPosition)
        {
            // Draws the rigid view model from the inherited slot's matrices rather than the skin
            // palette.
            if (drawInfoIndex < 0)
                return;

            Matrix[] boneTransforms = DrawInfo.GetDrawInfo(drawInfoIndex);
            if (boneTransforms == null)
                return;

            gameMgr.Level.GetCubeMap(0);
  
            Matrix muzzleTransform = viewModel.Bones[viewModel.Bones.Count - 2].Transform;

            // A fixed offset and rotations place the model inside the gun view location that
            // Update stored in the fourth matrix.
            Matrix tempMatrix = Matrix.CreateTranslation(new Vector3(1, 2, 5)) *
                     Matrix.CreateRotationX(MathHelper.Pi) * Matrix.CreateRotationY(-MathHelper.PiOver2) 
                     * boneTransforms[3];

            // Render the view weapon mesh.
            foreach (ModelMesh tempModelMesh in viewModel.Meshes)
            {
                foreach (Effect effect in tempModelMesh.Effects)
                {
                    effect.Parameters["World"].SetValue(tempMatrix);
                    effect.Parameters["View"].SetValue(camera.View);
                    effect.Parameters["Projection"].SetValue(camera.Projection);
                }
                GameMgr.drawPrimitivesCount++;
                tempModelMesh.Draw();
            }
        }

        #region Shot overlay
        /// <summary>
        /// Shows the shot from the viewing camera
        /// </summary>
        /// <param name="gameTime"></param>
        /// <param name="camera"></param>
        public override void DrawOverlay(GameTime gameTime, Camera camera, GameMgr gameMgr, bool firstPerson)
        {
            // Flare endpoints and scale come from the matrices Update wrote; identity entries mean
            // no flare.
            if (drawInfoIndex < 0)
                return;

            // Advances even when the method returns early below.
            texOffset += (float)gameTime.ElapsedGameTime.TotalSeconds * 1.5f;
            Matrix[] boneTransforms = DrawInfo.GetDrawInfo(drawInfoIndex);
            if (boneTransforms == null)
                return;

            Vector3 start = boneTransforms[0].Translation;
            Vector3 end = boneTransforms[1].Translation;
            float scale = boneTransforms[2].M11;

            if (start != end)
            {
                if (firstPerson)
                {
                    Vector3 direction = end - start;
                    direction.Normalize();

                    Vector3 cameraDir = camera.CameraPosition - start;
                    cameraDir.Normalize();
                    // The quad's width axis is at right angles to both the flare and the line to
                    // the camera. It is not normalized, so the quad narrows as the camera looks
                    // along the flare; its half-width is scale × 80.
                    Vector3 up = Vector3.Cross(direction, cameraDir);

                    shotRect[0] = start - up * scale * 80;
                    shotRect[1] = start + up * scale * 80;
                    shotRect[2] = end - up * scale * 80;
                    shotRect[3] = end + up * scale * 80;

                    aimQuad.Draw(camera, shotRect, -1, 0, 1);
                }
                else
                {
                    // In the other view the flare starts 35 units along the view location's local
                    // X and gets a fixed length of scale × 60.
                    Microsoft.Xna.Framework.Matrix viewTransform = 
                        Microsoft.Xna.Framework.Matrix.CreateTranslation(new Microsoft.Xna.Framework.Vector3(35, 0, 0)) * boneTransforms[3];
                
                    start = viewTransform.Translation;
                    
                    Vector3 direction = end - start;
                    direction.Normalize();

                    Vector3 cameraDir = camera.CameraPosition - start;
                    cameraDir.Normalize();
                    Vector3 up = Vector3.Cross(cameraDir, direction);
                    // Here the width axis is normalized, so at scale 1 the quad is 50 units wide
                    // and 60 long.
                    up.Normalize();
                    up = up * scale * 25;
                    Vector3 tempDir = direction * scale * 60;

                    shotRect[0] = start - up;
                    shotRect[1] = start + up;
                    shotRect[2] = start + tempDir - up;
                    shotRect[3] = start + tempDir + up;

                    aimQuad.Draw(camera, shotRect, -1, 0, 1);
                }
            }
        }
        #endregion
        #endregion

    }
}
