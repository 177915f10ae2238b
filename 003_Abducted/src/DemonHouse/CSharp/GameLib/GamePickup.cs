/*
 * Represents a collectible with its own position, lifetime, box and lists of TriggerActions, drawn
 * through a BaseModel handed to it. CreatePickup builds one disabled and adds it to the room's
 * Pickups. SetModel must supply the model before Spawn or Draw, since LoadGamePickup leaves it
 * null. Spawn places it with a fresh 35-second life; Update counts that down unless immortal, then
 * lights and spins it. DoPickup runs its actions and plays the pickup sound only when all of them
 * succeed. Draw shows nothing until Update has run once.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BSPLoader;
using Microsoft.Xna.Framework.Content;
using SkinnedModel;

namespace Abducted {
    class GamePickup {
        
        private BaseModel model;
        private Matrix rotationMatrix;
        private BoundingBox bbox;
        private GameMgr gameMgr;
        /// <summary>
        /// Seconds left before Update disables the pickup; ignored while immortal is true.
        /// </summary>
        private float lifeTime;
        public bool immortal;
        /// <summary>
        /// When non-null, DoPickup runs these instead of actions.
        /// </summary>
        private List<TriggerAction> actions2 = null;

        /// <summary>
        /// Set by the first Update; Draw waits for it so that rotationMatrix has been built.
        /// </summary>
        private bool isValid=false;

        public enum PickupType {
            Health,
            Money,
            Grenade,
            Ammo,
            Bolt,
            Key,
            Weapon,
            Soul,
            Circle,
            Undefined
        };

        private WeaponBase.WeaponType weaponType = WeaponBase.WeaponType.Unknown;
        private PickupType pickupType = PickupType.Undefined;
        /// <summary>
        /// In degrees; Update converts it on each call.
        /// </summary>
        private Vector3 rotation = Vector3.Zero;

        protected int PickupId = -1;
        protected bool isSpawned = true;
        public bool IsSpawned { get { return isSpawned; } }

        protected float modelAlpha = 1.0f;
        private List<TriggerAction> actions = new List<TriggerAction>();

        public List<TriggerAction> Actions { get { return actions; } set { actions = value; } }
        public List<TriggerAction> Actions2 { get { return actions2; } set { actions2 = value; } }

        /// <summary>
        /// Flag condition attached to trigger actions created later in ParseKeys; onflag and
        /// offflag entries set it together with flagid.
        /// </summary>
        private TriggerAction.FlagOp flagOp = TriggerAction.FlagOp.FlagIgnore;
        private bool disabled = false;

        public bool Disabled { 
            get { return disabled; }
            set { disabled = value; }
        }
        private Vector3 position;

        public Vector3 Position {
            get { return position;}
            set { position = value;}
        }
        private int flagid = 0;
        private int pickupSoundId;
        
        public BaseModel.ModelType GetModelType() {
            return BaseModel.ModelType.Pickup;
        }

        /// <summary>
        /// xOnly moves only along X and keeps the earlier Y and Z. The box spans 50 on X and Z and
        /// rises 50 from the new position, e.g. location (100,0,20) gives (75,0,-5)-(125,50,45).
        /// </summary>
        public void Spawn(Vector3 location, bool xOnly) {
            isSpawned = true;
            disabled = false;
            modelAlpha = 0.0f;
            lifeTime = 35.0f;
            model.FrameRate = 1.0f;

            if (xOnly == true) {
                position.X = location.X;
            }
            else {
                position = location;
            }
         
            model.Position = position;
            bbox = new BoundingBox(position + new Vector3(-25.0f, 0.0f, -25.0f), position + new Vector3(25.0f, 50.0f, 25.0f));
        }
        
        /// <summary>
        /// Clears immortal so the new life actually counts down.
        /// </summary>
        public void SetLife(float value) {
            immortal = false;
            lifeTime=value;
        }
        public void SetType(PickupType value) {
            pickupType = value;
        }

        /// <summary>
        /// Only these four names are recognised; anything else, such as "money", becomes Undefined.
        /// </summary>
        private PickupType GetPickupType(string value) {
            switch (value) {
             case "health":return PickupType.Health;
                case "soul":return PickupType.Soul;
                case "circle":return PickupType.Circle;
                case "weapon": return PickupType.Weapon;
            }
            return PickupType.Undefined;
        }
        
        /// <summary>
        /// Keys and values are compared lower-cased, and each value must be a string since it is
        /// cast and lower-cased directly. Entries are read in array order, so an onflag or offflag
        /// entry only affects message, popup and onpickup actions that come after it.
        /// </summary>
        private void ParseKeys(KeyValuePair<string,object> []Keys) {
            foreach (KeyValuePair<string, object> kp in Keys) {
                string value=(string)kp.Value;
                value = value.ToLower();

                if (kp.Key.ToLower() == "spawn") {
                    // Any spawn value other than "oninit" leaves the pickup unspawned, so Update
                    // and Draw skip it.
                    if (value != "oninit") 
                        isSpawned = false;
                } else if (kp.Key.ToLower() == "onflag") {
                    flagOp = TriggerAction.FlagOp.FlagSet;
                    flagid = BSPConvert.ToInt32(value);
                } else if (kp.Key.ToLower() == "offflag") {
                    flagOp = TriggerAction.FlagOp.FlagClear;
                    flagid = BSPConvert.ToInt32(value);
                } else if (kp.Key.ToLower() == "pickupid") {
                    PickupId = BSPConvert.ToInt32(value);
                } else if (kp.Key.ToLower() == "pickuptype") {
                    pickupType=GetPickupType(value);
                } else if (kp.Key.ToLower() == "message") {
                    TriggerAction message = new TriggerAction();
                    
                    message.AddMessage(value,gameMgr, TriggerAction.TriggerMode.Enter,flagOp,flagid);
                    actions.Add(message);
                }
                else if (kp.Key.ToLower() == "popup")
                {
                    TriggerAction popM = new TriggerAction();
                    popM.AddPopup(value, gameMgr, TriggerAction.TriggerMode.Enter, flagOp, flagid);
                    actions.Add(popM);
                }
                else if (kp.Key.ToLower() == "clearpopup")
                {
                    TriggerAction popM = new TriggerAction();
                    popM.ClearPopup(gameMgr, TriggerAction.TriggerMode.Enter, flagOp, flagid);
                    actions.Add(popM);
                } else if (kp.Key.ToLower() == "onpickup") {
                    TriggerAction action = new TriggerAction();
                    action.ParseCommand(value,"",gameMgr,TriggerAction.TriggerMode.Pickup,flagOp,flagid);
                    actions.Add(action);

                    // A weapon or health command also fixes the pickup type, overriding an earlier
                    // pickuptype entry.
                    if (action.TargetCommand == TriggerAction.TriggerCommand.Weapon) {
                        this.weaponType = action.WeaponType;
                        pickupType = PickupType.Weapon;
                    }
                    else if (action.TargetCommand == TriggerAction.TriggerCommand.Health) {
                        pickupType = PickupType.Health;
                    }
                }
             }
        }

        public BoundingBox GetBoundingBox
        {
            get
            {
                return bbox;
            }
        }

        public void SetModel(BaseModel model) {
            this.model = model;
            
            // Box centred on the origin; Spawn replaces it with one at the pickup's position.
            bbox = new BoundingBox(new Vector3(-50.0f, 0.0f, -50.0f), new Vector3(50.0f, 100.0f, 50.0f));
        }
        
        public static GamePickup CreatePickup(ContentManager content, GraphicsDevice graphics, Vector3 Position,GameMgr room) {
            GamePickup pickup=new GamePickup();
            pickup.LoadGamePickup(content, graphics, room);
            // Registered at once but disabled until something such as Spawn enables it; it carries
            // one default TriggerAction.
            room.Pickups.Add(pickup);

            pickup.pickupSoundId = SoundManager.AddSound(content, "sounds/GemCollected");
            pickup.position = Position;
            TriggerAction action = new TriggerAction();
            pickup.actions.Add(action);
            pickup.disabled = true;
            return pickup;
        }
        public void Clear() {
            disabled = true;
        }
        public void LoadGamePickup(ContentManager content, GraphicsDevice graphics,GameMgr gameMgr) {
            this.gameMgr = gameMgr;
            model = null;
        }
        
        public void LoadGamePickup(ContentManager content, GraphicsDevice graphics, string modelName, Vector3 position, Vector3 rotation, GameMgr room) {
              
            model.LoadBaseModel(content, graphics, modelName, position, rotation);
            pickupSoundId = SoundManager.AddSound(content, "sounds/GemCollected");
        }

        /// <summary>
        /// disabled starts true and reverts to false at the first action that refuses; later
        /// actions are not run, while earlier ones have already taken effect. The sound plays only
        /// when every action succeeded.
        /// </summary>
        public void DoPickup(PlayerModel player, GameMgr gameMgr) {
            disabled = true;
            if (actions2 != null) {
                foreach (TriggerAction action in actions2) {
                    if (action.RunAction(gameMgr, player, true) == false) {
                        disabled = false;
                        break;
                    }
                }
                if (disabled == true) actions2 = null;   // a refused pickup keeps what it gives
            }
            else {
                foreach (TriggerAction action in actions) {
                    if (action.RunAction(gameMgr, player, true) == false) {
                        disabled = false;
                        break;
                    }
                }
            }
            if (disabled == true) {
                SoundManager.Play(gameMgr,pickupSoundId);
            }
        }
        private bool CheckPickup() {
            return false;
        }
        private string[] meshOrder = new string[] { "mesh_Sphere1", "mesh_Sphere0" };
        
        private float genParticle = 3.0f;
        private GameMgr.LightEntity light = new GameMgr.LightEntity();

        public void Update(TimeSpan ElapsedGameTime) {
            if (isSpawned == false) {
                return;
            }

            isValid = true;

            // lifeTime is only decremented while positive, and once at or below zero the pickup is
            // disabled; it stays spawned, so the light and spin below continue.
            if (immortal == false) {
                if (lifeTime > 0) {
                   lifeTime -= (float)ElapsedGameTime.TotalSeconds;
                }
                if (lifeTime <= 0.0f) {
                    disabled = true;
                }
            }
            
            float elapsed = (float)ElapsedGameTime.TotalSeconds;

            // The same light object is handed to the level on every Update.
            light.position = position;
            light.falloff = 50.0f;
            light.color = Color.Cyan;
            light.intensity = 2.0f;
            light.type = LightType.Point;
            gameMgr.Level.AddLight(light);
            
            genParticle -= elapsed;
            if (genParticle < 0.0f) {
                genParticle = 3.0f;
            }

            Vector3 rot = rotation;
            rot *= (float)Math.PI / 180.0f;

            // rotateCount runs from 1 to 200 and each step adds π/100 radians, so one full turn
            // takes 200 updates, tied to update count rather than elapsed time; e.g. a count of 50
            // gives a quarter turn.
            rot.Y += ++rotateCount*0.03141593f;
            if (rotateCount == 200) rotateCount = 1;

        
            // A fixed -90° turn about Up, then yaw/pitch/roll with roll negated, then scale 0.2;
            // the translation is written last so position is not scaled.
            rotationMatrix = Matrix.CreateFromAxisAngle(Vector3.Up, -(float)Math.PI / 2.0f);
            rotationMatrix *= Matrix.CreateFromYawPitchRoll(rot.Y, rot.X, -rot.Z);
            rotationMatrix *= Matrix.CreateScale(0.2f);
          
            rotationMatrix.Translation = position;
        }
        private int rotateCount = 0;
        
        public void Draw(GameTime gameTime, GraphicsDevice graphics, Camera camera) {
            if (isSpawned == false || !isValid) return;

            // Soul pickups set parameters once for both meshes, draw the opaque sphere first and
            // the additive one over it; the device is left in additive blending afterwards.
            if (pickupType == PickupType.Soul) {
                model.UpdateModelParameters(gameTime, rotationMatrix, camera);

                graphics.BlendState = BlendState.Opaque;
                model.Draw("mesh_Sphere0");
                
                graphics.BlendState = BlendState.Additive;
                model.Draw("mesh_Sphere1");
                
            }
            else {
                model.Draw(gameTime, graphics, camera, rotationMatrix);
            }
        }


    }
}
