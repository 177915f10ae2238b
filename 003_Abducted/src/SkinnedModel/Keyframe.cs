using System;
using Microsoft.Xna.Framework;

namespace SkinnedModel
{
    /// <summary>
    /// The position, scale and rotation of one bone at one point in time.
    /// </summary>
    public class Keyframe
    {
        public int Bone { get; private set; }
        public TimeSpan Time { get; private set; }
        public Vector3 Translation { get; private set; }
        public Vector3 Scale { get; private set; }
        public Quaternion Rotation { get; private set; }

        public Keyframe(int bone, TimeSpan time, Vector3 translation, Vector3 scale, Quaternion rotation)
        {
            Bone = bone;
            Time = time;
            Translation = translation;
            Scale = scale;
            Rotation = rotation;
        }

        /// <summary>
        /// Builds a keyframe relative to a base pose: the base pose followed by this keyframe gives the frame.
        /// </summary>
        public Keyframe(Keyframe frame, Keyframe basePose, int bone)
            : this(bone, frame.Time, frame.Translation - basePose.Translation, frame.Scale - basePose.Scale,
                   Quaternion.Inverse(basePose.Rotation) * frame.Rotation)
        {
        }

        public void SetRotation(Quaternion rotation)
        {
            Rotation = rotation;
        }
    }
}
