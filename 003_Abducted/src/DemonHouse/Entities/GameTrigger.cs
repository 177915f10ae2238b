/*
 * Builds box-shaped trigger volumes from map entities and fires their parsed actions as collision
 * boxes touch them. Each factory method offsets a brush model's bounds by the entity origin,
 * stores the raw command strings and spawn options, and adds the trigger to the game manager's
 * trigger list; only named triggers also join the entity list. Initialize later turns those
 * strings into TriggerAction lists for start touch, end touch, touching and hurt. UpdateTriggers
 * adds to shared contains and intersect counters, and Update reads those counters, fires the
 * actions and then zeroes the counters, so UpdateTriggers calls must come before the Update that
 * should see them. DoAction handles periodic damage for Hurt triggers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using BSPLoader;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace Abducted
{
    /// <summary>
    /// Behaviour depends on the trigger type, which the constructor sets to Trigger; CreateTouch
    /// and OldInitialize can set the other types.
    /// </summary>
    class GameTrigger : LevelEntity
    {
        /// <summary>
        /// Set only by OldInitialize from the ladderdirection key; any value it does not recognise,
        /// including a missing key, becomes Right.
        /// </summary>
        public enum LadderDirection
        {
            Right,
            Left,
            Back,
            Front
        }

        /// <summary>
        /// Bit masks tested with bitwise AND against the integer spawnflags value; for example 4098
        /// sets both NPCs and DemoMode.
        /// </summary>
        public enum SpawnFlags
        {
            Clients = 1,
            NPCs = 2,
            Disabled = 4,
            Physics = 8,
            DemoMode = 4096,
        }

        /// <summary>
        /// OldInitialize sets this from the triggermodel key and defaults it to Both.
        /// </summary>
        public enum TriggerSensistivity
        {
            Player,
            Enemy,
            Both
        }

        public enum TriggerType
        {
            Trigger,
            Ladder,
            JumpPad,
            Blockage,
            Hurt
        }

        /// <summary>
        /// When false, UpdateTriggers returns false before counting anything; the Disabled spawn
        /// flag, Enable and Disable change it.
        /// </summary>
        public bool triggerEnabled = true;

        /// <summary>
        /// Set by OldInitialize to -1 when the enemyclip value is "left" in any case, otherwise 1.
        /// </summary>
        private int blockageDirection;

        /// <summary>
        /// Lets Enemy model types be counted by UpdateTriggers; Create and CreateTouch clear it
        /// unless the NPCs spawn flag is set.
        /// </summary>
        public bool NPCFlag;

        public BoundingBox box;

        /// <summary>
        /// True from the moment enter actions fire until exit actions fire; SetTriggers can also
        /// set it directly.
        /// </summary>
        private bool OnEnterValid;

        /// <summary>
        /// Run on enter, in Timer order after Initialize sorts them.
        /// </summary>
        private List<TriggerAction> startActions = new List<TriggerAction>();

        /// <summary>
        /// Run on exit, in Timer order after Initialize sorts them.
        /// </summary>
        private List<TriggerAction> endActions = new List<TriggerAction>();

        /// <summary>
        /// Holds the touching actions from Initialize, any added by AddAction, and every action
        /// built by OldInitialize.
        /// </summary>
        private List<TriggerAction> actions = new List<TriggerAction>();

        /// <summary>
        /// Run by DoAction on each damage tick of a Hurt trigger.
        /// </summary>
        private List<TriggerAction> hurtActions = new List<TriggerAction>();


        private TriggerType type;

        private TriggerSensistivity sensitive;

        private GameMgr gameMgr;

        /// <summary>
        /// Seconds between active periods, read from the wait key. A negative value, as in the
        /// default, makes the trigger active on every update.
        /// </summary>
        private float wait = -1;

        /// <summary>
        /// Counts down in Update and is reset to wait each time it drops below zero.
        /// </summary>
        private float currentWait = 0;

        /// <summary>
        /// Set by the DemoMode spawn flag; such a trigger counts only while GameSettings.DemoMode
        /// is on.
        /// </summary>
        private bool demoFlag = false;

        /// <summary>
        /// Computed at the end of each Update, so it gates the action block of the next Update.
        /// </summary>
        private bool active = false;

        /// <summary>
        /// Client model types are counted only when this is true; Create clears it when NPCs is set
        /// but Clients is not.
        /// </summary>
        public bool ClientFlag = true;

       public LadderDirection ladderDirection;

        /// <summary>
        /// Read from the jumptime key, and 0 when that key is missing or empty.
        /// </summary>
        public float jumpPadTime;

        /// <summary>
        /// Kept so OldInitialize can copy the trigger bounds onto each action it parses.
        /// </summary>
        private Vector3 MinPos;

        private Vector3 MaxPos;

        public int BlockageDirection
        {
            get { return blockageDirection; }
        }

        public TriggerType triggerType
        {
            get { return type; }
        }

        /// <summary>
        /// Set by Run to true only when every action's RunAction returns true; Reset clears it.
        /// </summary>
        public bool Triggered = false;

        public bool Active
        {
            get { return active; }
        }

        /// <summary>
        /// Raw entity values, each a comma-separated string whose first field is the target, second
        /// the command and optional fourth the delay, for example "door1,Open,,2.5".
        /// </summary>
        List<string> HurtCommands;
        List<string> StartTouchCommands;
        List<string> EndTouchCommands;
        List<string> TriggerCommands;
        /// <summary>
        /// Number of UpdateTriggers calls since the last Update in which the tested box lay fully
        /// inside this trigger.
        /// </summary>
        int containsCount = 0;
        /// <summary>
        /// Counts both full containment and partial overlap, so it is never smaller than
        /// containsCount.
        /// </summary>
        int intersectsCount = 0;
        /// <summary>
        /// Already multiplied by 5 at creation and applied once per hurt tick.
        /// </summary>
        int damage = 0;
        WeaponBase.AttackType attackType = WeaponBase.AttackType.None;

        /// <summary>
        /// Registers nothing itself; the factories and OldInitialize add the trigger to the game
        /// manager's lists.
        /// </summary>
        public GameTrigger(Vector3 min, Vector3 max, GameMgr room)
        {
            entityType = EntityTypes.TriggerEntity;
            gameMgr = room;
            this.box = new BoundingBox(min, max);
            MinPos = min;
            MaxPos = max;
            OnEnterValid = false;
            type = TriggerType.Trigger;
        }

        /// <summary>
        /// An added action runs in Update only when its Mode is Contains or Intersects; Run
        /// executes it whatever its mode.
        /// </summary>
        public void AddAction(TriggerAction action)
        {
            actions.Add(action);
        }

        /// <summary>
        /// Returns null when the entity has no model key. The single start-touch command ",die,"
        /// splits into an empty target and the command "die", with no delay field. The trigger has
        /// no name, so it joins only the trigger list.
        /// </summary>
        public static GameTrigger CreateWateryDeath(GameMgr gameMgr, BSPLoader.Level.Entity entity)
        {
            List<String> keyValueList;
            Vector3 position = Vector3.Zero;
            String modelName = null;

            if (entity.keyvalues.TryGetValue("model", out keyValueList))
                modelName = keyValueList[0];

            if (modelName == null)
                return null;

            String origin = entity.keyvalues["origin"][0];
            // The origin text is parsed into a vector and then converted into game coordinates
            // before use.
            position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(origin));

            BrushModel myModel = gameMgr.Level.FindModel(modelName);

            // For example, origin (10,0,0) and model bounds (-1,-1,-1) to (1,1,1) give a box from
            // (9,-1,-1) to (11,1,1).
            GameTrigger trigger = new GameTrigger(position + myModel.Tag.bounds.Min, position + myModel.Tag.bounds.Max, gameMgr);
            trigger.TriggerCommands = null;
            trigger.StartTouchCommands = new List<string>();
            trigger.StartTouchCommands.Add(",die,");

            gameMgr.Triggers.Add(trigger);
            return trigger;
        }

        /// <summary>
        /// The origin key is not read, so position stays zero and the box is the model's bounds as
        /// stored. The map and landmark keys must exist, because the dictionary indexer throws
        /// KeyNotFoundException for a missing key.
        /// </summary>
        public static GameTrigger CreateChangeLevel(GameMgr gameMgr, BSPLoader.Level.Entity entity)
        {
            List<String> keyValueList;
            Vector3 position = Vector3.Zero;
            String modelName = null;

            if (entity.keyvalues.TryGetValue("model", out keyValueList))
                modelName = keyValueList[0];

            if (modelName == null)
                return null;

            BrushModel myModel = gameMgr.Level.FindModel(modelName);
            if (myModel == null)
                return null;

            GameTrigger trigger = new GameTrigger(position + myModel.Tag.bounds.Min, position + myModel.Tag.bounds.Max, gameMgr);
            String newLevel = entity.keyvalues["map"][0];
            String landmark = entity.keyvalues["landmark"][0];

            trigger.TriggerCommands = null;
            trigger.StartTouchCommands = new List<string>();

            // Map "level2" with landmark "lm1" produces the target "level2.lm1" and the command
            // string "level2.lm1,levelteleport,".
            landmark = newLevel + "." + landmark;

            trigger.StartTouchCommands.Add(landmark + ",levelteleport,");
            

            gameMgr.Triggers.Add(trigger);
            return trigger;
        }

        /// <summary>
        /// Returns null when the model key is missing or the level has no such model. The origin
        /// key must exist, because the indexer throws when it is missing.
        /// </summary>
        public static GameTrigger Create(GameMgr gameMgr, BSPLoader.Level.Entity entity)
        {
            List<String> keyValueList;
            Vector3 position = Vector3.Zero;
            String modelName = null;

            if (entity.keyvalues.TryGetValue("model", out keyValueList))
                modelName = keyValueList[0];

            if (modelName == null)
                return null;

            BrushModel myModel = gameMgr.Level.FindModel(modelName);
            if (myModel == null)
                return null;

            String origin = entity.keyvalues["origin"][0];
            position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(origin));

            GameTrigger trigger = new GameTrigger(position + myModel.Tag.bounds.Min, position + myModel.Tag.bounds.Max, gameMgr);

            if (entity.keyvalues.TryGetValue("targetname", out keyValueList))
                trigger.name = keyValueList[0];

            if (entity.keyvalues.TryGetValue("OnStartTouch", out keyValueList))
                trigger.StartTouchCommands = keyValueList;
            if (entity.keyvalues.TryGetValue("OnEndTouch", out keyValueList))
                trigger.EndTouchCommands = keyValueList;
            if (entity.keyvalues.TryGetValue("OnTrigger", out keyValueList))
                trigger.TriggerCommands = keyValueList;
            // When an entity has both OnTrigger and OnTouching, the OnTouching list is kept.
            if (entity.keyvalues.TryGetValue("OnTouching", out keyValueList))
                trigger.TriggerCommands = keyValueList;

            // Flags 2 make an NPC-only trigger, 3 make one that reacts to clients and NPCs, and 4
            // start it disabled.
            trigger.ClientFlag = true;
            trigger.NPCFlag = false;
            if (entity.keyvalues.TryGetValue("spawnflags", out keyValueList))
            {
                int flags = BSPConvert.ToInt32(keyValueList[0]);

                if ((flags & (int)SpawnFlags.NPCs) != 0)
                    trigger.NPCFlag = true;
                if ((flags & (int)SpawnFlags.Disabled) != 0)
                    trigger.triggerEnabled = false;
                if ((flags & (int)SpawnFlags.DemoMode) != 0)
                    trigger.demoFlag = true;

                if (trigger.NPCFlag)
                    if ((flags & (int)SpawnFlags.Clients) == 0)
                    trigger.ClientFlag = false;
            }

                
            if (entity.keyvalues.TryGetValue("wait", out keyValueList))
                trigger.wait = BSPConvert.ToSingle(keyValueList[0]);

            // Only a trigger with a targetname joins the entity list, while every trigger joins
            // the trigger list.
            if (trigger.name != null)
                gameMgr.Entities.Add(trigger);

            gameMgr.Triggers.Add(trigger);
            return trigger;
        }

        /// <summary>
        /// Works like Create but also sets the type and reads hurt commands, damage and damage
        /// type. ClientFlag keeps its initial true, and the Disabled and DemoMode flags are not
        /// read here.
        /// </summary>
        public static GameTrigger CreateTouch(GameMgr gameMgr, BSPLoader.Level.Entity entity, TriggerType triggerType)
        {
            List<String> keyValueList;
            Vector3 position = Vector3.Zero;
            String modelName = null;

            if (entity.keyvalues.TryGetValue("model", out keyValueList))
                modelName = keyValueList[0];

            if (modelName == null)
                return null;

            BrushModel myModel = gameMgr.Level.FindModel(modelName);
            if (myModel == null)
                return null;

            String origin = entity.keyvalues["origin"][0];
            position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(origin));

            GameTrigger trigger = new GameTrigger(position + myModel.Tag.bounds.Min, position + myModel.Tag.bounds.Max, gameMgr);
            trigger.type = triggerType;

            if (entity.keyvalues.TryGetValue("OnStartTouch", out keyValueList))
                trigger.StartTouchCommands = keyValueList;
            if (entity.keyvalues.TryGetValue("OnEndTouch", out keyValueList))
                trigger.EndTouchCommands = keyValueList;
            if (entity.keyvalues.TryGetValue("OnHurt", out keyValueList))
                trigger.HurtCommands = keyValueList;
            if (entity.keyvalues.TryGetValue("OnTrigger", out keyValueList))
                trigger.TriggerCommands = keyValueList;
            if (entity.keyvalues.TryGetValue("OnTouching", out keyValueList))
                trigger.TriggerCommands = keyValueList;

            if (entity.keyvalues.TryGetValue("targetname", out keyValueList))
                trigger.name = keyValueList[0];
            trigger.NPCFlag = false;
            if (entity.keyvalues.TryGetValue("spawnflags", out keyValueList))
            {
                int flags = BSPConvert.ToInt32(keyValueList[0]);

                if ((flags & (int)SpawnFlags.NPCs) != 0)
                    trigger.NPCFlag = true;
            }
            if (entity.keyvalues.TryGetValue("wait", out keyValueList))
                trigger.wait = BSPConvert.ToSingle(keyValueList[0]);

            // A damage value of 10 gives 50 per hurt tick.
            if (entity.keyvalues.TryGetValue("damage", out keyValueList))
                trigger.damage = BSPConvert.ToInt32(keyValueList[0]) * 5;

            if (entity.keyvalues.TryGetValue("damagetype", out keyValueList))
            {
                // The value is compared as text, so only exactly "8" selects Burn, and any other
                // value, including "08", gives None.
                switch (keyValueList[0])
                {
                    case "8":
                        trigger.attackType = WeaponBase.AttackType.Burn;
                        break;
                    default:
                        trigger.attackType = WeaponBase.AttackType.None;
                        break;
                }
            }

            if (trigger.name != null)
                gameMgr.Entities.Add(trigger);

            gameMgr.Triggers.Add(trigger);
            return trigger;
        }

        /// <summary>
        /// Orders actions by ascending Timer. List.Sort is not stable, so actions with equal timers
        /// may change their relative order.
        /// </summary>
        private int TriggerCompare(TriggerAction t1, TriggerAction t2)
        {
            return t1.Timer.CompareTo(t2.Timer);
        }

        /// <summary>
        /// Each command string is split on commas: field 0 is the target, field 1 the command, and
        /// a non-empty field 3 sets the delay. A string without a comma makes split[1] throw. Hurt
        /// commands use Contains mode like the touching commands.
        /// </summary>
        public override void Initialize(GameMgr gameMgr)
        {

            if (StartTouchCommands != null)
            {
                foreach (string startTouch in StartTouchCommands)
                {
                    string[] split = startTouch.Split(',');
                    TriggerAction action = new TriggerAction();
                    action.ParseCommand(split[1], split[0], gameMgr, TriggerAction.TriggerMode.Enter, TriggerAction.FlagOp.FlagIgnore, 0);
                    // In "door1,Open,,2.5" the fourth field sets Timer to 2.5; with fewer than
                    // four fields or an empty fourth field, Timer keeps its default.
                    if ((split.Length > 3) && (!string.IsNullOrEmpty(split[3])))
                        action.Timer = BSPConvert.ToSingle(split[3]);
                    startActions.Add(action);
                }
            }
            if (EndTouchCommands != null)
            {
                foreach (string endTouch in EndTouchCommands)
                {
                    string[] split = endTouch.Split(',');
                    TriggerAction action = new TriggerAction();
                    action.ParseCommand(split[1], split[0], gameMgr, TriggerAction.TriggerMode.Exit, TriggerAction.FlagOp.FlagIgnore, 0);
                    if ((split.Length > 3) && (!string.IsNullOrEmpty(split[3])))
                        action.Timer = BSPConvert.ToSingle(split[3]);
                    endActions.Add(action);
                }
            }
            if (TriggerCommands != null)
            {
                foreach (string actionS in TriggerCommands)
                {
                    string[] split = actionS.Split(',');
                    TriggerAction action = new TriggerAction();
                    action.ParseCommand(split[1], split[0], gameMgr, TriggerAction.TriggerMode.Contains, TriggerAction.FlagOp.FlagIgnore, 0);
                    if ((split.Length > 3) && (!string.IsNullOrEmpty(split[3])))
                        action.Timer = BSPConvert.ToSingle(split[3]);
                    actions.Add(action);
                }
            }
            if (HurtCommands != null)
            {
                foreach (string hurt in HurtCommands)
                {
                    string[] split = hurt.Split(',');
                    TriggerAction action = new TriggerAction();
                    action.ParseCommand(split[1], split[0], gameMgr, TriggerAction.TriggerMode.Contains, TriggerAction.FlagOp.FlagIgnore, 0);
                    if ((split.Length > 3) && (!string.IsNullOrEmpty(split[3])))
                        action.Timer = BSPConvert.ToSingle(split[3]);
                    hurtActions.Add(action);
                }
            }

            // Sorting puts actions with smaller Timer values first within each list.
            startActions.Sort(TriggerCompare);
            endActions.Sort(TriggerCompare);
            actions.Sort(TriggerCompare);
        }

        /// <summary>
        /// Reads an older key format in two passes. The first pass gathers the flag operation, flag
        /// number and sensitivity, so that the second pass can hand them to every action whatever
        /// the dictionary order. Keys are compared in lowercase, but the brushtype values are
        /// compared case-sensitively.
        /// </summary>
        public void OldInitialize(Dictionary<string, List<string>> Keys, GameMgr room)
        {
            type = TriggerType.Trigger;
            TriggerAction.FlagOp flaginType = TriggerAction.FlagOp.FlagIgnore;
            int modType = 0;
            this.sensitive = TriggerSensistivity.Both;

            foreach (string key in Keys.Keys)
            {
                string value = Keys[key][0];
                // If both onflag and offflag are present, the one enumerated later decides the
                // operation and the flag number.
                if (key.ToLower() == "onflag")
                {
                    flaginType = TriggerAction.FlagOp.FlagSet;
                    modType = BSPConvert.ToInt32(value);
                }
                else if (key.ToLower() == "offflag")
                {
                    flaginType = TriggerAction.FlagOp.FlagClear;
                    modType = BSPConvert.ToInt32(value);
                }
                else if (key.ToLower() == "triggermodel")
                {
                    if (value.ToLower() == "player")
                    {
                        this.sensitive = TriggerSensistivity.Player;
                    }
                    if (value.ToLower() == "enemy")
                    {
                        this.sensitive = TriggerSensistivity.Enemy;
                    }
                }
            }

            foreach (string key in Keys.Keys)
            {
                string value = Keys[key][0];
                if (key.ToLower() == "message")
                {
                    TriggerAction action = new TriggerAction();
                    action.AddMessage(value, room, TriggerAction.TriggerMode.Enter, flaginType, modType);
                    actions.Add(action);
                }
                else if (key.ToLower() == "popup")
                {
                    TriggerAction action = new TriggerAction();
                    action.AddPopup(value, room, TriggerAction.TriggerMode.Enter, flaginType, modType);
                    actions.Add(action);
                }
                else if (key.ToLower() == "clearpopup")
                {
                    TriggerAction action = new TriggerAction();
                    action.ClearPopup(room, TriggerAction.TriggerMode.Enter, flaginType, modType);
                    actions.Add(action);
                }
                else if (key.ToLower() == "checkdoor")
                {
                }
                else if (key.ToLower() == "onendtouch")
                {
                    foreach (string command in Keys[key])
                    {
                        TriggerAction action = new TriggerAction();

                        // The target is the text before the first comma and the option is the text
                        // between the first and second commas; "lamp,TurnOn,0" gives target lamp
                        // and option TurnOn. A command with fewer than two commas makes Substring
                        // throw.
                        string targetStr = command.Substring(0, command.IndexOf(','));
                        string temp = command.Substring(command.IndexOf(',') + 1, command.Length - command.IndexOf(',') - 1);
                        string option = temp.Substring(0, temp.IndexOf(','));

                        action.ParseCommand(option, targetStr, room, TriggerAction.TriggerMode.Exit, flaginType, modType);
                        action.MaxPos = MaxPos;
                        action.MinPos = MinPos;
                        actions.Add(action);
                    }
                }
                else if (key.ToLower() == "ontouching")
                {
                    foreach (string command in Keys[key])
                    {
                        TriggerAction action = new TriggerAction();

                        string targetStr = command.Substring(0, command.IndexOf(','));
                        string temp = command.Substring(command.IndexOf(',') + 1, command.Length - command.IndexOf(',') - 1);
                        string option = temp.Substring(0, temp.IndexOf(','));

                        action.ParseCommand(option, targetStr, room, TriggerAction.TriggerMode.Contains, flaginType, modType);
                        action.MaxPos = MaxPos;
                        action.MinPos = MinPos;
                        actions.Add(action);
                    }
                }
                else if (key.ToLower() == "onstarttouch")
                {
                    foreach (string command in Keys[key])
                    {
                        TriggerAction action = new TriggerAction();

                        string targetStr = command.Substring(0, command.IndexOf(','));
                        string temp = command.Substring(command.IndexOf(',') + 1, command.Length - command.IndexOf(',') - 1);
                        string option = temp.Substring(0, temp.IndexOf(','));

                        action.ParseCommand(option, targetStr, room, TriggerAction.TriggerMode.Enter, flaginType, modType);
                        action.MaxPos = MaxPos;
                        action.MinPos = MinPos;
                        actions.Add(action);
                    }
                }
                else if ((key.ToLower() == "brushtype") && (value == "ladder"))
                {
                    type = TriggerType.Ladder;

                    // Only the exact lowercase strings left, back and front are matched; anything
                    // else, including a missing key, falls through to Right.
                    string direction = GameLevel.FindKey("ladderdirection", Keys);
                    if (direction == "left")
                    {
                        this.ladderDirection = LadderDirection.Left;
                    }
                    else if (direction == "back")
                    {
                        this.ladderDirection = LadderDirection.Back;
                    }
                    else if (direction == "front")
                    {
                        this.ladderDirection = LadderDirection.Front;
                    }
                    else
                    {
                        this.ladderDirection = LadderDirection.Right;
                    }
                }
                else if ((key.ToLower() == "brushtype") && (value == "jumppad"))
                {
                    type = TriggerType.JumpPad;
                    string jumpTime = GameLevel.FindKey("jumptime", Keys);
                    if (string.IsNullOrEmpty(jumpTime))
                        this.jumpPadTime = 0;
                    else
                        this.jumpPadTime = BSPConvert.ToSingle(jumpTime);
                }
                else if (key.ToLower() == "enemyclip")
                {
                    type = TriggerType.Blockage;
                    if (value.ToLower() == "left")
                        blockageDirection = -1;
                    else
                        blockageDirection = 1;
                }
            }
            // Registers this trigger for per-update processing.
            room.Triggers.Add(this);
        }

        /// <summary>
        /// Zeroes the same counters that Update clears at its end.
        /// </summary>
        public void InitCount()
        {
            containsCount = 0;
            intersectsCount = 0;
        }

        /// <summary>
        /// Resets only the actions in the touching list, not the start, end or hurt lists.
        /// </summary>
        public void Reset()
        {
            Triggered = false;
            foreach(TriggerAction action in actions)
            {
                action.Reset();
            }
        }

        /// <summary>
        /// Returns whether the given box touches this trigger and, if so, adds to the counters.
        /// Model types other than Client and Enemy pass both flag checks. A box fully inside adds
        /// one to both counters, a box across an edge adds only to intersectsCount, and a box
        /// outside adds nothing and returns false.
        /// </summary>
        public bool UpdateTriggers(BoundingBox playerBox, CollisionModel player, CollisionModel.ModelType modelType)
        {
            if (!triggerEnabled)
                return false;

            if (demoFlag && !GameSettings.DemoMode)
                return false;

            if ((modelType == CollisionModel.ModelType.Client) && (!ClientFlag))
                return false;

            if ((modelType == CollisionModel.ModelType.Enemy) && (!NPCFlag))
                return false;

            // XNA's BoundingBox.Contains returns Contains when the other box lies entirely inside,
            // Intersects when the boxes only overlap, and Disjoint otherwise.
            ContainmentType result = this.box.Contains(playerBox);

            if (result == ContainmentType.Contains)
                containsCount++;
            if (result == ContainmentType.Intersects ||
                result == ContainmentType.Contains)
                intersectsCount++;

            if (result == ContainmentType.Disjoint)
                return false;

            return true;
        }

        /// <summary>
        /// Sets the entered state directly from containment. If the box is already inside when this
        /// is called, Update will not fire enter actions for it.
        /// </summary>
        public void SetTriggers(BoundingBox playerBox)
        {
            ContainmentType result = this.box.Contains(playerBox);

            if (result == ContainmentType.Contains)
            {
                OnEnterValid = true;
            }
            else
            {
                OnEnterValid = false;
            }
        }

        /// <summary>
        /// Only Hurt triggers act here. With triggerTime starting at 0, the first call fires at
        /// once. With elapsed 0.25, the countdown after a tick goes 0.75, 0.5, 0.25, 0, -0.25, so
        /// the next tick comes five calls later.
        /// </summary>
        public void DoAction(PlayerModel player, float elapsed)
        {
            if (triggerType == TriggerType.Hurt)
            {
                triggerTime -= elapsed;
                if (triggerTime < 0)
                {
                    // Damage goes through the player's weaponsFire with this trigger's damage and
                    // attack type, at the player's own position.
                    player.weaponsFire(Vector3.Zero, damage, false, Vector3.Zero, attackType, player.Position);
                    foreach (TriggerAction action in hurtActions)
                    {
                        action.RunAction(gameMgr, player, true);
                    }
                    triggerTime = 1;
                }
            }
        }

        /// <summary>
        /// enterTime and exitTime form a one-second hold. Enter cannot fire within a second after
        /// an exit, and exit waits until a second has passed since the last update that saw
        /// containment or overlap.
        /// </summary>
        private float enterTime = 0;
        private float exitTime = 0;
        private float triggerTime = 0;

        /// <summary>
        /// The hold timers count down only while they are positive.
        /// </summary>
        public void Update(float elapsed, PlayerModel player, bool playerFlag, GameMgr room)
        {
            if (enterTime > 0)
                enterTime -= elapsed;
            if (exitTime > 0)
                exitTime -= elapsed;

            if (active)
            {
                // Enter needs full containment, not just overlap, and it needs the exit hold to
                // have run out.
                if (!OnEnterValid && containsCount > 0 && exitTime <= 0)
                {
                    enterTime = 1;
                    OnEnterValid = true;

                    foreach (TriggerAction action in startActions)
                    {
                        if (action.Mode == TriggerAction.TriggerMode.Enter)
                            action.RunAction(room, player, playerFlag);
                    }
                }

                // Because containment and overlap both refresh enterTime to 1, exit fires about a
                // second after the last update in which anything was inside or overlapping.
                if (OnEnterValid && containsCount == 0 && enterTime <= 0)
                {
                    OnEnterValid = false;
                    exitTime = 1;
                    foreach (TriggerAction action in endActions)
                    {
                        // Exit actions always run with a playerFlag of true, whatever was passed
                        // in.
                        if (action.Mode == TriggerAction.TriggerMode.Exit)
                            action.RunAction(room, player, true);
                    }

                }

                // Contains-mode actions run again on every active update that saw containment;
                // with a negative wait, that means every such update.
                if (containsCount > 0)
                {
                    enterTime = 1;
                    foreach (TriggerAction action in actions)
                    {
                        if (action.Mode == TriggerAction.TriggerMode.Contains)
                            action.RunAction(room, player, playerFlag);
                    }

                }

                // intersectsCount includes contained boxes, so Intersects-mode actions also run
                // when a box is fully inside.
                if (intersectsCount > 0)
                {
                    enterTime = 1;
                    foreach (TriggerAction action in actions)
                    {
                        if (action.Mode == TriggerAction.TriggerMode.Intersects)
                            action.RunAction(room, player, playerFlag);
                    }

                }
            }

            // With wait 2 and elapsed 0.5 from zero: -0.5 makes the trigger active and resets to
            // 2, then 1.5, 1.0, 0.5 and 0.0 leave it inactive, and -0.5 activates it again five
            // updates later.
            currentWait -= elapsed;
            if (currentWait < 0)
            {
                this.currentWait = wait;
                active = true;
            }
            else
            {
                active = false;
            }
            
            // Clearing here means the next Update sees only UpdateTriggers calls made after this
            // point.
            containsCount = 0;
            intersectsCount = 0;
        }

        /// <summary>
        /// Runs every action in the touching list regardless of its mode; Triggered ends true only
        /// if none of them returns false.
        /// </summary>
        public void Run(float elapsed, PlayerModel player, bool playerFlag, GameLevel room, GameMgr gameMgr)
        {
            Triggered = true;
            foreach (TriggerAction action in actions)
            {
                if (!action.RunAction(gameMgr, player, playerFlag))
                    Triggered = false;
            }
        }

        /// <summary>
        /// Only gates UpdateTriggers; Update keeps running the wait countdown either way.
        /// </summary>
        public override void Enable()
        {
            triggerEnabled = true;
        }

        /// <summary>
        /// Stops counting, so after a disable while something is inside, Update sees zero
        /// containment and can fire exit actions once enterTime runs out.
        /// </summary>
        public override void Disable()
        {
            triggerEnabled = false;
        }

        /// <summary>
        /// No trigger state is saved at a checkpoint.
        /// </summary>
        public override void SetCheckPoint()
        {
        }

        /// <summary>
        /// No trigger state is restored from a checkpoint.
        /// </summary>
        public override void RestoreCheckPoint()
        {
           
        }
    }
}
