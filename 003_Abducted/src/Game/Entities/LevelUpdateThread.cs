/*
 * Runs GameMgr.UpdateGame on a background thread, one step for each Kick from the drawing side.
 * Each step's length is measured from the previous wake-up and capped at 100 ms. Start launches
 * the thread, and Finish sets the exit flag, wakes the thread and joins it. An exception from the
 * update is passed to the game and ends the loop.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Abducted
{
    /// <summary>
    /// Runs the game update of a level on its own thread, one update each time the draw side kicks it.
    /// While paused (the level is being cleared) it waits for the next kick.
    /// </summary>
    class LevelUpdateThread
    {
        /// <summary>
        /// The flags are volatile because both threads read and write them.
        /// </summary>
        public volatile bool isPaused;

        GameLevel level;
        GameMgr gameMgr;
        AbductedGame game;
        Thread thread;
        /// <summary>
        /// An auto-reset event merges several Kicks that arrive before the thread waits into a
        /// single step.
        /// </summary>
        AutoResetEvent kick = new AutoResetEvent(false);
        volatile bool exit;
        volatile bool done;

        public LevelUpdateThread(GameLevel level, GameMgr gameMgr, AbductedGame game)
        {
            this.level = level;
            this.gameMgr = gameMgr;
            this.game = game;
        }

        public bool Done
        {
            get { return done; }
        }

        public void Start()
        {
            thread = new Thread(UpdateThread);
            thread.Start();
        }

        public void Kick()
        {
            isPaused = false;
            kick.Set();
        }

        public void Finish()
        {
            exit = true;
            kick.Set();
            if (thread != null)
                thread.Join();
            thread = null;
            done = true;
        }

        void UpdateThread()
        {
            long lastTime = Stopwatch.GetTimestamp();
            while (!exit)
            {
                kick.WaitOne();
                long now = Stopwatch.GetTimestamp();
                // A stall of half a second yields a 100 ms step. Time is measured even while
                // paused, so paused time is dropped instead of being added to the next step.
                TimeSpan elapsed = TimeSpan.FromTicks(Math.Min((now - lastTime) * TimeSpan.TicksPerSecond / Stopwatch.Frequency, TimeSpan.TicksPerMillisecond * 100));
                lastTime = now;
                if (exit || isPaused)
                    continue;
                try
                {
                    gameMgr.UpdateGame(elapsed, gameMgr.camera3);
                }
                catch (Exception ex)
                {
                    game.SetException(ex);
                    break;
                }
            }
            done = true;
        }
    }
}
