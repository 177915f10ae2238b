/*
 * Shows a fixed notice that no leaderboard is available. Update returns to the main menu on
 * Escape, Enter or B and otherwise keeps the Leaderboard state.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Abducted
{
    /// <summary>
    /// The leaderboard page of the main menu. Scores are posted to an online service
    /// (GameSettings.HasLeaderboard), which this game has not, so the page says so.
    /// </summary>
    class LeaderboardScreen : BaseScreen
    {
        /// <summary>
        /// No content to load.
        /// </summary>
        public void LoadContent(GraphicsDevice graphics, ContentManager content)
        {
        }

        /// <summary>
        /// No state to reset.
        /// </summary>
        public void Reset()
        {
        }

        public AbductedGame.GameStates Update(GameTime gameTime, MenuBase menuBase, AbductedGame game)
        {
            // Escape and Enter come from the keyboard, and the B check uses player one's
            // controller only.
            if (Input.Controller.CheckKeyToggle(Keys.Escape) || Input.Controller.CheckKeyToggle(Keys.Enter) ||
                Input.Controller.CheckButtonToggle(3, 0, AbductedGame.playerInfo[0].playerController)) // B
            {
                menuBase.menuChangeSound.Play();
                return AbductedGame.GameStates.MainMenu;
            }
            return AbductedGame.GameStates.Leaderboard;
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase menuBase, float transition, float fontScale)
        {
            Color color = MenuBase.SelectColor * transition;
            Rectangle safeArea = GameSettings.TitleSafeArea;
            float lineSpacing = (int)(menuBase.LineSpacing * fontScale);

            spriteBatch.Begin();
            // The title starts two rows above the middle of the title-safe area, and the notice
            // follows 1.5 rows lower.
            Vector2 position = new Vector2(0, safeArea.Y + safeArea.Height / 2 - 2 * lineSpacing);
            menuBase.DrawMenuItem(spriteBatch, "Leaderboard", position, true, fontScale, MenuBase.SelectedScale, color, color);
            position.Y += 1.5f * lineSpacing;
            menuBase.DrawMenuItem(spriteBatch, "The leaderboard is not available.", position, false, fontScale, MenuBase.UnselectedScale, color, color);
            // The return hint is pinned two rows above the bottom of the safe area, whatever the
            // lines above take.
            position.Y = safeArea.Y + safeArea.Height - 2 * lineSpacing;
            // Keyboard players get a key prompt and pad players get the button hint.
            if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.KeyBoard)
                menuBase.DrawMenuItem(spriteBatch, "Press < to return", position, true, fontScale, MenuBase.UnselectedScale, color, color);
            else
                menuBase.DrawMenuItem(spriteBatch, "' Return", position, true, fontScale, MenuBase.UnselectedScale, color, color);
            spriteBatch.End();
        }
    }
}
