/*
 * Loads a BSP level together with its asset manifest, builds lookup tables from it (per-node
 * GameNodes, per-cluster node lists, per-area reachability bit sets), creates game objects from
 * the level's entities and props, and then culls and draws the level for one or two player views
 * each frame. LoadContent has to run first. It starts a background thread that preloads the
 * manifest assets, processes geometry, collision, skybox, entities, doors and props, and only at
 * the end sets LoadDone, which DrawVis checks before doing anything. Each frame, DrawVis decodes
 * the camera cluster's compressed visibility row and queues visible leaves into a per-view
 * ViewManager. CommitDrawList and CopyDrawList then pass those lists on under a shared lock, and
 * Draw, DrawTransparent and the other draw methods render them. Most calls touch the second
 * ViewManager only when a second player is configured and enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using BSPLoader;
using SkinnedModel;
using SpriteBatch = Microsoft.Xna.Framework.Graphics.SpriteBatch;
using Texture2D = Microsoft.Xna.Framework.Graphics.Texture2D;
using Texture = Microsoft.Xna.Framework.Graphics.Texture;
using Model = Microsoft.Xna.Framework.Graphics.Model;
using Effect = Microsoft.Xna.Framework.Graphics.Effect;
using GameTime = Microsoft.Xna.Framework.GameTime;
using TextureCube = Microsoft.Xna.Framework.Graphics.TextureCube;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using System.IO;
using System.Threading;

namespace Abducted
{
    /// <summary>
    /// Owns the loaded Level, the GameNode and cluster tables built from it, and two ViewManagers
    /// indexed by view, used as LoadContent once and then DrawVis, commit/copy and draw calls each
    /// frame.
    /// </summary>
    class GameLevel
    {
        /// <summary>
        /// Slot indices into each skybox EffectParameterSettings: LoadContent maps effect parameter
        /// names to these slots and DrawSkybox sets values by slot, so a new slot must stay below
        /// MaxEffectNames, which sizes the slot array.
        /// </summary>
        public class SkyboxEffectNames
        {
            // texture
            public const int DiffuseTexture = 0;
            // float of brightness
            public const int Brightness = 1;
            // matrix of world
            public const int World = 2;
            // matrix of view
            public const int View = 3;
            // matrix of projection
            public const int Projection = 4;
            // Must be last
            public const int MaxEffectNames = 5;
        }

        GraphicsDevice graphics;
        Model skyboxModel;
        /// <summary>
        /// Six sky faces, loaded in the order up, ft, bk, rt, lf, dn; DrawSkybox hands them out to
        /// skybox effects in mesh/effect order, so that order decides which face lands on which
        /// mesh.
        /// </summary>
        Texture2D[] skyboxTextures = new Texture2D[6];
        /// <summary>
        /// Fog end used only when static models are drawn through the sky camera in Draw; FogEnd
        /// below is used for the normal static model passes.
        /// </summary>
        float SkyboxFogEnd = 20000.0f;
        float FogEnd = 8000.0f;

        Random random = new Random();

        /// <summary>
        /// Set from the light_environment entity in LoadContent; if several exist, the last one
        /// processed wins.
        /// </summary>
        Lights EnvLight;

        /// <summary>
        /// One GameNode per level node at the same index as level.Nodes, built by ProcessNodes;
        /// FindLeaf and the Clusters table index into it with level node indices.
        /// </summary>
        public GameNode[] Nodes;

        AbductedGame game;

        /// <summary>
        /// For each visibility cluster, the GameNodes whose cluster equals that index; built near
        /// the end of LoadContent and read by DrawVis for every set PVS bit.
        /// </summary>
        List<GameNode>[] Clusters;

        #region structure definitions
        /// <summary>
        /// A player start read from an info_player_start or info_teleport_destination entity, with
        /// position converted from level space and rotation in radians.
        /// </summary>
        public struct StartInfo
        {
            public Vector3 position;
            public Vector3 rotation;
            public bool isMaster;
            /// <summary>
            /// Bit mask tested against the entity's spawnflags to mark a master start.
            /// </summary>
            public const int Master = 1;
        }
        #endregion
        /// <summary>
        /// One entry per skybox mesh effect, appended in the same mesh/effect order that DrawSkybox
        /// walks, so the running Index in both loops refers to the same effect.
        /// </summary>
        List<EffectParameterSettings> SkyboxSettings = new List<EffectParameterSettings>();

        AlphaTestEffect stencilAlphaTestEffect;
        BrushVertex[] VertexList = new BrushVertex[4096];
        int[] IndexList = new int[4096];
        /// <summary>
        /// Configured at the end of LoadContent: state 0 writes stencil value 1 wherever a pixel is
        /// drawn, state 1 passes only where the stencil already equals 1 and leaves depth alone.
        /// </summary>
        DepthStencilState stencilState0 = new DepthStencilState();
        DepthStencilState stencilState1 = new DepthStencilState();

        /// <summary>
        /// Viewport size captured once, at the end of LoadContent.
        /// </summary>
        int viewportWidth;
        int viewportHeight;

        public Level level;
        Matrix World;

        Texture2D debugGrid;

        GameMgr gameMgr;

        public List<StartInfo> playerStart = new List<StartInfo>();

        /// <summary>
        /// The sky_camera entity, or null when the level has none; exposed through SkyCamera.
        /// </summary>
        BSPLoader.Level.Entity skyCamera;

        /// <summary>
        /// Index 0 is the first player's view and index 1 the second's; each collects its own
        /// visible models, meshes and lights.
        /// </summary>
        ViewManager[] viewMgr = new ViewManager[] { new ViewManager(), new ViewManager() };

        public GameLevel(AbductedGame game)
        {
            this.game = game;
        }

        /// <summary>
        /// Loads a model and gives every mesh part its own clone of one new BasicEffect, so parts
        /// can be set up independently; graphics must already be set, which LoadContent does first.
        /// </summary>
        private Model LoadModel(ContentManager content, string assetName)
        {
            BasicEffect basicEffect = new BasicEffect(graphics);
            Model model = content.Load<Model>(assetName);
            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (ModelMeshPart part in mesh.MeshParts)
                {
                    part.Effect = basicEffect.Clone();
                }
            }
            return model;
        }

        public BSPLoader.Level.Entity SkyCamera { get { return skyCamera; } }

        /// <summary>
        /// Brush model names have the form "*N": the star is stripped and N is parsed as an index
        /// into level.Geometry. For example "*3" returns Geometry[3], while "3", or "*99" in a
        /// level with fewer models, returns null.
        /// </summary>
        public BrushModel FindModel(string Name)
        {
            if (Name.Substring(0, 1) != "*")
                return null;
            string Num = Name.Substring(1, Name.Length - 1);
            Int32 Value = BSPLoader.BSPConvert.ToInt32(Num);
            if (Value >= level.Geometry.Length)
                return null;
            return level.Geometry[Value];
        }

        /// <summary>
        /// Linear search that returns the first entity whose first targetname value equals name,
        /// skipping entities without a targetname, or null when none matches.
        /// </summary>
        public BSPLoader.Level.Entity FindEntity(string name)
        {
            for (int Entity = 0; Entity < level.Entities.Length; Entity++)
            {
                List<string> Value;
                if (level.Entities[Entity].keyvalues.TryGetValue("targetname", out Value))
                    if (Value[0] == name)
                        return level.Entities[Entity];
            }
            return null;
        }

        /// <summary>
        /// Sized in LoadContent to one bit per cluster rounded up to whole bytes, plus one byte;
        /// DrawVis writes the expanded PVS row of the camera's cluster into it.
        /// </summary>
        public byte[] decompressVis;

        /// <summary>
        /// Expands one cluster's run-length-encoded visibility row, starting at bitofs[cluster][0].
        /// A nonzero byte is copied as is; a zero byte is followed by a count byte that stands for
        /// that many zero bytes.
        /// </summary>
        private void DecompressVis(BSPLoader.Level.VisData dvis, int cluster, byte[] inval, byte[] decompressed)
        {
            int c;
            int inPointer = dvis.bitofs[cluster][0];

            // inPointer is an index into the buffer, and we measure our place by the offset from the start
            // outPointer is the output buffer position, up to (dvis.numclusters + 7) >> 3)
            int outPointer = 0;
            // Output length in bytes, one bit per cluster: 20 clusters gives (20 + 7) >> 3 = 3
            // bytes.
            c = (dvis.numclusters + 7) >> 3;
            int Count;
            do
            {
                if ((inval[inPointer]) != 0)
                {
                    decompressed[outPointer++] = inval[inPointer++];
                    continue;
                }

                // A zero marker: the following byte is the run length, and both bytes are
                // consumed.
                Count = inval[inPointer + 1];
                inPointer += 2;
                // Clamps the run so it never writes past c, e.g. outPointer 2, Count 5, c 3 gives
                // Count 1.
                if ((outPointer + Count) > c)
                {
                    Count = (c) - outPointer;
                }
                while (Count != 0)
                {
                    decompressed[outPointer++] = 0;
                    Count--;
                }
            }
            while (outPointer < c);
        }

        /// <summary>
        /// Reset and counted in every DrawVis call; the "2" copies hold the totals of the last
        /// finished call for stats. They are static, so with two views they reflect whichever view
        /// ran DrawVis last.
        /// </summary>
        public static int fustrumCount;
        public static int fustrumCount2;
        public static int nodeCount;
        public static int nodeCount2;
        /// <summary>
        /// Last leaf found with a valid cluster; DrawVis falls back to it when the camera point
        /// lands in a leaf whose cluster is negative.
        /// </summary>
        GameNode lastGoodNode;

        /// <summary>
        /// Set only as the last step of LoadContent, so DrawVis does nothing while loading is still
        /// in progress.
        /// </summary>
        bool LoadDone = false;

        /// <summary>
        /// Only queues the node's entities, meshes and lights into the chosen view's manager; the
        /// actual drawing happens later through the commit and draw calls.
        /// </summary>
        private void DrawLeaf(int viewIndex, GameNode node, Camera camera, TimeSpan ElapsedGameTime)
        {
            viewMgr[viewIndex].AddModels(viewIndex, node.entities, gameMgr, camera, ElapsedGameTime);
            viewMgr[viewIndex].AddMeshes(node.meshes, camera, ElapsedGameTime);
            viewMgr[viewIndex].AddLights(node.lights, camera, ElapsedGameTime);
        }

        /// <summary>
        /// Decodes the camera cluster's PVS row inline, using the same run-length scheme as
        /// DecompressVis. For each set bit it visits every node of that cluster and queues the node
        /// only if its area is reachable from the current area and its bounding sphere meets the
        /// frustum. The decoded row is also stored in decompressVis.
        /// </summary>
        public void DrawVis(int viewIndex, Vector3 position, Camera camera, TimeSpan ElapsedGameTime)
        {
            // counters used to calculate PVS and nodes drawn for detailed stats
            fustrumCount = 0;
            nodeCount = 0;

            if (!LoadDone)
                return;

            BoundingFrustum CameraFrustum = camera.Frustum;

            int i;

            int c;

            byte[] vis = level.m_VisData.visArray;

            viewMgr[viewIndex].ClearCounts();

            // pointNode is the node that the current camera point is in
            GameNode pointNode = CollisionRoutines.PointInLeaf(this, 0, position);
            if (pointNode == null)
                return;

            // A negative cluster has no PVS row, so the last good leaf stands in for it; before
            // any good leaf is known, nothing is queued. Both early returns also skip ClearQueued
            // and the decal and static model clears at the end.
            if (pointNode.cluster < 0)
            {
                if (lastGoodNode == null)
                    return;
                pointNode = lastGoodNode;
            }
            else
            {
                lastGoodNode = pointNode;
            }

            // Its visArray, filled by FloodAreas, has one bit set for each area reachable through
            // open portals, and is used below to drop nodes in closed-off areas.
            BSPLoader.Level.Area CurrentArea = level.Areas[pointNode.Area];


            int index = level.m_VisData.bitofs[pointNode.cluster][0];
            int o = 0;

            // Row length in bytes, computed the same way as in DecompressVis.
            c = (level.m_VisData.numclusters + 7) >> 3;
            int Count;
            do
            {
                // check the PVS, which represents the super set of drawing that might occur
                // now we are in the visible set, so we need to draw this cluster
                // iterate throughout all bits in this set
                if ((vis[index]) != 0)
                {
                    // Represents the first 8 nodes in this packed bit set
                    int l = o << 3;

                    // this is the current bit pattern at the output pointer
                    int current = (vis[index]);

                    // works like this. Assuming current = 1, only bit zero is set
                    // AND it with 1, bit zero is set and i == 0, therefore show cluster zero. Ignore other clusters
                    // AND it with 2, bit 1 is set and i == 1, therefore show cluster one, Ignore other clusters
                    // AND it with 4, bit 2 is set and i == 2, therefore show cluster two, Ignore other clusters
                    for (i = 0; i < 8; i++)
                    {
                        // We don't show unless bits match up
                        if ((current & (1 << i)) == 0)
                            continue;

                        foreach (GameNode node in Clusters[l + i])
                        {
                            // Area culling: a node in an area that can't be reached from the
                            // camera's area is skipped even when its cluster is in the PVS.
                            if (!GetBit(CurrentArea.visArray, node.Area))
                                continue;

                            nodeCount++;

                            fustrumCount++;

                            if (CameraFrustum.Intersects(node.sphere))
                            {
                                DrawLeaf(viewIndex, node, camera, ElapsedGameTime);
                            }
                        }
                    }
                    // Keeps the decoded byte and moves to the next one.
                    decompressVis[o++] = vis[index++];
                    continue;
                }

                // A zero run: its clusters are all invisible, so they are skipped without any
                // work; the bytes 0, 4 skip 32 clusters.
                Count = vis[index + 1];
                index += 2;
                if ((o + Count) > c)
                {
                    Count = (c) - o;
                }
                while (Count != 0)
                {
                    decompressVis[o++] = 0;
                    Count--;
                }
            }
            while (o < c);

            // Publishes this call's totals for the stats display.
            fustrumCount2 = fustrumCount;
            nodeCount2 = nodeCount;

            // Runs only after every visible leaf has been queued for this view.
            viewMgr[viewIndex].ClearQueued();


			// important to call stuff at the end
			gameMgr.decalManager.ClearDrawList(viewIndex);
			gameMgr.staticModelManager.ClearDrawList(viewIndex);
        }
        /// <summary>
        /// Taken only by CommitDrawList and CopyDrawList, so a commit and a copy never interleave;
        /// other members don't lock it.
        /// </summary>
        object thisLock = new object();

        /// <summary>
        /// Under the lock, commits the per-view lists, then the shared decal, sprite and static
        /// model lists and the sound list. The second view is included only when a second player is
        /// configured and enabled.
        /// </summary>
        public void CommitDrawList()
        {
            lock (thisLock)
            {
                viewMgr[0].CommitDrawList();
                if (GameSettings.PlayerCount > 0 && AbductedGame.playerInfo[1].playerEnabled)
                    viewMgr[1].CommitDrawList();
                // decals and sprites are not split screen aware
                gameMgr.decalManager.CommitDrawList();
                gameMgr.spriteManager.CommitDrawList();
                gameMgr.staticModelManager.CommitDrawList();

                SoundManager.CommitSoundList(gameMgr);
            }
        }

        /// <summary>
        /// Same order and the same second-view guard as CommitDrawList, but without the sound list.
        /// </summary>
        public void CopyDrawList()
        {
            lock (thisLock)
            {
                viewMgr[0].CopyDrawList();
                if (GameSettings.PlayerCount > 0 && AbductedGame.playerInfo[1].playerEnabled)
                    viewMgr[1].CopyDrawList();
                // decals and sprites are not split screen aware
                gameMgr.decalManager.CopyDrawList();
                gameMgr.spriteManager.CopyDrawList();
                gameMgr.staticModelManager.CopyDrawList();
            }
        }

        /// <summary>
        /// Gives the light to the first view, and to the second when a second player is configured
        /// and enabled.
        /// </summary>
        public void AddLight(GameMgr.LightEntity light)
        {
            viewMgr[0].AddLight(light);
            if (GameSettings.PlayerCount > 0 && AbductedGame.playerInfo[1].playerEnabled)
                viewMgr[1].AddLight(light);
        }

        /// <summary>
        /// Drops the node, cluster, start and level data and clears the view managers; the second
        /// view is cleared only if the second player is enabled at the time of the call.
        /// </summary>
        public void Clear()
        {
            Nodes = null;
            viewMgr[0].Clear();
            if (GameSettings.PlayerCount > 0 && AbductedGame.playerInfo[1].playerEnabled)
                viewMgr[1].Clear();
            Clusters = null;
            playerStart.Clear();
            level = null;
        }

        /// <summary>
        /// Loads the level asset, widens levelBounds to hold every mesh of every brush model, and
        /// sets each mesh's effect from the material table using the mesh's materialIndex.
        /// </summary>
        public void LoadLevel(string levelName, ContentManager content)
        {
            this.level = content.Load<Level>(levelName);

            bool First = true;

            foreach (BrushModel model in this.level.Geometry)
            {
                foreach (BaseMesh mesh in model.Meshes)
                {
                    Level.ModelInfo info = mesh.Tag;
                    // The first mesh seeds the box, so the default empty box at the origin never
                    // widens the result; with no meshes at all, levelBounds keeps its default.
                    if (First)
                    {
                        First = false;
                        levelBounds = info.bounds;
                    }
                    else
                    {
                        levelBounds.Max = Vector3.Max(info.bounds.Max, levelBounds.Max);
                        levelBounds.Min = Vector3.Min(info.bounds.Min, levelBounds.Min);
                    }
                    mesh.Effect = this.level.Materials[info.materialIndex];
                }
            }
        }
        /// <summary>
        /// Assets listed in levelName + "_manifest"; LoadModels loads them into modelContent on the
        /// background thread, and ContentManager caching then lets the later entity and prop setup
        /// get them from that loaded content.
        /// </summary>
        AssetInfo[] modelManifest;
        ContentManager modelContent;
        /// <summary>
        /// Set at the end of LoadModels; LoadContent waits both for it and for the thread to report
        /// Done.
        /// </summary>
        bool modelsLoaded = false;
        BackgroundThread modelLoadingThread = null;

        /// <summary>
        /// LoadContent sets the thread field to null once its wait finishes, so this has an effect
        /// only while LoadContent is still waiting.
        /// </summary>
        public void CloseThreads()
        {
            if (modelLoadingThread != null && !(modelLoadingThread.Done))
                modelLoadingThread.Finish();
        }

        /// <summary>
        /// Runs on the background thread started by LoadContent, loading each manifest asset with
        /// the loader that matches its type; asset types not listed are skipped.
        /// </summary>
        public void LoadModels()
        {
            int Count = 0;
            foreach (AssetInfo asset in modelManifest)
            {
                Count++;
                // In background thread
                switch (asset.assetType)
                {
                    case AssetInfo.AssetType.Model:
                        modelContent.Load<StudioModel>(asset.name);
                        break;
                    case AssetInfo.AssetType.Prop:
                        modelContent.Load<Model>(asset.name);
                        break;
                    case AssetInfo.AssetType.Decal:
                        modelContent.Load<Texture2D>(asset.name);
                        break;
                }
            }
            modelsLoaded = true;
        }

        /// <summary>
        /// Union of all brush mesh bounds from LoadLevel, taken before the later origin offsets are
        /// applied.
        /// </summary>
        BoundingBox levelBounds = new BoundingBox();
        public Vector3 LevelMin { get { return levelBounds.Min; } }

        /// <summary>
        /// The order of steps matters. The loader thread starts first so that asset loading
        /// overlaps level processing, and ProcessNodes runs before collision and cluster setup,
        /// which use Nodes. Decals, entities and props come after the wait, since they load through
        /// modelContent. Doors are initialized before ParseDoors, doors receive their area portals
        /// before FloodAreas, and LoadDone is set last.
        /// </summary>
        public void LoadContent(GraphicsDevice graphics, ContentManager content, ContentManager modelContent, GameMgr gameMgr, string levelName)
        {
            this.graphics = graphics;
            this.gameMgr = gameMgr;
            this.modelContent = modelContent;
            modelsLoaded = false;
            modelManifest = content.Load<AssetInfo[]>(levelName + "_manifest");
            modelLoadingThread = new BackgroundThread(game);
            modelLoadingThread.Start(new BackgroundThread.BackgroundProc(LoadModels));
            AbductedGame.LoadingStage = "Loading Level ... ";

            LoadLevel(levelName, content);

            AbductedGame.LoadingStage = "Processing Nodes ... ";
            ProcessNodes(level.Nodes);

            AbductedGame.LoadingStage = "Processing Visibility ...";

            int numPixels = level.m_VisData.numclusters;
            // One bit per cluster, rounded up: 1000 clusters gives 125 bytes, and one extra byte
            // is added to the buffer.
            int numBytes = (numPixels + 7) >> 3;
            decompressVis = new byte[numBytes + 1];

            // process the collision model data
            AbductedGame.LoadingStage = "Processing Collisions ...";
            CollisionRoutines.ParseCollisionModels(this, level.CollisionModels);

            debugGrid = content.Load<Texture2D>("textures/debuggrid");

            AbductedGame.LoadingStage = "Processing Skybox ...";
            skyboxModel = content.Load<Model>("models/skybox2");
            
            // The face order here decides which texture each skybox effect receives in DrawSkybox.
            string[] fileList = new string[] { "up", "ft", "bk", "rt", "lf", "dn" };
            for (int Pass = 0; Pass < 6; Pass++)
            {
                skyboxTextures[Pass] = content.Load<Texture2D>("textures/sky" + fileList[Pass]);
            }

            List<BaseEntity> EntityList = new List<BaseEntity>();

            List<BSPLoader.Level.Entity> AreaList = new List<BSPLoader.Level.Entity>();

            

            // Name-to-slot map that each EffectParameterSettings uses to bind the skybox effect
            // parameters to SkyboxEffectNames slots.
            Dictionary<string, int> EffectParameters = new Dictionary<string, int>();
            EffectParameters.Add("DiffuseTexture", SkyboxEffectNames.DiffuseTexture);
            EffectParameters.Add("Brightness", SkyboxEffectNames.Brightness);
            EffectParameters.Add("View", SkyboxEffectNames.View);
            EffectParameters.Add("Projection", SkyboxEffectNames.Projection);
            EffectParameters.Add("World", SkyboxEffectNames.World);

            foreach (ModelMesh mesh in skyboxModel.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {
                    EffectParameterSettings skyP = new EffectParameterSettings(effect, SkyboxEffectNames.MaxEffectNames);
                    skyP.UpdateParameters(EffectParameters);
                    SkyboxSettings.Add(skyP);
                }
            }
            EffectParameters = null;


            GC.Collect();


            // Polls every 100 ms until the loader thread is Done and LoadModels has set
            // modelsLoaded, setting the loading text again on each pass.
            while (!modelLoadingThread.Done || !modelsLoaded)
            {
                AbductedGame.LoadingStage = "Loading Assets ...";
                Thread.Sleep(100);
            }
            modelLoadingThread = null;


            AbductedGame.LoadingStage = "Processing Decals ...";

            foreach (BSPLoader.Level.Decal decal in level.Decals)
            {
                gameMgr.decalManager.AddDecal(this, modelContent, content, decal.Texture, decal.Origin, decal.Normal, decal.Scale, decal.TextureScale);
            }

            gameMgr.decalManager.InitDecals(graphics, false);

            GC.Collect();
            AbductedGame.LoadingStage = String.Format("Processing Entities ...");

            

            // Entities with no classname, or with more than one classname value, are skipped.
            // Inside the switch, continue finishes the entity, while break (worldspawn, light) and
            // classnames not listed fall through to the if chain below.
            for (int Entity = 0; Entity < level.Entities.Length; Entity++)
            {
                List<string> Classname;
                if (!level.Entities[Entity].keyvalues.TryGetValue("classname", out Classname))
                    continue;
                if (Classname.Count != 1)
                    continue;
                switch (Classname[0])
                {
                    case "worldspawn":
                        // if we're told this world should be whitelit, find that out now
                        if (level.Entities[Entity].keyvalues.ContainsKey("lightscale"))
                        {
                            string lightscale = level.Entities[Entity].keyvalues["lightscale"][0];
                            gameMgr.flickerLightScale = BSPConvert.ToSingle(lightscale);
                        }
                        else
                        {
                            gameMgr.flickerLightScale = 0.2f;
                        }
                        break;
                    // If several sky_camera entities exist, the last one processed wins.
                    case "sky_camera":
                        skyCamera = level.Entities[Entity];
                        continue;
                    case "light_environment":
                        Vector3 ambientColor, skyColor;
                        EnvLight = Lights.AddLightEnv(level.Entities[Entity], out ambientColor, out skyColor);
                        GameMgr.AmbientColor = ambientColor;
                        GameMgr.EnvironmentColor = skyColor;
                        continue;
                    case "item_pickup":
                        EntityList.Add(ItemPickup.Create(gameMgr, level.Entities[Entity]));
                        continue;
                    // info_target only creates an InfoTarget, and info_teleport_destination is
                    // ignored unless UseInfoTarget is on. Every remaining case becomes a StartInfo
                    // and must have origin and angles keys, because indexing a missing key throws
                    // KeyNotFoundException.
                    case "info_teleport_destination":
                    case "info_target":
                    case "info_player_start":
                        if (Classname[0] == "info_target")
                        {
                            InfoTarget.Create(gameMgr, level.Entities[Entity]);
                            continue;
                        }

                        if (Classname[0] == "info_teleport_destination" && !GameSettings.UseInfoTarget)
                            continue;

                        string pos = level.Entities[Entity].keyvalues["origin"][0];
                        string rot = level.Entities[Entity].keyvalues["angles"][0];
                        int Flags = 0;
                        if (level.Entities[Entity].keyvalues.ContainsKey("spawnflags"))
                        {
                            string FlagsStr = level.Entities[Entity].keyvalues["spawnflags"][0];
                            Flags = BSPConvert.ToInt32(FlagsStr);
                        }

                        StartInfo info = new StartInfo();
                        // Master when spawnflags has the Master bit, or when the start comes from
                        // a teleport destination.
                        info.isMaster = ((Flags & StartInfo.Master) != 0) || Classname[0] == "info_target" || Classname[0] == "info_teleport_destination";
                        info.position = BSPConvert.ConvertVector3(
                                        BSPConvert.ConvertToVector3(pos));
                        // Degrees to radians, so 90 becomes about 1.571.
                        info.rotation = BSPConvert.ConvertToVector3(rot) / 180.0f * (float)Math.PI;
                        playerStart.Add(info);
                        continue;
                    case "info_npc_spawnpoint":
                        SpawnPointEntity CreatedSpawn = SpawnPointEntity.CreateSpawnPoint(gameMgr, level.Entities[Entity]);
                        EntityList.Add(CreatedSpawn);
                        continue;
                    case "npc_enemy":
                        EntityList.Add(EnemySpawnPoint.CreateSpawnPoint(gameMgr, level.Entities[Entity]));
                        continue;
                    case "path_corner":
                        PathNode.CreatePathNode(gameMgr, level.Entities[Entity]);
                        continue;
                    case "math_counter":
                        EntityList.Add(MathCounter.Create(gameMgr, level.Entities[Entity]));
                        continue;
                    case "logic_timer":
                        EntityList.Add(LogicTimer.Create(gameMgr, level.Entities[Entity]));
                        continue;
                    case "squadtimer":
                        EntityList.Add(SquadTimer.Create(gameMgr, level.Entities[Entity]));
                        continue;
                    case "logic_autosave":
                        EntityList.Add(LogicAutoSave.Create(gameMgr, level.Entities[Entity]));
                        continue;
                    case "game_text":
                        EntityList.Add(GameText.Create(gameMgr, level.Entities[Entity]));
                        continue;
                    case "scripted_sequence":
                        EntityList.Add(ScriptedSequence.Create(gameMgr, content, graphics, level.Entities[Entity]));
                        continue;
                    case "scripted_player":
                        EntityList.Add(ScriptedPlayer.Create(gameMgr, content, graphics, level.Entities[Entity]));
                        continue;
                    case "point_viewcontrol":
                        EntityList.Add(PointViewControl.Create(gameMgr, level.Entities[Entity]));
                        continue;
                    case "info_node_hint":
                        HintNode.CreateHintNode(gameMgr, level.Entities[Entity], HintNode.Type.Ground);
                        continue;
                    case "info_node_air_hint":
                        HintNode.CreateHintNode(gameMgr, level.Entities[Entity], HintNode.Type.Air);
                        continue;
                    // Both classnames produce the same assault node.
                    case "ai_goal_assault":
                        HintNode.CreateAssaultNode(gameMgr, level.Entities[Entity]);
                        continue;
                    case "assault_assaultpoint":
                        HintNode.CreateAssaultNode(gameMgr, level.Entities[Entity]);
                        continue;
                    // The new SoundEntity is not stored by this method.
                    case "ambient_generic":
                        new SoundEntity(gameMgr, content, level.Entities[Entity]);
                        continue;
                    case "env_sprite":
                        BaseSprite.CreateSprite(gameMgr, gameMgr.spriteManager, this, level.Entities[Entity], content);
                        continue;
                    case "env_billboard":
                        BaseSprite.CreateSprite(gameMgr, gameMgr.spriteManager, this, level.Entities[Entity], content);
                        continue;
					// Brush-based doors load from brush content, while the prop door cases below
					// load from models through modelContent.
					case "func_door_rotating":
					case "func_door_rotating_keyed":
                        GameDoor door = new GameDoor(gameMgr);
                        door.LoadBrushContent(content, graphics, level.Entities[Entity], this);
                        continue;
                    case "prop_door_rotating":
                    case "prop_door_rotating_keyed":
                        GameDoor propDoor = new GameDoor(gameMgr);
                        propDoor.LoadModelContent(content, modelContent, graphics, level.Entities[Entity], this);
                        continue;
                    case "prop_door_animated":
                        AnimatedGameDoor animDoor = new AnimatedGameDoor(gameMgr);
                        animDoor.LoadModelContent(content, modelContent, graphics, level.Entities[Entity], this);
                        continue;
                    case "prop_switch":
                        GameSwitch gSwitch = new GameSwitch(gameMgr);
                        gSwitch.LoadContent(content, modelContent, graphics, this, level.Entities[Entity]);
                        EntityList.Add(gSwitch);
                        continue;
                    // Area portals are kept until all entities exist, so that the door they target
                    // can be looked up by name afterwards.
                    case "func_areaportal":
                        AreaList.Add(level.Entities[Entity]);
                        continue;
                    case "prop_platform":
                        Platform platform = new Platform(gameMgr);
                        platform.LoadContent(content, graphics, this, level.Entities[Entity]);
                        continue;
                    case "npc_spawner":
                        EnemySpawner spawner = new EnemySpawner(gameMgr, level.Entities[Entity]);
                        EntityList.Add(spawner);
                        continue;
                    case "ai_arena_manager":
                        EnemyArenaManager arenaMgr = new EnemyArenaManager(gameMgr, level.Entities[Entity]);
                        arenaMgr.LoadContent(content, graphics);
                        EntityList.Add(arenaMgr);
                        continue;
                    // Needs targetname and origin keys; it adds a weapon pickup at the converted
                    // origin and a plain BaseEntity under that name to gameMgr.Entities.
                    case "weapon_crowbar":
                        string name = level.Entities[Entity].keyvalues["targetname"][0];
                        pos = level.Entities[Entity].keyvalues["origin"][0];
                        Vector3 Pos = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(pos));
                        gameMgr.AddPickup(TriggerAction.TriggerCommand.Weapon, 0, WeaponBase.WeaponType.Circle, Pos);
                        gameMgr.Entities.Add(new BaseEntity(name, Pos));
                        continue;
                    case "prop_customplatform":
                        CustomPlatform.CreateCustomPlatform(gameMgr, content, graphics, this, level.Entities[Entity]);
                        continue;
                    case "prop_detailmodel":
                        DetailModel detailModel = new DetailModel(gameMgr);
                        detailModel.LoadContent(content, graphics, this, level.Entities[Entity]);
                        continue;
                    // Falls through to the if chain, which has no light case, so nothing more
                    // happens for lights.
                    case "light":
                        Lights.AddLight(level.Entities[Entity]);
                        break;
                }

                // Classnames handled only here: triggers, brush origins, precipitation volumes,
                // physics and dynamic props, and custom and animated models.
                if (Classname.Count == 1)
                {
                    if (Classname[0] == "trigger_waterydeath")
                    {
                        EntityList.Add(GameTrigger.CreateWateryDeath(gameMgr, level.Entities[Entity]));
                    }
                    if (Classname[0] == "trigger_hurt")
                    {
                        // Hurt triggers go both into EntityList, for Initialize, and into
                        // gameMgr.TouchTriggers.
                        GameTrigger trig = GameTrigger.CreateTouch(gameMgr, level.Entities[Entity], GameTrigger.TriggerType.Hurt);
                        EntityList.Add(trig);
                        gameMgr.TouchTriggers.Add(trig);
                    }
                    if (Classname[0] == "trigger_once" || Classname[0] == "trigger_multiple")
                    {
                        EntityList.Add(GameTrigger.Create(gameMgr, level.Entities[Entity]));
                    }
                    if (Classname[0] == "trigger_changelevel")
                    {
                        EntityList.Add(GameTrigger.CreateChangeLevel(gameMgr, level.Entities[Entity]));
                    }
                    // Copies the entity origin, or zero if it has none, into each mesh's
                    // Tag.origin; the brush pass near the end of LoadContent moves bounds and
                    // spheres by it. An entity with no model key ends its processing here.
                    if (Classname[0] == "func_brush" ||
                        Classname[0] == "func_detail")
                    {
                        Vector3 Position = Vector3.Zero;
                        string Model = null;
                        if (level.Entities[Entity].keyvalues.ContainsKey("origin"))
                        {
                            string OriginStr = level.Entities[Entity].keyvalues["origin"][0];
                            Position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(OriginStr));
                        }
                        if (level.Entities[Entity].keyvalues.ContainsKey("model"))
                        {
                            Model = level.Entities[Entity].keyvalues["model"][0];
                        }
                        if (Model == null)
                            continue;
                        BrushModel mdl = FindModel(Model);
                        foreach (BaseMesh mesh in mdl.Meshes)
                        {
                            mesh.Tag.origin = Position;
                        }
                    }
                    // Marks every mesh of the referenced brush model with BrushModelType 1 and
                    // adds a Rain trigger that acts on intersection over the model's bounds.
                    if (Classname[0] == "func_precipitation")
                    {
                        Vector3 Position = Vector3.Zero;
                        string Model = null;
                        if (level.Entities[Entity].keyvalues.ContainsKey("model"))
                        {
                            Model = level.Entities[Entity].keyvalues["model"][0];
                        }
                        if (Model == null)
                            continue;
                        BrushModel mdl = FindModel(Model);
					    if (mdl == null)
						    continue;
                        for (int m = 0; m < mdl.Meshes.Length; m++)
                        {
                            mdl.Meshes[m].BrushModelType = 1;
                        }
                        GameTrigger rain = new GameTrigger(mdl.Tag.bounds.Min, mdl.Tag.bounds.Max, gameMgr);
                        TriggerAction act = new TriggerAction();
                        act.SetCommand(TriggerAction.TriggerCommand.Rain, gameMgr, TriggerAction.TriggerMode.Intersects, TriggerAction.FlagOp.FlagIgnore, 0);
                        rain.AddAction(act);
                        gameMgr.Triggers.Add(rain);
                    }

                    if (Classname[0] == "prop_dynamic" || Classname[0] == "prop_physics" || Classname[0] == "prop_physics_override" || Classname[0] == "prop_dynamic_override")
                    {
                        StaticModelManager.Create(gameMgr, this, graphics, Classname[0], level.Entities[Entity], modelContent);
                    }

                    // Only the DoorControl modeltype is accepted, and any other value throws; with
                    // no modeltype key, nothing is created.
                    if (Classname[0] == "prop_custommodel")
                    {
                        List<string> ModelType;
                        if (level.Entities[Entity].keyvalues.TryGetValue("modeltype", out ModelType))
                        {
                            if (ModelType[0] == "DoorControl")
                            {
                                DoorControl control = new DoorControl(gameMgr);
                                control.LoadContent(modelContent, graphics, this, level.Entities[Entity]);
                            }
                            else
                            {
                                throw new InvalidOperationException("Illegal animated prop type");
                            }
                        }
                    }

                    // upgradestation and transparent are the only accepted modeltype values and
                    // others throw; with no modeltype key, a plain AnimatedProp is created.
                    if (Classname[0] == "prop_animated")
                    {
                        List<string> ModelType;
                        if (level.Entities[Entity].keyvalues.TryGetValue("modeltype", out ModelType))
                        {
                            if (ModelType[0] == "upgradestation")
                            {
                                UpgradeStation station = new UpgradeStation(gameMgr);
                                station.LoadContent(modelContent, graphics, this, level.Entities[Entity]);
                            }
                            else if (ModelType[0] == "transparent")
                            {
                                AnimatedProp transprop = new AnimatedProp(gameMgr);
                                transprop.LoadContent(modelContent, graphics, this, level.Entities[Entity]);
                                transprop.Transparent = true;
                            }
                            else
                            {
                                throw new InvalidOperationException("Illegal animated prop type");
                            }
                        }
                        else
                        {
                            AnimatedProp prop = new AnimatedProp(gameMgr);
                            prop.LoadContent(modelContent, graphics, this, level.Entities[Entity]);
                        }
                    }
                }
            }

            GC.Collect();

            // Initialize runs only after every entity exists, in creation order.
            for (int m = 0; m < EntityList.Count; m++)
            {
                EntityList[m].Initialize(gameMgr);
            }

            gameMgr.spriteManager.InitSprites(graphics, false);

            // glue doors to area portals
            foreach (Level.Entity Door in AreaList)
            {
                // A portal entity needs both target and portalnumber. The target is looked up by
                // name and cast to GameDoor, and ids beyond the AreaPortals table are skipped.
                if (!Door.keyvalues.ContainsKey("target") || !Door.keyvalues.ContainsKey("portalnumber"))
                    continue;

                GameDoor model = (GameDoor)gameMgr.GetModel(Door.keyvalues["target"][0]);
                Int32 id = BSPConvert.ToInt32(Door.keyvalues["portalnumber"][0]);
                if (id >= level.AreaPortals.Length)
                    continue;

                // Every area portal whose PortalKey equals the id is attached, so one door can
                // receive more than one portal.
                foreach (Level.AreaPortal ares in level.AreaPortals)
                {
                    if (id == ares.PortalKey)
                    {
                        model.AddPortal(ares);
                    }
                }
            }

            foreach (Level.Area ares in level.Areas)
            {
                // One bit per area plus a spare byte: 10 areas gives 10/8 + 1 = 2 bytes, bits 0 to
                // 15.
                ares.visArray = new Byte[level.Areas.Length / 8 + 1];
            }
            FloodAreas();

            GC.Collect();

			AbductedGame.LoadingStage = String.Format("Processing Props ...");
			// Imported props load as a StudioModel. Prop-type props wrap an XNA Model in an
			// instanced StudioModel, and every one of its meshes gets the bounds of the whole
			// model.
			for (int Pass = 0; Pass < level.Props.Length; Pass++)
            {
                Level.StaticProps prop = level.Props[Pass];
                // Load as static
                if (prop.modelType == Level.ModelType.Imported)
                {
                    StudioModel mdl = modelContent.Load<StudioModel>(prop.name);
                    foreach (Level.PropInfo info in prop.info)
                    {
                        // Rotation about Y, then about Z with the angle negated (both in degrees),
                        // then translation; the local point (-30, 30, 0) moved by that transform
                        // is passed as the brightness sample position.
                        Matrix transform = Matrix.CreateRotationY(info.rotation.Y / 180f * (float)Math.PI) *
                            Matrix.CreateRotationZ(-info.rotation.Z / 180f * (float)Math.PI) *
                            Matrix.CreateTranslation(info.position);
                        Vector3 brightnessEst = Vector3.Transform(new Vector3(-30, 30, 0), transform);
                        gameMgr.staticModelManager.AddModel(
                            graphics,
                            null,
                            prop.name,
                            mdl,
                            transform,
                            this,
                            brightnessEst,
                            false, null);
                    }
                }
                else if (level.Props[Pass].modelType == BSPLoader.Level.ModelType.Prop)
                {
                    // Create a studiomodel imitation so that the object can be instanced
                    StudioModel instMdl = new StudioModel();
                    instMdl.instanced = true;
                    // get the model
                    Model mdl = modelContent.Load<Model>(prop.name);
                    // convert to list of meshes
                    instMdl.meshes = new StudioMesh[mdl.Meshes.Count];
                    // The model's Tag is cast to StaticModelInfo to supply the bounds.
                    StaticModelInfo modelInfo = (StaticModelInfo)mdl.Tag;
                    instMdl.bounds = modelInfo.Bounds;
                    for (int pass = 0; pass < mdl.Meshes.Count; pass++)
                    {
                        instMdl.meshes[pass] = new StudioMesh();
                        instMdl.meshes[pass].instanced = true;
                        instMdl.meshes[pass].modelMesh = mdl.Meshes[pass];
                        instMdl.meshes[pass].bounds = modelInfo.Bounds;
                    }

                    foreach (Level.PropInfo info in prop.info)
                    {
                        Matrix transform = Matrix.CreateRotationY(info.rotation.Y / 180f * (float)Math.PI) *
                            Matrix.CreateRotationZ(-info.rotation.Z / 180f * (float)Math.PI) *
                            Matrix.CreateTranslation(info.position);
                        Vector3 brightnessEst = Vector3.Transform(new Vector3(-30, 30, 0), transform);
                        gameMgr.staticModelManager.AddModel(
                            graphics,
                            null,
                            prop.name,
                            instMdl,
                            transform,
                            this,
                            brightnessEst,
                            false, null);
                    }
                }
            }
            
			AbductedGame.LoadingStage = "Initializing Level ...";
            // Doors are initialized before ParseDoors builds their collision data.
            for (int i = 0; i < gameMgr.Doors.Count; i++)
            {
                gameMgr.Doors[i].Initialize(gameMgr);
            }

            CollisionRoutines.ParseDoors(this, gameMgr.Doors);

            int TransparentSurfaces = 0;
            int OpaqueSurfaces = 0;

            // Brush models with an Owner are skipped. For every other mesh, info.bounds is
            // replaced by the box moved by info.origin and the sphere center is moved by the same
            // amount. Collision is built from the bounds grown by one unit on each side, and
            // transparent and opaque meshes are counted to size the view managers.
            foreach (BrushModel m in level.Geometry)
            {
                if (m.Owner != null)
                    continue;
                foreach (BaseMesh mesh in m.Meshes)
                {
                    Level.ModelInfo info = mesh.Tag;
                    info.bounds = new BoundingBox(info.bounds.Min + info.origin, info.bounds.Max + info.origin);
                    BoundingSphere box = mesh.Sphere;
                    box.Center = box.Center + info.origin;
                    mesh.Sphere = box;
                    BoundingBox brushBox = new BoundingBox(info.bounds.Min - Vector3.One, info.bounds.Max + Vector3.One);
                    CollisionRoutines.ParseBrushes(this, 0, mesh, brushBox);
                    if (info.transparent)
                        TransparentSurfaces++;
                    else
                        OpaqueSurfaces++;
                }
            }
            // The second view is sized whenever a second player is configured, whether or not that
            // player is enabled.
            viewMgr[0].LoadContent(graphics, OpaqueSurfaces, TransparentSurfaces, gameMgr.Doors.Count + gameMgr.Props.Count);
            if (GameSettings.PlayerCount > 0)
                viewMgr[1].LoadContent(graphics, OpaqueSurfaces, TransparentSurfaces, gameMgr.Doors.Count + gameMgr.Props.Count);
            // Only nodes with a cluster of zero or more are listed; each list is created when its
            // first node is added.
            Clusters = new List<GameNode>[level.m_VisData.numclusters];
            for (int i = 0; i < level.Nodes.Length; i++)
            {
                if (level.Nodes[i].cluster >= 0)
                {
                    if (Clusters[level.Nodes[i].cluster] == null)
                        Clusters[level.Nodes[i].cluster] = new List<GameNode>();
                    Clusters[level.Nodes[i].cluster].Add(Nodes[i]);
                }
            }

            // Identity world used by DrawCollision.
            World = Matrix.Identity;

            // Create a stencil value of 1 when we write portals
            stencilState0.StencilEnable = true;
            stencilState0.ReferenceStencil = 1;
            stencilState0.StencilFunction = CompareFunction.Always;
            stencilState0.StencilPass = StencilOperation.Replace;
            stencilState0.DepthBufferEnable = true;
            stencilState0.DepthBufferWriteEnable = true;

            // Test against a value of one when we draw subsequent portals. Don't write, only read
            stencilState1.StencilEnable = true;
            stencilState1.ReferenceStencil = 1;
            stencilState1.StencilFunction = CompareFunction.Equal;
            stencilState1.StencilPass = StencilOperation.Keep;
            stencilState1.DepthBufferEnable = false;
            stencilState1.DepthBufferWriteEnable = false;

            // Alpha test that passes only pixels with alpha above zero.
            stencilAlphaTestEffect = new AlphaTestEffect(graphics);
            stencilAlphaTestEffect.AlphaFunction = CompareFunction.Greater;
            stencilAlphaTestEffect.ReferenceAlpha = 0;

            viewportWidth = graphics.Viewport.Width;
            viewportHeight = graphics.Viewport.Height;

            LoadDone = true;

        }

        /// <summary>
        /// Sizes each configured view's light list to the number of lights, then builds the
        /// collision-side light data.
        /// </summary>
        public void InitLights(GameMgr.LightEntity[] lights)
        {
            viewMgr[0].InitLights(lights.Length);
            if (GameSettings.PlayerCount > 0)
                viewMgr[1].InitLights(lights.Length);

            CollisionRoutines.ParseLights(this, lights);
        }

        /// <summary>
        /// Returns null when index is past the end of the cubemap table.
        /// </summary>
        public TextureCube GetCubeMap(int index)
        {
            if (level.CubeMaps.Length > index)
                return level.CubeMaps[index];
            return null;
        }

        /// <summary>
        /// Nearest cubemap by squared distance; on a tie the earlier entry is kept, and with no
        /// positions the result is null. CubeMaps is indexed in step with CubeMapPositions.
        /// </summary>
        public TextureCube GetCubeMap(Vector3 position)
        {
            float dist = 0;
            TextureCube cube = null;
            // because of our cheap technique to generate cubemap references, we have to do a linear search of the entire cubemap array
            for (int i = 0; i < level.CubeMapPositions.Length; i++)
            {
                if (i == 0)
                {
                    cube = level.CubeMaps[i];
                    dist = Vector3.DistanceSquared(level.CubeMapPositions[i], position);
                    continue;
                }
                if (Vector3.DistanceSquared(level.CubeMapPositions[i], position) < dist)
                {
                    cube = level.CubeMaps[i];
                    dist = Vector3.DistanceSquared(level.CubeMapPositions[i], position);
                }
            }
            return cube;
        }

        /// <summary>
        /// First value stored under key, or an empty string when the key is absent.
        /// </summary>
        public static string FindKey(string key, Dictionary<string, List<string>> Keys)
        {
            if (Keys.ContainsKey(key))
                return Keys[key][0];
            return "";
        }

        public Vector3 GetSpawnPoint(int index)
        {
            return Vector3.Zero;
        }

        /// <summary>
        /// Wraps each level node in a GameNode at the same index.
        /// </summary>
        private void ProcessNodes(Level.Node[] nodes)
        {
            Nodes = new GameNode[nodes.Length];
            for (int i = 0; i < nodes.Length; i++)
                Nodes[i] = new GameNode(nodes[i]);
        }

        /// <summary>
        /// Finds the leaf, converts its node index to a leaf-relative index, and gamma-encodes the
        /// nearest sample's first color with exponent 1/2.2, so 0.25 becomes about 0.533; with no
        /// sample it returns zero.
        /// </summary>
        private Vector3 GetAmbient(Level level, Vector3 position)
        {
            int index = FindLeaf(position);

            Level.LightCube cube = GetLightCube(index - level.FirstLeaf, Nodes[index], position);
            Vector3 result = Vector3.Zero;
            if (cube == null)
                return result;
            result.X = (float)Math.Pow(cube.Color[0].X, 1.0f / 2.2f) * 1.0f;
            result.Y = (float)Math.Pow(cube.Color[0].Y, 1.0f / 2.2f) * 1.0f;
            result.Z = (float)Math.Pow(cube.Color[0].Z, 1.0f / 2.2f) * 1.0f;
            return result;
        }

        // Ambient lights are refrence in an 8-bit form and have to be translated from cube coordinates into what percentage of X, Y, Z the position exists
        private float CalcLeafPos(float min, float max, byte range)
        {
            // Maps a byte from 0 to 255 linearly onto min..max: with min 0, max 100 and range 51,
            // the result is 20.
            float r = (float)range / 255.0f;
            return (max - min) * r + min;
        }

        // Leaves have a great deal of ambient lights. Extracts the "nearest" light to the position
        // It is important to note that the position is important, not the direction, when extracting this leaf
        // The nearest leaf to a localized position is the one we use (at the moment, normal of leaf is not considered)
        public Level.LightCube GetLightCube(int index, GameNode node, Vector3 position)
        {
            if (level.LeafAmbientIndicies == null)
                return null;
            if (level.LeafAmbientIndicies.Length <= index)
                return null;
            if (level.LeafAmbientIndicies[(int)index].ambientSampleCount == 0)
                return null;
            int min = (int)level.LeafAmbientIndicies[(int)index].firstAmbientSample;
            int max = (int)level.LeafAmbientIndicies[(int)index].firstAmbientSample + level.LeafAmbientIndicies[(int)index].ambientSampleCount;
            float Dist = 0;
            int leafIndex = 0;
            for (int i = min; i < max; i++)
            {
                Vector3 leafPos = Vector3.Zero;
                leafPos.X = CalcLeafPos(node.bounds.Min.X, node.bounds.Max.X, level.LeafAmbientLights[i].x);
                leafPos.Y = CalcLeafPos(node.bounds.Min.Y, node.bounds.Max.Y, level.LeafAmbientLights[i].y);
                leafPos.Z = CalcLeafPos(node.bounds.Min.Z, node.bounds.Max.Z, level.LeafAmbientLights[i].z);
                float dist = Vector3.DistanceSquared(leafPos, position);
                if (i == min || dist < Dist)
                {
                    Dist = dist;
                    leafIndex = i;
                }
            }
            return level.LeafAmbientLights[leafIndex].cube;
        }

        /// <summary>
        /// Descends from root node 0: a positive distance from the normalized plane goes to child
        /// 0, and zero or negative goes to child 1. Returns the leaf's node index, not the
        /// leaf-relative one.
        /// </summary>
        public int FindLeaf(Vector3 position)
        {
            int nodeIndex = 0;
            while (Nodes[nodeIndex].type != BSPLoader.Level.Node.Type.Leaf)
            {
                float math = Vector3.Dot(Vector3.Normalize(Nodes[nodeIndex].plane.Normal), position) - Nodes[nodeIndex].plane.D;
                Level.Node node1 = level.Nodes[Nodes[nodeIndex].children[0]];
                Level.Node node2 = level.Nodes[Nodes[nodeIndex].children[1]];
                if (math > 0)
                {
                    nodeIndex = Nodes[nodeIndex].children[0];
                    continue;
                }
                else
                {
                    nodeIndex = Nodes[nodeIndex].children[1];
                    continue;
                }
            }
            GetLightCube(nodeIndex - level.FirstLeaf, Nodes[nodeIndex], position);
            return nodeIndex;
        }

        /// <summary>
        /// Subtract this from a leaf's node index to get the leaf-relative index used by
        /// GetLightCube.
        /// </summary>
        public int FirstLeaf { get { return level.FirstLeaf; } }

        Matrix[] skyboxTransforms;

        /// <summary>
        /// Draws with depth off and culling off, and moves each mesh to the camera position and
        /// 0.75 units down so the sky stays centered on the viewer. Brightness is
        /// sqrt(min(Brightness/90, 1)): 45 gives about 0.707, and 90 or more gives 1.
        /// </summary>
        public void DrawSkybox(Camera camera)
        {
            if (skyboxModel == null)
                return;

            graphics.SamplerStates[0] = SamplerState.LinearWrap;
            graphics.SamplerStates[2] = SamplerState.PointWrap;
            graphics.BlendState = BlendState.Opaque;
            graphics.DepthStencilState = DepthStencilState.None;
            graphics.RasterizerState = RasterizerState.CullNone;

            // Allocated once, on first use, with one matrix per skybox bone.
            if (skyboxTransforms == null)
                skyboxTransforms = new Matrix[skyboxModel.Bones.Count];
            skyboxModel.CopyAbsoluteBoneTransformsTo(skyboxTransforms);

            int Index = 0;

            foreach (ModelMesh mesh in skyboxModel.Meshes)
            {
                Matrix world = skyboxTransforms[mesh.ParentBone.Index] *
                    Matrix.CreateTranslation(Vector3.Down * 0.75f) * Matrix.CreateTranslation(camera.CameraPosition);
                foreach (Effect effect in mesh.Effects)
                {
                    EffectParameterSettings skyP = SkyboxSettings[Index];
                    skyP.SetValue(SkyboxEffectNames.World, world);
                    skyP.SetValue(SkyboxEffectNames.View, camera.View);
                    skyP.SetValue(SkyboxEffectNames.Brightness, (float)Math.Sqrt(Math.Min(GameSettings.Brightness / 90.0f, 1.0f)));
                    skyP.SetValue(SkyboxEffectNames.Projection, camera.Projection);
                    skyP.SetValue(SkyboxEffectNames.DiffuseTexture, skyboxTextures[Index++]);
                }
                mesh.Draw();
            }
        }

        /// <summary>
        /// Clears the first view, and the second only when a second player is configured and
        /// enabled.
        /// </summary>
        public void ClearMeshList()
        {
            viewMgr[0].ClearMeshList();
            if (GameSettings.PlayerCount > 0 && AbductedGame.playerInfo[1].playerEnabled)
                viewMgr[1].ClearMeshList();
        }

        /// <summary>
        /// Depth is read but not written, so transparent surfaces are hidden behind opaque ones
        /// without hiding each other. Drawn in order: brushes, static models, view models, decals,
        /// then sprites.
        /// </summary>
        public void DrawTransparent(int viewIndex, GameTime gameTime, Camera camera, Camera skyCamera, Matrix SkyCameraWorld)
        {
            graphics.BlendState = BlendState.NonPremultiplied;

            graphics.DepthStencilState = DepthStencilState.DepthRead;

            graphics.RasterizerState = RasterizerState.CullNone;
            graphics.SamplerStates[0] = SamplerState.LinearWrap;
            graphics.SamplerStates[1] = SamplerState.LinearWrap;
            graphics.SamplerStates[2] = SamplerState.PointClamp;

            viewMgr[viewIndex].DrawTransparentBrushes(gameTime, camera);

            gameMgr.staticModelManager.DrawTransparent(gameTime, viewIndex, graphics, camera, Matrix.Identity, FogEnd);

            viewMgr[viewIndex].DrawTransparentModels(camera);

            gameMgr.decalManager.DrawList(viewIndex, camera, graphics);

            gameMgr.spriteManager.DrawList(camera, graphics, gameTime.ElapsedGameTime);
        }

        public int DrawMeshCalls;

        /// <summary>
        /// Sets World to a translation by origin, plus View and Projection; eye position and
        /// environment map are set only when cubMapIndex is not -1. Only the first pass is applied,
        /// and standard and displacement meshes are drawn from their own vertex and index arrays as
        /// triangle lists with indices/3 triangles. DrawMeshCalls counts every call, including mesh
        /// types that draw nothing here.
        /// </summary>
        public void DrawBrush(BaseMesh mesh, Vector3 origin, Camera camera, int cubMapIndex)
        {
            Effect effect = mesh.Effect;
            Matrix world = Matrix.CreateTranslation(origin);
            effect.Parameters["World"].SetValue(world);
            effect.Parameters["View"].SetValue(camera.View);
            effect.Parameters["Projection"].SetValue(camera.Projection);
            if (cubMapIndex != -1)
            {
                effect.Parameters["EyePosition"].SetValue(camera.CameraPosition);
                effect.Parameters["EnvmapTexture"].SetValue(level.CubeMaps[cubMapIndex]);
            }
            mesh.Effect.CurrentTechnique.Passes[0].Apply();
            if (mesh.meshType == BaseMesh.MeshType.Standard)
            {
                BrushMesh submesh = (BrushMesh)mesh;
                GameMgr.drawPrimitivesCount++;
                graphics.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, submesh.Vertices, 0, submesh.Vertices.Length, submesh.Indicies, 0, submesh.Indicies.Length / 3);
            }
            if (mesh.meshType == BaseMesh.MeshType.Displacement)
            {
                DisplacementMesh disp = (DisplacementMesh)mesh;
                GameMgr.drawPrimitivesCount++;
                graphics.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, disp.Vertices, 0, disp.Vertices.Length, disp.Indicies, 0, disp.Indicies.Length / 3);
            }
            DrawMeshCalls++;
        }

        /// <summary>
        /// Draws the level's collision model with the identity World set in LoadContent.
        /// </summary>
        public void DrawCollision(Camera camera)
        {
            foreach (ModelMesh mesh in level.CollisionMdl.Meshes)
            {
                Level.ModelInfo Info = (Level.ModelInfo)mesh.Tag;
                foreach (Effect effect in mesh.Effects)
                {
                    effect.Parameters["World"].SetValue(World);
                    effect.Parameters["View"].SetValue(camera.View);
                    effect.Parameters["Projection"].SetValue(camera.Projection);
                }
                GameMgr.drawPrimitivesCount++;
                mesh.Draw();
            }
        }

        /// <summary>
        /// DrawMask values 2, 3, 4 and 5 each skip one stage: opaque brushes, static models, opaque
        /// view models and sky camera models. Each StopTime/StartTime pair marks the boundary
        /// between timed stages.
        /// </summary>
        public void Draw(int viewIndex, GameTime gameTime, Camera camera, Camera skyCamera, Matrix SkyCameraWorld)
        {
            graphics.DepthStencilState = DepthStencilState.Default;
            graphics.SamplerStates[0] = SamplerState.PointClamp;

            if (level != null)
            {
                graphics.RasterizerState = RasterizerState.CullCounterClockwise;

                graphics.SamplerStates[0] = SamplerState.LinearWrap;
                graphics.SamplerStates[1] = SamplerState.LinearWrap;
                graphics.SamplerStates[2] = SamplerState.PointWrap;

                if (GameMgr.DrawMask != 2)
                    viewMgr[viewIndex].DrawOpaqueBrushes(gameTime, camera);

                GameMgr.StopTime();
                GameMgr.StartTime();


                if (GameMgr.DrawMask != 3)
                    gameMgr.staticModelManager.Draw(gameTime, viewIndex, graphics, camera, Matrix.Identity, FogEnd);

                GameMgr.StopTime();
                GameMgr.StartTime();


                if (GameMgr.DrawMask != 4)
                    viewMgr[viewIndex].DrawOpaqueModels(gameTime, camera);
            }

            GameMgr.StopTime(); GameMgr.StartTime();
            if (GameMgr.DrawMask != 5)
            {
                if (skyCamera != null)
                {
                    // Sky camera models are depth-tested without writing depth, using
                    // SkyCameraWorld and the larger sky fog end; the default depth state is
                    // restored afterwards.
                    graphics.DepthStencilState = DepthStencilState.DepthRead;

                    gameMgr.staticModelManager.Draw(gameTime, viewIndex, graphics, skyCamera, SkyCameraWorld, SkyboxFogEnd);

                    graphics.DepthStencilState = DepthStencilState.Default;
                }
            }
        }

        /// <summary>
        /// Forwards to the chosen view's manager.
        /// </summary>
        public void DrawRain(int viewIndex, Camera camera, SpriteBatch spriteBatch, Texture2D rainTexture, int rainOffset)
        {
            viewMgr[viewIndex].DrawRain(camera, spriteBatch, rainTexture, rainOffset);
        }

        /// <summary>
        /// Forwards to the chosen view's manager.
        /// </summary>
        public void DrawLights(int viewIndex, DeferredRenderer renderer, bool splitScreen, GameTime gameTime, Camera camera)
        {
            viewMgr[viewIndex].DrawLights(renderer, splitScreen, gameTime, camera);
        }

        /// <summary>
        /// Depth-first walk through this area's open portals. Each area's bit is set before
        /// recursing into it, so loops of portals visit each area only once and the recursion is at
        /// most as deep as the number of areas.
        /// </summary>
        void FloodArea(Level.Area area, byte[] visArray)
        {
            for (int Portal = 0; Portal < area.numareaportals; Portal++)
            {
                Level.AreaPortal portal = level.AreaPortals[Portal + area.firstareaportal];
                if (!portal.portalOpen)
                    continue;
                if (!GetBit(visArray, portal.OtherArea))
                {
                    SetBit(visArray, portal.OtherArea);
                    FloodArea(level.Areas[portal.OtherArea], visArray);
                }
            }
        }

        /// <summary>
        /// bit 10 gives byte 1 and mask 1 &lt;&lt; 2 = 4.
        /// </summary>
        void SetBit(byte[] array, Int32 bit)
        {
            int Offset = bit / 8;
            int BitA = bit & 7;
            array[Offset] |= (byte)(1 << BitA);
        }

        /// <summary>
        /// Uses the same byte and mask layout as SetBit.
        /// </summary>
        Boolean GetBit(byte[] array, Int32 bit)
        {
            int Offset = bit / 8;
            int BitA = bit & 7;
            return (array[Offset] & (byte)(1 << BitA)) != 0;
        }

        /// <summary>
        /// For each area, clears its bit set, marks the area itself, and floods through open
        /// portals. visArray changes only here, so a change in portal state reaches DrawVis culling
        /// only after this runs again.
        /// </summary>
        public void FloodAreas()
        {
            for (int Area = 0; Area < level.Areas.Length; Area++)
            {
                Array.Clear(level.Areas[Area].visArray, 0, level.Areas[Area].visArray.Length);
                SetBit(level.Areas[Area].visArray, Area);
                FloodArea(level.Areas[Area], level.Areas[Area].visArray);
            }
        }
    }
}
