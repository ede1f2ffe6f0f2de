/*
 * Harmony prefixes that change item spawning while gun game is enabled: the level Spawner stops
 * updating, and ItemBehaviour.Start is replaced by a setup that fills the item's private fields
 * through reflection, doubles its scale and freezes its physics. StickOnGround is skipped when the
 * item has no camera. The private fields are looked up once into static readonly FieldInfo values;
 * a field that is not found stays null, and the ?. calls then skip that assignment.
 */
using HarmonyLib;
using UnityEngine;
using System.Reflection;
using GunGamePlus.Config;

namespace GunGamePlus.Patches
{
    [HarmonyPatch]
    public static class SpawnerPatches
    {
        /// <summary>
        /// Each FieldInfo below names a private ItemBehaviour field that the replacement Start
        /// fills in itself.
        /// </summary>
        private static readonly FieldInfo _fiAudio =
            typeof(ItemBehaviour).GetField("audio", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo _fiWeaponScript =
            typeof(ItemBehaviour).GetField("weaponScript", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        private static readonly FieldInfo _fiInitialLocalPos =
            typeof(ItemBehaviour).GetField("initialLocalPosition", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo _fiHoveredRenderer =
            typeof(ItemBehaviour).GetField("hoveredObjectRenderer", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo _fiHoveredMat =
            typeof(ItemBehaviour).GetField("hoveredObjectMat", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo _fiCol =
            typeof(ItemBehaviour).GetField("col", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo _fiAimStrafePivot =
            typeof(ItemBehaviour).GetField("aimStrafePivot", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo _fiMaxPivot =
            typeof(ItemBehaviour).GetField("maxPivot", BindingFlags.NonPublic | BindingFlags.Instance);

        [HarmonyPatch(typeof(Spawner), "Update")]
        [HarmonyPrefix]
        public static bool SpawnerUpdatePrefix()
        {
            // A prefix that returns false skips the original method, so Spawner.Update never runs
            // while the mode is enabled.
            return !GunGameConfig.Enabled.Value;
        }

        [HarmonyPatch(typeof(ItemBehaviour), "Start")]
        [HarmonyPrefix]
        public static bool ItemBehaviourStartPrefix(ItemBehaviour __instance)
        {
            // With the mode off, or with no instance, the game's own Start runs unchanged.
            if (!GunGameConfig.Enabled.Value || __instance == null)
                return true;

            try
            {
                // The flag is set and the collaborators are fetched from the item's own
                // components, with the scale fixed at 2.
                __instance.dispenserStart = true;
                _fiWeaponScript?.SetValue(__instance, __instance.GetComponent<Weapon>());
                __instance.transform.localScale = new Vector3(2f, 2f, 2f);
                _fiAudio?.SetValue(__instance, __instance.GetComponent<AudioSource>());
                _fiInitialLocalPos?.SetValue(__instance, __instance.transform.localPosition);
                _fiCol?.SetValue(__instance, __instance.GetComponent<Collider>());

                if (_fiMaxPivot != null)
                {
                    try
                    {
                        float mp = (float)_fiMaxPivot.GetValue(__instance);
                        // Forces the pivot limit to be negative whatever its sign. For example, 15
                        // becomes -15 and -15 stays -15; a failed cast is ignored.
                        _fiMaxPivot.SetValue(__instance, -Mathf.Abs(mp));
                    }
                    catch { }
                }

                // Fix gun outlines/fading
                MeshRenderer[] renderers = __instance.GetComponentsInChildren<MeshRenderer>(true);
                // Includes inactive child renderers, so hidden parts also get the hover outline.
                _fiHoveredRenderer?.SetValue(__instance, renderers);
                // The existing list is cleared and refilled, not replaced, so other holders of the
                // same list see the new materials.
                var hoveredMats = _fiHoveredMat?.GetValue(__instance) as System.Collections.Generic.List<Material>;
                if (hoveredMats != null)
                {
                    hoveredMats.Clear();
                    if (renderers != null)
                    {
                        foreach (var r in renderers)
                        {
                            if (r != null && r.materials != null)
                            {
                                foreach (var m in r.materials)
                                {
                                    if (m != null) hoveredMats.Add(m);
                                }
                            }
                        }
                    }
                }

                // Fix grips to Grip children
                Grip[] grips = __instance.GetComponentsInChildren<Grip>(true);
                // The first Grip becomes the right grip, and the second, if present, the left; a
                // single Grip is used for both hands.
                if (grips != null && grips.Length > 0)
                {
                    if (grips.Length > 0 && grips[0] != null)
                    {
                        __instance.gripRight = grips[0].transform;
                    }

                    if (grips.Length > 1 && grips[1] != null)
                    {
                        __instance.gripLeft = grips[1].transform;
                    }
                    else if (grips.Length > 0 && grips[0] != null)
                    {
                        __instance.gripLeft = grips[0].transform;
                    }
                }

                // Find AimStrafePivot for View Model clipping fix
                AimStrafePivot aimStrafePivot = __instance.GetComponentInChildren<AimStrafePivot>(true);
                if (aimStrafePivot != null)
                {
                    _fiAimStrafePivot?.SetValue(__instance, aimStrafePivot.transform);
                }

                // Disable physics/glitching behaviors
                Rigidbody rb = __instance.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // Kinematic and gravity-free with zeroed velocity, so the item stays where it
                    // was placed.
                    rb.isKinematic = true;
                    rb.useGravity = false;
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }

                // Returns false so the original Start is skipped; it is also skipped after an
                // error, leaving the setup partly done.
                return false;
            }
            catch (System.Exception ex)
            {
                GunGamePlugin.LogSource?.LogError($"[GunGamePlus] ItemBehaviourStartPrefix error: {ex}");
                return false;
            }
        }

        [HarmonyPatch(typeof(ItemBehaviour), "StickOnGround")]
        [HarmonyPrefix]
        public static bool ItemBehaviourStickOnGroundPrefix(ItemBehaviour __instance)
        {
            // Skips the original StickOnGround when the item has no camera assigned; otherwise it
            // runs unchanged.
            if (__instance.cam == null)
                return false;
            return true;
        }
    }
}
