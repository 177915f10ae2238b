/*
 * A displacement mesh keeps its vertices plus dynamic vertex and index buffers.
 */
using Microsoft.Xna.Framework.Graphics;

namespace BSPLoader
{
    public class DisplacementMesh : BaseMesh
    {
        public DisplacementVertex[] Vertices;
        public DynamicVertexBuffer vertexBuffer;
        public DynamicIndexBuffer indexBuffer;
    }
}
