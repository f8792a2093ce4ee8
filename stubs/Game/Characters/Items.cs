// Stand-in for the game's items and inventories: ItemDrop (ItemData, SharedData), Inventory, ObjectDB.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    [Serializable]
    public partial class ItemData
    {
        /// <summary>
        /// This enum lacks some of the game's item types, such as Bow, so an item here cannot carry
        /// the game's bow type.
        /// </summary>
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, TwoHandedWeapon, Shield, Torch, Helmet, Chest, Legs, Shoulder, Utility, Trophy, Ammo, AmmoNonEquipable, Misc }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public float m_armor;
            public float m_armorPerLevel;
            public Material m_armorMaterial;
            public float m_movementModifier;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_attackStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public float m_food;
            public float m_foodStamina;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public bool m_blockable = true;
            public bool m_dodgeable = true;
            public Skills.SkillType m_skillType = Skills.SkillType.Unarmed;
            public Attack m_attack = new Attack();
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 30f;
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        // A copy of the item that shares its kind (the shared data) with the original.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        /// <summary>
        /// The game's IsWeapon also counts bows as weapons; this stub has no bow type to count.
        /// </summary>
        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.Torch;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon: case ItemType.TwoHandedWeapon: case ItemType.Torch: case ItemType.Shield:
                case ItemType.Helmet: case ItemType.Chest: case ItemType.Legs: case ItemType.Shoulder: case ItemType.Utility:
                    return true;
                // Ammo gives false here, while in the game ammo such as arrows is equipped.
                default: return false;
            }
        }

        public float GetArmor() => m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;

        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes d = m_shared.m_damages;
            d.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, m_quality - 1));
            return d;
        }

        public float GetWeight() => m_shared.m_weight * m_stack;
    }

    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    [NonSerialized] public ZNetView m_nview;

    public virtual void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        // A copied item points at the copy; the item it stands for is the prefab of that name.
        if (!m_itemData.m_dropPrefab || m_itemData.m_dropPrefab == gameObject)
        {
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(GetPrefabName(gameObject.name)) : null;
            if (prefab && prefab != gameObject) m_itemData.m_dropPrefab = prefab;
        }
    }

    public virtual void OnDestroy() { s_instances.Remove(this); }

    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
    }
}

// A grid of slots holding items; stacks of one kind and quality fill up before a new slot is used.
public partial class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int width, int height)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = width;
        m_height = height;
    }

    private void Changed() { m_onChanged?.Invoke(); }

    private static bool Matches(ItemDrop.ItemData item, string name)
    {
        return item.m_shared.m_name == name || (item.m_dropPrefab && item.m_dropPrefab.name == name);
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0) return false;
        int left = item.m_stack;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData have in m_inventory)
        {
            if (left == 0) break;
            if (have == item || have.m_shared.m_name != item.m_shared.m_name || have.m_quality != item.m_quality || have.m_stack >= max) continue;
            int put = Mathf.Min(left, max - have.m_stack);
            have.m_stack += put;
            left -= put;
        }
        if (left > 0 && m_inventory.Count >= m_width * m_height)
        {
            item.m_stack = left;
            Changed();
            return false;
        }
        if (left > 0)
        {
            item.m_stack = left;
            item.m_gridPos = FreeSlot();
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    // `amount` of the prefab's item, in as many stacks as it takes; the last stack is returned.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop || amount <= 0) return null;
        ItemDrop.ItemData last = null;
        int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        while (amount > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_equipped = false;
            item.m_stack = Mathf.Min(amount, max);
            amount -= item.m_stack;
            if (!AddItem(item)) return last;
            last = m_inventory.Contains(item) ? item : FindStack(item.m_shared.m_name, item.m_quality) ?? last;
        }
        return last;
    }

    public ItemDrop.ItemData AddItem(string name, int stack = 1, int quality = 1)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (!prefab) return null;
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (!drop) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_equipped = false;
        item.m_quality = Mathf.Clamp(quality, 1, Mathf.Max(1, item.m_shared.m_maxQuality));
        item.m_stack = Mathf.Max(1, stack);
        return AddItem(item) ? (m_inventory.Contains(item) ? item : FindStack(item.m_shared.m_name, item.m_quality)) : null;
    }

    private Vector2i FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(0, 0);
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_gridPos.x == x && i.m_gridPos.y == y) return i;
        return null;
    }

    private ItemDrop.ItemData FindStack(string name, int quality)
    {
        ItemDrop.ItemData found = null;
        foreach (ItemDrop.ItemData i in m_inventory) if (i.m_shared.m_name == name && i.m_quality == quality) found = i;
        return found;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => item != null && m_inventory.Contains(item);

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    // Unworn items go first, then the lowest quality.
    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        var candidates = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData i in m_inventory)
            if (Matches(i, name) && (itemQuality < 0 || i.m_quality == itemQuality)) candidates.Add(i);
        candidates.Sort((a, b) => a.m_equipped != b.m_equipped ? (a.m_equipped ? 1 : -1) : a.m_quality.CompareTo(b.m_quality));
        foreach (ItemDrop.ItemData i in candidates)
        {
            if (amount <= 0) break;
            int take = Mathf.Min(amount, i.m_stack);
            i.m_stack -= take;
            amount -= take;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }

    public int CountItems(string name, int quality = -1)
    {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (Matches(i, name) && (quality < 0 || i.m_quality == quality)) n += i.m_stack;
        return n;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public float GetTotalWeight()
    {
        float w = 0f;
        foreach (ItemDrop.ItemData i in m_inventory) w += i.GetWeight();
        return w;
    }
}

// The game's register of item prefabs, recipes and status effects.
public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public virtual void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Each registered item knows its own prefab.
    public void UpdateRegisters()
    {
        foreach (GameObject go in m_items)
        {
            ItemDrop d = go ? go.GetComponent<ItemDrop>() : null;
            if (d && !d.m_itemData.m_dropPrefab) d.m_itemData.m_dropPrefab = go;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject go in m_items)
            if (go && go.name == name) return go;
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject go in m_items)
            if (go && go.name.GetStableHashCode() == hash) return go;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
            if (se && se.NameHash() == nameHash) return se;
        return null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe r in m_recipes)
            if (r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r;
        return null;
    }
}
