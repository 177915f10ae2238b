/*
 * Runs one enemy's plasma shot from inside a per-frame Update. A countdown, fireballTime, decides
 * when to aim at the player. Aiming starts a 0.15 s charge, fireballShotTime, during which a
 * sprite follows the muzzle. When the charge ends, Update plays the fire sound, spawns the
 * projectile and makes the zombie dodge. In burst mode up to three shots fire 0.5 s apart before
 * the longer ShotDelay pause, and a point light brightens while charging and fades afterwards.
 * LoadContent must run before OnInit, because OnInit reads gameMgr.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;


namespace Abducted
{
    class PlasmaAttack : BaseAttack
    {
        /// <summary>
        /// Update compares this range against the squared player distance, so the player is in
        /// range below 1500 * 1500.
        /// </summary>
        public const float maxDistance = 1500.0f;

        float fireballShotTime;
        /// <summary>
        /// Seconds until the next aim; Update lowers it every frame, so it goes negative while the
        /// player stays out of range.
        /// </summary>
        float fireballTime = 1.0f;

        /// <summary>
        /// Holds -1 while no charge sprite exists; otherwise the emitter's particle index, so later
        /// frames move that particle instead of adding another.
        /// </summary>
        int fireballshotSpriteIndex = -1;
        /// <summary>
        /// One-slot buffer through which the emitter returns and receives particle indices.
        /// </summary>
        int[]   spriteIndicies = new int[1];

        GameMgr gameMgr;
        GameMgr.LightEntity    light = new GameMgr.LightEntity();

        Particle3D.EmitterCollection hitSpriteEmitter;

        Vector3 fireBallDir;

        int maxBurstCount = 1;
        int currentBurstCount = 1;
        float BurstShotDelay = 0.5f;

        int     fireSoundId;
        int     fireSoundInstanceId = -1;
        int     plasmaDamage;


        public override void LoadContent(ContentManager content, GraphicsDevice graphics, GameMgr gameMgr)
        {
            this.gameMgr = gameMgr;
            ShotDelay = 4.0f;
            fireSoundId = SoundManager.AddSound(content, "Sounds/plasma_fire", false);
            hitSpriteEmitter = gameMgr.ParticleMgr.AllocateEmitter( "plasmaHitSprite2");
        }
        public void Reset()
        {
            fireballTime = 1.0f;
            fireballShotTime = 0.0f;
        }
        public override void OnInit()
        {
            OnInit( false);
        }

        public void OnInit(bool canBurst)
        {
            // Adds a random delay to the 1 s base so squad members do not all fire on the same
            // frame.
            fireballTime = 1.0f + gameMgr.newRandomDouble * 1.0f;
            fireballShotTime = 0.0f;
            if (canBurst)
            {
                // Burst mode trades damage for volume: three 40-damage shots (120) against one
                // 75-damage shot.
                maxBurstCount = 3;
                plasmaDamage = 40;
            }
            else
            {
                maxBurstCount = 1;
                plasmaDamage = 75;
            }
            currentBurstCount = maxBurstCount;
        }

        public override void OnStart(Vector3 start, Vector3 direction)
        {
        }
        public override void OnStop()
        {
        }

        public override bool CanFire
        {
            get
            {
                if (fireballShotTime > 0.0f) return true;
                // Also reports true during the last 0.5 s before the next aim, as a warning
                // window.
                if (fireballTime <= 0.5f) return true;
                return false;
            }
        }

        public bool isShooting
        {
            get
            {
                if (fireballShotTime > 0.0f)
                {
                    return true;
                }
                return false;
            }
        }

        public override bool Update(EnemyZombie zombie, bool enabled, Vector3 start, Vector3 playerPosition, TimeSpan ElapsedGameTime)
        {
            bool shotDone = false;
            float elapsedTime = (float)ElapsedGameTime.TotalSeconds;
            fireballTime -= elapsedTime;

            bool fireLightOn = false;

            if (fireballShotTime > 0.0f && enabled != false)
            {
                // add sprite and fire when the charge time runs out
                fireballShotTime -= elapsedTime;
                // The first charge frame creates the muzzle sprite, and later frames move it to
                // the current start position.
                if (fireballshotSpriteIndex == -1)
                {
                    hitSpriteEmitter.AddParticles(TimeSpan.Zero, start, Vector3.Zero, Vector3.Zero, spriteIndicies);
                    this.fireballshotSpriteIndex = spriteIndicies[0];
                }
                else
                {
                    spriteIndicies[0] = fireballshotSpriteIndex;
                    hitSpriteEmitter.UpdatePosition(spriteIndicies, start, Vector3.Up);
                }


                // The charge has ended: clearing the index makes the next charge allocate a fresh
                // sprite. The projectile flies along the stored aim direction scaled by 1000.
                if (fireballShotTime <= 0.0f)
                {
                    this.fireballshotSpriteIndex = -1;

                    fireSoundInstanceId = SoundManager.Play(gameMgr, fireSoundId);
                    WeaponProjectile.AddPlasmaProjectile(WeaponBase.Source.Enemy, 0, (CollisionModel)null, this.gameMgr, start, fireBallDir * 1000.0f, 0.0f, plasmaDamage, 0, Color.White);
                    zombie.SetDodge(playerPosition);
                    shotDone = true;
                }
                fireLightOn = true;

            }
            else if (fireballTime < 0.0f && enabled != false)
            {
                // Aims only within range. Otherwise fireballTime stays negative and the aim is
                // retried on every later frame.
                if (Vector3.DistanceSquared(playerPosition, zombie.Position) < maxDistance * maxDistance)
                {
                    fireBallDir = playerPosition - start;
                    fireBallDir.Normalize();

                    // add in a little spread so it's not always hitting.
                    fireBallDir.X += ((gameMgr.newRandomDouble) * .02f - .01f);
                    fireBallDir.Y += ((gameMgr.newRandomDouble) * .02f - .01f);
                    fireBallDir.Z += ((gameMgr.newRandomDouble) * .02f - .01f);
                            

                    fireballShotTime = 0.15f;
                    // With maxBurstCount 3, the counter goes 3→2 and 2→1, each followed by a 0.5 s
                    // gap. At 1 it resets to 3 and waits ShotDelay (4 s).
                    if (currentBurstCount > 1)
                    {
                        currentBurstCount--;
                        fireballTime = BurstShotDelay;
                    }
                    else
                    {
                        currentBurstCount = maxBurstCount;
                        fireballTime = ShotDelay;
                    }

                    fireLightOn = true;
                }
            }
            else if (!enabled)
            {
                // Disabling cancels a pending charge and leaves at least 0.5 s before the next aim
                // once the attack is re-enabled.
                fireballShotTime = 0.0f;
                if (fireballTime < 0.5f)
                {
                    fireballTime = 0.5f;
                }
            }

            // update the light that we have emitted.
            if (fireLightOn || light.intensity > 0.0f)
            {
                if (!fireLightOn)
                {
                    // The intensity moves 5 per second and is clamped to [0, 1.5], so a full ramp
                    // up or fade out takes 0.3 s.
                    light.intensity -= elapsedTime * 5;
                }
                else
                {
                    light.intensity += elapsedTime * 5;
                }
                light.intensity = MathHelper.Clamp(light.intensity, 0.0f, 1.5f);
                if (light.intensity > 0.0f)
                {
                    light.position = start;
                    light.falloff = 50;
                    light.color = Color.LightBlue;
                    light.type = LightType.Point;
                    // The light is re-added on every frame it is lit, at the current muzzle
                    // position.
                    gameMgr.Level.AddLight(light);
                }
            }
            return shotDone;
        }
    }
}
