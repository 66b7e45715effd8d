// Stand-in for Unity's UnityEngine.Time (not Unity's code): frame clocks kept by EngineHost.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static Stopwatch s_Clock = Stopwatch.StartNew();
        // Seconds added by EngineHost.AdvanceTime: part of real time at once, and of the next frame's delta.
        private static double s_Advanced;
        private static double s_PendingAdvance;
        private static double s_LastFrameClock;
        private static float s_TimeScale = 1f;
        private const float FixedStep = 0.02f;
        private const float MaximumDeltaTime = 1f / 3f;

        public static float time { get; private set; }

        public static float unscaledTime { get; private set; }

        public static float deltaTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        public static int frameCount { get; private set; }

        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;

        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds + s_Advanced;

        public static float timeScale
        {
            get { return s_TimeScale; }
            set
            {
                if (value < 0f || float.IsNaN(value))
                {
                    Debug.LogWarning("Time.timeScale is out of range; it must be 0 or more.");
                    return;
                }
                s_TimeScale = value;
            }
        }

        public static float fixedDeltaTime => FixedStep;

        public static float fixedUnscaledDeltaTime => s_TimeScale > 0f ? FixedStep / s_TimeScale : FixedStep;

        // Starts a frame: the real time since the last frame (deltaTime clamped to a third of a second,
        // time advanced by EngineHost.AdvanceTime added in full), scaled by timeScale.
        internal static void BeginFrame()
        {
            double clock = s_Clock.Elapsed.TotalSeconds;
            double natural = Math.Max(0d, clock - s_LastFrameClock);
            s_LastFrameClock = clock;
            double extra = s_PendingAdvance;
            s_PendingAdvance = 0d;
            unscaledDeltaTime = (float)(natural + extra);
            deltaTime = (float)((Math.Min(natural, MaximumDeltaTime) + extra) * s_TimeScale);
            unscaledTime += unscaledDeltaTime;
            time += deltaTime;
            frameCount++;
        }

        // Boot: the first frame's delta counts from here, not from the process start.
        internal static void SyncFrameClock()
        {
            s_LastFrameClock = s_Clock.Elapsed.TotalSeconds;
        }

        internal static void Advance(float seconds)
        {
            if (seconds <= 0f)
            {
                return;
            }
            s_Advanced += seconds;
            s_PendingAdvance += seconds;
        }

        internal static void ResetClocks()
        {
            s_Clock = Stopwatch.StartNew();
            s_Advanced = 0d;
            s_PendingAdvance = 0d;
            s_LastFrameClock = 0d;
            s_TimeScale = 1f;
            time = 0f;
            unscaledTime = 0f;
            deltaTime = 0f;
            unscaledDeltaTime = 0f;
            frameCount = 0;
        }
    }
}
