/*
 * Shows a confirmation prompt for leaving the campaign and reports which game state should follow.
 * Update is polled each frame: Enter, the A button or the Quit button yields GameStates.Campaign;
 * Escape, the B button or the Return button yields GameStates.Paused; with no input it stays on
 * ExitCampaign. Draw prints a two-line warning, picked by whether storage is open, and then either
 * a single prompt line for controller and keyboard players or two clickable buttons and the cursor
 * for mouse players. LoadContent must run before Update or Draw, because it creates both buttons.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Abducted
{
    class CampaignExitScreen : BaseScreen
    {
        bool doPopup = true;
        private Button[] selectButtons = new Button [2];
        /// <summary>
        /// Shrinks the line height Draw uses for spacing rows.
        /// </summary>
        private const float scale = 0.8f;

        /// <summary>
        /// Warning drawn one string per row when GameSettings.StorageOpen is true; buyMsg1 below is
        /// drawn otherwise.
        /// </summary>
        string[] buyMsg = new string[]{"You will lose any progress since last",
            "checkpoint. Really Quit ?",
        };
        string[] buyMsg1 = new string[]{"You will lose all progress.",
            "Really Quit ?",
        };

        /// <summary>
        /// Update and Draw index both slots, so leaving either one unfilled would throw a null
        /// reference.
        /// </summary>
        public void LoadContent(GraphicsDevice graphics, ContentManager content)
        {
            selectButtons[0] = new Button("Quit");
            selectButtons[1] = new Button("Return");
        }

        public void Reset()
        {
        }

        public AbductedGame.GameStates Update(GameTime gameTime, MenuBase MenuBase, float fontScale)
        {
            bool select, returnSelect;
            select = returnSelect = false;

            // The buttons are polled only for a mouse player; otherwise select and returnSelect
            // stay false and only keys and pad buttons count.
            if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.Mouse)
            {
                select = selectButtons[0].Update(gameTime, MenuBase, Input.Controller.MouseLocation, Input.Controller.LeftButtonToggle, fontScale, true, false, true);
                returnSelect = selectButtons[1].Update(gameTime, MenuBase, Input.Controller.MouseLocation, Input.Controller.LeftButtonToggle, fontScale, true, false, true);
            }
            // Quit inputs are tested first, so they win if a return input arrives in the same
            // frame.
            if (Input.Controller.CheckKeyToggle(Microsoft.Xna.Framework.Input.Keys.Enter) || select)
            {
                return AbductedGame.GameStates.Campaign;
            }
            if (Input.Controller.CheckButtonToggle(Buttons.A, 0, AbductedGame.playerInfo[0].playerController))
            {
                return AbductedGame.GameStates.Campaign;
            }
            if (Input.Controller.CheckKeyToggle(Microsoft.Xna.Framework.Input.Keys.Escape) || returnSelect)
            {
                return AbductedGame.GameStates.Paused;
            }
            if(Input.Controller.CheckButtonToggle(Buttons.B, 0, AbductedGame.playerInfo[0].playerController))
            {
                return AbductedGame.GameStates.Paused;
            }

            // With no input, this screen stays active for the next frame.
            return AbductedGame.GameStates.ExitCampaign;
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase MenuBase, float transition, float fontScale)
        {
            Color selectColor;
            float h;
            Vector2 position;
            string s;
            int i;
            string[] msgArray;

            if (transition < 0.0f)
                Reset();

            selectColor = MenuBase.SelectColor * transition;

            Rectangle safe = GameSettings.TitleSafeArea;
            // Row height is truncated to whole pixels, e.g. LineSpacing 40 × fontScale 1 × 0.8 ×
            // ScreenScale 1 gives 32.
            h = (int)(MenuBase.LineSpacing * fontScale * scale * GameSettings.ScreenScale);

            position = Vector2.Zero;
            spriteBatch.Begin();

            msgArray = (GameSettings.StorageOpen ? buyMsg : buyMsg1);
            // Text starts nine rows above the bottom of the safe area.
            position.Y = safe.Y + safe.Height - 9 * h;

            for (i = 0; i < msgArray.Length; i++)
            {
                s = msgArray[i];
                // Centres the line but never starts left of the safe area, e.g. width 1280 and
                // text 400 wide gives X = 440.
                position.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)MenuBase.MeasureString(s).X / 2, safe.X);
                MenuBase.DrawMenuItem(spriteBatch, s, position, false, fontScale, 0.75f, selectColor, selectColor);
                position.Y += h;
            }
            // Leaves one blank row between the warning and the prompt.
            position.Y += h;

            if (AbductedGame.playerInfo[0].playerController != AbductedGame.PlayerController.Mouse)
            {
                s = "% Quit      ' Return";
                position.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)MenuBase.MeasureString(s).X / 2, safe.X);
                MenuBase.DrawMenuItem(spriteBatch, s, position, false, fontScale, 0.75f, MenuBase.SelectColor * transition, MenuBase.SelectColor * transition);
            }
            else
            {
                // The two buttons share one row, centred on the quarter and three-quarter widths.
                position.X = GameSettings.ScreenRect.Width / 4;
                this.selectButtons[0].SetPosition(position);
                selectButtons[0].Draw(gameTime, spriteBatch, MenuBase, fontScale, MenuBase.SelectColor * transition, MenuBase.TextColor * transition, false);
                position.X = GameSettings.ScreenRect.Width * 3 / 4;
                this.selectButtons[1].SetPosition(position);
                selectButtons[1].Draw(gameTime, spriteBatch, MenuBase, fontScale, MenuBase.SelectColor * transition, MenuBase.TextColor * transition, false);
                MenuBase.DrawMouseCursor(spriteBatch);
            }
            spriteBatch.End();
        }
    }
}
