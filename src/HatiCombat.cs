/*
 * Runs the special-move state machine for a large wolf. Think tracks distance, facing and how long
 * players stay close, and starts a move through Begin when that move's time in _ready has passed
 * and its condition holds. Begin disables the AI, sets the move's next ready time and sends an
 * RPC, so every peer shows the warning in RPC_Move. Tick then advances the move through _t and
 * _stage, moves the body by script where needed and deals damage with AreaHit or BreathHit. End
 * hands control back to the AI and leaves the wolf alerted.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hati
{
    // Hati's special attacks. Cooldowns and odds decide when each move starts; every move is
    // broadcast to all clients, which show its warning ring and sound locally.
    public class HatiCombat : MonoBehaviour
    {
        /// <summary>
        /// Times in seconds. Each Wind value is the wait before the move acts and is also sent to
        /// clients as the warning length. Breath deals a tick every BreathTick during BreathTime,
        /// which gives about seven ticks (0.6, 0.95 … 2.7 s), depending on frame timing.
        /// </summary>
        internal const float PounceWind = 0.8f, BreathWind = 0.6f, BreathTime = 2.4f, BreathTick = 0.35f;
        /// <summary>
        /// SweepSpin is how long the turn lasts, DashTime is the whole dash, and StepVanish is the
        /// wait before the shadow step teleports.
        /// </summary>
        internal const float SweepWind = 0.55f, SweepSpin = 0.5f, StompWind = 0.75f, DashTime = 0.55f, StepVanish = 0.25f;

        private ZNetView _nview;
        private Character _character;
        private MonsterAI _ai;
        private HatiController _hc;
        private HatiLook _look;

        /// <summary>
        /// Maps each move to the Time.time at which it may next start. A move with no entry counts
        /// as ready.
        /// </summary>
        private readonly Dictionary<Move, float> _ready = new Dictionary<Move, float>();
        private Move _move = Move.None;
        private int _stage;
        /// <summary>
        /// _t counts seconds since the move or its current stage began. _arc is the peak height
        /// during a pounce and the signed turn angle during a sweep.
        /// </summary>
        private float _t, _flight, _arc, _nextTick, _startYaw, _spinSign;
        private bool _hitDone;
        private Player _target;
        private Vector3 _from, _to;
        private int _bites;
        /// <summary>
        /// Fight-tracking timers that Think builds up while a condition holds and lets decay
        /// afterward.
        /// </summary>
        private float _meleeTime, _behindTime, _underTime, _sinceBite;
        private bool _scripted;
        /// <summary>
        /// While _scripted is set, FixedUpdate pins the rigidbody to these values.
        /// </summary>
        private Vector3 _scriptPos, _scriptVel;
        private int _breathTicks;

        internal bool Busy => _move != Move.None;

        /// <summary>
        /// Size factor for ranges. A scale of 4.5 gives 1 and a scale of 9 gives 2, which doubles
        /// every Sf-based radius. It never drops below 0.3.
        /// </summary>
        private float Sf => Mathf.Max(0.3f, transform.lossyScale.x / 4.5f);
        /// <summary>
        /// Eclipse scales every cooldown by 0.75, and Mana by 0.85. With both, the factor is
        /// 0.75 × 0.85 ≈ 0.64.
        /// </summary>
        private float CooldownMult => (_hc && _hc.Eclipse ? 0.75f : 1f) * (_hc && _hc.Mana ? 0.85f : 1f);
        /// <summary>
        /// Base damage that every share is multiplied by. It is 50 when there is no controller.
        /// </summary>
        private float Bite => _hc ? _hc.DamageMult * HatiController.BaseBite : 50f;
        private bool Fire => _hc && _hc.Fire;
        private float FieldSeconds => Cfg.FireFieldSeconds.Value;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            _hc = GetComponent<HatiController>();
            _look = GetComponent<HatiLook>();
            // The RPC is registered only when a ZDO exists. Without it, Broadcast sends nothing
            // and no warnings appear.
            if (_nview && _nview.GetZDO() != null)
                _nview.Register<int, Vector3, float>("Hati_Move", RPC_Move);
            OnHuntStart();
        }

        // Each hunt starts with a fixed delay before every move.
        internal void OnHuntStart()
        {
            float now = Time.time;
            _ready[Move.Pounce] = now + 6f;
            _ready[Move.Breath] = now + 8f;
            _ready[Move.Sweep] = now + 3f;
            _ready[Move.Stomp] = now + 3f;
            _ready[Move.Dash] = now + 4f;
            _ready[Move.ShadowStep] = now + 15f;
        }

        internal void OnBite() { _bites++; _sinceBite = 0f; }

        internal void Cancel() { if (Busy) End(); }

        // Tracks how the fight goes and starts a move when one fits.
        internal void Think(Player target)
        {
            // Does nothing when the moveset is turned off or the target is missing or dead.
            if (!Cfg.Moveset.Value || !target || target.IsDead()) return;
            _target = target;
            float dt = Time.deltaTime, size = transform.lossyScale.x;
            Vector3 pos = transform.position;
            Vector3 to = Geo.Flat(target.transform.position - pos);
            float d = to.magnitude;

            // These thresholds use the raw scale, not Sf. At scale 4.5, "under" is 3.375 m and
            // "flank" is 7.2 m.
            float under = 0.75f * size, flank = 1.6f * size;
            float off = Vector3.Angle(Geo.Flat(transform.forward), to);
            // The under and behind timers drop twice as fast as they rise, and the melee timer
            // drops at the same rate. A brief step out only trims them instead of resetting them.
            _underTime = d < under ? _underTime + dt : Mathf.Max(0f, _underTime - dt * 2f);
            _behindTime = d < flank * 1.2f && off > 110f ? _behindTime + dt : Mathf.Max(0f, _behindTime - dt * 2f);
            _meleeTime = d < flank ? _meleeTime + dt : Mathf.Max(0f, _meleeTime - dt);
            _sinceBite += dt;

            // Counts living players inside 1.2 × flank, which includes the current target.
            int pressed = 0;
            foreach (Player p in Player.GetAllPlayers())
                if (p && !p.IsDead() && Geo.FlatDistance(p.transform.position, pos) < flank * 1.2f) pressed++;

            // Stomp fires after 0.8 s spent standing under the wolf.
            if (_underTime > 0.8f && Ready(Move.Stomp)) { Begin(Move.Stomp); return; }
            // Sweep answers a player who stays behind the wolf for 0.7 s, or two or more players
            // who crowd it after 1.5 s of melee.
            if (_behindTime > 0.7f || (pressed >= 2 && _meleeTime > 1.5f))
                if (Ready(Move.Sweep)) { Begin(Move.Sweep); return; }

            // Dash breaks off after the configured number of bites or 6 s in melee. Begin then
            // clears both counters.
            if (_bites >= Cfg.MeleeBites.Value || _meleeTime > 6f)
                if (Ready(Move.Dash)) { Begin(Move.Dash); return; }
            // The chance per frame is dt × 0.8, so about 0.8 starts per second while in range,
            // which is roughly 1.25 s on average.
            if (d > 10f * Sf && d < 28f * Sf && Ready(Move.Pounce) && Random.value < dt * 0.8f)
                { Begin(Move.Pounce); return; }
            if (d > 6f * Sf && d < 15f * Sf && Ready(Move.Breath) && Random.value < dt * 0.5f)
                { Begin(Move.Breath); return; }
            // Shadow step has no random roll. It starts as soon as the target has kept its
            // distance and no bite has landed for 12 s.
            if (_sinceBite > 12f && d > 12f * Sf && Ready(Move.ShadowStep)) { Begin(Move.ShadowStep); return; }
        }

        private bool Ready(Move m) => !_ready.TryGetValue(m, out float t) || Time.time >= t;

        private static float BaseCooldown(Move m) => m switch
        {
            Move.Pounce => 9f, Move.Breath => 12f, Move.Sweep => 7f, Move.Stomp => 6f,
            Move.Dash => 5f, Move.ShadowStep => 18f, _ => 5f
        };

        private void Begin(Move m)
        {
            _move = m; _t = 0f; _stage = 0; _hitDone = false; _scripted = false;
            // The jitter is ±15%. Breath under Eclipse gives 12 × 0.75 × 0.85–1.15, which is
            // 7.65–10.35 s.
            _ready[m] = Time.time + BaseCooldown(m) * CooldownMult * Random.Range(0.85f, 1.15f);
            AiControl.Set(_ai, false);
            _character.SetMoveDir(Vector3.zero);
            // Stomp and sweep keep the bite count and melee time, so a dash can still follow them.
            if (m != Move.Stomp && m != Move.Sweep) { _bites = 0; _meleeTime = 0f; }
            Vector3 pos = transform.position;

            switch (m)
            {
                case Move.Pounce:
                    _to = PredictLanding();
                    Broadcast(m, _to, PounceWind);
                    break;
                case Move.Breath:
                    _nextTick = Time.time + BreathWind;
                    _breathTicks = 0;
                    Broadcast(m, pos, BreathWind);
                    break;
                case Move.Sweep:
                    _startYaw = transform.eulerAngles.y;
                    // Spin toward the target, turning at least 160 degrees.
                    Vector3 toTarget = _target ? Geo.Flat(_target.transform.position - pos) : Vector3.zero;
                    // With no target, or one standing on the wolf, the fallback yaw is 180°
                    // behind. DeltaAngle gives the shortest signed turn. For example, a target 90°
                    // right gives turn 90 and arc 160; a target at -170° gives arc -170.
                    float toYaw = toTarget.sqrMagnitude > 0.01f ? Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg : _startYaw + 180f;
                    float turn = Mathf.DeltaAngle(_startYaw, toYaw);
                    // Picks a random direction when the target is exactly ahead.
                    _spinSign = turn == 0f ? (Random.value < 0.5f ? 1f : -1f) : Mathf.Sign(turn);
                    _arc = Mathf.Max(Mathf.Abs(turn), 160f) * _spinSign;
                    Broadcast(m, pos, SweepWind);
                    break;
                case Move.Stomp:
                    Broadcast(m, pos, StompWind);
                    break;
                case Move.Dash:
                    _from = pos;
                    _to = DashPoint();
                    HatiFx.SendFx(1, pos + Vector3.up * Sf, 1.2f * Sf);
                    // The dash sends its destination, with its full duration as the wind. RPC_Move
                    // has no Dash case, so clients only run the HatiLook calls.
                    Broadcast(m, _to, DashTime);
                    break;
                case Move.ShadowStep:
                    _to = BehindTarget();
                    HatiFx.SendFx(1, pos + Vector3.up * Sf, 1.6f * Sf);
                    Broadcast(m, _to, StepVanish);
                    break;
            }
        }

        // Advances the running move; called once per frame.
        internal void Tick()
        {
            float dt = Time.deltaTime;
            _t += dt;
            // Retargets to the closest player within 120 if the target is lost. With no player,
            // the point one unit ahead keeps the current facing.
            if (!_target || _target.IsDead()) _target = HatiController.ClosestPlayer(transform.position, 120f, out _);
            Vector3 tp = _target ? _target.transform.position : transform.position + transform.forward;

            switch (_move)
            {
                case Move.Pounce: TickPounce(dt, tp); break;
                case Move.Breath: TickBreath(dt, tp); break;
                case Move.Sweep: TickSweep(); break;
                case Move.Stomp: TickStomp(); break;
                // TickDash returns true once the dash ends, and it may already have started a
                // follow-up move by then.
                case Move.Dash: if (TickDash(dt, tp)) return; break;
                case Move.ShadowStep: TickStep(tp); break;
                default: End(); break;
            }
        }

        private void TickPounce(float dt, Vector3 tp)
        {
            if (_stage == 0)                                    // crouch and face the landing spot
            {
                Face(_to);
                if (_t >= PounceWind) { _stage = 1; _t = 0f; _from = transform.position;
                    float dist = Geo.FlatDistance(_from, _to);
                    // Flight time grows with distance and is clamped to 0.45–0.9 s. The arc is the
                    // peak height above the straight path. At 13 m with Sf 1, the flight lasts 0.5
                    // s and peaks 3.56 m up.
                    _flight = Mathf.Clamp(dist / 26f, 0.45f, 0.9f);
                    _arc = 2f * Sf + dist * 0.12f; }
            }
            else if (_stage == 1)                               // in the air
            {
                float k = Mathf.Clamp01(_t / _flight);
                // 4k(1−k) is 0 at both ends and 1 at k = 0.5, so the jump reaches exactly _arc at
                // mid-flight.
                Vector3 p = Vector3.Lerp(_from, _to, k) + Vector3.up * (4f * _arc * k * (1f - k));
                Script(p, dt);
                // Looks past the landing spot along the flight line, so the body does not turn at
                // arrival.
                Face(_to + (_to - _from));
                // Clears scripting before Land, so physics takes the body back on the landing
                // frame.
                if (k >= 1f) { _scripted = false; Land(); _stage = 2; _t = 0f; }
            }
            else if (_t > 0.7f) End();                          // recover
        }

        private void TickBreath(float dt, Vector3 tp)
        {
            // Turns at up to 35° per second, which is slow enough for a target to outrun the cone.
            TurnToward(tp, 35f * dt);                           // turn toward the target
            // Ticks run off Time.time, while the window runs off _t. Only the first _nextTick was
            // set in Begin.
            if (_t >= BreathWind && _t < BreathWind + BreathTime && Time.time >= _nextTick)
            {
                _nextTick = Time.time + BreathTick;
                BreathHit();
            }
            // Leaves 0.4 s of recovery after the last possible tick.
            if (_t >= BreathWind + BreathTime + 0.4f) End();
        }

        private void TickSweep()
        {
            if (_t < SweepWind) return;                         // wind-up
            if (_t < SweepWind + SweepSpin)                     // stay put — don't slide through the turn
            {
                // SmoothStep eases the spin in and out across SweepSpin.
                float k = Mathf.SmoothStep(0f, 1f, (_t - SweepWind) / SweepSpin);
                float yaw = _startYaw + _arc * k;
                Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
                transform.rotation = rot;
                // The rigidbody is rotated too, so the physics step does not snap the body back to
                // its old yaw.
                if (_character.m_body) _character.m_body.rotation = rot;
                _character.SetLookDir(rot * Vector3.forward, 0f);
                // The hit lands once the eased spin passes 35% of the arc.
                if (!_hitDone && k >= 0.35f)
                {
                    _hitDone = true;
                    // With fire, the third share (0.25) becomes fire damage, because AreaHit routes
                    // its frost argument to fire.
                    if (Fire) AreaHit(transform.position, 9f * Sf, 0f, 0.45f, 0.25f, 140f, 3f, true, false, true);
                    else AreaHit(transform.position, 9f * Sf, 0f, 0.7f, 0f, 140f, 3f, true, false);
                }
            }
            else if (_t > SweepWind + SweepSpin + 0.4f) End();
        }

        private void TickStomp()
        {
            // _hitDone makes the stomp hit only once, even though it stays past StompWind for 0.5
            // s.
            if (!_hitDone && _t >= StompWind)
            {
                _hitDone = true;
                if (Fire)
                {
                    AreaHit(transform.position, 6f * Sf, 0f, 0.55f, 0.3f, 70f, 4f, false, true, true);
                    // The stomp field lasts 0.8 times the configured field time.
                    HatiFields.Spawn(_character, HatiFields.Lava, transform.position,
                        0f, 6.5f * Sf, FieldSeconds * 0.8f, Bite * Cfg.FieldTickShare.Value);
                }
                else AreaHit(transform.position, 6f * Sf, 0f, 0.8f, 0f, 70f, 4f, false, true);
                HatiFx.SendFx(5, transform.position, 1.4f * Sf);
            }
            // Ends 0.5 s after the hit.
            if (_t > StompWind + 0.5f) End();
        }

        private bool TickDash(float dt, Vector3 tp)
        {
            float k = Mathf.Clamp01(_t / DashTime);
            // Ease-out: at k = 0.5 the wolf has covered 75% of the distance. The sine adds a hop
            // up to 1.2 × Sf at mid-dash.
            float e = 1f - (1f - k) * (1f - k);                 // ease out
            Vector3 p = Vector3.Lerp(_from, _to, e) + Vector3.up * (Mathf.Sin(k * Mathf.PI) * 1.2f * Sf);
            Script(p, dt);
            Face(tp);
            if (k >= 1f)
            {
                _scripted = false;
                // End comes first, which restores the AI. Begin then disables it again if it
                // chains into another move.
                End();
                float d = _target ? Geo.FlatDistance(transform.position, tp) : 0f;
                // Chains into a pounce if the target is at least 10 × Sf away. Otherwise it chains
                // into a breath when ready, and if neither is ready, none. Begin sets that move's
                // cooldown as usual.
                if (_target && d >= 10f * Sf && Ready(Move.Pounce)) Begin(Move.Pounce);
                else if (_target && Ready(Move.Breath)) Begin(Move.Breath);
                return true;
            }
            return false;
        }

        private void TickStep(Vector3 tp)
        {
            // The wolf vanishes for StepVanish, reappears at _to facing the target, and recovers
            // for 0.35 s.
            if (_stage == 0 && _t >= StepVanish) { Teleport(_to); Face(tp);
                HatiFx.SendFx(1, _to + Vector3.up * Sf, 1.6f * Sf);
                _stage = 1; _t = 0f; }
            else if (_stage == 1 && _t > 0.35f) End();
        }

        // Physics runs on its own step; re-pin there or the body sits out the move.
        private void FixedUpdate()
        {
            // Rewrites the body every physics step while a scripted move runs.
            if (!_scripted || !_character || !_character.m_body) return;
            _character.m_body.position = _scriptPos;
            _character.m_body.linearVelocity = _scriptVel;
        }

        private void End()
        {
            _move = Move.None;
            _scripted = false;
            AiControl.Set(_ai, true);
            _ai.SetAlerted(true);
        }

        private void Script(Vector3 p, float dt)
        {
            // Velocity comes from this frame's displacement. The 0.001 floor avoids dividing by
            // zero on a zero dt.
            _scriptVel = (p - transform.position) / Mathf.Max(0.001f, dt);
            _scriptPos = p;
            _scripted = true;
            transform.position = p;
            _character.SetMoveDir(Vector3.zero);
        }

        private void Teleport(Vector3 p)
        {
            transform.position = p;
            // Zeroing the velocity keeps the body from carrying momentum out of the teleport.
            if (_character.m_body) { _character.m_body.position = p; _character.m_body.linearVelocity = Vector3.zero; }
        }

        private void Face(Vector3 point)
        {
            Vector3 d = Geo.Flat(point - transform.position);
            // Skips points almost straight above or below, where the direction would be undefined.
            if (d.sqrMagnitude > 0.01f) _character.SetLookDir(d.normalized, 0f);
        }

        private void TurnToward(Vector3 point, float maxDegrees)
        {
            Vector3 from = Geo.Flat(transform.forward).normalized;
            Vector3 dir = Geo.Flat(point - transform.position);
            if (dir.sqrMagnitude < 0.01f || from.sqrMagnitude < 0.01f) return;
            // RotateTowards caps each call's turn at maxDegrees, converted to radians.
            _character.SetLookDir(Vector3.RotateTowards(from, dir.normalized, maxDegrees * Mathf.Deg2Rad, 0f), 0f);
        }

        private static float Ground(Vector3 p, float fallback)
        {
            if (!ZoneSystem.instance) return fallback;
            float g = ZoneSystem.instance.GetGroundHeight(p);
            // Heights at or below -1000 count as no ground, so the fallback is used.
            return g > -1000f ? g : fallback;
        }

        /// <summary>
        /// Deep water means ground more than 0.5 below water level. The fallback of 100 makes an
        /// unknown height count as dry.
        /// </summary>
        private static bool Wet(Vector3 p) => ZoneSystem.instance && Ground(p, 100f) < ZoneSystem.instance.m_waterLevel - 0.5f;

        // Leads the target by its velocity, capped to the pounce range, and sets the height from the ground.
        private Vector3 PredictLanding()
        {
            Vector3 pos = transform.position;
            // Leads the target by 0.4 s of its flat velocity. The 28 × Sf cap matches the pounce
            // range in Think.
            Vector3 lead = _target.transform.position + Geo.Flat(_target.GetVelocity()) * 0.4f;
            Vector3 d = Geo.Flat(lead - pos);
            float cap = 28f * Sf;
            if (d.magnitude > cap) lead = pos + d.normalized * cap;
            // Never lands more than 0.5 below the target's feet, even where the ground height is
            // lower.
            lead.y = Mathf.Max(Ground(lead, lead.y), _target.transform.position.y - 0.5f);
            return lead;
        }

        private Vector3 DashPoint()
        {
            Vector3 pos = transform.position;
            Vector3 away = _target ? Geo.Flat(pos - _target.transform.position) : -transform.forward;
            away = away.sqrMagnitude > 0.01f ? away.normalized : -transform.forward;
            float dist = 15f * Sf;
            float side = Random.value < 0.5f ? 1f : -1f;
            // Candidates 15 × Sf away from the target, in this order: 30° to a random side, 30° to
            // the other side, straight back, then 75° each way.
            float[] angles = { 30f * side, -30f * side, 0f, 75f * side, -75f * side };
            foreach (float a in angles)
            {
                Vector3 p = pos + Quaternion.Euler(0f, a, 0f) * away * dist;
                p.y = Ground(p, pos.y);
                // Rejects water, spots near a base, and drops or climbs over 6 × Sf. If every
                // candidate fails, the wolf stays where it is and only hops in place.
                if (!Wet(p) && !Geo.InBase(p, 4f) && Mathf.Abs(p.y - pos.y) <= 6f * Sf) return p;
            }
            return pos;
        }

        private Vector3 BehindTarget()
        {
            if (!_target) return transform.position;
            Vector3 tp = _target.transform.position;
            Vector3 back = -Geo.Flat(_target.transform.forward).normalized;
            if (back.sqrMagnitude < 0.01f) back = Vector3.back;
            // Tries 8 × Sf straight behind the target's facing, then fans out 50° and 100° each
            // way. It falls back to the current position.
            float[] angles = { 0f, 50f, -50f, 100f, -100f };
            foreach (float a in angles)
            {
                Vector3 p = tp + Quaternion.Euler(0f, a, 0f) * back * (8f * Sf);
                p.y = Ground(p, tp.y);
                if (!Wet(p) && !Geo.InBase(p, 4f)) return p;
            }
            return transform.position;
        }

        private void Land()
        {
            if (Fire)
            {
                // Fire pounce: the frost share becomes fire, and a ring field is left at the
                // landing spot for the full field time.
                AreaHit(_to, 5.5f * Sf, 0.5f, 0.2f, 0.3f, 90f, 3f, true, true, true);
                HatiFields.Spawn(_character, HatiFields.Ring, _to, 5f * Sf, 6.6f * Sf,
                    FieldSeconds, Bite * Cfg.FieldTickShare.Value);
            }
            else AreaHit(_to, 5.5f * Sf, 0.6f, 0.4f, 0f, 90f, 3f, true, true);
            HatiFx.SendFx(5, _to, 1.3f * Sf);
        }

        private void BreathHit()
        {
            float range = 14f * Sf;
            Vector3 pos = transform.position;
            // Aims along HatiLook's breath direction while that is fresh. Otherwise it aims along
            // the body's forward.
            Vector3 fwd = _look && _look.BreathAimFresh && Geo.Flat(_look.BreathAim).sqrMagnitude > 0.01f
                ? Geo.Flat(_look.BreathAim).normalized : Geo.Flat(transform.forward).normalized;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (!p || p.IsDead()) continue;
                Vector3 d = Geo.Flat(p.transform.position - pos);
                // The cone reaches 14 × Sf and spans 24° each side of the aim.
                if (d.magnitude > range || Vector3.Angle(fwd, d) > 24f) continue;
                // Blocking halves the tick. The whole amount goes to TrueHit's second argument
                // with fire and to its first without.
                float dmg = Bite * Cfg.BreathTickShare.Value * (p.IsBlocking() ? 0.5f : 1f);
                HatiFields.TrueHit(p, Fire ? 0f : dmg, Fire ? dmg : 0f);
            }
            // Post-increment makes ticks 0, 2, 4 … leave a burning patch 45–70% of the way along
            // the aim.
            if (Fire && _breathTicks++ % 2 == 0)
            {
                Vector3 spot = pos + fwd * (range * Random.Range(0.45f, 0.7f));
                HatiFields.Spawn(_character, HatiFields.Burning, spot, 0f, 2.6f * Sf,
                    FieldSeconds, Bite * Cfg.FieldTickShare.Value);
            }
        }

        /// <summary>
        /// Damage shares are fractions of Bite. With Bite 100, a non-fire sweep deals 70 blunt.
        /// Players are hit inside a vertical cylinder of the given radius and 5 × Sf half-height.
        /// </summary>
        private void AreaHit(Vector3 center, float radius, float slash, float blunt, float frost, float push,
            float stagger, bool blockable, bool upward, bool fire = false)
        {
            float bite = Bite;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (!p || p.IsDead()) continue;
                Vector3 off = p.transform.position - center;
                // The vertical limit keeps players far above or below from being hit.
                if (Geo.Flat(off).magnitude > radius || Mathf.Abs(off.y) > 5f * Sf) continue;
                var hit = new HitData();
                hit.m_damage.m_slash = bite * slash;
                hit.m_damage.m_blunt = bite * blunt;
                if (fire) hit.m_damage.m_fire = bite * frost;
                else hit.m_damage.m_frost = bite * frost;
                hit.m_point = p.GetCenterPoint();
                // Pushes outward from the centre, or along the wolf's forward when a player stands
                // on the centre.
                Vector3 pushDir = Geo.Flat(off).sqrMagnitude > 0.01f ? Geo.Flat(off).normalized : transform.forward;
                // Upward moves tilt the push so players are knocked up as well as back.
                hit.m_dir = upward ? (pushDir + Vector3.up * 0.6f).normalized : pushDir;
                hit.m_pushForce = push;
                hit.m_staggerMultiplier = stagger;
                hit.m_blockable = blockable;
                hit.m_dodgeable = true;
                hit.SetAttacker(_character);
                Apply(p, hit);
            }
        }

        private static void Apply(Player p, HitData hit)
        {
            // The flag is held only for this one Damage call. The finally block clears it even if
            // Damage throws.
            CombatPatches.SkipScaling = true;
            try { p.Damage(hit); }
            finally { CombatPatches.SkipScaling = false; }
        }

        private void Broadcast(Move m, Vector3 point, float wind)
        {
            if (_nview && _nview.IsValid())
                _nview.InvokeRPC(ZNetView.Everybody, "Hati_Move", (int)m, point, wind);
        }

        private void RPC_Move(long sender, int move, Vector3 point, float wind)
        {
            // Runs on every peer, including the sender. Each ring lasts the wind plus a short
            // extra: 0.55 s for a pounce and 0.175 s for a sweep.
            var m = (Move)move;
            float sf = Sf;
            if (_look)
            {
                _look.Flare();
                _look.OnMove(m, wind);
            }

            switch (m)
            {
                case Move.Pounce:
                    HatiFx.Ring(point, 5.5f * sf, wind + 0.55f, new Color(1f, 0.38f, 0.18f), false);
                    HatiFx.Growl(transform.position, 0.55f);
                    break;
                case Move.Sweep:
                    var col = new Color(0.6f, 0.85f, 1f);
                    // The sweep ring is tinted hot while fire is active. The Fire check reads the
                    // local controller's state.
                    HatiFx.Ring(transform.position, 9f * sf, wind + 0.175f, Fire ? HatiLook.Hot(col) : col, false);
                    break;
                case Move.Stomp:
                    HatiFx.Ring(transform.position, 6f * sf, wind, new Color(1f, 0.3f, 0.2f), false);
                    HatiFx.Growl(transform.position, 0.5f);
                    break;
                case Move.Breath:
                    HatiFx.Growl(transform.position, 0.6f);
                    break;
            }
        }
    }
}
