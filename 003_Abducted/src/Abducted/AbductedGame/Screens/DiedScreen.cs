/*
 * Runs the two-option menu shown after the player dies: load the checkpoint or return to the main
 * menu. Draw lays out the title and both items and records each item's hit rectangle in
 * selectRects. Update uses those rectangles for mouse hover and click, so they reflect the
 * previous Draw's layout. Update also handles keyboard, pad and thumbstick navigation and
 * confirmation, and animates each item's scale toward 1 when selected and toward 0.75 otherwise.
 * DrawRespawn draws the same text over the menu background with no selection.
 */
namespace Abducted
{
    using Abducted;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;
    using System;

    internal class DiedScreen : BaseScreen
    {
        private float fade;
        private const float scale = 0.8f;
        private const int maxSelectItems = 2;
        /// <summary>
        /// Starts at -1 and is set to 0 by Reset; the &gt;= 0 check on clicks guards the -1 case.
        /// </summary>
        private int menuItemSelect = -1;
        /// <summary>
        /// Per-item draw scale, animated by Update and passed to DrawMenuItem.
        /// </summary>
        private float[] selectItemsScale = new float[maxSelectItems];
        /// <summary>
        /// Filled by Draw. Until the first Draw the rectangles are empty, so the mouse cannot
        /// select anything.
        /// </summary>
        private Rectangle[] selectRects = new Rectangle[maxSelectItems];
        /// <summary>
        /// Last seen cursor position. Hover selection runs only when it changes, so a still mouse
        /// does not override keyboard choices.
        /// </summary>
        private Point oldMouseLocation;

        public void LoadContent(GraphicsDevice graphics, Microsoft.Xna.Framework.Content.ContentManager content)
        {
            this.Reset();
        }

        public void Reset()
        {
            this.menuItemSelect = 0;
            // Initial scales come from MenuBase.SetScaleArray for the chosen item.
            MenuBase.SetScaleArray(this.selectItemsScale, this.menuItemSelect);
        }

        public AbductedGame.GameStates Update(GameTime gameTime, MenuBase menuBase)
        {
            AbductedGame.GameStates newState = AbductedGame.GameStates.Died;
            bool mouseMoved = false;
            if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.Mouse)
            {
                Point mouseLocation = Abducted.Input.Controller.MouseLocation;
                if (mouseLocation != this.oldMouseLocation)
                {
                    this.oldMouseLocation = mouseLocation;
                    mouseMoved = true;
                    int oldSelect = this.menuItemSelect;
                    // The first rectangle containing the cursor wins; outside both, the selection
                    // stays as it was.
                    for (int i = 0; i < this.selectRects.Length; i++)
                    {
                        if (this.selectRects[i].Contains(mouseLocation))
                        {
                            this.menuItemSelect = i;
                            break;
                        }
                    }
                    if (this.menuItemSelect != oldSelect)
                    {
                        menuBase.menuSelectSound.Play();
                    }
                }
            }
            // Keyboard and pad navigation is skipped on frames where the mouse moved.
            if (!mouseMoved)
            {
                if (this.menuItemSelect < 0)
                {
                    this.menuItemSelect = 0;
                }
                int num3 = Abducted.Input.Controller.GetVertThumbStick(AbductedGame.playerInfo[0].playerIndex, AbductedGame.playerInfo[0].playerController, (float)gameTime.ElapsedGameTime.TotalSeconds);
                // The Down key, pad button 13 or the thumbstick pushed down moves to item 1; the
                // clamp holds it there without a sound.
                if (Abducted.Input.Controller.CheckKeyToggle(Keys.Down) || Abducted.Input.Controller.CheckButtonToggle(13, 0, AbductedGame.playerInfo[0].playerController)
                    || num3 == -1)
                {
                    this.menuItemSelect++;
                    if (!GameSettings.TrialMode && this.menuItemSelect == 5)
                    {
                        this.menuItemSelect = 6;
                    }
                    if (this.menuItemSelect > 1)
                    {
                        this.menuItemSelect = 1;
                    }
                    else
                    {
                        menuBase.menuSelectSound.Play();
                    }
                }
                // The Up key, pad button 12 or the thumbstick pushed up moves toward item 0,
                // silently at the limit.
                if (Abducted.Input.Controller.CheckKeyToggle(Keys.Up) || Abducted.Input.Controller.CheckButtonToggle(12, 0, AbductedGame.playerInfo[0].playerController) || num3 == 1)
                {
                    this.menuItemSelect--;
                    if (!GameSettings.TrialMode && this.menuItemSelect == 5)
                    {
                        this.menuItemSelect = 4;
                    }
                    if (this.menuItemSelect < 0)
                    {
                        this.menuItemSelect = 0;
                    }
                    else
                    {
                        menuBase.menuSelectSound.Play();
                    }
                }
            }
            // Confirms with Enter, a left click inside the selected item's rectangle, or pad
            // button 2.
            if ((((Abducted.Input.Controller.CheckKeyToggle(Keys.Enter) || 
                (Abducted.Input.Controller.LeftButtonToggle && (this.menuItemSelect >= 0) && this.selectRects[this.menuItemSelect].Contains(Abducted.Input.Controller.MouseLocation)))
                || (Abducted.Input.Controller.CheckButtonToggle(2, 0, AbductedGame.playerInfo[0].playerController))))) // A Button Pressed
            {
                    menuBase.menuChangeSound.Play();
                    switch (this.menuItemSelect)
                    {
                        case 0:
                            newState = AbductedGame.GameStates.Run;
                            break;

                        case 1:
                            // LoadedFlag is cleared only when returning to the main menu; case 0
                            // leaves it untouched.
                            GameSettings.LoadedFlag = false;
                            newState = AbductedGame.GameStates.MainMenu;
                            break;

                    }
            }
            // The selected item grows by 3 per second up to 1 and the others shrink down to 0.75,
            // so going from 0.75 to 1 takes about 0.083 seconds.
            for (int j = 0; j < maxSelectItems; j++)
            {
                if (j == this.menuItemSelect)
                {
                    this.selectItemsScale[j] += ((float)gameTime.ElapsedGameTime.TotalSeconds * 3f);
                    if (this.selectItemsScale[j] > 1f)
                    {
                        this.selectItemsScale[j] = 1f;
                    }
                }
                else
                {
                    this.selectItemsScale[j] -= ((float)gameTime.ElapsedGameTime.TotalSeconds * 3f);
                    if (this.selectItemsScale[j] < 0.75f)
                    {
                        this.selectItemsScale[j] = 0.75f;
                    }
                }
            }
            return newState;
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase menuBase, float transition, float fontScale)
        {
            Color color = (MenuBase.SelectColor * transition);
            Rectangle titleSafeArea = GameSettings.TitleSafeArea;
            float lineSpacing = (int) (menuBase.LineSpacing * fontScale);
            Vector2 position = Vector2.Zero;
            Color textColor = MenuBase.TextColor * transition;
            Color selectedColor = MenuBase.SelectColor * transition;
            Color disableColor = MenuBase.DisableColor * transition;
            spriteBatch.Begin();
            string text = "You Died!";
            // The title sits five lines above the safe-area bottom. The two items follow at three
            // and two lines above it.
            position.Y = ((titleSafeArea.Y + titleSafeArea.Height) - (5f * lineSpacing));
            menuBase.DrawMenuItem(spriteBatch, text, position, false, fontScale, 1f, color, color);
            position.Y += lineSpacing * 2f;
            text = "Load CheckPoint";
            menuBase.DrawMenuItem(spriteBatch, text, position, this.menuItemSelect == 0, fontScale, this.selectItemsScale[0], selectedColor, textColor);
            Vector2 size = menuBase.MeasureString(text);
            // The hit rectangle is centred horizontally on the item's row, sized by the measured
            // text times fontScale.
            position.X = (GameSettings.ScreenRect.Width / 2) - size.X * fontScale / 2;
            this.selectRects[0] = new Rectangle((int) position.X, (int) position.Y, (int) (size.X * fontScale), (int) (size.Y * fontScale));
            position.Y += lineSpacing;
            text = "Return to Main Menu";
            menuBase.DrawMenuItem(spriteBatch, text, position, this.menuItemSelect == 1, fontScale, this.selectItemsScale[1], selectedColor, textColor);
            size = menuBase.MeasureString(text);
            position.X = (GameSettings.ScreenRect.Width / 2) - size.X * fontScale / 2;
            this.selectRects[1] = new Rectangle((int) position.X, (int) position.Y, (int) (size.X * fontScale), (int) (size.Y * fontScale));
            position.Y += lineSpacing;

            if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.Mouse)
            {
                menuBase.DrawMouseCursor(spriteBatch);
            }
            spriteBatch.End();
        }

        /// <summary>
        /// Static version for the respawn transition: menu background, white text at a fixed 0.75
        /// scale and no highlighted item.
        /// </summary>
        public void DrawRespawn(GameTime gameTime, SpriteBatch spriteBatch, MenuBase MenuBase, float transition, float fontScale)
        {
            Color color = Color.White;
            Color textColor = Color.White;
            textColor.A = (byte)(255 * transition);
            Rectangle titleSafeArea = GameSettings.TitleSafeArea;
            float lineSpacing = (int)(MenuBase.LineSpacing * fontScale);
            Vector2 position = Vector2.Zero;
            spriteBatch.Begin();
            MenuBase.DrawBackground(spriteBatch, transition, false, fontScale);
            string text = "You Died!";
            position.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int) MenuBase.MeasureString(text).X / 2, titleSafeArea.X);
            position.Y = ((titleSafeArea.Y + titleSafeArea.Height) - (5f * lineSpacing));
            MenuBase.DrawMenuItem(spriteBatch, text, position, false, fontScale, 0.75f, color, color);
            text = "Load CheckPoint";
            position.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)MenuBase.MeasureString(text).X / 2, titleSafeArea.X);
            position.Y += lineSpacing * 2f;
            MenuBase.DrawMenuItem(spriteBatch, text, position, false, fontScale, 0.75f, color, color);
            text = "Return to Main Menu";
            position.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)MenuBase.MeasureString(text).X / 2, titleSafeArea.X);
            position.Y += lineSpacing;
            MenuBase.DrawMenuItem(spriteBatch, text, position, false, fontScale, 0.75f, color, color);
            if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.Mouse)
            {
                MenuBase.DrawMouseCursor(spriteBatch);
            }
            spriteBatch.End();
        }
    }
}
