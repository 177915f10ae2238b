/*
 * Loads an XNA Model, derives a world-space bounding box from the bounds stored in the model's
 * Tag, and builds one EffectParameterSettings per effect on every mesh, mapping shader parameter
 * names onto EffectNames slot numbers. The main Draw calls UpdateModelParameters, which pushes
 * camera matrices, positions, alpha, time and the world matrix into those settings, and then draws
 * every mesh. Draw(string) draws only matching meshes and relies on parameters already set. Each
 * mesh drawn adds one to GameMgr.drawPrimitivesCount. SetModel, normally reached through
 * LoadBaseModel, has to run before any draw because it fills model and effectParameterSettings.
 * shaderType has to be set before SetModel because it decides how the Tag is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using System.Xml.Serialization;
using SkinnedModel;
using BSPLoader;

namespace Abducted {
    class BaseModel : LevelEntity {
        public enum ModelType {
            Door,
            Grate,
            CloningTank,
            Platform,
            Pickup,
            Multiple,
            SaveStation,
            UpgradeStation,
            Static,
            Switch,
            Nav,
            Ship,
            WarpCore,
            Detail,
            Breakable,
            Dynamic,
            DoorControl,
            Unknown,
        };
        private List<StudioModel> children = new List<StudioModel>();

        protected bool isSpawned = true;

        /// <summary>
        /// World matrix that the three-argument Draw passes on; set by Update(Matrix) or by
        /// subclasses.
        /// </summary>
        protected Matrix rotationMatrix;
        /// <summary>
        /// World-space box from UpdateBoundingBox or a subclass; model_bbox below is the
        /// untransformed box read from the model's Tag.
        /// </summary>
        protected BoundingBox bbox;
        protected int instanceCount;
        protected Model model;
        protected BoundingBox model_bbox;
        protected ModelType modelType = ModelType.Unknown;
        protected bool shouldClip;
        public String instanceName;
        protected bool disabled;
        protected bool transparent;
        
        protected float SpecularPower = 6.0f;
        public float ambientScale = 1.0f;
        protected float Shininess = 0.3f;
        public bool Queued;
        protected bool sliding;
        /// <summary>
        /// Drives the growth of ambientOffset in UpdateModelParameters and, when above zero, lets
        /// Update accumulate frameTime.
        /// </summary>
        protected float frameRate;
        protected TimeSpan frameTime;

        protected int textureCount = 0;
        protected float ambientOffset;

        protected EffectParameterSettings[] effectParameterSettings;

        protected ModelShaderType shaderType;
        public int InstanceCount { 
            get {
                return instanceCount;
            }
        }
        public bool Disabled {
            get {
                return disabled;
            }
            set {
                disabled = value;
            }
        }
        public bool Transparent {
            get {
                return transparent;
            }
            set {
                transparent = value;
            }
        }
        /// <summary>
        /// Returns the single world box whatever index is passed.
        /// </summary>
        public BoundingBox GetBoundingBox(int i) {
            return bbox;
        }


        public ModelType TheModelType {
            get {
                return modelType;
            }
        }
        public float FrameRate {
            get {
                return frameRate;
            }
            set {
                frameRate = value;
            }
        }
        public virtual ModelType GetModelType() {

            return ModelType.Unknown;
        }

        public void AddCollisionBox(BoundingBox bbox) {
        }


        public static BaseModel CreateBaseModel(String modelname, ContentManager content, GraphicsDevice graphics) {
            BaseModel model = new BaseModel();

            model.LoadBaseModel(content,graphics, modelname, Vector3.Zero, Vector3.Zero);

            return model;
        }
        /// <summary>
        /// Resets shaderType to the default before SetModel, so a model loaded this way always has
        /// its Tag read as StaticModelInfo; instanceName doubles as the content path.
        /// </summary>
        public void LoadBaseModel(ContentManager content, GraphicsDevice graphics,String modelName,Vector3 position,Vector3 rotation) {
            name = modelName;

            shaderType = ModelShaderType.DefaultModelType;
            
            this.position = position;
            this.rotation = rotation;
            
            instanceCount = 1;
            instanceName = modelName;
            SetModel(content.Load<Model>(instanceName));
        }
        public virtual void SetModel(Model model) {
            this.model = model;
         
            // Skinned models carry SkinningData in Tag, others StaticModelInfo; the cast in the
            // else branch throws if the Tag is some other type.
            if (shaderType == ModelShaderType.SkinnedModelType) {
                SkinningData modelExtra = this.model.Tag as SkinningData;
                model_bbox = modelExtra.BoundingBox;
            }
            else {
                StaticModelInfo extra = (StaticModelInfo)this.model.Tag;
                this.model_bbox = extra.Bounds;
            }
            
            // Uses the current position and rotation fields, so those must be set before the model
            // is assigned; rotation is taken in degrees.
            bbox = UpdateBoundingBox(rotation);

            // Keys are parameter names as they appear in the effects; values are the EffectNames
            // slots later addressed through SetValue. The shader's "width" lands in the
            // AmbientWidth slot.
            Dictionary<string, int> effectParameters = new Dictionary<string, int>();
            effectParameters.Add("World", EffectNames.World);
            effectParameters.Add("Bones", EffectNames.Bones);
            effectParameters.Add("View", EffectNames.View);
            effectParameters.Add("ViewPosition", EffectNames.ViewPosition);
            effectParameters.Add("Projection", EffectNames.Projection);
            effectParameters.Add("AmbientOffset", EffectNames.AmbientOffset);
            effectParameters.Add("AmbientTexture", EffectNames.AmbientTexture);
            effectParameters.Add("CameraPosition", EffectNames.CameraPosition);
            effectParameters.Add("width", EffectNames.AmbientWidth);
            effectParameters.Add("AmbientScale", EffectNames.AmbientScale);
            effectParameters.Add("Alpha", EffectNames.Alpha);
            effectParameters.Add("Time", EffectNames.Time);
            effectParameters.Add("xFrame", EffectNames.xFrame);
            effectParameters.Add("yFrame", EffectNames.yFrame);
            
            List < EffectParameterSettings > settingsList= new List<EffectParameterSettings>();

            EffectParameterSettings settings;
            // One settings object per effect, so a mesh with several effects contributes several
            // entries and UpdateModelParameters reaches all of them.
            foreach (ModelMesh modelMesh in this.model.Meshes) {
                foreach (Effect effect in modelMesh.Effects) {
                    settings = new EffectParameterSettings(effect, EffectNames.MaxEffectNames);
                    settings.SetEffectParameters(effectParameters);
                    settings.UpdateParameters();
                    settingsList.Add(settings);
                }
            }
            effectParameterSettings = settingsList.ToArray();
        }

        public BoundingBox UpdateBoundingBox(Vector3 rotation) {
            return UpdateBoundingBox(position, rotation);
        }

        /// <summary>
        /// Converts degrees to radians, applies a fixed -90° turn about Up combined with
        /// yaw/pitch/roll (roll negated), then transforms the eight local corners and takes their
        /// per-axis min and max plus position. Example: local box (0,0,0)-(2,1,1) at zero rotation;
        /// the -90° turn maps each corner (x,y,z) to (-z,y,x), so the result is (-1,0,0)-(0,1,2)
        /// shifted by position.
        /// </summary>
        public BoundingBox UpdateBoundingBox(Vector3 position,Vector3 rotation) {
            // Create bounding box
            rotation *= (float)Math.PI / 180.0f;
            
            Quaternion rotator = Quaternion.CreateFromAxisAngle(Vector3.Up, -(float)Math.PI / 2.0f);
            rotator *= Quaternion.CreateFromYawPitchRoll(rotation.Y, rotation.X, -rotation.Z);

            Vector3[] corners = model_bbox.GetCorners();
            // Start inverted so the first corner sets both min and max.
            Vector3 min = new Vector3(float.MaxValue);
            Vector3 max = new Vector3(float.MinValue);
            foreach (Vector3 c in corners) {
                Vector3 corner = Vector3.Transform(c, rotator)+position;
                min=Vector3.Min(min,corner);
                max=Vector3.Max(max,corner);
            }

            BoundingBox bbox = new BoundingBox(min, max);
            return bbox;
        }


        public virtual void Update(TimeSpan ElapsedGameTime) {
            float elapsed = (float)ElapsedGameTime.TotalSeconds;

            // alphaFrame falls by a quarter per second and wraps to 1.25 once below zero, so one
            // cycle lasts five seconds.
            alphaFrame -= elapsed / 4.0f;
            if (alphaFrame < 0.0f) {
                alphaFrame = 1.25f;
            }

            // frameTime only advances for models with a positive frame rate.
            if (frameRate > 0.0f) { 
                frameTime+=ElapsedGameTime;
            }
        }
        public void WeaponDamage(Vector3 direction,float damage,int index) {
        
        }

        public virtual void Update(Matrix rotationMatrix) {
            this.rotationMatrix = rotationMatrix;
        }
        /// <summary>
        /// Slot numbers shared by every EffectParameterSettings; MaxEffectNames sizes the table, so
        /// any new slot must stay below it and MaxEffectNames must grow with it.
        /// </summary>
        public class EffectNames {
            public const int SpecularPower = 0;
            public const int AmbientLightColor = 1;
            public const int World = 2;
            public const int Bones = 3;
            public const int View = 4;
            public const int ViewPosition = 5;
            public const int Projection = 6;
            public const int AmbientOffset = 7;
            public const int AmbientTexture = 8;
            public const int CameraPosition = 9;
            public const int Alpha = 10;
            public const int Time = 11;
            public const int AmbientWidth = 12;
            public const int AmbientScale = 13;
            public const int xFrame = 14;
            public const int yFrame = 15;
            public const int EnvmapTexture = 16;
            public const int ShadowBounds = 17;
            public const int Brightness = 18;
            public const int Glow = 19;
            public const int MaxEffectNames=20;
        };

        public enum ModelShaderType {
            DefaultModelType,
            SkinnedModelType
        };
        public override void SetCheckPoint() {
        }
        public override void RestoreCheckPoint() {
        }
      
        protected float alphaFrame;

        /// <summary>
        /// Runs once per draw call rather than per elapsed time, so ambientOffset grows by
        /// 0.001·frameRate each call regardless of frame duration.
        /// </summary>
        public void UpdateModelParameters(GameTime gameTime,Matrix rotationMatrix,Camera camera) {
            ambientOffset += 0.001f*frameRate;

            Vector4 ambientLightColor = new Vector4(25.0f,25.0f,25.0f,255.0f);
            for (int i = 0; i < effectParameterSettings.Length; i++) {


                EffectParameterSettings settings = effectParameterSettings[i];


                settings.SetValue(EffectNames.View, camera.View);
                settings.SetValue(EffectNames.Projection, camera.Projection);
                Vector3 cameraPosition = camera.CameraPosition;
                // The ViewPosition slot gets a copy of the camera position with Z pinned to 512,
                // while CameraPosition below gets the unaltered position.
                cameraPosition.Z = 512.0f;
                settings.SetValue(EffectNames.ViewPosition,cameraPosition);

                settings.SetValue(EffectNames.CameraPosition, camera.CameraPosition);

                settings.SetValue(EffectNames.Alpha, 1);
                // With a null gameTime the Time and AmbientOffset slots keep whatever was last
                // set. The AmbientOffset sent is total seconds over twenty, e.g. 40 s gives 2.0,
                // not the ambientOffset field.
                if (gameTime != null) {
                    settings.SetValue(EffectNames.Time, (float)gameTime.TotalGameTime.TotalSeconds);
                    settings.SetValue(EffectNames.AmbientOffset, (float)gameTime.TotalGameTime.TotalSeconds / 20.0f);
                }
                settings.SetValue(EffectNames.World, rotationMatrix);
            }
        
        
        }
        /// <summary>
        /// Updates parameters for all effects before drawing, so the passed rotationMatrix becomes
        /// the world matrix for every mesh.
        /// </summary>
        public virtual void Draw(GameTime gameTime, GraphicsDevice graphics, Camera camera,Matrix rotationMatrix) {
            UpdateModelParameters(gameTime,rotationMatrix,camera);
          
            foreach (ModelMesh mesh in this.model.Meshes) {
                GameMgr.drawPrimitivesCount++;
                mesh.Draw();
            }
        }

        
        /// <summary>
        /// Does not update effect parameters, so a mesh drawn alone reuses the values already
        /// stored; callers run UpdateModelParameters first. The name match is exact and
        /// case-sensitive.
        /// </summary>
        public virtual void Draw(string meshName) {

            foreach (ModelMesh mesh in this.model.Meshes) {
                if (mesh.Name == meshName) {
                     GameMgr.drawPrimitivesCount++;
                    mesh.Draw();
                }
            }
        }

        /// <summary>
        /// Uses the matrix stored by Update(Matrix).
        /// </summary>
        public virtual void Draw(GameTime gameTime, Camera camera, GraphicsDevice graphics) {
            Draw(gameTime, graphics, camera,this.rotationMatrix);
        }


    }
}
