/*
 * Build frames every asset: the header, a list of content readers, the shared-resource count, the
 * object the caller writes, and finally a fix-up of the size field. In the body, each object is
 * preceded by a 7-bit reader number that counts from 1 in the reader list; 0 stands for null.
 * Model serves both StaticModel and SkinnedModel: its six readers come first, so the tag's own
 * readers start at 7. The vertex buffer, index buffer and effect follow the model as shared
 * resources 1 to 3.
 */
using System;
using System.IO;
using System.Linq;

namespace ContentBuilder
{
    /// <summary>
    /// Writes blank assets as uncompressed XNB files for MonoGame DesktopGL: "XNB", platform 'd', version 5, the size,
    /// the content readers by type name, the count of shared resources, the asset and then the shared resources.
    /// </summary>
    static class Xnb
    {
        const string C = "Microsoft.Xna.Framework.Content.";
        const int TextureSize = 16;
        const float BoxSize = 8;

        /// <summary>
        /// Callers must list every reader their objects refer to, in the order matching the numbers
        /// they write, and write exactly sharedResources objects after the main one.
        /// </summary>
        static byte[] Build(string[] readers, int sharedResources, Action<BinaryWriter> write)
        {
            MemoryStream body = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(body))
            {
                // Six bytes: the "XNB" magic, the target platform, format version 5 and flags 0,
                // which means no compression.
                writer.Write(new[] { (byte)'X', (byte)'N', (byte)'B', (byte)'d', (byte)5, (byte)0 });
                // A placeholder for the file size, overwritten once the whole body is known.
                writer.Write(0);
                writer.Write7BitEncodedInt(readers.Length);
                foreach (string reader in readers)
                {
                    writer.Write(reader);
                    // The reader version, 0 for every reader.
                    writer.Write(0);
                }
                writer.Write7BitEncodedInt(sharedResources);
                write(writer);
                // The size field sits just after the six-byte prefix, and its value counts the
                // whole file, header included.
                writer.Seek(6, SeekOrigin.Begin);
                writer.Write((int)body.Length);
            }
            // ToArray still works after the writer has disposed the stream.
            return body.ToArray();
        }

        public static byte[] Texture(byte r, byte g, byte b, byte a, int width = TextureSize, int height = TextureSize)
        {
            return Build(new[] { C + "Texture2DReader" }, 0, w =>
            {
                // Reader 1, Texture2DReader; the same pattern opens each asset below.
                w.Write7BitEncodedInt(1);
                w.Write(0);                 // SurfaceFormat.Color
                w.Write(width);
                w.Write(height);
                w.Write(1);
                // The byte count of the single mip level, four bytes per pixel: 1024 for 16 x 16,
                // 65536 for the 64 x 256 trophy sheet.
                w.Write(width * height * 4);
                for (int i = 0; i < width * height; i++)
                    w.Write(new[] { r, g, b, a });
            });
        }

        /// <summary>A tenth of a second of silence, 16 bit mono PCM at 22050 Hz.</summary>
        public static byte[] SoundEffect()
        {
            return Build(new[] { C + "SoundEffectReader" }, 0, w =>
            {
                w.Write7BitEncodedInt(1);
                // An 18-byte WAVEFORMATEX follows: PCM, one channel, 22050 samples a second, 44100
                // bytes a second, 2-byte blocks, 16 bits, no extra bytes.
                w.Write(18);
                w.Write((short)1);
                w.Write((short)1);
                w.Write(22050);
                w.Write(44100);
                w.Write((short)2);
                w.Write((short)16);
                w.Write((short)0);
                // 4410 bytes of zeros are 2205 samples, one tenth of a second at 22050 Hz.
                w.Write(4410);
                w.Write(new byte[4410]);
                // Loop start 0 and loop length 2205 samples, the whole clip; then the duration,
                // 100 milliseconds.
                w.Write(0);
                w.Write(2205);
                w.Write(100);
            });
        }

        public static byte[] Effect(byte[] mgfx)
        {
            return Build(new[] { C + "EffectReader" }, 0, w =>
            {
                w.Write7BitEncodedInt(1);
                // The MGFX bytes are stored with an int length prefix.
                w.Write(mgfx.Length);
                w.Write(mgfx);
            });
        }

        /// <summary>A box model whose Tag is a StaticModelInfo (read reflectively): its bounds, no bones, not aligned.</summary>
        public static byte[] StaticModel()
        {
            return Model(new[]
            {
                C + "ReflectiveReader`1[[BSPLoader.StaticModelInfo, BSPLoader]]", C + "BoundingBoxReader",
                C + "ListReader`1[[BSPLoader.StaticModelInfo+Bone, BSPLoader]]", C + "BooleanReader",
                C + "ReflectiveReader`1[[BSPLoader.StaticModelInfo+Bone, BSPLoader]]", C + "Vector3Reader",
            }, w =>
            {
                // The reflective reader (reader 7) reads the bounds as a value, six raw floats
                // with no reader number. The 9 that follows selects ListReader for the bone list.
                WriteBounds(w);
                w.Write7BitEncodedInt(9);
                // The bone list is empty.
                w.Write(0);
                w.Write(false);
            });
        }

        /// <summary>
        /// A box model whose Tag is a SkinningData (SkinnedModel.SkinningDataReader): the given bones, all at rest and children
        /// of the first, and the given clips, each one second long with every bone at rest.
        /// </summary>
        public static byte[] SkinnedModel(string[] clips, string[] bones)
        {
            // The tag's SkinningDataReader becomes reader 7, the number Model writes before the
            // tag.
            return Model(new[] { "SkinnedModel.SkinningDataReader, Abducted" }, w =>
            {
                w.Write(clips.Length);
                foreach (string clip in clips)
                {
                    w.Write(clip);
                    w.Write(TimeSpan.TicksPerSecond);
                    // One keyframe per bone at time 0, plus one more that puts bone 0 at one
                    // second, so each clip lasts its full duration. bones must not be empty, or i
                    // % bones.Length divides by zero.
                    w.Write(bones.Length + 1);
                    for (int i = 0; i <= bones.Length; i++)
                    {
                        w.Write(i % bones.Length);
                        w.Write(i < bones.Length ? 0 : TimeSpan.TicksPerSecond);
                        foreach (float f in new float[] { 0, 0, 0, 1, 1, 1, 0, 0, 0, 1 })
                            w.Write(f);
                    }
                }
                w.Write(bones.Length);
                for (int i = 0; i < bones.Length; i++)
                {
                    w.Write(bones[i]);
                    WriteIdentity(w);
                    WriteIdentity(w);
                    // A parent of -1 marks the root; every other bone hangs from bone 0.
                    w.Write(i == 0 ? -1 : 0);
                }
                WriteBounds(w);
            });
        }

        /// <summary>
        /// Two bones (root, body) and two meshes, each a box of one part drawn with the flat effect; the vertex buffer,
        /// index buffer and effect are the shared resources. tagReaders follow the model's six readers.
        /// </summary>
        static byte[] Model(string[] tagReaders, Action<BinaryWriter> writeTag)
        {
            // These are readers 1 to 6; the tag readers are appended after them.
            string[] readers = new[] { "ModelReader", "StringReader", "VertexDeclarationReader", "VertexBufferReader", "IndexBufferReader", "EffectReader" };
            byte[] effect = Mgfx.FlatEffect();
            return Build(readers.Select(reader => C + reader).Concat(tagReaders).ToArray(), 3, w =>
            {
                w.Write7BitEncodedInt(1);
                // Two bones; with so few, the bone references below are single bytes.
                w.Write(2u);
                foreach (string bone in new[] { "root", "body" })
                {
                    w.Write7BitEncodedInt(2);
                    w.Write(bone);
                    WriteIdentity(w);
                }
                w.Write(new byte[] { 0, 1, 0, 0, 0, 2, 1, 0, 0, 0, 0 });    // root: no parent, child body; body: parent root
                w.Write(2);
                for (int i = 0; i < 2; i++)
                {
                    w.Write7BitEncodedInt(2);
                    w.Write("box" + i);
                    // Bone references count from 1 with 0 as none, so 2 is "body".
                    w.Write((byte)2);
                    // Bounding sphere: centre (0, 8, 0), the middle of the 0 to 16 box height, and
                    // radius 14.4.
                    foreach (float f in new[] { 0, BoxSize, 0, BoxSize * 1.8f })
                        w.Write(f);
                    w.Write7BitEncodedInt(0);
                    w.Write(1);
                    // Vertex offset 0, 24 vertices, start index 0 and 12 triangles: six faces of
                    // two triangles each.
                    foreach (int n in new[] { 0, 24, 0, 12 })
                        w.Write(n);
                    w.Write(new byte[] { 0, 1, 2, 3 });    // no tag; vertex buffer, index buffer, effect
                }
                // The model's root bone reference, 1 = "root".
                w.Write((byte)1);
                w.Write7BitEncodedInt(7);
                writeTag(w);

                // Shared resource 1, read by VertexBufferReader (reader 4). The stride is 32
                // bytes: 12 for position, 12 for normal and 8 for the texture coordinate.
                w.Write7BitEncodedInt(4);
                w.Write(32);
                w.Write(3);
                foreach (int n in new[] { 0, 2, 0, 0, 12, 2, 3, 0, 24, 1, 2, 0 })    // position, normal, texture coordinate
                    w.Write(n);
                w.Write(24u);
                for (int face = 0; face < 6; face++)
                {
                    for (int corner = 0; corner < 4; corner++)
                    {
                        float[] position = new float[3], normal = new float[3];
                        // Faces come in pairs along each axis, with the even one on the -1 side
                        // and the odd one on +1. For example, face 3 has axis 1 (y) and side +1,
                        // the top, and its corners spread over z and x.
                        int axis = face / 2;
                        float u = corner % 2 * 2 - 1, v = corner / 2 * 2 - 1;
                        position[axis] = normal[axis] = face % 2 * 2 - 1;
                        position[(axis + 1) % 3] = u;
                        position[(axis + 2) % 3] = v;
                        w.Write(position[0] * BoxSize);
                        // Shifting y by 1 before scaling gives x and z from -8 to 8 and y from 0
                        // to 16, the same box as WriteBounds.
                        w.Write((position[1] + 1) * BoxSize);
                        w.Write(position[2] * BoxSize);
                        foreach (float f in normal.Concat(new[] { (u + 1) / 2, (v + 1) / 2 }))
                            w.Write(f);
                    }
                }
                // Shared resource 2, through IndexBufferReader (reader 5). true means 16-bit
                // indices, so 36 indices take the 72 bytes written next.
                w.Write7BitEncodedInt(5);
                w.Write(true);
                w.Write(72);
                for (int face = 0; face < 6; face++)
                {
                    // Odd faces reverse the winding of even ones because their normals point the
                    // other way along the same axis, while the corner order stays the same.
                    foreach (int index in face % 2 == 1 ? new[] { 0, 2, 1, 1, 2, 3 } : new[] { 0, 1, 2, 2, 1, 3 })
                        w.Write((short)(face * 4 + index));
                }
                // Shared resource 3, through EffectReader (reader 6): the flat effect,
                // length-prefixed.
                w.Write7BitEncodedInt(6);
                w.Write(effect.Length);
                w.Write(effect);
            });
        }

        /// <summary>Particle3D.ParticleSettings, read reflectively field by field: the class's defaults with the given texture and effect.</summary>
        public static byte[] ParticleSettings(string texture, string effect)
        {
            return Build(new[]
            {
                C + "ReflectiveReader`1[[Particle3D.ParticleSettings, Abducted]]", C + "StringReader", C + "Int32Reader",
                C + "SingleReader", C + "Vector3Reader", C + "ColorReader", C + "BooleanReader",
            }, 0, w =>
            {
                // Values follow the order in which the reflective reader visits the class's
                // fields. Strings are references and carry reader number 2; the numbers, colours
                // and booleans are written raw.
                w.Write7BitEncodedInt(1);
                foreach (string name in new[] { texture, effect })
                {
                    w.Write7BitEncodedInt(2);
                    w.Write(name);
                }
                w.Write(100);                                           // MaxParticles
                foreach (float f in new float[] { 1, 0, 1, 0, 0, 0, 0, 0, 0, 0 })
                    w.Write(f);                                         // Duration .. MaxVerticalVelocity, Gravity
                w.Write(uint.MaxValue);                                 // MinColor, MaxColor: white
                w.Write(uint.MaxValue);
                foreach (float f in new float[] { 0, 0, 1, 1, 1, 1 })
                    w.Write(f);                                         // rotate speeds, start and end sizes
                w.Write(false);                                         // AdditiveBlend
            });
        }

        /// <summary>
        /// Min (-8, 0, -8) and max (8, 16, 8), matching the box vertices.
        /// </summary>
        static void WriteBounds(BinaryWriter w)
        {
            foreach (float f in new[] { -BoxSize, 0, -BoxSize, BoxSize, BoxSize * 2, BoxSize })
                w.Write(f);
        }

        static void WriteIdentity(BinaryWriter w)
        {
            // Ones at positions 0, 5, 10 and 15, the diagonal of a row-major 4 x 4 matrix.
            for (int i = 0; i < 16; i++)
                w.Write(i % 5 == 0 ? 1f : 0f);
        }
    }
}
