using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{
    /// <summary>
    /// Drawing numbers on the HUD and menus every frame without making a new string each time.
    /// </summary>
    static class SpriteBatchExtensions
    {
        static readonly StringBuilder digits = new StringBuilder(16);

        public static void DrawInt32(this SpriteBatch spriteBatch, SpriteFont font, int value, Vector2 position, float scale, Color color)
        {
            digits.Clear();
            digits.Append(value);
            spriteBatch.DrawString(font, digits, position, color, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
        }
    }
}
