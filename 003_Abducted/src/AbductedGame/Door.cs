/*
 * Turns a door entity from a BSP level into an animated, colliding, drawable door, built either
 * from one of the level's brush models or from a loaded studio model. LoadBrushContent or
 * LoadModelContent reads the entity's key values through SetParameters, then InitDoor fixes the
 * bounds, adds a collision box to the level and registers the door with the GameMgr room.
 * Initialize must run after loading, because it turns the collected OnOpen and OnClose command
 * strings into trigger actions. Player use, triggers and keys change the state through the Run
 * methods, and Update advances the swing each frame, toggling collision, navigation and area
 * portals and rebuilding the lock-guarded rotation matrix that Draw reads. Brush meshes are pooled
 * per material in a static table shared by every door, and SaveState snapshots the door for
 * checkpoints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using BSPLoader;
using static BSPLoader.Level;

namespace Abducted
{
    /// <summary>
    /// States run Closed, Opening, Open, Closing and back to Closed, with Locked and Locking on the
    /// side. doorRotation changes by one radian per second of game time, so a full quarter turn
    /// takes about 1.57 seconds. The sign of maxRotation picks the swing direction, while the
    /// stopping angle is always plus or minus PiOver2.
    /// </summary>
    class GameDoor : BaseDoor
    {
        /// <summary>
        /// Selects which close-delay key SetParameters reads: returndelay for studio models, wait
        /// for brush models.
        /// </summary>
        enum DoorType
        {
            Brush,
            Model
        }

        /// <summary>
        /// Guards rotationMatrix, which SetPosition writes during Update and Draw copies before
        /// setting effect parameters.
        /// </summary>
        object positionLock = new object();
        GameMgr room;
        /// <summary>
        /// doorSound can be replaced by the entity's soundmoveoverride or StartSound key; both
        /// names are turned into SoundManager ids at the end of each load method.
        /// </summary>
        string doorSound = "sounds/creaky_door_4";
        string slamSound = "sounds/doorslam";
        int doorSoundID;
        int slamSoundID;
        /// <summary>
        /// Raw OnOpen and OnClose strings gathered by SetParameters; Initialize parses each into
        /// the matching TriggerAction list, which runs when the door starts opening or closing.
        /// </summary>
        List<string> OpenActionCmds = new List<string>();
        List<string> CloseActionCmds = new List<string>();
        List<TriggerAction> OpenActions = new List<TriggerAction>();
        List<TriggerAction> CloseActions = new List<TriggerAction>();
        List<TriggerAction> actions = null;
        StudioModel studioModel;

        /// <summary>
        /// The load path in use sets either brushModel or studioModel, and SetPosition and Draw
        /// branch on which one is present.
        /// </summary>
        BrushModel brushModel;
        /// <summary>
        /// Stays null for doors without portals until AddPortal creates it, which is why every
        /// portal loop checks for null first.
        /// </summary>
        List<AreaPortal> portals;

        /// <summary>
        /// closeDelay holds whole seconds from the entity; closeTime counts down from it in Update,
        /// and a value of zero or less means no timer is running.
        /// </summary>
        int closeDelay;
        float closeTime;
        /// <summary>
        /// A rotationPoint equal to Vector3.Zero is treated by SetPosition as no hinge at all, so
        /// the door then turns about its own origin.
        /// </summary>
        Vector3 axis;
        /// <summary>
        /// Current swing in radians: zero when closed, plus or minus PiOver2 when fully open.
        /// </summary>
        float doorRotation;
        float maxRotation;
        Vector3 rotationPoint;
        /// <summary>
        /// lockedValue eases toward a pulsing target while the door is Locked and fades back to
        /// zero otherwise; lockedAmount is the phase of that pulse.
        /// </summary>
        float lockedValue = 0.0f;
        float lockedAmount = 0.0f;

        Level.CollisionModel collisionModel;

        /// <summary>
        /// Written by SetCheckPoint; holds default values until then.
        /// </summary>
        SaveState CheckPointState;
        /// <summary>
        /// Parallel to brushModel.Meshes: entry i is the shared manager for the material of mesh i.
        /// </summary>
        BaseMeshManager[] BaseMeshMgr;


        /// <summary>
        /// Shared by all doors and keyed by material index, so meshes of one material from
        /// different doors end up in a single manager; Reset clears it.
        /// </summary>
        static Dictionary<int, BaseMeshManager> meshManagers = new Dictionary<int, BaseMeshManager>();

        /// <summary>
        /// keyCount is how many keys are needed and keyType is the noun shown in the locked
        /// message; hintID 1 or 2 selects hint1 or hint2, and the default -1 turns hints off.
        /// </summary>
        int keyCount;
        string keyType;
        int hintID = -1;
        /// <summary>
        /// Each '|' marks a line break; RunOpenClose splits on it before showing the hint.
        /// </summary>
        string[] hint1 =
        {
            "If you like books, |you might find two keys.",
            "Doors do not always open |from the wall.",
            "Hallways that go nowhere|may have a hidden secret.",
            "Each room has only one prize."
        };
        string[] hint2 =
        {
            "Look for levers on the walls.",
            "They might be hidden in buildings."
        };
        /// <summary>
        /// Set by spawnpos "1" or spawnflags bit 1. Such a door reverses the usual timer: after it
        /// is closed it reopens by itself once closeDelay has run out.
        /// </summary>
        bool startOpen;

        /// <summary>
        /// Angle in the XZ plane from the hinge to a corner of the closed box, set in InitDoor.
        /// </summary>
        float doorAngle;

        /// <summary>
        /// Box of the door in its closed pose; the collision model is built from it, while bbox
        /// also covers the swung pose.
        /// </summary>
        BoundingBox bboxClosed;
        /// <summary>
        /// Counts presses on a door that still needs keys, which drives the message and hint cycle
        /// in RunOpenClose; it is saved with checkpoints.
        /// </summary>
        int messageCount;
        int keys;

        /// <summary>
        /// Only stores the room; the door has no model, bounds or collision until one of the load
        /// methods runs.
        /// </summary>
        public GameDoor(GameMgr room)
        {
            this.room = room;
            entityType = EntityTypes.DoorEntity;
        }

        public List<TriggerAction> Actions
        {
            get { return actions; }
            set { actions = value; }
        }

        public void AddPortal(AreaPortal portal)
        {
            if (portals == null)
            {
                portals = new List<AreaPortal>();
            }
            portals.Add(portal);
        }

        public override BaseModel.ModelType GetModelType()
        {
            return BaseModel.ModelType.Door;
        }

        /// <summary>
        /// Empties the static material table; without this, meshes from earlier loads would remain
        /// in the managers.
        /// </summary>
        public static  void Reset()
        {
            meshManagers.Clear();
        }

        /// <summary>
        /// Creates one EffectParameterSettings per effect of the mesh and writes them into the
        /// shared array starting at index. The index advance is local, so LoadModelContent adds
        /// Effects.Count to its own offset. The name map places World at slot 2, View at 4 and
        /// Projection at 6, the slots UpdateDoorModelParameters writes.
        /// </summary>
        void SetEffectsContent(ModelMesh mesh, EffectParameterSettings[] effectParameterSettings, int index)
        {
            Dictionary<string, int> effectParameters = new Dictionary<string, int>();
            effectParameters.Add("World", 2);
            effectParameters.Add("View", 4);
            effectParameters.Add("Projection", 6);
            effectParameters.Add("Alpha", 10);
            effectParameters.Add("CameraPosition", 9);

            foreach (Effect effect in mesh.Effects)
            {
                EffectParameterSettings newParameterSetting = new EffectParameterSettings(effect, 20);

                newParameterSetting.SetEffectParameters(effectParameters);

                newParameterSetting.UpdateParameters();

                effectParameterSettings[index++] = newParameterSetting;
            }
        }

        /// <summary>
        /// Same mapping for brush models, with one entry per mesh starting at zero; the array must
        /// hold at least Meshes.Length entries.
        /// </summary>
        void SetEffectsContent(BrushModel model, EffectParameterSettings[] effectParameterSettings)
        {
            int index = 0;
            Dictionary<string, int> effectParameters = new Dictionary<string, int>();
            effectParameters.Add("World", 2);
            effectParameters.Add("View", 4);
            effectParameters.Add("Projection", 6);
            effectParameters.Add("Alpha", 10);
            effectParameters.Add("CameraPosition", 9);

            foreach (BaseMesh mesh in model.Meshes)
            {
                EffectParameterSettings newParameterSetting = new EffectParameterSettings(mesh.Effect, 20);

                newParameterSetting.SetEffectParameters(effectParameters);

                newParameterSetting.UpdateParameters();

                effectParameterSettings[index++] = newParameterSetting;
            }
        }

        /// <summary>
        /// Missing keys leave their field unchanged. Each key uses only its first value, except
        /// OnOpen and OnClose, which keep every value.
        /// </summary>
        void SetParameters(Entity entity, DoorType type)
        {
            List<string> openingValues;

            if (entity.keyvalues.TryGetValue("origin", out openingValues))
            {
                // The origin is parsed from text and then passed through ConvertVector3, the same
                // pair of calls used for the axis points, so position and hinge share one space.
                position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(openingValues[0]));
            }
            if (entity.keyvalues.TryGetValue("angles", out openingValues))
            {
                rotation = BSPConvert.ConvertToVector3(openingValues[0]);
                // Angles arrive in degrees; 0.017453292 is π/180, so 90 becomes about 1.5708
                // radians.
                rotation *= 0.017453292f;
            }
            if (entity.keyvalues.TryGetValue("distance", out openingValues))
            {
                maxRotation = BSPConvert.ToSingle(openingValues[0]);
                // Only the sign of this value steers the animation; its size matters only for the
                // swung bounding box in InitDoor.
                maxRotation *= 0.017453292f;
            }
            if (entity.keyvalues.TryGetValue("keycount", out openingValues))
            {
                keyCount = BSPConvert.ToInt32(openingValues[0]);
            }
            if (entity.keyvalues.TryGetValue("keycount", out openingValues))
            {
                keyCount = BSPConvert.ToInt32(openingValues[0]);
            }
            if (entity.keyvalues.TryGetValue("keytype", out openingValues))
            {
                keyType = openingValues[0];
            }
            if (entity.keyvalues.TryGetValue("hintid", out openingValues))
            {
                hintID = BSPConvert.ToInt32(openingValues[0]);
            }
            // Both delay keys hold whole seconds, which later load into closeTime.
            if (type == DoorType.Model && entity.keyvalues.TryGetValue("returndelay", out openingValues))
            {
                closeDelay = BSPConvert.ToInt32(openingValues[0]);
            }
            if (type == DoorType.Brush && entity.keyvalues.TryGetValue("wait", out openingValues))
            {
                closeDelay = BSPConvert.ToInt32(openingValues[0]);
            }
            if (entity.keyvalues.TryGetValue("OnOpen", out openingValues))
            {
                foreach (string value in openingValues)
                {
                    OpenActionCmds.Add(value);
                }
            }
            // Only the exact string "1" sets startOpen here; spawnflags bit 1 can also set it
            // below.
            if (entity.keyvalues.TryGetValue("spawnpos", out openingValues))
            {
                if (openingValues[0] == "1")
                    startOpen = true;
            }
            if (entity.keyvalues.TryGetValue("OnClose", out openingValues))
            {
                foreach (string value in openingValues)
                {
                    CloseActionCmds.Add(value);
                }
            }
            // soundmoveoverride wins over StartSound when both keys are present.
            if (entity.keyvalues.TryGetValue("soundmoveoverride", out openingValues))
            {
                doorSound = openingValues[0];
            }
            else if (entity.keyvalues.TryGetValue("StartSound", out openingValues))
            {
                doorSound = openingValues[0];
            }
            // The value holds two points separated by a comma and one more character, for example
            // "0 0 0, 0 0 64", which gives "0 0 0" and "0 0 64". The axis is the normalized
            // direction from the first point to the second, and rotationPoint comes from
            // CheckPointLine using both points and position, which origin has already set earlier
            // in this method.
            if (entity.keyvalues.TryGetValue("axis", out openingValues))
            {
                int pos = openingValues[0].IndexOf(',');
                string value1 = openingValues[0].Substring(0, pos);
                string value2 = openingValues[0].Substring(pos + 2, openingValues[0].Length - pos - 2);
                Vector3 left = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(value1));
                Vector3 right = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(value2));
                axis = Vector3.Normalize((right) - (left));
                rotationPoint = CollisionRoutines.CheckPointLine(left, right, position);
            }
            if (entity.keyvalues.TryGetValue("targetname", out openingValues))
            {
                name = openingValues[0];
            }
            // Reset to Closed before the flags are read so bit 2048 can lock the door; InitDoor
            // later replaces either state with Open when startOpen is set.
            doorState = DoorState.Closed;
            if (entity.keyvalues.TryGetValue("spawnflags", out openingValues))
            {
                int flags = BSPConvert.ToInt32(openingValues[0]);
                if ((flags & 1) != 0)
                {
                    startOpen = true;
                }
                if ((flags & 2048) != 0)
                {
                    doorState = DoorState.Locked;
                }
                if ((flags & 256) != 0)
                {
                    cantUse = true;
                }
                // Bits 64 and 128 put the hinge at the door's own origin on the X or the Z axis,
                // overriding any axis key; with both bits set, Z wins because it is applied last.
                if ((flags & 64) != 0)
                {
                    rotationPoint = position;
                    axis = new Vector3(1.0f, 0.0f, 0.0f);
                }
                if ((flags & 128) != 0)
                {
                    rotationPoint = position;
                    axis = new Vector3(0.0f, 0.0f, 1.0f);
                }
            }
        }

        /// <summary>
        /// Called from the load methods after SetParameters while doorRotation is still zero, so
        /// SetPosition here yields the closed pose.
        /// </summary>
        void InitDoor(GameLevel level, BoundingBox bounds)
        {
            SetPosition();

            // Only the min and max corners are transformed, then re-sorted with Min and Max so
            // that a rotation swapping axes still gives a valid box.
            Vector3 NewMin = Vector3.Transform(bounds.Min, rotationMatrix);
            Vector3 NewMax = Vector3.Transform(bounds.Max, rotationMatrix);

            bboxClosed = new BoundingBox(Vector3.Min(NewMin, NewMax), Vector3.Max(NewMin, NewMax));

            // Turning the same corners by maxRotation about Y gives the swung pose; bbox is the
            // union of the closed and swung boxes.
            Matrix test = Matrix.CreateRotationY(maxRotation);
            NewMin = Vector3.Transform(bounds.Min, test * rotationMatrix);
            NewMax = Vector3.Transform(bounds.Max, test * rotationMatrix);
            BoundingBox box = new BoundingBox(Vector3.Min(NewMin, NewMax), Vector3.Max(NewMin, NewMax));

            this.bbox = new BoundingBox(Vector3.Min(bboxClosed.Min, box.Min), Vector3.Max(bboxClosed.Max, box.Max));

            // The collision box covers only the closed pose; it is switched on and off rather than
            // moved as the door swings.
            collisionModel = CollisionRoutines.CreateCollisionModel(bboxClosed);
            collisionModel.owner = this;
            CollisionRoutines.AddCollisionModel(level, collisionModel, bboxClosed);

            // The hinge is position plus axis, projected onto XZ. If the min corner lies farther
            // from it than the length of the box diagonal, the min corner is used, otherwise the
            // max corner, and doorAngle is the Atan2 angle from the hinge to that corner.
            Vector2 extents1 = new Vector2(bboxClosed.Min.X, bboxClosed.Min.Z);
            Vector2 extents2 = new Vector2(bboxClosed.Max.X, bboxClosed.Max.Z);
            Vector2 hinge = new Vector2(position.X + axis.X, position.Z + axis.Z);

            if (Vector2.DistanceSquared(extents1, hinge) > Vector2.DistanceSquared(extents1, extents2))
                doorAngle = (float)Math.Atan2(extents1.Y - hinge.Y, extents1.X - hinge.X);
            else
                doorAngle = (float)Math.Atan2(extents2.Y - hinge.Y, extents2.X - hinge.X);

            // Adds the door to the room's entity, door, name and checkpoint collections; both load
            // methods set modelType to Door before calling here.
            if (modelType == ModelType.Door)
            {
                room.Entities.Add(this);
                room.Doors.Add(this);
                room.AllDoors.Add(name, this);
                room.CheckPointEntities.Add(Name, this);
            }

            // A door that starts open skips the animation: it is set at a full quarter turn in the
            // direction of maxRotation with collision off, even when spawnflags asked for Locked.
            if (startOpen)
            {
                doorState = DoorState.Open;
                collisionModel.enabled = false;
                if (maxRotation > 0.0f)
                {
                    doorRotation = MathHelper.PiOver2;
                }
                else
                {
                    doorRotation = -MathHelper.PiOver2;
                }
            }
            else
            {
                collisionModel.enabled = true;
                doorRotation = 0.0f;
            }
        }
    
        /// <summary>
        /// Loads a door made from one of the level's brush models; the entity must carry a model
        /// key, as its value list is used directly.
        /// </summary>
        public void LoadBrushContent(ContentManager content, GraphicsDevice graphics, Entity entity, GameLevel level)
        {
            List<string> openingValues;
            entity.keyvalues.TryGetValue("model", out openingValues);
            modelType = ModelType.Door;
            // Strips the extension and rejoins the directory, so "models/door.mdl" becomes the
            // directory "models" combined with "door".
            string name = Path.Combine(Path.GetDirectoryName(openingValues[0]), Path.GetFileNameWithoutExtension(openingValues[0]));
            brushModel = level.FindModel(name);
            // When the model is missing or has no meshes, the method returns before collision,
            // registration or sounds are set up, leaving the door inert.
            if (brushModel == null) return;
            brushModel.Owner = this;
            if (brushModel.Meshes.Length == 0) return;
            // The counting loop yields Meshes.Length.
            int meshCount = 0;
            foreach (BaseMesh mesh in brushModel.Meshes)
            {
                meshCount++;
            }

            effectParameterSettings = new EffectParameterSettings[meshCount];

            SetEffectsContent(brushModel, effectParameterSettings);
            SetParameters(entity, DoorType.Brush);

            Vector3 min = Vector3.Zero;
            Vector3 max = Vector3.Zero;

            BaseMeshMgr = new BaseMeshManager[brushModel.Meshes.Length];
            // Builds the union of all mesh bounds in model space, seeded by the first mesh, and
            // hands each mesh to the shared manager for its material, creating that manager on
            // first use.
            for (int i = 0; i < brushModel.Meshes.Length; i++)
            {
                if (i == 0)
                {
                    min = brushModel.Meshes[i].Tag.bounds.Min;
                    max = brushModel.Meshes[i].Tag.bounds.Max;
                }
                else
                {
                    min = Vector3.Min(brushModel.Meshes[i].Tag.bounds.Min, min);
                    max = Vector3.Max(brushModel.Meshes[i].Tag.bounds.Max, max);
                }

                Level.ModelInfo modelInfo = brushModel.Meshes[i].Tag;

                if (!meshManagers.ContainsKey(modelInfo.materialIndex))
                {
                    meshManagers.Add(modelInfo.materialIndex, new BaseMeshManager());
                }

                meshManagers[modelInfo.materialIndex].Add(brushModel.Meshes[i]);
                BaseMeshMgr[i] = meshManagers[modelInfo.materialIndex];
            }

            // Model-space box that InitDoor transforms into the closed and swung boxes.
            model_bbox = new BoundingBox(min, max);
            InitDoor(level, model_bbox);

            doorSoundID = SoundManager.AddSound(content, doorSound, false);
            slamSoundID = SoundManager.AddSound(content, slamSound, false);
        }

        /// <summary>
        /// Loads the studio model through modelContent, while the sounds are loaded through
        /// content.
        /// </summary>
        public void LoadModelContent(ContentManager content, ContentManager modelContent, GraphicsDevice graphics, Entity entity, GameLevel level)
        {
            List<string> openingValues;
            entity.keyvalues.TryGetValue("model", out openingValues);

            modelType = ModelType.Door;

            string name = Path.Combine(Path.GetDirectoryName(openingValues[0]), Path.GetFileNameWithoutExtension(openingValues[0]));

            studioModel = modelContent.Load<StudioModel>(name);

            // Counts every effect across all meshes so one flat array can hold settings for all of
            // them; k is the running offset into it.
            int numEffects = 0;
            foreach (StudioMesh mesh in studioModel.meshes)
            {
                foreach (Effect effect in mesh.modelMesh.Effects)
                {
                    numEffects++;
                }
            }
            int k = 0;
            {
                effectParameterSettings = new EffectParameterSettings[numEffects];

                foreach (StudioMesh mesh in studioModel.meshes)
                {
                    SetEffectsContent(mesh.modelMesh, effectParameterSettings, k);
                    k += mesh.modelMesh.Effects.Count;
                }
            }

            doorState = DoorState.Closed;

            SetParameters(entity, DoorType.Model);
            // The studio model's own bounds serve as the model-space box.
            model_bbox = studioModel.bounds;

            InitDoor(level, model_bbox);

            doorSoundID = SoundManager.AddSound(content, doorSound, false);
            slamSoundID = SoundManager.AddSound(content, slamSound, false);
        }

        /// <summary>
        /// Splits each command on commas and passes the second part, then the first, to
        /// ParseCommand, so "a,b" calls ParseCommand("b", "a", ...); a command with no comma has
        /// only one part and fails on actionParts[1].
        /// </summary>
        public override void Initialize(GameMgr gameMgr)
        {
            if (OpenActionCmds != null)
            {
                foreach (string openActionCommand in OpenActionCmds)
                {
                    string[] actionParts = openActionCommand.Split(new char[] { ',' });
                    TriggerAction triggerAction = new TriggerAction();
                    triggerAction.ParseCommand(actionParts[1], actionParts[0], gameMgr, TriggerAction.TriggerMode.Enter, TriggerAction.FlagOp.FlagIgnore, 0);
                    OpenActions.Add(triggerAction);
                }
            }

            if (CloseActionCmds != null)
            {
                foreach (string closeActionCommand in CloseActionCmds)
                {
                    string[] actionParts = closeActionCommand.Split(new char[] { ',' });
                    TriggerAction triggerAction = new TriggerAction();
                    triggerAction.ParseCommand(actionParts[1], actionParts[0], gameMgr, TriggerAction.TriggerMode.Enter, TriggerAction.FlagOp.FlagIgnore, 0);
                    CloseActions.Add(triggerAction);
                }
            }
        }

        /// <summary>
        /// The navigation polygon nearest the door counts as passable only when the door is fully
        /// Open; Opening, Closing and Locked all count as blocked.
        /// </summary>
        public override void SetNavigation()
        {
            if (doorState == DoorState.Open)
            {
                room.SetNearestPoly(position, true);
            }
            else
            {
                room.SetNearestPoly(position, false);
            }
        }

        /// <summary>
        /// Plays only when a closest player exists and SoundManager.Volume gives that player a
        /// positive volume.
        /// </summary>
        void playDoorSound()
        {
            PlayerModel player = room.GetClosestPlayer(position);
            if (player != null)
            {
                float volume = SoundManager.Volume(player.Position, position, 200.0f, 1200.0f);

                if (volume > 0.0f) SoundManager.Play(room, doorSoundID, volume);
            }
        }

        /// <summary>
        /// Same rule as playDoorSound, for the slam.
        /// </summary>
        void playSlamSound()
        {
            PlayerModel player = room.GetClosestPlayer(position);

            if (player != null)
            {
                float volume = SoundManager.Volume(player.Position, position, 200.0f, 1200.0f);

                if (volume > 0.0f) SoundManager.Play(room, slamSoundID, volume);
            }
        }

        /// <summary>
        /// Starts closing an open door. A door that does not start open refuses while its timer
        /// still runs, and Update calls this only once closeTime reaches zero. A door that starts
        /// open instead reloads closeTime, so the Closed case in Update reopens it after closeDelay
        /// seconds.
        /// </summary>
        public override void RunClose(int index)
        {
            if (doorState != DoorState.Open)
            {
                return;
            }
            if (startOpen == false && closeTime > 0.0f)
            {
                return;
            }
            if (startOpen)
            {
                closeTime = closeDelay;
            }
            doorState = DoorState.Closing;
            playDoorSound();
            foreach (TriggerAction action in CloseActions)
            {
                action.RunAction(Vector3.Zero, null);
            }
        }

        /// <summary>
        /// Handles a player's use. It returns true whenever keys are still missing, even though the
        /// door stays shut, and returns false only for a Locked door outside god mode.
        /// </summary>
        public override bool RunOpenClose(int index, Vector3 playerPosition)
        {
            // With keyType "key" and two keys missing, the message reads "You must find 2 keys".
            if (keyCount > keys)
            {
                string plural;
                if (keyCount - keys > 1)
                {
                    plural = keyType + "s";
                }
                else
                {
                    plural = keyType;
                }
                // From the fourth press onward, and only when hintID is positive, the locked
                // message and the hints take turns.
                messageCount++;
                if (messageCount >= 4 && hintID > 0)
                {
                    string[] hints = null;
                    if (hintID == 1)
                        hints = hint1;
                    if (hintID == 2)
                        hints = hint2;
                    if (hints != null)
                    {
                        // With hint1's four hints the cycle is five presses long: press 4 shows
                        // the locked message, presses 5 to 8 show hints one to four, and press 9
                        // starts over.
                        int m = messageCount - 4;
                        m = m % (hints.Length + 1);
                        if (m == 0)
                        {
                            room.GameMessage(TimeSpan.FromSeconds(5), "This door is locked.", String.Format("You must find {0} " + plural, keyCount - keys), "To open the door", "Press again for hints");
                        }
                        else
                        {
                            string[] lines = hints[m - 1].Split(new char[] { '|' });
                            room.GameMessage(lines, TimeSpan.FromSeconds(5));
                        }
                    }
                    else
                    {
                        // Any positive hintID other than 1 or 2 has no hint table.
                        room.GameMessage(TimeSpan.FromSeconds(5), "Illegal hint");
                    }
                }
                else
                {
                    // The first three presses show only the locked message, with the hint prompt
                    // added when hintID is positive.
                    if (hintID > 0)
                    {
                        room.GameMessage(TimeSpan.FromSeconds(5), "This door is locked.", String.Format("You must find {0} " + plural, keyCount - keys), "to open the door.", "Press again for hints.");
                    }
                    else
                    {
                        room.GameMessage(TimeSpan.FromSeconds(5), "This door is locked", String.Format("You must find {0} " + plural, keyCount - keys), "to open the door.");
                    }
                }
            }
            else
            {
                if (doorState == DoorState.Locked && GameSettings.GodMode == false)
                {
                    return false;
                }
                // A Closed or Closing door starts opening, reloads the timer, opens its portals
                // and runs the OnOpen actions.
                if (doorState == DoorState.Closed || doorState == DoorState.Closing)
                {
                    closeTime = closeDelay;
                    doorState = DoorState.Opening;
                    playDoorSound();
                    if (portals != null)
                    {
                        foreach (AreaPortal portal in portals)
                        {
                            portal.portalOpen = true;
                        }
                        room.Level.FloodAreas();
                    }

                    foreach (TriggerAction action in OpenActions)
                    {
                        action.RunAction(Vector3.Zero, null);
                    }
                }
                else
                    if (doorState == DoorState.Open || doorState == DoorState.Opening)
                    {
                        // An open or opening door closes on use only if it starts open or its
                        // timer has run out. For example, with a wait of -1, closeTime stays at
                        // -1, the Open case never counts down, and the door stays open until used
                        // again.
                        if (startOpen || (closeTime <= 0.0f))
                        {
                            doorState = DoorState.Closing;
                            playDoorSound();

                            foreach (TriggerAction action in CloseActions)
                            {
                                action.RunAction(Vector3.Zero, null);
                            }
                        }
                    }
            }

            return true;
        }

        /// <summary>
        /// Opens the door for triggers and keys. For doors that do not start open, the timer reload
        /// comes before the state checks, so even a refused call restarts the countdown. Only a
        /// Closed door starts opening.
        /// </summary>
        public override bool RunOpen(int index, Vector3 playerPosition)
        {
            if (startOpen == false)
            {
                closeTime = closeDelay;
            }
            if (doorState == DoorState.Locked && GameSettings.GodMode == false)
            {
                return false;
            }
            if (doorState != DoorState.Closed)
            {
                return false;
            }
            doorState = DoorState.Opening;
            playDoorSound();
            if (portals != null)
            {
                foreach (AreaPortal portal in portals)
                {
                    portal.portalOpen = true;
                }
                room.Level.FloodAreas();
            }

            foreach (TriggerAction action in OpenActions)
            {
                action.RunAction(Vector3.Zero, null);
            }
            return true;
        }

        /// <summary>
        /// Changes the state only: no sound, timer, portal or action changes, and only a Closed
        /// door is affected.
        /// </summary>
        public override void RunSetOpen(int index)
        {
            if (doorState != DoorState.Closed)
            {
                return;
            }
            doorState = DoorState.Opening;
        }

        /// <summary>
        /// Only an Open door starts closing, with no sound or actions; its portals are shut later,
        /// when Update reaches Closed.
        /// </summary>
        public override void RunSetClose(int index)
        {
            if (doorState == DoorState.Locked && GameSettings.GodMode == false)
            {
                return;
            }
            if (doorState != DoorState.Open)
            {
                return;
            }
            doorState = DoorState.Closing;
        }

        /// <summary>
        /// An open door whose timer has run out swings shut through Locking and ends Locked with a
        /// slam; a Closed door locks at once; any other state, including an open door with its
        /// timer running, is left as it is.
        /// </summary>
        public override void RunLock(int index)
        {
            if (doorState == DoorState.Open && closeTime <= 0.0f)
            {
                doorState = DoorState.Locking;
                playDoorSound();
                return;
            }
            if (doorState == DoorState.Closed)
            {
                doorState = DoorState.Locked;
            }
        }

        /// <summary>
        /// Only Locked returns to Closed; a door still Locking is unaffected and still ends Locked.
        /// </summary>
        public override void RunUnlock(int index)
        {
            if (doorState == DoorState.Locked)
            {
                doorState = DoorState.Closed;
            }
        }

        /// <summary>
        /// Once enough keys are held, the door unlocks and opens. Later keys call both again, but
        /// RunOpen refuses unless the door is Closed.
        /// </summary>
        public override void AddKey(Vector3 playerPosition)
        {
            keys++;
            if (keys >= keyCount)
            {
                RunUnlock(0);
                RunOpen(0, playerPosition);
            }
        }

        /// <summary>
        /// Restarts the countdown and reopens a Closing or Closed door; a Locked door is not
        /// reopened.
        /// </summary>
        public override void ResetTimer(int index, Vector3 playerPosition)
        {
            closeTime = closeDelay;
            if (doorState == DoorState.Closing || doorState == DoorState.Closed)
            {
                RunOpen(index, playerPosition);
            }
        }

        /// <summary>
        /// Returns false only for a Door in the Closed state; Grates and other types always return
        /// true, and so do Locked, Locking and moving doors.
        /// </summary>
        public override bool CheckDoor()
        {
            if (modelType == ModelType.Grate)
            {
                return true;
            }
            if (modelType != ModelType.Door)
            {
                return true;
            }
            if (doorState == DoorState.Closed)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// XNA applies the matrices to row vectors from left to right. With a hinge, the model is
        /// first oriented from angles (studio models only), then shifted so the hinge, at
        /// rotationPoint minus position in local terms, sits at the origin, turned by doorRotation
        /// about axis, shifted back and placed at position.
        /// </summary>
        void SetPosition()
        {
            Matrix m;
            if (rotationPoint != Vector3.Zero)
            {
                if (brushModel == null)
                {
                    m = Matrix.CreateRotationY(MathHelper.PiOver2 + rotation.Y) * Matrix.CreateRotationX(-rotation.X);
                }
                else
                {
                    m = Matrix.Identity;
                }
                m = m * Matrix.CreateTranslation(position - rotationPoint) * Matrix.CreateFromAxisAngle(axis, doorRotation) * Matrix.CreateTranslation(rotationPoint - position) * Matrix.CreateTranslation(position);
            }
            else
            {
                // Without a hinge, brush doors turn by doorRotation about Y at their own origin,
                // while studio doors keep the fixed orientation from their angles and doorRotation
                // is not applied.
                if (brushModel != null)
                {
                    m = Matrix.CreateRotationY(doorRotation);
                    m.Translation = position;
                }
                else
                {
                    m = Matrix.CreateRotationY(MathHelper.PiOver2 + rotation.Y) * Matrix.CreateRotationX(-rotation.X);
                    m.Translation = position;
                }
            }
            // The lock keeps Draw from reading a half-written matrix.
            lock (positionLock)
            {
                rotationMatrix = m;
            }
        }

        /// <summary>
        /// Advances the door by one frame: lock pulse, state machine, then the matrix.
        /// </summary>
        public override void Update(TimeSpan ElapsedGameTime)
        {
            if (modelType == ModelType.Door)
            {
                if (doorState == DoorState.Locked)
                {
                    // The pulse phase advances at half the elapsed time and wraps into the range
                    // zero to π, so the sine stays non-negative and the target stays between 0.5
                    // and 1; one cycle takes 2π seconds, about 6.3. lockedValue follows the target
                    // by at most one unit per second without overshooting.
                    lockedAmount += (float)ElapsedGameTime.TotalSeconds / 2.0f;
                    if (lockedAmount > MathHelper.Pi) lockedAmount -= MathHelper.Pi;
                    float lockedTarget = 0.5f + (float)Math.Sin(lockedAmount) * 0.5f;
                    if (lockedValue < lockedTarget)
                    {
                        lockedValue += (float)Math.Min(ElapsedGameTime.TotalSeconds, lockedTarget - lockedValue);
                    }
                    else if (lockedValue > lockedTarget)
                    {
                        lockedValue -= (float)Math.Min(ElapsedGameTime.TotalSeconds, lockedValue - lockedTarget);
                    }
                }
                else
                {
                    // Outside Locked, the value falls by one per second and stops at zero.
                    if (lockedValue > 0.0f)
                    {
                        lockedValue -= (float)ElapsedGameTime.TotalSeconds;
                        if (lockedValue < 0.0f)
                        {
                            lockedValue = 0.0f;
                        }
                    }

                }

            }

            switch (doorState)
            {
                case DoorState.Opening:
                    // Collision switches off once the swing passes 45 degrees, for example after
                    // 0.8 seconds at 0.8 radians. The swing then clamps at a quarter turn after
                    // about 1.57 seconds, when the door becomes Open and navigable.
                    if (maxRotation > 0.0f)
                    {
                        doorRotation += (float)ElapsedGameTime.TotalSeconds;

                        if (doorRotation > MathHelper.PiOver4)
                        {
                            collisionModel.enabled = false;
                        }
                        if (doorRotation > MathHelper.PiOver2)
                        {
                            doorRotation = MathHelper.PiOver2;
                            doorState = DoorState.Open;
                            room.SetNearestPoly(position, true);
                        }

                    }
                    else
                    {
                        doorRotation -= (float)ElapsedGameTime.TotalSeconds;

                        if (doorRotation < -MathHelper.PiOver4)
                        {
                            collisionModel.enabled = false;
                        }
                        if (doorRotation < -MathHelper.PiOver2)
                        {
                            doorRotation = -MathHelper.PiOver2;
                            doorState = DoorState.Open;
                            room.SetNearestPoly(position, true);
                        }

                    }
                    break;

                // Only doors that do not start open count down here; at zero RunClose begins
                // closing.
                case DoorState.Open:
                    if (closeTime > 0.0f && startOpen == false)
                    {
                        closeTime -= (float)ElapsedGameTime.TotalSeconds;
                        if (closeTime <= 0.0f)
                        {
                            RunClose(0);
                        }
                    }
                    break;

                // Closing pauses on any frame where room.CheckPlayers reports true for the
                // collision bounds. Reaching zero re-enables collision, blocks navigation and
                // shuts the portals.
                case DoorState.Closing:
                    if (room.CheckPlayers(collisionModel.bounds) == false)
                    {
                        if (maxRotation > 0.0f)
                        {
                            doorRotation -= (float)ElapsedGameTime.TotalSeconds;
                            if (doorRotation < 0.0f)
                            {
                                doorRotation = 0.0f;
                                doorState = DoorState.Closed;
                                collisionModel.enabled = true;
                                room.SetNearestPoly(position, false);
                                if (portals != null)
                                {
                                    foreach (AreaPortal portal in portals)
                                    {
                                        portal.portalOpen = false;
                                    }
                                    room.Level.FloodAreas();
                                }
                            }
                        }
                        else
                        {
                            doorRotation += (float)ElapsedGameTime.TotalSeconds;
                            if (doorRotation > 0.0f)
                            {
                                doorRotation = 0.0f;
                                doorState = DoorState.Closed;
                                collisionModel.enabled = true;
                                room.SetNearestPoly(position, false);
                                if (portals != null)
                                {
                                    foreach (AreaPortal portal in portals)
                                    {
                                        portal.portalOpen = false;
                                    }
                                    room.Level.FloodAreas();
                                }
                            }
                        }
                    }
                    break;

                // Doors that start open count down in the Closed state that RunClose prepared,
                // then reopen.
                case DoorState.Closed:
                    if (closeTime > 0.0f && startOpen)
                    {
                        closeTime -= (float)ElapsedGameTime.TotalSeconds;
                        if (closeTime <= 0.0f)
                        {
                            RunOpen(0, Vector3.Zero);
                        }
                    }
                    break;

                // Behaves like Closing but ends Locked and plays the slam.
                case DoorState.Locking:
                    if (room.CheckPlayers(collisionModel.bounds) == false)
                    {
                        if (maxRotation > 0.0f)
                        {
                            doorRotation -= (float)ElapsedGameTime.TotalSeconds;

                            if (doorRotation < 0.0f)
                            {
                                doorRotation = 0.0f;
                                doorState = DoorState.Locked;
                                collisionModel.enabled = true;
                                playSlamSound();
                                room.SetNearestPoly(position, false);
                                if (portals != null)
                                {
                                    foreach (AreaPortal portal in portals)
                                    {
                                        portal.portalOpen = false;
                                    }
                                    room.Level.FloodAreas();
                                }
                            }
                        }
                        else
                        {
                            doorRotation += (float)ElapsedGameTime.TotalSeconds;

                            if (doorRotation > 0.0f)
                            {
                                doorRotation = 0.0f;
                                doorState = DoorState.Locked;
                                collisionModel.enabled = true;
                                playSlamSound();
                                if (portals != null)
                                {
                                    foreach (AreaPortal portal in portals)
                                    {
                                        portal.portalOpen = false;
                                    }
                                    room.Level.FloodAreas();
                                }
                            }
                        }
                    }
                    break;
            }

            // The matrix is rebuilt every frame, whatever the state.
            SetPosition();

            frameTime += ElapsedGameTime;
        }

        /// <summary>
        /// Needs the collision model, so it can only be called after the door has loaded.
        /// </summary>
        public override void SetCheckPoint()
        {
            CheckPointState = new SaveState(this);
        }

        /// <summary>
        /// Converts the last snapshot, not the live state.
        /// </summary>
        public override DoorCheckPointData GetCheckPoint()
        {
            return CheckPointState.GetCheckPoint(this);
        }

        /// <summary>
        /// After a restore, Open, Opening and Closing doors reload the timer and open their
        /// portals, and Closed doors shut them, while Locked and Locking leave the portals as they
        /// are. closeTime is not saved, so a restored open door restarts its full countdown.
        /// </summary>
        void UpdateDoor()
        {
            if (doorState == DoorState.Open || doorState == DoorState.Opening || doorState == DoorState.Closing)
            {
                closeTime = closeDelay;
                if (portals != null)
                {
                    foreach (AreaPortal portal in portals)
                    {
                        portal.portalOpen = true;
                    }
                    room.Level.FloodAreas();
                }
            }
            else if (doorState == DoorState.Closed)
            {
                if (portals != null)
                {
                    foreach (AreaPortal portal in portals)
                    {
                        portal.portalOpen = false;
                    }
                    room.Level.FloodAreas();
                }
            }
        }

        /// <summary>
        /// Also overwrites the snapshot, so a later parameterless restore returns to this same
        /// data.
        /// </summary>
        public override void RestoreCheckPoint(DoorCheckPointData checkPoint)
        {
            CheckPointState.RestoreState(this, checkPoint);

            UpdateDoor();
        }

        /// <summary>
        /// Returns to the state from the last SetCheckPoint.
        /// </summary>
        public override void RestoreCheckPoint()
        {
            CheckPointState.RestoreState(this);

            UpdateDoor();
        }

        /// <summary>
        /// Stored in a field, so calling RestoreState on that field changes it in place. It keeps
        /// the state, swing, lock pulse, collision flag, keys and message count, but not the timer,
        /// position or portal flags.
        /// </summary>
        public struct SaveState
        {
            DoorState doorState;
            float doorRotation;
            float lockedValue;
            float lockedAmount;
            bool cm_enabled;
            int keys;
            int messageCount;

            public SaveState(GameDoor spawner)
            {
                doorState = spawner.doorState;
                doorRotation = spawner.doorRotation;
                lockedValue = spawner.lockedValue;
                lockedAmount = spawner.lockedAmount;
                cm_enabled = spawner.collisionModel.enabled;
                keys = spawner.keys;
                messageCount = spawner.messageCount;
            }

            /// <summary>
            /// Adds the door's name and stores the state as an int.
            /// </summary>
            public DoorCheckPointData GetCheckPoint(GameDoor spawner)
            {
                DoorCheckPointData data = new DoorCheckPointData();
                data.name = spawner.name;
                data.doorState = (int)doorState;
                data.doorRotation = doorRotation;
                data.lockedValue = lockedValue;
                data.lockedAmount = lockedAmount;
                data.cm_enabled = cm_enabled;
                data.keys = keys;
                data.messageCount = messageCount;
                return data;
            }

            public void RestoreState(GameDoor spawner, DoorCheckPointData checkPoint)
            {
                spawner.doorState = doorState = (DoorState)checkPoint.doorState;
                spawner.doorRotation = doorRotation = checkPoint.doorRotation;
                spawner.lockedValue = lockedValue = checkPoint.lockedValue;
                spawner.lockedAmount = lockedAmount = checkPoint.lockedAmount;
                spawner.collisionModel.enabled = cm_enabled = checkPoint.cm_enabled;
                spawner.keys = keys = checkPoint.keys;
                spawner.messageCount = messageCount = checkPoint.messageCount;
            }

            public void RestoreState(GameDoor spawner)
            {
                spawner.doorState = doorState;
                spawner.doorRotation = doorRotation;
                spawner.lockedValue = lockedValue;
                spawner.lockedAmount = lockedAmount;
                spawner.collisionModel.enabled = cm_enabled;
                spawner.keys = keys;
                spawner.messageCount = messageCount;
            }
        }

        /// <summary>
        /// Writes the world, view and projection matrices into slots 2, 4 and 6 of every settings
        /// entry. ambientOffset grows by 0.001 times frameRate on each call and is written to slot
        /// 7 only when sliding is set.
        /// </summary>
        public void UpdateDoorModelParameters(Camera camera, Matrix world)
        {
            ambientOffset += 0.001f * frameRate;

            for (int i = 0; i < effectParameterSettings.Length; i++)
            {
                EffectParameterSettings effectParameterSetting = effectParameterSettings[i];
                effectParameterSetting.SetValue(2, world);
                effectParameterSetting.SetValue(4, camera.View);
                effectParameterSetting.SetValue(6, camera.Projection);
                if (sliding)
                {
                    effectParameterSetting.SetValue(7, ambientOffset);
                }
            }
        }

        /// <summary>
        /// Must run after every door has loaded, since LoadBrushContent fills the managers.
        /// </summary>
        public static void InitializeInstancedBrushes(GraphicsDevice graphics)
        {
            foreach (BaseMeshManager baseMeshMgr in meshManagers.Values)
            {
                baseMeshMgr.Initialize(graphics);
            }
        }

        /// <summary>
        /// Copies the matrix under the lock for the effect parameters. Studio meshes draw directly
        /// and are counted, while each brush mesh goes with the matrix to its material's shared
        /// manager.
        /// </summary>
        public override void Draw(GraphicsDevice graphics, Camera camera)
        {
            Matrix r;
            lock (positionLock)
            {
                r = rotationMatrix;
            }
            UpdateDoorModelParameters(camera, r);
            if (studioModel != null)
            {
                foreach (StudioMesh mesh in studioModel.meshes)
                {
                    GameMgr.drawPrimitivesCount++;
                    (mesh.modelMesh).Draw();
                }
            }
            if (brushModel != null)
            {
                for (int i = 0; i < brushModel.Meshes.Length; i++)
                {
                    BaseMeshMgr[i].Draw(brushModel.Meshes[i], rotationMatrix);
                }
            }
        }

        /// <summary>
        /// Renders each shared manager whose instanceCount is positive, once for all doors.
        /// </summary>
        public static void DrawInstancedBrushes(GraphicsDevice graphics, Camera camera)
        {
            foreach (BaseMeshManager BaseMeshMgr in meshManagers.Values)
            {
                if (BaseMeshMgr.instanceCount > 0)
                {
                    BaseMeshMgr.InstancedDraw(graphics, camera);
                }
            }
        }
    }
}
