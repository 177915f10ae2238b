/*
 * Level entity that creates a checkpoint when Save is called and then stays used until it is
 * enabled again. Save checks SaveEnabled, clears it, shows "Checkpoint" for three seconds and asks
 * the game manager to set a checkpoint. Create registers the entity in Entities and in
 * CheckPointEntities under its name. The nested SaveState stores the flag so that restoring a
 * checkpoint brings it back, and GetCheckPoint and SetCheckPoint(data) convert that snapshot to
 * and from LogicAutoSaveCheckPointData.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BSPLoader;
using static BSPLoader.Level;
using Abducted;

namespace Abducted
{
    class LogicAutoSave : LevelEntity
    {
        GameMgr gameMgr;
        bool SaveEnabled;

        private LogicAutoSave(GameMgr gameMgr, Entity entity)
        {
            this.entityType = (int)SaveStateEntities.LogicAutoSave;
            this.gameMgr = gameMgr;
            string position = entity.keyvalues["origin"][0];
            this.position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(position));
            foreach (string key in entity.keyvalues.Keys)
            {
                switch (key.ToLower())
                {
                    case "targetname":
                        name = entity.keyvalues[key][0];
                        break;
                }
            }

            SaveEnabled = true;

        }

        public static LogicAutoSave Create(GameMgr gameMgr, Entity entity)
        {
            LogicAutoSave entry = new LogicAutoSave(gameMgr, entity);

            gameMgr.Entities.Add(entry);
            gameMgr.CheckPointEntities.Add(entry.Name, entry);

            return entry;
        }

        public override void Enable()
        {
            SaveEnabled = true;
        }

        public void Save()
        {
            if (SaveEnabled)
            {
                // The flag is cleared before the checkpoint is requested, so if the game manager
                // snapshots this entity during that call, the snapshot records the save as already
                // used.
                SaveEnabled = false;
                gameMgr.GameMessage("Checkpoint", TimeSpan.FromSeconds(3f));
                gameMgr.SetCheckPoint();
            }
        }
        
        /// <summary>
        /// Holds default values until SetCheckPoint runs, so restoring before any checkpoint sets
        /// SaveEnabled to false.
        /// </summary>
        SaveState CheckPointState;

        public override void SetCheckPoint()
        {
            CheckPointState = new SaveState(this);
        }

        /// <summary>
        /// Overwrites both the live flag and the stored snapshot with the loaded value, so a later
        /// RestoreCheckPoint repeats it. This works because CheckPointState is a mutable field and
        /// the call changes it in place.
        /// </summary>
        public void SetCheckPoint(LogicAutoSaveCheckPointData checkPoint)
        {
            CheckPointState.RestoreState(this, checkPoint);
        }

        public LogicAutoSaveCheckPointData GetCheckPoint()
        {
            return CheckPointState.GetCheckPoint(this);
        }


        public override void RestoreCheckPoint()
        {
            CheckPointState.RestoreState(this);
        }

        public struct SaveState
        {
            bool SaveEnabled;

            public SaveState(LogicAutoSave spawner)
            {
                SaveEnabled = spawner.SaveEnabled;
            }

            /// <summary>
            /// The name comes from the live entity, but the flag comes from the snapshot rather
            /// than the current value.
            /// </summary>
            public LogicAutoSaveCheckPointData GetCheckPoint(LogicAutoSave spawner)
            {
                return new LogicAutoSaveCheckPointData
                {
                    name = spawner.name,
                    SaveEnabled = this.SaveEnabled
                };
            }

            public void RestoreState(LogicAutoSave spawner)
            {
                spawner.SaveEnabled = SaveEnabled;
            }

            public void RestoreState(LogicAutoSave spawner, LogicAutoSaveCheckPointData checkPoint)
            {
                spawner.SaveEnabled = SaveEnabled = checkPoint.SaveEnabled;
            }

        }

    }
}
