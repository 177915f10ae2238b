/*
 * Runs a six-row controller settings menu for one player and draws it. Update reads keyboard or
 * gamepad input, depending on that player's controller type, to move the selection and change that
 * player's entries in GameSettings. It also animates each row's scale and returns the next game
 * state. Draw then lays the rows out around the middle of the title-safe area using the same
 * selection index and scale array. Hold-to-repeat timing and the previous thumbstick X persist in
 * fields between Update calls, so Update is expected to run once per frame.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Abducted
{
    /// <summary>
    /// Keeps per-player selection and animation state in its fields, while the values being edited
    /// live in GameSettings arrays indexed by playerIndex.
    /// </summary>
    class ControllerOptionsScreen : BaseScreen
    {
        const int maxOptionsItems = 6; //Should be synced with the SetScaleArray
        /// <summary>
        /// One scale per row; Update moves each toward 1.0 when selected and 0.75 otherwise, and
        /// Draw passes it to DrawMenuItem.
        /// </summary>
        float[] optionsItemsScale = new float[maxOptionsItems];

        const float scale = 0.8f;

        /// <summary>
        /// Index of the highlighted row, kept in 0..maxOptionsItems-1 by the clamps in Update.
        /// </summary>
        int menuOptionsSelect = 0;
        /// <summary>
        /// Hold-to-repeat state shared by the Sensitivity and Aim Assist rows: incrSpeed ramps
        /// while a direction is held, and incrValue accumulates toward the next one-step change.
        /// </summary>
        float incrValue, incrSpeed;
        /// <summary>
        /// Thumbstick X from the previous Update, used so the Invert rows flip only when the stick
        /// first crosses 0.5 and not on every frame it is held.
        /// </summary>
        float oldThumbDir;

        /// <summary>
        /// Neither the graphics device nor the content manager is used; loading only resets the row
        /// scales.
        /// </summary>
        public void LoadContent(GraphicsDevice graphics, ContentManager content)
        {
            Reset();
        }

        /// <summary>
        /// Resets the pages to their correct STARTING points.
        /// </summary>
        public void Reset()
        {
            int shouldBeMaxOptionsItems = 0;
            // Reset runs from LoadContent and from Draw whenever transition is negative, returning
            // the scale array to whatever SetScaleArray gives it.
            MenuBase.SetScaleArray(optionsItemsScale, shouldBeMaxOptionsItems);
        }

        /// <summary>
        /// Determines whether or not to use the gamepad specified by index.
        /// </summary>
        /// <param name="index">Player index to determine whether or not to use the gamepad or keyboard for controls.</param>
        /// <returns>a bool indicating whether to use the gamepad or the keyboard for controls.</returns>
        bool UseGamePad(int index)
        {
            // Both GamePad and JoyStick count as pad input; any other controller type makes every
            // check in Update use the keyboard instead.
            return AbductedGame.playerInfo[index].playerController == AbductedGame.PlayerController.GamePad ||
            AbductedGame.playerInfo[index].playerController == AbductedGame.PlayerController.JoyStick;
        }

        /// <summary>
        /// Update method loop for the Controller Options Screen.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values for the game.</param>
        public AbductedGame.GameStates Update(GameTime gameTime, MenuBase menuBase, int playerIndex)
        {
            // Unless Escape or Back is seen this frame, the screen asks to stay in
            // ControllerOptions.
            AbductedGame.GameStates retMode = AbductedGame.GameStates.ControllerOptions;
            // Only the horizontal thumbstick checks of the two on/off rows take this value; the
            // other checks read the elapsed time directly.
            float time = (float)gameTime.ElapsedGameTime.TotalSeconds;

            // Keyboard players get 0 here, so the dirThumb comparisons below can never fire for
            // them; -1 moves the selection down and 1 moves it up.
            int dirThumb = UseGamePad(playerIndex) ? Input.Controller.GetVertThumbStick(AbductedGame.playerInfo[playerIndex].playerIndex, AbductedGame.playerInfo[playerIndex].playerController, (float)gameTime.ElapsedGameTime.TotalSeconds) : 0;
            // Also 0 for keyboard players, which keeps the thumb clauses of the Invert rows false,
            // because those clauses sit outside the UseGamePad test.
            float thumbDir = UseGamePad(playerIndex) ? Input.Controller.LeftThumbStick(AbductedGame.playerInfo[playerIndex].playerIndex, AbductedGame.playerInfo[playerIndex].playerController).X : 0;

            if ((!UseGamePad(playerIndex) && Input.Controller.CheckKeyToggle(Keys.Down)) ||
                (UseGamePad(playerIndex) && Input.Controller.CheckButtonToggle(Buttons.DPadDown, playerIndex, AbductedGame.playerInfo[playerIndex].playerController)) || dirThumb == -1)
            {
                // The increment happens before the bound check, so at row 5 a Down press sets the
                // index to 6, clamps it back to 5, and plays no sound; the sound plays only on a
                // real move.
                if (++menuOptionsSelect > maxOptionsItems - 1)
                    menuOptionsSelect = maxOptionsItems - 1;
                else
                    menuBase.menuSelectSound.Play();
            }
            if ((!UseGamePad(playerIndex) && Input.Controller.CheckKeyToggle(Keys.Up)) ||
                (UseGamePad(playerIndex) && Input.Controller.CheckButtonToggle(Buttons.DPadUp, playerIndex, AbductedGame.playerInfo[playerIndex].playerController)) || dirThumb == 1)
            {
                // Same pattern upward: at row 0 the index becomes -1 and is clamped to 0 without a
                // sound.
                if (--menuOptionsSelect < 0)
                    menuOptionsSelect = 0;
                else
                    menuBase.menuSelectSound.Play();
            }
            // Left and Right both flip Invert Y, so either direction works as a toggle. The stick
            // counts only on the frame it passes 0.5 from a resting-ish previous X.
            if (menuOptionsSelect == 0)
            {
                if ((!UseGamePad(playerIndex) && Input.Controller.CheckKeyToggle(Keys.Left)) ||
                    (UseGamePad(playerIndex) && (Input.Controller.CheckButtonToggle(Buttons.DPadLeft, playerIndex, AbductedGame.playerInfo[playerIndex].playerController)) || (thumbDir < -0.5f && Math.Abs(oldThumbDir) <= 0.5f)))
                    GameSettings.InvertY[playerIndex] = !GameSettings.InvertY[playerIndex];
                if ((!UseGamePad(playerIndex) && Input.Controller.CheckKeyToggle(Keys.Right)) ||
                    (UseGamePad(playerIndex) && (Input.Controller.CheckButtonToggle(Buttons.DPadRight, playerIndex, AbductedGame.playerInfo[playerIndex].playerController)) || (thumbDir > 0.5f && Math.Abs(oldThumbDir) <= 0.5f)))
                    GameSettings.InvertY[playerIndex] = !GameSettings.InvertY[playerIndex];
            }
            // Same toggle logic as the Invert Y row, applied to InvertX.
            if (menuOptionsSelect == 1)
            {
                if ((!UseGamePad(playerIndex) && Input.Controller.CheckKeyToggle(Keys.Left)) ||
                    (UseGamePad(playerIndex) && (Input.Controller.CheckButtonToggle(Buttons.DPadLeft, playerIndex, AbductedGame.playerInfo[playerIndex].playerController)) || (thumbDir < -0.5f && Math.Abs(oldThumbDir) <= 0.5f)))
                    GameSettings.InvertX[playerIndex] = !GameSettings.InvertX[playerIndex];
                if ((!UseGamePad(playerIndex) && Input.Controller.CheckKeyToggle(Keys.Right)) ||
                    (UseGamePad(playerIndex) && (Input.Controller.CheckButtonToggle(Buttons.DPadRight, playerIndex, AbductedGame.playerInfo[playerIndex].playerController)) || (thumbDir > 0.5f && Math.Abs(oldThumbDir) <= 0.5f)))
                    GameSettings.InvertX[playerIndex] = !GameSettings.InvertX[playerIndex];
            }
            // Sensitivity uses held checks, not toggles, with acceleration. At 60 fps the first
            // held frame sets incrValue to 1 and incrSpeed to 0.5, and incrValue reaches about
            // 1.008, so it steps at once. After that incrSpeed grows by 0.5 per frame up to 30,
            // reached after one second. At the cap incrValue gains 0.5 per frame and steps every
            // third frame, roughly 20 steps a second. Releasing both directions sets incrSpeed
            // back to 0.
            if (menuOptionsSelect == 2)
            {
                if ((!UseGamePad(playerIndex) && Input.Controller.CheckKey(Keys.Left)) ||
                    (UseGamePad(playerIndex) && (Input.Controller.CheckButton(Buttons.DPadLeft, playerIndex, AbductedGame.playerInfo[playerIndex].playerController)) || (UseGamePad(playerIndex) && Input.Controller.LeftThumbStick(AbductedGame.playerInfo[playerIndex].playerIndex, AbductedGame.playerInfo[playerIndex].playerController).X < -0.5f)))
                {
                    // A zero speed marks a fresh press; priming incrValue to 1 makes the first
                    // frame of a hold step immediately.
                    if (incrSpeed == 0) { incrValue = 1.0f; }
                    incrSpeed += (float)gameTime.ElapsedGameTime.TotalSeconds * 30;
                    if (incrSpeed > 30) { incrSpeed = 30; }
                    incrValue += (float)gameTime.ElapsedGameTime.TotalSeconds * incrSpeed;
                    // The comparison is strictly greater than 1, so a value landing exactly on 1.0
                    // waits one more frame.
                    if (incrValue > 1)
                    {
                        incrValue = 0;
                        GameSettings.Sensitivity[playerIndex]--;
                        // Sensitivity is kept within 0..6; pressing past either end leaves it at
                        // the bound.
                        if (GameSettings.Sensitivity[playerIndex] < 0)
                            GameSettings.Sensitivity[playerIndex] = 0;
                    }                    
                }
                else if ((!UseGamePad(playerIndex) && Input.Controller.CheckKey(Keys.Right)) ||
                         (UseGamePad(playerIndex) && (Input.Controller.CheckButton(Buttons.DPadRight, playerIndex, AbductedGame.playerInfo[playerIndex].playerController)) || (UseGamePad(playerIndex) && Input.Controller.LeftThumbStick(AbductedGame.playerInfo[playerIndex].playerIndex, AbductedGame.playerInfo[playerIndex].playerController).X > 0.5f)))
                {
                    // Mirror of the Left branch, checked only when Left is not held, so Left wins
                    // if both are down.
                    if (incrSpeed == 0) { incrValue = 1.0f; }
                    incrSpeed += (float)gameTime.ElapsedGameTime.TotalSeconds * 30;
                    if (incrSpeed > 30) { incrSpeed = 30; }
                    incrValue += (float)gameTime.ElapsedGameTime.TotalSeconds * incrSpeed;
                    if (incrValue > 1)
                    {
                        incrValue = 0;
                        GameSettings.Sensitivity[playerIndex]++;
                        if (GameSettings.Sensitivity[playerIndex] > 6)
                            GameSettings.Sensitivity[playerIndex] = 6;
                    }                    
                }
                else
                    incrSpeed = 0;
            }
            // Vibration is an on/off value: a toggle of Left or Right on the keyboard flips it. On
            // a pad, a D-pad toggle or any nonzero horizontal thumbstick result flips it.
            if (menuOptionsSelect == 3)
            {
                if (!UseGamePad(playerIndex))
                {
                    if ((Input.Controller.CheckKeyToggle(Keys.Left)) || (Input.Controller.CheckKeyToggle(Keys.Right)))
                    {
                        GameSettings.ForceFeedback[playerIndex] = !GameSettings.ForceFeedback[playerIndex];
                    }
                }
                if (UseGamePad(playerIndex))
                {
                    // GetHorzThumbStick gets the frame time, as GetVertThumbStick does for row
                    // movement, and either sign of its result counts as a flip.
                    if ((Input.Controller.CheckButtonToggle(Buttons.DPadLeft, playerIndex, AbductedGame.playerInfo[playerIndex].playerController) || Input.Controller.CheckButtonToggle(Buttons.DPadRight, playerIndex, AbductedGame.playerInfo[playerIndex].playerController)) || (Input.Controller.GetHorzThumbStick(AbductedGame.playerInfo[playerIndex].playerIndex, AbductedGame.playerInfo[playerIndex].playerController, time) != 0))
                    {
                        GameSettings.ForceFeedback[playerIndex] = !GameSettings.ForceFeedback[playerIndex];
                    }
                }
            }
            // Aim Assist uses the same accelerating hold-to-repeat as Sensitivity and shares its
            // incrSpeed and incrValue fields, but it is clamped to 0..10.
            if (menuOptionsSelect == 4)
            {
                if ((!UseGamePad(playerIndex) && Input.Controller.CheckKey(Keys.Left)) ||
                    (UseGamePad(playerIndex) && (Input.Controller.CheckButton(Buttons.DPadLeft, playerIndex, AbductedGame.playerInfo[playerIndex].playerController)) || (UseGamePad(playerIndex) && Input.Controller.LeftThumbStick(AbductedGame.playerInfo[playerIndex].playerIndex, AbductedGame.playerInfo[playerIndex].playerController).X < -0.5f)))
                {
                    if (incrSpeed == 0) { incrValue = 1.0f; }
                    incrSpeed += (float)gameTime.ElapsedGameTime.TotalSeconds * 30;
                    if (incrSpeed > 30) { incrSpeed = 30; }
                    incrValue += (float)gameTime.ElapsedGameTime.TotalSeconds * incrSpeed;
                    if (incrValue > 1)
                    {
                        incrValue = 0;
                        GameSettings.AimAssist[playerIndex]--;
                        if (GameSettings.AimAssist[playerIndex] < 0)
                            GameSettings.AimAssist[playerIndex] = 0;
                    }
                }
                else if ((!UseGamePad(playerIndex) && Input.Controller.CheckKey(Keys.Right)) ||
                         (UseGamePad(playerIndex) && (Input.Controller.CheckButton(Buttons.DPadRight, playerIndex, AbductedGame.playerInfo[playerIndex].playerController)) || (UseGamePad(playerIndex) && Input.Controller.LeftThumbStick(AbductedGame.playerInfo[playerIndex].playerIndex, AbductedGame.playerInfo[playerIndex].playerController).X > 0.5f)))
                {
                    if (incrSpeed == 0) { incrValue = 1.0f; }
                    incrSpeed += (float)gameTime.ElapsedGameTime.TotalSeconds * 30;
                    if (incrSpeed > 30) { incrSpeed = 30; }
                    incrValue += (float)gameTime.ElapsedGameTime.TotalSeconds * incrSpeed;
                    if (incrValue > 1)
                    {
                        incrValue = 0;
                        GameSettings.AimAssist[playerIndex]++;
                        if (GameSettings.AimAssist[playerIndex] > 10)
                            GameSettings.AimAssist[playerIndex] = 10;
                    }
                }
                else
                    incrSpeed = 0;
            }
            // Aim Smoothing flips the same way as Vibration; Draw shows it as On or Off instead of
            // True or False.
            if (menuOptionsSelect == 5)
            {
                if (!UseGamePad(playerIndex))
                {
                    if ((Input.Controller.CheckKeyToggle(Keys.Left)) || (Input.Controller.CheckKeyToggle(Keys.Right)))
                    {
                        GameSettings.AimSmoothing[playerIndex] = !GameSettings.AimSmoothing[playerIndex];
                    }
                }
                if (UseGamePad(playerIndex))
                {
                    if ((Input.Controller.CheckButtonToggle(Buttons.DPadLeft, playerIndex, AbductedGame.playerInfo[playerIndex].playerController) || Input.Controller.CheckButtonToggle(Buttons.DPadRight, playerIndex, AbductedGame.playerInfo[playerIndex].playerController)) || (Input.Controller.GetHorzThumbStick(AbductedGame.playerInfo[playerIndex].playerIndex, AbductedGame.playerInfo[playerIndex].playerController, time) != 0))
                    {
                        GameSettings.AimSmoothing[playerIndex] = !GameSettings.AimSmoothing[playerIndex];
                    }
                }
            }
            // Escape and Back are both checked whatever the controller type, so either one leaves
            // this screen for Options.
            if (Input.Controller.CheckKeyToggle(Keys.Escape) || Input.Controller.CheckButtonToggle(Buttons.Back, playerIndex, AbductedGame.playerInfo[playerIndex].playerController))
            {
                retMode = AbductedGame.GameStates.Options;//Go back										
                menuBase.menuChangeSound.Play();
            }

            // Every row animates every frame at 3 units per second. Growing from 0.75 to 1.0 takes
            // about 0.083 s, so the old row shrinks while the new one grows.
            for (int i = 0; i < maxOptionsItems; i++)
            {
                if (i == menuOptionsSelect)
                {
                    optionsItemsScale[i] += (float)gameTime.ElapsedGameTime.TotalSeconds * 3.0f;
                    if (optionsItemsScale[i] > 1.0f)
                        optionsItemsScale[i] = 1.0f;
                }
                else
                {
                    optionsItemsScale[i] -= (float)gameTime.ElapsedGameTime.TotalSeconds * 3.0f;
                    if (optionsItemsScale[i] < 0.75f)
                        optionsItemsScale[i] = 0.75f;
                }
            }

            // Must come after all row handling, so the Invert edge checks compare this frame's X
            // with the previous frame's X.
            oldThumbDir = thumbDir;

            // The caller switches to the returned state; the menu settings have already been
            // written into GameSettings during this call.
            return retMode;
        }

        /// <summary>
        /// Draw loop for the Controller Options Screen.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values for the game.</param>
        /// <param name="spriteBatch">Interface to draw 2D sprites.</param>
        /// <param name="transition">The floating point value transition between different screens.</param>
        /// <param name="fontScale">A floating point scaler for how big the font should be drawn.</param>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase MenuBase, float transition, float fontScale, AbductedGame.GameStates mode, int playerIndex)
        {
            // Draw opens and closes its own sprite batch, so it must not be called inside another
            // Begin/End pair.
            spriteBatch.Begin();

            // A negative transition resets the row scales on each Draw call while it stays
            // negative.
            if (transition < 0.0f)  //HACK!
                Reset();

            // Draw the list of options
            float x = (int)(GameSettings.ScreenRect.Width / 2);
            // Row spacing follows the font scale and is truncated to whole pixels, so rows land on
            // integer positions.
            float lineHeight = (int)(MenuBase.LineSpacing * fontScale);
            Rectangle titleSafe = GameSettings.TitleSafeArea;
            // Starts four line heights above the centre of the title-safe area. For example, Y 36,
            // height 648 and lineHeight 40 give 360 - 160 = 200.
            float y = (int)((titleSafe.Y + titleSafe.Height / 2) - (lineHeight * (3f + 5f) / 2f));
            x = (int)x;
            Vector2 position = new Vector2((int)x, (int)y);
            // Multiplying the colours by transition fades the whole menu in and out along with the
            // screen transition.
            Color textColor = MenuBase.TextColor * transition;
            Color selectColor = MenuBase.SelectColor * transition;
            Color disableColor = MenuBase.DisableColor * transition;

            // Booleans are formatted with the invariant culture, so the rows read True or False
            // regardless of the system locale.
            MenuBase.DrawMenuItem(spriteBatch, "Invert Y: " + GameSettings.InvertY[playerIndex].ToString(System.Globalization.CultureInfo.InvariantCulture), position, menuOptionsSelect == 0, fontScale, optionsItemsScale[0], selectColor, textColor);
            position.Y = position.Y + lineHeight;
            MenuBase.DrawMenuItem(spriteBatch, "Invert X: " + GameSettings.InvertX[playerIndex].ToString(System.Globalization.CultureInfo.InvariantCulture), position, menuOptionsSelect == 1, fontScale, optionsItemsScale[1], selectColor, textColor);
            position.Y = position.Y + lineHeight;            
            MenuBase.DrawMenuItem(spriteBatch, "Sensitivity: " + GameSettings.Sensitivity[playerIndex].ToString(System.Globalization.CultureInfo.InvariantCulture), position, menuOptionsSelect == 2, fontScale, optionsItemsScale[2], selectColor, textColor);
            position.Y = position.Y + lineHeight;
            MenuBase.DrawMenuItem(spriteBatch, "Vibration: " + GameSettings.ForceFeedback[playerIndex].ToString(System.Globalization.CultureInfo.InvariantCulture), position, menuOptionsSelect == 3, fontScale, optionsItemsScale[3], selectColor, textColor);
            position.Y = position.Y + lineHeight;            
            MenuBase.DrawMenuItem(spriteBatch, "Aim Assist: " + GameSettings.AimAssist[playerIndex].ToString(System.Globalization.CultureInfo.InvariantCulture), position, menuOptionsSelect == 4, fontScale, optionsItemsScale[4], selectColor, textColor);
            position.Y = position.Y + lineHeight;
            // Unlike the other boolean rows, Aim Smoothing is shown as On or Off.
            string msg = GameSettings.AimSmoothing[playerIndex] ? "On" : "Off";
            MenuBase.DrawMenuItem(spriteBatch, "Aim Smoothing: " + msg, position, menuOptionsSelect == 5, fontScale, optionsItemsScale[5], selectColor, textColor);
            // Leaves half an extra line of space between the last setting and the Return entry.
            position.Y = position.Y + (int)(lineHeight * 1.5f);
            string menu = "' Return";
            // The Return entry is always drawn as selected at the smallest row scale, because it
            // is not part of the selectable rows and only Escape or Back acts on it.
            MenuBase.DrawMenuItem(spriteBatch, menu, position, true, fontScale, 0.75f, selectColor, textColor);

            spriteBatch.End();
        }
    }
}
