/*
 * Hooks on spawning and the round-start flow. SpawnPlayer2Prefix redirects a spawn to SpawnPlayer
 * with a point chosen by GunGameRespawnManager, and SpawnPlayerPostfix then, on the server,
 * registers the player as alive, gives the weapon of their current tier and grants spawn i-frames,
 * while the owner clears pause state and unfreezes controls. Round-start waits are replaced so
 * players can move at once, and SetPlayerMovePrefix turns freeze requests into movement resets
 * that respect stuns. PlayerSetupOnStartClientPostfix wires the local controller into Settings,
 * Crosshair and PlayerManager and switches rendering from the scene camera to the player's camera.
 * The same four pause fields are cleared in several hooks so no path leaves the player paused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet;
using FishNet.Object;
using GunGamePlus.Config;
using GunGamePlus.Core;
using HarmonyLib;
using UnityEngine;

namespace GunGamePlus.Patches
{
    public static partial class PlayerPatches
    {
        public static bool SpawnPlayer2Prefix(PlayerManager __instance, int suitIndex, int cigIndex)
        {
            if (!GunGameConfig.Enabled.Value || __instance == null)
                return true;

            try
            {
                ClientInstance ci = __instance.GetComponent<ClientInstance>();
                // Falls back to id 0 when the PlayerManager has no ClientInstance.
                int localPlayerId = ci != null ? ci.PlayerId : 0;

                // The initial spawn is marked before the spawn point is chosen.
                GunGameRespawnManager.MarkInitialSpawn(localPlayerId);

                var (spawnPos, spawnRot) = GunGameRespawnManager.GetDistinctSpawnPoint(__instance, localPlayerId);

                // SpawnPlayer is found by its exact (int, int, Vector3, Quaternion) signature; if
                // it is missing or anything throws, the method returns true and SpawnPlayer2 runs
                // unchanged.
                MethodInfo spawnPlayerMethod = typeof(PlayerManager).GetMethod(
                    "SpawnPlayer",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(int), typeof(int), typeof(Vector3), typeof(Quaternion) },
                    null
                );

                if (spawnPlayerMethod != null)
                {
                    spawnPlayerMethod.Invoke(__instance, new object[] { suitIndex, cigIndex, spawnPos, spawnRot });
                    // Skips SpawnPlayer2 because SpawnPlayer has already been called with the
                    // chosen point.
                    return false; 
                }
            }
            catch (Exception ex)
            {
                GunGamePlugin.LogSource?.LogError($"[GunGamePlus] SpawnPlayer2Prefix error: {ex}");
            }

            return true;
        }

        public static void SpawnPlayerPostfix(PlayerManager __instance)
        {
            if (!GunGameConfig.Enabled.Value || __instance == null)
                return;

            ClientInstance ci = __instance.GetComponent<ClientInstance>();
            if (ci == null)
                return;

            int id = ci.PlayerId;
            // A negative id means no valid player, so nothing is registered.
            if (id < 0)
                return;

            // Marked again here so spawns that did not go through SpawnPlayer2Prefix are covered
            // too.
            GunGameRespawnManager.MarkInitialSpawn(id);

            // Registration, weapons and i-frames are server-only.
            if (InstanceFinder.NetworkManager != null && InstanceFinder.NetworkManager.IsServer)
            {
                if (GameManager.Instance != null && GameManager.Instance.alivePlayers != null)
                {
                    // The Contains check keeps a respawning player from being listed twice.
                    if (!GameManager.Instance.alivePlayers.Contains(id))
                        GameManager.Instance.alivePlayers.Add(id);
                }

                if (__instance.player != null && __instance.player.setupScript != null)
                {
                    // Sets the private wasMoving field to true through reflection; a missing field
                    // is skipped by ?.
                    typeof(PlayerSetup).GetField("wasMoving", BindingFlags.Instance | BindingFlags.NonPublic)
                        ?.SetValue(__instance.player.setupScript, true);

                    try { __instance.player.setupScript.EnableTaserEffectServer(); } catch { }
                } 
                // The player's weapon is re-given from their current tier on every spawn; a tier
                // index of 0 also triggers AnnounceRoundOne.
                int tier = GunGameManager.GetCurrentTierIndex(id);
                GunGameWeaponManager.GiveWeaponTierToPlayer(id, tier);

                if (tier == 0)
                    GunGameManager.AnnounceRoundOne();

                // Defaults to 1.5 seconds when the config entry is null; zero or a negative value
                // grants no i-frames.
                float iframeDuration = GunGameConfig.SpawnIFramesDuration?.Value ?? 1.5f;
                if (iframeDuration > 0f)
                    GunGameRespawnManager.SetPlayerInvulnerable(id, iframeDuration);
            }

            // Runs on the owning client, whether or not it is also the server.
            if (__instance.IsOwner)
            {
                PauseManager.BetweenRounds = false;
                if (PauseManager.Instance != null)
                {
                    PauseManager.Instance.startRound = false;
                    PauseManager.Instance.pause = false;
                    PauseManager.Instance.otherPauseBools = false;
                }
                // Uses the id from ClientInstance, which was checked to be non-negative above.
                GunGameRespawnManager.UnfreezePlayerControls(id);
            }
        }

        /// <summary>
        /// While the mode is on and the match is not over, the round-start coroutine is never
        /// started and the player is released at once; after the match ends the original runs
        /// again.
        /// </summary>
        public static bool WaitForRoundStartCoroutineStartPrefix(PlayerManager __instance)
        {
            if (GunGameConfig.Enabled.Value && !GunGameManager.IsMatchOver)
            {
                try
                {
                    if (__instance != null)
                    {
                        __instance.SetPlayerMove(true);
                        if (__instance.player != null)
                        {
                            __instance.player.sync___set_value_canMove(true, true);
                            __instance.player.startOfRound = false;
                        }
                    }
                    PauseManager.BetweenRounds = false;
                    if (PauseManager.Instance != null)
                    {
                        PauseManager.Instance.startRound = false;
                        PauseManager.Instance.pause = false;
                        PauseManager.Instance.otherPauseBools = false;
                    }
                }
                catch { }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same release as above, but for the coroutine method itself, whose return value must be
        /// set when the original is skipped.
        /// </summary>
        public static bool WaitForRoundStartPrefix(PlayerManager __instance, ref IEnumerator __result)
        {
            if (GunGameConfig.Enabled.Value && !GunGameManager.IsMatchOver)
            {
                try
                {
                    if (__instance != null)
                    {
                        __instance.SetPlayerMove(true);
                        if (__instance.player != null)
                        {
                            __instance.player.sync___set_value_canMove(true, true);
                            __instance.player.startOfRound = false;
                        }
                    }
                    PauseManager.BetweenRounds = false;
                    if (PauseManager.Instance != null)
                    {
                        PauseManager.Instance.startRound = false;
                        PauseManager.Instance.pause = false;
                        PauseManager.Instance.otherPauseBools = false;
                    }
                }
                catch { }
                // An iterator that ends at once, so callers that start or iterate the result still
                // get a valid IEnumerator.
                __result = EmptyCoroutine();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs on each client as a PlayerSetup starts; only the owner's branch wires local
        /// references and cameras.
        /// </summary>
        public static void PlayerSetupOnStartClientPostfix(PlayerSetup __instance)
        {
            if (!GunGameConfig.Enabled.Value || __instance == null) return;
            try
            {
                typeof(PlayerSetup).GetField("wasMoving", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.SetValue(__instance, true);

                if (__instance.IsOwner)
                {
                    // Errors from the taser effect call are swallowed so the remaining setup still
                    // runs.
                    try { __instance.EnableTaserEffectServer(); } catch { }

                    FirstPersonController fpc = __instance.GetComponent<FirstPersonController>();
                    if (fpc != null)
                    {
                        // Settings.Instance and Crosshair.Instance are not null-checked; if either
                        // throws, the catch below logs a warning and the rest of the setup is
                        // skipped.
                        Settings.Instance.localPlayer = fpc;
                        Crosshair.Instance.player = fpc;
                        
                        int playerId = GunGameManager.GetPlayerIdFromObject(fpc.gameObject);
                        // A player already under a stun window stays frozen.
                        if (!GunGameStunManager.IsPlayerStunned(playerId))
                        {
                            fpc.sync___set_value_canMove(true, true);
                        }
                        fpc.startOfRound = false;
                        // Two places hold the local PlayerManager: the static
                        // ClientInstance.Instance and the first owned entry in playerInstances,
                        // and both get the controller.
                        if (ClientInstance.Instance != null)
                        {
                            PlayerManager pm = ClientInstance.Instance.GetComponent<PlayerManager>();
                            if (pm != null) pm.player = fpc;
                        }

                        foreach (ClientInstance ci in ClientInstance.playerInstances.Values)
                        {
                            if (ci != null && ci.IsOwner)
                            {
                                PlayerManager pm = ci.GetComponent<PlayerManager>();
                                if (pm != null)
                                    pm.player = fpc;
                                // Stops at the first owned ClientInstance.
                                break;
                            }
                        }
                    }

                    // The scene camera named Main Camera is disabled along with its AudioListener
                    // and kill-cam state, so the player camera enabled below renders and listens
                    // instead.
                    GameObject displayObj = GameObject.Find("Main Camera");
                    if (displayObj != null)
                    {
                        Camera displayCam = displayObj.GetComponent<Camera>();
                        if (displayCam != null)
                            displayCam.enabled = false;

                        AudioListener displayListener = displayObj.GetComponent<AudioListener>();
                        if (displayListener != null)
                            displayListener.enabled = false;

                        KillCam killCam = displayObj.GetComponent<KillCam>();
                        if (killCam != null)
                        {
                            killCam.isDead = false;
                            killCam.ragdollCam = false;
                            killCam.enemy = null;
                            killCam.ragdoll = null;
                        }
                    }

                    if (fpc != null && fpc.playerCamera != null)
                    {
                        fpc.playerCamera.enabled = true;
                        fpc.playerCamera.gameObject.SetActive(true);

                        AudioListener camListener = fpc.playerCamera.GetComponent<AudioListener>();
                        if (camListener != null)
                            camListener.enabled = true;
                    }

                    __instance.HideHUD(false);

                    // Passing true also finds a HUDTween on an inactive child.
                    HUDTween hudTween = __instance.transform.GetComponentInChildren<HUDTween>(true);
                    if (hudTween != null)
                        hudTween.MoveUp();

                    PauseManager.BetweenRounds = false;
                    if (PauseManager.Instance != null)
                    {
                        PauseManager.Instance.startRound = false;
                        PauseManager.Instance.pause = false;
                        PauseManager.Instance.otherPauseBools = false;
                    }
                }
            }
            catch (Exception ex)
            {
                GunGamePlugin.LogSource?.LogWarning("[GunGamePlus] PlayerSetupOnStartClientPostfix error: " + ex.Message);
            }
        }

        private static IEnumerator EmptyCoroutine()
        {
            yield break;
        }

        /// <summary>
        /// Requests to enable movement pass through to the original; only requests to disable it
        /// are intercepted.
        /// </summary>
        public static bool SetPlayerMovePrefix(PlayerManager __instance, bool state)
        {
            if (!GunGameConfig.Enabled.Value || GunGameManager.IsMatchOver)
                return true;

            // Cleared for both enable and disable requests.
            PauseManager.BetweenRounds = false;

            if (!state)
            {
                try
                {
                    // __instance is not null-checked here; a null throws and the catch below still
                    // skips the original.
                    if (__instance.player != null)
                    {
                        int playerId = GunGameManager.GetPlayerIdFromObject(__instance.player.gameObject);
                        if (!GunGameStunManager.IsPlayerStunned(playerId))
                        {
                            // Instead of freezing, movement is turned back on unless a stun window
                            // is open.
                            __instance.player.sync___set_value_canMove(true, true);
                        }
                        __instance.player.startOfRound = false;
                    }
                    if (PauseManager.Instance != null)
                    {
                        PauseManager.Instance.startRound = false;
                        PauseManager.Instance.pause = false;
                        PauseManager.Instance.otherPauseBools = false;
                    }
                }
                catch { }
                return false;
            }
            return true;
        }
    }
}
