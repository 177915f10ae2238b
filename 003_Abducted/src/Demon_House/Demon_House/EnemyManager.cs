/*
 * Manages a fixed pool of enemies: the model for each enemy type, spawning, per-frame update,
 * drawing, checkpoints and the aim target under the crosshair. LoadContent builds the shared
 * ZombieModel table and creates MaxZombies EnemyZombie objects once. Reset then moves every pool
 * member into deadZombies. SpawnEnemy moves a free member from deadZombies to aliveZombies and
 * configures it through InitializeEnemy, and Update moves it back once it reports IsDead. Update
 * also zeroes the copter and buzz volume targets before updating the enemies, so the loop sounds
 * follow whatever SetCopterSound or SetBuzzSound request during that frame.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using static BSPLoader.Level;
#endregion

namespace Abducted
{
    class EnemyManager
    {
        #region EnemyModelType

        /// <summary>
        /// Integer ids for enemy kinds; each value is also the slot index into enemyModels, and
        /// MaxEnemyTypes sizes that array.
        /// </summary>
        public static class EnemyModelType
        {
            public const int Copter = 0;
            public const int Mech = 1;
            public const int Skeleton = 2;
            public const int Wraith = 3;
            public const int Grunt = 4;
            public const int SteamJack = 5;
            public const int Copter2 = 6;
            public const int Mechanic = 7;
            public const int Mechanic2 = 8;
            public const int Villain = 9;
            public const int Boss = 10;
            public const int MaxEnemyTypes = 11;
        };
        #endregion

        #region ScreenBounds

        /// <summary>
        /// A pair of 2D corners in the coordinates returned by gameMgr.Project; CheckMonsterFOV
        /// fills one per candidate enemy and copies the chosen one to its out parameter.
        /// </summary>
        public struct ScreenBounds
        {
            private Vector2 min;

            public Vector2 Min
            {
                get { return min; }
                set { min = value; }
            }
            private Vector2 max;

            public Vector2 Max
            {
                get { return max; }
                set { max = value; }
            }
        }

        #endregion

        #region Readonly data members

        public EnemyZombie Boss;
        /// <summary>
        /// True while Boss holds an enemy; Reset sets Boss back to null, which ends the boss fight
        /// state.
        /// </summary>
        public bool BossFight { get { return (Boss!=null); } }

        // This entire system only works for a fairly small number of enemies.
        private const int screenCount = 10;
        /// <summary>
        /// Cap on simultaneously alive enemies checked by both SpawnEnemy overloads and checkpoint
        /// restore, separate from the pool size MaxZombies.
        /// </summary>
        const int maxEnemies = 20;
        /// <summary>
        /// Size of the preallocated pool; LoadContent creates exactly this many EnemyZombie
        /// objects.
        /// </summary>
        public const int MaxZombies = 50;
        /// <summary>
        /// Every pool member belongs here for the manager's lifetime; deadZombies and aliveZombies
        /// are rebuilt from it by Reset and RestoreCheckPoint.
        /// </summary>
        private List<EnemyZombie> allZombies = new List<EnemyZombie>(EnemyManager.MaxZombies); // All zombie objects
        private List<EnemyZombie> deadZombies = new List<EnemyZombie>(EnemyManager.MaxZombies); // All dead zombies
        /// <summary>
        /// Only members of this list are updated, drawn, collided, trigger-tested and considered
        /// for aiming.
        /// </summary>
        private List<EnemyZombie> aliveZombies = new List<EnemyZombie>(EnemyManager.MaxZombies); // All alive zombies
        private List<TriggerAction> doneAction = new List<TriggerAction>();
        private List<TriggerAction> startAction = new List<TriggerAction>();

        // We keep track of ZombieModel that have been loaded into memory
        public ZombieModel[] enemyModels = new ZombieModel[(int)EnemyModelType.MaxEnemyTypes];

        #endregion

        #region Variable data members

        // All enemies created yet 
        public EnemyZombie[] zombies = new EnemyZombie[MaxZombies];
        /// <summary>
        /// Incremented by Update each time an enemy is moved from the alive list to the dead list.
        /// </summary>
        private int deadZombieCount = 0;
        /// <summary>
        /// Used both as the alive count tested against maxEnemies and as the scan index in GetEnemy
        /// and Update, so its value at any moment depends on which of those ran last.
        /// </summary>
        private int currentZombies = 0;

        private string[] enemyNameList = new string[EnemyManager.MaxZombies];

        // Environmental Sounds
        SoundEffectInstance copterSoundInstance = null;
        /// <summary>
        /// Target volume for the shared copter loop, rebuilt every frame from SetCopterSound calls;
        /// currentCopterVolume moves toward it in PlayCopterSound.
        /// </summary>
        float newCopterVolume = 0;
        float currentCopterVolume = 0;
        bool copterPlaying = false;

        /// <summary>
        /// Same fade scheme as the copter sound, applied to a second shared looping sound.
        /// </summary>
        SoundEffectInstance buzzSoundInstance = null;
        float newBuzzVolume = 0;
        float currentBuzzVolume = 0;
        bool buzzPlaying = false;
        #endregion

        GameMgr gameMgr;

        /// <summary>
        /// Only stores the game manager; models and the enemy pool are created later by
        /// LoadContent.
        /// </summary>
        public EnemyManager(GameMgr gameMgr)
        {
            this.gameMgr = gameMgr;
        }

        #region EnemyStuff

        /// <summary>
        /// Maps a name to an EnemyModelType id, case-insensitively, so "Grunt" and "GRUNT" both
        /// give 4. Any other string throws InvalidOperationException.
        /// </summary>
        public static int GetEnemyModelType(string type)
        {
            switch (type.ToLower())
            {
                case "copter": return EnemyModelType.Copter;
                case "copter2": return EnemyModelType.Copter2;
                case "mech": return EnemyModelType.Mech;
                case "skeleton": return EnemyModelType.Skeleton;
                case "wraith": return EnemyModelType.Wraith;
                case "grunt": return EnemyModelType.Grunt;
                case "steamjack": return EnemyModelType.SteamJack;
                case "mechanic": return EnemyModelType.Mechanic;
                case "mechanic2": return EnemyModelType.Mechanic2;
                case "boss": return EnemyModelType.Boss;
                case "villain": return EnemyModelType.Villain;
                // Model paths are accepted for six of the types; copter, copter2, mech, mechanic
                // and mechanic2 are reachable only through their short names.
                case "models/cf_models/wraith.mdl": return EnemyModelType.Wraith;
                case "models/cf_models/skeleton.mdl": return EnemyModelType.Skeleton;
                case "models/cf_models/grunt.mdl": return EnemyModelType.Grunt;
                case "models/cf_models/boss.mdl": return EnemyModelType.Boss;
                case "models/cf_models/villain.mdl": return EnemyModelType.Villain;
                case "models/cf_models/steamjack.mdl": return EnemyModelType.SteamJack;
                default: throw new InvalidOperationException("Illegal Monster Type");
            }
        }

        /// <summary>
        /// Returns the first alive enemy whose EnemyModelType equals type, or null. The scan uses
        /// currentZombies as its index, so afterwards that field holds the match index or, when
        /// nothing matched, the alive count.
        /// </summary>
        public EnemyZombie GetEnemy(int type)
        {
            currentZombies = 0;
            while (currentZombies < aliveZombies.Count)
            {
                EnemyZombie enemy = aliveZombies[currentZombies];
                if (enemy.EnemyModelType == type)
                {
                    return enemy;
                }
                currentZombies++;
            }
            return null;
        }

        /// <summary>
        /// Picks the nearest alive enemy that is in the camera frustum, overlaps the aim window
        /// around the screen point 0.5,0.5 by at most range on each axis, and is the first thing an
        /// unobstructed shot from the camera to its centre hits as an enemy. Its projected bounds
        /// go to screenOffset; with no candidate the result is null and screenOffset keeps default
        /// zero corners.
        /// </summary>
        public CollisionModel CheckMonsterFOV(Camera camera, Vector2 range, out ScreenBounds screenOffset)
        {
            Matrix viewProjection = camera.View * camera.Projection;
            screenOffset = new ScreenBounds();

            CollisionModel closestModel = null;
            for (int i = 0; i < aliveZombies.Count; i++)
            {
                BoundingBox boundingBox = aliveZombies[i].EnemyBoundingBox;
                
                Vector3 MonsterCenter = Vector3.Zero;
                Vector2 Min;
                Vector2 Max;
                ScreenBounds monsterScreenBounds = new ScreenBounds();

                // Enemies whose bounding box lies wholly outside the frustum are skipped before
                // any projection or ray work.
                if (camera.Frustum.Intersects(boundingBox))
                {
                    MonsterCenter = (boundingBox.Min + boundingBox.Max) / 2.0f;
                    float xExtra;
                    float yExtra;
                    // Boxes under 30 units tall use a 10 by 10 margin around the box centre.
                    // Taller ones aim 20 units below the top of the box with a 10 wide, 20 tall
                    // margin. For example, a box from Y 0 to 70 gets a centre Y of 50 and a
                    // vertical span of 30 to 70.
                    if (boundingBox.Max.Y - boundingBox.Min.Y < 30)
                    {
                        xExtra = 10.0f;
                        yExtra = 10.0f;
                    }
                    else
                    {
                        xExtra = 10.0f;
                        yExtra = 20.0f;
                        MonsterCenter.Y = boundingBox.Max.Y - 20.0f;
                    }
                    // Crossing the view direction with Up gives a horizontal vector sideways to
                    // the line of sight, so the two projected corners spread across the screen
                    // whatever the viewing angle.
                    Vector3 orderDirection = Vector3.Cross(MonsterCenter - camera.CameraPosition, Vector3.Up);
                    orderDirection.Y = 0.0f;
                    // A zero sideways vector means the camera is straight above or below the
                    // centre. In that case the plain box centre is restored and projected with an
                    // axis-aligned margin instead.
                    if (orderDirection == Vector3.Zero)
                    {
                        MonsterCenter = (boundingBox.Min + boundingBox.Max) / 2.0f;
                        Vector3 min = gameMgr.Project(MonsterCenter - Vector3.One * xExtra, viewProjection);
                        Vector3 max = gameMgr.Project(MonsterCenter + Vector3.One * xExtra, viewProjection);
                        Min = new Vector2(min.X, min.Y);
                        Max = new Vector2(max.X, max.Y);
                    }
                    else
                    {
                        orderDirection.Normalize();
                        // One corner sits to one side and below the centre, the other to the
                        // opposite side and above it; Vector2.Min and Max below sort them into
                        // screen order.
                        Vector3 temp = MonsterCenter + orderDirection * xExtra;
                        temp.Y = MonsterCenter.Y - yExtra;
                        Vector3 tempSPoint = gameMgr.Project(temp, viewProjection);
                        Min = new Vector2(tempSPoint.X, tempSPoint.Y);
                        Vector3 temp2 = MonsterCenter - orderDirection * xExtra;
                        temp2.Y = MonsterCenter.Y + yExtra;
                        tempSPoint = gameMgr.Project(temp2, viewProjection);
                        Max = new Vector2(tempSPoint.X, tempSPoint.Y);
                    }
                        

                    monsterScreenBounds.Min = Vector2.Min(Min, Max);
                    monsterScreenBounds.Max = Vector2.Max(Min, Max);

                    //Make sure it's in the aiming screen location
                    bool horizontalCheck = false;
                    bool veritalCheck = false;

                    // The horizontal test passes if either edge is within range.X of 0.5 or the
                    // span straddles 0.5. With range.X 0.1, an X span of 0.58 to 0.8 passes
                    // through its left edge (0.08 < 0.1), while 0.62 to 0.8 fails all three tests.
                    if (System.Math.Abs(0.5f - monsterScreenBounds.Max.X) < range.X)
                        horizontalCheck = true;
                    else if (System.Math.Abs(0.5f - monsterScreenBounds.Min.X) < range.X)
                        horizontalCheck = true;
                    else if (monsterScreenBounds.Min.X < 0.5f && monsterScreenBounds.Max.X > 0.5f)
                        horizontalCheck = true;

                    // The same three-way test on Y with range.Y.
                    if (System.Math.Abs(0.5f - monsterScreenBounds.Max.Y) < range.Y)
                        veritalCheck = true;
                    else if (System.Math.Abs(0.5f - monsterScreenBounds.Min.Y) < range.Y)
                        veritalCheck = true;
                    else if (monsterScreenBounds.Min.Y < 0.5f && monsterScreenBounds.Max.Y > 0.5f)
                        veritalCheck = true;

                    if (horizontalCheck)
                    {
                        if (veritalCheck)
                        {
                            Vector3 NormalResult;
                            Plane planeResult;
                            CollisionModel collisionModelResult;
                            BSPLoader.Level.CollisionModel collisionMesh;
                            // The shot runs from the camera to the aim centre; the enemy counts
                            // only when the first hit reported is of type Enemy, so walls in
                            // between exclude it.
                            if (gameMgr.GetShotIntersect(true, 0, camera.CameraPosition, MonsterCenter, out planeResult, out NormalResult, out collisionModelResult, out collisionMesh) == CollisionRoutines.CollisionType.Enemy)
                            {
                                if (closestModel == null)
                                {
                                    closestModel = aliveZombies[i];
                                    screenOffset.Max = monsterScreenBounds.Max;
                                    screenOffset.Min = monsterScreenBounds.Min;
                                }
                                else if (Vector3.DistanceSquared(aliveZombies[i].Position,camera.CameraPosition) < Vector3.DistanceSquared(closestModel.Position,camera.CameraPosition))
                                {
                                    // A nearer hit replaces the current choice, comparing squared
                                    // distances from each enemy's Position to the camera, and its
                                    // screen bounds replace the earlier ones.
                                    closestModel = aliveZombies[i];
                                    screenOffset.Max = monsterScreenBounds.Max;
                                    screenOffset.Min = monsterScreenBounds.Min;
                                }
                            }
                        }
                    }
                }
            }
            return closestModel;
        }

        /// <summary>
        /// Builds one pool member: loads its content, gives it a pistol and Fire ranged attack,
        /// marks it unspawned and registers it in gameMgr.Enemies.
        /// </summary>
        public EnemyZombie AddZombie(ContentManager content, GraphicsDevice graphics, int index)
        {

            EnemyZombie enemyZombie = new EnemyZombie(graphics, index, gameMgr);


            enemyZombie.LoadContent(content);
            enemyZombie.SetWeaponType(WeaponBase.WeaponType.Pistol);
            enemyZombie.IsSpawned = false;
            enemyZombie.RangedAttackType = BaseAttack.RangedAttackTypes.Fire;

            // The name uses the Enemies count before this enemy is added, so with an empty list
            // the names run Enemy_0, Enemy_1, and so on.
            enemyZombie.Name = "Enemy_" + gameMgr.Enemies.Count.ToString();

            gameMgr.Enemies.Add((CollisionModel)enemyZombie);

            return enemyZombie;
        }

        /// <summary>
        /// Creates one shared ZombieModel per type and stores it in enemyModels by type id. The
        /// Copter2 and Mechanic2 slots stay empty because InitializeEnemy gives those types the
        /// Copter and Mechanic models.
        /// </summary>
        public void LoadEnemies(ContentManager content, GraphicsDevice graphics)
        {
            EnemyShield.Initialize();        // Initilise Enemy Shield

            // Create all the model types in advance
            ZombieModel zm;

            zm = new ZombieModel(gameMgr, graphics);
            zm.LoadContent(content, EnemyModelType.Mech, "characters/hauntedmech", "characters/hauntedmech_sm", 2);
            // Box centred 45 units up with a half-size of 10: from (-10,35,-10) to (10,55,10).
            zm.ModelBoundingBox = new BoundingBox(Vector3.Up * 45.0f - Vector3.One * 10.0f, Vector3.Up * 45.0f + Vector3.One * 10.0f);
            enemyModels[1] = zm;
            zm.LoadSounds(1,content);
            zm.collisionScale = 1.7f;

            zm = new ZombieModel(gameMgr, graphics);
            zm.LoadContent(content, EnemyModelType.Copter, "characters/copterbot", "characters/copterbot_sm", 2);
            zm.ModelBoundingBox = new BoundingBox(Vector3.Up * 30.0f - Vector3.One * 12.0f, Vector3.Up * 30.0f + Vector3.One * 12.0f);
            enemyModels[0] = zm;
            zm.LoadSounds(0,content);
            zm.collisionScale = 1.0f;

            zm = new ZombieModel(gameMgr, graphics);
            zm.LoadContent(content, EnemyModelType.Skeleton, "characters/skeleton", "characters/skeleton_sm", 2);
            zm.collisionScale = 1.0f;
            zm.LoadSounds(2,content);
            enemyModels[2] = zm;

            zm = new ZombieModel(gameMgr, graphics);
            zm.LoadContent(content, EnemyModelType.Wraith, "characters/wraith", "characters/wraith_sm", 0);
            zm.collisionScale = 1.0f;
            zm.LoadSounds(3, content);
            zm.ModelBoundingBox = new BoundingBox(new Vector3(-8.0f, 0.0f, -8.0f), new Vector3(8.0f, 55.0f, 8.0f));
            enemyModels[3] = zm;

            zm = new ZombieModel(gameMgr, graphics);
            zm.LoadContent(content, EnemyModelType.SteamJack, "characters/steamjack", "characters/steamjack_sm", 1);
            zm.collisionScale = 2.0f;
            zm.LoadSounds(5, content);
            zm.ModelBoundingBox = new BoundingBox(new Vector3(-10.0f, 0.0f, -10.0f), new Vector3(10.0f, 70.0f, 10.0f));
            enemyModels[5] = zm;

            zm = new ZombieModel(gameMgr, graphics);
            zm.LoadContent(content, EnemyModelType.Grunt, "characters/grunt", "characters/grunt_sm", 2);
            zm.collisionScale = 1.0f;
            zm.LoadSounds(4, content);
            zm.ModelBoundingBox = new BoundingBox(new Vector3(-15.0f, 0.0f, -15.0f), new Vector3(15.0f, 70.0f, 15.0f)); 
            zm.ModelBoundingBox2 = new BoundingBox(new Vector3(-7.0f, 0.0f, -7.0f), new Vector3(7.0f, 70.0f, 7.0f));
            enemyModels[4] = zm;

            zm = new ZombieModel(gameMgr, graphics);
            // The Mechanic model is loaded with the Wraith id as its LoadContent type argument but
            // stored in the Mechanic slot 7.
            zm.LoadContent(content, EnemyModelType.Wraith, "characters/mechanic", "characters/mechanic_sm", 0);
            zm.collisionScale = 1.0f;
            zm.ModelBoundingBox = new BoundingBox(Vector3.Up * 30.0f - Vector3.One * 12.0f, Vector3.Up * 30.0f + Vector3.One * 12.0f);
            enemyModels[7] = zm;
            zm.LoadSounds(7, content);

            zm = new ZombieModel(gameMgr, graphics);
            // The Villain model uses the skeleton_sm asset and the Skeleton id, and passes 2 to
            // LoadSounds, the same value as the skeleton entry.
            zm.LoadContent(content, EnemyModelType.Skeleton, "characters/villain", "characters/skeleton_sm", 0);
            zm.collisionScale = 0.3f;
            zm.ModelBoundingBox = new BoundingBox(new Vector3(-10.0f, 0.0f, -10.0f), new Vector3(10.0f, 70.0f, 10.0f));
            enemyModels[9] = zm;
            zm.LoadSounds(2, content);

            zm = new ZombieModel(gameMgr, graphics);
            zm.LoadContent(content, EnemyModelType.Skeleton, "characters/boss", "characters/boss_sm", 0);
            zm.collisionScale = 3.0f;
            zm.ModelBoundingBox = new BoundingBox(new Vector3(-25.0f, 60.0f, -25.0f), new Vector3(25.0f, 140.0f, 25.0f));
            enemyModels[EnemyModelType.Boss] = zm;
            zm.LoadSounds(EnemyModelType.Boss, content);
        }

        /// <summary>
        /// Load enemy zombie artifacts (models).
        /// </summary>
        public void LoadContent(ContentManager content, GraphicsDevice graphics)
        {
            // Models come first, then the pool. deadZombies is not filled here, so spawning finds
            // no free enemy until Reset or a checkpoint restore has run.
            LoadEnemies(content,graphics);
            for (int i = 0; i < MaxZombies; i++)
            {
                zombies[i] = AddZombie(content, graphics, i);
                allZombies.Add(zombies[i]);
            }
        }

        /// <summary>
        /// Configures a reused pool member as the given type: physics parameters, shared model,
        /// attack style, score and base health. Every path returns true. An id with no case leaves
        /// health at 0, so MaxHealth becomes 0 and no model is set.
        /// </summary>
        public bool InitializeEnemy(int type, EnemyZombie zombie, float speed)
        {
            float sizeScale = 1.0f;

            zombie.EnemyModelType = type;
            int health = 0;
            zombie.IsDucking = false;
            zombie.doingDuckHit = false;
            zombie.ShieldTime = 0;
            zombie.CopterHeightOffset = 0;

            // Health per custom collision point, chosen by difficulty. Only the SteamJack case
            // uses it, and any difficulty value not listed keeps 10.
            int maxHealth = 10;
            switch (GameSettings.DifficultySelect)
            {
                case GameSettings.Difficulty.Easy:
                    maxHealth = 20;
                    break;
                case GameSettings.Difficulty.Normal:
                    maxHealth = 13;
                    break;
                case GameSettings.Difficulty.Hard:
                    maxHealth = 10;
                    break;
                case GameSettings.Difficulty.Insane:
                    maxHealth = 8;
                    break;
            }

            switch (type)
            {
                case EnemyModelType.Mech:

                    MechPhysics.Init(zombie.physicsParams);
                    zombie.SetModel(enemyModels[EnemyModelType.Mech]);
                    zombie.CanTeleport = false;
                    zombie.RangedAttackType = BaseAttack.RangedAttackTypes.Lightning;
                    health = 600;
                    zombie.killScore = 15;
                    zombie.attackDistance = 500.0f;
                    zombie.PoseMovementScale = 0.8f;
                    zombie.UsePoseMovement = true;
                    sizeScale = 1.0f;
                    break;
                case EnemyModelType.Grunt:

                    SkeletonPhysics.Init(zombie.physicsParams);
                    zombie.SetModel(enemyModels[EnemyModelType.Grunt]);
                    zombie.CanTeleport = false;
                    zombie.HasShield = true;
                    zombie.RangedAttackType = BaseAttack.RangedAttackTypes.PlasmaBurst;
                    health = 500;
                    zombie.killScore = 40;
                    zombie.shieldHealth = 500;
                    zombie.beamVelocityScale = 0.5f;
                    zombie.attackDistance = 500.0f;
                    zombie.AnimationScale = 1.2f;
                    zombie.PoseMovementScale = 1.1f;
                    zombie.UsePoseMovement = true;
                    zombie.headRadius = 5;
                    sizeScale = 1.0f;
                    break;

                case EnemyModelType.Copter:

                    CopterPhysics.Init(zombie.physicsParams);
                    zombie.SetModel(enemyModels[EnemyModelType.Copter]);
                    zombie.CanTeleport = false;
                    zombie.no_idle_clip = true;
                    zombie.RangedAttackType = BaseAttack.RangedAttackTypes.Plasma;
                    health = 200;
                    zombie.killScore = 10;
                    zombie.attackDistance = 350.0f;
                    zombie.CanFly = true;
                    sizeScale = 1.0f;
                    break;

                case EnemyModelType.Mechanic:
                    CopterPhysics.Init(zombie.physicsParams);
                    zombie.SetModel(enemyModels[EnemyModelType.Mechanic]);
                    zombie.CanTeleport = false;
                    zombie.no_idle_clip = true;
                    zombie.CopterHeightOffset = 30;
                    zombie.RangedAttackType = BaseAttack.RangedAttackTypes.Plasma;
                    health = 300;
                    zombie.killScore = 10;
                    zombie.attackDistance = 350.0f;
                    zombie.CanFly = true;
                    sizeScale = 1.0f;
                    break;

                case EnemyModelType.Copter2:

                    CopterPhysics2.Init(zombie.physicsParams);
                    // Copter2 differs from Copter in physics, score and range and in using air
                    // hints, but shares the Copter model.
                    zombie.SetModel(enemyModels[EnemyModelType.Copter]);
                    zombie.CanTeleport = false;
                    zombie.RangedAttackType = BaseAttack.RangedAttackTypes.Plasma;
                    zombie.no_idle_clip = true;
                    health = 200;
                    zombie.killScore = 15;
                    zombie.attackDistance = 500.0f;
                    zombie.UseAirHints = true;
                    sizeScale = 1.0f;

                    break;

                case EnemyModelType.Mechanic2:
                    CopterPhysics2.Init(zombie.physicsParams);
                    // Mechanic2 shares the Mechanic model with higher health (750 against 300) and
                    // CopterPhysics2.
                    zombie.SetModel(enemyModels[EnemyModelType.Mechanic]);
                    zombie.CanTeleport = false;
                    zombie.RangedAttackType = BaseAttack.RangedAttackTypes.Plasma;
                    zombie.no_idle_clip = true;
                    health = 750;
                    zombie.killScore = 10;
                    zombie.attackDistance = 500.0f;
                    zombie.UseAirHints = true;
                    sizeScale = 1.0f;

                    break;

                case EnemyModelType.Skeleton:

                    zombie.RangedAttackType = BaseAttack.RangedAttackTypes.None;

                    SkeletonPhysics.Init(zombie.physicsParams);
                    zombie.SetModel(enemyModels[EnemyModelType.Skeleton]);
                    zombie.CanTeleport = false;
                    zombie.CanMelee = true;
                    zombie.CanDodge = true;

                    health = 1600;
                    zombie.killScore = 30;
                    zombie.attackDistance = 100.0f;
                    zombie.weaponVelocityScale = 0.7f;
                    zombie.beamVelocityScale = 0.1f;
                    zombie.AnimationScale = 1.2f;
                    zombie.PoseMovementScale = 1.05f;
                    zombie.UsePoseMovement = true;
                    sizeScale = 1.0f;
                    zombie.headRadius = 5;
                    zombie.SpeedScale = 1.0f;

                    zombie.RangedAttackType = BaseAttack.RangedAttackTypes.None;

                    break;

                case EnemyModelType.Villain:

                    SkeletonPhysics.Init(zombie.physicsParams);
                    zombie.EnemyModelType = EnemyModelType.Villain;
                    zombie.SetModel(enemyModels[EnemyModelType.Villain]);
                    zombie.TransparentEnabled = false;
                    zombie.RangedAttackType = BaseAttack.RangedAttackTypes.None;
                    health = 4000;
                    zombie.attackDistance = 300.0f;
                    zombie.weaponVelocityScale = 0.1f;
                    zombie.PoseMovementScale = 0.8f;
                    zombie.UsePoseMovement = true;
                    zombie.CanTeleport = false;
                    zombie.AnimationScale = 1.0f;
                    zombie.SpeedScale = 1.0f;
                    zombie.CanMelee = true;
                    sizeScale = 1.0f;

                    break;

                case EnemyModelType.Wraith:

                    SkeletonPhysics.Init(zombie.physicsParams);
                    zombie.SetModel(enemyModels[EnemyModelType.Wraith]);
                    zombie.TransparentEnabled = false;
                    zombie.RangedAttackType = BaseAttack.RangedAttackTypes.Fire;
                    health = 1000;
                    zombie.killScore = 20;
                    zombie.attackDistance = 500.0f;
                    zombie.PoseMovementScale = 0.5f;
                    zombie.UsePoseMovement = true;
                    zombie.CanTeleport = false;
                    zombie.AnimationScale = 1.0f;
                    zombie.SpeedScale = 0.7f;
                    zombie.headRadius = 5;
                    zombie.CanMelee = false;
                    sizeScale = 1.0f;

                    break;

                case EnemyModelType.SteamJack:

                    SkeletonPhysics.Init(zombie.physicsParams);
                    zombie.EnemyModelType = EnemyModelType.SteamJack;
                    zombie.SetModel(enemyModels[EnemyModelType.SteamJack]);
                    zombie.TransparentEnabled = false;
                    zombie.RangedAttackType = BaseAttack.RangedAttackTypes.Ray;
                    health = 1000;
                    zombie.attackDistance = 120.0f;
                    zombie.SpeedScale = 1.0f;
                    zombie.HasShield = true;
                    zombie.killScore = 100;
                    zombie.weaponVelocityScale = 0.1f;
                    zombie.PoseMovementScale = 0.5f;
                    zombie.UsePoseMovement = true;
                    zombie.CanTeleport = false;
                    zombie.AnimationScale = 1.0f;
                    zombie.CanMelee = false;
                    // Adds two named collision parts, each with difficulty-based health, on the up
                    // and down directions, with different final flags.
                    zombie.AddCustomCollision("Light", maxHealth, Vector3.Up, true);
                    zombie.AddCustomCollision("Light2", maxHealth, Vector3.Down, false);
                    sizeScale = 1.0f;

                    break;

                case EnemyModelType.Boss:

                    SkeletonPhysics.Init(zombie.physicsParams);
                    zombie.EnemyModelType = EnemyModelType.Boss;
                    zombie.SetModel(enemyModels[EnemyModelType.Boss]);
                    zombie.TransparentEnabled = false;

                    zombie.RangedAttackType = BaseAttack.RangedAttackTypes.FireBurst;
                    health = 4000;
                    zombie.attackDistance = 300.0f;
                    zombie.AttackScale = 1.0f;
                    zombie.weaponVelocityScale = 0.1f;
                    zombie.PoseMovementScale = 0.8f;
                    zombie.UsePoseMovement = true;
                    zombie.CanTeleport = false;
                    zombie.AnimationScale = 1.0f;
                    zombie.CanMelee = true;
                    sizeScale = 1.0f;
                    break;
            }

            // sizeScale is 1.0 in every case, so MaxHealth equals the type's base health, for
            // example 1600 for a Skeleton.
            zombie.MaxHealth = (int)((float)health * sizeScale);
            return true;
        }

        /// <summary>
        /// Takes the first free pool member, resets it, applies spawn parameters and the type
        /// setup, then spawns it and moves it from the dead list to the alive list. Returns null
        /// when the alive cap of maxEnemies is reached or no free member exists.
        /// </summary>
        public EnemyZombie SpawnEnemy(int type, SpawnEntity spawner, EnemySquad squad, string hintGroupName, Vector3 position, Vector3 rotation, int grenades, bool waitForLOS, PathNode targetNode, float healthScale, float speedScale, float spawndelay)
        {
            // currentZombies holds the alive count after Update's compaction loop, so up to 20
            // enemies can be alive at once.
            if (currentZombies >= maxEnemies)
            {
                return null;
            }

            EnemyZombie enemy = null;

            int index = -1;
            // Pick the next available dead zombie.
            for (int i = 0; i < deadZombies.Count; i++)
            {
                // A dead-list entry is usable when it is either not alive or not spawned; the
                // first such entry wins, and its position is kept for the removal below.
                if (!deadZombies[i].IsAlive || !deadZombies[i].IsSpawned)
                {
                    enemy = deadZombies[i];
                    index = i;
                    break;
                }
            }

            // None found.
            if (enemy == null)
            {
                return null;
            }

            // Reset runs before any spawn field is set, so the assignments below overwrite
            // whatever Reset leaves.
            enemy.Reset();

            // Grenades are assigned only for a positive count; zero or negative leaves the grenade
            // fields as Reset left them.
            if (grenades > 0)
            {
                enemy.HasGrenades = true;
                enemy.GrenadeCount = grenades;
            }

            enemy.InitialPathNode = targetNode;
            enemy.WaitForLOS = waitForLOS;
            enemy.Squad = squad;
            enemy.MaxHealth = (int)(healthScale * healthScale);
            enemy.SpeedScale = speedScale;

            if (squad != null)
            {
                squad.Add(enemy);
            }

            // Both null and empty names give no hint group; any other name is looked up in
            // gameMgr.hintGroups.
            if (hintGroupName != null && hintGroupName != "")
            {
                enemy.hintGroup = gameMgr.hintGroups[hintGroupName];
            }
            else
                enemy.hintGroup = null;

            // The type setup overwrites MaxHealth with the type's base value, so the scaling below
            // applies to that base.
            bool success = InitializeEnemy(type, enemy, 1.0f);
            if (success)
            {
                // Base health times healthScale, truncated: a Grunt's 500 with healthScale 1.5
                // becomes 750.
                enemy.MaxHealth = (int)(enemy.MaxHealth * healthScale);

                enemy.Spawn(spawner, position, rotation, 1.0f, spawndelay);

                // Removing by the scanned index moves exactly the chosen member; the alive list
                // and counter then include it for the cap check on the next spawn.
                deadZombies.RemoveAt(index);
                aliveZombies.Add(enemy);

                if (squad != null)
                {
                    squad.Add(enemy);
                }

                currentZombies += 1;
                return enemy;
            }
            else
                return null;
        }

        /// <summary>
        /// Short form of spawning with full health, normal speed and no delay, squad, hint group,
        /// grenades or path node. Returns null only when the cap is reached or no free member
        /// exists.
        /// </summary>
        public EnemyZombie SpawnEnemy(int type, SpawnEntity spawner,Vector3 position, Vector3 rotation)
        {
            if (currentZombies >= maxEnemies)
            {
                return null;
            }

            EnemyZombie enemy = null;

            int index = -1;
            // Pick the next available dead zombie.
            for (int i = 0; i < deadZombies.Count; i++)
            {
                if (!deadZombies[i].IsAlive || !deadZombies[i].IsSpawned)
                {
                    enemy = deadZombies[i];
                    index = i;
                    break;
                }
            }

            // None found.
            if (enemy == null)
            {
                return null;
            }
            enemy.Reset();

            bool success = InitializeEnemy(type, enemy, 1.0f);
            if (success)
            {
                enemy.Spawn(spawner, position, rotation, 1, 0);
                deadZombies.RemoveAt(index);
                aliveZombies.Add(enemy);
                currentZombies += 1;
            }
            return enemy;
        }

        /// <summary>
        /// Asks every alive enemy to reset its AI; the lists are unchanged.
        /// </summary>
        public void ResetAI()
        {
            for (int i = 0; i < aliveZombies.Count; i++)
            {
                EnemyZombie enemy = aliveZombies[i];
                if (enemy != null)
                {
                    enemy.ResetAI();
                }
            }
        }

        /// <summary>
        /// Kills every alive enemy in place. The lists are rebalanced only by Update, which moves
        /// an enemy to the dead list once its IsDead is true.
        /// </summary>
        public void KillAll()
        {
            for (int i = 0; i < aliveZombies.Count; i++)
            {
                EnemyZombie enemy = aliveZombies[i];
                if (enemy != null)
                {
                    if (enemy.IsAlive)
                    {
                        enemy.Kill(false);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the whole pool to the free state: both lists are emptied, the boss cleared, and
        /// every member reset and placed in deadZombies in pool order.
        /// </summary>
        public void Reset()
        {
            deadZombies.Clear();
            aliveZombies.Clear();
            Boss = null;
            foreach (EnemyZombie enemy in allZombies)
            {
                enemy.Reset();
                deadZombies.Add(enemy);
            }
            // Passing true to ClearZombieInfo also runs during checkpoint restore, so both paths
            // clear it the same way.
            gameMgr.zombieInfo.ClearZombieInfo(true);
        }

        /// <summary>
        /// Rebuilds the two lists from each member's current IsAlive flag without resetting anyone,
        /// keeping the pool's existing enemy state.
        /// </summary>
        public void RestoreCheckPoint()
        {
            deadZombies.Clear();
            aliveZombies.Clear();
            foreach (EnemyZombie enemy in allZombies)
            {
                if (enemy.IsAlive)
                    aliveZombies.Add(enemy);
                else
                    deadZombies.Add(enemy);
            }
            gameMgr.zombieInfo.ClearZombieInfo(true);
        }

        /// <summary>
        /// Snapshots only the enemies whose checkpoint data reports isAlive; dead ones are left out
        /// because restore starts from a full Reset.
        /// </summary>
        public EnemyCheckPointData[] GetCheckPoint()
        {

            List<EnemyCheckPointData> enemyCheckpoints = new List<EnemyCheckPointData>();
            for (int i = 0; i < allZombies.Count; i++)
            {
                EnemyCheckPointData enemyCheckpoint = allZombies[i].GetCheckPoint();
                //Save only alive enemies (others unaffected)
                if (enemyCheckpoint.isAlive)
                    enemyCheckpoints.Add(enemyCheckpoint);
            }
            return enemyCheckpoints.ToArray();

        }

        /// <summary>
        /// Resets the pool, then gives each saved record to the next free member in order and moves
        /// it to the alive list. Once 20 are alive or no free member remains, the remaining records
        /// are dropped.
        /// </summary>
        public void RestoreCheckPoint(EnemyCheckPointData[] enemyCheckPoints)
        {

            // Reset puts every member back on the dead list, so the first pass of the free scan
            // starts at the first pool member.
            Reset();
            currentZombies = 0;

            for (int j = 0; j < enemyCheckPoints.Length; j++)
            {
                if (currentZombies >= maxEnemies)
                {
                    return;
                }

                EnemyZombie enemy = null;

                // Pick the next available dead zombie.
                for (int i = 0; i < deadZombies.Count; i++)
                {
                    // The same free-member test as in SpawnEnemy.
                    if (!deadZombies[i].IsAlive || !deadZombies[i].IsSpawned)
                    {
                        enemy = deadZombies[i];
                        break;
                    }
                }

                // None found.
                if (enemy == null)
                {
                    return;
                }

                enemy.Reset();
                enemy.RestoreCheckPoint(enemyCheckPoints[j]);

                // Remove by reference drops the member just restored from the dead list, so the
                // next record picks a different one.
                deadZombies.Remove(enemy);
                aliveZombies.Add(enemy);
                currentZombies += 1;
            }
        }
        #endregion
        /// <summary>
        /// Tests the capsule against each alive enemy with Health of zero or more; results
        /// accumulate in the shared CollisionPacket.
        /// </summary>
        public void CheckEnemyCollision(GeometricIntersection.Capsule capsule, BoundingSphere bounds, CollisionRoutines.CollisionPacket cp)
        {
            for (int i = 0; i < aliveZombies.Count; i++)
            {
                if (aliveZombies[i].Health >= 0)
                {
                    CollisionRoutines.checkCollision(capsule, bounds, (CollisionModel)aliveZombies[i], cp);
                }
            }
        }

        /// <summary>
        /// Per-frame step: first move finished enemies to the dead list, then update the rest, then
        /// fade the shared loop sounds toward this frame's requested volumes.
        /// </summary>
        public void Update(GameLevel level,TimeSpan ElapsedGameTime)
        {
            // currentZombies serves as the scan index; when the loop ends it equals the alive
            // count.
            currentZombies = 0;
            while (currentZombies < aliveZombies.Count)
            {
                EnemyZombie enemy = aliveZombies[currentZombies];
                if (enemy.IsDead)
                {
                    deadZombieCount++;
                    deadZombies.Add(enemy);
                    // Removing the current element shifts the next one into the same index, which
                    // is why the index advances only in the else branch.
                    aliveZombies.Remove(enemy);
                }
                else
                {
                    currentZombies++;
                }
            }

            // The volume targets start at zero each frame, so a sound that no enemy requests
            // during the updates below fades out.
            newCopterVolume = 0;
            newBuzzVolume = 0;
            for (int i = 0; i < aliveZombies.Count; i++)
            {
                EnemyZombie enemy = aliveZombies[i];
                if (enemy != null)
                {
                    // The manager is passed to each enemy so it can reach shared services such as
                    // the loop sound requests.
                    enemy.Update(level, ElapsedGameTime, true, this);

                }
            }

            // Runs after the enemy updates so the fades see the loudest request made during this
            // frame.
            PlayCopterSound(ElapsedGameTime);
            PlayBuzzSound(ElapsedGameTime);
        }

        /// <summary>
        /// Feeds each alive enemy's bounding box to the trigger so the trigger can react to enemies
        /// entering it.
        /// </summary>
        public void UpdateTrigger(GameTrigger trigger)
        {
            for (int i = 0; i < aliveZombies.Count; i++)
            {
                EnemyZombie enemy = aliveZombies[i];
                if (enemy != null)
                {
                    trigger.UpdateTriggers(enemy.GetBoundingBox(),  enemy, CollisionModel.ModelType.Enemy);
                }
            }
        }

        /// <summary>
        /// Draws the opaque pass of every alive enemy; dead pool members are not drawn.
        /// </summary>
        public void Draw(Camera camera, GameTime gameTime)
        {
            for (int i = 0; i < aliveZombies.Count; i++)
            {
                EnemyZombie enemy = aliveZombies[i];
                if (enemy != null)
                {

                    enemy.Draw(camera, gameTime);
                }
            }
        }

        /// <summary>
        /// Transparent pass for alive enemies, with the sprite batch, player index and scale passed
        /// through unchanged.
        /// </summary>
        public void DrawTransparent(SpriteBatch spritebatch, int playerIndex, Camera camera, GameTime gameTime, float scale)
        {
            for (int i = 0; i < aliveZombies.Count; i++)
            {
                EnemyZombie enemy = aliveZombies[i];
                if (enemy != null)
                {
                    enemy.DrawTransparent(spritebatch, playerIndex, camera, gameTime, scale);
                }
            }
        }

        /// <summary>
        /// Shadow pass for alive enemies.
        /// </summary>
        public void DrawShadows(Camera camera, GameTime gameTime)
        {
            for (int i = 0; i < aliveZombies.Count; i++)
            {
                EnemyZombie enemy = aliveZombies[i];
                if (enemy != null)
                {
                    enemy.DrawShadow(camera, gameTime);
                }
            }
        }

        #region Sound Volume and Playing
        /// <summary>
        /// Requests the copter loop at a volume for this frame; the loudest request wins.
        /// </summary>
        public void SetCopterSound(float volume, SoundEffect copterSound)
        {
            if (copterSoundInstance == null)
            {
                // The instance is created from the first SoundEffect passed and set to loop; later
                // calls reuse it and ignore their copterSound argument.
                copterSoundInstance = copterSound.CreateInstance();
                copterSoundInstance.IsLooped = true;
            }

            if (volume > newCopterVolume)
                newCopterVolume = volume;

        }

        /// <summary>
        /// Moves the current volume toward the target and starts or stops the shared loop on the
        /// transitions between silent and audible.
        /// </summary>
        public void PlayCopterSound(TimeSpan ElapsedGameTime)
        {
            if (copterSoundInstance == null)
                return;

            // The volume changes by 5 per second, so at 60 frames per second each step is about
            // 0.083 and a fade from 0 to 1 takes about 0.2 s.
            float volumeChangeRate = 5.0f * (float)ElapsedGameTime.TotalSeconds;
            // Within one step of the target the volume snaps to it, so it settles exactly rather
            // than overshooting.
            if (System.Math.Abs(currentCopterVolume - newCopterVolume) < volumeChangeRate)
                currentCopterVolume = newCopterVolume;
            else if (currentCopterVolume < newCopterVolume)
                currentCopterVolume += volumeChangeRate;
            else
                currentCopterVolume -= volumeChangeRate;

            // Stops the loop once it has faded to zero or below.
            if (copterPlaying && currentCopterVolume <= 0)
            {
                gameMgr.StopSoundEffect(copterSoundInstance);
                copterPlaying = false;
            }
            else if (currentCopterVolume > 0)
            {
                // Queued only on the change from not playing to playing; while it plays, only the
                // volume is updated.
                if (!copterPlaying)
                    gameMgr.QueueSoundEffect(copterSoundInstance);
                // Requests above 1 are accepted by SetCopterSound, so the value is clamped to the
                // 0 to 1 range of SoundEffectInstance.Volume.
                copterSoundInstance.Volume = MathHelper.Clamp(currentCopterVolume, 0, 1);
                copterPlaying = true;
            }
        }

        /// <summary>
        /// Buzz counterpart of SetCopterSound: the instance is created from the first sound passed,
        /// and the loudest request in a frame becomes the target.
        /// </summary>
        public void SetBuzzSound(float volume, SoundEffect buzzSound)
        {
            if (buzzSoundInstance == null)
            {
                buzzSoundInstance = buzzSound.CreateInstance();
                buzzSoundInstance.IsLooped = true;
            }

            if (volume > newBuzzVolume)
                newBuzzVolume = volume;

        }

        /// <summary>
        /// Same fade, start and stop rules as PlayCopterSound, applied to the buzz loop.
        /// </summary>
        public void PlayBuzzSound(TimeSpan ElapsedGameTime)
        {
            if (buzzSoundInstance == null)
                return;

            float volumeChangeRate = 5.0f * (float)ElapsedGameTime.TotalSeconds;
            if (System.Math.Abs(currentBuzzVolume - newBuzzVolume) < volumeChangeRate)
                currentBuzzVolume = newBuzzVolume;
            else if (currentBuzzVolume < newBuzzVolume)
                currentBuzzVolume += volumeChangeRate;
            else
                currentBuzzVolume -= volumeChangeRate;

            if (buzzPlaying && currentBuzzVolume <= 0)
            {
                gameMgr.StopSoundEffect(buzzSoundInstance);
                buzzPlaying = false;
            }
            else if (currentBuzzVolume > 0)
            {
                if (!buzzPlaying)
                    gameMgr.QueueSoundEffect(buzzSoundInstance);
                buzzSoundInstance.Volume = MathHelper.Clamp(currentBuzzVolume, 0, 1);
                buzzPlaying = true;
            }
        }
        #endregion
    }
}
