/*
 * Runs the main menu as a list of nine entries driven by keyboard, mouse or gamepad. Update moves
 * a selection index, hiding entries by trial or demo mode and skipping the leaderboard, and
 * returns the next game state when an entry is confirmed. Draw lays the visible entries out
 * centred on screen and stores each entry's hit rectangle in selectRects, which the next Update
 * reads for mouse hover and click. The two methods also share selectItemsScale, which Update
 * animates and Draw reads to size each entry.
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
    class MenuScreen : BaseScreen
    {
        private const float scale = 0.8f;
        /// <summary>
        /// Sizes the Messages, selectItemsScale and selectRects arrays, so an item index means the
        /// same entry in all three; buyIndex, lbIndex and achIndex are positions in Messages.
        /// </summary>
        private const int maxSelectItems = 9;
        private const int buyIndex = 7;
        private const int lbIndex = 5;
        private const int achIndex = 4;
        /// <summary>
        /// A value of -1 means nothing is selected; LoadContent leaves it there, and Reset or the
        /// first non-mouse Update sets it to 0.
        /// </summary>
        int menuItemSelect = -1;
        private float[] selectItemsScale = new float[maxSelectItems];
        /// <summary>
        /// Filled by Draw and read by Update, so before the first Draw every rectangle is empty and
        /// no mouse position matches; the leaderboard's rectangle is never set because Draw skips
        /// that entry.
        /// </summary>
        private Rectangle[] selectRects = new Rectangle[maxSelectItems];
        /// <summary>
        /// Mouse hover is checked only when the pointer has moved since the last frame, so a still
        /// mouse does not override keyboard or pad navigation.
        /// </summary>
        private Point oldMouseLocation;

        #region Initialization

        string[] Messages = new string[maxSelectItems] {
            "Campaign",
            "Arena",
            "Options",
            "Controls",
            "Achievements",
            "Leaderboard",
            "Credits",
            "Buy Game",
            "Exit Game"
        };

        /// <summary>
        /// Load your graphics content
        /// </summary>
        public void LoadContent(GraphicsDevice graphics, ContentManager content)
        {
            MenuBase.SetScaleArray(selectItemsScale, -1);
        }

        public void Reset()
        {
            menuItemSelect = 0;
            // Sets the scale array for the first entry at the same moment the selection returns to
            // it.
            MenuBase.SetScaleArray(selectItemsScale, menuItemSelect);
        }

        #endregion

        #region Update and Render

        /// <summary>
        /// Updates the menu
        /// </summary>
        public AbductedGame.GameStates Update(GameTime gameTime, MenuBase menuBase, bool isActive)
        {
            AbductedGame.GameStates gameState = AbductedGame.GameStates.MainMenu;

            // Drops a Buy selection left over from trial or demo mode once the full game is
            // running, since that entry is then hidden.
            if (!GameSettings.TrialMode && !GameSettings.DemoMode &&
                menuItemSelect == buyIndex)
            {
                menuItemSelect = 0;
            }

            bool mouseSelect = false;
            if ((int)AbductedGame.playerInfo[0].playerController == (int)AbductedGame.PlayerController.KeyBoard)
            {

                // Check for mouse select
                Point mouseLocation = Input.Controller.MouseLocation;
                if (mouseLocation != oldMouseLocation)
                {
                    int oldSelect = menuItemSelect;
                    oldMouseLocation = mouseLocation;
                    // Marking the frame as mouse-driven skips the keyboard and pad navigation
                    // below, so the two inputs cannot both move the selection in one frame.
                    mouseSelect = true;
                    for (int i = 0; i < selectRects.Length; i++)
                    {
                        if (selectRects[i].Contains(mouseLocation))
                        {
                            menuItemSelect = i;
                            if (!GameSettings.TrialMode && !GameSettings.DemoMode &&
                                menuItemSelect == buyIndex)
                            {
                                // Hovering an entry that is hidden in this mode clears the
                                // selection to -1 rather than picking it; a pointer over no entry
                                // keeps the previous selection.
                                menuItemSelect = 0 - 1;
                            }
                            if (GameSettings.DemoMode && menuItemSelect == achIndex)
                            {
                                menuItemSelect = -1;
                            }
                            if (GameSettings.DemoMode && menuItemSelect == lbIndex)
                            {
                                menuItemSelect = -1;
                            }
                            break;
                        }
                    }
                    if (menuItemSelect != oldSelect)
                    {
                        menuBase.menuSelectSound.Play();
                    }
                }
            }

            if (!mouseSelect)
            {
                // Keyboard or pad input after a cleared mouse selection starts again from the
                // first entry.
                if (menuItemSelect < 0)
                {
                    menuItemSelect = 0;
                    MenuBase.SetScaleArray(selectItemsScale, menuItemSelect);
                }

                int v = Input.Controller.GetVertThumbStick(
                    AbductedGame.playerInfo[0].playerIndex,
                    AbductedGame.playerInfo[0].playerController,
                    (float)gameTime.ElapsedGameTime.TotalSeconds);

                if (Input.Controller.CheckKeyToggle(Keys.Down) ||
                    Input.Controller.CheckButtonToggle(Buttons.DPadDown, 0,
                    AbductedGame.playerInfo[0].playerController) || v == -1)
                {
                    // Moving down past the last entry clamps at 8 with no sound. Otherwise hidden
                    // entries are stepped over: in the full game 4 goes to 6 past the leaderboard
                    // and 6 goes to 8 past Buy; in demo mode 3 goes to 6.
                    if (++menuItemSelect > maxSelectItems-1)
                    {
                        menuItemSelect = maxSelectItems-1;
                    }
                    else
                    {
                        if (menuItemSelect == lbIndex)
                            menuItemSelect++;
                        if (!GameSettings.TrialMode && !GameSettings.DemoMode &&
                            menuItemSelect == buyIndex)
                        {
                            menuItemSelect = maxSelectItems-1;
                        }
                        if (GameSettings.DemoMode && menuItemSelect == achIndex)
                            menuItemSelect = 6;
                        if (GameSettings.DemoMode && menuItemSelect == lbIndex)
                            menuItemSelect = 6;
                        menuBase.menuSelectSound.Play();
                    }
                }
                if (Input.Controller.CheckKeyToggle(Keys.Up) ||
                    Input.Controller.CheckButtonToggle(Buttons.DPadUp, 0,
                    AbductedGame.playerInfo[0].playerController) || v == 1)
                {
                    // Moving up mirrors the skips: in the full game 8 goes to 6 and 6 goes to 4;
                    // in demo mode 6 goes to 3. Moving above 0 clamps at 0 with no sound.
                    if (--menuItemSelect < 0)
                    {
                        menuItemSelect = 0;
                    }
                    else
                    {
                        if (!GameSettings.TrialMode && !GameSettings.DemoMode &&
                            menuItemSelect == buyIndex)
                        {
                            menuItemSelect = 6;
                        }
                        if (menuItemSelect == lbIndex)
                            menuItemSelect--;
                        if (GameSettings.DemoMode && menuItemSelect == achIndex)
                            menuItemSelect = 3;
                        if (GameSettings.DemoMode && menuItemSelect == lbIndex)
                            menuItemSelect = 3;
                        menuBase.menuSelectSound.Play();
                    }
                }
            }

            if (isActive)
            {
                // When the menu is opened over a running game, Escape or B returns to it, unless a
                // confirmed entry below sets a different state in the same frame.
                if (Input.Controller.CheckKeyToggle(Keys.Escape) ||
                    Input.Controller.CheckButtonToggle(Buttons.B,
                    0, AbductedGame.playerInfo[0].playerController))
                {
                    gameState = AbductedGame.GameStates.Run;
                }
            }

            // The click test needs menuItemSelect to be at least 0 so that a cleared selection
            // never indexes selectRects with -1.
            if (Input.Controller.CheckKeyToggle(Keys.Enter) ||
                (Input.Controller.LeftButtonToggle && menuItemSelect >= 0 &&
                 selectRects[menuItemSelect].Contains(Input.Controller.MouseLocation)) ||
                Input.Controller.CheckButtonToggle(Buttons.A,
                0, AbductedGame.playerInfo[0].playerController))
            {
                menuBase.menuChangeSound.Play();
                // The change sound plays on any confirm, but with a selection of -1 no case
                // matches and the state stays MainMenu.
                switch (menuItemSelect)
                {
                    case 0:
                        gameState = AbductedGame.GameStates.Campaign;
                        break;
                    case 1:
                        gameState = AbductedGame.GameStates.Arena;
                        break;
                    case 2:
                        gameState = AbductedGame.GameStates.Options;
                        break;
                    case 3:
                        gameState = AbductedGame.GameStates.Controls;
                        break;
                    case 4:
                        gameState = AbductedGame.GameStates.Achievements;
                        break;
                    case 5:
                        gameState = AbductedGame.GameStates.Leaderboard;
                        break;
                    case 6:
                        gameState = AbductedGame.GameStates.Credits;
                        break;
                    case 7:
                        // Opens a fixed web address through the shell and leaves the menu state
                        // unchanged.
                        System.Diagnostics.Process.Start(
                            new System.Diagnostics.ProcessStartInfo("http://store.indiecity.com/game/demon-house") { UseShellExecute = true });
                        break;
                    case 8:
                        // In trial or demo mode the Exit Game entry leads to the Sell state
                        // instead of exiting.
                        if (GameSettings.TrialMode || GameSettings.DemoMode)
                            gameState = AbductedGame.GameStates.Sell;
                        else
                            gameState = AbductedGame.GameStates.Exit;
                        break;
                }
            }

            // Scales move 3 units per second: at 60 frames per second that is 0.05 a frame, so an
            // entry grows from 0.75 to 1.0 in about five frames and then clamps there.
            for (int i = 0; i < maxSelectItems; i++)
            {
                if (i == menuItemSelect)
                {
                    selectItemsScale[i] +=
                        (float)gameTime.ElapsedGameTime.TotalSeconds * 3;
                    if (selectItemsScale[i] > 1.0f)
                        selectItemsScale[i] = 1.0f;
                }
                else
                {
                    selectItemsScale[i] -=
                        (float)gameTime.ElapsedGameTime.TotalSeconds * 3;
                    if (selectItemsScale[i] < 0.75f)
                        selectItemsScale[i] = 0.75f;
                }
            }

            return gameState;
        }

        /// <summary>
        /// Draws the menu
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch,
            MenuBase menuBase, float transition, float fontScale,
            AbductedGame.GameStates mode, bool isActive)
        {
            // Every draw call in this method falls between this Begin and the End at the bottom.
            spriteBatch.Begin();

            bool isDemo = GameSettings.DemoMode;
            bool isTrial = GameSettings.TrialMode;

            Rectangle safeArea = GameSettings.TitleSafeArea;
            // maxItems only sets the height of the block that is centred; the loop below still
            // runs over all nine indices and skips entries itself.
            int maxItems = maxSelectItems;
            if (!isTrial && !isDemo)
            {
                maxItems--; // not including buy
            }
            if (isDemo)
            {
                maxItems -= 2;  // no lb or ach
            }

            // Get the menu item screen locations and height
            float height = (int)((float)menuBase.LineSpacing * fontScale);
            // Centres the list vertically; for example a height of 720, 8 items and a spacing of
            // 40 give 360 - 160 = 200.
            int posY = (int)(GameSettings.ScreenRect.Height / 2 -
                    ((float)maxItems * height) / 2);
            int posX = GameSettings.ScreenRect.Width / 2;
            int posXBoth = posX;
            int posYBoth = posY;
            Vector2 pos = new Vector2((float)posXBoth, (float)posYBoth);

            // Now draw the actual menus
            Color menuColor = MenuBase.TextColor * transition;
            Color selectColor = MenuBase.SelectColor * transition;
            Color disabledColor = MenuBase.DisableColor * transition;

            for (int i = 0; i < maxSelectItems; i++)
            {
                if (i == buyIndex && !isTrial && !isDemo)
                    continue;
                if (isDemo && i == achIndex)
                    continue;
                if (isDemo && i == lbIndex)
                    continue;
                // The leaderboard entry is skipped in every mode, which matches the navigation
                // that steps over index 5.
                if (i == lbIndex)
                    continue;

                menuBase.DrawMenuItem(
                    spriteBatch,
                    Messages[i],
                    pos,
                    menuItemSelect == i,
                    fontScale,
                    selectItemsScale[i],
                    selectColor,
                    menuColor);

                // Get the hit rec
                Vector2 sSize = menuBase.MeasureString(Messages[i]);
                // The hit rectangle uses the current row's Y and an X that centres this string at
                // the current font scale, and Update tests the mouse against it.
                pos.X = GameSettings.ScreenRect.Width / 2 -
                        (sSize.X * fontScale) / 2;
                selectRects[i] = new Rectangle(
                    (int)pos.X,
                    (int)pos.Y,
                    (int)(sSize.X * fontScale),
                    (int)(sSize.Y * fontScale));

                // Adjust to next drawing loc
                pos.Y += height;
            }

            // Back to title
            if (isActive)
            {
                string text;
                // The prompt text depends on whether player one uses the keyboard or a pad.
                if ((int)AbductedGame.playerInfo[0].playerController ==
                    (int)AbductedGame.PlayerController.KeyBoard)
                    text = "Press < to return to game";
                else
                    text = "' to return to game";

                int width2 = (int)((float)menuBase.selectFont.MeasureString(
                    text).X);
                // Centres the prompt but never places it left of the title safe area, so a wide
                // prompt stays inside it.
                pos.X = Math.Max(
                    GameSettings.ScreenRect.Width / 2 - width2 / 2,
                    safeArea.X);

                menuBase.DrawMenuItem(spriteBatch,
                    text,
                    pos,
                    true,
                    fontScale,
                    0.75f,
                    selectColor,
                    menuColor);
            }

            // Draw cursor if keyboard
            if ((int)AbductedGame.playerInfo[0].playerController ==
                (int)AbductedGame.PlayerController.KeyBoard)
                menuBase.DrawMouseCursor(spriteBatch);
            spriteBatch.End();
        }

        #endregion
    }
}
