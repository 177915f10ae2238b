/*
 * Shows why the current profile cannot buy the game and waits for Enter or A from player one.
 * Until then, Update returns the state it was given. After that, CantBuy2 leads back to the intro,
 * and any other state leads to the menu that MenuBase reports. Draw picks the guest text or the
 * profile text by whether player one is a guest.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Abducted
{
    /// <summary>
    /// Tells the player that the profile can not buy the game (CantBuy from the menus,
    /// CantBuy2 from the trial screen, which then goes on with the trial).
    /// </summary>
    class BuyErrorScreen : BaseScreen
    {
        string[] guestMsg = {
            "Guest profiles can not",
            "purchase the game.",
            "Please sign in with your own profile." };

        string[] profileMsg = {
            "This profile is not allowed",
            "to purchase the game." };

        /// <summary>
        /// Nothing to load; the text is fixed.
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

        public AbductedGame.GameStates Update(GameTime gameTime, MenuBase menuBase, AbductedGame.GameStates gameState)
        {
            // Only player one's pad is checked, whichever player opened the screen.
            if (Input.Controller.CheckKeyToggle(Keys.Enter) ||
                Input.Controller.CheckButtonToggle(2, 0, AbductedGame.playerInfo[0].playerController)) // A
            {
                menuBase.menuChangeSound.Play();
                if (gameState == AbductedGame.GameStates.CantBuy2)
                    return AbductedGame.GameStates.StartIntro;
                return menuBase.GetMenu();
            }
            return gameState;
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase menuBase, float transition, float fontScale)
        {
            Color color = MenuBase.SelectColor * transition;
            Rectangle safeArea = GameSettings.TitleSafeArea;
            float lineSpacing = (int)(menuBase.LineSpacing * fontScale);
            string[] messages = AbductedGame.playerInfo[0].IsGuest ? guestMsg : profileMsg;

            spriteBatch.Begin();
            // The text plus two rows for the gap and the Continue line is centered in the
            // title-safe area: 3 guest lines at 40-pixel spacing take 200 pixels, so the top sits
            // 100 above the middle.
            Vector2 position = new Vector2(0, safeArea.Y + safeArea.Height / 2 - (messages.Length + 2) * lineSpacing / 2);
            foreach (string message in messages)
            {
                menuBase.DrawMenuItem(spriteBatch, message, position, false, fontScale, MenuBase.UnselectedScale, color, color);
                position.Y += lineSpacing;
            }
            // A blank row sets the Continue prompt apart.
            position.Y += lineSpacing;
            menuBase.DrawMenuItem(spriteBatch, "% Continue", position, false, fontScale, MenuBase.UnselectedScale, color, color);
            spriteBatch.End();
        }
    }
}
