using System;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{
    /// <summary>
    /// Runs the game's loads (AbductedGame.LoadGame, LoadLevel) on a background thread, so the game keeps
    /// drawing the loading screen with AbductedGame.LoadingStage and LoadMessage until they are done.
    /// </summary>
    class LoadingScreen
    {
        AbductedGame game;
        bool threaded;
        float backgroundTime;
        volatile bool exiting;

        public LoadingScreen(AbductedGame game)
        {
            this.game = game;
            backgroundTime = game.menuBase.Drawbackground;
        }

        /// <summary>
        /// threaded: load on a background thread; otherwise the loads are done before LoadGame and LoadLevel return.
        /// </summary>
        public void LoadContent(ContentManager content, GraphicsDevice graphics, bool threaded)
        {
            this.threaded = threaded;
        }

        /// <summary>
        /// Shows the loading background for its full time again, so the next load ends no sooner.
        /// </summary>
        public void ResetBackground()
        {
            game.menuBase.Drawbackground = backgroundTime;
        }

        public void LoadGame(GameTime gameTime)
        {
            AbductedGame.LoadingStage = "Loading ...";
            Start(game.LoadGame);
        }

        public void LoadLevel(GameTime gameTime)
        {
            AbductedGame.LoadingStage = "Loading Level ...";
            Start(game.LoadLevel);
        }

        /// <summary>
        /// The game is closing: a load that fails from now on (its content is going away) is not reported.
        /// </summary>
        public void OnExiting()
        {
            exiting = true;
        }

        void Start(ThreadStart load)
        {
            if (!threaded)
            {
                Load(load);
                return;
            }
            Thread thread = new Thread(() => Load(load));
            thread.IsBackground = true;
            thread.Start();
        }

        void Load(ThreadStart load)
        {
            try
            {
                load();
            }
            catch (Exception e)
            {
                if (!exiting)
                    game.SetException(e);
            }
        }
    }
}
