/*
 * Builds a counter from a level entity's key/value pairs and fires configured trigger actions when
 * its value steps onto its max or min. Create constructs the counter and registers it as an entity
 * and as a checkpoint entity. Initialize must then run to turn the stored onhitmax and onhitmin
 * strings into TriggerActions. Add and Subtract change the value by one and test for an exact
 * match, and the checkpoint methods save and restore only that value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using BSPLoader;
using Microsoft.Xna.Framework.Input;

namespace Abducted
{
    class MathCounter : LevelEntity
    {
        enum ActionType
        { 
            Max,
            Min,
        }
        List<TriggerAction> maxActions = new List<TriggerAction>();
        List<TriggerAction> minActions = new List<TriggerAction>();

        int min;
        int max;
        /// <summary>
        /// startvalue holds the current count, not just its first value; Add and Subtract change it
        /// and checkpoints save it.
        /// </summary>
        int startvalue;
        List<String> maxCommands;
        List<String> minCommands;

        GameMgr gameMgr;

        private MathCounter(GameMgr gameMgr, BSPLoader.Level.Entity entity)
        {
            this.gameMgr = gameMgr;
            entityType = EntityTypes.CounterEntity;
            // The entity must carry an origin key, and only its first value is read.
            String origin = entity.keyvalues["origin"].ElementAt(0);
            Position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(origin));

            foreach (String key in entity.keyvalues.Keys)
            {
                // Keys are matched case-insensitively. Scalar keys use their first value, while
                // the two output keys keep the whole list, one connection per entry.
                switch (key.ToLower())
                {
                    case "targetname":
                        Name = entity.keyvalues[key].ElementAt(0);
                        break;
                    case "min":
                        min = BSPConvert.ToInt32(entity.keyvalues[key].ElementAt(0));
                        break;
                    case "max":
                        max = BSPConvert.ToInt32(entity.keyvalues[key].ElementAt(0));
                        break;
                    case "startvalue":
                        startvalue = BSPConvert.ToInt32(entity.keyvalues[key].ElementAt(0));
                        break;
                    case "onhitmax":
                        maxCommands = entity.keyvalues[key];
                        break;
                    case "onhitmin":
                        minCommands = entity.keyvalues[key];
                        break;
                }
            }
        }

        void AddAction(GameMgr gameMgr, ActionType type, List<String> connections)
        {
            for (int i = 0; i < connections.Count; ++i)
            {
                // Each connection is a comma-separated string, and its first two fields are passed
                // to ParseCommand in reverse order, so every entry needs at least two fields.
                String[] commands = connections[i].Split(',');
                TriggerAction newAction = new TriggerAction();
                newAction.ParseCommand(commands[1], commands[0], gameMgr, TriggerAction.TriggerMode.Contains, TriggerAction.FlagOp.FlagIgnore, 0);

                switch (type)
                {
                    case ActionType.Max:
                        maxActions.Add(newAction);
                        break;
                    case ActionType.Min:
                        minActions.Add(newAction);
                        break;
                }
            }
        }

        public override void Initialize(GameMgr gameMgr)
        {
            // Either output list may be absent, which leaves the matching action list empty.
            if (maxCommands != null)
            {
                AddAction(gameMgr, ActionType.Max, maxCommands);
            }
            if (minCommands != null)
            {
                AddAction(gameMgr, ActionType.Min, minCommands);
            }
        }

        public static MathCounter Create(GameMgr gameMgr, BSPLoader.Level.Entity entity)
        {
            MathCounter mathcounter = new MathCounter(gameMgr, entity);

            gameMgr.Entities.Add(mathcounter);
            gameMgr.CheckPointEntities.Add(mathcounter.Name, mathcounter);

            return mathcounter;
        }

        public void Add()
        {
            startvalue++;

            // Fires only when the count lands exactly on max. With max 3 and a start of 0, the
            // third Add fires the actions and a fourth Add moves to 4 without firing; the count is
            // never clamped.
            if (startvalue == max)
            {
                foreach (TriggerAction action in maxActions)
                {
                    action.RunAction(Vector3.Zero, gameMgr);
                }
            }
        }

        public void Subtract()
        {
            startvalue--;
            // Follows the same exact-match rule for min, so counting further below it fires
            // nothing more.
            if (startvalue == min)
            {
                foreach (TriggerAction action in minActions)
                {
                    action.RunAction(Vector3.Zero, gameMgr);
                }
            }
        }

        /// <summary>
        /// Snapshot of the current count that SetCheckPoint takes and RestoreCheckPoint writes
        /// back.
        /// </summary>
        public struct SaveState
        {
            int startvalue;

            public SaveState(MathCounter spawner)
            {
                startvalue = spawner.startvalue;
            }

            public void RestoreState(MathCounter spawner)
            {
                spawner.startvalue = startvalue;
            }
        }

        MathCounter.SaveState CheckPointState;

        public override void SetCheckPoint()
        {
            CheckPointState = new SaveState(this);
        }

        public override void RestoreCheckPoint()
        {
            CheckPointState.RestoreState(this);
        }
    }

}
