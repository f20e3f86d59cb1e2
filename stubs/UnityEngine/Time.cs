// Stand-in for UnityEngine.Time: time follows the real clock, advanced once per frame by FrameLoop (not Unity's code).
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static float s_Time, s_DeltaTime, s_UnscaledTime, s_UnscaledDelta, s_FixedTime, s_LastReal, s_SmoothDelta;
        static bool s_InFixed;
        static int s_FrameCount;

        public static float timeScale = 1f;
        public static float maximumDeltaTime = 1f / 3f;
        public static float fixedDeltaTime = 0.02f;

        public static float time { get { return s_InFixed ? s_FixedTime : s_Time; } }
        public static float deltaTime { get { return s_InFixed ? fixedDeltaTime : s_DeltaTime; } }
        public static float fixedTime { get { return s_FixedTime; } }
        public static float unscaledTime { get { return s_UnscaledTime; } }
        public static float unscaledDeltaTime { get { return s_UnscaledDelta; } }
        public static float smoothDeltaTime { get { return s_SmoothDelta; } }
        /// <summary>
        /// Equals time here, whereas in Unity it restarts from zero at each scene load.
        /// </summary>
        public static float timeSinceLevelLoad { get { return time; } }
        public static float realtimeSinceStartup { get { return (float)s_Clock.Elapsed.TotalSeconds; } }
        public static int frameCount { get { return s_FrameCount; } }

        internal static void BeginFrame()
        {
            float now = realtimeSinceStartup;
            float real = s_FrameCount == 0 ? fixedDeltaTime : now - s_LastReal;
            s_LastReal = now;
            s_FrameCount++;
            s_UnscaledDelta = real;
            s_UnscaledTime += real;
            s_DeltaTime = Mathf.Min(real, maximumDeltaTime) * timeScale;
            s_Time += s_DeltaTime;
            s_SmoothDelta = s_SmoothDelta == 0 ? s_DeltaTime : s_SmoothDelta * 0.8f + s_DeltaTime * 0.2f;
        }

        internal static void BeginFixed() { s_FixedTime += fixedDeltaTime; s_InFixed = true; }
        internal static void EndFixed() { s_InFixed = false; }
    }
}
