/*
 * Gives gun-game weapon tiers to players on the server. GiveWeaponTierToPlayer bumps a per-player
 * sequence number and starts a coroutine. The coroutine waits for the player's PlayerPickup,
 * despawns what the player holds, and spawns the tier's primary and optional secondary prefabs
 * owned by the player's connection. It then puts them into the right and left hands through cached
 * reflected PlayerPickup methods and synced setters, and opens a short drop-protection window. The
 * sequence number lets a newer give or a clear stop an older coroutine at its checkpoints. Helpers
 * despawn held items and a player's placed mines and claymores, and hold a one-shot pending tier
 * per player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using GunGamePlus.Config;
using UnityEngine;

namespace GunGamePlus.Core
{
    public static class GunGameWeaponManager
    {
        /// <summary>
        /// All four maps are keyed by player id and are cleared per player or together, except
        /// GiveSequence, whose counts move on so that a give in flight never sees its number again.
        /// </summary>
        private static readonly Dictionary<int, int> PendingWeaponTier = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> GiveSequence = new Dictionary<int, int>();
        /// <summary>
        /// Value is the Time.unscaledTime at which a give started; IsGivingInProgress treats it as
        /// active for 3 seconds.
        /// </summary>
        private static readonly Dictionary<int, float> GivingInProgress = new Dictionary<int, float>();
        /// <summary>
        /// Value is a Time.time deadline, inclusive, checked by IsDropProtected.
        /// </summary>
        private static readonly Dictionary<int, float> DropProtectionUntil = new Dictionary<int, float>();

        /// <summary>
        /// Looked up once by name on PlayerPickup; any that is not found stays null, and the
        /// ?.Invoke calls in EquipWeaponToHand then skip it.
        /// </summary>
        private static MethodInfo _miSetObjectInHandRpcLogic;
        private static MethodInfo _miSetObjectInHandObserver;
        private static MethodInfo _miSetObjectInHandObserverLogic;
        private static FieldInfo _fiRightIdlePosition;
        private static FieldInfo _fiRigBuilder;

        public static MethodInfo SetObjectInHandObserverLogic => _miSetObjectInHandObserverLogic;

        public static FieldInfo RightIdlePosition => _fiRightIdlePosition;

        public static FieldInfo RigBuilder => _fiRigBuilder;

        /// <summary>
        /// Runs before the first use of any member, so the reflected members are cached before any
        /// equip.
        /// </summary>
        static GunGameWeaponManager()
        {
            CacheReflection();
        }

        private static void CacheReflection()
        {
            try
            {
                _miSetObjectInHandRpcLogic = typeof(PlayerPickup).GetMethod(
                    "RpcLogic___SetObjectInHandServer_46969756",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _miSetObjectInHandObserver = typeof(PlayerPickup).GetMethod(
                    "SetObjectInHandObserver",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _miSetObjectInHandObserverLogic = typeof(PlayerPickup).GetMethod(
                    "RpcLogic___SetObjectInHandObserver_46969756",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _fiRightIdlePosition = typeof(PlayerPickup).GetField(
                    "RightIdlePosition",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                _fiRigBuilder = typeof(PlayerPickup).GetField(
                    "RigBuilder",
                    BindingFlags.NonPublic | BindingFlags.Instance);
            }
            catch (Exception ex)
            {
                GunGamePlugin.LogSource?.LogError($"[GunGamePlus] WeaponManager reflection error: {ex}");
            }
        }

        public static void ClearAll()
        {
            PendingWeaponTier.Clear();
            // Sequences are incremented, not removed, so a running coroutine holding seq 3 sees 4
            // at its next checkpoint and stops. A removed entry would make its TryGetValue check
            // fail and let it carry on. The keys are copied because the loop writes to the
            // dictionary.
            foreach (int id in new List<int>(GiveSequence.Keys)) GiveSequence[id]++;
            GivingInProgress.Clear();
            DropProtectionUntil.Clear();
        }

        public static void ClearForPlayer(int playerId)
        {
            PendingWeaponTier.Remove(playerId);
            if (GiveSequence.ContainsKey(playerId)) GiveSequence[playerId]++;
            GivingInProgress.Remove(playerId);
            DropProtectionUntil.Remove(playerId);
        }

        public static bool IsGivingInProgress(int playerId)
        {
            if (GivingInProgress.TryGetValue(playerId, out float started))
            {
                // Example: a give started at unscaled time 10.0 reports true at 12.9; at 13.0 the
                // entry is removed and false is returned.
                if (Time.unscaledTime - started < 3.0f) return true;
                GivingInProgress.Remove(playerId);
            }
            return false;
        }

        public static void QueuePendingWeapon(int playerId, int tierIndex)
        {
            PendingWeaponTier[playerId] = tierIndex;
        }

        /// <summary>
        /// One-shot: a found tier is removed. When nothing is queued, tierIndex is 0 and the result
        /// is false.
        /// </summary>
        public static bool TryGetAndClearPendingWeapon(int playerId, out int tierIndex)
        {
            if (PendingWeaponTier.TryGetValue(playerId, out tierIndex))
            {
                PendingWeaponTier.Remove(playerId);
                return true;
            }
            tierIndex = 0;
            return false;
        }

        public static bool IsDropProtected(int playerId)
        {
            if (DropProtectionUntil.TryGetValue(playerId, out float until))
            {
                if (Time.time <= until) return true;
                DropProtectionUntil.Remove(playerId);
            }
            return false;
        }

        public static void ProtectPlayerDrops(int playerId, float duration = 2.0f)
        {
            // Overwrites any earlier deadline, so a shorter call can end an existing window
            // sooner.
            DropProtectionUntil[playerId] = Time.time + duration;
        }

        public static void GiveWeaponTierToPlayer(int playerId, int tierIndex)
        {
            var nm = InstanceFinder.NetworkManager;
            // Only the server gives weapons, and not once the match is over.
            if (nm == null || !nm.IsServer || GunGameManager.IsMatchOver) return;
            if (!GiveSequence.ContainsKey(playerId))
                GiveSequence[playerId] = 0;
            // The first give for a player gets 1. Each call raises the number, so only the newest
            // coroutine passes its sequence checks.
            int seq = ++GiveSequence[playerId];

            // Coroutines need a MonoBehaviour host: the plugin, else the GameManager. With
            // neither, no weapon is given, but the sequence has still advanced, which cancels any
            // earlier give.
            var host = GunGamePlugin.Instance ?? (MonoBehaviour)GameManager.Instance;
            if (host != null)
                host.StartCoroutine(GiveWeaponTierCoroutine(playerId, tierIndex, seq));
        }

        public static GameObject SpawnWeaponObject(NetworkManager nm, GameObject prefab, GameObject playerGO, out ItemBehaviour ib)
        {
            return SpawnWeaponObject(nm, prefab, playerGO, null, out ib);
        }

        public static GameObject SpawnWeaponObject(NetworkManager nm, GameObject prefab, GameObject playerGO, NetworkConnection ownerConn, out ItemBehaviour ib)
        {
            // Spawns at the player's position and rotation, or at the origin when no player object
            // is passed.
            Vector3 pos = playerGO != null ? playerGO.transform.position : Vector3.zero;
            Quaternion rot = playerGO != null ? playerGO.transform.rotation : Quaternion.identity;

            var go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            ib = go.GetComponent<ItemBehaviour>();
            // Stays true until EquipWeaponToHand sets it back to false.
            if (ib != null) ib.dispenserStart = true;

            var rb = go.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // Kinematic and gravity-free so the item stays put between spawn and equip.
                rb.isKinematic = true;
                rb.useGravity = false;
            }

            if (ownerConn != null)
                nm.ServerManager.Spawn(go, ownerConn);
            else
                nm.ServerManager.Spawn(go);

            // Ensure the connection owns it even if Spawn didn't transfer it properly
            var netObjSelf = go.GetComponent<NetworkObject>();
            if (netObjSelf != null && ownerConn != null && netObjSelf.Owner != ownerConn)
            {
                try { netObjSelf.GiveOwnership(ownerConn); } catch { }
            }

            var weapon = go.GetComponent<Weapon>();
            if (weapon != null)
            {
                string cleanName = WeaponPool.CleanWeaponName(go.name);
                // Throwables and placeables are checked first and always get one use, so the
                // unlimited-ammo setting never applies to them. Other weapons get 100 without ammo
                // use under unlimited ammo. Otherwise a weapon spawned empty is given 32.
                if (WeaponPool.IsThrowable(cleanName) || WeaponPool.IsPlaceable(cleanName))
                {
                    weapon.needsAmmo = true;
                    weapon.currentAmmo = 1;
                    try { weapon.sync___set_value_currentAmmo(1, true); } catch { }
                }
                else if (GunGameConfig.UnlimitedAmmo != null && GunGameConfig.UnlimitedAmmo.Value)
                {
                    weapon.needsAmmo = false;
                    weapon.currentAmmo = 100;
                    try { weapon.sync___set_value_currentAmmo(100, true); } catch { }
                }
                else if (weapon.currentAmmo <= 0)
                {
                    weapon.currentAmmo = 32;
                    try { weapon.sync___set_value_currentAmmo(32, true); } catch { }
                }
            }

            return go;
        }

        /// <summary>
        /// Steps: hand ownership to the pickup's owner, run the server logic of the hand RPC, clear
        /// dispenserStart, set the synced flag and object for the chosen hand, then run the
        /// observer call and its logic. Each step has its own try, so a failing step does not skip
        /// the ones after it.
        /// </summary>
        public static void EquipWeaponToHand(PlayerPickup pickup, GameObject weapon, ItemBehaviour ib, GameObject playerGO, bool isRightHand)
        {
            if (pickup == null || weapon == null) return;

            try
            {
                var netObj = weapon.GetComponent<NetworkObject>();
                if (netObj != null && pickup.Owner != null && netObj.Owner != pickup.Owner)
                {
                    netObj.GiveOwnership(pickup.Owner);
                }
            }
            catch { }

            try { _miSetObjectInHandRpcLogic?.Invoke(pickup, new object[] { weapon, weapon.transform.position, weapon.transform.rotation, playerGO, isRightHand }); }
            catch { }

            if (ib != null) ib.dispenserStart = false;

            try
            {
                if (isRightHand)
                {
                    pickup.sync___set_value_hasObjectInHand(true, true);
                    pickup.sync___set_value_objInHand(weapon, true);
                }
                else
                {
                    pickup.sync___set_value_hasObjectInLeftHand(true, true);
                    pickup.sync___set_value_objInLeftHand(weapon, true);
                }
            }
            catch { }

            try
            {
                _miSetObjectInHandObserver?.Invoke(pickup, new object[] { weapon, weapon.transform.position, weapon.transform.rotation, playerGO, isRightHand });
                _miSetObjectInHandObserverLogic?.Invoke(pickup, new object[] { weapon, weapon.transform.position, weapon.transform.rotation, playerGO, isRightHand });
            }
            catch { }
        }

        public static void DespawnHeldWeapons(PlayerPickup pickup)
        {
            if (pickup == null) return;
            var rightObj = pickup.sync___get_value_objInHand();
            // The right-hand object is read regardless of its flag; the left one only when the
            // left-hand flag is set.
            var leftObj = pickup.sync___get_value_hasObjectInLeftHand() ? pickup.sync___get_value_objInLeftHand() : null;
            // The synced hand state is cleared before the objects are despawned, so the pickup
            // does not point at removed items.
            pickup.sync___set_value_hasObjectInHand(false, true);
            pickup.sync___set_value_hasObjectInLeftHand(false, true);
            pickup.sync___set_value_objInHand(null, true);
            pickup.sync___set_value_objInLeftHand(null, true);
            DespawnOrDestroy(rightObj);
            DespawnOrDestroy(leftObj);
            
            try
            {
                // Also sweeps every ItemBehaviour under the pickup's root, inactive ones included,
                // which catches items not recorded in either hand slot.
                Transform root = pickup.transform.root;
                if (root != null)
                {
                    var items = root.GetComponentsInChildren<ItemBehaviour>(true);
                    foreach (var item in items)
                    {
                        if (item != null)
                        {
                            DespawnOrDestroy(item.gameObject);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Spawned network objects are despawned through the server manager, falling back to
        /// Destroy if that throws. Unspawned ones are destroyed directly. Null input does nothing.
        /// </summary>
        public static void DespawnOrDestroy(GameObject obj)
        {
            if (obj == null) return;
            var netObj = obj.GetComponent<NetworkObject>();
            if (netObj != null && netObj.IsSpawned)
            {
                try { InstanceFinder.ServerManager.Despawn(netObj); }
                catch
                {
                    try { UnityEngine.Object.Destroy(obj); }
                    catch { }
                }
            }
            else
            {
                try { UnityEngine.Object.Destroy(obj); }
                catch { }
            }
        }

        /// <summary>
        /// Scans all ProximityMine and Claymore objects, inactive ones included, and removes those
        /// whose synced root object maps to this player id. Any exception ends the sweep without
        /// rethrowing.
        /// </summary>
        public static void ClearPlacedTrapsForPlayer(int playerId)
        {
            try
            {
                var mines = UnityEngine.Object.FindObjectsOfType<ProximityMine>(true);
                foreach (var mine in mines)
                {
                    if (mine != null && GunGameManager.GetPlayerIdFromObject(mine.sync___get_value__rootObject()) == playerId)
                    {
                        DespawnOrDestroy(mine.gameObject);
                    }
                }

                var claymores = UnityEngine.Object.FindObjectsOfType<Claymore>(true);
                foreach (var claymore in claymores)
                {
                    if (claymore != null && GunGameManager.GetPlayerIdFromObject(claymore.sync___get_value__rootObject()) == playerId)
                    {
                        DespawnOrDestroy(claymore.gameObject);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Prefers the player object reached through ClientInstance.playerInstances and its
        /// PlayerManager. Otherwise it falls back to the pickup's root object, or null without a
        /// pickup.
        /// </summary>
        private static GameObject GetPlayerRootGameObject(int playerId, PlayerPickup pickup)
        {
            try
            {
                if (ClientInstance.playerInstances.TryGetValue(playerId, out var ci) &&
                    ci != null)
                {
                    var pm = ci.GetComponent<PlayerManager>();
                    if (pm?.player != null)
                        return pm.player.gameObject;
                }
            }
            catch { }
            return pickup != null ? pickup.transform.root.gameObject : null;
        }
        /// <summary>
        /// Each wait is followed by checks, because a newer give, a clear or the match ending may
        /// have happened meanwhile; every exit path runs the finally block.
        /// </summary>
        private static IEnumerator GiveWeaponTierCoroutine(int playerId, int tierIndex, int seq)
        {
            var nm = InstanceFinder.NetworkManager;
            if (nm == null || !nm.IsServer) yield break;

            // Removed in the finally block on every exit, including early yield breaks, unless a
            // newer give has taken over and holds it.
            GivingInProgress[playerId] = Time.unscaledTime;

            try
            {
                // Waits briefly, then stops if the match ended or a newer give or clear changed
                // the sequence.
                yield return new WaitForSeconds(0.1f);
                if (GunGameManager.IsMatchOver) yield break;
                if (GiveSequence.TryGetValue(playerId, out int cur) && cur != seq)
                    yield break;

                PlayerPickup pickup = null;
                // Up to six lookups with 0.3 s after each miss, so about 1.8 s at most before
                // giving up.
                for (int attempt = 0; attempt < 6; attempt++)
                {
                    pickup = GunGamePlugin.FindPickupForPlayer(playerId);
                    if (pickup != null) break;
                    yield return new WaitForSeconds(0.3f);
                }
                if (pickup == null) yield break;

                {
                    GunGameWeaponManager.DespawnHeldWeapons(pickup);
                    // After the wait the pickup is looked up again, since the held items were just
                    // despawned and the old reference may no longer be current.
                    yield return new WaitForSeconds(0.1f);

                    if (GiveSequence.TryGetValue(playerId, out int cur2) && cur2 != seq)
                        yield break;

                    pickup = GunGamePlugin.FindPickupForPlayer(playerId);
                    if (pickup == null) yield break;

                    // The primary prefab is required for the tier; the secondary is optional.
                    var primaryPrefab = GunGameConfig.GetPrimaryWeaponPrefab(tierIndex);
                    var secondaryPrefab = GunGameConfig.GetSecondaryWeaponPrefab(tierIndex);

                    if (primaryPrefab == null)
                    {
                        GunGamePlugin.LogSource?.LogWarning($"[GunGamePlus] No primary prefab found for tier {tierIndex}");
                        yield break;
                    }

                    var playerGO = GunGameWeaponManager.GetPlayerRootGameObject(playerId, pickup);

                    GameObject primaryWeapon = null, secondaryWeapon = null;
                    ItemBehaviour ibPri = null, ibSec = null;

                    var ci = GunGameRespawnManager.FindClientInstance(playerId);
                    // Owner is the pickup's owner, else the client instance's owner; with neither,
                    // the items spawn without an owner connection.
                    var ownerConn = pickup != null && pickup.Owner != null ? pickup.Owner : (ci != null ? ci.Owner : null);

                    try
                    {
                        primaryWeapon = GunGameWeaponManager.SpawnWeaponObject(nm, primaryPrefab, playerGO, ownerConn, out ibPri);
                        if (secondaryPrefab != null)
                        {
                            secondaryWeapon = GunGameWeaponManager.SpawnWeaponObject(nm, secondaryPrefab, playerGO, ownerConn, out ibSec);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Removes whichever of the two had already spawned before the failure.
                        GunGamePlugin.LogSource?.LogError($"[GunGamePlus] SpawnWeaponObject error: {ex}");
                        GunGameWeaponManager.DespawnOrDestroy(primaryWeapon);
                        GunGameWeaponManager.DespawnOrDestroy(secondaryWeapon);
                        yield break;
                    }

                    yield return new WaitForSeconds(0.1f);

                    // Destroyed Unity objects compare equal to null, so this catches items removed
                    // during the wait; partial results are cleaned up.
                    if (primaryWeapon == null || (secondaryPrefab != null && secondaryWeapon == null) || pickup == null)
                    {
                        GunGameWeaponManager.DespawnOrDestroy(primaryWeapon);
                        GunGameWeaponManager.DespawnOrDestroy(secondaryWeapon);
                        yield break;
                    }

                    GunGameWeaponManager.EquipWeaponToHand(pickup, primaryWeapon, ibPri, playerGO, true);
                    if (secondaryWeapon != null)
                    {
                        GunGameWeaponManager.EquipWeaponToHand(pickup, secondaryWeapon, ibSec, playerGO, false);
                    }

                    // Opens a 2 s window that IsDropProtected reports as protected.
                    GunGameWeaponManager.ProtectPlayerDrops(playerId, 2.0f);
                }
            }
            finally
            {
                // Only the coroutine whose sequence is still current clears the flag, so an older
                // give finishing late does not clear the flag of a newer one in flight.
                if (GiveSequence.TryGetValue(playerId, out int last) && last == seq)
                    GivingInProgress.Remove(playerId);
            }
        }
    }
}
