// Stand-in for the game's character parts: CharacterDrop (loot on death), CharacterAnimEvent
// (animation events reaching the character), ZSyncAnimation (animation parameters), Ragdoll.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public partial class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Vector3 m_spawnOffset = Vector3.zero;

    public void OnDeath()
    {
        DropItems(GenerateDropList(), transform.position + m_spawnOffset, 0.5f);
    }

    // Each drop rolls its chance (0 to 1), then an amount between its bounds.
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop d in m_drops)
        {
            if (d == null || !d.m_prefab) continue;
            if (UnityEngine.Random.value > d.m_chance) continue;
            int amount = UnityEngine.Random.Range(d.m_amountMin, Mathf.Max(d.m_amountMin, d.m_amountMax) + 1);
            if (d.m_onePerPlayer) amount = Mathf.Max(1, Player.GetAllPlayers().Count);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, amount));
        }
        return list;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> kv in drops)
        {
            ItemDrop proto = kv.Key.GetComponent<ItemDrop>();
            int max = proto ? Mathf.Max(1, proto.m_itemData.m_shared.m_maxStackSize) : 1;
            int left = kv.Value;
            while (left > 0)
            {
                Vector2 r = UnityEngine.Random.insideUnitCircle * dropArea;
                Vector3 at = centerPos + new Vector3(r.x, 0.5f, r.y);
                GameObject go = Instantiate(kv.Key, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                ItemDrop item = go.GetComponent<ItemDrop>();
                int n = Mathf.Min(left, max);
                if (item) item.SetStack(n);
                left -= item ? n : 1;
            }
        }
    }
}

// Sits on the character's visual; the events of the playing animation (the moment a swing lands)
// are queued and delivered to the character after the animator ran.
public partial class CharacterAnimEvent : MonoBehaviour
{
    [NonSerialized] public Character m_character;
    [NonSerialized] public List<string> m_pending = new List<string>();

    public virtual void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_pending = new List<string>();
    }

    public void QueueEvent(string name) { m_pending.Add(name); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (m_pending.Count == 0) return;
        string[] events = m_pending.ToArray();
        m_pending.Clear();
        foreach (string e in events)
            if (e == "OnAttackTrigger") OnAttackTrigger();
    }

    public void OnAttackTrigger()
    {
        if (m_character is Humanoid h) h.OnAttackTrigger();
    }
}

// The character's animation parameters, held as they are set.
public partial class ZSyncAnimation : MonoBehaviour
{
    [NonSerialized] public Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
    [NonSerialized] public Dictionary<string, float> m_floats = new Dictionary<string, float>();
    [NonSerialized] public List<string> m_triggers = new List<string>();

    public virtual void Awake()
    {
        m_bools = new Dictionary<string, bool>();
        m_floats = new Dictionary<string, float>();
        m_triggers = new List<string>();
    }

    public void SetTrigger(string name) { m_triggers.Add(name); }
    public bool GetBool(string name) => m_bools.TryGetValue(name, out bool v) && v;
    public void SetFloat(string name, float value) { m_floats[name] = value; }
    public float GetFloat(string name) => m_floats.TryGetValue(name, out float v) ? v : 0f;
}

// The body left where a creature fell; it lies there for a while, then is gone.
public partial class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    [NonSerialized] public float m_age;

    public virtual void Update()
    {
        m_age += Time.deltaTime;
        if (m_age >= m_ttl) Destroy(gameObject);
    }
}
