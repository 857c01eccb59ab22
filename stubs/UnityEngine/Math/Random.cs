// Stand-in for the Unity engine: UnityEngine.Random, a seedable deterministic xorshift128 generator.
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State
        {
            /// <summary>
            /// These fields are public uint here. In Unity they are private, so code that reads
            /// them will not build against the real State.
            /// </summary>
            public uint s0;
            public uint s1;
            public uint s2;
            public uint s3;
        }

        private static State current = Seeded(Environment.TickCount);

        public static State state
        {
            get { return current; }
            set { current = value; }
        }

        public static void InitState(int seed)
        {
            current = Seeded(seed);
        }

        private static State Seeded(int seed)
        {
            unchecked
            {
                State s;
                s.s0 = (uint)seed;
                s.s1 = s.s0 * 1812433253u + 1u;
                s.s2 = s.s1 * 1812433253u + 1u;
                s.s3 = s.s2 * 1812433253u + 1u;
                if ((s.s0 | s.s1 | s.s2 | s.s3) == 0) s.s3 = 1u;
                return s;
            }
        }

        private static uint Next()
        {
            unchecked
            {
                uint t = current.s0 ^ (current.s0 << 11);
                current.s0 = current.s1;
                current.s1 = current.s2;
                current.s2 = current.s3;
                current.s3 = current.s3 ^ (current.s3 >> 19) ^ t ^ (t >> 8);
                return current.s3;
            }
        }

        /// <summary>Random float in [0, 1], both ends included.</summary>
        public static float value => (Next() & 0x7FFFFFu) / 8388607f;

        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = value;
            return minInclusive + (maxInclusive - minInclusive) * t;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive == minInclusive) return minInclusive;
            if (maxExclusive > minInclusive)
                return minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive));
            return minInclusive - (int)(Next() % (uint)(minInclusive - maxExclusive));
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * Mathf.PI * 2f;
                float radius = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = value * 2f - 1f;
                float angle = value * Mathf.PI * 2f;
                float r = Mathf.Sqrt(Math.Max(0f, 1f - z * z));
                return new Vector3(r * Mathf.Cos(angle), r * Mathf.Sin(angle), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);

        public static Quaternion rotation
        {
            get
            {
                float u1 = value, u2 = value * Mathf.PI * 2f, u3 = value * Mathf.PI * 2f;
                float a = Mathf.Sqrt(1f - u1), b = Mathf.Sqrt(u1);
                return new Quaternion(a * Mathf.Sin(u2), a * Mathf.Cos(u2), b * Mathf.Sin(u3), b * Mathf.Cos(u3));
            }
        }
    }
}
