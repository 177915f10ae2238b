/*
 * Holds one view's list of model groups to draw, in three stages, and renders them. AddDrawList
 * fills stage one. CommitDrawList copies stage one into stage two, and CopyDrawList copies stage
 * two into stage three; each also tells every list to advance its own per-view indices. Draw and
 * DrawTransparent read only stage three, so stage one can be rebuilt while drawing uses the last
 * copy. DrawNoInstancing sets each effect's parameters, then draws either the plain mesh or the
 * mesh with a second vertex stream from a light mesh.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{
    class StaticModelViewManager
    {
        /// <summary>
        /// Stage one, filled by AddDrawList; stages two and three are reference copies taken by
        /// commit and copy.
        /// </summary>
        private StaticModelList[] drawModels1;
        private StaticModelList[] drawModels2;
        private StaticModelList[] drawModels3;

        private int drawModelsCount1 = 0;
        private int drawModelsCount2 = 0;
        private int drawModelsCount3 = 0;

        /// <summary>
        /// Shared by all managers and overwritten before every hand-issued draw, so no new array is
        /// made per draw.
        /// </summary>
        private static VertexBufferBinding[] VertexBuffers = new VertexBufferBinding[2];

        /// <summary>
        /// Static, so both views share these counters. transparentModelDrawCount is reset only in
        /// DrawTransparent, but DrawNoInstancing also increments it for opaque meshes.
        /// </summary>
        public static int modelDrawCount = 0;
        public static int transparentModelDrawCount = 0;

        /// <summary>
        /// Scroll value sent to shaders; each manager has its own, so each view scrolls separately.
        /// </summary>
        private Vector2 textureOffset = new Vector2();

        /// <summary>
        /// Clear
        /// </summary>
        public void Clear()
        {
            drawModels1 = null;
            drawModels2 = null;
            drawModels3 = null;
        }

        /// <summary>
        /// Initialize draw list
        /// </summary>
        public void InitDrawList(int count)
        {
            // All three stages get the same capacity, one slot per model list.
            drawModels1 = new StaticModelList[count];
            drawModels2 = new StaticModelList[count];
            drawModels3 = new StaticModelList[count];

            drawModelsCount1 = 0;
            drawModelsCount2 = 0;
            drawModelsCount3 = 0;
        }

        /// <summary>
        /// Reset draw list
        /// </summary>
        public void ResetDrawList()
        {
            // Only stage one is reset; stages two and three keep what the last commit and copy
            // gave them.
            for (int i = 0; i < drawModelsCount1; ++i)
            {
                drawModels1[i].Reset();
            }
            drawModelsCount1 = 0;
        }

        /// <summary>
        /// Clear drawlist
        /// </summary>
        public void ClearDrawList(int viewIndex)
        {
            for (int i = 0; i < drawModelsCount1; ++i)
            {
                drawModels1[i].ClearDrawList(viewIndex);
            }
        }

        /// <summary>
        /// Commit drawlist
        /// </summary>
        public void CommitDrawList(int viewIndex)
        {
            // The count is copied even when it is zero, so an empty commit leaves stale stage-two
            // entries outside the counted range.
            drawModelsCount2 = drawModelsCount1;
            if (drawModelsCount2 > 0)
            {
                for (int i = 0; i < drawModelsCount1; ++i)
                {
                    drawModels1[i].CommitDrawList(viewIndex);
                }

                // Copies only references, so all stages point to the same list objects.
                Array.Copy(drawModels1, drawModels2, drawModelsCount2);
            }
        }

        public void CopyDrawList(int viewIndex)
        {
            drawModelsCount3 = drawModelsCount2;
            if (drawModelsCount3 > 0)
            {
                for (int i = 0; i < drawModelsCount2; ++i)
                {
                    drawModels2[i].CopyDrawList(viewIndex);
                }
                Array.Copy(drawModels2, drawModels3, drawModelsCount2);
            }
        }

        /// <summary>
        /// Add for drawing
        /// </summary>
        /// <param name="models"></param>
        public void AddDrawList(StaticModelList models)
        {
            // Capacity is the count given to InitDrawList; callers must add no more lists than
            // that between resets.
            drawModels1[drawModelsCount1++] = models;
        }

        public void Draw(GameTime gameTime, int viewIndex, GraphicsDevice graphics, Camera camera, Matrix worldScale, float fogEnd)
        {
            modelDrawCount = 0;
            // Non-instanced lists are counted and drawn mesh by mesh, opaque meshes only;
            // instanced lists use their own draw.
            for (int i = 0; i < drawModelsCount3; ++i)
            {
                if (!drawModels3[i].instanced)
                {
                    modelDrawCount++;
                    DrawNoInstancing(gameTime, viewIndex, graphics, drawModels3[i], camera, worldScale,  fogEnd, false);
                    continue;
                }

                drawModels3[i].InstancedDraw(gameTime, viewIndex, camera, false);
            }
        }

        public void DrawTransparent(GameTime gameTime, int viewIndex, GraphicsDevice graphics, Camera camera, Matrix worldScale, float fogEnd)
        {
            transparentModelDrawCount = 0;
            for (int i = 0; i < drawModelsCount3; ++i)
            {
                // Only lists flagged Transparent take part, and only their transparent meshes are
                // drawn, whether the list is instanced or not.
                if (drawModels3[i].Transparent)
                {
                    DrawNoInstancing(gameTime, viewIndex, graphics, drawModels3[i], camera, worldScale, fogEnd, true);
                }
            }
        }

        public void DrawNoInstancing(GameTime gameTime, int viewIndex, GraphicsDevice graphics, StaticModelList mdlList, Camera camera, Matrix worldScale, float fogEnd, bool drawTransparent)
        {
            // Advances by a third of the elapsed seconds on every call; three calls in a 1/60 s
            // frame move it by 3 × 1/180 = 1/60.
            textureOffset.X += (float)gameTime.ElapsedGameTime.TotalSeconds / 3f;
            for (int i = 0; i < mdlList.viewList[viewIndex].drawCount3; ++i)
            {
                // Each entry comes from the list's stage-three indices for this view and points
                // into the list's models.
                StaticModel modelInfo = mdlList.list[mdlList.viewList[viewIndex].drawIndices3[i]];
                // Draw the model. A model can have multiple meshes, so loop.
                for (int j = 0; j < modelInfo.Model.meshes.Length; j++)
                {
                    // Optionally draw only the opaque or transparent meshes.
                    if (modelInfo.Model.meshes[j].transparent != drawTransparent)
                        continue;

                    ModelMesh mesh = modelInfo.Model.meshes[j].modelMesh;

                    // This is where the mesh orientation is set, as well as our camera and projection.
                    foreach (Effect effect in mesh.Effects)
                    {
                        // World includes worldScale, while WorldInverseTranspose below is built
                        // from the position alone.
                        effect.Parameters["World"].SetValue(modelInfo.position * worldScale);
                        effect.Parameters["View"].SetValue(camera.View);
                        effect.Parameters["Projection"].SetValue(camera.Projection);
                        if (drawTransparent)
                        {
                            // The brightness setting is read as a percentage, so 50 becomes 0.5.
                            effect.Parameters["Brightness"].SetValue(GameSettings.Brightness / 100f);
                        }

                        // The remaining parameters are optional and set only when the effect
                        // declares them.
                        EffectParameter param = effect.Parameters["EnvmapTexture"];
                        if (param != null)
                        {
                            param.SetValue(modelInfo.cubeMap);
                        }

                        param = effect.Parameters["EyePosition"];
                        if (param != null)
                        {
                            param.SetValue(camera.CameraPosition);
                        }

                        param = effect.Parameters["WorldInverseTranspose"];
                        if (param != null)
                        {
                            param.SetValue(Matrix.Transpose(Matrix.Invert(modelInfo.position)));
                        }

                        param = effect.Parameters["offset"];
                        if (param != null)
                        {
                            param.SetValue(this.textureOffset);
                        }

                        param = effect.Parameters["AmbientOffset"];
                        if (param != null)
                        {
                            param.SetValue(this.textureOffset.X);
                        }
                    }

                    transparentModelDrawCount++;
                    graphics.SetVertexBuffer(null);

                    // A mesh without a light mesh is drawn with its own effects; otherwise each
                    // part is drawn by hand with two vertex streams.
                    if (modelInfo.lightMesh == null || modelInfo.lightMesh[j] == null)
                    {
                        GameMgr.drawPrimitivesCount++;
                        mesh.Draw();
                    }
                    else
                    {
                        for (int k = 0; k < mesh.MeshParts.Count; k++)
                        {
                            ModelMeshPart part = mesh.MeshParts[k];
                            Effect effect = part.Effect;

                            int numPass = effect.CurrentTechnique.Passes.Count;
                            for (int ip = 0; ip < numPass; ip++)
                            {
                                // When the light mesh's buffer reports its contents lost, it is
                                // refilled before being bound.
                                if (modelInfo.lightMesh[j].VertexBuffer.IsContentLost)
                                {
                                    modelInfo.lightMesh[j].ReloadBuffer();
                                }

                                effect.CurrentTechnique.Passes[ip].Apply();
                                // Binds both streams at once: the part's own vertex buffer and the
                                // light mesh's buffer.
                                VertexBuffers[0] = new VertexBufferBinding(part.VertexBuffer);
                                VertexBuffers[1] = new VertexBufferBinding(modelInfo.lightMesh[j].VertexBuffer);
                                graphics.SetVertexBuffers(VertexBuffers);
                                graphics.Indices = part.IndexBuffer;
                                GameMgr.drawPrimitivesCount++;
                                // Base vertex and minimum vertex index are 0; the part's
                                // StartIndex and PrimitiveCount select its triangles.
                                graphics.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, part.NumVertices, part.StartIndex, part.PrimitiveCount);
                            }
                        }
                    }
                }
            }
        }
    }
}
