using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{
    /// <summary>
    /// Blur post-processing: the scene is drawn into SceneRenderTarget and how much each pixel is blurred
    /// into MaskRenderTarget; Draw blurs the scene and mixes it with the sharp one by the mask.
    /// The targets follow the split-screen layout.
    /// </summary>
    class BlurComponent : DrawableGameComponent
    {
        const float BlurAmount = 3;

        ContentManager content;
        SpriteBatch spriteBatch;
        Effect gaussianBlurEffect;
        Effect blurCombineEffect;
        RenderTarget2D sceneRenderTarget;
        RenderTarget2D maskRenderTarget;
        RenderTarget2D renderTarget1;
        RenderTarget2D renderTarget2;

        public RenderTarget2D SceneRenderTarget
        {
            get { return sceneRenderTarget; }
        }

        public RenderTarget2D MaskRenderTarget
        {
            get { return maskRenderTarget; }
        }

        public BlurComponent(Game game, ContentManager content)
            : base(game)
        {
            this.content = content;
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
            gaussianBlurEffect = content.Load<Effect>("Effects/GaussianBlur");
            blurCombineEffect = content.Load<Effect>("Effects/BlurCombine");
            ClearSplitScreen();
        }

        /// <summary>
        /// Sizes the targets for one view of a split screen: type 0 side by side, otherwise one above the other.
        /// </summary>
        public void SetSplitScreen(int type)
        {
            PresentationParameters pp = GraphicsDevice.PresentationParameters;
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
            if (sceneRenderTarget != null)
            {
                sceneRenderTarget.Dispose();
                maskRenderTarget.Dispose();
                renderTarget1.Dispose();
                renderTarget2.Dispose();
            }
            sceneRenderTarget = new RenderTarget2D(GraphicsDevice, width, height, false, SurfaceFormat.Color,
                GraphicsDevice.PresentationParameters.DepthStencilFormat);
            maskRenderTarget = new RenderTarget2D(GraphicsDevice, width, height);
            renderTarget1 = new RenderTarget2D(GraphicsDevice, width / 2, height / 2);
            renderTarget2 = new RenderTarget2D(GraphicsDevice, width / 2, height / 2);
        }

        /// <summary>
        /// Draws SceneRenderTarget, blurred where MaskRenderTarget says, into target (null: the back buffer).
        /// The targets already have the size of one view when splitScreen is set (layout screenSelect).
        /// </summary>
        public void Draw(GameTime gameTime, RenderTarget2D target, bool splitScreen, int screenSelect)
        {
            BloomComponent.SetBlurEffectParameters(gaussianBlurEffect, 1.0f / renderTarget1.Width, 0, BlurAmount);
            BloomComponent.DrawQuad(GraphicsDevice, spriteBatch, sceneRenderTarget, renderTarget1, gaussianBlurEffect);
            BloomComponent.SetBlurEffectParameters(gaussianBlurEffect, 0, 1.0f / renderTarget1.Height, BlurAmount);
            BloomComponent.DrawQuad(GraphicsDevice, spriteBatch, renderTarget1, renderTarget2, gaussianBlurEffect);

            blurCombineEffect.Parameters["SceneTexture"].SetValue(sceneRenderTarget);
            blurCombineEffect.Parameters["MaskTexture"].SetValue(maskRenderTarget);
            BloomComponent.DrawQuad(GraphicsDevice, spriteBatch, renderTarget2, target, blurCombineEffect);
        }
    }
}
