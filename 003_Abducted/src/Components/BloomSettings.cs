using System;

namespace Abducted
{
    /// <summary>
    /// How strong the bloom is; the options menu picks one of PresetSettings (GameSettings.bloomSettings),
    /// where the first one turns bloom off.
    /// </summary>
    class BloomSettings
    {
        public readonly string Name;

        /// <summary>Brightness (0 - 1) above which a pixel blooms.</summary>
        public readonly float BloomThreshold;

        /// <summary>Spread of the gaussian blur of the bright parts.</summary>
        public readonly float BlurAmount;

        public readonly float BloomIntensity;
        public readonly float BaseIntensity;
        public readonly float BloomSaturation;
        public readonly float BaseSaturation;

        public BloomSettings(string name, float bloomThreshold, float blurAmount,
            float bloomIntensity, float baseIntensity, float bloomSaturation, float baseSaturation)
        {
            Name = name;
            BloomThreshold = bloomThreshold;
            BlurAmount = blurAmount;
            BloomIntensity = bloomIntensity;
            BaseIntensity = baseIntensity;
            BloomSaturation = bloomSaturation;
            BaseSaturation = baseSaturation;
        }

        public static BloomSettings[] PresetSettings = {
            new BloomSettings("Off", 1.0f, 1, 0, 1, 1, 1),
            new BloomSettings("Low", 0.4f, 2, 0.6f, 1, 1, 1),
            new BloomSettings("Medium", 0.3f, 3, 1.0f, 1, 1, 1),
            new BloomSettings("High", 0.2f, 4, 1.5f, 1, 1.2f, 1),
        };
    }
}
