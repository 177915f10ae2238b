/*
 * Defines the behavior-tree actions, status checks and tree builders that drive the enemies.
 * NewBehaviorTree builds one Table keyed by CheckMonsterType. Its children are per-type Tables
 * keyed by small integer status functions such as CheckState, CheckGruntState and MeleeStatus.
 * Those in turn hold Sequences, Repeaters and BinarySelectors of the static Action methods below.
 * Each action receives an EnemyZombieInfo, reads and changes the EnemyZombie's public fields, and
 * steers by writing target and attackDistance into zInfo. Timers such as dodgeTime, standTime,
 * LOSTime and waitDelay are shared, so one action often arms a value that a later action in the
 * same sequence counts down.
 */
using System;
using Microsoft.Xna.Framework;
using SkinnedModel;
using BSPLoader;

namespace Abducted
{
    using BehaviorTrees;

    /// <summary>
    /// Holds only static members apart from the empty constructor. Each behavior method takes an
    /// EnemyZombieInfo plus the frame's elapsed time. The methods keep no per-enemy state of their
    /// own beyond the shared random generator and currentTask.
    /// </summary>
    class EnemyZombieBehaviors : BehaviorTrees.Entity
    {
        /// <summary>
        /// One generator shared by every enemy. It picks the death clip, the dodge side, fly-attack
        /// jitter, wait delays and timer randomisation.
        /// </summary>
        private static Random random = new Random();

        /// <summary>
        /// Name of the task most recently entered by any enemy, since the field is static. It is
        /// overwritten by whichever enemy ran last, and several actions do not set it at all.
        /// </summary>
        private static string currentTask;
        public static string CurrentTask
        {
            get { return EnemyZombieBehaviors.currentTask; }
            set { EnemyZombieBehaviors.currentTask = value; }
        }

        /// <summary>
        /// Per-enemy context handed to every action and tree node. It links the enemy to its
        /// movement data, the level and the game manager.
        /// </summary>
        public class EnemyZombieInfo : Entity
        {
            /// <summary>
            /// Actions write target and attackDistance here nearly every frame. Setting target to
            /// the enemy's own Position is how an action holds the enemy in place, often paired
            /// with a large attackDistance such as 500 or 10000.
            /// </summary>
            public ZombieInfo.ZombieData zInfo;
            public GameLevel gameLevel;
            public GameMgr gameMgr;
            public EnemyZombie zombie;
            /// <summary>
            /// Starts at -1, and WaitWithLOS sets it back to -1 whenever a wait ends.
            /// </summary>
            public float waitTime = -1;
        }

        /// <summary>
        /// Runs first in the boss patrol sequence. It asks for the shortest path from the current
        /// node toward the closest player and takes the returned node as the next one; a null
        /// result keeps the old node. Setting zombieState back to Patroling on each pass lets the
        /// two OrAttack actions that follow decide afresh whether to attack. Returns Success in
        /// every case.
        /// </summary>
        public static TaskResult FollowNode(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "FollowNode";
            PathNode newTarget = zi.zombie.FindShortestPath(zi.zombie.CurrentPathNode, zi.zombie.GetClosestPlayerPosition());
            if (newTarget != null)
            {
                zi.zombie.CurrentPathNode = newTarget;
            }
            zi.zombie.zombieState = EnemyZombie.ZombieState.Patroling;
            return TaskResult.Success;
        }

        public static TaskResult MoveToNodeOrAttack(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {

            // spawnTime is only checked and reset here, never counted down. Once it is below zero,
            // three underlings spawn and it restarts at 5.
            if(zi.zombie.spawnTime < 0)
            {
                zi.zombie.SpawnUnderlings(3);
                zi.zombie.spawnTime = 5;
                
            }
            currentTask = "MoveToNode";
            // Attacks whenever a closest player exists, whichever branch below is then taken.
            PlayerModel player = zi.zombie.GetClosestPlayer();
            if (player != null)
            {
                zi.zombie.DoAttackorMelee(player, true, ElapsedGameTime);
            }

            // The attack branch is chosen when the closest player is nearer than the current path
            // node, or within 500 units (compared squared). Example: player 300 away and node 800
            // away picks attack. CurrentPathNode must be non-null, since its Position is read
            // unconditionally.
            if (Vector3.DistanceSquared(zi.zombie.GetClosestPlayerPosition(), zi.zombie.Position) < Vector3.DistanceSquared(zi.zombie.CurrentPathNode.Position, zi.zombie.Position) || Vector3.DistanceSquared(zi.zombie.GetClosestPlayerPosition(), zi.zombie.Position) < 500 * 500)
            {
                zi.zombie.zombieState = EnemyZombie.ZombieState.Attacking;
                if (!zi.zombie.MoveToTarget(zi, ElapsedGameTime))
                {
                    return TaskResult.Failure;
                }
                else
                {
                    return TaskResult.Success;
                }
            }
            else
            {
                // Once an earlier tick set the state to Attacking, this branch returns Success
                // without moving. FollowNode at the head of the boss sequence resets the state to
                // Patroling.
                if (zi.zombie.zombieState == EnemyZombie.ZombieState.Attacking)
                    return TaskResult.Success;

                if (!zi.zombie.MoveToNode(zi, ElapsedGameTime))
                {
                    return TaskResult.Failure;
                }
                else
                {
                    return TaskResult.Success;
                }
            }
        }

        /// <summary>
        /// Patrol step. It calls DoAttack with false toward the closest player every frame, then
        /// reports Success when the zombie's own MoveToNode returns true and Failure otherwise.
        /// </summary>
        public static TaskResult MoveToNode(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "MoveToNode";
            zi.zombie.DoAttack(zi.zombie.GetClosestPlayerPosition(), false, ElapsedGameTime);
            if (!zi.zombie.MoveToNode(zi, ElapsedGameTime))
            {
                return TaskResult.Failure;
            }
            else
            {
                return TaskResult.Success;
            }
        }

        /// <summary>
        /// Makes the same player-or-node decision as MoveToNodeOrAttack, but turns instead of
        /// moving: toward the player through TurnToTarget, or toward the current node through
        /// TurnToNode. It is listed before MoveToNodeOrAttack in the boss patrol sequence and has
        /// no underling-spawn step.
        /// </summary>
        public static TaskResult TurnToNodeOrAttack(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "TurnToNode";
            PlayerModel player = zi.zombie.GetClosestPlayer();
            if (player != null)
            {
                zi.zombie.DoAttackorMelee(player, true, ElapsedGameTime);
            }
            
                
            if (Vector3.DistanceSquared(zi.zombie.GetClosestPlayerPosition(), zi.zombie.Position) < Vector3.DistanceSquared(zi.zombie.CurrentPathNode.Position, zi.zombie.Position) || Vector3.DistanceSquared(zi.zombie.GetClosestPlayerPosition(), zi.zombie.Position) < 500 * 500)
            {
                zi.zombie.zombieState = EnemyZombie.ZombieState.Attacking;
                if (!zi.zombie.TurnToTarget(zi, ElapsedGameTime))
                {
                    return TaskResult.Failure;
                }
                else
                {
                    return TaskResult.Success;
                }
            }
            else
            {
                if (zi.zombie.zombieState == EnemyZombie.ZombieState.Attacking)
                    return TaskResult.Success;

                if (!zi.zombie.TurnToNode(zi, ElapsedGameTime))
                {
                    return TaskResult.Failure;
                }
                else
                {
                    return TaskResult.Success;
                }
            }
        }

        /// <summary>
        /// Turning counterpart of MoveToNode. It calls DoAttack with false, then reports whether
        /// the zombie's TurnToNode returned true.
        /// </summary>
        public static TaskResult TurnToNode(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "TurnToNode";
            zi.zombie.DoAttack(zi.zombie.GetClosestPlayerPosition(), false, ElapsedGameTime);
            if (!zi.zombie.TurnToNode(zi, ElapsedGameTime))
            {
                return TaskResult.Failure;
            }
            else
            {
                return TaskResult.Success;
            }
        }

        /// <summary>
        /// Latches playerSeen to true once playerLOS is true and never clears it. Returns Failure
        /// in every case; it is the condition of the Watch in NewPatrolBehaviorTree.
        /// </summary>
        public static TaskResult FindEnemy(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "FindEnemy";
            PlayerModel player = zi.zombie.ClosestPlayer;

            if (zi.zombie.playerLOS)
                zi.zombie.playerSeen = true;
            
            
            return TaskResult.Failure;
        }

        /// <summary>
        /// Returns 0 while Health is zero or above and 1 once it is negative. A Health of exactly 0
        /// still counts as alive, as in IsAlive and the other status checks.
        /// </summary>
        public static int CheckHealth(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "CheckHealth";

            if (zi.zombie.Health >= 0)
                return 0;

            return 1;
        }

        /// <summary>
        /// Status for the boss Table, whose children are listed boss patrol, die, heal. Returns 2
        /// while zombieState is Healing, checked before health so healing wins even at negative
        /// Health; then 0 when alive and 1 when dead.
        /// </summary>
        public static int CheckBoss(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "CheckBoss";

            if (zi.zombie.zombieState == EnemyZombie.ZombieState.Healing)
                return 2;

            if (zi.zombie.Health >= 0)
                return 0;

            return 1;
        }

        /// <summary>
        /// Status for the copter and mech Tables, whose children are listed die, patrol, evade,
        /// hide, then hide or charge. Returns 0 dead, 1 patroling, 2 evading, 3 below half health
        /// while ducking, otherwise 4. The checks run in that order, so a dead enemy returns 0 even
        /// with Patroling set.
        /// </summary>
        public static int CheckState(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "CheckState";

            // Ducking also counts as true once standTime has run out, so a standTime at or below
            // zero sends a wounded enemy to 3.
            bool ducking = zi.zombie.IsDucking || zi.zombie.standTime <= 0;

            if (zi.zombie.Health < 0)
                return 0;

            if (zi.zombie.Patroling)
                return 1;

            if (zi.zombie.Evading)
                return 2;

            // Health exactly half of MaxHealth is not below half and falls through to 4.
            if (zi.zombie.Health < zi.zombie.MaxHealth / 2)
            {
                if (ducking)
                    return 3;

                // attackTime drains only while the enemy is wounded, not ducking and in sight of
                // the player; both paths still return 4.
                if (zi.zombie.playerLOS)
                    zi.zombie.attackTime -= (float)ElapsedGameTime.TotalSeconds;
                    
                return 4;
                
            }
            else
            {
                return 4;
            }
        }

        /// <summary>
        /// Status for the grunt Table (die, patrol, evade, hide, ShieldCrouch, charge). Returns 0
        /// dead, 1 patroling, 2 evading. Below half health it returns 3 when shieldHealth is
        /// negative, 4 when ducking or attackTime has run out, else 5.
        /// </summary>
        public static int CheckGruntState(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "CheckGruntState";

            // Unlike CheckState, ducking here is based on attackTime, the timer that ShieldCrouch
            // sets to 3 for its firing phase.
            bool ducking = zi.zombie.IsDucking || zi.zombie.attackTime <= 0;

            if (zi.zombie.Health < 0)
                return 0;

            if (zi.zombie.Patroling)
                return 1;

            if (zi.zombie.Evading)
                return 2;

            if (zi.zombie.Health < zi.zombie.MaxHealth / 2)
            {
                // A broken shield takes priority over ducking.
                if(zi.zombie.shieldHealth < 0)
                    return 3;

                if (ducking)
                    return 4;

                if (zi.zombie.playerLOS)
                    zi.zombie.attackTime -= (float)ElapsedGameTime.TotalSeconds;

                return 5;
                
            }
            else
            {
                // Above half health attackTime is zeroed. The first wounded tick then sees
                // attackTime at or below 0 and returns 4 (ShieldCrouch), unless the shield is
                // already broken.
                zi.zombie.attackTime = 0;
                return 5;
            }
        }

        /// <summary>
        /// Status for the Table in NewFlyBehaviorTree (die, patrol, Heal, hide). Returns 0 dead, 2
        /// when CheckSquadHealth is true, 1 patroling, else 3. The squad check comes before the
        /// patrol check, so it can pull a patroling enemy into Heal.
        /// </summary>
        public static int CheckFlyState(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "CheckState";

            if (zi.zombie.Health < 0)
                return 0;

            if (zi.zombie.CheckSquadHealth())
                return 2;
            
            if (zi.zombie.Patroling)
                return 1;

            return 3;
        }

        /// <summary>
        /// Returns 0 when dead, otherwise 1; the flying Table lists die, then the fly-node attack
        /// sequence.
        /// </summary>
        public static int CheckFlyingState(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "CheckState";

            if (zi.zombie.Health < 0)
                return 0;

            return 1;
        }

        /// <summary>
        /// Returns 0 dead, 1 patroling, else 2; NewSJBehaviorTree lists die, patrol and the SJ
        /// attack sequence in that order.
        /// </summary>
        public static int CheckSJState(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "CheckSJState";

            if (zi.zombie.Health < 0)
                return 0;

            if (zi.zombie.Patroling)
                return 1;

            return 2;
        }

        /// <summary>
        /// Wraps the zombie's FindNextNode as the last patrol step, reporting Success when it
        /// returns true.
        /// </summary>
        public static TaskResult FindNextNode(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "FindNextNode";

            if (zi.zombie.FindNextNode(zi, ElapsedGameTime))
            {
                return TaskResult.Success;
            }

            return TaskResult.Failure;
        }

        /// <summary>
        /// Returns 0 dead; 1 while playerSeen is false and a path node exists; 2 below half health;
        /// else 3. Health is divided as floats, so 49 of 100 gives 0.49 and picks 2, while 50 of
        /// 100 picks 3. The wraith Table lists die, patrol, hide, charge.
        /// </summary>
        public static int CheckWraithBehavior(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            if (zi.zombie.Health < 0)
                return 0;

            if (!zi.zombie.playerSeen && zi.zombie.CurrentPathNode != null)
                return 1;

            if ((float)zi.zombie.Health / (float)zi.zombie.MaxHealth < 0.5f)
                return 2;

            return 3;
        }

        /// <summary>
        /// Returns EnemyModelType unchanged. The Table in NewBehaviorTree lists eleven subtrees for
        /// this value: copter, mech, skeleton, wraith, grunt, SJ, flying, fly, flying, patrol,
        /// boss.
        /// </summary>
        public static int CheckMonsterType(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            return zi.zombie.EnemyModelType;
        }

        /// <summary>
        /// Returns Success without reading any state; it is the condition of the BinarySelector in
        /// NewAgressiveBehaviorTree.
        /// </summary>
        public static TaskResult IsHealthy(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            return TaskResult.Success;
        }

        /// <summary>
        /// Success exactly when playerLOS is set; unlike FindEnemy it does not latch playerSeen.
        /// </summary>
        public static TaskResult PlayerSeen(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            
            if (zi.zombie.playerLOS)
                return TaskResult.Success;

            return TaskResult.Failure;
        }

        /// <summary>
        /// A Health of zero still counts as alive.
        /// </summary>
        public static TaskResult IsAlive(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {

            if (zi.zombie.Health >= 0)
            {
                return TaskResult.Success;
            }
            else
            {
                return TaskResult.Failure;
            }
        }

        /// <summary>
        /// Chooses between ground and fly attacks and stores the choice in attackType so later
        /// ticks reuse it. An existing Shoot returns Success, and any other choice already made
        /// returns Failure. With no choice yet, only a fly-capable enemy within 20 units of its
        /// cover can pick Fly, returning Success. Every other path settles on Shoot and returns
        /// Failure.
        /// </summary>
        public static TaskResult CanFlyAttack(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {

            if (zi.zombie.attackType == EnemyZombie.AttackType.Shoot)
            {
                return TaskResult.Success;
            }

            if (zi.zombie.attackType != EnemyZombie.AttackType.None)
            {
                return TaskResult.Failure;
            }

            if (zi.zombie.CanFly && Vector3.DistanceSquared(zi.zombie.Position,zi.zombie.CoverPosition)<20*20)
            {

                if (zi.zombie.playerLOS)
                    zi.zombie.playerSeen = true;

                // random.Next(10) yields 0 to 9, so values 5 to 9 give a 50% chance to shoot.
                // Sight of the player also forces shooting, so Fly is only tried from cover
                // without sight.
                if (random.Next(10) > 4 || zi.zombie.playerLOS)
                {
                    zi.zombie.attackType = EnemyZombie.AttackType.Shoot;
                    return TaskResult.Failure;
                }

                // Passing true makes CheckFlyLOS also overwrite playerLOS with its raised-eye
                // result.
                if (CheckFlyLOS(zi.gameMgr, zi.zombie, zi.zombie.GetClosestPlayer(), true))
                {
                    zi.zombie.attackType = EnemyZombie.AttackType.Fly;
                    return TaskResult.Success;
                }

                zi.zombie.attackType = EnemyZombie.AttackType.Shoot;
                return TaskResult.Failure;
                
            }

            zi.zombie.attackType = EnemyZombie.AttackType.Shoot;
            return TaskResult.Failure;
        }

        /// <summary>
        /// Prepares a ground attack. A grenade is armed after more than 2 seconds of consecutive
        /// calls in which CanThrowGrenade holds and level geometry lies within 200 units of the
        /// player toward the zombie (40000 is 200 squared). Any call where that fails resets the
        /// count. LOSTime is zeroed so Attack's short aiming delay starts over.
        /// </summary>
        public static TaskResult StartNormalAttack(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            PlayerModel player = zi.zombie.ClosestPlayer;

            if (zi.zombie.CanThrowGrenade() && CheckReverseLOS(zi.gameMgr, zi.zombie.Position, player,40000))
            {
                zi.zombie.grenadeTime += (float)ElapsedGameTime.TotalSeconds;
                if (zi.zombie.grenadeTime > 2)
                {
                    zi.zombie.IsThrowingGrenade = true;
                }
            }
            else
            {
                zi.zombie.IsThrowingGrenade = false;
                zi.zombie.grenadeTime = 0;
            }

            // With a rise animation available, IsDucking stays set and Attack holds position until
            // that clip's loop finishes; without one, ducking is cleared at once.
            if (zi.zombie.IsDucking && zi.zombie.HasRiseAnimation())
            {
                zi.zombie.DoRiseAnimation();
            }
            else
            {
                zi.zombie.IsDucking = false;
            }
            zi.zombie.LOSTime = 0;
            return TaskResult.Success;
        }

        /// <summary>
        /// Healer action: re-picks heal cover about once a second, moves toward the cover or the
        /// patient, and heals the patient through DoHeal. dodgeTime serves as the re-cover timer
        /// here. Returns Success only when there is no patient and Failure on every other tick.
        /// </summary>
        public static TaskResult Heal(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "Heal";

            
            
            // A leftover dodgeTime above 1 is clamped to 1; one below 0 triggers FindHealCover and
            // restarts at 1; otherwise it counts down. Example: a leftover 3.2 from another action
            // becomes 1, and about a second later FindHealCover runs.
            if (zi.zombie.dodgeTime > 1.0f)
            {
                zi.zombie.dodgeTime = 1.0f;
            }
            else if (zi.zombie.dodgeTime < 0)
            {
                zi.zombie.FindHealCover();
                zi.zombie.dodgeTime = 1;
            }
            else
            {
                zi.zombie.dodgeTime -= (float)ElapsedGameTime.TotalSeconds;
            } 

            
            
            if (zi.zombie.patient == null)
            {
                return TaskResult.Success;
            }


            // Passes pi/8 (22.5 degrees) as the turning range toward the patient.
            zi.zombie.lookAtRange(zi.zombie.patient.Position, MathHelper.PiOver4 / 2, ElapsedGameTime);
            zi.zombie.DoMoveAnimation((float)ElapsedGameTime.TotalSeconds);

            // At valid cover the enemy targets that cover with a stop distance of 10000 and a
            // difficulty speed, from 1.2 on Easy to 3 on Insane. Otherwise it heads for a point 30
            // units above the patient and stops at its own attackDistance.
            if (zi.zombie.CoverCorrect)
            {
                zi.zInfo.target = zi.zombie.CoverPosition;

                zi.zInfo.attackDistance = 10000;

                switch (GameSettings.DifficultySelect)
                {
                    case GameSettings.Difficulty.Insane:
                        zi.zombie.MoveSpeed = 3 * 1.0f;
                        break;
                    case GameSettings.Difficulty.Hard:
                        zi.zombie.MoveSpeed = 2 * 1.0f;
                        break;
                    case GameSettings.Difficulty.Normal:
                        zi.zombie.MoveSpeed = 1.7f * 1.0f;
                        break;
                    case GameSettings.Difficulty.Easy:
                        zi.zombie.MoveSpeed = 1.2f * 1.0f;
                        break;
                }

            }
            else
            {
                Vector3 gotoTarget = zi.zombie.patient.Position + new Vector3(0, 30, 0);
                zi.zInfo.target = gotoTarget;
                
                zi.zInfo.attackDistance = zi.zombie.attackDistance;

            }

            // Uses the patient's first world bone transform as the heal point and tests sight to
            // it from 30 units above the zombie. playerLOS is overwritten with this result, so
            // here it describes sight of the patient, not of a player.
            Vector3 modelPosition = zi.zombie.patient.AnimationPlayer.WorldTransforms[0].Translation;
            Vector3 contactPoint;
            if(zi.gameMgr.CheckLOS(zi.zombie.Position+new Vector3(0,30,0),modelPosition,out contactPoint))
            {
                zi.zombie.playerLOS = true;
                zi.zombie.DoHeal(zi.zombie.patient, modelPosition, true, ElapsedGameTime);
            }
            else
            {
                zi.zombie.playerLOS = false;
                zi.zombie.DoHeal(zi.zombie.patient, modelPosition, false, ElapsedGameTime);
            } 
                
            return TaskResult.Failure;
        }
        /// <summary>
        /// Passes the closest player's position, 40000 and 1500*1500 to FindHintPosition, then
        /// nudges CoverPosition by a random offset. The offset is a horizontal unit direction
        /// scaled to 50 plus an upward part. angle2 lies in [0, pi), so its sine is never negative
        /// and the rise is 0 to 10 units (0.2 times 50). Example: angle 0 and angle2 pi/2 add (50,
        /// 10, 0).
        /// </summary>
        public static TaskResult StartFlyNodeAttack(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "StartFlyNodeAttack";

            zi.zombie.FindHintPosition(zi.zombie.GetClosestPlayerPosition(),40000, 1500*1500);
            float angle = MathHelper.TwoPi * (float)random.NextDouble();
            float angle2 = MathHelper.Pi * (float)random.NextDouble();
            Vector3 addPos = Vector3.Zero;
            addPos.X = (float)Math.Cos(angle);
            addPos.Z = (float)Math.Sin(angle);
            addPos.Y = ((float)Math.Sin(angle2))*.2f;
            zi.zombie.CoverPosition += addPos * 50;

            // The flight lasts dodgeTime: 1 to 1.5 seconds without sight of the player, 3 to 3.5
            // seconds with it.
            if (!zi.zombie.playerLOS)
            {
                zi.zombie.dodgeTime = 1f + ((float)random.NextDouble()) * .5f;
            }
            else
            {

                zi.zombie.dodgeTime = 3f + ((float)random.NextDouble()) * .5f;
                
            }
            

            return TaskResult.Success;
        }

        /// <summary>
        /// Counts dodgeTime down while flying toward the jittered CoverPosition at speed 0.7 with a
        /// stop distance of 200, facing and attacking the closest player. Returns Success once
        /// dodgeTime is below zero and Failure before that.
        /// </summary>
        public static TaskResult FlyNodeAttack(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "FlyNodeAttack";

            zi.zombie.dodgeTime -= (float)ElapsedGameTime.TotalSeconds;

            

            zi.zombie.lookAt(zi.zombie.GetClosestPlayerPosition(), ElapsedGameTime);
            
            zi.zombie.DoMoveAnimation((float)ElapsedGameTime.TotalSeconds);
            
            
            CheckAttack(zi.gameMgr, zi.zombie, zi.zombie.GetClosestPlayer(), ElapsedGameTime); //Sends a attackLOS to zombie


            zi.zombie.zombieState = EnemyZombie.ZombieState.FlyAttack;
            zi.zInfo.target = zi.zombie.CoverPosition;
            zi.zInfo.attackDistance = 200;
            zi.zombie.MoveSpeed = .7f;

            // Here playerSeen follows current sight, so it can drop back to false.
            zi.zombie.playerSeen = zi.zombie.playerLOS;

            if (zi.zombie.dodgeTime < 0)
            {
                return TaskResult.Success;
            }
            
            return TaskResult.Failure;
        }



        /// <summary>
        /// Main ground attack step, run after StartNormalAttack. It eases yOffset toward zero, sets
        /// speed by difficulty, then holds still while ducking, throws a grenade, fires with a
        /// clear line of fire, or closes in without one. Returns Success when DoAttack with true
        /// reports true (clearing attackType) or when there is no closest player; other ticks
        /// return Failure.
        /// </summary>
        public static TaskResult Attack(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "Attack";
            
            // Moves yOffset toward zero at 50 units per second with a dead band of plus or minus
            // 2. From 10 it takes about 0.16 seconds to enter the band, after which it stops
            // changing.
            if (zi.zombie.yOffset > 2)
            {
                zi.zombie.yOffset -= 50 * (float)ElapsedGameTime.TotalSeconds;
            }
            else if (zi.zombie.yOffset < -2)
            {
                zi.zombie.yOffset += 50 * (float)ElapsedGameTime.TotalSeconds;
            }

            PlayerModel player = zi.zombie.ClosestPlayer;

            
            switch (GameSettings.DifficultySelect)
            {
                case GameSettings.Difficulty.Insane:
                    zi.zombie.MoveSpeed = 1.3f;
                    break;
                case GameSettings.Difficulty.Hard:
                    zi.zombie.MoveSpeed = 1.2f;
                    break;
                case GameSettings.Difficulty.Normal:
                    zi.zombie.MoveSpeed = 1.0f;
                    break;
                case GameSettings.Difficulty.Easy:
                    zi.zombie.MoveSpeed = .8f;
                    break;
            }

            
            zi.zInfo.attackDistance = zi.zombie.attackDistance;
            

            zi.zombie.lookAt(zi.zombie.GetClosestPlayerPosition(), ElapsedGameTime);
            // While ducking the enemy stays in place until the current animation's loop completes,
            // then clears IsDucking; a rise started in StartNormalAttack therefore plays out
            // first.
            if (zi.zombie.IsDucking)
            {
                if (zi.zombie.AnimationPlayer.loopDone)
                {
                    zi.zombie.IsDucking = false;
                }
                zi.zInfo.target = zi.zombie.Position;
            }
            else
            {
                zi.zombie.DoMoveAnimation((float)ElapsedGameTime.TotalSeconds);

                // A shooting enemy, or one with no player, stands still; otherwise it walks toward
                // the closest player.
                if (zi.zombie.IsShooting || player == null)
                {
                  zi.zInfo.target = zi.zombie.Position;  
                }
                else
                {
                    zi.zInfo.target = zi.zombie.GetClosestPlayerPosition();
                }
            }

            int gruntModel = zi.zombie.EnemyModelType;
            Vector3 contactPoint;
            // The grenade weapon matrix combined with the gun matrix is the source used for the
            // grenade sight test.
            Matrix gun = (WeaponGrenade.weaponMatrix * zi.zombie.GunMatrix);

            

            // Grenade throwing takes precedence over firing. The flag is dropped when
            // CheckGrenadeLOS finds no side target or CanThrowGrenade returns false.
            if (zi.zombie.IsThrowingGrenade)
            {
                if(CheckGrenadeLOS(zi.gameMgr, zi.zombie, gun, player, out contactPoint))
                {
                    if (zi.zombie.CanThrowGrenade())
                    {
                        zi.zombie.ThrowGrenade(zi.zombie.GunMatrix, contactPoint, ElapsedGameTime);
                    }
                    else
                    {
                        zi.zombie.IsThrowingGrenade = false;
                    }
                }
                else
                {
                    zi.zombie.IsThrowingGrenade = false;
                }
            }
            else if (player != null && zi.zombie.playerLOS && CheckFireLOS(zi.gameMgr, zi.zombie, player))
            {
                

                // LOSTime counts continuous firing sight. For the first 0.2 seconds DoAttack gets
                // false, and only after that true; at 60 frames per second that is roughly twelve
                // frames of aiming.
                zi.zombie.LOSTime += (float)ElapsedGameTime.TotalSeconds;
                    if (zi.zombie.LOSTime < 0.2f)
                    {
                        zi.zombie.DoAttack(player.PlayerPosition, false, ElapsedGameTime);
                    }
                    else
                    {
                        if (zi.zombie.DoAttack(player.PlayerPosition, true, ElapsedGameTime))
                        {
                            zi.zombie.attackType = EnemyZombie.AttackType.None;
                            return TaskResult.Success;
                        }
                        else
                        {
                            return TaskResult.Failure;
                        }
                    }
            }
            else
            {
                // Without a clear shot the sight timer resets and the stop distance drops to 100,
                // so the enemy walks in closer.
                zi.zombie.LOSTime = 0;
                zi.zInfo.attackDistance = 100;
                zi.zombie.DoAttack(zi.zombie.GetClosestPlayerPosition(), false, ElapsedGameTime);
            }

            // With no closest player this step ends with Success; otherwise it returns Failure.
            if (player == null)
                return TaskResult.Success;

            return TaskResult.Failure;
        }

        /// <summary>
        /// Heading is measured with Atan2(X, Z), so 0 points along +Z and positive angles turn
        /// toward +X. The difference is wrapped into [-pi, pi] and compared on both sides, so fov
        /// is a half-angle in radians and height is ignored. Example: first at the origin facing 0,
        /// second at (1, 0, 1) gives angl pi/4 and dAngl -pi/4, inside a fov of pi/3.
        /// </summary>
        public static bool IsSecondInFOVofFirst(Vector3 posFirst,float direction, Vector3 posSecond, float fov)
        {
            float angl,dAngl;
            Vector3 vectorToSecond;
            vectorToSecond = posSecond - posFirst;
            angl = (float)Math.Atan2(vectorToSecond.X, vectorToSecond.Z);
            dAngl = MathHelper.WrapAngle(direction - angl);
            return (dAngl < fov && dAngl > -fov);
        }

        /// <summary>
        /// Compares the dot product of facingFirst with the unit direction to the second point
        /// against cos(fov), so fov is a half-angle in radians and facingFirst must be unit length.
        /// Unlike the other overload, height differences count. Example: facing +Z with the second
        /// point at (1, 0, 1) gives about 0.707, which passes for fov pi/3 (cosine 0.5) and fails
        /// for pi/6 (about 0.866).
        /// </summary>
        public static bool IsSecondInFOVofFirst(Vector3 posFirst, Vector3 facingFirst, Vector3 posSecond, double fov)
        {
            double angl;
            Vector3 vectorToSecond;
            vectorToSecond = posSecond - posFirst;
            vectorToSecond.Normalize();
            angl = Vector3.Dot(facingFirst, vectorToSecond);
            return angl >= Math.Cos(fov);
        }

        /// <summary>
        /// First step of the SJ attack sequence: walks toward LastKnownPosition with stop distance
        /// 0 while LOSTime accumulates. Returns Success when the player is in sight, latching
        /// playerSeen, or when the enemy is within 100 units of that spot; otherwise Failure.
        /// </summary>
        public static TaskResult Locate(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "Locate";

            zi.zombie.LOSTime += (float)ElapsedGameTime.TotalSeconds;

            PlayerModel player = zi.zombie.ClosestPlayer;


            zi.zInfo.attackDistance = 0;
            zi.zInfo.target = zi.zombie.LastKnownPosition;
            zi.zombie.DoMoveAnimation((float)ElapsedGameTime.TotalSeconds);
            zi.zombie.IsDucking = false;
            // Copies the enemy's own height into the comparison point, so the 100-unit arrival
            // test ignores vertical distance.
            Vector3 temp = zi.zombie.LastKnownPosition;
            temp.Y = zi.zombie.Position.Y;
            zi.zombie.lookForward(ElapsedGameTime);

            if (zi.zombie.playerLOS)
            {
                zi.zombie.playerSeen = true;
                return TaskResult.Success;
            }

            if (Vector3.DistanceSquared(temp, zi.zombie.Position) < 100 * 100)
            {
                // Only an enemy that started with a path node snaps to its closest node and sets
                // Patroling. The status checks return 1 for a patroling enemy.
                if (zi.zombie.InitialPathNode != null)
                {
                    zi.zombie.FindClosestNode();
                    zi.zombie.Patroling = true;
                }
                return TaskResult.Success;
            }

            return TaskResult.Failure;
        }

        /// <summary>
        /// Asks the zombie for an assault position around the closest player with 1200*1200 as the
        /// range argument, and reports Success in every case.
        /// </summary>
        public static TaskResult SJFindAssault(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "SJFindAssault";

            PlayerModel player = zi.zombie.ClosestPlayer;


            zi.zombie.FindSJAssault(1200*1200, zi.zombie.GetClosestPlayerPosition());

            return TaskResult.Success;
        }

        /// <summary>
        /// Condition of the BinarySelector in NewSJAttackBehaviorTree, whose children are listed
        /// SJAttack then SJMelee. Returns Failure while standTime is positive; SJMelee sets it to 3
        /// after a hit and SJAttack counts it down. Returns Success once a melee is in progress or
        /// the player is within 150 units, and Failure otherwise.
        /// </summary>
        public static TaskResult SJAttackType(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            if (zi.zombie.standTime > 0)
            {
                return TaskResult.Failure;
            }
            if (zi.zombie.attackType == EnemyZombie.AttackType.Melee)
            {
                return TaskResult.Success;
            }

            if (Vector3.DistanceSquared(zi.zombie.GetClosestPlayerPosition(), zi.zombie.Position) < 150 * 150)
            {
                return TaskResult.Success;
            }
            
            return TaskResult.Failure;
        }

        /// <summary>
        /// Two-phase melee, with dodgeTime as its clock and MeleeAttackFlag guarding a single hit.
        /// Before the melee starts, the enemy walks toward CoverPosition while turning. Once lookAt
        /// reports true, it lunges at the player's position at speed 2.5, plays the attack clip
        /// once with a roar, and sets attackType to Melee. Every tick of this first phase returns
        /// Failure.
        /// </summary>
        public static TaskResult SJMelee(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {

            currentTask = "SJMelee";

            zi.zInfo.target = zi.zombie.CoverPosition;
            zi.zInfo.attackDistance = 0;

            // dodgeTime grows every tick in both phases. The lunge resets it to 0, so the hit
            // timing below counts from the start of the attack clip.
            zi.zombie.dodgeTime +=  (float)ElapsedGameTime.TotalSeconds;
            zi.zombie.DoAttack(zi.zombie.GetClosestPlayerPosition(), false, ElapsedGameTime);

            if (zi.zombie.attackType != EnemyZombie.AttackType.Melee)
            {
                if (zi.zombie.lookAt(zi.zombie.GetClosestPlayerPosition(), ElapsedGameTime))
                {
                    zi.zombie.CoverPosition = zi.zombie.GetClosestPlayerPosition();
                    zi.zombie.MoveSpeed = 2.5f;
                    zi.zombie.EnablePoseMovement = false;

                    zi.zombie.AnimationPlayer.StartClip(zi.zombie.ZombieModel.attack_clip, true, .1f);
                    zi.zombie.AnimationPlayer.loopAnimation = false;
                    // Roar volume comes from SoundManager.Volume given the two positions and the
                    // distances 100 and 1500.
                    float volume = SoundManager.Volume(zi.zombie.GetClosestPlayerPosition(), zi.zombie.Position, 100, 1500);
                    SoundManager.Play(zi.gameMgr, zi.zombie.ZombieModel.roarSoundId, volume);
                    zi.zombie.attackType = EnemyZombie.AttackType.Melee;
                    zi.zombie.MeleeAttackFlag = 1;
                    zi.zombie.dodgeTime = 0;
                }
                else
                {
                    
                    zi.zombie.DoMoveAnimation((float)ElapsedGameTime.TotalSeconds);
                }
                
                return TaskResult.Failure;

            }
            else
            {
                Vector3 forward;
                // At 0.4 seconds into the attack, with the flag still set, the hit is applied
                // once: the flag is cleared, and standTime is set to 3, which keeps SJAttackType
                // failing for 3 seconds. Speed becomes 0 within 100 horizontal units, otherwise
                // 2.5. The hit is a melee weaponsFire from 60 units above the zombie, with the
                // flattened direction times 1000 and 500 as its first two arguments.
                if (zi.zombie.MeleeAttackFlag != 0 && zi.zombie.dodgeTime> .4f)
                {
                    zi.zombie.MeleeAttackFlag = 0;
                    forward = zi.zombie.GetClosestPlayerPosition() - zi.zombie.Position;
                    forward.Y = 0;
                    if (forward.LengthSquared() < 100 * 100)
                    {
                        zi.zombie.MoveSpeed = 0f;
                    }
                    else
                    {
                        zi.zombie.MoveSpeed = 2.5f;
                    }
                    forward.Normalize();
                    zi.zombie.standTime = 3.0f;
                    if (zi.zombie.ClosestPlayer != null)
                    {
                        zi.zombie.ClosestPlayer.weaponsFire(forward * 1000, 500, false, zi.zombie.ClosestPlayer.PlayerPosition, WeaponBase.AttackType.Melee, zi.zombie.Position + Vector3.Up * 60);
                    }
                    
                    return TaskResult.Failure;
                }
                // The attack ends when the clip's loop completes or dodgeTime passes the clip's
                // duration, whichever comes first. A hit not yet applied is applied here; then the
                // idle clip starts, attackType returns to None and the method reports Success.
                if (zi.zombie.AnimationPlayer.loopDone || zi.zombie.dodgeTime > zi.zombie.ZombieModel.attack_clip.Duration.TotalSeconds)
                {
                    if (zi.zombie.MeleeAttackFlag == 1)
                    {
                        forward = zi.zombie.GetClosestPlayerPosition() - zi.zombie.Position;
                        forward.Y = 0;
                        if(forward.LengthSquared() < 100*100)
                        {
                            zi.zombie.MoveSpeed = 0f;
                        }
                        zi.zombie.MoveSpeed = 1f;
                        zi.zombie.standTime = 3.0f;
                        forward.Normalize();
                        if (zi.zombie.ClosestPlayer != null)
                        {
                            zi.zombie.ClosestPlayer.weaponsFire(forward * 1000, 500, false, zi.zombie.ClosestPlayer.PlayerPosition, WeaponBase.AttackType.Melee, zi.zombie.Position + Vector3.Up * 60);
                        }
                    }
                    else
                    {
                        zi.zombie.MoveSpeed = 1f;
                    }
                    zi.zombie.EnablePoseMovement = false;
                    
                    zi.zombie.AnimationPlayer.StartClip(zi.zombie.ZombieModel.idle_clip, true, .3f);
                    zi.zombie.attackType = EnemyZombie.AttackType.None;
                    return TaskResult.Success;
                }
                else
                {
                    return TaskResult.Failure;
                }


            }

        }

        /// <summary>
        /// Ranged attack loop for the SJ enemy. It counts standTime down, sets attackType to Shoot
        /// and picks a speed by difficulty. Within 1000 units with a clear firing line, it chases
        /// the closest player. Sight is tracked in LOSTime, which counts up while the player is
        /// visible and below zero while hidden. Returns Success after more than a second without
        /// sight or when there is no player.
        /// </summary>
        public static TaskResult SJAttack(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {

            currentTask = "SJAttack";

            zi.zombie.standTime -= (float)ElapsedGameTime.TotalSeconds;

            

            PlayerModel player = zi.zombie.ClosestPlayer;
            Vector3 target = zi.zombie.GetClosestPlayerPosition();
            zi.zombie.attackType = EnemyZombie.AttackType.Shoot;
            Vector3 targ = target;
            // Flattens the player's position to the enemy's height, so distSquared measures
            // horizontal distance.
            targ.Y = zi.zombie.Position.Y;
            bool shielded = zi.zombie.ShieldTime > 0;
            
            

            float distSquared = Vector3.DistanceSquared(targ, zi.zombie.Position);
            BoundingSphere bEnemyHead = new BoundingSphere(zi.zombie.Position + new Vector3(0, 55, 0), 50);
            float moveSpeed = 1.0f;
            switch (GameSettings.DifficultySelect)
            {
                
                case GameSettings.Difficulty.Easy:
                    moveSpeed = .8f;
                    break;
                case GameSettings.Difficulty.Normal:
                    moveSpeed = .9f;
                    break;
                case GameSettings.Difficulty.Hard:
                    moveSpeed = 1f;
                    break;
                case GameSettings.Difficulty.Insane:
                    moveSpeed = 1.2f;
                    break;
            }

            if (player != null && distSquared< 1000*1000 && CheckFireLOS(zi.gameMgr, zi.zombie, player))
            {
                // Beyond 500 units speed is the difficulty speed. Inside 500 it is scaled by 1.1
                // minus 0.2 times the squared-distance ratio: 1.1x at contact down to 0.9x at 500.
                // Example on Normal (0.9): at 250 units the ratio is 0.25, the factor 1.05, the
                // speed 0.945.
                if (distSquared > 500 * 500)
                {
                    zi.zombie.MoveSpeed = moveSpeed;
                }
                else
                {
                    zi.zombie.MoveSpeed = moveSpeed * (1.1f - .2f * distSquared / (500f * 500f));
                }
                
                bool shootDirect = false;
                zi.zInfo.target = target;
                zi.zInfo.attackDistance = 100;
                shootDirect = true;

                // Unshielded, the enemy fires straight at the target and turns fully toward it.
                // Shielded, DoAttack gets false: when injured it turns within a pi/4 range,
                // otherwise it turns fully.
                if (!shielded)
                {
                    zi.zombie.DoAttack(target, shootDirect, ElapsedGameTime);
                    zi.zombie.lookAt(target, ElapsedGameTime);
                }
                else
                {
                    if (zi.zombie.injuryTime > 0)
                    {
                        zi.zombie.DoAttack(target, false, ElapsedGameTime);
                        zi.zombie.lookAtRange(target, .5f * MathHelper.PiOver2, ElapsedGameTime);
                    }
                    else
                    {
                        zi.zombie.lookAt(target, ElapsedGameTime);
                        zi.zombie.DoAttack(target, false, ElapsedGameTime);
                    }
                }

            }
            else
            {
                zi.zombie.lookForward(ElapsedGameTime);
                zi.zombie.MoveSpeed = moveSpeed;
                zi.zInfo.target = target;
                zi.zInfo.attackDistance = 100;
                zi.zombie.DoAttack(target, false, ElapsedGameTime);
            }
            zi.zombie.DoMoveAnimation((float)ElapsedGameTime.TotalSeconds);
            zi.zombie.IsDucking = false;



            
                // LOSTime goes positive while the player is visible, and LastKnownPosition is
                // updated each such tick. The first hidden tick snaps a positive value to 0, and
                // later hidden ticks push it below zero.
                if (zi.zombie.playerLOS)
                {
                    zi.zombie.LOSTime += (float)ElapsedGameTime.TotalSeconds;
                    zi.zombie.LastKnownPosition = target;

                }
                else if (zi.zombie.LOSTime > 0)
                {
                    zi.zombie.LOSTime = 0;
                }
                else
                {
                    zi.zombie.LOSTime -= (float)ElapsedGameTime.TotalSeconds;
                }

            
            
            // Example: losing sight with LOSTime at 2.0 snaps it to 0 on the first hidden tick; it
            // must then fall past -1, a little over a second more, before Success.
            if (zi.zombie.LOSTime < -1 || player == null)
            {
                zi.zombie.LOSTime = 0;
                return TaskResult.Success;
            }

            return TaskResult.Failure;

        }

        /// <summary>
        /// Alternative SJ attack that moves toward CoverPosition and fires from a standstill. After
        /// more than 0.5 seconds of continuous sight within 1500 units, and with CanFire true, it
        /// stops; it fires with true once lookAt reports it is facing the player. Sight is tracked
        /// in LOSTime as in SJAttack, and below -1 the method returns Success.
        /// </summary>
        public static TaskResult SJAttack2(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "SJAttack2";

            PlayerModel player = zi.zombie.ClosestPlayer;
            Vector3 target = zi.zombie.GetClosestPlayerPosition();
            target.Y = zi.zombie.Position.Y; 

            zi.zombie.DoMoveAnimation((float)ElapsedGameTime.TotalSeconds);
            
            zi.zombie.IsDucking = false;
            zi.zInfo.target = zi.zombie.CoverPosition;
            zi.zInfo.attackDistance = 100;
            
            // A missing player forces LOSTime to -2, which the final check turns into Success on
            // this same tick, with LOSTime reset to 0.
            if (player == null)
            {
                zi.zombie.lookForward(ElapsedGameTime);
                zi.zombie.LOSTime = -2;
                
                zi.zombie.DoAttack(Vector3.Zero, false, ElapsedGameTime);
                
            }
            else if (Vector3.DistanceSquared(zi.zombie.Position, zi.zombie.GetClosestPlayerPosition()) < 1500 * 1500 && zi.zombie.playerLOS)
            {
                zi.zombie.LOSTime += (float)ElapsedGameTime.TotalSeconds;
                zi.zombie.LastKnownPosition = zi.zombie.GetClosestPlayerPosition();
                if (zi.zombie.LOSTime > .5f && zi.zombie.CanFire())
                {
                    zi.zInfo.target = zi.zombie.Position;

                    if (zi.zombie.lookAt(zi.zombie.GetClosestPlayerPosition(), ElapsedGameTime))
                    {
                        zi.zombie.DoAttack(zi.zombie.GetClosestPlayerPosition(), true, ElapsedGameTime);
                    }
                    else
                    {
                        zi.zombie.DoAttack(zi.zombie.GetClosestPlayerPosition(), false, ElapsedGameTime);
                    }
                }
                else
                {
                    // Before firing is allowed, the enemy looks at the player only within 600
                    // units, measured to the height-flattened target.
                    if (Vector3.DistanceSquared(zi.zombie.Position, target) <= 600 * 600)
                    {
                        zi.zombie.lookAt(zi.zombie.GetClosestPlayerPosition(), ElapsedGameTime);
                    }
                    else
                    {
                        zi.zombie.lookForward(ElapsedGameTime);
                    }
                    zi.zombie.DoAttack(zi.zombie.GetClosestPlayerPosition(), false, ElapsedGameTime);

                }


            }
            else
            {
                
                zi.zombie.lookForward(ElapsedGameTime);
                if (zi.zombie.LOSTime > 0)
                {
                    zi.zombie.LOSTime = 0;
                }
                else
                {
                    zi.zombie.LOSTime -= (float)ElapsedGameTime.TotalSeconds;

                }
                
                zi.zombie.DoAttack(zi.zombie.GetClosestPlayerPosition(), false, ElapsedGameTime);

            }

            if (zi.zombie.LOSTime < -1)
            {
                zi.zombie.LOSTime = 0;
                return TaskResult.Success;
            }

            
            return TaskResult.Failure;
        }

        /// <summary>
        /// Returns Success at once when injured or below half health, or once CanFire allows a
        /// shot. Otherwise it calls DoAttack with false and returns Failure, so it waits for the
        /// weapon.
        /// </summary>
        public static TaskResult AttackWait(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {


            currentTask = "AttackWait";

            if (zi.zombie.injuryTime > 0 || zi.zombie.Health < zi.zombie.MaxHealth / 2)
            {
                return TaskResult.Success;
            }

            if (zi.zombie.CanFire())
            {
                return TaskResult.Success;
            }

            zi.zombie.DoAttack(zi.zombie.GetClosestPlayerPosition(), false, ElapsedGameTime);
            return TaskResult.Failure;
        }

 
        /// <summary>
        /// First step of the charge loop. Inside the charge threshold it sets up a dodge with
        /// SetDodge, arms dodgeTime with 1 to 1.2 seconds and holds position. Otherwise it targets
        /// the player directly and clears dodgeAngle. The threshold is 600 units normally and 800
        /// once a dodge angle is set, so an enemy already dodging keeps dodging between 600 and 800
        /// units. Returns Success in every case.
        /// </summary>
        public static TaskResult SetCharge(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            float chargeThreshold;
            
            // dodgeAngle None means no dodge is set up; the thresholds are squared, 360000 and
            // 640000.
            if(zi.zombie.dodgeAngle == EnemyZombie.DodgeAngle.None)
            {
                chargeThreshold = 600 * 600;
            }
            else
            {
                chargeThreshold = 800*800;
            }

            if (Vector3.DistanceSquared(zi.zombie.GetClosestPlayerPosition(), zi.zombie.Position) <= chargeThreshold)
            {
                zi.zombie.SetDodge(zi.zombie.GetClosestPlayerPosition());
                zi.zombie.dodgeTime = 1.0f + ((float)random.NextDouble()) * .2f;
                
                zi.zInfo.target = zi.zombie.Position;
            }
            else
            {
                zi.zInfo.target = zi.zombie.GetClosestPlayerPosition();
                zi.zombie.dodgeAngle = EnemyZombie.DodgeAngle.None;
                
            }

            return TaskResult.Success;
        }

        /// <summary>
        /// Waits out the dodgeTime that SetCharge armed, standing still. On the tick it reaches
        /// zero, it targets dodgeTarget, rearms dodgeTime with 0.5 to 1 second for the dash, sets
        /// speed 1.3 and returns Success. With no wait armed (dodgeTime already at or below 0) it
        /// returns Success at once.
        /// </summary>
        public static TaskResult ChargeWait(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {

            currentTask = "ChargeWait";
            PlayerModel player = zi.zombie.ClosestPlayer;
            if (zi.zombie.dodgeTime > 0)
            {
                zi.zombie.dodgeTime -= (float)ElapsedGameTime.TotalSeconds;
                if (zi.zombie.dodgeTime <= 0)
                {
                    zi.zInfo.target = zi.zombie.dodgeTarget;
                    zi.zombie.dodgeTime = 0.5f + ((float)random.NextDouble()) * .5f;
                    zi.zombie.MoveSpeed = 1.3f;
                    return TaskResult.Success;
                }
                else
                {
                    zi.zInfo.target = zi.zombie.Position;
                    return TaskResult.Failure;
                }
            }

            return TaskResult.Success;
        
        }

        /// <summary>
        /// Charge step: eases yOffset to zero and attacks the closest player with true each tick.
        /// During a dodge it dashes to dodgeTarget with stop distance 0 until dodgeTime is below
        /// zero. Without a dodge it runs at the player and returns Success once within
        /// attackDistance, compared squared.
        /// </summary>
        public static TaskResult Charge(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {

            currentTask = "Charge";

            if (zi.zombie.yOffset > 2)
            {
                zi.zombie.yOffset -= 50 * (float)ElapsedGameTime.TotalSeconds;
            }
            else if (zi.zombie.yOffset < -2)
            {
                zi.zombie.yOffset += 50 * (float)ElapsedGameTime.TotalSeconds;
            }

            PlayerModel player = zi.zombie.ClosestPlayer;
            zi.zombie.DoMoveAnimation((float)ElapsedGameTime.TotalSeconds);

            if(player != null)
            {
                zi.zombie.DoAttack(player.PlayerPosition, true, ElapsedGameTime);
            }
            else
            {
                zi.zombie.DoAttack(Vector3.Zero, false, ElapsedGameTime);
            }

            // dodgeTime here is the dash length that ChargeWait armed, 0.5 to 1 second.
            if (zi.zombie.dodgeAngle != EnemyZombie.DodgeAngle.None)
            {
                zi.zombie.dodgeTime -= (float)ElapsedGameTime.TotalSeconds;
                zi.zInfo.attackDistance = 0;
                zi.zInfo.target = zi.zombie.dodgeTarget;
                if (zi.zombie.dodgeTime < 0)
                {
                    return TaskResult.Success;
                }
                else
                {
                    return TaskResult.Failure;
                }
            }

            zi.zInfo.attackDistance = zi.zombie.attackDistance;
            zi.zInfo.target = zi.zombie.GetClosestPlayerPosition();

            if (Vector3.DistanceSquared(zi.zombie.GetClosestPlayerPosition(), zi.zombie.Position) <= zi.zombie.attackDistance * zi.zombie.attackDistance)
            {
                return TaskResult.Success;
            }
            else
            {
                return TaskResult.Failure;
            }


        
        }

        /// <summary>
        /// Grunt shield cycle driven by duckTime, attackTime and doingDuckHit; the first matching
        /// branch runs each tick. A hit while ducking starts the duck-hit animation and a 3-second
        /// duck. The duck holds position and fires only in its first half second, then hands over
        /// to a 3-second firing phase. That phase drains only while the player is in sight, and the
        /// grunt seeks cover while out of sight. With neither timer left, the grunt ducks again.
        /// Returns Failure on every tick.
        /// </summary>
        public static TaskResult ShieldCrouch(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "ShieldCrouch";

            PlayerModel player = zi.zombie.ClosestPlayer;

            if (player != null)
            {
                zi.zombie.lookAt(player.PlayerPosition, ElapsedGameTime);
            }
            else
            {
                zi.zombie.lookForward(ElapsedGameTime);
            }

            // lastHit while already ducking restarts the duck at 3 seconds each time. doingDuckHit
            // keeps DoDuckHitAnimation's result, so the next branch waits for that animation's
            // loop to finish.
            if (zi.zombie.IsDucking && zi.zombie.lastHit)
            {
                zi.zInfo.target = zi.zombie.Position;
                zi.zInfo.attackDistance = 0;
                zi.zombie.duckTime = 3;
                zi.zombie.doingDuckHit = zi.zombie.DoDuckHitAnimation();
                
            }
            else if (zi.zombie.doingDuckHit)
            {
                if(zi.zombie.AnimationPlayer.loopDone)
                {
                    zi.zombie.doingDuckHit = false;
                }
            }
            else if (zi.zombie.duckTime > 0)
            {
                zi.zInfo.target = zi.zombie.Position;
                zi.zInfo.attackDistance = 0;
                zi.zombie.duckTime -= (float)ElapsedGameTime.TotalSeconds;
                // duckTime above 2.5 covers the first half second of the duck, the only part where
                // DoAttack gets true; at 2.6 it fires, at 2.4 it does not.
                if (zi.zombie.duckTime >2.5f)
                {
                    zi.zombie.DoAttack(zi.zombie.GetClosestPlayerPosition(), true, ElapsedGameTime);
                }
                else
                {
                    zi.zombie.DoAttack(zi.zombie.GetClosestPlayerPosition(), false, ElapsedGameTime);
                }
                zi.zombie.CoverPosition = zi.zombie.Position;
                if (zi.zombie.duckTime <= 0)
                {
                    // A finished duck arms the 3-second firing phase handled by the next branch.
                    zi.zombie.attackTime = 3;
                }
            }
            else if (zi.zombie.attackTime > 0 && player != null)
            {
                if (zi.zombie.IsDucking)
                {
                    zi.zombie.DoRiseAnimation();
                    if (zi.zombie.AnimationPlayer.loopDone)
                    {
                        zi.zombie.IsDucking = false;
                    }
                }

                if (zi.zombie.playerLOS)
                {
                    zi.zombie.attackTime -= (float)ElapsedGameTime.TotalSeconds;
                    zi.zombie.DoAttack(zi.zombie.GetClosestPlayerPosition(), true, ElapsedGameTime);
                }
                else
                {
                    zi.zombie.DoAttack(zi.zombie.GetClosestPlayerPosition(), false, ElapsedGameTime);
                    
                    float attackDistance = zi.zombie.WeaponAttackDistance();

                    // Out of sight, cover is searched for only when CheckCover rejects the current
                    // spot. The search gets 1000, 1500*1500 and the squared weapon range, and the
                    // grunt then moves toward cover with a stop distance of 200.
                    if(!CheckCover(zi.gameMgr, zi.zombie, player, true))
                    {
                        zi.zombie.FindCover(zi.zombie.GetClosestPlayerPosition(), 1000, 1500 * 1500, attackDistance * attackDistance,true);
                    }
                   
                    
                    MoveToTarget(zi, ElapsedGameTime, true, 200, false);
                }
            }
            else
            {
                zi.zInfo.target = zi.zombie.Position;
                zi.zInfo.attackDistance = 0;
                zi.zombie.DoAttack(zi.zombie.GetClosestPlayerPosition(), false, ElapsedGameTime);
                // The grunt ducks only when it is neither ducking nor being hit. If the duck
                // animation cannot start, it goes straight into the firing phase instead.
                if (!zi.zombie.IsDucking && !zi.zombie.IsHit)
                {
                    if (zi.zombie.DoDuckAnimation())
                    {
                        zi.zombie.duckTime = 3;
                    }
                    else
                    {
                        zi.zombie.attackTime = 3;
                    }

                }
            }
 
    
            return TaskResult.Failure;
        }



        /// <summary>
        /// Stops the enemy, faces the player, then lowers yOffset at 80 units per second until it
        /// reaches -40, calling DoAttack with false meanwhile; from 0 that takes half a second.
        /// Without a raised-eye line of sight, it clears attackType and returns Success at once.
        /// </summary>
        public static TaskResult StartFlyAttack(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            
            zi.zombie.Velocity = Vector3.Zero;

            zi.zombie.lookAt(zi.zombie.GetClosestPlayerPosition(), ElapsedGameTime);

            if (!CheckFlyLOS(zi.gameMgr, zi.zombie, zi.zombie.GetClosestPlayer(), true))
            {
                zi.zombie.attackType = EnemyZombie.AttackType.None;
                return TaskResult.Success;
            }
            if (zi.zombie.yOffset > -40)
            {
                zi.zombie.yOffset -= 80 * (float)ElapsedGameTime.TotalSeconds;
                zi.zombie.DoAttack(zi.zombie.GetClosestPlayerPosition(), false, ElapsedGameTime);
                return TaskResult.Failure;
            }
            else
            {
                
                return TaskResult.Success;
            }
            
        }

        /// <summary>
        /// Holds still with zero velocity and attacks. With sight it calls DoAttack with true and
        /// returns Success, clearing attackType, only when that call returns true. Without sight it
        /// clears attackType and returns Success at once.
        /// </summary>
        public static TaskResult DoFlyAttack(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {

            currentTask = "DoFlyAttack";

            zi.zombie.IsDucking = false;

            PlayerModel player = zi.zombie.ClosestPlayer;

            zi.zInfo.attackDistance = zi.zombie.attackDistance;

            zi.zombie.lookAt(zi.zombie.GetClosestPlayerPosition(), ElapsedGameTime);
            zi.zombie.Velocity = Vector3.Zero;

            if (zi.zombie.playerLOS)
            {
                zi.zombie.playerSeen = true;
                if (zi.zombie.DoAttack(zi.zombie.GetClosestPlayerPosition(), true, ElapsedGameTime))
                {
                    zi.zombie.attackType = EnemyZombie.AttackType.None;
                    return TaskResult.Success;
                }
                else
                {
                    return TaskResult.Failure;
                }
            }
            else
            {

                zi.zombie.DoAttack(zi.zombie.GetClosestPlayerPosition(), false, ElapsedGameTime);
                zi.zombie.attackType = EnemyZombie.AttackType.None;
                return TaskResult.Success;
            }

            
           
        }

        /// <summary>
        /// Raises yOffset back toward 0 at 40 units per second, about one second from -40,
        /// returning Failure while it is still negative.
        /// </summary>
        public static TaskResult FinishFlyAttack(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {


            zi.zombie.Velocity = Vector3.Zero;

            if (zi.zombie.yOffset < 0)
            {
                zi.zombie.yOffset += 40 * (float)ElapsedGameTime.TotalSeconds;
                zi.zombie.DoAttack(zi.zombie.GetClosestPlayerPosition(), false, ElapsedGameTime); 
                return TaskResult.Failure;
            }
            else
            {
                return TaskResult.Success;
            }
        }

        /// <summary>
        /// Opens the boss heal: spawns ten underlings, sets spawnTime to 15, starts the ghost
        /// effect at offset 120 and arms standTime with 3 seconds for TeleportWraiths.
        /// </summary>
        public static TaskResult StartHeal(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            zi.zombie.SpawnUnderlings(10);
            zi.zombie.spawnTime = 15;
            zi.zombie.ghostOffset = 120;
            zi.zombie.standTime = 3;
            return TaskResult.Success;
        }

        /// <summary>
        /// Holds the boss in place while the ghost offset grows at 30 per second up to 180; from
        /// 120 that takes 2 seconds. After the 3-second standTime it teleports the wraiths, rearms
        /// standTime with 3 for HealBoss and returns Success.
        /// </summary>
        public static TaskResult TeleportWraiths(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            zi.zInfo.target = zi.zombie.Position;
            zi.zInfo.attackDistance = 10000;

            zi.zombie.drawGhost = true;
            zi.zombie.ghostOffset += (float)ElapsedGameTime.TotalSeconds * 30;
            if (zi.zombie.ghostOffset > 180)
            {
                zi.zombie.ghostOffset = 180;
            }

            zi.zombie.standTime -= (float)ElapsedGameTime.TotalSeconds;
            if (zi.zombie.standTime <= 0)
            {
                zi.zombie.TeleportWraiths();
                zi.zombie.standTime = 3;
                return TaskResult.Success;
                
            }


            return TaskResult.Failure;

        }

        /// <summary>
        /// After a further 3 seconds, each living wraith gets the summon animation, teleportSize 1,
        /// the boss as TargetModel and the Attacking state. standTime is then armed with 8 seconds
        /// for DoneHeal. Null or dead entries in Wraiths are skipped.
        /// </summary>
        public static TaskResult HealBoss(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            zi.zombie.drawGhost = true;
            zi.zombie.ghostOffset = 180;

            zi.zInfo.target = zi.zombie.Position;
            zi.zInfo.attackDistance = 10000;

            zi.zombie.standTime -= (float)ElapsedGameTime.TotalSeconds;
            if (zi.zombie.standTime <= 0)
            {
                for (int w = 0; w < zi.zombie.Wraiths.Length; w++)
                {
                    if (zi.zombie.Wraiths[w] != null && zi.zombie.Wraiths[w].IsAlive)
                    {
                        zi.zombie.Wraiths[w].SetAnimation("summon",false);
                        zi.zombie.Wraiths[w].teleportSize = 1;
                        zi.zombie.Wraiths[w].TargetModel = zi.zombie;
                        zi.zombie.Wraiths[w].SetState(EnemyZombie.ZombieState.Attacking);
                    }
                }
                zi.zombie.standTime = 8;
                return TaskResult.Success;

            }

            return TaskResult.Failure;
        }

        /// <summary>
        /// Heals the boss while the ghost offset shrinks at 30 per second; the ghost is hidden once
        /// the offset is under 120. The heal ends after the 8-second standTime or as soon as no
        /// wraith is alive. Every living wraith then returns to Idle with the endsummon animation,
        /// the first six are teleported to their named path nodes, and the boss goes back to Idle.
        /// </summary>
        public static TaskResult DoneHeal(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            zi.zInfo.target = zi.zombie.Position;
            zi.zInfo.attackDistance = 10000;

            zi.zombie.drawGhost = true;
            zi.zombie.ghostOffset -= (float)ElapsedGameTime.TotalSeconds * 30;
            if (zi.zombie.ghostOffset < 120)
            {
                zi.zombie.drawGhost = false;
            }

            zi.zombie.standTime -= (float)ElapsedGameTime.TotalSeconds;
            // Adds MaxHealth/8 per second, truncated to a whole number each frame. Example:
            // MaxHealth 1000 at 1/60 second gives (int)2.08 = 2 per frame, about 120 per second;
            // with MaxHealth 300 the per-frame 0.625 truncates to 0.
            zi.zombie.Health += (int)((float)zi.zombie.MaxHealth * (float)ElapsedGameTime.TotalSeconds / 8);

            bool keepGoing=false;
            for (int w = 0; w < zi.zombie.Wraiths.Length; w++)
            {
                if (zi.zombie.Wraiths[w] != null && zi.zombie.Wraiths[w].IsAlive)
                {
                    keepGoing = true;
                }
            }
            // keepGoing is true if any entry is alive, so the heal stops early once every wraith
            // slot is dead or null.
            if (zi.zombie.standTime <= 0 || !keepGoing)
            {
                for (int w = 0; w < zi.zombie.Wraiths.Length; w++)
                {
                    if (zi.zombie.Wraiths[w] != null && zi.zombie.Wraiths[w].IsAlive)
                    {
                        zi.zombie.Wraiths[w].SetAnimation("endsummon", false);
                        zi.zombie.Wraiths[w].TargetModel = null;
                        zi.zombie.Wraiths[w].SetState(EnemyZombie.ZombieState.Idle);
                    }
                }

                // Wraiths 0 through 5 are indexed directly, so the array needs at least six slots
                // and pathNodes must hold the six keys used.
                if (zi.zombie.Wraiths[0] != null && zi.zombie.Wraiths[0].IsAlive)
                {
                    zi.zombie.Wraiths[0].Teleport(zi.gameMgr.pathNodes["spawnerw1t"].Position, false);
                }
                
                if (zi.zombie.Wraiths[1] != null && zi.zombie.Wraiths[1].IsAlive)
                {
                    zi.zombie.Wraiths[1].Teleport(zi.gameMgr.pathNodes["spawnerw2t"].Position, false);
                }

                if (zi.zombie.Wraiths[2] != null && zi.zombie.Wraiths[2].IsAlive)
                {
                    zi.zombie.Wraiths[2].Teleport(zi.gameMgr.pathNodes["spawnerw3t"].Position, false);
                }

                if (zi.zombie.Wraiths[3] != null && zi.zombie.Wraiths[3].IsAlive)
                {
                    zi.zombie.Wraiths[3].Teleport(zi.gameMgr.pathNodes["spawnerw4t"].Position, false);
                }

                if (zi.zombie.Wraiths[4] != null && zi.zombie.Wraiths[4].IsAlive)
                {
                    zi.zombie.Wraiths[4].Teleport(zi.gameMgr.pathNodes["spawnerw5t"].Position, false);
                }

                if (zi.zombie.Wraiths[5] != null && zi.zombie.Wraiths[5].IsAlive)
                {
                    zi.zombie.Wraiths[5].Teleport(zi.gameMgr.pathNodes["spawnerw6t"].Position, false);
                }
                zi.zombie.zombieState = EnemyZombie.ZombieState.Idle;
                return TaskResult.Success;

            }
      


            return TaskResult.Failure;
        }

        /// <summary>
        /// random.Next(3) gives 0, 1 or 2: 0 starts die_clip, 1 starts die2_clip, and 2 starts
        /// neither, leaving the current clip. Playback is then slowed to AnimationScale 0.5 with
        /// looping off and the pose clip cleared, and Dying waits on loopDone.
        /// </summary>
        public static TaskResult StartDie(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            int random_num = random.Next(3);

            switch (random_num)
            {
                case 0:
                    zi.zombie.AnimationPlayer.StartClip(zi.zombie.ZombieModel.die_clip, false);
                    random_num = 1;
                    break;
                case 1:
                    zi.zombie.AnimationPlayer.StartClip(zi.zombie.ZombieModel.die2_clip, false);
                    random_num = 0;
                    break;
                
            }

            zi.zombie.AnimationPlayer.AnimationScale = .5f;
            zi.zombie.AnimationPlayer.loopAnimation = false;
            zi.zombie.AnimationPlayer.SetPoseClip(null, 0);

            return TaskResult.Success;
        }


        /// <summary>
        /// Runs each frame until the death animation's loop is done and yOffset is back at 0 or
        /// above. It raises a negative yOffset at 100 per second, fades copterVolume and buzzVolume
        /// by 1 per second (floored at 0), and keeps collision and the death animation updating.
        /// </summary>
        public static TaskResult Dying(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {

            zi.zInfo.target = zi.zombie.Position;
            zi.zInfo.attackDistance = 500;

            if (zi.zombie.yOffset < 0)
            {
                zi.zombie.yOffset += 100 * (float)ElapsedGameTime.TotalSeconds;
            }

            if (zi.zombie.copterVolume > 0)
            {
                zi.zombie.copterVolume -= (float)ElapsedGameTime.TotalSeconds;
                if (zi.zombie.copterVolume < 0)
                {
                    zi.zombie.copterVolume = 0;
                }
            }

            if (zi.zombie.buzzVolume > 0)
            {
                zi.zombie.buzzVolume -= (float)ElapsedGameTime.TotalSeconds;
                if (zi.zombie.buzzVolume < 0)
                {
                    zi.zombie.buzzVolume = 0;
                }
            }

            currentTask = "Dying";
            zi.zombie.DoCollideAndUpdate(zi.gameLevel, (float)ElapsedGameTime.TotalSeconds);
            zi.zombie.DoDieAnimation();
            if (zi.zombie.AnimationPlayer.loopDone && zi.zombie.yOffset >= 0)
            {

                return TaskResult.Success;
            }
            else
            {

                return TaskResult.Failure;
            }
        }

        /// <summary>
        /// Damps velocity by 20% per frame (100 becomes 80, then 64) and returns Success when
        /// FinishDeath reports true.
        /// </summary>
        public static TaskResult Dead(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "Dead";

            zi.zombie.Velocity *= .8f;
            zi.zInfo.target = zi.zombie.Position;
            zi.zInfo.attackDistance = 500;

            if (zi.zombie.FinishDeath(ElapsedGameTime))
            {
                return TaskResult.Success;
            }

            return TaskResult.Failure;
        }

        /// <summary>
        /// Returns Failure regardless of input; it is the last entry of the die sequence.
        /// </summary>
        public static TaskResult Error(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {

            return TaskResult.Failure;
        }


        /// <summary>
        /// Returns the player's position, or the origin for a null player.
        /// </summary>
        private static Vector3 GetPosition(PlayerModel player)
        {
            if (player != null)
                return player.PlayerPosition;

            return Vector3.Zero;
        }

        /// <summary>
        /// Looks for a grenade target beside the player when the direct view is blocked; as in
        /// Heal, a true CheckLOS result is read as an unobstructed line. A clear line to 50 units
        /// above the player gives false, and so does a blockage more than 200 units from the
        /// player. Otherwise it tries points 100 units to either side of the aim point and returns
        /// true with target set to the first reachable one. A null player leaves target at the
        /// origin.
        /// </summary>
        private static bool CheckGrenadeLOS(GameMgr gameMgr, EnemyZombie zombie, Matrix source, PlayerModel player, out Vector3 target)
        {
            target = Vector3.Zero;
            if (player == null)
                return false;

            Vector3 start = source.Translation, end = player.PlayerPosition;
            end.Y = end.Y+50;
            Vector3 contactPoint;

            if (gameMgr.CheckLOS(start, end, out contactPoint))
            {
                return false;
            }
            else
            {

                if (Vector3.DistanceSquared(contactPoint, GetPosition(player)) < 200 * 200)
                {
                    // Crossing the sight line with Up gives a horizontal perpendicular. For a line
                    // along +Z, (0, 0, 100) crossed with (0, 1, 0) is (-100, 0, 0), normalised to
                    // (-1, 0, 0), so the two candidates sit 100 units along -X and +X.
                    Vector3 normal = Vector3.Cross(end - start, Vector3.Up);
                    normal.Normalize();
                    target = end + normal * 100;
                    if (gameMgr.CheckLOS(start, target, out contactPoint))
                    {
                        return true;
                    }
                    else
                    {
                        target = end - normal * 100;
                        if (gameMgr.CheckLOS(start, target, out contactPoint))
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                        
                }
                else
                {
                    return false;
                }
            }

        }


        /// <summary>
        /// True when the player is strictly within 1000 units; false for a null player.
        /// </summary>
        public static bool CheckMeleeDistance(EnemyZombie zombie, PlayerModel player)
        {
            if (player == null)
                return false;

            if (Vector3.DistanceSquared(zombie.Position, player.PlayerPosition) < (1000f * 1000f))
            {
                return true;
                    
            }

            return false;
        }

        

        /// <summary>
        /// Tests sight from a raised eye, 80 units above the gun, to the player's position lifted
        /// by the eye's height above the enemy's feet. Example: an enemy at Y 0 with its gun at Y
        /// 50 looks from Y 130 to the player's Y plus 130. With SetLOS the result is also written
        /// to playerLOS; a null player returns false and leaves playerLOS unchanged.
        /// </summary>
        public static bool CheckFlyLOS(GameMgr gameMgr, EnemyZombie zombie, PlayerModel player, bool SetLOS)
        {
            if (player == null)
            {
                return false;
            }

            float transy;
            Vector3 start = zombie.GunLocation, end = player.PlayerPosition;
            Vector3 eyeLocation = zombie.EyeLocation;
            eyeLocation.Y = start.Y + 80;
            transy = eyeLocation.Y - zombie.Position.Y;
            end.Y = end.Y + transy;
            Vector3 contactPoint;



            bool status = gameMgr.CheckLOS(eyeLocation, end, out contactPoint);
            if(SetLOS)
                zombie.playerLOS = status;
            return status;
        }

        

        /// <summary>
        /// Tests sight from the gun to the player's position lifted by the gun's height above the
        /// enemy's feet. Example: a gun 50 above the feet aims at the player's Y plus 50. A null
        /// player gives false.
        /// </summary>
        public static bool CheckFireLOS(GameMgr gameMgr, EnemyZombie zombie, PlayerModel player)
        {
            if (player == null)
                return false;

            
            Vector3 start = zombie.GunLocation;
            float transy = start.Y - zombie.Position.Y;
            Vector3 end = player.PlayerPosition;
            end.Y = end.Y+transy;
            
            Vector3 contactPoint;

            

            bool status = gameMgr.CheckLOS(start, end, out contactPoint);
            
            
            return status;
            
        }

        /// <summary>
        /// Casts a ray from the player toward p1 with both ends flattened to one height. Returns
        /// true when the ray hits level geometry within the square root of minDistanceSquared of
        /// the player; 40000 means 200 units. No hit, a farther hit or a null player gives false.
        /// </summary>
        private static bool CheckReverseLOS(GameMgr gameMgr, Vector3 p1, PlayerModel player, float minDistanceSquared)
        {
            if (player == null)
                return false;

            Vector3 p2 = player.PlayerPosition;
            // A ducking player lowers both ends to 20 units below p1's height, rather than using
            // the player's height.
            if (player.IsDucking)
            {
                p1.Y = p2.Y = p1.Y - 20;
            }
            else
            {
                p1.Y = p2.Y;
            }
            float length = Vector3.Distance(p1, p2);
            
            Vector3 normal = Vector3.Normalize(p1 - p2);
 
            
            Ray ray = new Ray(p2, normal);
 
            Vector3 contactPoint;
 
            CollisionRoutines.CollisionType type;
            Level.CollisionPlane collisionPlane;
            Level.CollisionModel collisionModel;

            type = CollisionRoutines.GetIntersect(ray, gameMgr.Level, out contactPoint, out collisionPlane, out collisionModel);
            if (type == CollisionRoutines.CollisionType.None)
                return false;

            if (Vector3.DistanceSquared(contactPoint, player.PlayerPosition) < minDistanceSquared)
                return true;

            return false;
        
        }

        /// <summary>
        /// Tests the cover spot raised by 30 units against the player at that same height, through
        /// CheckCoverLOS with 30 and the LOS flag. With no player it returns the LOS argument
        /// unchanged.
        /// </summary>
        private static bool CheckCover(GameMgr gameMgr, EnemyZombie zombie, PlayerModel player, bool LOS)
        {
            if (player == null)
                return LOS;

            Vector3 start = zombie.CoverPosition;

            start.Y = start.Y + 30;
            Vector3 end = player.PlayerPosition;
            end.Y = start.Y;

            bool status = zombie.CheckCoverLOS(start, end, 30, LOS);

            return status;
        }

        /// <summary>
        /// Latches playerSeen when in sight and calls DoAttack with playerLOS as the flag. With no
        /// player it calls DoAttack at the origin with false. Returns playerLOS.
        /// </summary>
        private static bool CheckAttack(GameMgr gameMgr, EnemyZombie zombie, PlayerModel player, TimeSpan ElapsedGameTime)
        {
            if (player == null)
            {
                zombie.DoAttack(Vector3.Zero, false, ElapsedGameTime);
            }
            else
            {
                if (zombie.playerLOS)
                    zombie.playerSeen = true;
                zombie.DoAttack(player.PlayerPosition, zombie.playerLOS, ElapsedGameTime);
            }

            return zombie.playerLOS;
        }

        /// <summary>
        /// First step of the skeleton's waiting loop: stands still facing the closest player at
        /// speed 1.3 while dodgeTime counts down. When the timer runs out or the player comes into
        /// sight, it calls FindAssault(20000, true) and returns Success. MeleeReturn, last in the
        /// same loop, arms this timer with 8 seconds.
        /// </summary>
        public static TaskResult MeleeWait(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "MeleeWait";
            zi.zombie.dodgeTime -= (float)ElapsedGameTime.TotalSeconds;
            PlayerModel player = zi.gameMgr.GetClosestPlayer(zi.zombie.Position);


            zi.zInfo.target = zi.zombie.Position;
            zi.zInfo.attackDistance = 0;
            if(player != null)
            {
                zi.zombie.lookAt(player.PlayerPosition, ElapsedGameTime);    
            }
            
            zi.zombie.MoveSpeed = 1.3f;

            if(zi.zombie.playerLOS)
            {
                zi.zombie.playerSeen = true;
            }

            if (zi.zombie.dodgeTime < 0 || zi.zombie.playerLOS)
            {
                zi.zombie.FindAssault(20000, true);
                return TaskResult.Success;
            }

            
            return TaskResult.Failure;
        }

        /// <summary>
        /// Status for the skeleton Table, whose children are listed die, the wait loop, patrol,
        /// threaten, MeleeAttack and dodge. Returns 0 when dead. Outside a melee it returns 1 when
        /// not in arena mode; in arena mode it returns 3 while threatening or when
        /// close-and-visible or injured, else 2. During a melee it returns 5 with dodgeFlag set and
        /// 4 without.
        /// </summary>
        public static int MeleeStatus(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            // A positive standTime cancels any pending dodge and counts down. After that, a dodge
            // flag is also cancelled once the player is within 150 units.
            if (zi.zombie.standTime > 0)
            {
                zi.zombie.dodgeFlag = false;
                zi.zombie.standTime -= (float)ElapsedGameTime.TotalSeconds;
            }
            else if (zi.zombie.dodgeFlag && Vector3.DistanceSquared(zi.zombie.Position, zi.zombie.GetClosestPlayerPosition()) < 150*150)
            {
                zi.zombie.dodgeFlag = false;
            }

            if (zi.zombie.Health < 0)
            {
                return 0;
            }
            else if (zi.zombie.attackType != EnemyZombie.AttackType.Melee)
            {
                if (GameSettings.ArenaMode)
                {
                    PlayerModel player = zi.zombie.GetClosestPlayer();
                    if (zi.zombie.attackType == EnemyZombie.AttackType.Threaten)
                    {
                        return 3;
                    }
                    else if (player != null)
                    {
                        // && binds tighter than ||, so this reads: injured, or close and in sight.
                        if (zi.zombie.injuryTime > 0 || CheckMeleeDistance(zi.zombie, player) && zi.zombie.playerLOS)
                        {
                            zi.zombie.playerSeen = true;
                            return 3;
                        }
                    }
                    return 2;
                }
                else
                {
                    return 1;
                }
                
            }
            else
            {
                if (zi.zombie.dodgeFlag)
                {
                    return 5;
                }
                else
                {
                    return 4;
                }
                
            }
        }

        /// <summary>
        /// Moves to CoverPosition at speed 1.3 while facing the player, resetting standTime to 1.5
        /// each tick. Returns Success on arrival within 20 units, or when dodgeTime, counted down
        /// only while the player is within 1000 units and visible, goes below zero. Any tick out of
        /// sight or range resets dodgeTime to 0.2, so after a break in sight about 0.2 seconds of
        /// unbroken sight are needed.
        /// </summary>
        public static TaskResult MeleeMove(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            PlayerModel player = zi.zombie.ClosestPlayer;
            currentTask = "MeleeMove";

            zi.zInfo.target = zi.zombie.CoverPosition;
            zi.zInfo.attackDistance = 0;
            zi.zombie.lookAt(zi.zombie.GetClosestPlayerPosition(), ElapsedGameTime);
            
            zi.zombie.MoveSpeed = 1.3f;

            zi.zombie.standTime = 1.5f;

            if (Vector3.DistanceSquared(zi.zombie.Position, zi.zombie.CoverPosition) < 20 * 20)
            {
                zi.zombie.dodgeTime = 0;
                return TaskResult.Success;
            }

            if (Vector3.DistanceSquared(zi.zombie.Position, zi.zombie.GetClosestPlayerPosition()) < 1000 * 1000 && zi.zombie.playerLOS)
            {
                if (zi.zombie.dodgeTime < 0)
                    return TaskResult.Success;

                zi.zombie.dodgeTime -= (float)ElapsedGameTime.TotalSeconds;
                zi.zombie.DoMoveAnimation((float)ElapsedGameTime.TotalSeconds);
                return TaskResult.Failure;
            }

            zi.zombie.DoMoveAnimation((float)ElapsedGameTime.TotalSeconds);
            zi.zombie.dodgeTime = .2f;
            return TaskResult.Failure;
        }

        /// <summary>
        /// When the player is within 1000 units and visible, starts the challenge: challenge_clip
        /// plays once, the enemy roars, dodgeTime is zeroed and attackType becomes Threaten.
        /// Otherwise dodgeTime is armed with 1 second, which MeleeThreaten uses as its wait.
        /// Returns Success in every case.
        /// </summary>
        public static TaskResult StartMeleeThreaten(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            PlayerModel player = zi.zombie.ClosestPlayer;
            if (CheckMeleeDistance(zi.zombie, player)&& zi.zombie.playerLOS)
            {
                zi.zombie.playerSeen = true;
                zi.zombie.AnimationPlayer.StartClip(zi.zombie.ZombieModel.challenge_clip);
                zi.zombie.AnimationPlayer.loopAnimation = false;
                zi.zombie.dodgeTime = 0;
                float volume = SoundManager.Volume(player.PlayerPosition, zi.zombie.Position, 100, 1500);
                SoundManager.Play(zi.gameMgr, zi.zombie.ZombieModel.roarSoundId, volume);
                zi.zombie.attackType = EnemyZombie.AttackType.Threaten;
            }
            else
            {
                zi.zombie.dodgeTime = 1;
            }
            return TaskResult.Success;
        }

        /// <summary>
        /// Not yet threatening: counts down the 1 second from StartMeleeThreaten and returns
        /// Success when it expires, starting the challenge if the player comes close and into sight
        /// or the enemy is injured. Threatening: stands still facing the player until the clip's
        /// loop ends, then switches to Melee if the player was seen or the enemy is injured, and
        /// returns Success. standTime is held at 1 throughout.
        /// </summary>
        public static TaskResult MeleeThreaten(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "MeleeThreaten";
            PlayerModel player = zi.zombie.ClosestPlayer;

            zi.zombie.standTime = 1.0f;
            
            if (zi.zombie.attackType != EnemyZombie.AttackType.Threaten && player != null)
            {
                zi.zombie.dodgeTime -= (float)ElapsedGameTime.TotalSeconds;
                if (zi.zombie.dodgeTime < 0)
                    return TaskResult.Success;
                if (zi.zombie.injuryTime > 0 || CheckMeleeDistance(zi.zombie, player) && zi.zombie.playerLOS)
                {
                    zi.zombie.playerSeen = true;
                    zi.zombie.AnimationPlayer.StartClip(zi.zombie.ZombieModel.challenge_clip);
                    zi.zombie.AnimationPlayer.loopAnimation = false;
                    zi.zombie.dodgeTime = 0;
                    float volume = SoundManager.Volume(player.PlayerPosition, zi.zombie.Position, 100, 1500);
                    SoundManager.Play(zi.gameMgr, zi.zombie.ZombieModel.roarSoundId, volume);
                    zi.zombie.attackType = EnemyZombie.AttackType.Threaten;
                }
                return TaskResult.Failure;
            }

            zi.zInfo.target = zi.zombie.Position;
            zi.zInfo.attackDistance = 0;

            if (player != null)
            {
                zi.zombie.lookAt(player.PlayerPosition, ElapsedGameTime);
            }

            if (zi.zombie.AnimationPlayer.loopDone)
            {
                if (zi.zombie.playerSeen || zi.zombie.injuryTime > 0)
                {
                    zi.zombie.playerSeen = true;
                    zi.zombie.attackType = EnemyZombie.AttackType.Melee;
                }
                return TaskResult.Success;
            }

            return TaskResult.Failure;
        }
        /// <summary>
        /// Used by the threaten subtree. If not already threatening and a player exists, it starts
        /// the challenge clip and roar at once and returns Failure. Once the clip's loop completes,
        /// it marks the player seen, switches to Melee and returns Success. standTime is held at 3,
        /// so MeleeStatus keeps clearing dodgeFlag meanwhile.
        /// </summary>
        public static TaskResult MeleeCharge(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "MeleeCharge";
            PlayerModel player = zi.zombie.ClosestPlayer;
 
            zi.zombie.standTime = 3.0f;
            zi.zInfo.target = zi.zombie.Position;
            zi.zInfo.attackDistance = 0;

            if (player != null)
            {
                zi.zombie.lookAt(player.PlayerPosition, ElapsedGameTime);
            }

            if (zi.zombie.attackType != EnemyZombie.AttackType.Threaten && player != null)
            {
                zi.zombie.AnimationPlayer.StartClip(zi.zombie.ZombieModel.challenge_clip);
                zi.zombie.AnimationPlayer.loopAnimation = false;
                zi.zombie.dodgeTime = 0;
                float volume = SoundManager.Volume(player.PlayerPosition, zi.zombie.Position, 100, 1500);
                SoundManager.Play(zi.gameMgr, zi.zombie.ZombieModel.roarSoundId, volume);
                zi.zombie.attackType = EnemyZombie.AttackType.Threaten;
                return TaskResult.Failure;
            }

            if (zi.zombie.AnimationPlayer.loopDone)
            {
                zi.zombie.playerSeen = true;
                zi.zombie.attackType = EnemyZombie.AttackType.Melee;
                return TaskResult.Success;
            }

            return TaskResult.Failure;
        }

        /// <summary>
        /// Walks back to StartPosition while facing the player. On arrival within 20 units it arms
        /// dodgeTime with 8 seconds, the wait MeleeWait counts down.
        /// </summary>
        public static TaskResult MeleeReturn(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "MeleeReturn";

            
            zi.zInfo.target = zi.zombie.StartPosition;
            zi.zInfo.attackDistance = 0;

            PlayerModel player = zi.zombie.ClosestPlayer;

            if (player != null)
            {
                zi.zombie.lookAt(player.PlayerPosition, ElapsedGameTime);
            }

            zi.zombie.DoMoveAnimation((float)ElapsedGameTime.TotalSeconds);

            if (zi.zombie.playerLOS)
            {
                zi.zombie.playerSeen = true;
            }

            if (Vector3.DistanceSquared(zi.zombie.Position, zi.zombie.StartPosition) < 20 * 20)
            {
                zi.zombie.dodgeTime = 8.0f;
                return TaskResult.Success;
            }

            return TaskResult.Failure;
        }

        /// <summary>
        /// Sets the Melee state, chases the player with attackDistance as the stop distance and
        /// calls the zombie's MeleeAttack each tick at speed 1.2. With no player it drops
        /// attackType to None, which moves MeleeStatus off its melee values 4 and 5. Returns
        /// Failure on every tick.
        /// </summary>
        public static TaskResult MeleeAttack(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "MeleeAttack";

            PlayerModel player = zi.zombie.ClosestPlayer;

            if (player == null)
            {
                zi.zombie.attackType = EnemyZombie.AttackType.None;
                zi.zombie.lookForward(ElapsedGameTime);
            }
            else
            {

                zi.zombie.zombieState = EnemyZombie.ZombieState.Melee;
                zi.zInfo.target = player.PlayerPosition;
                zi.zInfo.attackDistance = zi.zombie.attackDistance;

                zi.zombie.lookAt(player.PlayerPosition, ElapsedGameTime);

                zi.zombie.MeleeAttack(ElapsedGameTime, player);

            }

            zi.zombie.MoveSpeed = 1.2f;
            zi.zombie.DoMoveAnimation((float)ElapsedGameTime.TotalSeconds);

            return TaskResult.Failure;
        }



        /// <summary>
        /// Shared mover used by Retreat, Evade, Advance and ShieldCrouch. It heads for
        /// CoverPosition with the given stop distance and throws a queued grenade when a side
        /// target exists. When sight is requested or a grenade is queued, it faces and attacks the
        /// player; otherwise it looks ahead. Speed is 1.5 when evading; otherwise 0.5 when
        /// attacking within 600 units, and 1 in every other case.
        /// </summary>
        public static TaskResult MoveToTarget(EnemyZombieInfo zi, TimeSpan ElapsedGameTime, bool LOS, float stopDistance, bool Evading)
        {

            // playerHideTime is zeroed when evading or when moving without sight.
            if (Evading || !LOS)
            {
                zi.zombie.playerHideTime = 0;
            }

            zi.zInfo.target = zi.zombie.CoverPosition;
            zi.zInfo.attackDistance = stopDistance;
            
            PlayerModel player = zi.zombie.ClosestPlayer;

            Matrix gun = (WeaponGrenade.weaponMatrix * zi.zombie.GunMatrix);
            
            Vector3 contactPoint;
            

            // A queued grenade is thrown only when CheckGrenadeLOS finds a side target.
            if (zi.zombie.IsThrowingGrenade)
            {
                if (CheckGrenadeLOS(zi.gameMgr, zi.zombie, gun, player, out contactPoint))
                {
                    zi.zombie.ThrowGrenade(zi.zombie.GunMatrix, contactPoint, ElapsedGameTime);
                }

            }

            if (LOS || zi.zombie.IsThrowingGrenade)
            {
                if (player != null)
                {
                    zi.zombie.lookAt(player.PlayerPosition, ElapsedGameTime);
                }
                
                CheckAttack(zi.gameMgr, zi.zombie, player, ElapsedGameTime); //Sends a attackLOS to zombie
                
                if (Evading)
                {
                    zi.zombie.MoveSpeed = 1.5f;
                }
                else if (player != null && Vector3.DistanceSquared(player.PlayerPosition, zi.zombie.Position) > 600 * 600)
                {
                    zi.zombie.MoveSpeed = 1f;
                }
                else
                {
                    zi.zombie.MoveSpeed = .5f;
                }
            }
            else
            {
                zi.zombie.lookForward(ElapsedGameTime);
                if (player != null)
                {
                    zi.zombie.DoAttack(player.PlayerPosition, false, ElapsedGameTime);
                }
                
                if (Evading)
                {
                    zi.zombie.MoveSpeed = 1.5f;
                }
                else
                {
                    zi.zombie.MoveSpeed = 1f;
                }

            }
            zi.zombie.DoMoveAnimation((float)ElapsedGameTime.TotalSeconds);

            // ActionTime accumulates only while the enemy is nearly stopped. More than 5 seconds
            // ends a grenade move and clears the flag; more than 1 second ends any other move.
            // These checks run before this tick's increment, so the exit comes one tick after the
            // limit is passed.
            if (zi.zombie.IsThrowingGrenade && zi.zombie.ActionTime > 5)
            {
                zi.zombie.IsThrowingGrenade = false;
                return TaskResult.Success;
            }
            if (!zi.zombie.IsThrowingGrenade && zi.zombie.ActionTime > 1)
            {
                zi.zombie.ActionTime = 0;
                return TaskResult.Success;
            }

            // With no cover found, the move succeeds as soon as CheckCover rejects the spot.
            if (zi.zombie.coverType == EnemyZombie.CoverType.None && !CheckCover(zi.gameMgr, zi.zombie, player, LOS))
            {
                zi.zombie.ActionTime = 0;
                return TaskResult.Success;
            }
            

            // A negative yOffset rises at 100 per second first; no arrival check runs until it
            // reaches 0.
            if (zi.zombie.yOffset < 0)
            {
                zi.zombie.yOffset += 100 * (float)ElapsedGameTime.TotalSeconds;

                return TaskResult.Failure;
            }
            else
            {
                // Velocity squared under 100, a speed under 10 units per second, counts as stuck.
                if (zi.zombie.Velocity.LengthSquared() < 100)
                {
                    zi.zombie.ActionTime += (float)ElapsedGameTime.TotalSeconds;
                }

                if (Vector3.DistanceSquared(zi.zombie.Position, zi.zombie.CoverPosition) < 20 * 20)
                {
                    zi.zombie.ActionTime = 0;
                    return TaskResult.Success;
                }

                return TaskResult.Failure;
            }
        }

        /// <summary>
        /// Second step of the cover loop. It first stands still for waitDelay seconds, facing the
        /// player and idling, then moves to the cover FindCover chose without requesting sight. The
        /// stop distance is 20 at real cover, or attackDistance when FindCover fell back to the
        /// player's position.
        /// </summary>
        public static TaskResult Retreat(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {

            currentTask = "Retreat";

            zi.zombie.playerHideTime = 0;

            // An injured enemy waits at most 0.3 seconds before moving.
            if (zi.zombie.injuryTime > 0 && zi.zombie.waitDelay > .3f)
            {
                zi.zombie.waitDelay = .3f;
            }
            
            if (zi.zombie.waitDelay > 0)
            {
                zi.zombie.waitDelay -= (float)ElapsedGameTime.TotalSeconds;
                zi.zInfo.target = zi.zombie.Position;
                PlayerModel player = zi.zombie.ClosestPlayer;
                if(player != null)
                {
                    zi.zombie.DoAttack(player.PlayerPosition, false, ElapsedGameTime);
                    zi.zombie.lookAt(player.PlayerPosition, ElapsedGameTime);
                }

                zi.zombie.DoIdleAnimation((float)ElapsedGameTime.TotalSeconds);
                return TaskResult.Failure;
            }
            else
            {
                float attackRange;
                if (zi.zombie.coverType == EnemyZombie.CoverType.None)
                {
                    attackRange = zi.zombie.attackDistance;
                }
                else
                {
                    attackRange = 20;
                }
                
                TaskResult result = MoveToTarget(zi, ElapsedGameTime, false, attackRange, false);
                return result;
            }

        }

        /// <summary>
        /// Asks the zombie for an evade position around EvadingPosition, passing 500*500, 1500*1500
        /// and 2000*2000.
        /// </summary>
        public static void StartEvade(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {

            currentTask = "StartEvade";
            zi.zombie.FindEvade(zi.zombie.EvadingPosition, 500*500, 1500 * 1500, 2000*2000);

        }

        /// <summary>
        /// While grenadeWarningFlag stays set, the evade position is recomputed every tick.
        /// MoveToTarget then runs in evading mode with stop distance 0 and no sight request.
        /// </summary>
        public static TaskResult Evade(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            if (zi.zombie.grenadeWarningFlag)
            {
                StartEvade(zi, ElapsedGameTime);
            }

            currentTask = "Evade";

            TaskResult result = MoveToTarget(zi, ElapsedGameTime, false, 0, true);
            return result;
            
        }

        /// <summary>
        /// Moves toward the attack position FindAttack chose, requesting sight. When FindAttack
        /// fell back to the player's position, it set TargetRetryTime to 1. That gives a 500-unit
        /// stop distance for about a second, after which Advance returns Success. With no retry
        /// time the stop distance is 0.
        /// </summary>
        public static TaskResult Advance(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "Advance";
            
            float attackRange = 0;
            if (zi.zombie.TargetRetryTime > 0)
            {
                attackRange = 500;
                zi.zombie.TargetRetryTime -= (float)ElapsedGameTime.TotalSeconds;
                if (zi.zombie.TargetRetryTime < 0)
                {
                    return TaskResult.Success;
                }
            }

            TaskResult result = MoveToTarget(zi, ElapsedGameTime, true, attackRange,false);
            return result;
        }

        /// <summary>
        /// Status for the hide Table, whose children are listed dodge, cover loop and attack.
        /// Returns 0 when a dodge is flagged and standTime has run out. Otherwise it counts any
        /// positive standTime down and returns 2 when CanFire allows a shot, else 1.
        /// </summary>
        public static int CheckFire(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "CheckFire";


            if (zi.zombie.dodgeFlag && zi.zombie.standTime <= 0)
            {
                return 0;
            }
            else if (zi.zombie.standTime > 0)
            {
                zi.zombie.standTime -= (float)ElapsedGameTime.TotalSeconds;
            }

            if (zi.zombie.CanFire())
            {
                return 2;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// First step of the cover loop. It sets the wait Retreat spends before moving: 0 when
        /// injured, otherwise 1 plus Health/MaxHealth plus a random fraction below 1. It keeps the
        /// current cover if suitable, else searches with false and then true as the last argument,
        /// marking the result Good or Bad. With nothing found, CoverPosition becomes the player's
        /// position and coverType None. Returns Success in every case.
        /// </summary>
        public static TaskResult FindCover(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "FindCover";

            Vector3 start = zi.zombie.CoverPosition;
            Vector3 target = zi.zombie.GetClosestPlayerPosition();
            // Both ends of the cover test sit 30 units above the enemy's feet.
            start.Y = target.Y = zi.zombie.Position.Y + 30;
            if (zi.zombie.injuryTime > 0)
            {
                zi.zombie.waitDelay = 0;
            }
            else
            {
                zi.zombie.waitDelay = 1 + zi.zombie.Health / zi.zombie.MaxHealth + (float)random.NextDouble();
            }
            
            zi.zombie.coverType = EnemyZombie.CoverType.Good;

            bool ObstructedSearch;
            // In arena mode, a cover more than 2000 units from the player forces a new search, and
            // 1500*1500 is passed as the minimum distance; outside arena mode -1 is passed.
            if (GameSettings.ArenaMode == true && Vector3.DistanceSquared(zi.zombie.CoverPosition, target) > 2000 * 2000)
                ObstructedSearch = true;
            else
                ObstructedSearch = false;

            float minCoverDistanceSq;
            if (GameSettings.ArenaMode)
            {
                minCoverDistanceSq = 1500 * 1500;
            }
            else
            {
                minCoverDistanceSq = -1;
            }

            // The current cover is kept when it is within 200 units and CheckCoverLOS accepts it,
            // unless ObstructedSearch is set.
            if(!ObstructedSearch && Vector3.DistanceSquared(zi.zombie.CoverPosition, zi.zombie.Position) < 200 * 200 && zi.zombie.CheckCoverLOS(start, target, 30, false))
            {
                return TaskResult.Success;
            }
            
            if (zi.zombie.FindCover(target, 100 * 100, 2000 * 2000, minCoverDistanceSq,false))
            {
                return TaskResult.Success;
            }


            
            if (zi.zombie.FindCover(target, 100 * 100, 2000 * 2000, minCoverDistanceSq,true))
            {
                zi.zombie.coverType = EnemyZombie.CoverType.Bad;
                return TaskResult.Success;
            }
            

            
            zi.zombie.coverType = EnemyZombie.CoverType.None;
            zi.zombie.CoverPosition = target;
            
            return TaskResult.Success;
        }

        /// <summary>
        /// First step of the charge loop: resets ActionTime and TargetRetryTime and sets a 1 to 3
        /// second waitDelay for VisibleWait. It then passes 400*400, 1500*1500 and the squared
        /// weapon range to FindCover. If that fails, it targets the player's position with
        /// TargetRetryTime 1. With no player, the enemy's own position becomes CoverPosition.
        /// </summary>
        public static TaskResult FindAttack(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            PlayerModel player = zi.zombie.ClosestPlayer;
            if (player == null)
            {
                zi.zombie.CoverPosition = zi.zombie.Position;
                return TaskResult.Success;
            }
            Vector3 target = zi.zombie.GetClosestPlayerPosition();
            // Raises the target from the enemy's feet by the gun offset height.
            target.Y = zi.zombie.Position.Y + zi.zInfo.gunOffset.Y;

            

            zi.zombie.ActionTime = 0;
            zi.zombie.waitDelay = 1f + 2f * (float)random.NextDouble();
            zi.zombie.TargetRetryTime = 0;
            
            float atkDistance = zi.zombie.WeaponAttackDistance();

            

            // grenadeTime accumulates across repeated calls only while both checks hold, arming a
            // throw after more than 3 seconds; a failed check zeroes it. While counting, the
            // method returns Success without picking a new position.
            if (zi.zombie.CanThrowGrenade() && CheckReverseLOS(zi.gameMgr, zi.zombie.Position, player, 200 * 200))
            {
                zi.zombie.grenadeTime += (float)ElapsedGameTime.TotalSeconds;
                if (zi.zombie.grenadeTime > 3)
                {
                    zi.zombie.IsThrowingGrenade = true;
                    zi.zombie.grenadeTime = 0;
                }
                return TaskResult.Success;
                
            }
            else
            {
                zi.zombie.grenadeTime = 0;
            }
            

            if(zi.zombie.FindCover(target, 400 * 400, 1500 * 1500, atkDistance * atkDistance, true))
            {
                return TaskResult.Success;
            }


            zi.zombie.CoverPosition = player.PlayerPosition;
            zi.zombie.TargetRetryTime = 1;
            
            return TaskResult.Success;
        }


        /// <summary>
        /// Same dodge test as CheckFire: Success once dodgeFlag is set and standTime has run out,
        /// otherwise counting a positive standTime down. It is the condition of the BinarySelector
        /// in NewChargeBehaviorTree2.
        /// </summary>
        public static TaskResult CheckDodge(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {

            if (zi.zombie.dodgeFlag && zi.zombie.standTime <= 0)
            {
                return TaskResult.Success;
            }
            else if (zi.zombie.standTime > 0)
            {
                zi.zombie.standTime -= (float)ElapsedGameTime.TotalSeconds;
            }
            return TaskResult.Failure;
        }

        /// <summary>
        /// Chooses a sidestep 75 units to either side of the line to the player, plus 37.5 units
        /// toward the player during a melee. A side is usable when the distance CheckLOS reports
        /// along it, from 10 units up, is at least 125 and FindNearestPoly accepts the point
        /// divided by 32. With neither side usable, the dodge is cancelled with standTime 1 and
        /// dodgeTime 0; otherwise dodgeTime is 1.5. Returns Success in every case.
        /// </summary>
        public static TaskResult StartDodge(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            PlayerModel player = zi.zombie.GetClosestPlayer();
            if (player == null)
            {
                zi.zombie.dodgeTime = 0;
                zi.zombie.dodgeFlag = false;
                return TaskResult.Success;
            }

            // Crossing with Up gives a horizontal perpendicular; a player straight along +Z yields
            // -X, scaled to 75 units.
            Vector3 toVector = Vector3.Cross(player.PlayerPosition - zi.zombie.Position, Vector3.Up);
            toVector.Normalize();
            toVector *= 75;

            Vector3 perpVector = Vector3.Zero;
            Vector3 contactPoint, contactPoint2;
            float dist1, dist2;

            Vector3 startPos = zi.zombie.Position + new Vector3(0, 10, 0);
            // dist2 belongs to the +toVector side (add) and dist1 to the -toVector side (add2).
            zi.gameMgr.CheckLOS(startPos, startPos+toVector, out contactPoint, out dist2);
            zi.gameMgr.CheckLOS(startPos, startPos - toVector, out contactPoint2, out dist1);
            
            if (zi.zombie.attackType == EnemyZombie.AttackType.Melee)
            {
                perpVector = player.PlayerPosition - zi.zombie.Position;
                perpVector.Y = 0;
                if (perpVector.LengthSquared() > 1)
                {
                    perpVector.Normalize();
                    perpVector *= 37.5f;
                }
                else
                {
                    perpVector = Vector3.Zero;
                }
            }


            Vector3 add = zi.zombie.Position + toVector + perpVector;
            Vector3 add2 = zi.zombie.Position - toVector + perpVector;
            bool result = zi.gameMgr.FindNearestPoly(add / 32.0f);
            bool result2 = zi.gameMgr.FindNearestPoly(add2 / 32.0f);

            zi.zombie.dodgeTime = 1.5f;

            // Example: the add side reports 200 with a valid poly and the add2 side reports 80.
            // The both-sides test fails, the add2 test fails on 80, and add is chosen. With both
            // sides usable, the side is random at 50%.
            if (dist2 >= 125 && dist1 >= 125 && (result == true) && (result2 == true))
            {
                if (random.NextDouble() < .5)
                {
                    zi.zombie.CoverPosition = add;
                }
                else
                {
                    zi.zombie.CoverPosition = add2;
                }
            }
            else if (dist1 >= 125 && result2 == true)
            {
                zi.zombie.CoverPosition = add2;
            }
            else if (dist2 >= 125 && result == true)
            {
                zi.zombie.CoverPosition = add;
            }
            else
            {
                zi.zombie.standTime = 1;
                zi.zombie.dodgeFlag = false;
                zi.zombie.dodgeTime = 0;
            }
            return TaskResult.Success;
        }

        

        /// <summary>
        /// Carries out the sidestep at a difficulty speed, from 1.0 on Easy to 1.4 on Insane, while
        /// facing and attacking the player. It ends with Success, clearing dodgeFlag and setting
        /// standTime to 1, when there is no player, zInfo.Lost is set, a melee dodger reaches its
        /// spot, or dodgeTime is below zero. Reaching the spot with sight cuts the remaining time
        /// to 0.5 seconds.
        /// </summary>
        public static TaskResult Dodge(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "Dodge";

            PlayerModel player = zi.zombie.ClosestPlayer;
            if (player == null)
            {
                zi.zombie.dodgeTime = 0;
                zi.zombie.standTime = 1;
                zi.zombie.dodgeFlag = false;
                return TaskResult.Success;
            }

            if (zi.zInfo.Lost)
            {
                zi.zombie.dodgeTime = 0;
                zi.zombie.standTime = 1;
                zi.zombie.dodgeFlag = false;
                return TaskResult.Success;
            }


            zi.zombie.dodgeTime -= (float)ElapsedGameTime.TotalSeconds;

            zi.zInfo.target = zi.zombie.CoverPosition;
            zi.zInfo.attackDistance = 0;
            
            zi.zombie.lookAt(player.PlayerPosition, ElapsedGameTime);
            CheckAttack(zi.gameMgr, zi.zombie, player, ElapsedGameTime); //Sends a attackLOS to zombie

            switch (GameSettings.DifficultySelect)
            {
                case GameSettings.Difficulty.Insane:
                    zi.zombie.MoveSpeed = 1.4f;
                    break;
                case GameSettings.Difficulty.Hard:
                    zi.zombie.MoveSpeed = 1.3f;
                    break;
                case GameSettings.Difficulty.Normal:
                    zi.zombie.MoveSpeed = 1.2f;
                    break;
                case GameSettings.Difficulty.Easy:
                    zi.zombie.MoveSpeed = 1.0f;
                    break;
            }
            
            zi.zombie.DoMoveAnimation((float)ElapsedGameTime.TotalSeconds);

            // 500 is compared with a squared distance, so a melee dodger stops within about 22.4
            // units of its spot.
            if(zi.zombie.attackType == EnemyZombie.AttackType.Melee && Vector3.DistanceSquared(zi.zombie.CoverPosition, zi.zombie.Position)< 500)
            {
                zi.zombie.dodgeFlag = false;
                zi.zombie.standTime = 1;
                return TaskResult.Success;
            }

            if (zi.zombie.dodgeTime < 0)
            {
                zi.zombie.dodgeFlag = false;
                zi.zombie.standTime = 1;
                
                return TaskResult.Success;

            }

            if (Vector3.DistanceSquared(zi.zombie.Position, zi.zombie.CoverPosition) < 20 * 20 && zi.zombie.playerLOS)
            {
                if (zi.zombie.dodgeTime > .5f)
                {
                    zi.zombie.dodgeTime = .5f;
                }
                return TaskResult.Failure;
            }

            return TaskResult.Failure;
        }


        /// <summary>
        /// Shared wait for HiddenWait (LOS false, behind cover) and VisibleWait (LOS true, in
        /// view). It damps velocity by 15% per frame and keeps a flier without sight hovering with
        /// yOffset between 10 and 15. It faces and attacks the player, passing true only when the
        /// player is in sight and LOS is true. It ducks while hidden and idles while visible,
        /// returning Failure until one of the exits below is taken.
        /// </summary>
        public static TaskResult WaitWithLOS(EnemyZombieInfo zi, TimeSpan ElapsedGameTime, bool LOS)
        {

            zi.zInfo.target = zi.zombie.Position;
            zi.zombie.Velocity *= .85f;
            
            if (!LOS && zi.zombie.CanFly)
            {
                if (zi.zombie.yOffset < 10)
                {
                    zi.zombie.yOffset += 50 * (float)ElapsedGameTime.TotalSeconds;
                }
                else if (zi.zombie.yOffset > 15)
                {
                    zi.zombie.yOffset -= 50 * (float)ElapsedGameTime.TotalSeconds;
                }
            }

            PlayerModel player = zi.zombie.ClosestPlayer;



            if (player != null)
            {

                Vector3 start = zi.zombie.CoverPosition;
                Vector3 end = player.PlayerPosition;
                float startY = zi.zombie.Position.Y;
                float gunY = zi.zInfo.gunOffset.Y;

                float yOffset = zi.zombie.yOffset;
                if(zi.zombie.playerLOS)
                {
                    zi.zombie.playerSeen = true;
                }
                zi.zombie.lookAt(player.PlayerPosition, ElapsedGameTime);
                // The non-short-circuit & on two bools gives the same result as && here.
                if (zi.zombie.playerLOS & LOS)
                {
                    zi.zombie.DoAttack(player.PlayerPosition, true, ElapsedGameTime);
                }
                else
                {
                    zi.zombie.DoAttack(player.PlayerPosition, false, ElapsedGameTime);
                }
            }
            else
            {
                zi.zombie.DoAttack(Vector3.Zero, false, ElapsedGameTime);
                zi.zombie.lookForward(ElapsedGameTime);
            }
            





            // Not at the cover yet: the enemy idles and returns Success without touching
            // waitDelay.
            if (Vector3.DistanceSquared(zi.zombie.Position, zi.zombie.CoverPosition) > 20 * 20)
            {
                zi.zombie.DoIdleAnimation((float)ElapsedGameTime.TotalSeconds);
                return TaskResult.Success;

            }

            zi.zombie.waitDelay -= (float)ElapsedGameTime.TotalSeconds;
            

            // The wait ends when a visible wait's waitDelay runs out, when sight no longer matches
            // LOS, or when Damaged is set. Ending clears ducking and Damaged, resets waitTime to
            // -1, then rises from a hidden wait or idles in a visible one.
            if ((LOS && zi.zombie.waitDelay < 0) || (zi.zombie.playerLOS != LOS || zi.zombie.Damaged))
            {

                zi.zombie.IsDucking = false;
                zi.zombie.Damaged = false;
                zi.waitTime = -1;
                if (!LOS)
                {
                    zi.zombie.DoRiseAnimation();
                }
                else
                {
                    zi.zombie.DoIdleAnimation((float)ElapsedGameTime.TotalSeconds);
                }

                return TaskResult.Success;
            }
            else if (!LOS && !CheckCover(zi.gameMgr, zi.zombie, player, LOS))
            {
                // A hidden wait also ends when CheckCover reports the spot no longer hides the
                // enemy.
                zi.zombie.IsDucking = false;
                zi.waitTime = -1;
                zi.zombie.DoRiseAnimation();
                return TaskResult.Success;
            }

            if (!LOS)
            {
                zi.zombie.DoDuckAnimation();
            }
            else
            {
                zi.zombie.DoIdleAnimation((float)ElapsedGameTime.TotalSeconds);
                zi.zombie.IsDucking = false;
            }
            //Perform the wait state process
            return TaskResult.Failure;
        }

        /// <summary>
        /// Hidden variant of WaitWithLOS, the last step of the cover loop.
        /// </summary>
        public static TaskResult HiddenWait(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "HiddenWait";
            return WaitWithLOS(zi, ElapsedGameTime, false);
            
        }

        /// <summary>
        /// Visible variant of WaitWithLOS, the last step of the charge loop.
        /// </summary>
        public static TaskResult VisibleWait(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "VisibleWait";
            return WaitWithLOS(zi, ElapsedGameTime, true);
            
        }

        /// <summary>
        /// Returns Failure on every call without acting.
        /// </summary>
        public static TaskResult Patrol(EnemyZombieInfo zi, TimeSpan ElapsedGameTime)
        {
            currentTask = "Patrol";
            return TaskResult.Failure;
        }

        /// <summary>
        /// Builds the patrol loop: a Repeater with 0 over TurnToNode, MoveToNode and FindNextNode,
        /// wrapped in a Watch whose condition is FindEnemy. Each call builds new nodes, and several
        /// enemy trees call it for their own patrol child.
        /// </summary>
        public static Node<EnemyZombieInfo> NewPatrolBehaviorTree()
        {
             ConditionDelegate<EnemyZombieInfo> con = new ConditionDelegate<EnemyZombieInfo>(FindEnemy);
             Watch<EnemyZombieInfo> root = new Watch<EnemyZombieInfo>(con,new Repeater<EnemyZombieInfo>(
                 0,new Sequence<EnemyZombieInfo>
                 {
                     new Action<EnemyZombieInfo>(TurnToNode),
                     new Action<EnemyZombieInfo>(MoveToNode),
                     new Action<EnemyZombieInfo>(FindNextNode)
                 }
             ));
             return root;
            
        }

        /// <summary>
        /// Repeater with 0 over FollowNode, TurnToNodeOrAttack and MoveToNodeOrAttack, in that
        /// order, so each pass resets the state to Patroling before the attack decisions.
        /// </summary>
        public static Node<EnemyZombieInfo> NewBossPatrolBehaviorTree()
        {
            return new Repeater<EnemyZombieInfo>(0, new Sequence<EnemyZombieInfo>
            {
                new Action<EnemyZombieInfo>(FollowNode),
                new Action<EnemyZombieInfo>(TurnToNodeOrAttack),
                new Action<EnemyZombieInfo>(MoveToNodeOrAttack)
            });


        }

        /// <summary>
        /// BinarySelector with CanFlyAttack as its condition, listing the ground attack
        /// (StartNormalAttack then Attack) first and the fly attack (StartFlyAttack then
        /// DoFlyAttack) second.
        /// </summary>
        public static Node<EnemyZombieInfo> NewAttackBehaviorTree()
        {

            return new BinarySelector<EnemyZombieInfo>(
                new Action<EnemyZombieInfo>(CanFlyAttack))
            {
                new Sequence<EnemyZombieInfo>
                {
                    new Action<EnemyZombieInfo>(StartNormalAttack),
                    new Action<EnemyZombieInfo>(Attack)
                },

                new Sequence<EnemyZombieInfo>
                {
                    new Action<EnemyZombieInfo>(StartFlyAttack),
                    new Action<EnemyZombieInfo>(DoFlyAttack)
                }
            };

        }

        /// <summary>
        /// Repeater over a Table chosen by CheckFire. It lists the dodge tree, the repeating
        /// FindCover, Retreat, HiddenWait loop, and the attack tree, in the same order as
        /// CheckFire's values 0, 1 and 2.
        /// </summary>
        public static Node<EnemyZombieInfo> NewHideBehaviorTree()
        {
            return new Repeater<EnemyZombieInfo>( 0,new Table<EnemyZombieInfo>(
            new Selection<EnemyZombieInfo>(CheckFire))
            {
                NewDodgeBehaviorTree(),

                new Repeater<EnemyZombieInfo>(0,new Sequence<EnemyZombieInfo>
                {
                    new Action<EnemyZombieInfo>(FindCover),
                    new Action<EnemyZombieInfo>(Retreat),
                    new Action<EnemyZombieInfo>(HiddenWait)
                }),

                NewAttackBehaviorTree()
            });
              
            
        }

        /// <summary>
        /// BinarySelector with CheckDodge as its condition, listing the repeating FindAttack,
        /// Advance, VisibleWait loop first and the dodge tree second.
        /// </summary>
        public static Node<EnemyZombieInfo> NewChargeBehaviorTree2()
        {
            return
            new BinarySelector<EnemyZombieInfo>(
                new Action<EnemyZombieInfo>(CheckDodge))
            {
                new Repeater<EnemyZombieInfo>(0,new Sequence<EnemyZombieInfo>
                {
                    new Action<EnemyZombieInfo>(FindAttack),
                
                    new Action<EnemyZombieInfo>(Advance),

                    new Action<EnemyZombieInfo>(VisibleWait)
                }),
                NewDodgeBehaviorTree()
            };

        }

        /// <summary>
        /// The same repeating FindAttack, Advance, VisibleWait loop, without the dodge check.
        /// </summary>
        public static Node<EnemyZombieInfo> NewAttackBehaviorTree2()
        {
            return
            new Repeater<EnemyZombieInfo>(0,new Sequence<EnemyZombieInfo>
            {
                    new Action<EnemyZombieInfo>(FindAttack),

                    new Action<EnemyZombieInfo>(Advance),

                    new Action<EnemyZombieInfo>(VisibleWait)
            });
            
        }

        /// <summary>
        /// Repeater over SetCharge, ChargeWait and Charge: choose dodge or pursuit, wait out the
        /// dodge timer, then dash or run at the player.
        /// </summary>
        public static Node<EnemyZombieInfo> NewChargeBehaviorTree()
        {

            return new Repeater<EnemyZombieInfo>(
                    0,new Sequence<EnemyZombieInfo>
                    {
                        new Action<EnemyZombieInfo>(SetCharge),
                        new Action<EnemyZombieInfo>(ChargeWait),
                        new Action<EnemyZombieInfo>(Charge)
                    }
                 );

        }

        /// <summary>
        /// StartDodge picks the spot and timer, and Dodge carries it out.
        /// </summary>
        public static Node<EnemyZombieInfo> NewDodgeBehaviorTree()
        {
            return
                new Sequence<EnemyZombieInfo>
                {
                        new Action<EnemyZombieInfo>(StartDodge),
                        new Action<EnemyZombieInfo>(Dodge)
                };
        }

        /// <summary>
        /// StartMeleeThreaten then MeleeCharge; MeleeCharge starts the challenge itself if
        /// StartMeleeThreaten did not.
        /// </summary>
        public static Node<EnemyZombieInfo> NewThreatenBehaviorTree()
        {
            return
                        new Sequence<EnemyZombieInfo>
                        {
                        new Action<EnemyZombieInfo>(StartMeleeThreaten),
                        new Action<EnemyZombieInfo>(MeleeCharge)
                        };
        }

        /// <summary>
        /// Repeater over a BinarySelector whose condition IsHealthy returns Success
        /// unconditionally, listing the hide tree and then the dodge-aware charge tree.
        /// </summary>
        public static Node<EnemyZombieInfo> NewAgressiveBehaviorTree()
        {
            return new Repeater<EnemyZombieInfo>(
                0,new BinarySelector<EnemyZombieInfo>(
                    new Action<EnemyZombieInfo>(IsHealthy))
                {
                        NewHideBehaviorTree(),
                        NewChargeBehaviorTree2()
                });

               
 
        }

        /// <summary>
        /// Table chosen by MeleeStatus, listed in the order of its values 0 to 5: die, the
        /// wait/move/threaten/return loop, patrol, threaten, MeleeAttack and dodge.
        /// </summary>
        public static Node<EnemyZombieInfo> NewSkeletonBehaviorTree()
        {
            return new Table<EnemyZombieInfo>(
                new Selection<EnemyZombieInfo>(MeleeStatus))
            {
                NewDieBehaviorTree(),
                new Repeater<EnemyZombieInfo>(0,new Sequence<EnemyZombieInfo>
                {
                    new Action<EnemyZombieInfo>(MeleeWait),
                    new Action<EnemyZombieInfo>(MeleeMove),
                    new Action<EnemyZombieInfo>(StartMeleeThreaten),
                    new Action<EnemyZombieInfo>(MeleeThreaten),
                    new Action<EnemyZombieInfo>(MeleeReturn)
                }),
                NewPatrolBehaviorTree(),
                NewThreatenBehaviorTree(),
                new Action<EnemyZombieInfo>(MeleeAttack),
                NewDodgeBehaviorTree()
            };
                
               
            
        }
        
        

        /// <summary>
        /// Repeater over a sequence of the attack tree followed by the hide tree.
        /// </summary>
        public static Node<EnemyZombieInfo> NewTimidBehaviorTree()
        {
                       
            return new Repeater<EnemyZombieInfo>(0, new Sequence<EnemyZombieInfo>
            {
                        NewAttackBehaviorTree(),
                        NewHideBehaviorTree()
            });

            
             

        }

        /// <summary>
        /// Locate first, then a BinarySelector with SJAttackType as its condition, listing SJAttack
        /// and SJMelee.
        /// </summary>
        public static Node<EnemyZombieInfo> NewSJAttackBehaviorTree()
        {
            return new Sequence<EnemyZombieInfo>
            {
                new Action<EnemyZombieInfo>(Locate),
                new BinarySelector<EnemyZombieInfo>(
                new Action<EnemyZombieInfo>(SJAttackType))
                {
                    new Action<EnemyZombieInfo>(SJAttack),
                    new Action<EnemyZombieInfo>(SJMelee)
                }
            };

        }

        /// <summary>
        /// StartDie, Dying and Dead in order, with Error last.
        /// </summary>
        public static Node<EnemyZombieInfo> NewDieBehaviorTree()
        {

            return new Sequence<EnemyZombieInfo>
            {
            new Action<EnemyZombieInfo>(StartDie),
            new Action<EnemyZombieInfo>(Dying),
            new Action<EnemyZombieInfo>(Dead),
            new Action<EnemyZombieInfo>(Error)
            };

        }

        /// <summary>
        /// Boss heal phases in order: StartHeal, TeleportWraiths (3 seconds), HealBoss (3 seconds)
        /// and DoneHeal (up to 8 seconds). The standTime values each phase leaves for the next set
        /// those durations.
        /// </summary>
        public static Node<EnemyZombieInfo> NewHealBehaviorTree()
        {

            return new Sequence<EnemyZombieInfo>
            {
            new Action<EnemyZombieInfo>(StartHeal),
            new Action<EnemyZombieInfo>(TeleportWraiths),
            new Action<EnemyZombieInfo>(HealBoss),
            new Action<EnemyZombieInfo>(DoneHeal)
            };

        }

        /// <summary>
        /// A single Evade action.
        /// </summary>
        public static Node<EnemyZombieInfo> NewEvadeBehaviorTree()
        {
            return new Action<EnemyZombieInfo>(Evade);
        }


        /// <summary>
        /// CheckState Table: die, patrol, evade, and the hide tree for both wounded-and-ducking (3)
        /// and the default (4).
        /// </summary>
        public static Node<EnemyZombieInfo> NewCopterBehaviorTree()
        {


            return new Table<EnemyZombieInfo>(
                new Selection<EnemyZombieInfo>(CheckState))
            {
                NewDieBehaviorTree(), 
                
                NewPatrolBehaviorTree(),
                NewEvadeBehaviorTree(),
                NewHideBehaviorTree(),
                NewHideBehaviorTree()
            };
        }

        /// <summary>
        /// CheckBoss Table listed as patrol (0, alive), die (1) and heal (2).
        /// </summary>
        public static Node<EnemyZombieInfo> NewBossBehaviorTree()
        {

            return new Table<EnemyZombieInfo>(
                new Selection<EnemyZombieInfo>(CheckBoss))
            {
                NewBossPatrolBehaviorTree(), 
                NewDieBehaviorTree(),
                
                NewHealBehaviorTree()
            };
        }

        /// <summary>
        /// CheckFlyState Table: die, patrol, Heal and hide, for values 0 to 3.
        /// </summary>
        public static Node<EnemyZombieInfo> NewFlyBehaviorTree()
        {

            return new Table<EnemyZombieInfo>(
                new Selection<EnemyZombieInfo>(CheckFlyState))
            {
                NewDieBehaviorTree(),
                NewPatrolBehaviorTree(),
                new Action<EnemyZombieInfo>(Heal),
                NewHideBehaviorTree()
            };
        }

        /// <summary>
        /// CheckFlyingState Table: die, then StartFlyNodeAttack followed by FlyNodeAttack.
        /// </summary>
        public static Node<EnemyZombieInfo> NewFlyingBehaviorTree()
        {

            return new Table<EnemyZombieInfo>(
                new Selection<EnemyZombieInfo>(CheckFlyingState))
            {
                NewDieBehaviorTree(),
                new Sequence<EnemyZombieInfo>
                {
                    new Action<EnemyZombieInfo>(StartFlyNodeAttack),
                    new Action<EnemyZombieInfo>(FlyNodeAttack)
                }
            };
                
               
        }

        /// <summary>
        /// Like the copter Table, except that the default (4) is the dodge-aware charge tree
        /// instead of a second hide tree.
        /// </summary>
        public static Node<EnemyZombieInfo> NewMechBehaviorTree()
        {

            return new Table<EnemyZombieInfo>(
                new Selection<EnemyZombieInfo>(CheckState))
            {
                NewDieBehaviorTree(),
                NewPatrolBehaviorTree(),
                NewEvadeBehaviorTree(),
                NewHideBehaviorTree(),
                NewChargeBehaviorTree2()
            };
        }

        /// <summary>
        /// CheckGruntState Table: die, patrol, evade, hide (shield broken), ShieldCrouch (ducking
        /// or firing timer out) and charge, for values 0 to 5.
        /// </summary>
        public static Node<EnemyZombieInfo> NewGruntBehaviorTree()
        {

            return new Table<EnemyZombieInfo>(
                new Selection<EnemyZombieInfo>(CheckGruntState))
            {
                NewDieBehaviorTree(),
                NewPatrolBehaviorTree(),
                NewEvadeBehaviorTree(),
                NewHideBehaviorTree(),
                new Action<EnemyZombieInfo>(ShieldCrouch),
                NewChargeBehaviorTree2()
            };
        }

        /// <summary>
        /// CheckSJState Table: die, patrol and the SJ attack sequence.
        /// </summary>
        public static Node<EnemyZombieInfo> NewSJBehaviorTree()
        {

            return new Table<EnemyZombieInfo>(
                new Selection<EnemyZombieInfo>(CheckSJState))
            {
                NewDieBehaviorTree(),
                NewPatrolBehaviorTree(),
                NewSJAttackBehaviorTree()
            };
        }

        /// <summary>
        /// CheckWraithBehavior Table: die, patrol, hide (below half health) and charge.
        /// </summary>
        public static Node<EnemyZombieInfo> NewWraithBehaviorTree()
        {

            return new Table<EnemyZombieInfo>(
                new Selection<EnemyZombieInfo>(CheckWraithBehavior))
            {
                NewDieBehaviorTree(),
                NewPatrolBehaviorTree(),
                NewHideBehaviorTree(),
                NewChargeBehaviorTree2()
            };
        }

        /// <summary>
        /// Each call builds a fresh copy of every per-type tree. The flying tree appears twice,
        /// sixth and eighth counting from zero, as separate instances.
        /// </summary>
        public static Node<EnemyZombieInfo> NewBehaviorTree()
        {
            //This is the ultimate selector and will choose appropriately
            return new Table<EnemyZombieInfo>(
                new Selection<EnemyZombieInfo>(CheckMonsterType))
            {
                NewCopterBehaviorTree(),
                NewMechBehaviorTree(),
                NewSkeletonBehaviorTree(),
                NewWraithBehaviorTree(),
                NewGruntBehaviorTree(),
                NewSJBehaviorTree(),
                NewFlyingBehaviorTree(),
                NewFlyBehaviorTree(),
                NewFlyingBehaviorTree(),
                NewPatrolBehaviorTree(),
                NewBossBehaviorTree()
            };
        }

        public EnemyZombieBehaviors()
        {
        }


    }
}
