/*
 * Adds up game time only while GameSettings.TrialMode is set and draws it as minutes and seconds
 * at the top right of the title-safe area.
 */
using System;
using EasyPak;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{
    /// <summary>
    /// Shows, while the game is in (simulated) trial mode, how long it has been played as a trial.
    /// </summary>
    class TrialModeCounter : DrawableGameComponent
    {
        SpriteBatch spriteBatch;
        SpriteFont font;
        TimeSpan trialTime = TimeSpan.Zero;

        public TrialModeCounter(Game game)
            : base(game)
        {
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
            // The pak is released once the font has been loaded.
            PakContentManager content = new PakContentManager(Game.Services, "Content/demonhouse1.pak");
            font = content.Load<SpriteFont>("fonts/hud");
            content.ReleasePakFile();
        }

        public override void Update(GameTime gameTime)
        {
            // The time is never reset, so it keeps growing across spells of trial mode.
            if (GameSettings.TrialMode)
                trialTime += gameTime.ElapsedGameTime;
        }

        public override void Draw(GameTime gameTime)
        {
            if (!GameSettings.TrialMode)
                return;

            // TotalMinutes is cast rather than using Minutes, so hours fold into minutes: 75 min 5
            // s shows as 75:05.
            string text = string.Format("Trial Mode {0:00}:{1:00}", (int)trialTime.TotalMinutes, trialTime.Seconds);
            // Subtracting the text width right-aligns the text.
            Vector2 position = new Vector2(GameSettings.TitleSafeArea.Right - font.MeasureString(text).X,
                GameSettings.TitleSafeArea.Y);

            spriteBatch.Begin();
            spriteBatch.DrawString(font, text, position + Vector2.One, Color.Black);
            spriteBatch.DrawString(font, text, position, Color.White);
            spriteBatch.End();
        }
    }
}
