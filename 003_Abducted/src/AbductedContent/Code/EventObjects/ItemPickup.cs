/*
 * Turns a level entity into a pickup whose drop type comes from its model path and whose OnPickup
 * commands become TriggerAction objects. The constructor only stores the raw command strings;
 * Initialize parses them and, unless the Disabled spawn flag is set, places the pickup through
 * gameMgr.AddPickup. The triggered flag ensures that Initialize and Enable together place it at
 * most once. Checkpoints save and restore only that flag, either in memory or as a serializable
 * name/flag pair.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

using BSPLoader;

namespace Abducted
{
    /// <summary>
    /// Serializable form of a pickup checkpoint, pairing the entity name with its triggered flag.
    /// </summary>
    [Serializable]
    public struct PickupCheckPointData
    {
        public bool Triggered;
        public string name;
        public PickupCheckPointData(string name, bool triggered)
        {
            Triggered = triggered;
            this.name = name;
        }
    }

    class ItemPickup : LevelEntity
    {
        /// <summary>
        /// Bit flags read from the numeric spawnflags value; for example, 3 sets both Constrained
        /// and Disabled.
        /// </summary>
        private enum SpawnFlags
        {
            Constrained = 0x1,
            Disabled = 0x2,
        }

        public struct SaveState
        {
            public bool Triggered;

            public SaveState(ItemPickup script)
            {
                Triggered = script.triggered;
            }

            public void RestoreState(ItemPickup script)
            {
                script.triggered = Triggered;
            }

            public void RestoreState(ItemPickup script, PickupCheckPointData checkpoint)
            {
                script.triggered = Triggered = checkpoint.Triggered;
            }
        }


        SaveState checkPointState;

        public override void SetCheckPoint()
        {
            checkPointState = new SaveState(this);
        }

        public override void RestoreCheckPoint()
        {
            checkPointState.RestoreState(this);
        }

        public PickupCheckPointData GetCheckPoint()
        {
            return new PickupCheckPointData(name, checkPointState.Triggered);
        }

        public void SetCheckPoint(PickupCheckPointData checkPoint)
        {
            checkPointState.RestoreState(this, checkPoint);
        }

        protected GameMgr gameMgr;

        string model = null;
        SpawnFlags spawnFlags;
        TriggerAction.TriggerCommand dropType;
        /// <summary>
        /// True once the pickup has been handed to gameMgr.AddPickup.
        /// </summary>
        bool triggered = false;

        List<string> ActionCmds = new List<string>();
        List<TriggerAction> Actions = new List<TriggerAction>();
        public ItemPickup(GameMgr gameMgr, Level.Entity entity)
        {
            entityType = EntityTypes.GamePickup;
            this.gameMgr = gameMgr;
            
            // The origin key must exist, and only its first value is read.
            string Vector3String = entity.keyvalues["origin"][0];
            position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(Vector3String));
            model = null;
            foreach (string key in entity.keyvalues.Keys)
            {
                // Keys are matched after lower-casing, and for a repeated key only the first value
                // is kept.
                switch (key.ToLower())
                {
                    case "targetname":
                        name = entity.keyvalues[key][0];
                        break;
                    case "model":
                        model = entity.keyvalues[key][0];
                        break;
                    case "spawnflags":
                        spawnFlags = (SpawnFlags)BSPConvert.ToInt32(entity.keyvalues[key][0]);
                        break;
                }
            }
            List<string> actions;
            // OnPickup is looked up directly rather than in the lower-cased switch above, and
            // every one of its values is kept.
            if (entity.keyvalues.TryGetValue("OnPickup", out actions))
            {
                foreach (string Action in actions)
                {
                    ActionCmds.Add(Action);
                }
            }
            // The model path must match exactly. Any other model leaves dropType at the enum's
            // zero value.
            switch(model)
            {
                case "models/cf_models/health.mdl":
                    dropType = TriggerAction.TriggerCommand.Health;
                    break;
                case "models/cf_models/money.mdl":
                    dropType = TriggerAction.TriggerCommand.Money;
                    break;
                case "models/cf_models/key.mdl":
                    dropType = TriggerAction.TriggerCommand.Key;
                    break;
            }
        }

        public override void Initialize(GameMgr gameMgr)
        {
            if(ActionCmds != null)
            foreach (string Action in ActionCmds)
            {
                // Each command needs at least two comma-separated fields. The second field is
                // passed as ParseCommand's first argument and the first field as its second; any
                // later fields are ignored here.
                string[] split = Action.Split(',');
                TriggerAction newAction = new TriggerAction();
                newAction.ParseCommand(split[1], split[0], gameMgr, TriggerAction.TriggerMode.Enter, TriggerAction.FlagOp.FlagIgnore, 0);
                Actions.Add(newAction);
            }
            // A pickup that is enabled at spawn is placed now and marked triggered, so a later
            // Enable does not add it again.
            if((spawnFlags & SpawnFlags.Disabled) == 0)
            {
                triggered = true;
                gameMgr.AddPickup(dropType, Actions, position);
            }
        }

        public static ItemPickup Create(GameMgr gameMgr, Level.Entity entity)
        {
            ItemPickup itemPickup = new ItemPickup(gameMgr, entity);
            // Unnamed pickups are built and returned but not added to Entities or
            // CheckPointEntities.
            if (itemPickup.name != null)
            {
                gameMgr.Entities.Add(itemPickup);
                gameMgr.CheckPointEntities.Add(itemPickup.name, itemPickup);
            }
            return itemPickup;
        }

        /// <summary>
        /// Only the first call places the pickup. Actions are filled in Initialize, so calling this
        /// earlier passes an empty action list.
        /// </summary>
        public override void Enable()
        {
            if (!triggered)
                gameMgr.AddPickup(dropType, Actions, position);
            triggered = true;
        }
    }
}
