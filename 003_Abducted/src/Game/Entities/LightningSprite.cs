/*
 * Draws the base sprite only on strike frames. The elapsed field counts down by each Draw's frame
 * time, which hides the sprite until it runs out. Then one frame is drawn and a new delay is
 * chosen.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Abducted
{
    /// <summary>
    /// Sky lightning: a tall bolt sprite that strikes at random intervals.
    /// </summary>
    class LightningSprite : BaseSprite
    {
        GameMgr gameMgr;

        public LightningSprite(string name, Vector3 origin, GameMgr game)
            : base(name, origin, game)
        {
        }

        public void LoadContent(ContentManager content, GameMgr gameMgr)
        {
            this.gameMgr = gameMgr;
            length = 400.0f;
            // Must run before Draw, because NextStrike reads gameMgr.
            elapsed = NextStrike();
        }

        float NextStrike()
        {
            // If newRandomDouble is 0.5, the next strike comes 5 seconds later.
            return 2.0f + gameMgr.newRandomDouble * 6.0f;
        }

        public override void Draw(GameMgr gameMgr, Camera camera, TimeSpan gameTime)
        {
            if (elapsed > 0)
            {
                elapsed -= (float)gameTime.TotalSeconds;
                return;
            }
            base.Draw(gameMgr, camera, gameTime);
            elapsed = NextStrike();
        }
    }
}
