/*
 * Runs the whole game as one state machine on top of the XNA game loop: each Update picks the case
 * for gameState, most of which hand input to a menu screen and take back the next state, while
 * level play goes to the game manager. Requests from outside (ChangeState, SetGameState,
 * PushGameState, sign-in events, the end of trial mode) are held in flags and applied once the
 * current state may be interrupted. State changes are blended through modeTransition, which Draw
 * uses to draw the outgoing and then the incoming state, optionally through black. Start-up and
 * level content load behind a loading screen, gated by flags that LoadGame and LoadLevel set.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Design;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using EasyPak;


namespace Abducted
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    class AbductedGame : Game
    {
		/// <summary>
		/// Default campaign level. The newLevelName field initializer copies it, and CheckGameStart
		/// copies it again whenever a new campaign starts.
		/// </summary>
		public static string levelName = "demonhouse3";

	    public static string demolevelName = "demonhouse_demo";

		/// <summary>
		/// Level loaded when the Difficulty4 choice starts a game.
		/// </summary>
		public static string debugLevelName = "doors2";

        // Default title and message for reporting unexpected exceptions.
        const string errorTitle = "Unexpected Error";
        const string errorMessage = "The game had an unexpected error and had to shut down. We're sorry for the inconvenience.";

        private const float fadeScale = 4f;

        /// <summary>
        /// Every screen and phase of the game. Update and DrawGame each switch on the current
        /// value, and menu screens return the next value from their Update. Members with a numeric
        /// suffix are separate steps of one screen and share a case.
        /// </summary>
        public enum GameStates
        {
			Reset,
			Signin,
			Signin2,
			Signin3,
			OpenSave,
			OpenSave2,
			SkipSave,
			SkipSave2,
			SkipSave3,
			RemoveSave,
			TrialScreen,
			LoadCheckPoint,
	        SaveCheckPoint,
	        ExitCampaign,
	        StartLoading,
	        Loading,
	        LoadDone,
            Starting,
            Start,
            Run,
            RunScene,
            Restart,
            Reload,
			Achievements,
			Leaderboard,
			StartIntro,
	        LoadIntro,
            Intro,
			IntroDone,
	        StartScene,
	        Scene,
            LevelSelect,
            Finishing,
            Finished,
	        Completing,
            Completed,
            ArenaFinished,
			Campaign,
			Credits,
	        Arena,
	        Difficulty1,
			Difficulty1A,
			Difficulty2,
			Difficulty3,
			Difficulty4,
			Options,
			VideoConfirm,
			ControllerOptions,
			ControllerConfig,
            MainMenu,
	        Paused,
			Brightness,
			Controls,
			CanBuy,
			CantBuy,
			CanBuy2,
			CantBuy2,
			Sell,
			Upgrade,
	        Dying,
            Died,
            Loosing,
            Lost,
            ArenaDemo,
            NewLevel,
			ExitGame,
            Exit
        }
        /// <summary>
        /// Hint lines passed to the loading screen draw for the loading states. LoadContent fills
        /// the first two and sets the third to null.
        /// </summary>
        public string[]     LoadMessage = new string[4];

        /// <summary>
        /// The live state. Screens overwrite it every frame they run.
        /// </summary>
        GameStates gameState = GameStates.Starting;
        /// <summary>
        /// Copy of gameState taken at the start of each Update. At the end of the frame it is
        /// compared with gameState to decide whether a transition begins.
        /// </summary>
        GameStates currentGameState = GameStates.Starting;
        /// <summary>
        /// State at the start of the previous Update. Cases compare it with gameState to tell
        /// whether the previous frame began in another state, and if so they reset their screen.
        /// </summary>
        GameStates oldGameState = GameStates.Starting;
		/// <summary>
		/// State being faded out. Draw renders it while modeTransition is negative.
		/// </summary>
		GameStates transGameState = GameStates.Starting;

        /// <summary>
        /// Shared menu helper passed to every screen. It holds the stack that PushState saves
        /// states onto, and the logo and background counters that gate loading and input.
        /// </summary>
        public MenuBase menuBase = new MenuBase();

        StartScreen startScreen = new StartScreen();
        MenuScreen menuScreen = new MenuScreen();
        ControlsScreen controlsScreen = new ControlsScreen();
        DiedScreen diedScreen = new DiedScreen();
        LostScreen lostScreen = new LostScreen();
		VideoConfirmScreen videoConfirmScreen = new VideoConfirmScreen();
		ControllerOptionsScreen controllerOptionsScreen = new ControllerOptionsScreen();
	    ControllerConfigScreen controllerConfigScreen = new ControllerConfigScreen();
	    DifficultyScreen difficultyScreen = new DifficultyScreen();
	    ArenaScreen arenaScreen = new ArenaScreen();
	    ArenaPauseScreen arenaPauseScreen = new ArenaPauseScreen();
	    IntroScreen introScreen = new IntroScreen();
        DoneScreen doneScreen = new DoneScreen();

        public UpgradeScreen upgradeScreen = new UpgradeScreen();
		CampaignScreen campaignScreen = new CampaignScreen();
        CampaignPauseScreen campaignPauseScreen = new CampaignPauseScreen();
	    CampaignExitScreen campaignExitScreen = new CampaignExitScreen();
	    LevelSelectScreen levelSelectScreen = new LevelSelectScreen();
        CreditsScreen creditsScreen = new CreditsScreen();
		AchievementsScreen achievementsScreen = new AchievementsScreen();
	    LeaderboardScreen leaderboardScreen = new LeaderboardScreen();
	    ScreenMgr screenMgr = new ScreenMgr();
        SellScreen sellScreen = new SellScreen();
        BuyScreen buyScreen = new BuyScreen();
        BuyErrorScreen buyErrorScreen = new BuyErrorScreen();

	    SigninScreen signinScreen = new SigninScreen();
	    SkipSave skipSavescreen = new SkipSave();
	    RemoveSave removeSavescreen = new RemoveSave();
		TrialScreen trialScreen = new TrialScreen();

        /// <summary>
        /// Per-slot record of which controller a local player uses and what their signed-in profile
        /// allows. Reset replaces every slot with a default value.
        /// </summary>
        public struct PlayerInfo
        {
					public PlayerIndex playerIndex;
					public PlayerController playerController;

					public bool playerEnabled;
					public bool signedIn;
	        public bool canPurchase;
					public SignedInGamer gamerInfo;

					#region ConvenienceMethods

					public bool IsGuest
					{
						get { return gamerInfo != null && gamerInfo.IsGuest; }
					}

					/// <summary>
					/// True only for a signed-in, non-guest profile. A guest or a missing profile
					/// cannot save.
					/// </summary>
					public bool CanSave
					{
						get { return signedIn && gamerInfo != null && !IsGuest; }
					}
					#endregion
        }

        /// <summary>
        /// One slot per local player, indexed 0 to 3. Only slot 0's sign-in and sign-out change the
        /// game state.
        /// </summary>
        public static PlayerInfo[] playerInfo = new PlayerInfo[4];

        public enum PlayerController
        {
			KeyBoard,
			GamePad,
			JoyStick,
			/// <summary>
			/// Mouse, Keyboard, KeyboardMouse and controller0 have the same value as KeyBoard. A
			/// comparison with PlayerController.KeyBoard therefore matches all of them, and they
			/// cannot be told apart.
			/// </summary>
			Mouse = KeyBoard, Keyboard = KeyBoard, KeyboardMouse = KeyBoard, controller0 = KeyBoard
        }

	    /// <summary>
	    /// Screens that Reset resets together. LoadGame fills the list and loads each entry's
	    /// content.
	    /// </summary>
	    List<BaseScreen> MenuScreens = new List<BaseScreen>();

        /// <summary>
        /// Name of the level that the next pass through StartLoading and Loading has LoadLevel
        /// load.
        /// </summary>
        string newLevelName = levelName;

        GameLevel gameLevel
        {
            get { return gameMgr.Level; }
        }

        public GameStates GameState
        {
            get { return gameState; }
            set { gameState = value; }
        }

        /// <summary>
        /// False only while a play or scene state is active, the level has finished loading and
        /// modeTransition is below zero. It is true in every other case, menus and loading
        /// included.
        /// </summary>
        public bool Paused
        {
            get
            {
                if (gameState == GameStates.Run || gameState == GameStates.Intro || gameState == GameStates.IntroDone ||
                    gameState == GameStates.Finishing || gameState == GameStates.Scene)
                {
                    if (levelScreenCompleted)
                    {
                        return modeTransition < 0;
                    }
                }
                return true;
            }
        }

        public GraphicsDeviceManager graphicsManager;
        GraphicsDevice graphics;
        /// <summary>
        /// Set in the constructor, so the static reference points at the running game from then on.
        /// </summary>
        public static AbductedGame Game;
        GameMgr gameMgr;
        public FrameRateCounter counter;
        SpriteBatch spriteBatch;
        TrialModeCounter trialModelCounter;

        /// <summary>
        /// Step text passed to the loading screen draw; LoadGame sets it while particles load.
        /// </summary>
        public static string LoadingStage;

        /// <summary>
        /// content reads the pack opened in the constructor and serves LoadContent, LoadGame and
        /// LoadMesh. bgContent and levelContent are opened by LoadGame and LoadLevel, and their
        /// pack file is released once loading is done.
        /// </summary>
        PakContentManager content;
        PakContentManager bgContent;
        PakContentManager levelContent;

        AudioEngine engine;
        SoundBank soundBank;
        WaveBank waveBank;
        AudioCategory musicCategory;

        /// <summary>
        /// The single music cue, started in LoadContent. ChangeCue switches music by setting its
        /// CueSelect variable instead of starting new cues.
        /// </summary>
        Cue cue0;

        float cueVolume;
        /// <summary>
        /// Seconds to wait before StartLoading, StartIntro and IntroDone move on.
        /// </summary>
        float delayTimer = 0;

        bool emulateTrialMode = false;

        /// <summary>
        /// Phases of the cueVolume ramp that runs at the end of Update.
        /// </summary>
        enum CueState
        {
            Idle,
            Starting,
            Playing,
            Ending
        }

        enum CurrentCue
        {
            Cue0,
            Cue1,
            Cue2,
            Cue3,
            Cue4,
        }
        CueState cueState;

        /// <summary>
        /// Player slot the current menu belongs to. In MainMenu, 0 selects the main menu and any
        /// other value selects that player's options menu.
        /// </summary>
        public int currentPlayerIndex;
        /// <summary>
        /// Player slot whose upgrade screen is drawn in the Upgrade state.
        /// </summary>
        public int upgradePlayerIndex;
        GameStates nextGameState;

        Input inputController;
        LoadingScreen loadingScreen;
        OptionsMenuScreen optionsMenuScreen;
        SaveScreen saveScreen;
        /// <summary>
        /// Name of the level LoadLevel loaded last.
        /// </summary>
        public string currentLevelName;
		
		/// <summary>
		/// Viewport restored at the start of every Draw. It is captured in LoadContent and again in
		/// ResetScreen.
		/// </summary>
		Viewport defaultViewport;

        /// <summary>
        /// Set by the sign-in handlers. Update applies newState ahead of any other pending change,
        /// once the state is one that may be interrupted.
        /// </summary>
        bool forceState;
        GameStates newState;

        public AbductedGame(string[] args)
        {
            // Assigned first, so AbductedGame.Game is valid for everything the constructor
            // creates.
            Game = this;

			graphicsManager = new GraphicsDeviceManager(this);

            graphicsManager.PreferredDepthStencilFormat = DepthFormat.Depth24Stencil8;

            content = new PakContentManager(Services, "Content/demonhouse1.pak");

            // Create the frame rate counter component.
            Components.Add(counter = new FrameRateCounter(this, content));

            // A first argument of "trial", in any letter case, makes the platform simulate trial
            // mode and adds a TrialModeCounter component.
            if (args != null && args.Length > 0 && args[0].ToLower() == "trial")
            {
                Guide.SimulateTrialMode = true;
                Components.Add(trialModelCounter = new TrialModeCounter(this));
            }
            // The frame rate counter is registered as a component but starts disabled.
            counter.Enabled = false;

            // Sign-in changes arrive as events. The handlers only queue a state change, which
            // Update applies later.
            SignedInGamer.SignedIn += SignedInGamer_SignedIn;
            SignedInGamer.SignedOut += SignedInGamer_SignedOut;
        }
        /// <summary>
        /// Returns the game to a just-started condition for the Reset state. Storage is marked
        /// closed and nothing loaded, every registered screen is reset, all four player slots are
        /// cleared and the menu stack is emptied. No level counts as loaded and no state change or
        /// fade overlay is left pending.
        /// </summary>
        void Reset()
        {
            GameSettings.LoadedFlag = false;
            GameSettings.StorageOpen = false;

            foreach (BaseScreen screen in MenuScreens)
            {
                screen.Reset();
            }

            for (int i = 0; i < 4; i++)
            {
                playerInfo[i] = new PlayerInfo();
            }

            menuBase.ClearState();

			levelScreenStarted = false;
	        levelScreenCompleted = false;
            changedStateFlag = false;

            fadeAmount = 0f;
        }

        /// <summary>
        /// Refreshes the slot of a gamer who just signed in. Every enabled slot whose playerIndex
        /// matches goes through CheckGamer, but only slot 0 may change the game state. From
        /// SkipSave, SkipSave2 or TrialScreen it jumps straight to the returned state; from any
        /// other state except the sign-in steps, it first pushes the current state so it can be
        /// returned to. A match in any slot other than 0 returns as soon as that slot is updated.
        /// </summary>
        void SignedInGamer_SignedIn(object sender, SignedInEventArgs e)
        {
            for (int index = 0; index < 4; index++)
            {
                if (e.Gamer.PlayerIndex == playerInfo[index].playerIndex)
                {
                    if (playerInfo[index].playerEnabled)
                    {
                        GameStates tmpState = CheckGamer(e.Gamer.PlayerIndex, index);
                        if (index != 0)
                        {
                            return;
                        }

                        if (gameState == GameStates.SkipSave || gameState == GameStates.SkipSave2 ||
                            gameState == GameStates.TrialScreen)
                        {
                            forceState = true;
                            newState = tmpState;
                        } else if (gameState != GameStates.Signin && gameState != GameStates.Signin2 && gameState != GameStates.Signin3)
                        {
							menuBase.PushState (gameState);
							forceState = true;
							newState = tmpState;
						}
					}
				}
            }
        }

        /// <summary>
        /// A sign-out by the gamer whose index matches slot 0 queues a full Reset, which sends the
        /// game back through the start screen.
        /// </summary>
        void SignedInGamer_SignedOut(object sender, SignedOutEventArgs e)
        {
            for (int index = 0; index < 4; index++)
            {
                if (e.Gamer.PlayerIndex == playerInfo[0].playerIndex)
                {
                    forceState = true;
                    newState = GameStates.Reset;
                }
            }
        }

		/// <summary>
		/// Copies the profile signed in on playerIndex into slot index and returns the state to
		/// move to. Signed in under trial mode gives MainMenu before any level was played and
		/// Paused after. Outside trial mode a guest gets SkipSave and a full profile OpenSave. The
		/// profile also sets canPurchase, turns aim assist off when its auto-aim default is off,
		/// and copies invert-Y. With nobody signed in, signedIn and canPurchase are cleared and the
		/// result is MainMenu in trial mode or SkipSave otherwise.
		/// </summary>
		public static GameStates CheckGamer(PlayerIndex playerIndex, int index)
		{
            GameStates tmpState = GameStates.Reset;
			
			// Null when no profile is signed in on that controller. It is stored either way, so
			// the slot never keeps an older profile.
			SignedInGamer gamer = SignedInGamer.SignedInGamers[playerIndex];
			playerInfo[index].gamerInfo = gamer;

			if (gamer != null)
			{
				playerInfo[index].signedIn = true;

				playerInfo[index].gamerInfo = gamer;

				if (GameSettings.TrialMode)
				{
	                if (! GameSettings.LoadedFlag)
	                {
						tmpState = GameStates.MainMenu;
		            }
		            else
		            {
						tmpState = GameStates.Paused;
					}
	            } else

				if (gamer.IsGuest)
				{
					tmpState = GameStates.SkipSave;
				}
				else
				{
					tmpState = GameStates.OpenSave;
				}
				
				playerInfo[index].canPurchase = !gamer.IsGuest && gamer.Privileges.AllowPurchaseContent;
				if (! gamer.GameDefaults.AutoAim)
				{
					GameSettings.AimAssist[index] = 0;
				}

				GameSettings.InvertY[index] = gamer.GameDefaults.InvertYAxis;
			} else
			{
				if (GameSettings.TrialMode)
				{
					playerInfo[index].signedIn = false;
			        playerInfo[index].canPurchase = false;
					tmpState = GameStates.MainMenu;
		        } else
		        {
					playerInfo[index].signedIn = false;
			        playerInfo[index].canPurchase = false;
					tmpState = GameStates.SkipSave;
		        }
			}
			return tmpState;
		}

		/// <summary>
		/// Switches between two fixed steps and stores the choice in FastFrames. Not running gives
		/// a 500 ms target, two updates a second; running gives a target of zero. Vertical sync
		/// stays on in both, and the change is applied to the device.
		/// </summary>
		private void SetFrameRate(bool running)
		{
			FastFrames = running;
			if (! running)
        {
				IsFixedTimeStep = true;
	            TargetElapsedTime = TimeSpan.FromMilliseconds(500);
				graphicsManager.SynchronizeWithVerticalRetrace = true;
		    } else
		    {
				IsFixedTimeStep = true;
				TargetElapsedTime = TimeSpan.FromMilliseconds(0);
				graphicsManager.SynchronizeWithVerticalRetrace = true;
			}
			graphicsManager.ApplyChanges();
		}

		/// <summary>
		/// Blanks drawing for 0.2 seconds after a device reset. Draw counts this down and calls
		/// ResetScreen once it drops below zero. Nothing happens before LoadContent has set
		/// graphics.
		/// </summary>
		void graphicsManager_DeviceResetting(object sender, System.EventArgs e)
		{
			if (graphics != null)
			{
				disableDraw = 0.2f;
			}
		}

		/// <summary>
		/// Rebuilds GameSettings.FullScreenResolutions from every display mode the default adapter
		/// reports, in the adapter's order. The flag is true for aspect ratios above 1.5: 16:9
		/// (1.78) and 16:10 (1.6) set it, 4:3 (1.33) does not.
		/// </summary>
		public void GetFSResolutions()
		{
			List<GameSettings.Resolutions> res = new List<GameSettings.Resolutions>();

			DisplayModeCollection modes = GraphicsAdapter.DefaultAdapter.SupportedDisplayModes;
			foreach (DisplayMode mode in modes)
			{
				res.Add(new GameSettings.Resolutions(mode.Width, mode.Height, mode.AspectRatio > 1.5f));
			}
			GameSettings.FullScreenResolutions = res.ToArray();
		}

		/// <summary>
		/// Snapshots the full-screen choice and resolution index, so RestoreResolutionSettings can
		/// put them back and apply them again.
		/// </summary>
		public void SaveResolutionSettings()
		{
			OldFullScreenSetting = GameSettings.FullScreenSelect;
			OldResolution = GameSettings.Resolution;
		}

		public void RestoreResolutionSettings()
		{
			GameSettings.FullScreenSelect = OldFullScreenSetting;
			GameSettings.Resolution = OldResolution;
			SetResolution();
		}

		/// <summary>
		/// Applies GameSettings to the window. Resolution indexes FullScreenResolutions and must
		/// lie within it; FullScreenSelect of 1 means full screen and any other value windowed.
		/// Full screen is toggled only when the current mode differs from the wanted one. The back
		/// buffer size is then applied, and the window is told the device changed to the new size.
		/// </summary>
		public void SetResolution()
		{

			bool fullScreen = GameSettings.FullScreenSelect == 1;
			int width = GameSettings.FullScreenResolutions[GameSettings.Resolution].Width;
            int height = GameSettings.FullScreenResolutions[GameSettings.Resolution].Height;

			graphicsManager.PreferredBackBufferHeight = height;
            graphicsManager.PreferredBackBufferWidth = width;

            if (graphicsManager.IsFullScreen && ! fullScreen || ! graphicsManager.IsFullScreen && fullScreen == true)
            {
			    graphicsManager.ToggleFullScreen();
            }

			graphicsManager.ApplyChanges();
			Window.BeginScreenDeviceChange(graphicsManager.IsFullScreen);
			Window.EndScreenDeviceChange(Window.ScreenDeviceName, width, height);
		}
        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
			GameSettings.SDFlag = false;

			// The adapter list is filled first, because the Resolution index is clamped against it
			// below.
			GetFSResolutions();
	        
			// Fixed list of window sizes. The trailing numbers are the indexes that
			// GameSettings.Resolution uses.
			GameSettings.ScreenResolutions = new GameSettings.Resolutions[] 
			{
				new GameSettings.Resolutions(640, 480, false),		// 0
				new GameSettings.Resolutions(800, 450, false),		// 1
				new GameSettings.Resolutions(848, 480, true),		// 2
				new GameSettings.Resolutions(980, 720, false),		// 3
				new GameSettings.Resolutions(1000, 562, true),		// 4
				new GameSettings.Resolutions(1024, 768, false),		// 5
				new GameSettings.Resolutions(1280,720, true),		// 6
				new GameSettings.Resolutions(1280, 768, false),		// 7
				new GameSettings.Resolutions(1360,768, false),		// 8
				new GameSettings.Resolutions(1360,1024, true),		// 9
				new GameSettings.Resolutions(1440,900, false),		// 10
				new GameSettings.Resolutions(1680, 1050, true),		// 11
				new GameSettings.Resolutions(1920, 1080, true),		// 12
			};

			// Index 4 picks 1000 x 562 from this table for the starting back buffer.
			GameSettings.Resolution = 4;
			graphicsManager.DeviceResetting += new System.EventHandler<System.EventArgs>(graphicsManager_DeviceResetting);
			
            graphicsManager.PreferredBackBufferHeight = GameSettings.ScreenResolutions[GameSettings.Resolution].Height;
            graphicsManager.PreferredBackBufferWidth = GameSettings.ScreenResolutions[GameSettings.Resolution].Width;
            // The same index is then clamped to the last adapter mode, since SetResolution reads
            // FullScreenResolutions with it. With only three adapter modes, for example, 4 becomes
            // 2.
            GameSettings.Resolution = Math.Min(GameSettings.Resolution, GameSettings.FullScreenResolutions.Length - 1);

            IsFixedTimeStep = true;
            // A fixed step of 1000/60, about 16.7 ms, gives 60 updates per second.
            TargetElapsedTime = TimeSpan.FromMilliseconds(1000.0 / 60.0);
			graphicsManager.SynchronizeWithVerticalRetrace = true;
            graphicsManager.ApplyChanges();
            Window.AllowUserResizing = false;

            // Created before base.Initialize, which goes on to run LoadContent, so the manager
            // exists for every later load step.
            gameMgr = new GameMgr();
            gameMgr.Initialize(this, content);

            base.Initialize();
        }

        SpriteFont hudFont;
        
        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
            // graphics stays null until here, which graphicsManager_DeviceResetting checks for;
            // every later draw call goes through it.
            graphics = graphicsManager.GraphicsDevice;

			hudFont = content.Load<SpriteFont>("fonts/hud");

			loadingScreen = new LoadingScreen(this);
			// Loaded here because the Starting state uses the loading screen, through StartLoad,
			// before LoadGame has run.
			loadingScreen.LoadContent(content, graphics, true);

			saveScreen = new SaveScreen(this);

            // Create a new SpriteBatch, which can be used to draw textures.
			spriteBatch = new SpriteBatch(graphics);

            // The audio engine settings are loaded first, then the sound and wave banks. The cue
            // is taken from the sound bank after both exist.
            engine = new AudioEngine(@"MusicContent\Audio\onslaught.xgs");
            soundBank = new SoundBank(engine, @"MusicContent\Audio\Sound Bank.xsb");
            waveBank = new WaveBank(engine, @"MusicContent\Audio\Wave Bank.xwb");

            // The cue's CueSelect is set to 45 before Play, and cueState starts the volume ramp.
            cue0 = soundBank.GetCue("Onslaught");
            ChangeCue(45);
            cue0.Play();
            cueState = CueState.Starting;
            
            // The full viewport becomes the screen rectangle that fades and menus fill.
            GameSettings.ScreenRect.X = graphics.Viewport.X;
            GameSettings.ScreenRect.Y = graphics.Viewport.Y;
            GameSettings.ScreenRect.Width = graphics.Viewport.Width;
            GameSettings.ScreenRect.Height = graphics.Viewport.Height;
            // Overscan is stored as 2 percent, and the title-safe area is derived from it.
            SetTitleSafe(GameSettings.Overscan = 2);

			// Each entry gets a fresh ControllerSettings, replacing whatever the array held.
			for (int i = 0; i < GameSettings.controllerSettings.Length; i++)
			{
				GameSettings.controllerSettings[i] = new ControllerSettings();
			}

            black = content.Load<Texture2D>("graphics/black");

            musicCategory = engine.GetCategory("Music");
            // Volume settings are percentages; 80, for example, becomes 0.8.
            musicCategory.SetVolume(GameSettings.MusicVolume / 100f);

			menuBase.LoadContent(graphics, content);
			// Captured after all setup, so Draw can restore it every frame.
			defaultViewport = this.GraphicsDevice.Viewport;
		
			LoadMessage[0] = "You can adjust brightness and bloom";
			LoadMessage[1] = "In the options menu";
			LoadMessage[2] = null;
        }

        /// <summary>
        /// Computes the title-safe rectangle as the viewport inset by overscan percent on each
        /// side, with 2 as the minimum. It also derives the menu text scale against a 784 x 576
        /// reference, capped at 1. A 1280 x 720 viewport at 2 gives an inset of 25 x 14, an area of
        /// 1228 x 691, and min(691/576, 1228/784) = 1.2, capped to 1.0. At 1000 x 562 it gives
        /// 539/576, about 0.94.
        /// </summary>
        public void SetTitleSafe(int overscan)
        {
            if (overscan < 2)
            {
                overscan = 2;
            }
            float screenScale = overscan / 100f;
            GameSettings.TitleSafeArea.X = (int)(graphics.Viewport.Width * screenScale);
            GameSettings.TitleSafeArea.Y = (int)(graphics.Viewport.Height * screenScale);
            GameSettings.TitleSafeArea.Width = (int)(graphics.Viewport.Width * (1.0f - 2 * screenScale));
            GameSettings.TitleSafeArea.Height = (int)(graphics.Viewport.Height * (1.0f - 2 * screenScale));
            menuBase.ScreenTextScale = (float)Math.Min(GameSettings.TitleSafeArea.Height/576f, GameSettings.TitleSafeArea.Width/784f);
			menuBase.ScreenTextScale = (float)Math.Min(menuBase.ScreenTextScale, 1.0f);
        }

        /// <summary>
        /// Loads everything the menus and game manager need beyond LoadContent. It opens the
        /// background pack, creates the options screen and input, registers every menu screen and
        /// loads its content, then loads particles, the game manager's content and the background
        /// map. The pack file is released and memory collected before loadingScreenCompleted is
        /// set.
        /// </summary>
        public void LoadGame()
        {
            bgContent = new PakContentManager(Services, "Content/demonhouse2.pak");

            optionsMenuScreen = new OptionsMenuScreen(this);

            // inputController exists only from here on. Update does not call it until
            // loadingScreenCompleted is set at the end of this method.
            inputController = new Input(Services);

            MenuScreens.Add(startScreen);
            MenuScreens.Add(menuScreen);
            MenuScreens.Add(diedScreen);
            MenuScreens.Add(lostScreen);
            MenuScreens.Add(controlsScreen);
            MenuScreens.Add(optionsMenuScreen);
			MenuScreens.Add(controllerOptionsScreen);
	        MenuScreens.Add(controllerConfigScreen);
	        MenuScreens.Add(difficultyScreen);
	        MenuScreens.Add(arenaScreen);
	        MenuScreens.Add(arenaPauseScreen);
            MenuScreens.Add(introScreen);
            MenuScreens.Add(doneScreen);
            MenuScreens.Add(upgradeScreen);
			MenuScreens.Add(campaignScreen);
			MenuScreens.Add(campaignPauseScreen);
            MenuScreens.Add(campaignExitScreen);
            MenuScreens.Add(levelSelectScreen);
            MenuScreens.Add(saveScreen);
	        MenuScreens.Add(creditsScreen);
		    MenuScreens.Add(achievementsScreen);
	        MenuScreens.Add(leaderboardScreen);
            MenuScreens.Add(signinScreen);
            MenuScreens.Add(skipSavescreen);
            MenuScreens.Add(removeSavescreen);
	        MenuScreens.Add(trialScreen);
	        MenuScreens.Add(sellScreen);
	        MenuScreens.Add(buyErrorScreen);
	        MenuScreens.Add(buyScreen);
	        MenuScreens.Add(videoConfirmScreen);
            
            startScreen.LoadContent(graphics, content);
            foreach(BaseScreen screen in MenuScreens)
            {
                screen.LoadContent(graphics, content);
            }

            // Shown by the loading screen draw while particles load.
            LoadingStage = "Loading Particles ...";

            gameMgr.LoadParticles(graphics, content);
            gameMgr.LoadContent(graphics, content);

            screenMgr.Initialize(this, content);
            screenMgr.LoadContent(graphics, content, bgContent, "maps/background");

            MenuScreens.Add(trialScreen);
            MenuScreens.Add(trialScreen);

            // The background pack file is released once its content has been loaded.
            bgContent.ReleasePakFile();

            System.GC.Collect();
			// Set last, so the Starting state and the input update in Update only see a fully
			// loaded game.
			loadingScreenCompleted = true;
        }

        /// <summary>
        /// Switches music by setting the CueSelect variable of the running cue. Levels use 5, 15
        /// and 35, the intro uses 15, and every other state uses 45.
        /// </summary>
        void ChangeCue(float value)
        {
            cue0.SetVariable("CueSelect", value);

        }

	    /// <summary>
	    /// Queues state for the next Update without saving the current state, and sets
	    /// currentPlayerIndex at once. With fade true the switch runs the transition through black.
	    /// With fade false, Update marks the frame as fading, so the state changes without
	    /// restarting the transition.
	    /// </summary>
	    public void SetGameState(GameStates state, int playerIndex, bool fade)
	    {
			ChangeState(state);
		    currentPlayerIndex = playerIndex;
		    pushFlag = false;
			gameFade = fade;
	    }

	    /// <summary>
	    /// Same as SetGameState, except that Update pushes the current state onto the menu stack
	    /// before switching, so the new screen can return to it.
	    /// </summary>
	    public void PushGameState(GameStates state, int playerIndex, bool fade)
	    {
			ChangeState(state);
		    currentPlayerIndex = playerIndex;
		    pushFlag = true;
			gameFade = fade;
	    }
        /// <summary>
        /// Loads the level named by newLevelName, replacing the one loaded before. The old level is
        /// cleared and its content manager disposed; a new manager is opened, used for the load and
        /// its pack file released. currentLevelName records the name. levelScreenCompleted is set
        /// last, and Loading and LoadIntro wait for it before moving on.
        /// </summary>
        public void LoadLevel()
        {
            gameMgr.ClearLevel();
            if (levelContent != null)
            {
                levelContent.Dispose();
                levelContent = null;
                System.GC.Collect();
        }

            levelContent = new PakContentManager(Services, "Content/demonhouse2.pak");
            gameMgr.LoadLevel(graphics, content, levelContent, newLevelName);
            currentLevelName = newLevelName;

            levelContent.ReleasePakFile();
            System.GC.Collect();
			levelScreenCompleted = true;
        }

        /// <summary>
        /// Starts an asynchronous warning box for player one with a single Ok button, and returns
        /// true if it started. Returns false when the Guide is already visible or starting the box
        /// throws. The callback only ends the box; the chosen button is not read.
        /// </summary>
        public bool ShowMessageBox(string Title, string Message)
        {
            if (!Guide.IsVisible)
            {
                try
                {
                    Guide.BeginShowMessageBox(
                        PlayerIndex.One,
                        Title,
                        Message,
                        new string[] { "Ok" },
                        0,
                        MessageBoxIcon.Warning,
                        result => Guide.EndShowMessageBox(result),
                        null);
                    return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Switches the game into its error display. From then on Update only waits for B on any
        /// pad or Escape to exit, and Draw shows the exception text. The flags are volatile, so a
        /// write from another thread is seen by the game loop.
        /// </summary>
        public void SetException(Exception e)
        {
            UpdateThreadException = e;
            caughtException = true;
            displayException = true;
        }


        private static readonly string[] errorButtons =
            { "Exit to Dashboard", "View Error Details" };
        private static readonly string[] msgButtons =
            { "Return" };

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// </summary>
        protected override void UnloadContent()
        {
        }

        bool wasRunning = false;

        bool loadingScreenStarted = false;
		bool loadingScreenCompleted = false;
		bool levelScreenStarted = false;
		bool levelScreenCompleted = false;
        
        CheckPointData checkPoint;
        bool reloadFlag = false;
        bool loadFlag = false;
        bool changedStateFlag = false;
        GameStates changedState;
		bool oldTrialMode = false;
	    GameStates difficultyState;
	    bool TrialModeTrigger = false;
		float modeTransition;
		bool gameFade = false;
		float fadeAmount = 0;

		/// <summary>
		/// Marks the game load as started and hands it to the loading screen. Starting calls this
		/// once, then waits for loadingScreenCompleted.
		/// </summary>
		private void StartLoad(GameTime gameTime)
		{
			loadingScreenStarted = true;
			loadingScreenCompleted = false;
			loadingScreen.ResetBackground();
			loadingScreen.LoadGame(gameTime);
		}

		/// <summary>
		/// Stops the game manager's threads, clears the level flags and starts the loading screen's
		/// level load. Loading and LoadIntro then wait for levelScreenCompleted.
		/// </summary>
		private void StartLevelLoad(GameTime gameTime, string levelName)
		{
					gameMgr.CloseThreads ();
			levelScreenStarted = true;
			levelScreenCompleted = false;
			loadingScreen.ResetBackground();
			loadingScreen.LoadLevel(gameTime);
		}

		/// <summary>
		/// Stops game manager and loading screen work before the base class finishes exiting.
		/// Either may still be null if the game exits before it was created.
		/// </summary>
		protected override void OnExiting(Object sender, ExitingEventArgs args)
		{
			if (gameMgr != null)
			{
				gameMgr.CloseThreads();
			}

			if (loadingScreen != null)
			{
				loadingScreen.OnExiting();
			}
			base.OnExiting(sender, args);
		}

		/// <summary>
		/// Sets NewLevel directly instead of queuing it through ChangeState, so the next Update
		/// runs the NewLevel step and then loads levelName. Achievements are saved first when
		/// storage is open. newLevel becomes GameSettings.Level, which SetLevelMusic reads; 1, for
		/// example, selects cue value 15.
		/// </summary>
		public void ChangeLevel(string levelName, string targetname, int newLevel)
        {
	        if (GameSettings.StorageOpen)
		        SaveAchievements("dh_achievements.xml", GameSettings.Achievements);
            gameState = GameStates.NewLevel;
            newLevelName = levelName;
            GameSettings.Level = newLevel;
        }

        /// <summary>
        /// The stream is returned open, so the caller has to dispose it.
        /// </summary>
        public Stream LoadMesh(string meshName)
		{
			Stream fileStream = content.OpenFile(meshName);
			return fileStream;
		}

		/// <summary>
		/// This and the next three methods forward to the save screen, which does the storage work
		/// and reports success.
		/// </summary>
		public bool LoadConfig(int playerIndex)
		{
			return saveScreen.LoadConfig(playerIndex);
		}

        public bool SaveConfig(int playerIndex)
        {
            return saveScreen.SaveConfig(playerIndex);
        }

        public bool RestoreSettings()
        {
			return saveScreen.RestoreSettings();
        }

        public bool SaveSettings()
        {
            return saveScreen.SaveSettings();
        }

        /// <summary>
        /// Saves only while storage is open and saving is not disconnected. Achievements are saved
        /// in both modes; the checkpoint is saved only outside arena mode.
        /// </summary>
        public void SaveCheckpoint()
        {
	        if (GameSettings.StorageOpen && !SaveScreen.SavingDisconnected)
	        {
				SaveAchievements("dh_achievements.xml", GameSettings.Achievements);
		        if (! GameSettings.ArenaMode)
		        {
			        saveScreen.SaveCheckPoint(gameMgr.GetCheckPoint());
		        } 
		    }
        }

		/// <summary>
		/// Demo mode never reads achievements. Otherwise the loaded status replaces
		/// GameSettings.Achievements.
		/// </summary>
		public void LoadAchievements(string fileName)
        {
			if (! GameSettings.DemoMode)
			{
				GameSettings.Achievements = saveScreen.LoadAchievements(GameSettings.Achievements, fileName);
			} 
		}

        /// <summary>
        /// Returns false without writing in demo mode.
        /// </summary>
        public bool SaveAchievements(string fileName, AchievementStatus achievementStatus)
        {
	        if (GameSettings.DemoMode)
		        return false;
	        return saveScreen.SaveAchievements(fileName, achievementStatus);
        }

	    public void SaveAchievements()
	    {
			SaveAchievements("dh_achievements.xml", GameSettings.Achievements);
	    }

	    /// <summary>
	    /// Level 0 selects cue value 5, level 1 selects 15, and every other level selects 35.
	    /// </summary>
	    public void SetLevelMusic()
		{
			switch(GameSettings.Level)
			{
				case 0 :
	                ChangeCue(5);
					break;
				case 1 :
	                ChangeCue(15);
					break;
				default :
	                ChangeCue(35);
					break;
			}
		}

		/// <summary>
		/// Acts on the state that a campaign pause or campaign menu screen returned; oldGameState
		/// is the state before that screen ran. LoadCheckPoint reads the saved checkpoint and
		/// reloads its level. Restart restores the in-memory checkpoint and resumes play. Reload
		/// loads the level again and restores its level checkpoint. Exit drops the loaded flag, and
		/// Run resumes play with level music.
		/// </summary>
		private void CheckCampaignRestart(GameStates newGameState, GameStates oldGameState)
		{
            if (newGameState == GameStates.LoadCheckPoint)
            {
                gameMgr.ClearMessages();
                WeaponProjectile.ClearProjectiles(gameMgr);
                CheckPointData tmpData = saveScreen.LoadCheckPoint();
                checkPoint = tmpData;
                if (tmpData.levelName != null)
                {
                    ChangeLevel(tmpData.levelName, "", tmpData.levelID);
                    gameMgr.escapeKey = true;
                    GameSettings.ArenaMode = false;
                    delayTimer = 1f;
                    GameSettings.PlayerCount = 0;
                    gameMgr.ClearSplitScreen();
                    gameMgr.player[0].Reset(true,true);
                    gameFade = true;
                    if (GameSettings.SkipIntro || GameSettings.UseInfoTarget)
                    {
	                    nextGameState = GameStates.StartLoading;
                    }
                    else
                    {
	                    nextGameState = gameState;
					}
                    loadFlag = true;
                }
                else
                {
	                // Without a saved level, the game stays on the screen it came from and records
	                // that no save file exists.
	                gameState = oldGameState;
	                GameSettings.SaveFileExists = false;
				}
            }

            if (newGameState == GameStates.Restart)
            {
                gameMgr.ClearMessages();
                WeaponProjectile.ClearProjectiles(gameMgr);
                SetLevelMusic();
                gameMgr.RestoreCheckPoint();
                gameFade = true;
                gameState = GameStates.Run;
				return; 
			}

            if (newGameState == GameStates.Reload)
            {
                gameMgr.ClearMessages();
                WeaponProjectile.ClearProjectiles(gameMgr);
				Input.Controller.Copy();
				gameFade = true;
                gameState = GameStates.StartLoading;
                // reloadFlag makes LoadDone call RestoreLevelCheckPoint after the reload.
                reloadFlag = true;
                delayTimer = 1f;
				return; 
			}

            if (newGameState == GameStates.Exit)
            {
                gameState = newGameState;
                gameMgr.ClearMessages();
				GameSettings.LoadedFlag = false;
                WeaponProjectile.ClearProjectiles(gameMgr);
                return;
            }

            if (newGameState == GameStates.Run)
            {
                gameState = newGameState;
                gameFade = true;
                SetLevelMusic();
            }
		}

		public void ResetIntro()
		{
			introScreen.Reset();
		}

		public void ChangeState(GameStates newState)
		{
			changedStateFlag = true;
			changedState = newState;
		}

		/// <summary>
		/// Called after screens that can start a campaign. When the screen returned StartLoading or
		/// StartIntro, it sets up a fresh single-player, non-arena campaign on levelName at level
		/// 0, with a one-second delay and a fade. SkipIntro or UseInfoTarget turn StartIntro into
		/// StartLoading. Returns true when it set up a start and false for any other state.
		/// </summary>
		private bool CheckGameStart()
		{
	            if (gameState == GameStates.StartLoading || gameState == GameStates.StartIntro)
	            {
		            gameMgr.escapeKey = true;
		            newLevelName = levelName;
		            GameSettings.Level = 0;
		            GameSettings.ArenaMode = false;
		            delayTimer = 1f;
		            GameSettings.PlayerCount = 0;
		            gameMgr.ClearSplitScreen();
		            gameMgr.player[0].Reset(true, true);
					gameMgr.player[0].StartCampaign(true);
		            // Cleared so the Paused property reports paused until the new level has
		            // loaded.
		            levelScreenCompleted = false;
		            if (GameSettings.SkipIntro || GameSettings.UseInfoTarget)
		            {
			            gameState = GameStates.StartLoading;
		            }
		            gameFade = true;
					return true;
				}
			return false;
		}

		/// <summary>
		/// Arena counterpart of CheckCampaignRestart. Restart and Reload act the same but also
		/// clear upgrades. ExitGame saves achievements, clears upgrades and the loaded flag,
		/// disables the second player slot and returns to MainMenu.
		/// </summary>
		private void CheckArenaRestart(GameStates newGameState)
		{
            if (newGameState == GameStates.Restart)
            {
                gameMgr.ClearMessages();
                WeaponProjectile.ClearProjectiles(gameMgr);
                SetLevelMusic();
                gameMgr.RestoreCheckPoint();
                gameFade = true;
                gameState = GameStates.Run;
				gameMgr.ClearUpgrade();
                return;
            }

            if (newGameState == GameStates.Reload)
            {
                gameMgr.ClearMessages();
                WeaponProjectile.ClearProjectiles(gameMgr);
				Input.Controller.Copy();
				gameFade = true;
                gameState = GameStates.StartLoading;
                reloadFlag = true;
                delayTimer = 1f;
				gameMgr.ClearUpgrade();
                return;
            }

            if (newGameState == GameStates.ExitGame)
            {
		        SaveAchievements("dh_achievements.xml", GameSettings.Achievements);

                gameMgr.ClearMessages();
                WeaponProjectile.ClearProjectiles(gameMgr);
                gameState = GameStates.MainMenu;
                gameMgr.ClearUpgrade();
                GameSettings.LoadedFlag = false;
                AbductedGame.playerInfo[1].playerEnabled = false;
                return;
            }

            if (newGameState == GameStates.Run)
            {
                gameState = newGameState;
                gameFade = true;
                SetLevelMusic();
            }
		}

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
			// Set when the state may change this frame without restarting the transition.
			bool fading = false;
			currentGameState = gameState;

            // After SetException nothing else updates. The game only waits for B on any of the
            // four pads, or Escape, and then exits.
            if (displayException)
            {
                if (GamePad.GetState(PlayerIndex.One).Buttons.B == ButtonState.Pressed ||
                            GamePad.GetState(PlayerIndex.Two).Buttons.B == ButtonState.Pressed ||
                            GamePad.GetState(PlayerIndex.Three).Buttons.B == ButtonState.Pressed ||
                    GamePad.GetState(PlayerIndex.Four).Buttons.B == ButtonState.Pressed ||
                    Keyboard.GetState().IsKeyDown(Keys.Escape))
                {
                    Exit();
                }
                return;
            }

            // drawWait stays true until the first Draw, so no state logic runs before a frame has
            // been drawn.
            if (drawWait || caughtException)
            { 
				return;
			}

			// Audio and input run only once LoadGame has finished and the menu logo and background
			// counters have run out; inputController does not exist before LoadGame.
			if (loadingScreenCompleted && menuBase.DrawLogo <= 0 && menuBase.Drawbackground <= 0)
            {
                engine.Update();
                inputController.Update(gameTime.ElapsedGameTime, gameState);
            }

	        // Detects the end of trial mode after start-up. While in trial, oldTrialMode stays
	        // true. The first frame without trial mode sets TrialModeTrigger once, and the code
	        // below uses it to take the player to the buy screen.
	        if (gameState != GameStates.Starting && gameState != GameStates.Start)
	        {
		       if (GameSettings.TrialMode)
		       {
			       oldTrialMode = true;
				} else if (oldTrialMode && ! GameSettings.TrialMode && gameState != GameStates.Starting && gameState != GameStates.Start)
				{
					TrialModeTrigger = true;
					oldTrialMode = false;
				}
			}

			// States in which pending changes must wait, so a sign-in or menu request cannot
			// interrupt start-up or a load.
			bool stateValid = 
				gameState != GameStates.Loading &&
		        gameState != GameStates.Starting &&
		        gameState != GameStates.Start &&
		        gameState != GameStates.Reset &&
		        gameState != GameStates.StartLoading &&
		        gameState != GameStates.LoadDone;

			// Pending changes are applied in priority order: a sign-in forced state, then a queued
			// ChangeState, then the trial trigger. While modeTransition is below zero, the
			// outgoing half of a transition, the state cases do not run at all. Only the game
			// manager keeps updating then, once Run has been reached at least once. Otherwise the
			// current state's case runs.
			if (forceState && stateValid)
			{
				gameState = newState;
				forceState = false;
	            fadeAmount = 0;
			} else
			if (changedStateFlag && stateValid)
			{
				if (pushFlag)
				{
					// A push request saves the state being left on the menu stack.
					menuBase.PushState(gameState);
					pushFlag = false;
				}
				gameState = changedState;
				changedStateFlag = false;
				// When a fade was requested the change runs the transition; otherwise fading
				// suppresses it below.
				fading = ! gameFade;
                // Play and scene states get level music, and every other state gets cue value 45.
                if (gameState == GameStates.Run || gameState == GameStates.Scene)
                {
                    SetLevelMusic();
                }
                else
                {
                    ChangeCue(45f);
                }

				// The fadeAmount overlay is cleared unless the new state drives fadeAmount itself.
				if (gameState != GameStates.Run && gameState != GameStates.Finished && gameState != GameStates.Scene && gameState != GameStates.ArenaFinished)
	                fadeAmount = 0;
	        } else if (TrialModeTrigger && stateValid)
	        {
		        // Pushes the interrupted state so the buy screen can return to it. If a buy screen
		        // is already showing, nothing is pushed and the state stays.
		        if (gameState != GameStates.CanBuy && gameState != GameStates.CanBuy2)
		        {
					menuBase.PushState(gameState);
					gameState = GameStates.CanBuy;
				}
				TrialModeTrigger = false;
				fadeAmount = 0;
			} else if (modeTransition < 0)
			{
				if (wasRunning)
                    gameMgr.Update(gameTime);
			} else
            switch (gameState)
            {
                // Everything is cleared, then the game moves to the start screen.
                case GameStates.Reset :
                    Reset();
                    gameState = GameStates.Start;
                    break;
                // First state. It starts the game load once, then waits until LoadGame has
                // finished and the menu logo and background have run out.
                case GameStates.Starting :
					if (! loadingScreenStarted)
					{
						StartLoad(gameTime);
					} else if (loadingScreenCompleted && menuBase.DrawLogo <= 0 && menuBase.Drawbackground <= 0)
					{
						gameFade = true;
						gameState = GameStates.Start;
					}
                    break;
                case GameStates.Start :
                    gameState = startScreen.Update(gameTime, menuBase);
                    break;
                case GameStates.Signin :
                case GameStates.Signin2 :
                case GameStates.Signin3 :
						// Sign-in steps change state without a transition.
						gameState = signinScreen.Update(gameTime, menuBase, gameState);
	                    fading = true;
                    break;
                case GameStates.SkipSave :
                case GameStates.SkipSave2:
                case GameStates.SkipSave3:
                    gameState = skipSavescreen.Update(gameTime, menuBase, gameState);
					CheckGameStart();
                    break;
                case GameStates.RemoveSave :
                    gameState = removeSavescreen.Update(gameTime, menuBase, gameState);
                    break;
                case GameStates.TrialScreen :
                    gameState = trialScreen.Update(gameTime, menuBase);
					CheckGameStart();
                    break;
                case GameStates.OpenSave :
                case GameStates.OpenSave2 :
                    gameState = saveScreen.Update(gameTime, menuBase, this.Components, gameState, this);
					CheckGameStart();
				    fading = true;
					// modeTransition is forced to 0 every frame here and fading is set. Whichever
					// state follows therefore fades in from zero instead of starting a cross-fade.
					modeTransition = 0;
                    break;
                case GameStates.StartLoading :
	                // Counts down delayTimer and waits for the transition to reach exactly 1, the
	                // value it is clamped to when complete. It then moves to Loading without a
	                // transition and starts the level load. With gameFade at 60 frames per second,
	                // the transition climbs from -1 to 1 in about 30 frames.
	                delayTimer -= (float)gameTime.ElapsedGameTime.TotalSeconds;
                    if (delayTimer <= 0 && modeTransition == 1.0f)
                    {
	                    fading = true;
                        gameState = GameStates.Loading;
                        levelScreenStarted = false;
                        levelScreenCompleted = false;
                        StartLevelLoad(gameTime, levelName);
                    }
                    break;
                case GameStates.Loading :
                    // The level is ready once LoadLevel has set levelScreenCompleted and the menu
                    // logo and background are done.
                    if (levelScreenCompleted && menuBase.DrawLogo <= 0 && menuBase.Drawbackground <= 0)
                    {
                        gameState = GameStates.LoadDone;
                    }
                    break;
                case GameStates.LoadDone :
                    // One Init and one Update run before the checkpoint setup below.
                    gameMgr.Init();
                    gameMgr.Update(gameTime);
                    bool newGame = false;
                    // There are three ways into a loaded level. loadFlag restores a saved
                    // checkpoint without requesting a save. reloadFlag restores the level's own
                    // checkpoint. A plain load records new checkpoints, saves one when storage is
                    // open, and counts as a new game.
                    if (loadFlag)
                    {
                        gameMgr.RequestSave = false;
                        gameMgr.RestoreCheckPoint(checkPoint);
                        loadFlag = false;
                    }
                    else if (reloadFlag)
                    {
                        gameMgr.RestoreLevelCheckPoint();
                        gameMgr.RequestSave = true;
                        gameMgr.SuppressCheckpointMessage = true;
                        reloadFlag = false;
                    }
                    else
                    {
                        gameMgr.SetCheckPoint();
                        gameMgr.SetLevelCheckPoint();
                        if (GameSettings.StorageOpen)
                            saveScreen.SaveCheckPoint(gameMgr.GetCheckPoint());
                        gameMgr.RequestSave = true;
                        gameMgr.SuppressCheckpointMessage = true;
                        newGame = true;
                    }
                    gameFade = true;
                    SetLevelMusic();
                    // Only a new game on level 0 plays the opening scene through RunScene.
                    if (GameSettings.Level == 0 && newGame)
                    {
                        gameState = GameStates.RunScene;
                    }
                    else
                    {
                        gameState = GameStates.Run;
                    }
                    break;
                case GameStates.RunScene :
                    // Stays in RunScene, enabling the sequence entity every frame, until that
                    // entity is missing or no longer Valid; play then starts.
                    BaseEntity seq = gameMgr.GetEntity("sequence");
                    if (seq != null && (seq as ScriptedPlayer).Valid)
                    {
                        (seq as ScriptedPlayer).Enable();
                    }
                    else
                    {
                        gameState = GameStates.Run;
                    }
                    break;
                case GameStates.Controls :
                    // Leaving the controls or credits screen fades through black.
                    gameState = controlsScreen.Update(gameTime, menuBase, currentPlayerIndex);
                    if (gameState != GameStates.Controls)
                    {
                        gameFade = true;
                    }
                    break;
                case GameStates.Credits :
                    gameState = creditsScreen.Update(gameTime, menuBase);
                    if (gameState != GameStates.Credits)
                    {
                        gameFade = true;
                    }
                    break;
                case GameStates.Achievements :
                    gameState = achievementsScreen.Update(gameTime, menuBase);
                    break;
                case GameStates.Leaderboard :
                    gameState = leaderboardScreen.Update(gameTime, menuBase, this);
                    break;
                case GameStates.Sell :
                    gameState = sellScreen.Update(gameTime, menuBase);
                    // Exiting from the sell screen stops the game manager's threads first.
                    if (gameState == GameStates.Exit)
                    {
                        gameMgr.CloseThreads();
                        Exit();
                    }
                    break;
                case GameStates.Paused :
                    // The game manager keeps updating while paused. The arena or campaign pause
                    // screen runs, and its result goes to the matching restart check; a result of
                    // Run resumes play.
                    gameMgr.FinishPause();
                    gameMgr.Update(gameTime);
                    if (! GameSettings.ArenaMode)
                    {
                        // oldGameState differs from gameState only when the previous frame began
                        // in another state, and that is when the screen is reset.
                        if (oldGameState != gameState)
                        {
                            campaignPauseScreen.Reset();
                        }
                        GameStates tmpState = gameState;
                        gameState = campaignPauseScreen.Update(gameTime, menuBase, currentPlayerIndex);
                        CheckCampaignRestart(gameState, tmpState);
                    }
                    else
                    {
                        if (oldGameState != gameState)
                        {
                            arenaPauseScreen.Reset();
                        }
                        gameState = arenaPauseScreen.Update(gameTime, menuBase, currentPlayerIndex);
                        CheckArenaRestart(gameState);
                    }
                    if (gameState == GameStates.Run)
                    {
                        gameMgr.ResumeGame();
                    }
                    break;
                case GameStates.MainMenu :
                    // Slot 0 gets the main menu, which is reset on entry only for a keyboard-type
                    // controller; any other slot gets its options menu. Leaving to Run copies the
                    // controller state and resumes play; from the main menu it also fades and
                    // restores level music.
                    if (currentPlayerIndex == 0)
                    {
                        if (oldGameState != gameState && playerInfo[0].playerController == PlayerController.KeyBoard)
                        {
                            menuScreen.Reset();
                        }
                        gameState = menuScreen.Update(gameTime, menuBase, GameSettings.LoadedFlag);
                        if (gameState == GameStates.Credits || gameState == GameStates.Controls)
                        {
                            gameFade = true;
                        }
                        if (gameState == GameStates.Exit)
                        {
                            gameMgr.CloseThreads();
                            Exit();
                        }
                        else
                        {
                            if (gameState == GameStates.Run)
                            {
                                gameFade = true;
	                            SetLevelMusic();
                                Input.Controller.Copy();
                                gameMgr.ResumeGame();
                            }
	                        else
		                    if (gameState == GameStates.Sell)
		                    {
			                    gameFade = true;
		                    }
                        }
                    }
                    else
                    {
                        if (oldGameState != gameState)
                        {
                            optionsMenuScreen.Reset();
                        }
                        gameState = optionsMenuScreen.Update(gameTime, menuBase, currentPlayerIndex, this);
                        if (gameState == GameStates.Run)
                        {
                            Input.Controller.Copy();
                            gameMgr.ResumeGame();
                        }
                    }
                    break;
                case GameStates.Campaign :
                    if (oldGameState != gameState)
                    {
                        campaignScreen.Reset();
                    }
                    GameStates tmpState1 = gameState;
                    gameState = campaignScreen.Update(gameTime, menuBase);
                    this.CheckCampaignRestart(gameState, tmpState1);
                    break;
                case GameStates.ExitCampaign :
                    if (oldGameState != gameState)
                    {
                        campaignExitScreen.Reset();
                    }
                    gameState = campaignExitScreen.Update(gameTime, menuBase, menuBase.ScreenTextScale);
                    // Returning to Campaign from the exit prompt saves achievements and, outside
                    // arena mode, the checkpoint, when storage allows. It then marks no level as
                    // loaded.
                    if (gameState == GameStates.Campaign)
                    {
				        if (GameSettings.StorageOpen && !SaveScreen.SavingDisconnected)
				        {
					        SaveAchievements("dh_achievements.xml", GameSettings.Achievements);
					        if (! GameSettings.ArenaMode)
					        {
						        saveScreen.SaveCheckPoint(gameMgr.GetCheckPoint());
					        }
						}
				        GameSettings.LoadedFlag = false;
					}
                    break;
                case GameStates.LevelSelect :
                    if (oldGameState != gameState)
                    {
                        levelSelectScreen.Reset();
                    }
                    gameState = levelSelectScreen.Update(gameTime, menuBase);
                    break;
                case GameStates.StartIntro :
                    // Waits for the delay and a finished transition, then loads the level named
                    // intro and goes to LoadIntro. Until then the game manager keeps updating.
                    delayTimer -= (float)gameTime.ElapsedGameTime.TotalSeconds;
                    if (delayTimer <= 0 && modeTransition == 1.0f)
                    {
	                    fading = true;
                        gameState = GameStates.LoadIntro;
                        newLevelName = "intro";
                        gameMgr.Reset(false);
                        levelScreenStarted = false;
                        levelScreenCompleted = false;
                        StartLevelLoad(gameTime, levelName);
                        ResetIntro();
                    }
                    else
                    {
                        gameMgr.Update(gameTime);
                    }
                    break;
                case GameStates.LoadIntro :
                    // Once the intro level is loaded, its scene is initialized and the intro
                    // starts with a fade.
                    if (levelScreenCompleted && menuBase.DrawLogo <= 0 && menuBase.Drawbackground <= 0)
                    {
                        gameState = GameStates.Intro;
                        gameFade = true;
                        gameMgr.InitScene();
                    }
                    break;
                case GameStates.Intro :
                    // On the first frame the intro's sequence entity is enabled. The cast requires
                    // an entity named sequence that is a ScriptedSequence.
                    if (gameMgr.currentSequence == null)
                    {
                        ScriptedSequence tmpSeq = (ScriptedSequence)gameMgr.GetEntity("sequence");
                        tmpSeq.Enable();
                        gameMgr.currentSequence = tmpSeq;
                    }
                    gameMgr.Update(gameTime);
                    ChangeCue(15);
                    // introScreen.Update returns true when the intro is closed. The scene is then
                    // disabled, the campaign level is queued, and IntroDone waits half a second.
                    bool closed = introScreen.Update(gameTime, menuBase, gameMgr);
                    if (closed)
                    {
                        if (gameMgr.currentSequence != null)
                        {
                            gameMgr.currentSequence.DisableScene();
                        }
                        newLevelName = "demonhouse3";
                        gameState = GameStates.IntroDone;
                        gameFade = true;
						delayTimer = 0.5f;
						}
                    break;
				case GameStates.IntroDone :
						gameMgr.Update(gameTime);
						delayTimer -= (float)gameTime.ElapsedGameTime.TotalSeconds;
						// After the 0.5 s delay and a finished transition, loading starts with a
						// further 1 s delay.
						if (delayTimer <= 0 && modeTransition == 1.0f)
						{
	                       fading = true;
                           gameState = GameStates.StartLoading;
                           delayTimer = 1;
						}
					break;
				case GameStates.StartScene :
						// Starts the level's sequence entity if none is running, and moves to
						// Scene in the same frame.
						if (gameMgr.currentSequence == null)
						{
							gameMgr.currentSequence = (ScriptedSequence) gameMgr.GetEntity("sequence");
							gameMgr.currentSequence.Enable();
						}
	                    gameState = GameStates.Scene;
	                    break;
                case GameStates.Scene :
		                    gameMgr.Update (gameTime);
		                    // When the sequence has ended, or the intro screen closes it, play
		                    // resumes with the controller state copied and a one-second delay.
		                    if (gameMgr.currentSequence == null)
		                    {
			                    delayTimer = 1;
			                    gameFade = true;
			                    Input.Controller.Copy ();
			                    gameState = GameStates.Run;
			                    break;
		                    }
                        
                        closed = introScreen.Update(gameTime, menuBase, gameMgr);
                        if (closed)
                        {
                            delayTimer = 1;
                            Input.Controller.Copy();
                            gameState = GameStates.Run;
                            if (gameMgr.currentSequence != null && gameMgr.currentSequence.Enabled)
                                gameMgr.currentSequence.Disable();
                            gameMgr.currentSequence = null;
                        }
                        else
                        {
                            gameState = GameStates.Scene;
                        }
		                    break;
                case GameStates.Difficulty1 :
                    if (oldGameState != gameState)
                    {
                        difficultyScreen.Reset();
                    }
                    gameState = difficultyScreen.Update(gameTime, menuBase, gameState);
					CheckGameStart();
                    break;
                case GameStates.Difficulty1A :
                case GameStates.Difficulty2 :
                case GameStates.Difficulty3 :
                case GameStates.Difficulty4 :
                    // Remembers which choice was active, because difficultyScreen.Update replaces
                    // gameState.
                    difficultyState = gameState;
                    gameState = difficultyScreen.Update(gameTime, menuBase, gameState);
                    if (gameState == GameStates.StartLoading)
                    {
                        gameMgr.escapeKey = true;
                        GameSettings.ArenaMode = false;
                        delayTimer = 1f;
                        gameFade = true;
                        GameSettings.PlayerCount = 0;
                        gameMgr.ClearSplitScreen();
                        gameMgr.player[0].Reset(false, false);
                        // Each choice sets the level index, the level name and the upgrades. 1A
                        // starts level 0 and is the only one calling StartCampaign(true). 2 and 3
                        // start levels 1 and 2 with SetUpgrades 1 and 2. 4 loads the debug level
                        // at level 0.
                        switch (difficultyState)
                        {
                            case GameStates.Difficulty1A :
                                GameSettings.Level = 0;
                                newLevelName = "demonhouse3";
                                gameMgr.player[0].StartCampaign(true);
                                break;
                            case GameStates.Difficulty2 :
                                GameSettings.Level = 1;
                                newLevelName = "tunnels";
                                gameMgr.player[0].SetUpgrades(1);
                                gameMgr.player[0].StartCampaign(false);
                                break;
                            case GameStates.Difficulty3 :
                                GameSettings.Level = 2;
                                newLevelName = "colloseum";
                                gameMgr.player[0].SetUpgrades(2);
                                gameMgr.player[0].StartCampaign(false);
                                break;
                            case GameStates.Difficulty4 :
                                GameSettings.Level = 0;
                                newLevelName = AbductedGame.debugLevelName;
                                gameMgr.player[0].StartCampaign(false);
                                break;
                        }    
                    }
                    break;
                case GameStates.Arena :
                    gameState = arenaScreen.Update(gameTime, menuBase, gameState, menuBase.ScreenTextScale);
                    if (gameState == GameStates.StartLoading)
					{
		                gameMgr.escapeKey = true;
		                GameSettings.LoadedFlag = false;
		                levelScreenStarted = false;
						levelScreenCompleted = false;
						delayTimer = 1.0f;
						gameFade = true;
					
						// MapSelect 0 and 1 pick the two arena maps; any other value keeps the
						// previous newLevelName.
						switch (GameSettings.MapSelect)
						{
							case 0 :
							newLevelName = "arena1";
							break;
							case 1 :
							newLevelName = "arena4";
							break;
						}			
						
		                gameMgr.Reset(true);
                        GameSettings.ArenaMode = true;
		                gameMgr.player[0].Reset(true,true);
                        // A positive PlayerCount loads the second player and sets split screen;
                        // otherwise split screen is cleared.
                        if (GameSettings.PlayerCount > 0)
                        {
                            gameMgr.SetSplitScreen(GameSettings.ScreenSelect);
                            gameMgr.LoadPlayer(1, content);
                            gameMgr.player[1].Reset(true,true);
                        }
		                else
		                {
							gameMgr.ClearSplitScreen();
						}
					}
                    break;
                case GameStates.Options :
                    gameState = optionsMenuScreen.Update(gameTime, menuBase, currentPlayerIndex, this);
					if (gameState == GameStates.VideoConfirm)
					{
						videoConfirmScreen.Reset();
					}
					break;
				case GameStates.VideoConfirm :
					if (oldGameState != gameState)
					{
						videoConfirmScreen.Reset();
					}
	                gameState = videoConfirmScreen.Update(gameTime, menuBase, this, currentPlayerIndex);
                    break;
				case GameStates.ControllerOptions :
                    gameState = controllerOptionsScreen.Update(gameTime, menuBase, currentPlayerIndex);
                    break;
				case GameStates.ControllerConfig :
					gameState = controllerConfigScreen.Update(gameTime, menuBase, currentPlayerIndex, this);
                    break;
				case GameStates.CantBuy :
                case GameStates.CantBuy2 :
					gameState = buyErrorScreen.Update(gameTime, menuBase, gameState);
					CheckGameStart();
                    break;
                case GameStates.CanBuy :
                case GameStates.CanBuy2 :
                    gameState = buyScreen.Update(gameTime, menuBase, gameState);
                    CheckGameStart();
                    break;
                case GameStates.NewLevel :
                    gameMgr.PlaySoundEffects();
                    gameMgr.Recharge();
                    gameState = GameStates.StartLoading;
                    break;
                case GameStates.Dying :
	                // Dying lasts one frame: sounds stop and the died screen follows.
	                SoundManager.Stop();
	                gameState = GameStates.Died;
                    break;
                case GameStates.Died :
                    gameMgr.FinishPause();
                    gameState = diedScreen.Update(gameTime, menuBase);
                    // Returning to the main menu saves as the campaign exit does and clears the
                    // loaded flag. Choosing Run asks the game manager to restore the checkpoint.
                    if (gameState == GameStates.MainMenu)
                    {
		                gameFade = true;
				        if (GameSettings.StorageOpen && !SaveScreen.SavingDisconnected)
				        {
					        SaveAchievements("dh_achievements.xml", GameSettings.Achievements);
					        if (! GameSettings.ArenaMode)
					        {
						        saveScreen.SaveCheckPoint(gameMgr.GetCheckPoint());
					        }
						}
				        GameSettings.LoadedFlag = false;
					}
                    else if (gameState == GameStates.Run)
                    {
	                    gameFade = true;
                        Input.Controller.Copy();
                        gameMgr.RequestRestore = true;
                    }
                    break;
				case GameStates.Loosing :
						// Fades to black at half speed. fadeAmount grows by dt/2, so going from 0
						// to 1 takes two seconds; then Lost is shown and achievements are saved.
						fadeAmount += (float)gameTime.ElapsedGameTime.TotalSeconds / 2;
						if (fadeAmount >= 1.0f)
						{
							GameSettings.LoadedFlag = false;
							gameState = GameStates.Lost;
					        SaveAchievements("dh_achievements.xml", GameSettings.Achievements);
							fading = true;
							ChangeCue(45);
							gameMgr.FinishPause();
						}

						break;
				case GameStates.Lost :
				case GameStates.ArenaDemo :
						// The black overlay clears at four times speed, 0.25 s from 1 to 0, while
						// the lost screen runs.
						if (fadeAmount > 0)
	                        fadeAmount -= (float)gameTime.ElapsedGameTime.TotalSeconds * 4;
			            GameSettings.LoadedFlag = false;
			            ChangeCue(45);
			            gameState = lostScreen.Update(gameTime, gameMgr.player, menuBase, gameState, this);

					if (gameState == GameStates.Exit)
						{
							gameMgr.CloseThreads();
							Exit();
						}
	                    else if (gameState == GameStates.Restart)
	                    {
		                    gameMgr.ClearMessages();
		                    WeaponProjectile.ClearProjectiles(gameMgr);
		                    SetLevelMusic();
		                    gameMgr.RestoreCheckPoint();
		                    gameFade = true;
		                    Input.Controller.Copy ();
		                    gameState = GameStates.Run;
		                    gameMgr.ClearUpgrade();
                            break;
                        }
	                    else if (gameState == GameStates.MainMenu)
	                    {
		                    gameMgr.ClearMessages ();
		                    WeaponProjectile.ClearProjectiles (gameMgr);
		                    gameState = GameStates.MainMenu;
		                    gameMgr.ClearUpgrade ();
		                    playerInfo [1].playerEnabled = false;
	                    }
	                    else if (gameState == GameStates.LoadCheckPoint)
	                    {
		                    CheckCampaignRestart(gameState, currentGameState);
	                    }
		                break;
                case GameStates.Finishing :
                    gameMgr.Update(gameTime);
                    // Plays the closing sequence. Once the game manager clears it, the game
                    // returns to the main menu.
                    if (gameMgr.currentSequence == null)
                    {
                        delayTimer = 1;
                        gameFade = true;
                        gameState = GameStates.MainMenu;
                    }
                    else
                    {
                        closed = introScreen.Update(gameTime, menuBase, gameMgr);
                        if (closed)
                        {
                            if (gameMgr.currentSequence != null && gameMgr.currentSequence.Enabled)
                            {
                                gameMgr.currentSequence.Disable();
                            }
                        }
                        else
                        {
                            gameState = GameStates.Finishing;
                        }
                    }
                    break;
                case GameStates.Completing :
                    // Fades to black in one second, then saves achievements and shows the
                    // completion screen.
                    fadeAmount += (float)gameTime.ElapsedGameTime.TotalSeconds;
                    if (fadeAmount >= 1.0f)
                    {
	                    SaveAchievements("dh_achievements.xml", GameSettings.Achievements);
						fadeAmount = 1.0f;
						gameState = GameStates.Completed;
					}
				break;

				case GameStates.Finished :
						ChangeCue(45);
						gameMgr.currentSequence = null;
						// The overlay fades out at four times speed. The main menu follows,
						// without a transition, once it reaches zero.
						fadeAmount -= (float)gameTime.ElapsedGameTime.TotalSeconds * 4;
						if (fadeAmount <= 0)
						{
							fadeAmount = 0;
							fading = true;
							gameState = GameStates.MainMenu;
						}
						levelScreenStarted = false;
						GameSettings.LoadedFlag = false;
                    break;
				case GameStates.Completed :
				case GameStates.ArenaFinished :
						ChangeCue(45);
						// The overlay clears while the done screen runs. Exit stops the game
						// manager's threads before exiting.
						fadeAmount -= (float)gameTime.ElapsedGameTime.TotalSeconds * 4;
						if (fadeAmount < 0)
							fadeAmount = 0;

						GameSettings.LoadedFlag = false;
                    gameState = doneScreen.Update(gameTime, menuBase, gameState);
					levelScreenStarted = false;
                    if (gameState == GameStates.Exit)
                    {
                        gameMgr.CloseThreads();
                        Exit();
                    }
					else if (gameState == GameStates.MainMenu)
					{
						gameMgr.escapeKey = true;
					}
			        break;
		        case GameStates.Upgrade :
		            // Upgrade lasts one frame: play resumes with the controller state copied and
		            // level music.
		            gameState = GameStates.Run;
                    if (gameState == GameStates.Run)
                    {
						Input.Controller.Copy();
		                SetLevelMusic();
	                }
	                else
		                ChangeCue(45);
                    break;
                case GameStates.Run :
                    // Clears any leftover overlay at five times speed, 0.2 s from 1. It also sets
                    // LoadedFlag, which the main menu receives.
                    if (fadeAmount > 0)
                    {
                        fadeAmount -= (float)gameTime.ElapsedGameTime.TotalSeconds * 5;
                        if (fadeAmount < 0)
                        {
                            fadeAmount = 0;
                        }
                    }
                    GameSettings.LoadedFlag = true;
                    // wasRunning lets the game manager keep updating during later outgoing
                    // transitions.
                    wasRunning = true;
                    gameMgr.Update(gameTime);
                    break;
            }

			// Ramps cueVolume. Starting rises by 4 per second, reaching 1 in 0.25 s, and then
			// becomes Playing. Ending falls to 0 and then goes back to Starting.
			switch(cueState)
			{
				case CueState.Idle :
					break;
				case CueState.Starting :
					cueVolume += (float)gameTime.ElapsedGameTime.TotalSeconds * 4;
					if (cueVolume > 1)
					{
						cueVolume = 1;
						cueState = CueState.Playing;
					}
					break;
				case CueState.Ending :
					cueVolume -= (float)gameTime.ElapsedGameTime.TotalSeconds * 4;
					if (cueVolume < 0)
					{
						cueVolume = 0;
						cueState = CueState.Starting;
					}
					break;
			}
			
			// Volumes are percentages, applied only when they differ from the value applied last.
			if (GameSettings.oldEffectsVolume != GameSettings.EffectsVolume)
			{
				SoundEffect.MasterVolume = GameSettings.EffectsVolume / 100f;
				GameSettings.oldEffectsVolume = GameSettings.EffectsVolume;
			}

            if (GameSettings.oldMusicVolume != GameSettings.MusicVolume)
			{
				musicCategory.SetVolume(GameSettings.MusicVolume / 100f);
				GameSettings.oldMusicVolume = GameSettings.MusicVolume;
			}

            // A change without fading starts a transition: the previous state becomes
            // transGameState, and modeTransition goes negative so Draw fades it out. From a
            // settled 1 it becomes -1. A change part-way in, say at 0.4, becomes -0.4, so the
            // fade-out starts where the fade-in stopped. A change while already negative restarts
            // at 0.
            if (currentGameState != gameState && ! fading)
            {
                transGameState = currentGameState;
	            if (modeTransition < 0)
	            {
					modeTransition = 0;
			    } else
			    if (modeTransition < 1)
	            {
					modeTransition = - modeTransition;
			    }
				else
				{
					modeTransition = -1f;
				}
			} else
			if (gameFade)
			{
				modeTransition += (float)gameTime.ElapsedGameTime.TotalSeconds * 4;
			} else
			{
				modeTransition += (float)gameTime.ElapsedGameTime.TotalSeconds * 4 * 2;
			}
			
			if (modeTransition > 1)
			{
				modeTransition = 1;
			}

			// Kept for the next frame's check of whether a state is newly entered.
			oldGameState = currentGameState;
            base.Update(gameTime);
        }

		/// <summary>
		/// Draws the black texture over the whole screen rectangle, with alpha set from fadeAmount
		/// clamped to 0..1. For example, 0.5 gives alpha 127 and 1 gives full black.
		/// </summary>
		public void DrawFade(float fadeAmount)
		{
			spriteBatch.Begin();
			{
				Rectangle rectangle = new Rectangle();
				rectangle.Width = black.Width;
				rectangle.Height = black.Height;
				Color color = Color.White;
				
				if (fadeAmount > 1.0f)
				{
					fadeAmount = 1.0f;
				} else
				if (fadeAmount < 0.0f)
				{
					fadeAmount = 0.0f;
				}
				color.A = (byte)(fadeAmount * 255);
				spriteBatch.Draw(black, GameSettings.ScreenRect, rectangle, color );
			}
			spriteBatch.End();
		}

	    /// <summary>
	    /// Strength of the overlay drawn over everything at the end of Draw. Loosing, Completing,
	    /// Lost, Finished and Run change it inside Update.
	    /// </summary>
	    public float FadeAmount
		{
			get { return fadeAmount; }
			set { fadeAmount = value; }
		}

		/// <summary>
		/// Rebuilds screen-size state after a device reset. It sets the text scale to viewport
		/// height over 720, capped at 1 (562/720 is about 0.78), and refreshes the screen rectangle
		/// with a fixed 2 percent title-safe inset. It also captures the default viewport and
		/// creates a new SpriteBatch, then lets the game and screen managers adapt.
		/// </summary>
		private void ResetScreen()
		{
	        menuBase.ScreenTextScale = (float)Math.Min(graphics.Viewport.Height / 720f, 1.0f);

	        GameSettings.ScreenRect.X = graphics.Viewport.X;
	        GameSettings.ScreenRect.Y = graphics.Viewport.Y;
	        GameSettings.ScreenRect.Width = graphics.Viewport.Width;
	        GameSettings.ScreenRect.Height = graphics.Viewport.Height;
	        GameSettings.TitleSafeArea.X = (int)(graphics.Viewport.Width * 0.02f);
	        GameSettings.TitleSafeArea.Y = (int)(graphics.Viewport.Height * 0.02f);
	        GameSettings.TitleSafeArea.Width = (int)(graphics.Viewport.Width * 0.96f);
            GameSettings.TitleSafeArea.Height = (int)(graphics.Viewport.Height * 0.96f);
			defaultViewport = this.GraphicsDevice.Viewport;
			spriteBatch.Dispose();
			spriteBatch = new SpriteBatch(graphics);
			gameMgr.SetResolution();
            screenMgr.ClearSplitScreen();

			graphicsManager.GraphicsDevice.SamplerStates[2] = SamplerState.LinearClamp;
			graphicsManager.GraphicsDevice.SamplerStates[2] = SamplerState.PointClamp;
		}

        Texture2D black;

		Texture2D titleSafe;

		/// <summary>
		/// Set by PushGameState. It makes Update push the current state before applying the queued
		/// one.
		/// </summary>
		bool pushFlag;

		// This is used to display an error message if the input thread crashes.
		Exception UpdateThreadException;
		volatile bool displayException;
		volatile bool caughtException;


        /// <summary>
        /// Draws the game manager's achievement message in its own sprite batch, when the manager
        /// reports one as valid.
        /// </summary>
        public void DrawAchievementMessage(GameTime gameTime)
		{
			if (gameMgr.AchievementsValid)
			{
				spriteBatch.Begin();
				gameMgr.DrawAchievementMessage(menuBase, spriteBatch, gameTime, menuBase.ScreenTextScale);
				spriteBatch.End();
			}
		}


        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime)
        {
			// After a device reset, drawing is replaced by a black clear until disableDraw runs
			// out. The frame on which it drops below zero rebuilds screen state through
			// ResetScreen.
			if (disableDraw > 0)
			{
				disableDraw -= (float)gameTime.ElapsedGameTime.TotalSeconds;
				if (disableDraw < 0)
				{
					ResetScreen();
				}
				graphics.Clear (Color.Black);
				return;
			}

			// Restores the full viewport, and from now on Update may run its state logic.
			graphics.Viewport = defaultViewport;
			drawWait = false;

			// Draw the exception message, if we've crashed.
            if (displayException)
            {
                base.GraphicsDevice.Clear(Color.Black);

                spriteBatch.Begin();

                Vector2 position = new Vector2(base.GraphicsDevice.Viewport.TitleSafeArea.X, base.GraphicsDevice.Viewport.TitleSafeArea.Y);
                string text = UpdateThreadException.ToString();
                // Wraps the exception text at the number of digit widths that fit the screen,
                // minus 3. For a 1280-pixel screen and a 16-pixel digit, a break is inserted every
                // 77 characters.
                int charsPerDisplayLine = (int)(GameSettings.ScreenRect.Width / hudFont.MeasureString("0").X) - 3;

                for (int i = charsPerDisplayLine; i < text.Length; i += charsPerDisplayLine)
                {
	                text = text.Insert(i, "-\r\n  ");
                }

                // Draw the text.
				spriteBatch.DrawString(hudFont, text, position, Color.White);

                // Two lines above the bottom of the title-safe area: a request to report the
                // error, then the exit hint.
                position = new Vector2(base.GraphicsDevice.Viewport.TitleSafeArea.X, base.GraphicsDevice.Viewport.Height - base.GraphicsDevice.Viewport.TitleSafeArea.Y - 2 * hudFont.LineSpacing);

                spriteBatch.DrawString(hudFont, "Please send this info to support@gamestudio.example", position, Color.White);
				position.Y += hudFont.LineSpacing;
                spriteBatch.DrawString(hudFont, "Press B or [escape] to exit", position, Color.White);

                spriteBatch.End();

                return;
            }

            // A positive modeTransition draws the current state; a negative one draws the outgoing
            // state at the mirrored value. With gameFade the black overlay follows: alpha 1 +
            // modeTransition while fading out, so -1 is clear and 0 is black, then 1 -
            // modeTransition while fading in. gameFade is cleared once modeTransition reaches 1.
            if (modeTransition > 0)
            {
                DrawGame(gameTime, gameState, modeTransition, true);
			    if (gameFade && modeTransition < 1)
				    DrawFade(1 - modeTransition);
			    else
				    gameFade = false;

            } else
            {
                DrawGame(gameTime, transGameState, - modeTransition, true);
			    if (gameFade)
				    DrawFade(1 + modeTransition);

            }

            // Components draw above the state, and the fadeAmount overlay goes on top of
            // everything.
            base.Draw(gameTime);
	        if (fadeAmount > 0)
		        this.DrawFade(fadeAmount);
        }

        /// <summary>
        /// Draws one state, passing modeTransition to the screens as its 0..1 visibility. Most menu
        /// states first draw the shared background from screenMgr. Play states draw the game
        /// manager, loading states draw the loading screen, and the checkpoint and restart steps
        /// draw nothing. selected only matters for CanBuy, where false skips the background.
        /// </summary>
        public void DrawGame(GameTime gameTime, GameStates gameState, float modeTransition, bool selected)
        {
            // The text scale is capped at 1 for every screen.
            float screenScale = menuBase.ScreenTextScale;
            if (screenScale > 1.0f)
            {
                screenScale = 1.00f;
            }

            switch (gameState)
            {
                case GameStates.Start :
                screenMgr.Draw(gameTime);
                startScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale);
                break;
                case GameStates.MainMenu :
                screenMgr.Draw(gameTime);
                if (currentPlayerIndex == 0)
                {
                    menuScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale, gameState, GameSettings.LoadedFlag);
                }
		        else
		        {
		            optionsMenuScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale, gameState, currentPlayerIndex);
				}
                break;
                case GameStates.Campaign :
                screenMgr.Draw(gameTime);
                campaignScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale, gameState);
                break;
                case GameStates.ExitCampaign :
                screenMgr.Draw(gameTime);
                campaignExitScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale);
                break;
                case GameStates.Paused :
                screenMgr.Draw(gameTime);
                if (! GameSettings.ArenaMode)
                {
                    campaignPauseScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale, gameState, currentPlayerIndex);
                }
                else
                {
                    arenaPauseScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale, gameState, currentPlayerIndex);
                }

                break;
                case GameStates.LevelSelect :
                screenMgr.Draw(gameTime);
                levelSelectScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale, gameState);
                break;
                case GameStates.Credits :
                screenMgr.Draw(gameTime);
                creditsScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale);
                break;
		        case GameStates.Achievements :
			        screenMgr.Draw(gameTime);
	                achievementsScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale, this);
		        break;
                case GameStates.Leaderboard :
			        screenMgr.Draw(gameTime);
	                leaderboardScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale);
		        break;
				case GameStates.CantBuy :
				case GameStates.CantBuy2 :
                    screenMgr.Draw(gameTime);
                    buyErrorScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale);
				break;
				case GameStates.CanBuy :
				case GameStates.CanBuy2 :
                    if (selected) screenMgr.Draw(gameTime);
				    buyScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale);
				break;
				case GameStates.Sell :
                screenMgr.Draw(gameTime);
                sellScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale);
	        break;
				case GameStates.Completed :
				case GameStates.ArenaFinished :
	                doneScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale, gameState);
                break;
				case GameStates.Upgrade :
					// The upgrade screen is drawn over the running game for the player in
					// upgradePlayerIndex, with game messages on top.
					gameMgr.Draw(gameTime, screenScale);
	                upgradeScreen.Draw(gameTime, graphics, spriteBatch, menuBase, modeTransition,
			                screenScale, GameSettings.Level, gameMgr, gameMgr.player[upgradePlayerIndex], upgradePlayerIndex);
					gameMgr.DrawGameMessages(gameTime, screenScale, true);
				break;
				case GameStates.Controls :
                    controlsScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale, this.currentPlayerIndex);
				break;
			
                case GameStates.StartIntro :
                case GameStates.LoadIntro :
		            menuBase.DrawLoadingScreen(gameTime, graphics, spriteBatch, screenScale, AbductedGame.LoadingStage, null, gameMgr);

			        // Once the transition has settled, each frame of this state sleeps 100 ms, so
			        // drawing runs at about ten frames a second at most.
			        if (modeTransition == 1)
				        Thread.Sleep(100);
                break;
                case GameStates.Intro :
	                gameMgr.Draw(gameTime, screenScale);
                break;
                case GameStates.StartScene :
                case GameStates.Scene :
			        gameMgr.Draw(gameTime, screenScale);
		        break;
                case GameStates.Difficulty1 :
                case GameStates.Difficulty1A :
                case GameStates.Difficulty2 :
                case GameStates.Difficulty3 :
                case GameStates.Difficulty4 :
			    screenMgr.Draw(gameTime);
                difficultyScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale, gameState);
                break;
            case GameStates.Signin :
            case GameStates.Signin2 :
            case GameStates.Signin3 :
            case GameStates.OpenSave :
            case GameStates.OpenSave2 :
            case GameStates.Finished :
                screenMgr.Draw(gameTime);
                break;
			case GameStates.SkipSave :
            case GameStates.SkipSave2 :
            case GameStates.SkipSave3 :
                screenMgr.Draw(gameTime);
                skipSavescreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale);
                break;
            case GameStates.RemoveSave :
                screenMgr.Draw(gameTime);
                removeSavescreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale);
                break;
	        case GameStates.TrialScreen :
                screenMgr.Draw(gameTime);
                trialScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale);
                break;
	        case GameStates.Arena :
		        screenMgr.Draw(gameTime);
	            arenaScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale, gameState);
		        break;                            
			case GameStates.Options :
                screenMgr.Draw(gameTime);
			    optionsMenuScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale, gameState, currentPlayerIndex);
			break;
			case GameStates.VideoConfirm :
                screenMgr.Draw(gameTime);
			    videoConfirmScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale);
			break;
			case GameStates.ControllerOptions :
                screenMgr.Draw(gameTime);
			    controllerOptionsScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale, gameState, currentPlayerIndex);
			break;
			case GameStates.ControllerConfig :
                screenMgr.Draw(gameTime);
			    controllerConfigScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale, gameState, currentPlayerIndex);
			break;
            case GameStates.Dying :
            case GameStates.Died :
			gameMgr.Draw(gameTime, screenScale);
			
				diedScreen.Draw(gameTime, spriteBatch, menuBase, modeTransition, screenScale);
			break;
            case GameStates.Lost :
            case GameStates.ArenaDemo :
			        screenMgr.Draw(gameTime);
			lostScreen.Draw(gameTime, gameMgr.player, gameMgr.enemyArenaManager, spriteBatch, menuBase, modeTransition, screenScale, gameState);
			break;
            case GameStates.StartLoading :
            case GameStates.Loading :
            case GameStates.LoadDone :
            case GameStates.Starting :
            case GameStates.IntroDone :
            case GameStates.NewLevel :
                // Same as the intro load, but with the hint lines in LoadMessage. After the
                // transition settles, each frame sleeps 100 ms.
                menuBase.DrawLoadingScreen(gameTime, graphics, spriteBatch, screenScale, AbductedGame.LoadingStage, LoadMessage, gameMgr);
						if (modeTransition == 1)
							Thread.Sleep(100);
                break;
            case GameStates.Run :
            case GameStates.RunScene :
            case GameStates.Finishing :
			case GameStates.Completing :
            case GameStates.Loosing :
	            gameMgr.Draw(gameTime, screenScale);
            break;
			
            case GameStates.LoadCheckPoint :
            case GameStates.SaveCheckPoint :
            case GameStates.Restart :
            case GameStates.Reload :
            case GameStates.Brightness :
            break;
            }
        }

		/// <summary>
		/// True until the first Draw. Update waits for it before running any state logic.
		/// </summary>
		bool drawWait = true;

		/// <summary>
		/// Seconds of blank drawing left after a device reset.
		/// </summary>
		float disableDraw = 0;

        bool FastFrames;

        /// <summary>
        /// Snapshot taken by SaveResolutionSettings and put back by RestoreResolutionSettings.
        /// </summary>
        int OldFullScreenSetting;
        int OldResolution;

    }

}
