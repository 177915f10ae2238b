/*
 * Holds one search node's position, costs, parent index, open/closed flag bits and id, plus a hash
 * that scrambles a 32-bit reference value.
 */
using Microsoft.Xna.Framework;

namespace Abducted
{
    class dtNode
    {
        public enum dtNodeFlags : int
        {
            DT_NODE_OPEN = 0x01,
            DT_NODE_CLOSED = 0x02,
        }

        public const short DT_NULL_IDX = ~0;		///< An invalid node index.

        public Vector3 pos;
        public float cost;
        public float total;
        public uint pidx;
        public uint flags;
        public uint id;

        /// <summary>
        /// Alternating shift-add and shift-xor steps spread each input bit across the whole result.
        /// </summary>
        public static uint dtHashRef(uint a)
        {
            a += ~(a << 15);
            a ^= (a >> 10);
            a += (a << 3);
            a ^= (a >> 6);
            a += ~(a << 11);
            a ^= (a >> 16);
            return a;
        }

    }

}
