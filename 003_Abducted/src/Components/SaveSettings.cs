using System;

namespace Abducted
{
    /// <summary>
    /// The options a player sets in the options and controller options menus, as the save screen
    /// writes them to and reads them from the settings file.
    /// </summary>
    [Serializable]
    struct SaveSettings
    {
        public int MusicVolume;
        public int EffectsVolume;
        public int Brightness;
        public int BloomSettings;
        public bool[] InvertX;
        public bool[] InvertY;
        public int[] Sensitivity;
        public int[] AimAssist;
        public bool[] AimSmoothing;
        public bool[] ForceFeedback;

        /// <summary>
        /// Takes a copy of the current settings.
        /// </summary>
        public void GetSettings()
        {
            MusicVolume = GameSettings.MusicVolume;
            EffectsVolume = GameSettings.EffectsVolume;
            Brightness = GameSettings.Brightness;
            BloomSettings = GameSettings.bloomSettings;
            InvertX = (bool[])GameSettings.InvertX.Clone();
            InvertY = (bool[])GameSettings.InvertY.Clone();
            Sensitivity = (int[])GameSettings.Sensitivity.Clone();
            AimAssist = (int[])GameSettings.AimAssist.Clone();
            AimSmoothing = (bool[])GameSettings.AimSmoothing.Clone();
            ForceFeedback = (bool[])GameSettings.ForceFeedback.Clone();
        }

        /// <summary>
        /// Makes the copied settings the current ones.
        /// </summary>
        public void RestoreSettings()
        {
            GameSettings.MusicVolume = MusicVolume;
            GameSettings.EffectsVolume = EffectsVolume;
            GameSettings.Brightness = Brightness;
            GameSettings.bloomSettings = BloomSettings;
            InvertX.CopyTo(GameSettings.InvertX, 0);
            InvertY.CopyTo(GameSettings.InvertY, 0);
            Sensitivity.CopyTo(GameSettings.Sensitivity, 0);
            AimAssist.CopyTo(GameSettings.AimAssist, 0);
            AimSmoothing.CopyTo(GameSettings.AimSmoothing, 0);
            ForceFeedback.CopyTo(GameSettings.ForceFeedback, 0);
        }
    }
}
