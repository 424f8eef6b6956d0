// Stand-in for UnityEngine.Time (engine core). Each frame of StandInLoop is a fixed step of
// 1/30 s scaled by timeScale, so runs are repeatable; FixedUpdate steps by fixedDeltaTime.
namespace UnityEngine
{
    public static class Time
    {
        const float k_step = 1f / 30f;
        static double s_time;
        internal static float s_fixedTime;
        internal static bool s_inFixedUpdate;

        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int captureFramerate { get; set; }
        public static int frameCount { get; private set; }
        public static float deltaTime => s_inFixedUpdate ? fixedDeltaTime : k_step * timeScale;
        public static float time => (float)s_time;

        internal static void Advance()
        {
            frameCount++;
            s_time += k_step * timeScale;
        }

        internal static void Reset()
        {
            frameCount = 0;
            s_time = s_fixedTime = 0;
            timeScale = 1f;
        }
    }
}
