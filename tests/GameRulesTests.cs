/*
 * Drives game rules inside the one game that `GameThread` provides, through its shared `GameMgr`
 * and first player. Each test runs its body through `GameThread.Run` and steps the game objects
 * itself at one 60 Hz frame per update, instead of running the main loop. The manager, player and
 * static settings are shared across tests, so each test sets the position, health or ammo it
 * needs, and restores static flags it changes. `Field` reads private weapon and entity fields by
 * reflection where no public member exposes them.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Xunit;

namespace Abducted.Tests
{
    /// <summary>
    /// A level entity's trigger, an enemy's wounds and death, a weapon's ammo and a pickup, in the game GameThread loads
    /// (the placeholder level demonhouse3).
    /// </summary>
    [Collection("Screens")]
    public class GameRulesTests
    {
        /// <summary>
        /// One frame in seconds, at 60 frames per second.
        /// </summary>
        const float Frame = 1 / 60f;
        readonly GameMgr mgr = GameThread.GameMgr;
        readonly PlayerModel player = GameThread.GameMgr.player[0];

        static T Field<T>(object target, string name)
        {
            // `GetField` returns null for an unknown name, so a misspelt field fails here with
            // `NullReferenceException`.
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        [Fact]
        public void TheTriggerOnceEnablesTheSpawnersItsOnStartTouchNames()
        {
            GameThread.Run(() =>
            {
                player.SetPosition(Vector3.Zero);
                // `Single` requires exactly one trigger whose box wholly contains the player at
                // the origin.
                GameTrigger trigger = mgr.Triggers.Single(t => t.box.Contains(player.PlayerBoundingBox) == ContainmentType.Contains);

                // what GameMgr's level update does with a trigger each frame; the first frame arms it
                for (int frame = 0; frame < 2; frame++)
                {
                    if (trigger.Active)
                    {
                        // The count is reset before the overlap test on each frame, in the same
                        // order the comment above describes for the level update.
                        trigger.InitCount();
                        trigger.UpdateTriggers(player.PlayerBoundingBox, player, CollisionModel.ModelType.Player);
                    }
                    trigger.Update(Frame, player, true, mgr);
                }
                Assert.Contains(mgr.AllSpawners["spawner1"], mgr.ActiveSpawners);
                Assert.Contains(mgr.AllSpawners["spawner2"], mgr.ActiveSpawners);
            });
        }

        [Fact]
        public void PistolShotsWoundAndKillTheSpawnersWraithWhichThenFadesToDead()
        {
            GameThread.Run(() =>
            {
                EnemySpawner spawner = mgr.AllSpawners["spawner2"];
                spawner.Enable();
                spawner.Update(TimeSpan.FromSeconds(Frame));
                // One frame after enabling the spawner must have spawned exactly one living
                // zombie.
                EnemyZombie wraith = mgr.Enemies.OfType<EnemyZombie>().Single(e => e.IsAlive && e.IsSpawned);
                Assert.Equal(1, spawner.AliveCount);

                WeaponPistol pistol = Field<WeaponPistol>(player, "pistol");
                player.SetPosition(new Vector3(-300, 0, 0));
                Vector3 start = player.Position;
                void Shoot()
                {
                    BoundingBox box = wraith.EnemyBoundingBox;
                    // Fires from `start` toward the centre of the wraith's current box; the
                    // following 60 frames, one second, let the projectile travel and hit.
                    pistol.GetFire(0, null, WeaponBase.Source.Player, mgr, Frame, Matrix.CreateTranslation(start), Vector3.Zero,
                        start, Vector3.Normalize((box.Min + box.Max) / 2 - start), 0);
                    for (int frame = 0; frame < 60; frame++)
                        WeaponProjectile.UpdateProjectiles(mgr, Frame);
                }

                // a shot towards the door hits the wraith on its way; with none there, the door where it stands
                BoundingBox leaf = Field<BoundingBox>(mgr.GetEntity("door1"), "bboxClosed");
                // The door's centre is taken from its closed bounds, read from a private field.
                Vector3 door = (leaf.Min + leaf.Max) / 2, at = (wraith.EnemyBoundingBox.Min + wraith.EnemyBoundingBox.Max) / 2;
                CollisionRoutines.CollisionType ShotAtTheDoor(Vector3 from, out Vector3 hit)
                {
                    // The target is 16 units past the door's centre along the line of fire, so the
                    // shot segment reaches through the door.
                    return mgr.GetShotIntersect(true, 0, from, door + Vector3.Normalize(door - from) * 16, out _, out hit, out _, out _);
                }
                // Starting at 2·at − door places the wraith's centre midway between the shooter
                // and the door, so the wraith is hit first.
                Assert.Equal(CollisionRoutines.CollisionType.Enemy, ShotAtTheDoor(2 * at - door, out _));
                // From a point level with the door's centre at z = 0, the hit must land on the
                // door's `Min.Z` face, within 1 unit.
                Assert.Equal(CollisionRoutines.CollisionType.Door, ShotAtTheDoor(new Vector3(door.X, door.Y, 0), out Vector3 onTheDoor));
                Assert.Equal(leaf.Min.Z, onTheDoor.Z, 1f);

                Shoot();
                // One shot must take health below the maximum without going below zero.
                Assert.InRange(wraith.Health, 0, wraith.MaxHealth - 1);
                // At most ten shots in all, stopping as soon as the wraith dies.
                for (int shot = 1; shot < 10 && wraith.IsAlive; shot++)
                    Shoot();
                Assert.False(wraith.IsAlive);
                Assert.Equal(0, spawner.AliveCount);

                ZombieInfo.ZombieData data = new ZombieInfo.ZombieData();
                // Up to 180 frames (3 s) of the dead action, with one `ZombieData` carried between
                // frames by reference.
                for (int frame = 0; frame < 180 && !wraith.IsDead; frame++)
                    new DeadAction().Update(mgr.Level, wraith, TimeSpan.FromSeconds(Frame), ref data);
                Assert.True(wraith.IsDead);
            });
        }

        [Fact]
        public void TheShotgunReloadsItsFiveShellsWithACarriedCartridgeAndStaysEmptyWithoutOne()
        {
            GameThread.Run(() =>
            {
                WeaponShotgun shotgun = Field<WeaponShotgun>(player, "shotgun");
                WeaponAmmo cartridges = Field<WeaponAmmo>(player, "cartridgeAmmo");
                // The same call in `GameplayTests` sets one round carried with room for four, so
                // the player holds a single cartridge.
                cartridges.SetAmmo(1, 4, 1);
                Matrix gun = Matrix.CreateTranslation(player.Position);
                bool Shoot()
                {
                    bool fired = shotgun.GetFire(0, cartridges, WeaponBase.Source.Player, mgr, Frame, gun, Vector3.Zero, player.Position, Vector3.Forward, 0);
                    // 300 frames (5 s) after each trigger pull, so any firing or reload has time
                    // to finish before the next shot.
                    for (int frame = 0; frame < 300; frame++)
                        shotgun.Update(Frame, cartridges, gun, Matrix.Identity, 0, mgr, true);
                    return fired;
                }

                for (int shot = 0; shot < 5; shot++)
                    Assert.True(Shoot());
                // After five shots the one cartridge has refilled the magazine and the player
                // carries none.
                Assert.Equal(shotgun.MaxAmmoValue, shotgun.AmmoValue);
                Assert.Equal(0, cartridges.Ammo);

                for (int shot = 0; shot < 5; shot++)
                    Assert.True(Shoot());
                // The sixth shot of this round fails, because the magazine is empty and nothing is
                // left to reload it.
                Assert.False(Shoot());
                Assert.Equal(0, shotgun.AmmoValue);

                // a reload asked for during the melee throw starts when the throw ends
                cartridges.SetAmmo(1, 4, 1);
                // The throw must be able to start; the reload asked for next is held until the
                // throw ends, and the 300 frames then let it complete.
                Assert.True(shotgun.ThrowAnimation());
                shotgun.SetReload(cartridges);
                for (int frame = 0; frame < 300; frame++)
                    shotgun.Update(Frame, cartridges, gun, Matrix.Identity, 0, mgr, true);
                Assert.Equal(shotgun.MaxAmmoValue, shotgun.AmmoValue);
            });
        }

        [Fact]
        public void APlayerWhoDiedBreathingQuietlyUpdatesWhenResetIntoANewArena()
        {
            GameThread.Run(() =>
            {
                player.Health = player.MaxHealth / 4 - 1;     // the breathing starts, quietly
                player.Update(mgr.Level, 0, mgr.camera1, TimeSpan.FromSeconds(Frame));
                player.Kill();
                GameSettings.ArenaMode = true;
                player.Reset(true, true);
                try
                {
                    // The test passes if this update, the first after the reset into arena mode,
                    // throws nothing.
                    player.Update(mgr.Level, 0, mgr.camera1, TimeSpan.FromSeconds(Frame));
                }
                finally
                {
                    // `ArenaMode` is static and shared with other tests, so it is restored even
                    // when the update throws.
                    GameSettings.ArenaMode = false;
                }
            });
        }

        [Fact]
        public void TheLevelsHealthPickupStaysForAHealthyPlayerAndThenHealsAWoundedOne()
        {
            GameThread.Run(() =>
            {
                Vector3 at = mgr.GetEntity("pickup1").Position;
                // Matched on X and Z only, since the pickup and its entity may differ in height.
                GamePickup pickup = mgr.Pickups.Single(p => !p.Disabled && p.Position.X == at.X && p.Position.Z == at.Z);
                player.SetPosition(new Vector3(at.X, 0, at.Z));
                // At full health, touching the pickup leaves it in place.
                player.Update(mgr.Level, 0, mgr.camera1, TimeSpan.FromSeconds(Frame));
                Assert.False(pickup.Disabled);

                player.Health = player.MaxHealth - 150;
                player.Update(mgr.Level, 0, mgr.camera1, TimeSpan.FromSeconds(Frame));
                Assert.True(pickup.Disabled);
                // Health goes from max − 150 to max − 50, so the pickup heals 100.
                Assert.Equal(player.MaxHealth - 50, player.Health);
            });
        }
    }
}
