using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GunGamePlus.Config
{
    /// <summary>
    /// The game's weapons as the mode sees them: the preset ladder, the progressive categories,
    /// the kinds of item, and the loaded prefab for each weapon name.
    /// </summary>
    public static class WeaponPool
    {
        /// <summary>
        /// Eight categories in ladder order; the last is the melee finale. Non-lethal entries are
        /// listed with their category but never become primaries.
        /// </summary>
        public static WeaponCategoryInfo[] ProgressiveCategories { get; } =
        {
            new WeaponCategoryInfo("Pistols", "#A0A0A0", new[] { "Pistol", "Revolver", "MachinePistol", "Taser" }),
            new WeaponCategoryInfo("SMGs", "#4FC3F7", new[] { "SMG", "CompactSMG" }),
            new WeaponCategoryInfo("Shotguns", "#FFB74D", new[] { "Shotgun", "DoubleBarrel" }),
            new WeaponCategoryInfo("Rifles", "#81C784", new[] { "AssaultRifle", "BurstRifle", "BattleRifle" }),
            new WeaponCategoryInfo("Snipers", "#BA68C8", new[] { "SniperRifle", "HuntingRifle" }),
            new WeaponCategoryInfo("Heavy", "#E57373", new[] { "LMG", "Minigun" }),
            new WeaponCategoryInfo("Explosives", "#FF7043", new[] { "RocketLauncher", "GrenadeLauncher", "Grenade", "ProximityMine", "Claymore", "Flashbang" }),
            new WeaponCategoryInfo("Melee", "#FFD700", new[] { "Knife" }),
        };

        /// <summary>Off-hand items that deal no damage.</summary>
        public static string[] NonLethalOffhands { get; } = { "Taser", "Flashbang" };

        /// <summary>The preset ladder: every lethal category weapon, in category order.</summary>
        public static string[] DefaultProgression { get; } =
            ProgressiveCategories.SelectMany(c => c.Weapons).Where(w => !NonLethalOffhands.Contains(w)).ToArray();

        private static readonly string[] OneHanded = { "Pistol", "Revolver", "MachinePistol", "CompactSMG", "Knife", "Taser", "Grenade", "Flashbang" };
        private static readonly string[] Throwables = { "Grenade", "Flashbang" };
        private static readonly string[] Placeables = { "ProximityMine", "Claymore" };

        private static readonly System.Random Rng = new System.Random();
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        public static bool IsNonLethal(string weaponName) => NonLethalOffhands.Contains(weaponName);
        public static bool IsOneHanded(string weaponName) => OneHanded.Contains(weaponName);
        public static bool IsThrowable(string weaponName) => Throwables.Contains(weaponName);
        public static bool IsPlaceable(string weaponName) => Placeables.Contains(weaponName);

        /// <summary>The prefab name of a spawned copy: without Unity's "(Clone)" and surrounding spaces.</summary>
        public static string CleanWeaponName(string name)
        {
            return (name ?? string.Empty).Replace("(Clone)", string.Empty).Trim();
        }

        public static string GetCategoryNameForWeapon(string weaponName)
        {
            WeaponCategoryInfo category = ProgressiveCategories.FirstOrDefault(c => c.Weapons.Contains(weaponName));
            return category != null ? category.Name : "Unknown";
        }

        public static string GetCategoryColorHex(string categoryName)
        {
            WeaponCategoryInfo category = ProgressiveCategories.FirstOrDefault(c => c.Name == categoryName);
            return category != null ? category.ColorHex : "#FFFFFF";
        }

        public static string GetRandomNonLethalOffhand()
        {
            return NonLethalOffhands[Rng.Next(NonLethalOffhands.Length)];
        }

        /// <summary>
        /// Caches the loaded weapon prefabs by name. Spawned copies carry "(Clone)" in their name,
        /// so only the prefabs themselves match a weapon name.
        /// </summary>
        public static void RefreshWeaponPrefabs(bool force)
        {
            if (Prefabs.Count > 0 && !force) return;
            Prefabs.Clear();
            foreach (Weapon weapon in Resources.FindObjectsOfTypeAll<Weapon>())
            {
                string name = weapon.gameObject.name;
                if (DefaultProgression.Contains(name) || NonLethalOffhands.Contains(name))
                    Prefabs[name] = weapon.gameObject;
            }
        }

        /// <summary>A miss, or a prefab that has been unloaded, refreshes the cache once.</summary>
        public static bool TryGetPrefab(string weaponName, out GameObject prefab)
        {
            if (!Prefabs.TryGetValue(weaponName ?? string.Empty, out prefab) || prefab == null)
            {
                RefreshWeaponPrefabs(true);
                Prefabs.TryGetValue(weaponName ?? string.Empty, out prefab);
            }
            return prefab != null;
        }
    }

    public enum WeaponSelectionMode { Preset, Random, Progressive }

    public enum SuicidePenaltyMode { KeepTier, Demote }
}
