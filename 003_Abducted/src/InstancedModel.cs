/*
 * Draws many copies of one mesh, each placed by a matrix, in one of three ways chosen by
 * instancingTechnique: one hardware-instanced draw per mesh part, one draw per instance per part,
 * or a full mesh.Draw per instance. The hardware path streams the matrices through a shared
 * dynamic vertex buffer. It also drives animated effect values: a time-based offset, a scrolling
 * mask offset, and a frame counter over an XFrames by YFrames grid taken from an AnimationMesh.
 * Subclasses supply the graphics device and may set globalEffect to replace every part's own
 * effect.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using BSPLoader;

namespace Abducted
{
    class InstancedModel
    {
        /// <summary>
        /// One instance is a 4x4 matrix sent as four Vector4 rows at byte offsets 0, 16, 32 and 48,
        /// which the shader reads as BlendWeight 0 to 3. That makes 64 bytes per instance, the size
        /// of a Matrix.
        /// </summary>
        protected static VertexDeclaration instanceVertexDeclaration = new VertexDeclaration
        (
            new VertexElement(0, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 0),
            new VertexElement(16, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 1),
            new VertexElement(32, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 2),
            new VertexElement(48, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 3)
        );

        const int InitialInstanceCount = 1000;
        

        protected GraphicsDevice graphics;

        VertexBufferBinding[] instancedVertextBuffers = new VertexBufferBinding[2];
        InstancingTechnique instancingTechnique;

        /// <summary>
        /// Shared with subclasses; InstancedLight uses the same buffer with the same growth rule.
        /// </summary>
        protected DynamicVertexBuffer instanceVertexBuffer;

        /// <summary>
        /// When set, the hardware path uses this effect for every mesh part instead of the part's
        /// own effect.
        /// </summary>
        protected Effect globalEffect = null;

        Vector2 maskOffsetVal = new Vector2();
        /// <summary>
        /// A running total of elapsed seconds divided by three, fed to the AmbientOffset and offset
        /// parameters.
        /// </summary>
        float offset = 0;

        public InstancedModel(GraphicsDevice graphics)
        {
            this.graphics = graphics;
        }

        protected void Draw(GameTime gameTime, ModelMesh mesh, Camera camera, Matrix[] instanceTransforms, int count, EffectParameter maskOffset, TextureCube cubeMap, Vector3 cameraPosition, AnimationMesh anim)
        {
            switch (instancingTechnique)
            {
                case InstancingTechnique.NoInstancingOrStateBatching:
                    DrawModelNoInstancingOrStateBatching(gameTime, mesh, instanceTransforms, count, camera.View, camera.Projection);
                    break;

                case InstancingTechnique.NoInstancing:
                    DrawModelNoInstancing(gameTime, mesh, instanceTransforms, count, camera.View, camera.Projection);
                    break;

                case InstancingTechnique.HardwareInstancing:
                    DrawModelHardwareInstancing(gameTime, mesh, instanceTransforms, count, maskOffset, camera.View, camera.Projection, cubeMap, cameraPosition, anim);
                    break;
            }
        }

        void DrawModelHardwareInstancing(GameTime gameTime, ModelMesh mesh, Matrix[] instances, int count, EffectParameter MaskOffset, Matrix view, Matrix projection, TextureCube cubeMap, Vector3 cameraPosition, AnimationMesh anim)
        {
            // The total is accumulated before the count check, so it keeps advancing on frames
            // with no instances. After 6 seconds, offset is 2.
            offset += (float)gameTime.ElapsedGameTime.TotalSeconds / 3f;
            
            // These states are set even when nothing is drawn, and they stay set for later draws.
            graphics.RasterizerState = RasterizerState.CullCounterClockwise;
            graphics.SamplerStates[0] = SamplerState.AnisotropicWrap;

            if (count == 0) return;

            // Grows the buffer when more instances are needed than it holds; it is never shrunk.
            if (instanceVertexBuffer == null || count > instanceVertexBuffer.VertexCount)
            {
                if (instanceVertexBuffer != null)
                    instanceVertexBuffer.Dispose();

                instanceVertexBuffer = new DynamicVertexBuffer(graphics, instanceVertexDeclaration, count, BufferUsage.WriteOnly);
            }

            graphics.SetVertexBuffer(null);
            instanceVertexBuffer.SetData(instances, 0, count, SetDataOptions.Discard);

            foreach (ModelMeshPart meshPart in mesh.MeshParts)
            {
                // Frequency 0 makes stream 0 per vertex, and frequency 1 makes stream 1 per
                // instance.
                instancedVertextBuffers[0] = new VertexBufferBinding(meshPart.VertexBuffer, meshPart.VertexOffset, 0);
                instancedVertextBuffers[1] = new VertexBufferBinding(instanceVertexBuffer, 0, 1);

                graphics.SetVertexBuffers(instancedVertextBuffers);
                graphics.Indices = meshPart.IndexBuffer;

                // The chosen effect must have a HardwareInstancing technique and View and
                // Projection parameters. The other parameters are set only if the effect defines
                // them.
                Effect effect = globalEffect != null ? globalEffect : meshPart.Effect;
                effect.CurrentTechnique = effect.Techniques["HardwareInstancing"];

                EffectParameter worldParam = effect.Parameters["World"];
                if (worldParam != null)
                    worldParam.SetValue(Matrix.Identity);

                effect.Parameters["View"].SetValue(view);
                effect.Parameters["Projection"].SetValue(projection);

                // The mask offset advances once per mesh part drawn, not per second, so its speed
                // depends on how many draws run each frame.
                if (MaskOffset != null)
                {
                    maskOffsetVal.X += 0.0001f;
                    maskOffsetVal.Y += 0.0002f;

                    MaskOffset.SetValue(maskOffsetVal);
                }

                worldParam = effect.Parameters["EnvmapTexture"];
                if (worldParam != null && cubeMap != null)
                    worldParam.SetValue(cubeMap);

                worldParam = effect.Parameters["AmbientOffset"];
                if (worldParam != null)
                    worldParam.SetValue(offset);

                worldParam = effect.Parameters["offset"];
                // The vertical scroll runs at a fifth of offset; for example, an offset of 2 gives
                // (0, -0.4).
                if (worldParam != null)
                    worldParam.SetValue(new Vector2(0, -offset / 5));

                worldParam = effect.Parameters["EyePosition"];
                if (worldParam != null)
                    worldParam.SetValue(cameraPosition);

                // elapsed counts calls, not time. The frame advances when elapsed passes 30, which
                // is every 31st call, and wraps to 0 at XFrames*YFrames, so a 4 by 2 grid cycles
                // through frames 0 to 7. The effect must define XFrames, YFrames and Frame.
                if (anim!=null)
                {
                    anim.elapsed++;
                    if (anim.elapsed > 30)
                    {
                        anim.Frame++;
                        anim.elapsed = 0;
                    }

                    if (anim.Frame >= anim.XFrames * anim.YFrames)
                        anim.Frame = 0;

                    effect.Parameters["XFrames"].SetValue(anim.XFrames);
                    effect.Parameters["YFrames"].SetValue(anim.YFrames);
                    effect.Parameters["Frame"].SetValue(anim.Frame);
                }

                for (int i = 0; i < effect.CurrentTechnique.Passes.Count; i++)
                {
                    EffectPass pass = effect.CurrentTechnique.Passes[i];
                    pass.Apply();
                    GameMgr.drawPrimitivesCount++;
                    graphics.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, meshPart.NumVertices, meshPart.StartIndex, meshPart.PrimitiveCount, count);
                }
            }
        }

        /// <summary>
        /// Binds each part's buffers once, then issues one draw per instance per pass, changing
        /// only World between draws.
        /// </summary>
        void DrawModelNoInstancing(GameTime gameTime, ModelMesh mesh, Matrix[] instances, int count, Matrix view, Matrix projection)
        {
            foreach (ModelMeshPart meshPart in mesh.MeshParts)
            {
                graphics.SetVertexBuffer(meshPart.VertexBuffer, meshPart.VertexOffset);
                graphics.Indices = meshPart.IndexBuffer;

                Effect effect = meshPart.Effect;
                effect.CurrentTechnique = effect.Techniques["NoInstancing"];

                effect.Parameters["View"].SetValue(view);
                effect.Parameters["Projection"].SetValue(projection);

                EffectParameter worldParam = effect.Parameters["World"];

                for (int i = 0; i < count; i++)
                {
                    worldParam.SetValue(instances[i]);

                    foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                    {
                        pass.Apply();
                        GameMgr.drawPrimitivesCount++;
                        graphics.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, meshPart.NumVertices, meshPart.StartIndex, meshPart.PrimitiveCount);
                    }
                }
            }
        }

        /// <summary>
        /// Calls mesh.Draw once per instance after setting the technique, World, View and
        /// Projection on every effect of the mesh, so all state is set again for each copy.
        /// </summary>
        void DrawModelNoInstancingOrStateBatching(GameTime gameTime, ModelMesh mesh, Matrix[] instances, int count, Matrix view, Matrix projection)
        {
            for (int i = 0; i < count; i++)
            {
                foreach (Effect effect in mesh.Effects)
                {
                    effect.CurrentTechnique = effect.Techniques["NoInstancing"];
                    effect.Parameters["World"].SetValue(instances[i]);
                    effect.Parameters["View"].SetValue(view);
                    effect.Parameters["Projection"].SetValue(projection);
                }

                GameMgr.drawPrimitivesCount++;
                mesh.Draw();
            }
        }
    }
}
