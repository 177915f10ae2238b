/*
 * Places a usable switch from a level entity. LoadContent reads the model, angles, origin, spawn
 * flags, name and OnUse commands from the entity's key values; it then builds the skinned
 * animation, light meshes, bounding box and collision model and registers the switch with GameMgr.
 * Initialize then turns the stored OnUse commands into trigger actions. RunAction turns an enabled
 * switch from Off to On, playing a sound and running its actions, and Reset turns it back Off.
 * Update eases switchValue toward the state so the on/off pose blends in over a second, and
 * SaveState captures and restores the state for checkpoints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using BSPLoader;
using SkinnedModel;
using System.IO;

namespace Abducted
{
    class GameSwitch : BaseProp
    {
        /// <summary>
        /// Bit flags read from the spawnflags key; the Disabled bit, 2, makes the switch start
        /// unusable.
        /// </summary>
        enum SpawnFlags
        {
            Constrained = 1,
            Disabled = 2
        }

        enum SwitchState
        {
            Off = 0,
            On = 1
        }

        private                 GameMgr.LightEntity[] lights = new GameMgr.LightEntity[2];
        private                 int[] lightIndices = new int[2];
        private SaveState       CheckPointState;
        private Matrix[]        skinTransforms;			    // Bone transform Matrix Array
        protected AnimatedCharacter animatedModel;
        protected SkinnedModel.AnimationClip idle_clip;		// Idle Animation Clip
        protected PoseClip       usePose;
        private TextureCube      cubeMap;                   // Environment map
        private float            gearRotation = 0;
        private LightMesh[]      lightMesh;
        private BSPLoader.Level.CollisionModel collisionModel;
        private bool             switchEnabled = true;
        private SwitchState      switchState;
        /// <summary>
        /// Blend amount for the on/off pose, running from 0 with the switch fully off to 1 with it
        /// fully on.
        /// </summary>
        private float            switchValue = 0;
        private SpawnFlags       spawnFlags;
        /// <summary>
        /// Raw OnUse strings from LoadContent that Initialize parses into Actions, so Initialize
        /// must come after LoadContent.
        /// </summary>
        private List<string>     ActionCmds = new List<string>();
        private List<TriggerAction> Actions = new List<TriggerAction>();
        private int              switchSoundID;

        public GameSwitch(GameMgr gameMgr)
            : base(gameMgr)
        {
            this.gameMgr = gameMgr;
            entityType = EntityTypes.DynamicModelEntity;
        }

        public bool SwitchEnabled
        {
            get { return switchEnabled; }
        }

        public override BaseModel.ModelType GetModelType()
        {
            return ModelType.Switch;
        }

        public void LoadContent(ContentManager content, ContentManager modelContent, GraphicsDevice graphics, GameLevel level, BSPLoader.Level.Entity entity)
        {
            transparent = false;
            List<string> value;
            entity.keyvalues.TryGetValue("model", out value);
            // This first lookup uses the position from before origin is read; it is repeated below
            // once origin is known.
            cubeMap = level.GetCubeMap(position);
            switchSoundID = SoundManager.AddSound(content, "sounds/screech", false);

            // The content name is the model path with its extension removed, keeping the
            // directory.
            string modelName = Path.Combine(Path.GetDirectoryName(value[0]), Path.GetFileNameWithoutExtension(value[0]));
            model = modelContent.Load<Model>(modelName);
            entityType = EntityTypes.SwitchEntity;
            SkinningData skinningData = model.Tag as SkinningData;
            model_bbox = skinningData.BoundingBox;
            if (skinningData == null)
                throw new InvalidOperationException
                    ("This model does not contain a SkinningData tag.");

            animatedModel = new AnimatedCharacter(skinningData);
            // The idle clip plays without looping, and the onoff clip is held as a pose mixed in
            // through switchValue rather than played.
            idle_clip = skinningData.AnimationClips["idle"];
            usePose = new PoseClip(skinningData.AnimationClips["onoff"], false);
            animatedModel.StartClip(idle_clip);
            animatedModel.loopAnimation = false;
            
            // Maps effect parameter names to the slot numbers that UpdateAnimatedModelParameters
            // sets each frame, so the two must agree; each effect of each mesh gets its own
            // settings object.
            Dictionary<string, int> parameters = new Dictionary<string, int>();
            parameters.Add("Bones", 3);
            parameters.Add("View", 4);
            parameters.Add("Projection", 6);
            parameters.Add("EyePosition", 9);
            parameters.Add("EnvmapTexture", 16);
            parameters.Add("Glow", 19);
            List<EffectParameterSettings> settings = new List<EffectParameterSettings>();
            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {
                    EffectParameterSettings newSettings = new EffectParameterSettings(effect, 20);
                    newSettings.SetEffectParameters(parameters);
                    newSettings.UpdateParameters();
                    settings.Add(newSettings);
                }
            }
            effectParameterSettings = settings.ToArray();

            if (entity.keyvalues.TryGetValue("angles", out value) == true)
            {
                rotation = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(value[0]));
                // Angles arrive in degrees and are converted to radians; SetPosition later uses Z
                // as yaw, X as pitch and Y as roll.
                rotation *= (float)(Math.PI / 180);										// convert degrees to radians
            }
            if (entity.keyvalues.TryGetValue("origin", out value) == true)
            {
                position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(value[0]));
                cubeMap = level.GetCubeMap(position);
            }
            if (entity.keyvalues.TryGetValue("spawnflags", out value) == true)
            {
                spawnFlags = (SpawnFlags)BSPConvert.ToInt32(value[0]);
            }
            // Only the Disabled bit is tested, so a switch without spawnflags keeps switchEnabled
            // true.
            if ((spawnFlags & SpawnFlags.Disabled) != 0)
            {
                switchEnabled = false;
            }
            if (entity.keyvalues.TryGetValue("targetname", out value) == true)
            {
                name = value[0];
            }
            // All OnUse values are kept, so one switch can run several actions.
            if (entity.keyvalues.TryGetValue("OnUse", out value) == true)
            {
                foreach (string cmd in value)
                {
                    ActionCmds.Add(cmd);
                }

            }

            // Running the animation update with zero time builds rotationMatrix and the skin
            // transforms before the light meshes and bounding box below depend on them.
            UpdateAnimatedModel(TimeSpan.Zero);
            for (int j = 0; j < model.Meshes.Count; j++)
            {
                if (lightMesh == null)
                {
                    lightMesh = new LightMesh[model.Meshes.Count];
                }
                lightMesh[j] = LightMesh.ParseModel(graphics, rotationMatrix, model.Meshes[j], level, true);
            }
            SetPosition();
            // The model box corners are rotated and translated into world space and wrapped in a
            // new axis-aligned box, which can be larger than the model box when the switch is
            // turned.
            Vector3[] corners = model_bbox.GetCorners();
            Vector3.Transform(corners, ref rotationMatrix, corners);
            bbox = BoundingBox.CreateFromPoints(corners);


            gameMgr.Entities.Add(this);
            gameMgr.Switches.Add(this);
            // The collision model is built from the world box and records the switch as its owner.
            collisionModel = CollisionRoutines.CreateCollisionModel(bbox);
            collisionModel.owner = this;
            CollisionRoutines.AddCollisionModel(level, collisionModel, bbox);
            CollisionRoutines.AddCollisionEntity(level, 0, bbox, this);
             
        }

        public override void Initialize(GameMgr gameMgr)
        {
            if (ActionCmds != null)
            {
                foreach (string cmd in ActionCmds)
                {
                    // Each command needs a comma: the text before it is passed as ParseCommand's
                    // second argument and the text after it as the first, with Enter mode and
                    // flags ignored.
                    string[] TwoPartCmds = cmd.Split(',');

                    TriggerAction action = new TriggerAction();
                    action.ParseCommand(TwoPartCmds[1], TwoPartCmds[0], gameMgr,
                                        TriggerAction.TriggerMode.Enter, TriggerAction.FlagOp.FlagIgnore, 0);
                    Actions.Add(action);
                }
            }
            // Registering under Name lets checkpoint handling reach this switch.
            gameMgr.CheckPointEntities.Add(Name, this);
        }

        public override void SetCheckPoint()
        {
            CheckPointState = new SaveState(this);
        }

        public SwitchCheckPointData GetCheckPoint()
        {
            return CheckPointState.GetCheckPoint(this);
        }

        public void RestoreCheckPoint(SwitchCheckPointData checkPoint)
        {
            CheckPointState.RestoreState(this, checkPoint);
        }


        public override void RestoreCheckPoint()
        {
            CheckPointState.RestoreState(this);
        }


        public void RunAction(PlayerModel player, int playerIndex)
        {
            // Only an enabled switch that is Off reacts; once On, further uses do nothing until
            // Reset, so the actions run once per cycle.
            if (switchEnabled == true)
            {
                if (switchState == SwitchState.Off)
                {
                    switchState = SwitchState.On;
                    // The sound's volume is computed from the player's and the switch's positions,
                    // and the sound is skipped when the volume comes out at zero or below.
                    float volume = SoundManager.Volume(player.Position, position, 200, 1200);
                    if (volume > 0)
                    {
                        SoundManager.Play(gameMgr, switchSoundID, volume);
                    }
                    foreach (TriggerAction action in Actions)
                    {
                        action.RunAction(position, gameMgr);
                    }
                }
            }
        }

        public override void Enable()
        {
            switchEnabled = true;
        }

        public void Reset()
        {
            // Turns an On switch Off with the same sound, measured from player 0 and skipped when
            // there is none; the actions are not run again.
            if (switchState == SwitchState.On)
            {
                switchState = SwitchState.Off;
                if (gameMgr.player[0] != null)
                {
                    float volume = SoundManager.Volume(gameMgr.player[0].Position, position, 200, 1200);
                    if (volume > 0)
                    {
                        SoundManager.Play(gameMgr, switchSoundID, volume);
                    }
                }
            }
        }

        private void SetPosition()
        {
            // The yaw is offset by a quarter turn, and setting the translation makes this the full
            // world matrix used for drawing and bounding.
            rotationMatrix = Matrix.CreateFromYawPitchRoll(rotation.Z - (float)(Math.PI / 2),
                                                           rotation.X,
                                                           rotation.Y);
            rotationMatrix.Translation = position;
        }

        public void UpdateAnimatedModel(TimeSpan ElapsedGameTime)
        {
            float seconds = (float)ElapsedGameTime.TotalSeconds;
            gearRotation += seconds;
            SetPosition();
            if (animatedModel != null)
            {
                animatedModel.UpdateBones(TimeSpan.FromSeconds(seconds), true, false);
                // The onoff pose is layered over the updated bones with switchValue passed as its
                // amount.
                animatedModel.AddPose(usePose, 1, switchValue);
                animatedModel.Update(rotationMatrix);
                skinTransforms = animatedModel.GetSkinTransforms();
            }
        }

        /// <summary>
        /// Update the model position.
        /// </summary>
        public override void Update(TimeSpan ElapsedGameTime)
        {

            // switchValue moves toward 0 when Off and toward 1 when On at one unit per second and
            // is clamped, so the movement takes a second; at 60 frames per second each step is
            // about 0.017.
            if (switchState == SwitchState.Off)
            {
                if (switchValue > 0)
                {
                    switchValue -= (float)ElapsedGameTime.TotalSeconds;
                    if (switchValue < 0)
                    {
                        switchValue = 0;
                    }
                }
            }
            else if (switchState == SwitchState.On)
            {
                if (switchValue < 1)
                {
                    switchValue += (float)ElapsedGameTime.TotalSeconds;
                    if (switchValue > 1)
                    {
                        switchValue = 1;
                    }
                }
            }
            base.Update(ElapsedGameTime);
            
            // The animation update comes last and uses the switchValue just computed.
            UpdateAnimatedModel(ElapsedGameTime);
        }


        protected void UpdateAnimatedModelParameters(Camera camera)
        {
            ambientOffset += 0.001f * frameRate;
            for (int i = 0; i < effectParameterSettings.Length; i++)
            {
                EffectParameterSettings eps = effectParameterSettings[i];
                eps.SetValue(4, camera.View);
                eps.SetValue(6, camera.Projection);
                Vector3 cameraPos = camera.CameraPosition;
                eps.SetValue(9, cameraPos);
                eps.SetValue(16, cubeMap);
                eps.SetValue(3, skinTransforms);
                // Glow slot 19 is 1 for an enabled switch and 0 for a disabled one, so Enable
                // changes the look on the next draw.
                if (switchEnabled == true)
                {
                    eps.SetValue(19, 1);
                }
                else
                {
                    eps.SetValue(19, 0);
                }
            }
        }

        public override void Draw(GraphicsDevice graphics, Camera camera, GameTime gameTime)
        {
            // A transparent switch draws nothing; LoadContent sets transparent to false.
            if (transparent == true)
            {
                return;
            }
            UpdateAnimatedModelParameters(camera);
            foreach (ModelMesh mesh in model.Meshes)
            {
                GameMgr.drawPrimitivesCount++;

                for (int v = 0; v < mesh.Effects.Count; v++)
                {
                    // The technique is set to DefaultTechnique on each effect before every draw.
                    mesh.Effects[v].CurrentTechnique = mesh.Effects[v].Techniques["DefaultTechnique"];
                }
                mesh.Draw();
            }
        }

        #region CheckPoint
        // the following structure is used to store the write variables of the game

        public struct SaveState
        {
            /// <summary>
            /// Captured values are the switch state, the collision model's enabled flag and
            /// switchEnabled; before SetCheckPoint runs they default to Off, false and false.
            /// </summary>
            SwitchState switchState;
            bool        cm_enabled;
            bool        enabled;

            public SaveState(GameSwitch spawner)
            {
                this.switchState = spawner.switchState;
                 cm_enabled = spawner.switchEnabled;
                cm_enabled = spawner.collisionModel.enabled;
                enabled = spawner.switchEnabled;
            }

            /// <summary>
            /// Packs the captured values together with the switch's current name into the data
            /// object.
            /// </summary>
            public SwitchCheckPointData GetCheckPoint(GameSwitch spawner)
            {
                return new SwitchCheckPointData()
                {
                    name = spawner.name,
                    switchState = (int)this.switchState,
                    cm_enabled = this.cm_enabled,
                    enabled = this.enabled
                };  
            }

            public void RestoreState(GameSwitch spawner, SwitchCheckPointData checkPoint)
            {
                // Restoring from data also writes the state and collision flag into this stored
                // copy, and the change persists because CheckPointState is a struct field called
                // in place.
                spawner.switchState = this.switchState = (SwitchState)checkPoint.switchState;
                spawner.collisionModel.enabled = cm_enabled = checkPoint.cm_enabled;
                // switchValue snaps to 0 or 1, so the pose jumps to its end instead of animating.
                spawner.switchValue = spawner.switchState == SwitchState.Off ? 0 : 1;
                spawner.switchEnabled = checkPoint.enabled;
            }

            public void RestoreState(GameSwitch spawner)
            {
                // Reapplies the values captured by the last SetCheckPoint and snaps switchValue
                // the same way.
                spawner.switchState = switchState;
                spawner.collisionModel.enabled = cm_enabled;
                spawner.switchValue = spawner.switchState == SwitchState.Off ? 0 : 1;
                spawner.switchEnabled = enabled;
            }
        }


        #endregion
    }
}
