/*
 * Runs the end-of-demo cutscene as a timed state machine. Enable, in demo mode and only once,
 * records the demo camera's spot and clears enemies. Update then fades to black, spawns a zombie,
 * glides the camera from above the player back to that spot, shows three pages of text, sends the
 * zombie to a target, works two doors and ends on a thank-you page. Disable starts a fade that,
 * once complete, saves a checkpoint and marks the game finished. Only the Enabled and Triggered
 * flags take part in checkpoints, and SetMessage feeds the inherited UpdateMessage and DrawMessage
 * helpers.
 */
using System;
using BSPLoader;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Abducted
{
    class DemoScript : ScriptedSequence
    {
        /// <summary>
        /// These are the steps Update advances through. state0 and state10 onward have no case in
        /// the switch, so Update runs no step for them.
        /// </summary>
        private enum IntroState
        {
            state0,
            state1,
            state2,
            state3,
            state4,
            state5,
            state6,
            state7,
            state8,
            state9,
            state10,
            state11,
            Done
        }

        /// <summary>
        /// Msg1 to Msg4 select Page1 to Page4 through Message; every other value, including Idle,
        /// yields no text.
        /// </summary>
        private enum MessageState
        {
            Msg1, Msg2, Msg3, Msg4, Msg5, Msg6, Idle
        }

        private IntroState introState = IntroState.state1;

        /// <summary>
        /// Checkpoint snapshot of the two trigger flags only; cutscene progress is not saved, and
        /// every restore rewinds introState to state0.
        /// </summary>
        public struct SaveState
        {
            public bool Enabled;
            public bool Triggered;

            public SaveState(DemoScript script)
            {
                Enabled = script.Enabled;
                Triggered = script.Triggered;
            }

            public void RestoreState(DemoScript script)
            {
                script.Enabled = Enabled;
                script.Triggered = Triggered;
                script.introState = IntroState.state0;
            }

            public void RestoreState(DemoScript script, ScriptCheckPointData checkpoint)
            {
                // Writes the loaded values into both the script and this snapshot, so a later
                // GetCheckPoint reports what was loaded rather than an older capture.
                script.Enabled = Enabled = checkpoint.Enabled;
                script.Triggered = Triggered = checkpoint.Triggered;
                script.introState = IntroState.state0;
            }

        }

        private SaveState CheckPointState;

        /// <summary>
        /// Each page holds one string per line; its line count (3, 3, 3 or 5) becomes messageCount
        /// when the page is shown.
        /// </summary>
        private string[] Page1 = new string[3];
        private string[] Page2 = new string[3];
        private string[] Page3 = new string[3];
        private string[] Page4 = new string[5];

        // The current message
        private MessageState messageState = MessageState.Idle;

        private SpriteBatch spriteBatch;

        /// <summary>
        /// Filled in state1 from the level entities room4door3 and room4door4, and used in state7.
        /// </summary>
        private GameDoor[] doors = new GameDoor[2];
        private Vector3[] locRect = new Vector3[4];

        private Vector3 playerPosition;
        private Vector3 ghostPosition;
        private EnemyZombie zombiePlayers;
        private EnemySpawnPoint zombieSpawner;
        private PointViewControl cameraView;
        /// <summary>
        /// Holds the demo camera's position right after Reset in Enable; state2 glides the camera
        /// back to it and Disable puts it there.
        /// </summary>
        private Vector3 cameraPosition;

        private int messageCount;

        public DemoScript(GameMgr gameMgr, ContentManager content, GraphicsDevice graphics, Level.Entity entity)
            : base(gameMgr, entity)
        {
            // setup the spritebatch
            spriteBatch = new SpriteBatch(graphics);

            Page1[0] = "\"You may have made it this far,";
            Page1[1] = "but there are much greater";
            Page1[2] = "challenges ahead!";

            Page2[0] = "\"To continue your attack";
            Page2[1] = "upon my plans you must have";
            Page2[2] = "a full version of this adventure!\"";

            Page3[0] = "\"If you think you have the skills";
            Page3[1] = "to defeat my army, buy Demon House\"";
            Page3[2] = "and return here... If you dare !\"";

            Page4[0] = "Thank you for playing";
            Page4[1] = "the demo to Demon House!";
            Page4[2] = "";
            // The return prompt depends on whether player 0 uses the keyboard, so it is fixed when
            // the script is built.
            if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.KeyBoard)
            {
                Page4[3] = "Press < to return to main menu";
            }
            else
            {
                Page4[3] = "Press ' to return to main menu";
            }
            Page4[4] = "";

            // add to list of entities 
            gameMgr.CheckPointEntities.Add(name, this);
        }

        public override void SetCheckPoint()
        {
            CheckPointState = new SaveState(this);
        }

        public override void RestoreCheckPoint()
        {
            CheckPointState.RestoreState(this);
        }

        public override ScriptCheckPointData GetCheckPoint()
        {
            // Reports the flags captured by the last SetCheckPoint, not the live values.
            return new ScriptCheckPointData(name, CheckPointState.Enabled, CheckPointState.Triggered);
        }

        public override void SetCheckPoint(ScriptCheckPointData checkPoint)
        {
            CheckPointState.RestoreState(this, checkPoint);
        }

        /// <summary>
        /// Resets the text fade, timer and line counter, and records how many lines the chosen page
        /// has (0 when there is none), so UpdateMessage and DrawMessage start the page from its
        /// first line.
        /// </summary>
        private void SetMessage(MessageState messageState, float delay)
        {
            textAlpha = 0f;
            textState = ScriptedSequence.TextState.Text1;
            textTimer = 0;
            lineCount = 0;

            string[] message = Message(messageState);
            if (message != null)
            {
                messageCount = message.Length;
            }
            else
            {
                messageCount = 0;
            }

            messageDelay = delay;
            this.messageState = messageState;

            drawContinue = false;
        }

        private void SetMessage(MessageState messageState, float delay, bool noFade)
        {
            textAlpha = 0f;
            textState = ScriptedSequence.TextState.Text1;
            textTimer = 0;

            string[] message = Message(messageState);
            if (message != null)
            {
                messageCount = message.Length;
            }
            else
            {
                messageCount = 0;
            }

            lineCount = 0;
            messageDelay = delay;
            this.messageState = messageState;

            drawContinue = false;
        }

        public override void Enable()
        {
            // Runs once: after Triggered is set, later calls do nothing unless a checkpoint
            // restore puts back a false Triggered. Outside demo mode the call is ignored.
            if (!Enabled && !Triggered && GameSettings.DemoMode)
            {
                skipTime = 3f;
                drawContinue = false;

                // stop the player
                playerPosition = gameMgr.player[0].Position;

                // The cast assumes the entity named democamera is a PointViewControl; Reset
                // returns it to its level position before that position is recorded.
                cameraView = (PointViewControl)gameMgr.GetEntity("democamera");
                cameraView.Reset();

                cameraPosition = cameraView.Position;

                introState = IntroState.state1;

                Enabled = true;
                Triggered = true;

                // Removes all enemies before the scene's zombie is spawned in state1.
                gameMgr.EnemyManager.KillAll();
            }
        }

        public override void Disable()
        {
            // Update sees this flag on its next call and runs the fade-out instead of the current
            // step.
            disableFlag = true;

            cameraView.Position = cameraPosition;
        }

        string[] Message(MessageState messageState)
        {
            switch (messageState)
            {
                case MessageState.Msg1:
                    return Page1;

                case MessageState.Msg2:
                    return Page2;

                case MessageState.Msg3:
                    return Page3;

                case MessageState.Msg4:
                    return Page4;

                default:
                    return null;
            }
        }

        bool disableFlag = false;

        /// <summary>
        /// Moves the camera toward target by at most 100 units per second and returns true once it
        /// lands there. For example, at 0.02 s per frame speed is 2; with 50 units left, Lerp uses
        /// 2/50 = 0.04 and moves exactly 2 units, while with 1.5 units left the camera snaps to
        /// target.
        /// </summary>
        private bool MergeCamera(TimeSpan ElapsedGameTime, PointViewControl camera, Vector3 target)
        {
            // compute speed of camera

            float speed = 100 * (float)ElapsedGameTime.TotalSeconds;

            float distance = Vector3.Distance(camera.Position, target);

            if (distance > speed && distance > 0)
            {
                camera.Position = Vector3.Lerp(camera.Position, target, speed / distance);

                return false;
            }
            else
            {
                camera.Position = target;

                return true;
            }
        }

        public override void Update(TimeSpan ElapsedGameTime)
        {
            // skipTime counts down every frame, whatever the state.
            skipTime -= (float)ElapsedGameTime.TotalSeconds;

            // On the fade-out path FadeAmount rises by 1 per second, so from 0 it takes about one
            // second. At full fade the camera is released, a checkpoint is saved and the game
            // moves to Finished. The flags are then cleared so this runs once.
            if (Disabled || disableFlag)
            {
                gameMgr.Game.FadeAmount += (float)ElapsedGameTime.TotalSeconds;

                if (gameMgr.Game.FadeAmount >= 1)
                {
                    cameraView.Disable();

                    gameMgr.Game.SaveCheckpoint();
                    gameMgr.SetGameState(AbductedGame.GameStates.Finished);

                    Disabled = false;
                    disableFlag = false;
                }
                return;
            }
            bool atPosition;

            switch (introState)
            {
                // Fades to black over about one second while holding player 0 idle. Only at full
                // black is the zombie spawned, the doors looked up and the player switched to
                // third person. The camera is then placed 10 units above the player, pointed at
                // the spawner and made active.
                case IntroState.state1:
                    {
                        gameMgr.Game.FadeAmount += (float)ElapsedGameTime.TotalSeconds;

                        gameMgr.player[0].SetPlayerAction(PlayerModel.PlayerAction.Idle, 0, false);

                        if (gameMgr.Game.FadeAmount >= 1f)
                        {
                            gameMgr.Game.FadeAmount = 1f;

                            // spawn the entities and get a handle to them
                            zombieSpawner = (EnemySpawnPoint)gameMgr.GetEntity("villain1");
                            // The spawned enemy is read back from the spawner right after the
                            // Spawn command.
                            zombieSpawner.Action(TriggerAction.TriggerCommand.Spawn, null);

                            zombiePlayers = zombieSpawner.Enemy;

                            zombiePlayers.MoveSpeed = 2f;

                            // get a handle to the doors
                            doors[0] = (GameDoor)gameMgr.GetEntity("room4door3");
                            doors[1] = (GameDoor)gameMgr.GetEntity("room4door4");

                            // disable the player
                            gameMgr.player[0].SetThirdPerson = true;

                            gameMgr.player[0].SetPlayerAction(PlayerModel.PlayerAction.Idle, 0, false);

                            cameraView.Position = gameMgr.player[0].Position + Vector3.UnitY * 10;
                            cameraView.Target = zombieSpawner;
                            cameraView.Enable();

                            introState = IntroState.state2;
                            // Gives the camera glide in state2 at most 10 seconds.
                            timer = 10;

                        }
                    }
                    break;

                case IntroState.state2:
                    {
                        // Fades back in five times faster than the fade-out, in about 0.2 seconds,
                        // clamped at 0.
                        gameMgr.Game.FadeAmount -= 5 * (float)ElapsedGameTime.TotalSeconds;

                        if (gameMgr.Game.FadeAmount <= 0f)
                        {
                            gameMgr.Game.FadeAmount = 0f;
                        }


                        timer -= (float)ElapsedGameTime.TotalSeconds;

                        // move the camera at a fixed speed until it reaches its target
                        atPosition = MergeCamera(ElapsedGameTime, cameraView, cameraPosition);

                        // Moves on when the camera reaches cameraPosition or when 10 seconds pass,
                        // whichever comes first.
                        if (timer <= 0 || atPosition)
                        {
                            timer = 1;
                            introState = IntroState.state3;
                        }

                    }
                    break;

                case IntroState.state3:
                    {
                        timer -= (float)ElapsedGameTime.TotalSeconds;
                        // ghostPosition rises 20 units per second here and in the next two states.
                        ghostPosition.Y += 20 * (float)ElapsedGameTime.TotalSeconds;


                        if (timer <= 0)
                        {
                            timer = 1;

                            SetMessage(MessageState.Msg1, 0.0f);
                            introState = IntroState.state4;
                        }
                    }
                    break;

                case IntroState.state4:
                    {
                        timer -= (float)ElapsedGameTime.TotalSeconds;
                        ghostPosition.Y += 20 * (float)ElapsedGameTime.TotalSeconds;

                        // Each following page waits both for the one-second timer and for the
                        // current text to finish, shown by TextState.Idle.
                        if (timer <= 0 && textState == TextState.Idle)
                        {
                            timer = 1;

                            SetMessage(MessageState.Msg2, 0.0f);
                            introState = IntroState.state5;
                        }
                    }
                    break;

                case IntroState.state5:
                    {
                        timer -= (float)ElapsedGameTime.TotalSeconds;
                        ghostPosition.Y += 20 * (float)ElapsedGameTime.TotalSeconds;

                        if (timer <= 0 && textState == TextState.Idle)
                        {
                            timer = 1;

                            SetMessage(MessageState.Msg3, 0.0f);
                            introState = IntroState.state6;
                        }
                    }
                    break;


                case IntroState.state6:
                    {
                        timer -= (float)ElapsedGameTime.TotalSeconds;

                        if (timer < 0 && textState == TextState.Idle)
                        {
                            // Once the third page has ended, the zombie is given a MoveTo command
                            // toward the entity named demotarget.
                            zombieSpawner.Action(TriggerAction.TriggerCommand.MoveTo, "demotarget");

                            introState = IntroState.state7;
                            timer = 2;

                        }
                    }
                    break;

                case IntroState.state7:
                    {
                        timer -= (float)ElapsedGameTime.TotalSeconds;

                        if (timer < 0)
                        {
                            // This step runs two seconds after the zombie's move order, on the
                            // doors looked up in state1.
                            doors[0].RunLock(0);
                            doors[1].RunLock(0);

                            timer = 2;
                            introState = IntroState.state8;


                        }
                    }
                    break;

                case IntroState.state8:
                    {
                        timer -= (float)ElapsedGameTime.TotalSeconds;

                        if (timer <= 0 && textState == TextState.Idle)
                        {
                            timer = 1;
                            // This is the last page; from here on lastMessage below is true, and
                            // UpdateMessage receives that value.
                            SetMessage(MessageState.Msg4, 0.0f);
                            introState = IntroState.state9;

                        }
                    }
                    break;

                // Nothing advances from here; the scene ends only through the fade-out path that
                // Disable starts.
                case IntroState.state9:
                    {
                    }
                    break;

                default:
                    break;
            }

            // Text updates run after the step, so a page set this frame starts updating in the
            // same call; Msg4 is flagged as the last message.
            bool lastMessage = messageState == MessageState.Msg4;

            if (messageState != MessageState.Idle)
            {
                UpdateMessage(ElapsedGameTime, messageCount, lastMessage);
            }


        }

        public override void DrawTransparent(Camera camera, GameTime gameTime, float fontscale)
        {


            MenuBase menuBase = gameMgr.Game.menuBase;

            const float fontScaleY = 0.8f;

            if (!GameSettings.VideoMode)
            {
                // Draws the current page (null when the state is Idle) with a vertical font scale
                // of 0.8, and draws nothing in video mode.
                DrawMessage(spriteBatch, gameTime.ElapsedGameTime, Message(messageState), fontScaleY, menuBase, lineCount, drawContinue);
            }
        }

    }


}
