// Stand-in for UnityEngine.Time: real-time based; deltaTime is the real time since the last frame, capped.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        const float MaximumDeltaTime = 1f / 3f;
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastFrameReal = -1;
        static float frameTime, frameDeltaTime;
        static bool inFixedStep;

        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; private set; }

        /// In FixedUpdate these report the fixed step, as in Unity.
        public static float time { get { return inFixedStep ? fixedTime : frameTime; } }
        public static float deltaTime { get { return inFixedStep ? fixedDeltaTime : frameDeltaTime; } }

        internal static void BeginFrame()
        {
            double now = clock.Elapsed.TotalSeconds;
            // the first frame counts as one fixed step, so nothing divides by a zero deltaTime
            float real = lastFrameReal < 0 ? fixedDeltaTime : (float)(now - lastFrameReal);
            lastFrameReal = now;
            frameDeltaTime = Math.Min(real, MaximumDeltaTime) * timeScale;
            frameTime += frameDeltaTime;
            frameCount++;
        }

        internal static void BeginFixedStep() { fixedTime += fixedDeltaTime; inFixedStep = true; }
        internal static void EndFixedStep() { inFixedStep = false; }

        internal static void Reset()
        {
            lastFrameReal = -1;
            frameTime = frameDeltaTime = 0f;
            fixedTime = 0f;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
            inFixedStep = false;
        }
    }
}
