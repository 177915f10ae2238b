using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace SkinnedModel
{
    /// <summary>
    /// Reads SkinningData: int clipCount, per clip (string name, long durationTicks, int keyframeCount,
    /// per keyframe (int bone, long timeTicks, Vector3 translation, Vector3 scale, Quaternion rotation)),
    /// int boneCount, per bone (string name, Matrix bindPose, Matrix inverseBindPose, int parent), Vector3 min, Vector3 max.
    /// </summary>
    public class SkinningDataReader : ContentTypeReader<SkinningData>
    {
        protected override SkinningData Read(ContentReader input, SkinningData existingInstance)
        {
            Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();
            int clipCount = input.ReadInt32();
            for (int i = 0; i < clipCount; i++)
            {
                string name = input.ReadString();
                TimeSpan duration = new TimeSpan(input.ReadInt64());
                List<Keyframe> keyframes = new List<Keyframe>();
                int keyframeCount = input.ReadInt32();
                for (int j = 0; j < keyframeCount; j++)
                {
                    keyframes.Add(new Keyframe(input.ReadInt32(), new TimeSpan(input.ReadInt64()),
                        input.ReadVector3(), input.ReadVector3(), input.ReadQuaternion()));
                }
                clips[name] = new AnimationClip(duration, keyframes);
            }

            List<Matrix> bindPose = new List<Matrix>();
            List<Matrix> inverseBindPose = new List<Matrix>();
            List<int> skeletonHierarchy = new List<int>();
            Dictionary<string, int> boneNames = new Dictionary<string, int>();
            int boneCount = input.ReadInt32();
            for (int i = 0; i < boneCount; i++)
            {
                boneNames[input.ReadString()] = i;
                bindPose.Add(input.ReadMatrix());
                inverseBindPose.Add(input.ReadMatrix());
                skeletonHierarchy.Add(input.ReadInt32());
            }
            BoundingBox box = new BoundingBox(input.ReadVector3(), input.ReadVector3());

            return new SkinningData(clips, bindPose, inverseBindPose, skeletonHierarchy, boneNames, box);
        }
    }
}
