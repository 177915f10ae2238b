using System;
using Microsoft.Xna.Framework;
using SkinnedModel;

namespace Abducted
{
    /// <summary>
    /// The animation player of characters and weapons: a clip, cross-faded from the previous pose when
    /// the clip changes, with pose clips (aiming, walking, hits) added on top each frame.
    /// Per frame: UpdateBones, AddPose..., Update(root); or Update(time, relative, root) for all three.
    /// </summary>
    class AnimatedCharacter : AnimatedModel
    {
        BoneInfo[] pose;
        BoneInfo[] mergePose;
        float mergeTime;
        float mergeDuration;
        Matrix[] worldTransforms;
        Matrix[] skinTransforms;
        PoseClip poseClip;
        float poseValue;

        /// <summary>
        /// Speed of the clip (1 is as made).
        /// </summary>
        public float AnimationScale = 1.0f;

        /// <summary>
        /// Seconds a change of clip is cross-faded unless a time is given.
        /// </summary>
        public float MaxMerge = 0.2f;

        /// <summary>
        /// Turns cross-fading off.
        /// </summary>
        public bool NoMerge;

        public AnimatedCharacter(SkinningData skinningData)
            : this(skinningData.BindPose.Count)
        {
            SkinningDataValue = skinningData;
        }

        /// <summary>
        /// A player for up to boneCount bones; its SkinningDataValue is set later.
        /// </summary>
        public AnimatedCharacter(int boneCount)
            : base(boneCount)
        {
            pose = new BoneInfo[boneCount];
            mergePose = new BoneInfo[boneCount];
            worldTransforms = new Matrix[boneCount];
            skinTransforms = new Matrix[boneCount];
            for (int i = 0; i < boneCount; i++)
                worldTransforms[i] = skinTransforms[i] = Matrix.Identity;
        }

        public SkinningData SkinningDataValue
        {
            get { return skinningData; }
            set
            {
                SetSkinningData(value);
                int count = bones.Length;
                if (pose.Length < count)
                {
                    Array.Resize(ref pose, count);
                    Array.Resize(ref mergePose, count);
                    Array.Resize(ref worldTransforms, count);
                    Array.Resize(ref skinTransforms, count);
                }
                SetBindPose(pose);
                SetBindPose(mergePose);
                mergeDuration = 0;
            }
        }

        public TimeSpan CurrentTime
        {
            get { return currentTime; }
        }

        public bool loopDone
        {
            get { return animationDone; }
        }

        public Matrix[] WorldTransforms
        {
            get { return worldTransforms; }
        }

        /// <summary>
        /// Starts a clip, unless it is the one playing; merge cross-fades from the current pose
        /// over mergeTime seconds (MaxMerge when not given).
        /// </summary>
        public void StartClip(AnimationClip clip, bool merge = true, float mergeTime = -1)
        {
            if (clip == currentClip)
                return;
            if (merge && currentClip != null)
                StartMerge(mergeTime >= 0 ? mergeTime : MaxMerge);
            base.StartClip(clip);
        }

        void StartMerge(float duration)
        {
            if (NoMerge || duration <= 0)
                return;
            for (int i = 0; i < pose.Length; i++)
                CopyBone(pose[i], mergePose[i]);
            mergeTime = 0;
            mergeDuration = duration;
        }

        static void CopyBone(BoneInfo from, BoneInfo to)
        {
            to.Translation = from.Translation;
            to.Scale = from.Scale;
            to.Rotation = from.Rotation;
        }

        /// <summary>
        /// A pose clip added by Update(time, relative, root); null removes it.
        /// </summary>
        public void SetPoseClip(PoseClip poseClip, float value)
        {
            this.poseClip = poseClip;
            poseValue = value;
        }

        /// <summary>
        /// Moves the clip on and takes its pose as this frame's pose; merge cross-fades from the last pose.
        /// </summary>
        public void UpdateBones(TimeSpan time, bool relativeToCurrentTime, bool merge)
        {
            if (merge)
                StartMerge(MaxMerge);
            base.Update(relativeToCurrentTime ? TimeSpan.FromTicks((long)(time.Ticks * AnimationScale)) : time, relativeToCurrentTime);
            mergeTime += (float)time.TotalSeconds;
            for (int i = 0; i < pose.Length; i++)
                CopyBone(bones[i], pose[i]);
        }

        /// <summary>
        /// Adds a pose clip to this frame's pose: value picks the frame between the clip's Min and Max,
        /// weight how much of it is added.
        /// </summary>
        public void AddPose(PoseClip poseClip, float value, float weight)
        {
            if (poseClip == null || poseClip.Frames == 0)
                return;
            float position = MathHelper.Clamp((value - poseClip.Min) / (poseClip.Max - poseClip.Min), 0, 1) * (poseClip.Frames - 1);
            int frame0 = (int)position;
            int frame1 = Math.Min(frame0 + 1, poseClip.Frames - 1);
            float amount = position - frame0;

            for (int bone = 0; bone < poseClip.Bones && bone < pose.Length; bone++)
            {
                Keyframe key0 = poseClip.poseFrame[frame0].pose[bone];
                Keyframe key1 = poseClip.poseFrame[frame1].pose[bone];
                if (key0 == null || key1 == null)
                    continue;
                pose[bone].Translation += Vector3.Lerp(key0.Translation, key1.Translation, amount) * weight;
                pose[bone].Scale += Vector3.Lerp(key0.Scale, key1.Scale, amount) * weight;
                Quaternion rotation = Quaternion.Slerp(key0.Rotation, key1.Rotation, amount);
                if (poseClip.OverrideRotations)
                    pose[bone].Rotation = Quaternion.Slerp(pose[bone].Rotation, rotation, weight);
                else
                    pose[bone].Rotation = pose[bone].Rotation * Quaternion.Slerp(Quaternion.Identity, rotation, weight);
            }
        }

        /// <summary>
        /// Finishes the frame: cross-fade, then the world and skin transforms under rootTransform.
        /// </summary>
        public void Update(Matrix rootTransform)
        {
            if (mergeTime < mergeDuration)
            {
                float amount = mergeTime / mergeDuration;
                for (int i = 0; i < pose.Length; i++)
                {
                    pose[i].Translation = Vector3.Lerp(mergePose[i].Translation, pose[i].Translation, amount);
                    pose[i].Scale = Vector3.Lerp(mergePose[i].Scale, pose[i].Scale, amount);
                    pose[i].Rotation = Quaternion.Slerp(mergePose[i].Rotation, pose[i].Rotation, amount);
                }
            }
            UpdateWorldTransforms(pose, rootTransform, worldTransforms);
            UpdateSkinTransforms(worldTransforms, skinTransforms);
        }

        public void Update(TimeSpan time, bool relativeToCurrentTime, Matrix rootTransform)
        {
            UpdateBones(time, relativeToCurrentTime, false);
            AddPose(poseClip, poseValue, 1);
            Update(rootTransform);
        }

        /// <summary>
        /// Skin transforms of this player's skeleton from the world transforms of another (a shadow model).
        /// </summary>
        public void UpdateSkinTransforms(Matrix[] worldTransforms)
        {
            UpdateSkinTransforms(worldTransforms, skinTransforms);
        }

        public Matrix[] GetSkinTransforms()
        {
            return skinTransforms;
        }

        public Matrix GetWorldTransform(int bone)
        {
            return worldTransforms[bone];
        }
    }
}
