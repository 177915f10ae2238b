using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Microsoft.Xna.Framework;

namespace ContentBuilder
{
    /// <summary>
    /// Writes the placeholder levels as BSPLoader's BSPReader reads them: one closed room (XNA space, y up) with its
    /// brushes, collision planes, one leaf and cluster, a light and the entities the game looks up. The brush models
    /// (no reader in 1.cs) go through MonoGame's ReflectiveReader; entity keys are in BSP space as in the .bsp.
    /// </summary>
    public class LevelWriter
    {
        /// <summary>
        /// The levels the game loads as "maps/name". All go to demonhouse1.pak: GameLevel and ScreenMgr load the level and
        /// its manifest through AbductedGame's `content`, and LoadMesh opens the nav mesh through it too.
        /// </summary>
        public static readonly string[] Names = { "intro", "demonhouse3", "tunnels", "colloseum", "doors2", "demonhouse_demo", "arena1", "arena4", "background" };

        internal const int Half = 512, Height = 256, Door = 448;   // the room spans -Half..Half in x and z; the door's hinge stands at (Door, 0, Door)

        const string Xna = "Microsoft.Xna.Framework.Content.";
        readonly List<string> readers = new List<string>();
        readonly BinaryWriter w = new BinaryWriter(new MemoryStream());

        /// <summary>
        /// Adds every level to the pak: maps/name.xnb, its model manifest (none) and, but for the menu background, its nav mesh.
        /// material: the MGFX effect the brushes draw with; null leaves the material empty (loads without a GraphicsDevice).
        /// </summary>
        public static void AddTo(ZipArchive pak, byte[] material)
        {
            foreach (string name in Names)
            {
                using (Stream s = pak.CreateEntry("maps/" + name + ".xnb").Open())
                    Write(name, s, material);
                using (Stream s = pak.CreateEntry("maps/" + name + "_manifest.xnb").Open())
                    WriteManifest(s);
                if (name != "background")
                    using (Stream s = pak.CreateEntry("maps/" + name + "_navmesh.bin").Open())
                        NavMeshWriter.Write(s);
            }
        }

        /// <summary>
        /// The AssetInfo[] the game loads as "maps/name_manifest": the room uses no models.
        /// </summary>
        public static void WriteManifest(Stream output)
        {
            LevelWriter x = new LevelWriter();
            x.Array("Abducted.AssetInfo, Abducted", 0);
            x.Save(output);
        }

        /// <summary>
        /// Writes the level .xnb of name: brush models *0 (the room), *1 (the door, about its hinge), *2 and *3 (trigger boxes).
        /// </summary>
        public static void Write(string name, Stream output, byte[] material)
        {
            LevelWriter x = new LevelWriter();
            BoundingBox room = new BoundingBox(new Vector3(-Half, 0, -Half), new Vector3(Half, Height, Half));
            x.Obj(B("BSPReader"));

            x.Array(B("BrushModel"), name == "background" ? 1 : 4);
            x.Model(room, true, true);
            if (name != "background")
            {
                x.Model(new BoundingBox(new Vector3(0, 0, -4), new Vector3(64, 112, 4)), true, false);
                x.Model(new BoundingBox(new Vector3(-128, 0, -Half), new Vector3(128, Height, Half)), false, false);
                x.Model(new BoundingBox(new Vector3(Half - 128, 0, -Half), new Vector3(Half, Height, 128 - Half)), false, false);
            }

            x.Array("Microsoft.Xna.Framework.Graphics.Effect", 1);
            if (material == null)
                x.w.Write((byte)0);
            else
            {
                x.Obj(Xna + "EffectReader").w.Write(material.Length);
                x.w.Write(material);
            }
            x.w.Write((byte)0);                                             // CollisionMdl
            x.Array("Microsoft.Xna.Framework.Graphics.TextureCube", 0);
            x.Array("Microsoft.Xna.Framework.Vector3", 0);                  // CubeMapPositions
            x.Array(B("Level+StaticProps"), 0);

            List<string[]> entities = Entities(name);
            x.Array(B("Level+Entity"), entities.Count);
            foreach (string[] keys in entities)
                x.Entity(keys);

            x.Array(B("Level+CollisionModel"), 1);
            x.Obj(B("CollisionModelReader")).Box(room).Int(1).Array(B("Level+CollisionPlane"), 6);
            foreach ((Vector3 normal, Vector3[] corners) in Faces(room, true))
            {
                x.Obj(B("CollisionPlaneReader")).Box(BoundingBox.CreateFromPoints(corners));
                x.Obj(Xna + "PlaneReader").Vec(normal).w.Write(Vector3.Dot(normal, corners[0]));   // normal . p = D, the normal out of the solid
                x.Obj(Xna + "Vector3Reader").Vec(new Vector3(0.5f)).Array("Microsoft.Xna.Framework.Vector3", 4);
                foreach (Vector3 v in corners)
                    x.Vec(v);
                x.Int(0).Obj(Xna + "BooleanReader").w.Write(true);
            }

            x.Array(B("Level+Decal"), 0);
            x.w.Write((byte)0);                                             // ModelLighting
            x.Int(0);                                                       // FirstLeaf

            x.Array(B("Level+Node"), 1);
            x.Obj(B("NodeReader")).Int(1).Ints(-1, -1);                     // a leaf
            x.Box(new BoundingBox(room.Min - new Vector3(32), room.Max + new Vector3(32)));
            x.Obj(Xna + "PlaneReader").Vec(Vector3.Up).w.Write(0f);
            x.Int(0).Int(0).Int(0).Int(0);                                  // cluster, firstFace, numFaces, area
            x.Array(B("Level+Area"), 1);
            x.Obj(B("AreaReader")).Int(0).Int(0);
            x.Array(B("Level+AreaPortal"), 0);

            x.Array(B("Level+WorldLight"), 1);
            x.Obj(B("WorldLightReader")).Vec3(new Vector3(0, 224, 0)).Float(2048).Vec3(new Vector3(1200)).Vec3(Vector3.Down);
            x.Int(1).Int(0).Float(0).Float(0).Float(1);                     // point, no style, quadratic falloff
            x.w.Write((byte)0);                                             // LeafAmbientIndicies
            x.w.Write((byte)0);                                             // LeafAmbientLights

            x.Obj(B("VisDataReader")).Int(1).Ints(0, 0);                    // one cluster that sees itself
            x.Array("System.Byte", 1).Use(Xna + "ByteReader");
            x.w.Write((byte)1);
            x.w.Write((byte)0);                                             // Displacements
            x.Save(output);
        }

        static string Next(string name)
        {
            return name == "tunnels" ? "colloseum" : name == "colloseum" ? null : "tunnels";
        }

        static string At(int x, int y, int z)
        {
            return FormattableString.Invariant($"{-x} {z} {y}");
        }

        static string[] Spawner(string name, int x, int z)
        {
            return new[] { "classname", "npc_spawner", "targetname", name, "type", "wraith", "maxcount", "4", "alivecount", "2",
                "spawntime", "3", "origin", At(x, 0, z), "angles", "0 180 0" };
        }

        /// <summary>
        /// The wave script the arena manager reads from abductedcontent/arena.txt: two waves of four, one spawner each, all spawned before the wait for their deaths.
        /// </summary>
        public static void WriteArenaScript(string output)
        {
            Directory.CreateDirectory(Path.Combine(output, "abductedcontent"));
            File.WriteAllLines(Path.Combine(output, "abductedcontent", "arena.txt"), new[] { "wave 1 4 1", "message \"Wave 1\"", "spawn wave1 wraith",
                "wait 10", "wait done", "wave 2 4 1.5", "message \"Wave 2\"", "spawn wave2 wraith", "wait 10", "wait done", "message \"Arena cleared\"" });
        }

        /// <summary>
        /// Each entity's keys and values in pairs (a key given twice has two values).
        /// </summary>
        static List<string[]> Entities(string name)
        {
            List<string[]> list = new List<string[]>
            {
                new[] { "classname", "worldspawn" },
                new[] { "classname", "light_environment", "_light", "255 255 255 200", "_ambient", "128 128 128 100" },
                new[] { "classname", "light", "origin", At(0, 224, 0), "_light", "255 255 255 200" }
            };
            if (name == "background")
                return list;
            list.Add(new[] { "classname", "info_player_start", "origin", At(-384, 0, 0), "angles", "0 180 0", "spawnflags", "1" });
            list.Add(new[] { "classname", "info_player_start", "origin", At(-384, 0, 128), "angles", "0 180 0", "spawnflags", "0" });
            list.Add(Spawner("spawner1", 256, -256));
            list.Add(Spawner("spawner2", 256, 256));
            list.Add(new[] { "classname", "item_pickup", "targetname", "pickup1", "origin", At(-320, 16, 0), "model", "models/cf_models/health.mdl", "OnPickup", "20,addhealth,,0" });
            list.Add(new[] { "classname", "func_door_rotating", "targetname", "door1", "model", "*1", "origin", At(Door, 0, Door),
                "angles", "0 0 0", "distance", "90", "spawnflags", "0" });
            if (name == "intro")
            {
                list.Add(new[] { "classname", "scripted_sequence", "targetname", "sequence", "origin", At(0, 0, 0) });
                list.Add(new[] { "classname", "point_viewcontrol", "targetname", "camera0", "origin", At(-448, 128, 0), "angles", "0 0 0" });
                list.Add(new[] { "classname", "point_viewcontrol", "targetname", "camera1", "origin", At(-256, 96, 0), "angles", "10 0 0" });
                for (int i = 1; i <= 6; i++)     // five wraiths summon the sixth, a steamjack that roars and walks to path1
                    list.Add(new[] { "classname", "npc_enemy", "targetname", "spawn" + i, "model", i < 6 ? "wraith" : "steamjack", "origin", At(i * 64 - 224, 0, i < 6 ? 192 : -64), "angles", "0 0 0" });
                list.Add(new[] { "classname", "path_corner", "targetname", "path1", "origin", At(-256, 0, -64), "angles", "0 0 0" });
            }
            else if (name.StartsWith("arena"))
            {
                list.Add(new[] { "classname", "ai_arena_manager", "targetname", "arena_controller", "script", "arena.txt", "OnSpawn", "spawnpoint1,spawn,,0", "OnSpawn", "spawnpoint2,spawn,,0" });
                list.Add(new[] { "classname", "trigger_once", "model", "*0", "origin", "0 0 0", "OnStartTouch", "arena_controller,enable,,0" });
                list.Add(new[] { "classname", "npc_spawner", "targetname", "wave1", "type", "wraith", "maxcount", "4", "alivecount", "4", "spawntime", "3", "origin", At(256, 0, -256), "angles", "0 180 0" });
                list.Add(new[] { "classname", "npc_spawner", "targetname", "wave2", "type", "wraith", "maxcount", "4", "alivecount", "4", "spawntime", "3", "origin", At(256, 0, 256), "angles", "0 180 0" });
                list.Add(new[] { "classname", "info_npc_spawnpoint", "targetname", "spawnpoint1", "type", "wraith", "spawngroup", "arena", "origin", At(0, 0, -384), "angles", "0 90 0" });
                list.Add(new[] { "classname", "info_npc_spawnpoint", "targetname", "spawnpoint2", "type", "wraith", "spawngroup", "arena", "origin", At(0, 0, 384), "angles", "0 270 0" });
            }
            else
            {
                list.Add(new[] { "classname", "trigger_once", "model", "*2", "origin", "0 0 0", "OnStartTouch", "spawner1,enable,,0", "OnStartTouch", "spawner2,enable,,0" });
                list.Add(new[] { "classname", "prop_animated", "modeltype", "upgradestation", "model", "models/props/upgradestation.mdl", "origin", At(-384, 0, -192), "angles", "0 0 0" });
                list.Add(new[] { "classname", "item_pickup", "targetname", "money1", "origin", At(-320, 16, -64), "model", "models/cf_models/money.mdl", "OnPickup", "300,addmoney,,0" });
                list.Add(Next(name) == null
                    ? new[] { "classname", "trigger_once", "model", "*3", "origin", "0 0 0", "OnStartTouch", ",gamecompleted,,0" }
                    : new[] { "classname", "trigger_changelevel", "model", "*3", "map", Next(name), "landmark", "landmark" });
            }
            return list;
        }

        /// <summary>
        /// The six faces of a box, each with the normal of the side it shows (inward for the room) and its corners
        /// clockwise as seen from that side.
        /// </summary>
        static (Vector3, Vector3[])[] Faces(BoundingBox box, bool inward)
        {
            (Vector3, Vector3[])[] faces = new (Vector3, Vector3[])[6];
            Vector3 center = (box.Min + box.Max) / 2, half = (box.Max - box.Min) / 2;
            for (int i = 0; i < 6; i++)
            {
                Vector3 d = new Vector3(i / 2 == 0 ? 1 : 0, i / 2 == 1 ? 1 : 0, i / 2 == 2 ? 1 : 0) * (i % 2 == 0 ? 1 : -1);
                Vector3 n = inward ? -d : d;
                Vector3 u = new Vector3(Math.Abs(d.Z), Math.Abs(d.X), Math.Abs(d.Y));
                Vector3 v = Vector3.Cross(n, u);
                Vector3 c = center + d * Vector3.Dot(half, d * d);
                float a = Vector3.Dot(half, u), b = Vector3.Dot(half, v * v);
                faces[i] = (n, new[] { c - a * u - b * v, c - a * u + b * v, c + a * u + b * v, c + a * u - b * v });
            }
            return faces;
        }

        /// <summary>
        /// A BrushModel: with a mesh of the box's faces (the room's inward, the door's outward), or, for a trigger, the bounds alone.
        /// </summary>
        void Model(BoundingBox box, bool mesh, bool inward)
        {
            Obj(Reflective(B("BrushModel"))).Array(B("BaseMesh"), mesh ? 1 : 0);
            if (mesh)
            {
                Obj(Reflective(B("BrushMesh")));
                Use(Reflective(B("BaseMesh"))).Use(Xna + "EnumReader`1[[" + B("BaseMesh+MeshType") + "]]").w.Write(0);   // Brush
                Ints(0, 1, 2, 0, 2, 3, 4, 5, 6, 4, 6, 7, 8, 9, 10, 8, 10, 11, 12, 13, 14, 12, 14, 15, 16, 17, 18, 16, 18, 19, 20, 21, 22, 20, 22, 23);
                Use(Xna + "EffectReader").w.Write((byte)0);                 // set from Materials on load
                Tag(box);
                Use(Xna + "BoundingSphereReader").Vec((box.Min + box.Max) / 2).w.Write((box.Max - box.Min).Length() / 2);
                Use(Xna + "Int32Reader").w.Write(0);                       // BrushModelType
                Use(Xna + "BooleanReader").w.Write(false);                 // Queued
                Array(B("BrushVertex"), 24).Use(Reflective(B("BrushVertex"))).Use(Xna + "Vector2Reader");
                foreach ((Vector3 normal, Vector3[] corners) in Faces(box, inward))
                {
                    Vector2 size = new Vector2(Vector3.Distance(corners[0], corners[3]), Vector3.Distance(corners[0], corners[1])) / 128;
                    for (int k = 0; k < 4; k++)
                    {
                        Vector2 st = new Vector2(k / 2, (k + 1) / 2 % 2);
                        Vec(corners[k]).Vec(normal);
                        w.Write(st.X * size.X); w.Write(st.Y * size.Y);
                        w.Write(st.X); w.Write(st.Y);
                    }
                }
            }
            Tag(box);
            Use(Reflective("System.Object")).w.Write((byte)0);             // Owner
        }

        /// <summary>
        /// A Level.ModelInfo: material 0 at the origin, no cube map, opaque.
        /// </summary>
        void Tag(BoundingBox bounds)
        {
            Obj(Reflective(B("Level+ModelInfo"))).Use(Reflective(B("ModelInfo"))).w.Write(0);
            Vec(Vector3.Zero).w.Write(-1);
            w.Write(false);
            Use(Xna + "BoundingBoxReader").Vec(bounds.Min).Vec(bounds.Max).w.Write(false);
        }

        void Entity(string[] keys)
        {
            Dictionary<string, List<string>> values = new Dictionary<string, List<string>>();
            for (int i = 0; i < keys.Length; i += 2)
            {
                if (!values.ContainsKey(keys[i]))
                    values[keys[i]] = new List<string>();
                values[keys[i]].Add(keys[i + 1]);
            }
            Obj(B("EntityReader")).Obj(Xna + "DictionaryReader`2[[System.String],[System.Collections.Generic.List`1[[System.String]]]]").w.Write(values.Count);
            foreach (KeyValuePair<string, List<string>> pair in values)
            {
                Str(pair.Key).Obj(Xna + "ListReader`1[[System.String]]").w.Write(pair.Value.Count);
                foreach (string value in pair.Value)
                    Str(value);
            }
        }

        static string B(string name)
        {
            return "BSPLoader." + name + ", BSPLoader";
        }

        static string Reflective(string type)
        {
            return Xna + "ReflectiveReader`1[[" + type + "]]";
        }

        /// <summary>
        /// Puts a reader in the file's table (its 1-based index is what precedes each object it reads).
        /// </summary>
        LevelWriter Use(string reader)
        {
            if (!readers.Contains(reader))
                readers.Add(reader);
            return this;
        }

        LevelWriter Obj(string reader)
        {
            w.Write7BitEncodedInt(Use(reader).readers.IndexOf(reader) + 1);
            return this;
        }

        LevelWriter Array(string type, int count)
        {
            Obj(Xna + "ArrayReader`1[[" + type + "]]").w.Write((uint)count);
            return this;
        }

        LevelWriter Ints(params int[] values)
        {
            Array("System.Int32", values.Length).Use(Xna + "Int32Reader");
            foreach (int value in values)
                w.Write(value);
            return this;
        }

        LevelWriter Vec(Vector3 v)
        {
            w.Write(v.X); w.Write(v.Y); w.Write(v.Z);
            return this;
        }

        LevelWriter Int(int value) { Obj(Xna + "Int32Reader").w.Write(value); return this; }
        LevelWriter Float(float value) { Obj(Xna + "SingleReader").w.Write(value); return this; }
        LevelWriter Vec3(Vector3 v) { return Obj(Xna + "Vector3Reader").Vec(v); }
        LevelWriter Box(BoundingBox box) { return Obj(Xna + "BoundingBoxReader").Vec(box.Min).Vec(box.Max); }
        LevelWriter Str(string s) { Obj(Xna + "StringReader").w.Write(s); return this; }

        /// <summary>
        /// The .xnb: header (DesktopGL, version 5, uncompressed), reader table, no shared resources, then the object.
        /// </summary>
        void Save(Stream output)
        {
            BinaryWriter table = new BinaryWriter(new MemoryStream());
            table.Write7BitEncodedInt(readers.Count);
            foreach (string reader in readers)
            {
                table.Write(reader);
                table.Write(0);
            }
            table.Write7BitEncodedInt(0);
            byte[] head = ((MemoryStream)table.BaseStream).ToArray(), body = ((MemoryStream)w.BaseStream).ToArray();
            BinaryWriter file = new BinaryWriter(output);
            file.Write("XNBd".ToCharArray());
            file.Write((byte)5);
            file.Write((byte)0);
            file.Write(10 + head.Length + body.Length);
            file.Write(head);
            file.Write(body);
            file.Flush();
        }
    }
}
