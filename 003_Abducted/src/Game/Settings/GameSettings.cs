using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace Abducted
{
    /// <summary>
    /// The settings and state every part of the game reads: menu choices, options, screen areas and save flags.
    /// Arrays indexed by player hold one entry for each of the four pads.
    /// </summary>
    static class GameSettings
    {
        /// <summary>Order of the difficulty menu; saved as an int in check points.</summary>
        public enum Difficulty
        {
            Easy,
            Normal,
            Hard,
            Insane
        }

        /// <summary>Achievements.Count entries that tell which campaign levels were completed (and so unlocked in level select).</summary>
        public enum PlayerStats
        {
            HAUNTEDHOUSE = (int)global::Abducted.Achievements.AchievementType.houseCleaning,
            CAVE = (int)global::Abducted.Achievements.AchievementType.tombRaider
        }

        /// <summary>A screen resolution the options offer.</summary>
        public class Resolutions
        {
            public int Width;
            public int Height;
            public bool WideScreen;

            public Resolutions(int width, int height, bool wideScreen)
            {
                Width = width;
                Height = height;
                WideScreen = wideScreen;
            }
        }

        /// <summary>True while the game is not bought: Xbox LIVE's trial state, read each time.</summary>
        public static bool TrialMode
        {
            get { return Guide.IsTrialMode; }
        }

        public static bool DemoMode;
        public static bool VideoMode;
        public static bool GodMode;
        public static bool SkipIntro;
        public static bool UseInfoTarget;
        public static bool HasLeaderboard;

        public static Difficulty DifficultySelect = Difficulty.Normal;
        public static bool ArenaMode;
        public static int MapSelect;
        public static int PlayerCount;
        public static int ScreenSelect;
        public static int lives = 5;
        public static int Level;
        /// <summary>Damage multipliers in arena mode: enemies hit (ArenaDamage) and players hit (ArenaPlayerDamage).</summary>
        public static float ArenaDamage = 1.0f;
        public static float ArenaPlayerDamage = 1.0f;

        public static AchievementStatus Achievements = new AchievementStatus((int)global::Abducted.Achievements.AchievementType.AchievementCount);

        public static bool StorageOpen;
        public static bool LoadedFlag;
        public static bool SaveFileExists;
        public static bool ConfigFileExists;
        public static bool SDFlag;

        /// <summary>Volumes and brightness in percent.</summary>
        public static int MusicVolume = 100;
        public static int EffectsVolume = 100;
        public static int oldMusicVolume;
        public static int oldEffectsVolume;
        public static int Brightness = 50;
        /// <summary>Index into BloomSettings.PresetSettings; 0 turns bloom off.</summary>
        public static int bloomSettings;

        public static Resolutions[] ScreenResolutions;
        public static Resolutions[] FullScreenResolutions;
        public static int Resolution;
        public static int FullScreenSelect;
        public static int Overscan;
        public static Rectangle ScreenRect;
        public static Rectangle TitleSafeArea;
        public static Rectangle ViewRect;
        public static float ScreenScale = 1.0f;
        /// <summary>One frame at the game's 60 frames a second.</summary>
        public static readonly TimeSpan FrameTime = TimeSpan.FromMilliseconds(1000.0 / 60.0);

        public static ControllerSettings[] controllerSettings = new ControllerSettings[4];
        public static bool[] InvertX = new bool[4];
        public static bool[] InvertY = new bool[4];
        /// <summary>0 to 6 and 0 to 10 on the controller options screen; they start in the middle.</summary>
        public static int[] Sensitivity = { 3, 3, 3, 3 };
        public static int[] AimAssist = { 5, 5, 5, 5 };
        public static bool[] AimSmoothing = { true, true, true, true };
        public static bool[] ForceFeedback = { true, true, true, true };
        public static bool[] thirdPerson = new bool[4];
    }
}
