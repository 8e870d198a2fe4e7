// Stand-in for UnityEngine.Time: the frame clock advanced by Driver.Step.
namespace UnityEngine
{
    public static class Time
    {
        static float _timeScale = 1f;

        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
        /// <summary>Unscaled time of the simulated clock, so timeouts follow `wait` and test steps.</summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeSinceLevelLoad => time - _levelLoadTime;
        public static float timeScale { get => _timeScale; set => _timeScale = value < 0f ? 0f : value; }

        internal static float _levelLoadTime;

        /// <summary>
        /// The whole step times timeScale becomes deltaTime with no cap, whereas Unity limits
        /// deltaTime by Time.maximumDeltaTime.
        /// </summary>
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * _timeScale;
            unscaledTime += dt;
            time += deltaTime;
        }

        internal static void Reset()
        {
            deltaTime = unscaledDeltaTime = time = unscaledTime = _levelLoadTime = 0f;
            frameCount = 0;
            _timeScale = 1f;
        }
    }
}
