using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using BSPLoader;
using GeometricIntersection;

namespace Abducted
{
    /// <summary>
    /// Collision queries against the level. The leaves of the BSP tree hold what touches them: the collision
    /// models (brushes, doors, props), the entities, brush meshes and lights. A collision plane keeps the BSP
    /// form Normal . p = D with the normal pointing out of its model, and its polygon in vertices.
    /// </summary>
    static class CollisionRoutines
    {
        public enum CollisionType
        {
            None,
            Wall,
            Object,
            Enemy,
            Player,
            Door,
            Unknown = None      // the projectiles' name for "nothing hit"
        }

        /// <summary>
        /// The older name of the results of the ray tests.
        /// </summary>
        public static class IntersectType
        {
            public const CollisionType Nothing = CollisionType.None;
        }

        /// <summary>
        /// A sphere of radius 1 moving from basePoint by velocity, in units of the capsule radius, and its first contact.
        /// </summary>
        public class CollisionPacket
        {
            public Vector3 velocity;
            public Vector3 normalizedVelocity;
            public Vector3 basePoint;
            public bool foundCollision;
            public float nearestDistance;       // along velocity to the contact
            public Vector3 intersectionPoint;
            public Plane intersectPlane;        // plane of the polygon hit (Normal . p + D = 0)
        }

        /// <summary>
        /// Number of collision planes the last query tested.
        /// </summary>
        public static int intersectCount;

        static readonly int[][] boxFaces = { new[] { 1, 5, 6, 2 }, new[] { 0, 4, 7, 3 }, new[] { 0, 1, 5, 4 }, new[] { 3, 2, 6, 7 }, new[] { 0, 1, 2, 3 }, new[] { 4, 5, 6, 7 } };
        static readonly Vector3[] boxNormals = { Vector3.Right, Vector3.Left, Vector3.Up, Vector3.Down, Vector3.Backward, Vector3.Forward };

        #region level tree
        static void ForEachLeaf(GameLevel level, int node, Func<BoundingBox, bool> touches, Action<GameNode> action)
        {
            GameNode n = level.Nodes[node];
            if (!touches(n.bounds))
                return;
            if (n.type == Level.Node.Type.Leaf)
            {
                action(n);
                return;
            }
            ForEachLeaf(level, n.children[0], touches, action);
            ForEachLeaf(level, n.children[1], touches, action);
        }

        // the enabled collision models in the leaves the test touches whose bounds it touches too
        static List<Level.CollisionModel> GetModels(GameLevel level, Func<BoundingBox, bool> touches)
        {
            List<Level.CollisionModel> models = new List<Level.CollisionModel>();
            ForEachLeaf(level, 0, touches, node =>
            {
                if (node.cmodels != null)
                    foreach (Level.CollisionModel model in node.cmodels)
                        if (model.enabled && touches(model.bounds) && !models.Contains(model))
                            models.Add(model);
            });
            return models;
        }

        public static GameNode PointInLeaf(GameLevel level, int node, Vector3 position)
        {
            while (level.Nodes[node].type != Level.Node.Type.Leaf)
            {
                GameNode n = level.Nodes[node];
                node = Vector3.Dot(Vector3.Normalize(n.plane.Normal), position) - n.plane.D > 0 ? n.children[0] : n.children[1];
            }
            return level.Nodes[node];
        }

        public static void ParseCollisionModels(GameLevel level, Level.CollisionModel[] models)
        {
            foreach (Level.CollisionModel model in models)
                AddCollisionModel(level, model, model.bounds);
        }

        public static void AddCollisionModel(GameLevel level, Level.CollisionModel model, BoundingBox bounds)
        {
            ForEachLeaf(level, 0, box => box.Intersects(bounds), node =>
            {
                if (node.cmodels == null)
                    node.cmodels = new List<Level.CollisionModel>();
                node.cmodels.Add(model);
            });
        }

        public static void AddCollisionEntity(GameLevel level, int node, BoundingBox bounds, BaseEntity entity)
        {
            ForEachLeaf(level, node, box => box.Intersects(bounds), leaf => leaf.entities.Add(entity));
        }

        public static void ParseStaticModels(GameLevel level, int node, StaticModelInstance model)
        {
            AddCollisionEntity(level, node, model.bounds, model);
        }

        public static void ParseDoors(GameLevel level, List<BaseDoor> doors)
        {
            foreach (BaseDoor door in doors)
                AddCollisionEntity(level, 0, door.GetBoundingBox(0), door);
        }

        public static void ParseBrushes(GameLevel level, int node, BaseMesh mesh, BoundingBox bounds)
        {
            ForEachLeaf(level, node, box => box.Intersects(bounds), leaf => leaf.meshes.Add(mesh));
        }

        public static void ParseLights(GameLevel level, GameMgr.LightEntity[] lights)
        {
            foreach (GameMgr.LightEntity light in lights)
            {
                BoundingSphere reach = new BoundingSphere(light.position, light.falloff);
                bool everywhere = light.type == LightType.Directional;
                ForEachLeaf(level, 0, box => everywhere || box.Intersects(reach), leaf => leaf.lights.Add(light));
            }
        }

        /// <summary>
        /// A platform in the leaves the bounds touch whose box touches them.
        /// </summary>
        public static BaseModel CheckPlatform(bool enemy, GameLevel level, BoundingBox bounds)
        {
            BaseModel platform = null;
            ForEachLeaf(level, 0, box => box.Intersects(bounds), leaf =>
            {
                foreach (BaseEntity entity in leaf.entities)
                {
                    BaseModel model = entity as BaseModel;
                    if (platform == null && model != null && model.GetModelType() == BaseModel.ModelType.Platform && model.GetBoundingBox(0).Intersects(bounds))
                        platform = model;
                }
            });
            return platform;
        }

        /// <summary>
        /// A solid box: six outward faces.
        /// </summary>
        public static Level.CollisionModel CreateCollisionModel(BoundingBox bounds)
        {
            Vector3[] corners = bounds.GetCorners();
            Level.CollisionModel model = new Level.CollisionModel();
            model.enabled = true;
            model.bounds = bounds;
            model.planes = new Level.CollisionPlane[6];
            for (int i = 0; i < 6; i++)
            {
                Level.CollisionPlane face = new Level.CollisionPlane();
                face.vertices = new Vector3[4];
                for (int j = 0; j < 4; j++)
                    face.vertices[j] = corners[boxFaces[i][j]];
                face.plane = new Plane(boxNormals[i], Vector3.Dot(boxNormals[i], face.vertices[0]));
                face.bounds = BoundingBox.CreateFromPoints(face.vertices);
                face.rectangle = true;
                model.planes[i] = face;
            }
            return model;
        }
        #endregion

        #region geometry
        public static float SignedDistanceTo(Plane plane, Vector3 point)
        {
            return plane.DotCoordinate(point);
        }

        static float Distance(Level.CollisionPlane plane, Vector3 point)
        {
            return Vector3.Dot(plane.plane.Normal, point) - plane.plane.D;
        }

        // the point, taken onto the plane, lies within the polygon (either winding)
        static bool InsidePolygon(Level.CollisionPlane plane, Vector3 point)
        {
            Vector3[] v = plane.vertices;
            float side = 0;
            for (int i = 0; i < v.Length; i++)
            {
                float s = Vector3.Dot(Vector3.Cross(v[(i + 1) % v.Length] - v[i], point - v[i]), plane.plane.Normal);
                if (s * side < 0)
                    return false;
                if (s != 0)
                    side = s;
            }
            return true;
        }

        static Vector3 ClosestPoint(Level.CollisionPlane plane, Vector3 point)
        {
            Vector3 onPlane = point - Distance(plane, point) * plane.plane.Normal;
            if (InsidePolygon(plane, onPlane))
                return onPlane;
            Vector3[] v = plane.vertices;
            Vector3 closest = v[0];
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 c = CheckPointLine(v[i], v[(i + 1) % v.Length], point);
                if (Vector3.DistanceSquared(c, point) < Vector3.DistanceSquared(closest, point))
                    closest = c;
            }
            return closest;
        }

        /// <summary>
        /// The point of the segment from begin to end nearest to position.
        /// </summary>
        public static Vector3 CheckPointLine(Vector3 begin, Vector3 end, Vector3 position)
        {
            Vector3 line = end - begin;
            float t = MathHelper.Clamp(Vector3.Dot(position - begin, line) / line.LengthSquared(), 0, 1);
            return begin + t * line;
        }

        public static Vector2 CheckPointLine(Vector2 begin, Vector2 end, Vector2 position)
        {
            Vector2 line = end - begin;
            float t = MathHelper.Clamp(Vector2.Dot(position - begin, line) / line.LengthSquared(), 0, 1);
            return begin + t * line;
        }

        /// <summary>
        /// The point of the line through a and b nearest to point.
        /// </summary>
        public static Vector3 LinePointDistance(Vector3 a, Vector3 b, Vector3 point)
        {
            Vector3 line = Vector3.Normalize(b - a);
            return a + Vector3.Dot(point - a, line) * line;
        }

        /// <summary>
        /// The angle (radians) between the cone's axis and the way to point; closest is the point of the axis nearest to it.
        /// </summary>
        public static float PointInCone(Ray cone, Vector3 point, out Vector3 closest)
        {
            Vector3 axis = Vector3.Normalize(cone.Direction);
            Vector3 toPoint = point - cone.Position;
            closest = cone.Position + Vector3.Dot(toPoint, axis) * axis;
            return (float)Math.Acos(MathHelper.Clamp(Vector3.Dot(Vector3.Normalize(toPoint), axis), -1, 1));
        }

        static bool LowestRoot(float a, float b, float c, float maxRoot, out float root)
        {
            root = 0;
            float determinant = b * b - 4 * a * c;
            if (determinant < 0)
                return false;
            float sqrtD = (float)Math.Sqrt(determinant);
            float r1 = (-b - sqrtD) / (2 * a);
            float r2 = (-b + sqrtD) / (2 * a);
            if (r1 > r2)
            {
                float temp = r1;
                r1 = r2;
                r2 = temp;
            }
            if (r1 > 0 && r1 < maxRoot)
                root = r1;
            else if (r2 > 0 && r2 < maxRoot)
                root = r2;
            else
                return false;
            return true;
        }

        /// <summary>
        /// Sweeps a sphere from basePoint along velocity against the polygon of the plane (Fauerby, "Improved
        /// Collision detection and Response"). t: the fraction of velocity to beat, on a hit the fraction to the contact.
        /// </summary>
        static bool Sweep(Vector3 basePoint, Vector3 velocity, float radius, Level.CollisionPlane plane, ref float t, out Vector3 point)
        {
            point = Vector3.Zero;
            Vector3 normal = plane.plane.Normal;
            float distance = Distance(plane, basePoint);
            float normalDotVelocity = Vector3.Dot(normal, velocity);
            if (normalDotVelocity > 0)
                return false;       // moving away from the front
            float t0 = 0;
            bool embedded = normalDotVelocity == 0;
            if (embedded)
            {
                if (Math.Abs(distance) >= radius)
                    return false;
            }
            else
            {
                t0 = (radius - distance) / normalDotVelocity;
                float t1 = (-radius - distance) / normalDotVelocity;
                if (t0 > 1 || t1 < 0)
                    return false;
                t0 = MathHelper.Clamp(t0, 0, 1);
            }

            Vector3 contact = embedded ? basePoint - distance * normal : basePoint - radius * normal + t0 * velocity;
            if (InsidePolygon(plane, contact))
            {
                if (t0 >= t)
                    return false;
                t = t0;
                point = contact;
                return true;
            }

            bool found = false;
            float velocitySquared = velocity.LengthSquared();
            Vector3[] v = plane.vertices;
            for (int i = 0; i < v.Length; i++)
            {
                float root;
                if (LowestRoot(velocitySquared, 2 * Vector3.Dot(velocity, basePoint - v[i]), (v[i] - basePoint).LengthSquared() - radius * radius, t, out root))
                {
                    t = root;
                    point = v[i];
                    found = true;
                }

                Vector3 edge = v[(i + 1) % v.Length] - v[i];
                Vector3 baseToVertex = v[i] - basePoint;
                float edgeSquared = edge.LengthSquared();
                float edgeDotVelocity = Vector3.Dot(edge, velocity);
                float edgeDotBaseToVertex = Vector3.Dot(edge, baseToVertex);
                if (LowestRoot(edgeSquared * -velocitySquared + edgeDotVelocity * edgeDotVelocity,
                    edgeSquared * 2 * Vector3.Dot(velocity, baseToVertex) - 2 * edgeDotVelocity * edgeDotBaseToVertex,
                    edgeSquared * (radius * radius - baseToVertex.LengthSquared()) + edgeDotBaseToVertex * edgeDotBaseToVertex, t, out root))
                {
                    float f = (edgeDotVelocity * root - edgeDotBaseToVertex) / edgeSquared;
                    if (f >= 0 && f <= 1)
                    {
                        t = root;
                        point = v[i] + f * edge;
                        found = true;
                    }
                }
            }
            return found;
        }

        // the packet's sphere (scaled by scale to level units) against one polygon
        static void Collide(float scale, Level.CollisionPlane plane, CollisionPacket cp)
        {
            float t = 1;
            Vector3 point;
            if (!Sweep(cp.basePoint * scale, cp.velocity * scale, scale, plane, ref t, out point))
                return;
            float distance = t * cp.velocity.Length();
            if (cp.foundCollision && distance >= cp.nearestDistance)
                return;
            cp.foundCollision = true;
            cp.nearestDistance = distance;
            cp.intersectionPoint = point / scale;
            cp.intersectPlane = new Plane(plane.plane.Normal, -plane.plane.D / scale);
        }

        static CollisionType TypeOf(Level.CollisionModel model)
        {
            if (model == null)
                return CollisionType.None;
            return model.owner == null ? CollisionType.Wall : CollisionType.Object;
        }
        #endregion

        #region moving spheres
        /// <summary>
        /// Moves the packet's sphere against the level models within bounds; the player (not an enemy) also against the enemies.
        /// </summary>
        public static void checkCollision(bool enemy, GameMgr gameMgr, GameLevel level, Capsule capsule, BoundingSphere bounds, CollisionPacket cp)
        {
            int count = 0;
            foreach (Level.CollisionModel model in GetModels(level, box => box.Intersects(bounds)))
            {
                foreach (Level.CollisionPlane plane in model.planes)
                    Collide(capsule.Radius, plane, cp);
                count += model.planes.Length;
            }
            intersectCount = count;
            if (!enemy)
                gameMgr.EnemyManager.CheckEnemyCollision(capsule, bounds, cp);
        }

        /// <summary>
        /// Moves the packet's sphere against the box of a character.
        /// </summary>
        public static void checkCollision(Capsule capsule, BoundingSphere bounds, CollisionModel model, CollisionPacket cp)
        {
            BoundingBox box = model.GetBoundingBox();
            if (!bounds.Intersects(box))
                return;
            foreach (Level.CollisionPlane plane in CreateCollisionModel(box).planes)
                Collide(capsule.Radius, plane, cp);
        }

        /// <summary>
        /// The first model the capsule's sphere meets going along its spine.
        /// </summary>
        public static CollisionType GetIntersect(BoundingBox bounding, Capsule capsule, GameLevel level, out Level.CollisionModel hitModel)
        {
            hitModel = null;
            float t = 1;
            Vector3 point;
            foreach (Level.CollisionModel model in GetModels(level, box => box.Intersects(bounding)))
                foreach (Level.CollisionPlane plane in model.planes)
                    if (Sweep(capsule.Spine.Position, capsule.Spine.Direction, capsule.Radius, plane, ref t, out point))
                        hitModel = model;
            return TypeOf(hitModel);
        }

        /// <summary>
        /// The model nearest to the sphere's center among those it touches.
        /// </summary>
        public static CollisionType GetSphereIntersect(BoundingSphere sphere, GameLevel level, out Level.CollisionModel targetBox)
        {
            targetBox = null;
            float nearest = sphere.Radius * sphere.Radius;
            foreach (Level.CollisionModel model in GetModels(level, box => box.Intersects(sphere)))
                foreach (Level.CollisionPlane plane in model.planes)
                {
                    float d = Vector3.DistanceSquared(ClosestPoint(plane, sphere.Center), sphere.Center);
                    if (d <= nearest)
                    {
                        nearest = d;
                        targetBox = model;
                    }
                }
            return TypeOf(targetBox);
        }
        #endregion

        #region rays
        // the nearest polygon the ray enters from the front
        static Level.CollisionModel RayIntersect(Ray ray, GameLevel level, out Vector3 hit, out Level.CollisionPlane hitPlane)
        {
            hit = Vector3.Zero;
            hitPlane = null;
            Level.CollisionModel hitModel = null;
            float nearest = float.MaxValue;
            int count = 0;
            foreach (Level.CollisionModel model in GetModels(level, box => ray.Intersects(box) != null))
            {
                count += model.planes.Length;
                foreach (Level.CollisionPlane plane in model.planes)
                {
                    float facing = Vector3.Dot(plane.plane.Normal, ray.Direction);
                    if (facing >= 0)
                        continue;
                    float t = -Distance(plane, ray.Position) / facing;
                    Vector3 point = ray.Position + t * ray.Direction;
                    if (t < 0 || t >= nearest || !InsidePolygon(plane, point))
                        continue;
                    nearest = t;
                    hit = point;
                    hitPlane = plane;
                    hitModel = model;
                }
            }
            intersectCount = count;
            return hitModel;
        }

        /// <summary>
        /// The nearest model the ray hits: Wall for the level, Object for one an entity owns.
        /// </summary>
        public static CollisionType GetIntersect(Ray ray, GameLevel level, out Vector3 hit, out Level.CollisionPlane plane, out Level.CollisionModel model)
        {
            model = RayIntersect(ray, level, out hit, out plane);
            return TypeOf(model);
        }

        public static CollisionType GetIntersect(Ray ray, GameLevel level, out Vector3 hit, out float distance, out Level.CollisionPlane plane)
        {
            Level.CollisionModel model = RayIntersect(ray, level, out hit, out plane);
            distance = model == null ? 0 : Vector3.Distance(ray.Position, hit);
            return TypeOf(model);
        }

        public static bool GetIntersect(Ray ray, GameLevel level, out Vector3 hit)
        {
            Level.CollisionPlane plane;
            return RayIntersect(ray, level, out hit, out plane) != null;
        }

        public static bool GetIntersect(Ray ray, GameLevel level, out Vector3 hit, out float distance)
        {
            Level.CollisionPlane plane;
            bool found = RayIntersect(ray, level, out hit, out plane) != null;
            distance = found ? Vector3.Distance(ray.Position, hit) : 0;
            return found;
        }

        /// <summary>
        /// The nearest surface the ray hits, whatever owns it (Wall), for walking and falling.
        /// </summary>
        public static CollisionType GetLevelIntersect(Ray ray, GameLevel level, out Vector3 hit, out Level.CollisionPlane plane, out Level.CollisionModel model)
        {
            model = RayIntersect(ray, level, out hit, out plane);
            return model == null ? CollisionType.None : CollisionType.Wall;
        }
        #endregion

        #region area attacks
        const float ConeAngle = 0.5235988f;     // the blast spreads up to 30 degrees around the shot direction

        static void Damage(WeaponBase weapon, Level.CollisionModel model, Vector3 start)
        {
            WeaponShotgun shotgun = weapon as WeaponShotgun;
            if (shotgun != null)
                shotgun.Damage(model, start);
        }

        /// <summary>
        /// Damages the owned models (props) whose center lies in the triangle (on the ground plane).
        /// </summary>
        public static CollisionType GetTriangleIntersect(BoundingSphere bounding, Vector3[] points, GameLevel level, WeaponBase weapon)
        {
            CollisionType result = CollisionType.None;
            foreach (Level.CollisionModel model in GetModels(level, box => box.Intersects(bounding)))
            {
                Vector3 center = (model.bounds.Min + model.bounds.Max) / 2;
                center.Y = 0;
                float s0 = Vector3.Cross(points[1] - points[0], center - points[0]).Y;
                float s1 = Vector3.Cross(points[2] - points[1], center - points[1]).Y;
                float s2 = Vector3.Cross(points[0] - points[2], center - points[2]).Y;
                bool inside = (s0 >= 0 && s1 >= 0 && s2 >= 0) || (s0 <= 0 && s1 <= 0 && s2 <= 0);
                if (model.owner != null && inside)
                {
                    Damage(weapon, model, points[0]);
                    result = CollisionType.Object;
                }
            }
            return result;
        }

        /// <summary>
        /// Damages the owned models (props) within the sphere whose center lies in the cone from start along direction.
        /// </summary>
        public static CollisionType GetConeIntersect(BoundingSphere bounding, Vector3 start, Vector3 direction, GameLevel level, WeaponBase weapon)
        {
            CollisionType result = CollisionType.None;
            Vector3 closest;
            foreach (Level.CollisionModel model in GetModels(level, box => box.Intersects(bounding)))
            {
                Vector3 center = (model.bounds.Min + model.bounds.Max) / 2;
                if (model.owner != null && bounding.Contains(center) != ContainmentType.Disjoint && PointInCone(new Ray(start, direction), center, out closest) < ConeAngle)
                {
                    Damage(weapon, model, start);
                    result = CollisionType.Object;
                }
            }
            return result;
        }
        #endregion
    }
}
