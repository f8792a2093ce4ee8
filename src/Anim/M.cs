using System;

namespace Hati.Anim
{
    /// <summary>
    /// Float helpers for the animation code. Angles are in degrees unless the name says radians.
    /// </summary>
    internal static class M
    {
        public const float Pi = 3.14159274f;
        public const float Rad2Deg = 57.29578f;
        public const float Deg2Rad = 0.0174532924f;

        public static float Abs(float x) { return Math.Abs(x); }
        // 1 for zero and above, -1 below.
        public static float Sign(float x) { return x >= 0f ? 1f : -1f; }
        public static float Sqrt(float x) { return (float)Math.Sqrt(x); }
        public static float Sin(float x) { return (float)Math.Sin(x); }
        public static float Cos(float x) { return (float)Math.Cos(x); }
        public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
        public static float Pow(float x, float p) { return (float)Math.Pow(x, p); }
        public static float Clamp(float x, float lo, float hi) { return x < lo ? lo : x > hi ? hi : x; }
        public static float Clamp01(float x) { return x < 0f ? 0f : x > 1f ? 1f : x; }

        // Smoothstep of the clamped argument: 0 below 0, 1 above 1, flat at both ends.
        public static float S(float x) { x = Clamp01(x); return x * x * (3f - 2f * x); }
        // Quintic smoothstep of the clamped argument: flat speed and acceleration at both ends.
        public static float S5(float x) { x = Clamp01(x); return x * x * x * (x * (x * 6f - 15f) + 10f); }
        public static float LerpU(float a, float b, float t) { return a + (b - a) * t; }
        public static float InvLerp(float a, float b, float x) { return (x - a) / (b - a); }
        public static float Frac(float x) { return x - (float)Math.Floor(x); }

        // Shortest signed turn from current to target, in -180..180.
        public static float DeltaAngle(float current, float target)
        {
            float d = (target - current) - (float)Math.Floor((target - current) / 360f) * 360f;
            if (d > 180f) d -= 360f;
            return d;
        }

        // Frame-rate independent approach: the gap shrinks by e^(-rate·dt) each step.
        public static float Damp(float cur, float target, float rate, float dt)
        {
            return cur + (target - cur) * (1f - (float)Math.Exp(-rate * dt));
        }
        public static V3 Damp(V3 cur, V3 target, float rate, float dt)
        {
            return cur + (target - cur) * (1f - (float)Math.Exp(-rate * dt));
        }

        // Smooth bell: 0 outside [a, b], 1 at the middle.
        public static float Bump(float x, float a, float b)
        {
            if (x <= a || x >= b) return 0f;
            float u = (x - a) / (b - a);
            return 0.5f - 0.5f * (float)Math.Cos(2.0 * Math.PI * u);
        }

        // Eases in over a..b and out over c..d.
        public static float Window(float x, float a, float b, float c, float d)
        {
            return S((x - a) / (b - a)) * (1f - S((x - c) / (d - c)));
        }

        // Smooth value noise in [-1, 1]: hashed values at whole t, eased between them.
        public static float Noise(float t, float seed)
        {
            float i = (float)Math.Floor(t);
            float f = t - i;
            float u = f * f * f * (f * (f * 6f - 15f) + 10f);
            return LerpU(Hash((int)i, seed), Hash((int)i + 1, seed), u);
        }

        static float Hash(int i, float seed)
        {
            unchecked
            {
                uint h = (uint)i * 374761393u + (uint)(int)(seed * 1013f) * 668265263u;
                h = (h ^ (h >> 13)) * 1274126177u;
                h ^= h >> 16;
                return h / 4294967295f * 2f - 1f;
            }
        }
    }
}
