/*
 * Shows a controls help screen whose background and return prompt depend on the player's input
 * device: the keyboard image when the controller value is 0, the controller image otherwise.
 * LoadContent must run before Update or Draw, since it creates the button and loads both textures.
 * Update raises a fade value capped at 1 and returns the state from menuBase.GetMenu when the
 * player leaves, otherwise Controls. Draw repeats the same device test to place either a clickable
 * Return button with a mouse cursor or a text prompt near the bottom of the title-safe area.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using static Abducted.Input;
using Microsoft.Xna.Framework.Input;


namespace Abducted {
    class ControlsScreen : BaseScreen{
        private Texture2D background1;
        private Texture2D background2;
        /// <summary>
        /// Reassigned on every Draw to one of the two loaded textures.
        /// </summary>
        private Texture2D background;

        private float fade = 0;

        private const float scale = 0.8f;
        private Button button;

        public void LoadContent(GraphicsDevice graphics, ContentManager content) {
            button = new Button("Return");
            background1 = content.Load<Texture2D>("graphics/controller");
            background2 = content.Load<Texture2D>("graphics/keyboard");
        }
        public void Reset() {
        }
        public AbductedGame.GameStates Update(GameTime gameTime, MenuBase menuBase, int playerIndex) {
            bool isClicked = false;
            // The button is only polled for clicks when the controller value is 0.
            if ((int)AbductedGame.playerInfo[playerIndex].playerController == 0) {
                isClicked = button.Update(gameTime, menuBase, Controller.MouseLocation, Controller.LeftButtonToggle, menuBase.ScreenTextScale, true, false);
            }
            AbductedGame.GameStates gameState = AbductedGame.GameStates.Controls;
            // Fade climbs at twice the elapsed seconds, so it reaches 1 after half a second; at 60
            // frames per second each frame adds about 0.033.
            fade += (float)gameTime.ElapsedGameTime.TotalSeconds * 2.0f;
            if (fade > 1.0f) {
                fade = 1.0f;
            }
                // The else-if means a frame where both Escape and controller button 3 are toggled
                // plays the change sound only once.
                if (Controller.CheckKeyToggle(Keys.Escape) == true || isClicked == true) {
                    gameState = menuBase.GetMenu();
                    menuBase.menuChangeSound.Play();
                }
                else if (Controller.CheckButtonToggle(3, playerIndex, AbductedGame.playerInfo[playerIndex].playerController) == true) {
                    gameState = menuBase.GetMenu();
                    menuBase.menuChangeSound.Play();
                }
            return gameState;
        }
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase menuBase, float transition, float fontScale, int playerIndex) {

            Color color = MenuBase.SelectColor * transition;
            
            // Reset has an empty body here, so a negative transition has no effect.
            if (transition < 0.0f) Reset();

            Rectangle rect = GameSettings.TitleSafeArea;
            
            int lineSpacing = (int)(menuBase.LineSpacing * fontScale);

            Vector2 position = Vector2.Zero;
            if ((int)AbductedGame.playerInfo[playerIndex].playerController == 0) {
                background = background2;
            }
            else {
                background = background1;
            }

            spriteBatch.Begin();
            menuBase.DrawBackgroundImage(spriteBatch, 1, background);
            if ((int)AbductedGame.playerInfo[playerIndex].playerController == 0) {
                // Centres horizontally but never left of the safe area: on a 1280-wide screen a
                // 200-wide button gives 640 - 100 = 540.
                position.X = Math.Max((GameSettings.ScreenRect.Width/2) - (int)button.Width/2, rect.X);
                // One scaled line height above the bottom edge of the safe area.
                position.Y = rect.Y + rect.Height - lineSpacing;
                button.SetPosition(position);
                button.Draw(gameTime, spriteBatch, menuBase, fontScale, MenuBase.SelectColor, MenuBase.TextColor, true);
            }
            else {
                string text = "' Return";
                position.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)menuBase.MeasureString(text).X / 2, rect.X);
                position.Y = rect.Y + rect.Height - lineSpacing;
                menuBase.DrawMenuItem(spriteBatch, text, position, false, fontScale, 0.75f, color, color);
            }
            if ((int)AbductedGame.playerInfo[playerIndex].playerController == 0) {
                menuBase.DrawMouseCursor(spriteBatch);
            }
            spriteBatch.End();
        }
    }
}
