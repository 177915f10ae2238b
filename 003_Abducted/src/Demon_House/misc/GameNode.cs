/*
 * Wraps a BSP level node, passing its plane, bounds, children, cluster, type and area through
 * read-only properties while adding per-node lists of entities, meshes, collision models and
 * lights. The constructor keeps the node and derives a bounding sphere that encloses its box.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

using BSPLoader;
using static BSPLoader.Level;

namespace Abducted
{
    class GameNode
    {
        Node node;
        public List<BaseEntity> entities = new List<BaseEntity>();
        public List<BaseMesh> meshes = new List<BaseMesh>();
        /// <summary>
        /// Unlike the other lists, this one is null until assigned.
        /// </summary>
        public List<Level.CollisionModel> cmodels;
        public List<GameMgr.LightEntity> lights = new List<GameMgr.LightEntity>();

        public BoundingSphere sphere;

        public Plane plane { get { return node.plane; } }
        public BoundingBox bounds { get { return node.bounds; } }
        public int[] children { get { return node.children; } }
        public int cluster { get { return node.cluster; } }
        public Node.Type type { get { return node.type; } }
        public int Area { get { return node.area; } }

        public GameNode(Node node)
        {
            this.node = node;
            sphere = BoundingSphere.CreateFromBoundingBox(node.bounds);
        }
    }
}
