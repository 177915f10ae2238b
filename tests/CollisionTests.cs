/*
 * Checks the collision routines on levels built in memory from axis-aligned boxes. `LevelOf` puts
 * all models into a single leaf large enough to hold every test box. `checkCollision` is run twice
 * on a sphere moving in radius units: once to find where it meets a floor, and again to check that
 * the slide along the floor is free. `GetIntersect` is checked for a ray, which must report the
 * nearest enabled model and its kind.
 */
using BSPLoader;
using GeometricIntersection;
using Microsoft.Xna.Framework;
using Xunit;

namespace Abducted.Tests
{
    public class CollisionTests
    {
        // a level of one leaf holding the models
        static GameLevel LevelOf(params Level.CollisionModel[] models)
        {
            // The node spans ±1000 on every axis, so every box used by these tests falls inside
            // it.
            GameLevel level = new GameLevel(null);
            Level.Node leaf = new Level.Node { type = Level.Node.Type.Leaf, bounds = new BoundingBox(new Vector3(-1000), new Vector3(1000)) };
            level.Nodes = new[] { new GameNode(leaf) };
            CollisionRoutines.ParseCollisionModels(level, models);
            return level;
        }

        [Fact]
        public void SphereStopsAtFloorThenSlidesAlongIt()
        {
            // The floor's top face is the plane y = 0.
            GameLevel level = LevelOf(CollisionRoutines.CreateCollisionModel(new BoundingBox(new Vector3(-500, -100, -500), new Vector3(500, 0, 500))));
            Capsule capsule = new Capsule { Radius = 20 };
            BoundingSphere bounds = new BoundingSphere(new Vector3(50, 10, 0), 100);

            // radius 20 from (0, 40, 0) by (100, -60, 0), in units of the radius
            CollisionRoutines.CollisionPacket cp = new CollisionRoutines.CollisionPacket { basePoint = new Vector3(0, 2, 0), velocity = new Vector3(5, -3, 0) };
            // The sphere starts at height 2 and must fall 1 to touch the floor, which takes a
            // third of the move (dy −3 to −1). So it touches at x = 5 × 1/3 = 5/3, on the plane y
            // = 0.
            CollisionRoutines.checkCollision(true, null, level, capsule, bounds, cp);
            Assert.True(cp.foundCollision);
            Assert.Equal(Vector3.Up, cp.intersectPlane.Normal);
            Assert.Equal(5 / 3f, cp.intersectionPoint.X, 3);
            Assert.Equal(0, cp.intersectionPoint.Y, 3);
            // The stop point backs off 0.005 short of the contact distance along the move, leaving
            // the sphere centre about one radius (1) above the floor.
            Vector3 stop = cp.basePoint + Vector3.Normalize(cp.velocity) * (cp.nearestDistance - 0.005f);
            Assert.Equal(1, stop.Y, 2);

            // the rest of the move taken onto the floor goes on without touching it again
            Vector3 destination = cp.basePoint + cp.velocity;
            // The destination (5, −1, 0) is 1 below the plane, so projecting it gives (5, 0, 0).
            // Subtracting the contact point (5/3, 0, 0) leaves a slide of (10/3, 0, 0).
            Vector3 slide = destination - CollisionRoutines.SignedDistanceTo(cp.intersectPlane, destination) * cp.intersectPlane.Normal - cp.intersectionPoint;
            cp.basePoint = stop;
            cp.velocity = slide;
            // The flag is cleared so that the second check's result alone is what the assertion
            // reads.
            cp.foundCollision = false;
            CollisionRoutines.checkCollision(true, null, level, capsule, bounds, cp);
            Assert.False(cp.foundCollision);
            // stop.X ≈ 5/3 plus the slide's 10/3 puts the sphere at x = 5, the x of the original
            // destination.
            Assert.Equal(5, (stop + slide).X, 2);
        }

        [Fact]
        public void RayHitsNearestEnabledPlane()
        {
            // Both boxes are 100 units tall and deep and lie across the +X axis, one starting at x
            // = 200 and one at x = 100.
            Level.CollisionModel far = CollisionRoutines.CreateCollisionModel(new BoundingBox(new Vector3(200, -50, -50), new Vector3(210, 50, 50)));
            Level.CollisionModel near = CollisionRoutines.CreateCollisionModel(new BoundingBox(new Vector3(100, -50, -50), new Vector3(110, 50, 50)));
            near.owner = "door";
            GameLevel level = LevelOf(far, near);
            Vector3 hit;
            Level.CollisionPlane plane;
            Level.CollisionModel model;

            // The nearer box has an owner and is reported as Object. The hit lies on its x = 100
            // face, whose normal points back along −X toward the ray.
            Assert.Equal(CollisionRoutines.CollisionType.Object, CollisionRoutines.GetIntersect(new Ray(Vector3.Zero, Vector3.Right), level, out hit, out plane, out model));
            Assert.Same(near, model);
            Assert.Equal(new Vector3(100, 0, 0), hit);
            Assert.Equal(Vector3.Left, plane.plane.Normal);

            // A disabled model is skipped, so the ray reaches the ownerless far box, which is
            // reported as Wall at x = 200.
            near.enabled = false;
            Assert.Equal(CollisionRoutines.CollisionType.Wall, CollisionRoutines.GetIntersect(new Ray(Vector3.Zero, Vector3.Right), level, out hit, out plane, out model));
            Assert.Same(far, model);
            Assert.Equal(new Vector3(200, 0, 0), hit);
        }
    }
}
