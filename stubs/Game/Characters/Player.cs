// Stand-in for the game's Player: the local player, the player list, stamina, dodge, consuming,
// crafting resources, messages on the player's screen; and Ship, the boat a player may stand on.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public string m_playerName = "";
    public long m_playerID;
    public float m_maxStamina = 100f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_maxCarryWeight = 300f;
    public EffectList m_dodgeEffects = new EffectList();

    [NonSerialized] public float m_stamina;
    [NonSerialized] public float m_staminaRegenTimer;
    [NonSerialized] public float m_dodgeTimer;
    [NonSerialized] public bool m_inDodge;
    [NonSerialized] public bool m_dodgeInvincible;
    [NonSerialized] public bool m_dodgeInvincibleCached;
    [NonSerialized] public bool m_teleporting;
    [NonSerialized] public bool m_inCutscene;
    [NonSerialized] public bool m_placeMode;
    [NonSerialized] public bool m_debugFly;
    [NonSerialized] public bool m_attached;
    [NonSerialized] public Ship m_standingOnShip;
    [NonSerialized] public List<string> m_actionQueue = new List<string>();
    [NonSerialized] public Skills m_skills = new Skills();

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_faction = Faction.Players;
        m_stamina = m_maxStamina;
        m_actionQueue = new List<string>();
        m_skills = new Skills();
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() { m_localPlayer = this; }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (IsDead()) return;
        float dt = Time.fixedDeltaTime;
        UpdateStamina(dt);
        UpdateDodge(dt);
    }

    // The use key: the local player uses the fire nearest his hand, within reach.
    private void Update()
    {
        // In this stub the use key is the fixed key E, and all it does is find the nearest
        // Fireplace within 3 units and interact with it. The game's Player instead interacts with
        // whatever object is under the crosshair, through its mapped use button.
        if (m_localPlayer != this || IsDead() || !Input.GetKeyDown(KeyCode.E)) return;
        Fireplace near = null;
        float best = 0f;
        foreach (Fireplace f in FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
        {
            float d = Vector3.Distance(f.transform.position, transform.position);
            if (d <= 3f && (!near || d < best)) { near = f; best = d; }
        }
        if (near) near.Interact(this, false, false);
    }

    public static List<Player> GetAllPlayers() => s_players;

    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public override bool IsPlayer() => true;

    // Interiors lie far above the world.
    public bool InInterior() => transform.position.y > 3000f;

    public bool InBed()
    {
        return m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_inBed, false);
    }

    public void SetSleeping(bool sleep)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inBed, sleep);
        m_attached = sleep;
    }

    // Stamina -----------------------------------------------------------------------------------

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public void UseStamina(float v)
    {
        if (v <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }
    public void AddStamina(float v) { m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina); }

    public void UpdateStamina(float dt)
    {
        if (m_staminaRegenTimer > 0f) { m_staminaRegenTimer -= dt; return; }
        float regen = m_staminaRegen;
        m_seman.ModifyStaminaRegen(ref regen);
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + regen * dt);
    }

    // Dodge ---------------------------------------------------------------------------------------

    public void Dodge(Vector3 dir)
    {
        if (InDodge() || !HaveStamina(10f)) return;
        UseStamina(10f);
        m_dodgeTimer = 0.7f;
        m_moveDir = dir;
    }

    // The invincible part of a dodge is written to the player's ZDO when it changes, where the
    // hits read it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDodge(float dt)
    {
        if (m_dodgeTimer > 0f) m_dodgeTimer -= dt;
        m_inDodge = m_dodgeTimer > 0f;
        m_dodgeInvincible = m_inDodge && m_dodgeTimer > 0.2f;
        if (m_dodgeInvincible != m_dodgeInvincibleCached && m_nview && m_nview.IsValid())
            m_nview.GetZDO().Set(ZDOVars.s_dodgeinv, m_dodgeInvincible);
        m_dodgeInvincibleCached = m_dodgeInvincible;
    }

    public bool InDodge() => m_inDodge;

    public override bool IsDodgeInvincible()
    {
        return m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_dodgeinv, false) : m_dodgeInvincible;
    }

    // State ---------------------------------------------------------------------------------------

    public override bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public bool InPlaceMode() => m_placeMode;
    public bool IsDebugFlying() => m_debugFly;
    public bool IsAttached() => m_attached;
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();
    public Ship GetStandingOnShip() => m_standingOnShip;
    public void ClearActionQueue() { m_actionQueue.Clear(); }
    public bool TakeInput() => this == m_localPlayer && !IsDead() && !InCutscene() && !IsTeleporting();

    public float GetSkillLevel(Skills.SkillType skill)
    {
        float level = m_skills.GetSkillLevel(skill);
        m_seman.ModifySkillLevel(skill, ref level);
        return level;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // A fallen player stays where he fell; nothing of him is removed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        // This stub only marks the player dead, zeroes health and movement, plays the death
        // effects and raises m_onDeath. The game's Player also puts the inventory in a tombstone
        // and lowers the skills on death.
        if (m_dead) return;
        m_dead = true;
        m_currentHealth = 0f;
        m_moveDir = Vector3.zero;
        if (m_deathEffects != null) m_deathEffects.Create(transform.position, transform.rotation, transform);
        m_onDeath?.Invoke();
    }

    // Eating and drinking -------------------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        // In this stub, checkWorldLevel is ignored, m_food heals at once and m_foodStamina is
        // added to current stamina. The game's Player keeps eaten food in a small list that raises
        // maximum health and stamina for a while.
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return false;
        ItemDrop.ItemData.SharedData s = item.m_shared;
        if (s.m_consumeStatusEffect) m_seman.AddStatusEffect(s.m_consumeStatusEffect, true);
        if (s.m_food > 0f) Heal(s.m_food);
        if (s.m_foodStamina > 0f) AddStamina(s.m_foodStamina);
        inventory.RemoveOneItem(item);
        return true;
    }

    // Crafting ------------------------------------------------------------------------------------

    // The station the recipe asks for must stand in range at the level the quality needs, and the
    // inventory must hold every resource.
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel)
    {
        if (!recipe) return false;
        if (recipe.m_craftingStation)
        {
            CraftingStation st = CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, transform.position);
            if (!st || st.GetLevel() < recipe.GetRequiredStationLevel(qualityLevel)) return false;
        }
        return HaveRequirementItems(recipe, qualityLevel);
    }

    public bool HaveRequirementItems(Recipe recipe, int qualityLevel)
    {
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req == null || !req.m_resItem) continue;
            int amount = req.GetAmount(qualityLevel);
            if (amount > 0 && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < amount) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req == null || !req.m_resItem) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }
}

// A boat a player can stand on; this world has none unless one is placed.
public partial class Ship : MonoBehaviour
{
}
