/*
 * Reads a binary polygon-mesh tile from a BinaryReader into classes that mirror the stream field
 * for field: a fixed 100-byte header, then arrays of polygons, links, detail records,
 * bounding-volume nodes and off-mesh connections. Each array type has a static Read that takes an
 * element count and the byte size of its section. It reads that many fixed-size records
 * (BinaryReader is little-endian) and then skips any leftover bytes, so the reader ends at the
 * start of the next section. Sections have to be read in the order they appear in the stream.
 */
using System.IO;
using Microsoft.Xna.Framework;

namespace Abducted
{
    /// <summary>
    /// Fields are read in declaration order, and the byte layout is fixed, so reordering fields
    /// here means reordering the reads in Read as well.
    /// </summary>
    class dtMeshHeader
    {
        public int magic;
        public int version;
        public int x;
        public int y;
        public int layer;
        public uint userId;
        public int polyCount;
        public int vertCount;
        public int maxLinkCount;
        public int detailMeshCount;
        public int detailVertCount;
        public int detailTriCount;
        public int bvNodeCount;
        public int offMeshConCount;
        public int offMeshBase;
        public float walkableHeight;
        public float walkableRadius;
        public float walkableClimb;
        public float[] bmin = new float[3];
        public float[] bmax = new float[3];
        public float bvQuantFactor;

        /// <summary>
        /// Consumes exactly Size bytes: 15 four-byte integers (60), three floats (12), two
        /// three-float bounds (24) and a final float (4) make 100. No field is checked, so any
        /// bytes produce a populated header.
        /// </summary>
        public static dtMeshHeader Read(BinaryReader reader)
        {
            dtMeshHeader header = new dtMeshHeader();
            header.magic = reader.ReadInt32();
            header.version = reader.ReadInt32();
            header.x = reader.ReadInt32();
            header.y = reader.ReadInt32();
            header.layer = reader.ReadInt32();
            header.userId = reader.ReadUInt32();
            header.polyCount = reader.ReadInt32();
            header.vertCount = reader.ReadInt32();
            header.maxLinkCount = reader.ReadInt32();
            header.detailMeshCount = reader.ReadInt32();
            header.detailVertCount = reader.ReadInt32();
            header.detailTriCount = reader.ReadInt32();
            header.bvNodeCount = reader.ReadInt32();
            header.offMeshConCount = reader.ReadInt32();
            header.offMeshBase = reader.ReadInt32();
            header.walkableHeight = reader.ReadSingle();
            header.walkableRadius = reader.ReadSingle();
            header.walkableClimb = reader.ReadSingle();
            for (int i = 0; i < 3; i++)
            {
                header.bmin[i] = reader.ReadSingle();
            }
            for (int i = 0; i < 3; i++)
            {
                header.bmax[i] = reader.ReadSingle();
            }
            header.bvQuantFactor = reader.ReadSingle();
            return header;
        }

        /// <summary>
        /// Must stay equal to the bytes Read consumes, which is the sum given above Read.
        /// </summary>
        public static int Size
        {
            get
            {
                return 100;
            }
        }
    }

    class dtPoly
    {
        /// <summary>
        /// Both arrays get DT_VERTS_PER_POLYGON entries when constructed. That static field
        /// initializer has already run before any instance exists, even though it is declared
        /// further down.
        /// </summary>
        public ushort[] verts = new ushort[DT_VERTS_PER_POLYGON];
        public ushort[] neis = new ushort[DT_VERTS_PER_POLYGON];
        public uint firstLink;
        public ushort flags;
        public byte vertCount;
        /// <summary>
        /// Packs two values into one byte: the low 6 bits hold the area (0–63) and the high 2 bits
        /// hold the type (0–3).
        /// </summary>
        public byte areaAndtype;
        /// <summary>
        /// These three fields are not part of the stream. Read sets index and enabled, and depth
        /// stays 0.
        /// </summary>
        public bool enabled; //extend
        public int index; //extend
        public int depth; //extend

        /// <summary>
        /// Keeps the type bits (mask 0xc0) and replaces the area bits. For example, 0x85 (type 2,
        /// area 5) with a = 10 becomes 0x80 | 0x0A = 0x8A. Bits of a above the sixth are dropped.
        /// </summary>
        public void setArea(byte a)
        {
            areaAndtype = (byte)((areaAndtype & 0xc0) | (a & 0x3f));
        }

        /// <summary>
        /// Keeps the area bits and shifts t into the top two bits. The byte cast discards anything
        /// above bit 7, so t = 5 (0x140 after the shift) stores type 1.
        /// </summary>
        public void setType(byte t)
        {
            areaAndtype = (byte)((areaAndtype & 0x3f) | (t << 6));
        }

        public byte getArea()
        {
            return (byte)(areaAndtype & 0x3f);
        }

        public byte getType()
        {
            return (byte)(areaAndtype >> 6);
        }

        public static int Size
        {
            get
            {
                // 4 for firstLink, plus 2 arrays × 6 entries × 2 bytes (24), plus flags (2), plus
                // vertCount and areaAndtype (2), gives 32 bytes. This matches what Read consumes
                // per polygon.
                return 4 + 2 * DT_VERTS_PER_POLYGON * 2 + 2 + 2; 
            }
        }

        /// <summary>
        /// Reads count records of Size bytes, numbering each by its position and enabling it. If
        /// size exceeds count × Size, the tail is read and discarded: for example, 10 polygons in a
        /// 336-byte section leave 16 bytes skipped. A size below count × Size causes no adjustment.
        /// </summary>
        public static dtPoly[] Read(BinaryReader reader, int count, int size)
        {
            dtPoly[] array = new dtPoly[count];
            int readSize = 0;
            for (int i = 0; i < count; i++)
            {
                array[i] = new dtPoly();
                array[i].index = i;
                array[i].enabled = true;
                array[i].firstLink = reader.ReadUInt32();
                for (int j = 0; j < DT_VERTS_PER_POLYGON; j++)
                {
                    array[i].verts[j] = reader.ReadUInt16();
                }
                for (int j = 0; j < DT_VERTS_PER_POLYGON; j++)
                {
                    array[i].neis[j] = reader.ReadUInt16();
                }
                array[i].flags = reader.ReadUInt16();
                array[i].vertCount = reader.ReadByte();
                array[i].areaAndtype = reader.ReadByte();
                readSize += dtPoly.Size;
            }
            if (readSize < size)
            {
                reader.ReadBytes(size - readSize);
            }
            return array;
        }

        /// <summary>
        /// Sets the stride of verts and neis. Changing it changes Size and the stream layout Read
        /// expects.
        /// </summary>
        static int DT_VERTS_PER_POLYGON = 6;
    }

    class dtLink
    {
        public uint reference;
        public uint next;
        public byte edge;
        public byte side;
        public byte bmin;
        public byte bmax;

        /// <summary>
        /// Follows the same section pattern as dtPoly.Read: count 12-byte records (two uints and
        /// four bytes), then any bytes up to size are skipped.
        /// </summary>
        public static dtLink[] Read(BinaryReader reader, int count, int size)
        {
            dtLink[] array = new dtLink[count];
            int readSize = 0;
            for (int i = 0; i < count; i++)
            {
                array[i] = new dtLink();
                array[i].reference = reader.ReadUInt32();
                array[i].next = reader.ReadUInt32();
                array[i].edge = reader.ReadByte();
                array[i].side = reader.ReadByte();
                array[i].bmin = reader.ReadByte();
                array[i].bmax = reader.ReadByte();
                readSize += dtLink.Size;
            }
            if (readSize < size)
            {
                reader.ReadBytes(size - readSize);
            }
            return array;
        }

        public static int Size
        {
            get
            {
                return 12;
            }
        }
    }

    class dtPolyDetail
    {
        public uint vertBase;
        public uint triBase;
        public byte vertCount;
        public byte triCount;

        /// <summary>
        /// Each record holds 10 bytes of data plus two bytes that are read and discarded, which
        /// keeps the 12-byte stride that Size reports.
        /// </summary>
        public static dtPolyDetail[] Read(BinaryReader reader, int count, int size)
        {
            dtPolyDetail[] array = new dtPolyDetail[count];
            int readSize = 0;
            for (int i = 0; i < count; i++)
            {
                array[i] = new dtPolyDetail();
                array[i].vertBase = reader.ReadUInt32();
                array[i].triBase = reader.ReadUInt32();
                array[i].vertCount = reader.ReadByte();
                array[i].triCount = reader.ReadByte();
                reader.ReadByte();
                reader.ReadByte();
                readSize += dtPolyDetail.Size;
            }
            if (readSize < size)
            {
                reader.ReadBytes(size - readSize);
            }
            return array;
        }

        public static int Size
        {
            get
            {
                return 12;
            }
        }
    }

    class dtBVNode
    {
        public ushort[] bmin = new ushort[3];
        public ushort[] bmax = new ushort[3];
        public int i;

        /// <summary>
        /// Each 16-byte node is six unsigned shorts (two 3-component bounds) followed by one int.
        /// Trailing section bytes are skipped as in the other readers.
        /// </summary>
        public static dtBVNode[] Read(BinaryReader reader, int count, int size)
        {
            dtBVNode[] array = new dtBVNode[count];
            int readSize = 0;
            for (int i = 0; i < count; i++)
            {
                array[i] = new dtBVNode();
                for (int j = 0; j < 3; j++)
                {
                    array[i].bmin[j] = reader.ReadUInt16();
                }
                for (int j = 0; j < 3; j++)
                {
                    array[i].bmax[j] = reader.ReadUInt16();
                }
                array[i].i = reader.ReadInt32();
                readSize += dtBVNode.Size;
            }
            if (readSize < size)
            {
                reader.ReadBytes(size - readSize);
            }
            return array;
        }

        public static int Size
        {
            get
            {
                return 16;
            }
        }
    }

    class dtOffMeshConnection
    {
        public float[] pos = new float[6];
        public float rad;
        public ushort poly;
        public byte flags;
        public byte side;
        public uint userId;

        /// <summary>
        /// Each 36-byte record is six floats (24), one float (4), a ushort (2), two single bytes
        /// (2) and a uint (4). Leftover section bytes are skipped afterwards.
        /// </summary>
        public static dtOffMeshConnection[] Read(BinaryReader reader, int count, int size)
        {
            dtOffMeshConnection[] array = new dtOffMeshConnection[count];
            int readSize = 0;
            for (int i = 0; i < count; i++)
            {
                array[i] = new dtOffMeshConnection();
                for (int j = 0; j < 6; j++)
                {
                    array[i].pos[j] = reader.ReadSingle();
                }
                array[i].rad = reader.ReadSingle();
                array[i].poly = reader.ReadUInt16();
                array[i].flags = reader.ReadByte();
                array[i].side = reader.ReadByte();
                array[i].userId = reader.ReadUInt32();
                readSize += dtOffMeshConnection.Size;
            }
            if (readSize < size)
            {
                reader.ReadBytes(size - readSize);
            }
            return array;
        }

        public static int Size
        {
            get
            {
                return 36;
            }
        }
    }
}
