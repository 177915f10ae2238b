using System.IO;
using System.Text;

namespace ContentBuilder
{
    /// <summary>
    /// Writes the XACT project the game plays its music from: onslaught.xgs (categories Global, Default, Music and the public
    /// cue variable CueSelect, 0 to 100), "Sound Bank.xsb" (the cue Onslaught, one sound in Music playing wave 0 of
    /// "Wave Bank") and "Wave Bank.xwb" (half a second of 16 bit mono PCM silence).
    /// </summary>
    static class Xact
    {
        public static void Write(string folder)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "onslaught.xgs"), Settings());
            File.WriteAllBytes(Path.Combine(folder, "Sound Bank.xsb"), SoundBank());
            File.WriteAllBytes(Path.Combine(folder, "Wave Bank.xwb"), WaveBank());
        }

        static void Header(BinaryWriter w, string magic, short version)
        {
            w.Write(Encoding.ASCII.GetBytes(magic));
            w.Write((short)45);                      // tool version
            w.Write(version);
            w.Write(new byte[11]);                   // crc, last modified, platform
        }

        static byte[] Settings()
        {
            string[] categories = { "Global", "Default", "Music" };
            MemoryStream stream = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(stream))
            {
                Header(w, "XGSF", 42);
                foreach (short n in new short[] { 3, 1, 0x16, 0x16, 0, 0, 0 })
                    w.Write(n);                      // categories, variables, ?, ?, rpc curves, dsp presets, dsp parameters
                int categoryNames = 77 + categories.Length * 10 + 13;
                foreach (int offset in new[] { 77, 77 + categories.Length * 10, 0, 0, 0, 0, categoryNames, categoryNames + 21, 0, 0, 0 })
                    w.Write(offset);
                foreach (string category in categories)
                    w.Write(new byte[] { 0xff, 0, 0, 0, 0, 0, 0, 0, 0xb4, 3 });    // no instance limit, no fades, 0 dB, public
                w.Write((byte)5);                    // CueSelect: public, per cue
                w.Write(0f);
                w.Write(0f);
                w.Write(100f);
                w.Write(Encoding.ASCII.GetBytes(string.Join("\0", categories) + "\0CueSelect\0"));
            }
            return stream.ToArray();
        }

        static byte[] SoundBank()
        {
            MemoryStream stream = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(stream))
            {
                Header(w, "SDBK", 43);
                w.Write((short)1);                   // simple cues
                w.Write((short)0);                   // complex cues
                w.Write((short)0);
                w.Write((short)1);                   // cues
                w.Write((byte)1);                    // wave banks
                w.Write((short)1);                   // sounds
                w.Write((short)10);                  // length of the cue names
                w.Write((short)0);
                foreach (int offset in new[] { 148, 0, 138, 0, 0, 0, 74, 0, 0, 153 })
                    w.Write(offset);
                w.Write(Encoding.ASCII.GetBytes("Wave Bank".PadRight(64, '\0')));
                w.Write(Encoding.ASCII.GetBytes("Onslaught\0"));
                w.Write((byte)4);                    // the cue: flags, its sound
                w.Write(153);
                w.Write((byte)0);                    // the sound: simple, category Music, 0 dB, no pitch, priority, filter; track 0 of wave bank 0
                w.Write((short)2);
                w.Write((byte)0xb4);
                w.Write(new byte[8]);
            }
            return stream.ToArray();
        }

        static byte[] WaveBank()
        {
            const int length = 22050;
            MemoryStream stream = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(stream))
            {
                w.Write(Encoding.ASCII.GetBytes("WBND"));
                w.Write(46);                         // version, header version
                w.Write(44);
                foreach (int n in new[] { 52, 96, 148, 24, 0, 0, 0, 0, 172, length })
                    w.Write(n);                      // segments: bank data, entry metadata, seek tables, entry names, wave data
                w.Write(0);                          // bank data: flags, one entry, name, metadata size, name size, alignment, ...
                w.Write(1);
                w.Write(Encoding.ASCII.GetBytes("Wave Bank".PadRight(64, '\0')));
                foreach (int n in new[] { 24, 0, 4, 0, 0, 0 })
                    w.Write(n);
                w.Write(length / 2 << 4);            // the entry: duration, format (PCM, mono, 22050 Hz, block 2, 16 bit), offset, length, loop
                w.Write(1 << 2 | 22050 << 5 | 2 << 23 | 1 << 31);
                foreach (int n in new[] { 0, length, 0, 0 })
                    w.Write(n);
                w.Write(new byte[length]);
            }
            return stream.ToArray();
        }
    }
}
