/*
 * Holds a fixed camera viewpoint loaded from a level entity, keeping its origin and angles so
 * Reset can put it back. Enable and Disable put this instance into, or clear, the game manager's
 * active point-view slot. leftRightRot and upDownRot hold yaw and pitch derived from the entity's
 * angles. Scripts move it through Position and record the entity it points at through Target.
 */
using System;
using BSPLoader;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Abducted
{
    class PointViewControl : LevelEntity
    {
        private GameMgr gameMgr;
        public bool Enabled;
        public float upDownRot;
        public float leftRightRot;

        private Vector3 startPosition;
        private Vector3 startRotation;

        // The current entity we are pointing at
        private BaseEntity target;

        public BaseEntity Target
        {
            get { return target; }
            set { target = value; }
        }

        public Vector3 StartPosition
        {
            get { return startPosition; }
        }

        private PointViewControl(GameMgr gameMgr, Level.Entity entity)
        {
            entityType = EntityTypes.PointViewControl;

            this.gameMgr = gameMgr;

            string strOrigin = entity.keyvalues["origin"][0];
            startPosition = position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(strOrigin));

            string strAngles = entity.keyvalues["angles"][0];
            // Level angles are in degrees; multiplying by pi/180 turns, for example, 90 into about
            // 1.571 radians.
            float toRadians = MathHelper.Pi / 180;
            startRotation = rotation = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(strAngles)) * toRadians;

            foreach (string kvKey in entity.keyvalues.Keys)
            {
                switch (kvKey.ToLower())
                {
                    case "targetname":
                        name = entity.keyvalues[kvKey][0];
                        break;
                }
            }

            // Yaw is offset a quarter turn from the entity's Z angle, so a Z angle of 0 gives a
            // leftRightRot of about 1.571. Reset repeats the same derivation so both paths agree.
            leftRightRot = rotation.Z + MathHelper.PiOver2;
            upDownRot = rotation.X;
        }

        public void Reset()
        {
            position = startPosition;
            rotation = startRotation;

            leftRightRot = rotation.Z + MathHelper.PiOver2;
            upDownRot = rotation.X;

            // Reset only clears the Enabled flag, so Enable must be called again to make the view
            // active.
            Enabled = false;
        }

        public static PointViewControl Create(GameMgr gameMgr, Level.Entity entity)
        {

            PointViewControl entityData = new PointViewControl(gameMgr, entity);

            // add to entity list
            if (gameMgr != null)
            {
                gameMgr.Entities.Add(entityData);
            }

            return entityData;
        }

        public override void Enable()
        {
            Enabled = true;

            // The game manager has a single pointViewControl slot, so enabling this view replaces
            // whichever view was active.
            gameMgr.pointViewControl = this;
        }

        public override void Disable()
        {
            Enabled = false;

            gameMgr.pointViewControl = null;
        }

        public void Update(TimeSpan ElapsedGameTime)
        {
        }

        public override void SetCheckPoint()
        {
        }

        public override void RestoreCheckPoint()
        {
        }
    }
}
