/*
 * Drives the wolf's skeleton by hand on top of the Animator. TryCreate builds a WolfRig from the
 * transforms under the Animator, taking each bone's rest pose from the source prefab and caching
 * it by prefab name. Each Apply call fills one reused WolfInput with the scene state: the root
 * transform, ground and swimming, a look target, an attack taken from the clip name, stun or
 * stagger, and a hit worked out from the drop in health. The caller adds the move and howl
 * weights. Apply then runs WolfMotion.Update and copies the rig's local rotations and positions
 * back onto the flagged bones. The ground raycast mask and the rest-pose cache are static and
 * shared by every driver.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Hati.Anim;

namespace Hati
{
    /// <summary>
    /// Animations du loup, calculées sur son squelette et pilotées par ce qui se passe
    /// (voir WolfMotion) : phase du loup, regard, attaque, étourdissement, coups encaissés.
    /// L'Animator d'origine tourne ; <see cref="Apply"/> réécrit ensuite les os.
    /// </summary>
    internal sealed class HatiAnimDriver
    {
        /// <summary>
        /// The same order as the rig arrays: both come from one Collect walk, so bone i here is
        /// entry i in WolfRig.
        /// </summary>
        private readonly Transform[] _bones;
        /// <summary>
        /// The parent of the Animator object. BuildRig refuses an Animator with no parent, so this
        /// is set when the driver is created.
        /// </summary>
        private readonly Transform _root;
        private readonly WolfRig _rig;
        private readonly WolfMotion _mo;
        private readonly Character _ch;
        private readonly BaseAI _ai;
        private readonly Animator _anim;
        private readonly HatiController _hc;
        private readonly bool _shadow;
        /// <summary>
        /// Allocated once and overwritten on every Apply call.
        /// </summary>
        private readonly WolfInput _in = new WolfInput();
        private readonly List<AnimatorClipInfo> _clips = new List<AnimatorClipInfo>(4);
        /// <summary>
        /// -1 means there is no earlier reading yet, so the first frame can never count as a hit.
        /// </summary>
        private float _lastHealth = -1f;
        /// <summary>
        /// Throttles the nearest-player search; _near keeps its result between scans.
        /// </summary>
        private float _nextLookScan;
        private Player _near;
        /// <summary>
        /// The time the current stagger started. It is set on the first stagger frame, or pushed
        /// back to match a stun clip.
        /// </summary>
        private float _staggerStart = -10f;
        private bool _wasStagger;

        private HatiAnimDriver(Transform[] bones, WolfRig rig, Character ch,
                               Animator anim, HatiController hc, bool shadow, int seed)
        {
            _bones = bones;
            _root = bones[0].parent;
            _rig = rig;
            // Seeded with the GameObject's instance id, as passed by TryCreate.
            _mo = new WolfMotion(rig, seed);
            _ch = ch;
            _ai = ch ? ch.GetComponent<BaseAI>() : null;
            _anim = anim;
            _hc = hc;
            _shadow = shadow;
            _in.Ground = GroundQuery;
            _in.Shadow = shadow;
            // These timings are static on WolfMotion, so each new driver copies HatiCombat's
            // values for every wolf.
            WolfMotion.BreathTime = HatiCombat.BreathTime;
            WolfMotion.SweepSpin = HatiCombat.SweepSpin;
            WolfMotion.DashTime = HatiCombat.DashTime;
            WolfMotion.StepVanish = HatiCombat.StepVanish;
        }

        // Pose de repos mise en cache par nom de prefab : le loup et son double ont le même
        // squelette — on ne la relit qu'une fois.
        private static readonly Dictionary<string, RestPose> RestByPrefab =
            new Dictionary<string, RestPose>();

        // null si le squelette ne convient pas : les animations d'origine restent.
        internal static HatiAnimDriver TryCreate(GameObject go, bool shadow)
        {
            Transform[] bones;
            WolfRig rig = BuildRig(go, out bones);
            if (rig == null) return null;
            // The Character, Animator and HatiController can each be missing. Apply checks the
            // root and the character, falls back to the Hunt phase without a controller, and skips
            // clip reading without an Animator.
            return new HatiAnimDriver(bones, rig, go.GetComponent<Character>(),
                go.GetComponentInChildren<Animator>(true), go.GetComponent<HatiController>(),
                shadow, go.GetInstanceID());
        }

        // ---------- squelette propre au loup ----------

        // Os sous l'Animator, parents et pose locale ; la pose de repos du prefab remplace
        // la pose courante partout où le même chemin existe.
        internal static WolfRig BuildRig(GameObject go, out Transform[] bones)
        {
            bones = null;
            try
            {
                Animator anim = go.GetComponentInChildren<Animator>(true);
                // A parent is required because the driver uses that parent as the wolf's root.
                if (!anim || !anim.transform.parent) return null;
                RestPose rest = GetRest(go, anim.transform);
                List<Transform> list = new List<Transform>();
                // A preorder walk: index 0 is the Animator transform, and every parent comes
                // before its children.
                Collect(anim.transform, list);
                int count = list.Count;
                Dictionary<Transform, int> index = new Dictionary<Transform, int>();
                for (int i = 0; i < count; i++) index[list[i]] = i;
                string[] names = new string[count];
                int[] parent = new int[count];
                V3[] lp = new V3[count];
                Q[] lr = new Q[count];
                float[] scale = new float[count];
                int restHits = 0;
                for (int i = 0; i < count; i++)
                {
                    Transform t = list[i];
                    names[i] = t.name;
                    // Because of the preorder, a bone's parent already has an index. Anything not
                    // found, and the first entry, gets -1.
                    int p; parent[i] = i == 0 ? -1 : (index.TryGetValue(t.parent, out p) ? p : -1);
                    string path = PathOf(t, anim.transform);
                    Vector3 bonePos = t.localPosition;
                    Quaternion boneRot = t.localRotation;
                    // Only the x component of scale is kept.
                    float boneScale = t.localScale.x;
                    // A bone takes the prefab's rest values when the same path exists there.
                    // restHits counts how many bones matched.
                    if (rest != null && rest.ByPath.TryGetValue(path, out ValueTuple<Vector3, Quaternion, float> r))
                    { bonePos = r.Item1; boneRot = r.Item2; boneScale = r.Item3; restHits++; }
                    lp[i] = new V3(bonePos.x, bonePos.y, bonePos.z);
                    lr[i] = new Q(boneRot.x, boneRot.y, boneRot.z, boneRot.w);
                    scale[i] = boneScale;
                }
                WolfRig rig = new WolfRig(names, parent, lp, lr, scale);
                if (!rig.Ok)
                {
                    Log.Warn("Animations : squelette inattendu (" + rig.Missing + "), animations d'origine conservées.");
                    return null;
                }
                if (rest == null) Log.Warn("Animations : pose de repos du prefab introuvable, pose courante utilisée.");
                if (Cfg.VerboseLog.Value) Log.Info($"Squelette du loup : {count} os, {restHits} au repos du prefab.");
                bones = list.ToArray();
                return rig;
            }
            catch (Exception ex)
            {
                Log.Warn("Animations : création impossible (" + ex.GetBaseException().Message + "), animations d'origine conservées.");
                return null;
            }
        }

        // Pose de repos du prefab d'origine, os par os et par chemin local, lue sur le prefab
        // enregistré dans la scène réseau, à défaut sur les prefabs du mod. null si le prefab
        // est introuvable, est l'objet lui-même ou n'a pas d'Animator ; seule une pose trouvée
        // est mise en cache.
        private static RestPose GetRest(GameObject go, Transform animTransform)
        {
            string prefab = Utils.GetPrefabName(go);
            // A cached pose returns straight away. A failed lookup stores nothing, so it is tried
            // again on the next call.
            if (RestByPrefab.TryGetValue(prefab, out RestPose cached)) return cached;
            GameObject source = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (!source)
            {
                // When the network scene does not know the name, the lookup falls back to the
                // mod's two prefabs, matched by name.
                if (HatiSpawner.HatiPrefab && HatiSpawner.HatiPrefab.name == prefab) source = HatiSpawner.HatiPrefab;
                else if (HatiSpawner.ShadowPrefab && HatiSpawner.ShadowPrefab.name == prefab) source = HatiSpawner.ShadowPrefab;
            }
            // Reading from the object itself would only echo its live pose, not a rest pose.
            if (!source || source == go) return null;
            Animator sa = source.GetComponentInChildren<Animator>(true);
            if (!sa) return null;
            RestPose pose = new RestPose();
            List<Transform> list = new List<Transform>();
            Collect(sa.transform, list);
            foreach (Transform t in list)
                pose.ByPath[PathOf(t, sa.transform)] = new ValueTuple<Vector3, Quaternion, float>(
                    t.localPosition, t.localRotation, t.localScale.x);
            RestByPrefab[prefab] = pose;
            return pose;
        }

        private sealed class RestPose
        {
            public readonly Dictionary<string, ValueTuple<Vector3, Quaternion, float>> ByPath =
                new Dictionary<string, ValueTuple<Vector3, Quaternion, float>>();
        }

        private static void Collect(Transform t, List<Transform> list)
        {
            list.Add(t);
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), list);
        }

        /// <summary>
        /// Builds a path relative to root, joined with "/". The root itself gives "", and a
        /// grandchild gives "child/grandchild".
        /// </summary>
        private static string PathOf(Transform t, Transform root)
        {
            if (t == root) return "";
            string p = t.name;
            // Stops at root, or at the top of the hierarchy if t is not under root.
            for (Transform u = t.parent; u && u != root; u = u.parent) p = u.name + "/" + p;
            return p;
        }

        // Sol sous (x, z) : rayon vers le bas sur les calques solides, à défaut la hauteur
        // du sol de zone. Renvoie vrai s'il y a un sol.
        internal static bool Ground(float x, float z, float yRef, out float h, out V3 n)
        {
            // The layer mask is worked out once, on first use.
            if (_mask < 0)
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            RaycastHit hit;
            // Casts 60 units straight down from yRef and ignores triggers. Ground further below
            // that falls through to the zone height.
            if (Physics.Raycast(new Vector3(x, yRef, z), Vector3.down, out hit, 60f, _mask, QueryTriggerInteraction.Ignore))
            {
                h = hit.point.y;
                n = new V3(hit.normal.x, hit.normal.y, hit.normal.z);
                return true;
            }
            // Without a hit, the normal is taken as straight up.
            n = V3.Up;
            float g;
            if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(new Vector3(x, yRef, z), out g))
            {
                h = g;
                return true;
            }
            h = 0f;
            return false;
        }

        private static int _mask = -1;

        /// <summary>
        /// One delegate kept for the whole run and shared by every WolfInput.
        /// </summary>
        internal static readonly GroundFn GroundQuery = Ground;

        // ---------- attaque reconnue d'après le nom du clip ----------

        private static WolfAttack AttackOf(string clip)
        {
            // The order matters and the match ignores case. "bite_left" gives BiteL, "Bite_Right"
            // or any other bite gives BiteR, and any name containing Claw gives Claws.
            if (clip == null) return WolfAttack.None;
            if (clip.IndexOf("Bite_Left", StringComparison.OrdinalIgnoreCase) >= 0) return WolfAttack.BiteL;
            if (clip.IndexOf("Bite_Right", StringComparison.OrdinalIgnoreCase) >= 0) return WolfAttack.BiteR;
            if (clip.IndexOf("Bite", StringComparison.OrdinalIgnoreCase) >= 0) return WolfAttack.BiteR;
            if (clip.IndexOf("Claw", StringComparison.OrdinalIgnoreCase) >= 0) return WolfAttack.Claws;
            return WolfAttack.None;
        }

        // ---------- sens de la scène ----------

        /// <summary>Clip de plus fort poids de l'état courant ou suivant, avec son temps.</summary>
        private bool Clip(bool next, out string name, out float time)
        {
            name = null; time = 0f;
            _clips.Clear();
            // Only layer 0 is read.
            if (next) _anim.GetNextAnimatorClipInfo(0, _clips);
            else _anim.GetCurrentAnimatorClipInfo(0, _clips);
            float best = -1f; AnimationClip clip = null;
            foreach (AnimatorClipInfo c in _clips)
                if (c.clip && c.weight > best) { best = c.weight; clip = c.clip; }
            if (!clip) return false;
            AnimatorStateInfo info = next ? _anim.GetNextAnimatorStateInfo(0) : _anim.GetCurrentAnimatorStateInfo(0);
            name = clip.name;
            // Normalized time is clamped to 0–1.5 and then scaled by the clip length. A 2 s clip
            // at 0.5 gives 1 s; a looping value of 3.2 becomes 1.5, which gives 3 s.
            time = Mathf.Clamp(info.normalizedTime, 0f, 1.5f) * clip.length;
            return true;
        }

        internal void Apply(int move, float moveT, float moveWind, float howlW, float windW, float howlT)
        {
            if (!_root || !_ch || _ch.IsDead()) return;
            float dt = Time.deltaTime;
            // A paused frame with no time step changes nothing.
            if (dt <= 0f) return;
            WolfInput input = _in;
            input.Dt = dt;
            input.Time = Time.time;
            Vector3 p = _root.position;
            Quaternion q = _root.rotation;
            input.RootPos = new V3(p.x, p.y, p.z);
            input.RootRot = new Q(q.x, q.y, q.z, q.w);
            // The lossy scale is kept at 0.01 or more, because it scales the search radius.
            input.RootScale = Mathf.Max(0.01f, _root.lossyScale.x);

            bool owner = _ch.IsOwner();
            // Only the owner's ground test is used; on other clients the wolf counts as grounded.
            input.Grounded = !owner || _ch.IsOnGround();
            input.Swimming = _ch.IsSwimming() || _ch.InLiquidSwimDepth();

            // Regard de ce que l'IA vise ; à défaut, le joueur le plus proche quand le loup
            // chasse ou guette, pour le suivre des yeux.
            Character lookAt = owner && _ai ? _ai.GetTargetCreature() : null;
            Phase phase = _hc ? _hc.CurrentPhase : Phase.Hunt;
            bool hunting = phase == Phase.Hunt || phase == Phase.Howl || phase == Phase.Swallow;
            bool awake = phase == Phase.Stalk || phase == Phase.Watch || phase == Phase.Away;
            if (Time.time >= _nextLookScan)
            {
                // The player search runs at most once every 0.3 s.
                _nextLookScan = Time.time + 0.3f;
                // The radius is 60 while hunting and 120 while awake, scaled by RootScale / 4.5. A
                // scale of 9 gives 120 and 240. In any other phase the stored player is cleared.
                _near = hunting || awake ? HatiController.ClosestPlayer(p, (hunting ? 60f : 120f) * input.RootScale / 4.5f, out _) : null;
            }
            // The AI target comes first, if it is alive; otherwise the nearest living player, if
            // any.
            Character look = lookAt && !lookAt.IsDead() ? lookAt : (_near && !_near.IsDead() ? _near : null);
            input.HasLook = look;
            if (look)
            {
                Vector3 lp = look.GetCenterPoint();
                input.LookAt = new V3(lp.x, lp.y, lp.z);
            }
            input.Alert = hunting ? 1f : awake ? 0.6f : (look ? 0.4f : 0f);

            // Attaque : clip courant d'abord, clip qui vient en fondu en repli.
            input.Attack = WolfAttack.None;
            bool stun = false; float stunTime = 0f;
            if (_anim && _anim.isActiveAndEnabled)
            {
                string cn; float ct;
                // The current clip sets the attack. During a transition, the incoming clip
                // replaces it only when that clip is itself an attack. A stun clip in either one
                // sets the stun.
                if (Clip(false, out cn, out ct))
                {
                    input.Attack = AttackOf(cn);
                    input.AttackTime = ct;
                    if (cn.IndexOf("Stun", StringComparison.OrdinalIgnoreCase) >= 0) { stun = true; stunTime = ct; }
                }
                string nn; float nt;
                if (_anim.IsInTransition(0) && Clip(true, out nn, out nt))
                {
                    WolfAttack na = AttackOf(nn);
                    if (na != WolfAttack.None) { input.Attack = na; input.AttackTime = nt; }
                    if (nn.IndexOf("Stun", StringComparison.OrdinalIgnoreCase) >= 0) { stun = true; stunTime = nt; }
                }
            }
            // Without a stun clip, the owner's stagger state counts as a stun. Its time is
            // measured from the first stagger frame.
            if (!stun && owner && _ch.IsStaggering())
            {
                if (!_wasStagger) _staggerStart = Time.time;
                stun = true; stunTime = Time.time - _staggerStart;
            }
            // A stun clip sets the stagger clock to its own time, so a stagger that outlasts the
            // clip counts on from it.
            else if (stun) _staggerStart = Time.time - stunTime;
            _wasStagger = stun;
            input.Stagger = stun;
            input.StaggerTime = stunTime;

            // Coup encaissé : recul dont la force suit la part de vie perdue.
            float hp = _ch.GetHealth();
            // The maximum is floored at 1 so the loss ratio below can never divide by zero.
            float max = Mathf.Max(1f, _ch.GetMaxHealth());
            input.Hit = false;
            // A hit needs a drop of more than 0.2% of max health since the last frame. With 1000
            // max health, that means more than 2.
            if (_lastHealth > 0f && hp < _lastHealth - max * 0.002f)
            {
                // With no look target, the source is placed just behind the wolf, so the push
                // points along its forward direction.
                Vector3 src = look ? look.transform.position : p - _root.forward;
                Vector3 dir = p - src; dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f) dir = _root.forward;
                dir.Normalize();
                input.Hit = true;
                input.HitDir = new V3(dir.x, 0f, dir.z);
                // The force is the lost share of max health × 40, clamped to 0.4–1.5. Losing 20 of
                // 1000 gives 0.8, losing 5 gives 0.4, losing 100 gives 1.5.
                input.HitForce = Mathf.Clamp((_lastHealth - hp) / max * 40f, 0.4f, 1.5f);
            }
            // Stored every frame, so healing raises the baseline for the next comparison.
            _lastHealth = hp;

            // The double always gets move 0.
            input.Move = _shadow ? 0 : move;
            input.MoveTime = moveT;
            input.MoveWind = moveWind;
            input.HowlW = howlW;
            input.WindW = windW;
            input.HowlT = howlT;

            _mo.Update(input);

            WolfRig rig = _rig;
            for (int i = 0; i < _bones.Length; i++)
            {
                // Bones without the Write flag, and destroyed transforms, keep whatever the
                // Animator gave them. Scale is never written.
                if (!rig.Write[i]) continue;
                Transform t = _bones[i];
                if (!t) continue;
                Q lr = rig.Lr[i]; V3 lp = rig.Lp[i];
                t.localRotation = new Quaternion(lr.x, lr.y, lr.z, lr.w);
                t.localPosition = new Vector3(lp.x, lp.y, lp.z);
            }
        }
    }
}
