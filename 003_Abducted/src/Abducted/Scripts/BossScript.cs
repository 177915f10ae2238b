/*
 * Runs a scripted boss introduction cutscene, one step per frame, and then hands control to the
 * boss fight. Enable looks up the camera, target and bridge entities and arms the sequence. Each
 * Update moves introState through fades, camera moves, dialogue pages, the spawning of eight
 * enemies and a summoning effect. DrawTransparent draws the current dialogue and a camera-facing
 * wraith quad. Disable, reached through the fade-out state or the Disabled flag, returns control
 * to the player, opens the bridge and sets up the spawned boss with its six summoners. Checkpoints
 * save only the Enabled and Triggered flags, and every restore rewinds the intro to state1.
 */
using System;
using System.Linq;
using static BSPLoader.Level;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{
    class BossScript : ScriptedSequence
    {
        /// <summary>
        /// Snapshot of the two flags that decide whether the sequence can run again after a
        /// checkpoint reload. Progress inside the intro is not stored, so both restore paths
        /// restart at state1.
        /// </summary>
        public struct SaveState
        {
            public bool Enabled;
            public bool Triggered;

            public SaveState(BossScript script)
            {
                Enabled = script.Enabled;
                Triggered = script.Triggered;
            }

            public void RestoreState(BossScript script)
            {
                script.Enabled = Enabled;
                script.Triggered = Triggered;
                script.introState = IntroState.state1;
            }

            /// <summary>
            /// Writes the checkpoint data into this stored snapshot and into the live script. It is
            /// called directly on the checkPointState field, so the field itself changes and a
            /// later GetCheckPoint returns the loaded values.
            /// </summary>
            public void RestoreState(BossScript script, ScriptCheckPointData checkpoint)
            {
                script.Enabled = Enabled = checkpoint.Enabled;
                script.Triggered = Triggered = checkpoint.Triggered;
                script.introState = IntroState.state1;
            }
        }

        /// <summary>
        /// Written by SetCheckPoint and read by RestoreCheckPoint and GetCheckPoint; both flags are
        /// false until the first SetCheckPoint.
        /// </summary>
        SaveState checkPointState;

        SpriteBatch spriteBatch;


        bool scene2;
        /// <summary>
        /// The camera's own position, captured in Enable before Update moves the camera; state4
        /// glides the camera back to it.
        /// </summary>
        Vector3 cameraPosition;
        Vector3 playerPosition;

        int fireSoundId;

        public override void SetCheckPoint()
        {
            this.checkPointState = new SaveState(this);
        }


        public override void RestoreCheckPoint()
        {
            this.checkPointState.RestoreState(this);
        }


        /// <summary>
        /// Built from the stored snapshot rather than the live flags, so changes made since the
        /// last SetCheckPoint are not included.
        /// </summary>
        public override ScriptCheckPointData GetCheckPoint()
        {
            return new ScriptCheckPointData(name, checkPointState.Enabled, checkPointState.Triggered);
        }

        public override void SetCheckPoint(ScriptCheckPointData checkPoint)
        {
            checkPointState.RestoreState(this, checkPoint);
        }


          /// <summary>
          /// Declaration order is not play order: Update runs state1 to state9, then state20, then
          /// state10 to state16.
          /// </summary>
          enum IntroState
        {
            state0, state1, state2, state3, state4, state5, state6, state7, state8, state9, state10, state11, state12, state13,
            state14, state15, state16, state17, state20, state21, state22, Done

        }

        IntroState introState = IntroState.state1;

        bool Initialized = false;

        AimQuad aimQuad;
        /// <summary>
        /// Opacity of the wraith quad: 0 hides it, and state20 raises it to 0.75.
        /// </summary>
        float aimAlpha;

        /// <summary>
        /// Explosion point at "bosstarget2", where the wraith effect starts; set in state9.
        /// </summary>
        Vector3 ghostStart;
        /// <summary>
        /// Current centre of the wraith quad. Vector3.Zero hides it in DrawTransparent.
        /// </summary>
        Vector3 ghostPosition;
        /// <summary>
        /// Point 70 units above the boss, where the wraith effect ends.
        /// </summary>
        Vector3 bossPosition;

        PointViewControl cameraView;
        InfoTarget target;

        GameDoor bridge;

        /// <summary>
        /// -1 means no fire loop instance is playing. This keeps state20 from starting a second
        /// instance and skips Stop when nothing is running.
        /// </summary>
        int fireSoundInstanceId = -1;
        int roarSoundInstanceId = -1;

        /// <summary>
        /// Loads the wraith quad and the looping fire sound, fills the dialogue pages, and
        /// registers this script in CheckPointEntities under its entity name.
        /// </summary>
        public BossScript(GameMgr gameMgr, ContentManager content, GraphicsDevice graphics, BSPLoader.Level.Entity entity)
            : base(gameMgr, entity)
        {

            aimQuad = new AimQuad(graphics);
            aimQuad.LoadContent("sprites/wraith", content, "effects/basicdiffuse");
            aimQuad.noScale = true;

            spriteBatch = new SpriteBatch(graphics);

            fireSoundId = SoundManager.AddSound(content, "Sounds/grappleloop", 16, true);

            // Each page is shown by one SetMessage call. Each element is one displayed line, and
            // the array length becomes messageCount.
            Page1[0] = "\"You may have made it this far, ";
            Page1[1] = "but I will still prevail\"";

            Page2[0] = "\"I have created the perfect creature";
            Page2[1] = "from which to command my army. A creature";
            Page2[2] = "too powerful for your puny weapons\"";

            Page3[0] = "\"Once I place my soul in this creature I";
            Page3[1] = "will be invincible\"";

            Page4[0] = "\"It worked! Once I have finished with you I will";
            Page4[1] = "send out my army. Soon my reign as immortal master";
            Page4[2] = "of the world shall begin\"";

            Page5[0] = "You are the only chance to stop this army!";

            Page6[0] = "Armed with your newly invented ghost eradicator";
            Page6[1] = "you must battle the forces he has created.";


            gameMgr.CheckPointEntities.Add(this.name, this);
        }
        
        /// <summary>
        /// Each array size must match the number of lines the constructor assigns; an unassigned
        /// slot stays null.
        /// </summary>
        string[] Page1 = new string[2];
        string[] Page2 = new string[3];
        string[] Page3 = new string[2];
        string[] Page4 = new string[3];
        string[] Page5 = new string[1];
        string[] Page6 = new string[2];

        /// <summary>
        /// Msg1 to Msg6 map to Page1 to Page6 through Message. Idle has no text and stops the
        /// UpdateMessage calls in Update.
        /// </summary>
        enum MessageState
        {
            Msg1, Msg2, Msg3, Msg4, Msg5, Msg6, Idle

        }

        MessageState messageState = MessageState.Idle;

        /// <summary>
        /// Restarts the base-class text display from the first line with zero alpha. textState
        /// leaves Idle here, so the intro's "textState == TextState.Idle" checks wait until this
        /// page has finished.
        /// </summary>
        void SetMessage(MessageState messageState, float delay)
        {


            this.textAlpha = 0.0f;
            this.textState = TextState.Text1;
            this.textTimer = 0;
            this.lineCount = 0;

            // Idle gives null, so the display gets zero lines.
            string[] text = Message(messageState);
            if (text != null)
            {
                messageCount = text.Length;
            }
            else
            {
                messageCount = 0;
            }

            this.drawContinue = false;

            // Every call in this class passes a delay of 0.
            messageDelay = delay;

            this.messageState = messageState;
        }

        int messageCount = 0;

        /// <summary>
        /// Slot 0 holds the "spawnerv" enemy, which walks off and dies. Slot 1 holds the boss from
        /// "spawner0". Slots 2 to 7 hold the six summoners from "spawnerw1" to "spawnerw6". Each
        /// slot matches the same index in zombieSpawner, and state1 fills them all.
        /// </summary>
        EnemyZombie[] zombiePlayers = new EnemyZombie[8];
        EnemySpawnPoint[] zombieSpawner = new EnemySpawnPoint[8];

        /// <summary>
        /// Counts every Enable call, including calls that do nothing because the sequence was
        /// already triggered.
        /// </summary>
        int enableCount = 0;

        /// <summary>
        /// Draws a plasma beam from the boss's (slot 1) first world transform. It takes points 10
        /// units forward and 10 units back in that bone's space and raises both 30 units in world
        /// space. Update calls it each frame of state10, so state1 must already have spawned the
        /// boss.
        /// </summary>
        public void SetParticle()
        {
            int i = 1;
            {
                Matrix attackmat = zombiePlayers[i].AnimationPlayer.WorldTransforms[0];
                Vector3 wep1 = Vector3.Transform(Vector3.Forward * 10f, attackmat);
                Vector3 wep2 = Vector3.Transform(Vector3.Backward * 10f, attackmat);

                gameMgr.ParticleMgr.AddPlasma2(wep1+Vector3.Up*30f, wep2 + Vector3.Up * 30f);
            }
        }

        /// <summary>
        /// Applies a stat preset by model type. Only types 3 and 10 change anything; any other
        /// value leaves the zombie as it is.
        /// </summary>
        void ResetEnemy(int type, EnemyZombie zombie)
        {
            switch (type)
            {
                case 3:

                    SkeletonPhysics.Init(zombie.physicsParams);
                    zombie.EnemyModelType = type;
                    zombie.TransparentEnabled = false;
                    zombie.RangedAttackType = BaseAttack.RangedAttackTypes.Fire;
                    zombie.attackDistance = 500;
                    zombie.Health = zombie.MaxHealth = 2000;
                    zombie.UsePoseMovement = true;
                    zombie.PoseMovementScale = .5f;
                    zombie.CanTeleport =false;
                    zombie.AnimationScale = 1f;
                    zombie.SpeedScale = .7f;

                    zombie.headRadius = 5f;

                    zombie.CanMelee = false;
                    break;
                // Boss preset: burst fire, melee enabled, 8000 health, and registration as
                // EnemyManager.Boss.
                case 10:
                    SkeletonPhysics.Init(zombie.physicsParams);
                    zombie.EnemyModelType = type;
                    zombie.TransparentEnabled = false;
                    zombie.RangedAttackType = BaseAttack.RangedAttackTypes.FireBurst;
                    zombie.Health = zombie.MaxHealth = 8000;
                    zombie.attackDistance = 300;
                    zombie.weaponVelocityScale = .1f;
                    zombie.PoseMovementScale = .9f;
                    zombie.UsePoseMovement = true;
                    zombie.CanTeleport = false;
                    zombie.AnimationScale = 1f;

                    zombie.CanMelee = true;


                    gameMgr.EnemyManager.Boss = zombie;

                    break;

            }
        }

        /// <summary>
        /// Arms the sequence only when both flags are false, so a second trigger does nothing. So
        /// does a checkpoint restore with Triggered true. It fetches the "bosscamera", "bosstarget"
        /// and "bridge" entities that Update and Disable use. A wrong entity type makes these casts
        /// throw.
        /// </summary>
        public override void Enable()
        {
            enableCount++;

            if (Enabled == false && Triggered == false)
            {
                // skipTime counts down by elapsed seconds at the top of each Update.
                skipTime = 3.0f;
                drawContinue = false;

                playerPosition = gameMgr.player[0].Position;

                cameraView = (PointViewControl)gameMgr.GetEntity("bosscamera");
                cameraView.Reset();
                target = (InfoTarget)gameMgr.GetEntity("bosstarget");

                bridge = (GameDoor)gameMgr.GetEntity("bridge");

                introState = IntroState.state1;

                
                Enabled = true;
                Triggered = true;

                // Recorded before state1 moves the camera above the player, so state4 has a
                // position to glide back to.
                cameraPosition = cameraView.Position;

            }
        }

        /// <summary>
        /// Ends the cutscene and starts the fight. It returns camera control, places the player at
        /// "bosstarget" and opens the bridge. It sets off explosions at "bosstarget3" and
        /// "bosstarget4", stops the fire loop and removes the slot 0 enemy. It links the boss to
        /// its summoners and to "arena_controller", and teleports the summoners. It indexes the
        /// zombie arrays, so state1's spawning must have run first.
        /// </summary>
        public override void Disable()
        {

            cameraView.Disable();
            gameMgr.player[0].SetPosition(target.Position);
            gameMgr.player[0].ClearPlayerAction();
            gameMgr.player[0].SetThirdPerson = false;
           
            Enabled = false;


            bridge.RunSetOpen(0);

            InfoTarget explosionTarget = (InfoTarget)gameMgr.GetEntity("bosstarget3");
            gameMgr.ParticleMgr.AddLargeFireBallExplosion(explosionTarget.Position);

            explosionTarget = (InfoTarget)gameMgr.GetEntity("bosstarget4");
            gameMgr.ParticleMgr.AddLargeFireBallExplosion(explosionTarget.Position);

            // The instance id is cleared only when Stop reports success, so a failed stop leaves
            // it set for a later attempt.
            if (fireSoundInstanceId >= 0 && SoundManager.Stop(gameMgr, fireSoundId, fireSoundInstanceId))
            {
                fireSoundInstanceId = -1;
            }

            zombiePlayers[0].Kill(true);
            zombiePlayers[0].Kill(true);

            zombieSpawner[1].Action(TriggerAction.TriggerCommand.Move, "col_path14");
            zombiePlayers[1].DisableAI = false;

            // The six summoners in slots 2 to 7 become the boss's Wraiths, in slot order.
            zombiePlayers[1].Wraiths = new Abducted.EnemyZombie[6];
            zombiePlayers[1].Wraiths[0] = zombiePlayers[2];
            zombiePlayers[1].Wraiths[1] = zombiePlayers[3];
            zombiePlayers[1].Wraiths[2] = zombiePlayers[4];
            zombiePlayers[1].Wraiths[3] = zombiePlayers[5];
            zombiePlayers[1].Wraiths[4] = zombiePlayers[6];
            zombiePlayers[1].Wraiths[5] = zombiePlayers[7];
                       
            zombiePlayers[1].CreatePathLinks();

            zombiePlayers[1].bossManager = (EnemyArenaManager)gameMgr.GetEntity("arena_controller");
            zombiePlayers[1].bossManager.spawnDelay = 4f;

            zombiePlayers[1].AttackDelay = 4.0f;


            // Runs after the AI setup and sets Health and MaxHealth to 8000.
            ResetEnemy(10,zombiePlayers[1]);

            zombieSpawner[2].Action(TriggerAction.TriggerCommand.Teleport, "spawnerw1t");
            zombieSpawner[3].Action(TriggerAction.TriggerCommand.Teleport, "spawnerw2t");
            zombieSpawner[4].Action(TriggerAction.TriggerCommand.Teleport, "spawnerw3t");
            zombieSpawner[5].Action(TriggerAction.TriggerCommand.Teleport, "spawnerw4t");
            zombieSpawner[6].Action(TriggerAction.TriggerCommand.Teleport, "spawnerw5t");
            zombieSpawner[7].Action(TriggerAction.TriggerCommand.Teleport, "spawnerw6t");


        }

        /// <summary>
        /// Corner buffer for the wraith quad, reused on every draw so no array is allocated per
        /// frame.
        /// </summary>
        Vector3[] locRect = new Vector3[4];


        string[] Message(MessageState messageState)
        {
            switch(messageState)
            {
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
                default:
                    return null;

            }
        }

        /// <summary>
        /// Moves the camera toward the target at 100 units per second. Using time/length as the
        /// Lerp fraction moves it exactly "time" units. Example: a 0.02 s frame gives 2 units; at
        /// distance 50 the fraction is 0.04 and it returns false. Within 2 units it snaps to the
        /// target and returns true. The length &gt; 0 check avoids dividing by zero.
        /// </summary>
        bool MergeCamera(TimeSpan ElapsedGameTime, PointViewControl camera, Vector3 target)
        {
            float time = 100*(float)ElapsedGameTime.TotalSeconds;
            float length = Vector3.Distance(camera.Position, target);

            if (length > time && length > 0)
            {
                camera.Position = Vector3.Lerp(camera.Position, target, time / length);
                return false;
            }
            else
            {
                camera.Position = target;
                return true;
            }
        }


        /// <summary>
        /// The Disabled flag is checked first. If set, it is cleared and Disable runs instead of
        /// the state machine. Otherwise one intro state is handled, and then the active message is
        /// advanced.
        /// </summary>
        public override void Update(TimeSpan ElapsedGameTime)
        {

            skipTime -= (float)ElapsedGameTime.TotalSeconds;

            if (Disabled == true)
            {
                Disabled = false;
                Disable();
                return;
            }

            switch (introState)
            {
                // Fades to black at 5 per second, about 0.2 s. Once black, the player walks to
                // "bosstarget", the camera sits 10 units above the player, and all eight enemies
                // spawn out of view.
                case IntroState.state1:

                    gameMgr.Game.FadeAmount += (float)ElapsedGameTime.TotalSeconds * 5f;
                    if (gameMgr.Game.FadeAmount >= 1f)
                    {
                        gameMgr.Game.FadeAmount = 1f;


                        gameMgr.player[0].SetPlayerAction(PlayerModel.PlayerAction.Walking, target.Position);
                        gameMgr.player[0].SetTarget(target.Position);

                        cameraView.Position = gameMgr.player[0].Position + Vector3.Up * 10f;

                        cameraView.Enable();

                        zombieSpawner[0] = (EnemySpawnPoint)gameMgr.GetEntity("spawnerv");
                        zombieSpawner[0].Action(TriggerAction.TriggerCommand.Spawn, null);
                        zombiePlayers[0] = zombieSpawner[0].Enemy;


                        zombieSpawner[1] = (EnemySpawnPoint)gameMgr.GetEntity("spawner0");
                        zombieSpawner[1].Action(TriggerAction.TriggerCommand.Spawn, null);
                        zombiePlayers[1] = zombieSpawner[1].Enemy;

                        zombieSpawner[2] = (EnemySpawnPoint)gameMgr.GetEntity("spawnerw1");
                        zombieSpawner[2].Action(TriggerAction.TriggerCommand.Spawn, null);
                        zombiePlayers[2] = zombieSpawner[2].Enemy;


                        zombieSpawner[3] = (EnemySpawnPoint)gameMgr.GetEntity("spawnerw2");
                        zombieSpawner[3].Action(TriggerAction.TriggerCommand.Spawn, null);
                        zombiePlayers[3] = zombieSpawner[3].Enemy;

                        zombieSpawner[4] = (EnemySpawnPoint)gameMgr.GetEntity("spawnerw3");
                        zombieSpawner[4].Action(TriggerAction.TriggerCommand.Spawn, null);
                        zombiePlayers[4] = zombieSpawner[4].Enemy;

                        zombieSpawner[5] = (EnemySpawnPoint)gameMgr.GetEntity("spawnerw4");
                        zombieSpawner[5].Action(TriggerAction.TriggerCommand.Spawn, null);
                        zombiePlayers[5] = zombieSpawner[5].Enemy;

                        zombieSpawner[6] = (EnemySpawnPoint)gameMgr.GetEntity("spawnerw5");
                        zombieSpawner[6].Action(TriggerAction.TriggerCommand.Spawn, null);
                        zombiePlayers[6] = zombieSpawner[6].Enemy;

                        zombieSpawner[7] = (EnemySpawnPoint)gameMgr.GetEntity("spawnerw6");
                        zombieSpawner[7].Action(TriggerAction.TriggerCommand.Spawn, null);
                        zombiePlayers[7] = zombieSpawner[7].Enemy;


                        introState = IntroState.state2;
                    }

                    break;

                case IntroState.state2:
                    timer = 11f;
                    introState = IntroState.state3;
                    break;

                // Fades back in at the same rate.
                case IntroState.state3:
                    gameMgr.Game.FadeAmount -= (float)ElapsedGameTime.TotalSeconds * 5f;
                    if (gameMgr.Game.FadeAmount <= 0f)
                    {
                        gameMgr.Game.FadeAmount = 0f;
                        introState = IntroState.state4;
                    }

                    break;

                case IntroState.state4:

                    // Squared distance 100 means 10 units. Third person turns on once the camera
                    // has moved that far from the player.
                    if (Vector3.DistanceSquared(cameraView.Position, gameMgr.player[0].Position) > 100)
                    {
                        gameMgr.player[0].SetThirdPerson = true;
                    }

                    bool complete = MergeCamera(ElapsedGameTime, cameraView, cameraPosition);


                    // Moves on only when the player has reached the target and MergeCamera has
                    // reached cameraPosition in the same frame.
                    if (gameMgr.player[0].TargetReached)
                    {
                        if (complete == true)
                        {                           
                            introState = IntroState.state5;
                        }
                    }
                    break;

                // States 5 to 7 each show a page. They then wait at least 1 s and until the text
                // is Idle before the next page.
                case IntroState.state5:
                    timer = 1f;

                    SetMessage(MessageState.Msg1, 0f);
                    introState = IntroState.state6;
                    break;

                case IntroState.state6:
                    timer -= (float)ElapsedGameTime.TotalSeconds;
                    if (timer < 0 && textState == TextState.Idle)
                    {
                        SetMessage(MessageState.Msg2, 0f);

                        introState = IntroState.state7;
                        timer = 1f;
                    }
                    break;

                case IntroState.state7:
                    timer -= (float)ElapsedGameTime.TotalSeconds;
                    if (timer < 0 && textState == TextState.Idle)
                    {
                        SetMessage(MessageState.Msg3, 0f);

                        introState = IntroState.state8;
                        timer = 1f;
                    }
                    break;

                // After page 3 the slot 0 enemy walks "vill_path", and a 2 s timer starts.
                case IntroState.state8:
                    timer -= (float)ElapsedGameTime.TotalSeconds;
                    if (timer < 0 && textState == TextState.Idle)
                    {
                        ZombieThread.SafeNav = false;
                        timer = 2f;
                        zombieSpawner[0].Action(TriggerAction.TriggerCommand.MoveTo, "vill_path");
                        introState = IntroState.state9;
                        
                    }
                    break;


                case IntroState.state9:
                                       

                    // Sets off an explosion at "bosstarget2" and fixes the wraith's start and end
                    // points. It kills the slot 0 enemy and has the summoners play "summon" with
                    // staggered weapon delays while attacking the boss spawner.
                    timer -= (float)ElapsedGameTime.TotalSeconds;
                    if (timer < 0)
                    {
                        ZombieThread.SafeNav = false;

                        InfoTarget target = (InfoTarget)gameMgr.GetEntity("bosstarget2");
                        gameMgr.ParticleMgr.AddLargeFireBallExplosion(target.Position);
                        ghostStart = target.Position;
                        aimAlpha = 0f;

                        bossPosition = zombiePlayers[1].Position + Vector3.Up * 70;

                        zombieSpawner[0].Action(TriggerAction.TriggerCommand.Die, null);

                        zombiePlayers[2].SetAnimation("summon", false);
                        zombiePlayers[3].SetAnimation("summon", false);
                        zombiePlayers[4].SetAnimation("summon", false);
                        zombiePlayers[5].SetAnimation("summon", false);
                        zombiePlayers[6].SetAnimation("summon", false);
                        zombiePlayers[7].SetAnimation("summon", false);


                        zombiePlayers[2].SetWeaponDelay(0.1f);
                        zombiePlayers[3].SetWeaponDelay(0.15f);
                        zombiePlayers[4].SetWeaponDelay(0.2f);
                        zombiePlayers[5].SetWeaponDelay(0.25f);
                        zombiePlayers[6].SetWeaponDelay(0.3f);
                        zombiePlayers[7].SetWeaponDelay(0.2f);

                        zombieSpawner[2].Action(TriggerAction.TriggerCommand.Attack, "spawner0");
                        zombieSpawner[3].Action(TriggerAction.TriggerCommand.Attack, "spawner0");
                        zombieSpawner[4].Action(TriggerAction.TriggerCommand.Attack, "spawner0");
                        zombieSpawner[5].Action(TriggerAction.TriggerCommand.Attack, "spawner0");
                        zombieSpawner[6].Action(TriggerAction.TriggerCommand.Attack, "spawner0");
                        zombieSpawner[7].Action(TriggerAction.TriggerCommand.Attack, "spawner0");
                        

                        // This 4 s timer is not counted by state20. It is used by state10 as the
                        // length of the wraith's travel.
                        timer = 4f;
                        introState = IntroState.state20;
                    }

                    break;


                // Raises the quad opacity at 1 per second up to 0.75, then starts the fire loop
                // unless it is already playing.
                case IntroState.state20:
                    aimAlpha += (float)ElapsedGameTime.TotalSeconds;

                    if (aimAlpha > 0.75f)
                    {
                        aimAlpha = 0.75f;
                        introState = IntroState.state10;

                        if (fireSoundInstanceId < 0)
                        {
                            fireSoundInstanceId = SoundManager.Play(gameMgr, fireSoundId);
                        }

                    }
                    break;


                case IntroState.state10:


                    aimAlpha = 0.75f;
                    timer -= (float)ElapsedGameTime.TotalSeconds;
                    // timer / 4 falls from 1 to 0, so the ghost travels from ghostStart to
                    // bossPosition. With timer = 3 the fraction is 0.75, which puts it a quarter
                    // of the way along.
                    ghostPosition = Vector3.Lerp(bossPosition, ghostStart, timer / 4);

                    SetParticle();
                    


                    // When travel ends, this hides the quad with a zero position and clears the
                    // summoners' attack target. It plays "endsummon" and stops the fire loop.
                    if (timer < 0f)
                    {
                        timer = 2f;
                        introState = IntroState.state11;

                        aimAlpha = 0f;
                        ghostPosition = Vector3.Zero;

                        zombieSpawner[2].Action(TriggerAction.TriggerCommand.Attack, null);
                        zombieSpawner[3].Action(TriggerAction.TriggerCommand.Attack, null);
                        zombieSpawner[4].Action(TriggerAction.TriggerCommand.Attack, null);
                        zombieSpawner[5].Action(TriggerAction.TriggerCommand.Attack, null);
                        zombieSpawner[6].Action(TriggerAction.TriggerCommand.Attack, null);
                        zombieSpawner[7].Action(TriggerAction.TriggerCommand.Attack, null);

                        zombiePlayers[2].SetAnimation("endsummon", false);
                        zombiePlayers[3].SetAnimation("endsummon", false);
                        zombiePlayers[4].SetAnimation("endsummon", false);
                        zombiePlayers[5].SetAnimation("endsummon", false);
                        zombiePlayers[6].SetAnimation("endsummon", false);
                        zombiePlayers[7].SetAnimation("endsummon", false);

                        if (fireSoundInstanceId >= 0 && SoundManager.Stop(gameMgr, fireSoundId, fireSoundInstanceId))
                        {
                            fireSoundInstanceId = -1;
                        }

                    }
                    break;

                // Shows page 4 after 2 s.
                case IntroState.state11:
                    timer -= (float)ElapsedGameTime.TotalSeconds;

                    if (timer < 0f)
                    {
                        SetMessage(MessageState.Msg4, 0f);
                        introState = IntroState.state12;
                        timer = 3f;
                    }

                    break;

                case IntroState.state12:

                    timer -= (float)ElapsedGameTime.TotalSeconds;

                    // After 3 s and once page 4 is Idle, the boss moves to "col_path14".
                    if (timer < 0 && textState == TextState.Idle)
                    {
                        zombieSpawner[1].Action(TriggerAction.TriggerCommand.MoveTo, "col_path14");
                        introState = IntroState.state13;
                        timer = 3f;
                    }
                    break;

                case IntroState.state13:
                    timer -= (float)ElapsedGameTime.TotalSeconds;

                    // After 3 s the summoners teleport to their "t" targets, then an 8 s wait
                    // follows.
                    if (timer < 0f)
                    {
                        zombieSpawner[2].Action(TriggerAction.TriggerCommand.Teleport, "spawnerw1t");
                        zombieSpawner[3].Action(TriggerAction.TriggerCommand.Teleport, "spawnerw2t");
                        zombieSpawner[4].Action(TriggerAction.TriggerCommand.Teleport, "spawnerw3t");
                        zombieSpawner[5].Action(TriggerAction.TriggerCommand.Teleport, "spawnerw4t");
                        zombieSpawner[6].Action(TriggerAction.TriggerCommand.Teleport, "spawnerw5t");
                        zombieSpawner[7].Action(TriggerAction.TriggerCommand.Teleport, "spawnerw6t");

                        timer = 8f;
                        introState = IntroState.state14;
                    }
                    break;

                case IntroState.state14:
                    timer -= (float)ElapsedGameTime.TotalSeconds;

                    if (timer < 0f)
                    {
                        introState = IntroState.state15;
                    }
                    break;

                // Steps the camera toward a point 10 units above the player. The next state is the
                // fade-out, or state12 when the camera is within 20 units (400 squared).
                case IntroState.state15:
                    {
                        Vector3 target = gameMgr.player[0].Position + Vector3.Up*10;

                        bool finish = MergeCamera(ElapsedGameTime, cameraView, target);
                                              
                        introState = IntroState.state16;

                        if (Vector3.DistanceSquared(cameraView.Position, target) < 20*20)
                        {
                            introState = IntroState.state12;
                        }


                        break;
                    }

                // Fades to black, then calls Disable, leaving FadeAmount at 1.
                case IntroState.state16:
                    gameMgr.Game.FadeAmount += (float)ElapsedGameTime.TotalSeconds * 5;
                    if (gameMgr.Game.FadeAmount >= 1)
                    {
                        Disable();
                        gameMgr.Game.FadeAmount = 1f;

                    }
                    break;

               
            }

            // Runs after the state machine, so a page set this frame starts updating in the same
            // frame.
            if (messageState != MessageState.Idle)
            {
                UpdateMessage(ElapsedGameTime, messageCount, false);
            }
        }


        /// <summary>
        /// Draws the dialogue unless GameSettings.VideoMode is set, then draws the wraith while it
        /// has a position and some opacity.
        /// </summary>
        public override void DrawTransparent(Camera camera, GameTime gameTime, float fontscale)
        {
            MenuBase menuBase = gameMgr.Game.menuBase;

            float textFontScale = 0.8f;

            if (!GameSettings.VideoMode)
            {
                DrawMessage(spriteBatch, gameTime.ElapsedGameTime, Message(messageState), textFontScale, menuBase, lineCount, drawContinue);
            }

            if (ghostPosition != Vector3.Zero && aimAlpha > 0.0f)
            {
                // cross2 is a horizontal unit vector at right angles to the camera-to-ghost
                // direction. Offsetting ±20 along it and ±20 up gives a 40 by 40 square that turns
                // to face the camera around the vertical axis.
                Vector3 cross = camera.CameraPosition - ghostPosition;
                Vector3 cross2 = Vector3.Cross(Vector3.Up, cross);
                cross2.Normalize();

                aimQuad.SetAlpha(aimAlpha);


                locRect[0] = locRect[2] = ghostPosition - Vector3.Up * 20;
                locRect[1] = locRect[3] = ghostPosition + Vector3.Up * 20;

                locRect[0] -= cross2*20;
                locRect[1] -= cross2 * 20;

                locRect[2] += cross2 * 20;
                locRect[3] += cross2 * 20;

                aimQuad.Draw(camera, locRect, 0, 0f, Vector3.Up);


            }
        }

    }
}
