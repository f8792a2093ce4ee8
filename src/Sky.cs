using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Hati
{
    /// <summary>
    /// Le ciel de Hati : six environnements ajoutés à EnvMan pour jouer le jeu.
    /// Ils n'envoient rien aux joueurs : "Force" passe par SetForceEnvironment,
    /// qui n'agit que sur l'instance où il est appelé.
    /// </summary>
    internal static class HatiSky
    {
        private const string BloodName = "Hati_BloodMoon";
        private const string EclipseName = "Hati_Eclipse";
        private const string HeatName = "Hati_SkollHeat";
        private const string SolarName = "Hati_SolarEclipse";
        private const string RedSunName = "Hati_RedSun";
        private const string PaleName = "Hati_PaleDay";
        /// <summary>
        /// Name of the sky this mod is forcing, or null when none is. Tick compares its wanted name
        /// against this and only acts when the two differ.
        /// </summary>
        private static string _forced;
        private static EnvSetup _blood;
        private static EnvSetup _eclipse;
        private static EnvSetup _heat;
        private static EnvSetup _solar;
        // La musique de la chasse n'est attribuée qu'une fois MusicMan disponible.
        private static bool _musicDone;
        private static Camera _shaftsCam;
        private static Component _shafts;
        private static FieldInfo _shaftColor;
        internal static bool BloodActive { get { return _forced == BloodName; } }
        /// <summary>
        /// EclipseActive also covers the solar eclipse, and RedSunActive below also covers Sköll's
        /// heat, so a caller asking about darkness or a red sun gets both variants.
        /// </summary>
        internal static bool EclipseActive { get { return _forced == EclipseName || _forced == SolarName; } }
        internal static bool SolarActive { get { return _forced == SolarName; } }
        internal static bool HeatActive { get { return _forced == HeatName; } }
        internal static bool RedSunActive { get { return _forced == RedSunName || _forced == HeatName; } }
        internal static bool PaleActive { get { return _forced == PaleName; } }

        internal static void CreateEnvironments(EnvMan env)
        {
            // Every custom sky is a copy of Clear, or of the first environment when Clear is
            // absent. With an empty list nothing is added.
            EnvSetup clear = env.m_environments.Find(delegate (EnvSetup e) { return e.m_name == "Clear"; })
                          ?? (env.m_environments.Count > 0 ? env.m_environments[0] : null);
            if (clear == null) { Log.Warn("Aucun environnement de base trouvé."); return; }
            // The six skies are appended together, so finding the blood moon means all of them are
            // already there and a second Awake adds nothing twice.
            if (env.m_environments.Exists(delegate (EnvSetup e) { return e.m_name == BloodName; })) return;

            EnvSetup blood = Clone(clear, BloodName);
            // The same ambient, fog, sun, density and light go to every hour, so the blood moon
            // looks the same whatever the clock says.
            AllHours(blood,
                new Color(0.30f, 0.06f, 0.06f), new Color(0.28f, 0.04f, 0.04f),
                new Color(0.55f, 0.08f, 0.05f), new Color(0.95f, 0.28f, 0.18f),
                0.017f, 1.1f);

            // L'éclipse : à peu près noire. Le reflet doit s'éteindre avec la
            // lumière, sinon le jeu continue de faire comme s'il faisait jour.
            EnvSetup eclipse = Clone(clear, EclipseName);
            AllHours(eclipse,
                new Color(0.02f, 0f, 0f), new Color(0.01f, 0f, 0f),
                new Color(0.05f, 0f, 0f), new Color(0.18f, 0.02f, 0.01f),
                0.03f, 0.25f);
            Set(eclipse, "m_alwaysDark", true);

            // La chasse de Sköll : soleil rouge.
            EnvSetup heat = Clone(clear, HeatName);
            // Only the daytime hours change here, so at night Sköll's sky keeps Clear's values.
            // The red sun and the pale day below work the same way.
            foreach (string when in new[] { "Morning", "Day", "Evening" })
            {
                Set(heat, "m_fogColor" + when, new Color(0.60f, 0.36f, 0.24f));
                Set(heat, "m_fogColorSun" + when, new Color(0.95f, 0.50f, 0.24f));
                Set(heat, "m_sunColor" + when, new Color(1.0f, 0.60f, 0.36f));
                Set(heat, "m_fogDensity" + when, 0.012f);
            }
            Set(heat, "m_ambColorDay", new Color(0.52f, 0.36f, 0.28f));
            Set(heat, "m_lightIntensityDay", 1.1f);

            // L'éclipse solaire : même chose, de jour.
            EnvSetup solar = Clone(clear, SolarName);
            // Night is included here, unlike the other daytime skies, so the solar eclipse stays
            // dark through the whole cycle.
            foreach (string when in new[] { "Night", "Morning", "Day", "Evening" })
            {
                Set(solar, "m_fogColor" + when, new Color(0.04f, 0.015f, 0.01f));
                Set(solar, "m_fogColorSun" + when, new Color(0.30f, 0.08f, 0.02f));
                Set(solar, "m_sunColor" + when, new Color(0.35f, 0.08f, 0.02f));
                Set(solar, "m_fogDensity" + when, 0.026f);
            }
            Set(solar, "m_ambColorNight", new Color(0.05f, 0.02f, 0.015f));
            Set(solar, "m_ambColorDay", new Color(0.05f, 0.02f, 0.015f));
            Set(solar, "m_lightIntensityDay", 0.3f);
            Set(solar, "m_lightIntensityNight", 0.3f);
            Set(solar, "m_alwaysDark", true);

            // Le soleil montant : le matin de Hati, rouge, sans éclipse.
            EnvSetup redSun = Clone(clear, RedSunName);
            foreach (string when in new[] { "Morning", "Day", "Evening" })
            {
                Set(redSun, "m_fogColor" + when, new Color(0.55f, 0.32f, 0.29f));
                Set(redSun, "m_fogColorSun" + when, new Color(0.92f, 0.36f, 0.22f));
                Set(redSun, "m_sunColor" + when, new Color(1.0f, 0.46f, 0.32f));
            }
            Set(redSun, "m_ambColorDay", new Color(0.46f, 0.33f, 0.32f));

            // Le même matin, de l'autre côté : le gris clair d'une journée
            // couverte, et rien d'autre.
            EnvSetup pale = Clone(clear, PaleName);
            foreach (string when in new[] { "Morning", "Day", "Evening" })
            {
                Set(pale, "m_fogColor" + when, new Color(0.56f, 0.59f, 0.64f));
                Set(pale, "m_fogColorSun" + when, new Color(0.76f, 0.79f, 0.86f));
                Set(pale, "m_sunColor" + when, new Color(0.84f, 0.87f, 0.95f));
            }
            Set(pale, "m_ambColorDay", new Color(0.40f, 0.42f, 0.47f));
            Set(pale, "m_lightIntensityDay", 0.82f);

            Append(env, blood);
            Append(env, eclipse);
            Append(env, heat);
            Append(env, solar);
            Append(env, redSun);
            Append(env, pale);
            // Only the four hunt skies are kept for AssignMusic. The red sun and the pale day keep
            // Clear's music.
            _blood = blood; _eclipse = eclipse; _heat = heat; _solar = solar;
            // A new EnvMan means new copies with no hunt music, so the music is assigned again on
            // the next Tick.
            _musicDone = false;
            Log.Info("Environnements de Hati ajoutés.");
        }

        // --- Le ciel et l'ambiance de la chasse -------------------------
        /// <summary>
        /// Une Hati active à portée, ou un jour marqué : on force le ciel
        /// correspondant, sinon on le lâche. Rien ne change tant que le choix
        /// reste le même. SetForceEnvironment n'agit que là où on l'appelle.
        /// </summary>
        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (!p || !EnvMan.instance) return;
            if (!_musicDone) AssignMusic();
            string want = null;
            // Pas de ciel forcé à l'intérieur.
            if (!p.InInterior() && FxDebug.Sky)
            {
                int n = HatiController.All.Count;
                for (int k = 0; k < n; k++)
                {
                    HatiController h = HatiController.All[k];
                    if (!h || !h.Active) continue;
                    // A wolf more than 150 m from the local player does not change the sky.
                    if (Vector3.Distance(h.transform.position, p.transform.position) > 150f) continue;
                    // With no eclipse wolf in range, the last active wolf in the list picks
                    // between heat and blood.
                    if (h.Skoll) want = h.Eclipse ? SolarName : HeatName;
                    else want = h.Eclipse ? EclipseName : BloodName;
                    if (h.Eclipse) break; // l'éclipse l'emporte
                }
                // De jour, les jours marqués gardent leur ciel : rouge, ou gris clair.
                if (want == null && !Clock.IsNight)
                {
                    // Marked days apply only in daylight and only when no wolf sky was chosen.
                    // Indoors, or with the sky option off, want stays null and the forced sky is
                    // released.
                    long day = Clock.DayNumber;
                    if (HatiRuntime.KnownRedSunDay == day) want = RedSunName;
                    else if (HatiRuntime.KnownPaleDay == day) want = PaleName;
                }
            }
            // SetForceEnvironment is only called when the choice changes, not on every Tick.
            if (want == _forced) return;
            // Release runs before _forced is updated, so it still sees the old name and does not
            // return early.
            if (want == null) Release(); else Force(want);
            _forced = want;
        }

        /// <summary>
        /// La lumière du soleil (ou de la lune) d'EnvMan. Le champ est lu une
        /// fois puis mis en cache.
        /// </summary>
        internal static Light DirLight()
        {
            if (!EnvMan.instance) return null;
            // A failed lookup leaves the field null, so the lookup is tried again on the next
            // call.
            if (_dirLightField == null) _dirLightField = AccessTools.Field(typeof(EnvMan), "m_dirLight");
            return _dirLightField?.GetValue(EnvMan.instance) as Light;
        }

        /// <summary>Le composant SunShafts de la caméra principale, recherché à chaque changement de caméra.</summary>
        internal static Component Shafts()
        {
            Camera cam = Camera.main;
            if (!cam) return null;
            // The component and its sunColor field are looked up again only when Camera.main
            // changes. Matching by type name means no compile-time reference to SunShafts is
            // needed.
            if (cam != _shaftsCam)
            {
                _shaftsCam = cam;
                _shafts = null;
                foreach (MonoBehaviour mb in cam.GetComponents<MonoBehaviour>())
                {
                    if (mb && mb.GetType().Name == "SunShafts") { _shafts = mb; break; }
                }
                _shaftColor = _shafts ? _shafts.GetType().GetField("sunColor") : null;
            }
            return _shafts;
        }

        /// <summary>Éteint les rayons de soleil sous la lune de sang ou l'éclipse.</summary>
        internal static void TameShafts()
        {
            if (!FxDebug.ShaftsOff || (!BloodActive && !EclipseActive)) return;
            if (!Shafts() || _shaftColor == null) return;
            // Black is written on every call while a dark sky is active. If the write throws, the
            // field is dropped until the camera changes.
            try { _shaftColor.SetValue(_shafts, Color.black); }
            catch { _shaftColor = null; }
        }
        static FieldInfo _dirLightField;

        /// <summary>
        /// Lâche le ciel forcé. SetForceEnvironment n'agit que là où on l'appelle.
        /// </summary>
        internal static void Release()
        {
            if (_forced == null) return;
            _forced = null;
            Force("");
        }

        /// <summary>Oublie le ciel forcé sans le relâcher.</summary>
        internal static void Forget() { _forced = null; }

        /// <summary>
        /// Les musiques disponibles sont lues sur MusicMan. On prend celle de la
        /// configuration, à défaut celle dont le nom contient "boss", à défaut
        /// celle du combat, à défaut rien du tout : la chasse garde alors la
        /// musique de la nuit.
        /// </summary>
        private static void AssignMusic()
        {
            // Nothing is done until the skies exist and MusicMan is up. The flag is set before
            // reading, so a failed read is not retried on every Tick.
            if (_blood == null || MusicMan.instance == null) return;
            _musicDone = true;
            List<string> names = new List<string>();
            try
            {
                System.Collections.IEnumerable list = AccessTools.Field(typeof(MusicMan), "m_music")?.GetValue(MusicMan.instance) as System.Collections.IEnumerable;
                if (list != null) foreach (object it in list)
                    {
                        FieldInfo nameField = it?.GetType().GetField("m_name");
                        string n = nameField?.GetValue(it) as string;
                        if (!string.IsNullOrEmpty(n)) names.Add(n);
                    }
            }
            catch (Exception e) { Log.Warn("Lecture des musiques impossible : " + e.Message); }
            Log.Info("Musiques disponibles : " + string.Join(", ", names));
            // A configured name is used as it stands, even when it is not among the names read.
            string pick = Cfg.MusicName.Value;
            if (string.IsNullOrEmpty(pick)) pick = names.Find(delegate (string n) { return n.ToLowerInvariant().Contains("boss"); })
                ?? names.Find(delegate (string n) { return n.ToLowerInvariant().Contains("combat"); }) ?? "";
            if (string.IsNullOrEmpty(pick)) { Log.Info("Aucune musique de combat trouvée : la chasse garde la musique de la nuit."); return; }
            // The same track goes to every hour of the four hunt skies.
            foreach (EnvSetup e in new[] { _blood, _eclipse, _heat, _solar })
                foreach (string f in new[] { "m_musicMorning", "m_musicDay", "m_musicEvening", "m_musicNight" })
                    Set(e, f, pick);
            Log.Info("Musique de la chasse : " + pick);
        }

        private static void Force(string name)
        {
            if (!EnvMan.instance) return;
            try
            {
                // GetBaseException unwraps the TargetInvocationException from Invoke, so the log
                // shows the game's own message.
                MethodInfo m = AccessTools.Method(typeof(EnvMan), "SetForceEnvironment");
                if (m != null) m.Invoke(EnvMan.instance, new object[] { name });
                else Log.Warn("EnvMan.SetForceEnvironment introuvable : ciel non modifié.");
            }
            catch (Exception e) { Log.Warn("Ciel forcé non appliqué : " + e.GetBaseException().Message); }
        }

        private static EnvSetup Clone(EnvSetup src, string name)
        {
            EnvSetup e = new EnvSetup();
            // This is a shallow copy of every instance field, so reference-type fields stay shared
            // with the source. Values must be replaced, never edited in place, or Clear changes
            // too.
            foreach (FieldInfo f in typeof(EnvSetup).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                f.SetValue(e, f.GetValue(src));
            e.m_name = name;
            return e;
        }

        private static void AllHours(EnvSetup env, Color amb, Color fog, Color fogSun, Color sun, float density, float light)
        {
            Set(env, "m_ambColorNight", amb);
            Set(env, "m_ambColorDay", amb);
            foreach (string when in new[] { "Night", "Morning", "Day", "Evening" })
            {
                Set(env, "m_fogColor" + when, fog);
                Set(env, "m_fogColorSun" + when, fogSun);
                Set(env, "m_sunColor" + when, sun);
                Set(env, "m_fogDensity" + when, density);
            }
            Set(env, "m_lightIntensityNight", light);
            Set(env, "m_lightIntensityDay", light);
        }

        private static void Set(EnvSetup env, string field, object value)
        {
            FieldInfo f = AccessTools.Field(typeof(EnvSetup), field);
            // A missing field is logged and skipped, and the clone keeps the value copied from the
            // source.
            if (f == null) { Log.Warn("Champ " + field + " absent de EnvSetup."); return; }
            f.SetValue(env, value);
        }

        private static void Append(EnvMan env, EnvSetup setup)
        {
            MethodInfo m = AccessTools.Method(typeof(EnvMan), "AppendEnvironment");
            // Without AppendEnvironment, the setup is added straight to m_environments.
            if (m != null) m.Invoke(env, new object[] { setup });
            else env.m_environments.Add(setup); // repli
        }
    }

    /// <summary>
    /// Le moment où le jeu construit sa liste d'environnements. Les nôtres
    /// s'y ajoutent, forcés ou non.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), "Awake")]
    internal static class EnvManPatch
    {
        /// <summary>
        /// Runs after Awake, once the game's own list is built.
        /// </summary>
        private static void Postfix(EnvMan __instance) { HatiSky.CreateEnvironments(__instance); }
    }
}
