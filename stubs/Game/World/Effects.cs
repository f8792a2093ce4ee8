// Stand-in for the game's effects and camera (EffectList, ZSFX, TimedDestruction, GameCamera) and the camera's
// sun-shafts image effect: effect lists spawn their prefabs, sounds set up their audio source, timed objects go away.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public partial class EffectList
{
    [System.Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // One copy of each enabled prefab at the point, scaled; attached to the parent when the entry says so.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || !e.m_prefab) continue;
            var go = Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent) go.transform.SetParent(baseParent, true);
            if (scale != 1f) go.transform.localScale *= scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}

public partial class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public int m_maxConcurrentSources;
    public float m_vol = 1f;
    [System.NonSerialized] public float m_pitchModifier = 1f;
    static readonly List<ZSFX> s_playing = new List<ZSFX>();

    public void SetPitchModifier(float p) => m_pitchModifier = p;

    // Plays one of its clips once set up, unless as many copies of this sound already play as its cap allows (0: no cap).
    private void Start()
    {
        s_playing.RemoveAll(z => !z);
        string name = Utils.GetPrefabName(gameObject);
        if (m_maxConcurrentSources > 0 && s_playing.FindAll(z => Utils.GetPrefabName(z.gameObject) == name).Count >= m_maxConcurrentSources) return;
        var src = GetComponent<AudioSource>();
        if (!src || m_audioClips == null || m_audioClips.Length == 0) return;
        src.clip = m_audioClips[Random.Range(0, m_audioClips.Length)];
        src.volume = m_vol;
        src.pitch = m_pitchModifier;
        src.Play();
        s_playing.Add(this);
    }

    private void OnDestroy() => s_playing.Remove(this);
}

public partial class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    [System.NonSerialized] public float m_age;

    // A networked object goes through the scene so its ZDO goes too.
    private void Update()
    {
        m_age += Time.deltaTime;
        if (m_age < m_timeout) return;
        enabled = false;
        var nv = GetComponent<ZNetView>();
        if (nv && nv.IsValid() && ZNetScene.instance) { if (nv.IsOwner()) ZNetScene.instance.Destroy(gameObject); }
        else Object.Destroy(gameObject);
    }
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    // The shake felt now; it fades over about a second.
    [System.NonSerialized] public float m_shakeIntensity;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update() { m_shakeIntensity = Mathf.Max(0f, m_shakeIntensity - Time.deltaTime); }

    // Felt in full at the point, and less with distance, none beyond range.
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        float d = Vector3.Distance(point, transform.position);
        if (d > range) return;
        m_shakeIntensity = Mathf.Max(m_shakeIntensity, strength * (1f - d / range));
    }
}

// The camera's sun-shafts image effect: its settings are held for whoever reads them.
public partial class SunShafts : MonoBehaviour
{
    public Color sunColor = Color.white;
    public float sunShaftIntensity = 1.15f;
    public Color sunThreshold = new Color(0.87f, 0.74f, 0.65f);
    public float maxRadius = 0.75f;
}
