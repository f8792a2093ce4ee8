using Jotunn.Managers;
using UnityEngine;

namespace Hati;

/// <summary>
/// The shadow wolf, shared by both pack styles. A harassing pack circles its target at a
/// ring and takes turns closing in to strike; a swarming pack leaves the hunt to the
/// vanilla AI.
///
/// Only the owner's copy of a wolf decides anything -- the others just show what it does.
/// </summary>
public class ShadowWolf : MonoBehaviour
{
    ZNetView _nview;
    Character _character;
    MonsterAI _ai;
    /// <summary>
    /// Seconds in a row without the master's instance on this machine; reset as soon as it is found
    /// again.
    /// </summary>
    float _orphan;
    bool _leaving;

    // Perimeter hunting: a loose circle, and wolves take turns stepping in to strike
    enum Mode { Circle, Strike, Retreat }
    Mode _mode;
    Character _target;
    float _angle, _sign = 1, _ringJitter;
    /// <summary>
    /// A _retreatAt of zero means no retreat is scheduled; SetMode clears it on every mode change.
    /// </summary>
    float _modeUntil, _cooldownUntil, _retreatAt;

    /// <summary>
    /// Every enabled wolf on this machine, owned or not. Copies on other machines return early in
    /// Update and keep their default Circle mode, so Strikers never counts them.
    /// </summary>
    internal static readonly System.Collections.Generic.List<ShadowWolf> All
        = new System.Collections.Generic.List<ShadowWolf>();
    void OnEnable() { All.Add(this); }
    void OnDisable() { All.Remove(this); }

    /// <summary>The damage multiplier this wolf was set up with.</summary>
    internal float DamageMult
    {
        get
        {
            // Without a valid ZDO the multiplier falls back to 1, the same value as when it was
            // never set.
            if (!_nview || !_nview.IsValid()) return 1f;
            return _nview.GetZDO().GetFloat(K.DamageMult, 1f);
        }
    }

    /// <summary>Whether this wolf's master burns.</summary>
    internal bool Fire
    {
        get { var master = Master; return master && master.Fire; }
    }

    internal HatiController Master
    {
        get
        {
            if (!_nview || !_nview.IsValid() || !ZNetScene.instance) return null;
            // Looked up by ZDOID on every access. Null while the master is not instantiated on
            // this machine.
            var go = ZNetScene.instance.FindInstance(_nview.GetZDO().GetZDOID("hati_master"));
            return go ? go.GetComponent<HatiController>() : null;
        }
    }

    void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _character = GetComponent<Character>();
        _ai = GetComponent<MonsterAI>();
        // Per-wolf randomness spreads the pack: start angle, circling direction, a ring offset of
        // up to 2 either way, and a first strike held back 1.5 to 4 s so the wolves don't all
        // close in together.
        _angle = Random.Range(0f, Mathf.PI * 2);
        _sign = Random.value < 0.5f ? -1 : 1;
        _ringJitter = Random.Range(-2f, 2f);
        _cooldownUntil = Time.time + Random.Range(1.5f, 4f);

        // Cap the run speed at the configured pack pace
        float rs = Cfg.PackRunSpeed.Value;
        // This only ever lowers the speed. A zero or negative setting leaves the prefab speed as
        // it is.
        if (rs > 0 && _character && _character.m_runSpeed > rs) _character.m_runSpeed = rs;
    }

    /// <summary>Sets up a freshly spawned wolf on its owner's machine: its master, its
    /// damage and its health, and sends it hunting.</summary>
    internal void InitOwner(ZDOID master, float hp, float dmg)
    {
        if (!_nview || !_nview.IsValid()) return;
        var zdo = _nview.GetZDO();
        // Stored on the ZDO so every copy of the wolf, and any later owner, reads the same master
        // and damage.
        zdo.Set("hati_master", master);
        zdo.Set(K.DamageMult, dmg);

        // Base, max and current health are all set to hp, so the wolf spawns at full health.
        _character.m_health = hp;
        _character.SetMaxHealth(hp);
        _character.SetHealth(hp);
        _ai.SetHuntPlayer(true);
        _ai.SetAlerted(true);
    }

    /// <summary>Fired the moment a wolf starts an attack swing -- not when it lands.</summary>
    internal void OnAttackStarted()
    {
        // Only the first swing of a strike sets the timer. Later swings see _retreatAt > 0 and
        // don't push the retreat back.
        if (_mode == Mode.Strike && _retreatAt <= 0f) _retreatAt = Time.time + 0.8f;
    }

    void Update()
    {
        if (_leaving || !_nview || !_nview.IsValid() || !_nview.IsOwner()) return;
        if (_character.IsDead()) return;

        var go = ZNetScene.instance.FindInstance(_nview.GetZDO().GetZDOID("hati_master"));
        if (!go)
        {
            // Up to 2 s without a master instance is tolerated before the wolf vanishes.
            _orphan += Time.deltaTime;
            if (_orphan > 2f) { Vanish(); return; }
        }
        else
        {
            _orphan = 0;
            var c = go.GetComponent<HatiController>();
            // By day a wolf lives only while its master is active, unless the master
            // was forced; a spectral master takes its wolves with it
            bool forced = c && c.Zdo != null && c.Zdo.GetBool(K.Forced);
            // A missing controller counts as inactive here. At night this check is skipped, so the
            // wolf stays while its master's instance exists.
            if (!Clock.IsNight && !forced) { if (!c || !c.Active) { Vanish(); return; } }
            if (c && c.Spectral) { Vanish(); return; }
        }

        // A swarm hunts with the vanilla AI (held at the perimeter when bases are
        // protected); any other pack style harasses around its master.
        if (Cfg.PackMode.Value == PackStyle.Swarm)
        {
            if (Cfg.BaseBehaviour.Value == BaseMode.Perimeter) Perimeter.ApplyPack(_character, _ai);
            else AiControl.Set(_ai, true);
        }
        else Harass(go ? go.transform.position : transform.position, Time.deltaTime);
    }

    /// <summary>The harass hunt. Up to a configured number of wolves close in and bite,
    /// the rest hold a ring around the target and wait their turn.</summary>
    void Harass(Vector3 anchor, float dt)
    {
        Vector3 pos = transform.position;
        float leash = Cfg.PackLeash.Value;
        // Past the leash the wolf ignores targets and runs back toward the anchor. With no master
        // found, the anchor is the wolf's own position.
        if (Geo.FlatDistance(pos, anchor) > leash)
        {
            SetMode(Mode.Circle);
            AiControl.Set(_ai, false);
            _ai.MoveTo(dt, anchor, 6f, true);
            return;
        }

        // Targets are sought around the anchor, not around the wolf, out to 10 beyond the leash.
        _target = PickTarget(anchor, leash + 10f);
        if (!_target)
        {
            SetMode(Mode.Circle);
            // No one to hunt: hold the perimeter, or loiter near the anchor
            if (Cfg.BaseBehaviour.Value == BaseMode.Perimeter) Perimeter.ApplyPack(_character, _ai);
            else { AiControl.Set(_ai, false); _ai.MoveTo(dt, anchor, 8f, false); }
            return;
        }

        Vector3 tp = _target.transform.position;
        // With the jitter, a ring of 8 gives 6 to 10. It never goes below 5.
        float ring = Mathf.Max(5f, Cfg.PackRing.Value + _ringJitter);

        switch (_mode)
        {
            case Mode.Circle:
                // At 0.28 rad/s a full lap takes about 22 s.
                _angle += _sign * 0.28f * dt;
                Vector3 spot = tp + new Vector3(Mathf.Cos(_angle), 0f, Mathf.Sin(_angle)) * ring;
                AiControl.Set(_ai, false);
                float sd = Geo.FlatDistance(pos, spot);
                // Within 2 m of its spot the wolf stands and faces the target. It runs only when
                // more than 7 m off.
                if (sd > 2f) _ai.MoveTo(dt, spot, 1.5f, sd > 7f);
                else { _ai.StopMoving(); _ai.LookAt(tp + Vector3.up); }

                // The count is taken before this wolf switches, so at most PackStrikers wolves on
                // this machine strike one target. A setting of 0 means none ever strike.
                if (Time.time >= _cooldownUntil && Strikers(_target) < Cfg.PackStrikers.Value)
                {
                    SetMode(Mode.Strike);
                    _modeUntil = Time.time + 6f;   // lets go of it if the strike fizzles
                }
                break;

            case Mode.Strike:
                AiControl.Set(_ai, true);          // the vanilla AI does the biting
                _ai.SetAlerted(true);
                _ai.m_targetCreature = _target;
                // The strike ends at the 6 s timeout, or 0.8 s after the first swing started.
                if (Time.time >= _modeUntil || (_retreatAt > 0f && Time.time >= _retreatAt))
                {
                    SetMode(Mode.Retreat);
                    _modeUntil = Time.time + 2.5f;
                    // The cooldown is at least 1 s and varies by 30% either way, so 10 gives 7 to
                    // 13 s.
                    float cd = Mathf.Max(1f, Cfg.PackCooldown.Value);
                    _cooldownUntil = Time.time + cd * Random.Range(0.7f, 1.3f);
                }
                break;

            case Mode.Retreat:
                // Back off, then rejoin the ring on whatever side we ended up
                Vector3 away = Geo.Flat(pos - tp);
                // When standing on the target there is no usable direction, so the wolf backs off
                // along its own facing.
                away = away.sqrMagnitude > 0.01f ? away.normalized : transform.forward;
                AiControl.Set(_ai, false);
                // Aims just outside the ring, at 1.1 times its radius.
                _ai.MoveTo(dt, tp + away * ring * 1.1f, 1.5f, true);
                if (Time.time >= _modeUntil)
                {
                    // Atan2(z, x) matches the (cos, 0, sin) layout in Circle. Circling resumes
                    // from where the wolf stands instead of cutting back across.
                    _angle = Mathf.Atan2(pos.z - tp.z, pos.x - tp.x);
                    SetMode(Mode.Circle);
                }
                break;
        }
    }

    void SetMode(Mode m)
    {
        // Re-entering the current mode is a no-op, so a scheduled retreat is not cleared
        // mid-strike.
        if (_mode == m) return;
        _mode = m;
        _retreatAt = 0f;
    }

    // How many wolves on this machine are striking the given target
    static int Strikers(Character target)
    {
        int n = 0;
        foreach (var w in All)
            if (w && w._mode == Mode.Strike && w._target == target) n++;
        return n;
    }

    /// <summary>
    /// The living player closest to the anchor within range. With the perimeter base
    /// behaviour, players inside a base are skipped.
    /// </summary>
    static Character PickTarget(Vector3 anchor, float range)
    {
        Player best = null;
        // Only players strictly closer than range count. Returns null when there is none.
        float bestD = range;
        bool skipBase = Cfg.BaseBehaviour.Value == BaseMode.Perimeter;

        foreach (var p in Player.GetAllPlayers())
        {
            if (!p || p.IsDead()) continue;
            if (skipBase && Geo.InBase(p.transform.position)) continue;
            float d = Geo.FlatDistance(p.transform.position, anchor);
            if (d < bestD) { bestD = d; best = p; }
        }
        return best;
    }

    void Vanish()
    {
        // Set first so Update does nothing more before the destroy takes effect.
        _leaving = true;
        HatiFx.SendFx(1, transform.position, 1.2f);
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>
/// Keeps the wolves out of bases. A wolf whose target is inside a base turns to the
/// closest player outside; with no one outside it backs off the base, stalks toward it
/// from afar, or walks along its edge.
/// </summary>
internal static class Perimeter
{
    /// <summary>With livestock hunting on and no player outside a base nearby, a wolf goes
    /// for the closest tamed creature; otherwise the perimeter applies.</summary>
    public static void ApplyPack(Character self, MonsterAI ai)
    {
        Vector3 pos = self.transform.position;

        // While no player is out in the open nearby, go for the closest tamed creature
        if (Cfg.PackHuntsLivestock.Value && !AnyoneOutside(pos, 150f))
        {
            Character tame = null;
            float bestDist = Cfg.LivestockRange.Value;
            foreach (var c in Character.GetAllCharacters())
            {
                // Any tamed creature counts, inside a base or not.
                if (!c || c.IsDead() || !c.IsTamed()) continue;
                float dist = Vector3.Distance(c.transform.position, pos);
                if (dist < bestDist) { bestDist = dist; tame = c; }
            }
            if (tame)
            {
                Enable(ai, true);
                ai.m_targetCreature = tame;
                return;
            }
        }

        Apply(self, ai);
    }

    static bool AnyoneOutside(Vector3 pos, float range)
    {
        foreach (var p in Player.GetAllPlayers())
        {
            if (!p || p.IsDead()) continue;
            if (Vector3.Distance(p.transform.position, pos) >= range) continue;
            if (!Geo.InBase(p.transform.position)) return true;
        }
        return false;
    }

    public static void Apply(Character self, MonsterAI ai)
    {
        Vector3 pos = self.transform.position;

        Character target = ai.m_targetCreature;
        // A living current target is kept. Otherwise the closest player within 150 is used.
        if (!target || target.IsDead())
        {
            target = HatiController.ClosestPlayer(pos, 150f, out _);
        }
        // With no player around, the wolf goes back to the vanilla AI.
        if (!target) { Enable(ai, true); return; }

        // The wolf's player is reachable -- hunt them normally
        if (!Geo.InBase(target.transform.position))
        {
            // Too close to a base: back away from the target instead
            if (Geo.InBase(pos, 2f)) Steer(self, ai, Away(pos, target.transform.position));
            else Enable(ai, true);
            return;
        }

        // The target is inside a base: switch to the closest player who is outside one
        Player outside = null;
        // The best distance so far, starting at a 150 cap.
        float bestDist = 150f;
        foreach (var p in Player.GetAllPlayers())
        {
            if (!p || p.IsDead() || Geo.InBase(p.transform.position)) continue;
            float d = Vector3.Distance(p.transform.position, pos);
            if (d < bestDist) { bestDist = d; outside = p; }
        }
        if (outside)
        {
            ai.m_targetCreature = outside;
            // Still backs away from the original, base-bound target, not from the new one.
            if (Geo.InBase(pos, 2f)) Steer(self, ai, Away(pos, target.transform.position));
            else Enable(ai, true);
            return;
        }

        Vector3 delta = Geo.Flat(target.transform.position - pos);
        float dist = delta.magnitude;
        // Standing on the target gives no direction, so a fixed one is used.
        Vector3 toward = dist > 0.01f ? delta / dist : Vector3.forward;

        Vector3 dir;
        if (Geo.InBase(pos, 6f)) dir = -toward;                  // over the line: back out
        else if (dist > 55f) dir = toward;                        // long stalk over open ground
        else
        {
            // Close to the base: walk along its edge, half the wolves each way
            dir = Vector3.Cross(Vector3.up, toward) * (self.GetInstanceID() % 2 == 0 ? 1 : -1);
        }
        Steer(self, ai, dir);
    }

    static Vector3 Away(Vector3 pos, Vector3 from)
    {
        Vector3 d = Geo.Flat(pos - from);
        // Standing on the point gives no direction, so a fixed one is used.
        return d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward;
    }

    static void Steer(Character self, MonsterAI ai, Vector3 dir)
    {
        // The AI is turned off first so its update can't overwrite the steering. The wolf walks
        // rather than runs.
        Enable(ai, false);
        self.SetMoveDir(dir);
        self.SetRun(false);
        self.SetLookDir(dir);
    }

    /// <summary>Holding a wolf off: its own AI update is skipped outright, so nothing
    /// about its hunt runs at all while we steer it.</summary>
    static void Enable(MonsterAI ai, bool on)
    {
        AiControl.Set(ai, on);
    }
}

/// <summary>Lets us turn another Character's MonsterAI off without fighting it.</summary>
internal static class AiControl
{
    internal static void Set(MonsterAI ai, bool on)
    {
        if (!ai) return;
        // enabled is written only when it changes.
        if (ai.enabled != on) ai.enabled = on;
        // The set mirrors the on/off state. It is what the UpdateAI prefix checks. Wolves destroyed
        // while held off leave it when it takes in a new one, so it grows no further.
        if (on) Suppressed.Remove(ai);
        else if (Suppressed.Add(ai)) Suppressed.RemoveWhere(a => !a);
    }

    internal static readonly System.Collections.Generic.HashSet<MonsterAI> Suppressed
        = new System.Collections.Generic.HashSet<MonsterAI>();
}

/// <summary>
/// Skips MonsterAI.UpdateAI for every AI that is being steered from outside.
/// </summary>
[HarmonyLib.HarmonyPatch]
static class MonsterAIUpdatePatch
{
    static System.Reflection.MethodBase TargetMethod()
        => HarmonyLib.AccessTools.Method(typeof(MonsterAI), "UpdateAI");

    /// <summary>
    /// If UpdateAI can't be found the patch is skipped rather than failing.
    /// </summary>
    static bool Prepare() => TargetMethod() != null;

    static bool Prefix(MonsterAI __instance, ref bool __result)
    {
        // Suppressed: skip the update and report it as handled
        if (!AiControl.Suppressed.Contains(__instance)) return true;
        // Reports the update as handled to the caller.
        __result = true;
        return false;
    }
}

/// <summary>
/// Reacts the moment a humanoid starts an attack, not when it lands: Hati flares and
/// tells its combat about the bite, and a shadow wolf starts its retreat timer.
/// </summary>
[HarmonyLib.HarmonyPatch]
static class AttackFlarePatch
{
    static System.Reflection.MethodBase TargetMethod()
        => HarmonyLib.AccessTools.Method(typeof(Humanoid), "StartAttack");

    static bool Prepare() => TargetMethod() != null;

    static void Postfix(Humanoid __instance, bool __result)
    {
        // Only attacks that actually started count.
        if (!__result) return;

        var ctrl = __instance.GetComponent<HatiController>();
        // A controller and a wolf are handled independently, so an object with both gets both
        // reactions.
        if (ctrl) { ctrl.Flare(); if (ctrl.Combat) ctrl.Combat.OnBite(); }

        var wolf = __instance.GetComponent<ShadowWolf>();
        if (wolf) wolf.OnAttackStarted();
    }
}
