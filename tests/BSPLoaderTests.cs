/*
 * These tests write a level .xnb byte by byte in memory and load it through a ContentManager that
 * hands those bytes back for any asset name. The load must rebuild the entities, collision model
 * and node the bytes describe. Xnb notes each reader name the first time it is used and writes
 * that reader's 1-based index in front of each object. ToArray then puts the header and reader
 * table ahead of the body. A second test checks BSPConvert's parsing of number strings and its
 * exponent colours.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BSPLoader;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Xunit;

namespace Abducted.Tests
{
    public class BSPLoaderTests
    {
        // Builds an uncompressed DesktopGL .xnb: header, reader table, no shared resources, then the object
        class Xnb
        {
            /// <summary>
            /// Reader names are kept in order of first use. A name's position plus one is the index
            /// written in the body, and the same order becomes the file's reader table, so the two
            /// always agree.
            /// </summary>
            readonly List<string> readers = new List<string>();
            public readonly BinaryWriter W = new BinaryWriter(new MemoryStream());

            // the 1-based index of a reader, written in front of every object ReadObject<T>() reads
            public Xnb Obj(string reader)
            {
                if (!readers.Contains(reader))
                    readers.Add(reader);
                W.Write7BitEncodedInt(readers.IndexOf(reader) + 1);
                return this;
            }

            public Xnb Int(int value) { Obj(Builtin("Int32Reader")).W.Write(value); return this; }
            /// <summary>
            /// Vec writes three raw floats with no reader index. It is only valid inside an object
            /// whose reader reads a raw vector, as Box and Plane do after writing their own index.
            /// </summary>
            public Xnb Vec(Vector3 v) { W.Write(v.X); W.Write(v.Y); W.Write(v.Z); return this; }
            public Xnb Box(Vector3 min, Vector3 max) { return Obj(Builtin("BoundingBoxReader")).Vec(min).Vec(max); }
            public Xnb Plane(Vector3 normal, float d) { Obj(Builtin("PlaneReader")).Vec(normal).W.Write(d); return this; }
            public Xnb Str(string s) { Obj(Builtin("StringReader")).W.Write(s); return this; }
            /// <summary>
            /// A reader index of zero stands for a null object, so each zero byte is one null
            /// field.
            /// </summary>
            public Xnb Nulls(int count) { for (int i = 0; i < count; i++) W.Write((byte)0); return this; }

            public byte[] ToArray()
            {
                var table = new BinaryWriter(new MemoryStream());
                // The table holds the reader count, then each name with an int32 version of 0,
                // then a count of 0 shared resources.
                table.Write7BitEncodedInt(readers.Count);
                foreach (string r in readers) { table.Write(r); table.Write(0); }
                table.Write7BitEncodedInt(0);
                byte[] t = ((MemoryStream)table.BaseStream).ToArray(), body = ((MemoryStream)W.BaseStream).ToArray();
                var file = new BinaryWriter(new MemoryStream());
                // After the four magic characters come format version 5 and a flags byte of 0,
                // which marks the body as uncompressed.
                file.Write("XNBd".ToCharArray()); file.Write((byte)5); file.Write((byte)0);
                // The file size includes the 10 header bytes: 4 magic, 1 version, 1 flags and this
                // 4-byte size. For example, a 20-byte table and a 100-byte body give 130.
                file.Write(10 + t.Length + body.Length);
                file.Write(t); file.Write(body);
                return ((MemoryStream)file.BaseStream).ToArray();
            }
        }

        /// <summary>
        /// The assembly-qualified name lets the content loader find the reader types in this test's
        /// assemblies by name alone.
        /// </summary>
        static string R<T>() { return typeof(T).AssemblyQualifiedName; }
        static string Builtin(string name) { return "Microsoft.Xna.Framework.Content." + name; }

        class MemoryContent : ContentManager
        {
            readonly byte[] data;
            public MemoryContent(byte[] data) : base(new GameServiceContainer()) { this.data = data; }
            /// <summary>
            /// Every call returns a new stream over the same bytes, whatever asset name is asked
            /// for.
            /// </summary>
            protected override Stream OpenStream(string assetName) { return new MemoryStream(data); }
        }

        [Fact]
        public void LevelLoadsThroughContentManagerWithEntitiesCollisionPlanesAndNodes()
        {
            var x = new Xnb();
            x.Obj(R<BSPReader>()).Nulls(6);     // Geometry, Materials, CollisionMdl, CubeMaps, CubeMapPositions, Props
            // An array's length follows its reader index as a uint32.
            x.Obj(R<ArrayReader<Level.Entity>>()).W.Write(1u);
            x.Obj(R<EntityReader>()).Obj(R<DictionaryReader<string, List<string>>>()).W.Write(1);
            x.Str("classname").Obj(R<ListReader<string>>()).W.Write(1);
            x.Str("info_target");
            x.Obj(R<ArrayReader<Level.CollisionModel>>()).W.Write(1u);
            // The collision model is a bounding box followed by its contents value of 1, which the
            // contents assert checks.
            x.Obj(R<CollisionModelReader>()).Box(new Vector3(-1), new Vector3(1)).Int(1);
            x.Obj(R<ArrayReader<Level.CollisionPlane>>()).W.Write(1u);
            x.Obj(R<CollisionPlaneReader>()).Box(new Vector3(-1, 0, -1), new Vector3(1, 0, 1)).Plane(Vector3.Up, 0);
            x.Obj(Builtin("Vector3Reader")).Vec(Vector3.One).Obj(R<ArrayReader<Vector3>>()).W.Write(3u);
            // The three vertices written here are read back as planes[0].vertices, and the 4 is
            // read back as the plane's flags.
            x.Vec(new Vector3(-1, 0, -1)).Vec(new Vector3(1, 0, -1)).Vec(new Vector3(0, 0, 1)).Int(4).Obj(Builtin("BooleanReader")).W.Write(false);
            x.Nulls(2).Int(5);                   // Decals, ModelLighting, FirstLeaf
            x.Obj(R<ArrayReader<Level.Node>>()).W.Write(1u);
            // The node's children array holds two ints that are written raw after the length, -1
            // and -2 here.
            x.Obj(R<NodeReader>()).Int((int)Level.Node.Type.Leaf).Obj(R<ArrayReader<int>>()).W.Write(2u);
            x.W.Write(-1); x.W.Write(-2);
            // After the bounds and the plane (Right, 2) come four ints. The asserts read the first
            // as the cluster (3) and the last as the area (2).
            x.Box(Vector3.Zero, new Vector3(8)).Plane(Vector3.Right, 2).Int(3).Int(0).Int(0).Int(2);
            x.Nulls(7);                          // Areas ... Displacements

            Level level = new MemoryContent(x.ToArray()).Load<Level>("level");

            Assert.Equal("info_target", level.Entities[0].keyvalues["classname"][0]);
            Level.CollisionModel model = level.CollisionModels[0];
            Assert.True(model.enabled);
            Assert.Equal(1, model.contents);
            Assert.Equal(Vector3.Up, model.planes[0].plane.Normal);
            Assert.Equal(new Vector3(0, 0, 1), model.planes[0].vertices[2]);
            Assert.Equal(4, model.planes[0].flags);
            Assert.Equal(5, level.FirstLeaf);
            Level.Node node = level.Nodes[0];
            Assert.Equal(Level.Node.Type.Leaf, node.type);
            Assert.Equal(new[] { -1, -2 }, node.children);
            Assert.Equal(new Vector3(8), node.bounds.Max);
            Assert.Equal(new Plane(Vector3.Right, 2), node.plane);
            Assert.Equal(3, node.cluster);
            Assert.Equal(2, node.area);
            // The first of the six null fields written at the start comes back as a null Geometry.
            Assert.Null(level.Geometry);
        }

        [Fact]
        public void ConvertsStringsAndExponentColors()
        {
            Assert.Equal(new Vector3(1, 2.5f, -3), BSPConvert.ConvertToVector3("1 2.5 -3"));
            Assert.Equal(new Vector4(255, 128, 0, 200), BSPConvert.ConvertToVector4("255 128 0 200"));
            // When a string has only three numbers, the fourth component is 0.
            Assert.Equal(new Vector4(255, 128, 0, 0), BSPConvert.ConvertToVector4("255 128 0"));
            // The first argument is a power-of-two exponent applied to the other three: 2^1 times
            // (2,3,4) gives (4,6,8), and 2^-2 times (2,4,8) gives (0.5,1,2).
            Assert.Equal(new Vector3(4, 6, 8), BSPConvert.ColorRGBExp32ToVector(1, 2, 3, 4));
            Assert.Equal(new Vector3(0.5f, 1, 2), BSPConvert.ColorRGBExp32ToVector(-2, 2, 4, 8));
        }
    }
}
