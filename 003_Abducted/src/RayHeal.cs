/*
 * Drives a healing beam that one zombie fires at another, the patient. When rayDelay expires and
 * the patient is within 2000 units, a 0.25-second charge shows a sprite at the start point. A
 * one-second beam follows and heals the patient whenever the shot test reports an enemy hit; the
 * next cycle waits ShotDelay counted from the start of the charge. A point light fades in and out
 * at the start point during the charge. Update publishes the beam endpoints under a lock, and Draw
 * reads them to render a camera-facing textured quad.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using BSPLoader;
namespace Abducted
{
        class RayHeal : BaseAttack
        {
            /// <summary>
            /// Countdown in seconds to the next readiness check. It is set to ShotDelay when a
            /// charge starts, and to 0.5 or at least 1 when firing is blocked.
            /// </summary>
            float rayDelay = 1.0f; //time before next shot

            int rayshotSpriteIndex = -1; //The index used to hopefully update the position of the sprite on the crystal gun.
            int[] spriteIndicies = new int[1]; //The index used to update the particle

            public bool isShooting //used to tell the ice girl to hold off on her shots till we're done, so she doesnt crush us.
            {
                get { return (rayTime > 0 || rayShotTime > 0); }
            }
            float rayTime; //used before we start the shot.
            float rayShotTime; //used when we're currently shooting.

            GameMgr.LightEntity light = new GameMgr.LightEntity();
            GameMgr gameMgr;
            Particle3D.EmitterCollection hitSpriteEmitter;
            float rayParticleTime;
            int fireSoundId;
            int fireSoundInstanceId = -1;

            AimQuad aimQuad;
            float texOffset;

            Vector3[] shotRect = new Vector3[4];

            float maxDistance = 2000;

            public bool CanSee;

            float spriteTime;
            Vector3 rayTarget;

            /// <summary>
            /// Used as a backup to reset the weapon if for some reason the player dies while we are firing.
            /// </summary>
            public void Reset(GameMgr gameMgr)
            {
                // The instance id is cleared only when Stop succeeds, so a failed stop is tried
                // again on a later call.
                if (fireSoundInstanceId >= 0)
                {
                    if (SoundManager.Stop(gameMgr, fireSoundId, fireSoundInstanceId))
                        fireSoundInstanceId = -1;
                }

                // With rayDelay at 1, the next readiness check comes one second after the reset.
                rayTime = 0;
                rayDelay = 1.0f;
                rayShotTime = 0;
            }

            public void Deactivate(GameMgr gameMgr)
            {
                if (fireSoundInstanceId >= 0)
                {
                    if (SoundManager.Stop(gameMgr, fireSoundId, fireSoundInstanceId))
                        fireSoundInstanceId = -1;
                }

                // Draw returns early while this flag is false, so the beam disappears on the next
                // frame.
                drawBolt = false;
            }

            public override void LoadContent(ContentManager content, GraphicsDevice graphics, GameMgr gameMgr)
            {
                this.gameMgr=gameMgr;

                fireSoundId = SoundManager.AddSound(content, "Sounds/newbeam7", true);

                aimQuad = new AimQuad(graphics);
                aimQuad.LoadContent("particles/spiderbeam",content,"effects/basicdiffuse");

                // Five seconds between charge starts, which includes the 0.25-second charge and
                // the one-second beam.
                ShotDelay = 5.0f;
                // Emitter for the charge sprite, which Update creates once per charge and then
                // moves along with the start point.
                hitSpriteEmitter = gameMgr.ParticleMgr.AllocateEmitter("plasmaHitSprite");

            }
            int[] fireballShotIndicies = new int[10];

            public override void OnInit()
            {

            }

            #region Start/Stop
            Vector3[] drawLocation = new Vector3[2];

            public override void OnStart(Vector3 start, Vector3 direction)
            {

            }

            public override void OnStop()
            {

                if (fireSoundInstanceId >= 0)
                {
                    if (SoundManager.Stop(gameMgr, fireSoundId, fireSoundInstanceId))
                        fireSoundInstanceId = -1;
                }
            }
            #endregion

            
            #region prediction
            /// <summary>
            /// Use when you want the player to have a direction, after that, this takes over to smooth updates.
            /// </summary>
            public void SetNewDirection(Vector3 DesiredTarget)
            {
                // Filling every slot makes GetNewDirection return this target right away, rather
                // than an older sample.
                for (int i = 0; i < targetList.Length; i++)
                {
                    targetList[i] = DesiredTarget;
                }
                targetIndex = 0;
                targetTime = 0;

            }

            Vector3[] targetList = new Vector3[10];
            int targetIndex = 0;
            float targetTime = 0;
            /// <summary>
            /// This is used to smooth out the player automatic calculation. It's set to every .1 seconds, unless SetNewDirection is used to reset the list.
            /// </summary>
            public Vector3 GetNewDirection(Vector3 start, Vector3 OldTarget, Vector3 DesiredTarget, float elapsed, float distance)
            {
                // Ring buffer of ten samples, one taken every 0.1 seconds. After writing slot i
                // the index moves to i+1, which holds the oldest sample, so the result lags
                // DesiredTarget by about one second (10 × 0.1). Between samples the same slot is
                // returned.
                targetTime -= elapsed;
                if (targetTime < 0)
                {
                    targetTime += .1f;
                    targetList[targetIndex] = DesiredTarget;

                    targetIndex++;
                    if (targetIndex >= targetList.Length)
                        targetIndex = 0;
                }

                return targetList[targetIndex];

            }

            #endregion
            #region update

            public override bool CanFire
            {
                get
                {
                    // Firing counts as possible during a charge or a beam, and from half a second
                    // before the next readiness check.
                    if (rayTime > 0 || rayShotTime > 0)
                        return true;

                    if (rayDelay <= .5f)
                        return true;

                    return false;
                }
            }

            bool drawBolt = false;
            /// <summary>
            /// Advances the cycle by one frame and returns true only on the frame the beam ends.
            /// enabled false cancels a running beam and holds the next check at least one second
            /// away.
            /// </summary>
            public bool Update(EnemyZombie zombie, bool enabled,Vector3 start, EnemyZombie patient,Vector3 targetPosition, Vector3 playerPosition, TimeSpan ElapsedGameTime)
            {
                bool canMove = false;
                bool drawRay = false;
                Vector3 renderStart = Vector3.Zero;
                Vector3 renderEnd = Vector3.Zero;

                float elapsed = (float)ElapsedGameTime.TotalSeconds;
                rayDelay -= elapsed;

                bool drawLight = false;
                // Taken from the patient's root bone each frame, so the beam follows the patient's
                // animation. The ready branch below briefly replaces it.
                rayTarget = patient.AnimationPlayer.WorldTransforms[0].Translation;
                // A pending charge is not cleared here, but it cannot advance while disabled,
                // because its branch requires enabled.
                if (enabled == false)
                {
                    rayTime = 0;
                    if (rayDelay < 1f)
                        rayDelay = 1f;
                    if (fireSoundInstanceId >= 0)
                        if (SoundManager.Stop(gameMgr, fireSoundId, fireSoundInstanceId))
                            fireSoundInstanceId = -1;
                }

                #region shot fire phase
                if (rayTime > 0 && enabled != false)//Yes, we are shooting!
                {
                    rayTime -= elapsed;
                    drawRay = true;
                    //do bolt
                    Plane plane;
                    Vector3 position;
                    CollisionModel collide;
                    BSPLoader.Level.CollisionModel collidePatch;
                    // Tests the segment from start to the patient. With no hit the end point is
                    // the patient; with an enemy hit, healing is applied; any other hit gives no
                    // healing.
                    CollisionRoutines.CollisionType collision = gameMgr.GetShotIntersect(true, 0, start, rayTarget, out plane, out position, out collide, out collidePatch);

                    if (collision == CollisionRoutines.CollisionType.None)
                    {
                        position = rayTarget;
                    }
                    else if (collision == CollisionRoutines.CollisionType.Enemy)
                    {
                        position = patient.Position;
                        // Heals 15 every 0.15 seconds, which gives about six or seven ticks over a
                        // one-second beam.
                        rayParticleTime -= (float)ElapsedGameTime.TotalSeconds;
                        if (rayParticleTime < 0)
                        {
                            rayParticleTime = .15f;
                            int DeadDamage = 0;
                                DeadDamage = 15;
                            patient.Heal(DeadDamage, position);
                            gameMgr.ParticleMgr.AddHealthSprite(patient.Position + new Vector3(0, 10f, 0));
                        }
                    }

                        // Every 0.2 seconds, adds shot, plasma, explosion and heal sprites at both
                        // ends so the beam looks active.
                        spriteTime -= (float)ElapsedGameTime.TotalSeconds;
                        if (spriteTime < 0)//Ok add a sprite so the plasma looks like it's moving.
                        {

                            gameMgr.ParticleMgr.AddFireballShotSprite(start, fireballShotIndicies);

                            gameMgr.ParticleMgr.AddSJPlasma(start);

                            gameMgr.ParticleMgr.AddSJPlasma(rayTarget);

                            gameMgr.ParticleMgr.AddGreenExplosion(rayTarget, Vector3.Zero, 0);

                            gameMgr.ParticleMgr.AddHealSprite(rayTarget);
                            spriteTime += .2f;
                        }

                    renderStart = start;
                    renderEnd = rayTarget;

                    // canMove is true only on this frame, when the beam time runs out; the looping
                    // sound is stopped at the same moment.
                    if (rayTime <= 0)
                    {
                        //Should we wait until it's done?
                        canMove = true;
                        drawRay = false;
                        if (fireSoundInstanceId >= 0)
                            if (SoundManager.Stop(gameMgr, fireSoundId, fireSoundInstanceId))
                                fireSoundInstanceId = -1;
                    }
                #endregion
                }
                else if (rayShotTime > 0 && enabled != false)//We need to wait a little to make it fire.
                {
                    #region preshot time

                    rayShotTime -= elapsed;
                    drawRay = false;


                    // The charge sprite is created once, with its index kept in
                    // rayshotSpriteIndex, and moved to start on later frames.
                    if (rayshotSpriteIndex == -1)
                    {
                        hitSpriteEmitter.AddParticles(System.TimeSpan.Zero, start, Vector3.Zero, Vector3.Zero, spriteIndicies);
                        rayshotSpriteIndex = spriteIndicies[0];
                    }
                    else
                    {
                        spriteIndicies[0] = rayshotSpriteIndex;
                        hitSpriteEmitter.UpdatePosition(spriteIndicies, start, Vector3.Up);
                    }

                    spriteTime -= (float)ElapsedGameTime.TotalSeconds;
                    if (spriteTime < 0)//Ok add a sprite so the plasma looks like it's moving.
                    {

                        gameMgr.ParticleMgr.AddFireballShotSprite(start, fireballShotIndicies);

                        gameMgr.ParticleMgr.AddSJPlasma(start);

                        gameMgr.ParticleMgr.AddSJPlasma(rayTarget);

                        gameMgr.ParticleMgr.AddHealSprite(rayTarget);
                        spriteTime += .2f;
                    }
                    // At the end of the charge the one-second beam begins. The looping sound plays
                    // at a volume based on the distance between start and the player, with 100 and
                    // 1200 passed as range values, and is not started twice.
                    if (rayShotTime <= 0)//Ok we're... really gonna shot maybe?
                    {

                        if (enabled)
                        {
                            rayTime = 1f;//once our player has been identified, begin the shot.
                            Vector3 direction = (rayTarget - start);
                            direction.Y -= 20;
                            direction.Normalize();


                            // Clearing the index lets the next charge create a fresh sprite.
                            rayshotSpriteIndex = -1;//So we can recreate a sprite on the crystal
                            float vol = SoundManager.Volume(start, playerPosition, 100, 1200);
                            if (fireSoundInstanceId == -1)
                                fireSoundInstanceId = SoundManager.Play(gameMgr, fireSoundId, vol);
                        }
                    }
                    drawLight = true;
                    #endregion
                }
                else if (rayDelay < 0)//Ok this is torture. We'll ask now if we are ready to fire.
                {
                    drawRay = false;
                    spriteTime = 0;
                    // Compares squared distances, so 2000 * 2000 is 4,000,000 against the
                    // patient's squared distance from start.
                    bool canSee = Vector3.DistanceSquared(patient.Position, start) < maxDistance * maxDistance;

                    if (canSee == false || enabled == false)//"Dude, you're too far away."
                    {
                        // Out of range or disabled: try again in half a second.
                        rayDelay = .5f;
                        rayShotTime = 0;
                    }
                    else//"Fire when ready!"
                    {

                        // Aims 20 units below the patient's position; SetNewDirection primes the
                        // smoothing buffer with that point.
                        rayTarget = patient.Position - new Vector3(0, 20f, 0);
                        SetNewDirection(rayTarget);

                        rayShotTime = .25f;//get ready for the shot.
                        rayDelay = ShotDelay;

                        drawLight = true;
                    }
                }
                else
                {
                    drawRay = false;
                }

                #region Turn On and Off Zombie Light
                // Intensity moves at 5 per second, clamped to 0..1.5, so it takes 0.3 seconds to
                // reach full and 0.3 to fade. The light is added to the level again on each frame
                // while it is above zero.
                if (drawLight || light.intensity > 0)
                {
                    if (!drawLight)
                        light.intensity -= elapsed * 5;
                    else
                        light.intensity += elapsed * 5;
                    light.intensity = MathHelper.Clamp(light.intensity, 0, 1.5f);
                    if (light.intensity > 0)
                    {
                        light.position = start;
                        light.falloff = 50;
                        light.color = Color.LightBlue;
                        light.type = LightType.Point;
                        gameMgr.Level.AddLight(light);
                    }
                }
                #endregion

                // The flag and both endpoints are written together under the same lock that Draw
                // takes, so Draw reads them as one set.
                lock (drawLocation)
                {
                    drawBolt = drawRay;
                    drawLocation[0] = renderStart;
                    drawLocation[1] = renderEnd;
                }

                return canMove;
            }
            #endregion
            #region Rendering

            public override void Draw(Camera camera, GameTime gameTime)
            {
                Vector3 rDrawLocation0;
                Vector3 rDrawLocation1;
                bool rDrawBolt;

                lock (drawLocation)
                {
                    rDrawLocation0 = drawLocation[0];
                    rDrawLocation1 = drawLocation[1];
                    rDrawBolt = drawBolt;
                }

                if (rDrawBolt == false)
                    return;
                // The texture scrolls at 0.6 units per second, and only while the beam is drawn.
                texOffset += (float)gameTime.ElapsedGameTime.TotalSeconds * .6f;

                // Equal endpoints would leave n at zero before Normalize, so that case draws
                // nothing.
                if (rDrawLocation0 != rDrawLocation1)
                {
                    Vector3 n = rDrawLocation1 - rDrawLocation0;
                    n.Normalize();
                    // p comes from LinePointDistance on the beam line and the camera position, and
                    // r points from p to the camera. rn is perpendicular to both the beam and r,
                    // giving a quad 6 units wide that faces the camera.
                    Vector3 p = CollisionRoutines.LinePointDistance(rDrawLocation0, rDrawLocation1, camera.CameraPosition);
                    Vector3 r = camera.CameraPosition - p;
                    r.Normalize();
                    Vector3 rn = Vector3.Cross(n, r);

                    shotRect[0] = rDrawLocation0 - rn * 3.0f;
                    shotRect[1] = rDrawLocation0 + rn * 3.0f;
                    shotRect[2] = rDrawLocation1 - rn * 3.0f;
                    shotRect[3] = rDrawLocation1 + rn * 3.0f;

                    aimQuad.Draw(camera, shotRect, -1, texOffset);
                }
            }
            #endregion
        }

}
