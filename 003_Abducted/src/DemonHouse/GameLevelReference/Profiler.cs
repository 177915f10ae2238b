/*
 * Records named timing marks from one static stopwatch into fixed 200-entry buffers and draws a
 * snapshot of them as text. Marks go into loadTimes; Copy snapshots them into loadTimes2, and
 * Copy2 copies that into loadTimes3, the only buffer Display reads. Init must run before any mark
 * or copy, because it allocates all three buffers. Calls to members marked
 * Conditional("ENABLEPROF") are removed at compile time unless that symbol is defined; Copy2 and
 * Display are not conditional.
 */
#region Using Statements

using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

#endregion

namespace Abducted
{
    class Profiler
    {
        static System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();

        public struct TimeStamp
        {
            public string Step;
            public TimeSpan Elapsed;
            public TimeStamp(string Step, TimeSpan Elapsed)
            {
                this.Step = Step;
                this.Elapsed = Elapsed;
            }
        }

        /// <summary>
        /// The live buffer. loadTimeIndex is the next free slot for sequential marks, or the
        /// highest slot used by indexed marks.
        /// </summary>
        static TimeStamp[] loadTimes;
        static int loadTimeIndex = 0;
        public static int LoadTimeIndex { get { return loadTimeIndex; } }
        public static TimeStamp[] LoadTimes { get { return loadTimes; } }
        /// <summary>
        /// Snapshot buffers. Copies and Display take entries 0 through the stored index, inclusive.
        /// </summary>
        static TimeStamp[] loadTimes2;
        static int loadTimeIndex2 = 0;
        public static int LoadTimeIndex2 { get { return loadTimeIndex2; } }
        public static TimeStamp[] LoadTimes2 { get { return loadTimes2; } }
        static TimeStamp[] loadTimes3;
        static int loadTimeIndex3 = 0;

        /// <summary>
        /// Stopwatch reading at the previous indexed mark, used to time the interval since that
        /// mark.
        /// </summary>
        static TimeSpan last;

        [System.Diagnostics.Conditional("ENABLEPROF")]
        public static void Init()
        {
            loadTimes = new TimeStamp[200];
            loadTimes2 = new TimeStamp[200];
            loadTimes3 = new TimeStamp[200];
            // Only the live buffer gets empty step names; the snapshots take their names from
            // Copy.
            for (int i = 0; i < loadTimes.Length; i++)
            {
                loadTimes[i] = new TimeStamp("", TimeSpan.Zero);
            }
        }

        [System.Diagnostics.Conditional("ENABLEPROF")]
        public static void Start()
        {
            stopWatch.Reset();
            stopWatch.Start();

        }

        /// <summary>
        /// Zeroes the accumulated times up to the current index and restarts the clock, so indexed
        /// marks begin summing a fresh pass.
        /// </summary>
        [System.Diagnostics.Conditional("ENABLEPROF")]
        public static void ResetTimestamp()
        {
            for (int i = 0; i <= loadTimeIndex; i++)
                loadTimes[i].Elapsed = TimeSpan.Zero;
            loadTimeIndex = 0;
            last = TimeSpan.Zero;
            stopWatch.Reset();
            stopWatch.Start();
        }

        [System.Diagnostics.Conditional("ENABLEPROF")]
        public static void AddTimestamp(string name)
        {
            // Sequential marks store the absolute stopwatch time and stop silently once the buffer
            // is full.
            if (loadTimeIndex >= loadTimes.Length)
                return;
            loadTimes[loadTimeIndex].Step = name;
            loadTimes[loadTimeIndex++].Elapsed = stopWatch.Elapsed;
        }

        /// <summary>
        /// Indexed marks add the time since the previous indexed mark to a fixed slot, so repeated
        /// calls add up. For example, intervals of 2 ms and 3 ms into slot 4 give 5 ms, and
        /// loadTimeIndex rises to 4.
        /// </summary>
        [System.Diagnostics.Conditional("ENABLEPROF")]
        public static void AddTimestamp(string name, int index)
        {
            if (index >= loadTimes.Length)
                return;
            if (index > loadTimeIndex)
                loadTimeIndex = index;
            loadTimes[index].Step = name;
            loadTimes[index].Elapsed += (stopWatch.Elapsed - last);
            last = stopWatch.Elapsed;
        }


        [System.Diagnostics.Conditional("ENABLEPROF")]
        static void AddTimestamp(string name, TimeSpan Elapsed)
        {
            if (loadTimeIndex >= loadTimes.Length)
                return;
            loadTimes[loadTimeIndex].Step = name;
            loadTimes[loadTimeIndex++].Elapsed = Elapsed;
        }

        [System.Diagnostics.Conditional("ENABLEPROF")]
        public static void Copy()
        {
            // Copies entries 0 through loadTimeIndex into the first snapshot.
            Array.Copy(loadTimes, loadTimes2, loadTimeIndex + 1);
            loadTimeIndex2 = loadTimeIndex;
        }

        public static void Copy2()
        {
            Array.Copy(loadTimes2, loadTimes3, loadTimeIndex2 + 1);
            loadTimeIndex3 = loadTimeIndex2;
        }

        /// <summary>
        /// Draws each snapshot entry as its step and elapsed time at half scale, starting at (10,
        /// 40). Once a line passes y 700, drawing moves to a new column 100 pixels to the right.
        /// </summary>
        public static void Display(SpriteBatch spritebatch, SpriteFont font)
        {
            spritebatch.Begin();
            Vector2 pos = new Vector2(10, 40);

            TimeSpan total = TimeSpan.Zero;
            for (int i = 0; i <= loadTimeIndex3; i++)
            {
                spritebatch.DrawString(font, string.Format("{0} {1}", loadTimes3[i].Step, loadTimes3[i].Elapsed), pos,
                    Color.White, 0, Vector2.Zero, 0.5f, 0, 0);
                total = loadTimes3[i].Elapsed;
                pos.Y += font.LineSpacing*0.5f;
                if (pos.Y > 700)
                {
                    pos.Y = 40;
                    pos.X += 100;
                }
            }
            spritebatch.End();
        }
    }
}
