/*
 * Registers the mod's console commands with Jotunn's CommandManager. These are the fx debug
 * command, one hati_ command per admin word, and one per wolf order. Each admin command sends its
 * word and an optional integer to the server through HatiRuntime.SendAdmin. Each wolf order is
 * carried out on the nearest matching HatiController. Cmd adapts a name, a help text and a
 * delegate to ConsoleCommand, so each table row becomes a command without its own class.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Hati
{
    /// <summary>
    /// Commandes de console : <c>hati_fx</c> (local), les ordres d'admin envoyés au serveur, qui
    /// vérifie les droits et répond par Hati_Reply, et les ordres au loup le plus proche.
    /// </summary>
    internal static class Commands
    {
        // Mots traités par HatiRuntime.RPC_Admin ; l'argument vaut -1 quand rien n'est tapé.
        // "status" n'y a pas de cas : tout autre mot répond par l'état.
        private static readonly (string Word, string Help)[] AdminOrders =
        {
            ("spawn", "Fait venir Hati [palier]"),
            ("skoll", "Fait venir Sköll [palier]"),
            ("mana", "Fait venir Mánagarmr [palier]"),
            ("chain", "Chaîne des loups : 0 = remise à zéro, 1 = Sköll, 2 = Mánagarmr, 3 = Mánagarmr avec ses présages"),
            ("omen", "Présages : 1 à 4 pour les voir, sans argument pour les effacer"),
            ("watch", "Poste le Veilleur"),
            ("unlock", "Lève la limite d'une venue par cycle"),
            ("fake", "Fausse apparition [palier]"),
            ("veille", "Fixe la Veille : hati_veille N"),
            ("grudge", "Fixe la rancune : hati_grudge N"),
            ("tier", "Force le palier : hati_tier N (sans argument : automatique)"),
            ("biome", "Fixe le biome max : hati_biome N"),
            ("status", "État de Hati sur le serveur"),
        };

        // Ordres de HatiController.RPC_Cmd, donnés au loup le plus proche.
        private static readonly (string Word, int Order, string Help)[] WolfOrders =
        {
            ("hunt", 1, "Loup le plus proche : lance la chasse (ou provoque le loup spectral)"),
            ("howl", 2, "Loup le plus proche : hurlement"),
            ("eclipse", 3, "Loup le plus proche : hurlement de l'éclipse"),
            ("stance", 4, "Mánagarmr le plus proche : change de posture (glace ↔ feu)"),
            ("leave", 9, "Loup le plus proche : il s'en va"),
            ("provoke", 10, "Veilleur le plus proche : le provoque"),
        };

        internal static void Register()
        {
            var cm = CommandManager.Instance;
            cm.AddConsoleCommand(new FxDebug.Cmd());
            foreach (var (word, help) in AdminOrders)
                cm.AddConsoleCommand(new Cmd("hati_" + word, help, a => HatiRuntime.SendAdmin(word, Arg(a))));
            foreach (var (word, order, help) in WolfOrders)
                cm.AddConsoleCommand(new Cmd("hati_" + word, help, a => ToWolf(order, word)));
        }

        /// <summary>
        /// Only the first argument counts: "hati_tier 3" gives 3, while no argument or a
        /// non-integer such as "hati_tier x" gives -1.
        /// </summary>
        private static int Arg(string[] args) =>
            args.Length > 0 && int.TryParse(args[0], out int n) ? n : -1;

        private static void ToWolf(int order, string word)
        {
            var p = Player.m_localPlayer;
            HatiController best = null;
            float bestDist = float.MaxValue;
            foreach (var hc in HatiController.All)
            {
                if (!hc || hc.Zdo == null) continue;
                // Stance (4) goes only to a Mana wolf and provoke (10) only to a Watching one.
                // Destroyed controllers and ones without a ZDO are skipped.
                if (order == 4 && !hc.Mana || order == 10 && !hc.Watching) continue;
                // Without a local player every distance is 0, so the first eligible wolf in
                // HatiController.All is chosen and no distance is printed.
                float d = p ? Vector3.Distance(p.transform.position, hc.transform.position) : 0f;
                if (d < bestDist) { best = hc; bestDist = d; }
            }
            if (!best) { HatiRuntime.Reply("Aucun loup présent."); return; }
            best.Command(order);
            HatiRuntime.Reply($"Ordre « {word} » donné à {best.Title}{(p ? $" ({bestDist:0} m)" : "")}.");
        }

        /// <summary>
        /// Run passes the console arguments straight to the stored delegate.
        /// </summary>
        private sealed class Cmd : ConsoleCommand
        {
            private readonly string _name, _help;
            private readonly System.Action<string[]> _run;

            internal Cmd(string name, string help, System.Action<string[]> run)
            {
                _name = name; _help = help; _run = run;
            }

            public override string Name => _name;
            public override string Help => _help;
            public override void Run(string[] args) => _run(args);
        }
    }
}
