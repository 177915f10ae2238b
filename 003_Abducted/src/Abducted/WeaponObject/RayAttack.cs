/*
 * Runs an enemy beam attack as three timed phases that Update advances. A cooldown on rayDelay
 * comes first, then a 0.25-second charge on rayShotTime while the aim swings toward the player,
 * then a 1-second beam on rayTime that hit-tests, damages the player and plays a looping sound.
 * Update returns true only on the frame the beam ends, and it publishes the beam's endpoints into
 * drawLocation under a lock; Draw copies them under the same lock before building a camera-facing
 * textured quad. Reset, Deactivate, OnStop and the disabled path of Update stop the sound and add
 * each stop to endCount, while each play adds to startCount.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Abducted
{
    class RayAttack : BaseAttack
    {
        /// <summary>
        /// True only during the beam phase, not while charging.
        /// </summary>
        public bool isShooting
        {
            get { return rayTime > 0; }
        }

        /// <summary>
        /// Distance used for the turn-rate falloff and the sound volume range; Update's sight check
        /// uses the same 2000 units as a literal.
        /// </summary>
        public const float maxDistance = 2000;

        /// <summary>
        /// Cooldown that Update decreases every frame in every phase; a new shot starts when it
        /// drops below zero.
        /// </summary>
        float rayDelay = 1.0f;

        int rayshotSpriteIndex = -1;
        int[] spriteIndicies = new int[1];
        GameMgr.LightEntity light = new GameMgr.LightEntity();
        float rayTime = 0;
        float rayShotTime = 0;
        
        GameMgr gameMgr;
        
        /// <summary>
        /// A value of -1 means no beam sound is recorded; the stop paths reset it so a later shot
        /// can start the sound again.
        /// </summary>
        int fireSoundInstanceId = -1;
        int fireSoundId;

        Particle3D.EmitterCollection hitSpriteEmitter;
        float rayParticleTime = 0;
        AimQuad aimQuad;
        float texOffset;
        Vector3[] shotRect = new Vector3[4];
        Vector3[] drawLocation = new Vector3[2];
        Vector3[] targetList = new Vector3[10];
        int[] fireballShotIndicies = new int[10];
        public bool CanSee;
        bool drawBolt = false;
        static int startCount=0;
        static int endCount =0;

        float spriteTime;
        Vector3 rayTarget;

        
        public void Reset(GameMgr gameMgr)
        {
            // Unlike Deactivate and OnStop, this clears the sound id regardless of Stop's result,
            // then clears all three timers so the next shot waits a full second.
            if (fireSoundInstanceId >= 0)
            {
                SoundManager.Stop(gameMgr, fireSoundId, fireSoundInstanceId);
                fireSoundInstanceId = -1;
                endCount += 1;
            }
            rayTime = 0;
            rayDelay = 1.0f;
            rayShotTime = 0;
        }

        public void Deactivate(GameMgr gameMgr)
        {
            // The id is kept if Stop reports failure. Hiding the bolt here holds in Draw only
            // until the next Update rewrites drawBolt.
            if (fireSoundInstanceId >= 0 && SoundManager.Stop(gameMgr, fireSoundId, fireSoundInstanceId))
            {
                fireSoundInstanceId = -1;
                endCount += 1;
            }
            drawBolt = false;
        }

        public override void LoadContent(Microsoft.Xna.Framework.Content.ContentManager content, GraphicsDevice graphics, GameMgr gameMgr)
        {
            this.gameMgr = gameMgr;

            fireSoundId = SoundManager.AddSound(content, "Sounds/beam3", 16, true);
            aimQuad = new AimQuad(graphics);
            aimQuad.LoadContent("particles/sjray", content,"effects/basicdiffuse");
            // Sets the ShotDelay that Update uses as the cooldown after each shot starts; 5
            // seconds from the start of the charge covers the 0.25 s charge and the 1 s beam.
            ShotDelay = 5.0f;

            hitSpriteEmitter = gameMgr.ParticleMgr.AllocateEmitter("plasmaHitSprite");
        }

        public override void OnInit()
        {
        }

        public override void OnStart(Vector3 start, Vector3 direction)
        {
        }

        public override void OnStop()
        {
            if (fireSoundInstanceId >= 0 && SoundManager.Stop(gameMgr, fireSoundId, fireSoundInstanceId))
            {
                fireSoundInstanceId = -1;
                endCount += 1;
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
        /// Turns the aim horizontally from OldTarget toward DesiredTarget at a limited rate and
        /// returns the new aim point. The allowed rate is pi * range / 10 radians per second, where
        /// range falls from 1 at the start point to 0 at distance, so nearer targets are tracked
        /// faster and targets beyond distance not at all.
        /// </summary>
        public Vector3 GetNewDirection(Vector3 start, Vector3 OldTarget, Vector3 DesiredTarget, float elapsed, float distance)
        {
            Vector3 CurrentTarget = OldTarget - start;
            Vector3 NewTarget = DesiredTarget - start;


            float CurrentAngle = (float)Math.Atan2(CurrentTarget.Z, CurrentTarget.X);
            float NewAngle = (float)Math.Atan2(NewTarget.Z, NewTarget.X);

            float angle = CollisionModel.WrapAngle(NewAngle - CurrentAngle);

            float MaxAngle;
            float TargetDistance = Vector3.Distance(start, DesiredTarget);
            float range;
            // Example: a target 1000 units away with distance 2000 gives range 0.5 and MaxAngle of
            // about 0.157 rad per second, so a 0.02 s frame turns at most about 0.0031 rad; with
            // distance 6000 the same target gives about 0.26 rad per second.
            if (TargetDistance > distance || distance == 0)
            {
                range = 0;
            }
            else
            {
                range = 1 - (TargetDistance / distance);
            }
            
            MaxAngle = MathHelper.Pi *range / 10;

                // When the remaining angle fits within one frame's turn, the aim snaps to the
                // exact target, including its height.
                if (Math.Abs(angle) < MaxAngle*elapsed)
                {
                    return DesiredTarget;
                }

            angle = MathHelper.Clamp(angle, -MaxAngle * elapsed, MaxAngle * elapsed);
         
            CurrentAngle += angle;

            // Rebuilds the aim as a horizontal unit vector at the new angle, scales it by the full
            // distance to the target, then gives it the target's height.
            CurrentTarget.Z = (float)Math.Sin(CurrentAngle);
            CurrentTarget.X = (float)Math.Cos(CurrentAngle);
            CurrentTarget.Y = 0;
            CurrentTarget *= TargetDistance;

            OldTarget = start + CurrentTarget;
            OldTarget.Y = DesiredTarget.Y;

            return OldTarget;
        }

        public override bool CanFire 
        { 
            get 
            {
                // Reports ready while a shot is charging or beaming, or when the cooldown is
                // within 0.5 s of running out.
                if (rayTime > 0.0f || rayShotTime > 0.0f)
                    return true;
                if (rayDelay <= 0.5f)
                    return true; 
                return false;  
            } 
        }
        public override bool Update(EnemyZombie zombie, bool enabled, Vector3 start, Vector3 playerPosition, TimeSpan ElapsedGameTime)
        {
            bool fired = false;
            bool active = false;

            Vector3 startPoint = Vector3.Zero;
            Vector3 endPoint = Vector3.Zero;

            float elapsed = (float)ElapsedGameTime.TotalSeconds;
            
            rayDelay -= elapsed;

            bool emitLight = false;

            // When disabled, the beam is cut, the cooldown is pushed to at least 1 second and the
            // sound stops; rayShotTime is left as it is, but the charge branch also requires
            // enabled.
            if (!enabled)
            {
                rayTime = 0.0f;
                if (rayDelay < 1.0f)
                    rayDelay = 1.0f;

                if (fireSoundInstanceId >= 0 && SoundManager.Stop(gameMgr, fireSoundId, fireSoundInstanceId))
                {
                    fireSoundInstanceId = -1;
                    endCount += 1;
                }
            }


            if (rayTime > 0.0f && enabled!=false)
            {
                Vector3 targetPosition;
                Plane hitPlane;
                Vector3 hitPoint;
                
                CollisionModel model;
                BSPLoader.Level.CollisionModel onModel;
               
                rayTime -= elapsed;
                active = true;

                targetPosition = playerPosition;
                // The beam keeps tracking the player during its second, at the slower falloff
                // based on maxDistance.
                rayTarget = GetNewDirection(start, rayTarget, targetPosition, elapsed, RayAttack.maxDistance);

                CollisionRoutines.CollisionType damageType;
              
                // Hit-tests the segment from start to the current aim point. With no hit the beam
                // ends at the aim point; for other hits it ends at the returned hitPoint.
                damageType = gameMgr.GetShotIntersect(false,0,start, rayTarget, out hitPlane, out hitPoint, out model, out onModel);

                if (damageType == CollisionRoutines.CollisionType.None)
                {
                    hitPoint = rayTarget;
                }
                else if ((damageType == CollisionRoutines.CollisionType.Player) && model != null)
                {

                    hitPoint = model.Position;
                    hitPoint.Y -= 15;
                    // The damage timer carries over between frames, so a beam held on the player
                    // deals 15 damage about every 0.15 seconds, roughly 100 over the full second.
                    rayParticleTime -= (float)ElapsedGameTime.TotalSeconds;

                    if (rayParticleTime < 0)
                    {
                        rayParticleTime = 0.15f;
                        int damage = 0;

                        damage = 15;
                        model.weaponsFire(Vector3.Zero,damage,false, hitPoint, WeaponBase.AttackType.Beam, start);
                    }
                }
                // Every 0.2 s of beam or charge time spawns the sprites and plasma at start;
                // carrying the remainder keeps the spacing even across frames.
                spriteTime -= elapsed;
                if (spriteTime < 0)
                {
                    gameMgr.ParticleMgr.AddFireballShotSprite(start, fireballShotIndicies);
                    hitSpriteEmitter.AddParticles(TimeSpan.Zero, start, Vector3.Zero,Vector3.Zero, spriteIndicies);

                    gameMgr.ParticleMgr.AddSJPlasma(start);
                    
                    spriteTime += 0.2f;
                }

                startPoint = start;
                endPoint = rayTarget;

                endPoint = hitPoint;
            
                // On the last beam frame Update reports fired, stops drawing the bolt and stops
                // the sound.
                if (rayTime <= 0.0f)
                {
                    
                    fired = true;
                    active = false;

                    if (fireSoundInstanceId >= 0 && SoundManager.Stop(gameMgr, fireSoundId, fireSoundInstanceId))
                    {
                        fireSoundInstanceId = -1;
                        endCount += 1;
                    }
                }
            }
            else if (rayShotTime > 0.0f && enabled != false)
            {
                rayShotTime -= elapsed;
                active = false;

                // The charge sprite is spawned once and its handle is kept in rayshotSpriteIndex;
                // later frames move that same sprite to start, and the handle is cleared when the
                // beam begins.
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

                Vector3 targetPosition;

                targetPosition = playerPosition;
                // While charging, the aim uses a 6000-unit falloff, so it turns faster than during
                // the beam.
                rayTarget = GetNewDirection(start, rayTarget, targetPosition, elapsed, 6000);
                spriteTime -= elapsed;
                if (spriteTime < 0)
                {
                    gameMgr.ParticleMgr.AddFireballShotSprite(start, fireballShotIndicies);
                    gameMgr.ParticleMgr.AddSJPlasma(start);
                    spriteTime += 0.2f;
                }

                // The beam starts only if the attack is still enabled, and the sound is started
                // only when none is already recorded.
                if (rayShotTime <= 0.0f)
                {
                    if (enabled)
                    {
                        rayTime = 1.0f;
                        Vector3 direction = rayTarget - start;
                        direction.Y -= 20;
                        direction.Normalize();
                        rayshotSpriteIndex = -1;

                        SoundManager.Volume(startPoint, rayTarget, 100, RayAttack.maxDistance);
                        if (fireSoundInstanceId < 0)
                        {
                            fireSoundInstanceId = SoundManager.Play(gameMgr, fireSoundId);
                            startCount += 1;
                        }

                    }
                }
                // The point light brightens only during the charge and on the frame a charge
                // begins, so it fades during the beam.
                emitLight = true;
            }
            else if (rayDelay < 0f)
            {
                active = false;
                spriteTime = 0;
                // A shot needs the player within 2000 units, compared as squared distances;
                // otherwise the attack checks again after 0.5 s.
                bool canSee = (Vector3.DistanceSquared(playerPosition, start) < 2000 * 2000);
                if (!canSee || !enabled)
                {
                    rayDelay = 0.5f;
                    rayShotTime = 0.0f;
                }
                else
                {
                    // Aims 20 units below the player position and arms a 0.25 s charge; the
                    // ShotDelay cooldown set here keeps running down through the charge and the
                    // beam.
                    rayTarget = playerPosition - new Vector3(0, 20, 0);
                    SetNewDirection(rayTarget);
                    rayShotTime = 0.25f;
                    rayDelay = ShotDelay;
                    emitLight = true;
                }
            }
            else
            {
                active = false;
            }

            // Intensity moves by 5 per second and is clamped to 0..1.5, so it reaches full in 0.3
            // s and fades out in the same time; the light is submitted to the level on each frame
            // it is above zero.
            if (emitLight || light.intensity > 0.0f)
            {
                if (!emitLight)
                {
                    light.intensity -= elapsed * 5;
                }
                else
                {
                    light.intensity += elapsed * 5;
                }

                light.intensity = MathHelper.Clamp(light.intensity, 0.0f, 1.5f);

                if (light.intensity > 0.0f)
                {
                    light.position = start;
                    light.falloff = 50;
                    light.color = Color.LightBlue;
                    light.type = LightType.Point;

                    gameMgr.Level.AddLight(light);
                }
            }


            // Update writes the bolt flag and both endpoints as one unit under this lock, so Draw
            // never reads a mixed set.
            lock (drawLocation)
            {
                
                drawBolt = active;
                drawLocation[0] = startPoint;
                drawLocation[1] = endPoint;
            }



            return fired;
        }

        public override void Draw(Camera camera, GameTime gameTime)
        {
            bool draw;
            Vector3 startPoint;
            Vector3 endPoint;
            lock (drawLocation)
            {
                startPoint = drawLocation[0];
                endPoint = drawLocation[1];
                draw = drawBolt;
            }

            if(draw)
            {
                // Scrolls the beam texture by 0.6 per second of draw time, and only while the bolt
                // is shown.
                texOffset += (float)gameTime.ElapsedGameTime.TotalSeconds * .6f;

                // Equal endpoints, such as the zero vectors written when no beam is active, give
                // no direction, so no quad is built.
                if (startPoint != endPoint)
                {
                    // Make a quad that faces perpendicularly 
                    // toward the camera, given the current rayline direction!

                    // First, get the vector from start of ray line to end.
                    Vector3 rayLine = endPoint - startPoint;
                    rayLine.Normalize();

                    Vector3 rayCrossPoint = CollisionRoutines.LinePointDistance(startPoint, endPoint, camera.CameraPosition);

                    Vector3 rayToCam = camera.CameraPosition - rayCrossPoint;
                    rayToCam.Normalize();

                    // The length of the side vector is the sine of the angle between the beam and
                    // the direction to the camera, so the quad's 4-unit full width narrows when
                    // the camera looks along the beam.
                    Vector3 sideVec = Vector3.Cross(rayLine, rayToCam);

                    shotRect[0] = startPoint - sideVec * 2f; // -x-y
                    shotRect[1] = startPoint + sideVec * 2f; // +x-y
                    shotRect[2] = endPoint - sideVec * 2f; // -x+y
                    shotRect[3] = endPoint + sideVec * 2f; // +x+y

                    aimQuad.Draw(camera, shotRect, -1, texOffset);
                }
            }
        }
    }

}
