// Stand-in for UnityEngine.Time: frame and real clocks advanced by the PlayerLoop.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static float s_TimeScale = 1f;

        internal static double s_Time, s_UnscaledTime, s_FixedTime, s_FixedUnscaledTime;
        internal static float s_DeltaTime, s_UnscaledDeltaTime, s_SmoothDeltaTime;
        internal static int s_FrameCount;
        internal static bool s_InFixedStep;

        public static float time => s_InFixedStep ? (float)s_FixedTime : (float)s_Time;
        public static double timeAsDouble => s_InFixedStep ? s_FixedTime : s_Time;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTime;
        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledDeltaTime => s_InFixedStep ? fixedUnscaledDeltaTime : s_UnscaledDeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => s_TimeScale > 0 ? fixedDeltaTime / s_TimeScale : fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static int frameCount => s_FrameCount;
        public static int captureFramerate { get; set; }

        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;

        public static float timeScale
        {
            get => s_TimeScale;
            set
            {
                if (value < 0f || value > 100f) { Debug.LogError("Time.timeScale is out of range. The value must be between 0.0 and 100."); return; }
                s_TimeScale = value;
            }
        }
    }
}
