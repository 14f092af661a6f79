// Stand-in for the one HarmonyX member that BepInEx 5 ships and Lib.Harmony lacks: PatchAll(Type).
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Applies the patches of one annotated class.
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
