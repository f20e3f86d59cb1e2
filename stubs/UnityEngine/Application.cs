// Stand-in for UnityEngine.Application, Debug and the platform enums (not Unity's code).
using System;
using System.IO;
using System.Threading;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;

        static string s_DataPath;

        public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
        public static SystemLanguage systemLanguage { get { return SystemLanguage.English; } }
        /// <summary>The licence check: the stand-in never vouches for a genuine copy.</summary>
        public static bool genuine { get { return false; } }
        public static bool isEditor { get { return false; } }
        public static bool isPlaying { get { return true; } }
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>The checkout's Assets folder, or the folder that UNITY_DATA_PATH names.</summary>
        public static string dataPath
        {
            get
            {
                if (s_DataPath == null)
                {
                    s_DataPath = Environment.GetEnvironmentVariable("UNITY_DATA_PATH");
                    for (var dir = new DirectoryInfo(AppContext.BaseDirectory); s_DataPath == null && dir != null; dir = dir.Parent)
                        if (File.Exists(Path.Combine(dir.FullName, "Game.csproj"))) s_DataPath = Path.Combine(dir.FullName, "Assets");
                    if (s_DataPath == null) s_DataPath = Path.Combine(Directory.GetCurrentDirectory(), "Assets");
                }
                return s_DataPath;
            }
        }
        public static string streamingAssetsPath { get { return Path.Combine(dataPath, "StreamingAssets"); } }
        /// <summary>A writable folder: UNITY_PERSISTENT_DATA_PATH, else one under the temp folder.</summary>
        public static string persistentDataPath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH")
                    ?? Path.Combine(Path.GetTempPath(), "unity-persistent");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static void Quit() { FrameLoop.s_QuitRequested = true; }
        public static void CancelQuit() { FrameLoop.s_QuitRequested = false; }
        public static void OpenURL(string url) { Debug.Log("OpenURL " + url); }

        internal static void Report(string condition, string stackTrace, LogType type)
        {
            if (Thread.CurrentThread.ManagedThreadId == FrameLoop.s_MainThread && logMessageReceived != null)
                logMessageReceived(condition, stackTrace, type);
            if (logMessageReceivedThreaded != null) logMessageReceivedThreaded(condition, stackTrace, type);
        }
    }

    public static class Debug
    {
        static readonly object s_Lock = new object();

        public static bool developerConsoleVisible { get; set; }

        static void Write(LogType type, object message)
        {
            var text = message == null ? "Null" : message.ToString();
            var trace = type == LogType.Log ? "" : Environment.StackTrace;
            lock (s_Lock)
            {
                var writer = type == LogType.Log ? Console.Out : Console.Error;
                writer.WriteLine(type == LogType.Log ? text : type + ": " + text);
            }
            Application.Report(text, trace, type);
        }

        public static void Log(object message) { Write(LogType.Log, message); }
        public static void Log(object message, Object context) { Write(LogType.Log, message); }
        public static void LogFormat(string format, params object[] args) { Write(LogType.Log, string.Format(format, args)); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, message); }
        public static void LogWarningFormat(string format, params object[] args) { Write(LogType.Warning, string.Format(format, args)); }
        public static void LogError(object message) { Write(LogType.Error, message); }
        public static void LogError(object message, Object context) { Write(LogType.Error, message); }
        public static void LogErrorFormat(string format, params object[] args) { Write(LogType.Error, string.Format(format, args)); }
        public static void LogErrorFormat(Object context, string format, params object[] args) { Write(LogType.Error, string.Format(format, args)); }
        public static void LogException(Exception exception)
        {
            lock (s_Lock) Console.Error.WriteLine(exception);
            Application.Report(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }
        public static void LogException(Exception exception, Object context) { LogException(exception); }

        // Debug drawing and pausing are editor tools: nothing draws, nothing pauses.
        public static void Break() { }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum SystemLanguage { English = 10, Unknown = 42 }
}
