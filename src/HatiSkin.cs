/*
 * Builds a replacement skinned mesh for a wolf from its own readable mesh and writes it onto the
 * wolf's SkinnedMeshRenderer. The original vertices are kept and the neck and shoulders are
 * inflated. New geometry is appended after them: dorsal spikes, mane tufts, glowing eye chevrons
 * and, when enabled, boss parts such as fangs, claws, collar, horns, shells, tail spikes and
 * rune/ember overlay layers. Every added vertex carries weights on the wolf's existing bones, so
 * it deforms with the animation. Build returns a Result describing the mesh and its extra
 * materials. ApplyToRagdoll later looks that Result up in ByPrefab by owner name and puts the same
 * mesh on matching corpse renderers, with dimmed eyes. Materials and embedded PNG textures are
 * created on first request and cached in static fields shared by every skin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Hati
{
    /// <summary>
    /// Habille le loup : échardes dorsales, crinière, et un deuxième maillage moulé sur le
    /// vrai maillage du loup (mêmes os, mêmes sommets, même forme). Comme ça la peau suit la
    /// démarche, les rafales et les coups sans faire un pli de plus, et quand le loup rend l'âme
    /// c'est son cadavre qui est sous cette peau, pas une statue posée dessus.
    ///
    /// Des pans translucides ou un second corps ne suivent jamais le loup à toutes ses
    /// articulations, et quand le loup passe derrière un arbre ils restent là, en l'air : la peau
    /// n'est jamais un autre objet que le loup.
    /// </summary>
    internal static class HatiSkin
    {
        /// <summary>Maillage greffé par prefab source, pour les cadavres.</summary>
        internal static readonly Dictionary<string, Result> ByPrefab = new Dictionary<string, Result>();

        /// <summary>
        /// Lazily filled caches: each getter below returns the cached object once it exists, so
        /// every skin built in the process shares one instance of each material.
        /// </summary>
        private static Material _eyeMat;
        private static Material _deadEyeMat;

        // Fourrure d'Hati et calque des runes (alpha différencié à travers la fourrure).
        private static Texture2D _fur, _runes;
        // Sköll et Mánagarmr : leurs fourrures, passées par FurTexture(kind), et le calque des braises.
        private static Texture2D _skollFur, _manaFur, _embers;
        /// <summary>
        /// Both overlay materials are created with a colour whose alpha is 0, so with
        /// Sprites/Default they draw nothing until that alpha is changed; Result.RuneIndex and
        /// EmberIndex record which material slot holds them.
        /// </summary>
        private static Material _runeMat, _emberMat;
        // Matière basique d'os et de métal pour les pièces greffées : pas de nouveaux UV à prévoir.
        private static Material _boneMat, _collarMat;

        /// <summary>
        /// Returns null when the Sprites/Default shader is not found; nothing is cached in that
        /// case, so the next call tries again.
        /// </summary>
        internal static Material EyeMaterial()
        {
            if (_eyeMat) return _eyeMat;
            Shader sh = Shader.Find("Sprites/Default");
            if (!sh) return null;
            // Queue 3000 is Unity's transparent queue, so the glow draws after the opaque fur.
            _eyeMat = new Material(sh) { name = "Hati_EyeGlow", color = new Color(1f, 0.12f, 0.05f), renderQueue = 3000 };
            return _eyeMat;
        }

        /// <summary>
        /// Clones the live eye material so shader and render queue match, changing only the colour
        /// to a dark red; null whenever the live material cannot be made.
        /// </summary>
        private static Material DeadEyeMaterial()
        {
            if (_deadEyeMat) return _deadEyeMat;
            Material live = EyeMaterial();
            if (!live) return null;
            _deadEyeMat = new Material(live) { name = "Hati_EyeDead", color = new Color(0.28f, 0.03f, 0.02f) };
            return _deadEyeMat;
        }

        /// <summary>
        /// The rune texture is loaded once; if the resource is missing or undecodable, this returns
        /// null and retries the load on every later call.
        /// </summary>
        internal static Material RuneMaterial()
        {
            if (_runeMat) return _runeMat;
            if (!_runes) _runes = Embedded("Hati.hati_runes.png");
            Shader sh = Shader.Find("Sprites/Default");
            if (!_runes || !sh) return null;
            _runeMat = new Material(sh)
            {
                name = "Hati_Runes", mainTexture = _runes,
                color = new Color(1f, 1f, 1f, 0f),
                renderQueue = 3001,                      // après la peau
            };
            return _runeMat;
        }

        internal static Material EmberMaterial()
        {
            // Queue 3002 puts embers after runes (3001) and eye glow (3000), so where both
            // overlays cover the same body the embers draw on top.
            if (_emberMat) return _emberMat;
            if (!_embers) _embers = Embedded("Hati.skoll_embers.png");
            Shader sh = Shader.Find("Sprites/Default");
            if (!_embers || !sh) return null;
            _emberMat = new Material(sh)
            {
                name = "Hati_Embers", mainTexture = _embers,
                color = new Color(1f, 1f, 1f, 0f),
                renderQueue = 3002,
            };
            return _emberMat;
        }

        /// <summary>
        /// The clone keeps the shader and settings of the first material passed in, swaps the
        /// texture for plain white and tints whichever colour property exists. Once cached, later
        /// calls ignore their argument.
        /// </summary>
        private static Material BoneMaterial(Material like)
        {
            if (_boneMat) return _boneMat;
            if (!like) return null;
            _boneMat = new Material(like) { name = "Hati_Bone", mainTexture = Texture2D.whiteTexture };
            foreach (string p in new[] { "_Color", "_MainColor", "_BaseColor" })
                if (_boneMat.HasProperty(p)) _boneMat.SetColor(p, new Color(0.78f, 0.71f, 0.58f));
            return _boneMat;
        }

        /// <summary>
        /// Same scheme as BoneMaterial with a dark iron tint, cloned from the material passed on
        /// the first call.
        /// </summary>
        private static Material CollarMaterial(Material like)
        {
            if (_collarMat) return _collarMat;
            if (!like) return null;
            _collarMat = new Material(like) { name = "Hati_Iron", mainTexture = Texture2D.whiteTexture };
            foreach (string p in new[] { "_Color", "_MainColor", "_BaseColor" })
                if (_collarMat.HasProperty(p)) _collarMat.SetColor(p, new Color(0.15f, 0.15f, 0.18f));
            return _collarMat;
        }

        // Par morph d'Hati, une texture de fourrure propre : 1 = Sköll, 2 = Mánagarmr, sinon Hati.
        internal static Texture2D FurTexture(int kind)
        {
            // Any value other than the Skoll and Mana kinds, including unknown numbers, falls
            // through to Hati's fur; each texture is loaded at most once after a successful read.
            switch (kind)
            {
                case (int)WolfKind.Skoll:
                    if (!_skollFur) _skollFur = Embedded("Hati.skoll_fur.png");
                    return _skollFur;
                case (int)WolfKind.Mana:
                    if (!_manaFur) _manaFur = Embedded("Hati.mana_fur.png");
                    return _manaFur;
                default:
                    return FurTexture();
            }
        }

        // Fourrure d'Hati.
        internal static Texture2D FurTexture()
        {
            // A failed load leaves the field null, so the read is attempted again on the next
            // call.
            if (!_fur) _fur = Embedded("Hati.hati_fur.png");
            return _fur;
        }

        /// <summary>Lit un PNG livré dans la DLL.</summary>
        internal static Texture2D Embedded(string name, bool linear = false)
        {
            // Reads the whole manifest resource into memory and decodes it as an image; a missing
            // resource, undecodable data or any exception yields a warning and null rather than a
            // throw.
            try
            {
                using (Stream st = typeof(HatiSkin).Assembly.GetManifestResourceStream(name))
                {
                    if (st == null)
                    {
                        Log.Warn("Texture introuvable dans la DLL : " + name);
                        return null;
                    }
                    byte[] raw = new byte[st.Length];
                    int off = 0;
                    // Stream.Read may return fewer bytes than asked, so reading loops until the
                    // buffer is full; if the stream ends early, the unread tail stays zero.
                    while (off < raw.Length)
                    {
                        int lu = st.Read(raw, off, raw.Length - off);
                        if (lu <= 0) break;
                        off += lu;
                    }
                    // The 2×2 size is a placeholder that LoadImage replaces with the image's real
                    // size; the mip chain is enabled, and `linear` chooses linear rather than sRGB
                    // sampling. Clamp stops the edges from wrapping into each other.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
                    {
                        name = name,
                        wrapMode = TextureWrapMode.Clamp,
                        anisoLevel = 4
                    };
                    // The `true` argument marks the texture non-readable after upload, so its
                    // pixels cannot be read back from script later.
                    if (!ImageConversion.LoadImage(tex, raw, true))
                    {
                        Log.Warn("Texture illisible : " + name);
                        return null;
                    }
                    return tex;
                }
            }
            catch (Exception e) { Log.Warn("Texture " + name + " : " + e.GetBaseException().Message); return null; }
        }

        /// <summary>
        /// Une teinte par défaut = un maillage. Sköll et Mánagarmr reçoivent la même peau,
        /// avec leur silhouette à elles, pour que l'on ne les confonde pas à distance.
        /// </summary>
        internal static Result Build(GameObject prefab, SkinnedMeshRenderer smr, bool shadow,
                                     Material iron, Material fur, int kind = (int)WolfKind.Hati)
        {
            // Every early return gives null and leaves the renderer untouched, so the caller keeps
            // the wolf's plain mesh.
            Mesh src = smr ? smr.sharedMesh : null;
            if (!src) { Log.Info("Peau : pas de maillage."); return null; }
            // Vertex, weight and UV arrays can only be read from a mesh flagged readable.
            if (!src.isReadable)
            {
                // Le maillage a été compacté à la construction du groupe : on garde l'ancienne
                // méthode plutôt que rien.
                Log.Info("Peau : maillage du loup illisible, ancienne méthode.");
                return null;
            }

            Transform[] bones = smr.bones;
            Matrix4x4[] bp = src.bindposes;
            Vector3[] v = src.vertices;
            int n = v.Length;
            BoneWeight[] weights = src.boneWeights;
            // The mesh's weights must cover every vertex, and bindposes must pair one-to-one with
            // the renderer's bones; otherwise bone indices in the copied weights would point at
            // the wrong transforms.
            if (n == 0 || weights.Length != n || bp.Length != bones.Length)
            {
                Log.Info("Peau : poids ou os incohérents, ancienne méthode.");
                return null;
            }
            // Missing normals are recomputed on a temporary copy, so the shared source mesh is
            // never modified.
            Vector3[] normals = src.normals;
            if (normals == null || normals.Length != n)
            {
                Mesh copy = UnityEngine.Object.Instantiate(src);
                copy.RecalculateNormals();
                normals = copy.normals;
                UnityEngine.Object.DestroyImmediate(copy);
            }

            // Axes du loup (repère du maillage) : haut, avant, droite.
            Vector3 up = smr.transform.InverseTransformDirection(prefab.transform.up).normalized;
            Vector3 forward = smr.transform.InverseTransformDirection(prefab.transform.forward).normalized;
            Vector3 right = smr.transform.InverseTransformDirection(prefab.transform.right).normalized;

            float minU = float.MaxValue, maxU = float.MinValue;
            float minF = float.MaxValue, maxF = float.MinValue;
            float minR = float.MaxValue, maxR = float.MinValue;
            // Projects every vertex on the three axes to get the body's extents. For example, up
            // values from 0.1 to 1.3 give hm = 1.2, and hm then scales almost every size below.
            for (int i = 0; i < n; i++)
            {
                float u = Vector3.Dot(v[i], up), f = Vector3.Dot(v[i], forward), rr = Vector3.Dot(v[i], right);
                minU = Mathf.Min(minU, u); maxU = Mathf.Max(maxU, u);
                minF = Mathf.Min(minF, f); maxF = Mathf.Max(maxF, f);
                minR = Mathf.Min(minR, rr); maxR = Mathf.Max(maxR, rr);
            }
            float hm = maxU - minU;                       // hauteur du loup
            float lenX = maxF - minF, width = maxR - minR;
            // Midpoint of the right-axis extent. Spikes are kept near it, and an eye's side is
            // judged against it.
            float sideX = (minR + maxR) * 0.5f;           // axe central du corps

            Result r = new Result { Original = src, Kind = kind };
            // Fixed seeds make repeated builds of the same mesh produce identical spikes and mane.
            // Every Rand call consumes the sequence, so changing the order or number of draws
            // changes all later values.
            System.Random rng = new System.Random(shadow ? 23 : 11);

            // Sommets greffés (os + poids copiés).
            List<Vector3> xV = new List<Vector3>(), xN = new List<Vector3>();
            List<Vector2> xUV = new List<Vector2>();
            List<BoneWeight> xW = new List<BoneWeight>();

            List<int> trisSpike = new List<int>();   // échardes dorsales (matière fer)
            List<int> trisTuft = new List<int>();    // mèches de crinière (fourrure)
            List<int> trisEye = new List<int>();     // chevrons des yeux
            List<int> trisBone = new List<int>();    // matière osseuse (dents, griffes)
            List<int> trisCollar = new List<int>();  // matière métallique (fer, cornes, plaques)
            List<int> trisRune = new List<int>(), trisEmber = new List<int>();
            // These counters only feed the summary log line.
            int hornTris = 0, plateTris = 0, pauldronTris = 0, tailSpikes = 0;
            List<Vector2> uv0 = new List<Vector2>();
            src.GetUVs(0, uv0);
            // UVs count only when there is one per vertex; otherwise grafted parts get zero UVs
            // and the rune/ember layers are skipped.
            bool hasUV = uv0.Count == n;
            // The work copy keeps the source mesh unchanged; all placement below reads newVerts,
            // so parts sit on the inflated surface.
            Vector3[] newVerts = (Vector3[])v.Clone();

            if (!shadow)
            {
                // Missing bones give -1, and BoneWeightOn returns 0 for -1, so an absent bone
                // simply drops out of every weighted test.
                int iNeck = IndexOf("Neck"), iSpine2 = IndexOf("Spine2");
                int iClavL = IndexOf("L Clavicle"), iClavR = IndexOf("R Clavicle"), iHead = IndexOf("Head");

                // Collerette : le cou et le haut des épaules gonflent le long de la normale, la tête non.
                for (int i = 0; i < n; i++)
                {
                    // Worked cases: a vertex fully on Neck gives t = 1, so it moves out by
                    // 0.045·hm; fully on Spine2 gives 0.7; any vertex with Head weight 0.5 or more
                    // gets factor 0 and stays put; Head weight 0.25 halves t.
                    float t = Mathf.Clamp01(BoneWeightOn(i, iNeck) + 0.7f * BoneWeightOn(i, iSpine2) + BoneWeightOn(i, iClavL) + BoneWeightOn(i, iClavR))
                              * (1f - Mathf.Clamp01(BoneWeightOn(i, iHead) * 2f));
                    // Normals are not recalculated after the push, so lighting keeps the original
                    // normals.
                    if (t > 0f) newVerts[i] += normals[i] * (hm * 0.045f * t);
                }

                // Échardes dorsales : dix tranches du bassin à la nuque, sur le point le plus haut de l'échine.
                int iPelvis = IndexOf("Pelvis");
                // Without Pelvis or Neck bones, the span falls back to the middle 40% of the body
                // length.
                float fBack = iPelvis >= 0 ? Vector3.Dot(BoneBindWS(iPelvis), forward) : minF + lenX * 0.3f;
                float fFront = iNeck >= 0 ? Vector3.Dot(BoneBindWS(iNeck), forward) : maxF - lenX * 0.3f;
                // Each slice accepts vertices within lenX/28 of its centre; for lenX = 1.4 that is
                // ±0.05.
                float band = lenX / 28f;
                for (int s = 0; s < 10; s++)
                {
                    float f = Mathf.Lerp(fBack, fFront, (s + 0.5f) / 10f);
                    int best = -1;
                    float bestU = float.MinValue;
                    for (int i = 0; i < n; i++)
                    {
                        // Candidates must lie inside the slice and within 10% of the body width of
                        // the midline; the highest one becomes the spike root.
                        if (Mathf.Abs(Vector3.Dot(newVerts[i], forward) - f) > band) continue;
                        if (Mathf.Abs(Vector3.Dot(newVerts[i], right) - sideX) > width * 0.1f) continue;
                        float u = Vector3.Dot(newVerts[i], up);
                        if (u > bestU) { bestU = u; best = i; }
                    }
                    // A slice with no candidate gets no spike, so fewer than ten slices may be
                    // used.
                    if (best < 0) continue;
                    // Scale grows from 0.55 at the pelvis slice (s = 0) to 1 at the neck slice (s
                    // = 9).
                    float scale = Mathf.Lerp(0.55f, 1f, s / 9f);
                    // Slices 1, 4 and 7 get a pair, so at most 13 spikes: ten slices plus three
                    // extra.
                    int count = s % 3 == 1 ? 2 : 1;
                    for (int k = 0; k < count; k++)
                    {
                        // The root sinks 3% of hm inward along the normal so no gap shows at the
                        // base. Pairs sit ±5% of width apart; a single spike gets a random ±2%
                        // offset.
                        Vector3 basePos = newVerts[best] - normals[best] * hm * 0.03f
                                        + right * (count == 2 ? (k == 0 ? -1f : 1f) * width * 0.05f : Rand(-0.02f, 0.02f) * width);
                        Vector3 dir = up + -forward * Rand(0.45f, 0.85f) + right * Rand(-0.25f, 0.25f);
                        // Spikes are 30–48% of hm long times scale, 2.6–4% of hm wide and
                        // three-sided. They copy the chosen vertex's weights, so they bend exactly
                        // as that patch of skin does.
                        AddSpike(trisSpike, basePos, dir, hm * Rand(0.3f, 0.48f) * scale, hm * Rand(0.026f, 0.04f), 3,
                                 hasUV ? uv0[best] : Vector2.zero, weights[best]);
                        r.Spikes++;
                    }
                }

                // Crinière : mèches espacées sur le dessus du cou, tirées au hasard, vingt-six au plus.
                List<int> mane = new List<int>();
                float neckU = iNeck >= 0 ? Vector3.Dot(BoneBindWS(iNeck), up) : maxU - hm * 0.3f;
                for (int i = 0; i < n; i++)
                {
                    // A mane root needs Neck weight plus half its Spine2 weight of at least 0.5,
                    // must lie no lower than 5% of hm under the neck height, and must carry under
                    // 0.3 Head weight.
                    if (BoneWeightOn(i, iNeck) + 0.5f * BoneWeightOn(i, iSpine2) >= 0.5f
                        && Vector3.Dot(newVerts[i], up) > neckU - hm * 0.05f
                        && BoneWeightOn(i, iHead) < 0.3f)
                        mane.Add(i);
                }
                List<Vector3> placed = new List<Vector3>();
                float spacing = hm * 0.06f;
                // Sorting by random keys shuffles the candidates reproducibly under the fixed
                // seed.
                foreach (int i in mane.OrderBy(x => rng.Next()))
                {
                    if (placed.Count >= 26) break;
                    // A candidate closer than 6% of hm to any tuft already placed is skipped,
                    // which spreads the tufts out.
                    if (placed.Any(p => (p - newVerts[i]).sqrMagnitude < spacing * spacing)) continue;
                    placed.Add(newVerts[i]);
                    Vector3 nrm = normals[i];
                    // Upward-facing normals give longer tufts: the length factor runs from 0.6 for
                    // sideways normals to 1 for straight up.
                    float lift = Mathf.Clamp01(Vector3.Dot(nrm, up));
                    Vector3 dir = nrm * 0.55f + -forward * 0.8f + up * 0.25f;
                    // Tufts start slightly inside the skin, lean backward along the neck, and use
                    // four sides with the vertex's own UV, so the fur texture colours them.
                    AddSpike(trisTuft, newVerts[i] - nrm * hm * 0.015f, dir, hm * Rand(0.16f, 0.3f) * (0.6f + 0.4f * lift),
                             hm * Rand(0.03f, 0.05f), 4, hasUV ? uv0[i] : Vector2.zero, weights[i]);
                    r.Tufts++;
                }
            }

            // Boss parts are never built for the shadow variant. A thrown exception is logged and
            // Boss stays false, but anything BossParts had already appended stays in the mesh.
            if (!shadow && Cfg.BossSkin.Value)
            {
                try
                {
                    BossParts();
                    r.Boss = true;
                }
                catch (Exception e) { Log.Warn("Peau : pièces du boss impossibles (" + e.GetBaseException().Message + ")."); }
            }

            // Yeux : remplacés par des chevrons incandescents aux os des yeux.
            HashSet<int> eyeVerts = new HashSet<int>();
            foreach ((string bn, bool left) in new[] { ("Eye L", true), ("Eye R", false) })
            {
                int bi = IndexOf(bn);
                if (bi < 0) continue;
                List<int> eyeV = new List<int>();
                // An eye vertex is any vertex with at least half its weight on the eye bone.
                for (int i = 0; i < n; i++) if (BoneWeightOn(i, bi) >= 0.5f) eyeV.Add(i);
                Vector3 eyeC = BoneBindWS(bi);
                float eyeSize = hm * 0.02f;
                // With fewer than three such vertices, the chevron sits at the bone's bind
                // position with a default size of 2% of hm. No eye vertices are recorded, so the
                // original eye triangles keep their own material.
                if (eyeV.Count >= 3)
                {
                    eyeC = Vector3.zero; foreach (int ei in eyeV) eyeC += newVerts[ei]; eyeC /= eyeV.Count;
                    // Eye size is the farthest eye vertex from the centroid, but never less than
                    // 0.8% of hm.
                    eyeSize = Mathf.Max(hm * 0.008f, eyeV.Max(ei => (newVerts[ei] - eyeC).magnitude));
                    foreach (int ei in eyeV) eyeVerts.Add(ei);
                }
                // Les chevrons regardent vers l'avant, un peu vers le côté de leur œil.
                float eyeYaw = Mathf.Sign(Vector3.Dot(eyeC, right) - sideX);
                Vector3 outward = (forward + right * eyeYaw * 0.7f).normalized;
                Vector3 tip = eyeC + outward * eyeSize * 0.85f;
                // Chevrons hang fully on the eye bone, so they follow the eyes rigidly.
                BoneWeight bw0 = new BoneWeight { boneIndex0 = bi, weight0 = 1f };
                float len = eyeSize * 0.6f;
                Vector3 perpH = Vector3.Cross(outward, up).normalized;
                Vector3 perpV = Vector3.Cross(outward, perpH).normalized;
                Vector3 chevFront = tip + outward * len * 0.5f, chevBack = tip - outward * len * 0.5f;
                Vector3[] chevCorners = new[] { tip + perpH * len, tip + perpV * len, tip - perpH * len, tip - perpV * len };
                // The four corners form a diamond around the tip. Each edge gets one triangle to a
                // front apex and one to a back apex: eight triangles, a double pyramid with 24
                // unshared vertices.
                for (int k = 0; k < 4; k++)
                {
                    AddTri(trisEye, chevCorners[k], chevCorners[(k + 1) % 4], chevFront, Vector2.zero, bw0);    // demi-chevron avant
                    AddTri(trisEye, chevCorners[(k + 1) % 4], chevCorners[k], chevBack, Vector2.zero, bw0);  // demi-chevron arrière
                }
                // The bindpose maps mesh space to the bone's local frame, so
                // bones[bi].TransformPoint(eyeLocal) gives the tip's current world position.
                Vector3 eyeLocal = bp[bi].MultiplyPoint3x4(tip);
                if (left) { r.EyeBoneL = bones[bi]; r.EyeLocalL = eyeLocal; }
                else { r.EyeBoneR = bones[bi]; r.EyeLocalR = eyeLocal; }
            }

            // Maillage du loup corrigé + pièces greffées.
            int vertexTotal = n + xV.Count;
            Mesh mesh = new Mesh { name = shadow ? "HatiSkin_Skuggi" : "HatiSkin" };
            // Above 65000 vertices, 16-bit indices (max 65535) are not enough, so 32-bit indices
            // are used.
            if (vertexTotal > 65000) mesh.indexFormat = IndexFormat.UInt32;
            // Original vertices come first so every original triangle index stays valid; grafted
            // vertices follow at n and up.
            var allV = new List<Vector3>(newVerts); allV.AddRange(xV);
            var allN = new List<Vector3>(normals); allN.AddRange(xN);
            mesh.SetVertices(allV);
            mesh.SetNormals(allN);
            // Only UV channels with exactly n entries are copied. Channel 0 receives the grafted
            // UVs; other channels are padded with zeros to keep lengths equal.
            for (int ch = 0; ch < 4; ch++)
            {
                var uvs = new List<Vector2>();
                src.GetUVs(ch, uvs);
                if (uvs.Count != n) continue;
                if (ch == 0) uvs.AddRange(xUV); else uvs.AddRange(Enumerable.Repeat(Vector2.zero, xV.Count));
                mesh.SetUVs(ch, uvs);
            }
            Vector4[] tans = src.tangents;
            if (tans != null && tans.Length == n)
            { var tl = new List<Vector4>(tans); tl.AddRange(Enumerable.Repeat(new Vector4(1f, 0f, 0f, 1f), xV.Count)); mesh.SetTangents(tl); }
            Color32[] cols = src.colors32;
            if (cols != null && cols.Length == n)
            { var cl = new List<Color32>(cols); cl.AddRange(Enumerable.Repeat(new Color32(255, 255, 255, 255), xV.Count)); mesh.SetColors(cl); }
            BoneWeight[] allW = new BoneWeight[vertexTotal];
            Array.Copy(weights, allW, n);
            for (int i = 0; i < xW.Count; i++) allW[n + i] = xW[i];
            mesh.boneWeights = allW;
            // Bindposes are reused unchanged, so the renderer's existing bones array still matches
            // every bone index.
            mesh.bindposes = bp;

            // Sous-maillages : d'abord ceux du loup, sans les triangles des yeux, mis de côté.
            var submeshes = new List<List<int>>();
            var eyeSub = new List<int>();
            for (int s = 0; s < src.subMeshCount; s++)
            {
                int[] t = src.GetTriangles(s);
                List<int> keep = new List<int>(t.Length);
                for (int i = 0; i < t.Length; i += 3)
                {
                    // A triangle moves to the eye submesh only when all three corners are eye
                    // vertices; mixed triangles keep the body material.
                    bool onEye = eyeVerts.Contains(t[i]) && eyeVerts.Contains(t[i + 1]) && eyeVerts.Contains(t[i + 2]);
                    var into = onEye ? eyeSub : keep;
                    into.Add(t[i]); into.Add(t[i + 1]); into.Add(t[i + 2]);
                }
                submeshes.Add(keep);
            }
            // Puis les pièces greffées, chacune devant sa matière.
            var extras = new List<Material>();
            // Extras are added only when they have triangles, so material slots shift with what
            // was built.
            if (trisSpike.Count > 0) { submeshes.Add(trisSpike); extras.Add(iron); }
            if (trisTuft.Count > 0) { submeshes.Add(trisTuft); extras.Add(fur); }
            if (trisBone.Count > 0) { submeshes.Add(trisBone); extras.Add(BoneMaterial(fur)); }
            if (trisCollar.Count > 0) { submeshes.Add(trisCollar); extras.Add(CollarMaterial(iron)); }
            int runeIdx = -1, emberIdx = -1;
            // When the overlay material cannot be made, its triangles go into no submesh; their
            // vertices stay in the mesh but are never drawn.
            if (trisRune.Count > 0 && RuneMaterial())
            {
                runeIdx = submeshes.Count;
                submeshes.Add(trisRune);
                extras.Add(RuneMaterial());
            }
            if (trisEmber.Count > 0 && EmberMaterial())
            {
                emberIdx = submeshes.Count;
                submeshes.Add(trisEmber);
                extras.Add(EmberMaterial());
            }

            // Yeux d'origine et chevrons : un seul sous-maillage, sous la matière incandescente.
            eyeSub.AddRange(trisEye);
            // The eye submesh is always added, even if empty, so it is always the last slot.
            submeshes.Add(eyeSub);
            mesh.subMeshCount = submeshes.Count;
            // Bounds are not computed per submesh here because RecalculateBounds runs once
            // afterwards.
            for (int s = 0; s < submeshes.Count; s++) mesh.SetTriangles(submeshes[s], s, false);

            // Blend shapes du loup, agrandies aux sommets ajoutés (absents des pièces greffées).
            for (int bsi = 0; bsi < src.blendShapeCount; bsi++)
            {
                string bsName = src.GetBlendShapeName(bsi);
                for (int f = 0; f < src.GetBlendShapeFrameCount(bsi); f++)
                {
                    Vector3[] dv = new Vector3[n], dn = new Vector3[n], dt = new Vector3[n];
                    src.GetBlendShapeFrameVertices(bsi, f, dv, dn, dt);
                    // Array.Resize pads the new slots with zero vectors, so blend shapes never
                    // move grafted vertices; the original vertices keep their deltas even where
                    // inflated.
                    Array.Resize(ref dv, vertexTotal); Array.Resize(ref dn, vertexTotal); Array.Resize(ref dt, vertexTotal);
                    mesh.AddBlendShapeFrame(bsName, src.GetBlendShapeFrameWeight(bsi, f), dv, dn, dt);
                }
            }
            mesh.RecalculateBounds();
            r.Skin = mesh;
            r.Extras = extras.ToArray();

            List<Material> mats = new List<Material>(smr.sharedMaterials);
            while (mats.Count < src.subMeshCount) mats.Add(mats.Count > 0 ? mats[0] : null);
            mats = mats.Take(src.subMeshCount).ToList();
            mats.AddRange(extras);
            mats.Add(EyeMaterial());
            r.EyeIndex = mats.Count - 1;
            // runeIdx and emberIdx were taken as submesh counts at insertion, and since both lists
            // are aligned they are also material indices.
            if (runeIdx >= 0) r.RuneIndex = runeIdx;
            if (emberIdx >= 0) r.EmberIndex = emberIdx;

            // The original bounds are read before the mesh swap and used as the starting box for
            // the new ones.
            Bounds vanillaBounds = smr.localBounds;
            smr.sharedMesh = mesh;
            smr.sharedMaterials = mats.ToArray();
            // Boîte de culling : d'après le maillage greffé, ramenée au repère de l'os racine.
            smr.localBounds = CullBounds(smr, mesh, vanillaBounds);

            string tag = shadow ? " (ombre)" : (kind == (int)WolfKind.Skoll ? " de Sköll" : (kind == (int)WolfKind.Mana ? " de Mánagarmr" : " de Hati"));
            Log.Info($"Peau{tag} : {r.Spikes} échardes, {r.Tufts} mèches, crocs/griffes {trisBone.Count / 3} tri., fer {trisCollar.Count / 3} tri. (cornes {hornTris}, plaque {plateTris}, épaulières {pauldronTris}, pointes de queue {tailSpikes}), " +
                     $"runes {(runeIdx >= 0 ? "oui" : "non")}, braises {(emberIdx >= 0 ? "oui" : "non")}, yeux sur {eyeVerts.Count} sommets, " +
                     $"{n} + {xV.Count} sommets, {submeshes.Count} sous-maillages, liés aux os du loup.");
            return r;

            int IndexOf(string name)
            {
                // The first bone whose name matches exactly wins; null entries are skipped; -1
                // when none matches.
                for (int b = 0; b < bones.Length; b++) if (bones[b] && bones[b].name == name) return b;
                return -1;
            }

            // Sums every slot that names the bone, so duplicate slots add up; -1 gives 0.
            float BoneWeightOn(int vi, int bone)
            {
                if (bone < 0) return 0f;
                BoneWeight w = weights[vi];
                float wt = 0f;
                if (w.boneIndex0 == bone) wt += w.weight0;
                if (w.boneIndex1 == bone) wt += w.weight1;
                if (w.boneIndex2 == bone) wt += w.weight2;
                if (w.boneIndex3 == bone) wt += w.weight3;
                return wt;
            }

            // Position de l'os en pose de liaison, dans le repère du maillage.
            Vector3 BoneBindWS(int bone)
            {
                // The inverse bindpose maps the bone's local origin back to mesh space, giving the
                // bone's bind-time position there; -1 yields the origin.
                if (bone < 0) return Vector3.zero;
                return bp[bone].inverse.MultiplyPoint3x4(Vector3.zero);
            }

            float Rand(float lo, float hi)
            {
                // Uniform value in [lo, hi), drawn from the shared seeded generator.
                return lo + (float)rng.NextDouble() * (hi - lo);
            }

            void AddTri(List<int> list, Vector3 p1, Vector3 p2, Vector3 p3, Vector2 uv, BoneWeight bw)
            {
                // The flat normal follows the winding order. Each triangle gets three vertices of
                // its own, so grafted parts shade faceted.
                Vector3 nrm = Vector3.Cross(p2 - p1, p3 - p1).normalized;
                int b = n + xV.Count;
                xV.Add(p1); xV.Add(p2); xV.Add(p3);
                xN.Add(nrm); xN.Add(nrm); xN.Add(nrm);
                xUV.Add(uv); xUV.Add(uv); xUV.Add(uv);
                xW.Add(bw); xW.Add(bw); xW.Add(bw);
                list.Add(b); list.Add(b + 1); list.Add(b + 2);
            }

            // Cône aplati à double face, lié aux poids d'un sommet du loup.
            void AddSpike(List<int> list, Vector3 basePos, Vector3 dir, float len, float w, int sides, Vector2 uv, BoneWeight bw)
            {
                // Builds an elliptical ring around the base (the second axis squashed to 0.6 of
                // the width) and joins each edge to the tip.
                dir = dir.normalized;
                // Uses right instead of up when dir is within about 25° of up, so the cross
                // product does not collapse.
                Vector3 u = Mathf.Abs(Vector3.Dot(dir, up)) < 0.9f ? up : right;
                Vector3 s = Vector3.Cross(dir, u).normalized;
                Vector3 t = Vector3.Cross(dir, s).normalized;
                Vector3 tip = basePos + dir * len;
                Vector3[] ring = new Vector3[sides];
                for (int i = 0; i < sides; i++)
                {
                    float a = i * Mathf.PI * 2f / sides;
                    ring[i] = basePos + s * Mathf.Cos(a) * w + t * Mathf.Sin(a) * w * 0.6f;
                }
                for (int i = 0; i < sides; i++)
                {
                    // Both windings are emitted so the thin spike shows from either side. With
                    // three sides that is six triangles and 18 vertices.
                    AddTri(list, ring[i], tip, ring[(i + 1) % sides], uv, bw);
                    AddTri(list, ring[i], ring[(i + 1) % sides], tip, uv, bw);
                }
            }

            // Os le plus lourd d'un sommet.
            int BoneOf(int vi)
            {
                // Heaviest bone of the four slots; on a tie the earlier slot wins.
                BoneWeight w = weights[vi];
                int best = w.boneIndex0;
                float bestW = w.weight0;
                if (w.weight1 > bestW) { best = w.boneIndex1; bestW = w.weight1; }
                if (w.weight2 > bestW) { best = w.boneIndex2; bestW = w.weight2; }
                if (w.weight3 > bestW) best = w.boneIndex3;
                return best;
            }

            // An empty string when the bone transform is missing, so name tests simply fail.
            string BoneName(int vi) { Transform t = bones[BoneOf(vi)]; return t ? t.name : ""; }

            // Calque posé sur tout le premier sous-maillage, décollé le long de la normale, UV d'origine.
            void AddUvCap(List<int> list, float off)
            {
                // Adds one new vertex per distinct vertex of submesh 0, shared through the map,
                // and copies that submesh's triangles in the same order. It offsets along the
                // normal by off·hm; for 0.003 with hm = 1.2 that is 3.6 mm. The UVs are indexed by
                // vertex, so callers must check hasUV first.
                Dictionary<int, int> map = new Dictionary<int, int>();
                foreach (int vi in src.GetTriangles(0))
                {
                    if (!map.TryGetValue(vi, out int m))
                    {
                        m = n + xV.Count;
                        xV.Add(newVerts[vi] + normals[vi] * (hm * off));
                        xN.Add(normals[vi]);
                        xUV.Add(uv0[vi]);
                        xW.Add(weights[vi]);
                        map[vi] = m;
                    }
                    list.Add(m);
                }
            }

            void BossParts()
            {
                // Les pièces sont placées dans le repère du parent de l'Animator, puis ramenées
                // en pose de liaison sur leur os.
                Transform root = null;
                // Inactive children are searched too; the Animator's parent gives the frame in
                // which all hard-coded positions below are expressed.
                Animator an = prefab.GetComponentInChildren<Animator>(true);
                if (an) root = an.transform.parent;
                // Thrown before anything is appended; Build catches it and skips every boss part.
                if (!root) throw new Exception("repère du loup introuvable");
                Matrix4x4 rootW = root.worldToLocalMatrix;
                Matrix4x4[] sk = new Matrix4x4[bones.Length], skInv = new Matrix4x4[bones.Length];
                for (int b = 0; b < bones.Length; b++)
                {
                    // sk[b] maps a bind-pose mesh point to the root frame under the prefab's
                    // current pose (bindpose, then bone to world, then world to root); a missing
                    // bone uses identity.
                    sk[b] = (bones[b] ? rootW * bones[b].localToWorldMatrix * bp[b] : Matrix4x4.identity);
                    skInv[b] = sk[b].inverse;
                }
                Vector3[] dispPos = new Vector3[n];
                // Linear blend skinning of every vertex into the root frame, so region tests below
                // compare the posed wolf against fixed coordinates.
                for (int i = 0; i < n; i++)
                {
                    BoneWeight w = weights[i]; Vector3 v0 = newVerts[i];
                    dispPos[i] = sk[w.boneIndex0].MultiplyPoint3x4(v0) * w.weight0 + sk[w.boneIndex1].MultiplyPoint3x4(v0) * w.weight1
                               + sk[w.boneIndex2].MultiplyPoint3x4(v0) * w.weight2 + sk[w.boneIndex3].MultiplyPoint3x4(v0) * w.weight3;
                }
                int iHead = IndexOf("Head"), iJaw = IndexOf("Jaw"), iNeck = IndexOf("Neck");

                // All boss parts use a zero UV, so they take only the flat colour of their
                // material.
                Vector2 uv00 = Vector2.zero;

                // 1) Crocs : deux rangs à la mâchoire supérieure, un à la mâchoire inférieure.
                if (iHead >= 0)
                {
                    // Per side, two upper fangs on Head and a smaller lower one on Jaw, if a Jaw
                    // bone exists. The main fang is 0.085 long, 0.016 in radius, six-sided and
                    // three segments long, with a slight forward bend.
                    foreach (float side in new float[] { -1f, 1f })
                    {
                        AddCone(trisBone, new Vector3(side * 0.042f, 1.012f, 1.118f), new Vector3(0f, -1f, 0.22f),
                                0.085f, 0.016f, iHead, 6, 0.7f, new Vector3(0f, 0f, 0.05f), 3, uv00);
                        AddCone(trisBone, new Vector3(side * 0.064f, 1.01f, 1.07f), new Vector3(0f, -1f, 0.1f),
                                0.045f, 0.011f, iHead, 5, 0.7f, Vector3.zero, 2, uv00);
                        if (iJaw >= 0)
                            AddCone(trisBone, new Vector3(side * 0.036f, 0.985f, 1.095f), new Vector3(0f, 1f, 0.25f),
                                    0.04f, 0.01f, iJaw, 5, 0.7f, Vector3.zero, 2, uv00);
                    }
                }

                // 2) Griffes : quatre pointes recourbées vers l'avant sous chaque patte.
                string[] paws = new string[] { "L Hand", "R Hand", "L Foot", "R Foot" };
                float[] pawX = new float[] { -0.222f, 0.222f, -0.22f, 0.22f };
                float[] pawZ = new float[] { 0.43f, 0.43f, -0.455f, -0.455f };
                bool[] isHand = new bool[] { true, true, false, false };
                // Each paw bone found gets four claws, 0.02 and 0.06 either side of its centre.
                // Front claws are 0.055 long and hind ones 0.045, all bent downward; missing paw
                // bones are skipped.
                for (int pw = 0; pw < paws.Length; pw++)
                {
                    int idx = IndexOf(paws[pw]);
                    if (idx < 0) continue;
                    foreach (float side in new float[] { -0.06f, -0.02f, 0.02f, 0.06f })
                        AddCone(trisBone, new Vector3(pawX[pw] + side, 0.035f, pawZ[pw] - 0.01f), new Vector3(side * 1.2f, -0.45f, 1f),
                                isHand[pw] ? 0.055f : 0.045f, 0.011f, idx, 5, 0.7f, new Vector3(0f, -0.9f, 0f), 3, uv00);
                }
                // 2b) Collier : anneau autour du cou, pointes tous les quatre segments et pendentif de mailles.
                if (iNeck >= 0)
                {
                    // Étendue du cou prise sur les sommets de la tranche z = 0,6 liés au cou, aux
                    // clavicules, à l'échine haute ou à la tête.
                    float neckLo = float.MaxValue, neckHi = float.MinValue;
                    float neckWid = 0f;
                    for (int i = 0; i < n; i++)
                    {
                        // Only vertices within 0.06 of the z = 0.6 slice count, and only if their
                        // heaviest bone is one of the five named.
                        if (Mathf.Abs(dispPos[i].z - 0.6f) > 0.06f) continue;
                        string bn = bones[BoneOf(i)] ? bones[BoneOf(i)].name : "";
                        if (bn == "Neck" || bn == "Spine2" || bn == "L Clavicle" || bn == "R Clavicle" || bn == "Head")
                        {
                            neckLo = Mathf.Min(neckLo, dispPos[i].y);
                            neckHi = Mathf.Max(neckHi, dispPos[i].y);
                            neckWid = Mathf.Max(neckWid, Mathf.Abs(dispPos[i].x));
                        }
                    }
                    // The collar needs at least two distinct heights in the slice; otherwise it is
                    // skipped.
                    if (neckHi > neckLo)
                    {
                        float y0 = (neckLo + neckHi) * 0.5f;
                        // An ellipse around the neck slice, 2 cm larger than the measured
                        // half-height and half-width.
                        float ryc = (neckHi - neckLo) * 0.5f + 0.02f;
                        float rxc = neckWid + 0.02f;
                        const int CSEG = 32;
                        Vector3[] cp = new Vector3[CSEG], nn = new Vector3[CSEG];
                        for (int k = 0; k < CSEG; k++)
                        {
                            float ang = 2f * Mathf.PI * k / CSEG;
                            // The ring leans: z is 0.48 at the top (sin = 1) and 0.72 at the
                            // bottom, so the collar tilts along the neck.
                            cp[k] = new Vector3(Mathf.Cos(ang) * rxc, y0 + Mathf.Sin(ang) * ryc, 0.6f - 0.12f * Mathf.Sin(ang));
                            // The normal is the gradient of the ellipse, (cos/rx, sin/ry),
                            // normalized, which points straight outward even where the ellipse is
                            // flattened.
                            nn[k] = new Vector3(Mathf.Cos(ang) / rxc, Mathf.Sin(ang) / ryc, 0f).normalized;
                        }
                        // Bande de 10 cm de large et 4,5 cm d'épaisseur, faces avant, arrière et bords.
                        Vector3 halfLink = Vector3.forward * 0.05f;
                        for (int k = 0; k < CSEG; k++)
                        {
                            int k2 = (k + 1) % CSEG;
                            Vector3 a1 = cp[k] - halfLink, a2 = cp[k] + halfLink;
                            Vector3 b1 = cp[k2] - halfLink, b2 = cp[k2] + halfLink;
                            Vector3 ca = a1 + nn[k] * 0.045f, cb = a2 + nn[k] * 0.045f;
                            Vector3 cc = b1 + nn[k2] * 0.045f, cd = b2 + nn[k2] * 0.045f;
                            // Eight triangles per segment cover the outer face, inner face and
                            // both side edges of the band.
                            AddS(trisCollar, ca, cc, cd, iNeck, uv00);
                            AddS(trisCollar, ca, cd, cb, iNeck, uv00);
                            AddS(trisCollar, a1, b2, b1, iNeck, uv00);
                            AddS(trisCollar, a1, a2, b2, iNeck, uv00);
                            AddS(trisCollar, a1, b1, cc, iNeck, uv00);
                            AddS(trisCollar, a1, cc, ca, iNeck, uv00);
                            AddS(trisCollar, a2, cd, b2, iNeck, uv00);
                            AddS(trisCollar, a2, cb, cd, iNeck, uv00);
                            // Every fourth of the 32 segments gets a spike, eight in all; spikes
                            // whose normal points well downward (y ≤ -0.3) are shortened from 0.13
                            // to 0.07.
                            if (k % 4 == 0)
                            {
                                Vector3 outN = nn[k];
                                AddCone(trisCollar, cp[k] + outN * 0.045f * 0.9f, outN + new Vector3(0f, 0.25f, -0.35f),
                                        outN.y > -0.3f ? 0.13f : 0.07f, 0.03f, iNeck, 4, 1f, Vector3.zero, 1, uv00);
                            }
                        }
                        // pendentif de cinq mailles sous la gorge
                        int lo = 0;
                        // The lowest ring point is where the pendant hangs.
                        for (int k = 1; k < CSEG; k++) if (cp[k].y < cp[lo].y) lo = k;
                        Vector3 m0 = cp[lo] + nn[lo] * 0.045f;
                        // Five links step 5 cm down and slightly forward, alternating orientation.
                        // Each is an ellipse, 3.2 by 2 cm, traced by ten short three-sided cones.
                        for (int m = 0; m < 5; m++)
                        {
                            Vector3 c = m0 + new Vector3(0f, -0.035f - 0.05f * m, 0.012f * m);
                            Vector3 axisO = (m % 2 == 0) ? Vector3.forward : Vector3.right;
                            Vector3 axisU = Vector3.up;
                            Vector3 axisS = Vector3.Cross(axisO, axisU);
                            const int MSEG = 10;
                            for (int j = 0; j < MSEG; j++)
                            {
                                float a1 = 2f * Mathf.PI * j / MSEG, a2 = 2f * Mathf.PI * (j + 1) / MSEG;
                                Vector3 p1 = c + axisU * Mathf.Cos(a1) * 0.032f + axisS * Mathf.Sin(a1) * 0.02f;
                                Vector3 p2 = c + axisU * Mathf.Cos(a2) * 0.032f + axisS * Mathf.Sin(a2) * 0.02f;
                                AddCone(trisCollar, p1, p2 - p1, (p2 - p1).magnitude * 1.25f, 0.009f, iNeck, 3, 1f, Vector3.zero, 1, uv00);
                            }
                        }
                    }
                }
                // 3) Cornes, carapaces et pointes pour Sköll et Mánagarmr.
                if (kind >= (int)WolfKind.Skoll)
                {
                    float minYs = float.MaxValue, maxYs = float.MinValue;
                    for (int i = 0; i < n; i++) { minYs = Mathf.Min(minYs, dispPos[i].y); maxYs = Mathf.Max(maxYs, dispPos[i].y); }
                    // Converts root-frame sizes to mesh units. If hm = 1.2 and the posed height is
                    // 1.0, kRs = 1.2, so a 0.012 shell offset becomes 0.0144 in mesh space.
                    float kRs = hm / Mathf.Max(0.01f, maxYs - minYs);
                    int[] body0 = src.GetTriangles(0);
                    // 3a) Cornes : prisme incurvé, sur le front, patte d'ancrage au crâne.
                    if (iHead >= 0)
                    {
                        foreach (float side in new float[] { -1f, 1f })
                        {
                            // Horn triangles are counted from list growth. With seven sides and
                            // seven segments that is 6·7·2 + 7 = 91 per horn.
                            int before = trisCollar.Count;
                            AddCone(trisCollar, new Vector3(side * 0.075f, 1.255f, 0.82f), new Vector3(side * 0.32f, 0.78f, -0.55f),
                                    0.36f, 0.042f, iHead, 7, 0.85f, new Vector3(side * 0.08f, -0.42f, -0.25f), 7, uv00);
                            hornTris += (trisCollar.Count - before) / 3;
                        }
                    }
                    // 3b) Plaque frontale : coque moulée sur le dessus du crâne.
                    {
                        // A Head vertex joins the plate if its posed position lies in the z
                        // window, within 0.11 of the centreline, and its posed normal points
                        // clearly upward (y > 0.35).
                        HashSet<int> coque = new HashSet<int>();
                        for (int i = 0; i < n; i++)
                        {
                            if (BoneName(i) != "Head") continue;
                            Vector3 p = dispPos[i];
                            if (p.z <= 0.74f || p.z >= 1.12f) continue;
                            if (Mathf.Abs(p.x) >= 0.11f) continue;
                            if (NormalWS(i).y <= 0.35f) continue;
                            coque.Add(i);
                        }
                        plateTris = FitShell(trisCollar, coque, 0.012f);
                        // 3c) Épaulières : trois coques de plus en plus petites et décollées, puis
                        // deux clous d'acier à la clavicule.
                        foreach (float side in new float[] { -1f, 1f })
                        {
                            string clav = side < 0 ? "L Clavicle" : "R Clavicle";
                            string arm = side < 0 ? "L UpperArm" : "R UpperArm";
                            Vector3 shoulder = new Vector3(side * 0.24f, 0.98f, 0.24f);
                            // Three pads per shoulder, with shrinking capture spheres (0.20, 0.15,
                            // 0.10) and growing lift (3, 5 and 7 cm before kRs), so they stack
                            // like layered plates.
                            foreach ((float sph, float off) in new (float, float)[] { (0.20f, 0.030f), (0.15f, 0.050f), (0.10f, 0.070f) })
                            {
                                HashSet<int> pad = new HashSet<int>();
                                for (int i = 0; i < n; i++)
                                {
                                    if ((dispPos[i] - shoulder).magnitude >= sph) continue;
                                    string bn = BoneName(i);
                                    bool peau = bn == clav || bn == arm || bn == "Neck" || bn == "Spine2";
                                    if (!peau) continue;
                                    if (NormalWS(i).x * side <= 0.15f) continue;    // côté extérieur seulement
                                    pad.Add(i);
                                }
                                pauldronTris += FitShell(trisCollar, pad, off);
                            }
                            // Two studs ride the clavicle bone, if that bone exists.
                            int bi = IndexOf(clav);
                            if (bi >= 0)
                                foreach ((float dy, float dz, float len) in new (float, float, float)[] { (0.06f, 0.040f, 0.16f), (0.02f, -0.080f, 0.120f) })
                                    AddCone(trisCollar, shoulder + new Vector3(side * 0.030f, dy, dz), new Vector3(side * 0.55f, 1f, -0.45f),
                                            len, 0.035f, bi, 4, 0.8f, Vector3.zero, 1, uv00);
                        }
                    }
                    // 3d) Pointes de queue : cônes étagés le long de la queue, pointe au ciel.
                    {
                        (string, float, float)[] chain = new[] { ("Tail", -0.8f, 0.98f), ("Tail1", -0.98f, 0.93f), ("Tail2", -1.17f, 0.92f), ("Tail3", -1.36f, 0.91f), ("Tail3", -1.52f, 0.9f) };
                        // Tail3 appears twice, so the last bone carries two spikes. Lengths fall
                        // by 0.017 per step: 0.12, 0.103, 0.086, 0.069, 0.052. Missing bones are
                        // skipped and not counted.
                        for (int ci = 0; ci < chain.Length; ci++)
                        {
                            int ti = IndexOf(chain[ci].Item1);
                            if (ti < 0) continue;
                            AddCone(trisCollar, new Vector3(0f, chain[ci].Item3, chain[ci].Item2), new Vector3(0f, 1f, -1.1f),
                                    0.12f - 0.017f * ci, 0.020f, ti, 3, 0.5f, Vector3.zero, 1, uv00);
                            tailSpikes++;
                        }
                    }

                    // Coque : les triangles du corps entièrement pris dans vs, décollés le long de la
                    // normale (à l'échelle du loup), en double face.
                    int FitShell(List<int> list, HashSet<int> vs, float offRest)
                    {
                        // Only triangles of submesh 0 whose three corners are all in the set are
                        // copied; shared vertices are built once through the dictionary. Both
                        // windings are added, so the list grows by twice the returned count.
                        float shellOff = offRest * kRs;
                        Dictionary<int, int> shellVerts = new Dictionary<int, int>();
                        int tris = 0;
                        for (int t = 0; t < body0.Length; t += 3)
                        {
                            int i0 = body0[t], i1 = body0[t + 1], i2 = body0[t + 2];
                            if (!vs.Contains(i0) || !vs.Contains(i1) || !vs.Contains(i2)) continue;
                            int A = ShellVert(i0), B = ShellVert(i1), C = ShellVert(i2);
                            list.Add(A); list.Add(B); list.Add(C);
                            list.Add(A); list.Add(C); list.Add(B);   // l'envers
                            tris++;
                        }
                        return tris;

                        // The offset is applied along the mesh-space normal from the inflated
                        // position, and the vertex keeps that vertex's full weights, so the shell
                        // bends with the skin beneath it.
                        int ShellVert(int vi)
                        {
                            if (shellVerts.TryGetValue(vi, out int m)) return m;
                            m = n + xV.Count;
                            xV.Add(newVerts[vi] + normals[vi] * shellOff);
                            xN.Add(normals[vi]);
                            xUV.Add(Vector2.zero);
                            xW.Add(weights[vi]);
                            shellVerts[vi] = m;
                            return m;
                        }
                    }
                }

                // 4) Runes et braises : calques posés sur le corps, même charpente, deux couleurs qu'on empile.
                if (Cfg.BossRunes.Value && hasUV)
                {
                    // Runes go on every kind except Skoll, embers on every kind except Hati, so
                    // Mana gets both. There the embers sit farther out (0.0045 against 0.003),
                    // above the runes.
                    if (kind != (int)WolfKind.Skoll) AddUvCap(trisRune, 0.003f);
                    if (kind != (int)WolfKind.Hati) AddUvCap(trisEmber, kind == (int)WolfKind.Mana ? 0.0045f : 0.003f);
                }

                // Triangle placé dans le repère racine, ramené en pose de liaison et lié à un seul os.
                void AddS(List<int> list, Vector3 p1, Vector3 p2, Vector3 p3, int bone, Vector2 uv)
                {
                    // Points placed in the root frame are taken back to bind-pose mesh space
                    // through that bone's inverse, and bound to it with full weight, so the part
                    // moves rigidly with one bone.
                    BoneWeight bw = new BoneWeight { boneIndex0 = bone, weight0 = 1f };
                    AddTri(list, skInv[bone].MultiplyPoint3x4(p1), skInv[bone].MultiplyPoint3x4(p2), skInv[bone].MultiplyPoint3x4(p3), uv, bw);
                }

                // Prisme effilé, section circulaire ou aplatie, flèche en courbe.
                void AddCone(List<int> list, Vector3 basePos, Vector3 dir, float length, float rad, int bone,
                             int sides, float flat, Vector3 bend, int segs, Vector2 uv)
                {
                    // The centre line is a quadratic curve: basePos + dir·length·f +
                    // bend·length·f². Radius tapers as (1 − f)^0.9 and is zero at the apex; with
                    // segs = 3 the second ring has about 0.69 of the base radius. Unlike AddSpike,
                    // only one winding is emitted.
                    dir = dir.normalized;
                    Vector3[] centers = new Vector3[segs + 1];
                    float[] radii = new float[segs + 1];
                    for (int s = 0; s <= segs; s++)
                    {
                        float f = (float)s / segs;
                        centers[s] = basePos + dir * length * f + bend * length * f * f;
                        radii[s] = rad * Mathf.Pow(1f - f, 0.9f);
                    }
                    Vector3[][] rings = new Vector3[segs][];
                    for (int s = 0; s < segs; s++)
                    {
                        RingAxes((centers[s + 1] - centers[s]).normalized, out Vector3 aU, out Vector3 aS);
                        rings[s] = new Vector3[sides];
                        for (int i = 0; i < sides; i++)
                        {
                            float a = 2f * Mathf.PI * i / sides;
                            rings[s][i] = centers[s] + aU * Mathf.Cos(a) * radii[s] + aS * Mathf.Sin(a) * radii[s] * flat;
                        }
                    }
                    for (int s = 0; s < segs; s++)
                        for (int i = 0; i < sides; i++)
                        {
                            int j = (i + 1) % sides;
                            // The last segment closes its ring to the apex point as a fan; earlier
                            // segments join consecutive rings with two triangles per side.
                            if (s == segs - 1) { AddS(list, rings[s][i], rings[s][j], centers[segs], bone, uv); continue; }
                            AddS(list, rings[s][i], rings[s][j], rings[s + 1][j], bone, uv);
                            AddS(list, rings[s][i], rings[s + 1][j], rings[s + 1][i], bone, uv);
                        }
                }

                // Normale dans le repère racine (mêmes poids, mêmes os qu'en pose).
                Vector3 NormalWS(int vi)
                {
                    // Normals are blended by the same weights in the root frame; MultiplyVector
                    // ignores translation, and the sum is renormalized.
                    BoneWeight w = weights[vi]; Vector3 nw = normals[vi];
                    return (sk[w.boneIndex0].MultiplyVector(nw) * w.weight0 + sk[w.boneIndex1].MultiplyVector(nw) * w.weight1
                          + sk[w.boneIndex2].MultiplyVector(nw) * w.weight2 + sk[w.boneIndex3].MultiplyVector(nw) * w.weight3).normalized;
                }
            }
        }

        /// <summary>
        /// Boîte de culling du maillage greffé, dans le repère de l'os racine.
        ///
        /// Huit coins du maillage greffé transformés vers l'os racine du loup, ajoutés à la boîte
        /// d'origine : la nouvelle englobe au moins tout, jamais plus petite, puis est élargie de 35 %.
        /// </summary>
        private static Bounds CullBounds(SkinnedMeshRenderer smr, Mesh mesh, Bounds vanilla)
        {
            // Prefers the root bone's bindpose, which maps mesh space to that bone's local frame.
            // Otherwise it uses the current transform chain, and with no root bone at all,
            // identity.
            Matrix4x4 toRoot = Matrix4x4.identity;
            Transform rb = smr.rootBone;
            if (rb)
            {
                int ri = Array.IndexOf(smr.bones, rb);
                Matrix4x4[] bp = mesh.bindposes;                       // copie
                toRoot = ri >= 0 && ri < bp.Length ? bp[ri] : rb.worldToLocalMatrix * smr.transform.localToWorldMatrix;
            }
            Bounds bb = mesh.bounds;
            // A near-zero original box counts as absent, so the result starts from the first
            // transformed corner instead of encapsulating the origin.
            bool hasBox = vanilla.size.sqrMagnitude > 1e-8f;
            Bounds result = vanilla;
            for (int i = 0; i < 8; i++)
            {
                // The three low bits of i pick the sign on each axis, enumerating all eight
                // corners of the mesh bounds.
                Vector3 corner = bb.center + Vector3.Scale(bb.extents, new Vector3(
                    (i & 1) != 0 ? 1f : -1f, (i & 2) != 0 ? 1f : -1f, (i & 4) != 0 ? 1f : -1f));
                Vector3 w = toRoot.MultiplyPoint3x4(corner);
                if (!hasBox) { result = new Bounds(w, Vector3.zero); hasBox = true; }
                else result.Encapsulate(w);
            }
            // Bounds.Expand grows the size by the amount given. A size of (1, 1, 2) has a diagonal
            // of about 2.45, so each axis grows by about 0.86.
            result.Expand(result.size.magnitude * 0.35f);
            return result;
        }

        /// <summary>
        /// Pose la peau greffée sur le cadavre : même maillage, mêmes pièces, yeux éteints.
        /// </summary>
        internal static void ApplyToRagdoll(GameObject ragdoll, string owner)
        {
            // Nothing happens for a null ragdoll, an owner absent from ByPrefab, or a Result
            // without a skin.
            if (!ragdoll || !ByPrefab.TryGetValue(owner, out Result r) || r?.Skin == null) return;
            int done = 0;
            foreach (SkinnedMeshRenderer smrOn in ragdoll.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh m = smrOn.sharedMesh;
                // A renderer matches when it uses the original mesh object, or one with the same
                // name and vertex count. Its bones array must also be as long as the skin's
                // bindposes, or the copied bone indices would point elsewhere.
                if (m == null) continue;
                // Même maillage que le Result : c'est le loup. Comparaison de nom + nombre de sommets.
                if (m != r.Original && (m.name != r.Original.name || m.vertexCount != r.Original.vertexCount)) continue;
                // Même nombre d'os (sinon les indices de boneWeights ne collent plus)
                if (smrOn.bones.Length != r.Skin.bindposes.Length) continue;
                // Padding, trimming and appending follow the same order as in Build, so the
                // corpse's material slots line up with the skin's submeshes.
                List<Material> mats = new List<Material>(smrOn.sharedMaterials);
                int sub = r.Original.subMeshCount;
                while (mats.Count < sub) mats.Add(mats.Count > 0 ? mats[0] : null);
                mats = mats.Take(sub).ToList();
                // Pelage sur le premier sous-maillage : le cadavre du boss porte la même fourrure que le vif.
                if (r.Boss && mats.Count > 0 && mats[0] && FurTexture(r.Kind))
                {
                    // A new fur material is created for each matching renderer on every call; it
                    // clones the corpse's first material with the kind's fur texture and a pale
                    // tint.
                    Material furMat = new Material(mats[0]) { name = mats[0].name + "_hati", mainTexture = FurTexture(r.Kind) };
                    foreach (string p in new[] { "_Color", "_MainColor", "_BaseColor" })
                        if (furMat.HasProperty(p)) furMat.SetColor(p, new Color(0.9f, 0.9f, 0.95f));
                    mats[0] = furMat;
                }
                mats.AddRange(r.Extras);
                // The dim eye material takes the last slot, where Build placed the glowing one.
                mats.Add(DeadEyeMaterial());
                Bounds vanillaBounds = smrOn.localBounds;
                smrOn.sharedMesh = r.Skin;
                smrOn.sharedMaterials = mats.ToArray();
                // Bounds are rebuilt for the corpse's own root bone, starting from its previous
                // box.
                smrOn.localBounds = CullBounds(smrOn, r.Skin, vanillaBounds);
                done++;
            }
            Log.Info($"Cadavre de {owner} : {(done > 0 ? "même peau (échardes, crinière, yeux éteints)" : "maillage différent, laissé tel quel")}.");
        }

        /// <summary>Deux axes perpendiculaires à d, pour les anneaux des prismes.</summary>
        internal static void RingAxes(Vector3 d, out Vector3 r1, out Vector3 r2)
        {
            // Uses right as the reference when d is nearly vertical, so the cross products stay
            // well defined; the two results are perpendicular to d and to each other.
            Vector3 a = Mathf.Abs(d.y) < 0.9f ? Vector3.up : Vector3.right;
            r1 = Vector3.Cross(d, a).normalized;
            r2 = Vector3.Cross(d, r1).normalized;
        }

        /// <summary>
        /// Shared between Build and ApplyToRagdoll. Original identifies the corpse mesh to replace,
        /// and Skin is the mesh that replaces it.
        /// </summary>
        internal sealed class Result
        {
            public Mesh Original;
            public Mesh Skin;
            public Transform EyeBoneL;
            public Transform EyeBoneR;
            /// <summary>
            /// Chevron tips in each eye bone's local frame, to be used with EyeBoneL and EyeBoneR.
            /// </summary>
            public Vector3 EyeLocalL;
            public Vector3 EyeLocalR;
            public int Spikes;
            public int Tufts;
            public bool Boss;
            public int Kind;
            /// <summary>
            /// Material slot of the eye submesh, always the last one once Build succeeds.
            /// </summary>
            public int EyeIndex = -1;
            public Material[] Extras = new Material[0];
            /// <summary>
            /// Overlay slot indices that stay -1 when that layer was not built or its material
            /// could not be made.
            /// </summary>
            public int RuneIndex = -1;
            public int EmberIndex = -1;
        }
    }

}
