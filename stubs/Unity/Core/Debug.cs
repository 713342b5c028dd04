// Stand-in for UnityEngine.Debug: the log written to the console (and to Application.logMessageReceived).
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        static readonly object s_Lock = new object();

        public static bool isDebugBuild => Environment.GetEnvironmentVariable("UNITY_DEBUG_BUILD") is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : false;

        internal static void Write(LogType type, string message, string stackTrace = null)
        {
            string prefix = type switch
            {
                LogType.Warning => "[Warning] ",
                LogType.Error => "[Error] ",
                LogType.Assert => "[Assert] ",
                LogType.Exception => "[Exception] ",
                _ => "",
            };
            if (stackTrace == null && Application.HasLogHandlers && Application.GetStackTraceLogType(type) != StackTraceLogType.None)
                stackTrace = new StackTrace(2, false).ToString();
            lock (s_Lock)
            {
                Console.Out.WriteLine(prefix + message);
                if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace)) Console.Out.WriteLine(stackTrace);
                Console.Out.Flush();
            }
            Application.RaiseLog(message, stackTrace ?? "", type);
        }

        static string Text(object message) => message == null ? "Null" : message.ToString();

        public static void Log(object message) => Write(LogType.Log, Text(message));

        public static void LogWarning(object message) => Write(LogType.Warning, Text(message));

        public static void LogError(object message) => Write(LogType.Error, Text(message));
        public static void LogError(object message, Object context) => Write(LogType.Error, Text(message));

        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            if (exception == null) return;
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.ToString());
        }
    }
}
