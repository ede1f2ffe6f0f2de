/*
 * Tracks a kill count for each player in a gun game mode and turns each player death into a tier
 * promotion, a demotion or a match win. HandlePlayerDeath is the entry point. On the server it
 * clears the victim's weapons, traps and stun, schedules a respawn, and then asks
 * FindKillerPlayerId who scored the kill. FindKillerPlayerId checks the game's killer field, then
 * the victim's pickup, then attackers stored by RecordAttacker, then a two-player fallback. A
 * credited kill raises the count, GetCurrentTierIndex clamps that count into a weapon tier, and
 * reaching KillsToWin starts the WinSequence coroutine, which ends the round, changes the scene
 * and finally calls ResetMatchState. Chat output goes through BroadcastChatMessage, which invokes
 * a match log method found by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using GunGamePlus.Config;
using FishNet;

namespace GunGamePlus.Core
{
    public static class GunGameManager
    {
        /// <summary>
        /// Set true when a win is reached and false by ResetMatchState; while true,
        /// HandlePlayerDeath, AnnounceRoundOne and both Simulate methods return at once.
        /// </summary>
        public static bool IsMatchOver { get; set; } = false;
        /// <summary>
        /// True from the winning kill until WinSequence finishes and calls ResetMatchState.
        /// </summary>
        public static bool IsWinSequenceActive { get; private set; } = false;

        /// <summary>
        /// Kills per player id. The count also serves as the unclamped tier index, and a missing
        /// key reads as 0 through GetPlayerKillCount.
        /// </summary>
        private static readonly Dictionary<int, int> PlayerKills = new Dictionary<int, int>();
        /// <summary>
        /// Unscaled time of each killer's last credited kill, so that a second credit within 0.2 s
        /// is dropped.
        /// </summary>
        private static readonly Dictionary<int, float> LastKillTime = new Dictionary<int, float>();
        /// <summary>
        /// Latest attacker of each victim, with scaled Time.time at the moment of the hit;
        /// FindKillerPlayerId trusts it for 15 s.
        /// </summary>
        private static readonly Dictionary<int, (int killerId, float timestamp)> RecentAttackers = new Dictionary<int, (int, float)>();
        /// <summary>
        /// Unscaled time each victim's death was last handled; repeat death events within 0.3 s are
        /// ignored before any kill is credited.
        /// </summary>
        private static readonly Dictionary<int, float> LastDeathHandledTime = new Dictionary<int, float>();
        /// <summary>
        /// Makes AnnounceRoundOne post only once per match, until ResetMatchState clears it.
        /// </summary>
        private static bool HasAnnouncedRoundOne = false;

        // Cached reflection
        private static MethodInfo _miRoundWon;
        /// <summary>
        /// Cached because BroadcastChatMessage calls it for every chat line; left null if the
        /// method is not found, and the caller checks for that.
        /// </summary>
        private static MethodInfo _miMatchLogsSendToAll;
        /// <summary>
        /// Private PlayerManager field read in GetPlayerIdFromObject to match a spawned body to its
        /// owner.
        /// </summary>
        private static FieldInfo _fiSpawnedObject;

        /// <summary>
        /// The static constructor runs once, before any member is first used, so the reflection
        /// caches are filled before the first death or chat line.
        /// </summary>
        static GunGameManager()
        {
            CacheReflection();
        }

        private static void CacheReflection()
        {
            // GetMethod and GetField return null when nothing matches, so the catch handles thrown
            // lookup errors, such as an ambiguous match, and leaves the remaining fields null.
            try
            {
                _miRoundWon = typeof(GameManager).GetMethod("RoundWon",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _miMatchLogsSendToAll = typeof(MatchLogs).GetMethod("RpcSendChatLineToAllObservers",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _fiSpawnedObject = typeof(PlayerManager).GetField("SpawnedObject",
                    BindingFlags.NonPublic | BindingFlags.Instance);
            }
            catch (Exception ex)
            {
                GunGamePlugin.LogSource?.LogError($"[GunGamePlus] Reflection cache error: {ex}");
            }
        }

        /// <summary>
        /// Returns every counter, timer and flag to its start-of-match value and resets the weapon,
        /// respawn and pause helpers; WinSequence calls it as its last step.
        /// </summary>
        public static void ResetMatchState()
        {
            PlayerKills.Clear();
            LastKillTime.Clear();
            RecentAttackers.Clear();
            LastDeathHandledTime.Clear();
            HasAnnouncedRoundOne = false;
            IsMatchOver = false;
            IsWinSequenceActive = false;
            PauseManager.BetweenRounds = false;
            GunGameWeaponManager.ClearAll();
            GunGameRespawnManager.ResetState();
            GunGamePlugin.LogSource?.LogInfo("[GunGamePlus] Match state reset.");
        }

        public static void AnnounceRoundOne()
        {
            // Runs at most once per match and never after a win.
            if (IsMatchOver || HasAnnouncedRoundOne) return;
            HasAnnouncedRoundOne = true;

            // Tier 0 is what every player starts with, so round one announces the first category
            // and its primary weapon.
            int killsToWin = GunGameConfig.KillsToWin.Value;
            string catName = GunGameConfig.GetCategoryNameForTier(0);
            string hex = GunGameConfig.GetTierColorHex(0, killsToWin);
            string primaryWeapon = GunGameConfig.GetPrimaryWeaponName(0);

            BroadcastChatMessage("<b><color=#FFD700>[Gun Game]</color></b> - <b><color=" + hex + ">" + catName + "</color></b> (<b><color=white>" + primaryWeapon + "</color></b>)");
        }

        public static void RecordAttacker(int victimId, int attackerId)
        {
            // Negative ids and self-damage are ignored; a newer attacker overwrites the older
            // entry for the same victim.
            if (victimId >= 0 && attackerId >= 0 && victimId != attackerId)
            {
                // Uses scaled Time.time, which FindKillerPlayerId compares against the same clock.
                RecentAttackers[victimId] = (attackerId, UnityEngine.Time.time);
            }
        }

        public static int GetPlayerKillCount(int playerId)
        {
            return PlayerKills.TryGetValue(playerId, out int value) ? value : 0;
        }

        /// <summary>
        /// Maps kills to a tier index. With 5 kills and 4 active tiers, Clamp(5, 0, 3) gives 3;
        /// with no active tiers it returns 0.
        /// </summary>
        public static int GetCurrentTierIndex(int playerId)
        {
            int kills = GetPlayerKillCount(playerId);
            int count = GunGameConfig.GetActiveTierCount();
            if (count <= 0) return 0;
            return Mathf.Clamp(kills, 0, count - 1);
        }

        /// <summary>
        /// Runs on every peer. Only the server despawns, schedules respawns and credits kills, but
        /// every peer puts the victim back into alivePlayers.
        /// </summary>
        public static void HandlePlayerDeath(int victimId)
        {
            if (!GunGameConfig.Enabled.Value || IsMatchOver)
                return;

            // Server/host only: despawn held weapons, clear traps and stun, schedule the respawn.
            bool isServerOp = InstanceFinder.NetworkManager != null
                              && InstanceFinder.NetworkManager.IsServer;

            if (isServerOp)
            {
                try
                {
                    // Failures here are swallowed so that the stun clear and the respawn below
                    // still happen.
                    PlayerPickup pp = GunGamePlugin.FindPickupForPlayer(victimId);
                    if (pp != null)
                        GunGameWeaponManager.DespawnHeldWeapons(pp);

                    GunGameWeaponManager.ClearPlacedTrapsForPlayer(victimId);
                }
                catch { }

                GunGameStunManager.ClearPlayerStunned(victimId);
                GunGameRespawnManager.ScheduleRespawn(victimId);
            }

            // Ensure player is alive in the game manager
            try
            {
                // Keeps the victim counted as alive in the game's list, so the game does not see
                // the death as an elimination.
                if (GameManager.Instance?.alivePlayers != null && !GameManager.Instance.alivePlayers.Contains(victimId))
                {
                    GameManager.Instance.alivePlayers.Add(victimId);
                }
            }
            catch { }

            // Server/host only: credit the kill once per death event.
            if (isServerOp)
            {
                float now = UnityEngine.Time.unscaledTime;
                // Drops duplicate death events for the same victim within 0.3 s. The time is
                // stored before the killer lookup, so even a rejected kill blocks repeats.
                if (LastDeathHandledTime.TryGetValue(victimId, out float lastHandled) && now - lastHandled < 0.3f)
                    return;
                LastDeathHandledTime[victimId] = now;

                // Returns -1 when no killer can be found; that case and a self-kill both fall
                // through to the suicide branch.
                int killerId = FindKillerPlayerId(victimId);
                int killsToWin = GunGameConfig.KillsToWin.Value;

                if (killerId >= 0 && killerId != victimId)
                {
                    // A killer credited within the last 0.2 s gets nothing for this death, for
                    // example two victims dying in the same frame to one shot.
                    if (LastKillTime.TryGetValue(killerId, out float lastKillTime) && now - lastKillTime < 0.2f)
                        return;

                    LastKillTime[killerId] = now;

                    int killsBefore = GetPlayerKillCount(killerId);
                    int killsAfter = killsBefore + 1;
                    PlayerKills[killerId] = killsAfter;
                    string killerName = GetPlayerName(killerId);
                    string victimName = GetPlayerName(victimId);
                    // The weapon named is the one for the count before this kill, that is, the
                    // weapon the killer was holding.
                    string primaryWeapon = GunGameConfig.GetPrimaryWeaponName(killsBefore);

                    // Index after the kill, shown 1-based: 2 kills before gives 3 after, index 3,
                    // shown as "4/killsToWin" unless capped.
                    int nextTier = GetCurrentTierIndex(killerId);
                    // The number shown in chat is 1-based, so index 0 is shown as 1.
                    int nextTierNumber = nextTier + 1;
                    string nextCatName = GunGameConfig.GetCategoryNameForTier(nextTier);
                    string nextHex = GunGameConfig.GetTierColorHex(nextTier, killsToWin);
                    string nextPrimaryWeapon = GunGameConfig.GetPrimaryWeaponName(nextTier);

                    GunGamePlugin.LogSource?.LogInfo($"[GunGamePlus] Kill: {killerName} killed {victimName} with {primaryWeapon} ({killsAfter}/{killsToWin}) - Reached: {nextCatName} ({nextPrimaryWeapon}) [{nextTierNumber}/{killsToWin}]");

                    // The win test uses the raw kill count, not the clamped tier. With KillsToWin
                    // 10, the tenth kill wins even if fewer tiers are configured.
                    if (killsAfter >= killsToWin)
                    {
                        BroadcastChatMessage($"<b><color=#FFD700>[Gun Game]</color></b> <b>{killerName}</b> <color=#FF4444>killed</color> <b>{victimName}</b> with <b><color=white>{primaryWeapon}</color></b> — <b><color=#00FF66>WINS THE MATCH!</color></b>");
                        IsMatchOver = true;
                        IsWinSequenceActive = true;
                        // The coroutine needs a live MonoBehaviour to run on, so it uses the
                        // plugin first and falls back to the GameManager.
                        MonoBehaviour startObj = GunGamePlugin.Instance ?? (MonoBehaviour)GameManager.Instance;
                        if (startObj != null)
                            startObj.StartCoroutine(WinSequence(killerId));
                    }
                    else
                    {
                        BroadcastChatMessage($"<b><color=#FFD700>[Gun Game]</color></b> <b>{killerName}</b> has reached: <b><color={nextHex}>{nextCatName}</color></b> (<b><color=white>{nextPrimaryWeapon}</color></b>) <color=#00FFFF>[{nextTierNumber}/{killsToWin}]</color>");
                        GunGameWeaponManager.GiveWeaponTierToPlayer(killerId, nextTier);
                    }
                }
                else
                {
                    string victimName = GetPlayerName(victimId);

                    // Under Demote, a self-kill or a death with no killer costs one kill, never
                    // going below 0. For example, 3 kills becomes 2, shown as tier 3.
                    if (GunGameConfig.SuicidePenalty.Value == SuicidePenaltyMode.Demote)
                    {
                        int currentKills = GetPlayerKillCount(victimId);
                        int newKills = Mathf.Max(0, currentKills - 1);
                        PlayerKills[victimId] = newKills;

                        int nextTier = GetCurrentTierIndex(victimId);
                        int nextTierNumber = nextTier + 1;
                        string nextCatName = GunGameConfig.GetCategoryNameForTier(nextTier);
                        string nextHex = GunGameConfig.GetTierColorHex(nextTier, killsToWin);
                        string nextPrimaryWeapon = GunGameConfig.GetPrimaryWeaponName(nextTier);

                        BroadcastChatMessage($"<b><color=#FFD700>[Gun Game]</color></b> <b>{victimName}</b> demoted to: <b><color={nextHex}>{nextCatName}</color></b> (<b><color=white>{nextPrimaryWeapon}</color></b>) <color=#00FFFF>[{nextTierNumber}/{killsToWin}]</color>");
                    }
                    else
                    {
                        BroadcastChatMessage($"<b><color=#FFD700>[Gun Game]</color></b> <b>{victimName}</b> <color=#888888>killed themselves</color>");
                    }
                }
            }
        }

        /// <summary>
        /// Test helper with no server check. It uses the same numbering as a real kill, and the
        /// chat shows nextTier + 1.
        /// </summary>
        public static void SimulateLocalKill(int playerId)
        {
            // Mirrors a real kill with no server or enabled check and no duplicate timers, and
            // marks its chat lines as a test.
            if (playerId < 0 || IsMatchOver) return;
            int killsToWin = GunGameConfig.KillsToWin.Value;
            int killsBefore = GetPlayerKillCount(playerId);
            int killsAfter = killsBefore + 1;
            PlayerKills[playerId] = killsAfter;

            string playerName = GetPlayerName(playerId);
            int nextTier = GetCurrentTierIndex(playerId);
            int nextTierNumber = nextTier + 1;
            string nextCatName = GunGameConfig.GetCategoryNameForTier(nextTier);
            string nextHex = GunGameConfig.GetTierColorHex(nextTier, killsToWin);
            string nextPrimaryWeapon = GunGameConfig.GetPrimaryWeaponName(nextTier);

            if (killsAfter >= killsToWin)
            {
                BroadcastChatMessage($"<b><color=#FFD700>[Gun Game (Test)]</color></b> <b>{playerName}</b> — <b><color=#00FF66>WINS THE MATCH!</color></b>");
                IsMatchOver = true;
                IsWinSequenceActive = true;
                // Unlike a real win, only the GameManager can host the coroutine here; if it is
                // absent the match is marked over but no round end runs.
                if (GameManager.Instance != null)
                    GameManager.Instance.StartCoroutine(WinSequence(playerId));
            }
            else
            {
                BroadcastChatMessage($"<b><color=#FFD700>[Gun Game (Test)]</color></b> <b>{playerName}</b> has reached: <b><color={nextHex}>{nextCatName}</color></b> (<b><color=white>{nextPrimaryWeapon}</color></b>) <color=#00FFFF>[{nextTierNumber}/{killsToWin}]</color>");
                GunGameWeaponManager.GiveWeaponTierToPlayer(playerId, nextTier);
            }
        }

        /// <summary>
        /// Takes one kill away, never going below 0, re-gives the weapon for the new tier and
        /// announces it, without any server or enabled check.
        /// </summary>
        public static void SimulateLocalDemote(int playerId)
        {
            if (playerId < 0 || IsMatchOver) return;
            int killsToWin = GunGameConfig.KillsToWin.Value;
            int currentKills = GetPlayerKillCount(playerId);
            int newKills = Mathf.Max(0, currentKills - 1);
            PlayerKills[playerId] = newKills;

            string playerName = GetPlayerName(playerId);
            int nextTier = GetCurrentTierIndex(playerId);
            int nextTierNumber = nextTier + 1;
            string nextCatName = GunGameConfig.GetCategoryNameForTier(nextTier);
            string nextHex = GunGameConfig.GetTierColorHex(nextTier, killsToWin);
            string nextPrimaryWeapon = GunGameConfig.GetPrimaryWeaponName(nextTier);

            BroadcastChatMessage($"<b><color=#FFD700>[Gun Game (Test)]</color></b> <b>{playerName}</b> demoted to: <b><color={nextHex}>{nextCatName}</color></b> (<b><color=white>{nextPrimaryWeapon}</color></b>) <color=#00FFFF>[{nextTierNumber}/{killsToWin}]</color>");
            GunGameWeaponManager.GiveWeaponTierToPlayer(playerId, nextTier);
        }

        // Broadcasts a chat line to all observers through the match log.
        public static void BroadcastChatMessage(string text)
        {
            try
            {
                // Does nothing if either the match log or the reflected method is missing, and any
                // exception from the call is swallowed.
                if (MatchLogs.Instance != null && _miMatchLogsSendToAll != null)
                    _miMatchLogsSendToAll.Invoke(MatchLogs.Instance, new object[] { text });
            }
            catch { }
        }

        public static string GetPlayerName(int playerId)
        {
            try
            {
                // Falls back to "Player N" when the id is unknown or the lookup throws.
                if (ClientInstance.playerInstances.TryGetValue(playerId, out ClientInstance inst) && inst != null)
                    return inst.PlayerNameTag;
            }
            catch { }
            return $"Player {playerId}";
        }

        /// <summary>
        /// Uses the player's own id as the team id when ScoreManager is absent or throws, so
        /// free-for-all scoring still has a team to credit.
        /// </summary>
        public static int GetPlayerTeamId(int playerId)
        {
            if (ScoreManager.Instance != null)
            {
                try { return ScoreManager.Instance.GetTeamId(playerId); }
                catch { }
            }
            return playerId;
        }

        /// <summary>
        /// Returns the killer's player id, or -1 when none is found or the only candidate is the
        /// victim.
        /// </summary>
        public static int FindKillerPlayerId(int victimId)
        {
            // Set when the game names a killer that no player id can be found for.
            bool unplacedKiller = false;

            // 1. Primary source: PlayerHealth.killer set by the game for this victim.
            try
            {
                PlayerHealth ph = GunGamePlugin.FindPlayerHealth(victimId);
                if (ph != null && ph.killer != null)
                {
                    int kid = GetPlayerIdFromObject(ph.killer.gameObject);
                    if (kid >= 0 && kid != victimId) return kid;
                    // The flag is set only when the game named a killer object that maps to no
                    // player; a killer that resolves to the victim leaves it unchanged.
                    unplacedKiller |= kid < 0;
                }
            }
            catch { }

            // 2. Fallback: the PlayerHealth above the victim's pickup.
            try
            {
                PlayerPickup pp = GunGamePlugin.FindPickupForPlayer(victimId);
                if (pp != null)
                {
                    PlayerHealth ph2 = pp.GetComponentInParent<PlayerHealth>();
                    if (ph2 != null && ph2.killer != null)
                    {
                        int kid = GetPlayerIdFromObject(ph2.killer.gameObject);
                        if (kid >= 0 && kid != victimId) return kid;
                        unplacedKiller |= kid < 0;
                    }
                }
            }
            catch { }

            // 3. Recently recorded attacker within the last 15 seconds.
            if (RecentAttackers.TryGetValue(victimId, out var att)
                && att.killerId >= 0 && att.killerId != victimId
                && UnityEngine.Time.time - att.timestamp < 15f)
            {
                // For example, a hit recorded at time 100 and a death at 112 gives 12 < 15, so the
                // attacker is returned; a death at 116 falls through.
                return att.killerId;
            }

            // 4. 2-player shortcut: if the game named a killer that is no player's, and there are
            // only two players, the killer must be the other one. A death by the victim's own hand
            // or with no killer named stays a self-kill.
            if (unplacedKiller && ClientInstance.playerInstances.Count == 2)
            {
                // With two players, the only key that is not the victim's belongs to the other
                // player.
                foreach (var kvp in ClientInstance.playerInstances)
                {
                    if (kvp.Key != victimId)
                    {
                        return kvp.Key;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Tries PlayerValues, ClientInstance and FirstPersonController on the object's parents and
        /// children, including inactive ones, then scans all players for a body that contains the
        /// object. Returns -1 on null input, no match, or an exception.
        /// </summary>
        public static int GetPlayerIdFromObject(GameObject obj)
        {
            if (obj == null) return -1;

            try
            {
                PlayerValues pv = obj.GetComponentInParent<PlayerValues>(true) ?? obj.GetComponentInChildren<PlayerValues>(true);
                if (pv != null && pv.sync___get_value_playerClient() != null)
                    return pv.sync___get_value_playerClient().PlayerId;

                ClientInstance ci = obj.GetComponentInParent<ClientInstance>(true) ?? obj.GetComponentInChildren<ClientInstance>(true);
                if (ci != null) return ci.PlayerId;

                FirstPersonController fpc = obj.GetComponentInParent<FirstPersonController>(true) ?? obj.GetComponentInChildren<FirstPersonController>(true);
                if (fpc != null)
                {
                    PlayerValues pv2 = fpc.GetComponent<PlayerValues>();
                    if (pv2 != null && pv2.sync___get_value_playerClient() != null)
                        return pv2.sync___get_value_playerClient().PlayerId;
                }

                // As a last resort, the object is matched against each player's body, or against
                // the reflected spawned object, by identity or by being nested under it.
                foreach (KeyValuePair<int, ClientInstance> kvp in ClientInstance.playerInstances)
                {
                    if (kvp.Value == null) continue;
                    PlayerManager pm = kvp.Value.GetComponent<PlayerManager>();
                    if (pm != null)
                    {
                        if (pm.player != null && (pm.player.gameObject == obj || obj.transform.IsChildOf(pm.player.transform)))
                            return kvp.Key;

                        if (_fiSpawnedObject != null)
                        {
                            GameObject spawned = _fiSpawnedObject.GetValue(pm) as GameObject;
                            if (spawned != null && (spawned == obj || obj.transform.IsChildOf(spawned.transform)))
                                return kvp.Key;
                        }
                    }
                }
            }
            catch { }

            return -1;
        }

        /// <summary>
        /// Waits 1.5 s so the win message can be seen. It then credits the winner's team and
        /// invokes RoundWon and CmdEndRound, waits 4 s, changes the scene, and finally resets all
        /// match state.
        /// </summary>
        private static IEnumerator WinSequence(int winnerId)
        {
            GunGamePlugin.LogSource?.LogInfo($"[GunGamePlus] Starting win sequence for player {winnerId}");
            yield return new WaitForSeconds(1.5f);

            int winnerTeamId = GetPlayerTeamId(winnerId);
            bool roundEnded = false;
            try
            {
                if (ScoreManager.Instance != null)
                    ScoreManager.Instance.AddRoundScore(winnerTeamId, 1);

                if (_miRoundWon != null && GameManager.Instance != null)
                    _miRoundWon.Invoke(GameManager.Instance, new object[] { winnerTeamId });

                if (RoundManager.Instance != null)
                {
                    RoundManager.Instance.CmdEndRound(winnerTeamId);
                    // Set only after CmdEndRound returns without throwing; the scene change below
                    // depends on it.
                    roundEnded = true;
                }
            }
            catch (Exception ex)
            {
                GunGamePlugin.LogSource?.LogError($"[GunGamePlus] WinSequence round end error: {ex}");
            }

            yield return new WaitForSeconds(4f);

            if (roundEnded)
            {
                try
                {
                    if (SceneMotor.Instance != null)
                        SceneMotor.Instance.ChangeNetworkScene();
                }
                catch (Exception ex)
                {
                    GunGamePlugin.LogSource?.LogError($"[GunGamePlus] ChangeNetworkScene error: {ex}");
                }
            }

            // Runs even when the round end or the scene change failed, so the next match always
            // starts from clean counters.
            ResetMatchState();
        }
    }
}
