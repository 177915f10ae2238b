namespace Abducted
{
    /// <summary>
    /// Matrices a view weapon keeps in its draw info (WeaponBase.world): muzzle flare, flare trail, flare scale, and the gun in slot 3.
    /// Gun_3 is their count, the size PlayerModel asks DrawInfo for.
    /// </summary>
    enum BoneIndex
    {
        Gun_3 = 4
    }
}
