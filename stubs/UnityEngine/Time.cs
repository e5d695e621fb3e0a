// Stand-in for UnityEngine.Time (Unity engine; not available here): time advances one fixed step a frame.
namespace UnityEngine
{
    public static class Time
    {
        const float Step = 0.02f;
        static float scale = 1f;

        public static float timeScale
        {
            get { return scale; }
            set { scale = value < 0f ? 0f : value; }
        }

        public static float unscaledDeltaTime { get { return Step; } }

        public static float deltaTime { get { return Step * scale; } }

        public static float time { get; private set; }

        /// <summary>
        /// Advances by the fixed step each frame, not by the wall clock as Unity's does.
        /// </summary>
        public static float realtimeSinceStartup { get; private set; }

        public static float maximumDeltaTime { get { return 0.3333333f; } }

        public static int frameCount { get; private set; }

        internal static void Advance()
        {
            time += deltaTime;
            realtimeSinceStartup += Step;
        }

        internal static void BeginFrame() { frameCount++; }

        internal static void Reset()
        {
            scale = 1f;
            time = 0f;
            realtimeSinceStartup = 0f;
            frameCount = 0;
        }
    }
}
