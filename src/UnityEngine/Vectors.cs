/*
 * Value types for 2D and 3D maths. Vector3 carries most operations: length and normalizing,
 * projection, interpolation, turning toward a target, and a damped spring. Turn is shared by Slerp
 * and RotateTowards and leans on Quaternion.AngleAxis for the rotation itself. SmoothDamp reads
 * Time.deltaTime, so it assumes one call per frame. Equality comes in two kinds: == tolerates a
 * small distance, while Equals and GetHashCode compare exactly.
 */
using System;
using System.Globalization;

namespace UnityEngine
{
    // ==================== Vector3 ===================================================================
    // Unity's left-handed space: x right, y up, z forward. == is equal within 1e-5.
    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) { this.x = x; this.y = y; z = 0f; }

        public float this[int i]
        {
            get => i switch { 0 => x, 1 => y, 2 => z, _ => throw new IndexOutOfRangeException("Invalid Vector3 index!") };
            set
            {
                switch (i)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    default: throw new IndexOutOfRangeException("Invalid Vector3 index!");
                }
            }
        }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 down => new(0f, -1f, 0f);
        public static Vector3 left => new(-1f, 0f, 0f);
        public static Vector3 right => new(1f, 0f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public static Vector3 back => new(0f, 0f, -1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => Normalize(this);
        /// <summary>
        /// Unlike normalized, this overwrites the vector it is called on.
        /// </summary>
        public void Normalize() => this = Normalize(this);

        public static Vector3 Normalize(Vector3 v)
        {
            float m = v.magnitude;
            // Anything shorter than 1e-5 becomes zero rather than being divided into huge or NaN
            // components.
            return m > 1e-5f ? v / m : zero;
        }

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));
        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) =>
            new(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 Project(Vector3 v, Vector3 onNormal)
        {
            float d = Dot(onNormal, onNormal);
            return d < Mathf.Epsilon ? zero : onNormal * (Dot(v, onNormal) / d);
        }

        public static Vector3 ClampMagnitude(Vector3 v, float max)
        {
            float sq = v.sqrMagnitude;
            // Comparing squared lengths avoids a square root when no clamping is needed.
            return sq > max * max ? v * (max / MathF.Sqrt(sq)) : v;
        }

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDelta)
        {
            Vector3 d = target - current;
            float sq = d.sqrMagnitude;
            // A negative maxDelta skips the early return and moves away from target. For example,
            // current 0, target (3,4,0) and maxDelta 2 give (1.2,1.6,0).
            if (sq == 0f || (maxDelta >= 0f && sq <= maxDelta * maxDelta)) return target;
            return current + d * (maxDelta / MathF.Sqrt(sq));
        }

        // Unsigned angle in degrees, 0..180.
        public static float Angle(Vector3 from, Vector3 to)
        {
            // The square root of the product of the squared lengths equals the product of the
            // lengths, with one square root instead of two.
            float den = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            if (den < 1e-15f) return 0f;
            return MathF.Acos(Mathf.Clamp(Dot(from, to) / den, -1f, 1f)) * Mathf.Rad2Deg;
        }

        // Angle signed by which way it turns about axis (left-handed: clockwise seen from the tip).
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis) =>
            Angle(from, to) * Mathf.Sign(Dot(axis, Cross(from, to)));

        // Turns the direction along the great circle and lerps the length.
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t) => Turn(a, b, Mathf.Clamp01(t), float.MaxValue, float.MaxValue);

        // Turns current toward target by at most maxRadians, and changes its length by at most maxMagnitude.
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadians, float maxMagnitude) =>
            Turn(current, target, 1f, maxRadians, maxMagnitude);

        /// <summary>
        /// Slerp calls this with t in 0..1 and no limits. RotateTowards calls it with t = 1 and
        /// uses the maxRad and maxMag caps.
        /// </summary>
        static Vector3 Turn(Vector3 a, Vector3 b, float t, float maxRad, float maxMag)
        {
            float ma = a.magnitude, mb = b.magnitude;
            // A near-zero vector has no direction to turn. This falls back to a straight move,
            // capped when t is 1, or to a plain lerp otherwise.
            if (ma < 1e-6f || mb < 1e-6f) return t >= 1f ? MoveTowards(a, b, maxMag) : LerpUnclamped(a, b, t);
            Vector3 da = a / ma, db = b / mb;
            float ang = MathF.Acos(Mathf.Clamp(Dot(da, db), -1f, 1f));
            // The angle covered is t times the full angle, but never more than maxRad.
            float step = MathF.Min(ang * t, maxRad);
            float mag = t >= 1f ? Mathf.MoveTowards(ma, mb, maxMag) : ma + (mb - ma) * t;
            // The directions already agree, so only the length changes.
            if (ang < 1e-6f) return da * mag;
            Vector3 axis = Cross(da, db);
            // Opposite directions: any axis at right angles will do.
            if (axis.sqrMagnitude < 1e-12f) axis = Cross(da, MathF.Abs(da.x) < 0.9f ? right : up);
            // The axis da × db turns da toward db, so step radians about it moves along the great
            // circle.
            return Quaternion.AngleAxis(step * Mathf.Rad2Deg, axis) * da * mag;
        }

        // Critically damped spring toward target (the game programming gems 4 form Unity uses).
        public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 velocity, float smoothTime, float maxSpeed)
        {
            float dt = Time.deltaTime;
            // The floor keeps omega = 2 / smoothTime finite.
            smoothTime = MathF.Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime, k = omega * dt;
            // This polynomial approximates exp(-k). For example, smoothTime 0.2 and dt 0.02 give
            // omega 10 and k 0.2, so exp ≈ 0.819 (exp(-0.2) ≈ 0.8187).
            float exp = 1f / (1f + k + 0.48f * k * k + 0.235f * k * k * k);
            // Limiting the offset to maxSpeed * smoothTime caps the speed the spring can reach.
            Vector3 change = ClampMagnitude(current - target, maxSpeed * smoothTime);
            Vector3 goal = target;
            // The target is moved so the clamped offset is what the spring closes. The original
            // target is kept in goal for the overshoot test.
            target = current - change;
            Vector3 temp = (velocity + change * omega) * dt;
            velocity = (velocity - temp * omega) * exp;
            Vector3 output = target + (change + temp) * exp;
            // Do not overshoot the goal.
            if (Dot(goal - current, output - goal) > 0f)
            {
                // Landing exactly on goal with zero velocity stops the spring from oscillating
                // back.
                output = goal;
                velocity = zero;
            }
            return output;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        /// <summary>
        /// 9.99999944E-11 is about (1e-5)², so the squared-distance test matches the 1e-5 tolerance
        /// without a square root.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        /// <summary>
        /// Equals is exact, unlike ==. Dictionaries and hash sets therefore treat two vectors 1e-6
        /// apart as different keys.
        /// </summary>
        public bool Equals(Vector3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        /// <summary>
        /// The invariant culture always writes a dot as the decimal separator, with two places.
        /// </summary>
        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    // ==================== Vector2 ===================================================================
    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
        public static Vector2 up => new(0f, 1f);

        public float sqrMagnitude => x * x + y * y;
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public Vector2 normalized
        {
            get
            {
                float m = magnitude;
                // Below 1e-5 the result is zero rather than NaN, the same rule as Vector3.
                return m > 1e-5f ? this / m : zero;
            }
        }

        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t)
        {
            // t is clamped, so values outside 0..1 stop at a or b.
            t = Mathf.Clamp01(t);
            return new(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
        }
        public static Vector2 ClampMagnitude(Vector2 v, float max)
        {
            float sq = v.sqrMagnitude;
            return sq > max * max ? v * (max / MathF.Sqrt(sq)) : v;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

        public bool Equals(Vector2 o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is Vector2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    // ==================== Vector2Int / Vector4 ======================================================
    public struct Vector2Int
    {
        public int x, y;

        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public struct Vector4
    {
        public float x, y, z, w;
    }
}
