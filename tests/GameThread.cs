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
        }

        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        static GameMgr gameMgr;
        static ExceptionDispatchInfo loadError;

        static GameThread()
        {
            new Thread(() =>
            {
                foreach (Action action in work.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true }.Start();
            work.Add(() =>
            {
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
            AbductedGame.playerInfo[0] = new AbductedGame.PlayerInfo { playerController = AbductedGame.PlayerController.KeyBoard, playerEnabled = true };
            AbductedGame game = new Harness();
            game.RunOneFrame();
            game.LoadGame();
            GameMgr loaded = (GameMgr)typeof(AbductedGame).GetField("gameMgr", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game);
            loaded.player[0].Reset(true, true);
            loaded.player[0].StartCampaign(true);
            game.ChangeLevel("demonhouse3", null, 1);
            game.LoadLevel();
            loaded.Init();
            return loaded;
        }

        /// <summary>The loaded game's GameMgr (once the load, the thread's first work, is done).</summary>
        public static GameMgr GameMgr
        {
            get
            {
                Run(() => { });
                loadError?.Throw();
                return gameMgr;
            }
        }

        public static void Run(Action action)
        {
            ExceptionDispatchInfo error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    try { action(); }
                    catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                    done.Set();
                });
                done.Wait();
            }
            error?.Throw();
        }
    }
}
