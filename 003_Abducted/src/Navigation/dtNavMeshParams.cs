/*
 * Reads the mesh-wide parameters in order: origin as three floats, tile width and height, then the
 * tile and polygon maximums as 32-bit integers; dtNavMesh.Init sizes its slots and reference bits
 * from the two maximums.
 */
using System.IO;
using Microsoft.Xna.Framework;

namespace Abducted
{
    class dtNavMeshParams
    {
        public Vector3 orig;
        public float tileWidth;
        public float tileHeight;
        public int maxTiles;
        public int maxPolys;

        public static dtNavMeshParams Read(BinaryReader reader)
        {
            dtNavMeshParams parameters = new dtNavMeshParams();
            parameters.orig = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            parameters.tileWidth = reader.ReadSingle();
            parameters.tileHeight = reader.ReadSingle();
            parameters.maxTiles = reader.ReadInt32();
            parameters.maxPolys = reader.ReadInt32();
            return parameters;
        }
    }
}
