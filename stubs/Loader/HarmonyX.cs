// Stand-in for HarmonyX's one call that Lib.Harmony lacks: PatchAll(Type), patching one class.
using System;

namespace HarmonyLib
{
    public static partial class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
