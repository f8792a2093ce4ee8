/*
 * Draws a night-time moon from three stacked sprites (halo, disc, corona) placed toward the
 * scene's directional light, shown when a blood phase, an eclipse or an omen is active. Update
 * decides whether the moon is wanted, eases a shared _fade, places the root at a fixed angular
 * size, then picks colours. In an eclipse the disc goes near-black under a lit corona; otherwise
 * the disc and halo colours ease toward targets set by the blood state or the omen level. The
 * sprites are generated procedurally into static fields shared by every instance, and Ensure
 * builds the object hierarchy on the first visible frame.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Hati;

/// <summary>
/// Lune de sang pendant Hati : disque, halo et couronne dessinés dans la direction de la lune,
/// la nuit. À l'éclipse d'Hati, disque noir bordé d'une couronne rouge incandescente.
/// </summary>
public class BloodMoon : MonoBehaviour
{
    const float Distance = 520f;

    GameObject? _root;
    SpriteRenderer? _halo, _disc, _corona;
    float _fade;
    Color _discCol = new(1f, 0.6f, 0.55f);
    Color _haloCol = new(0.9f, 0.3f, 0.25f, 0f);
    float _haloScale = 4.5f;
    internal static Sprite? _discSprite, _haloSprite, _coronaSprite;
    static FieldInfo? _dirLightField;

    /// <summary>
    /// Returns 0 to 3. In Watcher mode, a KnownVeille of 2 or less gives 1, 3 or 4 gives 2, and 5
    /// or more gives 3. Otherwise KnownChance decides: 30 gives 1, 60 gives 2 and 80 gives 3.
    /// </summary>
    internal static int OmenLevel()
    {
        if (Cfg.Mode.Value == SpawnMode.Watcher)
        {
            if (!HatiRuntime.KnownWatcherHere) return 0;
            var n = HatiRuntime.KnownVeille;
            return n <= 2 ? 1 : n <= 4 ? 2 : 3;
        }
        var c = HatiRuntime.KnownChance;
        return c <= 0f ? 0 : c < 45f ? 1 : c < 75f ? 2 : 3;
    }

    void Update()
    {
        bool blood = HatiSky.BloodActive, eclipse = HatiSky.EclipseActive;
        int omen = OmenLevel();
        Camera cam = Camera.main!;
        bool want = FxDebug.Disc && Cfg.MoonDisc.Value
            && (blood || eclipse || omen > 0) && Clock.IsNight && cam && MoonDir(out var dir)
            && dir.y > -0.05f;
        // Moves at 1/2.5 per second, so a full fade in or out takes 2.5 seconds.
        _fade = Mathf.MoveTowards(_fade, want ? 1f : 0f, Time.deltaTime / 2.5f);
        // Once fully faded, the root is hidden and nothing else runs. _root may still be null here
        // if nothing was ever built.
        if (_fade <= 0f) { if (_root && _root.activeSelf) _root.SetActive(false); return; }
        // While fading out, the condition above may have stopped before calling MoonDir, so the
        // direction is fetched again here.
        if (!cam || !MoonDir(out dir)) return;
        Ensure();
        if (!_root!.activeSelf) _root.SetActive(true);
        Vector3 origin = cam.transform.position;
        // Capped at 90% of the far clip plane so the sprites stay inside it; with a far plane of
        // 500 the distance is 450.
        float dist = Mathf.Min(Distance, cam.farClipPlane * 0.9f);
        Vector3 pos = origin + dir * dist;
        _root.transform.position = pos;
        _root.transform.rotation = Quaternion.LookRotation(pos - origin);
        float halfAngle = Mathf.Max(0.5f, Cfg.MoonSize.Value) * 0.5f * Mathf.Deg2Rad;
        // Gives an angular diameter of MoonSize degrees, with a minimum of 0.5: 2° at 520 gives
        // 2·520·tan 1° ≈ 18.2 units.
        float size = 2f * dist * Mathf.Tan(halfAngle);
        _root.transform.localScale = Vector3.one * size;

        // Respiration lente : l'astre pulse imperceptiblement.
        float breath = 0.92f + 0.08f * Mathf.Sin(Time.time * 0.9f);
        if (eclipse)
        {
            _disc!.color = new Color(0.02f, 0f, 0f, _fade);
            _corona!.color = new Color(1f, 0.25f, 0.08f, 0.95f * _fade * breath);
            _halo!.color = new Color(0.55f, 0.04f, 0.02f, 0.35f * _fade);
            // _haloScale is left untouched here, so after an eclipse the halo eases from its
            // previous value.
            _halo.transform.localScale = Vector3.one * 4.5f;
        }
        else
        {
            Color discTarget; Color haloTarget; float scaleTarget;
            // Présage : la teinte suit sa force — pâle au premier signe, sanguine à son apogée.
            if (blood)
            {
                discTarget = new Color(1f, 0.1f, 0.06f);
                haloTarget = new Color(0.95f, 0.06f, 0.03f, 0.7f);
                scaleTarget = 6f;
            }
            else if (omen >= 3) { discTarget = new Color(1f, 0.2f, 0.12f); haloTarget = new Color(0.9f, 0.1f, 0.05f, 0.55f); scaleTarget = 5.5f; }
            else if (omen == 2) { discTarget = new Color(1f, 0.36f, 0.28f); haloTarget = new Color(0.9f, 0.2f, 0.12f, 0.42f); scaleTarget = 5f; }
            else { discTarget = new Color(1f, 0.58f, 0.52f); haloTarget = new Color(0.9f, 0.35f, 0.28f, 0.3f); scaleTarget = 4.5f; }
            // lk * 3 equals Time.deltaTime, so each Lerp closes that fraction of the remaining gap
            // every frame.
            float lk = Time.deltaTime / 3f;
            _discCol = Color.Lerp(_discCol, discTarget, lk * 3f);
            _haloCol = Color.Lerp(_haloCol, haloTarget, lk * 3f);
            _haloScale = Mathf.Lerp(_haloScale, scaleTarget, lk * 3f);
            _disc!.color = new Color(_discCol.r * (blood ? breath : 1f), _discCol.g, _discCol.b, _fade);
            // The corona is fully transparent outside an eclipse.
            _corona!.color = new Color(1f, 0.3f, 0.15f, 0f);
            _halo!.color = new Color(_haloCol.r, _haloCol.g, _haloCol.b, _haloCol.a * _fade * (blood ? breath : 1f));
            _halo.transform.localScale = Vector3.one * _haloScale;
        }
    }

    /// <summary>
    /// Reads EnvMan's private m_dirLight by reflection and caches the field. The direction points
    /// toward the light, opposite to its forward vector. On failure it leaves Vector3.up and
    /// returns false.
    /// </summary>
    internal static bool MoonDir(out Vector3 dir)
    {
        dir = Vector3.up;
        if (!EnvMan.instance) return false;
        _dirLightField ??= AccessTools.Field(typeof(EnvMan), "m_dirLight");
        var moon = _dirLightField?.GetValue(EnvMan.instance) as Light;
        if (!moon) return false;
        dir = -moon!.transform.forward;
        return true;
    }

    void Ensure()
    {
        if (_root) return;
        if (!_discSprite) BuildSprites();
        _root = new GameObject("Hati_BloodMoon");
        _root.transform.SetParent(transform, false);
        _halo = Layer("Halo", _haloSprite!, 0, 4.5f);
        _disc = Layer("Disc", _discSprite!, 1, 1f);
        _corona = Layer("Corona", _coronaSprite!, 2, 1.6f);
    }

    /// <summary>
    /// Sorting orders put the halo (0) under the disc (1) and the disc under the corona (2).
    /// </summary>
    SpriteRenderer Layer(string name, Sprite s, int order, float scale)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root!.transform, false);
        go.transform.localScale = Vector3.one * scale;
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = s;
        sr.sortingOrder = order;
        sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return sr;
    }

    internal static void BuildSprites()
    {
        const int n = 128;
        Texture2D discTex = Tex(n), haloTex = Tex(n), coronaTex = Tex(n);
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Maps pixel centres to the range -1..1, so d is 0 at the centre and 1 at the
                // inscribed circle's rim.
                float fx = (x + 0.5f) / n * 2f - 1f;
                float fy = (y + 0.5f) / n * 2f - 1f;
                float d = Mathf.Sqrt(fx * fx + fy * fy);

                // Alpha is 1 inside and falls to 0 over the last 1/64 of the radius, about one
                // pixel, which anti-aliases the rim.
                float edge = Mathf.Clamp01((1f - d) * n * 0.5f);
                float patches = Mathf.PerlinNoise(x * 0.045f + 11f, y * 0.045f + 3f);
                float craters = Mathf.PerlinNoise(x * 0.16f + 5f, y * 0.16f + 9f);
                float gris = 0.62f + 0.30f * Mathf.SmoothStep(0.35f, 0.7f, patches) + 0.08f * craters;
                // Darkens the disc toward its edge, by up to 25% at d = 1.
                gris *= 1f - 0.25f * d * d;
                discTex.SetPixel(x, y, new Color(gris, gris, gris, edge));

                float g = Mathf.Clamp01(1f - d);
                // Soft cubic falloff: d = 0.5 gives an alpha of 0.125.
                haloTex.SetPixel(x, y, new Color(1f, 1f, 1f, g * g * g));

                // Couronne d'éclipse : flammes rayonnantes, ciselées par le bruit radial.
                float ang = Mathf.Atan2(fy, fx);
                // With the corona layer scaled 1.6, d = 0.625 lands exactly on the disc rim (0.625
                // × 1.6 = 1).
                float inner = 0.625f, outer = 0.68f;
                float ring = Mathf.Exp(-Mathf.Pow((d - inner) / 0.06f, 2f))
                           + 0.35f * Mathf.Exp(-Mathf.Pow((d - outer) / 0.15f, 2f));
                float rays = 0.75f + 0.25f * Mathf.PerlinNoise(ang * 3f + 7f, d * 6f);
                // Clears everything inside d = 0.6, which is 0.96 of the disc radius, so the dark
                // disc shows through.
                float a = Mathf.Clamp01(ring * rays) * (d < 0.6f ? 0f : 1f);
                coronaTex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
        // Without Apply, the SetPixel changes never reach the GPU.
        discTex.Apply();
        haloTex.Apply();
        coronaTex.Apply();
        var pivot = new Vector2(0.5f, 0.5f);
        // Pixels-per-unit equal to n makes each sprite one world unit wide before scaling.
        _discSprite = Sprite.Create(discTex, new Rect(0, 0, n, n), pivot, n);
        _haloSprite = Sprite.Create(haloTex, new Rect(0, 0, n, n), pivot, n);
        _coronaSprite = Sprite.Create(coronaTex, new Rect(0, 0, n, n), pivot, n);
    }

    static Texture2D Tex(int n)
    {
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
        // Clamp keeps bilinear filtering from blending in pixels from the opposite edge.
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        return tex;
    }
}
