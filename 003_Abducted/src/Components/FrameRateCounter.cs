/*
 * Counts frames drawn, game updates and zombie-thread cycles, and once per second of game time
 * copies each count into its rate for display. UpdateGame runs on the caller's thread, while
 * UpdateZombies can run concurrently from the zombie thread. Update publishes the counts, and Draw
 * shows the rates of the last full second.
 */
using System;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{
    /// <summary>
    /// Shows, while enabled, how many frames were drawn, game updates run (UpdateGame)
    /// and zombie thread cycles run (UpdateZombies) in the last second.
    /// </summary>
    class FrameRateCounter : DrawableGameComponent
    {
        ContentManager content;
        SpriteBatch spriteBatch;
        SpriteFont font;

        /// <summary>
        /// Game time gathered since the rates were last published.
        /// </summary>
        TimeSpan elapsedTime = TimeSpan.Zero;
        /// <summary>
        /// Each counter grows during the current second, and its rate holds the total from the
        /// previous second.
        /// </summary>
        int frameCounter, frameRate;
        int gameCounter, gameRate;
        int zombieCounter, zombieRate;

        public FrameRateCounter(Game game, ContentManager content)
            : base(game)
        {
            this.content = content;
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
            font = content.Load<SpriteFont>("fonts/hud");
        }

        public void UpdateGame()
        {
            gameCounter++;
        }

        /// <summary>
        /// Called from the zombie thread.
        /// </summary>
        public void UpdateZombies()
        {
            // Interlocked is used because Update swaps this counter out from another thread, and a
            // plain increment could lose counts.
            Interlocked.Increment(ref zombieCounter);
        }

        public override void Update(GameTime gameTime)
        {
            elapsedTime += gameTime.ElapsedGameTime;
            // Subtracting one second keeps the remainder: 1.02 s leaves 0.02 s toward the next
            // second.
            if (elapsedTime > TimeSpan.FromSeconds(1))
            {
                elapsedTime -= TimeSpan.FromSeconds(1);
                frameRate = frameCounter;
                frameCounter = 0;
                gameRate = gameCounter;
                gameCounter = 0;
                // Exchange reads the count and zeroes it in one step, so an increment can't slip
                // between the read and the reset.
                zombieRate = Interlocked.Exchange(ref zombieCounter, 0);
            }
        }

        public override void Draw(GameTime gameTime)
        {
            if (!Enabled)
                return;
            // Frames are counted only while enabled, so the first rate after enabling may be low.
            frameCounter++;

            string text = string.Format("fps: {0}  game: {1}  zombies: {2}", frameRate, gameRate, zombieRate);
            Vector2 position = new Vector2(GameSettings.TitleSafeArea.X, GameSettings.TitleSafeArea.Y);

            spriteBatch.Begin();
            // A black copy offset by one pixel gives the white text a shadow.
            spriteBatch.DrawString(font, text, position + Vector2.One, Color.Black);
            spriteBatch.DrawString(font, text, position, Color.White);
            spriteBatch.End();
        }
    }
}
