/*
 * Groups placed studio models into one list per model name and drives their per-view draw lists.
 * Create reads a map entity's key values, loads the model, builds its placement matrix and calls
 * AddModel. AddModel appends the model to the named list and returns an instance record with
 * bounds, drop type and optional collision. Each frame, two view managers move the draw lists
 * along: InitDrawList sizes them once all models are added, AddDrawList fills a view, and
 * CommitDrawList then CopyDrawList push it forward under a shared lock. Draw and DrawTransparent
 * then render it, while DrawAll renders every list and bypasses the draw lists.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using BSPLoader;
using static BSPLoader.Level;

namespace Abducted
{
    class StaticModelManager
    {
        private const int MAXINSTANCES = 50;

        /// <summary>
        /// Keyed by model path; all instances of one model share a single list.
        /// </summary>
        private Dictionary<string, StaticModelList> models = new Dictionary<string, StaticModelList>();
        /// <summary>
        /// One manager for each view index, 0 and 1.
        /// </summary>
        private StaticModelViewManager[] viewMgr = new StaticModelViewManager[]
        {
            new StaticModelViewManager(),
            new StaticModelViewManager()
        };
        /// <summary>
        /// Used only as the lock object for commit and copy, so those two steps in this class never
        /// run at the same time.
        /// </summary>
        private StaticModel myLock = new StaticModel();
        private Matrix[] positions = new Matrix[MAXINSTANCES];

        /// <summary>
        /// Clear
        /// </summary>
        public void Clear()
        {
            // Each list is cleared before the dictionary drops it.
            foreach (StaticModelList staticModelList in models.Values)
            {
                staticModelList.Clear();
            }

            viewMgr[0].Clear();
            viewMgr[1].Clear();
            models.Clear();
        }

        /// <summary>
        /// Initialize drawlist
        /// </summary>
        public void InitDrawList()
        {
            // Arrays are sized by the number of distinct model names, so this must follow the last
            // AddModel; each view then has one slot per list.
            viewMgr[0].InitDrawList(models.Count);
            viewMgr[1].InitDrawList(models.Count);
            foreach (StaticModelList staticModelList in models.Values)
            {
                staticModelList.Init();
            }
        }

        /// <summary>
        /// Reset drawlist
        /// </summary>
        public void ResetDrawList()
        {
            viewMgr[0].ResetDrawList();
            viewMgr[1].ResetDrawList();
        }

        /// <summary>
        /// Clear drawlist
        /// </summary>
        public void ClearDrawList(int viewIndex)
        {
            viewMgr[viewIndex].ClearDrawList(viewIndex);
        }

        /// <summary>
        /// Commit drawlist
        /// </summary>
        public void CommitDrawList()
        {
            lock (myLock)
            {
                viewMgr[0].CommitDrawList(0);
                // The second view is committed only when GameSettings.PlayerCount is above zero;
                // otherwise its later stages keep their earlier contents.
                if (GameSettings.PlayerCount > 0)
                {
                    viewMgr[1].CommitDrawList(1);
                }
            }
        }

        /// <summary>
        /// Copy drawlist
        /// </summary>
        public void CopyDrawList()
        {
            lock (myLock)
            {
                viewMgr[0].CopyDrawList(0);
                if (GameSettings.PlayerCount > 0)
                {
                    viewMgr[1].CopyDrawList(1);
                }
            }
        }

        // Add for drawing
        public void AddDrawList(int viewIndex, StaticModelList models)
        {
            viewMgr[viewIndex].AddDrawList(models);
        }

        /// <summary>
        /// Returns true when any mesh is transparent; the loop checks every mesh and does not stop
        /// early.
        /// </summary>
        private bool IsTransparent(StudioModel model)
        {
            bool transparent = false;
            foreach (StudioMesh mesh in model.meshes)
            {
                if (mesh.transparent)
                {
                    transparent = true;
                }
            }
            return transparent;
        }

        public StaticModelInstance AddModel(GraphicsDevice graphics, string targetName, string name, StudioModel model, Matrix position, GameLevel level, Vector3 lightPos, bool AddCollision, string dropTypeLabel)
        {
            StaticModel smodel = new StaticModel();
            smodel.Model = model;
            smodel.position = position;
            // Reads MaskOffset from the first effect of the first mesh, so the model needs at
            // least one mesh with one effect.
            smodel.MaskOffset = model.meshes[0].modelMesh.Effects[0].Parameters["MaskOffset"];


            bool transparent = IsTransparent(model);
            // The list's transparent flag is fixed by the first model added under this name; later
            // additions do not change it.
            if (!models.ContainsKey(name))
            {
                models.Add(name, new StaticModelList(graphics, this, name, transparent));
            }

            StaticModelInstance ret = new StaticModelInstance();
            ret.Name = targetName;
            ret.modelList = models[name];
            // Read before smodel is added below, so it is the list's count without this model.
            ret.index = models[name].count;
            ret.SetBounds(position, model.bounds);
            ret.health = 10;
            ret.valid = true;

            ret.Position = position.Translation;

            // Labels "0" to "3" pick a drop type; null or any other label falls to default and
            // leaves dropType unchanged.
            switch (dropTypeLabel)
            {
                case "0":
                    {
                        ret.dropType = StaticModelInstance.DropType.Random;
                        break;
                    }
                case "1":
                    {
                        ret.dropType = StaticModelInstance.DropType.Health;
                        break;
                    }
                case "2":
                    {
                        ret.dropType = StaticModelInstance.DropType.Money;
                        break;
                    }
                case "3":
                    {
                        ret.dropType = StaticModelInstance.DropType.Grenade;
                        break;
                    }
                default:
                    {
                        break;
                    }
            }

            models[name].Add(smodel);
            // Overwritten on every add, so the last model added under a name decides whether the
            // whole list draws instanced.
            models[name].instanced = model.instanced;


            // Without a level, the model gets no cube map, collision or light meshes.
            if (level == null)
            {
                return ret;
            }

            smodel.cubeMap = level.GetCubeMap(position.Translation);

            if (AddCollision)
            {
                // The collision box is built from the instance bounds and points back to its
                // instance through owner.
                Level.CollisionModel collisionModel = CollisionRoutines.CreateCollisionModel(ret.bounds);
                collisionModel.owner = ret;
                ret.cmodel = collisionModel;
                CollisionRoutines.AddCollisionModel(level, collisionModel, ret.bounds);
            }

            CollisionRoutines.ParseStaticModels(level, 0, ret);

            // Create light meshes.
            for (int index = 0; index < model.meshes.Length; index++)
            {
                // The light mesh array is created only once a transparent mesh is found, and is
                // sized to all meshes so slot j matches mesh j. Opaque slots stay null, and the
                // draw code treats a null slot as plain mesh drawing.
                if (model.meshes[index].transparent)
                {
                    if (smodel.lightMesh == null)
                    {
                        smodel.lightMesh = new LightMesh[model.meshes.Length];
                    }

                    smodel.lightMesh[index] = LightMesh.ParseModel(graphics, position, model.meshes[index].modelMesh, level, true);
                }
            }

            return ret;
        }

        public static StaticModelInstance Create(GameMgr gameMgr, GameLevel level, GraphicsDevice graphics, string type, Level.Entity Entity, ContentManager modelContent)
        {
            // Only the two prop_physics types get collision and are registered with the game
            // manager below.
            bool AddCollision = type == "prop_physics" || type == "prop_physics_override";
            string modelName = Entity.keyvalues["model"][0];
            // Drops the extension but keeps the folder, so "models/box.mdl" becomes the folder and
            // "box" joined with the platform's separator.
            modelName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(modelName),
                System.IO.Path.GetFileNameWithoutExtension(modelName));

            try
            {
                List<string> labelValue;
                if (Entity.keyvalues.TryGetValue("parentname", out labelValue))
                {
                    string name = labelValue[0];

                    // Entities with a non-empty parentname are skipped and yield null.
                    if (!String.IsNullOrEmpty(name))
                        return null;
                }

                string Name = null;
                if (Entity.keyvalues.TryGetValue("targetname", out labelValue))
                {
                    Name = labelValue[0];
                }

                StudioModel model = modelContent.Load<StudioModel>(modelName);

                string p = Entity.keyvalues["origin"][0];
                string a = Entity.keyvalues["angles"][0];

                Vector3 position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(p));
                // Converts angles from degrees to radians; 90 becomes π/2.
                Vector3 angles = BSPConvert.ConvertToVector3(a) / 180f * (float)Math.PI;

                string dropTypeLabel = null;
                if (Entity.keyvalues.TryGetValue("drop", out labelValue))
                {
                    dropTypeLabel = labelValue[0];
                }

                Matrix localPosition;
                // Yaw is negated and offset by a quarter turn; the rotation is applied first, then
                // the move to the origin.
                localPosition = Matrix.CreateFromYawPitchRoll(-MathHelper.PiOver2 - angles.Y, angles.X, angles.Z) * Matrix.CreateTranslation(position);
                // The model-space point (-30, 30, 0), carried into world space by the placement
                // matrix, is passed to AddModel as lightPos.
                Vector3 closestLight = Vector3.Transform(new Vector3(-30, 30, 0), localPosition);
                StaticModelInstance modelInstance = gameMgr.staticModelManager.AddModel(graphics, Name,
                    modelName, model, localPosition, level, closestLight, AddCollision, dropTypeLabel);

                if (AddCollision)
                {
                    // Every collidable prop goes into CheckPointEntities under its name; only
                    // named props also go into AllProps.
                    gameMgr.CheckPointEntities.Add(modelInstance.Name, modelInstance);

                    if (modelInstance.Name != null)
                        gameMgr.AllProps.Add(modelInstance.Name, modelInstance);
                }
                return modelInstance;
            }
            catch
            {
                // Any exception thrown above, such as from a model that fails to load, ends with
                // null.
                return null;
            }
        }

        public void Draw(GameTime gameTime, int viewIndex, GraphicsDevice graphics, Camera camera, Matrix worldScale, float fogEnd)
        {
            viewMgr[viewIndex].Draw(gameTime, viewIndex, graphics, camera, worldScale, fogEnd);
        }

        public void DrawTransparent(GameTime gameTime, int viewIndex, GraphicsDevice graphics, Camera camera, Matrix worldScale, float fogEnd)
        {
            viewMgr[viewIndex].DrawTransparent(gameTime, viewIndex, graphics, camera, worldScale, fogEnd);
        }

        public void DrawAll(GameTime gameTime, GraphicsDevice graphics, Camera camera, Matrix worldScale, float fogEnd, bool transparent)
        {
            // Draws every list, whatever the per-view draw lists currently hold.
            foreach (StaticModelList staticModelList in models.Values)
            {
                if (staticModelList.instanced)
                {
                    staticModelList.InstancedDrawAll(gameTime, camera, transparent);
                    continue;
                }
                // Non-instanced lists are drawn through view 0's manager with view index 0.
                viewMgr[0].DrawNoInstancing(gameTime, 0, graphics, staticModelList, camera, worldScale, fogEnd, transparent);
            }
        }
    }
}
