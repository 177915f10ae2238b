/*
 * Runs the arena setup menu, where the first player picks difficulty, map, player count, lives and
 * split-screen layout, then starts a match or returns to the main menu. Update moves the selection
 * with the mouse, keys or pad and changes the chosen row's value through MenuBase. Draw renders
 * the rows and records the slider hit rectangles that the next Update tests the mouse against, so
 * the two methods share selectRects and the current* fields. Pressing Start copies the choices
 * into GameSettings, and pressing Back reloads them from there, so edits that are not confirmed
 * are discarded. LoadContent must run before Draw, because Draw reads the arena texture.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{
    class ArenaScreen : BaseScreen
    {
        #region Variables

        /// <summary>
        /// Option counts passed to HorizontalSelect as upper bounds. The difficulty, map, player
        /// and screen counts match the four, two, two and two names that Draw indexes with these
        /// selections.
        /// </summary>
        const int maxDifficultyItems = 4;
        /// <summary>
        /// Rows 0–4 are the option rows, 5 is the Start button and 6 is the Back button.
        /// </summary>
        const int maxItemSelect = 7;
        const int maxMapSelect = 2;
        const int maxPlayerSelect = 2;
        const int maxScreenSelect = 2;

        /// <summary>
        /// Left/right arrow pairs for the sliders: buttons[2k] and buttons[2k+1] belong to option
        /// row k. Rows 0–4 use indices 0–9.
        /// </summary>
        Button[] buttons = new Button[12];
        Button[] selectButtons = new Button[2];

        public int currentDifficultySelect = 1;
        public int difficultySelect = 1;
        /// <summary>
        /// A value of -1 means no row is selected. The first Update that is not driven by the mouse
        /// changes it to row 0.
        /// </summary>
        int currentItemSelect = -1;
        int currentMapSelect = 0;
        int currentPlayerSelect = 0;
        int currentScreenSelect = 0;
        /// <summary>
        /// Kept in the range 1–10 by the HorizontalSelect bounds. Draw uses currentLives - 1 to
        /// index the ten lives labels, so a value of 0 would be out of range.
        /// </summary>
        int currentLives = 5;

        /// <summary>
        /// Rows with false are skipped by VerticalSelect. Only row 4 (split screen) is switched
        /// off, which happens each Update while one player is chosen.
        /// </summary>
        bool[] itemsEnabled = new bool[maxItemSelect];
        float[] itemsScale = new float[maxItemSelect];
        /// <summary>
        /// Mouse hit areas for each row. Draw fills rows 0–4 only in slider (keyboard) mode. Rows 5
        /// and 6 keep their default empty rectangles, so the Start/Back buttons are hit-tested
        /// through Button.Intersects instead.
        /// </summary>
        Rectangle[] selectRects = new Rectangle[maxItemSelect];

        /// <summary>
        /// Mouse hover is handled only on frames where the cursor moved, so a mouse resting still
        /// does not override keyboard or pad navigation.
        /// </summary>
        Point oldMouseLocation;

        Texture2D arenaSelect;

        #endregion

        #region LoadContent, Reset

        public void LoadContent(GraphicsDevice graphics, ContentManager content)
        {
            // The image holds one preview per map, stacked vertically. Draw shows the top half or
            // the bottom half.
            arenaSelect = content.Load<Texture2D>("graphics/arenaselect");

            // Each pass builds one left/right pair. Both buttons come from the arrows sheet:
            // column x=0 for the left arrow and x=64 for the right arrow, with three 64-pixel rows
            // of source rectangles per button.
            for (int i = 0; i < buttons.Length; i += 2)
            {
                buttons[i] = new Button(
                    new Rectangle(0, 0, 64, 64),
                    new Rectangle(0, 64, 64, 64),
                    new Rectangle(0, 128, 64, 64),
                    Vector2.Zero);

                buttons[i + 1] = new Button(
                    new Rectangle(64, 0, 64, 64),
                    new Rectangle(64, 64, 64, 64),
                    new Rectangle(64, 128, 64, 64),
                    Vector2.Zero);

                buttons[i].LoadContent(graphics, "Graphics/arrows", content);
                buttons[i + 1].LoadContent(graphics, "Graphics/arrows", content);
            }

            // Update passes !isTrial as this button's enabled flag, so Start cannot be activated
            // while a locked map is chosen.
            selectButtons[0] = new Button("Start", "Locked");
            selectButtons[1] = new Button("Back");

            for (int i = 0; i < itemsEnabled.Length; i++)
                itemsEnabled[i] = true;

            Reset();
        }

        /// <summary>
        /// Clears the selection and the edited menu values. currentDifficultySelect and
        /// currentLives are not touched here, so they keep their previous values.
        /// </summary>
        public void Reset()
        {
            currentItemSelect = -1;
            difficultySelect = 1;
            currentMapSelect = 0;
            currentPlayerSelect = 0;
            currentScreenSelect = 0;
            MenuBase.SetScaleArray(itemsScale, currentItemSelect);
        }

        /// <summary>
        /// True when player 1 uses a pad or joystick. Draw then shows plain text rows instead of
        /// sliders with clickable arrows.
        /// </summary>
        private bool UseGamePad(int index)
        {
            return (AbductedGame.playerInfo[index].playerController == AbductedGame.PlayerController.GamePad || AbductedGame.playerInfo[index].playerController == AbductedGame.PlayerController.JoyStick);
        }
        #endregion

        #region Update

        /// <summary>
        /// Returns the game state for the next frame: StartLoading after a confirm, MainMenu after
        /// a back action, and otherwise the mode that was passed in.
        /// </summary>
        public AbductedGame.GameStates Update(GameTime gameTime, MenuBase menuBase, AbductedGame.GameStates mode, float fontScale)
        {
            // Trial or demo builds may only use the first map. With any other map chosen,
            // navigation and Start are locked, but the map value itself can still be changed on
            // row 1.
            bool isTrial = (GameSettings.TrialMode || GameSettings.DemoMode) && (currentMapSelect > 0);

            bool mouseMove = false;
            bool activateButton = false;
            bool backButton = false;

            bool keyboard = AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.KeyBoard;

            if (keyboard)
            {
                Point mouseLocation;
                mouseLocation = Input.Controller.MouseLocation;
                // With several rows, the last mouse hit wins: a rectangle match, then Start (5),
                // then Back (6). The select sound plays once if the row changed.
                if (mouseLocation != oldMouseLocation)
                {
                    oldMouseLocation = mouseLocation;
                    mouseMove = true;
                    int oldItemSelect = currentItemSelect;
                    for (int i = 0; i < selectRects.Length; i++)
                    {
                        if (selectRects[i].Contains(mouseLocation))
                        {
                            currentItemSelect = i;
                            break;
                        }
                    }

                    if (selectButtons[0].Intersects(mouseLocation, fontScale))
                        currentItemSelect = 5;
                    if (selectButtons[1].Intersects(mouseLocation, fontScale))
                        currentItemSelect = 6;

                    if (currentItemSelect != oldItemSelect)
                        menuBase.menuSelectSound.Play();
                }
            }
            if (!mouseMove)
            {
                // Gives the keyboard or pad a starting point when nothing is selected yet, for
                // example after Reset or after the mouse left every row.
                if (currentItemSelect < 0)
                {
                    currentItemSelect = 0;
                    MenuBase.SetScaleArray(itemsScale, currentItemSelect);
                }

                // Enable/disable screen change item
                itemsEnabled[4] = (currentPlayerSelect > 0);

                if (!isTrial)
                    currentItemSelect = menuBase.VerticalSelect(currentItemSelect, keyboard ? 7 : 5, 0, itemsEnabled, AbductedGame.playerInfo[0].playerIndex, AbductedGame.playerInfo[0].playerController, gameTime);
                // Start and Back sit side by side, so Right/Left moves between 5 and 6 instead of
                // changing a value.
                if (currentItemSelect == 5 && Input.Controller.CheckKeyToggle(Keys.Right))
                {
                    menuBase.menuSelectSound.Play();
                    currentItemSelect++;
                }

                if (currentItemSelect == 6 && Input.Controller.CheckKeyToggle(Keys.Left))
                {
                    menuBase.menuSelectSound.Play();
                    currentItemSelect--;
                }
            }

            // Only the selected option row reacts to horizontal input. Rows 5 and 6 fall to the
            // default case.
            switch (currentItemSelect)
            {
                case 0:
                    {
                        currentDifficultySelect = menuBase.HorizontalSelect(
                            currentDifficultySelect,
                            0,
                            maxDifficultyItems,
                            buttons[0],
                            buttons[1],
                            0,
                            AbductedGame.playerInfo[0].playerIndex,
                            AbductedGame.playerInfo[0].playerController,
                            gameTime);
                        break;
                    }
                case 1:
                    {
                        currentMapSelect = menuBase.HorizontalSelect(
                            currentMapSelect,
                            0,
                            maxMapSelect,
                            buttons[2],
                            buttons[3],
                            0,
                            AbductedGame.playerInfo[0].playerIndex,
                            AbductedGame.playerInfo[0].playerController,
                            gameTime);

                        break;
                    }
                case 2:
                    {
                        currentPlayerSelect = menuBase.HorizontalSelect(
                            currentPlayerSelect,
                            0,
                            maxPlayerSelect,
                            buttons[4],
                            buttons[5],
                            0,
                            AbductedGame.playerInfo[0].playerIndex,
                            AbductedGame.playerInfo[0].playerController,
                            gameTime);
                        break;
                    }
                case 3:
                    {
                        currentLives = menuBase.HorizontalSelect(
                            currentLives,
                            1,
                            10,
                            buttons[6],
                            buttons[7],
                            0,
                            AbductedGame.playerInfo[0].playerIndex,
                            AbductedGame.playerInfo[0].playerController,
                            gameTime);
                        break;
                    }
                case 4:
                    {
                        currentScreenSelect = menuBase.HorizontalSelect(
                            currentScreenSelect,
                            0,
                            maxScreenSelect,
                            buttons[8],
                            buttons[9],
                            0,
                            AbductedGame.playerInfo[0].playerIndex,
                            AbductedGame.playerInfo[0].playerController,
                            gameTime);
                        break;
                    }
                default:
                    break;
            }

            // Button.Update reports a click or activation. The last argument marks the button as
            // focused when keyboard selection is on it.
            if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.KeyBoard)
            {
                activateButton = selectButtons[0].Update(gameTime, menuBase, Input.Controller.MouseLocation, Input.Controller.LeftButtonToggle, fontScale, !isTrial, currentItemSelect == 5);
                backButton = selectButtons[1].Update(gameTime, menuBase, Input.Controller.MouseLocation, Input.Controller.LeftButtonToggle, fontScale, true, currentItemSelect == 6);
            }

            // Confirm writes every edited value into GameSettings, then asks the game to start
            // loading the arena.
            if (!isTrial)
            {
                if (Input.Controller.CheckKeyToggle(Keys.Enter) || activateButton || Input.Controller.CheckButtonToggle(Buttons.A, AbductedGame.playerInfo[0].playerIndex, AbductedGame.playerInfo[0].playerController))
                {
                    GameSettings.DifficultySelect = (GameSettings.Difficulty)currentDifficultySelect;
                    GameSettings.PlayerCount = currentPlayerSelect;
                    GameSettings.MapSelect = currentMapSelect;
                    GameSettings.lives = currentLives;
                    GameSettings.ScreenSelect = currentScreenSelect;
                    mode = AbductedGame.GameStates.StartLoading;
                    menuBase.menuChangeSound.Play();
                }
            }
            // Cancel undoes any unconfirmed edits by reloading the saved settings, then returns to
            // the main menu.
            if (Input.Controller.CheckKeyToggle(Keys.Escape) || backButton || Input.Controller.CheckButtonToggle(Buttons.B, AbductedGame.playerInfo[0].playerIndex, AbductedGame.playerInfo[0].playerController))
            {
                currentDifficultySelect = (int)GameSettings.DifficultySelect;
                currentPlayerSelect = GameSettings.PlayerCount;
                currentMapSelect = GameSettings.MapSelect;
                currentLives = GameSettings.lives;
                currentScreenSelect = GameSettings.ScreenSelect;
                mode = AbductedGame.GameStates.MainMenu;
                menuBase.menuChangeSound.Play();
            }

            // Update menu item scale
            for (int i = 0; i < maxItemSelect; i++)
            {
                if (i == currentItemSelect)
                {
                    itemsScale[i] += (float)gameTime.ElapsedGameTime.TotalSeconds * 3f;
                    if (itemsScale[i] > 1f) itemsScale[i] = 1f;
                }
                else
                {
                    itemsScale[i] -= (float)gameTime.ElapsedGameTime.TotalSeconds * 3f;
                    if (itemsScale[i] < .75f) itemsScale[i] = .75f;
                }
            }

            return mode;
        }
        #endregion

        /// <summary>
        /// Measures the text, centres it horizontally, stores its hit rectangle in
        /// selectRects[index] and returns the text unchanged. For example, on a 1280-wide screen,
        /// text 200 wide at fontScale 0.8 is 160 wide, so it starts at x = 640 - 80 = 560.
        /// </summary>
        private string SetRect(int index, string message, Vector2 loc, MenuBase menuBase, float fontScale)
        {
            Vector2 size = menuBase.MeasureString(message);
            loc.X = (GameSettings.ScreenRect.Width / 2) - ((size.X * fontScale) / 2);
            selectRects[index] = new Rectangle((int)loc.X, (int)loc.Y, (int)(size.X * fontScale), (int)(size.Y * fontScale));
            return message;
        }

        #region Draw
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase menuBase, float transition, float fontScale, AbductedGame.GameStates mode)
        {
            // The arena menu is drawn at 80% of the shared menu font size.
            fontScale *= 0.8f;

            // A negative transition triggers Reset, which clears the selection and edited values
            // before the screen is shown again.
            if (transition < 0)
            {
                Reset();
            }

            Rectangle titleSafeArea = GameSettings.TitleSafeArea;

            spriteBatch.Begin();

            int halfWidth = GameSettings.ScreenRect.Width / 2;
            int y = GameSettings.TitleSafeArea.Y;
            int x = halfWidth;
            Vector2 pos = new Vector2(x, y);

            // Truncated to whole pixels so the rows sit on integer positions.
            float lineSpacing = (int)(menuBase.LineSpacing * fontScale);

            // Multiplying the colours by transition fades the whole menu in and out together.
            Color menuColor = MenuBase.TextColor * transition;
            Color menuHiLiteColor = MenuBase.SelectColor * transition;
            Color menuDisableColor = MenuBase.DisableColor * transition;

            string message = "Start Arena";
            menuBase.DrawMenuItem(spriteBatch, message, pos, true, fontScale, 1, menuHiLiteColor, menuColor);

            string[] optionStr0 = { "Easy", "Normal", "Hard", "Insane" };
            string[] optionStr1 = { "Graveyard", "Death Bowl" };
            string[] optionStr2 = { "One", "Two" };
            string[] optionStr3 = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "10" };
            string[] optionStr4 = { "Vertical", "Horizontal" };

            bool isTrial = (GameSettings.TrialMode || GameSettings.DemoMode) && (currentMapSelect > 0);

            // In a locked trial state every pad-style row is drawn disabled through this delegate.
            // Slider rows ignore it.
            MenuBase.MenuItemDelegate item;
            if (isTrial)
                item = menuBase.DrawDisabledMenuItem;
            else
                item = menuBase.DrawMenuItem;

            pos.Y += lineSpacing;

            // Keyboard players get a slider whose returned rectangle becomes the mouse hit area
            // for that row. Pad players get a text row and no rectangle.
            if (UseGamePad(0))
                item(spriteBatch, "Difficulty: " + optionStr0[currentDifficultySelect], pos, currentItemSelect == 0, fontScale, itemsScale[0], menuHiLiteColor, menuColor);
            else
                selectRects[0] = menuBase.DrawSlider(spriteBatch, "Difficulty:", optionStr0[currentDifficultySelect], 5, pos, (currentItemSelect == 0), fontScale, itemsScale[0], menuHiLiteColor, menuColor, buttons[0], buttons[1]);

            pos.Y += lineSpacing;

            if (UseGamePad(0))
                item(spriteBatch, "Map: " + optionStr1[currentMapSelect], pos, currentItemSelect == 1, fontScale, itemsScale[1], menuHiLiteColor, menuColor);
            else
                selectRects[1] = menuBase.DrawSlider(spriteBatch, "Map:", optionStr1[currentMapSelect], 8, pos, (currentItemSelect == 1), fontScale, itemsScale[1], menuHiLiteColor, menuColor, buttons[2], buttons[3]);

            pos.Y += lineSpacing;

            if (UseGamePad(0))
                item(spriteBatch, "Players: " + optionStr2[currentPlayerSelect], pos, currentItemSelect == 2, fontScale, itemsScale[2], menuHiLiteColor, menuColor);
            else
                selectRects[2] = menuBase.DrawSlider(spriteBatch, "Players:", optionStr2[currentPlayerSelect], 3, pos, (currentItemSelect == 2), fontScale, itemsScale[2], menuHiLiteColor, menuColor, buttons[4], buttons[5]);

            pos.Y += lineSpacing;

            // Lives run from 1 to 10, so currentLives - 1 indexes the ten labels.
            if (UseGamePad(0))
                item(spriteBatch, "Lives: " + optionStr3[currentLives - 1], pos, currentItemSelect == 3, fontScale, itemsScale[3], menuHiLiteColor, menuColor);
            else
                selectRects[3] = menuBase.DrawSlider(spriteBatch, "Lives:", optionStr3[currentLives - 1], 2, pos, (currentItemSelect == 3), fontScale, itemsScale[3], menuHiLiteColor, menuColor, buttons[6], buttons[7]);

            pos.Y += lineSpacing;

            // Player index 0 means "One". Split screen does not apply then, so the row is greyed
            // out and its hit rectangle is not refreshed.
            if (currentPlayerSelect < 1)
                menuBase.DrawDisabledMenuItem(spriteBatch, "Split Screen: " + optionStr4[currentScreenSelect], pos, currentItemSelect == 4, fontScale, itemsScale[4], menuHiLiteColor, menuColor);
            else if (UseGamePad(0))
                item(spriteBatch, "Split Screen: " + optionStr4[currentScreenSelect], pos, currentItemSelect == 4, fontScale, itemsScale[4], menuHiLiteColor, menuColor);
            else
                selectRects[4] = menuBase.DrawSlider(spriteBatch, "Split Screen:", optionStr4[currentScreenSelect], 8, pos, (currentItemSelect == 4), fontScale, itemsScale[4], menuHiLiteColor, menuColor, buttons[8], buttons[9]);

            pos.Y += lineSpacing;

            // Chooses the top half of the texture for the first map and the bottom half otherwise.
            // For example, a 512×512 texture gives a 512×256 clip starting at y=0 or y=256.
            Rectangle clip = (currentMapSelect == 0) ?
                new Rectangle(0, 0, arenaSelect.Width, arenaSelect.Height / 2) :
                new Rectangle(0, arenaSelect.Height / 2, arenaSelect.Width, arenaSelect.Height / 2);


            // Centres the preview horizontally below the last row. On a 1280-wide screen a
            // 512-wide image starts at x=384.
            Rectangle r = new Rectangle(
                (GameSettings.ScreenRect.Width - arenaSelect.Width) / 2,
                (int)pos.Y,
                arenaSelect.Width,
                arenaSelect.Height / 2);

            spriteBatch.Draw(arenaSelect, r, clip, Color.White);
            pos.Y += r.Height;
            pos.Y += lineSpacing;

            // Pad and joystick users see button hints. Keyboard users get clickable Start/Back
            // buttons and a mouse cursor. This test uses only TrialMode, while isTrial also covers
            // DemoMode.
            if (AbductedGame.playerInfo[0].playerController != AbductedGame.PlayerController.KeyBoard)
            {
                message = (GameSettings.TrialMode && (currentMapSelect > 0)) ? 
                    "% Disabled in Trial             " : 
                    "% Begin    '  Return";
                // Draws the greyed trial notice, then overdraws a Return hint padded with spaces,
                // so Return stays active and lines up with the notice.
                if (GameSettings.TrialMode && (currentMapSelect > 0))
                {
                    menuBase.DrawDisabledMenuItem(spriteBatch, message, pos, true, fontScale, 0.75f, menuHiLiteColor, menuColor);
                    message = "                       '  Return";
                    menuBase.DrawMenuItem(spriteBatch, message, pos, true, fontScale, 0.75f, menuHiLiteColor, menuColor);
                }
                else
                    menuBase.DrawMenuItem(spriteBatch, message, pos, true, fontScale, 0.75f, menuHiLiteColor, menuColor);
            }

            // Draw buttons
            else
            {
                // Start is centred at one quarter of the screen width and Back at three quarters.
                // SetPosition before Draw also updates where Button.Intersects will test.
                pos.X = GameSettings.ScreenRect.Width / 4;
                selectButtons[0].SetPosition(pos);
                selectButtons[0].Draw(gameTime, spriteBatch, menuBase, fontScale, menuHiLiteColor, menuColor, false);
                pos.X = (GameSettings.ScreenRect.Width * 3) / 4;
                selectButtons[1].SetPosition(pos);
                selectButtons[1].Draw(gameTime, spriteBatch, menuBase, fontScale, menuHiLiteColor, menuColor, false);

                menuBase.DrawMouseCursor(spriteBatch);
            }

            spriteBatch.End();
        }
        #endregion
    }
}
