/*
 * Checks how kill credit is given and what it leads to: the tier climb with its announcement and
 * weapon, the last-hit window, suicides and the Demote penalty. It also covers the guards against
 * duplicate deaths, the tier cap and the round end after the winning kill. Kill counts and tier
 * indices are read from GunGameManager alongside World.Output.
 */
using GunGamePlus.Config;
using GunGamePlus.Core;
using UnityEngine;
using Xunit;

namespace GunGamePlus.Tests
{
    /// <summary>Jobs 2 to 4: kill and climb, win, suicide penalty, and the rules of kill credit.</summary>
    public class KillTests
    {
        [Fact]
        public void A_kill_credits_the_killer_once_and_hands_the_next_tier()
        {
            World.Start();
            var p = World.Join("A", "B", "C");
            ClientInstance a = p[0];

            // 100 damage kills B. Half a second later A has one kill, holds the tier-2 Revolver
            // shown as [2/20], and is drop-protected.
            World.Shoot(a, p[1], 100f);
            Runtime.Run(0.5f);

            Assert.Equal(1, GunGameManager.GetPlayerKillCount(a.PlayerId));
            Assert.Contains("A has reached: Pistols (Revolver) [2/20]", World.Output);
            Assert.Equal("Revolver(Clone)", World.InHand(a));
            Assert.True(GunGameWeaponManager.IsDropProtected(a.PlayerId));
        }

        [Fact]
        public void A_hit_in_the_last_15_s_credits_the_hitter_and_else_with_two_players_an_unplaced_killer_is_the_other_one()
        {
            World.Start();
            var p = World.Join("A", "B", "C");
            // A's 50-damage hit lands 10 s before C blows himself up, which is inside the 15 s
            // window, so A gets the kill.
            World.Shoot(p[0], p[2], 50f);
            Runtime.Run(10f);
            World.Explode(p[2], p[2]);
            Assert.Equal(1, GunGameManager.GetPlayerKillCount(p[0].PlayerId));

            Runtime.Run(2f);
            // B's explosion on C becomes the latest hit, so C's self-kill 2 s later credits B.
            World.Explode(p[1], p[2]);
            Runtime.Run(2f);
            World.Explode(p[2], p[2]);
            Assert.Equal(1, GunGameManager.GetPlayerKillCount(p[1].PlayerId));

            World.Shoot(p[0], p[1], 50f);
            // At 15.2 s A's hit has run out, so B's death is announced as a suicide.
            Runtime.Run(15.2f);
            World.Explode(p[1], p[1]);
            Assert.Contains("B killed themselves", World.Output);

            // With two players, a self-kill credits nobody. A death caused by a non-player
            // transform such as a barrel is credited to the other player.
            World.Start();
            var two = World.Join("A", "B");
            World.Explode(two[0], two[0]);
            Assert.Equal(0, GunGameManager.GetPlayerKillCount(two[1].PlayerId));
            Assert.Contains("A killed themselves", World.Output);
            World.Health(two[1]).SetKiller(new GameObject("Barrel").transform);
            World.Health(two[1]).ExplodeServer();
            Assert.Equal(1, GunGameManager.GetPlayerKillCount(two[0].PlayerId));
        }

        [Fact]
        public void A_killer_is_credited_once_in_0_2_s_and_a_death_once_in_0_3_s()
        {
            World.Start();
            var p = World.Join("A", "B", "C");

            // Two kills in the same instant credit A only once.
            World.Shoot(p[0], p[1], 100f);
            World.Shoot(p[0], p[2], 100f);
            Assert.Equal(1, GunGameManager.GetPlayerKillCount(p[0].PlayerId));

            // At 0.24 s a second death report for B is ignored. At 0.34 s both the 0.2 s killer
            // window and the 0.3 s death window have passed, so the report counts.
            Runtime.Run(0.24f);
            GunGameManager.HandlePlayerDeath(p[1].PlayerId);
            Assert.Equal(1, GunGameManager.GetPlayerKillCount(p[0].PlayerId));

            Runtime.Run(0.1f);
            GunGameManager.HandlePlayerDeath(p[1].PlayerId);
            Assert.Equal(2, GunGameManager.GetPlayerKillCount(p[0].PlayerId));
        }

        [Fact]
        public void The_tier_stops_at_the_last_tier()
        {
            World.Start();
            World.Set("KillsToWin", "3");
            var p = World.Join("A");
            // With KillsToWin 3 the tiers run from 0 to 2, and five kills leave the index at 2.
            for (int i = 0; i < 5; i++) GunGameManager.SimulateLocalKill(p[0].PlayerId);

            Assert.Equal(2, GunGameManager.GetCurrentTierIndex(p[0].PlayerId));
        }

        [Fact]
        public void The_winning_kill_ends_the_round_changes_the_scene_and_resets_the_match()
        {
            World.Start();
            World.Set("KillsToWin", "2");
            var p = World.Join("A", "B", "C");

            // B's second kill wins with the Revolver. Six seconds later team 1 takes the round and
            // Map2 loads, and every player is back to 0 kills and the Pistol.
            World.Shoot(p[1], p[0], 100f);
            Runtime.Run(0.5f);
            World.Shoot(p[1], p[2], 100f);
            Runtime.Run(1f);
            Assert.Contains("B killed C with Revolver — WINS THE MATCH!", World.Output);
            Assert.Equal("Revolver(Clone)", World.InHand(p[1]));

            Runtime.Run(6f);
            Assert.Contains("[game] Team 1 has 1 round(s)", World.Output);
            Assert.Contains("[game] Round won by team 1", World.Output);
            Assert.Contains("[game] Round ended, won by team 1", World.Output);
            Assert.Contains("[game] Scene loaded: Map2", World.Output);
            foreach (var player in p)
            {
                Assert.Equal(0, GunGameManager.GetPlayerKillCount(player.PlayerId));
                Assert.Equal("Pistol(Clone)", World.InHand(player));
            }
        }

        [Fact]
        public void A_suicide_is_announced_or_with_Demote_lowers_the_tier_but_not_below_the_first()
        {
            World.Start();
            var p = World.Join("A", "B", "C");
            World.Explode(p[0], p[0]);
            Assert.Contains("A killed themselves", World.Output);

            // Under Demote, B falls from index 2 to 1, while C at index 0 stays there.
            World.Set("SuicidePenalty", "Demote");
            GunGameManager.SimulateLocalKill(p[1].PlayerId);
            GunGameManager.SimulateLocalKill(p[1].PlayerId);
            World.Explode(p[1], p[1]);
            World.Explode(p[2], p[2]);

            Assert.Contains("B demoted to: Pistols (Revolver) [2/20]", World.Output);
            Assert.Equal(1, GunGameManager.GetCurrentTierIndex(p[1].PlayerId));
            Assert.Equal(0, GunGameManager.GetCurrentTierIndex(p[2].PlayerId));
        }
    }
}
