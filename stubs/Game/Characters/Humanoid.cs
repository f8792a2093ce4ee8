// Stand-in for the game's Humanoid (inventory, equipment and set effects, attacks) and its Attack.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];

    [NonSerialized] public Inventory m_inventory;
    [NonSerialized] public ItemDrop.ItemData m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem;
    [NonSerialized] public Attack m_currentAttack;
    [NonSerialized] public Attack m_previousAttack;
    [NonSerialized] public float m_lastAttackTime = -1000f;
    [NonSerialized] public List<int> m_equipmentStatusEffects = new List<int>();
    private bool m_defaultItemsGiven;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_equipmentStatusEffects = new List<int>();
        m_currentAttack = null;
    }

    public override void Start()
    {
        base.Start();
        if (!IsPlayer()) GiveDefaultItems();
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_currentAttack == null || IsDead()) return;
        m_currentAttack.Update(Time.fixedDeltaTime);
        if (m_currentAttack != null && m_currentAttack.IsDone())
        {
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
        }
    }

    // Each default item (and one of the random weapons) goes to the inventory; the first weapon is
    // held.
    public void GiveDefaultItems()
    {
        if (m_defaultItemsGiven) return;
        m_defaultItemsGiven = true;
        foreach (GameObject prefab in m_defaultItems) GiveDefaultItem(prefab);
        if (m_randomWeapon != null && m_randomWeapon.Length > 0)
            GiveDefaultItem(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
    }

    public ItemDrop.ItemData GiveDefaultItem(GameObject prefab)
    {
        if (!prefab || !prefab.GetComponent<ItemDrop>()) return null;
        ItemDrop.ItemData item = m_inventory.AddItem(prefab, 1);
        if (item != null && item.IsWeapon() && m_rightItem == null) EquipItem(item, false);
        return item;
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem != null && m_rightItem.IsWeapon() ? m_rightItem : m_leftItem != null && m_leftItem.IsWeapon() ? m_leftItem : null;

    public IEnumerable<ItemDrop.ItemData> EquippedItems()
    {
        foreach (ItemDrop.ItemData i in new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem })
            if (i != null) yield return i;
    }

    public bool IsItemEquipped(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        foreach (ItemDrop.ItemData i in EquippedItems()) if (i == item) return true;
        return false;
    }

    /// <summary>
    /// triggerEquipEffects is ignored in this stub, so equipping never plays the item's equip
    /// effects, unlike the game, which plays them when the flag is true. Only the slot change and
    /// the equipment status effects happen here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || IsItemEquipped(item)) return false;
        if (m_inventory != null && !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        UpdateEquipmentStatusEffects();
        return true;
    }

    /// <summary>
    /// As with equipping, triggerEquipEffects is ignored here, so no unequip effects play whatever
    /// the flag says, unlike the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        bool was = false;
        if (m_rightItem == item) { m_rightItem = null; was = true; }
        if (m_leftItem == item) { m_leftItem = null; was = true; }
        if (m_helmetItem == item) { m_helmetItem = null; was = true; }
        if (m_chestItem == item) { m_chestItem = null; was = true; }
        if (m_legItem == item) { m_legItem = null; was = true; }
        if (m_shoulderItem == item) { m_shoulderItem = null; was = true; }
        if (m_utilityItem == item) { m_utilityItem = null; was = true; }
        item.m_equipped = false;
        if (was) UpdateEquipmentStatusEffects();
    }

    // The status effects the worn items give: each item's own effect, and a set's effect once
    // enough pieces of that set are worn.
    public void UpdateEquipmentStatusEffects()
    {
        var want = new List<StatusEffect>();
        var sets = new Dictionary<string, int>();
        foreach (ItemDrop.ItemData i in EquippedItems())
        {
            if (i.m_shared.m_equipStatusEffect) want.Add(i.m_shared.m_equipStatusEffect);
            if (!string.IsNullOrEmpty(i.m_shared.m_setName))
                sets[i.m_shared.m_setName] = (sets.TryGetValue(i.m_shared.m_setName, out int n) ? n : 0) + 1;
        }
        foreach (ItemDrop.ItemData i in EquippedItems())
        {
            ItemDrop.ItemData.SharedData s = i.m_shared;
            if (!string.IsNullOrEmpty(s.m_setName) && s.m_setStatusEffect && sets[s.m_setName] >= s.m_setSize && !want.Contains(s.m_setStatusEffect))
                want.Add(s.m_setStatusEffect);
        }
        var hashes = new List<int>();
        foreach (StatusEffect se in want) hashes.Add(se.NameHash());
        foreach (int h in m_equipmentStatusEffects)
            if (!hashes.Contains(h)) m_seman.RemoveStatusEffect(h, true);
        foreach (StatusEffect se in want)
            if (!m_seman.HaveStatusEffect(se.NameHash())) m_seman.AddStatusEffect(se);
        m_equipmentStatusEffects = hashes;
    }

    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData i in EquippedItems())
            if (!i.IsWeapon()) armor += i.GetArmor();
        return armor;
    }

    public override void ApplyArmor(HitData hit) { hit.ApplyArmor(GetBodyArmor()); }

    public override HitData.DamageModifiers GetDamageModifiers(Transform hitPart = null)
    {
        HitData.DamageModifiers mods = base.GetDamageModifiers(hitPart);
        foreach (ItemDrop.ItemData i in EquippedItems()) mods.Apply(i.m_shared.m_damageModifiers);
        return mods;
    }

    // As the hotbar does: a consumable is eaten, an equipable item is put on or taken off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (this is Player p) p.ConsumeItem(inventory, item);
            return;
        }
        if (!item.IsEquipable()) return;
        if (IsItemEquipped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    public override bool InAttack() => m_currentAttack != null;

    /// <summary>
    /// target and secondaryAttack are ignored in this stub, so it always uses the weapon's primary
    /// attack. The game takes the weapon's secondary attack when secondaryAttack is true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack() || IsStaggering()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null) return false;
        Attack attack = weapon.m_shared.m_attack.Clone();
        if (!attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        m_lastAttackTime = Time.time;
        return true;
    }

    // The moment the swing reaches its target (sent by the animation events, or straight here).
    public void OnAttackTrigger()
    {
        if (m_currentAttack != null) m_currentAttack.OnAttackTrigger();
    }
}

// One swing of a weapon: it starts, lands at its hit time on every enemy within its reach and arc,
// and ends.
[Serializable]
public partial class Attack
{
    public string m_attackAnimation = "";
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackOffset;
    public float m_attackRayWidth;
    public float m_attackAngle = 90f;
    public float m_attackStamina;
    public float m_hitTime = 0.35f;
    public float m_duration = 0.9f;

    [NonSerialized] public Humanoid m_character;
    [NonSerialized] public ItemDrop.ItemData m_weapon;
    [NonSerialized] public float m_time;
    [NonSerialized] public bool m_triggered;
    [NonSerialized] public bool m_landed;
    [NonSerialized] public List<Character> m_hits = new List<Character>();

    public Attack Clone()
    {
        var a = (Attack)MemberwiseClone();
        a.m_hits = new List<Character>();
        return a;
    }

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_duration = Mathf.Max(m_duration, m_hitTime + 0.05f);
        m_character = character;
        m_weapon = weapon;
        m_time = 0f;
        m_triggered = false;
        m_landed = false;
        if (character is Player p && m_attackStamina > 0f)
        {
            if (!p.HaveStamina(m_attackStamina)) return false;
            p.UseStamina(m_attackStamina);
        }
        if (character.m_zanim && !string.IsNullOrEmpty(m_attackAnimation)) character.m_zanim.SetTrigger(m_attackAnimation);
        return true;
    }

    public void Update(float dt)
    {
        m_time += dt;
        if (!m_triggered && m_time >= m_hitTime)
        {
            m_triggered = true;
            if (m_character.m_animEvent && m_character.m_animEvent.isActiveAndEnabled) m_character.m_animEvent.QueueEvent("OnAttackTrigger");
            else OnAttackTrigger();
        }
        // A swing whose event never came lands as it ends.
        if (m_time >= m_duration && !m_landed) OnAttackTrigger();
    }

    public bool IsDone() => m_time >= m_duration;

    public void OnAttackTrigger()
    {
        if (!m_triggered || m_landed || !m_character) return;
        m_landed = true;
        DoMeleeAttack();
    }

    public void DoMeleeAttack()
    {
        Transform t = m_character.transform;
        Vector3 fwd = t.forward;
        fwd.y = 0f;
        fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;
        Vector3 origin = t.position + Vector3.up * m_attackHeight + fwd * m_attackOffset;
        float halfArc = Mathf.Max(m_attackAngle, 60f) * 0.5f + 15f;
        m_hits.Clear();
        // This stub finds its targets by checking every character's distance, height and angle in
        // plain arithmetic. The game's melee attack uses physics sphere casts against colliders
        // instead, so walls and other colliders do not block a hit here.
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (!c || c == m_character || c.IsDead()) continue;
            // A player's swing here never damages another player, and a non-player only damages
            // characters it counts as enemies. The game lets players hit each other when PvP is
            // on.
            if (m_character.IsPlayer() ? c.IsPlayer() : !BaseAI.IsEnemy(m_character, c)) continue;
            Vector3 to = c.GetCenterPoint() - origin;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (flat.magnitude > m_attackRange + m_attackRayWidth + c.GetRadius()) continue;
            if (Mathf.Abs(to.y) > Mathf.Max(1.5f, m_attackHeight + c.GetHeight() * 0.5f)) continue;
            Vector3 fromBody = c.transform.position - t.position;
            fromBody.y = 0f;
            if (fromBody.sqrMagnitude > 0.25f && Vector3.Angle(fwd, fromBody) > halfArc) continue;

            var hit = new HitData();
            hit.m_damage = m_weapon.GetDamage();
            hit.m_point = c.GetCenterPoint();
            hit.m_dir = fromBody.sqrMagnitude > 0.0001f ? fromBody.normalized : fwd;
            hit.m_pushForce = m_weapon.m_shared.m_attackForce;
            hit.m_blockable = m_weapon.m_shared.m_blockable;
            hit.m_dodgeable = m_weapon.m_shared.m_dodgeable;
            hit.m_skill = m_weapon.m_shared.m_skillType;
            if (m_weapon.m_shared.m_attackStatusEffect) hit.m_statusEffectHash = m_weapon.m_shared.m_attackStatusEffect.NameHash();
            hit.SetAttacker(m_character);
            m_hits.Add(c);
            c.Damage(hit);
        }
    }
}
