/*
 * Runs a one-time cutscene around an alchemy circle. On the first Enable it fades to black and
 * walks the player to an InfoTarget, then fades back in while a point camera glides to its placed
 * position. It shows two pages of text, returns the camera to the player and fades out before
 * handing control back. Update advances an IntroState machine one step per frame and, while a
 * message is active, the base class's text updater; DrawTransparent renders the same message.
 * SaveState keeps Enabled and Triggered for checkpoints, and restoring an untriggered state puts
 * the circle weapon pickup back at the "circlePickup" entity.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using GeometricIntersection;

namespace Abducted
{
    class CircleScript : ScriptedSequence
    {
        public CircleScript(GameMgr gameMgr, ContentManager content, GraphicsDevice graphics, BSPLoader.Level.Entity entity)
            : base(gameMgr, entity)
        {
            entityType = 17;

            // The page arrays have fixed lengths of two and three lines, and SetMessage takes
            // messageCount from those lengths.
            spriteBatch = new SpriteBatch(graphics);
            fireSoundId = SoundManager.AddSound(content, "Sounds/grappleloop", 8, true);
            Page1[0] = "You have discovered an Alchemy Circle.";
            Page1[1] = "This one is used to bind the souls of the dead.";
            Page2[0] = "When charged by souls of defeated creatures";
            Page2[1] = "it can also be used to unbind the soul";
            Page2[2] = "from a creature too powerful to kill";

            // Registering under the entity name is what lets the checkpoint system call
            // SetCheckPoint and RestoreCheckPoint on this script.
            gameMgr.CheckPointEntities.Add(name, this);
        }

        public override void SetCheckPoint()
        {
            this.CheckPointState = new SaveState(this);
        }
        public override ScriptCheckPointData GetCheckPoint()
        {
            return new ScriptCheckPointData(this.name, this.CheckPointState.Enabled, this.CheckPointState.Triggered);
        }

        /// <summary>
        /// Loads Enabled and Triggered from saved checkpoint data. When the circle had not yet been
        /// triggered, the pickup is placed again at the "circlePickup" entity so the player can
        /// still collect it.
        /// </summary>
        public override void SetCheckPoint(ScriptCheckPointData checkPoint)
        {
            this.CheckPointState.RestoreState(this, checkPoint);
            BaseEntity entity = this.gameMgr.GetEntity("circlePickup");
            if (this.Triggered == false)
            {
                this.gameMgr.AddPickup(TriggerAction.TriggerCommand.Weapon, 0, WeaponBase.WeaponType.Circle, entity.Position);
            }            
        }
        /// <summary>
        /// Rolls back to the snapshot taken by the last SetCheckPoint() and, as in the overload
        /// above, puts the pickup back if the sequence had not been triggered.
        /// </summary>
        public override void RestoreCheckPoint()
        {
            this.CheckPointState.RestoreState(this);
            BaseEntity entity = this.gameMgr.GetEntity("circlePickup");
            if (this.Triggered == false)
            {
                this.gameMgr.AddPickup(TriggerAction.TriggerCommand.Weapon, 0, WeaponBase.WeaponType.Circle, entity.Position);
            }            
        }


        /// <summary>
        /// Only Enabled and Triggered are kept; camera, timer and message progress are not, and
        /// both restore paths set the step to state0.
        /// </summary>
        public struct SaveState
        {
            public bool Enabled;
            public bool Triggered;

            public SaveState(CircleScript script)
            {
                Enabled = script.Enabled;
                Triggered = script.Triggered;
            }
            /// <summary>
            /// state0 has no case in Update, so a restored script idles until Enable sets state1.
            /// </summary>
            public void RestoreState(CircleScript script)
            {
                script.Enabled = Enabled;
                script.Triggered = Triggered;
                script.introState = IntroState.state0;
            }

            /// <summary>
            /// Writes the checkpoint values into both the script and this stored snapshot, so a
            /// later RestoreCheckPoint returns to the loaded values.
            /// </summary>
            public void RestoreState(CircleScript script, ScriptCheckPointData checkpoint)
            {
                script.Enabled = Enabled = checkpoint.Enabled;
                script.Triggered = Triggered = checkpoint.Triggered;

                script.introState = IntroState.state0;
            }
        }

        /// <summary>
        /// Current cutscene step: state1 through state9 form the active sequence, and state10 is
        /// the resting step after it finishes.
        /// </summary>
        IntroState introState = IntroState.state1;

        enum IntroState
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

        SaveState CheckPointState;

        float aimAlpha = 0;

        SpriteBatch spriteBatch;

        bool scene2 = false;
        int fireSoundInstanceId = -1;
        int roarSoundInstanceId = -1;

        Vector3 cameraPosition;
        Vector3 playerPosition;
        int fireSoundId;
        PointViewControl cameraView;

        InfoTarget target;
         

       
        int messageCount = 0;

        /// <summary>
        /// Text for the first and second pages; Message maps Msg1 and Msg2 to these arrays.
        /// </summary>
        string[] Page1 = new string[2];
        string[] Page2 = new string[3];
      


        //see scriptedsequence for more Messages.  these are to demo++ for circle of warping.

        MessageState messageState = MessageState.Idle;

        enum MessageState
        {
            Msg1,
            Msg2,
            Idle,
        }

        /// <summary>
        /// Starts the cutscene only while both flags are false, and Triggered stays true afterward,
        /// so later calls do nothing unless a checkpoint restore clears it. The camera and target
        /// are looked up by the names "camera1" and "target1" and cast, so those entities must
        /// exist with those types.
        /// </summary>
        public override void Enable()
        {
            if (Enabled == false && Triggered == false)
            {
                playerPosition = gameMgr.player[0].Position;
                skipTime = 3;
                drawContinue = false;
                cameraView = (PointViewControl)gameMgr.GetEntity("camera1");
                cameraView.Reset();
                target = (InfoTarget)gameMgr.GetEntity("target1");

                introState = IntroState.state1;

                Enabled = true;
                Triggered = true;
                cameraPosition = cameraView.Position;  //this seemed stupid, but needed so we can move the camera, during this sequence.
            }
        }

        /// <summary>
        /// Resets the base class's text fields so the new page fades in from its first line.
        /// messageCount is the page's line count, or zero for Idle, which has no page.
        /// </summary>
        private void SetMessage(MessageState messageState, float delay)
        {
            textAlpha = 0;
            textState = TextState.Text1;
            textTimer = 0;
            lineCount = 0;
            string[] messageText = Message(messageState);
            if (messageText != null)
            {
                messageCount = messageText.Length;
            }
            else
            {
                messageCount = 0;
            }
            messageDelay = delay;
            drawContinue = false;
            this.messageState = messageState;
        }
        Vector3[] locRect = new Vector3[4];

        /// <summary>
        /// Adds a plasma effect along the root bone of the zombie at index 5, between points 50
        /// units ahead and 50 units behind in its local frame, each lowered by 10 units.
        /// </summary>
        public void SetParticle()
        {
            Matrix player = zombiePlayers[5].AnimationPlayer.WorldTransforms[0];
            Vector3 a = Vector3.Transform(Vector3.Forward * 50, player);
            Vector3 b = Vector3.Transform(Vector3.Backward * 50, player);
            gameMgr.ParticleMgr.AddPlasma2(a - Vector3.Up * 10, b - Vector3.Up * 10);
        }

        EnemyZombie[] zombiePlayers=new EnemyZombie[8];
        EnemySpawnPoint[] zombieSpawner= new EnemySpawnPoint[8];
       
        
        /// <summary>
        /// Ends the sequence at once: the player is placed on the target without walking, returns
        /// to first person, and the camera is released.
        /// </summary>
        public override void Disable()
        {
            cameraView.Disable();
            gameMgr.player[0].SetPosition(target.Position);
            gameMgr.player[0].ClearPlayerAction();
            gameMgr.player[0].SetThirdPerson = false;
            Enabled = false;
        }


        private string[] Message(MessageState messageState)
        {
            switch (messageState)
            {
                case MessageState.Msg1:
                    return Page1;
                case MessageState.Msg2:
                    return Page2;

            }
            return null;
        }
        /// <summary>
        /// Moves the camera toward target at 100 units per second and reports arrival. Example: at
        /// 60 fps speed is about 1.67, so from 50 units away Lerp uses 1.67/50 and covers 1.67
        /// units, returning false. Once the remaining distance is no more than one frame's step,
        /// the camera snaps onto target and the method returns true. The distance &gt; 0 test keeps
        /// speed / distance from dividing by zero.
        /// </summary>
        private bool MergeCamera(TimeSpan ElapsedGameTime, PointViewControl camera, Microsoft.Xna.Framework.Vector3 target)
        {
            float speed = 100f * (float)ElapsedGameTime.TotalSeconds;
            float distance = Microsoft.Xna.Framework.Vector3.Distance(camera.Position, target);
            if (distance > speed && distance > 0)
            {
                camera.Position = Microsoft.Xna.Framework.Vector3.Lerp(camera.Position, target, speed / distance);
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
            // skipTime counts down every frame, whatever the current step.
            skipTime -= (float)ElapsedGameTime.TotalSeconds;
            // A Disabled request is handled before the state machine runs, ending the sequence in
            // that same frame.
            if (Disabled == true)
            {
                Disabled = false;
                Disable();
                return;
            }
            switch (introState)
            {
                case IntroState.state1:
                    // At rate 5 the fade from 0 to 1 takes 0.2 seconds. Player setup waits until
                    // the screen is fully black, so the camera jump to 10 units above the player
                    // is hidden.
                    gameMgr.Game.FadeAmount += (float)ElapsedGameTime.TotalSeconds * 5f;
                    if (gameMgr.Game.FadeAmount >= 1.0f)
                    {
                        gameMgr.Game.FadeAmount = 1;
                        gameMgr.player[0].SetWeapon(WeaponBase.WeaponType.None);
                        gameMgr.player[0].SetPlayerAction(PlayerModel.PlayerAction.Walking, target.Position);
                        gameMgr.player[0].SetTarget(target.Position);

                        cameraView.Position = gameMgr.player[0].Position + new Microsoft.Xna.Framework.Vector3(0, 10f, 0);
                        cameraView.Enable();

                        introState = IntroState.state2;

                    }
                    break;

                case IntroState.state2:
                    timer = 11;
                    introState = IntroState.state3;
                    break;
                case IntroState.state3:
                    // Fades back in at the same 0.2-second rate.
                    gameMgr.Game.FadeAmount -= (float)ElapsedGameTime.TotalSeconds * 5f;
                    if (gameMgr.Game.FadeAmount <= 0)
                    {
                        gameMgr.Game.FadeAmount = 0;
                        introState = IntroState.state4;
                    }
                    break;

                case IntroState.state4:
                    // Squared distances are compared: 10 * 10 means the player switches to third
                    // person once the camera is more than 10 units away.
                    if (Vector3.DistanceSquared(cameraView.Position, gameMgr.player[0].Position) > 10 * 10)
                    {
                        gameMgr.player[0].SetThirdPerson = true;
                    }
                    // The camera moves toward the position saved in Enable on every frame. The
                    // step ends only when the player has reached the target and the camera has
                    // also arrived.
                    bool c = MergeCamera(ElapsedGameTime, cameraView, cameraPosition);
                    if (gameMgr.player[0].TargetReached == true)
                    {
                        if (c == true)
                        {
                            introState = IntroState.state5;
                        }
                    }
                    break;

                case IntroState.state5:
                    // The player stops, plays the raise animation and is handed the circle weapon
                    // as the first page starts.
                    gameMgr.player[0].SetPlayerAction(PlayerModel.PlayerAction.Standing, 0, false);
                    gameMgr.player[0].SetPlayerAnimation("raise");
                    gameMgr.player[0].SetWeapon(WeaponBase.WeaponType.Circle);
                    timer = 1;
                    SetMessage(MessageState.Msg1, 0);
                    introState = IntroState.state6;
                    break;

                case IntroState.state6:
                    timer -= (float)ElapsedGameTime.TotalSeconds;
                    // Waits at least one second, and until the base text state returns to Idle,
                    // before showing the second page.
                    if (timer < 0 && textState == TextState.Idle)
                    {
                        SetMessage(MessageState.Msg2, 0);
                        introState = IntroState.state7;
                        timer = 1;
                    }
                    break;

                case IntroState.state7:
                    timer -= (float)ElapsedGameTime.TotalSeconds;
                    // The same wait after the second page before the camera returns.
                    if (timer < 0 && textState == TextState.Idle)
                    {
                        introState = IntroState.state8;
                    }
                    break;

                case IntroState.state8:

                    // Brings the camera back toward 10 units above the player; within 20 units
                    // counts as arrived, so the camera need not reach the exact point.
                    Vector3 target2 = gameMgr.player[0].Position + new Microsoft.Xna.Framework.Vector3(0, 10, 0);
                    bool d = MergeCamera(ElapsedGameTime, cameraView, target2);
                    if (Vector3.DistanceSquared(cameraView.Position, target2) < 20 * 20)
                    {
                        introState = IntroState.state9;
                    }
                    break;

                case IntroState.state9:
                    // Fades out over 0.2 seconds, then releases the player and camera; state10
                    // leaves the sequence inactive.
                    gameMgr.Game.FadeAmount += (float)ElapsedGameTime.TotalSeconds * 5f;
                    if (gameMgr.Game.FadeAmount >= 1.0f)
                    {
                        gameMgr.Game.FadeAmount = 1;
                        introState = IntroState.Done;
                        Enabled = false;
                        gameMgr.player[0].ClearPlayerAction();
                        gameMgr.player[0].SetThirdPerson = false;
                        cameraView.Disable();
                        introState = IntroState.state10;
                    }
                    break;

                case IntroState.state10:
                    break;
            }

            // Message updating runs after the state switch, so text keeps fading even while the
            // camera is moving.
            if (messageState != MessageState.Idle)
            {
                UpdateMessage(ElapsedGameTime, messageCount, false);
            }
        }

        public override void DrawTransparent(Camera camera, Microsoft.Xna.Framework.GameTime gameTime, float fontscale)
        {
            MenuBase menuBase = gameMgr.Game.menuBase;
            float font = 0.8f;
            Microsoft.Xna.Framework.Color menuColor = Microsoft.Xna.Framework.Color.White;

            // Text is skipped in video mode. Otherwise the active page is drawn at font scale 0.8,
            // using the base class's lineCount and drawContinue.
            if (GameSettings.VideoMode == false)
            {
                DrawMessage(spriteBatch, gameTime.ElapsedGameTime, Message(messageState), font, menuBase, lineCount, drawContinue);
            }
        }
    }
}
