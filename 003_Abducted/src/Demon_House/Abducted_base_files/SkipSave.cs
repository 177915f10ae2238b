/*
 * Explains why game saves are unavailable (no storage device chosen, no signed-in profile, or a
 * guest profile) and lets the player continue or try to fix it. Update returns the next game
 * state: back to the menu once storage is open; Enter or A continues, to the intro only from
 * SkipSave3; otherwise Space or X goes to storage selection or sign-in, except for guests. Draw
 * picks the message and prompt with the same guest-then-signed-in tests in the same order, so the
 * text shown matches the keys Update accepts.
 */
#region Using Statements
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
#endregion

namespace Abducted
{
    class SkipSave : BaseScreen
    {
        /// <summary>
        /// Line spacing factor for this screen's text.
        /// </summary>
        private const float scale = 0.8f;
        bool doPopup = true;
        
        // preformatted lines
        string[] buyMsg0 = new string[]{
            "No storage device selected.",
            "Please choose a device to enable",
            "saves. You can also choose the",
            "storage device later using the",
            "options menu."
        };

        /// <summary>
        /// Shown when player 0 is neither a guest nor signed in.
        /// </summary>
        string[] buyMsg1 = new string[]{
            "The current controller does not have an",
            "active profile. Please sign in to enable",
            "game saves."
        };

        /// <summary>
        /// Shown for a guest profile; it takes priority over the signed-in test.
        /// </summary>
        string[] buyMsg2 = new string[]{
            "The current controller is a guest",
            "account. Please sign in with a non-guest", 
            "account to enable game saves."
        };

        #region Initialization

        /// <summary>
        /// Load your graphics content
        /// </summary>
        public void LoadContent(GraphicsDevice graphics,
            ContentManager content)
        {
        }

        public void Reset()
        {
        }

        #endregion

        #region Update and Render

        /// <summary>
        /// Updates the menu
        /// </summary>
        public AbductedGame.GameStates Update(GameTime gameTime, MenuBase MenuBase,
            AbductedGame.GameStates gameState)
        {
            // As soon as storage is open, the screen leaves before any input is read.
            if (GameSettings.StorageOpen)
                return MenuBase.GetMenu();

            // Enter and the A button act the same; SkipSave3 is the one state that moves on to the
            // intro instead of the menu.
            if (Input.Controller.CheckKeyToggle(Keys.Enter))
            {
                if (gameState == AbductedGame.GameStates.SkipSave3)
                    return AbductedGame.GameStates.StartIntro;
                else
                    return MenuBase.GetMenu();
            }

            if (Input.Controller.CheckButtonToggle(Buttons.A,
                         0, AbductedGame.playerInfo[0].playerController))
            {
                if (gameState == AbductedGame.GameStates.SkipSave3)
                    return AbductedGame.GameStates.StartIntro;
                else
                    return MenuBase.GetMenu();
            }            

            // Guests can still continue above, but Space and X are ignored for them.
            if (AbductedGame.playerInfo[0].IsGuest)
            {
                return gameState;
            }

            // A signed-in player goes to OpenSave to choose storage; otherwise to Signin.
            if (Input.Controller.CheckKeyToggle(
                Keys.Space))
            {
                if (AbductedGame.playerInfo[0].signedIn)
                    return AbductedGame.GameStates.OpenSave;
                else
                    return AbductedGame.GameStates.Signin;
            }
            if (Input.Controller.CheckButtonToggle(Buttons.X,
                    0, AbductedGame.playerInfo[0].playerController))
            {
                if (AbductedGame.playerInfo[0].signedIn)
                    return AbductedGame.GameStates.OpenSave;
                else
                    return AbductedGame.GameStates.Signin;
            }
            // No input: stay in the current skip-save state.
            return gameState;
        }

        /// <summary>
        /// Draws the menu
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch,
            MenuBase MenuBase, float transition, float fontScale)
        {
            if (transition < 0)
                Reset();

            // DRAW THE MENU SCREEN

            // Draw the menu items
            Color selectColor = MenuBase.SelectColor * transition;
            Rectangle safeArea = GameSettings.TitleSafeArea;

            float height = (int)((float)MenuBase.LineSpacing 
                                       * fontScale * scale * GameSettings.ScreenScale);

            Vector2 pos = Vector2.Zero;

            spriteBatch.Begin();
            // Text starts nine rows above the safe bottom: for example, five message rows, one
            // blank row and the prompt row leave two rows of margin.
            pos.Y = safeArea.Y + safeArea.Height - 9 * height;

            string[] buyMsg;
            if (AbductedGame.playerInfo[0].IsGuest)
                buyMsg = buyMsg2;
            else if (AbductedGame.playerInfo[0].signedIn)
                buyMsg = buyMsg0;
            else
                buyMsg = buyMsg1;

            foreach (string s in buyMsg)
            {
                string msg = s;
                pos.X = Math.Max(
                    GameSettings.ScreenRect.Width / 2 -
                        (int)((float)MenuBase.MeasureString(msg).X) / 2,
                    safeArea.X);
                MenuBase.DrawMenuItem(spriteBatch,
                    msg, pos, false, fontScale, 0.75f, selectColor, selectColor);
                pos.Y += height;
            }

            string menuLabel;

            if (AbductedGame.playerInfo[0].IsGuest)
                menuLabel = "% Continue";
            else if (AbductedGame.playerInfo[0].signedIn)
                menuLabel = "% Continue $ Reselect Storage";
            else
                menuLabel = "% Continue $ Sign-In";

            pos.X = Math.Max(
                GameSettings.ScreenRect.Width / 2 -
                    (int)((float)MenuBase.MeasureString(menuLabel).X) / 2,
                safeArea.X);

            // Leaves one blank row between the message and the prompt.
            pos.Y += height;
            MenuBase.DrawMenuItem(spriteBatch,
                menuLabel, pos, false, fontScale, 0.75f, selectColor, selectColor);

            spriteBatch.End();
        }

        #endregion
    }
}
