/*
 * Provides the base for every weapon: shared state (type, ammo, enable flags, offsets) plus
 * virtual hooks whose defaults do nothing or return fixed answers, so subclasses override only
 * what they need. RotationMatrix is written by GetGunPosition or Update and then read by Position
 * and NozzlePosition, so those two give current results only after one of the writers has run for
 * the frame. The static Damage breaks destructible static models and picks a pickup drop.
 * DrawSkinned and DrawViewModel feed bone or world matrices taken from DrawInfo into each mesh
 * effect before drawing.
 */
using System;
using Microsoft.Xna.Framework;
using Physics = GeometricIntersection.Physics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SkinnedModel;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using static BSPLoader.Level;

namespace Abducted
{
    class WeaponBase
    {
        public enum AttackType
        {
            None,
            Melee,
            BossMelee,
            Shot,
            Blast,
            Beam,
            Bolt,
            Circle,
            Lightning,
            Fireball,
            Explosion,
            Burn
        }

        public enum Source
        {
            Player,
            Enemy
        }

        public enum WeaponType
        {
            None,
            Melee,
            Pistol,
            Rifle,
            ShotGun,
            Crossbow,
            Circle,
            Unknown,
            Grenade,
            Fireball,
            Lightning,
            Ray,
            /// <summary>
            /// Being last, this member's value is 12, the number of members before it, so it can
            /// serve as a count of weapon types.
            /// </summary>
            MaxWeaponTypes
        }

        /// <summary>
        /// By default a weapon reports its animation loop as finished at once; animated weapons
        /// override this.
        /// </summary>
        public virtual bool AnimationLoopDone 
        { 
            get { return true;} 
        }

        public WeaponType Type { get { return type; } }
        /// <summary>
        /// Stays Unknown unless a subclass assigns a concrete type.
        /// </summary>
        protected WeaponType type = WeaponType.Unknown;
        public bool Enabled { get { return enabled; } set { enabled = value; } }
        bool enabled = false;
        public bool Melee = false;
        protected bool infiniteAmmo = false;
        public bool InfiniteAmmo { get { return infiniteAmmo; } set { infiniteAmmo = value; } }
        public bool BeamWeapon = false;
        public int Upgrades = 0;
        protected int drawInfoIndex = -1;
        public int DrawInfoIndex { get { return drawInfoIndex; } set { drawInfoIndex = value; } }

        protected const float shotLength = 1000.0f;

        protected Matrix[] world = new Matrix[4];
        protected Model model;
        protected GameMgr gameMgr;
        protected float gunLength = 10.0f;

        protected Vector3 weaponOffset = Vector3.Zero;

        public Vector3 Position
        {
            get 
            {

                // The offset's components are swapped and its Z is dropped: weaponOffset (3,5,7)
                // becomes (5,0,3) before rotation.
                Vector3 rotated = Vector3.Transform(new Vector3(weaponOffset.Y, 0, weaponOffset.X), RotationMatrix);
                return rotated;
            }
        }

        public Vector3 NozzlePosition(Vector3 offset)
        {
            // The same swapped offset is added to the caller's nozzle offset, so offset (1,2,3)
            // with weaponOffset (3,5,7) gives (6,2,6) before rotating.
            offset.X += weaponOffset.Y;
            offset.Z += weaponOffset.X;
            Vector3 rotated = Vector3.Transform(offset, RotationMatrix);
            return rotated;
        }
        
        public float GunLength { get { return gunLength; } }
        public Vector3 WeaponOffset { get { return weaponOffset; } }

        public static WeaponType getWeaponType(string weaponName)
        {
            // Matching ignores case, so "ShotGun" maps to ShotGun; a null name throws, and any
            // other name, such as "grenade", gives Unknown.
            switch (weaponName.ToLower())
            {
                case "melee":
                    return WeaponType.Melee;
                case "pistol":
                    return WeaponType.Pistol;
                case "rifle":
                    return WeaponType.Rifle;
                case "shotgun":
                    return WeaponType.ShotGun;
                case "crossbow":
                    return WeaponType.Crossbow;
                default:
                    break;
            }
            return WeaponType.Unknown;
        }

        public int MaxAmmoValue { get { return maxAmmoValue; } set { maxAmmoValue = value; } }
        protected int maxAmmoValue = 0;
        public int AmmoValue { get { return ammoValue; } set { ammoValue = value; } }
        protected int ammoValue = 0;

        public virtual void LoadContent(ContentManager content, GameMgr room, string modelName)
        {
        }

        public virtual void SetIdle(bool isWalking)
        {
        }

        public virtual void SetReload(WeaponAmmo ammo)
        {
        }

        /// <summary>
        /// Base weapons may always fire but never fire missiles; subclasses narrow or widen this.
        /// </summary>
        public virtual bool CanFire { get { return true; } }

        public virtual bool CanFireMissle { get { return false; } }

        public virtual bool ThrowAnimation()
        {
            return false;
        }

        public virtual void SetEquip(bool equipping)
        { 
        }

        protected Matrix RotationMatrix;

        public virtual Vector3 GetGunPosition(Microsoft.Xna.Framework.Matrix shotLocation)
        {
            // With XNA's row-vector order the leftmost factor applies first: a turn of about 185
            // degrees about Y, then the fixed weaponMatrix shift, then the shot location. The
            // result is kept for later Position and NozzlePosition calls.
            RotationMatrix = Matrix.CreateRotationY((float)Math.PI * 1.03f) * weaponMatrix * shotLocation;

            // Unlike Position, this transforms weaponOffset as is, keeping all three components.
            Vector3 rotated = Vector3.Transform(weaponOffset, RotationMatrix);
            return rotated;
        }

        /// <summary>
        /// Fixed model-space shift of the weapon relative to the shot location, applied inside
        /// GetGunPosition.
        /// </summary>
        private Matrix weaponMatrix =  Matrix.CreateTranslation(8, -8, -10);
        public virtual bool GetFire(int playerIndex, WeaponAmmo ammo, Source source, GameMgr gameMgr, float elapsed, 
                        Matrix shotLocation, Vector3 initialVelocity, Vector3 start, Vector3 direction, float angle)
        {
            // The base weapon produces no shot and reports false.
            return false;
        }

        public virtual void Deactivate(GameMgr gameMgr, bool swap)
        { 
        }

        public static void Damage(GameMgr gameMgr, BSPLoader.Level.CollisionModel cModel, int damage, int objectHitId, float volume, CollisionModel player)
        {
            // Only static model entities take damage here; the cast of owner to BaseEntity throws
            // if the owner is some other type.
            if (cModel.owner != null && ((BaseEntity)cModel.owner).EntityType == EntityTypes.StaticModelEntity )
            {
                StaticModelInstance model = (StaticModelInstance)cModel.owner;
                // The rest runs only when model.Damage reports true; otherwise the hit is absorbed
                // with no sound or drop.
                if (model.Damage(damage))
                {
                    // The player is credited only when the passed collision model is a player
                    // collision model.
                    if(player != null)
                        if(player.modelType == PlayerModel.ModelType.PlayerCollisionModel)
                            (player as PlayerModel).ContainerDestroyed();

                    SoundManager.Play(gameMgr, objectHitId, volume);
                    // Disabling the collision model keeps the destroyed object from being hit
                    // again.
                    cModel.enabled = false;
                    gameMgr.ParticleMgr.AddWoodExplosion(model.Position + new Vector3(0, 25, 0), 0);

                    // The random value is drawn before the drop is chosen, even when a fixed drop
                    // type makes it unused.
                    int rand = gameMgr.newRandom;
                    // Both counters rise on every destroyed object and reset only when a health or
                    // money drop spawns; grenade, ammo and bolt drops leave them counting.
                    EnemyZombie.DieCountMoney++;
                    EnemyZombie.DieCountHealth++;

                    // A drop type set on the model wins; otherwise the counters act as a guarantee
                    // before any random roll.
                    StaticModelInstance.DropType dropType = model.GetDropType();
                    if (dropType == StaticModelInstance.DropType.Health)
                    {
                        gameMgr.healthAction.RunAction(model.Position + new Vector3(0, 15, 0), gameMgr);
                        EnemyZombie.DieCountHealth = 0;
                    }
                    else if (dropType == StaticModelInstance.DropType.Money)
                    {
                        gameMgr.moneyAction.RunAction(model.Position + new Vector3(0, 15, 0), gameMgr);
                        EnemyZombie.DieCountMoney = 0;
                    }
                    else if (dropType == StaticModelInstance.DropType.Grenade)
                    {
                        gameMgr.grenadeAction.RunAction(model.Position + new Vector3(0, 15, 0), gameMgr);
                    }
                    else if (dropType == StaticModelInstance.DropType.Ammo)
                    {
                        gameMgr.ammoAction.RunAction(model.Position + new Vector3(0, 15, 0), gameMgr);
                    }
                    else if (EnemyZombie.DieCountHealth > 7)
                    {
                        gameMgr.healthAction.RunAction(model.Position + new Vector3(0, 15, 0), gameMgr);
                        EnemyZombie.DieCountHealth = 0;
                    }
                    else if (EnemyZombie.DieCountMoney > 5)
                    {
                        gameMgr.moneyAction.RunAction(model.Position + new Vector3(0, 15, 0), gameMgr);
                        EnemyZombie.DieCountMoney = 0;
                    }
                    else if (rand < 25 )
                    {
                        gameMgr.healthAction.RunAction(model.Position + new Vector3(0, 15, 0), gameMgr);
                        EnemyZombie.DieCountHealth = 0;
                    }
                    else if (rand < 60)
                    {
                        gameMgr.moneyAction.RunAction(model.Position + new Vector3(0, 15, 0), gameMgr);
                        EnemyZombie.DieCountMoney = 0;
                    }
                    else if (rand < 65 && gameMgr.CheckCrossbow())
                    {
                        gameMgr.boltAction.RunAction(model.Position + new Vector3(0, 15, 0), gameMgr);
                    }
                    else if(rand < 75 || (rand < 80 && gameMgr.CheckCrossbow()))
                    {
                        gameMgr.ammoAction.RunAction(model.Position + new Vector3(0, 15, 0), gameMgr);
                    }
                }
            }
        }

        protected float GetSignedAngleBetween2DVectors(Vector3 FromVector, Vector3 DestVector)
        {
            // Only X and Y of the difference are used, so Z plays no part in the angle.
            Vector3 vectorBetween = DestVector - FromVector;
            float angle;

            // Points closer than half a unit return 0 instead of an angle from a near-zero vector.
            if (vectorBetween.Length() < .5f)
                angle = 0;
            else
                angle = (float)Math.Atan2(vectorBetween.Y, Math.Abs(vectorBetween.X));
            return angle;
        }

        // Determines the angle the weapon should rotate in order to fire
        public virtual float GetFireAngle(Matrix position, Vector3 target)
        {
            // Only the matrix's translation is used; its rotation does not affect the angle.
            return GetSignedAngleBetween2DVectors(position.Translation, target);
        }

        public virtual bool MeleeAttack(Vector3 position, float elapsed, Matrix location, bool Enabled)
        {
            return false;
        }

        public virtual void Update(float elapsed, Matrix gunLocation, float direction, bool active)
        {
            // This overwrites any RotationMatrix set by GetGunPosition: a quarter-turn pitch and
            // roll, moved to (20,15,-5), then carried into the gun location's space.
            RotationMatrix = Matrix.CreateFromYawPitchRoll(0, (float)Math.PI / 2, (float)Math.PI / 2);
            RotationMatrix.Translation = new Vector3(20, 15, -5);
            RotationMatrix *= gunLocation;
        }

        public virtual void Draw(GameTime gameTime, Camera camera)
        {
        }

        public virtual void DrawView(GameTime gameTime, Camera camera, Matrix gunLocation)
        {
        }

        public virtual void DrawOverlay(GameTime gameTime, Camera camera, GameMgr gameMgr, bool firstPerson)
        {
        }

        public virtual void DrawHud(SpriteBatch spriteBatch, Vector2 hudLocation)
        {
        }

        /// <summary>
        /// Draws a skinned weapon model with the bones stored at drawIndex, reflecting the level's cube map.
        /// </summary>
        protected void DrawSkinned(Model skinnedModel, int drawIndex, Camera camera)
        {
            // Without draw info for this index nothing is drawn.
            Matrix[] bones = DrawInfo.GetDrawInfo(drawIndex);
            if (bones == null)
                return;
            // The cube map is optional; when the level has none the effect keeps its earlier
            // environment texture.
            TextureCube cubeMap = gameMgr.Level.GetCubeMap(0);
            foreach (ModelMesh mesh in skinnedModel.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {
                    if (cubeMap != null)
                        effect.Parameters["EnvmapTexture"].SetValue(cubeMap);
                    // Every effect on the model must expose Bones, View and Projection parameters.
                    effect.Parameters["Bones"].SetValue(bones);
                    effect.Parameters["View"].SetValue(camera.View);
                    effect.Parameters["Projection"].SetValue(camera.Projection);
                }
                // The primitive counter rises once per mesh, not once per model.
                GameMgr.drawPrimitivesCount++;
                mesh.Draw();
            }
        }

        /// <summary>
        /// Draws the first-person view model at the gun bone (slot 3) of the draw info at drawInfoIndex.
        /// </summary>
        protected void DrawViewModel(Model viewModel, Camera camera)
        {
            // A negative index means no draw info has been assigned yet.
            if (drawInfoIndex < 0)
                return;
            Matrix[] worlds = DrawInfo.GetDrawInfo(drawInfoIndex);
            if (worlds == null)
                return;
            // The small shift applies in model space first, then a half turn about X and a quarter
            // turn about Y orient the model to the gun bone; the array must hold at least four
            // matrices.
            Matrix viewWorld = Matrix.CreateTranslation(new Vector3(1, 2, 5)) * Matrix.CreateRotationX(MathHelper.Pi) * Matrix.CreateRotationY(-MathHelper.PiOver2) * worlds[3];
            foreach (ModelMesh mesh in viewModel.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {
                    effect.Parameters["World"].SetValue(viewWorld);
                    effect.Parameters["View"].SetValue(camera.View);
                    effect.Parameters["Projection"].SetValue(camera.Projection);
                }
                // As in DrawSkinned, each mesh adds one to the shared primitive counter.
                GameMgr.drawPrimitivesCount++;
                mesh.Draw();
            }
        }
    }
}
