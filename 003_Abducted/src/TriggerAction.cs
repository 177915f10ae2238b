/*
 * Holds one trigger command, the target it acts on and the parameters that command needs, and runs
 * it against the game manager. An action is filled in one of two ways: from text, where
 * ParseAction splits a comma line and ParseCommand resolves names through the manager; or by the
 * SetCommand, SetDrop, AddMessage, AddPopup and ClearPopup setters. It is then run by one of two
 * RunAction overloads. The location overload acts on world entities and models with no player and
 * no flag checks. The player overload first checks the flag operation, then walks an else-if chain
 * in which the first matching branch does the work. The tripped latch turns some commands into
 * one-shots until Reset clears it, and WeaponFlags is static, so it is shared by every instance.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

using BSPLoader;

namespace Abducted
{
    /// <summary>
    /// Each setter writes only the fields its own command needs, so any other field keeps its
    /// earlier value or its default.
    /// </summary>
    class TriggerAction
    {
        /// <summary>
        /// Only the five-argument SetCommand overload stores this; both RunAction overloads take
        /// the manager as a parameter instead.
        /// </summary>
        private GameMgr room;
        
        /// <summary>
        /// In the player RunAction, FlagSet and FlagClear make the player path return false unless
        /// god mode is on. A call made with no player, or with playerFlag false, goes ahead only
        /// when the value is FlagIgnore.
        /// </summary>
        public enum FlagOp
        {
            FlagSet = 0,
            FlagClear = 1,
            FlagIgnore = 2
        };

        private enum TargetType
        {
            Model = 0,
            Brush = 1,
            None = 2
        };

        /// <summary>
        /// getCommand maps text to these values, with several spellings sharing one value and
        /// Unknown as the fallback. Message, Popup and ClearPopup are reached only through
        /// AddMessage, AddPopup and ClearPopup.
        /// </summary>
        public enum TriggerCommand
        {
            Enable,
            Disable,
            PlaySound,
            StopSound,
            Reset,
            Open,
            SetOpen,
            Close,
            Lock,
            Unlock,
            ResetTimer,
            GameCompleted,
            ControllerStart,

            Start,
            ForceStart,
            Stop, 
            ForceStop,
            Run,
            Set,
            Clear,
            Rain,
            Teleport,
            LevelTeleport,

            Deploy, Hide,

            Health, Money, Grenade,
            Ammo, Bolt,
            AmmoUpgrade, MissleUpgrade,
            Energy, Missle, Key,
            Weapon,

            Spawn, Soul,
            Attack, SetAnimation, SetLoopAnimation,

            Move, MoveTo, Wait, EnableHint, RoomTrigger,
            Save, Display, ClearSave, CutScene,
            SetCheckPoint, RestorePlayers,

            Message, Popup, ClearPopup,

            Climb, ClimbDuck,
            Crouch, Hidden,

            Die,
            Drop,
            AddCounter,
            SubtractCounter,

            Unknown
        };

        /// <summary>
        /// ParseAction always uses Contains; other modes come only from the setter calls.
        /// </summary>
        public enum TriggerMode
        {
            Enter,
            Exit,
            Pickup,
            Contains,
            Intersects
        };

        /// <summary>
        /// Stored and exposed through Mode, but neither RunAction reads it, so its meaning lies
        /// with the caller.
        /// </summary>
        private TriggerMode mode;

        
        /// <summary>
        /// The enemy that Deploy and Hide act on; only the CollisionModel overload of SetCommand
        /// sets it.
        /// </summary>
        private CollisionModel targetEnemy;
        /// <summary>
        /// The list that the player Spawn branch walks; the CollisionModel overload replaces it
        /// with a new list holding one enemy.
        /// </summary>
        private List<CollisionModel> targetEnemies;

        /// <summary>
        /// The door or platform that the fallback branches of both RunAction overloads act on; Key
        /// also targets a door through this field.
        /// </summary>
        private BaseModel targetModel;
        /// <summary>
        /// Found by name through the manager. At run time it is cast to the class each command
        /// expects, so an entity of another class makes the cast throw InvalidCastException.
        /// </summary>
        private BaseEntity targetEntity;
        private TriggerCommand targetCommand;

        /// <summary>
        /// Passed to the door calls in the player RunAction; the location RunAction always passes 0
        /// instead.
        /// </summary>
        private int doorModelIndex;
        /// <summary>
        /// Set from outside through MinPos and MaxPos. Together they bound the trigger box that
        /// Climb uses to choose where the player climbs to.
        /// </summary>
        private Vector3 minPos;
        private Vector3 maxPos;
        /// <summary>
        /// -1 when the text is "left", otherwise 1; Climb compares it with the player's facing.
        /// </summary>
        private int direction;

        private string message;
        /// <summary>
        /// Popup text split at each '*'; AddPopup only ever appends, so the list grows with each
        /// call.
        /// </summary>
        private List<String> popupMessages = new List<String>();
        /// <summary>
        /// Set by a Weapon parse, by the weapon SetCommand overload, by SetDrop when the drop type
        /// is Weapon, and by NewDropWeapon.
        /// </summary>
        private WeaponBase.WeaponType weaponType;

        private FlagOp flagop;
        /// <summary>
        /// For Set and Clear, ParseCommand replaces the passed value with a number read from the
        /// model-name field.
        /// </summary>
        private int flagid;

        /// <summary>
        /// For AmmoUpgrade and MissleUpgrade, only the value-taking SetCommand overload fills this
        /// in.
        /// </summary>
        private int health; // Used by health, money, ammo, etc triggers

        /// <summary>
        /// A one-shot latch. Display, Save and Spawn set it after running, and several player
        /// branches match only while it is false. Reset clears it.
        /// </summary>
        private bool tripped;
        /// <summary>
        /// Filled from the fourth comma field by ParseAction; no method here reads it.
        /// </summary>
        private float timer;
        /// <summary>
        /// Filled from the third comma field by ParseAction and passed to SpawnEntity.Action for
        /// the spawn, attack and animation commands.
        /// </summary>
        private string option;
        private TriggerCommand dropType;
        /// <summary>
        /// The amount a Drop pickup carries; ParseCommand uses 100 when the text gives no ".value"
        /// suffix.
        /// </summary>
        private int dropValue;

        private string levelName;
        private string roomName;
        /// <summary>
        /// The target entity name for LevelTeleport; CutScene and Die store their name text here
        /// without looking it up.
        /// </summary>
        private string entityName;

        /// <summary>
        /// The setter only swaps the command, so targets resolved by an earlier parse stay as they
        /// were.
        /// </summary>
        public TriggerCommand TargetCommand
        {
            get
            {
                return targetCommand;
            }
            set
            {
                targetCommand = value;
            }
        }

        public WeaponBase.WeaponType WeaponType
        {
            get
            {
                return weaponType;
            }
        }

        public bool Tripped
        {
            get
            {
                return tripped;
            }
            set
            {
                tripped = value;
            }
        }

        public float Timer
        {
            get
            {
                return timer;
            }
            set
            {
                timer = value;
            }
        }

        public string Option
        {
            get
            {
                return option;
            }
            set
            {
                option = value;
            }
        }

        public TriggerCommand DropType
        {
            get
            {
                return dropType;
            }
            set
            {
                dropType = value;
            }
        }

        public Vector3 MinPos
        {
            set
            {
                minPos = value;
            }
        }
        
        public Vector3 MaxPos
        {
            set
            {
                maxPos = value;
            }
        }

        public TriggerMode Mode
        {
            get
            {
                return mode;
            }
        }

        /// <summary>
        /// Lower-cases the input, so matching ignores case; "SetFlag" and "setflag" both give Set.
        /// Several aliases share one value: endgame/gamecompleted, gotostart/start, gotoend/stop
        /// and checkpoint/SetCheckPoint. Any other text gives Unknown, which ParseCommand then
        /// treats as a model name lookup. Null input throws NullReferenceException at ToLower.
        /// </summary>
        private TriggerCommand getCommand(string str)
        {
            TriggerCommand cmd;
            switch (str.ToLower())
            {
                case "setflag":
                    cmd = TriggerCommand.Set;
                    break;
                case "clearflag":
                    cmd = TriggerCommand.Clear;
                    break;
                case "enable":
                    cmd = TriggerCommand.Enable;
                    break;
                case "disable":
                    cmd = TriggerCommand.Disable;
                    break;
                case "playsound":
                    cmd = TriggerCommand.PlaySound;
                    break;
                case "stopsound":
                    cmd = TriggerCommand.StopSound;
                    break;
                case "reset":
                    cmd = TriggerCommand.Reset;
                    break;
                case "enablehint":
                    cmd = TriggerCommand.EnableHint;
                    break;
                case "open":
                    cmd = TriggerCommand.Open;
                    break;
                case "gamecompleted":
                    cmd = TriggerCommand.GameCompleted;
                    break;
                case "endgame":
                    cmd = TriggerCommand.GameCompleted;
                    break;
                case "setopen":
                    cmd = TriggerCommand.SetOpen;
                    break;
                case "resettimer":
                    cmd = TriggerCommand.ResetTimer;
                    break;
                case "close":
                    cmd = TriggerCommand.Close;
                    break;
                case "lock":
                    cmd = TriggerCommand.Lock;
                    break;
                case "unlock":
                    cmd = TriggerCommand.Unlock;
                    break;
                case "start":
                    cmd = TriggerCommand.Start;
                    break;
                case "gotostart":
                    cmd = TriggerCommand.Start;
                    break;
                case "forcestart":
                    cmd = TriggerCommand.ForceStart;
                    break;
                case "stop":
                    cmd = TriggerCommand.Stop;
                    break;
                case "gotoend":
                    cmd = TriggerCommand.Stop;
                    break;
                case "die":
                    cmd = TriggerCommand.Die;
                    break;
                case "forcestop":
                    cmd = TriggerCommand.ForceStop;
                    break;
                case "run":
                    cmd = TriggerCommand.Run;
                    break;
                case "deploy":
                    cmd = TriggerCommand.Deploy;
                    break;
                case "addhealth":
                    cmd = TriggerCommand.Health;
                    break;
                case "addmoney":
                    cmd = TriggerCommand.Money;
                    break;
                case "addkey":
                    cmd = TriggerCommand.Key;
                    break;
                case "addgrenade":
                    cmd = TriggerCommand.Grenade;
                    break;
                case "addammo":
                    cmd = TriggerCommand.Ammo;
                    break;
                case "addbolt":
                    cmd = TriggerCommand.Bolt;
                    break;
                case "addsoul":
                    cmd = TriggerCommand.Soul;
                    break;
                case "addmissle":
                    cmd = TriggerCommand.Missle;
                    break;
                case "ammoupgrade":
                    cmd = TriggerCommand.AmmoUpgrade;
                    break;
                case "missleupgrade":
                    cmd = TriggerCommand.MissleUpgrade;
                    break;
                case "addenergy":
                    cmd = TriggerCommand.Energy;
                    break;
                case "addweapon":
                    cmd = TriggerCommand.Weapon;
                    break;
                case "climb":
                    cmd = TriggerCommand.Climb;
                    break;
                case "climbduck":
                    cmd = TriggerCommand.ClimbDuck;
                    break;
                case "cutscene":
                    cmd = TriggerCommand.CutScene;
                    break;
                case "crouch":
                    cmd = TriggerCommand.Crouch;
                    break;
                case "hidden":
                    cmd = TriggerCommand.Hidden;
                    break;
                case "hide":
                    cmd = TriggerCommand.Hide;
                    break;
                case "spawn":
                    cmd = TriggerCommand.Spawn;
                    break;
                case "attack":
                    cmd = TriggerCommand.Attack;
                    break;
                case "setanimation":
                    cmd = TriggerCommand.SetAnimation;
                    break;
                case "setloopanimation":
                    cmd = TriggerCommand.SetLoopAnimation;
                    break;
                case "save":
                    cmd = TriggerCommand.Save;
                    break;
                case "display":
                    cmd = TriggerCommand.Display;
                    break;
                case "drop":
                    cmd = TriggerCommand.Drop;
                    break;
                case "clearsave":
                    cmd = TriggerCommand.ClearSave;
                    break;
                case "teleport":
                    cmd = TriggerCommand.Teleport;
                    break;
                case "rain":
                    cmd = TriggerCommand.Rain;
                    break;
                case "levelteleport":
                    cmd = TriggerCommand.LevelTeleport;
                    break;
                case "checkpoint":
                    cmd = TriggerCommand.SetCheckPoint;
                    break;
                case "restoreplayers":
                    cmd = TriggerCommand.RestorePlayers;
                    break;
                case "controllerstart":
                    cmd = TriggerCommand.ControllerStart;
                    break;
                case "add":
                    cmd = TriggerCommand.AddCounter;
                    break;
                case "subtract":
                    cmd = TriggerCommand.SubtractCounter;
                    break;
                default:
                    cmd = TriggerCommand.Unknown;
                    break;
            }
            return cmd;
        }

        /// <summary>
        /// The only overload that stores the manager; it sets no target, so it suits commands that
        /// need none.
        /// </summary>
        public void SetCommand(TriggerCommand command, GameMgr room, TriggerMode mode,
                               FlagOp flagop, int flagid)
        {
            this.flagop = flagop;
            this.flagid = flagid;
            targetCommand = command;
            this.mode = mode;
            this.room = room;
        }

        /// <summary>
        /// Puts the amount into health for the numeric pickup commands; the room argument is
        /// ignored.
        /// </summary>
        public void SetCommand(TriggerCommand command, int value, GameMgr room, TriggerMode mode,
                               FlagOp flagop, int flagid)
        {
            health = value;
            this.mode = mode;
            this.flagop = flagop;
            this.flagid = flagid;
            targetCommand = command;
        }

        /// <summary>
        /// The door overload; doorIndex picks which part of the door the player RunAction drives.
        /// </summary>
        public void SetCommand(TriggerCommand command, BaseDoor door, int doorIndex, GameMgr room, TriggerMode mode,
            FlagOp flagop, int flagid)
        {
            targetModel = door;
            doorModelIndex = doorIndex;
            this.flagop = flagop;
            this.flagid = flagid;
            this.mode = mode;
            targetCommand = command;
        }

        /// <summary>
        /// The weapon type is kept only for Weapon commands; for any other command the value is
        /// dropped.
        /// </summary>
        public void SetCommand(TriggerCommand command, WeaponBase.WeaponType value, GameMgr room, TriggerMode mode,
            FlagOp flagop, int flagid)
        {
            if (command == TriggerCommand.Weapon)
            {
                weaponType = value;
            }
            this.mode = mode;
            this.flagop = flagop;
            this.flagid = flagid;
            targetCommand = command;
        }

        /// <summary>
        /// value has two roles: it is always the drop amount, and when type is Weapon it is also
        /// cast to the weapon enum. For example, a type of Weapon with value 2 stores weapon type 2
        /// and dropValue 2.
        /// </summary>
        public void SetDrop(TriggerCommand command, TriggerCommand type, int value, GameMgr room, TriggerMode mode,
            FlagOp flagop, int flagid)
        {
            dropType = type;
            if (type == TriggerCommand.Weapon)
            {
                weaponType = (WeaponBase.WeaponType)value;
            }
            dropValue = value;
            this.mode = mode;
            this.flagop = flagop;
            this.flagid = flagid;
            targetCommand = command;
        }

        /// <summary>
        /// Clears only the one-shot latch; the command, targets and amounts stay as they are.
        /// </summary>
        public void Reset()
        {
            tripped = false;
        }

        /// <summary>
        /// Per-instance list of candidate weapon types that NewDropWeapon builds and picks from.
        /// </summary>
        private WeaponBase.WeaponType[] weaponIndex = new WeaponBase.WeaponType[12];

        /// <summary>
        /// Static, so every TriggerAction shares it. It marks which candidate indexes have already
        /// been handed out, so successive drops rotate through them.
        /// </summary>
        private static bool[] WeaponFlags = new bool[12];

        private bool WeaponEnabled(WeaponBase.WeaponType type, GameMgr room)
        {
            return false;
        }

        /// <summary>
        /// Worked example: with max 3 and flags [true, false, false], index 0 is taken, so the loop
        /// checks 0 and then 1, marks 1 and returns 1. index must be below both max and the array
        /// length of 12.
        /// </summary>
        private static int TrackWeapons(int index, int max)
        {
            // Keeps track of used weapons and returns the next index number and cycles
            // through used indexes.
            if (!WeaponFlags[index])
            {
                WeaponFlags[index] = true;
                return index;
            }
            else
            {
                for (int i = 0; i < max; i++)
                {
                    // Wraps with % max, so a search that starts at index 2 with max 3 looks at 2,
                    // 0 and 1 in that order.
                    if (!WeaponFlags[(index + i) % max])
                    {
                        WeaponFlags[(index + i) % max] = true;
                        return (index + i) % max;
                    }
                }
                // Every index below max is in use, so the flags are cleared and a new cycle starts
                // with the requested index.
                for (int i = 0; i < max; i++)
                {
                    WeaponFlags[i] = false;
                }
                WeaponFlags[index] = true;
                return index;
            }
        }

        /// <summary>
        /// Builds a list that starts with Pistol and adds each further weapon WeaponEnabled
        /// accepts. It then picks a slot through TrackWeapons, so repeated drops rotate through the
        /// list.
        /// </summary>
        public void NewDropWeapon(int value, GameMgr room)
        {
            int max = 1;
            weaponIndex[0] = WeaponBase.WeaponType.Pistol;
            if (WeaponEnabled(WeaponBase.WeaponType.Rifle, room))
            {
                weaponIndex[max++] = WeaponBase.WeaponType.Rifle;
            }
            if (WeaponEnabled(WeaponBase.WeaponType.ShotGun, room))
            {
                weaponIndex[max++] = WeaponBase.WeaponType.ShotGun;
            }
            if (WeaponEnabled(WeaponBase.WeaponType.Crossbow, room))
            {
                weaponIndex[max++] = WeaponBase.WeaponType.Crossbow;
            }
            // Reduces value into range first; for example, value 7 with max 3 gives slot 1. value
            // must not be negative, because C# % keeps the sign of the left operand.
            value = TrackWeapons(value % max, max);
            weaponType = weaponIndex[value];
        }


        /// <summary>
        /// Plain model overload, used for door or platform targets passed in directly.
        /// </summary>
        public void SetCommand(TriggerCommand command, BaseModel value, GameMgr room, TriggerMode mode,
                               FlagOp flagop, int flagid)
        {
            targetModel = value;
            this.mode = mode;
            this.flagop = flagop;
            this.flagid = flagid;
            // Setting model
            targetCommand = command;
        }

        /// <summary>
        /// Wraps one enemy in a fresh list, so the player Spawn branch spawns just this enemy, at
        /// list index 0.
        /// </summary>
        public void SetCommand(TriggerCommand command, CollisionModel value, GameMgr room, TriggerMode mode,
                               FlagOp flagop, int flagid)
        {
            targetEnemy = value;
            targetEnemies = new List<CollisionModel>();
            targetEnemies.Add(value);
            this.mode = mode;
            this.flagop = flagop;
            this.flagid = flagid;
            // Setting model
            targetCommand = command;
        }

        /// <summary>
        /// Expects the text "model,command[,option[,timer]]" and needs at least two fields, or
        /// parameters[1] throws IndexOutOfRangeException. For "door1,open,,2.5" the result is
        /// command Open on model door1, with Option left unset and Timer 2.5. Mode is Contains and
        /// the flag operation is FlagIgnore, so the flag gate in the player RunAction lets it
        /// through.
        /// </summary>
        public static TriggerAction ParseAction(string command, GameMgr gameMgr)
        {
            string[] parameters = command.Split(',');
            TriggerAction actn = new TriggerAction();
            actn.ParseCommand(parameters[1], parameters[0], gameMgr,
                TriggerMode.Contains, FlagOp.FlagIgnore, 0);
            // An empty third field leaves Option at its previous value, null for a new action.
            if (parameters.Length > 2 && parameters[2] != "")
            {
                actn.Option = parameters[2];
            }
            if (parameters.Length > 3 && parameters[3] != "")
            {
                actn.Timer = BSPConvert.ToSingle(parameters[3]);
            }
            return actn;
        }

        /// <summary>
        /// Resolves the command first, then reads modelName in the way that command needs: as a
        /// flag number, a direction word, an entity or model name, an amount, or dotted "key.value"
        /// text. Enable, Disable, PlaySound, StopSound, EnableHint and Reset throw
        /// ArgumentException when their entity is missing. The other lookups store whatever the
        /// manager returns, which may be null.
        /// </summary>
        public void ParseCommand(string command, string modelName, GameMgr room, TriggerMode mode, 
            FlagOp flagop, int flagid)
        {
            this.flagop = flagop;
            this.flagid = flagid;
            this.mode = mode;
            // Must come first, because every branch below tests the resolved command.
            targetCommand = getCommand(command);
            if ((targetCommand == TriggerCommand.Set) || (targetCommand == TriggerCommand.Clear))
            {
                this.flagid = BSPConvert.ToInt32(modelName);
            }
            else if ((targetCommand == TriggerCommand.Climb) || (targetCommand == TriggerCommand.ClimbDuck)
                || (targetCommand == TriggerCommand.Crouch) ||(targetCommand == TriggerCommand.Hidden))
            {
                // Compared without regard to case; any text other than "left", "right" included,
                // gives direction 1.
                if (modelName.ToLower() == "left")
                {
                    direction = -1;
                }
                else
                {
                    direction = 1;
                }
            }
            else if ((targetCommand == TriggerCommand.Enable) || (targetCommand == TriggerCommand.Disable))
            {
                this.targetEntity = room.GetEntity(modelName);
                if (targetEntity == null)
                {
                    throw new ArgumentException(string.Format("Asset '{0}' not found", modelName));
                }
            }
            else if ((targetCommand == TriggerCommand.PlaySound) || (targetCommand == TriggerCommand.StopSound))
            {
                this.targetEntity = room.GetEntity(modelName);
                if (targetEntity == null)
                {
                    throw new ArgumentException(string.Format("Asset '{0}' not found", modelName));
                }
            }
            else if (targetCommand == TriggerCommand.EnableHint)
            {
                this.targetEntity = room.GetEntity(modelName);
                if (targetEntity == null)
                {
                    throw new ArgumentException(string.Format("Asset '{0}' not found", modelName));
                }

            }
            else if (targetCommand == TriggerCommand.Reset)
            {
                this.targetEntity = room.GetEntity(modelName);
                if (targetEntity == null)
                {
                    throw new ArgumentException(string.Format("Asset '{0}' not found", modelName));
                }

            }
            else if (targetCommand == TriggerCommand.Health)
            {
                health = BSPConvert.ToInt32(modelName);
            }
            else if (targetCommand == TriggerCommand.GameCompleted)
            {
                health = 0;
            }
            else if (targetCommand == TriggerCommand.Money)
            {
                health = BSPConvert.ToInt32(modelName);
            }
            else if (targetCommand == TriggerCommand.Key)
            {
                // Key is stored as a model, and RunAction applies it only if that model is a door.
                this.targetModel = room.GetModel(modelName);
            }
            else if (targetCommand == TriggerCommand.Grenade)
            {
                health = BSPConvert.ToInt32(modelName);
            }
            else if (targetCommand == TriggerCommand.Missle)
            {
                health = BSPConvert.ToInt32(modelName);
            }
            else if (targetCommand == TriggerCommand.Weapon)
            {
                this.weaponType = WeaponBase.getWeaponType(modelName);
            }
            else if (targetCommand == TriggerCommand.Energy)
            {
                health = BSPConvert.ToInt32(modelName);
            }
            else if (targetCommand == TriggerCommand.Ammo)
            {
                health = BSPConvert.ToInt32(modelName);
            }
            else if (targetCommand == TriggerCommand.Bolt)
            {
                health = BSPConvert.ToInt32(modelName);
            }
            else if (targetCommand == TriggerCommand.Soul)
            {
                health = BSPConvert.ToInt32(modelName);
            }
            else if ((targetCommand == TriggerCommand.CutScene) || (targetCommand == TriggerCommand.Die))
            {
                entityName = modelName;
            }
            else if ((targetCommand == TriggerCommand.AddCounter) || (targetCommand == TriggerCommand.SubtractCounter))
            {
                this.targetEntity = room.GetEntity(modelName);
            }
            else if (targetCommand == TriggerCommand.Drop)
            {
                // Reads "key.value". For example, "addhealth.25" gives dropType Health and
                // dropValue 25, while "addmoney" gives Money with 100. A dot at position 0 fails
                // index > 0, so the whole text goes to getCommand.
                int index;
                index = modelName.IndexOf(".");
                if (index > 0)
                {
                    string key = modelName.Substring(0, index);
                    string value = modelName.Substring(index + 1, modelName.Length - index - 1);
                    this.dropType = this.getCommand(key);
                    this.dropValue = BSPConvert.ToInt32(value);
                }
                else
                {
                    this.dropType = this.getCommand(modelName);
                    this.dropValue = 100;
                }
            }
            else if ((targetCommand == TriggerCommand.Deploy) || (targetCommand == TriggerCommand.Hide))
            {
                // The enemy these commands act on comes only from the CollisionModel overload of
                // SetCommand.
                targetEnemy = null;
            }
            else if ((targetCommand == TriggerCommand.Spawn) || (targetCommand == TriggerCommand.Attack)
                || (targetCommand == TriggerCommand.SetAnimation) || (targetCommand == TriggerCommand.SetLoopAnimation) ||
                (targetCommand == TriggerCommand.Save) || (targetCommand == TriggerCommand.Display))
            {
                // Looked up with no null check, so a missing name leaves targetEntity null.
                this.targetEntity = room.GetEntity(modelName);
            }
            else if (targetCommand == TriggerCommand.ControllerStart)
            {
            }
            else if (targetCommand == TriggerCommand.Rain)
            {
            }
            else if (targetCommand == TriggerCommand.Teleport)
            {
                this.targetEntity = room.GetEntity(modelName);
            }
            else if (targetCommand == TriggerCommand.LevelTeleport)
            {
                // Reads "level.room.entity" or "room.entity". For example, "lvl2.hall.start" gives
                // levelName lvl2, roomName hall and entityName start; "hall.start" fails the first
                // test because the second IndexOf returns -1.
                int index1;
                int index2;
                index1 = modelName.IndexOf(".");
                index2 = modelName.IndexOf(".", index1 + 1);
                if (index1 > 0 && index2 > 0)
                {
                    this.levelName = modelName.Substring(0, index1);
                    this.roomName = modelName.Substring(index1 + 1, index2 - index1 - 1);
                    this.entityName = modelName.Substring(index2 + 1, modelName.Length - index2 - 1);
                }
                else if (index1 > 0)
                {
                    this.roomName = modelName.Substring(0, index1);
                    this.entityName = modelName.Substring(index1 + 1, modelName.Length - index1 - 1);
                }
                else
                {
                    // Reached when there is no dot at all, or when the text starts with one.
                    throw (new System.InvalidOperationException("Illegal teleport operation"));
                }
            }
            else
            {
                // Any other command, Unknown included, treats the name as a model. Open, Close,
                // Lock, Start, Stop and the upgrade commands resolve their targets here.
                this.targetModel = room.GetModel(modelName);
            }
        }

        public void AddMessage(string value, GameMgr room, TriggerMode mode, FlagOp flagop, int flagid)
        {
            targetCommand = TriggerCommand.Message;
            this.mode = mode;
            this.message = value;
            this.flagop = flagop;
            this.flagid = flagid;
        }

        /// <summary>
        /// Splits the text at each '*'. For example, "a*b*c" adds "a", "b" and "c" to popupMessages
        /// and leaves message as "c". A trailing '*' adds an empty last segment.
        /// </summary>
        public void AddPopup(string value, GameMgr room, TriggerMode mode, FlagOp flagop, int flagid)
        {
            targetCommand = TriggerCommand.Popup;
            this.mode = mode;
            int index;
            while ((index = value.IndexOf("*")) >= 0)
            {
                string msg = value.Substring(0, index);
                this.popupMessages.Add(msg);
                value = value.Substring(index + 1, value.Length - index - 1);
            }
            this.popupMessages.Add(value);
            this.message = value;
            this.flagop = flagop;
            this.flagid = flagid;
        }

        public void ClearPopup(GameMgr room, TriggerMode mode, FlagOp flagop, int flagid)
        {
            targetCommand = TriggerCommand.ClearPopup;
            this.mode = mode;
            this.flagop = flagop;
            this.flagid = flagid;
        }

        /// <summary>
        /// Runs with no flag, playerFlag or tripped gate, except for Display. Door calls get index
        /// 0 and origin positions. It returns true, except for the spawn, attack and animation
        /// commands, which return SpawnEntity.Action's result.
        /// </summary>
        public bool RunAction(Vector3 location, GameMgr room)
        {
            switch (targetCommand)
            {
                case TriggerCommand.Drop:
                    // Drops a pickup at the given location using dropType and dropValue;
                    // weaponType matters only for weapon drops.
                    room.AddPickup(dropType, dropValue, weaponType, location);
                    break;
                case TriggerCommand.Die:
                    // Acts on player slot 0, if that slot is filled.
                    if (room.player[0] != null)
                    {
                        room.player[0].Kill();
                    }
                    break;
                case TriggerCommand.Set:
                case TriggerCommand.Clear:
                    break;
                case TriggerCommand.AddCounter:
                    {
                        // AddCounter accepts both counter and squad-timer entities, while
                        // SubtractCounter below casts straight to MathCounter.
                        if (targetEntity.EntityType == EntityTypes.CounterEntity)
                        {
                            ((MathCounter)targetEntity).Add();
                        }
                        if (targetEntity.EntityType == EntityTypes.SquadTimer)
                        {
                            ((SquadTimer)targetEntity).Add();
                        }
                    }
                    break;
                case TriggerCommand.SubtractCounter:
                    {
                        ((MathCounter)targetEntity).Subtract();
                    }
                    break;
                case TriggerCommand.Save:
                    {
                        // Unlike the player path, this Save has no tripped latch, so it saves
                        // every time it runs.
                        if (targetEntity.EntityType == EntityTypes.AutoSaveEntity)
                        {
                            ((LogicAutoSave)targetEntity).Save();
                        }

                    }
                    break;
                case TriggerCommand.Display:
                    {
                        // One-shot: the latch is set even when the entity is not a GameText, so it
                        // never tries again until Reset.
                        if (!tripped)
                        {
                            if (targetEntity.EntityType == EntityTypes.GameText)
                            {
                                ((GameText)targetEntity).Display();
                            }
                            tripped = true;
                        }
                    }
                    break;
                case TriggerCommand.Enable:
                    {
                        ((LevelEntity)targetEntity).Enable();
                    }
                    break;
                case TriggerCommand.PlaySound:
                    {
                        ((SoundEntity)targetEntity).PlaySound();
                    }
                    break;
                case TriggerCommand.StopSound:
                    {
                        ((SoundEntity)targetEntity).StopSound();
                    }
                    break;
                case TriggerCommand.Reset:
                    {
                        // Only spawners and switches are reset here; any other entity type is
                        // ignored.
                        if (targetEntity.EntityType == EntityTypes.SpawnerEntity)
                        {
                            ((EnemySpawner)targetEntity).ResetSpawner();
                            
                        }
                        if (targetEntity.EntityType == EntityTypes.SwitchEntity)
                        {
                            ((GameSwitch)targetEntity).Reset();

                        }
                    }
                    break;
                case TriggerCommand.EnableHint:
                    {
                        ((HintNode)targetEntity).Enabled = true;
                    }
                    break;
                case TriggerCommand.Spawn:
                case TriggerCommand.Attack:
                case TriggerCommand.SetAnimation:
                case TriggerCommand.SetLoopAnimation:
                    {
                        // Returns early, so the result comes from the entity and not from the
                        // final true.
                        return ((SpawnEntity)targetEntity).Action(targetCommand, option);
                    }
                case TriggerCommand.Disable:
                    {
                        ((LevelEntity)targetEntity).Disable();
                    }
                    break;
                case TriggerCommand.ControllerStart:
                case TriggerCommand.RoomTrigger:
                    // Not level relevant
                    break;
                case TriggerCommand.CutScene:
                    break;
                default:
                    {
                        // A door target takes the door commands; any other non-null model takes
                        // the platform commands; a null model does nothing.
                        if (targetModel != null && targetModel.GetModelType() == BaseModel.ModelType.Door)
                        {
                            BaseDoor tmpDoor = (BaseDoor)targetModel;
                            switch (targetCommand)
                            {
                                case TriggerCommand.SetOpen:
                                    tmpDoor.RunSetOpen(0);
                                    break;
                                case TriggerCommand.Open:
                                    tmpDoor.RunOpen(0, Vector3.Zero);
                                    break;
                                case TriggerCommand.Close:
                                    tmpDoor.RunClose(0);
                                    break;
                                case TriggerCommand.Lock:
                                    tmpDoor.RunLock(0);
                                    break;
                                case TriggerCommand.Key:
                                    // A key added this way passes the origin in place of a player
                                    // position.
                                    tmpDoor.AddKey(Vector3.Zero);
                                    break;
                                case TriggerCommand.Unlock:
                                    tmpDoor.RunUnlock(0);
                                    break;
                                case TriggerCommand.ResetTimer:
                                    tmpDoor.ResetTimer(0, Vector3.Zero);
                                    break;
                            }
                        }
                        else if (targetModel != null)
                        {
                            switch (targetCommand)
                            {
                                case TriggerCommand.Run:
                                    break;
                                case TriggerCommand.Start:
                                    if (targetModel != null && targetModel.GetModelType() == BaseModel.ModelType.Platform)
                                    {
                                        ((Platform)targetModel).RunStart(false, false);
                                    }
                                    break;
                                case TriggerCommand.ForceStart:
                                    if (targetModel.GetModelType() == BaseModel.ModelType.Platform)
                                    {
                                        ((Platform)targetModel).RunStart(true, false);
                                    }
                                    break;
                                case TriggerCommand.Stop:
                                    if (targetModel != null && targetModel.GetModelType() == BaseModel.ModelType.Platform)
                                    {
                                        ((Platform)targetModel).RunStop(false, false);
                                    }
                                    break;
                                case TriggerCommand.ForceStop:
                                    if (targetModel.GetModelType() == BaseModel.ModelType.Platform)
                                    {
                                        ((Platform)targetModel).RunStop(true, false);
                                    }
                                    break;
                            }
                        }
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// The flag gate comes first. With a player and playerFlag true, FlagSet and FlagClear are
        /// refused unless god mode is on; otherwise only FlagIgnore goes ahead. After that the
        /// first matching branch runs. Branches guarded by playerFlag use the player directly, so
        /// they need a non-null player. The result is false when a pickup finds the player at its
        /// maximum, when the weapon is already owned, or when a door will not open; otherwise it is
        /// true.
        /// </summary>
        public bool RunAction(GameMgr room, PlayerModel player, bool playerFlag)
        {
            if (playerFlag && (player != null))
            {
                if ((this.flagop == FlagOp.FlagSet) && !GameSettings.GodMode)
                {
                    return false;
                }
                else if ((this.flagop == FlagOp.FlagClear) && !GameSettings.GodMode)
                {
                    return false;
                }
            }
            else
            {
                // Covers both playerFlag false and a null player, so FlagIgnore is the only
                // operation that goes ahead here.
                if (this.flagop != FlagOp.FlagIgnore)
                {
                    return false;
                }
            }

            // A Set from a player returns at once, before any other branch.
            if (playerFlag && (player != null) && (targetCommand == TriggerCommand.Set))
            {
                return true;
            }
            // Needs only a player, not playerFlag.
            if ((targetCommand == TriggerCommand.Die) && (player != null))
            {
                player.Kill();
            }
            else if (playerFlag && (targetCommand == TriggerCommand.Deploy))
            {
                this.targetEnemy.Deploy();
            }
            else if (playerFlag && (targetCommand == TriggerCommand.Crouch))
            {
                // Crouching also hides the player.
                player.CrouchFlag = true;
                player.HiddenFlag = true;
            }
            else if (!tripped && playerFlag && (targetCommand == TriggerCommand.Save))
            {
                if (targetEntity != null && targetEntity.EntityType == EntityTypes.AutoSaveEntity)
                {
                    ((LogicAutoSave)targetEntity).Save();
                }
                tripped = true;
            }
            else if (!tripped && playerFlag && (targetCommand == TriggerCommand.Display))
            {
                if (targetEntity != null && targetEntity.EntityType == EntityTypes.GameText)
                {
                    ((GameText)targetEntity).Display();
                }
                tripped = true;
            }

            else if (playerFlag && (targetCommand == TriggerCommand.Hidden))
            {
                player.HiddenFlag = true;
            }
            else if ((playerFlag && (targetCommand == TriggerCommand.Climb))
              || (playerFlag && (targetCommand == TriggerCommand.ClimbDuck)))
            {
                // Climbs only when the player faces the trigger's direction. Facing 1 climbs to
                // the max X edge and -1 to the min X edge, both at the top Y. For example, with
                // min (10,0), max (50,80) and direction -1, the call is StartClimb(10, 80,
                // command).
                if (player.direction == this.direction)
                {
                    if (this.direction == 1)
                    {
                        player.StartClimb(maxPos.X, maxPos.Y, targetCommand);
                    }
                    else
                    {
                        player.StartClimb(minPos.X, maxPos.Y, targetCommand);
                    }
                }
            }

            else if ((playerFlag && (targetCommand == TriggerCommand.Enable)))
            {
                ((LevelEntity)targetEntity).Enable();

            }
            else if ((playerFlag && (targetCommand == TriggerCommand.Disable)))
            {
                ((LevelEntity)targetEntity).Disable();

            }
            else if ((playerFlag && (targetCommand == TriggerCommand.Reset)))
            {
                // Any entity that is neither a scripted player nor a switch is cast to
                // EnemySpawner.
                if (targetEntity.EntityType == EntityTypes.ScriptedPlayer)
                {
                    ((ScriptedPlayer)targetEntity).Reset();
                }
                else if (targetEntity.EntityType == EntityTypes.SwitchEntity)
                {
                    ((GameSwitch)targetEntity).Reset();
                }
                else
                {
                    ((EnemySpawner)targetEntity).ResetSpawner();
                }

            }
            else if ((playerFlag && (targetCommand == TriggerCommand.Health)))
            {
                // Refused when the player is already full, so the pickup is not spent; the same
                // pattern holds for grenades, missiles, energy and each ammo type.
                if (player.HasMaxHealth)
                {
                    return false;
                }
                player.AddHealth(health, true);
            }


            else if ((playerFlag && (targetCommand == TriggerCommand.Money)))
            {
                // Money has no cap check, so this branch always returns true.
                player.AddMoney(health, true);
            }

            else if ((playerFlag && (targetCommand == TriggerCommand.Grenade)))
            {
                if (player.HasMaxGrenades)
                {
                    return false;
                }
                player.AddGrenades(health, true);
            }

            else if ((playerFlag && (targetCommand == TriggerCommand.Missle)))
            {
                if (player.HasMaxMissles)
                {
                    return false;
                }
                player.AddMissles(health);
            }


            else if ((playerFlag && (targetCommand == TriggerCommand.Energy)))
            {
                if (player.HasMaxEnergy)
                {
                    return false;
                }

                player.AddEnergy(health);
            }

            else if ((playerFlag && (targetCommand == TriggerCommand.Ammo)))
            {
                // Plain ammo always goes to the Rifle, Bolt to the Crossbow and Soul to the Circle
                // weapon.
                if (player.HasMaxAmmo(WeaponBase.WeaponType.Rifle))
                {
                    return false;
                }

                player.AddAmmo(WeaponBase.WeaponType.Rifle, health, true);
            }


            else if ((playerFlag && (targetCommand == TriggerCommand.Bolt)))
            {
                if (player.HasMaxAmmo(WeaponBase.WeaponType.Crossbow))
                {
                    return false;
                }

                player.AddAmmo(WeaponBase.WeaponType.Crossbow, health, true);
            }

            else if ((playerFlag && (targetCommand == TriggerCommand.Soul)))
            {
                if (player.HasMaxAmmo(WeaponBase.WeaponType.Circle))
                {
                    return false;
                }
                player.AddAmmo(WeaponBase.WeaponType.Circle, health, true);
            }

            else if ((playerFlag && (targetCommand == TriggerCommand.AmmoUpgrade)))
            {
                player.AddAmmoUpgrade(health);
            }

            else if ((playerFlag && (targetCommand == TriggerCommand.MissleUpgrade)))
            {
                player.AddMissleUpgrade(health);
            }

            else if ((playerFlag && (targetCommand == TriggerCommand.Weapon)))
            {
                // -1 means the player lacks the weapon, so it is added; if the weapon is already
                // owned the result is false.
                if (player.CheckWeapon(weaponType) == -1)
                {
                    player.AddWeapon(weaponType);
                    return true;
                }
                else
                {
                    return false;
                }
            }




            else if ((playerFlag && (targetCommand == TriggerCommand.Hide)))
            {
                this.targetEnemy.Hide();
            }
            else if (targetCommand == TriggerCommand.ControllerStart)
            {
                // Not used by player trigger
            }
            else if (!tripped && playerFlag && (targetCommand == TriggerCommand.CutScene))
            {
            }
            else if ((targetCommand == TriggerCommand.AddCounter))
            {
                // Counter commands run without playerFlag, so they are the same for player and
                // non-player calls.
                if (targetEntity.EntityType == EntityTypes.CounterEntity)
                {
                    ((MathCounter)targetEntity).Add();
                }
                if (targetEntity.EntityType == EntityTypes.SquadTimer)
                {
                    ((SquadTimer)targetEntity).Add();
                }
            }
            else if ((targetCommand == TriggerCommand.SubtractCounter))
            {
                ((MathCounter)targetEntity).Subtract();
            }
            else if (playerFlag && (targetCommand == TriggerCommand.Spawn) && !tripped)
            {
                // Each enemy gets its list index as its spawn slot, and the whole group spawns
                // once per latch.
                if (targetEnemies != null)
                {
                    for (int i = 0; i < targetEnemies.Count; i++)
                    {
                        targetEnemies[i].Spawn(i);
                    }
                }
                tripped = true;
            }
            else if (playerFlag && (targetCommand == TriggerCommand.Clear))
            {
                return true;
            }
            else if ((targetCommand == TriggerCommand.Message) && playerFlag && !tripped)
            {
            }
            else if ((targetCommand == TriggerCommand.Popup) && playerFlag && !tripped)
            {
            }
            else if (playerFlag && (targetCommand == TriggerCommand.ClearPopup))
            {
            }
            else if ((targetCommand == TriggerCommand.SetCheckPoint) && !tripped)
            {
            }
            else if (targetCommand == TriggerCommand.GameCompleted)
            {
                // Switches the game into the Completing state.
                room.Game.SetGameState(AbductedGame.GameStates.Completing, 0, true);
            }
            else if (targetCommand == TriggerCommand.LevelTeleport)
            {
                // Moves to roomName at entityName; levelName is not passed.
                room.ChangeLevel(roomName, entityName, 1);
            }
            else if ((targetCommand == TriggerCommand.RestorePlayers) || targetCommand == TriggerCommand.ControllerStart )
            {
            }
            else if (targetCommand == TriggerCommand.Rain)
            {
                // Turns on rain drawing in the manager.
                room.drawRain = true;
            }
            else if (playerFlag && (targetCommand == TriggerCommand.Teleport))
            {
                if (targetEntity !=null)
                {

                    Vector3 pos = player.Position;
                    pos = targetEntity.Position;
                    // Keeps the target's X and Y but always sets depth to -256.
                    pos.Z = -256f;
                    player.SetPosition(pos);
                }
            
            }   
            else
            {
                // The fallback for door and platform commands, which uses the stored door index
                // and the player's position.
                if (targetModel != null && targetModel.GetModelType() == BaseModel.ModelType.Door)
                {
                    BaseDoor tmpDoor = (BaseDoor)targetModel;
                    switch (targetCommand)
                    {
                        case TriggerCommand.SetOpen:
                            tmpDoor.RunSetOpen(doorModelIndex);
                            break;
                        case TriggerCommand.Open:
                            // A refused open is reported as false.
                            if (!tmpDoor.RunOpen(doorModelIndex, player.Position))
                            {
                                return false;
                            }
                            break;
                        case TriggerCommand.Close:
                            tmpDoor.RunClose(doorModelIndex);
                            break;
                        case TriggerCommand.Lock:
                            tmpDoor.RunLock(doorModelIndex);
                            break;
                        case TriggerCommand.Unlock:
                            tmpDoor.RunUnlock(doorModelIndex);
                            break;
                        case TriggerCommand.ResetTimer:
                            tmpDoor.ResetTimer(doorModelIndex, player.Position);
                            break;
                        case TriggerCommand.Key:
                            tmpDoor.AddKey(player.Position);
                            break;
                    }
                }
                else if (targetModel != null && targetModel.GetModelType() == BaseModel.ModelType.Platform)
                {
                    Platform tmpPlatform = (Platform)targetModel;
                    switch (targetCommand)
                    {
                        case TriggerCommand.Run:
                            break;
                        case TriggerCommand.Start:
                            tmpPlatform.RunStart(false, false);
                            break;
                        case TriggerCommand.Stop:
                            tmpPlatform.RunStop(false, false);
                            break;
                        case TriggerCommand.ForceStart:
                            tmpPlatform.RunStart(true, false);
                            break;
                        case TriggerCommand.ForceStop:
                            tmpPlatform.RunStop(true, false);
                            break;
                    }
                }
            }


            // Reached by every branch that did not return earlier, empty branches included.
            return true;
        }
    }
}
