/*
 * Runs the end screen shown after the player finishes. Update polls the keyboard and the first
 * player's controller, plays the menu change sound, and returns the next game state. Escape or B
 * returns MainMenu, Enter or A returns Sell, and any other input keeps the state that was passed
 * in. Draw fades the text in with the transition value over the full-opacity menu background. It
 * stacks the lines upward from the bottom of the title-safe area, and the wording depends on
 * whether the state is Completed and which controller type the first player uses.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

#pragma warning disable 108,114

namespace Abducted
{
    class DoneScreen : BaseScreen
    {
        /// <summary>
        /// Extra shrink factor for this screen's text, multiplied into the caller's fontScale in
        /// Draw.
        /// </summary>
        const float scale = .8f;

        public void LoadContent(GraphicsDevice graphics, ContentManager content)
        {

        }

        public void Reset()
        {
        }

        /// <summary>
        /// Returns the state to switch to, or the unchanged gameState when nothing was pressed. The
        /// keyboard is checked before the pad, so a frame with both Escape and A pressed goes to
        /// MainMenu.
        /// </summary>
        public AbductedGame.GameStates Update(GameTime gameTime, MenuBase MenuBase, AbductedGame.GameStates gameState)
        {
            if (Input.Controller.CheckKeyToggle(Keys.Escape))
            {
                MenuBase.menuChangeSound.Play();
                return AbductedGame.GameStates.MainMenu;
            }
            if (Input.Controller.CheckKeyToggle(Keys.Enter))
            {
                MenuBase.menuChangeSound.Play();
                return AbductedGame.GameStates.Sell;
            }

            if (Input.Controller.CheckButtonToggle(Buttons.B, 0, AbductedGame.playerInfo[0].playerController))
            {
                MenuBase.menuChangeSound.Play();
                return AbductedGame.GameStates.MainMenu;
            }
            if (Input.Controller.CheckButtonToggle(Buttons.A, 0, AbductedGame.playerInfo[0].playerController))
            {
                MenuBase.menuChangeSound.Play();
                return AbductedGame.GameStates.Sell;
            }

            return gameState;
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch,
            MenuBase MenuBase, float transition, float fontScale, AbductedGame.GameStates gameState)
        {
            // A negative transition resets the screen before drawing.
            if (transition < 0) Reset();
            Vector2 start;
            Color selectColor = MenuBase.SelectColor * transition;
            Rectangle titleSafeArea = GameSettings.TitleSafeArea;
            // The effective text scale is the caller's scale times 0.8 times the screen scale, and
            // the line spacing below is derived from it.
            fontScale *= scale * GameSettings.ScreenScale;
            int spacing = (int)(MenuBase.LineSpacing * fontScale);
            start = Vector2.Zero;
            spriteBatch.Begin();
            // The background is always drawn at full opacity without the title, so only the text
            // fades with the transition.
            MenuBase.DrawBackground(spriteBatch, 1.0f,false,fontScale);

            string message = "You Have Completed";
            start.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)MenuBase.MeasureString(message).X / 2, titleSafeArea.X);
            start.Y = titleSafeArea.Y + titleSafeArea.Height - (9*spacing);

            MenuBase.DrawMenuItem(spriteBatch, message, start, false, fontScale, .75f, selectColor, selectColor);

            // The Completed state gets one wording, and any other state reaching this screen gets
            // the arena-waves wording.
            if (gameState == AbductedGame.GameStates.Completed)
                message = "The Demo to Demon House.";
            else
                message = "All Current Arena Waves";

            start.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)MenuBase.MeasureString(message).X / 2, titleSafeArea.X);
            start.Y = start.Y + spacing;

            MenuBase.DrawMenuItem(spriteBatch, message, start, false, fontScale, .75f, selectColor, selectColor);

            if(gameState == AbductedGame.GameStates.Completed)
                message = "";
            else
                message = "More coming soon.....";

            start.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)MenuBase.MeasureString(message).X / 2, titleSafeArea.X);
            start.Y = start.Y + (spacing * 2);
            MenuBase.DrawMenuItem(spriteBatch, message, start, false, fontScale, .75f, selectColor, selectColor);

            message = "Thank You For Playing.";
            start.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)MenuBase.MeasureString(message).X / 2, titleSafeArea.X);
            start.Y = start.Y + (spacing * 2);
            MenuBase.DrawMenuItem(spriteBatch, message, start, false, fontScale, .75f, selectColor, selectColor);

            // The prompt glyph character is chosen by the first player's controller type. The same
            // choice is repeated for the exit line below.
            if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.controller0)
                message = "Press < To Return to Main Menu";
            else
                message = "Press ' To Return to Main Menu";

            start.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)MenuBase.MeasureString(message).X / 2, titleSafeArea.X);
            start.Y = start.Y + spacing;
            MenuBase.DrawMenuItem(spriteBatch, message, start, false, fontScale, .75f, selectColor, selectColor);

            if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.controller0)
                message = "Press > To Exit Game";
            else
                message = "Press % To Exit Game";

            start.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)MenuBase.MeasureString(message).X / 2, titleSafeArea.X);
            start.Y = start.Y + spacing;
            MenuBase.DrawMenuItem(spriteBatch, message, start, false, fontScale, .75f, selectColor, selectColor);

            spriteBatch.End();
        }
    }
}
