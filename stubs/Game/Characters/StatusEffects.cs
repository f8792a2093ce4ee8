// Stand-in for the game's status effects: StatusEffect, SE_Stats and each character's SEMan.
using System.Collections.Generic;
using UnityEngine;

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public string m_category = "";
    public float m_ttl;
    public float m_time;
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_startMessage = "";
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    public Character m_character;

    public int NameHash() => name.GetStableHashCode();

    public StatusEffect Clone()
    {
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        return copy;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage)) character.Message(m_startMessageType, m_startMessage);
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time >= m_ttl;

    public float GetRemainingTime() => m_ttl > 0f ? Mathf.Max(0f, m_ttl - m_time) : 0f;

    public void ResetTime() { m_time = 0f; }

    public virtual void Stop()
    {
        if (m_character && !string.IsNullOrEmpty(m_stopMessage)) m_character.Message(m_stopMessageType, m_stopMessage);
    }

    public virtual void ModifySpeed(float baseSpeed, ref float speed) { }
    public virtual void ModifyStaminaRegen(ref float regen) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers mods) { }
}

public partial class SE_Stats : StatusEffect
{
    public float m_speedModifier;
    public float m_staminaRegenMultiplier = 1f;
    public Skills.SkillType m_skillLevel = Skills.SkillType.None;
    public float m_skillLevelModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();

    public override void ModifySpeed(float baseSpeed, ref float speed) { speed += baseSpeed * m_speedModifier; }
    public override void ModifyStaminaRegen(ref float regen) { regen *= m_staminaRegenMultiplier; }
    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (m_skillLevel != Skills.SkillType.None && (skill == m_skillLevel || m_skillLevel == Skills.SkillType.All)) level += m_skillLevelModifier;
    }
    public override void ModifyDamageMods(ref HitData.DamageModifiers mods) { mods.Apply(m_mods); }
}

// The status effects one character carries, each a copy of the registered effect, counting down
// its time to live.
public partial class SEMan
{
    public readonly Character m_character;
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        // This stub ignores itemLevel, skillLevel and variant. The game's SEMan passes the levels
        // on to the effect it adds.
        if (nameHash == 0) return null;
        StatusEffect have = GetStatusEffect(nameHash);
        if (have)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        StatusEffect se = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se ? Add(se) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (!statusEffect) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        return Add(statusEffect);
    }

    private StatusEffect Add(StatusEffect template)
    {
        StatusEffect se = template.Clone();
        se.m_time = 0f;
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash);

    public bool HaveStatusEffect(string name) => HaveStatusEffect(name.GetStableHashCode());

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se && se.NameHash() == nameHash) return se;
        return null;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (!se) return false;
        return RemoveStatusEffect(se, quiet);
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (!se || !m_statusEffects.Remove(se)) return false;
        if (!quiet) se.Stop();
        Object.Destroy(se);
        return true;
    }

    // Ticks every effect and drops those whose time has run out.
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se);
        }
    }

    public void ModifySpeed(float baseSpeed, ref float speed)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed);
    }

    public void ModifyStaminaRegen(ref float regen)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyStaminaRegen(ref regen);
    }

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySkillLevel(skill, ref level);
    }

    public void ModifyDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyDamageMods(ref mods);
    }
}
