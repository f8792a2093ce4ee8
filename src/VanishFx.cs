using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Hati;

// Disparition du loup : un nuage de brume s'élève de lui et sa silhouette se dissout.
// Particules localisées, bornées à leurs arguments, plus une lueur qui s'éteint.
internal class VanishFx : MonoBehaviour
{
    /// <summary>
    /// Seconds the silhouette takes to fade, rise and be destroyed. The same value also sets the
    /// mist's fallback sphere radius and its final size multiplier.
    /// </summary>
    private const float GhostTime = 2.2f;

    private Material _ghostMat;
    private Transform _ghost;
    private Light _light;
    private float _t;
    private Color _tint;
    private Vector3 _ghostStart;

    internal void Init(SkinnedMeshRenderer body, Vector3 pos, int kind, float scale)
    {
        // Every size, speed, radius and the light range scale relative to 4.5. For example, a
        // scale of 9 gives sk 2 and doubles them all.
        float sk = scale / 4.5f;
        bool skoll = kind == (int)WolfKind.Skoll;
        // Kind 1 gets a warm tint, kind 2 a lilac one, and any other kind pale blue. The 0.75
        // alpha is the starting opacity that Update fades out.
        _tint = skoll ? new Color(1f, 0.62f, 0.4f, 0.75f) : kind == (int)WolfKind.Mana ? new Color(0.85f, 0.8f, 0.95f, 0.75f) : new Color(0.75f, 0.85f, 1f, 0.75f);
        MeshRenderer ghostRenderer = null;

        // Silhouette fantôme teintée qui s'évapore.
        // Si le mesh capturé est déjà plus grand que le mesh source, il porte l'échelle monde : on ne la réapplique pas.
        if (body)
        {
            // On any failure ghostRenderer stays null, so MakePs falls back to sphere emitters.
            try
            {
                Mesh snap = new Mesh { name = "Hati_VanishMesh" };
                body.BakeMesh(snap);
                Transform bt = body.transform;
                float meshSize = snap.bounds.size.magnitude;
                float localSize = body.sharedMesh ? body.sharedMesh.bounds.size.magnitude : ((Renderer)body).localBounds.size.magnitude;
                float minMesh = 0.001f;
                float minLocal = Mathf.Max(minMesh, localSize * 1.15f);
                // A baked mesh well beyond the source mesh's bounds already carries world scale.
                // For example, localSize 2 gives minLocal 2.3; with lossyScale 4 the threshold is
                // 2.3 × 2 = 4.6, so a baked size of 8 resets the scale to one. Below 1.01 the
                // scale counts as 1.01.
                bool shouldResetGhostScale = meshSize > minLocal * Mathf.Sqrt(Mathf.Max(1.01f, bt.lossyScale.x));
                GameObject ghostGo = new GameObject("Ghost");
                ghostGo.transform.SetPositionAndRotation(bt.position, bt.rotation);
                ghostGo.transform.localScale = shouldResetGhostScale ? Vector3.one : bt.lossyScale;
                ghostGo.AddComponent<MeshFilter>().sharedMesh = snap;
                MeshRenderer mr = ghostGo.AddComponent<MeshRenderer>();
                ghostRenderer = mr;
                // Queue 3003 sits just past the default transparent queue 3000.
                _ghostMat = new Material(Shader.Find("Sprites/Default")) { name = "Hati_VanishGhost", mainTexture = HatiSkin.FurTexture(kind), color = _tint, renderQueue = 3003 };
                // At least one slot, and every submesh shares the single material whose colour
                // Update fades.
                Material[] mats = new Material[Mathf.Max(1, snap.subMeshCount)];
                for (int k = 0; k < mats.Length; k++)
                {
                    mats[k] = _ghostMat;
                }
                mr.sharedMaterials = mats;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _ghost = ghostGo.transform;
                // Captured in world space before parenting, because Update offsets the ghost from
                // this point in world space.
                _ghostStart = ghostGo.transform.position;
                // World position and scale are kept. As a child, the ghost is also destroyed with
                // this object after 7 s.
                ghostGo.transform.SetParent(transform, true);
            }
            catch (System.Exception e) { Log.Info("Brume : silhouette impossible (" + e.GetBaseException().Message + ")."); }
        }

        // Without the soft particle material no particles are made; only the ghost and the light
        // remain.
        Material mat = HatiFx.SoftParticle;
        if (mat)
        {
            // 1) Nuage dense qui sort du loup.
            ParticleSystem mist = MakePs("Mist", mat, ghostRenderer, pos + Vector3.up * 1.4f * sk, GhostTime * sk);
            ParticleSystem.MainModule mm = mist.main;
            mm.startLifetime = new ParticleSystem.MinMaxCurve(2.4f, 4f);
            mm.startSpeed = new ParticleSystem.MinMaxCurve(0.4f * sk, 1.6f * sk);
            mm.startSize = new ParticleSystem.MinMaxCurve(1.2f * sk, 2.6f * sk);
            Color cL = skoll ? new Color(0.45f, 0.36f, 0.32f, 0.55f) : new Color(0.82f, 0.9f, 1f, 0.5f);
            Color cH = kind == (int)WolfKind.Mana ? new Color(0.5f, 0.38f, 0.32f, 0.55f) : (skoll ? new Color(0.3f, 0.24f, 0.22f, 0.5f) : new Color(0.7f, 0.78f, 0.9f, 0.45f));
            mm.startColor = new ParticleSystem.MinMaxGradient(cL, cH);
            mm.gravityModifier = -0.06f; // la brume s'élève
            mm.maxParticles = 600;
            ParticleSystem.EmissionModule em = mist.emission;
            em.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            // Emission is bursts only: 90 + 80 + 70 + 50 = 290 particles, under the 600 cap.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, 90), new ParticleSystem.Burst(0.4f, 80), new ParticleSystem.Burst(0.9f, 70), new ParticleSystem.Burst(1.5f, 50) });
            ParticleSystem.ColorOverLifetimeModule col = mist.colorOverLifetime;
            col.enabled = true;
            Gradient alpha = new Gradient();
            alpha.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0.6f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(alpha);
            ParticleSystem.SizeOverLifetimeModule so = mist.sizeOverLifetime;
            so.enabled = true;
            // Size multiplier grows linearly from 0.6 to 2.2 over each particle's life.
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, GhostTime));
            mist.Play();

            // 2) Bouffées d'embers (sauf pour le loup ordinaire).
            if (kind != (int)WolfKind.Hati)
            {
                ParticleSystem emb = MakePs("Embers", mat, ghostRenderer, pos + Vector3.up * 1.4f * sk, 2f * sk);
                ParticleSystem.MainModule embMain = emb.main;
                embMain.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
                embMain.startSpeed = new ParticleSystem.MinMaxCurve(1f * sk, 3f * sk);
                embMain.startSize = new ParticleSystem.MinMaxCurve(0.06f * sk, 0.16f * sk);
                embMain.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.75f, 0.3f, 1f), new Color(1f, 0.4f, 0.08f, 1f));
                embMain.gravityModifier = -0.2f;
                embMain.maxParticles = 300;
                ParticleSystem.EmissionModule embEm = emb.emission;
                embEm.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
                // 200 embers in all, under the 300 cap.
                embEm.SetBursts(new[] { new ParticleSystem.Burst(0f, 120), new ParticleSystem.Burst(0.6f, 80) });
                emb.Play();
            }
        }

        // Lueur colorée qui s'éteint.
        GameObject lgo = new GameObject("Light");
        lgo.transform.SetParent(transform, false);
        lgo.transform.localPosition = Vector3.up * 2f * sk;
        _light = lgo.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.color = skoll ? new Color(1f, 0.55f, 0.25f) : (kind == (int)WolfKind.Mana ? new Color(0.85f, 0.75f, 1f) : new Color(0.7f, 0.85f, 1f));
        _light.range = 22f * sk;
        _light.intensity = 3f;
        _light.shadows = LightShadows.None;

        // Hati disparaît dans la brume : voix lointaine.
        HatiHowlFx.DistantVoice(pos + Vector3.up * 3f * sk, skoll ? 0.9f : 0.75f, 0.55f);
        // The last mist burst at 1.5 s plus a 4 s lifetime ends by 5.5 s, and the embers by 0.6 +
        // 2.4 = 3 s, so 7 s covers both.
        Destroy(gameObject, 7f);
    }

    // Un nuage de particules localisé, sphérique ou posé sur le mesh du loup.
    private ParticleSystem MakePs(string name, Material mat, MeshRenderer shapeFrom, Vector3 fallback, float radius)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.transform.position = fallback;
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); // un système neuf joue au réveil : on le vide avant de le régler
        ParticleSystem.MainModule main = ps.main;
        main.loop = false;
        main.duration = 2f;
        main.playOnAwake = false;
        // World space keeps emitted particles in place, and NearCameraFade then reads their
        // positions as world positions.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        ParticleSystem.ShapeModule sh = ps.shape;
        if (shapeFrom)
        {
            sh.shapeType = ParticleSystemShapeType.MeshRenderer;
            // Particles rise from the frozen silhouette's surface; the radius is ignored in this
            // branch.
            sh.meshRenderer = shapeFrom;
        }
        else
        {
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = radius;
        }
        ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>(); // ajouté par ParticleSystem.AddComponent
        rend.sharedMaterial = mat;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        go.AddComponent<NearCameraFade>(); // si la caméra est dans le nuage, les particules proches s'estompent
        return ps;
    }

    private void Update()
    {
        _t += Time.deltaTime;
        float k = Mathf.Clamp01(_t / GhostTime);
        // La silhouette pâlit, s'élève et se dissout.
        if (_ghostMat)
        {
            // Alpha falls quadratically. For example, at k 0.5 it is 0.75 × 0.25 ≈ 0.19.
            _ghostMat.color = new Color(_tint.r, _tint.g, _tint.b, _tint.a * (1f - k) * (1f - k));
        }
        if (_ghost)
        {
            // Eased rise of 0.6 m in total. For example, at k 0.5 the ghost has risen 0.15 m.
            _ghost.position = _ghostStart + Vector3.up * (0.6f * k * k);
            if (k >= 1f)
            {
                // The material is kept and still receives alpha 0 after the ghost is gone.
                Destroy(_ghost.gameObject);
                _ghost = null;
            }
        }
        if (_light)
        {
            // Linear fade over 2.5 s, independent of GhostTime. For example, at 1 s the intensity
            // is 1.8.
            _light.intensity = 3f * Mathf.Clamp01(1f - _t / 2.5f);
        }
    }
}

// Diagnostic de la brume, des zones de ciel d'intérieur et des particules sans matériau :
// chaque changement d'environnement est journalisé.
public class HatiWatchdog : MonoBehaviour
{
    // Chaque emplacement de particules fautives n'est journalisé qu'une fois, sans quoi le log déborde.
    private readonly HashSet<string> _reported = new HashSet<string>();
    private float _scanAt;
    /// <summary>
    /// At start Time.time minus -100 exceeds 20, so no scan runs until a wolf exists.
    /// </summary>
    private float _lastWolfAt = -100f;
    private static System.Reflection.FieldInfo _zoneField, _forceField;
    private string _lastEnv, _lastZone;
    private float _lastDensity = -1f;

    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (!p)
        {
            return;
        }
        WatchSky(p);
        if (Time.time >= _scanAt)
        {
            // Scans run every 2 s while a wolf exists, and for 20 s after the last one is gone.
            _scanAt = Time.time + 2f;
            if (HatiController.All.Count > 0 || Time.time - _lastWolfAt < 20f)
            {
                ScanParticles(p);
            }
            if (HatiController.All.Count > 0)
            {
                _lastWolfAt = Time.time;
            }
        }
    }

    private void ScanParticles(Player p)
    {
        // Les particules sans matériau valable s'affichent en carrés blancs : on corrige les nôtres et on signale les autres.
        ParticleSystemRenderer[] rs;
        // If the lookup throws, this scan is skipped.
        try { rs = UnityEngine.Object.FindObjectsByType<ParticleSystemRenderer>(FindObjectsSortMode.None); }
        catch { return; }
        Vector3 here = p.transform.position;
        foreach (ParticleSystemRenderer r in rs)
        {
            if (!r || !r.enabled)
            {
                continue;
            }
            Material m = r.sharedMaterial;
            if (m && m.shader && m.shader.isSupported && m.shader.name != "Hidden/InternalErrorShader")
            {
                continue; // rendu correct : rien à dire
            }
            if ((r.transform.position - here).sqrMagnitude > 120f * 120f) // trop loin pour gêner
            {
                continue;
            }
            bool ours = IsOurs(r.transform);
            string path = Path(r.transform);
            // Logged once per path. The material replacement below still runs on every scan.
            if (_reported.Add(path))
            {
                Log.Warn("Particules sans matériau valable (" +
                         (m ? (m.shader ? m.shader.name : "sans shader") : "aucun matériau") + ") : " + path + (ours ? " — corrigé" : ""));
            }
            if (ours && HatiFx.SoftParticle)
            {
                // Only objects recognised as ours are re-materialed; others are just reported.
                r.sharedMaterial = HatiFx.SoftParticle;
            }
        }
    }

    // Notre mod : un objet nommé « Hati* » dans la hiérarchie, ou qui porte un HatiController.
    private static bool IsOurs(Transform t)
    {
        for (Transform c = t; c; c = c.parent)
        {
            // Every ancestor is checked, so a child of a Hati object counts as ours.
            if (c.name.StartsWith("Hati") || c.GetComponent<HatiController>())
            {
                return true;
            }
        }
        return false;
    }

    // Chemin racine → feuille (8 niveaux au plus), pour repérer l'objet.
    private static string Path(Transform t)
    {
        List<string> parts = new List<string>();
        // Deeper hierarchies are cut at eight names, so distinct objects can share a path and be
        // reported only once.
        for (int i = 0; t && i < 8; t = t.parent, i++)
        {
            parts.Add(t.name);
        }
        parts.Reverse();
        return string.Join("/", parts);
    }

    private void WatchSky(Player p)
    {
        EnvMan env = EnvMan.instance;
        if (!env)
        {
            return;
        }
        // Une zone d'environnement d'intérieur (placée au-dessus de 3000 m) peut rester active quand le joueur est dehors.
        if (_zoneField == null)
        {
            // Looked up once. If the field is absent, zone is always null and the zone handling is
            // skipped.
            _zoneField = AccessTools.Field(typeof(EnvZone), "s_triggered");
        }
        EnvZone zone = _zoneField?.GetValue(null) as EnvZone;
        // Dans ce cas, et si la zone n'est pas forcée, on la lâche aussitôt.
        if (zone && zone.transform.position.y > 3000f && p.transform.position.y < 3000f && !zone.m_force)
        {
            Log.Warn(string.Format("Zone d'environnement d'intérieur ignorée (« {0} », {1} à {2:F0}) : le joueur est dehors.",
                zone.m_environment, Path(zone.transform), zone.transform.position));
            // Clears the static trigger so the current environment comes from elsewhere.
            _zoneField.SetValue(null, null);
            zone = null;
        }
        EnvSetup current = env.GetCurrentEnvironment();
        string envName = current?.m_name ?? "?";
        string zoneName = zone
            ? string.Format("{0} ({1} à {2:F0})", zone.m_environment, Path(zone.transform), zone.transform.position)
            : "";
        // Logs only when the environment name or the zone description changes.
        if (envName != _lastEnv || zoneName != _lastZone)
        {
            if (_forceField == null)
            {
                _forceField = AccessTools.Field(typeof(EnvMan), "m_forceEnv");
            }
            string forced = _forceField?.GetValue(env) as string;
            Log.Info(string.Format("Ciel : « {0} » → « {1} » | heure {2:0.000} | forcé « {3} » | zone {4} | ",
                _lastEnv ?? "-", envName, Clock.DayFraction, forced, zone ? zoneName : "aucune") +
                string.Format("joueur {0:F0}{1}", p.transform.position, p.InInterior() ? " (intérieur)" : "") +
                (current != null
                    ? string.Format(" | brume nuit {0} / jour {1}, densité nuit {2:0.000} / jour {3:0.000}",
                        current.m_fogColorNight, current.m_fogColorDay, current.m_fogDensityNight, current.m_fogDensityDay)
                    : ""));
            _lastEnv = envName;
            _lastZone = zoneName;
        }
        float d = RenderSettings.fogDensity;
        // Logs a spike only after a first sample, above 0.02, and more than 2.5× the previous
        // value. For example, 0.01 to 0.03 is logged.
        if (_lastDensity >= 0f && d > 0.02f && d > _lastDensity * 2.5f)
        {
            Log.Info(string.Format("Brume : densité {0:0.000} → {1:0.000}, couleur {2}, ciel « {3} », zone {4}",
                _lastDensity, d, RenderSettings.fogColor, envName, zone ? zoneName : "aucune"));
        }
        _lastDensity = d;
    }
}

// Les grandes particules masquent l'action quand la caméra les traverse : on estompe celles qui en sont trop proches.
internal class NearCameraFade : MonoBehaviour
{
    internal float Clear = 1f; // distance à la caméra sous laquelle la particule est invisible
    internal float SizeFactor = 0.7f; // part de la taille qui élargit la zone de fondu
    private ParticleSystem _ps;
    private ParticleSystem.Particle[] _buf;

    private void Awake()
    {
        _ps = GetComponent<ParticleSystem>();
    }

    private void LateUpdate()
    {
        if (!_ps || _ps.particleCount == 0)
        {
            return;
        }
        Camera cam = Camera.main;
        if (!cam)
        {
            return;
        }
        ParticleSystem.MainModule m = _ps.main;
        ParticleSystem.MinMaxGradient start = m.startColor;
        // Each particle's colour is rebuilt from its start colour: the one colour, or between two
        // colours the particle's own tint, whose alpha is read back from where that tint lies
        // between them. Any other gradient mode is left untouched.
        if (start.mode != ParticleSystemGradientMode.Color && start.mode != ParticleSystemGradientMode.TwoColors)
        {
            return;
        }
        int cap = m.maxParticles;
        // The buffer grows to maxParticles and is never shrunk.
        if (_buf == null || _buf.Length < cap)
        {
            _buf = new ParticleSystem.Particle[cap];
        }
        int n = _ps.GetParticles(_buf);
        if (n == 0)
        {
            return;
        }
        Vector3 camPos = cam.transform.position;
        Color baseCol = start.color;
        Color span = start.colorMax - start.colorMin;
        float span2 = span.r * span.r + span.g * span.g + span.b * span.b;
        // In world space simRef is null and positions are used as they are.
        Transform simRef = m.simulationSpace == ParticleSystemSimulationSpace.Local ? transform
            : m.simulationSpace == ParticleSystemSimulationSpace.Custom ? m.customSimulationSpace : null;
        for (int i = 0; i < n; i++)
        {
            Vector3 wp = simRef ? simRef.TransformPoint(_buf[i].position) : _buf[i].position;
            float size = _buf[i].GetCurrentSize(_ps);
            // The fade width is at least 0.5 m. For example, Clear 1, size 2 and factor 0.7 give a
            // width of 1.4; at 1.7 m, k is 0.5 and alpha is halved.
            float k = Mathf.Clamp01((Vector3.Distance(wp, camPos) - Clear) / Mathf.Max(0.5f, size * SizeFactor));
            k = k * k * (3f - 2f * k); // transition douce
            Color c = baseCol;
            if (start.mode == ParticleSystemGradientMode.TwoColors)
            {
                c = _buf[i].startColor;
                Color from = c - start.colorMin;
                c.a = Mathf.Lerp(start.colorMin.a, start.colorMax.a, span2 > 0f ? (from.r * span.r + from.g * span.g + from.b * span.b) / span2 : 0f);
            }
            c.a *= k;
            // Recomputed from the base colour each frame, so the fading never compounds.
            _buf[i].startColor = c;
        }
        _ps.SetParticles(_buf, n);
    }
}
