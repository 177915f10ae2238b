/*
 * Opens a storage device through EasyStorage, then saves and loads the checkpoint, the settings,
 * the achievements and each player's controller config as named files in one container. Update
 * drives a small state machine: Closed starts the device prompt, and the device events move the
 * state to Done or Disconnected. On Done, Update merges the stored achievements, restores the
 * settings and picks the next game state. GameSettings.StorageOpen and the static
 * SavingDisconnected flag carry the device status to the save methods, which return early while
 * storage is not usable. Each Save or Load hands EasyStorage a callback that writes or fills one
 * field of this class, so that field is set before Save and read after Load.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using EasyStorage;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Abducted
{
    class SaveScreen : BaseScreen
    {
        /// <summary>
        /// The steps of opening storage: Closed means nothing has been asked yet, Testing means the
        /// prompt is up and an event is awaited, Disconnected means the selector was cancelled, and
        /// Done means the device has been tested.
        /// </summary>
        private enum DeviceState
        {
            Closed,
            Testing,
            Disconnected,
            Done
        };

        // The container name is used as the prefix for all files saved by EasyStorage.
        private const string containerName = "Demon House";

        // The filename to be used for the save game.
        private const string savefileName = "demonhousesave.xml";

        // The name of the controller config file.
        private const string configfileName = "demonhouseconfig.xml";

        // The name of the settings file.
        private const string settingsfileName = "demonhousesettings.xml";

        private const float scale = 0.8f;

        private float fade;

        /// <summary>
        /// Kept so the disconnect handler can push the RemoveSave state.
        /// </summary>
        AbductedGame game;

        /// <summary>
        /// Assigned in OpenStorage, and every file method calls through it, so those methods rely
        /// on OpenStorage having run first.
        /// </summary>
        ISaveDevice saveDevice;
        /// <summary>
        /// Static so other classes can read it. It is set while a device is pending or lost, and
        /// cleared only after the file checks in TestDevice succeed.
        /// </summary>
        public static bool SavingDisconnected = false;

        DeviceState deviceState = DeviceState.Closed;

        /// <summary>
        /// This field and the next two hold the object that a Save callback writes or a Load
        /// callback fills, because the callbacks receive only a Stream.
        /// </summary>
        CheckPointData checkPointData;
        AchievementStatus achievementStatus;
        SaveSettings saveSettings;

        /// <summary>
        /// Selects which entry of GameSettings.controllerSettings the config callbacks read or
        /// write; it is set just before each config Save or Load.
        /// </summary>
        int configPlayerIndex;

        /// <summary>
        /// Cleared in Update when the device is Done, and checked in Draw to show the loading line.
        /// </summary>
        bool IndieCityBusy = false;
        bool LoadedAchievments = false;

        public void LoadContent(GraphicsDevice graphics, ContentManager content)
        {
            EasyStorage.EasyStorageSettings.SetSupportedLanguages(Language.English);
        }

        /// <summary>
        /// Going back to Closed makes the next Update open storage again.
        /// </summary>
        public void Reset()
        {
            deviceState = DeviceState.Closed;
        }

        public SaveScreen(AbductedGame game)
        {
            this.game = game;
        }

        /// <summary>
        /// Runs on the DeviceSelected event. An exception from the existence checks marks storage
        /// closed and disconnected, but the state still becomes Done, so Update reaches its Done
        /// branch either way.
        /// </summary>
        private void TestDevice()
        {
            try
            {
                GameSettings.SaveFileExists = saveDevice.FileExists(containerName, savefileName);
                GameSettings.ConfigFileExists = saveDevice.FileExists(containerName, configfileName);
                SavingDisconnected = false;
                GameSettings.StorageOpen = true;
            }
            catch
            {
                GameSettings.SaveFileExists = false;
                GameSettings.StorageOpen = false;
                SavingDisconnected = true;
            }
            deviceState = DeviceState.Done;
        }

        /// <summary>
        /// Runs when the selected device goes away. It tells EasyStorage to take no action of its
        /// own and pushes RemoveSave instead, and it returns the state to Closed so a later Update
        /// can prompt again.
        /// </summary>
        private void DisconnectDevice(object s, SaveDeviceEventArgs e)
        {
            SavingDisconnected = true;
            GameSettings.StorageOpen = false;
            deviceState = DeviceState.Closed;
            e.Response = SaveDeviceEventResponse.Nothing;
            game.PushGameState(AbductedGame.GameStates.RemoveSave, 0, false);
        }

        /// <summary>
        /// Unlike a disconnect, a cancelled selector moves the state to Disconnected, which Update
        /// turns into SkipSave.
        /// </summary>
        private void DeviceSelectorCanceled(object s, SaveDeviceEventArgs e)
        {
            SavingDisconnected = true;
            GameSettings.StorageOpen = false;
            deviceState = DeviceState.Disconnected;
            e.Response = SaveDeviceEventResponse.Nothing;
        }

        /// <summary>
        /// Marks storage unusable until TestDevice succeeds, adds the device as a game component
        /// and hooks its three events before prompting, so the outcome of the prompt reaches these
        /// handlers.
        /// </summary>
        public void OpenStorage(GameComponentCollection Components)
        {
            SavingDisconnected = true;
            GameSettings.StorageOpen = false;
            // The device belongs to the first player slot's index.
            PlayerSaveDevice device = new PlayerSaveDevice(AbductedGame.playerInfo[0].playerIndex);
            Components.Add(device);

            device.DeviceSelected += (s, e) => TestDevice();
            device.DeviceSelectorCanceled += (s, e) => DeviceSelectorCanceled(s, e);
            device.DeviceDisconnected += (s, e) => DisconnectDevice(s, e);

            device.PromptForDevice();
            saveDevice = device;
        }

        // XNA's Vector3 was [Serializable], MonoGame's is not: the checkpoints' positions go through this surrogate.
        private class Vector3Surrogate : ISerializationSurrogate
        {
            /// <summary>
            /// Stores the components under the names X, Y and Z; SetObjectData reads the same names
            /// back, so the two must stay in step.
            /// </summary>
            public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
            {
                Vector3 v = (Vector3)obj;
                info.AddValue("X", v.X);
                info.AddValue("Y", v.Y);
                info.AddValue("Z", v.Z);
            }

            /// <summary>
            /// The returned value becomes the deserialized object, so the new Vector3 built from X,
            /// Y and Z takes the place of obj.
            /// </summary>
            public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
            {
                return new Vector3(info.GetSingle("X"), info.GetSingle("Y"), info.GetSingle("Z"));
            }
        }

        /// <summary>
        /// Builds a BinaryFormatter that sends Vector3 through the surrogate in every streaming
        /// context; both checkpoint callbacks use it, so writing and reading match.
        /// </summary>
        private static BinaryFormatter CheckPointFormatter()
        {
            SurrogateSelector selector = new SurrogateSelector();
            selector.AddSurrogate(typeof(Vector3), new StreamingContext(StreamingContextStates.All), new Vector3Surrogate());
            return new BinaryFormatter { SurrogateSelector = selector };
        }

        /// <summary>
        /// Save callback for the checkpoint: writes the checkPointData field, then flushes and
        /// closes the stream.
        /// </summary>
        private void SerializeTest(Stream stream)
        {
            BinaryFormatter bf = CheckPointFormatter();
            bf.Serialize(stream, checkPointData);
            stream.Flush();
            stream.Close();
        }

        /// <summary>
        /// Load callback that replaces the checkPointData field with the file's contents;
        /// TestCheckPoint and LoadCheckPoint both read their result from that field.
        /// </summary>
        private void DeserializeTest(Stream stream)
        {
            BinaryFormatter bf = CheckPointFormatter();
            checkPointData = (CheckPointData)bf.Deserialize(stream);
        }

        private void SerializeAchievements(Stream stream)
        {
            BinaryFormatter bf = new BinaryFormatter();
            bf.Serialize(stream, achievementStatus);
        }

        /// <summary>
        /// If the loaded Count array is missing or has fewer than 30 entries, what was read is
        /// discarded and a fresh AchievementStatus(30) is used instead.
        /// </summary>
        private void DeserializeAchievements(Stream stream)
        {
            BinaryFormatter bf = new BinaryFormatter();
            achievementStatus = (AchievementStatus)bf.Deserialize(stream);
            if (achievementStatus.Count == null || achievementStatus.Count.Length < 30)
            {
                achievementStatus = new AchievementStatus(30);
            }
        }

        private void SerializeSettings(Stream stream)
        {
            BinaryFormatter bf = new BinaryFormatter();
            bf.Serialize(stream, saveSettings);
        }

        private void DeserializeSettings(Stream stream)
        {
            BinaryFormatter bf = new BinaryFormatter();
            saveSettings = (SaveSettings)bf.Deserialize(stream);
        }

        /// <summary>
        /// Writes only the entry at configPlayerIndex, and as XML, while the other files go through
        /// BinaryFormatter.
        /// </summary>
        private void SerializeConfig(Stream stream)
        {
            XmlSerializer xs = new XmlSerializer(typeof(ControllerSettings));
            xs.Serialize(stream, GameSettings.controllerSettings[configPlayerIndex]);
        }

        private void DeserializeConfig(Stream stream)
        {
            XmlSerializer xs = new XmlSerializer(typeof(ControllerSettings));
            GameSettings.controllerSettings[configPlayerIndex] = (ControllerSettings) xs.Deserialize(stream);
        }

        /// <summary>
        /// Does nothing while storage is closed or disconnected. A failed save clears
        /// SaveFileExists, so the game then treats the checkpoint as absent.
        /// </summary>
        public void SaveCheckPoint(CheckPointData checkPointData)
        {
            if (!GameSettings.StorageOpen || SavingDisconnected)
            {
                return;
            }
            try
            {
                this.checkPointData = checkPointData;
                saveDevice.Save(containerName, savefileName, SerializeTest);
                GameSettings.SaveFileExists = true;
            }
            catch
            {
                GameSettings.SaveFileExists = false;
                return;
            }
        }

        /// <summary>
        /// Returns false without trying while storage is closed or disconnected. Otherwise it
        /// gathers the current settings with GetSettings, writes them, and returns true only if no
        /// exception was thrown.
        /// </summary>
        public bool SaveSettings()
        {
            bool returnValue = false;
            if (!GameSettings.StorageOpen || SavingDisconnected)
            {
                if(!GameSettings.StorageOpen || SavingDisconnected)
                {
                    return false;
                }
            }
            try
            {
                saveSettings.GetSettings();
                saveDevice.Save(containerName, settingsfileName, SerializeSettings);
                returnValue = true;
            }
            catch
            {
            }
            return returnValue;
        }

        /// <summary>
        /// Unlike the other files, the file name comes in as a parameter. The object is stored in
        /// the field before Save because the callback reads it from there.
        /// </summary>
        public bool SaveAchievements(string savefileName, AchievementStatus achievementStatus)
        {
            if (!GameSettings.StorageOpen || SavingDisconnected)
            {
                return false;
            }
            try
            {
                this.achievementStatus = achievementStatus;
                saveDevice.Save(containerName, savefileName, SerializeAchievements);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stores the player index for the callback, then writes; ConfigFileExists is set on
        /// success and cleared on failure.
        /// </summary>
        public bool SaveConfig(int playerIndex)
        {
            if (!GameSettings.StorageOpen || SavingDisconnected)
            {
                return false;
            }
            try
            {
                configPlayerIndex = playerIndex;
                saveDevice.Save(containerName, configfileName, SerializeConfig);
                GameSettings.ConfigFileExists = true;
                return true;
            }
            catch
            {
                GameSettings.ConfigFileExists = false;
                return false;
            }
        }

        /// <summary>
        /// As a side effect, loads the checkpoint into the checkPointData field, and reports only
        /// whether that worked; SaveFileExists is left unchanged.
        /// </summary>
        public bool TestCheckPoint()
        {
            try
            {
                saveDevice.Load(containerName, savefileName, DeserializeTest);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// On any failure, returns the default CheckPointData and clears SaveFileExists.
        /// </summary>
        public CheckPointData LoadCheckPoint()
        {
            try
            {
                saveDevice.Load(containerName, savefileName, DeserializeTest);
                return checkPointData;
            }
            catch
            {
                GameSettings.SaveFileExists = false;
                return default(CheckPointData);
            }
        }

        /// <summary>
        /// An error during the existence check counts as a missing file. Returns true only when the
        /// load and saveSettings.RestoreSettings both succeed; any exception is swallowed and gives
        /// false.
        /// </summary>
        public bool RestoreSettings()
        {
            bool exists = false;
            try
            {
                exists = saveDevice.FileExists(containerName, settingsfileName);
            }
            catch
            {
                exists = false;
            }
            if (exists)
            {
                try
                {
                    saveDevice.Load(containerName, settingsfileName, DeserializeSettings);
                    saveSettings.RestoreSettings();
                    return true;
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Merges the stored counts into the given achievements entry by entry, keeping the larger
        /// value, across the shorter of the two arrays. Example: first entries {2, 0, 5} in memory
        /// and {1, 3, 5} stored give {2, 3, 5}. A missing or unreadable file leaves the given
        /// object unchanged, and the existence check also sets StorageOpen.
        /// </summary>
        public AchievementStatus LoadAchievements(AchievementStatus achievements, string savefileName)
        {
            bool exists = false;
            try
            {
                exists = saveDevice.FileExists(containerName, savefileName);
                GameSettings.StorageOpen = true;
            }
            catch
            {
                GameSettings.StorageOpen = false;
            }
            if (exists)
            {
                try
                {
                    saveDevice.Load(containerName, savefileName, DeserializeAchievements);
                }
                catch
                {
                    exists = false;
                }
                if (exists)
                {
                    for (int i = 0; i < achievementStatus.Count.Length && i < achievements.Count.Length; i++)
                    {
                        achievements.Count[i] = Math.Max(achievements.Count[i], achievementStatus.Count[i]);
                    }
                }
            }
            return achievements;
        }

        public bool LoadConfig(int playerIndex)
        {
            try
            {
                configPlayerIndex = playerIndex;
                saveDevice.Load(containerName, configfileName, DeserializeConfig);
                return true;
            }
            catch
            {
                GameSettings.ConfigFileExists = false;
                return false;
            }
        }

        /// <summary>
        /// Trial mode goes to TrialScreen before any storage work. From Closed, Update opens
        /// storage and waits; in Testing it returns gameState unchanged until a device event moves
        /// the state on.
        /// </summary>
        public AbductedGame.GameStates Update(GameTime gameTime, MenuBase menuBase, GameComponentCollection components, AbductedGame.GameStates gameState, AbductedGame game)
        {
            if (GameSettings.TrialMode)
            {
                return AbductedGame.GameStates.TrialScreen;
            }
            if (deviceState == DeviceState.Closed)
            {
                deviceState = DeviceState.Testing;
                OpenStorage(components);
                return gameState;
            }
            if (deviceState == DeviceState.Disconnected)
            {
                // Goes back to Closed so storage is asked for again the next time this screen
                // runs.
                deviceState = DeviceState.Closed;
                return AbductedGame.GameStates.SkipSave;
            }
            if (deviceState == DeviceState.Done)
            {
                IndieCityBusy = false;
                // A failed test sends the state back to Closed so a later visit prompts again, but
                // the loads below still run. StorageOpen is checked again after LoadAchievements,
                // because that call sets it from whether its existence check threw.
                if (!GameSettings.StorageOpen)
                {
                    deviceState = DeviceState.Closed;
                }
                // Achievements are merged with the stored file and then written back, so the file
                // keeps the larger count for each entry.
                GameSettings.Achievements = LoadAchievements(GameSettings.Achievements, "dh_achievements.xml");
                RestoreSettings();
                if (GameSettings.StorageOpen)
                {
                    SaveAchievements("dh_achievements.xml", GameSettings.Achievements);
                }
                // OpenSave2 goes on to the intro; any other state goes to whichever menu MenuBase
                // returns.
                if (gameState == AbductedGame.GameStates.OpenSave2)
                {
                    return AbductedGame.GameStates.StartIntro;
                }
                return menuBase.GetMenu();
            }
            return gameState;
        }

        /// <summary>
        /// Draws the loading line in the middle only while IndieCityBusy is set, and always draws
        /// the begin prompt near the bottom.
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, MenuBase MenuBase, float transition, float fontScale)
        {
            string menuText;
            Vector2 loc;
            Color color = MenuBase.SelectColor * transition;
            Rectangle safeArea = GameSettings.TitleSafeArea;
            float lineSpacing = (int)(MenuBase.LineSpacing * fontScale);

            loc = Vector2.Zero;
            spriteBatch.Begin();
            if (IndieCityBusy)
            {
                menuText = "Loading Profile ...";
                loc.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)MenuBase.MeasureString(menuText).X / 2, safeArea.X);
                loc.Y = safeArea.Y + safeArea.Height / 2;
                MenuBase.DrawMenuItem(spriteBatch, menuText, loc, false, fontScale, 0.75f, color, color);
            }
            menuText = "Press # or @ To Begin";
            loc.X = Math.Max(GameSettings.ScreenRect.Width / 2 - (int)MenuBase.MeasureString(menuText).X / 2, safeArea.X);
            // Takes the lower of the safe-area bottom and 90% of the screen height, then moves up
            // two line heights.
            loc.Y = Math.Min(safeArea.Y + safeArea.Height, GameSettings.ScreenRect.Height * 0.9f) - 2 * lineSpacing;
            MenuBase.DrawMenuItem(spriteBatch, menuText, loc, false, fontScale, 0.75f, color, color);

            spriteBatch.End();
        }
    }
}
