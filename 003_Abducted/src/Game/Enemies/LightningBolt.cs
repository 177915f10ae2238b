/*
 * Builds a new jagged path on every Update by splitting the segment from Source to Destination and
 * pushing each midpoint by a shrinking random amount. The path then becomes two triangle-strip
 * ribbons, turned sideways to face the camera. Update builds both vertex arrays first and swaps
 * them in under drawLock. Draw reads them under the same lock, so it always gets a matching pair.
 * Draw does nothing until Update has run once.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{
    /// <summary>
    /// A jagged bolt between two points, new each update, drawn as camera facing ribbons: a wide
    /// glow in the exterior colour and a thin core in the interior colour.
    /// </summary>
    class LightningBolt
    {
        Random random = new Random();

        public Vector3 Source;
        public Vector3 Destination;
        public LightningDescriptor LightningDescriptor;

        GraphicsDevice graphics;
        BasicEffect effect;
        Vector3[] points;
        VertexPositionColor[] exterior;
        VertexPositionColor[] interior;
        object drawLock = new object();

        public LightningBolt(GraphicsDevice graphics, ContentManager content, Vector3 source, Vector3 destination, LightningDescriptor descriptor)
        {
            this.graphics = graphics;
            Source = source;
            Destination = destination;
            LightningDescriptor = descriptor;
            effect = new BasicEffect(graphics);
            effect.VertexColorEnabled = true;
        }

        public void Update(TimeSpan ElapsedGameTime, Camera camera)
        {
            // The number of segments is 2 to the power Subdivisions: 5 gives 32 segments and 33
            // points, and 6 gives 64 segments.
            int segments = 1 << LightningDescriptor.Subdivisions;
            // The point array is kept between updates and is reallocated only when Subdivisions
            // changes.
            if (points == null || points.Length != segments + 1)
                points = new Vector3[segments + 1];

            points[0] = Source;
            points[segments] = Destination;
            // The first push is scaled by the bolt's length; a 100-unit bolt with deviation 0.15
            // gets up to 15 units.
            float jitter = LightningDescriptor.JitterDeviation * Vector3.Distance(Source, Destination);
            // Each pass halves step and fills the midpoints between points already placed: the
            // centre first, then the quarter points, and so on. With 32 segments, step runs 32,
            // 16, 8, 4, 2, which is five passes, and step 2 fills the last odd indices.
            for (int step = segments; step > 1; step /= 2)
            {
                for (int i = 0; i < segments; i += step)
                {
                    Vector3 middle = (points[i] + points[i + step]) / 2;
                    // Each component lies in -0.5..0.5, so after the multiplication by 2 * jitter,
                    // each axis moves by at most ±jitter.
                    Vector3 offset = new Vector3((float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f);
                    points[i + step / 2] = middle + offset * 2 * jitter;
                }
                // With a decay rate of 2, a 15-unit jitter becomes 7.5 for the next pass, then
                // 3.75, so the small kinks stay small.
                jitter /= LightningDescriptor.JitterDecayRate;
            }

            // Both ribbons are built outside the lock, so the lock is held only for the swap.
            VertexPositionColor[] newExterior = BuildRibbon(camera.CameraPosition, LightningDescriptor.ExteriorWidth, LightningDescriptor.ExteriorColor);
            VertexPositionColor[] newInterior = BuildRibbon(camera.CameraPosition, LightningDescriptor.InteriorWidth, LightningDescriptor.InteriorColor);
            lock (drawLock)
            {
                exterior = newExterior;
                interior = newInterior;
            }
        }

        VertexPositionColor[] BuildRibbon(Vector3 cameraPosition, float width, Color color)
        {
            VertexPositionColor[] vertices = new VertexPositionColor[points.Length * 2];
            for (int i = 0; i < points.Length; i++)
            {
                // The direction along the bolt is taken from the neighbouring points. The ends use
                // themselves in place of a missing neighbour; for example, point 0 uses points[1]
                // - points[0].
                Vector3 along = points[Math.Min(i + 1, points.Length - 1)] - points[Math.Max(i - 1, 0)];
                // A cross product with the direction to the camera gives a side vector at right
                // angles to both, so the ribbon faces the viewer. It is zero where the bolt points
                // straight at the camera. It is left unnormalised then, which collapses the
                // ribbon's width at that point.
                Vector3 side = Vector3.Cross(along, cameraPosition - points[i]);
                if (side != Vector3.Zero)
                    side.Normalize();
                // Left and right vertices alternate to form one triangle strip. With 33 points,
                // that is 66 vertices and 64 triangles, which is Length - 2 in Draw.
                vertices[i * 2] = new VertexPositionColor(points[i] - side * width / 2, color);
                vertices[i * 2 + 1] = new VertexPositionColor(points[i] + side * width / 2, color);
            }
            return vertices;
        }

        public void Draw(GameTime gameTime, float glow, Matrix world, Matrix view, Matrix projection)
        {
            VertexPositionColor[] outer, inner;
            lock (drawLock)
            {
                outer = exterior;
                inner = interior;
            }
            if (outer == null)
                return;

            // Additive blending makes the bolt glow. DepthRead hides it behind geometry without
            // writing depth. CullNone is needed because the strip's winding flips with the side
            // vector.
            graphics.BlendState = BlendState.Additive;
            graphics.DepthStencilState = DepthStencilState.DepthRead;
            graphics.RasterizerState = RasterizerState.CullNone;

            effect.World = world;
            effect.View = view;
            effect.Projection = projection;

            // glow fades only the wide outer ribbon; the core is always drawn at full alpha.
            effect.Alpha = glow;
            effect.CurrentTechnique.Passes[0].Apply();
            graphics.DrawUserPrimitives(PrimitiveType.TriangleStrip, outer, 0, outer.Length - 2);
            GameMgr.drawPrimitivesCount++;

            effect.Alpha = 1.0f;
            effect.CurrentTechnique.Passes[0].Apply();
            graphics.DrawUserPrimitives(PrimitiveType.TriangleStrip, inner, 0, inner.Length - 2);
            GameMgr.drawPrimitivesCount++;
        }
    }
}
