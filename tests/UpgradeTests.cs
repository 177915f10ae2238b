/*
 * Drives the upgrade shop end to end inside the running game, reaching private state by
 * reflection. The player's aim is set on the single upgrade station, and the resulting action
 * opens the shop. Fake key presses then buy, refuse and close.
 */
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Abducted.Tests
{
    /// <summary>
    /// The upgrade station of the placeholder level demonhouse3 and the shop it opens, in the game GameThread loads.
    /// </summary>
    [Collection("Screens")]
    public class UpgradeTests
    {
        /// <summary>
        /// Reads a private instance field by name; throws if the name no longer exists.
        /// </summary>
        static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>The shop's Update with key just pressed (the keyboard states it reads), then released.</summary>
        static AbductedGame.GameStates Press(Keys key, UpgradeScreen shop, GameMgr mgr, PlayerModel player)
        {
            // Clearing the previous state while setting the current one makes the key count as
            // freshly pressed on this one frame.
            typeof(Input).GetField("oldKeyboardState2", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Input.Controller, new KeyboardState());
            typeof(Input).GetField("keyState2", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Input.Controller, new KeyboardState(key));
            return shop.Update(mgr, System.TimeSpan.FromSeconds(1 / 60f), null, 0, player, 0);
        }

        [Fact]
        public void TheStationUnderTheCursorOpensTheShopWhichSellsThePistolUpgradeOnce()
        {
            GameMgr mgr = GameThread.GameMgr;
            PlayerModel player = mgr.player[0];
            // Game objects are touched only on the game's own thread.
            GameThread.Run(() =>
            {
                BoundingBox box = mgr.Props.OfType<UpgradeStation>().Single().GetBoundingBox(0);
                // Sets the eye 60 units past the station's far X face, at height 65 and level with
                // its middle in Z. It aims at the box centre so the intersect test picks the
                // station.
                Vector3 eye = new Vector3(box.Max.X + 60, 65, (box.Min.Z + box.Max.Z) / 2);
                player.GetLevelIntersect(0, eye, Vector3.Normalize((box.Min + box.Max) / 2 - eye));
                player.RunAction((BaseModel)Field(player, "ActionModel"), 0);
                UpgradeScreen shop = (UpgradeScreen)Field(mgr, "upgradeScreen");

                player.Money = 1000;
                typeof(UpgradeScreen).GetField("weaponSelect", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(shop, 9);   // the pistol upgrade, nine rows down
                Press(Keys.Enter, shop, mgr, player);
                // Starting at 1000 and ending at 500 shows the upgrade costs 500.
                Assert.Equal(500, player.Money);
                Assert.Equal(1, player.CheckWeapon(WeaponBase.WeaponType.Pistol));
                Assert.Equal(1, GameSettings.Achievements.Count[(int)Achievements.AchievementType.upgrade]);

                Press(Keys.Enter, shop, mgr, player);       // closes the purchase popup
                Press(Keys.Enter, shop, mgr, player);       // already bought: refused
                Assert.Equal(500, player.Money);
                Assert.Equal(AbductedGame.GameStates.Run, Press(Keys.Escape, shop, mgr, player));
                // Leaving the shop clears the manager's reference, so a later visit builds a new
                // screen.
                Assert.Null(Field(mgr, "upgradeScreen"));
            });
        }
    }
}
