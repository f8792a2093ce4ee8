using HarmonyLib;

namespace Hati
{
    /// <summary>
    /// Après que CharacterAnimEvent a posé les os de l'image, les poses du loup s'y ajoutent.
    /// </summary>
    [HarmonyPatch(typeof(CharacterAnimEvent), "LateUpdate")]
    internal static class AnimEventPatch
    {
        private static void Postfix(CharacterAnimEvent __instance)
        {
            HatiLook.AfterAnimEvent(__instance);
        }
    }
}
