/*
 * Holds one button's hover and press state and draws it either as a region of a sprite sheet or as
 * menu text through MenuBase's draw methods. The state comes each frame from the mouse position or
 * a selected flag. Each Update overload recomputes the state and returns true while the button is
 * held down. The menu overload also measures the text and eases a size factor between 0.75 and
 * 1.0. The Draw methods only read what the last Update left behind, so Update must run first each
 * frame, and Width reads zero until the menu Update has measured the text.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using System;
using System.Linq;
using Keys = Microsoft.Xna.Framework.Input.Keys;
namespace Abducted
{
    class Button
    {
        /// <summary>
        /// Source rectangles in buttonTexture for the Up, Highlight and Down states; the Up
        /// rectangle's size also sets the hit area in the texture-based Update.
        /// </summary>
        Rectangle upRect;
        Rectangle hlRect;
        Rectangle downRect;
        Texture2D buttonTexture;
        Vector2 position;
        bool enabled;
        ButtonState buttonState;
        string text;
        /// <summary>
        /// Shown instead of text when the last menu Update passed enabled as false; it equals text
        /// when the one-argument constructor is used.
        /// </summary>
        string disabled_text;
        Vector2 textSize;
        /// <summary>
        /// Size factor handed to the menu draw calls; it starts at 0, so a button hovered on its
        /// first frame grows from 0 rather than from 0.75.
        /// </summary>
        float buttonSize;
        /// <summary>
        /// Draw methods chosen anew on every menu Draw from the enabled flag; menuChoice1 is used
        /// when center is true, menuChoice2 otherwise.
        /// </summary>
        MenuBase.MenuItemDelegate menuChoice1;
        MenuBase.MenuItemDelegate menuChoice2;

        enum ButtonState
        {
            Up,
            Highlight,
            Down
        }

        public Button(String str, String disabledStr)
        {
            text = str;
            disabled_text = disabledStr;
        }

        public Button(String str)
        {
            text = disabled_text = str;
        }

        public Button(Rectangle up, Rectangle hl, Rectangle down, Vector2 position)
        {
            upRect = up;
            downRect = down;
            hlRect = hl;
        }

        public void SetPosition(Vector2 position)
        {
            this.position = position;
        }
        public float Width
        {
            get
            {
                return textSize.X;
            }
        }

        public void LoadContent(GraphicsDevice graphics, string textureName, ContentManager content)
        {
            buttonTexture = content.Load<Texture2D>(textureName);
        }

        /// <summary>
        /// Hit-tests a rectangle at position sized like upRect: pressing inside gives Down,
        /// hovering gives Highlight, and anything outside gives Up.
        /// </summary>
        public bool Update(GameTime gameTime, Point MousePosition, bool isPressed)
        {
            Rectangle rect = new Rectangle((int)position.X, (int)position.Y, upRect.Width, upRect.Height);
            if (rect.Contains(MousePosition))
            {
                if (isPressed)
                {
                    buttonState = ButtonState.Down;
                }
                else
                {
                    buttonState = ButtonState.Highlight;
                }
            }
            else
            {
                buttonState = ButtonState.Up;
            }
            if (buttonState == ButtonState.Down)
            {
                return true;
            }
            return false;
        }

        public bool Intersects(Point MousePosition, float fontScale)
        {
            Rectangle rect = new Rectangle((int)position.X, (int)position.Y,
                                           (int)(this.textSize.X * fontScale), (int)(this.textSize.Y * fontScale));
            return rect.Contains(MousePosition);
        }

        /// <summary>
        /// Same as the full overload with playSound false, so this path never plays the change
        /// sound.
        /// </summary>
        public bool Update(GameTime gameTime, MenuBase menuBase, Point MousePosition, bool isPressed, float fontScale, bool enabled, bool selected)
        {
            return Update(gameTime, menuBase, MousePosition, isPressed, fontScale, enabled, selected, false);
        }

        public bool Update(GameTime gameTime, MenuBase menuBase, Point MousePosition, bool isPressed, float fontScale, bool enabled, bool selected, bool playSound)
        {
            // The text is measured on every call, which keeps Width and Intersects in step with
            // the current text; the hit rectangle scales it by fontScale.
            this.textSize = menuBase.MeasureString(this.text);
            Rectangle rect = new Rectangle((int)position.X, (int)position.Y,
                                           (int)(this.textSize.X * fontScale), (int)(this.textSize.Y * fontScale));
            this.enabled = enabled;
            // Keyboard or pad selection counts the same as the mouse being over the text, while a
            // disabled button stays Up either way.
            if ((rect.Contains(MousePosition) || selected) == true)
            {
                if (enabled)
                {
                    // Requiring the previous state to be Up plays the sound only on the frame the
                    // button becomes hovered, not on every frame it stays hovered.
                    if ((playSound == true) && (buttonState == ButtonState.Up))
                    {
                        menuBase.menuChangeSound.Play();
                    }
                    if (isPressed)
                    {
                        buttonState = ButtonState.Down;
                    }
                    else
                    {
                        buttonState = ButtonState.Highlight;
                    }
                }
                else
                {
                    buttonState = ButtonState.Up;
                }
            }
            else
            {
                buttonState = ButtonState.Up;
            }
            if (buttonState == ButtonState.Up)
            {
                // Shrinks at 3 units per second while Up and grows otherwise, clamped to
                // 0.75..1.0; at 60 frames per second each step is 0.05, so a full change takes
                // five frames.
                buttonSize -= (float)gameTime.ElapsedGameTime.TotalSeconds * 3;
                if (buttonSize < 0.75f)
                {
                    buttonSize = 0.75f;
                }
            }
            else
            {
                buttonSize += (float)gameTime.ElapsedGameTime.TotalSeconds * 3;
                if (buttonSize > 1.0f)
                {
                    buttonSize = 1.0f;
                }
            }
            if (buttonState == ButtonState.Down)
            {
                return true;
            }
            return false;
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, float scale)
        {
            Rectangle displayRect;
            displayRect = new Rectangle();
            Color rectAlpha = Color.White;
            // Up is drawn tinted gray, while Highlight and Down use white so the texture's own
            // colours show.
            switch (buttonState)
            {
                case ButtonState.Up:
                    displayRect = upRect;
                    rectAlpha = Color.Gray;
                    break;
                case ButtonState.Down:
                    displayRect = downRect;
                    rectAlpha = Color.White;
                    break;
                case ButtonState.Highlight:
                    displayRect = hlRect;
                    rectAlpha = Color.White;
                    break;
            }
            spriteBatch.Draw(this.buttonTexture, this.position, displayRect, rectAlpha, 0, Vector2.Zero,
                scale, SpriteEffects.None, 0);
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase menuBase, float fontScale, Color selAlpha, Color basAlpha, bool center)
        {
            // Selected here means hovered or pressed, taken from the state the last Update set.
            bool selected = false;
            if (buttonState == ButtonState.Up)
            {
                selected = false;
            }
            else
            {
                selected = true;
            }
            string str;
            // The enabled flag is the one stored by the last menu Update, not a parameter of this
            // call.
            if (enabled)
            {
                str = text;
            }
            else
            {
                str = disabled_text;
            }
            if (enabled)
            {
                menuChoice1 = menuBase.DrawMenuItem;
            }
            else
            {
                menuChoice1 = menuBase.DrawDisabledMenuItem;
            }
            if (enabled)
            {
                menuChoice2 = menuBase.DrawMenuItemLeft;
            }
            else
            {
                menuChoice2 = menuBase.DrawDisabledMenuItemLeft;
            }
            if (center)
            {
                menuChoice1(spriteBatch, str, position, selected, fontScale, buttonSize, selAlpha, basAlpha);
            }
            else
            {
                menuChoice2(spriteBatch, str, position, selected, fontScale, buttonSize, selAlpha, basAlpha);
            }
        }


    }
}
