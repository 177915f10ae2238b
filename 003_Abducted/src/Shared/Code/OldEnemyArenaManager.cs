/*
 * Runs a scripted enemy arena: a text script is read line by line into command objects, and the
 * manager steps through them in order on each update. Each command's Update returns true when it
 * has finished, which lets the manager move on. It returns false to hold the script at that
 * command until a later frame. Commands act on the manager's shared wave number, enemy count,
 * damage scale and spawner list, and spawn entities (SpawnEntity) listed on the level entity are
 * used to spawn queued enemies one at a time. When the last command finishes, the OnDone actions
 * run and the game switches to its arena-finished state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using BSPLoader;

namespace Abducted
{
    /// <summary>
    /// Base command: it finishes on its first update and does nothing, so it also stands in for any
    /// script keyword Parse does not recognise.
    /// </summary>
    class ArenaCommand
    {
        public ArenaCommand()
        {
        }

        public virtual bool Initialize(string command)
        {
            return false;
        }

        /// <summary>
        /// The keyword is the text before the first space, matched without regard to case. A line
        /// with no space makes Substring throw; LoadScript catches that and stops reading, keeping
        /// the lines parsed so far.
        /// </summary>
        public static ArenaCommand Parse(GameMgr gameMgr, EnemyArenaManager eam, string command)
        {
            string param = command.Substring(0,command.IndexOf(" "));
            switch(param.ToLower())
            {
                case "wave":
                    return new WaveCommand(command);
                case "message":
                    return new MessageCommand(command);
                case "wait":
                    return new WaitCommand(command);
                case "spawn":
                    return new SpawnCommand(gameMgr, command, eam);
                default:
                    return new ArenaCommand();
            }
        }

        public virtual bool Update(TimeSpan ElapsedGameTime, EnemyArenaManager eam)
        {
            return true;
        }
    }

    class MessageCommand : ArenaCommand
    {
        List<string> messages = new List<string>();
        /// <summary>
        /// Keeps only the text between the first two double quotes, so message "Get ready" shows
        /// Get ready.
        /// </summary>
        public MessageCommand(string command)
        {
            int index = command.IndexOf("\"");
            int index2 = command.IndexOf("\"", index+1);
            messages.Add(command.Substring(index+1, index2-index-1));
        }

        /// <summary>
        /// Sends the message for three seconds and finishes at once, so the next command runs in
        /// the same frame.
        /// </summary>
        public override bool Update(TimeSpan ElapsedGameTime, EnemyArenaManager eam)
        {
            eam.gameMgr.GameMessage(messages, TimeSpan.FromSeconds(3));
            return true;
        }
    }

    class WaitCommand : ArenaCommand
    {
        bool waitTillDone = false;
        float waitTime = 0;
        /// <summary>
        /// "wait done" holds until no registered spawner has living enemies. "wait 5" holds for 5
        /// seconds; the value goes through ToInt32, so only whole seconds are read.
        /// </summary>
        public WaitCommand(string command)
        {
            int index = command.IndexOf(" ");
            if(index < 0)
            {
                waitTillDone = false;
                waitTime = 0;
            }
            string time = command.Substring(index + 1, command.Length - index - 1);
            if(time.ToLower() == "done")
            {
                waitTillDone = true;
                return;
            }
            waitTime = BSPConvert.ToInt32(time);
        }

        /// <summary>
        /// The countdown is kept in the field, so a command that has finished stays spent if the
        /// same object is run again. RestoreCheckPoint rebuilds the commands to get fresh timers.
        /// </summary>
        public override bool Update(TimeSpan ElapsedGameTime, EnemyArenaManager eam)
        {
            if(waitTillDone)
            {
                // Only spawners named by spawn commands are in this list, so "wait done" ignores
                // enemies from the random spawn points.
                for (int i = 0; i < eam.spawners.Count; i++)
                {
                    if (eam.spawners[i].AliveCount > 0)
                        return false;
                }
                return true;
            }
            waitTime -= (float)ElapsedGameTime.TotalSeconds;
            if (waitTime < 0)
                return true;
            return false;
        }
    }

    class SpawnCommand : ArenaCommand
    {
        EnemySpawner spawner;
        int type;

        /// <summary>
        /// Expects "spawn &lt;spawnerName&gt; &lt;modelType&gt;"; with fewer words it returns
        /// early, leaving the spawner null. The spawner is registered with the manager at parse
        /// time, so "wait done" can check it even before this command runs.
        /// </summary>
        public SpawnCommand(GameMgr gameMgr, string command, EnemyArenaManager eam)
        {
            int index = command.IndexOf(" ");
            if(index < 0)
                return;
            command = command.Substring(index + 1, command.Length - index - 1);
            index = command.IndexOf(" ");
            if (index < 0)
                return;
            string spawnerName = command.Substring(0, index);
            command = command.Substring(index + 1, command.Length - index - 1);

            type = EnemyManager.GetEnemyModelType(command);

            spawner = (EnemySpawner)gameMgr.GetEntity(spawnerName);
            if (!eam.spawners.Contains(spawner))
                eam.spawners.Add(spawner);
            
        }

        /// <summary>
        /// Only switches the named spawner on; the spawning itself is left to the spawner entity.
        /// </summary>
        public override bool Update(TimeSpan ElapsedGameTime, EnemyArenaManager eam)
        {
            spawner.Enable();
            return true;
        }
    }

    class WaveCommand : ArenaCommand
    {
        int waveNumber, totalEnemies;
        float damageScale;
        /// <summary>
        /// Expects "wave &lt;number&gt; &lt;enemies&gt; &lt;scale&gt;": "wave 2 30 1.5" gives wave
        /// 2, 30 enemies and a damage scale of 1.5. If any word is missing it returns early, and
        /// Update then writes zeros.
        /// </summary>
        public WaveCommand(string command)
        {
            int index = command.IndexOf(" ");
            if (index < 0)
                return;
            command = command.Substring(index + 1, command.Length - index - 1);

            index = command.IndexOf(" ");
            if (index < 0)
                return;
            string wave = command.Substring(0, index);
            command = command.Substring(index + 1, command.Length - index - 1);

            index = command.IndexOf(" ");
            if (index < 0)
                return;
            string enemies = command.Substring(0, index);
            string scale = command.Substring(index + 1, command.Length - index - 1);
            totalEnemies = BSPConvert.ToInt32(enemies);
            damageScale = BSPConvert.ToSingle(scale);
            waveNumber = BSPConvert.ToInt32(wave);

        }

        public override bool Update(TimeSpan ElapsedGameTime, EnemyArenaManager eam)
        {
            eam.totalEnemies = totalEnemies;
            eam.damageScale = damageScale;
            eam.waveNumber = waveNumber;
            return true;
        }
    }

    /// <summary>
    /// The fields below are written by WaveCommand and read by the HUD and by ZombieDied.
    /// </summary>
    class EnemyArenaManager : LevelEntity
    {
        public int totalEnemies;
        public float damageScale;
        public int waveNumber;

        List<TriggerAction> doneActions = new List<TriggerAction>();
        public List<EnemySpawner> spawners = new List<EnemySpawner>();
        public List<SpawnEntity> randomSpawners = new List<SpawnEntity>();

        List<ArenaCommand> Commands = new List<ArenaCommand>();

        SpriteFont hudFont;

        List<string> doneCommands;
        List<string> spawnCommands;

        public GameMgr gameMgr;

        string script;

        List<EnemyGroup> enemyGroups = new List<EnemyGroup>();

        /// <summary>
        /// Spawn entities and command targets are looked up by name, so this has to run after the
        /// level's entities exist.
        /// </summary>
        public override void Initialize(GameMgr gameMgr)
        {
            TriggerAction NewAction;
            if (doneCommands != null)
                foreach (string Action in doneCommands)
                {
                    // Each OnDone entry is split at commas, and its first two parts are passed to
                    // ParseCommand in reverse order.
                    string[] split = Action.Split(',');
                    NewAction = new TriggerAction();
                    NewAction.ParseCommand(split[1], split[0], gameMgr, TriggerAction.TriggerMode.Contains, TriggerAction.FlagOp.FlagIgnore, 0);
                    doneActions.Add(NewAction);
                }
            if (spawnCommands != null)
                foreach (string spawn in spawnCommands)
                {
                    // Only the first comma-separated part of an OnSpawn entry is used. Names that
                    // do not resolve are skipped, and so are duplicates.
                    string[] split = spawn.Split(',');
                    SpawnEntity newSpawner = (SpawnEntity)gameMgr.GetEntity(split[0]);
                    if (newSpawner != null)
                        if (!randomSpawners.Contains(newSpawner))
                            randomSpawners.Add(newSpawner);
                }

            if (script != null)
            {
                LoadScript(script);
            }
        }

        /// <summary>
        /// Blank lines are skipped. Any exception, such as a missing file or a bad line, ends
        /// loading quietly, and the commands read before it are kept.
        /// </summary>
        public void LoadScript(string scriptName)
        {
            StreamReader file = null;
            file = new StreamReader("abductedcontent/" + scriptName);
            try
            {
                while (file.Peek() != -1)
                {
                    string commandString = file.ReadLine();
                    if (string.IsNullOrEmpty(commandString))
                        continue;
                    Commands.Add(ArenaCommand.Parse(gameMgr, this, commandString));
                }
            }
            catch { }
        }

        /// <summary>
        /// Registers itself as the game's arena manager, as an entity, and as a checkpoint entity
        /// under its targetname. Each keyvalue holds a list, and only its first value is used.
        /// </summary>
        public EnemyArenaManager(GameMgr gameMgr, Level.Entity entity)
        {
            entityType = EntityTypes.TriggerEntity;

            EnemyGroup enemies0 = new EnemyGroup(new int[] { 0, 0, 1, 0 });
            EnemyGroup enemies1 = new EnemyGroup(new int[] { 1, 3, 1 });
            EnemyGroup enemies2 = new EnemyGroup(new int[] { 0, 2, 1 });
            EnemyGroup enemies3 = new EnemyGroup(new int[] { 0, 0, 1 });


            enemyGroups.Add(enemies0);
            enemyGroups.Add(enemies1);
            enemyGroups.Add(enemies2);
            enemyGroups.Add(enemies3);
            this.gameMgr = gameMgr;
            gameMgr.enemyArenaManager = this;
            if(entity.keyvalues.ContainsKey("targetname"))
                name = entity.keyvalues["targetname"][0];
            gameMgr.Entities.Add(this);
            gameMgr.CheckPointEntities.Add(name, this);
            if (entity.keyvalues.ContainsKey("script"))
                script = entity.keyvalues["script"][0];

            List<string> spawnFlags;
            if (entity.keyvalues.TryGetValue("spawnflags", out spawnFlags))
            {
                BSPConvert.ToInt32(spawnFlags[0]);
            }

            // TryGetValue leaves these lists null when the key is absent, which is why Initialize
            // checks them.
            entity.keyvalues.TryGetValue("OnDone", out doneCommands);
            entity.keyvalues.TryGetValue("OnSpawn", out spawnCommands);
        }

        public void LoadContent(ContentManager content, GraphicsDevice graphics)
        {
            hudFont = content.Load<SpriteFont>("Fonts/Hud");
        }

        public override void SetCheckPoint()
        {
        }

        // the arena's checkpoint is its start: a restart runs the script again, fresh, from the first wave
        public override void RestoreCheckPoint()
        {
            Commands.Clear();
            if (script != null)
            {
                LoadScript(script);
            }
            commandIndex = 0;
            spawnCount = 0;
            aliveEnemies = 0;
            spawnTime = 0;
        }

        /// <summary>
        /// totalEnemies drives the HUD count. aliveEnemies is what caps how many UpdateSpawner
        /// keeps alive at once.
        /// </summary>
        public void ZombieDied()
        {
            totalEnemies--;
            aliveEnemies--;
        }

        // the arena runs its script while enabled; a boss spawns its underlings through it
        public bool Enabled;
        public int screenEnemies;
        public float spawnDelay;
        int commandIndex;
        int aliveEnemies;
        int spawnType;
        int spawnCount;
        float spawnTime;

        public override void Enable()
        {
            Enabled = true;
        }

        public override void Disable()
        {
            Enabled = false;
        }

        /// <summary>
        /// Rewinds to the first command without reloading the script, so the same command objects
        /// run again.
        /// </summary>
        public void Reset()
        {
            Enabled = false;
            commandIndex = 0;
            spawnCount = 0;
        }

        /// <summary>
        /// Finished commands are passed in the same frame. For example, "wave", "message", "spawn"
        /// and "wait 5" all run in one update, and then the wait holds the script. A command that
        /// returns false is retried on the next call.
        /// </summary>
        public void Update(TimeSpan ElapsedGameTime, PlayerModel[] player)
        {
            while (commandIndex < Commands.Count && Commands[commandIndex].Update(ElapsedGameTime, this))
            {
                // Once commandIndex reaches Count, the loop condition stays false, so the done
                // actions fire only once per run.
                if (++commandIndex == Commands.Count)
                {
                    foreach (TriggerAction action in doneActions)
                        action.RunAction(Vector3.Zero, gameMgr);
                    Enabled = false;
                    gameMgr.Game.SetGameState(AbductedGame.GameStates.ArenaFinished, 0, true);
                }
            }
            // Runs every update, even after the script has finished, so queued enemies keep
            // arriving.
            UpdateSpawner(ElapsedGameTime);
        }

        /// <summary>
        /// Queues count enemies of a type, at most screenEnemies of them alive at once.
        /// </summary>
        public void SpawnEnemies(int type, int screenEnemies, int count)
        {
            // The count adds up, but type and limit are replaced. Calling (2,4,10) and then
            // (3,4,5) queues 15 enemies, all of type 3, with at most 4 alive.
            spawnType = type;
            this.screenEnemies = screenEnemies;
            spawnCount += count;
        }

        /// <summary>
        /// Spawns the next queued enemy at a random spawn point, one each spawnDelay seconds.
        /// </summary>
        public void UpdateSpawner(TimeSpan ElapsedGameTime)
        {
            // The timer keeps falling while nothing is queued, so after an idle spell the first
            // enemy spawns at once.
            spawnTime -= (float)ElapsedGameTime.TotalSeconds;
            if (spawnCount <= 0 || spawnTime > 0 || aliveEnemies >= screenEnemies || randomSpawners.Count == 0)
                return;
            SpawnEntity spawner = randomSpawners[gameMgr.newRandom % randomSpawners.Count];
            // If Spawn fails, the timer is not reset, so the next frame tries again, possibly at a
            // different random spawn point.
            if (spawner.Spawn(this, spawnType, 0, 1, 1, 0))
            {
                spawnCount--;
                aliveEnemies++;
                spawnTime = spawnDelay;
            }
        }

        public void Draw(GraphicsDevice graphics, SpriteBatch spriteBatch, bool horizontalSplit, GameTime gameTime, float scale)
        {
            if (Enabled)
                Draw(graphics, spriteBatch, gameTime);
        }


        
        public void Draw(GraphicsDevice graphics, SpriteBatch spritebatch, GameTime gameTime)
        {
            // The HUD line sits one line below y = 20. The width of "0000" is reserved for each
            // number, so values of up to four digits do not run into the next label.
            Vector2 distance = new Vector2(10, 20 + hudFont.LineSpacing);
            spritebatch.DrawString(hudFont, "Wave ", distance, Color.White);
            distance.X += hudFont.MeasureString("Wave ").X;
            spritebatch.DrawInt32(hudFont, waveNumber, distance, 1, Color.White);
            distance.X += hudFont.MeasureString("0000").X;
            spritebatch.DrawString(hudFont, "Enemies ", distance, Color.White);
            distance.X += hudFont.MeasureString("Enemies ").X;
            spritebatch.DrawInt32(hudFont, totalEnemies, distance, 1, Color.White);
            distance.X += hudFont.MeasureString("0000").X;
        }
    }
}
