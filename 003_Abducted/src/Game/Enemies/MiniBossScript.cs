/*
 * Runs a one-time mini boss scene as a scripted sequence. Enable starts it only while Triggered is
 * still false. The checkpoint methods save and restore that flag, so whether the scene plays again
 * after a restore depends on when the checkpoint was taken. Update then steps through three
 * states. It fades to black in 0.2 s while holding the player idle, spawns the boss at full black,
 * fades back in over 0.2 s, releases the player and disables itself.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using static BSPLoader.Level;

namespace Abducted
{
    /// <summary>
    /// The mini boss scene: fades out, brings the mini boss in at the spawn point the entity names
    /// ("m_iszEntity") while the player stands still, fades back in and hands over to the fight.
    /// </summary>
    class MiniBossScript : ScriptedSequence
    {
        enum SceneState
        {
            FadeOut,
            FadeIn,
            Done
        }

        /// <summary>
        /// It starts as Done, so Update changes nothing until Enable sets FadeOut.
        /// </summary>
        SceneState sceneState = SceneState.Done;
        string spawnerName;
        /// <summary>
        /// The value of Triggered at the last checkpoint.
        /// </summary>
        bool savedTriggered;

        public MiniBossScript(GameMgr gameMgr, ContentManager content, GraphicsDevice graphics, Entity entity)
            : base(gameMgr, entity)
        {
            // Keys are compared in lower case, so any casing matches. The first value of the key
            // is used.
            foreach (string key in entity.keyvalues.Keys)
            {
                if (key.ToLower() == "m_iszentity")
                    spawnerName = entity.keyvalues[key][0];
            }
            // Registered under its name so checkpoint saves and restores reach this script.
            gameMgr.CheckPointEntities.Add(name, this);
        }

        public override void SetCheckPoint()
        {
            savedTriggered = Triggered;
        }

        public override void RestoreCheckPoint()
        {
            // A restore stops a scene that is running and puts back the flag saved at the
            // checkpoint.
            Enabled = false;
            Triggered = savedTriggered;
        }

        public override ScriptCheckPointData GetCheckPoint()
        {
            return new ScriptCheckPointData(name, false, savedTriggered);
        }

        public override void SetCheckPoint(ScriptCheckPointData checkPoint)
        {
            Triggered = savedTriggered = checkPoint.Triggered;
        }

        public override void Enable()
        {
            // The Triggered check makes the scene one-shot: a second Enable returns at once, even
            // after the scene ends.
            if (Enabled || Triggered)
                return;
            base.Enable();
            Triggered = true;
            sceneState = SceneState.FadeOut;
        }

        public override void Update(TimeSpan ElapsedGameTime)
        {
            base.Update(ElapsedGameTime);
            float elapsed = (float)ElapsedGameTime.TotalSeconds;

            switch (sceneState)
            {
                case SceneState.FadeOut:
                    // The player is forced idle on every fade-out frame, so it cannot move while
                    // the screen darkens.
                    gameMgr.player[0].SetPlayerAction(PlayerModel.PlayerAction.Idle, 0, false);
                    // At 5 per second, FadeAmount goes from 0 to 1 in 0.2 s.
                    gameMgr.Game.FadeAmount += elapsed * 5f;
                    if (gameMgr.Game.FadeAmount >= 1f)
                    {
                        gameMgr.Game.FadeAmount = 1f;
                        ((EnemySpawnPoint)gameMgr.GetEntity(spawnerName)).Action(TriggerAction.TriggerCommand.Spawn, null);
                        sceneState = SceneState.FadeIn;
                    }
                    break;
                case SceneState.FadeIn:
                    gameMgr.Game.FadeAmount -= elapsed * 5f;
                    if (gameMgr.Game.FadeAmount <= 0f)
                    {
                        gameMgr.Game.FadeAmount = 0f;
                        // The player's action is released only once the screen is fully clear.
                        gameMgr.player[0].ClearPlayerAction();
                        sceneState = SceneState.Done;
                        Enabled = false;
                    }
                    break;
            }
        }
    }
}
