/*
 * Base class for level timers: it carries an Enabled flag and a per-tick Update hook, and its
 * checkpoint save and restore do nothing.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BSPLoader;
using static BSPLoader.Level;
using Abducted;

namespace Abducted
{
    class BaseTimer : LevelEntity
    {
        public bool Enabled = true;

        public virtual void Update(TimeSpan ElapsedGameTime)
        {

        }

        public override void SetCheckPoint()
        {

        }

        public override void RestoreCheckPoint()
        {

        }

    }
}
