/*
 * Decides when the intro should end. Update returns true when the player skips with Escape or
 * player one's gamepad Back, which also plays the menu change sound. It also returns true once the
 * game manager's current sequence exists and has become disabled.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

using static Abducted.Input;
using static Abducted.AbductedGame;

namespace Abducted
{
    class IntroScreen : BaseScreen
    {
        const float scale = 0.8F;
        float timer;

        public void LoadContent(GraphicsDevice graphics, ContentManager content)
        {
        }

        public void Reset()
        {
            timer = 0;
        }

        public bool Update(GameTime gameTime, MenuBase menuBase, GameMgr gameMgr)
        {
            // timer only grows here and is zeroed by Reset; nothing in this class reads it.
            timer += (float)gameTime.ElapsedGameTime.TotalSeconds;
            if (Controller.CheckKeyToggle(Keys.Escape) || Controller.CheckButtonToggle(Buttons.Back, 0, AbductedGame.playerInfo[0].playerController))
            {
                menuBase.menuChangeSound.Play();
                return true;
            }
            if (gameMgr.currentSequence != null && !gameMgr.currentSequence.Enabled)
            {
                return true;
            }
            return false;
        }
    }
}
