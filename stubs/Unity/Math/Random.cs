// Stand-in for Unity's Random (stubs/Unity): only the members this project calls; seedable xorshift128 generator.
using System;

namespace UnityEngine
{
    public static class Random
    {
        static uint s_X, s_Y, s_Z, s_W;

        static Random() => InitState(Environment.TickCount);

        public static void InitState(int seed)
        {
            s_X = (uint)seed;
            s_Y = s_X * 1812433253u + 1u;
            s_Z = s_Y * 1812433253u + 1u;
            s_W = s_Z * 1812433253u + 1u;
        }

        static uint Next()
        {
            uint t = s_X ^ (s_X << 11);
            s_X = s_Y; s_Y = s_Z; s_Z = s_W;
            return s_W = s_W ^ (s_W >> 19) ^ t ^ (t >> 8);
        }

        // In [0, 1], both ends included.
        public static float value => (Next() & 0x7FFFFFu) / 8388607f;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * Mathf.PI * 2f, r = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r);
            }
        }
    }
}
