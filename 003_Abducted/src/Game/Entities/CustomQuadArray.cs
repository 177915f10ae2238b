/*
 * Holds a fixed number of textured quads in one vertex array with an index list built once, and
 * draws them all with a single indexed call for each effect pass. LoadContent must run before
 * Draw, because Draw reads the texture and effect it loads. FillVertices can reposition any quad
 * between draws. Draw switches the device to additive blending with depth read but no depth write,
 * so the quads brighten what lies behind them and do not hide geometry drawn after them.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{
    /// <summary>
    /// A set of textured quads filled one by one and drawn in one call (the layers of a beam).
    /// </summary>
    class CustomQuadArray
    {
        GraphicsDevice graphics;
        VertexPositionNormalTexture[] vertices;
        short[] indexes;
        Texture2D texture;
        Effect quadEffect;

        public CustomQuadArray(GraphicsDevice graphics, int quadCount)
        {
            this.graphics = graphics;
            // Each quad owns four consecutive vertices, which match rect[0..3] in FillVertices.
            vertices = new VertexPositionNormalTexture[quadCount * 4];
            indexes = new short[quadCount * 6];
            for (int i = 0; i < quadCount; i++)
            {
                // Each quad is split into triangles (0,1,2) and (2,1,3), which share the edge
                // between corners 1 and 2. For quad 2 the indexes are 8,9,10,10,9,11. Vertex
                // numbers are stored as short, so quadCount * 4 must stay within short's range.
                indexes[i * 6] = (short)(i * 4);
                indexes[i * 6 + 1] = (short)(i * 4 + 1);
                indexes[i * 6 + 2] = (short)(i * 4 + 2);
                indexes[i * 6 + 3] = (short)(i * 4 + 2);
                indexes[i * 6 + 4] = (short)(i * 4 + 1);
                indexes[i * 6 + 5] = (short)(i * 4 + 3);
            }
        }

        public void LoadContent(string textureName, ContentManager content, string effectName)
        {
            texture = content.Load<Texture2D>(textureName);
            quadEffect = content.Load<Effect>(effectName);
        }

        /// <summary>
        /// Sets quad number index to the corners rect[0..3] (start left/right, end left/right);
        /// the texture runs size.X / 200 times along it and size.Y across, shifted by offset.
        /// </summary>
        public void FillVertices(Vector3[] rect, int index, Vector2 size, Vector2 offset)
        {
            // u runs along the quad from start to end and v runs across it. For example, size.X
            // 400 with offset.X 0.25 gives u from -0.25 to 1.75, so the texture repeats twice.
            // Raising offset.X slides the texture toward the end.
            float u0 = -offset.X;
            float u1 = u0 + size.X / 200f;
            int v = index * 4;
            // Corners 0 and 1 share u0 and corners 2 and 3 share u1. Corners 1 and 3 get offset.Y
            // + size.Y for v. Every normal is Up whatever the quad's orientation.
            vertices[v] = new VertexPositionNormalTexture(rect[0], Vector3.Up, new Vector2(u0, offset.Y));
            vertices[v + 1] = new VertexPositionNormalTexture(rect[1], Vector3.Up, new Vector2(u0, offset.Y + size.Y));
            vertices[v + 2] = new VertexPositionNormalTexture(rect[2], Vector3.Up, new Vector2(u1, offset.Y));
            vertices[v + 3] = new VertexPositionNormalTexture(rect[3], Vector3.Up, new Vector2(u1, offset.Y + size.Y));
        }

        public void Draw(Camera camera)
        {
            // Additive blending makes the result independent of the order in which the quads
            // overlap. CullNone shows both faces. LinearWrap tiles the u values that fall outside
            // 0..1.
            graphics.DepthStencilState = DepthStencilState.DepthRead;
            graphics.BlendState = BlendState.Additive;
            graphics.RasterizerState = RasterizerState.CullNone;
            graphics.SamplerStates[0] = SamplerState.LinearWrap;

            quadEffect.Parameters["World"].SetValue(Matrix.Identity);
            quadEffect.Parameters["View"].SetValue(camera.View);
            quadEffect.Parameters["Projection"].SetValue(camera.Projection);
            quadEffect.Parameters["DiffuseTexture"].SetValue(texture);

            foreach (EffectPass pass in quadEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                ++GameMgr.drawPrimitivesCount;
                // Every slot is drawn, including quads never filled. Those keep all-zero positions
                // and collapse to invisible triangles. The primitive count is quadCount * 2.
                graphics.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, vertices, 0, vertices.Length, indexes, 0, indexes.Length / 3);
            }
        }
    }
}
