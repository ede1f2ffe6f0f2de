/*
 * Binds the mod's BepInEx settings and exposes them as static entries, with the weapon ladder
 * stored as 80 paired primary and secondary name slots plus a parallel array of cached category
 * names. Initialize must run before anything else reads these entries. It binds every entry, hooks
 * SettingChanged on WeaponMode and RandomModeSecondaryChance so that changing either rebuilds the
 * ladder, and rebuilds once at startup in Random or Progressive mode. The tier getters clamp the
 * index and resolve names to prefabs, categories and colours through WeaponPool. Both ladder
 * builders overwrite all 80 slots in place and then, on a server, re-equip every player at their
 * current tier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GunGamePlus.Config
{
    public static class GunGameConfig
    {
        /// <summary>
        /// Fixed length of all three ladder arrays and the upper bound of KillsToWin; the builders
        /// fill every slot even when fewer tiers are in play.
        /// </summary>
        public const int MaxWeaponSlots = 80;

        // 1. General Settings
        public static ConfigEntry<bool> Enabled { get; private set; }
        /// <summary>
        /// Also serves as the active tier count through GetActiveTierCount, so a round lasts one
        /// tier per kill, within 1..80.
        /// </summary>
        public static ConfigEntry<int> KillsToWin { get; private set; }
        public static ConfigEntry<float> RespawnDelay { get; private set; }
        public static ConfigEntry<float> SpawnIFramesDuration { get; private set; }
        public static ConfigEntry<bool> UnlimitedAmmo { get; private set; }
        public static ConfigEntry<WeaponSelectionMode> WeaponMode { get; private set; }
        public static ConfigEntry<float> RandomModeSecondaryChance { get; private set; }
        public static ConfigEntry<SuicidePenaltyMode> SuicidePenalty { get; private set; }

        /// <summary>
        /// Both properties read false until Initialize has bound WeaponMode, so early callers see
        /// neither mode instead of a null reference.
        /// </summary>
        public static bool IsRandomMode => WeaponMode != null && WeaponMode.Value == WeaponSelectionMode.Random;
        public static bool IsProgressiveMode => WeaponMode != null && WeaponMode.Value == WeaponSelectionMode.Progressive;

        // 2. Dynamic Weapon Ladder Settings
        public static ConfigEntry<string>[] PrimaryWeaponSlots { get; private set; }
        public static ConfigEntry<string>[] SecondaryWeaponSlots { get; private set; }
        /// <summary>
        /// Indexed like PrimaryWeaponSlots but not bound to the config file; Initialize rebuilds it
        /// from the bound primary names, while the progressive builder stores the category each
        /// tier was allocated to.
        /// </summary>
        public static string[] TierCategoryNames { get; private set; } = new string[MaxWeaponSlots];

        // 4. Debug & Testing Controls
        public static ConfigEntry<bool> EnableDebugKeys { get; private set; }
        public static ConfigEntry<KeyboardShortcut> DebugNextTierShortcut { get; private set; }
        public static ConfigEntry<KeyboardShortcut> DebugPrevTierShortcut { get; private set; }
        public static ConfigEntry<KeyboardShortcut> DebugKillShortcut { get; private set; }
        public static ConfigEntry<KeyboardShortcut> DebugRandomizeShortcut { get; private set; }

        public static void Initialize(ConfigFile config)
        {
            // --- 1. General ---
            Enabled = config.Bind("1. General", "Enabled", true, "Enable or disable the Gun Game Plus game mode.");

            KillsToWin = config.Bind("1. General", "KillsToWin", 20,
                new ConfigDescription("Number of kills required to win the round.", new AcceptableValueRange<int>(1, MaxWeaponSlots)));

            RespawnDelay = config.Bind("1. General", "RespawnDelay", 1.5f,
                new ConfigDescription("Delay in seconds before a killed player respawns.", new AcceptableValueRange<float>(0.2f, 10.0f)));

            SpawnIFramesDuration = config.Bind("1. General", "SpawnIFramesDuration", 1.5f,
                new ConfigDescription("Duration in seconds of invulnerability (I-frames) granted to players upon respawning (0 to disable).", new AcceptableValueRange<float>(0f, 10.0f)));

            UnlimitedAmmo = config.Bind("1. General", "UnlimitedAmmo", true,
                "Ensures guns never run out of ammo (automatically refills ammo when empty).");

            WeaponMode = config.Bind("1. General", "WeaponMode", WeaponSelectionMode.Preset,
                "Weapon selection mode for the match:\nPreset: Uses predefined weapon progression.\nRandom: Shuffles the weapon ladder at match start.\nProgressive: Distributes rounds evenly across 8 archetypes ending in a Melee finale.");

            RandomModeSecondaryChance = config.Bind("1. General", "RandomModeSecondaryChance", 20f,
                new ConfigDescription("Percentage chance (0-100%) to equip a secondary weapon (50% chance for dual-wielding the same weapon, 50% chance for a random non-lethal utility) when assigned a one-handed primary in Random or Progressive mode.", new AcceptableValueRange<float>(0f, 100f)));

            SuicidePenalty = config.Bind("1. General", "SuicidePenalty", SuicidePenaltyMode.KeepTier,
                "Whether killing yourself demotes you to the previous weapon tier or keeps your current tier.");

            // --- 2 & 3. Weapon Ladders ---
            List<string> lethalOptions = new List<string> { "None" };
            // The primary list is "None" plus the default progression, and AcceptableValueList
            // limits the bound primary values to that set.
            lethalOptions.AddRange(WeaponPool.DefaultProgression);
            var primaryAcceptableList = new AcceptableValueList<string>(lethalOptions.ToArray());

            List<string> allOptions = new List<string> { "None" };
            allOptions.AddRange(WeaponPool.DefaultProgression);
            // Offhands are appended only when absent, so the secondary list has no repeated
            // entries.
            foreach (string offhand in WeaponPool.NonLethalOffhands)
            {
                if (!allOptions.Contains(offhand))
                {
                    allOptions.Add(offhand);
                }
            }
            var secondaryAcceptableList = new AcceptableValueList<string>(allOptions.ToArray());

            // The arrays are replaced on every Initialize call, so entries bound by an earlier
            // call are no longer reachable through these properties.
            PrimaryWeaponSlots = new ConfigEntry<string>[MaxWeaponSlots];
            SecondaryWeaponSlots = new ConfigEntry<string>[MaxWeaponSlots];
            TierCategoryNames = new string[MaxWeaponSlots];

            for (int i = 0; i < MaxWeaponSlots; i++)
            {
                int tierNum = i + 1;
                // Defaults wrap with modulo once tiers pass the end of the progression; with 30
                // entries, Tier_31 (i = 30) defaults to entry 0 again.
                string defaultWeapon = i < WeaponPool.DefaultProgression.Length ? WeaponPool.DefaultProgression[i] : WeaponPool.DefaultProgression[i % WeaponPool.DefaultProgression.Length];

                // D2 padding produces keys Tier_01 through Tier_80.
                PrimaryWeaponSlots[i] = config.Bind("2. Weapon Ladder (Primary)", $"Tier_{tierNum:D2}", defaultWeapon,
                    new ConfigDescription($"Primary weapon assigned for Tier {tierNum}.", primaryAcceptableList));

                // Cached from the bound value. GetCategoryNameForTier returns this cached name
                // before it looks at the slot.
                TierCategoryNames[i] = WeaponPool.GetCategoryNameForWeapon(PrimaryWeaponSlots[i].Value);
            }

            for (int i = 0; i < MaxWeaponSlots; i++)
            {
                int tierNum = i + 1;
                // "None" means no offhand; GetSecondaryWeaponPrefab returns null for it without a
                // lookup.
                SecondaryWeaponSlots[i] = config.Bind("3. Secondary (Dual Wield)", $"Tier_{tierNum:D2}_Secondary", "None",
                    new ConfigDescription($"Optional secondary weapon in left hand for Tier {tierNum}.", secondaryAcceptableList));
            }

            // --- 4. Debug Controls ---
            EnableDebugKeys = config.Bind("4. Debug & Testing", "EnableDebugKeys", false, "Enable debug key shortcuts (F6: Next Tier, F7: Prev Tier, F8: Suicide, F9: Randomize Ladder).");
            DebugNextTierShortcut = config.Bind("4. Debug & Testing", "DebugNextTierShortcut", new KeyboardShortcut(KeyCode.F6), "Keybind to simulate a kill and immediately advance to the next weapon tier (Great for solo testing).");
            DebugPrevTierShortcut = config.Bind("4. Debug & Testing", "DebugPrevTierShortcut", new KeyboardShortcut(KeyCode.F7), "Keybind to step back one weapon tier.");
            DebugKillShortcut = config.Bind("4. Debug & Testing", "DebugKillShortcut", new KeyboardShortcut(KeyCode.F8), "Keybind to suicide and test death/fast respawning.");
            DebugRandomizeShortcut = config.Bind("4. Debug & Testing", "DebugRandomizeShortcut", new KeyboardShortcut(KeyCode.F9), "Keybind to randomly reshuffle the weapon ladder on the fly.");

            // Switching to Progressive or Random rebuilds with a chat announcement; switching to
            // Preset does nothing, so the last generated weapons stay in the slots.
            WeaponMode.SettingChanged += (sender, args) =>
            {
                if (IsProgressiveMode) GenerateProgressiveLadder();
                else if (IsRandomMode) RandomizeLadder();
            };

            // A new chance rebuilds the whole ladder silently, reshuffling primaries as well, not
            // only the secondaries.
            RandomModeSecondaryChance.SettingChanged += (sender, args) =>
            {
                if (IsProgressiveMode) GenerateProgressiveLadder(false);
                else if (IsRandomMode) RandomizeLadder(false);
            };

            // In these modes the primary values bound above are overwritten at every startup, so a
            // hand-edited ladder is kept only in Preset mode.
            if (IsProgressiveMode)
            {
                GenerateProgressiveLadder(false);
            }
            else if (IsRandomMode)
            {
                RandomizeLadder(false);
            }
        }

        public static int GetActiveTierCount()
        {
            // Falls back to 20 before Initialize and clamps into 1..80.
            return Mathf.Clamp(KillsToWin != null ? KillsToWin.Value : 20, 1, MaxWeaponSlots);
        }

        public static string GetPrimaryWeaponName(int tierIndex)
        {
            // "Gun" is the fallback name before the slots exist; out-of-range indexes clamp to the
            // nearest end, so -1 reads slot 0 and 95 reads slot 79.
            if (PrimaryWeaponSlots == null || PrimaryWeaponSlots.Length == 0) return "Gun";
            int safeIndex = Mathf.Clamp(tierIndex, 0, PrimaryWeaponSlots.Length - 1);
            return PrimaryWeaponSlots[safeIndex]?.Value ?? "Gun";
        }

        public static string GetSecondaryWeaponName(int tierIndex)
        {
            if (SecondaryWeaponSlots == null || SecondaryWeaponSlots.Length == 0) return "None";
            int safeIndex = Mathf.Clamp(tierIndex, 0, SecondaryWeaponSlots.Length - 1);
            return SecondaryWeaponSlots[safeIndex]?.Value ?? "None";
        }

        public static GameObject GetPrimaryWeaponPrefab(int tierIndex)
        {
            // The lookup's success flag is ignored; the method returns whatever the out value
            // holds.
            WeaponPool.TryGetPrefab(GetPrimaryWeaponName(tierIndex), out GameObject prefab);
            return prefab;
        }

        public static GameObject GetSecondaryWeaponPrefab(int tierIndex)
        {
            string name = GetSecondaryWeaponName(tierIndex);
            // "None" and empty names skip the prefab lookup and return null.
            if (string.IsNullOrEmpty(name) || name == "None") return null;

            WeaponPool.TryGetPrefab(name, out GameObject prefab);
            return prefab;
        }

        public static string GetCategoryNameForTier(int tierIndex)
        {
            // The cached category wins; the name is derived from the primary weapon only when the
            // index is out of range or the cache entry is empty, and that fallback then clamps the
            // index.
            if (TierCategoryNames != null && tierIndex >= 0 && tierIndex < TierCategoryNames.Length && !string.IsNullOrEmpty(TierCategoryNames[tierIndex]))
            {
                return TierCategoryNames[tierIndex];
            }
            return WeaponPool.GetCategoryNameForWeapon(GetPrimaryWeaponName(tierIndex));
        }

        public static string GetCategoryColorHexForTier(int tierIndex)
        {
            return WeaponPool.GetCategoryColorHex(GetCategoryNameForTier(tierIndex));
        }

        public static string GetTierColorHex(int tierIndex, int totalTiers = 0)
        {
            // totalTiers is not read; the colour depends only on the tier's category.
            return GetCategoryColorHexForTier(tierIndex);
        }

        /// <summary>
        /// Splits the active tiers across ProgressiveCategories in their listed order: the last
        /// category gets exactly one tier, and the others share the rest evenly. Each leftover tier
        /// goes to a different randomly chosen category. With 20 tiers and 8 categories, 19 middle
        /// tiers over 7 categories give base 2 and remainder 5, so five categories get 3, two get
        /// 2, and the last gets 1 (15 + 4 + 1 = 20).
        /// </summary>
        public static void GenerateProgressiveLadder(bool announce = true)
        {
            // Does nothing before Initialize has bound the slots.
            if (PrimaryWeaponSlots == null || PrimaryWeaponSlots.Length == 0) return;

            int tiers = GetActiveTierCount();
            int numCats = WeaponPool.ProgressiveCategories.Length;

            int[] allocation = new int[numCats];
            var rng = new System.Random();

            // CONSTRAINT: Last category (Melee) gets exactly 1 round (index 15 if 16 tiers)
            allocation[numCats - 1] = 1;

            // With a single tier only the last category is allocated, so the ladder is that one
            // final weapon.
            if (tiers > 1)
            {
                int middleTiers = tiers - 1;
                int sharedCats = numCats - 1;
                int baseShare = middleTiers / sharedCats;
                int remainder = middleTiers % sharedCats;

                for (int i = 0; i < sharedCats; i++)
                {
                    allocation[i] = baseShare;
                }

                if (remainder > 0)
                {
                    // Shuffles the category indexes and gives one extra tier to the first
                    // remainder entries, so no category gets more than one extra.
                    List<int> candidates = Enumerable.Range(0, sharedCats).ToList();
                    for (int k = candidates.Count - 1; k > 0; k--)
                    {
                        int swapIdx = rng.Next(k + 1);
                        int val = candidates[k];
                        candidates[k] = candidates[swapIdx];
                        candidates[swapIdx] = val;
                    }

                    for (int i = 0; i < remainder; i++)
                    {
                        allocation[candidates[i]]++;
                    }
                }
            }

            // slotPos advances across categories in order, so each category fills a contiguous run
            // of tiers; the allocations sum to tiers, leaving slotPos equal to tiers after the
            // loop.
            int slotPos = 0;

            // Ensure TierCategoryNames is initialized
            if (TierCategoryNames == null || TierCategoryNames.Length < MaxWeaponSlots)
            {
                // Reallocating guarantees the indexed writes below stay in range.
                TierCategoryNames = new string[MaxWeaponSlots];
            }

            for (int catIdx = 0; catIdx < numCats; catIdx++)
            {
                int count = allocation[catIdx];
                // Categories with zero allocation are skipped; this happens when tiers - 1 is
                // smaller than the number of shared categories.
                if (count <= 0) continue;

                WeaponCategoryInfo cat = WeaponPool.ProgressiveCategories[catIdx];
                // Non-lethal weapons are filtered out, and each category's pool is shuffled
                // independently.
                List<string> catList = new List<string>(cat.Weapons.Where(w => !WeaponPool.IsNonLethal(w)));
                ShuffleList(catList, rng);

                for (int i = 0; i < count && slotPos < MaxWeaponSlots; slotPos++, i++)
                {
                    if (catList.Count == 0)
                    {
                        catList = new List<string>(cat.Weapons.Where(w => !WeaponPool.IsNonLethal(w)));
                        ShuffleList(catList, rng);
                    }

                    // Cycles through the shuffled pool and reshuffles on each wrap; with 2 weapons
                    // and 3 tiers, i = 0 and 1 take positions 0 and 1, and at i = 2 the index
                    // returns to 0 and triggers a reshuffle, so the third tier can repeat either
                    // weapon.
                    int indexInCat = i % catList.Count;
                    if (indexInCat == 0 && i > 0)
                    {
                        ShuffleList(catList, rng);
                    }

                    string primaryWeapon = catList[indexInCat];

                    PrimaryWeaponSlots[slotPos].Value = primaryWeapon;
                    TierCategoryNames[slotPos] = cat.Name;

                    float secondaryChance = RandomModeSecondaryChance != null ? RandomModeSecondaryChance.Value : 20f;
                    // Only one-handed primaries roll for a secondary. At 20, NextDouble() * 100 <
                    // 20 succeeds 20% of the time; a success then splits 50/50 between a copy of
                    // the primary for dual wielding and a random non-lethal offhand. Every other
                    // path writes "None", so no secondary from an earlier ladder survives.
                    if (secondaryChance > 0f && WeaponPool.IsOneHanded(primaryWeapon))
                    {
                        bool rollSuccessful = (rng.NextDouble() * 100.0 < secondaryChance);
                        if (rollSuccessful)
                        {
                            int pickHalf = rng.Next(100);
                            if (pickHalf < 50)
                            {
                                SecondaryWeaponSlots[slotPos].Value = primaryWeapon;
                            }
                            else
                            {
                                SecondaryWeaponSlots[slotPos].Value = WeaponPool.GetRandomNonLethalOffhand();
                            }
                        }
                        else
                        {
                            SecondaryWeaponSlots[slotPos].Value = "None";
                        }
                    }
                    else
                    {
                        SecondaryWeaponSlots[slotPos].Value = "None";
                    }
                }
            }

            // Slots past the active tiers repeat the generated ones cyclically; with 20 tiers,
            // slot 20 copies slot 0 and slot 45 copies slot 5.
            int numPopulated = Math.Max(1, tiers);
            for (; slotPos < MaxWeaponSlots; slotPos++)
            {
                PrimaryWeaponSlots[slotPos].Value = PrimaryWeaponSlots[slotPos % numPopulated].Value;
                SecondaryWeaponSlots[slotPos].Value = SecondaryWeaponSlots[slotPos % numPopulated].Value;
                TierCategoryNames[slotPos] = TierCategoryNames[slotPos % numPopulated];
            }

            GunGamePlugin.LogSource?.LogInfo($"[GunGamePlus] Progressive ladder generated across {tiers} tiers.");
            if (announce) Core.GunGameManager.BroadcastChatMessage($"<b><color=#FFD700>[Gun Game]</color></b> Mode set to <b><color=#00FF99>Progressive</color></b>! Categories distributed across tiers.");

            // Only the server re-issues weapons, using each player's current tier index, so live
            // players switch to the new ladder at once; null entries are skipped.
            if (FishNet.InstanceFinder.NetworkManager != null && FishNet.InstanceFinder.NetworkManager.IsServer)
            {
                foreach (var kvp in ClientInstance.playerInstances)
                {
                    if (kvp.Value == null) continue;
                    int tIdx = Core.GunGameManager.GetCurrentTierIndex(kvp.Key);
                    Core.GunGameWeaponManager.GiveWeaponTierToPlayer(kvp.Key, tIdx);
                }
            }
        }

        /// <summary>
        /// Shuffles the lethal default weapons once and fills all 80 slots by cycling through that
        /// order, so no weapon repeats before all have appeared; with 30 lethal weapons, slot 30
        /// takes pool entry 0 again. The category is derived from each weapon, and secondaries use
        /// the same roll as the progressive builder.
        /// </summary>
        public static void RandomizeLadder(bool announce = true)
        {
            if (PrimaryWeaponSlots == null || PrimaryWeaponSlots.Length == 0) return;

            List<string> lethalPool = new List<string>(WeaponPool.DefaultProgression.Where(w => !WeaponPool.IsNonLethal(w)));
            System.Random rng = new System.Random();
            ShuffleList(lethalPool, rng);

            if (TierCategoryNames == null || TierCategoryNames.Length < MaxWeaponSlots)
            {
                TierCategoryNames = new string[MaxWeaponSlots];
            }

            float secondaryChance = RandomModeSecondaryChance != null ? RandomModeSecondaryChance.Value : 20f;

            for (int i = 0; i < MaxWeaponSlots; i++)
            {
                string primary = i < lethalPool.Count ? lethalPool[i] : lethalPool[i % lethalPool.Count];
                PrimaryWeaponSlots[i].Value = primary;
                TierCategoryNames[i] = WeaponPool.GetCategoryNameForWeapon(primary);

                if (secondaryChance > 0f && WeaponPool.IsOneHanded(primary))
                {
                    bool success = (rng.NextDouble() * 100.0 < secondaryChance);
                    if (success)
                    {
                        int pickHalf = rng.Next(100);
                        if (pickHalf < 50)
                        {
                            SecondaryWeaponSlots[i].Value = primary;
                        }
                        else
                        {
                            SecondaryWeaponSlots[i].Value = WeaponPool.GetRandomNonLethalOffhand();
                        }
                    }
                    else
                    {
                        SecondaryWeaponSlots[i].Value = "None";
                    }
                }
                else
                {
                    SecondaryWeaponSlots[i].Value = "None";
                }
            }

            GunGamePlugin.LogSource?.LogInfo($"[GunGamePlus] Weapon ladder randomized (lethal primary with {secondaryChance}% secondary chance on 1H weapons).");
            if (announce) Core.GunGameManager.BroadcastChatMessage($"<b><color=#FFD700>[Gun Game]</color></b> Weapon ladder has been <b><color=#00FFFF>randomized</color></b>!");

            if (FishNet.InstanceFinder.NetworkManager != null && FishNet.InstanceFinder.NetworkManager.IsServer)
            {
                foreach (var kvp in ClientInstance.playerInstances)
                {
                    if (kvp.Value == null) continue;
                    int tIdx = Core.GunGameManager.GetCurrentTierIndex(kvp.Key);
                    Core.GunGameWeaponManager.GiveWeaponTierToPlayer(kvp.Key, tIdx);
                }
            }
        }

        /// <summary>
        /// In-place Fisher-Yates: each pass picks k in [0, n] and swaps it into position n; lists
        /// with fewer than two items are left as they are.
        /// </summary>
        private static void ShuffleList<T>(List<T> list, System.Random rng)
        {
            int n = list.Count;
            while (n > 1)
            {
                n--;
                int k = rng.Next(n + 1);
                T value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }
    }

    /// <summary>
    /// Holds one ladder category for the progressive builder, which reads Name and Weapons; the
    /// constructor keeps the array reference it is given.
    /// </summary>
    public class WeaponCategoryInfo
    {
        public string Name { get; }
        public string ColorHex { get; }
        public string[] Weapons { get; }

        public WeaponCategoryInfo(string name, string colorHex, string[] weapons)
        {
            Name = name;
            ColorHex = colorHex;
            Weapons = weapons;
        }
    }
}
