/*
 * Checks how long the dead stay down, where and facing which way they come back, and how long
 * damage is blocked afterwards. A controller stands 0.15 m above its spawn point, so positions are
 * compared after subtracting that height.
 */
using System.Linq;
using GunGamePlus.Core;
using UnityEngine;
using Xunit;

using static GunGamePlus.Tests.World;

namespace GunGamePlus.Tests
{
    /// <summary>Jobs 5 and 6: respawn, and spawn protection.</summary>
    public class RespawnTests
    {
        static Vector3 Position(ClientInstance ci) => Controller(ci).transform.position;

        [Fact]
        public void The_dead_come_back_after_the_delay_far_from_the_living_facing_away_and_armed()
        {
            World.Start();
            var p = World.Join("A", "B", "C");
            // B dies 2 s after C. B is still down at 1.58 s and up at 1.68 s.
            World.Shoot(p[1], p[2], 100f);
            Runtime.Run(2f);
            World.Shoot(p[0], p[1], 100f);

            Runtime.Run(1.58f);
            Assert.False(Alive(p[1]));
            Runtime.Run(0.1f);
            Assert.True(Alive(p[1]));

            Vector3[] living = { Position(p[0]), Position(p[2]) };
            float Nearest(Vector3 v) => living.Min(l => Vector3.Distance(v, l));
            // The expected point is the spawn whose nearest living player is farthest away. The
            // player's position, 0.15 m lower, must be that far from the living, to two decimals.
            Vector3 farthest = Object.FindObjectsOfType<SpawnPoint>().Select(s => s.transform.position).OrderByDescending(Nearest).First();
            Vector3 at = Position(p[1]);
            Assert.Equal(Nearest(farthest), Nearest(at - new Vector3(0, 0.15f, 0)), 2);
            // Facing must match, within 0.01, the unit vector pointing away from the nearest
            // living player.
            Vector3 away = at - living.OrderBy(l => Vector3.Distance(at, l)).First();
            Assert.True(Vector3.Distance(away.normalized, Controller(p[1]).transform.forward) < 0.01f);

            Runtime.Run(0.5f);
            Assert.Equal("Revolver(Clone)", World.InHand(p[1]));
            Assert.True(Controller(p[1]).CanMoveNow);
        }

        [Fact]
        public void A_long_respawn_delay_is_not_postponed()
        {
            World.Start();
            // A 5 s delay is kept as set: B is alive by 5.3 s.
            World.Set("RespawnDelay", "5");
            var p = World.Join("A", "B", "C");
            World.Shoot(p[0], p[1], 100f);
            Runtime.Run(5.3f);
            Assert.True(Alive(p[1]));
        }

        [Fact]
        public void A_crowded_spawn_point_is_left_for_a_grounded_point_3_5_m_away()
        {
            World.Start();
            var p = World.Join("A", "B", "C", "D", "E");
            SpawnPoint[] points = Object.FindObjectsOfType<SpawnPoint>();
            // Four players stand 1 m off the first four points. The fifth then gets a grounded
            // spot at a height of 0.15 m, 3.5 m from some point.
            for (int i = 0; i < 4; i++) Controller(p[i]).transform.position = points[i].transform.position + new Vector3(1f, 0, 0);

            var (at, _) = GunGameRespawnManager.GetDistinctSpawnPoint(p[4].GetComponent<PlayerManager>(), p[4].PlayerId);

            Assert.Equal(0.15f, at.y, 3);
            Assert.Contains(points, s => System.Math.Abs(Vector3.Distance(s.transform.position, at - new Vector3(0, 0.15f, 0)) - 3.5f) < 0.01f);
        }

        [Fact]
        public void Spawn_protection_stops_damage_and_explosions_until_it_ends_but_not_9999()
        {
            World.Start();
            var p = World.Join("A", "B");
            World.Shoot(p[0], p[1], 100f);
            Runtime.Run(1.8f);
            Assert.True(Alive(p[1]));

            // While B is protected, 50 damage and an explosion leave 100 health and earn no second
            // kill. 9999 damage still kills.
            World.Shoot(p[0], p[1], 50f);
            World.Explode(p[0], p[1]);
            Assert.Equal(100f, World.Health(p[1]).sync___get_value_health());
            Assert.Equal(1, GunGameManager.GetPlayerKillCount(p[0].PlayerId));

            World.Shoot(p[0], p[1], 9999f);
            Assert.False(Alive(p[1]));

            // After the next respawn, protection still holds at 1.8 s and is gone by 3.4 s.
            Runtime.Run(1.8f);
            World.Shoot(p[0], p[1], 50f);
            Assert.Equal(100f, World.Health(p[1]).sync___get_value_health());
            Runtime.Run(1.6f);
            World.Shoot(p[0], p[1], 50f);
            Assert.Equal(50f, World.Health(p[1]).sync___get_value_health());
        }
    }
}
