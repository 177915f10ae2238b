/*
 * Reads the nav mesh set header from a binary stream: three 32-bit integers (magic, version, tile
 * count), then the mesh parameters through dtNavMeshParams.Read. None of the values are checked
 * here.
 */
using System.IO;

namespace Abducted
{
    class NavMeshSetHeader
    {
        public int magic;
        public int version;
        public int numTiles;
        public dtNavMeshParams parameters;

        public static NavMeshSetHeader Read(BinaryReader reader)
        {
            NavMeshSetHeader header = new NavMeshSetHeader();
            header.magic = reader.ReadInt32();
            header.version = reader.ReadInt32();
            header.numTiles = reader.ReadInt32();
            header.parameters = dtNavMeshParams.Read(reader);
            return header;
        }
    }
}
