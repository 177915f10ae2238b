/*
 * Declares plain data records with no logic: enumerations for lighting, instancing and lightning
 * subdivision options, a flat save record of settings and player progress, and checkpoint structs
 * that capture per-object state. CheckPointData holds arrays of the smaller snapshot structs, and
 * the structs marked [Serializable] can be serialized with it as one graph. A small interface
 * declares content loading and reset for screens. Nothing here imposes an order of calls.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{
	/// <summary>
	/// Members have no explicit values, so they number from 0 in declaration order: Nondirectional
	/// is 0 and Box is 4. Inserting or reordering members changes any integer already stored for
	/// them.
	/// </summary>
	public enum LightType
	{
		Nondirectional,
		Directional,
		Constant,
		Point,
		Box
	}
	public enum InstancingTechnique
	{
		HardwareInstancing,
		NoInstancing,
		NoInstancingOrStateBatching
	}
	public enum LightningSubdivisionOp
	{
		Jitter,
		JitterAndFork
	}


	/// <summary>
	/// A value type without [Serializable], unlike the checkpoint structs below; assigning it
	/// copies every field, including the Vector2 position.
	/// </summary>
	public struct SaveGameData
	{
        /// <summary>
        /// Each member is a single distinct bit, so several can be combined with bitwise OR and
        /// tested with AND; no member uses 0x08, so HasRifle is 0x10. Without [Flags], ToString on
        /// a combination such as 0x05 prints "5" rather than member names.
        /// </summary>
        public enum WeaponFlags
        {
            HasSword = 0x01,
            HasChainSaw = 0x02,
            HasPistol = 0x04,
            HasRifle = 0x10,
            HasShotGun = 0x20,
            HasMachineGun = 0x40,
            HasFlameThrower = 0x80,
            HasMiniGun = 0x100,
            HasRocketLauncher = 0x200,
        };

		public int MusicVolume;
		public int EffectsVolume;
		public int Brightness;
		public int LevelId;
		public int LevelSeed;
		public int PlayerModel;
		public Vector2 PlayerPosition;
		public int Difficulty;
		public int Weapons;
		public int HealthUpgrades;
		public int PistolUpgrades;
		public int RifleUpgrades;
		public int ShotgunUpgrades;
		public int FlameThrowerUpgrades;
		public int MachineGunUpgrades;
		public int RocketLauncherUpgrades;
		public int MiniGunUpgrades;
		public int PistolAmmo;
		public int RifleAmmo;
		public int ShotgunAmmo;
		public int FlameThrowerAmmo;
		public int MachineGunAmmo;
		public int RocketLauncherAmmo;
		public int MiniGunAmmo;
		public int Grenades;
		public int CurrentWeapon;
		public int Money;
		public int Score;
		public int MazeSize;
	}

	/// <summary>
	/// Copying this struct copies only the array references, so both copies share and change the
	/// same element arrays; a default instance has every array null.
	/// </summary>
	[Serializable]
	public struct CheckPointData
	{
		public string levelName;
		public int levelID;
		public int difficulty;
		public PlayerCheckPointData[] players;
		public PlayerCheckPointData[] levelPlayers;
		public SpawnerCheckPointData[] spawners;
		public DoorCheckPointData[] doors;
		public EnemyCheckPointData[] enemies;
		public StaticModelCheckPointData[] models;
		public LogicAutoSaveCheckPointData[] autoSaveCheckPoint;
		public ScriptCheckPointData[] scriptCheckPoint;
		public PickupCheckPointData[] pickupCheckPoint;

	}
	[Serializable]
	public struct PlayerCheckPointData
	{
		public bool valid;
		public int cartridgeAmmo;
		public int cartridgeUpgrades;
		public int boltAmmo;
		public int boltUpgrades;
		public bool pistolEnabled;
		public bool rifleEnabled;
		public bool shotgunEnabled;
		public bool crossbowEnabled;
		public bool circleEnabled;
		public int pistolUpgrades;
		public int rifleUpgrades;
		public int shotgunUpgrades;
		public int healthUpgrades;
		public int weaponType;
		public int grenades;
		public int health;
		public int Money;
		public int Score;
		public int MaxArenaHealth;
		public Vector3 position;
		public float angle;
		public int nonPistolShots;
		public bool deaths;
		public int pickups;
		public int purchases;
		public bool noAchievements;
	}
	[Serializable]
	public struct EnemyCheckPointData
	{
		public Vector3 position;
		public Vector3 startPosition;
		public float direction;
		public int EnemyModelType;
		public bool playerSeen;
        public bool WaitForLOS;
		public string spawner;
		public int health;
		public bool isAlive;
		public float speed;
		public string initialPathNode;
		public string currentPathNode;
		public string hintGroup;
		public string Squad;
		public int grenadeCount;
	}
	[Serializable]
	public struct SwitchCheckPointData
	{
		public string name;
		public int switchState;
		public bool enabled;
		public bool cm_enabled;
		
	}
	[Serializable]
	public struct DoorCheckPointData
	{
		public string name;
		public int doorState;
		public float doorRotation;
		public float lockedValue;
		public float lockedAmount;
		public int keys;
		public int messageCount;
		public bool cm_enabled;
		
	}
	[Serializable]
	public struct StaticModelCheckPointData
	{
		public string name;
		public int health;
		public bool valid;
		
	}
	[Serializable]
	public struct SpawnerCheckPointData
	{
		public string name;
		public int aliveCount;
		public int maxCount;
		public int MaxEnemies;
        public bool active;
        public bool done;
        public bool first;
		
	}
	[Serializable]
	public struct LogicAutoSaveCheckPointData
	{
		public string name;
		public bool SaveEnabled;
	}

    /// <summary>
    /// Declared without an access modifier, so it is internal to its assembly.
    /// </summary>
    interface BaseScreen
    {
        void LoadContent(GraphicsDevice graphics, Microsoft.Xna.Framework.Content.ContentManager content);
        void Reset();
    }

}
