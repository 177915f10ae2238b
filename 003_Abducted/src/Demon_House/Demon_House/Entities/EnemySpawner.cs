/*
 * Spawns enemies of one model type at a fixed map position. Spawning is paced by a per-spawn
 * interval, a cap on how many may be alive at once and a cap on the total spawned. It fires map
 * trigger actions on its first successful spawn and again once every spawned enemy has died. The
 * constructor reads the map entity's key values and registers the spawner with the game manager.
 * Initialize must run later, once path nodes exist, to resolve the target node and turn the
 * OnDone/OnSpawn strings into actions. Enable adds the spawner to the game manager's active list,
 * Update spawns from elapsed time, ZombieDied counts deaths, and SaveState snapshots the counters
 * so checkpoint restores can rebuild this state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using BSPLoader;

namespace Abducted
{
    class EnemySpawner : SpawnEntity
    {
        /// <summary>
        /// Stays true until the first successful spawn runs the spawn actions; it is part of the
        /// checkpoint, so a restore does not replay OnSpawn actions that already fired.
        /// </summary>
        private bool first = true;

        /// <summary>
        /// A value copy of the spawner's six counters and flags. The constructor captures them,
        /// GetCheckPoint exports them with the spawner's name, and the RestoreState overloads write
        /// them back into the spawner.
        /// </summary>
        public struct SaveState
        {
            // data structure for CheckPoint save
            private int aliveCount;
            private int maxCount;
            private int MaxEnemies;
            private bool active;
            private bool done;
            private bool first;

            public SaveState(EnemySpawner spawner)
            {
                this.aliveCount = spawner.aliveCount;
                this.maxCount = spawner.maxCount;
                this.MaxEnemies = spawner.MaxEnemies;
                this.active = spawner.active;
                this.done = spawner.done;
                this.first = spawner.first;
            }
            public SpawnerCheckPointData GetCheckPoint(EnemySpawner spawner)
            {
                SpawnerCheckPointData data = new SpawnerCheckPointData();
                data.name = spawner.name;
                data.aliveCount = aliveCount;
                data.maxCount = maxCount;
                data.MaxEnemies = MaxEnemies;
                data.active = active;
                data.done = done;
                data.first = first;
                return data;
            }
            public void RestoreState(EnemySpawner spawner, SpawnerCheckPointData checkPoint)
            {
                // This overload also overwrites the snapshot itself, so a later parameterless
                // restore returns to the loaded values rather than the older ones.
                spawner.aliveCount = aliveCount = checkPoint.aliveCount;
                spawner.maxCount = maxCount = checkPoint.maxCount;
                spawner.MaxEnemies = MaxEnemies = checkPoint.MaxEnemies;
                spawner.active = active = checkPoint.active;
                spawner.done = done = checkPoint.done;
                spawner.first = first = checkPoint.first;
            }
            public void RestoreState(EnemySpawner spawner)
            {
                spawner.aliveCount = aliveCount;
                spawner.maxCount = maxCount;
                spawner.MaxEnemies = MaxEnemies;
                spawner.active = active;
                spawner.done = done;
                spawner.first = first;
            }
        }
        /// <summary>
        /// Holds default zero/false values until SetCheckPoint first runs.
        /// </summary>
        SaveState CheckPointState;

        enum SpawnFlags
        {
            /// <summary>
            /// Bit 0x1 of the entity's spawnflags; Update passes it to SpawnEnemy as waitForLOS.
            /// </summary>
            WaitForLOS = 0x1
        }

        // spawning delay between spawns
        float time;
        /// <summary>
        /// Counts down to the next spawn attempt. It is set to time after each spawn and set to 0
        /// on Enable, Disable and restore, so the next permitted spawn is not held back.
        /// </summary>
        float duration;
        // number of enemies we are going to spawn total
        int MaxEnemies;
        // number of enemies we should have alive at one time
        int ScreenEnemies;
        /// <summary>
        /// Hold-off before any spawning, copied from spawnDelayInit on Enable. Update lowers it by
        /// half the elapsed seconds, so a spawndelay of 3 holds spawning for about 6 seconds of
        /// game time.
        /// </summary>
        public float spawnDelay;
        public float spawnDelayInit;
        bool active;
        bool done;
        GameMgr gameMgr;

        // the number of this entity alive in the world
        int aliveCount;
        // number currently spawned (maxcount >= aliveCount)
        int maxCount;
        int spawnFlags;
        int spawnType;
        int grenadeCount;
        /// <summary>
        /// ResetSpawner takes effect at most this many times; after three calls it returns without
        /// changing anything.
        /// </summary>
        int resetCount = 3;
        #region Commands
        PathNode targetNode;
        EnemySquad squad;
        /// <summary>
        /// Filled by Initialize from the OnDone strings and run when the spawner finishes;
        /// spawnActions below come from OnSpawn.
        /// </summary>
        List<TriggerAction> doneActions = new List<TriggerAction>();
        List<string> doneCommands;
        List<TriggerAction> spawnActions = new List<TriggerAction>();
        List<string> spawnCommands;
        #endregion

        string hintGroup;
        string targetNodeName;

        /// <summary>
        /// Reads targetname, type, maxcount, alivecount, spawntime, origin and angles
        /// unconditionally. The spawndelay, squadname, grenades, hintgroup, target, spawnflags,
        /// OnDone and OnSpawn keys are optional and keep their defaults when absent.
        /// </summary>
        public EnemySpawner(GameMgr gameMgr, BSPLoader.Level.Entity entity)
        {
            entityType = EntityManager.EntityType.EnemySpawner;
            this.gameMgr = gameMgr;

            name = entity.keyvalues["targetname"][0];

            List<string> sFlag;
            string type = entity.keyvalues["type"][0];
            string maxcount = entity.keyvalues["maxcount"][0];
            string alivecount = entity.keyvalues["alivecount"][0];
            string spawntime = entity.keyvalues["spawntime"][0];
            List<string> sDelay;
            if (entity.keyvalues.TryGetValue("spawndelay", out sDelay))
            {
                // Parsed as an integer, so the initial delay is whole seconds.
                spawnDelayInit = BSPConvert.ToInt32(sDelay[0]);
            }
            List<string> sSquadName;
            entity.keyvalues.TryGetValue("squadname", out sSquadName);   // optional
            string spawn_origin = entity.keyvalues["origin"][0];
            string spawn_angles = entity.keyvalues["angles"][0];
            List<string> sGrenadeCount;
            if (entity.keyvalues.TryGetValue("grenades", out sGrenadeCount))
            {
                this.grenadeCount = BSPConvert.ToInt32(sGrenadeCount[0]);
            }

            List<string> sHintGroup;
            entity.keyvalues.TryGetValue("hintgroup", out sHintGroup);   // optional
            if (sHintGroup != null)
            {
                hintGroup = sHintGroup[0];
            }
            List<string> target;
            entity.keyvalues.TryGetValue("target", out target);
            if (target != null)
            {
                targetNodeName = target[0];
            }

            if (entity.keyvalues.TryGetValue("spawnflags", out sFlag) == true)
            {
                spawnFlags = BSPLoader.BSPConvert.ToInt32(sFlag[0]);
            }
            else
            {
                spawnFlags = 0;
            }

            spawnType = EnemyManager.GetEnemyModelType(type);

            entity.keyvalues.TryGetValue("OnDone", out doneCommands);
            entity.keyvalues.TryGetValue("OnSpawn", out spawnCommands);

            position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(spawn_origin));
            // Angles are converted from degrees to radians, for example 90 becomes 90 / 180 * π =
            // π/2.
            rotation = BSPConvert.ConvertToVector3(spawn_angles) / 180 * (float)Math.PI;

            MaxEnemies = BSPConvert.ToInt32(maxcount);
            ScreenEnemies = BSPConvert.ToInt32(alivecount);

            time = BSPConvert.ToSingle(spawntime);

            // Registers the spawner under its targetname for lookup, in the general entity list,
            // and among the entities that take part in checkpoints.
            gameMgr.AllSpawners.Add(name, this);
            gameMgr.Entities.Add(this);
            gameMgr.CheckPointEntities.Add(name, this);

            // A squad is created or fetched only when squadname has a non-empty first value;
            // otherwise spawned enemies get a null squad.
            if (sSquadName != null && !String.IsNullOrEmpty(sSquadName[0]))
            {
                squad = gameMgr.AddSquad(sSquadName[0]);
            }
            else
            {
                squad = null;
            }
        }

        // for the cache only
        public EnemySpawner(GameMgr gameMgr)
        {
            this.gameMgr = gameMgr;
        }
        public override void SetCheckPoint()
        {
            CheckPointState = new SaveState(this);
        }
        public SpawnerCheckPointData GetCheckPoint()
        {
            return CheckPointState.GetCheckPoint(this);
        }
        /// <summary>
        /// Restores from saved checkpoint data. An active spawner that has not finished goes back
        /// into ActiveSpawners with a zero timer, so it can spawn again at once. A finished spawner
        /// instead reruns its done actions.
        /// </summary>
        public void RestoreCheckPoint(SpawnerCheckPointData checkPointData)
        {
            CheckPointState.RestoreState(this, checkPointData);
            duration = 0;

            if (active && !done)
            {
                gameMgr.ActiveSpawners.Add(this);
            }
            else if (done)
            {
                // to maintain target state
                foreach (TriggerAction action in doneActions)
                {
                    action.RunAction(Vector3.Zero, gameMgr);
                }
            }
        }

        public override void RestoreCheckPoint()
        {
            // Same as the overload above but uses the in-memory snapshot taken by SetCheckPoint.
            CheckPointState.RestoreState(this);
            duration = 0;

            if (active && !done)
            {
                gameMgr.ActiveSpawners.Add(this);
            }
            else if (done)
            {
                // to maintain target state
                foreach (TriggerAction action in doneActions)
                {
                    action.RunAction(Vector3.Zero, gameMgr);
                }
            }
        }
        /// <summary>
        /// Must run after the path nodes are loaded; until then targetNode is null and
        /// doneActions/spawnActions are empty.
        /// </summary>
        public override void Initialize(GameMgr gameMgr)
        {
            // we deferred this till now cause we won't have the path nodes loaded if we load the spawners first
            if (!String.IsNullOrEmpty(targetNodeName))
            {
                gameMgr.pathNodes.TryGetValue(targetNodeName, out targetNode);
            }

            // NOTE: cannot use StartWith() as that will cause infinite recursion.
            if (doneCommands != null)
            {
                foreach (string cmd in doneCommands)
                {
                    // Each command is expected as two comma-separated parts, with parts[1] passed
                    // first and parts[0] second to ParseCommand. A command without a comma throws
                    // at parts[1].
                    string[] parts = cmd.Split(',');
                    TriggerAction action = new TriggerAction();
                    action.ParseCommand(parts[1], parts[0], gameMgr, TriggerAction.TriggerMode.Contains,
                        TriggerAction.FlagOp.FlagIgnore, 0);
                    doneActions.Add(action);
                }
            }
            if (spawnCommands != null)
            {
                foreach (string cmd in spawnCommands)
                {
                    string[] parts = cmd.Split(',');
                    TriggerAction action = new TriggerAction();
                    action.ParseCommand(parts[1], parts[0], gameMgr, TriggerAction.TriggerMode.Contains,
                        TriggerAction.FlagOp.FlagIgnore, 0);
                    spawnActions.Add(action);
                }
            }
        }
        /// <summary>
        /// Lowers the live count and forwards the death to the arena manager if that manager lists
        /// this spawner. Done actions fire once, when nothing is alive and the total spawned equals
        /// MaxEnemies. For example, with MaxEnemies 5 they fire on the death that leaves none of
        /// the five alive.
        /// </summary>
        public override void ZombieDied()
        {
            this.aliveCount--;
            if (gameMgr.enemyArenaManager != null && gameMgr.enemyArenaManager.spawners.Contains(this))
                gameMgr.enemyArenaManager.ZombieDied();
            if ((aliveCount == 0) && (maxCount == MaxEnemies))
            {
                if (!done)
                {
                    foreach (TriggerAction action in doneActions)
                    {
                        action.RunAction(Vector3.Zero, gameMgr);
                    }
                    done = true;
                }
            }
        }
        /// <summary>
        /// Does nothing if already active. A MaxEnemies of 0 means nothing can spawn, so the
        /// spawner is marked done and fires its done actions without ever becoming active.
        /// </summary>
        public override void Enable()
        {
            if (!active)
            {
                // something is possebly wrong here, the max enemies should not be able to be 0
                if (!done && (MaxEnemies == 0))
                {
                    foreach (TriggerAction action in doneActions)
                    {
                        action.RunAction(Vector3.Zero, gameMgr);
                    }
                    done = true;
                }
                else
                {
                    active = true;
                    duration = 0;
                    spawnDelay = spawnDelayInit;
                    gameMgr.ActiveSpawners.Add(this);
                }
            }
        }
        /// <summary>
        /// Takes the spawner out of ActiveSpawners; its counters are kept, so a later Enable
        /// resumes where it stopped.
        /// </summary>
        public override void Disable()
        {
            if (active)
            {
                active = false;
                duration = 0;
                gameMgr.ActiveSpawners.Remove(this);
            }
        }
        /// <summary>
        /// Clears the active flag, the timer and the live count, but leaves maxCount, done and
        /// ActiveSpawners untouched.
        /// </summary>
        public void Reset()
        {
            active = false;
            duration = 0;
            aliveCount = 0;
        }
        /// <summary>
        /// Lets killed enemies be spawned again, limited by resetCount.
        /// </summary>
        public void ResetSpawner()
        {
            if (resetCount <= 0)
            {
                // we are only going to reset these a little bit
                return;
            }
            resetCount--;
            // A finished spawner restarts from zero through Enable. done stays true, so ZombieDied
            // will not fire the done actions a second time.
            if (done)
            {
                // we are doing this because we are respawning the enemies and they are all dead
                active = false;
                duration = 0;
                maxCount = aliveCount = 0;
                Enable();
            }
            else
            {
                duration = 0;
                // Only the enemies still alive count as spawned, so the killed ones are spawned
                // again. For example, with MaxEnemies 10, maxCount 6 and aliveCount 2, maxCount
                // becomes 2 and 8 more may spawn.
                maxCount = aliveCount;
            }
        }
        public int AliveCount
        {
            get { return aliveCount; }
        }
        /// <summary>
        /// Spawns at most one enemy per call. It returns true only while active with nothing alive
        /// and every enemy spawned, and returns false throughout the initial spawnDelay.
        /// </summary>
        public bool Update(TimeSpan ElapsedGameTime)
        {
            if (spawnDelay > 0)
            {
                spawnDelay -= (float)ElapsedGameTime.TotalSeconds/2;
                return false;
            }

            // The timer keeps going negative while a cap blocks spawning, so a spawn happens as
            // soon as a slot frees up.
            duration -= (float)ElapsedGameTime.TotalSeconds;

            if (active && (duration < 0) && (aliveCount < ScreenEnemies) && (maxCount < MaxEnemies))
            {
                bool waitForLOS = ((this.spawnFlags & (int)SpawnFlags.WaitForLOS) != 0);
                EnemyZombie zombie = gameMgr.EnemyManager.SpawnEnemy(
                    spawnType, this, squad, hintGroup, position, rotation, grenadeCount, waitForLOS, targetNode, 1.0f, 1.0f, 0);
                if (zombie != null)
                {
                    aliveCount++;
                    maxCount++;
                    duration = time;
                    if (first)
                    {
                        foreach (TriggerAction action in spawnActions)
                        {
                            action.RunAction(Vector3.Zero, gameMgr);
                        }
                        first = false;
                    }
                }
                else
                {
                    // SpawnEnemy returned null, so the total is capped at what has spawned, which
                    // lets the finish condition in ZombieDied be met. Disable then stops further
                    // attempts.
                    MaxEnemies = maxCount; // should only be the case when the soldier cap is hit.
                    Disable();
                }
            }
            bool retValue = false;

            if (active && (aliveCount == 0) && (maxCount == MaxEnemies))
            {
                retValue = true;
            }

            return retValue;
        }
    }
}
