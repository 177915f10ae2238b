/*
 * Collects what the camera can see each frame and draws it, keeping three copies of every draw
 * list. The Add methods fill set one, using each object's Queued flag so an object enters only
 * once per frame. CommitDrawList copies set one into set two, and CopyDrawList copies set two into
 * set three, which the Draw methods read. Opaque and transparent brushes are drawn in material
 * batches, with plain brush geometry merged into shared vertex and index arrays. Brushes marked as
 * precipitation are set aside for DrawRain, which masks a scrolling rain texture with the stencil
 * buffer.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;


using BSPLoader;
using static Abducted.GameMgr;

namespace Abducted
{
    class ViewManager
    {
        GraphicsDevice graphics;
        /// <summary>
        /// Set 1 of each list is filled by the Add methods, set 2 is the committed copy, and set 3
        /// is the copy the Draw methods read. Each set has its own count.
        /// </summary>
        BaseMesh[] MeshList1;
        BaseMesh[] MeshList2;
        BaseMesh[] MeshList3;
        /// <summary>
        /// Holds up to 100 precipitation brushes found during DrawBrushes. PrecipCount is reset in
        /// DrawOpaqueBrushes and read by DrawRain.
        /// </summary>
        BaseMesh[] PrecipList = new BaseMesh[100];

        /// <summary>
        /// Shared scratch arrays of 4096 entries each. Brush meshes are appended to them so that
        /// several brushes with one material go out in a single draw call.
        /// </summary>
        BrushVertex[] VertexList = new BrushVertex[4096];
        int[] IndexList = new int[4096];

        BaseMesh[] TransparentMeshList1;
        BaseMesh[] TransparentMeshList2;
        BaseMesh[] TransparentMeshList3;
        LightEntity[] LightList1;
        LightEntity[] LightList2;
        LightEntity[] LightList3;
        public int lightCount1, lightCount2, lightCount3;
        /// <summary>
        /// Lights added one at a time through AddLight, capped at 200 per frame; any further lights
        /// are dropped.
        /// </summary>
        LightEntity[] DynamicLightList1 = new LightEntity[200];
        LightEntity[] DynamicLightList2 = new LightEntity[200];
        LightEntity[] DynamicLightList3 = new LightEntity[200];
        public int DynamicLightCount1, DynamicLightCount2, DynamicLightCount3;
        BaseModel[] ModelList1;
        BaseModel[] ModelList2;
        BaseModel[] ModelList3;

        public int modelCount1, modelCount2, modelCount3;
        public int transparentMeshListCount1, transparentMeshListCount2, transparentMeshListCount3;
        public int meshListCount1, meshListCount2, meshListCount3;
        public int defaultListCount;
        public int modelDrawCount;
        public int brushDrawCount;
        public int lightDrawCount;

        /// <summary>
        /// stencilState0 writes stencil 1 wherever precipitation polygons pass the depth test.
        /// stencilState1 lets through only pixels whose stencil is 1, with depth off, so the rain
        /// sprite appears only on those polygons.
        /// </summary>
        DepthStencilState stencilState0 = new DepthStencilState();
        DepthStencilState stencilState1 = new DepthStencilState();
        /// <summary>
        /// Marks which entries DrawBrushes has already handled, indexed like the list being drawn.
        /// It is sized to the opaque mesh count in LoadContent.
        /// </summary>
        bool[] MeshListFlag;
        int PrecipCount;
        int VertexListCount;
        int IndexListCount;
        /// <summary>
        /// Scroll amount for brushes whose tag asks for an offset. It grows by 0.02 per second, so
        /// after 50 seconds it is 1.0.
        /// </summary>
        float textureOffset;

        object thisLock = new object();

        /// <summary>
        /// Only Width and Height are set, from the viewport in LoadContent; DrawRain sizes its rain
        /// rectangles from them.
        /// </summary>
        Rectangle view;

        // debug
        public int DrawMeshCalls;
        /// <summary>
        /// DrawMeshCalls counts draw calls made by DrawBrush and by batch flushes. OverrunMeshCalls
        /// counts only the flushes forced by a full batch. Both are zeroed in DrawOpaqueBrushes.
        /// </summary>
        public int OverrunMeshCalls;

        /// <summary>
        /// Resets the per-frame statistics that the Add methods increment; the list counts are left
        /// alone.
        /// </summary>
        public void ClearCounts()
        {
            brushDrawCount = 0;
            modelDrawCount = 0;
            lightDrawCount = 0;
        }

        /// <summary>
        /// Handles one batch of entities for a view. Sprites, sprite sheets and projectors are
        /// drawn right away, and sounds are updated against the camera position. Props, doors,
        /// upgrade stations, switches and spawners are frustum-tested against their bounding box
        /// and queued into ModelList1. Queued stops the same model being tested twice when it
        /// appears in several batches before ClearQueued runs.
        /// </summary>
        public void AddModels(int viewIndex, List<BaseEntity> entities, GameMgr gameMgr, Camera camera, TimeSpan ElapsedGameTime)
        {
            for (int i = 0; i < entities.Count; i++)
            {
                BaseEntity entity = entities[i];
                if (entity.EntityType == GameEntities.EntityList.SPRITE)
                {
                    ((BaseSprite)entity).Draw(gameMgr, camera, ElapsedGameTime);
                }
                if (entity.EntityType == GameEntities.EntityList.SPRITESHEET)
                {
                    ((SpriteInstance)entity).Draw(camera, ElapsedGameTime);
                }
                if (entity.EntityType == GameEntities.EntityList.SOUND)
                {
                    ((SoundEntity)entity).Update(gameMgr, (float)ElapsedGameTime.TotalSeconds, camera.CameraPosition);
                }
                if (entity.EntityType == GameEntities.EntityList.PROJECTOR)
                {
                    ((DecalInstance)entity).Draw(viewIndex, camera, ElapsedGameTime);
                }
                // This if starts a new if/else chain, so entity types handled by the checks above
                // also reach the final else and have entity.Draw called.
                if (entity.EntityType == GameEntities.EntityList.PROP)
                {
                    BaseProp prop = (BaseProp)entity;
                    if (!prop.Queued)
                    {
                        GameLevel.fustrumCount++;
                        if (camera.Frustum.Intersects(prop.GetBoundingBox(0)))
                        {
                            ModelList1[modelCount1++] = prop;
                            prop.Queued = true;
                            modelDrawCount++;
                        }
                    }
                }
                else if (entity.EntityType == GameEntities.EntityList.DOOR)
                {
                    BaseDoor door = (BaseDoor)entity;
                    if (!door.Queued)
                    {
                        GameLevel.fustrumCount++;
                        if (camera.Frustum.Intersects(door.GetBoundingBox(0)))
                        {
                            // Doors are added only while ModelList1 has room. Past that they stay
                            // unqueued and are not drawn this frame.
                            if (modelCount1 < ModelList1.Length)
                            {
                                ModelList1[modelCount1++] = door;
                                door.Queued = true;
                                modelDrawCount++;
                            }
                        }
                    }
                }
                else if (entity.EntityType == GameEntities.EntityList.UPGRADE_STATION || entity.EntityType == GameEntities.EntityList.PUSH_SWITCH || entity.EntityType == GameEntities.EntityList.SPAWNER)
                {
                    BaseProp prop = (BaseProp)entity;
                    if (!prop.Queued)
                    {
                        GameLevel.fustrumCount++;
                        if (camera.Frustum.Intersects(prop.GetBoundingBox(0)))
                        {
                            ModelList1[modelCount1++] = prop;
                            prop.Queued = true;
                            modelDrawCount++;
                        }
                    }
                }
                else
                {
                    // Other entities test and draw themselves; a true result only raises the
                    // statistics counter.
                    if (entity.Draw(viewIndex, camera.Frustum))
                    {
                        modelDrawCount++;
                    }
                }
            }
        }

        /// <summary>
        /// Sorts unqueued meshes into the transparent or opaque list by their tag. A transparent
        /// mesh that meets a full transparent list falls to the else branch and fails the opacity
        /// test there. It is left unqueued and skipped for this frame.
        /// </summary>
        public void AddMeshes(List<BaseMesh> meshes, Camera camera, TimeSpan ElapsedGameTime)
        {
            for (int i = 0; i < meshes.Count; i++)
            {
                if (!meshes[i].Queued)
                {
                    if (transparentMeshListCount1 < TransparentMeshList1.Length && meshes[i].Tag.transparent)
                    {
                        TransparentMeshList1[transparentMeshListCount1++] = meshes[i];
                        meshes[i].Queued = true;
                        brushDrawCount++;
                    }
                    else
                    {
                        if (meshListCount1 < MeshList1.Length && !meshes[i].Tag.transparent)
                        {
                            MeshList1[meshListCount1++] = meshes[i];
                            meshes[i].Queued = true;
                            brushDrawCount++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Queues each unqueued light once and advances the flicker animation for the flicker
        /// styles at that point. Because of the Queued guard, the flicker advances once per frame
        /// even if the light is listed several times before ClearQueued.
        /// </summary>
        public void AddLights(List<LightEntity> lights, Camera camera, TimeSpan ElapsedGameTime)
        {
            for (int i = 0; i < lights.Count; i++)
            {
                if (!lights[i].Queued)
                {
                    if (lightCount1 < LightList1.Length)
                    {
                        LightList1[lightCount1++] = lights[i];
                        if (lights[i].style == BSPLoader.Level.WorldLight.Style.Flicker
                            || lights[i].style == BSPLoader.Level.WorldLight.Style.FastFlicker)
                        {
                            lights[i].UpdateFlicker((float)ElapsedGameTime.TotalSeconds);
                        }
                        lights[i].Queued = true;
                        lightDrawCount++;
                    }
                }
            }
        }

        /// <summary>
        /// Must run before ClearMeshList, since it walks set 1 up to the current counts to clear
        /// every Queued flag. After ClearMeshList zeroes the counts, these objects could no longer
        /// be reached and would stay queued.
        /// </summary>
        public void ClearQueued()
        {
            for (int i = 0; i < meshListCount1; i++)
            {
                MeshList1[i].Queued = false;
            }
            for (int i = 0; i < transparentMeshListCount1; i++)
            {
                TransparentMeshList1[i].Queued = false;
            }
            for (int i = 0; i < lightCount1; i++)
            {
                LightList1[i].Queued = false;
            }
            for (int i = 0; i < modelCount1; i++)
            {
                ModelList1[i].Queued = false;
            }
        }

        /// <summary>
        /// Publishes set 1 as set 2. Only the used part of each array is copied, so entries past
        /// the count in set 2 may hold older references; readers go by the count.
        /// </summary>
        public void CommitDrawList()
        {
            meshListCount2 = meshListCount1;
            if (meshListCount1 > 0)
            {
                Array.Copy(MeshList1, MeshList2, meshListCount2);
            }
            transparentMeshListCount2 = transparentMeshListCount1;
            if (transparentMeshListCount2 > 0)
            {
                Array.Copy(TransparentMeshList1, TransparentMeshList2, transparentMeshListCount2);
            }
            lightCount2 = lightCount1;
            if (lightCount1 > 0)
            {
                Array.Copy(LightList1, LightList2, lightCount2);
            }
            DynamicLightCount2 = DynamicLightCount1;
            if (DynamicLightCount1 > 0)
            {
                Array.Copy(DynamicLightList1, DynamicLightList2, DynamicLightCount2);
            }
            modelCount2 = modelCount1;
            if (modelCount1 > 0)
            {
                Array.Copy(ModelList1, ModelList2, modelCount2);
            }
        }

        /// <summary>
        /// Copies set 2 into set 3, the lists the Draw methods use, so set 1 can be refilled
        /// without changing what is being drawn.
        /// </summary>
        public void CopyDrawList()
        {
            meshListCount3 = meshListCount2;
            if (meshListCount3 > 0)
            {
                Array.Copy(MeshList2, MeshList3, meshListCount3);
            }
            transparentMeshListCount3 = transparentMeshListCount2;
            if (transparentMeshListCount3 > 0)
            {
                Array.Copy(TransparentMeshList2, TransparentMeshList3, transparentMeshListCount3);
            }
            lightCount3 = lightCount2;
            if (lightCount3 > 0)
            {
                Array.Copy(LightList2, LightList3, lightCount3);
            }
            DynamicLightCount3 = DynamicLightCount2;
            if (DynamicLightCount3 > 0)
            {
                Array.Copy(DynamicLightList2, DynamicLightList3, DynamicLightCount3);
            }
            modelCount3 = modelCount2;
            if (modelCount2 > 0)
            {
                Array.Copy(ModelList2, ModelList3, modelCount3);
            }
        }

        /// <summary>
        /// Dynamic lights skip the Queued check, so adding the same light twice lists it twice.
        /// </summary>
        public void AddLight(LightEntity light)
        {
            if (DynamicLightCount1 < DynamicLightList1.Length)
            {
                DynamicLightList1[DynamicLightCount1++] = light;
            }
        }

        /// <summary>
        /// Drops all list arrays and counts. LoadContent and InitLights must run again before
        /// anything is added, because the Add methods index these arrays.
        /// </summary>
        public void Clear()
        {
            MeshList1 = null;
            MeshList2 = null;
            MeshList3 = null;
            PrecipCount = 0;
            TransparentMeshList1 = null;
            TransparentMeshList2 = null;
            TransparentMeshList3 = null;
            LightList1 = null;
            LightList2 = null;
            LightList3 = null;
            lightCount1 = lightCount2 = lightCount3 = 0;
            DynamicLightCount1 = DynamicLightCount2 = DynamicLightCount3 = 0;
            ModelList1 = null;
            ModelList2 = null;
            ModelList3 = null;
            modelCount1 = modelCount2 = modelCount3 = 0;
            MeshListFlag = null;
            transparentMeshListCount1 = transparentMeshListCount2 = transparentMeshListCount3 = 0;
            meshListCount1 = meshListCount2 = meshListCount3 = 0;
            defaultListCount = 0;
        }

        /// <summary>
        /// Empties set 1 for the next frame by resetting counts only; sets 2 and 3 keep their
        /// contents.
        /// </summary>
        public void ClearMeshList()
        {
            meshListCount1 = 0;
            transparentMeshListCount1 = 0;
            defaultListCount = 0;
            lightCount1 = 0;
            DynamicLightCount1 = 0;
            modelCount1 = 0;
        }

        /// <summary>
        /// Each list copy is sized from the counts passed in, and those sizes cap how many meshes
        /// and models can be queued per frame.
        /// </summary>
        public void LoadContent(GraphicsDevice graphics, int meshCount, int transparentMeshCount, int propCount)
        {
            this.graphics = graphics;
            MeshList1 = new BaseMesh[meshCount];
            MeshList2 = new BaseMesh[meshCount];
            MeshList3 = new BaseMesh[meshCount];
            MeshListFlag = new bool[meshCount];
            TransparentMeshList1 = new BaseMesh[transparentMeshCount];
            TransparentMeshList2 = new BaseMesh[transparentMeshCount];
            TransparentMeshList3 = new BaseMesh[transparentMeshCount];
            ModelList1 = new BaseModel[propCount];
            ModelList2 = new BaseModel[propCount];
            ModelList3 = new BaseModel[propCount];

            stencilState0.StencilEnable = true;
            stencilState0.ReferenceStencil = 1;
            stencilState0.StencilFunction = CompareFunction.Always;
            stencilState0.StencilPass = StencilOperation.Replace;
            stencilState0.DepthBufferEnable = true;
            stencilState0.DepthBufferWriteEnable = true;

            stencilState1.StencilEnable = true;
            stencilState1.ReferenceStencil = 1;
            stencilState1.StencilFunction = CompareFunction.Equal;
            stencilState1.StencilPass = StencilOperation.Keep;
            stencilState1.DepthBufferEnable = false;
            stencilState1.DepthBufferWriteEnable = false;

            view.Width = graphics.Viewport.Width;
            view.Height = graphics.Viewport.Height;
        }

        /// <summary>
        /// Light lists are sized separately here, so InitLights must also run before AddLights.
        /// </summary>
        public void InitLights(int lightCount)
        {
            LightList1 = new LightEntity[lightCount];
            LightList2 = new LightEntity[lightCount];
            LightList3 = new LightEntity[lightCount];
        }

        /// <summary>
        /// Draws one mesh by itself with its own world translation; it is used for brushes with a
        /// non-zero origin and for precipitation polygons. The pass is applied only after all
        /// parameters are set, since Apply commits them to the device.
        /// </summary>
        public void DrawBrush(BaseMesh mesh, Vector3 origin, Camera camera, bool useOffset, Texture3D cubeMap)
        {
            Effect effect = mesh.Effect;
            Matrix world = Matrix.CreateTranslation(origin);
            effect.Parameters["World"].SetValue(world);
            effect.Parameters["View"].SetValue(camera.View);
            effect.Parameters["Projection"].SetValue(camera.Projection);

            // Environment-map parameters are set only when a cube map is given. DrawBrushes passes
            // null when its cubeMaps argument is null, which both of this class's callers do.
            if (cubeMap != null)
            {
                effect.Parameters["EyePosition"].SetValue(camera.CameraPosition);
                effect.Parameters["EnvmapTexture"].SetValue(cubeMap);
            }

            if (useOffset)
            {
                effect.Parameters["offset"].SetValue(new Vector2(textureOffset, 0));
            }

            mesh.Effect.CurrentTechnique.Passes[0].Apply();

            // draw with matrices
            if (mesh.meshType == BaseMesh.MeshType.Brush)
            {
                BrushMesh brush = (BrushMesh)mesh;
                GameMgr.drawPrimitivesCount++;
                graphics.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, brush.Vertices, 0, brush.Vertices.Length, brush.Indicies, 0, brush.Indicies.Length / 3);
            }
            if (mesh.meshType == BaseMesh.MeshType.Displacement)
            {
                DisplacementMesh displacement = (DisplacementMesh)mesh;
                GameMgr.drawPrimitivesCount++;
                graphics.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, displacement.Vertices, 0, displacement.Vertices.Length, displacement.Indicies, 0, displacement.Indicies.Length / 3);
            }

            DrawMeshCalls++;
        }

        /// <summary>
        /// Draws a list in three steps. Precipitation brushes (BrushModelType 1) are collected for
        /// DrawRain, brushes with a non-zero origin are drawn alone through DrawBrush, and the rest
        /// are grouped by material index. MeshListFlag marks handled entries so each one is drawn
        /// once.
        /// </summary>
        void DrawBrushes(Camera camera, int meshListCount, BaseMesh[] MeshList, Texture3D[] cubeMaps)
        {
            int start = 0;
            int MaterialIndex = 0;

            // clear queued list
            for (int i = 0; i < meshListCount; i++)
            {
                MeshListFlag[i] = false;
            }
            // add precipitation meshes to list
            for (int i = 0; i < meshListCount; i++)
            {
                BaseMesh mesh = MeshList[i];
                ModelInfo tag = mesh.Tag;

                if (mesh.BrushModelType == 1)
                {
                    // Past 100 precipitation brushes, extra ones are still flagged but not kept,
                    // so neither this method nor DrawRain draws them.
                    if (PrecipCount < PrecipList.Length)
                    {
                        PrecipList[PrecipCount] = mesh;
                        PrecipCount++;
                    }
                    MeshListFlag[i] = true;
                }
                else
                {
                    if (tag.origin != Vector3.Zero)
                    {
                        DrawBrush(MeshList[i], tag.origin, camera, tag.useOffset, cubeMaps != null ? cubeMaps[tag.cubeMap] : null);
                        MeshListFlag[i] = true;
                    }
                }
            }

            // Each pass takes the first unhandled entry at start, sets the effect from that mesh,
            // then sweeps the rest of the list for the same material index. For example, materials
            // A, B, A give a first pass that draws entries 0 and 2 and a second pass that draws
            // entry 1; the loop ends once start passes every flagged entry.
            while (start < meshListCount)
            {
                BaseMesh mesh = MeshList[start];
                ModelInfo tag = mesh.Tag;

                Matrix world = Matrix.CreateTranslation(tag.origin);
                MaterialIndex = tag.materialIndex;

                Effect effect = mesh.Effect;
                effect.Parameters["World"].SetValue(world);
                effect.Parameters["View"].SetValue(camera.View);
                effect.Parameters["Projection"].SetValue(camera.Projection);
                mesh.Effect.CurrentTechnique.Passes[0].Apply();

                for (int i = start; i < meshListCount; i++)
                {
                    // Handled entries at the head of the remaining range move start forward.
                    if (i == start && MeshListFlag[i])
                    {
                        start++;
                    }
                    // skip queued meshes
                    if (!MeshListFlag[i])
                    {
                        mesh = MeshList[i];
                        tag = mesh.Tag;

                        if (MaterialIndex == tag.materialIndex)
                        {
                            MeshListFlag[i] = true;
                            if (i == start)
                            {
                                start++;
                            }
                            if (tag.useOffset)
                            {
                                effect.Parameters["offset"].SetValue(new Vector2(textureOffset, 0));
                            }

                            // mesh to VB/IB
                            if (MeshList[i].meshType == BaseMesh.MeshType.Displacement)
                            {
                                DisplacementMesh displacement = (DisplacementMesh)MeshList[i];
                                // Displacement meshes get GPU buffers built on first use and
                                // rebuilt when the device has lost their contents. They are then
                                // drawn straight from those buffers rather than through the shared
                                // arrays.
                                if (displacement.vertexBuffer == null || displacement.vertexBuffer.IsContentLost || displacement.indexBuffer.IsContentLost)
                                {
                                    displacement.vertexBuffer = new DynamicVertexBuffer(graphics, DisplacementVertex.VertexDeclaration, displacement.Vertices.Length, BufferUsage.None);
                                    displacement.vertexBuffer.SetData(displacement.Vertices);
                                    displacement.indexBuffer = new DynamicIndexBuffer(graphics, IndexElementSize.ThirtyTwoBits, MeshList[i].Indicies.Length, BufferUsage.None);
                                    displacement.indexBuffer.SetData(displacement.Indicies);
                                }
                                graphics.SetVertexBuffer(displacement.vertexBuffer);
                                graphics.Indices = displacement.indexBuffer;
                                GameMgr.drawPrimitivesCount++;
                                graphics.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, displacement.Vertices.Length, 0, displacement.Indicies.Length / 3);
                            }
                            else
                            {
                                BrushMesh brush = (BrushMesh)MeshList[i];
                                // Flushes the pending batch first when this brush would overflow
                                // either scratch array.
                                if (IndexListCount + brush.Indicies.Length > IndexList.Length || VertexListCount + brush.Vertices.Length > VertexList.Length)
                                {
                                    // flush
                                    GameMgr.drawPrimitivesCount++;
                                    graphics.DrawUserIndexedPrimitives<BrushVertex>(PrimitiveType.TriangleList, VertexList, 0, VertexListCount, IndexList, 0, IndexListCount / 3);
                                    VertexListCount = 0;
                                    IndexListCount = 0;
                                    DrawMeshCalls++;
                                    OverrunMeshCalls++;
                                }
                                Array.Copy(brush.Vertices, 0, VertexList, VertexListCount, brush.Vertices.Length);
                                for (int j = 0; j < brush.Indicies.Length; j++)
                                {
                                    // Indices are rebased onto the brush's place in the shared
                                    // array. If 4 vertices are already queued, brush indices 0, 1,
                                    // 2 become 4, 5, 6.
                                    IndexList[IndexListCount++] = brush.Indicies[j] + VertexListCount;
                                }
                                VertexListCount += brush.Vertices.Length;
                            }
                        }
                    }
                }
                // Whatever is left is drawn before the next pass applies another material's
                // effect, since this batch was built under the current material.
                if (VertexListCount > 0)
                {
                    // flush
                    GameMgr.drawPrimitivesCount++;
                    graphics.DrawUserIndexedPrimitives<BrushVertex>(PrimitiveType.TriangleList, VertexList, 0, VertexListCount, IndexList, 0, IndexListCount / 3);
                    VertexListCount = 0;
                    IndexListCount = 0;
                    DrawMeshCalls++;
                }
            }
        }

        /// <summary>
        /// Runs after the brush passes have filled PrecipList. The stencil is cleared to 0, and the
        /// precipitation polygons are drawn with depth testing, writing 1. The rain texture is then
        /// drawn full-screen only where the stencil is 1.
        /// </summary>
        public void DrawRain(Camera camera, SpriteBatch spriteBatch, Texture2D rainTexture, int rainOffset)
        {
            if (PrecipCount == 0)
            {
                return;
            }
            graphics.Clear(ClearOptions.Stencil, Color.Black, 0, 0);

            // draw precip polys

            graphics.DepthStencilState = stencilState0;
            graphics.BlendState = BlendState.NonPremultiplied;
            graphics.RasterizerState = RasterizerState.CullCounterClockwise;

            // draw with matrices
            for (int i = 0; i < PrecipCount; i++)
            {
                DrawBrush(PrecipList[i], Vector3.Zero, camera, false, null);
            }

            // second pass - draw rain
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap, stencilState1, RasterizerState.CullCounterClockwise);
            // Two stacked copies make the scroll wrap. With a 720-high view and rainOffset 300,
            // they cover -420 to 300 and 300 to 1020, so rows 0 to 720 are filled.
            spriteBatch.Draw(rainTexture, new Rectangle(0, rainOffset - view.Height, view.Width, view.Height), Color.White);
            spriteBatch.Draw(rainTexture, new Rectangle(0, rainOffset, view.Width, view.Height), Color.White);
            spriteBatch.End();
            graphics.DepthStencilState = DepthStencilState.DepthRead;
            graphics.RasterizerState = RasterizerState.CullCounterClockwise;
        }

        /// <summary>
        /// Uses the same batching as opaque brushes. Precipitation brushes found here also join
        /// PrecipList, which was reset in DrawOpaqueBrushes.
        /// </summary>
        public void DrawTransparentBrushes(GameTime gameTime, Camera camera)
        {
            // draw transparent brushes
            DrawBrushes(camera, transparentMeshListCount3, TransparentMeshList3, null);
        }

        /// <summary>
        /// Draws only dynamic props flagged as transparent. DrawOpaqueModels draws the
        /// non-transparent ones, so each dynamic prop is drawn by one of the two.
        /// </summary>
        public void DrawTransparentModels(Camera camera)
        {
            for (int i = 0; i < modelCount3; i++)
            {
                BaseModel.ModelType modelType = ModelList3[i].GetModelType();
                switch (modelType)
                {
                    case BaseModel.ModelType.Dynamic:
                            BaseProp prop = (BaseProp)ModelList3[i];
                            if (prop.Transparent)
                            {
                                prop.DrawTransparent(graphics, camera);
                            }
                        break;
                }
            }
        }

        /// <summary>
        /// Zeroes PrecipCount and the debug counters and advances textureOffset, so DrawRain sees
        /// only precipitation found from this call onward.
        /// </summary>
        public void DrawOpaqueBrushes(GameTime gameTime, Camera camera)
        {
            textureOffset += (float)gameTime.ElapsedGameTime.TotalSeconds * 0.02f;

            DrawMeshCalls = OverrunMeshCalls = 0;
            PrecipCount = 0;

            graphics.DepthStencilState = DepthStencilState.Default;

            // draw opaque brushes
            DrawBrushes(camera, meshListCount3, MeshList3, null);
        }

        /// <summary>
        /// Calls each model's draw overload according to its type and skips static models.
        /// Instanced door brushes are drawn once after the loop.
        /// </summary>
        public void DrawOpaqueModels(GameTime gameTime, Camera camera)
        {
            for (int i = 0; i < modelCount3; i++)
            {
                BaseModel.ModelType modelType = ModelList3[i].GetModelType();
                switch (modelType)
                {
                    case BaseModel.ModelType.Static:
                        break;
                    case BaseModel.ModelType.Door:
                        {
                            BaseDoor prop = (BaseDoor)ModelList3[i];
                            prop.Draw(graphics, camera);
                        }
                        break;
                    case BaseModel.ModelType.Platform:
                        {
                            Platform prop = (Platform)ModelList3[i];
                            prop.Draw(graphics, camera);
                        }
                        break;
                    case BaseModel.ModelType.UpgradeStation:
                    case BaseModel.ModelType.Switch:
                        {
                            BaseProp prop = (BaseProp)ModelList3[i];
                            prop.Draw(graphics, camera, gameTime);
                        }
                        break;
                    case BaseModel.ModelType.Dynamic:
                        {
                            BaseProp prop = (BaseProp)ModelList3[i];
                            if (!prop.Transparent)
                            {
                                prop.Draw(graphics, camera, gameTime);
                            }
                        }
                        break;
                    case BaseModel.ModelType.DoorControl:
                        {
                            BaseProp prop = (BaseProp)ModelList3[i];
                            prop.Draw(graphics, camera, gameTime);
                        }
                        break;
                }
            }
            GameDoor.DrawInstancedBrushes(graphics, camera);
        }

        /// <summary>
        /// Passes set 3 of the static and dynamic lights with their counts, so the renderer reads
        /// only the used part of each array.
        /// </summary>
        public void DrawLights(DeferredRenderer renderer, bool splitScreen, GameTime gameTime, Camera camera)
        {
            Vector3 ambientColor = GameMgr.AmbientColor;
            Vector3 environmentColor = GameMgr.EnvironmentColor;
            renderer.DrawLights(gameTime, camera, LightList3, lightCount3, DynamicLightList3, DynamicLightCount3, splitScreen, ambientColor, environmentColor);
        }

    }
}
