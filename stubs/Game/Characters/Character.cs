// Stand-in for the game's Character: health, damage with resistances, death and drops, status
// effects, movement on the ground.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, MountainMonsters, Boss }

    public static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f;
    public float m_speed = 4f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 6f;
    public float m_swimSpeed = 2f;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public GameObject m_visual;
    public Transform m_head;
    public float m_swimDepth = 1.4f;

    [NonSerialized] public Action m_onDeath;
    [NonSerialized] public Action<float, Character> m_onDamaged;
    [NonSerialized] public HitData m_lastHit;
    [NonSerialized] public Rigidbody m_body;
    [NonSerialized] public CapsuleCollider m_collider;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public ZSyncAnimation m_zanim;
    [NonSerialized] public Animator m_animator;
    [NonSerialized] public CharacterAnimEvent m_animEvent;
    [NonSerialized] public SEMan m_seman;
    [NonSerialized] public Vector3 m_moveDir;
    [NonSerialized] public Vector3 m_lookDir = Vector3.forward;
    [NonSerialized] public bool m_run;
    [NonSerialized] public float m_maxAirAltitude;
    [NonSerialized] public bool m_tamed;
    [NonSerialized] public bool m_blocking;

    [NonSerialized] public float m_maxHealth;
    [NonSerialized] public float m_currentHealth;
    [NonSerialized] public bool m_dead;
    [NonSerialized] public Vector3 m_currentVel;
    [NonSerialized] public float m_fallSpeed;
    [NonSerialized] public bool m_groundContact = true;
    [NonSerialized] public bool m_swimming;
    [NonSerialized] public float m_staggerDamage;
    [NonSerialized] public float m_staggerTimer;
    private bool m_healthSet;

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>(true);
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>(true);
        if (!m_visual && m_animator) m_visual = m_animator.gameObject;
        if (!m_head) m_head = FindChild(transform, "Head");
        m_seman = new SEMan(this);
        m_lookDir = transform.forward;
        m_maxAirAltitude = transform.position.y;
    }

    public virtual void Start()
    {
        // The prefab's base health is read once the spawner had its say.
        if (!m_healthSet) { m_maxHealth = m_health; m_currentHealth = m_health; m_healthSet = true; }
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public virtual void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (IsDead()) return;
        m_seman.Update(dt);
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetMaxHealth() * 0.2f * dt);
        UpdateMotion(dt);
    }

    // Moves the body along the wanted direction at the gait's speed and turns it toward the look
    // direction. A rigidbody is given the speed and left to the physics step (gravity, ground);
    // without one (or a kinematic one) the character falls back to the ground itself. In deep
    // water it floats at its swim depth.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion(float dt)
    {
        Vector3 dir = m_moveDir;
        dir.y = 0f;
        if (dir.sqrMagnitude > 1f) dir.Normalize();
        float baseSpeed = m_swimming ? m_swimSpeed : m_run ? m_runSpeed : m_walkSpeed;
        float speed = baseSpeed;
        m_seman.ModifySpeed(baseSpeed, ref speed);
        if (IsStaggering()) speed = 0f;
        Vector3 vel = dir * speed;

        Vector3 pos = m_body ? m_body.position : transform.position;
        float ground = GroundHeight(pos);
        float water = LiquidLevel();
        m_swimming = water - ground > m_swimDepth;
        float floor = m_swimming ? water - m_swimDepth : ground;
        bool physics = m_body && !m_body.isKinematic;
        if (physics)
        {
            Vector3 v = m_body.linearVelocity;
            v = new Vector3(vel.x, v.y, vel.z);
            if (m_swimming && pos.y <= floor)
            {
                pos.y = floor;
                m_body.position = pos;
                v.y = 0f;
            }
            m_body.linearVelocity = v;
            m_currentVel = v;
        }
        else
        {
            pos += vel * dt;
            ground = GroundHeight(pos);
            floor = m_swimming ? water - m_swimDepth : ground;
            if (pos.y > floor + 0.05f)
            {
                m_fallSpeed += 9.81f * dt;
                pos.y = Mathf.Max(floor, pos.y - m_fallSpeed * dt);
            }
            else
            {
                pos.y = floor;
                m_fallSpeed = 0f;
            }
            m_currentVel = vel + Vector3.down * m_fallSpeed;
        }
        m_groundContact = !m_swimming && pos.y <= floor + 0.05f;
        m_maxAirAltitude = m_groundContact || m_swimming ? pos.y : Mathf.Max(m_maxAirAltitude, pos.y);

        Quaternion rot = transform.rotation;
        Vector3 look = m_lookDir;
        look.y = 0f;
        if (look.sqrMagnitude > 0.0001f)
        {
            float turn = m_run ? m_runTurnSpeed : m_turnSpeed;
            rot = Quaternion.RotateTowards(rot, Quaternion.LookRotation(look.normalized), turn * dt);
        }
        if (physics) transform.rotation = rot;
        else transform.SetPositionAndRotation(pos, rot);
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().SetPosition(transform.position);
            m_nview.GetZDO().SetRotation(rot);
        }
    }

    private static Transform FindChild(Transform t, string name)
    {
        foreach (Transform c in t)
        {
            if (c.name == name) return c;
            Transform f = FindChild(c, name);
            if (f) return f;
        }
        return null;
    }

    public static float GroundHeight(Vector3 p)
    {
        return ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(p) : Physics.GroundHeight(p.x, p.z);
    }

    // Health ----------------------------------------------------------------------------------

    public float GetHealth() { EnsureHealth(); return m_currentHealth; }
    /// <summary>
    /// The game's Character keeps current health in the object's ZDO, so it is shared over the
    /// network. In this stub it lives only in local fields, filled from m_health on first use, so
    /// other peers never see it.
    /// </summary>
    public void SetHealth(float health) { EnsureHealth(); m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth()); }
    public float GetMaxHealth() { EnsureHealth(); return m_maxHealth; }
    public void SetMaxHealth(float health)
    {
        EnsureHealth();
        m_maxHealth = health;
        if (m_currentHealth > health) m_currentHealth = health;
    }
    public float GetHealthPercentage() { float max = GetMaxHealth(); return max > 0f ? GetHealth() / max : 0f; }

    private void EnsureHealth()
    {
        if (m_healthSet) return;
        m_healthSet = true;
        m_maxHealth = m_health;
        m_currentHealth = m_health;
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        float before = GetHealth();
        SetHealth(before + hp);
        if (showText) ShowText("Heal", "+" + (GetHealth() - before).ToString("0.#", CultureInfo.InvariantCulture));
    }

    public bool IsDead() => m_dead;

    // Damage ----------------------------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (!this || hit == null) return;
        // The game's Character sends damage through its network view as a routed RPC, so only the
        // owner applies it. This stub instead calls RPC_Damage at once on the local instance, with
        // sender 0, whoever owns the object.
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        if (hit.m_dodgeable && IsDodgeInvincible()) return;
        Character attacker = hit.GetAttacker();
        if (attacker && attacker != this && attacker.IsPlayer() && IsPlayer()) return;
        m_lastHit = hit;
        hit.ApplyResistance(GetDamageModifiers(null), out HitData.DamageModifier mod);
        ApplyArmor(hit);
        if (hit.m_blockable && IsBlocking()) hit.m_damage.Modify(0.5f);
        ApplyDamage(hit, true, true, mod);
        if (IsDead()) return;
        if (hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true);
        m_staggerDamage += hit.GetTotalDamage() * hit.m_staggerMultiplier;
        if (m_staggerDamage > GetMaxHealth() * 0.4f) { m_staggerDamage = 0f; m_staggerTimer = 1f; }
        if (hit.m_pushForce > 0f)
        {
            Vector3 push = hit.m_dir;
            push.y = 0f;
            float mass = m_body ? Mathf.Max(1f, m_body.mass) : 1f;
            Vector3 to = transform.position + push.normalized * Mathf.Min(1.5f, hit.m_pushForce / (mass * 30f));
            to.y = Mathf.Max(to.y, GroundHeight(to));
            transform.position = to;
            if (m_body) m_body.position = to;
        }
    }

    public virtual void ApplyArmor(HitData hit) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        SetHealth(GetHealth() - total);
        if (triggerEffects && m_hitEffects != null) m_hitEffects.Create(hit.m_point, Quaternion.identity);
        if (showDamageText) ShowText("Damage", "-" + total.ToString("0.#", CultureInfo.InvariantCulture) + (mod != HitData.DamageModifier.Normal ? " (" + mod + ")" : ""), hit.GetAttacker());
        m_onDamaged?.Invoke(total, hit.GetAttacker());
        if (GetHealth() <= 0f) OnDeath();
    }

    // The number that floats over a character near the local player, or one he hit.
    public void ShowText(string kind, string text, Character other = null)
    {
        Player me = Player.m_localPlayer;
        if (!me || (this != me && other != me && Vector3.Distance(me.transform.position, transform.position) > 30f)) return;
        string who = this is Player p ? p.GetPlayerName()
            : string.IsNullOrEmpty(m_name) ? ItemDrop.GetPrefabName(name) : Localization.instance.Localize(m_name);
        // The game shows damage and heal numbers as floating text in the world. This stub writes
        // one line through HostOutput instead: the name, the text, and current/max health. For
        // example, "Boar -12.5 (Weak) (8/20)".
        HostOutput.Show(kind, who + " " + text + " (" + GetHealth().ToString("0") + "/" + GetMaxHealth().ToString("0") + ")");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        // The game's death handling also sets m_defeatSetGlobalKey as a global key when that key
        // is not empty. This stub never reads that field, so killing a boss sets no key here.
        if (m_dead) return;
        m_dead = true;
        m_currentHealth = 0f;
        if (m_deathEffects != null) m_deathEffects.Create(transform.position, transform.rotation, transform);
        m_onDeath?.Invoke();
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop) drop.OnDeath();
        if (ZNetScene.instance && m_nview && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public virtual HitData.DamageModifiers GetDamageModifiers(Transform hitPart = null)
    {
        HitData.DamageModifiers mods = m_damageModifiers;
        m_seman.ModifyDamageMods(ref mods);
        return mods;
    }

    public virtual bool IsDodgeInvincible() => false;

    // State -----------------------------------------------------------------------------------

    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public virtual bool IsTeleporting() => false;
    public bool IsStaggering() => m_staggerTimer > 0f;
    public virtual bool InAttack() => false;
    public bool IsBlocking() => m_blocking;
    public bool IsOnGround() => m_groundContact;
    public bool IsSwimming() => m_swimming;
    public float LiquidLevel() => ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : -10000f;
    public bool InLiquidSwimDepth() => LiquidLevel() - transform.position.y >= m_swimDepth - 0.05f;
    public bool IsOwner() => m_nview && m_nview.IsOwner();
    public Vector3 GetHeadPoint() => m_head ? m_head.position : transform.position + Vector3.up * GetHeight();
    public SEMan GetSEMan() => m_seman;
    public Vector3 GetVelocity() => m_currentVel;
    public Vector3 GetLookDir() => m_lookDir;
    public float GetRadius() => m_collider ? m_collider.radius * transform.lossyScale.x : 0.5f;
    public float GetHeight() => m_collider ? m_collider.height * transform.lossyScale.y : 1.8f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (GetHeight() * 0.5f);

    public ZDOID GetZDOID()
    {
        return m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetRun(bool run) { m_run = run; }
    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude <= 0.0001f) return;
        m_lookDir = dir.normalized;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}
