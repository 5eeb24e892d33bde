// Stand-in for Unity's UnityEngine.Time: game time advanced by EngineLoop.Step in a fixed step of 1/60 s (scaled by timeScale), so a run is the same every time.
namespace UnityEngine
{
    public static class Time
    {
        internal const float FrameStep = 1f / 60f;

        internal static double engineTime;
        internal static double engineUnscaledTime;
        static float engineTimeScale = 1f;

        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = FrameStep;
            deltaTime = FrameStep * engineTimeScale;
            engineUnscaledTime += unscaledDeltaTime;
            engineTime += deltaTime;
        }

        internal static void Reset()
        {
            engineTime = 0;
            engineUnscaledTime = 0;
            engineTimeScale = 1f;
            frameCount = 0;
            deltaTime = 0f;
            unscaledDeltaTime = 0f;
            fixedDeltaTime = 0.02f;
        }

        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        public static float time { get { return (float)engineTime; } }
        public static float unscaledTime { get { return (float)engineUnscaledTime; } }
        /// <summary>
        /// realtimeSinceStartup here returns the stepped, unscaled game time, so it moves only when
        /// Advance runs; Unity reads the real clock.
        /// </summary>
        public static float realtimeSinceStartup { get { return (float)engineUnscaledTime; } }

        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime { get { return fixedDeltaTime; } }

        public static float timeScale
        {
            get { return engineTimeScale; }
            set
            {
                if (value < 0f)
                {
                    Debug.LogError("Time.timeScale can't be negative.");
                    return;
                }
                engineTimeScale = value;
            }
        }
    }
}
