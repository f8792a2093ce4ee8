/*
 * Lets a local console command switch the mod's visual effects off and on, and prints a snapshot
 * of the sky and the light. The on/off switches are internal static flags. Run reads only the
 * first argument, lowercases it and turns û and è into u and e. It then either prints the state,
 * prints Info, sets every flag at once with rien or tout, or flips one effect through Get and Set.
 * Get and Set map the French names in Names to the flags. The shafts flag is stored inverted, so
 * "rayons" reads on when ShaftsOff is false.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace Hati
{
    /// <summary>
    /// Console de diagnostic : <c>hati_fx</c> coupe ou rétablit les effets visuels du mod, un par un ou d'un bloc,
    /// pour savoir si un défaut d'affichage vient d'eux. <c>info</c> donne l'heure, le ciel, la brume, la lumière
    /// directionnelle et l'état des rayons. Local (<see cref="IsCheat"/> false).
    /// </summary>
    internal static class FxDebug
    {
        /// <summary>
        /// Every flag starts on except the shafts. ShaftsOff starts true, so "rayons" shows NON
        /// until it is toggled.
        /// </summary>
        internal static bool Sky = true, Dome = true, Disc = true, Mist = true,
                             Eyes = true, Lights = true, Rings = true, ShaftsOff = true;

        /// <summary>
        /// The order of these names sets the order in State and in the help text. Each entry must
        /// match a case in Get and in Set, or it would always read false and never change.
        /// </summary>
        private static readonly string[] Names = { "ciel", "voute", "disque", "brume", "yeux", "lumieres", "cercles", "rayons" };

        /// <summary>
        /// An unknown name reads as false.
        /// </summary>
        private static bool Get(string n) => n switch
        {
            "ciel" => Sky, "voute" => Dome, "disque" => Disc, "brume" => Mist,
            "yeux" => Eyes, "lumieres" => Lights, "cercles" => Rings,
            "rayons" => !ShaftsOff, _ => false
        };

        private static void Set(string n, bool v)
        {
            switch (n)
            {
                case "ciel": Sky = v; break;
                case "voute": Dome = v; break;
                case "disque": Disc = v; break;
                case "brume": Mist = v; break;
                case "yeux": Eyes = v; break;
                case "lumieres": Lights = v; break;
                case "cercles": Rings = v; break;
                // The inversion makes "rayons" on mean that ShaftsOff is false.
                case "rayons": ShaftsOff = !v; break;
            }
        }

        internal static string State()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var n in Names)
                sb.Append(n).Append(Get(n) ? " oui" : " NON").Append(" · ");
            // Drops the trailing " · " separator, which is three characters. Names is never empty,
            // so at least one separator is always there to cut.
            sb.Length -= 3;
            return sb.ToString();
        }

        internal static string Info()
        {
            var sb = new System.Text.StringBuilder();
            var env = EnvMan.instance;
            float f = Clock.DayFraction;
            // Splits the day fraction into hours and minutes. For example f = 0.3125 gives 7.5
            // hours, so h = 7 and m = 30, printed "07:30".
            int h = Mathf.FloorToInt(f * 24f), m = Mathf.FloorToInt((f * 24f - h) * 60f);
            sb.Append($"heure {h:00}:{m:00} (fraction {f:0.000}), ");
            // The environment name is only added when EnvMan exists.
            if (env)
            {
                var setup = env.GetCurrentEnvironment();
                sb.Append("ciel « " + (setup != null ? setup.m_name : "?") + " », ");
            }
            sb.Append($"brume {RenderSettings.fogColor} densité {RenderSettings.fogDensity:0.000}, ambiante {RenderSettings.ambientLight}");
            var sun = HatiSky.DirLight();
            // Height is the y of the reversed forward vector, which is the direction toward the
            // light. It is positive when the light sits above the horizon.
            if (sun) sb.Append($", soleil/lune {sun.color} × {sun.intensity:0.00}, hauteur {(-sun.transform.forward).y:0.00}");
            var ss = HatiSky.Shafts();
            if (ss)
            {
                // The shaft settings are read by reflection, by field name. A missing field gives
                // null through ?., and null prints as nothing.
                var t = ss.GetType();
                // The component counts as active only if it is an enabled Behaviour.
                sb.Append($", rayons {(ss is Behaviour bh && bh.enabled ? "actifs" : "inactifs")}"
                    + $" couleur {t.GetField("sunColor") ?. GetValue(ss)}"
                    + $" intensité {t.GetField("sunShaftIntensity") ?.GetValue(ss)}"
                    + $" seuil {t.GetField("sunThreshold") ?.GetValue(ss)}"
                    + $" rayon {t.GetField("maxRadius") ?.GetValue(ss)}");
            }
            else sb.Append(", rayons : composant absent");
            return sb.ToString();
        }

        internal class Cmd : ConsoleCommand
        {
            public override string Name => "hati_fx";
            public override string Help => "Effets visuels (local, pour isoler un défaut) : sans argument l'état ; <effet> pour couper/rétablir (" + string.Join(", ", Names) + ") ; info : ciel et rayons ; rien : tout couper ; tout : tout rétablir";
            public override bool IsCheat => false;

            public override List<string> CommandOptionList()
            {
                // Offers the effect names plus the three keywords as argument choices.
                return new List<string>(Names) { "info", "tout", "rien" };
            }

            public override void Run(string[] args)
            {
                if (args.Length == 0) { Say(State()); return; }
                // Any arguments after the first are ignored.
                string a = args[0].ToLowerInvariant().Replace("û", "u").Replace("è", "e");
                if (a == "info") { Say(Info()); return; }
                if (a == "rien")
                {
                    // Setting "rayons" to false stores ShaftsOff = true, so the shafts end up off
                    // too.
                    foreach (var n in Names) Set(n, false);
                    Say("Tous les effets visuels du mod coupés (sauf la lumière du jeu) : si le défaut reste, il ne vient pas d'eux. " + State());
                    return;
                }
                if (a == "tout")
                {
                    // Turns every effect on except the shafts, which brings all flags back to
                    // their starting values.
                    foreach (var n in Names) Set(n, n != "rayons");
                    Say("Tout rétabli. " + State());
                    return;
                }
                // An unknown word only prints the list of valid arguments and changes nothing.
                if (Array.IndexOf(Names, a) < 0) { Say("Effets : " + string.Join(", ", Names) + ", info, rien, tout"); return; }
                Set(a, !Get(a));
                Say(a + " : " + (Get(a) ? "oui" : "coupé") + ". " + State());
            }

            private static void Say(string s)
            {
                // With no console, the message still goes to the log.
                Console.instance?.Print(s);
                Log.Info("hati_fx : " + s);
            }
        }
    }
}
