/*
 * Runs an enemy's lightning beam as a cycle of aiming, a short warm-up and a one-second discharge,
 * advanced once per frame by Update. While idle, lightningDelay counts down and the aim point
 * follows the player. In the last 0.2 seconds, with the player within 1000 units, the aim turns
 * only at a limited rate; at zero the beam fires and the arc sound starts. While firing,
 * lightningTarget keeps sweeping toward the player, is cut short by level collision, and damages a
 * player model it hits. LoadContent must run before Update, because it creates the bolts and
 * stores the GameMgr that Update and AddLight use.
 */
#region Using Statements

using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;


#endregion

namespace Abducted
{
    class LightningAttack : BaseAttack
    {
        /// <summary>
        /// Range in world units. GetNewDirection uses it as the reference for turn rate, and the
        /// arc sound uses it as the maximum distance for volume.
        /// </summary>
        public const float maxDistance = 1200;


        // Lightning vars
        float lightningGlow = 0;
        /// <summary>
        /// One bolt per split-screen player, both given the same endpoints each frame; Draw picks
        /// the bolt by player index.
        /// </summary>
        LightningBolt[] bolt = new LightningBolt[2];
        /// <summary>
        /// A single point light reused every frame; AddLight fades its intensity in and out instead
        /// of switching it on and off.
        /// </summary>
        GameMgr.LightEntity light = new GameMgr.LightEntity();
        /// <summary>
        /// The beam's current aim point, kept between frames so GetNewDirection can turn it
        /// gradually.
        /// </summary>
        Vector3 lightningTarget;
        float lightningLength;
        float lightningParticleTime = 0;

        GameMgr gameMgr;
        bool drawBolt = false;

        /// <summary>
        /// Declared with new, so it hides the base Reset and runs only when called through a
        /// LightningAttack reference. Clearing both timers lets the next idle update fire at once
        /// if the player is in range.
        /// </summary>
        public new void Reset(GameMgr gameMgr)
        {
            lightningTime = 0;
            lightningDelay = 0;
            // The instance id is cleared only when SoundManager.Stop reports success, so a later
            // Reset or Deactivate tries to stop the sound again.
            if (arcSoundInstanceId >= 0)
            {
                if (SoundManager.Stop(gameMgr, arcSoundId, arcSoundInstanceId))
                    arcSoundInstanceId = -1;
            }
        }

        public void Deactivate(GameMgr gameMgr)
        {
            if (arcSoundInstanceId >= 0)
            {
                if (SoundManager.Stop(gameMgr, arcSoundId, arcSoundInstanceId))
                    arcSoundInstanceId = -1;
            }
        }

        /// <summary>
        /// Seconds left in the current discharge; any positive value means the beam is firing, as
        /// isShooting reports.
        /// </summary>
        float lightningTime = 0.0f;
        /// <summary>
        /// Seconds left before the next discharge, counted down only while the beam is not firing.
        /// </summary>
        float lightningDelay = 0.0f;

        int arcSoundId = -1;
        /// <summary>
        /// -1 means no arc sound instance is known to be playing.
        /// </summary>
        int arcSoundInstanceId = -1;

        public bool isShooting
        {
            get
            {
                return lightningTime > 0.0f;
            }
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphics, GameMgr gameMgr)
        {
            LightningDescriptor lightningDesc = LightningDescriptor.ThickBolt2;
            lightningDesc.ExteriorColor = Color.Crimson;

            bolt[0] = new LightningBolt(graphics, content, new Vector3(-12, -10, 0), new Vector3(12, -10, 0), lightningDesc);
            bolt[1] = new LightningBolt(graphics, content, new Vector3(-12, -10, 0), new Vector3(12, -10, 0), lightningDesc);

            arcSoundId = SoundManager.AddSound(content, @"Sounds/earcing", false);

            // Seconds between discharges, copied into lightningDelay by OnInit and again whenever
            // a discharge ends.
            ShotDelay = 4.0f;
            this.gameMgr = gameMgr;
        }

        public override void OnInit()
        {
            lightningDelay = ShotDelay;
        }

        public override void OnStart(Vector3 p1, Vector3 p2)
        {
        }

        public override void OnStop()
        {
            lightningGlow = 0;
        }

        /// <summary>
        /// Turns OldTarget toward DesiredTarget around start in the horizontal XZ plane, faster the
        /// closer the target is. The limit is Pi/10 rad/s scaled by 1 - desiredDistance/distance,
        /// so a target 600 of 1200 units away allows Pi/20 ≈ 0.157 rad/s, about 0.0026 rad per
        /// frame at 60 fps. The result sits at the desired distance from start and takes
        /// DesiredTarget's Y.
        /// </summary>
        public Vector3 GetNewDirection(Vector3 start, Vector3 OldTarget, Vector3 DesiredTarget, float elapsed, float distance)
        {
            // Compute angles
            Vector3 oldDirection = OldTarget - start;
            Vector3 newDirection = DesiredTarget - start;

            float noldrot = (float)Math.Atan2((double)oldDirection.Z, (double)oldDirection.X);
            float newrot = (float)Math.Atan2((double)newDirection.Z, (double)newDirection.X);

            // The signed heading difference is wrapped by CollisionModel.WrapAngle before it is
            // compared with the turn limit.
            float delta = CollisionModel.WrapAngle(newrot - noldrot);
            float desiredDistance = Vector3.Distance(start, DesiredTarget);

            // Scalar that tells us how powerful our correction factor should be.
            // Far distance is less powerful than nearby positions
            float multiplier = 0;
            // Beyond the range, or with a zero range, the multiplier is zero, which also avoids
            // dividing by zero. The turn limit is then zero, so the heading stays put and only the
            // length changes.
            if (desiredDistance > distance || distance == 0)
                multiplier = 0;
            else
                multiplier = (1 - desiredDistance / distance);

            float maxDeltaRadians = MathHelper.Pi * multiplier / 10;

            // If the change is within our maximum bounds, allow direct assignment
            Vector3 newvec = new Vector3();
            if (Math.Abs(delta) < maxDeltaRadians * elapsed)
            {
                return DesiredTarget;
            }
            else // Otherwise, crank it down to within range and build a new vector.
            {
                delta = MathHelper.Clamp(delta, -maxDeltaRadians * elapsed, maxDeltaRadians * elapsed);
                noldrot = noldrot + delta;       // the desiredDirection angle

                newvec.Z = (float)Math.Sin(noldrot);
                newvec.X = (float)Math.Cos(noldrot);
                newvec.Y = 0;
            }
            // Only the clamped branch reaches this point. Scaling the unit heading makes the beam
            // length follow the player's distance even while the heading lags behind.
            newvec *= desiredDistance;
            OldTarget = start + newvec;
            OldTarget.Y = DesiredTarget.Y;
            return OldTarget;
        }

        /// <summary>
        /// Reports ready while firing, or during the last half second before the next discharge.
        /// </summary>
        public override bool CanFire
        {
            get
            {
                if (lightningTime > 0)
                    return true;
                if (lightningDelay <= 0.5f)
                    return true;
                return false;
            }
        }

 
        /// <summary>
        /// Advances the attack by one frame and returns true only on the frame a discharge ends.
        /// start is the beam origin and playerPosition the point being aimed at. camera needs one
        /// entry for each player whose bolt is updated.
        /// </summary>
        public bool Update(EnemyZombie zombie, Camera[] camera, bool enabled,
            Vector3 start, Vector3 playerPosition, TimeSpan ElapsedGameTime)
        {
            bool retVal = false;
            bool lit = false;
            float elapsed = (float)ElapsedGameTime.TotalSeconds;
            // spriteTime limits particle spawns in both branches to at most one batch every 0.1
            // seconds.
            spriteTime -= elapsed;
            // Disabling cancels any discharge and raises the delay to at least 0.5 s, so
            // re-enabling can't skip the warm-up. The idle branch below still runs on this frame.
            if (!enabled)
            {
                lightningTime = 0;
                if (lightningDelay < 0.5f)
                    lightningDelay = 0.5f;
            }

            if (lightningTime > 0)
            {
                // We currently shooting, so lets update the current beam.
                lightningTime -= elapsed;
                // Glow rises by 0.1 per call, not per second, and reaches its 0.8 cap after eight
                // frames.
                lightningGlow += 0.1f;
                if (lightningGlow > 0.8f)
                    lightningGlow = 0.8f;
                if (lightningLength < 6000 )
                        lightningLength += 100;
                Vector3 desiredVector = (playerPosition - start);
                // The beam sweeps toward the player at the limited turn rate instead of snapping
                // onto them.
                lightningTarget = GetNewDirection(start, lightningTarget, playerPosition, elapsed, maxDistance);
                    bolt[0].Source = bolt[1].Source = start;

                // Lightning was passing through walls, so we added a collision check here.
                Plane source;
                Vector3 insertPoint;
                CollisionModel model;
                BSPLoader.Level.CollisionModel colEntity;
                // Tests the segment from start to the swept target for a collision. When nothing
                // is hit, the beam ends at the target.
                CollisionRoutines.CollisionType collisionType = gameMgr.GetShotIntersect(false, 0, start,
                    lightningTarget, out source, out insertPoint, out model, out colEntity);
                if (collisionType == CollisionRoutines.CollisionType.None)
                    insertPoint = lightningTarget;
                else if (collisionType == CollisionRoutines.CollisionType.Player && model != null)
                {
                    // On a player hit, the beam ends at the model's position lowered by 15 units.
                    insertPoint = model.Position;
                    insertPoint.Y -= 15;
                    lightningParticleTime -= (float)ElapsedGameTime.TotalSeconds;
                    // Damage is applied every 0.15 s while the beam stays on the player: 15 within
                    // 1000 units, and 7 beyond that because the halving is integer division.
                    if (lightningParticleTime < 0)
                    {
                        lightningParticleTime = 0.15f;
                        int killWeaponEnemyType = 15;
                        if (Vector3.DistanceSquared(insertPoint, start) > 1000 * 1000)
                            killWeaponEnemyType /= 2;
                        model.weaponsFire(Vector3.Zero, killWeaponEnemyType, false, insertPoint,
                            WeaponBase.AttackType.Beam, start);
                    }
                }

                    bolt[0].Destination = bolt[1].Destination = insertPoint;
                    lightningLength = Vector3.Distance(insertPoint, start);
                    bolt[0].LightningDescriptor.JitterDecayRate = bolt[1].LightningDescriptor.JitterDecayRate = 1.5f;
                    bolt[0].Update(ElapsedGameTime, camera[0]);
                    // bolt[1] is updated only when a second player is enabled, using that player's
                    // camera.
                    if (GameSettings.PlayerCount > 0 && AbductedGame.playerInfo[1].playerEnabled)
                        bolt[1].Update(ElapsedGameTime, camera[1]);
                if (spriteTime < 0)
                {
                    gameMgr.ParticleMgr.AddLightning(start, 1);
                    gameMgr.ParticleMgr.AddLightning(insertPoint, 1);
                    spriteTime = 0.1f;
                }

                // When the discharge runs out, the cooldown restarts at ShotDelay and the glow
                // resets; retVal tells the caller the discharge is over.
                if (lightningTime <= 0 )
                {
                    // Needs to wait before shooting again if still active
                    lightningDelay = ShotDelay;
                    lightningGlow = 0;
                    // Lightning is dead
                    retVal = true;
                }
                drawBolt = true;
                lit = true;
            }
            else
            { // otherwise update our aim
                // In the idle branch the delay counts down, and exactly one of the three cases
                // below applies.
                lightningDelay -= (float)elapsed;
                // Not yet ready, out of the 1000-unit range, or disabled: the aim snaps to the
                // player each frame, so the later sweep starts on target.
                if (!enabled ||lightningDelay > 0.2f || Vector3.Distance(playerPosition, start) > 1000 )
                {
                    // We are adjusting our aim, but we aren't just most ready to fire.
                    // We keep updating our target to account for player movement.
                    lightningTarget = playerPosition;
                }
                else if (lightningDelay <= 0 && Vector3.Distance(playerPosition, start) <= 1000)
                {
                    lightningTime = 1.0f;
                    float volume = SoundManager.Volume(playerPosition, start, 100, LightningAttack.maxDistance);
                    arcSoundInstanceId = SoundManager.Play(gameMgr, arcSoundId, volume);
                    if (spriteTime < 0)
                    {
                        gameMgr.ParticleMgr.AddLightning(start, 1);
                        spriteTime = 0.1f;
                    }
                }
                else
                {
                    Vector3 direction = playerPosition - new Vector3(0, 20, 0) - start;
                    // The final 0.2 s warm-up in range: the aim turns only at the limited rate,
                    // while particles and the light show the charge.
                    lightningTarget = GetNewDirection(start, lightningTarget, playerPosition, elapsed, maxDistance);
                    if (spriteTime < 0)
                    {
                        gameMgr.ParticleMgr.AddLightning(start, 1);
                        spriteTime = 0.1f;
                    }
                    lit = true;
                }
                drawBolt = false;
            }

            // The light keeps updating after lit turns false, so it fades out rather than
            // vanishing.
            if (lit || light.intensity > 0)
            {
                AddLight(start, lit, elapsed);
            }

            return retVal;
        }

        float spriteTime = 0;

        /// <summary>
        /// Moves the intensity up or down by 2 per second and clamps it to 0..1.5, so it reaches
        /// full strength 0.75 s after starting from zero. It is passed to gameMgr.Level on every
        /// call while still positive.
        /// </summary>
        public void AddLight(Vector3 start, bool enabled, float elapsed)
        {
            if (!enabled)
                light.intensity -= elapsed * 2;
            else
                light.intensity += elapsed * 2;
            light.intensity = MathHelper.Clamp(light.intensity, 0, 1.5f);
            if (light.intensity > 0)
            {
                light.position = start;
                light.falloff = 100;
                light.color = Color.LightBlue;
                light.type = LightType.Point;
                gameMgr.Level.AddLight(light);
            }

        }


        /// <summary>
        /// Draws only during a discharge, as flagged by the last Update.
        /// </summary>
        public void Draw(int playerIndex, Camera camera, GameTime gameTime)
        {
            if ( drawBolt )
                bolt[playerIndex].Draw(gameTime, lightningGlow, Matrix.Identity, camera.View, camera.Projection);
        }

    }
}
