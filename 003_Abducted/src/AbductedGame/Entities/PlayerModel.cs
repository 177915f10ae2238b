/*
 * Drives one first-person player in a 3D shooter level: it reads gamepad or mouse and keyboard
 * input, turns it into view angles and a move vector, integrates velocity with gravity and drag,
 * and resolves the result against the BSP level. Update is the per-frame entry point. It steps
 * timers, the crouch height and breathing audio, then UpdatePosition runs input, movement,
 * jumping, aim assist and collision, and picks the PlayerAction state. After that it animates the
 * skinned body, finishes pending weapon swaps, fires and updates the weapons. Weapon changes go
 * through SetWeapon, which starts an unequip animation that Update completes with EquipWeapon.
 * Checkpoint methods copy loadout, health, position and achievement counters into
 * PlayerCheckPointData records and back, and the draw methods render the weapon view, the body and
 * the HUD.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BSPLoader;
namespace Abducted {

    /// <summary>
    /// Player entity built on CollisionModel; position, velocity, health, the ground, platform and
    /// ladder flags, and checkRolling are inherited and updated here every frame.
    /// </summary>
    class PlayerModel : CollisionModel {

        /// <summary>
        /// Current movement or animation state. UpdatePosition re-derives it after each move,
        /// Update picks body animation clips from it, and several values (Landing, Knockdown,
        /// Getup, Saving, Roll, Climbing) block movement, jumping or firing while active.
        /// </summary>
        public enum PlayerAction { Standing, Walking, Running, Jumping, Falling, Climbing, Landing, Crouch, CrouchRun, Sleep, Hang, HangDuck, Reviving, JumpClimb, JumpClimbDuck, SwordAttack, Roll, Knockdown, Getup, Saving, Dying, Security1, Security2, Toss, Idle }
        public enum PlayerType { Hero, Heroine };
        /// <summary>
        /// Weapon-swap progress: unEquip means SetWeapon has asked the current weapon to play its
        /// put-away animation and Update will call EquipWeapon(newWeapon) once that animation loop
        /// is done; Idle means no swap is pending, and only then are SetIdle calls made from the
        /// movement code.
        /// </summary>
        private enum WeaponEquipState { Idle, unEquip, Equip }

        /// <summary>
        /// Per-player counters fed by AddScore and weaponsFire; the thresholds that grant
        /// achievements are checked in AddScore.
        /// </summary>
        public class PlayerStats {
            public int kills = 0;
            public int speedKills = 0;
            public int pistolKills = 0;
            public int zapperKills = 0;
            public int shotgunKills = 0;
            public int crossbowKills = 0;
            public int grenadeKills = 0;
            public int deaths = 0;
            public int killStreak = 0;
            /// <summary>
            /// Resets the counters at level reset; speedKills is restarted by AddScore when a new
            /// ten-second kill window opens.
            /// </summary>
            public void Clear() {
                killStreak = kills = pistolKills = zapperKills = shotgunKills = crossbowKills = grenadeKills = deaths = 0;
            }

        }

        /// <summary>
        /// Hands out the live PlayerStats object, so callers see later changes to the counters.
        /// </summary>
        public PlayerStats Stats {
            get {
                return stats;
            }
        }
        private PlayerStats stats = new PlayerStats();

        /// <summary>
        /// Set back to true by SetLoadData and Reset.
        /// </summary>
        public bool ScoreValid = true;
        /// <summary>
        /// When true, ContainerDestroyed, PurchaseItem, UpgradeWeapon, CheckGameAchievements and
        /// most grants in AddScore are skipped; StartCampaign sets it for a start that is not at
        /// the beginning, and checkpoints save and restore it.
        /// </summary>
        public bool NoAchievements {
            get {
                return noAchievements;
            }
            set {
                noAchievements = value;
            }
        }
        /// <summary>
        /// True during the spawn-protection window: Respawn sets spawnSafeTime to 5 seconds and
        /// Update counts it down, and weaponsFire ignores all damage until it drops to zero or
        /// below.
        /// </summary>
        public bool IgnorePlayer {
            get {
                return spawnSafeTime > 0;
            }
        }
        /// <summary>
        /// Screen fade from 0 to 1: Update raises it at 2 per second during the last half second of
        /// the revive countdown and lowers it at the same rate otherwise.
        /// </summary>
        public float Fade {
            get {
                return fade;
            }
        }
        /// <summary>
        /// Seconds a damage-direction arrow stays up; Drawhudv2 fades it by the square of the
        /// remaining fraction.
        /// </summary>
        const float maxArrowTime = 3.0f;
        /// <summary>
        /// Mid-level snapshot written by SetCheckPoint and read by RestoreCheckPoint;
        /// levelCheckPoint holds the separate snapshot taken at level start.
        /// </summary>
        PlayerCheckPointData CheckPoint;
        PlayerCheckPointData levelCheckPoint;
        /// <summary>
        /// Remaining display time of the left and right hit arrows, set to maxArrowTime by
        /// weaponsFire and counted down while Drawhudv2 draws them.
        /// </summary>
        float leftArrowTime = 0;
        float rightArrowTime = 0;

        public int Score = 0;
        /// <summary>
        /// Eye height above the feet when standing and when crouched; Update eases playerOffset
        /// between them at 60 units per second, so a full crouch from 65 to 35 takes half a second.
        /// </summary>
        const int playerStandOffset = 65;
        const int playerDuckOffset = 35;
        const int messageFlagCount = 10;
        /// <summary>
        /// Index into messageFlags so the AddEnergy popup text is queued only once.
        /// </summary>
        const int ammoMessage = 0;
        const int healthMessage = 2;
        const float shotgunPoseSpeed = 0.01f;
        const float riflePoseSpeed = 0.01f;
        const float crossbowPoseSpeed = 0.01f;
        /// <summary>
        /// Health per upgrade level: maximum health is BaseHealth times (1 + HealthUpgrades), so
        /// one upgrade gives 1000.
        /// </summary>
        const int BaseHealth = 500;
        /// <summary>
        /// Copied into and out of checkpoints and set to 2 by Reset.
        /// </summary>
        public int MaxArenaHealth;

        /// <summary>
        /// Player slot given to the constructor; it selects the controller record for rumble and
        /// the HUD corner in Drawhudv2, and is passed to shot and spawn queries.
        /// </summary>
        int playerIndex = -1;
        /// <summary>
        /// Current eye height above the feet; Position is the eye, so the feet sit at Position.Y
        /// minus this value.
        /// </summary>
        float playerOffset = playerStandOffset;
        /// <summary>
        /// Skinned body assigned by SetModel; while it is null, HeadPosition falls back to the eye
        /// position and UpdatePoseValues, ClearPlayerAction and the checkpoint restores skip
        /// animation work.
        /// </summary>
        ZombieModel zombieModel;
        /// <summary>
        /// Counters for CheckGameAchievements: if either is still zero at the end on a difficulty
        /// other than Normal, the matching achievement is granted; both are stored in checkpoints.
        /// </summary>
        int purchases = 0;
        int pickups = 0;
        bool noAchievements;
        /// <summary>
        /// Set once the player has died in UpdatePosition; RestorePlayerCheckPoint ORs the saved
        /// value in, so restoring an earlier checkpoint never clears it, and only Reset and
        /// StartCampaign(true) set it back to false.
        /// </summary>
        bool deaths;

        /// <summary>
        /// When set, Draw renders the full body instead of the first-person weapon, the HUD and
        /// breathing sound are suppressed, and DrawOverlays treats the view as not first-person.
        /// </summary>
        public bool SetThirdPerson = false;
        /// <summary>
        /// Seconds of spawn protection left; counted down every Update and read by IgnorePlayer and
        /// weaponsFire.
        /// </summary>
        float spawnSafeTime = 0;
        /// <summary>
        /// Enables a weapon gained in play. The pistol case also refills its magazine and selects
        /// it when currentWeapon is null; the circle case always switches to it through SetWeapon;
        /// the rifle case changes nothing.
        /// </summary>
        public void AddWeapon(WeaponBase.WeaponType type) {
            switch (type) {
                case WeaponBase.WeaponType.Pistol:
                    pistol.Enabled = true;
                    if (currentWeapon == null)
                        SetWeapon(WeaponBase.WeaponType.Pistol);
                    pistol.AmmoValue = pistol.MaxAmmoValue;
                    break;
                case WeaponBase.WeaponType.Rifle:
                    break;
                case WeaponBase.WeaponType.ShotGun:
                    shotgun.Enabled = true;
                    break;
                case WeaponBase.WeaponType.Crossbow:
                    crossbow.Enabled = true;
                    break;
                case WeaponBase.WeaponType.Circle:
                    circle.Enabled = true;
                    SetWeapon(WeaponBase.WeaponType.Circle);
                    break;
            }
        }


        /// <summary>
        /// Sound-instance handle of the looping breathing sound, or -1 when none is playing; Update
        /// starts it, and Kill, Paused, Reset and the arena revive stop it and put -1 back.
        /// </summary>
        int breathingInstanceID = -1;
        /// <summary>
        /// Entries 0 and 1 are the alternating running footsteps, entry 2 the landing sound played
        /// after more than half a second in the air.
        /// </summary>
        int[] footstepId = new int[3];
        private int dieSoundId = 0;
        private int breathingId;


        /// <summary>
        /// Volume last applied to the breathing sound; Update moves it toward its target in steps
        /// of 0.1 per frame.
        /// </summary>
        private float breathingVolume = 0f;
        private float fade;
        private Camera viewCamera;

        /// <summary>
        /// Stored in save data as the chosen character model.
        /// </summary>
        public PlayerType playerType = PlayerType.Hero;
        /// <summary>
        /// Opacity handed to the skinned body when it is drawn.
        /// </summary>
        private float modelAlpha = 1f;
        /// <summary>
        /// One-shot popup flags indexed by constants such as ammoMessage.
        /// </summary>
        private bool[] messageFlags = new bool[10];
        private bool hiddenFlag = false;
        /// <summary>
        /// View yaw in radians; GetInput wraps it into the range -Pi to Pi, and forward for this
        /// yaw is (-sin, 0, -cos).
        /// </summary>
        public float leftrightRot = MathHelper.PiOver2;

        // Upgrades
        private int MaxHealthUpgrades = 1;

        // Textures
        private Texture2D crosshair;
        private Texture2D hand;
        private Texture2D bloodScreen;
        private Texture2D hitPointer;
        /// <summary>
        /// PlayerAction of the current frame.
        /// </summary>
        PlayerAction playerAction = PlayerAction.Standing;
        /// <summary>
        /// Copy of playerAction taken at the end of UpdatePosition.
        /// </summary>
        PlayerAction lastAction;
        private GraphicsDevice graphics;
        private Texture2D cursor;
        private Texture2D slashh;
        private Texture2D slashv;
        private Texture2D slash;

        // Player Status
        bool isDying = false;
        /// <summary>
        /// Seconds left before Respawn while Reviving; set to 5 when an arena life is spent.
        /// </summary>
        float respawnCounter;
        // Walking and moving
        public bool Enabled = false;
        /// <summary>
        /// Seconds since the player last touched ground; landing after more than 0.5 seconds plays
        /// the landing sound, and SetPosition and Init zero it.
        /// </summary>
        float groundTimer = 0f;

        // Sprites
        SpriteBatch spriteBatch;
        SpriteFont hudFont;
        // Toss variables
        bool isTossing = false;
        /// <summary>
        /// Seconds since the grenade toss began: the grenade is released at 0.25 and the toss ends
        /// at 1; hasTossed stops a second release in between.
        /// </summary>
        float tossValue = 0;
        bool hasTossed = false;
        // Weapons
        WeaponPistol pistol;
        /// <summary>
        /// Seconds the melee slash overlay remains; both weaponsFire overloads set it to 1.5.
        /// </summary>
        float slashTime;
        WeaponAmmo pistolAmmo = new WeaponAmmo();
        /// <summary>
        /// Red hit-flash timer, 0.5 on a fresh hit; burnTime is the one-second burn flash. Both are
        /// counted down in Update and can run negative.
        /// </summary>
        float hitTime = 0;
        float burnTime = 0;
        WeaponZapper zapper;
        WeaponShotgun shotgun;
        WeaponCrossbow crossbow;
        WeaponCircle circle;
        WeaponGrenade grenade;
        WeaponBase noWeapon;
        /// <summary>
        /// Weapon to equip once the current weapon's unequip animation finishes.
        /// </summary>
        WeaponBase.WeaponType newWeapon;
        /// <summary>
        /// Reserve pool that EquipWeapon pairs with the rifle, the shotgun and the circle, so they
        /// draw on the same count; the HUD shows it as pips.
        /// </summary>
        WeaponAmmo cartridgeAmmo = new WeaponAmmo();
        WeaponAmmo boltAmmo = new WeaponAmmo();
        WeaponBase currentWeapon;
        /// <summary>
        /// Reserve pool handed to GetFire and SetReload for the current weapon; null until
        /// EquipWeapon assigns one.
        /// </summary>
        WeaponAmmo currentAmmo;
        int CurrentAmmoUpgrades;
        int CurrentMissleUpgrades;
        int AmmoUpgrades = 0;
        int MissleUpgrades = 0;
        /// <summary>
        /// Swap progress, read by Update and by the movement code before it calls SetIdle.
        /// </summary>
        private WeaponEquipState weaponEquipState;

        /// <summary>
        /// Slot in DrawInfo holding the skinned body's bone transforms: Update writes it and
        /// DrawModel reads it; -1 until LoadContent fills it.
        /// </summary>
        int drawInfoIndex = -1;
        public int weaponDrawInfoIndex = -1;
        /// <summary>
        /// Knockback velocity from hits. GetMovement adds it into velocity and decays it by 0.7 per
        /// sixtieth of a second; while dying it alone moves the body.
        /// </summary>
        Vector3 weaponsVelocity;

        /// <summary>
        /// Eye-ray origin and unit direction through the screen centre, recomputed by
        /// GetScreenIntersect and handed to FireWeapon.
        /// </summary>
        Vector3 cursorPosition;
        Vector3 cursorDirection;
        /// <summary>
        /// Measured displacement per second over the last UpdatePosition, used for the jump check
        /// and as the velocity passed to weapons.
        /// </summary>
        Vector3 currentVelocity;
        /// <summary>
        /// FireWeapon fires a non-beam weapon only while this reads false.
        /// </summary>
        bool wasPressed;

        Texture2D healthbar;
        Texture2D healthbar_s;
        Texture2D grenades;
        Texture2D cashbar;

        // HUD meter
        Effect meterEffect;
        Texture2D health0;
        Texture2D health1;
        Texture2D health2;
        Texture2D health3;

        /// <summary>
        /// Skinned animation player for the body: Update starts clips, layers poses and writes its
        /// transforms into DrawInfo.
        /// </summary>
        AnimatedCharacter animationPlayer;

        /// <summary>
        /// Running footstep cycle timer; Kill and weaponsFire also set it to 4 as the death
        /// countdown before isDead, which is why UpdatePosition keeps it while Dying.
        /// </summary>
        float runTime = 0;
        int runCnt = 0;
        #region Static Methods

        /// <summary>
        /// True only when a minus b lies in a tiny band around zero; Unproject uses it to skip the
        /// perspective divide when w is already 1.
        /// </summary>
        private static bool WithinEpsilon(float a, float b) {
            float num = a - b;
            return ((-1.401298E-45f <= num) && (num <= float.Epsilon));
        }
        #endregion
        /// <summary>
        /// Spawn pose chosen by Init or InitScene and reused by Respawn, Reset and MergeCamera.
        /// </summary>
        Vector3 startPosition;
        float startAngle;
        /// <summary>
        /// Phase from 0 to 1 of the walk and run pose cycle, advanced by UpdatePoseValues and
        /// wrapped back below 1.
        /// </summary>
        private float movePoseValue;
        /// <summary>
        /// Remaining seconds of the current speed-kill window; Update counts it down and AddScore
        /// opens a new window once it is negative.
        /// </summary>
        float killTimer = 0;

        /// <summary>
        /// Feet position: Position is the eye, so the standing offset 65 is subtracted.
        /// </summary>
        public Vector3 PlayerPosition {
            get {
                return Position - (new Vector3(0, PlayerOffset, 0));
            }
        }
        public float PlayerOffset {
            get {
                return playerOffset;
            }
        }
        /// <summary>
        /// Box from the feet to 10 units above the eye, 20 units wide; standing with the eye at Y
        /// 165 it spans Y 100 to 175.
        /// </summary>
        public BoundingBox PlayerBoundingBox {
            get {
                return new BoundingBox(new Vector3(-10, -this.PlayerOffset, -10) + this.Position, new Vector3(10, 10, 10) + this.Position);
            }
        }
        public bool CrouchFlag {
            get {
                return crouchFlag;
            }
            set {
                crouchFlag = value;
            }
        }
        public bool HiddenFlag {
            get {
                return hiddenFlag;
            }
            set {
                hiddenFlag = value;
            }
        }

        /// <summary>
        /// World position of the body's eye bone from the last animation update, or the eye
        /// position while no body is set.
        /// </summary>
        public Vector3 HeadPosition {
            get {
                if (zombieModel != null) {
                    return animationPlayer.WorldTransforms[zombieModel.eyeBone].Translation;
                } else {
                    return position;
                }
            }
        }
        public bool HasMissles {
            get {
                return false;
            }
        }
        /// <summary>
        /// Current weapon's world position, or the origin when unarmed.
        /// </summary>
        public Vector3 WeaponPosition {
            get {
                if (currentWeapon != null) {
                    return currentWeapon.Position;
                } else {
                    return Vector3.Zero;
                }
            }
        }
        public Vector3 CurrentVelocity {
            get {
                return this.currentVelocity;
            }
        }


        SkinnedModel.AnimationClip[] moveDirection = new SkinnedModel.AnimationClip[2];

        BoundingSphere[] collisionSpheres = new BoundingSphere[3];
        string[] restoreMessage = new string[2] { "Your upgrades have been restored.", "You retain all of your gear." };
        /// <summary>
        /// View zoom from 1 to 3; only the crossbow raises it, and turn speed in GetInput is
        /// divided by it.
        /// </summary>
        float zoom = 1.0f;
        public float MoveScale = 1.0f;

        /// <summary>
        /// Movement constants in world units and seconds. GetMovement uses the two accelerations
        /// and the drag factors as per-frame multipliers, DoJump uses the jump constants, and the
        /// dying fall uses GravityAcceleration, all clamped by MaxFallSpeed.
        /// </summary>
        const float MoveAcceleration = 600.0f;
        const float RollMoveAcceleration = 1400f;
        const float MaxMoveSpeed = 200.0f;
        const float MaxRunSpeed = 300.0f;
        const float PlatformDragFactor = 0.35f;
        const float GroundDragFactor = 0.8f;
        const float AirDragFactor = 0.85f;
        const float GroundRollFactor = 0.85f;
        const float GroundKnockdownFactor = 0.95f;
        /// <summary>
        /// Length of a held jump impulse in seconds; GetInput and AimAssist also use the value as a
        /// multiplier.
        /// </summary>
        const float MaxJumpTime = 0.4f;
        const float JumpLaunchVelocity = 1500.0f;
        const float GravityAcceleration = -300.0f;
        const float MaxFallSpeed = 400.0f;
        /// <summary>
        /// Exponent of the jump curve in DoJump: a small power makes lift fall quickly from its
        /// start and reach zero at MaxJumpTime.
        /// </summary>
        const float JumpControlPower = 0.14f;
        const float MoveStickScale = 1.0f;
        /// <summary>
        /// Button indexes passed to the controller checks for the gamepad mappings.
        /// </summary>
        const int JumpButton = 2;
        const int OperateButton = 4;
        const int DuckButton = 3;
        const int ReloadButton = 5;
        const int SprintButton = 11;
        /// <summary>
        /// Two-dimensional move intent, cleared at the start of UpdatePosition and GetInput and
        /// read by GetMovement for direction and by the facing logic.
        /// </summary>
        public Vector2 movement = Vector2.Zero;
        /// <summary>
        /// When set, DoJump uses jumpPadMaxTime instead of MaxJumpTime; a fresh jump press clears
        /// both.
        /// </summary>
        bool jumpPadJump;
        float jumpPadMaxTime;
        /// <summary>
        /// Jump held this frame; wasJumping keeps the previous frame's value so DoJump can tell a
        /// fresh press.
        /// </summary>
        bool isJumping = false;
        bool isClimbing = false;
        bool wasJumping = false;
        /// <summary>
        /// Ladder-climb and falling flags maintained by DoJump.
        /// </summary>
        bool isClimingLadder = false;
        bool falling = false;
        bool missleFlag = false;
        /// <summary>
        /// Seconds into the current jump impulse; 0 when no impulse is running.
        /// </summary>
        float jumpTime = 0.0f;
        /// <summary>
        /// Seconds spent Falling, reset whenever the player is grounded, climbing or jumping.
        /// </summary>
        float fallTime = 0.0f;
        /// <summary>
        /// Gamepad aim direction; when it is longer than 0.3 UpdatePosition turns facing toward it
        /// at once.
        /// </summary>
        public Vector2 fireDirection = Vector2.Zero;
        bool jumpKeyFlag = false;
        /// <summary>
        /// Sprint held: raises the speed cap from 200 to 300, keeps the weapon from firing, and is
        /// forced off while the body is animated.
        /// </summary>
        bool IsRunning = false;
        const float mouseRotationSpeed = 0.5f;
        const float joypadRotationSpeed = 1.0f;
        /// <summary>
        /// Passed to AddToPosition as its speed argument.
        /// </summary>
        const float moveSpeed = 36.0f;
        const float power = 3;
        /// <summary>
        /// View pitch in radians, clamped to ±1.5 by GetInput.
        /// </summary>
        public float updownRot = 0;
        /// <summary>
        /// Bounds of the aim-assist screen window in normalised screen units, lerped by the assist
        /// setting from 0.1 to 0.25.
        /// </summary>
        Vector2 fovRange0 = new Vector2(.1f, .1f);
        Vector2 fovRange1 = new Vector2(.25f, .25f);
        /// <summary>
        /// Look delta produced by GetInput this frame before aim assist is applied.
        /// </summary>
        Vector2 viewChange;
        /// <summary>
        /// Raw left-stick or WASD input from GetInput, handed to AimAssist.
        /// </summary>
        Vector2 moveChange;
        /// <summary>
        /// Mouse position sampled at LoadContent; mouse look is skipped while the mouse reads
        /// exactly this position.
        /// </summary>
        Point originalMouseLocation;
        /// <summary>
        /// False until the first recentering of the mouse; Paused, Reset and RestoreCheckPoint
        /// clear it so the next frame recentres without turning the view.
        /// </summary>
        bool mouseToggle = false;
        bool zToggle = false;
        bool bToggle = false;

        /// <summary>
        /// Corners of the target's screen bounds padded by 0.1 on every side.
        /// </summary>
        readonly Vector2[] rectPoints = new Vector2[4];
        Vector3 moveVelocity;

        /// <summary>
        /// Gains that AimAssist applies to the horizontal and vertical look delta.
        /// </summary>
        float leftRightScale;
        float upDownScale;
        /// <summary>
        /// Seconds the aim has stayed on or near the target.
        /// </summary>
        float aimTimer;
        Vector2 aimAmount;
        /// <summary>
        /// Nearest edge of the target's screen bounds, in 0 to 1 screen coordinates with the centre
        /// at 0.5.
        /// </summary>
        Vector2 AimPoint;
        /// <summary>
        /// True while AimAssist has a target this frame.
        /// </summary>
        bool AimValid;
        /// <summary>
        /// Last unscaled nudge computed by MoveAssist, zeroed when no target is found.
        /// </summary>
        Vector2 moveAssistVector;
        int breakCount;
        /// <summary>
        /// Dot product of the look delta with the offset from AimPoint to the screen centre; its
        /// sign picks speeding up or slowing the look.
        /// </summary>
        float AimDirection;
        float rotateamount;
        /// <summary>
        /// Smoothed right-stick value carried across frames.
        /// </summary>
        Vector2 ThumbstickVal;
        /// <summary>
        /// Seconds the right stick has been deflected; it drives the response ramp of the look.
        /// </summary>
        float responseScale;

        /// <summary>
        /// World point 60 right and 500 up from the eye in view space, refreshed every Update.
        /// </summary>
        Vector3 lightPosition;
        /// <summary>
        /// Eye height at the start of a jump; a fall ending more than 200 below it switches to
        /// Landing.
        /// </summary>
        float jumpHeight;
        /// <summary>
        /// Vertical ladder speed worked out by DoJump.
        /// </summary>
        float climbVelocity;
        /// <summary>
        /// Whether and in which direction the player fired this frame, exposed by HasFired and
        /// FiredDirection.
        /// </summary>
        bool hasFired;
        float firedDirection;
        /// <summary>
        /// Scripted walk target: while controls are disabled and the action is Walking,
        /// UpdatePosition steers toward it and sets targetReached within the square root of 200,
        /// about 14 units.
        /// </summary>
        Vector3 targetDestination;
        bool targetReached;
        /// <summary>
        /// Knockdown countdown in seconds; knockSafeTime is decremented every UpdatePosition.
        /// </summary>
        float knockDownTime;
        float knockSafeTime;
        /// <summary>
        /// Arm-to-cursor vector worked out by GetFacingAngle.
        /// </summary>
        Vector3 armDirection;
        /// <summary>
        /// Set by UpdatePosition when a weapon is held and the state allows firing; Update calls
        /// FireWeapon only when it is set.
        /// </summary>
        bool callFire;
        /// <summary>
        /// Melee swing in progress and its timer; the hit is active while meleeTime is between 0.15
        /// and 0.4.
        /// </summary>
        bool meleeAttack;
        float meleeTime;
        /// <summary>
        /// Muzzle light level, decayed by 5 per second while the player is not trying to fire.
        /// </summary>
        float lightStrength;
        /// <summary>
        /// Set true right before the grenade toss test in FireWeapon.
        /// </summary>
        bool handsFree;
        /// <summary>
        /// Seconds alt-fire has been held; releasing it starts a grenade toss whose strength is the
        /// held time, capped at 1.
        /// </summary>
        float altFireStrength;
        float previousAltFireStrength;
        float tossStrength;
        /// <summary>
        /// Launch velocity of the current grenade toss.
        /// </summary>
        Vector3 throwVelocity;
        /// <summary>
        /// Usable door, switch or upgrade station under the crosshair within reach, found by
        /// GetLevelIntersect; the operate input calls RunAction on it.
        /// </summary>
        BaseModel ActionModel;
        /// <summary>
        /// Crosshair is on an enemy: it turns the crosshair red and switches MoveAssist off.
        /// </summary>
        bool CursorTargetValid;
        bool ActiveCursor;
        /// <summary>
        /// Copies taken for the HUD cursor: the usable object under the crosshair and whether an
        /// enemy is targeted.
        /// </summary>
        BaseModel ActionCursorModel;
        /// <summary>
        /// Seconds to keep facing the aim direction before movement may turn the body;
        /// lastFacingAngle keeps the angle in force.
        /// </summary>
        float faceDelay;
        float lastFacingAngle;

        // Health display
        float blue_health;
        /// <summary>
        /// HUD health tint weights and the low-health alarm timer set in Update.
        /// </summary>
        float red_health;
        bool alarmOn;
        float alarmdelay;

        // Movement poses
        float poseVelocity;
        int runCount;
        Vector3 directionVector;
        /// <summary>
        /// Directional run and walk poses picked by UpdatePoseValues and layered on the body in
        /// Update.
        /// </summary>
        PoseClip runBackFrontPose;
        PoseClip runLeftRightPose;
        PoseClip walkBackFrontPose;
        PoseClip walkLeftRightPose;
        /// <summary>
        /// Eased forward and side components, each -1 to 1, that choose the poses; the Scale fields
        /// are their magnitudes used as pose weights.
        /// </summary>
        float runForwardSelect;
        float runSideSelect;
        float runForwardScale;
        float runSideScale;
        float walkForwardSelect;
        float walkSideSelect;
        float walkForwardScale;
        float walkSideScale;
        int[] die_test = new int[10];

        /// <summary>
        /// Public copies of the last gamepad move angle relative to facing and of the facing angle.
        /// </summary>
        public float mv;
        public float fa;

        /// <summary>
        /// Spending cash; Reset sets it back to MaxMoney.
        /// </summary>
        public int Money = 200;
        const int MaxMoney = 200;
        /// <summary>
        /// Also used by Reset as the circle's ammo and ammo capacity.
        /// </summary>
        const int weaponAnimationScale = 15;

        /// <summary>
        /// Check if mouse movements have happened, handle it.
        /// </summary>
        /// 
        #region Player Interface


        private void GetInput(float elapsed, int index, bool useGamePad, Camera camera) {
            // Reads one frame of input for player slot index and writes movement intent, look
            // delta, jump, duck, sprint and weapon choices into fields; in every state except Run
            // it only clears movement and look.
            PlayerIndex playerIndex = AbductedGame.playerInfo[index].playerIndex;
            AbductedGame.PlayerController controlStyle = AbductedGame.playerInfo[index].playerController;
            // Cleared first so nothing carries over from the previous frame, including the early
            // return below.
            movement = Vector2.Zero;
            viewChange = Vector2.Zero;
            if (Input.Controller.GameState != AbductedGame.GameStates.Run) {
                return;
            }
            Vector2 playerLook;
            // Scales the raw move input by frame time: WASD gives 50 × (1/60 × 10) ≈ 8.3 units at
            // 60 fps, which AddToPosition turns into moveVelocity for GetMovement.
            float footRot = elapsed * 10;
            Vector2 scale = Vector2.One;
            // The invert settings are read from slot 0 for every player.
            if (GameSettings.InvertX[0]) {
                scale.X = -1;
            }
            if (GameSettings.InvertY[0]) {
                scale.Y = -1;
            }
            // Sprint is a held gamepad button, or the middle mouse button.
            IsRunning = (useGamePad && Input.Controller.CheckButton2(SprintButton, index, controlStyle)) || (!useGamePad && Input.Controller.MiddleButton2 == ButtonState.Pressed);

            #region Input handling

            // ********Look ********
            //look down/up and left/right
            if (useGamePad) {
                Vector2 joystick = Input.Controller.RightThumbStick2(playerIndex, controlStyle);

                // responseScale counts seconds of deflection; the response is (responseScale × 10)
                // squared, capped at 1, so it reaches full strength after 0.1 seconds and is 0.25
                // at 0.05 seconds.
                if (joystick.LengthSquared() > 0)
                    responseScale = responseScale + elapsed;
                else
                    responseScale = 0;
                float responseValue = responseScale * 10;
                responseValue = (float)Math.Min(responseValue * responseValue, 1);

                bool smooth = GameSettings.AimSmoothing[index];

                // Exponential smoothing: 60% of the last value plus 40% of the new stick value,
                // with the new value scaled by the ramp when aim smoothing is on.
                ThumbstickVal = ((0.6f) * ThumbstickVal) + ((1 - 0.6f) * joystick * (smooth ? responseValue : 1));

                // Cubing the deflection gives fine control near the centre: half deflection turns
                // at an eighth of full speed.
                float power = PowerCurve(ThumbstickVal.Length());
                // Turn rate grows by 1.7 per sensitivity step; at sensitivity 2 the factor is 2.89
                // × 0.4 ≈ 1.16, and zoom divides it, so zoom 3 turns three times slower.
                float mult = (float)Math.Pow(1.7, GameSettings.Sensitivity[0]) * MaxJumpTime;
                float rot = mult * power / zoom;

                playerLook.X = ThumbstickVal.X * scale.X;
                playerLook.Y = ThumbstickVal.Y * scale.Y;
                // Pushing right gives a negative yaw change; the pitch sign follows the stick Y
                // sign directly.
                viewChange.X = -rot * playerLook.X * elapsed;
                viewChange.Y = rot * playerLook.Y * elapsed;
            } else {
                rotateamount = 0.008333334f;
                // retrieve mouse coordinates
                Point MouseLocation = new Point();
                MouseLocation.X = Mouse.GetState().X;
                MouseLocation.Y = Mouse.GetState().Y;

                // look left/right
                if (!mouseToggle) {
                    // The first mouse frame only recentres the pointer, so a leftover pointer
                    // offset does not turn the view.
                    mouseToggle = true;
                    Mouse.SetPosition(GameSettings.ScreenRect.Width / 2, GameSettings.ScreenRect.Height / 2);
                } else if (mouseToggle && MouseLocation != originalMouseLocation) {
                    // Offset of the pointer from the screen-rectangle centre: 20 pixels to the
                    // right gives a yaw change of -0.5 × 20 × 0.00833 ≈ -0.083 radians; the
                    // pointer is then recentred.
                    float dx = MouseLocation.X - (GameSettings.ScreenRect.X + GameSettings.ScreenRect.Width / 2);
                    float dy = MouseLocation.Y - (GameSettings.ScreenRect.Y + GameSettings.ScreenRect.Height / 2);

                    viewChange.X = -0.5f * dx * rotateamount;
                    viewChange.Y = -0.5f * dy * rotateamount;

                    Mouse.SetPosition(GameSettings.ScreenRect.Width / 2, GameSettings.ScreenRect.Height / 2);
                }
            }
            // Holding zoom with the crossbow grows zoom by 2 × elapsed of itself each frame up to
            // 3, about 34 frames from 1 at 60 fps, and releasing shrinks it back to 1 at the same
            // rate; the value is sent to the game manager each frame.
            if (this.currentWeapon != null && this.currentWeapon.Type == WeaponBase.WeaponType.Crossbow) {
                if (Input.Controller.CheckKey2(Keys.Z) || Input.Controller.CheckButton2(8, index, controlStyle)) {
                    this.zoom += this.zoom * elapsed * 2;
                    if (this.zoom > 3.0f) {
                        this.zoom = 3.0f;
                    }
                    this.gameMgr.SetZoom(this.zoom, index);
                } else {
                    this.zoom -= this.zoom * elapsed * 2;
                    if (this.zoom < 1.0f) {
                        this.zoom = 1.0f;
                    }
                    this.gameMgr.SetZoom(this.zoom, index);
                }
            } else {
                // Other weapons reset zoom at once without calling SetZoom.
                this.zoom = 1.0f;
            }

            // Pitch is clamped to ±1.5 radians.
            if (this.updownRot > 1.5) {
                this.updownRot = 1.5f;
            } else if (this.updownRot < -1.5) {
                this.updownRot = -1.5f;
            }
            // ******** Move ********
            //start by resetting the moveposition and direction
            Vector3 moveVector = new Vector3(0, 0, 0);

            // move player with keyboard
            if (Input.Controller.CheckKeyToggle2(Keys.Z))
                zToggle = !zToggle;

            if (Input.Controller.CheckKeyToggle2(Keys.B))
                bToggle = !bToggle;
            // Stick up gives a negative Z, which is forward in view space; gamepad moves are
            // scaled by 30 and keys by 50.
            if (useGamePad) {
                moveChange = Input.Controller.LeftThumbStick2(playerIndex, controlStyle);

                moveVector.X += moveChange.X * 30;
                moveVector.Z -= moveChange.Y * 30;

                // Button 4 is also OperateButton, so the same press clears the stopwatch and
                // operates whatever is under the crosshair.
                if (Input.Controller.CheckButton2(4, index, controlStyle))
                    this.gameMgr.ClearStopWatch();
            } else {
                moveChange = Vector2.Zero;
                // Later keys overwrite earlier ones: with W and S held, S wins, and with D and A
                // held, A wins.
                if (Input.Controller.CheckKey2(Keys.W))
                    moveChange.Y = -1;
                if (Input.Controller.CheckKey2(Keys.S))
                    moveChange.Y = 1;
                if (Input.Controller.CheckKey2(Keys.D))
                    moveChange.X = 1;
                if (Input.Controller.CheckKey2(Keys.A))
                    moveChange.X = -1;

                moveVector += new Vector3(moveChange.X, 0, moveChange.Y) * 50;
            }

            // Keeps yaw within -Pi to Pi, so comparisons with wrapped angles elsewhere stay valid.
            if (leftrightRot < -MathHelper.Pi)
                leftrightRot += MathHelper.TwoPi;
            else if (leftrightRot > MathHelper.Pi)
                leftrightRot -= MathHelper.TwoPi;

            // Only yaw is applied to the move vector, so pitch does not change walking.
            AddToPosition(moveVector * footRot, updownRot, leftrightRot, moveSpeed);
            // Alt-fire held this frame; FireWeapon turns its release into a grenade toss.
            missleFlag = (useGamePad && Input.Controller.CheckButton2(7, index, controlStyle)) || (!useGamePad && Input.Controller.RightButton2 == ButtonState.Pressed);

            // Number keys 2 to 5 choose pistol, rifle, shotgun and crossbow; if the chosen weapon
            // is disabled or its magazine is empty, the method returns and the rest of this
            // frame's input (operate, reload, jump, duck, cycling) is skipped.
            if (!useGamePad && Input.Controller.CheckKeyToggle2(Keys.D2)) {
                if (pistol.Enabled && pistol.AmmoValue != 0)
                    SetWeapon(WeaponBase.WeaponType.Pistol);
                else
                    return;
            }
            if (!useGamePad && Input.Controller.CheckKeyToggle2(Keys.D3)) {
                if (zapper.Enabled && zapper.AmmoValue != 0)
                    SetWeapon(WeaponBase.WeaponType.Rifle);
                else
                    return;
            }

            if (!useGamePad && Input.Controller.CheckKeyToggle2(Keys.D4)) {
                if (shotgun.Enabled && shotgun.AmmoValue != 0)
                    SetWeapon(WeaponBase.WeaponType.ShotGun);
                else
                    return;
            }
            if (!useGamePad && Input.Controller.CheckKeyToggle2(Keys.D5)) {
                if (crossbow.Enabled && crossbow.AmmoValue != 0)
                    SetWeapon(WeaponBase.WeaponType.Crossbow);
                else
                    return;
            }

            // Cleared every frame; UpdatePosition reads it when choosing Landing or Roll.
            checkRolling = false;

            // Operate
            if ((useGamePad && Input.Controller.CheckButtonToggle2(OperateButton, index, controlStyle))
                || (!useGamePad && Input.Controller.CheckKeyToggle2(Keys.E))) {
                // Operate acts only on the object GetLevelIntersect found under the crosshair on
                // the previous fire pass.
                if (ActionModel != null) {
                    this.RunAction(ActionModel, index);
                }
            }

            // Reload
            if ((useGamePad && Input.Controller.CheckButton2(ReloadButton, index, controlStyle))
                || (!useGamePad && Input.Controller.CheckKey(Keys.R))) {
                // Reload is checked while the input is held, so SetReload is called every frame it
                // is down.
                if (currentWeapon != null && currentAmmo != null) {
                    currentWeapon.SetReload(this.currentAmmo);
                }
            }

            if ((!useGamePad && Input.Controller.CheckKeyToggle2(Keys.F)) || (useGamePad && Input.Controller.CheckButtonToggle2(6, index, controlStyle))) {
            }

            // Jump
            isJumping = (useGamePad && Input.Controller.CheckButton2(JumpButton, index, controlStyle)) || (!useGamePad && Input.Controller.CheckKey2((Keys.Space)));

            // Duck
            if ((useGamePad && Input.Controller.CheckButtonToggle2(DuckButton, index, controlStyle)) || (!useGamePad && Input.Controller.CheckKeyToggle2(Keys.C))) {
                // Duck is a toggle; Update eases playerOffset toward the crouch height while it is
                // set.
                isDucking = !isDucking;
            }

            // A fresh jump press clears any jump-pad settings, so a normal jump uses MaxJumpTime.
            if (isJumping && !wasJumping) {
                jumpPadJump = false;
                jumpPadMaxTime = 0;
            }

            // Next Weapon
            if ((useGamePad && Input.Controller.CheckButtonToggle2(9, index, controlStyle)) || (!useGamePad && Input.Controller.CheckKeyToggle2(Keys.V))) {
                if (currentWeapon != null) {
                    WeaponBase.WeaponType type = currentWeapon.Type;
                    bool changedWeapon = false;
                    for (int i = 0; i < 7; i++) {
                        bool weaponChanged = SetWeapon(GetNextWeapon(type));
                        changedWeapon = weaponChanged;
                        if (weaponChanged) {
                            break;
                        }
                    }
                    if (!changedWeapon) {
                        SetWeapon(type);
                    }
                }
            }
            // Previous Weapon
            if ((useGamePad && Input.Controller.CheckButtonToggle2(6, index, controlStyle)) || (!useGamePad && Input.Controller.CheckKeyToggle2(Keys.F))) {
                if (currentWeapon != null) {
                    WeaponBase.WeaponType type = currentWeapon.Type;
                    bool changedWeapon = false;
                    for (int i = 0; i < 7; i++) {
                        bool weaponChanged = SetWeapon(GetLastWeapon(type));
                        changedWeapon = weaponChanged;
                        if (weaponChanged) {
                            break;
                        }
                    }
                    if (!changedWeapon) {
                        SetWeapon(type);
                    }
                }
            }

            // Landing, Knockdown, Saving and Getup freeze movement; ducking halves it.
            if (this.playerAction == PlayerAction.Landing || this.playerAction == PlayerAction.Knockdown || this.playerAction == PlayerAction.Saving || this.playerAction == PlayerAction.Getup) {
                movement = Vector2.Zero;
            } else if (isDucking) {
                movement = movement / 2.0f;
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// Builds a save record holding the floor position, health upgrades, pistol state, current
        /// weapon, money, score and model; the other fields are written as 0.
        /// </summary>
        public SaveGameData GetSaveData() {
            SaveGameData data = new SaveGameData();
            data.MusicVolume = 0;
            data.EffectsVolume = 0;
            data.Brightness = 0;
            data.LevelId = 0;
            data.LevelSeed = 0;
            // Stores X and Z only; SetLoadData writes back just those two.
            data.PlayerPosition = new Vector2(position.X, position.Z);
            data.Difficulty = 0;
            data.Weapons = 0;
            data.HealthUpgrades = HealthUpgrades;
            data.PistolUpgrades = pistol.Upgrades;
            data.PistolAmmo = pistol.AmmoValue;
            data.CurrentWeapon = 0;
            if (currentWeapon != null) {
                data.CurrentWeapon = (int)currentWeapon.Type;
            }
            data.Money = Money;
            data.Score = Score;
            data.PlayerModel = (int)playerType;
            data.MazeSize = 0;
            return data;
        }

        /// <summary>
        /// Loading first resets the player with the parameterless Reset.
        /// </summary>
        public bool SetLoadFlags(SaveGameData loadData) {
            Reset();
            return true;
        }

        /// <summary>
        /// Applies a save record: revives the player, rebuilds health from the upgrade count,
        /// equips the saved weapon, restores money and score, reapplies the pistol upgrade and
        /// enables input; position is taken over only when resetPosition is set.
        /// </summary>
        public bool SetLoadData(SaveGameData loadData, bool resetPosition, bool newLevel) {
            isDead = false;
            isDying = false;
            isAlive = true;
            Score = 0;
            ScoreValid = true;
            playerAction = PlayerAction.Idle;
            velocity = Vector3.Zero;
            if (resetPosition) {
                position.X = loadData.PlayerPosition.X;
                position.Z = loadData.PlayerPosition.Y;
            }
            HealthUpgrades = loadData.HealthUpgrades;
            // Health and maximum health become BaseHealth × (1 + upgrades): one upgrade gives
            // 1000.
            Health = maxHealth = BaseHealth + BaseHealth * HealthUpgrades;
            pistol.Upgrades = loadData.PistolUpgrades;
            // Goes through SetWeapon, so it equips at once only when no real weapon is held;
            // otherwise it starts the unequip swap.
            SetWeapon((WeaponBase.WeaponType)loadData.CurrentWeapon);
            Money = loadData.Money;
            Score = loadData.Score;
            UpgradeWeapons();
            if (!newLevel) {
                // On a reload within the same level the pistol keeps at least half its capacity:
                // saved 5 with a capacity of 24 becomes 12.
                pistol.AmmoValue = Math.Max(loadData.PistolAmmo, pistol.MaxAmmoValue / 2);
            }
            EnablePlayer();
            return true;
        }

        public void SetSave(Vector3 position) {
        }

        /// <summary>
        /// SetSave(false) ends the Saving state by returning to Idle.
        /// </summary>
        public void SetSave(bool flag) {
            if (!flag) {
                playerAction = PlayerAction.Idle;
            }
        }

        public void SetRoom(GameLevel room) {
        }

        public bool JumpKeyFlag {
            get {
                return jumpKeyFlag;
            }
            set {
                jumpKeyFlag = value;
            }
        }

        /// <summary>
        /// GamePad and JoyStick controllers both take the gamepad input path; anything else uses
        /// mouse and keyboard.
        /// </summary>
        private bool UseGamePad(int index) {
            if (AbductedGame.playerInfo[index].playerController == AbductedGame.PlayerController.GamePad || (AbductedGame.playerInfo[index].playerController == AbductedGame.PlayerController.JoyStick))
                return true;
            return false;
        }
        #region Player Interface
        public float Zoom {
            get {
                return zoom;
            }
        }

        //move to camera
        public void AddToPosition(Vector3 vectorToAdd, float updownRot, float leftrightRot, float moveSpeed) {
            // Rotates the input vector by yaw into world space and stores it as moveVelocity: at
            // yaw Pi/2 the forward vector (0, 0, -8.3) becomes (-8.3, 0, 0).
            Matrix rotate = Matrix.CreateRotationY(leftrightRot);
            Vector3 v = Vector3.Transform(vectorToAdd, rotate);

            moveVelocity = v;
        }
        #endregion

        /// <summary>
        /// Operates a usable object; doors toggle from the player's position, while upgrade
        /// stations and switches receive the player and slot; other model types are ignored.
        /// </summary>
        public void RunAction(BaseModel model, int playerIndex) {
            switch (model.GetModelType()) {
                case BaseModel.ModelType.Door:
                    BaseDoor door = (BaseDoor)model;
                    door.RunOpenClose(0, position);
                    break;
                case BaseModel.ModelType.UpgradeStation:
                    UpgradeStation upgrade = (UpgradeStation)model;
                    upgrade.RunAction(this, playerIndex);
                    break;
                case BaseModel.ModelType.Switch:
                    GameSwitch g_switch = (GameSwitch)model;
                    g_switch.RunAction(this, playerIndex);
                    break;
            }
        }

        /// <summary>
        /// Returns the point on a four-corner outline nearest to point: it starts with the nearest
        /// corner, then tests the point that CheckPointLine gives on each edge, with the last edge
        /// wrapping back to corner 0, and keeps any strictly closer result.
        /// </summary>
        public Vector2 PointRectangleIntersect(Vector2 point, Vector2[] rect) {
            float dist = Vector2.Distance(point, rect[0]);
            Vector2 returnPoint = rect[0];

            for (int i = 1; i < 4; i++) {
                float d = Vector2.Distance(point, rect[i]);
                if (d < dist) {
                    dist = d;
                    returnPoint = rect[i];
                }
            }
            for (int i = 0; i < 4; i++) {
                Vector2 closest = CollisionRoutines.CheckPointLine(rect[i], rect[(i + 1) % 4], point);
                float d = Vector2.Distance(point, closest);
                if (d < dist) {
                    dist = d;
                    returnPoint = closest;
                }
            }

            return returnPoint;
        }

        /// <summary>
        /// Screen-space nudge toward a target: it returns zero when the crosshair is already on an
        /// enemy or no model is given; screenOffset is the target edge in 0 to 1 screen units, with
        /// the centre at 0.5.
        /// </summary>
        public Vector2 MoveAssist(Vector2 aimMovement, CollisionModel fovModel, float elapsed, Vector2 screenOffset, int playerIndex) {
            if (CursorTargetValid)
                return Vector2.Zero;

            // Assist setting 7 gives a sensitivity of exactly 1.
            float sensitivity = (float)Math.Sqrt(GameSettings.AimAssist[playerIndex] / 7f);

            if (fovModel != null) {
                aimTimer += elapsed;
                // Both components carry the full stick deflection length, so diagonal and straight
                // input push equally.
                Vector2 moveVector = new Vector2(aimMovement.Length());

                // Pushes toward the side of the screen where the target edge lies.
                float xm = (screenOffset.X - 0.5f < 0) ? -1 : 1;
                float ym = (screenOffset.Y - 0.5f < 0) ? -1 : 1;

                float xScale = 1;
                float horizontalOffset = (float)Math.Abs(screenOffset.X - 0.5f);
                // Within 0.01 of the centre the push fades linearly to zero: an offset of 0.005
                // halves it.
                if (horizontalOffset < 0.01f)
                    xScale = horizontalOffset / 0.01f;

                float yScale = 1;
                float verticalOffset = (float)Math.Abs(screenOffset.Y - 0.5f);
                if (verticalOffset < 0.01f)
                    yScale = verticalOffset / 0.01f;

                // Per-frame step: full stick, sensitivity 1 and 60 fps give 1 × 1 × 0.0167 × 0.1 ≈
                // 0.0017 screen units.
                aimAmount.X = xm * moveVector.X * sensitivity * elapsed * xScale * 0.1f;
                aimAmount.Y = ym * moveVector.Y * sensitivity * elapsed * yScale * 0.1f;
                // Never steps past the target edge; a larger step is replaced by the remaining
                // offset.
                if (Math.Abs(aimAmount.X) > horizontalOffset) {
                    aimAmount.X = screenOffset.X - 0.5f;
                }
                if (Math.Abs(aimAmount.Y) > verticalOffset) {
                    aimAmount.Y = screenOffset.Y - 0.5f;
                }
                moveAssistVector = new Vector2(xm * moveVector.X * sensitivity * xScale, ym * moveVector.Y * sensitivity * yScale);

                // Negated because moving the view toward the target shifts it the other way on
                // screen.
                return -aimAmount;
            }
            return Vector2.Zero;
        }

        /// <summary>
        /// Unsigned angle from the arc cosine of the clamped dot product of the normalised vectors,
        /// given the sign of the dot product with DestVectorsRight, so the result lies between -Pi
        /// and Pi; AimAssist checks for coincident points first so no zero-length vector reaches
        /// it.
        /// </summary>
        public static double GetSignedAngleBetween2DVectors(Vector3 FromVector, Vector3 DestVector, Vector3 DestVectorsRight) {
            // normalize the vectors
            FromVector.Normalize();
            DestVector.Normalize();
            DestVectorsRight.Normalize();
            // get the dotproduct
            float DotProduct = Vector3.Dot(FromVector, DestVector);
            // get the right dotproduct
            float RightDotProduct = Vector3.Dot(FromVector, DestVectorsRight);
            // ensure the dotproduct is 1 > DotProduct > -1 to avoid error with acos
            DotProduct = MathHelper.Clamp(DotProduct, -1.0f, 1.0f);
            // get the angle
            double Angle = Math.Acos(DotProduct);
            // if the right dot product isn't >0, the angle should be reversed
            if (RightDotProduct < 0) {
                Angle *= -1.0;
            }
            // return the correct angle
            return Angle;
        }

        /// <summary>
        /// Applies aim assistance to the view rotation when a monster is near the aim point.
        /// </summary>
        public void AimAssist(Vector2 viewChange, Vector2 moveChange, Vector3 position, Vector3 previousPosition, Camera camera, float elapsed, int playerIndex) {

            // Adds aim assistance to the look delta: with no enemy in the assist window it applies
            // the look unchanged; otherwise it scales the look by how near the target edge is to
            // the centre and how long aim has stayed there, and adds MoveAssist's nudge.
            AimDirection = 0;
            // Sensitivity 0 uses the 0.1 window and sensitivity 1 the 0.25 window.
            float sensitivity = (float)Math.Sqrt(GameSettings.AimAssist[playerIndex] / 10);
            Vector2 aimRange = Vector2.Lerp(fovRange0, fovRange1, sensitivity);
            EnemyManager.ScreenBounds screenBounds;
            // Returns the enemy inside the window, if any, with its screen bounds in 0 to 1 units.
            CollisionModel hitModel = gameMgr.CheckMonsterFOV(camera, aimRange, out screenBounds);
            // No target: neutral gains, plain look applied, and the assist state is reset for the
            // next target.
            if (hitModel == null) {
                leftRightScale = 1;
                upDownScale = 1;
                aimAmount = Vector2.Zero;
                AimValid = false;
                leftrightRot += viewChange.X;
                updownRot += viewChange.Y;
                moveAssistVector = Vector2.Zero;
                return;
            }

            rectPoints[0] = screenBounds.Min - new Vector2(0.1f, 0.1f);
            rectPoints[1] = new Vector2(screenBounds.Min.X - 0.1f, screenBounds.Max.Y + 0.1f);
            rectPoints[2] = screenBounds.Max + new Vector2(0.1f, 0.1f);
            rectPoints[3] = new Vector2(screenBounds.Max.X + 0.1f, screenBounds.Min.Y - 0.1f);

            // These gains use the previous frame's AimPoint, clamped to 0.3 to 1; they survive
            // only when AimDirection comes out zero, as every other branch below overwrites them.
            leftRightScale = MathHelper.Clamp((float)(Math.Abs(AimPoint.X - 0.5f) / aimRange.X), 0.3f, 1.0f);
            upDownScale = MathHelper.Clamp((float)(Math.Abs(AimPoint.Y - 0.5f) / aimRange.Y), 0.3f, 1.0f);

            float playerRotation = 0;
            // compute orientation
            Vector3 FromVector = new Vector3();
            Vector3 ToVector = new Vector3();
            Vector3 DestsRight = new Vector3();
            Vector3 myPosition = position;
            Vector3 myPreviousPos = previousPosition;
            Vector3 targetPosition = hitModel.Position;
            // Flattening all three points to the eye height makes the angle purely horizontal.
            myPreviousPos.Y = targetPosition.Y = myPosition.Y;

            // From
            FromVector = myPosition - targetPosition;
            // To
            ToVector = myPreviousPos - targetPosition;
            //  right
            DestsRight = Vector3.Transform(ToVector, Matrix.CreateRotationY(MathHelper.PiOver2));
            // compute 
            if (myPosition == myPreviousPos || myPosition == targetPosition) {
                playerRotation = 0;
            } else {
                playerRotation = (float)GetSignedAngleBetween2DVectors(FromVector, ToVector, DestsRight);
            }

            if (playerRotation > 0) {
                breakCount++;
            }
            Vector2 aimMultiplier = Vector2.One;
            float reducedSensitivity = GameSettings.AimAssist[playerIndex] / 10f;
            reducedSensitivity = (float)Math.Sqrt(reducedSensitivity);

            float screenDistance;
            float xEdgeOffset = 0.5f;
            float yEdgeOffset = 0.5f;
            // When the target straddles the centre line, that axis gets no assist.
            if (screenBounds.Max.X > 0.5 && screenBounds.Min.X < 0.5) {
                aimMultiplier.X = screenDistance = 0;
                xEdgeOffset = 0.5f;
            } else {
                // Uses the target edge nearest the centre and records it as the aim point.
                if (Math.Abs(screenBounds.Min.X - 0.5f) < Math.Abs(screenBounds.Max.X - 0.5f)) {
                    screenDistance = (float)Math.Abs(screenBounds.Min.X - 0.5);
                    xEdgeOffset = screenBounds.Min.X;
                } else {
                    screenDistance = (float)Math.Abs(screenBounds.Max.X - 0.5);
                    xEdgeOffset = screenBounds.Max.X;
                }
                // Full assist within half the window, falling linearly to zero at the window edge:
                // window 0.2 and distance 0.15 give 1 − 0.05 / 0.1 = 0.5.
                if (screenDistance <= aimRange.X / 2) {
                    aimMultiplier.X = 1f;
                } else if (screenDistance > aimRange.X / 2 && screenDistance < aimRange.X) {
                    aimMultiplier.X = aimMultiplier.X * (1 - (screenDistance - aimRange.X / 2) / (aimRange.X / 2));
                } else {
                    aimMultiplier.X = 0;
                }
            }

            // compute distance to screen edges, use minimum distance.
            if (screenBounds.Max.Y > 0.5 && screenBounds.Min.Y < 0.5) {
                aimMultiplier.Y = screenDistance = 0;
                yEdgeOffset = 0.5f;
            } else {
                if (Math.Abs(screenBounds.Min.Y - 0.5f) < Math.Abs(screenBounds.Max.Y - 0.5f)) {
                    screenDistance = (float)Math.Abs(screenBounds.Min.Y - 0.5);
                    yEdgeOffset = screenBounds.Min.Y;
                } else {
                    screenDistance = (float)Math.Abs(screenBounds.Max.Y - 0.5);
                    yEdgeOffset = screenBounds.Max.Y;
                }
                if (screenDistance <= aimRange.X / 2) {
                    aimMultiplier.Y = 1;
                } else if (screenDistance > aimRange.Y / 2 && screenDistance <= aimRange.Y) {
                    aimMultiplier.Y = aimMultiplier.Y * (1 - (screenDistance - aimRange.Y / 2) / (aimRange.Y / 2));
                } else {
                    aimMultiplier.Y = 0;
                }
            }

            // AimPoint is the nearest target edge per axis, or 0.5 on an axis the target
            // straddles.
            AimPoint = new Vector2(xEdgeOffset, yEdgeOffset);
            AimValid = true;

            float viewLength = viewChange.Length();
            // The nudge is scaled by the square root of the look length, so it is zero while the
            // player is not turning.
            viewLength = (float)Math.Sqrt(viewLength);
            // new aim assist
            Vector2 moveVector = MoveAssist(moveChange, hitModel, elapsed, AimPoint, playerIndex) * viewLength;
            // On-target branch: the aim point is within 0.02 of the centre, the square root of
            // 0.0004.
            if (Vector2.DistanceSquared(AimPoint, new Vector2(0.5f, 0.5f)) < 0.0004f) {
                aimTimer += elapsed;
                // Ratio of the look that remains after subtracting the circling angle; 1 when
                // there is no horizontal look or the subtraction grows it.
                float moveCos =
                    viewChange.X == 0 || Math.Abs(viewChange.X - playerRotation) > Math.Abs(viewChange.X)
                        ? 1 : Math.Abs((viewChange.X - playerRotation) / viewChange.X);

                // Strong slowdown during the first 0.1 + 0.4 × sensitivity seconds: at sensitivity
                // 1 and moveCos 1 the horizontal gain is 0.8 − 0.75 = 0.05 for half a second, then
                // 1 − multiplier × sensitivity × moveCos clamped to at least 0.1.
                if (aimTimer < 0.1f + MaxJumpTime * reducedSensitivity) {
                    leftRightScale = 0.8f - reducedSensitivity * 0.75f * moveCos;
                } else {
                    leftRightScale = 1f - aimMultiplier.X * reducedSensitivity * moveCos;
                    leftRightScale = MathHelper.Clamp(leftRightScale, 0.1f, 1);
                }

                // The vertical slowdown is halved at sensitivity 1 for its first half second.
                if (aimTimer < 0.5f * reducedSensitivity) {
                    upDownScale = 0.5f - reducedSensitivity * 0.5f;
                } else {
                    upDownScale = 1 - reducedSensitivity * 0.5f;
                }
            } else {
                // Off target: the timer restarts, and the look direction relative to the target
                // decides the gains.
                aimTimer = 0;
                // test for direction to help aim

                AimDirection = Vector2.Dot(viewChange, new Vector2(0.5f, 0.5f) - AimPoint);
                float moveCos =
                    viewChange.X == 0 || Math.Abs(viewChange.X - playerRotation) > Math.Abs(viewChange.X)
                        ? 1 : Math.Abs((viewChange.X - playerRotation) / viewChange.X);

                if (AimDirection > 0) {
                    // monster is below middle aim point
                    leftRightScale = aimMultiplier.X;
                    leftRightScale = 1 + leftRightScale * reducedSensitivity * 0.9f;

                    upDownScale = aimMultiplier.Y;
                    upDownScale = 1 + upDownScale * reducedSensitivity * 0.9f;
                } else if (AimDirection < 0) {
                    // monster is above middle aim point
                    leftRightScale = 1 - aimMultiplier.X * reducedSensitivity * moveCos;
                    leftRightScale = MathHelper.Clamp(leftRightScale, 0.1f, 1);
                    upDownScale = 1 - aimMultiplier.Y * reducedSensitivity;
                    upDownScale = MathHelper.Clamp(upDownScale, 0.1f, 1);
                }
            }

            aimAmount.X = viewChange.X * leftRightScale;
            aimAmount.Y = viewChange.Y * upDownScale;

            // The nudge is added only when it has the same sign as the look on that axis, so
            // assistance never turns against the player's input.
            if ((viewChange.X <= 0 && moveVector.X <= 0) || (viewChange.X >= 0 && moveVector.X >= 0)) {
                leftrightRot += moveVector.X + aimAmount.X;
            } else {
                leftrightRot += aimAmount.X;
            }

            if ((viewChange.Y <= 0 && moveVector.Y <= 0) || (viewChange.Y >= 0 && moveVector.Y >= 0)) {
                updownRot += moveVector.Y + aimAmount.Y;
            } else {
                updownRot += aimAmount.Y;
            }
            if (AimValid && AimDirection != 0) {
                breakCount++;
            }
        }

        /// <summary>
        /// Cubes the magnitude and keeps the sign: -0.5 gives -0.125.
        /// </summary>
        private float PowerCurve(float value) {
            return (float)Math.Pow(Math.Abs(value), 3) * Math.Sign(value);
        }

        /// <summary>
        /// Handles the primary and alternate fire for one frame: a press or held beam fires the
        /// current weapon with the eye ray, the crosshair target is refreshed, and releasing
        /// alt-fire throws a grenade after a short toss.
        /// </summary>
        private void FireWeapon(int index, bool useGamePad, Vector3 playerVelocity, float elapsed, GameLevel level, Camera camera, Vector3 cursorPosition, Vector3 cursorDirection) {
            hasFired = false;
            firedDirection = 0f;
            bool pressed;
            Point MouseLocation = Input.Controller.MouseLocation2;
            // Mouse fire needs the left button with the pointer strictly inside the screen
            // rectangle, and no sprint.
            bool mouseFire = !useGamePad && this.IsRunning == false && Input.Controller.LeftButton2 == ButtonState.Pressed
                && MouseLocation.X > 0 && MouseLocation.X < GameSettings.ScreenRect.Width
                && MouseLocation.Y > 0 && MouseLocation.Y < GameSettings.ScreenRect.Height;

            // Gamepad fire is button 10; sprinting also blocks it.
            bool gamePadFire = useGamePad && this.IsRunning == false && Input.Controller.CheckButton2(10, index, AbductedGame.playerInfo[index].playerController);
            if (mouseFire || gamePadFire) {
                pressed = true;
            } else {
                pressed = false;
            }
            // Scripted control blocks both fire inputs.
            if (disablePlayer) {
                pressed = false;
            }
            // The previous strength is kept so the release frame, previous above 0 and now
            // unpressed, can be detected.
            previousAltFireStrength = altFireStrength;
            bool AltPressed = (missleFlag && !disablePlayer);
            if (AltPressed) {
                altFireStrength += elapsed;
            } else {
                altFireStrength = 0;
            }
            if (useGamePad) {
                fireDirection.Normalize();
            }

            bool triedFire = false;
            if (this.isAlive) {
                if (pressed) {
                    // A non-beam weapon fires only when wasPressed reads false; beam weapons fire
                    // every frame the input is held.
                    if (!wasPressed || currentWeapon.BeamWeapon) {
                        triedFire = true;
                        // A player below zero health cannot fire.
                        if (currentWeapon.CanFire && health >= 0) {
                            this.hasFired = true;
                            this.firedDirection = direction;
                            bool weaponFired = currentWeapon.GetFire(this.playerIndex, currentAmmo, WeaponBase.Source.Player, gameMgr, elapsed, rotationMatrix, playerVelocity, cursorPosition, cursorDirection, leftrightRot);

                            // Rumble on gamepads: one light motor value for rifle and circle, two
                            // values for the others; nonPistolShots in CheckPoint is incremented
                            // only inside this gamepad block.
                            if (weaponFired && AbductedGame.playerInfo[index].playerController == AbductedGame.PlayerController.GamePad) {
                                if (currentWeapon.Type == WeaponBase.WeaponType.Rifle || currentWeapon.Type == WeaponBase.WeaponType.Circle)
                                    Input.Controller.SetForceFeedback(index, AbductedGame.playerInfo[index].playerIndex, 0.1f);
                                else
                                    Input.Controller.SetForceFeedback(index, AbductedGame.playerInfo[index].playerIndex, 0.2f, 0.8f);

                                if (currentWeapon.Type != WeaponBase.WeaponType.Pistol && currentWeapon.Type != WeaponBase.WeaponType.Circle) {
                                    CheckPoint.nonPistolShots++;
                                }
                            }
                            this.hasFired = true;
                            this.firedDirection = direction;
                        }
                    }
                }
            }
            // The muzzle light fades at 5 per second and stops at 0.
            if (!triedFire) {
                lightStrength -= elapsed * 5;
                if (lightStrength < 0) {
                    lightStrength = 0;
                }
            }
            // Refreshes ActionModel and the cursor state from the eye ray every frame this method
            // runs.
            GetLevelIntersect(PlayerOffset, cursorPosition, cursorDirection);

            // Look for alt fire (unless hands are not free)
            handsFree = true;
            // A toss starts on the release frame of alt-fire, while a grenade can be thrown and no
            // toss is under way, and only if the weapon agrees to play its throw animation.
            if (previousAltFireStrength > 0 && !AltPressed && grenade.CanFire && !isTossing && handsFree) {
                // Start toss animation
                if (currentWeapon.ThrowAnimation()) {
                    tossValue = 0;
                    hasTossed = false;
                    isTossing = true;
                    // Holding alt-fire for 0.5 seconds gives strength 0.5; anything past one
                    // second is 1.
                    tossStrength = previousAltFireStrength;
                    if (tossStrength > 1) {
                        tossStrength = 1;
                    }
                    firedDirection = direction;
                    // Create velocity
                    throwVelocity = Vector3.Zero;
                    // Direction is the view forward (-sin yaw, −cos yaw) raised by sin(pitch) +
                    // 0.3, normalised, then given speed 500 + 400 × strength, so 500 to 900.
                    throwVelocity.Z = -(float)Math.Cos((double)leftrightRot);
                    throwVelocity.X = -(float)Math.Sin((double)leftrightRot);
                    throwVelocity.Y = (float)Math.Sin((double)updownRot) + 0.3f;
                    throwVelocity.Normalize();
                    throwVelocity *= 500 + MaxFallSpeed * tossStrength;

                    // The vertical part is clamped to 100 to 400: a level throw at full strength
                    // has Y ≈ 0.3 / 1.044 × 900 ≈ 258, inside the range.
                    if (throwVelocity.Y > MaxFallSpeed) {
                        throwVelocity.Y = MaxFallSpeed;
                    } else if (throwVelocity.Y < 100) {
                        throwVelocity.Y = 100;
                    }
                    // Facing is held on the throw direction for at least one second.
                    if (faceDelay < 1.0f) {
                        faceDelay = 1.0f;
                    }
                    lastFacingAngle = facingAngle;
                }
            } else if (this.isTossing) {
                // The grenade leaves 0.25 seconds into the toss.
                tossValue += elapsed;
                if (tossValue >= 0.25f && !hasTossed) {
                    // The grenade inherits only the part of the player's velocity along the throw
                    // direction, never a negative part: running sideways adds nothing.
                    float l = throwVelocity.LengthSquared();
                    // Guards the division for a zero throw vector.
                    if (l == 0) {
                        l = 0.001f;
                    }
                    float n = Vector3.Dot(velocity, throwVelocity) / l;
                    if (n < 0) {
                        n = 0;
                    }
                    playerVelocity = n * throwVelocity;
                    grenade.GetFire(WeaponBase.Source.Player, this, index, elapsed, this.rotationMatrix, playerVelocity, throwVelocity);

                    hasTossed = true;
                }
                // The toss ends after one second, which allows the next one.
                if (tossValue >= 1f) {
                    isTossing = false;
                }
            }
        }

        public void PlayerDieMessage() {
        }

        public void DieMessage() {
        }

        /// <summary>
        /// Instant death: health goes to -100, the Dying state starts its 4-second countdown to
        /// isDead in Update, the death sound plays, the weapon is deactivated and the breathing
        /// loop stops.
        /// </summary>
        public void Kill() {
            health = -100;
            isDying = true;
            playerAction = PlayerAction.Dying;
            runTime = 4;
            SoundManager.Play(gameMgr, dieSoundId);
            if (currentWeapon != null) {
                currentWeapon.Deactivate(gameMgr, true);
            }
            if (breathingInstanceID >= 0) {
                SoundManager.Stop(gameMgr, breathingId, breathingInstanceID);
                breathingInstanceID = -1;
            }
        }

        /// <summary>
        /// Melee hits choose the slash overlay, attackIndex 1 taking slashh and anything else
        /// slashv, then the common damage handler runs.
        /// </summary>
        public void weaponsFire(Vector3 velocity, int dmg, bool headShot, Vector3 location, WeaponBase.AttackType attackType, int attackIndex, Vector3 attackerPosition) {
            if (attackType == WeaponBase.AttackType.Melee) {
                this.slashTime = 1.5f;
                this.slash = attackIndex == 1 ? this.slashh : this.slashv;
            }
            this.weaponsFire(velocity, dmg, headShot, location, attackType, attackerPosition);
        }

        /// <summary>
        /// Applies a hit: it sets knockback, damage arrows and screen flashes, scales damage by
        /// mode and difficulty, subtracts it, and on a lethal hit starts the death sequence.
        /// </summary>
        public override void weaponsFire(Vector3 velocity, int dmg, bool headShot, Vector3 location, WeaponBase.AttackType attackType, Vector3 attackerPosition) {
            // Spawn protection and an already dead player ignore the hit entirely, including the
            // arrows and flashes.
            if (this.spawnSafeTime > 0f) {
                return;
            }
            if (Health < 0)
                return;
            // Any hit ends the kill streak.
            stats.killStreak = 0;
            // Knockback is horizontal: vertical push is removed and the rest scaled by 100.
            velocity.Y = 0f;
            weaponsVelocity = velocity * 100;
            float damageModifier = GameSettings.ArenaMode ? GameSettings.ArenaPlayerDamage : 1.0f;
            // Half the raw damage, times the arena damage factor in arena mode.
            float damage = dmg * 0.5f * damageModifier;

            // Angle from the view yaw to the attacker; beyond 0.75 radians on either side it
            // lights the matching arrow for 3 seconds.
            float sourceDirection = GetSignedAngleBetween3DVectors(attackerPosition, position);
            float rotation1 = CollisionModel.WrapAngle(this.leftrightRot - sourceDirection);

            if (rotation1 < -.75) {
                this.leftArrowTime = maxArrowTime;
            } else if (rotation1 > .75) {
                this.rightArrowTime = maxArrowTime;
            }
            if (attackType == WeaponBase.AttackType.BossMelee) {
                this.slashTime = 1.5f;
                this.slash = slashh;
            } else if (attackType != WeaponBase.AttackType.Melee) {
                // A fresh hit starts the flash at 0.5; a hit on a flash already below 0.4 restarts
                // it near the top: at 0.2 it becomes 0.4 + (0.1 − 0.05) = 0.45.
                if (hitTime <= 0) {
                    hitTime = 0.5f;
                } else if (hitTime < 0.4f) {
                    hitTime = 0.4f + (0.1f - hitTime / 4f);
                }
            }
            if (attackType == WeaponBase.AttackType.Burn) {
                burnTime = 1f;
            }

            // Insane multiplies damage by about 1.67, Hard by 1.25, the rest by 0.4: raw 100 on
            // Normal becomes 100 × 0.5 / 2.5 = 20.
            if (GameSettings.DifficultySelect == GameSettings.Difficulty.Insane)
                damage = damage / 0.6f;
            else if (GameSettings.DifficultySelect == GameSettings.Difficulty.Hard)
                damage = damage / 0.8f;
            else
                damage = damage / 2.5f;

            if (AbductedGame.playerInfo[playerIndex].playerController == AbductedGame.PlayerController.GamePad)
                Input.Controller.SetForceFeedback(playerIndex, AbductedGame.playerInfo[playerIndex].playerIndex, 0.5f);

            if (Health < 0)
                return;
            // God mode skips the subtraction, so the death branch below cannot be reached.
            if (Health >= 0 && !GameSettings.GodMode) {
                Health -= (int)damage;
            }
            // Surviving hits stop here; the rest runs only on the hit that takes health below
            // zero.
            if (Health >= 0)
                return;

            // Kill the player.
            if (currentWeapon != null) {
                currentWeapon.Deactivate(gameMgr, true);
            }
            // A death with a velocity or a location costs 10% of the score.
            if (velocity != Vector3.Zero || location != Vector3.Zero) {
                Score = (int)(Score * 0.90f);
            }
            // The body is thrown with 8% of the horizontal knockback and a large upward push,
            // which UpdatePosition clamps to MaxFallSpeed on its next step.
            this.weaponsVelocity *= 0.08f;
            this.weaponsVelocity.Y = 2000;
            isDying = true;
            runTime = 4;
            playerAction = PlayerAction.Dying;
            SoundManager.Play(gameMgr, dieSoundId);
        }

        public bool HasFired {
            get {
                return hasFired;
            }
        }
        public float FiredDirection {
            get {
                return firedDirection;
            }
        }

        /// <summary>
        /// Stops the current weapon and the breathing loop, drops velocity, and clears mouseToggle
        /// so the first frame after the pause recentres the mouse without turning.
        /// </summary>
        public void Paused() {
            if (currentWeapon != null)
                currentWeapon.Deactivate(gameMgr, false);

            if (breathingInstanceID >= 0) {
                SoundManager.Stop(gameMgr, breathingId, breathingInstanceID);
                breathingInstanceID = -1;
            }
            velocity = Vector3.Zero;
            mouseToggle = false;
        }

        /// <summary>
        /// Pitch, then yaw, with the eye as translation; rebuilt by UpdatePosition and Update and
        /// handed to weapons.
        /// </summary>
        Matrix rotationMatrix;
        /// <summary>
        /// Scripted control: set by SetPlayerAction and cleared by ClearPlayerAction; it blocks
        /// player input, firing and the HUD.
        /// </summary>
        bool disablePlayer = false;
        float playerRotation = 0;

        /// <summary>
        /// Builds this player's own view matrix from the eye and angles in viewCamera, then
        /// unprojects the screen centre at depth 0 and 1 to get the eye ray stored in
        /// cursorPosition and cursorDirection.
        /// </summary>
        public void GetScreenIntersect(GameLevel level, Camera camera) {
            GameMgr.UpdateViewMatrix(this.viewCamera, null, position, updownRot, leftrightRot, Vector3.Zero);
            Point screenPoint = new Point(GameSettings.ScreenRect.Width / 2, GameSettings.ScreenRect.Height / 2);
            Vector3 worldLocationNear = new Vector3(screenPoint.X, screenPoint.Y, 0);
            Vector3 worldLocationFar = new Vector3(screenPoint.X, screenPoint.Y, 1);
            Vector3 nearPoint = Unproject(worldLocationNear, this.viewCamera.Projection, this.viewCamera.View, Matrix.Identity);
            Vector3 farPoint = Unproject(worldLocationFar, this.viewCamera.Projection, this.viewCamera.View, Matrix.Identity);
            Vector3 direction = farPoint - nearPoint;
            direction.Normalize();
            cursorPosition = nearPoint;
            cursorDirection = direction;
        }

        /// <summary>
        /// Screen-to-world mapping that normalises X and Y against GameSettings.ScreenRect, with Y
        /// flipped, and depth against the device viewport: the rectangle centre maps to clip-space
        /// (0, 0).
        /// </summary>
        public Vector3 Unproject(Vector3 source, Matrix projection, Matrix view, Matrix world) {
            Matrix matrix = Matrix.Invert(Matrix.Multiply(Matrix.Multiply(world, view), projection));
            source.X = (((source.X - GameSettings.ScreenRect.X) / ((float)(GameSettings.ScreenRect.Width))) * 2f) - 1f;
            source.Y = -((((source.Y - GameSettings.ScreenRect.Y) / ((float)(GameSettings.ScreenRect.Height))) * 2f) - 1f);
            source.Z = (source.Z - graphics.Viewport.MinDepth) / (graphics.Viewport.MaxDepth - graphics.Viewport.MinDepth);
            Vector3 vector = Vector3.Transform(source, matrix);
            // Homogeneous w of the transformed point; the result is divided by it unless it is
            // essentially 1.
            float a = (((source.X * matrix.M14) + (source.Y * matrix.M24)) + (source.Z * matrix.M34)) + matrix.M44;
            if (!WithinEpsilon(a, 1f)) {
                vector = vector / a;
            }
            return vector;
        }

        Texture2D blank;

        /// <summary>
        /// Casts the eye ray 1000 units through the game manager's shot test and records what is
        /// under the crosshair: a usable level object within reach, or an enemy within 1200 units;
        /// the hit point is returned, or the origin on a miss.
        /// </summary>
        public Vector3 GetLevelIntersect(float yOffset, Vector3 worldLocationNear, Vector3 direction) {

            ActionModel = null;
            CursorTargetValid = false;

            Vector3 hitLocation;
            Plane hitSurface;
            CollisionModel hitModel;
            BSPLoader.Level.CollisionModel levelCModel;
            CollisionRoutines.CollisionType collision = gameMgr.GetShotIntersect(true, this.playerIndex, worldLocationNear, worldLocationNear + direction * 1000, out hitSurface, out hitLocation, out hitModel, out levelCModel);

            // A miss clears both cursor states as well.
            if (collision == CollisionRoutines.CollisionType.None) {
                ActionCursorModel = null;
                ActiveCursor = false;
                return Vector3.Zero;
            }

            // player model targeting is handled here
            if (levelCModel != null && levelCModel != null && levelCModel.owner != null && Vector3.DistanceSquared(worldLocationNear, hitLocation) < 15000) {
                BaseEntity owner = (BaseEntity)levelCModel.owner;
                if (owner.EntityType == EntityTypes.DoorEntity) {
                    BaseDoor door = levelCModel.owner as BaseDoor;
                    if (!door.CantUse)
                        ActionModel = (BaseModel)levelCModel.owner;
                    else
                        ActionModel = null;
                } else if (owner.EntityType == EntityTypes.SwitchEntity || owner.EntityType == EntityTypes.UpgradeStation) {
                    ActionModel = (BaseModel)levelCModel.owner;
                }
            } else if (collision == CollisionRoutines.CollisionType.Enemy && hitModel != null && hitModel.modelType == CollisionModel.ModelType.Enemy && Vector3.DistanceSquared(worldLocationNear, hitLocation) < 1200 * 1200) {
                EnemyZombie zombie = (EnemyZombie)hitModel;
                CursorTargetValid = true;
                if (zombie.EnemyModelType == EnemyManager.EnemyModelType.SteamJack) {
                    Vector3 collisionPoint;
                    Ray ray = new Ray(worldLocationNear, direction);
                    if (zombie.CheckCustomCollision(ray, out collisionPoint) != EnemyZombie.HitType.Hit) {
                        CursorTargetValid = false;
                    }
                }
            }

            // The HUD reads these copies rather than the working fields.
            ActionCursorModel = ActionModel;
            ActiveCursor = CursorTargetValid;
            return hitLocation;
        }

        public void SetAlpha(float alpha) {
            this.modelAlpha = alpha;
        }

        public void StartTeleport() {
        }

#region Payer Model Public Properties

        public Vector3 ArmDirection {
            get {
                return this.armDirection;
            }
        }


        /// <summary>
        /// True only on exact equality with the maximum.
        /// </summary>
        public bool HasMaxHealth {
            get {
                if (Health == maxHealth)
                    return true;
                return false;
            }
        }
        /// <summary>
        /// MaxHealthUpgrades is 1, so one upgrade counts as full.
        /// </summary>
        public bool HasMaxHealthUpgrades {
            get {
                if (HealthUpgrades == MaxHealthUpgrades) {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Cartridge and bolt pools are full at their upgrade limits; every other type reports
        /// full.
        /// </summary>
        public bool HasMaxAmmoUpgrades(WeaponAmmo.AmmoTypes type) {
            switch (type) {
                case WeaponAmmo.AmmoTypes.Cartridge:
                    if (cartridgeAmmo.Upgrades == cartridgeAmmo.MaxUpgrades) {
                        return true;
                    }
                    return false;
                case WeaponAmmo.AmmoTypes.Bolt:
                    if (boltAmmo.Upgrades == boltAmmo.MaxUpgrades) {
                        return true;
                    }
                    return false;
                default:
                    return true;
            }
        }
        /// <summary>
        /// True when the grenade count equals its capacity.
        /// </summary>
        public bool HasMaxGrenades {
            get {
                if (grenade.MaxAmmoValue == grenade.AmmoValue)
                    return true;
                return false;
            }
        }
        public bool HasMaxMissles {
            get {
                return false;
            }
        }
        public bool HasMaxEnergy {
            get {
                return false;
            }
        }


        /// <summary>
        /// Interrogator to determine if weapon has max ammo for purchasing options.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public bool HasMaxAmmo(WeaponBase.WeaponType type) {
            switch (type) {
                case WeaponBase.WeaponType.Melee:
                    return false;
                case WeaponBase.WeaponType.Pistol:
                    return false;
                case WeaponBase.WeaponType.Rifle:
                    return cartridgeAmmo.HasMaxAmmo;
                case WeaponBase.WeaponType.Crossbow:
                    if (!crossbow.Enabled)
                        return true;
                    return boltAmmo.HasMaxAmmo;
                case WeaponBase.WeaponType.Circle:
                    if (!circle.Enabled)
                        return true;
                    return circle.AmmoValue >= circle.MaxAmmoValue;
                case WeaponBase.WeaponType.Grenade:
                    return HasMaxGrenades;
                default:
                    return false;
            }
        }

        #endregion
        /// <summary>
        /// Height of the current weapon's nozzle, refreshed each Update, with 150 used when unarmed
        /// or when the value is NaN.
        /// </summary>
        float weaponHeight = 150;
        public Vector3 LightPosition {
            get {
                return lightPosition;
            }
        }

        /// <summary>
        /// Refreshes the eye ray, offsets an arm point 40 units sideways using the cross product
        /// with up, and returns a yaw from the arm vector as Pi/2 minus atan2(z, x).
        /// </summary>
        private float GetFacingAngle(GameLevel level, Camera camera) {
            Vector3 armPosition = Position;
            armPosition.Y = weaponHeight;
            GetScreenIntersect(level, camera);
            armDirection = cursorDirection - armPosition;
            armPosition += Vector3.Cross(Vector3.Normalize(armDirection), Vector3.Up) * 40;
            armDirection = cursorDirection - armPosition;
            return MathHelper.PiOver2 - (float)Math.Atan2(armDirection.Z, armDirection.X);
        }

        /// <summary>
        /// Puts the player into a scripted action: crouch and duck are cleared and control is
        /// disabled; with forceRotation the given rotation is stored as well.
        /// </summary>
        public void SetPlayerAction(PlayerAction action, float rotation, bool forceRotation) {
            this.crouchFlag = false;
            this.isDucking = false;
            this.playerAction = action;
            if (forceRotation) {
                this.playerRotation = rotation;
                this.disablePlayer = true;
            }
            this.disablePlayer = true;
        }

        /// <summary>
        /// Scripted action facing a target: yaw becomes the angle from the player's position to the
        /// target.
        /// </summary>
        public void SetPlayerAction(PlayerAction action, Vector3 target) {
            this.crouchFlag = false;
            this.isDucking = false;
            this.playerAction = action;
            this.leftrightRot = GetSignedAngleBetween3DVectors(target, position);
            this.disablePlayer = true;
        }
        /// <summary>
        /// Plays the named clip of the body once; SetModel must have been called first.
        /// </summary>
        public void SetPlayerAnimation(string animation) {
            this.animationPlayer.StartClip(zombieModel.skinningData.AnimationClips[animation], true);
            this.animationPlayer.loopAnimation = false;
        }

        public bool AnimationLoopDone {
            get {
                return this.animationPlayer.loopDone;
            }
        }
        /// <summary>
        /// Returns from scripted control to Idle and, when a body exists, loops its idle clip.
        /// </summary>
        public void ClearPlayerAction() {
            playerAction = PlayerAction.Idle;
            disablePlayer = false;
            if (zombieModel != null) {
                this.animationPlayer.StartClip(zombieModel.idle_clip, false);
                this.animationPlayer.loopAnimation = true;
            }

        }

        #region PauseGame and ResumeGame Methods



        /// <summary>
        /// Pause game method to call appropriate methods when game is paused.
        /// </summary>
        public override void PauseGame() {
            // Stops every weapon when the game pauses; the second argument is true for every
            // weapon except the one in hand.
            this.pistol.Deactivate(gameMgr, this.currentWeapon != this.pistol);
            this.zapper.Deactivate(gameMgr, this.currentWeapon != this.zapper);
            this.shotgun.Deactivate(gameMgr, this.currentWeapon != this.shotgun);
            this.crossbow.Deactivate(gameMgr, this.currentWeapon != this.crossbow);
            circle.Deactivate(gameMgr, this.currentWeapon != this.circle);
        }

        /// <summary>
        /// Resume game method to call appropriate methods when game is resumed.
        /// </summary>
        public override void ResumeGame() {

        }

        #endregion

        /// <summary>
        /// True only while alive and neither dying nor dead.
        /// </summary>
        public bool IsPlaying {
            get {
                if (isAlive && !isDying && !isDead)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Resolves this frame's move against the level: horizontal motion slides along walls, then
        /// rays up and down handle ceilings, floors and the fall-out kill, and velocity is
        /// recomputed from what was kept.
        /// </summary>
        public void HandleCollisions(Vector3 previousPosition, GameLevel level, float elapsed, Vector3 platformVelocity) {
            float collisionOffset = 10f;

            Vector3 finalPosition = position;
            Vector3 currentPosition = previousPosition;

            // The horizontal sweep runs at one height, the previous feet plus 10: an eye at 165
            // with offset 65 sweeps at 110.
            currentPosition.Y = finalPosition.Y = previousPosition.Y - PlayerOffset + collisionOffset;
            Vector3 playerFinal = CollideAndSlide(level, false, currentPosition, finalPosition);
            Vector3 diff = playerFinal - currentPosition;

            Vector3 vectorDiff = diff;
            // Horizontal velocity is later computed from this difference, so the platform's carry
            // is not counted as the player's own motion.
            vectorDiff = vectorDiff - platformVelocity;

            position = previousPosition + vectorDiff + platformVelocity;

            // Vertical motion is integrated after the horizontal slide.
            position.Y += velocity.Y * elapsed;

            isOnGround = false;
            Vector3 hitLocation;
            BSPLoader.Level.CollisionPlane hitPlane;
            BSPLoader.Level.CollisionModel hitModel;
            // Handle Position changing
            if (position.Y > previousPosition.Y) {
                Vector3 checkPosition = position + new Vector3(0, -15, 0);
                CollisionRoutines.CollisionType collision = CollisionRoutines.GetLevelIntersect(new Ray(checkPosition, Vector3.Up), level, out hitLocation, out hitPlane, out hitModel);

                if (collision != CollisionRoutines.CollisionType.None) {
                    if (position.Y + collisionOffset > hitLocation.Y) {
                        position.Y = hitLocation.Y - collisionOffset;
                        velocity.Y = 0;
                    }
                }
            } else {
                // Falling or level: with no floor below, a living player more than 500 under the
                // level's lowest point is killed.
                CollisionRoutines.CollisionType collision = CollisionRoutines.GetLevelIntersect(new Ray(position, Vector3.Down), level, out hitLocation, out hitPlane, out hitModel);
                if (collision == CollisionRoutines.CollisionType.None && isAlive && !isDying && !isDead) {
                    if (position.Y < level.LevelMin.Y - 500) {
                        Kill();
                    }
                } else {
                    // Grounded when the eye is within 10 units of its standing height over the
                    // floor.
                    if (position.Y - collisionOffset < hitLocation.Y + PlayerOffset) {
                        isOnGround = true;
                    }
                    if (position.Y < hitLocation.Y + PlayerOffset) {
                        // A floor more than 50 units above the feet is not climbed; otherwise the
                        // eye rises toward standing height by at most 200 units per second, about
                        // 3.3 per frame at 60 fps, so steps ease up.
                        if ((hitLocation.Y + PlayerOffset > position.Y + 50)) {

                        } else {
                            float newPosition = hitLocation.Y + PlayerOffset;
                            velocity.Y = 0;
                            // only adjust up if needed
                            if (newPosition > position.Y) {
                                float maxPositionUpdate = elapsed * MaxFallSpeed * 0.5f;

                                if (newPosition - this.Position.Y > maxPositionUpdate) {
                                    position.Y += maxPositionUpdate;
                                } else {
                                    position.Y = newPosition;
                                }
                            }
                        }
                    }
                }
            }
            // Air time builds while not grounded; touching down after more than 0.5 seconds plays
            // the landing sound, unless a point-view camera is active.
            if (!isOnGround) {
                groundTimer += elapsed;
            } else {
                if (groundTimer > 0.5f && this.gameMgr.pointViewControl == null) {
                    SoundManager.Play(this.gameMgr, this.footstepId[2]);
                }
                groundTimer = 0f;
            }
            // On a platform the eye may not sink below the platform's top.
            if (isOnPlatform && platform != null)
                if (position.Y < platform.Position.Y + platform.Height)
                    position.Y = platform.Position.Y + platform.Height;

            // A NaN position undoes the whole frame and drops velocity.
            if (float.IsNaN(position.X) || float.IsNaN(position.Y) || float.IsNaN(position.Z)) {
                velocity = Vector3.Zero;
                position = previousPosition;
                return;
            }
            // Guards the velocity division for a zero-length frame.
            if (elapsed == 0) {
                elapsed = 0.0001f;
            }
            velocity.X = vectorDiff.X / elapsed;
            velocity.Z = vectorDiff.Z / elapsed;
        }

        /// <summary>
        /// True while player 0 is alive, or while a second player is enabled, present and alive;
        /// arena mode keeps playing in that case.
        /// </summary>
        private bool CheckArenaPlayers() {
            if (!gameMgr.player[0].IsDead)
                return true;
            if (GameSettings.PlayerCount == 0 || AbductedGame.playerInfo[1].playerEnabled == false)
                return false;
            if (gameMgr.player[1] == null)
                return false;
            if (gameMgr.player[1].IsDead == false)
                return true;
            return false;
        }

        private void UpdatePosition(GameLevel level, int index, bool useGamePad, Camera camera, float elapsed, TimeSpan ElapsedGameTime) {
            // Moves the player for one frame and then re-derives playerAction; dying bodies,
            // revives and saves take separate branches from normal control.
            Vector3 previousPosition = this.Position;
            GetBoundingBox();
            movement = Vector2.Zero;
            this.isJumping = false;
            this.isRolling = false;
            currentVelocity = Vector3.Zero;
            Vector3 platformVelocity = Vector3.Zero;
            // Knockback safety time counts down every frame.
            knockSafeTime -= elapsed;

            if (playerAction == PlayerAction.Dying || playerAction == PlayerAction.Knockdown || playerAction == PlayerAction.Getup) {
                isHorizontal = true;
            } else {
                isHorizontal = false;
            }

            // Dying: knockback alone drives the body, with ground drag per frame and gravity, and
            // vertical speed clamped to ±400.
            if (isDying || isDead) {
                this.weaponsVelocity.X *= GroundDragFactor;
                this.weaponsVelocity.Z *= GroundDragFactor;
                this.weaponsVelocity.Y = MathHelper.Clamp(this.weaponsVelocity.Y + GravityAcceleration * elapsed, -MaxFallSpeed, MaxFallSpeed);
                this.position += this.weaponsVelocity * elapsed;

                HandleCollisions(previousPosition, level, elapsed, Vector3.Zero);
                if (isDead) {
                    this.weaponsVelocity = Vector3.Zero;
                    deaths = true;
                    // In arena mode with lives left the player revives in 5 seconds; with none
                    // left the game carries on while another player is alive, and otherwise pauses
                    // into the losing or died screen.
                    if (GameSettings.ArenaMode && GameSettings.lives > 1) {
                        playerAction = PlayerAction.Reviving;
                        GameSettings.lives--;
                        respawnCounter = 5.0f;
                        currentWeapon.Deactivate(gameMgr, true);
                        if (breathingInstanceID >= 0) {
                            SoundManager.Stop(gameMgr, breathingId, breathingInstanceID);
                            this.breathingInstanceID = -1;
                        }
                        isDying = isDead = false;
                    } else if (GameSettings.ArenaMode && CheckArenaPlayers()) {
                        // Don't pause!
                    } else if (game.GameState == AbductedGame.GameStates.Run) {    // the level runs on behind the died and lost screens and their fades: ask while playing
                        if (GameSettings.ArenaMode) {
                            gameMgr.PauseGame(0, AbductedGame.GameStates.Loosing);
                        } else {
                            gameMgr.PauseGame(0, AbductedGame.GameStates.Died);
                        }
                    }
                }
            } else if (playerAction == PlayerAction.Reviving) {
                // A reviving player is frozen until the countdown ends, then respawns.
                velocity.X = 0;
                velocity.Y = 0;
                respawnCounter -= elapsed;
                if (respawnCounter <= 0) {
                    Respawn();
                }

            } else if (this.playerAction == PlayerAction.Saving) {
                velocity.X = 0;
                velocity.Y = 0;
            } else {
                Vector3 motionAdded = Vector3.Zero;
                // Scripted control: no input, facing reset, and when walking toward a target it
                // steers at a fixed strength 75, which GetMovement treats like move input.
                if (this.disablePlayer) {
                    this.movement = Vector2.Zero;
                    this.facingAngle = 0;
                    if (this.playerAction == PlayerAction.Walking && targetDestination != Vector3.Zero) {
                        Vector3 target = new Vector3(targetDestination.X, position.Y, targetDestination.Z);
                        if (Vector3.DistanceSquared(target, position) < 200) {
                            moveVelocity = Vector3.Zero;
                            targetReached = true;
                        } else {
                            moveVelocity = targetDestination - position;

                            moveVelocity.Normalize();
                            moveVelocity = moveVelocity * 75;
                            targetReached = false;
                        }
                    } else {
                        moveVelocity = Vector3.Zero;
                    }
                    GetMovement(elapsed, index, useGamePad);
                } else {
                    if (!gameMgr.disableInput[index]) {
                        // Input is ignored while the player stands on a moving platform.
                        if (!IsOnPlatform || platform == null || !platform.IsMoving) {
                            GetInput(elapsed, index, useGamePad, camera);
                            GetMovement(elapsed, index, useGamePad);
                            // Gamepad look passes through aim assist; mouse look is applied
                            // directly.
                            if (useGamePad) {
                                AimAssist(viewChange, moveChange, position, previousPosition, camera, elapsed, index);
                            } else {
                                this.leftrightRot += viewChange.X;
                                this.updownRot += viewChange.Y;
                            }
                        }
                    }
                    float playerAngle = 0;
                    if (useGamePad) {
                        // Aim stick beyond 0.3 snaps facing to it and holds it one second, with
                        // the hold paused while tossing; otherwise facing turns toward movement by
                        // at most 0.1 Pi, 18 degrees, per frame.
                        if (fireDirection.Length() > 0.3f) {
                            this.facingAngle = this.lastFacingAngle = (float)Math.Atan2(fireDirection.Y, fireDirection.X) - (float)MathHelper.PiOver2;
                            this.faceDelay = 1;
                        } else if (this.faceDelay > 0) {
                            if (!this.isTossing)
                                this.faceDelay -= elapsed;
                        } else if (this.movement.Length() > 0.1f) {
                            float movingAngle = (float)Math.Atan2(movement.Y, movement.X) - (float)MathHelper.PiOver2;
                            float difference = CollisionModel.WrapAngle(movingAngle - this.facingAngle);
                            difference = MathHelper.Clamp(difference, -(float)Math.PI * 0.1f, (float)Math.PI * 0.1f);
                            this.facingAngle += difference;
                            this.facingAngle = CollisionModel.WrapAngle(facingAngle);
                        }
                        // Move direction relative to facing, wrapped into 0 to 2 Pi.
                        playerAngle = CollisionModel.WrapAngle((float)Math.Atan2(movement.Y, movement.X) - (float)MathHelper.PiOver2);
                        playerAngle = playerAngle - this.facingAngle;
                        if (playerAngle < 0)
                            playerAngle += MathHelper.TwoPi;
                        fa = this.FacingAngle;
                        mv = playerAngle;
                    } else {
                        if (movement.Length() > 0.1f) {
                            // The keyboard path mirrors X before taking the angle.
                            float movingAngle = (float)Math.Atan2(movement.Y, -movement.X) - (float)MathHelper.PiOver2;
                            float difference = CollisionModel.WrapAngle(movingAngle - this.facingAngle);
                            difference = MathHelper.Clamp(difference, -(float)Math.PI * 0.1f, (float)Math.PI * 0.1f);
                            this.facingAngle += difference;
                            this.facingAngle = CollisionModel.WrapAngle(facingAngle);
                        }
                    }
                }

                // The eye ray is recomputed after this frame's look change.
                GetScreenIntersect(level, camera);

                float yOffset = 100f;
                if (currentWeapon == null) {
                    yOffset = 30;
                } else {
                    yOffset = currentWeapon.GunLength;
                }

                this.rotationMatrix = Matrix.CreateRotationX(this.updownRot) * Matrix.CreateRotationY(this.leftrightRot);
                this.rotationMatrix.Translation = this.Position;

                Vector3 gunPosition;
                if (currentWeapon == null) {
                    gunPosition = this.rotationMatrix.Translation;
                } else {
                    gunPosition = currentWeapon.GetGunPosition(this.rotationMatrix);
                }
                // Casts from a point one gun length behind the gun, along the eye ray, to the gun;
                // if geometry lies between, the player is moved along the hit surface normal by
                // the gun's depth past that plane, and the same shift is added to velocity.
                Vector3 cameraLocation = gunPosition;
                Vector3 cameraDirection = cameraLocation - cursorDirection * yOffset;

                Plane hitSurface;
                Vector3 hitLocation;
                CollisionModel hitModel;
                BSPLoader.Level.CollisionModel levelCModel;
                if (gameMgr.GetShotIntersect(true, playerIndex, cameraDirection, cameraLocation, out hitSurface, out hitLocation, out hitModel, out levelCModel) != CollisionRoutines.CollisionType.None) {
                    if (Vector3.DistanceSquared(hitLocation, cameraLocation) > 1) {
                        float d = Vector3.Dot(hitLocation - cameraLocation, hitSurface.Normal);
                        Vector3 myPosition = d * hitSurface.Normal;

                        if (elapsed == 0) {
                            elapsed = 0.0001f;
                        }
                        Vector3 newVelocity = myPosition / elapsed;

                        velocity += newVelocity;
                        position += myPosition;
                    }
                }

                position += motionAdded;

                HandleCollisions(previousPosition, level, elapsed, motionAdded);

            }

            // Measured velocity over the whole frame, including any pushes and collision changes.
            currentVelocity = (position - previousPosition) / elapsed;

            // During a jump impulse vertical velocity follows the measured motion; once it is
            // nearly zero, for example under a ceiling, the impulse ends.
            if (this.jumpTime > 0) {
                velocity.Y = currentVelocity.Y;
                if (System.Math.Abs(velocity.Y) < 1)
                    jumpTime = 0;
            }

            // Firing is allowed only when armed, not scripted, and not knocked down, getting up,
            // rolling, saving, landing or climbing.
            if (this.currentWeapon != null && !disablePlayer && this.playerAction != PlayerAction.Knockdown && this.playerAction != PlayerAction.Getup && this.playerAction != PlayerAction.Roll && this.playerAction != PlayerAction.Saving && this.playerAction != PlayerAction.Landing && this.playerAction != PlayerAction.Climbing) {
                callFire = true;
            } else {
                callFire = false;
            }
            BoundingBox playerBox = GetBoundingBox();
            // Every enabled, spawned pickup overlapping the player's box is collected this frame.
            foreach (GamePickup lev in gameMgr.Pickups) {
                if (!lev.Disabled && lev.IsSpawned && playerBox.Intersects(lev.GetBoundingBox)) {
                    lev.DoPickup(this, gameMgr);
                }
            }
            // Scripted, dying, dead and reviving players skip the state machine, and their
            // knockdown and fall timers are cleared.
            if (this.disablePlayer || isDying || isDead || playerAction == PlayerAction.Reviving) {
                this.knockDownTime = 0;
                this.fallTime = 0;
            } else if (IsAlive && playerAction == PlayerAction.Roll) {
                if (isJumping) {
                    playerAction = PlayerAction.Jumping;
                } else {
                    if (crouchFlag) {
                        playerAction = PlayerAction.Crouch;
                    } else {
                        playerAction = PlayerAction.Idle;
                    }
                }
            } else if (IsAlive && playerAction == PlayerAction.Knockdown) {
                this.knockDownTime -= elapsed;
                if (knockDownTime <= 0) {
                    playerAction = PlayerAction.Getup;
                }
            } else if (IsAlive && playerAction == PlayerAction.Getup) {
                playerAction = PlayerAction.Idle;
            } else if (IsAlive && playerAction != PlayerAction.Climbing && playerAction != PlayerAction.JumpClimb &&
                playerAction != PlayerAction.JumpClimbDuck && playerAction != PlayerAction.Hang &&
                playerAction != PlayerAction.HangDuck && playerAction != PlayerAction.Saving) {
                // Grounded: Landing after falling more than 200 below the jump start; otherwise
                // moving over 1 unit horizontally gives CrouchRun, Roll or Running, and standing
                // still gives Crouch or Idle.
                if (!IsOnLadder && (isOnGround || isOnPlatform) && !isJumping) {
                    float jumpDelta = jumpHeight - Position.Y;
                    if (playerAction == PlayerAction.Falling && !checkRolling && jumpDelta > 200) {
                        playerAction = PlayerAction.Landing;
                    } else if ((Vector2.Distance(new Vector2(position.X, position.Z), new Vector2(previousPosition.X, previousPosition.Z)) > 1)) {
                        if (isDucking || crouchFlag) {
                            playerAction = PlayerAction.CrouchRun;
                        } else if (checkRolling) {
                            playerAction = PlayerAction.Roll;
                            isRolling = true;
                        } else if (!IsOnPlatform) {
                            playerAction = PlayerAction.Running;
                            if (currentWeapon != null) {
                                if (weaponEquipState == WeaponEquipState.Idle) {
                                    currentWeapon.SetIdle(true);
                                }
                            }
                        } else if (Vector3.DistanceSquared(platform.Distance, position - previousPosition) > 1) {
                            playerAction = PlayerAction.Running;
                            if (currentWeapon != null) {
                                if (weaponEquipState == WeaponEquipState.Idle) {
                                    currentWeapon.SetIdle(true);
                                }
                            }
                        } else {
                            playerAction = PlayerAction.Idle;
                            if (currentWeapon != null) {
                                if (weaponEquipState == WeaponEquipState.Idle) {
                                    currentWeapon.SetIdle(false);
                                }
                            }
                        }
                    } else {
                        if (isDucking || crouchFlag) {
                            playerAction = PlayerAction.Crouch;
                        } else {
                            playerAction = PlayerAction.Idle;
                            if (currentWeapon != null) {
                                if (weaponEquipState == WeaponEquipState.Idle) {
                                    currentWeapon.SetIdle(false);
                                }
                            }
                        }
                    }
                    isClimingLadder = false;
                    fallTime = 0f;
                } else if (!IsOnLadder && !crouchFlag && currentVelocity.Y > (1)) {
                    playerAction = PlayerAction.Jumping;
                    fallTime = 0f;
                } else if (!IsOnLadder && !crouchFlag && !isOnGround && !isOnPlatform) {
                    playerAction = PlayerAction.Falling;
                    fallTime += elapsed;
                } else if (!IsOnLadder && !isJumping) {
                    if (isDucking || crouchFlag) {
                        playerAction = PlayerAction.Crouch;
                    } else {
                        playerAction = PlayerAction.Idle;
                    }
                    isClimingLadder = false;
                    fallTime = 0f;
                }
            }
            // Footsteps follow a 0.7-second cycle: the first sound at 0.07 seconds, the second at
            // 0.42, and the count restarts at 0.7.
            if (playerAction == PlayerAction.Running) {
                runTime += elapsed;
                float length = .7f;
                float speed = 1;
                if (runTime >= length * 1 / speed) {
                    runTime = 0f;
                    runCnt = 0;
                } else
                    if (runTime > length * 0.1f * 1 / speed && runCnt == 0) {
                        SoundManager.Play(gameMgr, footstepId[0]);
                        runCnt = 1;
                    } else
                        if (runTime > length * .6f * 1 / speed && runCnt == 1) {
                            SoundManager.Play(gameMgr, footstepId[1]);
                            runCnt = 2;
                        }
            } else
                if (playerAction != PlayerAction.Dying)
                    runTime = 0f;
            if (float.IsNaN(position.X) || float.IsNaN(position.Y) || float.IsNaN(position.Z)) {
                velocity = Vector3.Zero;
                position = previousPosition;
            }
            lastAction = playerAction;
        }

        const int barStart = 44;
        const int barWidth = 118;
        const int gBarStart = 42;
        const int gBarWidth = 8;

        /// <summary>
        /// Destroying a container grants its achievement unless achievements are off.
        /// </summary>
        public void ContainerDestroyed() {
            if (!noAchievements) {
                this.gameMgr.SetAchievement(Achievements.AchievementType.hooligan);
            }
        }

        /// <summary>
        /// Credits a kill: it adds the score, updates the kill counters and streak, and grants
        /// achievements; the arena one is granted even when NoAchievements is set.
        /// </summary>
        public override void AddScore(int value, WeaponBase.WeaponType type, int enemyType, bool headShot) {
            if (enemyType == EnemyManager.EnemyModelType.Skeleton && !GameSettings.ArenaMode && !noAchievements) {
                this.gameMgr.SetAchievement(Achievements.AchievementType.skeleton);
            }
            if (GameSettings.ArenaMode) {
                this.gameMgr.SetAchievement(Achievements.AchievementType.killingMachine);
            }
            // The first kill after the window lapses opens a new 10-second window; the tenth kill
            // inside one grants the speed-kill achievement.
            if (killTimer < 0) {
                killTimer = 10f; // 10 seconds
                stats.speedKills = 1;
            } else {
                stats.speedKills++;
            }
            if (stats.speedKills == 10 && !noAchievements) {
                gameMgr.SetAchievement(Achievements.AchievementType.speedKill);
            }
            Score += value;
            stats.kills++;
            stats.killStreak++;
            // The streak, reset by any hit, must pass 25, so the 26th kill without being hit
            // grants it.
            if (stats.killStreak > 25 && !noAchievements) {
                gameMgr.SetAchievement(Achievements.AchievementType.invincible);
            }
            switch (type) {
                case WeaponBase.WeaponType.Pistol:
                    stats.pistolKills++;
                    // Weapon mastery needs more than 50 kills with that weapon, counted only in
                    // arena mode.
                    if (stats.pistolKills > 50 && GameSettings.ArenaMode) {
                        gameMgr.SetAchievement(Achievements.AchievementType.pistolMaster);
                    }
                    break;
                case WeaponBase.WeaponType.Rifle:
                    stats.zapperKills++;
                    if (stats.zapperKills > 50 && GameSettings.ArenaMode) {
                        gameMgr.SetAchievement(Achievements.AchievementType.rifleMaster);
                    }
                    break;
                case WeaponBase.WeaponType.ShotGun:
                    stats.shotgunKills++;
                    if (stats.shotgunKills > 50 && GameSettings.ArenaMode) {
                        gameMgr.SetAchievement(Achievements.AchievementType.shotgunMaster);
                    }
                    break;
                case WeaponBase.WeaponType.Crossbow:
                    stats.crossbowKills++;
                    if (stats.crossbowKills > 50 && GameSettings.ArenaMode) {
                        gameMgr.SetAchievement(Achievements.AchievementType.crossbowMaster);
                    }
                    break;

                case WeaponBase.WeaponType.Grenade:
                    stats.grenadeKills++;
                    break;
            }
        }



        /// <summary>
        /// Counts the pickup even when refused; it returns false at full health or when dead,
        /// otherwise adds five times the value up to the maximum: 20 restores 100.
        /// </summary>
        public bool AddHealth(int value, bool pickup) {
            if (pickup)
                pickups++;
            if (health >= maxHealth || health < 0) {
                return false;
            }
            health += (value * 5);
            if (health > maxHealth) {
                health = maxHealth;
            }
            return true;
        }

        /// <summary>
        /// Cash has no upper limit here and the call always succeeds.
        /// </summary>
        public bool AddMoney(int value, bool pickup) {
            if (pickup)
                pickups++;
            Money += value;

            return true;

        }
        public bool AddKey(int value) {
            return true;
        }

        /// <summary>
        /// End-of-game checks: on a difficulty other than Normal, zero pickups, zero purchases and
        /// no deaths each grant an achievement.
        /// </summary>
        public void CheckGameAchievements(GameSettings.Difficulty difficulty) {
            if (noAchievements) {
                return;
            }
            if (pickups == 0 && difficulty != GameSettings.Difficulty.Normal) {
                gameMgr.SetAchievement(Achievements.AchievementType.spoiler);
            }
            if (purchases == 0 && difficulty != GameSettings.Difficulty.Normal) {
                gameMgr.SetAchievement(Achievements.AchievementType.stingy);
            }
            if (!deaths && difficulty != GameSettings.Difficulty.Normal) {
                gameMgr.SetAchievement(Achievements.AchievementType.immortal);
            }
        }

        /// <summary>
        /// Adds grenades up to capacity and always reports success.
        /// </summary>
        public bool AddGrenades(int value, bool pickup) {
            this.grenade.AmmoValue += value;
            if (grenade.AmmoValue > grenade.MaxAmmoValue) {
                grenade.AmmoValue = grenade.MaxAmmoValue;
            }
            return true;
        }
        public bool AddMissles(int value) {
            return true;

        }

        public bool CheckCrossbow() {
            return crossbow.Enabled;
        }

        public bool CheckCircle() {
            return circle.Enabled;
        }

        #region PickUps

        /// <summary>
        /// Adds powerup, but doesn't add to upgrades
        /// </summary>
        /// <param name="value">The amount to add</param>
        /// <returns>True if powerup, False if full for powerup</returns>
        /// 
        public bool AddEnergy(int value) {
            // Queues a two-line popup the first time it is called; a negative value refills the
            // pistol, and the method returns false in every case.
            bool isPowerUp = false;
            if (!messageFlags[ammoMessage]) {
                if (powerUpMsg.Count > 0) {
                    powerUpMsg.RemoveRange(0, powerUpMsg.Count);
                }
                powerUpMsg.Add("You found an Rifle Ammo Powerup.");
                powerUpMsg.Add("This will restore your rifle's ammo");
                messageFlags[ammoMessage] = true;
            }
            if (value < 0) {
                pistol.AmmoValue = pistol.MaxAmmoValue;
            }
            return isPowerUp;
        }

        private List<string> powerUpMsg = new List<string>();
        private List<string> popupMessages = new List<string>();



        public int CheckHealth() {
            return HealthUpgrades;
        }

        /// <summary>
        /// Adds the current maximum to health, then doubles the maximum: 300 of 500 becomes 800 of
        /// 1000.
        /// </summary>
        public void UpgradeHealth() {
            HealthUpgrades++;
            health += maxHealth;
            maxHealth = maxHealth * 2;
        }

        int HealthUpgrades = 0;

        /// <summary>
        /// Revives at the spawn pose with 5 seconds of protection, full health for the current
        /// upgrades, refilled magazines and reset reserve pools, the rifle equipped at once through
        /// EquipWeapon, and the weapons' own state reset.
        /// </summary>
        public void Respawn() {
            position = startPosition;
            leftrightRot = startAngle;
            updownRot = 0;
            spawnSafeTime = 5;
            this.Health = this.MaxHealth = (1 + HealthUpgrades) * BaseHealth;
            this.velocity = Vector3.Zero;
            this.weaponsVelocity = Vector3.Zero;
            this.pistol.AmmoValue = pistol.MaxAmmoValue;
            this.zapper.AmmoValue = zapper.MaxAmmoValue;
            this.shotgun.AmmoValue = 0;
            this.crossbow.AmmoValue = 0;
            this.pistolAmmo.SetAmmo(0, 0, 0);
            this.boltAmmo.SetAmmo(2, 4, 1);
            this.cartridgeAmmo.SetAmmo(2, 4, 1);
            this.EquipWeapon(WeaponBase.WeaponType.Rifle);
            this.grenade.Reset();
            this.crossbow.Reset();
            this.zapper.Reset();
            this.shotgun.Reset();
            ClearPlayerAction();
        }

        /// <summary>
        /// Restores full health and tops up the cartridge pool to at least 2.
        /// </summary>
        public void Recharge() {
            this.Health = this.MaxHealth = (1 + HealthUpgrades) * BaseHealth;
            if (this.cartridgeAmmo.Ammo < 2) {
                this.cartridgeAmmo.Ammo = 2;
            }
        }


        #endregion
        #region Shopping Methods
        /// <summary>
        /// Records a shop purchase for achievements.
        /// </summary>
        public void PurchaseItem() {
            // While achievements are off, purchases are not counted either.
            if (noAchievements) {
                return;
            }
            gameMgr.SetAchievement(Achievements.AchievementType.shopping);
            purchases++;
        }

        /// <summary>
        /// For Upgrading the Amount of carry ammo the player is allowed for all weapons
        /// </summary>
        /// <param name="type"></param>
        public void UpgradeWeapon(WeaponBase.WeaponType type) {
            // Raises a weapon's upgrade count and refills its magazine to the new capacity; other
            // types are ignored.
            if (!noAchievements) {
                gameMgr.SetAchievement(Achievements.AchievementType.upgrade);
            }
            switch (type) {
                case WeaponBase.WeaponType.Pistol:
                    pistol.Upgrades += 1;
                    pistol.AmmoValue = pistol.MaxAmmoValue;
                    break;
                case WeaponBase.WeaponType.Rifle:
                    zapper.Upgrades += 1;
                    zapper.AmmoValue = zapper.MaxAmmoValue;
                    break;
                case WeaponBase.WeaponType.ShotGun:
                    shotgun.Upgrades += 1;
                    shotgun.AmmoValue = shotgun.MaxAmmoValue;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Raises a reserve pool's upgrade count, never past its limit.
        /// </summary>
        public void UpgradeAmmo(WeaponAmmo.AmmoTypes type) {
            switch (type) {
                case WeaponAmmo.AmmoTypes.Cartridge:
                    if (cartridgeAmmo.Upgrades < cartridgeAmmo.MaxUpgrades) {
                        this.cartridgeAmmo.Upgrades += 1;
                    }
                    break;
                case WeaponAmmo.AmmoTypes.Bolt:
                    if (boltAmmo.Upgrades < boltAmmo.MaxUpgrades)
                        this.boltAmmo.Upgrades += 1;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// With exactly one pistol upgrade, the pistol's capacity is doubled and the magazine
        /// filled.
        /// </summary>
        public void UpgradeWeapons() {
            if (pistol.Upgrades == 1) {
                pistol.MaxAmmoValue *= 2;
                pistol.AmmoValue = pistol.MaxAmmoValue;
            }
        }

        #endregion

        /// <summary>
        /// Number of grenades that still fit.
        /// </summary>
        public int GrenadesAvail() {
            return this.grenade.MaxAmmoValue - grenade.AmmoValue;
        }

        /// <summary>
        /// -1 for a disabled or unknown weapon, otherwise its upgrade count; the circle reports 0.
        /// </summary>
        public int CheckWeapon(WeaponBase.WeaponType type) {
            switch (type) {
                case WeaponBase.WeaponType.Pistol:
                    if (pistol.Enabled)
                        return pistol.Upgrades;
                    else
                        return -1;
                case WeaponBase.WeaponType.Rifle:
                    if (zapper.Enabled)
                        return zapper.Upgrades;
                    else
                        return -1;
                case WeaponBase.WeaponType.ShotGun:
                    if (shotgun.Enabled)
                        return shotgun.Upgrades;
                    else
                        return -1;
                case WeaponBase.WeaponType.Crossbow:
                    if (crossbow.Enabled)
                        return crossbow.Upgrades;
                    else
                        return -1;
                case WeaponBase.WeaponType.Circle:
                    if (circle.Enabled)
                        return 0;
                    else
                        return -1;
                default:
                    return -1;
            }
        }

        #region Combining Methods

        public bool TargetReached {
            get {
                return targetReached;
            }
        }

        /// <summary>
        /// Starts a scripted walk toward a point; UpdatePosition sets targetReached when the player
        /// arrives.
        /// </summary>
        public void SetTarget(Vector3 position) {
            this.targetDestination = position;
            this.targetReached = false;
        }

        /// <summary>
        /// Requests a weapon. None switches to the empty hand at once, and with no real weapon held
        /// the choice is equipped at once. Otherwise, if the target is enabled, the current weapon
        /// starts its put-away animation and Update finishes the swap. It returns false for a
        /// disabled target and true if the weapon is already in hand.
        /// </summary>
        public bool SetWeapon(WeaponBase.WeaponType type) {

            if (type == WeaponBase.WeaponType.None) {
                return EquipWeapon(type);
            }
            if (currentWeapon == null || currentWeapon.Type == WeaponBase.WeaponType.None) {
                weaponEquipState = WeaponEquipState.Equip;
                return EquipWeapon(type);
            }
            switch (type) {
                case WeaponBase.WeaponType.Pistol:
                    if (currentWeapon.Type == WeaponBase.WeaponType.Pistol)
                        return true;
                    if (pistol.Enabled) {
                        newWeapon = WeaponBase.WeaponType.Pistol;
                        this.currentWeapon.SetEquip(false);
                        weaponEquipState = WeaponEquipState.unEquip;
                        return true;
                    }
                    return false;
                case WeaponBase.WeaponType.Rifle:
                    if (currentWeapon.Type == WeaponBase.WeaponType.Rifle)
                        return true;
                    if (zapper.Enabled) {
                        newWeapon = WeaponBase.WeaponType.Rifle;
                        this.currentWeapon.SetEquip(false);
                        weaponEquipState = WeaponEquipState.unEquip;
                        return true;
                    }
                    return false;
                case WeaponBase.WeaponType.ShotGun:
                    if (currentWeapon.Type == WeaponBase.WeaponType.ShotGun)
                        return true;
                    if (shotgun.Enabled) {
                        newWeapon = WeaponBase.WeaponType.ShotGun;
                        this.currentWeapon.SetEquip(false);
                        weaponEquipState = WeaponEquipState.unEquip;
                        return true;
                    }
                    return false;
                case WeaponBase.WeaponType.Crossbow:
                    if (currentWeapon.Type == WeaponBase.WeaponType.Crossbow)
                        return true;
                    if (crossbow.Enabled) {
                        newWeapon = WeaponBase.WeaponType.Crossbow;
                        this.currentWeapon.SetEquip(false);
                        weaponEquipState = WeaponEquipState.unEquip;
                        return true;
                    }
                    return false;
                case WeaponBase.WeaponType.Circle:
                    if (currentWeapon.Type == WeaponBase.WeaponType.Circle)
                        return true;
                    if (circle.Enabled) {
                        newWeapon = WeaponBase.WeaponType.Circle;
                        this.currentWeapon.SetEquip(false);
                        weaponEquipState = WeaponEquipState.unEquip;
                        return true;
                    }
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Swaps the weapon immediately: the old one is deactivated, then the new one is taken with
        /// its reserve pool and told to equip; it returns false for a disabled or unknown type.
        /// </summary>
        public bool EquipWeapon(WeaponBase.WeaponType type) {
            if (type == WeaponBase.WeaponType.None) {
                currentWeapon = noWeapon;
                return true;
            }

            if (currentWeapon != null && currentWeapon.Type == type) {
                return true;
            }
            if (currentWeapon != null) {
                this.currentWeapon.Deactivate(gameMgr, true);
            }
            switch (type) {
                case WeaponBase.WeaponType.Pistol:
                    if (pistol.Enabled) {
                        currentWeapon = pistol;
                        currentAmmo = pistolAmmo;
                        currentWeapon.SetEquip(true);
                        return true;
                    }
                    break;
                case WeaponBase.WeaponType.Rifle:
                    if (zapper.Enabled) {
                        currentWeapon = zapper;
                        currentAmmo = cartridgeAmmo;
                        currentWeapon.SetEquip(true);
                        return true;
                    }
                    break;
                case WeaponBase.WeaponType.ShotGun:
                    if (shotgun.Enabled) {
                        currentWeapon = shotgun;
                        currentAmmo = cartridgeAmmo;
                        currentWeapon.SetEquip(true);
                        return true;
                    }
                    break;
                case WeaponBase.WeaponType.Crossbow:
                    if (crossbow.Enabled) {
                        currentWeapon = crossbow;
                        currentAmmo = boltAmmo;
                        currentWeapon.SetEquip(true);
                        return true;
                    }
                    break;
                case WeaponBase.WeaponType.Circle:
                    if (circle.Enabled) {
                        currentWeapon = circle;
                        currentAmmo = cartridgeAmmo;
                        currentWeapon.SetEquip(true);
                        return true;
                    }
                    break;
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Next usable weapon after type, taking Pistol through Circle as the integers 2 to 6 and
        /// wrapping from Circle to Pistol. Rifle and shotgun need ammo in the magazine or the
        /// shared pool, the crossbow a loaded bolt or reserve bolts, and the circle its own ammo.
        /// The walk stops on reaching type again and returns type.
        /// </summary>
        public WeaponBase.WeaponType GetNextWeapon(WeaponBase.WeaponType type) {
            int start = (int)type;
            if (type == WeaponBase.WeaponType.Circle)
                start = 2;
            else if (type == WeaponBase.WeaponType.Unknown)
                start = 2;
            else
                start = start + 1;
            while (start != (int)type) {
                switch ((WeaponBase.WeaponType)start) {
                    case WeaponBase.WeaponType.Pistol:
                        if (pistol.Enabled)
                            return WeaponBase.WeaponType.Pistol;
                        else
                            start = start + 1;
                        break;
                    case WeaponBase.WeaponType.Rifle:
                        if (zapper.Enabled) {
                            if (zapper.AmmoValue > 0 || cartridgeAmmo.Ammo > 0)
                                return WeaponBase.WeaponType.Rifle;
                        }
                        start = start + 1;
                        break;
                    case WeaponBase.WeaponType.ShotGun:
                        if (shotgun.Enabled) {
                            if (shotgun.AmmoValue > 0 || cartridgeAmmo.Ammo > 0)
                                return WeaponBase.WeaponType.ShotGun;
                        }
                        start = start + 1;
                        break;
                    case WeaponBase.WeaponType.Crossbow:
                        if (crossbow.Enabled) {
                            if (crossbow.Loaded || boltAmmo.Ammo > 0)
                                return WeaponBase.WeaponType.Crossbow;
                        }
                        start = 6;
                        break;
                    case WeaponBase.WeaponType.Circle:
                        if (circle.Enabled && circle.AmmoValue > 0)
                            return WeaponBase.WeaponType.Circle;
                        start = 2;
                        break;
                }
            }
            return type;
        }

        /// <summary>
        /// Previous usable weapon, the same order walked backwards: from Pistol it wraps to Circle,
        /// and any other value maps to Pistol; type comes back when nothing else qualifies.
        /// </summary>
        public WeaponBase.WeaponType GetLastWeapon(WeaponBase.WeaponType type) {
            int start = (int)type;
            if ((int)start == 0 || type == WeaponBase.WeaponType.Unknown) {
                start = 2;
            } else if ((int)start == 2) {
                start = 6;
            } else {
                start = start - 1;
            }
            while ((int)start != (int)type) {
                switch ((WeaponBase.WeaponType)start) {
                    case WeaponBase.WeaponType.Pistol:
                        if (pistol.Enabled)
                            return WeaponBase.WeaponType.Pistol;
                        else
                            start = 6;
                        break;
                    case WeaponBase.WeaponType.Rifle:
                        if (zapper.Enabled) {
                            if (zapper.AmmoValue > 0 || cartridgeAmmo.Ammo > 0)
                                return WeaponBase.WeaponType.Rifle;
                        }
                        start = 2;
                        break;
                    case WeaponBase.WeaponType.ShotGun:
                        if (shotgun.Enabled) {
                            if (shotgun.AmmoValue > 0 || cartridgeAmmo.Ammo > 0)
                                return WeaponBase.WeaponType.ShotGun;
                        }
                        start = 3;
                        break;
                    case WeaponBase.WeaponType.Crossbow:
                        if (crossbow.Enabled) {
                            if (crossbow.Loaded || boltAmmo.Ammo > 0)
                                return WeaponBase.WeaponType.Crossbow;
                        }
                        start = 4;
                        break;
                    case WeaponBase.WeaponType.Circle:
                        if (circle.Enabled && circle.AmmoValue > 0)
                            return WeaponBase.WeaponType.Circle;
                        start = 5;
                        break;
                    default:
                        start = 2;
                        break;
                }
            }

            return type;
        }
        /// <summary>
        /// Adds reserve ammo for the rifle's cartridge pool, or for the crossbow and circle when
        /// enabled, and returns whether the pool took it; other types return false. The pickup is
        /// counted either way.
        /// </summary>
        public bool AddAmmo(WeaponBase.WeaponType type, int value, bool pickup) {
            if (pickup)
                pickups++;
            switch (type) {
                case WeaponBase.WeaponType.Rifle:
                    return cartridgeAmmo.AddAmmo(value);
                case WeaponBase.WeaponType.Crossbow:
                    if (!crossbow.Enabled)
                        return false;
                    return boltAmmo.AddAmmo(value);
                case WeaponBase.WeaponType.Circle:
                    if (!circle.Enabled)
                        return false;
                    return circle.AddAmmo(value);
            }
            return false;
        }

        /// <summary>
        /// Each call counts one upgrade whatever the value.
        /// </summary>
        public void AddAmmoUpgrade(int value) {
            CurrentAmmoUpgrades += 1;
            AmmoUpgrades += 1;
        }

        public void AddMissleUpgrade(int value) {
            CurrentMissleUpgrades += 1;
            MissleUpgrades += 1;
        }
        #endregion

        public void StartClimb(float xPos, float yPos, TriggerAction.TriggerCommand action) {
        }

        /// <summary>
        /// Turns a side direction into a knockdown velocity of (direction × 1000, 1000, 0) and
        /// forwards it; that overload returns false and changes nothing.
        /// </summary>
        public override bool KnockDown(int direction, float jumpHeight, int damage) {
            return KnockDown(direction, jumpHeight, damage, new Vector3(direction * 1000, 1000, 0));
        }
        public bool KnockDown(int direction, float jumpHeight, int damage, Vector3 Velocity) {
            return false;
        }
        /// <summary>
        /// Takes the platform's velocity only while standing on one.
        /// </summary>
        public void SetPlatformVelocity(Vector3 velocity) {
            if (IsOnPlatform) {
                Velocity = velocity;
            }
        }

        public void CheckPosition() {

        }

        public void SetCheckPoint(PlayerCheckPointData CheckPoint) {
            SetPlayerCheckPoint(ref CheckPoint, this);
        }

        public override void SetCheckPoint() {
            SetPlayerCheckPoint(ref CheckPoint, this);
        }

        /// <summary>
        /// Copies ammo, upgrades, enabled weapons, grenades, health, position, yaw, money, score,
        /// achievement counters and the held weapon into the record, storing None when unarmed or
        /// holding the empty hand.
        /// </summary>
        public void SetPlayerCheckPoint(ref PlayerCheckPointData CheckPoint, PlayerModel player) {

            CheckPoint.valid = true;

            CheckPoint.cartridgeAmmo = player.cartridgeAmmo.Ammo;
            CheckPoint.boltAmmo = player.boltAmmo.Ammo;
            CheckPoint.cartridgeUpgrades = player.cartridgeAmmo.Upgrades;
            CheckPoint.boltUpgrades = player.boltAmmo.Upgrades;
            CheckPoint.pistolUpgrades = player.pistol.Upgrades;
            CheckPoint.rifleUpgrades = player.zapper.Upgrades;
            CheckPoint.shotgunUpgrades = player.shotgun.Upgrades;
            CheckPoint.healthUpgrades = player.HealthUpgrades;
            CheckPoint.pistolEnabled = player.pistol.Enabled;
            CheckPoint.rifleEnabled = player.zapper.Enabled;
            CheckPoint.shotgunEnabled = player.shotgun.Enabled;
            CheckPoint.crossbowEnabled = player.crossbow.Enabled;
            CheckPoint.circleEnabled = player.circle.Enabled;
            CheckPoint.grenades = player.grenade.AmmoValue;
            CheckPoint.health = player.health;
            CheckPoint.position = player.Position;
            CheckPoint.angle = player.leftrightRot;
            CheckPoint.Money = player.Money;
            CheckPoint.Score = player.Score;
            CheckPoint.MaxArenaHealth = player.MaxArenaHealth;
            CheckPoint.pickups = player.pickups;
            CheckPoint.purchases = player.purchases;
            CheckPoint.deaths = player.deaths;
            CheckPoint.noAchievements = player.noAchievements;

            if (player.currentWeapon == null || player.currentWeapon == player.noWeapon) {
                CheckPoint.weaponType = (int)WeaponBase.WeaponType.None;
            } else {
                CheckPoint.weaponType = (int)player.currentWeapon.Type;
            }
        }

        /// <summary>
        /// Replaces the stored checkpoint, then restores from it.
        /// </summary>
        public void RestoreCheckPoint(PlayerCheckPointData CheckPoint) {
            this.CheckPoint = CheckPoint;
            RestoreCheckPoint();
        }

        /// <summary>
        /// Restores the checkpoint when valid, then always rebuilds maximum health from upgrades,
        /// refills the magazines, sets the circle to 10 of 10, clears motion, arrows and death
        /// flags, and restarts the idle clip.
        /// </summary>
        public override void RestoreCheckPoint() {
            if (CheckPoint.valid) {
                RestorePlayerCheckPoint(ref CheckPoint, this);
            }
            this.maxHealth = BaseHealth + BaseHealth * HealthUpgrades;
            pistol.AmmoValue = pistol.MaxAmmoValue;
            zapper.AmmoValue = zapper.MaxAmmoValue;
            shotgun.AmmoValue = shotgun.MaxAmmoValue;
            circle.MaxAmmoValue = circle.AmmoValue = 10;
            velocity = Vector3.Zero;
            weaponsVelocity = Vector3.Zero;
            leftArrowTime = 0;
            rightArrowTime = 0;
            isDying = false;
            isDead = false;
            mouseToggle = false;
            if (zombieModel != null) {
                animationPlayer.StartClip(zombieModel.idle_clip, false);
            }
        }

        /// <summary>
        /// Returns the stored mid-level checkpoint; GetLevelCheckPoint below returns the
        /// level-start one.
        /// </summary>
        public PlayerCheckPointData GetCheckPoint() {
            return this.CheckPoint;
        }

        public PlayerCheckPointData GetLevelCheckPoint() {
            return this.levelCheckPoint;
        }

        public void SetLevelCheckPoint(PlayerCheckPointData CheckPoint) {
            this.levelCheckPoint = CheckPoint;
        }

        /// <summary>
        /// Store stats of player at the beginning of the level so that the level
        /// can be restarted from its beginning.
        /// </summary>
        public void SetLevelCheckPoint() {
            // Fills levelCheckPoint from the current player state.
            SetPlayerCheckPoint(ref levelCheckPoint, this);
        }

        /// <summary>
        /// Restore stats of players at beginning of level on a reset of the level.
        /// </summary>
        /// 
        public void RestoreLevelCheckPoint() {
            // Like RestoreCheckPoint but for the level-start snapshot; maximum health, the arrow
            // timers and mouseToggle are left as they are.
            if (levelCheckPoint.valid) {
                RestorePlayerCheckPoint(ref levelCheckPoint, this);
            }
            pistol.AmmoValue = pistol.MaxAmmoValue;
            zapper.AmmoValue = zapper.MaxAmmoValue;
            shotgun.AmmoValue = shotgun.MaxAmmoValue;
            circle.MaxAmmoValue = circle.AmmoValue = 10;
            velocity = Vector3.Zero;
            weaponsVelocity = Vector3.Zero;
            isDying = false;
            isDead = false;
            if (zombieModel != null) {
                animationPlayer.StartClip(zombieModel.idle_clip, false);
            }

        }

        /// <summary>
        /// Writes a snapshot back into player; deaths is ORed so a recorded death stays, and the
        /// saved weapon, or the pistol when it was None, is equipped at once.
        /// </summary>
        public void RestorePlayerCheckPoint(ref PlayerCheckPointData CheckPoint, PlayerModel player) {

            player.cartridgeAmmo.Ammo = CheckPoint.cartridgeAmmo;
            player.cartridgeAmmo.Upgrades = CheckPoint.cartridgeUpgrades;
            player.boltAmmo.Ammo = CheckPoint.boltAmmo;
            player.boltAmmo.Upgrades = CheckPoint.boltUpgrades;
            player.grenade.AmmoValue = CheckPoint.grenades;
            player.pistol.Upgrades = CheckPoint.pistolUpgrades;
            player.zapper.Upgrades = CheckPoint.rifleUpgrades;
            player.shotgun.Upgrades = CheckPoint.shotgunUpgrades;
            player.crossbow.Upgrades = 0; // crossbow upgrades are removed when ammo is depleted.
            player.HealthUpgrades = CheckPoint.healthUpgrades;
            player.pistol.Enabled = CheckPoint.pistolEnabled;
            player.zapper.Enabled = CheckPoint.rifleEnabled;
            player.shotgun.Enabled = CheckPoint.shotgunEnabled;
            player.crossbow.Enabled = CheckPoint.crossbowEnabled;
            player.circle.Enabled = CheckPoint.circleEnabled;
            player.health = CheckPoint.health;
            player.position = CheckPoint.position;
            player.leftrightRot = CheckPoint.angle;
            player.Money = CheckPoint.Money;
            player.Score = CheckPoint.Score;
            player.MaxArenaHealth = CheckPoint.MaxArenaHealth;
            player.pickups = CheckPoint.pickups;
            player.purchases = CheckPoint.purchases;
            player.deaths |= CheckPoint.deaths;
            player.NoAchievements = CheckPoint.noAchievements;
            // Set on this instance, not on player.
            this.weaponEquipState = WeaponEquipState.Equip;
            if (CheckPoint.weaponType != (int)WeaponBase.WeaponType.None) {
                player.EquipWeapon((WeaponBase.WeaponType)CheckPoint.weaponType);
            } else {
                player.EquipWeapon(WeaponBase.WeaponType.Pistol);
            }
        }

        /// <summary>
        /// Grants a level-based loadout: the shotgun and 1000 cash always, and from level 2 the
        /// crossbow and one health upgrade, giving 1000 health.
        /// </summary>
        public void SetUpgrades(int level) {
            this.shotgun.Enabled = true;
            this.Money = 1000;
            if (level > 1) {
                this.crossbow.Enabled = true;
                HealthUpgrades = 1;
                Health = MaxHealth = (1 + HealthUpgrades) * BaseHealth;
            }
        }

        /// <summary>
        /// Restore the variables in the player when game is replaying and level is reset.
        /// </summary>
        /// 

        public void Reset(bool resetPurchases, bool resetSprites) {
            // Returns the player to a fresh-game state: scripted control ends, the weapon and
            // breathing loop stop, upgrades, ammo, score, money and counters reset, the player
            // moves to the spawn pose, and the body returns to idle.
            this.SetThirdPerson = false;
            this.ClearPlayerAction();
            if (this.currentWeapon != null) {
                this.currentWeapon.Deactivate(gameMgr, true);
            }
            // Leaves the player unarmed, so Init later selects the pistol.
            this.currentWeapon = this.noWeapon;

            if (this.breathingInstanceID >= 0) {
                SoundManager.Stop(gameMgr, breathingId, breathingInstanceID);
                this.breathingInstanceID = -1;
            }

            mouseToggle = false;
            leftArrowTime = 0;
            rightArrowTime = 0;
            if (grenade != null)
                grenade.Reset();
            if (crossbow != null) {
                crossbow.Enabled = false;
                crossbow.Reset();
            }
            if (shotgun != null)
                shotgun.Enabled = false;
            if (circle != null)
                circle.Enabled = false;
            // The base reset runs between the two groups of weapon resets.
            base.Reset();
            mouseToggle = false;
            purchases = 0;
            noAchievements = false;
            deaths = false;
            position = startPosition;
            leftrightRot = startAngle;
            updownRot = 0;
            this.velocity = Vector3.Zero;
            groundTimer = 0;
            this.isDead = false;
            this.isDying = false;
            this.isDucking = false;
            stats.Clear();
            grenade.Reset();
            crossbow.Reset();
            zapper.Reset();
            shotgun.Reset();
            this.playerAction = PlayerAction.Idle;
            velocity = Vector3.Zero;
            weaponsVelocity = Vector3.Zero;
            HealthUpgrades = 0;
            // No upgrades gives 500 health.
            this.Health = this.MaxHealth = (1 + HealthUpgrades) * BaseHealth;
            this.pistol.AmmoValue = pistol.MaxAmmoValue;
            this.zapper.AmmoValue = zapper.MaxAmmoValue;
            this.shotgun.AmmoValue = shotgun.MaxAmmoValue;
            this.crossbow.AmmoValue = crossbow.MaxAmmoValue;
            this.pistol.Upgrades = 0;
            this.zapper.Upgrades = 0;
            this.shotgun.Upgrades = 0;
            this.crossbow.Upgrades = 0;
            Score = 0;
            ScoreValid = true;
            Money = MaxMoney;
            pistolAmmo.SetAmmo(0, 0, 0);
            boltAmmo.SetAmmo(4, 4, 1);
            cartridgeAmmo.SetAmmo(2, 4, 1);
            // The circle gets weaponAnimationScale, 15, as both ammo and capacity.
            this.circle.MaxAmmoValue = this.circle.AmmoValue = weaponAnimationScale;
            cartridgeAmmo.Upgrades = 0;
            boltAmmo.Upgrades = 0;
            MaxArenaHealth = 2;
            this.ClearPlayerAction();
            if (this.zombieModel != null) {
                this.animationPlayer.StartClip(zombieModel.idle_clip, false);
                this.animationPlayer.SetPoseClip(null, 0);
                this.animationPlayer.NoMerge = true;
            }
        }
        /// <summary>
        /// Method to set up the values for a player moving from one level to another.
        /// </summary>
        /// 
        public void StartCampaign(bool beginning) {
            // A campaign started from its beginning tracks deaths and achievements afresh; any
            // other start turns achievements off.
            if (beginning) {
                deaths = false;
                noAchievements = false;
            } else {
                noAchievements = true;
            }
        }


        /// <summary>
        /// Creates the player for one slot with its own view camera for eye-ray unprojection; it
        /// stays disabled until EnablePlayer.
        /// </summary>
        public PlayerModel(AbductedGame game, GameMgr gameMgr, GraphicsDevice graphics, int index)
            : base(graphics) {
            Enabled = false;
            this.game = game;
            this.gameMgr = gameMgr;
            this.graphics = graphics;
            modelType = ModelType.Player;
            playerIndex = index;
            this.viewCamera = new Camera(graphics, 20000);
        }

        /// <summary>
        /// Loads the player's textures, weapons, sounds and animation data.
        /// </summary>
        public void LoadContent(ContentManager content) {
            // Loads textures, weapons, sounds and the animation player, and samples the mouse so
            // GetInput can tell when it has moved.
            originalMouseLocation = new Point(Mouse.GetState().X, Mouse.GetState().Y);
            crosshair = content.Load<Texture2D>("Sprites/crosshair2");
            hand = content.Load<Texture2D>("Sprites/hand");
            hitPointer = content.Load<Texture2D>("graphics/pointer");
            // Collision box 10 wide and 70 tall whose bottom sits PlayerOffset below the eye: with
            // offset 65 it spans Y -64 to 6 relative to the eye.
            Vector3 bbcenter = (Vector3.Down * PlayerOffset) + Vector3.Up;
            ModelBoundingBox = new BoundingBox(bbcenter - new Vector3(5, 0, 5), bbcenter + new Vector3(5, 70, 5));
            Health = MaxHealth = BaseHealth;

            meterEffect = content.Load<Effect>("effects/meter");
            health0 = content.Load<Texture2D>("graphics/health0");
            health1 = content.Load<Texture2D>("graphics/health1");
            health2 = content.Load<Texture2D>("graphics/health2");
            health3 = content.Load<Texture2D>("graphics/health3");
            this.bloodScreen = content.Load<Texture2D>("graphics/bloodscreen");

            // Every weapon shares this draw slot.
            weaponDrawInfoIndex = DrawInfo.GetDrawIndex((int)BoneIndex.Gun_3);
  
            // Uses the same 59 passed to AnimatedCharacter below.
            this.drawInfoIndex = DrawInfo.GetDrawIndex(59);

            // Empty-hand placeholder using the pistol model; it is enabled and starts as the
            // current weapon.
            this.noWeapon = new WeaponBase();
            noWeapon.LoadContent(content, gameMgr, "characters/pistol");
            noWeapon.DrawInfoIndex = this.weaponDrawInfoIndex;
            noWeapon.Enabled = true;

            this.pistol = new WeaponPistol(game, this);
            pistol.LoadContent(content, gameMgr, "characters/pistol", "characters/pistol2", "characters/v_pistol");
            pistol.DrawInfoIndex = this.weaponDrawInfoIndex;
            // Pistol, rifle and grenades start enabled; shotgun, crossbow and circle start
            // disabled until granted.
            pistol.Enabled = true;

            circle = new WeaponCircle(game, this);
            this.circle.LoadContent(content, gameMgr, "characters/alchemycircle", "models/pickups/circle");
            this.circle.DrawInfoIndex = this.weaponDrawInfoIndex;
            circle.Enabled = false;

            zapper = new WeaponZapper(game, this);
            zapper.LoadContent(content, gameMgr, "characters/zapper", "characters/zapper2", "characters/v_zapper");
            zapper.Enabled = true;
            zapper.DrawInfoIndex = this.weaponDrawInfoIndex;

            shotgun = new WeaponShotgun(game, this);
            shotgun.LoadContent(content, gameMgr, "characters/shotgun", "characters/shotgun2", "characters/v_shotgun");
            shotgun.Enabled = false;
            shotgun.DrawInfoIndex = this.weaponDrawInfoIndex;

            crossbow = new WeaponCrossbow(game, this);
            crossbow.LoadContent(content, gameMgr, "characters/crossbow", "characters/v_crossbow");
            crossbow.Enabled = false;
            crossbow.DrawInfoIndex = this.weaponDrawInfoIndex;

            this.grenade = new WeaponGrenade();
            grenade.LoadContent(content, "characters/spidergrenade", gameMgr);

            grenade.Enabled = true;

            // Starts with the empty hand and no reserve pool until EquipWeapon assigns one.
            currentWeapon = noWeapon;
            currentAmmo = null;

            
            // Footstep and landing sounds fill footstepId in the order UpdatePosition and
            // HandleCollisions use them.
            footstepId[0] = SoundManager.AddSound(content, "sounds/Footsteps-4a", 2, false);
            footstepId[1] = SoundManager.AddSound(content, "sounds/Footsteps-4b", 2, false);
            footstepId[2] = SoundManager.AddSound(content, "sounds/land", 2, false);
            dieSoundId = SoundManager.AddSound(content, "sounds/PlayerKilled", 1, false);
            breathingId = SoundManager.AddSound(content, "sounds/breathing", 1, true);
#region orignal spritebatch & cursor
            spriteBatch = new SpriteBatch(graphics);
            cursor = content.Load<Texture2D>("Sprites/cursor");
            hudFont = content.Load<SpriteFont>("Fonts/hud");

            this.slashh = content.Load<Texture2D>("graphics/slash");
            this.slashv = content.Load<Texture2D>("graphics/slashv");
            healthbar = content.Load<Texture2D>("Graphics/hud3");
            healthbar_s = content.Load<Texture2D>("Graphics/shotgunhud3");
#endregion
            animationPlayer = new AnimatedCharacter(59);
            animationPlayer.MaxMerge = 0.5f;
            // A 1 by 1 white texture that DrawLine stretches into lines.
            blank = new Texture2D(graphics, 1, 1);
            blank.SetData<Color>(new Color[] { Color.White });
        }

        /// <summary>
        /// Attaches the skinned body and restarts its idle clip with no pose layered.
        /// </summary>
        public void SetModel(ZombieModel zombieModel) {
            this.zombieModel = zombieModel;
            this.animationPlayer.SkinningDataValue = zombieModel.skinningData;
            this.animationPlayer.StartClip(zombieModel.idle_clip, false);
            this.animationPlayer.SetPoseClip(null, 0);
            this.animationPlayer.NoMerge = true;
        }

        /// <summary>
        /// Set the camera's updown and leftright variables
        /// </summary>
        /// <param name="updownRot">up,down angle of view</param>
        /// <param name="leftrightRot">left,right angle of camera</param>
        public void SetCamera(float updownRot, float leftrightRot, GameLevel level) {
            // Sets the view angles and, when floor lies below, snaps the eye to standing height
            // above it.
            this.updownRot = updownRot;
            this.leftrightRot = leftrightRot;
            Vector3 intersect;

            BSPLoader.Level.CollisionPlane plane;

            BSPLoader.Level.CollisionModel levelCModel;
            CollisionRoutines.CollisionType collision = CollisionRoutines.GetLevelIntersect(new Microsoft.Xna.Framework.Ray(position, Microsoft.Xna.Framework.Vector3.Down), level, out intersect, out plane, out levelCModel);

            if (collision != CollisionRoutines.CollisionType.None) {
                if (this.position.Y != (intersect.Y + this.PlayerOffset)) {
                    this.position.Y = intersect.Y + this.PlayerOffset;
                }
            }
        }

        /// <summary>
        /// After respawning the player, the updown and leftright rotation of the camera needs to return to
        /// center and left, (0,0).  If it is not at the starting position then we will use this method repeatedly
        /// to slowly move the camera to where it needs to be, giving a nice respawning effect.
        /// </summary>
        /// <param name="ElapsedGameTime">Either one of two variables for slowing the merge movement.</param>
        /// <returns>true if it the player is in the correct position, false otherwise</returns>
        public bool MergeCamera(TimeSpan ElapsedGameTime) {
            // Eases pitch back to 0 at 1 radian per second and yaw to startAngle at 4 radians per
            // second, clamping at the target; it returns true once both are there, so one radian
            // of yaw takes about 15 frames at 60 fps.
            bool retValue = true;
            if (updownRot > 0) {
                retValue = false;
                updownRot -= (float)ElapsedGameTime.TotalSeconds;
                if (updownRot < 0) {
                    updownRot = 0;
                }
            } else if (updownRot < 0) {
                retValue = false;
                updownRot += (float)ElapsedGameTime.TotalSeconds;
                if (updownRot > 0)
                    updownRot = 0;
            }
            if (leftrightRot > startAngle) {
                retValue = false;
                leftrightRot -= (float)ElapsedGameTime.TotalSeconds * 4;
                if (leftrightRot < startAngle)
                    leftrightRot = startAngle;
            } else if (leftrightRot < startAngle) {
                retValue = false;
                leftrightRot += (float)ElapsedGameTime.TotalSeconds * 4;
                if (leftrightRot > startAngle)
                    leftrightRot = startAngle;
            }
            return retValue;
        }

        /// <summary>
        /// Initializes the values of the camera and player at the game start.
        /// </summary>
        /// <param name="level">GameLevel data to find the players starting position in a new level.</param>
        public void Init(GameLevel level, int index) {
            // Places the player at a level start: slot 0 takes the first start, then any later
            // master start, the last one winning; other slots take the first non-master start at
            // or after their index, or else the first start. The eye is put one offset above it,
            // yaw is the start's Y rotation plus Pi/2, and the pistol is chosen if no real weapon
            // is held.
            if (index == 0) {
                updownRot = 0;
                if (level.playerStart.Count > 0) {
                    Vector3 start = level.playerStart[0].position + new Vector3(0, playerOffset, 0);
                    startAngle = leftrightRot = level.playerStart[0].rotation.Y + MathHelper.PiOver2;
                    startPosition = start;
                    (position) = start;
                }
                for (int i = 1; i < level.playerStart.Count; i++) {
                    if (level.playerStart[i].isMaster) {
                        Vector3 start = level.playerStart[i].position + new Vector3(0, playerOffset, 0);
                        startAngle = leftrightRot = level.playerStart[i].rotation.Y + MathHelper.PiOver2;
                        startPosition = start;
                        (position) = start;
                    }
                }
            } else {
                bool assigned = false;
                for (int i = index; i < level.playerStart.Count; i++) {
                    if (!level.playerStart[i].isMaster) {
                        Vector3 start = level.playerStart[i].position + new Vector3(0, playerOffset, 0);
                        startAngle = leftrightRot = level.playerStart[i].rotation.Y + MathHelper.PiOver2;
                        startPosition = start;
                        (position) = start;
                        assigned = true;
                        break;
                    }
                }
                if (!assigned && level.playerStart.Count > 0) {
                    Vector3 start = level.playerStart[0].position + new Vector3(0, playerOffset, 0);
                    startAngle = leftrightRot = level.playerStart[0].rotation.Y + MathHelper.PiOver2;
                    startPosition = start;
                    (position) = start;
                    assigned = true;
                }
            }
            groundTimer = 0f;
            if (currentWeapon == null || currentWeapon.Type == WeaponBase.WeaponType.None || currentWeapon.Type == WeaponBase.WeaponType.Unknown) {
                SetWeapon(WeaponBase.WeaponType.Pistol);
            }
        }


        /// <summary>
        /// Initializes the values of the camera and player at the game start.
        /// </summary>
        /// <param name="level">GameLevel data to find the players starting position in a new level.</param>
        public void InitScene(GameLevel level, int index) {
            // Same placement as Init, but the player ends up unarmed.
            if (index == 0) {
                updownRot = 0;
                if (level.playerStart.Count > 0) {
                    Vector3 start = level.playerStart[0].position + new Vector3(0, playerOffset, 0);
                    startAngle = leftrightRot = level.playerStart[0].rotation.Y + MathHelper.PiOver2;
                    startPosition = start;
                    (position) = start;
                }
                for (int i = 1; i < level.playerStart.Count; i++) {
                    if (level.playerStart[i].isMaster) {
                        Vector3 start = level.playerStart[i].position + new Vector3(0, playerOffset, 0);
                        startAngle = leftrightRot = level.playerStart[i].rotation.Y + MathHelper.PiOver2;
                        startPosition = start;
                        (position) = start;
                    }
                }
            } else {
                bool assigned = false;
                for (int i = index; i < level.playerStart.Count; i++) {
                    if (!level.playerStart[i].isMaster) {
                        Vector3 start = level.playerStart[i].position + new Vector3(0, playerOffset, 0);
                        startAngle = leftrightRot = level.playerStart[i].rotation.Y + MathHelper.PiOver2;
                        startPosition = start;
                        (position) = start;
                        assigned = true;
                        break;
                    }
                }
                if (!assigned && level.playerStart.Count > 0) {
                    Vector3 start = level.playerStart[0].position + new Vector3(0, playerOffset, 0);
                    startAngle = leftrightRot = level.playerStart[0].rotation.Y + MathHelper.PiOver2;
                    startPosition = start;
                    (position) = start;
                    assigned = true;
                }
            }
            groundTimer = 0f;
            SetWeapon(WeaponBase.WeaponType.None);
        }

        public void FreePlayer() {
        }

        public void FindStartPosition(GameLevel level,int index) {
            // Uses the level's spawn point for this player's slot as given, without adding the eye
            // offset.
            if (level != null) {
                position = level.GetSpawnPoint(playerIndex);
            } else {
                position = startPosition;
            }
        }
        public void SetPosition(Vector3 position) {
            // Places the feet at the given point, so the eye goes one offset higher, and clears
            // motion and timers.
            this.velocity = Vector3.Zero;
            this.groundTimer = 0;
            this.runTime = 0f;
            this.position = position + Vector3.Up * this.playerOffset;
        }

        private Vector3 DoJump(Vector3 velocity, float elapsed, int index, bool useGamePad) {
            // Works out vertical velocity for jumping and ladders; climbing drops back to Idle
            // first and is set again below while still on a ladder.
            this.climbVelocity = 0;
            if (playerAction == PlayerAction.Climbing) {
                playerAction = PlayerAction.Idle;
            }
            if (isJumping || isClimbing) {
                if (isJumping && !IsOnLadder) {
                    // A jump starts only on a fresh press while grounded or on a platform, then
                    // keeps going while jumpTime is above 0; the starting eye height is recorded
                    // for the landing check.
                    if ((!wasJumping && (isOnGround || isOnPlatform)) || jumpTime > 0.0f) {
                        if (jumpTime == 0) {
                            jumpHeight = this.Position.Y;
                        }
                        jumpTime += elapsed;
                        isClimingLadder = false;
                        falling = false;
                    }
                }
                float maxJumpTime = (jumpPadJump ? jumpPadMaxTime : PlayerModel.MaxJumpTime);
                // On a ladder keyboard players climb by holding jump and gamepad players through
                // isClimbing; at 60 fps the speed gains 120 per frame up to about 360 and is
                // trimmed by 120 above 480.
                if ((this.isClimbing || !useGamePad) && IsOnLadder) {
                    climbVelocity = velocity.Y;
                    if (elapsed == 0) {
                        elapsed = 0.001f;
                    }
                    if (climbVelocity > 8 / elapsed) {
                        climbVelocity -= 2 / elapsed;
                    }
                    isClimingLadder = IsOnLadder;
                    jumpTime = elapsed;
                    falling = false;
                    if (IsOnLadder)
                        playerAction = PlayerAction.Climbing;
                    if (elapsed == 0) {
                        elapsed = 0.001f;
                    }
                    // When climbing or descending the ladder, guide the player toward the ladder's center.
                    if (Math.Abs(movement.Y) < 0.2f) {
                        if (Position.X < ladderCenter) {
                            position.X += Math.Min(0.5f / elapsed, (ladderCenter - Position.X));
                        } else if (Position.X > ladderCenter) {
                            position.X -= Math.Min(0.5f / elapsed, ((float)Position.X - ladderCenter));
                        }
                    }
                    if (climbVelocity < 6 / elapsed) {
                        climbVelocity += 2 / elapsed;
                    }
                    velocity.Y = climbVelocity;
                } else if (isJumping && (0.0f < jumpTime) && (jumpTime <= maxJumpTime)) {
                    playerAction = PlayerAction.Jumping;
                    // A jump-pad time of 0 is replaced by 1 to avoid dividing by zero.
                    if (maxJumpTime == 0) {
                        maxJumpTime = 1;
                    }
                    // Lift is 1500 × (1 − (t / max) ^ 0.14): about 604 at t = 0.01 and 139 at t =
                    // 0.2 with max 0.4, and zero at max.
                    velocity.Y = PlayerModel.JumpLaunchVelocity * (1.0f - (float)Math.Pow(jumpTime / maxJumpTime, PlayerModel.JumpControlPower));
                } else {
                    // Holding jump past the impulse turns into Falling and restarts jumpTime.
                    if (isJumping) {
                        jumpTime = 0;
                        if (!falling) {
                            playerAction = PlayerAction.Falling;
                            isClimingLadder = false;
                        }
                        falling = true;
                    }
                }
            } else {
                // Ducking on a ladder descends at -10 / elapsed, -600 at 60 fps, which GetMovement
                // clamps to -400.
                if (isDucking && IsOnLadder) {   // Move down ladder
                    climbVelocity = velocity.Y;
                    if (elapsed == 0) {
                        elapsed = 0.0001f;
                    }
                    if (System.Math.Abs(movement.Y) < .2f) {
                        if (Position.X < ladderCenter) {
                            position.X += Math.Min(0.5f / elapsed, (ladderCenter - Position.X));
                        } else if (Position.X > ladderCenter) {
                            position.X -= Math.Min(0.5f / elapsed, ((float)Position.X - ladderCenter));
                        }
                    }
                    climbVelocity = -10 / elapsed;
                    if (IsOnLadder)
                        playerAction = PlayerAction.Climbing;
                    isClimingLadder = IsOnLadder;
                    velocity.Y = climbVelocity;
                    falling = true;
                    jumpTime = 0;
                } else {
                    if (IsOnLadder) {
                        // With no ladder input, vertical speed on a ladder is damped by 0.8 each
                        // frame.
                        velocity.Y *= PlayerModel.GroundDragFactor;
                        if (Math.Abs(velocity.Y) < 20) {
                            if (new Vector2(velocity.X, velocity.Z).Length() > 10 && !isOnPlatform && !IsOnLadder) {
                                playerAction = PlayerAction.Running;
                                if (currentWeapon != null) {
                                    if (weaponEquipState == WeaponEquipState.Idle) {
                                        currentWeapon.SetIdle(true);
                                    }
                                }
                                isClimingLadder = false;
                            } else {
                                playerAction = PlayerAction.Idle;
                                if (currentWeapon != null) {
                                    if (weaponEquipState == WeaponEquipState.Idle) {
                                        currentWeapon.SetIdle(false);
                                    }
                                }
                                isClimingLadder = false;
                            }
                        }
                        falling = false;
                    }
                    jumpTime = 0;
                }
            }
            // Remembered so the next frame can tell a fresh jump press.
            wasJumping = isJumping;
            return velocity;
        }

        /// <summary>
        /// Function to handle player movement on the current level.
        /// </summary>
        /// 
        private void GetMovement(float elapsed, int index, bool useGamePad) {
            // Turns moveVelocity into horizontal acceleration under a speed cap, applies gravity,
            // jumping and per-frame drag, adds decaying knockback, and moves the position;
            // HandleCollisions corrects the result afterwards.
            GetBoundingBox();

            direction = (float)Math.Atan2(movement.Y, movement.X);


            // Speed cap: 150 crouched, 300 sprinting, 200 otherwise.
            float speed = (isDucking ? 150 : (IsRunning ? 300 : 200));
            if (playerAction == PlayerAction.Roll) {
                velocity.X += moveVelocity.X * PlayerModel.RollMoveAcceleration * elapsed;
                velocity.Z += moveVelocity.Z * PlayerModel.RollMoveAcceleration * elapsed;
            } else {
                if (elapsed == 0) {
                    elapsed = 0.001f;
                }
                // Acceleration is raised enough to reach the cap against ground drag: 200 × 0.2 ×
                // 60 = 2400 at 60 fps, so a keyboard vector of 8.3 adds about 333 units per
                // second, clamped to 200 below.
                float acceleration = (float)Math.Max(PlayerModel.MoveAcceleration, speed * (1 - PlayerModel.GroundDragFactor) / elapsed);
                velocity.X += moveVelocity.X * acceleration * elapsed;
                velocity.Z += moveVelocity.Z * acceleration * elapsed;

            }

            // Clamp the speed.
            Vector2 speedVector = new Vector2(velocity.X, velocity.Z);
            // Horizontal speed over the cap is scaled back onto it, keeping its direction.
            if (speedVector.Length() > speed) {
                speedVector = Vector2.Normalize(speedVector) * speed;
                velocity.X = speedVector.X;
                velocity.Z = speedVector.Y;
            }

            if (IsOnLadder) {
                velocity.Y = MathHelper.Clamp(velocity.Y, -PlayerModel.MaxFallSpeed, PlayerModel.MaxFallSpeed);
            } else {
                // Off the ladder a fixed 15.3 is taken off each call, not scaled by frame time.
                velocity.Y = MathHelper.Clamp(velocity.Y - 15.3f, -PlayerModel.MaxFallSpeed, PlayerModel.MaxFallSpeed);
            }

            // DoJump is skipped during these states and while crouchFlag is set.
            if ((playerAction != PlayerAction.Landing) && (playerAction != PlayerAction.Knockdown) &&
                (playerAction != PlayerAction.Getup) && (playerAction != PlayerAction.Hang) &&
                (playerAction != PlayerAction.Saving) && (playerAction != PlayerAction.HangDuck) &&
                (playerAction != PlayerAction.Saving) && (playerAction != PlayerAction.JumpClimb) &&
                (playerAction != PlayerAction.JumpClimbDuck) && (playerAction != PlayerAction.Roll) && !crouchFlag) {

                velocity = DoJump(velocity, elapsed, index, useGamePad);
            }

            // Apply friction.
            if (new Vector2(velocity.X, velocity.Z).Length() * elapsed < 0.1f) {
                velocity.X = 0;
                velocity.Z = 0;
            } else {
                if (playerAction == PlayerAction.Getup) {
                    velocity.X = 0;
                    velocity.Z = 0;
                } else if (playerAction == PlayerAction.Saving) {
                    velocity = Vector3.Zero;
                } else if (playerAction == PlayerAction.Roll) {
                    velocity.X *= GroundRollFactor;
                    velocity.Z *= GroundRollFactor;
                } else if (playerAction == PlayerAction.Knockdown) {
                    velocity.X *= GroundKnockdownFactor;
                    velocity.Z *= GroundKnockdownFactor;
                } else if ((isOnGround || IsOnLadder || isOnPlatform)) {
                    velocity.X *= GroundDragFactor;
                    velocity.Z *= GroundDragFactor;
                } else {
                    velocity.X *= AirDragFactor;
                    velocity.Z *= AirDragFactor;
                }
            }

            // Apply the velocity
            velocity += this.weaponsVelocity * elapsed;
            // Knockback decays by 0.7 per sixtieth of a second whatever the frame rate: one 30 fps
            // frame keeps 49%.
            this.weaponsVelocity *= (float)Math.Pow(0.7, elapsed * 60);
            position += (velocity * elapsed);
        }

        public void SetCash(int level) {
        }

        #region Update Logic for player

        /// <summary>
        /// Turns on player control; SetLoadData calls it.
        /// </summary>
        public void EnablePlayer() {
            Enabled = true;
        }

        private void UpdatePoseValues(float elapsed, Vector3 velocity) {
            // Blends directional walk and run poses: movement is split into forward and side parts
            // relative to the view, eased at 5 per second, and picked by speed band and sign.
            if (zombieModel == null) {
                return;
            }
            directionVector.Z = -(float)Math.Cos(leftrightRot);
            directionVector.X = -(float)Math.Sin(leftrightRot);
            directionVector.Y = 0;
            float speed = velocity.Length();
            float blendStep = elapsed * 5;
            float forward, side, targetVelocity;
            if (speed < 1) {
                forward = 0;
                side = 0;
                targetVelocity = 0;
                runCount = 0;
            } else {
                Vector3 heading = Vector3.Normalize(velocity);
                Vector3 right = Vector3.Cross(heading, Vector3.Up);
                // Run poses need a speed above 80 and walk poses between 20 and 80; outside its
                // band each select value eases back to 0.
                if (zombieModel.runfPose != null && speed > 100) {
                    runCount++;
                } else {
                    runCount--;
                }
                runCount = (int)MathHelper.Clamp(runCount, 0, 10);
                forward = Vector3.Dot(Vector3.Normalize(directionVector), heading);
                side = Vector3.Dot(Vector3.Normalize(directionVector), right);
                targetVelocity = speed;
            }

            // Run poses
            if (zombieModel.runfPose != null && speed > 80) {
                if (runForwardSelect < forward) {
                    runForwardSelect = Math.Min(runForwardSelect + blendStep, forward);
                } else {
                    runForwardSelect = Math.Max(runForwardSelect - blendStep, forward);
                }
                if (runSideSelect < side) {
                    runSideSelect = Math.Min(runSideSelect + blendStep, side);
                } else {
                    runSideSelect = Math.Max(runSideSelect - blendStep, side);
                }
            } else {
                if (runForwardSelect < 0) {
                    runForwardSelect = Math.Min(runForwardSelect + blendStep, 0);
                } else {
                    runForwardSelect = Math.Max(runForwardSelect - blendStep, 0);
                }
                if (runSideSelect < 0) {
                    runSideSelect = Math.Min(runSideSelect + blendStep, 0);
                } else {
                    runSideSelect = Math.Max(runSideSelect - blendStep, 0);
                }
            }
            // A pose is chosen only when its select value passes ±0.1; the sign picks front or
            // back, right or left.
            if (runForwardSelect > 0.1f) {
                runBackFrontPose = zombieModel.runfPose;
            } else if (runForwardSelect < -0.1f) {
                runBackFrontPose = zombieModel.runbPose;
            } else {
                runBackFrontPose = null;
            }
            if (runSideSelect > 0.1f) {
                runLeftRightPose = zombieModel.runrPose;
            } else if (runSideSelect < -0.1f) {
                runLeftRightPose = zombieModel.runlPose;
            } else {
                runLeftRightPose = null;
            }
            runForwardScale = Math.Abs(runForwardSelect);
            runSideScale = Math.Abs(runSideSelect);
            // When the two weights sum past 1 they are scaled down together.
            if (runForwardScale + runSideScale > 1) {
                runForwardScale /= runForwardScale + runSideScale;
                runSideScale /= runForwardScale + runSideScale;
            }

            // Walk poses
            if (zombieModel.walkfPose != null && speed > 20 && speed < 80) {
                if (walkForwardSelect < forward) {
                    walkForwardSelect = Math.Min(walkForwardSelect + blendStep, forward);
                } else {
                    walkForwardSelect = Math.Max(walkForwardSelect - blendStep, forward);
                }
                if (walkSideSelect < side) {
                    walkSideSelect = Math.Min(walkSideSelect + blendStep, side);
                } else {
                    walkSideSelect = Math.Max(walkSideSelect - blendStep, side);
                }
            } else {
                if (walkForwardSelect < 0) {
                    walkForwardSelect = Math.Min(walkForwardSelect + blendStep, 0);
                } else {
                    walkForwardSelect = Math.Max(walkForwardSelect - blendStep, 0);
                }
                if (walkSideSelect < 0) {
                    walkSideSelect = Math.Min(walkSideSelect + blendStep, 0);
                } else {
                    walkSideSelect = Math.Max(walkSideSelect - blendStep, 0);
                }
            }
            if (walkForwardSelect > 0.1f) {
                walkBackFrontPose = zombieModel.walkfPose;
            } else if (walkForwardSelect < -0.1f) {
                walkBackFrontPose = zombieModel.walkbPose;
            } else {
                walkBackFrontPose = null;
            }
            if (walkSideSelect > 0.1f) {
                walkLeftRightPose = zombieModel.walkrPose;
            } else if (walkSideSelect < -0.1f) {
                walkLeftRightPose = zombieModel.walklPose;
            } else {
                walkLeftRightPose = null;
            }
            walkForwardScale = Math.Abs(walkForwardSelect);
            walkSideScale = Math.Abs(walkSideSelect);
            if (walkForwardScale + walkSideScale > 1) {
                walkForwardScale /= walkForwardScale + walkSideScale;
                walkSideScale /= walkForwardScale + walkSideScale;
            }

            // The cycle speed follows real speed by 10 per call, and the phase advances by speed /
            // 140 per second, so 140 units per second plays one cycle a second.
            if (poseVelocity < targetVelocity) {
                poseVelocity = Math.Min(poseVelocity + 10, targetVelocity);
            } else {
                poseVelocity = Math.Max(poseVelocity - 10, targetVelocity);
            }
            movePoseValue += poseVelocity * elapsed / 140f;
            if (movePoseValue > 1) {
                movePoseValue--;
            }
        }

        public void Update(GameLevel level, int index, Camera camera, TimeSpan ElapsedGameTime) {
            // Weapon light flags are cleared each frame before the weapons update.
            this.pistol.lightAdded = false;
            this.zapper.lightAdded = false;
            this.shotgun.lightAdded = false;
            bool useGamePad = UseGamePad(index);
            float elapsed = (float)ElapsedGameTime.TotalSeconds;
            // These timers count down every frame and can go negative; the code reading them tests
            // for values above 0.
            slashTime -= elapsed;
            burnTime -= elapsed;
            hitTime -= elapsed;
            killTimer -= elapsed;
            spawnSafeTime -= elapsed;
            if (playerAction == PlayerAction.Reviving && respawnCounter < .5f) {
                this.fade += elapsed * 2;
                if (this.fade > 1f) {
                    this.fade = 1;
                }
            } else {
                if (this.fade > 0) {
                    this.fade -= elapsed * 2;
                    if (this.fade < 0) {
                        this.fade = 0;
                    }
                }
            }
            // Eases the eye between stand and crouch height at 60 units per second, clamped to the
            // range.
            if (isDucking && playerOffset > playerDuckOffset) {
                playerOffset -= 60f * elapsed;
            } else if (!isDucking && playerOffset < playerStandOffset) {
                playerOffset += 60f * elapsed;
            }
            if (playerOffset < playerDuckOffset) {
                playerOffset = playerDuckOffset;
            }
            if (playerOffset > playerStandOffset) {
                playerOffset = playerStandOffset;
            }

            // Breathing is heard below a quarter of maximum health, louder as health falls: 60 of
            // 500 gives 1 − 240 / 500 = 0.52; it is silent when dead or in third person.
            float breathingVolume = health > MaxHealth / 4 || health < 0 || SetThirdPerson ? 0 : 1f - (health * 4) / ((float)maxHealth);
            breathingVolume = MathHelper.Clamp(breathingVolume, 0, 1);
            float newBreathingVolume = this.breathingVolume;
            // The applied volume moves 0.1 per frame toward the target and snaps to it once within
            // 0.1.
            if (Math.Abs(newBreathingVolume - breathingVolume) < 0.1f) {
                newBreathingVolume = breathingVolume;
            } else if (newBreathingVolume < breathingVolume) {
                newBreathingVolume += 0.1f;
            } else {
                newBreathingVolume -= 0.1f;
            }
            // Starts the loop when the volume turns positive, stops it at zero, and otherwise only
            // changes its volume.
            if (newBreathingVolume > 0 && breathingInstanceID == -1) {
                this.breathingVolume = newBreathingVolume;
                this.breathingInstanceID = SoundManager.Play(gameMgr, breathingId, breathingVolume);
            } else if (newBreathingVolume <= 0 && breathingInstanceID >= 0) {
                this.breathingVolume = newBreathingVolume;
                SoundManager.Stop(gameMgr, breathingId, breathingInstanceID);
                this.breathingInstanceID = -1;
            } else if (newBreathingVolume != this.breathingVolume && breathingInstanceID >= 0) {
                this.breathingVolume = newBreathingVolume;
                SoundManager.SetVolume(gameMgr, breathingId, breathingInstanceID, newBreathingVolume);
            }

            UpdatePosition(level, index, useGamePad, camera, elapsed, ElapsedGameTime);
            if (this.meleeAttack && this.currentWeapon != null) {
                // The melee hit is active while the timer is between 0.15 and 0.4; the timer falls
                // at half speed and the swing ends when it runs out.
                bool active = meleeTime > 0.15f && meleeTime < 0.4f;
                currentWeapon.MeleeAttack(this.Position, elapsed, rotationMatrix, active);
                if (meleeTime > 0) {
                    meleeTime -= elapsed * 0.5f;
                } else {
                    this.meleeAttack = false;
                }
            }
            // HUD tint: above 30 health fully blue, below 0 fully red, and blended between, 15
            // giving half of each; the alarm re-arms every second while low.
            if (health > 30) {
                blue_health = 1;
                red_health = 0;
                alarmOn = false;
            } else if (health < 0) {
                blue_health = 0;
                red_health = 1;
                alarmOn = false;
            } else {
                blue_health = (float)health / 30.0f;
                red_health = 1 - blue_health;
                alarmdelay -= elapsed;
                if (alarmOn == false || alarmdelay < 0) {
                    alarmOn = true;
                    alarmdelay = 1f;
                }
            }
            this.rotationMatrix = Matrix.CreateRotationX(this.updownRot) * Matrix.CreateRotationY(this.leftrightRot);
            this.rotationMatrix.Translation = this.Position;

            Matrix gun = Matrix.Identity;
            Matrix torso = Matrix.Identity;
            // The skinned body is animated only in split-screen, third person, or while dying or
            // dead.
            if (GameSettings.PlayerCount > 0 || GameSettings.thirdPerson[this.playerIndex] || this.SetThirdPerson || this.isDying || this.isDead) {
                if (drawInfoIndex >= 0) {
                    IsRunning = false;
                    if (isDying || isDead || playerAction == PlayerAction.Reviving) {
                        // The die clip plays once while dying; the 4-second countdown ends in
                        // isDead, and arena deaths are counted then.
                        animationPlayer.StartClip(zombieModel.die_clip, true);
                        animationPlayer.loopAnimation = false;
                        this.runTime -= elapsed;
                        if (isDying && runTime < 0f) {
                            isDying = false;
                            isDead = true;
                            if (GameSettings.ArenaMode) {
                                this.stats.deaths++;
                            }
                        }
                        animationPlayer.UpdateBones(TimeSpan.FromSeconds(elapsed), true, false);
                        torso = Matrix.CreateRotationY(this.leftrightRot + MathHelper.Pi);
                        torso.Translation = Position + Vector3.Down * playerOffset;
                    } else if (playerAction == PlayerAction.Standing) {
                        animationPlayer.SetPoseClip(null, 0);
                        animationPlayer.UpdateBones(TimeSpan.FromSeconds(elapsed), true, false);
                        torso = Matrix.CreateRotationY(this.leftrightRot + MathHelper.Pi);
                        torso.Translation = Position + Vector3.Down * playerOffset;
                    } else if (playerAction == PlayerAction.Jumping || playerAction == PlayerAction.Falling) {
                        animationPlayer.StartClip(zombieModel.jump_clip, true);
                        animationPlayer.SetPoseClip(null, 0);
                        animationPlayer.UpdateBones(TimeSpan.FromSeconds(elapsed), true, false);
                        torso = Matrix.CreateRotationY(this.leftrightRot + MathHelper.Pi);
                        torso.Translation = Position + Vector3.Down * playerOffset;
                    } else if (playerAction == PlayerAction.Landing) {
                        animationPlayer.StartClip(zombieModel.land_clip, true);
                        animationPlayer.SetPoseClip(null, 0);
                        animationPlayer.UpdateBones(TimeSpan.FromSeconds(elapsed), true, false);
                        torso = Matrix.CreateRotationY(this.leftrightRot + MathHelper.Pi);
                        torso.Translation = Position + Vector3.Down * playerOffset;
                    } else {
                        // Normal movement layers the walk and run poses over the idle or duck
                        // clip.
                        UpdatePoseValues(elapsed, velocity);
                        torso = Matrix.CreateRotationY(this.leftrightRot + MathHelper.Pi);
                        torso.Translation = Position + Vector3.Down * playerOffset;
                        if (isDucking) {
                            animationPlayer.StartClip(zombieModel.duck_clip, true);
                        } else {
                            animationPlayer.StartClip(zombieModel.idle_clip, true);
                        }
                        animationPlayer.UpdateBones(TimeSpan.FromSeconds(elapsed), true, false);
                        if (runForwardScale > 0 && runBackFrontPose != null) {
                            animationPlayer.AddPose(runBackFrontPose, movePoseValue, runForwardScale);
                        }
                        if (runSideScale > 0 && runLeftRightPose != null) {
                            animationPlayer.AddPose(runLeftRightPose, movePoseValue, runSideScale);
                        }
                        if (walkForwardScale > 0 && walkBackFrontPose != null) {
                            animationPlayer.AddPose(walkBackFrontPose, movePoseValue, walkForwardScale);
                        }
                        if (walkSideScale > 0 && walkLeftRightPose != null) {
                            animationPlayer.AddPose(walkLeftRightPose, movePoseValue, walkSideScale);
                        }
                        bool isLong = currentWeapon == zapper || currentWeapon == shotgun || currentWeapon == crossbow;
                        bool isPistol = currentWeapon == pistol;
                        bool isNone = true;
                        if (zombieModel.gunPose != null) {
                            if (isLong) {
                                // The weapon-holding pose follows pitch: 0 gives the middle 0.5,
                                // 0.85 radians gives 1 and -0.85 gives 0.
                                float offset = this.updownRot / 1.7f;
                                offset = MathHelper.Clamp(offset + 0.5f, 0, 1);
                                animationPlayer.AddPose(zombieModel.gunPose, offset, 1);
                                isNone = false;
                            }
                        }
                        if (zombieModel.pistolPose != null) {
                            if (isPistol) {
                                float offset = this.updownRot / 1.7f;
                                offset = MathHelper.Clamp(offset + 0.5f, 0, 1);
                                animationPlayer.AddPose(zombieModel.pistolPose, offset, 1);
                                isNone = false;
                            }
                        }
                        if (zombieModel.noWeaponPose != null) {
                            if (isNone) {
                                float offset = this.updownRot / 1.7f;
                                offset = MathHelper.Clamp(offset + 0.5f, 0, 1);
                                animationPlayer.AddPose(zombieModel.noWeaponPose, offset, 1);
                            }
                        }
                    }
                    // Bone transforms are stored in the draw slot for DrawModel, and the gun bone
                    // positions the weapons.
                    animationPlayer.Update(torso);
                    DrawInfo.UpdateDrawInfo(this.drawInfoIndex, animationPlayer.GetSkinTransforms());
                    gun = animationPlayer.WorldTransforms[zombieModel.gunBone];
                }
            }
            lightPosition = Vector3.Transform(new Vector3(60, 500, 0), rotationMatrix);
            if (isDying == false && isDead == false) {
                // the weapon has been dequipped, and is done with its animation
                if (this.weaponEquipState == PlayerModel.WeaponEquipState.unEquip && currentWeapon.AnimationLoopDone) {
                    currentWeapon.Deactivate(gameMgr, true);
                    EquipWeapon(newWeapon);
                    this.weaponEquipState = WeaponEquipState.Idle;
                }

                // When firing is not allowed this frame the cursor targets are cleared as well.
                if (currentWeapon != null && callFire) {
                    FireWeapon(index, useGamePad, currentVelocity, elapsed, level, camera, cursorPosition, cursorDirection);
                } else {
                    hasFired = false;
                    ActionCursorModel = null;
                    ActiveCursor = false;
                }
                // Every enabled weapon updates each frame, with a flag saying whether it is in
                // hand; the circle is given the pistol pool.
                if (pistol.Enabled) {
                    pistol.Update(elapsed, pistolAmmo, Matrix.CreateTranslation(new Vector3(0, -5, -5)) * this.rotationMatrix, gun, this.facingAngle, gameMgr, currentWeapon == pistol);
                }
                if (zapper.Enabled) {
                    zapper.Update(elapsed, cartridgeAmmo, this.rotationMatrix, gun, this.facingAngle, gameMgr, currentWeapon == zapper);
                }
                if (shotgun.Enabled) {
                    shotgun.Update(elapsed, cartridgeAmmo, this.rotationMatrix, gun, this.facingAngle, gameMgr, currentWeapon == shotgun);
                }
                if (crossbow.Enabled) {
                    crossbow.Update(elapsed, boltAmmo, this.rotationMatrix, gun, this.facingAngle, gameMgr, currentWeapon == crossbow);
                }
                if (circle.Enabled) {
                    circle.Update(elapsed, pistolAmmo, this.rotationMatrix, gun, this.facingAngle, gameMgr, currentWeapon == circle);
                }
            }
            if (currentWeapon != null) {
                // Nozzle height feeds GetFacingAngle, falling back to 150.
                this.weaponHeight = currentWeapon.NozzlePosition(Vector3.Zero).Y;
            } else {
                weaponHeight = 150;
            }
            if (float.IsNaN(weaponHeight)) {
                weaponHeight = 150;
            }
            // Grenades update even while the player is dead, so thrown ones keep flying.
            if (grenade.Enabled) {
                grenade.Update(elapsed, gameMgr);
            }
        }
        #endregion
        #region arrow buttons
        const float arrowUp = 1f;
        const float arrowDown = -.75f;
        #endregion

        string[] moveString = new string[2] { "DuckForward", "DuckBackward" };
        #region Draw Methods
        /// <summary>
        /// Skinned model draw methods.
        /// </summary>
        /// <param name="camera">The camera just for testing purposes.</param>
        public override void Draw(Camera camera, Microsoft.Xna.Framework.GameTime gameTime) {
            // Dead players and third person draw the full body; otherwise the first-person weapon
            // is drawn, with clockwise culling for everything but the circle, restored afterwards.
            if (this.health < 0 || this.SetThirdPerson) {
                DrawModel(camera, gameTime);
                return;
            }
            if (this.playerAction != PlayerAction.Saving) {
                if (!isDead && !isDying && currentWeapon != null && this.currentWeapon.Type == WeaponBase.WeaponType.Circle) {
                    currentWeapon.Draw(gameTime, camera);
                } else if (!isDead && !isDying && currentWeapon != null) {
                    graphics.RasterizerState = RasterizerState.CullClockwise;
                    currentWeapon.Draw(gameTime, camera);
                    graphics.RasterizerState = RasterizerState.CullCounterClockwise;
                }
                if (grenade.Enabled) {
                    grenade.Draw(gameTime, camera);
                }
            }
        }

        /// <summary>
        /// Draws the skinned body from the transforms stored by Update and the weapon on the first
        /// bone transform; nothing is drawn before the slot has been filled.
        /// </summary>
        public void DrawModel(Camera camera, GameTime gameTime) {
            Vector3 position = this.Position;
            Matrix[] transforms = DrawInfo.GetDrawInfo(drawInfoIndex);

            if (transforms == null)
                return;
            zombieModel.Draw(gameTime, camera, position, transforms, modelAlpha, this.health, 0, false, null);
            if (currentWeapon != null) {
                this.currentWeapon.DrawView(gameTime, camera, transforms[0]);
            }
        }


        public void DrawOverlays(Camera camera, GameTime gameTime, GameMgr gameMgr, bool firstPerson) {
            // The respawn text is shown only in first person; weapon overlays are drawn as
            // first-person only when third person is off.
            if (this.playerAction == PlayerAction.Reviving) {
                if (firstPerson)
                    DrawRespawnCount(this.spriteBatch, this.game.menuBase, this.game.menuBase.ScreenTextScale);
            }
            if (currentWeapon != null)
                this.currentWeapon.DrawOverlay(gameTime, camera, gameMgr, firstPerson && !this.SetThirdPerson);
        }

        /// <summary>
        /// Scales and truncates toward zero.
        /// </summary>
        private int scaleValue(int value, float scale) {
            return (int)(value * scale);
        }
        private Vector2 scaleValue(Vector2 value, float scale) {
            return new Vector2((int)(value.X * scale), (int)(value.Y * scale));
        }
        private void DrawLine(
         SpriteBatch batch, Texture2D blank,
         float width, Color color, Vector2 point1, Vector2 point2) {
            // Stretches the 1 by 1 texture: X scale is the length, Y scale the width, rotated to
            // the segment's angle.
            float angle = (float)Math.Atan2(point2.Y - point1.Y, point2.X - point1.X);
            float length = Vector2.Distance(point1, point2);

            batch.Draw(blank, point1, null, color,
                       angle, Vector2.Zero, new Vector2(length, width),
                       SpriteEffects.None, 0);
        }

        private void DrawLine(
         SpriteBatch batch, Texture2D blank,
         float width, Color color, Vector2 line) {
            // Draws a line from the screen centre twenty times as long as the vector.
            float angle = (float)Math.Atan2(line.Y, line.X);
            float length = line.Length() * 20;

            batch.Draw(blank, new Vector2(GameSettings.ScreenRect.Width / 2, GameSettings.ScreenRect.Height / 2), null, color,
                       angle, Vector2.Zero, new Vector2(length, width),
                       SpriteEffects.None, 0);
        }

        float meterValue = .6f;
        Texture2D meterTexture;

        int[] WeaponOutlineX = new int[] { 0, 112, 224, 336, 448, 0, 112, 224, 336 };
        int[] WeaponOutlineY = new int[] { 0, 0, 0, 0, 0, 48, 48, 48, 48 };


        int[] slotLocations ={ 0, 91, 106, 123, 139, 154};


        /// <summary>
        /// Draws the HUD (Heads Up Display)
        /// </summary>
        /// <param name="spriteBatch">For displaying sprites</param>
        /// <param name="viewport">The available area to draw the sprites, used to top,bottom,left,right boarders.</param>
        /// 
        public void Drawhudv2(GameTime gameTime, SpriteBatch spriteBatch, Viewport viewport, float scale) {
            // Draws the HUD for this player: slash and blood overlays, cursor, hit arrows, health
            // frame, ammo and grenade bars, the health meter through its effect, then cash and, in
            // arena mode, score. Nothing is drawn in third person, under scripted control or when
            // unarmed.
            if (this.SetThirdPerson || this.disablePlayer)
                return;
            // HUD scale is raised by 20% but capped at 1: 0.75 becomes 0.9.
            scale *= 1.2f;
            if (scale > 1)
                scale = 1;
            if (this.currentWeapon == this.noWeapon) {
                return;
            }

            Texture2D healthbar;
            // The shotgun uses its own HUD sheet.
            if (currentWeapon.Type == WeaponBase.WeaponType.ShotGun) {
                healthbar = healthbar_s;
            } else {
                healthbar = this.healthbar;
            }

            int b = -1;

            Rectangle hudRect = new Rectangle();

            // Slash opacity is fade × a² × 6.7 with a = slashTime / 3: about 2.5 at 1.5 seconds,
            // falling to 0.18 at 0.3 seconds.
            if (slashTime > 0) {
                float alpha = slashTime / 3f;
                float fade = (float)Math.Max(1, (1 - alpha) * 3f);
                alpha = fade * alpha * alpha * 6.7f;
                spriteBatch.Begin();
                hudRect = new Rectangle((viewport.Width - scaleValue(slash.Width, scale)) / 2, (viewport.Height - scaleValue(slash.Height, scale)) / 2, scaleValue(slash.Width, scale), scaleValue(slash.Height, scale));
                spriteBatch.Draw(slash, hudRect, Color.White * alpha);
                spriteBatch.End();
            }

            // Blood opacity is the larger of the low-health fill, 1 − 4 × health / max, and the
            // burn or hit pulse; burn b × (1 − b) × 2 peaks at 0.5 halfway through.
            if (health < maxHealth / 4 || burnTime > 0 || hitTime > 0) {
                float fill = 1 - (health * 4) / (float)maxHealth;
                float burn = burnTime;
                burn = burn * (1 - burn) * 2;
                float hit = hitTime;
                float hitValue;
                if (hit > 0.4f) {
                    hitValue = (0.5f - hit) * 4;
                } else {
                    hitValue = hit;
                }
                burn = Math.Max(burn, hitValue);
                Color wc = Color.White;
                wc.A = (byte)(Math.Max(fill, burn) * 255);
                spriteBatch.Begin(SpriteSortMode.Texture, BlendState.NonPremultiplied);
                spriteBatch.Draw(bloodScreen, GameSettings.ViewRect, null, wc);
                spriteBatch.End();
            }
            // The meter texture follows the health upgrade count, three or more sharing one.
            switch (HealthUpgrades) {
                case 0:
                    meterTexture = health0;
                    break;
                case 1:
                    meterTexture = health1;
                    break;
                case 2:
                    meterTexture = health2;
                    break;
                case 3:
                default:
                    meterTexture = health3;
                    break;
            }


            Vector2 v = Vector2.Zero;
            // The HUD sheet is laid out as two columns and four rows; one cell is one health
            // frame.
            Rectangle r = new Rectangle(0, 0, healthbar.Width / 2, healthbar.Height / 4);
            Color wcolor = Color.White;
            Rectangle t = GameSettings.TitleSafeArea;
            // Each slot uses its own corner of the title-safe area: 0 top left, 1 top right, 2
            // bottom left, 3 bottom right.
            switch (playerIndex) {
                case 0:
                    v = new Vector2(t.X - viewport.X, t.Y - viewport.Y);
                    wcolor = Color.GreenYellow;
                    break;
                case 1:
                    v = new Vector2(viewport.Width - (t.X - viewport.X), t.Y - viewport.Y);
                    v.X -= (int)scaleValue(healthbar.Width / 2, scale);
                    wcolor = Color.GreenYellow;
                    break;
                case 2:
                    v = new Vector2(t.X - viewport.X, viewport.Height - (t.Y - viewport.Y));
                    v.Y -= (int)scaleValue(healthbar.Height / 4 + this.hudFont.LineSpacing * 2, scale);
                    wcolor = Color.White;
                    break;
                case 3:
                    v = new Vector2(viewport.Width - (t.X - viewport.X), viewport.Height - (t.Y - viewport.Y));
                    v.Y -= (int)scaleValue(healthbar.Height / 4 + this.hudFont.LineSpacing * 2 + 5, scale);
                    v.X -= (int)scaleValue(healthbar.Width / 2, scale);
                    wcolor = Color.White;
                    break;
            }
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
            // A hand over usable objects, otherwise the crosshair; red means an enemy is targeted,
            // a door is locked or a switch is disabled.
            BaseModel tempModel = ActionCursorModel;
            Texture2D cursorTexture = (tempModel == null) ? crosshair : hand;
            Color colorValue = Color.White;
            if (tempModel == null) {
                if (ActiveCursor)
                    colorValue = Color.Red;
                else
                    colorValue = Color.White;
            } else if (tempModel.GetModelType() == BaseModel.ModelType.Door) {
                if ((tempModel as BaseDoor).IsLocked) {
                    colorValue = Color.Red;
                } else {
                    colorValue = Color.White;
                }
            } else if (tempModel.GetModelType() == BaseModel.ModelType.Switch) {
                if ((tempModel as GameSwitch).SwitchEnabled) {
                    colorValue = Color.White;
                } else {
                    colorValue = Color.Red;
                }
            }
            if (this.currentWeapon != null && this.currentWeapon.Type != WeaponBase.WeaponType.Unknown) {
                hudRect.X = (GameSettings.ViewRect.Width - scaleValue(cursorTexture.Width, scale)) / 2;
                hudRect.Y = (GameSettings.ViewRect.Height - scaleValue(cursorTexture.Height, scale)) / 2;
                hudRect.Width = scaleValue(cursorTexture.Width, scale);
                hudRect.Height = scaleValue(cursorTexture.Height, scale);
                spriteBatch.Draw(cursorTexture, hudRect, colorValue);
            }
            float arrowScale;
            // Arrows fade with the square of their remaining time at 40% opacity, and their timers
            // are counted down here as they are drawn.
            if (leftArrowTime > 0) {
                arrowScale = leftArrowTime / maxArrowTime;
                arrowScale *= arrowScale;
                spriteBatch.Draw(hitPointer, new Vector2(GameSettings.ViewRect.Width / 4, (GameSettings.ViewRect.Height - hitPointer.Height * scale) / 2), null, Color.White * arrowScale * 0.4f, 0, new Vector2(hitPointer.Width / 2, hitPointer.Height / 2), scale, SpriteEffects.None, 1f);
                leftArrowTime -= (float)gameTime.ElapsedGameTime.TotalSeconds;
            }
            if (rightArrowTime > 0) {
                arrowScale = rightArrowTime / maxArrowTime;
                arrowScale *= arrowScale;
                spriteBatch.Draw(hitPointer, new Vector2(GameSettings.ViewRect.Width * 3 / 4, (GameSettings.ViewRect.Height - hitPointer.Height * scale) / 2), null, Color.White * arrowScale * 0.4f, MathHelper.Pi, new Vector2(hitPointer.Width / 2, hitPointer.Height / 2), scale, SpriteEffects.None, 1f);
                rightArrowTime -= (float)gameTime.ElapsedGameTime.TotalSeconds;
            }
            // Frame from the right column, row chosen by upgrades and moved down two rows in arena
            // mode.
            r.X += r.Width;
            r.Y += (HealthUpgrades) * r.Height;
            if (GameSettings.ArenaMode)
                r.Y += r.Height * 2;
            hudRect.X = (int)v.X;
            hudRect.Y = (int)v.Y;
            hudRect.Width = scaleValue(r.Width, scale);
            hudRect.Height = scaleValue(r.Height, scale);
            spriteBatch.Draw(healthbar, hudRect, r, wcolor);

            if (currentWeapon != null) {
                // The ammo bar is 104 pixels wide at a full magazine: 6 of 12 shows 52; the
                // crossbow instead draws 7 pixels per bolt, less 1.
                if (!currentWeapon.Melee) {
                    Rectangle source = new Rectangle(90, 28, 104, 20);

                    int width = graphics.Viewport.Width;
                    hudRect.X = (width - scaleValue(cursorTexture.Width, scale)) / 2;
                    hudRect.Y = (graphics.Viewport.Height - scaleValue(cursorTexture.Height, scale)) / 2;
                    hudRect.Width = scaleValue(cursorTexture.Width, scale);
                    hudRect.Height = scaleValue(cursorTexture.Height, scale);

                    if (currentWeapon.Type == WeaponBase.WeaponType.Crossbow) {
                        source.Width = 7 * boltAmmo.Ammo - 1;
                    } else {
                        if (currentWeapon.MaxAmmoValue == 0)
                            source.Width = 0;
                        else
                            source.Width = (source.Width * (int)currentWeapon.AmmoValue) / currentWeapon.MaxAmmoValue;
                    }
                    if (source.Width > 0) {
                        hudRect.X = (int)(v.X + (90 * scale));
                        hudRect.Y = (int)(v.Y + (28 * scale));
                        hudRect.Width = scaleValue(source.Width, scale);
                        hudRect.Height = scaleValue(source.Height, scale);
                        spriteBatch.Draw(healthbar, hudRect, source, wcolor, 0, Vector2.Zero, SpriteEffects.None, 0);
                    }
                    // Shared cartridge pips, 12 pixels each plus one.
                    source = new Rectangle(90, 70, 12, 22);
                    source.Width = source.Width * cartridgeAmmo.Ammo;
                    source.Width = source.Width + 1;
                    hudRect.X = (int)(v.X + (90 * scale));
                    hudRect.Y = (int)(v.Y + (70 * scale));
                    hudRect.Width = scaleValue(source.Width, scale);
                    hudRect.Height = scaleValue(source.Height, scale);
                    spriteBatch.Draw(healthbar, hudRect, source, wcolor, 0, Vector2.Zero, SpriteEffects.None, 0);
                }
            }
            // Grenades are drawn as 24-pixel icons, one per grenade.
            Rectangle gRect = new Rectangle(200, 65, 15, 20);
            if (grenade.AmmoValue > 0) {
                gRect = new Rectangle(90, 48, 24, 20);
                gRect.Width = gRect.Width * grenade.AmmoValue;
                hudRect.X = (int)(v.X + (gRect.X * scale));
                hudRect.Y = (int)(v.Y + (gRect.Y * scale));
                hudRect.Width = scaleValue(gRect.Width, scale);
                hudRect.Height = scaleValue(gRect.Height, scale);
                spriteBatch.Draw(healthbar, hudRect, gRect, wcolor);
            }
            spriteBatch.End();
            // Meter value is 0.875 − 0.77 × health / max, with negative health treated as 0: full
            // health gives 0.105, empty 0.875.
            float hval = Math.Max((float)this.health, 0);
            meterValue = .875f - (hval * .77f) / maxHealth;
            if (meterValue > 1f) {
                meterValue = 0;
            }
            meterEffect.Parameters["meterValue"].SetValue(meterValue);
            meterEffect.Parameters["Color"].SetValue(new Vector3(wcolor.R, wcolor.G, wcolor.B));
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.LinearWrap, DepthStencilState.None, RasterizerState.CullCounterClockwise, meterEffect);

            v.Y += scaleValue(6, scale);
            Rectangle dRect = new Rectangle(0, 0, 100, 100);

            hudRect.X = (int)(v.X - 1);
            hudRect.Y = (int)v.Y;
            hudRect.Width = scaleValue(dRect.Width, scale);
            hudRect.Height = scaleValue(dRect.Height, scale);
            spriteBatch.Draw(this.meterTexture, hudRect, dRect, Color.White, 0, Vector2.Zero, SpriteEffects.None, 1f);
            spriteBatch.End();

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
            wcolor *= 0.6f;
            if (b >= 0) {
                SpriteBatchExtensions.DrawInt32(spriteBatch, this.hudFont, b, v + new Vector2(57, playerDuckOffset), 1f, wcolor);
            }
            // Cash is drawn below right of the meter, and the arena score on the next line.
            v += scaleValue(new Vector2(94, 84), scale);
            int coordX = (int)this.hudFont.MeasureString("Cash: ").X;
            DrawShadowedString(spriteBatch, this.hudFont, "Cash: ", new Vector2(v.X, v.Y), wcolor, scale);
            SpriteBatchExtensions.DrawInt32(spriteBatch, this.hudFont, this.Money, new Vector2(v.X + scaleValue(coordX, scale), v.Y), scale, wcolor);
            if (GameSettings.ArenaMode) {
                v += scaleValue(new Vector2(-20, 24), scale);
                coordX = (int)this.hudFont.MeasureString("Score: ").X;
                DrawShadowedString(spriteBatch, this.hudFont, "Score: ", new Vector2(v.X, v.Y), wcolor, scale);
                SpriteBatchExtensions.DrawInt32(spriteBatch, this.hudFont, this.Score, new Vector2(v.X + scaleValue(coordX, scale), v.Y), scale, wcolor);
            }
            spriteBatch.End();
        }

        #endregion

        public void DrawMap(GameTime gameTime, Camera mapCamera) {
            // Nothing to do
        }

        /// <summary>
        /// A black copy one pixel down and right serves as a shadow under the text.
        /// </summary>
        void DrawShadowedString(SpriteBatch spriteBatch, SpriteFont font, string value, Vector2 position, Color color, float scale) {
            spriteBatch.DrawString(font, value, position + new Vector2(1, 1), Color.Black, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
            spriteBatch.DrawString(font, value, position, color, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
        }

        /// <summary>
        /// Draws the respawn text centred, no further left than the title-safe edge, five lines
        /// above the bottom of the safe area.
        /// </summary>
        private void DrawRespawnCount(SpriteBatch spriteBatch, MenuBase MenuBase, float fontScale) {
            Vector2 v;
            string value;
            Color color = Color.White;
            Color shadowColor = color;
            shadowColor.A = 255;
            Rectangle safeRect = GameSettings.TitleSafeArea;
            float y = (int)(MenuBase.LineSpacing * fontScale);
            v = Vector2.Zero;
            spriteBatch.Begin();
            value = "Respawning ....";
            v.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)MenuBase.MeasureString(value).X / 2, safeRect.X);
            v.Y = safeRect.Y + safeRect.Height - 5 * y;
            MenuBase.DrawMenuItem(spriteBatch, value, v, false, fontScale, 0.75f, color, shadowColor);

            spriteBatch.End();
        }
    }
}
