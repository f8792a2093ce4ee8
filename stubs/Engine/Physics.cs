// Stand-in for the engine's physics (UnityEngine): colliders as data holders (bounds, enabled, isTrigger), rigidbodies moved by
// velocity and gravity each fixed step and resting on the ground, rays and casts against one ground surface whose height the
// game's terrain stand-in gives through Physics.GroundHeight, layers and masks.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public partial class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        internal virtual Bounds LocalBounds() => new Bounds();
        public Bounds bounds => LocalBounds().Transformed(transform.localToWorldMatrix);
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds LocalBounds() => new Bounds(center, size);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * radius * 2f);
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal override Bounds LocalBounds()
        {
            var s = Vector3.one * radius * 2f;
            s[direction] = Mathf.Max(height, radius * 2f);
            return new Bounds(center, s);
        }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds();
    }

    public partial class Rigidbody : Component
    {
        public float mass = 1f;
        public bool isKinematic, useGravity = true;
        public Vector3 linearVelocity;
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: linearVelocity += force / Mathf.Max(1e-6f, mass) * Time.fixedDeltaTime; break;
                case ForceMode.Acceleration: linearVelocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: linearVelocity += force / Mathf.Max(1e-6f, mass); break;
                default: linearVelocity += force; break;
            }
        }

        internal void Step(float dt)
        {
            if (isKinematic) return;
            if (useGravity) linearVelocity += Physics.gravity * dt;
            var p = transform.position + linearVelocity * dt;
            float g = Physics.GroundHeight(p.x, p.z);
            if (p.y < g)
            {
                p.y = g;
                // On the ground, friction stops the slide (a character gives its speed again each step).
                linearVelocity = new Vector3(0f, Mathf.Max(0f, linearVelocity.y), 0f);
            }
            transform.position = p;
        }
    }

    public partial struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public partial struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };

        // The project's layer table: the engine's own layers and the game's that the mod names.
        public static readonly string[] layerNames = new string[32];
        static LayerMask()
        {
            var given = new[] { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
                "character", "piece", "terrain", "static_solid", "Default_small", "vehicle" };
            Array.Copy(given, layerNames, given.Length);
        }
        public static int NameToLayer(string name) => Array.IndexOf(layerNames, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? layerNames[layer] ?? "" : "";
        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        // The ground: height at (x, z). The game's terrain stand-in sets it.
        public static Func<float, float, float> GroundHeight = (x, z) => 0f;
        static readonly bool[,] ignored = new bool[32, 32];

        public static bool GetIgnoreLayerCollision(int a, int b) => ignored[a, b];

        static bool GroundIn(int mask)
        {
            int l = LayerMask.NameToLayer("terrain");
            return (mask & (1 << (l >= 0 ? l : 0))) != 0;
        }

        static Vector3 Normal(float x, float z)
        {
            const float e = 0.1f;
            float dx = GroundHeight(x + e, z) - GroundHeight(x - e, z), dz = GroundHeight(x, z + e) - GroundHeight(x, z - e);
            return new Vector3(-dx, 2f * e, -dz).normalized;
        }

        // First crossing from above the ground to below it for a sphere of radius r swept along the ray.
        static bool Sweep(Vector3 origin, Vector3 dir, float r, float maxDistance, int mask, out RaycastHit hit)
        {
            hit = default;
            if (!GroundIn(mask) || dir.sqrMagnitude < 1e-12f) return false;
            dir = dir.normalized;
            // An infinite maxDistance is capped at 10000 units in this stub, while Unity's ray has
            // no such limit.
            float max = float.IsInfinity(maxDistance) ? 10000f : maxDistance;
            float F(float t) { var p = origin + dir * t; return p.y - r - GroundHeight(p.x, p.z); }
            if (F(0f) < 0f) return false;
            float step = Mathf.Clamp(max / 400f, 0.05f, 0.5f), a = 0f;
            while (a < max)
            {
                float b = Mathf.Min(max, a + step);
                if (F(b) <= 0f)
                {
                    for (int k = 0; k < 30; k++) { float m = (a + b) * 0.5f; if (F(m) > 0f) a = m; else b = m; }
                    var c = origin + dir * b;
                    var gp = new Vector3(c.x, GroundHeight(c.x, c.z), c.z);
                    hit = new RaycastHit { point = gp, normal = Normal(gp.x, gp.z), distance = b };
                    return true;
                }
                a = b;
            }
            return false;
        }

        /// <summary>
        /// Raycast and Linecast test only the GroundHeight surface, so scene colliders are never
        /// hit and hit.collider stays null, unlike Unity, which reports the collider struck; the
        /// QueryTriggerInteraction argument is ignored.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, direction, 0f, maxDistance, layerMask, out hit);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, direction, 0f, maxDistance, layerMask, out _);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Sweep(start, end - start, 0f, (end - start).magnitude, layerMask, out _);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Sweep(start, end - start, 0f, (end - start).magnitude, layerMask, out hit);
        /// <summary>
        /// Only a sphere at the lower of the two capsule points is swept, so the rest of the
        /// capsule is not tested, unlike Unity, which sweeps the whole capsule.
        /// </summary>
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Sweep(point1.y <= point2.y ? point1 : point2, direction, radius, maxDistance, layerMask, out hit);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            if (!GroundIn(layerMask)) return false;
            // Nine points along the axis are tested against the ground only, and scene colliders
            // are never checked, unlike Unity.
            for (int i = 0; i <= 8; i++)
            {
                var p = Vector3.Lerp(start, end, i / 8f);
                if (p.y - radius < GroundHeight(p.x, p.z)) return true;
            }
            return false;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var r = new List<Collider>();
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                // Each collider is tested by its axis-aligned bounds box, so a sphere or capsule
                // counts as its box, unlike Unity, which uses the collider's true shape.
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) r.Add(c);
            }
            return r.ToArray();
        }

        internal static void Step(float dt)
        {
            foreach (var rb in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None)) rb.Step(dt);
        }
    }
}
