/*
 * A BepInEx plugin that wires the gun game mode into the running game. Awake publishes the plugin
 * and its logger through static properties, sets up config, hands a Harmony instance to
 * PatchManager.ApplyPatches, caches weapon prefabs and subscribes to scene loads, which reset
 * match state and rebuild the weapon ladder. While the mode is enabled, Update runs four tasks
 * each frame in a fixed order: a respawn check, local ammo refills, a stuck camera watchdog and
 * debug shortcuts. The local player is found by scanning ClientInstance.playerInstances for the
 * instance the client owns. Between frames the watchdog keeps one timer field, which is cleared
 * while the player is alive and, after 2.5 seconds of a non-alive player, triggers a respawn.
 */
using System;
using HarmonyLib;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
using GunGamePlus.Config;
using GunGamePlus.Patches;
using GunGamePlus.Core;
using GunGamePlus.UI;
using FishNet;

namespace GunGamePlus
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("kestrel.straftat.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
    public class GunGamePlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.telmebex.gungameplus";
        public const string PluginName = "Gun Game Plus";
        public const string PluginAuthor = "TelmeBex";
        public const string PluginVersion = "1.1.5";

        /// <summary>
        /// Assigned in Awake, so it stays null until the plugin has loaded.
        /// </summary>
        public static GunGamePlugin Instance { get; private set; }
        public static ManualLogSource LogSource { get; private set; }
        
        /// <summary>
        /// Created with PluginGUID as its id and kept so OnDestroy can remove the patches this
        /// instance applied.
        /// </summary>
        private Harmony _harmony;
        /// <summary>
        /// Zero means the dead timer is not armed. Otherwise it holds the Time.time when a
        /// non-alive local player was first seen, or when the watchdog last acted.
        /// </summary>
        private float _lastDeadCheckTime = 0f;

        /// <summary>
        /// Prefers a PlayerPickup under PlayerManager.player, falling back to any PlayerPickup
        /// under the ClientInstance. Passing true also finds inactive children. Returns null for an
        /// unknown id or a null instance, and for any exception, which is swallowed.
        /// </summary>
        public static PlayerPickup FindPickupForPlayer(int playerId)
        {
            try
            {
                ClientInstance ci;
                if (ClientInstance.playerInstances.TryGetValue(playerId, out ci) && ci != null)
                {
                    PlayerManager pm = ci.GetComponent<PlayerManager>();
                    if (pm != null && pm.player != null)
                    {
                        PlayerPickup pp = pm.player.GetComponentInChildren<PlayerPickup>(true);
                        if (pp != null) return pp;
                    }
                    PlayerPickup pp2 = ci.GetComponentInChildren<PlayerPickup>(true);
                    if (pp2 != null) return pp2;
                }
            }
            catch {}
            return null;
        }

        /// <summary>
        /// Works like FindPickupForPlayer, except the first lookup checks only the player object
        /// itself and not its children.
        /// </summary>
        public static PlayerHealth FindPlayerHealth(int playerId)
        {
            try
            {
                ClientInstance ci;
                if (ClientInstance.playerInstances.TryGetValue(playerId, out ci) && ci != null)
                {
                    PlayerManager pm = ci.GetComponent<PlayerManager>();
                    if (pm != null && pm.player != null)
                    {
                        PlayerHealth ph = pm.player.GetComponent<PlayerHealth>();
                        if (ph != null) return ph;
                    }
                    PlayerHealth ph2 = ci.GetComponentInChildren<PlayerHealth>(true);
                    if (ph2 != null) return ph2;
                }
            }
            catch {}
            return null;
        }

        private void Awake()
        {
            // The logger is exposed statically so the patch classes can log through
            // GunGamePlugin.LogSource.
            Instance = this;
            LogSource = Logger;
            LogSource.LogInfo($"[GunGamePlus] Initializing Gun Game Plus v{PluginVersion} by TelmeBex...");

            // Register core configs before patching
            GunGameConfig.Initialize(Config);

            // Apply centralized Harmony patches from separate modules
            _harmony = new Harmony(PluginGUID);
            // A patching failure is only logged, so Awake still caches prefabs and registers the
            // scene handler.
            try
            {
                PatchManager.ApplyPatches(_harmony);
                LogSource.LogInfo("[GunGamePlus] All Harmony patches successfully verified and applied.");
            }
            catch (Exception ex)
            {
                LogSource.LogError($"[GunGamePlus] Error applying patches: {ex}");
            }

            // Cache weapon prefabs on initial boot
            WeaponPool.RefreshWeaponPrefabs(false);

            // Register scene load handler to reset match state on new scene (New Round / Back to Menu)
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        /// <summary>
        /// Runs on every scene load, whatever the load mode. Fixed ladders are left as they are,
        /// while progressive and random ladders are rebuilt with false, where ResetGamePostfix
        /// passes true.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            GunGameManager.ResetMatchState();
            if (GunGameConfig.IsProgressiveMode)
            {
                GunGameConfig.GenerateProgressiveLadder(false);
            }
            else if (GunGameConfig.IsRandomMode)
            {
                GunGameConfig.RandomizeLadder(false);
            }
        }

        private void Update()
        {
            // Nothing below runs while the mode is disabled, including the watchdog and the debug
            // keys.
            if (!GunGameConfig.Enabled.Value) return;

            // 1. Check that all players are alive
            GunGameRespawnManager.ServerCheckAllPlayersAlive();

            // 2. Maintain unlimited ammo for active client weapon
            MaintainWeaponAmmo();

            // 3. Stuck camera watchdog
            RecoverStuckCameraWatchdog();

            // 4. Debug Shortcuts
            if (GunGameConfig.EnableDebugKeys != null && GunGameConfig.EnableDebugKeys.Value)
            {
                // IsDown is true only on the frame the shortcut's key is pressed with its
                // modifiers, so holding a key fires once.
                if (GunGameConfig.DebugNextTierShortcut != null && GunGameConfig.DebugNextTierShortcut.Value.IsDown())
                {
                    // GetLocalPlayerId returns 0 when no owned instance exists, so 0 is passed in
                    // that case.
                    GunGameManager.SimulateLocalKill(GetLocalPlayerId());
                }

                if (GunGameConfig.DebugPrevTierShortcut != null && GunGameConfig.DebugPrevTierShortcut.Value.IsDown())
                {
                    GunGameManager.SimulateLocalDemote(GetLocalPlayerId());
                }

                if (GunGameConfig.DebugKillShortcut != null && GunGameConfig.DebugKillShortcut.Value.IsDown())
                {
                    TriggerLocalSuicide();
                }

                // Outside progressive mode this randomizes the ladder even when random mode is
                // off, unlike OnSceneLoaded.
                if (GunGameConfig.DebugRandomizeShortcut != null && GunGameConfig.DebugRandomizeShortcut.Value.IsDown())
                {
                    if (GunGameConfig.IsProgressiveMode)
                    {
                        GunGameConfig.GenerateProgressiveLadder(true);
                    }
                    else
                    {
                        GunGameConfig.RandomizeLadder(true);
                    }
                }
            }
        }

        /// <summary>
        /// Skipped after the match ends and while the main or victory menu is open.
        /// </summary>
        private void RecoverStuckCameraWatchdog()
        {
            if (GunGameManager.IsMatchOver) return;

            if (PauseManager.Instance != null && (PauseManager.Instance.inMainMenu || PauseManager.Instance.inVictoryMenu))
                return;

            int localId = GetLocalPlayerId();
            
            // Identify local client player instance explicitly
            ClientInstance localClientInst = null;
            // Scans the same dictionary again, this time also to keep the owned instance. When no
            // instance is owned, the method does nothing and the timer is left unchanged.
            foreach (var kvp in ClientInstance.playerInstances)
            {
                if (kvp.Value != null && kvp.Value.IsOwner)
                {
                    localId = kvp.Key;
                    localClientInst = kvp.Value;
                    break;
                }
            }

            if (localClientInst != null)
            {
                PlayerManager pm = localClientInst.GetComponent<PlayerManager>();
                FirstPersonController controller = pm?.player;

                // When PlayerManager.player is unset, searches the scene for the owned controller
                // and writes it back, so later frames avoid FindObjectsOfType.
                if (controller == null)
                {
                    var controllers = FindObjectsOfType<FirstPersonController>();
                    foreach (var c in controllers)
                    {
                        if (c != null && c.IsOwner)
                        {
                            controller = c;
                            if (pm != null) pm.player = c;
                            break;
                        }
                    }
                }

                // The player counts as alive only when active in the hierarchy, with a
                // PlayerHealth that is not killed and has health above 0. Every other case falls
                // through to the dead timer.
                if (controller != null && controller.gameObject.activeInHierarchy)
                {
                    PlayerHealth hp = controller.GetComponent<PlayerHealth>();
                    if (hp != null && !hp.sync___get_value_isKilled() && hp.sync___get_value_health() > 0)
                    {
                        // Player is healthy, reset watchdog timer!
                        _lastDeadCheckTime = 0f;

                        // The scene's Main Camera and its listener are turned off and KillCam's
                        // dead and ragdoll state is cleared, leaving the player's own camera as
                        // the view.
                        GameObject mainCamObj = GameObject.Find("Main Camera");
                        if (mainCamObj != null)
                        {
                            Camera cam = mainCamObj.GetComponent<Camera>();
                            if (cam != null && cam.enabled) cam.enabled = false;

                            AudioListener audList = mainCamObj.GetComponent<AudioListener>();
                            if (audList != null && audList.enabled) audList.enabled = false;

                            KillCam kc = mainCamObj.GetComponent<KillCam>();
                            if (kc != null)
                            {
                                if (kc.isDead || kc.ragdollCam)
                                {
                                    kc.isDead = false;
                                    kc.ragdollCam = false;
                                    kc.enemy = null;
                                    kc.ragdoll = null;
                                }
                            }
                        }

                        // Brings back the player camera, its GameObject and its listener when the
                        // camera was left disabled.
                        if (controller.playerCamera != null && !controller.playerCamera.enabled)
                        {
                            controller.playerCamera.enabled = true;
                            controller.playerCamera.gameObject.SetActive(true);
                            var camListener = controller.playerCamera.GetComponent<AudioListener>();
                            if (camListener != null && !camListener.enabled) camListener.enabled = true;
                        }

                        // Movement is restored only for players the stun manager does not report
                        // as stunned, so an active stun is not overridden.
                        if (!GunGameStunManager.IsPlayerStunned(localId))
                        {
                            if (!controller.sync___get_value_canMove())
                            {
                                controller.sync___set_value_canMove(true, true);
                            }
                        }
                        // Cleared on every alive frame, then the method returns before the dead
                        // timer logic.
                        controller.startOfRound = false;
                        return;
                    }
                }

                // Player is dead/mid-transition/ragdolling. Initialize dead watchdog timer.
                if (_lastDeadCheckTime == 0f)
                {
                    // The first non-alive frame only arms the timer, so a respawn needs at least
                    // 2.5 more seconds of non-alive frames.
                    _lastDeadCheckTime = Time.time;
                    return;
                }

                // For example, armed at 10.0, it fires at the first frame after 12.5, re-arms to
                // that frame's time, say 12.6, and fires again after 15.1 if the player is still
                // stuck.
                if (Time.time - _lastDeadCheckTime > 2.5f)
                {
                    _lastDeadCheckTime = Time.time;
                    // The host schedules the respawn itself, while a client asks its PlayerManager
                    // to respawn.
                    if (FishNet.InstanceFinder.NetworkManager != null && FishNet.InstanceFinder.NetworkManager.IsServer)
                    {
                        LogSource?.LogWarning($"[GunGamePlus] Host watchdog triggering delayed respawn for stuck player {localId}");
                        GunGameRespawnManager.ScheduleRespawn(localId);
                    }
                    else
                    {
                        LogSource?.LogWarning($"[GunGamePlus] Client watchdog requesting respawn for stuck player {localId}");
                        PlayerManager lpm = null;
                        // Prefers the PlayerManager on ClientInstance.Instance and falls back to a
                        // lookup by the local id.
                        if (ClientInstance.Instance != null)
                        {
                            lpm = ClientInstance.Instance.GetComponent<PlayerManager>();
                        }
                        if (lpm == null)
                        {
                            lpm = GunGameRespawnManager.FindPlayerManager(localId);
                        }
                        if (lpm != null)
                        {
                            lpm.TryRespawn();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The right hand is always refilled and the left hand only when the pickup reports an
        /// object there. Exceptions are swallowed, so a failure skips the refill for that frame.
        /// </summary>
        private void MaintainWeaponAmmo()
        {
            if (GunGameConfig.UnlimitedAmmo == null || !GunGameConfig.UnlimitedAmmo.Value) return;

            try
            {
                PlayerPickup pick = FindPickupForPlayer(GetLocalPlayerId());
                if (pick != null)
                {
                    RefillWeapon(pick.sync___get_value_objInHand());
                    if (pick.sync___get_value_hasObjectInLeftHand())
                    {
                        RefillWeapon(pick.sync___get_value_objInLeftHand());
                    }
                }
            }
            catch {}
        }

        /// <summary>
        /// Throwables and placeables, matched by cleaned object name, are skipped. Every other
        /// weapon gets needsAmmo set to false on each call and is topped up only at 1 or fewer
        /// rounds: 1 becomes 100, while 5 is left alone. Both the local field and the synced value
        /// are set, and a failure in the synced setter is ignored.
        /// </summary>
        private void RefillWeapon(GameObject weaponObj)
        {
            if (weaponObj == null) return;
            Weapon w = weaponObj.GetComponent<Weapon>();
            if (w != null)
            {
                string clean = WeaponPool.CleanWeaponName(weaponObj.name);
                bool isThrowable = WeaponPool.IsThrowable(clean);
                bool isPlaceable = WeaponPool.IsPlaceable(clean);
                if (isThrowable || isPlaceable) return;

                w.needsAmmo = false;
                if (w.currentAmmo <= 1)
                {
                    w.currentAmmo = 100;
                    try { w.sync___set_value_currentAmmo(100, true); } catch {}
                }
            }
        }

        /// <summary>
        /// Returns the key of the first owned instance, or 0 when there is none or an exception
        /// occurs.
        /// </summary>
        private int GetLocalPlayerId()
        {
            try
            {
                foreach (var kvp in ClientInstance.playerInstances)
                {
                    if (kvp.Value != null && kvp.Value.IsOwner) return kvp.Key;
                }
            }
            catch {}
            return 0;
        }

        /// <summary>
        /// Clears invulnerability for the local id, then removes 99999 health from the first owned
        /// PlayerHealth only.
        /// </summary>
        private void TriggerLocalSuicide()
        {
            try
            {
                GunGameRespawnManager.ClearPlayerInvulnerability(GetLocalPlayerId());
                var healths = FindObjectsOfType<PlayerHealth>();
                foreach (var h in healths)
                {
                    if (h != null && h.IsOwner)
                    {
                        h.RemoveHealth(99999f);
                        LogSource.LogInfo($"[GunGamePlus] Debug suicide triggered.");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogSource.LogError($"[GunGamePlus] Debug suicide error: {ex}");
            }
        }

        /// <summary>
        /// The null check covers the case where Awake never created the Harmony instance.
        /// </summary>
        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }
    }
}
