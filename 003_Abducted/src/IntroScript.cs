/*
 * Runs an opening cutscene as a per-frame state machine in Update. It saves and parks the player,
 * switches to map cameras and fades the screen. It then spawns six enemies from named spawn points
 * and plays a summoning effect with a looping sound, plasma particles and a rising billboard,
 * before releasing the enemies. A second state chain pages through six caption pages (Msg1–Msg2,
 * then Msg3–Msg6), and several cutscene steps wait for that chain to reach a given page or Idle.
 * DrawTransparent renders the current caption and the billboard from fields that Update sets.
 * Disable restores the player and, if the scene is cut short, sends the summoning enemies their
 * attack order.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using BSPLoader;

namespace Abducted
{
    class IntroScript : ScriptedSequence
    {
        /////////////////////
        // Private members //
        /////////////////////
        enum IntroState
        {
            stateA,
            stateB,
            stateC,
            stateD,
            stateE,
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
        };
        /// <summary>
        /// Caption lines for each page. An array's length becomes messageCount when its page is
        /// selected.
        /// </summary>
        string[] Page1 = new string[2];
        string[] Page2 = new string[2];
        string[] Page3 = new string[3];
        string[] Page4 = new string[2];
        string[] Page5 = new string[1];
        string[] Page6 = new string[2];

        /// <summary>
        /// Billboard drawn around ghostPosition while aimAlpha is above zero.
        /// </summary>
        AimQuad aimQuad;
        float aimAlpha;

        SpriteBatch spriteBatch;

        /// <summary>
        /// True from the spawn step until the summoners are released in state7. Disable uses it to
        /// release them if the scene ends early.
        /// </summary>
        bool scene2;
        IntroState introState = IntroState.stateA;
        Vector3 summonPosition;
        Vector3 ghostPosition;

        /// <summary>
        /// Eight slots exist but only indices 0–5 are filled. Slot 5 is the enemy the other five
        /// attack, and the one moved by the rise in state4.
        /// </summary>
        EnemyZombie[] zombiePlayers = new EnemyZombie[8];
        EnemySpawnPoint[] zombieSpawner = new EnemySpawnPoint[8];
        Vector3[] locRect = new Vector3[4];

        /// <summary>
        /// Saved in stateA and restored by Disable.
        /// </summary>
        Vector3 playerPosition;

        int fireSoundId;
        /// <summary>
        /// -1 means no instance is held. This stops the loop from being started twice and avoids
        /// stopping a sound that never started.
        /// </summary>
        int fireSoundInstanceId = -1;

        int roarSoundInstanceId = -1;

        enum MessageState
        {
            Msg1,
            Msg2,
            Msg3,
            Msg4,
            Msg5,
            Msg6,
            Idle
        };
        MessageState messageState;
        PointViewControl cameraView;
        int messageCount = 0;

        ////////////////////
        // Public methods //
        ////////////////////

        public IntroScript(GameMgr gameMgr, ContentManager content, GraphicsDevice graphics, Level.Entity entity)
            : base(gameMgr, entity)
        {
            aimQuad = new AimQuad(graphics);
            aimQuad.LoadContent("sprites/wraith", content, "effects/basicdiffuse");
            aimQuad.noScale = true;

            spriteBatch = new SpriteBatch(graphics);

            fireSoundId = SoundManager.AddSound(content, "Sounds/newbeam7", 16, true);

            Page1[0] ="Steam power rules the land. Alchemists";
            Page1[1] = "are unlocking the hidden powers of the universe";
            
            Page2[0] = "One of the worlds greatest alchemists";
            Page2[1] = "has discovered the power of life and death.";

            Page3[0] = "In an ancient temple under an old abandoned";
            Page3[1] = "mansion he is building an unstoppable army";
            Page3[2] = "of steam powered machines.";

            Page4[0] = "Machines which are animated by";
            Page4[1] = "the souls of the dead.";

            Page5[0] = "You are the only chance to stop this army!";

            Page6[0] = "Armed with your newly invented ghost eradicator";
            Page6[1] = "you must battle the forces he has created.";
        }

        /// <summary>
        /// Resets the inherited text fade fields, then sets the page's line count before switching
        /// messageState. The count is 0 for Idle because Message returns null there.
        /// </summary>
        void SetMessage(MessageState messageState, float delay)
        {
            textAlpha = 0.0f;
            textState = TextState.Text1;
            textTimer = 0.0f;
            lineCount = 0;

            string[] buffer = Message(messageState);
            if (buffer != null)
            {
                messageCount = buffer.Length;
            }
            else
            {
                messageCount = 0;
            }

            drawContinue = false;
            messageDelay = delay;
            this.messageState = messageState;  
        }

        /// <summary>
        /// Takes the first world transform of slot 5's animation and maps points 50 units forward
        /// and 50 back into world space. It lowers both by 10 and adds a plasma effect between
        /// them. It is called every frame from state3 to state7, so slot 5 must already be spawned
        /// by state0.
        /// </summary>
        public void SetParticle()
        {
            Matrix mat = zombiePlayers[5].AnimationPlayer.WorldTransforms[0];
            Vector3 ePos = Vector3.Transform(Vector3.Forward * 50, mat);
            Vector3 ePos2 = Vector3.Transform(Vector3.Backward * 50, mat);
            gameMgr.ParticleMgr.AddPlasma2(ePos - Vector3.Up * 10, ePos2 - Vector3.Up * 10);
        }

        /// <summary>
        /// Restarts at stateA. The actual setup happens on the next Update, not here.
        /// </summary>
        public override void Enable()
        {
            introState = IntroState.stateA;
            skipTime = 3;
            Enabled = true;
            Triggered = true;

            drawContinue = false;
        }

        /// <summary>
        /// Depends on stateA having run, because cameraView and playerPosition are set there. The
        /// fire loop is stopped only when an id is held and Stop reports success. The five
        /// summoners get an untargeted Attack only while scene2 is still true, which matches what
        /// state7 does on normal completion.
        /// </summary>
        public override void Disable()
        {
            cameraView.Disable();
            gameMgr.player[0].Position = playerPosition;
            gameMgr.player[0].SetWeapon(WeaponBase.WeaponType.None);
            Enabled = false;
            gameMgr.Game.FadeAmount = 0;

            if (fireSoundInstanceId >= 0 && SoundManager.Stop(gameMgr, fireSoundId, fireSoundInstanceId))
            {
                fireSoundInstanceId = -1;
            }
            if (scene2)
            {
                zombieSpawner[0].Action(TriggerAction.TriggerCommand.Attack, null);
                zombieSpawner[1].Action(TriggerAction.TriggerCommand.Attack, null);
                zombieSpawner[2].Action(TriggerAction.TriggerCommand.Attack, null);
                zombieSpawner[3].Action(TriggerAction.TriggerCommand.Attack, null);
                zombieSpawner[4].Action(TriggerAction.TriggerCommand.Attack, null);
            }
            gameMgr.currentSequence = null;
        }

        /// <summary>
        /// Only raises a flag. The next Update clears it and runs Disable within that update.
        /// </summary>
        public override void DisableScene()
        {
            Disabled = true;
        }

        /// <summary>
        /// Maps a message state to its page. Idle falls to the default case and yields null.
        /// </summary>
        string[] Message(MessageState messageState)
        {
            switch (messageState)
            {
                default:
                    return null;
                case MessageState.Msg1:
                    return Page1;
                case MessageState.Msg2:
                    return Page2;
                case MessageState.Msg3:
                    return Page3;
                case MessageState.Msg4:
                    return Page4;
                case MessageState.Msg5:
                    return Page5;
                case MessageState.Msg6:
                    return Page6;
            }
        }

        public override void Update(TimeSpan ElapsedGameTime)
        {
            // Counts down from the 3 set in Enable, including on the frame that tears the sequence
            // down.
            skipTime -= (float)ElapsedGameTime.TotalSeconds;
            if (Disabled)
            {
                Disabled = false;
                Disable();
                return;
            }

            switch (introState)
            {

                // Runs for one frame. It saves the player position, removes the weapon, activates
                // camera0, brightens the lighting by 10% and starts caption page 1.
                case IntroState.stateA:
                    timer = 11;
                    playerPosition = gameMgr.player[0].Position;
                    gameMgr.player[0].SetWeapon(WeaponBase.WeaponType.None);
                    cameraView = (PointViewControl)gameMgr.GetEntity("camera0");
                    cameraView.Reset();
                    cameraView.Enable();

                    // Combined with the factors applied in stateD, the net change is 1.1 × 0.8 =
                    // 0.88 for ambient and 1.1 × 0.7 = 0.77 for environment colour.
                    GameMgr.AmbientColor *= 1.10f;
                    GameMgr.EnvironmentColor *= 1.10f;

                    SetMessage(MessageState.Msg1, 1.0f);


                    introState = IntroState.stateB;
                    break;
                // Keeps the screen unfaded while pages 1 and 2 show. Only the Msg1 → Msg2 → Idle
                // chain at the end of Update releases this state.
                case IntroState.stateB:
                    timer -= (float)ElapsedGameTime.TotalSeconds;
                    gameMgr.Game.FadeAmount = 0;
                    if (messageState == MessageState.Idle)
                    {
                        introState = IntroState.stateD;
                    }
                    break;
                // The fade rises by 3 per second, reaching full in about a third of a second. At
                // 60 frames per second that is 0.05 per frame.
                case IntroState.stateD:
                    gameMgr.Game.FadeAmount += (float)ElapsedGameTime.TotalSeconds * 3.0f;
                    if (gameMgr.Game.FadeAmount > 1.0f)
                    {
                        gameMgr.Game.FadeAmount = 1.0f;
                        introState = IntroState.state0;
                        GameMgr.AmbientColor *= 0.8f;
                        GameMgr.EnvironmentColor *= 0.7f;
                    }
                    break;
                // Runs for one frame behind the full fade. It spawns spawn1 to spawn6 and keeps
                // each spawner's Enemy, which is dereferenced straight after, so Spawn must have
                // produced one.
                case IntroState.state0:
                    zombieSpawner[0] = (EnemySpawnPoint)gameMgr.GetEntity("spawn1");
                    zombieSpawner[0].Action(TriggerAction.TriggerCommand.Spawn, null);
                    zombiePlayers[0] = zombieSpawner[0].Enemy;

                    zombieSpawner[1] = (EnemySpawnPoint)gameMgr.GetEntity("spawn2");
                    zombieSpawner[1].Action(TriggerAction.TriggerCommand.Spawn, null);
                    zombiePlayers[1] = zombieSpawner[1].Enemy;

                    zombieSpawner[2] = (EnemySpawnPoint)gameMgr.GetEntity("spawn3");
                    zombieSpawner[2].Action(TriggerAction.TriggerCommand.Spawn, null);
                    zombiePlayers[2] = zombieSpawner[2].Enemy;

                    zombieSpawner[3] = (EnemySpawnPoint)gameMgr.GetEntity("spawn4");
                    zombieSpawner[3].Action(TriggerAction.TriggerCommand.Spawn, null);
                    zombiePlayers[3] = zombieSpawner[3].Enemy;

                    zombieSpawner[4] = (EnemySpawnPoint)gameMgr.GetEntity("spawn5");
                    zombieSpawner[4].Action(TriggerAction.TriggerCommand.Spawn, null);
                    zombiePlayers[4] = zombieSpawner[4].Enemy;

                    zombieSpawner[5] = (EnemySpawnPoint)gameMgr.GetEntity("spawn6");
                    zombieSpawner[5].Action(TriggerAction.TriggerCommand.Spawn, null);
                    zombiePlayers[5] = zombieSpawner[5].Enemy;

                    // Only the six spawned slots are touched; slots 6 and 7 stay null.
                    for (int i = 0; i < 6; i++)
                    {
                        zombiePlayers[i].SetAnimation("startsummon", false);
                        zombiePlayers[i].AttackOffset = -10;
                    }
                    zombiePlayers[5].direction = MathHelper.Pi;

                    introState = IntroState.state1;

                    // Starts the second caption chain (Msg3 to Msg6) while the scene changes.
                    SetMessage(MessageState.Msg3, 1.0f);

                    timer = 2;
                    scene2 = true;
                    break;
                case IntroState.state1:
                    // Camera1 is reset and enabled, and the player is pinned to its position, on
                    // every frame of the fade-out. This continues until FadeAmount drops below
                    // zero, about a third of a second at 3 per second.
                    cameraView = (PointViewControl)gameMgr.GetEntity("camera1");
                    cameraView.Reset();
                    cameraView.Enable();

                    gameMgr.player[0].SetPosition(cameraView.Position);
                    gameMgr.ClearSounds();

                    gameMgr.Game.FadeAmount -= (float)ElapsedGameTime.TotalSeconds * 3.0f;
                    if (gameMgr.Game.FadeAmount < 0.0f)
                    {
                        gameMgr.Game.FadeAmount = 0.0f;
                        introState = IntroState.state2;
                        timer = 2;
                    }
                    break;
                // After a 2-second pause, the five summoners start summon with weapon delays
                // staggered by 0.05 s (0.1 to 0.3 s). They are then ordered to attack the entity
                // named spawn6, whose enemy is slot 5.
                case IntroState.state2:
                    timer -= (float)ElapsedGameTime.TotalSeconds;
                    if (timer < 0)
                    {
                        zombiePlayers[0].SetAnimation("summon", false);
                        zombiePlayers[1].SetAnimation("summon", false);
                        zombiePlayers[2].SetAnimation("summon", false);
                        zombiePlayers[3].SetAnimation("summon", false);
                        zombiePlayers[4].SetAnimation("summon", false);

                        zombiePlayers[0].SetWeaponDelay(0.1f);
                        zombiePlayers[1].SetWeaponDelay(0.15f);
                        zombiePlayers[2].SetWeaponDelay(0.2f);
                        zombiePlayers[3].SetWeaponDelay(0.25f);
                        zombiePlayers[4].SetWeaponDelay(0.3f);

                        introState = IntroState.state3;

                        zombieSpawner[0].Action(TriggerAction.TriggerCommand.Attack, "spawn6");
                        zombieSpawner[1].Action(TriggerAction.TriggerCommand.Attack, "spawn6");
                        zombieSpawner[2].Action(TriggerAction.TriggerCommand.Attack, "spawn6");
                        zombieSpawner[3].Action(TriggerAction.TriggerCommand.Attack, "spawn6");
                        zombieSpawner[4].Action(TriggerAction.TriggerCommand.Attack, "spawn6");

                        // Slot 5 goes idle, and its position becomes the anchor for the rise in
                        // state4.
                        zombiePlayers[5].SetState(EnemyZombie.ZombieState.Idle);
                        summonPosition = zombiePlayers[5].Position;
                        timer = 3f;
                    }
                    break;
                // timer starts at 3. The fire loop starts after 0.4 s, and only if none is held.
                // Plasma starts after 1 s. At 3 s slot 5 plays summon and state4 begins with 5 s.
                case IntroState.state3:
                    timer -= (float)ElapsedGameTime.TotalSeconds;
                    if (timer < 2.6f && fireSoundInstanceId < 0)
                    {
                        fireSoundInstanceId = SoundManager.Play(gameMgr, fireSoundId);
                    }
                    if (timer < 2.0f)
                    {
                        SetParticle();
                    }
                    if (timer < 0)
                    {
                        introState = IntroState.state4;
                        zombiePlayers[5].SetAnimation("summon", false);
                        timer = 5;
                    }
                    break;
                // The Lerp amount is timer / 5, so the point moves from 40 units below
                // summonPosition (amount 1) to 80 above it (amount 0). For example, at timer 2.5
                // it is summonPosition plus 20 up. The same point drives both the billboard and
                // slot 5.
                case IntroState.state4:
                    {
                        aimAlpha = 0.75f;
                        SetParticle();
                        Vector3 ghostPos = Vector3.Lerp(summonPosition + Vector3.Up*80, summonPosition - Vector3.Up * 40, timer / 5.0f);
                        ghostPosition = ghostPos;
                        zombiePlayers[5].Position = ghostPos;

                        timer -= (float)ElapsedGameTime.TotalSeconds;
                        if (timer < 0)
                        {
                            introState = IntroState.state5;
                            timer = 2;
                        }
                        break;
                    }
                // The billboard fades at 2 per second, going from 0.75 to 0 in 0.375 s. The state
                // advances after 2 s, but not while the captions are still on page 3 or 4.
                case IntroState.state5:
                    SetParticle();
                    timer -= (float)ElapsedGameTime.TotalSeconds;
                    aimAlpha -= (float)ElapsedGameTime.TotalSeconds * 2.0f;
                    if (aimAlpha < 0.0f)
                    {
                        aimAlpha = 0.0f;
                    }
                    if (timer < 0 && messageState != MessageState.Msg3 && messageState != MessageState.Msg4)
                    {
                        introState = IntroState.state6;
                    }
                    break;
                // Runs for one frame: slot 5 starts endsummon and state7 gets 1 s.
                case IntroState.state6:
                    SetParticle();
                    zombiePlayers[5].SetAnimation("endsummon", false);
                    introState = IntroState.state7;
                    timer = 1f;
                    break;
                // Slot 5 turns at 3 radians per second while its Direction is at most 1.5 π (about
                // 4.71).
                case IntroState.state7:
                    {
                        float direction = zombiePlayers[5].Direction;
                        if (direction <= MathHelper.Pi + MathHelper.Pi / 2.0f)
                        {
                            zombiePlayers[5].Direction = direction + (float)ElapsedGameTime.TotalSeconds * 3;
                        }
                        timer -= (float)ElapsedGameTime.TotalSeconds;
                        // Once 1 s has passed, this branch runs every frame until slot 5's
                        // animation reports loopDone, so the attack and animation calls repeat
                        // during that wait. The sound stop is retried until Stop succeeds and the
                        // id goes back to -1.
                        if (timer < 0)
                        {
                            if (fireSoundInstanceId >= 0 && SoundManager.Stop(gameMgr, fireSoundId, fireSoundInstanceId))
                            {
                                fireSoundInstanceId = -1;
                            }
                            zombieSpawner[0].Action(TriggerAction.TriggerCommand.Attack, null);
                            zombieSpawner[1].Action(TriggerAction.TriggerCommand.Attack, null);
                            zombieSpawner[2].Action(TriggerAction.TriggerCommand.Attack, null);
                            zombieSpawner[3].Action(TriggerAction.TriggerCommand.Attack, null);
                            zombieSpawner[4].Action(TriggerAction.TriggerCommand.Attack, null);
                            zombiePlayers[0].SetAnimation("endsummon", false);
                            zombiePlayers[1].SetAnimation("endsummon", false);
                            zombiePlayers[2].SetAnimation("endsummon", false);
                            zombiePlayers[3].SetAnimation("endsummon", false);
                            zombiePlayers[4].SetAnimation("endsummon", false);
                            // The summoners are released here, so Disable no longer sends them
                            // Attack.
                            scene2 = false;
                        }
                        else
                        {
                            SetParticle();
                        }
                        if (zombiePlayers[5].AnimationPlayer.loopDone && timer < 0)
                        {
                            introState = IntroState.state8;
                            timer = 0.5f;
                        }
                        break;
                    }
                // Pauses 0.5 s, then slot 5 plays challenge along with its model's roar sound.
                case IntroState.state8:
                    timer -= (float)ElapsedGameTime.TotalSeconds;
                    if (timer < 0)
                    {
                        introState = IntroState.state9;
                        zombiePlayers[5].SetAnimation("challenge", false);
                        roarSoundInstanceId = SoundManager.Play(gameMgr, zombiePlayers[5].ZombieModel.roarSoundId, 1.0f);
                    }
                    break;
                // When challenge finishes, spawner 6 sends its enemy along path1.
                case IntroState.state9:
                    if (zombiePlayers[5].AnimationPlayer.loopDone)
                    {
                        introState = IntroState.state10;                        
                        zombieSpawner[5].Action(TriggerAction.TriggerCommand.MoveTo, "path1");
                        timer = 3;
                    }
                    break;
                // Clears Enabled 3 s later, and only once the caption chain has reached Idle.
                // Disable is not called from here.
                case IntroState.state10:                    
                    timer -= (float)ElapsedGameTime.TotalSeconds;
                    if (timer < 0 && messageState == MessageState.Idle)
                    {
                        Enabled = false;
                    }
                    break;
                case IntroState.state11:
                    gameMgr.Game.FadeAmount += (float)ElapsedGameTime.TotalSeconds * 3.0f;
                    if (gameMgr.Game.FadeAmount > 1.0f)
                    {
                        gameMgr.Game.FadeAmount = 1.0f;
                        introState = IntroState.Done;
                        Enabled = false;
                    }
                    break;
            }

            // Captions advance independently of introState. UpdateMessage is skipped while the
            // chain is Idle.
            if (messageState != MessageState.Idle)
            {
                UpdateMessage(ElapsedGameTime, messageCount, false);
            }

            // Moves to the next page whenever textState reads Idle: Msg1 → Msg2 → Idle, and Msg3 →
            // Msg4 → Msg5 → Msg6 → Idle. Pages after the first in each chain start with no delay.
            switch (messageState)
            {
                case MessageState.Msg1:
                    if (textState == TextState.Idle)
                    {
                        SetMessage(MessageState.Msg2, 0.0f);
                    }
                    break;
                case MessageState.Msg2:
                    if (textState == TextState.Idle)
                    {
                        SetMessage(MessageState.Idle, 0.0f);
                    }
                    break;

                case MessageState.Msg3:
                    if (textState == TextState.Idle)
                    {
                        SetMessage(MessageState.Msg4, 0.0f);
                    }
                    break;
                case MessageState.Msg4:
                    if (textState == TextState.Idle)
                    {
                        SetMessage(MessageState.Msg5, 0.0f);
                    }
                    break;
                case MessageState.Msg5:
                    if (textState == TextState.Idle)
                    {
                        SetMessage(MessageState.Msg6, 0.0f);
                    }
                    break;
                case MessageState.Msg6:
                    if (textState == TextState.Idle)
                    {
                        SetMessage(MessageState.Idle, 0.0f);
                    }
                    break;

            }
        }

        /// <summary>
        /// Captions are drawn unless GameSettings.VideoMode is set. A zero ghostPosition means the
        /// rise in state4 has not started, so no billboard is drawn.
        /// </summary>
        public override void DrawTransparent(Camera camera, GameTime gameTime, float fontScale)
        {
            Vector3 ghostPos = ghostPosition;

            MenuBase menuBase = gameMgr.Game.menuBase;
            
            if (!GameSettings.VideoMode)
            {
                DrawMessage(spriteBatch, gameTime.ElapsedGameTime, Message(messageState), fontScale, menuBase, lineCount, drawContinue);
            }

            if (ghostPos != Vector3.Zero && aimAlpha > 0)
            {
                aimQuad.SetAlpha(aimAlpha);

                // Builds a 40 × 40 square centred on ghostPos in the plane of Up and the z axis.
                // Corners 0 and 2 sit 20 below and corners 1 and 3 sit 20 above. Corners 0 and 1
                // are shifted 20 toward −z and corners 2 and 3 toward +z.
                locRect[0] = locRect[2] = ghostPos - Vector3.Up * 20;
                locRect[1] = locRect[3] = ghostPos + Vector3.Up * 20;

                locRect[0] -= Vector3.Backward * 20;
                locRect[1] -= Vector3.Backward * 20;

                locRect[2] += Vector3.Backward * 20;
                locRect[3] += Vector3.Backward * 20;

                aimQuad.Draw(camera, locRect, 0, 0.0f, Vector3.Up);
            }
        }

    }
}
