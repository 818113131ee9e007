// Stand-in for the Unity engine type UnityEngine.Time (not the engine): advanced only by Frames.Tick,
// so runs and tests see the same clock every time (realtimeSinceStartup included).
namespace UnityEngine
{
    public static class Time
    {
        static float s_TimeScale = 1f;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get => s_TimeScale; set => s_TimeScale = value < 0f ? 0f : value; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            deltaTime = dt * s_TimeScale;
            time += deltaTime;
        }
    }
}
