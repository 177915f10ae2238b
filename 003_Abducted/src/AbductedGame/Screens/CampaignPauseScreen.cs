/*
 * Drives the in-game pause menu. Update turns mouse, keyboard and gamepad input into a highlight
 * over eight entries and returns the game state to switch to. Draw lays the entries out and
 * records each entry's screen rectangle in selectRects, which Update's mouse hit-testing reads, so
 * those rectangles stay empty until Draw has run. Entries 1 and 2 need GameSettings.LoadedFlag,
 * entry 3 needs open storage and an existing save file, and entry 6 exists only in trial mode;
 * navigation skips these entries and Draw greys or hides them.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using XnaRectangle = Microsoft.Xna.Framework.Rectangle;
using XnaVector2 = Microsoft.Xna.Framework.Vector2;
using EasyStorage;

namespace Abducted
{
	/// <summary>
	/// This class acts as a screen allowing players to select
	/// menu options when they pause the game.
	/// </summary>
	class CampaignPauseScreen : BaseScreen
	{
		#region Variables

		private const float scale = .8f;
		/// <summary>
		/// Per-entry draw scale, eased in Update between 0.75 and 1 and set again by Reset.
		/// </summary>
		private float[] selectItemsScale = new float[maxSelectItems];

		/// <summary>
		/// Highlighted entry from 0 to 7, or -1 when the mouse rests on a disabled entry.
		/// </summary>
		private int menuItemSelect = 0;
        public int currentDifficultySelect = 1;

		private const int maxSelectItems = 8;

		private Point oldMouseLocation;

		/// <summary>
		/// Hit boxes written by Draw and read by Update for mouse hover and clicks.
		/// </summary>
		private Rectangle[] selectRects = new Rectangle[maxSelectItems];

		/// <summary>
		/// Nine labels for eight slots: Draw shows either index 7 or index 8 in the last slot.
		/// </summary>
		private string[] Messages = {
			"Resume Game",
            "Restart from CheckPoint",
            "Restart Level",
            "Revert to Save",
			"Options",
			"Controls",
            "Buy Game",
            "Save and Quit",
			"Quit"
			};

		#endregion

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
		/// Update all the objects in the screen.
		/// </summary>
		/// <returns>
		/// The state the game should be in next.
		/// </returns>
		public AbductedGame.GameStates Update(GameTime gameTime, MenuBase menuBase, int playerIndex)
		{
			AbductedGame.GameStates nextState = AbductedGame.GameStates.Paused;

            // Entry 6 only exists in trial mode, so a highlight left on it after trial mode ends
            // goes back to the first entry.
            if (!GameSettings.TrialMode && menuItemSelect == 6)
                menuItemSelect = 0;

			bool setItem = false;
			// Hover depends on player 0's controller whatever playerIndex is, and runs only on
			// frames where the cursor moved. A moved cursor also sets setItem, which stops key and
			// pad navigation that frame.
			if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.Mouse)
			{
				Point newMouseLocation = Input.Controller.MouseLocation;

				if (newMouseLocation != oldMouseLocation)
				{
					oldMouseLocation = newMouseLocation;

					setItem = true;

					int oldMenuItemSelect = menuItemSelect;
					// If no rectangle contains the cursor, the previous highlight is kept.
					for (int i = 0; i < selectRects.Length; i++)
					{
						if (selectRects[i].Contains(newMouseLocation))
						{
							menuItemSelect = i;
                            // Hovering a disabled entry clears the highlight to -1 instead of
                            // selecting it.
                            if (!GameSettings.LoadedFlag)
                            {
                                if (menuItemSelect == 1 || menuItemSelect == 2)
                                    menuItemSelect = -1;
                            }
                            
                            if (menuItemSelect == 3 && !GameSettings.StorageOpen || menuItemSelect == 3 && !GameSettings.SaveFileExists)
                                menuItemSelect = -1;

                            if (menuItemSelect == 6 && !GameSettings.TrialMode)
                                menuItemSelect = -1;
                            
                            break;
						}
					}

					// The select sound plays only when the highlight really changed, including to
					// or from -1.
					if (menuItemSelect != oldMenuItemSelect)
                        menuBase.menuSelectSound.Play();
				}
			}


			if (!setItem)
			{
				// Once the mouse is still, a -1 left by hovering becomes the first entry, so keys
				// always have a starting point.
				if (menuItemSelect < 0)
				{
					menuItemSelect = 0;
					MenuBase.SetScaleArray(selectItemsScale, menuItemSelect);
				}

				int dir = Input.Controller.GetVertThumbStick(AbductedGame.playerInfo[playerIndex].playerIndex, AbductedGame.playerInfo[playerIndex].playerController, (float)gameTime.ElapsedGameTime.TotalSeconds);

				// Moving down clamps at 7 without a sound, then applies the skip rules in this
				// order so one press can pass several disabled entries. For example, with
				// LoadedFlag unset and no save file, 0 goes to 1, then 3, then 4.
				if (Input.Controller.CheckKeyToggle(Keys.Down) || Input.Controller.CheckButtonToggle(Buttons.DPadDown, playerIndex, AbductedGame.playerInfo[playerIndex].playerController) || dir == -1)
					if (++menuItemSelect > 7)
						menuItemSelect = 7;
                    else
                    {
                        if (!GameSettings.LoadedFlag)
                        {
                            if (menuItemSelect == 1 || menuItemSelect == 2)
                                menuItemSelect = 3;
                        }

                        if ((menuItemSelect == 3 && !GameSettings.StorageOpen) || (menuItemSelect == 3 && !GameSettings.SaveFileExists))
                            menuItemSelect = 4;

                        if ((menuItemSelect == 6 && !GameSettings.TrialMode))
                            menuItemSelect = 7;
                        menuBase.menuSelectSound.Play();
                    }

				// Moving up applies the same rules in reverse order. For example, from 4 with no
				// save and LoadedFlag unset, 3 becomes 2, then 0.
				if (Input.Controller.CheckKeyToggle(Keys.Up) || Input.Controller.CheckButtonToggle(Buttons.DPadUp, playerIndex, AbductedGame.playerInfo[playerIndex].playerController) || dir == 1)
					if (--menuItemSelect < 0)
						menuItemSelect = 0;
                    else
                    {
                        if ((menuItemSelect == 6 && !GameSettings.TrialMode))
                            menuItemSelect = 5;

                        if ((menuItemSelect == 3 && !GameSettings.StorageOpen) || (menuItemSelect == 3 && !GameSettings.SaveFileExists))
                            menuItemSelect = 2;

                        if (!GameSettings.LoadedFlag)
                        {
                            if (menuItemSelect == 1 || menuItemSelect == 2)
                                menuItemSelect = 0;
                        }

                        menuBase.menuSelectSound.Play();
                    }
			}
			
            // Escape, Start or B resume play. If an activate input arrives in the same frame, the
            // switch below replaces this state.
            if (Input.Controller.CheckKeyToggle(Keys.Escape) || Input.Controller.CheckButtonToggle(Buttons.Start, playerIndex, AbductedGame.playerInfo[playerIndex].playerController) || Input.Controller.CheckButtonToggle(Buttons.B, playerIndex, AbductedGame.playerInfo[playerIndex].playerController))
			{
                menuBase.menuChangeSound.Play();
				nextState = AbductedGame.GameStates.Run;
			}

			// A click activates only when an entry is highlighted and the cursor is still inside
			// its rectangle. Enter and A activate whatever is highlighted.
			if (Input.Controller.CheckKeyToggle(Keys.Enter) || (Input.Controller.LeftButtonToggle && menuItemSelect >= 0 && selectRects[menuItemSelect].Contains(Input.Controller.MouseLocation)) || Input.Controller.CheckButtonToggle(Buttons.A, playerIndex, AbductedGame.playerInfo[playerIndex].playerController))
			{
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
                        nextState = AbductedGame.GameStates.LoadCheckPoint;
                        break;

					case 4:
						nextState = AbductedGame.GameStates.Options;
						break;

					case 5:
						nextState = AbductedGame.GameStates.Controls;
						break;

					case 6:
                        // A purchase needs a signed-in player who is allowed to buy; otherwise the
                        // sign-in or cannot-buy state is returned.
                        if (!AbductedGame.playerInfo[playerIndex].signedIn)
                            nextState = AbductedGame.GameStates.Signin2;
                        else if (!AbductedGame.playerInfo[playerIndex].canPurchase)
                            nextState = AbductedGame.GameStates.CantBuy;
                        else
                            nextState = AbductedGame.GameStates.CanBuy;
                        break;

					case 7:
						nextState = AbductedGame.GameStates.ExitCampaign;
						break;
				}
			}

			// Scales move 3 units per second. At 60 frames per second the step is about 0.05, so a
			// newly highlighted entry grows from 0.75 to 1 in about five frames.
			for (int i = 0; i < maxSelectItems; i++)
			{
				//If it is the selected item, we will scale it up
				if (i == menuItemSelect)
				{
					selectItemsScale[i] += (float)gameTime.ElapsedGameTime.TotalSeconds * 3f;
					if (selectItemsScale[i] > 1f)
						selectItemsScale[i] = 1f;
				}
				//If it is not, scale it down
				else
				{
					selectItemsScale[i] -= (float)gameTime.ElapsedGameTime.TotalSeconds * 3f;
					if (selectItemsScale[i] < .75f)
						selectItemsScale[i] = .75f;
				}
			}

			//Return the next state that we want the game to be in.
			return nextState;
		}


		/// <summary>
		/// Draws the MenuEntry objects onto the sceen in a centered alignment.
		/// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase menuBase, float transition, float fontScale, AbductedGame.GameStates mode, int playerIndex)
		{
			if (transition < 0)
				Reset();

			spriteBatch.Begin();

			// Spacing is truncated to whole pixels so rows land on integer positions.
			float lineSpacing = (int)(menuBase.LineSpacing * fontScale);

			XnaRectangle titleSafeArea = GameSettings.TitleSafeArea;

            int menuItems = maxSelectItems;
            if (!GameSettings.TrialMode)
                menuItems--;

			// The extra 2.5 lines leave room for the gap and the Return hint below the list. For
			// example, a 720-pixel screen with 40-pixel spacing and seven rows gives top = 360 -
			// 9.5 * 40 / 2 = 170.
			int top = (int)(GameSettings.ScreenRect.Height / 2 - (menuItems+2.5f) * lineSpacing / 2);
			int centerX = GameSettings.ScreenRect.Width / 2;

			XnaVector2 pos = new XnaVector2(centerX, top);

			// Multiplying by transition fades the menu in and out with the screen transition.
			Color textColor = MenuBase.TextColor * transition;
			Color selectColor = MenuBase.SelectColor * transition;
			Color disableColor = MenuBase.DisableColor * transition;

            for (int i = 0; i < maxSelectItems; i++)
            {
                int messagesIndex = i;

                // A hidden entry takes no row and leaves its rectangle as it was.
                if (i == 6 && !GameSettings.TrialMode)
                {
                    continue;
                }

                if (i == 7)
                {
                    // In trial mode, or without open storage, the last slot shows the final label
                    // instead of index 7.
                    if (GameSettings.TrialMode || !GameSettings.StorageOpen)
                        messagesIndex = 8;
                }

			    if ((i == 1 && !GameSettings.LoadedFlag) || (i == 2 && !GameSettings.LoadedFlag) || (i == 3 && !GameSettings.StorageOpen || i == 3 && !GameSettings.SaveFileExists))
                    menuBase.DrawDisabledMenuItem(spriteBatch, Messages[messagesIndex], pos, (menuItemSelect == i), fontScale, selectItemsScale[i], selectColor, textColor);
                else
                    menuBase.DrawMenuItem(spriteBatch, Messages[messagesIndex], pos, (menuItemSelect == i), fontScale, selectItemsScale[i], selectColor, textColor);


                // The hit box is centred from the measured width of Messages[i] times fontScale.
                XnaVector2 size = menuBase.MeasureString(Messages[i]);
                pos.X = GameSettings.ScreenRect.Width / 2 - size.X * fontScale / 2;
                selectRects[i] = new XnaRectangle((int)pos.X, (int)pos.Y, (int)(size.X * fontScale), (int)(size.Y * fontScale));

                pos.Y += lineSpacing;
            }

            pos.Y += lineSpacing;
            if (AbductedGame.playerInfo[playerIndex].playerController != AbductedGame.PlayerController.Mouse)
            {
                string retString = "' Return";
                // The hint is centred but clamped so it never starts left of the title-safe area,
                // and it is drawn at the fixed minimum scale of 0.75.
                pos.X = Math.Max(GameSettings.ScreenRect.Width/2 - (int)menuBase.selectFont.MeasureString(retString).X/2, titleSafeArea.X);
                menuBase.DrawMenuItem(spriteBatch, retString, pos, true, fontScale, 0.75f, selectColor, textColor);
            }
            else
            {
                menuBase.DrawMouseCursor(spriteBatch);
            }
			spriteBatch.End();
		}
	}
}
