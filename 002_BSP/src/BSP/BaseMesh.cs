/*
 * Common data of a drawable mesh: triangle indices, the effect it draws with, its model info and a
 * bounding sphere, with MeshType telling brush from displacement.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BSPLoader
{
    public class BaseMesh
    {
        public enum MeshType
        {
            Brush,
            Displacement,
            Standard = Brush
        }

        public MeshType meshType;
        public int[] Indicies;
        public Effect Effect;
        public Level.ModelInfo Tag;
        public BoundingSphere Sphere;
        public int BrushModelType;  // 1: precipitation
        public bool Queued;
    }
}
