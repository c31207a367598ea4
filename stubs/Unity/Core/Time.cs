// Stand-in for Unity's Time, Application, Screen, Debug and LayerMask (stubs/Unity): only the members this project calls; time steps 1/60 s a frame.
using System;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        internal static double s_Time, s_Unscaled, s_Fixed;
        internal static bool s_InFixed;
        static float s_Delta, s_UnscaledDelta;
        static Stopwatch s_Clock = Stopwatch.StartNew();

        /// <summary>
        /// Each call advances one frame by a fixed 1/60 s, or by 1/captureFramerate when that is
        /// above zero, and scales that step by timeScale. Unity instead measures real elapsed time
        /// when captureFramerate is 0. For example, at timeScale 0.5 time gains 1/120 s a frame
        /// while unscaledTime gains 1/60 s.
        /// </summary>
        public static float time => (float)(s_InFixed ? s_Fixed : s_Time);
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_Delta;
        public static float unscaledTime => (float)s_Unscaled;
        public static float unscaledDeltaTime => s_UnscaledDelta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int captureFramerate { get; set; }
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;

        internal static void Advance()
        {
            frameCount++;
            s_UnscaledDelta = captureFramerate > 0 ? 1f / captureFramerate : 1f / 60f;
            s_Delta = s_UnscaledDelta * timeScale;
            s_Time += s_Delta;
            s_Unscaled += s_UnscaledDelta;
        }

        internal static void Reset()
        {
            s_Time = s_Unscaled = s_Fixed = 0;
            s_Delta = s_UnscaledDelta = 0f;
            s_InFixed = false;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            captureFramerate = 0;
            frameCount = 0;
            s_Clock = Stopwatch.StartNew();
        }
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13, WebGLPlayer = 17 }

    public static class Application
    {
        public static bool isPlaying => true;
        public static bool isMobilePlatform => false;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        // The page address of a Web build; the host may set it (e.g. "?room=4") as a browser would.
        public static string absoluteURL { get; set; } = "";
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Data");
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// This stub only sets PlayerLoop.QuitRequested, whereas Unity's Quit ends the player.
        /// </summary>
        public static void Quit() => PlayerLoop.QuitRequested = true;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        /// <summary>
        /// The fullscreen argument is ignored in this stub.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen = false) { Screen.width = width; Screen.height = height; }
    }

    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    public struct LayerMask
    {
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
    }
}
