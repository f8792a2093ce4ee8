// Stand-in for the game's session object (Game: group scaling's player count; the night passes when every
// player sleeps) and its small helpers (Utils).
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;
    // How long every player must lie in bed before the night passes.
    public float m_sleepDelay = 10f;
    [System.NonSerialized] public float m_sleepTimer;
    // The game's group scaling: the players within this range of a point count, up to the maximum.
    public float m_difficultyScaleRange = 200f;
    public int m_difficultyScaleMaxPlayers = 5;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update() => UpdateSleeping();

    // On the server, at night, once everybody has lain in bed long enough: the time moves on to morning and
    // everybody gets up.
    public void UpdateSleeping()
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || !EnvMan.instance || !EnvMan.instance.IsNight() || !EverybodyIsTryingToSleep())
        {
            m_sleepTimer = 0f;
            return;
        }
        m_sleepTimer += Time.deltaTime;
        if (m_sleepTimer < m_sleepDelay) return;
        m_sleepTimer = 0f;
        EnvMan.instance.SkipToMorning();
        foreach (var p in Player.GetAllPlayers().ToArray()) if (p && p.InBed()) p.SetSleeping(false);
    }

    public int GetPlayerDifficulty(Vector3 pos)
    {
        int n = 0;
        foreach (var p in Player.GetAllPlayers())
            if (p && Vector3.Distance(p.transform.position, pos) <= m_difficultyScaleRange) n++;
        return Mathf.Min(n, m_difficultyScaleMaxPlayers);
    }

    public bool EverybodyIsTryingToSleep()
    {
        var players = Player.GetAllPlayers();
        if (players.Count == 0) return false;
        foreach (var p in players) if (p && !p.InBed()) return false;
        return true;
    }
}

public static partial class Utils
{
    // The prefab's name of a copy: its name without the "(Clone)" marks.
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);

    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
}
