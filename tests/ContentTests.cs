/*
 * Checks that the packed content matches what the game's source asks for. `Scan` uses regular
 * expressions to find every literal asset name in `Load` calls and every particle name in the game
 * and BSPLoader sources. The test then checks that each name is an entry in the pak and loads the
 * particle settings and the level manifest through `PakContentManager`. When a display is present,
 * it also loads every scanned asset through the loaded game's services. It checks model tags and
 * confirms that each effect parameter and technique named in the source exists in two effects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BSPLoader;
using EasyPak;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Particle3D;
using SkinnedModel;
using Xunit;

namespace Abducted.Tests
{
    public class ContentTests
    {
        /// <summary>
        /// Four levels up from the test binaries (tests/bin/cfg/tfm) is the root that holds both
        /// tests and 003_Abducted.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));

        /// <summary>The game's output, where its build puts the content: tests/bin/cfg/tfm becomes 003_Abducted/bin/cfg/tfm.</summary>
        static readonly string Output = Path.Combine(Root, "003_Abducted", Path.GetRelativePath(Path.Combine(Root, "tests"), AppContext.BaseDirectory));

        /// <summary>
        /// Maps the type names captured from `Load&lt;…&gt;` calls to runtime types for reflective
        /// loading; a name missing here throws `KeyNotFoundException` at the lookup.
        /// </summary>
        static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>
        {
            { "Texture2D", typeof(Texture2D) }, { "SpriteFont", typeof(SpriteFont) }, { "Effect", typeof(Effect) },
            { "Model", typeof(Model) }, { "SoundEffect", typeof(SoundEffect) },
        };

        /// <summary>The two groups of each match of pattern in the source of the game and of BSPLoader.</summary>
        static List<(string, string)> Scan(string pattern)
        {
            // `Distinct` drops repeated pairs, so a name loaded from several places is checked
            // once.
            return new[] { "003_Abducted/src", "002_BSP/src" }
                .SelectMany(dir => Directory.GetFiles(Path.Combine(Root, dir), "*.cs", SearchOption.AllDirectories))
                .SelectMany(file => Regex.Matches(File.ReadAllText(file), pattern).Select(m => (m.Groups[1].Value, m.Groups[2].Value)))
                .Distinct().ToList();
        }

        [Fact]
        public void ContentStep_HoldsAndLoadsEveryAssetTheCodeNames()
        {
            GameThread.Run(HoldsAndLoadsEveryAssetTheCodeNames);
        }

        void HoldsAndLoadsEveryAssetTheCodeNames()
        {
            // Matches only literal names, with an optional verbatim `@`; names built at runtime
            // are not seen.
            List<(string Type, string Name)> loads = Scan(@"\.Load<(\w+)>\(\s*@?""([^""]+)""\s*\)");
            // The empty first group keeps the pair shape of `Scan`; only the name in the second
            // group is used.
            List<(string, string Name)> particles = Scan(@"()""(Particles/\w+)""");
            HashSet<string> entries;
            using (ZipArchive pak = ZipFile.OpenRead(Path.Combine(Output, "Content", "demonhouse1.pak")))
                entries = new HashSet<string>(pak.Entries.Select(entry => entry.FullName[..^4]), StringComparer.OrdinalIgnoreCase);
            // Listing the names with no entry makes a failure show exactly which assets are
            // missing.
            Assert.Empty(loads.Select(load => load.Name).Concat(particles.Select(p => p.Name)).Where(name => !entries.Contains(name)));

            // Particle settings (naming the texture and effect they draw with) and level manifests need no GraphicsDevice.
            PakContentManager content = new PakContentManager(new GameServiceContainer(), "Content/demonhouse1.pak") { RootDirectory = Output };
            foreach (var particle in particles)
            {
                ParticleSettings settings = content.Load<ParticleSettings>(particle.Name);
                Assert.Subset(entries, new HashSet<string> { settings.TextureName, settings.EffectName });
            }
            Assert.Empty(content.Load<AssetInfo[]>("maps/background_manifest"));
            // Disposed before a second manager is made with the game's services.
            content.Dispose();

            // The rest needs a display (xvfb-run) for the GraphicsDevice, and an audio output (ALSOFT_DRIVERS=null) for the sounds.
            if (Environment.GetEnvironmentVariable("DISPLAY") == null)
                return;
            Game game = GameThread.Game;     // the loaded game: a second Game's GL context takes over this thread's GL calls
            content = new PakContentManager(game.Services, "Content/demonhouse1.pak") { RootDirectory = Output };
            // The asset type is known only as a string, so the generic `Load` is closed over the
            // mapped type through reflection.
            MethodInfo load = typeof(ContentManager).GetMethod("Load");
            foreach (var asset in loads)
                Assert.NotNull(load.MakeGenericMethod(Types[asset.Type]).Invoke(content, new object[] { asset.Name }));
            Assert.NotEmpty(content.Load<Level>("maps/background").Entities);
            Assert.IsType<SkinningData>(content.Load<Model>("characters/male").Tag);
            Assert.IsType<StaticModelInfo>(content.Load<Model>("Models/pickups/money").Tag);
            foreach (string name in new[] { "effects/basicdiffuse", "Effects/BloomCombine" })
            {
                Effect effect = content.Load<Effect>(name);
                // Every parameter name written anywhere in the scanned source must exist in each
                // of these two effects; `Parameters` and `Techniques` return null for an unknown
                // name.
                Assert.Empty(Scan(@"()Parameters\[""(\w+)""\]").Where(p => effect.Parameters[p.Item2] == null));
                Assert.Empty(Scan(@"()Techniques\[""(\w+)""\]").Where(t => effect.Techniques[t.Item2] == null));
            }
            content.Dispose();
        }
    }
}
