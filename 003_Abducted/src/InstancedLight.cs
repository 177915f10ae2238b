/*
 * Queues point lights and draws them with hardware instancing, using one copy of the base model
 * per light, in a lighting pass that reads color, normal and depth render targets. Reset is called
 * before a frame's lights are queued. Draw packs one light's radius, position, color and intensity
 * into a matrix. InstancedDraw then renders the queued lights. Lights are split into two lists by
 * whether the camera lies inside the light's radius, and each list is drawn with its own cull
 * mode. The instance buffer, its vertex layout and the effect field come from InstancedModel.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace Abducted
{
    class InstancedLight : InstancedModel
    {
        /// <summary>
        /// Slot indices into pointLightEffects; MaxEffects is the number of slots and sizes that
        /// array.
        /// </summary>
        public static class PointLightEffectNames
        {
            public const int colorMap = 0;
            public const int normalMap = 1;
            public const int depthMap = 2;
            public const int World = 3;
            public const int View = 4;
            public const int Projection = 5;
            public const int lightPosition = 6;
            public const int Color = 7;
            public const int lightRadius = 8;
            public const int lightIntensity = 9;
            public const int cameraPosition = 10;
            public const int InvertViewProjection = 11;
            public const int halfPixel = 12;
            public const int MaxEffects = 13;
        };

        VertexBufferBinding[] VertexBuffers = new VertexBufferBinding[2];

        public int count;
        /// <summary>
        /// Number of lights queued this frame in each list. The cw list holds lights whose radius
        /// contains the camera, and the ccw list holds all others.
        /// </summary>
        public int drawCountcw, drawCountccw;

        /// <summary>
        /// Per-instance data for the two lists, each of length count. Only the first drawCount
        /// entries of each list are filled for the current frame.
        /// </summary>
        public Matrix[] instanceTransformsccw, instanceTransformscw;
        public EffectParameter[] pointLightEffects = new EffectParameter[(int)PointLightEffectNames.MaxEffects];
        public Model BaseModel;
        public EffectTechnique HardwareInstancingTechnique;

        /// <summary>
        /// count caps how many lights each list can hold and sets the minimum size of the instance
        /// buffer.
        /// </summary>
        public InstancedLight(GraphicsDevice graphics, Model model, Effect pointLightEffect, int count)
            : base(graphics)
        {
            this.BaseModel = model;
            this.globalEffect = pointLightEffect;
            this.count = count;

            // Looks up each shader parameter once by name, so the draw code can set it by slot.
            pointLightEffects[(int)PointLightEffectNames.colorMap] = pointLightEffect.Parameters["colorMap"];
            pointLightEffects[(int)PointLightEffectNames.normalMap] = pointLightEffect.Parameters["normalMap"];
            pointLightEffects[(int)PointLightEffectNames.depthMap] = pointLightEffect.Parameters["depthMap"];
            pointLightEffects[(int)PointLightEffectNames.World] = pointLightEffect.Parameters["World"];
            pointLightEffects[(int)PointLightEffectNames.View] = pointLightEffect.Parameters["View"];
            pointLightEffects[(int)PointLightEffectNames.Projection] = pointLightEffect.Parameters["Projection"];
            pointLightEffects[(int)PointLightEffectNames.lightPosition] = pointLightEffect.Parameters["lightPosition"];
            pointLightEffects[(int)PointLightEffectNames.Color] = pointLightEffect.Parameters["Color"];
            pointLightEffects[(int)PointLightEffectNames.lightRadius] = pointLightEffect.Parameters["lightRadius"];
            pointLightEffects[(int)PointLightEffectNames.lightIntensity] = pointLightEffect.Parameters["lightIntensity"];
            pointLightEffects[(int)PointLightEffectNames.cameraPosition] = pointLightEffect.Parameters["cameraPosition"];
            pointLightEffects[(int)PointLightEffectNames.InvertViewProjection] = pointLightEffect.Parameters["InvertViewProjection"];
            pointLightEffects[(int)PointLightEffectNames.halfPixel] = pointLightEffect.Parameters["halfPixel"];

            HardwareInstancingTechnique = pointLightEffect.Techniques["HardwareInstancing"];
        }

        public void Reset()
        {
            // The arrays are allocated on the first call only and then reused. Later calls just
            // zero the counters, leaving old entries to be overwritten.
            if (instanceTransformsccw == null) instanceTransformsccw = new Matrix[count];
            if (instanceTransformscw == null) instanceTransformscw = new Matrix[count];

            drawCountcw = drawCountccw = 0;
        }

        public void Draw(Camera camera, Vector3 lightPosition, Vector3 color, float lightRadius, float lightIntensity)
        {
            // Draw only queues the light; nothing is rendered until InstancedDraw runs.
            float distance = Vector3.Distance(camera.CameraPosition, lightPosition);

            // Lights whose radius contains the camera go to the list drawn with CullClockwise, and
            // the others to the CullCounterClockwise list, so the two lists render opposite faces
            // of the light model. For example, radius 5, a light at (10,2,3) and a camera at
            // (12,2,3) give a distance of 2, so the light joins the clockwise list.
            if (distance < lightRadius)
            {          
                // A full list drops the light silently. Reset must have run first, or the array is
                // null.
                if (drawCountcw >= instanceTransformscw.Length)
                        return;

                // The diagonal holds the radius as a uniform scale and the bottom row holds the
                // position, as in an XNA world matrix.
                instanceTransformscw[drawCountcw].M11 = lightRadius;
                instanceTransformscw[drawCountcw].M22 = lightRadius;
                instanceTransformscw[drawCountcw].M33 = lightRadius;

                instanceTransformscw[drawCountcw].M41 = lightPosition.X;
                instanceTransformscw[drawCountcw].M42 = lightPosition.Y;
                instanceTransformscw[drawCountcw].M43 = lightPosition.Z;

                // The right column, normally 0,0,0,1 in a world matrix, carries color in M14 to
                // M34 and intensity in M44 for the shader.
                instanceTransformscw[drawCountcw].M14 = color.X;
                instanceTransformscw[drawCountcw].M24 = color.Y;
                instanceTransformscw[drawCountcw].M34 = color.Z;
                instanceTransformscw[drawCountcw].M44 = lightIntensity;

                drawCountcw++;
            }
            else
            {
                if (drawCountccw >= instanceTransformsccw.Length) 
                    return;

                instanceTransformsccw[drawCountccw].M11 = lightRadius;
                instanceTransformsccw[drawCountccw].M22 = lightRadius;
                instanceTransformsccw[drawCountccw].M33 = lightRadius;

                instanceTransformsccw[drawCountccw].M41 = lightPosition.X;
                instanceTransformsccw[drawCountccw].M42 = lightPosition.Y;
                instanceTransformsccw[drawCountccw].M43 = lightPosition.Z;

                instanceTransformsccw[drawCountccw].M14 = color.X;
                instanceTransformsccw[drawCountccw].M24 = color.Y;
                instanceTransformsccw[drawCountccw].M34 = color.Z;
                instanceTransformsccw[drawCountccw].M44 = lightIntensity;

                drawCountccw++;
            }
        }

        /// <summary>
        /// Uploads the instance array and draws drawCount instances of every part of the base model
        /// with the point light effect.
        /// </summary>
        public void InstancedDrawPass(Camera camera, Vector2 halfPixel, RenderTarget2D colorRT, RenderTarget2D normalRT, RenderTarget2D depthRT, int drawCount, Matrix[] instanceTransforms)
        {
            // The buffer only grows: it is replaced when count exceeds its size and is reused
            // otherwise.
            if (instanceVertexBuffer == null || count > instanceVertexBuffer.VertexCount)
            {
                if (instanceVertexBuffer != null)
                    instanceVertexBuffer.Dispose();

                instanceVertexBuffer = new DynamicVertexBuffer(graphics, InstancedModel.instanceVertexDeclaration, count, BufferUsage.WriteOnly);
            }

            graphics.SetVertexBuffer(null);
            // Uploads count matrices, which is the whole array, with Discard so the buffer can be
            // rewritten each frame. Only the first drawCount matrices are drawn.
            instanceVertexBuffer.SetData(instanceTransforms, 0, count, SetDataOptions.Discard);

            foreach (ModelMesh mesh in BaseModel.Meshes)
            {
                foreach (ModelMeshPart meshPart in mesh.MeshParts)
                {
                    // Stream 0 advances per vertex, while stream 1, with frequency 1, advances
                    // once per instance. Every vertex of an instance therefore reads the same
                    // packed matrix through the four BlendWeight elements.
                    VertexBuffers[0] = new VertexBufferBinding(meshPart.VertexBuffer, meshPart.VertexOffset, 0);
                    VertexBuffers[1] = new VertexBufferBinding(instanceVertexBuffer, 0, 1);

                    graphics.SetVertexBuffers(VertexBuffers);
                    graphics.Indices = meshPart.IndexBuffer;

                    Effect effect = globalEffect;
                    effect.CurrentTechnique = HardwareInstancingTechnique;

                    // World is identity because each instance's placement comes from its packed
                    // matrix.
                    pointLightEffects[(int)PointLightEffectNames.World].SetValue(Matrix.Identity);
                    pointLightEffects[(int)PointLightEffectNames.View].SetValue(camera.View);
                    pointLightEffects[(int)PointLightEffectNames.Projection].SetValue(camera.Projection);

                    pointLightEffects[(int)PointLightEffectNames.colorMap].SetValue(colorRT);
                    pointLightEffects[(int)PointLightEffectNames.normalMap].SetValue(normalRT);
                    pointLightEffects[(int)PointLightEffectNames.depthMap].SetValue(depthRT);

                    pointLightEffects[(int)PointLightEffectNames.cameraPosition].SetValue(camera.CameraPosition);
                    // The inverse of view times projection is passed alongside the depth map.
                    pointLightEffects[(int)PointLightEffectNames.InvertViewProjection].SetValue(Matrix.Invert(camera.View * camera.Projection));
                    pointLightEffects[(int)PointLightEffectNames.halfPixel].SetValue(halfPixel);

                    foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                    {
                        pass.Apply();
                        graphics.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, meshPart.NumVertices, meshPart.StartIndex, meshPart.PrimitiveCount, drawCount);
                    }
                }
            }
        }

        public void InstancedDraw(Camera camera, Vector2 halfPixel, RenderTarget2D colorRT, RenderTarget2D normalRT, RenderTarget2D depthRT)
        {
            if (drawCountccw != 0)
            {
                // The ccw list is drawn first with CullCounterClockwise, then the cw list with
                // CullClockwise, and an empty list is skipped. Each branch sets the rasterizer
                // state and leaves it set.
                graphics.RasterizerState = RasterizerState.CullCounterClockwise;
                InstancedDrawPass(camera, halfPixel, colorRT, normalRT, depthRT, drawCountccw, instanceTransformsccw);
            }

            if (drawCountcw != 0)
            {
                graphics.RasterizerState = RasterizerState.CullClockwise;
                InstancedDrawPass(camera, halfPixel, colorRT, normalRT, depthRT, drawCountcw, instanceTransformscw);
            }
        }
    }
}
