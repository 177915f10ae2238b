/*
 * Drives the menu screens and some in-game flows by writing input state straight into Input's
 * private fields, or into MonoGame's keyboard list, and then checking the GameStates that each
 * Update returns. The constructor resets the static state the tests share (player one on the
 * keyboard, controller settings, trial mode, settings flags), because xUnit builds a new instance
 * for each test. Tests that need the graphics device or a loaded level run their body through
 * GameThread.Run on the shared game. They undo what they change in finally blocks, so a failing
 * assertion does not leave the next test in another state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Abducted.Tests
{
    /// <summary>
    /// The menus driven with the keyboard: a key press is put into Input.Controller's keyboard states
    /// (what Input.Update would read) before a screen's Update.
    /// </summary>
    [Collection("Screens")]
    public partial class ScreenTests
    {
        /// <summary>
        /// One 1/60 s frame at zero total time, passed to every Update.
        /// </summary>
        static readonly GameTime frame = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0));
        /// <summary>
        /// Built once on first use and shared by all instances; two bytes are one 16-bit mono
        /// sample.
        /// </summary>
        static readonly Lazy<SoundEffect> sound = new Lazy<SoundEffect>(() => new SoundEffect(new byte[2], 22050, AudioChannels.Mono));
        readonly MenuBase menuBase = new MenuBase();

        public ScreenTests()
        {
            // The new Input is built only for what its constructor does, since the result is
            // dropped.
            new Input(new GameServiceContainer());
            for (int i = 0; i < 4; i++)
                GameSettings.controllerSettings[i] = new ControllerSettings();
            // Player one uses the keyboard and is enabled, so the simulated key presses are read
            // as that player's input.
            AbductedGame.playerInfo[0] = new AbductedGame.PlayerInfo { playerController = AbductedGame.PlayerController.KeyBoard, playerEnabled = true };
            menuBase.menuSelectSound = menuBase.menuChangeSound = sound.Value;
            // Trial mode is on by default; tests that need a bought game turn it off themselves.
            Guide.SimulateTrialMode = true;
            GameSettings.LoadedFlag = false;
            GameSettings.StorageOpen = false;
        }

        static void SetField(object target, string name, object value)
        {
            // Looks the field up on the runtime type; a wrong name makes GetField return null, so
            // SetValue then throws.
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        /// <summary>Runs update with key just pressed, then releases it.</summary>
        static T Press<T>(Keys key, Func<T> update)
        {
            // With the old state empty and the new state holding the key, the key counts as
            // pressed on this update only.
            SetField(Input.Controller, "oldKeyboardState", new KeyboardState());
            SetField(Input.Controller, "keyState", new KeyboardState(key));
            T result = update();
            // Only the current state is cleared, so both states are empty afterwards and a later
            // plain Update sees no key at all.
            SetField(Input.Controller, "keyState", new KeyboardState());
            return result;
        }

        [Fact]
        public void StartScreen_EnterMakesTheKeyboardPlayerOne()
        {
            StartScreen start = new StartScreen();
            // Clears the constructor's player setup, so it is the screen that must assign the
            // keyboard.
            AbductedGame.playerInfo[0] = new AbductedGame.PlayerInfo();

            Assert.Equal(AbductedGame.GameStates.Start, start.Update(frame, menuBase));
            Assert.Equal(AbductedGame.GameStates.MainMenu, Press(Keys.Enter, () => start.Update(frame, menuBase)));
            Assert.Equal(AbductedGame.PlayerController.KeyBoard, AbductedGame.playerInfo[0].playerController);
            Assert.True(AbductedGame.playerInfo[0].playerEnabled);
        }

        [Fact]
        public void ArenaPause_SkipsBuyWhenBoughtAndGoesBackToTheGame()
        {
            ArenaPauseScreen pause = new ArenaPauseScreen();
            pause.Reset();
            // With trial mode off, five Down presses from the reset selection reach the entry that
            // Enter turns into ExitGame.
            Guide.SimulateTrialMode = false;

            for (int i = 0; i < 5; i++)
                Assert.Equal(AbductedGame.GameStates.Paused, Press(Keys.Down, () => pause.Update(frame, menuBase, 0)));
            Assert.Equal(AbductedGame.GameStates.ExitGame, Press(Keys.Enter, () => pause.Update(frame, menuBase, 0)));
            Assert.Equal(AbductedGame.GameStates.Run, Press(Keys.Escape, () => pause.Update(frame, menuBase, 0)));
        }

        [Fact]
        public void Options_ChangesAVolumeAndOpensControllerOptions()
        {
            OptionsMenuScreen options = new OptionsMenuScreen(null);
            options.Reset();
            GameSettings.MusicVolume = 50;
            GameSettings.FullScreenResolutions = new[] { new GameSettings.Resolutions(640, 480, false) };

            // One Right press moves the music volume from 50 to 60.
            Assert.Equal(AbductedGame.GameStates.Options, Press(Keys.Right, () => options.Update(frame, menuBase, 0, null)));
            Assert.Equal(60, GameSettings.MusicVolume);
            for (int i = 0; i < 7; i++)
                Press(Keys.Down, () => options.Update(frame, menuBase, 0, null));
            Assert.Equal(AbductedGame.GameStates.ControllerOptions, Press(Keys.Enter, () => options.Update(frame, menuBase, 0, null)));
        }

        /// <summary>Needs a display (SDL window and GL device, e.g. under Xvfb).</summary>
        [Fact]
        public void VideoConfirm_KeepsOrRestoresTheAppliedResolution()
        {
            Assert.NotNull(GameThread.GameMgr);
            // Runs the body on the game thread, because it uses the game's graphics manager and
            // device.
            GameThread.Run(KeepsOrRestoresTheAppliedResolution);
        }

        void KeepsOrRestoresTheAppliedResolution()
        {
            // the loaded game: a second Game's GL context takes over this thread's GL calls
            AbductedGame game = GameThread.Game;
            GameSettings.FullScreenResolutions = new[] { new GameSettings.Resolutions(640, 480, false), new GameSettings.Resolutions(800, 600, false) };
            // Both indices start at 0, the 640×480 entry, so the run can later check that a choice
            // went back to 0 or on to 1.
            GameSettings.Resolution = 0;
            GameSettings.FullScreenSelect = 0;
            OptionsMenuScreen options = new OptionsMenuScreen(game);
            VideoConfirmScreen confirm = new VideoConfirmScreen();
            // Gives the confirm screen the two buttons it needs, since its content is never loaded
            // here.
            SetField(confirm, "yesButton", new Button("Yes"));
            SetField(confirm, "noButton", new Button("No"));

            // Applies the next resolution: four Down presses, Right to move from entry 0 to entry
            // 1 (800×600), two more Down presses, then Enter, which returns VideoConfirm.
            Func<AbductedGame.GameStates> apply = () =>
            {
                options.Reset();
                for (int i = 0; i < 4; i++)
                    Press(Keys.Down, () => options.Update(frame, menuBase, 0, game));
                Press(Keys.Right, () => options.Update(frame, menuBase, 0, game));
                Press(Keys.Down, () => options.Update(frame, menuBase, 0, game));
                Press(Keys.Down, () => options.Update(frame, menuBase, 0, game));
                return Press(Keys.Enter, () => options.Update(frame, menuBase, 0, game));
            };

            Assert.Equal(AbductedGame.GameStates.VideoConfirm, apply());
            // The new width is applied before it is confirmed, while GameSettings.Resolution is
            // still 0.
            Assert.Equal(800, game.graphicsManager.PreferredBackBufferWidth);
            // A minimal selectFont on the game's device: one 1×1 glyph for a space, which is also
            // the default character.
            menuBase.selectFont = new SpriteFont(new Texture2D(game.GraphicsDevice, 1, 1), new List<Rectangle> { new Rectangle(0, 0, 1, 1) },
                new List<Rectangle> { new Rectangle(0, 0, 1, 1) }, new List<char> { ' ' }, 1, 0, new List<Vector3> { Vector3.One }, ' ');
            confirm.Reset();
            // Escape on the confirm screen returns to Options and puts back entry 0 and its 640
            // width.
            Assert.Equal(AbductedGame.GameStates.Options, Press(Keys.Escape, () => confirm.Update(frame, menuBase, game, 0)));
            Assert.Equal(0, GameSettings.Resolution);
            Assert.Equal(640, game.graphicsManager.PreferredBackBufferWidth);

            Assert.Equal(AbductedGame.GameStates.VideoConfirm, apply());
            confirm.Reset();
            // Enter keeps the applied entry, so Resolution becomes 1.
            Assert.Equal(AbductedGame.GameStates.Options, Press(Keys.Enter, () => confirm.Update(frame, menuBase, game, 0)));
            Assert.Equal(1, GameSettings.Resolution);
        }

        [Fact]
        public void Leaderboard_GoesBackToTheMainMenu()
        {
            LeaderboardScreen leaderboard = new LeaderboardScreen();

            Assert.Equal(AbductedGame.GameStates.Leaderboard, leaderboard.Update(frame, menuBase, null));
            Assert.Equal(AbductedGame.GameStates.MainMenu, Press(Keys.Escape, () => leaderboard.Update(frame, menuBase, null)));
        }

        [Fact]
        public void BuyError_ReturnsToTheMenuOrGoesOnWithTheTrial()
        {
            BuyErrorScreen buyError = new BuyErrorScreen();
            // Pushes Paused onto menuBase's state stack; after a CantBuy error, Enter returns this
            // pushed state, while after CantBuy2 it goes on to StartIntro.
            menuBase.PushState(AbductedGame.GameStates.Paused);

            Assert.Equal(AbductedGame.GameStates.Paused, Press(Keys.Enter, () => buyError.Update(frame, menuBase, AbductedGame.GameStates.CantBuy)));
            Assert.Equal(AbductedGame.GameStates.StartIntro, Press(Keys.Enter, () => buyError.Update(frame, menuBase, AbductedGame.GameStates.CantBuy2)));
        }

        [Fact]
        public void RemoveSave_GoesOnWithoutSavesOrSelectsStorageAgain()
        {
            RemoveSave removed = new RemoveSave();
            menuBase.PushState(AbductedGame.GameStates.Paused);

            // While player one is not signed in, Space leads to Signin; once signed in, Space
            // leads to OpenSave instead, and Enter returns the pushed Paused state.
            Assert.Equal(AbductedGame.GameStates.Signin, Press(Keys.Space, () => removed.Update(frame, menuBase, AbductedGame.GameStates.RemoveSave)));
            AbductedGame.playerInfo[0].signedIn = true;
            Assert.Equal(AbductedGame.GameStates.OpenSave, Press(Keys.Space, () => removed.Update(frame, menuBase, AbductedGame.GameStates.RemoveSave)));
            Assert.Equal(AbductedGame.GameStates.Paused, Press(Keys.Enter, () => removed.Update(frame, menuBase, AbductedGame.GameStates.RemoveSave)));
        }

        [Fact]
        public void SaveSettings_RestoresACopyNotTheLiveArrays()
        {
            SaveSettings saved = new SaveSettings();
            GameSettings.Brightness = 30;
            GameSettings.InvertY[0] = false;
            // Takes the snapshot at Brightness 30 and InvertY false; the live values then become
            // 80 and true, and the restore must bring back 30 and false.
            saved.GetSettings();
            GameSettings.Brightness = 80;
            GameSettings.InvertY[0] = true;

            saved.RestoreSettings();
            Assert.Equal(30, GameSettings.Brightness);
            Assert.False(GameSettings.InvertY[0]);
        }

        /// <summary>The player dies in the loaded level; the game's Update runs the died screen and its fade with the level behind it.</summary>
        [Fact]
        public void Died_LoadsTheCheckPointOrGoesDownToTheMainMenu()
        {
            GameMgr mgr = GameThread.GameMgr;
            GameThread.Run(() =>
            {
                AbductedGame game = GameThread.Game;
                PlayerModel player = mgr.player[0];
                // Each call runs one game frame and returns the state the game is then in.
                Func<AbductedGame.GameStates> play = () => GameThread.Frame(frame);
                Func<AbductedGame.GameStates> die = () =>
                {
                    game.SetGameState(AbductedGame.GameStates.Run, 0, false);
                    play();
                    player.Kill();
                    // Dying takes some frames; up to 600 are run before the returned state is
                    // checked.
                    for (int i = 0; i < 600 && game.GameState != AbductedGame.GameStates.Died; i++)
                        play();
                    return game.GameState;
                };
                try
                {
                    // Records a checkpoint before the first death, so Enter on the died screen has
                    // a state to load.
                    mgr.SetCheckPoint();
                    Assert.Equal(AbductedGame.GameStates.Died, die());
                    // Enter on the died screen returns to Run, and the player comes back with
                    // health above zero.
                    Assert.Equal(AbductedGame.GameStates.Run, Press(Keys.Enter, play));
                    for (int i = 0; i < 600 && mgr.RequestRestore; i++)     // the restore waits for the zombie thread to pause
                    {
                        Assert.Equal(AbductedGame.GameStates.Run, play());
                        System.Threading.Thread.Sleep(1);
                    }
                    // 120 more frames check that the game stays in Run after the restore.
                    for (int i = 0; i < 120; i++)
                        Assert.Equal(AbductedGame.GameStates.Run, play());
                    Assert.True(player.Health > 0);

                    Assert.Equal(AbductedGame.GameStates.Died, die());
                    // Down and then Enter on the second death goes to the main menu, where the
                    // game then stays.
                    Press(Keys.Down, play);
                    Assert.Equal(AbductedGame.GameStates.MainMenu, Press(Keys.Enter, play));
                    for (int i = 0; i < 120; i++)
                        Assert.Equal(AbductedGame.GameStates.MainMenu, play());
                }
                finally
                {
                    // Runs even when an assertion throws, so the shared GameMgr goes to the next
                    // test through NewCampaign.
                    GameThread.NewCampaign(mgr);
                }
            });
        }

        /// <summary>Runs update with key held down on the keyboard (as SDL's key events leave it), then releases it.</summary>
        static T Hold<T>(Keys key, Func<T> update)
        {
            // MonoGame's Keyboard keeps the keys that are down in this private static list, so
            // adding to it is read as a held key by any Input that reads the keyboard itself; the
            // finally removes it again.
            List<Keys> keys = (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            keys.Add(key);
            try { return update(); }
            finally { keys.Remove(key); }
        }

        [Fact]
        public void Intro_EscapeOnNewGamesIntroSkipsToTheFirstLevel()
        {
            GameMgr mgr = GameThread.GameMgr;
            GameThread.Run(() =>
            {
                AbductedGame game = GameThread.Game;
                // Each tick advances the game through GameThread.Tick and returns its state.
                Func<AbductedGame.GameStates> tick = () => GameThread.Tick(tenth);
                try
                {
                    // the game's own input, past the start's logo and loading screen, on the trial screen that New Game shows
                    Input.Controller = (Input)typeof(AbductedGame).GetField("inputController", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game);
                    game.menuBase.DrawLogo = game.menuBase.Drawbackground = 0;
                    game.SetGameState(AbductedGame.GameStates.SkipSave3, 0, true);
                    // Waits up to 20 ticks for SkipSave3 to take effect.
                    for (int i = 0; i < 20 && tick() != AbductedGame.GameStates.SkipSave3; i++) { }
                    for (int i = 0; i < 10; i++)      // the fade into each screen
                        Assert.Equal(AbductedGame.GameStates.SkipSave3, tick());
                    // Holding Enter on that screen starts the intro.
                    Assert.Equal(AbductedGame.GameStates.StartIntro, Hold(Keys.Enter, tick));
                    // Every wait below is capped, so a flow that never reaches its state fails an
                    // assertion rather than hanging.
                    for (int i = 0; i < 300 && tick() != AbductedGame.GameStates.Intro; i++)
                        System.Threading.Thread.Sleep(10);
                    // The intro's camera is enabled when the level's thread shows the intro's
                    // first page.
                    PointViewControl introCamera = (PointViewControl)mgr.GetEntity("camera0");
                    for (int i = 0; i < 300 && !introCamera.Enabled; i++)     // the level's thread shows the intro's first page
                    {
                        Assert.Equal(AbductedGame.GameStates.Intro, tick());
                        System.Threading.Thread.Sleep(10);
                    }
                    // Escape during the intro returns IntroDone, and the game then goes on to Run
                    // in the first level.
                    Assert.Equal(AbductedGame.GameStates.IntroDone, Hold(Keys.Escape, tick));
                    for (int i = 0; i < 400 && tick() != AbductedGame.GameStates.Run; i++)
                        System.Threading.Thread.Sleep(10);
                    Assert.Equal("demonhouse3", game.currentLevelName);
                    for (int i = 0; i < 10; i++)      // the fade into the level
                        Assert.Equal(AbductedGame.GameStates.Run, tick());
                }
                finally
                {
                    GameThread.NewCampaign(mgr);
                }
            });
        }

        /// <summary>Runs update with the left mouse button just pressed at a point in the window, then releases it.</summary>
        static T Click<T>(Point at, Func<T> update)
        {
            // Released in the old state and pressed in the new one, at the same point, is a fresh
            // left click.
            SetField(Input.Controller, "oldMouseState", new MouseState(at.X, at.Y, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            SetField(Input.Controller, "mouseState", new MouseState(at.X, at.Y, 0, ButtonState.Pressed, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            T result = update();
            // The old state takes the pressed state, so the next update sees the button held
            // rather than clicked again.
            SetField(Input.Controller, "oldMouseState", Input.Controller.GetType().GetField("mouseState", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Input.Controller));
            return result;
        }

        [Fact]
        public void MainMenuAndDifficulty_AClickPicksOnlyTheItemUnderTheMouse()
        {
            Assert.NotNull(GameThread.GameMgr);
            GameThread.Run(() =>
            {
                AbductedGame game = GameThread.Game;
                SpriteBatch spriteBatch = new SpriteBatch(game.GraphicsDevice);
                // Reads the private selectRects array of a screen and returns its first rectangle,
                // the target of the click.
                Func<object, Rectangle> firstRect = screen => ((Rectangle[])screen.GetType().GetField("selectRects", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(screen))[0];
                // A point where the asserts show a click changes nothing.
                Point nowhere = new Point(5, 5);

                MenuScreen menu = new MenuScreen();
                menu.Reset();       // Campaign highlighted, as the main menu opens
                // Each screen is drawn once, using the game's menuBase, before it is clicked.
                menu.Draw(frame, spriteBatch, game.menuBase, 1, 1, AbductedGame.GameStates.MainMenu, false);
                Assert.Equal(AbductedGame.GameStates.MainMenu, Click(nowhere, () => menu.Update(frame, menuBase, false)));
                Assert.Equal(AbductedGame.GameStates.Campaign, Click(firstRect(menu).Center, () => menu.Update(frame, menuBase, false)));

                DifficultyScreen difficulty = new DifficultyScreen();
                difficulty.Reset();
                // The current mouse state becomes released, so the plain Update below sees no new
                // click.
                SetField(Input.Controller, "mouseState", new MouseState());
                difficulty.Draw(frame, spriteBatch, game.menuBase, 1, 1, AbductedGame.GameStates.Difficulty1);
                Assert.Equal(AbductedGame.GameStates.Difficulty1, difficulty.Update(frame, menuBase, AbductedGame.GameStates.Difficulty1));     // Normal highlighted
                Assert.Equal(AbductedGame.GameStates.Difficulty1, Click(nowhere, () => difficulty.Update(frame, menuBase, AbductedGame.GameStates.Difficulty1)));
                // DifficultySelect is static, so it is saved here and restored in the finally.
                GameSettings.Difficulty chosen = GameSettings.DifficultySelect;
                try
                {
                    // Clicking the first item picks Easy even though Normal was highlighted; with
                    // trial mode on, this leads to TrialScreen.
                    Assert.Equal(AbductedGame.GameStates.TrialScreen, Click(firstRect(difficulty).Center, () => difficulty.Update(frame, menuBase, AbductedGame.GameStates.Difficulty1)));
                    Assert.Equal(GameSettings.Difficulty.Easy, GameSettings.DifficultySelect);
                }
                finally
                {
                    GameSettings.DifficultySelect = chosen;
                }
            });
        }

        [Fact]
        public void Lost_LoadCheckpointWithNoSaveStaysOnTheLostScreen()
        {
            GameThread.Run(() =>
            {
                AbductedGame game = GameThread.Game;
                // The Lost screen is drawn once in one frame; Escape then keeps the game on Lost,
                // and Enter goes to MainMenu.
                game.SetGameState(AbductedGame.GameStates.Lost, 0, false);
                GameThread.Frame(frame);
                Assert.Equal(AbductedGame.GameStates.Lost, Press(Keys.Escape, () => GameThread.Frame(frame)));
                Assert.Equal(AbductedGame.GameStates.MainMenu, Press(Keys.Enter, () => GameThread.Frame(frame)));
            });
        }

        [Fact]
        public void SaveScreen_SavesAndLoadsACheckPointInABoughtGame()
        {
            // ABDUCTED_SAVE_ROOT is set to a new GUID-named path under the system temp folder, so
            // no two runs share it.
            Environment.SetEnvironmentVariable("ABDUCTED_SAVE_ROOT", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "abducted-" + Guid.NewGuid().ToString("N")));
            Guide.SimulateTrialMode = false;
            SaveScreen save = new SaveScreen(null);
            GameComponentCollection components = new GameComponentCollection();
            // Update with OpenSave adds a GameComponent to components; after that component is
            // updated once, StorageOpen is true.
            save.Update(frame, menuBase, components, AbductedGame.GameStates.OpenSave, null);
            ((GameComponent)components[0]).Update(frame);
            Assert.True(GameSettings.StorageOpen);

            // Each vector is distinct, so the round trip would show if a position and a start
            // position were swapped or lost.
            CheckPointData saved = new CheckPointData { levelName = "demonhouse3", players = new[] { new PlayerCheckPointData { valid = true, position = new Vector3(1, 2, 3) } },
                enemies = new[] { new EnemyCheckPointData { isAlive = true, position = new Vector3(4, 5, 6), startPosition = new Vector3(7, 8, 9) } } };
            save.SaveCheckPoint(saved);
            Assert.True(save.TestCheckPoint());
            CheckPointData loaded = save.LoadCheckPoint();
            Assert.Equal("demonhouse3", loaded.levelName);
            Assert.Equal(new Vector3(1, 2, 3), loaded.players[0].position);
            Assert.Equal(new Vector3(4, 5, 6), loaded.enemies[0].position);
            Assert.Equal(new Vector3(7, 8, 9), loaded.enemies[0].startPosition);
        }

        [Fact]
        public void Sell_TheStickPushedRightSelectsExit()
        {
            GameThread.Run(() =>
            {
                MenuBase gameMenu = GameThread.Game.menuBase;   // its fonts measure the buttons
                SellScreen sell = new SellScreen();
                sell.LoadContent(null, null);
                AbductedGame.playerInfo[0].playerController = AbductedGame.PlayerController.GamePad;
                GamePadState[] states = InputTests.PadStates(Input.Controller);
                try
                {
                    // A left stick pushed fully right on player one's pad keeps the screen on
                    // Sell; the stick is then released, and Enter gives Exit.
                    states[0] = new GamePadState(new GamePadThumbSticks(Vector2.UnitX, Vector2.Zero), new GamePadTriggers(), new GamePadButtons(), new GamePadDPad());
                    Assert.Equal(AbductedGame.GameStates.Sell, sell.Update(frame, gameMenu));
                    states[0] = new GamePadState();
                    Assert.Equal(AbductedGame.GameStates.Exit, Press(Keys.Enter, () => sell.Update(frame, gameMenu)));
                }
                finally
                {
                    // Clears the pad slot and puts player one back on the keyboard, as the
                    // constructor set it.
                    states[0] = new GamePadState();
                    AbductedGame.playerInfo[0].playerController = AbductedGame.PlayerController.KeyBoard;
                }
            });
        }

        [Fact]
        public void ControllerSettings_ButtonTypeFollowsTheOrderInputReportsButtons()
        {
            GamePadState[] states = InputTests.PadStates(Input.Controller);
            for (int i = 0; i < 12; i++)
            {
                // Slot 4 is PlayerIndex.One's joystick; with only ButtonType[i] down, CheckButtons
                // must return i, so the array's order matches Input's numbering of the buttons.
                states[4] = new GamePadState(new GamePadThumbSticks(), new GamePadTriggers(), new GamePadButtons(ControllerSettings.ButtonType[i]), new GamePadDPad());
                Assert.Equal(i, Input.Controller.CheckButtons(PlayerIndex.One, AbductedGame.PlayerController.JoyStick));
            }
        }
    }
}
