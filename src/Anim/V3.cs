using System;

namespace Hati.Anim
{
    /// <summary>
    /// Plain 3-component vector in the engine's left-handed frame (x right, y up, z forward).
    /// </summary>
    internal struct V3
    {
        public float x, y, z;

        public V3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static readonly V3 Up = new V3(0f, 1f, 0f);
        public static readonly V3 Fwd = new V3(0f, 0f, 1f);
        public static readonly V3 Right = new V3(1f, 0f, 0f);
        public static readonly V3 Zero = new V3(0f, 0f, 0f);

        public float SqrLength => x * x + y * y + z * z;
        public float Length => (float)Math.Sqrt(x * x + y * y + z * z);
        // A near-zero vector gives zero rather than NaN.
        public V3 Normalized { get { float l = Length; return l > 1e-5f ? this / l : Zero; } }
        public V3 Flat => new V3(x, 0f, z);

        public static float Dist(V3 a, V3 b) { return (a - b).Length; }
        public static float Dot(V3 a, V3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        // Same formula as the engine's: in its left-handed frame Cross(Right, Up) is Fwd.
        public static V3 Cross(V3 a, V3 b)
        {
            return new V3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }
        public static V3 ProjectOnPlane(V3 v, V3 n)
        {
            float nn = Dot(n, n);
            if (nn < 1e-12f) return v;
            return v - n * (Dot(v, n) / nn);
        }
        // t is clamped to 0..1.
        public static V3 Lerp(V3 a, V3 b, float t)
        {
            t = t < 0f ? 0f : t > 1f ? 1f : t;
            return new V3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }

        public static V3 operator +(V3 a, V3 b) { return new V3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static V3 operator -(V3 a, V3 b) { return new V3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static V3 operator -(V3 a) { return new V3(-a.x, -a.y, -a.z); }
        public static V3 operator *(V3 a, float k) { return new V3(a.x * k, a.y * k, a.z * k); }
        public static V3 operator /(V3 a, float k) { return new V3(a.x / k, a.y / k, a.z / k); }
    }
}
