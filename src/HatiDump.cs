/*
 * Writes a one-time export of a wolf prefab for use outside the game. The JSON file holds the bone
 * hierarchy, the largest skinned mesh with its weights and bindposes, material colours, speeds,
 * attack data, animation clips sampled per bone, and the Animator's parameters. A PNG holds the
 * first material's main texture. It runs only when Cfg.DumpModel is on and skips the work when
 * version.txt already holds the current plugin version. The stamp is written last, so a run that
 * throws first is logged as a warning and tried again next time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace Hati;

// =================================================================
//  Export du modèle 3D complet du loup ardent.
//
//  • On exporte tout ce qui importe pour le rejouer hors du jeu :
//    hiérarchie des os, skinned mesh (maillage complet, os, bindposes,
//    poids), matériaux, vitesses, attaques, paramètres de l'Animator
//    et clips d'animation échantillonnés (dédoublonnés).
//  • Coordonnées : repère local de l'Animator (son root + os locaux).
//  • Une seule extraction par version (fichier version.txt).
// =================================================================
internal static class HatiDump
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    internal static void Write(GameObject prefab, List<GameObject> attacks)
    {
        if (!Cfg.DumpModel.Value || !prefab) return;
        try
        {
            string dir = Path.Combine(Paths.ConfigPath, "Hati", "dump");
            Directory.CreateDirectory(dir);
            string stamp = Path.Combine(dir, "version.txt");
            if (File.Exists(stamp) && File.ReadAllText(stamp).Trim() == HatiPlugin.Version) return;

            // Among all skinned renderers, inactive ones included, the one with the most vertices
            // is taken as the body; renderers without a mesh count as 0.
            var smr = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .OrderByDescending(s => s.sharedMesh ? s.sharedMesh.vertexCount : 0).FirstOrDefault();
            var anim = prefab.GetComponentInChildren<Animator>(true);
            if (!smr || !smr.sharedMesh || !anim)
            {
                Log.Warn("Extraction : maillage ou animateur introuvable.");
                return;
            }

            // Starts with a capacity of 1 << 22, about four million characters, for the large
            // vertex and frame arrays.
            var sb = new StringBuilder(1 << 22);
            sb.Append("{\"version\":\"").Append(HatiPlugin.Version).Append("\",");
            // Only the x component of the prefab's scale is written.
            sb.Append("\"prefabScale\":").Append(F(prefab.transform.localScale.x)).Append(',');
            Transform root = anim.transform;

            // Hiérarchie (dans l'ordre de parcours : parent toujours avant son enfant)
            var bones = new List<Transform>();
            // Every bone index written to the file refers to a position in this list.
            Collect(root, bones);
            var index = new Dictionary<Transform, int>();
            for (int i = 0; i < bones.Count; i++) index[bones[i]] = i;
            // Repère du root de l'Animator relatif au prefab, pour replacer le squelette
            sb.Append("\"animatorPath\":\"").Append(Esc(PathOf(root, prefab.transform))).Append("\",");
            sb.Append("\"animatorWorld\":{\"p\":").Append(V(prefab.transform.InverseTransformPoint(root.position)))
              .Append(",\"r\":").Append(Q(Quaternion.Inverse(prefab.transform.rotation) * root.rotation)).Append("},");
            sb.Append("\"bones\":[");
            for (int i = 0; i < bones.Count; i++)
            {
                Transform t = bones[i];
                if (i > 0) sb.Append(',');
                int p;
                // The Animator's transform has its parent outside the list, so it gets -1, as does
                // any transform whose parent was not indexed.
                int parentIndex = t.parent && index.TryGetValue(t.parent, out p) ? p : -1;
                sb.Append("{\"name\":\"").Append(Esc(t.name)).Append("\",\"path\":\"").Append(Esc(PathOf(t, root)))
                  .Append("\",\"parent\":").Append(parentIndex).Append(",\"lp\":").Append(V(t.localPosition))
                  .Append(",\"lr\":").Append(Q(t.localRotation)).Append(",\"ls\":").Append(V(t.localScale)).Append('}');
            }
            sb.Append("],");

            // Maillage
            Mesh m = smr.sharedMesh;
            // The root bone and the renderer's bones are written as indices into the bones array.
            // A null bone, or one outside the Animator's hierarchy, becomes -1.
            sb.Append("\"smr\":{\"path\":\"").Append(Esc(PathOf(smr.transform, root))).Append("\",\"rootBone\":")
              .Append(smr.rootBone && index.ContainsKey(smr.rootBone) ? index[smr.rootBone] : -1)
              .Append(",\"bones\":[").Append(string.Join(",", smr.bones.Select(b => b && index.ContainsKey(b) ? index[b] : -1))).Append("],");
            // Each bindpose is 16 numbers written column by column, since M reads m[i % 4, i / 4].
            sb.Append("\"bindposes\":[").Append(string.Join(",", m.bindposes.Select(M))).Append("],");
            Vector3[] v = m.vertices, nrm = m.normals;
            Vector2[] uv = m.uv;
            BoneWeight[] bw = m.boneWeights;
            // Vertices form a flat list of x, y, z triples.
            sb.Append("\"v\":[").Append(string.Join(",", v.Select(x => F(x.x) + "," + F(x.y) + "," + F(x.z)))).Append("],");
            // Normals and UVs are written only when there is exactly one per vertex. Otherwise the
            // array is empty, so a reader must accept [] for n and uv.
            sb.Append("\"n\":[").Append(nrm.Length == v.Length ? string.Join(",", nrm.Select(x => F(x.x) + "," + F(x.y) + "," + F(x.z))) : "").Append("],");
            sb.Append("\"uv\":[").Append(uv.Length == v.Length ? string.Join(",", uv.Select(x => F(x.x) + "," + F(x.y))) : "").Append("],");
            // Eight numbers per vertex: four bone indices, then the four matching weights.
            sb.Append("\"bw\":[").Append(string.Join(",", bw.Select(w => $"{w.boneIndex0},{w.boneIndex1},{w.boneIndex2},{w.boneIndex3},{F(w.weight0)},{F(w.weight1)},{F(w.weight2)},{F(w.weight3)}"))).Append("],");
            sb.Append("\"sub\":[");
            for (int s = 0; s < m.subMeshCount; s++)
            {
                if (s > 0) sb.Append(',');
                // One array of vertex-index triples per submesh, in submesh order, alongside the
                // material list written next.
                sb.Append('[').Append(string.Join(",", m.GetTriangles(s))).Append(']');
            }
            sb.Append("],\"materials\":[");
            Material[] mats = smr.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (i > 0) sb.Append(',');
                Material mat = mats[i];
                // A missing material, or one without _Color, is written as white. A missing
                // material also gets an empty name.
                Color c = mat && mat.HasProperty("_Color") ? mat.color : Color.white;
                sb.Append("{\"name\":\"").Append(Esc(mat ? mat.name : "")).Append("\",\"color\":[")
                  .Append(F(c.r)).Append(',').Append(F(c.g)).Append(',').Append(F(c.b)).Append(',').Append(F(c.a)).Append("]}");
            }
            sb.Append("]},");

            var character = prefab.GetComponent<Character>();
            // The speeds object is left out when the prefab has no Character, so readers must
            // treat it as optional.
            if (character)
                sb.Append("\"speeds\":{\"walk\":").Append(F(character.m_walkSpeed)).Append(",\"speed\":").Append(F(character.m_speed))
                  .Append(",\"run\":").Append(F(character.m_runSpeed)).Append(",\"turn\":").Append(F(character.m_turnSpeed))
                  .Append(",\"runTurn\":").Append(F(character.m_runTurnSpeed)).Append(",\"swim\":").Append(F(character.m_swimSpeed)).Append("},");

            // Attaques (nom d'animation = trigger correspondant de l'Animator)
            sb.Append("\"attacks\":[");
            bool first = true;
            foreach (var a in attacks ?? new List<GameObject>())
            {
                // Entries come only from objects whose ItemDrop has a non-null attack; others are
                // skipped, and first keeps the commas right.
                var att = a ? a.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack : null;
                if (att == null) continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"item\":\"").Append(Esc(a.name)).Append("\",\"anim\":\"").Append(Esc(att.m_attackAnimation))
                  .Append("\",\"range\":").Append(F(att.m_attackRange)).Append(",\"angle\":").Append(F(att.m_attackAngle))
                  .Append(",\"aiRange\":").Append(F(a.GetComponent<ItemDrop>().m_itemData.m_shared.m_aiAttackRange)).Append(",\"aiInterval\":").Append(F(a.GetComponent<ItemDrop>().m_itemData.m_shared.m_aiAttackInterval)).Append('}');
            }
            sb.Append("],");

            // Clips d'animation, échantillonnés sur une copie inactive du rig
            // (aucun couplage avec le cycle du jeu)
            sb.Append("\"clips\":[");
            var controller = anim.runtimeAnimatorController;
            // The source is switched off during Instantiate so the clone starts inactive, then its
            // own state is put back. The sampling below moves only the copy's bones, never the
            // prefab's.
            bool wasActive = root.gameObject.activeSelf;
            root.gameObject.SetActive(false);
            var mirror = UnityEngine.Object.Instantiate(root.gameObject);
            root.gameObject.SetActive(wasActive);
            var mirrorBones = new List<Transform>();
            // Collect on an identical copy yields the same order as bones, so entry i of every
            // frame belongs to bones[i].
            Collect(mirror.transform, mirrorBones);

            int clipOut = 0;
            // A controller can list a clip more than once. Grouping by name keeps the first of
            // each, so the count logged at the end is of distinct names.
            foreach (var clip in (controller ? controller.animationClips : new AnimationClip[0]).Where(c => c)
                         .GroupBy(c => c.name).Select(g => g.First()))
            {
                if (clipOut++ > 0) sb.Append(',');
                sb.Append("{\"name\":\"").Append(Esc(clip.name)).Append("\",\"length\":").Append(F(clip.length))
                  .Append(",\"loop\":").Append(clip.isLooping ? "true" : "false").Append(",\"events\":[")
                  .Append(string.Join(",", clip.events.Select(e =>
                      $"{{\"f\":\"{Esc(e.functionName)}\",\"t\":{F(e.time)},\"s\":\"{Esc(e.stringParameter)}\",\"i\":{e.intParameter}}}")))
                  .Append("],\"frames\":[");
                // About 30 samples per second plus the endpoint, kept between 1 and 240. A 1 s
                // clip gets 31 frames. A 10 s clip would need 301 and is cut to 240, which spreads
                // its samples more thinly.
                int frames = Mathf.Clamp(Mathf.CeilToInt(clip.length * 30f) + 1, 1, 240);
                for (int f = 0; f < frames; f++)
                {
                    // Samples are evenly spaced and include both ends; a lone frame is taken at
                    // time 0.
                    float t = frames == 1 ? 0f : clip.length * f / (frames - 1);
                    clip.SampleAnimation(mirror, t);
                    if (f > 0) sb.Append(',');
                    sb.Append('[');
                    for (int i = 0; i < mirrorBones.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        Transform bone = mirrorBones[i];
                        Quaternion q = bone.localRotation;
                        Vector3 p = bone.localPosition;
                        // Seven numbers per bone per frame: local rotation x, y, z, w, then local
                        // position x, y, z. Scale is not sampled.
                        sb.Append(F(q.x)).Append(',').Append(F(q.y)).Append(',').Append(F(q.z)).Append(',').Append(F(q.w))
                          .Append(',').Append(F(p.x)).Append(',').Append(F(p.y)).Append(',').Append(F(p.z));
                    }
                    sb.Append(']');
                }
                sb.Append("]}");
            }
            UnityEngine.Object.Destroy(mirror);

            sb.Append("],");
            // Paramètres de l'Animator (pour reproduire les triggers)
            sb.Append("\"animatorParams\":[");
            try
            {
                // string.Join finishes before Append, so if reading the parameters throws, the
                // array stays empty rather than half written.
                sb.Append(string.Join(",", anim.parameters.Select(p => $"{{\"name\":\"{Esc(p.name)}\",\"type\":\"{p.type}\"}}")));
            }
            catch { }
            sb.Append("]}");

            File.WriteAllText(Path.Combine(dir, "wolf.json"), sb.ToString());

            // Texture principale (copie via RenderTexture, 1024 px au plus)
            WriteTexture(mats.Length > 0 ? mats[0] : null, Path.Combine(dir, "wolf_fur.png"));
            File.WriteAllText(stamp, HatiPlugin.Version);
            Log.Info($"Extraction du loup : {bones.Count} os, {v.Length} sommets, {clipOut} animations -> {dir}");
        }
        catch (Exception e)
        {
            Log.Warn("Extraction du loup impossible : " + e.Message);
        }
    }

    private static void WriteTexture(Material mat, string path)
    {
        try
        {
            Texture texture = mat ? mat.mainTexture : null;
            if (!texture) return;
            // Each side is capped at 1024, and Blit scales the texture to that size: a 2048 × 1024
            // texture becomes 1024 × 1024.
            int w = Mathf.Min(texture.width, 1024), h = Mathf.Min(texture.height, 1024);
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(texture, rt);
            // ReadPixels copies from the active render target, so rt is made active for the read
            // and the previous target is restored afterwards.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            var tex2d = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex2d.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            tex2d.Apply();
            RenderTexture.active = prev;
            // The temporary render texture goes back to the pool, and the CPU-side copy is
            // destroyed once its PNG bytes are written.
            RenderTexture.ReleaseTemporary(rt);
            File.WriteAllBytes(path, tex2d.EncodeToPNG());
            UnityEngine.Object.Destroy(tex2d);
        }
        catch (Exception e)
        {
            Log.Warn("Texture du loup non extraite : " + e.Message);
        }
    }

    private static void Collect(Transform t, List<Transform> list)
    {
        // Pre-order: a transform is added before its children, and children in their sibling
        // order.
        list.Add(t);
        for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), list);
    }

    /// <summary>Chemin relatif depuis root (compatible avec Transform.Find).</summary>
    private static string PathOf(Transform t, Transform root)
    {
        var parts = new List<string>();
        // Stops at root, which is left out, or at the top of the scene if root is not an ancestor.
        // When t is root, the path is empty.
        for (Transform c = t; c && c != root; c = c.parent) parts.Add(c.name);
        parts.Reverse();
        return string.Join("/", parts);
    }

    /// <summary>
    /// JSON has no literal for NaN or infinity, so both are written as 0. Other values get up to
    /// five decimals with a dot, and trailing zeros are dropped.
    /// </summary>
    private static string F(float f) => float.IsNaN(f) || float.IsInfinity(f) ? "0" : f.ToString("0.#####", Inv);
    private static string V(Vector3 v) => "[" + F(v.x) + "," + F(v.y) + "," + F(v.z) + "]";
    private static string Q(Quaternion q) => "[" + F(q.x) + "," + F(q.y) + "," + F(q.z) + "," + F(q.w) + "]";
    private static string M(Matrix4x4 m) => "[" + string.Join(",", Enumerable.Range(0, 16).Select(i => F(m[i % 4, i / 4]))) + "]";
    /// <summary>
    /// Backslashes are doubled before quotes are escaped. In the other order, the backslash added
    /// before each quote would itself be doubled.
    /// </summary>
    private static string Esc(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
}
