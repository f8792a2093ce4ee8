/*
 * Builds and animates the wolf's look: glowing eyes, a throat light, runes, spikes, smoke, breath
 * and howl plumes, ghost and vanish states, and bone poses laid on top of the animator. Static
 * Decorate runs once per prefab. It measures the main mesh, places lights and meshes, and stores
 * material slot indices in public fields that travel with the prefab. At runtime, Start builds
 * per-instance materials and effects. LateUpdate then refreshes colours and weights every frame
 * and ends with ApplyBonePoses. Each bone change is logged in _saved/_savedPos and undone in
 * RestoreBonePoses before the next pose pass, so offsets do not pile up. OnPhase, OnMove,
 * PlayHowl, PlayWindup and Flare only record state and timestamps that the per-frame code turns
 * into weights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Hati
{
    /// <summary>
    /// Decorate adds this component to the prefab and fills its public fields. Those fields are
    /// serialized, so each instantiated wolf starts with the same bone, light and slot references.
    /// </summary>
    public class HatiLook : MonoBehaviour
    {
        public Transform Neck;
        public Transform Head;
        public Transform Jaw;
        public Transform Mane;
        public Light EyeL;
        public Light EyeR;
        public Light Throat;
        public bool IsShadow;
        /// <summary>
        /// Holds a WolfKind value as an int. The code compares it against Hati, Skoll and Mana to
        /// pick eye colour, rune targets and breath tint.
        /// </summary>
        public int Kind;
        /// <summary>
        /// A value of -1 means the skin has no such material slot. SetupSkinEyes and SetupRunes
        /// skip any negative index, and then the eye meshes or no rune fading are used instead.
        /// </summary>
        public int EyeMaterialIndex = -1;
        public int RuneMaterialIndex = -1;
        public int EmberMaterialIndex = -1;

        /// <summary>
        /// Shared by all instances and created once in BuildEyeMeshes. ApplyEyes writes through
        /// Renderer.material, which gives each eye renderer its own copy, so this shared material
        /// only serves as the template.
        /// </summary>
        private static Material _eyeMat;
        /// <summary>
        /// Current eye colour and base intensity, set by Start, OnPhase and OnStance. ApplyEyes
        /// multiplies them by the per-frame factor k.
        /// </summary>
        private Color _eye = Blood;
        private float _eyeIntensity = 3f;
        /// <summary>
        /// Until this time LateUpdate triples eye brightness. Flare, PlayHowl, PlayWindup and
        /// OnStance push it forward.
        /// </summary>
        private float _flareUntil;
        private bool _swallow;
        private HatiController _hc;
        private LineRenderer[] _bonds;
        private Light _reveal;

        /// <summary>
        /// True for Skoll at all times, and for Mana only while the controller reports FireStance.
        /// It switches breath, plume, throat and paw mist between warm and cold tints.
        /// </summary>
        internal bool Fire => Kind == (int)WolfKind.Skoll || (Kind == (int)WolfKind.Mana && _hc && _hc.FireStance);
        private static readonly Color Silver = new Color(0.85f, 0.92f, 1f);
        private static readonly Color Blood = new Color(1f, 0.12f, 0.05f);
        private static readonly Color EmberEye = new Color(1f, 0.42f, 0.06f); // braise : teinte plus chaude que le sang
        private static readonly Color FrostEye = new Color(0.55f, 0.82f, 1f);  // givre : bleu d'acier
        /// <summary>
        /// Layer masks built lazily on first use. A value of -1 means not computed yet, since
        /// GetMask itself never returns a negative value.
        /// </summary>
        private static int _occluderMask = -1;
        private static int _groundMask = -1;
        /// <summary>
        /// Lets the static AfterAnimEvent find the look that owns a CharacterAnimEvent. Start and
        /// OnEnable add entries and OnDisable removes them.
        /// </summary>
        private static readonly Dictionary<CharacterAnimEvent, HatiLook> ByAnimEvent = new Dictionary<CharacterAnimEvent, HatiLook>();
        /// <summary>
        /// Shadows and the Hati kind get Blood. Skoll gets EmberEye. Mana gets EmberEye in fire
        /// stance and FrostEye otherwise. Any other non-shadow kind gets FrostEye.
        /// </summary>
        private Color BaseEye => !IsShadow && Kind != (int)WolfKind.Hati ? (Kind == (int)WolfKind.Skoll ? EmberEye : (_hc && _hc.FireStance ? EmberEye : FrostEye)) : Blood;

        internal static Color Hot(Color c) => new Color(c.b, c.g * 0.55f, c.r * 0.3f, c.a);

        /// <summary>
        /// Per-instance copies of the rune and ember skin materials. The floats are their current
        /// alphas, eased toward targets in UpdateRunes.
        /// </summary>
        private Material _runeMatInst;
        private float _runeA;
        private Material _emberMatInst;
        private float _emberA;
        private SkinnedMeshRenderer _skinRenderer;
        private Material _eyeMatInst;
        /// <summary>
        /// Starts empty so ApplyEyes can loop safely when BuildEyeMeshes is skipped because the
        /// skin has its own eye material.
        /// </summary>
        private Renderer[] _eyeMeshes = new Renderer[0];

        private bool _hidden;
        private bool _phaseSeen;
        /// <summary>
        /// Renderers and their original material arrays, captured once in SetGhost so the ghost
        /// state can always restore the real materials. _ghostOf maps each original material to its
        /// single ghost copy.
        /// </summary>
        private Renderer[] _body;
        private Material[][] _bodyMats;
        private readonly Dictionary<Material, Material> _ghostOf = new Dictionary<Material, Material>();
        private ParticleSystem _smoke;
        private float _smokeRate;
        private static Sprite _haloSprite;
        private static Shader _ghostShader;
        private static Material _throughMat;
        private SpriteRenderer[] _halos = new SpriteRenderer[0];
        private SpriteRenderer[] _through = new SpriteRenderer[0];
        /// <summary>
        /// Cached result of the camera-to-eye linecast and the time after which ClearSight
        /// recomputes it.
        /// </summary>
        private float _sightCheckAt;
        private bool _clearSight;

        /// <summary>
        /// The child named Visual plus its rest rotation and position. Move poses and foot IK tilt
        /// this transform around _pivotMid or _pivotHind, which are in its parent's local space.
        /// </summary>
        private Transform _visual;
        private Quaternion _visualRot0;
        private Vector3 _visualPos0;
        /// <summary>
        /// The last move and its windup length, recorded by OnMove. _poseStart (below) times the
        /// move's timeline.
        /// </summary>
        private Move _poseMove;
        private float _poseWind;
        private ParticleSystem _breath;
        /// <summary>
        /// Mouth point in Head space, found once by FindMouth so breath and plume follow head
        /// motion.
        /// </summary>
        private Vector3 _mouthLocal;
        private bool _hasMouth;
        private Vector3 _pivotMid;
        private Vector3 _pivotHind;
        private bool _breathFire;
        private Light _breathLight;
        private ParticleSystem _plume;
        private CharacterAnimEvent _animEvent;
        /// <summary>
        /// Angles in degrees applied in ApplyBonePoses. Legs fills the limb and tail values, and
        /// UpdateMovePose adds to the jaw and head values.
        /// </summary>
        private float _jawPose;
        private float _headPose;
        private float _neckPose;
        private float _frontPose;
        private float _frontLowPose;
        private float _hindPose;
        private float _hindLowPose;
        private float _tailPose;
        private Transform _tail;
        /// <summary>
        /// Howl or windup weight used while the howl pose owns the body. PlantFrontPaws reads it to
        /// set how strongly the front paws stick to the ground.
        /// </summary>
        private float _howlPoseW;
        private bool _stanceSeen;
        private static Mesh _octa;
        private static Material _smokeMat;
        private static bool _smokeSearched;

        /// <summary>
        /// Start times lie far in the past so HowlWeight, WindupWeight and the move timeline all
        /// read zero before anything is played. For example, t = 10 s gives a howl weight of 0
        /// because the fade ends at 3.8 s.
        /// </summary>
        private float _howlStart = -10f;
        private float _poseStart = -100f;
        private float _windStart = -10f;
        /// <summary>
        /// _appliedFrame makes ApplyBonePoses run at most once per frame. _animEventFrame records
        /// the frame of the last animation event so LateUpdate can skip its own pass.
        /// </summary>
        private int _appliedFrame = -1;
        private int _animEventFrame = -100;
        private Transform[] _upperArms = new Transform[0];
        private Transform[] _forearms = new Transform[0];
        private Transform[] _thighs = new Transform[0];
        private Transform[] _calves = new Transform[0];
        /// <summary>
        /// Up to two clavicles and their world pose, captured before the neck turns and written
        /// back afterwards.
        /// </summary>
        private Transform[] _clavicles = new Transform[0];
        private readonly Vector3[] _clavPos = new Vector3[2];
        private readonly Quaternion[] _clavRot = new Quaternion[2];
        // Poses du cou, de la tête et des membres, remises en place à chaque image (RestoreBonePoses)
        private readonly List<(Transform, Quaternion)> _saved = new List<(Transform, Quaternion)>();
        private readonly List<(Transform, Vector3)> _savedPos = new List<(Transform, Vector3)>();
        /// <summary>
        /// Reused each frame for the player centres the leap driver aims the breath at.
        /// </summary>
        private readonly List<Vector3> _breathTargets = new List<Vector3>();
        private float _breathAimTime = -10f;
        /// <summary>
        /// Only the renderers SetVanished turned off, so reappearing does not enable renderers that
        /// were already hidden.
        /// </summary>
        private readonly List<Renderer> _vanishedRenderers = new List<Renderer>();
        private ParticleSystem[] _pawMist = new ParticleSystem[0];

        /// <summary>
        /// Smoothed resting height of the front paw tips relative to the root. FootIK learns it at
        /// standstill and PlantFrontPaws aims for it.
        /// </summary>
        private float _frontRest;
        /// <summary>
        /// The leap driver is created at most once: _leapTried is set on the first attempt whether
        /// or not it succeeds.
        /// </summary>
        private HatiLeapDriver _leapDrv;
        private bool _leapTried;
        /// <summary>
        /// Prey lookups are throttled: the leap target refreshes every 0.25 s and the look target
        /// every 0.3 s.
        /// </summary>
        private float _nextLeapLook;
        private Player _leapPrey;
        private Player _lookPrey;
        private float _lookPreyAt;
        private float _lookW;
        private HatiAnimDriver _driver;
        private bool _driverTried;
        private Leg[] _legs;
        private Character _ch;
        /// <summary>
        /// Foot IK blend weight, smoothed body drop and smoothed body pitch in degrees.
        /// </summary>
        private float _ikW, _ikBody, _ikPitch;
        private bool _vanished;

        /// <summary>
        /// Decorates a prefab once. It adds this component, applies idles and tint, finds the neck,
        /// head and jaw bones, and measures the largest skinned mesh. If HatiSkin.Build returns a
        /// skin, it records the skin's material slots, puts lights on the skin's eye bones and
        /// returns. Otherwise it builds procedural spikes and a mane and places eye lights either
        /// on the mesh's eyeballs or at estimated positions. Shadows get smaller lights and no
        /// throat light.
        /// </summary>
        internal static void Decorate(GameObject prefab, bool shadow, Color tint, int kind = (int)WolfKind.Hati)
        {
            var look = prefab.AddComponent<HatiLook>();
            look.IsShadow = shadow;
            look.Kind = kind;
            HatiIdles.Apply(prefab);
            var renderers = prefab.GetComponentsInChildren<Renderer>(true);
            Paint.Tint(prefab, tint);
            var bones = prefab.GetComponentsInChildren<Transform>(true);
            if (Cfg.VerboseLog.Value && !shadow)
                Log.Info("Os du loup : " + string.Join(", ", bones.Select(b => b.name)));
            // Find tries an exact lowercase match first, then a partial match that avoids names
            // containing "end".
            look.Neck = Find(bones, "neck");
            look.Head = Find(bones, "head");
            look.Jaw = Find(bones, "jaw");
            var spines = bones.Where(b => b.name.ToLowerInvariant().Contains("spine")).ToList();
            Log.Info($"Os retenus : cou={Name(look.Neck)}, tête={Name(look.Head)}, mâchoire={Name(look.Jaw)}, échine={spines.Count}");
            // The skinned renderer with the most vertices is taken as the body. It is null if no
            // renderer has a mesh, and every later step checks for that.
            var smr = renderers.OfType<SkinnedMeshRenderer>().Where(s => s.sharedMesh)
                .OrderByDescending(s => s.sharedMesh.vertexCount).FirstOrDefault();
            var box = MeshBounds(smr, prefab.transform);
            // Floors keep the derived sizes usable on tiny or missing meshes: a 0.1 m tall box is
            // still treated as 0.2 m high.
            float height = Mathf.Max(0.2f, box.size.y);
            float length = Mathf.Max(0.4f, box.size.z);
            // Paint.Tint above has already replaced this with a tinted copy. Changing its texture
            // and color below affects only this prefab.
            var baseMat = smr ? smr.sharedMaterial : null;
            float scale = Cfg.Scale.Value;
            // Channel multipliers above 1 brighten the base colour for the spikes and mane. Tinted
            // returns new copies, so the base material itself is unchanged here.
            var shardMat = baseMat ? Tinted(baseMat, new Color(1.5f, 1.65f, 1.95f)) : null;
            var maneMat = baseMat ? Tinted(baseMat, new Color(2.4f, 2.6f, 2.9f)) : null;
            var skin = smr ? HatiSkin.Build(prefab, smr, shadow, shardMat, maneMat, kind) : null;
            if (skin != null)
            {
                // Registered by prefab name so other code can look the skin up later.
                HatiSkin.ByPrefab[prefab.name] = skin;
                look.EyeMaterialIndex = skin.EyeIndex;
                look.RuneMaterialIndex = skin.RuneIndex;
                look.EmberMaterialIndex = skin.EmberIndex;
                // Only non-shadow boss skins get the kind's fur texture. The colour properties are
                // set to a near-white value so the texture shows untinted.
                if (!shadow && skin.Boss && baseMat)
                {
                    var fur = HatiSkin.FurTexture(kind);
                    if (fur)
                    {
                        baseMat.mainTexture = fur;
                        foreach (var prop in new[] { "_Color", "_MainColor", "_BaseColor" })
                            if (baseMat.HasProperty(prop))
                                baseMat.SetColor(prop, new Color(1.05f, 1.05f, 1.1f));
                    }
                }
                // Eye light range scales with Cfg.Scale. For example, scale 2 gives 0.9 m for a
                // wolf and 0.6 m for a shadow.
                float range = (shadow ? 0.3f : 0.45f) * scale;
                if (skin.EyeBoneL)
                    look.EyeL = MakeLightLocal(skin.EyeBoneL, "Hati_EyeL", skin.EyeLocalL, range);
                if (skin.EyeBoneR)
                    look.EyeR = MakeLightLocal(skin.EyeBoneR, "Hati_EyeR", skin.EyeLocalR, range);
                if (!shadow)
                {
                    float tx = prefab.transform.position.x;
                    // Throat height starts from the head bone, or from 30% of the height above the
                    // box centre when there is no head, then adds 4% of the height.
                    float ty = (look.Head ? look.Head.position.y : box.center.y + height * 0.3f) + height * 0.04f;
                    // The throat light sits a tenth of the height below that point and 19% of the
                    // length behind the front of the box, parented to the head. Its intensity
                    // starts at 0 and LateUpdate raises it only during an eclipse.
                    look.Throat = MakeLight(prefab, look.Head ? look.Head : prefab.transform, "Hati_Throat",
                        new Vector3(tx, ty - height * 0.1f, box.max.z - length * 0.19f), 1.6f * scale);
                    look.Throat.intensity = 0f;
                }
                // Skin path ends here, so the procedural spikes, mane and estimated eyes below are
                // never added to a skinned wolf.
                return;
            }
            if (!shadow && baseMat)
            {
                // A fixed seed gives every decorated prefab the same spike and mane layout.
                var rng = new System.Random(11);
                if (spines.Count > 0)
                {
                    foreach (var sp in spines)
                        Attach(prefab, sp, "Hati_Shards", ShardMesh(rng, 3, height), shardMat, sp.position + Vector3.up * height * 0.18f);
                }
                else
                {
                    // Without spine bones, four spike groups run along the back. i/3 gives 0, 1/3,
                    // 2/3 and 1, lerping from 30% of the length behind the rear edge to 35% of the
                    // length before the front. For a 2 m body spanning z −1 to 1, that is −0.4 to
                    // 0.3.
                    for (int i = 0; i < 4; i++)
                    {
                        var at = new Vector3(box.center.x, box.max.y - height * 0.25f,
                            Mathf.Lerp(box.min.z + length * 0.3f, box.max.z - length * 0.35f, i / 3f));
                        Attach(prefab, prefab.transform, "Hati_Shards", ShardMesh(rng, 3, height), shardMat, at);
                    }
                }
                if (look.Neck)
                {
                    // The mane is placed 12% of the height above the neck bone and follows it.
                    var mane = ManeMesh(rng, 18, height);
                    look.Mane = Attach(prefab, look.Neck, "Hati_Mane", mane, maneMat, look.Neck.position + Vector3.up * height * 0.12f);
                }
            }
            // Fallback eye geometry uses world axes, with x across and z taken as forward. The
            // eyes sit 16–17% of the length behind the front of the box.
            var eyeParent = look.Head ? look.Head : prefab.transform;
            float z = box.max.z - length * (shadow ? 0.16f : 0.17f);
            float y = (look.Head ? look.Head.position.y : box.center.y + height * 0.3f) + height * 0.04f;
            float half = height * 0.055f;
            float x = prefab.transform.position.x;
            // Eye bones are matched only by exact lowercase names.
            var boneL = bones.FirstOrDefault(t => t.name.ToLowerInvariant() == "eye l");
            var boneR = bones.FirstOrDefault(t => t.name.ToLowerInvariant() == "eye r");
            // Both eye bones and a head are needed for mirrored placement. Otherwise the estimate
            // below is used.
            if (look.Head && boneL && boneR && PlaceEyes(prefab, smr, look.Head, boneL, boneR, out var localL, out var localR, out var how))
            {
                look.EyeL = MakeLightLocal(look.Head, "Hati_EyeL", localL, 0.45f * scale);
                look.EyeR = MakeLightLocal(look.Head, "Hati_EyeR", localR, 0.45f * scale);
                Log.Info("Yeux" + (shadow ? " (ombre)" : "") + " : " + how);
            }
            else
            {
                // Each eye is offset 5.5% of the height to either side. For example, a 1 m tall
                // wolf gets eyes 11 cm apart.
                look.EyeL = MakeLight(prefab, eyeParent, "Hati_EyeL", new Vector3(x - half, y, z), 0.9f * scale);
                look.EyeR = MakeLight(prefab, eyeParent, "Hati_EyeR", new Vector3(x + half, y, z), 0.9f * scale);
                Log.Info("Yeux" + (shadow ? " (ombre)" : "") + " : position estimée (os des yeux introuvables).");
            }
            if (!shadow)
            {
                look.Throat = MakeLight(prefab, eyeParent, "Hati_Throat", new Vector3(x, y - height * 0.1f, z - length * 0.02f), 1.6f * scale);
                look.Throat.intensity = 0f;
            }
        }

        private static string Name(Transform t) => t ? t.name : "-";

        /// <summary>
        /// The second pass catches names like "Neck1" while skipping "Neck_end". Both passes are
        /// case-insensitive, and the result is null if nothing matches.
        /// </summary>
        private static Transform Find(Transform[] bones, string key) =>
            bones.FirstOrDefault(t => t.name.ToLowerInvariant() == key)
            ?? bones.FirstOrDefault(t => t.name.ToLowerInvariant().Contains(key) && !t.name.ToLowerInvariant().Contains("end"));

        /// <summary>
        /// Copies the material and multiplies whichever of the three common colour properties it
        /// has. A null material is returned as is.
        /// </summary>
        internal static Material Tinted(Material m, Color tint)
        {
            if (!m)
                return m;
            var copy = new Material(m) { name = m.name + "_hati" };
            foreach (var prop in new[] { "_Color", "_MainColor", "_BaseColor" })
                if (copy.HasProperty(prop))
                    copy.SetColor(prop, copy.GetColor(prop) * tint);
            return copy;
        }

        /// <summary>
        /// Builds a world-space box by transforming all 8 corners of the mesh's local bounds. Bits
        /// 0, 1 and 2 of i pick the x, y and z signs, so i = 5 gives (+x, −y, +z). Without a mesh
        /// it returns a 0.5×1×1.5 box centred 0.5 above the root.
        /// </summary>
        private static Bounds MeshBounds(SkinnedMeshRenderer smr, Transform root)
        {
            if (!smr || !smr.sharedMesh)
                return new Bounds(root.position + Vector3.up * 0.5f, new Vector3(0.5f, 1f, 1.5f));
            var local = smr.sharedMesh.bounds;
            var world = new Bounds(smr.transform.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                world.Encapsulate(smr.transform.TransformPoint(corner));
            }
            return world;
        }

        private static Transform Attach(GameObject prefab, Transform bone, string name, Mesh mesh, Material mat, Vector3 worldPos)
        {
            // The object is first parented to the prefab with identity local pose, then given
            // world position and rotation. Reparenting with worldPositionStays keeps that pose
            // while making it follow the bone.
            var go = new GameObject(name);
            go.transform.SetParent(prefab.transform, false);
            go.transform.position = worldPos;
            go.transform.rotation = prefab.transform.rotation;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            go.transform.SetParent(bone, true);
            return go.transform;
        }

        /// <summary>
        /// Gets each eye's point (on the eyeball mesh when possible, else the bone origin) in head
        /// space. It reflects the right eye across the head plane through their midpoint and
        /// averages it with the left. This yields a symmetric pair and a measured asymmetry. It
        /// returns false only when the prefab's right axis collapses in head space.
        /// </summary>
        private static bool PlaceEyes(GameObject prefab, SkinnedMeshRenderer smr, Transform head, Transform eyeL, Transform eyeR,
            out Vector3 headL, out Vector3 headR, out string how)
        {
            headL = headR = Vector3.zero;
            how = "";
            bool okL = EyeOnMesh(prefab, smr, eyeL, out var meshL, out int countL);
            bool okR = EyeOnMesh(prefab, smr, eyeR, out var meshR, out int countR);
            var l = head.InverseTransformPoint(eyeL.TransformPoint(okL ? meshL : Vector3.zero));
            var r = head.InverseTransformPoint(eyeR.TransformPoint(okR ? meshR : Vector3.zero));
            var n = head.InverseTransformDirection(prefab.transform.right);
            if (n.sqrMagnitude < 1e-6f)
                return false;
            n.Normalize();
            // mid is the plane's offset along n, and Mirror reflects across it. Example with n =
            // x: l = (−0.05, 0.1, 0.2) and r = (0.06, 0.1, 0.18) give mid 0.005 and Mirror(r) =
            // (−0.05, 0.1, 0.18). Then headL = (−0.05, 0.1, 0.19) and headR = (0.06, 0.1, 0.19).
            float mid = Vector3.Dot((l + r) * 0.5f, n);
            Vector3 Mirror(Vector3 v) => v - 2f * (Vector3.Dot(v, n) - mid) * n;
            // Distance between the left eye and the mirrored right eye, converted to world units
            // by the head's x scale. It is used only in the log line.
            float asym = (l - Mirror(r)).magnitude * head.lossyScale.x;
            headL = (l + Mirror(r)) * 0.5f;
            headR = Mirror(headL);
            // Keeps headL on the negative-right side. In the example, (headL − headR)·n = −0.11,
            // so no swap happens.
            if (Vector3.Dot(headL - headR, n) > 0f)
            {
                var tmp = headL;
                headL = headR;
                headR = tmp;
            }
            string source = okL && okR ? $"globes du maillage ({countL}/{countR} sommets)" : "centre des os des yeux";
            how = source + string.Format(", asymétrie corrigée {0:0.0} cm, écart {1:0} cm ; repère tête G {2} D {3}",
                asym * 100f, (headL - headR).magnitude * head.lossyScale.x * 100f, headL, headR);
            return true;
        }

        /// <summary>
        /// Collects vertices weighted at least half to the eye bone and moves them into bone space
        /// with that bone's bindpose. It then takes their centroid and largest radius. The returned
        /// point lies 0.9 radius from the centre, toward the front and out toward the eye's own
        /// side. The mesh must be readable and contain the bone, weight and vertex counts must
        /// match, and at least 3 vertices must qualify. Any exception is logged and returns false.
        /// </summary>
        private static bool EyeOnMesh(GameObject prefab, SkinnedMeshRenderer smr, Transform eye, out Vector3 local, out int count)
        {
            local = Vector3.zero;
            count = 0;
            try
            {
                var mesh = smr ? smr.sharedMesh : null;
                if (!mesh || !mesh.isReadable)
                    return false;
                int bone = Array.IndexOf(smr.bones, eye);
                if (bone < 0)
                    return false;
                var verts = mesh.vertices;
                var weights = mesh.boneWeights;
                var binds = mesh.bindposes;
                if (verts.Length == 0 || weights.Length != verts.Length || bone >= binds.Length)
                    return false;
                var pts = new List<Vector3>();
                for (int i = 0; i < verts.Length; i++)
                {
                    var w = weights[i];
                    // Adds this bone's weight from all four influence slots. For example, a vertex
                    // weighted 0.6 to the eye and 0.4 to the head is kept.
                    float sum = (w.boneIndex0 == bone ? w.weight0 : 0f) + (w.boneIndex1 == bone ? w.weight1 : 0f)
                              + (w.boneIndex2 == bone ? w.weight2 : 0f) + (w.boneIndex3 == bone ? w.weight3 : 0f);
                    if (sum >= 0.5f)
                        pts.Add(binds[bone].MultiplyPoint3x4(verts[i]));
                }
                count = pts.Count;
                if (count < 3)
                    return false;
                var center = Vector3.zero;
                foreach (var p in pts)
                    center += p;
                center /= count;
                float radius = 0f;
                foreach (var p in pts)
                    radius = Mathf.Max(radius, (p - center).magnitude);
                // Forward and right are taken from world space to the renderer's space, then
                // through the bindpose into eye-bone space, so the offset matches the bone-space
                // centroid.
                var fwd = binds[bone].MultiplyVector(smr.transform.InverseTransformDirection(prefab.transform.forward)).normalized;
                var right = binds[bone].MultiplyVector(smr.transform.InverseTransformDirection(prefab.transform.right)).normalized;
                // +1 for an eye on the prefab's right and −1 on its left. Mathf.Sign gives +1 for
                // an exact zero.
                float side = Mathf.Sign(Vector3.Dot(eye.position - prefab.transform.position, prefab.transform.right));
                // A 0.7 sideways share pushes the point toward the outer front of the eyeball
                // rather than straight ahead.
                var dir = (fwd + right * side * 0.7f).normalized;
                local = center + dir * radius * 0.9f;
                return true;
            }
            catch (Exception e)
            {
                Log.Info("Yeux : maillage illisible (" + e.GetBaseException().Message + ").");
                return false;
            }
        }

        /// <summary>
        /// Places a point light at a position local to the bone. MakeLight below takes a world
        /// position instead and reparents keeping it. Both start red at intensity 3 without
        /// shadows, and ApplyEyes or LateUpdate retune them.
        /// </summary>
        private static Light MakeLightLocal(Transform bone, string name, Vector3 localPos, float range)
        {
            var go = new GameObject(name);
            go.transform.SetParent(bone, false);
            go.transform.localPosition = localPos;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = range;
            light.intensity = 3f;
            light.color = Blood;
            light.shadows = LightShadows.None;
            return light;
        }

        private static Light MakeLight(GameObject prefab, Transform bone, string name, Vector3 worldPos, float range)
        {
            var go = new GameObject(name);
            go.transform.SetParent(prefab.transform, false);
            go.transform.position = worldPos;
            go.transform.SetParent(bone, true);
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = range;
            light.intensity = 3f;
            light.color = Blood;
            light.shadows = LightShadows.None;
            return light;
        }

        /// <summary>
        /// Spikes root near the origin, slightly below it, lean back toward −z and up, and are
        /// 32–55% of the height long. Each has a triangular cross-section.
        /// </summary>
        private static Mesh ShardMesh(System.Random rng, int count, float h)
        {
            var list = new List<(Vector3 root, Vector3 dir, float length, float radius)>();
            for (int i = 0; i < count; i++)
            {
                float x = Range(rng, -0.06f, 0.06f) * h;
                float z = Range(rng, -0.08f, 0.08f) * h;
                var dir = new Vector3(Range(rng, -0.35f, 0.35f), 1f, Range(rng, -0.8f, -0.3f)).normalized;
                list.Add((new Vector3(x, -0.05f * h, z), dir, Range(rng, 0.32f, 0.55f) * h, Range(rng, 0.022f, 0.036f) * h));
            }
            return Spikes(list, 3);
        }

        /// <summary>
        /// Spikes fan around the neck at angles a in ±1.3 rad and point mostly backward. Lengths
        /// shrink toward the sides by 0.6 + 0.4·cos a: full at a = 0 and about 71% at a = 1.3.
        /// </summary>
        private static Mesh ManeMesh(System.Random rng, int count, float h)
        {
            var list = new List<(Vector3 root, Vector3 dir, float length, float radius)>();
            for (int i = 0; i < count; i++)
            {
                float a = Range(rng, -1.3f, 1.3f);
                var radial = new Vector3(Mathf.Sin(a), Mathf.Cos(a), 0f);
                var dir = (radial * 0.5f + new Vector3(0f, 0.15f, -0.9f)).normalized;
                var root = radial * 0.08f * h + new Vector3(0f, 0f, Range(rng, -0.08f, 0.1f) * h);
                list.Add((root, dir, Range(rng, 0.2f, 0.38f) * h * (0.6f + 0.4f * Mathf.Cos(a)), Range(rng, 0.035f, 0.06f) * h));
            }
            return Spikes(list, 4);
        }

        /// <summary>
        /// Uniform float in [a, b) from the seeded generator, so results repeat for the same seed.
        /// </summary>
        private static float Range(System.Random rng, float a, float b) => a + (float)rng.NextDouble() * (b - a);

        /// <summary>
        /// Builds one cone per spike. A ring of `sides` points around the root, set back by the
        /// radius and flattened to 60% along v, joins a single tip. Each side triangle is emitted
        /// with both windings so it shows from either face. Each spike costs 3·sides vertices.
        /// </summary>
        private static Mesh Spikes(List<(Vector3 root, Vector3 dir, float length, float radius)> spikes, int sides)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            foreach (var s in spikes)
            {
                var d = s.dir.normalized;
                // Swaps the reference axis when the spike is nearly vertical, so the cross product
                // does not collapse to zero.
                var refAxis = Mathf.Abs(d.y) < 0.9f ? Vector3.up : Vector3.right;
                var u = Vector3.Cross(d, refAxis).normalized;
                var v = Vector3.Cross(d, u).normalized;
                var tip = s.root + d * s.length;
                var ring = new Vector3[sides];
                for (int i = 0; i < sides; i++)
                {
                    float a = i * Mathf.PI * 2f / sides;
                    ring[i] = s.root - d * s.radius + u * Mathf.Cos(a) * s.radius + v * Mathf.Sin(a) * s.radius * 0.6f;
                }
                for (int i = 0; i < sides; i++)
                {
                    int b = verts.Count;
                    verts.Add(ring[i]);
                    verts.Add(ring[(i + 1) % sides]);
                    verts.Add(tip);
                    tris.Add(b);
                    tris.Add(b + 2);
                    tris.Add(b + 1);
                    tris.Add(b);
                    tris.Add(b + 1);
                    tris.Add(b + 2);
                }
            }
            var mesh = new Mesh { name = "HatiSpikes" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Order matters: skin materials must exist before ApplyEyes colours them. FindLegs must
        /// run before BuildPawMist, which needs _legs. The eye lights must exist before BuildHalos
        /// and BuildEyeMeshes attach to them.
        /// </summary>
        private void Start()
        {
            _hc = GetComponent<HatiController>();
            if (IsShadow)
            {
                _eye = Blood;
                _eyeIntensity = 2.5f;
            }
            else
            {
                _eye = BaseEye;
                if (Kind == (int)WolfKind.Mana)
                    _eyeIntensity *= 1.3f;
            }
            SetupSkinEyes();
            // Separate glowing eye meshes are built only when the skin has no eye material of its
            // own.
            if (!_eyeMatInst)
                BuildEyeMeshes();
            BuildHalos();
            BuildSmoke();
            ApplyEyes(1f);
            // Applies the hidden ghost look at once if the wolf spawns in Watch. Because
            // _phaseSeen is still false, no smoke puff is spawned.
            if (_hc && _hc.CurrentPhase == Phase.Watch)
                OnPhase(Phase.Watch, false);
            // Spike snapping applies only to the procedural, non-skin look.
            if (!IsShadow && !_eyeMatInst)
                SnapToSkin();
            if (!IsShadow)
                FindMouth();
            FindLimbs();
            if (!IsShadow) { FindLegs(); BuildPawMist(); }
            if (!_animEvent)
            {
                _animEvent = GetComponentInChildren<CharacterAnimEvent>(true);
                if (_animEvent)
                    ByAnimEvent[_animEvent] = this;
            }
        }

        /// <summary>
        /// Finds the first HatiSkin renderer and replaces its rune and ember slots with fresh
        /// copies, so alpha changes affect only this wolf. The whole array is assigned back because
        /// the sharedMaterials getter returns a copy.
        /// </summary>
        private void SetupRunes()
        {
            if (RuneMaterialIndex < 0 && EmberMaterialIndex < 0)
                return;
            foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!r.sharedMesh || !r.sharedMesh.name.StartsWith("HatiSkin"))
                    continue;
                var mats = r.sharedMaterials;
                bool any = false;
                if (RuneMaterialIndex >= 0 && RuneMaterialIndex < mats.Length && mats[RuneMaterialIndex])
                {
                    var m = new Material(mats[RuneMaterialIndex]);
                    m.name = "Hati_Runes_inst";
                    mats[RuneMaterialIndex] = m;
                    _runeMatInst = mats[RuneMaterialIndex];
                    any = true;
                }
                if (EmberMaterialIndex >= 0 && EmberMaterialIndex < mats.Length && mats[EmberMaterialIndex])
                {
                    var m = new Material(mats[EmberMaterialIndex]);
                    m.name = "Hati_Embers_inst";
                    mats[EmberMaterialIndex] = m;
                    _emberMatInst = mats[EmberMaterialIndex];
                    any = true;
                }
                if (any)
                {
                    r.sharedMaterials = mats;
                    return;
                }
            }
        }

        /// <summary>
        /// Eases rune and ember alpha toward targets set by phase, howl, kind and stance. Fade-in
        /// runs at 0.8/s and fade-out at 0.4/s, so going from 0 to 1 takes 1.25 s and back takes
        /// 2.5 s. RGB carries a brightness factor that rises with howl and eclipse, capped at 2.
        /// </summary>
        private void UpdateRunes()
        {
            if (!_runeMatInst && !_emberMatInst)
                return;
            var phase = _hc ? _hc.CurrentPhase : default(Phase);
            bool activePhase = phase == Phase.Hunt || phase == Phase.Howl || phase == Phase.Swallow;
            float howl = HowlWeight();
            bool active = activePhase || howl > 0f;
            bool mana = Kind == (int)WolfKind.Mana;
            bool stance = _hc && _hc.FireStance;

            // Runes are off when not active, 0.12 for Mana in fire stance, and 1 otherwise.
            float targetRunes = !active ? 0f : mana && stance ? 0.12f : 1f;
            // At rest, embers glow at 0.25 for Skoll, 0.1 for Mana and 0 for others. When active,
            // Mana in frost stance gets 0.12 and everyone else gets 1.
            float targetEmber = !active ? (Kind == (int)WolfKind.Skoll ? 0.25f : mana ? 0.1f : 0f) : mana && !stance ? 0.12f : 1f;
            float breathe = 0.82f + 0.18f * Mathf.Sin(Time.time * 2.3f);
            // Example: full howl in an eclipse gives (1 + 1.6) × 1.3 = 3.38, capped to 2.
            float spec = Mathf.Min(2f, (1f + 1.6f * howl) * (_hc && _hc.Eclipse ? 1.3f : 1f));
            if (_runeMatInst)
            {
                _runeA = Mathf.MoveTowards(_runeA, targetRunes, Time.deltaTime * (targetRunes > _runeA ? 0.8f : 0.4f));
                _runeMatInst.color = new Color(spec, spec, spec, Mathf.Clamp01(_runeA * breathe));
            }
            if (_emberMatInst)
            {
                _emberA = Mathf.MoveTowards(_emberA, targetEmber, Time.deltaTime * (targetEmber > _emberA ? 0.8f : 0.4f));
                float flick = 0.78f + 0.22f * Mathf.PerlinNoise(Time.time * 3.7f, 0.31f);
                _emberMatInst.color = new Color(spec, spec, spec, Mathf.Clamp01(_emberA * flick));
            }
        }

        /// <summary>
        /// Runs SetupRunes first, then gives the first HatiSkin renderer with a valid eye slot its
        /// own eye material copy. It keeps that renderer and copy for ApplyEyes.
        /// </summary>
        private void SetupSkinEyes()
        {
            SetupRunes();
            if (EyeMaterialIndex < 0)
                return;
            foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r.sharedMesh && r.sharedMesh.name.StartsWith("HatiSkin"))
                {
                    var mats = r.sharedMaterials;
                    if (EyeMaterialIndex < mats.Length && mats[EyeMaterialIndex])
                    {
                        var m = new Material(mats[EyeMaterialIndex]);
                        m.name = "Hati_EyeGlow_inst";
                        mats[EyeMaterialIndex] = m;
                        r.sharedMaterials = mats;
                        _eyeMatInst = mats[EyeMaterialIndex];
                        _skinRenderer = r;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Breath and plume start at the last transform named tongue_end, else the jaw, else the
        /// head. The point is nudged 4 cm (times scale) forward and stored in head space.
        /// </summary>
        private void FindMouth()
        {
            if (!Head)
                return;
            Transform tongue = null;
            var jaw = Jaw;
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name.ToLowerInvariant() == "tongue_end")
                    tongue = t;
            var mouth = tongue ? tongue.position : jaw ? jaw.position : Head.position;
            mouth += transform.forward * (0.04f * transform.lossyScale.x);
            _mouthLocal = Head.InverseTransformPoint(mouth);
            _hasMouth = true;
            Log.Info("Souffle : depuis " + (tongue ? "Tongue_end" : jaw ? "Jaw" : "Head") + ".");
        }

        /// <summary>
        /// Bakes the body in its current pose and tries three ways to turn baked vertices into
        /// world space. It keeps the one whose box best matches the renderer bounds. It then drops
        /// each spike and mane group onto the highest skin vertex beneath it. Failures are logged
        /// and leave the groups where they are.
        /// </summary>
        private void SnapToSkin()
        {
            try
            {
                var smr = GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .Where(r => r.sharedMesh).OrderByDescending(r => r.sharedMesh.vertexCount).FirstOrDefault();
                if (!smr)
                    return;
                var baked = new Mesh();
                smr.BakeMesh(baked, true);
                var verts = baked.vertices;
                UnityEngine.Object.Destroy(baked);
                if (verts == null || verts.Length == 0)
                {
                    Log.Info("Peau : maillage illisible, échardes laissées en place.");
                    return;
                }
                // Plusieurs conversions possibles du maillage cuit vers le monde : on garde celle dont la
                // boîte colle le mieux à celle du rendu
                var box = smr.bounds;
                var candidates = new[]
                {
                    Matrix4x4.TRS(smr.transform.position, smr.transform.rotation, Vector3.one),
                    smr.transform.localToWorldMatrix,
                    Matrix4x4.TRS(smr.transform.position, smr.transform.rotation, Vector3.one / Mathf.Max(0.001f, smr.transform.lossyScale.x)),
                };
                Vector3[] world = null;
                float best = float.MaxValue;
                int bestI = -1;
                for (int c = 0; c < candidates.Length; c++)
                {
                    var cand = new Vector3[verts.Length];
                    var lo = Vector3.positiveInfinity;
                    var hi = Vector3.negativeInfinity;
                    for (int i = 0; i < verts.Length; i++)
                    {
                        cand[i] = candidates[c].MultiplyPoint3x4(verts[i]);
                        lo = Vector3.Min(lo, cand[i]);
                        hi = Vector3.Max(hi, cand[i]);
                    }
                    // Residual adds the size mismatch to the centre offset. For example, a
                    // candidate 0.3 m too tall whose centre is 0.1 m off scores 0.4.
                    float residual = (hi - lo - box.size).magnitude + ((lo + hi) * 0.5f - box.center).magnitude;
                    if (residual < best)
                    {
                        best = residual;
                        world = cand;
                        bestI = c;
                    }
                }
                Log.Info($"Peau : conversion {bestI} retenue (écart {best:0.00} m, boîte du rendu {box.size.x:0.0}×{box.size.y:0.0}×{box.size.z:0.0} m).");
                float s = transform.lossyScale.x;
                int snapped = 0;
                foreach (var t in GetComponentsInChildren<Transform>(true))
                {
                    if (t.name != "Hati_Shards" && t.name != "Hati_Mane")
                        continue;
                    var p = t.position;
                    // Only vertices within this horizontal radius count: 10 cm for the mane and 7
                    // cm for the spikes, times the wolf's scale. The group then sinks slightly
                    // below that skin top.
                    float radius = (t.name == "Hati_Mane" ? 0.1f : 0.07f) * s;
                    float rise = t.name == "Hati_Mane" ? 0.06f : 0.025f;
                    float top = float.MinValue;
                    foreach (var v in world)
                    {
                        float dx = v.x - p.x, dz = v.z - p.z;
                        if (dx * dx + dz * dz < radius * radius && v.y > top)
                            top = v.y;
                    }
                    if (top == float.MinValue)
                        continue; // rien sous ce groupe
                    p.y = top - rise * s;
                    t.position = p;
                    snapped++;
                }
                Log.Info($"Peau : {snapped} groupes d'échardes et de crinière recalés sur le dos.");
                // Diagnostic only: logs how far each eye light sits from the nearest skin vertex
                // and moves nothing.
                foreach (var light in new[] { EyeL, EyeR })
                {
                    if (!light)
                        continue;
                    float bestSq = float.MaxValue;
                    var p = light.transform.position;
                    foreach (var v in world)
                        bestSq = Mathf.Min(bestSq, (v - p).sqrMagnitude);
                    Log.Info($"Contrôle {light.name} : {Mathf.Sqrt(bestSq) * 100f:0} cm de la peau la plus proche.");
                }
            }
            catch (Exception e)
            {
                Log.Info("Peau : recalage impossible (" + e.GetBaseException().Message + ").");
            }
        }

        /// <summary>
        /// Sets eye colour and intensity for the phase: 5 in Watch or Away, 3.5 in Stalk, 4
        /// otherwise, and ×1.3 for Mana. It switches the ghost look when entering or leaving Watch
        /// or Away. A smoke puff marks the reveal, but not on the first call.
        /// </summary>
        internal void OnPhase(Phase ph, bool fake)
        {
            _eye = BaseEye;
            _eyeIntensity = ph == Phase.Watch || ph == Phase.Away ? 5f : ph == Phase.Stalk ? 3.5f : 4f;
            if (Kind == (int)WolfKind.Mana)
                _eyeIntensity *= 1.3f;
            bool hidden = ph == Phase.Watch || ph == Phase.Away;
            if (hidden != _hidden)
            {
                if (!hidden && _phaseSeen)
                    HatiFx.SmokeAt(transform.position + Vector3.up * transform.lossyScale.y, 1.4f);
                SetGhost(hidden);
            }
            _phaseSeen = true;
        }

        /// <summary>
        /// Turns the translucent ghost look on or off. The renderer list skips particles, lines,
        /// sprites and eye glow meshes so eyes and effects stay as they are.
        /// </summary>
        private void SetGhost(bool on)
        {
            _hidden = on;
            // Mémorise les matériaux d'origine une fois pour toutes
            if (_body == null)
            {
                // Captured once, so later calls always restore the true original materials even
                // when called while ghosted.
                _body = GetComponentsInChildren<Renderer>(true)
                    .Where(r => !(r is ParticleSystemRenderer) && !(r is LineRenderer) && !(r is SpriteRenderer)
                             && !r.name.StartsWith("Hati_EyeGlow"))
                    .ToArray();
                _bodyMats = _body.Select(r => r ? r.sharedMaterials : new Material[0]).ToArray();
            }
            if (!_ghostShader)
            {
                // Shader choisi selon que les couleurs de sommets existent
                var any = _body.OfType<SkinnedMeshRenderer>().FirstOrDefault(r => r.sharedMesh);
                // The shader is static and chosen once from the first instance's mesh, depending
                // on whether it has vertex colours.
                bool cols = any && any.sharedMesh.HasVertexAttribute(VertexAttribute.Color);
                _ghostShader = cols
                    ? (Shader.Find("Legacy Shaders/Transparent/VertexLit") ?? Shader.Find("Legacy Shaders/Transparent/Diffuse") ?? Shader.Find("Sprites/Default"))
                    : Shader.Find("Sprites/Default");
                Log.Info("Spectre du Veilleur : shader " + (_ghostShader ? _ghostShader.name : "introuvable") + " (couleurs de sommets : " + (cols ? "oui" : "non") + ")");
            }
            for (int i = 0; i < _body.Length; i++)
            {
                var r = _body[i];
                if (!r) continue;
                if (on && _ghostShader && Cfg.GhostOpacity.Value > 0f)
                {
                    r.enabled = true;
                    r.sharedMaterials = _bodyMats[i].Select(Ghost).ToArray();
                }
                else
                {
                    r.sharedMaterials = _bodyMats[i];
                    // When the ghost look is wanted but no shader exists or opacity is 0, the body
                    // is hidden instead.
                    r.enabled = !on || (_ghostShader && Cfg.GhostOpacity.Value > 0f);
                }
            }
            // Moins de fumée quand il est caché
            if (_smoke)
            {
                var e = _smoke.emission;
                // The base rate is read once, so repeated toggles do not compound the 0.35 factor.
                if (_smokeRate <= 0f)
                    _smokeRate = e.rateOverTime.constant;
                e.rateOverTime = on ? _smokeRate * 0.35f : _smokeRate;
            }
        }

        // Même texture, matériau sombre translucide
        private Material Ghost(Material m)
        {
            // The skin eye material is passed through unchanged so the eyes keep glowing while the
            // body is ghosted. Each original material gets one cached ghost, placed in the
            // transparent queue and keeping the original texture.
            if (!m || m == _eyeMatInst)
                return m;
            if (_ghostOf.TryGetValue(m, out var g))
                return g;
            g = new Material(_ghostShader) { name = m.name + "_ghost", renderQueue = 3000 };
            if (m.HasProperty("_MainTex") && m.mainTexture && g.HasProperty("_MainTex"))
                g.mainTexture = m.mainTexture;
            _ghostOf[m] = g;
            return g;
        }

        /// <summary>
        /// Sets the colour of every ghost material. The fade is 1 within 40 m of the camera and
        /// falls to 0.55 at 100 m. At 70 m it is 0.775, times the configured opacity, times a slow
        /// shimmer between 0.7 and 1. Without a main camera the wolf is treated as 60 m away.
        /// </summary>
        private void UpdateGhost()
        {
            if (!_hidden || _ghostOf.Count == 0)
                return;
            var cam = Camera.main;
            float dist = cam ? Vector3.Distance(cam.transform.position, transform.position) : 60f;
            float fade = Mathf.Lerp(1f, 0.55f, Mathf.InverseLerp(40f, 100f, dist));
            float a = Cfg.GhostOpacity.Value * fade * (0.85f + 0.15f * Mathf.Sin(Time.time * 1.1f));
            var bodyColor = new Color(0.2f, 0.23f, 0.3f, a);
            foreach (var m in _ghostOf.Values)
            {
                if (!m) continue;
                if (m.HasProperty("_Color")) m.color = bodyColor;
                if (m.HasProperty("_Emission")) m.SetColor("_Emission", new Color(0.1f, 0.11f, 0.15f, 1f));
            }
        }

        private void BuildHalos()
        {
            // Halo étroit : un point net lisible de loin, orienté vers la caméra chaque image (voir UpdateHalos)
            if (!_haloSprite)
            {
                // Builds the halo texture once for all wolves. The sprite is 1 unit wide at 64
                // pixels per unit, and UpdateHalos scales it.
                var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "Hati_EyeHalo" };
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        // Pixel centres are mapped to −1..1. At r = 0.1 the spot term is e^−0.5 ≈
                        // 0.61 and the halo term about 0.42, so alpha clamps to 1. The red channel
                        // stays 1, so the core is white and the rim red.
                        float dx = (x + 0.5f) / 64f * 2f - 1f, dy = (y + 0.5f) / 64f * 2f - 1f;
                        float r = Mathf.Sqrt(dx * dx + dy * dy);
                        float spot = Mathf.Exp(-r * r / 0.02f);
                        float halo = Mathf.Pow(Mathf.Clamp01(1f - r), 2.5f) * 0.55f;
                        float alpha = Mathf.Clamp01(spot + halo);
                        float white = Mathf.Clamp01(spot * 0.6f);
                        tex.SetPixel(x, y, new Color(1f, white, white, alpha));
                    }
                tex.Apply();
                _haloSprite = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
            }
            var list = new List<SpriteRenderer>();
            // One halo per existing eye light, parented to it so it follows the eye.
            foreach (var light in new[] { EyeL, EyeR })
            {
                if (!light) continue;
                var go = new GameObject("Hati_EyeHalo");
                go.transform.SetParent(light.transform, false);
                var sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = _haloSprite;
                sr.sharedMaterial = HatiFx.Unlit;
                sr.sortingOrder = 5;
                sr.shadowCastingMode = ShadowCastingMode.Off;
                list.Add(sr);
            }
            _halos = list.ToArray();
            // Deuxième couche sans test de profondeur, dessinée par-dessus le feuillage (UI/Default avec
            // unity_GUIZTestMode = Always)
            if (!IsShadow)
            {
                // The through-foliage layer is for non-shadows only and uses the shared material
                // described above, which renders after the normal halos in queue 3100.
                if (!_throughMat)
                {
                    var ui = Shader.Find("UI/Default");
                    if (ui)
                    {
                        _throughMat = new Material(ui) { name = "Hati_EyeThrough", renderQueue = 3100 };
                        _throughMat.SetInt("unity_GUIZTestMode", (int)CompareFunction.Always);
                    }
                }
                if (_throughMat)
                {
                    var through = new List<SpriteRenderer>();
                    foreach (var parent in _halos)
                    {
                        var go = new GameObject("Hati_EyeThrough");
                        go.transform.SetParent(parent.transform, false);
                        var sr = go.AddComponent<SpriteRenderer>();
                        sr.sprite = _haloSprite;
                        sr.sharedMaterial = _throughMat;
                        sr.sortingOrder = 6;
                        sr.shadowCastingMode = ShadowCastingMode.Off;
                        // Starts fully transparent. UpdateHalos sets alpha only when the eyes can
                        // be seen.
                        sr.color = new Color(1f, 0.1f, 0.05f, 0f);
                        through.Add(sr);
                    }
                    _through = through.ToArray();
                }
            }
        }

        /// <summary>
        /// Vrai si rien du monde ne coupe le trajet globe → caméra ; résultat gardé 0.2 s.
        /// </summary>
        private bool ClearSight(Vector3 cam)
        {
            if (Time.time < _sightCheckAt)
                return _clearSight;
            _sightCheckAt = Time.time + 0.2f;
            // The mask is cached. The linecast runs from the camera to the left eye, or to 1 unit
            // above the root when there is none, and ignores triggers.
            if (_occluderMask < 0)
                _occluderMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            var from = EyeL ? EyeL.transform.position : transform.position + Vector3.up;
            _clearSight = !Physics.Linecast(cam, from, _occluderMask, QueryTriggerInteraction.Ignore);
            return _clearSight;
        }

        // Vrai quand les globes regardent vers la caméra, à plus de 12 m
        private bool EyesFace(Vector3 cam)
        {
            // A dot product above 0.15 means the camera lies within about 81° of the snout
            // direction.
            if (!EyeL)
                return false;
            var mid = EyeR ? (EyeL.transform.position + EyeR.transform.position) * 0.5f : EyeL.transform.position;
            var toCam = cam - mid;
            if (toCam.sqrMagnitude < 12f * 12f)
                return false;
            var toFace = Head ? mid - Head.position : transform.forward;
            if (toFace.sqrMagnitude < 1e-6f)
                toFace = transform.forward;
            return Vector3.Dot(toCam.normalized, toFace.normalized) > 0.15f;
        }

        /// <summary>
        /// Faces each halo toward the camera and sizes it by distance. Hidden wolves get larger
        /// halos: at 50 m, 0.575 m hidden against 0.3 m visible, and shadows take 70% of that.
        /// Alpha follows k clamped to 0.85–1.2. The foliage layer is shown only at night, when
        /// facing the camera and with a clear line of sight.
        /// </summary>
        private void UpdateHalos(float k)
        {
            var cam = Camera.main;
            if (!cam)
                return;
            var camPos = cam.transform.position;
            foreach (var sr in _halos)
            {
                if (!sr)
                    continue;
                if (sr.enabled != FxDebug.Eyes)
                    sr.enabled = FxDebug.Eyes;
                var t = sr.transform;
                float dist = Vector3.Distance(camPos, t.position);
                float target = _hidden
                    ? Mathf.Clamp(dist * 0.0115f, 0.18f, 1.6f)
                    : Mathf.Clamp(dist * 0.006f, 0.08f, 0.9f);
                if (IsShadow)
                    target *= 0.7f;
                t.rotation = Quaternion.LookRotation(t.position - camPos);
                float parentScale = Mathf.Max(0.0001f, t.parent.lossyScale.x);
                // Dividing by the parent's scale keeps the halo's world size equal to target
                // whatever the eye light's scale.
                t.localScale = Vector3.one * (target / parentScale);
                var c = _eye;
                // Visible wolves get 80% alpha. For example, k = 3 during a flare clamps to 1.2,
                // giving 0.96.
                c.a = Mathf.Clamp01((_hidden ? 1f : 0.8f) * Mathf.Max(0.85f, Mathf.Min(1.2f, k)));
                sr.color = c;
            }
            if (_through.Length == 0)
                return;
            float glow = Cfg.GlowThroughLeaves.Value;
            bool want = FxDebug.Eyes && glow > 0f && Clock.IsNight && EyesFace(camPos) && ClearSight(camPos);
            foreach (var sr in _through)
            {
                if (!sr)
                    continue;
                var c = _eye;
                // Strength comes from Cfg.GlowThroughLeaves: full when hidden and 70% otherwise,
                // scaled by k up to 1.2.
                c.a = want ? Mathf.Clamp01(glow * (_hidden ? 1f : 0.7f) * Mathf.Min(1.2f, k)) : 0f;
                sr.color = c;
                sr.enabled = want;
            }
        }

        /// <summary>
        /// Triples eye brightness for 0.45 s.
        /// </summary>
        internal void Flare()
        {
            _flareUntil = Time.time + 0.45f;
        }

        /// <summary>
        /// Restarts the pose timeline. UpdateMovePose, ApplyLeaps and the procedural driver read
        /// time since _poseStart against _poseWind.
        /// </summary>
        internal void OnMove(Move m, float wind)
        {
            _poseMove = m;
            _poseStart = Time.time;
            _poseWind = wind;
        }

        /// <summary>
        /// Finds Visual once, stores its rest pose and derives two pivots from the main mesh box in
        /// Visual's parent space. The mid pivot sits at 45% of the height at mid-length, and the
        /// hind pivot at the bottom, 30% of the length behind the middle. Without a mesh, a default
        /// box of 0.6 × 1 × 1.6 is used.
        /// </summary>
        private void FindVisual()
        {
            if (_visual)
                return;
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "Visual")
                {
                    _visual = t;
                    break;
                }
            }
            if (!_visual)
                return;
            _visualRot0 = _visual.localRotation;
            _visualPos0 = _visual.localPosition;
            var smr = GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r.sharedMesh).OrderByDescending(r => r.sharedMesh.vertexCount).FirstOrDefault();
            var lo = new Vector3(-0.3f, 0f, -0.8f);
            var hi = new Vector3(0.3f, 1f, 0.8f);
            if (smr)
            {
                var b = smr.sharedMesh.bounds;
                lo = Vector3.positiveInfinity;
                hi = Vector3.negativeInfinity;
                for (int i = 0; i < 8; i++)
                {
                    var corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = _visual.parent.InverseTransformPoint(smr.transform.TransformPoint(corner));
                    lo = Vector3.Min(lo, p);
                    hi = Vector3.Max(hi, p);
                }
            }
            float height = hi.y - lo.y;
            float length = hi.z - lo.z;
            float midZ = (lo.z + hi.z) * 0.5f;
            _pivotMid = new Vector3(0f, lo.y + height * 0.45f, midZ);
            _pivotHind = new Vector3(0f, lo.y, midZ - length * 0.3f);
        }

        /// <summary>
        /// Turns the current move into body pitch, drop and jaw opening plus limb angles, using
        /// piecewise timelines in seconds since OnMove. Pitch is a rotation about Visual's local x,
        /// so a positive value tips the nose down. When the new leap animations are on, Pounce,
        /// Dash and Breath are left to ApplyLeaps.
        /// </summary>
        private void UpdateMovePose(float howl)
        {
            FindVisual();
            float t = Time.time - _poseStart;
            float pitch = 0f, drop = 0f, jawOpen = 0f;
            bool hindPivot = false, breathOn = false;
            bool lead = UseNewLeaps && (_poseMove == Move.Pounce || _poseMove == Move.Dash || _poseMove == Move.Breath);
            var pose = lead ? Move.None : _poseMove; // traitées dans ApplyLeaps
            switch (pose)
            {
                // Pounce phases, with windup 0.5 as an example: crouch from 0 to 0.5 s, airborne
                // to 1.2 s with legs tucked until 55% of the jump, then landing recovery to 1.55
                // s.
                case Move.Pounce:
                {
                    float prep = _poseWind;
                    float air = 0.7f;
                    if (t < prep)
                    {
                        float k = Mathf.SmoothStep(0f, 1f, t / prep);
                        pitch = 8f * k;
                        drop = -0.14f * k;
                        jawOpen = 10f * k;
                        Legs(12f * k, -25f * k, -22f * k, 30f * k, 15f * k);
                    }
                    else if (t < prep + air)
                    {
                        float k = (t - prep) / air;
                        pitch = Mathf.Lerp(-16f, 14f, k);
                        drop = 0.05f * Mathf.Sin(k * Mathf.PI);
                        jawOpen = 34f * (1f - k * k);
                        if (k < 0.55f)
                        {
                            float e = Mathf.SmoothStep(0f, 1f, k / 0.55f);
                            Legs(Mathf.Lerp(12f, -65f, e), Mathf.Lerp(-25f, 10f, e), Mathf.Lerp(-22f, 55f, e), Mathf.Lerp(30f, -10f, e), 25f);
                        }
                        else
                        {
                            float e = Mathf.SmoothStep(0f, 1f, (k - 0.55f) / 0.45f);
                            Legs(Mathf.Lerp(-65f, -35f, e), Mathf.Lerp(10f, -5f, e), Mathf.Lerp(55f, -15f, e), Mathf.Lerp(-10f, 25f, e), Mathf.Lerp(25f, 5f, e));
                        }
                    }
                    else if (t < prep + air + 0.35f)
                    {
                        float k = (t - prep - air) / 0.35f;
                        pitch = Mathf.Lerp(14f, 0f, k);
                        drop = -0.13f * (1f - k);
                        float w = 1f - k;
                        Legs(15f * w, -20f * w, -15f * w, 25f * w, 0f);
                    }
                    break;
                }
                // Stomp rears up on the hind pivot during windup, strikes in 0.12 s, then settles
                // over the remaining 0.33 s.
                case Move.Stomp:
                {
                    hindPivot = true;
                    float prep = _poseWind;
                    const float strike = 0.12f;
                    if (t < prep)
                    {
                        float k = Mathf.SmoothStep(0f, 1f, t / prep);
                        pitch = -26f * k;
                        jawOpen = 22f * k;
                        Legs(-70f * k, 45f * k, -10f * k, 10f * k, -10f * k);
                    }
                    else if (t < prep + strike)
                    {
                        float k = (t - prep) / strike;
                        pitch = Mathf.Lerp(-26f, 5f, k);
                        Legs(Mathf.Lerp(-70f, 10f, k), Mathf.Lerp(45f, -10f, k), Mathf.Lerp(-10f, 0f, k), Mathf.Lerp(10f, 0f, k), 0f);
                    }
                    else if (t < prep + 0.45f)
                    {
                        float k = (t - prep - strike) / 0.33f;
                        pitch = Mathf.Lerp(5f, 0f, k);
                        drop = -0.06f * (1f - k);
                        float w = 1f - k;
                        Legs(10f * w, -10f * w, 0f, 0f, 0f);
                    }
                    break;
                }
                case Move.Breath:
                {
                    // The breath weight ramps in over the windup and fades in the 0.3 s after the
                    // beam ends. breathOn starts at 60% of the windup, so particles appear just
                    // before the beam.
                    float end = _poseWind + HatiCombat.BreathTime;
                    if (t < end + 0.3f)
                    {
                        float k = Mathf.Clamp01(t / _poseWind) * (1f - Mathf.Clamp01((t - end) / 0.3f));
                        jawOpen = 40f * k;
                        pitch = t < _poseWind ? -5f * k : 3f * k;
                        hindPivot = t < _poseWind;
                        breathOn = t >= _poseWind * 0.6f && t < end;
                    }
                    break;
                }
                case Move.Sweep:
                {
                    // Sweep holds its crouch through the spin, then releases over 0.3 s. The leg
                    // weight w follows the same ramp.
                    float hold = _poseWind + HatiCombat.SweepSpin;
                    float w = 0f;
                    if (t < _poseWind)
                    {
                        float k = Mathf.SmoothStep(0f, 1f, t / _poseWind);
                        drop = -0.08f * k;
                        pitch = 6f * k;
                        jawOpen = 18f * k;
                        w = k;
                    }
                    else if (t < hold)
                    {
                        drop = -0.08f;
                        pitch = 6f;
                        jawOpen = 18f;
                        w = 1f;
                    }
                    else if (t < hold + 0.3f)
                    {
                        float k = (t - hold) / 0.3f;
                        drop = -0.08f * (1f - k);
                        pitch = 6f * (1f - k);
                        jawOpen = 18f * (1f - k);
                        w = 1f - k;
                    }
                    Legs(8f * w, -12f * w, -12f * w, 18f * w, 0f);
                    break;
                }
                case Move.Dash:
                {
                    // Dash arches up and down once with a sine over its duration, then a short
                    // 0.25 s settle.
                    if (t < HatiCombat.DashTime)
                    {
                        float k = Mathf.Sin(t / HatiCombat.DashTime * Mathf.PI);
                        pitch = -12f * k;
                        hindPivot = true;
                        Legs(-30f * k, 15f * k, -30f * k, 30f * k, 10f * k);
                    }
                    else if (t < HatiCombat.DashTime + 0.25f)
                    {
                        float k = 1f - (t - HatiCombat.DashTime) / 0.25f;
                        drop = -0.09f * k;
                        Legs(10f * k, -15f * k, -10f * k, 20f * k, 0f);
                    }
                    break;
                }
                case Move.ShadowStep:
                {
                    // ShadowStep sinks the body 1.3 units while vanishing, then brings it back
                    // over 0.45 s.
                    if (t < HatiCombat.StepVanish) drop = -1.3f * Mathf.SmoothStep(0f, 1f, t / HatiCombat.StepVanish);
                    else if (t < HatiCombat.StepVanish + 0.45f) drop = -1.3f * (1f - Mathf.SmoothStep(0f, 1f, (t - HatiCombat.StepVanish) / 0.45f));
                    break;
                }
            }
            float wind = WindupWeight();
            if (howl > 0f || wind > 0f)
            {
                // Howl or windup overrides the move pose only when no move is running or the move
                // is over 4 s old. hindPivot picks the rear pivot when the howl weighs at least as
                // much as the windup.
                if (_poseMove == Move.None || t > 4f)
                {
                    hindPivot = howl >= wind;
                    _howlPoseW = Mathf.Max(howl, wind);
                    // vers l'arrière pour le hurlement, bas pour la préparation
                    pitch = -14f * howl + 7f * wind;
                    // The windup crouches the body down. The howl only tips it back and drives the
                    // legs.
                    drop = -0.12f * wind;
                    Legs(-8f * howl + 10f * wind, 6f * howl - 18f * wind, -35f * howl - 18f * wind, 45f * howl + 26f * wind, -10f * howl - 12f * wind);
                }
            }
            if (_visual)
            {
                var rot = Quaternion.Euler(pitch, 0f, 0f);
                var piv = hindPivot ? _pivotHind : _pivotMid;
                _visual.localRotation = rot * _visualRot0;
                // Rotates Visual's rest position around the chosen pivot, then adds the drop. With
                // rot identity and drop 0 it returns to rest exactly.
                _visual.localPosition = piv + rot * (_visualPos0 - piv) + Vector3.up * drop;
            }
            if (jawOpen > 0f)
            {
                // During breath the head also tips, reaching 6° when jawOpen is at its full 40.
                if (_poseMove == Move.Breath) _headPose += 6f * jawOpen / 40f;
                // jawOpen opens the jaw here. The tail bone is driven by the last argument of
                // Legs.
                _jawPose += jawOpen;
            }
            // On new-leap moves this is skipped because ApplyLeaps drives the breath itself.
            if (!lead) UpdateBreath(breathOn, _poseMove == Move.Breath && t < _poseWind);
        }

        /// <summary>
        /// Stores limb angles for ApplyBonePoses: upper arms, forearms, thighs, calves, and the
        /// tail bone.
        /// </summary>
        private void Legs(float front, float frontLow, float hind, float hindLow, float tail)
        {
            _frontPose = front;
            _frontLowPose = frontLow;
            _hindPose = hind;
            _hindLowPose = hindLow;
            _tailPose = tail;
        }

        /// <summary>
        /// Retints the breath for fire (white-yellow to orange to dark smoke) or frost (pale blue).
        /// It also creates the breath light once and sets its colour and range, 14 for fire against
        /// 8 for frost at the reference scale.
        /// </summary>
        private void PaintBreath(bool fire)
        {
            _breathFire = fire;
            var main = _breath.main;
            main.startColor = fire ? new Color(1f, 0.62f, 0.22f, 0.65f) : new Color(0.82f, 0.93f, 1f, 0.5f);
            var col = _breath.colorOverLifetime;
            var grad = new Gradient();
            if (fire)
                grad.SetKeys(
                    new[] { new GradientColorKey(new Color(1f, 0.9f, 0.55f), 0f), new GradientColorKey(new Color(1f, 0.42f, 0.08f), 0.35f), new GradientColorKey(new Color(0.18f, 0.1f, 0.08f), 1f) },
                    new[] { new GradientAlphaKey(0.85f, 0f), new GradientAlphaKey(0.5f, 0.55f), new GradientAlphaKey(0f, 1f) });
            else
                grad.SetKeys(
                    new[] { new GradientColorKey(new Color(0.9f, 0.97f, 1f), 0f), new GradientColorKey(new Color(0.6f, 0.8f, 1f), 1f) },
                    new[] { new GradientAlphaKey(0.7f, 0f), new GradientAlphaKey(0.35f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            if (!_breathLight)
            {
                var go = new GameObject("Hati_BreathLight");
                go.transform.SetParent(_breath.transform, false);
                go.transform.localPosition = Vector3.forward * 3f * transform.lossyScale.x / 4.5f;
                _breathLight = go.AddComponent<Light>();
                _breathLight.type = LightType.Point;
                _breathLight.shadows = LightShadows.None;
                _breathLight.intensity = 0f;
            }
            _breathLight.color = fire ? new Color(1f, 0.5f, 0.15f) : new Color(0.6f, 0.8f, 1f);
            _breathLight.range = (fire ? 14f : 8f) * transform.lossyScale.x / 4.5f;
        }

        /// <summary>
        /// Creates the cone emitter lazily, the first time breath is on. Each call then places it
        /// at the mouth, aims it and switches emission between 160/s and 0. mouthAt and dirAt let
        /// the leap driver override the mouth point and direction. Sizes scale with lossyScale.x /
        /// 4.5.
        /// </summary>
        private void UpdateBreath(bool on, bool gathering, Vector3? mouthAt = null, Vector3? dirAt = null)
        {
            if (!on && !_breath)
                return;
            if (!_breath)
            {
                var mat = HatiFx.SoftParticle;
                if (!mat)
                    return;
                var go = new GameObject("Hati_FrostBreath");
                go.transform.SetParent(transform, false);
                _breath = go.AddComponent<ParticleSystem>();
                // Stopped and cleared before its modules are set. It is then played with zero
                // emission so that changing the emission rate alone switches the breath on and
                // off.
                _breath.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                float s = transform.lossyScale.x / 4.5f;
                var main = _breath.main;
                main.loop = true;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 0.9f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(14f * s, 19f * s);
                main.startSize = new ParticleSystem.MinMaxCurve(0.6f * s, 1.1f * s);
                main.startColor = new Color(0.82f, 0.93f, 1f, 0.5f);
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 400;
                var shape = _breath.shape;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 16f;
                shape.radius = 0.25f * s;
                var size = _breath.sizeOverLifetime;
                size.enabled = true;
                size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.5f, 1f, 3.2f));
                var col = _breath.colorOverLifetime;
                col.enabled = true;
                var grad = new Gradient();
                grad.SetKeys(
                    new[] { new GradientColorKey(new Color(0.9f, 0.97f, 1f), 0f), new GradientColorKey(new Color(0.6f, 0.8f, 1f), 1f) },
                    new[] { new GradientAlphaKey(0.7f, 0f), new GradientAlphaKey(0.35f, 0.6f), new GradientAlphaKey(0f, 1f) });
                col.color = new ParticleSystem.MinMaxGradient(grad);
                var em = _breath.emission;
                em.rateOverTime = 0f;
                go.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
                _breath.Play();
                PaintBreath(Fire);
            }
            // Repaints when the Fire state no longer matches the current tint, for example after a
            // Mana stance change.
            if (_breathFire != Fire)
                PaintBreath(Fire);
            // The light eases at 8 units/s to 3.5 for fire or 1.2 for frost, and to 0 when off.
            if (_breathLight)
                _breathLight.intensity = Mathf.MoveTowards(_breathLight.intensity, on ? (_breathFire ? 3.5f : 1.2f) : 0f, Time.deltaTime * 8f);
            float scale = transform.lossyScale.x;
            var mouth = Head && _hasMouth
                ? Head.TransformPoint(_mouthLocal)
                : (Jaw ? Jaw.position : transform.position + Vector3.up * 0.8f * scale) + transform.forward * (0.3f * scale);
            if (mouthAt.HasValue)
                mouth = mouthAt.Value;
            _breath.transform.position = mouth;
            Vector3 dir;
            if (dirAt.HasValue && dirAt.Value.sqrMagnitude > 0.01f)
                dir = dirAt.Value;
            else
                dir = Geo.Flat(transform.forward).normalized + Vector3.down * 0.12f;
            _breath.transform.rotation = Quaternion.LookRotation(dir.normalized);
            var emission = _breath.emission;
            emission.rateOverTime = on ? 160f : 0f;
            var m = _breath.main;
            m.startSpeedMultiplier = on ? 1f : 0.15f;
            if (gathering && !on)
                emission.rateOverTime = 0f;
        }

        /// <summary>
        /// Emits a mouth plume while the howl weight is above 0.3 during the first 2.9 s of the
        /// howl and the wolf is not vanished. The rate is 90·w. The emitter is built lazily and
        /// reused. It turns dark during a swallow howl or eclipse, and otherwise warm or cold
        /// depending on Fire.
        /// </summary>
        private void UpdateHowlPlume(float w)
        {
            float t = Time.time - _howlStart;
            bool on = w > 0.3f && t < 2.9f && !_vanished;
            if (!on && !_plume)
                return;
            if (!_plume)
            {
                var mat = HatiFx.SoftParticle;
                if (!mat)
                    return;
                var go = new GameObject("Hati_HowlPlume");
                go.transform.SetParent(transform, false);
                _plume = go.AddComponent<ParticleSystem>();
                go.AddComponent<NearCameraFade>();
                _plume.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                float s = transform.lossyScale.x / 4.5f;
                var main = _plume.main;
                main.loop = true;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.2f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(6f * s, 10f * s);
                main.startSize = new ParticleSystem.MinMaxCurve(0.7f * s, 1.3f * s);
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 400;
                main.gravityModifier = -0.06f;
                var shape = _plume.shape;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 12f;
                shape.radius = 0.2f * s;
                var size = _plume.sizeOverLifetime;
                size.enabled = true;
                size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 4f));
                var col = _plume.colorOverLifetime;
                col.enabled = true;
                var grad = new Gradient();
                grad.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0.75f, 0f), new GradientAlphaKey(0.35f, 0.5f), new GradientAlphaKey(0f, 1f) });
                col.color = new ParticleSystem.MinMaxGradient(grad);
                var em = _plume.emission;
                em.rateOverTime = 0f;
                go.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
                _plume.Play();
            }
            var pm = _plume.main;
            Color c;
            if (_swallow || (_hc && _hc.Eclipse))
                c = new Color(0.1f, 0.05f, 0.09f, 0.6f);
            else
                c = Fire ? new Color(1f, 0.55f, 0.22f, 0.55f) : new Color(0.84f, 0.92f, 1f, 0.5f);
            pm.startColor = c;
            float scale = transform.lossyScale.x;
            var mouth = Head && _hasMouth
                ? Head.TransformPoint(_mouthLocal)
                : (Jaw ? Jaw.position : transform.position + Vector3.up * 0.8f * scale) + transform.forward * (0.3f * scale);
            var dir = Head ? mouth - Head.position : Vector3.up;
            // The direction is head-to-mouth tilted upward by 0.6, and falls back to straight up
            // when the mouth coincides with the head.
            dir = dir.sqrMagnitude > 0.0001f ? (dir.normalized + Vector3.up * 0.6f).normalized : Vector3.up;
            _plume.transform.position = mouth;
            _plume.transform.rotation = Quaternion.LookRotation(dir);
            var emission = _plume.emission;
            emission.rateOverTime = on ? 90f * w : 0f;
        }

        /// <summary>
        /// Starts the howl timeline read by HowlWeight and keeps the eyes flared for 3.2 s. swallow
        /// darkens the plume and raises the throat light.
        /// </summary>
        internal void PlayHowl(bool swallow)
        {
            _howlStart = Time.time;
            _swallow = swallow;
            _flareUntil = Time.time + 3.2f;
        }

        internal void PlayWindup()
        {
            _windStart = Time.time;
            _flareUntil = Time.time + 1.2f;
        }

        /// <summary>
        /// Ramps 0 to 1 over 0.5 s. If a howl started at or after the windup, it fades out over
        /// 0.25 s from the howl start. Otherwise it fades from 1.4 s to 1.7 s. Outside 0–2 s it is
        /// 0. Example: windup at 0 and howl at 1.0 give 0.6 at 1.1 s.
        /// </summary>
        private float WindupWeight()
        {
            float t = Time.time - _windStart;
            if (t < 0f || t > 2f)
                return 0f;
            float w = Mathf.SmoothStep(0f, 1f, t / 0.5f);
            if (_howlStart >= _windStart)
                w *= 1f - Mathf.Clamp01((Time.time - _howlStart) / 0.25f);
            else if (t > 1.4f)
                w *= 1f - Mathf.Clamp01((t - 1.4f) / 0.3f);
            return w;
        }

        /// <summary>
        /// Falls back to 3 units above the root, scaled by lossyScale.x / 4.5 with a floor of 0.3.
        /// </summary>
        internal Vector3 HeadPoint => Head
            ? Head.position
            : transform.position + Vector3.up * 3f * Mathf.Max(0.3f, transform.lossyScale.x / 4.5f);

        private void OnEnable()
        {
            if (!_animEvent)
                _animEvent = GetComponentInChildren<CharacterAnimEvent>(true);
            if (_animEvent)
                ByAnimEvent[_animEvent] = this;
        }

        /// <summary>
        /// Restores bones so a disabled wolf is not left in an offset pose, and drops the
        /// dictionary entry so the static map does not reach a disabled instance.
        /// </summary>
        private void OnDisable()
        {
            RestoreBonePoses();
            if (_animEvent)
                ByAnimEvent.Remove(_animEvent);
        }

        /// <summary>
        /// Applies bone poses right after the character's animation event. Clearing _appliedFrame
        /// forces a fresh pass even if one already ran this frame. Recording the frame makes
        /// LateUpdate skip its own pass for this frame and the next.
        /// </summary>
        internal static void AfterAnimEvent(CharacterAnimEvent ev)
        {
            if (ev && ByAnimEvent.TryGetValue(ev, out var look) && look)
            {
                look._animEventFrame = Time.frameCount;
                look._appliedFrame = -1;
                look.ApplyBonePoses();
            }
        }

        /// <summary>
        /// Matches limb bones by exact name. It returns early once any arms or thighs were found,
        /// so repeated calls do no work.
        /// </summary>
        private void FindLimbs()
        {
            if (_upperArms.Length != 0 || _thighs.Length != 0)
                return;
            var all = GetComponentsInChildren<Transform>(true);
            Transform[] Pick(string[] names) => all.Where(t => names.Contains(t.name)).ToArray();
            _upperArms = Pick(new[] { "L UpperArm", "R UpperArm" });
            _forearms = Pick(new[] { "L Forearm", "R Forearm" });
            _thighs = Pick(new[] { "L Thigh", "R Thigh" });
            _calves = Pick(new[] { "L Calf", "R Calf" });
            _tail = all.FirstOrDefault(t => t.name == "Tail");
            _clavicles = Pick(new[] { "L Clavicle", "R Clavicle" }).Take(2).ToArray();
        }

        private void Update()
        {
            // Undoes last frame's offsets early in the frame, so the animator and the next
            // ApplyBonePoses start from clean bones.
            RestoreBonePoses();
        }

        /// <summary>
        /// Walks backward so a bone saved twice, such as the neck by Pose and then by LookNeck,
        /// ends at its first saved value, which is the value before any offset.
        /// </summary>
        private void RestoreBonePoses()
        {
            for (int i = _saved.Count - 1; i >= 0; i--)
                if (_saved[i].Item1)
                    _saved[i].Item1.localRotation = _saved[i].Item2;
            _saved.Clear();
            for (int i = _savedPos.Count - 1; i >= 0; i--)
                if (_savedPos[i].Item1)
                    _savedPos[i].Item1.localPosition = _savedPos[i].Item2;
            _savedPos.Clear();
        }

        /// <summary>
        /// Last breath direction reported by the leap driver. BreathAimFresh tells whether it is
        /// recent.
        /// </summary>
        internal Vector3 BreathAim { get; private set; }
        /// <summary>Vrai si le souffle a été visé il y a moins de 0.3 s.</summary>
        internal bool BreathAimFresh => Time.time - _breathAimTime < 0.3f;

        /// <summary>
        /// Also true before the first creation attempt, so the first frame of a leap move skips the
        /// old pose. Once creation has failed, the old poses take over.
        /// </summary>
        private bool UseNewLeaps => !IsShadow && Cfg.NewLeaps.Value && (!_leapTried || _leapDrv != null);

        /// <summary>
        /// Creates the leap driver on the first Pounce, Dash or Breath. It then feeds it the move,
        /// elapsed time, windup, nearest live prey and breath targets each frame. The driver logs
        /// its own bone changes in _saved/_savedPos so RestoreBonePoses undoes them. During Breath
        /// it also positions and aims the particle breath.
        /// </summary>
        private void ApplyLeaps()
        {
            if (IsShadow || !Cfg.NewLeaps.Value)
                return;
            if (!_leapTried)
            {
                if (_poseMove == Move.Pounce || _poseMove == Move.Dash || _poseMove == Move.Breath)
                {
                    _leapTried = true;
                    _leapDrv = HatiLeapDriver.TryCreate(gameObject);
                    Log.Info(_leapDrv != null ? "Bond et repli : nouvelles animations actives." : "Bond et repli : squelette inattendu, anciennes poses gardées.");
                }
            }
            if (_leapDrv == null)
                return;

            if (Time.time >= _nextLeapLook)
            {
                _nextLeapLook = Time.time + 0.25f;
                // Prey search radius is 90 units times the scale factor, refreshed at most every
                // 0.25 s.
                _leapPrey = HatiController.ClosestPlayer(transform.position, 90f * Mathf.Max(0.3f, transform.lossyScale.x / 4.5f), out _);
            }
            Vector3? at = _leapPrey && !_leapPrey.IsDead() ? (Vector3?)_leapPrey.GetCenterPoint() : null;
            float pt = Time.time - _poseStart;
            _breathTargets.Clear();
            if (_poseMove == Move.Breath)
            {
                // Breath targets are all live players within 28 units times the scale factor,
                // gathered fresh every frame.
                float radius = 28f * Mathf.Max(0.3f, transform.lossyScale.x / 4.5f);
                foreach (var pl in Player.GetAllPlayers())
                    if (pl && !pl.IsDead() && (pl.transform.position - transform.position).sqrMagnitude < radius * radius)
                        _breathTargets.Add(pl.GetCenterPoint());
            }
            _leapDrv.Apply((int)_poseMove, pt, _poseWind, at, _breathTargets, _saved, _savedPos);
            if (_poseMove == Move.Breath)
            {
                // The beam runs from 90% of the windup until the breath time ends. The windup
                // portion before that only gathers.
                bool beam = pt >= _poseWind * 0.9f && pt < _poseWind + HatiCombat.BreathTime;
                if (_leapDrv.Breathing)
                {
                    BreathAim = _leapDrv.BreathDir;
                    _breathAimTime = Time.time;
                    UpdateBreath(beam, pt < _poseWind, _leapDrv.Mouth, _leapDrv.BreathDir);
                }
                else
                    UpdateBreath(beam, pt < _poseWind);
            }
            else if (_breath)
                UpdateBreath(false, false);
        }

        /// <summary>
        /// Zero until the howl starts, and also for NaN because of the negated test. It rises over
        /// 0.3 s, holds, then fades from 3.0 to 3.8 s after the start.
        /// </summary>
        private float HowlWeight()
        {
            float t = Time.time - _howlStart;
            if (!(t > 0f))
                return 0f;
            return Mathf.SmoothStep(0f, 1f, t / 0.3f) * (1f - Mathf.Clamp01((t - 3f) / 0.8f));
        }

        /// <summary>
        /// Runs at most once per frame. It first undoes the previous frame's offsets. If the
        /// procedural driver accepts the frame, that driver does all posing. Otherwise howl and
        /// windup set the base neck, head and jaw, the move pose adds limbs, and rotations are
        /// applied bone by bone. Look-at, paw planting, foot IK and the leap driver follow in that
        /// order.
        /// </summary>
        private void ApplyBonePoses()
        {
            if (_appliedFrame == Time.frameCount)
                return;
            _appliedFrame = Time.frameCount;
            // Remet en place les os réorientés lors de l'image précédente avant de calculer les nouvelles
            // poses (sinon chaque pose s'empile sur la précédente)
            RestoreBonePoses();
            // Un mouvement est fini 4 s après son départ (le souffle, le plus long, l'est avant).
            if (Time.time - _poseStart > 4f) _poseMove = Move.None;
            float howl = HowlWeight();
            float wind = WindupWeight();
            if (ApplyProcedural(howl, wind))
                return;
            // Howl lifts the neck and head back and opens the jaw. Windup lowers them slightly.
            // UpdateMovePose later adds to _jawPose and _headPose.
            _neckPose = -38f * howl + 16f * wind;
            _headPose = -30f * howl + 10f * wind;
            _jawPose = 42f * howl + 6f * wind;
            // Repart des postures neutres à chaque image : la posture du mouvement est réécrite juste après
            _frontPose = _frontLowPose = _hindPose = _hindLowPose = _tailPose = 0f;
            // Cleared so PlantFrontPaws does not act unless UpdateMovePose sets it again for a
            // howl or windup pose this frame.
            _howlPoseW = 0;
            if (!IsShadow)
                UpdateMovePose(howl);

            // Pose rotates a bone about the character's world right axis and logs the old local
            // rotation for undoing. Angles below 0.01° are skipped.
            Vector3 axis = transform.right;
            void Pose(Transform t, float a)
            {
                if (!t || Mathf.Abs(a) < 0.01f)
                    return;
                _saved.Add((t, t.localRotation));
                t.rotation = Quaternion.AngleAxis(a, axis) * t.rotation;
            }
            // Cou et tête qui suivent le joueur le plus proche, avec les poses scriptées par-dessus
            Vector3 at = Vector3.zero;
            // at receives the look target, and the returned weight is 0 when there is nothing to
            // look at.
            float lookW = UpdateLookWeight(howl, wind, ref at);
            // Le cou emporterait les clavicules : on les fige en position et rotation, puis on les remet après le cou
            bool pinNeck = Neck && (Mathf.Abs(_neckPose) >= 0.01f || lookW > 0.001f);
            if (pinNeck)
                for (int i = 0; i < _clavicles.Length; i++)
                    if (_clavicles[i]) { _clavPos[i] = _clavicles[i].position; _clavRot[i] = _clavicles[i].rotation; }
            Pose(Neck, _neckPose);
            if (lookW > 0.001f)
                LookNeck(at, lookW);
            if (pinNeck)
                for (int i = 0; i < _clavicles.Length; i++)
                    if (_clavicles[i])
                    {
                        var t = _clavicles[i];
                        _saved.Add((t, t.localRotation));
                        _savedPos.Add((t, t.localPosition));
                        t.SetPositionAndRotation(_clavPos[i], _clavRot[i]);
                    }
            Pose(Head, _headPose);
            if (lookW > 0.001f)
                LookHead(at, lookW);
            // Clamped to 0–45°. For example, a full howl (42) during a breath (40) would be 82 and
            // is cut to 45.
            Pose(Jaw, Mathf.Clamp(_jawPose, 0f, 45f));
            foreach (var t in _upperArms)
                Pose(t, _frontPose);
            foreach (var t in _forearms)
                Pose(t, _frontLowPose);
            foreach (var t in _thighs)
                Pose(t, _hindPose);
            foreach (var t in _calves)
                Pose(t, _hindLowPose);
            Pose(_tail, _tailPose);
            // Paw planting and foot IK apply only to non-shadows and run after all rotations,
            // because they read the final bone positions.
            if (!IsShadow)
                PlantFrontPaws(_howlPoseW);
            if (!IsShadow)
                FootIK(Mathf.Max(howl, wind));
            ApplyLeaps();
        }

        /// <summary>
        /// Poids du regard vers le joueur le plus proche : seulement en veille et en approche, hors pose.
        /// </summary>
        private float UpdateLookWeight(float howl, float wind, ref Vector3 at)
        {
            // Eases the weight at 2.5 per second with delta time capped at 0.05 s, so one long
            // frame cannot snap the head. The prey is refreshed every 0.3 s within 250 units. When
            // the wish ends the weight still fades out and the last prey stays the target.
            var phase = _hc ? _hc.CurrentPhase : default(Phase);
            bool want = !IsShadow && !_vanished
                && (phase == Phase.Watch || phase == Phase.Stalk)
                && howl < 0.01f && wind < 0.01f && _poseMove == Move.None
                && Head && Neck;
            if (want && Time.time >= _lookPreyAt)
            {
                _lookPreyAt = Time.time + 0.3f;
                _lookPrey = HatiController.ClosestPlayer(transform.position, 250f, out _);
            }
            if (!_lookPrey || _lookPrey.IsDead()) want = false;
            _lookW = Mathf.MoveTowards(_lookW, want ? 1f : 0f, Mathf.Min(Time.deltaTime, 0.05f) * 2.5f);
            if (_lookW > 0.001f && _lookPrey) at = _lookPrey.GetHeadPoint();
            if (!_lookPrey) return 0f;
            return _lookW;
        }

        // Museau = de la tête vers le milieu des globes
        private Vector3 SnoutDir()
        {
            // Taken from the head to the middle of the eyes. Callers only run while Head is set.
            var mid = EyeL && EyeR ? (EyeL.transform.position + EyeR.transform.position) * 0.5f
                    : EyeL ? EyeL.transform.position : Head.position + transform.forward;
            var v = mid - Head.position;
            return v.sqrMagnitude > 1e-6f ? v.normalized : transform.forward;
        }

        private Vector3 EyeMid() =>
            EyeL && EyeR ? (EyeL.transform.position + EyeR.transform.position) * 0.5f : Head.position;

        /// <summary>
        /// Swings the neck toward the target. The neck takes 40% of the needed angle, which is
        /// first clamped to ±75°, so at most 30°. LookHead then measures again after the neck moved
        /// and takes the rest up to ±60°. Example: 50° off gives 20° on the neck and about 30° on
        /// the head.
        /// </summary>
        private void LookNeck(Vector3 at, float wgt)
        {
            var v = at - EyeMid();
            if (v.sqrMagnitude < 0.01f) return;
            var rot = Quaternion.FromToRotation(SnoutDir(), v.normalized);
            rot.ToAngleAxis(out float a, out Vector3 ax);
            if (a > 180f) a -= 360f;
            a = Mathf.Clamp(a, -75f, 75f) * 0.4f * wgt;
            // ToAngleAxis can give a non-finite axis for a near-zero rotation, so that case is
            // skipped.
            if (Mathf.Abs(a) < 0.05f || !float.IsFinite(ax.x)) return;
            _saved.Add((Neck, Neck.localRotation));
            Neck.rotation = Quaternion.AngleAxis(a, ax) * Neck.rotation;
        }

        private void LookHead(Vector3 at, float wgt)
        {
            var v = at - EyeMid();
            if (v.sqrMagnitude < 0.01f) return;
            var rot = Quaternion.FromToRotation(SnoutDir(), v.normalized);
            rot.ToAngleAxis(out float a, out Vector3 ax);
            if (a > 180f) a -= 360f;
            a = Mathf.Clamp(a, -60f, 60f) * wgt;
            if (Mathf.Abs(a) < 0.05f || !float.IsFinite(ax.x)) return;
            _saved.Add((Head, Head.localRotation));
            Head.rotation = Quaternion.AngleAxis(a, ax) * Head.rotation;
        }

        // Pendant le hurlement et la préparation, les pattes avant se posent sur le sol
        private void PlantFrontPaws(float wgt)
        {
            // Casts a ray from one chain length above each front paw tip and moves the paw toward
            // ground height plus _frontRest, scaled by the weight. Changes under 4 mm times scale
            // are ignored. It needs legs, a grounded, dry, living character and Cfg.FootIK.
            if (wgt <= 0.01f || !Cfg.FootIK.Value || _vanished)
                return;
            if (_legs == null) FindLegs();
            if (_legs.Length == 0 || !_ch || !_ch.IsOnGround() || _ch.IsSwimming() || _ch.IsDead())
                return;
            if (_groundMask < 0)
                _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            float footY = transform.position.y;
            foreach (var l in _legs)
            {
                if (!l.Front) continue;
                var tip = l.Tip.position;
                float chain = Vector3.Distance(l.U.position, l.M.position) + Vector3.Distance(l.M.position, l.E.position) + Vector3.Distance(l.E.position, l.Tip.position);
                if (!Physics.Raycast(new Vector3(tip.x, Mathf.Max(tip.y, footY) + chain, tip.z), Vector3.down, out var hit, chain * 2.5f, _groundMask, QueryTriggerInteraction.Ignore))
                    continue;
                float want = (hit.point.y + _frontRest - tip.y) * wgt;
                if (Mathf.Abs(want) < 0.004f * transform.lossyScale.y) continue;
                SolveLeg(l, l.E.position + Vector3.up * want);
            }
        }

        /// <summary>
        /// Squelette procédural si le rig s'y prête, sinon l'animator d'origine reprend (Cfg.ProceduralAnim).
        /// </summary>
        private bool ApplyProcedural(float howl, float wind)
        {
            // Tries to create the driver only once. While it exists, Visual is reset to rest each
            // frame because the driver owns the body pose. It still runs the particle breath with
            // the same timing as UpdateMovePose.
            if (!Cfg.ProceduralAnim.Value) return false;
            if (!_driverTried)
            {
                _driverTried = true;
                _driver = HatiAnimDriver.TryCreate(gameObject, IsShadow);
            }
            if (_driver == null) return false;
            FindVisual();
            if (_visual) { _visual.localRotation = _visualRot0; _visual.localPosition = _visualPos0; }
            float t = Time.time - _poseStart;
            _driver.Apply((int)_poseMove, t, _poseWind, howl, wind, Time.time - _howlStart);
            if (!IsShadow)
            {
                var breath = _poseMove == Move.Breath;
                UpdateBreath(breath && t >= _poseWind * 0.6f && t < _poseWind + HatiCombat.BreathTime, breath && t < _poseWind);
            }
            return true;
        }

        /// <summary>
        /// Builds up to four chains (upper, middle, end, tip), one front and one hind per side. A
        /// chain is kept only when all four bones exist. It also caches the Character used by the
        /// grounding checks.
        /// </summary>
        private void FindLegs()
        {
            var all = GetComponentsInChildren<Transform>(true);
            Transform Bone(string name) => all.FirstOrDefault(t => t.name == name);
            var list = new List<Leg>();
            foreach (var side in new[] { "L", "R" })
            {
                var front = new Leg { U = Bone(side + " UpperArm"), M = Bone(side + " Forearm"), E = Bone(side + " Hand"), Tip = Bone(side + " Hand_end"), Front = true };
                var hind = new Leg { U = Bone(side + " Thigh"), M = Bone(side + " Calf"), E = Bone(side + " HorseLink"), Tip = Bone(side + " Foot_end"), Front = false };
                foreach (var l in new[] { front, hind })
                    if (l.U && l.M && l.E && l.Tip)
                        list.Add(l);
            }
            _legs = list.ToArray();
            _ch = GetComponent<Character>();
            Log.Info($"Appuis : {_legs.Length} pattes trouvées.");
        }

        /// <summary>
        /// Vrai quand le mouvement en cours dirige les jambes lui-même.
        /// </summary>
        private bool PoseOwnsLegs(float howlW)
        {
            // Any howl weight counts. Otherwise the windows are Pounce windup + 1.1 s, Stomp
            // windup + 0.5 s, Dash 0.85 s and ShadowStep 0.75 s.
            if (howlW > 0.01f)
                return true;
            float t = Time.time - _poseStart;
            switch (_poseMove)
            {
                case Move.Pounce: return t < _poseWind + 1.1f;
                case Move.Stomp: return t < _poseWind + 0.5f;
                case Move.Dash: return t < 0.85f;
                case Move.ShadowStep: return t < 0.75f;
            }
            return false;
        }

        /// <summary>
        /// Adapts the legs to uneven ground when the wolf is grounded, close to the camera and not
        /// in a leg-owning pose. Each leg casts a ray and smooths its ground offset. The body then
        /// drops to the lower feet and pitches by the front–hind difference. Each leg is finally
        /// solved to its target height. The blend weight eases at 5/s, so it takes 0.2 s to fully
        /// engage.
        /// </summary>
        private void FootIK(float howl)
        {
            if (_legs == null) FindLegs();
            if (_legs.Length == 0 || !_visual) return;
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            var cam = Camera.main;
            bool want = Cfg.FootIK.Value
                && !_vanished
                && _ch && _ch.IsOnGround() && !_ch.IsSwimming() && !_ch.IsDead()
                && !PoseOwnsLegs(howl) && cam
                && (cam.transform.position - transform.position).sqrMagnitude < 160f * 160f;
            _ikW = Mathf.MoveTowards(_ikW, want ? 1f : 0f, dt * 5f);
            if (_ikW <= 0.001f)
            {
                _ikBody = _ikPitch = 0f;
                foreach (var l in _legs) l.Delta = 0f;
                return;
            }
            if (_groundMask < 0)
                _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            float footY = transform.position.y;
            // Frame-rate independent smoothing: at 60 fps, follow is about 0.21 per frame.
            float follow = 1f - Mathf.Exp(-dt * 14f);
            var tips = new Vector3[_legs.Length];
            float minDelta = 0f, sum = 0f, frontSum = 0f, hindSum = 0f;
            int frontN = 0, hindN = 0, hits = 0;
            Vector3 frontMid = Vector3.zero, hindMid = Vector3.zero;
            for (int i = 0; i < _legs.Length; i++)
            {
                var l = _legs[i];
                tips[i] = l.Tip.position;
                float chain = Vector3.Distance(l.U.position, l.M.position) + Vector3.Distance(l.M.position, l.E.position) + Vector3.Distance(l.E.position, l.Tip.position);
                // The lift is bounded by Cfg.FootIKMax times the leg's chain length.
                float maxLift = Cfg.FootIKMax.Value * chain;
                var origin = new Vector3(tips[i].x, Mathf.Max(tips[i].y, footY) + chain * 0.9f, tips[i].z);
                float wanted = 0f;
                l.Hit = Physics.Raycast(origin, Vector3.down, out var hit, chain * 1.9f, _groundMask, QueryTriggerInteraction.Ignore);
                if (l.Hit)
                {
                    wanted = Mathf.Clamp(hit.point.y - footY, -maxLift, maxLift);
                    hits++;
                }
                l.Delta = Mathf.Lerp(l.Delta, wanted, follow);
                minDelta = Mathf.Min(minDelta, l.Delta);
                sum += l.Delta;
                if (l.Front)
                {
                    frontSum += l.Delta;
                    frontN++;
                    frontMid += tips[i];
                }
                else
                {
                    hindSum += l.Delta;
                    hindN++;
                    hindMid += tips[i];
                }
            }
            // With no ray hits, the body and legs keep last frame's smoothed offsets unchanged.
            if (hits == 0) return;
            // À l'arrêt, la hauteur de repos des pattes avant se recale lentement
            if (frontN > 0 && _ch.GetVelocity().sqrMagnitude < 0.25f)
            {
                float rest = float.MaxValue;
                for (int i = 0; i < _legs.Length; i++)
                    if (_legs[i].Front)
                        rest = Mathf.Min(rest, tips[i].y - footY);
                // The learnt rest height is kept within −5 cm to +8 cm, times scale.
                rest = Mathf.Clamp(rest, -0.05f * transform.lossyScale.y, 0.08f * transform.lossyScale.y);
                _frontRest = Mathf.Lerp(_frontRest, rest, 1f - Mathf.Exp(-dt * 2f));
            }
            float avg = sum / _legs.Length;
            // Only lowers the body: halfway between the average and the lowest leg, clamped to 0
            // or less.
            float body = Mathf.Min(0f, Mathf.Lerp(avg, minDelta, 0.5f));
            float pitch = 0f;
            if (frontN > 0 && hindN > 0)
            {
                frontSum /= frontN;
                hindSum /= hindN;
                frontMid /= frontN;
                hindMid /= hindN;
                float span = Mathf.Max(0.5f, Geo.FlatDistance(frontMid, hindMid));
                // Example: front feet 0.2 higher over a 2 m span gives atan(0.1) = 5.7° × 0.7 =
                // 4°, applied as −4°, which tips the nose up. The result is clamped to ±18°.
                pitch = Mathf.Clamp(-Mathf.Atan2(frontSum - hindSum, span) * Mathf.Rad2Deg * 0.7f, -18f, 18f);
            }
            float t = 1f - Mathf.Exp(-dt * 8f);
            _ikBody = Mathf.Lerp(_ikBody, body, t);
            _ikPitch = Mathf.Lerp(_ikPitch, pitch, t);
            // Tilts around the mid pivot in world space, matching the pivot used for move poses.
            var piv = _visual.parent ? _visual.parent.TransformPoint(_pivotMid) : _visual.position;
            var tilt = Quaternion.AngleAxis(_ikPitch * _ikW, transform.right);
            _visual.position = piv + tilt * (_visual.position - piv) + Vector3.up * (_ikBody * _ikW);
            _visual.rotation = tilt * _visual.rotation;
            for (int i = 0; i < _legs.Length; i++)
            {
                var l = _legs[i];
                if (!l.Hit) continue;
                // Measured after the body tilt moved the tips, so the lift brings each tip to its
                // ground height instead of adding to the tilt.
                float lift = (tips[i].y + l.Delta - l.Tip.position.y) * _ikW;
                if (Mathf.Abs(lift) < 0.004f * transform.lossyScale.y) continue;
                SolveLeg(l, l.E.position + Vector3.up * lift);
            }
        }

        /// <summary>
        /// Two-bone IK that moves the end bone to target. The target is kept at least a quarter of
        /// the chain below the upper joint and its distance clamped into reach. The knee keeps its
        /// current bend direction, the law of cosines gives the upper bone's angle, and the end
        /// bone's world rotation is restored so the paw keeps its angle. Example: bones of 1 and 1
        /// at distance 1.5 give cos 0.75, about 41°.
        /// </summary>
        private void SolveLeg(Leg l, Vector3 target)
        {
            var pu = l.U.position;
            var pm = l.M.position;
            var pe = l.E.position;
            float d1 = Vector3.Distance(pu, pm);
            float d2 = Vector3.Distance(pm, pe);
            if (d1 < 0.0001f || d2 < 0.0001f) return;
            target.y = Mathf.Min(target.y, pu.y - 0.25f * (d1 + d2));
            var dir = target - pu;
            float dist = Mathf.Clamp(dir.magnitude, Mathf.Abs(d1 - d2) + 0.001f, d1 + d2 - 0.001f);
            var axis = dir.sqrMagnitude > 1e-8f ? dir.normalized : (pe - pu).normalized;
            target = pu + axis * dist;
            // Le genou garde le sens de pliage actuel
            var bend = pm - pu - axis * Vector3.Dot(pm - pu, axis);
            // A straight leg has no bend direction, so one perpendicular to the leg and the right
            // axis is used.
            if (bend.sqrMagnitude < 1e-8f) bend = Vector3.Cross(axis, transform.right);
            bend.Normalize();
            float cosU = Mathf.Clamp((d1 * d1 + dist * dist - d2 * d2) / (2f * d1 * dist), -1f, 1f);
            float sinU = Mathf.Sqrt(1f - cosU * cosU);
            var want = pu + d1 * (cosU * axis + sinU * bend);
            var tipRot = l.E.rotation;
            _saved.Add((l.U, l.U.localRotation));
            _saved.Add((l.M, l.M.localRotation));
            _saved.Add((l.E, l.E.localRotation));
            l.U.rotation = Quaternion.FromToRotation(pm - pu, want - pu) * l.U.rotation;
            var peTurned = l.E.position;
            l.M.rotation = Quaternion.FromToRotation(peTurned - want, target - want) * l.M.rotation;
            l.E.rotation = tipRot;
        }

        /// <summary>
        /// Per-frame look update. Bone poses come last so they follow this frame's animation.
        /// </summary>
        private void LateUpdate()
        {
            float howl = HowlWeight();
            if (Mane)
                Mane.localScale = Vector3.one * (1f + 0.25f * howl + 0.1f * WindupWeight());
            UpdateHowlPlume(howl);
            if (Throat)
            {
                // The throat glows only in an eclipse with lights enabled: 2.6 during a swallow
                // howl and 1.2 otherwise, eased at 6/s.
                float target = FxDebug.Lights && _hc && _hc.Eclipse ? (_swallow && howl > 0f ? 2.6f : 1.2f) : 0f;
                Throat.intensity = Mathf.MoveTowards(Throat.intensity, target, Time.deltaTime * 6f);
                Throat.color = Fire ? new Color(1f, 0.62f, 0.25f) : new Color(0.8f, 0.88f, 1f);
            }
            bool vanished = _hc && _hc.Vanished;
            if (vanished != _vanished)
                SetVanished(vanished);
            UpdateRunes();
            float pulse = 0.85f + 0.15f * Mathf.Sin(Time.time * 3.1f);
            float flare = Time.time < _flareUntil ? 3f : 1f;
            if (_hidden)
                pulse = 0.8f + 0.2f * Mathf.Sin(Time.time * 1.1f);
            // Eye factor k. The pulse is 0.85–1.0, or 0.6–1.0 when hidden, tripled during a flare
            // and ×1.6 in an eclipse. The maximum is 1 × 3 × 1.6 = 4.8. A vanished wolf gets 0.
            float k = vanished ? 0f : pulse * flare * (_hc && _hc.Eclipse ? 1.6f : 1f);
            ApplyEyes(k);
            if (!vanished)
            {
                UpdateHalos(k);
                UpdateGhost();
            }
            UpdatePawMist(vanished);
            if (_hc)
            {
                if (Kind == (int)WolfKind.Mana && _stanceSeen != _hc.FireStance)
                    OnStance(_hc.FireStance);
                UpdateBonds(_hc.Gleipnir);
                UpdateReveal(_hc.Revealed);
            }
            // Skipped for the frame of an animation event and the one after, when AfterAnimEvent
            // already posed the bones.
            if (Time.frameCount - _animEventFrame > 1)
                ApplyBonePoses();
        }

        /// <summary>
        /// Hides every enabled non-particle renderer and remembers exactly those, and turns smoke
        /// off. On return it re-enables only the remembered ones, then reapplies the ghost state,
        /// because a hidden wolf must look ghosted again.
        /// </summary>
        private void SetVanished(bool on)
        {
            _vanished = on;
            if (on)
            {
                _vanishedRenderers.Clear();
                foreach (var r in GetComponentsInChildren<Renderer>(true))
                {
                    if (r && r.enabled && !(r is ParticleSystemRenderer))
                    {
                        r.enabled = false;
                        _vanishedRenderers.Add(r);
                    }
                }
                if (_smoke)
                {
                    var e = _smoke.emission;
                    e.enabled = false;
                }
            }
            else
            {
                foreach (var r in _vanishedRenderers)
                    if (r)
                        r.enabled = true;
                _vanishedRenderers.Clear();
                if (_smoke)
                {
                    var e = _smoke.emission;
                    e.enabled = true;
                }
                SetGhost(_hidden);
            }
        }

        private void OnStance(bool fire)
        {
            _stanceSeen = fire;
            _eye = BaseEye;
            _flareUntil = Time.time + 1.2f;
            HatiFx.Flash(HeadPoint, fire ? new Color(1f, 0.45f, 0.15f) : new Color(0.6f, 0.85f, 1f), 40f, 1.2f);
            if (_breath)
                _breathFire = !fire;
        }

        /// <summary>
        /// Draws three looping golden rings of 40 points around the body. The rings are ellipses
        /// 1.8 times longer along z, stacked at rising heights, shrinking, spinning at different
        /// speeds and rippling by 3 cm. They are built on first use and only disabled when off.
        /// </summary>
        private void UpdateBonds(bool on)
        {
            if (!on)
            {
                if (_bonds != null)
                    foreach (var lr in _bonds)
                        if (lr)
                            lr.enabled = false;
                return;
            }
            float s = transform.lossyScale.x;
            if (_bonds == null)
            {
                _bonds = new LineRenderer[3];
                for (int i = 0; i < 3; i++)
                {
                    var go = new GameObject("Hati_Gleipnir");
                    go.transform.SetParent(transform, false);
                    var lr = go.AddComponent<LineRenderer>();
                    lr.material = HatiFx.Unlit;
                    lr.loop = true;
                    lr.useWorldSpace = true;
                    lr.positionCount = 40;
                    lr.widthMultiplier = 0.06f * s;
                    lr.shadowCastingMode = ShadowCastingMode.Off;
                    _bonds[i] = lr;
                }
            }
            for (int i = 0; i < 3; i++)
            {
                var lr = _bonds[i];
                lr.enabled = true;
                float height = (0.35f + 0.25f * i) * s;
                float radius = (0.32f - 0.05f * i) * s;
                float spin = Time.time * (0.8f + 0.3f * i);
                for (int j = 0; j < 40; j++)
                {
                    float a = j * Mathf.PI * 2f / 40f + spin;
                    var p = new Vector3(Mathf.Cos(a) * radius, height + Mathf.Sin(a * 3f + spin) * 0.03f * s, Mathf.Sin(a) * radius * 1.8f);
                    lr.SetPosition(j, transform.position + transform.rotation * p);
                }
                var c = new Color(1f, 0.88f, 0.55f, 0.75f + 0.25f * Mathf.Sin(Time.time * 6f + i));
                lr.startColor = c;
                lr.endColor = c;
            }
        }

        /// <summary>
        /// A warm point light 1.4 units above the root, created on first use. Its range follows the
        /// scale and its intensity pulses around 2.2.
        /// </summary>
        private void UpdateReveal(bool on)
        {
            if (!on)
            {
                if (_reveal)
                    _reveal.enabled = false;
                return;
            }
            if (!_reveal)
            {
                var go = new GameObject("Hati_Reveal");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = Vector3.up * 1.4f;
                _reveal = go.AddComponent<Light>();
                _reveal.type = LightType.Point;
                _reveal.shadows = LightShadows.None;
                _reveal.color = new Color(1f, 0.95f, 0.8f);
            }
            _reveal.enabled = true;
            _reveal.range = 9f * transform.lossyScale.x;
            _reveal.intensity = 2.2f + 0.3f * Mathf.Sin(Time.time * 4f);
        }

        /// <summary>
        /// Light intensity is _eyeIntensity × k × 0.25, capped at 1.2. For example, 4 × 1 × 0.25 =
        /// 1.0, while any flare hits the cap. The glow meshes take 1.5k. The skin eye material
        /// keeps a floor of 0.35 on k and a cap of 1.6 on the factor, with alpha forced to 1.
        /// </summary>
        private void ApplyEyes(float k)
        {
            foreach (var light in new[] { EyeL, EyeR })
            {
                if (!light) continue;
                light.color = _eye;
                light.intensity = FxDebug.Lights ? Mathf.Min(1.2f, _eyeIntensity * k * 0.25f) : 0f;
            }
            foreach (var r in _eyeMeshes)
                if (r)
                    r.material.color = _eye * (1.5f * k);
            if (_eyeMatInst)
            {
                var c = _eye * Mathf.Min(1.6f, 1.4f * Mathf.Max(0.35f, k));
                c.a = 1f;
                _eyeMatInst.color = c;
            }
        }

        /// <summary>
        /// Adds a small octahedron to each eye light: 3.5 cm times the wolf's scale, divided by the
        /// light's own scale to cancel the parent scaling.
        /// </summary>
        private void BuildEyeMeshes()
        {
            if (!_eyeMat)
            {
                var shader = Shader.Find("Sprites/Default");
                if (!shader)
                    return;
                _eyeMat = new Material(shader);
            }
            var list = new List<Renderer>();
            foreach (var light in new[] { EyeL, EyeR })
            {
                if (!light) continue;
                var go = new GameObject("Hati_EyeGlow");
                go.transform.SetParent(light.transform, false);
                float size = 0.035f * Mathf.Max(0.1f, transform.lossyScale.x);
                go.transform.localScale = Vector3.one * size / Mathf.Max(0.0001f, light.transform.lossyScale.x);
                go.AddComponent<MeshFilter>().sharedMesh = Octahedron();
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _eyeMat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                list.Add(mr);
            }
            _eyeMeshes = list.ToArray();
        }

        /// <summary>
        /// Shared by all wolves: six unit axis points form eight triangles.
        /// </summary>
        private static Mesh Octahedron()
        {
            if (_octa)
                return _octa;
            var verts = new[] { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
            var tris = new[] { 0, 4, 3, 0, 3, 5, 0, 5, 2, 0, 2, 4, 1, 3, 4, 1, 5, 3, 1, 2, 5, 1, 4, 2 };
            _octa = new Mesh { name = "HatiEye", vertices = verts, triangles = tris };
            _octa.RecalculateNormals();
            return _octa;
        }

        /// <summary>
        /// A dark, slowly rising smoke cloud 0.55 above the root. A shadow gets 10/s with at most
        /// 60 particles, others 35/s with at most 200. SetGhost later lowers the rate when hidden.
        /// </summary>
        private void BuildSmoke()
        {
            var mat = SmokeMaterial();
            if (!mat)
                return;
            var go = new GameObject("Hati_ShadowSmoke");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.up * 0.55f;
            var ps = go.AddComponent<ParticleSystem>();
            go.AddComponent<NearCameraFade>();
            _smoke = ps;
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.duration = 5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
            float s = Mathf.Max(0.5f, transform.lossyScale.x);
            main.startSize = new ParticleSystem.MinMaxCurve(0.42f * s, 0.85f * s);
            main.startColor = new Color(0.02f, 0.02f, 0.025f, 0.55f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.maxParticles = IsShadow ? 60 : 200;
            var em = ps.emission;
            em.rateOverTime = IsShadow ? 10f : 35f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.3f * s;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.black, 0f), new GradientColorKey(Color.black, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.5f, 0.2f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
            ps.Play();
        }

        /// <summary>
        /// One mist emitter per leg tip, starting with zero emission. UpdatePawMist sets the rate
        /// and colour. It does nothing if FindLegs has not run.
        /// </summary>
        private void BuildPawMist()
        {
            var mat = HatiFx.SoftParticle;
            if (!mat || _legs == null)
                return;
            var list = new List<ParticleSystem>();
            foreach (var l in _legs)
            {
                var go = new GameObject("Hati_PawMist");
                go.transform.SetParent(l.Tip, false);
                var ps = go.AddComponent<ParticleSystem>();
                go.AddComponent<NearCameraFade>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.loop = true;
                main.duration = 5f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 3f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.6f);
                main.startSize = new ParticleSystem.MinMaxCurve(1.6f, 3f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.startColor = new Color(0.42f, 0.45f, 0.52f, 1f);
                main.gravityModifier = -0.015f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.scalingMode = ParticleSystemScalingMode.Local;
                main.maxParticles = 70;
                var em = ps.emission;
                em.rateOverTime = 0f;
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.5f;
                var col = ps.colorOverLifetime;
                col.enabled = true;
                var grad = new Gradient();
                grad.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
                col.color = new ParticleSystem.MinMaxGradient(grad);
                var size = ps.sizeOverLifetime;
                size.enabled = true;
                size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.6f));
                var rot = ps.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
                var psr = go.GetComponent<ParticleSystemRenderer>();
                psr.sharedMaterial = mat;
                psr.shadowCastingMode = ShadowCastingMode.Off;
                ps.Play();
                list.Add(ps);
            }
            _pawMist = list.ToArray();
        }

        /// <summary>
        /// Rate and alpha by state: none when vanished, 9/s and 0.38 while the controller is
        /// active, 2.5/s and 0.14 when hidden, and 5/s and 0.25 otherwise. Fire uses a brown tint
        /// at 80% of that alpha.
        /// </summary>
        private void UpdatePawMist(bool vanished)
        {
            if (_pawMist.Length == 0)
                return;
            float rate, alpha;
            if (vanished)
            {
                rate = 0f;
                alpha = 0f;
            }
            else if (_hc && _hc.Active)
            {
                rate = 9f;
                alpha = 0.38f;
            }
            else if (_hidden)
            {
                rate = 2.5f;
                alpha = 0.14f;
            }
            else
            {
                rate = 5f;
                alpha = 0.25f;
            }
            foreach (var ps in _pawMist)
            {
                if (!ps) continue;
                var em = ps.emission;
                em.rateOverTime = rate;
                var main = ps.main;
                main.startColor = Fire ? new Color(0.36f, 0.25f, 0.2f, alpha * 0.8f) : new Color(0.42f, 0.45f, 0.52f, alpha);
            }
        }

        /// <summary>
        /// Looks the material up once. A missing result is cached too, so the search and its log
        /// line happen a single time.
        /// </summary>
        private static Material SmokeMaterial()
        {
            if (_smokeSearched)
                return _smokeMat;
            _smokeSearched = true;
            _smokeMat = HatiFx.SoftParticle;
            Log.Info("Matériau de fumée : " + (_smokeMat ? _smokeMat.name : "aucun"));
            return _smokeMat;
        }

        /// <summary>
        /// One leg chain from FindLegs. Delta is the smoothed ground offset of the tip relative to
        /// the root, and Hit records whether this frame's ray found ground.
        /// </summary>
        private sealed class Leg
        {
            public Transform U;
            public Transform M;
            public Transform E;
            public Transform Tip;
            public bool Front;
            public float Delta;
            public bool Hit;
        }
    }
}
