/*
 * Groups world-space decal quads by texture and draws them in batches through a three-stage,
 * per-view pipeline. DecalManager keeps one Decal per texture name, and each Decal owns its
 * DecalInstance quads and merges them into one vertex and index array once InitDecals has sized
 * the arrays. Each frame, instances queue into their Decal's first list, and the Decal registers
 * itself once in the DecalViewManager for that view. CommitDrawList then snapshots the first lists
 * into the second, CopyDrawList rebuilds vertices from the second and snapshots into the third,
 * and DrawList renders the third. Alternatively, InitDecals with copyAll fills every buffer once
 * for DrawAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Abducted
{
    class Decal
    {
        /// <summary>
        /// Slots in the effects array, with MaxEffects as its size; the constructor fills six of
        /// them and the rest stay null.
        /// </summary>
        enum EffectNames
        {
            Texture,
            Glow,
            TextureOffset,
            World,
            View,
            Projection,
            Rotation,
            Alpha,
            Ambient,
            Brightness,
            MaxEffects,
        };

        DecalManager manager;
        /// <summary>
        /// decalList1 gathers instances queued this frame and decalList2 holds the committed
        /// snapshot that CopyDecalList turns into vertices; Init sizes both to decalCount.
        /// </summary>
        DecalInstance[] decalList1, decalList2;

        /// <summary>
        /// Merged draw buffers hold four vertices and six indices per quad, with the i-th quad at
        /// offsets i*4 and i*6.
        /// </summary>
        public VertexPositionNormalTextureColor[] Vertices;
        public short[] Indexes;

        /// <summary>
        /// queuedCount1 is the length filled in decalList1, queuedCount2 the length in decalList2,
        /// and queuedCount3 the number of quads currently in Vertices/Indexes, which Draw renders.
        /// </summary>
        int queuedCount1, queuedCount2;
        /// <summary>
        /// Set while this Decal sits in a view's draw list, so AddDrawList registers it with the
        /// manager only for the first queued instance.
        /// </summary>
        public bool Queued;
        public int decalCount;
        public int queuedCount3;

        string textureName;
        public Texture2D texture;
        Effect quadEffect;

        List<DecalInstance> decals = new List<DecalInstance>();
        EffectParameter[] effects = new EffectParameter[(int)EffectNames.MaxEffects];

        /// <summary>
        /// Caches the effect parameter handles once; Draw sets them again on every call.
        /// </summary>
        public Decal(ContentManager content, ContentManager effectContent, DecalManager manager, string name, string effectName)
        {
            this.manager = manager;
            textureName = name;
            texture = content.Load<Texture2D>(name);
            quadEffect = effectContent.Load<Effect>(effectName);

            effects[(int)EffectNames.Texture] = quadEffect.Parameters["DiffuseTexture"];
            effects[(int)EffectNames.World] = quadEffect.Parameters["World"];
            effects[(int)EffectNames.View] = quadEffect.Parameters["View"];
            effects[(int)EffectNames.Projection] = quadEffect.Parameters["Projection"];
            effects[(int)EffectNames.Ambient] = quadEffect.Parameters["AmbientColor"];
            effects[(int)EffectNames.Brightness] = quadEffect.Parameters["Brightness"];

            effects[(int)EffectNames.World].SetValue(Matrix.Identity);
            effects[(int)EffectNames.Texture].SetValue(texture);
        }

        /// <summary>
        /// All instances must be added before Init, because Init sizes every buffer from
        /// decalCount.
        /// </summary>
        public void AddDecal(DecalInstance decalInstance)
        {
            decals.Add(decalInstance);
            decalCount++;
        }

        public void ClearDecals()
        {
            decalList1 = null;
            decalList2 = null;

            Vertices = null;
            Indexes = null;
        }

        /// <summary>
        /// For example, 5 instances give 20 vertices and 30 indices.
        /// </summary>
        public void Init(GraphicsDevice graphics, bool copyAll)
        {
            decalList1 = new DecalInstance[decalCount];
            decalList2 = new DecalInstance[decalCount];

            Vertices = new VertexPositionNormalTextureColor[decalCount * 4];
            Indexes = new short[decalCount * 6];
        }

        /// <summary>
        /// Copies every instance into the merged buffers and makes all of them drawable, without
        /// touching the queue lists.
        /// </summary>
        public void CopyAll()
        {
            // copy the vertex data to our static buffer
            for (int i = 0; i < decalCount; i++)
            {
                Array.Copy(decals[i].Vertices, 0, Vertices, i * 4, 4);

                for (int j = 0; j < 6; j++)
                {
                    // Local indices 0..3 are shifted to the quad's slot, so for i = 2 local index
                    // 3 becomes 11; the short cast holds only while decalCount*4 stays within
                    // short range, that is, up to 8192 quads.
                    Indexes[i * 6 + j] = (short)(decals[i].Indexes[j] + i * 4);
                }
            }
            queuedCount3 = decalCount;
        }

        /// <summary>
        /// Once decalList1 is full, further instances are ignored until CommitDecalList resets the
        /// count.
        /// </summary>
        public void AddDrawList(int viewIndex, DecalInstance decal)
        {
            if (queuedCount1 < decalList1.Length)
            {
                decalList1[queuedCount1] = decal;
                queuedCount1++;
                if (!Queued)
                    manager.AddDrawList(viewIndex, this);

                Queued = true;
            }
        }

        /// <summary>
        /// Resets the Queued flags of this frame's instances and of this Decal so they can queue
        /// again; queuedCount1 is left unchanged.
        /// </summary>
        public void ClearDrawList()
        {
            for (int i = 0; i < queuedCount1; i++)
            {
                decalList1[i].Queued = false;
            }
            Queued = false;
        }

        /// <summary>
        /// Snapshots the gathered instances into decalList2 and clears their Queued flags so
        /// DecalInstance.Draw can queue them next frame, then restarts gathering.
        /// </summary>
        public void CommitDecalList()
        {
            queuedCount2 = queuedCount1;

            if (queuedCount2 > 0)
            {
                Array.Copy(decalList1, decalList2, queuedCount2);
                for (int i = 0; i < queuedCount2; i++)
                {
                    decalList1[i].Queued = false;
                }
            }
            queuedCount1 = 0;
            Queued = false;
        }

        /// <summary>
        /// Rebuilds the merged buffers from the committed snapshot alone, so Draw renders only the
        /// last committed frame's instances; the index offset works as in CopyAll.
        /// </summary>
        public void CopyDecalList()
        {
            queuedCount3 = queuedCount2;
            for (int i = 0; i < queuedCount3; i++)
            {
                Array.Copy(decalList2[i].Vertices, 0, Vertices, i * 4, 4);

                for (int j = 0; j < 6; j++)
                {
                    Indexes[i * 6 + j] = (short)(decalList2[i].Indexes[j] + i * 4);
                }
            }
        }

        public void Draw(Camera camera, GraphicsDevice graphics)
        {
            effects[(int)EffectNames.Projection].SetValue(camera.Projection);
            effects[(int)EffectNames.View].SetValue(camera.View);
            effects[(int)EffectNames.Texture].SetValue(texture);
            effects[(int)EffectNames.World].SetValue(Matrix.Identity);
            // Brightness is a percentage turned into a factor, so 50 becomes 0.5.
            effects[(int)EffectNames.Brightness].SetValue(GameSettings.Brightness / 100.0f);

            // Every pass draws the same batch: queuedCount3 quads give queuedCount3*4 vertices and
            // queuedCount3*2 triangles.
            for (int i = 0; i < quadEffect.CurrentTechnique.Passes.Count; i++)
            {
                quadEffect.CurrentTechnique.Passes[i].Apply();
                GameMgr.drawPrimitivesCount++;

                graphics.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, Vertices, 0, queuedCount3 * 4,
                                                   Indexes, 0, queuedCount3 * 2);
            }
        }
    }

    /// <summary>
    /// Per-view list of Decal batches that have queued instances, moved through the same gather,
    /// commit and copy stages as each Decal's own lists.
    /// </summary>
    class DecalViewManager
    {
        // buffers to regulate  the drawing at the right time
        Decal[] drawList1, drawList2, drawList3;
        int drawCount1, drawCount2, drawCount3;

        public void Clear()
        {
            drawList1 = null;
            drawList2 = null;
            drawList3 = null;

            drawCount1 = drawCount2 = drawCount3 = 0;
        }

        /// <summary>
        /// The capacity is the number of Decal batches, and AddDrawList relies on each Decal adding
        /// itself at most once while its Queued flag stays set.
        /// </summary>
        public void InitDecals(GraphicsDevice graphics, int count)
        {
            drawList1 = new Decal[count];
            drawList2 = new Decal[count];
            drawList3 = new Decal[count];

            drawCount1 = drawCount2 = drawCount3 = 0;
        }

        public void AddDrawList(Decal decal)
        {
            // Before InitDecals the list is null and the call is ignored.
            if (drawList1 != null) drawList1[drawCount1++] = decal;
        }

        /// <summary>
        /// drawCount1 is left unchanged, so the listed Decals are still seen by CommitDrawList.
        /// </summary>
        public void ClearDrawList()
        {
            for (int i = 0; i < drawCount1; i++)
            {
                drawList1[i].ClearDrawList();
            }
        }

        /// <summary>
        /// Must run before CopyDrawList each frame; it snapshots this view's Decals, commits each
        /// one's instance list and restarts gathering.
        /// </summary>
        public void CommitDrawList()
        {
            drawCount2 = drawCount1;
            if (drawCount2 > 0)
            {
                Array.Copy(drawList1, drawList2, drawCount2);
                for (int i = 0; i < drawCount2; i++)
                {
                    drawList1[i].CommitDecalList();
                }
            }
            drawCount1 = 0;
        }

        public void CopyDrawList()
        {
            drawCount3 = drawCount2;
            if (drawCount3 > 0)
            {
                Array.Copy(drawList2, drawList3, drawCount3);
                for (int i = 0; i < drawCount3; i++)
                {
                    drawList2[i].CopyDecalList();
                }
            }
        }

        public void DrawList(Camera camera, GraphicsDevice graphics)
        {
            graphics.BlendState = BlendState.AlphaBlend;
            // DepthRead tests against depth without writing it, so decals are hidden by geometry
            // but never by one another.
            graphics.DepthStencilState = DepthStencilState.DepthRead;
            graphics.SamplerStates[0] = SamplerState.LinearClamp;
            for (int i = 0; i < drawCount3; i++)
            {
                // Decals whose last copy held no quads are skipped.
                if (drawList3[i].queuedCount3 > 0)
                    drawList3[i].Draw(camera, graphics);
            }
        }
    }

    /// <summary>
    /// Owns every Decal batch, keyed by texture name, plus two view managers addressed by viewIndex
    /// 0 and 1.
    /// </summary>
    class DecalManager
    {
        Dictionary<string, Decal> Decals = new Dictionary<string, Decal>();
        DecalViewManager[] viewManager = new DecalViewManager[] { new DecalViewManager(), new DecalViewManager() };

        /// <summary>
        /// The first instance with a given name creates its Decal, and later ones join that batch;
        /// calls must come before InitDecals.
        /// </summary>
        public void AddDecal(GameLevel level, ContentManager content, ContentManager effectContent, string name, Vector3 origin, Vector3 normal, Vector3[] scale, float textureScale)
        {
            if (!Decals.ContainsKey(name))
            {
                Decals.Add(name, new Decal(content, effectContent, this, name, "effects/decal"));
            }

            Decal decal = Decals[name];
            DecalInstance decalInstance = new DecalInstance(level, decal, origin, normal, scale, textureScale);
            decal.AddDecal(decalInstance);
        }

        public void AddDecal(BSPLoader.Level level, ContentManager content, ContentManager effectContent, string name, Vector3 origin, Vector3 normal, Vector3[] scale, float textureScale, Vector3 ambient)
        {
            if (!Decals.ContainsKey(name))
            {
                Decals.Add(name, new Decal(content, effectContent, this, name, "effects/decal"));
            }

            Decal decal = Decals[name];
            DecalInstance decalInstance = new DecalInstance(level, decal, origin, normal, scale, textureScale, ambient);
            decal.AddDecal(decalInstance);
        }

        /// <summary>
        /// Afterwards AddDecal and InitDecals must run again before anything is drawn.
        /// </summary>
        public void Clear()
        {
            foreach (var decal in Decals.Values)
            {
                decal.ClearDecals();
            }
            Decals.Clear();
            viewManager[0].Clear();
            viewManager[1].Clear();
        }

        /// <summary>
        /// Sizes every batch and both view lists to the current batch count; with copyAll every
        /// quad is also copied at once, which is what DrawAll renders.
        /// </summary>
        public void InitDecals(GraphicsDevice graphics, bool copyAll)
        {
            foreach (var decal in Decals.Values)
            {
                decal.Init(graphics, copyAll);
            }

            viewManager[0].InitDecals(graphics, Decals.Count);
            viewManager[1].InitDecals(graphics, Decals.Count);

            if (copyAll)
            {
                foreach (var decal in Decals.Values)
                {
                    decal.CopyAll();
                }
            }
        }

        public void AddDrawList(int viewIndex, Decal decal)
        {
            viewManager[viewIndex].AddDrawList(decal);
        }

        /// <summary>
        /// The second view is processed only when GameSettings.PlayerCount is above zero, and
        /// CopyDrawList follows the same rule, so call Commit then Copy each frame.
        /// </summary>
        public void CommitDrawList()
        {
            viewManager[0].CommitDrawList();
            if (GameSettings.PlayerCount > 0)
                viewManager[1].CommitDrawList();
        }

        public void ClearDrawList(int viewIndex)
        {
            viewManager[viewIndex].ClearDrawList();
        }

        public void CopyDrawList()
        {
            viewManager[0].CopyDrawList();
            if (GameSettings.PlayerCount > 0)
                viewManager[1].CopyDrawList();
        }

        public void DrawList(int viewIndex, Camera camera, GraphicsDevice graphics)
        {
            graphics.BlendState = BlendState.AlphaBlend;
            graphics.DepthStencilState = DepthStencilState.DepthRead;
            graphics.SamplerStates[0] = SamplerState.LinearClamp;

            viewManager[viewIndex].DrawList(camera, graphics);
        }

        /// <summary>
        /// Draws every batch with whatever its buffers last held, bypassing the view lists, for
        /// example everything after InitDecals with copyAll.
        /// </summary>
        public void DrawAll(Camera camera, GraphicsDevice graphics)
        {
            foreach (var decal in Decals.Values)
            {
                decal.Draw(camera, graphics);
            }
        }
    }
}
