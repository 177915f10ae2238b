/*
 * Implements a map-placed timer entity that runs lists of trigger actions whenever its elapsed
 * time reaches a refire interval. Create builds it from the entity's key/value pairs and registers
 * it with the game manager's entity, timer and checkpoint collections. Initialize then turns the
 * high and low output strings into TriggerAction objects. Each Update adds elapsed time and, on
 * reaching the interval, alternates between the high and low lists, repeating only in oscillator
 * mode. Checkpoints copy the enabled flag, the elapsed time and the high/low phase.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BSPLoader;

namespace Abducted
{
    class LogicTimer : BaseTimer
    {

        /////////////////////
        // Private members //
        /////////////////////
        List<TriggerAction> maxActions = new List<TriggerAction>();
        /// <summary>
        /// Filled by Initialize from minCommands; maxActions is filled from maxCommands.
        /// </summary>
        List<TriggerAction> minActions = new List<TriggerAction>();
        bool random;
        /// <summary>
        /// Set from the lowest bit of spawnflags. When false, the timer disables itself at its
        /// first firing.
        /// </summary>
        bool oscillator;
        float upperRandomBounds;
        float lowerRandomBounds;
        float refireTime;
        float timerValue;
        bool timerHigh;
        List<string> maxCommands;
        List<string> minCommands;
        GameMgr gameMgr;
        /// <summary>
        /// Shared by every timer instance.
        /// </summary>
        static Random rng = new Random();

        enum ActionType
        {
            Max,
            Min,
        };

        /////////////////////
        // Private methods //
        /////////////////////
        private LogicTimer(GameMgr gameMgr, Level.Entity entity)
        {
            this.gameMgr = gameMgr;
            entityType = EntityTypes.TimerEntity;
            string tmp = entity.keyvalues["origin"][0];
            position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(tmp));
            bool startDisabled = false;
            // Keys are matched without regard to case. Each key uses the first entry of its value
            // list, except the two output keys, which keep the whole list.
            foreach (string key in entity.keyvalues.Keys)
            {
                switch (key.ToLower())
                {
                    case "targetname":
                        name = entity.keyvalues[key][0];
                        break;
                    case "startdisabled":
                        startDisabled = BSPConvert.ToInt32(entity.keyvalues[key][0]) > 0;
                        break;
                    case "userandomtime":
                        random = BSPConvert.ToInt32(entity.keyvalues[key][0]) > 0;
                        break;                        
                    case "spawnflags":
                        oscillator = ((BSPConvert.ToInt32(entity.keyvalues[key][0]) & 1) != 0);
                        break;
                    case "upperrandombound":
                        upperRandomBounds = BSPConvert.ToSingle(entity.keyvalues[key][0]);
                        break;
                    case "lowerrandombound":
                        lowerRandomBounds = BSPConvert.ToSingle(entity.keyvalues[key][0]);
                        break;
                    case "refiretime":
                        refireTime = BSPConvert.ToSingle(entity.keyvalues[key][0]);
                        break;
                    case "ontimerhigh":
                        maxCommands = entity.keyvalues[key];
                        break;
                    case "ontimerlow":
                        minCommands = entity.keyvalues[key];
                        break;
                }
            }
            // Called after the loop so both random bounds are known whatever the key order. For
            // example, bounds 1 and 3 with NextDouble 0.5 give 1 + 0.5 × 2 = 2 s.
            PickRandomRefireTime();
            if (startDisabled)
            {
                Enabled = false;
            }
        }

        private void PickRandomRefireTime()
        {
            if (random)
            {
                // NextDouble is in [0, 1), so when upper > lower the result runs from
                // lowerRandomBounds up to but not including upperRandomBounds.
                refireTime = lowerRandomBounds + (float)rng.NextDouble() * (upperRandomBounds - lowerRandomBounds);
            }
        }

        ////////////////////
        // Public methods //
        ////////////////////

        void AddAction(GameMgr gameMgr, ActionType type, List<string> connections)
        {
            // Each connection string must contain a comma. Its second and first comma-separated
            // fields are passed to ParseCommand in that order.
            for (int i = 0; i < connections.Count; i++)
            {
                string[] buffer = connections[i].Split(',');
                TriggerAction action = new TriggerAction();
                action.ParseCommand(buffer[1], buffer[0], gameMgr, TriggerAction.TriggerMode.Contains, TriggerAction.FlagOp.FlagIgnore, 0);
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

        /// <summary>
        /// Runs after construction and needs the game manager for ParseCommand. Output keys that
        /// were never set leave their list empty.
        /// </summary>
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

        public static LogicTimer Create(GameMgr gameMgr, Level.Entity entity)
        {
            LogicTimer timer = new LogicTimer(gameMgr, entity);
            gameMgr.Entities.Add(timer);
            gameMgr.Timers.Add(timer);
            // Registers the timer under its targetname in the checkpoint collection.
            gameMgr.CheckPointEntities.Add(timer.Name, timer);
            return timer;
        }

        /// <summary>
        /// Restarts from zero in the low phase, so the next firing runs the high actions.
        /// </summary>
        public override void Enable()
        {
            Enabled = true;
            timerValue = 0;
            PickRandomRefireTime();
            timerHigh = false;
        }

        /// <summary>
        /// Leaves timerValue and timerHigh untouched; Enable resets them anyway.
        /// </summary>
        public override void Disable()
        {
            Enabled = false;
        }

        /// <summary>
        /// Example with refireTime 2 in oscillator mode: firings happen at 2 s (high), 4 s (low)
        /// and 6 s (high), each carrying over any overshoot. At most one firing happens per call,
        /// even if the elapsed time spans several intervals.
        /// </summary>
        public override void Update(TimeSpan ElapsedGameTime)
        {
            timerValue += (float)ElapsedGameTime.TotalSeconds;
            if (timerValue >= refireTime)
            {
                if (oscillator)
                {
                    timerValue -= refireTime;
                    PickRandomRefireTime();
                }
                else
                {
                    // One-shot mode: this firing still runs its action list below.
                    Enabled = false;
                }
                if (timerHigh)
                {
                    timerHigh = false;
                    foreach (TriggerAction action in minActions)
                    {
                        action.RunAction(Vector3.Zero, gameMgr);
                    }
                }
                else
                {
                    timerHigh = true;
                    foreach (TriggerAction action in maxActions)
                    {
                        action.RunAction(Vector3.Zero, gameMgr);
                    }
                }
            }
        }

        /// <summary>
        /// refireTime is not saved, so a restored random timer keeps whatever interval is current.
        /// </summary>
        public struct SaveState
        {
            bool Enabled;
            float timerValue;
            bool timerHigh;

            public SaveState(LogicTimer spawner)
            {
                Enabled = spawner.Enabled;
                timerValue = spawner.timerValue;
                timerHigh = spawner.timerHigh;
            }

            public void RestoreState(LogicTimer spawner)
            {
                spawner.Enabled = Enabled;
                spawner.timerValue = timerValue;
                spawner.timerHigh = timerHigh;
            }
        }

        /// <summary>
        /// Holds default values until SetCheckPoint runs. Restoring it before then gives Enabled
        /// false, timerValue 0 and the low phase.
        /// </summary>
        LogicTimer.SaveState CheckPointState;
        public override void SetCheckPoint()
        {
            CheckPointState = new LogicTimer.SaveState(this);
        }

        public override void RestoreCheckPoint()
        {
            CheckPointState.RestoreState(this);
        }

    }
}
