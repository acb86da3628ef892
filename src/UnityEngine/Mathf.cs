/*
 * Float maths in Unity's style, mostly thin wrappers over MathF that add clamping or a fixed rule
 * for edge cases. The angle helpers build on Repeat and DeltaAngle, and PerlinNoise reads a
 * permutation table that MakePerm fills once when the class is first used; nothing else is shared
 * between calls.
 */
using System;

namespace UnityEngine
{
    // ==================== Mathf =====================================================================
    // Float maths with Unity's names and rules (clamped Lerp, banker's rounding, Sign(0) = 1).
    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public const float Epsilon = float.Epsilon;

        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Tan(float f) => MathF.Tan(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Abs(float f) => MathF.Abs(f);
        public static int Abs(int i) => Math.Abs(i);
        public static float Exp(float p) => MathF.Exp(p);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Log(float f) => MathF.Log(f);
        public static float Log10(float f) => MathF.Log10(f);
        /// <summary>
        /// MathF.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4; RoundToInt follows
        /// the same rule.
        /// </summary>
        public static float Round(float f) => MathF.Round(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        /// <summary>
        /// -0f &gt;= 0f holds, so negative zero also gives 1.
        /// </summary>
        public static float Sign(float f) => f >= 0f ? 1f : -1f;

        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(params float[] v)
        {
            // An empty argument list gives 0 rather than an exception.
            if (v.Length == 0) return 0f;
            float m = v[0];
            for (int i = 1; i < v.Length; i++) if (v[i] < m) m = v[i];
            return m;
        }
        public static float Max(params float[] v)
        {
            if (v.Length == 0) return 0f;
            float m = v[0];
            for (int i = 1; i < v.Length; i++) if (v[i] > m) m = v[i];
            return m;
        }

        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        /// <summary>
        /// Because t is clamped, the result never leaves the range between a and b: Lerp(0, 10,
        /// 1.5) is 10.
        /// </summary>
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        /// <summary>
        /// Equal ends would divide by zero, so they give 0.
        /// </summary>
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;

        // Hermite ease between from and to.
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            // This is 3t² − 2t³; for example, t = 0.25 gives 0.1875 − 0.03125 = 0.15625.
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            // Within one step it snaps to the target, so it never overshoots.
            if (Abs(target - current) <= maxDelta) return target;
            return current + Sign(target - current) * maxDelta;
        }

        // Shortest difference between two angles in degrees, in -180..180.
        public static float DeltaAngle(float current, float target)
        {
            // DeltaAngle(350, 10) takes Repeat(-340, 360) = 20; DeltaAngle(10, 350) takes 340,
            // which exceeds 180 and becomes -20.
            float d = Repeat(target - current, 360f);
            if (d > 180f) d -= 360f;
            return d;
        }

        public static float MoveTowardsAngle(float current, float target, float maxDelta)
        {
            float d = DeltaAngle(current, target);
            // Within one step the target is returned as given; otherwise the move is towards
            // current + d, so from 350 towards 10 it heads for 370, not 10.
            if (-maxDelta < d && d < maxDelta) return target;
            return MoveTowards(current, current + d, maxDelta);
        }

        /// <summary>
        /// Repeat(-1, 360) gives -1 + 360 = 359; the clamp keeps float rounding from leaving
        /// 0..length.
        /// </summary>
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);

        public static float PingPong(float t, float length)
        {
            // PingPong(3, 2) takes Repeat(3, 4) = 3 and returns 2 − |3 − 2| = 1.
            t = Repeat(t, length * 2f);
            return length - Abs(t - length);
        }

        /// <summary>
        /// The tolerance is one millionth of the larger magnitude, with a floor of eight times the
        /// smallest float near zero.
        /// </summary>
        public static bool Approximately(float a, float b) =>
            Abs(b - a) < Max(1e-6f * Max(Abs(a), Abs(b)), Epsilon * 8f);

        // 2D gradient noise (Perlin's improved noise) mapped to 0..1; 0.5 at whole coordinates.
        public static float PerlinNoise(float x, float y)
        {
            float fx = MathF.Floor(x), fy = MathF.Floor(y);
            // The mask wraps the lattice, so the noise repeats every 256 units; it also wraps
            // negative cells.
            int ix = (int)fx & 255, iy = (int)fy & 255;
            x -= fx; y -= fy;
            float u = Fade(x), v = Fade(y);
            // Perm[ix] + iy reaches at most 510, and a + 1 at most 511, which lies inside the
            // doubled table.
            int a = Perm[ix] + iy, b = Perm[ix + 1] + iy;
            float n = Lerp0(Lerp0(Grad(Perm[a], x, y), Grad(Perm[b], x - 1f, y), u),
                            Lerp0(Grad(Perm[a + 1], x, y - 1f), Grad(Perm[b + 1], x - 1f, y - 1f), u), v);
            // The clamp keeps the result within 0..1.
            return Clamp01(0.5f + n * 0.5f);
        }

        /// <summary>
        /// 6t⁵ − 15t⁴ + 10t³ has zero slope and curvature at 0 and 1, so the cells join smoothly.
        /// </summary>
        static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
        static float Lerp0(float a, float b, float t) => a + (b - a) * t;
        // One of eight gradients: the axes and the diagonals.
        static float Grad(int h, float x, float y) => (h & 7) switch
        {
            0 => x + y, 1 => -x + y, 2 => x - y, 3 => -x - y,
            4 => x, 5 => -x, 6 => y, _ => -y,
        };

        // A fixed shuffle of 0..255, doubled so lookups need no wrap.
        static readonly int[] Perm = MakePerm();
        static int[] MakePerm()
        {
            var p = new int[514];
            for (int i = 0; i < 256; i++) p[i] = i;
            uint s = 2463534242u;
            // This is a Fisher–Yates shuffle driven by xorshift steps of the fixed seed, so every
            // run builds the same table.
            for (int i = 255; i > 0; i--)
            {
                s ^= s << 13; s ^= s >> 17; s ^= s << 5;
                int j = (int)(s % (uint)(i + 1));
                (p[i], p[j]) = (p[j], p[i]);
            }
            // The copy fills indices 256..513, so index sums up to 513 need no wrap.
            for (int i = 0; i < 258; i++) p[256 + i] = p[i & 255];
            return p;
        }
    }
}
