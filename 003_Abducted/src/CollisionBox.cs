/*
 * Builds axis-aligned collision boxes that also carry a set of face planes, a material and an
 * enabled flag. Each createCBox overload sorts its two corners with Vector3.Min and Max, so they
 * may be passed in any order, and puts each plane on a box face with its normal pointing outward.
 * With XNA's Plane(normal, d) meaning normal·p + d = 0, Plane(Forward, min.Z) is the face z =
 * min.Z facing -Z. The overloads differ in which faces get planes and in how the corners are
 * obtained.
 */
#region Using Statements

using Microsoft.Xna.Framework;

#endregion

namespace Abducted
{
    class CollisionBox
    {
        public enum Material
        {
            Stone,
            Metal,
            Wood,
            Plaster,
            Flesh,
            Unknown
        };

        /// <summary>
        /// Min is never greater than Max on any axis when built through createCBox.
        /// </summary>
        public BoundingBox Bounds;

        /// <summary>
        /// Face planes for this box; createCBox makes one, two or five depending on the overload.
        /// </summary>
        public Plane[] planes;

        /// <summary>
        /// Set to true by every createCBox overload; the bare constructor leaves it false.
        /// </summary>
        public bool enabled;

        public Material material;

        public CollisionBox(Vector3 min, Vector3 max)
        {
            Bounds = new BoundingBox(min, max);
        }

        /// <summary>
        /// One plane: dir picks the Z faces, otherwise the X faces; flip picks the min face,
        /// otherwise the max face. With dir true, flip false and max.Z 5 this gives Plane(Backward,
        /// -5), the face z = 5 facing +Z.
        /// </summary>
        public static CollisionBox createCBox(Vector3 a, Vector3 b, bool flip, bool dir, Material material)
        {
            Vector3 tempMin = Vector3.Min(a, b);
            Vector3 tempMax = Vector3.Max(a, b);

            CollisionBox cBox = new CollisionBox(tempMin, tempMax);
            cBox.planes = new Plane[1];
            if (dir)
            {
                if (flip)
                {
                    cBox.planes[0] = new Plane(Vector3.Forward, tempMin.Z);
                }
                else
                {
                    cBox.planes[0] = new Plane(Vector3.Backward, -tempMax.Z);
                }
            }
            else
            {
                if (flip)
                {
                    cBox.planes[0] = new Plane(Vector3.Left, tempMin.X);
                }
                else
                {
                    cBox.planes[0] = new Plane(Vector3.Right, -tempMax.X);                    
                }
            }
            cBox.material = material;
            cBox.enabled = true;

            return cBox;
        }

        /// <summary>
        /// Two planes on opposite faces of one axis: Z when dir is true, X otherwise.
        /// </summary>
        public static CollisionBox createCBox(Vector3 a, Vector3 b, bool dir, Material material)
        {
            Vector3 tempMin = Vector3.Min(a, b);
            Vector3 tempMax = Vector3.Max(a, b);

            CollisionBox cBox = new CollisionBox(tempMin, tempMax);
            cBox.planes = new Plane[2];
            if (dir)
            {
                cBox.planes[0] = new Plane(Vector3.Forward, tempMin.Z);
                cBox.planes[1] = new Plane(Vector3.Backward, -tempMax.Z);
            }
            else
            {
                cBox.planes[0] = new Plane(Vector3.Left, tempMin.X);
                cBox.planes[1] = new Plane(Vector3.Right, -tempMax.X);
            }
            cBox.material = material;
            cBox.enabled = true;

            return cBox;
        }

        /// <summary>
        /// Five planes: both Z faces, both X faces and the top face y = max.Y; there is no bottom
        /// plane.
        /// </summary>
        public static CollisionBox createCBox(Vector3 a, Vector3 b, Material material)
        {
            Vector3 tempMin = Vector3.Min(a, b);
            Vector3 tempMax = Vector3.Max(a, b);

            CollisionBox cBox = new CollisionBox(tempMin, tempMax);
            cBox.planes = new Plane[5];
            cBox.planes[0] = new Plane(Vector3.Forward, tempMin.Z);
            cBox.planes[1] = new Plane(Vector3.Backward, -tempMax.Z);
            cBox.planes[2] = new Plane(Vector3.Left, tempMin.X);
            cBox.planes[3] = new Plane(Vector3.Right, -tempMax.X);
            cBox.planes[4] = new Plane(Vector3.Up, -tempMax.Y);
            cBox.material = material;
            cBox.enabled = true;

            return cBox;
        }

        /// <summary>
        /// Transforms only the two stored corners by location and re-sorts them, so the box spans
        /// those two transformed points; its planes match the five-plane overload.
        /// </summary>
        public static CollisionBox createCBox(BoundingBox bnds, Matrix location, Material material)
        {
            Vector3 tempMin = Vector3.Min(Vector3.Transform(bnds.Min, location), Vector3.Transform(bnds.Max, location));
            Vector3 tempMax = Vector3.Max(Vector3.Transform(bnds.Min, location), Vector3.Transform(bnds.Max, location));

            CollisionBox cBox = new CollisionBox(tempMin, tempMax);
            cBox.planes = new Plane[5];
            cBox.planes[0] = new Plane(Vector3.Forward, tempMin.Z);
            cBox.planes[1] = new Plane(Vector3.Backward, -tempMax.Z);
            cBox.planes[2] = new Plane(Vector3.Left, tempMin.X);
            cBox.planes[3] = new Plane(Vector3.Right, -tempMax.X);
            cBox.planes[4] = new Plane(Vector3.Up, -tempMax.Y);
            cBox.material = material;
            cBox.enabled = true;

            return cBox;
        }
    }
}
