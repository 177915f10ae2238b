using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace SkinnedModel
{
    /// <summary>
    /// The animation data of a skinned model, stored in the model's Tag.
    /// </summary>
    public class SkinningData
    {
        public Dictionary<string, AnimationClip> AnimationClips { get; private set; }

        /// <summary>Bind pose of each bone, relative to its parent.</summary>
        public List<Matrix> BindPose { get; private set; }

        /// <summary>Inverse bind pose of each bone, from model space to bone space.</summary>
        public List<Matrix> InverseBindPose { get; private set; }

        /// <summary>Index of each bone's parent (-1 for the root).</summary>
        public List<int> SkeletonHierarchy { get; private set; }

        public Dictionary<string, int> BoneNames { get; private set; }
        public BoundingBox BoundingBox { get; private set; }

        public SkinningData(Dictionary<string, AnimationClip> animationClips, List<Matrix> bindPose, List<Matrix> inverseBindPose,
                            List<int> skeletonHierarchy, Dictionary<string, int> boneNames, BoundingBox boundingBox)
        {
            AnimationClips = animationClips;
            BindPose = bindPose;
            InverseBindPose = inverseBindPose;
            SkeletonHierarchy = skeletonHierarchy;
            BoneNames = boneNames;
            BoundingBox = boundingBox;
        }
    }
}
