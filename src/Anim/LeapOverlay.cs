/*
 * Layers a procedural pounce, dash or fire-breath pose over an animated rig and fades it in and
 * out by a weight. Each Apply derives root velocity from successive root positions and decides
 * airborne or grounded with hysteresis. It restarts the move through Begin when needed, builds a
 * Pose from Pounce, Breath or Dash keyed by move time, landing time and flight phase, and smooths
 * it. It then drives the body pivot, spine, neck, head, gaze, clavicles, the four legs through IK,
 * the tail, jaw, ears and breath aim. Finally it blends the rig's local transforms back toward the
 * motion pose it copied at the start of the tick. Foot state persists between ticks: a planted
 * foot holds a world spot, while Free and Settle move it between planted and keyed.
 */
using System;
using UnityEngine;

namespace Hati.Anim
{
    /// <summary>
    /// Keyed overlay for the pounce, the dash and the fire breath, composed on top of the motion pose
    /// and blended in and out by a weight.
    ///
    /// Pounce: a slow wind-up with the hindquarters loading, then the spring, flight keyed by the
    /// vertical speed, and a landing on all four paws.
    /// Dash: a low, flat launch with the front legs tucked, landing and scrambling back up.
    /// Breath: a crouch and wind-up, then a head and neck sweep across the targets in front.
    /// </summary>
    internal sealed class LeapOverlay
    {
        /// <summary>
        /// Static and mutable, so it is shared by every instance; an unlanded dash cuts its
        /// envelope to zero after DashTime + 1.2 s.
        /// </summary>
        public static float DashTime = 0.55f;
        /// <summary>
        /// Length of the breath hold after the wind-up. Envelope keeps the weight at 1 until
        /// max(0.2, Wind) + BreathTime + 0.45 s, so with Wind 0.6 that is 3.45 s.
        /// </summary>
        public static float BreathTime = 2.4f;
        /// <summary>
        /// Integer ids so they compare directly with _move and I.Move.
        /// </summary>
        private const int POUNCE = (int)Move.Pounce, BREATHE = (int)Move.Breath, DASH = (int)Move.Dash;
        private readonly WolfRig R;
        /// <summary>
        /// _lp0 and _lr0 snapshot the motion pose's local positions and rotations each tick, before
        /// R.Reset, and serve as the blend source at the end of Apply.
        /// </summary>
        private readonly V3[] _lp0;
        private readonly Q[] _lr0;
        /// <summary>
        /// Tail whip spring that settles to zero. OnLand kicks its velocity and its X feeds every
        /// tail bone's target.
        /// </summary>
        private Spring _whip;
        private int _move;
        /// <summary>
        /// _w is the live weight and _wTarget comes from Envelope; they are only updated through
        /// the asymmetric damp in Apply.
        /// </summary>
        private float _w, _wTarget;
        /// <summary>
        /// _landed goes true only on a touchdown after more than 0.08 s of flight and stays true
        /// until the next Begin.
        /// </summary>
        private bool _init, _air, _wasAir, _landed;
        /// <summary>
        /// _airT counts time since the takeoff edge; _vy is the smoothed vertical root speed, which
        /// the flight phase divides by _vy0.
        /// </summary>
        private float _airT, _vy, _prevPitch;
        /// <summary>
        /// _rawVel is the unsmoothed velocity used to drag pushing hind paws. _cgOff is the CG
        /// offset captured in Begin and reapplied after every Reset.
        /// </summary>
        private V3 _rootPos, _vel, _rawVel, _cgOff;
        private float _clock;
        /// <summary>
        /// Mouth point in rig space; Apply converts it to MouthWorld.
        /// </summary>
        private V3 _mouthV;
        /// <summary>
        /// Smoothed pose carried between ticks; _smInit is false until the first Smooth call.
        /// </summary>
        private Pose _sm; private bool _smInit;
        /// <summary>
        /// Breath sweep state: time since the wind-up ended, eased centre and amplitude of the
        /// sweep, the eased pitch, and the aim weight.
        /// </summary>
        private float _sweepT, _sweepCenter, _sweepAmp, _aimPitch, _aimW;
        /// <summary>
        /// Breath aim point in rig space, rebuilt in Breath each tick.
        /// </summary>
        private V3 _aimV;

        /// <summary>
        /// The snapshot arrays are sized to the rig's joint count, and the four Foot objects must
        /// exist before Apply indexes _f.
        /// </summary>
        public LeapOverlay(WolfRig rig)
        {
            R = rig; _lp0 = new V3[rig.N]; _lr0 = new Q[rig.N];
            for (int i = 0; i < 4; i++) _f[i] = new Foot();
        }

        // ---- what the host reads back ---------------------------------------------------------
        public V3 MouthWorld { get; private set; }
        public V3 BreathDirWorld { get; private set; }

        // Fire animator gating
        public bool Breathing { get; private set; }
        // The mouth point between the lips, and the breath direction, mostly the head's forward.
        private void MouthAndDir(out V3 mouth, out V3 dir)
        {
            // Each lip point keeps its rest offset from its bone, turned by that bone's delta
            // rotation and added to the bone's current position.
            Q hw = R.Delta(R.Head), jw = R.Delta(R.Jaw);
            var u = R.Wp[R.Head] + hw * (UpperLip - R.RestWp[R.Head]);
            var l = R.Wp[R.Jaw] + jw * (LowerLip - R.RestWp[R.Jaw]);
            // Mouth is the midpoint of the two lip points.
            mouth = (u + l) * 0.5f;
            // The direction is weighted 3:1 toward the head's forward over the jaw's forward, so
            // opening the jaw only tips it slightly.
            dir = (hw * V3.Fwd * 0.75f + jw * V3.Fwd * 0.25f).Normalized;
        }
        /// <summary>
        /// Same 0.001 threshold that Apply's restart test uses for an idle overlay.
        /// </summary>
        public bool Active => _w > 0.001f;
        public float Weight => _w;

        // ---- foot state ----------------------------------------------------------------------
        private sealed class Foot
        {
            /// <summary>
            /// Planted means Pos and Nrm are a fixed world contact. Free goes true on the first
            /// free tick so FreeT restarts. Toe is the paw roll angle, and Settling with SettleT
            /// times the Settle phase.
            /// </summary>
            public bool Planted; public bool Free; public V3 Pos; public V3 Nrm = V3.Up;
            public float Toe; public float FreeT, SettleT; public bool Settling;
        }
        /// <summary>
        /// Feet 0 and 1 are the front paws (the clavicle loop and Breath's paw logic use them) and
        /// feet 2 and 3 are the hind paws.
        /// </summary>
        private readonly Foot[] _f = new Foot[4];
        /// <summary>
        /// One pitch spring per tail bone, indexed like R.Tail.
        /// </summary>
        private readonly Spring[] _tailPitch = new Spring[4], _tailYaw = new Spring[4];
        /// <summary>
        /// _t holds the previous I.T so a backwards jump in move time can start a new launch;
        /// _landT stays -1 until a landing.
        /// </summary>
        private float _t = -1f, _landT = -1f;
        /// <summary>
        /// Floored at 0.5 * _S / 4.5 on the takeoff edge so the phase formula never divides by
        /// zero.
        /// </summary>
        private float _vy0 = 1f;          // peak upward speed of the current flight
        /// <summary>
        /// Root scale, floored at 0.01; positions are divided by it to reach rig space and offsets
        /// are scaled by it to reach world space.
        /// </summary>
        private float _S = 1f;
        /// <summary>
        /// Breath direction in rig space; Apply rotates it by the root rotation for BreathDirWorld.
        /// </summary>
        private V3 _dirV = V3.Fwd;
        private Q _rootRot = Q.Identity;
        // per-foot pose arrays, reused every tick
        private readonly V3[] _key = new V3[4];
        /// <summary>
        /// These per-foot buffers are handed to Pose by reference every tick, so the move methods
        /// write into them directly and no allocation happens.
        /// </summary>
        private readonly V3[] _world = new V3[4];
        private readonly float[] _curl = new float[4];
        private readonly bool[] _keyWorld = new bool[4];
        /// <summary>
        /// _metS is each hind foot's smoothed metatarsal angle from Solve. _metInit is cleared in
        /// Begin so that the first solve snaps instead of damping from a stale value.
        /// </summary>
        private readonly float[] _metS = new float[4];
        private readonly bool[] _metInit = new bool[4];
        /// <summary>
        /// Eased breath aim distance and height; these defaults match the no-target fallback in
        /// Breath.
        /// </summary>
        private float _aimDist = 2.2f, _aimY = 0.2f;
        /// <summary>
        /// One flag per front paw so the brace check in Breath runs at most once per move; Begin
        /// clears both.
        /// </summary>
        private readonly bool[] _braced = new bool[2];
        /// <summary>
        /// World to rig space: subtract the root, undo its rotation, divide by scale. ToWorld is
        /// the exact inverse, and DirToVis only rotates, which suits normals.
        /// </summary>
        private V3 ToVis(V3 w) => _rootRot.Inverse * (w - _rootPos) / _S;
        private V3 ToWorld(V3 v) => _rootPos + _rootRot * (v * _S);
        private V3 DirToVis(V3 d) => _rootRot.Inverse * d;

        /// <summary>Surface height and normal under a point; without a hit the root's own height
        /// is used.</summary>
        private float GroundAt(GroundFn g, V3 p, out V3 n)
        {
            // The probe height passed to the callback is the point's height plus 0.75 * _S. A
            // returned normal too short to normalise falls back to up.
            n = V3.Up;
            if (g != null && g(p.x, p.z, p.y + 3f * _S * 0.25f, out float h, out var nn))
            { n = nn.SqrLength > 0.01f ? nn.Normalized : V3.Up; return h; }
            // With no callback or no hit the root's own height is used, so feet would plant level
            // with the root.
            return _rootPos.y;
        }

        // ---- keyframe helpers ----------------------------------------------------------------
        // Quadratic curve that starts at a, passes b at the midpoint and ends at c.
        private static V3 Key3(float p, V3 a, V3 b, V3 c)
        {
            // The control point 2b - (a + c)/2 makes the curve pass b at p = 0.5. For a = -11, b =
            // -2, c = 13: out1 = -5, and at p = 0.5 the sum is -2.75 - 2.5 + 3.25 = -2.
            p = M.Clamp01(p); var out1 = b * 2f - (a + c) * 0.5f; float q = 1f - p;
            return a * (q * q) + out1 * (2f * q * p) + c * (p * p);
        }
        private static float Key3(float p, float a, float b, float c)
        {
            // Scalar twin of the vector Key3; p is clamped, so phases outside 0..1 hold the end
            // keys.
            p = M.Clamp01(p); float out1 = 2f * b - (a + c) * 0.5f, q = 1f - p;
            return a * q * q + out1 * 2f * q * p + c * p * p;
        }

        // =========================================================================== driver ====
        public void Apply(LeapInput I)
        {
            // The clamp keeps the velocity division away from zero and keeps long frames from
            // overshooting the dampers.
            float dt = M.Clamp(I.Dt, 0.0001f, 0.05f);
            _clock += dt; _S = Math.Max(0.01f, I.RootScale);
            bool leaping = I.Move == POUNCE || I.Move == DASH || I.Move==BREATHE;

            // Seeding _rootPos on the first call makes the first velocity zero instead of a jump
            // from the origin.
            if (!_init) { _rootPos = I.RootPos; _init = true; }
            V3 vel = (I.RootPos - _rootPos) / dt;
            // Above 80 * _S / 4.5 per second (about 17.8 at scale 1), the step is treated as a
            // teleport and the previous smoothed velocity is reused.
            if (vel.Length > 80f * _S/4.5f) vel = _vel; // ignore teleports
            _rawVel = vel;
            _vel = M.Damp(_vel, vel, 18f, dt);
            // Vertical speed gets its own slightly faster damp; the flight phase and takeoff peak
            // are read from it.
            _vy = M.Damp(_vy, vel.y, 20f, dt);
            _rootPos = I.RootPos; _rootRot = I.RootRot;

            // above is the root's height over the ground in scale units.
            var groundY = GroundAt(I.Ground, _rootPos, out var nrm);
            var above = (_rootPos.y-groundY) / _S; 
            _wasAir = _air;                   // last tick's verdict, for the landing edge
            // Hysteresis: lifting off needs 0.03 and staying airborne needs 0.012, so small ground
            // noise does not toggle takeoff and landing.
            _air = _air ? above > 0.012f : above > 0.03f;

            // A new launch starts when the move changes, when move time goes back by more than
            // 0.05 s (a fresh move of the same kind), or when the overlay is idle and the move is
            // under 0.3 s old.
            if (leaping && (I.Move != _move || I.T < _t - 0.05f || (_w <= 0.001f && I.T < .3f))) Begin(I); // new launch
            _t = I.T;

            // After Begin this holds whenever a leap move is running; any other move sets the
            // target to zero so the overlay fades out.
            if (leaping && _move == I.Move)
            {
                // Takeoff edge: airtime restarts and the peak speed is seeded from the current
                // upward speed.
                if (_air && !_wasAir) { _airT = 0; _vy0 = Math.Max(_vy, 0.5f * _S/4.5f); } // then tracks the peak upward speed
                if (_air) { _airT += dt; if (_vy > _vy0) _vy0 = _vy; }
                // A landing edge only counts after more than 0.08 s of flight, so a brief hop does
                // not trigger the landing keys.
                if (!_air && _wasAir && _airT > 0.08f) { _landT = 0; _landed = true; OnLand(I); }
                if (_landed) _landT += dt;
                // Envelope is read after the landing bookkeeping so a landing on this tick already
                // shapes the weight.
                _wTarget = Envelope(I);
            }
            else _wTarget = 0f;
            // The weight rises at rate 12 and falls at rate 7, so fade-outs are slower than
            // fade-ins.
            _w = M.Damp(_w, _wTarget, _wTarget > _w ? 12f : 7f, dt);
            // Once faded, the weight is snapped to zero and the method returns before touching the
            // rig, so the motion pose passes through unchanged.
            if (_w < 0.002f && _wTarget <= 0f) { _w = 0f; return; }

            // ---- compose on the motion pose ----
            Array.Copy(R.Lr, _lr0, R.N); Array.Copy(R.Lp, _lp0, R.N);
            // The rig is reset and rebuilt from rest plus the captured CG offset, so the overlay
            // is composed from rest. The motion pose returns only through the final blend.
            R.Reset(); R.Lp[R.CG] = R.RestLp[R.CG] + _cgOff; R.FK();

            // Any leap move other than pounce or breath is handled by Dash.
            Pose P = default(Pose); if (_move == POUNCE) Pounce(ref P, I, dt); else if (_move==BREATHE) Breath(ref P, I, dt); else Dash(ref P, I, dt);
            // Smoothing runs before any joint is posed, so every body channel below uses damped
            // values.
            Smooth(ref P, dt);

            // PIVOT
            int cg = R.CG;
            // Hind = 0 pivots near the front of the body (z -0.1) and Hind = 1 pivots high at the
            // rear (z -0.5), so a wind-up or spring tilts around the hindquarters.
            V3 pivot = V3.Lerp(new V3(0, 0.58f, -0.1f), new V3(0, 0.86f, -0.5f), M.Clamp01(P.Hind));
            var tilt = Q.AngleAxis(P.Pitch, V3.Right) * Q.AngleAxis(P.Roll, V3.Fwd);
            // The CG is rotated about the pivot, then shifted by Off, before its rotation is set.
            R.SetWorldPos(cg, pivot + tilt * (R.Wp[cg] - pivot) + P.Off);
            R.SetWorldRot(cg, tilt * R.Wr[cg]);
            // The subtree is refreshed so the spine deltas read below include the tilt.
            R.UpdateSubtree(cg);

            // -------------------------------------- BANDS
            var cgD = R.Delta(cg); V3 mR = cgD * V3.Right, mU = cgD * V3.Up;
            // Flex and Bend are split across the three spine bones (flex -0.45, 0.55, 0.35; bend
            // -0.30, 0.60, 0.70), each about its parent's already updated axes. This order matters
            // because each bone reads the previous one's delta.
            R.Rotate(R.Spine, Q.AngleAxis(-0.45f * P.Flex, mR) * Q.AngleAxis(-0.30f * P.Bend, mU));
            R.Rotate(R.Spine1, Q.AngleAxis( 0.55f * P.Flex, R.Delta(R.Spine)  * V3.Right) * Q.AngleAxis(0.60f * P.Bend, R.Delta(R.Spine)  * V3.Up));
            R.Rotate(R.Spine2, Q.AngleAxis( 0.35f * P.Flex, R.Delta(R.Spine1) * V3.Right) * Q.AngleAxis(0.70f * P.Bend, R.Delta(R.Spine1) * V3.Up));
            var chestD = R.Delta(R.Spine2); var chR = chestD * V3.Right;
            // The neck yaws about the chest's up axis and pitches about its right axis; the head
            // then uses the neck's axes.
            R.Rotate(R.Neck, Q.AngleAxis(P.NeckYaw, chestD*V3.Up)*Q.AngleAxis(P.NeckPitch, chR));
            var neckD = R.Delta(R.Neck);
            R.Rotate(R.Head, Q.AngleAxis(P.HeadYaw, neckD*V3.Up)*Q.AngleAxis(P.HeadPitch, neckD*V3.Right));

            // GAZE
            if (I.HasLook && P.Look > 0f)
            {
                // Its up local not world
                var headUp = R.Wr[R.Head] * V3.Up; var upDir = headUp.Normalized;
                // The target direction is in rig space from the head. The correction turns the
                // head's up axis onto it, as the comment above says.
                var wanted = (ToVis(I.LookAt) - R.Wp[R.Head]).Normalized;
                var fix = Q.FromTo(upDir, wanted);

                var needDeg = Q.Angle(Q.Identity, fix);
                // Each stage is capped in angle: the neck stage turns at most 55 degrees scaled by
                // Look. A 110 degree need gives a take of 0.5 * Look.
                var takeN = P.Look*Math.Min(1f, 55f/Math.Max(needDeg, 1e-3f));
                var turn = Q.Slerp(Q.Identity, fix, takeN);
                // The neck takes 35% of the capped turn. The head is then measured again and
                // corrects the remainder, capped at 40 degrees.
                R.Rotate(R.Neck, Q.Slerp(Q.Identity, turn, 0.35f));
                var headUp2 = R.Wr[R.Head] * V3.Up;
                var fix2 = Q.FromTo(headUp2.Normalized, wanted);
                var need2 = Q.Angle(Q.Identity, fix2);
                R.Rotate(R.Head, Q.Slerp(Q.Identity, fix2, P.Look*Math.Min(1f, 40f/Math.Max(need2, 1e-3f))));
            }

            // The CLAVICLE
            for (int s = 0; s < 2; s++)
            {
                // The clavicles are reattached rigidly to the chest at their rest offset, so the
                // front legs follow the chest before the IK runs.
                int c = R.Limbs[s].Clav;
                R.SetWorldPos(c, R.Wp[R.Spine2] + chestD*(R.RestWp[c]-R.RestWp[R.Spine2]));
                R.SetWorldRot(c, chestD*R.RestWr[c]); R.UpdateSubtree(c);
            }

            // The IK
            var spineD = R.Delta(R.Spine);
            for (int i = 0; i < 4; i++)
            {
                // toe defaults to 0 and only a planted foot overrides it from the stored roll.
                var fo = _f[i]; var lp = R.Limbs[i]; float toe = 0f;
                V3 want; Q wantR;

                // Two cases: a planted foot holds its world spot, a free foot follows the pose key

                //============================================================== 1. PLANTED ====
                if (fo.Planted)
                {
                    // A planted foot's stored world spot is converted back to rig space each tick,
                    // so it stays fixed while the body moves.
                    want = ToVis(fo.Pos);
                    // The rest paw orientation is tipped onto the surface normal; pawRot adds the
                    // toe roll on top.
                    wantR = (Q.FromTo(V3.Up, DirToVis(fo.Nrm)) * lp.RestPawWr);
                    toe = fo.Toe;
                    var pawRot = Q.FromTo(V3.Up, DirToVis(fo.Nrm)) * Q.AngleAxis(toe, V3.Right) * lp.RestPawWr; // rolling through the pitch axis

                    V3 joint;
                    // When the toe roll exceeds 0.5, the joint target is moved so the toe tip
                    // stays where the flat paw's toe would be. The paw then pivots on its toe
                    // instead of its sole.
                    if (toe > .5f) joint = want + wantR * (lp.ToeLocal - lp.SoleLocal) - pawRot * lp.ToeLocal;
                    else  joint = want - wantR * lp.SoleLocal;
                    Solve(lp, joint, pawRot, chestD, spineD, dt, i);
                }
                else //================================================= 2. FLYING PHASES ====
                {
                    // The key is body-relative unless the pose gives a world target; the foot chases
                    // it in world space and eases from the toe onto the sole over its first moments free.

                    var key = P.Key[i];
                    // The key is an offset added to the rest sole and carried by the CG's delta
                    // about its rest position, so it moves with the body.
                    var keyVis = R.Wp[cg] + cgD*(lp.RestSole + key - R.RestWp[cg]);  

                    // World targets come from Settle; plain keys come from Free.
                    var target = P.KeyWorld[i] ? ToVis(P.World[i]) : keyVis;
                    var targetW = ToWorld(target);
                    // The first free tick restarts FreeT, which drives the toe-to-sole blend
                    // below.
                    if (!fo.Free) { fo.Free = true; fo.FreeT = 0f; }
                    // Chasing the target in world space keeps a freshly freed foot from being
                    // dragged along with the body.
                    fo.FreeT += dt; fo.Pos = M.Damp(fo.Pos, targetW, 24f, dt);
                    want = ToVis(fo.Pos);
                    fo.Toe = M.Damp(fo.Toe, P.Curl[i], 16f, dt);
                    wantR = cgD * lp.RestPawWr;
                    var pawRot = cgD * Q.AngleAxis(fo.Toe, V3.Right) * lp.RestPawWr;
                    var flat = want - wantR * lp.SoleLocal;
                    var tip = want + wantR * (lp.ToeLocal - lp.SoleLocal) - pawRot * lp.ToeLocal;
                    // Over the first 0.18 s free, the joint target moves from the toe-pivot
                    // solution to the flat-sole one, so a lifting foot peels off its toe.
                    Solve(lp, V3.Lerp(tip, flat, M.S(fo.FreeT / 0.18f)),pawRot,chestD, spineD, dt, i);
                }
            }

            // TAIL
            float pitchRate = (P.Pitch - _prevPitch) / dt; _prevPitch = P.Pitch;
            // The whip spring's target is zero, so a landing kick rings out and decays.
            _whip.Step(0.0f, 9f, 0.35f, dt);
            for (int i = 0; i < 4; i++)
            {
                // The root tail bone takes the full Tail channel and the others take 35%. The
                // pitch-rate and whip terms grow toward the tip (whip weight 0.4 to 1.3).
                float tgt = P.Tail * (i==0?1f:0.35f) + pitchRate*0.05f*(i+1)*0.5f + _whip.X*(0.4f + 0.3f*i);
                // Stiffness falls toward the tip: 11, 9.5, 8, 6.5.
                _tailPitch[i].Step(tgt, 11f-i*1.5f, 0.38f, dt);
                int bone = R.Tail[i]; var parentD = R.Delta(R.Parent[bone]);
                // The spring value is clamped to -55..45 before use, so a hard whip cannot fold
                // the tail.
                R.Rotate(bone, Q.AngleAxis(M.Clamp(_tailPitch[i].X, -55f, 45f), parentD * V3.Right));
            }

            // JAW EARS
            var hd = R.Delta(R.Head); V3 hR = hd*V3.Right, hF = hd*V3.Fwd;
            // Jaw opening is clamped to 0..48 about the head's right axis, so a negative channel
            // cannot close it past rest.
            R.Rotate(R.Jaw, Q.AngleAxis(M.Clamp(P.Jaw, 0f, 48f), hR));
            // Both ears pitch back by Ears and roll in opposite directions by 20% of it.
            R.Rotate(R.EarL, Q.AngleAxis(-P.Ears, hR) * Q.AngleAxis( P.Ears*0.2f, hF));
            R.Rotate(R.EarR, Q.AngleAxis(-P.Ears, hR) * Q.AngleAxis(-P.Ears*0.2f, hF));

            // Breath aim

            if (_move == BREATHE && _aimW > 0.01f)
            {
                // The breath aim runs after the jaw and head are posed, measures the current mouth
                // direction and turns the head toward _aimV. The turn is capped at 40 degrees and
                // scaled by the aim weight.
                MouthAndDir(out var m, out var d);
                var wanted = (_aimV - m).Normalized;
                var turn = Q.FromTo(d, wanted);

                var need = Q.Angle(Q.Identity, turn);
                var take = _aimW * Math.Min(1f, 40f / Math.Max(need, 1e-3f));
                R.Rotate(R.Head, Q.Slerp(Q.Identity, turn, take));
            }
            MouthAndDir(out _mouthV, out _dirV);

            // ---- final blend to the motion pose
            var W = M.S(_w);
            // Only joints flagged in R.Write are blended between the motion snapshot and the
            // overlay result.
            for (int j = 0; j < R.N; j++) if (R.Write[j]) { R.Lr[j] = Q.Slerp(_lr0[j], R.Lr[j], W); R.Lp[j] = V3.Lerp(_lp0[j], R.Lp[j], W); }

            MouthWorld = ToWorld(_mouthV);
            BreathDirWorld = (_rootRot * _dirV).Normalized;
            // Breathing is gated on the blended factor, not on the raw weight.
            Breathing = _move == BREATHE && W > 0.5f;
        }

        // Damp the pose channels so the keys do not snap; the foot arrays pass through.
        private void Smooth(ref Pose P, float dt)
        {
            // On first use, or when the overlay is nearly faded, the raw pose is taken as is, so a
            // new move starts from its own keys instead of stale smoothed values.
            if (!_smInit || _w < 0.01f) { _sm = P; _smInit = true; return; }
            _sm.Off = M.Damp(_sm.Off, P.Off, 22f, dt);
            _sm.Pitch = M.Damp(_sm.Pitch, P.Pitch, 13f, dt);
            _sm.Roll = M.Damp(_sm.Roll, P.Roll, 22f, dt);
            _sm.Hind = M.Damp(_sm.Hind, P.Hind, 12f, dt);
            _sm.Flex = M.Damp(_sm.Flex, P.Flex, 22f, dt);
            _sm.NeckPitch = M.Damp(_sm.NeckPitch, P.NeckPitch, 22f, dt);
            _sm.HeadPitch = M.Damp(_sm.HeadPitch, P.HeadPitch, 22f, dt);
            // The jaw damps fastest (rate 35) so the snap shut at landing stays sharp.
            _sm.Jaw = M.Damp(_sm.Jaw, P.Jaw, 35f, dt);
            _sm.Ears = M.Damp(_sm.Ears, P.Ears, 16f, dt);
            _sm.Tail = M.Damp(_sm.Tail, P.Tail, 22f, dt);
            _sm.Look = M.Damp(_sm.Look, P.Look, 22f, dt);
            _sm.Bend = M.Damp(_sm.Bend, P.Bend, 14f, dt);
            _sm.NeckYaw = M.Damp(_sm.NeckYaw, P.NeckYaw, 14f, dt);
            _sm.HeadYaw = M.Damp(_sm.HeadYaw, P.HeadYaw, 14f, dt);
            // The foot arrays are carried over from the raw pose, so foot keys and world targets
            // are never delayed.
            var keep = P; P = _sm; P.Key = keep.Key; P.Curl = keep.Curl; P.KeyWorld = keep.KeyWorld; P.World = keep.World;
        }

        /// <summary>
        /// Begin always resets landing, airtime and brace state. Feet and tail keep their state
        /// when another move is still blending, so back-to-back moves carry on.
        /// </summary>
        private void Begin(LeapInput I)
        {
            _move = I.Move; _landed = false; _landT = -1; _airT = 0f; _braced[0]=_braced[1]=false;
            if (_w <= 0.001f)
            {
                // R.Lp still holds the motion pose here, so this is the animated CG offset.
                // Offsets of 0.6 or more are dropped.
                var off = R.Lp[R.CG] - R.RestLp[R.CG];
                _cgOff = off.Length < 0.6f ? off : V3.Zero;
                // FK runs on the motion pose so the sole positions read below are current.
                R.FK();
                for (int i = 0; i < 4; i++)
                {
                    var lp = R.Limbs[i]; var sole = R.Wp[lp.Paw] + R.Wr[lp.Paw]*lp.SoleLocal;
                    var wp = ToWorld(sole); wp.y = GroundAt(I.Ground, wp, out var n);
                    // Every foot starts planted at its current sole spot, dropped onto the ground
                    // with that surface normal.
                    _f[i].Pos = wp; _f[i].Nrm = n; _f[i].Planted = true; _f[i].Free = false; _f[i].Toe = 0f; _metInit[i] = false;
                }
                for (int i = 0; i < 4; i++) { _tailPitch[i].X = 0f; _tailPitch[i].V = 0f; }
            }
        }

        /// <summary>
        /// Breath holds full weight until its time limit. Pounce and dash hold 1 in the air and
        /// fade after landing, with the fade shaped by M.S of the offsets 0.4 / 0.35 and 0.3 / 0.3.
        /// A pounce or dash that never lands drops to zero after its time limit.
        /// </summary>
        private float Envelope(LeapInput I)
        {
            if (_move == BREATHE) return I.T <= Math.Max(0.2f, I.Wind)+BreathTime+0.45f ? 1f : 0;
            if (_move == POUNCE)
            {
                if (_landed) return 1f - M.S((_landT - 0.4f) / 0.35f);
                return I.T <= I.Wind + 1.8f ? 1f : 0f;
            }
            if (_landed) return 1f - M.S((_landT - 0.3f) / 0.3f);
            return I.T <= DashTime + 1.2f ? 1f : 0f;
        }

        private void OnLand(LeapInput I)
        {
            // Clearing Settling makes every foot's Settle timer start from the landing.
            for (int i = 0; i < 4; i++) _f[i].Settling = false;
            // A pounce lands with a stronger tail whip (260) than any other move (160).
            _whip.V += _move == POUNCE ? 260f : 160f;
        }

        private void Free(ref Pose P, int i, V3 key, float curl)
        {
            // Only body-relative keys are set here; the IK side marks the foot Free and restarts
            // its timers.
            _f[i].Planted = false; P.Key[i] = key; P.Curl[i] = curl; P.KeyWorld[i] = false;
        }

        /// <summary>Settle a free foot onto the ground at the target spot. It plants once it is near
        /// the surface or has been settling for 0.3 s; until then it gets a world-space target on the
        /// ground under the body key.</summary>
        private void Settle(ref Pose P, LeapInput I, int i, V3 bodyKey, float dt)
        {
            // Already planted feet are left alone, so Settle can be called every tick during a
            // landing.
            var fo = _f[i]; if (fo.Planted) return;
            if (!fo.Settling) { fo.Settling = true; fo.SettleT = 0f; }
            fo.SettleT += dt;
            // The same body-key mapping the IK uses for free feet, taken at the CG.
            var want = R.Wp[R.CG] + R.Delta(R.CG) * (R.Limbs[i].RestSole + bodyKey - R.RestWp[R.CG]);
            var w = ToWorld(want); var y = GroundAt(I.Ground, w, out var n);
            // The foot plants when it is within 0.015 * _S above the ground (or below it) or after
            // 0.3 s. Its x and z are kept and y is snapped to the surface.
            if (fo.Pos.y - y < 0.015f * _S || fo.SettleT > 0.3f) { fo.Pos = new V3(fo.Pos.x, y, fo.Pos.z); fo.Nrm = n; fo.Planted = true; fo.Free = false; fo.Toe = 0f; return; }
            // Otherwise the foot gets a world target on the ground below the body key, with no
            // curl.
            w.y = y; P.KeyWorld[i] = true; P.World[i] = w; P.Curl[i] = 0f;
        }

        // =================================================================== poses keyed by time
        // Pounce
        private void Pounce(ref Pose P, LeapInput I, float dt)
        {
            // The buffers are cleared each tick, so a foot not given a key this tick has zero
            // offset, zero curl and no world target.
            P.Key = _key; P.Curl = _curl; P.KeyWorld = _keyWorld; P.World = _world;
            for (int i = 0; i < 4; i++) { _keyWorld[i]=false; _curl[i]=0f; _key[i]=V3.Zero; }

            // Wind is floored at 0.2 s; the timings below are fractions of it.
            float t = I.T; float wind = Math.Max(0.2f, I.Wind);

            // TAKEOFF
            P.Look = 1f;
            // Take-off phase: grounded, not yet landed, and no later than 0.25 s past the wind-up.
            if (!_landed && !_air && t < wind + 0.25f)
            {
                // 82% of the crouch arrives over the first 0.42 of the wind and the last 18% from
                // 0.72 of it onward. With Wind 1 the ramps span 0 to 0.42 s and 0.72 to 1.0 s.
                float load = 0.82f * M.S5(t / (0.42f * wind)) + 0.18f * M.S5((t - 0.72f * wind) / (0.28f * wind));
                // The tremble fades in from 0.35 of the wind over 0.25 of it and scales the
                // sideways wobble, jaw chatter and tail flick.
                float tremble = M.S((t - 0.35f * wind) / (0.25f * wind));
                P.Hind = 0.35f;
                P.Off = new V3(0.003f * M.Sin(62.831856f * t) * tremble, -0.135f * load, -0.055f * load);
                P.Pitch = 5f * load; P.Flex = 10f * load; P.NeckPitch = 12f * load; P.HeadPitch = -6f * load;
                P.Jaw = 6f * load + 3f * tremble * (0.5f + 0.5f * M.Sin(18.849556f * t)); P.Ears = -14f * load;
                P.Tail = -16f * load + 5f * tremble * M.Sin(10.681416f * t);

                // The spring ramps in over the last 0.07 s before the wind-up ends.
                float spr = M.S((t - ((wind) - 0.07f)) / 0.07f);

                if (spr > 0f)
                {
                    P.Hind = M.LerpU(0.35f, 1f, spr);
                    P.Pitch -= 10f * spr; P.Flex -= 8f * spr; P.Off.y += 0.07f * spr; P.Off.z += 0.09f * spr;
                    // Past 30% of the spring, both front paws are freed into a raised, forward
                    // tuck.
                    for (int i = 0; i < 2; i++) if (spr > 0.3f) Free(ref P, i, new V3(0f, 0.16f, 0.20f), 25f);

                }
                // Once the wind-up has ended while still grounded, the hind toes roll toward 40
                // for the push-off; both branches return.
                if (t >= wind)
                {
                    for (int i = 2; i < 4; i++) _f[i].Toe = M.Damp(_f[i].Toe, 40f, 25f, dt);
                    return;
                }
                return;
            }
            else if (_air || (!_landed && t >= wind))
            {
                // The phase follows vertical speed: 0 while rising at the peak speed, 0.5 at the
                // apex, 1 when falling at that speed. Grounded after the wind-up gives 0.
                float ph = (_air) ? M.Clamp01(0.5f - 0.5f * _vy / _vy0) : 0f;
                V3 flat = _vel.Flat; float fwd = flat.Length;
                // Path pitch is vertical speed over horizontal speed floored at 0.1, so a
                // near-vertical hop cannot blow up the angle.
                float pitch = M.Atan2(_vy, Math.Max(fwd, 0.1f)) * M.Rad2Deg;
                // decay drops from 1 over the first 0.11 s of flight; it sets Hind and the early
                // nose-down trim.
                float decay = 1f - M.S(_airT / 0.11f);
                P.Hind = decay;
                // The body leans against the flight path at 0.45 of its pitch, limited to ±18.
                P.Pitch = M.Clamp(-0.45f * pitch, -18f, 18f) - 4f * decay;
                P.Flex = Key3(ph, -11f, -2f, 13f); P.Off = new V3(0f, 0.02f * M.Bump(ph, 0f, 1f), 0f);
                P.NeckPitch = Key3(ph, -6f, 4f, 10f); P.Jaw = Key3(ph, 12f, 30f, 44f); P.Ears = 30f;
                P.Tail = Key3(ph, 10f, 4f, -6f);
                // Front paws move from a high tuck at takeoff to reaching low and forward for the
                // landing, with curl falling to zero.
                Free(ref P, 0, Key3(ph, new V3(0, 0.30f, 0.36f), new V3(0, 0.24f, 0.32f), new V3(-0.01f, 0.05f, 0.26f)), Key3(ph, 30f, 22f, 0f));
                Free(ref P, 1, Key3(ph, new V3(0, 0.28f, 0.38f), new V3(0, 0.24f, 0.33f), new V3(0.01f, 0.06f, 0.27f)), Key3(ph, 30f, 22f, 0f));
                // While decay is above 0.5, still-planted hind paws roll their toes and slide with
                // the raw velocity, with that drag fading over 0.15 s. Once freed they stay free
                // for the rest of the flight.
                for (int i = 2; i < 4; i++)
                    if (decay > 0.5f && _f[i].Planted) { _f[i].Toe = M.Damp(_f[i].Toe, 45f, 25f, dt); _f[i].Pos += _rawVel * (dt * (1f - M.S(_airT / 0.15f))); }
                    else Free(ref P, i, Key3(ph, new V3(0, 0.10f, -0.42f), new V3(0, 0.28f, -0.12f), new V3(0, 0.17f, 0.12f)), Key3(ph, 50f, 30f, 12f));
                return;
            }

            // LANDING
            {
                // The landing is keyed by time since touchdown.
                float p = _landT;
                // The impact dip reaches full in 0.07 s, then recovers over about 0.5 s.
                float jag = M.S(p / 0.07f) * (1f - M.S((p - 0.07f) / 0.5f));
                float shake = M.Bump(p, 0.22f, 0.6f);
                P.Hind = 0f;
                P.Off = new V3(0f, -0.17f * jag + 0.015f * shake, 0.05f * jag);
                P.Pitch = 11f * jag - 4f * shake; P.Flex = 18f * jag - 3f * shake;
                P.NeckPitch = 14f * jag - 6f * shake;
                // The open jaw snaps shut within about 0.06 s of touchdown; the ears lower from
                // 0.3 s.
                P.Jaw = 44f * (1f - M.S(p / 0.06f)) + 8f * jag; P.Ears = 30f * (1f - M.S((p - 0.3f) / 0.3f));
                P.Tail = 4f * jag; P.Look = 1f;
                // Front paws settle at once; hind paws stay in a short tuck for 0.06 s before
                // settling.
                for (int i = 0; i < 2; i++) Settle(ref P, I, i, new V3(0f, 0f, 0.2f), dt);
                for (int i = 2; i < 4; i++)
                    if (p > 0.06f) Settle(ref P, I, i, new V3(0f, 0f, 0.1f), dt);
                    else if (!_f[i].Planted) Free(ref P, i, new V3(0f, 0.12f, 0.1f), 10f);
            }
        }

        // Breath
        private void Breath(ref Pose P, LeapInput I, float dt)
        {
            P.Key = _key; P.Curl = _curl; P.KeyWorld = _keyWorld; P.World = _world;
            for (int i = 0; i < 4; i++) { _keyWorld[i]=false; _curl[i]=0f; _key[i]=V3.Zero; }
            // hold is the moment the breath stops; the closing ramps below are timed from it.
            float t = I.T; float wind = Math.Max(0.2f, I.Wind); float hold = wind + BreathTime;

            P.Look = 0f; // the aim drives the head instead

            // the channels fade out, not snap, so he does not lurch back up
            float load = M.S(t / (0.55f * wind)) * (1f - M.S((t - 0.55f * wind) / (0.45f * wind)));
            // load crouches over the first 0.55 of the wind and eases off over the rest. held
            // rises from half the wind to its end and falls 0.4 s after hold. open runs from the
            // wind-up's end to hold.
            float held = M.S((t - 0.5f * wind) / (0.5f * wind)) * (1f - M.S((t - hold) / 0.4f));
            float open = M.S((t - wind) / 0.12f) * (1f - M.S((t - hold) / 0.25f));
            P.Hind = 0.7f * load; P.Pitch = -9f * load + 5f * held; P.Flex = -7f * load + 3f * held;
            // The small lateral shake and forward recoil only apply while the mouth is open.
            P.Off = new V3(0.0025f * M.Sin(69.11504f * t) * open, -0.075f * held, 0.045f * held - 0.012f * open);
            P.NeckPitch = -16f * load + 6f * held; P.Jaw = 10f * load + 44f * held + 2.5f * M.Sin(50.265484f * t) * open;
            P.Ears = 12f * load + 30f * held; P.Tail = -6f * held;

            // AIM
            // Targets within 1.4x the breath range and 75 degrees either side set the sweep.
            {
                // cut is 1.4 times the range, about 4.67 rig units.
                const float range = 25f / 7.5f; float cut = range * 1.4f;
                // lo and hi track the extreme bearings of the accepted targets.
                float lo = float.MaxValue, hi = float.MinValue, downSum = 0f, distSum = 0f, ySum = 0f; int n = 0;
                V3 hd = R.RestWp[R.Head];
                for (int i = 0; i < I.TargetCount; i++)
                {
                    // Targets are measured from the rest head position in rig space, not from the
                    // posed head.
                    V3 d = ToVis(I.Targets[i]) - hd;
                    float flatDist = M.Sqrt(d.x*d.x + d.z*d.z);
                    // Targets too far away, or within 0.05 of straight above or below, are
                    // skipped.
                    if (flatDist > cut || flatDist < 0.05f) continue;
                    // A bearing of 0 is straight ahead along +z; positive values lie toward +x.
                    float bearing = M.Atan2(d.x, d.z) * M.Rad2Deg;
                    if (M.Abs(bearing) > 75f) continue;
                    // downSum is positive for targets below the rest head. Later it is averaged into
                    // the aim pitch.
                    lo = Math.Min(lo, bearing); hi=Math.Max(hi, bearing); downSum += M.Atan2(-d.y, flatDist) * M.Rad2Deg;
                    // ySum stores absolute rig-space height by adding the head's rest height back.
                    distSum += flatDist; ySum += d.y + hd.y; n++;
                }
                float yaw, spread, pitch;
                // Two or more targets centre the sweep between the extreme bearings, with
                // amplitude half the span plus 7, at least 12. Bearings -20 and 30 give yaw 5 and
                // spread 32. One target gives spread 16. With none, the sweep is straight ahead,
                // spread 20, pitch 22.
                if (n >= 2) { yaw = (lo+hi)*0.5f; spread = Math.Max((hi - lo) * 0.5f + 7f, 12f); pitch = downSum/n; }
                else if (n == 1) { yaw = lo; spread = 16f; pitch = downSum; }
                else { yaw = 0f; spread = 20f; pitch = 22f; }
                // The clamps keep the sweep reachable. Yaw 5 limits spread to 40.5, so 32 stands.
                yaw = M.Clamp(yaw, -38f, 38f);
                spread = Math.Min(spread, 42f - M.Abs(yaw)*0.3f);
                pitch = M.Clamp(pitch, 6f, 34f);

                // The centre and amplitude ease at rate 3, so a target entering or leaving range
                // bends the sweep gradually.
                _sweepCenter = M.Damp(_sweepCenter, yaw, 3f, dt);
                _sweepAmp    = M.Damp(_sweepAmp, spread, 3f, dt);
                _aimPitch  = M.Damp(_aimPitch,  pitch,  4f, dt);

                // the sweep starts when the wind-up ends
                if (t < wind) _sweepT = 0f;
                else
                {
                // Sweep time only advances after the wind-up, so the oscillation starts from its
                // centre.
                _sweepT += dt;
                }
                // Multiplying by open keeps the sweep at its centre until the mouth opens, and
                // returns it there as the breath closes.
                float sweep = _sweepCenter + _sweepAmp * M.Sin(2.6389377f * _sweepT) * open;

                // The sweep angle is split across spine bend (0.18), neck (0.34) and head (0.50),
                // scaled by held.
                P.Bend = 0.18f * sweep * held;
                P.NeckYaw = 0.34f * sweep * held;
                P.HeadYaw = 0.50f * sweep * held;
                P.HeadPitch = 8f * held + -6f * load;

                // aim point: mean distance and height of the targets, along the sweep
                float dist = n > 0 ? distSum / n : 2.2f;
                float y    = n > 0 ? ySum / n : 0.2f;
                _aimDist = M.Damp(_aimDist, dist, 3f, dt);
                _aimY    = M.Damp(_aimY,    y,    3f, dt);
                float rad = sweep * M.Deg2Rad;
                // The aim point lies on the sweep bearing at the eased distance from the rest
                // head, at the eased height. The head aim in Apply turns toward it.
                _aimV = new V3(hd.x + M.Sin(rad) * _aimDist, _aimY, hd.z + M.Cos(rad) * _aimDist);
                // The aim weight follows held, so the head is only steered while the breath is
                // held.
                _aimW = held;
            }

            // Once during the wind-up, free a front paw whose brace spot it has crept off
            for (int k = 0; k < 2; k++)
            {
                var fo = _f[k];
                if (!fo.Planted || _braced[k]) continue;
                // The check only runs between 0.45 and 0.75 of the wind-up, and the flag is set
                // even if the paw turns out to be close enough.
                if (!(t > 0.45f * wind && t < 0.75f * wind)) continue;
                _braced[k] = true;
                var lp = R.Limbs[k];
                // The brace spot is the rest sole moved 0.05 outward by the limb's Side and 0.05
                // forward, in the body frame.
                var want = R.Wp[R.CG] + R.Delta(R.CG) * (lp.RestSole + new V3(lp.Side * 0.05f, 0f, 0.05f) - R.RestWp[R.CG]);
                var w = ToWorld(want); w.y = GroundAt(I.Ground, w, out _);
                // Shuffle back with the body as it settles, only when it had crept off
                var gap = w - fo.Pos; gap = gap.Flat;
                // A paw more than 0.03 * _S off horizontally is unplanted with its timers reset;
                // the loop below then steps it.
                if (gap.Length > 0.03f * _S) { fo.Planted = false; fo.Free = false; fo.FreeT = 0f; fo.Settling = false; }
            }

            // A freed front paw lifts, steps and settles
            for (int i = 0; i < 2; i++)
            {
                // Only front paws that the brace check has unplanted are animated here.
                if (_f[i].Planted) continue;
                var lp = R.Limbs[i];
                float k = M.S(_f[i].FreeT / 0.25f);
                // During the first 0.25 s free, the paw arcs up to 0.10 high at mid-step and
                // slides to the brace offset, with curl peaking at 20. After that, Settle plants
                // it at the brace spot.
                if (_f[i].FreeT < 0.25f) Free(ref P, i, new V3(lp.Side * 0.05f * k, 0.10f * M.Sin(M.Pi * k), 0.05f * k), 20f * M.Sin(M.Pi * k));
                else Settle(ref P, I, i, new V3(lp.Side * 0.05f, 0f, 0.05f), dt);
            }
        }

        // =================================================================== Dash =============
        private void Dash(ref Pose P, LeapInput I, float dt)
        {
            // Same per-tick buffer reset as Pounce.
            P.Key = _key; P.Curl = _curl; P.KeyWorld = _keyWorld; P.World = _world;
            for (int i = 0; i < 4; i++) { _keyWorld[i] = false; _curl[i] = 0f; _key[i] = V3.Zero; }
            
            float t = I.T;
            P.Look = 1f;

            if (!_landed)
            {
                // Same flight phase as the pounce: 0 rising, 0.5 at the apex, 1 falling.
                float ph = _air ? M.Clamp01(0.5f - 0.5f * _vy / _vy0) : 0f;
                // draw brings in the low launch over the first 0.08 s; decay releases the hind
                // push over the first 0.08 s of flight.
                float draw = M.S(t / 0.08f), decay = 1f - M.S(_airT / 0.08f);
                P.Hind = 1f;
                // Nose-down launch pitch of -17 plus a phase-keyed lift toward landing.
                P.Pitch = -17f * draw + Key3(ph, 0f, 2f, 10f);
                P.Flex = Key3(ph, -6f, 10f, 6f) * draw;
                P.Off = new V3(0f, 0.02f * draw, 0f);
                P.NeckPitch = Key3(ph, 14f, 18f, 12f) * draw; P.HeadPitch = -6f * draw;
                P.Jaw = 16f * draw + 4f * M.Sin(31.415928f * t); P.Ears = 26f * draw;
                P.Tail = Key3(ph, -10f, -4f, 6f);
                // Both front paws are tucked from the first tick of the dash, whether grounded or
                // airborne.
                for (int i = 0; i < 2; i++)
                    Free(ref P, i, Key3(ph, new V3(0,0.16f,0.05f), new V3(0,0.30f,0.10f), new V3(0,0.18f,0.08f)), Key3(ph, 35f, 55f, 25f));
                // Hind push as in the pounce, with toes rolling toward 30 and velocity drag fading
                // over 0.12 s.
                for (int i = 2; i < 4; i++)
                    if (decay > 0.5f && _f[i].Planted) { _f[i].Toe = M.Damp(_f[i].Toe, 30f, 25f, dt); _f[i].Pos += _rawVel * (dt * (1f - M.S(_airT / 0.12f))); }
                    else Free(ref P, i, Key3(ph, new V3(0,0.08f,0.04f), new V3(0,0.20f,0.12f), new V3(0,0.05f,0.06f)), Key3(ph, 35f, 25f, 5f));
                return;
            }

            // Landing scramble, keyed by time since touchdown.
            float p = _landT;
            // up raises the body over 0.16 s; jag is a fast dip that recovers over about 0.42 s;
            // shake adds a late wobble.
            float up = M.S(p / 0.16f), jag = M.S(p / 0.06f) * (1f - M.S((p - 0.06f) / 0.42f)), shake = M.Bump(p, 0.20f, 0.55f);
            P.Hind = 1f - up;
            P.Pitch = M.LerpU(-7f, 0f, up) + 8f * jag * up - 3f * shake;
            P.Off = new V3(0f, -0.12f * jag, -0.03f * jag);
            P.Flex = 12f * jag; P.NeckPitch = 12f * (1f - up) + 10f * jag;
            P.Jaw = 14f * (1f - up); P.Ears = 26f * (1f - M.S((p - 0.25f) / 0.3f));
            // Hind paws settle at once; front paws stay in a short tuck for 0.07 s before
            // settling.
            for (int i = 2; i < 4; i++) Settle(ref P, I, i, new V3(0f, 0f, 0.04f), dt);
            for (int i = 0; i < 2; i++)
                if (p > 0.07f) Settle(ref P, I, i, new V3(0f, 0f, 0.04f), dt);
                else if (!_f[i].Planted) Free(ref P, i, new V3(0f, 0.14f, 0.07f), 20f);
        }

        // =================================================================== IK ================
        private void Solve(Limb l, V3 joint, Q paw, Q hingeF, Q hingeH, float dt, int i)
        {
            // Front legs go straight to the rig's solver with the chest-based hinge; only hind
            // legs get the metatarsal logic below.
            if (l.Front) { R.SolveFront(l, joint, paw, hingeF*l.HingeRest); return; }
            var hip = R.Wp[l.A];
            // The hip-to-target vector is expressed in the spine's frame, so the angles below are
            // in the leg's sagittal plane.
            var v = hingeH.Inverse * (joint - hip);
            float angT = M.Atan2(v.z, -v.y) * M.Rad2Deg;
            // The target metatarsal angle follows 55% of the leg's swing away from its rest pitch,
            // limited to -45..40.
            float metT = M.Clamp(l.MetPitch0 + 0.55f*(angT - l.LegPitch0), -45f, 40f);
            // Hip-to-hock spans at the rig's minimum and maximum hind angles, pulled 1% inward so
            // the limits stay reachable.
            float lo32 = WolfRig.SpanAt(l.La, l.Lb, WolfRig.HindMinDeg) *1.01f;
            float hi150 = WolfRig.SpanAt(l.La, l.Lb, WolfRig.HindMaxDeg) *0.99f;
            float d = M.Sqrt(v.y * v.y + v.z * v.z);
            float angAct = M.Atan2(v.z, -v.y) * M.Rad2Deg;
            // By the law of cosines these give the angle at the target between the hip line and
            // the lower segment for each span. If they cross, both are collapsed to one value.
            float cosMin = (d * d + l.Lc * l.Lc - hi150 * hi150) / (2f * l.Lc * Math.Max(d, 0.0001f));
            float s2Max = (float)Math.Acos(M.Clamp((d * d + l.Lc * l.Lc - lo32*lo32) / (2f * l.Lc * Math.Max(d, 0.0001f)), -1f, 1f)) * M.Rad2Deg;
            float s2Min = (float)Math.Acos(M.Clamp(cosMin, -1f, 1f)) * M.Rad2Deg;
            if (s2Min < s2Max) s2Min = s2Max;
            // The metatarsal is kept within the angle band that keeps the upper leg within its
            // limits.
            float s2Want = angAct + M.Clamp(metT - angAct, s2Max, s2Min);
            // The angle is snapped on the first solve after Begin and damped afterwards.
            _metS[i] = _metInit[i] ? M.Damp(_metS[i], s2Want, 25f, dt) : s2Want;
            _metInit[i] = true;
            // The shin direction is straight down in the spine frame, pitched by the smoothed
            // angle.
            var shinWn = hingeH * (Q.AngleAxis(-_metS[i], V3.Right) * new V3(0f, -1f, 0f));
            R.SolveHind(l, joint, paw, hingeH * l.HingeRest, shinWn, hingeH * V3.Right);
        }

        // lip points in rest space: upper on the head, lower on the jaw
        private static readonly V3 UpperLip = new V3(0f, 1.012f, 1.165f);
        /// <summary>
        /// Both lip points are measured against their bone's rest world position in MouthAndDir.
        /// </summary>
        private static readonly V3 LowerLip = new V3(0f, 0.972f, 1.135f);

        // ---- the pose keys the overlay composes ------------------------------------------ //
        private struct Pose
        {
            /// <summary>
            /// Off is added to the CG in rig space; the angle channels are fed to Q.AngleAxis; Hind
            /// and Look act as 0..1 weights.
            /// </summary>
            public V3 Off; public float Pitch, Roll, Hind, Flex, NeckPitch, HeadPitch;
            public float Jaw, Ears, Tail, Look, Bend, NeckYaw, HeadYaw;
            /// <summary>
            /// These arrays refer to the overlay's per-foot buffers, not copies, so Smooth passes
            /// them through as they are.
            /// </summary>
            public V3[] Key; public float[] Curl; public bool[] KeyWorld; public V3[] World;
        }


    }
}
