/*
 * Builds a two-polygon navmesh in memory, in the set-file layout that the LevelTests navmesh
 * loader also reads, and drives Detour over it. TwoSquares writes the bytes and then reads them
 * back with NavMeshSetHeader and NavMeshTileHeader, so the writer's field order has to match the
 * readers'. The tests check a straight path across both squares, a goal off the mesh, and a
 * polygon closed like a door that stops normal paths but not arena ones.
 */
using System.IO;
using Microsoft.Xna.Framework;
using Xunit;

namespace Abducted.Tests
{
    public class NavMeshTests
    {
        // A navmesh set with one tile of two squares on y = 0 sharing the edge x = 1: A (x 0..1) and B (x 1..2), z -1..1.
        static dtNavMesh TwoSquares()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter w = new BinaryWriter(stream);
            // The set header is the magic, the version, and a tile count of 1.
            foreach (int i in new[] { NavMesh.NAVMESHSET_MAGIC, NavMesh.NAVMESHSET_VERSION, 1 })
                w.Write(i);
            w.Write(0f); w.Write(0f); w.Write(0f); w.Write(10f); w.Write(10f); w.Write(1); w.Write(2);   // params: orig, tile size, maxTiles, maxPolys
            // 300 is the byte count written after it: 100 for the tile header, 72 for the
            // vertices, 64 for the polygons, 24 for the links, 24 for the detail meshes and 16 for
            // the detail triangles. If any of these blocks changes size, this number must change
            // too.
            w.Write(2u); w.Write(300);                                                                  // tile header: ref (salt 1), data size
            // In Detour's tile header order these give 2 polygons, 6 vertices, 2 links, 2 detail
            // meshes, no detail vertices, 4 detail triangles, and no BV nodes or off-mesh
            // connections.
            foreach (int i in new[] { dtNavMesh.DT_NAVMESH_MAGIC, dtNavMesh.DT_NAVMESH_VERSION, 0, 0, 0, 0, 2, 6, 2, 2, 0, 4, 0, 0, 2 })
                w.Write(i);
            // Next come the walkable height, radius and climb, then bmin (0,0,-1), bmax (2,0,1)
            // and a BV quantisation factor of 1.
            foreach (float f in new[] { 2f, 0.5f, 0.5f, 0, 0, -1, 2, 0, 1, 1 })
                w.Write(f);
            // The six vertices are 0 (0,0,-1), 1 (0,0,1), 2 (1,0,1), 3 (1,0,-1), 4 (2,0,1) and 5
            // (2,0,-1).
            foreach (float f in new[] { 0f, 0, -1, 0, 0, 1, 1, 0, 1, 1, 0, -1, 2, 0, 1, 2, 0, -1 })
                w.Write(f);
            // Polygon A uses vertices 0,1,2,3 and polygon B uses 3,2,4,5. The neighbour entries
            // are 1-based with 0 meaning none: A's third edge (2 to 3) has neighbour 2, which is
            // B, and B's first edge (3 to 2) has neighbour 1, which is A.
            foreach (ushort[] p in new[] { new ushort[] { 0, 1, 2, 3, 0, 0, 0, 0, 2, 0, 0, 0 }, new ushort[] { 3, 2, 4, 5, 0, 0, 1, 0, 0, 0, 0, 0 } })
            {
                // This is the polygon's first-link index, 0.
                w.Write(0u);
                foreach (ushort u in p)
                    w.Write(u);
                w.Write((ushort)1); w.Write((byte)4); w.Write((byte)0);   // walkable, 4 verts, ground
            }
            w.Write(new byte[2 * 12]);                                          // links
            w.Write(0u); w.Write(0u); w.Write(new byte[] { 0, 2, 0, 0 });       // detail meshes: two triangles each
            w.Write(0u); w.Write(2u); w.Write(new byte[] { 0, 2, 0, 0 });
            // Each triangle is three indices into its polygon's own vertices plus a flags byte, so
            // (0,1,2) and (0,2,3) split each square into two triangles.
            w.Write(new byte[] { 0, 1, 2, 0, 0, 2, 3, 0, 0, 1, 2, 0, 0, 2, 3, 0 });

            // The stream is rewound so the readers start at the set header that was just written.
            stream.Position = 0;
            BinaryReader reader = new BinaryReader(stream);
            NavMeshSetHeader header = NavMeshSetHeader.Read(reader);
            dtNavMesh mesh = new dtNavMesh();
            Assert.False(dtStatus.dtStatusFailed(mesh.Init(header.parameters)));
            NavMeshTileHeader tileHeader = NavMeshTileHeader.Read(reader);
            uint tileRef;
            Assert.False(dtStatus.dtStatusFailed(mesh.addTile(reader, tileHeader.dataSize, (int)dtTileFlags.DT_TILE_FREE_DATA, tileHeader.tileRef, 0, out tileRef)));
            return mesh;
        }

        [Fact]
        public void PathCrossesBothPolygonsAndNoneLeavesTheMesh()
        {
            Detour detour = new Detour(TwoSquares());
            Vector3[] path = new Vector3[100];
            uint[] polyPath = new uint[100];
            int count;

            // Both squares lie in one plane and the goal is in view, so the path is just the
            // snapped start and the goal, with no corner at x = 1.
            Assert.True(detour.FindPath(new Vector3(0.5f, 0.2f, 0), new Vector3(1.5f, 0, 0.5f), path, polyPath, false, out count));
            Assert.Equal(new[] { new Vector3(0.5f, 0, 0), new Vector3(1.5f, 0, 0.5f) }, path[..count]);

            // x = 5 lies outside both squares (x 0..2), so there is no polygon to end on and both
            // calls fail.
            Assert.False(detour.FindPath(new Vector3(0.5f, 0, 0), new Vector3(5, 0, 0), path, polyPath, false, out count));
            Assert.False(detour.FindNearestPoly(new Vector3(5, 0, 0), false));
        }

        [Fact]
        public void ClosedDoorStopsThePathExceptInArenaMode()
        {
            Detour detour = new Detour(TwoSquares());
            Vector3[] path = new Vector3[100];
            uint[] polyPath = new uint[100];
            int count;
            // This closes B, the polygon nearest (1.5, 0, 0).
            Assert.True(detour.SetNearestPoly(new Vector3(1.5f, 0, 0), false, false));

            Assert.True(detour.FindPath(new Vector3(0.5f, 0, 0), new Vector3(1.5f, 0, 0), path, polyPath, false, out count));
            // Without arena mode the path stops at the shared edge x = 1. With arena mode (true)
            // it goes on into B and reaches the goal.
            Assert.Equal(new Vector3(1, 0, 0), path[count - 1]);
            Assert.True(detour.FindPath(new Vector3(0.5f, 0, 0), new Vector3(1.5f, 0, 0), path, polyPath, true, out count));
            Assert.Equal(new Vector3(1.5f, 0, 0), path[count - 1]);
        }
    }
}
