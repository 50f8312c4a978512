// Stand-in for the engine's Time and Random: simulated clocks that the host advances, and a
// seedable xorshift generator.
namespace UnityEngine
{
    public static class Time
    {
        internal static float s_Time, s_DeltaTime, s_FixedTime, s_UnscaledTime;
        internal static bool s_InFixedStep;

        // Inside a fixed step the engine reports the fixed clock, as the real one does.
        public static float time => s_InFixedStep ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : s_DeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => s_UnscaledTime;

        internal static void Reset()
        {
            s_Time = s_DeltaTime = s_FixedTime = s_UnscaledTime = 0f;
            s_InFixedStep = false;
            fixedDeltaTime = 0.02f;
        }
    }

    public static class Random
    {
        private static uint s_X, s_Y, s_Z, s_W;

        static Random() => InitState(System.Environment.TickCount);

        public static void InitState(int seed)
        {
            s_X = (uint)seed;
            s_Y = s_X * 1812433253u + 1u;
            s_Z = s_Y * 1812433253u + 1u;
            s_W = s_Z * 1812433253u + 1u;
        }

        private static uint Next()
        {
            uint t = s_X ^ (s_X << 11);
            s_X = s_Y;
            s_Y = s_Z;
            s_Z = s_W;
            return s_W = s_W ^ (s_W >> 19) ^ t ^ (t >> 8);
        }

        /// <summary>A float in [0, 1], both ends included.</summary>
        public static float value => (Next() & 0x7FFFFFu) / (float)0x7FFFFFu;

        /// <summary>An int in [min, max); max itself is never returned.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive));
        }

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
    }
}
