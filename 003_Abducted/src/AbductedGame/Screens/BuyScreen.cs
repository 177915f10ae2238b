/*
 * Runs the purchase screen. In trial mode, Update opens the marketplace guide for the first player
 * and returns the current state until the guide has closed. When the game is not in trial mode,
 * the marketplace step is skipped. Update then waits for Enter or A and picks the next state from
 * the trial and storage settings, the player's save ability, and whether the screen was reached as
 * CanBuy2. The showGuide flag is shared with Draw, which draws nothing while the guide is pending.
 * A negative transition makes Draw call Reset, which re-arms the guide for the next visit.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using EasyStorage;

namespace Abducted
{
	class BuyScreen : BaseScreen
	{
        const float scale = 0.8f;

		bool showMessage;
        bool showGuide = true;

        string[] buyMsg = {
            "Thanks for purchasing",
            " ",
            "Please take the time to rate",
            "Demon House. A good rating is",
            "the best way to help a game",
            "you like sell more copies",
            " ",
            "Starlit Studio" };

		public void LoadContent(GraphicsDevice graphics, ContentManager content)
		{
		}

		public void Reset()
		{
			showGuide = true;
			showMessage = false;
		}

		public AbductedGame.GameStates Update(GameTime gameTime, MenuBase MenuBase, AbductedGame.GameStates gameState)
		{
			// Once the game is out of trial mode, the marketplace is not opened and the screen
			// goes straight to its message.
			if (!GameSettings.TrialMode)
			{
				showGuide = false;
			}

            // While any guide is up, the screen reads no input and keeps its state.
            if (Guide.IsVisible)
            {
                return gameState;
            }

            if (showGuide)
			{
				if (!Guide.IsVisible)
				{
					try
					{
						// The flag is cleared before the call so the marketplace opens once; if
						// the call throws, the flag is set back so a later frame tries again.
						showGuide = false;
						Guide.ShowMarketplace(AbductedGame.playerInfo[0].playerIndex);
					}
					catch
					{
						showGuide = true;
					}
				}
				return gameState;
			}

			showMessage = true;
			if ((Input.Controller.CheckKeyToggle(Keys.Enter)) || 
                (Input.Controller.CheckButtonToggle(Buttons.A, PlayerIndex.One, AbductedGame.playerInfo[0].playerController)))
			{
				// Re-arms the guide so the next visit to this screen starts over.
				showGuide = true;
				showMessage = true;

				// In trial mode, or with storage already open, no save device is needed: CanBuy2
				// goes to the intro and the other states go to the menu.
				if (GameSettings.TrialMode || GameSettings.StorageOpen)
				{
                    if (gameState == AbductedGame.GameStates.CanBuy2)
                        return AbductedGame.GameStates.StartIntro;
 					return MenuBase.GetMenu();
				}
				else
				{
					// A player who cannot save skips storage; the others open a save device, with
					// the variant chosen by the buy state that led here.
					if (!AbductedGame.playerInfo[0].CanSave)
					{
						return AbductedGame.GameStates.SkipSave;
					}
                    if (gameState == AbductedGame.GameStates.CanBuy2)
                        return AbductedGame.GameStates.OpenSave2;
                    else
                        return AbductedGame.GameStates.OpenSave;
				}
			}

            return gameState;
		}

		public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase MenuBase, float transition, float fontScale)
		{
			if (transition < 0)
				Reset();
			Vector2 pos;
            string message;
			Color menuHiLiteColor = Abducted.MenuBase.SelectColor * transition;
			Rectangle titleSafeArea = GameSettings.TitleSafeArea;
			// Cast to int so rows fall on whole pixels.
			float lineSpacing = (int)(MenuBase.LineSpacing * fontScale * scale  * GameSettings.ScreenScale);
			pos = Vector2.Zero;
			if (showGuide || Guide.IsVisible)
			{
				return;
			}
			spriteBatch.Begin();
            

			if (!GameSettings.TrialMode)
			{
				// Centres the message block plus two extra rows for the gap and the continue line:
				// with 8 lines, spacing 30 and a safe area at Y 36 and height 648, this gives 36 +
				// 324 − 150 = 210.
				pos.Y = titleSafeArea.Y + titleSafeArea.Height / 2 - (buyMsg.Length + 2) * lineSpacing / 2f;
				for (int i = 0; i < buyMsg.Length; i++)
				{
					message = buyMsg[i];
					// Centres each line horizontally but never starts it left of the title-safe
					// area.
					pos.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)MenuBase.MeasureString(message).X / 2, titleSafeArea.X);
					MenuBase.DrawMenuItem(spriteBatch, message, pos, false, fontScale, 0.75f, menuHiLiteColor, menuHiLiteColor);
					pos.Y += lineSpacing;
				}
			}
			else
			{
				// In trial mode only the continue line is drawn, centred vertically.
				pos.Y = titleSafeArea.Y + titleSafeArea.Height / 2 - lineSpacing / 2f;
			}

            message = "% Continue";
            pos.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)MenuBase.MeasureString(message).X / 2, titleSafeArea.X);
            pos.Y += lineSpacing;
            MenuBase.DrawMenuItem(spriteBatch, message, pos, false, fontScale, 0.75f, menuHiLiteColor, menuHiLiteColor);

			spriteBatch.End();
		}
	}
  
}
