// Stand-in for the engine's particle system (UnityEngine.ParticleSystem and its modules): settings held as data, particles emitted
// by rate, bursts and Emit, moved by speed, gravity and velocity over lifetime, and aged each frame; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Settings holds every value the module structs read and write, so a module copy edits the
    /// live system. Tick advances time and emits by rate and bursts while playing, then ages, moves
    /// and removes particles each frame; Emit, Play and Stop feed the same particle list.
    /// </summary>
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public partial class ParticleSystem : Component
    {
        [Serializable]
        internal class Settings
        {
            public bool loop = true, playOnAwake = true;
            public float duration = 5f, startSpeedMultiplier = 1f;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public Transform customSimulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public int maxParticles = 1000;
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] bursts = new Burst[0];
            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, radiusThickness = 1f, angle = 25f;
            public Vector3 shapeRotation;
            public MeshRenderer meshRenderer;
            public bool velEnabled;
            public ParticleSystemSimulationSpace velSpace;
            public MinMaxCurve velX = 0f, velY = 0f, velZ = 0f, velRadial = 0f;
            /// <summary>
            /// Color over lifetime is stored but nothing here reads it, so particle colours never
            /// change with age, unlike Unity, which tints particles by this gradient.
            /// </summary>
            public bool colEnabled;
            public MinMaxGradient colColor = Color.white;
            public bool sizeEnabled;
            public MinMaxCurve sizeSize = 1f;
            public bool rotEnabled;
            public MinMaxCurve rotZ = 0f;
        }

        internal Settings s = new Settings();
        [NonSerialized] internal List<Particle> live = new List<Particle>();
        [NonSerialized] bool playing, emitting;
        [NonSerialized] float time, rateAcc;
        [NonSerialized] int burstDone;

        public ParticleSystem() { Engine.tickers.Add(this); }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);

        public bool isPlaying => playing;
        public int particleCount => live.Count;

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            if (!playing || !emitting) { time = 0f; rateAcc = 0f; burstDone = 0; }
            playing = emitting = true;
            if (withChildren) foreach (var c in Children()) c.Play(false);
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior)
        {
            emitting = false;
            if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) { live.Clear(); playing = false; }
            if (withChildren) foreach (var c in Children()) c.Stop(false, behavior);
        }
        public void Clear() => live.Clear();
        IEnumerable<ParticleSystem> Children()
        {
            foreach (var c in GetComponentsInChildren<ParticleSystem>(true)) if (c != this) yield return c;
        }

        internal override void Added() { if (GetComponent<ParticleSystemRenderer>() == null) go.AddComponent<ParticleSystemRenderer>(); }
        internal override void Activated() { if (s.playOnAwake) Play(false); }

        public void Emit(int count)
        {
            for (int i = 0; i < count && live.Count < s.maxParticles; i++) live.Add(NewParticle(null));
        }
        public void Emit(EmitParams p, int count)
        {
            for (int i = 0; i < count && live.Count < s.maxParticles; i++) live.Add(NewParticle(p));
        }
        public int GetParticles(Particle[] buf)
        {
            int n = Math.Min(buf.Length, live.Count);
            live.CopyTo(0, buf, 0, n);
            return n;
        }
        public void SetParticles(Particle[] buf, int size)
        {
            live.Clear();
            for (int i = 0; i < size && i < buf.Length; i++) live.Add(buf[i]);
        }

        Particle NewParticle(EmitParams? ep)
        {
            float t = s.duration > 0f ? time / s.duration : 0f;
            var pt = new Particle { seed = Random.value };
            Vector3 dir = Vector3.forward, pos = Vector3.zero;
            if (s.shapeEnabled && (ep == null || ep.Value.applyShapeToPosition)) ShapePoint(out pos, out dir);
            pt.startLifetime = pt.remainingLifetime = Math.Max(0.0001f, s.startLifetime.Evaluate(t, Random.value));
            pt.velocity = dir * s.startSpeed.Evaluate(t, Random.value) * s.startSpeedMultiplier;
            pt.startSize = s.startSize.Evaluate(t, Random.value);
            pt.rotation = s.startRotation.Evaluate(t, Random.value) * Mathf.Rad2Deg;
            pt.startColor = s.startColor.Evaluate(t, Random.value);
            // Custom simulation space is handled like Local here: only World transforms the point.
            // Unity places particles relative to customSimulationSpace.
            if (s.simulationSpace == ParticleSystemSimulationSpace.World)
            {
                pos = transform.TransformPoint(pos);
                pt.velocity = transform.TransformDirection(pt.velocity);
            }
            pt.position = pos;
            if (ep is EmitParams p)
            {
                if (p.positionSet) pt.position = p.position + (p.applyShapeToPosition ? pos : Vector3.zero);
                if (p.velocitySet) pt.velocity = p.velocity;
                if (p.startSizeSet) pt.startSize = p.startSize;
                if (p.startColorSet) pt.startColor = p.startColor;
                if (p.startLifetimeSet) pt.startLifetime = pt.remainingLifetime = p.startLifetime;
            }
            return pt;
        }

        void ShapePoint(out Vector3 pos, out Vector3 dir)
        {
            var rot = Quaternion.Euler(s.shapeRotation);
            switch (s.shapeType)
            {
                case ParticleSystemShapeType.Circle:
                {
                    float a = Random.Range(0f, Mathf.PI * 2f), r = s.radius * (1f - s.radiusThickness * Random.value);
                    var d = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                    pos = rot * (d * r); dir = rot * d;
                    return;
                }
                case ParticleSystemShapeType.Cone:
                {
                    float a = Random.Range(0f, Mathf.PI * 2f), r = Mathf.Sqrt(Random.value) * s.radius;
                    var local = new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0f);
                    float tilt = s.radius > 0f ? r / s.radius * s.angle : 0f;
                    pos = rot * local;
                    dir = rot * (Quaternion.AngleAxis(tilt, Vector3.Cross(Vector3.forward, local.sqrMagnitude > 0f ? local : Vector3.right)) * Vector3.forward);
                    return;
                }
                case ParticleSystemShapeType.MeshRenderer:
                    if (s.meshRenderer != null)
                    {
                        var b = s.meshRenderer.bounds;
                        var w = new Vector3(Random.Range(b.min.x, b.max.x), Random.Range(b.min.y, b.max.y), Random.Range(b.min.z, b.max.z));
                        // Picks a random point inside the renderer's bounding box rather than on
                        // the mesh surface, unlike Unity, which emits from the mesh itself.
                        pos = transform.InverseTransformPoint(w);
                        dir = (w - b.center).normalized;
                        return;
                    }
                    goto default;
                // Sphere, and also Hemisphere, Box, Edge, Mesh and SkinnedMeshRenderer, all land
                // here as a sphere shell, unlike Unity, which emits from each of those shapes.
                default:
                {
                    dir = Random.onUnitSphere;
                    pos = rot * (dir * s.radius * (1f - s.radiusThickness * Random.value));
                    return;
                }
            }
        }

        internal override void Tick(float dt)
        {
            if (playing)
            {
                float before = time;
                time += dt;
                if (emitting && s.emissionEnabled)
                {
                    float t = s.duration > 0f ? Mathf.Clamp01(before / s.duration) : 0f;
                    rateAcc += s.rateOverTime.Evaluate(t, 0.5f) * dt;
                    int n = (int)rateAcc;
                    rateAcc -= n;
                    Emit(n);
                    for (; burstDone < s.bursts.Length && s.bursts[burstDone].time <= time; burstDone++)
                        Emit(Mathf.RoundToInt(s.bursts[burstDone].count.Evaluate(0f, Random.value)));
                }
                if (time >= s.duration)
                {
                    if (s.loop) { time -= s.duration; burstDone = 0; }
                    else emitting = false;
                }
            }
            var g = Physics.gravity;
            for (int i = live.Count - 1; i >= 0; i--)
            {
                var p = live[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { live.RemoveAt(i); continue; }
                float age = 1f - p.remainingLifetime / p.startLifetime;
                p.velocity += g * s.gravityModifier.Evaluate(age, 0.5f) * dt;
                var move = p.velocity;
                if (s.velEnabled)
                {
                    var extra = new Vector3(s.velX.Evaluate(age, p.seed), s.velY.Evaluate(age, p.seed), s.velZ.Evaluate(age, p.seed));
                    var local = s.simulationSpace == ParticleSystemSimulationSpace.World ? transform.InverseTransformPoint(p.position) : p.position;
                    var radial = new Vector3(local.x, 0f, local.z).normalized * s.velRadial.Evaluate(age, p.seed);
                    extra += radial;
                    if (s.velSpace == ParticleSystemSimulationSpace.Local && s.simulationSpace == ParticleSystemSimulationSpace.World) extra = transform.TransformDirection(extra);
                    move += extra;
                }
                p.position += move * dt;
                if (s.rotEnabled) p.rotation += s.rotZ.Evaluate(age, p.seed) * Mathf.Rad2Deg * dt;
                live[i] = p;
            }
            if (!emitting && live.Count == 0) playing = false;
        }

        [Serializable]
        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = ParticleSystemCurveMode.Curve; constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public float constant { get => constantMax; set { constantMin = constantMax = value; } }
            public float Evaluate(float time, float lerp)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerp);
                    case ParticleSystemCurveMode.Curve: return curve != null ? curve.Evaluate(time) * curveMultiplier : 0f;
                    // TwoCurves lands here and gives constantMax, unlike Unity, which blends its
                    // two curves by lerp.
                    default: return constantMax;
                }
            }
            public static implicit operator MinMaxCurve(float f) => new MinMaxCurve(f);
        }

        [Serializable]
        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color c) { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = c; gradient = null; }
            public MinMaxGradient(Color min, Color max) { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient g) { mode = ParticleSystemGradientMode.Gradient; colorMin = colorMax = Color.white; gradient = g; }
            public Color color { get => colorMax; set { colorMin = colorMax = value; } }
            public Color Evaluate(float time, float lerp)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerp);
                    case ParticleSystemGradientMode.Gradient: return gradient != null ? gradient.Evaluate(time) : Color.white;
                    // TwoGradients and RandomColor land here and give colorMax, unlike Unity,
                    // which blends two gradients or picks a random colour.
                    default: return colorMax;
                }
            }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
        }

        [Serializable]
        public partial struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        public partial struct Particle
        {
            public Vector3 position, velocity;
            public float startLifetime, remainingLifetime, startSize, rotation;
            public Color32 startColor;
            internal float seed;
            public float GetCurrentSize(ParticleSystem system)
            {
                var st = system.s;
                if (!st.sizeEnabled || startLifetime <= 0f) return startSize;
                return startSize * st.sizeSize.Evaluate(1f - remainingLifetime / startLifetime, seed);
            }
        }

        public partial struct EmitParams
        {
            internal bool positionSet, velocitySet, startSizeSet, startColorSet, startLifetimeSet;
            Vector3 pos, vel;
            float size, life;
            Color32 col;
            public bool applyShapeToPosition;
            public Vector3 position { get => pos; set { pos = value; positionSet = true; } }
            public Vector3 velocity { get => vel; set { vel = value; velocitySet = true; } }
            public float startSize { get => size; set { size = value; startSizeSet = true; } }
            public Color32 startColor { get => col; set { col = value; startColorSet = true; } }
            public float startLifetime { get => life; set { life = value; startLifetimeSet = true; } }
        }

        public partial struct MainModule
        {
            readonly Settings s;
            internal MainModule(ParticleSystem ps) { s = ps.s; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public float duration { get => s.duration; set => s.duration = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public float startSpeedMultiplier { get => s.startSpeedMultiplier; set => s.startSpeedMultiplier = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public Transform customSimulationSpace { get => s.customSimulationSpace; set => s.customSimulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
        }

        public partial struct EmissionModule
        {
            readonly Settings s;
            internal EmissionModule(ParticleSystem ps) { s = ps.s; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public void SetBursts(Burst[] bursts)
            {
                s.bursts = (Burst[])bursts.Clone();
                Array.Sort(s.bursts, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public partial struct ShapeModule
        {
            readonly Settings s;
            internal ShapeModule(ParticleSystem ps) { s = ps.s; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public float radiusThickness { get => s.radiusThickness; set => s.radiusThickness = value; }
            public float angle { get => s.angle; set => s.angle = value; }
            public Vector3 rotation { get => s.shapeRotation; set => s.shapeRotation = value; }
            public MeshRenderer meshRenderer { get => s.meshRenderer; set => s.meshRenderer = value; }
        }

        public partial struct VelocityOverLifetimeModule
        {
            readonly Settings s;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { s = ps.s; }
            public bool enabled { get => s.velEnabled; set => s.velEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.velSpace; set => s.velSpace = value; }
            public MinMaxCurve x { get => s.velX; set => s.velX = value; }
            public MinMaxCurve y { get => s.velY; set => s.velY = value; }
            public MinMaxCurve z { get => s.velZ; set => s.velZ = value; }
            public MinMaxCurve radial { get => s.velRadial; set => s.velRadial = value; }
        }

        public partial struct ColorOverLifetimeModule
        {
            readonly Settings s;
            internal ColorOverLifetimeModule(ParticleSystem ps) { s = ps.s; }
            public bool enabled { get => s.colEnabled; set => s.colEnabled = value; }
            public MinMaxGradient color { get => s.colColor; set => s.colColor = value; }
        }

        public partial struct SizeOverLifetimeModule
        {
            readonly Settings s;
            internal SizeOverLifetimeModule(ParticleSystem ps) { s = ps.s; }
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.sizeSize; set => s.sizeSize = value; }
        }

        public partial struct RotationOverLifetimeModule
        {
            readonly Settings s;
            internal RotationOverLifetimeModule(ParticleSystem ps) { s = ps.s; }
            public bool enabled { get => s.rotEnabled; set => s.rotEnabled = value; }
            public MinMaxCurve z { get => s.rotZ; set => s.rotZ = value; }
        }
    }
}
