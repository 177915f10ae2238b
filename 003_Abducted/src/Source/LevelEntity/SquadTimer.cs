/*
 * Level timer that runs its "onhitmax" actions once two conditions have both been met: a counter
 * raised by Add has reached max, and the accumulated time has reached refiretime. Whichever
 * condition is met second runs the actions and clears Enabled. The constructor reads the keys, and
 * Initialize parses the stored command strings into TriggerActions. Create registers the timer
 * with Entities, Timers and CheckPointEntities. SaveState stores Enabled, timerValue and
 * startvalue, and recomputes both threshold flags when a checkpoint is restored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BSPLoader;
using static BSPLoader.Level;
using Abducted;

namespace Abducted
{
    class SquadTimer : BaseTimer
    {
        /// <summary>
        /// Elapsed seconds divided by three, compared against refireTime.
        /// </summary>
        private float timerValue;
        /// <summary>
        /// Becomes true once timerValue reaches refireTime; Enable clears it again.
        /// </summary>
        private bool timerHigh;
        private float refireTime;
        private int max;
        /// <summary>
        /// Counts calls to Add from zero; Enable does not reset it.
        /// </summary>
        private int startvalue;
        private List<string> maxCommands;
        private List<string> minCommands;
        private GameMgr gameMgr;
        /// <summary>
        /// Becomes true when startvalue reaches max.
        /// </summary>
        private bool counterHigh;

        List<TriggerAction> minActions = new List<TriggerAction>();
        List<TriggerAction> maxActions = new List<TriggerAction>();

        private enum ActionType
        {
            Max,
            Min
        }

        private void AddAction(GameMgr gameMgr, ActionType type, List<string> connections)
        {
            for (int i = 0; i < connections.Count; i++)
            {
                // Each connection must have at least two comma-separated fields, or the parse[1]
                // read throws.
                string[] parse = connections[i].Split(new char[] { ',' });
                TriggerAction action = new TriggerAction();
                action.ParseCommand(parse[1], parse[0], gameMgr, TriggerAction.TriggerMode.Contains, TriggerAction.FlagOp.FlagIgnore, 0);
                switch (type)
                {
                    case ActionType.Max:
                        maxActions.Add(action);
                        break;
                    case ActionType.Min:
                        minActions.Add(action);
                        break;
                }
            }
        }

        private SquadTimer(GameMgr gameMgr, Entity entity)
        {
            this.entityType = (int)SaveStateEntities.SquadTimer;
            this.gameMgr = gameMgr;

            string position = entity.keyvalues["origin"][0];
            this.position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(position));

            bool StartDisabled = false;

            foreach (string key in entity.keyvalues.Keys)
            {
                switch (key.ToLower())
                {
                    case "targetname":
                        name = entity.keyvalues[key][0];
                        break;
                    case "startdisabled":
                        // Any positive value makes the timer start disabled.
                        StartDisabled = BSPConvert.ToInt32(entity.keyvalues[key][0]) > 0;
                        break;
                    case "max":
                        max = BSPConvert.ToInt32(entity.keyvalues[key][0]);
                        break;
                    case "refiretime":
                        refireTime = BSPConvert.ToSingle(entity.keyvalues[key][0]);
                        break;
                    case "onhitmax":
                        // Keeps every value of the key, one per connection, whereas the other keys
                        // use only their first value.
                        this.maxCommands = entity.keyvalues[key];
                        break;
                }
            }

            if (StartDisabled)
            {
                Enabled = false;
            }

        }

        public override void Initialize(GameMgr gameMgr)
        {
            if (maxCommands != null)
            {
                AddAction(gameMgr, ActionType.Max, maxCommands);
            }
            if (minCommands != null)
            {
                AddAction(gameMgr, ActionType.Min, minCommands);
            }
        }

        public static SquadTimer Create(GameMgr gameMgr, Entity entity)
        {
            SquadTimer entry = new SquadTimer(gameMgr, entity);

            gameMgr.Entities.Add(entry);
            gameMgr.Timers.Add(entry);
            gameMgr.CheckPointEntities.Add(entry.Name, entry);

            return entry;
        }

        /// <summary>
        /// Restarts the time condition but keeps the count and counterHigh.
        /// </summary>
        public override void Enable()
        {
            Enabled = true;
            timerValue = 0;
            timerHigh = false;
        }

        public override void Disable()
        {
            Enabled = false;
        }

        public void Add()
        {
            startvalue++;
            // The test uses equality, so only the call that reaches max exactly can fire. With max
            // 3, the third Add runs the actions if the time has already passed, and later calls do
            // nothing here.
            if (startvalue == max)
            {
                if (timerHigh)
                {
                    foreach (TriggerAction action in maxActions)
                    {
                        action.RunAction(Vector3.Zero, gameMgr);
                    }
                    // Neither Add nor Update reads Enabled in this class.
                    Enabled = false;
                }
                counterHigh = true;
            }
        }

        public override void Update(TimeSpan ElapsedGameTime)
        {
            // For example, 6 real seconds add 2 to timerValue, so a refiretime of 2 is reached
            // after 6 seconds.
            timerValue += (float)ElapsedGameTime.TotalSeconds/3.0f;
            if (timerValue >= refireTime)
            {
                // Fires only if the count was reached first; otherwise Add fires later. The
                // !timerHigh test keeps later ticks from firing again.
                if (!timerHigh && counterHigh)
                {
                    foreach (TriggerAction action in maxActions)
                    {
                        action.RunAction(Vector3.Zero, gameMgr);
                    }
                    Enabled = false;
                }
                timerHigh = true;
            }
        }

        SaveState CheckPointState;

        public override void SetCheckPoint()
        {
            CheckPointState = new SaveState(this);
        }

        public override void RestoreCheckPoint()
        {
            CheckPointState.RestoreState(this);
        }

        public struct SaveState
        {
            bool Enabled;
            float timerValue;
            int startvalue;

            public SaveState(SquadTimer spawner)
            {
                Enabled = spawner.Enabled;
                timerValue = spawner.timerValue;
                startvalue = spawner.startvalue;
            }

            public void RestoreState(SquadTimer spawner)
            {
                spawner.Enabled = Enabled;
                spawner.timerValue = timerValue;
                spawner.startvalue = startvalue;
                // Both flags are recomputed with >=, so a restored state at startvalue 3 with max
                // 3 counts as reached. This differs from Add, which tests for equality.
                if (startvalue >= spawner.max)
                    spawner.counterHigh = true;
                else
                    spawner.counterHigh = false;
                if (timerValue >= spawner.refireTime)
                    spawner.timerHigh = true;
                else
                    spawner.timerHigh = false;
            }
        }

    }
}
