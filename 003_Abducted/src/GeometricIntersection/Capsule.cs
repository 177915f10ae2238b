using Microsoft.Xna.Framework;

namespace GeometricIntersection
{
    /// <summary>
    /// A swept sphere: every point within Radius of the segment from Spine.Position to Spine.Position + Spine.Direction.
    /// </summary>
    public class Capsule
    {
        public Ray Spine;
        public float Radius;

        public Capsule()
        {
        }

        public Capsule(Vector3 start, Vector3 end, float radius)
        {
            Spine = new Ray(start, end - start);
            Radius = radius;
        }
    }
}
