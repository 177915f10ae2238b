// Stand-in for XNA's Microsoft.Xna.Framework.GamerServices.GameDefaults (a profile's game preferences).
namespace Microsoft.Xna.Framework.GamerServices
{
    public class GameDefaults
    {
        /// <summary>
        /// Fixed here, unlike XNA, where the profile sets it.
        /// </summary>
        public bool AutoAim { get; } = true;
        public bool InvertYAxis { get; }
    }
}
