/*
 * Represents one node of a path search, keyed by a uint id. Nodes are chained through hashNext
 * into a separate-chaining hash table held in a caller-owned array. They are linked through next
 * into a path, and CompareTo orders them by cost. HashEntry and HashLookup use the same mixing
 * function and modulo, so a node can only be found in the table it was entered into.
 */
using System;
using Microsoft.Xna.Framework;

namespace Abducted
{
    class BreadCrumb : IComparable<BreadCrumb>
    {
        public uint id;
        public BreadCrumb next; // next crumb on the path
        public BreadCrumb hashNext; // next hash table entry

        public float cost = float.MaxValue;
        public int flags;
        public bool onClosedList;
        public bool onOpenList;

        public BreadCrumb(uint id)
        {
            this.id = id;
        }

        public BreadCrumb(uint id, BreadCrumb parent)
        {
            this.id = id;
            this.next = parent;
        }

        /// <summary>
        /// Reuses a node for a new id. It clears flags and list membership and sets cost back to a
        /// large value, but leaves next and hashNext untouched, so the caller must relink the node.
        /// </summary>
        public BreadCrumb Init(uint id)
        {
            this.id = id;
            this.flags = 0;
            this.cost = int.MaxValue;
            this.onClosedList = false;
            this.onOpenList = false;
            return this;
        }

        public override bool Equals(object obj)
        {
            return obj is BreadCrumb && ((BreadCrumb)obj).id == id;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public bool Equals(BreadCrumb breadcrumb)
        {
            return breadcrumb.id == id;
        }

        /// <summary>
        /// Scrambles the id with shifts, adds and xors so that nearby ids spread across buckets.
        /// The result is then reduced modulo the table length.
        /// </summary>
        public static uint GetHashCode(uint a)
        {
            a += ~(a << 15);
                a ^= a >> 10;
                a += a << 3;
                a ^= a >> 6;
                a += ~(a << 11);
                a ^= a >> 16;
                return a;
        }

        /// <summary>
        /// World must be non-empty, or the modulo divides by zero. The lookup walks one chain from
        /// its head and returns the first node whose id matches.
        /// </summary>
        public static BreadCrumb HashLookup(uint id, BreadCrumb[] World)
        {
            uint hash = GetHashCode(id);
            uint hashKey = hash % (uint)World.Length;

            for (BreadCrumb b = World[hashKey]; b != null; b = b.hashNext)
            {
                if (b.id == id)
                {
                    return b;
                }
            }
            return null;
        }

        /// <summary>
        /// Pushes this node onto the head of its bucket's chain. If an id is entered twice, the
        /// newer node shadows the older one in HashLookup.
        /// </summary>
        public void HashEntry(BreadCrumb[] World)
        {
            uint hash = GetHashCode(id);
            uint hashKey = hash % (uint)World.Length;

            hashNext = World[hashKey];
            World[hashKey] = this;               
        }

        public int CompareTo(BreadCrumb other)
        {
            return cost.CompareTo(other.cost);
        }        
    }
}
