/*
 * Draws one textured, alpha-blended quad in world space from four corner points, using either a
 * custom effect driven through an EffectParameterSettings slot table or a BasicEffect, chosen by
 * usingBasic. LoadContent must run before drawing, since it loads the texture and effect and
 * builds the slot table. Each full Draw overload refills the shared Vertices and Indexes arrays
 * through FillVertices, sets blend, depth and cull states, and pushes the camera matrices plus the
 * stored alpha, color and texture. It then issues one indexed draw per effect pass. FillVertices
 * picks texture coordinates for a scrolling tiled strip, a vertical frame strip or a frame grid
 * sized by SetFrame.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Abducted
{
    class AimQuad
    {
        /// <summary>
        /// Slot table mapping EffectNames indices to the custom effect's parameters; it is created
        /// in LoadContent, so SetOffset and the non-basic Draw paths need LoadContent to have run
        /// first.
        /// </summary>
        private EffectParameterSettings settings;
        public VertexPositionNormalTexture[] Vertices;
        public int[] Indexes;
        /// <summary>
        /// When set, FillVertices maps the whole texture once onto the quad, ignoring frame, offset
        /// and texture scale.
        /// </summary>
        public bool noScale;

        /// <summary>
        /// Slot indices into the EffectParameterSettings table; MaxEffectNames is the table size
        /// passed to its constructor. SpecularPower has a slot, but LoadContent registers no shader
        /// name for it.
        /// </summary>
        public class EffectNames
        {
            public const int SpecularPower = 0;
            public const int View = 1;
            public const int Projection = 2;
            public const int World = 3;
            public const int DiffuseTexture = 4;
            public const int Offset = 5;
            public const int Alpha = 6;
            public const int Color = 7;
            public const int MaxEffectNames = 8;
        }

        public void LoadContent(string textureName, ContentManager content, string effectName)
        {
            texture = content.Load<Texture2D>(textureName);
            quadEffect = content.Load<Effect>(effectName);
            // Maps shader parameter names to slots; Dictionary.Add throws on a repeated name, so
            // each name may appear once.
            Dictionary<string, int> names = new Dictionary<string, int>();
            names.Add("World", EffectNames.World);
            names.Add("View", EffectNames.View);
            names.Add("Projection", EffectNames.Projection);
            names.Add("Alpha", EffectNames.Alpha);
            names.Add("Color", EffectNames.Color);
            names.Add("DiffuseTexture", EffectNames.DiffuseTexture);
            names.Add("Offset", EffectNames.Offset);
            settings = new EffectParameterSettings(quadEffect, EffectNames.MaxEffectNames);
            settings.SetEffectParameters(names);
            settings.UpdateParameters();

            quadVertexDecl = new VertexDeclaration(VertexPositionNormalTexture.VertexDeclaration.GetVertexElements());
        }

        public void SetAlpha(float alpha)
        {
            // For the custom effect, alpha is only stored and reaches the shader on the next Draw;
            // for a BasicEffect it is written straight into the effect.
            if (!usingBasic)
                Alpha = alpha;
            else
                ((BasicEffect)quadEffect).Alpha = alpha;
        }

        public void SetColor(Vector3 color)
        {
            // Same split as SetAlpha; on a BasicEffect the color becomes DiffuseColor.
            if (!usingBasic)
                Color = color;
            else
                ((BasicEffect)quadEffect).DiffuseColor = color;
        }

        public void SetTexture(Texture2D texture)
        {
            if (!usingBasic)
                this.texture = texture;
            else
                ((BasicEffect)quadEffect).Texture = texture;
        }

        public void SetOffset(float Offset)
        {
            // Unlike alpha, color and texture, the offset goes straight into the slot table and no
            // Draw rewrites it, so it stays until changed again.
            settings.SetValue(EffectNames.Offset, Offset);
        }

        /// <summary>
        /// Frame layout: a vertical strip of maxFrame frames while maxXFrame is 1, otherwise a
        /// maxXFrame by maxYFrame grid. SetFrame changes only the grid sizes, never maxFrame.
        /// </summary>
        int maxFrame = 4;
        int maxXFrame = 1;
        int maxYFrame = 4;
        Vector3 Color = Vector3.One;
        float Alpha = 1f;

        public void SetFrame(int x, int y)
        {
            maxXFrame = x;
            maxYFrame = y;
        }

        /// <summary>
        /// Writes texture coordinates, positions, one shared normal and the two-triangle index
        /// list. Corner order: aimRect[1] gets the upper-left coordinate, [0] lower-left, [3]
        /// upper-right and [2] lower-right.
        /// </summary>
        private void FillVertices(Vector3[] aimRect, int frame, float offset, float texturescale, Vector3 normal)
        {
            Vector2 textureCoordinateUL;
            Vector2 textureCoordinateUR;
            Vector2 textureCoordinateBL;
            Vector2 textureCoordinateBR;
            if (noScale)
            {
                textureCoordinateUL = new Vector2(0.0f, 0.0f);
                textureCoordinateUR = new Vector2(1.0f, 0.0f);
                textureCoordinateBL = new Vector2(0.0f, 1.0f);
                textureCoordinateBR = new Vector2(1.0f, 1.0f);
            }
            else if (maxXFrame == 1)
            {
                // A negative frame selects a scrolling, tiled strip: u spans texturescale widths
                // starting at -offset, and the wrap sampler repeats the texture. Example: offset
                // 0.25 and texturescale 2 give u from -0.25 to 1.75.
                if (frame < 0)
                {
                    textureCoordinateUL = new Vector2(-offset, 0.0f);
                    textureCoordinateUR = new Vector2(-offset + texturescale, 0.0f);
                    textureCoordinateBL = new Vector2(-offset, 1.0f);
                    textureCoordinateBR = new Vector2(-offset + texturescale, 1.0f);
                }
                else
                {
                    // Vertical strip of maxFrame equal rows. Example: maxFrame 4 and frame 2 give
                    // frameVal 0.25 and v from 0.5 to 0.75, while u still stretches by
                    // texturescale.
                    float frameVal = 1f / maxFrame;
                    float currFrame = frame * frameVal;
                    textureCoordinateUL = new Vector2(0.0f, currFrame);
                    textureCoordinateUR = new Vector2(1.0f * texturescale, currFrame);
                    textureCoordinateBL = new Vector2(0.0f, currFrame + frameVal);
                    textureCoordinateBR = new Vector2(1.0f * texturescale, currFrame + frameVal);
                }
            }
            else
            {
                // Row-major grid cell. Example: a 4 by 4 grid and frame 6 give column 2 and row 1,
                // so u runs 0.5 to 0.75 and v runs 0.5 at the top to 0.25 at the bottom; here the
                // top vertices take the larger v, the reverse of the other branches.
                float xFrame = frame % maxXFrame;
                float yFrame = (float)Math.Floor(((float)frame / (float)maxXFrame));

                textureCoordinateUL = new Vector2((xFrame) / maxXFrame, (yFrame + 1) / maxYFrame);
                textureCoordinateUR = new Vector2((xFrame + 1) / maxXFrame, (yFrame + 1) / maxYFrame);
                textureCoordinateBL = new Vector2((xFrame) / maxXFrame, (yFrame) / maxYFrame);
                textureCoordinateBR = new Vector2((xFrame + 1) / maxXFrame, (yFrame) / maxYFrame);
            }

            for (int i = 0; i < Vertices.Length; i++)
                Vertices[i].Normal = normal;
            Vertices[3].Position = aimRect[1];
            Vertices[3].TextureCoordinate = textureCoordinateUL;

            Vertices[2].Position = aimRect[0];
            Vertices[2].TextureCoordinate = textureCoordinateBL;

            Vertices[1].Position = aimRect[3];
            Vertices[1].TextureCoordinate = textureCoordinateUR;

            Vertices[0].Position = aimRect[2];
            Vertices[0].TextureCoordinate = textureCoordinateBR;

            // Triangles (0,1,2) and (2,1,3) share the diagonal between vertices 1 and 2; culling
            // is off when drawing, so winding order does not matter.
            Indexes[0] = 0;
            Indexes[1] = 1;
            Indexes[2] = 2;
            Indexes[3] = 2;
            Indexes[4] = 1;
            Indexes[5] = 3;
        }

        /// <summary>
        /// Depth is tested but not written and alpha blending is on, so the translucent quad does
        /// not hide geometry drawn after it.
        /// </summary>
        private void SetParticleRenderStates(GraphicsDevice graphics, bool DepthMaskEnabled)
        {
            graphics.DepthStencilState = DepthStencilState.DepthRead;
            graphics.BlendState = BlendState.AlphaBlend;
            graphics.RasterizerState = RasterizerState.CullNone;
        }

        Texture2D texture;
        Effect quadEffect;
        VertexDeclaration quadVertexDecl;
        bool usingBasic;

        GraphicsDevice graphics;
        public AimQuad(GraphicsDevice graphics)
        {
            this.graphics = graphics;
            quadVertexDecl = new VertexDeclaration(VertexPositionNormalTexture.VertexDeclaration.GetVertexElements());
            Vertices = new VertexPositionNormalTexture[4];
            Indexes = new int[6];
        }

        public void Draw(Camera camera, Vector3[] aimRect, int frame, float offset)
        {
            Draw(camera, aimRect, frame, offset, Vector3.Up);
        }

        /// <summary>
        /// Tiled variant: the scale is the distance between corners 0 and 3 divided by 200, so a
        /// 400-unit span repeats the texture twice along u. Frame -1 selects the scrolling branch
        /// unless noScale is set or SetFrame gave more than one column.
        /// </summary>
        public void Draw(Camera camera, Vector3[] aimRect, int frame, float offset, Vector3 normal)
        {
            float distance = Vector3.Distance(aimRect[0], aimRect[3]);
            float textureScale = distance / 200f;

            FillVertices(aimRect, -1, offset, textureScale, normal);

            RasterizerState tempRaster = graphics.RasterizerState;
            SetParticleRenderStates(graphics, true);

            // Wrap addressing lets u values outside 0 to 1 repeat the texture.
            graphics.SamplerStates[0] = SamplerState.LinearWrap;
            graphics.RasterizerState = RasterizerState.CullNone;

            // The custom path copies the stored alpha, color and texture into their slots on every
            // draw; the BasicEffect path sets only the matrices, since its other values were
            // written directly.
            if (!usingBasic)
            {
                settings.SetValue(EffectNames.View, camera.View);
                settings.SetValue(EffectNames.Projection, camera.Projection);
                settings.SetValue(EffectNames.World, Matrix.Identity);
                settings.SetValue(EffectNames.DiffuseTexture, texture);
                settings.SetValue(EffectNames.Alpha, Alpha);
                settings.SetValue(EffectNames.Color, Color);
            }
            else
            {
                BasicEffect e = (BasicEffect)quadEffect;
                e.View = camera.View;
                e.Projection = camera.Projection;
                e.World = Matrix.Identity;
            }

            // One indexed draw of two triangles per pass, each counted in
            // GameMgr.drawPrimitivesCount.
            for (int i = 0; i < quadEffect.CurrentTechnique.Passes.Count; i++)
            {
                quadEffect.CurrentTechnique.Passes[i].Apply();
                ++GameMgr.drawPrimitivesCount;
                graphics.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, Vertices, 0, 4, Indexes, 0, 2);
            }
        }

        /// <summary>
        /// Caller-supplied texture scale with the frame used as given, so a non-negative frame
        /// picks a strip or grid cell; the normal is fixed to up.
        /// </summary>
        public void Draw(Camera camera, Vector3[] aimRect, int frame, float offset, float textureScale)
        {
            FillVertices(aimRect, frame, offset, textureScale, Vector3.Up);

            SetParticleRenderStates(graphics, true);

            graphics.SamplerStates[0] = SamplerState.LinearWrap;

            if (!usingBasic)
            {
                settings.SetValue(EffectNames.View, camera.View);
                settings.SetValue(EffectNames.Projection, camera.Projection);
                settings.SetValue(EffectNames.World, Matrix.Identity);
                settings.SetValue(EffectNames.DiffuseTexture, texture);
                settings.SetValue(EffectNames.Alpha, Alpha);
                settings.SetValue(EffectNames.Color, Color);
            }
            else
            {
                BasicEffect e = (BasicEffect)quadEffect;
                e.View = camera.View;
                e.Projection = camera.Projection;
                e.World = Matrix.Identity;
            }

            for (int i = 0; i < quadEffect.CurrentTechnique.Passes.Count; i++)
            {
                quadEffect.CurrentTechnique.Passes[i].Apply();
                ++GameMgr.drawPrimitivesCount;
                graphics.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, Vertices, 0, 4, Indexes, 0, 2);
            }
        }

        public void Draw(Camera camera, Vector3[] aimRect)
        {
            Draw(camera, aimRect, 0, true);
        }

        public void Draw(Camera camera, Vector3[] aimRect, bool DepthMaskEnabled)
        {
            Draw(camera, aimRect, 0, DepthMaskEnabled);
        }

        /// <summary>
        /// Offset is fixed at 0, and this overload leaves SamplerStates[0] as it already was.
        /// </summary>
        public void Draw(Camera camera, Vector3[] aimRect, int frame, bool DepthMaskEnabled)
        {
            float distance = Vector3.Distance(aimRect[0], aimRect[3]);
            float textureScale = distance / 200f;

            FillVertices(aimRect, frame, 0, textureScale, Vector3.Up);

            SetParticleRenderStates(graphics, DepthMaskEnabled);

            if (!usingBasic)
            {
                settings.SetValue(EffectNames.View, camera.View);
                settings.SetValue(EffectNames.Projection, camera.Projection);
                settings.SetValue(EffectNames.World, Matrix.Identity);
                settings.SetValue(EffectNames.DiffuseTexture, texture);
                settings.SetValue(EffectNames.Alpha, Alpha);
                settings.SetValue(EffectNames.Color, Color);
            }
            else
            {
                BasicEffect e = (BasicEffect)quadEffect;
                e.View = camera.View;
                e.Projection = camera.Projection;
                e.World = Matrix.Identity;
            }

            for (int i = 0; i < quadEffect.CurrentTechnique.Passes.Count; i++)
            {
                quadEffect.CurrentTechnique.Passes[i].Apply();
                ++GameMgr.drawPrimitivesCount;
                graphics.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, Vertices, 0, 4, Indexes, 0, 2);
            }
        }

    }
}
