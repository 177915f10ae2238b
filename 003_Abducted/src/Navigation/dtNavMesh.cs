/*
 * Holds a fixed array of tile slots and packs each polygon reference as salt, tile slot and
 * polygon index, with bit widths set once by Init from the maximum tile and polygon counts.
 * addTile must follow Init: it reads one tile's binary data into the chosen slot, then rebuilds
 * all links, first within the tile, then for its off-mesh connection ends, then across the shared
 * borders of each adjacent tile in both directions. Links live in each tile's list and form
 * per-polygon chains through firstLink and next. findNearestPolyInTile and closestPointOnPoly
 * answer point queries on one tile, and linkOffMeshEnd uses them to land connection ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;

namespace Abducted
{
    /// <summary>
    /// The tiles of a Detour navigation mesh, linked to each other. A polygon reference packs salt, tile index and polygon index.
    /// </summary>
    class dtNavMesh
    {
        /// <summary>
        /// The first field of every tile header must equal this value or addTile rejects the data.
        /// </summary>
        public const int DT_NAVMESH_MAGIC = 'D' << 24 | 'N' << 16 | 'A' << 8 | 'V';
        public const int DT_NAVMESH_VERSION = 7;
        /// <summary>
        /// Ends a polygon's link chain; firstLink holds it while the polygon has no links.
        /// </summary>
        public const uint DT_NULL_LINK = 0xffffffff;
        /// <summary>
        /// Set in an edge's neighbour entry when the edge lies on the tile border; the low bits
        /// then hold the side (0 to 7) instead of a 1-based polygon index.
        /// </summary>
        public const ushort DT_EXT_LINK = 0x8000;
        public const byte DT_POLYTYPE_OFFMESH_CONNECTION = 1;
        /// <summary>
        /// Bit in an off-mesh connection's flags that makes its far end link back as well.
        /// </summary>
        public const byte DT_OFFMESH_CON_BIDIR = 1;

        // side of the tile at (dx, dy) around a tile, indexed by (dy + 1) * 3 + dx + 1
        static readonly int[] neighbourSide = { 5, 6, 7, 4, -1, 0, 3, 2, 1 };

        /// <summary>
        /// Tile slots by index; null where no tile has been added.
        /// </summary>
        dtMeshTile[] m_tiles;
        /// <summary>
        /// Bit widths of the three parts of a polygon reference, from high bits to low: salt, tile
        /// slot, polygon.
        /// </summary>
        int m_saltBits;
        int m_tileBits;
        int m_polyBits;

        public uint Init(dtNavMeshParams parameters)
        {
            m_tiles = new dtMeshTile[parameters.maxTiles];
            // Example: maxTiles 100 and maxPolys 1000 round up to 128 and 1024, giving 7 tile
            // bits, 10 polygon bits and 15 salt bits.
            m_tileBits = System.Numerics.BitOperations.Log2(System.Numerics.BitOperations.RoundUpToPowerOf2((uint)parameters.maxTiles));
            m_polyBits = System.Numerics.BitOperations.Log2(System.Numerics.BitOperations.RoundUpToPowerOf2((uint)parameters.maxPolys));
            // Salt takes what the 32-bit reference has left, capped at 31 bits.
            m_saltBits = Math.Min(31, 32 - m_tileBits - m_polyBits);
            // Fewer than 10 salt bits, i.e. tile and polygon bits over 22 together, is rejected.
            if (m_saltBits < 10)
                return dtStatus.DT_FAILURE | dtStatus.DT_INVALID_PARAM;
            return dtStatus.DT_SUCCESS;
        }

        /// <summary>
        /// Reads one tile's data and puts it in slot tileIndex with the salt of lastRef, then links it to the tiles around it.
        /// </summary>
        public uint addTile(BinaryReader reader, int dataSize, int flags, uint lastRef, uint tileIndex, out uint result)
        {
            result = 0;
            // Exactly dataSize bytes are copied into a stream of their own, so the outer reader
            // moves past the tile even when the tile is rejected below.
            BinaryReader data = new BinaryReader(new MemoryStream(reader.ReadBytes(dataSize)));
            dtMeshHeader header = dtMeshHeader.Read(data);
            if (header.magic != DT_NAVMESH_MAGIC)
                return dtStatus.DT_FAILURE | dtStatus.DT_WRONG_MAGIC;
            if (header.version != DT_NAVMESH_VERSION)
                return dtStatus.DT_FAILURE | dtStatus.DT_WRONG_VERSION;

            dtMeshTile tile = new dtMeshTile();
            tile.header = header;
            tile.flags = flags;
            // Extracts the salt bits of lastRef; getPolyRefBase puts them back in the same
            // position.
            tile.salt = (lastRef >> (m_polyBits + m_tileBits)) & ((1u << m_saltBits) - 1);
            // Sections must be read in the stored order: vertices, polygons, links, detail meshes,
            // detail vertices, detail triangles, BV nodes, off-mesh connections.
            tile.verts = ReadVectors(data, header.vertCount);
            tile.polys = dtPoly.Read(data, header.polyCount, dtPoly.Size * header.polyCount);
            // Stored links are skipped; the list starts empty and every link is rebuilt below.
            data.ReadBytes(dtLink.Size * header.maxLinkCount);
            tile.links = new List<dtLink>(header.maxLinkCount);
            tile.detailMeshes = dtPolyDetail.Read(data, header.detailMeshCount, dtPolyDetail.Size * header.detailMeshCount);
            tile.detailVerts = ReadVectors(data, header.detailVertCount);
            // Four bytes a detail triangle; closestPointOnPoly reads the first three as vertex
            // indices.
            tile.detailTris = data.ReadBytes(4 * header.detailTriCount);
            tile.bvTree = dtBVNode.Read(data, header.bvNodeCount, dtBVNode.Size * header.bvNodeCount);
            tile.offMeshCons = dtOffMeshConnection.Read(data, header.offMeshConCount, dtOffMeshConnection.Size * header.offMeshConCount);

            int index = (int)tileIndex;
            // Stored before linking because the link helpers look tiles up by slot.
            m_tiles[index] = tile;
            uint polyBase = getPolyRefBase(index);

            // links inside the tile
            foreach (dtPoly poly in tile.polys)
            {
                // Resets the chain so addLink's prepending starts from an empty list.
                poly.firstLink = DT_NULL_LINK;
                if (poly.getType() == DT_POLYTYPE_OFFMESH_CONNECTION)
                    continue;
                // Walking edges from last to first while addLink prepends leaves the internal
                // links in ascending edge order.
                for (int j = poly.vertCount - 1; j >= 0; j--)
                {
                    // A non-zero entry without the border bit is a 1-based polygon index in this
                    // tile, hence the minus one; zero means no neighbour.
                    if (poly.neis[j] != 0 && (poly.neis[j] & DT_EXT_LINK) == 0)
                        addLink(tile, poly, polyBase | (uint)(poly.neis[j] - 1), (byte)j, 0xff, 0, 255);
                }
            }
            // Side 0xff marks a connection whose far end lies in this same tile, so both ends are
            // linked here; otherwise the far end waits for the neighbour on con.side.
            foreach (dtOffMeshConnection con in tile.offMeshCons)
            {
                // The start end always links both ways to the polygon it lands on.
                linkOffMeshEnd(index, con, 0, index, true);
                if (con.side == 0xff)
                    linkOffMeshEnd(index, con, 1, index, (con.flags & DT_OFFMESH_CON_BIDIR) != 0);
            }

            // links to the tiles around
            for (int i = 0; i < m_tiles.Length; i++)
            {
                dtMeshTile other = m_tiles[i];
                // An empty slot gives 2, which the range test skips, as it skips the new tile
                // itself and any tile at the same grid cell.
                int dx = other == null ? 2 : other.header.x - header.x;
                int dy = other == null ? 2 : other.header.y - header.y;
                if (Math.Abs(dx) > 1 || Math.Abs(dy) > 1 || (dx == 0 && dy == 0))
                    continue;
                // Example: a tile one step along +x (dx 1, dy 0) gives index 5, side 0, and
                // opposite side 4.
                int side = neighbourSide[(dy + 1) * 3 + dx + 1];
                int opposite = (side + 4) & 7;
                // Links go both ways: this tile's border edges to the neighbour's, then the
                // neighbour's back to this tile's.
                connectExtLinks(index, i, side);
                connectExtLinks(i, index, opposite);
                // Connections in either tile whose far end points toward the other are landed now,
                // each linking back when bidirectional.
                foreach (dtOffMeshConnection con in tile.offMeshCons)
                    if (con.side == side)
                        linkOffMeshEnd(index, con, 1, i, (con.flags & DT_OFFMESH_CON_BIDIR) != 0);
                foreach (dtOffMeshConnection con in other.offMeshCons)
                    if (con.side == opposite)
                        linkOffMeshEnd(i, con, 1, index, (con.flags & DT_OFFMESH_CON_BIDIR) != 0);
            }

            // Reference of polygon 0 of the new tile; OR in a polygon index for the others.
            result = polyBase;
            return dtStatus.DT_SUCCESS;
        }

        public int getMaxTiles()
        {
            return m_tiles.Length;
        }

        public dtMeshTile getTile(int i)
        {
            return m_tiles[i];
        }

        public uint getPolyRefBase(int tileIndex)
        {
            // Example: salt 1, slot 3, 7 tile bits, 10 polygon bits gives 1<<17 | 3<<10 = 134144;
            // polygon 5 of that tile is 134149.
            return (m_tiles[tileIndex].salt << (m_polyBits + m_tileBits)) | ((uint)tileIndex << m_polyBits);
        }

        public void getTileAndPolyByRefUnsafe(uint reference, out dtMeshTile tile, out dtPoly poly)
        {
            // Masks out slot and polygon index only; the salt is not compared, so the reference
            // must point at a filled slot.
            tile = m_tiles[(reference >> m_polyBits) & ((1u << m_tileBits) - 1)];
            poly = tile.polys[reference & ((1u << m_polyBits) - 1)];
        }

        /// <summary>
        /// The polygon of the tile (no off-mesh connection) passing the filter whose closest point is nearer to center
        /// than nearestDistSqr, within extents; 0 if none. Updates nearestDistSqr and nearestPt.
        /// </summary>
        public uint findNearestPolyInTile(int tileIndex, Vector3 center, Vector3 extents, Func<uint, dtMeshTile, dtPoly, bool> filter,
                                          ref float nearestDistSqr, ref Vector3 nearestPt)
        {
            dtMeshTile tile = m_tiles[tileIndex];
            uint polyBase = getPolyRefBase(tileIndex);
            uint nearest = 0;
            // Query box around center; polygons whose vertex bounds miss it are not measured.
            Vector3 qmin = center - extents;
            Vector3 qmax = center + extents;
            foreach (dtPoly poly in tile.polys)
            {
                uint reference = polyBase | (uint)poly.index;
                if (poly.getType() == DT_POLYTYPE_OFFMESH_CONNECTION || !filter(reference, tile, poly))
                    continue;
                Vector3 bmin = tile.verts[poly.verts[0]];
                Vector3 bmax = bmin;
                for (int j = 1; j < poly.vertCount; j++)
                {
                    bmin = Vector3.Min(bmin, tile.verts[poly.verts[j]]);
                    bmax = Vector3.Max(bmax, tile.verts[poly.verts[j]]);
                }
                if (bmin.X > qmax.X || bmax.X < qmin.X || bmin.Y > qmax.Y || bmax.Y < qmin.Y || bmin.Z > qmax.Z || bmax.Z < qmin.Z)
                    continue;
                Vector3 pt = closestPointOnPoly(tile, poly, center);
                float d = Vector3.DistanceSquared(center, pt);
                // Strictly smaller, so on a tie the first polygon found is kept; the incoming
                // nearestDistSqr bounds the search, so a caller can pass the best distance from an
                // earlier call.
                if (d < nearestDistSqr)
                {
                    nearestDistSqr = d;
                    nearestPt = pt;
                    nearest = reference;
                }
            }
            return nearest;
        }

        /// <summary>
        /// The point on the polygon nearest to pos: pos at the surface's height when it is above the polygon, else on its boundary.
        /// </summary>
        public Vector3 closestPointOnPoly(dtMeshTile tile, dtPoly poly, Vector3 pos)
        {
            int nv = poly.vertCount;
            bool inside = false;
            float nearest = float.MaxValue;
            Vector3 result = pos;
            // Crossing-number test in the XZ plane toggles inside each time an edge straddles
            // pos.Z with the crossing to the right of pos; the same loop keeps the nearest point
            // on any edge.
            for (int i = 0, j = nv - 1; i < nv; j = i++)
            {
                Vector3 vi = tile.verts[poly.verts[i]];
                Vector3 vj = tile.verts[poly.verts[j]];
                if ((vi.Z > pos.Z) != (vj.Z > pos.Z) && pos.X < (vj.X - vi.X) * (pos.Z - vi.Z) / (vj.Z - vi.Z) + vi.X)
                    inside = !inside;
                float dx = vi.X - vj.X, dz = vi.Z - vj.Z;
                // Projects pos onto edge j to i, clamped to its ends. Example: vj (0,0,0), vi
                // (2,0,0), pos (1,5,3) gives t 0.5, point (1,0,0), squared distance 9; Y plays no
                // part in the distance.
                float t = MathF.Max(0, MathF.Min(1, ((pos.X - vj.X) * dx + (pos.Z - vj.Z) * dz) / (dx * dx + dz * dz)));
                Vector3 p = Vector3.Lerp(vj, vi, t);
                float d = (p.X - pos.X) * (p.X - pos.X) + (p.Z - pos.Z) * (p.Z - pos.Z);
                if (d < nearest)
                {
                    nearest = d;
                    result = p;
                }
            }
            // Outside the polygon the nearest edge point is the answer, with the edge's own
            // height.
            if (!inside)
                return result;

            // height from the detail triangle under pos
            dtPolyDetail pd = tile.detailMeshes[poly.index];
            // Finds the detail triangle containing pos in XZ and lifts pos to its plane; if none
            // contains it, pos keeps its height.
            for (int k = 0; k < pd.triCount; k++)
            {
                int t = (int)(pd.triBase + k) * 4;
                Vector3 a = detailVert(tile, poly, pd, tile.detailTris[t]);
                Vector3 v0 = detailVert(tile, poly, pd, tile.detailTris[t + 2]) - a;
                Vector3 v1 = detailVert(tile, poly, pd, tile.detailTris[t + 1]) - a;
                // 2D cross product of the two edges; near zero means a degenerate triangle, which
                // is skipped.
                float denom = v0.X * v1.Z - v0.Z * v1.X;
                if (Math.Abs(denom) < 1e-6f)
                    continue;
                // u and v weight the third and second vertices; the small tolerance accepts points
                // on shared edges.
                float u = ((pos.X - a.X) * v1.Z - (pos.Z - a.Z) * v1.X) / denom;
                float v = (v0.X * (pos.Z - a.Z) - v0.Z * (pos.X - a.X)) / denom;
                if (u >= -1e-4f && v >= -1e-4f && u + v <= 1 + 1e-4f)
                {
                    pos.Y = a.Y + v0.Y * u + v1.Y * v;
                    break;
                }
            }
            return pos;
        }

        static Vector3 detailVert(dtMeshTile tile, dtPoly poly, dtPolyDetail pd, byte index)
        {
            // Indices below the polygon's vertex count name polygon vertices; the rest are offset
            // into the detail vertices. Example: 4 polygon vertices, index 6, vertBase 10 reads
            // detailVerts[12].
            return index < poly.vertCount ? tile.verts[poly.verts[index]] : tile.detailVerts[pd.vertBase + index - poly.vertCount];
        }

        static Vector3[] ReadVectors(BinaryReader reader, int count)
        {
            Vector3[] array = new Vector3[count];
            for (int i = 0; i < count; i++)
                array[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            return array;
        }

        static void addLink(dtMeshTile tile, dtPoly poly, uint reference, byte edge, byte side, byte bmin, byte bmax)
        {
            dtLink link = new dtLink();
            link.reference = reference;
            link.edge = edge;
            link.side = side;
            link.bmin = bmin;
            link.bmax = bmax;
            // Prepends: the new link points at the old head and becomes the head by its index in
            // tile.links.
            link.next = poly.firstLink;
            poly.firstLink = (uint)tile.links.Count;
            tile.links.Add(link);
        }

        /// <summary>
        /// Links the border edges of one tile on the given side to the overlapping border edges of the other tile.
        /// </summary>
        void connectExtLinks(int tileIndex, int targetIndex, int side)
        {
            dtMeshTile tile = m_tiles[tileIndex];
            dtMeshTile target = m_tiles[targetIndex];
            uint targetBase = getPolyRefBase(targetIndex);
            // The neighbour marks its matching border edges with the opposite side.
            ushort targetNei = (ushort)(DT_EXT_LINK | ((side + 4) & 7));
            // For sides 0 and 4 edges are compared by their Z span, for the other sides by their X
            // span.
            bool alongZ = side == 0 || side == 4;
            foreach (dtPoly poly in tile.polys)
            {
                for (int j = 0; j < poly.vertCount; j++)
                {
                    if (poly.neis[j] != (DT_EXT_LINK | side))
                        continue;
                    Vector3 va = tile.verts[poly.verts[j]];
                    Vector3 vb = tile.verts[poly.verts[(j + 1) % poly.vertCount]];
                    float a0 = alongZ ? va.Z : va.X, a1 = alongZ ? vb.Z : vb.X;
                    foreach (dtPoly other in target.polys)
                    {
                        for (int k = 0; k < other.vertCount; k++)
                        {
                            if (other.neis[k] != targetNei)
                                continue;
                            Vector3 wa = target.verts[other.verts[k]];
                            Vector3 wb = target.verts[other.verts[(k + 1) % other.vertCount]];
                            float b0 = alongZ ? wa.Z : wa.X, b1 = alongZ ? wb.Z : wb.X;
                            // Overlap of the two spans; under 0.02 units counts as touching, not
                            // shared.
                            float lo = Math.Max(Math.Min(a0, a1), Math.Min(b0, b1));
                            float hi = Math.Min(Math.Max(a0, a1), Math.Max(b0, b1));
                            if (hi - lo < 0.02f)
                                continue;
                            float mid = (lo + hi) / 2;
                            // Heights of both edges at the middle of the overlap must differ by at
                            // most twice walkableClimb.
                            float ya = MathHelper.Lerp(va.Y, vb.Y, (mid - a0) / (a1 - a0));
                            float yb = MathHelper.Lerp(wa.Y, wb.Y, (mid - b0) / (b1 - b0));
                            if (Math.Abs(ya - yb) > 2 * tile.header.walkableClimb)
                                continue;
                            // The overlap as fractions along edge j, stored as 0 to 255. Example:
                            // edge 0..10 against 4..12 overlaps 4..10, giving bmin 102 and bmax
                            // 255.
                            float tmin = Math.Clamp((lo - a0) / (a1 - a0), 0, 1);
                            float tmax = Math.Clamp((hi - a0) / (a1 - a0), 0, 1);
                            addLink(tile, poly, targetBase | (uint)other.index, (byte)j, (byte)side,
                                (byte)(Math.Min(tmin, tmax) * 255), (byte)(Math.Max(tmin, tmax) * 255));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Links an end of an off-mesh connection (0 start, 1 end) to the nearest polygon of the target tile:
        /// connection to polygon, and polygon to connection when back is set.
        /// </summary>
        void linkOffMeshEnd(int tileIndex, dtOffMeshConnection con, int end, int targetIndex, bool back)
        {
            dtMeshTile tile = m_tiles[tileIndex];
            dtMeshTile target = m_tiles[targetIndex];
            // pos holds six floats, start then end.
            Vector3 p = new Vector3(con.pos[end * 3], con.pos[end * 3 + 1], con.pos[end * 3 + 2]);
            // Search box: the connection radius across, the target's walkableClimb up and down.
            Vector3 extents = new Vector3(con.rad, target.header.walkableClimb, con.rad);
            float nearestDistSqr = float.MaxValue;
            Vector3 nearestPt = p;
            // Accepts every polygon; off-mesh polygons are still excluded inside
            // findNearestPolyInTile.
            uint landRef = findNearestPolyInTile(targetIndex, p, extents, (r, t, poly) => true, ref nearestDistSqr, ref nearestPt);
            // An end with no polygon in reach gets no link.
            if (landRef == 0)
                return;
            // The edge field holds which end (0 or 1) the link leaves from.
            addLink(tile, tile.polys[con.poly], landRef, (byte)end, 0xff, 0, 255);
            if (back)
            {
                dtMeshTile landTile;
                dtPoly landPoly;
                getTileAndPolyByRefUnsafe(landRef, out landTile, out landPoly);
                // The return link goes into the landing tile's list, which may belong to a
                // different tile than the connection.
                addLink(landTile, landPoly, getPolyRefBase(tileIndex) | con.poly, 0xff, 0xff, 0, 255);
            }
        }
    }
}
