/*
 * A brush mesh stores its BrushVertex data beside the base indices.
 */
namespace BSPLoader
{
    public class BrushMesh : BaseMesh
    {
        public BrushVertex[] Vertices;
    }
}
