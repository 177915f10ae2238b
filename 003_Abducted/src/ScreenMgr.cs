/*
 * Loads a level's brush geometry, models, decals, sprites, entities and world lights, then draws
 * each frame through a deferred renderer followed by blur and bloom post-processing. Initialize
 * must run first because it creates the bloom, blur and renderer objects that LoadContent and the
 * draw path use. LoadContent starts a background thread that preloads every manifest asset into
 * the model ContentManager, then waits for it before placing decals and props. Draw resets the
 * primitive counter and calls DrawRendered, which fills the G-buffer, resolves and lights it,
 * composes into blur or bloom targets and then draws decals, a second model pass and sprites.
 * AmbientColor and EnvironmentColor are static and are written from the level's light_environment
 * entity.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;

using SkinnedModel;
using BSPLoader;
using static Abducted.GameMgr;

namespace Abducted
{
    /// <summary>
    /// Manages Rendering and Drawing for the game
    /// </summary>
    class ScreenMgr
    {
        public AbductedGame Game { get { return game; } }

        Vector3 cameraPosition = new Vector3(130, 100, -50);
        private Level level;

        public static Vector3 AmbientColor;
        public static Vector3 EnvironmentColor;

        DeferredRenderer renderer;
        Camera camera;
        BloomComponent bloom;
        BlurComponent blur;

        StaticModelManager staticModelManager = new StaticModelManager();
        SpriteManager spriteManager = new SpriteManager();
        DecalManager decalManager = new DecalManager();

        LightEntity[] staticLights;
        public PointViewControl pointViewControl;

        /// <summary>
        /// Yaw in radians for the fallback camera in DrawRendered; with PiOver2, Vector3.Forward
        /// (0,0,-1) rotates to (-1,0,0), so the camera sits at (100,170,0) looking toward
        /// (-200,170,0).
        /// </summary>
        float rotation = MathHelper.PiOver2;

        AbductedGame game;
        GraphicsDevice graphics;

        AssetInfo[] modelManifest;

        ContentManager modelContent;

        /// <summary>
        /// Chooses one of three composition paths in DrawRendered; nothing in this class changes
        /// it, so path 0 is the one taken.
        /// </summary>
        int drawBlur = 0;

        public void Initialize(AbductedGame game, ContentManager content)
        {
            this.game = game;

            bloom = new BloomComponent(game, content);
            // GameSettings.bloomSettings indexes the preset table, and index 0 also hides the
            // bloom component.
            bloom.Settings = BloomSettings.PresetSettings[GameSettings.bloomSettings];
            bloom.Visible = (GameSettings.bloomSettings == 0 ? false : true);
            game.Components.Add(bloom);

            blur = new BlurComponent(game, content);
            game.Components.Add(blur);

            renderer = new DeferredRenderer(game);
            renderer.Initialize();
        }
        public void ClearLevel()
        {
            // Dropping the array releases the previous level's lights before the forced collection
            // below.
            staticLights = null;//set the lights to null
            GC.Collect();// garbage collection here
        }

        /// <summary>
        /// Each mesh Tag must hold a Level.ModelInfo, whose materialIndex selects the Effect from
        /// level.Materials; a Tag of another type makes the cast throw.
        /// </summary>
        public void SetEffects(Level level)
        {
            foreach (BrushModel model in level.Geometry)
            {
                foreach (BaseMesh mesh in model.Meshes)
                {
                    Level.ModelInfo info = (Level.ModelInfo)mesh.Tag;
                    mesh.Effect = level.Materials[info.materialIndex];
                }
            }
        }
        /// <summary>
        /// Runs on the background thread started in LoadContent; entries of other asset types are
        /// skipped. ContentManager caches what it loads, so later Load calls for the same names
        /// return the already loaded assets.
        /// </summary>
        public void LoadModels()
        {
            foreach (AssetInfo inf in modelManifest)
            {
                if (inf.assetType == AssetInfo.AssetType.StudioModel)
                    modelContent.Load<StudioModel>(inf.name);
                else if (inf.assetType == AssetInfo.AssetType.Model)
                    modelContent.Load<Model>(inf.name);
            }
        }
        public void LoadContent(GraphicsDevice graphics, ContentManager content, ContentManager modelContent, string levelName)
        {
            this.modelContent = modelContent;

            this.graphics = graphics;

            // The manifest asset name is the level name plus "_manifest", e.g. "level1" becomes
            // "level1_manifest".
            modelManifest = content.Load<AssetInfo[]>(levelName+"_manifest");

            BackgroundThread modelLoad = new BackgroundThread(game);
            modelLoad.Start(LoadModels);

            level = content.Load<Level>(levelName);
            SetEffects(level);

            AbductedGame.LoadingStage = "Processing Lighting ...";

            camera = new Camera(graphics, 10000, .9f);

            renderer.LoadContent(graphics, content);

            // Polls every 100 ms until the preload thread reports Done, so the decal and prop code
            // below only runs once all manifest models are loaded.
            while (!modelLoad.Done)
                System.Threading.Thread.Sleep(100);

            foreach (Level.Decal dec in level.Decals)
            {
                decalManager.AddDecal(level, modelContent, content, dec.Texture, dec.Origin, dec.Normal, dec.Scale, dec.TextureScale, AmbientColor);
            }
            decalManager.InitDecals(graphics, true);

            for (int i = 0; i < level.Entities.Length; i++)
            {
                List<string> classname;
                // Only entities with exactly one classname value are handled; others are ignored
                // entirely.
                if (level.Entities[i].keyvalues.TryGetValue("classname", out classname) && (classname.Count == 1))
                {
                    switch (classname[0])
                    {
                        case "light_environment":
                            // Writes both static colors through out parameters.
                            Lights.AddLightEnv(level.Entities[i], out AmbientColor, out EnvironmentColor);
                            break;
                        case "env_sprite":
                            BaseSprite.CreateSprite(null, spriteManager, null, level.Entities[i], content);
                            break;
                        case "point_viewcontrol":
                            pointViewControl = PointViewControl.Create(null, level.Entities[i]);
                            break;
                        default:
                            break;
                    }

                    if (classname.Count != 1)
                        continue;

                    // All four prop classnames become static models, but only the physics variants
                    // get collision.
                    if (classname[0] == "prop_dynamic" || classname[0] == "prop_physics" || classname[0] == "prop_physics_override" || classname[0] == "prop_dynamic_override")
                    {
                        bool hasCollision = (classname[0] == "prop_physics" || classname[0] == "prop_physics_override");
                        string name = level.Entities[i].keyvalues["model"][0];
                        // Strips the extension while keeping the folder, so
                        // "models/props/crate.mdl" becomes the asset name "crate" under
                        // "models/props".
                        name = Path.Combine(Path.GetDirectoryName(name), Path.GetFileNameWithoutExtension(name));
                        try
                        {
                            List<string> parents;
                            // Props with a non-empty parentname are not placed at all.
                            if (level.Entities[i].keyvalues.TryGetValue("parentname", out parents) && !String.IsNullOrEmpty(parents[0]))
                            {
                                //parentnames aren't supported
                                continue;
                            }

                            StudioModel mdl = modelContent.Load<StudioModel>(name);//loads the studio models

                            string pos = level.Entities[i].keyvalues["origin"][0];
                            string ang = level.Entities[i].keyvalues["angles"][0];
                            Vector3 position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(pos));
                            // Entity angles are in degrees; dividing by 180 and multiplying by pi
                            // gives radians, e.g. 90 becomes pi/2.
                            Vector3 angles = BSPConvert.ConvertToVector3(ang) / 180 * (float)Math.PI;
                            // Yaw is offset by -pi/2 and negated from angle Y, pitch comes from X
                            // and roll from Z, and the translation is applied after the rotation.
                            Matrix transform = Matrix.CreateFromYawPitchRoll(-MathHelper.PiOver2 - angles.Y, angles.X, angles.Z)
                                 * Matrix.CreateTranslation(position);
                            // The fixed model-space offset (-30,30,0) is moved by the same
                            // transform, so it rotates and translates with the prop.
                            Vector3 worldCenter = Vector3.Transform(new Vector3(-30, 30, 0), transform);

                            staticModelManager.AddModel(graphics, null, name, mdl, transform, null, worldCenter, hasCollision, null);
                        }
                        catch
                        {
                            continue;
                        }
                    }
              
                }
            }
 
            // A point_viewcontrol entity fixes the camera at its position and rotation; otherwise
            // the camera starts at (-100,0,0) looking at (100,0,0).
            if (pointViewControl != null)
            {
                GameMgr.UpdateViewMatrix(camera, null, pointViewControl.Position, pointViewControl.upDownRot, pointViewControl.leftRightRot, Vector3.Zero);
            }
            else
            {
                camera.Update(new Vector3(-100, 0, 0), new Vector3(100, 0, 0));
            }

            // Static props share one model per prop entry and add one placed instance per
            // PropInfo.
            for (int p = 0; p < level.Props.Length; p++)
            {
                Level.StaticProps prop = level.Props[p];
                if (prop.modelType == Level.ModelType.StudioMdl)
                {
                    StudioModel mdl = modelContent.Load<StudioModel>(prop.name);//loads the studio models
                    foreach (Level.PropInfo info in prop.info)
                    {
                        // Only Y and Z rotations are used, with Z negated; e.g. rotation.Y of 90
                        // gives a quarter turn about Y and then translation to the position.
                        Matrix transform = Matrix.CreateRotationY(info.rotation.Y / 180.0f * (float)Math.PI)
                                     * Matrix.CreateRotationZ(-info.rotation.Z / 180.0f * (float)Math.PI)
                                     * Matrix.CreateTranslation(info.position);

                        Vector3 worldCenter = Vector3.Transform(new Vector3(-30, 30, 0), transform);

                        staticModelManager.AddModel(graphics, null, prop.name, mdl, transform, null, worldCenter, false, null);
                    }
                }
                else if (level.Props[p].modelType == Level.ModelType.XModelMdl)
                {
                    // Wraps a plain XNA Model in an instanced StudioModel so the static model
                    // manager handles both kinds the same way; every mesh takes the whole model's
                    // bounds from the StaticModelInfo in the model Tag.
                    StudioModel mdl = new StudioModel();
                    mdl.instanced = true;
                    Model xmodel = modelContent.Load<Model>(prop.name);
                    mdl.meshes = new StudioMesh[xmodel.Meshes.Count];
                    StaticModelInfo info = (StaticModelInfo)xmodel.Tag;
                    mdl.bounds = info.Bounds;
                    for (int i = 0; i < xmodel.Meshes.Count; i++)
                    {
                        mdl.meshes[i] = new StudioMesh();
                        mdl.meshes[i].instanced = true;
                        mdl.meshes[i].modelMesh = xmodel.Meshes[i];
                        mdl.meshes[i].bounds = info.Bounds;
                    }
                    foreach (Level.PropInfo info2 in prop.info)
                    {
                        Matrix transform = Matrix.CreateRotationY(info2.rotation.Y / 180.0f * (float)Math.PI)
                                     * Matrix.CreateRotationZ(-info2.rotation.Z / 180.0f * (float)Math.PI)
                                     * Matrix.CreateTranslation(info2.position);

                        Vector3 worldCenter = Vector3.Transform(new Vector3(-30, 30, 0), transform);

                        staticModelManager.AddModel(graphics, null, prop.name, mdl, transform, null, worldCenter, false, null);
                    }
                }
            }

            staticLights = new LightEntity[level.WorldLights.Length];
            int pointCount = 0;
            for (int i = 0; i < level.WorldLights.Length; i++)
            {
                Level.WorldLight wLight = level.WorldLights[i];
                // Intensity is computed from the square root of the radius, e.g. a radius of 400
                // passes 20.
                Vector3 wColor2 = LightMesh.ComputeIntensity((float)Math.Sqrt(wLight.radius), wLight, .2f);

                staticLights[i] = new LightEntity();
                staticLights[i].position = wLight.origin;
                // Falloff is 30% of the radius, e.g. radius 400 gives 120.
                staticLights[i].falloff = wLight.radius * .3f;
                staticLights[i].color = new Color(wColor2);
                staticLights[i].intensity = 1;
                staticLights[i].style = wLight.style;

                // The checks run in order: directional first, then any falloff above 10000 (a
                // radius above about 33334) becomes constant even for a point light; lights
                // matching none of these keep the default type.
                if (wLight.type == Level.WorldLight.Type.Directional)
                {
                    staticLights[i].type = LightType.Directional;
                }
                else if (staticLights[i].falloff > 10000)
                {
                    staticLights[i].type = LightType.Constant;
                }
                else if (wLight.type == Level.WorldLight.Type.Point)
                {
                    staticLights[i].type = LightType.Point;
                    pointCount++;
                }

            }

            AbductedGame.LoadingStage = "Initialize Level ...";
            // Requests room for ten more instanced lights than the point lights counted above.
            renderer.SetInstancedLights(pointCount + 10);

            // Both lists are built only after every model and sprite has been added above.
            staticModelManager.InitDrawList();

            spriteManager.InitSprites(graphics, true);
        }
        /// <summary>
        /// The camera exists only after LoadContent, so before a level is loaded this does nothing.
        /// </summary>
        public void ClearSplitScreen()
        {
            if (camera != null)
            {
                camera.ClearSplitScreen();
                renderer.ClearSplitScreen();
                blur.ClearSplitScreen();
                bloom.ClearSplitScreen();
            }
        }
 
        /// <summary>
        /// Places the mesh with a translation to origin and sets view and projection from the given
        /// camera; a cube map index of -1 skips the eye position and environment map. Only the
        /// first pass is applied, and only Brush meshes are drawn, with triangle count equal to
        /// indices divided by three.
        /// </summary>
        public void DrawBrush(BaseMesh mesh, Vector3 origin, Camera camera, int cubMapIndex)
        {
            Effect effect = mesh.Effect;
            Matrix transform = Matrix.CreateTranslation(origin);
            effect.Parameters["World"].SetValue(transform);
            effect.Parameters["View"].SetValue(camera.View);
            effect.Parameters["Projection"].SetValue(camera.Projection);

            if (cubMapIndex != -1)
            {
                effect.Parameters["EyePosition"].SetValue(camera.CameraPosition);
                effect.Parameters["EnvmapTexture"].SetValue(level.CubeMaps[cubMapIndex]);
            }
            mesh.Effect.CurrentTechnique.Passes[0].Apply();
            if (mesh.meshType == BaseMesh.MeshType.Brush)
            {
                BrushMesh brushMesh = (BrushMesh)mesh;
                // Counts draw calls for the frame; Draw resets this to zero.
                GameMgr.drawPrimitivesCount++;
                graphics.DrawUserIndexedPrimitives<BrushVertex>(PrimitiveType.TriangleList, brushMesh.Vertices, 0, brushMesh.Vertices.Length, brushMesh.Indicies, 0, brushMesh.Indicies.Length / 3);
            }
           
        }
        public void DrawRendered(GameTime gameTime)
        {
 
            if (pointViewControl != null)
            {
                GameMgr.UpdateViewMatrix(camera, null, pointViewControl.Position, pointViewControl.upDownRot, pointViewControl.leftRightRot, Vector3.Zero);
            }
            else
            {
                Vector3 forward = Vector3.Transform(Vector3.Forward, Matrix.CreateRotationY(rotation));
                camera.Update(Vector3.Up * 170 - forward * 100, Vector3.Up * 170 + forward * 200);
            }

            graphics.BlendState = BlendState.Opaque;
            // BeginDraw runs with depth read only, then depth writing is restored before the
            // geometry fills the G-buffer.
            graphics.DepthStencilState = DepthStencilState.DepthRead;
            graphics.RasterizerState = RasterizerState.CullCounterClockwise;
            renderer.BeginDraw(false);

            graphics.DepthStencilState = DepthStencilState.Default;
            graphics.SamplerStates[0] = SamplerState.LinearWrap;
            graphics.SamplerStates[1] = SamplerState.LinearWrap;
            graphics.SamplerStates[2] = SamplerState.PointWrap;

            foreach (BrushModel model in level.Geometry)
            {
                foreach (BaseMesh mesh in model.Meshes)
                {
                    DrawBrush(mesh, Vector3.Zero, camera, -1);
                }
            }

            // The call with false runs before the G-buffer is resolved; the matching call with
            // true runs after lighting.
            staticModelManager.DrawAll(gameTime, graphics, camera, Matrix.Identity, 20000, false);

            renderer.ResolveGBuffer(false);

            // Only lights with the BumbAlarm or Alvin style advance their flicker, using the
            // frame's elapsed seconds.
            for (int index = 0; index < staticLights.Length; index++)
            {
                if (staticLights[index].style == Level.WorldLight.Style.BumbAlarm || staticLights[index].style == Level.WorldLight.Style.Alvin)
                {
                    staticLights[index].UpdateFlicker((float)gameTime.ElapsedGameTime.TotalSeconds);
                }
            }
            renderer.DrawLights(gameTime, camera, staticLights, staticLights.Length, null, 0, false, Vector3.One, Vector3.One);

            // Path 0 outputs to the blur scene and mask targets; paths 1 and 2 swap blur and bloom
            // targets between the two outputs and pass null when bloom is hidden.
            switch (drawBlur)
            {
                case 0:
                    {
                        renderer.Draw(false, blur.SceneRenderTarget, blur.MaskRenderTarget);
                        break;
                    }
                case 1:
                    {
                        if (!bloom.Visible)
                            renderer.Draw(false, null, blur.SceneRenderTarget);
                        else
                            renderer.Draw(false, bloom.SceneRenderTarget, blur.SceneRenderTarget);
                        break;
                    }
                case 2:
                    {
                        if (!bloom.Visible)
                            renderer.Draw(false, blur.SceneRenderTarget, null);
                        else
                            renderer.Draw(false, blur.SceneRenderTarget, bloom.SceneRenderTarget);
                        break;
                    }
            }

            // Decals and the second model pass draw with no culling, depth testing without depth
            // writes and non-premultiplied blending.
            graphics.RasterizerState = RasterizerState.CullNone;
            graphics.DepthStencilState = DepthStencilState.DepthRead;
            graphics.BlendState = BlendState.NonPremultiplied;

            decalManager.DrawAll(camera, graphics);
            staticModelManager.DrawAll(gameTime, graphics, camera, Matrix.Identity, 20000, true);

            // Sprites are drawn with additive blending over the decal and model pass.
            graphics.BlendState = BlendState.Additive;

            spriteManager.DrawAll(camera, graphics, gameTime.ElapsedGameTime);

            // Re-reading the settings every frame applies changes to GameSettings.bloomSettings
            // without reloading.
            bloom.Settings = BloomSettings.PresetSettings[GameSettings.bloomSettings];
            bloom.Visible = (GameSettings.bloomSettings == 0 ? false : true);

            // In path 0 blur draws into the bloom scene target when bloom is visible and bloom
            // then finishes the frame; otherwise blur draws straight to the back buffer.
            switch (drawBlur)
            {
                case 0:
                    {
                        if (bloom.Visible)
                        {
                            blur.Draw(gameTime, bloom.SceneRenderTarget, false, 0);
                            bloom.Draw(gameTime, null);
                        }
                        else
                        {
                            blur.Draw(gameTime, null, false, 0);
                        }
                        break;
                    }
                case 1:
                    {
                        if (bloom.Visible)
                        {
                            bloom.Draw(gameTime, null);
                        }
                        break;
                    }
                case 2:
                    {
                        if (bloom.Visible)
                        {
                            bloom.Draw(gameTime, null);
                        }
                        break;
                    }
            }

            game.DrawAchievementMessage(gameTime);
        }
        /// <summary>
        /// Resets the per-frame draw counter that DrawBrush increments, then renders the frame.
        /// </summary>
        public void Draw(GameTime gameTime)
        {
            GameMgr.drawPrimitivesCount = 0;
            DrawRendered(gameTime);
        }
    }
}
