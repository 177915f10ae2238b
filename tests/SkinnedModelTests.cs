/*
 * Checks animation sampling on a one-bone clip that moves 2 units along x and turns 90° about up
 * over one second. GetPose at the halfway point must give half of each, 1 unit and 45°. A PoseClip
 * built from the clip must give a frame whose translation and rotation equal the second
 * keyframe's, since the first keyframe is zero and identity.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using SkinnedModel;
using Xunit;

namespace Abducted.Tests
{
    public class SkinnedModelTests
    {
        static AnimationClip Clip()
        {
            return new AnimationClip(TimeSpan.FromSeconds(1), new List<Keyframe>
            {
                new Keyframe(0, TimeSpan.Zero, Vector3.Zero, Vector3.One, Quaternion.Identity),
                new Keyframe(0, TimeSpan.FromSeconds(1), new Vector3(2, 0, 0), Vector3.One, Quaternion.CreateFromAxisAngle(Vector3.Up, MathHelper.PiOver2)),
            });
        }

        [Fact]
        public void BoneTransformInterpolatesBetweenKeyframes()
        {
            BoneInfo[] bones = { new BoneInfo() };
            Clip().GetPose(TimeSpan.FromSeconds(0.5), bones);

            Vector3 moved = Vector3.Transform(Vector3.Right, bones[0].Transform);
            // At 0.5 s the translation is (1,0,0) and the turn is π/4, so Right is rotated by 45°
            // about Y and then moved 1 along x.
            Vector3 expected = Vector3.Transform(Vector3.Right, Matrix.CreateRotationY(MathHelper.PiOver4)) + new Vector3(1, 0, 0);
            Assert.True(Vector3.Distance(expected, moved) < 1e-4f, moved.ToString());
        }

        [Fact]
        public void PoseClipFramesAreRelativeToTheBasePose()
        {
            PoseClip pose = new PoseClip(Clip(), false);

            Keyframe frame = pose.poseFrame[0].pose[0];
            Assert.Equal(new Vector3(2, 0, 0), frame.Translation);
            // Rotations are compared by the absolute dot product, because q and -q are the same
            // rotation.
            Assert.True(Math.Abs(Quaternion.Dot(Quaternion.CreateFromAxisAngle(Vector3.Up, MathHelper.PiOver2), frame.Rotation)) > 0.9999f);
        }
    }
}
