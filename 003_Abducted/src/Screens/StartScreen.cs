/*
 * Waits on the title screen for a start press and binds player one to whichever device made it.
 * Each frame it checks gamepads and then joysticks on all four player indexes, then Enter or a
 * left mouse click as the keyboard. The first match wins: Start records the index and controller
 * type in playerInfo[0], and AbductedGame.CheckGamer for that index gives the next state. With no
 * press, the screen stays on Start.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Abducted
{
    /// <summary>
    /// The title screen: the pad, joystick or keyboard that presses start becomes player one's
    /// controller, and the player's profile decides where the game goes next.
    /// </summary>
    class StartScreen : BaseScreen
    {
        public void LoadContent(GraphicsDevice graphics, ContentManager content)
        {
        }

        public void Reset()
        {
        }

        public AbductedGame.GameStates Update(GameTime gameTime, MenuBase menuBase)
        {
            // At each index the pad is checked before the joystick, and lower indexes come first,
            // so if several devices press start in the same frame, the earliest in that order
            // wins.
            for (int i = 0; i < 4; i++)
            {
                // CheckButtons answers 0 for start
                if (Input.Controller.CheckButtons((PlayerIndex)i, AbductedGame.PlayerController.GamePad) == 0)
                    return Start(menuBase, (PlayerIndex)i, AbductedGame.PlayerController.GamePad);
                if (Input.Controller.CheckButtons((PlayerIndex)i, AbductedGame.PlayerController.JoyStick) == 0)
                    return Start(menuBase, (PlayerIndex)i, AbductedGame.PlayerController.JoyStick);
            }
            // A left mouse click counts as the keyboard, which is always bound to PlayerIndex.One.
            if (Input.Controller.CheckKeyToggle(Keys.Enter) || Input.Controller.LeftButtonToggle)
                return Start(menuBase, PlayerIndex.One, AbductedGame.PlayerController.KeyBoard);

            return AbductedGame.GameStates.Start;
        }

        AbductedGame.GameStates Start(MenuBase menuBase, PlayerIndex playerIndex, AbductedGame.PlayerController controller)
        {
            menuBase.menuChangeSound.Play();
            // Whatever physical index pressed start, it is stored in slot 0, the slot for player
            // one.
            AbductedGame.playerInfo[0].playerIndex = playerIndex;
            AbductedGame.playerInfo[0].playerController = controller;
            AbductedGame.playerInfo[0].playerEnabled = true;
            return AbductedGame.CheckGamer(playerIndex, 0);
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase menuBase, float transition, float fontScale)
        {
            Color color = MenuBase.SelectColor * transition;
            Rectangle safeArea = GameSettings.TitleSafeArea;
            float lineSpacing = (int)(menuBase.LineSpacing * fontScale);

            spriteBatch.Begin();
            menuBase.DrawTitle(spriteBatch, transition, fontScale);
            // Places the prompt two lines above the bottom of the title-safe area.
            Vector2 position = new Vector2(0, safeArea.Y + safeArea.Height - 2 * lineSpacing);
            menuBase.DrawMenuItem(spriteBatch, "Press # or Enter to Start", position, true, fontScale, MenuBase.SelectedScale, color, color);
            spriteBatch.End();
        }
    }
}
