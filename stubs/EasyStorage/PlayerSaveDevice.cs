// Stand-in for EasyStorage's PlayerSaveDevice: a player's save device, here a folder per player under EasyStorageSettings.SaveRoot.
using System;
using System.IO;
using Microsoft.Xna.Framework;

namespace EasyStorage
{
    public class PlayerSaveDevice : GameComponent, ISaveDevice
    {
        readonly PlayerIndex player;
        bool prompting;
        bool selected;

        public event EventHandler DeviceSelected;
        public event EventHandler<SaveDeviceEventArgs> DeviceSelectorCanceled;
        public event EventHandler<SaveDeviceEventArgs> DeviceDisconnected;

        public PlayerSaveDevice(PlayerIndex player)
            : base(null)
        {
            this.player = player;
        }

        /// <summary>The player's folder: root/Player1..4.</summary>
        string Folder
        {
            get { return Path.Combine(EasyStorageSettings.SaveRoot, "Player" + ((int)player + 1)); }
        }

        /// <summary>Asks for the device; it is selected (DeviceSelected) on the next Update, as EasyStorage's selector answered.</summary>
        public void PromptForDevice()
        {
            prompting = true;
        }

        public override void Update(GameTime gameTime)
        {
            if (prompting)
            {
                prompting = false;
                try
                {
                    // Selecting only creates a folder on disk, with no device selector shown,
                    // unlike EasyStorage. Canceled fires only when the folder can't be created.
                    Directory.CreateDirectory(Folder);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    if (DeviceSelectorCanceled != null)
                        DeviceSelectorCanceled(this, new SaveDeviceEventArgs());
                    return;
                }
                selected = true;
                if (DeviceSelected != null)
                    DeviceSelected(this, EventArgs.Empty);
            }
            else if (selected && !Directory.Exists(Folder))
            {
                selected = false;
                if (DeviceDisconnected != null)
                    DeviceDisconnected(this, new SaveDeviceEventArgs());
            }
        }

        string FilePath(string containerName, string fileName)
        {
            return Path.Combine(Folder, containerName, fileName);
        }

        public void Save(string containerName, string fileName, Action<Stream> saveAction)
        {
            string path = FilePath(containerName, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (Stream stream = File.Create(path))
                saveAction(stream);
        }

        public void Load(string containerName, string fileName, Action<Stream> loadAction)
        {
            using (Stream stream = File.OpenRead(FilePath(containerName, fileName)))
                loadAction(stream);
        }

        public bool FileExists(string containerName, string fileName)
        {
            return File.Exists(FilePath(containerName, fileName));
        }
    }
}
