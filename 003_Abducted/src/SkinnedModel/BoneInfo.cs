using Microsoft.Xna.Framework;

namespace SkinnedModel
{
    /// <summary>
    /// The current local transform of one bone, in parts that can be changed before it is used.
    /// </summary>
    public class BoneInfo
    {
        public Vector3 Translation;
        public Quaternion Rotation = Quaternion.Identity;
        public Vector3 Scale = Vector3.One;

        /// <summary>
        /// Interpolates between two keyframes (amount 0 gives from, 1 gives to).
        /// </summary>
        public void Set(Keyframe from, Keyframe to, float amount)
        {
            Translation = Vector3.Lerp(from.Translation, to.Translation, amount);
            Rotation = Quaternion.Slerp(from.Rotation, to.Rotation, amount);
            Scale = Vector3.Lerp(from.Scale, to.Scale, amount);
        }

        public Matrix Transform
        {
            get { return Matrix.CreateScale(Scale) * Matrix.CreateFromQuaternion(Rotation) * Matrix.CreateTranslation(Translation); }
        }
    }
}
