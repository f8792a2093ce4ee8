// Stand-in for the engine's rendering (UnityEngine, UnityEngine.Rendering): renderers, materials, shaders, meshes, textures,
// bounds, rects, sprites, PNG conversion, lights, cameras, render settings; data holders (nothing is drawn) that hold what is set and read it back.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Default = 7 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum LineAlignment { View, TransformZ, Local = 1 }

    public partial class Renderer : Component
    {
        public bool enabled = true;
        internal Material[] mats = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        public int sortingOrder;
        internal Bounds? boundsSet;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { var m = mats.Length > 0 ? (Material[])mats.Clone() : new Material[1]; m[0] = value; mats = m; }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set => mats = value != null ? (Material[])value.Clone() : new Material[0];
        }
        // .material and .materials hand out this renderer's own copies, made on first access.
        Material Own(int i)
        {
            var m = mats[i];
            if (m != null && m.owner != this)
            {
                m = new Material(m) { name = m.name + " (Instance)" };
                m.owner = this;
                mats[i] = m;
            }
            return m;
        }
        public Material material
        {
            get => mats.Length > 0 ? Own(0) : null;
            set { sharedMaterial = value; }
        }
        public Material[] materials
        {
            get { for (int i = 0; i < mats.Length; i++) Own(i); return (Material[])mats.Clone(); }
            set => sharedMaterials = value;
        }

        internal virtual Bounds MeshBounds()
        {
            var f = GetComponent<MeshFilter>();
            return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : new Bounds();
        }
        public Bounds localBounds { get => boundsSet ?? MeshBounds(); set => boundsSet = value; }
        public Bounds bounds => localBounds.Transformed(transform.localToWorldMatrix);
    }

    public partial class MeshRenderer : Renderer { }
    public partial class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        internal override Bounds MeshBounds() => sprite != null ? sprite.bounds : new Bounds();
    }
    public partial class ParticleSystemRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        internal override Bounds MeshBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds();

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        // Skins the shared mesh with the bones' current poses, into this renderer's space.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            var src = sharedMesh;
            mesh.Clear();
            if (src == null) return;
            var t = transform;
            var toLocal = useScale ? t.worldToLocalMatrix : Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse;
            var bp = src.bindposes;
            var w = src.boneWeights;
            var skin = new Matrix4x4[bones.Length];
            for (int b = 0; b < bones.Length; b++)
                skin[b] = bones[b] != null && b < bp.Length ? toLocal * bones[b].localToWorldMatrix * bp[b] : Matrix4x4.identity;
            var v = src.vertices;
            var n = src.normals;
            var nv = new Vector3[v.Length];
            var nn = new Vector3[n.Length];
            for (int i = 0; i < v.Length; i++)
            {
                if (w.Length != v.Length || skin.Length == 0)
                {
                    var m = toLocal * t.localToWorldMatrix;
                    nv[i] = m.MultiplyPoint3x4(v[i]);
                    if (i < n.Length) nn[i] = m.MultiplyVector(n[i]).normalized;
                    continue;
                }
                var bw = w[i];
                Vector3 p = Vector3.zero, q = Vector3.zero;
                Acc(skin, bw.boneIndex0, bw.weight0, v[i], i < n.Length ? n[i] : Vector3.zero, ref p, ref q);
                Acc(skin, bw.boneIndex1, bw.weight1, v[i], i < n.Length ? n[i] : Vector3.zero, ref p, ref q);
                Acc(skin, bw.boneIndex2, bw.weight2, v[i], i < n.Length ? n[i] : Vector3.zero, ref p, ref q);
                Acc(skin, bw.boneIndex3, bw.weight3, v[i], i < n.Length ? n[i] : Vector3.zero, ref p, ref q);
                nv[i] = p;
                if (i < n.Length) nn[i] = q.normalized;
            }
            mesh.vertices = nv;
            mesh.normals = nn;
            for (int ch = 0; ch < 8; ch++) if (src.uvs[ch] != null) mesh.uvs[ch] = new List<Vector2>(src.uvs[ch]);
            mesh.colors32 = src.colors32;
            mesh.subMeshCount = src.subMeshCount;
            for (int s = 0; s < src.subMeshCount; s++) mesh.SetTriangles(src.GetTriangles(s), s, false);
            mesh.RecalculateBounds();
        }
        static void Acc(Matrix4x4[] skin, int b, float wt, Vector3 v, Vector3 n, ref Vector3 p, ref Vector3 q)
        {
            if (wt == 0f || b < 0 || b >= skin.Length) return;
            p += skin[b].MultiplyPoint3x4(v) * wt;
            q += skin[b].MultiplyVector(n) * wt;
        }
    }

    public partial class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace = true;
        public bool loop;
        public int numCapVertices;
        public float widthMultiplier = 1f;
        public AnimationCurve widthCurve = new AnimationCurve(new Keyframe(0f, 1f));
        public Color startColor = Color.white, endColor = Color.white;
        public LineAlignment alignment;
        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, Math.Max(0, value));
        }
        public void SetPosition(int i, Vector3 p) => points[i] = p;
        public Vector3 GetPosition(int i) => points[i];
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public partial class Shader : Object
    {
        /// <summary>
        /// Always true in this stub, whereas Unity reports whether the running hardware can use the
        /// shader.
        /// </summary>
        public bool isSupported => true;
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            // Any name yields a shader, created on first request and reused afterwards, so this
            // never returns null, unlike Unity, which returns null for a shader it cannot find.
            if (!byName.TryGetValue(name, out var s)) byName[name] = s = new Shader { name = name };
            return s;
        }
    }

    // Properties exist once set (by whoever builds the material) and are copied with it.
    public partial class Material : Object
    {
        public Shader shader;
        internal Dictionary<string, object> props = new Dictionary<string, object>();
        [NonSerialized] internal Object owner;
        int queue = -1;

        public Material(Shader shader) { this.shader = shader; nameF = ""; }
        public Material(Material source)
        {
            shader = source.shader;
            nameF = source.nameF;
            props = new Dictionary<string, object>(source.props);
            queue = source.queue;
        }
        Material() { }

        /// <summary>
        /// With no queue set, 2000 is returned whatever the shader is, where Unity gives the
        /// shader's own queue.
        /// </summary>
        public int renderQueue { get => queue >= 0 ? queue : 2000; set => queue = value; }
        public bool HasProperty(string name) => props.ContainsKey(name);
        T Get<T>(string name) => props.TryGetValue(name, out var v) && v is T t ? t : default;
        public void SetColor(string name, Color c) => props[name] = c;
        public Color GetColor(string name) => Get<Color>(name);
        public void SetFloat(string name, float f) => props[name] = f;
        public float GetFloat(string name) => props.TryGetValue(name, out var v) ? v is int i ? i : v is float f ? f : 0f : 0f;
        public void SetInt(string name, int i) => props[name] = (float)i;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetTexture(string name, Texture t) => props[name] = t;
        public Texture GetTexture(string name) => Get<Texture>(name);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    }

    public partial struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public partial class Mesh : Object
    {
        internal List<Vector3> verts = new List<Vector3>(), norms = new List<Vector3>();
        internal List<Vector4> tans = new List<Vector4>();
        internal List<Vector2>[] uvs = new List<Vector2>[8];
        internal List<Color32> cols = new List<Color32>();
        internal List<List<int>> subs = new List<List<int>> { new List<int>() };
        internal List<BlendShape> shapes = new List<BlendShape>();
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Bounds bounds;
        public IndexFormat indexFormat;
        public bool isReadable = true;

        [Serializable]
        internal class BlendShape
        {
            public string name;
            public List<float> weights = new List<float>();
            public List<Vector3[]> dv = new List<Vector3[]>(), dn = new List<Vector3[]>(), dt = new List<Vector3[]>();
        }

        public Mesh() { nameF = ""; }

        public int vertexCount => verts.Count;
        public Vector3[] vertices { get => verts.ToArray(); set => verts = new List<Vector3>(value ?? new Vector3[0]); }
        public Vector3[] normals { get => norms.ToArray(); set => norms = new List<Vector3>(value ?? new Vector3[0]); }
        public Vector4[] tangents { get => tans.ToArray(); set => tans = new List<Vector4>(value ?? new Vector4[0]); }
        public Vector2[] uv { get => uvs[0] != null ? uvs[0].ToArray() : new Vector2[0]; set => uvs[0] = new List<Vector2>(value ?? new Vector2[0]); }
        public Color32[] colors32 { get => cols.ToArray(); set => cols = new List<Color32>(value ?? new Color32[0]); }
        public int[] triangles
        {
            get { var r = new List<int>(); foreach (var s in subs) r.AddRange(s); return r.ToArray(); }
            // Unlike SetTriangles below and Unity, these indices are not checked against the
            // vertex count.
            set { subs = new List<List<int>> { new List<int>(value ?? new int[0]) }; RecalculateBounds(); }
        }
        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count < value) subs.Add(new List<int>()); if (value >= 0 && subs.Count > value) subs.RemoveRange(value, subs.Count - value); }
        }
        public void SetVertices(List<Vector3> v) => verts = new List<Vector3>(v);
        public void SetNormals(List<Vector3> n) => norms = new List<Vector3>(n);
        public void SetTangents(List<Vector4> t) => tans = new List<Vector4>(t);
        public void SetColors(List<Color32> c) => cols = new List<Color32>(c);
        public void SetUVs(int channel, List<Vector2> uv) => uvs[channel] = new List<Vector2>(uv);
        public void GetUVs(int channel, List<Vector2> uv) { uv.Clear(); if (uvs[channel] != null) uv.AddRange(uvs[channel]); }
        public void SetTriangles(int[] t, int submesh) => SetTriangles(t, submesh, true);
        public void SetTriangles(int[] t, int submesh, bool calculateBounds) => SetTriangles(new List<int>(t), submesh, calculateBounds);
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t, submesh, true);
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= subs.Count) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            foreach (var i in t) if (i < 0 || i >= verts.Count) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            subs[submesh] = new List<int>(t);
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => subs[submesh].ToArray();
        public bool HasVertexAttribute(VertexAttribute a)
        {
            switch (a)
            {
                case VertexAttribute.Position: return verts.Count > 0;
                case VertexAttribute.Normal: return norms.Count > 0;
                case VertexAttribute.Tangent: return tans.Count > 0;
                case VertexAttribute.Color: return cols.Count > 0;
                case VertexAttribute.BlendWeight: case VertexAttribute.BlendIndices: return boneWeights.Length > 0;
                default: var ch = uvs[a - VertexAttribute.TexCoord0]; return ch != null && ch.Count > 0;
            }
        }
        public void Clear()
        {
            verts.Clear(); norms.Clear(); tans.Clear(); cols.Clear();
            uvs = new List<Vector2>[8];
            subs = new List<List<int>> { new List<int>() };
            shapes.Clear();
            bindposes = new Matrix4x4[0]; boneWeights = new BoneWeight[0];
            bounds = new Bounds();
        }
        public void RecalculateBounds()
        {
            if (verts.Count == 0) { bounds = new Bounds(); return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (var v in verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Count];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Count; i += 3)
                {
                    var f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = new List<Vector3>(n);
        }

        public int blendShapeCount => shapes.Count;
        public string GetBlendShapeName(int i) => shapes[i].name;
        public int GetBlendShapeFrameCount(int i) => shapes[i].weights.Count;
        public float GetBlendShapeFrameWeight(int i, int f) => shapes[i].weights[f];
        public void GetBlendShapeFrameVertices(int i, int f, Vector3[] dv, Vector3[] dn, Vector3[] dt)
        {
            var s = shapes[i];
            if (dv != null) Array.Copy(s.dv[f], dv, Math.Min(dv.Length, s.dv[f].Length));
            if (dn != null && s.dn[f] != null) Array.Copy(s.dn[f], dn, Math.Min(dn.Length, s.dn[f].Length));
            if (dt != null && s.dt[f] != null) Array.Copy(s.dt[f], dt, Math.Min(dt.Length, s.dt[f].Length));
        }
        public void AddBlendShapeFrame(string name, float weight, Vector3[] dv, Vector3[] dn, Vector3[] dt)
        {
            if (dv == null || dv.Length != verts.Count) throw new ArgumentException("Mesh.AddBlendShapeFrame: wrong length of deltaVertices array");
            var s = shapes.Find(x => x.name == name);
            if (s == null) shapes.Add(s = new BlendShape { name = name });
            s.weights.Add(weight);
            s.dv.Add((Vector3[])dv.Clone());
            s.dn.Add((Vector3[])dn?.Clone());
            s.dt.Add((Vector3[])dt?.Clone());
        }
    }

    public partial struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min { get => center - extents; set => SetMinMax(value, max); }
        public Vector3 max { get => center + extents; set => SetMinMax(min, value); }
        public void SetMinMax(Vector3 lo, Vector3 hi) { extents = (hi - lo) * 0.5f; center = lo + extents; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) { Encapsulate(b.center - b.extents); Encapsulate(b.center + b.extents); }
        public void Expand(float amount) => extents += new Vector3(amount, amount, amount) * 0.5f;
        public void Expand(Vector3 amount) => extents += amount * 0.5f;
        public bool Contains(Vector3 p) { var a = min; var b = max; return p.x >= a.x && p.x <= b.x && p.y >= a.y && p.y <= b.y && p.z >= a.z && p.z <= b.z; }
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Max(min, Vector3.Min(max, p));
        internal Bounds Transformed(Matrix4x4 m)
        {
            var c = m.MultiplyPoint3x4(center);
            var e = new Vector3(
                Mathf.Abs(m.m00) * extents.x + Mathf.Abs(m.m01) * extents.y + Mathf.Abs(m.m02) * extents.z,
                Mathf.Abs(m.m10) * extents.x + Mathf.Abs(m.m11) * extents.y + Mathf.Abs(m.m12) * extents.z,
                Mathf.Abs(m.m20) * extents.x + Mathf.Abs(m.m21) * extents.y + Mathf.Abs(m.m22) * extents.z);
            return new Bounds(c, e * 2f);
        }
        public override string ToString() => "Center: " + center + ", Extents: " + extents;
    }

    public partial struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public partial class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
        internal Color32[] pixels;
    }

    public partial class Texture2D : Texture
    {
        public TextureFormat format;
        public bool isReadable = true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored, so no mip levels or color space are kept, unlike Unity.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            nameF = "";
            this.format = format;
            Reinitialize(width, height);
        }
        public bool Reinitialize(int w, int h)
        {
            this.width = w; this.height = h;
            pixels = new Color32[w * h];
            isReadable = true;
            return true;
        }
        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                }
                return white;
            }
        }
        internal void Readable() { if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts."); }
        public void SetPixel(int x, int y, Color c) { Readable(); if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        /// <summary>
        /// Does nothing, because SetPixel writes straight into the pixels that reads and encoding
        /// use; in Unity this uploads the changes to the GPU.
        /// </summary>
        public void Apply() { }
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            // With no active render texture nothing is read, where Unity reads from the screen.
            if (rt == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < rt.width && sy < rt.height && dx < width && dy < height) pixels[dy * width + dx] = rt.pixels[sy * rt.width + sx];
                }
        }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; pixels = new Color32[width * height]; }
        /// <summary>
        /// Each call makes a fresh texture, and depth and format are ignored, where Unity hands out
        /// textures from a pool; ReleaseTemporary destroys it outright.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth = 0, RenderTextureFormat format = RenderTextureFormat.Default) => new RenderTexture(width, height, depth);
        public static void ReleaseTemporary(RenderTexture rt) => DestroyImmediate(rt);
    }

    public static partial class Graphics
    {
        // Nearest-sample copy of src's pixels into dest.
        public static void Blit(Texture src, RenderTexture dest)
        {
            // The source's filterMode and wrapMode are not consulted, unlike Unity's shader-based
            // blit, and a source without pixels leaves dest unchanged.
            if (src.pixels == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = src.pixels[(y * src.height / dest.height) * src.width + x * src.width / dest.width];
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public float pixelsPerUnit;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));
    }

    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        // PNG/JPG decoding handed to StbImageSharp; rows are flipped so that y = 0 is the bottom row, as the engine stores them.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Reinitialize(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    tex.pixels[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            tex.isReadable = !markNonReadable;
            return true;
        }
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            tex.Readable();
            var raw = new byte[tex.width * tex.height * 4];
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    var c = tex.pixels[y * tex.width + x];
                    int d = ((tex.height - 1 - y) * tex.width + x) * 4;
                    raw[d] = c.r; raw[d + 1] = c.g; raw[d + 2] = c.b; raw[d + 3] = c.a;
                }
            using (var ms = new System.IO.MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(raw, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
                return ms.ToArray();
            }
        }
    }

    public partial class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows;
    }

    public partial class Camera : Behaviour
    {
        public float farClipPlane = 1000f;
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
    }

    public static partial class RenderSettings
    {
        public static Color fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity = 0.01f;
        public static Color ambientLight = new Color(0.2f, 0.2f, 0.2f, 1f);
    }

    public partial class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
