/*
 * Asks the player whether to keep new video settings, with a countdown. Update returns
 * VideoConfirm while waiting and Options once answered. It calls game.RestoreResolutionSettings
 * when the player declines, presses Escape or lets the ten-second timer from Reset run out. Draw
 * lays out the prompt, then either Yes/No mouse buttons for keyboard players or one hint line
 * otherwise. It also resets the timer while transition is below zero.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Microsoft.Xna.Framework.Content;

namespace Abducted
{
	class VideoConfirmScreen : BaseScreen
	{
		const float scale = 0.8f;

		Texture2D credits;
		float Timer;
		Button yesButton;
		Button noButton;

		public void LoadContent(GraphicsDevice graphics, ContentManager content)
		{
			credits = content.Load<Texture2D>("graphics/credits");
			yesButton = new Button("Yes");
			noButton = new Button("No");
		}
		/// <summary>
		/// Called from Draw while transition is negative, so each entry to the screen restarts the
		/// full 10 seconds.
		/// </summary>
		public void Reset()
		{
			Timer = 10.0f;
		}

		/// <summary>
		/// Updates the video settings confirmation screen.
		/// </summary>
		public AbductedGame.GameStates Update(GameTime gameTime, MenuBase MenuBase, AbductedGame game, int currentPlayerIndex)
		{
			Timer -= (float)gameTime.ElapsedGameTime.TotalSeconds;
			bool yesSelect = yesButton.Update(gameTime, MenuBase, Input.Controller.MouseLocation, Input.Controller.LeftButtonToggle, MenuBase.ScreenTextScale, true, false);
			bool noSelect = noButton.Update(gameTime, MenuBase, Input.Controller.MouseLocation, Input.Controller.LeftButtonToggle, MenuBase.ScreenTextScale, true, false);

			// The revert paths are checked before the accept paths, so if both fire in the same
			// frame the settings are reverted.
			if (Input.Controller.CheckKeyToggle(Keys.Escape) || noSelect || Timer < 0.0f)
			{
				MenuBase.menuChangeSound.Play();
				game.RestoreResolutionSettings();
				return AbductedGame.GameStates.Options;
			}
			else if (Input.Controller.CheckButtonToggle(3, currentPlayerIndex, AbductedGame.playerInfo[currentPlayerIndex].playerController))
			{
				MenuBase.menuChangeSound.Play();
				game.RestoreResolutionSettings();
				return AbductedGame.GameStates.Options;
			}

			// Accepting only returns to Options; the new settings stay in place because nothing is
			// restored.
			if (Input.Controller.CheckKeyToggle(Keys.Enter) || yesSelect)
			{
				MenuBase.menuChangeSound.Play();
				return AbductedGame.GameStates.Options;
			}
			else if (Input.Controller.CheckButtonToggle(2, currentPlayerIndex, AbductedGame.playerInfo[currentPlayerIndex].playerController))
			{
				MenuBase.menuChangeSound.Play();
				return AbductedGame.GameStates.Options;
			}

			return AbductedGame.GameStates.VideoConfirm;
		}

		/// <summary>
		/// Draws the video settings confirmation screen.
		/// </summary>
		public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase MenuBase, float transition, float fontScale)
		{
			Vector2 stringPosition = Vector2.Zero;

			if (transition < 0.0f)
				Reset();

			Color screenColor = MenuBase.SelectColor * transition;

			Rectangle titleSafeArea = GameSettings.TitleSafeArea;

			// Truncated to a whole pixel count before being stored as a float.
			float LineSpacing = (int)(MenuBase.LineSpacing * fontScale);

			spriteBatch.Begin();

			// A quarter of the screen width minus half the button width, never left of the
			// title-safe area, e.g. 1280 / 4 - 100 / 2 = 270.
			stringPosition.X = Math.Max(GameSettings.ScreenRect.Width / 4 - (int)yesButton.Width / 2, titleSafeArea.X);
			stringPosition.Y = titleSafeArea.Y + (titleSafeArea.Height - LineSpacing) / 2;
			MenuBase.DrawMenuItem(spriteBatch, "Keep Settings ?", stringPosition, false, fontScale, 0.75f, screenColor, screenColor);
			stringPosition.Y += LineSpacing;
			// The cast truncates, so 9.7 seconds shows as 9.
			MenuBase.DrawMenuItem(spriteBatch, string.Format("Reverting in {0} Seconds", (int)Timer), stringPosition, false, fontScale, 0.75f, screenColor, screenColor);
			stringPosition.Y += LineSpacing;

			// The layout follows player 0's controller type, not currentPlayerIndex.
			if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.Keyboard)
			{
				stringPosition.X = Math.Max(GameSettings.ScreenRect.Width / 4 - (int)yesButton.Width / 2, titleSafeArea.X);
				stringPosition.Y += LineSpacing;
				yesButton.SetPosition(stringPosition);
				yesButton.Draw(gameTime, spriteBatch, MenuBase, fontScale, MenuBase.SelectColor, MenuBase.TextColor, false);

				// Centred on three quarters of the screen width, mirroring the Yes button.
				stringPosition.X = Math.Max(GameSettings.ScreenRect.Width * 3 / 4 - (int)noButton.Width / 2, titleSafeArea.X);
				noButton.SetPosition(stringPosition);
				noButton.Draw(gameTime, spriteBatch, MenuBase, fontScale, MenuBase.SelectColor, MenuBase.TextColor, false);

				MenuBase.DrawMouseCursor(spriteBatch);
			}
			else
			{

				string menuString = "# Yes     ' No";

				stringPosition = new Vector2(0.0f, stringPosition.Y);
				// Centred horizontally using the measured string width, clamped to the title-safe
				// left edge.
				stringPosition.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)MenuBase.MeasureString(menuString).X / 2, titleSafeArea.X);
				stringPosition.Y += LineSpacing;
				MenuBase.DrawMenuItem(spriteBatch, menuString, stringPosition, false, fontScale, 0.75f, screenColor, screenColor);
			}


			spriteBatch.End();

		}
	}
}
