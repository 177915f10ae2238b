// Stand-in for XNA's Microsoft.Xna.Framework.GamerServices.Gamer (an Xbox LIVE profile).
namespace Microsoft.Xna.Framework.GamerServices
{
    public abstract class Gamer
    {
        static readonly SignedInGamerCollection signedInGamers = new SignedInGamerCollection();

        /// <summary>The profiles signed in, by pad; null where none is.</summary>
        public static SignedInGamerCollection SignedInGamers
        {
            get { return signedInGamers; }
        }
    }
}
