/*
 * Holds the host's persistent wolf state in one JSON file per world, named from the world name and
 * world UID under the BepInEx config folder. Load builds that path, reads the file with Unity's
 * JsonUtility if it exists, and starts a fresh state when the file is missing or unreadable. It
 * also replaces null marks with empty strings and keeps the path for Save. Insomnia scores are a
 * list of name/value pairs that JsonUtility can serialize.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Hati
{
    /// <summary>
    /// État persistant de Hati, sur l'hôte :
    ///   Veille       — compteur de nuits
    ///   Grudge       — rancune
    ///   MaxBiomeTier — le plus haut tier de biome atteint
    ///   SkollPity    — victoires sur Hati depuis la dernière chaîne
    /// Fichier : config/Hati/state_<monde>_<uid>.json
    /// </summary>
    [Serializable]
    public class HatiState
    {
        [Serializable]
        public class Score
        {
            public string Name;
            public int Value;
        }

        public long LastJudgedNight = -1;
        public int Veille;
        public int Grudge;
        public int MaxBiomeTier;
        public int SkollPity;
        public long SkollDay   = -1; // -1 : Sköll n'a pas encore été vu dans le monde
        public string SkollMark = "";
        public long SkollOmenDay = -1;
        public long ManaDay    = -1;
        public string ManaMark = "";
        public long ManaOmenKey = -1;
        public List<Score> Insomnia = new List<Score>();

        public long LastSpawnCycle = -9;
        /// <summary>
        /// Path is not written to the JSON and is set only by Load. A state made with new has no
        /// path, so its Save ends in the logged warning.
        /// </summary>
        [NonSerialized] public string Path;

        /// <summary>
        /// This is a linear search that returns the first match, or 0 for an unknown name;
        /// SetInsomnia updates the first match or appends a new entry.
        /// </summary>
        public int GetInsomnia(string name)
        {
            foreach (Score s in Insomnia) if (s.Name == name) return s.Value;
            return 0;
        }
        public void SetInsomnia(string name, int value)
        {
            foreach (Score s in Insomnia) if (s.Name == name) { s.Value = value; return; }
            Insomnia.Add(new Score { Name = name, Value = value });
        }

        public static HatiState Load()
        {
            string world = ZNet.instance ? ZNet.instance.GetWorldName() : "";
            // Load returns null when there is no network instance or world name, so callers must
            // handle that.
            if (string.IsNullOrEmpty(world)) return null;
            long uid = ZNet.instance.GetWorldUID();
            string folder = System.IO.Path.Combine(Paths.ConfigPath, "Hati");
            System.IO.Directory.CreateDirectory(folder);
            // Each invalid filename character becomes an underscore, for example "My:World"
            // becomes "My_World".
            string safe = string.Join("_", world.Split(System.IO.Path.GetInvalidFileNameChars()));
            string path = System.IO.Path.Combine(folder, string.Format("state_{0}_{1}.json", safe, uid));
            HatiState s = null;
            // A parse or read failure is logged and the state starts over from defaults.
            try { if (System.IO.File.Exists(path)) s = JsonUtility.FromJson<HatiState>(System.IO.File.ReadAllText(path)); }
            catch (Exception e) { Log.Warn("Lecture de l'état impossible, remise à zéro : " + e.Message); }
            if (s == null) s = new HatiState();
            s.Path = path;
            // Marks are forced to non-null so later string comparisons are safe.
            s.SkollMark = s.SkollMark ?? "";
            s.ManaMark = s.ManaMark ?? "";
            Log.Info(string.Format("État chargé ({0}) : Veille {1}, rancune {2}, biome max {3}, chaîne : Sköll {4}, Mánagarmr {5}",
                path, s.Veille, s.Grudge, s.MaxBiomeTier, s.SkollDay >= 0 ? string.Format("jour {0}", s.SkollDay) : string.Format("{0} victoire(s) sur Hati", s.SkollPity),
                s.ManaDay >= 0 ? string.Format("jour {0}", s.ManaDay) : "non"));
            return s;
        }

        public void Save()
        {
            // The file is written with indented JSON; write errors are logged rather than thrown.
            try { System.IO.File.WriteAllText(Path, JsonUtility.ToJson(this, true)); }
            catch (Exception e) { Log.Warn("Écriture de l'état impossible : " + e.Message); }
        }
    }
}
