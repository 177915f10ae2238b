/*
 * Builds a scene prop from a BSP level entity. LoadContent reads the entity's model path, origin,
 * angles and targetname, loads the model and its bounds, and picks the level cube map at the
 * prop's position. It then sets up effect parameters that include an environment map and registers
 * the prop in gameMgr.Props. Each Update rebuilds the world matrix from position and the Y angle
 * and refits the bounding box to it. Draw and DrawTransparent each return early on the other's
 * setting of transparent, so a prop renders in just one of the two passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using BSPLoader;
using static BSPLoader.Level;
using Microsoft.Xna.Framework;
using SkinnedModel;
using System.IO;

namespace Abducted 
{
    class BaseProp : BaseModel {
        /// <summary>
        /// Cube map from level.GetCubeMap, fed to the EnvmapTexture slot on every draw.
        /// </summary>
        protected TextureCube aa=null;
        protected GameMgr gameMgr;

        public BaseProp(GameMgr gameMgr) {
            this.gameMgr = gameMgr;
        }
        public override ModelType GetModelType() {
            return ModelType.Dynamic;
        }

        /// <summary>
        /// Same footprint as bbox but capped 20 units above its bottom; e.g. a box from Y 0 to 80
        /// yields one from Y 0 to 20. BoundingBox is a struct, so bbox itself is untouched.
        /// </summary>
        public BoundingBox GetShotBoundingBox() {
            BoundingBox bbox = this.bbox;
            bbox.Max.Y = bbox.Min.Y + 20.0f;
            return bbox;
        }
        /// <summary>
        /// Requires a "model" key; its first value loses its extension to form the content path,
        /// e.g. "props/crate.mdl" loads "props/crate".
        /// </summary>
        public virtual void LoadContent(ContentManager content, GraphicsDevice graphics, GameLevel level, Entity entity) {
            List<string> paths;
            entity.keyvalues.TryGetValue("model", out paths);
            string modelPath = Path.Combine(Path.GetDirectoryName(paths[0]), Path.GetFileNameWithoutExtension(paths[0]));

            model = content.Load<Model>(modelPath);
            StaticModelInfo extra = (StaticModelInfo)model.Tag;
            model_bbox = extra.Bounds;
            // Fetched once at the position held before loading and again below if an origin key
            // moves the prop.
            aa = level.GetCubeMap(position);
            // ContentManager hands back the same Model for the same path, so the Tag is shared
            // between props; aligned marks its bone positions as already moved by the inverse of
            // bone 1's transform and stops the conversion repeating. The model needs at least two
            // bones.
            if (extra.aligned == false) {
                Matrix transform = Matrix.Invert(model.Bones[1].Transform);
                for (int i = 0; i < extra.Bones.Count; i++) {
                    extra.Bones[i].Position = Vector3.Transform(extra.Bones[i].Position, transform);
                }
                extra.aligned = true;
            }
            
                if (entity.keyvalues.TryGetValue("origin", out paths) == true) {
                    position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(paths[0]));
                    aa = level.GetCubeMap(position);
            }
            if (entity.keyvalues.TryGetValue("angles", out paths) == true) {
                // Angles are kept in radians here, whereas BaseModel.UpdateBoundingBox takes
                // degrees.
                rotation = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(paths[0]));
                rotation *= (float)Math.PI / 180.0f;
            }
            if(entity.keyvalues.TryGetValue("targetname",out paths)==true){
                name = paths[0];
            }
           

            // A smaller map than BaseModel's: the effect's "EyePosition" feeds the CameraPosition
            // slot, and no Time or ambient-texture slots are bound.
            Dictionary<string, int> effectParameters = new Dictionary<string, int>();
            effectParameters.Add("World", EffectNames.World);
            effectParameters.Add("View", EffectNames.View);
            effectParameters.Add("Projection", EffectNames.Projection);
            effectParameters.Add("Alpha", EffectNames.Alpha);
            effectParameters.Add("EyePosition", EffectNames.CameraPosition);
            effectParameters.Add("EnvmapTexture", EffectNames.EnvmapTexture);
            
            
            List<EffectParameterSettings> settingsList = new List<EffectParameterSettings>();

            EffectParameterSettings settings;
            foreach (ModelMesh modelMesh in model.Meshes) {
                foreach (Effect effect in modelMesh.Effects) {
                    settings = new EffectParameterSettings(effect, EffectNames.MaxEffectNames);
                    settings.SetEffectParameters(effectParameters);
                    settings.UpdateParameters();
                    settingsList.Add(settings);
                }
            }
            effectParameterSettings = settingsList.ToArray();
            gameMgr.Props.Add(this);
        }

        /// <summary>
        /// Reused by PlacedBoundingBox so refitting the box each frame allocates no array.
        /// </summary>
        Vector3[] corners = new Vector3[BoundingBox.CornerCount];

        /// <summary>The box around the model's eight corners as rotationMatrix places them.</summary>
        protected BoundingBox PlacedBoundingBox() {
            model_bbox.GetCorners(corners);
            // Transformed in place; the translation in rotationMatrix moves the box into world
            // space.
            Vector3.Transform(corners, ref rotationMatrix, corners);
            return BoundingBox.CreateFromPoints(corners);
        }

        public void UpdatePropModel(TimeSpan ElapsedGameTime) {
            float elapsed=(float)ElapsedGameTime.TotalSeconds;
            // A half turn plus the entity's Y angle; X and Z angles are ignored, and the matrix is
            // rebuilt from scratch each call.
            rotationMatrix = Matrix.CreateRotationY((float)Math.PI);
            rotationMatrix *= Matrix.CreateRotationY(rotation.Y);
            rotationMatrix.Translation = position;
            
            this.bbox = PlacedBoundingBox();


        }
        

        public override void Update(TimeSpan ElapsedGameTime) {
            base.Update(ElapsedGameTime);
            UpdatePropModel(ElapsedGameTime);
        }

        protected void UpdatePropParameters(Camera camera) {
            ambientOffset +=  0.001f*frameRate;

            for (int i = 0; i < effectParameterSettings.Length; i++) {
                EffectParameterSettings settings = effectParameterSettings[i];


                settings.SetValue(EffectNames.View, camera.View);
                settings.SetValue(EffectNames.Projection, camera.Projection);
                Vector3 cameraPosition = camera.CameraPosition;
                settings.SetValue(EffectNames.CameraPosition, cameraPosition);
                settings.SetValue(EffectNames.EnvmapTexture, aa);

                // AmbientOffset only reaches the effect for sliding props; ambientOffset grows by
                // 0.001·frameRate per draw call.
                if (sliding == true) {
                    settings.SetValue(EffectNames.AmbientOffset, ambientOffset);
                }
                settings.SetValue(EffectNames.World, rotationMatrix);
            }
        }
        /// <summary>
        /// Draws nothing for transparent props; those go through DrawTransparent.
        /// </summary>
        public virtual void Draw(GraphicsDevice graphics, Camera camera,GameTime gameTime) {
            if (transparent == true) return;
            
            UpdatePropParameters(camera);
            foreach (ModelMesh mesh in model.Meshes) {
                GameMgr.drawPrimitivesCount++;
                mesh.Draw();
            }
        }
        
        public virtual void DrawTransparent(GraphicsDevice graphics, Camera camera) {
            if (transparent == false)return;
            
            UpdatePropParameters( camera);
            foreach (ModelMesh mesh in model.Meshes) {
                GameMgr.drawPrimitivesCount++;
                mesh.Draw();
            }
        }
        public virtual void DrawOverlays(GameTime gameTime, GraphicsDevice graphics, Camera camera) {
        }
    }
}
