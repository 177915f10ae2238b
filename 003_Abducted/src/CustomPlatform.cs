/*
 * Builds a special platform from a level entity, based on the entity's "modeltype" value. An
 * "estep" value gives a CustomPlatformStep with its content already loaded; any other value, or a
 * missing key, gives null.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using BSPLoader;

namespace Abducted
{
    class CustomPlatform
    {
        public enum PlatformTypes
        {
            estep
        }
        public static Platform CreateCustomPlatform(GameMgr gameMgr, ContentManager content, GraphicsDevice graphics, GameLevel level, Level.Entity entity)
        {
            List<string> types;
            // Only the first value stored under the key is compared, against the enum member's
            // name "estep".
            if (entity.keyvalues.TryGetValue("modeltype", out types) && types[0] == PlatformTypes.estep.ToString())
            {
                CustomPlatformStep step = new CustomPlatformStep(gameMgr);
                step.LoadContent(content, graphics, level, entity);
                return step;
            }
            return null;
        }
    }
}
