// Stand-in for Unity's Time: advanced by Engine.Frame(dt); realtimeSinceStartup follows the frames too (deterministic).
namespace UnityEngine
{
    public static partial class Time
    {
        private static float s_Time, s_UnscaledTime, s_Delta, s_UnscaledDelta;
        private static double s_Realtime;
        private static int s_FrameCount;

        public static float time => s_Time;
        public static float unscaledTime => s_UnscaledTime;
        public static float deltaTime => s_Delta;
        public static float unscaledDeltaTime => s_UnscaledDelta;
        public static float realtimeSinceStartup => (float)s_Realtime;
        public static int frameCount => s_FrameCount;

        internal static void Advance(float dt)
        {
            s_FrameCount++;
            s_UnscaledDelta = dt;
            // deltaTime is dt exactly as given. Unity scales it by timeScale and caps it at
            // maximumDeltaTime, but nothing is applied here.
            s_Delta = dt;
            s_Time += s_Delta;
            s_UnscaledTime += dt;
            s_Realtime += dt;
        }

        internal static void Reset()
        {
            s_Time = s_UnscaledTime = s_Delta = s_UnscaledDelta = 0f;
            s_Realtime = 0;
            s_FrameCount = 0;
        }
    }
}
