/*
 * Shows a notice that the storage device was removed and waits for player one. Enter or A
 * continues to the menu state from menuBase.GetMenu(). Space or X goes to OpenSave if that player
 * is signed in, and to Signin otherwise. Until one of these is pressed, Update returns the state
 * it was given, so the screen stays up.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Abducted
{
    /// <summary>
    /// Shown when the storage device was removed (the save screen pushes the state it interrupted):
    /// the player goes on without saves or chooses a storage device again.
    /// </summary>
    class RemoveSave : BaseScreen
    {
        string[] removedMsg = {
            "The storage device was removed.",
            "Saving is disabled until a",
            "storage device is selected." };

        public void LoadContent(GraphicsDevice graphics, ContentManager content)
        {
        }

        public void Reset()
        {
        }

        public AbductedGame.GameStates Update(GameTime gameTime, MenuBase menuBase, AbductedGame.GameStates gameState)
        {
            // Only player one's controller is read, from slot 0 of playerInfo.
            AbductedGame.PlayerController controller = AbductedGame.playerInfo[0].playerController;

            if (Input.Controller.CheckKeyToggle(Keys.Enter) || Input.Controller.CheckButtonToggle(2, 0, controller)) // A
            {
                menuBase.menuChangeSound.Play();
                return menuBase.GetMenu();
            }
            // Continue is checked first, so if both inputs arrive in the same frame, Continue
            // wins.
            if (Input.Controller.CheckKeyToggle(Keys.Space) || Input.Controller.CheckButtonToggle(4, 0, controller)) // X
            {
                menuBase.menuChangeSound.Play();
                if (AbductedGame.playerInfo[0].signedIn)
                    return AbductedGame.GameStates.OpenSave;
                return AbductedGame.GameStates.Signin;
            }
            return gameState;
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase menuBase, float transition, float fontScale)
        {
            Color color = MenuBase.SelectColor * transition;
            Rectangle safeArea = GameSettings.TitleSafeArea;
            float lineSpacing = (int)(menuBase.LineSpacing * fontScale);

            spriteBatch.Begin();
            // Centers the three lines, a blank row and the prompt in the title-safe area. For
            // example, with safe Y 36, height 720 and spacing 40, the top is 36 + 360 - 5 * 40 / 2
            // = 296.
            Vector2 position = new Vector2(0, safeArea.Y + safeArea.Height / 2 - (removedMsg.Length + 2) * lineSpacing / 2);
            foreach (string message in removedMsg)
            {
                menuBase.DrawMenuItem(spriteBatch, message, position, false, fontScale, MenuBase.UnselectedScale, color, color);
                position.Y += lineSpacing;
            }
            // Leaves a blank row between the message and the prompt.
            position.Y += lineSpacing;
            menuBase.DrawMenuItem(spriteBatch, "% Continue $ Reselect Storage", position, false, fontScale, MenuBase.UnselectedScale, color, color);
            spriteBatch.End();
        }
    }
}
