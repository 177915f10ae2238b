// Stand-in for XNA's Microsoft.Xna.Framework.GamerServices.SignedInGamerCollection (the profiles signed in per pad).
namespace Microsoft.Xna.Framework.GamerServices
{
    public class SignedInGamerCollection
    {
        readonly SignedInGamer[] gamers = new SignedInGamer[4];

        public SignedInGamer this[PlayerIndex index]
        {
            get { return gamers[(int)index]; }
            internal set { gamers[(int)index] = value; }
        }
    }
}
