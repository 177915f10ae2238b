using System;

namespace Abducted
{
    /// <summary>
    /// The spare ammo a player carries for a kind of weapon (rifle cartridges, crossbow bolts).
    /// Each upgrade adds the base capacity again.
    /// </summary>
    class WeaponAmmo
    {
        public enum AmmoTypes
        {
            Cartridge,
            Bolt
        }

        public int Ammo;
        public int Upgrades;
        public int MaxUpgrades;

        int maxAmmo;

        public int MaxAmmo
        {
            get { return maxAmmo * (1 + Upgrades); }
        }

        public bool HasMaxAmmo
        {
            get { return Ammo >= MaxAmmo; }
        }

        public void SetAmmo(int ammo, int maxAmmo, int maxUpgrades)
        {
            this.Ammo = ammo;
            this.maxAmmo = maxAmmo;
            this.MaxUpgrades = maxUpgrades;
        }

        /// <summary>
        /// Adds picked up or bought ammo up to the capacity; false when already full.
        /// </summary>
        public bool AddAmmo(int value)
        {
            if (HasMaxAmmo)
                return false;
            Ammo = Math.Min(Ammo + value, MaxAmmo);
            return true;
        }

        /// <summary>
        /// Takes one round out to load the weapon; false when there is none.
        /// </summary>
        public bool GetAmmo()
        {
            if (Ammo <= 0)
                return false;
            Ammo--;
            return true;
        }
    }
}
