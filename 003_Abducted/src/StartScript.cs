/*
 * Plays an opening cutscene the first time it is enabled. The screen starts black and the player
 * walks in third person toward the "starttarget" entity while the view fades in. A camera
 * following the player then glides to the position of a second placed camera and returns to above
 * the player. The screen then fades out and control returns. Update advances an IntroState machine
 * one step per frame, and SaveState keeps Enabled and Triggered for checkpoints; nothing is drawn.
 */
using System;

namespace Abducted
{
    internal class StartScript : ScriptedSequence
    {
        public StartScript(GameMgr gameMgr, Microsoft.Xna.Framework.Content.ContentManager content, Microsoft.Xna.Framework.Graphics.GraphicsDevice graphics, BSPLoader.Level.Entity entity)
            : base(gameMgr, entity)
        {
            entityType = 17;
            // Registering by name lets the checkpoint system reach this script.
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

        public override void SetCheckPoint(ScriptCheckPointData checkPoint)
        {
            this.CheckPointState.RestoreState(this, checkPoint);            
        }
        public override void RestoreCheckPoint()
        {
            this.CheckPointState.RestoreState(this);            
        }

        public struct SaveState
        {
            public bool Enabled;
            public bool Triggered;

            public SaveState(StartScript script)
            {
                Enabled = script.Enabled;
                Triggered = script.Triggered;
            }
            /// <summary>
            /// introState becomes state0, the step that sets up the walk, so the sequence begins
            /// again from its first step.
            /// </summary>
            public void RestoreState(StartScript script)
            {
                script.Enabled = Enabled;
                script.Triggered = Triggered;
                script.introState = IntroState.state0;
            }

            /// <summary>
            /// Also writes the loaded values into this stored snapshot, so a later
            /// RestoreCheckPoint matches them.
            /// </summary>
            public void RestoreState(StartScript script, ScriptCheckPointData checkpoint)
            {
                script.Enabled = Enabled = checkpoint.Enabled;
                script.Triggered = Triggered = checkpoint.Triggered;

                script.introState = IntroState.state0;
            }
        }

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
            stateA,
            stateB,
            Done
        }

        SaveState CheckPointState;

        /// <summary>
        /// Holds the second camera's placed position so it can be put back after the sequence.
        /// </summary>
        Microsoft.Xna.Framework.Vector3 cameraPosition;
        Microsoft.Xna.Framework.Vector3 playerPosition;
        PointViewControl cameraView1;
        PointViewControl cameraView2;
        InfoTarget target;

        int messageCount = 0;


        /// <summary>
        /// Runs only while both flags are false. "startcamera2" follows the player from the start,
        /// while "startcamera" supplies a destination position; FadeAmount 1 starts the view fully
        /// black.
        /// </summary>
        public override void Enable()
        {
            if (Enabled == false && Triggered == false)   
            {
                playerPosition = gameMgr.player[0].Position;
                skipTime = 3;
                drawContinue = false;
                cameraView1 = (PointViewControl)gameMgr.GetEntity("startcamera2");
                cameraView1.Reset();

                target = (InfoTarget)gameMgr.GetEntity("starttarget");

                introState = IntroState.state0;

                Enabled = true;
                Triggered = true;

                cameraView1.Target = gameMgr.player[0];
                cameraView1.Enable();
                cameraView2 = (PointViewControl)gameMgr.GetEntity("startcamera");
                cameraPosition = cameraView2.Position;  //this seemed stupid, but needed so we can move the camera, during this sequence.
                gameMgr.Game.FadeAmount = 1f;
            }
        }



        /// <summary>
        /// Ends the sequence at once: both cameras are released, and the player is placed on the
        /// target without walking and returns to first person.
        /// </summary>
        public override void Disable()
        {
            cameraView1.Disable();
            cameraView2.Disable();
            gameMgr.player[0].SetPosition(target.Position);
            gameMgr.player[0].ClearPlayerAction();
            gameMgr.player[0].SetThirdPerson = false;
            cameraView2.Position = cameraPosition;  //fixes camera issue where we min it.  only in this case.
            Enabled = false;
        }
        /// <summary>
        /// Moves at 100 units per second and snaps onto target, returning true, once within one
        /// frame's step (about 1.67 units at 60 fps).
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
            skipTime -= (float)ElapsedGameTime.TotalSeconds;
            // A Disabled request ends the sequence before any step runs this frame.
            if (Disabled == true)
            {
                Disabled = false;
                Disable();
                return;
            }
            switch (introState)
            {
                case IntroState.state0:
                    // Sets up the walk and third-person view, then moves on in the same frame.
                    gameMgr.player[0].SetWeapon(WeaponBase.WeaponType.None);
                    gameMgr.player[0].SetPlayerAction(PlayerModel.PlayerAction.Walking, target.Position);
                    gameMgr.player[0].SetTarget(target.Position);
                    gameMgr.player[0].SetThirdPerson = true;

                    introState = IntroState.state1;
                    break;

                case IntroState.state1:
                    // Rate 1, so fading in from black takes one second while the player walks.
                    gameMgr.Game.FadeAmount -= (float)ElapsedGameTime.TotalSeconds;
                    if (gameMgr.Game.FadeAmount <= 0)
                    {
                        gameMgr.Game.FadeAmount = 0;
                        introState = IntroState.state2;
                    }
                    break;

                case IntroState.state2:
                    timer = 2;
                    introState = IntroState.state3;
                    break;
                case IntroState.state3:
                    timer -= (float)ElapsedGameTime.TotalSeconds;
                    // Distance is measured in the X-Z plane only, so height differences between
                    // player and target are ignored; 30 * 30 is 900 squared units.
                    float dSq = Microsoft.Xna.Framework.Vector2.DistanceSquared(new Microsoft.Xna.Framework.Vector2(gameMgr.player[0].Position.X, gameMgr.player[0].Position.Z),
                        new Microsoft.Xna.Framework.Vector2(target.Position.X, target.Position.Z));

                        // The camera move begins after two seconds or once the player is within 30
                        // units, whichever comes first.
                        if (timer <= 0 || dSq < 30 * 30)
                    {
                        introState = IntroState.stateA;
                    }
                    break;

                case IntroState.stateA:
                    // Within 40 units of the second camera counts as arrived, and the camera is
                    // not moved the rest of the way.
                    MergeCamera(ElapsedGameTime, cameraView1, cameraView2.Position);
                    if (Microsoft.Xna.Framework.Vector3.DistanceSquared(cameraView1.Position, cameraView2.Position) < 40 * 40)
                    {
                        introState = IntroState.state8;
                    }
                    break;

                // Fades to black over one second, then switches the view from the first camera to
                // the second, which then follows the player.
                case IntroState.state4:
                    gameMgr.Game.FadeAmount += (float)ElapsedGameTime.TotalSeconds;
                    if (gameMgr.Game.FadeAmount >= 1.0f)
                    {
                        gameMgr.Game.FadeAmount = 1;
                        cameraView1.Disable();
                        cameraView2.Enable();
                        cameraView2.Target = gameMgr.player[0];
                        introState = IntroState.state5;
                        
                    }
                    break;

                case IntroState.state5:
                    // Fades back in over one second, then goes to the step that returns the
                    // camera.
                    gameMgr.Game.FadeAmount -= (float)ElapsedGameTime.TotalSeconds;
                    if (gameMgr.Game.FadeAmount <= 0f)
                    {
                        gameMgr.Game.FadeAmount = 0;
                        introState = IntroState.state8;
                        timer = 1;
                    }
                    break;

                case IntroState.state6:
                    // Waits up to one second, or until the player is within 30 units in full 3D
                    // distance.
                    timer -= (float)ElapsedGameTime.TotalSeconds;
                    if (timer <= 0 || Microsoft.Xna.Framework.Vector3.DistanceSquared(gameMgr.player[0].Position, target.Position) < 30 * 30)
                    {
                        introState = IntroState.state8;
                    }
                    break;

                case IntroState.state8:

                    // Brings the first camera back to 10 units above the player, again accepting
                    // 40 units as close enough.
                    Microsoft.Xna.Framework.Vector3 target2 = gameMgr.player[0].Position + Microsoft.Xna.Framework.Vector3.Up*10;
                    MergeCamera(ElapsedGameTime, cameraView1, target2);
                    if (Microsoft.Xna.Framework.Vector3.DistanceSquared(cameraView1.Position, target2) < 40 * 40)
                    {
                        introState = IntroState.state9;
                    }
                    break;

                case IntroState.state9:
                    // Fading out at rate 5 takes 0.2 seconds. Then the player gets control back in
                    // first person, and state10 has no case, so Update does nothing further.
                    gameMgr.Game.FadeAmount += (float)ElapsedGameTime.TotalSeconds *5f;
                    if (gameMgr.Game.FadeAmount >= 1.0f)
                    {
                        gameMgr.Game.FadeAmount = 1;
                        introState = IntroState.Done;
                        Enabled = false;
                        gameMgr.player[0].ClearPlayerAction();
                        gameMgr.player[0].SetThirdPerson = false;
                        cameraView1.Disable();
                        cameraView2.Position = cameraPosition;  //fixes camera issue where we min it.  only in this case.
                        introState = IntroState.state10;
                    }
                    break;
            }
        }

        /// <summary>
        /// Draws nothing; this sequence has no text.
        /// </summary>
        public override void DrawTransparent(Camera camera, Microsoft.Xna.Framework.GameTime gameTime, float fontscale)
        {
        }
    }
}
