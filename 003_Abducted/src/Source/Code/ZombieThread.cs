#region Using Statements
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using GeometricIntersection;

using BSPLoader;

#endregion

namespace Abducted
{
#if WINDOWS || XBOX
    class ZombieThread
    {
        // Constants
        const float DetectionDistance = 100f;
        const float SeparationDistance = 50f;
        const float PlayerSeparationDistance = 100;

        const float SeparationWeight = 1.0f;
        const float PlayerSeparationWeight = 2.0f;
        const float attackWeight = 5.0f;

        const float MoveAcceleration = 700.0f;
        const float MaxMoveSpeed = 150.0f;
        const float AirDragFactor = 0.8f;
        const float GroundDragFactor = 0.7f;
        protected const float GravityAcceleration = -200.0f;
        protected const float MaxFallSpeed = 200.0f;
        const float unitsPerMeter = 100.0f;

        static EventWaitHandle backgroundThreadExit;
        public volatile bool pauseThread = false;
        public volatile bool isPaused = false;
        Thread backgroundThread;
        public static int intersectCount = 0;

        GameMgr gameMgr;
        AbductedGame game;
        BoundingBox modelBounds;

        public int cycleCount = 0;

        /// <summary>
        /// Boundingbox rotation Method
        /// </summary>
        /// <param name="Direction"></param>
        /// <param name="Position"></param>
        /// <returns></returns>
        public BoundingBox GetBoundingBox(float Direction, Vector3 Position)
        {
            Quaternion quat = Quaternion.CreateFromAxisAngle(Vector3.Up, Direction);
            Vector3 min = modelBounds.Max, max = modelBounds.Min;

            if (min.X - max.X < 60f)
                min.X = max.X + 60f;
            if (min.Z - max.Z < 60f)
                min.Z = max.Z + 60f;

            Vector3 boundsPoints1 = Vector3.Transform(max, quat) + Position;
            Vector3 boundsPoints2 = Vector3.Transform(min, quat) + Position;

            max = new Vector3(Math.Min(boundsPoints1.X, boundsPoints2.X), Math.Min(boundsPoints1.Y, boundsPoints2.Y), Math.Min(boundsPoints1.Z, boundsPoints2.Z));
            min = new Vector3(Math.Max(boundsPoints1.X, boundsPoints2.X), Math.Max(boundsPoints1.Y, boundsPoints2.Y), Math.Max(boundsPoints1.Z, boundsPoints2.Z));

            return new BoundingBox(max, min);
        }

        public BoundingBox GetBoundingBox(Vector3 previousPosition, float Direction, Vector3 Position)
        {
            Quaternion quat = Quaternion.CreateFromAxisAngle(Vector3.Up, Direction);
            Vector3 min = modelBounds.Max, max = modelBounds.Min;

            if (min.X - max.X < 60f)
                min.X = max.X + 60f;
            if (min.Z - max.Z < 60f)
                min.Z = max.Z + 60f;

            Vector3 boundsPoints1 = Vector3.Transform(max, quat);
            Vector3 boundsPoints2 = Vector3.Transform(min, quat);

            max = Vector3.Min(boundsPoints1, boundsPoints2);
            min = Vector3.Max(boundsPoints1, boundsPoints2);

            Vector3 currMax = max + Position;
            Vector3 currMin = min + Position;

            Vector3 prevMax = max + previousPosition;
            Vector3 prevMin = min + previousPosition;

            max = Vector3.Min(currMax, prevMax);
            min = Vector3.Max(currMin, prevMin);

            return new BoundingBox(max, min);
        }

        public BoundingBox ModelBounds
        {
            get { return modelBounds; }
            set { modelBounds = value; }
        }

        public ZombieThread(int maxZombies, GameMgr gameMgr, AbductedGame game)
        {
            this.gameMgr = gameMgr;
            zombieInfo = new ZombieInfo.ZombieData[maxZombies];
            zombiePaths = new ZombiePath[maxZombies];
            for (int i = 0; i < maxZombies; i++)
            {
                zombiePaths[i] = new ZombiePath();
            }
            this.game = game;
        }

        public void OnExiting()
        {
            if (backgroundThread != null && backgroundThread.IsAlive)
            {
                backgroundThread.Abort();
            }
        }

        public void Start()
        {
            backgroundThread = new Thread(BackgroundWorkerThread);
            backgroundThreadExit = new ManualResetEvent(false);
            timePerParse = Stopwatch.StartNew();

            backgroundThread.Start();
            started = true;
        }

        public void Kick()
        {
            backgroundThreadExit.Set();
        }

        int currentZombies = 0;
        public int CurrentZombies
        {
            get { return currentZombies; }
            set { currentZombies = value; }
        }

        public bool Busy
        {
            get { return busy; }
            set { busy = value; }
        }

        public bool Started
        {
            get { return started; }
            set { started = value; }
        }

        public bool Done
        {
            get { return done; }
            set { done = value; }
        }

        public void Finish()
        {
            if (backgroundThread != null)
            {
                exit = true;
                backgroundThreadExit.Set();
                backgroundThread.Join();
                done = true;
            }
            else
                done = true;
            backgroundThread = null;
        }

        void BackgroundWorkerThread()
        {
            long lastTime = Stopwatch.GetTimestamp();
            while (!exit)
            {
                backgroundThreadExit.Reset();
                if (game.Paused || pauseThread)
                {
                    backgroundThreadExit.WaitOne(GameSettings.FrameTime);
                    GetGameTime(ref lastTime, true);
                    if (pauseThread)
                    {
                        isPaused = true;
                    }
                }
                else
                {
                    isPaused = false;
                    busy = true;
                    TimeSpan elapsedTime = zThreadTime = GetGameTime(ref lastTime, true);
                    if (elapsedTime.TotalMilliseconds > 100)
                    {
                        elapsedTime = TimeSpan.FromMilliseconds(100);
                    }
                    if (Debugger.IsAttached)
                    {
                        UpdateZombies(elapsedTime, true);
                    }
                    else
                    {
                        try
                        {
                            UpdateZombies(elapsedTime, true);
                        }
                        catch (Exception ex)
                        {
                            game.SetException(ex);
                            break;
                        }
                    }
                    TimeSpan workTime = GetGameTime(ref lastTime, false);
                    busy = false;
                    if (workTime.TotalMilliseconds < GameSettings.FrameTime.TotalMilliseconds)
                    {
                        backgroundThreadExit.WaitOne((int)GameSettings.FrameTime.TotalMilliseconds - (int)workTime.TotalMilliseconds);
                    }
                }
            }
        }

        TimeSpan GetGameTime(ref long lastTime, bool update)
        {
            long now = Stopwatch.GetTimestamp();
            long elapsed = now - lastTime;
            if (update)
            {
                lastTime = now;
            }
            TimeSpan time = TimeSpan.FromTicks(elapsed * 10000000L / Stopwatch.Frequency);
            return time;
        }

        public static bool SafeNav = true;

        float attackDistance = 200f;
        private class ZombiePath
        {
            public int pathCount;
            public int pathLocation;
            public Vector3[] path = new Vector3[16];
            public uint[] polyPath = new uint[16];
        }

        bool busy = false;
        bool started = false;
        bool exit = false;
        bool done = false;

        #region Zombie code

        ZombieInfo.ZombieData[] zombieInfo;
        ZombiePath[] zombiePaths;

        // Player info is synchronized
        object thisLock = new Object();
        PlayerInfo[] playerInfo = new PlayerInfo[4];
        PlayerInfo[] playerInfo2 = new PlayerInfo[4];

        bool[] PositionFree = new bool[4];
        int[] die_test = new int[10];

        Stopwatch timePerParse;
        public TimeSpan zThreadTime;

        #region Collision
        GeometricIntersection.Capsule capsule = new GeometricIntersection.Capsule();
        CollisionRoutines.CollisionPacket cp = new CollisionRoutines.CollisionPacket();
        Vector3[] newPath = new Vector3[100];
        uint[] newPolyPath = new uint[100];

        #endregion
        struct PlayerInfo
        {
            public Vector3 position;
            public Vector3 velocity;
            public bool isAlive;
        }

        public void UpdateZombies(System.TimeSpan elapsedTime, bool threaded)
        {
            intersectCount = 0;
            game.counter.UpdateZombies();
            cycleCount++;

            // Copy player info for quick access
            CopyPlayerInfo();

            gameMgr.zombieInfo2.SaveZombieInfo(threaded);

            // Get our time
            float rt = (float)elapsedTime.TotalSeconds;
            float instantLong = 1;


            AIZombie++;
            if (AIZombie >= currentZombies) AIZombie = 0;
            bool newLOSSet = true;

            Vector3 movement = Vector3.Zero;

            bool playerLos = false;

            for (int i = 0; i < currentZombies; i++)
            {
                ZombieInfo.ZombieData zombieData = gameMgr.zombieInfo2.GetZombieInfo(i);

                attackDistance = zombieData.attackDistance;
                bool isFlyer = zombieData.zombieState == EnemyZombie.ZombieState.FlyAttack;
                bool isMelee = zombieData.zombieState == EnemyZombie.ZombieState.Melee;
                if (zombieData.Valid)
                {
                    zombieInfo[i] = zombieData;
                }

                if (zombieData.isAlive == false)
                {
                    zombieInfo[i].Valid = false;

                    if (AIZombie == i) AIZombie++;
                }
                else
                {
                    float scale = 1.0f;
                    Vector3 target = zombieData.target;

                    if (target == Vector3.Zero)
                    {
                        zombieInfo[i].velocity = Vector3.Zero;
                        zombieInfo[i].Valid = true;
                        continue;
                    }

                    float speed = zombieData.speed * scale;

                    Vector3 pathStart = zombieInfo[i].position;

                    BoundingBox box = GetBoundingBox(zombieInfo[i].direction, zombieInfo[i].position);

                    playerLos = zombieData.playerLOS;
                    float difference = Vector3.Distance(zombieInfo[i].position, target);
                    target.Y = zombieInfo[i].position.Y;
                    float xzDifference2 = Vector3.DistanceSquared(zombieInfo[i].position, target);

                    if (isFlyer)
                    {
                        zombiePaths[i].pathCount = 2;
                        zombiePaths[i].pathLocation = 0;
                        zombiePaths[i].path[0] = zombieInfo[i].position;
                        zombiePaths[i].path[1] = zombieData.target;
                    }
                    else if (playerLos && xzDifference2 < attackDistance * attackDistance)
                    {
                        zombieInfo[i].movement = movement = Vector3.Zero;

                        zombiePaths[i].pathCount = 0;

                        if (AIZombie == i) AIZombie++;
                    }
                    else if (AIZombie == i)
                    {
                        if (newLOSSet)
                        {
                            movement = target - zombieInfo[i].position;
                            movement.Y = 0;
                            Vector3 losLeft = Vector3.Cross(Vector3.Up, movement);

                            losLeft.Normalize();
                            losLeft *= 30;

                            playerLos = false;

                            Vector3 vec = new Vector3(0, 5, 0);
                            bool found = gameMgr.FindPath((zombieInfo[i].position + vec) / 32.0f, (zombieData.target + vec) / 32.0f, newPath, newPolyPath, out newPathCount);
                            zombieInfo[i].Lost = !found && SafeNav;
                            if (!found && SafeNav && zombiePaths[i].pathCount < 10)
                            {
                                bool found2 = gameMgr.FindPath((zombieInfo[i].position + vec) / 32.0f, (zombieInfo[i].goodPosition + vec) / 32.0f, newPath, newPolyPath, out newPathCount);
                                if (!found2)
                                {
                                    zombieInfo[i].position = zombieInfo[i].goodPosition;
                                    zombiePaths[i].pathCount = 0;
                                }
                            }
                            else
                            {
                                zombieInfo[i].goodPosition = zombieInfo[i].position;
                                zombiePaths[i].pathLocation = 0;
                                zombiePaths[i].pathCount = newPathCount;
                                Array.Copy(newPolyPath, zombiePaths[i].polyPath, newPathCount);
                                for (int n = 0; n < newPathCount; n++)
                                {
                                    zombiePaths[i].path[n] = newPath[n] * 32.0f;
                                }
                            }
                            newLOSSet = false;
                        }
                    }




                    Vector3 newPosition = zombieInfo[i].position;
                    #region Movement
                    if (zombiePaths[i].pathCount == 0)
                    {
                        movement = Vector3.Zero;
                    }
                    else
                    {
                        int pathLocation = zombiePaths[i].pathLocation;
                        float distance = MaxMoveSpeed * rt;
                        Vector3 thisPos = zombieInfo[i].position;
                        if (pathLocation >= zombiePaths[i].pathCount - 1)
                        {
                            movement = Vector3.Zero;
                        }
                        else
                        {
                            while (distance > 0)
                            {
                                float pd = Vector3.Distance(thisPos, zombiePaths[i].path[pathLocation + 1]);
                                if (pd > distance || pathLocation + 2 >= zombiePaths[i].pathCount)
                                {
                                    zombiePaths[i].pathLocation = pathLocation;
                                    movement = zombiePaths[i].path[pathLocation + 1] - zombieInfo[i].position;
                                    newPosition = zombiePaths[i].path[pathLocation + 1];
                                    break;
                                }
                                if (pathLocation + 1 < zombiePaths[i].pathCount)
                                {
                                    pathLocation++;
                                    thisPos = zombiePaths[i].path[pathLocation];
                                    zombiePaths[i].pathLocation = pathLocation;
                                    distance -= pd;
                                    if (pathLocation >= zombiePaths[i].pathCount - 1)
                                    {
                                        movement = zombiePaths[i].path[pathLocation] - zombieInfo[i].position;
                                        newPosition = zombiePaths[i].path[pathLocation];

                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (!isFlyer)
                    {
                        movement.Y = 0;
                    }
                    zombieInfo[i].movement = movement;

                    if (movement != Vector3.Zero)
                    {
                        movement.Normalize();
                        if (difference > 2000)
                        {
                            movement *= 5;
                        }
                        else
                        {
                            movement *= 5 + 20 * (1 - (difference / 2000));
                        }
                    }

                    if (isFlyer)
                    {
                        movement += CalculateSeparation(false, i, 3.0f);
                    }
                    else
                    {
                        movement += CalculateSeparation(isMelee, i, zombieInfo[i].scale);
                    }

                    float maxRotationSpeed = MathHelper.Pi / 40.0f;
                    float turningAngle = (float)Math.Atan2(movement.X, movement.Z);
                    float difference_RAD = CollisionModel.WrapAngle((turningAngle - zombieInfo[i].direction));
                    difference_RAD = MathHelper.Clamp(difference_RAD, -maxRotationSpeed, maxRotationSpeed);
                    zombieInfo[i].Valid = true;
                    zombieInfo[i].direction = CollisionModel.WrapAngle(zombieInfo[i].direction + difference_RAD);
                    #endregion
                    if (isFlyer)
                    {
                        if (movement != Vector3.Zero)
                        {
                            movement.Normalize();
                        }

                        Vector3 intPoint;
                        Level.CollisionPlane plane;
                        Level.CollisionModel collModel;
                        CollisionRoutines.CollisionType result = CollisionRoutines.GetLevelIntersect(new Ray(zombieInfo[i].position, movement), gameMgr.Level, out intPoint, out plane, out collModel);
                        if (result == CollisionRoutines.CollisionType.Wall && Vector3.DistanceSquared(zombieInfo[i].position, intPoint) < 50 * 50)
                        {
                            Vector3 movementLeft = Vector3.Transform(movement, Quaternion.CreateFromAxisAngle(Vector3.Up, MathHelper.ToRadians(60))); ;
                            Vector3 movementRight = Vector3.Transform(movement, Quaternion.CreateFromAxisAngle(Vector3.Up, MathHelper.ToRadians(-60)));

                            CollisionRoutines.CollisionType resultLeft = CollisionRoutines.GetLevelIntersect(new Ray(zombieInfo[i].position, movementLeft), gameMgr.Level, out intPoint, out plane, out collModel);
                            float distanceLeft = Vector3.DistanceSquared(zombieInfo[i].position, intPoint);

                            CollisionRoutines.CollisionType resultRight = CollisionRoutines.GetLevelIntersect(new Ray(zombieInfo[i].position, movementRight), gameMgr.Level, out intPoint, out plane, out collModel);
                            float distanceRight = Vector3.DistanceSquared(zombieInfo[i].position, intPoint);

                            bool blockedLeft = (resultLeft == CollisionRoutines.CollisionType.Wall && distanceLeft <= 40 * 40);
                            bool blockedRight = (resultRight == CollisionRoutines.CollisionType.Wall && distanceRight <= 40 * 40);

                            if (!blockedLeft && !blockedRight)
                                if (distanceLeft > distanceRight)
                                {
                                    movement = movementLeft;
                                }
                                else
                                {
                                    movement = movementRight;
                                }
                            else if (!blockedLeft)
                            {
                                movement = movementLeft;
                            }
                            else if (!blockedRight)
                            {
                                movement = movementRight;
                            }
                            else
                            {
                                movementLeft = movement;
                                movement.Y = 0;
                                resultLeft = CollisionRoutines.GetLevelIntersect(new Ray(zombieInfo[i].position, movementLeft), gameMgr.Level, out intPoint, out plane, out collModel);
                                distanceLeft = Vector3.DistanceSquared(zombieInfo[i].position, intPoint);
                                if (distanceLeft > 40.0f * 40)
                                {
                                    movement = movementLeft;
                                }
                                else
                                {
                                    movement = Vector3.Zero;
                                }
                            }
                        }
                        int itsc = CollisionRoutines.intersectCount;
                        if (itsc > intersectCount) intersectCount = itsc;

                        zombieInfo[i].velocity.X *= AirDragFactor;
                        zombieInfo[i].velocity.Y *= AirDragFactor;
                        zombieInfo[i].velocity.Z *= AirDragFactor;
                        if (rt == 0)
                        {
                            rt = 0.0001f;

                        }
                        float ourSpeed = (float)Math.Max(MoveAcceleration, MaxMoveSpeed * speed * 0.3f / rt);
                        zombieInfo[i].velocity.X += instantLong * movement.X * ourSpeed * rt;
                        zombieInfo[i].velocity.Y += instantLong * movement.Y * ourSpeed * rt;
                        zombieInfo[i].velocity.Z += instantLong * movement.Z * ourSpeed * rt;
                        zombieInfo[i].velocity.X = MathHelper.Clamp(zombieInfo[i].velocity.X, -speed * MaxMoveSpeed, speed * MaxMoveSpeed);
                        zombieInfo[i].velocity.Y = MathHelper.Clamp(zombieInfo[i].velocity.Y, -speed * MaxMoveSpeed, speed * MaxMoveSpeed);
                        zombieInfo[i].velocity.Z = MathHelper.Clamp(zombieInfo[i].velocity.Z, -speed * MaxMoveSpeed, speed * MaxMoveSpeed);
                        Vector3 goalMovement = zombieInfo[i].velocity * rt;
                        if (Math.Abs(newPosition.X - zombieInfo[i].position.X) > goalMovement.X)
                        {
                            zombieInfo[i].position.X += goalMovement.X;
                        }
                        else
                        {
                            zombieInfo[i].position.X = newPosition.X;
                        }

                        if (Math.Abs(newPosition.Y - zombieInfo[i].position.Y) > goalMovement.Y)
                        {
                            zombieInfo[i].position.Y += goalMovement.Y;
                        }
                        else
                        {
                            zombieInfo[i].position.Y = newPosition.Y;
                        }

                        if (Math.Abs(newPosition.Z - zombieInfo[i].position.Z) > goalMovement.Z)
                        {
                            zombieInfo[i].position.Z += goalMovement.Z;
                        }
                        else
                        {
                            zombieInfo[i].position.Z = newPosition.Z;
                        }
                        if (zombieData.addSpeed)
                            zombieInfo[i].position += zombieData.velocity * rt;

                        CheckPosition(i, pathStart);
                    }
                    else
                    {
                        float ourSpeed = (float)Math.Max(MoveAcceleration, MaxMoveSpeed * speed * 0.3f / rt);
                        // Apply acceleration
                        zombieInfo[i].velocity.X += instantLong * movement.X * ourSpeed * rt;
                        zombieInfo[i].velocity.Z += instantLong * movement.Z * ourSpeed * rt;

                        // Prevent the player from running faster than his top speed.            
                        Vector2 flatVelocity = new Vector2(zombieInfo[i].velocity.X, zombieInfo[i].velocity.Z);
                        if (flatVelocity.Length() > speed * MaxMoveSpeed)
                        {
                            flatVelocity = Vector2.Normalize(flatVelocity) * speed * MaxMoveSpeed;
                            zombieInfo[i].velocity.X = flatVelocity.X;
                            zombieInfo[i].velocity.Z = flatVelocity.Y;
                        }

                        // Apply psuedo-drag horizontally.
                        zombieInfo[i].velocity.X *= GroundDragFactor;
                        zombieInfo[i].velocity.Z *= GroundDragFactor;

                        isOnGround = true;
                        float Y = zombieInfo[i].position.Y;

                        float gravity;

                        gravity = MathHelper.Clamp(zombieInfo[i].velocity.Y + GravityAcceleration * rt * 2, -400, 400);

                        zombieInfo[i].velocity.Y = 0;

                        Vector3 adjustedVelocity = zombieInfo[i].velocity;

                        float zombieY;
                        float scaleGround = 1;

                        if (zombieData.addSpeed)
                        {
                            zombieY = zombieData.velocity.Y;
                            zombieData.velocity.Y = 0;
                            adjustedVelocity += zombieData.velocity;
                        }
                        else
                        {
                            zombieY = 0;
                        }

                        Vector3 targetPosition = zombieInfo[i].position + adjustedVelocity * rt;

                        Vector3 vox = new Vector3(0, 10 * zombieInfo[i].scale, 0);
                        Vector3 velocity = adjustedVelocity * rt;

                        Vector3 newPos = CollideAndSlide(true, zombieInfo[i].position + vox, targetPosition + vox, zombieInfo[i].scale * (scaleGround));
                        newPos -= vox;

                        if (Vector3.DistanceSquared(newPos, zombieInfo[i].position) < Vector3.DistanceSquared(newPos, targetPosition))
                        {
                            zombieInfo[i].Lost = true;
                        }

                        if (rt == 0)
                        {
                            rt = 0.0001f;
                        }
                        zombieInfo[i].velocity = (newPos - zombieInfo[i].position) / rt;

                        if (zombieData.addSpeed)
                        {
                            if (Math.Abs(targetPosition.X - newPos.X) < 2)
                                zombieInfo[i].velocity.X -= zombieData.velocity.X;
                            else
                                zombieInfo[i].velocity.X = 0;
                            if (Math.Abs(targetPosition.Z - newPos.Z) < 2)
                                zombieInfo[i].velocity.Z -= zombieData.velocity.Z;
                            else
                                zombieInfo[i].velocity.Z = 0;
                        }

                        zombieInfo[i].position.X = newPos.X;
                        zombieInfo[i].position.Z = newPos.Z;

                        zombieInfo[i].velocity.Y = gravity;

                        if (zombieData.addSpeed)
                        {
                            gravity += zombieY;
                        }
                        zombieInfo[i].position.Y += gravity * rt;
                        Vector3 intPoint;
                        Level.CollisionPlane plane;
                        Level.CollisionModel collModel;

                        CollisionRoutines.CollisionType result = CollisionRoutines.GetLevelIntersect(new Ray(zombieInfo[i].position + new Vector3(0, 40, 0), Vector3.Down), gameMgr.Level, out intPoint, out plane, out collModel);

                        int itsc = CollisionRoutines.intersectCount;
                        if (itsc > intersectCount) intersectCount = itsc;
                        if (result != CollisionRoutines.CollisionType.None)
                            if (zombieInfo[i].position.Y <= intPoint.Y + 0.1f)
                            {
                                float yTarget = intPoint.Y + 0.1f;
                                float maxMove = rt * MaxFallSpeed * 0.5f;
                                if (yTarget - zombieInfo[i].position.Y > maxMove)
                                {
                                    zombieInfo[i].position.Y += maxMove;
                                }
                                else
                                    zombieInfo[i].position.Y = yTarget;
                                zombieInfo[i].velocity.Y = 0;
                            }
                            else
                            {
                                zombieInfo[i].velocity.Y = gravity - (zombieData.addSpeed ? zombieY : 0);
                            }
                        CheckPosition(i, pathStart);

                    }
                    savePos = zombieInfo[i].position;
                }
            }

            gameMgr.zombieInfo.UpdateZombieInfo(zombieInfo);

            gameMgr.zombieInfo.CommitZombieInfo(threaded);
        }

        // Compute the separation of the zombies from one another
        Vector3 CalculateSeparation(bool ignorePlayer, int index, float scale)
        {
            float seperationD;
            if (scale >= PlayerSeparationWeight)
                seperationD = SeparationDistance * scale;
            else
                seperationD = SeparationDistance;


            Vector3 separation = Vector3.Zero;
            // Determine the separation of other zombies
            for (int i = 0; i < currentZombies; i++)
            {
                if (zombieInfo[i].isAlive == false) continue;
                float distance = Vector3.Distance(zombieInfo[i].position,
                    zombieInfo[index].position);

                // If the zombie is too close, it should move away
                if (i != index &&
                    distance < seperationD &&
                    seperationD != 0.0f)
                {
                    float strength = SeparationWeight *
                        (1.0f - distance / seperationD) * scale;

                    Vector3 Directionseparation =
                        zombieInfo[index].position - zombieInfo[i].position;
                    if (Directionseparation == Vector3.Zero)
                        Directionseparation = Vector3.Forward;
                    else
                        Directionseparation.Normalize();

                    if (!float.IsNaN(Directionseparation.X) && !float.IsNaN(strength))
                    {
                        separation += strength * Directionseparation * 2;
                    }
                }
            }
            // We don't care about the player

            if (ignorePlayer) return separation;
            for (int i = 0; i < playerInfo2.Length; i++)
            {
                if (playerInfo2[i].isAlive == false) continue;

                // Get the distance between the zombie and the player
                float distance = Vector3.Distance(playerInfo2[i].position,
                    zombieInfo[index].position);

                if (distance < DetectionDistance)
                {
                    // The strength of the separation
                    float strength = scale * 2 * (1.0f - distance / DetectionDistance);

                    Vector3 Direction = zombieInfo[index].position -
                        playerInfo2[i].position;

                    // Normalize the Direction
                    if (Direction != Vector3.Zero)
                        Direction.Normalize();

                    if (!float.IsNaN(Direction.X) && !float.IsNaN(strength))
                    {
                        separation += strength * Direction;
                    }
                }
            }


            return separation;
        }

        // Compute the cohesion for a given zombie, which is how much it 
        // wants to move towards the squad
        Vector3 CalculateCohesion(EnemySquad squad, int index)
        {
            // Note that we don't Normalize - otherwise, we wouldn't take
            // into account how far away each zombie is.
            // Cohesion says that zombies who are far from the center of 
            // the group should want to move more towards the group than 
            // zombies who are already close.
            Vector3 cohesion = Vector3.Zero;
            for (int i = 0; i < squad.Count; i++)
            {
                if (squad[i].IsAlive == false) continue;

                // Get the distance between the zombie and the squad
                float distance = Vector3.Distance(squad[i].Position,
                    zombieInfo[index].position);
                // If the zombie is close, it should want to move towards the 
                // squad
                if (i != index && distance > SeparationDistance &&
                    distance < DetectionDistance)
                {
                    // The strength of the cohesion.
                    // 50 is subtracted from the distance, so that once you're
                    // 50 units away, you start getting pulled towards the group.
                    float strength = 0.1f *
                        (float)Math.Pow((distance - SeparationDistance) /
                        50.0, 2.0);

                    Vector3 Direction = squad[i].Position -
                        zombieInfo[index].position;
                    if (Direction == Vector3.Zero)
                        Direction = Vector3.Forward;
                    else
                        Direction.Normalize();

                    cohesion += strength * Direction;

                }
            }

            return cohesion;
        }

        // Locking version of settingplayer info
        public void SetPlayerInfo(int index, Vector3 position, Vector3 velocity, bool isAlive)
        {
            lock (thisLock)
            {
                playerInfo[index].position = position;
                playerInfo[index].velocity = velocity;
                playerInfo[index].isAlive = isAlive;
            }
        }

        // Locking version of copy player info
        public void CopyPlayerInfo()
        {
            lock (thisLock)
            {
                for (int i = 0; i < playerInfo.Length; i++)
                {
                    playerInfo2[i] = playerInfo[i];
                }
            }
        }

        public void GetZombieInfo(ZombieInfo[] zombieInfo)
        {
            this.zombieInfo.CopyTo(zombieInfo, 0);
        }

        public void SetZombieInfo(ZombieInfo[] zombieInfo)
        {
            zombieInfo.CopyTo(this.zombieInfo, 0);
        }

        private Vector3 GetClosestPlayer(Vector3 position, float maxVelocity, out float newScale)
        {
            float distanceToP = 0f;
            int closestPlayer = -1;
            newScale = 1f;
            for (int i = 0; i < playerInfo2.Length; i++)
            {
                if (playerInfo2[i].isAlive == false) continue;

                if (closestPlayer < 0)
                {
                    distanceToP = Vector3.Distance(playerInfo2[i].position, position);
                    closestPlayer = i;
                }
                if (Vector3.Distance(playerInfo2[i].position, position) < distanceToP)
                {
                    distanceToP = Vector3.Distance(playerInfo2[i].position, position);
                    closestPlayer = i;
                }
            }

            if (closestPlayer < 0)
            {
                return Vector3.Zero;
            }

            float velMult = 0.0f;
            switch (GameSettings.DifficultySelect)
            {
                case GameSettings.Difficulty.Easy:
                    velMult = 0.9f;
                    break;
                case GameSettings.Difficulty.Normal:
                    velMult = 1.0f;
                    break;
                case GameSettings.Difficulty.Hard:
                    velMult = 1.2f;
                    break;
                case GameSettings.Difficulty.Insane:
                    velMult = 1.4f;
                    break;
            }
            float time = maxVelocity == 0 ? 0 : distanceToP / maxVelocity;

            Vector3 target = (playerInfo2[closestPlayer].velocity) * time * velMult;
            float dot = Vector3.Dot(Vector3.Normalize(playerInfo[closestPlayer].velocity), Vector3.Normalize(playerInfo[closestPlayer].position - position));
            if (dot > AirDragFactor)
            {
                newScale = 1f + (dot - AirDragFactor);
            }
            dot = dot < 0 ? dot + 1 : 1;
            target = playerInfo2[closestPlayer].position;

            return target;
        }

        private Vector3 TryWalk(Vector3 position, bool playerLos, out bool valid)
        {
            valid = false;
            float xa, xs, za, zs;

            gameMgr.GetLineIntersect(position, position + new Vector3(2000, 0, 0), out xa);
            gameMgr.GetLineIntersect(position, position + new Vector3(-2000, 0, 0), out xs);
            gameMgr.GetLineIntersect(position, position + new Vector3(0, 0, 2000), out za);
            gameMgr.GetLineIntersect(position, position + new Vector3(0, 0, -2000), out zs);
            float x;
            Vector3 xq;
            if (xa > xs)
            {
                x = xa; xq = Vector3.Right;
            }
            else
            {
                x = xs; xq = Vector3.Left;
            }
            float z;
            Vector3 zx;
            if (za > zs)
            {
                z = za; zx = Vector3.Backward;
            }
            else
            {
                z = zs; zx = Vector3.Forward;
            }
            Vector3 c;
            if (z > x)
            {
                c = zx;
            }
            else
            {
                c = xq;
            }
            return c;
        }

        private Vector3 CheckTile(Vector3 position, bool playerLos, out bool valid)
        {
            valid = true;
            return Vector3.Zero;
        }

        public void CheckPosition(int index, Vector3 previousPosition)
        {
            if (float.IsNaN(zombieInfo[index].position.X))
            {
                zombieInfo[index].position = previousPosition;
                zombieInfo[index].velocity = Vector3.Zero;
            }
        }
        // check position of someone
        public bool CheckPosition(Vector3 position)
        {
            return (float.IsNaN(position.X) || float.IsNaN(position.Y) || float.IsNaN(position.Z));
        }

        public Vector3 CollideAndSlide(bool enemy, Vector3 previousPosition, Vector3 position, float scale)
        {
            Vector3 newPosition = position - previousPosition;
            float radius = 20 * scale;
            Vector3 offset = Vector3.Up * radius;

            Vector3 verticalVelocity = newPosition.Y * Vector3.Up;
            float newPositionTempY = position.Y;

            newPosition.Y = 0;
            position.Y = previousPosition.Y;

            Vector3 direction;
            if (newPosition == Vector3.Zero)
            {
                direction = Vector3.Down;
            }
            else
            {
                direction = Vector3.Normalize(newPosition);
            }

            Vector3 newSpace = (previousPosition + offset) / radius;
            Vector3 normalizedVelocity = newPosition / radius;

            collisionRecursionDepth = 0;

            Ray spine = new Ray(previousPosition + offset - radius * direction, newPosition + radius * direction * 2);
            capsule.Spine = spine;
            capsule.Radius = radius;

            Vector3 midPoint = (previousPosition + position) / 2 + Vector3.Up * radius;
            float halfRadius = radius + (Vector3.Distance(previousPosition, position) / 2);
            BoundingSphere bounds = new BoundingSphere(midPoint, halfRadius);

            newPosition = CollideWithWorld(enemy, capsule, bounds, newSpace, normalizedVelocity, new Vector3(1.0f, 1.0f, 1.0f));
            CheckPosition(newPosition);

            isOnGround = false;
            Vector3 returnPosition = newPosition * radius;

            returnPosition.Y = newPositionTempY;

            if (isOnGround == false)
            {
                if (wasOnGround > 0)
                    isOnGround = true;
                wasOnGround--;
            }
            else
                wasOnGround = 5;

            if (CheckPosition(returnPosition))
                returnPosition = previousPosition;
            return returnPosition;
        }

        Vector3 CollideWithWorld(bool enemy, GeometricIntersection.Capsule capsule, BoundingSphere bounds, Vector3 position, Vector3 velocity, Vector3 velocityMask)
        {
            float unitsPerMeter = 1.0f;
            float veryCloseDistance = 0.005f * unitsPerMeter;

            // Do we need to worry about recursion? If so, is it too much? 
            if (collisionRecursionDepth > 5)
                return position;

            cp.velocity = velocity;
            cp.normalizedVelocity = velocity;
            cp.normalizedVelocity.Normalize();
            cp.basePoint = position;
            cp.foundCollision = false;

            CollisionRoutines.checkCollision(enemy, gameMgr, gameMgr.Level, capsule, bounds, cp);

            // If we didn't hit anything, then we can just move to end of
            // our line segment. 
            if (cp.foundCollision == false || CheckPosition(cp.intersectionPoint))
            {
                Vector3 endPoint = position + velocity;
                CheckPosition(endPoint);
                return endPoint;
            }

            // Determine how far we should travel up to point of intersection.
            // But before we do, push back the intersection point by a very
            // small amount.  We want to prevent infinitely recursive calls 
            // to collideWith, which can happen if we don't push it away from
            // the intersection point.
            isOnGround = true;
            Vector3 destinationPoint = position + velocity;
            Vector3 newBasePoint = position;
            if (cp.nearestDistance > veryCloseDistance)
            {
                Vector3 v = Vector3.Normalize(velocity);
                v = v * (cp.nearestDistance - veryCloseDistance);
                newBasePoint = cp.basePoint + v; ;
                v.Normalize();
                cp.intersectionPoint -= veryCloseDistance * v;
            }
            else
            {
                Vector3 v = Vector3.Normalize(cp.basePoint - cp.intersectionPoint);
                v = v * veryCloseDistance;
                newBasePoint += v; ;
            }

            // Determine our sliding plane.
            Vector3 slidePlaneOrigin = cp.intersectionPoint;
            Vector3 slidePlaneNormal = newBasePoint - cp.intersectionPoint;
            slidePlaneNormal.Normalize();
            Plane slidingPlane = new Plane(slidePlaneNormal,
                Vector3.Dot(slidePlaneNormal, -slidePlaneOrigin));

            // Project the destination point onto the sliding plane.
            Vector3 newDestinationPoint = destinationPoint -
                CollisionRoutines.SignedDistanceTo(slidingPlane,
                destinationPoint) * slidePlaneNormal;

            // Generate the slide vector, which will become our new velocity 
            // vector for the next iteration
            Vector3 newVelocityVector = (newDestinationPoint -
                cp.intersectionPoint) * velocityMask;

            CheckPosition(newBasePoint);

            if (newVelocityVector.Length() < veryCloseDistance)
                return newBasePoint;

            collisionRecursionDepth++;
            return CollideWithWorld(enemy, capsule, bounds, newBasePoint, newVelocityVector, velocityMask);
        }

        Vector3 savePos;
        // Which direction the zombies should perform their search.  We
        // alternate, to avoid a bias.
        static int DirSelect;
        int AIZombie = 0;
        int collisionRecursionDepth = 0;
        bool isOnGround;

        int wasOnGround = 0;
        int newPathCount = 0;

        #endregion
    }
#else
	class ZombieThread
	{

	}
#endif
}
