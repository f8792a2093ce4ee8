using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Hati.Anim;

namespace Hati
{
    // Après chaque changement d'environnement du jeu, les rayons du soleil sont réglés de nouveau.
    [HarmonyPatch(typeof(EnvMan), "SetEnv")]
    internal static class SunShaftsPatch
    {
        /// <summary>
        /// Runs after every SetEnv call, so the shaft settings are applied again for each new
        /// environment.
        /// </summary>
        private static void Postfix()
        {
            HatiSky.TameShafts();
        }
    }
}
