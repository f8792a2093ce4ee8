/*
 * Runs timed ring-shaped fire zones and the damage they deal. Spawn lowers a zone to the ground,
 * stores it and broadcasts its shape so that each peer builds an effect in RPC_Field. Tick drops
 * expired zones and pulses the others, hitting living players inside a ring through TrueHit.
 * TrueHit routes frost and fire to the peer that owns that player's ZDO, where RPC_TrueHit applies
 * them after resistances.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace Hati;

internal static class HatiFields
{
    private sealed class Field
    {
        public Vector3 Pos;
        public float RIn, ROut;   // Couronne : dégâts dans l'anneau [RIn, ROut]
        public float Until, Next;
        public float Damage;      // dégâts de feu par impulsion (RPC)
        public Character Attacker;
    }
    /// <summary>
    /// Zones exist only in the list of the process that spawned them, so peers that only receive
    /// the broadcast draw the effect but never deal its damage.
    /// </summary>
    private static readonly List<Field> _fields = new();

    internal const int Burning = 0, Ring = 1, Lava = 2;

    /// <summary>
    /// Lowers pos by 3 but never below the ground: y 50 over ground 48 gives 48, and over ground 45
    /// gives 47. The first pulse comes 0.35 s after spawning, and later ones every 0.5 s.
    /// </summary>
    internal static void Spawn(Character attacker, int kind, Vector3 pos,
        float rIn, float rOut, float seconds, float damagePerTick)
    {
        // Au sol (l'eau annule la zone : pas de feu sur l'eau)
        if (ZoneSystem.instance)
            pos.y = Mathf.Max(pos.y - 3f, ZoneSystem.instance.GetGroundHeight(pos));
        // A zone that ends up below water level minus 0.3 is discarded before it is stored or
        // broadcast.
        if (ZoneSystem.instance && pos.y < ZoneSystem.instance.m_waterLevel - 0.3f) return;
        _fields.Add(new Field
        {
            Pos = pos, RIn = rIn, ROut = rOut, Until = Time.time + seconds,
            Next = Time.time + 0.35f, Damage = damagePerTick, Attacker = attacker
        });
        // FX pour tous
        var pkg = new ZPackage();
        pkg.Write(kind); pkg.Write(pos); pkg.Write(rIn); pkg.Write(rOut); pkg.Write(seconds);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc.Field, pkg);
    }

    /// <summary>Cadence des zones de feu persistantes (Burning + Couronne).</summary>
    internal static void Tick()
    {
        if (_fields.Count == 0) return;
        float now = Time.time;
        // Walks the list backwards so that RemoveAt does not skip the next zone.
        for (int i = _fields.Count - 1; i >= 0; i--)
        {
            var f = _fields[i];
            if (now > f.Until) { _fields.RemoveAt(i); continue; }
            if (now < f.Next) continue;
            f.Next = now + 0.5f;
            foreach (var p in Player.GetAllPlayers())
            {
                if (!p || p.IsDead()) continue;
                Vector3 d = p.transform.position - f.Pos;
                float dist = Geo.Flat(d).magnitude;
                // A player is hit when the flat distance lies within [RIn, ROut] and the height
                // gap is at most 3. For example, a ring from 4 to 8 hits a player 6 away but not
                // one 3 away.
                if (dist > f.ROut || dist < f.RIn || Mathf.Abs(d.y) > 3f) continue;
                TrueHit(p, 0f, f.Damage);
            }
        }
    }

    internal static void Clear() => _fields.Clear();

    /// <summary>
    /// Dégâts de gel/feu envoyés au propriétaire du joueur, qui applique
    /// ses résistances puis ApplyDamage().
    /// </summary>
    internal static void TrueHit(Player p, float frost, float fire)
    {
        if (!p || p.IsDead() || (frost <= 0f && fire <= 0f)) return;
        // Routé vers le propriétaire ZDO
        var zn = p.GetComponent<ZNetView>();
        long owner = zn && zn.GetZDO() != null ? zn.GetZDO().GetOwner() : 0L;
        if (owner == 0L) return;
        var pkg = new ZPackage();
        pkg.Write(frost);
        pkg.Write(fire);
        ZRoutedRpc.instance.InvokeRoutedRPC(owner, Rpc.TrueHit, pkg);
    }

    internal static void RPC_TrueHit(long sender, ZPackage pkg)
    {
        float frost = pkg.ReadSingle();
        float fire = pkg.ReadSingle();
        // Damage always lands on this peer's local player, so it depends on the sender having
        // routed the RPC to the owner of the intended player.
        Player p = Player.m_localPlayer;
        if (!p || p.IsDead()) return;
        var hit = new HitData();
        hit.m_damage.m_frost = frost;
        hit.m_damage.m_fire = fire;
        hit.m_point = p.GetCenterPoint();
        hit.m_dir = Vector3.up;
        hit.ApplyResistance(p.GetDamageModifiers(null), out var mod);
        p.ApplyDamage(hit, showDamageText: true, triggerEffects: false, mod);
    }

    internal static void RPC_Field(long sender, ZPackage pkg)
    {
        int kind = pkg.ReadInt();
        Vector3 pos = pkg.ReadVector3();
        float rIn = pkg.ReadSingle(), rOut = pkg.ReadSingle(), seconds = pkg.ReadSingle();
        Player lp = Player.m_localPlayer;
        // Peers farther than 160 from the zone skip its effect. A kind other than Ring or Lava is
        // drawn as burning ground.
        if (!lp || Vector3.Distance(lp.transform.position, pos) > 160f) return;
        var go = new GameObject(kind == Lava ? "Hati_LavaCracks"
                              : kind == Ring ? "Hati_FireRing" : "Hati_BurningGround");
        go.transform.position = pos;
        var fx = go.AddComponent<FireFieldFx>();
        fx.Init(kind, rIn, rOut, seconds);
    }
}
