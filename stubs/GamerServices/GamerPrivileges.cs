// Stand-in for XNA's Microsoft.Xna.Framework.GamerServices.GamerPrivileges (what a profile may do on Xbox LIVE).
namespace Microsoft.Xna.Framework.GamerServices
{
    public class GamerPrivileges
    {
        /// <summary>A local profile may open the marketplace (which buys nothing here).</summary>
        public bool AllowPurchaseContent
        {
            // Fixed here, unlike XNA, where the profile's privileges decide it.
            get { return true; }
        }
    }
}
