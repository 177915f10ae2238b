namespace Abducted
{
    /// <summary>
    /// The root of every game entity: what the collision routines hold in the level's leaves.
    /// </summary>
    class CollisionEntity
    {
    }
}
