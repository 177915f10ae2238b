/*
 * Builds a named position marker from a level entity: the constructor converts the entity's origin
 * into game coordinates and reads its targetname, and Create adds it to the game manager's entity
 * list only when it has a name. The checkpoint hooks do nothing because the marker holds no
 * changing state.
 */
using System;
using BSPLoader;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Abducted
{
    class InfoTarget : LevelEntity
    {
        protected GameMgr gameMgr;

        public InfoTarget(GameMgr gameMgr, Level.Entity entity)
        {
            entityType = EntityTypes.InfoTarget;

            this.gameMgr = gameMgr;

            string strOrigin = entity.keyvalues["origin"][0];
            position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(strOrigin));

            // Keys are compared in lower case, so TargetName and targetname both match; if several
            // keys match, the last one read wins.
            foreach (string kvKey in entity.keyvalues.Keys)
            {
                switch (kvKey.ToLower())
                {
                    case "targetname":
                        name = entity.keyvalues[kvKey][0];
                        break;
                }
            }

        }

        public static InfoTarget Create(GameMgr gameMgr, Level.Entity entity)
        {

            InfoTarget entityData = new InfoTarget(gameMgr, entity);

            // add to entity list
            if (entityData.name != null)
            {
                gameMgr.Entities.Add(entityData);
            }

            return entityData;
        }

        public override void SetCheckPoint()
        {
        }

        public override void RestoreCheckPoint()
        {
        }
    }


}
