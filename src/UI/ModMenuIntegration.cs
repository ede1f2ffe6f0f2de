/*
 * Declares a static Initialize entry point whose body performs no work.
 */
using UnityEngine;
using BepInEx;
using GunGamePlus.Config;
using GunGamePlus.Core;

namespace GunGamePlus.UI
{
    public static class ModMenuIntegration
    {
        public static void Initialize()
        {
        }
    }
}
