namespace GeometricIntersection
{
    /// <summary>
    /// Named by WeaponBase's `using Physics = GeometricIntersection.Physics;`; nothing of it is used.
    /// </summary>
    public static class Physics
    {
    }
}
