// Stand-in for the game's buildings: the round zones a piece spreads (EffectArea, such as a player base) and fires (Fireplace).
using System.Collections.Generic;
using UnityEngine;

public partial class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, NoMonsters = 8 }

    public Type m_type = Type.None;
    public float m_radius = 10f;
    static readonly List<EffectArea> s_all = new List<EffectArea>();

    private void OnEnable() => s_all.Add(this);
    private void OnDisable() => s_all.Remove(this);

    // The first area of that type whose reach, widened by radius, holds the point.
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (var a in s_all)
            if (a && (a.m_type & type) != 0 && Vector3.Distance(a.transform.position, p) <= a.m_radius + radius)
                return a;
        return null;
    }
}

// A fire: its fuel is held in its ZDO and burns down over time; its flames (m_enabledObject) show while it burns.
public partial class Fireplace : MonoBehaviour
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 600f;
    public bool m_infiniteFuel;
    public GameObject m_enabledObject;
    public ItemDrop m_fuelItem;
    [System.NonSerialized] public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat("fuel", -1f) < 0f)
            m_nview.GetZDO().Set("fuel", m_startFuel);
    }

    private void Update()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && !m_infiniteFuel && IsBurning())
            m_nview.GetZDO().Set("fuel", Mathf.Max(0f, GetFuel() - Time.deltaTime / m_secPerFuel));
        if (m_enabledObject) m_enabledObject.SetActive(IsBurning());
    }

    public float GetFuel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel", 0f) : 0f;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetHoverText()
        => Localization.instance.Localize(m_name) + (m_infiniteFuel ? "" : " (fuel " + Mathf.CeilToInt(GetFuel()) + "/" + (int)m_maxFuel + ")\n[Use] add fuel");

    // The use key adds one fuel below the maximum, taken from the user's fuel items when the fire names one.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_infiniteFuel || !m_nview || !m_nview.IsValid() || GetFuel() > m_maxFuel - 1f) return false;
        if (m_fuelItem)
        {
            string fuel = m_fuelItem.m_itemData.m_shared.m_name;
            if (!user || user.GetInventory().CountItems(fuel) < 1)
            {
                if (user) user.Message(MessageHud.MessageType.Center, "No " + fuel);
                return false;
            }
            user.GetInventory().RemoveItem(fuel, 1);
        }
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        m_nview.GetZDO().Set("fuel", Mathf.Min(m_maxFuel, GetFuel() + 1f));
        return true;
    }
}
