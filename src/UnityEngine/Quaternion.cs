/*
 * Unit quaternions for rotation. AngleAxis is the building block for Euler; LookRotation uses
 * FromAxes or FromToRotation. Normalized re-normalizes most built results. The eulerAngles
 * property reads angles back through the rotation-matrix entries. Slerp and RotateTowards
 * interpolate along the shorter arc. Inverse and the operators assume unit length.
 */
using System;

namespace UnityEngine
{
    // ==================== Quaternion ================================================================
    // Unity's rotations: angles in degrees, left-handed, Euler applied Z, then X, then Y.
    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            axis = axis.normalized;
            // The quaternion carries the half angle. For example, 90° about up gives (0, 0.7071,
            // 0, 0.7071).
            float h = angle * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
            return new(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(h));
        }

        /// <summary>
        /// With a * b applying b first, this product applies z, then x, then y.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);

        // The Z-X-Y angles of this rotation, each in 0..360.
        public Vector3 eulerAngles
        {
            get
            {
                float xx = x * x, yy = y * y, zz = z * z;
                // Only the five rotation-matrix entries the angle formulas need are formed from
                // the quaternion.
                float m00 = 1f - 2f * (yy + zz), m02 = 2f * (x * z + w * y), m10 = 2f * (x * y + w * z);
                float m11 = 1f - 2f * (xx + zz), m12 = 2f * (y * z - w * x), m20 = 2f * (x * z - w * y);
                float m22 = 1f - 2f * (xx + yy);
                // The clamp keeps rounding just past ±1 from making Asin return NaN.
                float ex = MathF.Asin(Mathf.Clamp(-m12, -1f, 1f)), ey, ez;
                if (MathF.Abs(m12) < 0.99999f)
                {
                    ey = MathF.Atan2(m02, m22);
                    ez = MathF.Atan2(m10, m11);
                }
                else
                {
                    // Looking straight up or down: Y and Z turn about the same axis, so Z takes 0.
                    ey = MathF.Atan2(-m20, m00);
                    ez = 0f;
                }
                return new(Wrap(ex * Mathf.Rad2Deg), Wrap(ey * Mathf.Rad2Deg), Wrap(ez * Mathf.Rad2Deg));
            }
        }

        static float Wrap(float a)
        {
            a %= 360f;
            if (a < 0f) a += 360f;
            // For example, -90 becomes 270. A tiny negative can round to exactly 360 after adding
            // 360, which then becomes 0.
            return a >= 360f ? 0f : a + 0f;    // + 0 turns -0 into 0
        }

        // Rotation whose +z looks along forward and whose +y leans to up.
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 f = forward.normalized;
            // A zero forward has no direction, so identity is returned.
            if (f.sqrMagnitude < 1e-10f) return identity;
            Vector3 r = Vector3.Cross(up, f);
            // Forward along up: no plane to lean in, so take the shortest turn from +z.
            if (r.sqrMagnitude < 1e-12f) return FromToRotation(Vector3.forward, f);
            r = r.normalized;
            // Up is rebuilt as f × r, so the three columns are orthonormal even when the given up
            // was not at right angles to forward.
            return FromAxes(r, Vector3.Cross(f, r), f);
        }

        // Quaternion of the rotation matrix whose columns are r, u, f.
        static Quaternion FromAxes(Vector3 r, Vector3 u, Vector3 f)
        {
            float tr = r.x + u.y + f.z;
            Quaternion q;
            // Each branch divides by s built from the largest of the trace and the three diagonal
            // terms, which keeps s well away from zero. For example, the identity axes give tr =
            // 3, s = 4, and w = 1.
            if (tr > 0f)
            {
                float s = MathF.Sqrt(tr + 1f) * 2f;
                q = new((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            else if (r.x > u.y && r.x > f.z)
            {
                float s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
                q = new(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            else if (u.y > f.z)
            {
                float s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
                q = new((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            else
            {
                float s = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
                q = new((f.x + r.z) / s, (f.y + u.z) / s, 0.25f * s, (r.y - u.x) / s);
            }
            return q.Normalized();
        }

        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Vector3 a = from.normalized, b = to.normalized;
            float d = Vector3.Dot(a, b);
            if (d < -0.999999f)
            {
                // Opposite: half a turn about any axis at right angles to from.
                Vector3 axis = Vector3.Cross(a, MathF.Abs(a.x) < 0.9f ? Vector3.right : Vector3.up);
                return AngleAxis(180f, axis);
            }
            Vector3 c = Vector3.Cross(a, b);
            // Cross product plus (1 + dot), once normalized, is the half-angle quaternion. For
            // example, from right to forward: c = (0,-1,0) and d = 0, giving (0,-0.707,0,0.707),
            // which is -90° about up.
            return new Quaternion(c.x, c.y, c.z, 1f + d).Normalized();
        }

        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static float Angle(Quaternion a, Quaternion b)
        {
            float d = MathF.Min(MathF.Abs(Dot(a, b)), 1f);
            // The absolute value is taken because q and -q are the same rotation. The quaternion
            // dot is the cosine of half the angle, hence the factor 2.
            return d > 1f - 1e-6f ? 0f : MathF.Acos(d) * 2f * Mathf.Rad2Deg;
        }

        /// <summary>
        /// This is the conjugate, which equals the inverse only for a unit quaternion.
        /// </summary>
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        // Spherical interpolation the short way round, t clamped to 0..1.
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));
        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            float d = Dot(a, b);
            // Negating b (the same rotation) makes the path take the short way round.
            if (d < 0f) { b = new(-b.x, -b.y, -b.z, -b.w); d = -d; }
            float ka, kb;
            // When the two are almost equal, sin(th) is near zero, so plain linear weights are
            // used; the result is normalized afterwards.
            if (d > 0.9995f) { ka = 1f - t; kb = t; }
            else
            {
                float th = MathF.Acos(d), s = MathF.Sin(th);
                ka = MathF.Sin((1f - t) * th) / s;
                kb = MathF.Sin(t * th) / s;
            }
            return new Quaternion(a.x * ka + b.x * kb, a.y * ka + b.y * kb, a.z * ka + b.z * kb, a.w * ka + b.w * kb).Normalized();
        }

        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegrees)
        {
            float angle = Angle(from, to);
            if (angle == 0f) return to;
            // The step is a fraction of the remaining angle. For example, 90° apart with
            // maxDegrees 30 gives t = 1/3. A negative maxDegrees gives a negative t and turns away
            // from to.
            return SlerpUnclamped(from, to, MathF.Min(1f, maxDegrees / angle));
        }

        Quaternion Normalized()
        {
            float m = MathF.Sqrt(Dot(this, this));
            // A near-zero quaternion has no direction, so identity is returned.
            return m < 1e-12f ? identity : new(x / m, y / m, z / m, w / m);
        }

        // a * b applies b first, then a.
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w(qv x v) + 2 qv x (qv x v)
            Vector3 u = new(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            // For a unit q this equals q v q⁻¹ but uses two cross products instead of two full
            // quaternion products.
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }
}
