/*
 * Defines the game's achievements as fixed tables indexed by the AchievementType values, plus two
 * structs for carrying achievement data. Each value from 0 to 29 selects the same position in
 * AchievementUID, AchievementList and MaxAmount, so the three tables must keep the enum's order
 * and length. AchievementStatus holds counts, ids, names and descriptions as parallel arrays. An
 * Achievements instance keeps one unlock flag per entry of AchievementList.
 */
namespace Abducted
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// Index i in each of the four arrays belongs to the same entry, so all four are created with
    /// one shared size.
    /// </summary>
    [Serializable]
    public struct AchievementStatus
    {
        public int[] Count;
        public int[] Id;
        public string[] Description;
        public string[] Name;

        /// <summary>
        /// Allocates all four arrays at the given size, with ints starting at 0 and strings at
        /// null. A default value of this struct has null arrays instead, so this constructor must
        /// run before any element is written.
        /// </summary>
        public AchievementStatus(int size)
        {
            this.Count = new int[size];
            this.Id = new int[size];
            this.Description = new string[size];
            this.Name = new string[size];
        }
    }

    public struct Achievement
    {
        public string Name;
        /// <summary>
        /// Each string is one line of text; for example Invincible passes two strings, splitting
        /// its sentence across two lines.
        /// </summary>
        public string[] Description;

        /// <summary>
        /// Because of params, callers list the description lines directly, as AchievementList does
        /// with one or two strings each.
        /// </summary>
        public Achievement(string name, params string[] description)
        {
            this.Name = name;
            this.Description = description;
        }
    }

    internal class Achievements
    {
        /// <summary>
        /// The values double as indices into the static tables below. AchievementCount is not an
        /// achievement but the number of real entries, 30.
        /// </summary>
        public enum AchievementType
        {
            skeleton = 0,
            shopping = 1,
            upgrade = 2,
            headShot = 3,
            killingMachine = 4,
            invincible = 5,
            hooligan = 6,
            pistolMaster = 7,
            rifleMaster = 8,
            shotgunMaster = 9,
            crossbowMaster = 10,
            speedKill = 11,
            immortal = 12,
            survivor1 = 13,
            survivor2 = 14,
            survivor3 = 15,
            survivor4 = 16,
            survivor5 = 17,
            survivor6 = 18,
            survivor7 = 19,
            survivor8 = 20,
            stingy = 21,
            spoiler = 22,
            houseCleaning = 23,
            tombRaider = 24,
            complete1 = 25,
            complete2 = 26,
            complete3 = 27,
            complete4 = 28,
            superShot = 29,
            AchievementCount = 30
        }


        /// <summary>
        /// Looked up by enum index, not by numeric order; for example hooligan is index 6, so
        /// AchievementUID[6] gives 2217.
        /// </summary>
        public static readonly int[] AchievementUID = new int[]
        {
            2213, 2214, 2215, 2216, 2241, 2242, 2217, 2218, 2219, 2220,
            2221, 2222, 2230, 2231, 2232, 2233, 2234, 2235, 2236, 2237,
            2238, 2239, 2240, 2223, 2224, 2225, 2226, 2227, 2228, 2229
        };

        /// <summary>
        /// Holds the display name and description lines for each achievement, in enum order; index
        /// 6 gives Hooligan with "Destroy 50 containers."
        /// </summary>
        public static readonly Achievement[] AchievementList = new Achievement[]
        {
            new Achievement("Axe man", "Kill the first skeleton in campaign."),
            new Achievement("Just Shopping", "Purchase something in the store."),
            new Achievement("Fixer-Upper", "Upgrade a weapon in the store."),
            new Achievement("Head-Shot", "Get a Head shot with pistol or crossbow."),
            new Achievement("Killing Machine", "Kill 500 enemies in arena mode"),
            new Achievement("Invincible", "Kill 25 creatures without getting", "damaged in Arena."),
            new Achievement("Hooligan", "Destroy 50 containers."),
            new Achievement("Pistol Master", "Kill 50 Enemies using pistol in a single game."),
            new Achievement("Rifle Master", "Kill 50 Enemies using rifle in a single game."),
            new Achievement("Shotgun Master", "Kill 50 Enemies using shotgun in a single game."),
            new Achievement("Crossbow Master", "Kill 50 Enemies using crossbow in a single game."),
            new Achievement("Speed Kill", "Kill 10 enemies in 10 seconds."),
            new Achievement("Immortal", "Complete campaign with no deaths on", "normal or higher."),
            new Achievement("Surviver L10 Easy", "Survive 10 levels in Arena on Easy."),
            new Achievement("Surviver L10 Normal", "Survive 10 levels in Arena on Normal."),
            new Achievement("Surviver L10 Hard", "Survive 10 Levels in Arena on Hard."),
            new Achievement("Surviver L10 Insane", "Survive 10 Levels in Arena on Insane."),
            new Achievement("Surviver L20 Easy", "Survive 20 levels in Arena on Easy."),
            new Achievement("Surviver L20 Normal", "Survive 20 levels in Arena on Normal."),
            new Achievement("Surviver L20 Hard", "Survive 20 Levels in Arena on Hard."),
            new Achievement("Surviver L20 Insane", "Survive 20 Levels in Arena on Insane."),
            new Achievement("Stingy", "Complete campaign without buying anything."),
            new Achievement("Spoiled", "Complete campaign without a single pickup."),
            new Achievement("House Cleaning", "Complete first level of campaign."),
            new Achievement("Tomb Raider", "Complete second level of campaign."),
            new Achievement("Easy Complete", "Complete entire campaign on Easy."),
            new Achievement("Normal Complete", "Complete entire campaign on Normal."),
            new Achievement("Hard Complete", "Complete entire campaign on Hard."),
            new Achievement("Insane Complete", "Complete entire campaign on Insane."),
            new Achievement("SuperShot", "Complete entire campaign only using pistol", "on normal or higher.")
        };

        /// <summary>
        /// Holds the target amount for each achievement, in enum order. Only killingMachine (index
        /// 4, 500) and hooligan (index 6, 50) differ from 1.
        /// </summary>
        public static readonly int[] MaxAmount = new int[]
        {
            1, 1, 1, 1, 500, 1, 50, 1, 1, 1,
            1, 1, 1, 1, 1, 1, 1, 1, 1, 1,
            1, 1, 1, 1, 1, 1, 1, 1, 1, 1
        };

        /// <summary>
        /// One flag per AchievementList entry, indexed by AchievementType; all flags start false.
        /// </summary>
        private bool[] Unlocked;

        /// <summary>
        /// The flag array is sized from AchievementList.Length, currently 30, so it follows the
        /// list's length. AchievementUID and MaxAmount must be kept to the same length by hand.
        /// </summary>
        public Achievements()
        {
            Unlocked = new bool[AchievementList.Length];

        }

        public void SaveAchievements()
        {

        }
    }
}
