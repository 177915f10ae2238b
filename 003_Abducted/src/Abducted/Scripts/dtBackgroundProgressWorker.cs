/*
 * Stores an edge as two endpoint vectors; Zero returns a default edge with both points at zero.
 */
using Microsoft.Xna.Framework;

namespace Abducted
{
    struct dtEdge
    {
        public Vector3 p1;
        public Vector3 p2;

        public dtEdge(Vector3 a, Vector3 b)
        {
            p1 = a;
            p2 = b;
        }

        public static dtEdge Zero
        {
            get { return new dtEdge(); }
        }
    }
}
