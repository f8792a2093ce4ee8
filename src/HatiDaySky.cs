using UnityEngine;

namespace Hati;

/// <summary>
/// Sky surfaces drawn as camera-facing sprites at a fixed distance from the camera.
///
/// The sun surface shows during an eclipse as a dark disc with a burning corona, and
/// otherwise as a red or white disc with a halo. A pale moon can show by day, opposite
/// the sun's bearing and raised above the horizon.
/// </summary>
public class HatiDaySky : MonoBehaviour
{
    const float Distance = 520f;

    GameObject _sunRoot, _moonRoot;
    SpriteRenderer _sunHalo, _sunDisc, _sunCorona;
    SpriteRenderer _moonHalo, _moonDisc;

    Color _discCol = Color.white;
    Color _haloCol = new Color(1, 1, 1, 0);
    float _sunFade, _moonFade;

    void Update()
    {
        var cam = Camera.main;
        bool solar = !Clock.IsNight || HatiSky.SolarActive;   // still burning when it sets
        bool eclipse = HatiSky.SolarActive, redSun = HatiSky.RedSunActive, pale = HatiSky.PaleActive;

        // The sun surface needs one of the special skies and a bearing above the
        // horizon; the pale moon shows by day only
        bool sunWant = FxDebug.Disc && Cfg.MoonDisc.Value && solar && (eclipse || redSun || pale)
            && cam && SunDir(eclipse, out var sun) && sun.y > -0.05f;
        bool moonWant = FxDebug.Disc && Cfg.MoonDisc.Value && pale && !Clock.IsNight && cam;

        // A full fade takes 2.5 s for the sun and 4 s for the moon.
        _sunFade = Mathf.MoveTowards(_sunFade, sunWant ? 1f : 0f, Time.deltaTime / 2.5f);
        _moonFade = Mathf.MoveTowards(_moonFade, moonWant ? 1f : 0f, Time.deltaTime / 4f);

        // Roots are hidden only once fully faded, so fade-outs play to the end.
        if (_sunFade <= 0f && _moonFade <= 0f)
        {
            if (_sunRoot && _sunRoot.activeSelf) _sunRoot.SetActive(false);
            if (_moonRoot && _moonRoot.activeSelf) _moonRoot.SetActive(false);
            return;
        }
        // The direction is fetched again because sunWant can be false while a surface is still
        // fading. If it fails, last frame's placement is kept.
        if (!cam || !SunDir(eclipse, out var dir)) return;

        Ensure();

        // Keep the surfaces inside the far clip
        Vector3 camPos = cam.transform.position;
        // At 520 m and a size of 2 degrees: 2 × 520 × tan(1°) ≈ 18.2 m. The 0.9 keeps it inside
        // the far clip, so a 400 m far plane gives 360 m.
        float dist = Mathf.Min(Distance, cam.farClipPlane * 0.9f);

        // The configured angular size, at least half a degree
        float size = 2 * dist * Mathf.Tan(
            Mathf.Max(0.5f, Cfg.MoonSize.Value) * 0.5f * Mathf.Deg2Rad);

        // Each surface is its own root, so they can come and go at different times
        _sunRoot.SetActive(_sunFade > 0f);
        if (_sunFade > 0f)
        {
            // The sun is drawn 10% larger than the moon.
            Place(_sunRoot, camPos, dir, dist, size * 1.1f);

            // the corona "breathes" very slowly, like a watched flame
            float breathe = 0.93f + 0.07f * Mathf.Sin(Time.time * 0.8f);
            // The breathing ranges from 0.86 to 1.0, one cycle about every 7.9 s.
            if (eclipse)
            {
                _sunDisc.color = new Color(0.02f, 0f, 0f, _sunFade);
                _sunCorona.color = new Color(1f, 0.45f, 0.1f, 0.95f * _sunFade * breathe);
                _sunHalo.color = new Color(0.7f, 0.12f, 0.03f, 0.4f * _sunFade);
                _sunHalo.transform.localScale = Vector3.one * 5.5f;
            }
            else
            {
                Color toDisc = redSun ? new Color(1.0f, 0.20f, 0.10f) : new Color(0.96f, 0.97f, 1f);
                Color toHalo = redSun ? new Color(1.0f, 0.25f, 0.08f, 0.6f) : new Color(0.9f, 0.93f, 1f, 0.22f);
                // The colors ease toward their targets across frames instead of snapping when the
                // red sun toggles.
                float t = Time.deltaTime * 0.8f;
                _discCol = Color.Lerp(_discCol, toDisc, t);
                _haloCol = Color.Lerp(_haloCol, toHalo, t);
                _sunDisc.color = new Color(_discCol.r, _discCol.g, _discCol.b, _sunFade * (redSun ? 1f : 0.85f));
                // Zero alpha hides the corona outside the eclipse.
                _sunCorona.color = new Color(1f, 0.5f, 0.2f, 0f);
                _sunHalo.color = new Color(_haloCol.r, _haloCol.g, _haloCol.b, _haloCol.a * _sunFade * (redSun ? breathe : 1f));
                _sunHalo.transform.localScale = Vector3.one * (redSun ? 7f : 4f);
            }
        }
        _moonRoot.SetActive(_moonFade > 0f);
        if (_moonFade > 0f)
        {
            // Opposite the sun's bearing, raised above the horizon
            Vector3 away = Geo.Flat(-dir);
            // A sun straight up or down has no flat bearing, so a fixed one is used.
            if (away.sqrMagnitude < 1e-2f) away = Vector3.forward;

            // The moon sits about 27 degrees above the horizon, since atan(0.45 / 0.9) ≈ 26.6°.
            Vector3 moonDir = (away.normalized * 0.9f + Vector3.up * 0.45f).normalized;
            Place(_moonRoot, camPos, moonDir, dist, size);
            _moonDisc.color = new Color(0.88f, 0.9f, 0.96f, 0.7f * _moonFade);
            _moonHalo.color = new Color(0.85f, 0.9f, 1f, 0.15f * _moonFade);
        }
    }

    /// <summary>Which way to put the solar surface, taken from the moon's direction.
    /// During the eclipse a bearing below the horizon is flipped so the disc stays up.</summary>
    static bool SunDir(bool eclipse, out Vector3 dir)
    {
        if (!BloodMoon.MoonDir(out dir)) return false;
        if (eclipse && dir.y < 0f) dir = -dir;
        return true;
    }

    /// <summary>Puts a root at a fixed distance from the camera in the given direction,
    /// facing away from the eye, at the given size.</summary>
    static void Place(GameObject root, Vector3 camPos, Vector3 dir, float dist, float size)
    {
        Vector3 pos = camPos + dir.normalized * dist;
        root.transform.position = pos;
        root.transform.rotation = Quaternion.LookRotation(pos - camPos);
        root.transform.localScale = Vector3.one * size;
    }

    void Ensure()
    {
        // Both roots are built together, so the sun root alone tells whether setup has run.
        if (_sunRoot) return;
        // The sprites are shared with BloodMoon and built on first use.
        if (!BloodMoon._discSprite) BloodMoon.BuildSprites();

        // Parented to this object, not the camera

        _sunRoot = new GameObject("Hati_DaySun");
        _sunRoot.transform.SetParent(transform, false);
        _sunHalo = Layer(_sunRoot, "Halo", BloodMoon._haloSprite, 0, 6f);
        _sunDisc = Layer(_sunRoot, "Disc", BloodMoon._discSprite, 1, 1f);
        _sunCorona = Layer(_sunRoot, "Corona", BloodMoon._coronaSprite, 2, 1.6f);

        _moonRoot = new GameObject("Hati_DayMoon");
        _moonRoot.transform.SetParent(transform, false);
        _moonHalo = Layer(_moonRoot, "Halo", BloodMoon._haloSprite, 0, 3f);
        _moonDisc = Layer(_moonRoot, "Disc", BloodMoon._discSprite, 1, 1f);
    }

    static SpriteRenderer Layer(GameObject root, string name, Sprite s, int order, float scale)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        go.transform.localScale = Vector3.one * scale;
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = s;
        sr.sortingOrder = order;
        sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return sr;
    }
}
