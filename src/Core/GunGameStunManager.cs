/*
 * Records, for each non-negative player id, the Time.time at which that player's stun ends. A new
 * stun can only extend a running one, never shorten it, and a lookup that finds an expired entry
 * deletes it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GunGamePlus.Core
{
    public static class GunGameStunManager
    {
        private static readonly Dictionary<int, float> StunEndTimes = new Dictionary<int, float>();

        public static void MarkPlayerStunned(int playerId, float duration)
        {
            if (playerId < 0) return;
            float end = Time.time + duration;
            if (StunEndTimes.TryGetValue(playerId, out float current))
            {
                // Keeps the later end time: a 1 s stun marked at t=10 does not cut short a stun
                // already running until t=14.
                if (end > current)
                    StunEndTimes[playerId] = end;
            }
            else
            {
                StunEndTimes[playerId] = end;
            }
            GunGamePlugin.LogSource?.LogInfo($"[GunGamePlus] Player {playerId} stunned for {duration:F2}s (until {end:F2})");
        }

        public static bool IsPlayerStunned(int playerId)
        {
            if (playerId < 0) return false;
            if (StunEndTimes.TryGetValue(playerId, out float end))
            {
                if (Time.time < end) return true;
                // Expired entries are pruned here, when they are looked up.
                StunEndTimes.Remove(playerId);
            }
            return false;
        }

        public static void ClearPlayerStunned(int playerId)
        {
            if (playerId >= 0)
                StunEndTimes.Remove(playerId);
        }

        public static void Reset()
        {
            StunEndTimes.Clear();
        }
    }
}
