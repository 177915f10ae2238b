/*
 * Provides an enemy spawn point built from a map entity's key/values. CreateSpawnPoint registers
 * it with the game manager and adds it to a named group whose squad all its spawns share.
 * Initialize must run afterwards to resolve the target path node and turn the raw command strings
 * into trigger actions. During play, Spawn raises the live count and runs the spawn actions, and
 * ZombieDied lowers it and runs the done actions once it reaches zero. SaveState snapshots and
 * restores the counters for checkpoints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using BSPLoader;

namespace Abducted
{
    class SpawnPointEntity : SpawnEntity
    {
        /// <summary>
        /// If RestoreCheckPoint runs before any SetCheckPoint, the default struct zeroes the
        /// counters and clears the flags.
        /// </summary>
        SaveState CheckPointState;

        string groupName;
        GameMgr gameMgr;
        EnemyArenaManager EAM;
        string hintGroup;

        PathNode targetNode;

        SpawnPointGroup spawnGroup;

        /// <summary>
        /// aliveCount counts zombies spawned through Spawn and not yet reported dead. maxCount only
        /// ever grows, except when a checkpoint is restored.
        /// </summary>
        int aliveCount;
        int maxCount;
        bool active;
        bool done;
        bool first = true;

        List<string> startCommands;
        List<string> doneCommands;
        List<string> spawnCommands;

        List<TriggerAction> doneActions = new List<TriggerAction>();
        List<TriggerAction> startActions = new List<TriggerAction>();
        List<TriggerAction> spawnActions = new List<TriggerAction>();

        string targetNodeName;

        int spawnType;

        /// <summary>
        /// The counters, the active flag and the spawn actions change only when SpawnEnemy returns
        /// a zombie. The arena manager is stored even on failure so that ZombieDied can report to
        /// it.
        /// </summary>
        public override bool Spawn(EnemyArenaManager eam, int type, int grenadeCount, float health, float speed, float spawnDelay)
        {
            this.EAM = eam;

            if (gameMgr.EnemyManager.SpawnEnemy(type, this, this.spawnGroup.squad, this.hintGroup, this.position, this.rotation, grenadeCount, true, this.targetNode, health, speed, spawnDelay) != null)
            {
                aliveCount++;
                maxCount++;
                active = true;

                foreach (TriggerAction action in spawnActions)
                {
                    action.RunAction(Vector3.Zero, gameMgr);
                }

                return true;
            }

            return false;
        }

        public override void Start()
        {
            foreach (TriggerAction action in startActions)
            {
                action.RunAction(Vector3.Zero, gameMgr);
            }
        }

        /// <summary>
        /// Done actions fire when the count reaches exactly zero. For example, after two successful
        /// spawns the count is 2, and the second death takes it to 0, sets done and runs them.
        /// </summary>
        public override void ZombieDied()
        {
            if (EAM != null)
            {
                EAM.ZombieDied();
            }

            aliveCount--;

            if (aliveCount == 0)
            {
                active = false;
                done = true;

                foreach (TriggerAction action in doneActions)
                {
                    action.RunAction(Vector3.Zero, gameMgr);
                }
            }
        }

        public override void SetCheckPoint()
        {
            this.CheckPointState = new SaveState(this);
        }

        public override void RestoreCheckPoint()
        {
            this.CheckPointState.RestoreState(this);
        }

        /// <summary>
        /// Spawns a single zombie with its AI switched off and keeps a reference to it. aliveCount
        /// and the trigger actions are left unchanged.
        /// </summary>
        public override void Enable()
        {
            zombie = gameMgr.EnemyManager.SpawnEnemy(this.spawnType, this, position, rotation);
            zombie.DisableAI = true;
        }

        EnemyZombie zombie;

        /// <summary>
        /// The "origin" and "angles" values are read without checking whether the keys exist. Both
        /// are converted from map coordinates by BSPConvert.
        /// </summary>
        public static SpawnPointEntity CreateSpawnPoint(GameMgr gameMgr, Level.Entity entity)
        {
            SpawnPointEntity spawnPoint = new SpawnPointEntity();

            string originValue = entity.keyvalues["origin"][0];
            spawnPoint.position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(originValue));
            
            string anglesValue = entity.keyvalues["angles"][0];
            spawnPoint.rotation = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(anglesValue));

            spawnPoint.gameMgr = gameMgr;

            // "wraith" is used when the entity has no "type" key. Keys in this loop are matched
            // case-insensitively, while the lookups below use the exact key text.
            string enemyType = "wraith";
            spawnPoint.entityType = EntityTypes.EnemySpawnPoint;

            foreach (string key in entity.keyvalues.Keys)
            {
                switch (key.ToLower())
                {
                    case "spawngroup":
                        spawnPoint.groupName = entity.keyvalues[key][0];
                        break;
                    case "targetname":
                        spawnPoint.name = entity.keyvalues[key][0];
                        break;
                    case "type":
                        enemyType = entity.keyvalues[key][0];
                        break;

                    default:
                        break;
                }
            }

            // This only triggers if a "type" key is present and its first value is null.
            if (enemyType == null)
            {
                return null;
            }

            spawnPoint.spawnType = EnemyManager.GetEnemyModelType(enemyType);

            List<string> targetName;
            entity.keyvalues.TryGetValue("target", out targetName);
            if (targetName != null)
            {
                spawnPoint.targetNodeName = targetName[0];
            }

            List<string> hintname;
            entity.keyvalues.TryGetValue("hintgroup", out hintname);
            if (hintname != null)
            {
                spawnPoint.hintGroup = hintname[0];
            }

            // A missing key leaves the list null, and Initialize checks for that before parsing.
            entity.keyvalues.TryGetValue("OnDone", out spawnPoint.doneCommands);
            entity.keyvalues.TryGetValue("OnSpawn", out spawnPoint.spawnCommands);
            entity.keyvalues.TryGetValue("OnStart", out spawnPoint.startCommands);

            // The first spawn point with a given group name creates the group and a squad named
            // after it. Later points with the same name join that group and share its squad in
            // Spawn.
            if (spawnPoint.groupName != null)
            {
                if(!gameMgr.spawnPoints.ContainsKey(spawnPoint.groupName))
                {
                    SpawnPointGroup spg = new SpawnPointGroup();
                    spg.squad = new EnemySquad(spawnPoint.groupName);
                    gameMgr.spawnPoints.Add(spawnPoint.groupName, spg);
                }
                spawnPoint.spawnGroup = gameMgr.spawnPoints[spawnPoint.groupName];
                spawnPoint.spawnGroup.Add(spawnPoint);
            }

            gameMgr.Entities.Add(spawnPoint);
            gameMgr.CheckPointEntities.Add(spawnPoint.name, spawnPoint);

            return spawnPoint;
        }

        /// <summary>
        /// This must run after gameMgr.pathNodes is filled. An unknown target name leaves
        /// targetNode null.
        /// </summary>
        public override void Initialize(GameMgr gameMgr)
        {
            if (!string.IsNullOrEmpty(targetNodeName))
            {
                gameMgr.pathNodes.TryGetValue(targetNodeName, out targetNode);
            }

            if (doneCommands != null)
            {
                foreach (string command in doneCommands)
                {
                    // Each command needs at least one comma, and only the first two fields are
                    // used. The fields are passed swapped, so "a,b" becomes ParseCommand("b", "a",
                    // ...).
                    string[] splitup = command.Split(new char[] { ',' });
                    TriggerAction doneAction = new TriggerAction();
                    doneAction.ParseCommand(splitup[1], splitup[0], gameMgr, TriggerAction.TriggerMode.Contains, TriggerAction.FlagOp.FlagIgnore, 0);
                    doneActions.Add(doneAction);
                }
            }

            if (startCommands != null)
            {
                foreach (string command in startCommands)
                {
                    string[] splitup = command.Split(new char[] { ',' });
                    TriggerAction startAction = new TriggerAction();
                    startAction.ParseCommand(splitup[1], splitup[0], gameMgr, TriggerAction.TriggerMode.Contains, TriggerAction.FlagOp.FlagIgnore, 0);
                    startActions.Add(startAction);
                }
            }

            if (spawnCommands != null)
            {
                foreach (string command in spawnCommands)
                {
                    string[] splitup = command.Split(new char[] { ',' });
                    TriggerAction spawnAction = new TriggerAction();
                    spawnAction.ParseCommand(splitup[1], splitup[0], gameMgr, TriggerAction.TriggerMode.Contains, TriggerAction.FlagOp.FlagIgnore, 0);
                    spawnActions.Add(spawnAction);
                }
            }
        }

        /// <summary>
        /// Only the counters and flags are captured. Position, the enabled zombie, the arena
        /// manager and the parsed actions are not restored.
        /// </summary>
        public struct SaveState
        {
            int aliveCount;
            int maxCount;
            bool active;
            bool done;
            bool first;

            public SaveState(SpawnPointEntity spawner)
            {
                this.aliveCount = spawner.aliveCount;
                this.maxCount = spawner.maxCount;
                this.active = spawner.active;
                this.done = spawner.done;
                this.first = spawner.first;
            }

            public void RestoreState(SpawnPointEntity spawner)
            {
                spawner.aliveCount = this.aliveCount;
                spawner.maxCount = this.maxCount;
                spawner.active = this.active;
                spawner.done = this.done;
                spawner.first = this.first;
            }
        }
    }
}
