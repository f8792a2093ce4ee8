/*
 * Turns each frame's root motion, ground queries and behaviour inputs into a procedural wolf pose
 * on a WolfRig. Update measures the root's velocity and yaw rate, sets the gait blend, phase and
 * cadence, and then runs a fixed chain of controllers that each add onto one zeroed Pose. After
 * the controllers, Feet steps each paw between planted, swinging and free states, and Apply writes
 * the body, spine, neck, head, legs (through the rig's IK), tail, ears and jaw. Controllers ask
 * for a limb to leave the gait through the free-limb arrays, which Update clears at the start of
 * every frame. Feet runs before Apply, so any body-frame target it converts uses the body frame
 * Apply stored on the previous frame.
 */
using System;

namespace Hati.Anim
{
    // Procedural wolf animation on plain Transforms. Gait, foot placement, terrain draping and all state poses are
    // computed in the visual frame (local to the body) and only draped against the local terrain at the end.
    internal sealed class WolfMotion
    {
        /// <summary>
        /// Planted feet hold a fixed world position, Swing feet travel from From to To, and Free
        /// feet follow a target a controller supplies.
        /// </summary>
        private enum FS { Planted, Swing, Free }
        private sealed class Foot                         // per-limb state
        {
            /// <summary>
            /// L is the rig limb this foot drives; State chooses the branch taken in Feet, FootY
            /// and Apply.
            /// </summary>
            public Limb L; public FS State;
            /// <summary>
            /// Pos is the current sole point in world space; From and To are the ends of the
            /// current swing, and Nrm and ToN are the ground normals at the plant point and at the
            /// swing target.
            /// </summary>
            public V3 Pos, From, To, Nrm = V3.Up, ToN = V3.Up; // world
            /// <summary>
            /// S is swing progress from 0 to 1, advanced at Rate per second; Lift is the swing apex
            /// height; PlantT counts seconds since the last plant; Toe is the toe curl in degrees,
            /// and LiftToe keeps its value at lift-off so Apply can fade it out; Met is the
            /// smoothed hind metatarsal pitch.
            /// </summary>
            public float Yaw, FromYaw, S, Rate, Lift, PlantT, PrevP, Curl, Toe, LiftToe, Met;
            /// <summary>
            /// MetInit lets the first IK frame use the raw metatarsal angle. Idle marks a step not
            /// timed by the gait. Reach is set in Apply when the IK reports a reach error on a
            /// planted foot, and it feeds the overreach lift and the idle re-step score.
            /// </summary>
            public bool MetInit, Idle, Reach; public int LiftCycle = int.MinValue; // last gait cycle lifted in
        }
        /// <summary>
        /// Built again from zero each frame; every controller adds its part, so the final pose is
        /// the sum of all active behaviours.
        /// </summary>
        private struct Pose                               // procedural pose from controllers
        {
            /// <summary>
            /// Visual-space units are rig units; ToWorld multiplies them by the model scale.
            /// </summary>
            public V3 Off;                               // visual-space offset
            /// <summary>
            /// All Pose angles are in degrees, since Apply passes them straight to Q.AngleAxis.
            /// </summary>
            public float Pitch, Roll, Yaw;               // visual-space euler
            /// <summary>
            /// Hind, clamped to 0..1 in Apply, slides the body pivot from mid-body toward the
            /// hindquarters; Flex pitches the spine chain and Bend yaws it.
            /// </summary>
            public float Hind, Flex, Bend;
            /// <summary>
            /// Apply clamps Jaw to 0..50 and EarBack to -20..60 degrees; the other head values are
            /// clamped after the look offsets are added.
            /// </summary>
            public float NeckPitch, NeckYaw, HeadPitch, HeadYaw, HeadRoll, Jaw, EarBack, EarOut, TailUp;
            public float LookW;                          // how much look-target modulates NeckYaw/Pitch, HeadYaw/Pitch
        }

        /// <summary>
        /// Gravity in units per second squared, used for the Froude number, the cadence floor and
        /// the turn lean.
        /// </summary>
        private const float G = 9.81f;
        /// <summary>
        /// The bite timings are in seconds of WolfInput.AttackTime; each side reaches its hit at
        /// its own time.
        /// </summary>
        private const float BiteLen = 1.2f;
        private const float BiteHitL = 0.419f;
        private const float BiteHitR = 0.493f;
        /// <summary>
        /// ClawHit is the AttackTime at which the striking paw reaches the ground and gets planted.
        /// </summary>
        private const float ClawLen = 1.033f;
        private const float ClawHit = 0.503f;

        /// <summary>
        /// Move timings in seconds of MoveTime: the breath and spin last this long after the
        /// wind-up, the dash runs DashTime in total, and ShadowStep sinks over StepVanish.
        /// </summary>
        public static float BreathTime = 2.4f;
        public static float SweepSpin = 0.5f;
        public static float DashTime = 0.55f;
        public static float StepVanish = 0.25f;

        // walk / trot / gallop per-limb phase offsets
        private static readonly float[] OffWalk = { 0.25f, 0.75f, 0.00f, 0.50f };
        /// <summary>
        /// Index order follows rig.Limbs, which Terrain reads as front-left, front-right,
        /// hind-left, hind-right. In a trot, 0 and 3 share 0.5 and 1 and 2 sit near 0 (1.02 wraps
        /// to 0.02), giving diagonal pairs; the walk steps in the order 2, 0, 3, 1.
        /// </summary>
        private static readonly float[] OffTrot = { 0.50f, 1.02f, 0.00f, 0.50f };
        /// <summary>
        /// In a gallop the hind pair lands at 0 and 0.1 and the front pair at 0.5 and 0.6.
        /// </summary>
        private static readonly float[] OffGal  = { 0.50f, 0.60f, 0.00f, 0.10f };

        /// <summary>
        /// The rig this instance writes to; Apply resets it and rebuilds the pose from rest every
        /// frame.
        /// </summary>
        public readonly WolfRig R;
        /// <summary>
        /// Feet share the indexing of rig.Limbs and the per-limb arrays below.
        /// </summary>
        private readonly Foot[] _f = new Foot[4];
        /// <summary>
        /// Rest sole positions in unscaled body space; NeutralWorld turns them into world
        /// footholds.
        /// </summary>
        private readonly V3[] _neutral = new V3[4];
        private readonly float _hip;                       // body-frame hip height at rest
        /// <summary>
        /// Pivots the body rotates about: _pivotMid sits between the front and hind soles, and
        /// _pivotHind sits low over the hind soles for rearing and crouching on the hind legs.
        /// </summary>
        private readonly V3 _pivotMid, _pivotHind;
        /// <summary>
        /// Seeded, so idle scans, sniffs and ear twitches repeat for the same seed and the same
        /// inputs.
        /// </summary>
        private readonly Random _rng;
        /// <summary>
        /// False until the first Update, which calls Init to snapshot the root and plant the feet.
        /// </summary>
        private bool _init;
        private float _t;                                // animation clock
        private float _S = 1f, _L = 1f;                    // model scale / hip height in world units
        private V3 _rootPos;                             // previous root (world)
        private Q _rootRot = Q.Identity;
        /// <summary>
        /// _vel is the smoothed measured root velocity; _velFlat is its horizontal part and drives
        /// gait speed and foot prediction.
        /// </summary>
        private V3 _vel, _velFlat;
        /// <summary>
        /// _yaw is the root heading in degrees (0 faces +z); _yawRate is the smoothed turn rate in
        /// degrees per second.
        /// </summary>
        private float _yaw, _yawRate;
        /// <summary>
        /// _fwd is the signed speed along the facing, and _accFwd its smoothed rate of change, used
        /// for acceleration pitch.
        /// </summary>
        private float _fwd, _prevFwd, _accFwd;
        /// <summary>
        /// _vyTakeoff is the smoothed vertical speed at the moment the wolf left the ground, with a
        /// floor of 1, so the pounce can tell how far through its arc the body is.
        /// </summary>
        private float _vy, _vyTakeoff;
        private bool _air;                               // airborne flag (hysteresis)
        /// <summary>
        /// _airW and _swimW are 0..1 blend weights. _landT starts at -10 so no landing reaction
        /// plays at startup.
        /// </summary>
        private float _airW, _swimW, _airT, _landT = -10f; // _airT: time airborne
        private bool _moving;                            // moving flag (hysteresis)
        private float _stillT;
        /// <summary>
        /// _phase counts gait cycles and grows by _freq * dt only while moving; _duty is the
        /// fraction of a cycle a foot stays planted.
        /// </summary>
        private float _phase, _duty = 0.62f, _freq = 0.5f;   // gait state
        private float _swingH, _wT, _wG, _movW;              // step height, trot-blend, gallop-blend, moving-blend
        private float _stride;
        private readonly float[] _off = new float[4];    // per-limb gait phase offsets
        private float _nextIdleStep = 0f;                 // idle re-step scheduler
        private float _terrY, _terrPitch, _terrRoll;     // smoothed terrain draping (visual space)
        private float _flex;                             // smoothed spine flex
        /// <summary>
        /// _bodyY is this frame's stance rise target and _bodyVy its smoothed rate of change, which
        /// the tail reacts to.
        /// </summary>
        private float _bodyY, _bodyVy;                   // stance-driven body rise/fall
        private Spring _hx, _hz, _hp, _hr, _hh, _land;   // hit displacement/pitch/roll/flinch, landing
        /// <summary>
        /// _lookYaw and _lookPitch are the smoothed look angles; _earFlickT is when the last hit
        /// landed.
        /// </summary>
        private float _lookYaw, _lookPitch, _earFlickT = -10f;
        /// <summary>
        /// _scanYaw and _scanPitch hold the idle gaze target; _sniffUntil is the end time of the
        /// current ground sniff.
        /// </summary>
        private float _scanYaw, _scanPitch, _nextScan, _sniffUntil = -1f;
        /// <summary>
        /// _alert is the smoothed alertness input; the ear twitch fields hold the next twitch time
        /// and when each ear last started one.
        /// </summary>
        private float _alert, _nextEarTw = 1.5f, _earTwL = -10f, _earTwR = -10f;
        /// <summary>
        /// _fatigue, from 0 to 1, builds while galloping and speeds up breathing and panting;
        /// _swimPhase is the paddling clock in cycles.
        /// </summary>
        private float _fatigue, _swimPhase;
        /// <summary>
        /// One spring per tail segment for pitch and one for yaw, base segment first.
        /// </summary>
        private readonly Spring[] _tailPitch = new Spring[4], _tailYaw = new Spring[4];
        /// <summary>
        /// The previous frame's attack and attack time, compared each frame to detect that a new
        /// attack has started.
        /// </summary>
        private WolfAttack _lastAttack;
        private float _lastAttackT = -1f;
        /// <summary>
        /// Starts at 1 so the first claw attack, which toggles it, strikes with leg 0 (front-left).
        /// </summary>
        private int _clawLeg = 1;
        /// <summary>
        /// Latches the claw paw's plant so it happens once per attack instead of every frame.
        /// </summary>
        private bool _clawPlanted;
        /// <summary>
        /// Free-limb requests: a controller sets a weight, a curl and a target either in body space
        /// or in world space. Update clears them each frame and Feet reads them after all
        /// controllers have run.
        /// </summary>
        private readonly float[] _freeW = new float[4];  // per-leg free-limb weight
        private readonly float[] _freeCurl = new float[4];
        private readonly V3[] _freeBody = new V3[4];
        private readonly bool[] _freeIsWorld = new bool[4];
        private readonly V3[] _freeWorld = new V3[4];
        private int _lastMove; private float _lastMoveT;  // re-trigger latch
        /// <summary>
        /// Latch so the Stomp impact plants the forepaws once per move.
        /// </summary>
        private bool _slamPlanted;

        /// <summary>
        /// Filled by Apply only while DebugOn is set.
        /// </summary>
        public bool DebugOn; public string Debug { get; private set; } = "";
        /// <summary>
        /// Apply sets these near its end, so any BodyToVis call made by controllers or Feet uses
        /// the previous frame's body frame.
        /// </summary>
        private V3 _bodyPivot, _bodyOff; private Q _bodyQ = Q.Identity;   // body frame (for BodyToVis)
        /// <summary>
        /// Scratch buffer shared by Terrain and by the tail in Apply; each fills all four entries
        /// before reading them.
        /// </summary>
        private readonly float[] _tmp4 = new float[4];
        /// <summary>
        /// Per-leg ankle targets and paw rotations, both in visual space, computed in Apply and
        /// handed to the leg IK.
        /// </summary>
        private readonly V3[] _joint = new V3[4];
        private readonly Q[] _paw = new Q[4];

        // ---------------------------------------------------------------- construction

        public WolfMotion(WolfRig rig, int seed)
        {
            // The random stream depends only on the seed, so two wolves with different seeds scan
            // and twitch out of step.
            R = rig; _rng = new Random(seed);
            // The rest height of the left-hind limb's A bone serves as the hip height, the
            // reference length for gait and stepping.
            _hip = rig.RestWp[rig.LH.A].y;
            // Each Foot binds to its rig limb; the neutral spot is that limb's rest sole.
            for (int i = 0; i < 4; i++) { _f[i] = new Foot { L = rig.Limbs[i] }; _neutral[i] = rig.Limbs[i].RestSole; }
            // Mean z of the hind rest soles, and on the next line of the front ones.
            float zR = (rig.LH.RestSole.z + rig.RH.RestSole.z) * 0.5f;
            float zF = (rig.LF.RestSole.z + rig.RF.RestSole.z) * 0.5f;
            // Mid-body pivot at 62% of hip height, halfway between the front and hind sole rows.
            _pivotMid = new V3(0, _hip * 0.62f, (zR + zF) * 0.5f);
            _pivotHind = new V3(0, _hip * 0.12f, zR - 0.03f);           // sit ~ hindquarters
            // The first idle scan comes at t = 2 s and the first ear twitch at t = 1.5 s.
            _nextScan = 2f; _nextEarTw = 1.5f;
        }

        // ---------------------------------------------------------------- frames

        private V3 ToVis(V3 w) { return _rootRot.Inverse * (w - _rootPos) / _S; }
        /// <summary>
        /// Inverse of ToVis: rotate and scale a visual-space point, then add the root position.
        /// </summary>
        private V3 ToWorld(V3 v) { return _rootPos + _rootRot * (v * _S); }
        /// <summary>
        /// Directions only rotate, because scale does not change a direction.
        /// </summary>
        private V3 DirToVis(V3 d) { return _rootRot.Inverse * d; }

        /// <summary>
        /// Rotation of deg degrees about world up.
        /// </summary>
        private static Q Yaw(float deg) { return Q.AngleAxis(deg, V3.Up); }

        /// <summary>
        /// World foothold for foot i with the body at pos facing yaw; only heading is used, so root
        /// pitch and roll do not move the neutral spots.
        /// </summary>
        private V3 NeutralWorld(int i, V3 pos, float yaw)
        {
            // The neutral spot scales with the model, so a wolf at scale 2 stands twice as wide.
            return pos + Yaw(yaw) * (_neutral[i] * _S);
        }

        /// <summary>
        /// Asks the ground callback for the height and normal at (x, z), starting the probe 0.8 hip
        /// heights above p so surfaces slightly above the foot are still found.
        /// </summary>
        private float Ground(GroundFn g, V3 p, out V3 n)
        {
            // With no callback or no hit, the result is the root's height with an up normal.
            n = V3.Up;
            // A returned normal of very small length is replaced by world up before use.
            if (g != null && g(p.x, p.z, p.y + _L * 0.8f, out float h, out V3 hn))
            { n = hn.SqrLength > 0.01f ? hn.Normalized : V3.Up; return h; }
            return _rootPos.y;
        }

        // ---------------------------------------------------------------- tick

        public void Update(WolfInput I)
        {
            // dt is kept between 0.1 ms and 50 ms, so a long frame cannot produce a huge velocity
            // spike or overshoot the smoothing.
            float dt = M.Clamp(I.Dt, 0.0001f, 0.05f); _t += dt;
            // Scale is floored at 0.01 so the divisions by _S and _L stay finite.
            _S = Math.Max(0.01f, I.RootScale); _L = _hip * _S;

            // Heading comes from the root's forward vector projected into x and z.
            V3 fwd0 = I.RootRot * V3.Fwd;
            // atan2(x, z) gives 0 degrees for +z and 90 degrees for +x.
            float yawNow = M.Atan2(fwd0.x, fwd0.z) * M.Rad2Deg;
            // Re-initialises on the first frame and whenever the root jumps more than three hip
            // heights, so a teleport does not read as a huge velocity.
            if (!_init || V3.Dist(I.RootPos, _rootPos) > _L * 3f) Init(I, yawNow);

            // measured root motion
            V3 velMeasured = (I.RootPos - _rootPos) / dt;
            // Measured before _rootPos is overwritten; right after Init the root matches, so the
            // measured velocity is zero.
            float yawRateMeasured = M.DeltaAngle(_yaw, yawNow) / dt;
            _rootPos = I.RootPos; _rootRot = I.RootRot;
            // Velocity is smoothed at rate 12 to hide per-frame jitter in the root motion.
            _vel = M.Damp(_vel, velMeasured, 12f, dt); _velFlat = _vel.Flat;
            _yawRate = M.Damp(_yawRate, yawRateMeasured, 10f, dt); _yaw = yawNow;
            _vy = M.Damp(_vy, velMeasured.y, 14f, dt);
            _prevFwd = _fwd;
            // Forward speed projects the flat velocity onto the flat facing, so moving backwards
            // gives a negative value.
            _fwd = V3.Dot(_velFlat, fwd0.Flat.Normalized);
            // Finite-difference acceleration, smoothed at rate 5.
            _accFwd = M.Damp(_accFwd, (_fwd - _prevFwd) / dt, 5f, dt);

            // ground + air flag (hysteresis)
            float gh = Ground(I.Ground, _rootPos, out V3 unused); float rel = (_rootPos.y - gh) / _S;
            // The previous flag is kept so takeoff and landing can be detected as edges.
            bool airWas = _air;
            // Hysteresis in visual units: taking off needs the body more than 0.04 above ground
            // while not grounded, or more than 0.14 in any case; staying airborne needs more than
            // 0.025, and at least 0.06 if the grounded flag is set. Swimming clears the flag.
            if (I.Swimming) _air = false;
            else if (!_air) _air = !I.Grounded && rel > 0.04f || rel > 0.14f;
            else _air = rel > 0.025f && (!I.Grounded || rel >= 0.06f);
            // On takeoff, records the rising speed (at least 1) that the pounce compares against,
            // and restarts the air clock.
            if (_air && !airWas) { _vyTakeoff = Math.Max(_vy, 1f); _airT = 0f; }
            if (_air) { _airT += dt; }
            // On landing, kicks the landing spring downward by the fall speed: vy = -8 at scale 1
            // gives 8/4 = 2, clamped to 1.6, times 0.9 = 1.44.
            if (!_air && airWas) { _landT = _t; _land.V -= M.Clamp(-_vy / (_S * 4f), 0.1f, 1.6f) * 0.9f; }
            _airW = M.Damp(_airW, _air ? 1f : 0f, 10f, dt);
            // The swim blend changes more slowly (rate 4) than the air blend (rate 10).
            _swimW = M.Damp(_swimW, I.Swimming ? 1f : 0f, 4f, dt);

            // The gait runs first so every controller sees this frame's phase, duty and blend
            // weights.
            Gait(dt);

            // Free-limb requests last one frame; a controller that stops setting them hands the
            // limb back to Feet on the next frame.
            for (int i = 0; i < 4; i++) { _freeW[i] = 0f; _freeCurl[i] = 0f; _freeIsWorld[i] = false; }
            // Look weight starts at 1; controllers only scale it down.
            Pose pose = new Pose { LookW = 1f };
            _alert = M.Damp(_alert, M.Clamp01(I.Alert), 3f, dt);

            // Order matters: Air checks the free requests left by Moves, and Swim runs last, so
            // its free requests replace those of Air when both apply.
            Idle(ref pose, I, dt);
            Locomotion(ref pose, dt);
            Terrain(ref pose, dt);
            Attack(ref pose, I, dt);
            Reactions(ref pose, I, dt);
            Howl(ref pose, I);
            // Shadow wolves skip special moves entirely.
            if (!I.Shadow) Moves(ref pose, I, dt);    // shadow wolf: never a move
            Air(ref pose, dt);
            Swim(ref pose, I, dt);

            // Feet runs after the controllers so it sees this frame's free requests, and before
            // Apply so Apply's IK reaches for the updated feet.
            Feet(I, dt);
            Apply(ref pose, I, dt);
        }

        // ---------------------------------------------------------------- setup / gait

        private void Init(WolfInput I, float yaw)
        {
            // Snapshotting the root here makes the first measured velocity zero.
            _init = true; _rootPos = I.RootPos; _rootRot = I.RootRot; _yaw = yaw;
            _vel = _velFlat = V3.Zero; _yawRate = 0;
            // Every foot starts planted on the ground under its neutral spot.
            for (int i = 0; i < 4; i++)
            {
                Foot f = _f[i];
                V3 w = NeutralWorld(i, _rootPos, yaw);
                w.y = Ground(I.Ground, w, out V3 n);
                // PlantT = 1 lets a foot lift at once without waiting out the minimum stance time.
                f.Pos = w; f.Nrm = n; f.State = FS.Planted; f.Yaw = yaw; f.PlantT = 1f;
            }
            // Resets the start/stop state and the terrain draping; springs, clocks and gait blends
            // keep their values.
            _moving = false; _terrY = _terrPitch = _terrRoll = 0f;
        }

        // gait selection + speed: each foot has a fixed phase offset; blends walk -> trot -> gallop by Froude number.
        private void Gait(float dt)
        {
            // Froude number v²/(gL): with L = 0.8 and v = 2 it is 4 / 7.85 ≈ 0.51, in the
            // walk-to-trot range.
            float v = _velFlat.Length;
            float froude = v * v / (G * _L);
            // Turning in place counts as speed: the yaw rate in rad/s times 0.6 times scale,
            // weighted by a further 0.6 inside the root, so a pivot turn still steps.
            float weff = Math.Abs(_yawRate) * M.Deg2Rad * 0.6f * _S;
            float vEff = M.Sqrt(v * v + 0.36f * weff * weff);   // turning adds effective ground speed

            // The trot blend rises across Froude 0.2 to 0.55 and the gallop blend across 1.9 to
            // 2.9.
            float trotIn = M.S(M.InvLerp(0.2f, 0.55f, froude));
            float gallopIn = M.S(M.InvLerp(1.9f, 2.9f, froude));
            // The gallop blend follows more slowly (rate 2.5) than the trot blend (rate 3).
            _wT = M.Damp(_wT, trotIn, 3f, dt); _wG = M.Damp(_wG, gallopIn, 2.5f, dt);

            // Phase offsets blend walk to trot by _wT, then that result to gallop by _wG.
            for (int i = 0; i < 4; i++) _off[i] = M.LerpU(M.LerpU(OffWalk[i], OffTrot[i], _wT), OffGal[i], _wG);
            // Duty falls from 0.64 in a walk to 0.46 in a trot and 0.34 in a gallop, so faster
            // gaits spend less time planted.
            _duty = M.LerpU(M.LerpU(0.64f, 0.46f, _wT), 0.34f, _wG);

            // stride & cadence
            float k = Math.Max(0.8f, 1.4f * M.Pow(Math.Max(froude, 0.01f), 0.3f));
            // Stride is k hip heights, with k = max(0.8, 1.4 * Froude^0.3); at Froude 0.51, k ≈
            // 1.4 * 0.817 ≈ 1.14.
            _stride = k * _L;
            // Cadence floor 0.2 * sqrt(g/L): with L = 0.8 this is about 0.7 cycles per second.
            float fMin = 0.2f * M.Sqrt(G / _L);
            // Cadence is effective speed divided by stride, never below that floor.
            _freq = Math.Max(fMin, vEff / _stride);

            // step apex
            _swingH = _L * M.LerpU(M.LerpU(0.085f, 0.15f, _wT), 0.19f, _wG);

            // start / stop gate with hysteresis
            float eps = 0.06f * M.Sqrt(G * _L);
            // Stopping uses half the start threshold: with L = 0.8 the wolf starts above about
            // 0.17 units/s and stops below about 0.08.
            float cease = 0.03f * M.Sqrt(G * _L);
            // Only counts as grounded while the air and swim blends are both under half.
            bool grounded = _airW < 0.5f && _swimW < 0.5f;
            // Starting also chooses the lead foot and resets the phase.
            if (!_moving && grounded && vEff > eps) StartMoving();
            if (_moving)
            {
                // Stops after 0.3 s below the stop threshold, or at once when not grounded.
                if (vEff < cease || !grounded) { _stillT += dt; if (_stillT > 0.3f || !grounded) _moving = false; }
                else _stillT = 0f;
            }
            // The moving blend targets vEff / (2 * eps), capped at 1, so it reaches full strength
            // at twice the start speed.
            _movW = M.Damp(_movW, _moving ? M.Clamp01(vEff / (eps * 2f)) : 0f, 4f, dt);

            if (_moving)
                _phase += _freq * dt;
        }

        /// <summary>
        /// Called on the frame movement starts; picks which planted foot lifts first and sets the
        /// phase so it does.
        /// </summary>
        private void StartMoving()
        {
            _moving = true; _stillT = 0f;
            // Near standstill there is no velocity direction, and the turning direction is used
            // instead.
            V3 velDir = _velFlat.SqrLength > 0.01f ? _velFlat.Normalized : V3.Zero;
            int lead = -1; float best = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                // Only planted feet can lead.
                Foot f = _f[i]; if (f.State != FS.Planted) continue;
                V3 nw = NeutralWorld(i, _rootPos, _yaw);
                V3 dev = (f.Pos - nw).Flat;
                // Velocity of this foot's neutral spot from turning alone (yaw rate crossed with
                // its offset from the root).
                V3 yawv = V3.Cross(V3.Up * (_yawRate * M.Deg2Rad), (nw - _rootPos).Flat);
                V3 outward = velDir.SqrLength > 0 ? velDir : yawv.Normalized;
                // Feet that trail behind the motion direction score highest, and a small bonus of
                // 0.2 times the deviation length favours feet far from their spot.
                float sc = -V3.Dot(dev, outward) + dev.Length * 0.2f;
                if (sc > best) { best = sc; lead = i; }
            }
            // the most trailing planted foot leads
            if (lead < 0)
            {
                // With no planted foot to choose, the hind-left foot leads.
                lead = 2;
            }

            // Sets the phase so the lead foot's stance ends 0.001 of a cycle from now, which makes
            // it lift first. Seeding PrevP afterwards keeps the other feet from reading a jump in
            // phase. Clearing LiftCycle stops a cycle number recorded before the phase was set back
            // from blocking the lift of that same cycle number now.
            _phase = _duty - _off[lead] - 0.001f;
            // Example: with duty 0.64 and the hind-left leading (offset 0), _phase becomes 0.639,
            // so its stance ends one thousandth of a cycle later.
            for (int i = 0; i < 4; i++) { _f[i].PrevP = M.Frac(_phase + _off[i]); _f[i].LiftCycle = int.MinValue; }
        }

        // foot choreography: lift, swing and plant per limb
        private void Feet(WolfInput I, float dt)
        {
            // Stance time in seconds: duty 0.62 at 0.5 cycles per second gives 1.24 s.
            float cycle = _duty / _freq;
            bool anySwing = false;
            // Taken before any foot changes state this frame; the idle re-step below needs every
            // foot planted.
            foreach (Foot sf in _f) if (sf.State == FS.Swing) anySwing = true;

            for (int i = 0; i < 4; i++)
            {
                Foot f = _f[i];
                // Where this foot is in its own cycle; stance runs from 0 to _duty.
                float footPhase = M.Frac(_phase + _off[i]);
                // A free request over half weight overrides the gait: the foot follows the target
                // and does not plant.
                if (_freeW[i] > 0.5f)
                {
                    // Body-space targets go through BodyToVis and then to world, using the body
                    // frame from the previous Apply.
                    V3 wp = _freeIsWorld[i] ? _freeWorld[i] : ToWorld(BodyToVis(_freeBody[i]));
                    // The first frame in Free clears Curl.
                    if (f.State != FS.Free) { f.State = FS.Free; f.Curl = 0f; }
                    // The foot follows the target at rate 22 rather than snapping to it.
                    f.Pos = M.Damp(f.Pos, wp, 22f, dt); f.Yaw = _yaw;
                    // PrevP keeps tracking the phase so leaving Free does not read as a phase
                    // jump.
                    f.PrevP = footPhase;
                }
                else
                {
                    // Leaving Free: within 5% of a hip height above ground the foot plants in
                    // place; otherwise it takes a short idle step down with no lift.
                    if (f.State == FS.Free)
                    {
                        float gh = Ground(I.Ground, f.Pos, out V3 gn);
                        // The plant point keeps the foot's x and z and takes the ground height
                        // under it.
                        if (f.Pos.y - gh < _L * 0.05f) Plant(f, new V3(f.Pos.x, gh, f.Pos.z), gn);
                        else Lift(f, i, true, 0.2f * M.Sqrt(_L / 4f) + 0.05f, 0f, I);
                    }
                    if (f.State == FS.Planted)
                    {
                        // PlantT runs for every planted foot, whether moving or not.
                        f.PlantT += dt;
                        if (_moving)
                        {
                            // lift when this foot's stance phase ends (once per cycle), or early when over-reached
                            float plantPhase = _phase + _off[i] - _duty;
                            // plantPhase counts from the end of this foot's stance; its whole part
                            // wrap numbers the cycle, and tNext is how far into the swing window
                            // the foot is.
                            int wrap = (int)Math.Floor(plantPhase);
                            float tNext = plantPhase - wrap;
                            // Lifts in the first 60% of the swing window, once per cycle number.
                            // Example: duty 0.62, phase 1.70, offset 0 gives plantPhase 1.08, wrap
                            // 1, tNext 0.08, below 0.228, so it lifts unless cycle 1 was already
                            // used.
                            bool crossover = wrap != f.LiftCycle && tNext < (1f - _duty) * 0.6f;
                            // An over-reached foot may lift in the last quarter-duty before its
                            // stance would end; that early lift books the next cycle number so the
                            // normal lift does not fire again.
                            bool overreach = f.Reach && tNext > 1f - 0.25f * _duty && wrap + 1 != f.LiftCycle;
                            // No lift within the first 20% of the stance time after planting.
                            if ((crossover || overreach) && f.PlantT > 0.2f * cycle)
                            {
                                // Records the cycle the lift belongs to.
                                f.LiftCycle = overreach && !crossover ? wrap + 1 : wrap;
                                // Swing time left in cycles: for a normal lift, tNext 0.08 at duty
                                // 0.62 leaves 0.30; an early lift adds the rest of the stance to
                                // the full swing window.
                                float remain = overreach && !crossover ? (1f - _duty) + (1f - tNext) : (1f - _duty) - tNext;
                                // Duration is the remaining cycles divided by cadence, kept
                                // between 0.15 * sqrt(L/4) and 1.3 s; hind feet lift to 75% of the
                                // step height.
                                Lift(f, i, false, M.Clamp(remain / _freq, 0.15f * M.Sqrt(_L / 4f), 1.3f), _swingH * (f.L.Front ? 1f : 0.75f), I);
                            }
                            else
                            {
                                // foot too far off its neutral spot: settle step
                                if (Err(f, i) > _L * 0.9f)
                                    Lift(f, i, false, M.Clamp((1f - _duty) / _freq, 0.22f * M.Sqrt(_L / 4f), 1f), _swingH, I);
                            }
                        }
                    }
                    else if (f.State == FS.Swing) StepSwing(f, i, dt, I);
                    // Stored so the foot's phase is known next frame.
                    f.PrevP = footPhase;
                }
            }

            // idle re-step: move the worst-placed planted foot back under the body
            if (!_moving && !anySwing && _t >= _nextIdleStep && _airW < 0.5f && _swimW < 0.5f)
            {
                // Picks the planted foot with the largest placement error.
                int pick = -1; float worst = 0f;
                for (int i = 0; i < 4; i++)
                {
                    Foot f = _f[i];
                    // Skips swinging, free and free-requested feet.
                    if (f.State != FS.Planted || _freeW[i] > 0) continue;
                    // Skips feet planted less than 0.15 s ago.
                    if (f.PlantT < 0.15f) continue;
                    // Error is the horizontal distance from the neutral spot, plus 0.09 hip
                    // heights per 30 degrees of heading mismatch, plus 0.2 hip heights when the
                    // leg is over-reached.
                    float e = Err(f, i) + M.Abs(M.DeltaAngle(f.Yaw, _yaw)) / 30f * _L * 0.09f + (f.Reach ? _L * 0.2f : 0f);
                    if (e > worst) { worst = e; pick = i; }
                }
                // Steps only when the error exceeds 0.085 hip heights.
                if (pick >= 0 && worst > _L * 0.085f)
                {
                    // Idle step length: for L = 1 it is 0.42 * 0.5 + 0.08 = 0.29 s.
                    float dur = 0.42f * M.Sqrt(_L / 4f) + 0.08f;
                    Lift(_f[pick], pick, true, dur, _L * 0.07f, I);
                    // Sets only the earliest time for the next idle step; the all-planted check
                    // still holds it until this step has landed.
                    _nextIdleStep = _t + dur * 0.55f;
                }
            }
        }

        // horizontal distance from this foot's current sole to its neutral spot
        private float Err(Foot f, int i)
        {
            // Only the horizontal difference counts, so slopes do not add error.
            V3 d = f.Pos - NeutralWorld(i, _rootPos, _yaw); d = d.Flat;
            // Distance in world units, which callers compare with multiples of _L.
            return d.Length;
        }

        // phase crossed threshold x between a and b
        private static bool Crossed(float a, float b, float x)
        {
            // Forward distance from a to b around the unit cycle.
            float d = M.Frac(b - a);
            // Steps of half a cycle or more, or of zero, count as no crossing.
            if (d > 0.5f || d <= 0) return false;     // wrapped backwards / no movement
            // Example: a = 0.9, b = 0.1, x = 0 gives d = 0.2 and e = 0.1, so x was crossed.
            float e = M.Frac(x - a);
            return e <= d;
        }

        // predicted foothold at the end of a step of the given remaining time
        private V3 Predict(int i, float remain, bool idle, WolfInput I, out V3 n)
        {
            // The root is extrapolated along its flat velocity for the remaining swing time.
            V3 rootAhead = _rootPos + _velFlat * remain;
            // The neutral offset is rotated to the heading expected at landing, so turning feet
            // land on the turned spots.
            V3 neutOff = (Yaw(_yaw + _yawRate * remain) * (_neutral[i] * _S));
            V3 target = rootAhead + neutOff;
            // Gait steps land ahead of the neutral spot so it is passed mid-stance; idle steps aim
            // at it.
            if (!idle && _moving)
            {
                V3 swingVel = _velFlat + V3.Cross(V3.Up * (_yawRate * M.Deg2Rad), neutOff);
                // The lead is this spot's velocity, including turning, times half the stance time.
                target += swingVel * (_duty / _freq * 0.5f);                                   // lead by half a stance
            }
            V3 neutral = NeutralWorld(i, _rootPos, _yaw);
            V3 dev = (target - neutral).Flat;
            // Footholds stay within 0.75 hip heights of the current neutral spot, plus how far the
            // root travels in the remaining time.
            float lim = _L * 0.75f + _velFlat.Length * remain;                            // reach limit
            if (dev.Length > lim) target = neutral + dev.Normalized * lim;
            // The target's height and normal come from the ground at its x and z.
            target.y = Ground(I.Ground, target, out n);
            return target;
        }

        // lift-off into a swing phase
        private void Lift(Foot f, int i, bool idle, float dur, float lift, WolfInput I)
        {
            // The swing starts from where the foot is now, at progress 0.
            f.State = FS.Swing; f.From = f.Pos; f.FromYaw = f.Yaw; f.S = 0f;
            // A duration below 0.08 s is treated as 0.08 s. The toe curl at lift is kept so Apply
            // can fade it out.
            f.Rate = 1f / Math.Max(0.08f, dur); f.Idle = idle; f.Lift = lift; f.LiftToe = f.Toe;
            // The first target is a prediction for the full step duration; StepSwing refines it
            // each frame.
            f.To = Predict(i, dur, idle, I, out f.ToN);
        }

        /// <summary>
        /// Advances a swing, keeps updating its landing spot, and plants the foot when progress
        /// reaches 1.
        /// </summary>
        private void StepSwing(Foot f, int i, float dt, WolfInput I)
        {
            // early in the swing, retime it to land when the gait phase says so
            if (_moving && !f.Idle)
            {
                // Same phase arithmetic as the lift test in Feet; tNeed is the part of a cycle
                // left before the gait wants this foot planted.
                float phaseIn = _phase + _off[i] - _duty;
                float tRest = phaseIn - (float)Math.Floor(phaseIn);
                float tNeed = 1f - _duty - tRest;
                // Retiming only happens before 60% progress, so the end of the step is not rushed
                // or stretched.
                if (tNeed > 0.01f && f.S < 0.6f)
                {
                    // The rate that finishes the rest of the step in time: S = 0.3, tNeed 0.2 and
                    // 0.5 cycles per second leave 0.4 s, so 1.75 per second.
                    float rateWant = (1f - f.S) / (tNeed / _freq);
                    // Kept between one step per 1.3 s and one per 0.1 * sqrt(L/4) s, then
                    // smoothed.
                    f.Rate = M.Damp(f.Rate, M.Clamp(rateWant, 1f / 1.3f, 1f / (0.1f * M.Sqrt(_L / 4f))), 12f, dt);
                }
            }
            // tRemain is the predicted time until landing at the current rate.
            f.S += f.Rate * dt;
            float tRemain = Math.Max(0f, (1f - f.S) / f.Rate);
            // Re-predicted every frame with the remaining time, so the landing spot tracks changes
            // in speed and heading.
            V3 to = Predict(i, tRemain, f.Idle, I, out V3 ton);
            // the foot chases the moving target only early in the step
            float trackK = 18f * (1f - M.S((f.S - 0.6f) / 0.35f)) + 0.5f;
            // The target normal is taken as predicted without smoothing.
            f.To = M.Damp(f.To, to, trackK, dt);
            f.ToN = ton;
            // Plants at the smoothed target, not the latest prediction.
            if (f.S >= 1f) { Plant(f, f.To, f.ToN); return; }

            float s = f.S;
            // prog = s - sin(2πs)/2π runs from 0 to 1 with zero slope at both ends; at s = 0.25 it
            // is 0.25 - 0.159 ≈ 0.091.
            float prog = s - M.Sin(2f * M.Pi * s) / (2f * M.Pi);      // ease in / ease out
            V3 pos = V3.Lerp(f.From, f.To, prog);
            // The lift curve is 0 at both ends and peaks where s^0.85 = 0.5, at s ≈ 0.44, so the
            // foot is highest a little before mid-swing.
            float bell = 0.5f - 0.5f * M.Cos(2f * M.Pi * M.Pow(s, 0.85f));
            f.Pos = new V3(pos.x, pos.y + f.Lift * bell, pos.z);
            // Heading turns from the lift heading to the current body heading along the same eased
            // progress.
            f.Yaw = f.FromYaw + M.DeltaAngle(f.FromYaw, _yaw) * prog;
        }

        private void Plant(Foot f, V3 p, V3 n)
        {
            // Planting resets PlantT, takes the current body heading and clears Idle.
            f.State = FS.Planted; f.Pos = p; f.Nrm = n; f.PlantT = 0f; f.Yaw = _yaw; f.Idle = false;
        }

        // ---------------------------------------------------------------- state controllers

        // ground height under each foot, used for terrain draping
        private float FootY(int i)
        {
            // Returns the height the foot carries the body at: the planted height, a blend of the
            // swing's start and end heights without the lift arc, or the root height when free.
            Foot f = _f[i];
            switch (f.State)
            {
                case FS.Planted: return f.Pos.y;
                case FS.Swing: return M.LerpU(f.From.y, f.To.y, M.S(f.S));
                default: return _rootPos.y;
            }
        }

        // ---------------------------------------------------------------- controllers → pose

        private void Terrain(ref Pose P, float dt)
        {
            // Heights are relative to the root, in visual units.
            float[] dh = _tmp4; float minDh = float.MaxValue, sum = 0f;
            for (int i = 0; i < 4; i++) { dh[i] = (FootY(i) - _rootPos.y) / _S; minDh = Math.Min(minDh, dh[i]); sum += dh[i]; }
            float meanDh = sum * 0.25f;
            // Indices 0 and 1 are the front feet and 0 and 2 the left feet.
            float front = (dh[0] + dh[1]) * 0.5f, hind = (dh[2] + dh[3]) * 0.5f;
            float left = (dh[0] + dh[2]) * 0.5f, right = (dh[1] + dh[3]) * 0.5f;
            // Wheelbase and track width come from the neutral soles, in the same units as the
            // heights.
            float wheel = _neutral[0].z - _neutral[2].z, track = _neutral[1].x - _neutral[0].x;

            // In the air or swimming the targets become 0, so the draping relaxes.
            float w = (_airW > 0.5f || _swimW > 0.5f) ? 0f : 1f;
            // The body height aims 45% of the way from the mean foot height to the lowest one:
            // heights {0, 0, -0.2, -0.2} give mean -0.1, low -0.2, target -0.145.
            _terrY = M.Damp(_terrY, w * M.Clamp(M.LerpU(meanDh, minDh, 0.45f), -0.4f, 0.15f), 9f, dt);
            // Front feet 0.1 higher than the hind over a 0.6 wheelbase gives atan(0.167) ≈ 9.5
            // degrees, times 0.9, so about -8.5 degrees of pitch; limited to 28.
            _terrPitch = M.Damp(_terrPitch, w * M.Clamp(-M.Atan2(front - hind, wheel) * M.Rad2Deg * 0.9f, -28f, 28f), 7f, dt);
            // Roll follows only 45% of the side-to-side slope, limited to 12 degrees.
            _terrRoll = M.Damp(_terrRoll, w * M.Clamp(M.Atan2(right - left, track) * M.Rad2Deg * 0.45f, -12f, 12f), 7f, dt);
            P.Off.y += _terrY; P.Pitch += _terrPitch; P.Roll += _terrRoll;
        }

        // body carriage from stance: bob, pitch/roll by loaded legs, spine flex, turn lean
        private void Locomotion(ref Pose P, float dt)
        {
            // Stance time in seconds, used to normalise how far each foot is through its stance.
            float cycle = _duty / _freq;

            float frontLoad = 0f, hindLoad = 0f, leftLoad = 0f, rightLoad = 0f;
            for (int i = 0; i < 4; i++)
            {
                Foot f = _f[i];
                // Only planted feet carry load.
                if (f.State != FS.Planted || f.Idle) continue;
                // Load rises from 0 at planting to 1 mid-stance and returns to 0 at the end of the
                // stance time.
                float load = M.Sin(M.Pi * M.Clamp01(f.PlantT / cycle));
                if (f.L.Front) frontLoad += load * 0.5f; else hindLoad += load * 0.5f;
                if (f.L.Left) leftLoad += load * 0.5f; else rightLoad += load * 0.5f;
            }
            // The body sinks when the average load is above 0.32 and rises below it, by 0.01 in a
            // walk up to 0.036 in a gallop.
            float riseTgt = -M.LerpU(M.LerpU(0.01f, 0.026f, _wT), 0.036f, _wG) * ((frontLoad + hindLoad) * 0.5f - 0.32f) * _movW;
            // The rate of change of the rise, taken before _bodyY is updated, drives the tail's
            // reaction.
            _bodyVy = M.Damp(_bodyVy, (riseTgt - _bodyY) / dt, 10f, dt);
            _bodyY = riseTgt;
            // Also a constant crouch that deepens from walk to trot to gallop.
            P.Off.y += riseTgt - (0.02f + 0.04f * _wT + 0.045f * _wG) * _movW;
            // Pitch follows the front-versus-hind load, weakly in walk and trot and strongly (10
            // degrees) in a gallop.
            P.Pitch += M.LerpU(M.LerpU(0.8f, 1.6f, _wT), 10f, _wG) * (frontLoad - hindLoad) * _movW;
            P.NeckPitch += ((9f * frontLoad) - 4f) * _wG * _movW;
            P.EarBack += (8f * _wT + 22f * _wG) * _movW;
            // Side-to-side roll from left and right load, faded out in a trot and gone in a
            // gallop.
            P.Roll += 2.2f * (leftLoad - rightLoad) * (1f - _wG) * (1f - 0.6f * _wT) * _movW; 

            // spine flex from fore/hind foot spread
            float fz = (ToVis(_f[0].Pos).z + ToVis(_f[1].Pos).z) * 0.5f;
            // Mean z of the hind feet in visual space; the line above does the same for the front
            // feet.
            float hz = (ToVis(_f[2].Pos).z + ToVis(_f[3].Pos).z) * 0.5f;
            float wheel = _neutral[0].z - _neutral[2].z;
            // Spine flex only in a gallop: when the front and hind feet are closer than the
            // wheelbase, e.g. 0.8 of it, the target is 0.2 * 75 = 15 degrees, limited to -24..36.
            float flexTgt = M.Clamp((wheel - (fz - hz)) / wheel * 75f, -24f, 36f) * _wG * _movW;
            _flex = M.Damp(_flex, flexTgt, 14f, dt);
            P.Flex += _flex;

            // turn counter-lean
            float weff = _yawRate * M.Deg2Rad;
            // Leans into turns by 60% of atan(v·ω/g): v = 5 and ω = 1 rad/s give 27 degrees, times
            // 0.6 is 16.2, limited to 14.
            P.Roll -= M.Clamp(M.Atan2(_fwd * weff, G) * M.Rad2Deg * 0.6f, -14f, 14f);
            // Above speed 1 the spine bends by path curvature, ω/v times 1.2 hip heights (up to
            // ±16 degrees); slower, it follows the yaw rate directly, up to ±9.
            P.Bend += _fwd > 1f ? M.Clamp(weff / _fwd * _L * 1.2f, -1f, 1f) * 16f : M.Clamp(_yawRate * 0.05f, -9f, 9f);

            // acceleration pitch and yaw-rate lead
            P.Pitch += M.Clamp(-_accFwd / _S * 1.6f, -6f, 6f);
            // A small body yaw into the turn, at most 6 degrees.
            P.Yaw += M.Clamp(_yawRate * 0.02f, -6f, 6f);

            // Full gallop raises fatigue by 0.055 per second net (0 to 1 in about 18 s); it falls
            // by 0.035 per second otherwise.
            _fatigue = M.Clamp01(_fatigue + dt * (_wG * _movW * 0.09f - 0.035f));
        }

        private void Idle(ref Pose P, WolfInput I, float dt)
        {
            // Idle motions fade as the moving blend rises.
            float still = 1f - _movW;
            // Slow noise sway while standing still.
            P.Off.x += 0.009f * M.Noise(_t * 0.33f, 1f) * still;
            P.Off.z += 0.006f * M.Noise(_t * 0.25f, 2f) * still;
            P.Off.y -= 0.012f * still;
            P.Roll += 1.1f * M.Noise(_t * 0.29f, 3f) * still;
            // breathing, faster and deeper with fatigue
            float bob = M.Sin(2f * M.Pi * _t * (0.2f + 0.5f * _fatigue));
            // Breathing runs at 0.2 cycles per second rested and 0.7 at full fatigue, and gets
            // deeper with fatigue.
            P.Flex += (0.8f + 1.2f * _fatigue) * bob;
            // Panting opens the jaw up to 13 degrees at full fatigue, fluttering 2.4 times per
            // second.
            P.Jaw += _fatigue * (9f + 4f * M.Sin(2f * M.Pi * _t * 2.4f));   // panting

            // Idle scanning only happens with no look target.
            if (!I.HasLook)
            {
                if (_t >= _nextScan)
                {
                    // 28% of scans become a sniff, and only while mostly still.
                    bool sniff = _rng.NextDouble() < 0.28 && still > 0.5f;    // scan or sniff
                    // A sniff lasts 2.2 to 4 s and aims the gaze 50 degrees down, which also marks
                    // the scan as a sniff.
                    if (sniff) { _sniffUntil = _t + 2.2f + (float)_rng.NextDouble() * 1.8f; _scanYaw = ((float)_rng.NextDouble() - 0.5f) * 50f; _scanPitch = 50f; }
                    else { _scanYaw = ((float)_rng.NextDouble() - 0.5f) * 130f * (still > 0.5f ? 1f : 0.3f); _scanPitch = ((float)_rng.NextDouble() - 0.4f) * 20f; }
                    // The next scan comes 2.5 to 6.5 s later, with 2.5 s more after a sniff.
                    _nextScan = _t + 2.5f + (float)_rng.NextDouble() * 4f + (sniff ? 2.5f : 0f);
                }
                // Once the sniff ends, its steep pitch is replaced with a mild 5 degrees.
                if (_t > _sniffUntil && _scanPitch > 40f) _scanPitch = 5f;
                // While sniffing, the neck drops and the head bobs 4.5 times per second.
                if (_t < _sniffUntil)                                                        // sniffing the ground
                {
                    P.NeckPitch += 22f * still; P.HeadPitch += 1.8f * M.Sin(2f * M.Pi * _t * 4.5f) * still; P.EarBack -= 10f * still;
                }
            }

            // one-ear-at-a-time twitching
            if (_t >= _nextEarTw)
            {
                // One ear at a time: equal chances of left or right, and the next twitch 1.5 to 6
                // s later.
                if (_rng.NextDouble() < 0.5) _earTwL = _t; else _earTwR = _t;
                _nextEarTw = _t + 1.5f + (float)_rng.NextDouble() * 4.5f;
            }

            // alertness: ears forward, head up
            P.EarBack -= 12f * _alert; P.NeckPitch += 9f * _alert * still; P.Jaw += 3f * _alert * still;
        }

        /// <summary>
        /// Adds the bite or claw pose for WolfInput.Attack at WolfInput.AttackTime; a claw attack
        /// also takes one forepaw out of the gait.
        /// </summary>
        private void Attack(ref Pose P, WolfInput I, float dt)
        {
            WolfAttack a = I.Attack;
            float ta = I.AttackTime;
            // each new claw attack alternates the striking paw
            if (a != _lastAttack || ta < _lastAttackT - 0.05f) { if (a == WolfAttack.Claws) { _clawLeg = 1 - _clawLeg; _clawPlanted = false; } }
            // A new attack is noticed when the type changes or the time jumps back by more than
            // 0.05 s; only claw attacks switch the striking paw.
            _lastAttack = a; _lastAttackT = ta;
            // With no attack, the previous frame's values are still recorded above.
            if (a == WolfAttack.None) return;

            if (a == WolfAttack.BiteL || a == WolfAttack.BiteR)
            {
                // -1 turns the bite to the left, +1 to the right.
                float side = (a == WolfAttack.BiteL) ? -1f : 1f;
                // wind up with jaw opening, snap forward at the hit, then recover
                float hitT = (a == WolfAttack.BiteL) ? BiteHitL : BiteHitR;
                // For BiteL (hit at 0.419) the wind-up rises over 0.219 s, the strike holds from
                // 0.219 to 0.389 s, and the recovery runs from 0.799 s for 0.351 s.
                float rise = M.S(ta / (hitT - 0.2f));
                float hold = M.S((ta - (hitT - 0.2f)) / 0.17f);
                float fall = M.S((ta - (hitT + 0.38f)) / (BiteLen - hitT - 0.43f));
                // The wind-up fades as the strike comes in, and the strike fades during recovery.
                float windW = rise * (1f - hold), strikeW = hold * (1f - fall);      // wind-up, strike
                P.Off.z += -0.07f * windW + 0.2f * strikeW; P.Off.y += -0.03f * windW - 0.05f * strikeW;
                P.Pitch += -4f * windW + 9f * strikeW; P.Yaw += side * (4f * windW + 7f * strikeW);
                P.NeckPitch += -20f * windW + 16f * strikeW;
                P.NeckYaw += side * (5f * windW + 12f * strikeW);
                P.HeadPitch += 8f * windW + 3f * strikeW; P.HeadYaw += side * (3f * windW + 14f * strikeW); P.HeadRoll += side * (5f * windW + 20f * strikeW);
                // The jaw opens to 40 degrees during the wind-up and 46 at the strike.
                float jawOpen = 40f * rise;
                if (ta > hitT - 0.2f) jawOpen = 46f;
                // It then closes over the 0.04 s before the hit, and after the hit stays nearly
                // shut at 4 degrees, fading out.
                if (ta > hitT - 0.04f) jawOpen = 46f * (1f - M.S((ta - (hitT - 0.04f)) / 0.04f));  // clicks shut at the hit
                if (ta > hitT) jawOpen = 4f * (1f - fall);                  // holds the catch, relaxes
                P.Jaw += jawOpen;
                // head shake after the bite
                float bite = M.Bump(ta, hitT + 0.06f, hitT + 0.42f);
                // Shakes 6.5 times per second, active only from 0.06 s to 0.42 s after the hit.
                float shake = M.Sin(13f * M.Pi * (ta - hitT - 0.06f)) * bite;
                P.HeadYaw += 13f * shake; P.NeckYaw += 6f * shake; P.HeadRoll += 7f * shake;
                P.Off.x += 0.012f * shake;
                // Ears pin back during both the wind-up and the strike.
                P.EarBack += 32f * Math.Max(windW, strikeW);
                // The strike halves the look weight so the bite direction wins over the look
                // target.
                P.LookW *= 1f - 0.5f * strikeW; P.TailUp += 6f * strikeW;

                return;
            }

            // claw strike with one forepaw
            int leg = _clawLeg; float dir = (leg == 0) ? -1f : 1f;
            // Claw timing: wind-in over 0.3 s, the strike from 0.3 to the hit at 0.503, and
            // recovery from 0.68 over 0.323 s.
            float windIn = M.S(ta / 0.3f);
            float p = M.S((ta - 0.3f) / (ClawHit - 0.3f));
            float q = M.S((ta - 0.68f) / 0.323f);
            float windUp = windIn * (1f - p), strike = p * (1f - q);
            // Rocks back onto the hind legs during the wind-up and pitches forward into the
            // strike.
            P.Hind += windUp; P.Pitch += -15f * windUp + 7f * strike; P.Off.z += -0.03f * windUp + 0.1f * strike; P.Off.y += 0.015f * windUp - 0.045f * strike;
            P.Yaw += dir * 4f * windUp; P.Roll += dir * 4f * windUp;
            P.NeckPitch += -10f * windUp + 13f * strike; P.HeadPitch += 8f * windUp - 2f * strike; P.HeadRoll += -dir * 8f * windUp;
            P.Jaw += 24f * windUp + 30f * strike * (1f - M.S((ta - ClawHit) / 0.2f)); P.EarBack += 26f * Math.Max(windUp, strike);

            // A short dip of the body between the hit and 0.623 s.
            float hit = M.Bump(ta, ClawHit, 0.623f);
            P.Off.y -= 0.02f * hit;

            // Before the hit the paw is a world-space free target; after 0.02 s it moves from
            // raised near the body down to the ground ahead.
            if (ta < ClawHit && ta > 0.02f)       // paw raised, then pulled down onto the ground
            {
                Limb lr = R.Limbs[leg];
                // Raised point 0.42 above the rest sole; the far point lies 0.3 ahead at sole
                // height and is snapped to the ground.
                V3 near = lr.RestSole + new V3(dir * 0.035f, 0.42f, 0.2f);
                V3 far = lr.RestSole + new V3(dir * 0.02f, 0.0f, 0.3f);
                // Body-space points go through BodyToVis and ToWorld, using the previous frame's
                // body frame.
                V3 farW = ToWorld(BodyToVis(far)); farW.y = Ground(I.Ground, farW, out V3 unused);   
                V3 nearW = ToWorld(BodyToVis(near)); 
                _freeW[leg] = 1f; _freeIsWorld[leg] = true;  
                // p² keeps the paw high early and brings it down fast near the hit.
                _freeWorld[leg] = V3.Lerp(nearW, farW, p * p); //start up, then pull down
                // The paw curls 75 degrees at the start and flattens as it comes down.
                _freeCurl[leg] = 75f * (1f - p);
                _clawPlanted = false; return;
            }
            // After the hit the paw is planted once, where it is, at ground height, and the gait
            // takes it from there.
            if (ta >= ClawHit && !_clawPlanted)   // plant the paw at the hit
            {
                _clawPlanted = true;
                Foot fc = _f[leg];
                V3 snap = fc.Pos; snap.y = Ground(I.Ground, snap, out V3 n); // snap onto land
                Plant(fc, snap, n);
            }
        }

        private void Reactions(ref Pose P, WolfInput I, float dt)
        {
            // hit reaction: springs kicked away from the hit direction
            if (I.Hit)
            {
                // The hit direction is brought into visual space, made horizontal and normalised.
                V3 d = DirToVis(I.HitDir); d = d.Flat; V3 dir = d.Normalized;
                // Force is clamped to 0.3..1.6 so light hits still show and heavy ones stay
                // bounded.
                float force = M.Clamp(I.HitForce, 0.3f, 1.6f);
                // Each hit adds velocity to the springs, so repeated hits stack.
                _hx.V += dir.x * 0.55f * force; _hz.V += dir.z * 0.55f * force;
                _hp.V += -dir.z * 70f * force; _hr.V += -dir.x * 60f * force; _hh.V += -140f * force;
                _earFlickT = _t;
            }
            // Every spring is pulled back to 0 each frame, so reactions die out by themselves.
            _hx.Step(0, 13f, 0.42f, dt); _hz.Step(0, 13f, 0.42f, dt);
            _hp.Step(0, 12f, 0.4f, dt); _hr.Step(0, 12f, 0.4f, dt); _hh.Step(0, 16f, 0.38f, dt);
            _land.Step(0, 11f, 0.55f, dt);
            // Sideways and forward displacement plus body pitch and roll; the flinch spring tips
            // the neck and head.
            P.Off.x += _hx.X; P.Off.z += _hz.X; P.Pitch += _hp.X; P.Roll += _hr.X;
            P.NeckPitch += _hh.X * 0.4f; P.HeadPitch += _hh.X * 0.6f;
            // A hard landing drops the body and pitches the nose down.
            P.Off.y += _land.X * 0.12f; P.Pitch -= _land.X * 6f;

            // Ears flick back and the jaw opens for 0.5 s after a hit.
            float flinch = M.Bump(_t, _earFlickT, _earFlickT + 0.5f);
            P.EarBack += 30f * flinch; P.Jaw += 10f * flinch;

            // stagger: knocked back, bounces, shakes the impact off
            if (I.Stagger)
            {
                // StaggerTime is seconds into the stagger.
                float st = I.StaggerTime;
                float reel = M.Window(st, 0.0f, 0.15f, 1.05f, 1.3f);
                // envR falls linearly from 1 to 0 over 1.3 s and damps the wobble.
                float envR = 1f - M.Clamp01(st / 1.3f);
                P.Off.y -= 0.075f * reel; P.Off.z -= 0.04f * reel;
                // Roll wobble at 1.5 cycles per second.
                P.Roll += 8f * M.Sin(2f * M.Pi * 1.5f * st) * reel * envR;
                P.Pitch += 4f * reel; P.NeckPitch += 20f * reel; P.HeadPitch += 10f * reel;
                // Head shake at 3.2 cycles per second between 0.5 and 1.15 s.
                float sh = M.Bump(st, 0.5f, 1.15f);
                P.HeadYaw += 17f * M.Sin(2f * M.Pi * 3.2f * (st - 0.5f)) * sh;
                P.HeadRoll += 11f * M.Sin(2f * M.Pi * 3.2f * (st - 0.5f) + 0.6f) * sh;
                P.Jaw += 12f * reel; P.EarBack += 35f * reel; P.EarOut += 18f * reel;
                // A full reel removes all look influence.
                P.TailUp -= 18f * reel; P.LookW *= 1f - reel;
            }
        }

        private void Howl(ref Pose P, WolfInput I)
        {
            // Two inputs: WindW for the wind-up crouch and HowlW for the howl itself, each clamped
            // to 0..1.
            float wind = M.Clamp01(I.WindW), bend = M.Clamp01(I.HowlW);
            if (wind <= 0 && bend <= 0) return;
            // The wind-up lowers the body, tips the nose down and tucks the tail.
            P.Pitch += 7f * wind; P.Off.y -= 0.09f * wind; P.NeckPitch += 18f * wind; P.HeadPitch += 8f * wind;
            P.Jaw += 6f * wind; P.EarBack += 12f * wind; P.TailUp -= 10f * wind; P.Flex += 7f * wind;

            // Over the first 1.4 s the head keeps rising further.
            float late = M.S(I.HowlT / 1.4f);
            P.Hind += bend;                                                       // crouch ON the hind legs
            P.Pitch -= 17f * bend; P.Off.y -= 0.11f * bend; P.Off.z -= 0.03f * bend;
            P.NeckPitch -= 24f * bend + 9f * late * bend; P.HeadPitch -= 16f * bend + 9f * late * bend;    // nose to the sky
            // Mouth opens about 40 degrees with a 9 times per second flutter.
            P.Jaw += (40f + 2.5f * M.Sin(2f * M.Pi * 9f * _t)) * bend;  // open howl mouth
            P.HeadRoll += 1.4f * M.Sin(2f * M.Pi * 6.5f * _t) * bend;
            P.EarBack += 24f * bend; P.TailUp -= 22f * bend; P.Flex -= 7f * bend;
            // Look influence drops with the howl, or with three quarters of the wind-up, whichever
            // is more.
            P.LookW *= 1f - Math.Max(bend, 0.75f * wind);
        }

        /// <summary>
        /// Adds the pose for the special move selected by WolfInput.Move, timed by MoveTime and
        /// MoveWind.
        /// </summary>
        private void Moves(ref Pose P, WolfInput I, float dt)
        {
            int move = I.Move; float t = I.MoveTime;
            // The wind-up is at least 0.05 s, so t / wind stays finite.
            float wind = Math.Max(0.05f, I.MoveWind);
            // A new move, or time jumping back, re-arms the slam latch.
            if (move != _lastMove || t < _lastMoveT - 0.05f) _slamPlanted = false;
            _lastMove = move; _lastMoveT = t;

            switch (move)
            {
                case (int)Move.Pounce:             // pounce
                {
                    // Crouches during the wind-up with a 9 times per second tremble.
                    if (t < wind)           // crouch and tremble
                    {
                        float a = M.S(t / wind);
                        P.Off.y -= 0.11f * a; P.Off.z -= 0.04f * a;
                        P.Pitch += 5f * a; P.NeckPitch += 6f * a; P.HeadPitch -= 3f * a;
                        P.Jaw += 10f * a; P.EarBack -= 8f * a; P.TailUp -= 6f * a; P.Flex += 10f * a;
                        P.Off.x += 0.004f * M.Sin(2f * M.Pi * 9f * t) * a;     // trembling
                        break;
                    }
                    // While airborne the limbs are taken over: tucked through the apex, then
                    // reaching for the ground.
                    if (_air)               // tuck through the apex, then extend for landing
                    {
                        // h = 0.5 - 0.5 * vy / vy at takeoff: 0 at takeoff, 0.5 at the apex where
                        // vy = 0, 1 when falling as fast as it rose.
                        float h = M.Clamp01(0.5f - 0.5f * _vy / _vyTakeoff);
                        // The tuck fades by about h = 0.55 and the reach starts from 0.45, so they
                        // overlap around the apex.
                        float tuck = 1f - M.S(h / 0.55f), ext = M.S((h - 0.45f) / 0.55f);
                        P.Pitch += -16f * tuck + 13f * ext; P.Flex += -18f * tuck + 12f * ext;
                        P.Jaw += 38f * (1f - h * h); P.EarBack += 30f; P.TailUp += 4f; P.LookW *= 0.5f;
                        for (int li = 0; li < 4; li++)
                        {
                            Limb lr = R.Limbs[li];
                            V3 tucked = lr.Front ? new V3(0f, 0.42f, 0.42f) : new V3(0f, 0.3f, -0.42f);
                            V3 extended = lr.Front ? new V3(0f, 0.08f, 0.26f) : new V3(0f, 0.2f, 0.06f);
                            // Targets are offsets from the rest soles in body space; front paws
                            // curl from 40 to 5 degrees and hind paws from 50 to 20.
                            Free(li, lr.RestSole + V3.Lerp(tucked, extended, ext), lr.Front ? M.LerpU(40f, 5f, ext) : M.LerpU(50f, 20f, ext));
                        }
                        break;
                    }
                    float sinceLand = _t - _landT;
                    // Landing collapse for 0.5 s after touching down, provided the landing was
                    // within the last 2 s.
                    if (sinceLand < 0.5f && _landT > _t - 2f)     // landing collapse
                    {
                        float dip = 1f - M.S(sinceLand / 0.5f);
                        P.Off.y -= 0.13f * dip; P.Pitch += 8f * dip; P.Jaw += 22f * dip; P.NeckPitch += 8f * dip;
                        break;
                    }
                    break;
                }
                case (int)Move.Stomp:             // rear up on the hind legs, then slam the forepaws down
                    // Rears onto the hind legs during the wind-up.
                    if (t < wind) { float a = M.S(t / wind); P.Hind += a; P.Pitch -= 26f * a; P.Jaw += 22f * a; P.NeckPitch -= 8f * a; P.HeadPitch += 12f * a; P.TailUp -= 12f * a; P.Flex -= 8f * a; P.EarBack += 20f * a;
                        // The forepaws start rising after 10% of the wind-up.
                        float raise = M.S((t / wind - 0.1f) / 0.4f);            // forepaws rise
                        if (raise > 0.01f) { for (int li = 0; li < 2; li++) { Limb lr = R.Limbs[li]; FreeBlend(li, lr.RestSole + new V3(0f, 0.34f * raise, 0.1f * raise), 65f * raise); } }
                        break; }
                    // Over 0.12 s the body drops back onto the front and the forepaws travel in
                    // world space from raised to the ground ahead.
                    if (t < wind + 0.12f) { float a = M.S((t - wind) / 0.12f); P.Hind += (1f - a); P.Pitch += M.LerpU(-26f, 6f, a); P.Jaw += 22f; P.HeadPitch += 12f; P.EarBack += 20f;
                        // a² speeds the paws up as they fall; the ground point is snapped to the
                        // terrain.
                        for (int li = 0; li < 2; li++) { Limb lr = R.Limbs[li]; V3 wRaised = ToWorld(BodyToVis(lr.RestSole + new V3(0f, 0.34f, 0.1f))); V3 wGround = ToWorld(BodyToVis(lr.RestSole + new V3(lr.Side * 0.04f, 0f, 0.16f))); wGround.y = Ground(I.Ground, wGround, out V3 unused); _freeW[li] = 1f; _freeIsWorld[li] = true; _freeWorld[li] = V3.Lerp(wRaised, wGround, a * a); _freeCurl[li] = 65f * (1f - a); }           // slam down
                        break; }
                    if (t < wind + 0.6f)    // impact
                    {
                        // On the first impact frame both forepaws are planted on the ground under
                        // their current position.
                        if (!_slamPlanted) { _slamPlanted = true; for (int li = 0; li < 2; li++) { Foot fl = _f[li]; V3 snap = fl.Pos; snap.y = Ground(I.Ground, snap, out V3 n); Plant(fl, snap, n); } }  // snap the forepaws onto land
                        // The impact shudder fades over 0.45 s.
                        float impact = 1f - M.S((t - wind - 0.12f) / 0.45f);
                        P.Pitch += 6f * impact; P.Off.y -= 0.07f * impact; P.Jaw += 18f * impact; P.NeckPitch += 10f * impact;
                        P.Off.x += 0.01f * M.Sin(24f * M.Pi * t) * impact; break;
                    }
                    break;
                case (int)Move.Breath:
                {
                    // te is when the breath ends, BreathTime after the wind-up.
                    float te = wind + BreathTime;
                    // The wind-up fades over 0.25 s after it ends; the breath starts at 80% of the
                    // wind-up and fades over 0.35 s after te.
                    float windUp = M.S(t / wind) * (1f - M.S((t - wind) / 0.25f));
                    float breath = M.S((t - wind * 0.8f) / 0.3f) * (1f - M.S((t - te) / 0.35f));
                    P.Hind += 0.6f * windUp;
                    P.Pitch += -7f * windUp + 4f * breath; P.NeckPitch += -12f * windUp + 12f * breath; P.HeadPitch += -6f * windUp + 3f * breath;
                    P.Flex -= 5f * windUp; P.Off.z += -0.03f * windUp + 0.03f * breath; P.Off.y -= 0.03f * breath;
                    P.Jaw += 8f * windUp + 42f * breath; P.EarBack += 22f * breath;
                    // Small jitters at 11 and 9 times per second while breathing out.
                    P.Off.x += 0.003f * M.Sin(22f * M.Pi * t) * breath;
                    P.HeadRoll += 1.5f * M.Sin(18f * M.Pi * t) * breath; break;
                }
                case (int)Move.Sweep:             // spin
                {
                    // te is the end of the spin, SweepSpin after the wind-up.
                    float te = wind + SweepSpin;
                    // The tuck ramps in during the wind-up, holds through the spin and releases
                    // over 0.3 s.
                    float tuck = t < wind ? M.S(t / wind) : (t < te ? 1f : 1f - M.S((t - te) / 0.3f));
                    P.Off.y -= 0.09f * tuck; P.Pitch += 5f * tuck; P.Jaw += 20f * tuck; P.EarBack += 25f * tuck; P.NeckPitch += 6f * tuck;
                    // All four paws are lifted slightly from just before the spin to just after
                    // it.
                    if (t >= wind - 0.05f && t < te + 0.06f)     // all paws off the ground during the spin
                        for (int li = 0; li < 4; li++) Free(li, R.Limbs[li].RestSole + new V3(0f, 0.05f, 0f), 15f);
                    break;
                }
                case (int)Move.Dash:             // dash
                    if (t < DashTime)
                    {
                        // prog runs 0 to 1 over the dash; the sin(π·prog) terms peak mid-dash.
                        float prog = t / DashTime;
                        P.Pitch -= 14f * M.Sin(M.Pi * prog); P.Hind += M.Sin(M.Pi * prog); P.Jaw += 14f * M.Sin(M.Pi * prog);
                        P.TailUp += 6f * M.Sin(M.Pi * prog); P.EarBack += 15f * M.Sin(M.Pi * prog);
                        // The legs are free only while the gate is above half, which leaves out
                        // the start and end of the dash.
                        float gate = M.S(prog / 0.12f) * (1f - M.S((prog - 0.85f) / 0.15f));
                        if (gate > 0.5f)
                            for (int li = 0; li < 4; li++) { Limb lr = R.Limbs[li]; Free(li, lr.RestSole + (lr.Front ? new V3(0f, 0.3f, 0.18f) : new V3(0f, 0.18f, 0.12f)), lr.Front ? 40f : 30f); }
                        break;
                    }
                    // A 0.4 s slump after the dash.
                    if (t < DashTime + 0.4f)   // slump
                    {
                        float a = 1f - M.S((t - DashTime) / 0.4f);
                        P.Off.y -= 0.1f * a; P.Pitch += 5f * a; break;
                    }
                    break;
                case (int)Move.ShadowStep:             // sink away and come back
                    // Sinks over StepVanish, then rises back over 0.45 s.
                    float fade = (t < StepVanish) ? M.S(t / StepVanish) :        // fade out
                        (t < StepVanish + 0.45f) ? (1f - M.S((t - StepVanish) / 0.45f)) : 0f;  // fade in
                    // Sinks up to 1.3 units in visual space.
                    P.Off.y -= 1.3f * fade;
                    // While sunk, every paw is free at its rest sole so it moves with the body
                    // instead of staying planted.
                    if (fade > 0.02f) for (int li = 0; li < 4; li++) Free(li, R.Limbs[li].RestSole, 0f);
                    break;
            }
        }

        /// <summary>
        /// Requests a free limb at a body-space target with the given curl.
        /// </summary>
        private void Free(int i, V3 body, float curl) { _freeW[i] = 1f; _freeIsWorld[i] = false; _freeBody[i] = body; _freeCurl[i] = curl; }
        /// <summary>
        /// Writes the same fields as Free.
        /// </summary>
        private void FreeBlend(int i, V3 body, float curl) { _freeW[i] = 1f; _freeIsWorld[i] = false; _freeBody[i] = body; _freeCurl[i] = curl; }

        // airborne: pitch by vertical speed, legs tucked then reaching for landing
        private void Air(ref Pose P, float dt)
        {
            // Does nothing until the air blend passes 0.05.
            if (_airW < 0.05f) return;
            // Checked before this controller sets anything, so it sees only requests from earlier
            // controllers.
            bool anyFree = false; for (int i = 0; i < 4; i++) if (_freeW[i] > 0.5f) anyFree = true;
            // Rising at 2 units per second per unit of scale gives full tuck; falling at the same
            // speed gives full slump.
            float tuck = M.Clamp01(_vy / (_S * 2));
            float slump = M.Clamp01(-_vy / (_S * 2));
            P.Pitch += (-6f * tuck + 4f * slump) * _airW; P.TailUp += 5f * _airW;
            // Leaves the limbs alone if a move already freed any, or once the air flag clears
            // while the blend is still fading.
            if (anyFree || !_air) return;            // a move already owns the limbs
            for (int li = 0; li < 4; li++)
            {
                Limb lr = R.Limbs[li];
                V3 lifted = lr.Front ? new V3(0f, 0.26f, 0.12f) : new V3(0f, 0.2f, -0.14f);
                V3 land = lr.Front ? new V3(0f, 0.06f, 0.12f) : new V3(0f, 0.08f, 0.04f);
                // Legs lift while rising and lower toward landing height as the fall speeds up.
                Free(li, lr.RestSole + V3.Lerp(lifted, land, slump), 25f);
            }
        }

        // swimming: paddling legs, head up
        private void Swim(ref Pose P, WolfInput I, float dt)
        {
            // Does nothing below 5% swim blend.
            if (_swimW < 0.05f) return;
            float speed = _velFlat.Length / Math.Max(0.1f, _S);
            // Paddling runs at 0.55 cycles per second, up to 1.05 at a scaled speed of 1.5.
            _swimPhase += dt * (0.55f + 0.5f * M.Clamp01(speed / 1.5f));
            P.Pitch -= 9f * _swimW; P.NeckPitch -= 12f * _swimW; P.TailUp += 12f * _swimW;
            P.Off.y += 0.012f * M.Sin(2f * M.Pi * 2f * _swimPhase) * _swimW;
            // The legs paddle only past half the swim blend.
            if (_swimW < 0.5f) return;
            for (int i = 0; i < 4; i++)
            {
                Limb lr = R.Limbs[i];
                // Legs 1 and 2 run half a cycle behind 0 and 3, so diagonal pairs paddle together.
                float ph = 2f * M.Pi * (_swimPhase + ((i == 1 || i == 2) ? 0.5f : 0f));
                float amp = lr.Front ? 0.17f : 0.13f;
                V3 tuck = lr.RestSole + new V3(0f, 0.3f, lr.Front ? 0.06f : -0.02f);
                // Each paw circles in the y-z plane with radius amp around a tucked point, curling
                // more on the down stroke.
                Free(i, tuck + new V3(0f, -M.Sin(ph) * amp, M.Cos(ph) * amp), 30f + 25f * M.Sin(ph));
            }
        }

        // ---------------------------------------------------------------- pose → transforms

        private V3 BodyToVis(V3 p) { return _bodyPivot + _bodyQ * (p - _bodyPivot) + _bodyOff; }

        /// <summary>
        /// Writes the Pose and feet onto the rig, working down from body to spine, head, shoulders,
        /// legs, tail, ears and jaw, each step reading the frames set before it.
        /// </summary>
        private void Apply(ref Pose P, WolfInput I, float dt)
        {
            WolfRig rg = R;
            // The rig is reset and rebuilt from rest each frame, so rotations never build up
            // across frames.
            rg.Reset(); 
            rg.FK();

            // body transform
            float w = M.Clamp01(P.Hind);
            // The pivot slides toward the hindquarters as Hind goes from 0 to 1.
            _bodyPivot = V3.Lerp(_pivotMid, _pivotHind, w);
            // Yaw is applied outermost, then pitch, then roll.
            _bodyQ = Q.AngleAxis(P.Yaw, V3.Up) * Q.AngleAxis(P.Pitch, V3.Right) * Q.AngleAxis(P.Roll, V3.Fwd);
            _bodyOff = P.Off;
            // The body bone's rest position goes through the same pivot rotation and offset as the
            // rest of the pose.
            rg.SetWorldPos(rg.CG, BodyToVis(rg.RestWp[rg.CG]));
            rg.SetWorldRot(rg.CG, _bodyQ * rg.RestWr[rg.CG]);
            rg.UpdateSubtree(rg.CG);

            // spine flex and bend
            V3 pitchAxis = _bodyQ * V3.Right, yawAxis = _bodyQ * V3.Up;
            // Flex and bend spread down the spine: -0.45, 0.55 and 0.35 of Flex and -0.3, 0.6 and
            // 0.45 of Bend across the three bones.
            rg.Rotate(rg.Spine, Q.AngleAxis(-0.45f * P.Flex, pitchAxis) * Q.AngleAxis(-0.3f * P.Bend, yawAxis));
            // Each next bone's axes come from this bone's Delta, so its rotation follows what the
            // parent did.
            Q spineD = rg.Delta(rg.Spine);
            rg.Rotate(rg.Spine1, Q.AngleAxis(0.55f * P.Flex, spineD * V3.Right) * Q.AngleAxis(0.6f * P.Bend, spineD * V3.Up));
            Q spine1D = rg.Delta(rg.Spine1);
            rg.Rotate(rg.Spine2, Q.AngleAxis(0.35f * P.Flex, spine1D * V3.Right) * Q.AngleAxis(0.45f * P.Bend, spine1D * V3.Up));
            Q spine2D = rg.Delta(rg.Spine2);

            // look
            float lookYawTgt, lookPitchTgt;
            V3 headPos = rg.Wp[rg.Head];
            if (I.HasLook)
            {
                // The look target goes into the third spine bone's frame relative to the head;
                // pitch is positive looking down.
                V3 rel = spine2D.Inverse * (ToVis(I.LookAt) - headPos);
                lookYawTgt = M.Atan2(rel.x, rel.z) * M.Rad2Deg;
                lookPitchTgt = M.Atan2(-rel.y, M.Sqrt(rel.x * rel.x + rel.z * rel.z)) * M.Rad2Deg;
                // Targets behind the wolf are held at 110 degrees, and then at 85 by the clamp
                // below.
                if (M.Abs(lookYawTgt) > 110f) lookYawTgt = M.Sign(lookYawTgt) * 110f;
            }
            else
            {
                // Without a target the head looks 35% of the yaw rate into the turn, up to 60
                // degrees.
                V3 rel = spine2D.Inverse * (Yaw(M.Clamp(_yawRate * 0.35f, -60f, 60f)) * V3.Fwd);
                lookYawTgt = M.Atan2(rel.x, rel.z) * M.Rad2Deg + _scanYaw * (1f - _movW);
                // The idle scan only applies when still, and moving tips the gaze 4 degrees down.
                lookPitchTgt = M.Atan2(-rel.y, M.Sqrt(rel.x * rel.x + rel.z * rel.z)) * M.Rad2Deg + _scanPitch * (1f - _movW) + 4f * _movW;
            }
            lookYawTgt = M.Clamp(lookYawTgt, -85f, 85f); lookPitchTgt = M.Clamp(lookPitchTgt, -40f, 60f);
            // A real look target is followed faster (rate 7) than the idle gaze (3.2).
            float lookRate = I.HasLook ? 7f : 3.2f;
            _lookYaw = M.Damp(_lookYaw, lookYawTgt, lookRate, dt); _lookPitch = M.Damp(_lookPitch, lookPitchTgt, lookRate, dt);
            float lookW = M.Clamp01(P.LookW);        // look weight
            float lookY = _lookYaw * lookW, lookP = _lookPitch * lookW;
            // Yaw is split 32% neck and 68% head, pitch 42% neck and 58% head, and controller
            // offsets are added after the look weight.
            float nLy = 0.32f * lookY + P.NeckYaw, hLy = 0.68f * lookY + P.HeadYaw;
            float nLp = 0.42f * lookP + P.NeckPitch, hLp = 0.58f * lookP + P.HeadPitch;
            // The neck is limited to ±30 degrees yaw and -50..40 pitch; the head is limited
            // separately when rotated.
            nLy = M.Clamp(nLy, -30f, 30f); nLp = M.Clamp(nLp, -50f, 40f);
            // neck then head
            V3 neckPitchAxis = spine2D * V3.Right, neckYawAxis = spine2D * V3.Up;
            rg.Rotate(rg.Neck, Q.AngleAxis(nLy, neckYawAxis) * Q.AngleAxis(nLp, neckPitchAxis));
            Q neckD = rg.Delta(rg.Neck);
            // The head's axes come from the neck's Delta.
            rg.Rotate(rg.Head, Q.AngleAxis(M.Clamp(hLy, -65f, 65f), neckD * V3.Up) * Q.AngleAxis(M.Clamp(hLp, -50f, 55f), neckD * V3.Right));
            Q headD = rg.Delta(rg.Head);
            // Roll comes after yaw and pitch so it turns about the head's new forward axis. headD is
            // re-read for the ears.
            rg.Rotate(rg.Head, Q.AngleAxis(P.HeadRoll, headD * V3.Fwd));
            headD = rg.Delta(rg.Head);

            // paw orientation and ankle targets
            float T = _duty / _freq;
            // The hind legs work in the frame of the first spine bone.
            Q hindD = rg.Delta(rg.Spine);
            for (int li = 0; li < 4; li++)
            {
                Foot f = _f[li];
                Limb lr = f.L;
                // Foot position in visual space, the point the paw has to reach.
                V3 targetVis = ToVis(f.Pos);
                V3 slopeVis = V3.Up;
                float detach;
                if (f.State == FS.Planted)
                {
                    slopeVis = DirToVis(f.Nrm);
                    // While moving, the toe peels up over the last 40% of the stance time: 26
                    // degrees on the front paws and 32 on the hind.
                    float toeTgt = _moving && !f.Idle ? (lr.Front ? 26f : 32f) * M.S((f.PlantT / T - 0.6f) / 0.4f) * _movW : 0f;
                    f.Toe = M.Damp(f.Toe, toeTgt, 14f, dt);
                    detach = 0f;
                }
                else if (f.State == FS.Swing)
                {
                    float s = f.S;
                    // During a swing the paw tilts from upright toward the landing spot's normal.
                    slopeVis = V3.Lerp(V3.Up, DirToVis(f.ToN), M.S(s)).Normalized;
                    // Curl held in the air: 22 degrees on idle steps, and for gait steps 50 to 85
                    // on the front and 25 to 36 on the hind, rising with the trot blend.
                    float hold = f.Idle ? 22f : lr.Front ? M.LerpU(50f, 85f, _wT) : M.LerpU(25f, 36f, _wT);
                    float extTgt = 0.5f - 0.5f * M.Cos(2f * M.Pi * M.Pow(s, lr.Front ? 0.75f : 0.9f));
                    // The toe curl from lift-off fades out early while the swing curl peaks
                    // mid-swing.
                    f.Toe = f.LiftToe * (1f - M.S(s / 0.45f)) + hold * extTgt;
                    // The ankle starts moving from the toe pivot to the sole pivot after
                    // mid-swing.
                    detach = M.S((s - 0.5f) / 0.35f);
                }
                else
                {
                    // Free paws move toward the curl their controller asked for.
                    f.Toe = M.Damp(f.Toe, _freeCurl[li], 12f, dt);
                    detach = 1f;
                }
                // Paw heading differs from the body heading by at most 35 degrees.
                float slip = M.Clamp(M.DeltaAngle(_yaw, f.Yaw), -35f, 35f);
                // Tilts up onto the slope, then turns by the heading difference.
                Q pawWR = Q.FromTo(V3.Up, slopeVis) * Q.AngleAxis(slip, V3.Up);

                // toe-pivot joint (planted) blended to sole-pivot joint (swing end / free)
                Q pawFlat = pawWR * lr.RestPawWr;
                // The working paw rotation adds the toe curl about the paw's right axis.
                _paw[li] = pawWR * Q.AngleAxis(f.Toe, V3.Right) * lr.RestPawWr;
                // Places the ankle so the toe stays where it would be on a flat paw while the paw
                // curls around it.
                V3 toeJoint = targetVis + pawFlat * (lr.ToeLocal - lr.SoleLocal) - _paw[li] * lr.ToeLocal;
                // Places the ankle so the sole sits exactly on the target.
                V3 soleJoint = targetVis - pawFlat * lr.SoleLocal;
                // Planted paws pivot on the toe, free paws on the sole, and swinging paws blend
                // between the two.
                _joint[li] = V3.Lerp(toeJoint, soleJoint, detach);
            }

            // shoulder blades follow the front legs
            for (int li = 0; li < 2; li++)
            {
                Limb lr = rg.Limbs[li]; int clav = lr.Clav;
                // Shoulder blade and shoulder positions move rigidly with the third spine bone.
                V3 clavPos = rg.Wp[rg.Spine2] + spine2D * (rg.RestWp[clav] - rg.RestWp[rg.Spine2]);
                V3 shoulder = clavPos + spine2D * (rg.RestWp[lr.A] - rg.RestWp[clav]);
                V3 off = _joint[li] - shoulder;
                // amax is the leg span at the front limit angle, less 0.5%.
                float dist = off.Length, amax = WolfRig.SpanAt(lr.La, lr.Lb, WolfRig.FrontMaxDeg) * 0.995f;
                // An out-of-reach target drags the shoulder blade toward it by at most 0.075
                // units.
                if (dist > amax) clavPos += off / dist * Math.Min(dist - amax, 0.075f);       // slide toward an out-of-reach target
                V3 offBody = spine2D.Inverse * off;
                // Fore-aft angle of the ankle target from the shoulder, measured from the rest leg
                // direction.
                float ydev = M.Atan2(offBody.z - (lr.RestJoint.z - lr.RestRoot.z), -offBody.y) * M.Rad2Deg;
                // The blade tips against that angle by 35%, at most 12 degrees.
                Q clavRot = Q.AngleAxis(M.Clamp(-0.35f * ydev, -12f, 12f), neckPitchAxis);
                rg.SetWorldPos(clav, clavPos); rg.SetWorldRot(clav, clavRot * spine2D * rg.RestWr[clav]);
                rg.UpdateSubtree(clav);
            }

            // leg IK
            for (int li = 0; li < 4; li++)
            {
                Foot f = _f[li];
                Limb lr = f.L;
                float reachErr;
                if (lr.Front)
                {
                    // The front solver takes the ankle target, the paw rotation and the rest hinge
                    // axis carried by the third spine bone, and returns a reach error.
                    reachErr = rg.SolveFront(lr, _joint[li], _paw[li], spine2D * lr.HingeRest);
                }
                else
                {
                    V3 hip = rg.Wp[lr.A];
                    // Ankle target from the hip, in the hind frame.
                    V3 offHip = hindD.Inverse * (_joint[li] - hip);
                    float ytibia = M.Atan2(offHip.z, -offHip.y) * M.Rad2Deg;
                    // The metatarsal follows 55% of the change in pitch of the hip-to-ankle line
                    // from its rest value.
                    float metTgt = lr.MetPitch0 + 0.55f * (ytibia - lr.LegPitch0);
                    // Swings add up to 18 degrees of flex, 40% of that on idle steps.
                    if (f.State == FS.Swing) metTgt += 18f * M.Bump(f.S, 0.1f, 1f) * (f.Idle ? 0.4f : 1f);
                    metTgt = M.Clamp(metTgt, -45f, 40f);
                    // Spans at the hind angle limits, with a 1% margin each way.
                    float amin = WolfRig.SpanAt(lr.La, lr.Lb, WolfRig.HindMinDeg) * 1.01f;
                    float amax = WolfRig.SpanAt(lr.La, lr.Lb, WolfRig.HindMaxDeg) * 0.99f;
                    float dist = M.Sqrt(offHip.y * offHip.y + offHip.z * offHip.z), distPitch = M.Atan2(offHip.z, -offHip.y) * M.Rad2Deg;
                    // Law of cosines on the hip, ankle and hock: the angle between the metatarsal
                    // (length Lc) and the hip-to-ankle line sets the hip-to-hock span, and a
                    // larger span needs a larger angle.
                    float cosMax = (dist * dist + lr.Lc * lr.Lc - amax * amax) / (2f * lr.Lc * Math.Max(dist, 1e-4f));
                    float devMin = (float)Math.Acos(M.Clamp((dist * dist + lr.Lc * lr.Lc - amin * amin) / (2f * lr.Lc * Math.Max(dist, 1e-4f)), -1f, 1f)) * M.Rad2Deg;
                    float devMax = (float)Math.Acos(M.Clamp(cosMax, -1f, 1f)) * M.Rad2Deg;
                    // When the target is too close or too far for the limits, the larger bound is
                    // raised to the smaller.
                    if (devMax < devMin) devMax = devMin;
                    // The wanted pitch is kept within the angle range that keeps the span inside
                    // the limits.
                    float metWant = distPitch + M.Clamp(metTgt - distPitch, devMin, devMax);
                    // The first frame takes the wanted angle directly; after that it is smoothed
                    // at rate 22.
                    f.Met = f.MetInit ? M.Damp(f.Met, metWant, 22f, dt) : metWant; f.MetInit = true;
                    V3 metDir = hindD * (Q.AngleAxis(-f.Met, V3.Right) * new V3(0f, -1f, 0f));
                    // The hind solver also takes the metatarsal direction and the hind frame's
                    // right axis.
                    reachErr = rg.SolveHind(lr, _joint[li], _paw[li], hindD * lr.HingeRest, metDir, hindD * V3.Right);
                }
                // Reach is true only for planted feet that miss their target by more than 0.035;
                // Feet and the idle re-step use it next frame.
                f.Reach = reachErr > 0.035f && f.State == FS.Planted;
            }

            // tail
            float calmW = (1f - _alert) * (1f - _movW);
            float[] tailBase = _tmp4;
            // Base segment pitch: low when relaxed and still, higher when alert or galloping.
            tailBase[0] = M.LerpU(M.LerpU(-24f, -11f, _alert), M.LerpU(-12f, -4f, _wG), _movW);
            tailBase[1] = M.LerpU(-9f, M.LerpU(-3f, 2f, _wG), _movW);
            tailBase[2] = M.LerpU(-5f, 1f, _movW);
            tailBase[3] = M.LerpU(-3f, 1f, _movW);
            for (int i = 0; i < 4; i++)
            {
                // Each segment reacts more to body rise and fall, 70 * (i + 1) / 4 degrees per
                // unit/s. calmW sways the tail only when calm and still.
                float segPitch = tailBase[i] + P.TailUp * (i == 0 ? 1f : 0.3f) - _bodyVy * 70f * (i + 1) * 0.25f + 3f * calmW * M.Sin(_t * 0.9f + i * 0.6f);
                // Segment yaw follows the turn (more toward the tip), plus a slow idle sway and a
                // wag in step with the gait phase.
                float segYaw = M.Clamp(_yawRate * 0.045f, -28f, 28f) * (0.5f + 0.25f * i) + 5f * calmW * M.Sin(_t * 0.7f - i * 0.5f) + 3f * _movW * M.Sin(2f * M.Pi * _phase - i * 0.8f);
                // Segments nearer the tip use smaller spring values, which makes them lag more.
                _tailPitch[i].Step(segPitch, 10f - i * 1.3f, 0.42f, dt);
                _tailYaw[i].Step(segYaw, 9f - i * 1.2f, 0.4f, dt);
                int bone = rg.Tail[i]; Q parentD = rg.Delta(rg.Parent[bone]);
                // Each segment rotates about axes from its parent's Delta, yaw limited to ±40 and
                // pitch to -60..50 degrees.
                rg.Rotate(bone, Q.AngleAxis(M.Clamp(_tailYaw[i].X, -40f, 40f), parentD * V3.Up) * Q.AngleAxis(M.Clamp(_tailPitch[i].X, -60f, 50f), parentD * V3.Right));
            }
            // ears
            float twL = M.Bump(_t, _earTwL, _earTwL + 0.3f) * 22f, twR = M.Bump(_t, _earTwR, _earTwR + 0.3f) * 22f;
            // Ear axes come from the head's final Delta, including the roll.
            V3 earBack = headD * V3.Right, earOut = headD * V3.Fwd;
            float bkAngle = M.Clamp(P.EarBack, -20f, 60f);
            rg.Rotate(rg.EarL, Q.AngleAxis(-(bkAngle + twL), earBack) * Q.AngleAxis(P.EarOut + twL * 0.3f, earOut));
            // The outward angle is mirrored for the right ear.
            rg.Rotate(rg.EarR, Q.AngleAxis(-(bkAngle + twR), earBack) * Q.AngleAxis(-(P.EarOut + twR * 0.3f), earOut));
            // jaw
            rg.Rotate(rg.Jaw, Q.AngleAxis(M.Clamp(P.Jaw, 0f, 50f), earBack));

            // The debug line shows gait values, each foot's state initial with a "!" when
            // over-reached, and each foot's fore-aft offset from its neutral spot in visual space.
            if (DebugOn)
                Debug = $"mov={(_moving ? 1 : 0)} v={_velFlat.Length:0.0} f={_freq:0.00} duty={_duty:0.00} wT={_wT:0.00} wG={_wG:0.00} air={(_air ? 1 : 0)} " +
                    String.Join(" ", Array.ConvertAll(_f, (x) => x.State.ToString()[0].ToString() + (x.Reach ? "!" : ""))) +
                    " | dz " + String.Join(" ", Array.ConvertAll(new[] { 0, 1, 2, 3 }, (k) => (ToVis(_f[k].Pos).z - _neutral[k].z).ToString("0.00")));
        }
    }
}
