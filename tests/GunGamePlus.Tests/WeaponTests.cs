/*
 * Checks how the weapon ladder is built and how weapons and items behave in play. Changing
 * WeaponMode rewrites the slot values in GunGameConfig and rearms the players. Slot lookups wrap
 * past the weapon pool, and guns have their ammo topped up. Items appear only in hands and vanish
 * after a drop or a throw.
 */
using System.Linq;
using GunGamePlus.Config;
using GunGamePlus.Core;
using UnityEngine;
using Xunit;

namespace GunGamePlus.Tests
{
    /// <summary>Jobs 7 to 9: weapon modes, unlimited ammo, item rules, and the ladder's rules.</summary>
    public class WeaponTests
    {
        /// <summary>
        /// Maps tier indices 0 to tiers-1 to category names so the ladder can be grouped; FlowTests
        /// also uses it.
        /// </summary>
        internal static string[] Categories(int tiers) => Enumerable.Range(0, tiers).Select(GunGameConfig.GetCategoryNameForTier).ToArray();

        [Fact]
        public void Changing_the_mode_rebuilds_the_ladder_and_rearms_every_player()
        {
            World.Start();
            var p = World.Join("A", "B");

            // Switching to Random logs the rebuild, and within a second every player holds the
            // tier-0 primary.
            World.Set("WeaponMode", "Random");
            Runtime.Run(1f);
            Assert.Contains("Weapon ladder has been randomized!", World.Output);
            Assert.All(p, c => Assert.Equal(GunGameConfig.GetPrimaryWeaponName(0) + "(Clone)", World.InHand(c)));

            World.Set("WeaponMode", "Progressive");
            Assert.Contains("Mode set to Progressive!", World.Output);

            // At a 100% chance, p[0]'s left hand holds the tier-0 secondary after the rebuild.
            World.Set("RandomModeSecondaryChance", "100");
            Runtime.Run(1f);
            Assert.Equal(GunGameConfig.GetSecondaryWeaponName(0) + "(Clone)", World.Pickup(p[0]).sync___get_value_objInLeftHand().name);

            // Preset keeps every slot value as it was.
            string[] before = GunGameConfig.PrimaryWeaponSlots.Select(s => s.Value).ToArray();
            World.Set("WeaponMode", "Preset");
            Assert.Equal(before, GunGameConfig.PrimaryWeaponSlots.Select(s => s.Value));
        }

        [Fact]
        public void The_progressive_ladder_shares_the_middle_tiers_evenly_and_ends_in_one_melee_tier()
        {
            World.Start();
            World.Set("WeaponMode", "Progressive");
            // The 20 tiers form eight category blocks. The first seven split 19 tiers into two
            // blocks of 2 and five of 3, and the last has one tier. Slot 25 repeats slot 5, 20
            // slots on.
            var blocks = Categories(20).GroupBy(c => c).Select(g => g.Count()).ToArray();
            Assert.Equal(new[] { 2, 2, 3, 3, 3, 3, 3 }, blocks.Take(7).OrderBy(n => n));
            Assert.Equal(1, blocks[7]);
            Assert.Equal(GunGameConfig.PrimaryWeaponSlots[5].Value, GunGameConfig.PrimaryWeaponSlots[25].Value);

            World.Set("KillsToWin", "1");
            // With a single tier, the regenerated ladder starts with the Knife.
            GunGameConfig.GenerateProgressiveLadder(false);
            Assert.Equal("Knife", GunGameConfig.GetPrimaryWeaponName(0));
        }

        [Fact]
        public void Slots_past_the_pool_wrap_and_only_one_handed_primaries_get_a_secondary()
        {
            World.Start();
            int n = WeaponPool.DefaultProgression.Length;
            // Slot n, one past the pool, wraps to the first default weapon; in Random mode it
            // matches slot 0.
            Assert.Equal(WeaponPool.DefaultProgression[0], GunGameConfig.GetPrimaryWeaponName(n));

            World.Set("RandomModeSecondaryChance", "100");
            World.Set("WeaponMode", "Random");
            Assert.Equal(GunGameConfig.GetPrimaryWeaponName(0), GunGameConfig.GetPrimaryWeaponName(n));
            // At a 100% chance each one-handed primary gets a secondary and each other primary
            // gets "None".
            for (int t = 0; t < GunGameConfig.MaxWeaponSlots; t++)
                Assert.Equal(WeaponPool.IsOneHanded(GunGameConfig.GetPrimaryWeaponName(t)), GunGameConfig.GetSecondaryWeaponName(t) != "None");
        }

        [Fact]
        public void Guns_need_no_ammo_and_this_machines_gun_is_topped_up_at_one_round()
        {
            World.Start();
            World.Set("Tier_02", "Grenade");
            var p = World.Join("A", "B", "C");
            // The tier-1 gun needs no ammo and holds 100. After the kill, the tier-2 item in hand
            // holds 1.
            Weapon gun = World.Pickup(p[0]).sync___get_value_objInHand().GetComponent<Weapon>();
            Assert.False(gun.needsAmmo);
            Assert.Equal(100, gun.currentAmmo);
            World.Shoot(p[0], p[1], 100f);
            Runtime.Run(1f);
            Assert.Equal(1, World.Pickup(p[0]).sync___get_value_objInHand().GetComponent<Weapon>().currentAmmo);

            World.Start();
            World.Set("UnlimitedAmmo", "false");
            var q = World.Join("A", "B");
            gun = World.Pickup(q[0]).sync___get_value_objInHand().GetComponent<Weapon>();
            while (gun.currentAmmo > 1) World.Shoot(q[0], q[1], 1f);
            World.Set("UnlimitedAmmo", "true");
            Runtime.Frame();
            Assert.Equal(100, gun.currentAmmo);
        }

        [Fact]
        public void Items_come_only_from_the_ladder_and_go_when_dropped_or_thrown()
        {
            World.Start();
            World.Set("Tier_01", "ProximityMine");
            World.Set("Tier_02", "Grenade");
            var p = World.Join("A", "B", "C");
            // A minute of play leaves no loose items.
            Runtime.Run(60f);
            Assert.DoesNotContain(Object.FindObjectsOfType<ItemBehaviour>(), i => i.transform.parent == null);

            PlayerPickup a = World.Pickup(p[0]);
            GameObject mine = a.sync___get_value_objInHand();
            ItemBehaviour item = mine.GetComponent<ItemBehaviour>();
            // A held mine has both grips, doubled scale and no gravity.
            Assert.NotNull(item.gripRight);
            Assert.NotNull(item.gripLeft);
            Assert.Equal(2f, mine.transform.localScale.x);
            Assert.False(mine.GetComponent<Rigidbody>().useGravity);

            // A dropped mine leaves the hand within 0.1 s, and a new one arrives 1.5 s later.
            a.RightHandDrop();
            Runtime.Run(0.1f);
            Assert.Null(mine.transform.parent);
            Assert.Null(a.sync___get_value_objInHand());
            Runtime.Run(1.5f);
            Assert.Equal("ProximityMine(Clone)", World.InHand(p[0]));

            // A's death destroys the mine A dropped.
            World.Shoot(p[2], p[0], 9999f);
            Assert.False(mine);
            World.Set("Tier_01", "Pistol");

            Runtime.Run(0.5f);
            PlayerPickup c = World.Pickup(p[2]), b = World.Pickup(p[1]);
            // C drops its grenade and then picks up nothing with either hand. B's switch changes
            // nothing. C gets a grenade again 1.6 s later.
            c.RightHandDrop();
            Runtime.Frame();
            c.RightHandPickup();
            c.LeftHandPickup();
            b.SwitchWeapons();
            Assert.Contains(Object.FindObjectsOfType<ItemBehaviour>(), i => i.name == "Grenade(Clone)" && i.transform.parent == null);
            Assert.Null(World.InHand(p[2]));
            Assert.Null(c.sync___get_value_objInLeftHand());
            Assert.Equal("ProximityMine(Clone)", World.InHand(p[1]));
            Assert.Null(b.sync___get_value_objInLeftHand());
            Runtime.Run(1.6f);
            Assert.Equal("Grenade(Clone)", World.InHand(p[2]));

            // The first drop is refused. A drop 2.1 s later goes through, and the gun is gone
            // within 0.1 s.
            GameObject gun = World.Pickup(p[0]).sync___get_value_objInHand();
            World.Pickup(p[0]).RightHandDrop();
            Assert.Equal("Pistol(Clone)", World.InHand(p[0]));
            Runtime.Run(2.1f);
            World.Pickup(p[0]).RightHandDrop();
            Runtime.Run(0.1f);
            Assert.Null(World.InHand(p[0]));
            Assert.False(gun);
        }
    }
}
