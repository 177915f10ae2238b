/*
 * Turns an animation clip into additive pose frames. Keyframes at time zero form a base pose per
 * bone, and each distinct later time becomes one frame. Each frame's keyframes are built relative
 * to that base through a Keyframe constructor. Afterwards, a bone that has a key in some frame but
 * not in a later one reuses the previous frame's entry, so animated bones have an entry in every
 * frame. Min and Max fix a slider range of -1 to 1.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;

namespace Abducted
{
    /// <summary>
    /// Defines a pose that is added to an existing animation in a blending system.
    /// </summary>
    class PoseClip
    {
        public class PoseFrame
        {
            public SkinnedModel.Keyframe[] pose;
        }

        public PoseFrame[] poseFrame;
        public int Frames;
        public int Bones;
        public float Min;
        public float Max;
        public float Value;

        public bool OverrideRotations;

        /// <summary>
        /// A null clip leaves every field at its default, with poseFrame null and Frames 0.
        /// </summary>
        public PoseClip(SkinnedModel.AnimationClip clip, bool OverrideRotations)
        {
            if (clip == null)
            {
                return;
            }

            this.OverrideRotations = OverrideRotations;

            IList<SkinnedModel.Keyframe> keyframeCollection = clip.Keyframes;

            // figure how many frames and what the largest bone index
            TimeSpan TimeTest = TimeSpan.Zero;
            bool firstTime = true;
            int CurrentFrame = 0;
            int MaxBone = 0;
            List<int> keyframeCounts = new List<int>();
            List<TimeSpan> timeCounts = new List<TimeSpan>();
            // Counts frames by changes in time among non-zero-time keyframes, so each frame's keys
            // are expected to be contiguous. For times 0, 0, 1, 1, 2 this gives two frames, at 1
            // and 2, holding 2 and 1 keys. MaxBone ends as the highest bone index plus one.
            for (int i = 0; i < keyframeCollection.Count; i++)
            {
                if (keyframeCollection[i].Bone >= MaxBone)
                {
                    MaxBone = clip.Keyframes[i].Bone + 1;
                }
                if (keyframeCollection[i].Time != TimeSpan.Zero)
                {
                    if (firstTime)
                    {
                        TimeTest = keyframeCollection[i].Time;
                        CurrentFrame++;
                        keyframeCounts.Add(0);
                        timeCounts.Add(keyframeCollection[i].Time);
                        firstTime = false;
                    }
                    else if (keyframeCollection[i].Time != TimeTest)
                    {
                        TimeTest = keyframeCollection[i].Time;
                        CurrentFrame++;
                        keyframeCounts.Add(0);
                        timeCounts.Add(keyframeCollection[i].Time);
                    }
                    keyframeCounts[CurrentFrame - 1]++;
                }
            }
            // store off max bones and frames.
            Bones = MaxBone;
            Frames = CurrentFrame;

            poseFrame = new PoseFrame[CurrentFrame];

            #region SLIDER CODE

            Min = -1;
            Max = 1;
            #endregion



            // initialize pose and point pose to it.
            PoseFrame pose;
            pose = new PoseFrame();
            // Bone-indexed arrays; an entry stays null for any bone with no keyframe.
            pose.pose = new SkinnedModel.Keyframe[MaxBone + 1];
            bool[] boneHasFrames = new bool[MaxBone + 1];
            for (int i = 0; i < MaxBone; i++)
            {
                pose.pose[i] = null;
                boneHasFrames[i] = false;
            }

            // initialize poseFrame
            for (int i = 0; i < CurrentFrame; i++)
            {
                poseFrame[i] = new PoseFrame();
                poseFrame[i].pose = new SkinnedModel.Keyframe[MaxBone + 1];
            }
            for (int i = 0; i < CurrentFrame; i++)
            {
                for (int j = 0; j < Bones; j++)
                {
                    poseFrame[i].pose[j] = null;
                }
            }
            for (int j = 0; j < keyframeCollection.Count; j++) // Go through all keyframes
            {
                // Relative keyframes read their bone's base entry at the moment they are met, so a
                // bone's time-zero keyframe has to come earlier in the collection.
                if (keyframeCollection[j].Time == TimeSpan.Zero)
                {
                    // if the time is 0, it is the base pose
                    pose.pose[keyframeCollection[j].Bone] = keyframeCollection[j];
                }
                else
                {
                    for (int frame = 0; frame < CurrentFrame; frame++)
                    {
                        if (keyframeCollection[j].Time == timeCounts[frame])
                        {
                            // build a skinning clip that is relative to the base skinned pose, but adds the relative pose at the given time
                            poseFrame[frame].pose[keyframeCollection[j].Bone] =
                                new SkinnedModel.Keyframe(keyframeCollection[j], pose.pose[keyframeCollection[j].Bone], keyframeCollection[j].Bone);
                            // Keeps the relative translation but replaces the relative rotation
                            // with the clip's absolute rotation.
                            if (OverrideRotations)
                            {
                                poseFrame[frame].pose[keyframeCollection[j].Bone].SetRotation(keyframeCollection[j].Rotation);
                            }
                            boneHasFrames[keyframeCollection[j].Bone] = true;
                        }
                    }
                }
            }

            // Add default pose to all frames that don't have affectors
            for (int i = 0; i < MaxBone; i++)
            {
                // In frame 0, an animated bone without a key gets a zero-offset, identity-rotation
                // keyframe, which is a neutral additive pose. Later frames then carry forward the
                // previous frame's entry by reference. Bones that are never animated stay null in
                // every frame.
                if (boneHasFrames[i] == true && poseFrame[0].pose[i] == null)
                {
                    poseFrame[0].pose[i] = new SkinnedModel.Keyframe(pose.pose[i].Bone, pose.pose[i].Time,
                        Vector3.Zero, Vector3.Zero, Quaternion.Identity);
                }
                for (int j = 1; j < Frames; j++)
                {
                    if (poseFrame[j].pose[i] == null)
                    {
                        // need to copy last frame;
                        poseFrame[j].pose[i] = poseFrame[j - 1].pose[i];
                    }
                }
            }
        }
    }
}
