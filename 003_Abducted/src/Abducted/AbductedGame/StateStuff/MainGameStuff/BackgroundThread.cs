/*
 * Runs one delegate on a separate thread and lets the game poll for or wait on its end. Start
 * stores the delegate, creates a fresh signal event and launches the thread. Done reports whether
 * the thread has stopped, and Finish sets the event, blocks until the thread ends and drops it.
 * OnExiting aborts a thread that is still running. Start must run before Done, since Done reads
 * the thread without a null check.
 */
namespace Abducted
{
    using Microsoft.Xna.Framework;
    using System;
    using System.Diagnostics;
    using System.Threading;

    internal class BackgroundThread
    {
        private Thread backgroundThread;
        private AbductedGame game;
        private BackgroundProc backgroundProc;
        /// <summary>
        /// Static, so it is shared by all instances and replaced on each Start.
        /// </summary>
        private static EventWaitHandle backgroundThreadExit;

        public BackgroundThread(AbductedGame game)
        {
            this.game = game;
        }

        public bool Done
        {
            get
            {
                return !this.backgroundThread.IsAlive;
            }
        }

        public void OnExiting()
        {
            if ((this.backgroundThread != null) && this.backgroundThread.IsAlive)
            {
                // Thread.Abort stops a still-running procedure at exit instead of waiting for it.
                this.backgroundThread.Abort();
            }
        }

        public void Start(BackgroundProc proc)
        {
            this.backgroundProc = proc;
            this.backgroundThread = new Thread(new ThreadStart(this.LoadModelThread));
            backgroundThreadExit = new ManualResetEvent(false);
            this.backgroundThread.Start();
        }

        public void Finish()
        {
            if (this.backgroundThread != null)
            {
                backgroundThreadExit.Set();
                // Join blocks the caller until the procedure returns.
                this.backgroundThread.Join();
            }
            this.backgroundThread = null;
        }

        private void LoadModelThread()
        {
            long timestamp = Stopwatch.GetTimestamp();
            // With a debugger attached, exceptions are not caught, so the debugger stops where
            // they are thrown. Otherwise they are passed to the game's SetException.
            if (Debugger.IsAttached)
            {
                this.backgroundProc();
            }
            else
            {
                try
                {
                    this.backgroundProc();
                }
                catch (Exception exception)
                {
                    this.game.SetException(exception);
                }
            }
        }

        public delegate void BackgroundProc();
    }
}
