// Stand-in for the Unity engine (not Unity): values, time, input, screen, log and application
// services that this project's scripts use. Input, platform, persistentDataPath and the screen
// size can be set by the host and by tests.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Max(0f, Math.Min(1f, t));

        public static float Abs(float f) => Math.Abs(f);

        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>
        /// Seconds the last frame took; game time advances by it.
        /// </summary>
        public static float deltaTime { get; internal set; }

        public static float time { get; internal set; }

        public static float unscaledTime => realtimeSinceStartup;

        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        Return,
        Escape,
        Plus,
        Minus,
        Equals,
        S,
        KeypadMinus,
        KeypadPlus,
        KeypadEnter,
        F1,
        RightAlt,
        LeftControl,
        RightControl,
        LeftCommand,
        RightCommand,
        AltGr
    }

    /// <summary>
    /// Keyboard and mouse state of the current frame, set by the host (a person's device in
    /// Unity): a pressed key is down for the next frame and held until released.
    /// </summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        public static Vector2 mouseScrollDelta { get; set; }

        /// <summary>
        /// Characters typed this frame; '\b' is a backspace.
        /// </summary>
        public static string inputString { get; set; } = "";

        public static bool GetKey(KeyCode key) => held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        public static void PressKey(KeyCode key)
        {
            held.Add(key);
            down.Add(key);
        }

        public static void ReleaseKey(KeyCode key) => held.Remove(key);

        internal static void EndFrame()
        {
            down.Clear();
            mouseScrollDelta = new Vector2(0, 0);
            inputString = "";
        }

        internal static void Clear()
        {
            EndFrame();
            held.Clear();
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor,
        OSXPlayer,
        WindowsPlayer,
        WindowsEditor,
        LinuxPlayer,
        LinuxEditor
    }

    public static class Application
    {
        public static RuntimePlatform platform { get; set; } = RunningPlatform();

        /// <summary>
        /// Unity's folder for a player's own data: on Linux $XDG_CONFIG_HOME/unity3d/company/product.
        /// </summary>
        public static string persistentDataPath { get; set; } = Path.Combine(
            Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"),
            "unity3d", "jalledex", "BasicIC10Compiler");

        internal static bool quitRequested;

        static RuntimePlatform RunningPlatform()
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix) return RuntimePlatform.WindowsPlayer;
            return Directory.Exists("/System/Library/CoreServices") ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        }

        /// <summary>
        /// Ends the player loop after the current frame.
        /// </summary>
        public static void Quit() => quitRequested = true;

        /// <summary>
        /// Hands the url to the system's default handler.
        /// </summary>
        public static void OpenURL(string url)
        {
            string opener = platform == RuntimePlatform.OSXPlayer || platform == RuntimePlatform.OSXEditor ? "open"
                : platform == RuntimePlatform.LinuxPlayer || platform == RuntimePlatform.LinuxEditor ? "xdg-open"
                : "explorer.exe";
            try
            {
                Process.Start(new ProcessStartInfo(opener, "\"" + url + "\"") { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                Debug.LogErrorFormat("Unable to open '{0}' with {1}: {2}", url, opener, ex.Message);
            }
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);

        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));

        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);

        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));

        public static void LogException(Exception exception) => LogError(exception);
    }
}
