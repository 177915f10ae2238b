/*
 * Runs the options menu once per frame. Update moves the selection by mouse hover or up/down,
 * changes the selected setting with left/right, and on confirm applies the video settings, opens a
 * controller screen or leaves. Draw shows each item with its current value and records where its
 * text lies on screen, so mouse hover and clicks can only hit items after a first Draw has filled
 * selectRects. Volume, brightness and bloom are written straight into GameSettings. Resolution and
 * full screen wait in pending fields until Apply copies them over and switches to VideoConfirm.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Abducted
{
    /// <summary>
    /// The options menu: volumes, brightness and bloom change at once (left / right); a new resolution
    /// or full screen setting is applied with "Apply Video Settings" and then confirmed (VideoConfirm).
    /// Leaving the menu saves the settings.
    /// </summary>
    class OptionsMenuScreen : BaseScreen
    {
        /// <summary>
        /// Must equal Messages.Length: the scale and rectangle arrays are sized by it, and both
        /// loops index Messages up to it.
        /// </summary>
        private const int maxSelectItems = 10;
        /// <summary>
        /// Index of "Apply Video Settings" in Messages; items 0 to 5 are the adjustable values,
        /// which Draw shows with a suffix.
        /// </summary>
        private const int applyIndex = 6;

        private AbductedGame game;
        private int menuItemSelect = 0;
        /// <summary>
        /// Per-item draw scale, eased in Update toward SelectedScale for the selected item and
        /// UnselectedScale for the rest.
        /// </summary>
        private float[] selectItemsScale = new float[maxSelectItems];
        /// <summary>
        /// Screen rectangle of each item's text, written by Draw and read by Update for hover and
        /// click, so the hit areas come from the last frame drawn.
        /// </summary>
        private Rectangle[] selectRects = new Rectangle[maxSelectItems];
        /// <summary>
        /// Hover only reselects when the mouse has moved, so a cursor left resting over an item
        /// doesn't undo keyboard or pad navigation.
        /// </summary>
        private Point oldMouseLocation;

        // the resolution and full screen setting picked but not applied yet; -1 while they are the current ones
        private int resolution = -1;
        private int fullScreen = -1;

        private string[] Messages = {
            "Music Volume",
            "Effects Volume",
            "Brightness",
            "Bloom",
            "Resolution",
            "Full Screen",
            "Apply Video Settings",
            "Controller Options",
            "Controller Configuration",
            "Return"
        };

        public OptionsMenuScreen(AbductedGame game)
        {
            this.game = game;
        }

        public void LoadContent(GraphicsDevice graphics, ContentManager content)
        {
            Reset();
        }

        /// <summary>
        /// Resets the menu to the entry item.
        /// </summary>
        public void Reset()
        {
            menuItemSelect = 0;
            // Discards any picked but unapplied video choice, so reopening the menu shows the
            // values in GameSettings.
            resolution = fullScreen = -1;
            MenuBase.SetScaleArray(selectItemsScale, menuItemSelect);
        }

        int Resolution
        {
            // Falls back to the stored setting while nothing is pending; 0 is a valid pick, which
            // is why "nothing pending" is -1.
            get { return resolution < 0 ? GameSettings.Resolution : resolution; }
        }

        int FullScreen
        {
            get { return fullScreen < 0 ? GameSettings.FullScreenSelect : fullScreen; }
        }

        /// <summary>
        /// Steps value (0 to count - 1, wrapping) with left and right.
        /// </summary>
        int ChangeValue(int value, int count, MenuBase menuBase, int playerIndex, GameTime gameTime)
        {
            return menuBase.HorizontalSelect(value, 0, count, playerIndex, AbductedGame.playerInfo[playerIndex].playerIndex,
                AbductedGame.playerInfo[playerIndex].playerController, gameTime);
        }

        AbductedGame.GameStates Leave(MenuBase menuBase)
        {
            menuBase.menuChangeSound.Play();
            // The pending values are cleared before saving, so a resolution or full screen pick
            // that was never applied is dropped, not saved.
            resolution = fullScreen = -1;
            game.SaveSettings();
            return menuBase.GetMenu();
        }

        /// <summary>
        /// Returns the state the game should be in next.
        /// </summary>
        public AbductedGame.GameStates Update(GameTime gameTime, MenuBase menuBase, int playerIndex, AbductedGame currentGame)
        {
            AbductedGame.PlayerInfo player = AbductedGame.playerInfo[playerIndex];

            if (player.playerController == AbductedGame.PlayerController.KeyBoard)
            {
                Point mouseLocation = Input.Controller.MouseLocation;
                if (mouseLocation != oldMouseLocation)
                {
                    oldMouseLocation = mouseLocation;
                    for (int i = 0; i < maxSelectItems; i++)
                    {
                        // Skipping the current item keeps the select sound from replaying every
                        // time the mouse moves within it.
                        if (i != menuItemSelect && selectRects[i].Contains(mouseLocation))
                        {
                            menuItemSelect = i;
                            menuBase.menuSelectSound.Play();
                        }
                    }
                }
            }
            // Up/down is handled after hover, so a key press in the same frame moves on from the
            // item the mouse just picked.
            menuItemSelect = menuBase.VerticalSelect(menuItemSelect, maxSelectItems, playerIndex,
                player.playerIndex, player.playerController, gameTime);

            switch (menuItemSelect)
            {
                case 0:
                    // Volume is kept in steps of 10 over 11 values (0 to 100): a stored 70 becomes
                    // step 7, left gives 6, stored as 60. Integer division means any stored value
                    // is written back here as a multiple of 10.
                    GameSettings.MusicVolume = 10 * ChangeValue(GameSettings.MusicVolume / 10, 11, menuBase, playerIndex, gameTime);
                    break;
                case 1:
                    GameSettings.EffectsVolume = 10 * ChangeValue(GameSettings.EffectsVolume / 10, 11, menuBase, playerIndex, gameTime);
                    break;
                case 2:
                    GameSettings.Brightness = 10 * ChangeValue(GameSettings.Brightness / 10, 11, menuBase, playerIndex, gameTime);
                    break;
                case 3:
                    // Stepping over PresetSettings.Length keeps the index inside the array that
                    // Draw reads the preset name from.
                    GameSettings.bloomSettings = ChangeValue(GameSettings.bloomSettings, BloomSettings.PresetSettings.Length, menuBase, playerIndex, gameTime);
                    break;
                case 4:
                    // Only the pending field changes; GameSettings.Resolution is set at Apply.
                    // Once the item is stepped, resolution is no longer -1, so Resolution returns
                    // the pick.
                    resolution = ChangeValue(Resolution, GameSettings.FullScreenResolutions.Length, menuBase, playerIndex, gameTime);
                    break;
                case 5:
                    // Two choices: 0 is off and 1 is on, matching the "On"/"Off" text in Draw.
                    fullScreen = ChangeValue(FullScreen, 2, menuBase, playerIndex, gameTime);
                    break;
            }

            // With no leave or confirm input, the menu stays open.
            AbductedGame.GameStates nextState = AbductedGame.GameStates.Options;
            if (Input.Controller.CheckKeyToggle(Keys.Escape) ||
                Input.Controller.CheckButtonToggle(3, playerIndex, player.playerController)) // B
            {
                nextState = Leave(menuBase);
            }
            else if (Input.Controller.CheckKeyToggle(Keys.Enter) ||
                (Input.Controller.LeftButtonToggle && selectRects[menuItemSelect].Contains(Input.Controller.MouseLocation)) ||
                Input.Controller.CheckButtonToggle(2, playerIndex, player.playerController)) // A
            {
                // A click only confirms when the cursor is over the selected item's rectangle.
                // Items 0 to 5 have no case here, so confirming them does nothing.
                switch (menuItemSelect)
                {
                    case applyIndex:
                        menuBase.menuChangeSound.Play();
                        // Runs before GameSettings is changed, so it sees the settings in force
                        // before this Apply.
                        game.SaveResolutionSettings();
                        GameSettings.Resolution = Resolution;
                        GameSettings.FullScreenSelect = FullScreen;
                        // Must follow the two reads above, because Resolution and FullScreen fall
                        // back to GameSettings once the pending values are -1.
                        resolution = fullScreen = -1;
                        game.SetResolution();
                        nextState = AbductedGame.GameStates.VideoConfirm;
                        break;
                    case 7:
                        menuBase.menuChangeSound.Play();
                        nextState = AbductedGame.GameStates.ControllerOptions;
                        break;
                    case 8:
                        menuBase.menuChangeSound.Play();
                        nextState = AbductedGame.GameStates.ControllerConfig;
                        break;
                    case 9:
                        // Return does the same as Escape or B: it plays the change sound, drops
                        // pending video values, saves and leaves.
                        nextState = Leave(menuBase);
                        break;
                }
            }

            // Scales ease at 3 units per second; at 60 frames per second each frame moves about
            // 0.05, clamped at the selected and unselected scales.
            for (int i = 0; i < maxSelectItems; i++)
            {
                if (i == menuItemSelect)
                {
                    selectItemsScale[i] += (float)gameTime.ElapsedGameTime.TotalSeconds * 3f;
                    if (selectItemsScale[i] > MenuBase.SelectedScale)
                        selectItemsScale[i] = MenuBase.SelectedScale;
                }
                else
                {
                    selectItemsScale[i] -= (float)gameTime.ElapsedGameTime.TotalSeconds * 3f;
                    if (selectItemsScale[i] < MenuBase.UnselectedScale)
                        selectItemsScale[i] = MenuBase.UnselectedScale;
                }
            }
            return nextState;
        }

        /// <summary>
        /// Draws the options with their values centered on the screen.
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase menuBase, float transition, float fontScale, AbductedGame.GameStates mode, int playerIndex)
        {
            if (transition < 0)
                Reset();

            // Reads the pending resolution if there is one, so the list shows the pick before it
            // is applied.
            GameSettings.Resolutions size = GameSettings.FullScreenResolutions[Resolution];
            string[] values = {
                GameSettings.MusicVolume.ToString(),
                GameSettings.EffectsVolume.ToString(),
                GameSettings.Brightness.ToString(),
                BloomSettings.PresetSettings[GameSettings.bloomSettings].Name,
                size.Width + " x " + size.Height,
                FullScreen == 1 ? "On" : "Off"
            };

            spriteBatch.Begin();

            // Truncated to whole pixels so that the rows land on integer positions.
            float lineSpacing = (int)(menuBase.LineSpacing * fontScale);
            // Centers 10 rows plus the half-line gap and the hint row vertically. For example,
            // with a height of 720 and spacing of 40, the top is 360 - 11.5 * 40 / 2 = 130.
            Vector2 pos = new Vector2(GameSettings.ScreenRect.Width / 2, (int)(GameSettings.ScreenRect.Height / 2 - (maxSelectItems + 1.5f) * lineSpacing / 2));
            Color textColor = MenuBase.TextColor * transition;
            Color selectColor = MenuBase.SelectColor * transition;

            for (int i = 0; i < maxSelectItems; i++)
            {
                // Only the first six items, as many as values holds, get a ": value" suffix.
                string text = i < values.Length ? Messages[i] + ": " + values[i] : Messages[i];
                menuBase.DrawMenuItem(spriteBatch, text, pos, menuItemSelect == i, fontScale, selectItemsScale[i], selectColor, textColor);

                Vector2 textSize = menuBase.MeasureString(text);
                // The left edge this item's text has when centered, used for its hit rectangle. It
                // also stays in pos.X as the X handed to the next DrawMenuItem call.
                pos.X = GameSettings.ScreenRect.Width / 2 - textSize.X * fontScale / 2;
                selectRects[i] = new Rectangle((int)pos.X, (int)pos.Y, (int)(textSize.X * fontScale), (int)(textSize.Y * fontScale));
                pos.Y += lineSpacing;
            }

            // This half-line gap is the extra 0.5 counted in the vertical centering above.
            pos.Y += lineSpacing / 2;
            // Pad and joystick players see a Return hint line; keyboard players see the mouse
            // cursor instead.
            if (AbductedGame.playerInfo[playerIndex].playerController != AbductedGame.PlayerController.KeyBoard)
                menuBase.DrawMenuItem(spriteBatch, "' Return", pos, true, fontScale, MenuBase.UnselectedScale, selectColor, textColor);
            else
                menuBase.DrawMouseCursor(spriteBatch);
            spriteBatch.End();
        }
    }
}
