// Stand-in for the engine's core (UnityEngine): the frame loop (Engine.Frame), Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour and their life cycle, Instantiate's copy, ScriptableObject, Scene, Resources, JsonUtility, Time, Random, Debug, Input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        readonly bool valid;
        internal Scene(bool valid) { this.valid = valid; }
        public bool IsValid() => valid;
    }
}

namespace UnityEngine
{
    // The host's frame loop: the start program calls Engine.Frame(dt) once per frame.
    public static partial class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Component> tickers = new List<Component>();
        static readonly List<WeakReference<Object>> all = new List<WeakReference<Object>>();
        static int allMark = 1024;
        static readonly List<KeyValuePair<Object, float>> toDestroy = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static float fixedAcc;
        internal static int building;

        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.time += dt;
            Time.deltaTime = dt;
            Input.BeginFrame();
            RunStarts();
            fixedAcc += dt;
            // Every fixed step owed is run, with no cap. Unity limits the catch-up through
            // Time.maximumDeltaTime. Time.time also stays at the frame's time during these steps,
            // while Unity reports the fixed-step time to FixedUpdate.
            while (Time.fixedDeltaTime > 0f && fixedAcc >= Time.fixedDeltaTime)
            {
                fixedAcc -= Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Send("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
                RunStarts();
            }
            Time.deltaTime = dt;
            Send("Update");
            foreach (var c in tickers.ToArray())
            {
                if (c.destroyed) { tickers.Remove(c); continue; }
                if (c.go.activeInHierarchy && (!(c is Behaviour b) || b.enabledF)) c.Tick(dt);
            }
            Send("LateUpdate");
            FlushDestroys();
        }

        // A loaded asset (a prefab as the game's bundles hold it): in no scene, never run, found only by Resources.FindObjectsOfTypeAll.
        public static void MakeAsset(GameObject root) { root.asset = true; }

        internal static void Track(Object o)
        {
            all.Add(new WeakReference<Object>(o));
            if (all.Count > allMark)
            {
                all.RemoveAll(w => !w.TryGetTarget(out var x) || x.destroyed);
                allMark = Math.Max(1024, all.Count * 2);
            }
        }

        internal static List<T> AllObjects<T>()
        {
            var r = new List<T>();
            foreach (var w in all) if (w.TryGetTarget(out var o) && !o.destroyed && o is T t) r.Add(t);
            return r;
        }

        static bool Runs(MonoBehaviour b) => !b.destroyed && b.awoken && b.enabledF && b.go.activeInHierarchy;

        static void RunStarts()
        {
            foreach (var b in behaviours.ToArray())
                if (!b.started && Runs(b)) { b.started = true; Call(b, "Start"); }
        }

        static void Send(string msg)
        {
            foreach (var b in behaviours.ToArray())
                if (b.started && Runs(b)) Call(b, msg);
        }

        internal static void Call(MonoBehaviour b, string msg)
        {
            var t = b.GetType();
            if (!messages.TryGetValue((t, msg), out var m))
            {
                for (var k = t; k != null && k != typeof(MonoBehaviour) && m == null; k = k.BaseType)
                    m = k.GetMethod(msg, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(t, msg)] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        static IEnumerable<GameObject> Tree(GameObject g)
        {
            yield return g;
            foreach (var c in g.tr.children.ToArray())
                foreach (var d in Tree(c.go)) yield return d;
        }

        internal static void Enable(MonoBehaviour b)
        {
            if (!b.awoken) { b.awoken = true; Call(b, "Awake"); }
            if (b.enabledF && !b.destroyed && b.go.activeInHierarchy) Call(b, "OnEnable");
        }

        // g has just become active in the hierarchy.
        internal static void Activate(GameObject g)
        {
            if (building > 0) return;
            foreach (var o in Tree(g))
            {
                if (!o.activeInHierarchy) continue;
                foreach (var c in o.comps.ToArray())
                    if (c is MonoBehaviour b) { if (!b.destroyed) Enable(b); }
                    else if (!c.destroyed) c.Activated();
            }
        }

        // g is about to stop being active in the hierarchy.
        internal static void Deactivate(GameObject g)
        {
            if (building > 0) return;
            foreach (var o in Tree(g))
            {
                if (!o.activeInHierarchy) continue;
                foreach (var c in o.comps.ToArray())
                    if (c is MonoBehaviour b && b.awoken && b.enabledF && !b.destroyed) Call(b, "OnDisable");
            }
        }

        internal static void QueueDestroy(Object o, float delay)
        {
            toDestroy.Add(new KeyValuePair<Object, float>(o, Time.time + delay));
        }

        static void FlushDestroys()
        {
            var due = new List<Object>();
            for (int i = 0; i < toDestroy.Count; i++)
                if (toDestroy[i].Value <= Time.time) { due.Add(toDestroy[i].Key); toDestroy.RemoveAt(i); i--; }
            foreach (var o in due) DestroyNow(o);
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            if (o is GameObject g)
            {
                if (g.activeInHierarchy) Deactivate(g);
                var tree = new List<GameObject>(Tree(g));
                foreach (var x in tree)
                    foreach (var c in x.comps.ToArray())
                        if (c is MonoBehaviour b && b.awoken && !b.destroyed) Call(b, "OnDestroy");
                foreach (var x in tree)
                {
                    foreach (var c in x.comps)
                    {
                        c.destroyed = true;
                        if (c is MonoBehaviour b) behaviours.Remove(b);
                    }
                    x.destroyed = true;
                    objects.Remove(x);
                }
                if (g.tr.parentT != null) g.tr.parentT.children.Remove(g.tr);
                g.tr.parentT = null;
            }
            else if (o is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour b)
                {
                    if (b.awoken && b.enabledF && b.go.activeInHierarchy) Call(b, "OnDisable");
                    if (b.awoken) Call(b, "OnDestroy");
                    behaviours.Remove(b);
                }
                c.go.comps.Remove(c);
                c.destroyed = true;
            }
            else o.destroyed = true;
        }
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }

    public partial class Object
    {
        static int nextId;
        internal int id;
        internal bool destroyed;
        internal string nameF = "";
        public Object() { Register(); }
        internal void Register() { id = ++nextId; Engine.Track(this); }

        public string name
        {
            get => this is Component c && c.go != null ? c.go.nameF : nameF;
            set { if (this is Component c && c.go != null) c.go.nameF = value; else nameF = value; }
        }
        public int GetInstanceID() => id;

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object x ? this == x : o == null && Dead(this);
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t) { if (!Dead(o)) Engine.QueueDestroy(o, t); }
        public static void DestroyImmediate(Object o) => Engine.DestroyNow(o);
        /// <summary>
        /// allowAssets is ignored, so an asset is destroyed either way. Unity refuses to destroy an
        /// asset unless allowAssets is true.
        /// </summary>
        public static void DestroyImmediate(Object o, bool allowAssets) => Engine.DestroyNow(o);
        /// <summary>
        /// Does nothing in this stub. Unity moves the root object into a separate scene that
        /// survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, position, rotation);
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
        {
            var r = new List<T>();
            foreach (var g in Engine.objects)
            {
                if (g.tr.root.go.asset || inactive == FindObjectsInactive.Exclude && !g.activeInHierarchy) continue;
                if (g is T tg) r.Add(tg);
                foreach (var c in g.comps) if (c is T t && !c.destroyed) r.Add(t);
            }
            if (sort == FindObjectsSortMode.InstanceID) r.Sort((a, b) => a.id.CompareTo(b.id));
            return r.ToArray();
        }
        public static T FindFirstObjectByType<T>() where T : Object { var a = FindObjectsByType<T>(FindObjectsSortMode.None); return a.Length > 0 ? a[0] : null; }
        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
    }

    public partial class GameObject : Object
    {
        internal Transform tr;
        internal readonly List<Component> comps = new List<Component>();
        internal bool activeF = true;
        public int layer;
        /// <summary>
        /// Any string is accepted and compared here. Unity rejects a tag that is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            nameF = name;
            var tt = Array.Find(components, t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            tr = (Transform)Activator.CreateInstance(tt, true);
            tr.go = this;
            comps.Add(tr);
            Engine.objects.Add(this);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => tr;
        public GameObject gameObject => this;
        public bool activeSelf => activeF;
        internal bool asset;
        internal bool ActiveChain { get { for (var t = tr; t != null; t = t.parentT) if (!t.go.activeF) return false; return true; } }
        public bool activeInHierarchy => ActiveChain && !tr.root.go.asset;
        public SceneManagement.Scene scene => new SceneManagement.Scene(!tr.root.go.asset);
        public void SetActive(bool value)
        {
            if (activeF == value) return;
            if (!value)
            {
                if (activeInHierarchy) Engine.Deactivate(this);
                activeF = false;
            }
            else
            {
                activeF = true;
                if (activeInHierarchy) Engine.Activate(this);
            }
        }
        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// Attributes on the added type, such as RequireComponent and DisallowMultipleComponent,
        /// are not honoured here. Unity adds the required components and refuses a second copy of a
        /// disallowed one.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var c = AddRaw(type);
            c.Added();
            if (Engine.building == 0 && activeInHierarchy)
            {
                if (c is MonoBehaviour b) Engine.Enable(b);
                else c.Activated();
            }
            return c;
        }
        internal Component AddRaw(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            comps.Add(c);
            if (c is MonoBehaviour b) Engine.behaviours.Add(b);
            return c;
        }

        public T GetComponent<T>() { foreach (var c in comps) if (c is T t && !c.destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in comps) if (type.IsInstanceOfType(c) && !c.destroyed) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { var r = new List<T>(); GetComponents(r); return r.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (var c in comps) if (c is T t && !c.destroyed) results.Add(t); }

        void Collect<T>(List<T> r, bool inactive, bool first)
        {
            if (!inactive && !ActiveChain) return;
            foreach (var c in comps) if (c is T t && !c.destroyed) { r.Add(t); if (first) return; }
            foreach (var ch in tr.children)
            {
                ch.go.Collect(r, inactive, first);
                if (first && r.Count > 0) return;
            }
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { var r = new List<T>(); Collect(r, includeInactive, true); return r.Count > 0 ? r[0] : default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var r = new List<T>(); Collect(r, includeInactive, false); return r.ToArray(); }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = tr; t != null; t = t.parentT)
            {
                if (!includeInactive && !t.go.ActiveChain) continue;
                var c = t.go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            for (var t = tr; t != null; t = t.parentT)
                if (includeInactive || t.go.ActiveChain) r.AddRange(t.go.GetComponents<T>());
            return r.ToArray();
        }

        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                var path = name.TrimStart('/');
                int i = path.IndexOf('/');
                foreach (var g in Engine.objects.ToArray())
                    if (g.tr.parentT == null && g.activeInHierarchy && g.nameF == path.Substring(0, i))
                    {
                        var t = g.tr.Find(path.Substring(i + 1));
                        if (t != null && t.go.activeInHierarchy) return t.go;
                    }
                return null;
            }
            foreach (var g in Engine.objects) if (g.nameF == name && g.activeInHierarchy) return g;
            return null;
        }

        // A sphere of radius 0.5 (with its collider); the other kinds are a unit cube.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            var v = new List<Vector3>();
            var t = new List<int>();
            if (type == PrimitiveType.Sphere)
            {
                // The sphere is a coarse 8 by 12 latitude and longitude grid, with far fewer
                // triangles than Unity's built-in sphere mesh.
                const int lat = 8, lon = 12;
                for (int i = 0; i <= lat; i++)
                    for (int j = 0; j <= lon; j++)
                    {
                        float a = Mathf.PI * i / lat, b = 2f * Mathf.PI * j / lon;
                        v.Add(new Vector3(Mathf.Sin(a) * Mathf.Cos(b), Mathf.Cos(a), Mathf.Sin(a) * Mathf.Sin(b)) * 0.5f);
                    }
                for (int i = 0; i < lat; i++)
                    for (int j = 0; j < lon; j++)
                    {
                        int k = i * (lon + 1) + j;
                        t.AddRange(new[] { k, k + 1, k + lon + 1, k + 1, k + lon + 2, k + lon + 1 });
                    }
                g.AddComponent<SphereCollider>();
            }
            else
            {
                // Capsule, Cylinder, Plane and Quad all get this cube and a BoxCollider. In Unity
                // each has its own mesh, with a capsule collider for Capsule and Cylinder and a
                // mesh collider for Plane and Quad.
                for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
                t.AddRange(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 });
                g.AddComponent<BoxCollider>();
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            return g;
        }
    }

    public partial class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.tr;
        internal virtual void Added() { }
        internal virtual void Activated() { }
        internal virtual void Tick(float dt) { }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.tag == t;
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        internal bool enabledF = true;
        public bool enabled
        {
            get => enabledF;
            set
            {
                if (enabledF == value) return;
                enabledF = value;
                if (this is MonoBehaviour b && b.awoken && !b.destroyed && Engine.building == 0 && go.activeInHierarchy)
                    Engine.Call(b, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabledF && go.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// No Awake or OnEnable is called on the new object here, while Unity calls both when it
        /// creates a ScriptableObject.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type)
        {
            var s = (ScriptableObject)Activator.CreateInstance(type, true);
            return s;
        }
    }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 lp;
        internal Quaternion lr = Quaternion.identity;
        internal Vector3 ls = Vector3.one;

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = Quaternion.Normalize(value); }
        public Vector3 localScale { get => ls; set => ls = value; }

        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(lp, lr, ls); return parentT != null ? parentT.localToWorldMatrix * m : m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentT != null ? parentT.localToWorldMatrix.MultiplyPoint3x4(lp) : lp;
            set => lp = parentT != null ? parentT.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => parentT != null ? parentT.rotation * lr : lr;
            set => lr = Quaternion.Normalize(parentT != null ? Quaternion.Inverse(parentT.rotation) * value : value);
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT != null ? Vector3.Scale(parentT.lossyScale, ls) : ls;

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT) return;
            for (var t = p; t != null; t = t.parentT) if (t == this) return;
            bool was = go.activeInHierarchy;
            Vector3 wp = position, wl = lossyScale;
            Quaternion wr = rotation;
            if (was && p != null && !p.go.activeInHierarchy) Engine.Deactivate(go);
            if (parentT != null) parentT.children.Remove(this);
            parentT = p;
            if (p != null) p.children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                if (p != null) { var ps = p.lossyScale; ls = new Vector3(Div(wl.x, ps.x), Div(wl.y, ps.y), Div(wl.z, ps.z)); }
                else ls = wl;
            }
            if (!was && go.activeInHierarchy) Engine.Activate(go);
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public void SetSiblingIndex(int i)
        {
            // Does nothing for a root object here. In Unity, root objects are ordered too, and
            // this call moves them among the scene's roots.
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Insert(Mathf.Clamp(i, 0, parentT.children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children) if (c.go.nameF == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public partial class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public partial class Random
    {
        static System.Random rnd = new System.Random();
        /// <summary>
        /// A seed gives System.Random's sequence here, so the numbers differ from those Unity
        /// produces for the same seed.
        /// </summary>
        public static void InitState(int seed) { rnd = new System.Random(seed); }
        /// <summary>
        /// value and the float Range come from NextDouble, so they exclude their upper end apart
        /// from float rounding. Unity's Random.value and float Random.Range include both ends.
        /// </summary>
        public static float value => (float)rnd.NextDouble();
        public static float Range(float min, float max) => min + (float)rnd.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : rnd.Next(min, max);
        public static Vector3 onUnitSphere
        {
            get { float z = Range(-1f, 1f), a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(1f - z * z); return new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, z); }
        }
        public static Vector2 insideUnitCircle
        {
            get { float a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); }
        }
    }

    public partial class Debug
    {
        /// <summary>
        /// These only print to standard output with a plain prefix, and give no stack trace or
        /// context object as Unity's console does.
        /// </summary>
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogWarning(object message) => System.Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => System.Console.WriteLine("Error: " + message);
        public static void LogException(Exception e) => System.Console.WriteLine(e);
    }

    // Keys as the host sets them: Input.PressKey holds a key for the next frame, Input.SetKey holds it until released.
    public partial class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), once = new HashSet<KeyCode>();
        static HashSet<KeyCode> now = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();

        public static void PressKey(KeyCode key) => once.Add(key);
        public static void SetKey(KeyCode key, bool down) { if (down) held.Add(key); else held.Remove(key); }

        internal static void BeginFrame()
        {
            before = now;
            now = new HashSet<KeyCode>(held);
            now.UnionWith(once);
            once.Clear();
        }
        public static bool GetKeyDown(KeyCode key) => now.Contains(key) && !before.Contains(key);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.AllObjects<T>().ToArray();
    }

    // The engine's JSON form of a serialisable object: the fields the serialiser writes, nested classes, lists and arrays.
    public static partial class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new System.Text.StringBuilder();
            Write(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        /// <summary>
        /// This builds any type, including those derived from UnityEngine.Object. Unity's FromJson
        /// refuses MonoBehaviour and ScriptableObject types and leaves them to FromJsonOverwrite.
        /// </summary>
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            int i = 0;
            var tree = Parse(json, ref i);
            Skip(json, ref i);
            if (i != json.Length) throw new ArgumentException("JSON parse error: The document root must not follow by other values.");
            return Read(tree, type);
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>();
            for (var k = t; k != null && k != typeof(object) && k != typeof(ValueType); k = k.BaseType) chain.Insert(0, k);
            foreach (var k in chain)
                foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && Writable(f.FieldType)) yield return f;
        }
        static bool Writable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Writable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Writable(t.GetGenericArguments()[0]);
            return (t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false)) && !(t.Namespace ?? "").StartsWith("System") && !typeof(Delegate).IsAssignableFrom(t);
        }

        static void Write(System.Text.StringBuilder sb, object v, bool pretty, int depth)
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            switch (v)
            {
                case null: sb.Append("{}"); return;
                case string s: Str(sb, s); return;
                case bool b: sb.Append(b ? "true" : "false"); return;
                case float f: sb.Append(f.ToString("R", ci)); return;
                case double d: sb.Append(d.ToString("R", ci)); return;
                case Enum e: sb.Append(System.Convert.ToInt64(e).ToString(ci)); return;
                case char c: sb.Append(((int)c).ToString(ci)); return;
                case IList list:
                    sb.Append('[');
                    for (int k = 0; k < list.Count; k++)
                    {
                        if (k > 0) sb.Append(',');
                        if (pretty) Line(sb, depth + 1);
                        Write(sb, list[k] ?? Activator.CreateInstance(list.GetType().IsArray ? list.GetType().GetElementType() : list.GetType().GetGenericArguments()[0], true), pretty, depth + 1);
                    }
                    if (pretty && list.Count > 0) Line(sb, depth);
                    sb.Append(']');
                    return;
            }
            if (v.GetType().IsPrimitive) { sb.Append(System.Convert.ToString(v, ci)); return; }
            sb.Append('{');
            bool first = true;
            foreach (var f in Fields(v.GetType()))
            {
                if (!first) sb.Append(',');
                first = false;
                if (pretty) Line(sb, depth + 1);
                Str(sb, f.Name);
                sb.Append(pretty ? ": " : ":");
                var fv = f.GetValue(v);
                if (fv == null && f.FieldType != typeof(string)) fv = f.FieldType.IsArray ? Array.CreateInstance(f.FieldType.GetElementType(), 0) : Activator.CreateInstance(f.FieldType, true);
                if (fv == null) sb.Append("\"\""); else Write(sb, fv, pretty, depth + 1);
            }
            if (pretty && !first) Line(sb, depth);
            sb.Append('}');
        }
        static void Line(System.Text.StringBuilder sb, int depth) { sb.Append('\n'); sb.Append(' ', depth * 4); }
        static void Str(System.Text.StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break;
                }
            }
            sb.Append('"');
        }

        static void Skip(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        static object Parse(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw new ArgumentException("JSON parse error: The document is empty.");
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++; Skip(s, ref i);
                if (s[i] == '}') { i++; return d; }
                while (true)
                {
                    Skip(s, ref i);
                    var k = (string)Parse(s, ref i);
                    Skip(s, ref i);
                    if (s[i++] != ':') throw new ArgumentException("JSON parse error: Missing a colon after a name of object member.");
                    d[k] = Parse(s, ref i);
                    Skip(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    if (s[i++] == '}') return d;
                    throw new ArgumentException("JSON parse error: Missing a comma or '}' after an object member.");
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++; Skip(s, ref i);
                if (s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Parse(s, ref i));
                    Skip(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    if (s[i++] == ']') return l;
                    throw new ArgumentException("JSON parse error: Missing a comma or ']' after an array element.");
                }
            }
            if (c == '"')
            {
                var sb = new System.Text.StringBuilder();
                i++;
                while (s[i] != '"')
                {
                    if (s[i] == '\\')
                    {
                        i++;
                        switch (s[i])
                        {
                            case 'n': sb.Append('\n'); break;
                            case 'r': sb.Append('\r'); break;
                            case 't': sb.Append('\t'); break;
                            case 'b': sb.Append('\b'); break;
                            case 'f': sb.Append('\f'); break;
                            case 'u': sb.Append((char)System.Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; break;
                            default: sb.Append(s[i]); break;
                        }
                        i++;
                    }
                    else sb.Append(s[i++]);
                }
                i++;
                return sb.ToString();
            }
            int j = i;
            while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '-' || s[i] == '+' || s[i] == '.')) i++;
            var w = s.Substring(j, i - j);
            if (w == "true") return true;
            if (w == "false") return false;
            if (w == "null") return null;
            if (w.Length == 0) throw new ArgumentException("JSON parse error: Invalid value.");
            return new Num(w);
        }
        class Num { public readonly string text; public Num(string t) { text = t; } }

        static object Read(object node, Type t)
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            if (t == typeof(string)) return node as string;
            if (node is Num n)
            {
                if (t.IsEnum) return Enum.ToObject(t, long.Parse(n.text, ci));
                if (t == typeof(bool)) return n.text != "0";
                if (t == typeof(char)) return (char)int.Parse(n.text, ci);
                if (t.IsPrimitive) return System.Convert.ChangeType(t == typeof(float) || t == typeof(double) ? double.Parse(n.text, ci) : (object)decimal.Parse(n.text, System.Globalization.NumberStyles.Float, ci), t, ci);
                return Activator.CreateInstance(t);
            }
            if (node is bool b) return t == typeof(bool) ? b : t.IsPrimitive ? System.Convert.ChangeType(b ? 1 : 0, t) : Activator.CreateInstance(t);
            if (t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var items = node as List<object> ?? new List<object>();
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(et));
                foreach (var x in items) list.Add(Read(x, et));
                if (!t.IsArray) return list;
                var a = Array.CreateInstance(et, list.Count);
                list.CopyTo(a, 0);
                return a;
            }
            if (t.IsPrimitive || t.IsEnum) return Activator.CreateInstance(t);
            var o = t.IsValueType ? Activator.CreateInstance(t) : Activator.CreateInstance(t, true);
            Fill(node as Dictionary<string, object>, o);
            return o;
        }
        static void Fill(Dictionary<string, object> d, object o)
        {
            if (d == null) return;
            foreach (var f in Fields(o.GetType()))
                if (d.TryGetValue(f.Name, out var v)) f.SetValue(o, Read(v, f.FieldType));
        }
    }

    // Object.Instantiate: copies as the engine's serialisation does. Engine types copy all their state; scripts copy
    // public and [SerializeField] fields of serialisable types; references into the copied hierarchy point at the copies.
    static class Cloner
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly object Skip = new object();
        static readonly HashSet<Type> Base = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(GameObject), typeof(Transform), typeof(ScriptableObject) };

        public static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original is null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>();
            if (!(original is GameObject) && !(original is Component))
            {
                var o = (Object)New(original.GetType());
                if (o.id == 0) o.Register();
                map[original] = o;
                CopyFields(original, o, map);
                o.nameF = original.nameF + "(Clone)";
                return o;
            }
            var src = original as GameObject ?? ((Component)original).go;
            GameObject root;
            Engine.building++;
            try
            {
                root = Tree(src, map);
                foreach (var kv in map)
                    if (kv.Key is Component a) CopyFields(a, kv.Value, map);
                root.nameF = src.nameF + "(Clone)";
                var rt = root.tr;
                if (parent != null)
                {
                    rt.SetParent(parent, false);
                    if (worldStays) { rt.position = src.tr.position; rt.rotation = src.tr.rotation; }
                }
                else { rt.lp = src.tr.position; rt.lr = src.tr.rotation; }
                if (pos.HasValue) { rt.position = pos.Value; rt.rotation = rot.Value; }
            }
            finally { Engine.building--; }
            if (root.activeInHierarchy) Engine.Activate(root);
            return (Object)map[original];
        }

        static GameObject Tree(GameObject src, Dictionary<object, object> map)
        {
            var g = new GameObject(src.nameF, src.tr.GetType() == typeof(Transform) ? Type.EmptyTypes : new[] { src.tr.GetType() });
            map[src] = g;
            map[src.tr] = g.tr;
            g.activeF = src.activeF;
            g.layer = src.layer;
            g.tag = src.tag;
            g.tr.lp = src.tr.lp; g.tr.lr = src.tr.lr; g.tr.ls = src.tr.ls;
            foreach (var c in src.comps)
            {
                if (c is Transform || c.destroyed) continue;
                var n = g.AddRaw(c.GetType());
                if (c is Behaviour b) ((Behaviour)n).enabledF = b.enabledF;
                map[c] = n;
            }
            foreach (var ch in src.tr.children)
            {
                var cg = Tree(ch.go, map);
                cg.tr.parentT = g.tr;
                g.tr.children.Add(cg.tr);
            }
            return g;
        }

        static object New(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(t, true);
            return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
        }

        static bool IsEngine(Type t) => t.Namespace != null && t.Namespace.StartsWith("UnityEngine");

        static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth = 0)
        {
            bool engine = IsEngine(src.GetType());
            for (var t = src.GetType(); t != null && t != typeof(object) && !Base.Contains(t); t = t.BaseType)
            {
                bool eng = engine && IsEngine(t);
                foreach (var f in t.GetFields(All))
                {
                    if (f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!eng && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true)))) continue;
                    var v = Convert(f.GetValue(src), f.FieldType, map, eng, depth);
                    if (v != Skip) f.SetValue(dst, v);
                }
            }
        }

        static object Convert(object v, Type declared, Dictionary<object, object> map, bool eng, int depth)
        {
            // A null script field stays null in the copy. Unity's serialiser turns a null string
            // or a null array or list into an empty one, and a null Serializable class into a new
            // instance.
            if (v == null) return eng || Serializable(declared) ? null : Skip;
            var t = v.GetType();
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return v;
            if (depth > 10) return Skip;
            if (t.IsArray)
            {
                var a = (Array)v;
                var et = t.GetElementType();
                if (a.Rank != 1 || !eng && !Serializable(et)) return eng ? v : Skip;
                var r = Array.CreateInstance(et, a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(Elem(Convert(a.GetValue(i), et, map, eng, depth + 1), et), i);
                return r;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = t.GetGenericArguments()[0];
                if (!eng && !Serializable(et)) return Skip;
                var r = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) r.Add(Elem(Convert(e, et, map, eng, depth + 1), et));
                return r;
            }
            if (eng && v is IDictionary d && t.GetConstructor(Type.EmptyTypes) != null)
            {
                var r = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry e in d) r[e.Key] = Elem(Convert(e.Value, typeof(object), map, eng, depth + 1), typeof(object));
                return r;
            }
            if (t.IsValueType && t.Namespace == "UnityEngine" && !HasRefs(t)) return v;
            if (!Serializable(t) && !(eng && IsEngine(t) && !t.IsValueType)) return eng ? v : Skip;
            if (v is Delegate) return eng ? v : Skip;
            // The copy takes the value's runtime type, so a field declared as a base class keeps a
            // derived instance. Unity's serialiser handles such a field by its declared type
            // unless SerializeReference is used.
            var c = New(t);
            if (t.IsValueType) c = v;
            CopyMembers(v, c, map, eng || IsEngine(t), depth + 1);
            return c;
        }

        static object Elem(object v, Type et) => v == Skip ? (et.IsValueType ? Activator.CreateInstance(et) : null) : v;

        static void CopyMembers(object src, object dst, Dictionary<object, object> map, bool eng, int depth)
        {
            for (var t = src.GetType(); t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (var f in t.GetFields(All))
                {
                    if (f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false) || !eng && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true)))) continue;
                    var v = Convert(f.GetValue(src), f.FieldType, map, eng, depth);
                    if (v != Skip) f.SetValue(dst, v);
                }
        }

        static bool HasRefs(Type t)
        {
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.FieldType.IsPrimitive && !f.FieldType.IsEnum && (!f.FieldType.IsValueType || HasRefs(f.FieldType))) return true;
            return false;
        }

        // What the engine's serialiser writes for a script field.
        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType()) && !t.GetElementType().IsArray;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.IsInterface || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            if (IsEngine(t)) return t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false);
            return t.IsDefined(typeof(SerializableAttribute), false);
        }
    }
}
