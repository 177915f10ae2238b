/*
 * Turns a level entity into an enemy spawn point that creates a zombie on demand and drives it
 * from trigger commands. CreateSpawnPoint reads the entity's key values, registers the spawner
 * with the game manager and its spawn group, and stores the raw OnDone, OnSpawn, OnStart and
 * OnDeath command strings. Initialize must run afterwards to resolve the target path node and
 * parse those strings into action lists, because Spawn, Start and ZombieDied only run the parsed
 * lists. Spawn fills the shared enemy field, Action steers that enemy, and ZombieDied clears it so
 * a later Spawn command can work again. Checkpoints save and restore just the enemy reference.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using BSPLoader;
#endregion

namespace Abducted
{
    #region EnemySpawnPoint
    class EnemySpawnPoint : SpawnEntity
    {
		/// <summary>
		/// Each action list is filled from the matching command-string list in Initialize: done
		/// actions run in ZombieDied, start actions in Start, spawn actions right after Spawn, and
		/// die actions are handed to the spawned enemy.
		/// </summary>
		private List<TriggerAction> doneActions = new List<TriggerAction>();
		private List<TriggerAction> startActions = new List<TriggerAction>();
		private List<TriggerAction> spawnActions = new List<TriggerAction>();
		private List<TriggerAction> dieActions = new List<TriggerAction>();
        /// <summary>
        /// Holds its default value until SetCheckPoint is first called, so restoring before then
        /// sets enemy to null.
        /// </summary>
        private SaveState CheckPointState;

        /// <summary>
        /// Holds only the enemy reference, not its position or state, so restoring puts back
        /// whichever zombie object was current at save time, with whatever state that object has
        /// now.
        /// </summary>
        public struct SaveState
        {
            private EnemyZombie enemy;

            public SaveState(EnemySpawnPoint spawner)
            {
                enemy = spawner.enemy;
            }

            public void RestoreState(EnemySpawnPoint spawner)
            {
                spawner.enemy = enemy;
            }
        }

        private string groupName;
        private GameMgr gameMgr;

        private string hintGroup;
        private PathNode targetNode;
        private SpawnPointGroup spawnGroup;

        /// <summary>
        /// Raw command strings from the entity's OnStart, OnDone, OnSpawn and OnDeath keys; each
        /// stays null when its key is absent.
        /// </summary>
        private List<string> startCommands;
        private List<string> doneCommands;
        private List<string> spawnCommands;
        private List<string> dieCommands;

        /// <summary>
        /// Name from the target key, resolved into targetNode by Initialize.
        /// </summary>
        private string targetNodeName;
        private int spawnType;

        private EnemyZombie enemy;
        private BaseAttack.RangedAttackTypes attackType;

        /// <summary>
        /// Set by the Attack command to another spawn point's enemy.
        /// </summary>
        public CollisionModel target;     

        /// <summary>
        /// Filled only by Enable and separate from enemy, so IsSpawned, Action and checkpoints do
        /// not see this zombie.
        /// </summary>
        private EnemyZombie zombie;

        public EnemyZombie Enemy
        {
            get { return enemy; }
        }

        /// <summary>
        /// Needs a spawned enemy. Puts it back at the spawn point's position in the Moving state,
        /// which also makes Action ignore commands until that state changes.
        /// </summary>
        public void Reset()
        {                        
            enemy.Position = position;
            enemy.SetState(EnemyZombie.ZombieState.Moving);
        }

        /// <summary>
        /// Runs one trigger command on this spawn point's enemy and reports whether it took effect.
        /// Nothing runs while the enemy is dead or in the Moving state, and commands that break out
        /// of the switch fall through to the final false.
        /// </summary>
        public override bool Action(TriggerAction.TriggerCommand command, string option)
        {
            if (enemy != null && !enemy.IsAlive)
            {
                return false;
            }
            if (enemy != null && enemy.zombieState == EnemyZombie.ZombieState.Moving)
            {
                return false;
            }
            BaseEntity pathNode;
            switch (command)
            {
                case TriggerAction.TriggerCommand.Spawn:
                    {
                        // A second Spawn while an enemy exists is refused.
                        if (enemy != null)
                        {
                            break;
                        }
                        // Spawns this point's spawnType with no grenades, health and speed of 1
                        // and no spawn delay.
                        return Spawn(spawnType, 0, 1f, 1f, 0f);
                    }
                case TriggerAction.TriggerCommand.Teleport:
                    {
                        // Returns false when no path node has that name or no enemy exists;
                        // otherwise the result of the enemy's Teleport.
                        pathNode = gameMgr.pathNodes.GetValueOrDefault(option);
                        return ((pathNode == null)
                            ? false
                            : enemy != null && enemy.Teleport(pathNode.Position, false));
                    }
                case TriggerAction.TriggerCommand.Attack:
                    {
                        // Without an option the enemy goes Idle; with a name, the named entity
                        // must be a spawn entity, whose enemy becomes the attack target. Either
                        // way the command reports success.
                        if (option == null)
                        {
                            if (enemy != null)
                            {
                                enemy.SetState(EnemyZombie.ZombieState.Idle);
                            }
                        }
                        else
                        {
                            BaseEntity entity = gameMgr.GetEntity(option);
                            if (enemy != null && entity != null && entity.EntityType == (int)EntityFactory.EntityType.SpawnEntity)
                            {
                                target = (entity as EnemySpawnPoint).Enemy;
                                enemy.TargetModel = target;
                                enemy.SetState(EnemyZombie.ZombieState.Attacking);
                            }
                        }
                        return true;
                    }
                case TriggerAction.TriggerCommand.SetAnimation:
                    {
                        if (enemy == null)
                        {
                            break;
                        }
                        return enemy.SetAnimation(option, false);
                    }
                case TriggerAction.TriggerCommand.SetLoopAnimation:
                    {
                        if (enemy == null)
                        {
                            break;
                        }
                        return enemy.SetAnimation(option, true);
                    }
                case TriggerAction.TriggerCommand.MoveTo:
                    {
                        PathNode pn;
                        gameMgr.pathNodes.TryGetValue(option, out pn);
                        if (pn != null && enemy != null)
                        {
                            // The enemy stays where it is and starts patrolling from the named
                            // node, which becomes both its current and initial node.
                            enemy.CurrentPathNode = enemy.InitialPathNode = pn as PathNode;
                            enemy.SetState(EnemyZombie.ZombieState.Patroling);
                            return true;
                        }
                        else
                            return false;

                    }
                case TriggerAction.TriggerCommand.Wait:
                    {
                        if (enemy == null)
                        {
                            break;
                        }
                        // Without an option the enemy waits with no target; otherwise it waits on
                        // the named entity, which is whatever GetEntity returns for that name.
                        if (option == null)
                        {
                            enemy.SetTarget(null);
                        }
                        else
                        {
                            BaseEntity waitEntity = gameMgr.GetEntity(option);
                            enemy.SetTarget(waitEntity);
                        }
                        enemy.SetState(EnemyZombie.ZombieState.Waiting);
                        return true;
                    }
                // Places the enemy on the named node and heads it toward that node's Target, or
                // keeps the node itself if it has none; for nodes A then B, the enemy stands at A
                // with initial node A and current node B.
                case TriggerAction.TriggerCommand.Move:
                    {
                        PathNode pn;
                        gameMgr.pathNodes.TryGetValue(option, out pn);
                        if (pn != null && enemy != null)
                        {
                            enemy.Position = pn.Position;
                            enemy.InitialPathNode = pn;
                            if (enemy.InitialPathNode.Target != null)
                            {
                                enemy.CurrentPathNode = enemy.InitialPathNode.Target;
                            }
                            else
                            {
                                enemy.CurrentPathNode = enemy.InitialPathNode;
                            }
                            enemy.SetState(EnemyZombie.ZombieState.Moving);
                        }
                        return pn != null && enemy != null;
                    }
                case TriggerAction.TriggerCommand.Die:
                    {
                        // Reports success even when no enemy exists.
                        if (enemy != null)
                        {
                            enemy.Kill(true);
                        }
                        return true;
                    }
            }
            return false;
        }

        /// <summary>
        /// Asks the enemy manager for a zombie at this point, turns its AI off, gives it this
        /// point's ranged attack type, attaches the die actions and runs the spawn actions at once.
        /// Returns false, leaving enemy null, when the manager returns none.
        /// </summary>
        public override bool Spawn(int type, int grenadeCount, float health, float speed, float spawndelay)
        {
            // Spawners outside a group spawn with no squad.
            EnemySquad squad = spawnGroup != null ? spawnGroup.squad : null;

            enemy = gameMgr.EnemyManager.SpawnEnemy(type, this as SpawnEntity, squad, hintGroup, position, rotation, grenadeCount, true, targetNode, health, speed, spawndelay);

            if (enemy != null)
            {
                enemy.DisableAI = true; 
                enemy.RangedAttackType = attackType;
                foreach (TriggerAction dieAction in dieActions)
                {
                    enemy.AddDieAction(dieAction);
                }

                foreach (TriggerAction spawnAction in spawnActions)
                {
                    // Zombies haven't been updated yet, so stuff might not get dispatched, run the actions immediately after spawning
                    // Those should be run in pre-intializations anyway
                    spawnAction.RunAction(Vector3.Zero, gameMgr);
                }

                return true;
            }

            return false;
        }

        public override void Start()
        {
            foreach (TriggerAction startAction in startActions)
            {
                startAction.RunAction(Vector3.Zero, gameMgr);
            }            
        }

        /// <summary>
        /// Runs done actions while enemy is still set, then clears it so IsSpawned becomes false
        /// and a new Spawn command is accepted.
        /// </summary>
        public override void ZombieDied()
        {
            foreach (TriggerAction doneAction in doneActions)
            {
                doneAction.RunAction(Vector3.Zero, gameMgr);
            }
            enemy = null;
        }

        public bool IsSpawned { get { return enemy != null; } }

        public override void SetCheckPoint()
        {
            CheckPointState = new SaveState(this);
        }

        public override void RestoreCheckPoint()
        {
            CheckPointState.RestoreState(this);
        }

        public override void Enable()
        {
            // Uses the shorter SpawnEnemy overload with this point's spawnType and turns the
            // zombie's AI off.
            zombie = gameMgr.EnemyManager.SpawnEnemy(spawnType, this as SpawnEntity, position, rotation);
            zombie.DisableAI = true;
        }

        /// <summary>
        /// Builds a spawn point from a level entity. The origin and angles keys are read without a
        /// check, so the entity must carry both. Returns null, with nothing registered, only when
        /// the model key's first value is null.
        /// </summary>
        public static EnemySpawnPoint CreateSpawnPoint(GameMgr gameMgr, Level.Entity entity)
        {
            EnemySpawnPoint spawner = new EnemySpawnPoint();

            string location = entity.keyvalues["origin"][0];
            // The origin string is parsed into a vector and then converted from BSP coordinates.
            spawner.position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(location));

            string rot = entity.keyvalues["angles"][0];
            // Change the vector degrees into radians.
            spawner.rotation = BSPConvert.ConvertToVector3(rot) * 3.1415927f / 180;
            spawner.gameMgr = gameMgr;

            // Used when the entity has no model key.
            string model = "wraith";

            spawner.entityType = (int)EntityFactory.EntityType.SpawnEntity;

            foreach (string key in entity.keyvalues.Keys)
            {
                // Keys are lower-cased for this switch, while the later TryGetValue lookups use
                // the key names exactly as written.
                switch (key.ToLower())
                {
                    case "spawngroup":
                        spawner.groupName = entity.keyvalues[key][0];
                        break;
                    case "targetname":
                        spawner.name = entity.keyvalues[key][0];
                        break;
                    case "model":
                        model = entity.keyvalues[key][0];
                        break;
                    case "weapontype":
                        spawner.attackType = BaseAttack.GetRangedAttackType(entity.keyvalues[key][0]);
                        break;
                }
            }

            if (model == null)
            {
                return null;
            }

            spawner.spawnType = EnemyManager.GetEnemyModelType(model);

            List<string> tar;
            entity.keyvalues.TryGetValue("target", out tar);
            if (tar != null)
            {
                spawner.targetNodeName = tar[0];
            }

            List<string> group;
            entity.keyvalues.TryGetValue("hintgroup", out group);
            if (group != null)
            {
                spawner.hintGroup = group[0];
            }

            // Each out field is left null when its key is missing, which Initialize checks for.
            entity.keyvalues.TryGetValue("OnDone", out spawner.doneCommands);
            entity.keyvalues.TryGetValue("OnSpawn", out spawner.spawnCommands);
            entity.keyvalues.TryGetValue("OnStart", out spawner.startCommands);
            entity.keyvalues.TryGetValue("OnDeath", out spawner.dieCommands);

            // The first spawner of a group creates the group and an EnemySquad named after it;
            // later spawners with the same group name join that group and share its squad.
            if (spawner.groupName != null)
            {
                if (!gameMgr.spawnPoints.ContainsKey(spawner.groupName))
                {
                    SpawnPointGroup spGroup = new SpawnPointGroup();
                    spGroup.squad = new EnemySquad(spawner.groupName);

                    gameMgr.spawnPoints.Add(spawner.groupName, spGroup);
                }

                spawner.spawnGroup = gameMgr.spawnPoints[spawner.groupName];
                spawner.spawnGroup.Add(spawner);
            }

            gameMgr.Entities.Add(spawner);
            // Registered under its targetname, which stays null if the entity has none.
            gameMgr.CheckPointEntities.Add(spawner.name, spawner);
            return spawner;
        }

        /// <summary>
        /// Resolves targetNode from targetNodeName, leaving it null when no such node exists, and
        /// parses each stored command string into a TriggerAction. The lists are appended to, so
        /// each call adds another copy of every action.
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
                    doneActions.Add(TriggerAction.ParseAction(command, gameMgr));
                }
            }
            if (startCommands != null)
            {
                foreach (string command in startCommands)
                {
                    startActions.Add(TriggerAction.ParseAction(command, gameMgr));
                }
            }
            if (spawnCommands != null)
            {
                foreach (string command in spawnCommands)
                {
                    spawnActions.Add(TriggerAction.ParseAction(command, gameMgr));
                }
            }
            if (dieCommands != null)
            {
                foreach (string command in dieCommands)
                {
                    dieActions.Add(TriggerAction.ParseAction(command, gameMgr));
                }
            }
        }
    }
    #endregion
}
