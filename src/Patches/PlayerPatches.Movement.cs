/*
 * Harmony hooks that, while GunGameConfig.Enabled is on, keep players free to move, handle
 * teleport and kill-zone triggers, track stun windows, block hits during respawn invulnerability,
 * and pass attacker and death events to GunGameManager. Each hook except DamageZoneOnEnablePrefix
 * first checks the enabled flag and a null instance, and otherwise lets the game's method run. A
 * prefix returning false skips the original method; postfixes only observe and report. Stun marks
 * written here are read by the movement resets, so a stunned player is not unfrozen by them.
 */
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
        /// <summary>
        /// Looked up once through reflection on the private field; it may be null if the field is
        /// absent, which is why every use goes through ?.
        /// </summary>
        private static readonly FieldInfo _fiRoundHasStarted = typeof(FirstPersonController).GetField("roundHasStarted", BindingFlags.Instance | BindingFlags.NonPublic);

        public static void HUDTweenUpdatePostfix(HUDTween __instance)
        {
            if (!GunGameConfig.Enabled.Value || __instance == null)
                return;

            // Runs after every HUDTween update, so the HUD is pushed back up each frame while the
            // mode is on.
            __instance.MoveUp();
        }

        public static bool FirstPersonControllerOnTriggerEnterPrefix(FirstPersonController __instance, Collider col)
        {
            if (!GunGameConfig.Enabled.Value || __instance == null || col == null)
                return true;

            // A teleport trigger is handled here and the original skipped; if the collider has no
            // Teleporter or no teleport point, control falls to the final return true and the game
            // handles it.
            if (col.CompareTag("Teleport"))
            {
                Teleporter tp = col.GetComponent<Teleporter>();
                if (tp != null && tp.teleportPoint != null)
                {
                    Transform tele = tp.teleportPoint;
                    __instance.Teleport(tele.position, tp.anglesDifference, true, tele, tp.propulsionPower, tp.propulsionDecel, tp.dontTranslateRotation);
                    return false;
                }
            }
            else if (col.CompareTag("Killz"))
            {
                // A kill zone counts a suicide, flags the fall on PlayerHealth and despawns the
                // player, and the original trigger logic is skipped.
                Settings.Instance?.IncreaseSuicidesAmount();
                PlayerHealth ph = __instance.GetComponent<PlayerHealth>();
                if (ph != null)
                    ph.fellVoid = true;
                __instance.DespawnObject(__instance.gameObject);
                return false;
            }

            return true;
        }

        public static void FirstPersonControllerUpdatePostfix(FirstPersonController __instance)
        {
            if (!GunGameConfig.Enabled.Value || __instance == null)
                return;

            try
            {
                // Runs every frame, so the round always counts as started and the between-rounds
                // flag is cleared again even if game code sets it.
                _fiRoundHasStarted?.SetValue(__instance, true);
                PauseManager.BetweenRounds = false;

                // Only the owning client touches its own controller; movement is restored only
                // when no stun window is open, so a taser stun is not undone by this per-frame
                // reset.
                if (__instance.IsOwner)
                {
                    int playerId = GunGameManager.GetPlayerIdFromObject(__instance.gameObject);
                    if (!GunGameStunManager.IsPlayerStunned(playerId) && !__instance.sync___get_value_canMove())
                    {
                        __instance.sync___set_value_canMove(true, true);
                    }
                    __instance.startOfRound = false;

                    if (PauseManager.Instance != null)
                    {
                        PauseManager.Instance.startRound = false;
                        PauseManager.Instance.pause = false;
                        PauseManager.Instance.otherPauseBools = false;
                    }
                }
            }
            catch { }
        }

        public static void UnfreezePlayerPrefix(PlayerHealth __instance, float time)
        {
            if (!GunGameConfig.Enabled.Value || __instance == null) return;

            // Marks the player stunned for the given time before the unfreeze routine runs, so the
            // movement resets above and in SetPlayerMovePrefix leave the player frozen meanwhile.
            int playerId = GunGameManager.GetPlayerIdFromObject(__instance.gameObject);
            GunGameStunManager.MarkPlayerStunned(playerId, time);
        }

        public static void UnfreezePlayerServerPostfix(PlayerHealth __instance)
        {
            if (!GunGameConfig.Enabled.Value || __instance == null) return;

            int playerId = GunGameManager.GetPlayerIdFromObject(__instance.gameObject);
            // The server-side unfreeze ends the stun window at once instead of waiting for its
            // timer.
            GunGameStunManager.ClearPlayerStunned(playerId);
        }

        public static void PlayerHealthTaserEnemyPrefix(PlayerHealth enemyHealth, float stunTime)
        {
            if (!GunGameConfig.Enabled.Value || enemyHealth == null) return;

            int playerId = GunGameManager.GetPlayerIdFromObject(enemyHealth.gameObject);
            GunGameStunManager.MarkPlayerStunned(playerId, stunTime);
        }

        public static void TaserEnemyPrefix(Taser __instance, PlayerHealth enemyHealth)
        {
            if (!GunGameConfig.Enabled.Value || enemyHealth == null) return;

            int playerId = GunGameManager.GetPlayerIdFromObject(enemyHealth.gameObject);
            // Used when the Taser has no readable stunTime field or the read throws.
            float stunTime = 3.0f; 
            if (__instance != null)
            {
                try
                {
                    // Looked up on every call, public or non-public, since the field's visibility
                    // is not assumed.
                    FieldInfo fi = typeof(Taser).GetField("stunTime", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (fi != null)
                        stunTime = (float)fi.GetValue(__instance);
                }
                catch { }
            }
            GunGameStunManager.MarkPlayerStunned(playerId, stunTime);
        }

        public static bool CmdRespawnPrefix(PlayerManager __instance)
        {
            if (!GunGameConfig.Enabled.Value || __instance == null)
                return true;

            // Respawning is handed to GunGameRespawnManager by player id.
            ClientInstance ci = __instance.GetComponent<ClientInstance>();
            if (ci != null)
            {
                GunGameRespawnManager.ScheduleRespawn(ci.PlayerId);
            }

            // The game's own respawn is always skipped while the mode is on, even when no
            // ClientInstance was found and so nothing was scheduled.
            return false;
        }

        public static bool DamageZoneOnEnablePrefix(DamageZone __instance)
        {
            // Always lets the original run, whether or not the mode is enabled.
            return true;
        }

        public static void SetKillerServerPostfix(PlayerHealth __instance, Transform tempKiller)
        {
            if (!GunGameConfig.Enabled.Value || __instance == null || tempKiller == null)
                return;

            try
            {
                int victimId = GunGameManager.GetPlayerIdFromObject(__instance.gameObject);
                int attackerId = GunGameManager.GetPlayerIdFromObject(tempKiller.gameObject);

                // Both ids must resolve to a player; ids below zero mean the object was not
                // matched.
                if (victimId >= 0 && attackerId >= 0)
                {
                    GunGameManager.RecordAttacker(victimId, attackerId);
                }
            }
            catch { }
        }

        public static bool RemoveHealthServerPrefix(PlayerHealth __instance, float damage)
        {
            if (!GunGameConfig.Enabled.Value || __instance == null || damage <= 0f)
                return true;

            // Damage of 9999 or more skips the invulnerability check and always goes through.
            if (damage >= 9999f)
                return true;

            int playerId = GunGameManager.GetPlayerIdFromObject(__instance.gameObject);
            // During spawn i-frames the hit is dropped entirely and health is untouched.
            if (playerId >= 0 && GunGameRespawnManager.IsPlayerInvulnerable(playerId))
            {
                return false;
            }

            return true;
        }

        public static void RemoveHealthServerPostfix(PlayerHealth __instance, float damage)
        {
            // Harmony runs this postfix even when the prefix skipped the damage; the health check
            // below then decides whether a death is reported.
            if (!GunGameConfig.Enabled.Value || __instance == null || damage <= 0f)
                return;

            try
            {
                int victimId = GunGameManager.GetPlayerIdFromObject(__instance.gameObject);
                if (victimId >= 0)
                {
                    // The killer set on PlayerHealth is recorded as the attacker on every hit, not
                    // only the fatal one.
                    if (__instance.killer != null)
                    {
                        int attackerId = GunGameManager.GetPlayerIdFromObject(__instance.killer.gameObject);
                        if (attackerId >= 0)
                        {
                            GunGameManager.RecordAttacker(victimId, attackerId);
                        }
                    }

                    // A death is reported only when synced health is at or below zero after the
                    // hit, e.g. 10 health and a 25 damage hit leaves -15 and calls
                    // HandlePlayerDeath.
                    if (__instance.sync___get_value_health() <= 0f)
                    {
                        GunGameManager.HandlePlayerDeath(victimId);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Same invulnerability gate as for damage, but without the 9999 exception.
        /// </summary>
        public static bool ExplodeServerPrefix(PlayerHealth __instance)
        {
            if (!GunGameConfig.Enabled.Value || __instance == null)
                return true;

            int playerId = GunGameManager.GetPlayerIdFromObject(__instance.gameObject);
            if (playerId >= 0 && GunGameRespawnManager.IsPlayerInvulnerable(playerId))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Unlike the damage postfix, there is no health check here: every explosion that went
        /// through records the attacker and reports a death. One skipped by the prefix does not.
        /// </summary>
        public static void ExplodeServerPostfix(PlayerHealth __instance, bool __runOriginal)
        {
            if (!GunGameConfig.Enabled.Value || __instance == null || !__runOriginal)
                return;

            try
            {
                int victimId = GunGameManager.GetPlayerIdFromObject(__instance.gameObject);
                if (victimId >= 0)
                {
                    if (__instance.killer != null)
                    {
                        int attackerId = GunGameManager.GetPlayerIdFromObject(__instance.killer.gameObject);
                        if (attackerId >= 0)
                        {
                            GunGameManager.RecordAttacker(victimId, attackerId);
                        }
                    }
                    GunGameManager.HandlePlayerDeath(victimId);
                }
            }
            catch { }
        }
    }
}
