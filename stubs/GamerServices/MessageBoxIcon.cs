// Stand-in for XNA's Microsoft.Xna.Framework.GamerServices.MessageBoxIcon.
namespace Microsoft.Xna.Framework.GamerServices
{
    public enum MessageBoxIcon
    {
        Warning
    }
}
