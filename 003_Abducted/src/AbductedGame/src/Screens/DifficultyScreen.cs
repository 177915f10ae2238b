/*
 * Runs the difficulty-choice menu: the caller alternates Update, which reads mouse, keyboard,
 * D-pad and thumbstick input to move a highlight over four difficulty entries and returns the next
 * game state, with Draw, which renders the title, entries, a flavour line and a return prompt.
 * State is shared across the two calls: Draw rebuilds the per-item hit rectangles and the return
 * rectangle each frame, and the next Update hit-tests the mouse against them. Confirming stores
 * the choice in GameSettings.DifficultySelect and picks the next state from the screen variant the
 * caller passes in; cancelling goes back to the campaign menu.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;

namespace Abducted
{
    class DifficultyScreen : BaseScreen
    {
        /// <summary>
        /// Index of the highlighted entry, 0 (Easy) to 3 (Insane), or -1 for none; it also serves
        /// as the value stored on confirm and picks the flavour line in Draw.
        /// </summary>
        public int currentDifficultySelect = -1;
        public int difficultySelect = -1;
        /// <summary>
        /// Current draw scale of each entry, animated between MenuBase.UnSelectScale and
        /// MenuBase.SelectScale by Update.
        /// </summary>
        float[] difficultyItemsScale = new float[maxDifficultyItems];
        /// <summary>
        /// Screen-space hit boxes for the entries, written by Draw and read by the following
        /// Update, so before the first Draw they are all empty and no mouse hit can match.
        /// </summary>
        Rectangle[] selectRects = new Rectangle[maxDifficultyItems];
        const int maxDifficultyItems = 4;

        string[] Messages = new string[4] { "Easy", "Normal", "Hard", "Insane" };
        private float returnItemSelect;
        private Rectangle rtnRect;
        private bool returnPressed;
        private bool returnSelected;
        private Point oldMouseLocation;

        public void LoadContent(GraphicsDevice graphics, ContentManager content)
        {
            // Resets the scales so every entry starts at the unselected size.
            Reset();
        }

        public void Reset()
        {
            difficultySelect = -1;
            // Passes difficultySelect, which was just set to -1, to MenuBase.SetScaleArray;
            // currentDifficultySelect is left as it was.
            MenuBase.SetScaleArray(difficultyItemsScale, difficultySelect);
            returnItemSelect = MenuBase.UnSelectScale;
        }

        public AbductedGame.GameStates Update(GameTime gameTime, MenuBase menuBase, AbductedGame.GameStates mode)
        {
            int lsKeys;
            int i, old;
            Point mousePoint;
            bool mouseMoved = false;

            // Turns the vertical stick into a step: -1 moves the highlight down and 1 moves it up,
            // as the checks below use it.
            lsKeys = Input.Controller.GetVertThumbStick(AbductedGame.playerInfo[0].playerIndex, AbductedGame.playerInfo[0].playerController, (float)gameTime.ElapsedGameTime.TotalSeconds);
            returnPressed = false;
            // Both flags are recomputed each frame and stay false unless the mouse is the active
            // controller.
            returnSelected = false;

            if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.Mouse)
            {
                mousePoint = Input.Controller.MouseLocation;
                // Mouse hovering only changes the highlight when the pointer has moved, so a still
                // mouse does not override keyboard or pad choices.
                if (mousePoint != oldMouseLocation)
                {
                    oldMouseLocation = mousePoint;
                    mouseMoved = true;
                    old = currentDifficultySelect;
                    for (i = 0; i < maxDifficultyItems; i++)
                    {
                        if (selectRects[i].Contains(mousePoint))
                        {
                            currentDifficultySelect = i;
                            break;
                        }
                    }
                    // The select sound plays only when hovering actually lands on a different
                    // entry.
                    if (currentDifficultySelect != old)
                        menuBase.menuSelectSound.Play();
                }
                returnSelected = rtnRect.Contains(mousePoint);
                // The return item fires only on a left-click while the pointer is inside the
                // rectangle Draw laid out last frame.
                returnPressed = returnSelected && Input.Controller.LeftButtonToggle;
            }

            // Keyboard and pad navigation run whenever the mouse did not move this frame, which
            // covers every non-mouse controller.
            if (!mouseMoved)
            {
                if (currentDifficultySelect < 0)
                {
                    // With nothing highlighted, the highlight defaults to Normal and its scale
                    // snaps at once instead of animating.
                    currentDifficultySelect = 1;
                    MenuBase.SetScaleArray(difficultyItemsScale, currentDifficultySelect);
                }
                if (Input.Controller.CheckKeyToggle(Microsoft.Xna.Framework.Input.Keys.Down) || Input.Controller.CheckButtonToggle(Buttons.DPadDown, 0, AbductedGame.playerInfo[0].playerController) || (lsKeys == -1))
                {
                    currentDifficultySelect++;
                    // Clamps at Insane; for example at 3 a Down press gives 4, which is set back
                    // to 3 with no sound, so the sound plays only on a real move.
                    if (currentDifficultySelect > 3)
                    {
                        currentDifficultySelect = 3;
                    }
                    else
                    {
                        menuBase.menuSelectSound.Play();
                    }
                }

                if (Input.Controller.CheckKeyToggle(Microsoft.Xna.Framework.Input.Keys.Up) || Input.Controller.CheckButtonToggle(Buttons.DPadUp, 0, AbductedGame.playerInfo[0].playerController) || (lsKeys == 1))
                {
                    currentDifficultySelect--;
                    // Clamps at Easy the same way, with no sound when the highlight is already at
                    // the top.
                    if (currentDifficultySelect < 0)
                    {
                        currentDifficultySelect = 0;
                    }
                    else
                    {
                        menuBase.menuSelectSound.Play();
                    }
                }
            }

            if (currentDifficultySelect >= 0)
            {
                if (Input.Controller.CheckKeyToggle(Microsoft.Xna.Framework.Input.Keys.Enter) ||
                    (Input.Controller.LeftButtonToggle && selectRects[currentDifficultySelect].Contains(Input.Controller.MouseLocation)) ||
                    Input.Controller.CheckButtonToggle(Buttons.A, 0, AbductedGame.playerInfo[0].playerController))
                {
                    // The entry index maps straight onto GameSettings.Difficulty, so entry order
                    // must match that enum.
                    GameSettings.DifficultySelect = (GameSettings.Difficulty)currentDifficultySelect;
                    // The screen variant chooses the next state: the plain variant goes to the
                    // trial screen in trial mode and to the intro otherwise, the other variants go
                    // to loading, and any other mode is returned unchanged.
                    switch (mode)
                    {
                        case AbductedGame.GameStates.Difficulty1:

                            if (GameSettings.TrialMode)
                                mode = AbductedGame.GameStates.TrialScreen;
                            else
                                mode = AbductedGame.GameStates.StartIntro;
                            break;
                        case AbductedGame.GameStates.Difficulty1A:
                            mode = AbductedGame.GameStates.StartLoading;
                            break;
                        case AbductedGame.GameStates.Difficulty2:
                            mode = AbductedGame.GameStates.StartLoading;
                            break;
                        case AbductedGame.GameStates.Difficulty3:
                            mode = AbductedGame.GameStates.StartLoading;
                            break;
                        case AbductedGame.GameStates.Difficulty4:
                            mode = AbductedGame.GameStates.StartLoading;
                            break;
                    }
                    menuBase.menuChangeSound.Play();
                }
            }

            // Cancel is checked after confirm, so if both fire in one frame the Campaign state
            // wins.
            if (Input.Controller.CheckKeyToggle(Microsoft.Xna.Framework.Input.Keys.Escape) || returnPressed ||
                Input.Controller.CheckButtonToggle(Buttons.B, 0, AbductedGame.playerInfo[0].playerController))
            {
                mode = AbductedGame.GameStates.Campaign;
                menuBase.menuChangeSound.Play();
            }

            for (i = 0; i < maxDifficultyItems; i++)
            {
                if (i == currentDifficultySelect)
                {
                    // Scales grow or shrink by 3 units per second and are clamped; at 60 frames
                    // per second that is about 0.05 per frame.
                    difficultyItemsScale[i] += (float)gameTime.ElapsedGameTime.TotalSeconds * 3f;
                    if (difficultyItemsScale[i] > MenuBase.SelectScale)
                        difficultyItemsScale[i] = MenuBase.SelectScale;
                }
                else
                {
                    difficultyItemsScale[i] -= (float)gameTime.ElapsedGameTime.TotalSeconds * 3f;
                    if (difficultyItemsScale[i] < MenuBase.UnSelectScale)
                        difficultyItemsScale[i] = MenuBase.UnSelectScale;
                }
            }
            // The return item uses the same easing, driven by whether the pointer is over it this
            // frame.
            if (returnSelected)
            {
                returnItemSelect += (float)gameTime.ElapsedGameTime.TotalSeconds * 3f;
                if (returnItemSelect > MenuBase.SelectScale)
                    returnItemSelect = MenuBase.SelectScale;
            }
            else
            {
                returnItemSelect -= (float)gameTime.ElapsedGameTime.TotalSeconds * 3f;
                if (returnItemSelect < MenuBase.UnSelectScale)
                    returnItemSelect = MenuBase.UnSelectScale;
            }
            return mode;
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase menuBase, float transition, float fontScale, AbductedGame.GameStates mode)
        {
            float h, w;
            string s;
            Vector2 position, m;
            int cx, x, y,i;
            Color textColor, selectColor, disableColor;
            Rectangle safe = GameSettings.TitleSafeArea;
            
            // A negative transition resets the entry scales; otherwise transition fades all
            // colours by scaling them.
            if (transition < 0.0f)
                Reset();

            spriteBatch.Begin();

            cx = GameSettings.ScreenRect.Width / 2;

            h = (int)(menuBase.LineSpacing * fontScale);
            // Starts four lines above the vertical centre of the title-safe area so the title,
            // entries and flavour line sit around the middle.
            y = (int)(safe.Y + safe.Height / 2 - h * 4);
            x = cx;
            position = new Vector2(x, y);
            textColor = MenuBase.TextColor * transition;
            selectColor = MenuBase.SelectColor * transition;
            disableColor = MenuBase.DisableColor * transition;

            string title = "";
            switch (mode)
            {
                case AbductedGame.GameStates.Difficulty1:
                    title = "Select Difficulty";
                    break;
                case AbductedGame.GameStates.Difficulty1A:
                    title = "Select First Level Difficulty";
                    break;
                case AbductedGame.GameStates.Difficulty2:
                    title = "Select Second Level Difficulty";
                    break;
                case AbductedGame.GameStates.Difficulty3:
                    title = "Select Third Level Difficulty";
                    break;
                case AbductedGame.GameStates.Difficulty4:
                    title = "Select Debug Level Difficulty";
                    break;
            }
            menuBase.DrawMenuItem(spriteBatch, title, position, true, fontScale, 1, selectColor, textColor);
            position.Y += 1.5f * h;

            for (i = 0; i < maxDifficultyItems; i++)
            {
                menuBase.DrawMenuItem(spriteBatch, Messages[i], position, (currentDifficultySelect == i), fontScale,
                    difficultyItemsScale[i], selectColor, textColor);
                // get mouse rect
                m = menuBase.MeasureString(Messages[i]);
                position.X = GameSettings.ScreenRect.Width / 2 - m.X * fontScale / 2;
                selectRects[i] = new Rectangle((int)position.X, (int)position.Y, (int)(m.X * fontScale), (int) (m.Y * fontScale));
                position.Y += h;
            }
            // With no entry highlighted (-1) no flavour line is drawn.
            switch(currentDifficultySelect)
            {
                case 0:
                    menuBase.DrawMenuItem(spriteBatch, "Be easy on me.", position, true, fontScale,
                        MenuBase.UnSelectScale, selectColor, textColor);
                    break;
                case 1:
                    menuBase.DrawMenuItem(spriteBatch, "Bring it on, I can take it.", position, true, fontScale,
                        MenuBase.UnSelectScale, selectColor, textColor);
                    break;
                case 2:
                    menuBase.DrawMenuItem(spriteBatch, "Monsters, what monsters ?", position, true, fontScale,
                        MenuBase.UnSelectScale, selectColor, textColor);
                    break;
                case 3:
                    menuBase.DrawMenuItem(spriteBatch, "I am Invincible!", position, true, fontScale,
                        MenuBase.UnSelectScale, selectColor, textColor);
                    break;
            }
            // The return prompt sits three lines above the bottom of the title-safe area.
            position.Y = GameSettings.TitleSafeArea.Height + GameSettings.TitleSafeArea.Y - 3 * h;
            if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.Mouse)
            {
                s = "Return";
                w = menuBase.MeasureString(s).X;
                // The return hit box is only rebuilt in mouse mode, matching the only case where
                // Update tests it.
                rtnRect = new Rectangle((int)position.X, (int)position.Y, (int)(w * fontScale), (int)h);
                menuBase.DrawMenuItem(spriteBatch, s, position, returnSelected, fontScale, returnItemSelect, selectColor, textColor);
            }
            else
            {
                s = "Press ' to return to campaign menu";
                menuBase.DrawMenuItem(spriteBatch, s, position, true, fontScale, MenuBase.UnSelectScale, selectColor, textColor);
            }
            if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.Mouse)
                menuBase.DrawMouseCursor(spriteBatch);

            spriteBatch.End();
        }
    }
}
