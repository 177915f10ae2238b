/*
 * Tests of the save-device, pak content-manager and Guide sign-in types through their public
 * calls, each test building its own input. Files go in a fresh temp folder or a hand-built zip
 * pak. The assertions pin down the paths, lookups and events the game relies on.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using EasyPak;
using EasyStorage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

namespace Abducted.Tests
{
    public class StubsTests
    {
        /// <summary>
        /// Each call makes a new uniquely named folder, so tests never share or overwrite files.
        /// </summary>
        static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "abducted-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void SaveDevice_WritesReadsBackAndReportsMissingFiles()
        {
            string root = TempDir();
            // The device is asserted to write beneath this root, so the variable must be set
            // before the device is created; it is process-wide and stays set after the test.
            Environment.SetEnvironmentVariable("ABDUCTED_SAVE_ROOT", root);
            PlayerSaveDevice device = new PlayerSaveDevice(PlayerIndex.Two);
            bool selected = false;
            device.DeviceSelected += (s, e) => selected = true;
            device.PromptForDevice();
            // The selection event is raised only here, on Update, and not by PromptForDevice
            // itself.
            device.Update(new GameTime());
            Assert.True(selected);

            device.Save("Demon House", "demonhousesave.xml", stream => stream.WriteByte(42));
            int read = -1;
            device.Load("Demon House", "demonhousesave.xml", stream => read = stream.ReadByte());
            Assert.Equal(42, read);
            Assert.True(device.FileExists("Demon House", "demonhousesave.xml"));
            // Files land under root/Player2/container/file, with the folder named after the player
            // index.
            Assert.True(File.Exists(Path.Combine(root, "Player2", "Demon House", "demonhousesave.xml")));

            Assert.False(device.FileExists("Demon House", "demonhouseconfig.xml"));
            // An absent file is a FileNotFoundException on Load, while FileExists just returns
            // false.
            Assert.Throws<FileNotFoundException>(() => device.Load("Demon House", "demonhouseconfig.xml", stream => { }));
        }

        /// <summary>
        /// Builds an in-memory XNB asset holding one string. The body lists one type reader (name
        /// and version 0), then zero shared resources, then the object tagged 1 (the first reader,
        /// since 0 means null), then the string. The header's size field counts the whole file: 4
        /// magic bytes, 2 single bytes and the 4-byte int make the 10 added to the body length.
        /// </summary>
        static byte[] StringXnb(string value)
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(body);
            writer.Write7BitEncodedInt(1);
            writer.Write("Microsoft.Xna.Framework.Content.StringReader");
            writer.Write(0);
            writer.Write7BitEncodedInt(0);
            writer.Write7BitEncodedInt(1);
            writer.Write(value);
            MemoryStream xnb = new MemoryStream();
            BinaryWriter header = new BinaryWriter(xnb);
            header.Write(Encoding.ASCII.GetBytes("XNBd"));
            header.Write((byte)5);
            header.Write((byte)0);
            header.Write((int)(10 + body.Length));
            header.Write(body.ToArray());
            return xnb.ToArray();
        }

        [Fact]
        public void PakContentManager_LoadsAssetsAndRawFilesOutOfThePak()
        {
            string pakFile = Path.Combine(TempDir(), "demonhouse1.pak");
            using (ZipArchive zip = ZipFile.Open(pakFile, ZipArchiveMode.Create))
            {
                using (Stream s = zip.CreateEntry("Fonts/Title.xnb").Open())
                    s.Write(StringXnb("Demon House"));
                using (Stream s = zip.CreateEntry("maps/level1.nav").Open())
                    s.Write(new byte[] { 1, 2, 3 });
            }
            PakContentManager content = new PakContentManager(new GameServiceContainer(), pakFile);

            // Asset names resolve without extension, ignoring case and separator style:
            // "fonts\\title" finds "Fonts/Title.xnb".
            Assert.Equal("Demon House", content.Load<string>("fonts\\title"));
            // OpenFile reads non-asset entries by full name, with the same case-insensitive
            // lookup.
            using (Stream raw = content.OpenFile("Maps/Level1.nav"))
                Assert.Equal(3, raw.Length);
            Assert.Throws<ContentLoadException>(() => content.Load<string>("Fonts/Missing"));
            // Frees the pak once the content manager has been used.
            content.ReleasePakFile();
        }

        [Fact]
        public void Guide_SignInRaisesSignedInForThePadAndTrialStaysOn()
        {
            Assert.True(Guide.IsTrialMode);
            Guide.ShowMarketplace(PlayerIndex.One);
            Assert.True(Guide.IsTrialMode);

            SignedInGamer signedIn = null;
            EventHandler<SignedInEventArgs> handler = (s, e) => signedIn = e.Gamer;
            SignedInGamer.SignedIn += handler;
            Guide.ShowSignIn(1, false);
            // The handler is removed at once, so later sign-ins do not write into this test's
            // local.
            SignedInGamer.SignedIn -= handler;

            Assert.Equal(PlayerIndex.One, signedIn.PlayerIndex);
            Assert.False(signedIn.IsGuest);
            Assert.Same(signedIn, Gamer.SignedInGamers[PlayerIndex.One]);
        }
    }
}
