/*
 * Runs one wolf boss through a phase machine kept on its networked ZDO, so every client reads the
 * same phase but only the owner moves it forward. Update runs on every client: it notices phase
 * changes for the visuals, caches the uid and health for OnDestroy, and refreshes resistances. On
 * the owner it then calls OwnerUpdate, which enforces the time window and the bound state and
 * hands off to the stalk, hunt, howl/swallow, watch or away handler. The owner must call InitOwner
 * once after spawning to write the tier, health, damage multiplier and starting phase. RPCs
 * registered in Awake let any peer send commands, binds and flares to the owner, and the wolf ends
 * through Leave or OnDeath.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hati
{
    public class HatiController : MonoBehaviour
    {
        /// <summary>
        /// Stored as an int and read back as WolfKind by Wolf. Awake reads it to pick the stalk
        /// duration, so it must already hold its value when the component wakes; changing it later
        /// does not redo that choice.
        /// </summary>
        public int Kind; // WolfKind
        /// <summary>
        /// OnEnable adds to this list and OnDisable removes from it, so it holds only enabled
        /// controllers.
        /// </summary>
        internal static readonly List<HatiController> All = new List<HatiController>();
        /// <summary>
        /// Divisor that turns a tier's bite into a damage multiplier; callers clamp it to at least
        /// 1 before dividing.
        /// </summary>
        internal static float BaseBite = 70f;

        private ZNetView _nview;
        private Character _character;
        private MonsterAI _ai;
        internal HatiLook Look;
        internal HatiCombat Combat;

        /// <summary>
        /// Starts at None, so the first Update that reads any other phase calls Look.OnPhase.
        /// </summary>
        private Phase _lastPhase = Phase.None;
        /// <summary>
        /// Seconds since this client last saw the phase change. Each client counts it separately;
        /// stalk duration and howl timing read it.
        /// </summary>
        private float _phaseTime;
        private float _tick;
        private float _nextHowl;
        private float _stalkDuration;
        private bool _howlFired;
        /// <summary>
        /// -1 means no provocation is pending; BeginProvoke sets it to a future Time.time.
        /// </summary>
        private float _provokeAt = -1f;
        private bool _leaving;
        private float _watchMoveAt;
        private float _warnAt;
        /// <summary>
        /// Seconds in a row with no player within 110 m, used by TryReturnToWatch.
        /// </summary>
        private float _awayTime;
        private float _fleeEnd;
        private float _awayRetryAt;
        private bool _provokeForced;
        /// <summary>
        /// Time.time after which FocusTarget scores the players again.
        /// </summary>
        private float _retargetAt;
        private float _focusSince;
        private float _resTick;
        /// <summary>
        /// Kept only on the owner: FocusTarget's current choice, with _focusSince recording when it
        /// was picked.
        /// </summary>
        private Player _focus;
        private Player _lastHitter;
        private bool _overtimeLogged;
        /// <summary>
        /// Each player's dead flag from the previous SoulCheck, so that only a change from alive to
        /// dead counts as a kill.
        /// </summary>
        private readonly Dictionary<ZDOID, bool> _dead = new Dictionary<ZDOID, bool>();

        /// <summary>
        /// Null unless the view exists and is valid; the accessors below all return a default when
        /// it is null.
        /// </summary>
        internal ZDO Zdo { get { return _nview && _nview.IsValid() ? _nview.GetZDO() : null; } }
        internal Phase CurrentPhase { get { return Zdo == null ? Phase.None : (Phase)Zdo.GetInt(K.Phase, 0); } }
        internal bool Fake { get { return Zdo != null && Zdo.GetBool(K.Fake, false); } }
        internal bool Eclipse { get { return Zdo != null && Zdo.GetBool(K.Eclipse, false); } }
        /// <summary>
        /// Defaults to 1 and is clamped to 0 at the bottom.
        /// </summary>
        internal int Tier { get { return Zdo == null ? 1 : Mathf.Max(0, Zdo.GetInt(K.Tier, 1)); } }
        internal float DamageMult { get { return Zdo == null ? 1f : Zdo.GetFloat(K.DamageMult, 1f); } }
        internal bool Active
        {
            get
            {
                Phase p = CurrentPhase;
                // True only for a real wolf in a fighting phase; Stalk, Watch, Away and None do
                // not count.
                return !Fake && (p == Phase.Hunt || p == Phase.Howl || p == Phase.Swallow);
            }
        }
        internal bool Watching { get { return CurrentPhase == Phase.Watch; } }
        /// <summary>
        /// Watch and Away are the phases in which he keeps his distance instead of fighting.
        /// </summary>
        internal bool Spectral { get { Phase p = CurrentPhase; return p == Phase.Watch || p == Phase.Away; } }
        internal bool Vanished
        {
            get { return CurrentPhase == Phase.Away && Zdo != null && Zdo.GetBool(K.Hidden, false); }
        }
        internal float AggroRadius { get { return Zdo == null ? 0f : Zdo.GetFloat(K.Aggro, 0f); } }
        internal float PostDist { get { return Zdo == null ? 60f : Zdo.GetFloat(K.PostDist, 60f); } }
        internal WolfKind Wolf { get { return (WolfKind)Kind; } }
        internal bool Mana { get { return Kind == (int)WolfKind.Mana; } }
        internal bool Skoll { get { return Kind == (int)WolfKind.Skoll; } }
        /// <summary>
        /// Only the Mánagarmr has a stance; 1 means fire, and anything else counts as frost.
        /// </summary>
        internal bool FireStance { get { return Mana && Zdo != null && Zdo.GetInt(K.Stance, 0) == 1; } }
        internal bool Fire { get { return Skoll || FireStance; } }
        internal string Title { get { return Skoll ? "Sköll" : Mana ? "Mánagarmr" : "Hati"; } }
        /// <summary>
        /// These timed flags compare a stored millisecond deadline with Clock.NowMs. A missing key
        /// reads 0, so each flag is false until it is set.
        /// </summary>
        internal bool Bound { get { return Zdo != null && Zdo.GetLong(K.BoundUntil, 0L) > Clock.NowMs; } }
        internal bool BindUsed { get { return Zdo != null && Zdo.GetBool(K.BindUsed, false); } }
        internal bool Revealed { get { return Zdo != null && Zdo.GetLong(K.RevealUntil, 0L) > Clock.NowMs; } }
        internal bool Gleipnir { get { return Zdo != null && Zdo.GetLong(K.GleipnirUntil, 0L) > Clock.NowMs; } }
        /// <summary>
        /// Falls back to 1 (full health) when there is no Character.
        /// </summary>
        internal float HealthFraction { get { return _character ? _character.GetHealthPercentage() : 1f; } }
        private float EclipseThreshold { get { return Mana ? Cfg.ManagarmrEclipseAt.Value : Cfg.EclipseAt.Value; } }

        /// <summary>
        /// Caches sibling components and registers the RPCs, but only when the view already has a
        /// ZDO. Stalk duration: the plain Hati gets the configured seconds times 0.8 to 1.2, so 60
        /// s gives 48 to 72 s; the other wolves get 6 to 9 s.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            Look = GetComponent<HatiLook>();
            Combat = GetComponent<HatiCombat>();
            if (_character) _character.m_onDeath += OnDeath;
            if (_character) _character.m_onDamaged += OnDamaged;
            if (_nview && _nview.GetZDO() != null)
            {
                _nview.Register<int>("Hati_Cmd", RPC_Cmd);
                _nview.Register<int>("Hati_Bind", RPC_Bind);
                _nview.Register("Hati_Flare", (long _) => { if (Look) Look.Flare(); });
            }
            _stalkDuration = Kind == (int)WolfKind.Hati
                ? Cfg.StalkSeconds.Value * Random.Range(0.8f, 1.2f)
                : Random.Range(6f, 9f);
        }

        private void OnEnable() { All.Add(this); }
        private void OnDisable() { All.Remove(this); }
        /// <summary>
        /// -1 matches neither 1 nor 2, so the first UpdateResistances always applies its modifiers.
        /// </summary>
        private int _resFor = -1;

        /// <summary>
        /// Uses the uid and health cached by the last Update instead of reading the ZDO at this
        /// point.
        /// </summary>
        private void OnDestroy()
        {
            if (!Fake) HatiVanish.OnRemoved(this, _uid, _lastHealth);
        }

        /// <summary>
        /// Called by the owner right after spawning. Writes every per-wolf value to the ZDO, sets
        /// the health, and picks Watch or Stalk as the first phase.
        /// </summary>
        internal void InitOwner(int tier, bool fake, int grudge, int players,
            bool forced = false, bool watch = false, float aggro = 0f, float chance = 100f,
            float post = 60f, string mark = "")
        {
            ZDO z = Zdo;
            if (z == null) return;
            // Only the plain Hati can be a fake or a watcher; the other kinds always spawn real
            // and stalking.
            if (Kind != (int)WolfKind.Hati) { fake = false; watch = false; }
            bool mana = Mana;
            // The raw tier is stored, but table lookups use a copy clamped to at least 0.
            int idx = Mathf.Max(0, tier);
            z.Set(K.Tier, tier, false);
            z.Set(K.Fake, fake);
            z.Set(K.Grudge, grudge, false);
            z.Set(K.Players, players, false);
            // Hati records the night id and the other wolves record the day number; OutOfTime
            // compares each against the matching clock value.
            z.Set(K.SpawnDay, Kind == (int)WolfKind.Hati ? Clock.NightId : Clock.DayNumber);
            z.Set(K.Forced, forced);
            z.Set(K.Mark, mark ?? "");
            z.Set(K.Stance, 0, false);
            z.Set(K.StanceStep, 0, false);
            // Per-kind multipliers come from tier tables with fallbacks (Sköll 1.25, Mánagarmr
            // 1.9); the plain Hati uses 1.
            float hmul = Skoll ? Cfg.TierValue(Cfg.SkollHealthByTier, idx, 1.25f)
                : mana ? Cfg.TierValue(Cfg.ManagarmrHealthByTier, idx, 1.9f) : 1f;
            float dmul = Skoll ? Cfg.TierValue(Cfg.SkollDamageByTier, idx, 1.1f)
                : mana ? Cfg.TierValue(Cfg.ManagarmrDamageByTier, idx, 1.1f) : 1f;
            // Example: with grudge 2 and GrudgeHealthPercent 10 the factor is 1.2, so a tier
            // health of 1000 on a Mánagarmr with multiplier 1.9 gives 2280.
            float health = Tiers.Health(idx) * (1f + grudge * Cfg.GrudgeHealthPercent.Value / 100f) * hmul;
            // Sets the base, maximum and current health so the wolf starts full at the scaled
            // value.
            _character.m_health = health;
            _character.SetMaxHealth(health);
            _character.SetHealth(health);
            // Example: a tier bite of 105 over BaseBite 70 gives 1.5; with grudge 2 at 5 % that
            // becomes 1.65, which is then multiplied by the kind's damage factor.
            float mult = Tiers.Bite(idx) / Mathf.Max(1f, BaseBite)
                * (1f + grudge * Cfg.GrudgeDamagePercent.Value / 100f) * dmul;
            z.Set(K.DamageMult, mult);
            z.Set(K.Aggro, aggro);
            z.Set(K.Hunted, false);
            z.Set(K.AttackChance, chance);
            z.Set(K.PostDist, post);
            z.Set(K.Flees, 0, false);
            Log.Info(Title + " : " + health.ToString("0") + " PV, morsure ×" + mult.ToString("0.00")
                + " (palier T" + idx + ", rancune " + grudge + ")"
                + (watch ? ", rayon d'agression " + aggro.ToString("0") + " m" : "")
                + (string.IsNullOrEmpty(mark) ? "" : ", il cherche " + mark));
            // A fake wolf never watches, even if asked to.
            SetPhase(watch && !fake ? Phase.Watch : Phase.Stalk);
            SetAI(false);
            // The first watch relocation is due after one randomized delay.
            _watchMoveAt = Time.time + RelocateDelay();
        }

        /// <summary>
        /// Configured relocation seconds times a random 0.75 to 1.25.
        /// </summary>
        private static float RelocateDelay()
        {
            return Cfg.WatchRelocate.Value * Random.Range(0.75f, 1.25f);
        }

        private void Update()
        {
            if (Zdo == null) return;
            Phase phase = CurrentPhase;
            if (phase != _lastPhase)
            {
                _lastPhase = phase;
                _phaseTime = 0f;
                if (Look) Look.OnPhase(phase, Fake);
            }
            _phaseTime += Time.deltaTime;
            // Cached every frame so OnDestroy still has them afterwards.
            _uid = Zdo.m_uid;
            if (_character) _lastHealth = _character.GetHealth();
            _resTick -= Time.deltaTime;
            // Resistances are rechecked every 0.25 s rather than every frame.
            if (_resTick <= 0f) { _resTick = 0.25f; UpdateResistances(); }

            if (_nview.IsOwner())
                OwnerUpdate(phase);
        }

        // Sköll and the flame aspect of the Mánagarmr resist fire and are weak to frost;
        // his other aspect is the reverse.
        private void UpdateResistances()
        {
            // Plain Hati keeps his own modifiers. want 1 means fire resistant and frost weak; 2 is
            // the reverse. Nothing is written unless the wanted state changed. Assigning mods back
            // makes the edit take effect whether or not DamageModifiers is a value type.
            if (!_character || Kind == (int)WolfKind.Hati) return;
            int want = Fire ? 1 : 2;
            if (want == _resFor) return;
            _resFor = want;
            HitData.DamageModifiers mods = _character.m_damageModifiers;
            mods.m_fire = want == 1 ? HitData.DamageModifier.Resistant : HitData.DamageModifier.Weak;
            mods.m_frost = want == 1 ? HitData.DamageModifier.Weak : HitData.DamageModifier.Resistant;
            _character.m_damageModifiers = mods;
        }

        /// <summary>
        /// True when the wolf is outside his allowed time. Sköll: out at night or on a later day.
        /// Mánagarmr: allowed from the middle of his spawn day until a quarter into the next; with
        /// spawn day 10 he is in time on day 10 at 0.6 and on day 11 at 0.2, but out on day 11 at
        /// 0.3. Hati: out by day or on a later night. With no spawn day recorded, only the night
        /// check applies.
        /// </summary>
        private bool OutOfTime()
        {
            long day = Zdo.GetLong(K.SpawnDay, -1L);
            switch (Wolf)
            {
                case WolfKind.Skoll:
                    return Clock.IsNight || (day >= 0L && Clock.DayNumber != day);
                case WolfKind.Mana:
                    if (day < 0L) return !Clock.IsNight;
                    float f = Clock.DayFraction;
                    long today = Clock.DayOfFraction;
                    bool half = today == day && f >= 0.5f;
                    bool dawn = today == day + 1L && f < 0.25f;
                    return !half && !dawn;
                default:
                    return !Clock.IsNight || (day >= 0L && Clock.NightId != day);
            }
        }

        // When the fight has to end, for this particular wolf and the day it came.
        internal static double Deadline(WolfKind kind, long spawnDay)
        {
            // -1 means no deadline; InOvertime treats it as no overtime.
            if (spawnDay < 0L) return -1d;
            // Sköll must be gone at 0.75 of his own day; the others at 0.25 of the day after they
            // came.
            if (kind == WolfKind.Skoll) return Clock.TimeAt(spawnDay, 0.75f);
            return Clock.TimeAt(spawnDay + 1L, 0.25f);
        }

        // While he is fighting, the wolf may stay past his deadline for a bounded time.
        internal static bool InOvertime(WolfKind kind, long spawnDay, bool fighting)
        {
            // Overtime applies only while fighting and not while the clock is forced. It lasts
            // until the deadline plus OvertimeSeconds.
            if (!fighting || Clock.Forced) return false;
            double due = Deadline(kind, spawnDay);
            return due >= 0d && Clock.Now < due + Cfg.OvertimeSeconds.Value;
        }

        /// <summary>
        /// Owner-only driver. It skips everything while leaving or dead, then checks the time
        /// window, then the bound state, then runs the handler for the phase.
        /// </summary>
        private void OwnerUpdate(Phase phase)
        {
            if (_leaving || _character.IsDead()) return;
            bool forced = Zdo.GetBool(K.Forced, false);
            bool fighting = phase == Phase.Hunt || phase == Phase.Howl || phase == Phase.Swallow;
            long huntStart = Zdo.GetLong(K.HuntStart, 0L);
            // A fight is guaranteed MinHuntSeconds from HuntStart. For example, with a 90 s
            // minimum and a hunt that started 30 s ago, he stays even after his time is up.
            bool minHuntRunning = fighting && huntStart > 0L
                && Clock.NowMs - huntStart < (long)(Cfg.MinHuntSeconds.Value * 1000f);
            // Forced wolves ignore the time window entirely.
            if (!forced && OutOfTime())
            {
                long day = Zdo.GetLong(K.SpawnDay, -1L);
                bool overtime = InOvertime(Wolf, day, fighting);
                // He leaves only when neither the minimum hunt nor overtime keeps him.
                if (!minHuntRunning && !overtime) { Leave(true); return; }
                // _overtimeLogged stops the log repeating on this client; the ZDO flag makes the
                // broadcast happen once per wolf, even if the owner changes.
                if (!_overtimeLogged)
                {
                    _overtimeLogged = true;
                    if (!Zdo.GetBool("hati_overtime", false))
                    {
                        Zdo.Set("hati_overtime", true);
                        HatiFx.Broadcast(Skoll ? "$hati_msg_skoll_overtime"
                            : Mana ? "$hati_msg_mana_overtime" : "$hati_msg_overtime",
                            transform.position, 300f);
                    }
                    double due = Deadline(Wolf, day);
                    // The log reports whichever remaining time is larger, since either one can
                    // still hold him.
                    float minHuntLeft = huntStart > 0L
                        ? Cfg.MinHuntSeconds.Value - (Clock.NowMs - huntStart) / 1000f : 0f;
                    float overtimeLeft = due >= 0d ? (float)(due + Cfg.OvertimeSeconds.Value - Clock.Now) : 0f;
                    Log.Info((Skoll ? "Sköll" : Mana ? "Mánagarmr" : "Hati")
                        + " : l'heure de partir est passée, mais il se bat : prolongation (encore ~"
                        + Mathf.Max(minHuntLeft, overtimeLeft).ToString("0") + " s au plus).");
                }
            }
            // While bound he cancels combat, turns the AI off and stands still. The phase handlers
            // and SoulCheck do not run until the bind expires.
            if (Bound)
            {
                if (Combat) Combat.Cancel();
                SetAI(false);
                _character.SetMoveDir(Vector3.zero);
                return;
            }

            switch (phase)
            {
                // A missing phase is treated as the start of stalking.
                case Phase.None:
                    SetPhase(Phase.Stalk);
                    break;
                case Phase.Stalk:
                    UpdateStalk();
                    break;
                case Phase.Hunt:
                    UpdateHunt();
                    break;
                case Phase.Howl:
                    UpdateHowl(false);
                    break;
                case Phase.Swallow:
                    UpdateHowl(true);
                    break;
                case Phase.Watch:
                    UpdateWatch();
                    break;
                case Phase.Away:
                    UpdateAway();
                    break;
            }

            // Soul checks run every 0.5 s; fake wolves never heal from kills.
            _tick += Time.deltaTime;
            if (_tick >= 0.5f)
            {
                _tick = 0f;
                if (!Fake) SoulCheck();
            }
        }

        // Veilleur d'Helheim: holds the border, a safe distance out, until somebody comes close.
        private void UpdateWatch()
        {
            // The AI stays off while watching, so movement and facing come only from this method.
            SetAI(false);
            _character.SetMoveDir(Vector3.zero);
            // While a provocation is pending he only waits for it to fire and skips the rest of
            // the watch logic.
            if (_provokeAt > 0f)
            {
                if (Time.time >= _provokeAt) Provoke();
                return;
            }
            // The aggro radius is at least 6 m, even if the stored value is 0.
            float radius = Mathf.Max(6f, AggroRadius);
            float dist;
            Player near = ClosestPlayer(transform.position, 400f, out dist);
            if (!near) return;
            Face(near.transform.position);

            // Stepping inside the radius provokes him after 0.9 s.
            if (dist < radius) { BeginProvoke(0.9f, false); return; }

            // The warning band is half the gap between post and radius, capped at 8 m. Post 60
            // with radius 30 gives 8, so warnings start under 38 m; post 36 gives 3.
            float approach = Mathf.Min(8f, 0.5f * Mathf.Max(0f, PostDist - radius));
            // Warnings go out at most once every 7 s.
            if (dist < radius + approach && Time.time >= _warnAt)
            {
                _warnAt = Time.time + 7f;
                ZPackage w = new ZPackage();
                w.Write(transform.position);
                w.Write(radius);
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc.Warn, w);
            }

            // Moves when the player is beyond the far limit or the relocation timer is due, but
            // only if the player is more than 15 m outside the radius. Otherwise the timer is not
            // reset, so the check repeats each frame until the player is farther out.
            float farLimit = FarLimit(radius);
            if ((dist > farLimit) || Time.time >= _watchMoveAt)
            {
                if (dist > radius + 15f)
                {
                    _watchMoveAt = Time.time + RelocateDelay();
                    Relocate(near, 0f);
                }
            }
        }

        // The farthest a player may be before the watcher moves closer.
        private float FarLimit(float r)
        {
            // Post distance plus 18 m, capped at 105: a post of 60 gives 78, and a post of 95
            // gives 105.
            return Mathf.Min(PostDist + 18f, 105f);
        }

        // Puts the watcher back where he belongs, on the line around the target's base.
        private bool Relocate(Player target, float extra = 0f)
        {
            // The target's flat look direction is handed to FindWatchPost to pick where on the
            // line the post lies.
            Vector3 slant = Geo.Flat(target.GetLookDir()).normalized;
            Vector3 spot;
            // Returns false only when no post is found. A post within 12 m counts as success
            // without moving him.
            if (!HatiSpawner.FindWatchPost(target.transform.position, AggroRadius, PostDist + extra,
                out spot, slant)) return false;
            if (Geo.FlatDistance(spot, transform.position) < 12f) return true;

            // The effect plays at the old position, before the move.
            HatiFx.SendFx(1, transform.position, 1.2f);
            Rigidbody r = GetComponent<Rigidbody>();
            Vector3 lookAt = Geo.Flat(target.transform.position - spot).normalized;
            // Falls back to the current forward when the target stands on the spot, to avoid a
            // zero look direction.
            Quaternion rot = Quaternion.LookRotation(lookAt == Vector3.zero ? transform.forward : lookAt);
            // Transform, rigidbody and ZDO are all set to the same spot and rotation so that
            // physics and the network agree.
            transform.SetPositionAndRotation(spot, rot);
            if (r)
            {
                r.position = spot;
                r.rotation = rot;
                r.linearVelocity = Vector3.zero;
            }
            Zdo.SetPosition(spot);
            Zdo.SetRotation(rot);
            return true;
        }

        private void BeginProvoke(float delay, bool forceAttack)
        {
            // While one provocation is pending, later calls are ignored, and the first call's
            // forced flag wins.
            if (_provokeAt > 0f) return;
            _provokeAt = Time.time + delay;
            _provokeForced = forceAttack;
            Flare();
        }

        private void Provoke()
        {
            _provokeAt = -1f;
            // The chance grows with every earlier flight and is capped at 100. With a base of 40,
            // AttackPerFlee 15 and 2 flees, it is 70.
            float chance = Mathf.Min(100f, Zdo.GetFloat(K.AttackChance, 100f)
                + Cfg.AttackPerFlee.Value * Zdo.GetInt(K.Flees, 0));
            float roll = Random.value * 100f;
            bool attack = _provokeForced || roll < chance;
            Log.Info("Veilleur provoqué : jet " + roll.ToString("0") + " pour "
                + chance.ToString("0") + " % -> " + (attack ? "il attaque" : "il se dérobe"));
            _provokeForced = false;
            if (attack)
            {
                // Hunted records that he chose to attack; Leave reads it to decide whether to
                // announce his flight.
                Zdo.Set(K.Hunted, true);
                StartHunt();
            }
            else Retreat();
        }

        // Withdraws out of reach for a while.
        private void Retreat()
        {
            // Counts the flight, which raises the next attack chance. Sets the away deadline to a
            // random time between AwayMin and the larger of AwayMin and AwayMax, then runs visibly
            // for 2.5 s.
            Zdo.Set(K.Flees, Zdo.GetInt(K.Flees, 0) + 1, false);
            Zdo.Set(K.Hidden, false);
            Zdo.Set(K.AwayUntil, Clock.NowMs + (long)(Random.Range(Cfg.AwayMin.Value,
                Mathf.Max(Cfg.AwayMin.Value, Cfg.AwayMax.Value)) * 1000f));
            SetPhase(Phase.Away);
            _fleeEnd = Time.time + 2.5f;
            ZPackage w = new ZPackage();
            w.Write(transform.position);
            w.Write(AggroRadius);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc.Warn, w);
        }

        /// <summary>
        /// Away has two stages. First he runs visibly, then he hides and relocates. Once hidden, he
        /// waits until the away deadline has passed, a player is near, and the retry timer allows
        /// it, and only then returns to Watch.
        /// </summary>
        private void UpdateAway()
        {
            SetAI(false);
            Player near;
            float dist;
            near = ClosestPlayer(transform.position, 400f, out dist);
            if (!Zdo.GetBool(K.Hidden, false))
            {
                // For the first 2.5 s he runs straight away from the nearest player; with nobody
                // near he hides at once.
                if (Time.time < _fleeEnd && near)
                {
                    Vector3 away = Geo.Flat(transform.position - near.transform.position).normalized;
                    if (away == Vector3.zero) away = -transform.forward;
                    _character.SetRun(true);
                    _character.SetMoveDir(away);
                    _character.SetLookDir(away, 0f);
                }
                else
                {
                    _character.SetMoveDir(Vector3.zero);
                    HatiFx.SendFx(1, transform.position + Vector3.up, 1.6f);
                    Zdo.Set(K.Hidden, true);
                    // First tries a post 15 m farther out, then the normal post distance.
                    if (near && !Relocate(near, 15f)) Relocate(near, 0f);
                }
            }
            else
            {
                _character.SetMoveDir(Vector3.zero);
                if (Clock.NowMs < Zdo.GetLong(K.AwayUntil, 0L) || !near || Time.time < _awayRetryAt)
                    return;
                float radius = Mathf.Max(6f, AggroRadius);
                // He repositions only when the player is too close or too far; otherwise he
                // reappears where he is.
                if (dist < radius + 15f || dist > FarLimit(radius))
                {
                    if (!Relocate(near, 15f) && !Relocate(near, 0f))
                    {
                        // If both relocation tries fail he stays hidden and tries again in 5 s.
                        _awayRetryAt = Time.time + 5f;
                        return;
                    }
                }
                Zdo.Set(K.Hidden, false);
                SetPhase(Phase.Watch);
                Face(near.transform.position);
                // A fresh warning and relocation delay start when he shows himself again.
                _warnAt = Time.time + 6f;
                _watchMoveAt = Time.time + RelocateDelay();
            }
        }

        // Any blow from a player while he is keeping his distance is taken as provocation.
        private void OnDamaged(float damage, Character attacker)
        {
            // Runs only on the owner. The hitter's name is written to the ZDO only when it
            // changes, so whoever owns him later can still name the victor.
            if (!_nview || !_nview.IsOwner() || _leaving) return;
            Player who = attacker as Player;
            if (who != null)
            {
                _lastHitter = who;
                string hitter = who.GetPlayerName();
                if (Zdo != null && Zdo.GetString(K.LastHitter, "") != hitter)
                    Zdo.Set(K.LastHitter, hitter);
            }
            // Only during Watch does a player's blow provoke him, after 0.25 s.
            if (CurrentPhase != Phase.Watch) return;
            if (attacker && attacker.IsPlayer())
                BeginProvoke(0.25f, false);
        }

        internal string LastHitterName
        {
            get
            {
                // Prefers the stored name and falls back to the attacker of the last hit; the
                // result is never null.
                string saved = Zdo != null ? Zdo.GetString(K.LastHitter, "") : "";
                if (string.IsNullOrEmpty(saved) && _character && _character.m_lastHit != null)
                {
                    Player attacker = _character.m_lastHit.GetAttacker() as Player;
                    if (attacker != null) saved = attacker.GetPlayerName();
                }
                return saved ?? "";
            }
        }

        // After a while with nobody near him, he hands back to the watching post.
        private bool TryReturnToWatch()
        {
            // Only in Watcher mode, only before the eclipse, and only for a wolf with an aggro
            // radius.
            if (Cfg.Mode.Value != SpawnMode.Watcher) return false;
            if (Eclipse || AggroRadius <= 0f) return false;
            float d;
            // Any player within 110 m resets the count, so 25 s in a row without one are needed.
            if (ClosestPlayer(transform.position, 110f, out d)) { _awayTime = 0f; return false; }
            _awayTime += Time.deltaTime;
            if (_awayTime < 25f) return false;
            _awayTime = 0f;
            if (Combat) Combat.Cancel();
            // Clearing PackDone lets the next hunt spawn a new pack.
            Zdo.Set(K.PackDone, false);
            SetPhase(Phase.Watch);
            SetAI(false);
            _ai.SetAlerted(false);
            _warnAt = Time.time + 10f;
            _watchMoveAt = Time.time + 3f;
            HatiFx.SendFx(1, transform.position, 2f);
            return true;
        }

        private void UpdateStalk()
        {
            SetAI(false);
            _character.SetMoveDir(Vector3.zero);
            float dist;
            Player near = ClosestPlayer(transform.position, 250f, out dist);
            if (near) Face(near.transform.position);

            // A player coming close ends stalking early, and so does running out of stalk time.
            bool playerClose = near && dist < Cfg.StalkVanishDistance.Value;
            if (Fake)
            {
                // A fake wolf leaves quietly instead of hunting.
                if (playerClose || _phaseTime > _stalkDuration) Leave(false);
            }
            else
            {
                if (playerClose || _phaseTime > _stalkDuration) StartHunt();
            }
        }

        private void StartHunt()
        {
            SetPhase(Phase.Hunt);
            SetAI(true);
            _ai.SetHuntPlayer(true);
            _ai.SetAlerted(true);
            // The first howl comes 6 to 10 s into the hunt.
            _nextHowl = Time.time + Random.Range(6f, 10f);
            Zdo.Set(K.HuntStart, Clock.NowMs);
            if (Combat) Combat.OnHuntStart();
            SpawnPack();
            HatiFx.Broadcast(Mana ? "$hati_msg_managarmr" : Skoll ? "$hati_msg_skoll" : "$hati_msg_hunt",
                transform.position, 300f);
            // The plain Hati passes null, so no marked player is told.
            TellMarked(Mana ? "$hati_msg_marked_mana" : Skoll ? "$hati_msg_marked_skoll" : null);
        }

        // Tells the marked player, and only him, that the wolf came for him.
        private void TellMarked(string key)
        {
            // Messages only the first player whose name matches the mark, and stops there even
            // when that player has no owner to send to. The zero position with a huge range makes
            // the message reach him wherever he is.
            string mark = Zdo.GetString(K.Mark, "");
            if (key == null || string.IsNullOrEmpty(mark)) return;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (!p || p.GetPlayerName() != mark) continue;
                var nv = p.GetComponent<ZNetView>();
                long to = nv && nv.GetZDO() != null ? nv.GetZDO().GetOwner() : 0L;
                if (to == 0L) return;
                ZPackage w = new ZPackage();
                w.Write(key);
                w.Write(Vector3.zero);
                w.Write(1e9f);
                ZRoutedRpc.instance.InvokeRoutedRPC(to, Rpc.Msg, w);
                return;
            }
        }

        // Picks the player to fight: the nearest for the plain wolf, a weighted choice for the others.
        private Player FocusTarget()
        {
            // The plain Hati follows the AI's target and falls back to the nearest player within
            // 60 m.
            Player aiTarget = _ai.m_targetCreature as Player;
            if (Kind == (int)WolfKind.Hati)
            {
                if (!aiTarget || aiTarget.IsDead())
                {
                    float d;
                    aiTarget = ClosestPlayer(transform.position, 60f, out d);
                }
                return aiTarget;
            }

            // Other wolves rescore every 4 to 7 s, or at once if the focus is gone or dead.
            if (Time.time >= _retargetAt || !_focus || _focus.IsDead())
            {
                _retargetAt = Time.time + Random.Range(4f, 7f);
                string mark = Zdo.GetString(K.Mark, "");
                Player best = null;
                float bestScore = float.MinValue;
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (!p || p.IsDead()) continue;
                    float dist = Vector3.Distance(p.transform.position, transform.position);
                    if (dist > 70f) continue;
                    // Score: minus the distance, +20 for the marked player, +8 for the last
                    // hitter, +6 for a focus held under 12 s or -18 after that, plus a random 0 to
                    // 8. A marked player at 30 m scores -10 to -2, and a last hitter at 15 m
                    // scores -7 to 1.
                    float score = -dist;
                    if (mark.Length > 0 && p.GetPlayerName() == mark) score += 20f;
                    if (p == _focus) score += (Time.time - _focusSince < 12f) ? 6f : -18f;
                    if (p == _lastHitter) score += 8f;
                    score += Random.Range(0f, 8f);
                    if (score > bestScore) { bestScore = score; best = p; }
                }
                if (best && best != _focus) { _focus = best; _focusSince = Time.time; }
                if (_focus)
                {
                    // Pushes the choice into the AI and sets its retarget timer to 8 so the AI
                    // keeps it.
                    _ai.m_targetCreature = _focus;
                    _ai.m_updateTargetTimer = 8f;
                }
            }
            // If no player scored, the AI's own target is used.
            if (!_focus || _focus.IsDead()) return aiTarget;
            return _focus;
        }

        // The flame wolf changes aspect as he loses ground; each threshold crossed once.
        private bool StanceCheck()
        {
            // Only the Mánagarmr changes stance.
            if (!Mana) return false;
            float health = HealthFraction;
            int step = 0;
            float[] bars = Cfg.StanceThresholds();
            for (int i = 0; i < bars.Length; i++)
                if (health < bars[i]) step++;
            // Steps only go up, so each threshold acts once. A big hit can skip a step, for
            // example going straight from 0 to 2, which is ice.
            if (step <= Zdo.GetInt(K.StanceStep, 0)) return false;
            Zdo.Set(K.StanceStep, step, false);
            bool fire = step % 2 == 1;
            Zdo.Set(K.Stance, fire ? 1 : 0, false);
            HatiFx.Broadcast(fire ? "$hati_msg_stance_fire" : "$hati_msg_stance_ice",
                transform.position, 250f);
            Log.Info("Mánagarmr passe en posture de " + (fire ? "feu" : "glace")
                + " (" + health.ToString("P0") + " de PV).");
            // Each change triggers a howl, which becomes the swallow if he is below the eclipse
            // threshold and has not had it yet. Returning true ends this hunt frame.
            StartHowl(!Eclipse && health < EclipseThreshold);
            return true;
        }

        private void UpdateHunt()
        {
            // An attack in progress runs alone until it finishes.
            if (Combat && Combat.Busy) { Combat.Tick(); return; }
            if (TryReturnToWatch()) return;
            // If no howl time is set, the first howl comes after half the interval.
            if (_nextHowl <= 0f) _nextHowl = Time.time + Cfg.HowlInterval.Value * 0.5f;
            if (StanceCheck()) return;
            // Once below the threshold he does the swallow howl, which sets Eclipse so it happens
            // only once.
            if (!Eclipse && _character.GetHealthPercentage() < EclipseThreshold)
            {
                StartHowl(true);
                return;
            }
            if (Time.time >= _nextHowl)
            {
                StartHowl(false);
                return;
            }
            // In Perimeter mode the Perimeter helper drives the AI instead of switching it on.
            if (Cfg.BaseBehaviour.Value == BaseMode.Perimeter) Perimeter.Apply(_character, _ai);
            else SetAI(true);
            Player target = FocusTarget();
            // In Perimeter mode a target inside a base gets no attacks.
            if (Combat && target
                && (Cfg.BaseBehaviour.Value != BaseMode.Perimeter
                    || !Geo.InBase(target.transform.position, 0f)))
                Combat.Think(target);
        }

        private void StartHowl(bool swallow)
        {
            SetPhase(swallow ? Phase.Swallow : Phase.Howl);
            // The eclipse flag is never cleared here, so the swallow happens at most once.
            if (swallow) Zdo.Set(K.Eclipse, true);
            SetAI(false);
            _howlFired = false;
            ZPackage w = new ZPackage();
            w.Write(Zdo.m_uid);
            w.Write(transform.position);
            w.Write(Cfg.ShockRadius.Value);
            w.Write(swallow);
            w.Write(Fire);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc.HowlStart, w);
        }

        /// <summary>
        /// Timeline: the effects fire once after 0.9 s, and after 4.4 s the hunt resumes, with the
        /// next howl one interval times 0.9 to 1.1 later.
        /// </summary>
        private void UpdateHowl(bool swallow)
        {
            _character.SetMoveDir(Vector3.zero);
            float dist;
            Player near = ClosestPlayer(transform.position, 120f, out dist);
            if (near) Face(near.transform.position);

            if (!_howlFired && _phaseTime > 0.9f)
            {
                _howlFired = true;
                HowlEffects(swallow);
            }
            if (_phaseTime > 4.4f)
            {
                SetPhase(Phase.Hunt);
                SetAI(true);
                _nextHowl = Time.time + Cfg.HowlInterval.Value * Random.Range(0.9f, 1.1f);
            }
        }

        /// <summary>
        /// Run on the owner only. It tells every client about the howl, then damages each living
        /// player within the shock radius.
        /// </summary>
        private void HowlEffects(bool swallow)
        {
            ZPackage w = new ZPackage();
            w.Write(Zdo.m_uid);
            w.Write(transform.position);
            w.Write(Cfg.FireRadius.Value);
            w.Write(swallow);
            w.Write(Fire);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc.Howl, w);

            if (swallow)
                HatiFx.Broadcast(Skoll ? "$hati_msg_skoll_eclipse" : "$hati_msg_eclipse",
                    transform.position, 300f);

            // The shock uses the tier bite scaled by grudge. With a bite of 100 and a share of
            // 0.3, the shock is 30 blunt, or 15 blunt plus 15 fire when Fire is true.
            float bite = Tiers.Bite(Tier) * (1f + Zdo.GetInt(K.Grudge, 0) * Cfg.GrudgeDamagePercent.Value / 100f);
            foreach (Player p in Player.GetAllPlayers())
            {
                if (!p || p.IsDead() || Vector3.Distance(p.transform.position, transform.position) > Cfg.ShockRadius.Value) continue;
                HitData hit = new HitData();
                hit.m_damage.m_blunt = bite * Cfg.ShockShare.Value * (Fire ? 0.5f : 1f);
                if (Fire) hit.m_damage.m_fire = bite * Cfg.ShockShare.Value * 0.5f;
                hit.m_point = p.GetCenterPoint();
                hit.m_dir = Geo.Flat(p.transform.position - transform.position).normalized;
                hit.m_pushForce = 120f;
                hit.m_staggerMultiplier = 4f;
                hit.m_blockable = false;
                hit.m_dodgeable = true;
                hit.m_statusEffectHash = HatiPlugin.FearHash;
                hit.SetAttacker(_character);
                // The flag is set only around this Damage call, and finally clears it even if
                // Damage throws.
                CombatPatches.SkipScaling = true;
                try { p.Damage(hit); } finally { CombatPatches.SkipScaling = false; }
            }
        }

        private void SpawnPack()
        {
            // PackDone lets only one pack spawn until TryReturnToWatch clears it.
            if (Zdo.GetBool(K.PackDone, false) || !HatiSpawner.ShadowPrefab) return;
            Zdo.Set(K.PackDone, true);
            int tier = Tier;
            int players = HatiFamily.PlayersNear(transform.position);
            // Example: PackCount 3 with 1 extra wolf per additional player and 3 players gives 5,
            // capped at PackCap.
            int wolves = Mathf.Min(Cfg.PackCap.Value,
                Tiers.PackCount(tier) + Cfg.GroupPackWolves.Value * (players - 1));
            float health = Tiers.PackHealth(tier);
            // Each shadow wolf's bite share is scaled by the same BaseBite ratio as the boss.
            float share = Tiers.Bite(tier) * Cfg.PackBiteShare.Value / Mathf.Max(1f, BaseBite);
            for (int i = 0; i < wolves; i++)
            {
                Vector3 p = HatiSpawner.Around(transform.position, 4f, 10f);
                var go = Object.Instantiate(HatiSpawner.ShadowPrefab, p, transform.rotation);
                ShadowWolf wolf = go.GetComponent<ShadowWolf>();
                if (wolf) wolf.InitOwner(Zdo.m_uid, health, share);
                HatiFx.SendFx(1, p, 1.2f);
            }
            Log.Info("Meute d'ombre : " + wolves + " loups de " + health.ToString("0") + " PV.");
        }

        // Restores a little health for each player who falls near him, up to a capped number of times.
        private void SoulCheck()
        {
            // A player the first time he is seen is only recorded; only a later change from alive
            // to dead heals the wolf.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (!p || Vector3.Distance(p.transform.position, transform.position) > 100f) continue;
                ZDOID id = p.GetZDOID();
                bool dead = p.IsDead();
                bool wasDead;
                if (_dead.TryGetValue(id, out wasDead) && !wasDead && dead)
                {
                    int souls = Zdo.GetInt(K.Souls, 0);
                    if (souls < Cfg.SoulHealMax.Value)
                    {
                        // Each heal shrinks by the decay. At 10 % with a decay of 0.5, the heals
                        // are 10 %, 5 %, 2.5 %, up to SoulHealMax times.
                        float pct = (Mana ? Cfg.ManagarmrSoulHeal.Value : Cfg.SoulHealPercent.Value)
                            * Mathf.Pow(Cfg.SoulHealDecay.Value, souls);
                        _character.Heal(_character.GetMaxHealth() * pct / 100f, true);
                        Zdo.Set(K.Souls, souls + 1, false);
                        HatiFx.SendFx(2, p.transform.position, 1f);
                    }
                }
                _dead[id] = dead;
            }
        }

        // Leave(true): his time is up, and a wolf that fought announces his flight.
        // Leave(false): he leaves quietly.
        private void Leave(bool dawn)
        {
            // Guards against a second call; OwnerUpdate and OnDamaged also stop once _leaving is
            // set.
            if (_leaving) return;
            _leaving = true;
            // A watcher who never attacked is not counted as having fled.
            bool walkedAway = !Spectral || Zdo.GetBool(K.Hunted, false);
            if (dawn && !Fake && !_character.IsDead() && walkedAway)
            {
                HatiRuntime.SendOutcome(Outcome.Fled, false, Kind, false, "");
                // The Mánagarmr's range of 1e9 reaches every player.
                HatiFx.Broadcast(Skoll ? "$hati_msg_skoll_dusk"
                    : Mana ? "$hati_msg_mana_dawn" : "$hati_msg_dawn",
                    transform.position, Mana ? 1e9f : 300f);
            }
            HatiFx.SendFx(1, transform.position, 3f);
            // Destroyed through ZNetScene so the networked object goes away on every client.
            ZNetScene.instance.Destroy(gameObject);
        }

        private void OnDeath()
        {
            // Only the owner reports a real wolf's death, so the outcome and drops happen once.
            if (Fake) return;
            if (!_nview || !_nview.IsOwner()) return;
            string victor = LastHitterName;
            HatiRuntime.SendOutcome(Outcome.Killed, false, Kind, false, victor);
            HatiFx.Broadcast(Mana ? "$hati_msg_managarmr_killed"
                : Skoll ? "$hati_msg_skoll_killed" : "$hati_msg_killed",
                transform.position, 400f);
            HatiVanish.Send(this);
            Vector3 at = transform.position;
            // Sköll drops his own loot; the others drop 3 to 5 pelts, and the Mánagarmr also gets
            // a bonus drop.
            if (Skoll) HatiItems.DropSkoll(at);
            else HatiItems.DropPelts(Tier, Random.Range(3, 6), at);
            if (Mana) HatiItems.DropManagarmrBonus(at, Tier);
            Log.Info(Title + " vaincu" + (string.IsNullOrEmpty(victor) ? "" : " par " + victor)
                + " : il se dissipe dans la brume.");
        }

        /// <summary>
        /// Writing the phase to the ZDO is the only way phases change; each client's Update picks
        /// it up.
        /// </summary>
        private void SetPhase(Phase p) { if (Zdo != null) Zdo.Set(K.Phase, (int)p, false); }

        private void SetAI(bool on) { AiControl.Set(_ai, on); }

        private void Face(Vector3 point)
        {
            Vector3 dir = Geo.Flat(point - transform.position);
            // Directions shorter than 0.1 m are ignored, so facing a point under his feet does not
            // spin him.
            if (dir.sqrMagnitude > 0.01f) _character.SetLookDir(dir.normalized, 0f);
        }

        /// <summary>
        /// Only players strictly closer than range count. With none, it returns null and dist stays
        /// equal to range.
        /// </summary>
        internal static Player ClosestPlayer(Vector3 from, float range, out float dist)
        {
            Player best = null;
            dist = range;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (!p || p.IsDead()) continue;
                float d = Vector3.Distance(p.transform.position, from);
                if (d < dist) { dist = d; best = p; }
            }
            return best;
        }

        private void RPC_Cmd(long sender, int cmd)
        {
            // 1 starts the hunt or forces an attack, 2 howls, 3 swallows, 4 flips the Mánagarmr's
            // stance with a howl, 9 leaves quietly, and 10 provokes a watcher.
            if (!_nview.IsOwner()) return;
            switch (cmd)
            {
                case 1:
                    if (CurrentPhase == Phase.Stalk) StartHunt();
                    else if (Spectral)
                    {
                        Zdo.Set(K.Hidden, false);
                        _provokeForced = true;
                        Provoke();
                    }
                    break;
                case 2: StartHowl(false); break;
                case 3: StartHowl(true); break;
                case 4:
                    if (Mana)
                    {
                        Zdo.Set(K.Stance, FireStance ? 0 : 1, false);
                        StartHowl(false);
                    }
                    break;
                case 9: Leave(false); break;
                case 10: if (CurrentPhase == Phase.Watch) BeginProvoke(0.25f, false); break;
            }
        }

        /// <summary>
        /// Goes through the RPC so that only the owner acts on it.
        /// </summary>
        internal void Command(int cmd) { _nview.InvokeRPC("Hati_Cmd", cmd); }

        internal void RequestBind(int kind) { _nview.InvokeRPC("Hati_Bind", kind); }

        // Plays the flare effect on every client.
        internal void Flare()
        {
            if (_nview && _nview.IsValid()) _nview.InvokeRPC(ZNetView.Everybody, "Hati_Flare");
        }

        // kind 1 binds him once, only below the health threshold; kind 2 stuns and reveals him
        // during the eclipse.
        private void RPC_Bind(long sender, int kind)
        {
            // Kind 1 works once and only below GleipnirHealth; it sets both the bound and the
            // Gleipnir deadline. Kind 2 works only during the eclipse and not while he is
            // revealed; it keeps the later of the current bind and the stun.
            if (!_nview.IsOwner() || Fake || _character.IsDead()) return;
            long now = Clock.NowMs;
            if (kind == 1)
            {
                if (BindUsed || HealthFraction >= Cfg.GleipnirHealth.Value) return;
                Zdo.Set(K.BindUsed, true);
                Zdo.Set(K.BoundUntil, now + (long)(Cfg.GleipnirSeconds.Value * 1000f));
                Zdo.Set(K.GleipnirUntil, now + (long)(Cfg.GleipnirSeconds.Value * 1000f));
                HatiFx.Broadcast(Skoll ? "$hati_msg_bound_skoll"
                    : Mana ? "$hati_msg_bound_mana" : "$hati_msg_bound",
                    transform.position, 200f);
            }
            else if (kind == 2)
            {
                if (!Eclipse || Revealed) return;
                Zdo.Set(K.BoundUntil, System.Math.Max(Zdo.GetLong(K.BoundUntil, 0L),
                    now + (long)(Cfg.SunstoneStun.Value * 1000f)));
                Zdo.Set(K.RevealUntil, now + (long)(Cfg.SunstoneReveal.Value * 1000f));
                HatiFx.Broadcast(Skoll ? "$hati_msg_revealed_skoll"
                    : Mana ? "$hati_msg_revealed_mana" : "$hati_msg_revealed",
                    transform.position, 200f);
            }
        }
        /// <summary>
        /// Written by Update every frame and read by OnDestroy.
        /// </summary>
        private ZDOID _uid = ZDOID.None;
        private float _lastHealth = 1f;
    }
}
