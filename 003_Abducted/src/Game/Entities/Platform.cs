using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using BSPLoader;
using static BSPLoader.Level;

namespace Abducted
{
    /// <summary>
    /// A moving platform (prop_platform): once started it travels between its start and its end
    /// ("movedir" angles, "movedistance", "speed") and back, carrying what stands on it, until stopped.
    /// </summary>
    class Platform : BaseProp
    {
        protected Vector3 startPosition;
        protected Vector3 endPosition;
        protected float speed = 100.0f;
        protected bool isMoving;
        protected bool forward = true;

        Vector3 velocity;
        Vector3 distance;

        public Platform(GameMgr gameMgr) : base(gameMgr)
        {
            // drawn and collided with as a prop
            entityType = EntityTypes.DynamicModelEntity;
        }

        public override ModelType GetModelType()
        {
            return ModelType.Platform;
        }

        /// <summary>
        /// Height of the platform's top above its position.
        /// </summary>
        public float Height
        {
            get { return model_bbox.Max.Y; }
        }

        public Vector3 Velocity
        {
            get { return velocity; }
        }

        /// <summary>
        /// How far the platform moved in the last update.
        /// </summary>
        public Vector3 Distance
        {
            get { return distance; }
        }

        public bool IsMoving
        {
            get { return isMoving; }
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphics, GameLevel level, Entity entity)
        {
            base.LoadContent(content, graphics, level, entity);
            List<string> value;
            Vector3 moveDirection = Vector3.Up;
            float moveDistance = 0;
            if (entity.keyvalues.TryGetValue("movedir", out value))
            {
                // pitch and yaw of the level editor turned into a direction
                Vector3 angles = BSPConvert.ConvertToVector3(value[0]) * (float)Math.PI / 180.0f;
                moveDirection = BSPConvert.ConvertVector3(new Vector3((float)(Math.Cos(angles.X) * Math.Cos(angles.Y)),
                    (float)(Math.Cos(angles.X) * Math.Sin(angles.Y)), -(float)Math.Sin(angles.X)));
            }
            if (entity.keyvalues.TryGetValue("movedistance", out value))
                moveDistance = BSPConvert.ToSingle(value[0]);
            if (entity.keyvalues.TryGetValue("speed", out value))
                speed = BSPConvert.ToSingle(value[0]);
            if (entity.keyvalues.TryGetValue("StartDisabled", out value))
                disabled = value[0] == "1";

            startPosition = position;
            endPosition = position + moveDirection * moveDistance;
            gameMgr.Platforms.Add(this);
            UpdatePropModel(TimeSpan.Zero);
            BoundingBox travel = BoundingBox.CreateMerged(bbox, new BoundingBox(bbox.Min + endPosition - startPosition, bbox.Max + endPosition - startPosition));
            CollisionRoutines.AddCollisionEntity(level, 0, travel, this);
        }

        /// <summary>
        /// Starts moving, unless disabled and not forced (the triggers' second flag is always false).
        /// </summary>
        public void RunStart(bool force, bool instant)
        {
            if (!disabled || force)
                isMoving = true;
        }

        /// <summary>
        /// Stops where it is, unless disabled and not forced.
        /// </summary>
        public void RunStop(bool force, bool instant)
        {
            if (!disabled || force)
                isMoving = false;
        }

        public override void Update(TimeSpan ElapsedGameTime)
        {
            float elapsed = (float)ElapsedGameTime.TotalSeconds;
            distance = Vector3.Zero;
            if (isMoving && elapsed > 0)
            {
                Vector3 toTarget = (forward ? endPosition : startPosition) - position;
                float length = toTarget.Length();
                if (length <= speed * elapsed)
                {
                    distance = toTarget;
                    position += distance;
                    ReachedEnd();
                }
                else
                {
                    distance = toTarget * (speed * elapsed / length);
                    position += distance;
                }
            }
            velocity = elapsed > 0 ? distance / elapsed : Vector3.Zero;
            base.Update(ElapsedGameTime);
        }

        /// <summary>
        /// At either end the platform turns back.
        /// </summary>
        protected virtual void ReachedEnd()
        {
            forward = !forward;
        }

        public void Draw(GraphicsDevice graphics, Camera camera)
        {
            Draw(graphics, camera, null);
        }
    }
}
