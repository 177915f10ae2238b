/*
 * Draws an axis-aligned, textured rectangle as two indexed triangles, using the graphics device
 * stored by LoadContent. LoadContent must run before Render, because it stores the device and
 * builds the four vertices and six indices that Render reuses. Render only rewrites the X and Y of
 * those vertices on each call, so Z stays 0 and the texture coordinates never change.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Abducted
{
    class QuadRenderComponent
    {
    VertexPositionTexture[] verts;
    GraphicsDevice graphics;
    short[] ib;

    public void LoadContent(GraphicsDevice graphics)
    {
        this.graphics = graphics;
        // Create your vertex data.
        verts = new VertexPositionTexture[4] 
        {
                new VertexPositionTexture(new Vector3(0, 0, 0), new Vector2(1, 1)),
                new VertexPositionTexture(new Vector3(0, 0, 0), new Vector2(0, 1)),
                new VertexPositionTexture(new Vector3(0, 0, 0), new Vector2(0, 0)),
                new VertexPositionTexture(new Vector3(0, 0, 0), new Vector2(1, 0))
        };

        // Create your index data
        ib = new short[6] { 0, 1, 2, 2, 3, 0};

    }
    /// <summary>
    /// v1 and v2 are opposite corners. v1 maps to U=0 and V=1, and v2 to U=1 and V=0. For example,
    /// v1=(-1,-1) and v2=(1,1) give vertex 0 at (1,-1) with UV (1,1) and vertex 2 at (-1,1) with UV
    /// (0,0). Indices 0,1,2 and 2,3,0 split the quad along the diagonal from vertex 0 to vertex 2.
    /// </summary>
    public void Render(Vector2 v1, Vector2 v2)
    {
        verts[0].Position.X = v2.X;
        verts[0].Position.Y = v1.Y;
        verts[1].Position.X = v1.X;
        verts[1].Position.Y = v1.Y;
        verts[2].Position.X = v1.X;
        verts[2].Position.Y = v2.Y;
        verts[3].Position.X = v2.X;
        verts[3].Position.Y = v2.Y;
        // Counts one draw call per rendered quad in the shared statistic.
        GameMgr.drawPrimitivesCount++;
        graphics.DrawUserIndexedPrimitives<VertexPositionTexture>(PrimitiveType.TriangleList, verts, 0, 4, ib, 0, 2);
    }
    }
}
