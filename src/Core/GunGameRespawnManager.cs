using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using GunGamePlus.Config;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace GunGamePlus.Core
{
    /// <summary>
    /// Owns respawn scheduling in GunGame+. On server death it derives a valid
    /// respawn position (prefers map spawns, spaced apart from alive players),
    /// removes the old character, spawns a new one, then re-arms the player at
    /// their current weapon tier and grants post-spawn i-frames. A periodic
    /// server check respawns any player left without a live character.
    /// </summary>
    public static class GunGameRespawnManager
    {
        private static MethodInfo _miRpcLogicCmdRespawn;
        private static MethodInfo _miSpawnPlayer4;
        private static MethodInfo _miPopulateSpawnPoints;
        private static MethodInfo _miSetActiveSpawnPoints;
        private static MethodInfo _miReturnSpawnPoint;
        private static FieldInfo _fiSpawnedObject;

        /// <summary>
        /// Per-player cooldown so a player only has one respawn in flight.
        /// Each entry holds when the respawn is due and expires 3s after it.
        /// </summary>
        private static readonly Dictionary<int, float> RespawnsInProgress = new Dictionary<int, float>();

        /// <summary>
        /// Cancel token: if another death happens for the same player while a
        /// respawn is already in-flight, stop looping.
        /// </summary>
        private static readonly Dictionary<int, int> RespawnSequence = new Dictionary<int, int>();

        /// <summary>
        /// Player IDs currently protected by post-spawn i-frames.
        /// </summary>
        private static readonly Dictionary<int, float> InvulnerabilityUntil = new Dictionary<int, float>();

        /// <summary>
        /// Players that have been respawned at least once in the current scene.
        /// Until then the server check leaves them alone for the first 10s after
        /// the scene was loaded.
        /// </summary>
        private static readonly HashSet<int> InitialSpawnDone = new HashSet<int>();

        /// <summary>
        /// Time the current scene was loaded. Gates the server alive check.
        /// </summary>
        public static float SceneLoadedTime { get; set; } = 0f;

        static GunGameRespawnManager()
        {
            // Failures are only logged; every cached member is null-checked before use.
            CacheReflection();
        }

        private static void CacheReflection()
        {
            try
            {
                // Takes the first method whose name starts with this prefix. GetMethods has no
                // guaranteed order, so if several match, which one is picked is not fixed.
                _miRpcLogicCmdRespawn = typeof(PlayerManager)
                    .GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name.StartsWith("RpcLogic___CmdRespawn"));

                // Matches exactly (int, int, Vector3, Quaternion). With no such overload this
                // stays null and the coroutine uses the command fallback.
                _miSpawnPlayer4 = typeof(PlayerManager).GetMethod("SpawnPlayer",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                    null, new[] { typeof(int), typeof(int), typeof(Vector3), typeof(Quaternion) }, null);

                _miPopulateSpawnPoints = typeof(PlayerManager).GetMethod("PopulateSpawnPoints",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                _miSetActiveSpawnPoints = typeof(PlayerManager).GetMethod("SetActiveSpawnPoints",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                _miReturnSpawnPoint = typeof(PlayerManager).GetMethod("ReturnSpawnPoint",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                // NonPublic only, so a public field of this name would not be found.
                _fiSpawnedObject = typeof(PlayerManager).GetField("SpawnedObject",
                    BindingFlags.NonPublic | BindingFlags.Instance);

                GunGamePlugin.LogSource?.LogInfo($"[GunGamePlus] RespawnManager reflection: CmdRespawnLogic={(_miRpcLogicCmdRespawn != null ? _miRpcLogicCmdRespawn.Name : "NULL")}");
            }
            catch (Exception ex)
            {
                GunGamePlugin.LogSource?.LogError($"[GunGamePlus] RespawnManager reflection error: {ex}");
            }
        }

        /// <summary>
        /// Reset all tracked per-player respawn state when the map changes.
        /// </summary>
        public static void ResetState()
        {
            SceneLoadedTime = Time.unscaledTime;
            RespawnsInProgress.Clear();
            // The counters move on instead of restarting, so a respawn still waiting from the old
            // map exits instead of spawning a character in the new one.
            foreach (int id in new List<int>(RespawnSequence.Keys)) RespawnSequence[id]++;
            InvulnerabilityUntil.Clear();
            InitialSpawnDone.Clear();
            GunGameStunManager.Reset();
            // Restarts the 0.5s throttle on the scaled clock that ServerCheckAllPlayersAlive
            // compares against.
            _lastServerCheckTime = Time.time;
        }

        /// <summary>
        /// Mark a player as having been spawned in the current scene, so the
        /// server check no longer waits out the initial 10s for them.
        /// </summary>
        public static void MarkInitialSpawn(int playerId)
        {
            // Negative ids are ignored.
            if (playerId >= 0)
                InitialSpawnDone.Add(playerId);
        }

        /// <summary>
        /// Grant a player post-spawn i-frames. A duration of 0 or less clears them.
        /// </summary>
        public static void SetPlayerInvulnerable(int playerId, float duration)
        {
            if (duration > 0f)
            {
                // Uses scaled Time.time, unlike the unscaled respawn window.
                InvulnerabilityUntil[playerId] = Time.time + duration;
            }
            else
            {
                InvulnerabilityUntil.Remove(playerId);
            }
        }

        /// <summary>
        /// Check if a player is currently in i-frames.
        /// Lazily clears expired entries. Safe to call repeatedly.
        /// </summary>
        public static bool IsPlayerInvulnerable(int playerId)
        {
            if (InvulnerabilityUntil.TryGetValue(playerId, out var until))
            {
                if (Time.time <= until)
                    return true;
                // Expired entries are removed only when queried.
                InvulnerabilityUntil.Remove(playerId);
            }
            return false;
        }

        /// <summary>
        /// Clear the invulnerability state of a player.
        /// </summary>
        public static void ClearPlayerInvulnerability(int playerId)
        {
            InvulnerabilityUntil.Remove(playerId);
        }

        public static bool IsRespawnInProgress(int playerId)
        {
            if (RespawnsInProgress.TryGetValue(playerId, out float startTime))
            {
                // The 3s window runs on unscaled time from when the respawn is due, while the
                // coroutine's delay is a scaled WaitForSeconds. If time is slowed, the entry lapses
                // before the respawn runs and a later ScheduleRespawn can start a second
                // coroutine; the sequence check then makes the earlier one exit.
                if (Time.unscaledTime - startTime < 3f)
                    return true;
                RespawnsInProgress.Remove(playerId);
            }
            return false;
        }

        /// <summary>
        /// Schedule a respawn. Accepts any player regardless of
        /// how they died (knife, env, projectile index=-1, whatever).
        /// </summary>
        public static void ScheduleRespawn(int playerId)
        {
            if (GunGameManager.IsMatchOver) return;

            NetworkManager nm = InstanceFinder.NetworkManager;
            if (nm == null || !nm.IsServer) return;

            if (IsRespawnInProgress(playerId)) return;

            if (!RespawnSequence.ContainsKey(playerId)) RespawnSequence[playerId] = 0;
            // Each schedule bumps the player's counter. A coroutine holding an older value exits
            // after its wait instead of spawning a second character.
            int seq = ++RespawnSequence[playerId];

            // Each id adds 0.12s on top of the floored config delay, so players who die together
            // come back at different times. Example: a configured delay of 2 for player 5 gives 2
            // + 0.6 = 2.6s. The 0.25s floor applies to the configured part only.
            float delay = Mathf.Max(0.25f, GunGameConfig.RespawnDelay.Value) + (playerId * 0.12f);
            RespawnsInProgress[playerId] = Time.unscaledTime + delay;

            MonoBehaviour owner = GunGamePlugin.Instance ?? (MonoBehaviour)GameManager.Instance;
            if (owner != null)
            {
                owner.StartCoroutine(RespawnCoroutine(playerId, delay, seq));
            }
            else
            {
                // Without a host for the coroutine, the entry is dropped so the player is not
                // blocked for 3s.
                RespawnsInProgress.Remove(playerId);
            }
        }

        private static float _lastServerCheckTime = 0f;

        /// <summary>
        /// Server-side safety net: at most every 0.5s, verify every connected player
        /// still has a live character (not null / not despawned / not killed) and
        /// schedule a respawn for any that doesn't.
        /// </summary>
        public static void ServerCheckAllPlayersAlive()
        {
            if (GunGameManager.IsMatchOver) return;

            NetworkManager nm = InstanceFinder.NetworkManager;
            if (nm == null || !nm.IsServer) return;

            if (PauseManager.Instance != null)
            {
                if (PauseManager.Instance.inMainMenu || PauseManager.Instance.inVictoryMenu)
                    return;
            }

            // Nobody is checked for the first 6s after a scene load. From 6s to 10s, only players
            // already marked by MarkInitialSpawn are checked.
            if (Time.unscaledTime - SceneLoadedTime < 6f) return;

            // The throttle runs on scaled time, while the scene gate above uses unscaled time.
            if (Time.time - _lastServerCheckTime < 0.5f) return;
            _lastServerCheckTime = Time.time;

            try
            {
                // ScheduleRespawn changes only this class's dictionaries, never the collection
                // being iterated.
                foreach (var kvp in ClientInstance.playerInstances)
                {
                    int playerId = kvp.Key;
                    ClientInstance ci = kvp.Value;
                    if (ci == null) continue;

                    if (IsRespawnInProgress(playerId)) continue;

                    // Players not yet spawned in this scene are left alone for the
                    // first 10s after the scene was loaded.
                    bool awaitingInitialSpawn = !InitialSpawnDone.Contains(playerId) && (Time.unscaledTime - SceneLoadedTime < 10f);
                    if (awaitingInitialSpawn)
                        continue;

                    PlayerManager pm = ci.GetComponent<PlayerManager>();
                    if (!IsPlayerAliveAndValid(pm, playerId))
                    {
                        ScheduleRespawn(playerId);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Collect every available spawn point registered on this client. We look
        /// in CurrentSpawnPoints / SpawnPoint4v4 / SpawnPoint1v1 fields first because
        /// those are the PlayerManager originals, then fall back to the GameObject
        /// tags.
        /// </summary>
        public static List<SpawnPoint> GetAllSpawnPoints(PlayerManager pm)
        {
            List<SpawnPoint> all = new List<SpawnPoint>();
            if (pm != null)
            {
                try
                {
                    SpawnPoint[] cur = typeof(PlayerManager).GetField("CurrentSpawnPoints",
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(pm) as SpawnPoint[];
                    if (cur != null) all.AddRange(cur.Where(sp => sp != null));

                    SpawnPoint[] fourv = typeof(PlayerManager).GetField("SpawnPoint4v4",
                        BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(pm) as SpawnPoint[];
                    if (fourv != null) all.AddRange(fourv.Where(sp => sp != null));

                    SpawnPoint[] one = typeof(PlayerManager).GetField("SpawnPoint1v1",
                        BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(pm) as SpawnPoint[];
                    if (one != null) all.AddRange(one.Where(sp => sp != null));
                }
                catch { }
            }

            // Fallback to tag scan and a scene-wide search.
            try
            {
                GameObject tag4 = GameObject.FindGameObjectWithTag("Spawnpoints4Player");
                // Passing true includes inactive points. FindObjectsOfType below returns active
                // ones only.
                if (tag4 != null) all.AddRange(tag4.GetComponentsInChildren<SpawnPoint>(true));

                GameObject tag1v1 = GameObject.FindGameObjectWithTag("Spawnpoints");
                if (tag1v1 != null) all.AddRange(tag1v1.GetComponentsInChildren<SpawnPoint>(true));

                SpawnPoint[] found = UnityEngine.Object.FindObjectsOfType<SpawnPoint>();
                if (found != null) all.AddRange(found);
            }
            catch { }

            // Deduplicate: same position within 0.5m.
            List<SpawnPoint> unique = new List<SpawnPoint>();
            foreach (SpawnPoint sp in all)
            {
                if (sp == null) continue;
                bool exists = false;
                foreach (SpawnPoint u in unique)
                {
                    // The same point usually appears several times, once from a field, a tag root
                    // and the scene scan. Entries within 0.5m collapse to the first seen, so
                    // field-sourced points win. The cost is quadratic in the number of points.
                    if (Vector3.Distance(sp.transform.position, u.transform.position) < 0.5f)
                    {
                        exists = true;
                        break;
                    }
                }
                if (!exists) unique.Add(sp);
            }
            return unique;
        }

        /// <summary>
        /// Raycast down from a candidate position onto collidable world and pull the
        /// position up to the floor so characters don't spawn embedded inside walls
        /// or under the floor. Returns whether a safe position was found; if not,
        /// safePos stays the original candidate.
        /// </summary>
        public static bool TryGetSafeGroundedPosition(Vector3 candidate, out Vector3 safePos)
        {
            safePos = candidate;

            // Cast straight down from 2m above so the point we lift is guaranteed
            // to start outside any surface it enters. Hits on triggers or on
            // Player(7) / Triggers(9) layers are rejected.
            if (Physics.Raycast(candidate + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 8f)
                && !hit.collider.isTrigger
                && hit.collider.gameObject.layer != 7
                && hit.collider.gameObject.layer != 9)
            {
                Vector3 lifted = hit.point + Vector3.up * 0.15f;
                // Sanity: capsule overlap check so we don't plop onto a thin ledge
                // that puts the player's head into a ceiling.
                if (!Physics.CheckCapsule(lifted + Vector3.up * 0.3f, lifted + Vector3.up * 1.5f, 0.35f))
                {
                    safePos = lifted;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Select a spawn point that maximizes distance from every currently alive player.
        /// Also:
        ///   - When crowded, tries grounded scatter points around the spawn so players
        ///     aren't clipped into the floor/walls.
        ///   - Faces the character away from the nearest enemy.
        /// Falls back to the player manager's own position if no spawn points exist.
        /// </summary>
        public static (Vector3, Quaternion) GetDistinctSpawnPoint(PlayerManager pm, int playerId)
        {
            try
            {
                List<SpawnPoint> allSpawns = GetAllSpawnPoints(pm);
                if (allSpawns.Count == 0)
                {
                    // Last-ditch fallback: place them at the player manager's position (lift off floor).
                    if (pm != null && pm.transform.position != Vector3.zero)
                    {
                        if (TryGetSafeGroundedPosition(pm.transform.position, out var safe))
                            return (safe, Quaternion.identity);
                        return (pm.transform.position + Vector3.up * 0.15f, Quaternion.identity);
                    }
                    return (new Vector3(0, 2f, 0), Quaternion.identity);
                }

                // Collect live enemy positions on the server. Used as the driver for
                // each candidate spawn's score and for the final facing direction.
                List<Vector3> alivePositions = new List<Vector3>();
                foreach (var other in ClientInstance.playerInstances)
                {
                    if (other.Key == playerId) continue;
                    if (other.Value == null) continue;
                    PlayerManager otherPm = other.Value.GetComponent<PlayerManager>();
                    // The ?. operator bypasses Unity's overloaded null check, so a destroyed but
                    // still referenced player passes the first test; the implicit bool conversion
                    // catches it. The other "x != null && x" pairs follow the same rule.
                    GameObject otherObj = (otherPm?.player != null && otherPm.player) ? otherPm.player.gameObject : null;
                    if (otherObj == null && _fiSpawnedObject != null && otherPm != null)
                    {
                        try
                        {
                            GameObject s2 = _fiSpawnedObject.GetValue(otherPm) as GameObject;
                            if (s2 != null && s2) otherObj = s2;
                        }
                        catch { }
                    }
                    if (otherObj != null && otherObj && otherObj.activeInHierarchy)
                    {
                        PlayerHealth oh = otherObj.GetComponent<PlayerHealth>();
                        if (oh != null && !oh.sync___get_value_isKilled() && oh.sync___get_value_health() > 0f)
                        {
                            alivePositions.Add(otherObj.transform.position);
                        }
                    }
                }

                // Score each spawn: closest distance to any alive player.
                SpawnPoint bestSpawn = null;
                float bestScore = -1f;

                foreach (SpawnPoint sp in allSpawns)
                {
                    float closestDist = float.MaxValue;
                    if (alivePositions.Count == 0)
                    {
                        // With no alive enemies every spawn gets a random score between 10 and 30.
                        // The highest one is therefore a random pick rather than always the first
                        // listed.
                        closestDist = UnityEngine.Random.Range(10f, 30f);
                    }
                    else
                    {
                        foreach (Vector3 ap in alivePositions)
                        {
                            float d = Vector3.Distance(sp.transform.position, ap);
                            if (d < closestDist) closestDist = d;
                        }
                    }

                    // The strict comparison keeps the earlier spawn on ties. Because bestScore
                    // starts at -1, the first spawn is always taken at minimum.
                    if (closestDist > bestScore)
                    {
                        bestScore = closestDist;
                        bestSpawn = sp;
                    }
                }

                if (bestSpawn == null)
                {
                    int fallbackIndex = Mathf.Abs(playerId) % allSpawns.Count;
                    bestSpawn = allSpawns[fallbackIndex];
                }

                // Lift the spawn point slightly above its stored position.
                Vector3 chosenPos = bestSpawn.transform.position + Vector3.up * 0.15f;
                // Applies only when the nearest enemy is closer than 3.5m. The four candidates sit
                // 3.5m in front of, behind, right of and left of the spawn. One replaces the spawn
                // only if it grounds and is strictly farther from every enemy than the spawn was.
                if (bestScore < 3.5f && alivePositions.Count > 0)
                {
                    // Crowded anyway: try scatter points around the spawn that are
                    // farther from the cluster. Still ground each candidate.
                    Vector3[] scatter = new Vector3[]
                    {
                        bestSpawn.transform.forward * 3.5f,
                        -bestSpawn.transform.forward * 3.5f,
                        bestSpawn.transform.right * 3.5f,
                        -bestSpawn.transform.right * 3.5f
                    };

                    Vector3 scatterPos = chosenPos;
                    float scatterScore = bestScore;
                    foreach (Vector3 offset in scatter)
                    {
                        if (TryGetSafeGroundedPosition(bestSpawn.transform.position + offset, out Vector3 grounded))
                        {
                            float d = float.MaxValue;
                            foreach (Vector3 ap in alivePositions)
                            {
                                float cd = Vector3.Distance(grounded, ap);
                                if (cd < d) d = cd;
                            }
                            if (d > scatterScore)
                            {
                                scatterScore = d;
                                scatterPos = grounded;
                            }
                        }
                    }
                    chosenPos = scatterPos;
                }

                // Orient the character: start from the spawn's own Y rotation, then
                // override Y to face away from the nearest alive enemy if one exists.
                // Pitch and roll stay level.
                Quaternion chosenRot = Quaternion.Euler(0f, bestSpawn.transform.eulerAngles.y, 0f);

                if (alivePositions.Count > 0)
                {
                    // Measured from the final position, which may be a scatter point rather than
                    // the spawn itself.
                    Vector3 nearest = alivePositions.OrderBy(p => Vector3.Distance(chosenPos, p)).First();
                    Vector3 away = chosenPos - nearest;
                    away.y = 0f;
                    // Requires more than 0.1m of horizontal separation. A near-zero vector gives
                    // no usable direction, so the spawn's own yaw is kept.
                    if (away.sqrMagnitude > 0.01f)
                    {
                        chosenRot = Quaternion.LookRotation(away.normalized, Vector3.up);
                    }
                }

                return (chosenPos, chosenRot);
            }
            catch (Exception ex)
            {
                GunGamePlugin.LogSource?.LogWarning($"[GunGamePlus] GetDistinctSpawnPoint error: {ex.Message}");
            }
            if (pm != null && pm.transform.position != Vector3.zero)
                return (pm.transform.position + Vector3.up * 0.15f, Quaternion.identity);
            return (new Vector3(0, 2f, 0), Quaternion.identity);
        }

        // ------------------------------------------------------------
        // STATE CHECKS
        // ------------------------------------------------------------

        public static bool IsPlayerAliveAndValid(PlayerManager pm, int playerId)
        {
            if (pm == null)
            {
                // PlayerManager object was destroyed — try to find one via playerInstances
                pm = FindPlayerManager(playerId);
                if (pm == null) return false;
            }

            GameObject playerObj = null;
            if (pm.player != null && pm.player)
            {
                playerObj = pm.player.gameObject;
            }
            else if (_fiSpawnedObject != null)
            {
                try
                {
                    GameObject spawned = _fiSpawnedObject.GetValue(pm) as GameObject;
                    if (spawned != null && spawned) playerObj = spawned;
                }
                catch { }
            }

            if (playerObj == null || !playerObj.activeInHierarchy) return false;

            PlayerHealth health = playerObj.GetComponent<PlayerHealth>();
            if (health == null) return false;
            if (health.sync___get_value_isKilled()) return false;
            if (health.sync___get_value_health() <= 0f) return false;

            NetworkObject netObj = playerObj.GetComponent<NetworkObject>();
            // A character that is not network-spawned counts as dead even with health left.
            if (netObj == null || !netObj.IsSpawned) return false;

            return true;
        }

        public static PlayerManager FindPlayerManager(int playerId)
        {
            if (ClientInstance.playerInstances.TryGetValue(playerId, out var ci)
                && ci != null && ci)
            {
                PlayerManager p = ci.GetComponent<PlayerManager>();
                if (p != null && p) return p;
            }

            try
            {
                PlayerManager[] all = UnityEngine.Object.FindObjectsOfType<PlayerManager>();
                foreach (PlayerManager p in all)
                {
                    if (p == null || !p) continue;
                    ClientInstance c = p.GetComponent<ClientInstance>();
                    if (c != null && c.PlayerId == playerId) return p;
                }
            }
            catch { }
            return null;
        }

        public static ClientInstance FindClientInstance(int playerId)
        {
            if (ClientInstance.playerInstances.TryGetValue(playerId, out var ci)
                && ci != null && ci)
                return ci;

            try
            {
                ClientInstance[] all = UnityEngine.Object.FindObjectsOfType<ClientInstance>();
                foreach (ClientInstance c in all)
                {
                    if (c != null && c.PlayerId == playerId) return c;
                }
            }
            catch { }
            return null;
        }

        // ------------------------------------------------------------
        // MOVEMENT RELEASE
        //
        // Called on the alive-and-set-up respawn character. Skipped while the
        // player is stunned.
        // ------------------------------------------------------------

        public static void UnfreezePlayerControls(int playerId)
        {
            // Stunned players keep their frozen controls here, and the shared pause flags are left
            // untouched.
            if (GunGameStunManager.IsPlayerStunned(playerId)) return;

            try
            {
                PlayerManager pm = FindPlayerManager(playerId);
                if (pm != null && pm.player != null && pm.player)
                {
                    pm.player.sync___set_value_canMove(true, true);
                    pm.player.startOfRound = false;
                }

                // These flags are shared, not per player. Every respawn clears the between-rounds
                // and pause state for everyone on this instance.
                PauseManager.BetweenRounds = false;
                if (PauseManager.Instance != null)
                {
                    PauseManager.Instance.startRound = false;
                    PauseManager.Instance.pause = false;
                    PauseManager.Instance.otherPauseBools = false;
                }
            }
            catch { }
        }

        // ------------------------------------------------------------
        // THE COROUTINE — single deterministic server respawn sequence
        //
        //   1. DESPAWN + CLEANUP OLD BODY (server only)
        //   2. RECONFIGURE SPAWN POINTS + SPAWN NEW PLAYER
        //   3. SETUP + FINISH
        // ------------------------------------------------------------

        private static IEnumerator RespawnCoroutine(int playerId, float delay, int seq)
        {
            yield return new WaitForSeconds(delay);
            // Every early exit removes the in-progress entry, so the periodic check can reschedule
            // at once instead of waiting out the 3s window. A superseded one leaves it: it belongs to
            // the newer respawn.
            if (GunGameManager.IsMatchOver) { RespawnsInProgress.Remove(playerId); yield break; }
            if (RespawnSequence.TryGetValue(playerId, out int cur) && cur != seq) yield break;

            var nm = InstanceFinder.NetworkManager;
            if (nm == null || !nm.IsServer) { RespawnsInProgress.Remove(playerId); yield break; }

            PlayerManager targetPm = FindPlayerManager(playerId);
            if (targetPm == null)
            {
                // One retry after 0.2s. A second miss abandons this respawn.
                yield return new WaitForSeconds(0.2f);
                targetPm = FindPlayerManager(playerId);
            }

            if (targetPm == null)
            {
                GunGamePlugin.LogSource?.LogWarning($"[GunGamePlus] PlayerManager not found for player {playerId} during respawn.");
                RespawnsInProgress.Remove(playerId);
                yield break;
            }

            // ==========================================================
            // PHASE 1 — DESPAWN + CLEANUP on SERVER
            // ==========================================================
            try
            {
                GameObject toDespawn = null;
                if (targetPm.player != null && targetPm.player)
                {
                    toDespawn = targetPm.player.gameObject;
                }
                else if (_fiSpawnedObject != null)
                {
                    var spawned = _fiSpawnedObject.GetValue(targetPm) as GameObject;
                    if (spawned != null && spawned) toDespawn = spawned;
                }

                if (toDespawn != null && toDespawn)
                {
                    // Network-spawned objects go through the server despawn so clients drop them
                    // too. Anything else is destroyed locally.
                    var netObj = toDespawn.GetComponent<NetworkObject>();
                    if (netObj != null && netObj.IsSpawned)
                        nm.ServerManager.Despawn(netObj, FishNet.Object.DespawnType.Destroy);
                    else
                        UnityEngine.Object.Destroy(toDespawn);
                }

                // Both references are cleared before spawning. A failed spawn therefore leaves no
                // character, which IsPlayerAliveAndValid reports as dead.
                targetPm.player = null;
                _fiSpawnedObject?.SetValue(targetPm, null);
            }
            catch (Exception ex)
            {
                GunGamePlugin.LogSource?.LogWarning($"[GunGamePlus] Cleanup old character error: {ex.Message}");
            }

            // ==========================================================
            // PHASE 2 — SPAWN NEW PLAYER
            // ==========================================================
            try
            {
                // Invoked with no arguments before the spawn points are read below. Failures are
                // ignored; the tag and scene scans in GetAllSpawnPoints still supply points.
                _miPopulateSpawnPoints?.Invoke(targetPm, null);
                _miSetActiveSpawnPoints?.Invoke(targetPm, null);
            }
            catch { }

            // Pick a safe, grounded spawn far from alive enemies and facing away
            // from the cluster. This runs on the server so character spawn +
            // Raycast physics + alive-player lookup are all authoritative.
            var (spawnPos, rot) = GetDistinctSpawnPoint(targetPm, playerId);

            int suitIdx = CosmeticsManager.Instance != null ? CosmeticsManager.Instance.currentsuitIndex : 0;
            int cigIdx = CosmeticsManager.Instance != null ? CosmeticsManager.Instance.currentcigIndex : 0;

            try
            {
                // Only the four-argument overload uses the position and rotation chosen above. The
                // command fallback takes no arguments, so the chosen spawn is not applied on that
                // path.
                if (_miSpawnPlayer4 != null)
                {
                    _miSpawnPlayer4.Invoke(targetPm, new object[] { suitIdx, cigIdx, spawnPos, rot });
                    GunGamePlugin.LogSource?.LogInfo($"[GunGamePlus] SpawnPlayer(4) invoked for player {playerId} at {spawnPos}");
                }
                else if (_miRpcLogicCmdRespawn != null)
                {
                    _miRpcLogicCmdRespawn.Invoke(targetPm, null);
                }
            }
            catch (Exception ex)
            {
                GunGamePlugin.LogSource?.LogError($"[GunGamePlus] SpawnPlayer error: {ex}");
                RespawnsInProgress.Remove(playerId);
                yield break;
            }

            // Setup below reads targetPm.player, so it depends on the spawn having assigned it
            // within this 0.1s. Otherwise the player is left unarmed and only a warning is logged.
            yield return new WaitForSeconds(0.10f);

            // ==========================================================
            // PHASE 3 — SETUP
            // ==========================================================
            {
                if (targetPm.player != null && targetPm.player)
                {
                    GunGameRespawnManager.MarkInitialSpawn(playerId);

                    var aliveList = GameManager.Instance?.alivePlayers;
                    // Adds the player to the game's alive list, at most once.
                    if (aliveList != null && !aliveList.Contains(playerId)) aliveList.Add(playerId);

                    if (targetPm.player.setupScript != null)
                    {
                        typeof(PlayerSetup).GetField("wasMoving", BindingFlags.NonPublic | BindingFlags.Instance)?
                            .SetValue(targetPm.player.setupScript, true);

                        try { targetPm.player.setupScript.EnableTaserEffectServer(); } catch { }
                    }

                    // Release movement.
                    try { targetPm.SetPlayerMove(true); } catch { }

                    GunGameRespawnManager.UnfreezePlayerControls(playerId);

                    int tierIndex = GunGameManager.GetCurrentTierIndex(playerId);
                    GunGameWeaponManager.GiveWeaponTierToPlayer(playerId, tierIndex);

                    // Post-spawn invulnerability (i-frames). Duration comes from the
                    // config; 0 disables the feature.
                    float iframes = GunGameConfig.SpawnIFramesDuration != null ? GunGameConfig.SpawnIFramesDuration.Value : 1.5f;
                    if (iframes > 0f)
                        GunGameRespawnManager.SetPlayerInvulnerable(playerId, iframes);

                    GunGamePlugin.LogSource?.LogInfo($"[GunGamePlus] Player {playerId} successfully respawned and armed!");
                }
                else
                {
                    GunGamePlugin.LogSource?.LogWarning($"[GunGamePlus] targetPm.player was not set after spawn for player {playerId}");
                }
            }

            // Reached both after a successful setup and after the warning.
            RespawnsInProgress.Remove(playerId);
        }

    }
}
