/*
 * Starts arena1 through the game's own level load and plays it in frames of a tenth of a second on
 * the game thread, driving the pause menu and the done screen with key presses. InArena wraps
 * every test so that arena mode is switched off and a new campaign starts afterwards, even when an
 * assert fails. SpawnedEnemies and KillTheSpawnedEnemies let a test end waves at will.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Abducted.Tests
{
    /// <summary>
    /// The arena: arena1 and its wave script (abductedcontent/arena.txt), played through the game's Update and its level update.
    /// </summary>
    public partial class ScreenTests
    {
        /// <summary>
        /// Each frame passes 0.1 s of elapsed time, so 120 frames stand for 12 seconds of play.
        /// Total time stays zero.
        /// </summary>
        static readonly GameTime tenth = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(0.1));

        /// <summary>
        /// arena1 started as the arena screen and the loading screen start it; the player stands in the start trigger, which enables
        /// the arena manager, and the script's first wave begins.
        /// </summary>
        static EnemyArenaManager StartArena(GameMgr mgr)
        {
            AbductedGame game = GameThread.Game;
            mgr.Reset(true);
            GameSettings.ArenaMode = true;
            mgr.player[0].Reset(true, true);
            game.ChangeLevel("arena1", null, 1);
            mgr.CloseThreads();
            game.LoadLevel();
            game.SetGameState(AbductedGame.GameStates.LoadDone, 0, false);
            // At most ten frames, one second of play, are given for the game to reach Run and the
            // first wave to begin. The asserts below fail if either has not happened by then.
            for (int i = 0; i < 10 && (game.GameState != AbductedGame.GameStates.Run || mgr.enemyArenaManager.waveNumber != 1); i++)
                GameThread.Frame(tenth);
            Assert.Equal(AbductedGame.GameStates.Run, game.GameState);
            Assert.Equal(1, mgr.enemyArenaManager.waveNumber);
            return mgr.enemyArenaManager;
        }

        static IEnumerable<EnemyZombie> SpawnedEnemies(GameMgr mgr)
        {
            // Only zombies that are both spawned and alive count, so enemies still waiting to
            // spawn and dead ones are left out.
            return mgr.Enemies.OfType<EnemyZombie>().Where(e => e.IsAlive && e.IsSpawned);
        }

        static void KillTheSpawnedEnemies(GameMgr mgr)
        {
            // ToList takes the whole set before any enemy is damaged, so the deaths cannot change
            // the sequence while it is being walked.
            foreach (EnemyZombie enemy in SpawnedEnemies(mgr).ToList())
                enemy.ExplosionDamage(Vector3.Zero, 10000, enemy.Position);
        }

        static AbductedGame.GameStates PlayTenth()
        {
            return GameThread.Frame(tenth);
        }

        static void InArena(Action<GameMgr, EnemyArenaManager> play)
        {
            GameMgr mgr = GameThread.GameMgr;
            GameThread.Run(() =>
            {
                try
                {
                    play(mgr, StartArena(mgr));
                }
                finally
                {
                    GameSettings.ArenaMode = false;
                    GameThread.NewCampaign(mgr);
                }
            });
        }

        [Fact]
        public void Arena_RestartArenaRunsTheScriptAgainFromTheFirstWave()
        {
            InArena((mgr, arena) =>
            {
                for (int i = 0; i < 120; i++)     // past the first wave's wait 10: the script waits for its enemies
                    PlayTenth();
                // Escape is pressed while two frames run, and the state after the second frame
                // must already be Paused.
                Assert.Equal(AbductedGame.GameStates.Paused, Press(Keys.Escape, () => { PlayTenth(); return PlayTenth(); }));
                for (int i = 0; i < 5; i++)     // the fade to the pause menu
                    PlayTenth();
                // Down then Enter picks the pause menu's second entry, which this test expects to
                // restart the arena. Wave 1 still showing after another 15 seconds is the proof.
                Press(Keys.Down, PlayTenth);
                Assert.Equal(AbductedGame.GameStates.Run, Press(Keys.Enter, PlayTenth));
                for (int i = 0; i < 150; i++)
                    PlayTenth();
                Assert.Equal(1, arena.waveNumber);
            });
        }

        [Fact]
        public void Arena_AWaveEnemysDeathLowersTheEnemiesCount()
        {
            InArena((mgr, arena) =>
            {
                // This gives the first wave up to 5 seconds to spawn at least one enemy.
                for (int i = 0; i < 50 && !SpawnedEnemies(mgr).Any(); i++)
                    PlayTenth();
                Assert.Equal(4, arena.totalEnemies);
                // All spawned enemies are killed here, and the count must fall from 4 to 3.
                KillTheSpawnedEnemies(mgr);
                Assert.Equal(3, arena.totalEnemies);
            });
        }

        [Fact]
        public void Arena_TheEndOfTheScriptReachesTheArenasDoneScreen()
        {
            InArena((mgr, arena) =>
            {
                // Every spawned enemy is killed on each frame, for up to 60 seconds, until the
                // script ends and the game leaves Run.
                for (int i = 0; i < 600 && GameThread.Game.GameState == AbductedGame.GameStates.Run; i++)
                {
                    KillTheSpawnedEnemies(mgr);
                    PlayTenth();
                }
                Assert.Equal(2, arena.waveNumber);
                for (int i = 0; i < 5; i++)     // the fade to the done screen
                    Assert.Equal(AbductedGame.GameStates.ArenaFinished, PlayTenth());
                Assert.Equal(AbductedGame.GameStates.MainMenu, Press(Keys.Escape, PlayTenth));
            });
        }
    }
}
