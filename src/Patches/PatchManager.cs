/*
 * Installs Harmony hooks that send calls on the game's GameManager, RoundManager, PauseManager,
 * KillCam, PlayerManager, PlayerSetup, HUDTween, FirstPersonController, DamageZone, PlayerPickup,
 * PlayerHealth and Taser methods into static prefixes and postfixes on SpawnerPatches,
 * GameManagerPatches and PlayerPatches. ApplyPatches is the public entry point: it applies
 * SpawnerPatches first, then PatchGameManager, then PatchPlayerSystems. Each target is found by
 * reflection, either by exact name, by exact name plus parameter types, or by a name prefix or
 * substring. A target that is not found is skipped, so its absence does not block the hooks that
 * follow. No state is kept, and every patch is applied through the Harmony instance the caller
 * passes in.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GunGamePlus.Patches
{
    /// <summary>
    /// Holds no fields; all work happens inside the single ApplyPatches call and the private
    /// helpers it reaches.
    /// </summary>
    public static class PatchManager
    {
        /// <summary>
        /// Only the SpawnerPatches step is wrapped in try/catch. An exception thrown while patching
        /// in either later step propagates to the caller and leaves every hook after it unapplied.
        /// </summary>
        public static void ApplyPatches(Harmony harmony)
        {
            try
            {
                // Harmony reads the patch declarations on SpawnerPatches itself, so the spawner
                // targets are not listed in this file.
                harmony.PatchAll(typeof(SpawnerPatches));
            }
            catch (Exception ex)
            {
                // The error is logged with the full exception text and then swallowed, so the
                // GameManager and player hooks are still attempted even if no spawner hook was
                // installed. If LogSource is null, nothing is logged.
                GunGamePlugin.LogSource?.LogError($"[GunGamePlus] SpawnerPatches error: {ex}");
            }

            PatchGameManager(harmony);
            PatchPlayerSystems(harmony);
        }

        private static void PatchGameManager(Harmony harmony)
        {
            // Instance | Public | NonPublic finds private instance methods but not static ones.
            // When the exact name is absent, the branch below falls back to a name-prefix scan.
            MethodInfo? recordPlayerDeath = typeof(GameManager).GetMethod("RecordPlayerDeath", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (recordPlayerDeath != null)
            {
                MethodInfo? prefix = typeof(GameManagerPatches).GetMethod("RecordPlayerDeathPrefix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(recordPlayerDeath, prefix: new HarmonyMethod(prefix));
                GunGamePlugin.LogSource?.LogInfo($"[GunGamePlus] Patched GameManager death hook: {recordPlayerDeath.Name}");
            }
            else
            {
                // The fallback takes the first instance method whose name begins with
                // RpcLogic___PlayerDied. If several match, whichever one reflection returns first
                // is the one that gets patched.
                var deathMethod = typeof(GameManager).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name.StartsWith("RpcLogic___PlayerDied"));
                if (deathMethod != null)
                {
                    // Both branches attach the same RecordPlayerDeathPrefix, so the prefix must
                    // accept the parameters of whichever target was found.
                    MethodInfo? prefix = typeof(GameManagerPatches).GetMethod("RecordPlayerDeathPrefix", BindingFlags.Static | BindingFlags.Public);
                    harmony.Patch(deathMethod, prefix: new HarmonyMethod(prefix));
                    GunGamePlugin.LogSource?.LogInfo($"[GunGamePlus] Patched GameManager death hook: {deathMethod.Name}");
                }
                else
                {
                    // This is the only hook in PatchGameManager whose absence is reported. Every
                    // other missing target below is skipped without any log line.
                    GunGamePlugin.LogSource?.LogError("[GunGamePlus] Failed to locate RecordPlayerDeath method on GameManager!");
                }
            }

            // From here on, each target is looked up by exact name and patched only if found. The
            // prefix itself is looked up only among public static members of GameManagerPatches.
            MethodInfo? waitForDraw = typeof(GameManager).GetMethod("WaitForDraw", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (waitForDraw != null)
            {
                MethodInfo? prefix = typeof(GameManagerPatches).GetMethod("WaitForDrawPrefix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(waitForDraw, prefix: new HarmonyMethod(prefix));
            }

            MethodInfo? setStartTime = typeof(GameManager).GetMethod("SetStartTime", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (setStartTime != null)
            {
                MethodInfo? prefix = typeof(GameManagerPatches).GetMethod("SetStartTimePrefix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(setStartTime, prefix: new HarmonyMethod(prefix));
            }

            // Even though the target lives on RoundManager rather than GameManager, its prefix is
            // taken from GameManagerPatches.
            MethodInfo? cmdEndRound = typeof(RoundManager).GetMethod("CmdEndRound", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (cmdEndRound != null)
            {
                MethodInfo? prefix = typeof(GameManagerPatches).GetMethod("CmdEndRoundPrefix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(cmdEndRound, prefix: new HarmonyMethod(prefix));
            }

            // The two PauseManager targets, StartRoundDelay and InvokeBeforeSpawn, each get their
            // own prefix from GameManagerPatches.
            MethodInfo? startRoundDelay = typeof(PauseManager).GetMethod("StartRoundDelay", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (startRoundDelay != null)
            {
                MethodInfo? prefix = typeof(GameManagerPatches).GetMethod("StartRoundDelayPrefix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(startRoundDelay, prefix: new HarmonyMethod(prefix));
            }

            MethodInfo? invokeBeforeSpawn = typeof(PauseManager).GetMethod("InvokeBeforeSpawn", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (invokeBeforeSpawn != null)
            {
                MethodInfo? prefix = typeof(GameManagerPatches).GetMethod("InvokeBeforeSpawnPrefix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(invokeBeforeSpawn, prefix: new HarmonyMethod(prefix));
            }

            // KillCam.Update is a per-frame method, so this prefix runs on every frame in which a
            // KillCam updates.
            MethodInfo? killCamUpdate = typeof(KillCam).GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (killCamUpdate != null)
            {
                MethodInfo? prefix = typeof(GameManagerPatches).GetMethod("KillCamUpdatePrefix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(killCamUpdate, prefix: new HarmonyMethod(prefix));
            }

            // ResetGamePostfix is attached here and also to StartGame below, so the same postfix
            // runs after either method finishes.
            MethodInfo? resetGame = typeof(GameManager).GetMethod("ResetGame", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (resetGame != null)
            {
                MethodInfo? postfix = typeof(GameManagerPatches).GetMethod("ResetGamePostfix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(resetGame, postfix: new HarmonyMethod(postfix));
            }

            MethodInfo? startGame = typeof(GameManager).GetMethod("StartGame", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (startGame != null)
            {
                MethodInfo? postfix = typeof(GameManagerPatches).GetMethod("ResetGamePostfix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(startGame, postfix: new HarmonyMethod(postfix));
            }
        }

        /// <summary>
        /// Mixes exact-name lookups, overload lookups by parameter types, and name scans. Some
        /// hooks log an info line when installed and others install silently. A target that is not
        /// found is skipped either way.
        /// </summary>
        private static void PatchPlayerSystems(Harmony harmony)
        {
            // The explicit (int, int) signature picks one SpawnPlayer overload. A name-only
            // GetMethod would throw AmbiguousMatchException when more than one overload exists.
            // This overload gets both SpawnPlayer2Prefix and SpawnPlayerPostfix.
            MethodInfo? spawn2 = typeof(PlayerManager).GetMethod("SpawnPlayer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(int), typeof(int) }, null);
            if (spawn2 != null)
            {
                MethodInfo? prefix = typeof(PlayerPatches).GetMethod("SpawnPlayer2Prefix", BindingFlags.Static | BindingFlags.Public);
                MethodInfo? postfix = typeof(PlayerPatches).GetMethod("SpawnPlayerPostfix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(spawn2, prefix: new HarmonyMethod(prefix), postfix: new HarmonyMethod(postfix));
            }

            // The (int, int, Vector3, Quaternion) overload gets only the postfix, so
            // SpawnPlayerPostfix runs after both overloads while SpawnPlayer2Prefix runs only
            // before the two-int one.
            MethodInfo? spawn4 = typeof(PlayerManager).GetMethod("SpawnPlayer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(int), typeof(int), typeof(Vector3), typeof(Quaternion) }, null);
            if (spawn4 != null)
            {
                MethodInfo? postfix = typeof(PlayerPatches).GetMethod("SpawnPlayerPostfix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(spawn4, postfix: new HarmonyMethod(postfix));
            }

            // Matches either a name beginning with RpcLogic___SetPlayerMove or the exact name
            // SetPlayerMove, whichever reflection yields first. Only that first match is patched.
            MethodInfo? setPlayerMove = typeof(PlayerManager).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name.StartsWith("RpcLogic___SetPlayerMove") || m.Name == "SetPlayerMove");
            if (setPlayerMove != null)
            {
                MethodInfo? prefix = typeof(PlayerPatches).GetMethod("SetPlayerMovePrefix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(setPlayerMove, prefix: new HarmonyMethod(prefix));
                GunGamePlugin.LogSource?.LogInfo($"[GunGamePlus] Patched SetPlayerMove hook: {setPlayerMove.Name}");
            }

            // WaitForRoundStartCoroutineStart and WaitForRoundStart below are looked up by exact
            // name as separate targets, and each gets its own prefix.
            MethodInfo? waitForRoundStartCoroutineStart = typeof(PlayerManager).GetMethod("WaitForRoundStartCoroutineStart", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (waitForRoundStartCoroutineStart != null)
            {
                MethodInfo? prefix = typeof(PlayerPatches).GetMethod("WaitForRoundStartCoroutineStartPrefix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(waitForRoundStartCoroutineStart, prefix: new HarmonyMethod(prefix));
                GunGamePlugin.LogSource?.LogInfo($"[GunGamePlus] Patched WaitForRoundStartCoroutineStart hook");
            }

            MethodInfo? waitForRoundStart = typeof(PlayerManager).GetMethod("WaitForRoundStart", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (waitForRoundStart != null)
            {
                MethodInfo? prefix = typeof(PlayerPatches).GetMethod("WaitForRoundStartPrefix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(waitForRoundStart, prefix: new HarmonyMethod(prefix));
                GunGamePlugin.LogSource?.LogInfo($"[GunGamePlus] Patched WaitForRoundStart hook");
            }

            // The postfix runs only after PlayerSetup.OnStartClient has completed on the game's
            // side.
            MethodInfo? playerSetupOnStartClient = typeof(PlayerSetup).GetMethod("OnStartClient", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (playerSetupOnStartClient != null)
            {
                MethodInfo? postfix = typeof(PlayerPatches).GetMethod("PlayerSetupOnStartClientPostfix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(playerSetupOnStartClient, postfix: new HarmonyMethod(postfix));
                GunGamePlugin.LogSource?.LogInfo($"[GunGamePlus] Patched PlayerSetup.OnStartClient hook");
            }

            // HUDTween.Update and FirstPersonController.Update below are per-frame methods, so
            // their postfixes run on every frame.
            MethodInfo? hudTweenUpdate = typeof(HUDTween).GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (hudTweenUpdate != null)
            {
                MethodInfo? postfix = typeof(PlayerPatches).GetMethod("HUDTweenUpdatePostfix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(hudTweenUpdate, postfix: new HarmonyMethod(postfix));
            }

            // A prefix on OnTriggerEnter runs before the controller handles each trigger contact.
            MethodInfo? fpcOnTriggerEnter = typeof(FirstPersonController).GetMethod("OnTriggerEnter", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (fpcOnTriggerEnter != null)
            {
                MethodInfo? prefix = typeof(PlayerPatches).GetMethod("FirstPersonControllerOnTriggerEnterPrefix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(fpcOnTriggerEnter, prefix: new HarmonyMethod(prefix));
            }

            MethodInfo? fpcUpdate = typeof(FirstPersonController).GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (fpcUpdate != null)
            {
                MethodInfo? postfix = typeof(PlayerPatches).GetMethod("FirstPersonControllerUpdatePostfix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(fpcUpdate, postfix: new HarmonyMethod(postfix));
            }

            // The DamageZone prefix runs before each OnEnable call on a damage zone.
            MethodInfo? dzOnEnable = typeof(DamageZone).GetMethod("OnEnable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (dzOnEnable != null)
            {
                MethodInfo? prefix = typeof(PlayerPatches).GetMethod("DamageZoneOnEnablePrefix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(dzOnEnable, prefix: new HarmonyMethod(prefix));
            }

            // These seven PlayerPickup methods all follow one pattern: exact-name lookup and a
            // prefix only. Any target or patch method that is not found is skipped without a log
            // line.
            PatchPickupMethod(harmony, "RightHandFix", "RightHandFixPrefix");
            PatchPickupMethod(harmony, "LeftHandFix", "LeftHandFixPrefix");
            PatchPickupMethod(harmony, "HandsReconstruct", "HandsReconstructPrefix");
            PatchPickupMethod(harmony, "RightHandDrop", "RightHandDropPrefix");
            PatchPickupMethod(harmony, "RightHandPickup", "RightHandPickupPrefix");
            PatchPickupMethod(harmony, "LeftHandPickup", "LeftHandPickupPrefix");
            PatchPickupMethod(harmony, "SwitchWeapons", "SwitchWeaponsPrefix");

            // Matches only names that begin with RpcLogic___SetObjectInHandObserver and attaches a
            // postfix, never a prefix.
            var setObjectInHand = typeof(PlayerPickup).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name.StartsWith("RpcLogic___SetObjectInHandObserver"));
            if (setObjectInHand != null)
            {
                MethodInfo? postfix = typeof(PlayerPatches).GetMethod("SetObjectInHandObserverPostfix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(setObjectInHand, postfix: new HarmonyMethod(postfix));
            }

            // This scan and the next one use Contains instead of StartsWith, so the text may
            // appear anywhere in the method name. Although HandleDropObjectServer and
            // HandleDropObjectObserver do not end in Prefix, they are attached as prefixes.
            var dropObjectServer = typeof(PlayerPickup).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name.Contains("RpcLogic___DropObjectServer"));
            if (dropObjectServer != null)
            {
                MethodInfo? prefix = typeof(PlayerPatches).GetMethod("HandleDropObjectServer", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(dropObjectServer, prefix: new HarmonyMethod(prefix));
            }

            var dropObjectObserver = typeof(PlayerPickup).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name.Contains("RpcLogic___DropObjectObserver"));
            if (dropObjectObserver != null)
            {
                MethodInfo? prefix = typeof(PlayerPatches).GetMethod("HandleDropObjectObserver", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(dropObjectObserver, prefix: new HarmonyMethod(prefix));
            }

            // Accepts either the RpcLogic___SetKiller prefix or the plain SetKiller name, then
            // logs which one was patched.
            var setKiller = typeof(PlayerHealth).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name.StartsWith("RpcLogic___SetKiller") || m.Name == "SetKiller");
            if (setKiller != null)
            {
                MethodInfo? postfix = typeof(PlayerPatches).GetMethod("SetKillerServerPostfix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(setKiller, postfix: new HarmonyMethod(postfix));
                GunGamePlugin.LogSource?.LogInfo($"[GunGamePlus] Patched PlayerHealth SetKiller hook: {setKiller.Name}");
            }

            // RemoveHealth gets both a prefix and a postfix, so PlayerPatches code runs before and
            // after the same call. ExplodeServer below follows the same pattern.
            var removeHealth = typeof(PlayerHealth).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name.StartsWith("RpcLogic___RemoveHealth") || m.Name == "RemoveHealth");
            if (removeHealth != null)
            {
                MethodInfo? prefix = typeof(PlayerPatches).GetMethod("RemoveHealthServerPrefix", BindingFlags.Static | BindingFlags.Public);
                MethodInfo? postfix = typeof(PlayerPatches).GetMethod("RemoveHealthServerPostfix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(removeHealth, prefix: new HarmonyMethod(prefix), postfix: new HarmonyMethod(postfix));
                GunGamePlugin.LogSource?.LogInfo($"[GunGamePlus] Patched PlayerHealth RemoveHealth hook: {removeHealth.Name}");
            }

            var explodeServer = typeof(PlayerHealth).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name.StartsWith("RpcLogic___ExplodeServer") || m.Name == "ExplodeServer");
            if (explodeServer != null)
            {
                MethodInfo? prefix = typeof(PlayerPatches).GetMethod("ExplodeServerPrefix", BindingFlags.Static | BindingFlags.Public);
                MethodInfo? postfix = typeof(PlayerPatches).GetMethod("ExplodeServerPostfix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(explodeServer, prefix: new HarmonyMethod(prefix), postfix: new HarmonyMethod(postfix));
                GunGamePlugin.LogSource?.LogInfo($"[GunGamePlus] Patched PlayerHealth ExplodeServer hook: {explodeServer.Name}");
            }

            // This exact-name lookup matches only UnfreezePlayer. UnfreezePlayerServer is found
            // separately by the scan below and gets a postfix instead of a prefix.
            MethodInfo? unfreezePlayer = typeof(PlayerHealth).GetMethod("UnfreezePlayer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (unfreezePlayer != null)
            {
                MethodInfo? prefix = typeof(PlayerPatches).GetMethod("UnfreezePlayerPrefix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(unfreezePlayer, prefix: new HarmonyMethod(prefix));
                GunGamePlugin.LogSource?.LogInfo($"[GunGamePlus] Patched PlayerHealth.UnfreezePlayer hook");
            }

            var unfreezeServer = typeof(PlayerHealth).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name.StartsWith("RpcLogic___UnfreezePlayerServer") || m.Name == "UnfreezePlayerServer");
            if (unfreezeServer != null)
            {
                MethodInfo? postfix = typeof(PlayerPatches).GetMethod("UnfreezePlayerServerPostfix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(unfreezeServer, postfix: new HarmonyMethod(postfix));
                GunGamePlugin.LogSource?.LogInfo($"[GunGamePlus] Patched PlayerHealth UnfreezePlayerServer hook: {unfreezeServer.Name}");
            }

            // The (PlayerHealth, float) signature selects a single TaserEnemy overload on
            // PlayerHealth. It is a separate target from the TaserEnemy on Taser below.
            MethodInfo? healthTaserEnemy = typeof(PlayerHealth).GetMethod("TaserEnemy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(PlayerHealth), typeof(float) }, null);
            if (healthTaserEnemy != null)
            {
                MethodInfo? prefix = typeof(PlayerPatches).GetMethod("PlayerHealthTaserEnemyPrefix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(healthTaserEnemy, prefix: new HarmonyMethod(prefix));
                GunGamePlugin.LogSource?.LogInfo($"[GunGamePlus] Patched PlayerHealth.TaserEnemy hook");
            }

            // On Taser, either the exact name TaserEnemy or a name beginning with
            // RpcLogic___TaserEnemy is accepted, and the first match gets TaserEnemyPrefix.
            var taserEnemy = typeof(Taser).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == "TaserEnemy" || m.Name.StartsWith("RpcLogic___TaserEnemy"));
            if (taserEnemy != null)
            {
                MethodInfo? prefix = typeof(PlayerPatches).GetMethod("TaserEnemyPrefix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(taserEnemy, prefix: new HarmonyMethod(prefix));
                GunGamePlugin.LogSource?.LogInfo($"[GunGamePlus] Patched Taser hook: {taserEnemy.Name}");
            }

            // This is the last hook. It logs the resolved name so it is clear whether the plain
            // CmdRespawn or a prefixed variant was patched.
            var cmdRespawn = typeof(PlayerManager).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == "CmdRespawn" || m.Name.StartsWith("RpcLogic___CmdRespawn"));
            if (cmdRespawn != null)
            {
                MethodInfo? prefix = typeof(PlayerPatches).GetMethod("CmdRespawnPrefix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(cmdRespawn, prefix: new HarmonyMethod(prefix));
                GunGamePlugin.LogSource?.LogInfo($"[GunGamePlus] Patched PlayerManager CmdRespawn hook: {cmdRespawn.Name}");
            }
        }

        /// <summary>
        /// Attaches one PlayerPatches prefix to one PlayerPickup method, both named by string.
        /// Nothing is logged on success or failure.
        /// </summary>
        private static void PatchPickupMethod(Harmony harmony, string targetMethodName, string patchMethodName)
        {
            // The name-only lookup covers private and public instance methods. It throws
            // AmbiguousMatchException if the name has more than one overload.
            MethodInfo? targetMethod = typeof(PlayerPickup).GetMethod(targetMethodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (targetMethod != null)
            {
                // Only public static methods on PlayerPatches qualify. If the patch method is
                // missing, the target is left unpatched.
                MethodInfo? patchMethod = typeof(PlayerPatches).GetMethod(patchMethodName, BindingFlags.Static | BindingFlags.Public);
                if (patchMethod != null)
                {
                    // Always attaches as a prefix, so PatchPickupMethod cannot install postfixes.
                    harmony.Patch(targetMethod, prefix: new HarmonyMethod(patchMethod));
                }
            }
        }
    }
}
