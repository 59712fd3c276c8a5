// Stand-in for the Unity engine: the frame clock and the one frame step (scripts, coroutines, end of
// frame destruction, then the cameras' render), the screen size, the application flags, the console
// log and the profiler's memory counters (answered from the garbage collector).
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static bool inFrame;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;

        /// <summary>
        /// Unity has no such method; in this stub the clocks and frame count advance only when it
        /// is called, and deltaTime is not capped by a maximum as Unity's is.
        /// </summary>
        public static void Step(float deltaTime)
        {
            frameCount++;
            unscaledDeltaTime = deltaTime;
            unscaledTime += deltaTime;
            Time.deltaTime = deltaTime * timeScale;
            time += Time.deltaTime;
            inFrame = true;
            try
            {
                MonoBehaviour.RunFrame();
                Object.FlushDestroys();
                try
                {
                    Camera.RenderFrame();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
                Object.FlushDestroys();
            }
            finally
            {
                inFrame = false;
                Input.EndFrame();
            }
        }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080 unless set internally, unlike Unity, where these report the real
        /// window size.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class Application
    {
        public static bool isBatchMode { get; internal set; }
        public static int targetFrameRate { get; set; } = -1;
    }

    public static class Debug
    {
        public static void Log(object message) { Write("Info", message); }
        public static void LogWarning(object message) { Write("Warning", message); }
        public static void LogError(object message) { Write("Error", message); }
        public static void LogException(Exception exception) { Write("Error", exception); }

        private static void Write(string level, object message)
        {
            Console.WriteLine("[" + level + ": Unity] " + (message ?? "Null"));
        }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>
        /// Answers with managed heap memory from the garbage collector, unlike Unity, which reports
        /// the engine's own native allocations.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() { return GC.GetTotalMemory(false); }
        public static long GetTotalReservedMemoryLong() { return Math.Max(GC.GetTotalMemory(false), Environment.WorkingSet); }
    }
}
