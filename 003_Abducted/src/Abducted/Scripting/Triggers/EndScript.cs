/*
 * Plays the closing sequence. Enable places a scripted camera beside the boss and starts a state
 * machine that Update advances each frame: it fades the screen, raises a billboard sprite from the
 * boss position, shows three pages of the boss's speech and a closing credits page, then grants
 * the completion achievement. Disable only sets a flag, and the following Update calls fade to
 * black before switching the game to the Finished state. DrawTransparent renders the current page
 * and the sprite from the fields Update leaves behind. The checkpoint methods save and restore
 * just Enabled and Triggered, and they rewind the state machine to state0, where Update idles
 * until Enable runs again.
 */
using System;
using Microsoft.Xna.Framework;
using BSPLoader;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{
	class EndScript : ScriptedSequence
	{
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
			// Reports the values captured at the last SetCheckPoint, not the live Enabled and
			// Triggered flags.
			return new ScriptCheckPointData(Name, CheckPointState.Enabled, CheckPointState.Triggered);
		}

		public override void SetCheckPoint(ScriptCheckPointData checkPoint)
		{
			// CheckPointState is a field, so RestoreState changes it in place: both the stored
			// snapshot and the script take the checkpoint's flags.
			CheckPointState.RestoreState(this, checkPoint);
		}

        public struct SaveState
		{
			public bool Enabled;
			public bool Triggered;

			public SaveState(EndScript script)
			{
				Enabled = script.Enabled;
				Triggered = script.Triggered;
			}

			public void RestoreState(EndScript script)
			{
				script.Enabled = Enabled;
				script.Triggered = Triggered;

				// state0 has no case in Update, so after a restore the sequence does nothing until
				// Enable starts it at state1.
				script.introState = IntroState.state0;
			}

			public void RestoreState(EndScript script, ScriptCheckPointData checkpoint)
			{
				script.Enabled
					= Enabled = checkpoint.Enabled;

				script.Triggered
					= Triggered = checkpoint.Triggered;

				script.introState = IntroState.state0;
			}
		}

		EndScript.SaveState CheckPointState;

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
		/// <summary>
		/// Drives Update's switch. state1 to state8 are the active steps; state0 and the later
		/// members have no case and leave the script idle.
		/// </summary>
		IntroState introState = IntroState.state1;

		/// <summary>
		/// Opacity of the sprite drawn at ghostPosition; state3 raises it to 1 and state8 lowers it
		/// to 0.
		/// </summary>
		float aimAlpha = 0.0f;
		AimQuad aimQuad;
		SpriteBatch spriteBatch;

		/// <summary>
		/// Each page holds one MessageState's text, and Message maps Msg1 to Msg4 onto these
		/// arrays.
		/// </summary>
		string[] Page1 = new string[3];
		string[] Page2 = new string[3];
		string[] Page3 = new string[3];
		string[] Page4 = new string[5];
		enum MessageState
		{
			Msg1,
			Msg2,
			Msg3,
			Msg4,
			Msg5,
			Msg6,
			Idle
		}

		/// <summary>
		/// Idle means no page is active, so Update skips UpdateMessage and Message returns null.
		/// </summary>
		MessageState messageState = MessageState.Idle;

		public EndScript(GameMgr gameMgr, ContentManager content, GraphicsDevice graphics, BSPLoader.Level.Entity entity)
			: base(gameMgr, entity)
		{
			aimQuad = new AimQuad(graphics);
			aimQuad.LoadContent("sprites/wraith", content, "effects/basicdiffuse");
			aimQuad.noScale = true;
			spriteBatch = new SpriteBatch(graphics);

			Page1[0] = "\"How have you defeated me ?";
			Page1[1] = "I am the most powerful alchemist";
			Page1[2] = "this world has ever seen!";

			Page2[0] = "\"This army was going to create ";
			Page2[1] = "an everlasting empire under";
			Page2[2] = "my rule!\"";

			Page3[0] = "\"And yet I was defeated by";
			Page3[1] = "you alone. This is not over!\"";
			Page3[2] = "I will find a way to return .......\"";

			Page4[0] = "Thank you for playing";
			Page4[1] = "Demon House!";
			Page4[2] = "";
			// The credits prompt depends on whether player one uses a gamepad; the text is fixed
			// when the script is built.
			if (AbductedGame.playerInfo[0].playerController == AbductedGame.PlayerController.GamePad)
			{
				Page4[3] = "Press < to return to main menu";
			}
			else
			{
				Page4[3] = "Press ' to return to main menu";
			}
			Page4[4] = "";

			// Registering under Name lets the checkpoint system call the save and restore
			// overrides above.
			gameMgr.CheckPointEntities.Add(Name, this);
		}

		/// <summary>
		/// Resets the text display for a new page: fade and timer go to zero, the text state goes
		/// back to its first state and no lines are shown yet; messageCount takes the page's line
		/// count, or 0 for a state with no page.
		/// </summary>
		void SetMessage(MessageState messageState,float delay)
		{
			textAlpha = 0.0f;
			textState = TextState.Text1;
			textTimer = 0.0f;
            lineCount = 0;
			string[] message = Message(messageState);

			if(message != null)
			{
				messageCount= message.Length;
			}
			else
			{
				messageCount = 0;
			}
			messageDelay = delay;
			this.messageState = messageState;
			drawContinue = false;
		}
		/// <summary>
		/// Performs the same reset as the two-argument overload and is used for the credits page.
		/// </summary>
		void SetMessage(MessageState messageState, float delay, bool noFade)
		{
			textAlpha = 0.0f;
			textState = TextState.Text1;
			textTimer = 0.0f;
            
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

        public void SetParticle()
        {
            // Takes the first world transform of zombiePlayers[5], places points 50 units forward
            // and 50 units back in that transform's space, and spawns a plasma effect between them
            // 10 units lower.
            Matrix bone = zombiePlayers[5].AnimationPlayer.WorldTransforms[0];
            Vector3 start = Vector3.Transform(Vector3.Forward * 50, bone);
            Vector3 end =  Vector3.Transform(Vector3.Backward * 50, bone);
            gameMgr.ParticleMgr.AddPlasma2(start - Vector3.Up * 10, end - Vector3.Up * 10);
        }

        Vector3 playerPosition;
        Vector3 ghostPosition;
        PointViewControl cameraView;

        EnemyZombie[] zombiePlayers = new EnemyZombie[8];
        EnemySpawnPoint[] zombieSpawner = new EnemySpawnPoint[8];

        int messageCount = 0;

        EnemyZombie boss;

        /// <summary>
        /// Runs only once, because Triggered stays true afterwards; only a checkpoint restore that
        /// clears it lets the sequence start again.
        /// </summary>
        public override void Enable()
        {
			if (!Enabled && !Triggered)
			{
                skipTime = 3.0f;
                drawContinue = false;
                
				playerPosition = gameMgr.player[0].Position;
                boss = gameMgr.EnemyManager.GetEnemy(10);

                cameraView = (PointViewControl)gameMgr.GetEntity("bosscamera");
                cameraView.Reset();

                

                PathNode node = gameMgr.pathNodes["Center"];


                // forward points from the boss to the Center node, and crossing Up with it gives a
                // horizontal vector perpendicular to that line; the boss and the node must differ
                // horizontally for swap to have a direction.
                Vector3 forward = node.Position - boss.Position;
                Vector3 swap = Vector3.Cross(Vector3.Up, forward);
                swap.Y = 0;
                swap.Normalize();
                
                // Puts the camera 200 units up and 500 units to the side of the boss. Example:
                // forward (0,0,-1) gives swap (-1,0,0), atan2(0,-1) is pi, so leftRightRot = pi/2
                // - pi = -pi/2.
                cameraView.Position = boss.Position + Vector3.Up * 200 + swap * 500;
                cameraView.leftRightRot=(float)(Math.PI / 2)-(float)Math.Atan2(swap.Z, swap.X);

                introState = IntroState.state1;
				Enabled = true;
				Triggered = true;

			}
		}

        public void SetAchievement()
        {
			// Maps the selected difficulty to one of four completion achievements; any other value
			// grants none, but CheckGameAchievements still runs.
			switch (GameSettings.DifficultySelect)
			{
                case GameSettings.Difficulty.Easy:
					gameMgr.SetAchievement(Achievements.AchievementType.complete1);
					break;

                case GameSettings.Difficulty.Normal:
					gameMgr.SetAchievement(Achievements.AchievementType.complete2);
					break;

                case GameSettings.Difficulty.Hard:
					gameMgr.SetAchievement(Achievements.AchievementType.complete3);
					break;

                case GameSettings.Difficulty.Insane:
					gameMgr.SetAchievement(Achievements.AchievementType.complete4);
					break;
			}

			gameMgr.player[0].CheckGameAchievements(GameSettings.DifficultySelect);
		}

		/// <summary>
		/// Set by Disable so that the next Update calls run the fade-out path instead of the intro
		/// steps.
		/// </summary>
		bool disableFlag;
		public override void Disable()
		{
			disableFlag = true;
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

        /// <summary>
        /// Moves the camera toward target at 100 units per second and returns true once it is
        /// there. Example: with 0.02 s elapsed the step is 2 units, so at 80 units away it lerps by
        /// 2/80 = 0.025 and returns false; once the gap is 2 or less it snaps to target.
        /// </summary>
        bool MergeCamera(TimeSpan ElapsedGameTime, PointViewControl camera, Vector3 target)
        {
            float distance = 100.0f * (float)ElapsedGameTime.TotalSeconds;
            float currentDistance = Vector3.Distance(camera.Position, target);
            if (currentDistance > distance && currentDistance > 0)
            {
                camera.Position = Vector3.Lerp(camera.Position, target, distance / currentDistance);
                return false;
            }
            else
            {
                camera.Position = target;
            }

            return true;
        }

        public override void Update(TimeSpan ElapsedGameTime)
        {
            // skipTime counts down every frame, including while the screen fades out.
            skipTime -= (float)ElapsedGameTime.TotalSeconds;

			// Fade-out path: FadeAmount rises by 1 per second, so from 0 it reaches black after
			// one second. Then the camera is released, the game is marked Finished, the
			// achievement is granted and both flags are cleared.
			if (Disabled || disableFlag)
			{
				gameMgr.Game.FadeAmount += (float)ElapsedGameTime.TotalSeconds * 1;
				if (gameMgr.Game.FadeAmount >= 1)
				{
					cameraView.Disable();
					gameMgr.SetGameState(AbductedGame.GameStates.Finished);
					SetAchievement();
					disableFlag = Disabled = false;
				}
				return;
			}

            switch (introState)
            {
                case IntroState.state1:
					// Fades to black at 5 per second (0.2 s from 0), so the switch to the
					// third-person player and the scripted camera happens on a black screen.
					gameMgr.Game.FadeAmount += (float)ElapsedGameTime.TotalSeconds * 5;
					ghostPosition = boss.Position;
					if (gameMgr.Game.FadeAmount >= 1)
					{
						gameMgr.Game.FadeAmount = 1;
                        
						gameMgr.player[0].SetThirdPerson = true;
						gameMgr.player[0].SetPlayerAction(PlayerModel.PlayerAction.Idle, 0.0f, false);
						cameraView.Enable();
                        introState = IntroState.state2;
                        timer = 3.0f;
                    }
                    break;

				case IntroState.state2:
					// Fades back in at the same rate; the timer set here is what state3 counts
					// down.
					gameMgr.Game.FadeAmount -= (float)ElapsedGameTime.TotalSeconds * 5;
					if (gameMgr.Game.FadeAmount <= 0)
					{
						introState = IntroState.state3;
						timer = 3.0f;
					}
					break;

                case IntroState.state3:
                    timer -= (float)ElapsedGameTime.TotalSeconds;
                    // Over state3's 3 seconds the sprite rises 60 units, while aimAlpha climbs at
                    // 0.5 per second and reaches 1 after 2 seconds.
                    ghostPosition.Y += 20 * (float)ElapsedGameTime.TotalSeconds;

                    aimAlpha += ((float)ElapsedGameTime.TotalSeconds / 2.0f);
                    if (aimAlpha > 1.0f)
                        aimAlpha = 1.0f;

                    if (timer <= 0.0f)
                    {
						timer = 1.0f;
						SetMessage(MessageState.Msg1,0);
						introState = IntroState.state4;
					}
                    break;

				case IntroState.state4:
					timer -= (float)ElapsedGameTime.TotalSeconds;
					// Each page waits both for its 1-second timer and for the text display to
					// report Idle, so a new page never cuts off the previous one.
					if (timer <= 0.0f && textState == TextState.Idle)
					{
						timer = 1.0f;
						SetMessage(MessageState.Msg2, 0);
						introState = IntroState.state5;
					}
                    break;

				case IntroState.state5:
					timer -= (float)ElapsedGameTime.TotalSeconds;
					if (timer <= 0.0f && textState == TextState.Idle)
					{
						timer = 1.0f;
						SetMessage(MessageState.Msg3, 0);
						introState = IntroState.state6;
					}
                    break;

				case IntroState.state6:
					timer -= (float)ElapsedGameTime.TotalSeconds;
					if (timer <= 0.0f && textState == TextState.Idle)
					{
						// After the third page there is a 2-second pause before the credits page.
						timer = 2.0f;
						introState = IntroState.state7;
					}
                    break;

				case IntroState.state7:
					timer -= (float)ElapsedGameTime.TotalSeconds;
					if (timer <= 0.0f)
					{
						timer = 1.0f;
                        SetMessage(MessageState.Msg4, 0,false);
                        introState = IntroState.state8;
                        // The completion achievement is granted here as the credits appear, and
                        // again by the fade-out path if Disable is called later.
                        SetAchievement();
					}
                    break;
               
                case IntroState.state8:
                    // Fades the sprite out at 1 per second; state8 has no exit, so the script
                    // stays here with the credits shown until Disable.
                    aimAlpha -= (float)ElapsedGameTime.TotalSeconds;
                    if (aimAlpha < 0.0f)
                        aimAlpha = 0.0f;

                    break;
            }
			// Only the credits page is passed to UpdateMessage with the scroll flag set.
			bool scrollFlag = messageState == MessageState.Msg4;

			if (messageState != MessageState.Idle)
			{
				UpdateMessage(ElapsedGameTime,messageCount,scrollFlag);
			}
		}



		public override void DrawTransparent(Camera camera, GameTime gameTime,float fontscale)
		{
			MenuBase gameMenu = gameMgr.Game.menuBase;
			
			float fontsize = .8f;

			Color textColor = Color.White;

			// In video mode no text is drawn, but Update still advances the text.
			if (!GameSettings.VideoMode)
			{
                DrawMessage(spriteBatch, gameTime.ElapsedGameTime, Message(messageState), fontsize, gameMenu, lineCount, drawContinue);
            }
			// ghostPosition stays zero until state1 copies the boss position, so the sprite is
			// skipped before the sequence starts.
			if (ghostPosition != Vector3.Zero && aimAlpha > 0)
			{
                Vector3 direction = camera.CameraPosition - ghostPosition;

                Vector3 sideVector = Vector3.Cross(Vector3.Up, direction);

                sideVector.Normalize();

                aimQuad.SetAlpha(aimAlpha);

                // Builds a 40 by 40 quad centred on ghostPosition. Corners 0 and 2 are 20 units
                // below it and corners 1 and 3 are 20 units above; 0 and 1 are shifted to one side
                // and 2 and 3 to the other. The side axis is horizontal and perpendicular to the
                // camera direction, so the quad turns with the view.
                locRect[0] = locRect[2] = ghostPosition - Vector3.Up * 20;
                locRect[1] = locRect[3] = ghostPosition + Vector3.Up * 20;

                locRect[0] -= sideVector * 20;
                locRect[1] -= sideVector * 20;

                locRect[2] += sideVector * 20;
                locRect[3] += sideVector * 20;

                aimQuad.Draw(camera, locRect, 0, 0, Vector3.Up);
            }
		}

        /// <summary>
        /// Corner buffer that every DrawTransparent call reuses.
        /// </summary>
        Vector3[] locRect = new Vector3[4];
	}
}
