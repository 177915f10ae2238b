// Stand-in for EasyStorage's ISaveDevice (Nick Gravelyn's EasyStorage library): saving and loading files of a storage device.
using System;
using System.IO;

namespace EasyStorage
{
    public interface ISaveDevice
    {
        /// <summary>Creates containerName/fileName and lets saveAction write it.</summary>
        void Save(string containerName, string fileName, Action<Stream> saveAction);

        /// <summary>Opens containerName/fileName and lets loadAction read it; throws if it does not exist.</summary>
        void Load(string containerName, string fileName, Action<Stream> loadAction);

        bool FileExists(string containerName, string fileName);
    }
}
