using System;
using System.Collections.Generic;

namespace SkinnedModel
{
    /// <summary>
    /// An animation: the keyframes of all its bones, sorted by time.
    /// </summary>
    public class AnimationClip
    {
        public TimeSpan Duration { get; private set; }
        public List<Keyframe> Keyframes { get; private set; }

        public AnimationClip(TimeSpan duration, List<Keyframe> keyframes)
        {
            Duration = duration;
            Keyframes = keyframes;
        }

        public void SetDuration(TimeSpan duration)
        {
            Duration = duration;
        }

        /// <summary>
        /// Sets each bone to its pose at the given time, interpolated between the keyframes around it.
        /// </summary>
        public void GetPose(TimeSpan time, BoneInfo[] bones)
        {
            Keyframe[] before = new Keyframe[bones.Length];
            Keyframe[] after = new Keyframe[bones.Length];
            foreach (Keyframe keyframe in Keyframes)
            {
                if (keyframe.Time <= time)
                    before[keyframe.Bone] = keyframe;
                else if (after[keyframe.Bone] == null)
                    after[keyframe.Bone] = keyframe;
            }
            for (int i = 0; i < bones.Length; i++)
            {
                Keyframe from = before[i] ?? after[i];
                Keyframe to = after[i] ?? from;
                if (from == null)
                    continue;
                float amount = to == from ? 0 : (float)((time - from.Time).TotalSeconds / (to.Time - from.Time).TotalSeconds);
                bones[i].Set(from, to, amount);
            }
        }
    }
}
