/*
 * Defines the shared base for game characters, player or enemy. It holds movement, health, shield
 * and spawn state, and reads a level entity's key/value pairs into spawn settings and
 * trigger-action lists that run on death, deploy, hide and spawn. It also does horizontal
 * collide-and-slide against the level through CollisionRoutines, places a drop shadow, tracks
 * moving platforms, and draws the loaded model. ParseKeys hands gameMgr to every trigger it
 * builds, so gameMgr has to be set before keys are parsed. LoadContent must run before Draw, and
 * CheckPlatform before UpdateShadow, because the later call reads state the earlier one sets.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BSPLoader;

namespace Abducted
{
    /// <summary>
    /// Many of the virtual members below return false or do nothing in this class, so the behaviour
    /// of a concrete player or enemy comes from whatever overrides them.
    /// </summary>
    class CollisionModel : BaseEntity
    {
        /// <summary>
        /// The collision methods declare a local unitsPerMeter of 0.1 that hides this constant, so
        /// changing this value does not change their epsilon.
        /// </summary>
        private const float unitsPerMeter = 10.0f;

        /// <summary>
        /// Model-space box, either taken from the loaded model's Tag or assigned through
        /// ModelBoundingBox; the GetBoundingBox methods offset it by Position to get world space.
        /// </summary>
        private BoundingBox modelBoundingBox;

        /// <summary>
        /// MaxEffectNames comes last, so its value (6) equals the number of names before it.
        /// </summary>
        protected enum ModelEffectNames
        {
            Bones,
            View,
            Projection,
            Alpha,
            CameraPosition,
            ShadowBounds,
            MaxEffectNames
        };

        private Model model;

        protected bool useBounds, crouchFlag;
        private bool canSee = false;
        protected AbductedGame game;
        protected GameMgr gameMgr;
        protected int bossFlag = 0;
        protected int bossSpawnFlag;
        protected bool useBossFlag = false;
        protected bool useBossSpawnFlag = false;
        protected bool idleFlag;

        /// <summary>
        /// PlayerCollisionModel and Client are aliases with the same value as Player, so a
        /// comparison cannot tell them apart.
        /// </summary>
        public enum ModelType
        { 
            Player,
            Enemy,
            PlayerCollisionModel = Player, Client = Player
        }

        public ModelType modelType;

        protected bool useCustomCollisions;

        /// <summary>
        /// Filled from the two numbers of a "boundary" key, and useBounds is set true with them.
        /// </summary>
        protected float[] bounds = new float[2];
        
        protected Vector3 velocity;

        protected bool isOnGround;
        protected bool isRolling;
        protected bool isHorizontal;
        protected bool isDucking;
        protected bool checkRolling;
        protected bool shieldDeployed;

        public int killScore = 5;
        protected bool isSpawned;
        protected bool isSpawning;

        protected bool isAlive = true;
        protected int health;
        protected bool isProp;

        protected int maxHealth = 100;
        protected int maxShield = 100;
        
        protected int shield;

        protected bool isDead;

        // Spawn delay of the monster
        protected int spawnDelay;
        protected int spawnCount;

        private bool isOnLadder;
        protected int ladderCenter;
        public float direction;
        protected float facingAngle;
        protected bool isOnPlatform;

        /// <summary>
        /// Fixed capacity of three; dieActionCount is the number of valid slots, and entries past
        /// it are ignored.
        /// </summary>
        protected TriggerAction[] dieActions = new TriggerAction[3];
        protected int dieActionCount = 0;

        private List<TriggerAction> deployActions = new List<TriggerAction>();
        private List<TriggerAction> hideActions = new List<TriggerAction>();

        /// <summary>
        /// Kept so that Reset can parse the same entity keys again and rebuild the spawn settings
        /// and action lists.
        /// </summary>
        protected KeyValuePair<string, object>[] SaveKeys;
        private List<TriggerAction> spawnActions = new List<TriggerAction>();

        private float groundDepth = 30;

        public BoundingBox ModelBoundingBox
        {
            get { return modelBoundingBox; }
            set { modelBoundingBox = value; }
        }

        public bool CanSee
        {
            get { return canSee; }
            set { canSee = value; }
        }

        public int BossFlag
        {
            get { return bossFlag; }
        }

        public bool UseCustomCollisions
        {
            get
            {
                return useCustomCollisions;
            }
        }

        public virtual void SetCheckPoint()
        {

        }

        public virtual void RestoreCheckPoint()
        {
        }


        #region Collision

        public virtual bool IsIntersecting(Vector3 a, Vector3 b, ref Vector3 hit, ref Vector3 normal)
        {
            return false;
        }

        public virtual bool IsIntersecting(BoundingBox bbox)
        {
            return false;
        }

        public virtual bool IsIntersecting(Vector3 Position, BoundingBox bbox)
        {
            return false;
        }

        public virtual void CheckExplosionDamage(Vector3 Location, bool inLair)
        {
        }

        /// <summary>
        /// A 60 by 60 box that starts at Position and reaches 200 units up, independent of the
        /// model's own bounds.
        /// </summary>
        public BoundingBox GetMeleeBox()
        {
            return new BoundingBox(Position + new Vector3(-30, 0, -30), Position + new Vector3(30, 200, 30));
        }

        public BoundingBox GetBoundingBox()
        {
            return new BoundingBox(modelBoundingBox.Min + Position, modelBoundingBox.Max + Position);
        }

        /// <summary>
        /// Sweeps the model box over both positions. With a model box of (-10,0,-10)-(10,50,10),
        /// Position (5,0,0) and previousPosition (0,0,0), the result is (-10,0,-10)-(15,50,10).
        /// </summary>
        public BoundingBox GetBoundingBox(Vector3 previousPosition)
        {
            Vector3 min = Vector3.Min(Position, previousPosition);
            Vector3 max = Vector3.Max(Position, previousPosition);

            return new BoundingBox(modelBoundingBox.Min + min, modelBoundingBox.Max + max);
        }

        /// <summary>
        /// The Position parameter hides the Position property, so this overload sweeps between two
        /// caller-given points and ignores where the model currently is.
        /// </summary>
        public BoundingBox GetBoundingBox(Vector3 Position, Vector3 previousPosition)
        {
            Vector3 min = Vector3.Min(Position, previousPosition);
            Vector3 max = Vector3.Max(Position, previousPosition);

            return new BoundingBox(modelBoundingBox.Min + min, modelBoundingBox.Max + max);
        }

        public BoundingBox GetCollisionBoundingBox(Vector3 previousPosition)
        {
            Vector3 min = Vector3.Min(Position, previousPosition);
            Vector3 max = Vector3.Max(Position, previousPosition);

            return new BoundingBox(modelBoundingBox.Min + min, modelBoundingBox.Max + max);
        }

        #endregion

        #region Properties

        public Vector3 Velocity
        {
            get { return velocity; }
            set { velocity = value; }
        }

        public bool IsOnGround
        {
            get { return isOnGround; }
            set { isOnGround = value; }
        }

        public bool IsAlive
        {
            get { return isAlive; }
            set { isAlive = value; }
        }

        public bool IsHorizontal
        {
            get { return isHorizontal; }
        }

        public bool IsDucking
        {
            get { return isDucking; }
            set { isDucking = value; }
        }

        public bool ShieldDeployed
        {
            get { return shieldDeployed; }
        }

        public bool IsSpawned
        {
            get { return isSpawned; }
            set{isSpawned = value;}
        }

        public bool IsSpawning
        {
            get { return isSpawning; }
            set { isSpawning = value; }
        }

        public int Health
        {
            get { return health; }
            set { health = value; }
        }

        public bool IsProp
        {
            get { return isProp; }
            set { isProp = value; }
        }

        public int MaxHealth
        {
            get { return maxHealth; }
            set { maxHealth = value; }
        }

        public int Shield
        {
            get { return shield; }
            set{shield = value;}
        }

        public int MaxShield
        {
            get { return maxShield; }
            set { maxShield = value; }
        }


        public bool IsDead
        {
            get { return isDead; }
            set{isDead = value;}
        }

        public int SpawnDelay
        {
            get { return spawnDelay; }
            set{spawnDelay = value;}
        }

        public bool IsOnLadder
        {
            get { return isOnLadder; }
        }

        public float Direction
        {
            get { return direction; }
            set{direction = value;}
        }

        public float FacingAngle
        {
            get { return facingAngle; }
        }

        public bool IsOnPlatform
        {
            get { return isOnPlatform; }
        }

        public Vector3 PreviousPosition
        {
            get { return previousPosition; }
            set { previousPosition = value; }
        }

        private GameLevel gameLevel
        {
            get { return gameMgr.Level; }
        }

        ContentManager content;
        GraphicsDevice graphics;


        public ContentManager Content
        {
            get { return content; }
            set { content = value; }
        }

        #endregion

        #region Initialization

        public CollisionModel(GraphicsDevice graphics)
        {
            this.graphics = graphics;
        }

        private Rectangle ShadowRect;

        /// <summary>
        /// Keys are compared after ToLower, so they are case-insensitive. Every value is cast to
        /// string, so a non-string value throws InvalidCastException.
        /// </summary>
        public void ParseKeys(KeyValuePair<string, object>[] Keys)
        {
            // Defaults before the loop: the model counts as spawned with no delay unless a "spawn"
            // or "spawndelay" key changes that. These lines also override whatever Reset set just
            // before calling here.
            isSpawned = true;
            spawnDelay = 0;

            this.name = null;

            SaveKeys = Keys;

            foreach (KeyValuePair<string, object> kv in Keys)
            {
                string str = (string)kv.Value;

                if (kv.Key.ToLower() == "name")
                    this.name = str;

                else if (kv.Key.ToLower() == "spawn")
                {
                    // Any spawn value other than "oninit" leaves the model unspawned, so it has to
                    // be spawned later.
                    if (str != "oninit")
                    {
                        isSpawned = false;
                    }
                }

                else if (kv.Key.ToLower() == "spawndelay")
                {
                    spawnDelay = BSPConvert.ToInt32( str);
                }

                else if (kv.Key.ToLower() == "spawncount")
                {
                    spawnCount = BSPConvert.ToInt32(str);
                }

                else if (kv.Key.ToLower() == "boundary")
                {
                    // The value is split at its first space: "100 200" gives index 3, a = "100"
                    // and b = "200". A value without a space gives index -1, and Substring then
                    // throws.
                    int index = str.IndexOf(" ");
                    String a = str.Substring(0, index);
                    String b = str.Substring(index + 1, str.Length - index - 1);

                    bounds[0] = BSPConvert.ToInt32(a);
                    bounds[1] = BSPConvert.ToInt32(b);

                    useBounds = true;
                }

                else if (kv.Key.ToLower() == "isdead")
                {
                    // Marks an entity placed already dead, as a prop that is not alive.
                    isAlive = false;
                    isProp = true;
                }

                else if (kv.Key.ToLower() == "direction")
                {
                    direction = BSPConvert.ToSingle(str);
                }


                else if (kv.Key.ToLower() == "bossflag")
                {
                    bossFlag = BSPConvert.ToInt32(str);
                    useBossFlag = true;
                }
                else if (kv.Key.ToLower() == "bossflagspawn")
                {
                    // Same split as "boundary": the first number becomes bossSpawnFlag and the
                    // second overwrites bossFlag.
                    int index = str.IndexOf(" ");
                    String a = str.Substring(0, index);
                    String b = str.Substring(index + 1, str.Length - index - 1);
                    bossSpawnFlag = BSPConvert.ToInt32(a);
                    bossFlag = BSPConvert.ToInt32(b);
                    useBossSpawnFlag = true;
                }

                else if (kv.Key.ToLower() == "ondie")
                {
                    TriggerAction trigger;
                    
                    trigger = new TriggerAction();

                    // All four trigger kinds are parsed with the same mode, flag op and flag
                    // value; only the command name and list differ.
                    trigger.ParseCommand("ondie", str,
                            gameMgr, TriggerAction.TriggerMode.Pickup,
                            TriggerAction.FlagOp.FlagIgnore, 0);

                    // There are only three slots, so a fourth "ondie" key since the count was last
                    // reset throws IndexOutOfRangeException.
                    dieActions[dieActionCount++] = trigger;
                }

                else if (kv.Key.ToLower() == "ondeploy")
                {
                    TriggerAction trigger;

                    trigger = new TriggerAction();

                    trigger.ParseCommand("ondeploy", str,
                            gameMgr, TriggerAction.TriggerMode.Pickup,
                            TriggerAction.FlagOp.FlagIgnore, 0);

                    deployActions.Add(trigger);
                }

                else if (kv.Key.ToLower() == "onhide")
                {
                    TriggerAction trigger;

                    trigger = new TriggerAction();

                    trigger.ParseCommand("onhide", str,
                            gameMgr, TriggerAction.TriggerMode.Pickup,
                            TriggerAction.FlagOp.FlagIgnore, 0);

                    hideActions.Add(trigger);
                }

                else if (kv.Key.ToLower() == "idle")
                {
                    idleFlag = true;
                }

                else if (kv.Key.ToLower() == "onspawn")
                {
                    TriggerAction trigger;

                    trigger = new TriggerAction();

                    trigger.ParseCommand("onspawn", str,
                            gameMgr, TriggerAction.TriggerMode.Pickup,
                            TriggerAction.FlagOp.FlagIgnore, 0);

                    spawnActions.Add(trigger);
                }
            }
        }

        /// <summary>
        /// Loads a particular model from the given contentManager and sets
        /// its lighting parameters.
        /// </summary>
        public virtual void LoadContent(ContentManager content, string modelName)
        {
            // The model starts 150 units along negative Z facing direction 0, the same state Reset
            // restores.
            position = Vector3.Zero;

            position.Z -= 150.0f;

            direction = 0;
            Vector4 lightColor = new Vector4(0.5f, 0.5f, 0.5f, 1);
            Vector4 ambientLightColor = new Vector4(0.4f, 0.4f, 0.4f, 1);
            float shininess = 0.3f;
            float specularPower = 4;

            model = content.Load<Model>(modelName);

            // The content pipeline is expected to put a BoundingBox in Tag. Any other non-null Tag
            // type makes the cast throw, and a null Tag keeps the previous box.
            if (model.Tag != null)
            {
                modelBoundingBox = (BoundingBox)model.Tag;
            }

            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {
                    // Every effect on every mesh must expose these named parameters, because
                    // values are set on the result of the name lookup with no check.
                    effect.Parameters["LightColor1"].SetValue(lightColor);
                    effect.Parameters["LightColor2"].SetValue(Vector4.Zero);
                    effect.Parameters["AmbientLightColor"].SetValue(ambientLightColor);
                    effect.Parameters["Shininess"].SetValue(shininess);
                    effect.Parameters["SpecularPower"].SetValue(specularPower);
                }
            }
        }

        public virtual void Clear()
        {
        }

        public virtual void Reset()
        {
            // Health and shield are not touched here; only their maximums are set back to 100.
            position = Vector3.Zero;

            position.Z -= 150.0f;

            direction = 0;

            isSpawned = false;
            isAlive = true;
            maxHealth = 100;
            maxShield = 100;

            this.spawnDelay = 0;
            this.isDead = false;

            // The action lists are emptied and dieActionCount is zeroed first; otherwise parsing
            // again would append duplicates and could overflow the three-slot dieActions array.
            if (SaveKeys != null)
            {
                dieActionCount = 0;
                deployActions.Clear();
                hideActions.Clear();
                spawnActions.Clear();
                ParseKeys(SaveKeys);
            }

        }

        public virtual void Deploy()
        {
            foreach (TriggerAction t in deployActions)
            {
                t.RunAction(Position, gameMgr);
            }
        }

        public virtual void Hide()
        {
            foreach (TriggerAction t in hideActions)
            {
                t.RunAction(Position, gameMgr);
            }
        }

        public virtual void Spawn(int i)
        {
            foreach (TriggerAction t in spawnActions)
            {
                t.RunAction(Position, gameMgr);
            }
        }

        public virtual void Deactivate()
        {
        }

        #endregion

        #region Update and Draw

        /// <summary>
        /// Adds or subtracts 2π until the angle lies in [-π, π]: 3π/2 becomes -π/2. The loop runs
        /// once per full turn, so very large inputs take many passes.
        /// </summary>
        public static float WrapAngle(float radians)
        {
            while (radians < -MathHelper.Pi)
            {
                radians += MathHelper.TwoPi;
            }
            while (radians > MathHelper.Pi)
            {
                radians -= MathHelper.TwoPi;
            }
            return radians;
        }

        /// <summary>
        /// Returns a turned angle so that position is facing closer toward faceThis.
        /// </summary>
        protected static float TurnToFace(Vector2 position, Vector2 faceThis, float currentAngle, float turnSpeed)
        {
            // consider this triangle:  we need to rotate currentAngle to targetAngle.
            // the three points are at the origin (our position), at Y (above us), and at B (wherever the target is).
            float x = faceThis.X - position.X;
            float y = faceThis.Y - position.Y;
            float targetAngle = (float)Math.Atan2(y, x);

            // amount to turn is targetAngle-currentAngle, but WrapAngle
            float angleToTurn = WrapAngle(targetAngle - currentAngle);

            // clamp that between -turnSpeed and turnSpeed.
            angleToTurn = MathHelper.Clamp(angleToTurn, -turnSpeed, turnSpeed);

            // With currentAngle 0, position (0,0), faceThis (0,1) and turnSpeed 0.1, targetAngle
            // is π/2 and the clamp limits the turn, so this returns 0.1. Wrapping the difference
            // first makes the turn go the short way round.
            return WrapAngle(currentAngle + angleToTurn);
        }

        protected float GetSignedAngleBetween3DVectors(Vector3 FromVector, Vector3 DestVector)
        {
            // Compute and return the angle from one vector to another.
            Vector3 toVector = DestVector - FromVector;

            // Heading about the up axis only: Atan2(X, Z) is 0 along +Z and ignores Y, so a target
            // at offset (1,0,1) gives π/4.
            float rotationValue = (float)(Math.Atan2(toVector.X, toVector.Z));
            return rotationValue;
        }

        protected float GetSignedAngleBetween2DVectors(Vector3 FromVector, Vector3 DestVector)
        {
            // Compute and return the angle from one vector to another.
            Vector3 toVector = DestVector - FromVector;

            float rotationValue;
            // Offsets shorter than 0.5 count as no direction and return 0. Otherwise X is taken as
            // its absolute value, so the result is an elevation in [-π/2, π/2] that is the same
            // for targets to the left or right. For example, (-3,4,0) gives atan2(4,3) ≈ 0.93. Z
            // still counts toward the length test.
            if (toVector.Length() < 0.5f)
                rotationValue = 0;
            else
                rotationValue = (float)(Math.Atan2(toVector.Y, Math.Abs(toVector.X)));
            return rotationValue;
        }


        protected float GetSignedAngleBetween2DVectors(Vector2 FromVector, Vector2 DestVector)
        {
            // Compute and return the angle from one vector to another.
            Vector2 toVector = DestVector - FromVector;

            float rotationValue;
            // Full signed angle in (-π, π] from +X, with the same 0.5 dead zone as the Vector3
            // overload.
            if (toVector.Length() < 0.5f)
                rotationValue = 0;
            else
                rotationValue = (float)(Math.Atan2(toVector.Y, toVector.X));
            return rotationValue;
        }

        protected int ScaleDamage(GameMgr gameMgr, int damage)
        {
            float arenaScale = 1.0f;

            // Arena mode takes precedence over a boss fight; only when arena mode is off does a
            // boss fight double the scale.
            if (GameSettings.ArenaMode)
            {
                arenaScale = GameSettings.ArenaDamage;
            }

            else if (gameMgr.EnemyManager.BossFight)
            {
                arenaScale = 2.0f;
            }
            else
            {
                arenaScale = 1.0f;
            }

            // Math.Round rounds halves to the even number, so damage 1 on Easy with scale 1 gives
            // 2.5, which rounds to 2; damage 10 on Normal in a boss fight gives 10 × 1.2 × 2 = 24.
            // Any difficulty not named here uses 0.6.
            switch (GameSettings.DifficultySelect)
            {

                case GameSettings.Difficulty.Easy:
                    return (int)Math.Round((double)(damage * 2.5f * arenaScale));

                case GameSettings.Difficulty.Normal:
                    return (int)Math.Round((double)(damage * 1.2f * arenaScale));

                case GameSettings.Difficulty.Hard:
                    return (int)Math.Round((double)(damage * 0.8f * arenaScale));

                default:
                    return (int)Math.Round((double)(damage * 0.6f * arenaScale));
            }
        }

        protected float GetArmAngle(Vector3 armLocation, Vector3 target, bool playerLos)
        {
            float armAngle = 0;

            // Without line of sight the arm angle is 0; with it, it is the heading from the arm to
            // the target.
            if (playerLos)
            {
                armAngle = (float)GetSignedAngleBetween3DVectors
                    (armLocation, target);
            }

            return armAngle;
        }

        public virtual void PauseGame()
        {

        }

        public virtual void ResumeGame()
        {

        }


        protected float? shadowIntersect = null;
        protected Vector4 shadowBounds;

        protected Plane shadowPlane;

        protected void UpdateShadow(GameLevel level)
        {
            // Starts each update with no shadow. shadowIntersect stays null unless a platform is
            // under the model or the downward ray hits the level.
            shadowIntersect = null;
            shadowPlane = new Plane(new Vector3(0, 1, 0), 1.0f);

            if ((this.isOnPlatform) && (this.platform != null))
            {
                Vector3 platformPosition = platform.Position +
                    new Vector3(0, platform.Height, 0);

                Vector3 hitPoint = new Vector3();

                // For the plane to hold a point, normal·p + D must be 0, so this plane lies at y =
                // platform.Position.Y + Height + 5, five units above the platform's top.
                shadowPlane = new Plane(new Vector3(0, 1, 0), -platform.Position.Y - platform.Height - 5.0f);

                // On a platform, this branch returns early, so shadowBounds keeps whatever the
                // last ground hit gave it.
                shadowIntersect = this.Position.Y - platform.Position.Y;
                return;
            }

            else
            {
                // The ray starts 10 units above Position so that ground level with the feet is
                // still hit.
                Ray ray = new Ray(this.Position +
                    new Vector3(0, 10.0f, 0), new Vector3(0, -1, 0));

                Vector3 point;
                Level.CollisionPlane collisionPlane;
                Level.CollisionModel collisionModel;

                if (CollisionRoutines.GetIntersect
                    (ray, level, out point,
                    out collisionPlane, out collisionModel)
                    != CollisionRoutines.IntersectType.Nothing)
                {
                    // D is negated when copied, which matches the sign used for the platform plane
                    // above.
                    Plane plane = new Plane(collisionPlane.plane.Normal, -collisionPlane.plane.D);

                    // The shadow rectangle covers the hit collision model's X/Z extent. The int
                    // casts truncate each bound.
                    ShadowRect.X = (int)(collisionModel.bounds.Min.X);
                    ShadowRect.Y = (int)(collisionModel.bounds.Min.Z);

                    ShadowRect.Width = (int)collisionModel.bounds.Max.X - (int)collisionModel.bounds.Min.X;
                    ShadowRect.Height = (int)collisionModel.bounds.Max.Z - (int)collisionModel.bounds.Min.Z;

                    shadowPlane = plane;
                }

                else
                    return;

                // Height of the model above the ground point, kept for the shadow drawing.
                shadowIntersect = Position.Y - point.Y;
            }

            // Packed as (minX, minZ, maxX, maxZ) from the rectangle.
            shadowBounds = new Vector4(ShadowRect.X, ShadowRect.Y,
                ShadowRect.X + ShadowRect.Width,
                ShadowRect.Y + ShadowRect.Height);
        }

        protected Platform platform;

        protected Vector3 CheckPlatform(bool enemy, float elapsed)
        {
            // The current world box decides the platform. The platform field and isOnPlatform set
            // here are what UpdateShadow reads afterwards.
            platform = gameMgr.CheckPlatform(enemy, GetBoundingBox());

            if (platform != null)
            {
                isOnPlatform = true;
                // Returns how far the platform moves in this frame, so the caller can carry the
                // model along; off a platform it returns zero.
                return platform.Velocity * elapsed;
            }

            isOnPlatform = false;
            return Vector3.Zero;
        }

        public virtual void LoadContent(ContentManager content, string modelName, Vector3 position)
        {
            LoadContent(content, modelName);
        }

        public virtual bool CheckHeadShot(Ray ray)
        {
            return false;
        }

        public virtual void weaponsFire(Vector3 velocity, int damage, bool headShot, Vector3 location, WeaponBase.AttackType attackType, Vector3 attackerPosition)
        {
            // No damage is applied here. Die actions run only if health is already below 0, so
            // exactly 0 does not trigger them, and each further call while below 0 runs them
            // again.
            if (health < 0)
            {
                // Trigger all ondie action triggers
                for (int i = 0; i < this.dieActionCount; i++)
                {
                    // Die actions here fire 15 units above Position, while the fire, explosion and
                    // RunDieActions paths use 80.
                    this.dieActions[i].RunAction(this.Position + new Vector3(0, 15, 0), gameMgr);
                }
            }
        }

        public virtual void Heal(int health, Vector3 location)
        {
        }


        public virtual void fireDamage(Vector3 velocity, int damage, Vector3 location)
        {
            if (health < 0)
            {
                // Trigger all ondie action triggers
                for (int i = 0; i < this.dieActionCount; i++)
                {
                    this.dieActions[i].RunAction(this.Position + new Vector3(0, 80, 0), gameMgr);
                }
            }
        }

        public virtual void ExplosionDamage(Vector3 velocity, int damage, Vector3 location)
        {
            if (health < 0)
            {
                // Trigger all ondie action triggers
                for (int i = 0; i < this.dieActionCount; i++)
                {
                    this.dieActions[i].RunAction(this.Position + new Vector3(0, 80, 0), gameMgr);
                }
            }
        }

        public virtual void AddScore(int value, WeaponBase.WeaponType type, int enemyType, bool headShot)
        {
        }

        public void AddDieAction(TriggerAction action)
        {
            // The count is reset before storing, so each call replaces every previous die action,
            // including those from "ondie" keys; it never appends.
            this.dieActionCount = 0;  // Clear out the defaults

            this.dieActions[this.dieActionCount++] = action;
        }

        public void ClearDieActions()
        {
            this.dieActionCount = 0;
        }

        public void RunDieActions()
        {
            // Runs only the first dieActionCount entries, which may be none.
            for (int i = 0; i < this.dieActionCount; i++)
            { 
                this.dieActions[i].RunAction(this.Position + new Vector3(0, 80, 0), gameMgr);
            }
        }

        public float? GetGroundAngle()
        {
            return null;
        }

        public float GroundDepth
        {
            get { return groundDepth; }
            set { groundDepth = value; }
        }

        GeometricIntersection.Capsule capsule = new GeometricIntersection.Capsule();
        CollisionRoutines.CollisionPacket cp = new CollisionRoutines.CollisionPacket();

        protected void HandleCollisions
            (BoundingBox previousBounds, Vector3 previousPosition, bool enemy)
        {
           
        }

        /// <summary>
        /// Only horizontal movement is collided. The requested Y is saved in yVal, removed from
        /// delta, and restored on the result, so vertical motion and ground contact must be handled
        /// elsewhere.
        /// </summary>
        public Vector3 CollideAndSlide(GameLevel level, bool enemy,			// level is data that contains all collision information (triangle soup + more)
			 Vector3 previousPosition, 	    // center of ellipsoid (where we start)
			 Vector3 position)					// where we want to be (not where the actual collision is)
		{
            Vector3 delta = position - previousPosition;

            Vector3 FootToCenter = Vector3.Up * 20.0f;

            float UpDelta = Vector3.Dot(delta, Vector3.Up);

            float yVal = position.Y;

            // Prev (0,0,0) to target (30,5,0): delta becomes (30,0,0) and position.Y is set to 0,
            // so the sweep stays flat.
            delta.Y = 0;
            position.Y = previousPosition.Y;

            Vector3 UnitVelocity;

            if (delta == Vector3.Zero)
                UnitVelocity = Vector3.Down;
            else
                UnitVelocity = Vector3.Normalize(delta);

            // Collision runs in a space scaled down by 20 (the capsule radius), with the center 20
            // units above the feet. The example above gives pos (0,1,0) and vel (1.5,0,0).
            Vector3 pos = (previousPosition + FootToCenter) / 20.0f;
			Vector3 vel = delta / 20.0f;

            // The counter is static and shared by all instances, so it must be zeroed before each
            // top-level sweep or the depth from an earlier sweep would cut this one short.
            collisionRecursionDepth = 0;

            Ray spine = new Ray(previousPosition + FootToCenter, delta);

            capsule.Spine = spine;
            capsule.Radius = 20;

            Vector3 center = (previousPosition + position) / 2.0f + FootToCenter;

            // The broad-phase sphere covers the whole sweep: for the example, center (15,20,0) and
            // radius 20 + 30 + 5 = 55.
            float radius = 20 + Vector3.Distance(previousPosition, position) + 5;

            BoundingSphere bounds = new BoundingSphere(center, radius);

            Vector3 final = CollideWithWorld(enemy, gameMgr, level, capsule, bounds, pos, vel);

            // Scaling back by 20 gives the capsule center. The offset from feet to center is
            // purely vertical, and Y is replaced with the requested value, so X and Z come out as
            // foot positions.
            Vector3 output = final * 20;

            output.Y = yVal;

            return output;
        }

        private bool CheckWorld(bool enemy, GameMgr gameMgr, GameLevel level, GeometricIntersection.Capsule capsule, BoundingSphere bounds,
            Vector3 position,		// very start: should be (pos.xyz, 0). it remains this way until we collide with something.
            Vector3 velocity)       // typically called with the original velocity. It is changed when we collide with something.  
        {

            // Runs the same test as CollideWithWorld, but once and without sliding. It fills the
            // shared cp packet and reports only whether anything was hit.
            float unitsPerMeter = 0.1f;
            
            cp.velocity = velocity;
            cp.normalizedVelocity = velocity;
            cp.normalizedVelocity.Normalize();
            cp.basePoint = position;
            cp.foundCollision = false;

            // Reads velocity and basePoint from cp and writes the result back into it:
            // foundCollision, nearestDistance, intersectionPoint and intersectPlane.
            CollisionRoutines.checkCollision(enemy, gameMgr, level, capsule, bounds, cp);

            return cp.foundCollision;
        }

        // The recursive call (that is called at least once per update, more if we are sliding along planes).
        Vector3 CollideWithWorld(bool enemy, GameMgr gameMgr, GameLevel level, GeometricIntersection.Capsule capsule, BoundingSphere bounds,
            Vector3 position,		// very start: should be (pos.xyz, 0). it remains this way until we collide with something.
            Vector3 velocity)       // typically called with the original velocity. It is changed when we collide with something.
		{
            float unitsPerMeter = 0.1f;
// IF WE HAVE HAD TOO MANY CALLS TO COLLIDEWITHWORLD, STOP MOVING THIS OBJECT
			float epsilon = 0.005f * unitsPerMeter;
			// Calls at depths 0 to 5 may slide; depth 6 returns the current point without moving,
			// which caps the work at six slide steps per sweep. The epsilon is 0.005 × 0.1 =
			// 0.0005 in scaled units.
			if (collisionRecursionDepth > 5) 
			{
				// Adding velocity ignores collision checks
				return position;
			}

            cp.velocity = velocity;
			cp.normalizedVelocity = velocity;
            cp.normalizedVelocity.Normalize();
			cp.basePoint = position;
			cp.foundCollision = false;
			
            CollisionRoutines.checkCollision(enemy, gameMgr, level, capsule, bounds, cp);

            Vector3 intersectPoint = cp.intersectionPoint;
			float distToCollide = cp.nearestDistance;

			Vector3 normalizedVelocity = cp.normalizedVelocity;

			// With no hit, the full remaining velocity is applied.
			if (!cp.foundCollision)
				return position + velocity;

//////////NO COLLISION WAS FOUND, SO WE CAN JUST MOVE TO WHERE WE NEED TO BE.
			
			int collisionDepth = collisionRecursionDepth;
			Vector3 newPosition = position + velocity;

			// First we move to just slightly off the plane we collided with
			Vector3 newBasePoint = position;
			Vector3 plusU;
			
			// Far enough from the hit: move along the velocity to epsilon short of the contact,
			// and pull the stored contact back by epsilon along the same direction so the gap is
			// kept.
			if (cp.nearestDistance >= epsilon)
			{
				Vector3 V = Vector3.Normalize(velocity);
				V *= (distToCollide - epsilon);
				
                newBasePoint = cp.basePoint + V;
				
                V.Normalize();
				
                // move the intersection point back slightly, so it is at the same distance, just slightly away from the collision plane we hit
                cp.intersectionPoint -= epsilon * V;
			}
			else   // Since we are only slightly overlapping with a collided with, we have to move around the epsilon to avoid getting the same collision again. 
			{
				// Already within epsilon of the contact: push away from the contact point by 2
				// epsilon so the next test does not report the same hit again.
				float curDist = Vector3.Distance(newBasePoint, cp.intersectionPoint);
		        Vector3 toPushVect = cp.basePoint - cp.intersectionPoint;
				toPushVect.Normalize();
				
                plusU = toPushVect * epsilon * 2.0f;
				
                newBasePoint += plusU;
			}

            // Plane that fits ON the triangle.
  			Vector3 slidePlaneOrigin = cp.intersectionPoint;
			// The sliding plane passes through the contact, with its normal pointing from the
			// contact to the adjusted base point. The target is projected onto this plane and
			// nudged 0.01 along the normal.
			Vector3 slidePlaneNormal = newBasePoint - cp.intersectionPoint;
            Plane planeOnTriangle = new Plane(slidePlaneNormal, -Vector3.Dot(slidePlaneNormal, slidePlaneOrigin));
		
            // vector from the collision plane to our current position
            float dist = CollisionRoutines.SignedDistanceTo(cp.intersectPlane, newBasePoint);
			
            // project our destination onto the plane that fits ON the triangle... deltaPos will be the direction of travel along the plane
            Vector3 destination = (newPosition - CollisionRoutines.SignedDistanceTo(planeOnTriangle, newPosition) * slidePlaneNormal) + (slidePlaneNormal * 0.01f);

            // The slide vector runs from the contact to the projected target. If it is shorter
            // than epsilon, the move ends at the adjusted base point.
            Vector3 deltaPos = destination - cp.intersectionPoint; 
			
            // if this section isn't here, friction seems to occur.
            if (deltaPos.Length() < epsilon)
            {
				return newBasePoint;  //classic sliding on a plane
			}// else, the vector along the plane is long enough to continue sliding along it. Recursively call with the new destination vector, deltaPos
            newPosition = newBasePoint + deltaPos;
 
            dist = CollisionRoutines.SignedDistanceTo(cp.intersectPlane, newBasePoint);
            float remainder = CollisionRoutines.SignedDistanceTo(cp.intersectPlane, newPosition);

			// this should stop back and forth vibration that occurs during sliding (don't increment or decrementrecursiondepth)
			if (Math.Abs(remainder) < 1)
			{
				float degree = Math.Abs(dist);
				
                if (degree < 1 && degree > 0.2f)
                    newPosition = newPosition - (cp.intersectPlane.Normal * epsilon * 0.5f);
			}
			
			// The depth is raised before recursing, so each slide uses up one of the allowed
			// levels of the shared counter.
			collisionRecursionDepth++;

        
            // There may be more collisions that we need to solve, so we recursively call this again
			Vector3 retVal = CollideWithWorld(enemy, gameMgr, level, capsule, bounds, newBasePoint, deltaPos);

			// cp is one packet shared by every level of the recursion, so after the inner call
			// returns it holds the inner level's results. Anything this level needs from cp has to
			// be read before recursing.
			remainder = CollisionRoutines.SignedDistanceTo(cp.intersectPlane, newPosition);
			float final = Math.Abs(remainder);
			
			return retVal;
		}

      

        public virtual bool KnockDown(int direction, float jumpHeight, int damage)
        {
            return false;
        }


        /// <summary>
        /// Allows the game component to update itself.
        /// </summary>
        public virtual void Update(GameLevel level, Camera camera, TimeSpan ElapsedGameTime)
        {
            // Takes the current world box and passes it to HandleCollisions together with
            // PreviousPosition. Both Update overloads do exactly this.
            BoundingBox previousBounds = GetBoundingBox();

            HandleCollisions(previousBounds, this.PreviousPosition, false);
        }

        public virtual void Update(GameLevel level, TimeSpan ElapsedGameTime, bool UpdateAnimation)
        {
            BoundingBox previousBounds = GetBoundingBox();

            HandleCollisions(previousBounds, this.PreviousPosition, false);
        }

        public virtual void Draw(Camera camera, GameTime gameTime)
        {
                // A single light is placed 1000 units straight above the model. The second light
                // position is zeroed, matching the zero colour set in LoadContent.
                Vector3 LightSource = position + new Vector3(0, 1000, 0);

            Matrix[] boneTransforms = new Matrix[model.Bones.Count];
            
            Matrix world = new Matrix();
            // The world matrix is a quarter turn about the up axis plus translation to position;
            // direction and facingAngle do not affect it. Each effect must expose World, View,
            // Projection, LightPosition1 and LightPosition2.
            Matrix rotationMatrix = Matrix.CreateFromAxisAngle(Vector3.Up, (float)(Math.PI / 2.0f));
            world = rotationMatrix;
            world.Translation = position;

            model.CopyAbsoluteBoneTransformsTo(boneTransforms);

            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {
                    effect.Parameters["World"].SetValue(world);
                    effect.Parameters["View"].SetValue(camera.View);
                    effect.Parameters["Projection"].SetValue(camera.Projection);

                    effect.Parameters["LightPosition1"].SetValue(LightSource);
                    effect.Parameters["LightPosition2"].SetValue(Vector3.Zero);
                }
                // Each mesh is drawn after all of its effects have their parameters, so every part
                // of a mesh uses the same matrices.
                mesh.Draw();
            }
        }

        public virtual void DrawShadow(Camera camera)
        {
        }

        public virtual void DrawShadow(Camera camera, GameTime gameTime)
        {
        }

        public virtual void DrawSprites(Camera camera, GameTime gameTime, SpriteBatch spriteBatch)
        {
        }

        public virtual void DrawTransparent(Camera camera, GameTime gameTime)
        {
        }

        #endregion

        private Vector3 previousPosition;
        int wasOnGround = 0;

        /// <summary>
        /// Static, so one counter is shared by all instances, and only one CollideAndSlide sweep
        /// can be in progress at a time.
        /// </summary>
        public static int collisionRecursionDepth = 0;

    }
}
