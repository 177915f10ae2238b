/*
 * Keeps one BoneInfo per bone as the model's local pose. StartClip resets that pose to the bind
 * pose, and Update steps through the clip's keyframes in time order, applying each one as the clip
 * time passes it. After Update, UpdateWorldTransforms chains the local transforms down the
 * skeleton hierarchy, and UpdateSkinTransforms multiplies in the inverse bind pose; they are meant
 * to be called in that order. AnimatedCharacter works through the protected overloads, passing in
 * its own pose arrays.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using SkinnedModel;

namespace Abducted
{
    /// <summary>
    /// Plays an animation clip of a skinned model. The local bone transforms are kept between updates:
    /// a key frame sets its bone when the clip passes it, and callers may turn bones themselves.
    /// </summary>
    class AnimatedModel
    {
        protected SkinningData skinningData;
        protected BoneInfo[] bones;
        protected AnimationClip currentClip;
        protected TimeSpan currentTime;
        /// <summary>
        /// Index of the next keyframe not yet applied. This relies on the clip's keyframes being
        /// sorted by time.
        /// </summary>
        int currentKeyframe;

        public bool loopAnimation;

        /// <summary>
        /// Set once the clip has played to its end (for a looping clip: once it has started over).
        /// </summary>
        public bool animationDone;

        public AnimatedModel(SkinningData skinningData)
            : this(skinningData.BindPose.Count)
        {
            SetSkinningData(skinningData);
        }

        protected AnimatedModel(int boneCount)
        {
            bones = new BoneInfo[boneCount];
            for (int i = 0; i < boneCount; i++)
                bones[i] = new BoneInfo();
        }

        protected void SetSkinningData(SkinningData skinningData)
        {
            this.skinningData = skinningData;
            // The bone array only grows. Array.Resize leaves the new slots null, and SetBindPose
            // fills them.
            if (bones.Length < skinningData.BindPose.Count)
                Array.Resize(ref bones, skinningData.BindPose.Count);
            SetBindPose(bones);
            // The clip is cleared, so one started for the old skeleton is not applied to the new
            // one.
            currentClip = null;
        }

        protected void SetBindPose(BoneInfo[] pose)
        {
            for (int i = 0; i < pose.Length; i++)
            {
                if (pose[i] == null)
                    pose[i] = new BoneInfo();
                Vector3 scale = Vector3.One, translation = Vector3.Zero;
                Quaternion rotation = Quaternion.Identity;
                // Slots beyond the bind pose count keep the identity values set above.
                if (i < skinningData.BindPose.Count)
                    skinningData.BindPose[i].Decompose(out scale, out rotation, out translation);
                pose[i].Scale = scale;
                pose[i].Rotation = rotation;
                pose[i].Translation = translation;
            }
        }

        public void StartClip(AnimationClip clip)
        {
            currentClip = clip;
            currentTime = TimeSpan.Zero;
            currentKeyframe = 0;
            animationDone = false;
            // Resetting to the bind pose stops bones the new clip never keys from keeping the
            // previous clip's pose.
            SetBindPose(bones);
        }

        /// <summary>
        /// Moves the clip on (by time, or to time) and applies the key frames passed.
        /// </summary>
        public void Update(TimeSpan time, bool relativeToCurrentTime)
        {
            if (currentClip == null)
                return;
            if (relativeToCurrentTime)
                time += currentTime;

            TimeSpan duration = currentClip.Duration;
            // Example: a 2 s clip at 2.5 s wraps to 0.5 s when looping, and is held at 2 s when
            // not. The check for a duration above zero avoids a modulo by zero.
            if (time >= duration)
            {
                animationDone = true;
                if (loopAnimation && duration > TimeSpan.Zero)
                    time = TimeSpan.FromTicks(time.Ticks % duration.Ticks);
                else
                    time = duration;
            }
            // When time goes back, either at a loop wrap or when an earlier absolute time is set,
            // the keyframes are applied again from the start up to the new time.
            if (time < currentTime)
                currentKeyframe = 0;
            currentTime = time;

            IList<Keyframe> keyframes = currentClip.Keyframes;
            // Every keyframe passed since the last update is applied in order, so after a long
            // step each bone ends on the last key it passed.
            while (currentKeyframe < keyframes.Count && keyframes[currentKeyframe].Time <= currentTime)
            {
                Keyframe keyframe = keyframes[currentKeyframe++];
                // Keyframes for bones beyond the array are skipped.
                if (keyframe.Bone < bones.Length)
                {
                    bones[keyframe.Bone].Translation = keyframe.Translation;
                    bones[keyframe.Bone].Scale = keyframe.Scale;
                    bones[keyframe.Bone].Rotation = keyframe.Rotation;
                }
            }
        }

        public BoneInfo[] GetBoneTransforms()
        {
            return bones;
        }

        public void UpdateWorldTransforms(Matrix rootTransform, Matrix[] worldTransforms)
        {
            UpdateWorldTransforms(bones, rootTransform, worldTransforms);
        }

        protected void UpdateWorldTransforms(BoneInfo[] pose, Matrix rootTransform, Matrix[] worldTransforms)
        {
            // Limited to both the skeleton and the output array, so a smaller array is not
            // overrun.
            int count = Math.Min(skinningData.BindPose.Count, worldTransforms.Length);
            for (int i = 0; i < count; i++)
            {
                int parent = skinningData.SkeletonHierarchy[i];
                // A parent's world transform must already be computed, so each parent's index must
                // be lower than its child's. The product puts the local transform first, then the
                // parent's, in XNA's row-vector order.
                worldTransforms[i] = pose[i].Transform * (parent < 0 ? rootTransform : worldTransforms[parent]);
            }
        }

        public void UpdateSkinTransforms(Matrix[] worldTransforms, Matrix[] skinTransforms)
        {
            int count = Math.Min(skinningData.InverseBindPose.Count, skinTransforms.Length);
            // The inverse bind pose first moves each vertex into its bone's space, and the world
            // transform then places it.
            for (int i = 0; i < count; i++)
                skinTransforms[i] = skinningData.InverseBindPose[i] * worldTransforms[i];
        }
    }
}
