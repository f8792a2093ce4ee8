// Stand-in for the game's hit record (HitData) with its damage types and resistances.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class HitData
{
    public enum DamageType { Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Lightning, Poison, Spirit }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    [Serializable]
    public partial struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes o, int times = 1)
        {
            m_damage += o.m_damage * times; m_blunt += o.m_blunt * times; m_slash += o.m_slash * times; m_pierce += o.m_pierce * times;
            m_chop += o.m_chop * times; m_pickaxe += o.m_pickaxe * times; m_fire += o.m_fire * times; m_frost += o.m_frost * times;
            m_lightning += o.m_lightning * times; m_poison += o.m_poison * times; m_spirit += o.m_spirit * times;
        }
    }

    [Serializable]
    public partial struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                default: return m_spirit;
            }
        }

        public void SetModifier(DamageType type, DamageModifier mod)
        {
            switch (type)
            {
                case DamageType.Blunt: m_blunt = mod; break;
                case DamageType.Slash: m_slash = mod; break;
                case DamageType.Pierce: m_pierce = mod; break;
                case DamageType.Chop: m_chop = mod; break;
                case DamageType.Pickaxe: m_pickaxe = mod; break;
                case DamageType.Fire: m_fire = mod; break;
                case DamageType.Frost: m_frost = mod; break;
                case DamageType.Lightning: m_lightning = mod; break;
                case DamageType.Poison: m_poison = mod; break;
                default: m_spirit = mod; break;
            }
        }

        // Worn pieces and status effects add their resistances: the more protective modifier wins.
        public void Apply(List<DamageModPair> pairs)
        {
            if (pairs == null) return;
            foreach (DamageModPair p in pairs)
            {
                DamageModifier cur = GetModifier(p.m_type);
                if (cur == DamageModifier.Ignore) continue;
                if (p.m_modifier == DamageModifier.Ignore || Multiplier(p.m_modifier) < Multiplier(cur)) SetModifier(p.m_type, p.m_modifier);
            }
        }

        public static float Multiplier(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public bool m_blockable;
    public bool m_dodgeable;
    public int m_statusEffectHash;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
    }

    // The character whose network view carries the attacker's id, if it is still there.
    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) return null;
        foreach (Character c in Character.GetAllCharacters())
            if (c && c.GetZDOID() == m_attacker) return c;
        return null;
    }

    // Scales each damage type by the target's modifier for it; `significant` is the modifier of
    // the type that carried the most damage before scaling.
    public void ApplyResistance(DamageModifiers mods, out DamageModifier significant)
    {
        significant = DamageModifier.Normal;
        float most = 0f;
        float Scale(float v, DamageType t, ref DamageModifier sig, ref float top)
        {
            if (v <= 0f) return v;
            DamageModifier m = mods.GetModifier(t);
            if (v > top) { top = v; sig = m; }
            return v * DamageModifiers.Multiplier(m);
        }
        m_damage.m_blunt = Scale(m_damage.m_blunt, DamageType.Blunt, ref significant, ref most);
        m_damage.m_slash = Scale(m_damage.m_slash, DamageType.Slash, ref significant, ref most);
        m_damage.m_pierce = Scale(m_damage.m_pierce, DamageType.Pierce, ref significant, ref most);
        m_damage.m_chop = Scale(m_damage.m_chop, DamageType.Chop, ref significant, ref most);
        m_damage.m_pickaxe = Scale(m_damage.m_pickaxe, DamageType.Pickaxe, ref significant, ref most);
        m_damage.m_fire = Scale(m_damage.m_fire, DamageType.Fire, ref significant, ref most);
        m_damage.m_frost = Scale(m_damage.m_frost, DamageType.Frost, ref significant, ref most);
        m_damage.m_lightning = Scale(m_damage.m_lightning, DamageType.Lightning, ref significant, ref most);
        m_damage.m_poison = Scale(m_damage.m_poison, DamageType.Poison, ref significant, ref most);
        m_damage.m_spirit = Scale(m_damage.m_spirit, DamageType.Spirit, ref significant, ref most);
    }

    // Armour takes a share of the physical damage: armour a leaves d * 60 / (60 + a).
    public void ApplyArmor(float armor)
    {
        // This fixed ratio is the stub's own rule. In the game, armour lower than half the damage
        // is subtracted from it, and larger armour leaves damage squared divided by four times the
        // armour. So one armour value gives different results here than in play.
        if (armor <= 0f) return;
        float k = 60f / (60f + armor);
        m_damage.m_damage *= k; m_damage.m_blunt *= k; m_damage.m_slash *= k; m_damage.m_pierce *= k;
    }
}
