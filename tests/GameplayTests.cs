/*
 * Tests gameplay pieces that need no loaded game: ammo counts and carrying capacity,
 * skinned-animation clips and added poses on a one-bone skeleton, a moving platform's
 * back-and-forth run, and the mapping from ranged-attack names. Objects are built directly, and
 * time is passed in as `TimeSpan` steps, so every expected position and flag can be traced from
 * the step sizes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using SkinnedModel;
using Xunit;

namespace Abducted.Tests
{
    public class GameplayTests
    {
        [Fact]
        public void AmmoPickupsFillTheCarryCapacityThatAnUpgradeDoubles()
        {
            WeaponAmmo cartridges = new WeaponAmmo();
            // Starts with 2 rounds and room for 4.
            cartridges.SetAmmo(2, 4, 1);

            // Adding 5 stops at the capacity of 4 and still reports success; once full, `AddAmmo`
            // returns false.
            Assert.True(cartridges.AddAmmo(5));
            Assert.Equal(4, cartridges.Ammo);
            Assert.True(cartridges.HasMaxAmmo);
            Assert.False(cartridges.AddAmmo(1));

            cartridges.Upgrades += 1;
            // One upgrade doubles the capacity to 8, so 10 more fills it to 8.
            Assert.True(cartridges.AddAmmo(10));
            Assert.Equal(8, cartridges.Ammo);
        }

        [Fact]
        public void ReloadingTakesOneRoundAndNothingWhenEmpty()
        {
            WeaponAmmo bolts = new WeaponAmmo();
            bolts.SetAmmo(1, 4, 1);

            Assert.True(bolts.GetAmmo());
            // With no rounds left, taking one fails, and the count stays at 0 rather than going
            // negative.
            Assert.False(bolts.GetAmmo());
            Assert.Equal(0, bolts.Ammo);
        }

        static AnimationClip Clip(float seconds, Vector3 end)
        {
            // Bone 0 moves from the origin to `end` by half the clip's length and has no later
            // keyframe.
            return new AnimationClip(TimeSpan.FromSeconds(seconds), new List<Keyframe>
            {
                new Keyframe(0, TimeSpan.Zero, Vector3.Zero, Vector3.One, Quaternion.Identity),
                new Keyframe(0, TimeSpan.FromSeconds(seconds / 2), end, Vector3.One, Quaternion.Identity),
            });
        }

        static SkinningData OneBone()
        {
            // A single root bone, with parent −1, and identity bind and inverse-bind matrices.
            return new SkinningData(new Dictionary<string, AnimationClip>(), new List<Matrix> { Matrix.Identity },
                new List<Matrix> { Matrix.Identity }, new List<int> { -1 }, new Dictionary<string, int>(), new BoundingBox());
        }

        [Fact]
        public void AFireClipEndsOnceAndStartingItAgainDoesNotRestartIt()
        {
            AnimatedCharacter character = new AnimatedCharacter(OneBone());
            AnimationClip fire = Clip(0.5f, Vector3.UnitX);
            character.StartClip(fire, false);
            character.loopAnimation = false;

            // 0.3 s is past the keyframe at 0.25 s, so the bone is at UnitX, yet short of the 0.5
            // s length, so the clip is not done.
            character.Update(TimeSpan.FromSeconds(0.3), true, Matrix.Identity);
            Assert.False(character.loopDone);
            Assert.Equal(Vector3.UnitX, character.WorldTransforms[0].Translation);

            // Starting the playing clip again does not rewind it. The next 0.3 s reaches 0.6 s,
            // past the end, so `loopDone` turns true; a restart would have left it at 0.3 s and
            // not done.
            character.StartClip(fire);
            character.Update(TimeSpan.FromSeconds(0.3), true, Matrix.Identity);
            Assert.True(character.loopDone);
        }

        [Fact]
        public void AnAddedPoseCountsForItsFrameOnly()
        {
            AnimatedCharacter character = new AnimatedCharacter(OneBone());
            character.StartClip(Clip(1, Vector3.Zero), false);
            PoseClip lean = new PoseClip(Clip(2, new Vector3(0, 2, 0)), false);
            lean.Min = 0;
            lean.Max = 1;

            for (int frame = 0; frame < 2; frame++)
            {
                character.UpdateBones(TimeSpan.FromSeconds(0.1), true, false);
                character.AddPose(lean, 1, 0.5f);
                character.Update(Matrix.Identity);
                // Y stays 1 on both frames, so the second frame's pose does not add onto the
                // first's.
                Assert.Equal(1, character.WorldTransforms[0].Translation.Y, 4);
            }
        }

        class TestPlatform : Platform
        {
            public TestPlatform(Vector3 end) : base(null)
            {
                // `endPosition` is set through a subclass, with null for the base constructor's
                // argument.
                endPosition = end;
            }
        }

        [Fact]
        public void APlatformRunsToItsEndAndBackUntilStopped()
        {
            Platform platform = new TestPlatform(new Vector3(0, 100, 0));
            platform.RunStart(false, false);

            // The platform moves at 100 units per second here: 0.5 s takes it to 50 with an upward
            // velocity of 100.
            platform.Update(TimeSpan.FromSeconds(0.5));
            Assert.Equal(new Vector3(0, 50, 0), platform.Position);
            Assert.Equal(new Vector3(0, 100, 0), platform.Velocity);
            // 0.75 s more would reach 125, but the run stops at the end position, 100.
            platform.Update(TimeSpan.FromSeconds(0.75));
            Assert.Equal(new Vector3(0, 100, 0), platform.Position);
            // It then heads back at the same speed: 0.25 s takes it down to 75.
            platform.Update(TimeSpan.FromSeconds(0.25));
            Assert.Equal(new Vector3(0, 75, 0), platform.Position);

            platform.RunStop(false, false);
            // After `RunStop` a further 0.25 s leaves it at 75 and not moving.
            platform.Update(TimeSpan.FromSeconds(0.25));
            Assert.Equal(new Vector3(0, 75, 0), platform.Position);
            Assert.False(platform.IsMoving);
        }

        [Fact]
        public void ADisabledPlatformStartsOnlyWhenForced()
        {
            Platform platform = new TestPlatform(new Vector3(0, 100, 0));
            platform.Disabled = true;

            // A disabled platform ignores an ordinary start; a first argument of true forces it to
            // move.
            platform.RunStart(false, false);
            Assert.False(platform.IsMoving);
            platform.RunStart(true, false);
            Assert.True(platform.IsMoving);
        }

        [Fact]
        public void ALevelsWeaponTypeNamesTheEnemysRangedAttack()
        {
            // The lowercase name maps to `FireBurst`, and a name with no ranged attack maps to
            // `None`.
            Assert.Equal(BaseAttack.RangedAttackTypes.FireBurst, BaseAttack.GetRangedAttackType("fireburst"));
            Assert.Equal(BaseAttack.RangedAttackTypes.None, BaseAttack.GetRangedAttackType("sword"));
        }
    }
}
