/*
 * Runs a timed beam attack. A recharge phase (rayDelay) leads to a 0.25 s aiming phase
 * (rayShotTime), in which the aim point turns toward the player and a charge sprite and light
 * appear. That is followed by a 1 s beam (rayTime), traced against the world each frame. Update
 * advances these phases and stores the beam endpoints under a lock, and Draw reads them under the
 * same lock to render a textured quad. When the target is not visible (enabled false), the beam is
 * cut and the recharge is pushed back to at least RayShotDelay.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Abducted
{
    class SpawnAttack : BaseAttack
    {
        /// <summary>
        /// A player farther than this from the muzzle postpones the attack by 0.5 s; the check
        /// compares squared distances.
        /// </summary>
        public const float maxDistance = 2000;
        /// <summary>
        /// -1 means no charge sprite is allocated. The first aiming frame allocates one and caches
        /// its index, later aiming frames move it, and the start of the beam clears it back to -1.
        /// </summary>
        int rayshotSpriteIndex = -1;
        int[] spriteIndicies = new int[1];

        private float rayTime;

        private float rayDelay;

        private float rayShotTime;

        private float rayShotDelay;

        private GameMgr gameMgr;

        private GameMgr.LightEntity light = new GameMgr.LightEntity();

        private Particle3D.EmitterCollection hitSpriteEmitter;
        private float rayParticleTime;
        private int fireSoundId;
        int fireSoundInstanceId = -1;
        AimQuad aimQuad;
        float texOffset;

        Vector3[] shotRect = new Vector3[4];

        private Vector3[] drawLocation = new Vector3[2];

        /// <summary>
        /// used for interpolation
        /// </summary>
        public bool CanSee;

        /// <summary>
        /// Whether drawing should occur to indicate bolt is on
        /// </summary>
        bool drawBolt = false;

        Vector3[] targetList = new Vector3[10];
        private int[] fireballShotIndicies = new int[10];

        private float spriteTime;
        private Vector3 rayTarget;

        /// <summary>
        /// Delay in seconds before starting to shoot ray.
        /// </summary>
        public float RayShotDelay
        {
            get { return rayShotDelay; }
            // Setting it also restarts the recharge at the full delay.
            set { rayDelay = rayShotDelay = value; }
        }

        public bool isShooting
        {
            get
            {
                return rayTime > 0;
            }
        }
        /// <summary>
        /// With all three timers at zero, CanFire reports true on the next query because rayDelay 0
        /// is within 0.5.
        /// </summary>
        public void Reset(GameMgr gameMgr)
        {
            if (fireSoundInstanceId >= 0)
            {
                if (SoundManager.Stop(gameMgr, fireSoundId, fireSoundInstanceId))
                    fireSoundInstanceId = -1;
            }
            rayTime = 0;
            rayDelay = 0;
            rayShotTime = 0;
        }
        public void Deactivate(GameMgr gameMgr)
        {
            if (fireSoundInstanceId >= 0)
            {
                if (SoundManager.Stop(gameMgr, fireSoundId, fireSoundInstanceId))
                    fireSoundInstanceId = -1;
            }
            drawBolt = false;
        }

        public override void LoadContent(Microsoft.Xna.Framework.Content.ContentManager content, GraphicsDevice graphics, GameMgr gameMgr)
        {
            this.gameMgr = gameMgr;
            fireSoundId = SoundManager.AddSound(content, "Sounds/beam3", 16, true);
            aimQuad = new AimQuad(graphics);
            aimQuad.LoadContent("particles/sjray", content, "effects/billboard");
            ShotDelay = 5;
            hitSpriteEmitter = gameMgr.ParticleMgr.AllocateEmitter("plasmaHitSprite");
        }

        public override void OnInit()
        {
            // need nothing
        }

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
        public void SetNewDirection(Vector3 DesiredTarget)
        {
            for (int i = 0; i < targetList.Length; i++)
            {
                targetList[i] = DesiredTarget;
            }
        }
        /// <summary>
        /// Turns the aim around start in the XZ plane, toward the desired target, at pi *
        /// distInterp / 10 radians per second, where distInterp = 1 - d / distance. For example,
        /// with distance 6000 and a target 1500 away, distInterp is 0.75 and the rate is about
        /// 0.236 rad/s. A target farther than distance gives a zero rate, so the aim keeps its
        /// bearing. The result lies desiredDistance from start, with Y taken from the target.
        /// </summary>
        public Vector3 GetNewDirection(Vector3 start, Vector3 OldTarget, Vector3 DesiredTarget, float elapsed, float distance)
        {
            Vector3 oldDir = OldTarget - start;
            Vector3 newDir = DesiredTarget - start;

            float oldAngle = (float)Math.Atan2(oldDir.Z, oldDir.X);
            float newAngle = (float)Math.Atan2(newDir.Z, newDir.X);

            float deltaAngle = CollisionModel.WrapAngle(newAngle - oldAngle);

            float desiredDistance = Vector3.Distance(start, DesiredTarget);
            float distInterp;
            if (desiredDistance > distance)
                distInterp = 0.0f;
            else
                distInterp = 1 - desiredDistance / distance;

            float angularSpeed = MathHelper.Pi * distInterp/10 ;

            // Snaps to the target when the remaining angle is within one frame's turn.
            if (Math.Abs(deltaAngle) < angularSpeed * elapsed)
            {
                return DesiredTarget; // close enough to being pointed at the thing we want.
            }

            // clamp deltaAngle
            deltaAngle = MathHelper.Clamp(deltaAngle, -angularSpeed * elapsed, angularSpeed * elapsed);

            oldAngle += deltaAngle;

            oldDir.Z = (float)Math.Sin(oldAngle);
            oldDir.X = (float)Math.Cos(oldAngle);
            oldDir.Y = 0;
            oldDir *= desiredDistance;

            OldTarget = start + oldDir;
            OldTarget.Y = DesiredTarget.Y; // preserve Y
            return OldTarget;
        }
        
        /// <summary>
        /// True during aiming or beam, or whenever at most 0.5 s of recharge remains.
        /// </summary>
        public override bool CanFire
        {
            get
            {
                if (this.rayTime > 0 || this.rayShotTime > 0)
                {
                    return true;
                }
                if (this.rayDelay <= 0.5f)
                {
                    return true;
                }
                return false;
            }
        }
        public override bool Update(EnemyZombie zombie, bool enabled, Vector3 start, Vector3 playerPosition, TimeSpan ElapsedGameTime)
        {
            bool shootNow = false;
            bool draw = false;
            Vector3 drawStart = Vector3.Zero;
            Vector3 drawEnd = Vector3.Zero;

            // checks arm rotation done outside decide where to shoot
            float elapsed = (float)ElapsedGameTime.TotalSeconds;
            // The recharge timer runs down in every phase, including aiming and beam.
            rayDelay -= elapsed;

            bool updateLight = false;
            // Only the beam is cut here; rayShotTime is kept, but the aiming branch below is
            // skipped while enabled is false.
            if (!enabled)
            {
                // interrupt it as soon as we know we can't see it.
                rayTime = 0;
                if (rayDelay < this.RayShotDelay)
                {
                    rayDelay = this.RayShotDelay;
                }
                if (fireSoundInstanceId >= 0)
                {
                    if (SoundManager.Stop(gameMgr, fireSoundId, fireSoundInstanceId))
                        fireSoundInstanceId = -1;
                }
            }
            if ((rayTime > 0.0f) && enabled == true)
            {
                rayTime -= elapsed;
                // don't modify target, as it is a reference to something else.
                draw = true;
                rayTarget = playerPosition;

                Vector3 dir = playerPosition - start;
                dir.Y = 0;
                // The beam starts 20 units horizontally toward the player and 10 units up from the
                // given start.
                start += Vector3.Normalize(dir) * 20 + Vector3.Up * 10;

                Plane dummyPlane;
                Vector3 end;
                CollisionModel collisionHit;
                BSPLoader.Level.CollisionModel lcm;
                // Traces from the muzzle to the player. With no hit the beam runs its full length;
                // a hit on the player ends it at the hit model's position lowered by 15.
                CollisionRoutines.CollisionType hitObject = gameMgr.GetShotIntersect(false, 0, start, rayTarget, out dummyPlane, out end,
                    out collisionHit, out lcm);

                if (hitObject == CollisionRoutines.CollisionType.None)
                {
                    // nothing to do
                    end = rayTarget;
                }
                else if (hitObject == CollisionRoutines.CollisionType.Player && collisionHit != null)
                {
                    // move to weapon position.
                    end = collisionHit.Position;
                    end.Y -= (20 - 5); // vertical weapon offset compensation

                    // The hit is applied at most once every 0.15 s; the timer carries over between
                    // beams.
                    rayParticleTime -= (float)ElapsedGameTime.TotalSeconds;
                    if (rayParticleTime < 0)
                    {
                        rayParticleTime = 0.15f;
                        collisionHit.weaponsFire(Vector3.Zero, 0, false, end, WeaponBase.AttackType.Beam, start);
                    }
                }

                // Muzzle sprites and plasma are added every 0.2 s.
                spriteTime -= elapsed;
                if (spriteTime < 0)
                {
                    gameMgr.ParticleMgr.AddFireballShotSprite(start, fireballShotIndicies);
                    gameMgr.ParticleMgr.AddPlasma(start);
                    spriteTime += 0.2f;
                }
                drawStart = start;
                drawEnd = rayTarget;
                drawEnd = end;

                // Update returns true on the frame the beam expires, and the beam is hidden from
                // that frame on.
                if (rayTime <= 0.0f)
                {
                    // delay before coming back
                    shootNow = true;
                    draw = false;
                    if (fireSoundInstanceId >= 0)
                    {
                        if (SoundManager.Stop(gameMgr, fireSoundId, fireSoundInstanceId))
                            fireSoundInstanceId = -1;
                    }
                }
            }
            else if (rayShotTime > 0.0f && enabled != false)
            {
                rayShotTime -= elapsed;
                draw = false;

                if (rayshotSpriteIndex == -1)
                {
                    hitSpriteEmitter.AddParticles(TimeSpan.Zero, start, Vector3.Zero, Vector3.Zero, spriteIndicies);
                    rayshotSpriteIndex = spriteIndicies[0];
                }
                else
                {
                    spriteIndicies[0] = rayshotSpriteIndex;
                    hitSpriteEmitter.UpdatePosition(spriteIndicies, start, Vector3.Up);
                }

                Vector3 target = playerPosition;

                // The aim swings toward the player's current position using a 6000-unit range.
                rayTarget = GetNewDirection(start, rayTarget, target, elapsed, 6000);


                spriteTime -= elapsed;
                if (spriteTime < 0)
                {
                    gameMgr.ParticleMgr.AddFireballShotSprite(start, fireballShotIndicies);
                    gameMgr.ParticleMgr.AddSJPlasma(start);
                    spriteTime += 0.2f;
                }

                // After the 0.25 s aim, a 1 s beam starts.
                if (rayShotTime <= 0.0f)
                {
                    // set the beam target
                    if (enabled == true)
                    {
                        // count me committed to attack
                        rayTime = 1.0f;
                        Vector3 dir = (rayTarget - start);
                        dir.Y -= 20;
                        dir.Normalize();
                        rayshotSpriteIndex = -1;
                    }
                }

                updateLight = true;
            }
            else if (rayDelay < 0.0f) // attack recharging
            {
                draw = false;
                spriteTime = 0;
                // A delay before firing a shot makes it predictable by telegraphing it, and less brutally fast

                bool distanceOK = Vector3.DistanceSquared(playerPosition, start) < maxDistance * maxDistance;
                if (!distanceOK || !enabled)
                {
                    // Too far away, so delay briefly and retry.
                    rayDelay = 0.5f;
                    rayShotTime = 0;
                }
                else
                {
                    // Aims 20 units below the player and restarts the recharge. Because rayDelay
                    // keeps counting down during aiming and beam, the next cycle can start
                    // RayShotDelay after this one began.
                    rayTarget = playerPosition - new Vector3(0, 20, 0);
                    SetNewDirection(rayTarget);

                    rayShotTime = 0.25f;
                    rayDelay = this.RayShotDelay;

                    updateLight = true;
                }
            }
            else
            {
                draw = false;
            }
            // The light rises by 5 per second on frames that set updateLight and otherwise fades
            // by 5 per second, clamped to 0..1.5; going from 0 to 1.5 takes 0.3 s. It is added to
            // the level only while its intensity is above zero.
            if (updateLight || light.intensity > 0)
            {
                if (!updateLight)
                {
                    light.intensity -= elapsed * 5;
                }
                else
                {
                    light.intensity += elapsed * 5;
                }

                light.intensity = MathHelper.Clamp(light.intensity, 0.0f, 1.5f);

                if (light.intensity > 0)
                {
                    light.position = start;
                    light.falloff = 50;
                    light.color = Color.LightBlue;
                    light.type = LightType.Point;
                    gameMgr.Level.AddLight(light);
                }
            }

            // Draw reads these same three fields under the same lock, so it always sees a matching
            // flag and pair of endpoints.
            lock (drawLocation)
            {
                drawBolt = draw;
                drawLocation[0] = drawStart;
                drawLocation[1] = drawEnd;
            }

            return shootNow;
        }
        public override void Draw(Camera camera, GameTime gameTime)
        {
            bool draw;
            Vector3 start;
            Vector3 end;
            lock (drawLocation)
            {
                start = drawLocation[0];
                end = drawLocation[1];
                draw = drawBolt;
            }
            if (!draw)
                return;

            // Scrolls the beam texture by 0.6 per second of drawn time.
            texOffset += (float)gameTime.ElapsedGameTime.TotalSeconds * 0.6f;
            // A zero-length beam is not drawn; the quad's corners are the start point twice and
            // the end point twice.
            if (start != end)
            {
                Vector3 bolt = end - start;
                bolt.Normalize();
                shotRect[0] = start;
                shotRect[1] = start;
                shotRect[2] = end;
                shotRect[3] = end;
                aimQuad.Draw(camera, shotRect, -1, texOffset, Vector3.Normalize(end - start));
            }
        }
    }
}
