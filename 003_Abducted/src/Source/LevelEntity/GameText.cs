/*
 * Level text entity that shows a message on screen for a set time. The constructor reads the
 * target name, the message (split on '|' into lines) and the hold time, and Create registers the
 * entity with the game manager. Display arms the countdown and adds the entity to
 * gameMgr.Messages. Each Draw call then counts down and draws until the time runs out, at which
 * point it removes itself. Draw is only valid after Display.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BSPLoader;
using static BSPLoader.Level;
using Abducted;

namespace Abducted
{
    class GameText : BaseEntity
    {
        private GameMgr gameMgr;
        private bool Enabled;
        private float duration;
        private float textDuration;
        private string Message;

        private string[] lines;

        private GameText(GameMgr gameMgr, Entity entity)
        {
            this.entityType = (int)SaveStateEntities.GameText;
            this.gameMgr = gameMgr;

            string position = entity.keyvalues["origin"][0];
            this.position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(position));

            foreach (string key in entity.keyvalues.Keys)
            {
                switch (key.ToLower())
                {
                    case "targetname":
                        name = entity.keyvalues[key][0];
                        break;
                    case "message":
                        this.Message = entity.keyvalues[key][0];
                        // Each '|' starts a new line; "Hello|World" becomes two lines.
                        lines = this.Message.Split(new char[] { '|' });
                        break;
                    case "holdtime":
                        // Measured in the same units as the elapsed value passed to Draw.
                        this.textDuration = BSPConvert.ToSingle(entity.keyvalues[key][0]);
                        break;
                }
            }
        }

        public static GameText Create(GameMgr gameMgr, Entity entity)
        {
            GameText entry = new GameText(gameMgr, entity);

            gameMgr.Entities.Add(entry);

            return entry;
        }

        public void Display()
        {
            Enabled = true;
            // Each call restarts the countdown from the full hold time.
            duration = textDuration;
            gameMgr.Messages.Add(this);
        }

        public bool Draw(float elapsed, float scale)
        {
            // Draw throws when called without a preceding Display.
            if (!Enabled) throw new InvalidOperationException("Bad call to GameText");
            duration -= elapsed;
            // With a hold time of 2 and 0.5 elapsed per call, the message is drawn at 1.5, 1.0,
            // 0.5 and 0.0 (0 is not below zero); the fifth call reaches -0.5 and removes it.
            if (duration < 0)
            {
                Enabled = false;
                gameMgr.Messages.Remove(this);
                // Returning true tells the caller the message has finished and left Messages.
                return true;
            }
            gameMgr.DrawGameMessage(scale, lines, lines.Length);
            return false;
        }

    }
}
