/*
 * Bloom post-processing built as a chain of full-screen passes. LoadContent loads the three
 * effects and sizes the targets for the whole back buffer. SetSplitScreen and ClearSplitScreen
 * later rebuild the targets for one view or the full screen. Each Draw reads Settings and makes
 * four DrawQuad passes: extract into renderTarget1, horizontal blur into renderTarget2, vertical
 * blur back into renderTarget1, then combine with the sharp scene into the caller's target.
 * DrawQuad and SetBlurEffectParameters are static, so BlurComponent reuses them with its own
 * targets.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{
    /// <summary>
    /// Bloom post-processing: the scene is drawn into SceneRenderTarget, then Draw makes its bright parts glow
    /// (extract, gaussian blur, combine) into the frame. The targets follow the split-screen layout.
    /// </summary>
    class BloomComponent : DrawableGameComponent
    {
        /// <summary>
        /// One centre tap plus SampleCount / 2 = 7 mirrored pairs, so the odd count keeps the
        /// kernel symmetric.
        /// </summary>
        const int SampleCount = 15;

        ContentManager content;
        SpriteBatch spriteBatch;
        Effect bloomExtractEffect;
        Effect bloomCombineEffect;
        Effect gaussianBlurEffect;
        /// <summary>
        /// The scene target is one view's full size; renderTarget1 and renderTarget2 are half-size
        /// buffers that the blur passes swap between.
        /// </summary>
        RenderTarget2D sceneRenderTarget;
        RenderTarget2D renderTarget1;
        RenderTarget2D renderTarget2;

        /// <summary>
        /// Draw reads this field on every call, so it must be assigned before the first Draw.
        /// </summary>
        public BloomSettings Settings;

        public RenderTarget2D SceneRenderTarget
        {
            get { return sceneRenderTarget; }
        }

        public BloomComponent(Game game, ContentManager content)
            : base(game)
        {
            this.content = content;
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
            bloomExtractEffect = content.Load<Effect>("Effects/BloomExtract");
            bloomCombineEffect = content.Load<Effect>("Effects/BloomCombine");
            gaussianBlurEffect = content.Load<Effect>("Effects/GaussianBlur");
            // Creates the full-screen targets so SceneRenderTarget exists before anything draws
            // into it.
            ClearSplitScreen();
        }

        /// <summary>
        /// Sizes the targets for one view of a split screen: type 0 side by side, otherwise one above the other.
        /// </summary>
        public void SetSplitScreen(int type)
        {
            PresentationParameters pp = GraphicsDevice.PresentationParameters;
            // For a 1280x720 back buffer, type 0 gives a 640x720 scene and 320x360 blur targets;
            // any other type gives 1280x360 and 640x180.
            if (type == 0)
                CreateTargets(pp.BackBufferWidth / 2, pp.BackBufferHeight);
            else
                CreateTargets(pp.BackBufferWidth, pp.BackBufferHeight / 2);
        }

        public void ClearSplitScreen()
        {
            PresentationParameters pp = GraphicsDevice.PresentationParameters;
            CreateTargets(pp.BackBufferWidth, pp.BackBufferHeight);
        }

        void CreateTargets(int width, int height)
        {
            // All three targets are created together, so checking one is enough. On the first call
            // there is nothing to dispose.
            if (sceneRenderTarget != null)
            {
                sceneRenderTarget.Dispose();
                renderTarget1.Dispose();
                renderTarget2.Dispose();
            }
            // Uses the back buffer's depth-stencil format so the scene rendered into this target
            // can still depth test.
            sceneRenderTarget = new RenderTarget2D(GraphicsDevice, width, height, false, SurfaceFormat.Color,
                GraphicsDevice.PresentationParameters.DepthStencilFormat);
            // At half size each blur pass covers a quarter of the scene's pixels.
            renderTarget1 = new RenderTarget2D(GraphicsDevice, width / 2, height / 2);
            renderTarget2 = new RenderTarget2D(GraphicsDevice, width / 2, height / 2);
        }

        /// <summary>
        /// Draws SceneRenderTarget with bloom into target (null: the back buffer).
        /// </summary>
        public void Draw(GameTime gameTime, RenderTarget2D target)
        {
            bloomExtractEffect.Parameters["BloomThreshold"].SetValue(Settings.BloomThreshold);
            // DrawQuad fills the whole target, so this pass also scales the scene down to
            // renderTarget1's half size.
            DrawQuad(GraphicsDevice, spriteBatch, sceneRenderTarget, renderTarget1, bloomExtractEffect);

            // The step is one texel of renderTarget1. renderTarget2 has the same size, so the same
            // step also serves the pass that reads it.
            SetBlurEffectParameters(gaussianBlurEffect, 1.0f / renderTarget1.Width, 0, Settings.BlurAmount);
            DrawQuad(GraphicsDevice, spriteBatch, renderTarget1, renderTarget2, gaussianBlurEffect);
            SetBlurEffectParameters(gaussianBlurEffect, 0, 1.0f / renderTarget1.Height, Settings.BlurAmount);
            DrawQuad(GraphicsDevice, spriteBatch, renderTarget2, renderTarget1, gaussianBlurEffect);

            EffectParameterCollection parameters = bloomCombineEffect.Parameters;
            parameters["BloomIntensity"].SetValue(Settings.BloomIntensity);
            parameters["BaseIntensity"].SetValue(Settings.BaseIntensity);
            parameters["BloomSaturation"].SetValue(Settings.BloomSaturation);
            parameters["BaseSaturation"].SetValue(Settings.BaseSaturation);
            parameters["BaseTexture"].SetValue(sceneRenderTarget);
            // After the vertical pass the blurred bright parts are back in renderTarget1. It is
            // drawn as the sprite, and the sharp scene is sampled as BaseTexture.
            DrawQuad(GraphicsDevice, spriteBatch, renderTarget1, target, bloomCombineEffect);
        }

        /// <summary>
        /// Draws texture through effect over the whole of target.
        /// </summary>
        internal static void DrawQuad(GraphicsDevice graphics, SpriteBatch spriteBatch, Texture2D texture, RenderTarget2D target, Effect effect)
        {
            // The target is set before Viewport is read because setting a render target resets the
            // viewport to that target's size. A null target means the back buffer.
            graphics.SetRenderTarget(target);
            Viewport viewport = graphics.Viewport;
            // Opaque overwrites the target's old contents instead of blending with them.
            // LinearClamp filters the scaled half-size textures and stops the edges from wrapping.
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, effect);
            spriteBatch.Draw(texture, new Rectangle(0, 0, viewport.Width, viewport.Height), Color.White);
            spriteBatch.End();
        }

        /// <summary>
        /// Sets the GaussianBlur effect's weights and offsets for one direction (dx, dy: a texel step).
        /// Samples sit between two texels so the linear filter reads both at once.
        /// </summary>
        internal static void SetBlurEffectParameters(Effect effect, float dx, float dy, float blurAmount)
        {
            float[] weights = new float[SampleCount];
            Vector2[] offsets = new Vector2[SampleCount];
            weights[0] = Gaussian(0, blurAmount);
            float total = weights[0];
            // For i = 0, taps 1 and 2 get Gaussian(1) at offsets of +1.5 and -1.5 texels. For i =
            // 6, taps 13 and 14 get Gaussian(7) at ±13.5 texels.
            for (int i = 0; i < SampleCount / 2; i++)
            {
                float weight = Gaussian(i + 1, blurAmount);
                weights[i * 2 + 1] = weights[i * 2 + 2] = weight;
                // Each pair's weight is counted twice because it is used on both sides.
                total += weight * 2;
                offsets[i * 2 + 1] = new Vector2(dx, dy) * (i * 2 + 1.5f);
                offsets[i * 2 + 2] = -offsets[i * 2 + 1];
            }
            // Dividing by the total makes the weights sum to 1, so a blur pass keeps overall
            // brightness.
            for (int i = 0; i < SampleCount; i++)
                weights[i] /= total;

            effect.Parameters["SampleWeights"].SetValue(weights);
            effect.Parameters["SampleOffsets"].SetValue(offsets);
        }

        static float Gaussian(float n, float theta)
        {
            // Any constant factor cancels in the normalisation, so only the exp shape matters. For
            // theta 2, n = 2 gives exp(-4/8) ≈ 0.61 of the centre weight.
            return (float)(Math.Exp(-(n * n) / (2 * theta * theta)) / Math.Sqrt(2 * Math.PI * theta));
        }
    }
}
