using System.IO;

namespace ContentBuilder
{
    /// <summary>
    /// Writes the nav mesh of LevelWriter's room as Detour saves a tiled mesh (set "MSET" version 1, one tile "DNAV"
    /// version 7, 32-bit polygon refs), in the game's nav units (level units / 32): the floor in three polygons, the door's
    /// corner one of its own so that a closed door switches off only that corner.
    /// </summary>
    public static class NavMeshWriter
    {
        const float Scale = 32;

        public static void Write(Stream output)
        {
            float h = LevelWriter.Half / Scale, e = (LevelWriter.Door - 64) / Scale;
            float[] x = { -h, -h, e, e, e, h, h, h };
            float[] z = { -h, h, h, e, -h, e, -h, h };
            ushort[][] polys = { new ushort[] { 0, 1, 2, 3, 4 }, new ushort[] { 4, 3, 5, 6 }, new ushort[] { 3, 2, 7, 5 } };
            ushort[][] neis = { new ushort[] { 0, 0, 3, 2, 0 }, new ushort[] { 1, 3, 0, 0 }, new ushort[] { 1, 0, 0, 2 } };  // neighbour + 1 across each edge

            MemoryStream data = new MemoryStream();
            BinaryWriter t = new BinaryWriter(data);
            foreach (int i in new[] { 'D' << 24 | 'N' << 16 | 'A' << 8 | 'V', 7, 0, 0, 0, 0, 3, 8, 13, 3, 0, 7, 0, 0, 3 })
                t.Write(i);     // magic, version, x, y, layer, userId, polys, verts, links, detail meshes, verts and triangles, bv nodes, off-mesh
            foreach (float f in new[] { 72 / Scale, 16 / Scale, 18 / Scale, -h, 0, -h, h, 0, h, 1 })
                t.Write(f);     // walkable height, radius, climb, bounds, bv quantization
            for (int i = 0; i < x.Length; i++)
            {
                t.Write(x[i]); t.Write(0f); t.Write(z[i]);
            }
            for (int p = 0; p < polys.Length; p++)
            {
                t.Write(0u);
                for (int j = 0; j < 6; j++)
                    t.Write(j < polys[p].Length ? polys[p][j] : (ushort)0);
                for (int j = 0; j < 6; j++)
                    t.Write(j < neis[p].Length ? neis[p][j] : (ushort)0);
                t.Write((ushort)(p == 2 ? 5 : 1));                  // walk, the door's corner walk | door
                t.Write((byte)polys[p].Length);
                t.Write((byte)(p == 2 ? 3 : 0));                    // area ground or door, ground polygon
            }
            t.Write(new byte[13 * 12]);                             // links, made on load
            for (int p = 0, tri = 0; p < polys.Length; tri += polys[p].Length - 2, p++)
            {
                t.Write(0u); t.Write((uint)tri);
                t.Write(new byte[] { 0, (byte)(polys[p].Length - 2), 0, 0 });
            }
            foreach (ushort[] poly in polys)
                for (int j = 1; j < poly.Length - 1; j++)
                    t.Write(new byte[] { 0, (byte)j, (byte)(j + 1), 0 });   // a fan over the polygon's corners

            BinaryWriter w = new BinaryWriter(output);
            foreach (int i in new[] { 'M' << 24 | 'S' << 16 | 'E' << 8 | 'T', 1, 1 })
                w.Write(i);
            w.Write(-h); w.Write(0f); w.Write(-h); w.Write(2 * h); w.Write(2 * h); w.Write(1); w.Write(3);   // origin, tile size, max tiles and polygons
            w.Write(1u << 2);                                       // tile ref: salt 1 above 0 tile bits and 2 polygon bits
            w.Write((int)data.Length);
            w.Write(data.ToArray());
            w.Flush();
        }
    }
}
