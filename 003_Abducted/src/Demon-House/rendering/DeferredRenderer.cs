/*
 * Renders a scene with deferred shading in XNA/MonoGame. Geometry is drawn into three screen-sized
 * targets holding color, normals and single-float depth. Lights then accumulate into a fourth
 * target, and a final full-screen pass combines all four into the back buffer or a caller's
 * target. Initialize must run before LoadContent, which creates the targets, loads the effects and
 * sphere model and caches parameter handles; SetInstancedLights must follow LoadContent before
 * DrawLights is used. A frame runs BeginDraw, the caller's geometry drawing, ResolveGBuffer,
 * DrawLights and then Draw, while SetSplitScreen and ClearSplitScreen rebuild the targets at half
 * or full size.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using static BSPLoader.Level;

namespace Abducted
{
    /// <summary>
    /// Holds GPU resources created in LoadContent; graphics stays null until then, so
    /// SetSplitScreen, ClearSplitScreen and every draw method depend on LoadContent having run.
    /// </summary>
    class DeferredRenderer
    {
        QuadRenderComponent quadRenderer;

        /// <summary>
        /// Color target and the only one with a 24-bit depth buffer; because SetGBuffer binds it
        /// first, its depth buffer is the one used while geometry is drawn.
        /// </summary>
        RenderTarget2D colorRT;
        RenderTarget2D normalRT;
        /// <summary>
        /// Single-channel 32-bit float target holding depth, read by the light and combine effects.
        /// </summary>
        RenderTarget2D depthRT;
        /// <summary>
        /// Light accumulation target, cleared to transparent before lights blend onto it, then read
        /// as lightMap by Draw.
        /// </summary>
        RenderTarget2D lightRT;

        /// <summary>
        /// Cached parameter handles of the combine effect, indexed by CombineEffectNames; the
        /// length 8 equals CombineEffectNames.MaxEffects, just as 9 and 13 match the two light
        /// classes below.
        /// </summary>
        public EffectParameter[] combineEffects = new EffectParameter[8];
        Effect clearBufferEffect;
        Effect directionalLightEffect;
        public EffectParameter[] directionalLightEffects = new EffectParameter[9];
        Effect pointLightEffect;
        public EffectParameter[] pointLightEffects = new EffectParameter[13];
        Effect instancedPointLightEffect;
        Model sphereModel;
        /// <summary>
        /// Point-light batch built by SetInstancedLights; DrawLights calls Reset on it, so it must
        /// exist before the first DrawLights call.
        /// </summary>
        InstancedLight instancedLights;
        Effect finalCombineEffect;
        SpriteBatch spriteBatch;

        /// <summary>
        /// Reused on every SetGBuffer call; entries 0, 1 and 2 are the color, normal and depth
        /// targets in that order.
        /// </summary>
        RenderTargetBinding[] SetGBufferBindings = new RenderTargetBinding[3];
        /// <summary>
        /// Reused by Draw when a mask is given: index 0 is result, index 1 is mask.
        /// </summary>
        RenderTargetBinding[] DrawBindings = new RenderTargetBinding[2];

        /// <summary>
        /// Half a back-buffer pixel in texture coordinates, passed to every full-screen effect; a
        /// 1280x720 back buffer gives (0.000390625, about 0.000694).
        /// </summary>
        Vector2 halfPixel;
        /// <summary>
        /// Slot numbers into combineEffects; each constant matches the effect parameter name stored
        /// at that slot, and MaxEffects is the slot count.
        /// </summary>
        public static class CombineEffectNames
        {
            public const int colorMap = 0;
            public const int lightMap = 1;
            public const int normalMap = 2;
            public const int depthMap = 3;
            public const int halfPixel = 4;
            public const int EdgeIntensity = 5;
            public const int EdgeWidth = 6;
            public const int Brightness = 7;
            public const int MaxEffects = 8;
        }
        /// <summary>
        /// Slot numbers into directionalLightEffects, with MaxEffects as the count; AmbientColor
        /// uses the last slot, 8.
        /// </summary>
        public static class DirectionalLightEffectNames
        {
            public const int colorMap = 0;
            public const int normalMap = 1;
            public const int depthMap = 2;
            public const int lightDirection = 3;
            public const int Color = 4;
            public const int cameraPosition = 5;
            public const int InvertViewProjection = 6;
            public const int halfPixel = 7;
            public const int AmbientColor = 8;
            public const int MaxEffects = 9;
        }
        /// <summary>
        /// Slot numbers into pointLightEffects, with MaxEffects as the count.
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
        }
        Game game;
        GraphicsDevice graphics;
        public DeferredRenderer(Game game)
        {
            this.game = game;
        }
        /// <summary>
        /// Creates the quad renderer that LoadContent then loads, so this must run first.
        /// </summary>
        public void Initialize()
        {
            quadRenderer = new QuadRenderComponent();
        }
        public void LoadContent(GraphicsDevice graphics, ContentManager content)
        {
            this.graphics = graphics;
            halfPixel = new Vector2() { X = 0.5f / (float)graphics.PresentationParameters.BackBufferWidth, Y = 0.5f / (float)graphics.PresentationParameters.BackBufferHeight };

            int w = graphics.PresentationParameters.BackBufferWidth;
            int h = graphics.PresentationParameters.BackBufferHeight;

            colorRT = new RenderTarget2D(graphics, w, h, false, SurfaceFormat.Color, DepthFormat.Depth24);
            normalRT = new RenderTarget2D(graphics, w, h, false, SurfaceFormat.Color, DepthFormat.None);
            depthRT = new RenderTarget2D(graphics, w, h, false, SurfaceFormat.Single, DepthFormat.None);

            lightRT = new RenderTarget2D(graphics, w, h, false, SurfaceFormat.Color, DepthFormat.None);

            clearBufferEffect = content.Load<Effect>("Effects/ClearGBuffer");
            directionalLightEffect = content.Load<Effect>("Effects/DirectionalLight");
            finalCombineEffect = content.Load<Effect>("Effects/CombineFinal");
            pointLightEffect = content.Load<Effect>("Effects/PointLight");
            instancedPointLightEffect = content.Load<Effect>("Effects/InstancedPointLight");
            sphereModel = content.Load<Model>("Models/sphere");

            // Set once here rather than in Draw, so it keeps the full back-buffer size even after
            // SetSplitScreen shrinks the targets.
            finalCombineEffect.Parameters["ScreenResolution"].SetValue(new Vector2(w, h));
            spriteBatch = new SpriteBatch(graphics);
            quadRenderer.LoadContent(graphics);

            // Each parameter is looked up by name once, so per-frame code sets values through
            // array slots instead of string lookups.
            combineEffects[CombineEffectNames.colorMap] = finalCombineEffect.Parameters["colorMap"];
            combineEffects[CombineEffectNames.lightMap] = finalCombineEffect.Parameters["lightMap"];
            combineEffects[CombineEffectNames.normalMap] = finalCombineEffect.Parameters["normalMap"];
            combineEffects[CombineEffectNames.depthMap] = finalCombineEffect.Parameters["depthMap"];
            combineEffects[CombineEffectNames.halfPixel] = finalCombineEffect.Parameters["halfPixel"];
            combineEffects[CombineEffectNames.EdgeIntensity] = finalCombineEffect.Parameters["EdgeIntensity"];
            combineEffects[CombineEffectNames.EdgeWidth] = finalCombineEffect.Parameters["EdgeWidth"];
            combineEffects[CombineEffectNames.Brightness] = finalCombineEffect.Parameters["Brightness"];

            directionalLightEffects[DirectionalLightEffectNames.colorMap] = directionalLightEffect.Parameters["colorMap"];
            directionalLightEffects[DirectionalLightEffectNames.normalMap] = directionalLightEffect.Parameters["normalMap"];
            directionalLightEffects[DirectionalLightEffectNames.depthMap] = directionalLightEffect.Parameters["depthMap"];
            directionalLightEffects[DirectionalLightEffectNames.lightDirection] = directionalLightEffect.Parameters["lightDirection"];
            directionalLightEffects[DirectionalLightEffectNames.Color] = directionalLightEffect.Parameters["Color"];
            directionalLightEffects[DirectionalLightEffectNames.AmbientColor] = directionalLightEffect.Parameters["AmbientColor"];
            directionalLightEffects[DirectionalLightEffectNames.cameraPosition] = directionalLightEffect.Parameters["cameraPosition"];
            directionalLightEffects[DirectionalLightEffectNames.InvertViewProjection] = directionalLightEffect.Parameters["InvertViewProjection"];
            directionalLightEffects[DirectionalLightEffectNames.halfPixel] = directionalLightEffect.Parameters["halfPixel"];

            pointLightEffects[PointLightEffectNames.colorMap] = pointLightEffect.Parameters["colorMap"];
            pointLightEffects[PointLightEffectNames.normalMap] = pointLightEffect.Parameters["normalMap"];
            pointLightEffects[PointLightEffectNames.depthMap] = pointLightEffect.Parameters["depthMap"];
            pointLightEffects[PointLightEffectNames.World] = pointLightEffect.Parameters["World"];
            pointLightEffects[PointLightEffectNames.View] = pointLightEffect.Parameters["View"];
            pointLightEffects[PointLightEffectNames.Projection] = pointLightEffect.Parameters["Projection"];
            pointLightEffects[PointLightEffectNames.lightPosition] = pointLightEffect.Parameters["lightPosition"];
            pointLightEffects[PointLightEffectNames.Color] = pointLightEffect.Parameters["Color"];
            pointLightEffects[PointLightEffectNames.lightRadius] = pointLightEffect.Parameters["lightRadius"];
            pointLightEffects[PointLightEffectNames.lightIntensity] = pointLightEffect.Parameters["lightIntensity"];
            pointLightEffects[PointLightEffectNames.cameraPosition] = pointLightEffect.Parameters["cameraPosition"];
            pointLightEffects[PointLightEffectNames.InvertViewProjection] = pointLightEffect.Parameters["InvertViewProjection"];
            pointLightEffects[PointLightEffectNames.halfPixel] = pointLightEffect.Parameters["halfPixel"];
        }

        /// <summary>
        /// Rebuilds all four targets for two viewports: type 0 halves the width (1920x1080 gives
        /// 960x1080), any other value halves the height (1920x540). Integer division rounds down,
        /// so a width of 1281 gives 640.
        /// </summary>
        public void SetSplitScreen(int type)
        {
            int w = graphics.PresentationParameters.BackBufferWidth;
            int h = graphics.PresentationParameters.BackBufferHeight;

            // Dispose releases the GPU memory of the targets about to be replaced.
            if (colorRT != null) colorRT.Dispose();
            if (normalRT != null) normalRT.Dispose();
            if (depthRT != null) depthRT.Dispose();
            if (lightRT != null) lightRT.Dispose();

            if(type == 0)
            {
                colorRT = new RenderTarget2D(graphics, w / 2, h, false, SurfaceFormat.Color, DepthFormat.Depth24);
                normalRT = new RenderTarget2D(graphics, w / 2, h, false, SurfaceFormat.Color, DepthFormat.None);
                depthRT = new RenderTarget2D(graphics, w / 2, h, false, SurfaceFormat.Single, DepthFormat.None);
                lightRT = new RenderTarget2D(graphics, w / 2, h, false, SurfaceFormat.Color, DepthFormat.None);
            }
            else
            {
                colorRT = new RenderTarget2D(graphics, w, h / 2, false, SurfaceFormat.Color, DepthFormat.Depth24);
                normalRT = new RenderTarget2D(graphics, w, h / 2, false, SurfaceFormat.Color, DepthFormat.None);
                depthRT = new RenderTarget2D(graphics, w, h / 2, false, SurfaceFormat.Single, DepthFormat.None);
                lightRT = new RenderTarget2D(graphics, w, h / 2, false, SurfaceFormat.Color, DepthFormat.None);
            }
        }
        /// <summary>
        /// Restores targets at full back-buffer size, the same set LoadContent creates.
        /// </summary>
        public void ClearSplitScreen()
        {
            if (colorRT != null) colorRT.Dispose();
            if (normalRT != null) normalRT.Dispose();
            if (depthRT != null) depthRT.Dispose();
            if (lightRT != null) lightRT.Dispose();

            int w = graphics.PresentationParameters.BackBufferWidth;
            int h = graphics.PresentationParameters.BackBufferHeight;

            colorRT = new RenderTarget2D(graphics, w, h, false, SurfaceFormat.Color, DepthFormat.Depth24);
            normalRT = new RenderTarget2D(graphics, w, h, false, SurfaceFormat.Color, DepthFormat.None);
            depthRT = new RenderTarget2D(graphics, w, h, false, SurfaceFormat.Single, DepthFormat.None);
            lightRT = new RenderTarget2D(graphics, w, h, false, SurfaceFormat.Color, DepthFormat.None);
        }
        /// <summary>
        /// Binds color, normal and depth as simultaneous targets so one geometry pass writes all
        /// three; the array order fixes which target sits at render target index 0, 1 and 2.
        /// </summary>
        void SetGBuffer(bool splitScreen)
        {
            SetGBufferBindings[0] = new RenderTargetBinding(colorRT);
            SetGBufferBindings[1] = new RenderTargetBinding(normalRT);
            SetGBufferBindings[2] = new RenderTargetBinding(depthRT);

            graphics.SetRenderTargets(SetGBufferBindings);
        }
        /// <summary>
        /// Ends the geometry pass. Unbinding the G-buffer first lets its targets be sampled as
        /// textures by the light effects, then lightRT is bound and cleared to transparent so the
        /// light passes blend onto an empty target. Depth testing is off and culling is none;
        /// DrawPointLight and DrawInstancedPointLight set their own cull state.
        /// </summary>
        public void ResolveGBuffer(bool splitScreen)
        {
            graphics.SetRenderTargets(null);
            graphics.SetRenderTarget(lightRT);
            graphics.Clear(Microsoft.Xna.Framework.Color.Transparent);
            graphics.BlendState = BlendState.AlphaBlend;
            graphics.DepthStencilState = DepthStencilState.None;
            graphics.SamplerStates[0] = SamplerState.AnisotropicClamp;
            graphics.RasterizerState = RasterizerState.CullNone;
        }
        /// <summary>
        /// Builds a new point-light batch of the given count from the loaded sphere model and
        /// instanced effect; call after LoadContent, since those and graphics are null before it.
        /// </summary>
        public void SetInstancedLights(int count)
        {
            instancedLights = new InstancedLight(graphics, sphereModel, instancedPointLightEffect, count);
        }
        /// <summary>
        /// Applies the clear effect's first pass and draws a quad with corners (-1,-1) and (1,1)
        /// into whatever targets are bound.
        /// </summary>
        void ClearGBuffer(bool splitScreen)
        {
            clearBufferEffect.Techniques[0].Passes[0].Apply();
            quadRenderer.Render(Vector2.One * -1, Vector2.One);
        }
        /// <summary>
        /// Sends the G-buffer textures, light values and camera data to the directional-light
        /// effect, then draws one quad with corners (-1,-1) and (1,1), so each call is one pass
        /// over the bound target.
        /// </summary>
        void DrawDirectionalLight(bool splitScreen, Vector3 lightDirection, Vector3 color, Vector3 ambientColor, Camera camera)
        {
            directionalLightEffects[DirectionalLightEffectNames.colorMap].SetValue(colorRT);
            directionalLightEffects[DirectionalLightEffectNames.normalMap].SetValue(normalRT);
            directionalLightEffects[DirectionalLightEffectNames.depthMap].SetValue(depthRT);

            directionalLightEffects[DirectionalLightEffectNames.lightDirection].SetValue(lightDirection);
            directionalLightEffects[DirectionalLightEffectNames.Color].SetValue(color);
            directionalLightEffects[DirectionalLightEffectNames.AmbientColor].SetValue(ambientColor);

            directionalLightEffects[DirectionalLightEffectNames.cameraPosition].SetValue(camera.CameraPosition);
            // In XNA's row-vector convention View*Projection maps world space to clip space, so
            // its inverse maps back; it is recomputed on every call.
            directionalLightEffects[DirectionalLightEffectNames.InvertViewProjection].SetValue(Matrix.Invert(camera.View * camera.Projection));
            directionalLightEffects[DirectionalLightEffectNames.halfPixel].SetValue(halfPixel);

            directionalLightEffect.Techniques[0].Passes[0].Apply();
            quadRenderer.Render(Vector2.One * -1, Vector2.One);
        }
        /// <summary>
        /// Lights the area inside a sphere: the sphere model is scaled by twice the radius and
        /// moved to the light, so a radius of 500 gives scale 1000, and only pixels the sphere
        /// covers run the point-light shader.
        /// </summary>
        void DrawPointLight(bool splitScreen, Vector3 lightPosition, Vector3 color, float lightRadius, float lightIntensity, Camera camera)
        {
            pointLightEffects[PointLightEffectNames.colorMap].SetValue(colorRT);
            pointLightEffects[PointLightEffectNames.normalMap].SetValue(normalRT);
            pointLightEffects[PointLightEffectNames.depthMap].SetValue(depthRT);
            Matrix sphereWorldMatrix = Matrix.CreateScale(lightRadius * 2.0f) * Matrix.CreateTranslation(lightPosition);
            pointLightEffects[PointLightEffectNames.World].SetValue(sphereWorldMatrix);
            pointLightEffects[PointLightEffectNames.View].SetValue(camera.View);
            pointLightEffects[PointLightEffectNames.Projection].SetValue(camera.Projection);
            pointLightEffects[PointLightEffectNames.lightPosition].SetValue(lightPosition);
            pointLightEffects[PointLightEffectNames.Color].SetValue(color);
            pointLightEffects[PointLightEffectNames.lightRadius].SetValue(lightRadius);
            pointLightEffects[PointLightEffectNames.lightIntensity].SetValue(lightIntensity);

            pointLightEffects[PointLightEffectNames.cameraPosition].SetValue(camera.CameraPosition);
            pointLightEffects[PointLightEffectNames.InvertViewProjection].SetValue(Matrix.Invert(camera.View * camera.Projection));
            pointLightEffects[PointLightEffectNames.halfPixel].SetValue(halfPixel);

            // With the camera inside the sphere, say 300 units from a light of radius 500, the
            // front faces lie behind it, so clockwise culling draws the inner back faces instead;
            // from outside, counterclockwise culling draws only the front faces.
            float cameraToCenter = Vector3.Distance(camera.CameraPosition, lightPosition);
            if (cameraToCenter < lightRadius)
            {
                graphics.RasterizerState = RasterizerState.CullClockwise;
            }
            else
            {
                graphics.RasterizerState = RasterizerState.CullCounterClockwise;
            }
            // Depth testing is off so scene geometry in front of the sphere surface does not hide
            // the light volume.
            graphics.DepthStencilState = DepthStencilState.None;

            pointLightEffect.Techniques[0].Passes[0].Apply();
            // Draws each mesh part of the sphere with its own index and vertex buffers, counting
            // each draw call in GameMgr.drawPrimitivesCount.
            foreach (ModelMesh mesh in sphereModel.Meshes)
            {
                foreach (ModelMeshPart meshPart in mesh.MeshParts)
                {
                    graphics.Indices = meshPart.IndexBuffer;
                    graphics.SetVertexBuffer(meshPart.VertexBuffer);
                    GameMgr.drawPrimitivesCount++;
                    graphics.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, meshPart.NumVertices, meshPart.StartIndex, meshPart.PrimitiveCount);
                }
            }

            // Restores counterclockwise culling and default depth testing, since this method
            // changed both.
            graphics.RasterizerState = RasterizerState.CullCounterClockwise;
            graphics.DepthStencilState = DepthStencilState.Default;
        }
        /// <summary>
        /// Sets counterclockwise culling and turns off depth testing, then hands the camera,
        /// halfPixel and G-buffer textures to the batch's InstancedDraw.
        /// </summary>
        void DrawInstancedPointLight(bool splitScreen, InstancedLight lights, Camera camera)
        {
            graphics.RasterizerState = RasterizerState.CullCounterClockwise;
            graphics.DepthStencilState = DepthStencilState.None;

            lights.InstancedDraw(camera, halfPixel, colorRT, normalRT, depthRT);
        }
        /// <summary>
        /// Starts a frame by binding the G-buffer; the caller then draws scene geometry before
        /// calling ResolveGBuffer.
        /// </summary>
        public void BeginDraw(bool splitScreen)
        {
            SetGBuffer(splitScreen);
        }
        /// <summary>
        /// Final pass combining the color, light, normal and depth targets in one quad. A null
        /// result draws to the back buffer, a result without a mask binds only result, and with
        /// both, result and mask are bound as targets 0 and 1.
        /// </summary>
        public void Draw(bool splitScreen, RenderTarget2D result, RenderTarget2D mask)
        {
            graphics.BlendState = BlendState.Opaque;
            graphics.DepthStencilState = DepthStencilState.Default;
            graphics.RasterizerState = RasterizerState.CullCounterClockwise;

            if (result == null)
            {
                graphics.SetRenderTarget(null);
            }
            else if(mask == null)
            {
                graphics.SetRenderTarget(result);
            }
            else
            {
                DrawBindings[0] = result;
                DrawBindings[1] = mask;
                graphics.SetRenderTargets(DrawBindings);
            }

            combineEffects[CombineEffectNames.colorMap].SetValue(colorRT);
            combineEffects[CombineEffectNames.lightMap].SetValue(lightRT);
            combineEffects[CombineEffectNames.normalMap].SetValue(normalRT);
            combineEffects[CombineEffectNames.depthMap].SetValue(depthRT);
            combineEffects[CombineEffectNames.halfPixel].SetValue(halfPixel);
            // Edge intensity and width are fixed values sent on every call.
            combineEffects[CombineEffectNames.EdgeIntensity].SetValue(0.75f);
            combineEffects[CombineEffectNames.EdgeWidth].SetValue(0.7f);
            // Square root of the setting divided by 50: 50 gives 1.0, 200 gives 2.0, 12.5 gives
            // 0.5 and 0 gives 0.
            float bValue = (float)Math.Sqrt(GameSettings.Brightness / 50.0f);
            combineEffects[CombineEffectNames.Brightness].SetValue(bValue);
            finalCombineEffect.Techniques[0].Passes[0].Apply();
            quadRenderer.Render(Vector2.One * -1, Vector2.One);
        }
        /// <summary>
        /// Fills lightRT, which ResolveGBuffer must already have bound. It resets the batch, draws
        /// one ambient directional pass, and walks the first count entries of lights and the first
        /// count2 of lights2. Point lights are handed to the batch, and a single instanced draw at
        /// the end renders them. Counts above an array's length throw IndexOutOfRangeException.
        /// </summary>
        public void DrawLights(GameTime gameTime, Camera camera, GameMgr.LightEntity[] lights, int count, GameMgr.LightEntity[] lights2, int count2, bool splitScreen,
            Vector3 AmbientColor, Vector3 EnvironmentColor)
        {
            instancedLights.Reset();

            // VideoMode picks the brighter scaling, 0.4 of EnvironmentColor and 0.35 of
            // AmbientColor, instead of 0.25 and 0.30; the direction (1,-1,1) is fixed in both.
            if (GameSettings.VideoMode)
            {
                DrawDirectionalLight(splitScreen, new Vector3(1, -1, 1), EnvironmentColor * 0.4f, AmbientColor * 0.35f, camera);
            }
            else
            {
                DrawDirectionalLight(splitScreen, new Vector3(1, -1, 1), EnvironmentColor * 0.25f, AmbientColor * 0.30f, camera);
            }
            int i;

            for (i = 0; i < count; i++)
            {
                GameMgr.LightEntity light = lights[i];
                switch (lights[i].type)
                {
                    case LightType.Nondirectional:
                        {
                            // Skips a light when its sphere of radius falloff around the position
                            // lies wholly outside the view frustum.
                            if (!camera.Frustum.Intersects(new BoundingSphere(light.position, light.falloff)))
                                continue;
                            Quaternion qRotation = Quaternion.CreateFromYawPitchRoll(lights[i].direction, 0.3926991f, 0);
                            Vector3 lightDirection = Vector3.Transform(Vector3.Backward, qRotation);
                            lightDirection.Normalize();
                        }
                        break;
                    case LightType.Point:
                        {
                            float intensity = light.intensity;
                            float falloff = light.falloff;
                            // Pulse and Electric lights scale both intensity and falloff by 1 +
                            // flickerValue; with flickerValue 0.2, intensity 2 and falloff 100
                            // become 2.4 and 120.
                            if(light.style == BSPLoader.Level.WorldLight.Style.Pulse ||
                                light.style == BSPLoader.Level.WorldLight.Style.Electric)
                            {
                                intensity *= 1.0f + light.flickerValue;
                                falloff *= 1.0f + light.flickerValue;
                            }
                            // Point lights here have no frustum test and are handed to the batch
                            // with falloff as the radius.
                            instancedLights.Draw(camera, light.position, light.color.ToVector3(), falloff, intensity);
                        }
                        break;
                }
            }

            for(i = 0; i < count2; i++)
            {
                GameMgr.LightEntity light = lights2[i];
                switch (lights2[i].type)
                {
                    case LightType.Nondirectional:
                        {
                            // Skipped when outside the frustum or when intensity is below 0.1, so
                            // a light of 0.05 adds no full-screen pass.
                            if (!camera.Frustum.Intersects(new BoundingSphere(light.position, light.falloff)) || light.intensity < 0.1f)
                                continue;
                            // Yaw comes from the light's direction, with a fixed pitch and zero
                            // roll; rotating Vector3.Backward by it gives the light direction,
                            // normalized before use.
                            Quaternion qRotation = Quaternion.CreateFromYawPitchRoll(light.direction, 0.3926991f, 0);
                            Vector3 lightDirection = Vector3.Transform(Vector3.Backward, qRotation);
                            lightDirection.Normalize();

                            // Each surviving light costs a full-screen directional pass, with
                            // white scaled by its intensity and an ambient of 0.001 per channel.
                            DrawDirectionalLight(splitScreen, lightDirection, Vector3.One * light.intensity, Vector3.One * 0.001f, camera);
                        }
                        break;
                    case LightType.Point:
                        {
                            // Unlike the first list, these point lights use their raw falloff and
                            // intensity with no flicker scaling.
                            instancedLights.Draw(camera, light.position, light.color.ToVector3(), light.falloff, light.intensity);
                        }
                        break;
                }
            }
            // Runs last, once every point light from both lists has gone to the batch.
            DrawInstancedPointLight(splitScreen, instancedLights, camera);
        }
        /// <summary>
        /// Lights a level straight from its WorldLight array: it binds and clears lightRT and sets
        /// blend, depth, sampler and cull state itself instead of relying on ResolveGBuffer. Sun
        /// lights become directional passes along (-1,-1,1) with ambient white. Point lights become
        /// sphere passes of radius 500 and intensity 1, with intensity times 10 as the color.
        /// </summary>
        void DrawLights(GameTime gameTime, Camera camera, BSPLoader.Level.WorldLight[] lights, bool splitScreen)
        {
            graphics.SetRenderTarget(lightRT);
            graphics.Clear(Microsoft.Xna.Framework.Color.Transparent);
            graphics.BlendState = BlendState.AlphaBlend;
            graphics.DepthStencilState = DepthStencilState.None;
            graphics.SamplerStates[0] = SamplerState.AnisotropicClamp;
            graphics.RasterizerState = RasterizerState.CullCounterClockwise;

            foreach (BSPLoader.Level.WorldLight light in lights)
            {
                if (light.type == BSPLoader.Level.WorldLight.Type.Sun)
                {
                    // Vector3.Max keeps each channel of intensity*4 at least 1: intensity (0.1,
                    // 0.5, 0.2) gives (0.4, 2.0, 0.8) and then (1, 2, 1).
                    DrawDirectionalLight(splitScreen, new Vector3(-1, -1, 1),
                        Vector3.Max(light.intensity * 4.0f, Vector3.One), Vector3.One, camera);
                }
                else if (light.type == BSPLoader.Level.WorldLight.Type.Point)
                {
                    DrawPointLight(splitScreen, light.origin,
                        light.intensity * 10.0f, 500.0f, 1.0f, camera);
                }
            }
        }
    }
}
