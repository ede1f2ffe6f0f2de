/*
 * Drives a simulated match through World and Runtime and checks round flow, stuns, this machine's
 * view, map triggers, debug keys and the off switch. It reads the results from game state, cameras
 * and the text collected in World.Output. Every test calls World.Start, joins players, sets
 * options by name and advances time before it asserts. Count turns logged text into numbers, so
 * repeated announcements can be checked exactly.
 */
using System.Linq;
using GunGamePlus.Config;
using GunGamePlus.Core;
using UnityEngine;
using Xunit;

using static GunGamePlus.Tests.World;

namespace GunGamePlus.Tests
{
    /// <summary>Jobs 10 to 15: round flow, stuns, this machine's view, map triggers, debug keys, off switch.</summary>
    public class FlowTests
    {
        /// <summary>
        /// Counts non-overlapping occurrences by how much the text shrinks when every one is
        /// removed. For "abab" and "ab" the length drops from 4 to 0, and 4 / 2 gives 2. The
        /// divisor is part.Length, so part must not be empty.
        /// </summary>
        static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

        [Fact]
        public void Players_move_at_once_deaths_never_end_the_round_and_reset_clears_the_kills()
        {
            World.Start();
            World.Set("WeaponMode", "Random");
            // A lone player joined through Map.Join can already move after one frame.
            var first = Map.Join("A");
            Runtime.Frame();
            Assert.True(Controller(first).CanMoveNow);

            var p = World.Join("B", "C");
            // A kills B, then C kills A 0.3 s later. A's death leaves the Main Camera off, and
            // four more seconds pass without any round line.
            World.Shoot(first, p[0], 100f);
            Runtime.Run(0.3f);
            World.Shoot(p[1], first, 100f);
            Runtime.Frame();
            Assert.False(GameObject.Find("Main Camera").GetComponent<Camera>().enabled);
            Runtime.Run(4f);
            Assert.DoesNotContain("[game] Round", World.Output);

            // ResetGame zeroes the kills and, with WeaponMode still Random, rebuilds the ladder.
            // That gives the second announcement; World.Set gave the first.
            GameManager.Instance.ResetGame();
            Assert.Equal(0, GunGameManager.GetPlayerKillCount(first.PlayerId));
            Assert.Equal(2, Count(World.Output, "Weapon ladder has been randomized!"));
        }

        [Fact]
        public void A_taser_hit_keeps_the_player_frozen_for_its_stun_time()
        {
            World.Start();
            World.Set("Tier_01_Secondary", "Taser");
            var p = World.Join("A", "B");
            // The Taser sits in B's left hand as the tier-1 secondary set above, and it is fired
            // straight at A's PlayerHealth.
            World.Pickup(p[1]).sync___get_value_objInLeftHand().GetComponent<Taser>().TaserEnemy(World.Health(p[0]));

            // A is frozen at 2.4 s and free at 2.6 s, so the stun ends between the two.
            Runtime.Run(2.4f);
            Assert.False(Controller(p[0]).CanMoveNow);
            Runtime.Run(0.2f);
            Assert.True(Controller(p[0]).CanMoveNow);
        }

        [Fact]
        public void A_shorter_stun_never_cuts_a_longer_one()
        {
            World.Start();
            // Id 5 needs no joined player. After 2 s the 3 s stun still holds, so the later 1 s
            // call did not shorten it.
            GunGameStunManager.MarkPlayerStunned(5, 3f);
            GunGameStunManager.MarkPlayerStunned(5, 1f);
            Runtime.Run(2f);
            Assert.True(GunGameStunManager.IsPlayerStunned(5));
        }

        [Fact]
        public void This_machines_player_gets_its_own_camera_and_hud_when_it_spawns_again()
        {
            World.Start();
            var p = World.Join("A", "B");
            World.Shoot(p[1], p[0], 100f);
            Runtime.Run(2f);
            GameObject main = GameObject.Find("Main Camera");

            // Two seconds after dying, p[0] is back. The shared Main Camera, its AudioListener and
            // KillCam's death state are off, and the player's own camera and an active HUDTween
            // take over.
            Assert.False(main.GetComponent<Camera>().enabled);
            Assert.False(main.GetComponent<AudioListener>().enabled);
            Assert.False(main.GetComponent<KillCam>().isDead);
            Assert.True(Controller(p[0]).playerCamera.enabled);
            Assert.True(Controller(p[0]).GetComponentInChildren<HUDTween>(false) != null);
        }

        [Fact]
        public void The_hosts_watchdog_asks_again_every_2_5_s_while_its_player_stays_dead()
        {
            World.Start();
            World.Set("RespawnDelay", "10");
            var p = World.Join("A", "B");
            World.Shoot(p[1], p[0], 100f);

            // With a 10 s delay the watchdog fires at 2.5, 5 and 7.5 s, so 9 s gives three lines.
            // By 10.5 s the delay is over and p[0] lives.
            Runtime.Run(9f);
            Assert.Equal(3, Count(World.Output, "Host watchdog triggering delayed respawn for stuck player 0"));
            Runtime.Run(1.5f);
            Assert.True(Alive(p[0]));
        }

        [Fact]
        public void The_teleporter_still_teleports_and_the_kill_zone_counts_a_suicide_and_removes_the_player()
        {
            World.Start();
            var p = World.Join("A", "B");
            World.Enter(p[0], "Teleporter");
            Assert.Equal(GameObject.Find("TeleportTarget").transform.position, Controller(p[0]).transform.position);

            // The kill zone counts one suicide and destroys the controller, which then tests
            // false. A new controller exists within 6 s.
            World.Enter(p[1], "KillZone");
            Assert.Equal(1, Settings.Instance.suicides);
            Assert.False(Controller(p[1]));
            Runtime.Run(6f);
            Assert.True(Controller(p[1]));
        }

        [Fact]
        public void Debug_keys_work_only_while_enabled()
        {
            World.Start();
            var p = World.Join("A", "B");
            Input.Press(KeyCode.F6);
            Runtime.Frame();
            Assert.Equal(0, GunGameManager.GetPlayerKillCount(0));

            // Once EnableDebugKeys is on, F6 gives A a kill and the next tier, F7 clears the
            // count, F9 rebuilds the ladder and F8 kills A.
            World.Set("EnableDebugKeys", "true");
            Input.Press(KeyCode.F6);
            Runtime.Run(0.5f);
            Assert.Contains("[Gun Game (Test)] A has reached: Pistols (Revolver) [2/20]", World.Output);
            Assert.Equal("Revolver(Clone)", World.InHand(p[0]));
            Input.Press(KeyCode.F7);
            Runtime.Frame();
            Assert.Equal(0, GunGameManager.GetPlayerKillCount(0));
            Input.Press(KeyCode.F9);
            Runtime.Frame();
            Assert.Contains("Weapon ladder has been randomized!", World.Output);
            // In Progressive mode F9 repeats the line World.Set printed, so the count is two. The
            // 20 tiers then follow ProgressiveCategories in order, and tier 18 is not Melee.
            World.Set("WeaponMode", "Progressive");
            Input.Press(KeyCode.F9);
            Runtime.Frame();
            Assert.Equal(2, Count(World.Output, "Mode set to Progressive!"));
            string[] tiers = WeaponTests.Categories(20);
            Assert.Equal(WeaponPool.ProgressiveCategories.Select(c => c.Name), tiers.Distinct());
            Assert.NotEqual("Melee", tiers[18]);
            Input.Press(KeyCode.F8);
            Runtime.Frame();
            Assert.True(World.Health(p[0]).sync___get_value_isKilled());
        }

        [Fact]
        public void With_the_mode_off_the_game_runs_as_its_own_and_switching_it_on_brings_the_mode_back()
        {
            World.Start();
            var p = World.Join("A", "B", "C");
            World.Set("Enabled", "false");
            // Only output written after the switch is checked.
            int before = World.Output.Length;
            // With the mode off, B's death earns no kill, B stays dead for 12 s, and ammo set to 1
            // is not refilled. Some item lies loose with gravity on, and C can drop and pick up
            // freely.
            World.Shoot(p[0], p[1], 100f);
            Weapon gun = World.Pickup(p[0]).sync___get_value_objInHand().GetComponent<Weapon>();
            gun.currentAmmo = 1;
            Runtime.Run(12f);

            Assert.DoesNotContain("[chat]", World.Output.Substring(before));
            Assert.Equal(0, GunGameManager.GetPlayerKillCount(0));
            Assert.True(World.Health(p[1]).sync___get_value_isKilled());
            Assert.Equal(1, gun.currentAmmo);
            Assert.Contains(Object.FindObjectsOfType<ItemBehaviour>(), i => i.transform.parent == null && i.GetComponent<Rigidbody>().useGravity);
            World.Pickup(p[2]).RightHandDrop();
            Assert.Null(World.InHand(p[2]));
            World.Pickup(p[2]).RightHandPickup();
            Assert.NotNull(World.InHand(p[2]));

            // Switching the mode back on brings B back within 3 s.
            World.Set("Enabled", "true");
            Runtime.Run(3f);
            Assert.False(World.Health(p[1]).sync___get_value_isKilled());
        }
    }
}
