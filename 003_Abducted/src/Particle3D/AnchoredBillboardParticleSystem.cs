/*
 * Stretches each particle's quad between its Position and a second Anchor point: Orient centres
 * the quad midway, aligns it with the line between the two and makes its height that distance
 * times the vertical scale. Update moves both points by the same velocity, so the span keeps its
 * length.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Particle3D
{
    /// <summary>
    /// Billboards spanning two anchor points, turned about the line between them to face the camera.
    /// </summary>
    public class AnchoredBillboardParticleSystem : BillboardParticleSystem
    {
        public AnchoredBillboardParticleSystem(ContentManager content, string settingsName)
            : base(content, settingsName)
        {
        }

        public override int ParticleType
        {
            get { return 2; }
        }

        public int AddParticle(Vector3[] anchors, Vector3 direction, Vector3 velocity, Vector3 acceleration = default(Vector3))
        {
            // The base call sets Anchor to anchors[0]; UpdatePosition then moves it to anchors[1],
            // so anchors needs two points.
            int index = AddParticle(anchors[0], velocity, acceleration);
            UpdatePosition(index, anchors, direction);
            return index;
        }

        public void UpdatePosition(int index, Vector3[] anchors, Vector3 direction)
        {
            particles[index].Position = anchors[0];
            particles[index].Anchor = anchors[1];
            particles[index].Direction = direction;
        }

        protected override void Orient(ref Particle p, float size, out Vector3 center, out Vector3 axis, out float height)
        {
            center = (p.Position + p.Anchor) / 2;
            axis = p.Position - p.Anchor;
            height = axis.Length() * scale.Y;
            // When both points coincide the stored Direction becomes the axis; if that is zero
            // too, Draw faces the quad to the camera.
            if (axis == Vector3.Zero)
                axis = p.Direction;
        }
    }
}
