using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using static BSPLoader.Level;

namespace Abducted
{
    /// <summary>
    /// A step of a custom platform ("estep"): it runs from the start and, at the end, starts over
    /// from its start, like the steps of an escalator.
    /// </summary>
    class CustomPlatformStep : Platform
    {
        public CustomPlatformStep(GameMgr gameMgr) : base(gameMgr)
        {
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphics, GameLevel level, Entity entity)
        {
            base.LoadContent(content, graphics, level, entity);
            RunStart(false, false);
        }

        protected override void ReachedEnd()
        {
            position = startPosition;
        }
    }
}
