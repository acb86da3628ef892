using System;

namespace UnityEngine
{
    // ==================== Random ====================================================================
    // The shared xorshift128 generator. Seeded from the clock until InitState; state saves and restores it.
    public static class Random
    {
        // A snapshot of the generator.
        [Serializable]
        public struct State
        {
            internal uint s0, s1, s2, s3;
        }

        static State _s = Seed(Environment.TickCount);

        public static State state { get => _s; set => _s = value; }

        public static void InitState(int seed) => _s = Seed(seed);

        // Each word from the one before, so nearby seeds give unrelated sequences.
        static State Seed(int seed)
        {
            var s = new State { s0 = (uint)seed };
            s.s1 = s.s0 * 1812433253u + 1u;
            s.s2 = s.s1 * 1812433253u + 1u;
            s.s3 = s.s2 * 1812433253u + 1u;
            return s;
        }

        static uint Next()
        {
            uint t = _s.s0 ^ (_s.s0 << 11);
            _s.s0 = _s.s1; _s.s1 = _s.s2; _s.s2 = _s.s3;
            _s.s3 = _s.s3 ^ (_s.s3 >> 19) ^ t ^ (t >> 8);
            return _s.s3;
        }

        // 0..1, both ends included.
        public static float value => (Next() & 0x7FFFFF) / 8388607f;

        // Float: min..max inclusive.
        public static float Range(float min, float max) => min + (max - min) * value;

        // Int: min included, max excluded; min when they are equal.
        public static int Range(int min, int max)
        {
            if (min < max) return (int)(min + Next() % (uint)((long)max - min));
            if (min > max) return (int)(min - Next() % (uint)((long)min - max));
            return min;
        }

        // Uniform in the disc of radius 1.
        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = value * 2f * MathF.PI, r = MathF.Sqrt(value);
                return new Vector2(MathF.Cos(a) * r, MathF.Sin(a) * r);
            }
        }

        // Uniform in the ball of radius 1.
        public static Vector3 insideUnitSphere
        {
            get
            {
                float z = value * 2f - 1f, a = value * 2f * MathF.PI, s = MathF.Sqrt(1f - z * z);
                return new Vector3(MathF.Cos(a) * s, MathF.Sin(a) * s, z) * MathF.Cbrt(value);
            }
        }
    }
}
