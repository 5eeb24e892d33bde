// Stand-in for Unity's UnityEngine.Random: a seedable xorshift generator; Range's float bounds are inclusive, its int upper bound exclusive.
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State
        {
            internal uint s0, s1, s2, s3;
        }

        /// <summary>
        /// Unity seeds its generator from an arbitrary value at startup, but this stub always
        /// starts from seed 0, so every run gives the same sequence until InitState or state is
        /// set.
        /// </summary>
        static State current = Seeded(0);

        static State Seeded(int seed)
        {
            // Spread the seed over the four words (Knuth's multiplier), as a xorshift128 state must not be all zero.
            var s = new State();
            s.s0 = (uint)seed;
            s.s1 = s.s0 * 1812433253u + 1u;
            s.s2 = s.s1 * 1812433253u + 1u;
            s.s3 = s.s2 * 1812433253u + 1u;
            return s;
        }

        public static void InitState(int seed)
        {
            current = Seeded(seed);
        }

        public static State state
        {
            get { return current; }
            set { current = value; }
        }

        static uint Next()
        {
            uint t = current.s0 ^ (current.s0 << 11);
            current.s0 = current.s1;
            current.s1 = current.s2;
            current.s2 = current.s3;
            current.s3 = current.s3 ^ (current.s3 >> 19) ^ t ^ (t >> 8);
            return current.s3;
        }

        // In [0, 1], both ends included.
        public static float value
        {
            get { return (Next() & 0x7FFFFFu) / 8388607f; }
        }

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive == minInclusive)
                return minInclusive;
            if (maxExclusive > minInclusive)
                return (int)(minInclusive + Next() % (uint)((long)maxExclusive - minInclusive));
            return (int)(minInclusive - Next() % (uint)((long)minInclusive - maxExclusive));
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = Range(0f, Mathf.PI * 2f), radius = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
            }
        }
    }
}
