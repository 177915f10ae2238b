/*
 * Gathers every asset into one dictionary from asset name to XNB bytes, with many names sharing
 * one byte array. It then writes that dictionary into demonhouse1.pak as name + ".xnb" entries,
 * alongside the entries LevelWriter adds, and puts the skinned model alone into demonhouse2.pak.
 * The XACT audio files and the arena script come last. Only the fonts are not made in process:
 * BuildFonts writes their descriptions into the work folder and runs mgcb once for all of them,
 * before any pak is opened. The bytes come from Xnb and Mgfx; LevelWriter and Xact write their own
 * files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace ContentBuilder
{
    /// <summary>
    /// Builds the game's placeholder content beside its output: Content/demonhouse1.pak and demonhouse2.pak
    /// (zips of .xnb assets and raw files, named as the code loads them) and the XACT files of MusicContent/Audio.
    /// Usage: ContentBuilder &lt;game output folder&gt; &lt;work folder for the fonts&gt;
    /// </summary>
    static class Program
    {
        // Everything the code loads by name goes through the demonhouse1.pak manager; demonhouse2.pak only serves
        // the models, props and decal textures a level's own data names.
        static readonly string[] Textures =
        {
            "graphics/arenaselect", "graphics/arrow", "graphics/arrow2", "Graphics/arrows", "graphics/bg2", "graphics/bloodscreen",
            "graphics/bossbar", "graphics/buyupgrade", "graphics/controller", "graphics/credits", "graphics/health0", "graphics/health1",
            "graphics/health2", "graphics/health3", "Graphics/hint", "Graphics/hud3", "graphics/keyboard", "graphics/letters",
            "graphics/line2", "graphics/loading", "graphics/menubackground", "graphics/menuoverlay", "Graphics/message", "Graphics/msgsmall",
            "graphics/numbers", "graphics/photonic logo2", "graphics/pointer", "graphics/popupframe", "graphics/popupweapons",
            "Graphics/shotgunhud3", "graphics/slash", "graphics/slashv", "graphics/title", "Graphics/trophy", "graphics/underline",
            "graphics/upgradeframe", "graphics/upgradeframekey", "graphics/upgradeframelong", "graphics/upgradeframelongkey",
            "graphics/weaponframe", "Sprites/crosshair2", "Sprites/cursor", "sprites/flare", "Sprites/hand", "sprites/wraith",
            "particles/candleflame", "particles/fireplace", "particles/glow1", "particles/greenflames", "particles/hitsprite2",
            "particles/lightray", "particles/rain", "particles/shotgun", "particles/sjray", "particles/spiderbeam", "textures/debuggrid",
            "textures/skyup", "textures/skyft", "textures/skybk", "textures/skyrt", "textures/skylf", "textures/skydn",
        };

        /// <summary>
        /// Each of these gets the same flat effect, whose vertex shader transforms by World, View
        /// and Projection.
        /// </summary>
        static readonly string[] Effects =
        {
            "effects/AnimatedSpriteShader", "effects/basicdiffuse", "effects/billboard", "Effects/ClearGBuffer", "Effects/CombineFinal",
            "effects/decal", "effects/diffusesin", "Effects/DirectionalLight", "Effects/InstancedPointLight", "effects/model_color",
            "Effects/PointLight", "effects/SpriteShader", "particles/AnchoredBillboardShader4",
        };

        /// <summary>Effects only drawn through SpriteBatch: the bloom and blur passes and the HUD meter.</summary>
        static readonly string[] ScreenEffects = { "Effects/BloomCombine", "Effects/BloomExtract", "Effects/BlurCombine", "Effects/GaussianBlur", "effects/meter" };

        /// <summary>
        /// Each of these names gets the same tenth of a second of silence.
        /// </summary>
        static readonly string[] Sounds =
        {
            "Sounds/beam3", "Sounds/botstep", "sounds/breathing", "Sounds/buzzloop", "sounds/cashregister", "Sounds/clink1",
            "sounds/coin_insert", "Sounds/copter", "sounds/creaky_door_4", "sounds/doorslam", "Sounds/Dropped Wooden Floor",
            "Sounds/earcing", "sounds/electronicdoor", "Sounds/enemyKilled", "Sounds/explosion", "sounds/Footsteps-4a",
            "sounds/Footsteps-4b", "sounds/gears", "sounds/GemCollected", "Sounds/grappleloop", "Sounds/growl", "Sounds/jackstep",
            "sounds/land", "Sounds/MenuChange", "Sounds/MenuSelect", "Sounds/metalhit", "Sounds/missle_fly", "Sounds/newbeam7",
            "Sounds/pistol", "Sounds/pistolLoad", "Sounds/plasma_fire", "Sounds/plasma_hit", "sounds/PlayerKilled", "Sounds/rainloop",
            "sounds/screech", "Sounds/shotgun", "Sounds/shotgunCock", "Sounds/shotgunLoad", "Sounds/skeletonstep", "Sounds/snarl 02",
            "Sounds/swordhit2", "Sounds/swordswing2", "Sounds/UIError2",
        };

        /// <summary>Font asset, description file name and size.</summary>
        static readonly (string Asset, string File, int Size)[] Fonts =
        {
            ("fonts/hud", "hud", 14), ("Graphics/Segoe", "Segoe", 24), ("Graphics/SegoeDisabled", "SegoeDisabled", 24),
        };

        /// <summary>
        /// These are stored under the names as given, unlike the skinned models, which get a
        /// "characters/" prefix in Main.
        /// </summary>
        static readonly string[] StaticModels =
        {
            "Models/pickups/ammo", "Models/pickups/bolt", "Models/pickups/circle", "Models/pickups/grenade", "Models/pickups/health",
            "Models/pickups/key", "Models/pickups/money", "Models/pickups/soul", "models/sphere", "models/skybox2",
        };

        /// <summary>Models read with a SkinningData tag: the weapons, the grenade and the characters with their shadow (_sm) and LOD models.</summary>
        static readonly string[] SkinnedModels =
        {
            "alchemycircle", "bolt", "boss", "boss_sm", "copterbot", "copterbot_lod1", "copterbot_lod2", "copterbot_sm", "crossbow",
            "grunt", "grunt_lod1", "grunt_lod2", "grunt_sm", "hauntedmech", "hauntedmech_lod1", "hauntedmech_lod2", "hauntedmech_sm",
            "male", "male_lod1", "male_lod2", "mechanic", "mechanic_sm", "pistol", "pistol2", "shotgun", "shotgun2", "skeleton",
            "skeleton_lod1", "skeleton_lod2", "skeleton_sm", "spidergrenade", "steamjack", "steamjack_lod2", "steamjack_sm",
            "v_crossbow", "v_pistol", "v_shotgun", "v_zapper", "villain", "villain_lod1", "villain_lod2", "wraith", "wraith_sm",
            "zapper", "zapper2",
        };

        /// <summary>The clips and bones the code asks a skinned model for by name; the numbered bones fill the skeleton up to 60.</summary>
        static readonly string[] Clips =
        {
            "aim", "attack1", "attack2", "attack3", "challenge", "closed", "cock", "dead", "die", "die2", "dodgeleft", "duck", "duckhit",
            "endsummon", "equip", "fall", "fire", "firedie", "gunPose", "headshot", "hit", "idle", "idlePose", "jump", "land", "Melee",
            "noWeaponPose", "onoff", "open", "opening", "pistolPose", "raise", "reload", "rise", "runB", "runF", "runL", "runR", "run_left",
            "run_right", "shield", "startsummon", "summon", "throw", "unequip", "walk", "walkB", "walkF", "walkL", "walkR",
        };

        /// <summary>
        /// Sixty numbered names, Bone00 to Bone59 because of the "00" format, followed by twenty
        /// named ones: 80 bones in all.
        /// </summary>
        static readonly string[] Bones = Enumerable.Range(0, 60).Select(i => "Bone" + i.ToString("00")).Concat(new[]
        {
            "Eye", "Gear1", "Gear2", "Gear3", "Gear4", "Gear5", "Gun", "Gun1", "Gun2", "Gun3", "Light", "Light0", "Light1", "Muzzle",
            "Smoke", "Smoke2", "ValveBiped_Bip01_Head1", "ValveBiped_Bip01_R_Hand", "ValveBiped_Bip01_Spine2", "ValveBiped_Bip01_Spine4",
        }).ToArray();

        /// <summary>
        /// Stored under "Particles/" plus the name; every entry is the same settings asset.
        /// </summary>
        static readonly string[] ParticleSettings =
        {
            "BloodSettings", "ExplosionLargeSettings", "ExplosionSettings", "ExplosionSmokeSettings", "FireBallSettings",
            "FireBallShotSettings", "FireballTrailSettings", "FirePlumeSettings", "FlameShotSettings", "GlowSettings",
            "GreenExplosionSettings", "GreenExplosionSettings2", "GreenExplosionSettings3", "GrenadeTrailSettings", "GSparkSettings",
            "GSparkSettings2", "HealSettings", "HealSettings2", "HealthSettings", "HitSettings", "LightningSettings",
            "LightningSparkSettings", "metalgibsettings", "PlasmaFlareSettings", "PlasmaHitSettings", "PlasmaHitSettings2",
            "PlasmaSettings", "PlasmaSettings2", "PlasmaSmokeSettings", "PlasmaSmokeSettings3", "PlasmaSparkSettings",
            "PlasmaSparkSettings2", "PlasmaTrailSettings", "ProjectileTrailSettings", "ProjectileTrailSettings2", "RingSettings",
            "RingSettings2", "shieldgibsettings", "ShotSettings", "SJPlasmaSettings", "skyLightningSettings", "SmokePlumeSettings",
            "SmokePlumeSettings2", "SmokePlumeSettings3", "SparkLargeSettings03", "SparkSettings01", "SparkSettings02",
            "SparkSettings03", "SplatSettings", "TeleportSettings",
        };

        /// <summary>
        /// The exit code is always 0 when Main returns; any failure leaves as an exception instead.
        /// </summary>
        static int Main(string[] args)
        {
            // At least two arguments are required; with fewer, the index throws before anything is
            // written.
            string output = args[0], work = args[1];
            // Keys are asset names without extension and compare ordinally, so "graphics/arrow"
            // and "Graphics/arrows" stay separate. A later assignment to the same key replaces the
            // earlier bytes.
            Dictionary<string, byte[]> pak = new Dictionary<string, byte[]>();

            // A 16 x 16 texture of one colour, shared by every name in the loop below.
            byte[] grey = Xnb.Texture(40, 40, 48, 255);
            foreach (string name in Textures)
                pak[name] = grey;
            pak["graphics/black"] = Xnb.Texture(0, 0, 0, 255);
            // This must come after the Textures loop, which also lists "Graphics/trophy"; in the
            // other order the loop would replace the 64 x 256 texture with the 16 x 16 grey one.
            pak["Graphics/trophy"] = Xnb.Texture(40, 40, 48, 255, 64, 256);   // four 64 x 64 trophies: the achievement message fits its text to one
            // The flat effect carries both a pixel and a vertex shader; each is wrapped in an XNB
            // EffectReader asset.
            byte[] effect = Xnb.Effect(Mgfx.FlatEffect());
            foreach (string name in Effects)
                pak[name] = effect;
            // The screen effect has only a pixel shader, so the vertex shader comes from
            // SpriteBatch.
            byte[] screenEffect = Xnb.Effect(Mgfx.ScreenEffect());
            foreach (string name in ScreenEffects)
                pak[name] = screenEffect;
            byte[] sound = Xnb.SoundEffect();
            foreach (string name in Sounds)
                pak[name] = sound;
            byte[] staticModel = Xnb.StaticModel();
            foreach (string name in StaticModels)
                pak[name] = staticModel;
            // One skeleton serves every character. It names all the clips and bones, so any lookup
            // by name finds one.
            byte[] skinnedModel = Xnb.SkinnedModel(Clips, Bones);
            foreach (string name in SkinnedModels)
                pak["characters/" + name] = skinnedModel;
            // Both names are assets of this same pak: particles/glow1 is in Textures and
            // effects/billboard is in Effects.
            byte[] particles = Xnb.ParticleSettings("particles/glow1", "effects/billboard");
            foreach (string name in ParticleSettings)
                pak["Particles/" + name] = particles;
            // Fonts are built last among the assets but before any file in Content is touched. If
            // mgcb fails, the exception leaves the existing paks as they were.
            foreach (var font in BuildFonts(work))
                pak[font.Key] = font.Value;

            // Must precede CreatePak, whose File.Delete throws when the folder is missing;
            // creating a folder that exists does nothing.
            Directory.CreateDirectory(Path.Combine(output, "Content"));
            using (ZipArchive zip = CreatePak(Path.Combine(output, "Content", "demonhouse1.pak")))
            {
                foreach (var asset in pak)
                {
                    // The entry name keeps the key's slashes and case, followed by the .xnb
                    // extension.
                    using (Stream stream = zip.CreateEntry(asset.Key + ".xnb").Open())
                        stream.Write(asset.Value, 0, asset.Value.Length);
                }
                // This runs inside the using block so that LevelWriter's entries land in the same
                // archive before disposal writes its central directory.
                LevelWriter.AddTo(zip, Mgfx.FlatEffect());
            }
            // The second pak holds one entry, the skinned model again, under a path without the
            // "characters/" prefix.
            using (ZipArchive models = CreatePak(Path.Combine(output, "Content", "demonhouse2.pak")))
            using (Stream stream = models.CreateEntry("models/props/upgradestation.xnb").Open())
                stream.Write(skinnedModel, 0, skinnedModel.Length);      // the level's upgrade station
            // Writes onslaught.xgs, the sound bank and the wave bank into this folder, creating it
            // if needed.
            Xact.Write(Path.Combine(output, "MusicContent", "Audio"));
            LevelWriter.WriteArenaScript(output);
            return 0;
        }

        /// <summary>Builds the SpriteFonts from DejaVu Sans with mgcb (the dotnet tool of the repo's manifest).</summary>
        static Dictionary<string, byte[]> BuildFonts(string work)
        {
            // mgcb resolves /intermediateDir:obj and /outputDir:bin against the working directory,
            // so builds land in work/obj and work/bin.
            Directory.CreateDirectory(Path.Combine(work, "obj"));
            // ArgumentList escapes each argument separately, so a work folder with spaces reaches
            // mgcb intact.
            ProcessStartInfo mgcb = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            // /platform:DesktopGL produces XNBs marked 'd', the platform Xnb.Build writes.
            // /incremental lets a rerun skip fonts whose description has not changed.
            foreach (string arg in new[] { "mgcb", "/quiet", "/incremental", "/platform:DesktopGL", "/workingDir:" + work, "/outputDir:bin", "/intermediateDir:obj" })
                mgcb.ArgumentList.Add(arg);
            // Each font gets its own .spritefont file and its own /build argument, so one mgcb
            // process builds them all.
            foreach (var font in Fonts)
            {
                // The font file is an absolute path that must exist on the build machine. The
                // regions cover 32 to 126 and 160 to 255; other characters are drawn as '*', the
                // DefaultCharacter.
                File.WriteAllText(Path.Combine(work, font.File + ".spritefont"),
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<XnaContent xmlns:Graphics=\"Microsoft.Xna.Framework.Content.Pipeline.Graphics\">\n" +
                    "  <Asset Type=\"Graphics:FontDescription\">\n    <FontName>/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf</FontName>\n" +
                    "    <Size>" + font.Size + "</Size>\n    <Spacing>0</Spacing>\n    <UseKerning>true</UseKerning>\n    <Style>Regular</Style>\n" +
                    "    <DefaultCharacter>*</DefaultCharacter>\n    <CharacterRegions>\n" +
                    "      <CharacterRegion><Start>&#32;</Start><End>&#126;</End></CharacterRegion>\n" +
                    "      <CharacterRegion><Start>&#160;</Start><End>&#255;</End></CharacterRegion>\n    </CharacterRegions>\n  </Asset>\n</XnaContent>\n");
                mgcb.ArgumentList.Add("/build:" + font.File + ".spritefont");
            }
            using (Process process = Process.Start(mgcb))
            {
                // Waits for mgcb to finish so that the .xnb files exist before they are read
                // below.
                process.WaitForExit();
                // A non-zero exit code means at least one font failed; with /quiet, mgcb's own
                // output says little.
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("mgcb failed to build the fonts");
            }
            // Each asset is read from bin by its file name, for example "Graphics/Segoe" from
            // work/bin/Segoe.xnb. ToDictionary throws if two fonts share an Asset.
            return Fonts.ToDictionary(font => font.Asset, font => File.ReadAllBytes(Path.Combine(work, "bin", font.File + ".xnb")));
        }

        static ZipArchive CreatePak(string path)
        {
            // ZipFile.Open in Create mode throws if the file exists, so an earlier pak is deleted
            // first; File.Delete does nothing when there is none.
            File.Delete(path);
            return ZipFile.Open(path, ZipArchiveMode.Create);
        }
    }
}
