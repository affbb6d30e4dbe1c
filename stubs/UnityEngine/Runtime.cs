// A plain stand-in for Unity: time, logging, the application, screen, cursor, PlayerPrefs and scene
// management, written from the game's calls and Unity's documentation, not from Unity's source.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        // Each frame is 1/60 s of real time; doubles inside so long runs do not drift.
        internal const double FrameSeconds = 1.0 / 60.0;
        private static double now, unscaledNow, levelStart, fixedNow, delta;
        private static bool inFixedStep;
        private static float scale = 1f;

        public static float deltaTime => inFixedStep ? fixedDeltaTime : (float)delta;
        /// <summary>
        /// Always 1/60 s here, since Advance moves real time by exactly one such frame; in Unity
        /// this follows the real frame time.
        /// </summary>
        public static float unscaledDeltaTime => (float)FrameSeconds;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time => (float)now;
        public static float unscaledTime => (float)unscaledNow;
        public static float timeSinceLevelLoad => (float)(now - levelStart);
        public static int frameCount { get; private set; }
        public static float timeScale
        {
            get => scale;
            set => scale = Math.Max(0f, value);
        }

        internal static double timeAsDouble => now;
        internal static double realtimeSinceStartupAsDouble => unscaledNow;

        internal static void Reset()
        {
            now = unscaledNow = levelStart = fixedNow = delta = 0;
            frameCount = 0;
            scale = 1f;
        }

        internal static void Advance()
        {
            frameCount++;
            delta = FrameSeconds * scale;
            now += delta;
            unscaledNow += FrameSeconds;
        }

        /// <summary>True while another 0.02 s fixed step fits into the scaled time so far.</summary>
        internal static bool TakeFixedStep()
        {
            if (fixedNow + fixedDeltaTime > now + 1e-9) return false;
            fixedNow += fixedDeltaTime;
            inFixedStep = true;
            return true;
        }

        internal static void EndFixedSteps() => inFixedStep = false;

        internal static void LevelLoaded() => levelStart = now;
    }

    public static class Debug
    {
        private static void Write(string kind, object message)
        {
            string line = string.Format(CultureInfo.InvariantCulture, "[{0:0.00}] {1}{2}", Time.time, kind, message);
            Host.Logged(line);
        }

        public static void Log(object message) => Write("", message);
        /// <summary>
        /// The context is ignored here; in the Unity Editor it picks out the object when the
        /// console line is selected.
        /// </summary>
        public static void Log(object message, Object context) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogError(object message, Object context) => Write("Error: ", message);
        public static void LogException(Exception exception, Object context) => Write("Exception: ", exception);
    }

    public static class Application
    {
        /// <summary>
        /// Only sets a flag that the host reads, and play goes on; a Unity player build closes the
        /// application.
        /// </summary>
        public static void Quit() => Host.QuitCalled = true;
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080 here; Unity reports the actual size of the window or screen.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    /// <summary>Kept in memory; Save writes them to the file named by the environment variable
    /// PLAYERPREFS_FILE (else a file in the temp folder), read back when play starts.</summary>
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, string> values = new Dictionary<string, string>();

        internal static string FilePath
            => Environment.GetEnvironmentVariable("PLAYERPREFS_FILE") is string p && p.Length > 0
                ? p : Path.Combine(Path.GetTempPath(), "unity-stand-in-playerprefs.txt");

        internal static void Load()
        {
            values.Clear();
            if (!File.Exists(FilePath)) return;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                int tab = line.IndexOf('\t');
                if (tab > 0) values[line.Substring(0, tab)] = line.Substring(tab + 1);
            }
        }

        public static void Save()
        {
            var lines = new List<string>();
            foreach (var pair in values) lines.Add(pair.Key + "\t" + pair.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            File.WriteAllLines(FilePath, lines);
        }

        public static void DeleteKey(string key) => values.Remove(key);

        public static void SetFloat(string key, float value) => values[key] = value.ToString("R", CultureInfo.InvariantCulture);
        public static void SetInt(string key, int value) => values[key] = value.ToString(CultureInfo.InvariantCulture);

        public static float GetFloat(string key, float defaultValue)
            => values.TryGetValue(key, out var v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : defaultValue;
        public static int GetInt(string key, int defaultValue)
            => values.TryGetValue(key, out var v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : defaultValue;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        /// <summary>Loads at the end of the frame, as Unity's single-mode load does.</summary>
        public static void LoadScene(string sceneName) => Engine.RequestLoad(sceneName);
        public static void LoadScene(int sceneBuildIndex) => Engine.RequestLoad(sceneBuildIndex);

        public static Scene GetActiveScene()
            => Engine.ActiveScene == null ? new Scene { buildIndex = -1, name = "" }
                : new Scene { name = Engine.ActiveScene.Name, buildIndex = Engine.ActiveScene.BuildIndex };
    }
}
