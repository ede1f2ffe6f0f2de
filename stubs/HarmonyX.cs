// Stand-in for the two HarmonyX calls that the plug-in makes and Lib.Harmony does not have;
// both are handed on to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyXCompat
    {
        /// <summary>Applies the [HarmonyPatch] methods of one class.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
