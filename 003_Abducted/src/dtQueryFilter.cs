/*
 * Decides which navigation-mesh polygons a path query may enter and how much moving across them
 * costs. Both flag masks and all 64 area costs start at zero, so passFilter rejects everything and
 * getCost returns 0 until the setters are called.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Abducted
{
    class dtQueryFilter
    {
        public enum SamplePolyAreas
        {
	        SAMPLE_POLYAREA_GROUND,
	        SAMPLE_POLYAREA_WATER,
	        SAMPLE_POLYAREA_ROAD,
            SAMPLE_POLYAREA_DOOR,
            SAMPLE_POLYAREA_GRASS,
            SAMPLE_POLYAREA_JUMP,
        };

        public enum SamplePolyFlags
        {
	        SAMPLE_POLYFLAGS_WALK		    = 0x01,		// Ability to walk (ground, grass, road)
	        SAMPLE_POLYFLAGS_SWIM		    = 0x02,		// Ability to swim (water).
	        SAMPLE_POLYFLAGS_DOOR		    = 0x04,		// Ability to move through doors.
	        SAMPLE_POLYFLAGS_JUMP		    = 0x08,		// Ability to jump.
	        SAMPLE_POLYFLAGS_ALL		    = 0xffff	// All abilities.
        };

        /// <summary>
        /// Bounds the area-cost table. Area indices passed to the setters or returned by getArea
        /// must stay below 64.
        /// </summary>
        private const int DT_MAX_AREAS = 64;

        private ushort m_includeFlags;
        private ushort m_excludeFlags;
        private float[] m_areaCost = new float[DT_MAX_AREAS];

        public ushort getIncludeFlags()
        {
            return m_includeFlags;
        }

        public void setIncludeFlags(ushort flags)
        {
            m_includeFlags = flags;
        }

        public ushort getExcludeFlags()
        {
            return m_excludeFlags;
        }

        public void setExcludeFlags(ushort flags)
        {
            m_excludeFlags = flags;
        }

        public float getAreaCost(int i)
        {
            return m_areaCost[i];
        }

        public void setAreaCost(int i, float cost)
        {
            m_areaCost[i] = cost;
        }

        /// <summary>
        /// The cost depends only on the segment length and the current polygon's area; the previous
        /// and next polygons are not read.
        /// </summary>
        public float getCost(Vector3 pa, Vector3 pb,
                             uint prevRef, dtMeshTile prevTile, dtPoly prevPoly,
                             uint curRef, dtMeshTile curTile, dtPoly curPoly,
                             uint nextRef, dtMeshTile nextTile, dtPoly nextPoly)
        {
            // For example, points 10 units apart in an area whose cost is 2 cost 20.
            return Vector3.Distance(pa, pb) * m_areaCost[curPoly.getArea()];
        }

        public bool passFilter(uint reference, dtMeshTile tile, dtPoly poly)
        {
            // A polygon must share at least one bit with the include mask and none with the
            // exclude mask. For example, with include 0x05 (walk and door) and exclude 0, flags
            // 0x04 pass and flags 0x02 fail.
            return (poly.flags & m_includeFlags) != 0 && (poly.flags & m_excludeFlags) == 0;
        }
    }
}
