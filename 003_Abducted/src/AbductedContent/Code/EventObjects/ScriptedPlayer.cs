/*
 * Picks a ScriptedSequence subclass from the entity's scriptname, together with the game state to
 * switch to when it plays. Enable starts that sequence once, makes it gameMgr's current sequence,
 * switches the game state and restarts the timer. Update advances the timer in seconds. The
 * checkpoint overrides and DrawTransparent do nothing here.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using BSPLoader;

namespace Abducted
{
    class ScriptedPlayer : LevelEntity
    {
        private enum ActionType
        {
            Start,
            Stop,
        }

        /// <summary>
        /// Seconds since the last Enable or Reset; for example, a 16 ms frame adds 0.016.
        /// </summary>
        protected float timer = 0.0f;

        public bool Enabled = false;
        string scriptName;
        protected GameMgr gameMgr;
        ScriptedSequence sequence;
        AbductedGame.GameStates newGameState;
        public ScriptedPlayer(GameMgr gameMgr, ContentManager content, GraphicsDevice graphics, Level.Entity entity)
        {
            entityType = EntityTypes.ScriptedPlayer;
            this.gameMgr = gameMgr;

            string Vector3String = entity.keyvalues["origin"][0];
            position = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(Vector3String));
            foreach (string key in entity.keyvalues.Keys)
            {
                switch (key.ToLower())
                {
                    case "targetname":
                        name = entity.keyvalues[key][0];
                        break;
                    case "scriptname":
                        scriptName = entity.keyvalues[key][0];
                        break;
                }
            }
            // The match is case-sensitive. A missing scriptname is null and falls to the default
            // case, so construction throws.
            switch (scriptName)
            {
                case "StartScene":
                    sequence = new StartScript(gameMgr, content, graphics, entity);
                    newGameState = AbductedGame.GameStates.Scene;
                    break;
                case "CirclePickup":
                    sequence = new CircleScript(gameMgr, content, graphics, entity);
                    newGameState = AbductedGame.GameStates.Scene;
                    break;
                case "BossScene":
                    sequence = new BossScript(gameMgr, content, graphics, entity);
                    newGameState = AbductedGame.GameStates.Scene;
                    break;
                case "EndScene":
                    sequence = new EndScript(gameMgr, content, graphics, entity);
                    // EndScene and DemoEndScript switch to Finishing, while the other scripts
                    // switch to Scene.
                    newGameState = AbductedGame.GameStates.Finishing;
                    break;
                case "MiniBossScene":
                    sequence = new MiniBossScript(gameMgr, content, graphics, entity);
                    newGameState = AbductedGame.GameStates.Scene;
                    break;
                case "DemoEndScript":
                    sequence = new DemoScript(gameMgr, content, graphics, entity);
                    newGameState = AbductedGame.GameStates.Finishing;
                    break;
                default:
                    throw new InvalidOperationException(string.Format("Invalid scene name {0}", scriptName));
            }
        }

        
        public static ScriptedPlayer Create(GameMgr gameMgr, ContentManager content, GraphicsDevice graphics, Level.Entity entity)
        {
            ScriptedPlayer scriptedPlayer = new ScriptedPlayer(gameMgr, content, graphics, entity);
            // Every scripted player is registered, whether or not it has a targetname.
            gameMgr.Entities.Add(scriptedPlayer);
            return scriptedPlayer;
        }
        

        /// <summary>
        /// Uses the same condition that makes Enable return early, so it reports whether Enable
        /// would start the sequence.
        /// </summary>
        public bool Valid
        {
            get
            {
                return !(sequence.Enabled || sequence.Triggered);
            }
        }

        public override void Enable()
        {
            // Once the sequence is enabled or triggered, repeated calls do nothing.
            if (sequence.Enabled || sequence.Triggered)
                return;
            Enabled = true;
            sequence.Enable();
            // The sequence is enabled and made current before the game state changes.
            gameMgr.currentSequence = sequence;
            gameMgr.Game.SetGameState(newGameState, 0, false);
            gameMgr.Game.ResetIntro();
            timer = 0;
        }

        /// <summary>
        /// Clears only this object's flag and timer. The sequence's Enabled and Triggered flags are
        /// unchanged, so Valid gives the same result as before.
        /// </summary>
        public void Reset()
        {
            Enabled = false;
            timer = 0;
        }

        /// <summary>
        /// Leaves the sequence and the timer untouched.
        /// </summary>
        public override void Disable()
        {
            Enabled = false;
        }

        public virtual void Update(TimeSpan ElapsedGameTime)
        {
            timer += (float)ElapsedGameTime.TotalSeconds;
        }

        public override void SetCheckPoint()
        {
        }

        public override void RestoreCheckPoint()
        {
        }

        public virtual void DrawTransparent(Camera camera, GameTime gameTime)
        {
        }
    }
}
