/*
 * Turns a level entity into a drawable, collidable door-control prop. LoadContent reads the
 * entity's model, origin, angles and targetname keyvalues and loads the model. It builds one
 * parameter-settings object per effect, then registers the prop with the game manager and the
 * collision system. Update calls UpdateModel, which rebuilds the world transform and bounding box
 * at most about every 0.015 s, and advances an eight-step frame counter. Draw then pushes the
 * camera, cube map, glow, offset, transform and frame cell into every effect before drawing each
 * mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BSPLoader;
using System.IO;
using SkinnedModel;

namespace Abducted
{
    class DoorControl : BaseProp
    {
        /// <summary>
        /// Seconds accumulated since the transform was last rebuilt; UpdateModel sets it back to
        /// zero once it reaches 0.015.
        /// </summary>
        protected float current_elapsed = 0f;
        protected bool isMoving = false;

        private TextureCube envmapTexture;
        Vector4 ambientLight; // red, green, blue, darkness

        public Vector4 AmbientLight
        {
            get { return ambientLight; }
            set { ambientLight = value; }
        }

        private Vector3[] anchors = new Vector3[2];
        /// <summary>
        /// Starts false and is set true only by Enable; UpdateModelParameters turns it into a Glow
        /// value of 1 or 0.
        /// </summary>
        private bool controlEnabled = false;

        public DoorControl(GameMgr gameMgr)
            : base(gameMgr)
        {
            this.gameMgr = gameMgr;
        }

        public override BaseModel.ModelType GetModelType()
        {
            return ModelType.DoorControl;
        }

        // computes the bounding box for shooting
        public BoundingBox GetShotBoundingBox()
        {
            // BoundingBox is a struct, so this edits a copy and bbox is left as it is; with Min.Y
            // 0 and Max.Y 64, the shot box spans 0 to 20.
            BoundingBox shotBbox = bbox;
            shotBbox.Max.Y = shotBbox.Min.Y + 20; // cut off the top at min+20 for shooting

            return shotBbox;
        }

        public void LoadContent(ContentManager content, GraphicsDevice graphics,
                                GameLevel level, Level.Entity entity)
        {

            entityType = EntityTypes.DoorControl;

            List<String> value;
            // The return value is ignored, so an entity with no model key leaves value null and
            // the next line throws.
            entity.keyvalues.TryGetValue("model", out value);
            // Drops the extension because content assets are loaded by name only; for example, a
            // path ending in control.mdl loads as control in the same folder.
            string contentPath = Path.Combine(Path.GetDirectoryName(value[0]), Path.GetFileNameWithoutExtension(value[0]));

            model = content.Load<Model>(@contentPath);

            StaticModelInfo info = (StaticModelInfo)model.Tag;
            model_bbox = info.Bounds;

            // Uses the default position; if an origin key is found below, the cube map is fetched
            // again for the real position.
            this.envmapTexture = level.GetCubeMap(position);

            // align the orientation of the box with its origin coordinate system
            #region align
            if (!info.aligned)
            {
                // The flag lives on the model's Tag, so a later load that returns the same Model
                // instance skips moving the bone positions a second time.
                Matrix alignment = Matrix.Invert(model.Bones[1].Transform);

                for (int i = 0; i < info.Bones.Count; i++)
                {
                    info.Bones[i].Position = Vector3.Transform(info.Bones[i].Position, alignment);
                }

                info.aligned = true;
            }
            #endregion

            #region assign_params

            // origin
            List<String> values;
            if (entity.keyvalues.TryGetValue("origin", out values))
            {
                position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(values[0]));
                this.envmapTexture = level.GetCubeMap(position);
            }
            // angles
            if (entity.keyvalues.TryGetValue("angles", out values))
            {
                rotation = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(values[0]));
                // Degrees to radians, e.g. 90 becomes π/2.
                rotation = rotation * MathHelper.Pi / 180;
            }
            // targetname
            if (entity.keyvalues.TryGetValue("targetname", out values))
            {
                name = values[0];
            }

            // Shader Parameters
            Dictionary<string, int> parameters = new Dictionary<string, int>();
            // Maps effect parameter names to the slot numbers that SetValue uses later in
            // UpdateModelParameters.
            parameters.Add("World", 2);
            parameters.Add("View", 4);
            parameters.Add("Projection", 6);
            parameters.Add("Alpha", 10);
            parameters.Add("EyePosition", 9);
            parameters.Add("EnvmapTexture", 16);
            parameters.Add("Glow", 19);
            parameters.Add("MaskOffset", 7);

            List<EffectParameterSettings> settings = new List<EffectParameterSettings>();
            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (Effect currentEffect in mesh.Effects)
                {
                    // One settings object is created for every effect of every mesh, so a shared
                    // update loop can reach all of them.
                    EffectParameterSettings effectParameterSettings = new EffectParameterSettings(currentEffect, 20);
                    effectParameterSettings.SetEffectParameters(parameters);
                    effectParameterSettings.UpdateParameters();
                    settings.Add(effectParameterSettings);
                }
            }

            this.effectParameterSettings = settings.ToArray();
            // add to prop and entity list
            gameMgr.Props.Add(this);
            // Every control joins Props, but only one with a targetname also joins Entities.
            if (name != null)
            {
                gameMgr.Entities.Add(this);
            }

            // static model does not come with a transform matrix
            rotationMatrix = Matrix.CreateRotationY(MathHelper.Pi);
            // A 180° turn composed with the entity's yaw; the X and Z angles read from the
            // keyvalues are not used here.
            rotationMatrix *= Matrix.CreateRotationY(rotation.Y);
            rotationMatrix.Translation = position;

            // compute bounding box of model
            bbox = PlacedBoundingBox();

            // link to collision system
            CollisionRoutines.AddCollisionEntity(level, 0, bbox, this);
            #endregion

        }

        public override void Enable()
        {
            // turn on the light bulb
            controlEnabled = true;
        }

        public void UpdateModel(TimeSpan ElapsedGameTime)
        {
            current_elapsed += (float)ElapsedGameTime.TotalSeconds;

            isMoving = false;

            // At 60 frames per second (about 0.0167 s) every call passes; at 120 (about 0.0083 s)
            // only every second call rebuilds.
            if (current_elapsed < 0.015f)
            {
                // save current elapsed time for next iteration
                return;
            }

            // reset the time counter to zero
            current_elapsed = 0f;

            // static model does not come with a transform matrix
            rotationMatrix = Matrix.CreateRotationY(MathHelper.Pi);
            rotationMatrix *= Matrix.CreateRotationY(rotation.Y);
            rotationMatrix.Translation = position;

            // recompute bounding box
            bbox = PlacedBoundingBox();
        }


        float currentFrame;
        int xframe;
        int yframe;

        public override void Update(TimeSpan ElapsedGameTime)
        {
            base.Update(ElapsedGameTime);

            UpdateModel(ElapsedGameTime);

            currentFrame += frameRate * (float)ElapsedGameTime.TotalSeconds;
            // frameRate comes from the base class; subtracting 8 rather than resetting keeps the
            // fractional progress past the wrap.
            if (currentFrame > 8)
            {
                currentFrame -= 8;
            }
            // Splits the step into a two-column grid: 5.3 gives xframe 1 and yframe 2.
            xframe = (int)currentFrame % 2;
            yframe = (int)currentFrame / 2;
        }

        protected void UpdateModelParameters(Camera camera, GameTime gameTime)
        {
            // Grows by 0.1 per second of game time with no wrap and is sent as the MaskOffset
            // slot.
            ambientOffset += (float)(0.1f * gameTime.ElapsedGameTime.TotalSeconds);

            for (int i = 0; i < effectParameterSettings.Length; i++)
            {
                EffectParameterSettings effectParamSetting = effectParameterSettings[i];

                effectParamSetting.SetValue(4, camera.View);
                effectParamSetting.SetValue(6, camera.Projection);
                Vector3 CameraPosition = camera.CameraPosition;
                effectParamSetting.SetValue(9, CameraPosition);
                effectParamSetting.SetValue(16, envmapTexture);

                if (controlEnabled)
                {
                    // 1 once Enable has run, otherwise 0.
                    effectParamSetting.SetValue(19, 1); // how much glow
                }
                else
                {
                    effectParamSetting.SetValue(19, 0);
                }

                effectParamSetting.SetValue(7, ambientOffset);
                effectParamSetting.SetValue(2, rotationMatrix);


                // Frame cell computed in Update, so Draw shows whatever step the last Update
                // reached.
                effectParamSetting.SetValue(14, xframe);
                effectParamSetting.SetValue(15, yframe);

            }
        }

        // draw the light bulb of the control
        public override void Draw(GraphicsDevice graphics, Camera camera, GameTime gameTime)
        {
            // An unspawned control neither updates its effect parameters nor draws.
            if (!isSpawned)
            {
                return;
            }

            UpdateModelParameters(camera, gameTime);

            foreach (ModelMesh mesh in model.Meshes)
            {
                // Counts one draw per mesh, not per mesh part.
                GameMgr.drawPrimitivesCount += 1;
                mesh.Draw();
            }

        }


    }
}
