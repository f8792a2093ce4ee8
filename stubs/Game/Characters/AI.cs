// Stand-in for the game's creature minds: BaseAI, MonsterAI (hunts its target and bites with its
// items), Tameable, Procreation.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_hearRange = 50f;
    public bool m_afraidOfFire;
    public bool m_avoidFire;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();

    [NonSerialized] public Character m_character;
    [NonSerialized] public Humanoid m_humanoid;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public bool m_alerted;
    [NonSerialized] public bool m_huntPlayer;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_humanoid = m_character as Humanoid;
        m_nview = GetComponent<ZNetView>();
    }

    public virtual void FixedUpdate()
    {
        if (!m_character || m_character.IsDead()) return;
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt) => true;

    public virtual Character GetTargetCreature() => null;

    public void SetAlerted(bool alert)
    {
        if (alert == m_alerted) return;
        m_alerted = alert;
        if (alert && m_alertedEffects != null) m_alertedEffects.Create(transform.position, transform.rotation);
    }

    public void SetHuntPlayer(bool hunt) { m_huntPlayer = hunt; }

    // Walks (or runs) straight toward the point; true once within `dist` of it.
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        // Unlike the game's MoveTo, which steers along its navmesh path search, this stub walks
        // straight at the point and takes no account of terrain or obstacles.
        Vector3 d = point - transform.position;
        d.y = 0f;
        if (d.magnitude <= dist)
        {
            StopMoving();
            return true;
        }
        m_character.SetMoveDir(d.normalized);
        m_character.SetRun(run);
        m_character.SetLookDir(d.normalized);
        return false;
    }

    public void StopMoving()
    {
        m_character.SetMoveDir(Vector3.zero);
    }

    public void LookAt(Vector3 point)
    {
        Vector3 d = point - m_character.transform.position;
        d.y = 0f;
        if (d.sqrMagnitude > 0.0001f) m_character.SetLookDir(d.normalized);
    }

    public bool IsLookingAt(Vector3 point, float maxAngle)
    {
        Vector3 d = point - transform.position;
        d.y = 0f;
        Vector3 f = transform.forward;
        f.y = 0f;
        return d.sqrMagnitude < 0.01f || Vector3.Angle(f, d) <= maxAngle;
    }

    // Players and their tamed creatures are on one side, the wild creatures on the other; plant
    // eaters pick no fights.
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        bool aFriend = a.IsPlayer() || a.IsTamed();
        bool bFriend = b.IsPlayer() || b.IsTamed();
        if (aFriend == bFriend) return false;
        Character wild = aFriend ? b : a;
        return wild.m_faction != Character.Faction.AnimalsVeg;
    }

    // The closest living enemy this creature can sense: within its view or hearing range, or any
    // player within the hunt range when it hunts players.
    public Character FindEnemy()
    {
        Character best = null;
        float bestD = float.MaxValue;
        float sense = Mathf.Max(m_viewRange, m_hearRange);
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            float range = m_huntPlayer && c.IsPlayer() ? Mathf.Max(sense, 200f) : sense;
            if (d > range || d >= bestD) continue;
            bestD = d;
            best = c;
        }
        return best;
    }
}

public partial class MonsterAI : BaseAI
{
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public float m_fleeIfLowHealth;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public bool m_despawnInDay;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public Tameable m_tamable;

    [NonSerialized] public Character m_targetCreature;
    [NonSerialized] public float m_updateTargetTimer;
    [NonSerialized] public float m_lastAttack = -1000f;

    public override Character GetTargetCreature() => m_targetCreature;

    // Keeps a target (a fresh one when the timer runs out or the old one fell), runs to it, and
    // bites with whichever of its items reaches, as often as that item allows.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (m_targetCreature && m_targetCreature.IsDead()) m_targetCreature = null;
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f || !m_targetCreature)
        {
            m_updateTargetTimer = m_targetCreature ? 2f : 0.5f;
            Character found = FindEnemy();
            if (found) m_targetCreature = found;
        }
        Character target = m_targetCreature;
        if (!target)
        {
            StopMoving();
            return true;
        }
        SetAlerted(true);
        if (!m_humanoid || m_humanoid.InAttack())
        {
            LookAt(target.transform.position);
            return true;
        }

        float dist = Vector3.Distance(Flat(transform.position), Flat(target.transform.position)) - target.GetRadius();
        ItemDrop.ItemData weapon = SelectWeapon(dist);
        if (weapon == null)
        {
            ItemDrop.ItemData longest = LongestWeapon();
            float reach = longest != null ? Reach(longest) : 2f;
            MoveTo(dt, target.transform.position, Mathf.Max(0.5f, reach * 0.8f), true);
            return true;
        }
        StopMoving();
        LookAt(target.transform.position);
        if (Time.time - m_lastAttack < weapon.m_shared.m_aiAttackInterval) return true;
        if (!IsLookingAt(target.transform.position, Mathf.Max(20f, weapon.m_shared.m_aiAttackMaxAngle))) return true;
        if (m_humanoid.GetCurrentWeapon() != weapon) m_humanoid.EquipItem(weapon, false);
        if (m_humanoid.StartAttack(target, false)) m_lastAttack = Time.time;
        return true;
    }

    private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

    // One of the weapons whose range holds the distance, taken at random.
    public ItemDrop.ItemData SelectWeapon(float dist)
    {
        var fit = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData i in m_humanoid.GetInventory().GetAllItems())
            if (i.IsWeapon() && i.m_shared.m_attack != null && dist <= Reach(i) && dist >= i.m_shared.m_aiAttackRangeMin) fit.Add(i);
        return fit.Count == 0 ? null : fit[UnityEngine.Random.Range(0, fit.Count)];
    }

    public ItemDrop.ItemData LongestWeapon()
    {
        ItemDrop.ItemData best = null;
        foreach (ItemDrop.ItemData i in m_humanoid.GetInventory().GetAllItems())
            if (i.IsWeapon() && i.m_shared.m_attack != null && (best == null || Reach(i) > Reach(best))) best = i;
        return best;
    }

    // How near the AI goes before it swings: its AI range, but never beyond what the swing reaches.
    public static float Reach(ItemDrop.ItemData weapon)
    {
        Attack a = weapon.m_shared.m_attack;
        return Mathf.Min(weapon.m_shared.m_aiAttackRange, a.m_attackRange + a.m_attackOffset + a.m_attackRayWidth);
    }
}

public partial class Tameable : MonoBehaviour
{
}

public partial class Procreation : MonoBehaviour
{
}

public partial class Pathfinding
{
    /// <summary>
    /// The game's enum lists more agent sizes than the two this stub has.
    /// </summary>
    public enum AgentType { Humanoid, TrollSize }
}
