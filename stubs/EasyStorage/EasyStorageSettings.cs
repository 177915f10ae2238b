// Stand-in for EasyStorage's EasyStorageSettings: where saves go (SaveRoot) and the languages of its prompts.
using System;
using System.IO;

namespace EasyStorage
{
    public static class EasyStorageSettings
    {
        static string saveRoot;

        /// <summary>Folder holding every player's saves: set here, else $ABDUCTED_SAVE_ROOT, else LocalApplicationData/Abducted.</summary>
        public static string SaveRoot
        {
            get
            {
                return saveRoot ?? Environment.GetEnvironmentVariable("ABDUCTED_SAVE_ROOT")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Abducted");
            }
            set { saveRoot = value; }
        }

        /// <summary>EasyStorage localized its device prompts; no prompt is shown here, so there is nothing to localize.</summary>
        public static void SetSupportedLanguages(params Language[] languages)
        {
        }
    }
}
