// Stand-in for EasyPak's PakContentManager: a ContentManager reading assets (.xnb) and raw files out of one .pak (a zip of the content folder).
using System;
using System.IO;
using System.IO.Compression;
using Microsoft.Xna.Framework.Content;

namespace EasyPak
{
    public class PakContentManager : ContentManager
    {
        readonly string pakFile;
        ZipArchive pak;

        /// <summary>pakFile is relative to the app folder and RootDirectory (or absolute); it is opened on first use.</summary>
        public PakContentManager(IServiceProvider serviceProvider, string pakFile)
            : base(serviceProvider)
        {
            this.pakFile = pakFile;
        }

        /// <summary>Copies the named entry (case-insensitive, / or \) into memory; null if the pak has none.</summary>
        MemoryStream ReadEntry(string name)
        {
            if (pak == null)
                pak = ZipFile.OpenRead(Path.Combine(AppContext.BaseDirectory, RootDirectory, pakFile));
            name = name.Replace('\\', '/');
            foreach (ZipArchiveEntry entry in pak.Entries)
            {
                if (string.Equals(entry.FullName.Replace('\\', '/'), name, StringComparison.OrdinalIgnoreCase))
                {
                    MemoryStream memory = new MemoryStream((int)entry.Length);
                    using (Stream stream = entry.Open())
                        stream.CopyTo(memory);
                    memory.Position = 0;
                    return memory;
                }
            }
            return null;
        }

        protected override Stream OpenStream(string assetName)
        {
            Stream stream = ReadEntry(assetName + ".xnb");
            if (stream == null)
                throw new ContentLoadException("The content file was not found: " + assetName);
            return stream;
        }

        /// <summary>Opens a raw (not .xnb) file of the pak; null if it is missing.</summary>
        public Stream OpenFile(string name)
        {
            return ReadEntry(name);
        }

        /// <summary>Closes the .pak file; assets already loaded stay usable, a later load opens it again.</summary>
        public void ReleasePakFile()
        {
            if (pak != null)
            {
                pak.Dispose();
                pak = null;
            }
        }
    }
}
