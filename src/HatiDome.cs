using UnityEngine;

namespace Hati;

/// <summary>
/// A dark dome around the camera that closes the sky during an eclipse. It fades in
/// while an eclipse is active and the local player is outdoors, and fades out otherwise.
/// </summary>
public class HatiDome : MonoBehaviour
{
    const float Radius = 250f;

    GameObject _dome;
    Material _mat;
    float _fade;

    void LateUpdate()
    {
        var player = Player.m_localPlayer;
        bool want = FxDebug.Dome && HatiSky.EclipseActive
                    && player && !player.InInterior();
        // A full fade takes 3 s either way.
        _fade = Mathf.MoveTowards(_fade, want ? 1f : 0f, Time.deltaTime / 3f);

        if (_fade <= 0f)
        {
            if (_dome && _dome.activeSelf) _dome.SetActive(false);
            return;
        }

        var cam = Camera.main;
        if (!cam) return;
        if (!Ensure()) return;
        if (!_dome.activeSelf) _dome.SetActive(true);

        // Sized to stay inside the far clip
        float dist = Mathf.Min(Radius, cam.farClipPlane * 0.8f);
        _dome.transform.position = cam.transform.position;
        _dome.transform.localScale = Vector3.one * (2 * dist);

        Color c = HatiSky.SolarActive
            ? new Color(0.04f, 0.015f, 0.01f)
            : new Color(0.010f, 0f, 0f);
        // Fading is done only through alpha. The tint stays the same.
        c.a = _fade;
        _mat.color = c;
    }

    bool Ensure()
    {
        if (_dome) return true;
        // Sprites/Default draws both faces, so the sphere shows from inside.
        var shader = Shader.Find("Sprites/Default");
        if (!shader) return false;

        _dome = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        _dome.name = "Hati_EclipseDome";
        // The collider is removed so the dome doesn't block physics around the player.
        Object.Destroy(_dome.GetComponent<Collider>());
        _dome.transform.SetParent(transform, false);

        _mat = new Material(shader);
        _mat.name = "Hati_EclipseDome";
        // Queue 2999 draws after opaque geometry and before the transparent queue at 3000.
        _mat.renderQueue = 2999;   // just before the transparent queue

        var mr = _dome.GetComponent<MeshRenderer>();
        mr.sharedMaterial = _mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        return true;
    }

    void OnDestroy()
    {
        // The material was made with new and is not freed with the dome, so it is destroyed here.
        if (_mat) Object.Destroy(_mat);
    }
}
