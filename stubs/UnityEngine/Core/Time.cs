// Stand-in for the Unity engine: UnityEngine.Time (simulated clock advanced by EngineHost.Frame).
namespace UnityEngine
{
    public static class Time
    {
        private static float s_TimeScale = 1f;

        public static float deltaTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        public static float time { get; private set; }

        public static float unscaledTime { get; private set; }

        /// <summary>Simulated: the sum of the frames' raw deltas.</summary>
        public static float realtimeSinceStartup => unscaledTime;

        public static int frameCount { get; private set; }

        public static float timeScale
        {
            get { return s_TimeScale; }
            set { s_TimeScale = value < 0f ? 0f : value; }
        }

        internal static void Advance(float rawDelta)
        {
            frameCount++;
            unscaledDeltaTime = rawDelta;
            unscaledTime += rawDelta;
            // No cap is applied here; Unity limits deltaTime to Time.maximumDeltaTime.
            deltaTime = rawDelta * s_TimeScale;
            time += deltaTime;
        }

        internal static void Reset()
        {
            s_TimeScale = 1f;
            deltaTime = 0f;
            unscaledDeltaTime = 0f;
            time = 0f;
            unscaledTime = 0f;
            frameCount = 0;
        }
    }
}
