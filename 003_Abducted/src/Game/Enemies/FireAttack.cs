/*
 * Times the fireball attack with two counters. fireballTime counts down to the next shot, and
 * fireballShotTime counts the quarter-second charge, during which a sprite sits at the gun before
 * the fireball is launched. Update drives the single-gun form. UpdateBurst fires three fireballs
 * at once with no charge. Both paths fade one reused orange point light up and down. LoadContent
 * must run before the other methods, because it sets gameMgr and ShotDelay, which they use.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using static BSPLoader.Level;

namespace Abducted
{
    /// <summary>
    /// An enemy throwing fireballs: a short charge at the gun, then the fireball flies at the player.
    /// The burst form fires from three guns at once.
    /// </summary>
    class FireAttack : BaseAttack
    {
        public const float maxDistance = 900.0f;
        const float fireballSpeed = 800.0f;
        const float fireballDamage = 60.0f;

        /// <summary>
        /// Seconds until a charge may begin. It drops on every update, even while disabled, and may
        /// go below zero.
        /// </summary>
        float fireballTime = 1.0f;
        /// <summary>
        /// Seconds of charge left; any value above zero means a charge is under way.
        /// </summary>
        float fireballShotTime;
        int[] shotIndicies = new int[1];

        GameMgr gameMgr;
        GameMgr.LightEntity light = new GameMgr.LightEntity();

        public override void LoadContent(ContentManager content, GraphicsDevice graphics, GameMgr gameMgr)
        {
            this.gameMgr = gameMgr;
            ShotDelay = 3.0f;
        }

        public void Reset()
        {
            fireballTime = 1.0f;
            fireballShotTime = 0.0f;
        }

        public override void OnInit()
        {
            // A random extra delay is added, so enemies initialised in the same frame do not all
            // take their first shot together.
            fireballTime = 1.0f + gameMgr.newRandomDouble;
            fireballShotTime = 0.0f;
        }

        public override bool CanFire
        {
            // True while charging or within half a second of a shot. The 0.5 matches the floor
            // Update puts on a disabled attack, so a disabled enemy still reports that it can
            // fire.
            get { return fireballShotTime > 0.0f || fireballTime <= 0.5f; }
        }

        public bool isShooting
        {
            get { return fireballShotTime > 0.0f; }
        }

        public override bool Update(EnemyZombie zombie, bool enabled, Vector3 start, Vector3 playerPosition, TimeSpan ElapsedGameTime)
        {
            bool fired = false;
            float elapsed = (float)ElapsedGameTime.TotalSeconds;
            fireballTime -= elapsed;

            // While disabled, any charge is dropped without shooting, and the timer is held at 0.5
            // or more. Once enabled again, the enemy waits at most half a second before charging.
            if (!enabled)
            {
                fireballShotTime = 0.0f;
                if (fireballTime < 0.5f)
                    fireballTime = 0.5f;
            }
            else if (fireballShotTime > 0.0f)
            {
                // charge the fireball at the gun, then let it go
                fireballShotTime -= elapsed;
                gameMgr.ParticleMgr.UpdateFireballShotSprite(start, shotIndicies);
                if (fireballShotTime <= 0.0f)
                {
                    Shoot(zombie, start, playerPosition);
                    fired = true;
                }
            }
            else if (fireballTime < 0.0f && Vector3.DistanceSquared(playerPosition, start) < maxDistance * maxDistance)
            {
                gameMgr.ParticleMgr.AddFireballShotSprite(start, shotIndicies);
                fireballShotTime = 0.25f;
                fireballTime = ShotDelay;
            }

            UpdateLight(isShooting, start, elapsed);
            return fired;
        }

        public bool UpdateBurst(EnemyZombie zombie, bool enabled, Vector3 gun1, Vector3 gun2, Vector3 gun3, Vector3 playerPosition, TimeSpan ElapsedGameTime)
        {
            float elapsed = (float)ElapsedGameTime.TotalSeconds;
            fireballTime -= elapsed;

            // The range is checked from the middle gun only. The burst has no charge, so all three
            // shots leave on the same frame.
            bool fire = enabled && fireballTime < 0.0f && Vector3.DistanceSquared(playerPosition, gun2) < maxDistance * maxDistance;
            if (fire)
            {
                Shoot(zombie, gun1, playerPosition);
                Shoot(zombie, gun2, playerPosition);
                Shoot(zombie, gun3, playerPosition);
                fireballTime = ShotDelay;
            }

            UpdateLight(fire, gun2, elapsed);
            return fire;
        }

        void Shoot(EnemyZombie zombie, Vector3 start, Vector3 target)
        {
            Vector3 direction = Vector3.Normalize(target - start);
            WeaponProjectile.AddFireball(WeaponBase.Source.Enemy, 0, zombie, gameMgr, start, direction * fireballSpeed, 0.0f, fireballDamage);
        }

        void UpdateLight(bool on, Vector3 position, float elapsed)
        {
            // Intensity rises by 5 per second while on and falls by 5 per second while off,
            // clamped to 0..1.5; for example, going from 0 to full takes 0.3 s. The same light
            // object is added again on each frame it is lit.
            light.intensity = MathHelper.Clamp(light.intensity + (on ? elapsed : -elapsed) * 5, 0.0f, 1.5f);
            if (light.intensity > 0.0f)
            {
                light.position = position;
                light.falloff = 50;
                light.color = Color.Orange;
                light.type = LightType.Point;
                gameMgr.Level.AddLight(light);
            }
        }
    }
}
