using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Abducted
{
    class dtMeshTile
    {
        public uint salt;
        public dtMeshHeader header;
        public Vector3[] verts;
        public dtPoly[] polys;
        public List<dtLink> links;      // built when the tile is added, not read from the data
        public dtPolyDetail[] detailMeshes;
        public Vector3[] detailVerts;
        public byte[] detailTris;       // 4 bytes a triangle: 3 vertex indices and edge flags
        public dtBVNode[] bvTree;
        public dtOffMeshConnection[] offMeshCons;
        public int flags;
    }
}
