// Stand-in for the game's environment (EnvMan, EnvSetup, EnvZone, MusicMan, RandEventSystem): time of day from the
// network time, the environment in force (forced, zone or the default one) applied to fog, ambient light, the
// sun or moon and the camera's sun shafts each frame, and the music of the hour.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[System.Serializable]
public partial class EnvSetup
{
    public string m_name = "";
    public bool m_alwaysDark;
    public Color m_ambColorNight = new Color(0.2f, 0.22f, 0.3f), m_ambColorDay = new Color(0.6f, 0.6f, 0.6f);
    public Color m_fogColorNight = new Color(0.1f, 0.12f, 0.18f), m_fogColorMorning = new Color(0.8f, 0.7f, 0.6f);
    public Color m_fogColorDay = new Color(0.75f, 0.8f, 0.85f), m_fogColorEvening = new Color(0.8f, 0.6f, 0.5f);
    public Color m_fogColorSunNight = new Color(0.15f, 0.17f, 0.25f), m_fogColorSunMorning = new Color(1f, 0.8f, 0.6f);
    public Color m_fogColorSunDay = new Color(1f, 0.95f, 0.9f), m_fogColorSunEvening = new Color(1f, 0.7f, 0.5f);
    public Color m_sunColorNight = new Color(0.5f, 0.55f, 0.7f), m_sunColorMorning = new Color(1f, 0.85f, 0.7f);
    public Color m_sunColorDay = new Color(1f, 0.97f, 0.9f), m_sunColorEvening = new Color(1f, 0.75f, 0.55f);
    public float m_fogDensityNight = 0.01f, m_fogDensityMorning = 0.008f, m_fogDensityDay = 0.005f, m_fogDensityEvening = 0.008f;
    public float m_lightIntensityDay = 1.2f, m_lightIntensityNight = 0.4f;
    public string m_musicMorning = "", m_musicDay = "", m_musicEvening = "", m_musicNight = "";
}

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;
    // The game's own environments, as its EnvMan carries them.
    public List<EnvSetup> m_environments = new List<EnvSetup>
    {
        new EnvSetup { m_name = "Clear", m_musicMorning = "morning", m_musicDay = "day", m_musicEvening = "evening", m_musicNight = "night" },
    };
    // The environment used when none is forced and no zone holds the player.
    public string m_defaultEnv = "Clear";
    public Light m_dirLight;
    public string m_forceEnv = "";
    // The debug time-of-day setting: while on, the time of day is pinned at m_debugTime (0..1).
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    [System.NonSerialized] public EnvSetup m_currentEnv;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (!m_dirLight)
        {
            var sun = new GameObject("Sun");
            sun.transform.SetParent(transform, false);
            m_dirLight = sun.AddComponent<Light>();
            m_dirLight.type = LightType.Directional;
        }
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        float f = GetDayFraction();
        EnvSetup env = GetEnv(m_forceEnv);
        if (env == null && EnvZone.s_triggered) env = GetEnv(EnvZone.s_triggered.m_environment);
        if (env == null) env = GetEnv(m_defaultEnv) ?? (m_environments.Count > 0 ? m_environments[0] : null);
        m_currentEnv = env;
        if (env == null) return;
        // Each period weighs most at its own hour: night 0, morning 0.25, day 0.5, evening 0.75.
        SetEnv(env, Weight(f, 0.5f), Weight(f, 0f), Weight(f, 0.25f), Weight(f, 0.75f), Time.deltaTime);
    }

    static float Weight(float f, float centre)
    {
        float d = Mathf.Abs(f - centre);
        d = Mathf.Min(d, 1f - d);
        return Mathf.Max(0f, 1f - d / 0.25f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        float light = env.m_alwaysDark ? 0f : dayInt + 0.5f * (morningInt + eveningInt);
        RenderSettings.fogColor = env.m_fogColorNight * nightInt + env.m_fogColorMorning * morningInt + env.m_fogColorDay * dayInt + env.m_fogColorEvening * eveningInt;
        RenderSettings.fogDensity = env.m_fogDensityNight * nightInt + env.m_fogDensityMorning * morningInt + env.m_fogDensityDay * dayInt + env.m_fogDensityEvening * eveningInt;
        RenderSettings.ambientLight = Color.Lerp(env.m_ambColorNight, env.m_ambColorDay, light);
        if (!m_dirLight) return;
        m_dirLight.color = env.m_sunColorNight * nightInt + env.m_sunColorMorning * morningInt + env.m_sunColorDay * dayInt + env.m_sunColorEvening * eveningInt;
        m_dirLight.intensity = Mathf.Lerp(env.m_lightIntensityNight, env.m_lightIntensityDay, light);
        // The main camera's sun shafts take the colour of the sun or moon.
        var shafts = Camera.main ? Camera.main.GetComponent<SunShafts>() : null;
        if (shafts) shafts.sunColor = m_dirLight.color;
        // The sun rises in the east at 0.25 and sets in the west at 0.75; by night the light is the moon, opposite.
        float a = (GetDayFraction() - 0.25f) * 2f * Mathf.PI;
        Vector3 sun = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0.3f).normalized;
        Vector3 toLight = IsNight() ? -sun : sun;
        m_dirLight.transform.rotation = Quaternion.LookRotation(-toLight);
    }

    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return m_debugTime;
        double t = ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0.0;
        double d = t / m_dayLengthSec;
        return (float)(d - System.Math.Floor(d));
    }

    public int GetDay(double time) => (int)System.Math.Floor(time / m_dayLengthSec);
    public int GetDay() => GetDay(ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0.0);
    public bool IsNight() { float f = GetDayFraction(); return f < 0.25f || f > 0.75f; }

    public EnvSetup GetEnv(string name) => string.IsNullOrEmpty(name) ? null : m_environments.Find(e => e.m_name == name);
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public void AppendEnvironment(EnvSetup env) => m_environments.Add(env);
    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";

    // The music of the hour from the environment in force.
    public string GetAmbientMusic()
    {
        if (m_currentEnv == null) return "";
        float f = GetDayFraction();
        if (IsNight()) return m_currentEnv.m_musicNight;
        return f < 0.375f ? m_currentEnv.m_musicMorning : f < 0.625f ? m_currentEnv.m_musicDay : m_currentEnv.m_musicEvening;
    }

    // Sleep: the server moves the network time on to the next morning (fraction 0.25).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SkipToMorning()
    {
        if (!ZNet.instance || !ZNet.instance.IsServer()) return;
        double t = ZNet.instance.GetTimeSeconds();
        double morning = (GetDay(t) + 0.25) * m_dayLengthSec;
        if (morning <= t) morning += m_dayLengthSec;
        ZNet.instance.SetNetTime(morning);
    }
}

public partial class EnvZone : MonoBehaviour
{
    public static EnvZone s_triggered;
    public string m_environment = "";
    public bool m_force;
    public float m_radius = 10f;

    // The zone holds the environment while the local player is within its radius.
    private void Update()
    {
        var p = Player.m_localPlayer;
        bool inside = p && Vector3.Distance(p.transform.position, transform.position) <= m_radius;
        if (inside) s_triggered = this;
        else if (s_triggered == this) s_triggered = null;
    }
}

public partial class MusicMan : MonoBehaviour
{
    [System.Serializable]
    public partial class NamedMusic
    {
        public string m_name = "";
    }

    public static MusicMan instance;
    // The game's tracks.
    public List<NamedMusic> m_music = new List<NamedMusic>
    {
        new NamedMusic { m_name = "morning" }, new NamedMusic { m_name = "day" }, new NamedMusic { m_name = "evening" },
        new NamedMusic { m_name = "night" }, new NamedMusic { m_name = "combat" },
    };
    [System.NonSerialized] public string m_currentMusic = "";

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        string want = EnvMan.instance ? EnvMan.instance.GetAmbientMusic() : "";
        m_currentMusic = m_music.Exists(m => m.m_name == want) ? want : "";
    }
}

public partial class RandEventSystem : MonoBehaviour
{
    public partial class RandomEvent
    {
        public string m_name = "";
    }

    public static RandEventSystem instance;
    [System.NonSerialized] public RandomEvent m_activeEvent;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool HaveActiveEvent() => m_activeEvent != null;
}
