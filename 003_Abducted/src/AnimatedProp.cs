/*
 * Loads a skinned model named by a level entity, places it at the entity's origin and angles, and
 * loops the model's "idle" clip as a level prop. LoadContent reads the entity keys and builds one
 * parameter-settings object per effect. It then computes a first pose and per-mesh light data,
 * derives a world bounding box, and registers the prop with the game manager and the collision
 * system. Each Update advances the clip and recomputes the bone matrices from the current rotation
 * and position. Draw or DrawTransparent, chosen by the transparent flag, pushes camera and bone
 * data into the effects and renders the meshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using SkinnedModel;
using System.IO;
using BSPLoader;

namespace Abducted
{
    //This class handles skinned models placed in the level as props. that could essentially be anything that you want to animate in the level
    //by simple programming you could have some interesting things going on in the level.. such as walls opening up when a button is clicked,
    //doors opening and closing, elavtors, fans, wind mills, to big chunks of terrain coming up at certain intervals.. the possibilities are endless
    //and are only limited by ones mind

    class AnimatedProp : BaseProp
    {
        /// <summary>
        /// Both arrays hold one matrix per bind-pose bone: worldTransforms holds bone poses in
        /// world space, and skinTransforms holds the skinning matrices derived from them, which are
        /// sent to the Bones parameter.
        /// </summary>
        Matrix[] worldTransforms;
        Matrix[] skinTransforms;
        protected AnimatedModel animatedModel;
        protected SkinnedModel.AnimationClip idle_clip;
        /// <summary>
        /// Per-mesh light data, indexed like model.Meshes; DrawTransparent binds it as the second
        /// vertex stream.
        /// </summary>
        LightMesh[] lightMesh;
        string modelName;

        /// <summary>
        /// A reused two-slot binding array: slot 0 takes mesh geometry and slot 1 takes light data.
        /// </summary>
        VertexBufferBinding[] VertexBuffers = new VertexBufferBinding[2];

        public AnimatedProp(GameMgr gameMgr)
            : base(gameMgr)
        {
            this.gameMgr = gameMgr;

            this.entityType = EntityTypes.DynamicModelEntity;
        }

        public override void LoadContent(Microsoft.Xna.Framework.Content.ContentManager content, GraphicsDevice graphics, GameLevel level, BSPLoader.Level.Entity entity)
        {
            List<string> kvals;

            entity.keyvalues.TryGetValue("model", out kvals);

            // The entity must have a "model" key, and its first value is used. The asset name
            // drops the extension but keeps the folder, so "models/door.x" becomes the folder
            // "models" joined with "door".
            modelName = Path.Combine(Path.GetDirectoryName(kvals[0]), Path.GetFileNameWithoutExtension(kvals[0]));

            model = content.Load<Model>(modelName);

            SkinningData skinningData = model.Tag as SkinningData;

            if (skinningData == null)
                throw new InvalidOperationException
                    ("This model does not contain a SkinningData tag.");

            model_bbox = skinningData.BoundingBox;

            animatedModel = new AnimatedModel(skinningData);
            // Both arrays are sized to the bone count so the animation calls can fill them in
            // place each frame.
            worldTransforms = new Matrix[skinningData.BindPose.Count];
            skinTransforms = new Matrix[skinningData.BindPose.Count];

            // The model must contain a clip named "idle". It is started and set to loop here, so
            // the prop animates with no further setup.
            idle_clip = skinningData.AnimationClips["idle"];

            animatedModel.StartClip(idle_clip);

            animatedModel.loopAnimation = true;

            // Maps shader parameter names to EffectParameterEnum slots, so each settings object
            // can later set values by slot index instead of by name.
            Dictionary<string, int> paramStrings = new Dictionary<string, int>
                {
                    {"Bones", (int)EffectParameterEnum.Bones},
                    {"View", (int)EffectParameterEnum.View},
                    {"Projection", (int)EffectParameterEnum.Projection},             
                    {"Alpha", (int)EffectParameterEnum.Alpha},
                    {"EyePosition", (int)EffectParameterEnum.EyePosition},
                    {"EnvmapTexture",(int)EffectParameterEnum.EnvmapTexture},
                    {"Brightness", (int)EffectParameterEnum.Brightness},
                };

            List<EffectParameterSettings> effectParameterSettingsArray = new List<EffectParameterSettings>();

            // One settings object is made per effect, collected across all meshes in mesh order.
            // UpdateAnimatedModelParameters walks this array on each draw.
            foreach (ModelMesh modelMesh in model.Meshes)
            {
                foreach (Effect effect in modelMesh.Effects)
                {
                    EffectParameterSettings settings = new EffectParameterSettings(effect, (int)EffectParameterEnum.MaxParams);
                    settings.SetEffectParameters(paramStrings);
                    settings.UpdateParameters();
                    effectParameterSettingsArray.Add(settings);
                }
            }

            effectParameterSettings = effectParameterSettingsArray.ToArray();

            BSPLoader.Level.Entity e = entity;

            if (e.keyvalues.TryGetValue("angles", out kvals))
            {
                rotation = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(kvals[0]));
                // Entity angles are given in degrees; for example, 90 becomes about 1.5708
                // radians.
                rotation *= (float)(Math.PI / 180f);
            }

            if (e.keyvalues.TryGetValue("origin", out kvals))
            {
                position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(kvals[0]));
            }

            if (e.keyvalues.TryGetValue("targetname", out kvals))
            {
                name = kvals[0];
            }

            // Computes rotationMatrix and a pose for the current clip time before the light meshes
            // are parsed, because ParseModel receives rotationMatrix.
            UpdateAnimatedModel(TimeSpan.Zero);

            for (int i = 0; i < model.Meshes.Count; i++)
            {
                // The array is allocated on the first pass of the loop, so a model with no meshes
                // leaves lightMesh null.
                if (lightMesh == null)
                    lightMesh = new LightMesh[model.Meshes.Count];

                lightMesh[i] = LightMesh.ParseModel(graphics, rotationMatrix, model.Meshes[i], level, true);
            }

            // Yaw comes from the Z angle minus 90 degrees, pitch from X and roll from Y, the same
            // formula UpdateAnimatedModel uses. The entity origin becomes the translation.
            rotationMatrix = Matrix.CreateFromYawPitchRoll
                (rotation.Z - (float)(Math.PI / 2), rotation.X, rotation.Y);
            rotationMatrix.Translation = position;

            Vector3[] corners = model_bbox.GetCorners();
            // Moves the eight model-space box corners into world space in place. The box built
            // from them is axis aligned, so a 45 degree yaw widens a square footprint by about
            // 1.41 times.
            Vector3.Transform(corners, ref rotationMatrix, corners);

            bbox = BoundingBox.CreateFromPoints(corners);

            gameMgr.Props.Add(this);

            CollisionRoutines.AddCollisionEntity(level, 0, bbox, this);
        }

        /// <summary>
        /// Rebuilds the root transform, advances the clip, then derives bone world matrices before
        /// skin matrices. The skin step reads worldTransforms, so the last two calls cannot be
        /// swapped.
        /// </summary>
        public void UpdateAnimatedModel(TimeSpan ElapsedGameTime)
        {
            rotationMatrix = Matrix.CreateFromYawPitchRoll
                (rotation.Z - (float)(Math.PI / 2), rotation.X, rotation.Y);
            rotationMatrix.Translation = position;

            if (animatedModel != null)
            {
                animatedModel.Update(ElapsedGameTime, true);
                animatedModel.UpdateWorldTransforms(rotationMatrix, worldTransforms);
                animatedModel.UpdateSkinTransforms(worldTransforms, skinTransforms);
            }
        }

        //update our prop
        public override void Update(TimeSpan ElapsedGameTime)
        {
            // The base update runs first, so any change it makes to rotation or position is used
            // in this frame's pose.
            base.Update(ElapsedGameTime);

            UpdateAnimatedModel(ElapsedGameTime);
        }

        protected void UpdateAnimatedModelParameters(Camera camera)
        {
            // Grows by a thousandth of frameRate on every call; at a frameRate of 60 it rises by
            // 0.06 per call.
            ambientOffset = ambientOffset + (0.001f) * frameRate;

            for (int i = 0; i < effectParameterSettings.Length; i++)
            {
                EffectParameterSettings settings = effectParameterSettings[i];

                settings.SetValue((int)EffectParameterEnum.View, camera.View);
                settings.SetValue((int)EffectParameterEnum.Projection, camera.Projection);
                Vector3 eyePosition = camera.CameraPosition;
                settings.SetValue((int)EffectParameterEnum.EyePosition, eyePosition);
                settings.SetValue((int)EffectParameterEnum.Bones, skinTransforms);
                // Turns the brightness setting into a factor; for example, 80 becomes 0.8.
                settings.SetValue((int)EffectParameterEnum.Brightness, (float)GameSettings.Brightness / (float)100);
            }
        }

        //draw function to draw our skinned prop model
        public override void Draw(GraphicsDevice graphics, Camera camera, GameTime gameTime)
        {
            // Transparent props are skipped here and drawn by DrawTransparent instead, so each
            // prop is handled by one of the two methods.
            if (transparent) return;

            UpdateAnimatedModelParameters(camera);

            foreach (ModelMesh modelMesh in model.Meshes)
            {
                // Counts one draw per mesh, although modelMesh.Draw issues a call for each of the
                // mesh's parts.
                GameMgr.drawPrimitivesCount++;
                modelMesh.Draw();
            }
        }

        public override void DrawTransparent(GraphicsDevice graphics, Camera camera) 
        {
            if (transparent == false) return;

            UpdateAnimatedModelParameters(camera);

            for (int i = 0; i < model.Meshes.Count;++i )
            {
                // Recreates the light vertex buffer if its contents were lost, for example after a
                // graphics device reset, before the buffer is bound below.
                if (lightMesh[i].VertexBuffer.IsContentLost)
                {
                    lightMesh[i].ReloadBuffer();
                }

                ModelMesh mesh = model.Meshes[i];

                if (lightMesh == null)
                    mesh.Draw();
                else
                {
                    // Clears the current vertex binding before the two-stream binding is set.
                    graphics.SetVertexBuffer(null);
                   foreach (ModelMeshPart meshPart in mesh.MeshParts)
                    {
                        Effect effect = meshPart.Effect;

                        for (int j = 0, count = effect.CurrentTechnique.Passes.Count; j < count; j++)
                        {
                            effect.CurrentTechnique.Passes[j].Apply();

                            // Pairs each vertex of the mesh part with the matching vertex of the
                            // light data, so the shader receives geometry and lighting together.
                            // Both streams start at vertex zero.
                            VertexBuffers[0] = new VertexBufferBinding(meshPart.VertexBuffer);
                            VertexBuffers[1] = new VertexBufferBinding(lightMesh[i].VertexBuffer);
                            graphics.SetVertexBuffers(VertexBuffers);
                            graphics.Indices = meshPart.IndexBuffer;
                            GameMgr.drawPrimitivesCount++;
                            // The pass was applied above, so the effect values reach the device
                            // before this indexed draw of the part's triangles.
                            graphics.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, meshPart.NumVertices, meshPart.StartIndex, meshPart.PrimitiveCount);
                        }
                    }
                }
            }
        }
    }
}
