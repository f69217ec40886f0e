// Stands in for BepInEx's fork of Harmony, which adds PatchAll(Type) to the served Lib.Harmony:
// it patches with the [HarmonyPatch] methods of that one class.
using System;

namespace HarmonyLib
{
    public static class HarmonyStandInExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
