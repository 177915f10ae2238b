/*
 * Runs the pause menu for one player. Update reads mouse, keyboard and pad input to move the
 * highlighted item and returns the game state to switch to. Draw lays out the items and records
 * each item's screen rectangle. Update's mouse tests use the rectangles from the last Draw, so the
 * mouse picks nothing until Draw has run. The buy item is drawn only in trial mode and is disabled
 * otherwise.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Abducted
{
    /// <summary>
    /// The menu a player opens by pausing an arena game.
    /// </summary>
    class ArenaPauseScreen : BaseScreen
    {
        /// <summary>
        /// Item count; it must match the length of Messages and of the enabled array built in
        /// Update.
        /// </summary>
        private const int maxSelectItems = 7;
        /// <summary>
        /// Index of the buy entry, the only item that depends on trial mode.
        /// </summary>
        private const int buyIndex = 5;

        private int menuItemSelect = 0;
        /// <summary>
        /// Per-item draw scale, eased in Update between MenuBase.UnselectedScale and SelectedScale.
        /// </summary>
        private float[] selectItemsScale = new float[maxSelectItems];
        /// <summary>
        /// Item rectangles from the last Draw, used for the mouse hover and click tests.
        /// </summary>
        private Rectangle[] selectRects = new Rectangle[maxSelectItems];
        /// <summary>
        /// Last mouse position seen; hover changes the selection only when the mouse moves, so a
        /// still cursor does not override keys or pad.
        /// </summary>
        private Point oldMouseLocation;

        private string[] Messages = {
            "Resume Game",
            "Restart Arena",
            "Reload Arena",
            "Options",
            "Controls",
            "Buy Game",
            "Quit Arena"
        };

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
            MenuBase.SetScaleArray(selectItemsScale, menuItemSelect);
        }

        /// <summary>
        /// Returns the state the game should be in next.
        /// </summary>
        public AbductedGame.GameStates Update(GameTime gameTime, MenuBase menuBase, int playerIndex)
        {
            AbductedGame.GameStates nextState = AbductedGame.GameStates.Paused;
            AbductedGame.PlayerInfo player = AbductedGame.playerInfo[playerIndex];
            // Items the player may select; the buy entry follows TrialMode.
            bool[] enabled = { true, true, true, true, true, GameSettings.TrialMode, true };
            // A selection left on an item that is now disabled, such as buy when TrialMode is off,
            // falls back to Resume.
            if (!enabled[menuItemSelect])
                menuItemSelect = 0;

            if (player.playerController == AbductedGame.PlayerController.KeyBoard)
            {
                Point mouseLocation = Input.Controller.MouseLocation;
                if (mouseLocation != oldMouseLocation)
                {
                    oldMouseLocation = mouseLocation;
                    for (int i = 0; i < maxSelectItems; i++)
                    {
                        // Only enabled items other than the current one take the hover, and each
                        // change plays the select sound.
                        if (enabled[i] && i != menuItemSelect && selectRects[i].Contains(mouseLocation))
                        {
                            menuItemSelect = i;
                            menuBase.menuSelectSound.Play();
                        }
                    }
                }
            }
            // Keys or pad can still move the selection after a mouse hover in the same frame; the
            // enabled flags go along to VerticalSelect.
            menuItemSelect = menuBase.VerticalSelect(menuItemSelect, maxSelectItems, playerIndex, enabled,
                player.playerIndex, player.playerController, gameTime);

            // Escape, start or B resume the game directly, and this check comes before any accept
            // in the same frame.
            if (Input.Controller.CheckKeyToggle(Keys.Escape) ||
                Input.Controller.CheckButtonToggle(0, playerIndex, player.playerController) || // start
                Input.Controller.CheckButtonToggle(3, playerIndex, player.playerController))   // B
            {
                menuBase.menuChangeSound.Play();
                nextState = AbductedGame.GameStates.Run;
            }
            else if (Input.Controller.CheckKeyToggle(Keys.Enter) ||
                (Input.Controller.LeftButtonToggle && selectRects[menuItemSelect].Contains(Input.Controller.MouseLocation)) ||
                Input.Controller.CheckButtonToggle(2, playerIndex, player.playerController)) // A
            {
                // Reached on Enter, on A, or on a left click inside the selected item's rectangle;
                // the selected item decides the state.
                menuBase.menuChangeSound.Play();
                switch (menuItemSelect)
                {
                    case 0:
                        nextState = AbductedGame.GameStates.Run;
                        break;
                    case 1:
                        nextState = AbductedGame.GameStates.Restart;
                        break;
                    case 2:
                        nextState = AbductedGame.GameStates.Reload;
                        break;
                    case 3:
                        nextState = AbductedGame.GameStates.Options;
                        break;
                    case 4:
                        nextState = AbductedGame.GameStates.Controls;
                        break;
                    case buyIndex:
                        // Buying needs a signed-in profile that is allowed to purchase; otherwise
                        // the player goes to sign-in or to the cannot-buy message.
                        if (!player.signedIn)
                            nextState = AbductedGame.GameStates.Signin2;
                        else if (!player.canPurchase)
                            nextState = AbductedGame.GameStates.CantBuy;
                        else
                            nextState = AbductedGame.GameStates.CanBuy;
                        break;
                    case 6:
                        nextState = AbductedGame.GameStates.ExitGame;
                        break;
                }
            }

            for (int i = 0; i < maxSelectItems; i++)
            {
                if (i == menuItemSelect)
                {
                    // Scales ease at 3 units per second toward their bounds; at 60 frames a
                    // second, each frame moves them by 0.05.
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
        /// Draws the menu items centered on the screen.
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase menuBase, float transition, float fontScale, AbductedGame.GameStates mode, int playerIndex)
        {
            // A negative transition makes the menu start again from Resume with fresh scales.
            if (transition < 0)
                Reset();

            spriteBatch.Begin();

            // The spacing is truncated to whole pixels so rows land on integer positions.
            float lineSpacing = (int)(menuBase.LineSpacing * fontScale);
            // Outside trial mode the buy row is skipped, so one row fewer counts toward centering.
            int menuItems = GameSettings.TrialMode ? maxSelectItems : maxSelectItems - 1;
            // The items plus 2.5 extra rows for the gap and the footer are centered vertically: 7
            // items at 40-pixel spacing on a 720-pixel screen give a top of 360 - 9.5*40/2 = 170.
            Vector2 pos = new Vector2(GameSettings.ScreenRect.Width / 2, (int)(GameSettings.ScreenRect.Height / 2 - (menuItems + 2.5f) * lineSpacing / 2));
            Color textColor = MenuBase.TextColor * transition;
            Color selectColor = MenuBase.SelectColor * transition;

            for (int i = 0; i < maxSelectItems; i++)
            {
                if (i == buyIndex && !GameSettings.TrialMode)
                {
                    // An empty rectangle keeps a hover or click from landing on the hidden buy
                    // row.
                    selectRects[i] = Rectangle.Empty;
                    continue;
                }
                menuBase.DrawMenuItem(spriteBatch, Messages[i], pos, menuItemSelect == i, fontScale, selectItemsScale[i], selectColor, textColor);

                // The hit rectangle covers the measured text scaled by fontScale, centered
                // horizontally, with its top at the row's top.
                Vector2 size = menuBase.MeasureString(Messages[i]);
                pos.X = GameSettings.ScreenRect.Width / 2 - size.X * fontScale / 2;
                selectRects[i] = new Rectangle((int)pos.X, (int)pos.Y, (int)(size.X * fontScale), (int)(size.Y * fontScale));
                pos.Y += lineSpacing;
            }

            // One blank row separates the items from the footer.
            pos.Y += lineSpacing;
            // Pad players see a Return hint; keyboard players get the mouse cursor instead.
            if (AbductedGame.playerInfo[playerIndex].playerController != AbductedGame.PlayerController.KeyBoard)
                menuBase.DrawMenuItem(spriteBatch, "' Return", pos, true, fontScale, MenuBase.UnselectedScale, selectColor, textColor);
            else
                menuBase.DrawMouseCursor(spriteBatch);
            spriteBatch.End();
        }
    }
}
