/*
 * Runs one enemy: it ties a skinned, pose-blended model to a behavior-tree AI, a set of ranged and
 * melee attacks, damage and loot-drop handling, and checkpoint save and restore. LoadContent
 * creates the animation players and attack objects, SetModel binds a ZombieModel, and Spawn or
 * RestoreCheckPoint calls Initialize, which seeds the shared per-enemy record in gameMgr's zombie
 * tables. Each frame Update reads that record from zombieInfo, runs the behavior task (or a fixed
 * state switch when AI is disabled) and writes the result to zombieInfo2. It then blends poses,
 * plays footsteps and loop sounds, and refreshes shadow and draw data for Draw, DrawShadow and
 * DrawTransparent. Every hit goes through weaponsFire, fireDamage or ExplosionDamage into
 * WeaponsDamage, which handles knockback, death, squad and spawner release, and drops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BehaviorTrees;
using BSPLoader;
using SkinnedModel;
using GeometricIntersection;

namespace Abducted
{
    /// <summary>
    /// A uniquely animated enemy for the player to fight.
    /// </summary>
    class EnemyZombie : CollisionModel
    {
        /// <summary>
        /// Snapshot of the fields needed to rebuild this enemy at a checkpoint. It holds live
        /// references (spawner, path nodes, squad, hint group). GetCheckPoint turns those into
        /// names for a serializable record, and the three-argument RestoreState turns the names
        /// back into objects through gameMgr's lookup tables.
        /// </summary>
        public struct SaveState
        {
            Vector3 position;
            Vector3 startPosition;
            float direction;
            int EnemyModelType;
            bool playerSeen;
            bool WaitForLOS;
            SpawnEntity spawner;
            int health;
            bool isAlive;
            float speed;
            PathNode initialPathNode, currentPathNode;
            HintNodeGroup hintGroup;
            EnemySquad Squad;
            int grenadeCount;

            public SaveState(EnemyZombie zombie)
            {
                // Copies the enemy's current values. Public and private fields are both reachable
                // here because the struct is nested inside EnemyZombie.
                position = zombie.position;
                startPosition = zombie.startPosition;
                direction = zombie.direction;
                EnemyModelType = zombie.EnemyModelType;
                playerSeen = zombie.playerSeen;
                spawner = zombie.spawner;
                health = zombie.health;
                isAlive = zombie.isAlive;
                speed = zombie.speed;
                initialPathNode = zombie.initialPathNode;
                currentPathNode = zombie.currentPathNode;
                Squad = zombie.Squad;
                WaitForLOS = zombie.WaitForLOS;
                hintGroup = zombie.hintGroup;
                grenadeCount = zombie.GrenadeCount;
                // An enemy that is alive but has no spawner is stored as dead. RestoreCheckPoint
                // only reinitializes enemies whose restored isAlive is true, so such an enemy
                // stays down after a restore.
                if (isAlive && spawner == null)
                    isAlive = false;
            }

            public EnemyCheckPointData GetCheckPoint(EnemyZombie zombie)
            {
                // Builds the serializable form: each object reference is replaced by its Name
                // string, or by null when there is none, so the record can be resolved again by
                // name in RestoreState.
                EnemyCheckPointData enemyCPState = new EnemyCheckPointData();
                enemyCPState.position = position;
                enemyCPState.startPosition = startPosition;
                enemyCPState.direction = direction;
                enemyCPState.EnemyModelType = EnemyModelType;
                enemyCPState.playerSeen = playerSeen;
                // With no spawner the spawner name is not assigned and keeps the record's default.
                if (spawner != null)
                    enemyCPState.spawner = spawner.Name;
                enemyCPState.health = health;
                enemyCPState.isAlive = isAlive;
                enemyCPState.speed = speed;
                if (initialPathNode != null)
                    enemyCPState.initialPathNode = initialPathNode.Name;
                else
                    enemyCPState.initialPathNode = null;
                if (currentPathNode != null)
                    enemyCPState.currentPathNode = currentPathNode.Name;
                else
                    enemyCPState.currentPathNode = null;
                if (Squad != null)
                    enemyCPState.Squad = Squad.Name;
                else
                    enemyCPState.Squad = null;
                enemyCPState.WaitForLOS = WaitForLOS;
                if (hintGroup != null)
                    enemyCPState.hintGroup = hintGroup.Name;
                else
                    enemyCPState.hintGroup = null;
                enemyCPState.grenadeCount = grenadeCount;
                // Applies the same no-spawner rule to the output record as the constructor does to
                // the snapshot.
                if (isAlive && spawner == null)
                    enemyCPState.isAlive = false;

                return enemyCPState;
            }
            
            public void RestoreState(EnemyZombie zombie)
            {
                // Writes the in-memory snapshot back onto the enemy, references included, with no
                // name lookups.
                zombie.position = position;
                zombie.startPosition = startPosition;
                zombie.direction = direction;
                zombie.EnemyModelType = EnemyModelType;
                zombie.playerSeen = playerSeen;
                zombie.spawner = spawner;
                zombie.health = health;
                zombie.isAlive = isAlive;
                zombie.speed = speed;
                zombie.initialPathNode = initialPathNode;
                zombie.currentPathNode = currentPathNode;
                zombie.Squad = Squad;
                zombie.WaitForLOS = WaitForLOS;
                zombie.hintGroup = hintGroup;
                zombie.GrenadeCount = grenadeCount;
                // HasGrenades is derived from the count rather than stored: a count of 2 restores
                // true, and 0 restores false.
                if (grenadeCount > 0)
                    zombie.HasGrenades = true;
                else
                    zombie.HasGrenades = false;
            }

            public void RestoreState(EnemyZombie zombie, EnemyCheckPointData enemyCPState, GameMgr gameMgr)
            {
                // Each chained assignment fills both the enemy and this snapshot, so a later
                // RestoreState(zombie) without a record reproduces the same values.
                zombie.position = position = enemyCPState.position;
                zombie.startPosition = startPosition = enemyCPState.startPosition;
                zombie.direction = direction = enemyCPState.direction;
                zombie.EnemyModelType = EnemyModelType = enemyCPState.EnemyModelType;
                zombie.playerSeen = playerSeen = enemyCPState.playerSeen;
                // Names are resolved through gameMgr.AllSpawners, pathNodes, Squads and
                // hintGroups. A non-null name must be present in the matching table for the lookup
                // to return an object.
                if (enemyCPState.spawner != null)
                    zombie.spawner = spawner = gameMgr.AllSpawners[enemyCPState.spawner];
                else
                    zombie.spawner = spawner = null;
                zombie.health = health = enemyCPState.health;
                zombie.isAlive = isAlive = enemyCPState.isAlive;
                zombie.speed = speed = enemyCPState.speed;
                if (enemyCPState.initialPathNode != null)
                    zombie.initialPathNode = initialPathNode = gameMgr.pathNodes[enemyCPState.initialPathNode];
                else
                    zombie.initialPathNode = initialPathNode = null;
                if (enemyCPState.currentPathNode != null)
                    zombie.currentPathNode = currentPathNode = gameMgr.pathNodes[enemyCPState.currentPathNode];
                else
                    zombie.currentPathNode = currentPathNode = null;
                if (enemyCPState.Squad != null)
                    zombie.Squad = Squad = gameMgr.Squads[enemyCPState.Squad];
                else
                    zombie.Squad = Squad = null;
                if (enemyCPState.hintGroup != null)
                    zombie.hintGroup = hintGroup = gameMgr.hintGroups[enemyCPState.hintGroup];
                else
                    zombie.hintGroup = hintGroup = null;
                zombie.WaitForLOS = WaitForLOS = enemyCPState.WaitForLOS;
                zombie.GrenadeCount = grenadeCount = enemyCPState.grenadeCount;
                // Grenade availability is again derived from the restored count, matching the
                // in-memory restore.
                if (grenadeCount > 0)
                    zombie.HasGrenades = true;
                else
                    zombie.HasGrenades = false;
            }
        }

        /// <summary>
        /// A hit sphere attached to a bone, used by the custom ray tests. direction is a
        /// model-space facing: a sphere is only tested when the ray travels against that facing,
        /// that is, when the dot product with the ray direction is not positive.
        /// </summary>
        private class CollisionSphere
        {
            public bool shielded;
            public int boneIndex;
            public float radius;
            public Vector3 direction;
        }

        public enum AttackBehavior
        {
            Aggressive,
            Timid
        }

        /// <summary>
        /// State flags read by the AI and by Update. Moving and Teleporting make Update hold
        /// position and skip the movement sync, SetState will not leave Moving, and Dying and Dead
        /// are set by the damage and death-fade code.
        /// </summary>
        public enum ZombieState
        {
            Spawning,
            Idle,
            Attacking,
            Healing,
            Melee,
            Retreating,
            Waiting,
            Pausing,
            Cover,
            Patroling,
            Dodging,
            Moving,
            Searching,
            Teleporting,
            FlyAttack,
            Dying,
            Dead
        }
        /// <summary>
        /// Filled by SetCheckPoint and replayed by RestoreCheckPoint.
        /// </summary>
        private SaveState CheckPointState;
        /// <summary>
        /// Smoke-plume interval in seconds. It is also the hitTime threshold below which a hit
        /// reaction counts as finished and its pose weight fades out.
        /// </summary>
        const float MaxSmokeTime = .1f;

        /// <summary>
        /// Teleport spin acceleration in radians per second squared, one full turn. The arrival
        /// phase decelerates at twice this rate.
        /// </summary>
        const float teleportRotationAcceleration = 6.2831855f;

        /// <summary>
        /// Height used for the crouched line-of-sight origin, for the teleport sprite offset, as
        /// the side offset when testing cover, and for lifting the model while it is shrunk by a
        /// teleport.
        /// </summary>
        public const float CoverHeight = 30;
        public const float ShotHeight = 50;
        public const float FlyShotHeight = 60;

        const float MoveStickScale = 1.0f;
        /// <summary>
        /// CalculateSeparation pushes away from other enemies closer than SeparationDistance, with
        /// strength falling linearly from SeparationWeight at contact to zero at the edge.
        /// </summary>
        const float SeparationDistance = 300;
        const float SeparationWeight = 5;
        const float attackWeight = 5;
        /// <summary>
        /// Shared generator for the start delay and the per-spawn speed multiplier.
        /// </summary>
        static Random random = new Random();

        /// <summary>
        /// Static counters shared by every enemy. WeaponsDamage uses them to force a health drop
        /// after a run of kills without one, and a money or ammo drop after a run without money.
        /// </summary>
        public static int DieCountHealth = 0;
        public static int DieCountMoney = 0;

        /// <summary>
        /// Set by Spawn and cleared whenever the death is reported to the spawner, so it marks
        /// enemies the spawner still counts as alive.
        /// </summary>
        public bool aliveToken;

        private AnimatedCharacter animationPlayer;
        /// <summary>
        /// Mirrors the main player's world transforms each Update, using the model's shadow
        /// skinning data, for DrawShadow.
        /// </summary>
        private AnimatedCharacter shadowAnimationPlayer;
        public EnemySquad Squad;

        public HintNodeGroup hintGroup;

        public AnimatedCharacter AnimationPlayer
        {
            get { return animationPlayer; }
        }

        public Vector3 GunLocation
        {
            // With gunBone 0 there is no gun bone to read, so a fixed height above the feet is
            // used: model type 2 fires from ShotHeight (50) and every other type from 40.
            get 
            {
                if (zombieModel.gunBone == 0)
                {
                    if (EnemyModelType != 2)
                        return position + new Vector3(0, 40, 0);
                    else
                        return position + new Vector3(0, ShotHeight, 0);
                }
                else
                    return animationPlayer.WorldTransforms[zombieModel.gunBone].Translation;
            }
        }

        /// <summary>
        /// Companion enemies linked to this one. Model type 10 cannot die while any of them is
        /// alive, and Update replaces dead entries with null. WraithPositions gives each index its
        /// offset for TeleportWraiths, so Wraiths must not be longer than six entries.
        /// </summary>
        public EnemyZombie[] Wraiths;
        public Vector3[] WraithPositions = new Vector3[] {
            new Vector3(-100, 0, -100),
            new Vector3(-100, 0, 0),
            new Vector3(-100, 0, 100), 
            new Vector3(100, 0, -100),
            new Vector3(100, 0, 0),
            new Vector3(100, 0, 100) };

        public Matrix GunMatrix
        {
            // Same fallback as GunLocation, returned as a translation matrix so callers can use it
            // like a bone transform.
            get
            {
                if (zombieModel.gunBone == 0)
                {
                    if (EnemyModelType != 2)
                        return Matrix.CreateTranslation(position + new Vector3(0, 40, 0));
                    else
                        return Matrix.CreateTranslation(position + new Vector3(0, ShotHeight, 0));
                }
                else
                    return animationPlayer.WorldTransforms[zombieModel.gunBone];
            }
        }
        
        public Vector3 EyeLocation
        {
            // The eye bone uses a negative index as "none", unlike the gun bone, which uses 0.
            // Without an eye bone, type 2 looks from ShotHeight and every other type from 20.
            get
            {
                if (zombieModel.eyeBone < 0)
                {
                    if (EnemyModelType != 2)
                        return position + new Vector3(0, 20, 0);
                    else
                        return position + new Vector3(0, ShotHeight, 0);
                }
                else
                    return animationPlayer.WorldTransforms[zombieModel.eyeBone].Translation;
            }
        }

        public Vector3 CenterLocation
        {
            // The root bone's translation, which includes the hover and sink offsets applied in
            // Update, unlike Position.
            get
            {
                return animationPlayer.WorldTransforms[0].Translation;
            }
        }

        public ZombieModel ZombieModel
        {
            get { return zombieModel; }
        }

        /// <summary>
        /// Camera-facing quad drawn as the floating ghost sprite in DrawTransparent.
        /// </summary>
        private AimQuad aimQuad;
        public bool drawGhost;
        public float ghostOffset;
        public float ghostAlpha;

        public int ZombieId
        {
            get { return zombieId; }
        }

        public bool IsHit
        {
            // hitTime is set to 1 or 0.8 by hits and decays at 1.5 per second, so a fresh hit
            // reads as hit for about two thirds of a second.
            get { return hitTime > 0f; }
        }

        private ZombieModel zombieModel;
        private PoseClip attackPose;
        /// <summary>
        /// Filled by AddCustomCollision and cleared by Reset. GetCenter for model type 5 reads
        /// entry 0, so that type needs at least one sphere.
        /// </summary>
        private List<CollisionSphere> CustomCollisions = new List<CollisionSphere>();
        /// <summary>
        /// Every attack object is created and loaded for every enemy. rangedAttackType decides
        /// which one DoAttack drives; rayHeal is used by any healer.
        /// </summary>
        private LightningAttack lightningAttack = new LightningAttack();
        private FireAttack fireAttack = new FireAttack();
        private PlasmaAttack plasmaAttack = new PlasmaAttack();
        private RayAttack rayAttack = new RayAttack();
        private RayHeal rayHeal = new RayHeal();
        private SpawnAttack spawnAttack = new SpawnAttack();

        public bool TransparentEnabled = false;

        private float teleportDelay = 20;

        private int zombieId;

        /// <summary>
        /// Set when an explosion kills the enemy; every draw method then skips it.
        /// </summary>
        private bool exploded = false;

        private float smokeTime;

        public EnemyArenaManager bossManager;

        /// <summary>
        /// Teleport animation state: the elapsed spin speed, the destination, a scale from 0 to 1,
        /// and teleportDir, which is false while shrinking away and true while growing in at the
        /// target.
        /// </summary>
        private float teleportTime;
        private float teleportRotationSpeed;
        private Vector3 teleportTarget;
        public float teleportSize = 1;
        private bool teleportDir;

        public enum DodgeAngle
        {
            Right,
            Left,
            None
        }

        public float dodgeTime;
        public float standTime;
        public float duckTime;
        public float attackTime;
        public enum CoverType
        {
            Good,
            Bad,
            None
        }

        public enum AttackType
        {
            Fly,
            Melee,
            Threaten,
            Shoot,
            None
        }
        /// <summary>
        /// High-level attack category for the AI. Inside WeaponsDamage a parameter with the same
        /// name hides this field.
        /// </summary>
        public AttackType attackType = AttackType.None;
        public Vector3 dodgeDirection;
        public Vector3 dodgeTarget;
        public bool dodgeFlag;
        public float LOSTime;
        public Vector3 LastKnownPosition;
        public PlayerModel ClosestPlayer;
        public CoverType coverType;
        /// <summary>
        /// Hit-reaction clock: 1 on a fresh hit, counting down at 1.5 per second, and used both as
        /// the hit pose's time and to derive its weight.
        /// </summary>
        private float hitTime = 0f;
        private bool headHit = false;
        /// <summary>
        /// Minimum time between new hit reactions. A shielded enemy waits 5 seconds, and an
        /// unshielded one can react to every hit.
        /// </summary>
        private float hitDelay = 0.0f;
        public DodgeAngle dodgeAngle;
        public bool no_idle_clip = false;
        public bool loop_idle_clip = true;
        public float stepCount = 0;
        private bool disableAI = false;
        /// <summary>
        /// Sound instance ids for the looping copter and buzz sounds. -1 means no instance, and
        /// PauseGame and Reset put them back to -1 so Update starts them again.
        /// </summary>
        public int copterSoundInstanceId = -1;
        public int buzzSoundInstanceId = -1;
        /// <summary>
        /// Fades toward 1 in FinishSpawn and toward 0 in FinishDeath. At 0 nothing is drawn and
        /// FinishDeath marks the enemy dead.
        /// </summary>
        private float modelAlpha = 1f;
        /// <summary>
        /// Counts down in DoCollideAndUpdate. While it is positive DoAttack will not fire, and any
        /// damage sets it back to zero so a hit enemy can answer at once.
        /// </summary>
        private float attackDelay = 0.0f;
        private CollisionModel targetModel = null;
        public float PoseMovementScale = 1f;

        BaseAttack.RangedAttackTypes rangedAttackType = BaseAttack.RangedAttackTypes.None;

        public bool DisableAI
        {
            get { return disableAI; }
            set { disableAI = value; }
        }
        public float AttackDelay
        {
            get { return attackDelay; }
            set { attackDelay = value; }
        }
        public CollisionModel TargetModel
        {
            get { return targetModel; }
            set { targetModel = value; }
        }
        public BaseAttack.RangedAttackTypes RangedAttackType
        {
            get { return rangedAttackType; }
            set { rangedAttackType = value; }
        }

        /// <summary>
        /// Integer selecting per-type branches all through this class, such as shields for 4 and 5,
        /// wraith protection for 10, and which footstep and loop-sound rules apply.
        /// </summary>
        public int EnemyModelType;
        public bool CanTeleport;
        public bool CanDodge;
        public bool CanFly;
        public bool UseAirHints;
        public bool HasSword;
        public bool CanMelee;
        public bool HasGrenades;
        public int GrenadeCount;
        public float grenadeTime;
        public float ActionTime;
        public bool IsThrowingGrenade;
        public bool HasShield;
        /// <summary>
        /// Shield strength used by model type 4. Its shield blocks rays only while this is above
        /// zero, and ShieldHit drains it.
        /// </summary>
        public int shieldHealth = 0;
        /// <summary>
        /// Slots in DrawInfo and in gameMgr's zombie tables, taken in LoadContent. Draw code skips
        /// enemies whose draw slot is still -1.
        /// </summary>
        private int drawInfoIndex = -1;
        private int zombieInfoIndex = -1;

        private int[] spriteIndicies = new int[1];

        Vector3 movement;

        public float yOffset = 0;
        public float heightOffset = 0;

        GraphicsDevice graphics;
        SpriteFont hudFont;
        /// <summary>
        /// Pose-movement blending state: the two poses chosen by UpdatePoseValues, the 0-to-1 step
        /// cycle position, and the forward, side and idle blend weights.
        /// </summary>
        PoseClip backFrontPose, leftRightPose;
        float movePoseValue = 0;
        float moveForwardSelect = 0;
        float moveSideSelect = 0;
        float idleSelect = 0;

        /// <summary>
        /// Is the enemy using pose movement (local and limited)
        /// </summary>
        public bool UsePoseMovement = false;
        
        /// <summary>
        /// Is the enemy using pose movement this frame
        /// </summary>
        public bool EnablePoseMovement = false;

        /// <summary>
        /// Drag, gravity and speed limits read by DoCollideAndUpdate.
        /// </summary>
        public PhysicsParams physicsParams = new PhysicsParams();

        /// <summary>
        /// Output of the Find* searches: the point the AI should move to next. CoverCorrect records
        /// whether FindHealCover found real cover or fell back to the patient's position.
        /// </summary>
        public Vector3 CoverPosition;
        public bool CoverCorrect;

        private bool isPaused = false;

        TextureCube cubemap;

        public float ShotDelay = 2f;
        public float PlasmaShotDelay = 5f;
        public float attackDistance = 200;
        private float healthScale = 1;
        private float speedScale = 1;
        /// <summary>
        /// The initial value is replaced with 1 by SetModel and Reset through the AttackScale
        /// setter. It multiplies the melee swing rate.
        /// </summary>
        private float attackScale = 1.5f;
        private float moveSpeed = 1;
        /// <summary>
        /// This enemy's base speed, randomized in Spawn, multiplied by moveSpeed when it is written
        /// into the shared record.
        /// </summary>
        private float speed;

        /// <summary>
        /// The isSpawned value found at LoadContent. Reset restores it, so enemies placed as
        /// already spawned return to that state.
        /// </summary>
        private bool spawnStart = true;

        public float weaponVelocityScale = 1;
        public float beamVelocityScale = 1;
        private bool[] PositionFree = new bool[4];

        public float meleeTime;

        /// <summary>
        /// Should the enemy wait for LOS to the character before following or 
        /// engaging the player.
        /// </summary>
        public bool WaitForLOS = false;
        /// <summary>
        /// playerLOS is this frame's sight result. playerLOSTime counts seconds of continuous sight
        /// and is reset only after playerHideTime passes 4 seconds, and DoAttack needs at least 2
        /// seconds of it.
        /// </summary>
        public bool playerLOS = false;
        public bool playerSeen = false;
        public float playerLOSTime = 0;
        public float playerHideTime = 0;

        public float copterVolume = 0;
        public float buzzVolume = 0;

        /// <summary>
        /// Scratch list FindClosestNode uses to stop when a path loops back on itself.
        /// </summary>
        List<PathNode> nodeList = new List<PathNode>();

        /// <summary>
        /// Times the cover line-of-sight probes in CheckCoverLOS.
        /// </summary>
        Stopwatch stopWatch = new Stopwatch();

        PathNode initialPathNode;
        PathNode currentPathNode;

        public float TargetRetryTime = 0;

        Vector3 startPosition;
        float startDirection;
        /// <summary>
        /// Random start delay of 0 to 3 seconds, drawn in LoadContent.
        /// </summary>
        float startDelay = 0;
        public float waitDelay = 0;

        /// <summary>
        /// Hit-sprite emitter allocated from the particle manager in LoadContent. hitSpriteOffset
        /// and bloodSpriteOffset are recomputed on every hit from the shot direction.
        /// </summary>
        private Particle3D.EmitterCollection hitSpriteEmitter;
        private Vector3 hitSpriteOffset;
        private Vector3 bloodSpriteOffset;

        /// <summary>
        /// Behavior tree built once in LoadContent. task is the evaluated instance that Update
        /// executes each frame and Initialize resets; zi is the object passed to it, refilled with
        /// level, manager, enemy and shared record before each run.
        /// </summary>
        private Node<EnemyZombieBehaviors.EnemyZombieInfo> behavior;
        Task<EnemyZombieBehaviors.EnemyZombieInfo> task;
        /// <summary>
        /// One light object reused every frame and placed at the light bone.
        /// </summary>
        GameMgr.LightEntity light = new GameMgr.LightEntity();
        EnemyZombieBehaviors.EnemyZombieInfo zi = new EnemyZombieBehaviors.EnemyZombieInfo();


        /// <summary>
        /// Position at the start of this frame's Update. DoMoveAnimation compares it with the
        /// current position to choose between the run and idle clips.
        /// </summary>
        Vector3 previousPosition = Vector3.Zero;

        /// <summary>
        /// Height added to the target point in DoAttack so ranged shots aim above the feet.
        /// Initialize sets it back to 45.
        /// </summary>
        public float AttackOffset = 45f;

        Texture2D bossbar;
        SpriteBatch spriteBatch;

        /// <summary>
        /// grenadeWarningFlag and grenadeWarningTime are set by GrenadeWarning; the AI reads them
        /// through Evading and EvadingPosition.
        /// </summary>
        public bool grenadeWarningFlag;
        float grenadeWarningTime;
        Vector3 grenadeWarningPosition;


        /// <summary>
        /// Reused corner buffer for the ghost quad.
        /// </summary>
        Vector3[] locRect = new Vector3[4];
        /// <summary>
        /// Constructs a new EnemyZombie.
        /// </summary>
        public EnemyZombie(GraphicsDevice graphics, int index, GameMgr gameMgr)
            : base(graphics)
        {
            // Only device, id and manager are stored here. Content, model and animation players
            // come later from LoadContent and SetModel. modelType Enemy is what CheckEnemy filters
            // on.
            this.graphics = graphics;
            modelType = ModelType.Enemy;

            direction = 0;
            zombieId = index;
            this.gameMgr = gameMgr;
        }

        public Vector3 StartPosition
        {
            get { return startPosition; }
        }

        public BoundingBox EnemyBoundingBox
        {
            get
            {
                // The model box is moved to the enemy's position and lowered by heightOffset, the
                // hover and sink amount from Update. A ducking shielded enemy loses a further 35
                // from the top: with Max.Y 100 and heightOffset 0, the top sits 65 above Position.
                return new BoundingBox(ModelBoundingBox.Min + Position - new Vector3(0, heightOffset, 0),
                    ModelBoundingBox.Max + Position - new Vector3(0, isDucking && HasShield ? heightOffset + 35 : heightOffset, 0));
            }
        }

        public Vector3 MoveTarget { get; set; }

        public void SetWeaponType(WeaponBase.WeaponType type)
        {
        }

        /// <summary>
        /// Loads graphical content for the EnemyZombie.
        /// </summary>
        /// <param name="content">The ContentManager to use.</param>
        public void LoadContent(ContentManager content)
        {
            // The position and direction held at load time become the reset point: startPosition
            // for Reset and the NaN fallback, and startDirection.
            Vector3 tempPosition = position;
            aimQuad = new AimQuad(graphics);
            aimQuad.LoadContent("sprites/wraith", content, "effects/basicdiffuse");
            aimQuad.noScale = true;
            position = startPosition = tempPosition;
            startDirection = direction;

            spawnStart = isSpawned;

            // Sets a starting health through the Health property; Initialize later refills health
            // from MaxHealth.
            Health = 150;

            drawInfoIndex = DrawInfo.GetDrawIndex(59);

            // The same index addresses both zombieInfo and zombieInfo2, which this class reads
            // from and writes to respectively.
            zombieInfoIndex = gameMgr.zombieInfo.GetZombieIndex();


            hitSpriteEmitter = gameMgr.ParticleMgr.AllocateEmitter("plasmaHitSprite");
            startDelay = (float)random.NextDouble() * 3f;

            animationPlayer = new AnimatedCharacter(59);
            shadowAnimationPlayer = new AnimatedCharacter(59);
            // Limits how far clip transitions are cross-faded by the animation player.
            animationPlayer.MaxMerge = .5f;

            hudFont = content.Load<SpriteFont>("Fonts/Hud");

            // All attack types are loaded up front because the ranged type is chosen after
            // loading, through RangedAttackType.
            lightningAttack.LoadContent(content, graphics, gameMgr);
            fireAttack.LoadContent(content, graphics, gameMgr);
            plasmaAttack.LoadContent(content, graphics, gameMgr);
            rayAttack.LoadContent(content, graphics, gameMgr);
            spawnAttack.LoadContent(content, graphics, gameMgr);
            rayHeal.LoadContent(content, graphics, gameMgr);

            bossbar = content.Load<Texture2D>("graphics/bossbar");



            // build behavior
            behavior = EnemyZombieBehaviors.NewBehaviorTree();
            // The evaluated task keeps its own state between frames; Initialize calls task.Reset
            // so a respawned enemy starts the tree from the top.
            task = behavior.Evaluate(zi);
        }

        public bool Patroling
        {
            get
            {
                // An enemy counts as patrolling while it has a path node and has not seen a
                // player. Setting the property only changes playerSeen, so setting it true clears
                // the sighting.
                if (currentPathNode != null && !playerSeen)
                    return true;
                else
                   { return false; }
            }
            set { playerSeen = !value; }
        }

        public bool Evading
        {
            get
            {
                // True for one second after GrenadeWarning, because Update subtracts elapsed time
                // from the timer every frame.
                if (grenadeWarningTime > 0f)
                    return true;
                else
                    return false; 
            }
        }

        public Vector3 EvadingPosition
        {
            get { return grenadeWarningPosition; }
        }

        public void GrenadeWarning(Vector3 position)
        {
            // The flag is raised only when the previous warning had already run out (timer below
            // zero). A repeat warning inside the window restarts the one-second timer but leaves
            // the flag false: a warning at t=0 after a long quiet spell raises it, and a second
            // one at t=0.5 clears it.
            grenadeWarningPosition = position;
            if (grenadeWarningTime < 0)
                grenadeWarningFlag = true;
            else
                grenadeWarningFlag = false;
            grenadeWarningTime = 1f;
        }

        public bool CheckModel()
        {
            if (zombieModel != null)
                return true;
            else
                return false;
        }

        public void SetModel(ZombieModel zombieModel)
        {
            // Clears the ability flags and scales so a pooled enemy does not keep the last model's
            // abilities. animationPlayer comes from LoadContent, which must have run first.
            rangedAttackType = BaseAttack.RangedAttackTypes.None;
            HasSword = false;
            TransparentEnabled = false;
            CanTeleport = false;
            CanDodge = false;
            AnimationScale = 1;
            SpeedScale = 1;
            AttackScale = 1;

            this.zombieModel = zombieModel;
            // Skinning data must be assigned before StartClip so the idle clip plays on this
            // model's skeleton. NoMerge makes the first clip start without blending from the last
            // one.
            animationPlayer.SkinningDataValue = zombieModel.skinningData;
            animationPlayer.StartClip(zombieModel.idle_clip, false); 
            animationPlayer.SetPoseClip(null, 0);
            animationPlayer.NoMerge = true;

            shadowAnimationPlayer.SkinningDataValue = zombieModel.shadowSkinningData;
            // The model's box feeds EnemyBoundingBox, and through it the shadow bounds and the
            // lightning-type frustum test.
            ModelBoundingBox = zombieModel.ModelBoundingBox;
        }

        public void SetIdle()
        {
            // idleFlag belongs to the base class; this only raises it.
            idleFlag = true;
        }

        BaseEntity viewTarget;
        public void SetTarget(BaseEntity entity)
        {
            // Used only by the Waiting state on the disabled-AI path in Update, which turns to
            // face this entity, or the closest player when it is null.
            viewTarget = entity;
        }

        public ZombieState zombieState = ZombieState.Idle;

        /// <summary>
        /// Knockback from the strongest recent hit. Update feeds it into the shared record and
        /// decays it each frame by weaponVelocityFade, with an extra cut when the enemy is no
        /// longer injured.
        /// </summary>
        public Vector3 weaponVelocity = Vector3.Zero;
        public float weaponVelocityFade = 1;
        public bool Damaged = false;
        /// <summary>
        /// Seconds of injury after a hit: 1 plus up to half a random fraction. While positive,
        /// CheckLOS always reports sight, lookAtRange narrows its tolerance, and the knockback
        /// decays more slowly.
        /// </summary>
        public float injuryTime = 0;
        public bool lastHit = false;
        public bool doingDuckHit = false;
        public float headRadius = 0;
        private float spawnDelayTimer;
        private SpawnEntity spawner;
        public bool DisableLOS;
        private bool isHealing;
        public EnemyZombie patient;
        /// <summary>
        /// Set the zombie to a new state if he is alive and not doing something special
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public bool SetState(ZombieState state)
        {
            // A dead enemy, or one in the one-frame Moving state, refuses the change and returns
            // false. Update turns Moving back to Idle at its end, so the change can succeed on the
            // next frame.
            if (isAlive)
            {
                if (zombieState != ZombieState.Moving)
                {
                    zombieState = state;
                    return true;
                }
            }
            return false;
        }

        public bool TeleportWraiths()
        {
            // Each living wraith is teleported with arrival mode, so it appears at once at this
            // enemy's position plus its slot offset and then grows in. The result is always true,
            // and Wraiths must not be null.
            for (int i = 0; i < Wraiths.Length; i++)
            {
                if (Wraiths[i] != null && Wraiths[i].isAlive)
                {
                    Wraiths[i].Teleport(Position + WraithPositions[i], true);
                }
            }
            return true;
        }
        /// <summary>
        /// Starts a standard teleport for the enemy if it is alive 
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public bool Teleport(Vector3 position, bool teleportDirection)
        {
            // A dead enemy cannot teleport. Both modes set the Teleporting state, and Update
            // advances the animation, but only on its disabled-AI path.
            if (!isAlive)
                return false;
            zombieState = ZombieState.Teleporting;
            teleportTarget = position;
            teleportDir = teleportDirection;

            // Arrival mode moves the enemy now, starts at zero size and spins fast. Departure mode
            // keeps full size here, and Update shrinks it before moving it to teleportTarget.
            if (teleportDirection)
            {
                Position = position;
                teleportSize = 0;
                // 8π radians per second, four turns per second. Arrival decelerates at 4π per
                // second squared, so the spin stops after 2 seconds, the same time growth at 0.5
                // per second takes to reach full size.
                teleportRotationSpeed = 25.132742f;
                gameMgr.ParticleMgr.AddTeleportSprite(position + Vector3.Up * CoverHeight);
            }
            else
            {
                teleportSize = 1;
                gameMgr.ParticleMgr.AddTeleportSprite(Position + Vector3.Up * CoverHeight);
            }

            return true;
        }


        public float HealthScale
        {
            set { healthScale = value; }
        }

        public PathNode InitialPathNode
        {
            get
            {
                return initialPathNode;
            }
            set
            {
                initialPathNode = value;
            }
        }


        public PathNode CurrentPathNode
        {
            get
            {
                return currentPathNode;
            }
            set
            {
                currentPathNode = value;
            }
        }


        public float SpeedScale
        {
            set { speedScale = value; }
        }

        public float AttackScale
        {
            set { attackScale = value; }
        }

        public float MoveSpeed
        {
            get { return moveSpeed; }
            set { moveSpeed = value; }
        }

        public float AnimationScale
        {
            // Delegates to the animation player, so SetModel and Reset changing it also change
            // playback speed. Initialize then multiplies it by 1.5 times speed.
            get { return animationPlayer.AnimationScale; }
            set { animationPlayer.AnimationScale = value; }
        }

        public int ZombieInfoIndex
        {
            get { return zombieInfoIndex; }
        }

        public bool IsPaused
        {
            get
            {
                return isPaused;
            }
        }

        public bool SetAnimation(string clipname, bool isLooping)
        {
            SkinnedModel.AnimationClip clip;
            // An unknown clip name is ignored and the current clip keeps playing. The result is
            // true either way.
            if (zombieModel.skinningData.AnimationClips.TryGetValue(clipname, out clip))
            {
                animationPlayer.StartClip(clip, true);
                animationPlayer.loopAnimation = isLooping;
            }
            return true;
        }

        /// <summary>
        /// Immediately kills the player off
        /// </summary>
        public void Kill(bool NoDeath)
        {
            // NoDeath removes the enemy at once: no death animation, no base hit handling, and a
            // dead record in the shared table. The other path sets Dying and passes a zero hit to
            // the base class so the usual death sequence runs.
            if (NoDeath)
            {
                isDead = true;
                isAlive = false;
                health = -1;
                // Only spawner-owned enemies report their death and give up aliveToken.
                if (spawner != null)
                {
                    aliveToken = false;
                    spawner.ZombieDied();
                }
                // Follows the pattern of Update and Initialize: read the record from zombieInfo
                // and publish it to zombieInfo2. Valid is set so the zeroed position is taken as
                // given.
                ZombieInfo.ZombieData data = gameMgr.zombieInfo.GetZombieInfo(zombieInfoIndex);
                data.position = Vector3.Zero;
                data.attackDistance = 0;
                data.velocity = Vector3.Zero;
                data.direction = 0;
                data.isAlive = false;
                data.speed = 0;
                data.scale = 1;
                data.Valid = true;
                gameMgr.zombieInfo2.UpdateZombieInfo(zombieInfoIndex, data);

            }
            else
            {
                zombieState = ZombieState.Dying;
                isAlive = false;
                health = -1;

                base.weaponsFire(Vector3.Zero, 0, false, Vector3.Zero, WeaponBase.AttackType.None, Position);
                // Clears any death actions counted so far, so the base death handling does not run
                // leftovers.
                dieActionCount = 0;
            }
        }

        public override void Clear()
        {

        }

        public override void PauseGame()
        {
            // Stops the continuous beam-style attacks and both looping sounds. The ids go back to
            // -1 so Update starts fresh instances after the pause.
            rayAttack.Deactivate(gameMgr);
            spawnAttack.Deactivate(gameMgr);
            rayHeal.Deactivate(gameMgr);
            lightningAttack.Deactivate(gameMgr);

            if (buzzSoundInstanceId >= 0)
            {
                SoundManager.Stop(gameMgr, ZombieModel.buzzSoundId, buzzSoundInstanceId);
                buzzSoundInstanceId = -1;
            }
            if (copterSoundInstanceId >= 0)
            {
                SoundManager.Stop(gameMgr, ZombieModel.copterSoundId, copterSoundInstanceId);
                copterSoundInstanceId = -1;
            }
        }

        public override void Reset()
        {
            // Returns the enemy to a blank pooled state. zombieModel ends null, so SetModel, or
            // InitializeEnemy on the checkpoint path, must supply a model before Initialize or
            // Update run.
            base.Reset();
            teleportSize = 1;
            position = startPosition;
            currentTask = "";
            IgnoreLOS = false;
            isAlive = false;
            isSpawned = false;
            Health = 0;
            exploded = false;
            disableAI = false;
            headRadius = 0;
            // Position ends at Vector3.Zero. startPosition itself is kept for the next Spawn or
            // restore to overwrite.
            previousPosition = position = Vector3.Zero;
            direction = 0;
            MeleeAttackFlag = 0;
            // isSpawned first goes false and then back to the value captured at load, so enemies
            // placed as spawned stay marked spawned after a reset.
            isSpawned = spawnStart;
            isSpawning = false;
            playerLOS = false;
            playerSeen = false;
            WaitForLOS = false;
            attackDistance = 0;
            Squad = null;
            spawner = null;
            hintGroup = null;
            CustomCollisions.Clear();
            // Gives each enemy its own hover scale and phase for the sine wave in Update.
            copterHeightScale = gameMgr.newRandomDouble * 0.1f + 0.9f;
            copterHeightTime = gameMgr.newRandomDouble;
            attackValue = 0;
            moveSideSelect = 0;
            moveForwardSelect = 0;
            idleSelect = 0;
            attackPose = null;
            attackType = AttackType.None;
            zombieState = ZombieState.Idle;
            modelAlpha = 1;
            rangedAttackType = BaseAttack.RangedAttackTypes.None;
            HasSword = false;

            // The loops are stopped while zombieModel is still set; the model is cleared further
            // down.
            if(buzzSoundInstanceId >= 0)
                SoundManager.Stop(gameMgr, ZombieModel.buzzSoundId, buzzSoundInstanceId);
            if (copterSoundInstanceId >= 0)
                SoundManager.Stop(gameMgr, ZombieModel.copterSoundId, copterSoundInstanceId);
            copterSoundInstanceId = -1;
            buzzSoundInstanceId = -1;

            TransparentEnabled = false;
            CanTeleport = false;
            CanDodge = false;
            AnimationScale = 1;
            SpeedScale = 1;
            AttackScale = 1;
            CanFly = false;
            UseAirHints = false;
            useCustomCollisions = false;
            TransparentEnabled = false;

            yOffset = 0;

            zombieModel = null;

            CoverPosition = Vector3.Zero;
            CoverCorrect = false;
            // Both shared tables are cleared for this slot so neither holds the old enemy's data.
            gameMgr.zombieInfo.ResetZombieInfo(zombieInfoIndex);
            gameMgr.zombieInfo2.ResetZombieInfo(zombieInfoIndex);
            rayAttack.Deactivate(gameMgr);
            spawnAttack.Deactivate(gameMgr);
            rayHeal.Deactivate(gameMgr);
            lightningAttack.Deactivate(gameMgr);
            ClearDieActions();
            ResetSprites();
        }

        public void ResetAI()
        {
            // Forgets any sighting and attack choice without touching health, position or spawn
            // state.
            playerLOS = playerSeen = false;
            attackType = AttackType.None;
        }


        Vector3 CalculateSeparation()
        {
            // Sums a push away from every other living, spawned enemy inside SeparationDistance.
            // At distance 150 the weight is 5 × (1 − 150/300) = 2.5 along the unit vector from the
            // other enemy to this one.
            Vector3 separation = Vector3.Zero;
            foreach (CollisionModel model in gameMgr.Enemies)
            {
                if (model.IsAlive && model.IsSpawned)
                {

                    float distance = Vector3.Distance(Position, model.Position);
                    if (this != model && distance < SeparationDistance)
                    {
                        float ft = SeparationWeight * (1.0f - (distance / SeparationDistance));
                        Vector3 force = position - model.Position;
                        force.Normalize();
                        separation += ft * force;
                    }
                }
            }

            return separation;
        }

        public override bool CheckHeadShot(Ray ray)
        {
            // Needs both an eye bone and a head radius. Reset sets headRadius to 0, so head shots
            // stay off until something gives it a value.
            if (zombieModel.eyeBone < 0 || headRadius == 0)
                return false;
            if (ray.Intersects(new BoundingSphere(animationPlayer.WorldTransforms[zombieModel.eyeBone].Translation, headRadius)).HasValue)
                return true;
            else
                return false;
        }

        private void WeaponsDamage(Vector3 velocity, int damage, bool headShot, Vector3 location, WeaponBase.AttackType attackType)
        {
            // Every hit clears any pending attack delay, so DoAttack is no longer held back.
            if (attackDelay > 0f)
                attackDelay = 0f;
            // Marks the enemy as hurt and as seeing the player, so the AI reacts even to a hit
            // from out of view.
            health -= damage;
            Damaged = true;
            dodgeFlag = true;
            playerLOS = true;
            // With hitDelay expired, a hit starts a full reaction (hitTime 1) only when the enemy
            // is not injured and the last reaction has nearly faded. Otherwise a reaction below
            // 0.4 is pushed back up to 0.8; for example hitTime 0.3 while injured becomes 0.8.
            if (hitDelay <= 0)
            {
                if (injuryTime <= 0 && hitTime <= MaxSmokeTime)
                {
                    hitTime = 1;
                    headHit = headShot;
                }
                else if (hitTime < 0.4f)
                {
                    hitTime = 0.8f;
                    headHit = headShot;
                }
                // A shielded enemy gets a 5-second break before its next hit reaction; an
                // unshielded one has none.
                if (HasShield)
                    hitDelay = 5f;
                else
                    hitDelay = 0f;
            }
            injuryTime = 1f + (float)gameMgr.newRandomDouble * 0.5f;

            // Beam hits and other hits are scaled separately. Only a knockback stronger than the
            // current one replaces it, so a weak shot cannot cancel a big shove. Beam knockback
            // then fades at 0.85 per frame and other knockback at 0.9.
            if (attackType == WeaponBase.AttackType.Beam)
                velocity = velocity * beamVelocityScale;
            else
                velocity = velocity * weaponVelocityScale;
            if (velocity.LengthSquared() > weaponVelocity.LengthSquared())
            {
                weaponVelocity = velocity;
                if (attackType == WeaponBase.AttackType.Beam)
                    weaponVelocityFade = 0.85f;
                else
                    weaponVelocityFade = 0.9f;
                attackType = WeaponBase.AttackType.None;
            }
            // Non-negative health means the enemy survives the hit. Negative health on a living
            // enemy runs the death handling below once, because isAlive is cleared at its end.
            if (health >= 0)
            {
                // A surviving model type 2 enemy hit with attackType Shot keeps only 30% of the
                // vertical knockback and skips the rest of the method.
                if (EnemyModelType == 2 && attackType == WeaponBase.AttackType.Shot)
                {
                    weaponVelocity.Y *= 0.3f;
                    return;
                }
            }
            else if (isAlive)
            {
                // Model type 10 cannot die while any wraith lives: it is held at 0 health in
                // Healing. Once every wraith is gone, its death resets the boss manager and kills
                // every enemy.
                if (EnemyModelType == 10)
                {
                    for (int i = 0; i < Wraiths.Length; i++)
                    {
                        if (Wraiths[i] != null && Wraiths[i].isAlive)
                        {
                            zombieState = ZombieState.Healing;
                            health = 0;
                            return;
                        }
                    }
                    isAlive = false;
                    if (bossManager != null)
                    {
                        bossManager.Reset();
                    }
                    gameMgr.EnemyManager.KillAll();
                }
                else if (EnemyModelType == 0 || EnemyModelType == 6 || 
                    EnemyModelType == 1)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        // Each trail gets a random angle around the vertical axis and an upward
                        // tilt of 0.2 plus up to 0.2 more, and travels at 60 times that vector.
                        float rot = (float)gameMgr.newRandomDouble * 3.1415926f * 2;
                        float ydist = .2f + .2f * (float)gameMgr.newRandomDouble;
                        Vector3 dist = new Vector3((float)Math.Cos(rot), ydist, (float)Math.Sin(rot));
                        gameMgr.ParticleMgr.AddSmokeTrail(animationPlayer.WorldTransforms[0].Translation, dist * 60);
                    }
                    gameMgr.ParticleMgr.AddGreenExplosion(animationPlayer.WorldTransforms[0].Translation, Vector3.Zero, 3);
                }
                else
                {
                    gameMgr.ParticleMgr.AddBlood(animationPlayer.WorldTransforms[0].Translation, Vector3.Normalize(velocity) * 10f);
                }

                // Unlinks from the squad and tells the spawner, so neither counts this enemy any
                // longer.
                if (Squad != null)
                    Squad.Remove(this);
                if (spawner != null)
                {
                    aliveToken = false;
                    spawner.ZombieDied();
                }
                // Only the active ranged attack is reset, plus the heal ray, which any healer may
                // be using.
                switch (rangedAttackType)
                {
                    case BaseAttack.RangedAttackTypes.Fire:
                        fireAttack.Reset();
                        break;
                    case BaseAttack.RangedAttackTypes.FireBurst:
                        fireAttack.Reset();
                        break;
                    case BaseAttack.RangedAttackTypes.Lightning:
                        lightningAttack.Reset(gameMgr);
                        break;
                    case BaseAttack.RangedAttackTypes.Plasma:
                        plasmaAttack.Reset();
                        break;
                    case BaseAttack.RangedAttackTypes.PlasmaBurst:
                        plasmaAttack.Reset();
                        break;
                    case BaseAttack.RangedAttackTypes.Ray:
                        rayAttack.Reset(gameMgr);
                        break;
                    case BaseAttack.RangedAttackTypes.Spawn:
                        spawnAttack.Reset(gameMgr);
                        break;
                }
                rayHeal.Reset(gameMgr);

                // The death launch uses only the horizontal shot direction: a hit along (3, 4, 0)
                // becomes a velocity of (300, 400, 0). With no horizontal direction the body drops
                // in place.
                velocity.Y = 0;
                if (velocity != Vector3.Zero)
                {
                    weaponVelocity = Vector3.Zero;
                    this.velocity = Vector3.Normalize(velocity) * 300;
                    this.velocity.Y = 400;
                }
                else
                {
                    this.velocity = Vector3.Zero;
                    weaponVelocity = Vector3.Zero;
                }


                
                // Drops are chosen once per death. More than 7 kills in a row without health
                // forces a health drop, and more than 5 without money forces money, or ammo in a
                // boss fight. Otherwise a roll from newRandom decides: below 20 health, 20–39
                // money (health in a boss fight), 40–54 grenade, 55–64 ammo or a bolt, anything
                // higher a soul in boss fights only.
                if (dieActionCount == 0)
                {
                    //let players find health
                    if (DieCountHealth > 7)
                    {
                        AddDieAction(gameMgr.healthAction);
                        DieCountHealth = 0;
                        DieCountMoney++;
                    }
                    else if (DieCountMoney > 5)
                    {
                        DieCountMoney = 0;
                        if (gameMgr.EnemyManager.BossFight)
                        {
                            AddDieAction(gameMgr.ammoAction);
                        }
                        else
                        {
                            AddDieAction(gameMgr.moneyAction);
                        }
                        
                    }
                    else
                    {
                        DieCountHealth++;
                        DieCountMoney++;
                        int drop = gameMgr.newRandom;
                        if (drop < 65)
                        {
                            if (drop < 20)
                            {
                                AddDieAction(gameMgr.healthAction);
                                DieCountHealth = 0;
                            }
                            else if (drop < 40)
                            {
                                if (gameMgr.EnemyManager.BossFight)
                                {
                                    AddDieAction(gameMgr.healthAction);
                                    DieCountHealth = 0;
                                }
                                else
                                {
                                    
                                    AddDieAction(gameMgr.moneyAction);
                                    DieCountMoney = 0;
                                }
                                
                            }
                            else if (drop < 55)
                            {
                                AddDieAction(gameMgr.grenadeAction);
                            }
                            else
                            {
                                // Rolls 55–57 give a bolt only when gameMgr.CheckCrossbow is true;
                                // every other roll in this band gives ammo.
                                if (drop < 58 && gameMgr.CheckCrossbow())
                                {
                                    AddDieAction(gameMgr.boltAction);
                                }
                                else
                                {
                                    AddDieAction(gameMgr.ammoAction);
                                }
                                if (gameMgr.EnemyManager.BossFight)
                                {
                                    DieCountMoney = 0;
                                }
                            }
                        }
                        else
                        {
                            if (gameMgr.EnemyManager.BossFight)
                            {
                                AddDieAction(gameMgr.soulAction);
                            } 
                        }
                    }
                }

                zombieState = ZombieState.Dying;
                isAlive = false;

                // The base class gets the launch-adjusted velocity, with its vertical part zeroed,
                // to run its own death handling.
                base.weaponsFire(velocity, damage, headShot, location, attackType, position);
                dieActionCount = 0;
            }
        }

        public override void fireDamage(Vector3 velocity, int damage, Vector3 location)
        {
            //particles hit me
            if (rangedAttackType == BaseAttack.RangedAttackTypes.Fire)
                damage = damage / 4;
            else if (!isAlive || zombieState == ZombieState.Teleporting || zombieState == ZombieState.Spawning)
                return;
            // Damage is scaled through ScaleDamage before it reaches WeaponsDamage, on every
            // damage path in this class.
            damage = ScaleDamage(gameMgr, damage);
            WeaponsDamage(velocity, damage, false, location, WeaponBase.AttackType.Explosion);

            if (!isAlive)
            {
                // Plays the death sound only on the hit that killed the enemy, since WeaponsDamage
                // clears isAlive there.
                zombieModel.PlayDieSound();               
                ResetWeaponSprites();
            }
        }
        public override void Heal(int newHealth, Vector3 location)
        {
            // Clamped so healing never raises health above maxHealth.
            health += newHealth;
            if (health > maxHealth)
                health = maxHealth;
        }
        public override void weaponsFire(Vector3 velocity, int damage, bool headShot, Vector3 location, WeaponBase.AttackType attackType, Vector3 attackerPosition)
        {
            // Hits during teleport or spawn are ignored entirely.
            if (zombieState == ZombieState.Teleporting || zombieState == ZombieState.Spawning)
                return;
            damage = ScaleDamage(gameMgr, damage);

            // Sprite offsets point 10 units back along the shot, raised to fixed heights of 150
            // and 200.
            hitSpriteOffset = Vector3.Normalize(velocity) * -10;           
            bloodSpriteOffset = hitSpriteOffset;
            hitSpriteOffset.Y = 150;
            bloodSpriteOffset.Y = 200;

            // Model type 10 takes only Circle attacks, and none while it is in Healing waiting on
            // its wraiths.
            if (EnemyModelType == 10)
            {
                if(attackType != WeaponBase.AttackType.Circle || zombieState == ZombieState.Healing)
                    return;
            }
            WeaponsDamage(velocity, damage, headShot, location, attackType);

            if (!isAlive)
            {
                zombieModel.PlayDieSound();
                
                ResetWeaponSprites();
            }
        }

        public override void ExplosionDamage(Vector3 velocity, int damage, Vector3 location)
        {
            // Dead, teleporting or spawning enemies ignore explosions. The sprite offset sits 30
            // units back, against 10 for a direct hit.
            if (!isAlive)
                return;
            if (zombieState == ZombieState.Teleporting || zombieState == ZombieState.Spawning)
                return;
            damage = ScaleDamage(gameMgr, damage);
            hitSpriteOffset = Vector3.Normalize(velocity) * -30;
            bloodSpriteOffset = hitSpriteOffset;
            hitSpriteOffset.Y = 150;
            bloodSpriteOffset.Y = 200;
            WeaponsDamage(velocity, damage, false, location, WeaponBase.AttackType.Explosion);
            if (!isAlive)
            {
                zombieModel.PlayDieSound();
                // An explosion kill sets exploded, which hides the body from every draw method.
                exploded = true;
                ResetWeaponSprites();
            }
            else
            {
                // Explosions repeat the hit reaction without checking injuryTime, so they can
                // start a fresh full reaction even on an injured enemy.
                if (hitTime <= MaxSmokeTime)
                {
                    hitTime = 1;
                    headHit = false;
                }
                else if (hitTime < 0.4f)
                {
                    hitTime = 0.8f;
                    headHit = false;
                }
            }
        }

        private void ResetWeaponSprites()
        {
        }
        private void ResetSprites()
        {
        }

        
        private static bool allTriggers(TriggerAction arg)
        {
            // Predicate that accepts every trigger action.
            return true;
        }

        public override void SetCheckPoint()
        {
            CheckPointState = new SaveState(this);
        }

        public EnemyCheckPointData GetCheckPoint()
        {
            return CheckPointState.GetCheckPoint(this);
        }

        public override void RestoreCheckPoint()
        {
            // Reset wipes the enemy and nulls zombieModel, then the snapshot is replayed.
            // Initialize dereferences zombieModel, so the model has to be back in place by the
            // time it runs; InitializeEnemy is called first with the restored model type.
            Reset();
            CheckPointState.RestoreState(this);
            if (isAlive)
            {
                isSpawned = true;
                gameMgr.EnemyManager.InitializeEnemy(EnemyModelType, this, 1);
                Initialize();
            }
        }
        public void RestoreCheckPoint(EnemyCheckPointData checkPoint)
        {
            // Same order as the in-memory restore, but values and references come from the
            // serialized record through gameMgr's name tables.
            Reset();
            CheckPointState.RestoreState(this, checkPoint, gameMgr);
            if (isAlive)
            {
                isSpawned = true;
                gameMgr.EnemyManager.InitializeEnemy(EnemyModelType, this, 1);
                Initialize();
            }
        }

        public void Spawn(SpawnEntity spawner, Vector3 Position, Vector3 rotation, float speed, float spawnDelay)
        {
            // The spawn point becomes the start point, and previousPosition is set too, so the
            // first frame does not read as movement. The facing is the entity's Y rotation minus a
            // quarter turn.
            position = previousPosition = startPosition = Position;
            direction = rotation.Y - (float)Math.PI / 2;
            aliveToken = true;
            teleportSize = 1;
            IgnoreLOS = false;
            dodgeTime = 0;
            standTime = 0;
            attackDelay = 0;
            duckTime = 0;
            attackTime = 0;
            this.spawner = spawner;
            // Speed gets a random boost: up to 10% for model type 5 and up to 40% for the rest.
            // For example, speed 100 with speedScale 1 and NextDouble 0.5 gives 120 for a normal
            // type.
            if (EnemyModelType == 5)
            {
                float multiplier = 1 + (float)random.NextDouble() * 0.1f;
                this.speed = speed * speedScale * multiplier;
            }
            else
            {
                float multiplier = 1 + (float)random.NextDouble() * 0.4f;
                this.speed = speed * speedScale * multiplier;
            }

            // Respawning an enemy that is already spawned and alive throws.
            if (isSpawned && isAlive)
                throw new InvalidOperationException("Can't respawn a model");

            Initialize();

            // A positive delay keeps the enemy in Spawning and unspawned until Update counts the
            // delay down. Otherwise it enters play at once in Idle.
            spawnDelayTimer = spawnDelay;
            if (spawnDelayTimer > 0)
            {
                isSpawned = false;
                zombieState = ZombieState.Spawning;
            }
            else
            {
                isSpawned = true;
                zombieState = ZombieState.Idle;
            }
        }

        

        public void Initialize()
        {
            // Restarts patrol from the first path node and fetches the environment cubemap for the
            // spawn point.
            currentPathNode = initialPathNode;
            cubemap = gameMgr.Level.GetCubeMap(position);
            // PlasmaBurst and Plasma share one attack object; the flag passed to OnInit chooses
            // the burst mode.
            if (rangedAttackType == BaseAttack.RangedAttackTypes.PlasmaBurst)
                plasmaAttack.OnInit(true);
            else
                plasmaAttack.OnInit(false);
            fireAttack.OnInit();
            lightningAttack.OnInit();
            spawnAttack.OnInit();
            rayAttack.OnInit();
            rayHeal.OnInit();

            moveForwardSelect = 0;
            moveSideSelect = 0;
            attackValue = 0;
            aimPose = 0;
            idleSelect = 0;
            moveSideSelect = 0;
            moveForwardSelect = 0;
            idleSelect = 0;
            attackPose = null;
            AttackOffset = 45;
            attackDelay = 0;
            attackPose = zombieModel.attackPose0;
            // Full health, alive and not dead. isSpawning stays true until Update finds a valid
            // shared record.
            health = MaxHealth;
            isAlive = true;
            isDead = false;
            dodgeTime = 0;
            standTime = 0f;
            duckTime = 0;
            attackTime = 0;
            // Restarts the behavior tree so no half-finished task carries over from a previous
            // life.
            task.Reset();
            isSpawning = true;
            modelAlpha = 1;
            yOffset = 0;

            // Multiplies the current animation scale instead of setting it. With a scale of 1 from
            // SetModel and speed 1.2, playback runs at 1.8.
            animationPlayer.AnimationScale *= 1.5f * speed;
            animationPlayer.StartClip(zombieModel.idle_clip, false);
            animationPlayer.loopAnimation = false;

            // Seeds the shared record at the spawn point with target, good position and position
            // all equal, and Valid set, so the first Update can take it.
            ZombieInfo.ZombieData data = gameMgr.zombieInfo.GetZombieInfo(zombieInfoIndex);
            data.position = data.goodPosition = data.target = position;
            data.attackDistance = 500;
            data.velocity = Vector3.Zero;
            data.direction = direction;
            data.isAlive = isAlive;
            data.speed = speed;
            data.scale = zombieModel.collisionScale;
            data.Valid = true;
            gameMgr.zombieInfo2.UpdateZombieInfo(zombieInfoIndex, data);

            DrawInfo.ClearDrawInfo(drawInfoIndex);

        }

        public override void Deactivate()
        {

        }

        public void SetSquadLos()
        {
            if (Squad != null)
            {
                Squad.SetLos();
            }
        }

        public bool CheckSquadHealth()
        {
            // A healer keeps treating its patient until the patient dies or passes 90% health, for
            // example at 95 of 100. Then the heal ray is switched off and false is returned.
            if (isHealing)
            {
                if (patient.maxHealth == 0)
                    return true;
                if (patient == null || !patient.IsAlive || (((float)patient.health / (float)patient.maxHealth) > 0.9f))
                {
                    isHealing = false;
                    patient = null;
                    rayHeal.Deactivate(gameMgr);
                    return false;
                }
                return true;
            }
            else
            {
                // A non-healer asks its squad for someone to heal, so a squad must be assigned on
                // this path.
                EnemyZombie ez = Squad.CheckSquadHealth(this);
                if (ez == null)
                    return false;
                else
                {
                    patient = ez;
                    isHealing = true;
                    return true;
                }
            }
        }

        protected bool CheckEnemy(BoundingBox bbox)
        {
            // Reports overlap with a living, spawned enemy that faces exactly the same direction
            // or is paused.
            foreach (CollisionModel model in gameMgr.Enemies)
            {
                if (model.modelType == ModelType.Enemy && model != this && model.IsAlive && model.IsSpawned)
                {
                    EnemyZombie enemy = (EnemyZombie)model;
                    if (enemy.direction == direction || enemy.IsPaused)
                    {
                        if (bbox.Intersects(enemy.EnemyBoundingBox))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }


        private PoseClip GetAttackPose()
        {
            // Picks one of three attack poses from the shared random source. attackIndex is kept
            // and MeleeAttack passes it on to the player's hit handling.
            attackIndex = gameMgr.newRandom % 3;
            switch (attackIndex)
            {
                case 0:
                    return zombieModel.attackPose0;
                case 1:
                    return zombieModel.attackPose1;
                default:
                    return zombieModel.attackPose2;
            }
        }

        float directionValue;  //used for all those angle calcs
        float attackValue;  //used for attack animations

        Vector3 directionVector;

        bool isTurning = false;
        public float spawnTime = 0;

        int attackIndex;

        Vector3 CheckTile(Vector3 position, bool playerLos, out bool valid)
        {

            valid = true;
            return Vector3.Zero;
        }

        public void SetDodge(Vector3 playerPosition)
        {
            // Casts rays from the enemy to both sides, perpendicular to the line to the player,
            // and picks a dodge side and target; the second ray is the Right side. Two clear
            // sides: a roll above 64 goes Right 1000 units, a second roll above 64 goes Left, and
            // otherwise the target is unchanged.
            zombieState = ZombieState.Dodging;
            Vector3 vToPlayer = playerPosition - position;
            vToPlayer.Y = 0;
            vToPlayer.Normalize();
            int value = gameMgr.newRandom;
            dodgeDirection = Vector3.Cross(vToPlayer, Vector3.Up);
            dodgeAngle = DodgeAngle.Left;
            Ray ray = new Ray(position, dodgeDirection);
            Vector3 hit, hit2;
            BSPLoader.Level.CollisionModel cModel;
            BSPLoader.Level.CollisionPlane cPlane;
            CollisionRoutines.CollisionType tChecker = CollisionRoutines.GetIntersect(ray, gameMgr.Level, out hit, out cPlane, out cModel);
            ray = new Ray(position, -dodgeDirection);
            CollisionRoutines.CollisionType t = CollisionRoutines.GetIntersect(ray, gameMgr.Level, out hit2, out cPlane, out cModel);
            float distance = Vector3.DistanceSquared(hit, position);
            float distance2 = Vector3.DistanceSquared(hit2, position);
            if (tChecker == CollisionRoutines.CollisionType.None && t == CollisionRoutines.CollisionType.None)
            {
                if (gameMgr.newRandom > 64)
                {
                    dodgeDirection = -dodgeDirection;
                    dodgeTarget = position + dodgeDirection * 1000;
                    dodgeAngle = DodgeAngle.Right;
                    return;
                }
                else if (gameMgr.newRandom > 64)
                {
                    dodgeTarget = position + dodgeDirection * 1000;
                    dodgeAngle = DodgeAngle.Left;
                    return;
                }
            }
            else if (tChecker == CollisionRoutines.CollisionType.None)
            {
                return;
            }
            else if (t == CollisionRoutines.CollisionType.None)
            {
                dodgeDirection = -dodgeDirection;
                dodgeTarget = Position + dodgeDirection * 1000;
                dodgeAngle = DodgeAngle.Right;
                return;
            }
            else
            {
                // Both sides blocked: when both walls are more than 200 units away the side is
                // random, else the enemy heads for the farther wall. At 150² to the left and 400²
                // to the right it goes Right, to hit2.
                if (distance > 200 * 200 && distance2 > 200 * 200)
                {
                    if (gameMgr.newRandom > 64)
                    {
                        dodgeDirection = -dodgeDirection;
                        dodgeTarget = hit2;
                        dodgeAngle = DodgeAngle.Right;
                        return;
                    }
                    else
                    {
                        dodgeTarget = hit;
                        dodgeAngle = DodgeAngle.Left;
                        return;
                    }
                }
                else
                {
                    if (distance < distance2)
                    {
                        dodgeDirection = -dodgeDirection;
                        dodgeTarget = hit2;
                        dodgeAngle = DodgeAngle.Right;
                        return;
                    }
                    else
                    {
                        dodgeTarget = hit;
                        dodgeAngle = DodgeAngle.Left;
                        return;
                    }
                }
            }
        }

        public void DoCollideAndUpdate(GameLevel level, float elapsed)
        {
            // Living enemies use ground drag and dead ones use air drag. Vertical speed is set
            // aside so collide-and-slide only moves the enemy horizontally.
            if (health > 0)
                velocity *= physicsParams.GroundDragFactor;
            else
                velocity *= physicsParams.AirDragFactor;
            float lastY = velocity.Y;
            velocity.Y = 0;
            Vector3 target = position + velocity * elapsed;
            
            // This is where attackDelay counts down; DoAttack reads it.
            attackDelay -= elapsed;
			
            Vector3 pos = CollideAndSlide(level, true, position, target);

            // Velocity is rebuilt from where the slide actually ended, so speed lost against walls
            // is dropped.
            Vector3 slideVelocity = pos - position;

            position = pos;
            // Keeps the velocity rebuild below and the landing speed further down from dividing by
            // zero on a zero-length frame.
            if (elapsed == 0)
                elapsed = 0.0001f;
            this.velocity = slideVelocity / elapsed;

            IsOnGround = false;


            Vector3 newPos2;
            BSPLoader.Level.CollisionPlane cplane;
            BSPLoader.Level.CollisionModel cmodel;
            float previousHeight = position.Y;

            // Living flyers have no vertical speed. Air-hint users fall with double gravity and a
            // double speed cap, and walkers fall with normal gravity, capped at MaxFallSpeed down
            // and half of it up.
            if (CanFly && health >= 0)
            {
                this.velocity.Y = 0;
            }
            else if (UseAirHints)
                this.velocity.Y = MathHelper.Clamp(lastY + physicsParams.GravityAcceleration * elapsed * 2, -physicsParams.MaxFallSpeed * 2, physicsParams.MaxFallSpeed * 2);
            else
                this.velocity.Y = MathHelper.Clamp(lastY + physicsParams.GravityAcceleration * elapsed, -physicsParams.MaxFallSpeed, physicsParams.MaxFallSpeed/2);

            velocity.X = MathHelper.Clamp(velocity.X, -physicsParams.MaxMoveSpeed, physicsParams.MaxMoveSpeed);
            velocity.Z = MathHelper.Clamp(velocity.Z, -physicsParams.MaxMoveSpeed, physicsParams.MaxMoveSpeed);

            position.Y += this.velocity.Y * elapsed;

            // The floor ray starts 20 units above the feet, so a floor slightly above them is
            // still found and the enemy is lifted onto it.
            CollisionRoutines.CollisionType t = CollisionRoutines.GetLevelIntersect(new Ray(position + new Vector3(0, 20, 0), Vector3.Down), 
                level, out newPos2, out cplane, out cmodel);
            if (t != CollisionRoutines.CollisionType.None)
            {
                if (position.Y < newPos2.Y)
                {
                    position.Y = newPos2.Y;
                    // On landing, vertical velocity becomes the rise rate of the snap itself, and
                    // the enemy is marked on the ground.
                    this.velocity.Y = ((position.Y - previousHeight) / elapsed);
                    IsOnGround = true;
                }
            }
        }

        public void DropToFloor(GameLevel level)
        {
            Vector3 newPos2;
            BSPLoader.Level.CollisionPlane cplane;
            BSPLoader.Level.CollisionModel cmodel;
            // Snaps straight to the floor below, with the same 20-unit lift as the physics step,
            // and clears vertical speed.
            CollisionRoutines.CollisionType t = CollisionRoutines.GetLevelIntersect(new Ray(position + new Vector3(0, 20, 0), Vector3.Down), 
                level, out newPos2, out cplane, out cmodel);
            if (t != CollisionRoutines.CollisionType.None)
            {
                position.Y = newPos2.Y;
                velocity.Y = 0;
                IsOnGround = true;
            }
        }

        public void CreatePathLinks()
        {
            // Walks the Target chain from the first node and fills in each node's Last link. For
            // A→B→C→A this gives B.Last=A, C.Last=B and, when the walk returns to the start,
            // A.Last=C. A chain ending in null leaves the start's Last unset.
            PathNode start = initialPathNode;
            PathNode nextNode = initialPathNode;
            PathNode node = initialPathNode.Target;
            while (node != start && node != null)
            {
                node.Last = nextNode;
                nextNode = node;
                node = node.Target;
            }
            if (node == start)
                start.Last = nextNode;
        }

        public PathNode FindShortestPath(PathNode current, Vector3 position)
        {
            // Steps forward through Target and backward through Last together until the two meet,
            // remembering the node nearest the position. Only the first step in the winning
            // direction is returned: current.Target, current.Last, or current when no other node
            // is nearer. A chain that ends before they meet gives null.
            int targetDirection = 0;
            PathNode target = current;
            for (PathNode forward = current.Target, backward = current.Last; forward != backward; forward = forward.Target, backward = backward.Last)
            {
                if (forward == null || backward == null)
                    return null;
                if (Vector3.DistanceSquared(forward.Position, position) < Vector3.DistanceSquared(target.Position, position))
                {
                    target = forward;
                    targetDirection = 1;
                }
                if (Vector3.DistanceSquared(backward.Position, position) < Vector3.DistanceSquared(target.Position, position))
                {
                    target = backward;
                    targetDirection = -1;
                }
            }
            switch (targetDirection)
            {
                case -1:
                    return current.Last;
                case 0:
                    return current;
                case 1:
                    return current.Target;
            }
            return null;

        }

        public bool lookAt(Vector3 targetPosition, TimeSpan ElapsedGameTime)
        {
            // Turns toward the target at a quarter turn per second. Facing is Atan2(X, Z), so 0
            // points along +Z. At 60 frames per second each step is about 0.026 radians.
            directionVector = targetPosition - Position;//pretty much determines where we want to go
            directionValue = (float)Math.Atan2(directionVector.X, directionVector.Z);
            float diff = CollisionModel.WrapAngle(directionValue - direction);

            // When the remaining angle is smaller than this frame's step, the facing snaps to the
            // target and true is returned; otherwise it only moves one step.
            if (Math.Abs(diff) < MathHelper.PiOver2 * (float)ElapsedGameTime.TotalSeconds)
            {
                direction = directionValue;
                {
                    return true;
                }
            }
            else
            {
                if (diff > 0)
                {
                    direction += MathHelper.PiOver2 * (float)ElapsedGameTime.TotalSeconds;
                }
                else
                {
                    direction -= MathHelper.PiOver2 * (float)ElapsedGameTime.TotalSeconds;
                }
            }
            return false;
        }

        public bool lookAtRange(Vector3 targetPosition, float angle, TimeSpan ElapsedGameTime)
        {
            // An injured enemy uses a tolerance of π/8 regardless of the angle passed in, so it
            // corrects its aim sooner.
            if (injuryTime > 0)
                angle = MathHelper.PiOver4 * 0.5f;
            directionVector = targetPosition - Position;//pretty much determines where we want to go
            directionValue = (float)Math.Atan2(directionVector.X, directionVector.Z);
            float diff = CollisionModel.WrapAngle(directionValue - direction);

            // Turning starts only once the error passes the tolerance. It then carries on until
            // the facing matches exactly, and true is returned on the frame that happens.
            if (Math.Abs(diff) > angle)
                isTurning = true;

            if (isTurning)
            {
                if (Math.Abs(diff) < MathHelper.PiOver2 * (float)ElapsedGameTime.TotalSeconds)
                {
                    direction = directionValue;
                    isTurning = false;
                    {
                        return true;
                    }
                }
                else
                {
                    if (diff > 0)
                    {
                        direction += MathHelper.PiOver2 * (float)ElapsedGameTime.TotalSeconds;
                    }
                    else
                    {
                        direction -= MathHelper.PiOver2 * (float)ElapsedGameTime.TotalSeconds;
                    }
                }
            }
            return false;
        }

        public void lookForward(TimeSpan ElapsedGameTime)
        {
            // Faces the direction of travel at an eighth of a turn per second. Speeds with a
            // squared length of 1 or less leave the facing alone.
            if (velocity.LengthSquared() > 1)
            {
                directionValue = (float)Math.Atan2(velocity.X, velocity.Z);//pretty much determines where we want to go
                float diff = CollisionModel.WrapAngle(directionValue - direction);

                if (Math.Abs(diff) < (float)(Math.PI / 4) * (float)ElapsedGameTime.TotalSeconds)
                {
                    direction = directionValue;
                }
                else
                {
                    if (diff > 0)
                    {
                        direction += (float)(Math.PI / 4) * (float)ElapsedGameTime.TotalSeconds;
                    }
                    else
                    {
                        direction -= (float)(Math.PI / 4) * (float)ElapsedGameTime.TotalSeconds;
                    }
                }
            }
        }

        public void UpdateMovement(ZombieInfo.ZombieData zInfo, TimeSpan ElapsedGameTime)
        {
            // Takes position, velocity and movement from the shared record, which is computed
            // elsewhere. Invalid records and dead enemies are skipped.
            if (!zInfo.Valid || Health < 0)
                return;
			position = zInfo.position;
			velocity = zInfo.velocity;
			movement = zInfo.movement;
			// A NaN position puts the enemy back at its start point with no velocity.
			if (float.IsNaN(position.X))
			{
				position = startPosition;
				velocity = Vector3.Zero;
			}

        }

        public bool FindHintNode(Vector3 targetPosition, float minDistanceSquared, float maxDistanceSquared)
        {
            // Picks the nearest enabled hint node at least the minimum distance from the target.
            // The enemy's own hint group is used when set, otherwise the level's nodes.
            HintNode select = null;
            float selectDistance = 0;
            HintNodeGroup group = (hintGroup != null) ? hintGroup : gameMgr.hintNodes;
            for (int i = 0; i < group.Count; i++)
            {
                if (group[i].Enabled)
                {
                    float distance = Vector3.DistanceSquared(group[i].Position, targetPosition);
                    if (distance >= minDistanceSquared)
                    {
                        if (select == null || (distance < selectDistance))
                        {
                            selectDistance = distance;
                            select = group[i];
                        }
                    }
                }
            }
            if (select != null)
            {
                CoverPosition = select.Position;
                return true;
            }
            return false;
        }
        public bool FindHintPosition(Vector3 targetPosition, float minDistanceSquared, float maxDistanceSquared)
        {
            HintNode select1 = null, select2 = null;
            float selectDistance1 = 0, selectDistance2 = 0; ;

            // A patrolling enemy that has not seen the player just uses its current path node.
            if (currentPathNode != null && !playerSeen)
            {
                CoverPosition = currentPathNode.Position;
                return true;
            }
            HintNodeGroup group = (hintGroup != null) ? hintGroup : gameMgr.hintNodes;
            for (int i = 0; i < group.Count; i++)
            {
                float distance = Vector3.DistanceSquared(group[i].Position, targetPosition);
                if (distance < minDistanceSquared)
                    continue;
                if (distance > maxDistanceSquared)
                    continue;

                // Keeps the two nearest nodes inside the distance ring; a new nearest node pushes
                // the old nearest into second place.
                if (select1 == null || (distance < selectDistance1))
                {
                    selectDistance2 = selectDistance1;
                    select2 = select1;
                    selectDistance1 = distance;
                    select1 = group[i];
                }
                else if (select2 == null || (distance < selectDistance2))
                {
                    selectDistance2 = distance;
                    select2 = group[i];
                }

            }
            if (select1 != null && select2 != null)
            {
                // Blends between the two nodes by how their squared distances compare. d1 100 and
                // d2 400 give 1 − 0.25 = 0.75, three quarters of the way toward the second; equal
                // distances give 0, the nearest node itself.
                float midpoint = 1 - (selectDistance1 / selectDistance2);
                CoverPosition = Vector3.Lerp(select1.Position, select2.Position, midpoint);
                return true;
            }
            else if (select1 != null)
            {
                CoverPosition = select1.Position;
                return true;
            }
            return false;
        }

        public void FindClosestNode()
        {
            // Walks the path from the first node and makes the nearest node current. The walk
            // stops at a null Target or when a node repeats, which ends loops.
            PathNode select = currentPathNode = InitialPathNode;
            float distance = Vector3.DistanceSquared(Position, InitialPathNode.Position);
            nodeList.Clear();
            nodeList.Add(select);
            for (PathNode node = InitialPathNode.Target; node != null; node = node.Target)
            {
                if (nodeList.Contains(node))
                    return;
                nodeList.Add(node);
                float d = Vector3.DistanceSquared(Position, node.Position);
                if (d < distance)
                {
                    distance = d;
                    currentPathNode = node;
                }
            }
        }

        public Vector3 GetCenter()
        {
            // Chooses the body point for this model type: the chest bone for 2 and 3, the eye bone
            // for 4, the first custom sphere's bone for 5, and the root for the rest.
            switch (EnemyModelType)
            {
                case 2:
                case 3:
                    return animationPlayer.WorldTransforms[zombieModel.chestBone].Translation;
                case 4:
                    return animationPlayer.WorldTransforms[zombieModel.eyeBone].Translation;
                case 5:
                    return animationPlayer.WorldTransforms[CustomCollisions[0].boneIndex].Translation;
                default:
                    return animationPlayer.WorldTransforms[0].Translation;
            }
        }


        public PlayerModel GetClosestPlayer()
        {
            return ClosestPlayer;
        }

        public Vector3 GetClosestPlayerPosition()
        {
            // Returns the origin when no player is near, so callers get a position either way.
            if (ClosestPlayer == null)
                return Vector3.Zero;
            return ClosestPlayer.PlayerPosition;
        }

        public bool FindNextNode(EnemyZombieBehaviors.EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            // At the end of a path the enemy is marked as having seen the player, which ends
            // patrolling, and false is returned.
            if (currentPathNode.Target == null)
            { playerSeen = true; return false; }
            // Moves on to the next node and walks there at 0.4 of its speed, with no stopping
            // distance.
            currentPathNode = currentPathNode.Target;
            zi.zInfo.target = currentPathNode.Position;
            zi.zInfo.attackDistance = 0;
            zi.zombie.MoveSpeed = 0.4f;
            zi.zombie.DoMoveAnimation((float)ElapsedGameTime.TotalSeconds);
            return true;
        }

        public void SpawnUnderlings(int count)
        {
            if (bossManager != null)
            {
                bossManager.screenEnemies = 6;
                bossManager.SpawnEnemies(0, 6, count);
            }
        }

        public bool TurnToNode(EnemyZombieBehaviors.EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            // Both turning helpers slow the enemy to 65% of its speed per call and hold it in
            // place while it turns toward the current path node. The lookAt result, true once
            // facing it, is returned.
            velocity *= 0.65f;
            if (currentPathNode == null)
                return false;
            zi.zInfo.target = position;
            zi.zInfo.attackDistance = 0;
            zi.zombie.MoveSpeed = 0;
            zi.zombie.DoMoveAnimation((float)ElapsedGameTime.TotalSeconds);
            return lookAt(currentPathNode.Position, ElapsedGameTime);
        }
        public bool TurnToTarget(EnemyZombieBehaviors.EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            velocity *= 0.65f;
            if (currentPathNode == null)
                return false;
            zi.zInfo.target = position;
            zi.zInfo.attackDistance = 0;
            zi.zombie.MoveSpeed = 0;
            zi.zombie.DoMoveAnimation((float)ElapsedGameTime.TotalSeconds);
            return lookAt(currentPathNode.Position, ElapsedGameTime);

        }

        public bool MoveToTarget(EnemyZombieBehaviors.EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            // Chases the closest player, stopping 200 units away, at 0.8 speed in arena mode and
            // 0.4 otherwise. The result is always false.
            zi.zInfo.target = GetClosestPlayerPosition();
            zi.zInfo.attackDistance = 200;
            if (GameSettings.ArenaMode)
                zi.zombie.MoveSpeed = 0.8f;
            else
                zi.zombie.MoveSpeed = 0.4f;
            zi.zombie.DoMoveAnimation((float)ElapsedGameTime.TotalSeconds);
            zi.zombie.lookAt(zi.zInfo.target, ElapsedGameTime);

            return false;
        }
        public bool Wait(EnemyZombieBehaviors.EnemyZombieInfo zi, TimeSpan ElapsedGameTime, BaseEntity target)
        {
            // Holds position and faces the given target, or the closest player when there is none.
            // The result is always false.
            zi.zInfo.target = Position;
            zi.zInfo.attackDistance = 0;
            if (GameSettings.ArenaMode)
                zi.zombie.MoveSpeed = 0.8f;
            else
                zi.zombie.MoveSpeed = 0.4f;
            zi.zombie.DoMoveAnimation((float)ElapsedGameTime.TotalSeconds);
            if (target != null)
                zi.zombie.lookAt(target.Position, ElapsedGameTime);
            else
                zi.zombie.lookAt(GetClosestPlayerPosition(), ElapsedGameTime); 

            return false;
        }
        public bool NodeReached(float distance)
        {
            if (currentPathNode == null)
                return false;
            // Compares squared distances, so the distance is squared here: 50 means within 50
            // units.
            if (Vector3.DistanceSquared(currentPathNode.Position, Position) < distance * distance)
                return true;
            return false;
        }

        public bool MoveToNode(EnemyZombieBehaviors.EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            bool reached = false;
            if (currentPathNode == null)
                return false;
            // Within 50 units the enemy stops and reports the node reached. Otherwise it walks
            // there at 0.4 times the node's Speed, when positive; Speed 1.5 gives 0.6. Arena mode
            // always uses 0.8.
            if (Vector3.DistanceSquared(currentPathNode.Position, Position) < 50 * 50)
            {
                zi.zInfo.target = Position;
                zi.zInfo.attackDistance = 0;
                zi.zombie.MoveSpeed = 0;
                reached = true;
            }
            else
            {
                zi.zInfo.target = currentPathNode.Position;
                zi.zInfo.attackDistance = 0;
                if (GameSettings.ArenaMode)
                    zi.zombie.MoveSpeed = 0.8f;
                else if (currentPathNode.Speed > 0)
                    zi.zombie.MoveSpeed = 0.4f * currentPathNode.Speed;
                else
                    zi.zombie.MoveSpeed = 0.4f;
            }
            zi.zombie.DoMoveAnimation((float)ElapsedGameTime.TotalSeconds);
            zi.zombie.lookAt(currentPathNode.Position, ElapsedGameTime); 

            return reached;
        }

        public void AddCustomCollision(string boneName, float radius, Vector3 direction, bool shielded)
        {
            CollisionSphere sphere = new CollisionSphere();
            // The bone is found by name on the current model, so spheres must be added after
            // SetModel, and Reset clears them.
            sphere.boneIndex = zombieModel.GetBoneIndex(boneName);
            sphere.radius = radius;
            sphere.direction = direction;
            sphere.shielded = shielded;
            CustomCollisions.Add(sphere);
        }

        /// <summary>
        /// None is another name for Miss.
        /// </summary>
        public enum HitType { Miss, Shield, Hit, None = Miss };

        public HitType CheckCustomCollision(Ray ray, out Vector3 hit)
        {
            hit = Vector3.Zero;
            // Model type 5: its shield is tested first. Then come the spheres whose facing opposes
            // the ray. A ray that hits nothing is still reported as Shield, so misses on this type
            // count as blocked.
            if (EnemyModelType == 5)
            {
                Matrix shieldTransform = animationPlayer.WorldTransforms[zombieModel.shieldBone];
                float dist;
                if (EnemyShield.Intersects(EnemyModelType, shieldTransform, ray, out dist))
                {
                    hit = ray.Position - ray.Direction * dist;
                    return HitType.Shield;
                }
                foreach (CollisionSphere sphere in CustomCollisions)
                {
                    // Only the root's rotation is kept, so a sphere's direction turns with the
                    // body but is not moved by its position.
                    Matrix transform = animationPlayer.WorldTransforms[0];
                    transform.Translation = Vector3.Zero;
                    Vector3 worldDirection = Vector3.Transform(sphere.direction, transform);
                    float test = Vector3.Dot(ray.Direction, worldDirection);
                    if (test > 0)
                        continue;
                    Vector3 position = animationPlayer.WorldTransforms[sphere.boneIndex].Translation;
                    float? collision = ray.Intersects(new BoundingSphere(position, sphere.radius));
                    if (collision.HasValue)
                    {                        
                        hit = ray.Position + ray.Direction * (float)collision;
                        return HitType.Hit;
                    }
                }
                return HitType.Shield;
            }
            else if (EnemyModelType == 4)
            {
                // Model type 4: the shield blocks only while shieldHealth is above zero. The body
                // test uses the model's second box placed at the enemy's position.
                BoundingBox bbox = new BoundingBox(zombieModel.ModelBoundingBox2.Min + position, zombieModel.ModelBoundingBox2.Max + position);
                float? collision = ray.Intersects(bbox);
                Matrix shieldTransform = animationPlayer.WorldTransforms[zombieModel.shieldBone];
                float dist;
                if (shieldHealth > 0 && EnemyShield.Intersects(EnemyModelType, shieldTransform, ray, out dist))
                {
                    hit = ray.Position - ray.Direction * dist;
                    return HitType.Shield;
                }
                if (collision.HasValue)
                {
                    hit = ray.Position + ray.Direction * (float)collision;
                    return HitType.Hit;
                }
            }
            return HitType.Miss;
        }

        public bool CheckCustomTriangleCollision(Ray ray, out Vector3 hit)
        {
            hit = Vector3.Zero;
            if (EnemyModelType == 5)
            {
                // Aims a fresh ray from the shooter at each sphere that faces it. A sphere hidden
                // behind the shield is skipped and the next is tried; the first sphere reached
                // without the shield in the way gives true.
                foreach (CollisionSphere sphere in CustomCollisions)
                {
                    Matrix transform = animationPlayer.WorldTransforms[0];
                    transform.Translation = Vector3.Zero;
                    Vector3 worldDirection = Vector3.Transform(sphere.direction, transform);
                    float test = Vector3.Dot(ray.Direction, worldDirection);
                    if (test > 0)
                        continue;
                    Vector3 position = animationPlayer.WorldTransforms[sphere.boneIndex].Translation;
                    Vector3 direction = Vector3.Normalize(position - ray.Position);
                    Matrix shieldTransform = animationPlayer.WorldTransforms[zombieModel.shieldBone];
                    Ray cRay = new Ray(ray.Position, direction);
                    float dist;
                    if (EnemyShield.Intersects(EnemyModelType, shieldTransform, cRay, out dist))
                    {
                        hit = cRay.Position - cRay.Direction * dist;
                        continue;
                    }
                    else
                    {
                        float? collision = cRay.Intersects(new BoundingSphere(position, sphere.radius));
                        if (collision.HasValue)
                        {
                            hit = cRay.Position + cRay.Direction * (float)collision;
                            return true;
                        }
                    }
                }
                return false;
            }
            else if (EnemyModelType == 4)
            {
                // For model type 4 the ray is aimed at the eye bone and succeeds unless the shield
                // is in the way; shieldHealth is not checked on this path.
                Matrix shieldTransform = animationPlayer.WorldTransforms[zombieModel.shieldBone];
                Vector3 position = animationPlayer.WorldTransforms[zombieModel.eyeBone].Translation;
                Vector3 direction = Vector3.Normalize(position - ray.Position);
                Ray cRay = new Ray(ray.Position, direction);
                float dist;
                if (EnemyShield.Intersects(EnemyModelType, shieldTransform, cRay, out dist))
                {
                    hit = cRay.Position - cRay.Direction * dist;
                    return false;
                }
                return true;
            }
            return false;
        }

        public bool CheckLOS(GameLevel level, PlayerModel player)
        {
            Vector3 hitTarget = Vector3.Zero;
            Vector3 LOSJump = Vector3.Up * 20;
            // A player outside the forward half-circle (more than a quarter turn off the facing)
            // is never seen. Otherwise the ray starts 20 units above the feet.
            Vector3 dir = player.PlayerPosition - Position;
            float directionValue = (float)Math.Atan2(dir.X, dir.Z);
            float diff = CollisionModel.WrapAngle(directionValue - direction);
            if (Math.Abs(diff) > MathHelper.PiOver2)
                return false;
            return gameMgr.CheckLOS(position + LOSJump, player.PlayerPosition, out hitTarget);

        }

        public bool CheckCoverLOS(Vector3 coverPosition, Vector3 targetPosition, float radius, bool LOS)
        {
            stopWatch.Reset();
            stopWatch.Start();
            Vector3 hitTarget = Vector3.Zero;
            if (LOS)
            {
                // Sight mode: a cover point within 20 units of the target counts as seeing it,
                // anything else needs a clear line. Cover mode rejects points that close.
                if (Vector3.DistanceSquared(coverPosition, targetPosition) < 20 * 20)
                    return true;
                else
                    return gameMgr.CheckLOS(coverPosition, targetPosition, out hitTarget);
            }
            else
            {
                if (Vector3.DistanceSquared(coverPosition, targetPosition) < 20 * 20)
                    return false;
                // Cover mode tests from both sides of the point, offset by radius at right angles
                // to the target line. Cover is good only when both lines are blocked; with radius
                // CoverHeight the probes sit 30 units to each side.
                Vector3 ninety = Vector3.Cross(targetPosition - coverPosition, Vector3.Up);
                ninety.Normalize();

                bool coverGood;
                if (gameMgr.CheckLOS(coverPosition - ninety * radius, targetPosition, out hitTarget))
                {
                    coverGood = false; //cover is bad
                }
                else if (gameMgr.CheckLOS(coverPosition + ninety * radius, targetPosition, out hitTarget))
                {
                    coverGood = false; //cover is bad
                }
                else
                    coverGood = true;//cover is good
                stopWatch.Stop();
                return coverGood;
            }
        }

        public bool FindAssault(float maxDistanceSquared, bool LOS)
        {
            if (initialPathNode != null)
            {
                // Sends the enemy to its first path node when it has one, and leaves CoverPosition
                // alone otherwise. The result is always true.
                CoverPosition = initialPathNode.Position;
            }

            return true;
        }

        public bool FindSJAssault(float maxDistanceSquared, Vector3 targetPosition)
        {
            HintNode select = null;
            float selectDistance = 0;
            Vector3 hitTarget;
            for(int i = 0; i < gameMgr.assaultNodes.Count; i++)
            {
                // Each assault node is flattened to the target's height and kept only within
                // range. It must also see the target from both sides, ShotHeight units out at
                // right angles, and the node nearest this enemy wins.
                Vector3 hint = gameMgr.assaultNodes[i].Position;
                hint.Y = targetPosition.Y;
                float distance = Vector3.DistanceSquared(hint, targetPosition);
                if (distance > maxDistanceSquared)
                    continue;
                Vector3 ninety = Vector3.Cross(targetPosition - hint, Vector3.Up);
                ninety.Normalize();
                if (gameMgr.CheckLOS(hint + ninety * EnemyZombie.ShotHeight, targetPosition, out hitTarget) &&
                    gameMgr.CheckLOS(hint + -ninety * EnemyZombie.ShotHeight, targetPosition, out hitTarget))
                {
                    float distanceFromMe = Vector3.DistanceSquared(hint, this.Position);
                    if(select == null || distanceFromMe < selectDistance)
                    {
                        selectDistance = distanceFromMe;
                        select = gameMgr.assaultNodes[i];
                    }
                }
            }
            if (select != null)
            {
                CoverPosition = select.Position;
                return true;
            }
            return false;
        }

        public bool FindHealCover()
        {
            Vector3 playerPosition = GetClosestPlayerPosition();
            Vector3 patientPosition = patient.animationPlayer.WorldTransforms[0].Translation;
            HintNode select = null;
            float selectDistance = 0f;
            // Outside arena mode this looks for cover with a clear line to the patient, where the
            // node is closer to the patient than to the player and farther from the player than
            // the patient is.
            float distancePlayerSquared = Vector3.DistanceSquared(playerPosition, patientPosition);
            if (!GameSettings.ArenaMode)
            {
                HintNodeGroup group = (hintGroup != null) ? hintGroup : gameMgr.hintNodes;
                for (int i = 0; i < group.Count; i++)
                {
                    float distanceCoverSquared = Vector3.DistanceSquared(group[i].Position, patientPosition);
                    float distancePlayerCoverSquared = Vector3.DistanceSquared(group[i].Position, playerPosition);
                    float distanceCoverFromMe = Vector3.DistanceSquared(group[i].Position, position);
                    if (distanceCoverSquared < distancePlayerCoverSquared && distancePlayerSquared < distancePlayerCoverSquared)
                    {
                        // Among valid nodes the one farthest from the healer is kept.
                        if (select == null || selectDistance < distanceCoverFromMe)
                        {
                            if (CheckCoverLOS(group[i].Position, patientPosition, 0, true))
                            {
                                select = group[i];
                                selectDistance = distanceCoverFromMe;
                            }
                        }
                    }
                }
            }
            if (select != null && !GameSettings.ArenaMode)
            {
                CoverPosition = select.Position;
                CoverCorrect = true;
                return true;
            }
            else
            {
                // With no cover, or in arena mode, the healer heads for the patient itself,
                // CoverCorrect is false, and false is returned even though CoverPosition was set.
                CoverPosition = patient.Position;
                CoverCorrect = false;
                return false;
            }
        }

        public bool FindEvade(Vector3 targetPosition, float minDistanceSquared, float maxDistanceSquared, float maxTargetDistance)
        {
            HintNode select = null;
            float selectDistance = 0;
            float targetDistance = 0;
            Vector3 myPos = position;
            // Heights are flattened to the target's so only ground distance counts. The first node
            // seeds the choice.
            myPos.Y = targetPosition.Y;

            HintNodeGroup group = (hintGroup != null) ? hintGroup : gameMgr.hintNodes;
            for (int i = 0; i < group.Count; i++)
            {
                Vector3 tgtPos = group[i].Position;
                tgtPos.Y = targetPosition.Y;
                float distance = Vector3.DistanceSquared(tgtPos, myPos);
                float distanceFromTarget = Vector3.DistanceSquared(tgtPos, targetPosition);
                if (select == null)
                {
                    targetDistance = distanceFromTarget;
                    selectDistance = distance;
                    select = group[i];
                }
                else if (targetDistance < minDistanceSquared)
                {
                    if (distanceFromTarget > targetDistance)
                    {
                        targetDistance = distanceFromTarget;
                        selectDistance = distance;
                        select = group[i];
                    }
                }
                else
                    if (distanceFromTarget > minDistanceSquared && distance < selectDistance)
                    {
                        targetDistance = distanceFromTarget;
                        selectDistance = distance;
                        select = group[i];
                    }
            }
            if (select != null)
            {
                CoverPosition = select.Position;
                return true;
            }

            return false;
        }
        public bool FindCover(Vector3 targetPosition, float minDistanceSquared, float maxDistanceSquared, float maxTargetDistance, bool LOS)
        {
            Vector3 oldCover = CoverPosition;
            HintNode select1 = null;
            float selectDistance1 = 0;
            HintNode select2 = null;
            float selectDistance2 = 0;
            Vector3 myPos = position;
            myPos.Y = targetPosition.Y;
            float playerDistance = Vector3.DistanceSquared(myPos, targetPosition);
            HintNodeGroup group = (hintGroup != null) ? hintGroup : gameMgr.hintNodes;
            for (int j = 0; j < group.Count; j++)
            {
                Vector3 tgtPos = group[j].Position;
                tgtPos.Y = targetPosition.Y;
                // Skips nodes within about 28 units of the current cover; 800 is a squared
                // distance. Also skipped: nodes too close to the target and, when
                // maxTargetDistance is positive, nodes farther than that squared distance from it.
                if (Vector3.DistanceSquared(CoverPosition, group[j].Position) < 800)
                    continue;
                if (Vector3.DistanceSquared(targetPosition, group[j].Position) < minDistanceSquared)//old cover is too close
                    continue;
                float distancePlayerCoverSquared = Vector3.DistanceSquared(tgtPos, targetPosition);//new position of the cover
                if (maxTargetDistance > 0 && distancePlayerCoverSquared > maxTargetDistance)
                    continue;
                float distanceCoverFromMe = Vector3.DistanceSquared(tgtPos, myPos);//my position
                bool curCoverLOS = false;
                bool positionAlready = false;
                bool gotMaxLOS = false;
                bool maxLOSInit = false;

                // The first choice is a node that is both closer to this enemy and closer to the
                // target than the enemy-to-target distance, an advancing position. It must pass
                // the squad's cover check and the cover line test, and the nearest such node wins.
                if (distanceCoverFromMe < playerDistance && distancePlayerCoverSquared < playerDistance)
                {
                    if(select1 == null || distanceCoverFromMe < selectDistance1)
                    {
                        // The squad check is skipped when the node is the current cover or there
                        // is no squad.
                        gotMaxLOS = (oldCover == tgtPos || Squad == null || Squad.CheckCover(this, group[j].Position));
                        maxLOSInit = true;
                        if (gotMaxLOS && CheckCoverLOS(tgtPos, targetPosition, CoverHeight, LOS))
                        {
                            selectDistance1 = distanceCoverFromMe;
                            select1 = group[j];
                            curCoverLOS = positionAlready = true;
                        }
                        else
                             positionAlready = true;
                    }
                }
                // Second choice: the nearest node merely closer to this enemy than the target is,
                // passing the same squad and cover tests. Results already worked out above are
                // reused instead of being tested again.
                if (select2 != null && distanceCoverFromMe >= selectDistance2)
                    continue;
                if (distanceCoverFromMe < playerDistance)
                {
                    if (!positionAlready)
                    {
                        curCoverLOS = CheckCoverLOS(tgtPos, targetPosition, CoverHeight, LOS);
                    }
                    if (!maxLOSInit)
                    {
                        gotMaxLOS = (oldCover == tgtPos || Squad == null || Squad.CheckCover(this, group[j].Position));
                    }
                    if (gotMaxLOS)
                    {
                        if (curCoverLOS)
                        {
                            selectDistance2 = distanceCoverFromMe;
                            select2 = group[j];
                        }
                    }
                }
            }

            // An advancing node is preferred; the second choice is used only when no advancing
            // node was found.
            if (select1 != null)
            {

                CoverPosition = select1.Position;
                return true;
            }
            else if (select2 != null)
            {
                CoverPosition = select2.Position;
                return true;
            }
            return false;
        }

        public void SetShadowParams()
        {
            Vector3 newIntersect;
            float xz;
            BSPLoader.Level.CollisionPlane cIntersect;
            // Casts down from 20 units above the feet. The floor height and plane feed DrawShadow,
            // and a null height there means no shadow.
            Ray ray2 = new Ray(position + new Vector3(0, 20, 0), Vector3.Down);
            CollisionRoutines.CollisionType type = CollisionRoutines.GetIntersect(ray2, gameMgr.Level, out newIntersect, out xz, out cIntersect);
            if (type != CollisionRoutines.CollisionType.None)
            {
                shadowIntersect = xz - 20;
                shadowPlane = cIntersect.plane;
            }
            else
            {
                shadowIntersect = null;
            }
            // The shadow bounds are the bounding box's XZ rectangle, min X and Z followed by max X
            // and Z.
            shadowBounds.X = this.EnemyBoundingBox.Min.X;
            shadowBounds.Y = this.EnemyBoundingBox.Min.Z;
            shadowBounds.Z = this.EnemyBoundingBox.Max.X;
            shadowBounds.W = this.EnemyBoundingBox.Max.Z;
        }

        public static bool IsSecondInFOVofFirst(Vector3 posFirst, float direction, Vector3 posSecond, float fov)
        {
            // True when the second point lies within fov radians either side of the facing. fov
            // π/2 gives a half-circle in front.
            Vector3 vTarget = posSecond - posFirst;

            float aimDirection = (float)Math.Atan2(vTarget.X, vTarget.Z);

            float difference = MathHelper.WrapAngle(direction - aimDirection);

            if (difference < fov && difference > -fov) return true;
            else return false;
        }

        public float ShieldTime
        {
            get { return shieldTime; }
            set { shieldTime = value; }
        }

        float shieldPose;
        float shieldTime = 0;

        public void PointShield(Vector3 target, TimeSpan ElapsedGameTime)
        {
            // An injured enemy that cannot fire keeps its shield raised for 5 seconds; otherwise
            // the timer runs down. During a melee attack the pose is left where it is.
            if (injuryTime > 0 && !CanFire())
                shieldTime = 5;
            else
                shieldTime -= (float)ElapsedGameTime.TotalSeconds;

            float angle;
            if (attackType == AttackType.Melee)
            {
                return;
            }
            float speed;
            // While raised, the shield pose follows the angle to the target, from −1 to 1 across
            // ±90°: a target 45° to one side gives ±0.5. Otherwise it sinks to a rest value of
            // −0.4 at half the speed.
            if (shieldTime > 0)
            {
                speed = (float)ElapsedGameTime.TotalSeconds * 2;
                Vector3 diff = target - position;
                float directionValue = (float)Math.Atan2(diff.X, diff.Z);
                float directionDiff = MathHelper.WrapAngle(direction - directionValue);
                if (directionDiff > MathHelper.PiOver2)
                {
                    angle = -1;
                }
                else if (directionDiff < -MathHelper.PiOver2)
                {
                    angle = 1;
                }
                else
                {
                    angle = -directionDiff / MathHelper.PiOver2;
                }
            }
            else
            {
                speed = (float)ElapsedGameTime.TotalSeconds;
                angle = -.4f;
            }
            // Steps the pose toward the goal by at most this frame's speed and snaps when closer
            // than that, so it never overshoots.
            if (Math.Abs(angle - shieldPose) < speed)
                shieldPose = angle;
            else if (shieldPose < angle)
                shieldPose += speed;
            else
                shieldPose -= speed;
        }

        float aimPose;
        Vector3 aimDirection;

        public void PointGun(Vector3 target, TimeSpan ElapsedGameTime)
        {
            // Aim is measured from the gun bone. A target more than 90° off the facing sets the
            // aim pose to center, and the pose moves at up to 5 units per second.
            float speed = (float)ElapsedGameTime.TotalSeconds * 5;
            aimDirection = target - animationPlayer.GetWorldTransform(zombieModel.gunBone).Translation;
            float directionValue = (float)Math.Atan2(aimDirection.X, aimDirection.Z);
            float directionDiff = MathHelper.WrapAngle(direction - directionValue);
            float angle;
            if (Math.Abs(directionDiff) > MathHelper.PiOver2)
            {
                angle = 0;
            }
            else
            {
                angle = -directionDiff / MathHelper.PiOver2;
            }

            if (Math.Abs(angle - aimPose) < speed)
                aimPose = angle;
            else if (aimPose < angle)
                aimPose += speed;
            else
                aimPose -= speed;
        }

        public void DoIdleAnimation(float elapsed)
        {
            // DoIdleAnimation, DoRiseAnimation and DoMoveAnimation use the standing gun height;
            // DoDuckAnimation lowers it to 20.
            zombieModel.GunOffset = FlyShotHeight;
            // Pose movement raises the idle weight at 10 per second, reaching 1 in a tenth of a
            // second. Otherwise a clip plays: run when there is no idle clip, else idle.
            if (UsePoseMovement && ZombieModel.idlePose != null)
            {
                EnablePoseMovement = true;
                idleSelect += elapsed * 10;
                if (idleSelect > 1)
                    idleSelect = 1;
            }
            else
            {
                if (no_idle_clip)
                {
                    AnimationPlayer.StartClip(ZombieModel.run_clip);
                    AnimationPlayer.loopAnimation = true;
                }
                else
                {
                    AnimationPlayer.StartClip(ZombieModel.idle_clip);
                    AnimationPlayer.loopAnimation = loop_idle_clip;
                }
            }
        }

        public void DoDieAnimation()
        {
            idleSelect = 0;
            EnablePoseMovement = false;
            // Models without a death clip fall back to the idle clip.
            if (zombieModel.die_clip != null)
            {
                AnimationPlayer.StartClip(ZombieModel.die_clip);
                AnimationPlayer.loopAnimation = false;
            }
            else
            {
                AnimationPlayer.StartClip(ZombieModel.idle_clip);
                AnimationPlayer.loopAnimation = loop_idle_clip;
            }
        }
        public bool DoDuckAnimation()
        {
            idleSelect = 0;
            zombieModel.GunOffset = 20;
            EnablePoseMovement = false;
            // isDucking is set only when a duck clip exists. It lowers a shielded enemy's bounding
            // box and moves the CheckLOS origin down to cover height.
            if (zombieModel.duck_clip != null)
            {
                AnimationPlayer.StartClip(ZombieModel.duck_clip);
                AnimationPlayer.loopAnimation = false;
                isDucking = true;
            }
            else
            {
                AnimationPlayer.StartClip(ZombieModel.idle_clip);
                AnimationPlayer.loopAnimation = loop_idle_clip;
                isDucking = false;
            }
            return isDucking;
        }
        
        public bool HasRiseAnimation()
        {
            return (zombieModel.rise_clip != null);
        }
        public bool DoDuckHitAnimation()
        {
            if (zombieModel.crouchhit_clip != null)
            {
                AnimationPlayer.StartClip(ZombieModel.crouchhit_clip);
                AnimationPlayer.loopAnimation = false;
                return true;
            }
            else
            {
                return false;
            }
        }

        public void ShieldHit(Vector3 hit, int damage, int soundId, float soundVolume)
        {
            // Only model type 4 has a breakable shield. Damage to a shield already at zero does
            // nothing, and the break effects play on the hit that takes it to zero or below.
            if (EnemyModelType != 4)
                return;
            if (shieldHealth <= 0)
                return;
            shieldHealth = shieldHealth - damage;
            if (shieldHealth <= 0)
            {
                SoundManager.Play(gameMgr, zombieModel.metalHitSoundId, soundVolume);
                gameMgr.ParticleMgr.AddShieldExplosion(hit, 0);
                gameMgr.ParticleMgr.AddGreenExplosion(hit, velocity, 0);
                gameMgr.ParticleMgr.AddSparks(hit, Vector3.Zero, false);
            }
            // lastHit lasts until the behavior tree has run once in Update, which clears it
            // afterward.
            lastHit = true;
        }

        public void DoRiseAnimation()
        {
            zombieModel.GunOffset = FlyShotHeight;
            if (zombieModel.rise_clip != null)
            {
                AnimationPlayer.StartClip(ZombieModel.rise_clip);
                AnimationPlayer.loopAnimation = false;
            }
            else
            {
                AnimationPlayer.StartClip(ZombieModel.idle_clip);
                AnimationPlayer.loopAnimation = loop_idle_clip;
            }
        }
        public void DoMoveAnimation(float elapsed)
        {
            zombieModel.GunOffset = FlyShotHeight;
            idleSelect -= elapsed * 10;
            if (idleSelect < 0)
                idleSelect = 0;
            // previousPosition is taken at the start of Update, before UpdateMovement, so this
            // compares this frame's movement. Moving more than 0.5 units on the ground (0.25
            // squared) runs; otherwise the enemy idles.
            Vector3 prevPos = previousPosition;
            Vector3 pos = position;
            prevPos.Y = pos.Y = 0;
            if (UsePoseMovement)
            {
                EnablePoseMovement = true;
                AnimationPlayer.StartClip(ZombieModel.idle_clip);
                AnimationPlayer.loopAnimation = loop_idle_clip;
            }
            else
            {
                if (Vector3.DistanceSquared(prevPos, pos) > 0.25f || no_idle_clip)
                {
                    AnimationPlayer.StartClip(ZombieModel.run_clip);
                    AnimationPlayer.loopAnimation = true;
                }
                else
                {
                    AnimationPlayer.StartClip(ZombieModel.idle_clip);
                    AnimationPlayer.loopAnimation = loop_idle_clip;
                }
            }
        }

        bool isRunning = false;
        int runCount = 0;
        bool runMerge = false;

        private void UpdatePoseValues(float elapsed, Vector3 velocity)
        {
            // Blend weights change at 6 per second. Below speed 1 the enemy settles into idle.
            float speed = velocity.Length();
            float deltaSelect = elapsed * 6;

            if (speed < 1)
            {
                isRunning = false;
                moveForwardSelect -= deltaSelect;
                if (moveForwardSelect < 0)
                    moveForwardSelect = 0;
                moveSideSelect -= deltaSelect;
                if (moveSideSelect < 0)
                    moveSideSelect = 0;
                idleSelect += deltaSelect;
                if (idleSelect > 1)
                    idleSelect = 1;

                runCount = 0;
            }
            else
            {
                Vector3 forwardDirection = Vector3.Normalize(velocity);
                Vector3 rightDirection = Vector3.Cross(forwardDirection, Vector3.Up);

                idleSelect -= deltaSelect;
                if (idleSelect < 0)
                    idleSelect = 0;

                // The forward and side weights come from the dot products of the facing target
                // direction (directionVector, set by the look methods) with the velocity and its
                // right-hand normal.
                float forwardDot = Vector3.Dot(Vector3.Normalize(directionVector), forwardDirection);
                float sideDot = Vector3.Dot(Vector3.Normalize(directionVector), rightDirection);
                // runCount works as a delay: it rises each frame above speed 100 when the model
                // has run poses and falls otherwise, clamped to 0–10. Running starts only above 5,
                // and runMerge is true on the frame the mode flips, so the animation player blends
                // the change.
                if (zombieModel.runfPose != null && speed > 100)
                    runCount++;
                else
                    runCount--;
                if (Math.Abs(moveForwardSelect - forwardDot) < deltaSelect)
                {
                    moveForwardSelect = forwardDot;
                }
                else if (moveForwardSelect < forwardDot)
                {
                    moveForwardSelect += deltaSelect;
                }
                else
                {
                    moveForwardSelect -= deltaSelect;
                }

                if (Math.Abs(moveSideSelect - sideDot) < deltaSelect)
                {
                    moveSideSelect = sideDot;
                }
                else if (moveSideSelect < sideDot)
                {
                    moveSideSelect += deltaSelect;
                }
                else
                {
                    moveSideSelect -= deltaSelect;
                }
                runCount = (int)MathHelper.Clamp(runCount, 0, 10);
                if (runCount > 5)
                {
                    runMerge = !isRunning;
                    isRunning = true;
                    if (moveForwardSelect >= 0)
                        backFrontPose = zombieModel.runfPose;
                    else
                        backFrontPose = zombieModel.runbPose;
                    if (moveSideSelect >= 0)
                        leftRightPose = zombieModel.runrPose;
                    else
                        leftRightPose = zombieModel.runlPose;
                    // The step cycle moves by speed/120 per second when running: at speed 240 and
                    // 60 frames per second that is 0.033 per frame, a full cycle in half a second.
                    // Walking uses speed/80.
                    float movement = speed * elapsed * PoseMovementScale / 120;
                    movePoseValue += movement;
                }
                else
                {
                    runMerge = isRunning;
                    isRunning = false;
                    if (moveForwardSelect >= 0)
                        backFrontPose = zombieModel.walkfPose;
                    else
                        backFrontPose = zombieModel.walkbPose;
                    if (moveSideSelect >= 0)
                        leftRightPose = zombieModel.walkrPose;
                    else
                        leftRightPose = zombieModel.walklPose;
                    float movement = speed * elapsed * PoseMovementScale / 80;
                    movePoseValue += movement;
                }
            }
            float ff = Math.Abs(moveForwardSelect);
            float ss = Math.Abs(moveSideSelect);
            // Keeps the two weights summing to at most 1: 0.8 and 0.6 become about 0.571 and
            // 0.429.
            if (ff + ss > 1)
            {
                moveForwardSelect /= ff + ss;
                moveSideSelect /= ff + ss;
            }
            if (movePoseValue > 1)
            {
                movePoseValue--;
            }
        }

        private void UpdateForwardPoseValues(float elapsed, Vector3 velocity)
        {
            // Variant used by model type 5: only the forward walk pose, with its weight ramping to
            // 1 once speed has stayed at 10 or more long enough for runCount to pass 5. The cycle
            // moves by speed/50.
            float speed = velocity.Length();
            float deltaSelect = elapsed * 6;
            backFrontPose = zombieModel.walkPose;
            leftRightPose = null;

            moveSideSelect = 0;
            if (speed < 10)
                runCount--;
            else
                runCount++;

            runCount = (int)MathHelper.Clamp(runCount, 0, 10);
            if (runCount > 5)
            {
                isRunning = true;
                moveForwardSelect += deltaSelect;
                if (moveForwardSelect > 1)
                    moveForwardSelect = 1;
            }
            else
            {
                isRunning = false;
                moveForwardSelect -= deltaSelect;
                if (moveForwardSelect < 0)
                    moveForwardSelect = 0;
            }
            float amount = speed * elapsed * PoseMovementScale / 50;
            movePoseValue += amount;

            if (movePoseValue > 1)
            {
                movePoseValue--;
            }
        }

        public bool CanThrowGrenade()
        {
            // Needs grenades, no cooldown, and a grenade weapon ready to fire.
            if (!HasGrenades)
                return false;
            if (grenadeDelayTime > 0)
                return false;
            return gameMgr.grenades.CanFire;
        }

        float grenadeDelayTime = 0f;

        public void ThrowGrenade(Matrix source, Vector3 target, TimeSpan ElapsedGameTime)
        {
            // Uses up one grenade; at zero none are left.
            GrenadeCount--;
            if (GrenadeCount < 1)
            {
                HasGrenades = false;
            }

            Matrix weaponMat = WeaponGrenade.weaponMatrix * source;

            // The throw direction is flattened, tilted to a fixed 0.3 upward before normalizing,
            // and scaled by the distance. A target 500 units straight ahead gives about (0.958,
            // 0.287) × 500.
            Vector3 SightDirection = target - weaponMat.Translation;
            SightDirection = Vector3.Normalize(SightDirection);
            SightDirection.Y = .3f;
            SightDirection.Normalize();

            float distance = (float)Vector3.Distance(weaponMat.Translation, target);
            SightDirection = SightDirection * distance;

            IsThrowingGrenade = false;
            ActionTime = 0f;
            // Seven seconds must pass before CanThrowGrenade allows another throw.
            grenadeDelayTime = 7f;
            gameMgr.grenades.GetFire(WeaponBase.Source.Enemy, this, 0, (float)ElapsedGameTime.TotalSeconds, source, Vector3.Zero,
                SightDirection);
        }

        /// <summary>
        /// Melee phase: 0 idle, 1 swinging before the hit lands, 2 after the hit until the swing
        /// ends.
        /// </summary>
        public int MeleeAttackFlag = 0;

        public void StartMeleeAttack()
        {
            attackValue = 0;
            attackPose = GetAttackPose();
            SoundManager.Play(gameMgr, zombieModel.swordSwingId);
        }

        public bool IgnoreLOS = false;

        public bool MeleeAttack(TimeSpan ElapsedGameTime, PlayerModel player)
        {
            // A swing starts only when the player is within attackDistance on the ground; the
            // starting call returns false.
            if (MeleeAttackFlag == 0)
            {
                Vector3 player_position = player.PlayerPosition;
                Vector3 my_position = position;
                player_position.Y = my_position.Y;
                if (Vector3.DistanceSquared(player_position, my_position) < attackDistance * attackDistance)
                {
                    attackValue = 0;
                    attackPose = GetAttackPose();
                    MeleeAttackFlag = 1;
                }
                return false;
            }

            // The swing runs from 0 to 1 at attackScale per second. Damage lands once when it
            // passes 0.5, so with a scale of 1 the blow lands after half a second and the swing
            // ends after one.
            attackValue += (float)ElapsedGameTime.TotalSeconds * attackScale;
            if (attackValue > 0.5f && MeleeAttackFlag == 1)
            {
                SoundManager.Play(gameMgr, zombieModel.swordHitId);
                int damage = 100;
                player.weaponsFire((player.PlayerPosition - Position) * 2, damage, false,
                    player.PlayerPosition + new Vector3(0, FlyShotHeight, 0), WeaponBase.AttackType.Melee, attackIndex,
                    position + new Vector3(0, FlyShotHeight, 0));
                MeleeAttackFlag = 2;
            }
            if (attackValue >= 1f)
            {
                attackValue = 0;
                attackPose = null;
                MeleeAttackFlag = 0;
            }
            // The attack pose is applied here as well as in Update; after the swing ends the pose
            // is null, so Update stops adding it.
            animationPlayer.SetPoseClip(attackPose, attackValue);
            return true;
        }

        public bool BossMeleeAttack(TimeSpan ElapsedGameTime, PlayerModel player)
        {
            // Boss swing: it starts without a range check, always with the first attack pose.
            if (MeleeAttackFlag == 0)
            {
                attackValue = 0;
                attackPose = zombieModel.attackPose0;
                MeleeAttackFlag = 1;
                return false;
            }

            attackValue += (float)ElapsedGameTime.TotalSeconds * attackScale;
            // Damage of 400 lands at 0.3 of the swing, with knockback along the flat line to the
            // player and 0.5 upward, times 800.
            if (attackValue > 0.3f && MeleeAttackFlag == 1)
            {
                SoundManager.Play(gameMgr, zombieModel.swordHitId);
                int damage = 400;
                Vector3 pos = player.PlayerPosition - Position;
                pos.Y = 0;
                pos.Normalize();
                pos.Y = .5f;
                player.weaponsFire(pos * 800, damage, false,
                    player.PlayerPosition + new Vector3(0, 60, 0), WeaponBase.AttackType.BossMelee,
                    position + new Vector3(0, 60, 0));
                MeleeAttackFlag = 2;
            }
            if (attackValue >= 1f)
            {
                attackValue = 0;
                attackPose = null;
                // Ten-second melee cooldown; DoAttackorMelee waits for meleeTime to drop below
                // zero.
                meleeTime = 10;
                MeleeAttackFlag = 0;
            }
            animationPlayer.SetPoseClip(attackPose, attackValue);
            return true;
        }

        public bool DoHeal(EnemyZombie patient, Vector3 healTarget, bool enabled, TimeSpan ElapsedGameTime)
        {
            Vector3 playerPosition = GetClosestPlayerPosition();
            // The heal ray starts from the gun bone. While it fires the attack pose rises at 4 per
            // second to 1, and it falls back at 2 per second.
            Vector3 gunOffset = animationPlayer.WorldTransforms[zombieModel.gunBone].Translation;
            rayHeal.Update(this, enabled, gunOffset, patient, healTarget, playerPosition, ElapsedGameTime);
            if (rayHeal.isShooting)
            {
                attackPose = zombieModel.attackPose0;
                attackValue += (float)ElapsedGameTime.TotalSeconds * 4;
                if (attackValue > 1)
                {
                    attackValue = 1;
                }
            }
            else
            {
                attackValue -= (float)ElapsedGameTime.TotalSeconds * 2;
                if (attackValue < 0)
                    attackValue = 0;
            }
            return true;
        }

        public bool DoAttack(Vector3 playerPosition, bool enabled, TimeSpan ElapsedGameTime)
        {
            // Firing is held back by a pending attack delay, and by less than 2 seconds of sight
            // unless IgnoreLOS is set. The attack still updates with firing off, so beams and
            // bursts wind down.
            if (attackDelay > 0)
                enabled = false;
            if (playerLOSTime < 2 && !IgnoreLOS)
                enabled = false;
            // Raises the aim point by AttackOffset, 45 after Initialize.
            playerPosition.Y += AttackOffset;
            bool fired = false;
            if (rangedAttackType == BaseAttack.RangedAttackTypes.Lightning && health >= 0)
            {
                Vector3 gunOffset = animationPlayer.WorldTransforms[zombieModel.gunBone].Translation;
                if (lightningAttack.Update(this, gameMgr.camera2, enabled, gunOffset, playerPosition, ElapsedGameTime))
                    fired = true;
            }
            if (rangedAttackType == BaseAttack.RangedAttackTypes.Plasma || rangedAttackType == BaseAttack.RangedAttackTypes.PlasmaBurst)
            {
                if (health >= 0)
                {
                    Vector3 gunOffset = animationPlayer.WorldTransforms[zombieModel.gunBone].Translation;
                    if (plasmaAttack.Update(this, enabled, gunOffset, playerPosition, ElapsedGameTime))
                        fired = true;
                    if (plasmaAttack.isShooting)
                    {
                        attackValue += (float)ElapsedGameTime.TotalSeconds * 4;
                        if (attackValue > 1)
                        {
                            attackValue = 1f;
                        }
                    }
                    else
                    {
                        attackValue -= (float)ElapsedGameTime.TotalSeconds * 2;
                        if (attackValue < 0)
                            attackValue = 0;
                    }
                }
            }
            // Fire ramps the attack pose to 0.75 while shooting. After shooting it plays on to 1
            // and resets to 0, finishing the motion.
            if (rangedAttackType == BaseAttack.RangedAttackTypes.Fire && health >= 0)
            {
                Vector3 gunOffset = animationPlayer.WorldTransforms[zombieModel.gunBone].Translation;
                if (fireAttack.Update(this, enabled, gunOffset, playerPosition, ElapsedGameTime))
                    fired = true;
                if (fireAttack.isShooting)
                {
                    attackValue += (float)ElapsedGameTime.TotalSeconds * 2;
                    if (attackValue > 0.75f)
                    {
                        attackValue = .75f;
                    }
                }
                else if (attackValue > 0 && attackValue < 1)
                {
                    attackValue += (float)ElapsedGameTime.TotalSeconds * 2;
                    if (attackValue >= 1)
                    {
                        attackValue = 0.0f;
                    }
                }
                else
                {
                    attackValue = 0;
                }
            }
            if (rangedAttackType == BaseAttack.RangedAttackTypes.FireBurst && health >= 0)
            {
                // The burst fires from three separate gun bones.
                Vector3 gun1 = animationPlayer.WorldTransforms[zombieModel.gunBone1].Translation;
                Vector3 gun2 = animationPlayer.WorldTransforms[zombieModel.gunBone2].Translation;
                Vector3 gun3 = animationPlayer.WorldTransforms[zombieModel.gunBone3].Translation;
                if (fireAttack.UpdateBurst(this, enabled, gun1, gun2, gun3, playerPosition, ElapsedGameTime))
                    fired = true;
            }
            if (rangedAttackType == BaseAttack.RangedAttackTypes.Ray && health >= 0)
            {
                Vector3 gunOffset = animationPlayer.WorldTransforms[zombieModel.gunBone].Translation;
                if (rayAttack.Update(this, enabled, gunOffset, playerPosition, ElapsedGameTime))
                    fired = true;
            }
            if (rangedAttackType == BaseAttack.RangedAttackTypes.Spawn && health >= 0)
            {
                Vector3 gunOffset = animationPlayer.WorldTransforms[zombieModel.gunBone].Translation;
                if (spawnAttack.Update(this, enabled, gunOffset, playerPosition, ElapsedGameTime))
                    fired = true;
            }
            return fired;
        }

        public bool DoAttackorMelee(PlayerModel player, bool enabled, TimeSpan ElapsedGameTime)
        {
            // Melee is chosen while a swing is under way, or when the cooldown has run out and the
            // player is within 220 units. The ranged attack is updated with firing off so it stops
            // cleanly.
            if (MeleeAttackFlag != 0 || (meleeTime < 0 &&
                Vector3.DistanceSquared(player.Position, position) < 220 * 220))
            {
                DoAttack(player.Position, false, ElapsedGameTime);
                return BossMeleeAttack(ElapsedGameTime, player);
            }
            else
            {
                PointGun(player.Position, ElapsedGameTime);
                return DoAttack(player.Position, enabled, ElapsedGameTime);
            }
        }

        public bool IsShooting
        {
            get
            {
                // Each of these helpers switches on rangedAttackType. Plasma and PlasmaBurst share
                // one attack object, as do Fire and FireBurst.
                switch (rangedAttackType)
                {
                    case BaseAttack.RangedAttackTypes.Lightning:
                        return lightningAttack.isShooting;
                    case BaseAttack.RangedAttackTypes.Plasma:
                        return plasmaAttack.isShooting;
                    case BaseAttack.RangedAttackTypes.PlasmaBurst:
                        return plasmaAttack.isShooting;
                    case BaseAttack.RangedAttackTypes.Fire:
                        return fireAttack.isShooting;
                    case BaseAttack.RangedAttackTypes.FireBurst:
                        return fireAttack.isShooting;
                    case BaseAttack.RangedAttackTypes.Ray:
                        return rayAttack.isShooting;
                    case BaseAttack.RangedAttackTypes.Spawn:
                        return spawnAttack.isShooting;
                    default:
                        return false;
                }
            }
        }

        public bool CanFire()
        {
            switch (rangedAttackType)
            {
                case BaseAttack.RangedAttackTypes.Lightning:
                    return lightningAttack.CanFire;
                case BaseAttack.RangedAttackTypes.Plasma:
                    return plasmaAttack.CanFire;
                case BaseAttack.RangedAttackTypes.PlasmaBurst:
                    return plasmaAttack.CanFire;
                case BaseAttack.RangedAttackTypes.Fire:
                    return fireAttack.CanFire;
                case BaseAttack.RangedAttackTypes.FireBurst:
                    return fireAttack.CanFire;
                case BaseAttack.RangedAttackTypes.Ray:
                    return rayAttack.CanFire;
                case BaseAttack.RangedAttackTypes.Spawn:
                    return spawnAttack.CanFire;
                default:
                    return false;
            }
        }

        public float CoolDown()
        {
            switch (rangedAttackType)
            {
                case BaseAttack.RangedAttackTypes.Lightning:
                    return lightningAttack.CoolDown;
                case BaseAttack.RangedAttackTypes.Plasma:
                    return plasmaAttack.CoolDown;
                case BaseAttack.RangedAttackTypes.PlasmaBurst:
                    return plasmaAttack.CoolDown;
                case BaseAttack.RangedAttackTypes.Fire:
                    return fireAttack.CoolDown;
                case BaseAttack.RangedAttackTypes.FireBurst:
                    return fireAttack.CoolDown;
                case BaseAttack.RangedAttackTypes.Ray:
                    return rayAttack.CoolDown;
                case BaseAttack.RangedAttackTypes.Spawn:
                    return spawnAttack.CoolDown;
                default:
                    return 0;
            }
        }
        
        public void SetWeaponDelay(float delay)
        {
            // Only the Spawn attack takes an external shot delay.
            switch (rangedAttackType)
            {
                case BaseAttack.RangedAttackTypes.Spawn:
                    spawnAttack.RayShotDelay = delay;
                    break;
                
            }

        }

        public float WeaponAttackDistance()
        {
            // Engagement range for each ranged type; an enemy without a ranged attack gets 0.
            switch (rangedAttackType)
            {
                case BaseAttack.RangedAttackTypes.Lightning:
                    return 1200;
                case BaseAttack.RangedAttackTypes.Plasma:
                    return 1500;
                case BaseAttack.RangedAttackTypes.PlasmaBurst:
                    return 1500;
                case BaseAttack.RangedAttackTypes.Fire:
                    return 900;
                case BaseAttack.RangedAttackTypes.FireBurst:
                    return 900;
                case BaseAttack.RangedAttackTypes.Ray:
                    return 2000;
                case BaseAttack.RangedAttackTypes.Spawn:
                    return 2000;
                default:
                    return 0;
            }
        }

        float copterHeightTime;
        float copterHeightScale;
        /// <summary>
        /// Subtracted from the hover height in Update, shifting a flyer's bob by this amount.
        /// </summary>
        float copterHeightOffset = 0;
        public float CopterHeightOffset
        {
            get { return copterHeightOffset; }
            set { copterHeightOffset = value; }
        }

        string currentTask;

        public void FinishSpawn(TimeSpan ElapsedGameTime)
        {
            // Fades a living enemy in at 2 per second, half a second from 0 to 1.
            if (health >= 0 && isAlive)
            {

                if (modelAlpha < 1)
                {
                    modelAlpha += (float)ElapsedGameTime.TotalSeconds * 2;
                    if (modelAlpha > 1)
                        modelAlpha = 1;
                }
            }
        }

        public bool FinishDeath(TimeSpan ElapsedGameTime)
        {
            // Once fully faded, the enemy is marked dead and unspawned and true is returned once.
            // Before that, a non-prop fades at 0.5 per second and sinks by half its depth per
            // second, to 75 units, or 150 for model type 5; both take 2 seconds. Model type 10 is
            // not faded here.
            if (isDead == false && modelAlpha <= 0)
            {
                isDead = true;
                isSpawned = false;
                zombieState = ZombieState.Dead;
                ResetSprites();
                return true;
            }
            else if (isProp == false && modelAlpha > 0)
            {
                if (EnemyModelType != 10)
                {
                    modelAlpha -= (float)ElapsedGameTime.TotalSeconds / 2;
                    if (modelAlpha < 0)
                        modelAlpha = 0;
                    float add = EnemyModelType == 5 ?
                        150 : 75;
                    if (yOffset < add)
                        yOffset += add * (float)ElapsedGameTime.TotalSeconds / 2;
                    else
                        yOffset = add;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Profiling buckets. ClearProfile restarts the stopwatch each Update, and every AddProfile
        /// credits the time since the last mark to the next slot. Update makes at most six marks,
        /// within the ten slots.
        /// </summary>
        public static TimeSpan[] delays = new TimeSpan[10];

        public static void StartProfile()
        {
            for (int i = 0; i < delays.Length; i++)
                delays[i] = TimeSpan.Zero;
            behaviorDelays.Clear();
        }

        static Stopwatch delayWatch = new Stopwatch();
        public static int delayIndex = 0;
        static TimeSpan currentDelay = TimeSpan.Zero;

        public static void ClearProfile()
        {
            delayIndex = 0;
            delayWatch.Reset();
            delayWatch.Start();
            currentDelay = TimeSpan.Zero;
        }

        public static void AddProfile()
        {
            TimeSpan totalDelay = delayWatch.Elapsed;
            delays[delayIndex++] += (totalDelay - currentDelay);
            currentDelay = totalDelay;
        }
        static Dictionary<string, TimeSpan> behaviorDelays = new Dictionary<string, TimeSpan>();

        public void AddBehaviorProfile(string key)
        {
            // Credits the time since the last mark to a behavior name. currentDelay is not moved,
            // so the same span is also counted by the next AddProfile.
            TimeSpan totalDelay = delayWatch.Elapsed;
            if (behaviorDelays.ContainsKey(key))
                behaviorDelays[key] += (totalDelay - currentDelay);
            else
                behaviorDelays[key] = (totalDelay - currentDelay);
        }

        public static TimeSpan[] delays2 = new TimeSpan[10];

        static Dictionary<string, TimeSpan> behaviorDelays2 = new Dictionary<string, TimeSpan>();

        public static void CopyProfile()
        {
            // Copies the current totals aside so they can be read while the live counters keep
            // changing.
            for (int i = 0; i < delays.Length; i++)
                delays2[i] = delays[i];
            delayIndex2 = delayIndex;
            behaviorDelays2.Clear();
            foreach (string key in behaviorDelays.Keys)
                behaviorDelays2[key] = behaviorDelays[key];
        }

        public static int delayIndex2 = 0;

        int playerLOSCount = 0;

        public bool CheckLOS(GameMgr gameMgr, PlayerModel player)
        {
            // An injured enemy always counts as seeing the player, so it fights back.
            if (injuryTime > 0)
                return true;
            // A real test runs on every sixth call; the calls in between return the stored
            // playerLOS, which Update sets from this method.
            if (playerLOSCount > 0)
            {
                playerLOSCount--;
                return playerLOS;
            }
            else
            {
                playerLOSCount = 5;
                if (IsSecondInFOVofFirst(Position, Direction, player.PlayerPosition, MathHelper.PiOver2) == false)
                    return false;
                Vector3 gunPosition = GunLocation;
                Vector3 targetPos = player.PlayerPosition;
                Vector3 loc;
                // Standing enemies look from eye position at gun height. Ducking enemies look from
                // CoverHeight above the feet, adjusted by yOffset. The player's point is raised by
                // the same height: with the origin 50 above the feet, the target is 50 above the
                // player's position.
                if(!isDucking)
                {
                    loc = EyeLocation;
                    loc.Y = (float)gunPosition.Y;
                }
                else
                {
                    loc = Position;
                    loc.Y += -yOffset + CoverHeight;
                }
                float diff = loc.Y - Position.Y;
                targetPos.Y += diff;

                Vector3 hit;
                bool result = gameMgr.CheckLOS(loc, targetPos, out hit);
                return result;
            }
        }
        private float shadowAlpha;

        public void Update(GameLevel level, TimeSpan ElapsedGameTime, bool updateAnimation, EnemyManager manager)
        {
            float elapsed = (float)ElapsedGameTime.TotalSeconds;
            ClearProfile();
            // Timers run first, before any early return, so they tick even for unspawned or dying
            // enemies.
            injuryTime -= elapsed;
            grenadeWarningTime -= elapsed;
            grenadeDelayTime -= elapsed;
            hitDelay -= elapsed;
            hitTime -= elapsed * 1.5f;
            spawnTime -= elapsed;

            meleeTime -= elapsed;

            drawGhost = false;

            // Enemies neither spawned nor spawning do nothing more. Dead enemies that are not
            // props do nothing more either.
            if (!isSpawned && !isSpawning)
                return;
            if (isDead && isProp == false)
                return;
            
            // A delayed spawn counts down here and becomes Idle and spawned once the delay runs
            // out.
            if (!isSpawned && spawnDelayTimer > 0)
            {
                spawnDelayTimer -= elapsed;
                if (spawnDelayTimer <= 0)
                {
                    isSpawned = true;
                    zombieState = ZombieState.Idle;
                }
                return;
            }

            int p;
            // Dead wraiths are dropped so the model type 10 checks only see living ones.
            if (Wraiths != null)
            {
                for (p = 0; p < Wraiths.Length; p++)
                {
                    if (Wraiths[p] != null && !Wraiths[p].isAlive)
                    {
                        Wraiths[p] = null;
                    }
                }
            }

            // Smoke comes from the smoke bone every 0.1 seconds, and from the second bone as well
            // when its index is nonzero. A dead enemy gives off large plumes. A bone still at the
            // origin, not posed yet, gets no small plume.
            if (isSpawned && zombieModel.smokeBone != -1)
            {
                smokeTime -= elapsed;
                if (smokeTime < 0)
                {
                    Vector3 pos = animationPlayer.WorldTransforms[zombieModel.smokeBone].Translation;
                    if (health >= 0 && pos != Vector3.Zero)
                    {
                        gameMgr.ParticleMgr.AddSmokePlume(pos);
                        if (zombieModel.smokeBone2 != 0)
                        {
                            pos = animationPlayer.WorldTransforms[zombieModel.smokeBone2].Translation;
                            gameMgr.ParticleMgr.AddSmokePlume(pos);
                        }
                        smokeTime = MaxSmokeTime;
                    }
                    else
                    {
                        gameMgr.ParticleMgr.AddLargeSmokePlume(pos);
                        smokeTime = MaxSmokeTime;
                    }
                }
            }

            // Taken before UpdateMovement moves the enemy, so DoMoveAnimation can measure this
            // frame's movement.
            previousPosition = position;
            ZombieInfo.ZombieData data = gameMgr.zombieInfo.GetZombieInfo(zombieInfoIndex);
            // After Initialize the enemy waits until the record read back from zombieInfo is
            // valid; isSpawning is cleared once it is.
            if (data.Valid == false && isSpawning)
                return;
            isSpawning = false;
            data.attackDistance = attackDistance;
            // The gun offset is stored relative to the enemy and includes the sink offset.
            data.gunOffset = animationPlayer.WorldTransforms[zombieModel.gunBone].Translation - position;
            data.gunOffset.Y += yOffset;

            float height = 0;
            // Flyers bob by a sine of amplitude 10 minus CopterHeightOffset; model type 3 bobs by
            // 2 around −3. The height is subtracted from the model's translation, so a positive
            // value draws it lower.
            if ((CanFly || UseAirHints) && Health >= 0)
            {
                height = (float)Math.Sin(copterHeightTime * copterHeightScale) * 10 - copterHeightOffset;
                copterHeightTime += elapsed;
            }
            else if (EnemyModelType == 3)
            {
                height = (float)Math.Sin(copterHeightTime * copterHeightScale) * 2 - 3;
                copterHeightTime += elapsed;

            }
            else
            {
                height = 0;
            }

            EnablePoseMovement = false;

            AddProfile();
            // Teleporting and Moving enemies set their own position, so the shared movement result
            // is not applied to them.
            if (zombieState != ZombieState.Teleporting && zombieState != ZombieState.Moving)
                UpdateMovement(data, ElapsedGameTime);

            ClosestPlayer = gameMgr.GetClosestPlayer(position);
            // With no player near, sight is cleared and a path follower snaps back to its nearest
            // node. Model type 5 keeps its shield pointed at the player.
            if (ClosestPlayer == null)
            {
                playerSeen = false;
                playerLOS = false;
                if (initialPathNode != null)
                    FindClosestNode();
            }
            else if (EnemyModelType == 5)
            {
                PointShield(ClosestPlayer.PlayerPosition, ElapsedGameTime);
            }

            if (ClosestPlayer == null)
            {
                playerLOS = false;
                
            }
            else
            {
                playerLOS = CheckLOS(gameMgr, ClosestPlayer);
            }

            // Continuous sight builds up playerLOSTime. It resets only after 4 seconds hidden, so
            // a short break keeps the 2 seconds DoAttack needs.
            if (playerLOS)
            {
                playerLOSTime += elapsed;
                playerHideTime = 0;
            }
            else
            {
                playerHideTime += elapsed;
                if(playerHideTime > 4)
                    playerLOSTime = 0;
            }
            EnemyZombieBehaviors.CurrentTask = "unknown";
            AddProfile();
            // Three paths: scripted Moving and Teleporting hold position; the behavior tree runs
            // when AI is enabled and also for any dead enemy; everything else is driven by the
            // state switch below.
            if (!disableAI && (zombieState == ZombieState.Moving || zombieState == ZombieState.Teleporting))
            {
                data.target = position;
                data.attackDistance = 0;
            }
            else if (!disableAI
                || !isAlive
                )
            {
                zi.gameLevel = level;
                zi.gameMgr = gameMgr;
                zi.zombie = this;
                zi.zInfo = data;
                // The tree may change the record through the object passed in, so it is copied
                // back afterward and the enemy's alive flag is written over it.
                task.Execute(zi, ElapsedGameTime);
                AddBehaviorProfile(EnemyZombieBehaviors.CurrentTask);
                AddProfile();
                lastHit = false;
                currentTask = EnemyZombieBehaviors.CurrentTask;
                data = zi.zInfo;
                data.isAlive = isAlive;
            }
            else
            {
                data.target = position;
                data.attackDistance = 0;
                // Disabled-AI states: Idle and Waiting keep attacks switched off; Attacking shoots
                // at targetModel, which must be an EnemyZombie; Patroling walks the path. An
                // Attacking enemy is published as not alive.
                switch (zombieState)
                {
                    case ZombieState.Idle:
                        data.isAlive = true; 
                        DoAttack(Vector3.Zero, false, ElapsedGameTime);
                        break;
                    case ZombieState.Waiting:
                        data.isAlive = true; 
                        zi.gameLevel = level;
                        zi.gameMgr = gameMgr;
                        zi.zombie = this;
                        zi.zInfo = data;
                        Wait(zi, ElapsedGameTime, viewTarget);
                        data = zi.zInfo;
                        DoAttack(Vector3.Zero, false, ElapsedGameTime);

                        break;
                    case ZombieState.Attacking:
                        data.isAlive = false;
                        IgnoreLOS = true;
                        if (targetModel != null)
                        {
                            Vector3 targetPosition = ((EnemyZombie)targetModel).AnimationPlayer.WorldTransforms[0].Translation;
                            lookAt(targetPosition, ElapsedGameTime);
                            DoAttack(targetPosition + Vector3.Up * 10f, true, ElapsedGameTime);
                        }
                        break;
                    case ZombieState.Patroling:
                        data.isAlive = true; 
                        zi.gameLevel = level;
                        zi.gameMgr = gameMgr;
                        zi.zombie = this;
                        zi.zInfo = data;
                        MoveToNode(zi, ElapsedGameTime);
                        data = zi.zInfo;
                        break;
                    case ZombieState.Teleporting:
                        data.isAlive = false;
                        DoAttack(Vector3.Zero, false, ElapsedGameTime);
                        // Teleport progress happens only on this path. Departure shrinks at 0.5
                        // per second while the spin speeds up, then jumps to the target and
                        // switches to arrival. Arrival grows back over 2 seconds while the spin
                        // slows, then returns to Idle.
                        if (teleportDir == false)
                        {
                            teleportRotationSpeed += teleportRotationAcceleration * elapsed;
                            teleportSize -= 0.5f * elapsed;
                            if (teleportSize <= 0)
                            {
                                teleportSize = 0;
                                teleportDir = true;
                                Position = teleportTarget;
                            }
                        }
                        else
                        {
                            teleportRotationSpeed -= teleportRotationAcceleration * elapsed * 2;
                            if (teleportRotationSpeed < 0)
                                teleportRotationSpeed = 0;
                            teleportSize += 0.5f * elapsed;
                            if (teleportSize > 1)
                            {
                                teleportSize = 1;
                                zombieState = ZombieState.Idle;
                            }
                        }
                        direction += teleportRotationSpeed * elapsed;
                        break;
                }
            }

            // The velocity taken from the record before it is overwritten drives the pose blending
            // below.
            Vector3 oldPos = data.velocity;
            data.playerLOS = playerLOS;

            data.zombieState = zombieState;
            data.start = startPosition;
            // moveSpeed scales speed only above 0.5, so very slow enemies keep their raw speed.
            if (speed > 0.5f)
                data.speed = speed * moveSpeed;
            else
                data.speed = speed;
            data.scale = zombieModel.collisionScale;
            // Dead, teleporting and moving enemies publish their own position as valid. An enemy
            // being knocked back publishes the knockback as velocity with addSpeed set. Otherwise
            // knockback is cleared, and both flags are false.
            if (isAlive == false || zombieState == ZombieState.Teleporting || zombieState == ZombieState.Moving)
            {
                data.position = data.goodPosition = position;
                data.velocity = velocity;
                data.direction = direction;
                data.Valid = true;
                data.addSpeed = false;
            }
            else if (weaponVelocity.LengthSquared() > 1)
            {
                data.velocity = weaponVelocity;
                data.addSpeed = true;
                data.Valid = false;
                // Knockback is cut to 15% per frame once the enemy is no longer injured, on top of
                // the normal fade: 100 from a beam becomes 100 × 0.15 × 0.85 = 12.75.
                if (injuryTime < 0)
                    weaponVelocity *= .15f;
                weaponVelocity *= weaponVelocityFade;
            }
            else
            {
                weaponVelocity = Vector3.Zero;
                data.Valid = false;
                data.addSpeed = false;
            }
            AddProfile();
            // Moving lasts a single Update.
            if (zombieState == ZombieState.Moving)
                zombieState = ZombieState.Idle;

            gameMgr.zombieInfo2.UpdateZombieInfo(zombieInfoIndex, data);

            if (UsePoseMovement)
            {
                // Model type 5 blends one eighth of the knockback into its walk so shoves show in
                // its stride.
                if (EnemyModelType == 5)
                    UpdateForwardPoseValues(elapsed, oldPos + weaponVelocity / 8f);
                else
                    UpdatePoseValues(elapsed, oldPos);
            }

            if(bossManager != null)
                bossManager.UpdateSpawner(ElapsedGameTime);

            SetShadowParams();

            Matrix localMat;
            // While teleporting the model is scaled down and lifted by CoverHeight × (1 − size),
            // which keeps it shrinking about a point above the floor: at half size it is raised by
            // 15.
            if (teleportSize < 1)
                localMat = Matrix.CreateScale(teleportSize) * Matrix.CreateRotationY(direction);
            else
                localMat = Matrix.CreateRotationY(direction);

            if (teleportSize < 1)
            {
                float heightoffset = CoverHeight * (1 - teleportSize);
                localMat.Translation = position - new Vector3(0, yOffset + height - heightoffset, 0);
            }
            else
                localMat.Translation = position - new Vector3(0, yOffset + height, 0);

            {
                // Stored for EnemyBoundingBox, which lowers the box by the same amount.
                heightOffset = yOffset + height;
            }

            // Model types 1, 2 and 4 step twice per cycle, when the step cycle passes 0.2 and
            // again at 0.7; below 0.2 the counter rearms. Volume falls off with distance from the
            // closest player over 800 units.
            if (EnemyModelType == 1 || EnemyModelType == 2 ||
                EnemyModelType == 4)
            {
                if (health >= 0)
                {
                    if (movePoseValue < .2f)
                        stepCount = 0;
                    else if (movePoseValue > .2f && stepCount == 0)
                    {
                        stepCount = 1;
                        float playSound = SoundManager.Volume(GetClosestPlayerPosition(), position, ShotHeight, 800);
                        if (playSound > 0)
                            SoundManager.Play(gameMgr, zombieModel.stepSoundId, playSound);
                    }
                    else if (movePoseValue > .7f && stepCount == 1)
                    {
                        stepCount = 2;
                        float playSound = SoundManager.Volume(GetClosestPlayerPosition(), position, ShotHeight, 800);
                        if (playSound > 0)
                            SoundManager.Play(gameMgr, zombieModel.stepSoundId, playSound);
                    }
                }
            }

            // Model type 5 steps each time the cycle crosses 0.5, in either direction.
            if (EnemyModelType == 5 && health >= 0)
            {
                if (movePoseValue < .5f)
                {
                    if (stepCount == 0 || stepCount == 2)
                    {
                        stepCount = 1;
                        float playSound = SoundManager.Volume(GetClosestPlayerPosition(), position, ShotHeight, 800);
                        if (playSound > 0)
                            SoundManager.Play(gameMgr, zombieModel.stepSoundId, playSound);
                    }
                }
                else if (movePoseValue >= .5f && stepCount == 1)
                {
                    stepCount = 2;
                    float playSound = SoundManager.Volume(GetClosestPlayerPosition(), position, ShotHeight, 800);
                    if (playSound > 0)
                        SoundManager.Play(gameMgr, zombieModel.stepSoundId, playSound);
                }
            }
            AddProfile();
            // Pose-movement path: poses are layered over the bone update; walk or run forward and
            // side weights, hit reaction, attack, idle, shield and aim.
            if (EnablePoseMovement && health >= 0)
            {
                animationPlayer.UpdateBones(TimeSpan.FromSeconds(elapsed), true, runMerge);

                float fabs = Math.Abs(moveForwardSelect);
                float sabs = Math.Abs(moveSideSelect);
                if (fabs > 0 && backFrontPose != null)
                {
                    animationPlayer.AddPose(backFrontPose, movePoseValue, fabs);
                }
                if (sabs > 0 && leftRightPose != null)
                {
                    animationPlayer.AddPose(leftRightPose, movePoseValue, sabs);
                }
                if (hitTime > 0 && zombieModel.hitPose != null)
                {
                    // The hit pose fades in over the first tenth of a second and out over the
                    // last: hitTime 0.95 gives weight 0.5, and 0.05 gives 0.5.
                    float weight;
                    if (hitTime > 0.9f)
                    {
                        weight = (1 - hitTime) * 10;
                    }
                    else if (hitTime < MaxSmokeTime)
                    {
                        weight = hitTime * 10;
                    }
                    else
                    {
                        weight = 1;
                    }
                    if (headHit && zombieModel.headHitPose != null)
                        animationPlayer.AddPose(zombieModel.headHitPose, 1 - hitTime, weight);
                    else
                        animationPlayer.AddPose(zombieModel.hitPose, 1 - hitTime, weight);
                }
                if (attackValue > 0 && attackPose != null)
                {
                    animationPlayer.AddPose(attackPose, attackValue, 1);
                }
                if (idleSelect > 0 && zombieModel.idlePose != null)
                {
                    animationPlayer.AddPose(zombieModel.idlePose, 0, idleSelect);
                }
                if (HasShield && zombieModel.shieldPose != null)
                {
                    animationPlayer.AddPose(zombieModel.shieldPose, shieldPose, 1);
                }
                if (zombieModel.aimPose != null)
                {
                    animationPlayer.AddPose(zombieModel.aimPose, aimPose, 1);
                }

                animationPlayer.Update(localMat);
            }
            else
            {
                // Clip-driven path: only the hit reaction and the attack pose are layered over the
                // playing clip.
                animationPlayer.UpdateBones(TimeSpan.FromSeconds(elapsed), true, false);
                if (hitTime > 0 && zombieModel.hitPose != null)
                {
                    float weight;
                    if (hitTime > 0.9f)
                    {
                        weight = (1 - hitTime) * 10;
                    }
                    else if (hitTime < MaxSmokeTime)
                    {
                        weight = hitTime * 10;
                    }
                    else
                    {
                        weight = 1;
                    }
                    if (headHit && zombieModel.headHitPose != null)
                        animationPlayer.AddPose(zombieModel.headHitPose, 1 - hitTime, weight);
                    else
                        animationPlayer.AddPose(zombieModel.hitPose, 1 - hitTime, weight);
                }
                if (attackValue > 0 && attackPose != null)
                {
                    animationPlayer.AddPose(attackPose, attackValue, 1);
                }

                animationPlayer.Update(localMat);
            }

            // The shadow skeleton follows the final pose, offsets included.
            shadowAnimationPlayer.UpdateSkinTransforms(animationPlayer.WorldTransforms);

            // A light bone of 0 means the model has no light.
            if (zombieModel.lightBone != 0)
            {
                light.position = animationPlayer.WorldTransforms[zombieModel.lightBone].Translation;
                light.color = Color.LightGreen;
                light.type = LightType.Point;
                light.intensity = 3;
                light.falloff = 20.0f;
                gameMgr.Level.AddLight(light);
            }

            // Model types 0 and 6 keep a looping copter sound, loudest near the player and silent
            // beyond 500 units. After death or with no player the last volume is held, and the
            // loop is stopped once that volume is zero.
            if (health > 0 && ClosestPlayer != null)
            {
                if (EnemyModelType == 0 || EnemyModelType == 6)
                {
                    copterVolume = SoundManager.Volume(ClosestPlayer.PlayerPosition, Position, ShotHeight, 500);
                    if (copterVolume == 0)
                    {
                        if (copterSoundInstanceId >= 0)
                        {
                            SoundManager.Stop(gameMgr, ZombieModel.copterSoundId, copterSoundInstanceId);
                            copterSoundInstanceId = -1;
                        }
                    }
                    else
                    {
                        if (copterSoundInstanceId == -1)
                            copterSoundInstanceId = SoundManager.Play(gameMgr, ZombieModel.copterSoundId, copterVolume);
                        else
                            SoundManager.SetVolume(gameMgr, ZombieModel.copterSoundId, copterSoundInstanceId, copterVolume);
                    }
                }
            }
            else if (copterVolume > 0 && copterSoundInstanceId >= 0)
            {
                SoundManager.SetVolume(gameMgr, ZombieModel.copterSoundId, copterSoundInstanceId, copterVolume);
            }
            else if (copterSoundInstanceId >= 0)
            {
                SoundManager.Stop(gameMgr, ZombieModel.copterSoundId, copterSoundInstanceId);
                copterSoundInstanceId = -1;
            }
            // Model types 7 and 8 use the same rules for their buzz loop.
            if (health > 0 && ClosestPlayer != null)
            {
                if (EnemyModelType == 7 || EnemyModelType == 8)
                {
                    buzzVolume = SoundManager.Volume(ClosestPlayer.PlayerPosition, Position, ShotHeight, 500);
                    if (buzzVolume == 0)
                    {
                        if (buzzSoundInstanceId >= 0)
                        {
                            SoundManager.Stop(gameMgr, ZombieModel.buzzSoundId, buzzSoundInstanceId);
                            buzzSoundInstanceId = -1;
                        }
                    }
                    else
                    {
                        if (buzzSoundInstanceId == -1)
                            buzzSoundInstanceId = SoundManager.Play(gameMgr, ZombieModel.buzzSoundId, buzzVolume);
                        else
                            SoundManager.SetVolume(gameMgr, ZombieModel.buzzSoundId, buzzSoundInstanceId, buzzVolume);
                    }
                }
            }
            else if (buzzVolume > 0 && buzzSoundInstanceId >= 0)
            {
                SoundManager.SetVolume(gameMgr, ZombieModel.buzzSoundId, buzzSoundInstanceId, buzzVolume);
            }
            else if (buzzSoundInstanceId >= 0)
            {
                SoundManager.Stop(gameMgr, ZombieModel.buzzSoundId, buzzSoundInstanceId);
                buzzSoundInstanceId = -1;
            }
            UpdateShadow(level);

            // Publishes the skin transforms for the renderer through the draw slot.
            if (drawInfoIndex >= 0)
            {
                DrawInfo.UpdateDrawInfo(drawInfoIndex, animationPlayer.GetSkinTransforms());
            }
            AddProfile();
        }
        
        public override void Draw(Camera camera, GameTime gameTime)
        {
            Vector3 loc = Position;
            // The Lightning type refreshes CanSee, whether the whole bounding box is on screen,
            // even when it is not drawn.
            if (rangedAttackType == BaseAttack.RangedAttackTypes.Lightning)
                CanSee = camera.Frustum.Contains(EnemyBoundingBox) == ContainmentType.Contains;

            // Transparent enemies are drawn only by DrawTransparent.
            if (TransparentEnabled) return;
			
			if (!isSpawned)
				return;
			if (isDead && isProp == false)
				return;
            if (modelAlpha <= 0)
                return;
            if (drawInfoIndex < 0)
                return;
            if (exploded)
                return;
			
            zombieModel.Draw(gameTime, camera, loc, DrawInfo.GetDrawInfo(drawInfoIndex), modelAlpha, health, shieldHealth,DrawInfo.GetGlowInfo(drawInfoIndex), cubemap);
        }
        public override void DrawShadow(Camera camera, GameTime gameTime)
        {
            // Shadows show from the start of spawning, but not once the body has exploded, has
            // died or has faded out.
            if (!isSpawned && !isSpawning)
                return;
            if (exploded)
                return;
            if (isDead && isProp == false)
                return;
            if (TransparentEnabled) return;
            if (health < 0 && isProp == false && modelAlpha == 0)
                return;
            if (modelAlpha <= 0)
                return;
            float? height = shadowIntersect;
            Plane plane = shadowPlane;
            Vector4 bounds = shadowBounds;

            if (height == null)
                return;


            // Projects the skeleton onto the floor plane from a slightly tilted direction and
            // moves it one unit along the plane normal.
            Vector3 shadowDir = new Vector3(-.1f, 1, 0);
            shadowDir.Normalize();
            Matrix shadowMat = Matrix.CreateShadow(shadowDir, plane);
            Matrix heightPos = Matrix.CreateTranslation(shadowPlane.Normal);
            Matrix localMat = shadowMat * heightPos;
            // Shadow alpha stays at 0.5 while alive and fades at 0.25 per second after death, so
            // it is gone after 2 seconds.
            if (health >= 0)
                shadowAlpha = 0.5f;
            else
                shadowAlpha -= (float)gameTime.ElapsedGameTime.TotalSeconds/4;
            if (shadowAlpha > 0)
                zombieModel.DrawShadow(localMat, camera, shadowAnimationPlayer, bounds, (float)height, shadowAlpha);
        }
        public void DrawDebug(SpriteBatch spriteBatch, int index)
        {
            // Prints the last behavior task name, one line per enemy index.
            if (currentTask != null)
            spriteBatch.DrawString(hudFont, currentTask, new Vector2(400, 20 + hudFont.LineSpacing * index), Color.Wheat);
        }

        /// <summary>
        /// Draws the transparency parts of the model and the effected spotlight
        /// </summary>
        /// <param name="spriteBatch">The SpriteBatch to use.</param>
        /// <param name="playerIndex">The player's index to use when drawing.</param>
        /// <param name="camera">The camera to use.</param>
        /// <param name="gameTime">Time passed since the last call to Draw.</param>
        public void DrawTransparent(SpriteBatch spritebatch, int playerIndex, Camera camera, GameTime gameTime, float scale)
        {
            // Transparent models are drawn at 70% of the fade alpha with no shield, and the blend
            // state is left at Additive for the effects drawn after.
            if (TransparentEnabled)
            {
                if ((isSpawned || isSpawning) && isDead == false && modelAlpha > 0 && exploded == false)
                {
                    Vector3 loc = Position;
                    if (drawInfoIndex < 0)
                        return;

                    graphics.BlendState = BlendState.AlphaBlend;
                    zombieModel.Draw(gameTime, camera, loc, DrawInfo.GetDrawInfo(drawInfoIndex), modelAlpha * 0.7f, health, 0,
                            DrawInfo.GetGlowInfo(drawInfoIndex), cubemap);
                    graphics.BlendState = BlendState.Additive;
                }
            }

            // Beam, spawn and heal effects are drawn only for living, spawned enemies.
            if (health < 0 || isSpawned == false || exploded == true || isDead == true)
                return;
            if (rangedAttackType == BaseAttack.RangedAttackTypes.Lightning)
                lightningAttack.Draw(playerIndex, camera, gameTime);
            if (rangedAttackType == BaseAttack.RangedAttackTypes.Ray)
                rayAttack.Draw(camera, gameTime);
            if (rangedAttackType == BaseAttack.RangedAttackTypes.Spawn)
                spawnAttack.Draw(camera, gameTime);
            if (isHealing)
                rayHeal.Draw(camera, gameTime);
            // Model type 10 draws a boss health bar when its AI is enabled. The top half of the
            // texture is the frame; the bottom half is the fill, inset 6 pixels, with width
            // (texture width − 15) × health/maxHealth, so half health shows half the fill.
            if (EnemyModelType == 10 && !disableAI)
            {
                spritebatch.Begin();
                Rectangle spriteRect = new Rectangle(GameSettings.TitleSafeArea.X + (int)(GameSettings.TitleSafeArea.Width -
                    bossbar.Width * scale) / 2, GameSettings.TitleSafeArea.Y,
                    (int)(bossbar.Width * scale), (int)(bossbar.Height * scale / 2f));
                Rectangle spriteRect2 = new Rectangle(0, 0, bossbar.Width, bossbar.Height / 2);
                spritebatch.Draw(bossbar, spriteRect, spriteRect2, Color.White);
                spriteRect2.Y += bossbar.Height / 2;
                spriteRect.X += (int)(6 * scale);
                spriteRect2.X += 6;
                spriteRect2.Width = (int)((float)(bossbar.Width - 15) * health / maxHealth);
                spriteRect.Width = (int)(spriteRect2.Width * scale);
                spritebatch.Draw(bossbar, spriteRect, spriteRect2, Color.White);
                spritebatch.End();
            }
            // The ghost sprite fades in and out at 2 per second. It is a 40 by 40 quad ghostOffset
            // above the enemy, turned about the vertical axis to face the camera.
            if (drawGhost || ghostAlpha > 0)
            {
                if(drawGhost)
                {
                    ghostAlpha += (float)gameTime.ElapsedGameTime.TotalSeconds * 2;
                    if (ghostAlpha > 1)
                        ghostAlpha = 1;
                }
                else
                {
                    ghostAlpha -= (float)gameTime.ElapsedGameTime.TotalSeconds * 2;
                    if (ghostAlpha < 0)
                        ghostAlpha = 0;
                }
                Vector3 ghostPosition = position + Vector3.Up * ghostOffset;
                Vector3 dirToPlayer = camera.CameraPosition - ghostPosition;
                Vector3 distRight = Vector3.Cross(Vector3.Up, dirToPlayer);
                distRight.Normalize();
                aimQuad.SetAlpha(ghostAlpha);
                locRect[0] = locRect[2] = ghostPosition - Vector3.Up * 20;
                locRect[1] = locRect[3] = ghostPosition + Vector3.Up * 20;
                locRect[0] -= distRight * 20;
                locRect[1] -= distRight * 20;
                locRect[2] += distRight * 20;
                locRect[3] += distRight * 20;
                aimQuad.Draw(camera, locRect, 0, 0, Vector3.Up);
            }
        }
    }
}
