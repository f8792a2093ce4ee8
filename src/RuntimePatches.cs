/*
 * Harmony postfixes register HatiRuntime RPCs and attach its component once ZNet wakes, and set
 * its slept flag after skipping to morning.
 */
using HarmonyLib;
using UnityEngine;

namespace Hati;

[HarmonyPatch]
internal static class RuntimePatches
{
	[HarmonyPostfix]
	[HarmonyPatch(typeof(ZNet), "Awake")]
	private static void ZNetAwake(ZNet __instance)
	{
		HatiRuntime.RegisterRpcs(__instance.m_routedRpc);
		__instance.gameObject.AddComponent<HatiRuntime>();
	}

	[HarmonyPostfix]
	[HarmonyPatch(typeof(EnvMan), "SkipToMorning")]
	private static void SkipToMorning()
	{
		// This postfix only sets the flag and never clears it.
		HatiRuntime.SleptFlag = true;
	}
}
