/*
 * Static Harmony prefix and postfix bodies that, while GunGameConfig.Enabled is on, route deaths
 * into GunGameManager.HandlePlayerDeath and strip round-end delays, countdowns and end-round calls
 * so play continues. A prefix that returns false skips the game's method and one that returns true
 * lets it run. Most of them stand aside once GunGameManager.IsMatchOver is set, except the death
 * and kill cam prefixes, which check only the enabled flag. The reset postfix clears match state
 * and rebuilds the ladder.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;
using FishNet;
using GunGamePlus.Config;
using GunGamePlus.Core;

namespace GunGamePlus.Patches
{
    public static class GameManagerPatches
    {
        // Intercept RecordPlayerDeath (called on the server)
        public static bool RecordPlayerDeathPrefix(int playerId, uint spawnGeneration)
        {
            // While enabled, the game's method is skipped even if HandlePlayerDeath throws,
            // because the exception is logged and false is still returned.
            if (!GunGameConfig.Enabled.Value) return true;

            try
            {
                GunGameManager.HandlePlayerDeath(playerId);
            }
            catch (Exception ex)
            {
                GunGamePlugin.LogSource?.LogError($"[GunGamePlus] RecordPlayerDeathPrefix error: {ex}");
            }

            // Skip original method
            return false;
        }

        // Intercept PlayerDied (called on individual clients)
        public static bool PlayerDiedPrefix(int playerId)
        {
            if (!GunGameConfig.Enabled.Value) return true;

            try
            {
                // Clients take the same path as the server, so both reach HandlePlayerDeath.
                GunGameManager.HandlePlayerDeath(playerId);
            }
            catch (Exception ex)
            {
                GunGamePlugin.LogSource?.LogError($"[GunGamePlus] PlayerDiedPrefix error: {ex}");
            }

            return false;
        }

        // Stop the "Draw" round end delay
        public static bool WaitForDrawPrefix(ref IEnumerator __result)
        {
            if (GunGameConfig.Enabled.Value && !GunGameManager.IsMatchOver)
            {
                // The replacement coroutine finishes on its first step, so whatever runs it sees
                // no wait.
                __result = EmptyCoroutine();
                return false;
            }
            return true;
        }

        // Force a 0.0s start countdown on the server
        public static void SetStartTimePrefix(ref float serverTimeTillStart)
        {
            if (GunGameConfig.Enabled.Value && !GunGameManager.IsMatchOver)
            {
                // A void prefix alters the argument before the game's method runs with it and does
                // not skip that method.
                serverTimeTillStart = 0f;
            }
        }

        // Intercept server CmdEndRound calls
        public static bool CmdEndRoundPrefix()
        {
            // End-round requests are dropped during a match and go through once it is over.
            if (GunGameConfig.Enabled.Value && !GunGameManager.IsMatchOver)
            {
                return false;
            }
            return true;
        }

        // Bypass round end delay triggers
        public static bool StartRoundDelayPrefix()
        {
            if (GunGameConfig.Enabled.Value && !GunGameManager.IsMatchOver)
            {
                // The flag is cleared as well as skipping the method, so a skipped delay does not
                // leave it set.
                PauseManager.BetweenRounds = false;
                return false; // Skip original method
            }
            return true;
        }

        public static bool InvokeBeforeSpawnPrefix()
        {
            if (GunGameConfig.Enabled.Value && !GunGameManager.IsMatchOver)
            {
                PauseManager.BetweenRounds = false;
                return false; // Skip original method
            }
            return true;
        }

        // Suppress KillCam camera snapshot on local client
        public static bool KillCamUpdatePrefix()
        {
            // This prefix does not check IsMatchOver, so the kill cam update stays off even after
            // the match ends.
            if (GunGameConfig.Enabled.Value)
            {
                // Skip original method
                return false;
            }
            return true;
        }

        // Reset match state when the game is reset
        public static void ResetGamePostfix()
        {
            if (GunGameConfig.Enabled.Value)
            {
                GunGameManager.ResetMatchState();
                // Passes true, where OnSceneLoaded passes false for the same rebuild.
                if (GunGameConfig.IsProgressiveMode)
                {
                    GunGameConfig.GenerateProgressiveLadder(true);
                }
                else if (GunGameConfig.IsRandomMode)
                {
                    GunGameConfig.RandomizeLadder(true);
                }
            }
        }

        private static IEnumerator EmptyCoroutine()
        {
            yield break;
        }
    }
}
