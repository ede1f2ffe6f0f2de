/*
 * Hooks on PlayerPickup that keep hand state consistent with the weapons GunGameWeaponManager
 * hands out. They clear hand flags that have no object, re-run the observer hand logic for held
 * objects on layer 7 or 9, and rebuild the IK rig when only the left hand holds something. Manual
 * pickups and weapon switching are blocked while the mode is on, and drops are checked against
 * drop protection. On the server a drop clears the hand one frame later, despawns weapons that are
 * neither throwable nor placeable, and re-gives the tier weapon 1.2 seconds after a throwable or
 * placeable leaves an empty hand.
 */
using System;
using System.Collections;
using System.Reflection;
using FishNet;
using GunGamePlus.Config;
using GunGamePlus.Core;
using HarmonyLib;
using UnityEngine;

namespace GunGamePlus.Patches
{
    public static partial class PlayerPatches
    {
        public static bool RightHandFixPrefix(PlayerPickup __instance)
        {
            if (!GunGameConfig.Enabled.Value || __instance == null)
                return true;

            // The flag says a right-hand object is held but none is set, so the flag is cleared
            // and the original is skipped.
            if (__instance.sync___get_value_hasObjectInHand() && __instance.sync___get_value_objInHand() == null)
            {
                __instance.sync___set_value_hasObjectInHand(false, true);
                return false; 
            }
            GameObject obj = __instance.sync___get_value_objInHand();
            if (obj == null)
                return true;

            // For layer 7 or 9 objects the observer hand logic is re-run through reflection with
            // the object's current pose and rightHand true; the original is skipped even if the
            // MethodInfo is null or the call throws.
            if (obj.layer == 7 || obj.layer == 9)
            {
                MethodInfo miHandObserver = GunGameWeaponManager.SetObjectInHandObserverLogic;
                if (miHandObserver != null)
                {
                    try
                    {
                        miHandObserver.Invoke(__instance, new object[] { obj, obj.transform.position, obj.transform.rotation, __instance.gameObject, true });
                    }
                    catch (Exception ex)
                    {
                        GunGamePlugin.LogSource?.LogError($"[GunGamePlus] RightHandFixPrefix error: {ex}");
                    }
                }
                return false;
            }

            return true; 
        }

        public static bool LeftHandFixPrefix(PlayerPickup __instance)
        {
            if (!GunGameConfig.Enabled.Value || __instance == null)
                return true;

            // Left-hand copy of the right-hand check, with the left-hand sync fields.
            if (__instance.sync___get_value_hasObjectInLeftHand() && __instance.sync___get_value_objInLeftHand() == null)
            {
                __instance.sync___set_value_hasObjectInLeftHand(false, true);
                return false; 
            }
            GameObject obj = __instance.sync___get_value_objInLeftHand();
            if (obj == null)
                return true;

            if (obj.layer == 7 || obj.layer == 9)
            {
                MethodInfo miHandObserver = GunGameWeaponManager.SetObjectInHandObserverLogic;
                if (miHandObserver != null)
                {
                    try
                    {
                        // Same call as the right-hand fix, with false selecting the left hand.
                        miHandObserver.Invoke(__instance, new object[] { obj, obj.transform.position, obj.transform.rotation, __instance.gameObject, false });
                    }
                    catch (Exception ex)
                    {
                        GunGamePlugin.LogSource?.LogError($"[GunGamePlus] LeftHandFixPrefix error: {ex}");
                    }
                }
                return false;
            }

            return true; 
        }

        public static bool HandsReconstructPrefix(PlayerPickup __instance)
        {
            if (!GunGameConfig.Enabled.Value || __instance == null)
                return true;

            try
            {
                GameObject leftHand = __instance.sync___get_value_objInLeftHand();
                GameObject rightHand = __instance.sync___get_value_objInHand();

                // Only acts when the left hand holds something and the right hand is empty; every
                // other case runs the original.
                if (leftHand == null || rightHand != null)
                    return true;

                // The right idle transform is read through a reflected field; if it is unavailable
                // the right IK target is set to null.
                Transform rightIdle = GunGameWeaponManager.RightIdlePosition?.GetValue(__instance) as Transform;
                ItemBehaviour leftItem = leftHand.GetComponent<ItemBehaviour>();

                __instance.SetRightIKTarget(rightIdle);
                __instance.SetLeftIKTarget(leftItem != null ? leftItem.gripLeft : null);

                object rig = GunGameWeaponManager.RigBuilder?.GetValue(__instance);
                // Build is found by reflection on the rig's runtime type; any exception returns
                // true so the original rebuild runs instead.
                MethodInfo miBuild = rig?.GetType().GetMethod("Build", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                miBuild?.Invoke(rig, null);

                return false;
            }
            catch
            {
                return true;
            }
        }

        public static void SetObjectInHandObserverPostfix(PlayerPickup __instance, GameObject obj)
        {
            // Unlike the other hooks, this runs whether or not the mode is enabled.
            if (obj == null)
                return;

            ItemBehaviour item = obj.GetComponent<ItemBehaviour>();
            if (item != null)
                item.dispenserStart = false;
        }

        public static bool RightHandDropPrefix(PlayerPickup __instance)
        {
            if (!GunGameConfig.Enabled.Value || __instance == null)
                return true;

            GameObject obj = __instance.sync___get_value_objInHand();

            if (__instance.sync___get_value_hasObjectInHand())
            {
                // A held flag whose object is missing or has no ItemBehaviour clears both
                // right-hand fields and skips the drop.
                if (obj == null || obj.GetComponent<ItemBehaviour>() == null)
                {
                    __instance.sync___set_value_hasObjectInHand(false, true);
                    __instance.sync___set_value_objInHand(null, true);
                    return false;
                }
            }

            PlayerHealth health = __instance.GetComponentInParent<PlayerHealth>();
            // A killed player's drop is skipped entirely.
            if (health != null && health.sync___get_value_isKilled())
                return false;

            string name = obj != null ? WeaponPool.CleanWeaponName(obj.name) : string.Empty;
            bool isPlace = WeaponPool.IsPlaceable(name);
            bool isThrow = WeaponPool.IsThrowable(name);

            // Drop protection applies only to items that are neither placeable nor throwable;
            // placing and throwing stay allowed.
            if (!isPlace && !isThrow)
            {
                int playerId = GunGameManager.GetPlayerIdFromObject(__instance.gameObject);
                if (playerId >= 0 && GunGameWeaponManager.IsDropProtected(playerId))
                    return false;
            }

            return true;
        }

        public static bool RightHandPickupPrefix()
        {
            // While the mode is on, manual pickups and weapon switching never run; weapons come
            // only from the tier system.
            return !GunGameConfig.Enabled.Value;
        }

        public static bool LeftHandPickupPrefix()
        {
            return !GunGameConfig.Enabled.Value;
        }

        public static bool SwitchWeaponsPrefix()
        {
            return !GunGameConfig.Enabled.Value;
        }

        public static bool HandleDropObjectServer(PlayerPickup __instance, GameObject obj, bool rightHand)
        {
            if (!GunGameConfig.Enabled.Value)
                return true;

            // Only the server handles drops here; clients run the original.
            if (InstanceFinder.NetworkManager == null || !InstanceFinder.NetworkManager.IsServer)
                return true;

            try
            {
                if (__instance != null)
                {
                    int playerId = GunGameManager.GetPlayerIdFromObject(__instance.gameObject);
                    if (playerId >= 0)
                    {
                        string name = obj != null ? WeaponPool.CleanWeaponName(obj.name) : string.Empty;
                        bool isPlace = WeaponPool.IsPlaceable(name);
                        bool isThrow = WeaponPool.IsThrowable(name);

                        if (obj != null && (isPlace || isThrow))
                        {
                            // Placeables and throwables are unparented from the hand before the
                            // original drop runs.
                            obj.transform.SetParent(null);
                        }

                        // The deferred work needs a MonoBehaviour to host the coroutine,
                        // GameManager first and the plugin as fallback; with neither, no deferred
                        // handling happens.
                        MonoBehaviour mb = (MonoBehaviour)GameManager.Instance ?? GunGamePlugin.Instance;
                        if (mb != null)
                        {
                            mb.StartCoroutine(DeferredDropHandling(__instance, obj, rightHand, playerId, isPlace, isThrow));
                        }

                        // Only throwables and placeables let the original drop run; every other
                        // path, including an unmatched player or an exception, returns false.
                        if (isThrow || isPlace)
                        {
                            return true; 
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                GunGamePlugin.LogSource?.LogError($"[GunGamePlus] HandleDropObjectServer error: {ex}");
            }

            return false; 
        }

        private static IEnumerator DeferredDropHandling(PlayerPickup pickup, GameObject obj, bool rightHand, int playerId, bool isPlaceable, bool isThrowable)
        {
            // Waits one frame so the original drop, when it ran, finishes before the hand fields
            // are cleared.
            yield return null;

            try
            {
                if (pickup != null)
                {
                    if (rightHand)
                    {
                        pickup.sync___set_value_hasObjectInHand(false, true);
                        pickup.sync___set_value_objInHand(null, true);
                    }
                    else
                    {
                        pickup.sync___set_value_hasObjectInLeftHand(false, true);
                        pickup.sync___set_value_objInLeftHand(null, true);
                    }
                }
            }
            catch { }

            // Weapons that are neither throwable nor placeable are removed instead of left on the
            // ground.
            if (!isPlaceable && !isThrowable)
            {
                if (obj != null)
                {
                    GunGameWeaponManager.DespawnOrDestroy(obj);
                }
            }

            if (isThrowable || isPlaceable)
            {
                // After 1.2 seconds the player is looked up again, since their pickup component
                // may have changed while waiting.
                yield return new WaitForSeconds(1.2f);

                if (playerId >= 0 && !GunGameManager.IsMatchOver)
                {
                    PlayerPickup pickupComponent = GunGamePlugin.FindPickupForPlayer(playerId);
                    if (pickupComponent != null)
                    {
                        // Only the hand that dropped is checked, e.g. a right-hand throw with
                        // hasObjectInHand now false re-gives the weapon of the player's current
                        // tier.
                        bool needsNew = (rightHand && !pickupComponent.sync___get_value_hasObjectInHand())
                                     || (!rightHand && !pickupComponent.sync___get_value_hasObjectInLeftHand());
                        if (needsNew)
                        {
                            int tier = GunGameManager.GetCurrentTierIndex(playerId);
                            GunGameWeaponManager.GiveWeaponTierToPlayer(playerId, tier);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Observer side of the drop: a null object skips the original, and only throwables and
        /// placeables run it.
        /// </summary>
        public static bool HandleDropObjectObserver(PlayerPickup __instance, GameObject obj, bool rightHand)
        {
            if (!GunGameConfig.Enabled.Value)
                return true;

            if (obj == null)
                return false;

            string name = WeaponPool.CleanWeaponName(obj.name);
            bool isThrowable = WeaponPool.IsThrowable(name);
            bool isPlaceable = WeaponPool.IsPlaceable(name);

            if (isThrowable || isPlaceable)
                return true; 

            return false;
        }
    }
}
