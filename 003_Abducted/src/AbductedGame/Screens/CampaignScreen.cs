/*
 * Runs the four-entry campaign menu. Update turns player 0's mouse, keyboard and gamepad input
 * into a highlight index and returns the next game state. Draw shows a title and the entries and
 * records each entry's rectangle for Update's mouse hit-testing. Entry 1 needs open storage and an
 * existing save file: navigation skips it, and hovering it clears the highlight to -1. The
 * highlight starts at -1 and becomes 0 on the first Update in which the cursor has not moved.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using XnaRectangle = Microsoft.Xna.Framework.Rectangle;
using XnaVector2 = Microsoft.Xna.Framework.Vector2;
using System;
using System.Linq;
using EasyStorage;

namespace Abducted
{
	/// <summary>
	/// The campaign menu screen lets the players start a new game, continue from a save,
	/// choose a level or return to the main menu.
	/// </summary>
	class CampaignScreen : BaseScreen
	{
		#region Variables

		private const float scale = .8f;
		private float[] selectItemsScale = new float[maxSelectItems];

		/// <summary>
		/// Starts at -1, so nothing is highlighted until the first Update without mouse movement
		/// picks entry 0.
		/// </summary>
		private int menuItemSelect = -1;

		private const int maxSelectItems = 4;

		Point oldMouseLocation;

		/// <summary>
		/// Filled by Draw. Until then they are empty rectangles that contain no point.
		/// </summary>
		Rectangle[] selectRects = new Rectangle[maxSelectItems];

		string[] Messages = {
			"New Game",
            "Continue",
            "Choose Level",
			"Return to Main Menu"
			};

		#endregion

        public void LoadContent(GraphicsDevice graphics, ContentManager content)
		{			
			// Prepares the scale array with the same -1 index that menuItemSelect starts with,
			// while Reset uses entry 0.
			MenuBase.SetScaleArray(selectItemsScale, -1);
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
		public AbductedGame.GameStates Update(GameTime gameTime, MenuBase menuBase)
		{
			AbductedGame.GameStates nextState = AbductedGame.GameStates.Campaign;

			bool setItem = false;

			// This screen only ever reads player 0's controller type and input.
			if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.Mouse)
			{
				Point newMouseLocation = Input.Controller.MouseLocation;

				if (newMouseLocation != oldMouseLocation)
				{
					oldMouseLocation = newMouseLocation;

					setItem = true;

					int oldMenuItemSelect = menuItemSelect;
					for (int i = 0; i < selectRects.Length; i++)
					{
						if (selectRects[i].Contains(newMouseLocation))
						{
							menuItemSelect = i;
							// Without open storage and a save file, hovering Continue clears the
							// highlight to -1.
							if ((!GameSettings.StorageOpen || !GameSettings.SaveFileExists) && menuItemSelect == 1)
                                menuItemSelect = -1;
                            break;
						}
					}

					if (menuItemSelect != oldMenuItemSelect)
                        menuBase.menuSelectSound.Play();
				}
			}

			if (!setItem)
			{
				// A cleared highlight returns to the first entry once the cursor stops moving.
				if (menuItemSelect < 0)
				{
					menuItemSelect = 0;
					MenuBase.SetScaleArray(selectItemsScale, menuItemSelect);
				}

				int dir = Input.Controller.GetVertThumbStick(AbductedGame.playerInfo[0].playerIndex, AbductedGame.playerInfo[0].playerController, (float)gameTime.ElapsedGameTime.TotalSeconds);

				// Moving down from 0 jumps over an unavailable Continue straight to 2. At 3 the
				// index clamps without a sound.
				if (Input.Controller.CheckKeyToggle(Keys.Down) || Input.Controller.CheckButtonToggle(Buttons.DPadDown, 0, AbductedGame.playerInfo[0].playerController) || dir == -1)
					if (++menuItemSelect > 3)
						menuItemSelect = 3;
                    else
                    {
                        if (!GameSettings.StorageOpen || !GameSettings.SaveFileExists)
                        {
                            if (menuItemSelect == 1)
                                menuItemSelect = 2;
                        }
                        menuBase.menuSelectSound.Play();
                    }

				// Moving up from 2 jumps to 0 in the same case.
				if (Input.Controller.CheckKeyToggle(Keys.Up) || Input.Controller.CheckButtonToggle(Buttons.DPadUp, 0, AbductedGame.playerInfo[0].playerController) || dir == 1)
					if (--menuItemSelect < 0)
						menuItemSelect = 0;
                    else
                    {
                        if (!GameSettings.StorageOpen || !GameSettings.SaveFileExists)
                        {
                            if (menuItemSelect == 1)
                                menuItemSelect = 0;
                        }
                        menuBase.menuSelectSound.Play();
                    }
			}

			if (Input.Controller.CheckKeyToggle(Keys.Escape) || Input.Controller.CheckButtonToggle(Buttons.Start, 0, AbductedGame.playerInfo[0].playerController) || Input.Controller.CheckButtonToggle(Buttons.B, 0, AbductedGame.playerInfo[0].playerController))
			{
                menuBase.menuChangeSound.Play();
                nextState = AbductedGame.GameStates.MainMenu;
			}

			// A click counts only if an entry is highlighted and the cursor is inside its
			// rectangle. If Escape came in the same frame, an activation here replaces the
			// main-menu state.
			if (Input.Controller.CheckKeyToggle(Keys.Enter) || ((Input.Controller.LeftButtonToggle && menuItemSelect >= 0 && selectRects[menuItemSelect].Contains(Input.Controller.MouseLocation)) || Input.Controller.CheckButtonToggle(Buttons.A, 0, AbductedGame.playerInfo[0].playerController)))
			{
                menuBase.menuChangeSound.Play();
				switch (menuItemSelect)
				{
					case 0:
						nextState = AbductedGame.GameStates.Difficulty1;
						break;

                    case 1:
                        nextState = AbductedGame.GameStates.LoadCheckPoint;
                        break;

                    case 2:
                        nextState = AbductedGame.GameStates.LevelSelect;
                        break;

                    case 3:
						nextState = AbductedGame.GameStates.MainMenu;
						break;
				}
			}

			// The highlighted entry grows toward 1 and the others shrink toward 0.75 at 3 units
			// per second. A frame of 0.1 seconds moves a scale by 0.3.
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
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase menuBase, float transition, float fontScale, AbductedGame.GameStates mode)
		{
			// A negative transition puts the highlight back on the first entry.
			if (transition < 0)
				Reset();

			spriteBatch.Begin();

			XnaRectangle titleSafeArea = GameSettings.TitleSafeArea;

			int menuItems = 4;

			float lineSpacing = (int) (menuBase.LineSpacing * fontScale);

			// Only the four entries are counted when centring. For example, 720 pixels high with
			// 40-pixel spacing gives top = 360 - 80 = 280, where the title goes, and the list
			// starts 60 pixels lower.
			int top = (int) (GameSettings.ScreenRect.Height / 2 - (menuItems) * lineSpacing / 2);
			int centerX = GameSettings.ScreenRect.Width / 2;

			XnaVector2 pos = new XnaVector2(centerX, top);

			// Multiplying by transition fades the whole menu with the screen transition.
			Color textColor = MenuBase.TextColor * transition;
			Color selectColor = MenuBase.SelectColor * transition;
			Color disableColor = MenuBase.DisableColor * transition;

            // The title is drawn 1.2 times larger and always as selected, followed by a gap of one
            // and a half lines.
            menuBase.DrawMenuItem(spriteBatch, "Campaign Menu", pos, true, fontScale * 1.2f, 1f, selectColor, textColor);
            XnaVector2 size2 = menuBase.MeasureString("Campaign Menu");
            pos.Y += lineSpacing*1.5f;
			for (int i = 0; i < 4; i++)
			{
                // Continue is greyed when storage is closed, when no save exists, or in trial
                // mode. Update's skip rules check only the first two.
                if (!GameSettings.StorageOpen && i == 1 || (!GameSettings.SaveFileExists && i == 1))
                    menuBase.DrawDisabledMenuItem(spriteBatch, Messages[i], pos, (menuItemSelect == i), fontScale, selectItemsScale[i], selectColor, textColor);
                else if (GameSettings.TrialMode && i == 1)
                    menuBase.DrawDisabledMenuItem(spriteBatch, Messages[i], pos, (menuItemSelect == i), fontScale, selectItemsScale[i], selectColor, textColor);
				else
					menuBase.DrawMenuItem(spriteBatch, Messages[i], pos, (menuItemSelect == i), fontScale, selectItemsScale[i], selectColor, textColor);

                XnaVector2 size = menuBase.MeasureString(Messages[i]);
                pos.X = GameSettings.ScreenRect.Width / 2 - size.X * fontScale / 2;
                // Each hit box is centred on the screen from the measured label width times
                // fontScale.
                selectRects[i] = new XnaRectangle((int)pos.X, (int)pos.Y, (int)(size.X * fontScale), (int)(size.Y * fontScale));

                pos.Y += lineSpacing;
			}

            // The cursor is drawn only when player 0 uses the mouse.
            if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.Mouse)
            {
                menuBase.DrawMouseCursor(spriteBatch);
            }
			spriteBatch.End();
		}
	}
}
