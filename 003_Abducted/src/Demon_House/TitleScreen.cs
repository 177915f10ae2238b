/*
 * Shows one full-screen image with a prompt near the bottom of the title-safe area, and waits for
 * the first player to leave it. LoadContent has to run before Draw so that the background texture
 * exists. Update polls input each frame and returns the next game state. Draw renders the image
 * and the prompt, faded by the transition value, and picks the prompt text by whether player 0
 * uses the keyboard.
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
#endregion

namespace Abducted
{
    class TitleScreen : BaseScreen
    {
        #region Fields
        const float scale = 0.8f;

        Texture2D background;
        #endregion

        #region Initialization

        /// <summary>
        /// Load content for this screen.
        /// </summary>
        public void LoadContent(GraphicsDevice graphics, ContentManager content)
        {
            background = content.Load<Texture2D>("graphics/photonic logo2");
        }
        #endregion

        #region Public Methods
        public void Reset()
        {
            
        }

        /// <summary>
        /// Returns MainMenu when Escape is newly pressed or player 0's Start button is newly
        /// pressed; in every other case it returns Controls.
        /// </summary>
        public AbductedGame.GameStates Update(GameTime gameTime, MenuBase menuBase )
        {
            KeyboardState keyboard = Keyboard.GetState();
            GamePadState gamePad = GamePad.GetState(AbductedGame.playerInfo[0].playerIndex);
            AbductedGame.GameStates gs = AbductedGame.GameStates.Controls;

            if (Input.Controller.CheckKeyToggle(Keys.Escape))
            {
                gs= AbductedGame.GameStates.MainMenu;
            }
            else if (Input.Controller.CheckButtonToggle(Buttons.Start, 0, AbductedGame.playerInfo[0].playerController))
            {
                gs = AbductedGame.GameStates.MainMenu;
            }
            return gs;
        }


        #endregion

        #region Update and Draw

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase menuBase, float transition, float fontScale)
        {
            // Scaling the colour by transition (0 to 1) fades the prompt in and out along with the
            // screen transition.
            Color color = MenuBase.SelectColor * transition;
            
            Rectangle safeArea = GameSettings.TitleSafeArea;
            // The cast truncates the scaled spacing to whole pixels before it is stored as a
            // float.
            float lineHeight = (int)(menuBase.LineSpacing * fontScale);
            Vector2 textPosition = Vector2.Zero;

            spriteBatch.Begin();
            menuBase.DrawBackgroundImage(spriteBatch, 1, background);

            string message;
            if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.KeyBoard)
                message = "Press < To Return";
            else
                message = "Press ' To Return";

            // Centres the prompt on the full screen width, while Math.Max keeps its left edge
            // inside the safe area; for example, a 1280-wide screen and a 400-wide message give X
            // = 640 - 200 = 440.
            textPosition.X = Math.Max((GameSettings.ScreenRect.Width / 2 - (int)menuBase.MeasureString(message).X / 2), safeArea.X) ;
            // Puts the baseline one line height above the bottom edge of the title-safe area.
            textPosition.Y = safeArea.Y + safeArea.Height - lineHeight;
            menuBase.DrawMenuItem(spriteBatch, message, textPosition, false, fontScale, 0.75f, color, color);
            

            spriteBatch.End();
        }
        #endregion
    }
}
