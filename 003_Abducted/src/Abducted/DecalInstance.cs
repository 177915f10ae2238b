/*
 * Builds the single textured quad that each decal instance draws and queues it for batched
 * drawing. InitDecal derives a tangent frame from the surface normal and lays a rectangle, sized
 * by the texture and textureScale, just off the surface. FillVertices then turns the rectangle's
 * corners into four vertices and six indices. The constructors colour the vertices from
 * LightMesh.ParseArray, and the GameLevel constructor also registers the quad's bounds for
 * collision. Draw only adds the instance to its parent Decal's queue, at most once per frame.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Abducted
{
    /// <summary>
    /// A 36-byte layout with position at 0, normal at 12, texture coordinate at 24 and packed
    /// colour at 32, matching the offsets declared below.
    /// </summary>
    public struct VertexPositionNormalTextureColor : IVertexType
    {
        Vector3 position;
        Vector3 normal;
        Vector2 textureCoordinate;
        Color color;

        public Vector3 Position
        {
            get { return position; }
            set { position = value; }
        }

        public Vector3 Normal
        {
            get { return normal; }
            set { normal = value; }
        }

        public Vector2 TextureCoordinate
        {
            get { return textureCoordinate; }
            set { textureCoordinate = value; }
        }

        public Color Color
        {
            get { return color; }
            set { color = value; }
        }

        VertexDeclaration IVertexType.VertexDeclaration
        {
            get { return VertexDeclaration; }
        }

        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration
        (
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
            new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
            new VertexElement(32, VertexElementFormat.Color, VertexElementUsage.Color, 0)
        );
    }

    class DecalInstance : BaseEntity
    {
        public VertexPositionNormalTextureColor[] Vertices;
        public short[] Indexes;
        /// <summary>
        /// Set by Draw and cleared by the parent Decal on commit or clear, so each instance is
        /// queued at most once per frame.
        /// </summary>
        public bool Queued;

        Vector3[] decalRect = new Vector3[4];
        Decal decal; // parent for all our decal instances

        /// <summary>
        /// Corners map to UVs as rect[1]→(0,0), rect[0]→(1,0), rect[3]→(0,1) and rect[2]→(1,1);
        /// without flip the triangles are 0-1-2 and 2-1-3, and flip reverses the winding of both.
        /// </summary>
        public void FillVertices(Vector3[] decalRect, bool flip, float scale, Vector3 normal)
        {
            Vector2 uv = new Vector2(0.0f, 0.0f);
            Vector2 uv1 = new Vector2(0.0f, 1.0f);
            Vector2 uv2 = new Vector2(1.0f, 0.0f);
            Vector2 uv3 = new Vector2(1.0f, 1.0f);

            for (int i = 0; i < 4; i++)
            {
                Vertices[i].Normal = normal;
                Vertices[i].Color = Color.White;
            }

            Vertices[3].Position = decalRect[1];
            Vertices[3].TextureCoordinate = uv;
            Vertices[2].Position = decalRect[0];
            Vertices[2].TextureCoordinate = uv2;
            Vertices[1].Position = decalRect[3];
            Vertices[1].TextureCoordinate = uv1;
            Vertices[0].Position = decalRect[2];
            Vertices[0].TextureCoordinate = uv3;

            if (flip)
            {
                Indexes[0] = 0;
                Indexes[1] = 2;
                Indexes[2] = 1;

                Indexes[3] = 1;
                Indexes[4] = 2;
                Indexes[5] = 3;
            }
            else
            {
                Indexes[0] = 0;
                Indexes[1] = 1;
                Indexes[2] = 2;

                Indexes[3] = 2;
                Indexes[4] = 1;
                Indexes[5] = 3;
            }
        }


        void InitDecal(Decal decal, Vector3 origin, Vector3 normal, Vector3[] scales, float textureScale)
        {
            this.decal = decal;

            entityType = (int)ModelEntity.EntityTypes.Decal;
            Vertices = new VertexPositionNormalTextureColor[4];
            Indexes = new short[6];

            normal.Normalize();

            Vector3 inVector, outVector;
            // Crossing with two axes and keeping the longer result avoids a zero vector when the
            // normal lies along one of them: for normal Up the first cross gives (1,0,0) and the
            // second gives zero, so outVector is (1,0,0) and inVector becomes (0,0,-1).
            Vector3 VN = Vector3.Cross(normal, Vector3.Backward);
            Vector3 VN1 = Vector3.Cross(normal, Vector3.Up);
            if (VN.Length() > VN1.Length())
            {
                outVector = VN;
            }
            else
            {
                outVector = VN1;
            }
            outVector.Normalize();

            inVector = Vector3.Cross(normal, outVector);
            inVector.Normalize();

            // Half extents are half of textureScale times the texture size, so textureScale 0.5 on
            // a 64×32 texture gives ±8 along inVector and ±16 along outVector, a 32×16 quad, and
            // every corner sits 2 units out along the normal.
            float tScale = textureScale / 2;

            decalRect[0] = origin + normal * 2 - inVector * tScale * decal.texture.Height -
                           outVector * tScale * decal.texture.Width;
            decalRect[1] = origin + normal * 2 - inVector * tScale * decal.texture.Height +
                           outVector * tScale * decal.texture.Width;

            decalRect[2] = origin + normal * 2 + inVector * tScale * decal.texture.Height -
                           outVector * tScale * decal.texture.Width;
            decalRect[3] = origin + normal * 2 + inVector * tScale * decal.texture.Height +
                           outVector * tScale * decal.texture.Width;

            FillVertices(decalRect, false, 1, normal);
        }


        public DecalInstance(GameLevel level, Decal decal, Vector3 origin, Vector3 normal, Vector3[] scales,
                             float textureScale)
        {
            InitDecal(decal, origin, normal, scales, textureScale);
            // One light colour per corner replaces the white set by FillVertices.
            var lm = LightMesh.ParseArray(origin, decalRect, normal, level);

            for (int i = 0; i < 4; i++)
            {
                Vertices[i].Color = new Color(lm.vertices[i]);
            }

            // Axis-aligned bounds of the four corners, registered with the level as a collision
            // entity.
            Vector3 min = Vector3.Min(Vector3.Min(decalRect[0], decalRect[1]), Vector3.Min(decalRect[2], decalRect[3]));
            Vector3 max = Vector3.Max(Vector3.Max(decalRect[0], decalRect[1]), Vector3.Max(decalRect[2], decalRect[3]));
            CollisionRoutines.AddCollisionEntity(level, 0, new BoundingBox(min, max), this);
        }


        /// <summary>
        /// Lighting here also takes the ambient colour, and no collision entity is registered.
        /// </summary>
        public DecalInstance(BSPLoader.Level level, Decal decal, Vector3 origin, Vector3 normal, Vector3[] scales,
                             float textureScale, Vector3 ambient)
        {
            InitDecal(decal, origin, normal, scales, textureScale);

            var lm = LightMesh.ParseArray(origin, decalRect, normal, level, ambient);

            for (int i = 0; i < 4; i++)
            {
                Vertices[i].Color = new Color(lm.vertices[i]);
            }
        }

        /// <summary>
        /// Only queues the instance; drawing happens in the parent Decal's batch after the commit
        /// and copy stages.
        /// </summary>
        public void Draw(int viewIndex, Camera camera, TimeSpan ElapsedGameTime)
        {
            if (!Queued)
            {
                decal.AddDrawList(viewIndex, this);
            }
            Queued = true;
        }
    }
}
