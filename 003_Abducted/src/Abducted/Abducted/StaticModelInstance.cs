/*
 * Tracks breakable static level models and batches the visible ones into per-model-type instanced
 * draws. Each StaticModelInstance keeps health and a valid flag, which can be saved and restored
 * at checkpoints. Its Draw culls against the frustum and, if the model passes, adds its index to
 * the owning StaticModelList. The first index added for a view registers that list with the
 * manager. Each view's indices then move through three buffers: drawIndices1 is filled,
 * CommitDrawList copies it to drawIndices2, and CopyDrawList copies that to drawIndices3, which
 * InstancedDraw reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using BSPLoader;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{
    /// <summary>
    /// A level entity that stands for one entry of a StaticModelList, found through modelList and
    /// index.
    /// </summary>
    class StaticModelInstance : LevelEntity
    {
        public enum DropType
        {
            Random = 0,
            Health = 1,
            Money = 2,
            Grenade = 3,
            Ammo = 4,
            None = 5
        }

        /// <summary>
        /// Holds the health and valid values taken at the last SetCheckPoint.
        /// </summary>
        struct StaticModelSaveState
        {
            private int health;
            private bool valid;

            public StaticModelSaveState(StaticModelInstance model)
            {
                this.health = model.health;
                this.valid = model.valid;
            }

            public void RestoreState(StaticModelInstance model)
            {
                model.health = this.health;
                model.valid = this.valid;
            }

            /// <summary>
            /// Writes the checkpoint values both to the model and to this saved state, so a later
            /// parameterless RestoreCheckPoint returns to them as well.
            /// </summary>
            public void RestoreState(StaticModelInstance model,StaticModelCheckPointData checkPoint)
            {
                model.health = this.health = checkPoint.health;
                model.valid = this.valid = checkPoint.valid;
            }

            /// <summary>
            /// Health and valid come from the saved state, not the model's current values; only the
            /// name is read from the live model.
            /// </summary>
            public StaticModelCheckPointData GetCheckPoint(StaticModelInstance model)
            {
                StaticModelCheckPointData data = new StaticModelCheckPointData();

                data.name = model.name;

                data.health = health;
                data.valid = valid;

                return data;
            }
        }

        public StaticModelList modelList;
        public int index;

        public BoundingBox bounds;
        public BoundingSphere sphere;

        public int nodes;

        public int health;
        public bool valid;

        StaticModelSaveState CheckPointState;

        public BSPLoader.Level.CollisionModel cmodel;

        public DropType dropType;

        public StaticModelInstance()
        {
            entityType = EntityTypes.StaticModelEntity;
        }
        /// <summary>
        /// Only the two corners are transformed, and Min/Max are taken per axis so the box stays
        /// ordered. For example, negating X maps min (-1,0,-1) to (1,0,-1) and max (1,2,1) to
        /// (-1,2,1), giving Min (-1,0,-1) and Max (1,2,1).
        /// </summary>
        public void SetBounds(Matrix position, BoundingBox bounds)
        {
            Vector3 min = Vector3.Transform(bounds.Min, position);
            Vector3 max = Vector3.Transform(bounds.Max, position);
            this.bounds.Min = Vector3.Min(min, max);
            this.bounds.Max = Vector3.Max(min, max);
            this.sphere = BoundingSphere.CreateFromBoundingBox(this.bounds);
        }

        /// <summary>
        /// Returns true only once health drops below zero, so exactly zero still counts as alive.
        /// For example, health 10 minus 10 leaves 0 and returns false, and a further 1 returns
        /// true. Each later call keeps returning true.
        /// </summary>
        public bool Damage(int damage)
        {
            health -= damage;
            if (health < 0)
            {
                valid = false;
                if (cmodel != null)
                    cmodel.enabled = false;

                return true;
            }

            return false;
        }

        public DropType GetDropType()
        {
            return dropType;
        }

        public override void SetCheckPoint()
        {
            CheckPointState = new StaticModelSaveState(this);
        }

        public StaticModelCheckPointData GetCheckPoint()
        {
            return CheckPointState.GetCheckPoint(this);
        }


        /// <summary>
        /// The collision model is re-enabled or disabled to match the restored valid flag, so a
        /// destroyed model that was intact at the checkpoint becomes solid again.
        /// </summary>
        public override void RestoreCheckPoint()
        {
            CheckPointState.RestoreState(this);
            if (cmodel != null)
                cmodel.enabled = valid;
        }

        public void RestoreCheckPoint(StaticModelCheckPointData checkPoint)
        {
            CheckPointState.RestoreState(this,checkPoint);
            if (cmodel != null)
                cmodel.enabled = valid;
        }

        /// <summary>
        /// Returns true only when this call queued the model, so a model already queued or
        /// destroyed is skipped without a frustum test.
        /// </summary>
        public override bool Draw(int viewIndex, BoundingFrustum frustum)
        {
            if (modelList.list[index].Queued == false && valid)
            {
                // Counts frustum tests, so it is incremented before the intersection check whether
                // or not the test passes.
                GameLevel.fustrumCount++;
                if (frustum.Intersects(sphere))
                {
                    modelList.list[index].Queued = true;
                    modelList.Draw(viewIndex, index);

                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Keeps three index buffers for one view so the list being filled never overwrites the ones
    /// later stages read.
    /// </summary>
    class StaticModelViewList
    {
        public int[] drawIndices1;
        public int[] drawIndices2;
        public int[] drawIndices3;
        public int drawCount1 = 0;
        public int drawCount2 = 0;
        public int drawCount3 = 0;

        /// <summary>
        /// Arrays are allocated only on the first call, sized by count; later calls only empty the
        /// fill buffer.
        /// </summary>
        public void Init(int count)
        {
            if (drawIndices1 == null)
            {
                drawIndices1 = new int[count];
                drawIndices2 = new int[count];
                drawIndices3 = new int[count];
            }
            drawCount1 = 0;
        }

        /// <summary>
        /// Only the fill buffer is emptied; the committed and copied lists stay readable.
        /// </summary>
        public void Reset()
        {
            drawCount1 = 0;
        }

        /// <summary>
        /// Call this before Reset, since it relies on drawCount1 to find which models to unmark.
        /// </summary>
        public void ClearDrawList(List<StaticModel> list)
        {
            for (int i = 0; i < drawCount1; i++)
                list[drawIndices1[i]].Queued = false;
        }

        public void CommitDrawList()
        {
            drawCount2 = drawCount1;
            Array.Copy(drawIndices1, drawIndices2, drawCount2);

        }

        public void CopyDrawList()
        {
            drawCount3 = drawCount2;
            Array.Copy(drawIndices2, drawIndices3, drawCount3);

        }

        /// <summary>
        /// Indices past the array's capacity are silently dropped.
        /// </summary>
        public void Draw(int index)
        {
            if (drawCount1 < drawIndices1.Length)
                drawIndices1[drawCount1++] = index;
        }
    }

    /// <summary>
    /// Groups the instances of one model type so they share a single instanced draw per mesh.
    /// </summary>
    class StaticModelList : InstancedModel
    {
        public List<StaticModel> list = new List<StaticModel>();
        public int count = 0;

        /// <summary>
        /// One view list per view index; only indices 0 and 1 exist.
        /// </summary>
        public StaticModelViewList[] viewList = { new StaticModelViewList(), new StaticModelViewList() };

        /// <summary>
        /// Allocated once in Init with count entries and refilled before each instanced draw.
        /// </summary>
        public Matrix[] instanceTransforms;

        public bool instanced = false;

        public string Name;
        public bool Transparent;


        public StaticModelManager staticModelManager;

        public StaticModelList(GraphicsDevice graphics, StaticModelManager staticModelManager, string name, bool transparent)
            : base(graphics)
        {
            this.Name = name;
            this.Transparent = transparent;
            this.staticModelManager = staticModelManager;
        }

        public void Clear()
        {
            list.Clear();
        }

        public void Add(StaticModel mdl)
        {
            list.Add(mdl);
            count++;
        }

        public void Init()
        {
            viewList[0].Init(count);
            viewList[1].Init(count);

            if (instanceTransforms == null)
                instanceTransforms = new Matrix[count];
        }

        public void Reset()
        {
            viewList[0].Reset();
            viewList[1].Reset();
        }

        public void ClearDrawList(int viewIndex)
        {
            viewList[viewIndex].ClearDrawList(list);
        }

        public void CommitDrawList(int viewIndex)
        {
            viewList[viewIndex].CommitDrawList();
        }

        public void CopyDrawList(int viewIndex)
        {
            viewList[viewIndex].CopyDrawList();
        }

        /// <summary>
        /// An empty fill buffer means this is the first index queued for the view, so the list is
        /// registered with the manager exactly once per frame.
        /// </summary>
        public void Draw(int viewIndex, int index)
        {
            if (viewList[viewIndex].drawCount1 == 0)
                staticModelManager.AddDrawList(viewIndex, this);

            viewList[viewIndex].Draw(index);
        }

        /// <summary>
        /// Returns early when nothing was copied, so list[0] is not read for an empty frame.
        /// </summary>
        public void InstancedDraw(GameTime gameTime, int viewIndex, Camera camera, bool DrawTransparent)
        {
            if (viewList[viewIndex].drawCount3 == 0)
                return;

            // Packs the transforms of the visible instances into the first drawCount3 slots of the
            // shared array.
            for (int i = 0; i < viewList[viewIndex].drawCount3; i++)
                instanceTransforms[i] = list[viewList[viewIndex].drawIndices3[i]].Position;

            // Mesh data, MaskOffset and cubeMap come from the first instance and apply to every
            // instance drawn. Only meshes that match the requested transparency pass are drawn.
            foreach (StudioMesh mesh in list[0].Model.meshes)
            {
                if (mesh.transparent == DrawTransparent)
                {
                    if (mesh.transparent)
                        StaticModelViewManager.transparentModelDrawCount++;
                    else
                        StaticModelViewManager.modelDrawCount++;

                    Draw(gameTime, mesh.modelMesh, camera, instanceTransforms, viewList[viewIndex].drawCount3,
                        list[0].MaskOffset, list[0].cubeMap, camera.CameraPosition, mesh.animationMesh);

                }
            }
        }

        /// <summary>
        /// Skips culling and draws every instance, writing one transform per list entry.
        /// </summary>
        public void InstancedDrawAll(GameTime gameTime, Camera camera, bool DrawTransparent)
        {
            for (int i = 0; i < list.Count; i++)
                instanceTransforms[i] = list[i].Position;

            foreach (StudioMesh mesh in list[0].Model.meshes)
            {
                if (mesh.transparent == DrawTransparent)
                {
                    if (mesh.transparent)
                        StaticModelViewManager.transparentModelDrawCount++;
                    else
                        StaticModelViewManager.modelDrawCount++;

                    Draw(gameTime, mesh.modelMesh, camera, instanceTransforms, list.Count,
                        list[0].MaskOffset, list[0].cubeMap, camera.CameraPosition, mesh.animationMesh);

                }
            }
        }
    }

    class StaticModel
    {
        StudioModel studioModel;
        public LightMesh[] lightMesh;
        public Matrix position;
        public TextureCube cubeMap;
        /// <summary>
        /// One flag per model shared by both views; it stops the same model from being added twice
        /// until ClearDrawList unmarks it.
        /// </summary>
        public bool Queued;
        public EffectParameter MaskOffset;

        public StudioModel Model
        {
            get { return studioModel; }
            set { studioModel = value; }
        }

        public Matrix Position
        {
            get { return position; }
        }
    }
}
