// Stand-in for the game's inventory panel (InventoryGui with its crafting, InventoryGrid) and the
// grid position type (Vector2i).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public partial struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => "(" + x + ", " + y + ")";
}

// The inventory panel: the local player's grid, kept up to date each frame, and the crafting
// part with the chosen recipe and the carried item it upgrades, if any.
public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    [NonSerialized] public InventoryGrid m_playerGrid;
    [NonSerialized] public Recipe m_craftRecipe;
    [NonSerialized] public ItemDrop.ItemData m_craftUpgradeItem;

    public virtual void Awake()
    {
        instance = this;
        var grid = new GameObject("PlayerGrid", typeof(RectTransform));
        grid.transform.SetParent(transform, false);
        m_playerGrid = grid.AddComponent<InventoryGrid>();
    }

    public virtual void OnDestroy() { if (instance == this) instance = null; }

    public virtual void Update()
    {
        Player p = Player.m_localPlayer;
        if (p && m_playerGrid) m_playerGrid.UpdateInventory(p.GetInventory(), p, null);
    }

    // Picks the recipe for the named item as the panel would: an upgrade of the best carried copy
    // below its top quality, else a new one; the first recipe the player can make wins.
    public bool Craft(Player player, string itemName)
    {
        if (!player || !ObjectDB.instance) return false;
        Recipe fallback = null;
        foreach (Recipe r in ObjectDB.instance.m_recipes)
        {
            if (!r || !r.m_enabled || !r.m_item) continue;
            if (r.m_item.gameObject.name != itemName && r.m_item.m_itemData.m_shared.m_name != itemName) continue;
            ItemDrop.ItemData upgrade = null;
            foreach (ItemDrop.ItemData i in player.GetInventory().GetAllItems())
                if (i.m_shared.m_name == r.m_item.m_itemData.m_shared.m_name && i.m_quality < i.m_shared.m_maxQuality
                    && (upgrade == null || i.m_quality > upgrade.m_quality)) upgrade = i;
            int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
            if (fallback == null) fallback = r;
            if (!player.HaveRequirements(r, false, quality)) continue;
            m_craftRecipe = r;
            m_craftUpgradeItem = upgrade;
            DoCrafting(player);
            return true;
        }
        player.Message(MessageHud.MessageType.Center, fallback == null ? "No recipe for " + itemName : "Missing requirements for " + fallback.m_item.m_itemData.m_shared.m_name);
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        Recipe r = m_craftRecipe;
        if (!r || !r.m_item || !player) return;
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        if (upgrade != null && !player.GetInventory().ContainsItem(upgrade)) return;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        if (quality > Mathf.Max(1, r.m_item.m_itemData.m_shared.m_maxQuality)) return;
        if (!player.HaveRequirements(r, false, quality)) return;
        player.ConsumeResources(r.m_resources, quality);
        if (upgrade != null)
        {
            upgrade.m_quality = quality;
            player.GetInventory().m_onChanged?.Invoke();
        }
        else if (player.GetInventory().AddItem(r.m_item.gameObject, r.m_amount) == null)
        {
            return;
        }
        player.Message(MessageHud.MessageType.TopLeft, "Crafted " + r.m_item.m_itemData.m_shared.m_name + (upgrade != null ? " (quality " + quality + ")" : ""));
    }
}

// One slot per cell of the inventory; each shows the icon of the item lying there.
public partial class InventoryGrid : MonoBehaviour
{
    public partial class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public Image m_icon;
    }

    [NonSerialized] public Inventory m_inventory;
    [NonSerialized] public List<Element> m_elements = new List<Element>();

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int count = m_inventory.m_width * m_inventory.m_height;
        if (m_elements.Count != count)
        {
            foreach (Element e in m_elements) if (e.m_go) Destroy(e.m_go);
            m_elements.Clear();
            for (int y = 0; y < m_inventory.m_height; y++)
                for (int x = 0; x < m_inventory.m_width; x++)
                {
                    var go = new GameObject("Slot " + x + "," + y, typeof(RectTransform));
                    go.transform.SetParent(transform, false);
                    var icon = new GameObject("icon", typeof(RectTransform));
                    icon.transform.SetParent(go.transform, false);
                    m_elements.Add(new Element { m_pos = new Vector2i(x, y), m_go = go, m_icon = icon.AddComponent<Image>() });
                }
        }
        // Each slot here shows only the item's icon, and player and dragItem are ignored. The
        // game's grid also shows stack amounts, quality and durability, and marks the item being
        // dragged.
        foreach (Element e in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(e.m_pos.x, e.m_pos.y);
            e.m_icon.sprite = item != null ? item.GetIcon() : null;
            e.m_icon.enabled = item != null;
        }
    }
}
