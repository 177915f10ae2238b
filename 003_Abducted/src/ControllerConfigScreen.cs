/*
 * Lets a player rebind controller buttons to game actions and then load, save or leave the binding
 * set. Menu rows 0 to 11 are the controls in ControlNames, 12 is Load, 13 is Save and 14 is
 * Return. Update moves menuOptionsSelect over these rows, skipping the ones that storage and trial
 * settings make unavailable, writes any button pressed on a control row into
 * GameSettings.controllerSettings, and runs the chosen action on Enter or A. After a load or save,
 * loadStoreState switches both Update and Draw to a confirmation message until Enter or A is
 * pressed. Draw reads the same bindings through ButtonsIndex to show each control's current
 * button.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Linq;
using Keys = Microsoft.Xna.Framework.Input.Keys;
namespace Abducted
{
    class ControllerConfigScreen : BaseScreen
    {
        const int maxOptionsItems = 7;
        float[] optionsItemsScale = new float[maxOptionsItems];
        /// <summary>
        /// Row labels in menu order; the row number also indexes ButtonsIndex, so both arrays must
        /// keep the same length and order.
        /// </summary>
        string[] ControlNames = new string[]{"Start", "Back", "Jump", "Action", "Reload",       // 0, 1, 2, 3, 4
                                                         "Crouch", "Last Weapon", "Next weapon", "Grenade",     // 5, 6, 7, 8,
                                                         "Fire", "Sprint", "Zoom"};                             // 9,10,11,
        /// <summary>
        /// For each row, the Buttons slot in controllerSettings.ButtonsList that the row edits; for
        /// example row 2, Jump, maps to Buttons.A, which is slot 2.
        /// </summary>
        int[] ButtonsIndex = new int[]{  (int)Buttons.START, (int)Buttons.BACK, (int)Buttons.A, (int)Buttons.Y, (int)Buttons.X,   
                                                (int)Buttons.B, (int)Buttons.LEFT_SHOULDER, (int)Buttons.RIGHT_SHOULDER, (int)Buttons.LEFT_TRIGGER,
                                                (int)Buttons.RIGHT_TRIGGER, (int)Buttons.LEFT_STICK, (int)Buttons.RIGHT_STICK };

        // chars have to be from 32 - 127 to match the font.
        // 35 '#'	37 '%'	38 '&'	39 '''	(32 ' ')	40 '('	41 ')'	42 '*'	--
        // 36 '$'   43 '+'  44 ','  45 '-'  46 '.'   47 '/'			Taken by Spacewar Rotation Font.
        String[] XboxButtons = new string[]{"#", "*", "%", "'", "$", "&","LB", "LT", "LS", "RB", "RT", "RS" };

        /// <summary>
        /// Labels drawn for other controller types, also indexed by the stored button number; it
        /// has 14 entries against 12 in XboxButtons.
        /// </summary>
        String[] ButtonsIDs =  new string[]{"B0", "B1", "B2", "B3", "B4", "B5", "B6", "B7", "B8", "B9", "B10", "B11", "B12", "B13"};
        
        /// <summary>
        /// Shrinks the row text and the line step of the main list relative to fontScale.
        /// </summary>
        const float scale = 0.8f;
        Texture2D arrow;
        Texture2D background2;
        Texture2D background;
        float     fade = 0;
        /// <summary>
        /// Idle shows the binding list, while Load and Store show the matching confirmation until
        /// it is dismissed.
        /// </summary>
        enum LoadStoreState
        {
            Idle,
            Load,
            Store
        }
        // the button indices of Input.CheckButtons and ControllerSettings.ButtonType
        enum Buttons { None = -1, START, BACK, A, B, X, Y, LEFT_SHOULDER, LEFT_TRIGGER, LEFT_STICK, RIGHT_SHOULDER, RIGHT_TRIGGER, RIGHT_STICK }

        int menuOptionsSelect;		// The selected index
		float incrValue;			// A value for storing time.  For moving the thumb sticks in Level Select.
		float incrSpeed;			// How fast does the thumbstick need to move, so that the menu should change selections.
        float oldThumbDir;          // Used to detect button down and release events.
        LoadStoreState loadStoreState = LoadStoreState.Idle;
        

        public void LoadContent(GraphicsDevice graphics, ContentManager content)
        {
            this.arrow = content.Load<Texture2D>("graphics/arrow2");
            Reset();
        }

        private bool UseGamePad(int index)
        {
            return true;
        }
        public void Reset()
        {
            // Row ControlNames.Length + 2, which is 14 with the current labels, is Return, so the
            // cursor starts there each time the screen is reset.
            menuOptionsSelect = (ControlNames.Length + 2);
        }


        public AbductedGame.GameStates Update(GameTime gameTime, MenuBase menuBase, int playerIndex, AbductedGame game)
        {
            AbductedGame.GameStates retVal = AbductedGame.GameStates.ControllerConfig;
            
            // While a confirmation is shown, only Enter or A is handled, which returns to the
            // list; movement and rebinding are skipped for that frame.
            if ((loadStoreState == LoadStoreState.Load) || (loadStoreState == LoadStoreState.Store))
            {
                if (Input.Controller.CheckKeyToggle(Keys.Enter) == true ||
                    Input.Controller.CheckButtonToggle((int)Buttons.A, playerIndex, AbductedGame.playerInfo[playerIndex].playerController) == true)
                {
                    loadStoreState = LoadStoreState.Idle;
                    menuBase.menuChangeSound.Play();
                }
                return retVal;
            }
            // Thumb stick up or down?
            int incrY = UseGamePad(playerIndex) ? (int)Input.Controller.GetVertThumbStick(AbductedGame.playerInfo[playerIndex].playerIndex, controller:AbductedGame.playerInfo[playerIndex].playerController, elapsed:((float)gameTime.ElapsedGameTime.TotalSeconds)) : 0;
			Input.Controller.LeftThumbStick(AbductedGame.playerInfo[playerIndex].playerIndex, controller:AbductedGame.playerInfo[playerIndex].playerController);
            // The stick test is ORed outside the UseGamePad and D-pad test, so a stick step of -1
            // moves down by itself.
            if ((UseGamePad(playerIndex) == false && Input.Controller.CheckKeyToggle(Keys.Down) == true) ||
                (UseGamePad(playerIndex) == true  && (Input.Controller.CheckButtonToggle(Microsoft.Xna.Framework.Input.Buttons.DPadDown, playerIndex, AbductedGame.playerInfo[playerIndex].playerController) == true) || incrY == -1))
            {
                // Moving down from row 11 can skip ahead. With storage closed or in trial mode it
                // jumps straight to Return (14). Otherwise, with no config file, Load is skipped
                // to Save (13), and with storage closed, Save is skipped to Return.
                menuOptionsSelect++;
                if (menuOptionsSelect == ControlNames.Length)       // Limit the ability to change the current configuration if running in trial mode.
                {
                    if ((GameSettings.StorageOpen == false) || (GameSettings.TrialMode == true))
                    {
                        menuOptionsSelect = (ControlNames.Length + 2);
                    }
                }
                if (menuOptionsSelect == ControlNames.Length)
                {
                    if (GameSettings.ConfigFileExists == false)       // Skip the next line of Load Configuration isn't availabe
                    {
                        menuOptionsSelect++;
                    }
                }
                if (menuOptionsSelect == (ControlNames.Length + 1))
                {
                    if (GameSettings.StorageOpen == false)
                    {
                        menuOptionsSelect++;
                    }
                }
                // Past Return the cursor is held at 14 with no sound, so pressing down at the
                // bottom stays silent.
                if (menuOptionsSelect > (ControlNames.Length + 2))
                {
                    menuOptionsSelect = (ControlNames.Length + 2);      // Limit the ability to go up
                }
                else
                {
                    menuBase.menuSelectSound.Play();
                }
            }
            if ((UseGamePad(playerIndex) == false && Input.Controller.CheckKeyToggle(Keys.Up) == true) ||
                (UseGamePad(playerIndex) == true  && (Input.Controller.CheckButtonToggle(Microsoft.Xna.Framework.Input.Buttons.DPadUp, playerIndex, AbductedGame.playerInfo[playerIndex].playerController) == true) || incrY == 1))
            {
                // Moving up mirrors the skips. From Return, Save (13) is skipped when storage is
                // closed or in trial mode. Load (12) is then skipped when storage is closed, no
                // config file exists or in trial mode, landing on row 11.
                menuOptionsSelect--;
                if (menuOptionsSelect == (ControlNames.Length + 1))
                {
                    if ((GameSettings.StorageOpen == false) || (GameSettings.TrialMode == true))
                    {
                        menuOptionsSelect--;
                    }
                }
                if (menuOptionsSelect == ControlNames.Length)
                {
                    if ((GameSettings.StorageOpen == false) || (GameSettings.ConfigFileExists == false) || (GameSettings.TrialMode == true))
                    {
                        menuOptionsSelect--;
                    }
                }
                if (menuOptionsSelect < 0)
                {
                    menuOptionsSelect = 0;      // Limit the ability to go down
                }
                else
                {
                    menuBase.menuSelectSound.Play();
                }
            }
            // For gamepad players, rows 0 and 1 (Start and Back) can't be selected, so the cursor
            // is pushed to row 2; Draw also omits them and shifts the arrow by two.
            bool gamePad = (AbductedGame.playerInfo[playerIndex].playerController == AbductedGame.PlayerController.GamePad);
            if (gamePad == true && menuOptionsSelect < 2)
            {
                menuOptionsSelect = 2;
            }
            if (menuOptionsSelect < ControlNames.Length)
            {
                int index = ButtonsIndex[menuOptionsSelect];
                // Any button the controller reports this frame is written into the row's binding
                // slot at once, and Buttons.None (-1) leaves the binding unchanged; on the Jump
                // row, a button reported as 5 stores 5 in slot 2.
                int button = Input.Controller.CheckButtons(AbductedGame.playerInfo[playerIndex].playerIndex, controller:AbductedGame.playerInfo[playerIndex].playerController);
                if (button != (int)Buttons.None)
                {
                    GameSettings.controllerSettings[playerIndex].ButtonsList[index] = button;
                }
                fade += (float)gameTime.ElapsedGameTime.TotalSeconds * 2;
                if (fade > 1)
                {
                    fade = 1;
                }
            }
            else
            {
                // Rows past the controls map to 0 for Load, 1 for Save and 2 for Return; only
                // Return changes the returned game state, to Options.
                int index = menuOptionsSelect - ControlNames.Length;
                if ((Input.Controller.CheckKeyToggle(Keys.Enter) == true ||
                    Input.Controller.CheckButtonToggle((int)Buttons.A, playerIndex, AbductedGame.playerInfo[playerIndex].playerController) == true))
                {
                    switch (index)
                    {
                        case 0:
                            menuBase.menuChangeSound.Play();
                            game.LoadConfig(playerIndex);
                            // Entering the Load or Store state makes the next Update wait for
                            // confirmation instead of handling the list.
                            loadStoreState = LoadStoreState.Load;
                            break;
                        case 1:
                            menuBase.menuChangeSound.Play();
                            game.SaveConfig(playerIndex);
                            loadStoreState = LoadStoreState.Store;
                            break;
                        case 2:
                            retVal = AbductedGame.GameStates.Options;
                            menuBase.menuChangeSound.Play();
                            break;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Draws str in the selected colour at the given scale, with no rotation or origin offset.
        /// </summary>
        public void DrawMenuItem(SpriteBatch spriteBatch, SpriteFont selectFont, string str,
                                             Vector2 loc, float scale, Color selected, Color unselected)
        {
            spriteBatch.DrawString(selectFont, str, loc, selected, 0,
                        Vector2.Zero, scale, SpriteEffects.None, 0);
        }
                                   

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase menuBase, 
                            float transition,float fontScale, AbductedGame.GameStates state,
                            Int32 playerIndex)
        {
            // A negative transition resets the cursor to Return, so the screen reopens there.
            if (transition < 0)
            {
                Reset();
            }
            Vector2 point;       // On the stack.
            Vector2 offsetPoint;
            string str;
            // Both colours are scaled by transition, so the text fades with the screen transition.
            Color baseAlpha = MenuBase.SelectColor * transition;
            Color disableAlpha = MenuBase.TextColor * transition;
            Rectangle drawRect;
            drawRect = GameSettings.TitleSafeArea;
            // Truncated to whole pixels before being used as the line step.
            float lineSpace = (int)(menuBase.LineSpacing * fontScale);
            spriteBatch.Begin();
            if (loadStoreState == LoadStoreState.Load)
            {
                // The message starts two lines above the vertical centre of the title-safe area,
                // at a quarter of the screen width. The OK line goes two lines below it, centred
                // on the screen but never left of the safe area's X.
                int loadY = drawRect.Y + drawRect.Height / 2 - ((int)lineSpace * 2);
                int midpoint = GameSettings.ScreenRect.Width / 4;
                point = new Vector2((float)(midpoint), (float)loadY);
                menuBase.DrawMenuItem(spriteBatch, "Configuration Loaded", point, false, fontScale, 0.75f, baseAlpha, baseAlpha);
                str = "% OK";
                point.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)menuBase.MeasureString(str).X / 2, drawRect.X);
                point.Y = point.Y + lineSpace * 2f;
                menuBase.DrawMenuItem(spriteBatch, str, point, false, fontScale, 0.75f, baseAlpha, baseAlpha);
            }
            else if (loadStoreState == LoadStoreState.Store)
            {
                int loadY = drawRect.Y + drawRect.Height / 2 - ((int)lineSpace * 2);
                int midpoint = GameSettings.ScreenRect.Width / 4;
                point = new Vector2((float)(midpoint), (float)(loadY));
                menuBase.DrawMenuItem(spriteBatch, "Configuration Stored", point, false, fontScale, 0.75f, baseAlpha, baseAlpha);
                str = "% OK";
                point.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)menuBase.MeasureString(str).X / 2, drawRect.X);
                point.Y = point.Y + lineSpace * 2f;
                menuBase.DrawMenuItem(spriteBatch, str, point, false, fontScale, 0.75f, baseAlpha, baseAlpha);
            }
            else
            {
                int drawY = drawRect.Y;          // Start a top of screen
                int midpoint = GameSettings.ScreenRect.Width / 4;
                point = new Vector2((float)(midpoint), (float)(drawY));
                offsetPoint = new Vector2((float)(GameSettings.ScreenRect.Width / 2), (float)0);
                string[] ButtonsList;
                if (AbductedGame.playerInfo[playerIndex].playerController == AbductedGame.PlayerController.GamePad)
                {
                    ButtonsList = XboxButtons;
                }
                else
                {
                    ButtonsList = ButtonsIDs;
                }
                int[] messageIndex = GameSettings.controllerSettings[playerIndex].ButtonsList;
                bool gamePad = (AbductedGame.playerInfo[playerIndex].playerController == AbductedGame.PlayerController.GamePad);
                // For gamepads the list starts at row 2, matching the cursor limit in Update.
                int startIndex = gamePad == true ? 2 : 0;
                for (int i = startIndex; i < ControlNames.Length; i++)
                {
                    // Row, slot and label are chained: row i picks slot ButtonsIndex[i], the slot
                    // holds the bound button number, and that number indexes the label array drawn
                    // at half screen width beside the control name.
                    int index = ButtonsIndex[i];
                    int buttonIndex = messageIndex[index];           // The index to the string version of the buttons.
                    DrawMenuItem(spriteBatch, menuBase.selectFont, ControlNames[i], point, fontScale * scale, baseAlpha, baseAlpha);
                    DrawMenuItem(spriteBatch, menuBase.selectFont, ButtonsList[buttonIndex], point + offsetPoint, fontScale * scale, baseAlpha, baseAlpha);
                    point.Y = point.Y + lineSpace * scale;
                }
                str = "Load Configuration";
                // These conditions repeat the skip rules in Update, so an option drawn with the
                // disabled font is also one the cursor passes over.
                if ((GameSettings.TrialMode == false) && 
					(GameSettings.StorageOpen == true) &&
                    (GameSettings.ConfigFileExists == true))            // Color this option to show if it's selectable.
                {
                    DrawMenuItem(spriteBatch, menuBase.selectFont, str, point, fontScale * scale, baseAlpha, baseAlpha);
                }
                else
                {
                    DrawMenuItem(spriteBatch, menuBase.disabledFont, str, point, fontScale * scale, disableAlpha, disableAlpha);
                }
                str = "Save Configuration";
                point.Y = point.Y + lineSpace * scale;
                if ((GameSettings.TrialMode == false) && (GameSettings.StorageOpen == true))           // Color this option to show if it's selectable.
                {
                    DrawMenuItem(spriteBatch, menuBase.selectFont, str, point, fontScale * scale, baseAlpha, baseAlpha);
                }
                else
                {
                    DrawMenuItem(spriteBatch, menuBase.disabledFont, str, point, fontScale * scale, disableAlpha, disableAlpha);
                }
                point.Y = point.Y + lineSpace * scale;
                str = "Return";
                DrawMenuItem(spriteBatch, menuBase.selectFont, str, point, fontScale * scale, baseAlpha, baseAlpha);
                // The arrow row is the cursor minus the two hidden rows for gamepads, so it lines
                // up with the drawn list; with lineSpace 40 and scale 0.8, cursor 14 on a gamepad
                // is row 12, which is 384 pixels below the top.
                int arrowPoint = gamePad == true ? (menuOptionsSelect - 2) : menuOptionsSelect;
                point.X = midpoint;
                // The arrow sits just left of the list's left edge and is raised by a quarter of
                // its height.
                point.X = point.X - arrow.Width;
                point.Y = drawY - arrow.Height / 4 + lineSpace * arrowPoint * scale;
                spriteBatch.Draw(arrow, point, Color.White);
            }
            spriteBatch.End();
        }
    }
}
