/*
 * Shows the trial-mode notice that saving is disabled, then waits for the player either to
 * continue into the intro or to start the purchase path. Update returns StartIntro on confirm, a
 * sign-in or purchase state from GetNextState2 on the purchase button, and otherwise stays on
 * TrialScreen so the caller keeps drawing this screen. Draw lays out the notice lines and a
 * controller-specific prompt near the bottom of the title-safe area.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Linq;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace Abducted
{
    class TrialScreen : BaseScreen
    {
        bool doPopup = true;
        /// <summary>
        /// Extra shrink applied to the line height in Draw, tightening the spacing of the notice
        /// text.
        /// </summary>
        private const float scale = 0.8f;

        string[] buyMsg = new string[]{"Saves are disabled in Trial mode.",
            "You may purchase the game at any time",
            "to save your progress.",
        };

        public void LoadContent(GraphicsDevice graphics, ContentManager content)
        {
        }

        public void Reset()
        {
        }

        /// <summary>
        /// Checks in order: not signed in sends the player to sign-in, a guest cannot buy, then the
        /// player's purchase permission picks between the buy and cannot-buy states.
        /// </summary>
        AbductedGame.GameStates GetNextState(PlayerIndex playerIndex)
        {
            if (!AbductedGame.playerInfo[0].signedIn)
                return AbductedGame.GameStates.Signin2;

            if (AbductedGame.playerInfo[0].IsGuest)
                return AbductedGame.GameStates.CantBuy;

            if (AbductedGame.playerInfo[0].canPurchase)
                return AbductedGame.GameStates.CanBuy;
            return AbductedGame.GameStates.CantBuy;
        }

        /// <summary>
        /// Same order as GetNextState but leads to the second sign-in, buy and cannot-buy states; a
        /// guest still goes to the first cannot-buy state.
        /// </summary>
        AbductedGame.GameStates GetNextState2(PlayerIndex playerIndex)
        {
            if (!AbductedGame.playerInfo[0].signedIn)
                return AbductedGame.GameStates.Signin3;

            if (AbductedGame.playerInfo[0].IsGuest)
                return AbductedGame.GameStates.CantBuy;

            if (AbductedGame.playerInfo[0].canPurchase)
                return AbductedGame.GameStates.CanBuy2;
            return AbductedGame.GameStates.CantBuy2;
        }

        public AbductedGame.GameStates Update(GameTime gameTime, MenuBase MenuBase)
        {
            // Confirm is checked before purchase, so pressing both in one frame continues to the
            // intro.
            if(Input.Controller.CheckKeyToggle(Microsoft.Xna.Framework.Input.Keys.Enter))
                return AbductedGame.GameStates.StartIntro;
            if(Input.Controller.CheckButtonToggle(Buttons.A, 0, AbductedGame.playerInfo[0].playerController))
                return AbductedGame.GameStates.StartIntro;

            if (Input.Controller.CheckKeyToggle(Microsoft.Xna.Framework.Input.Keys.Space))
            {
                return GetNextState2(AbductedGame.playerInfo[0].playerIndex);
            }
            if (Input.Controller.CheckButtonToggle(Buttons.Y, 0, AbductedGame.playerInfo[0].playerController))
            {
                return GetNextState2(AbductedGame.playerInfo[0].playerIndex);
            }
            return AbductedGame.GameStates.TrialScreen;
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase MenuBase, float transition, float fontScale)
        {
            Color selectColor;
            float h;
            Vector2 position;
            string s;
            int i;

            if (transition < 0.0f)
                Reset();

            selectColor = MenuBase.SelectColor * transition;

            Rectangle safe = GameSettings.TitleSafeArea;
            // Line height includes the screen scale as well as fontScale and the local shrink, and
            // is truncated to whole pixels.
            h = (int)(MenuBase.LineSpacing * fontScale * scale * GameSettings.ScreenScale);

            position = Vector2.Zero;
            spriteBatch.Begin();

            // Starts nine lines above the safe-area bottom, leaving room for the three notice
            // lines, a blank line and the prompt.
            position.Y = safe.Y + safe.Height - 9 * h;
            for (i = 0; i<buyMsg.Length; i ++)
            {
                s = buyMsg[i];
                // Centres each line on the screen but never lets it start left of the safe area;
                // for example, a 2000-pixel-wide line on a 1280-pixel screen gives 640 - 1000 =
                // -360, which is replaced by safe.X.
                position.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)MenuBase.MeasureString(s).X / 2, safe.X);
                MenuBase.DrawMenuItem(spriteBatch, s, position, false, fontScale, 0.75f, selectColor, selectColor);
                position.Y += h;
            }
            if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.GamePad)
                s = "% Continue $ Purchase";
            else
                s = "Press > to Continue";
            position.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)MenuBase.MeasureString(s).X / 2, safe.X);
            // Skips one extra line so the prompt stands apart from the notice.
            position.Y += h;
            MenuBase.DrawMenuItem(spriteBatch, s, position, false, fontScale, 0.75f, selectColor, selectColor);
            spriteBatch.End();
        }
    }
}
