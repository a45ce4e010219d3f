// Stand-in for the HarmonyX fork that BepInEx ships: its Harmony.PatchAll(Type) patches one class.
// Lib.Harmony from NuGet has no such overload; this hands on to its class processor.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
