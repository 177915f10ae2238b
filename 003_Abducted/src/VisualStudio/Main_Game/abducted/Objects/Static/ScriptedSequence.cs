/*
 * Builds a map-placed scripted sequence from a BSP entity's key/value pairs, then runs its start
 * and stop trigger actions on a timer measured from when it was enabled. The constructor reads the
 * keys, Initialize parses the begin/end connection strings into TriggerAction lists, and Enable,
 * Disable and DisableScene choose which list Update works through each frame. The class also holds
 * a shared on-screen message state machine for subclasses: UpdateMessage advances it once per
 * frame and copies its state into snapshot fields, which DrawMessage then reads to fade message
 * lines and a Next/Skip prompt in and out.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Xna.Framework;
using BSPLoader;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Abducted
{
    class ScriptedSequence : LevelEntity
    {
        protected enum TextState
        {
            Text1,
            Text2,
            Text3,
            Text4,
            Text5,
            Text6,
            Idle
        }

        /// <summary>
        /// Starts Idle, so no message shows until code outside UpdateMessage moves the state to
        /// Text1.
        /// </summary>
        protected TextState textState = TextState.Idle;
        /// <summary>
        /// Snapshots written at the end of UpdateMessage, so DrawMessage renders the state and
        /// alpha of the last finished update.
        /// </summary>
        TextState drawTextState;
        protected float textTimer;
        protected float textAlpha = 0f;
        protected float drawTextAlpha;

        /// <summary>
        /// Index of the line being revealed; lines before it are drawn at full opacity.
        /// </summary>
        protected int lineCount=0;
        protected bool drawContinue;

        /// <summary>
        /// The Skip prompt fades in while this is above zero; DrawMessage only ever sets it back to
        /// zero.
        /// </summary>
        protected float skipTime;
        protected float skipAlpha;

        /// <summary>
        /// Seconds counted down in Text1 before the first fade begins.
        /// </summary>
        protected float messageDelay = 0;

        private object myLock = new object();

        protected List<TriggerAction> startActions = new List<TriggerAction>();
        protected List<TriggerAction> stopActions = new List<TriggerAction>();

        /// <summary>
        /// Seconds since the last Enable; action delays are compared against it.
        /// </summary>
        protected float timer;

        public bool Enabled;
        public bool Disabled;
        public bool Triggered;

        /// <summary>
        /// Gate Update so it only processes the action list that matches the last Enabled
        /// transition.
        /// </summary>
        private bool doStartActions;
        private bool doStopActions;

        private List<string> startCommands;
        private List<string> stopCommands;
        private string startAction;

        protected GameMgr gameMgr;

        enum ActionType
        {
            Start,
            Stop,
        }

        public ScriptedSequence(GameMgr gameMgr, BSPLoader.Level.Entity entity)
        {
            // Assigns this entity type code.
            this.entityType = 17;

            this.gameMgr = gameMgr;

            // Requires an "origin" key; the constructor throws if the entity has none.
            string stringPosition = entity.keyvalues["origin"][0];
            position = BSPLoader.BSPConvert.ConvertVector3(BSPLoader.BSPConvert.ConvertToVector3(stringPosition));

            bool disabled = false;
            foreach (string key in entity.keyvalues.Keys)
            {
                // Keys are compared in lower case, so map key casing does not matter.
                switch (key.ToLower())
                {
                    case "targetname":
                        name = entity.keyvalues[key][0];
                        break;
                    case "m_iszplay":
                        startAction = entity.keyvalues[key][0];
                        break;
                    case "onbeginsequence":
                        // Stores the raw connection strings; they are parsed in Initialize, once a
                        // GameMgr is available.
                        startCommands = entity.keyvalues[key];
                        break;
                    case "onendsequence":
                        stopCommands = entity.keyvalues[key];
                        break;
                    case "spawnflags":
                        int spawnFlags = BSPConvert.ToInt32(entity.keyvalues[key][0]);
                        // When bit 16 of spawnflags is set, the sequence begins enabled with its
                        // start actions armed, without Enable being called.
                        if ((spawnFlags & 16) != 0)
                        {
                            disabled = true;
                        }
                        break;
                }
            }
            if (disabled)
            {
                Enabled = true;
                doStartActions = true;
            }
        }

        /// <summary>
        /// Must run before Update has anything to fire; without it both action lists stay empty.
        /// </summary>
        public override void Initialize(GameMgr gameMgr)
        {
            if (startCommands != null)
            {
                AddAction(gameMgr, ActionType.Start, startCommands);
            }
            if (stopCommands != null)
            {
                AddAction(gameMgr, ActionType.Stop, stopCommands);
            }
        }

        /// <summary>
        /// Parses each connection string into a TriggerAction and appends it to the list that
        /// matches type, keeping the input order.
        /// </summary>
        private void AddAction(GameMgr gameMgr, ActionType type, List<string> connections)
        {
            for (int i = 0; i < connections.Count; i++)
            {
                string trigger = connections[i];
                TriggerAction action = TriggerAction.ParseAction(trigger, gameMgr);
                switch (type)
                {
                    case ActionType.Start:
                        startActions.Add(action);
                        break;
                    case ActionType.Stop:
                        stopActions.Add(action);
                        break;
                }
            }
        }

        /// <summary>
        /// Always constructs an IntroScript, whatever the entity says, and registers it in both the
        /// entity and sequence lists of the manager.
        /// </summary>
        public static ScriptedSequence Create(GameMgr gameMgr, ContentManager content, GraphicsDevice graphics, BSPLoader.Level.Entity entity)
        {
            ScriptedSequence sequence = new IntroScript(gameMgr, content, graphics, entity);

            gameMgr.Entities.Add(sequence);
            gameMgr.Sequences.Add(sequence);

            return sequence;
        }

        /// <summary>
        /// Start actions are armed only on a disabled-to-enabled transition. Calling it again while
        /// enabled restarts the timer and leaves the flags alone.
        /// </summary>
        public override void Enable()
        {
            doStopActions = false;
            if (!Enabled)
            {
                doStartActions = true;
            }
            Enabled = true;
            timer = 0.0f;
        }

        /// <summary>
        /// Stop actions are armed only when the sequence was enabled, so a repeated Disable does
        /// nothing new.
        /// </summary>
        public override void Disable()
        {
            doStartActions = false;
            if (Enabled)
            {
                doStopActions = true;
            }
            Enabled = false;
        }

        /// <summary>
        /// Same transition logic as Disable, exposed as virtual so subclasses can add scene
        /// teardown.
        /// </summary>
        public virtual void DisableScene()
        {
            doStartActions = false;
            if (Enabled)
            {
                doStopActions = true;
            }
            Enabled = false;
        }

        public virtual void Update(TimeSpan ElapsedGameTime)
        {
            // Fires each action whose Timer has passed. Tripped is set only when RunAction returns
            // true, so a failed action is tried again the next frame. Nothing here resets Tripped,
            // so once an action succeeds it never fires again.
            timer += (float)ElapsedGameTime.TotalSeconds;

            if (doStartActions)
            {
                foreach (TriggerAction action in startActions)
                {
                    if (action.Timer < timer && !action.Tripped)
                    {
                        if (action.RunAction(Vector3.Zero, gameMgr))
                        {
                            action.Tripped = true;
                        }
                    }
                }
            }

            if (doStopActions)
            {
                foreach (TriggerAction action in stopActions)
                {
                    if (action.Timer < timer && !action.Tripped)
                    {
                        if (action.RunAction(Vector3.Zero, gameMgr))
                        {
                            action.Tripped = true;
                        }
                    }
                }
            }
        }

        public override void SetCheckPoint()
        {
        }

        public override void RestoreCheckPoint()
        {
        }

        /// <summary>
        /// Returns empty checkpoint data; subclasses can override it to save script progress.
        /// </summary>
        public virtual ScriptCheckPointData GetCheckPoint()
        {
            ScriptCheckPointData data = new ScriptCheckPointData();
            return data;
        }

        protected void UpdateMessage(TimeSpan ElapsedGameTime, int messageLength, bool noContinue)
        {
            switch (textState)
            {
                case TextState.Text1:
                    // The delay only blocks the first fade-in of each Text1 pass, because nothing
                    // here refills it.
                    if (messageDelay > 0.0f)
                    {
                        messageDelay -= (float)ElapsedGameTime.TotalSeconds;
                    }
                    else
                    {
                        textAlpha += (float)ElapsedGameTime.TotalSeconds * 2.0f;

                        // A press reveals the whole message at once by setting lineCount past the
                        // last index. It jumps to Text5 with the Next prompt, or to Text3 when
                        // noContinue is set.
                        if (Input.Controller.CheckButtonToggle2(Buttons.A, 0, AbductedGame.playerInfo[0].playerController) || Input.Controller.CheckKeyToggle2(Keys.Space))
                        {
                            lineCount = messageLength;
                            if (noContinue)
                            {
                                textState = TextState.Text3;
                            }
                            else
                            {
                                textState = TextState.Text5;
                                drawContinue = true;
                            }
                            textAlpha = 1.0f;
                            textTimer = 5.0f;
                        }
                        else if (textAlpha >= 1.0f)
                        {
                            textAlpha = 1.0f;
                            textTimer = 0.5f;

                            // Keeps lineCount at most messageLength - 1 on the timed path.
                            if (lineCount < messageLength - 1)
                            {
                                textState = TextState.Text2;
                            }
                            else
                            {
                                textState = TextState.Text3;
                            }
                        }
                    }
                    break;
                case TextState.Text2:
                    textTimer -= (float)ElapsedGameTime.TotalSeconds;

                    if (Input.Controller.CheckButtonToggle2(Buttons.A, 0, AbductedGame.playerInfo[0].playerController) || Input.Controller.CheckKeyToggle2(Keys.Space))
                    {
                        lineCount = messageLength;
                        if (noContinue)
                        {
                            textState = TextState.Text3;
                        }
                        else
                        {
                            textState = TextState.Text5;
                            drawContinue = true;
                        }
                        textAlpha = 1.0f;
                        textTimer = 5.0f;
                    }
                    else if (textTimer <= 0.0f)
                    {
                        lineCount++;
                        textState = TextState.Text1;
                        textAlpha = 0.0f;
                    }
                    break;
                case TextState.Text3:
                    textTimer -= (float)ElapsedGameTime.TotalSeconds;
                    // With noContinue set, Text3 only counts its timer down and never leaves this
                    // state by itself.
                    if (!noContinue)
                    {
                        if (Input.Controller.CheckButtonToggle2(Buttons.A, 0, AbductedGame.playerInfo[0].playerController) || Input.Controller.CheckKeyToggle2(Keys.Space))
                        {
                            lineCount = messageLength;
                            textState = TextState.Text5;
                            textAlpha = 1.0f;
                            // Six seconds in Text5 before the message fades out by itself.
                            textTimer = 6.0f;
                            drawContinue = true;
                        }
                        else if (textTimer <= 0.0f)
                        {
                            textState = TextState.Text4;
                            textAlpha = 0.0f;
                            // Turns on the Next prompt once the full message has been displayed
                            // after the last timed line.
                            drawContinue = true;
                        }
                    }
                    break;
                case TextState.Text4:
                    textAlpha += (float)ElapsedGameTime.TotalSeconds * 2.0f;

                    if (Input.Controller.CheckButtonToggle2(Buttons.A, 0, AbductedGame.playerInfo[0].playerController) || Input.Controller.CheckKeyToggle2(Keys.Space))
                    {
                        textState = TextState.Text5;
                        textAlpha = 1.0f;
                        textTimer = 6.0f;
                    }
                    else if (textAlpha >= 1.0f)
                    {
                        textAlpha = 1.0f;
                        textState = TextState.Text5;
                        textTimer = 6.0f;
                    }
                    break;
                case TextState.Text5:
                    textTimer -= (float)ElapsedGameTime.TotalSeconds;

                    // Either the timeout or a press starts the fade-out.
                    if (textTimer <= 0.0f || Input.Controller.CheckButtonToggle2(Buttons.A, 0, AbductedGame.playerInfo[0].playerController) || Input.Controller.CheckKeyToggle2(Keys.Space))
                    {
                        textState = TextState.Text6;
                    }
                    break;
                case TextState.Text6:
                    textAlpha -= (float)ElapsedGameTime.TotalSeconds * 2.0f;

                    if (textAlpha <= 0.0f)
                    {
                        textAlpha = 0.0f;
                        textState = TextState.Idle;
                    }
                    break;
            }

            // Copied last, so the draw side never sees a state halfway through a change.
            drawTextAlpha = textAlpha;
            drawTextState = textState;
        }

        public virtual void SetCheckPoint(ScriptCheckPointData checkPoint)
        {
        }

        
        public virtual void DrawTransparent(Camera camera, GameTime gameTime, float fontscale)
        {
        }

        protected void DrawMessage(SpriteBatch spriteBatch, TimeSpan ElapsedGameTime, string[] messageArray, float fontScale, MenuBase menuBase, int lineCount, bool drawContinue)
        {
            // Text is drawn at 75% of the scale passed in.
            fontScale *= .75f;

            spriteBatch.Begin();

            Vector2 Position = new Vector2(GameSettings.TitleSafeArea.X, GameSettings.TitleSafeArea.Y);

            float tAlpha = drawTextAlpha;
            TextState state = drawTextState;

            Color drawColor;

            // The line block is drawn in any state except Idle, starting at the top-left corner of
            // the title-safe area.
            if (state != TextState.Idle && messageArray != null)
            {
                // The width-fitted scale is used both to size each line and to space the lines.
                float side = menuBase.CheckTextWidth(messageArray, fontScale);

                // Draws lines up to and including lineCount. A lineCount of messageLength after a
                // skip is capped by the array length, and a null entry ends the list early.
                for (int k = 0; k < messageArray.Length && k <= lineCount; k++)
                {
                    if (messageArray[k] == null)
                    {
                        break;
                    }
                    // During the final fade every line shares the fading alpha. Otherwise finished
                    // lines, and all lines once the prompt shows, are opaque, and only the current
                    // line fades.
                    if (state == TextState.Text6)
                    {
                        drawColor = Color.White * tAlpha;                        
                    }
                    else if (k < lineCount || drawContinue)
                    {
                        drawColor = Color.White;      
                    }
                    else
                    {
                        drawColor = Color.White * tAlpha;
                    }
                    menuBase.DrawMenuItem(spriteBatch, messageArray[k], Position, false, side, 1.0f, drawColor, drawColor);

                    Position.Y += menuBase.LineSpacing * side;
                }
            }

            string Text = "";

            // The prompt glyph prefix depends on whether controller type 0 is in use.
            string Skip = (int)AbductedGame.playerInfo[0].playerController == 0 ? "< Skip" : "' Skip";
            string Next = (int)AbductedGame.playerInfo[0].playerController == 0 ? "@ Next" : "% Next";

            // The Next prompt replaces Skip and resets the Skip fade, so the two are never
            // blended.
            if (drawContinue)
            {
                Text = Next;
                skipTime = 0.0f;
                skipAlpha = 0.0f;
            }
            else if (skipTime > 0.0f)
            {
                Text = Skip;
            }

            // The Skip alpha ramps at three times the elapsed time, about a third of a second for
            // a full fade, and is clamped to 0..1.
            if (skipTime > 0.0f)
            {
                skipAlpha += (float)ElapsedGameTime.TotalSeconds * 3.0f;
            }
            else
            {
                skipAlpha -= (float)ElapsedGameTime.TotalSeconds * 3.0f;
            }

            skipAlpha = MathHelper.Clamp(skipAlpha, 0.0f, 1.0f);

            // Uses the higher of the message alpha and the Skip alpha, so the prompt stays visible
            // while either one is showing.
            float showContinueAlpha = tAlpha > skipAlpha ? tAlpha : skipAlpha;

            // Also draws while skipAlpha is still above zero, so a Skip prompt fades out instead
            // of vanishing at once.
            if (drawContinue || skipTime > 0.0f || skipAlpha > 0.0f)
            {
                // Places the prompt one scaled line above the bottom edge of the title-safe area.
                Position.Y = GameSettings.TitleSafeArea.Y + GameSettings.TitleSafeArea.Height - menuBase.LineSpacing * fontScale;

                drawColor = Color.White * showContinueAlpha;

                if((int)AbductedGame.playerInfo[0].playerController == 0)
                {
                    menuBase.DrawMenuItem(spriteBatch, Text, Position, false, fontScale, 1.0f, drawColor, drawColor);
                }
                else
                {
                    menuBase.DrawMenuItem(spriteBatch, Text, Position, false, fontScale, 1.0f, drawColor, drawColor);
                }

                Position.Y += menuBase.LineSpacing * fontScale;
            }

            spriteBatch.End();
        }
    }
}
