using System;

namespace Hati.Anim
{
    /// <summary>
    /// Rotation quaternion laid out and composed as the engine's (x, y, z, w): a * b turns by b
    /// first, then by a.
    /// </summary>
    internal struct Q
    {
        public float x, y, z, w;

        public Q(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static readonly Q Identity = new Q(0f, 0f, 0f, 1f);

        public Q Inverse
        {
            get
            {
                float n = x * x + y * y + z * z + w * w;
                if (n < 1e-12f) return Identity;
                return new Q(-x / n, -y / n, -z / n, w / n);
            }
        }
        public Q Normalized
        {
            get
            {
                float l = (float)Math.Sqrt(x * x + y * y + z * z + w * w);
                if (l < 1e-6f) return Identity;
                return new Q(x / l, y / l, z / l, w / l);
            }
        }

        public static Q operator *(Q a, Q b)
        {
            return new Q(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }
        // Turns v by the rotation (the rotation matrix of a unit quaternion applied to v).
        public static V3 operator *(Q q, V3 v)
        {
            float x2 = q.x * 2f, y2 = q.y * 2f, z2 = q.z * 2f;
            float xx = q.x * x2, yy = q.y * y2, zz = q.z * z2;
            float xy = q.x * y2, xz = q.x * z2, yz = q.y * z2;
            float wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
            return new V3(
                (1f - (yy + zz)) * v.x + (xy - wz) * v.y + (xz + wy) * v.z,
                (xy + wz) * v.x + (1f - (xx + zz)) * v.y + (yz - wx) * v.z,
                (xz - wy) * v.x + (yz + wx) * v.y + (1f - (xx + yy)) * v.z);
        }

        // Angle in degrees about the axis; a zero axis gives the identity.
        public static Q AngleAxis(float degrees, V3 axis)
        {
            V3 n = axis.Normalized;
            if (n.SqrLength < 0.5f) return Identity;
            float h = degrees * M.Deg2Rad * 0.5f, s = (float)Math.Sin(h);
            return new Q(n.x * s, n.y * s, n.z * s, (float)Math.Cos(h));
        }

        // Shortest arc turning from onto to. Opposite vectors turn half a circle about an axis
        // square to from.
        public static Q FromTo(V3 from, V3 to)
        {
            V3 a = from.Normalized, b = to.Normalized;
            if (a.SqrLength < 0.5f || b.SqrLength < 0.5f) return Identity;
            float d = V3.Dot(a, b);
            if (d < -0.999999f)
            {
                V3 axis = V3.Cross(V3.Right, a);
                if (axis.SqrLength < 1e-6f) axis = V3.Cross(V3.Up, a);
                return AngleAxis(180f, axis);
            }
            V3 c = V3.Cross(a, b);
            return new Q(c.x, c.y, c.z, 1f + d).Normalized;
        }

        // The rotation whose matrix has a, b and c as its columns: it turns the x, y and z axes
        // onto a, b and c.
        public static Q FromBasis(V3 a, V3 b, V3 c)
        {
            float m00 = a.x, m10 = a.y, m20 = a.z;
            float m01 = b.x, m11 = b.y, m21 = b.z;
            float m02 = c.x, m12 = c.y, m22 = c.z;
            float tr = m00 + m11 + m22;
            Q q;
            if (tr > 0f)
            {
                float s = (float)Math.Sqrt(tr + 1f) * 2f;
                q = new Q((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
                q = new Q(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
                q = new Q((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                float s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
                q = new Q((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
            }
            return q.Normalized;
        }

        static float Dot(Q a, Q b) { return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w; }

        // Angle in degrees between two rotations.
        public static float Angle(Q a, Q b)
        {
            float d = Math.Min(Math.Abs(Dot(a, b)), 1f);
            return d > 1f - 1e-6f ? 0f : (float)Math.Acos(d) * 2f * M.Rad2Deg;
        }

        // Spherical interpolation along the shorter way; t is clamped to 0..1.
        public static Q Slerp(Q a, Q b, float t)
        {
            t = t < 0f ? 0f : t > 1f ? 1f : t;
            float d = Dot(a, b);
            if (d < 0f) { b = new Q(-b.x, -b.y, -b.z, -b.w); d = -d; }
            float ka, kb;
            if (d > 0.9995f) { ka = 1f - t; kb = t; }
            else
            {
                float th = (float)Math.Acos(d), s = (float)Math.Sin(th);
                ka = (float)Math.Sin((1f - t) * th) / s; kb = (float)Math.Sin(t * th) / s;
            }
            return new Q(a.x * ka + b.x * kb, a.y * ka + b.y * kb, a.z * ka + b.z * kb, a.w * ka + b.w * kb).Normalized;
        }
    }
}
