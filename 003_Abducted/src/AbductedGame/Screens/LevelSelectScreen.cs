/*
 * Runs the level choice menu: four level entries, one of them hidden, plus Return. Each entry is
 * unlocked by achievement counts and locked entirely in trial or demo builds. Update moves the
 * selection with the mouse, keys, d-pad or thumbstick, skipping locked entries, and maps a confirm
 * to the matching difficulty state or back to Campaign. Draw renders the entries and rebuilds the
 * mouse rectangles that Update tests, so the two share selectRects and menuItemSelect.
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
    class LevelSelectScreen : BaseScreen
    {
        Rectangle[] selectRects = new Rectangle[maxSelectItems];
        float[] selectItemsScale = new float[maxSelectItems];
        /// <summary>
        /// Index order matters: 0–3 are levels and 4 is Return. The switch in Update and the unlock
        /// checks rely on these positions.
        /// </summary>
        string[] Messages = { "Haunted Hause", "Underground Temple", "Boss Fight!", "Debug Map", "Return" };
        /// <summary>
        /// Labels shown in place of Messages for entries that are locked.
        /// </summary>
        string[] DemoMessages = { "Haunted Hause", "Locked", "Locked", "Debug Map", "Return" };
        const float scale = 0.8f;
        const int maxSelectItems = 5;

        int menuItemSelect = 0;
        Point oldMouseLocation;

        public void LoadContent(GraphicsDevice graphics, ContentManager content)
        {
            MenuBase.SetScaleArray(selectItemsScale, 0);
        }

        public void Reset()
        {
            menuItemSelect = 0;
            MenuBase.SetScaleArray(selectItemsScale, menuItemSelect);
        }

        /// <summary>
        /// Starts each frame in LevelSelect, so the state only changes when a confirm or back
        /// action happens this frame.
        /// </summary>
        public AbductedGame.GameStates Update(GameTime gameTime, MenuBase menuBase)
        {
            AbductedGame.GameStates mode = AbductedGame.GameStates.LevelSelect;
            bool mouseMove = false;

            if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.KeyBoard)
            {
                Point mouseLocation;
                mouseLocation = Input.Controller.MouseLocation;
                if (mouseLocation != oldMouseLocation)
                {
                    oldMouseLocation = mouseLocation;
                    mouseMove = true;
                    int oldItemSelect = menuItemSelect;
                    // Hover ignores locked entries: in trial/demo, entries 1–3; otherwise entry 1
                    // until the haunted-house count is nonzero and entry 2 until the cave count is
                    // nonzero. Draw never fills rectangle 3, so its empty default rectangle cannot
                    // contain the cursor. There is no break, so the last unlocked match wins.
                    for (int i = 0; i < selectRects.Length; i++)
                    {
                        if (selectRects[i].Contains(mouseLocation))
                        {
                            bool skip = false;

                            if ((GameSettings.TrialMode || GameSettings.DemoMode))
                            {
                                if ((i > 0) && (i < 4))
                                    skip = true;
                            }
                            else
                            {
                                if ((GameSettings.Achievements.Count[(int)GameSettings.PlayerStats.HAUNTEDHOUSE] == 0) && (i == 1))
                                    skip = true;
                                else if ((GameSettings.Achievements.Count[(int)GameSettings.PlayerStats.CAVE] == 0) && (i == 2))
                                    skip = true;
                            }

                            if (!skip)
                                menuItemSelect = i;
                        }
                    }
                    if (menuItemSelect != oldItemSelect)
                        menuBase.menuSelectSound.Play();
                }
            }
            if (!mouseMove)
            {
                if (menuItemSelect < 0)
                {
                    menuItemSelect = 0;
                    MenuBase.SetScaleArray(selectItemsScale, menuItemSelect);
                }

                int vert = Input.Controller.GetVertThumbStick(AbductedGame.playerInfo[0].playerIndex, AbductedGame.playerInfo[0].playerController, (float)gameTime.ElapsedGameTime.TotalSeconds);

                // Moving down skips locked entries. Trial and demo jump straight to Return (4),
                // and entry 3 is always passed over. Example: from 0 with both counts zero, the
                // selection goes 1 → 2 → 3 → 4. Going past 4 clamps silently, without the select
                // sound.
                if (Input.Controller.CheckKeyToggle(Keys.Down) || Input.Controller.CheckButtonToggle(Buttons.DPadDown, AbductedGame.playerInfo[0].playerIndex, AbductedGame.playerInfo[0].playerController) || vert == -1)
                {
                    menuItemSelect++;
                    if (GameSettings.TrialMode || GameSettings.DemoMode)
                        menuItemSelect = 4;
                    if (menuItemSelect == 1 && GameSettings.Achievements.Count[(int)GameSettings.PlayerStats.HAUNTEDHOUSE] == 0)
                        menuItemSelect++;
                    if (menuItemSelect == 2 && GameSettings.Achievements.Count[(int)GameSettings.PlayerStats.CAVE] == 0)
                        menuItemSelect++;
                    if (menuItemSelect == 3)
                        menuItemSelect = 4;

                    if (menuItemSelect > 4)
                        menuItemSelect = 4;
                    else
                        menuBase.menuSelectSound.Play();
                }
                // Moving up mirrors moving down: trial/demo jump to 0, entry 3 becomes 2, and
                // locked entries are skipped. Example: from 4 with the cave count zero and the
                // haunted-house count nonzero, the selection goes 3 → 2 → 1. Going below 0 clamps
                // silently.
                if (Input.Controller.CheckKeyToggle(Keys.Up) || Input.Controller.CheckButtonToggle(Buttons.DPadUp, AbductedGame.playerInfo[0].playerIndex, AbductedGame.playerInfo[0].playerController) || vert == 1)
                {
                    menuItemSelect--;
                    if (GameSettings.TrialMode || GameSettings.DemoMode)
                        menuItemSelect = 0;
                    if (menuItemSelect == 3)
                        menuItemSelect = 2;
                    if (menuItemSelect == 2 && GameSettings.Achievements.Count[(int)GameSettings.PlayerStats.CAVE] == 0)
                        menuItemSelect--;
                    if (menuItemSelect == 1 && GameSettings.Achievements.Count[(int)GameSettings.PlayerStats.HAUNTEDHOUSE] == 0)
                        menuItemSelect--;

                    if (menuItemSelect < 0)
                        menuItemSelect = 0;
                    else
                        menuBase.menuSelectSound.Play();
                }
            }

            // A mouse click confirms only when it lands inside the currently selected entry's
            // rectangle, not anywhere on the screen.
            if (Input.Controller.CheckKeyToggle(Keys.Enter) || (Input.Controller.LeftButtonToggle && (menuItemSelect >= 0) && selectRects[menuItemSelect].Contains(Input.Controller.MouseLocation)) || Input.Controller.CheckButtonToggle(Buttons.A, AbductedGame.playerInfo[0].playerIndex, AbductedGame.playerInfo[0].playerController))
            {
                menuBase.menuChangeSound.Play();

                // Locked entries 1 and 2 re-check their achievement counts here and leave the mode
                // unchanged if still locked. The change sound has already played at that point.
                switch (menuItemSelect)
                {
                    case 0:
                        mode = AbductedGame.GameStates.Difficulty1A;
                        break;

                    case 1:
                        if (GameSettings.Achievements.Count[(int)GameSettings.PlayerStats.HAUNTEDHOUSE] > 0)
                            mode = AbductedGame.GameStates.Difficulty2;
                        break;

                    case 2:
                        if (GameSettings.Achievements.Count[(int)GameSettings.PlayerStats.CAVE] > 0)
                            mode = AbductedGame.GameStates.Difficulty3;
                        break;

                    case 3:
                        mode = AbductedGame.GameStates.Difficulty4;
                        break;

                    case 4:
                        mode = AbductedGame.GameStates.Campaign;
                        break;
                }
            }
            // Back leads to Campaign, the same target as the Return entry.
            if (Input.Controller.CheckKeyToggle(Keys.Escape) || Input.Controller.CheckButtonToggle(Buttons.B, AbductedGame.playerInfo[0].playerIndex, AbductedGame.playerInfo[0].playerController))
            {
                mode = AbductedGame.GameStates.Campaign;
                menuBase.menuChangeSound.Play();
            }

            // Update menu item scale
            for (int i = 0; i < maxSelectItems; i++)
            {
                if (i == menuItemSelect)
                {
                    selectItemsScale[i] += (float)gameTime.ElapsedGameTime.TotalSeconds * 3f;
                    if (selectItemsScale[i] > 1f) selectItemsScale[i] = 1f;
                }
                else
                {
                    selectItemsScale[i] -= (float)gameTime.ElapsedGameTime.TotalSeconds * 3f;
                    if (selectItemsScale[i] < .75f) selectItemsScale[i] = .75f;
                }
            }


            return mode;
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase menuBase, float transition, float fontScale, AbductedGame.GameStates mode)
        {
            // A negative transition resets the selection to the first entry.
            if (transition < 0)
                Reset();

            spriteBatch.Begin();

            Rectangle titleSafeArea = GameSettings.TitleSafeArea;
            float lineSpacing = (int)(menuBase.LineSpacing * fontScale);

            int halfWidth = GameSettings.ScreenRect.Width / 2;
            // Starts four line spacings above the vertical centre of the title-safe area, so the
            // block sits roughly centred.
            int y = (int)((titleSafeArea.Y + titleSafeArea.Height / 2) - (lineSpacing * 4));
            int x = halfWidth;
            Vector2 pos = new Vector2(x, y);

            Color menuColor = MenuBase.TextColor * transition;
            Color menuHiLiteColor = MenuBase.SelectColor * transition;
            Color menuDisableColor = MenuBase.DisableColor * transition;

            string message = "Choose Level";
            menuBase.DrawMenuItem(spriteBatch, message, pos, true, fontScale*1.2f, 1, menuHiLiteColor, menuColor);
            pos.Y += lineSpacing*2;
            for (int i = 0; i < maxSelectItems; i++)
            {
                // Entry 3 is neither drawn nor given a hit rectangle, and it takes no vertical
                // space.
                if (i == 3)
                {
                    continue;
                }

                bool skip = false;

                if (i == 1 && GameSettings.Achievements.Count[(int)GameSettings.PlayerStats.HAUNTEDHOUSE] == 0)
                    skip = true;
                else if (i == 2 && GameSettings.Achievements.Count[(int)GameSettings.PlayerStats.CAVE] == 0)
                    skip = true;

                // Locked entries show the DemoMessages label. In trial/demo every entry uses that
                // set, where 0 and 4 match Messages anyway.
                string m = (GameSettings.TrialMode || GameSettings.DemoMode || skip) ? DemoMessages[i] : Messages[i];

                // Entries 0 and 4 are always drawn as active. Others appear active only in a full
                // build once unlocked, and disabled entries never show as selected.
                if (!GameSettings.DemoMode && !GameSettings.TrialMode && !skip || i == 0 || i == 4)
                    menuBase.DrawMenuItem(spriteBatch, m, pos, (menuItemSelect == i), fontScale, selectItemsScale[i], menuHiLiteColor, menuColor);
                else
                    menuBase.DrawDisabledMenuItem(spriteBatch, m, pos, false, fontScale, 0.75f, menuHiLiteColor, menuColor);

                // The hit rectangle is sized from the full level name even when a locked label is
                // shown, centred at the screen's middle.
                Vector2 size = menuBase.MeasureString(Messages[i]);
                pos.X = (GameSettings.ScreenRect.Width / 2) - ((size.X * fontScale) / 2);
                selectRects[i] = new Rectangle((int)pos.X, (int)pos.Y, (int)(size.X * fontScale), (int)(size.Y * fontScale));
                pos.Y += lineSpacing;
            }

            // Shown while any entry other than the first level or Return is selected.
            if ((menuItemSelect > 0) && (menuItemSelect != 4))
            {
                pos.Y += lineSpacing;
                menuBase.DrawMenuItem(spriteBatch, "Trophies Disabled if Selected.", pos, false, fontScale, 0.75f, menuHiLiteColor, menuColor);
            }

            if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.KeyBoard)
                menuBase.DrawMouseCursor(spriteBatch);

            spriteBatch.End();
        }
    }
}
