/*
 * Reads a tile's header from a binary stream: its reference as an unsigned 32-bit integer, then
 * its data size as a signed one.
 */
using System.IO;

namespace Abducted
{
    class NavMeshTileHeader
    {
        public uint tileRef;
        public int dataSize;

        public static NavMeshTileHeader Read(BinaryReader reader)
        {
            NavMeshTileHeader header = new NavMeshTileHeader();
            header.tileRef = reader.ReadUInt32();
            header.dataSize = reader.ReadInt32();
            return header;
        }
    }
}
