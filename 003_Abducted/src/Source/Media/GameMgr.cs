/*
 * Runs one loaded level of the game. It owns the per-level object lists, the player slots, the
 * cameras, the pickup pool, the sound queues and the checkpoint buffers, and it drives loading,
 * simulation, collision queries and rendering. Initialize must run before LoadContent, and
 * LoadContent before LoadLevel; ClearLevel empties the lists and drops the level so that the next
 * LoadLevel can refill them. UpdateGame advances the world one step and ends by committing the
 * level draw list, DrawInfo and the queued sound operations. Update starts the level update
 * worker, plays committed sounds and scrolls the rain, while Draw copies the committed state,
 * renders one full view or two split-screen views through DrawRendered, and calls Kick on the
 * worker. Sound requests pass through three buffers with a lock on the middle one, and checkpoints
 * exist both as in-memory snapshots on each object and as a CheckPointData record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using static BSPLoader.Level;

namespace Abducted
{
	/// <summary>
	/// One instance serves every level in turn. ClearLevel empties the per-level collections, and
	/// LoadLevel fills them again through GameLevel.LoadContent, which receives this manager.
	/// </summary>
	class GameMgr
	{
		/// <summary>
		/// Capacity handed to both ZombieInfo buffers and to ZombieThread; UpdateGame also writes
		/// it into zombieThread.CurrentZombies on every step.
		/// </summary>
		public const int MaxZombies = 50;
		private const int maxSoundEffects = 100;
		private const int levelOffset = 4;

		private Vector3[] AiPath = new Vector3[100];
		/// <summary>
		/// Passed to LightMesh.ComputeIntensity for every world light while LoadLevel builds
		/// staticLights.
		/// </summary>
		public float flickerLightScale = 0.2f;

		/// <summary>
		/// LoadLevel and each UpdateGame step set this false. DrawRendered and DrawBasic fade
		/// rainScale up while it is true and drop it to zero while it is false.
		/// </summary>
		public bool drawRain = true;

		/// <summary>
		/// UpdateGame calls SaveZombieInfo on this buffer before the enemy updates and
		/// CommitZombieInfo on zombieInfo2 after them, so the two buffers bracket the enemy step.
		/// </summary>
		public ZombieInfo zombieInfo = new ZombieInfo(MaxZombies);
		public ZombieInfo zombieInfo2 = new ZombieInfo(MaxZombies);
		public StaticModelManager staticModelManager = new StaticModelManager();
		public SpriteManager spriteManager = new SpriteManager();
		public DecalManager decalManager = new DecalManager();

		/// <summary>
		/// Instances that PlaySoundEffects has told to stop. CheckSoundEffects repeats Stop on each
		/// one until its state reads Stopped, then drops it from the list.
		/// </summary>
		private List<SoundEffectInstance> stopped = new List<SoundEffectInstance>();

		private Random random = new Random();

		/// <summary>
		/// Random.Next(128) returns 0 to 127 inclusive. LoadContent reads it once for
		/// weaponAction's value, so that value stays fixed until LoadContent runs again.
		/// </summary>
		public int newRandom { get { return random.Next(128); } }
		/// <summary>
		/// A fresh value in [0, 1) on every read.
		/// </summary>
		public float newRandomDouble { get { return (float)random.NextDouble(); } }

		/// <summary>
		/// The Conditional attribute removes every call to this method unless DEBUG is defined; the
		/// body itself is empty.
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		public static void BreakHere()
		{ }

		/// <summary>
		/// Light data for one world light, built by LoadLevel and passed to level.InitLights. The
		/// flicker fields hold the state stepped by UpdateFlicker.
		/// </summary>
		public class LightEntity
		{
			/// <summary>
			/// A single generator shared by every LightEntity, so each light draws different
			/// flicker targets from the same sequence.
			/// </summary>
			private static Random random = new Random();

			public LightType type;
			public WorldLight.Style style;
			public Vector3 position;
			public float direction;
			public Color color;
			public float intensity;
			public float falloff;
			public bool Queued;
			public float flickerTime;
			public float flickerValue;
			public float flickerTarget;

			/// <summary>
			/// Every 0.12 s it picks a new signed target and moves flickerValue toward it by
			/// elapsed/0.12 per call, about 8.33 per second. It snaps to the target once the gap is
			/// under 5 × elapsed.
			/// </summary>
			public void UpdateFlicker(float elapsed)
			{
				flickerTime -= elapsed;

				// When the countdown runs out it is refilled to 0.12 s and a new target is drawn,
				// so targets change about eight times per second no matter the frame rate.
				if (flickerTime < 0.0f)
				{
					flickerTime = 0.12f;
					// NextDouble() * 0.4 - 0.2 gives a value in [-0.2, 0.2).
					flickerTarget = (float)random.NextDouble() * 0.4f - 0.2f;
					// Multiplying by its own absolute value squares the size and keeps the sign.
					// For example 0.2 becomes 0.04 and -0.1 becomes -0.01, so the targets lie in
					// [-0.04, 0.04] and cluster near zero.
					flickerTarget *= Math.Abs(flickerTarget);
				}

				// At 60 frames per second the snap threshold is about 5 × 0.0167 = 0.083. That is
				// wider than the whole target span of 0.08, so at that rate the value jumps
				// straight to the target.
				if (Math.Abs(flickerValue - flickerTarget) < 5.0f * elapsed)
				{
					flickerValue = flickerTarget;
				}
				else if (flickerValue < flickerTarget)
				{
					// The step is proportional to frame time: elapsed 0.012 moves the value by
					// 0.1.
					flickerValue += elapsed / 0.12f;
				}
				else if (flickerValue > flickerTarget)
				{
					flickerValue -= elapsed / 0.12f;
				}
			}
		}

		/// <summary>
		/// Indices into DropModels. MaxDropTypes (8) sets that array's length, so each index here
		/// must stay below it.
		/// </summary>
		public static class DropModelType
		{
			public static int Health = 0;
			public static int Ammo = 1;
			public static int Bolt = 2;
			public static int Grenade = 3;
			public static int Money = 4;
			public static int Soul = 5;
			public static int Circle = 6;
			public static int Key = 7;

			public static int MaxDropTypes = 8;
		}

		/// <summary>
		/// A single shared stopwatch used by StartTime and StopTime to time the stages of a draw.
		/// </summary>
		private static Stopwatch stopWatch = new Stopwatch();
		/// <summary>
		/// Times accumulated per stage slot. StopTime adds to slot stopWatchIndex and advances it,
		/// and the draw methods reset the index to 0 at their start; ClearStopWatch zeroes the
		/// totals.
		/// </summary>
		private static float[] StopWatchTimes = new float[100];

		/// <summary>
		/// LoadContent sets InfiniteAmmo on it, UpdateGame updates it every step, and DrawRendered
		/// draws it unless DrawMask is 8.
		/// </summary>
		public WeaponGrenade grenades = new WeaponGrenade();

		// the player
		public PlayerModel[] player = new PlayerModel[4];

		// doors
		public List<BaseDoor> Doors = new List<BaseDoor>();

		// switches
		public List<GameSwitch> Switches = new List<GameSwitch>();

		// triggers
		public List<GameTrigger> Triggers = new List<GameTrigger>();
		/// <summary>
		/// Each UpdateGame step tests these against every enabled player's bounding box and calls
		/// DoAction once per overlapping player.
		/// </summary>
		public List<GameTrigger> TouchTriggers = new List<GameTrigger>();

		// platforms
		public List<Platform> Platforms = new List<Platform>();

		// props
		public List<BaseProp> Props = new List<BaseProp>();

		// enemies
		public List<CollisionModel> Enemies = new List<CollisionModel>();
		/// <summary>
		/// Keyed by squad name; AddSquad creates entries on demand, so one name always maps to one
		/// squad object.
		/// </summary>
		public Dictionary<string, EnemySquad> Squads = new Dictionary<string, EnemySquad>();

		// entities
		public List<BaseEntity> Entities = new List<BaseEntity>();

		// timers
		public List<BaseTimer> Timers = new List<BaseTimer>();

		// spawners
		public List<EnemySpawner> ActiveSpawners = new List<EnemySpawner>();

		// check point entities
		public Dictionary<string, LevelEntity> CheckPointEntities = new Dictionary<string, LevelEntity>();

		//messages
		public List<GameText> Messages = new List<GameText>();

		//sounds
		public List<SoundEntity> AmbientSounds = new List<SoundEntity>();

		//scripts
		public List<ScriptedSequence> Sequences = new List<ScriptedSequence>();

		//ai navigation nodes
		public Dictionary<string, PathNode> pathNodes = new Dictionary<string, PathNode>();
		/// <summary>
		/// Both node groups are emptied in ClearLevel along with hintGroups and pathNodes.
		/// </summary>
		public HintNodeGroup hintNodes = new HintNodeGroup("hints");
		public HintNodeGroup assaultNodes = new HintNodeGroup("assaults");

		public Dictionary<string, HintNodeGroup> hintGroups = new Dictionary<string, HintNodeGroup>();
		public Dictionary<string, SpawnPointGroup> spawnPoints = new Dictionary<string,SpawnPointGroup>();

		
		/// <summary>
		/// Name-keyed lookups used by checkpointing. GetCheckPoint walks their values, and
		/// RestoreCheckPoint(CheckPointData) matches each saved record back to an object by its
		/// name.
		/// </summary>
		public Dictionary<string, BaseDoor> AllDoors = new Dictionary<string, BaseDoor>();
		public Dictionary<string, EnemySpawner> AllSpawners = new Dictionary<string, EnemySpawner>();
		public Dictionary<string, StaticModelInstance> AllProps = new Dictionary<string, StaticModelInstance>();

		/// <summary>
		/// Navigation-mesh queries for the current level. It is built in LoadLevel, and
		/// SetNearestPoly and FindPath return early while it is still null.
		/// </summary>
		Detour detour;

		/// <summary>
		/// Non-null while the upgrade menu is open. SetUpgrade sets it and ClearUpgrade clears it;
		/// UpdateGame, GetInput and DrawOverlays all branch on it.
		/// </summary>
		UpgradeScreen upgradeScreen;

		/// <summary>
		/// Worker objects created lazily: levelUpdate in Update and zombieThread in UpdateGame.
		/// CloseThreads finishes both and sets them back to null, so the next call creates new
		/// ones.
		/// </summary>
		LevelUpdateThread levelUpdate;
		ZombieThread zombieThread;

		private ParticleManager particleMgr;
		private EnemyManager enemyManager;
		/// <summary>
		/// Optional. It is updated only when non-null and Enabled, and it is drawn in DrawOverlays
		/// and DrawBasic whenever it is non-null.
		/// </summary>
		public EnemyArenaManager enemyArenaManager;
		/// <summary>
		/// The running scripted sequence. It is updated and drawn only while Enabled, and both
		/// checkpoint restore paths and ClearLevel drop it.
		/// </summary>
		public ScriptedSequence currentSequence;
		/// <summary>
		/// While set and Enabled, this replaces player 0 as the camera source and as the box that
		/// triggers test.
		/// </summary>
		public PointViewControl pointViewControl;

		/// <summary>
		/// Prebuilt pickup-drop actions, configured once in LoadContent.
		/// </summary>
		public TriggerAction healthAction;
		public TriggerAction weaponAction;
		public TriggerAction ammoAction;
		public TriggerAction boltAction;
		public TriggerAction moneyAction;
		public TriggerAction keyAction;
		public TriggerAction grenadeAction;
		public TriggerAction soulAction;
		public TriggerAction circleAction;

		/// <summary>
		/// A fixed pool of ten reusable pickups. AddPickup claims the first Disabled slot, and when
		/// all ten are active a new drop request spawns nothing.
		/// </summary>
		private GamePickup[] Drops = new GamePickup[10];
		public List<GamePickup> Pickups = new List<GamePickup>();
		/// <summary>
		/// Pickup meshes indexed by DropModelType; AddPickup and GetDropModel read them.
		/// </summary>
		private BaseModel[] DropModels = new BaseModel[DropModelType.MaxDropTypes];

		/// <summary>
		/// Position of the free camera, moved only by AddToCameraPosition.
		/// </summary>
		private Vector3 cameraPosition = new Vector3(130, 100, -50);

		/// <summary>
		/// Two cameras per kind, one for each of the first two player slots.
		/// </summary>
		public Camera[] camera3 = new Camera[2];// third person
		/// <summary>
		/// Draw updates camera2[0] and camera2[1] from DrawInfo and renders each view through them.
		/// </summary>
		public Camera[] camera2 = new Camera[2];// overhead
		
		/// <summary>
		/// One entry per world light, in the same order as level.level.WorldLights.
		/// </summary>
		LightEntity[] staticLights;
		SoundEffect rainSound;
		SoundEffectInstance rainSoundInstance;

		public bool[] InvertX = new bool[4];
		public bool[] InvertY = new bool[4];
		public float Brightness = 40f;

		float profileTime;

		/// <summary>
		/// Reused output buffers for GetCheckPoint, one entry per player slot.
		/// </summary>
		PlayerCheckPointData[] playerCheckPoint = new PlayerCheckPointData[4];
		PlayerCheckPointData[] playerLevelCheckPoint = new PlayerCheckPointData[4];
		/// <summary>
		/// Buffers kept between GetCheckPoint calls. They are reallocated only when their size
		/// check fails.
		/// </summary>
		private SpawnerCheckPointData[] spawnerCheckPoint;
		private DoorCheckPointData[] doorCheckPoint;
		private StaticModelCheckPointData[] modelCheckPoint;

		/// <summary>
		/// Scratch lists used while GetCheckPoint sorts checkpoint entities by type. Each is
		/// cleared right after it is copied into the result.
		/// </summary>
		List<LogicAutoSaveCheckPointData> autoSaveCheckPoints = new List<LogicAutoSaveCheckPointData>();
		List<ScriptCheckPointData> scriptCheckPoints = new List<ScriptCheckPointData>();
		List<PickupCheckPointData> pickupCheckPoints = new List<PickupCheckPointData>();

		CheckPointData checkPointData;

		/// <summary>
		/// Pull-back distance of the orbit camera for player 0 (viewScale) and player 1
		/// (viewScale2). Each grows by 100 per second up to 100 and returns to 0 in first-person
		/// view.
		/// </summary>
		public float viewScale = 1.0f;
		public float viewScale2 = 1.0f;

		/// <summary>
		/// Set when the keyboard Escape key triggers a pause. This class never clears it.
		/// </summary>
		public bool escapeKey;
		/// <summary>
		/// Chase-camera offsets edited by key or pad input in UpdateCamera. The distance only grows
		/// toward -20 and the height only shrinks toward 20.
		/// </summary>
		private float cameraDistance = -300;
		private float cameraHeight = 100;

		Texture2D rainTexture;
		/// <summary>
		/// rainOffset scrolls the rain texture in pixels, and rainScale is its fade factor from 0
		/// to 1.
		/// </summary>
		float rainOffset;
		float rainScale;

		/// <summary>
		/// Selects the post-process chain in DrawRendered. The P key cycles it through 0, 1 and 2,
		/// and it starts at 1.
		/// </summary>
		int drawBlur = 1;
		/// <summary>
		/// gameLoaded is set by LoadLevel and cleared by ClearLevel, gameInitialized by the first
		/// Update, and updateInitialized by the first UpdateGame after a load. Draw renders only
		/// black until the last two are true.
		/// </summary>
		bool gameLoaded;
		bool gameInitialized;
		bool updateInitialized;


		/// <summary>
		/// Init and InitScene give maleModel2 to player slot 1 and maleModel to every other slot.
		/// </summary>
		ZombieModel maleModel;
		ZombieModel maleModel2;

		/// <summary>
		/// Sky camera placement read from the level's sky camera entity in LoadLevel. The origin is
		/// already multiplied by the scale, and the world matrix is that uniform scale.
		/// </summary>
		private Vector3 SkyCameraOrigin;
		private float SkyCameraScale;
		private Matrix SkyCameraWorld;

		/// <summary>
		/// Scratch corners reused by GetTriangleIntersect so that no new array is made per call.
		/// </summary>
		Vector3[] trianglePoints = new Vector3[3];

		private SpriteFont popupFont;
		private Texture2D messageBox;
		private Texture2D smallMessageBox;

		public bool disableAmbientSounds;

		public static Vector3 AmbientColor;
		public static Vector3 EnvironmentColor;

		/// <summary>
		/// Three-stage sound queue. Queue, Pause and Stop calls write stage 0, CommitSoundEffects
		/// moves stage 0 into stage 1 under thisLock, and PlaySoundEffects moves stage 1 into stage
		/// 2 and runs it. Each stage holds 100 entries in parallel instance, operation and volume
		/// arrays that share one index.
		/// </summary>
		private int SoundEffectInstanceCount0 = 0;
		private int SoundEffectInstanceCount1 = 0;
		private int SoundEffectInstanceCount2 = 0;
		private SoundEffectInstance[] SoundEffectInstanceList0 = new SoundEffectInstance[100];
		private SoundEffectInstance[] SoundEffectInstanceList1 = new SoundEffectInstance[100];
		private SoundEffectInstance[] SoundEffectInstanceList2 = new SoundEffectInstance[100];
		private float[] SoundEffectVolumeList0 = new float[100];
		private float[] SoundEffectVolumeList1 = new float[100];
		private float[] SoundEffectVolumeList2 = new float[100];

		/// <summary>
		/// What PlaySoundEffects does with each queued instance.
		/// </summary>
		private enum SoundOperation { Start, Stop, Volume, Pause };
		private SoundOperation[] SoundOperationList0 = new SoundOperation[100];
		private SoundOperation[] SoundOperationList1 = new SoundOperation[100];
		private SoundOperation[] SoundOperationList2 = new SoundOperation[100];

		/// <summary>
		/// Count of instance operations queued (Cmd0) and executed (Cmd1). Both only ever increase.
		/// </summary>
		private int SoundEffectCmd0 = 0;
		private int SoundEffectCmd1 = 0;
		/// <summary>
		/// Separate three-stage queue for plain SoundEffect plays, which go through the same commit
		/// and play steps.
		/// </summary>
		private int SoundEffectCount0 = 0;
		private int SoundEffectCount1 = 0;
		private int SoundEffectCount2 = 0;
		private SoundEffect[] SoundEffectList0 = new SoundEffect[100];
		private SoundEffect[] SoundEffectList1 = new SoundEffect[100];
		private SoundEffect[] SoundEffectList2 = new SoundEffect[100];

		/// <summary>
		/// startCount counts looped instances started, stopCount1 counts queued stop requests, and
		/// stopCount2 counts executed stops. PlaySoundEffects compares the last two.
		/// </summary>
		private int startCount = 0;
		private int stopCount1 = 0;
		private int stopCount2 = 0;

		/// <summary>
		/// Guards the stage-1 buffers and their counts during the handoff between
		/// CommitSoundEffects, PlaySoundEffects and ClearSoundEffects.
		/// </summary>
		private object thisLock = new object();
		public int ArenaLevel;

		/// <summary>
		/// Screen halves for split screen: left and right for ScreenSelect 0, top and bottom
		/// otherwise.
		/// </summary>
		public Viewport fullViewport;
		public Viewport leftViewport;
		public Viewport rightViewport;
		public Viewport topViewport;
		public Viewport bottomViewport;

		/// <summary>
		/// Depth range copied from the current viewport each time Unproject runs.
		/// </summary>
		float viewportMaxDepth;
		float viewportMinDepth;

		/// <summary>
		/// Banner message state. Up to four lines are copied into gameMessage, and
		/// gameMessageDuration counts down in DrawGameMessages.
		/// </summary>
		private int gameMessageCount = 0;
		private TimeSpan gameMessageDuration = TimeSpan.Zero;
		private string[] gameMessage = new string[5];
		private TimeSpan achievementMessageDuration = TimeSpan.Zero;

		Texture2D trophy;

		/// <summary>
		/// Source rectangle for the trophy sprite: full width and the top quarter of the texture's
		/// height.
		/// </summary>
		Rectangle trophyRect;
		
		/// <summary>
		/// Index of the achievement that last reached its maximum count; DrawAchievementMessage
		/// shows its name.
		/// </summary>
		int achievment;

		/// <summary>
		/// Hint cycle state for DrawHint: a 3 s pause with nothing shown, then 5 s showing
		/// hintMessages[hintSelect], then the next hint.
		/// </summary>
		Texture2D hint;
		float hintTime = 5f;
		float hintPauseTime = 3f;
		int hintSelect = 0;

		/// <summary>
		/// A '|' in each entry marks a line break that DrawHint splits on.
		/// </summary>
		string[] hintMessages = new string[]{"Use the options menu to|change the brightness.",
											"Buttons can be remapped in|the controller configuration.",
											 "Aim Assist can be adjusted|in the controller settings.",
											 "TV Overscan Adjust can be|changed in the options menu.",
											 "Use strafing to avoid electrical beams.",
											 "If you enjoy Demon House, please |take the time to rate the game!",
											 "Hints for puzzles can be|found on www.qualania.example.",
											 "Nightlamp Studio would like|to hear from you! Please|visit qualania on facebook."};

		/// <summary>
		/// Set by Exit. Update then closes the worker threads and exits the game.
		/// </summary>
		bool ExitFlag = false;
		Model sphere;

		private Rectangle viewPort;

		AbductedGame game;

		private SpriteFont hudFont;
		private SpriteBatch spriteBatch;
		private GraphicsDevice graphics;

		/// <summary>
		/// Requests consumed by UpdateGame: a save runs SetCheckPoint, and a restore waits for the
		/// zombie thread to pause before calling RestoreCheckPoint.
		/// </summary>
		private bool requestSave = false;
		private bool requestRestore = false;

		DeferredRenderer renderer;
		/// <summary>
		/// Per-player render targets for split screen. SetSplitScreen creates them, and they are
		/// disposed whenever the layout changes.
		/// </summary>
		RenderTarget2D sceneRender0;
		RenderTarget2D sceneRender1;

		BloomComponent bloom;
		BlurComponent blur;

		private bool suppressCheckpointMessage = false;

		/// <summary>
		/// Per-player input lock. It is cleared at the start of each UpdateGame step and set for
		/// the player using the upgrade screen in split screen.
		/// </summary>
		public bool[] disableInput = new bool[4];
		Effect sphereEffect;

		float rotation;

		/// <summary>
		/// PauseGame sets requestPause and pauseFlag. UpdateGame handles the request once, and
		/// pauseFlag keeps UpdateGame in commit-only mode until FinishPause clears it.
		/// </summary>
		bool requestPause = false;
		int pausePlayerIndex = 0;
		bool pauseFlag = false;
		AbductedGame.GameStates newGameState;

		private GameLevel level;

		public Camera camera1;

		public Camera skyCamera;
		
		/// <summary>
		/// Countdown for the smoke-trail burst in Trail, refilled to 2 s.
		/// </summary>
		private float trailTime;

		/// <summary>
		/// Slot that the next StopTime call writes; the draw methods reset it to 0.
		/// </summary>
		private static int stopWatchIndex = 0;

		/// <summary>
		/// Camera travel between frames (MoveDistance), the commit count reported by DrawInfo, and
		/// the number of draws where that count was not exactly one.
		/// </summary>
		private Vector3 oldPosition;
		public static float MoveDistance;
		public static int CommitCount;
		public static int MissCount;

		/// <summary>
		/// Stencil setup for shadows, configured in LoadContent. A pixel passes only while its
		/// stencil value equals 0 and is then incremented, so overlapping shadow geometry darkens
		/// each pixel at most once after the stencil is cleared.
		/// </summary>
		DepthStencilState stencilState = new DepthStencilState();

		public GameLevel Level { get { return level; } set { level = value; } }
		public ParticleManager ParticleMgr { get { return particleMgr; } }
		public EnemyManager EnemyManager { get { return enemyManager; } }
		public AbductedGame Game { get { return game; } }

		/// <summary>
		/// Creates the post-process components, the deferred renderer, the particle and enemy
		/// managers and a placeholder level. It must run before LoadContent, which uses the
		/// renderer and the enemy manager.
		/// </summary>
		public void Initialize(AbductedGame game, ContentManager content)
		{
			this.game = game;

			bloom = new BloomComponent(game, content);
			bloom.Settings = BloomSettings.PresetSettings[GameSettings.bloomSettings];
			// Preset 0 switches bloom off; any other preset makes it visible.
			bloom.Visible = GameSettings.bloomSettings != 0;

			game.Components.Add(bloom);

			blur = new BlurComponent(game, content);
			game.Components.Add(blur);

			renderer = new DeferredRenderer(game);
			renderer.Initialize();

			particleMgr = new ParticleManager();
			enemyManager = new EnemyManager(this);
			// LoadLevel replaces this level and ClearLevel sets it to null.
			level = new GameLevel(game);
		}

		/// <summary>
		/// Pauses each ambient sound but leaves the list intact; ClearLevel empties the list
		/// afterwards.
		/// </summary>
		public void ClearSounds()
		{
			foreach (SoundEntity sound in AmbientSounds)
			{
				sound.PauseGame();
			}
		}

		/// <summary>
		/// Tears down the current level so LoadLevel can build the next one. Reset runs first,
		/// while enemies and pickups still exist. Ambient sounds are paused before their list is
		/// cleared. The level is cleared and then set to null, so nothing that reads level should
		/// run until LoadLevel.
		/// </summary>
		public void ClearLevel()
		{
			gameLoaded = false;
			
			Reset(false);

			// The worker object is kept and only flagged as paused; Update makes a new one only
			// while the field is null.
			if (levelUpdate != null) levelUpdate.isPaused = true;
			
			Doors.Clear();
			Switches.Clear();
			Triggers.Clear();
			TouchTriggers.Clear();
			Platforms.Clear();
			Props.Clear();
			Squads.Clear();
			Entities.Clear();
			Timers.Clear();
			ActiveSpawners.Clear();
			AllSpawners.Clear();
			AllProps.Clear();
			AllDoors.Clear();
			spawnPoints.Clear();
			CheckPointEntities.Clear();
			Messages.Clear();
			pathNodes.Clear();
			hintNodes.Clear();
			assaultNodes.Clear();
			hintGroups.Clear();
			ClearSounds();
			AmbientSounds.Clear();
			enemyArenaManager = null;

			staticLights = null;

			level.Clear();
			level = null;
			staticModelManager.Clear();
			spriteManager.Clear();
			decalManager.Clear();

			ClearSoundEffects();

			pointViewControl = null;
			currentSequence = null;

			GameDoor.Reset();
			
			// Forces a full collection right after the references to the level data are dropped.
			GC.Collect();
		}

		/// <summary>
		/// Builds a level from content path "maps/" + levelName and its nav mesh from
		/// "maps/&lt;name&gt;_navmesh.bin". For example "tunnels" reads "maps/tunnels" and
		/// "maps/tunnels_navmesh.bin". It then sets up doors, the sky camera and static lights,
		/// sizes light instancing, and marks the game loaded.
		/// </summary>
		public void LoadLevel(GraphicsDevice graphics, ContentManager content, ContentManager content2, string levelName)
		{
			drawRain = false;

			// A fresh GameLevel each load; LoadContent receives this manager so the level can fill
			// the object lists.
			level = new GameLevel(game);

			level.LoadContent(graphics, content, content2, this, "maps/" + levelName);
			AbductedGame.LoadingStage = "Processing Lighting ...";

			string navMeshPath = "maps/" + levelName + "_navmesh.bin";

			// Built after the level content, so the doors listed by level loading exist when the
			// loop below runs.
			detour = new Detour(game, navMeshPath);

			// Door navigation is set once this level's nav mesh has been loaded.
			foreach (BaseDoor door in Doors)
				door.SetNavigation();

			rainTexture = content.Load<Texture2D>("particles/rain");

			// The sky camera's origin and scale come from the entity's "origin" and "scale" key
			// values; without that entity skyCamera stays null and every sky update is skipped.
			if (level.SkyCamera != null)
			{
				// Set up the sky camera
				SkyCameraOrigin = BSPLoader.BSPConvert.ConvertToVector3(level.SkyCamera.keyvalues["origin"][0]);
				SkyCameraOrigin = BSPLoader.BSPConvert.ConvertVector3(SkyCameraOrigin);
				SkyCameraScale = BSPLoader.BSPConvert.ToSingle(level.SkyCamera.keyvalues["scale"][0]);
				// The origin is multiplied by the scale, so a scale of 16 moves a converted origin
				// of (10, 0, 5) to (160, 0, 80).
				SkyCameraOrigin = SkyCameraOrigin * SkyCameraScale;
				SkyCameraWorld = Matrix.CreateScale(SkyCameraScale);

				skyCamera = new Camera(graphics, 10000.0f);
			}
			else
			{
				skyCamera = null;
			}

			// One LightEntity per world light, at the same index as its source.
			staticLights = new LightEntity[level.level.WorldLights.Length];

			// instanced lights

			int pointLights = 0;

			for (int i = 0; i < level.level.WorldLights.Length; ++i)
			{
				WorldLight light = level.level.WorldLights[i];
				// Intensity is computed from the square root of the radius; a radius of 400 passes
				// 20.
				Vector3 intensity = LightMesh.ComputeIntensity((float)Math.Sqrt(light.radius), light, flickerLightScale);

				staticLights[i] = new LightEntity();
				staticLights[i].position = light.origin;
				// A radius of 400 gives a falloff of 120.
				staticLights[i].falloff = light.radius * 0.3f; // Bake in 0.3
				staticLights[i].color = new Color(intensity);
				staticLights[i].intensity = 1.3f; // Bake in PI
				staticLights[i].style = light.style;

				// Skylights become directional. Other lights with a falloff over 10000 (radius
				// over about 33333) become constant. Otherwise only the plain light type becomes a
				// point light and is counted; other types keep the default type value.
				if (light.type == WorldLight.Type.skylight)
				{
					staticLights[i].type = LightType.Directional;
				}
				else
				{
					if (staticLights[i].falloff > 10000)
					{
						staticLights[i].type = LightType.Constant;
					}
					else
					{
						if (light.type == WorldLight.Type.light)
						{
							staticLights[i].type = LightType.Point;
							pointLights++;
						}
					}
				}
			}

			AbductedGame.LoadingStage = "Initialize Level ...";
			level.InitLights(staticLights);

			// Instancing capacity is the counted point lights plus 10 spare slots: 25 point lights
			// reserve 35.
			renderer.SetInstancedLights(pointLights + 10);

			staticModelManager.InitDrawList();

			// init instanced brushes
			GameDoor.InitializeInstancedBrushes(graphics);

			// Draw stays black until the first UpdateGame step for this level sets
			// updateInitialized again.
			updateInitialized = false;
			gameLoaded = true;
			
		}

		/// <summary>
		/// Resets the particle manager before loading, so reloading starts from an empty particle
		/// state.
		/// </summary>
		public void LoadParticles(GraphicsDevice graphics, ContentManager content)
		{
			particleMgr.Reset();
			particleMgr.LoadContent(graphics, content);
		}

		/// <summary>
		/// Get-or-create: asking twice for the same name returns the same squad instance.
		/// </summary>
		public EnemySquad AddSquad(string name)
		{
			if (!Squads.ContainsKey(name))
			{
				Squads.Add(name, new EnemySquad(name));
			}

			return Squads[name];
		}

		/// <summary>
		/// Opens the shared upgrade screen for one player. While a screen is already open further
		/// calls do nothing, so a second player cannot take it over.
		/// </summary>
		public void SetUpgrade(int playerIndex)
		{
			// already in the upgrade menu?
			if (upgradeScreen != null)
				return;

			game.upgradePlayerIndex = playerIndex;
			upgradeScreen = game.upgradeScreen;
			upgradeScreen.Start(this);
		}

		/// <summary>
		/// Only drops the reference; SetUpgrade can open the screen again afterwards.
		/// </summary>
		public void ClearUpgrade()
		{
			upgradeScreen = null;
		}

		/// <summary>
		/// Loads content that does not depend on the level: viewports, fonts, textures, cameras,
		/// player 0, the drop pool and models, the drop actions and enemy content. It needs
		/// Initialize first, because renderer and enemyManager are used here.
		/// </summary>
		public void LoadContent(GraphicsDevice graphics, ContentManager content)
		{
			this.graphics = graphics;

			// The screen rectangle takes the current back-buffer size; every viewport and later
			// layout derives from it.
			GameSettings.ScreenRect.Width = graphics.Viewport.Width;
			GameSettings.ScreenRect.Height = graphics.Viewport.Height;

			fullViewport = graphics.Viewport;
			// With a 1280×720 screen: left is 640×720 at x 0, right is 640×720 at x 640, top is
			// 1280×360 at y 0, and bottom is 1280×360 at y 360.
			leftViewport = new Viewport(0, 0, GameSettings.ScreenRect.Width / 2, GameSettings.ScreenRect.Height);
			rightViewport = new Viewport(GameSettings.ScreenRect.Width / 2, 0, GameSettings.ScreenRect.Width / 2, GameSettings.ScreenRect.Height);
			topViewport = new Viewport(0, 0, GameSettings.ScreenRect.Width, GameSettings.ScreenRect.Height / 2);
			bottomViewport = new Viewport(0, GameSettings.ScreenRect.Height / 2, GameSettings.ScreenRect.Width, GameSettings.ScreenRect.Height / 2);

			popupFont = content.Load<SpriteFont>("Graphics/Segoe");
			messageBox = content.Load<Texture2D>("Graphics/message");
			smallMessageBox = content.Load<Texture2D>("Graphics/msgsmall");

			rainSound = content.Load<SoundEffect>("Sounds/rainloop");
			// A looped instance of the rain loop; TestRain queues it to start or updates its
			// volume.
			rainSoundInstance = rainSound.CreateInstance();
			rainSoundInstance.IsLooped = true;

			hint = content.Load<Texture2D>("Graphics/hint");

			trophy = content.Load<Texture2D>("Graphics/trophy");
			// Shows only the top quarter: a 128-pixel-high trophy texture gives a 32-pixel-high
			// source rectangle.
			trophyRect = new Rectangle(0, 0, trophy.Width, trophy.Height / 4);

			// Capacity of 150 passed to the shared DrawInfo setup.
			DrawInfo.InitDrawInfo(150);

			camera1 = new Camera(graphics, 10000.0f);
			camera2[0] = new Camera(graphics, 10000.0f);
			camera2[1] = new Camera(graphics, 10000.0f);
			camera3[0] = new Camera(graphics, 10000.0f);
			camera3[1] = new Camera(graphics, 10000.0f);
			
			viewPort = graphics.Viewport.Bounds;
			// Centres the mouse cursor in the current viewport.
			Mouse.SetPosition(viewPort.Width / 2, viewPort.Height / 2);

			// Replaces the bounds with a rectangle anchored at 0,0 of the same size.
			viewPort = new Rectangle(0, 0, graphics.Viewport.Width, graphics.Viewport.Height);

			AbductedGame.LoadingStage = "Loading Models ...";

			hudFont = content.Load<SpriteFont>("Fonts/hud");

			// Load the renderer content.
			renderer.LoadContent(graphics, content);

			//load projectile stuff
			grenades.LoadContent(content, "characters/spidergrenade", this);
			// The spider grenades never run out.
			grenades.InfiniteAmmo = true;

			sphere = content.Load<Model>("models/sphere");
			sphereEffect = content.Load<Effect>("effects/model_color");

			spriteBatch = new SpriteBatch(graphics);

			maleModel = new ZombieModel(this, graphics);
			maleModel.LoadContent(content, 0, "characters/male", "characters/skeleton_sm", 2);
			// A 20-unit cube centred 45 units up: corners (-10, 35, -10) and (10, 55, 10).
			maleModel.ModelBoundingBox = new BoundingBox((Vector3.Up * 45.0f) - (Vector3.One * 10.0f), (Vector3.Up * 45.0f) + (Vector3.One * 10.0f));

			maleModel2 = new ZombieModel(this, graphics);
			maleModel2.LoadContent(content, 0, "characters/villain", "characters/skeleton_sm", 2);
			maleModel2.ModelBoundingBox = new BoundingBox((Vector3.Up * 45.0f) - (Vector3.One * 10.0f), (Vector3.Up * 45.0f) + (Vector3.One * 10.0f));


			// Only slot 0 is created here, with 0 as the last constructor argument; LoadPlayer
			// creates other slots with 1.
			player[0] = new PlayerModel(game, this, graphics, 0);
			player[0].LoadContent(content);

			// Each pooled pickup starts at the origin; AddPickup moves it when the slot is reused.
			for (int i = 0; i < 10; i++)
			{
				Drops[i] = GamePickup.CreatePickup(content, graphics, Vector3.Zero, this);
			}

			WeaponProjectile.AllocateProjectiles(content, game);

			// The remaining stencil fields are read by the shadow pass in DrawRendered after the
			// stencil buffer is cleared to 0.
			stencilState.StencilEnable = true;
			stencilState.ReferenceStencil = 0;
			stencilState.StencilFunction = CompareFunction.Equal;
			stencilState.StencilPass = StencilOperation.Increment;
			stencilState.DepthBufferEnable = true;
			stencilState.DepthBufferWriteEnable = false;

			for (int i = 0; i < 10; i++)
			{
				Drops[i] = GamePickup.CreatePickup(content, graphics, Vector3.Zero, this);
			}

			// Meshes are stored by DropModelType index, which is how AddPickup and GetDropModel
			// select them.
			DropModels[DropModelType.Ammo] = BaseModel.CreateBaseModel("Models/pickups/money", content, graphics);
			DropModels[DropModelType.Key] = BaseModel.CreateBaseModel("Models/pickups/key", content, graphics);
			DropModels[DropModelType.Money] = BaseModel.CreateBaseModel("Models/pickups/money", content, graphics);
			DropModels[DropModelType.Health] = BaseModel.CreateBaseModel("Models/pickups/health", content, graphics);
			DropModels[DropModelType.Grenade] = BaseModel.CreateBaseModel("Models/pickups/grenade", content, graphics);
			DropModels[DropModelType.Ammo] = BaseModel.CreateBaseModel("Models/pickups/ammo", content, graphics);
			DropModels[DropModelType.Bolt] = BaseModel.CreateBaseModel("Models/pickups/bolt", content, graphics);
			DropModels[DropModelType.Soul] = BaseModel.CreateBaseModel("Models/pickups/soul", content, graphics);
			DropModels[DropModelType.Circle] = BaseModel.CreateBaseModel("Models/pickups/circle", content, graphics);

			// Each action is a Drop command for one pickup kind and amount, for example 20 health,
			// 150 money or 4 bolts, all in Pickup mode with flags ignored.
			healthAction = new TriggerAction();
			healthAction.SetDrop(TriggerAction.TriggerCommand.Drop, TriggerAction.TriggerCommand.Health, 20, this, TriggerAction.TriggerMode.Pickup, TriggerAction.FlagOp.FlagIgnore, 0);

			moneyAction = new TriggerAction();
			moneyAction.SetDrop(TriggerAction.TriggerCommand.Drop, TriggerAction.TriggerCommand.Money, 150, this, TriggerAction.TriggerMode.Pickup, TriggerAction.FlagOp.FlagIgnore, 0);

			keyAction = new TriggerAction();
			keyAction.SetDrop(TriggerAction.TriggerCommand.Drop, TriggerAction.TriggerCommand.Key, 1, this, TriggerAction.TriggerMode.Pickup, TriggerAction.FlagOp.FlagIgnore, 0);

			weaponAction = new TriggerAction();
			// The weapon value is the single newRandom read made here, a number from 0 to 127.
			weaponAction.SetDrop(TriggerAction.TriggerCommand.Drop, TriggerAction.TriggerCommand.Weapon, newRandom, this, TriggerAction.TriggerMode.Pickup, TriggerAction.FlagOp.FlagIgnore, 0);

			grenadeAction = new TriggerAction();
			grenadeAction.SetDrop(TriggerAction.TriggerCommand.Drop, TriggerAction.TriggerCommand.Grenade, 1, this, TriggerAction.TriggerMode.Pickup, TriggerAction.FlagOp.FlagIgnore, 0);

			ammoAction = new TriggerAction();
			ammoAction.SetDrop(TriggerAction.TriggerCommand.Drop, TriggerAction.TriggerCommand.Ammo, 1, this, TriggerAction.TriggerMode.Pickup, TriggerAction.FlagOp.FlagIgnore, 0);

			boltAction = new TriggerAction();
			boltAction.SetDrop(TriggerAction.TriggerCommand.Drop, TriggerAction.TriggerCommand.Bolt, 4, this, TriggerAction.TriggerMode.Pickup, TriggerAction.FlagOp.FlagIgnore, 0);

			soulAction = new TriggerAction();
			soulAction.SetDrop(TriggerAction.TriggerCommand.Drop, TriggerAction.TriggerCommand.Soul, 3, this, TriggerAction.TriggerMode.Pickup, TriggerAction.FlagOp.FlagIgnore, 0);

			circleAction = new TriggerAction();
			// Uses the Weapon command with value 6 rather than a Circle command.
			circleAction.SetDrop(TriggerAction.TriggerCommand.Drop, TriggerAction.TriggerCommand.Weapon, 6, this, TriggerAction.TriggerMode.Pickup, TriggerAction.FlagOp.FlagIgnore, 0);

			// Enemy content loads last, after players and pickups exist.
			enemyManager.LoadContent(content, graphics);
		}
		
		/// <summary>
		/// Linear search for an exact, case-sensitive name: doors first, then platforms, then
		/// props. The first match wins, and null means no match.
		/// </summary>
		public BaseModel GetModel(string name)
		{
			//check all possible models that could be opened using a click command
			foreach (BaseModel entity in Doors)
			{
				if (name == entity.Name)
					return entity;
			}

			foreach (BaseModel entity in Platforms)
			{
				if (name == entity.Name)
					return entity;
			}

			foreach (BaseModel entity in Props)
			{
				if (name == entity.Name)
					return entity;
			}

			return null;
		}

		/// <summary>
		/// Pistol maps to the Ammo slot and Circle to the Circle slot. Any other type falls through
		/// to index 1, which is also DropModelType.Ammo.
		/// </summary>
		public BaseModel GetDropModel(WeaponBase.WeaponType type)
		{
			if (type == WeaponBase.WeaponType.Pistol)
				return DropModels[DropModelType.Ammo];

			if (type == WeaponBase.WeaponType.Circle)
				return DropModels[DropModelType.Circle];

			return DropModels[1];
		}

		/// <summary>
		/// Spawns one pooled drop of the given kind. It ray-casts down from 20 units above location
		/// and places the drop 30 units above the surface found, so a request at y 100 over a floor
		/// at y 0 lands at y 30. A command type without a case below claims a slot but spawns
		/// nothing.
		/// </summary>
		public void AddPickup(TriggerAction.TriggerCommand dropType, int dropValue, WeaponBase.WeaponType type, Vector3 location)
		{
			Vector3 hitPosition;
			CollisionPlane intersectPlane;
			BSPLoader.Level.CollisionModel hitModel;
			CollisionRoutines.GetLevelIntersect(new Ray(location + new Vector3(0, 20, 0), Vector3.Down), level, out hitPosition, out intersectPlane, out hitModel);

			location.Y = hitPosition.Y + 30;

			// Scans the ten pool slots for the first disabled one; when every slot is active the
			// request spawns nothing.
			for (int j = 0; j < 10; j++) // full
			{
				if (Drops[j].Disabled)
				{
					switch (dropType)
					{
						case TriggerAction.TriggerCommand.Health:
							Drops[j].SetLife((float)20);
							Drops[j].SetType(GamePickup.PickupType.Health);
							Drops[j].SetModel(this.DropModels[DropModelType.Health]);
							Drops[j].Spawn(location, false);
							Drops[j].Actions[0].SetCommand(dropType, dropValue, this, TriggerAction.TriggerMode.Pickup, TriggerAction.FlagOp.FlagIgnore, 0);

							break;
						case TriggerAction.TriggerCommand.Money:
							Drops[j].SetLife((float)20);
							Drops[j].SetType(GamePickup.PickupType.Money);
							Drops[j].SetModel(this.DropModels[DropModelType.Money]);
							Drops[j].Spawn(location, false);
							Drops[j].Actions[0].SetCommand(dropType, dropValue, this, TriggerAction.TriggerMode.Pickup, TriggerAction.FlagOp.FlagIgnore, 0);

							break;
						case TriggerAction.TriggerCommand.Key:
							Drops[j].SetLife((float)20);
							Drops[j].SetType(GamePickup.PickupType.Key);
							Drops[j].SetModel(this.DropModels[DropModelType.Key]);
							Drops[j].Spawn(location, false);
							Drops[j].immortal = true;
							// Key and Weapon drops give the action the weapon type instead of
							// dropValue.
							Drops[j].Actions[0].SetCommand(dropType, type, this, TriggerAction.TriggerMode.Pickup, TriggerAction.FlagOp.FlagIgnore, 0);

							break;
						case TriggerAction.TriggerCommand.Weapon:
							Drops[j].SetLife((float)20);
							Drops[j].SetType(GamePickup.PickupType.Weapon);
							Drops[j].SetModel(GetDropModel(type));
							Drops[j].Spawn(location, false);
							Drops[j].immortal = true;
							Drops[j].Actions[0].SetCommand(dropType, type, this, TriggerAction.TriggerMode.Pickup, TriggerAction.FlagOp.FlagIgnore, 0);

							break;
						case TriggerAction.TriggerCommand.Ammo:
							// Ammo and Soul drops get a life of 1, Bolt gets 4, and the remaining
							// kinds get 20.
							Drops[j].SetLife((float)1);
							Drops[j].SetType(GamePickup.PickupType.Ammo);
							Drops[j].SetModel(this.DropModels[DropModelType.Ammo]);
							Drops[j].Spawn(location, false);
							Drops[j].Actions[0].SetCommand(dropType, dropValue, this, TriggerAction.TriggerMode.Pickup, TriggerAction.FlagOp.FlagIgnore, 0);

							break;
						case TriggerAction.TriggerCommand.Bolt:
							Drops[j].SetLife((float)4);
							Drops[j].SetType(GamePickup.PickupType.Bolt);
							Drops[j].SetModel(this.DropModels[DropModelType.Bolt]);
							Drops[j].Spawn(location, false);
							Drops[j].Actions[0].SetCommand(dropType, dropValue, this, TriggerAction.TriggerMode.Pickup, TriggerAction.FlagOp.FlagIgnore, 0);

							break;
						case TriggerAction.TriggerCommand.Grenade:
							Drops[j].SetLife((float)20);
							Drops[j].SetType(GamePickup.PickupType.Grenade);
							Drops[j].SetModel(this.DropModels[DropModelType.Grenade]);
							Drops[j].Spawn(location, false);
							Drops[j].Actions[0].SetCommand(dropType, dropValue, this, TriggerAction.TriggerMode.Pickup, TriggerAction.FlagOp.FlagIgnore, 0);

							break;
						case TriggerAction.TriggerCommand.Soul:
							Drops[j].SetLife((float)1);
							Drops[j].SetType(GamePickup.PickupType.Soul);
							Drops[j].SetModel(this.DropModels[DropModelType.Soul]);
							Drops[j].Spawn(location, false);
							Drops[j].Actions[0].SetCommand(dropType, dropValue, this, TriggerAction.TriggerMode.Pickup, TriggerAction.FlagOp.FlagIgnore, 0);

							break;
					}

					// Leaves the scan after the first free slot, so one call fills at most one
					// slot.
					break;
				}
			}
		}

		/// <summary>
		/// Same placement and pool rules as the other overload, but it gives the pickup the
		/// caller's list of actions. Weapon has no case here, so a Weapon request spawns nothing.
		/// </summary>
		public void AddPickup(TriggerAction.TriggerCommand dropType, List<TriggerAction> actions, Vector3 location)
		{
			Vector3 hitPosition;
			CollisionPlane intersectPlane;
			BSPLoader.Level.CollisionModel hitModel;
			CollisionRoutines.GetLevelIntersect(new Ray(location + new Vector3(0, 20, 0), Vector3.Down), level, out hitPosition, out intersectPlane, out hitModel);

			location.Y = hitPosition.Y + 30;

			for (int j = 0; j < 10; j++) // full
			{
				if (Drops[j].Disabled)
				{
					switch (dropType)
					{
						case TriggerAction.TriggerCommand.Health:
							Drops[j].SetLife((float)20);
							Drops[j].SetType(GamePickup.PickupType.Health);
							Drops[j].SetModel(this.DropModels[DropModelType.Health]);
							Drops[j].Spawn(location, false);
							// Stores a reference to the caller's list, so later changes the caller
							// makes to that list reach the pickup.
							Drops[j].Actions2 = actions;

							break;
						case TriggerAction.TriggerCommand.Money:
							Drops[j].SetLife((float)20);
							Drops[j].SetType(GamePickup.PickupType.Money);
							Drops[j].SetModel(this.DropModels[DropModelType.Money]);
							Drops[j].Spawn(location, false);
							Drops[j].Actions2 = actions;

							break;
						case TriggerAction.TriggerCommand.Key:
							Drops[j].SetLife((float)20);
							Drops[j].SetType(GamePickup.PickupType.Key);
							Drops[j].SetModel(this.DropModels[DropModelType.Key]);
							Drops[j].Spawn(location, false);
							Drops[j].immortal = true;
							Drops[j].Actions2 = actions;

							break;
						case TriggerAction.TriggerCommand.Ammo:
							Drops[j].SetLife((float)1);
							Drops[j].SetType(GamePickup.PickupType.Ammo);
							Drops[j].SetModel(this.DropModels[DropModelType.Ammo]);
							Drops[j].Spawn(location, false);
							Drops[j].Actions2 = actions;

							break;
						case TriggerAction.TriggerCommand.Bolt:
							Drops[j].SetLife((float)4);
							Drops[j].SetType(GamePickup.PickupType.Bolt);
							Drops[j].SetModel(this.DropModels[DropModelType.Bolt]);
							Drops[j].Spawn(location, false);
							Drops[j].Actions2 = actions;

							break;
						case TriggerAction.TriggerCommand.Grenade:
							Drops[j].SetLife((float)20);
							Drops[j].SetType(GamePickup.PickupType.Grenade);
							Drops[j].SetModel(this.DropModels[DropModelType.Grenade]);
							Drops[j].Spawn(location, false);
							Drops[j].Actions2 = actions;

							break;
						case TriggerAction.TriggerCommand.Soul:
							Drops[j].SetLife((float)1);
							Drops[j].SetType(GamePickup.PickupType.Soul);
							Drops[j].SetModel(this.DropModels[DropModelType.Soul]);
							Drops[j].Spawn(location, false);
							Drops[j].Actions2 = actions;

							break;
					}

					break;
				}
			}
		}

		/// <summary>
		/// Recharges player slot 0 only.
		/// </summary>
		public void Recharge()
		{
			player[0].Recharge();
		}

		/// <summary>
		/// Clears transient combat state: enemies, projectiles and the Pickups list, plus any
		/// pending pause. The Drops pool is not touched here. Player 0 is reset only when
		/// resetPlayer is true.
		/// </summary>
		public void Reset(bool resetPlayer)
		{
			if (resetPlayer) player[0].Reset(false, false);

			this.EnemyManager.Reset();
			WeaponProjectile.ClearProjectiles(this);

			foreach (GamePickup pickup in Pickups)
			{
				pickup.Clear();
			}

			// Cancels a pause that PauseGame requested but UpdateGame has not yet handled.
			requestPause = false;
			pauseFlag = false;
		}

		/// <summary>
		/// UpdateGame acts on RequestSave only while the game state is Run, and on RequestRestore
		/// on any step.
		/// </summary>
		public bool RequestSave { get { return requestSave; } set { requestSave = value; } }
		public bool SuppressCheckpointMessage { get { return suppressCheckpointMessage; } set { suppressCheckpointMessage = value; } }
		public bool RequestRestore { get { return requestRestore; } set { requestRestore = value; } }

		/// <summary>
		/// Takes the in-memory snapshot that RestoreCheckPoint() later rolls back to. Each player,
		/// enemy and checkpoint entity stores its own copy. Clearing RequestSave makes a requested
		/// save run once.
		/// </summary>
		public void SetCheckPoint()
		{
			for (int i = 0; i < 4; i++)
			{
				if (player[i] != null)
				{
					player[i].SetCheckPoint();
				}
			}

			for (int i = 0; i < Enemies.Count; i++)
			{
				Enemies[i].SetCheckPoint();
			}

			foreach (LevelEntity entity in CheckPointEntities.Values)
			{
				entity.SetCheckPoint();
			}

			RequestSave = false;
		}

		/// <summary>
		/// Builds a CheckPointData record from the in-memory objects: level identity and
		/// difficulty, both player snapshot kinds for all four slots, and named spawners, doors and
		/// props. It adds the enemy state and the auto-save, script and pickup entities. Empty
		/// player slots get default PlayerCheckPointData entries.
		/// </summary>
		public CheckPointData GetCheckPoint()
		{
			checkPointData.levelName = game.currentLevelName;
			checkPointData.levelID = GameSettings.Level;
			checkPointData.difficulty = (int)GameSettings.DifficultySelect;

			for (int i = 0; i < 4; i++)
			{
				if (player[i] != null)
				{
					playerCheckPoint[i] = player[i].GetCheckPoint();
				}
				else
				{
					playerCheckPoint[i] = new PlayerCheckPointData();
				}
			}

			checkPointData.players = playerCheckPoint;

			for (int i = 0; i < 4; i++)
			{
				if (player[i] != null)
				{
					playerLevelCheckPoint[i] = player[i].GetLevelCheckPoint();
				}
				else
				{
					playerLevelCheckPoint[i] = new PlayerCheckPointData();
				}
			}

			checkPointData.levelPlayers = playerLevelCheckPoint;

			// spawners 
			if (spawnerCheckPoint == null || spawnerCheckPoint.Length < AllSpawners.Count)
			{
				// The spawner buffer is reallocated only when it is shorter than the spawner
				// count; the door and prop buffers below are reallocated when their length
				// differs.
				spawnerCheckPoint = new SpawnerCheckPointData[AllSpawners.Count];
			}

			// A running write index: with three spawners the records go into slots 0, 1 and 2.
			int count = 0;

			// get the spawners
			foreach (EnemySpawner spawner in AllSpawners.Values)
			{
				spawnerCheckPoint[count++] = spawner.GetCheckPoint();
			}

			checkPointData.spawners = spawnerCheckPoint;
			// spawners done

			// doors
			if (doorCheckPoint == null || doorCheckPoint.Length != Doors.Count)
			{
				doorCheckPoint = new DoorCheckPointData[Doors.Count];
			}

			count = 0;

			// get the doors
			foreach (BaseDoor door in AllDoors.Values)
			{
				doorCheckPoint[count++] = door.GetCheckPoint();
			}

			checkPointData.doors = doorCheckPoint;
			//doors done

			// models
			if (modelCheckPoint == null || modelCheckPoint.Length != AllProps.Count)
			{
				modelCheckPoint = new StaticModelCheckPointData[AllProps.Count];
			}

			count = 0;

			// get the models
			foreach (StaticModelInstance prop in AllProps.Values)
			{
				modelCheckPoint[count++] = prop.GetCheckPoint();
			}

			checkPointData.models = modelCheckPoint;
			//models done

			//enemies
			checkPointData.enemies = enemyManager.GetCheckPoint();
			//enemies done

			autoSaveCheckPoints.Clear();

			// Sorts checkpoint entities into the three record kinds by EntityType; entities of any
			// other type add nothing to these lists.
			foreach (LevelEntity entity in CheckPointEntities.Values)
			{
				switch (entity.EntityType)
				{
					case GameEventCommand.EntityType.LogicAutoSave:
						autoSaveCheckPoints.Add((entity as LogicAutoSave).GetCheckPoint());

						break;
					case GameEventCommand.EntityType.ScriptedSequence:
						scriptCheckPoints.Add((entity as ScriptedSequence).GetCheckPoint());

						break;
					case GameEventCommand.EntityType.ItemPickup:
						pickupCheckPoints.Add((entity as ItemPickup).GetCheckPoint());

						break;
				}
			}

			// ToArray copies each list, so clearing the list afterwards leaves the returned arrays
			// intact and the scratch lists empty for the next call.
			checkPointData.autoSaveCheckPoint = autoSaveCheckPoints.ToArray();
			autoSaveCheckPoints.Clear();

			checkPointData.scriptCheckPoint = scriptCheckPoints.ToArray();
			scriptCheckPoints.Clear();

			checkPointData.pickupCheckPoint = pickupCheckPoints.ToArray();
			pickupCheckPoints.Clear();

			// Forces a full collection before the record is returned.
			GC.Collect();

			return checkPointData;
		}

		/// <summary>
		/// Returns the buffer from the last GetCheckPoint call, or null if GetCheckPoint has not
		/// run.
		/// </summary>
		public SpawnerCheckPointData[] GetSpawnerCheckPoint()
		{
			return spawnerCheckPoint;
		}

		/// <summary>
		/// Applies saved player data to every existing player slot. All four entries are indexed,
		/// so the array must hold at least four.
		/// </summary>
		public void SetCheckPoint(PlayerCheckPointData[] playerCheckPoint)
		{
			for (int i = 0; i < 4; i++)
			{
				if (player[i] != null)
				{
					player[i].SetCheckPoint(playerCheckPoint[i]);
				}
			}
		}

		/// <summary>
		/// Rebuilds the world from a CheckPointData record. It first drops camera control, the
		/// sequence, active spawners, the boss, every pickup, the drop pool and projectiles. It
		/// then restores difficulty, enabled players with valid records, and spawners, doors and
		/// props matched by name. Enemies and checkpoint entities come last.
		/// </summary>
		public void RestoreCheckPoint(CheckPointData checkPoint)
		{
			pointViewControl = null;
			currentSequence = null;
			ActiveSpawners.Clear();
			this.EnemyManager.Boss = null;

			for (int i = 0; i < Pickups.Count; i++)
			{
				Pickups[i].Clear();
			}

			for (int i = 0; i < Drops.Length; i++)
			{
				Drops[i].Clear();
			}

			WeaponProjectile.ClearProjectiles(this);
			
			GameSettings.DifficultySelect = (GameSettings.Difficulty)checkPoint.difficulty;

			for (int i = 0; i < 4; i++)
			{
				if (player[i] != null && AbductedGame.playerInfo[i].playerEnabled)
				{
					// A player slot is restored only if it exists, is enabled, and its saved
					// record is marked valid.
					if (checkPoint.players[i].valid)
						player[i].RestoreCheckPoint(checkPoint.players[i]);
				}
			}

			for (int i = 0; i < 4; i++)
			{
				if (player[i] != null && AbductedGame.playerInfo[i].playerEnabled)
				{
					if (checkPoint.levelPlayers[i].valid)
						player[i].SetLevelCheckPoint(checkPoint.levelPlayers[i]);
				}
			}

			for (int i = 0; i < checkPoint.spawners.Length; i++)
			{
				// Records with an empty name, or a name that is not in AllSpawners, are skipped;
				// doors and props use the same rule below.
				if (!string.IsNullOrEmpty(checkPoint.spawners[i].name))
				{
					if (AllSpawners.ContainsKey(checkPoint.spawners[i].name))
					{
						AllSpawners[checkPoint.spawners[i].name].RestoreCheckPoint(checkPoint.spawners[i]);
					}
				}
			}

			for (int i = 0; i < checkPoint.doors.Length; i++)
			{
				if (!string.IsNullOrEmpty(checkPoint.doors[i].name))
				{
					if (AllDoors.ContainsKey(checkPoint.doors[i].name))
					{
						AllDoors[checkPoint.doors[i].name].RestoreCheckPoint(checkPoint.doors[i]);
					}
				}
			}

			for (int i = 0; i < checkPoint.models.Length; i++)
			{
				if (!string.IsNullOrEmpty(checkPoint.models[i].name))
				{
					if (AllProps.ContainsKey(checkPoint.models[i].name))
					{
						AllProps[checkPoint.models[i].name].RestoreCheckPoint(checkPoint.models[i]);
					}
				}
			}

			// A record without enemy data leaves the enemy manager as it is.
			if (checkPoint.enemies != null)
			{
				enemyManager.RestoreCheckPoint(checkPoint.enemies);
			}

			if (checkPoint.autoSaveCheckPoint != null)
			{
				for (int i = 0; i < checkPoint.autoSaveCheckPoint.Length; i++)
				{
					if (!string.IsNullOrEmpty(checkPoint.autoSaveCheckPoint[i].name))
					{
						// Unlike the spawner, door and prop loops, these lookups use the
						// dictionary indexer directly, so every saved entity name must exist in
						// CheckPointEntities; the cast also requires the stored entity to be of
						// the matching type.
						LogicAutoSave logicAutoSave = (LogicAutoSave)CheckPointEntities[checkPoint.autoSaveCheckPoint[i].name];
						logicAutoSave.SetCheckPoint(checkPoint.autoSaveCheckPoint[i]);
					}
				}
			}

			if (checkPoint.scriptCheckPoint != null)
			{
				for (int i = 0; i < checkPoint.scriptCheckPoint.Length; i++)
				{
					if (!string.IsNullOrEmpty(checkPoint.scriptCheckPoint[i].name))
					{
						ScriptedSequence scriptedSequence = (ScriptedSequence)CheckPointEntities[checkPoint.scriptCheckPoint[i].name];
						scriptedSequence.SetCheckPoint(checkPoint.scriptCheckPoint[i]);
					}
				}
			}

			if (checkPoint.pickupCheckPoint != null)
			{
				for (int i = 0; i < checkPoint.pickupCheckPoint.Length; i++)
				{
					if (!string.IsNullOrEmpty(checkPoint.pickupCheckPoint[i].name))
					{
						ItemPickup itemPickup = (ItemPickup)CheckPointEntities[checkPoint.pickupCheckPoint[i].name];
						itemPickup.SetCheckPoint(checkPoint.pickupCheckPoint[i]);
					}
				}
			}

			// Takes a fresh in-memory snapshot, so a later RestoreCheckPoint() returns to this
			// restored state.
			SetCheckPoint();

			GameMessage("Checkpoint Restored", TimeSpan.FromSeconds(3));
		}

		/// <summary>
		/// Rolls back to the last in-memory snapshot from SetCheckPoint. Transient spawners, the
		/// boss, pickups, drops and projectiles are cleared first. UpdateGame calls this only after
		/// the zombie thread reports that it is paused.
		/// </summary>
		public void RestoreCheckPoint()
		{
			ActiveSpawners.Clear();
			this.EnemyManager.Boss = null;

			for (int i = 0; i < Pickups.Count; i++)
			{
				Pickups[i].Clear();
			}

			for (int i = 0; i < Drops.Length; i++)
			{
				Drops[i].Clear();
			}

			WeaponProjectile.ClearProjectiles(this);
			
			for (int i = 0; i < 4; i++)
			{
				if (player[i] != null && AbductedGame.playerInfo[i].playerEnabled)
				{
					player[i].RestoreCheckPoint();
				}
			}

			for (int i = 0; i < Enemies.Count; i++)
			{
				Enemies[i].RestoreCheckPoint();
			}

			foreach (LevelEntity entity in CheckPointEntities.Values)
			{
				entity.RestoreCheckPoint();
			}

			enemyManager.RestoreCheckPoint();

			// Clears the request so UpdateGame does not restore again on the next step.
			RequestRestore = false;
		}

		/// <summary>
		/// A separate per-level snapshot, kept apart from the regular checkpoint, taken for enabled
		/// players only.
		/// </summary>
		public void SetLevelCheckPoint()
		{
			for (int i = 0; i < 4; i++)
			{
				if (player[i] != null && AbductedGame.playerInfo[i].playerEnabled)
				{
					player[i].SetLevelCheckPoint();
				}
			}
		}

		public void RestoreLevelCheckPoint()
		{
			for (int i = 0; i < 4; i++)
			{
				if (player[i] != null && AbductedGame.playerInfo[i].playerEnabled)
				{
					player[i].RestoreLevelCheckPoint();
				}
			}
		}

		/// <summary>
		/// Returns the nearer available player, or null. A player is unavailable when Health is
		/// below 0 or IgnorePlayer is set, so Health exactly 0 still counts. Only slots 0 and 1 are
		/// considered, and slot 1 only in multiplayer with player 1 enabled. On equal distances
		/// slot 1 wins, because the comparison is strict.
		/// </summary>
		public PlayerModel GetClosestPlayer(Vector3 position)
		{
			if (GameSettings.PlayerCount > 0 && AbductedGame.playerInfo[1].playerEnabled)
			{
				if (player[0].Health < 0 || player[0].IgnorePlayer)
				{
					if (player[1] == null || player[1].Health < 0 || player[1].IgnorePlayer) return null;
				}

				if (player[0].Health < 0 || player[0].IgnorePlayer) return player[1];

				if (player[1] == null || player[1].Health < 0 || player[1].IgnorePlayer) return player[0];

				if (Vector3.DistanceSquared(player[0].Position, position) < Vector3.DistanceSquared(player[1].Position, position)) return player[0];

				return player[1];
			}
			else
			{
				if (player[0].Health >= 0 && !player[0].IgnorePlayer) return player[0];
			}

			return null;
		}

		/// <summary>
		/// Nearest enemy that is alive and spawned, compared by squared distance. On a tie the
		/// first one found is kept, and null is returned when none qualify.
		/// </summary>
		public CollisionModel GetClosestEnemy(Vector3 position)
		{
			CollisionModel closestEnemy = null;
			float closest = 0f;

			foreach (CollisionModel model in Enemies)
			{
				if (model.IsAlive && model.IsSpawned)
				{
					if (closestEnemy == null)
					{
						closestEnemy = model;
						closest = Vector3.DistanceSquared(model.Position, position);
					}
					else if (closest > Vector3.DistanceSquared(model.Position, position))
					{
						closestEnemy = model;
						closest = Vector3.DistanceSquared(model.Position, position);
					}
				}
			}

			return closestEnemy;
		}

		/// <summary>
		/// Debug draw filter. -1 draws every stage, and each other value hides one stage in
		/// DrawRendered. The T key steps it -1, 0, 1 … 14 and then back to -1.
		/// </summary>
		public static int DrawMask = -1;

		/// <summary>
		/// Moves the free camera in the yaw frame only, so pitch never tilts movement. With yaw
		/// π/2, a move of (0, 0, -1) becomes (-1, 0, 0) before it is scaled by moveSpeed.
		/// </summary>
		public void AddToCameraPosition(Vector3 vectorToAdd, float updownRot, float leftrightRot, float moveSpeed)
		{
			Matrix rotationMatrix = Matrix.CreateRotationY(leftrightRot);
			Vector3 transformedVector = Vector3.Transform(vectorToAdd, rotationMatrix);
			cameraPosition += moveSpeed * transformedVector;

			UpdateViewMatrix(camera1, skyCamera, cameraPosition, updownRot, leftrightRot, SkyCameraOrigin);
		}

		/// <summary>
		/// Aims a camera from pitch and yaw angles. The forward vector (0, 0, -1) is pitched about
		/// X, then yawed about Y, and the target is one unit ahead; with both angles 0 the target
		/// is position + (0, 0, -1). The sky camera moves to SkyCameraOrigin + position and looks
		/// from its position before this update along the same forward vector.
		/// </summary>
		public static void UpdateViewMatrix(Camera camera, Camera skyCamera, Vector3 position, float updownRot, float leftrightRot, Vector3 SkyCameraOrigin)
		{
			Matrix cameraRotation = Matrix.CreateRotationX(updownRot) * Matrix.CreateRotationY(leftrightRot);

			Vector3 cameraOriginalTarget = new Vector3(0, 0, -1);
			Vector3 cameraOriginalUpVector = new Vector3(0, 1, 0);

			Vector3 cameraRotatedTarget = Vector3.Transform(cameraOriginalTarget, cameraRotation);
			Vector3 cameraFinalTarget = position + cameraRotatedTarget;

			camera.Update(position, cameraFinalTarget);

			if (skyCamera != null)
			{
				skyCamera.Update(SkyCameraOrigin + position, skyCamera.CameraPosition + cameraRotatedTarget);
			}
		}

		/// <summary>
		/// Target form: the sky camera gets SkyCameraOrigin added to both the eye and the target,
		/// so it looks in the same direction as the main camera.
		/// </summary>
		public static void UpdateViewMatrix(Camera camera, Camera skyCamera, Vector3 position, Vector3 target, Vector3 SkyCameraOrigin)
		{
			camera.Update(position, target);

			if (skyCamera != null)
			{
				skyCamera.Update(SkyCameraOrigin + position, SkyCameraOrigin + target);
			}
		}

		/// <summary>
		/// Reads one player's menu input. A keyboard player pauses with Escape; a controller player
		/// pauses with B or Start, or when its device disconnects. Either way a pause happens only
		/// while the state is Run and that player is not the one in the upgrade screen. Keyboard
		/// players also get the DrawMask, viewScale and drawBlur debug keys.
		/// </summary>
		public void GetInput(int playerIndex)
		{
			if (AbductedGame.playerInfo[playerIndex].playerController == AbductedGame.PlayerController.Keyboard)
			{
				if (Input.Controller.CheckKeyToggle(Keys.Escape))
				{
					if (upgradeScreen == null || game.upgradePlayerIndex != playerIndex)
					{
						if (game.GameState == AbductedGame.GameStates.Run)
						{
							PauseGame(playerIndex, AbductedGame.GameStates.Paused);
							escapeKey = true;
						}
					}
				}
				
				if (Input.Controller.CheckKeyToggle(Keys.T))
				{
					DrawMask++;
					if (DrawMask == 15) DrawMask = -1;
				}

				if (Input.Controller.CheckKey(Keys.N))
				{
					viewScale -= 1;
				}

				if (Input.Controller.CheckKey(Keys.M))
				{
					viewScale += 1;
				}
				
				if (Input.Controller.CheckKeyToggle(Keys.P))
				{
					drawBlur++;
				}

				// Wraps the P-key cycle, so drawBlur goes 0, 1, 2 and back to 0.
				if (drawBlur == 3)
				{
					drawBlur = 0;
				}
			}
			else if (!Input.Controller.IsConnected(AbductedGame.playerInfo[playerIndex].playerIndex, AbductedGame.playerInfo[playerIndex].playerController) || 
					Input.Controller.CheckButtonToggle(Buttons.B, playerIndex, AbductedGame.playerInfo[playerIndex].playerController) ||
					Input.Controller.CheckButtonToggle(Buttons.Start, playerIndex, AbductedGame.playerInfo[playerIndex].playerController))
			{
				if (game.GameState == AbductedGame.GameStates.Run)
				{
					if (upgradeScreen == null || game.upgradePlayerIndex != playerIndex)
					{
						PauseGame(playerIndex, AbductedGame.GameStates.Paused);
					}
				}
			}
		}

		/// <summary>
		/// Player 0 is polled whenever enabled; player 1 only in multiplayer with slot 1 enabled.
		/// </summary>
		public void UpdateInput()
		{
			if (AbductedGame.playerInfo[0].playerEnabled)
			{
				GetInput(0);
			}

			if (GameSettings.PlayerCount > 0 && AbductedGame.playerInfo[1].playerEnabled)
			{
				GetInput(1);
			}
		}

		private void UpdateCamera()
		{
			if (Input.Controller.CheckKey(Keys.F) || Input.Controller.CheckButton(Buttons.DPadLeft, 0, AbductedGame.PlayerController.GamePad))
			{
				cameraDistance--;
			}

			if (Input.Controller.CheckKey(Keys.G) || Input.Controller.CheckButton(Buttons.DPadRight, 0, AbductedGame.PlayerController.GamePad))
			{
				if (cameraDistance < -20)
				{
					cameraDistance++;
				}
			}

			if (Input.Controller.CheckKey(Keys.H) || Input.Controller.CheckButton(Buttons.DPadUp, 0, AbductedGame.PlayerController.GamePad))
			{
				if (cameraHeight > 20)
				{
					cameraHeight--;
				}
			}

			if (Input.Controller.CheckKey(Keys.J) || Input.Controller.CheckButton(Buttons.DPadUp, 0, AbductedGame.PlayerController.GamePad))
			{
				cameraHeight++;
			}

			if (Input.Controller.CheckKeyToggle(Keys.P))
			{
				drawBlur++;
			}

			if (drawBlur == 3)
			{
				drawBlur = 0;
			}

			Vector3 target = player[0].Position + new Vector3(0, cameraHeight, 0);
			Vector3 pos = target + new Vector3(0, cameraHeight + 50, cameraDistance);

			camera1.Update(pos, target);
		}

		/// <summary>
		/// Uses the dot product of facingFirst with the unit direction to the second point, so
		/// fov_len acts as a cosine threshold. For example 0.5 accepts points within 60° of the
		/// facing direction when facingFirst has unit length.
		/// </summary>
		public bool IsSecondInFOVofFirst(Vector3 posFirst, Vector3 facingFirst, Vector3 posSecond,
			float fov_len)
		{
			Vector3 vBetween = posSecond - posFirst;
			vBetween.Normalize();
			if (Vector3.Dot(facingFirst, vBetween) >= fov_len)
			{
				// it's inside the field of view
				return true;
			}// if

			// it's not inside the field of view
			return false;
		}
		
		/// <summary>
		/// Maps a point through a combined matrix into 0–1 screen fractions. It divides by w unless
		/// w is 1, then remaps x from [-1, 1] to [0, 1] and flips y so 0 is the top. Clip
		/// coordinates (0, 0) become (0.5, 0.5), and (-1, 1) becomes (0, 0). Z is returned as
		/// projected depth.
		/// </summary>
		public Vector3 Project(Vector3 source, Matrix matrix)
		{
			var vector = Vector3.Transform(source, matrix);

			var num = source.X * matrix.M14 + source.Y * matrix.M24 +
					  source.Z * matrix.M34 + matrix.M44;

			// WithinEpsilon is true only when w is 1 to within the smallest float step, so any
			// other w triggers the divide.
			if (!WithinEpsilon(num, 1f))
				vector = vector / num;

			vector.X = (vector.X + 1.0f) * 0.5f;
			vector.Y = (-vector.Y + 1.0f) * 0.5f;

			return vector;
		}

		/// <summary>
		/// True as soon as any existing, enabled player's bounding box intersects the given box.
		/// </summary>
		public bool CheckPlayers(BoundingBox bounds)
		{
			for (int i = 0; i < player.Length; i++)
			{
				if (player[i] != null && AbductedGame.playerInfo[i].playerEnabled)
				{
					if (bounds.Intersects(player[i].PlayerBoundingBox))
						return true;
				}
			}

			return false;
		}

		public CollisionModel CheckMonsterFOV(Camera camera, Vector2 range, out EnemyManager.ScreenBounds screenOffset)
		{
			return enemyManager.CheckMonsterFOV(camera, range, out screenOffset);
		}

		/// <summary>
		/// Ray test along a shot from PositionStart toward PositionEnd that ignores anything beyond
		/// the shot's length. It checks enemies for player shots or players for enemy shots, then
		/// the level. Results are ranked in this order: enemy, player, object (returned as Door),
		/// wall, none. hit is set to start + distance × direction for the winner, and a wall hit
		/// also returns its plane.
		/// </summary>
		public CollisionRoutines.CollisionType GetShotIntersect(bool playerSource, int playerIndex, Vector3 PositionStart, Vector3 PositionEnd, out Microsoft.Xna.Framework.Plane intersectPlane, out Vector3 hit, out CollisionModel model, out BSPLoader.Level.CollisionModel hitModel)
		{
			intersectPlane = new Microsoft.Xna.Framework.Plane();
			hit = Vector3.Zero;
			hitModel = null;
			model = null;

			hit = Vector3.Zero;

			//check the enemy intersect
			float minHit = 0.0f;
			float minHit2 = 0.0f;
			float minHit3 = 0.0f;
			float minDistance = 0.0f;

			bool hit0 = false;
			bool hit1 = false;
			bool hit2a = false;
			bool hit3 = false;
			
			float distance = 0.0f;

			distance = Vector3.Distance(PositionEnd, PositionStart);

			Vector3 ray = Vector3.Normalize(PositionEnd - PositionStart);

			Ray runningRay = new Ray(PositionStart, ray);

			// For player shots, every Enemies entry is cast to EnemyZombie by the foreach, so the
			// list must hold only that type.
			if (playerSource)
			{
				foreach (EnemyZombie zombieModel in Enemies)
				{
					if (zombieModel.IsAlive && zombieModel.Health >= 0 && zombieModel.IsSpawned)
					{
						float? zombieHit = null;

						zombieHit = zombieModel.EnemyBoundingBox.Intersects(runningRay);

						if (zombieHit != null && zombieHit < distance)
						{
							if (hit0 == false)
							{
								minHit = (float)zombieHit;
								hit0 = true;

								model = zombieModel;
							}
							else if (zombieHit < minHit)
							{
								minHit = (float)zombieHit;
								model = zombieModel;
							}
						}
					}
				}

				for (int i = 0; i < 4; i++)
				{
					if (player[i] != null && playerIndex != i && player[i].Health >= 0 && AbductedGame.playerInfo[i].playerEnabled)
					{
						BoundingBox playerBox = player[i].PlayerBoundingBox;

						float? playerHit = null;

						playerHit = playerBox.Intersects(runningRay);

						if (playerHit != null && playerHit < distance)
						{
							if (hit0 == false)
							{
								minHit2 = (float)playerHit;
								hit1 = true;
								hit0 = false;
								model = null;
							}
							else if (playerHit < minHit)
							{
								minHit = (float)playerHit;
								model = null;
								hit0 = false;
							}
						}
					}
				}
			}
			else
			{
				// For enemy shots, the nearest enabled player within the shot length becomes the
				// hit model.
				for (int i = 0; i < 4; i++)
				{
					if (player[i] != null && AbductedGame.playerInfo[i].playerEnabled)
					{
						BoundingBox playerBox = player[i].PlayerBoundingBox;

						float? playerHit = null;

						playerHit = playerBox.Intersects(runningRay);

						if (playerHit != null && playerHit < distance)
						{
							if (hit1 == false)
							{
								minHit2 = (float)playerHit;
								hit1 = true;

								model = player[i];
							}
							else if (playerHit < minHit2)
							{
								minHit2 = (float)playerHit;
								model = player[i];
							}
						}
					}
				}
			}

			runningRay = new Ray(PositionStart, Vector3.Normalize(PositionEnd - PositionStart));

			CollisionPlane _plane;

			#region collision hash

			// A single level query along the same ray. Its hit counts only when it lies no farther
			// from the start than PositionEnd.
			CollisionRoutines.CollisionType type = CollisionRoutines.GetIntersect(runningRay, level, out hit, out _plane, out hitModel);
			
			float distance3 = Vector3.Distance(PositionStart, hit);
			
			// A Wall hit sets hit2a and an Object hit sets hit3, both with the distance to the
			// hit; any other type from the level query is ignored.
			if (distance >= distance3)
			{
				if (type == CollisionRoutines.CollisionType.Wall)
				{
					hit2a = true;
					minHit3 = distance3;
				}
				else if (type == CollisionRoutines.CollisionType.Object)
				{
					hit3 = true;
					minHit3 = distance3;
					minDistance = distance3;
				}
			}

			///////////////////////// Return hits

			if (hit0)
			{
				// An enemy wins only if it is nearer than any wall and any object hit. For
				// example, an enemy at 120 beats a wall at 200.
				if (!hit2a || minHit < minHit3)
				{
					if (!hit3 || minHit < minDistance)
					{
						hit = PositionStart + minHit * ray;
						hitModel = null;

						return CollisionRoutines.CollisionType.Enemy;
					}
				}
			}

			if (hit1)
			{
				if (!hit2a || minHit2 < minHit3)
				{
					if (!hit3 || minHit2 < minDistance)
					{
						hit = PositionStart + minHit2 * ray;
						hitModel = null;

						return CollisionRoutines.CollisionType.Player;
					}
				}
			}

			// An object hit from the level is reported to callers as CollisionType.Door.
			if (hit3)
			{
				if (!hit2a || minHit2 < minHit3)
				{
					hit = PositionStart + minDistance * ray;
					model = null;

					return CollisionRoutines.CollisionType.Door;
				}
			}

			// A wall hit is the last choice; only here is intersectPlane filled from the level
			// plane.
			if (hit2a)
			{
				hit = PositionStart + minHit3 * ray;
				intersectPlane = _plane.plane;
				model = null;

				return CollisionRoutines.CollisionType.Wall;
			}

            hitModel = null;
            model = null;

			return CollisionRoutines.CollisionType.None;
			#endregion
		}

		/// <summary>
		/// Swept test for a shot of the given radius. Enemies or players are matched against the
		/// segment's bounding box grown by the radius, not against the capsule itself, and the
		/// nearest match is judged by distance to the entity's centre. The level is tested with the
		/// true capsule. Any entity match is returned ahead of the level result, whatever the
		/// distances.
		/// </summary>
		public CollisionRoutines.CollisionType GetShotIntersect(bool playerSource, int playerIndex, Vector3 PositionStart, Vector3 PositionEnd, float radius, out CollisionModel model, out BSPLoader.Level.CollisionModel hitModel)
		{
			hitModel = null;
			model = null;

			float minHit = 0.0f;
			float playerHit = 0.0f;

			bool hasMin = false;
			bool hasPlayer = false;

			float distance = 0.0f;

			distance = Vector3.Distance(PositionEnd, PositionStart);

			Vector3 ray = Vector3.Normalize(PositionEnd - PositionStart);

			GeometricIntersection.Capsule capsule = new GeometricIntersection.Capsule(PositionStart, PositionEnd, radius);

			// For a shot from (0, 0, 0) to (100, 0, 0) with radius 5, the box spans (-5, -5, -5)
			// to (105, 5, 5).
			Vector3 minBounding = Vector3.Min(PositionStart, PositionEnd) - new Vector3(radius);
			Vector3 maxBounding = Vector3.Max(PositionStart, PositionEnd) + new Vector3(radius);

			BoundingBox bounding = new BoundingBox(minBounding, maxBounding);
			BoundingBox bounding2;

			if (playerSource)
			{
				float hitRange;

				// As in the ray version, each Enemies entry is cast to EnemyZombie.
				foreach (EnemyZombie zombieModel in Enemies)
				{
					if (zombieModel.IsAlive && zombieModel.Health >= 0 && zombieModel.IsSpawned)
					{
						bounding2 = zombieModel.EnemyBoundingBox;

						if (bounding.Intersects(bounding2))
						{
							hitRange = Vector3.Distance(PositionStart, zombieModel.Position);

							if (!hasMin)
							{
								minHit = hitRange;
								hasMin = true;
								model = zombieModel;
							}
							else if (hitRange < minHit)
							{
								minHit = hitRange;
								model = zombieModel;
							}
						}
					}
				}
			}
			else
			{
				float hitRange;

				for (int i = 0; i < 4; i++)
				{
					if (player[i] != null && AbductedGame.playerInfo[i].playerEnabled)
					{
						BoundingBox bounding3 = player[i].PlayerBoundingBox;

						if (bounding.Intersects(bounding3))
						{

							hitRange = Vector3.Distance(PositionStart, player[i].Position);

							if (!hasPlayer)
							{
								playerHit = (float)hitRange;
								hasPlayer = true;

								model = player[i];
							}
							else if ((float)hitRange < playerHit)
							{
								playerHit = (float)hitRange;
								model = player[i];
							}
						}
					}
				}
			}

			// The level query runs even when an entity has already matched, so hitModel is filled
			// either way.
			CollisionRoutines.CollisionType walls = CollisionRoutines.GetIntersect(bounding, capsule, level, out hitModel);

			if (hasMin)
			{
				return CollisionRoutines.CollisionType.Enemy;
			}

			if (hasPlayer)
			{
				return CollisionRoutines.CollisionType.Player;
			}

			return walls;
		}

		/// <summary>
		/// Flattens the three corners onto y = 0 and wraps them in a sphere for the level query.
		/// The sphere is centred on the centroid, with a radius equal to the distance to the first
		/// corner. Corners (0,0), (90,0) and (0,90) in XZ give centre (30, 30) and radius √1800 ≈
		/// 42.4.
		/// </summary>
		public CollisionRoutines.CollisionType GetTriangleIntersect(Vector3 start, Vector3 corner1, Vector3 corner2, WeaponBase weapon)
		{
			trianglePoints[0] = start;
			trianglePoints[1] = corner1;
			trianglePoints[2] = corner2;
			
			trianglePoints[0].Y = trianglePoints[1].Y = trianglePoints[2].Y = 0;

			Vector3 center = (trianglePoints[0] + trianglePoints[1] + trianglePoints[2]) / 3f;
			BoundingSphere bounding = new BoundingSphere(center, Vector3.Distance(trianglePoints[0], center));
			
			return CollisionRoutines.GetTriangleIntersect(bounding, trianglePoints, level, weapon);
		}

		/// <summary>
		/// A 500-unit sphere around the start bounds the cone query.
		/// </summary>
		public CollisionRoutines.CollisionType GetConeIntersect(Vector3 start, Vector3 direction, WeaponBase weapon)
		{
			BoundingSphere bounding = new BoundingSphere(start, 500.0f);

			return CollisionRoutines.GetConeIntersect(bounding, start, direction, level, weapon);
		}

		/// <summary>
		/// Counts an achievement for leaving toward certain level names, unless player 0 has
		/// achievements turned off, then hands the change to the game.
		/// </summary>
		public void ChangeLevel(string levelName, string targetName, int newLevel)
		{
			if (!player[0].NoAchievements)
			{
				if (levelName == "tunnels")
				{
					SetAchievement(Achievements.AchievementType.houseCleaning);
				}
				else if (levelName == "colloseum")
				{
					SetAchievement(Achievements.AchievementType.tombRaider);
				}
			}

			game.ChangeLevel(levelName, targetName, newLevel);
		}

		/// <summary>
		/// True when the level does not block the segment: either the ray hits nothing, or the hit
		/// lies beyond PositionEnd by squared distance. For a target 100 units away and a wall at
		/// 60 it returns false, with hit at the wall.
		/// </summary>
		public bool CheckLOS(Vector3 PositionStart, Vector3 PositionEnd, out Vector3 hit)
		{
			float distance = Vector3.Distance(PositionEnd, PositionStart);
			Vector3 ray = Vector3.Normalize(PositionEnd - PositionStart);

			Ray runningRay = new Ray(PositionStart, ray);

			if(!CollisionRoutines.GetIntersect(runningRay, level, out hit))
				return true;

			if (Vector3.DistanceSquared(PositionStart, PositionEnd) < Vector3.DistanceSquared(PositionStart, hit))
				return true;

			return false;
		}

		/// <summary>
		/// Same rule as the overload above, and it also reports the hit distance from the level
		/// query.
		/// </summary>
		public bool CheckLOS(Vector3 PositionStart, Vector3 PositionEnd, out Vector3 hit, out float distance)
		{
			float distance2 = Vector3.Distance(PositionEnd, PositionStart);
			Vector3 ray = Vector3.Normalize(PositionEnd - PositionStart);

			Ray runningRay = new Ray(PositionStart, ray);

			if(!CollisionRoutines.GetIntersect(runningRay, level, out hit, out distance))
				return true;

			if(Vector3.DistanceSquared(PositionStart, PositionEnd) < Vector3.DistanceSquared(PositionStart, hit))
				return true;

			return false;
		}

		/// <summary>
		/// True when the sphere touches level geometry of any collision type.
		/// </summary>
		public bool CheckRadius(BoundingSphere sphere, out BSPLoader.Level.CollisionModel targetBox)
		{
			CollisionRoutines.CollisionType walls = CollisionRoutines.GetSphereIntersect(sphere, level, out targetBox);	
			
			if (walls == CollisionRoutines.CollisionType.None)
			{
				return false;
			}
			
			return true;
		}
		
		public CollisionRoutines.CollisionType GetLineIntersect(Vector3 PositionStart, Vector3 PositionEnd, out float distance)
		{
			float distance2 = Vector3.Distance(PositionEnd, PositionStart);
			Vector3 ray = Vector3.Normalize(PositionEnd - PositionStart);

			Ray runningRay = new Ray(PositionStart, ray);

			bool hit = false;
			float minHit3 = 0.0f;

			if (hit)
			{
				distance = minHit3;

				return CollisionRoutines.CollisionType.Wall;
			}

			distance = Vector3.Distance(PositionStart, PositionEnd);

			return CollisionRoutines.CollisionType.None;
		}

		/// <summary>
		/// Unlike SetNearestPoly and FindPath this does not check detour for null, so it needs a
		/// level loaded with LoadLevel.
		/// </summary>
		public bool FindNearestPoly(Vector3 Position)
		{
			return detour.FindNearestPoly(Position, GameSettings.ArenaMode);
		}

		/// <summary>
		/// Reports true when no nav mesh is loaded. Positions are divided by 32 before the query,
		/// so (320, 0, 64) is queried as (10, 0, 2).
		/// </summary>
		public bool SetNearestPoly(Vector3 Position, bool enabled)
		{
			if (detour == null)
				return true;

			return detour.SetNearestPoly(Position/32.0f, enabled, GameSettings.ArenaMode);
		}

		/// <summary>
		/// With no nav mesh it returns false and a path count of 0.
		/// </summary>
		public bool FindPath(Vector3 enemyPosition, Vector3 playerPosition, Vector3[] path, uint[] polyPath, out int pathCount)
		{
			pathCount = 0;

			if (detour == null)
				return false;

			return detour.FindPath(enemyPosition, playerPosition, path, polyPath, GameSettings.ArenaMode, out pathCount);

		}
		
		/// <summary>
		/// True if any existing player slot reports the crossbow check; CheckCircle below follows
		/// the same pattern.
		/// </summary>
		public bool CheckCrossbow()
		{
			foreach (PlayerModel playerModel in player)
			{
				if (playerModel != null && playerModel.CheckCrossbow()) return true;
			}

			return false;
		}

		public bool CheckCircle()
		{
			foreach (PlayerModel playerModel in player)
			{
				if (playerModel != null && playerModel.CheckCircle()) return true;
			}

			return false;
		}

		/// <summary>
		/// Case-insensitive name match via ToLower; the first match wins, and null means no match.
		/// </summary>
		public BaseEntity GetEntity(string name)
		{
			foreach (BaseEntity entity in Entities)
			{
				if (entity.Name.ToLower() == name.ToLower())
					return entity;
			}

			return null;
		}

		/// <summary>
		/// Casts whatever the level platform check returns to Platform.
		/// </summary>
		public Platform CheckPlatform(bool enemy, BoundingBox bounds)
		{
			return (Platform)CollisionRoutines.CheckPlatform(enemy, level, bounds);
		}

		/// <summary>
		/// Warns every live, spawned enemy within 250 units; 62500 is 250 squared. Each such entry
		/// is cast to EnemyZombie.
		/// </summary>
		public void GrenadeWarning(Vector3 position)
		{
			foreach (CollisionModel enemy in Enemies)
			{
				if (enemy.IsAlive && enemy.IsSpawned && Vector3.DistanceSquared(position, enemy.Position) < 62500.0f)
				{
					((EnemyZombie)enemy).GrenadeWarning(position);
				}
			}

		}

		/// <summary>
		/// Applies blast damage and knockback. The whole blast is cancelled, returning false, when
		/// the boss is within 200 units (40000 is 200 squared). Damage falls off linearly to zero
		/// at range, and a range of 0 damages nothing. Every enabled player is hit too, including
		/// the one who threw it.
		/// </summary>
		public bool Explode(CollisionModel sourceModel, Vector3 position, Vector3 velocity, float speed, float damage, float range)
		{
			if (EnemyManager.Boss != null)
			{
				if (Vector3.DistanceSquared(position, EnemyManager.Boss.Position) < 40000.0f)
				{
					return false;
				}
			}

			foreach (CollisionModel enemy in Enemies)
			{
				if (enemy.IsAlive && enemy.IsSpawned)
				{
					if (enemy.modelType == CollisionModel.ModelType.Enemy)
					{
						// Enemies whose EnemyModelType is 5 take no blast damage.
						if (((EnemyZombie)enemy).EnemyModelType == 5)
							continue;
					}

					float distance = Vector3.Distance(position, enemy.Position);

					if (distance < range && range != 0)
					{
						// Linear falloff: with range 300, an enemy 150 away gets scale 0.5, so 100
						// damage becomes 50 after truncation to int.
						float scale = 1.0f - distance / range;

						Vector3 direction = enemy.Position - position + velocity;
						direction = Vector3.Normalize(direction);
						// Y is set after normalising, so each enemy is pushed upward by 0.8 of the
						// factor on top of a horizontal part of at most 1. The whole vector is
						// then multiplied by scale × speed / 2.
						direction.Y = 0.8f;
						direction = direction * scale * speed / 2;

						enemy.weaponsFire(direction, (int)(damage * scale), false, position, WeaponBase.AttackType.Explosion, position);
						if (!enemy.IsAlive)
						{
							if (enemy.modelType == CollisionModel.ModelType.Enemy)
							{
								// A kill by the blast credits sourceModel, so a non-null source is
								// needed whenever an enemy can die here.
								sourceModel.AddScore(enemy.killScore, WeaponBase.WeaponType.Grenade, ((EnemyZombie)enemy).EnemyModelType, false);
							}
						}
					}
				}
			}

			for (int i = 0; i < 4; i++)
			{
				if (player[i] != null && AbductedGame.playerInfo[i].playerEnabled)
				{
					float distance = Vector3.Distance(position, player[i].Position);

					if (distance < range && range != 0)
					{
						float scale = 1.0f - distance / range;

						Vector3 direction = player[i].Position - position;
						// Players are pushed straight away from the centre at the full speed
						// factor, without the enemy's added velocity, upward lift or halving.
						direction = Vector3.Normalize(direction) * scale * speed;

						player[i].weaponsFire(direction, (int)(damage * scale), false, position, WeaponBase.AttackType.Explosion, position);
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Queues a start at full volume into stage 0. It returns false and drops the request for a
		/// null instance or when the 100-entry stage is full.
		/// </summary>
		public bool QueueSoundEffect(SoundEffectInstance instance)
		{
			if (instance == null)
				return false;

			// Stage 0 is written without the lock; CommitSoundEffects drains it, and the count
			// returns to 0 only once a commit succeeds.
			if (SoundEffectInstanceCount0 >= SoundEffectInstanceList0.Length)
				return false;

			SoundOperationList0[SoundEffectInstanceCount0] = SoundOperation.Start;
			SoundEffectInstanceList0[SoundEffectInstanceCount0] = instance;
			SoundEffectVolumeList0[SoundEffectInstanceCount0++] = 1.0f;
			SoundEffectCmd0++;

			return true;
		}

		/// <summary>
		/// Like the overload above, but the volume must be a number in (0, 1]: 0 or NaN is refused
		/// and 1.0 is accepted.
		/// </summary>
		public bool QueueSoundEffect(SoundEffectInstance instance, float volume)
		{
			if (instance == null)
				return false;

			if (float.IsNaN(volume))
				return false;

			if (volume > 1.0f || volume <= 0.0f)
				return false;

			if (SoundEffectInstanceCount0 >= SoundEffectInstanceList0.Length)
				return false;

			SoundOperationList0[SoundEffectInstanceCount0] = SoundOperation.Start;
			SoundEffectInstanceList0[SoundEffectInstanceCount0] = instance;
			SoundEffectVolumeList0[SoundEffectInstanceCount0++] = volume;
			SoundEffectCmd0++;
			
			return true;
		}

		/// <summary>
		/// Queues a volume change. When PlaySoundEffects runs it, a stopped instance is also
		/// started again.
		/// </summary>
		public bool QueueSoundVolume(SoundEffectInstance instance, float volume)
		{
			if (instance == null)
				return false;

			if (float.IsNaN(volume))
				return false;

			if (volume > 1.0f || volume <= 0.0f)
				return false;

			if (SoundEffectInstanceCount0 >= SoundEffectInstanceList0.Length)
				return false;

			SoundOperationList0[SoundEffectInstanceCount0] = SoundOperation.Volume;
			SoundEffectInstanceList0[SoundEffectInstanceCount0] = instance;
			SoundEffectVolumeList0[SoundEffectInstanceCount0++] = volume;
			SoundEffectCmd0++;

			return true;
		}
		
		/// <summary>
		/// Queues a plain SoundEffect play into its own 100-entry stage-0 list; it returns false on
		/// null or when the list is full.
		/// </summary>
		public bool QueueSoundEffect(SoundEffect instance)
		{
			if (instance == null || SoundEffectCount0 >= SoundEffectList0.Length)
				return false;

			SoundEffectList0[SoundEffectCount0++] = instance;

			return true;
		}

		/// <summary>
		/// The Pause entry writes no volume; PlaySoundEffects does not read the volume slot for
		/// Pause.
		/// </summary>
		public bool PauseSoundEffect(SoundEffectInstance instance)
		{
			if (instance == null)
				return false;

			if (SoundEffectInstanceCount0 >= SoundEffectInstanceList0.Length)
				return false;

			SoundOperationList0[SoundEffectInstanceCount0] = SoundOperation.Pause;
			SoundEffectInstanceList0[SoundEffectInstanceCount0++] = instance;
			SoundEffectCmd0++;

			return true;
		}

		/// <summary>
		/// Queues a stop and counts it in stopCount1, which PlaySoundEffects checks against the
		/// executed stops.
		/// </summary>
		public bool StopSoundEffect(SoundEffectInstance instance)
		{
			if (instance == null)
				return false;

			if (SoundEffectInstanceCount0 >= SoundEffectInstanceList0.Length)
				return false;

			SoundOperationList0[SoundEffectInstanceCount0] = SoundOperation.Stop;
			SoundEffectInstanceList0[SoundEffectInstanceCount0++] = instance;
			SoundEffectCmd0++;

			stopCount1++;

			return true;
		}

		/// <summary>
		/// Drops everything waiting in stages 0 and 1 of both queues by zeroing their counts; the
		/// array contents stay and are overwritten by later calls.
		/// </summary>
		public void ClearSoundEffect()
		{
			SoundEffectInstanceCount0 = SoundEffectInstanceCount1 = 0;
			SoundEffectCount1 = SoundEffectCount0 = 0;
		}

		/// <summary>
		/// Appends stage 0 to the end of stage 1 under the lock. If the combined count would reach
		/// 100, nothing moves and stage 0 keeps its entries for a later commit. For example, 60
		/// waiting plus 40 new is not below 100, so those 40 wait.
		/// </summary>
		public void CommitSoundEffects()
		{
			lock (thisLock)
			{
				if (SoundEffectInstanceCount1 + SoundEffectInstanceCount0 < SoundEffectInstanceList1.Length)
				{
					Array.Copy(SoundEffectInstanceList0, 0, SoundEffectInstanceList1, SoundEffectInstanceCount1, SoundEffectInstanceCount0);
					Array.Copy(SoundOperationList0, 0, SoundOperationList1, SoundEffectInstanceCount1, SoundEffectInstanceCount0);
					Array.Copy(SoundEffectVolumeList0, 0, SoundEffectVolumeList1, SoundEffectInstanceCount1, SoundEffectInstanceCount0);
					SoundEffectInstanceCount1 += SoundEffectInstanceCount0;
					SoundEffectInstanceCount0 = 0;
				}

				if (SoundEffectCount1 + SoundEffectCount0 < SoundEffectList1.Length)
				{
					Array.Copy(SoundEffectList0, 0, SoundEffectList1, SoundEffectCount1, SoundEffectCount0);
					SoundEffectCount1 += SoundEffectCount0;
					SoundEffectCount0 = 0;
				}
			}
		}

		/// <summary>
		/// Walks the stopped list, repeating Stop on any instance not yet Stopped and removing
		/// those that are.
		/// </summary>
		private void CheckSoundEffects()
		{
			for (int i = 0; i < stopped.Count; i++)
			{
				if (stopped[i].State != SoundState.Stopped)
				{
					stopped[i].Stop();
				}
				else
				{
					// Steps back after RemoveAt so the element that moved into index i is not
					// skipped.
					stopped.RemoveAt(i); i--;
				}
			}
		}

		/// <summary>
		/// Swaps stage 1 into stage 2 under the lock and then runs stage 2 outside it, so
		/// CommitSoundEffects can add to stage 1 while the sound calls run. Starts set the volume
		/// and play, stops are recorded for CheckSoundEffects, and plain effects are played last.
		/// </summary>
		public void PlaySoundEffects()
		{
			// Breaks into the debugger when every instance queue is empty but more stops were
			// requested than have been executed.
			if (SoundEffectInstanceCount0 == 0 && SoundEffectInstanceCount1 == 0 && SoundEffectInstanceCount2 == 0 && stopCount1 > stopCount2)
			{
				System.Diagnostics.Debugger.Break();
			}

			lock (thisLock)
			{
				Array.Copy(SoundEffectInstanceList1, SoundEffectInstanceList2, SoundEffectInstanceCount1);
				Array.Copy(SoundOperationList1, SoundOperationList2, SoundEffectInstanceCount1);
				Array.Copy(SoundEffectVolumeList1, SoundEffectVolumeList2, SoundEffectInstanceCount1);
				SoundEffectInstanceCount2 = SoundEffectInstanceCount1;
				SoundEffectInstanceCount1 = 0;

				Array.Copy(SoundEffectList1, SoundEffectList2, SoundEffectCount1);
				SoundEffectCount2 = SoundEffectCount1;
				SoundEffectCount1 = 0;
			}

			// Each operation run also advances SoundEffectCmd1. A disposed instance ends the loop,
			// and the entries after it are not run, because the count is reset to zero below.
			for (int i = 0; i < SoundEffectInstanceCount2; SoundEffectCmd1++, i++)
			{
				if (SoundEffectInstanceList2[i].IsDisposed)
					break;

				switch (SoundOperationList2[i])
				{
					case SoundOperation.Start:
						SoundEffectInstanceList2[i].Volume = SoundEffectVolumeList2[i];
						SoundEffectInstanceList2[i].Play();
						// Only looped sounds are counted as starts.
						if (SoundEffectInstanceList2[i].IsLooped) startCount++;
						break;

					case SoundOperation.Stop:
						SoundEffectInstanceList2[i].Stop();
						// Recorded so CheckSoundEffects keeps issuing Stop until the instance
						// reports Stopped.
						stopped.Add(SoundEffectInstanceList2[i]);
						stopCount2++;
						break;

					case SoundOperation.Volume:
						SoundEffectInstanceList2[i].Volume = SoundEffectVolumeList2[i];
						
						// A volume update also restarts an instance that has stopped.
						if(SoundEffectInstanceList2[i].State == SoundState.Stopped)
							SoundEffectInstanceList2[i].Play();
						break;

					case SoundOperation.Pause:
						SoundEffectInstanceList2[i].Pause();
						break;
				}
			}

			// Breaks into the debugger if more stops have been executed than were queued.
			if (stopCount2 > stopCount1)
			{
				System.Diagnostics.Debugger.Break();
			}

			SoundEffectInstanceCount2 = 0;

			// As with instances, a disposed effect ends the loop and the rest of the batch is
			// dropped.
			for (int i = 0; i < SoundEffectCount2; i++)
			{
				if (SoundEffectList2[i].IsDisposed)
					break;

				SoundEffectList2[i].Play();
			}

			SoundEffectCount2 = 0;
		}

		/// <summary>
		/// Clears only the plain SoundEffect queue in stages 1 and 2, under the lock; queued
		/// instance operations are left in place. ClearLevel calls this.
		/// </summary>
		public void ClearSoundEffects()
		{
			lock (thisLock)
			{
				SoundEffectCount2 = 0;
				SoundEffectCount1 = 0;
			}
		}
		
		/// <summary>
		/// The literal -1.401298E-45f is -float.Epsilon, so this is true only when a and b differ
		/// by at most the smallest positive float.
		/// </summary>
		private static bool WithinEpsilon(float a, float b)
		{
			var num = a - b;
			return -1.401298E-45f <= num && num <= float.Epsilon;
		}

		/// <summary>
		/// Turns a screen point plus depth into a world point. Pixel x and y become clip
		/// coordinates in [-1, 1], with y flipped, relative to ScreenRect; z becomes 0–1 across the
		/// viewport depth range. The point then goes through the inverse of world × view ×
		/// projection and is divided by w. On a 1280×720 ScreenRect at the origin, pixel (640, 360)
		/// maps to clip (0, 0) and pixel (0, 0) to (-1, 1).
		/// </summary>
		public Vector3 Unproject(Vector3 source, Matrix projection, Matrix view, Matrix world)
		{
			viewportMaxDepth = graphics.Viewport.MaxDepth;
			viewportMinDepth = graphics.Viewport.MinDepth;

			var matrix = Matrix.Invert(Matrix.Multiply(
										Matrix.Multiply(world, view), projection));
			source.X = (((source.X - GameSettings.ScreenRect.X) / GameSettings.ScreenRect.Width) * 2) - 1;
			source.Y = -((((source.Y - GameSettings.ScreenRect.Y) / ((float)GameSettings.ScreenRect.Height)) * 2) - 1);
			source.Z = (source.Z - viewportMinDepth) / (viewportMaxDepth - viewportMinDepth);
			var vector = Vector3.Transform(source, matrix);

			var num = source.X * matrix.M14 + source.Y * matrix.M24 +
					  source.Z * matrix.M34 + matrix.M44;

			if (!WithinEpsilon(num, 1f))
				vector = vector / num;

			return vector;
		}

		/// <summary>
		/// Forwards the state change for player index 0, with the last argument set to true.
		/// </summary>
		public void SetGameState(AbductedGame.GameStates gameState)
		{
			game.SetGameState(gameState, 0, true);
		}

		/// <summary>
		/// Zeroes the per-stage times that StopTime accumulates.
		/// </summary>
		public void ClearStopWatch()
		{
			for (int i = 0; i < StopWatchTimes.Length; i++)
				StopWatchTimes[i] = 0.0f;
		}
		
		/// <summary>
		/// Hides the current banner and drops every queued GameText.
		/// </summary>
		public void ClearMessages()
		{
			gameMessageCount = 0;
			gameMessageDuration = TimeSpan.Zero;
			Messages.Clear();
		}

		/// <summary>
		/// Copies at most four lines into the five-slot buffer and starts the countdown that
		/// DrawGameMessages uses. The list must hold at least one line, and gameMessageCount takes
		/// the caller's full count.
		/// </summary>
		public void GameMessage(List<string> messages, TimeSpan duration)
		{
			gameMessage[0] = messages[0];

			if (messages.Count > 1) gameMessage[1] = messages[1];
			if (messages.Count > 2) gameMessage[2] = messages[2];
			if (messages.Count > 3) gameMessage[3] = messages[3];

			gameMessageCount = messages.Count;
			gameMessageDuration = duration;
		}

		/// <summary>
		/// Same as the List overload, for an array.
		/// </summary>
		public void GameMessage(string[] messages, TimeSpan duration)
		{
			gameMessage[0] = messages[0];

			if (messages.Length > 1) gameMessage[1] = messages[1];
			if (messages.Length > 2) gameMessage[2] = messages[2];
			if (messages.Length > 3) gameMessage[3] = messages[3];

			gameMessageCount = messages.Length;
			gameMessageDuration = duration;
		}

		/// <summary>
		/// params form of the same copy; at least one string must be passed.
		/// </summary>
		public void GameMessage(TimeSpan duration, params string[] messages)
		{
			gameMessage[0] = messages[0];

			if (messages.Length > 1) gameMessage[1] = messages[1];
			if (messages.Length > 2) gameMessage[2] = messages[2];
			if (messages.Length > 3) gameMessage[3] = messages[3];

			gameMessageCount = messages.Length;
			gameMessageDuration = duration;
		}

		/// <summary>
		/// Single-line banner: only slot 0 is set, and the count becomes 1.
		/// </summary>
		public void GameMessage(string message, TimeSpan duration)
		{
			gameMessage[0] = message;

			gameMessageCount = 1;
			gameMessageDuration = duration;
		}

		/// <summary>
		/// Draws one centred line in a box made of three slices of the box texture. It draws a
		/// 32-pixel top cap from source y 0, a middle from source y 32 stretched to one line
		/// height, and a 32-pixel bottom cap from source y 288. It opens and closes its own
		/// SpriteBatch, so it must not be called while another Begin is active.
		/// </summary>
		public void DrawPopupMessage(float fontScale, string Message)
		{

			int linez = 1;
			// The box is two "A" widths wider than the text, scaled by fontScale.
			float oneWidth = popupFont.MeasureString("A").X;
			int lineHeight = (int)Math.Round(popupFont.MeasureString(Message).Y * fontScale * 1.0f);
			int messageWidth = (int)((popupFont.MeasureString(Message).X + (2 * oneWidth)) * fontScale);
			int newWidth = messageWidth;

			newWidth = (int)Math.Max(newWidth, ((popupFont.MeasureString(Message).X + (2 * oneWidth)) * fontScale));

			// Vertical placement: with a 720-pixel-high screen and 40-pixel lines, the text starts
			// at y (720 - 160) / 2 = 280, and the top cap sits at 248.
			Vector2 origin = new Vector2((GameSettings.ScreenRect.Width / 2) - (newWidth / 2), (GameSettings.ScreenRect.Height - (lineHeight * 4)) / 2);

			spriteBatch.Begin();

			// Boxes wider than 320 pixels use the large texture; narrower ones use the small one.
			Texture2D box = newWidth > 320 ? messageBox : smallMessageBox;

			int test = (int)((float)(linez) * lineHeight); // height of item message
			Rectangle boxSource;
			Rectangle boxBounds;

			boxSource = new Rectangle(0, 0, box.Width, 32);

			boxBounds = new Rectangle((int)origin.X - 10, (int)origin.Y - 32, newWidth + 20, 32);
			spriteBatch.Draw(box, boxBounds, boxSource, Color.White);

			boxSource = new Rectangle(0, 32, box.Width, 64 * linez);

			boxBounds = new Rectangle((int)origin.X - 10, (int)origin.Y, newWidth + 20, test);
			spriteBatch.Draw(box, boxBounds, boxSource, Color.White);

			boxSource = new Rectangle(0, 288, box.Width, 32);

			boxBounds = new Rectangle((int)origin.X - 10, (int)origin.Y + test, newWidth + 20, 32);
			spriteBatch.Draw(box, boxBounds, boxSource, Color.White);

			// The text is centred again by its own width, without the box padding.
			messageWidth = (int)Math.Round(popupFont.MeasureString(Message).X * fontScale);

			origin.X = (GameSettings.ScreenRect.Width / 2) - (messageWidth / 2);

			var textColor = new Color(255, 255, 255);

			spriteBatch.DrawString(popupFont, Message, origin, textColor, 0.0f, Vector2.Zero, fontScale, SpriteEffects.None, 1);

			spriteBatch.End();
		}

		/// <summary>
		/// Draws a single centred line four line-heights above the bottom of the title-safe area,
		/// at 75% of fontScale. Nothing is drawn in video mode. It opens and closes its own
		/// SpriteBatch.
		/// </summary>
		public void DrawGameMessage(float fontScale, string Message)
		{
			if (GameSettings.VideoMode) return;
			
			fontScale = fontScale * 0.75f;
			
			float oneWidth = popupFont.MeasureString("A").X;
			int lineHeight = (int)Math.Round(popupFont.MeasureString(Message).Y * fontScale * 1.0f);
			int messageWidth = (int)((popupFont.MeasureString(Message).X + (2 * oneWidth)) * fontScale);

			messageWidth = (int) Math.Round(popupFont.MeasureString(Message).X * fontScale);

			Vector2 origin = new Vector2(GameSettings.ScreenRect.Width / 2 - messageWidth / 2, GameSettings.TitleSafeArea.Y + GameSettings.TitleSafeArea.Height - lineHeight * 4);

			spriteBatch.Begin();

			spriteBatch.DrawString(popupFont, Message, origin, Color.White, 0.0f, Vector2.Zero, fontScale, SpriteEffects.None, 1);

			spriteBatch.End();
		}

		/// <summary>
		/// Cycles tips in the corner of the title-safe area using the caller's open SpriteBatch.
		/// Each tip appears after a 3 s pause and stays for 5 s, and the index wraps after the last
		/// one.
		/// </summary>
		public void DrawHint(MenuBase menuBase, SpriteBatch spriteBatch, GameTime gameTime, float fontScale)
		{
			if (hint == null)
				return;

			fontScale *= 0.8f;

			// When a tip's time runs out, that frame draws nothing and resets both timers for the
			// next tip.
			if (hintTime <= 0.0f)
			{
				hintTime = 5.0f;
				hintPauseTime = 3.0f;
				hintSelect++;
				
				if (hintSelect >= hintMessages.Length)
					hintSelect = 0;

				return;
			}
			else if (hintPauseTime >= 0.0f)
			{
				// Nothing is drawn while the pause timer is still counting down.
				hintPauseTime -= (float)gameTime.ElapsedGameTime.TotalSeconds;
				return;
			}

			hintTime -= (float)gameTime.ElapsedGameTime.TotalSeconds;

			// Splits on '|'. One line is nudged down half a line and three lines up half a line,
			// so the text stays level with the icon.
			string[] hints = hintMessages[hintSelect].Split('|');
			
			int lineHeight = (int)(menuBase.LineSpacing * fontScale * 0.8f);
			int width = (int)(Math.Round(popupFont.MeasureString(hints[0]).X * fontScale * 0.8f));

			Vector2 origin = new Vector2(GameSettings.TitleSafeArea.X, GameSettings.TitleSafeArea.Y + GameSettings.TitleSafeArea.Height - (int)(lineHeight * 5.5f));
			
			Rectangle source = new Rectangle(0, 0, hint.Width, hint.Height);
			Rectangle boxBounds = new Rectangle((int)origin.X, (int)origin.Y, (int)(fontScale * hint.Width), (int)(fontScale * hint.Height));

			spriteBatch.Draw(hint, boxBounds, source, Color.White);
			
			origin.X += boxBounds.Width + 4;

			if (hints.Length == 1)
				origin.Y += lineHeight / 2;
			else if (hints.Length == 3)
				origin.Y -= lineHeight / 2;

			foreach (string message in hints)
			{
				spriteBatch.DrawString(popupFont, message, origin, Color.White, 0.0f, Vector2.Zero, fontScale * 0.8f, SpriteEffects.None, 1);
				origin.Y += lineHeight;
			}
		}

		/// <summary>
		/// True while an achievement banner still has display time left.
		/// </summary>
		public bool AchievementsValid { get { return achievementMessageDuration > TimeSpan.Zero; } }
		
		/// <summary>
		/// Counts down the achievement banner and draws the trophy, a heading line and the
		/// achievement name using the caller's open SpriteBatch. It returns false once the time has
		/// run out.
		/// </summary>
		public bool DrawAchievementMessage(MenuBase menuBase, SpriteBatch spriteBatch, GameTime gameTime, float scale)
		{
			if (achievementMessageDuration > TimeSpan.Zero)
			{
				achievementMessageDuration -= gameTime.ElapsedGameTime;
			}
			else
			{
				return false;
			}

			string message = "Achievement Reached";

			float fontScale = scale * 0.75f;

			float oneWidth = popupFont.MeasureString("A").X;
		
			int lineHeight = (int)(menuBase.LineSpacing * fontScale);
			float trophyHeight = trophyRect.Height * scale;

			// Keeps the two text lines within the trophy's height. For example, with scale 1, a
			// trophy 64 high and 40-pixel lines, fontScale is multiplied by 64/80 = 0.8 and
			// lineHeight becomes 32.
			if (lineHeight * 2 > (trophyHeight * scale))
			{
				fontScale *= (trophyHeight / (lineHeight * 2));
				lineHeight = (int)(trophyHeight / 2.0f);
			}

			int messageWidth = (int)(Math.Round(popupFont.MeasureString(message).X * fontScale));
			
			Vector2 origin = new Vector2(GameSettings.TitleSafeArea.X, GameSettings.TitleSafeArea.Y + GameSettings.TitleSafeArea.Height - lineHeight * 4);

			Rectangle trophyBounds = new Rectangle((int)origin.X, (int)origin.Y, (int)(scale * trophyRect.Width), (int)(scale * trophyRect.Height));

			spriteBatch.Draw(trophy, trophyBounds, trophyRect, Color.White);

			origin.X += trophy.Width;

			spriteBatch.DrawString(popupFont, message, origin, Color.White, 0.0f, Vector2.Zero, fontScale, SpriteEffects.None, 1);

			origin.Y += lineHeight;

			// Looks up the name of the achievement that SetAchievement last completed.
			message = Achievements.AchievementList[achievment].Name;

			spriteBatch.DrawString(popupFont, message, origin, Color.White, 0.0f, Vector2.Zero, fontScale, SpriteEffects.None, 1);

			return true;
		}

		/// <summary>
		/// Draws up to count banner lines, each centred, inside the caller's SpriteBatch. When the
		/// widest line plus padding is wider than the title-safe area, the font shrinks to fit: a
		/// width of 1000 in an 800-pixel area scales fontScale by 0.8. Video mode skips drawing.
		/// </summary>
		public void DrawGameMessage(float fontScale, string[] gameMessage, int count)
		{
			fontScale = fontScale * 0.75f;
			
			if(GameSettings.VideoMode)
				return;

			float oneWidth = popupFont.MeasureString("A").X;
			int lineHeight = (int)Math.Round(popupFont.MeasureString(gameMessage[0]).Y * fontScale * 1.0f);
			int messageWidth = (int)((popupFont.MeasureString(gameMessage[0]).X + (2 * oneWidth)) * fontScale);

			float newWidth = messageWidth;

			for (int i = 1; i < count; i++)
			{
				// Stops measuring at the array's end or at the first null line.
				if (gameMessage.Length <= i || gameMessage[i] == null) break;
				newWidth = Math.Max(newWidth, ((popupFont.MeasureString(gameMessage[i]).X + (2 * oneWidth)) * fontScale));
			}

			if (newWidth > GameSettings.TitleSafeArea.Width)
			{
				fontScale *= (GameSettings.TitleSafeArea.Width / newWidth);
				newWidth = GameSettings.TitleSafeArea.Width;
			}

			// The stack's top sits count + 1 lines above the safe-area bottom: two lines of 30
			// pixels start 90 pixels up.
			Vector2 origin = new Vector2(GameSettings.ScreenRect.Width / 2 - newWidth / 2f, GameSettings.TitleSafeArea.Y + GameSettings.TitleSafeArea.Height - lineHeight * (count + 1));

			messageWidth = (int)Math.Round(popupFont.MeasureString(gameMessage[0]).X * fontScale);
			origin.X = GameSettings.ScreenRect.Width / 2 - messageWidth / 2;

			spriteBatch.DrawString(popupFont, gameMessage[0], origin, Color.White, 0.0f, Vector2.Zero, fontScale, SpriteEffects.None, 1);

			for (int i = 1; i < count; i++)
			{
				if (gameMessage.Length <= i) break;
				if (gameMessage[i] == null)
				{
					break;
				}

				origin.Y += lineHeight;
				
				messageWidth = (int)Math.Round(popupFont.MeasureString(gameMessage[i]).X * fontScale);
				origin.X = GameSettings.ScreenRect.Width / 2 - messageWidth / 2;

				spriteBatch.DrawString(popupFont, gameMessage[i], origin, Color.White, 0.0f, Vector2.Zero, fontScale, SpriteEffects.None, 1);
			}
		}

		/// <summary>
		/// Only sets a flag; Update performs the exit on its next call.
		/// </summary>
		public void Exit()
		{
			ExitFlag = true;
		}

		/// <summary>
		/// Records a pause request for the next UpdateGame step, which pauses the entities and
		/// switches the game state. Sounds are paused and achievements saved right away. pauseFlag
		/// keeps later steps in commit-only mode until FinishPause.
		/// </summary>
		public void PauseGame(int playerIndex, AbductedGame.GameStates gameState)
		{
			SoundManager.Pause(this);
			
			pausePlayerIndex = playerIndex;
			game.SaveAchievements();
			requestPause = true;
			pauseFlag = true;
			newGameState = gameState;
		}

		/// <summary>
		/// Lets UpdateGame resume full simulation on its next step.
		/// </summary>
		public void FinishPause()
		{
			pauseFlag = false;
		}

		/// <summary>
		/// Resumes after a pause: input state, player 0, ambient sounds, the sound manager and
		/// every enemy.
		/// </summary>
		public void ResumeGame()
		{
			Input.Controller.Copy();

			player[0].ResumeGame();
			
			foreach (SoundEntity entity in AmbientSounds)
			{
				entity.ResumeGame();
			}

			SoundManager.Resume(this);

			foreach (CollisionModel entity in Enemies)
			{
				entity.ResumeGame();
			}
		}

		/// <summary>
		/// Creates and loads a player at the given slot, with 1 as the constructor's last argument;
		/// UpdateGame's join path expects slot 1 to be created this way.
		/// </summary>
		public void LoadPlayer(int index, ContentManager content)
		{
			player[index] = new PlayerModel(game, this, graphics, 1);
			player[index].LoadContent(content);
		}

		/// <summary>
		/// Both cameras are advanced on every call, since neither call is skipped. It returns true
		/// only when player 0 and, if enabled, player 1 both report true.
		/// </summary>
		public bool MergeCamera(TimeSpan ElapsedGameTime)
		{
			bool flagP1 = player[0].MergeCamera(ElapsedGameTime);
			bool flagP2 = true;

			if (AbductedGame.playerInfo[1].playerEnabled)
			{
				flagP2 = player[1].MergeCamera(ElapsedGameTime);
			}

			if (flagP1)
				return flagP2;

			return false;
		}

		/// <summary>
		/// Player 1 receives the same weapon only when enabled; SetPlayerCamera follows the same
		/// rule.
		/// </summary>
		public void SetPlayerWeapon(WeaponBase.WeaponType type)
		{
			player[0].SetWeapon(type);

			if (AbductedGame.playerInfo[1].playerEnabled)
			{
				player[1].SetWeapon(type);
			}
		}

		public void SetPlayerCamera(float updownRot, float leftrightRot)
		{
			player[0].SetCamera(updownRot, leftrightRot, level);

			if (AbductedGame.playerInfo[1].playerEnabled)
			{
				player[1].SetCamera(updownRot, leftrightRot, level);
			}
		}

		/// <summary>
		/// Counts progress toward an achievement in single-player only. The count rises until it
		/// reaches the maximum, and only the call that reaches it returns true and shows the banner
		/// for 3 s. With a maximum of 1, the first call returns true and later calls return false.
		/// </summary>
		public bool SetAchievement(Achievements.AchievementType type)
		{
			if (GameSettings.PlayerCount > 0)
				return false;

			int index = (int)type;

			if (GameSettings.Achievements.Count[index] < Achievements.MaxAmount[index])
			{
				GameSettings.Achievements.Count[index]++;

				if (GameSettings.Achievements.Count[index] == Achievements.MaxAmount[index])
				{
					achievementMessageDuration = TimeSpan.FromSeconds(3);
					achievment = index;
					return true;
				}
			}

			return false;
		}

		private void Trail(TimeSpan ElapsedGameTime)
		{
			particleMgr.AddSJPlasma(new Vector3(-128, 70, 1665));

			trailTime -= (float)ElapsedGameTime.TotalSeconds;

			if (trailTime < 0.0f)
			{
				particleMgr.AddSmokeTrail(new Vector3(-128, -70, -1665), new Vector3(30, 10, 0));
				particleMgr.AddSmokeTrail(new Vector3(-128, -70, -1665), new Vector3(-30, 10, 0));
				trailTime = 2.0f;
			}
		}

		private void TestRain()
		{
			if (rainSoundInstance.State != SoundState.Playing)
			{
				QueueSoundEffect(rainSoundInstance, 0.5f);
			}
			else
			{
				QueueSoundVolume(rainSoundInstance, 0.5f);
			}
		}

		/// <summary>
		/// camera1 follows zoom only for id 0. id indexes the two-entry camera arrays, so it must
		/// be 0 or 1.
		/// </summary>
		public void SetZoom(float zoom, int id)
		{
			if (id == 0)
			{
				camera1.SetZoom(zoom);
			}

			camera2[id].SetZoom(zoom);
			camera3[id].SetZoom(zoom);
		}

		/// <summary>
		/// Advances the world one step and publishes its results for drawing. Pause, the upgrade
		/// screen and checkpoint restore can end the step early. Otherwise it runs triggers,
		/// enemies with the zombie thread handoff, entities, players and cameras, projectiles and
		/// visibility. It ends by committing the draw list, sounds and DrawInfo.
		/// </summary>
		public void UpdateGame(TimeSpan ElapsedGameTime, Camera[] camera)
		{			
			// Handles a pause request once: it pauses player 0, enemies and ambient sounds, marks
			// each enabled player paused, and switches to the requested state. Died and Loosing
			// pass false to SetGameState; every other state passes true.
			if (requestPause)
			{
				player[0].PauseGame();

				foreach (CollisionModel entity in Enemies)
				{
					entity.PauseGame();
				}

				foreach (SoundEntity entity in AmbientSounds)
				{
					entity.PauseGame();
				}

				for (int i = 0; i < 4; i++)
				{
					if (player[i] != null && AbductedGame.playerInfo[i].playerEnabled)
					{
						player[i].Paused();
					}
				}

				if (newGameState == AbductedGame.GameStates.Died || newGameState == AbductedGame.GameStates.Loosing)
					game.SetGameState(newGameState, pausePlayerIndex, false);
				else
					game.SetGameState(newGameState, pausePlayerIndex, true);

				requestPause = false;

				#region Level Draw mesh list
				// Even when the step stops here, the draw list, sound queue and DrawInfo are still
				// committed, so drawing keeps a consistent frame and the queued sound operations
				// reach PlaySoundEffects.
				level.CommitDrawList();
				#endregion

				CommitSoundEffects();

				DrawInfo.CommitDrawInfo(levelUpdate != null);

				return;
			}
			else if (pauseFlag)
			{
				#region Level Draw mesh list
				// While pauseFlag is set, each step only commits state and returns.
				level.CommitDrawList();
				#endregion

				CommitSoundEffects();
				DrawInfo.CommitDrawInfo(levelUpdate != null);
				return;
			}

			// Input is copied only on steps that actually simulate.
			Input.Controller.Copy();

			// Input locks last one step and are set again below for the player in the upgrade
			// screen.
			for (int i = 0; i < disableInput.Length; i++) disableInput[i] = false;

			// In single-player the upgrade screen stops the world: sounds are committed, the
			// zombie thread is told to pause and the step ends. In split screen only that player's
			// input is locked, and the world keeps running.
			if (upgradeScreen != null)
			{
				upgradeScreen.Update(this, ElapsedGameTime, game.menuBase, GameSettings.Level, player[game.upgradePlayerIndex], game.upgradePlayerIndex);

				// still in upgrade menu?
				if (GameSettings.PlayerCount < 1)
				{
					CommitSoundEffects();
					if (zombieThread != null) zombieThread.pauseThread = true;
					return;
				}
				else
				{
					disableInput[game.upgradePlayerIndex] = true;
				}
			}

			// SetCheckPoint clears RequestSave, so one request saves once, and only while the
			// state is Run.
			if (RequestSave && game.GameState == AbductedGame.GameStates.Run)
			{
				SetCheckPoint();
				GameMessage("Checkpoint", TimeSpan.FromSeconds(3));
			}
			
			// The restore waits for the zombie thread: each step sets pauseThread and returns
			// until isPaused reads true, then restores and releases it. This path needs
			// zombieThread to exist.
			if (RequestRestore)
			{
				zombieThread.pauseThread = true;

				if (!zombieThread.isPaused)
				{
					return;
				}
				
				RestoreCheckPoint();
				zombieThread.pauseThread = false;
			}

			// Any pause left by the upgrade screen is lifted on normal steps.
			if (zombieThread != null) zombieThread.pauseThread = false;

			game.counter.UpdateGame();

			#region Level Draw mesh list
			// Mesh and instanced-model draw lists are rebuilt from scratch on each step.
			level.ClearMeshList();
			#endregion

			#region Instanced Models Draw list
			staticModelManager.ResetDrawList();
			#endregion

			float timeElapsed = (float)ElapsedGameTime.TotalSeconds;

			// Reset each step; it stays false unless something during this step sets it.
			drawRain = false;
			
			// touch triggers
			foreach (GameTrigger entity in TouchTriggers)
			{
				// Touch triggers fire for every enabled player overlapping them, once per player
				// per step.
				for (int i = 0; i < 4; i++)
				{
					if (player[i] != null && AbductedGame.playerInfo[i].playerEnabled)
					{
						if (entity.box.Intersects(player[i].PlayerBoundingBox))
						{
							entity.DoAction(player[i], timeElapsed);
						}
					}
				}
			}

			// triggers
			foreach (GameTrigger entity in Triggers)
			{
				// Active triggers are tested against the point-view camera while it is enabled (a
				// box ±1 unit, 2 units across, around its position). Otherwise they are tested
				// against player 0, player 1 in multiplayer, and the NPCs when NPCFlag is set.
				// Update runs for every trigger, active or not.
				if (entity.Active)
				{
					entity.InitCount();

					if (pointViewControl != null && pointViewControl.Enabled)
					{
						entity.UpdateTriggers(new BoundingBox(pointViewControl.Position - Vector3.One, pointViewControl.Position + Vector3.One), player[0], CollisionModel.ModelType.Player);
					}
					else
					{
						entity.UpdateTriggers(player[0].PlayerBoundingBox, player[0], CollisionModel.ModelType.Player);

						if (GameSettings.PlayerCount > 0 && AbductedGame.playerInfo[1].playerEnabled)
						{
							entity.UpdateTriggers(player[1].PlayerBoundingBox, player[1], CollisionModel.ModelType.Player);
						}

						if (entity.NPCFlag)
						{
							enemyManager.UpdateTrigger(entity);
						}
					}
				}

				entity.Update(timeElapsed, player[0], true, this);
			}

			// The zombie worker is started on the first simulated step.
			if (zombieThread == null)
			{
				zombieThread = new ZombieThread(GameMgr.MaxZombies, this, game);
				zombieThread.Start();
			}
			
			// The enemy updates sit between these two buffer calls.
			zombieInfo.SaveZombieInfo(true);

            if (enemyArenaManager != null)
            {
                if (enemyArenaManager.Enabled == true)
                {
                    enemyArenaManager.Update(ElapsedGameTime, player);
                }
            }
			enemyManager.Update(level, ElapsedGameTime);
			
			zombieInfo2.CommitZombieInfo(true);

			#region check player(s) alive
			// Publishes each of the four slots to the zombie thread. Missing, dead or disabled
			// players are sent with zero vectors and false.
			for (int i = 0; i < 4; i++)
			{
				if (player[i] != null && player[i].IsAlive && AbductedGame.playerInfo[i].playerEnabled)
					zombieThread.SetPlayerInfo(i, player[i].Position, player[i].Velocity, true);
				else
					zombieThread.SetPlayerInfo(i, Vector3.Zero, Vector3.Zero, false);
			}
			#endregion

			zombieThread.CurrentZombies = MaxZombies;

			foreach (PathNode entity in pathNodes.Values)
			{
				entity.GetTargetNode(this);
			}

			foreach (BaseProp entity in Props)
			{
				entity.Update(ElapsedGameTime);
			}

			// Spawners whose Update returns true are removed during the loop.
			for (int i = 0; i < ActiveSpawners.Count; i++)
			{
				EnemySpawner spawner = ActiveSpawners[i];
				bool remove = spawner.Update(ElapsedGameTime);

				// Stepping i back keeps the spawner that shifted into this index from being
				// skipped.
				if (remove)
				{
					ActiveSpawners.Remove(spawner);
					i--;
				}
			}

			foreach (GamePickup pickup in Pickups)
			{
				if (!pickup.Disabled)
				{
					pickup.Update(ElapsedGameTime);
				}
			}

			// Every Timers entry is cast to BaseTimer, and only enabled timers are updated.
			foreach (BaseEntity entity in Timers)
			{
				BaseTimer timer = (BaseTimer)entity;

				if (timer.Enabled)
					timer.Update(ElapsedGameTime);
			}

			if (currentSequence != null && currentSequence.Enabled)
			{
				currentSequence.Update(ElapsedGameTime);
			}

			foreach (BaseDoor entity in Doors)
			{
				entity.Update(ElapsedGameTime);
			}

			foreach (GameSwitch entity in Switches)
			{
				entity.Update(ElapsedGameTime);
			}

			float screenRatio = (float)(GameSettings.ScreenRect.Width) / (float)(GameSettings.ScreenRect.Height);

			if (GameSettings.PlayerCount > 0)
			{
				if (GameSettings.ScreenSelect == 0)
					screenRatio *= 2;
				else
					screenRatio /= 2;
			}

			// Player 0 is frozen while it is the one using the upgrade screen.
			if (upgradeScreen == null || game.upgradePlayerIndex != 0)
			{
				player[0].Update(level, 0, camera[0], ElapsedGameTime);
			}
			
			Vector3 hit2;

			// Camera priority for player 0: point-view control (toward its target, or by its
			// angles), then an orbit camera in third person or after death, then first person at
			// the player's position.
			if (pointViewControl != null && pointViewControl.Enabled)
			{
				if (pointViewControl.Target != null)
				{
					UpdateViewMatrix(camera[0], skyCamera, pointViewControl.Position, pointViewControl.Target.Position, SkyCameraOrigin);
				}
				else
				{
					UpdateViewMatrix(camera[0], skyCamera, pointViewControl.Position, pointViewControl.upDownRot, pointViewControl.leftRightRot, SkyCameraOrigin);
				}
			}
			else
			{
				if (GameSettings.thirdPerson[0] || player[0].Health < 0)
				{
					// The orbit pulls back 100 units per second up to viewScale 100. The offset
					// (0, 0.5, 1) × viewScale is rotated by the player's yaw and added to the
					// head, so at full pull-back it is 50 up and 100 behind before rotation.
					viewScale += timeElapsed * 100;
					if (viewScale > 100) viewScale = 100;

					Vector3 camPos = new Vector3(0, 0.5f, 1);

					Vector3 camPosQ = Vector3.Transform(camPos * viewScale, Quaternion.CreateFromAxisAngle(Vector3.Up, player[0].leftrightRot));
					Vector3 tmpCamera = camPosQ + player[0].HeadPosition;

					// If the level blocks the line from the player to the camera, the camera moves
					// in to the blocking point; the pitch is fixed at -0.4 radians.
					if (!CheckLOS(player[0].Position, tmpCamera, out hit2))
					{
						tmpCamera = hit2;
					}

					UpdateViewMatrix(camera[0], skyCamera, tmpCamera, -0.4f, player[0].leftrightRot, SkyCameraOrigin);
				}
				else
				{
					UpdateViewMatrix(camera[0], skyCamera, player[0].Position, player[0].updownRot, player[0].leftrightRot, SkyCameraOrigin);
					// Resetting to 0 makes the next orbit pull back from the head again.
					viewScale = 0.0f;
				}
			}
			
			DrawInfo.UpdateCamera(camera[0], 0);

			// Player 1 uses the orbit camera only after death and first person otherwise; it has
			// no third-person option here.
			if (player[1] != null && AbductedGame.playerInfo[1].playerEnabled)
			{
				if (upgradeScreen == null || game.upgradePlayerIndex != 1)
				{
					player[1].Update(level, 1, camera[1], ElapsedGameTime);
				}

				if (player[1].Health < 0)
				{
					viewScale2 += timeElapsed * 100;
					if (viewScale2 > 100) viewScale2 = 100;

					Vector3 camPos = new Vector3(0, 0.5f, 1);

					Vector3 camPosQ = Vector3.Transform(camPos * viewScale2, Quaternion.CreateFromAxisAngle(Vector3.Up, player[1].leftrightRot));
					Vector3 tmpCamera = camPosQ + player[1].HeadPosition;


					if (!CheckLOS(player[1].Position, tmpCamera, out hit2))
					{
						tmpCamera = hit2;
					}

					UpdateViewMatrix(camera[1], skyCamera, tmpCamera, -0.4f, player[1].leftrightRot, SkyCameraOrigin);
				}
				else
				{
					UpdateViewMatrix(camera[1], skyCamera, player[1].Position, player[1].updownRot, player[1].leftrightRot, SkyCameraOrigin);
					viewScale2 = 0.0f;
				}

				DrawInfo.UpdateCamera(camera[1], 1);
			}
			else if (GameSettings.PlayerCount > 0)
			{
				// In multiplayer an empty slot 1 can be joined with Start. Values above 3 mean a
				// joystick with index start - 4, values 0 to 3 a gamepad, and -1 nobody. For
				// example 5 joins joystick PlayerIndex.Two and 2 joins gamepad PlayerIndex.Three.
				// This needs player[1] to have been created with LoadPlayer.
				int start = Input.Controller.CheckStart();
					
				if (start > 3)
				{
					AbductedGame.playerInfo[1].playerIndex = (PlayerIndex)(start - 4);
					AbductedGame.playerInfo[1].playerController = AbductedGame.PlayerController.JoyStick;
					AbductedGame.playerInfo[1].playerEnabled = true;
					player[1].Init(level, 1);
					player[1].SetModel(maleModel2);
					player[1].SetCheckPoint();
				}
				else if (start != -1)
				{
					AbductedGame.playerInfo[1].playerIndex = (PlayerIndex)start;
					AbductedGame.playerInfo[1].playerController = AbductedGame.PlayerController.GamePad;
					AbductedGame.playerInfo[1].playerEnabled = true;
					player[1].Init(level, 1);
					player[1].SetModel(maleModel2);
					player[1].SetCheckPoint();
				}
			}

			// Projectiles and grenades advance after the players, so they use this step's player
			// positions.
			WeaponProjectile.UpdateProjectiles(this, (float)ElapsedGameTime.TotalSeconds);

			grenades.Update((float)ElapsedGameTime.TotalSeconds, this);

			// Visibility is built for each active camera; the second view is added only in
			// multiplayer with player 1 enabled.
			level.DrawVis(0, camera[0].CameraPosition, camera[0], ElapsedGameTime);

			if (GameSettings.PlayerCount > 0 && AbductedGame.playerInfo[1].playerEnabled)
			{
				level.DrawVis(1, camera[1].CameraPosition, camera[1], ElapsedGameTime);
			}

			// These commits publish the step's results; setting updateInitialized lets Draw
			// render.
			level.CommitDrawList();

			CommitSoundEffects();

			DrawInfo.CommitDrawInfo(levelUpdate != null);

			updateInitialized = true;
		}

        /// <summary>
        /// Does nothing until Update has created the level update worker.
        /// </summary>
        public void Kick() { if (levelUpdate != null) levelUpdate.Kick(); }

        /// <summary>
        /// Stops worker threads: the level's own threads, then each worker, polling every 10 ms
        /// until it reports Done. This blocks the caller. The fields are set to null so that Update
        /// and UpdateGame create new workers later.
        /// </summary>
        public void CloseThreads()
        {
            if (level != null)
            {
                level.CloseThreads();
			}

			if (levelUpdate != null)
			{
				levelUpdate.Finish();
				while (!levelUpdate.Done) System.Threading.Thread.Sleep(10);
				levelUpdate = null;
			}

			if(zombieThread != null)
			{
				zombieThread.Finish();
				while(!zombieThread.Done) System.Threading.Thread.Sleep(10);
				zombieThread = null;
			}
		}

		/// <summary>
		/// Initialises each enabled player against the current level and gives slot 1 the second
		/// model; InitScene does the same through InitScene.
		/// </summary>
		public void Init()
		{
			for (int i = 0; i < 4; i++)
			{
				if (player[i] != null && AbductedGame.playerInfo[i].playerEnabled)
				{
					player[i].Init(level, i);
				
					if (i == 1)
					{
						player[i].SetModel(maleModel2);
					}
					else
					{
						player[i].SetModel(maleModel);
					}
				}
			}
		}

		public void InitScene()
		{
			for (int i = 0; i < 4; i++)
			{
				if (player[i] != null && AbductedGame.playerInfo[i].playerEnabled)
				{
					player[i].InitScene(level, i);

					if (i == 1)
					{
						player[i].SetModel(maleModel2);
					}
					else
					{
						player[i].SetModel(maleModel);
					}
				}
			}
		}

		/// <summary>
		/// Frame update. It waits until a level is loaded, exits when requested, polls input,
		/// starts the level update worker once, scrolls the rain, updates particles and runs the
		/// committed sound operations.
		/// </summary>
		public void Update(GameTime gameTime)
		{
			if (!gameLoaded)
				return;

			if(ExitFlag)
			{
				CloseThreads();
				game.Exit();
				return;
			}

			UpdateInput();

			if (levelUpdate == null && level != null)
			{
				levelUpdate = new LevelUpdateThread(level, this, game);
				levelUpdate.Start();
			}

			TimeSpan ElapsedGameTime = gameTime.ElapsedGameTime;

			#region rain
			float ac = (float)ElapsedGameTime.TotalSeconds;
			// Rain scrolls three screen heights per second and wraps. At 720 pixels high and 1/60
			// s per frame it moves 36 pixels per frame.
			rainOffset += ac * GameSettings.ScreenRect.Height * 3.0f;

			if (rainOffset > GameSettings.ScreenRect.Height)
			{
				rainOffset -= GameSettings.ScreenRect.Height;
			}
			#endregion

			rotation += (float)gameTime.ElapsedGameTime.TotalSeconds / 2;

			Vector3 lightDir = new Vector3(-64, 64, 196);

			particleMgr.Update(gameTime.ElapsedGameTime);

			// Stops from earlier frames are checked before this frame's queued operations run.
			CheckSoundEffects();
			PlaySoundEffects();

			gameInitialized = true;
		}

		/// <summary>
		/// Pairs with StopTime; each pair adds one measured interval to the next slot.
		/// </summary>
		public static void StartTime()
		{
			stopWatch.Reset();
			stopWatch.Start();
		}

		public static void StopTime()
		{
			stopWatch.Stop();
			// Each call writes a new slot, so more than 100 calls without resetting stopWatchIndex
			// would run past the array.
			StopWatchTimes[stopWatchIndex++] += (float)stopWatch.Elapsed.TotalSeconds;
		}

		/// <summary>
		/// Builds a two-player layout: type 0 splits side by side and any other type splits top and
		/// bottom. The viewports are rebuilt, every camera and effect gets the layout, ViewRect is
		/// halved, and the per-player targets are replaced with half-screen ones. On 1280×720, type
		/// 0 gives two 640×720 targets and type 1 gives two 1280×360 targets.
		/// </summary>
		public void SetSplitScreen(int type)
		{
			fullViewport = graphics.Viewport;
			leftViewport = new Viewport(0, 0, GameSettings.ScreenRect.Width / 2, GameSettings.ScreenRect.Height);
			rightViewport = new Viewport(GameSettings.ScreenRect.Width / 2, 0, GameSettings.ScreenRect.Width / 2, GameSettings.ScreenRect.Height);
			topViewport = new Viewport(0, 0, GameSettings.ScreenRect.Width, GameSettings.ScreenRect.Height / 2);
			bottomViewport = new Viewport(0, GameSettings.ScreenRect.Height / 2, GameSettings.ScreenRect.Width, GameSettings.ScreenRect.Height / 2);

			camera1.SetSplitScreen(type);
			camera2[0].SetSplitScreen(type);
			camera2[1].SetSplitScreen(type);
			camera3[0].SetSplitScreen(type);
			camera3[1].SetSplitScreen(type);
			renderer.SetSplitScreen(type);
			blur.SetSplitScreen(type);
			bloom.SetSplitScreen(type);

			// The old targets are disposed before new ones are made, so layout changes do not keep
			// stale targets.
			if (sceneRender0 != null) sceneRender0.Dispose();
			if (sceneRender1 != null) sceneRender1.Dispose();

			if (type == 0)
			{
				GameSettings.ViewRect = GameSettings.ScreenRect;
				GameSettings.ViewRect.Width /= 2;

				sceneRender0 = new RenderTarget2D(graphics, GameSettings.ScreenRect.Width / 2, GameSettings.ScreenRect.Height, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
				sceneRender1 = new RenderTarget2D(graphics, GameSettings.ScreenRect.Width / 2, GameSettings.ScreenRect.Height, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
			}
			else
			{
				GameSettings.ViewRect = GameSettings.ScreenRect;
				GameSettings.ViewRect.Height /= 2;

				sceneRender0 = new RenderTarget2D(graphics, GameSettings.ScreenRect.Width, GameSettings.ScreenRect.Height / 2, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
				sceneRender1 = new RenderTarget2D(graphics, GameSettings.ScreenRect.Width, GameSettings.ScreenRect.Height / 2, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
			}
		}

		/// <summary>
		/// Returns to a single full-screen view. It does nothing until LoadContent has created the
		/// cameras. The targets are disposed and set to null, so Draw's split path sees no targets.
		/// </summary>
		public void ClearSplitScreen()
		{
			if (camera1 != null)
			{
				GameSettings.ViewRect = GameSettings.ScreenRect;

				fullViewport = graphics.Viewport;
				leftViewport = new Viewport(0, 0, GameSettings.ScreenRect.Width / 2, GameSettings.ScreenRect.Height);
				rightViewport = new Viewport(GameSettings.ScreenRect.Width / 2, 0, GameSettings.ScreenRect.Width / 2, GameSettings.ScreenRect.Height);
				topViewport = new Viewport(0, 0, GameSettings.ScreenRect.Width, GameSettings.ScreenRect.Height / 2);
				bottomViewport = new Viewport(0, GameSettings.ScreenRect.Height / 2, GameSettings.ScreenRect.Width, GameSettings.ScreenRect.Height / 2);

				camera1.ClearSplitScreen();
				camera2[0].ClearSplitScreen();
				camera2[1].ClearSplitScreen();
				camera3[0].ClearSplitScreen();
				camera3[1].ClearSplitScreen();
				renderer.ClearSplitScreen();
				blur.ClearSplitScreen();
				bloom.ClearSplitScreen();

				if (sceneRender0 != null) sceneRender0.Dispose();
				if (sceneRender1 != null) sceneRender1.Dispose();
				sceneRender0 = sceneRender1 = null;
			}
		}

		/// <summary>
		/// Multiplayer gets the split layout chosen in settings; single-player clears it.
		/// </summary>
		public void SetResolution()
		{
			if (GameSettings.PlayerCount > 0)
			{
				SetSplitScreen(GameSettings.ScreenSelect);
			}
			else
			{
				ClearSplitScreen();
			}
		}

		/// <summary>
		/// Fills an unjoined player's view with black and a centred yellow prompt.
		/// </summary>
		public void DrawStart(GameTime gameTime, RenderTarget2D frame, bool splitScreen, int playerID)
		{
			graphics.SetRenderTarget(frame);
			graphics.Clear(Color.Black);

			spriteBatch.Begin();

			string Message = "Press Start to begin";
			Vector2 pos = new Vector2((graphics.Viewport.Width - hudFont.MeasureString(Message).X) / 2, (graphics.Viewport.Height - hudFont.LineSpacing) / 2);

			spriteBatch.DrawString(hudFont, Message, pos, Color.Yellow);
			
			spriteBatch.End();
		}

		/// <summary>
		/// Renders one player's view. Deferred passes draw the skybox, level, players, enemies and
		/// projectiles, the G-buffer is resolved and lights are added, and the result is composed
		/// into a target picked by drawBlur. Transparent level parts, drops, particles, overlays
		/// and stencil shadows follow, then rain, blur or bloom, and the fade. Each DrawMask value
		/// hides one stage.
		/// </summary>
		public void DrawRendered(GameTime gameTime, RenderTarget2D frame, bool splitScreen, float fontScale, int playerID, Camera camera)
		{
			// Profiling slots restart with each view.
			stopWatchIndex = 0;
			StartTime();

			graphics.BlendState = BlendState.Opaque;
			graphics.DepthStencilState = DepthStencilState.DepthRead;
			graphics.RasterizerState = RasterizerState.CullCounterClockwise;// counterclock is right for some reason...

			#region Deferred renderer
			renderer.BeginDraw(splitScreen);
			StopTime();

			StartTime();

			// DrawMask values and the stage each hides: 0 skybox, 1 level, 6 own player, 7
			// enemies, 8 projectiles, 9 lights, 10 transparent level, 11 drops, 12 overlays, 13
			// enemy transparent, 14 shadows, 15 level rain.
			if (DrawMask != 0)
				level.DrawSkybox(camera);

			//must draw level first
			if (DrawMask != 1)
				level.Draw(playerID, gameTime, camera, skyCamera, SkyCameraWorld);
			
			StopTime();

			StartTime();

			graphics.RasterizerState = RasterizerState.CullCounterClockwise;

			StopTime();

			// The viewing player is drawn as a full model in third person and with Draw otherwise.
			if (DrawMask != 6)
			{
				if (GameSettings.thirdPerson[playerID])
				{
					player[playerID].DrawModel(camera, gameTime);
				}
				else
				{
					player[playerID].Draw(camera, gameTime);
				}
			}

			// Other enabled players are drawn only when their bounding box is inside this camera's
			// frustum.
			for (int i = 0; i < player.Length; i++)
			{
				if (playerID != i && player[i] != null && AbductedGame.playerInfo[i].playerEnabled && camera.Frustum.Intersects(player[i].GetBoundingBox()))
				{
					player[i].DrawModel(camera, gameTime);
				}
			}

			if(DrawMask != 7)
				enemyManager.Draw(camera, gameTime);

			StartTime();

			if (DrawMask != 8)
			{
				grenades.Draw(gameTime, camera);
				WeaponProjectile.DrawProjectiles(this, camera);
			}

			// The G-buffer is resolved before the lights, which read it.
			renderer.ResolveGBuffer(splitScreen);

			StopTime();

			StartTime();
			if (DrawMask != 9)
				level.DrawLights(playerID, renderer, splitScreen, gameTime, camera);

			// Bloom settings are refreshed on every view, so a settings change takes effect on the
			// next frame.
			bloom.Settings = BloomSettings.PresetSettings[GameSettings.bloomSettings];
			bloom.Visible = GameSettings.bloomSettings != 0;

			StopTime();

			StartTime();
			
			// Where the lit scene goes. With drawBlur 1 it goes into bloom's input when bloom is
			// on and straight into frame otherwise. With 0 it goes into blur's input. With 2 it
			// goes into blur's input, with bloom's target or frame as the second argument.
			int count = drawBlur;

			switch (count)
			{
				case -1:
				{
					renderer.Draw(splitScreen, frame, blur.MaskRenderTarget);
					break;
				}
				case 0:
				{
					renderer.Draw(splitScreen, blur.SceneRenderTarget, blur.MaskRenderTarget);
					break;
				}
				case 1:
				{
					if (bloom.Visible)
					{
						renderer.Draw(splitScreen, bloom.SceneRenderTarget, blur.SceneRenderTarget);
					}
					else
					{
						renderer.Draw(splitScreen, frame, blur.SceneRenderTarget);
					}

					break;
				}
				case 2:
				{
					if (bloom.Visible)
					{
						renderer.Draw(splitScreen, blur.SceneRenderTarget, bloom.SceneRenderTarget);
					}
					else
					{
						renderer.Draw(splitScreen, blur.SceneRenderTarget, frame);
					}

					break;
				}
			}

			StopTime();
			StartTime();

			if (DrawMask != 10)
				level.DrawTransparent(playerID, gameTime, camera, skyCamera, SkyCameraWorld);
			
			StopTime();

			StartTime();
			graphics.BlendState = BlendState.Additive;
			graphics.DepthStencilState = DepthStencilState.DepthRead;
			graphics.RasterizerState = RasterizerState.CullCounterClockwise;

			// Pooled drops are drawn additively, and only when enabled and inside the frustum.
			if (DrawMask != 11)
			{
				foreach (GamePickup entity in Drops)
				{
					if (entity.Disabled == false && camera.Frustum.Intersects(entity.GetBoundingBox))
					{
						entity.Draw(gameTime, graphics, camera);
					}
				}
			}

			StopTime();

			StartTime();

			if (DrawMask != 13)
			{
				enemyManager.DrawTransparent(spriteBatch, playerID, camera, gameTime, fontScale);
			}

			graphics.BlendState = BlendState.Additive;
			graphics.DepthStencilState = DepthStencilState.DepthRead;
			graphics.RasterizerState = RasterizerState.CullNone;

			// Particles draw additively with culling off, so both faces of each sprite show.
			particleMgr.Draw(gameTime, camera);

			if (DrawMask != 12)
			{
				for (int i = 0; i < player.Length; i++)
				{
					if (player[i] != null && AbductedGame.playerInfo[i].playerEnabled)
					{
						player[i].DrawOverlays(camera, gameTime, this, i == playerID);
					}
				}
			}

			graphics.BlendState = BlendState.AlphaBlend;

			if (currentSequence != null && currentSequence.Enabled)
			{
				currentSequence.DrawTransparent(camera, gameTime, fontScale);
			}

			StopTime();

			StartTime();

			graphics.BlendState = BlendState.AlphaBlend;
			graphics.DepthStencilState = DepthStencilState.DepthRead;
			graphics.RasterizerState = RasterizerState.CullNone;

			foreach (BaseProp entity in Props)
			{
				entity.DrawOverlays(gameTime, graphics, camera);
			}

			// The stencil is cleared to 0 right before the shadow state is applied, so each pixel
			// can take one shadow.
			graphics.Clear(ClearOptions.Stencil, Color.Black, 0, 0);
			graphics.DepthStencilState = stencilState;
			graphics.BlendState = BlendState.AlphaBlend;
			graphics.RasterizerState = RasterizerState.CullCounterClockwise;

			if (DrawMask != 14)
			{
				enemyManager.DrawShadows(camera, gameTime);
			}

			// Upgrade stations add their own shadow inside the same stencil pass.
			foreach (BaseProp prop in Props)
			{
				if (prop.GetModelType() == BaseModel.ModelType.UpgradeStation)
				{
					((UpgradeStation)prop).DrawShadow(graphics, camera);
				}
			}

			spriteBatch.Begin();

			// Fades the full-screen rain in at 10 per second up to 1; otherwise rainScale goes to
			// 0.
			if (drawRain)
			{
				rainScale += (float)gameTime.ElapsedGameTime.TotalSeconds * 10;

				if(rainScale > 1.0f)
				{
					rainScale = 1.0f;
				}
			}
			else
			{
				rainScale -= (float)gameTime.ElapsedGameTime.TotalSeconds * 10;

				if(rainScale < 1.0f)
				{
					rainScale = 0.0f;
				}
			}

			// Two copies stacked one screen apart tile the scroll: with rainOffset 200 on a
			// 720-pixel screen they sit at y -520 and y 200.
			if(rainScale > 0.0f)
			{
				spriteBatch.Draw(rainTexture, new Rectangle(0, (int)rainOffset - GameSettings.ScreenRect.Height, GameSettings.ScreenRect.Width, GameSettings.ScreenRect.Height), Color.White * rainScale);
				spriteBatch.Draw(rainTexture, new Rectangle(0, (int)rainOffset, GameSettings.ScreenRect.Width, GameSettings.ScreenRect.Height), Color.White * rainScale);
			}

			spriteBatch.End();

			if (DrawMask != 15)
			{
				// The level's own rain is drawn only while the full-screen rain overlay is fully
				// off.
				if (rainScale == 0.0f)
				{
					level.DrawRain(playerID, camera, spriteBatch, rainTexture, (int)rainOffset);
				}
			}
		
			StopTime();

			// Post chain by drawBlur: 0 runs blur (into bloom's input when bloom is on) and then
			// bloom into frame; 1 and 2 run only bloom into frame, when it is visible.
			StartTime();
			//BLUR and BLOOM
			switch (drawBlur)
			{
				case 0:
					if(bloom.Visible)
					{
						blur.Draw(gameTime, bloom.SceneRenderTarget, splitScreen, GameSettings.ScreenSelect);
						bloom.Draw(gameTime, frame);
					}
					else
					{
						blur.Draw(gameTime, frame, splitScreen, GameSettings.ScreenSelect);
					}
					break;
				case 1:
					if (bloom.Visible)
					{
						bloom.Draw(gameTime, frame);
					}

					break;
				case 2:
					if (bloom.Visible)
					{
						bloom.Draw(gameTime, frame);
					}

					break;
			}
			#endregion

			StopTime();

			// A positive fade value from the viewing player darkens the finished view.
			if (player[playerID].Fade > 0)
			{
				game.DrawFade(player[playerID].Fade);
			}
		}

		/// <summary>
		/// Draws full-screen HUD elements inside one SpriteBatch: the arena HUD, queued GameText
		/// messages, the upgrade screen, banner messages and the achievement banner. For that
		/// reason DrawGameMessages is called with setup false.
		/// </summary>
		public void DrawOverlays(GameTime gameTime, bool horizontalSplit, float scale)
		{
			spriteBatch.Begin();

			if (enemyArenaManager != null)
			{
				enemyArenaManager.Draw(graphics, spriteBatch, horizontalSplit, gameTime, scale);
			}

			for (int i = 0; i < Messages.Count; i++)
			{
				// Every GameText present zeroes the banner timer, so queued messages hide any
				// banner message.
				gameMessageDuration = TimeSpan.Zero;
				// Index i is checked again when Draw returns true.
				if (Messages[i].Draw((float)gameTime.ElapsedGameTime.TotalSeconds, scale))
				{
					i--;
				}
			}

			if (upgradeScreen != null)
			{
				upgradeScreen.Draw(gameTime, graphics, spriteBatch, game.menuBase, 1, 1, GameSettings.Level, this, player[game.upgradePlayerIndex], game.upgradePlayerIndex);
			}

			DrawGameMessages(gameTime, scale, false);
            
			DrawAchievementMessage(game.menuBase, spriteBatch, gameTime, scale);
			
			spriteBatch.End();
		}

		/// <summary>
		/// Counts down the banner by frame time and draws it. With setup true it wraps the drawing
		/// in its own Begin/End for callers outside a batch.
		/// </summary>
		public void DrawGameMessages(GameTime gameTime, float scale, bool setup)
		{
			if (gameMessageDuration > TimeSpan.Zero)
			{
				if (setup)
				{
					spriteBatch.Begin();
				}

				gameMessageDuration -= gameTime.ElapsedGameTime;

				DrawGameMessage(scale, gameMessage, gameMessageCount);

				if (setup)
				{
					spriteBatch.End();
				}
			}
		}

		/// <summary>
		/// Reset at the start of each Draw.
		/// </summary>
		public static int drawPrimitivesCount = 0;
		public static int drawModelsCount = 0;

		/// <summary>
		/// Reduced render path: player 0 and prop overlays through camera2[0], then the arena HUD
		/// and the rain overlay, which fades at 5 per second.
		/// </summary>
		public void DrawBasic(GameTime gameTime)
		{
			stopWatchIndex = 0;
			StartTime();

			graphics.BlendState = BlendState.Opaque;
			graphics.DepthStencilState = DepthStencilState.Default;
			graphics.RasterizerState = RasterizerState.CullCounterClockwise;
			StopTime();

			StartTime(); 

			StopTime();

			player[0].Draw(camera2[0], gameTime);

			foreach (BaseProp entity in Props)
			{
				entity.DrawOverlays(gameTime, graphics, camera2[0]);
			}

			spriteBatch.Begin();

			if (enemyArenaManager != null)
			{
				enemyArenaManager.Draw(graphics, spriteBatch, false, gameTime, 1);
			}

			if (drawRain)
			{
				rainScale += (float)gameTime.ElapsedGameTime.TotalSeconds * 5;

				if(rainScale > 1.0f)
				{
					rainScale = 1.0f;
				}
			}
			else
			{
				rainScale -= (float)gameTime.ElapsedGameTime.TotalSeconds * 5;

				if(rainScale < 1.0f)
				{
					rainScale = 0.0f;
				}
			}

			if(rainScale > 0.0f)
			{
				spriteBatch.Draw(rainTexture, new Rectangle(0, (int)rainOffset - GameSettings.ScreenRect.Height, GameSettings.ScreenRect.Width, GameSettings.ScreenRect.Height), Color.White * rainScale);
				spriteBatch.Draw(rainTexture, new Rectangle(0, (int)rainOffset, GameSettings.ScreenRect.Width, GameSettings.ScreenRect.Height), Color.White * rainScale);
			}

			spriteBatch.End();
		}

		/// <summary>
		/// Draws a frame from the last committed update. Until both Update and UpdateGame have run
		/// it shows black and only wakes the worker. Otherwise it takes the DrawInfo snapshot, sets
		/// the two draw cameras from it, copies the draw list and wakes the worker, then renders
		/// one or two views and the HUDs.
		/// </summary>
		public void Draw(GameTime gameTime, float fontScale)
		{
			drawPrimitivesCount = 0;
			drawModelsCount = 0;

			if (!gameInitialized || !updateInitialized)
			{
				graphics.Clear(Color.Black);
				Kick();
				return;
			}
			
			CommitCount = DrawInfo.CommitCount;
			
			// Counts draws where DrawInfo reports a commit count other than one since the last
			// snapshot.
			if (CommitCount != 1)
			{
				MissCount++;
			}

			DrawInfo.SaveDrawInfo(levelUpdate != null);

			camera2[0].Update(DrawInfo.CameraPosition0, DrawInfo.CameraTarget0);
			camera2[1].Update(DrawInfo.CameraPosition1, DrawInfo.CameraTarget1);

			// Distance camera 0 moved since the previous drawn frame.
			MoveDistance = Vector3.Distance(oldPosition, DrawInfo.CameraPosition0);
			oldPosition = DrawInfo.CameraPosition0;

			level.CopyDrawList();
			
			stopWatchIndex = 0;

			// Kick comes after SaveDrawInfo and CopyDrawList, so the worker is woken only after
			// this frame's data has been taken.
			Kick();

			Texture2D left;
			Texture2D right;

			// Split-screen path, taken when PlayerCount is exactly 1. Each view is rendered into
			// its own target and then both are copied to the back buffer: the second at
			// rightViewport.X for side-by-side, or at bottomViewport.Y for top and bottom.
			if (GameSettings.PlayerCount == 1)
			{
				if (GameSettings.ScreenSelect == 0)
				{
					graphics.Viewport = leftViewport;
				}
				else
				{
					graphics.Viewport = topViewport;
				}

				DrawRendered(gameTime, sceneRender0, true, fontScale, 0, camera2[0]);

				left = sceneRender0;
					
				// An unjoined second player gets the Press Start prompt in its half.
				if (AbductedGame.playerInfo[1].playerEnabled)
				{
					DrawRendered(gameTime, sceneRender1, true, fontScale, 1, camera2[1]);
				}
				else
				{
					DrawStart(gameTime, sceneRender1, true, 1);
				}
				
				right = sceneRender1;

				graphics.SetRenderTarget(null);
				// The targets are null when SetSplitScreen has not created them, and the screen is
				// then just cleared.
				if (left == null || right == null)
				{
					graphics.Clear(Color.Black);
				}
				else
				{
					spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, null, null, null);

					graphics.Viewport = fullViewport;
						
					spriteBatch.Draw(left, Vector2.Zero, Color.White);

					if (GameSettings.ScreenSelect == 0)
					{
						spriteBatch.Draw(right, new Vector2(rightViewport.X, 0), Color.White);
					}
					else
					{
						spriteBatch.Draw(right, new Vector2(0, bottomViewport.Y), Color.White);
					}

					spriteBatch.End();
				}
			}
			else
			{
				DrawRendered(gameTime, null, false, fontScale, 0, camera2[0]);
			}

			bool autoMap = false;

			if (GameSettings.PlayerCount > 0)
			{
				if (GameSettings.ScreenSelect == 0)
				{
					graphics.Viewport = leftViewport;
					player[0].Drawhudv2(gameTime, spriteBatch, leftViewport, fontScale);

					if (player[1] != null && AbductedGame.playerInfo[1].playerEnabled)
					{
						graphics.Viewport = rightViewport;
						// Player 1's HUD is given the first half's viewport; the two halves are
						// the same size, and the device viewport is already set to the second
						// half.
						player[1].Drawhudv2(gameTime, spriteBatch, leftViewport, fontScale);
					}
				}
				else
				{
					graphics.Viewport = topViewport;
					player[0].Drawhudv2(gameTime, spriteBatch, topViewport, fontScale);
					// A top-and-bottom split is passed to DrawOverlays as its horizontal-split
					// flag.
					autoMap = true;

					if (player[1] != null && AbductedGame.playerInfo[1].playerEnabled)
					{
						graphics.Viewport = bottomViewport;
						player[1].Drawhudv2(gameTime, spriteBatch, topViewport, fontScale);
					}
				}
			}
			else
			{
				player[0].Drawhudv2(gameTime, spriteBatch, fullViewport, fontScale);
			}

			// Overlays are drawn across the full screen after the per-player HUDs.
			graphics.Viewport = fullViewport;
			DrawOverlays(gameTime, autoMap, fontScale);
		}
	}
}
