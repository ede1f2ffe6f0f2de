/*
 * Checks the state after World.Start: the config defaults, with 20 kills to win, 80 primary and 80
 * secondary slots and slot 0 from DefaultProgression. It also checks the prefix patches on
 * RecordPlayerDeath and RemoveHealth, and that each default weapon's prefab is found under its own
 * name.
 */
using GunGamePlus.Config;
using HarmonyLib;
using Xunit;

namespace GunGamePlus.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Awake_binds_defaults_applies_patches_and_finds_every_prefab()
        {
            World.Start();

            Assert.Equal(20, GunGameConfig.KillsToWin.Value);
            Assert.Equal(WeaponPool.DefaultProgression[0], GunGameConfig.PrimaryWeaponSlots[0].Value);
            Assert.Equal(80, GunGameConfig.PrimaryWeaponSlots.Length);
            Assert.Equal(80, GunGameConfig.SecondaryWeaponSlots.Length);
            Assert.NotEmpty(Harmony.GetPatchInfo(typeof(GameManager).GetMethod("RecordPlayerDeath")).Prefixes);
            Assert.NotEmpty(Harmony.GetPatchInfo(typeof(PlayerHealth).GetMethod("RemoveHealth")).Prefixes);
            foreach (string weapon in WeaponPool.DefaultProgression)
            {
                Assert.True(WeaponPool.TryGetPrefab(weapon, out var prefab), weapon);
                Assert.Equal(weapon, prefab.name);
            }
        }
    }
}
