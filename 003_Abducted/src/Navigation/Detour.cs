/*
 * Answers navigation queries over a loaded dtNavMesh: the nearest usable polygon, switching a
 * polygon on or off, and paths between points. FindPath snaps both ends to their nearest polygons.
 * It then runs an A* search over the polygon links (FindPolyPath), charging the filter's cost
 * between portal midpoints. Finally StraightPath pulls a string of corners through the portals of
 * the resulting polygon list. Disabled polygons count as unusable unless arenaMode is set, while
 * SetNearestPoly looks a polygon up whatever its state, so it can reopen one it closed.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Abducted
{
    /// <summary>
    /// The level's navigation mesh and the queries the enemies make on it: nearest polygon, door polygons switched
    /// on and off, and paths (A* over the polygons, then the corners of the straight path through their portals).
    /// In arena mode closed doors don't block the way.
    /// </summary>
    class Detour
    {
        /// <summary>
        /// Also caps the corners written, at most this many; the end point is added only if room
        /// remains.
        /// </summary>
        const int MAX_STRAIGHT_PATH = 16;   // what the callers' path buffers hold
        /// <summary>
        /// Keeps the distance heuristic slightly below the straight-line distance.
        /// </summary>
        const float H_SCALE = 0.999f;
        /// <summary>
        /// Search box passed to findNearestPolyInTile around the query point; the vertical extent
        /// is larger than the horizontal ones.
        /// </summary>
        static readonly Vector3 extents = new Vector3(2, 4, 2);

        dtNavMesh navMesh;
        dtQueryFilter filter = new dtQueryFilter();

        public Detour(AbductedGame game, string path)
            : this(NavMesh.loadAll(game, path))
        {
        }

        public Detour(dtNavMesh navMesh)
        {
            this.navMesh = navMesh;
            // All flags are included and none excluded, and the loop sets the cost of every area
            // id from 0 to 63 to 1.
            filter.setIncludeFlags((ushort)dtQueryFilter.SamplePolyFlags.SAMPLE_POLYFLAGS_ALL);
            filter.setExcludeFlags(0);
            for (int i = 0; i < 64; i++)
                filter.setAreaCost(i, 1.0f);
        }

        /// <summary>
        /// True when a usable polygon lies within the search box; arenaMode also accepts disabled
        /// polygons.
        /// </summary>
        public bool FindNearestPoly(Vector3 position, bool arenaMode)
        {
            Vector3 nearestPt;
            return FindNearest(position, arenaMode, out nearestPt) != 0;
        }

        /// <summary>
        /// Opens or closes the polygon nearest to position (a door).
        /// </summary>
        public bool SetNearestPoly(Vector3 position, bool enabled, bool arenaMode)
        {
            Vector3 nearestPt;
            // Looks up polygons in any state, so a closed door can be found and reopened; the
            // arenaMode argument isn't used here.
            uint reference = FindNearest(position, true, out nearestPt);
            if (reference == 0)
                return false;
            dtMeshTile tile;
            dtPoly poly;
            navMesh.getTileAndPolyByRefUnsafe(reference, out tile, out poly);
            poly.enabled = enabled;
            return true;
        }

        /// <summary>
        /// Fills path with the corners from start to end and polyPath with the polygon each corner enters;
        /// false when either point is off the mesh or end can't be reached.
        /// </summary>
        public bool FindPath(Vector3 start, Vector3 end, Vector3[] path, uint[] polyPath, bool arenaMode, out int pathCount)
        {
            pathCount = 0;
            Vector3 startPos, endPos;
            uint startRef = FindNearest(start, arenaMode, out startPos);
            uint endRef = FindNearest(end, arenaMode, out endPos);
            // If either end has no usable polygon in its search box, the call fails with pathCount
            // 0.
            if (startRef == 0 || endRef == 0)
                return false;
            List<uint> polys = FindPolyPath(startRef, endRef, startPos, endPos, arenaMode);
            // When the goal can't be reached, FindPolyPath ends at the polygon nearest to it; here
            // that counts as failure.
            if (polys[polys.Count - 1] != endRef)
                return false;
            // Corners run from the snapped startPos to the snapped endPos, not from the raw start
            // and end.
            pathCount = StraightPath(startPos, endPos, polys, path, polyPath);
            return true;
        }

        /// <summary>
        /// Visits every tile, passing nearestDistSqr and nearestPt by ref so the best distance so
        /// far carries from one tile to the next; the last non-zero reference returned is kept.
        /// When navMesh is null it returns 0 with nearestPt left at center.
        /// </summary>
        uint FindNearest(Vector3 center, bool anyState, out Vector3 nearestPt)
        {
            uint nearest = 0;
            float nearestDistSqr = float.MaxValue;
            nearestPt = center;
            if (navMesh == null)
                return 0;
            for (int i = 0; i < navMesh.getMaxTiles(); i++)
            {
                if (navMesh.getTile(i) == null)
                    continue;
                uint reference = navMesh.findNearestPolyInTile(i, center, extents,
                    (r, tile, poly) => Usable(r, tile, poly, anyState), ref nearestDistSqr, ref nearestPt);
                if (reference != 0)
                    nearest = reference;
            }
            return nearest;
        }

        /// <summary>
        /// A polygon is usable when it passes the filter and is either enabled or let through by
        /// the flag (anyState in FindNearest).
        /// </summary>
        bool Usable(uint reference, dtMeshTile tile, dtPoly poly, bool arenaMode)
        {
            return filter.passFilter(reference, tile, poly) && (poly.enabled || arenaMode);
        }

        /// <summary>
        /// A* from startRef towards endRef; the polygons to endRef, or to the polygon nearest to it when it can't be reached.
        /// </summary>
        List<uint> FindPolyPath(uint startRef, uint endRef, Vector3 startPos, Vector3 endPos, bool arenaMode)
        {
            // Maps each polygon ref to its search node; the queue may hold older entries for a
            // node, and those are skipped once the node is closed.
            Dictionary<uint, dtNode> nodes = new Dictionary<uint, dtNode>();
            PriorityQueue<dtNode, float> open = new PriorityQueue<dtNode, float>();
            dtNode startNode = new dtNode();
            startNode.id = startRef;
            startNode.pos = startPos;
            // The start node has cost 0, so its total is just the heuristic.
            startNode.total = Vector3.Distance(startPos, endPos) * H_SCALE;
            startNode.flags = (uint)dtNode.dtNodeFlags.DT_NODE_OPEN;
            nodes[startRef] = startNode;
            open.Enqueue(startNode, startNode.total);
            // Follows the node with the smallest heuristic seen so far; it becomes the end of the
            // path when endRef is never reached.
            dtNode lastBest = startNode;
            float lastBestHeuristic = startNode.total;

            dtNode best;
            float priority;
            while (open.TryDequeue(out best, out priority))
            {
                // A node queued again with a better total leaves its older entry in the queue;
                // whichever entry comes out after the node is closed is skipped.
                if ((best.flags & (uint)dtNode.dtNodeFlags.DT_NODE_CLOSED) != 0)
                    continue;
                // The assignment replaces all flags with CLOSED, which also clears OPEN.
                best.flags = (uint)dtNode.dtNodeFlags.DT_NODE_CLOSED;
                if (best.id == endRef)
                {
                    lastBest = best;
                    break;
                }
                dtMeshTile bestTile;
                dtPoly bestPoly;
                navMesh.getTileAndPolyByRefUnsafe(best.id, out bestTile, out bestPoly);
                // Walks the polygon's link list through next until DT_NULL_LINK.
                for (uint i = bestPoly.firstLink; i != dtNavMesh.DT_NULL_LINK; i = bestTile.links[(int)i].next)
                {
                    uint neighbourRef = bestTile.links[(int)i].reference;
                    // Skips the link back to the parent polygon.
                    if (neighbourRef == best.pidx)
                        continue;
                    dtMeshTile neighbourTile;
                    dtPoly neighbourPoly;
                    navMesh.getTileAndPolyByRefUnsafe(neighbourRef, out neighbourTile, out neighbourPoly);
                    if (!Usable(neighbourRef, neighbourTile, neighbourPoly, arenaMode))
                        continue;

                    dtNode node;
                    nodes.TryGetValue(neighbourRef, out node);
                    // A polygon's position is fixed at the midpoint of the portal it was first
                    // reached through; later visits reuse that position.
                    Vector3 pos = node != null ? node.pos : PortalMidpoint(best.id, neighbourRef);
                    float cost = best.cost + filter.getCost(best.pos, pos, best.pidx, null, null,
                        best.id, bestTile, bestPoly, neighbourRef, neighbourTile, neighbourPoly);
                    float heuristic = Vector3.Distance(pos, endPos) * H_SCALE;
                    // Reaching the goal adds the cost from the portal to endPos and sets the
                    // heuristic to 0, so the total is the full path cost.
                    if (neighbourRef == endRef)
                    {
                        cost += filter.getCost(pos, endPos, best.id, bestTile, bestPoly,
                            neighbourRef, neighbourTile, neighbourPoly, 0, null, null);
                        heuristic = 0;
                    }
                    float total = cost + heuristic;
                    // Only a strictly better total updates a known node, and such an update can
                    // reopen a node that was already closed.
                    if (node != null && total >= node.total)
                        continue;
                    if (node == null)
                    {
                        node = new dtNode();
                        node.id = neighbourRef;
                        node.pos = pos;
                        nodes[neighbourRef] = node;
                    }
                    node.pidx = best.id;
                    node.cost = cost;
                    node.total = total;
                    node.flags = (uint)dtNode.dtNodeFlags.DT_NODE_OPEN;
                    open.Enqueue(node, total);
                    // Only nodes whose total just improved can become lastBest; endRef has
                    // heuristic 0, so it takes over as soon as it is reached.
                    if (heuristic < lastBestHeuristic)
                    {
                        lastBestHeuristic = heuristic;
                        lastBest = node;
                    }
                }
            }

            List<uint> polys = new List<uint>();
            // Walks pidx back from lastBest, inserting at the front so the list runs from start to
            // end. A pidx of 0 stops the walk, and the start node is the node left with pidx 0.
            for (dtNode node = lastBest; node != null; node = node.pidx == 0 ? null : nodes[node.pidx])
                polys.Insert(0, node.id);
            return polys;
        }

        Vector3 PortalMidpoint(uint from, uint to)
        {
            Vector3 left, right;
            GetPortalPoints(from, to, out left, out right);
            return (left + right) * 0.5f;
        }

        /// <summary>
        /// The edge between two linked polygons (left and right as seen going from one to the other),
        /// or the point where an off-mesh connection starts or ends.
        /// </summary>
        void GetPortalPoints(uint from, uint to, out Vector3 left, out Vector3 right)
        {
            dtMeshTile fromTile, toTile;
            dtPoly fromPoly, toPoly;
            navMesh.getTileAndPolyByRefUnsafe(from, out fromTile, out fromPoly);
            navMesh.getTileAndPolyByRefUnsafe(to, out toTile, out toPoly);
            dtLink link = FindLink(fromTile, fromPoly, to);
            // When the target is an off-mesh connection, both points are that connection's vertex
            // on the link back to from; from must have a link to to.
            if (toPoly.getType() == dtNavMesh.DT_POLYTYPE_OFFMESH_CONNECTION)
            {
                left = right = toTile.verts[toPoly.verts[FindLink(toTile, toPoly, from).edge]];
                return;
            }
            // The portal runs from the link edge's vertex to the next vertex around the polygon;
            // leaving an off-mesh connection, it collapses to a single point.
            left = fromTile.verts[fromPoly.verts[link.edge]];
            right = fromPoly.getType() == dtNavMesh.DT_POLYTYPE_OFFMESH_CONNECTION
                ? left : fromTile.verts[fromPoly.verts[(link.edge + 1) % fromPoly.vertCount]];
            // A link to another tile (side not 0xff) may cover only part of the edge, and bmin and
            // bmax, out of 255, cut the portal to that part. Example: bmin 64 and bmax 191 keep
            // about 25% to 75% of the edge.
            if (link.side != 0xff && (link.bmin != 0 || link.bmax != 255))
            {
                Vector3 v0 = left;
                left = Vector3.Lerp(v0, right, link.bmin / 255.0f);
                right = Vector3.Lerp(v0, right, link.bmax / 255.0f);
            }
        }

        /// <summary>
        /// Returns the first link in poly's list whose reference is to, or null when there is none.
        /// </summary>
        static dtLink FindLink(dtMeshTile tile, dtPoly poly, uint to)
        {
            for (uint i = poly.firstLink; i != dtNavMesh.DT_NULL_LINK; i = tile.links[(int)i].next)
            {
                if (tile.links[(int)i].reference == to)
                    return tile.links[(int)i];
            }
            return null;
        }

        /// <summary>
        /// Pulls the string through the portals of the polygon path (funnel); returns the number of corners written.
        /// </summary>
        int StraightPath(Vector3 startPos, Vector3 endPos, List<uint> polys, Vector3[] path, uint[] polyPath)
        {
            // Funnel: apex is the current corner, and portalLeft and portalRight are the funnel's
            // edges. Their indices into polys let the loop restart just after a new corner.
            int count = 0;
            Append(path, polyPath, ref count, startPos, polys[0]);
            Vector3 apex = startPos, portalLeft = startPos, portalRight = startPos;
            int apexIndex = 0, leftIndex = 0, rightIndex = 0;
            uint leftRef = polys[0], rightRef = polys[0];
            for (int i = 0; i < polys.Count && count < MAX_STRAIGHT_PATH; i++)
            {
                // Past the last polygon the portal collapses to endPos, which closes the funnel at
                // the goal.
                Vector3 left = endPos, right = endPos;
                if (i + 1 < polys.Count)
                {
                    GetPortalPoints(polys[i], polys[i + 1], out left, out right);
                    // If the start point already lies on the first portal (within 0.001 units),
                    // that portal is skipped.
                    if (i == 0 && DistancePtSegSqr2D(apex, left, right) < 0.000001f)
                        continue;
                }
                uint nextRef = i + 1 < polys.Count ? polys[i + 1] : 0;

                // The new right point narrows the funnel or keeps its width. If it doesn't cross
                // the left edge, the right edge moves in; otherwise the left edge becomes a
                // corner.
                if (TriArea2D(apex, portalRight, right) <= 0)
                {
                    if (VEqual(apex, portalRight) || TriArea2D(apex, portalLeft, right) > 0)
                    {
                        portalRight = right;
                        rightRef = nextRef;
                        rightIndex = i;
                    }
                    else
                    {
                        // The left edge becomes a corner and the funnel resets to it; since the
                        // for loop increments i, scanning resumes at the polygon after the one
                        // where that edge was set.
                        apex = portalLeft;
                        apexIndex = leftIndex;
                        Append(path, polyPath, ref count, apex, leftRef);
                        portalLeft = portalRight = apex;
                        leftIndex = rightIndex = apexIndex;
                        i = apexIndex;
                        continue;
                    }
                }
                // Mirror of the right-side test, for the new left point.
                if (TriArea2D(apex, portalLeft, left) >= 0)
                {
                    if (VEqual(apex, portalLeft) || TriArea2D(apex, portalRight, left) < 0)
                    {
                        portalLeft = left;
                        leftRef = nextRef;
                        leftIndex = i;
                    }
                    else
                    {
                        // The right edge becomes a corner, and the funnel resets as on the left
                        // side.
                        apex = portalRight;
                        apexIndex = rightIndex;
                        Append(path, polyPath, ref count, apex, rightRef);
                        portalLeft = portalRight = apex;
                        leftIndex = rightIndex = apexIndex;
                        i = apexIndex;
                        continue;
                    }
                }
            }
            // A path cut off at MAX_STRAIGHT_PATH corners ends at its last corner, without endPos.
            if (count < MAX_STRAIGHT_PATH)
                Append(path, polyPath, ref count, endPos, 0);
            return count;
        }

        /// <summary>
        /// A point equal to the last one (by VEqual) only replaces that corner's polygon ref, so no
        /// duplicate corner is added. There is no bounds check, so callers keep count below the
        /// array length.
        /// </summary>
        static void Append(Vector3[] path, uint[] polyPath, ref int count, Vector3 pos, uint reference)
        {
            if (count > 0 && VEqual(path[count - 1], pos))
            {
                polyPath[count - 1] = reference;
                return;
            }
            path[count] = pos;
            polyPath[count] = reference;
            count++;
        }

        /// <summary>
        /// Twice the signed area of triangle abc projected on X-Z; its sign tells which side of ab
        /// the point c lies on, and 0 means collinear. Example: a (0,0), b (0,1), c (1,0) in X,Z
        /// gives 1*1 - 0*0 = 1.
        /// </summary>
        static float TriArea2D(Vector3 a, Vector3 b, Vector3 c)
        {
            return (c.X - a.X) * (b.Z - a.Z) - (b.X - a.X) * (c.Z - a.Z);
        }

        static bool VEqual(Vector3 a, Vector3 b)
        {
            // Points count as equal when their squared distance is under 1/16384².
            return Vector3.DistanceSquared(a, b) < 1.0f / (16384.0f * 16384.0f);
        }

        /// <summary>
        /// Squared X-Z distance from pt to segment pq, where t is pt's projection onto pq clamped
        /// to 0..1; a zero-length segment uses p. Example: pt (1,1), p (0,0), q (2,0) gives t 0.5,
        /// closest point (1,0), result 1.
        /// </summary>
        static float DistancePtSegSqr2D(Vector3 pt, Vector3 p, Vector3 q)
        {
            float dx = q.X - p.X, dz = q.Z - p.Z;
            float d = dx * dx + dz * dz;
            float t = d > 0 ? MathHelper.Clamp(((pt.X - p.X) * dx + (pt.Z - p.Z) * dz) / d, 0, 1) : 0;
            dx = p.X + t * dx - pt.X;
            dz = p.Z + t * dz - pt.Z;
            return dx * dx + dz * dz;
        }
    }
}
