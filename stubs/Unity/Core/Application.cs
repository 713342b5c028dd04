// Stand-in for UnityEngine.Application: paths (from environment settings), frame rate, quitting and the log events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace UnityEngine
{
    public enum StackTraceLogType { None = 0, ScriptOnly = 1, Full = 2 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        static string Setting(string name, string fallback)
        {
            var v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(v) ? fallback : v;
        }

        static string Dir(string name, string fallback)
        {
            string path = Path.GetFullPath(Setting(name, fallback)).Replace('\\', '/');
            try { Directory.CreateDirectory(path); } catch (Exception) { }
            return path;
        }

        static string WorkingFolder => Directory.GetCurrentDirectory();

        public static string dataPath => Dir("UNITY_DATA_PATH", Path.Combine(WorkingFolder, "Data"));
        public static string streamingAssetsPath => Dir("UNITY_STREAMING_ASSETS_PATH", Path.Combine(dataPath, "StreamingAssets"));
        public static string persistentDataPath => Dir("UNITY_PERSISTENT_DATA_PATH", Path.Combine(WorkingFolder, "PersistentData"));

        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }

        static int s_TargetFrameRate = -1;
        public static int targetFrameRate { get => s_TargetFrameRate; set => s_TargetFrameRate = value <= 0 ? -1 : value; }

        // ---- stack trace kinds per log type ----
        static readonly Dictionary<LogType, StackTraceLogType> s_StackTraceTypes = new Dictionary<LogType, StackTraceLogType>();
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) { lock (s_StackTraceTypes) s_StackTraceTypes[logType] = stackTraceType; }
        public static StackTraceLogType GetStackTraceLogType(LogType logType)
        {
            lock (s_StackTraceTypes) return s_StackTraceTypes.TryGetValue(logType, out var t) ? t : StackTraceLogType.ScriptOnly;
        }

        // ---- events ----
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;
        public static event Action unloading;

        [ThreadStatic] static bool t_InLogCallback;

        internal static bool HasLogHandlers => logMessageReceived != null || logMessageReceivedThreaded != null;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            if (t_InLogCallback) return;
            t_InLogCallback = true;
            try
            {
                logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
                var main = logMessageReceived;
                if (main != null)
                {
                    if (PlayerLoop.IsMainThread) main(condition, stackTrace, type);
                    else PlayerLoop.Post(() => logMessageReceived?.Invoke(condition, stackTrace, type));
                }
            }
            catch (Exception e)
            {
                lock (Console.Out) Console.Out.WriteLine("[Exception] in log callback: " + e);
            }
            finally { t_InLogCallback = false; }
        }

        internal static bool AskWantsToQuit()
        {
            var handlers = wantsToQuit;
            if (handlers == null) return true;
            foreach (Func<bool> h in handlers.GetInvocationList())
            {
                try { if (!h()) return false; }
                catch (Exception e) { Debug.LogException(e); }
            }
            return true;
        }

        internal static void RaiseQuitting()
        {
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            try { unloading?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }

        // ---- actions ----
        public static void Quit() => PlayerLoop.RequestQuit(0);

        // No browser here: the address is written to the log.
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);
    }
}
