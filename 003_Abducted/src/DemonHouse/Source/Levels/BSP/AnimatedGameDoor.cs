/*
 * Runs a door entity built from a BSP level entity and a skinned model. LoadModelContent loads the
 * model and its "open", "closed" and "opening" clips, reads the entity's key/value pairs through
 * SetParameters, builds the collision model and registers the door with the GameMgr. Initialize
 * then turns the stored OnOpen/OnClose command strings into trigger actions. The Run* methods move
 * doorState between Closed, Opening, Open, Closing, Locking and Locked, starting the matching clip
 * and mostly toggling collision, portals, sound and trigger actions. Update animates that state
 * each frame and publishes skin transforms through DrawInfo, which Draw reads back. SaveState
 * snapshots the door for checkpoints.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using SkinnedModel;
using EasyStorage;
using BSPLoader;

namespace Abducted
{
	class AnimatedGameDoor : BaseDoor
	{
		GameMgr room;
		int doorSoundID;
		List<TriggerAction> actions;
		List<BSPLoader.Level.AreaPortal> portals;

		/// <summary>
		/// Seconds the door stays open before closing itself, taken from "returndelay". With 0 the
		/// door never closes on its own, because Update only counts down while closeTime is above
		/// zero.
		/// </summary>
		int closeDelay;
		float closeTime;

		/// <summary>
		/// keyCount is how many keys the door needs; keys counts those already given through
		/// AddKey.
		/// </summary>
		int keyCount;
		string keyType;
		float doorPose;
		/// <summary>
		/// Slot in DrawInfo where SetPosition stores this door's skin transforms and Draw reads
		/// them; Draw does nothing while it is negative.
		/// </summary>
		int drawIndex;
		int keys;

		public List<TriggerAction> Actions
		{
			get { return actions; }
			set { actions = value; }
		}

		/// <summary>
		/// The list is created on first use, so portals stays null for a door with no portals;
		/// every portal loop checks for null before calling FloodAreas.
		/// </summary>
		public void AddPortal(BSPLoader.Level.AreaPortal portal)
		{
			if (portals == null)
			{
				portals = new List<BSPLoader.Level.AreaPortal>();
			}
			portals.Add(portal);
		}

		public static void Reset()
		{
			return; 
		}


		/// <summary>
		/// Model bounds rotated into the door's orientation; used only for the collision model,
		/// without the padding that bbox gets.
		/// </summary>
		BoundingBox collisionBounds;

		Vector3 axis;
		
		/// <summary>
		/// Open progress from 0 (closed) to 1 (open). Opening adds half the elapsed seconds, so a
		/// full open takes about 2 s; Closing takes about 10 s, Locking about 1 s.
		/// </summary>
		float doorRotation;
		float maxRotation;
		Vector3 rotationPoint;
		/// <summary>
		/// When true, the collision model is enabled while the door is open or opening and disabled
		/// while it is closing or closed; when false, the opposite holds.
		/// </summary>
		bool openCollision = true;

		/// <summary>
		/// Padding for bbox: the minimum corner moves 500 units down X and the maximum corner 80
		/// units up Y, both before rotation.
		/// </summary>
		Vector3 subBounds = new Vector3(500, 0 , 0);
		Vector3 addBounds = new Vector3(0, 80, 0);
		
		object positionLock = new object();

		/// <summary>
		/// lockedAmount is a phase that advances while Locked; lockedValue eases toward a sine
		/// pulse of it and fades back to 0 once unlocked.
		/// </summary>
		float lockedValue;
		float lockedAmount;

		BSPLoader.Level.CollisionModel collisionModel;

		string doorSound = "sounds/electronicdoor";
		List<string> OpenActionCmds = new List<string>();
		List<string> CloseActionCmds = new List<string>();

		Matrix[] skinTransforms;
		protected AnimatedCharacter animatedModel;
		protected AnimationClip open_clip;
		protected AnimationClip closed_clip;
		protected AnimationClip opening_clip;

		List<TriggerAction> OpenActions = new List<TriggerAction>();
		List<TriggerAction> CloseActions = new List<TriggerAction>();

		public AnimatedGameDoor(GameMgr room)
		{
			this.room = room;
			entityType = 5;
		}

		public override BaseModel.ModelType GetModelType()
		{
			return BaseModel.ModelType.Door;
		}

		/// <summary>
		/// Snapshot taken by SetCheckPoint and read by GetCheckPoint and both RestoreCheckPoint
		/// overloads.
		/// </summary>
		SaveState CheckPointState;

		/// <summary>
		/// Copy of the door's state, rotation, locked pulse and collision flag. The constructor
		/// reads collisionModel, so it can only be built after InitDoor has run.
		/// </summary>
		public struct SaveState
		{
			BaseDoor.DoorState doorState;

			float doorRotation;

			float lockedValue;
			float lockedAmount;

			bool cm_enabled;

			public SaveState(AnimatedGameDoor spawner)
			{
				doorState = spawner.doorState;
				doorRotation = spawner.doorRotation;

				lockedValue = spawner.lockedValue;
				lockedAmount = spawner.lockedAmount;

				cm_enabled = spawner.collisionModel.enabled;
			}

			public DoorCheckPointData GetCheckPoint(AnimatedGameDoor spawner)
			{
				return new DoorCheckPointData
				{
					name = spawner.name,
					doorState = (int)doorState,
					doorRotation = doorRotation,

					lockedValue = lockedValue,
					lockedAmount = lockedAmount,

					cm_enabled = cm_enabled,
				};
			}

			/// <summary>
			/// Writes the checkpoint values into the door and into this snapshot, so a later
			/// parameterless RestoreState returns the door to the same loaded state.
			/// </summary>
			public void RestoreState(AnimatedGameDoor spawner, DoorCheckPointData checkPoint)
			{
				doorState = (BaseDoor.DoorState)(spawner.doorState = (BaseDoor.DoorState)(checkPoint.doorState));
				doorRotation = spawner.doorRotation = checkPoint.doorRotation;

				lockedValue = spawner.lockedValue = checkPoint.lockedValue;
				lockedAmount = spawner.lockedAmount = checkPoint.lockedAmount;

				cm_enabled = spawner.collisionModel.enabled = checkPoint.cm_enabled;
			}

			public void RestoreState(AnimatedGameDoor spawner)
			{
				spawner.doorState = doorState;
				spawner.doorRotation = doorRotation;

				spawner.lockedValue = lockedValue;
				spawner.lockedAmount = lockedAmount;

				spawner.collisionModel.enabled = cm_enabled;
			}
		}

		/// <summary>
		/// Reads the entity's key/value pairs. A missing key leaves the current value unchanged.
		/// Each key uses only its first value, except OnOpen and OnClose, which keep every value.
		/// </summary>
		void SetParameters(BSPLoader.Level.Entity entity)
		{
			List<string> value;
			if (entity.keyvalues.TryGetValue("origin", out value))
			{
				position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(value[0]));
			}

			if (entity.keyvalues.TryGetValue("angles", out value))
			{
				rotation = BSPConvert.ConvertToVector3(value[0]);
				// Degrees to radians (pi / 180).
				rotation *= 0.01745329f;
			}

			if (entity.keyvalues.TryGetValue("distance", out value))
			{
				maxRotation = BSPConvert.ToSingle(value[0]);
				maxRotation *= 0.01745329f;
			}

			if (entity.keyvalues.TryGetValue("keycount", out value))
				keyCount = BSPConvert.ToInt32(value[0]);

			if (entity.keyvalues.TryGetValue("keycount", out value))
				keyCount = BSPConvert.ToInt32(value[0]);

			if (entity.keyvalues.TryGetValue("keytype", out value))
				keyType = value[0];

			if (entity.keyvalues.TryGetValue("returndelay", out value))
				closeDelay = BSPConvert.ToInt32(value[0]);

			if (entity.keyvalues.TryGetValue("OnOpen", out value))
				foreach (string valuestring in value)
					OpenActionCmds.Add(valuestring);

			if (entity.keyvalues.TryGetValue("OnClose", out value))
				foreach (string valuestring in value)
					CloseActionCmds.Add(valuestring);

			// soundmoveoverride wins over StartSound; if neither key is present, the default sound
			// path stays.
			if (entity.keyvalues.TryGetValue("soundmoveoverride", out value))
				doorSound = value[0];
					else if (entity.keyvalues.TryGetValue("StartSound", out value))
						doorSound = value[0];

			// The value holds two coordinate triples separated by a comma and one space; Comma + 2
			// skips both characters. For example, "0 0 0, 0 0 64" splits into "0 0 0" and "0 0
			// 64", and axis becomes the normalized difference.
			if (entity.keyvalues.TryGetValue("axis", out value))
			{
				int Comma = value[0].IndexOf(',');
				string xyzBegin = value[0].Substring(0, Comma);
				string xyzEnd = value[0].Substring(Comma + 2, value[0].Length - Comma - 2);
				Vector3 Begin = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(xyzBegin));
				Vector3 End = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(xyzEnd));
				axis = Vector3.Normalize(End - Begin);
				rotationPoint = CollisionRoutines.CheckPointLine(Begin, End, position);
			}

			if (entity.keyvalues.TryGetValue("targetname", out value))
				name = value[0];

			// Flags are tested in order, so later ones win: START_LOCKED overrides START_OPEN, and
			// Y_AXIS overrides X_AXIS.
			if (entity.keyvalues.TryGetValue("spawnflags", out value))
			{
				int spawnFlag = BSPConvert.ToInt32(value[0]);

				if ((spawnFlag & 1) != 0)	// START_OPEN
				{
					doorState = DoorState.Open;
				}

				if ((spawnFlag & 2048) != 0)	// START_LOCKED
				{
					doorState = DoorState.Locked; ;
				}

				if ((spawnFlag & 64) != 0)	// X_AXIS
				{
					rotationPoint = position;
					axis = new Vector3(1, 0, 0);
				}

				if ((spawnFlag & 128) != 0)	// Y_AXIS
				{
					rotationPoint = position;
					axis = new Vector3(0, 0, 1);
				}
			}

		}

		/// <summary>
		/// SetPosition runs first to build rotationMatrix, so animatedModel must already exist.
		/// </summary>
		private void InitDoor(GameLevel level, BoundingBox bounds)
		{
			SetPosition(TimeSpan.Zero);

			// Only the two corners are rotated, and the per-component min and max are taken
			// because rotation can swap which corner is smaller.
			Vector3 a = Vector3.Transform(bounds.Min, rotationMatrix);
			Vector3 b = Vector3.Transform(bounds.Max, rotationMatrix);
			collisionBounds = new BoundingBox(Vector3.Min(a, b), Vector3.Max(a, b));

			collisionModel = CollisionRoutines.CreateCollisionModel(collisionBounds);
			collisionModel.owner = this;
			if (openCollision)
				collisionModel.enabled = doorState == DoorState.Open;
			CollisionRoutines.AddCollisionModel(level, collisionModel, collisionBounds);

			a = Vector3.Transform(bounds.Min - subBounds, rotationMatrix);
			b = Vector3.Transform(bounds.Max + addBounds, rotationMatrix);
			bbox = new BoundingBox(Vector3.Min(a, b), Vector3.Max(a, b));

			// LoadModelContent sets modelType to Door before calling this, so on that path the
			// door always joins the room's entity, door and checkpoint collections under its name.
			if (modelType == BaseModel.ModelType.Door)
			{
				room.Entities.Add(this);
				room.Doors.Add(this);
				room.AllDoors.Add(name, this);

				room.CheckPointEntities.Add(Name, this);
			}
		}
		/// <summary>
		/// The order matters. The state is forced to Closed before SetParameters so spawnflags can
		/// override it. The clips must exist before the open clip is chosen, and InitDoor needs the
		/// parsed position and rotation. Throws InvalidOperationException when the model has no
		/// SkinningData tag.
		/// </summary>
		public void LoadModelContent(ContentManager content, ContentManager modelContent, GraphicsDevice graphics, BSPLoader.Level.Entity entity, GameLevel level)
		{
			List<string> model_value;
			entity.keyvalues.TryGetValue("model", out model_value);
			
			modelType = BaseModel.ModelType.Door;

			// The content name is the model path without its extension, e.g. "models/door.mdl"
			// loads "door" from the "models" directory.
			string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(model_value[0]), System.IO.Path.GetFileNameWithoutExtension(model_value[0]));
			model = modelContent.Load<Model>(path);

			entityType = 5;

			SkinningData modelSkinningData = model.Tag as SkinningData;

			if (modelSkinningData == null)
				throw new InvalidOperationException("This model does not contain a SkinningData tag.");

			model_bbox = modelSkinningData.BoundingBox;

			animatedModel = new AnimatedCharacter(modelSkinningData);

			open_clip = modelSkinningData.AnimationClips["open"];
			closed_clip = modelSkinningData.AnimationClips["closed"];
			opening_clip = modelSkinningData.AnimationClips["opening"];

			animatedModel.StartClip(closed_clip);
			animatedModel.loopAnimation = false;

			drawIndex = DrawInfo.GetDrawIndex(modelSkinningData.BoneNames.Count);

			// Maps effect parameter names to the slot numbers that UpdateDoorModelParameters
			// passes to SetValue: 3 for bones, 4 for view, 6 for projection.
			Dictionary<string, int> effectParams = new Dictionary<string, int>()
			{
				{ "Bones", 3 },
				{ "View", 4 },
				{ "Projection", 6 },
				{ "EyePosition", 9 }
			};
			List<EffectParameterSettings> settings = new List<EffectParameterSettings>();
			foreach (ModelMesh mesh in model.Meshes)
				foreach (Effect effect in mesh.Effects)
				{
					EffectParameterSettings set = new EffectParameterSettings(effect, 20);
					set.SetEffectParameters(effectParams);
					set.UpdateParameters();
					settings.Add(set);
				}
			effectParameterSettings = settings.ToArray();


			doorState = DoorState.Closed;
			SetParameters(entity);
			if (doorState == DoorState.Open)
				animatedModel.StartClip(open_clip);

			InitDoor(level, model_bbox);

			doorSoundID = SoundManager.AddSound(content, doorSound, false);


			// Progress matches the start state; a Locked or Closed door starts at 0.
			if (doorState == DoorState.Open)
				doorRotation = 1.0f;
			else
				doorRotation = 0.0f;
		}

		/// <summary>
		/// Must run after LoadModelContent has filled the command lists. Each string is split on
		/// commas, and the second field is passed to ParseCommand before the first. A string with
		/// no comma throws IndexOutOfRangeException. Calling this twice adds each action twice.
		/// </summary>
		public override void Initialize(GameMgr gameMgr)
		{
			TriggerAction act;

			if (OpenActionCmds != null)
				foreach (string CmdString in OpenActionCmds)
				{
					string[] SplitString = CmdString.Split(',');
					act = new TriggerAction();
					act.ParseCommand(SplitString[1], SplitString[0], gameMgr, TriggerAction.TriggerMode.Enter, TriggerAction.FlagOp.FlagIgnore, 0);
					OpenActions.Add(act);
				}

			if (CloseActionCmds != null)
				foreach (string CmdString in CloseActionCmds)
				{
					string[] SplitString = CmdString.Split(',');
					act = new TriggerAction();
					act.ParseCommand(SplitString[1], SplitString[0], gameMgr, TriggerAction.TriggerMode.Enter, TriggerAction.FlagOp.FlagIgnore, 0);
					CloseActions.Add(act);
				}
		}

		/// <summary>
		/// Marks the nearest navigation polygon passable only when the door is fully open.
		/// </summary>
		public override void SetNavigation()
		{
			if (doorState == DoorState.Open)
				room.SetNearestPoly(position, true);
			else
				room.SetNearestPoly(position, false);
		}

		/// <summary>
		/// Volume comes from the distance between the door and the closest player. Nothing plays
		/// when there is no player or the volume is zero.
		/// </summary>
		void playDoorSound()
		{
			PlayerModel player = room.GetClosestPlayer(position);
			if (player != null)
			{
				float Volume = SoundManager.Volume(player.Position, position, 200.0f, 1200.0f);
				if (Volume > 0.0f)
					SoundManager.Play(room, doorSoundID, Volume);
			}
		}

		/// <summary>
		/// Acts only on an Open door whose auto-close timer has run out; Update calls it at that
		/// moment. Portals stay open until Update finishes the Closing state.
		/// </summary>
		public override void RunClose(int index)
		{
			if (doorState != DoorState.Open || closeTime > 0)
				return;

			animatedModel.StartClip(closed_clip);
			animatedModel.loopAnimation = false;

			doorState = DoorState.Closing;
			collisionModel.enabled = openCollision ? false : true;
			playDoorSound();
			foreach (TriggerAction act in CloseActions)
				act.RunAction(Vector3.Zero, null);
		}

		/// <summary>
		/// Toggles the door: Closed starts opening and Open starts closing. A Locked door missing
		/// keys shows a message, e.g. keyCount 3 and keys 1 with keyType "keycard" gives "You must
		/// find 2 keycards". A Locked door with enough keys returns false unless god mode is on.
		/// Moving states change nothing and return true.
		/// </summary>
		public override bool RunOpenClose(int index, Vector3 playerPosition)
		{
			if (doorState == DoorState.Locked && keyCount > keys)
			{
				// This local shadows the field; this.keys is the collected count.
				string keys;
				if (keyCount - this.keys > 1)
					keys = this.keyType + "s";
				else
					keys = this.keyType;
				
				room.GameMessage(TimeSpan.FromSeconds(5.0), new string[]
					{
						"This door is locked", 
						string.Format("You must find {0} " + keys, keyCount - this.keys), 
						"To open the door"}
				);
			}
			else if (doorState == DoorState.Locked && !GameSettings.GodMode) 
				return false;

			else if (doorState == DoorState.Closed)
			{
				closeTime = closeDelay;

				doorState = DoorState.Opening;
				playDoorSound();
				collisionModel.enabled = openCollision ? true : false;

				// Portals open when opening starts, so areas become connected at once; they close
				// only when Update finishes closing.
				if (portals != null)
				{
					foreach (BSPLoader.Level.AreaPortal portal in portals)
					{
						portal.portalOpen = true;
					}

					room.Level.FloodAreas();
				}

				foreach (TriggerAction act in OpenActions)
					act.RunAction(Vector3.Zero, null);

				animatedModel.StartClip(opening_clip);
				animatedModel.loopAnimation = false;
			}
			else if (doorState == DoorState.Open)
			{
				doorState = DoorState.Closing;
				playDoorSound();
				collisionModel.enabled = openCollision ? false : true;
				foreach (TriggerAction act in CloseActions)
					act.RunAction(Vector3.Zero, null);

				animatedModel.StartClip(closed_clip);
				animatedModel.loopAnimation = false;
			}

			return true;
		}

		/// <summary>
		/// The timer restarts even when the call returns false, so calling this on an Open door
		/// postpones its auto-close. Only a Closed door starts opening.
		/// </summary>
		public override bool RunOpen(int index, Vector3 playerPosition)
		{
			closeTime = closeDelay;

			if ((doorState == DoorState.Locked && !GameSettings.GodMode) || doorState != DoorState.Closed) 
				return false;

			
			animatedModel.StartClip(opening_clip);
			animatedModel.loopAnimation = false;

			doorState = DoorState.Opening;
			playDoorSound();
			collisionModel.enabled = openCollision ? true : false;

			if (portals != null)
			{
				foreach (BSPLoader.Level.AreaPortal portal in portals)
				{
					portal.portalOpen = true;
				}

				room.Level.FloodAreas();
			}

			foreach (TriggerAction act in OpenActions)
				act.RunAction(Vector3.Zero, null);

			return true;
		}

		/// <summary>
		/// A silent open: no sound, portals, trigger actions or timer reset, and only from Closed.
		/// </summary>
		public override void RunSetOpen(int index)
		{
			if (doorState != DoorState.Closed)
				return;

			doorState = DoorState.Opening;
			collisionModel.enabled = openCollision ? true : false;

			animatedModel.StartClip(opening_clip);
			animatedModel.loopAnimation = false;
		}

		/// <summary>
		/// A silent close from Open only, without waiting for the auto-close timer.
		/// </summary>
		public override void RunSetClose(int index)
		{
			if ((doorState == DoorState.Locked && !GameSettings.GodMode) || doorState != DoorState.Open)
				return;

			animatedModel.StartClip(closed_clip);
			animatedModel.loopAnimation = false;

			collisionModel.enabled = openCollision ? false : true;
			doorState = DoorState.Closing;
		}

		/// <summary>
		/// An Open door with its timer expired animates shut through Locking, while a Closed door
		/// locks at once. The closed clip and the closed collision setting apply in every case,
		/// even when the state is unchanged.
		/// </summary>
		public override void RunLock(int index)
		{
			if (doorState == DoorState.Open && closeTime <= 0.0f)
			{
				doorState = DoorState.Locking;
				playDoorSound();
			}
			else if (doorState == DoorState.Closed)
			{
				doorState = DoorState.Locked;
			}

			animatedModel.StartClip(closed_clip);
			animatedModel.loopAnimation = false;

			collisionModel.enabled = openCollision ? false : true;
		}

		/// <summary>
		/// Only Locked becomes Closed; the key count is left as it is.
		/// </summary>
		public override void RunUnlock(int index)
		{
			if (doorState == DoorState.Locked)
			{
				doorState = DoorState.Closed;
			}
		}

		/// <summary>
		/// For example, with keyCount 2 the first key only raises keys to 1, and the second unlocks
		/// the door and tries to open it. With keyCount 0 the first key already does this, and
		/// every later key repeats the attempt.
		/// </summary>
		public override void AddKey(Vector3 playerPosition)
		{
			keys++;
			if (keys >= keyCount)
			{
				RunUnlock(0);
				RunOpen(0, Vector3.Zero);
			}
		}

		/// <summary>
		/// Restarts the auto-close countdown; from Closed the door reopens through RunOpen, which
		/// only acts on a Closed door.
		/// </summary>
		public override void ResetTimer(int index, Vector3 playerPosition)
		{
			closeTime = closeDelay;

			if (doorState == DoorState.Closing || (doorState == DoorState.Closed))
				RunOpen(index, Vector3.Zero);
		}

		/// <summary>
		/// Returns false only for a Door-type model that is fully Closed; Locked and moving doors
		/// count as passable.
		/// </summary>
		public override bool CheckDoor()
		{
			if (modelType == BaseModel.ModelType.Grate)
				return true;
			else if (modelType == BaseModel.ModelType.Door)
			{
				if (doorState == DoorState.Closed)
					return false;
				else
					return true;
			}

			return true;
		}

		/// <summary>
		/// Builds the world matrix from yaw offset by pi/2 and negated pitch, advances the
		/// animation, then stores the skin transforms in the DrawInfo slot that Draw reads.
		/// </summary>
		void SetPosition(TimeSpan ElapsedGameTime)
		{
			rotationMatrix = Matrix.CreateRotationY(rotation.Y - 1.570796f) * Matrix.CreateRotationX(-rotation.X);
			rotationMatrix.Translation = position;

			animatedModel.UpdateBones(ElapsedGameTime, true, false);
			animatedModel.Update(rotationMatrix);

			skinTransforms = animatedModel.GetSkinTransforms();
			DrawInfo.UpdateDrawInfo(drawIndex, skinTransforms);
		}

		public override void Update(TimeSpan ElapsedGameTime)
		{
			if (modelType == BaseModel.ModelType.Door)
			{
				if (doorState == DoorState.Locked)
				{
					// The phase grows at half a radian per second and wraps within pi, so sin
					// stays between 0 and 1 and the target val stays between 0.5 and 1.
					// lockedValue moves toward it by at most the elapsed seconds, e.g. from 0 to
					// 0.5 in about 30 frames at 1/60 s each.
					lockedAmount += (float)ElapsedGameTime.TotalSeconds / 2;
					if (lockedAmount > MathHelper.Pi)
						lockedAmount -= MathHelper.Pi;

					float val = 0.5f + (float)Math.Sin(lockedAmount) * 0.5f;
					if (lockedValue < val)
						lockedValue += (float)Math.Min(ElapsedGameTime.TotalSeconds, val - lockedValue);
					else if (lockedValue > val)
						lockedValue -= (float)Math.Min(ElapsedGameTime.TotalSeconds, lockedValue - val);
				}
				else if (lockedValue > 0.0f)
				{
					lockedValue -= (float)ElapsedGameTime.TotalSeconds;
					if (lockedValue < 0.0f)
						lockedValue = 0.0f;
				}
			}

			switch (doorState)
			{
				case DoorState.Opening:
					{
						// At 1/60 s per frame this is about 120 frames from 0 to 1; on passing 1
						// the door becomes Open and its navigation polygon passable.
						doorRotation += (float)ElapsedGameTime.TotalSeconds / 2;
						if (doorRotation > 1.0f)
						{
							doorRotation = 1.0f;
							doorState = DoorState.Open;
							room.SetNearestPoly(position, true);

						}
					}
					break;
				case DoorState.Open:
					{
						if (closeTime > 0.0f)
						{
							closeTime -= (float)ElapsedGameTime.TotalSeconds;
							if (closeTime <= 0.0f)
								RunClose(0);
						}
					}
					break;
				case DoorState.Closing:
					{
						// Ten times slower than opening. On reaching 0 the door becomes Closed,
						// navigation is blocked and its portals close before areas are
						// flood-filled again.
						doorRotation -= (float)ElapsedGameTime.TotalSeconds / 10;
						if (doorRotation < 0.0f)
						{
							doorRotation = 0.0f;
							doorState = DoorState.Closed;
							room.SetNearestPoly(position, false);
							if (portals != null)
							{
								foreach (BSPLoader.Level.AreaPortal portal in portals)
									portal.portalOpen = false;
								room.Level.FloodAreas();
							}
						}
					}
					break;
				case DoorState.Locking:
					{
						// Locking leaves navigation and portals as they are.
						doorRotation -= (float)ElapsedGameTime.TotalSeconds;
						if (doorRotation < 0.0f)
						{
							doorRotation = 0.0f;
							doorState = DoorState.Locked;
						}
					}
					break;
			}

			// Runs after any state change so the published skin transforms match the current clip.
			SetPosition(ElapsedGameTime);
			frameTime += ElapsedGameTime;
		}
		public override void SetCheckPoint() { CheckPointState = new SaveState(this); }
		public override DoorCheckPointData GetCheckPoint()
		{
			return CheckPointState.GetCheckPoint(this);
		}

		/// <summary>
		/// Re-syncs portals after a restore. Open, Opening and Closing also restart the timer and
		/// open the portals; Closed closes them; Locked and Locking leave them as they are.
		/// </summary>
		private void UpdateDoor()
		{
			if (doorState == DoorState.Open || doorState == DoorState.Opening || doorState == DoorState.Closing)
			{
				closeTime = closeDelay;
				if (portals != null)
				{
					foreach (BSPLoader.Level.AreaPortal portal in portals)
						portal.portalOpen = true;
					room.Level.FloodAreas();
				}
			}
			else if (doorState == DoorState.Closed)
			{
				if (portals != null)
				{
					foreach (BSPLoader.Level.AreaPortal portal in portals)
						portal.portalOpen = false;
					room.Level.FloodAreas();
				}
			}
		}

		/// <summary>
		/// Closing, Locked and Locking all fall back to the closed clip. Navigation polygons are
		/// not updated here.
		/// </summary>
		public override void RestoreCheckPoint(DoorCheckPointData checkPoint)
		{
			CheckPointState.RestoreState(this, checkPoint);
			UpdateDoor();
			if(doorState == DoorState.Open)
				animatedModel.StartClip(open_clip);
			else if(doorState == DoorState.Opening)
				animatedModel.StartClip(opening_clip);
			else
				animatedModel.StartClip(closed_clip);
		}
		public override void RestoreCheckPoint()
		{
			CheckPointState.RestoreState(this);
			UpdateDoor();
			if (doorState == DoorState.Open)
				animatedModel.StartClip(open_clip);
			else if (doorState == DoorState.Opening)
				animatedModel.StartClip(opening_clip);
			else
				animatedModel.StartClip(closed_clip);
		}

		/// <summary>
		/// ambientOffset grows by 0.001 times frameRate on every call; slot 7 is written only while
		/// sliding.
		/// </summary>
		public void UpdateDoorModelParameters(Camera camera, Matrix[] skinTransforms)
		{
			ambientOffset += .001f * frameRate;

			for (int i = 0; i < effectParameterSettings.Length; i++)
			{
				EffectParameterSettings pass = effectParameterSettings[i];

				pass.SetValue(3, skinTransforms);
				
				pass.SetValue(4, camera.View);
				pass.SetValue(6, camera.Projection);

				if (sliding)
				{
					pass.SetValue(7, ambientOffset);

				}
			}
		}

		/// <summary>
		/// Needs a valid draw slot and transforms already published by SetPosition. Each mesh adds
		/// one to GameMgr.drawPrimitivesCount and draws with every effect set to
		/// "DefaultTechnique".
		/// </summary>
		public override void Draw(GraphicsDevice graphics, Camera camera)
		{
			if (drawIndex < 0)
				return;

			Matrix[] skinTransforms = DrawInfo.GetDrawInfo(drawIndex);
			if(skinTransforms == null)
				return;

			UpdateDoorModelParameters(camera, skinTransforms);

			foreach (ModelMesh mesh in model.Meshes)
			{
				GameMgr.drawPrimitivesCount++;
				for (int k = 0; k < mesh.Effects.Count; k++)
					mesh.Effects[k].CurrentTechnique = mesh.Effects[k].Techniques["DefaultTechnique"];

				mesh.Draw();
			}
		}
	}
}
