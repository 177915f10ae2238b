/*
 * Shows the credits image with a way back to the main menu, as one screen in a state-driven menu.
 * Update checks a Return button, the Escape key and player one's gamepad Back button. Any of them
 * plays the menu change sound and returns GameStates.MainMenu; otherwise the screen stays on
 * GameStates.Credits. Draw paints the background image. If player one uses keyboard and mouse, it
 * adds the clickable button and the mouse cursor; otherwise it adds a text prompt. Either one is
 * centred at the bottom of the title-safe area.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

using static Abducted.Input;
using static Abducted.AbductedGame;

namespace Abducted
{
    class CreditsScreen : BaseScreen
    {
        const float scale = 0.8F;

        Texture2D credits;
        Button button;

        public void LoadContent(GraphicsDevice graphics, ContentManager content)
        {
            credits = content.Load<Texture2D>("graphics/credits");
            // The button is only created here, so Update and Draw rely on LoadContent having run
            // first.
            button = new Button("Return");
        }

        public void Reset()
        {
        }

        public GameStates Update(GameTime gameTime, MenuBase MenuBase)
        {
            // pressed is true when the button was activated this frame from the mouse position and
            // the left-button toggle.
            bool pressed = button.Update(gameTime, MenuBase, Controller.MouseLocation, Controller.LeftButtonToggle, MenuBase.ScreenTextScale, true, false);
            
            if (Controller.CheckKeyToggle(Keys.Escape) || pressed)
            {
                MenuBase.menuChangeSound.Play();
                return GameStates.MainMenu;
            }
            // The gamepad Back check looks only at pad 0, using player one's controller setting.
            if (Controller.CheckButtonToggle(Buttons.Back, 0, AbductedGame.playerInfo[0].playerController))
            {
                    MenuBase.menuChangeSound.Play();
                    return GameStates.MainMenu;
            }
            return GameStates.Credits;
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase MenuBase, float transition, float fontScale)
        {
            Vector2 position = Vector2.Zero;

            // A negative transition calls Reset, which has nothing to clear for this screen.
            if (transition < 0)
            {
                Reset();
            }

            // Multiplying by transition fades the prompt colour, so 0.5 gives half intensity. The
            // button path uses MenuBase.SelectColor unfaded.
            Color color = MenuBase.SelectColor * transition;

            string text;
            Rectangle tsa = GameSettings.TitleSafeArea;
            float lineSpacing = (int)(MenuBase.LineSpacing * fontScale); 

            spriteBatch.Begin();

            MenuBase.DrawBackgroundImage(spriteBatch, 1, credits);

            if (AbductedGame.playerInfo[0].playerController == PlayerController.KeyboardMouse)
            {
                // Centres the button but never places it left of the safe area. With a 1280-wide
                // screen and a 200-wide button, X is 640 - 100 = 540.
                position.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)button.Width / 2, tsa.X);
                // Places the button one line height above the bottom edge of the title-safe area.
                // lineSpacing was truncated to whole pixels above.
                position.Y = tsa.Y + tsa.Height - lineSpacing;
                button.SetPosition(position);
                button.Draw(gameTime, spriteBatch, MenuBase, fontScale, MenuBase.SelectColor, MenuBase.TextColor, true);
                MenuBase.DrawMouseCursor(spriteBatch);
            }
            else
            {
                text = "' Return";
                position = Vector2.Zero;
                position.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)MenuBase.MeasureString(text).X / 2, tsa.X);
                position.Y = (int)(GameSettings.TitleSafeArea.Y + GameSettings.TitleSafeArea.Height - MenuBase.LineSpacing * fontScale);
                MenuBase.DrawMenuItem(spriteBatch, text, position, false, fontScale, .75f, color, color);
            }

            spriteBatch.End();
        }
    }
}
