/*
 * Shows a scrolling list of achievements with trophy icons, names, progress counters and
 * description lines, and returns to the main menu on request. Update reads the keyboard, gamepad,
 * thumbstick and held mouse scroll buttons to move the index of the first visible entry. It also
 * works out how many entries fit and stores that in screenLength. Draw uses that index and
 * screenLength to lay out entries from that point down until the space runs out or the list ends.
 * One texture holds four stacked quarter-height frames: unlocked trophy, locked trophy, up arrow
 * and down arrow.
 */
namespace Abducted
{
    using Abducted;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;
    using System;
    using System.Runtime.CompilerServices;

    internal class AchievementsScreen : BaseScreen
    {
        private Button button;
        private const int maxOptionsItems = 7;
        private const float scale = 0.8f;

        /// <summary>
        /// Mouse scroll buttons: index 0 scrolls up and index 1 scrolls down. Both are cut from the
        /// arrow frames of the trophy texture.
        /// </summary>
        private Button[] scrollButtons = new Button[2];
        private Texture2D trophy;

        /// <summary>
        /// Index into Achievements.AchievementList of the first entry drawn, not a highlighted
        /// item. Update keeps it at 0 or above.
        /// </summary>
        private int menuOptionsSelect;

        /// <summary>
        /// Auto-repeat accumulator for held scroll buttons: a step fires each time it passes 1, and
        /// it then resets to 0.
        /// </summary>
        private float incrValue;
        /// <summary>
        /// Auto-repeat rate, which rises by 30 per second of holding up to a cap of 30. It resets
        /// to 0 once neither button is held.
        /// </summary>
        private float incrSpeed;

        private bool loaded;

        float loadTime;

        /// <summary>
        /// Number of entries that fit, computed in Update. It starts at -1, so Draw shows no
        /// entries until Update has run once.
        /// </summary>
        int screenLength = -1;

        public void LoadContent(GraphicsDevice graphics, Microsoft.Xna.Framework.Content.ContentManager content)
        {
            trophy = content.Load<Texture2D>("graphics/trophy");

            button = new Button("Return");
            // The third and fourth quarter rows of the texture, which Draw also uses as the up and
            // down arrow frames.
            Rectangle scrollUpRect = new Rectangle(0, trophy.Height / 2, trophy.Width, trophy.Height / 4);
            Rectangle scrollDownRect = new Rectangle(0, ((trophy.Height * 3) / 4), trophy.Width, trophy.Height / 4);
            scrollButtons[0] = new Button(scrollUpRect, scrollUpRect, scrollUpRect, Vector2.Zero);
            scrollButtons[1] = new Button(scrollDownRect, scrollDownRect, scrollDownRect, Vector2.Zero);
            scrollButtons[0].LoadContent(graphics, "graphics/trophy", content);
            scrollButtons[1].LoadContent(graphics, "graphics/trophy", content);
        }

        public void Reset()
        {

        }

        /// <summary>
        /// True when the player at index uses a GamePad or JoyStick. In that case the arrow keys
        /// are ignored and pad buttons and the thumbstick are read instead.
        /// </summary>
        private bool UseGamePad(int index)
        {
            return (AbductedGame.playerInfo[index].playerController == AbductedGame.PlayerController.GamePad || 
                AbductedGame.playerInfo[index].playerController == AbductedGame.PlayerController.JoyStick);
        }

        public AbductedGame.GameStates Update(GameTime gameTime, MenuBase menuBase)
        {
            int index = 0;
            // The thumbstick is read only for pad players; -1 later scrolls down and 1 scrolls up.
            int thumbStick = UseGamePad(index) ? Input.Controller.GetVertThumbStick(AbductedGame.playerInfo[index].playerIndex, AbductedGame.playerInfo[index].playerController, (float) gameTime.ElapsedGameTime.TotalSeconds) : 0;
            // The 0.8 factor matches the scale constant, and the result is truncated to whole
            // pixels.
            float lineSpacing = (int) (((menuBase.LineSpacing * menuBase.ScreenTextScale) * 0.8f) * GameSettings.ScreenScale);
            bool returnPressed = this.button.Update(gameTime, menuBase, Input.Controller.MouseLocation, Input.Controller.LeftButtonToggle, menuBase.ScreenTextScale, true, false);
            // The scroll buttons are given the left button held state rather than a toggle, so
            // holding them drives the auto-repeat below.
            bool scrollUpHeld = this.scrollButtons[0].Update(gameTime, Input.Controller.MouseLocation, Input.Controller.LeftButton == ButtonState.Pressed);
            bool scrollDownHeld = this.scrollButtons[1].Update(gameTime, Input.Controller.MouseLocation, Input.Controller.LeftButton == ButtonState.Pressed);
            int height = GameSettings.TitleSafeArea.Height - ((int) (2f * lineSpacing));

            // Counts 64-pixel rows that fit, minus 2 for the arrow rows. For example, a 568-pixel
            // area at ScreenTextScale 1 gives 568 / 64 = 8, so 6 entries.
            screenLength = (int)(height / (64f * menuBase.ScreenTextScale));
            screenLength -= 2;
            bool  Increment = false;
            bool  Decrement = false;

            if (scrollDownHeld)
            {
                // On the first held frame incrSpeed is 0, so incrValue starts at 1. The frame's
                // addition then pushes it past 1 and fires one step at once.
                if (this.incrSpeed == 0f)
                {
                    this.incrValue = 1f;
                }
                // Full speed is reached after one second of holding. At 60 updates per second and
                // speed 30 each frame adds 0.5, so incrValue goes 0.5, 1.0, 1.5 and a step fires
                // every third frame, about 20 per second.
                this.incrSpeed += (float) gameTime.ElapsedGameTime.TotalSeconds * 30f;
                if (this.incrSpeed > 30f)
                {
                    this.incrSpeed = 30f;
                }
                this.incrValue += ((float) gameTime.ElapsedGameTime.TotalSeconds) * this.incrSpeed;
                if (this.incrValue > 1f)
                {
                    this.incrValue = 0f;
                    Increment = true;
                }
            }
            else if (scrollUpHeld)
            {
                // Same auto-repeat ramp as scrolling down, but it produces a decrement.
                if (this.incrSpeed == 0f)
                {
                    this.incrValue = 1f;
                }
                this.incrSpeed += (float) gameTime.ElapsedGameTime.TotalSeconds * 30f;
                if (this.incrSpeed > 30f)
                {
                    this.incrSpeed = 30f;
                }
                this.incrValue += ((float) gameTime.ElapsedGameTime.TotalSeconds) * this.incrSpeed;
                if (this.incrValue > 1f)
                {
                    this.incrValue = 0f;
                    Decrement = true;
                }
            }
            else
            {
                // Releasing both buttons resets the ramp, so the next hold again starts with an
                // immediate step.
                this.incrSpeed = 0f;
            }
            // Moves down on the Down key for non-pad players, on an auto-repeat step, or for pad
            // players on button 13 or the thumbstick pushed down.
            if ((!UseGamePad(index) && Input.Controller.CheckKeyToggle(Keys.Down)) || (Increment || (UseGamePad(index) && (Input.Controller.CheckButtonToggle(13, index, AbductedGame.playerInfo[index].playerController) || (thumbStick == -1)))))
            {
                this.menuOptionsSelect++;
                // Keeps the last page full. With 20 achievements and screenLength 6 the index
                // stops at 14, and the step that lands on 14 plays no sound.
                if (this.menuOptionsSelect > (Achievements.AchievementList.Length - this.screenLength - 1))
                {
                    this.menuOptionsSelect = Achievements.AchievementList.Length - this.screenLength;
                }
                else
                {
                    menuBase.menuSelectSound.Play();
                }
            }
            // Moves up on the Up key, an auto-repeat step, pad button 12 or the thumbstick pushed
            // up. The index never drops below 0, and the clamped step is silent.
            if ((!UseGamePad(index) && Input.Controller.CheckKeyToggle(Keys.Up)) || (Decrement || (UseGamePad(index) && (Input.Controller.CheckButtonToggle(12, index, AbductedGame.playerInfo[index].playerController) || (thumbStick == 1)))))
            {
                this.menuOptionsSelect--;
                if (this.menuOptionsSelect < 0)
                {
                    this.menuOptionsSelect = 0;
                }
                else
                {
                    menuBase.menuSelectSound.Play();
                }
            }

            // Escape or the on-screen Return button leaves the screen; loaded is cleared on both
            // exit paths.
            if (Input.Controller.CheckKeyToggle(Keys.Escape) || returnPressed)
            {
                this.loaded = false;
                menuBase.menuChangeSound.Play();
                return AbductedGame.GameStates.MainMenu;
            }
            // Pad button 3 on controller 0 exits the same way, whatever controller type is set.
            if (Input.Controller.CheckButtonToggle(3, 0, AbductedGame.playerInfo[0].playerController)) // B Button Pressed
            {
                this.loaded = false;
                menuBase.menuChangeSound.Play();
                return AbductedGame.GameStates.MainMenu;
            }
            return AbductedGame.GameStates.Achievements;
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase MenuBase, float transition, float fontScale, AbductedGame game)
        {
            if (transition < 0)
            {
                Reset();
            }
            // The colour fades with transition because SelectColor is multiplied by it.
            Color color = (MenuBase.SelectColor * transition);
            Rectangle titleSafeArea = GameSettings.TitleSafeArea;
            // Same pixel-truncated spacing as in Update, but based on fontScale rather than
            // ScreenTextScale.
            float lineSpacing = (int) (MenuBase.LineSpacing * fontScale * 0.8f * GameSettings.ScreenScale);
            Vector2 position = Vector2.Zero;
            spriteBatch.Begin();
            position.Y = titleSafeArea.Y;
            string text = "Achievements";
            position.X = Math.Max((GameSettings.ScreenRect.Width / 2) - (int) MenuBase.MeasureString(text).X / 2, titleSafeArea.X);
            MenuBase.DrawMenuItem(spriteBatch, text, position, false, fontScale, 0.75f, color, color);
            position.Y += lineSpacing;
            // Quarter-height source rectangle; its Y picks which of the four texture frames is
            // drawn.
            Rectangle sourceRectangle = new Rectangle(0, 0, this.trophy.Width, this.trophy.Height / 4);
            // This local shadows the 0.8 constant. It equals 28.8 * fontScale / LineSpacing, so
            // 0.8 when LineSpacing is 36 and fontScale is 1.
            float scale = (28.8f * fontScale) / MenuBase.LineSpacing;
            
            // Vertical budget for entries: the safe area minus two text lines and minus two
            // 64-pixel arrow rows.
            int screenHeight = GameSettings.TitleSafeArea.Height - ((int)(2f * lineSpacing));
            screenHeight -= (int)(64f * MenuBase.ScreenTextScale * 2);
            // screenLength stays -1 until Update has run, which skips the list and both arrows.
            if (screenLength > 0)
            {

                // The up arrow appears only when entries are scrolled off the top. Mouse players
                // get the clickable button; others get a plain sprite from the third frame.
                if (menuOptionsSelect > 0)
                {
                    if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.Mouse)
                    {
                        position.X = GameSettings.TitleSafeArea.X + ((GameSettings.TitleSafeArea.Width - trophy.Width) / 2);
                        scrollButtons[0].SetPosition(position);
                        scrollButtons[0].Draw(gameTime, spriteBatch, 1f);
                    }
                    else
                    {
                        position.X = GameSettings.TitleSafeArea.X + ((GameSettings.TitleSafeArea.Width - trophy.Width) / 2);
                        Rectangle upArrowRect = new Rectangle((int)position.X, (int)position.Y, (int)(64f * fontScale), (int)(64f * fontScale));
                        sourceRectangle.Y = this.trophy.Height / 2;
                        spriteBatch.Draw(this.trophy, upArrowRect, sourceRectangle, color);
                    }
                }
                // The arrow row is reserved even when no arrow is drawn, so entries always start
                // at the same height.
                position.Y += ((int)(64f * fontScale));
                sourceRectangle.Y = 0;
                bool moreBelow = true;
                int screenPosition = 0;


                // Draws at most screenLength entries starting at menuOptionsSelect, stopping at
                // the end of the list.
                for (int i = 0; i < screenLength && (menuOptionsSelect + i) < Achievements.AchievementList.Length; i++)
                {
                    // An entry counts as unlocked once its saved count reaches its MaxAmount. This
                    // picks texture frame 0 or frame 1 for the trophy.
                    bool Unlocked = GameSettings.Achievements.Count[menuOptionsSelect + i] >= Achievements.MaxAmount[menuOptionsSelect + i];
                    position.X = GameSettings.TitleSafeArea.X;
                    if (Unlocked)
                    {
                        sourceRectangle.Y = 0;
                    }
                    else
                    {
                        sourceRectangle.Y = this.trophy.Height / 4;
                    }
                    // Each entry needs one 32-pixel line for its name plus one per description
                    // line. Two description lines at fontScale 1 cost 96 pixels. An entry that
                    // would overflow screenHeight ends the list, and the down arrow is still
                    // shown.
                    if (screenPosition + (1 + Achievements.AchievementList[menuOptionsSelect + i].Description.Length) * 32 * fontScale > screenHeight)
                    {
                        break;
                    }
                    screenPosition += (int)((1 + Achievements.AchievementList[menuOptionsSelect + i].Description.Length) * 32 * fontScale);

                    Rectangle trophyRect = new Rectangle((int)position.X, (int)position.Y, (int)(64f * fontScale), (int)(64f * fontScale));
                    // Width of one digit, used to reserve a right-aligned column for the progress
                    // counter.
                    float digitWidth = MenuBase.selectFont.MeasureString("0").X * 0.75f;

                    spriteBatch.Draw(this.trophy, trophyRect, sourceRectangle, Color.White);
                    text = Achievements.AchievementList[menuOptionsSelect + i].Name;
                    position.X += ((int)(70f * fontScale));
                    MenuBase.DrawMenuItemLeft(spriteBatch, text, position, false, scale, 1f, color, color);
                    // The counter starts 10 digit widths to the left of the safe area's right
                    // edge.
                    position.X = (GameSettings.TitleSafeArea.X + GameSettings.TitleSafeArea.Width) - 10f * scale * digitWidth;

                    // A progress counter such as 3 / 10 is shown only for multi-step achievements
                    // that are not yet unlocked.
                    if (Achievements.MaxAmount[menuOptionsSelect + i] > 1 && !Unlocked)
                    {
                        SpriteBatchExtensions.DrawInt32(spriteBatch, MenuBase.selectFont, GameSettings.Achievements.Count[menuOptionsSelect + i], position, scale, color);
                        position.X += 1.5f * scale * digitWidth;
                        spriteBatch.DrawString(MenuBase.selectFont, " /", position, color, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
                        position.X += 2.5f * scale * digitWidth;
                        SpriteBatchExtensions.DrawInt32(spriteBatch, MenuBase.selectFont, Achievements.MaxAmount[menuOptionsSelect + i], position, scale, color);
                    }




                    // Description lines are indented past the trophy, each 32 scaled pixels below
                    // the previous line.
                    for (int j = 0; j < Achievements.AchievementList[menuOptionsSelect + i].Description.Length; j++)
                    {
                        position.Y += (int)(32f * fontScale);
                        position.X = GameSettings.TitleSafeArea.X + (int)(75f * fontScale);
                        text = Achievements.AchievementList[menuOptionsSelect + i].Description[j];
                        MenuBase.DrawMenuItemLeft(spriteBatch, text, position, false, scale, 1f, color, color);
                    }
                    // Leaves a 35-pixel gap after the entry, 3 more than the 32 counted per line
                    // in the height budget.
                    position.Y += (int)(35f * fontScale);

                    // Reaching the final achievement hides the down arrow.
                    if (((menuOptionsSelect + i)) == (Achievements.AchievementList.Length - 1))
                    {
                        moreBelow = false;
                        break;
                    }
                }

                if (moreBelow)
                {
                    if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.Mouse)
                    {
                        position.X = GameSettings.TitleSafeArea.X + ((GameSettings.TitleSafeArea.Width - trophy.Width) / 2);
                        scrollButtons[1].SetPosition(position);
                        scrollButtons[1].Draw(gameTime, spriteBatch, 1f);
                    }
                    else
                    {
                        position.X = GameSettings.TitleSafeArea.X + ((GameSettings.TitleSafeArea.Width - trophy.Width) / 2);
                        Rectangle downArrowRect = new Rectangle((int)position.X, (int)position.Y, (int)(64f * fontScale), (int)(64f * fontScale));
                        sourceRectangle.Y = (this.trophy.Height * 3) / 4;
                        spriteBatch.Draw(this.trophy, downArrowRect, sourceRectangle, color);
                    }
                }
            }
            // Mouse players get a clickable Return button at the bottom of the safe area. Others
            // get a text prompt whose leading character differs for GamePad and other controllers.
            if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.Mouse)
            {
                position.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)button.Width / 2, titleSafeArea.X);
                position.Y = ((titleSafeArea.Y + titleSafeArea.Height) - lineSpacing);
                button.SetPosition(position);
                button.Draw(gameTime, spriteBatch, MenuBase, fontScale, MenuBase.SelectColor, MenuBase.TextColor, true);
            }
            else
            {
                position.Y = ((titleSafeArea.Y + titleSafeArea.Height) - lineSpacing);
                if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.GamePad)
                {
                    text = "' Return";
                }
                else
                {
                    text = "< Return";
                }
                position.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)MenuBase.MeasureString(text).X / 2, titleSafeArea.X);
                MenuBase.DrawMenuItem(spriteBatch, text, position, false, fontScale, 0.75f, color, color);
            }
            // The cursor is drawn last so it sits above the list and the button.
            if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.Mouse)
            {
                MenuBase.DrawMouseCursor(spriteBatch);
            }
            spriteBatch.End();
        }
    }
}
