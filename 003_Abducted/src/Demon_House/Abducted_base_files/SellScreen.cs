/*
 * Shows a screen in trial or demo mode that lists reasons to buy the full game and offers three
 * choices: return to the menu, exit, or open the store page. Update reads mouse, keyboard and
 * gamepad input for player 0, keeps currentSelect and returns the next game state. Draw lays out
 * the text lines upward from the bottom of the title-safe area and sets each button's position,
 * which the next Update's mouse hit tests depend on. LoadContent must run before Update or Draw,
 * because it is the only place the buttons are created.
 */
#region Using Statements
using System;
using System.Diagnostics;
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
    class SellScreen  : BaseScreen
    {
        /// <summary>
        /// Upper bound handed to HorizontalSelect; it matches the three buttons.
        /// </summary>
        int maxSelect = 3;
        /// <summary>
        /// Index of the highlighted button (0 Return, 1 Exit, 2 Purchase), changed by mouse hover
        /// or by left/right input and used to highlight buttons and to pick what Enter activates.
        /// </summary>
        int currentSelect = 0;

        /// <summary>
        /// Stays null until LoadContent fills it; Update and Draw index all three entries directly.
        /// </summary>
        Button[] buttons = new Button[3];
        /// <summary>
        /// Last seen cursor position, so hover changes the selection only when the mouse moves and
        /// a still cursor does not override keyboard choices.
        /// </summary>
        Point oldMouseLocation;

        // preformatted lines
        string[] buyMsg1 = new string[]{
            "Get The Full Game!",
            "",
            "Save humanity from the demon onslaught!",
            "Continue the battle with more Levels.",
            "Final boss monster fight with the fate",
            "of the world in the balance!",
            "More weapons to buy and upgrade!",
            "More enemies to battle!",
            "Achievements and Leaderboard!",
            "- Fight with a friend in Arena Mode -",
            "Face an ever increasing and more",
            "deadly onslaught of enemies!" };

        string[] buyMsg = new string[] {
            "Thanks for purchasing",
            " ",
            "Brightmoor Studio"
        };

        #region Initialization

        /// <summary>
        /// Load your graphics content
        /// </summary>
        public void LoadContent(GraphicsDevice graphics, ContentManager content)
        {
            // The array order must match the currentSelect indices tested in Update.
            buttons[0] = new Button("Return");
            buttons[1] = new Button("Exit");
            buttons[2] = new Button("Purchase on IndieCity");
        }

        public void Reset()
        {
        }

        #endregion

        #region Update and Render

        /// <summary>
        /// Updates the menu
        /// </summary>
        public AbductedGame.GameStates Update(GameTime gameTime, MenuBase MenuBase)
        {
            // Mouse hover is only considered when player 0 uses the keyboard controller.
            bool kbMode = AbductedGame.playerInfo[0].playerController ==
                AbductedGame.PlayerController.KeyBoard;

            bool mouseSelect = false;
            if (kbMode)
            {
                int oldSelect = currentSelect;
                Point mouseLocation = Input.Controller.MouseLocation;
                // For example, if the cursor moved onto the Exit button, currentSelect becomes 1;
                // if it moved over empty space, the selection is kept.
                if (mouseLocation != oldMouseLocation)
                {
                    oldMouseLocation = mouseLocation;
                    mouseSelect = true;
                    // The tests use the button positions set by the previous Draw; if areas
                    // overlap, the later check wins.
                    if (buttons[0].Intersects(mouseLocation, MenuBase.ScreenTextScale))
                        currentSelect = 0;
                    if (buttons[1].Intersects(mouseLocation, MenuBase.ScreenTextScale))
                        currentSelect = 1;
                    if (buttons[2].Intersects(mouseLocation, MenuBase.ScreenTextScale))
                        currentSelect = 2;
                }

                // The click sound plays only on an actual change, not on every mouse move.
                if (currentSelect != oldSelect)
                {
                    MenuBase.menuSelectSound.Play();
                }
            }

            // While the mouse moved this frame, HorizontalSelect is skipped so it cannot shift the
            // choice hover just made.
            if (!mouseSelect)
            {
                // Clamps a negative index to 0 before it is passed on.
                if (currentSelect < 0)
                    currentSelect = 0;

                currentSelect = MenuBase.HorizontalSelect(currentSelect,
                    maxSelect, 0, AbductedGame.playerInfo[0].playerIndex,
                    AbductedGame.playerInfo[0].playerController, gameTime);
            }

            // Every button is updated each frame with its highlight flag; a true result is treated
            // below as that button being chosen.
            bool selectedQ = buttons[0].Update(gameTime, MenuBase,
                Input.Controller.MouseLocation, Input.Controller.LeftButtonToggle,
                MenuBase.ScreenTextScale, true, currentSelect == 0);
            bool selectedExit = buttons[1].Update(gameTime, MenuBase,
                Input.Controller.MouseLocation, Input.Controller.LeftButtonToggle,
                MenuBase.ScreenTextScale, true, currentSelect == 1);
            bool selectedBuy = buttons[2].Update(gameTime, MenuBase,
                Input.Controller.MouseLocation, Input.Controller.LeftButtonToggle,
                MenuBase.ScreenTextScale, true, currentSelect == 2);

            // Outside trial and demo mode this screen leaves for the main menu at once; the
            // buttons were already updated for this frame.
            if (!GameSettings.TrialMode && !GameSettings.DemoMode)
            {
                return AbductedGame.GameStates.MainMenu;
            }

            // Return is checked before Exit and Exit before Purchase, so Escape or the B button
            // returns no matter what is selected.
            if (Input.Controller.CheckKeyToggle(Keys.Escape) || selectedQ ||
                (currentSelect == 0 && Input.Controller.CheckKeyToggle(Keys.Enter)) ||
                Input.Controller.CheckButtonToggle(Buttons.B,
                0, AbductedGame.playerInfo[0].playerController))
            {
                return MenuBase.GetMenu();
            }
            else if(selectedExit ||
                (currentSelect == 1 && Input.Controller.CheckKeyToggle(Keys.Enter)) ||
                Input.Controller.CheckButtonToggle(Buttons.A,
                0, AbductedGame.playerInfo[0].playerController))
            {
                // The A button exits regardless of the current selection.
                return AbductedGame.GameStates.Exit;
            }
            else if (selectedBuy || Input.Controller.CheckButtonToggle(
                    Buttons.X, 0,
                    AbductedGame.playerInfo[0].playerController) ||
                (currentSelect == 2 && Input.Controller.CheckKeyToggle(Keys.Enter)))
            {
                // UseShellExecute makes the OS open the address with its default handler; the
                // screen then stays on Sell.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo("http://store.indiecity.com/game/demon-house") { UseShellExecute = true });
                return AbductedGame.GameStates.Sell;
            }

            // No choice made: remain on this screen.
            return AbductedGame.GameStates.Sell;
        }

        /// <summary>
        /// Draws the menu
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch,
            MenuBase MenuBase, float transition, float fontScale)
        {
            // A negative transition calls Reset, which currently does nothing.
            if (transition < 0)
                Reset();

            // DRAW THE MENU SCREEN

            // Draw the menu items
            Color selectColor = MenuBase.SelectColor * transition;
            Rectangle safeArea = GameSettings.TitleSafeArea;

            // Line height is truncated to whole pixels.
            float height = (int)((float)MenuBase.LineSpacing
                                       * fontScale * 0.9f * GameSettings.ScreenScale);

            Vector2 pos = Vector2.Zero;

            spriteBatch.Begin();

            // Check if message is too big
            float msgHeight = (buyMsg1.Length + 3) * height;
            // Example: 12 lines plus 3 spare rows is 15 rows; at height 40 that is 600, so a
            // 540-high safe area scales fontScale by 0.9 and recomputes height.
            if (msgHeight > GameSettings.TitleSafeArea.Height)
            {
                fontScale *= (GameSettings.TitleSafeArea.Height / msgHeight);
                height = (int)((float)MenuBase.LineSpacing
                                       * fontScale * 0.9f * GameSettings.ScreenScale);
            }

            MenuBase.DrawBackground(spriteBatch, 1.0f, false, 1.0f);
                

            // Starts the text so it plus three spare rows ends at the safe area's bottom; the
            // buttons sit two rows above that bottom.
            pos.Y = GameSettings.TitleSafeArea.Y + GameSettings.TitleSafeArea.Height -
                (buyMsg1.Length + 3) * height;

            string menuLabel;
            for (int i = 0; i < buyMsg1.Length; i++)
            {
                menuLabel = buyMsg1[i];

                // Centres each line on the screen but never starts it left of the safe area.
                pos.X = Math.Max(
                    GameSettings.ScreenRect.Width / 2 -
                        (int)((float)MenuBase.MeasureString(menuLabel).X) / 2,
                    safeArea.X);
                MenuBase.DrawMenuItem(spriteBatch,
                    menuLabel, pos, false, fontScale, 0.75f, selectColor, selectColor);
                pos.Y += height;
            }

            // Draw buttons
            if ((int)AbductedGame.playerInfo[0].playerController ==
                (int)AbductedGame.PlayerController.KeyBoard)
            {
                // Return is centred at a quarter of the width, Exit at half, and Purchase ends at
                // the right screen edge.
                pos.X = GameSettings.ScreenRect.Width / 4 -
                    (int)((float)buttons[0].Width * fontScale / 2.0f);
                pos.Y = safeArea.Y + safeArea.Height - height * 2.0f;
                // SetPosition must precede Draw so that the next Update tests the mouse against
                // the drawn location.
                buttons[0].SetPosition(pos);
                buttons[0].Draw(gameTime, spriteBatch, MenuBase, fontScale,
                    MenuBase.SelectColor, MenuBase.TextColor, false);

                pos.X = GameSettings.ScreenRect.Width / 2 -
                    (int)((float)buttons[1].Width * fontScale / 2.0f);
                buttons[1].SetPosition(pos);
                buttons[1].Draw(gameTime, spriteBatch, MenuBase, fontScale,
                    MenuBase.SelectColor, MenuBase.TextColor, false);

                pos.X = GameSettings.ScreenRect.Width -
                    buttons[2].Width * fontScale;
                buttons[2].SetPosition(pos);
                buttons[2].Draw(gameTime, spriteBatch, MenuBase, fontScale,
                    MenuBase.SelectColor, MenuBase.TextColor, false);

                MenuBase.DrawMouseCursor(spriteBatch);
            }
            else
            {
                // Gamepad players get a single prompt line in place of clickable buttons.
                menuLabel = "' Return  % Exit  $ Purchase on IndieCity";

                pos.X = Math.Max(
                    GameSettings.ScreenRect.Width / 2 -
                        (int)((float)MenuBase.MeasureString(menuLabel).X) / 2,
                    safeArea.X);

                pos.Y = safeArea.Y + safeArea.Height - height * 2.0f;
                MenuBase.DrawMenuItem(spriteBatch,
                    menuLabel, pos, false, fontScale, 0.75f, selectColor, selectColor);
            }

            spriteBatch.End();
        }

        #endregion
    }
}
