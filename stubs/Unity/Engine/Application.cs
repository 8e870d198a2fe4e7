// Stand-ins for UnityEngine.Application, Debug, Screen, Cursor, QualitySettings and SystemLanguage.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>
        /// Fixed values in this stub: Unity reads the version from the build settings and the
        /// language from the system, and reports isPlaying false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static string version => "1.0.0";
        public static SystemLanguage systemLanguage => SystemLanguage.English;

        public static string persistentDataPath
        {
            get
            {
                var p = Path.Combine(Driver.DataPath, "persistent");
                Directory.CreateDirectory(p);
                return p;
            }
        }

        /// <summary>
        /// Only raises a flag for the driver here; Unity closes the player.
        /// </summary>
        public static void Quit()
        {
            PlayerPrefs.Save();
            Driver.QuitRequested = true;
        }

        public static void OpenURL(string url) => Debug.Log($"[Application] OpenURL {url}");

        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.HasBuilder(levelName);
    }

    public enum SystemLanguage { English = 10, German = 15, Swedish = 35 }

    public static class Debug
    {
        static readonly object _lock = new object();

        static void Write(string level, object message, Object context)
        {
            var text = message?.ToString() ?? "Null";
            lock (_lock) Console.Out.WriteLine(level == null ? text : $"{level}: {text}");
        }

        public static void Log(object message) => Write(null, message, null);
        public static void LogWarning(object message) => Write("Warning", message, null);
        public static void LogWarning(object message, Object context) => Write("Warning", message, context);
        public static void LogError(object message) => Write("Error", message, null);
        public static void LogError(object message, Object context) => Write("Error", message, context);
        public static void LogException(Exception exception) => Write("Exception", exception, null);
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
    }

    public static class Screen
    {
        public static bool fullScreen { get; set; } = true;
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static class QualitySettings
    {
        static int _level = 2;
        public static string[] names { get; } = { "Low", "Medium", "High" };
        public static int vSyncCount { get; set; } = 1;
        public static int GetQualityLevel() => _level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => _level = index;
    }
}
