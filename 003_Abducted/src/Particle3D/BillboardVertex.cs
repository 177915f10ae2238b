/*
 * Describes one corner of a particle or sprite quad for the GPU; the VertexDeclaration below gives
 * the byte layout the effect reads, and IVertexType passes it on to vertex buffers and draw calls.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Particle3D
{
    /// <summary>
    /// Vertex of a particle or sprite quad.
    /// </summary>
    public struct BillboardVertex : IVertexType
    {
        /// <summary>
        /// The offsets in VertexDeclaration assume these fields in this order, so reordering or
        /// inserting one shifts what the shader receives.
        /// </summary>
        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 TextureCoordinate;
        public Color Color;
        public float Time;
        public float SpriteSize;
        public float Rotation;
        public float Frame;
        public float AlphaValue;

        /// <summary>
        /// Color packs into 4 bytes at 32, so the five floats sit at 36 to 52 as texture coordinate
        /// usages 1 to 5, giving a 56-byte vertex.
        /// </summary>
        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration
        (
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
            new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
            new VertexElement(32, VertexElementFormat.Color, VertexElementUsage.Color, 0),
            new VertexElement(36, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 1),
            new VertexElement(40, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 2),
            new VertexElement(44, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 3),
            new VertexElement(48, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 4),
            new VertexElement(52, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 5)
        );

        VertexDeclaration IVertexType.VertexDeclaration
        {
            get { return VertexDeclaration; }
        }
    }
}
