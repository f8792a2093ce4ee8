// Stand-in for the game's trees: the standing tree (TreeBase) that chop damage fells into a fallen
// log (TreeLog) and a stump (a Destructible of the tree kind), their colliders that block
// characters unless a pair is told to ignore each other (Physics.IgnoreCollision), and the
// vanilla beech prefabs (VanillaTrees).
using System;
using System.Collections.Generic;
using UnityEngine;

// A standing tree. Its health lives in its ZDO; a hit goes to the tree's owner, and once the chop
// damage has taken all the health the tree falls: a stump stays on the spot, a log lies along the
// direction of the blow, and the tree leaves the world with its ZDO, so every peer sees it fall.
public partial class TreeBase : MonoBehaviour
{
    public float m_health = 60f;
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;
    [NonSerialized] public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    private void LateUpdate() => TreeSolid.Block(gameObject);

    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    // Only chop damage hurts a tree.
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || hit.m_damage.m_chop <= 0f) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat("health", m_health) - hit.m_damage.m_chop;
        zdo.Set("health", health);
        if (health <= 0f) Fall(hit.m_dir);
    }

    private void Fall(Vector3 dir)
    {
        Vector3 pos = transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude < 1e-6f) dir = new Vector3(transform.forward.x, 0f, transform.forward.z);
        dir.Normalize();
        if (m_stubPrefab) Instantiate(m_stubPrefab, pos, transform.rotation);
        if (m_logPrefab)
        {
            // The log's base stays at the stump: its centre lies half its length along the fall.
            Collider c = m_logPrefab.GetComponentInChildren<Collider>(true);
            float half = c ? c.bounds.extents.z : 0f;
            Instantiate(m_logPrefab, pos + dir * half, Quaternion.LookRotation(dir));
        }
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

// A fallen trunk: a solid that rests on the ground (its Rigidbody).
public partial class TreeLog : MonoBehaviour
{
    private void LateUpdate() => TreeSolid.Block(gameObject);
}

// A solid object of the world; a stump is one of the tree kind.
public partial class Destructible : MonoBehaviour
{
    public enum DestructibleType { Default, Tree }

    public DestructibleType m_destructibleType;

    private void LateUpdate() => TreeSolid.Block(gameObject);
}

// The engine's collision between characters and a tree's solid colliders, in small: after the
// moves of the frame, a character whose body overlaps one sideways is pushed out of it, unless
// the pair is ignored.
internal static class TreeSolid
{
    internal static void Block(GameObject obj)
    {
        foreach (Collider solid in obj.GetComponentsInChildren<Collider>())
        {
            if (!solid.enabled || solid.isTrigger) continue;
            Bounds b = solid.bounds;
            foreach (Character ch in Character.s_characters)
            {
                Collider body = ch ? ch.m_collider : null;
                if (!body || !body.enabled || Physics.GetIgnoreCollision(body, solid)) continue;
                Bounds cb = body.bounds;
                if (cb.max.y <= b.min.y || cb.min.y >= b.max.y) continue;
                Vector3 push = Push(b, cb.center, Mathf.Max(cb.extents.x, cb.extents.z));
                if (push != Vector3.zero) ch.transform.position += push;
            }
        }
    }

    // The shortest flat move that takes a circle of radius r at c out of the box b.
    private static Vector3 Push(Bounds b, Vector3 c, float r)
    {
        Vector3 k = new Vector3(Mathf.Clamp(c.x, b.min.x, b.max.x), 0f, Mathf.Clamp(c.z, b.min.z, b.max.z));
        Vector3 d = new Vector3(c.x, 0f, c.z) - k;
        float dist = d.magnitude;
        if (dist >= r) return Vector3.zero;
        if (dist > 1e-4f) return d / dist * (r - dist);
        // The centre is inside the box: out through the nearest side.
        float left = c.x - b.min.x, right = b.max.x - c.x, back = c.z - b.min.z, front = b.max.z - c.z;
        float least = Mathf.Min(Mathf.Min(left, right), Mathf.Min(back, front));
        if (least == left) return new Vector3(-(left + r), 0f, 0f);
        if (least == right) return new Vector3(right + r, 0f, 0f);
        if (least == back) return new Vector3(0f, 0f, -(back + r));
        return new Vector3(0f, 0f, front + r);
    }
}

// The vanilla trees the mod's rules name: Beech1 (a standing beech), Beech_log (its fallen trunk)
// and Beech_Stub (its stump), built as loaded assets (in no scene, never run; their copies are
// live) and put in ZNetScene's prefab list, so that spawning one by name works.
public static class VanillaTrees
{
    public static void Build(ZNetScene scene)
    {
        GameObject stub = Prefab(scene, "Beech_Stub");
        stub.AddComponent<Destructible>().m_destructibleType = Destructible.DestructibleType.Tree;
        CapsuleCollider sc = stub.AddComponent<CapsuleCollider>();
        sc.radius = 0.4f;
        sc.height = 0.8f;
        sc.center = new Vector3(0f, 0.4f, 0f);

        GameObject log = Prefab(scene, "Beech_log");
        log.AddComponent<Rigidbody>().mass = 200f;
        log.AddComponent<TreeLog>();
        BoxCollider lc = log.AddComponent<BoxCollider>();
        lc.size = new Vector3(0.7f, 0.7f, 8f);
        lc.center = new Vector3(0f, 0.35f, 0f);

        GameObject tree = Prefab(scene, "Beech1");
        TreeBase tb = tree.AddComponent<TreeBase>();
        tb.m_logPrefab = log;
        tb.m_stubPrefab = stub;
        CapsuleCollider tc = tree.AddComponent<CapsuleCollider>();
        tc.radius = 0.4f;
        tc.height = 9f;
        tc.center = new Vector3(0f, 4.5f, 0f);
    }

    private static GameObject Prefab(ZNetScene scene, string name)
    {
        var go = new GameObject(name);
        Engine.MakeAsset(go);
        go.layer = LayerMask.NameToLayer("static_solid");
        go.AddComponent<ZNetView>();
        // What shows of it: a plain model.
        go.AddComponent<MeshRenderer>();
        scene.m_prefabs.Add(go);
        scene.m_namedPrefabs[name.GetStableHashCode()] = go;
        return go;
    }
}

namespace UnityEngine
{
    // Pairs of colliders that do not collide, held until set back.
    public static partial class Physics
    {
        static readonly HashSet<long> ignoredPairs = new HashSet<long>();

        static long Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? ((long)x << 32) | (uint)y : ((long)y << 32) | (uint)x;
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (!a || !b) return;
            if (ignore) ignoredPairs.Add(Pair(a, b));
            else ignoredPairs.Remove(Pair(a, b));
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => a && b && ignoredPairs.Contains(Pair(a, b));
    }
}
