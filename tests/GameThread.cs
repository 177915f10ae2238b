using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Microsoft.Xna.Framework;

namespace Abducted.Tests
{
    /// <summary>
    /// MonoGame's GL device belongs to the thread that first used it, and xunit runs test classes on several threads: every test
    /// that makes a Game or a GraphicsDevice runs its body here, on one thread kept for the whole run. Its first work starts the
    /// game the gameplay tests share (a Game started after another one crashes in mesa as it loads its models).
    /// </summary>
    static class GameThread
    {
        class Harness : AbductedGame
        {
            public Harness() : base(null) { }
            protected override void Update(GameTime gameTime) { }
            protected override void Draw(GameTime gameTime) { }
            /// <summary>The game's own Update, for the tests that play a frame of it.</summary>
            public void GameUpdate(GameTime gameTime) { base.Update(gameTime); }
            public void GameDraw(GameTime gameTime) { base.Draw(gameTime); }
        }

        /// <summary>
        /// This queue is the only way work reaches the game thread, and it runs in the order added.
        /// </summary>
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        static GameMgr gameMgr;
        static Harness game;
        static ExceptionDispatchInfo loadError;

        static GameThread()
        {
            // The thread is a background thread, so the test process can exit while it waits on
            // the empty queue.
            new Thread(() =>
            {
                foreach (Action action in work.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true }.Start();
            // The load is queued first, so every later Run, and every GameMgr read, waits behind
            // it.
            work.Add(() =>
            {
                // The failure is kept and rethrown on each GameMgr read. An exception left
                // unhandled on this thread would end the whole process.
                try { gameMgr = Load(); }
                catch (Exception e) { loadError = ExceptionDispatchInfo.Capture(e); }
            });
        }

        /// <summary>
        /// The game started as Run starts it (Initialize, LoadContent), loaded by the loading screen's LoadGame, a new campaign begun
        /// (CheckGameStart) in the placeholder level demonhouse3 (ChangeLevel, LoadLevel, the LoadDone state's Init). Its own Update
        /// and Draw stay out: their loads and level update run on threads of their own.
        /// </summary>
        static GameMgr Load()
        {
            // Player 0 must be enabled, with a controller, before the game is made.
            AbductedGame.playerInfo[0] = new AbductedGame.PlayerInfo { playerController = AbductedGame.PlayerController.KeyBoard, playerEnabled = true };
            game = new Harness();
            game.RunOneFrame();
            game.LoadGame();
            GameMgr loaded = (GameMgr)typeof(AbductedGame).GetField("gameMgr", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game);
            NewCampaign(loaded);
            return loaded;
        }

        /// <summary>A new campaign in demonhouse3 (also what a test that played the level leaves for the others).</summary>
        public static void NewCampaign(GameMgr loaded)
        {
            loaded.player[0].Reset(true, true);
            loaded.player[0].StartCampaign(true);
            game.ChangeLevel("demonhouse3", null, 1);
            loaded.CloseThreads();      // as the level load (StartLevelLoad) does
            game.LoadLevel();
            loaded.Init();
        }

        /// <summary>The loaded game's GameMgr (once the load, the thread's first work, is done).</summary>
        public static GameMgr GameMgr
        {
            get
            {
                // This empty Run returns only once the queued load has finished.
                Run(() => { });
                loadError?.Throw();
                return gameMgr;
            }
        }

        /// <summary>
        /// One frame of the loaded game as the program plays it: the game's Update, then the level's update, which its thread runs
        /// each frame. Returns the game's state after it.
        /// </summary>
        public static AbductedGame.GameStates Frame(GameTime gameTime)
        {
            // the game's first Draw clears drawWait; the harness draws nothing
            typeof(AbductedGame).GetField("drawWait", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(game, false);
            game.GameUpdate(gameTime);
            gameMgr.UpdateGame(gameTime.ElapsedGameTime, gameMgr.camera3);
            return game.GameState;
        }

        /// <summary>
        /// One frame as the program's loop plays it while a level loads on the loading screen's thread: the game's Update, its Draw
        /// (the loading screen counts its background time down as it is drawn), then the GL work that the load thread queued for
        /// this thread (MonoGame's loop runs Threading.Run after each frame). Returns the game's state after it.
        /// </summary>
        public static AbductedGame.GameStates Tick(GameTime gameTime)
        {
            game.GameUpdate(gameTime);
            game.GameDraw(gameTime);
            // Threading.Run is looked up by name, so if it is renamed the lookup returns null and
            // the test throws.
            typeof(Game).Assembly.GetType("Microsoft.Xna.Framework.Threading").GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Invoke(null, null);
            return game.GameState;
        }

        public static AbductedGame Game
        {
            // This is null until the load has run. Unlike GameMgr, it does not wait for the load.
            get { return game; }
        }

        public static void Run(Action action)
        {
            // The error is captured on the game thread and rethrown on the caller's thread with
            // its original stack.
            ExceptionDispatchInfo error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    try { action(); }
                    catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                    // done is set even when the action throws, so the caller never waits forever.
                    done.Set();
                });
                // Run must not be called from the game thread itself, because it would wait on its
                // own queue forever.
                done.Wait();
            }
            error?.Throw();
        }
    }
}
