using UnityEngine;

namespace Hati
{
    /// <summary>
    /// A ring laid on the ground around a point, blinking brighter and wider until it
    /// is destroyed at the end of its life.
    /// </summary>
    internal class TellRing : MonoBehaviour
    {
        public float Radius = 12f;
        public float Life = 1.15f;
        public Color Tint = new Color(0.6f, 0.85f, 1f);

        /// <summary>True for a calm reading: the ring swells slowly once instead of blinking.</summary>
        public bool Calm;

        /// <summary>Wide rings get more segments.</summary>
        private int Segments => Radius > 20f ? 140 : 72;
        private LineRenderer _line;
        private float _t;

        void Start()
        {
            _line = gameObject.AddComponent<LineRenderer>();
            _line.material = HatiFx.Unlit;
            _line.loop = true;
            _line.useWorldSpace = true;
            _line.alignment = LineAlignment.TransformZ;
            // With TransformZ alignment the ribbon faces the transform's Z axis, so tipping it 90
            // degrees lays the ribbon flat on the ground.
            transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            _line.positionCount = Segments;
            _line.widthMultiplier = 0.35f;
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The points are laid once, here. Changing Radius or moving the object afterwards does
            // not move the ring.
            for (int i = 0; i < Segments; i++)
            {
                float a = i * Mathf.PI * 2f / Segments;
                Vector3 p = transform.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Radius;
                // The ground is never level: follow its height at every segment.
                p.y = ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(p) : p.y;
                _line.SetPosition(i, p + new Vector3(0f, 0.25f, 0f));
            }
            Destroy(gameObject, Life);
        }

        void Update()
        {
            if (!_line) return;
            _t += Time.deltaTime;
            // The floor of 0.1 keeps a zero or negative Life from dividing by zero. f runs from 0
            // to 1 over the ring's life.
            float f = Mathf.Clamp01(_t / Mathf.Max(0.1f, Life));
            if (Calm)
            {
                // One slow swell, never a pulse: it rises smoothly from nothing and falls back.
                float swell = Mathf.Sin(f * Mathf.PI) * (0.75f + 0.25f * Mathf.Sin(_t * 3f));
                // The swell is 0 at birth and at death and peaks at mid-life. The 3 rad/s wobble
                // scales it between 0.5 and 1.
                Color ring = new Color(Tint.r, Tint.g, Tint.b, Mathf.Clamp01(swell));
                _line.startColor = ring; _line.endColor = ring;
                _line.widthMultiplier = 0.3f;
                return;
            }
            // The blink speeds up from 14 to 32 rad/s as life runs out. Brightness swings between
            // 0.1 and 1.
            float blink = 0.55f + 0.45f * Mathf.Sin(_t * (14f + 18f * f));
            // Alpha starts at 0.35 and is full once f reaches 0.65.
            Color c = new Color(Tint.r, Tint.g, Tint.b, Mathf.Clamp01(0.35f + f) * blink);
            _line.startColor = c; _line.endColor = c;
            // The width grows from 0.25 to 0.65 over the life.
            _line.widthMultiplier = 0.25f + 0.4f * f;
        }
    }

    /// <summary>Drags a hand-placed light back to zero so a flash never ends as a floating lamp.</summary>
    internal class FlashFade : MonoBehaviour
    {
        private Light _light;
        private float _start, _t;

        internal float Seconds = 1f;

        /// <summary>
        /// The starting intensity is captured on the first frame, so the light must be set before
        /// then.
        /// </summary>
        void Start() { _light = GetComponent<Light>(); if (_light) _start = _light.intensity; }

        void Update()
        {
            if (!_light) return;
            _t += Time.deltaTime;
            float k = Mathf.Clamp01(_t / Mathf.Max(0.05f, Seconds));
            // The fall is quadratic: at half of Seconds 75% is left. k clamps at 1, so the light
            // holds at zero after that.
            _light.intensity = _start * (1f - k * k);
        }
    }
}
