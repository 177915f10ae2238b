// Stand-in for XNA's Microsoft.Xna.Framework.GamerServices.SignedInGamer (a local profile signed in on a pad).
using System;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class SignedInGamer : Gamer
    {
        public static event EventHandler<SignedInEventArgs> SignedIn;
        public static event EventHandler<SignedOutEventArgs> SignedOut;

        readonly PlayerIndex playerIndex;
        readonly GameDefaults gameDefaults = new GameDefaults();
        readonly GamerPrivileges privileges = new GamerPrivileges();

        internal SignedInGamer(PlayerIndex playerIndex)
        {
            this.playerIndex = playerIndex;
        }

        public PlayerIndex PlayerIndex
        {
            get { return playerIndex; }
        }

        /// <summary>Local profiles are never guests.</summary>
        public bool IsGuest
        {
            // Always false in this stub, whereas XNA reports true for a guest profile.
            get { return false; }
        }

        public GameDefaults GameDefaults
        {
            get { return gameDefaults; }
        }

        public GamerPrivileges Privileges
        {
            get { return privileges; }
        }

        internal static void SignIn(SignedInGamer gamer)
        {
            SignedInGamers[gamer.PlayerIndex] = gamer;
            if (SignedIn != null)
                SignedIn(null, new SignedInEventArgs(gamer));
        }
    }
}
