/*
 * Loads a static level prop from an entity's key/values, places it in the world, and can attach
 * either a lightning bolt between two model bones or billboard particles stretched between pairs
 * of bones. LoadContent reads the model, origin, angles, targetname and sprite keys. It moves the
 * shared bone positions by the inverse of bone 1's transform, builds the bone anchor arrays, and
 * maps effect parameter names to slot numbers. Update must run after LoadContent: it builds the
 * world matrix, advances a sprite-sheet frame counter and moves the bolt or particles to the
 * transformed bone positions. Draw writes camera and world values into each effect's slots before
 * drawing the meshes, and DrawOverlays draws the bolt in a separate pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using SkinnedModel;
using BSPLoader;
using System.IO;
using GeometricIntersection;
using static BSPLoader.Level;
using Particle3D;
using EasyStorage;
using Microsoft.Xna.Framework.Audio;

namespace Abducted
{
    class DetailModel : BaseProp
    {
        public DetailModel(GameMgr gameMgr) : base(gameMgr) { }

        /// <summary>
        /// Scratch buffer holding the two endpoints handed to the particle system; it is
        /// overwritten for each bone pair on every Update.
        /// </summary>
        Vector3[] anchors = new Vector3[2];
        LightningBolt bolt;
        /// <summary>
        /// Stays zero until the first Update that has a bolt sets it to 0.8; it is then passed to
        /// bolt.Draw as the glow amount.
        /// </summary>
        float lightningGlow = 0;

        /// <summary>
        /// Particle Effects
        /// </summary>
        AnchoredBillboardParticleSystem DetailModelSprite;
        /// <summary>
        /// Particle handles returned by AddParticle, with -1 meaning no particle has been added
        /// yet; Update only uses the first five entries.
        /// </summary>
        int[] DetailModelSpriteIndicies;
        /// <summary>
        /// Model-space bone positions, C1 to C10 for particles or C1 and C2 for lightning; the
        /// matching world arrays are recomputed from these on every Update.
        /// </summary>
        Vector3[] DetailModelSpritePositions;
        /// <summary>
        /// Entry k holds the position of bone C(k+1) minus bone C(k+2), wrapping round so that
        /// entry 9 is C10 minus C1.
        /// </summary>
        Vector3[] DetailModelSpriteDirections;
        Vector3[] DetailModelSpriteWorldPositions;
        Vector3[] DetailModelSpriteWorldDirections;

        Vector4 ambientLight;
        public Vector4 AmbientLight
        {
            get { return ambientLight; }
            set { ambientLight = value; }
        }


        public override BaseModel.ModelType GetModelType()
        {
            return BaseModel.ModelType.Detail;
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphics, GameLevel level, Entity entity)
        {
            List<string> modelFile;
            entity.keyvalues.TryGetValue("model", out modelFile);
            // Drops the extension but keeps the directory, because the content loader takes asset
            // names; the entity must carry a model key, since the list is indexed without a check.
            string modelFilePath = Path.Combine(Path.GetDirectoryName(modelFile[0]), Path.GetFileNameWithoutExtension(modelFile[0]));
            model = content.Load<Model>(modelFilePath);


            // The model's Tag must be a StaticModelInfo, otherwise the cast throws.
            StaticModelInfo info = (StaticModelInfo)model.Tag;
            model_bbox = info.Bounds;

            aa = level.GetCubeMap(position);

            // ContentManager returns the same Model for repeated loads, so the Tag is shared by
            // all instances; the flag makes the inverse transform run only once, instead of being
            // applied again for every prop that uses the model.
            if (!info.aligned)
            {
                Matrix inverse = Matrix.Invert(model.Bones[1].Transform);
                for (int i = 0; i < info.Bones.Count; i++)
                {
                    info.Bones[i].Position = Vector3.Transform(info.Bones[i].Position, inverse);
                }
                info.aligned = true;
            }


            // modelFile is reused as the out list for each key lookup that follows.
            if (entity.keyvalues.TryGetValue("origin", out modelFile))
            {
                position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(modelFile[0]));
                aa = level.GetCubeMap(position);
            }

            // Angles arrive in degrees and are converted to radians, so 90 becomes about 1.5708;
            // only the Y component is used later, in UpdateDetailModel.
            if (entity.keyvalues.TryGetValue("angles", out modelFile))
            {
                rotation = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(modelFile[0]));
                rotation *= (float)(Math.PI / 180.0);
            }

            if (entity.keyvalues.TryGetValue("targetname", out modelFile))
            {
                name = modelFile[0];
            }

            if (entity.keyvalues.TryGetValue("sprite", out modelFile) && !String.IsNullOrEmpty(modelFile[0]))
            {

                // Only the exact string "Lightning" selects the bolt; any other non-empty value is
                // used as a particle effect name.
                if (modelFile[0] == "Lightning")
                {
                    DetailModelSpritePositions = new Vector3[2];
                    DetailModelSpriteWorldPositions = new Vector3[2];

                    // Only bones C1 and C2 are read; a bone that is not found leaves its entry at
                    // the zero vector.
                    for (int i = 0; i < info.Bones.Count; i++)
                    {
                        switch (info.Bones[i].Name)
                        {
                            case "C1":
                                DetailModelSpritePositions[0] = info.Bones[i].Position;
                                break;
                            case "C2":
                                DetailModelSpritePositions[1] = info.Bones[i].Position;
                                break;
                        }
                    }

                    LightningDescriptor desc = LightningDescriptor.ThickBolt2;
                    desc.ExteriorColor = Color.Crimson;
                    // The endpoints given to the constructor are placeholders; Update overwrites
                    // Source and Destination with world positions every frame.
                    bolt = new LightningBolt(graphics, content, new Vector3(-12f, -10f, 0), new Vector3(12f, -10f, 0), desc);

                    bolt.Source = DetailModelSpritePositions[0];
                }
                else
                {
                    // Initialize Particle
                    int particleCount = 10;

                    DetailModelSprite = (AnchoredBillboardParticleSystem)gameMgr.ParticleMgr.AllocateParticle(modelFile[0]);
                    DetailModelSprite.SetScale(1, 1);

                    DetailModelSpriteIndicies = new int[particleCount];
                    for (int i = 0; i < particleCount; i++)
                    {
                        DetailModelSpriteIndicies[i] = -1;
                    }

                    DetailModelSpritePositions = new Vector3[particleCount];
                    DetailModelSpriteDirections = new Vector3[particleCount];

                    DetailModelSpriteWorldPositions = new Vector3[particleCount];
                    DetailModelSpriteWorldDirections = new Vector3[particleCount];

                    for (int i = 0; i < particleCount; i++)
                    {
                        for (int j = 0; j < info.Bones.Count; j++)
                        {
                            string name = info.Bones[j].Name;
                            switch (name)
                            {
                                case "C1":
                                    DetailModelSpritePositions[0] = info.Bones[j].Position;
                                    break;
                                case "C2":
                                    DetailModelSpritePositions[1] = info.Bones[j].Position;
                                    break;
                                case "C3":
                                    DetailModelSpritePositions[2] = info.Bones[j].Position;
                                    break;
                                case "C4":
                                    DetailModelSpritePositions[3] = info.Bones[j].Position;
                                    break;
                                case "C5":
                                    DetailModelSpritePositions[4] = info.Bones[j].Position;
                                    break;
                                case "C6":
                                    DetailModelSpritePositions[5] = info.Bones[j].Position;
                                    break;
                                case "C7":
                                    DetailModelSpritePositions[6] = info.Bones[j].Position;
                                    break;
                                case "C8":
                                    DetailModelSpritePositions[7] = info.Bones[j].Position;
                                    break;
                                case "C9":
                                    DetailModelSpritePositions[8] = info.Bones[j].Position;
                                    break;
                                case "C10":
                                    DetailModelSpritePositions[9] = info.Bones[j].Position;
                                    break;
                            }
                        }
                        // Directions are filled in only after every position is known, because
                        // each entry subtracts one bone from another bone's stored position.
                        for (int j = 0; j < info.Bones.Count; j++)
                        {
                            switch (info.Bones[j].Name)
                            {
                                case "C1":
                                    DetailModelSpriteDirections[9] = DetailModelSpritePositions[9] - info.Bones[j].Position;
                                    break;
                                case "C2":
                                    DetailModelSpriteDirections[0] = DetailModelSpritePositions[0] - info.Bones[j].Position;
                                    break;
                                case "C3":
                                    DetailModelSpriteDirections[1] = DetailModelSpritePositions[1] - info.Bones[j].Position;
                                    break;
                                case "C4":
                                    DetailModelSpriteDirections[2] = DetailModelSpritePositions[2] - info.Bones[j].Position;
                                    break;
                                case "C5":
                                    DetailModelSpriteDirections[3] = DetailModelSpritePositions[3] - info.Bones[j].Position;
                                    break;
                                case "C6":
                                    DetailModelSpriteDirections[4] = DetailModelSpritePositions[4] - info.Bones[j].Position;
                                    break;
                                case "C7":
                                    DetailModelSpriteDirections[5] = DetailModelSpritePositions[5] - info.Bones[j].Position;
                                    break;
                                case "C8":
                                    DetailModelSpriteDirections[6] = DetailModelSpritePositions[6] - info.Bones[j].Position;
                                    break;
                                case "C9":
                                    DetailModelSpriteDirections[7] = DetailModelSpritePositions[7] - info.Bones[j].Position;
                                    break;
                                case "C10":
                                    DetailModelSpriteDirections[8] = DetailModelSpritePositions[8] - info.Bones[j].Position;
                                    break;
                            }
                        }
                        
                    }



                }
            }

            // These slot numbers must match the literals passed to SetValue in
            // UpdateDetailModelParameters: 2 World, 4 View, 6 Projection, 9 EyePosition and 16
            // EnvmapTexture.
            Dictionary<string, int> parameters = new Dictionary<string, int>();
            parameters.Add("World", 2);
            parameters.Add("View", 4);
            parameters.Add("Projection", 6);
            parameters.Add("Alpha", 10);
            parameters.Add("EyePosition", 9);
            parameters.Add("EnvmapTexture", 16);

            List<EffectParameterSettings> effectSettings = new List<EffectParameterSettings>();
            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {
                    // Each effect gets its own settings object, and the array keeps
                    // mesh-then-effect order.
                    EffectParameterSettings settings = new EffectParameterSettings(effect, 20); // Allocate 20 parameters for settings

                    settings.SetEffectParameters(parameters);
                    settings.UpdateParameters();

                    effectSettings.Add(settings);
                }
            }
            effectParameterSettings = effectSettings.ToArray();

            // Adds itself to gameMgr.Props only at the end, after every field has been set.
            gameMgr.Props.Add(this);
        }

        public void UpdateDetailModel(TimeSpan ElapsedGameTime)
        {
            // A half turn about Y is combined with the entity's yaw, so a yaw of 90 degrees gives
            // 270 degrees in total; the X and Z angles are ignored. Putting position in
            // Translation makes this the full world matrix.
            rotationMatrix = Matrix.CreateRotationY((float)(Math.PI)) * Matrix.CreateRotationY(rotation.Y);
            rotationMatrix.Translation = position;

            // bbox is refreshed right after the matrix changes, so it follows the current
            // placement.
            bbox = PlacedBoundingBox();
        }

        float currentFrame;
        int xframe, yframe;
        float lightningSpriteTime;

        public override void Update(TimeSpan ElapsedGameTime)
        {
            base.Update(ElapsedGameTime);
            UpdateDetailModel(ElapsedGameTime);

            // The counter wraps within 8 frames. xframe is the frame modulo 2 and yframe is the
            // frame divided by 2, so the sheet is 2 columns by 4 rows; for example, 5.3 gives
            // column 1 and row 2.
            currentFrame += frameRate * (float)ElapsedGameTime.TotalSeconds;
            if (currentFrame > 8)
            {
                currentFrame -= 8f;
            }

            xframe = ((int)currentFrame) % 2;
            yframe = ((int)currentFrame) / 2;

            // The bolt branch uses only slots 0 and 1, the world positions of C1 and C2.
            if (bolt != null)
            {
                for (int i = 0; i < 2; i++)
                {
                    DetailModelSpriteWorldPositions[i] = Vector3.Transform(DetailModelSpritePositions[i], rotationMatrix);
                }

                // The timer starts at zero, so the first Update spawns a flash at both endpoints
                // right away; after that it spawns again whenever 0.1 seconds have run down.
                lightningSpriteTime -= (float)ElapsedGameTime.TotalSeconds;
                if (lightningSpriteTime < 0)
                {
                    // Spawn new lightning bolt
                    gameMgr.ParticleMgr.AddLightning(DetailModelSpriteWorldPositions[0], 0);
                    gameMgr.ParticleMgr.AddLightning(DetailModelSpriteWorldPositions[1], 0);
                    lightningSpriteTime = 0.1f;
                }

                bolt.Source = DetailModelSpriteWorldPositions[0];
                bolt.Destination = DetailModelSpriteWorldPositions[1];
                // The decay rate is set again on every frame, just before the bolt updates.
                bolt.LightningDescriptor.JitterDecayRate = 1.5f;

                bolt.Update(ElapsedGameTime, gameMgr.camera1);
                lightningGlow = 0.8f;
            }

            // Update Sprites
            if (DetailModelSpriteIndicies != null)
            {
                for (int i = 0; i < DetailModelSpriteIndicies.Length; i++)
                {
                    DetailModelSpriteWorldPositions[i] = Vector3.Transform(DetailModelSpritePositions[i], rotationMatrix);
                    // The quaternion holds only the rotation, so direction offsets are turned but
                    // not translated before they are normalized.
                    Quaternion q = Quaternion.CreateFromRotationMatrix(rotationMatrix);
                    DetailModelSpriteWorldDirections[i] = Vector3.Normalize(Vector3.Transform(DetailModelSpriteDirections[i], q));
                }
            }

            // Update Sprites
            if (DetailModelSpriteIndicies != null)
            {
                // Particle i is stretched between world positions 2i and 2i+1; for example, i = 2
                // uses entries 4 and 5, which are bones C5 and C6.
                for (int i = 0; i < 5; i++)
                {
                    anchors[0] = DetailModelSpriteWorldPositions[i*2];
                    anchors[1] = DetailModelSpriteWorldPositions[i * 2 + 1];

                    // The first Update adds the particle and stores the handle it returns; later
                    // frames move that particle and keep it marked immortal.
                    if (DetailModelSpriteIndicies[i] == -1)
                    {
                        DetailModelSpriteIndicies[i] = DetailModelSprite.AddParticle(anchors, DetailModelSpriteWorldDirections[0], Vector3.Zero);
                    }
                    else
                    {
                        DetailModelSprite.UpdatePosition(DetailModelSpriteIndicies[i], anchors, DetailModelSpriteWorldDirections[i*2]);
                        DetailModelSprite.SetImmortal(DetailModelSpriteIndicies[i], true);
                    }
                }
            }
        }

        protected void UpdateDetailModelParameters(Camera camera)
        {
            // The offset grows by 0.001 times frameRate on each call rather than each second, so a
            // frameRate of 10 adds 0.01 per draw; it is written to slot 7 only while sliding is
            // set.
            ambientOffset += (float)(0.001f * frameRate);
            for (int i = 0; i < effectParameterSettings.Length; i++)
            {
                EffectParameterSettings settings = effectParameterSettings[i];

                // Values are written by slot number, and these numbers must stay in line with the
                // parameters dictionary built in LoadContent.
                settings.SetValue(4, camera.View);
                settings.SetValue(6, camera.Projection);

                Vector3 pos = camera.CameraPosition;
                settings.SetValue(9, pos);
                settings.SetValue(16, aa);

                if (sliding)
                {
                    settings.SetValue(7, ambientOffset);
                }

                settings.SetValue(2, rotationMatrix);

                // Slots 14 and 15 receive the sprite-sheet column and row computed in Update.
                settings.SetValue(14, xframe);
                settings.SetValue(15, yframe);
            }
        }

        public override void Draw(GraphicsDevice graphics, Camera camera, GameTime gameTime)
        {
            // A prop that has not spawned skips both the parameter update and the draw.
            if (!isSpawned)
            {
                return;
            }

            UpdateDetailModelParameters(camera);

            foreach (ModelMesh mesh in model.Meshes)
            {
                mesh.Draw();
                // The shared counter goes up once for each mesh drawn.
                GameMgr.drawPrimitivesCount += 1;
            }
        }

        public override void DrawOverlays(GameTime gameTime, GraphicsDevice graphics, Camera camera)
        {
            if (bolt != null)
            {
                // The bolt's endpoints are already in world space, so it is drawn with the
                // identity world matrix.
                bolt.Draw(gameTime, lightningGlow, Matrix.Identity, camera.View, camera.Projection);
            }
        }

    }

}
