using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The program's log. Each line goes to the Unity log and, unless the caller asks otherwise, to
/// the session's .log file under the persistent data folder (the previous session's file is kept
/// beside it). Debug lines are written only when debug event logging is on or in the editor,
/// unless the caller forces them. Safe to call from any thread.
/// </summary>
public static class EventLogger
{
    /// <summary>Set at program start for the debug build class; enables debug lines.</summary>
    public static bool debugEventLogging;

    private const string logFileName = "EventLog.log";
    private const string previousLogFileName = "EventLog-prev.log";

    private static readonly object fileLock = new object();
    private static readonly Dictionary<string, DateTime> lastThrottledLog = new Dictionary<string, DateTime>();
    private static StreamWriter logWriter;
    private static bool logFileUnavailable;

    public static void Log(string message, bool isDebug = false, bool isWarning = false, bool forcePrint = false, bool logToDotLog = true)
    {
        if (isDebug && !forcePrint && !debugEventLogging && !Application.isEditor)
        {
            return;
        }

        if (isWarning)
        {
            Debug.LogWarning(message);
        }
        else
        {
            Debug.Log(message);
        }

        if (logToDotLog)
        {
            WriteToLogFile(isWarning ? "WARN " : isDebug ? "DEBUG" : "INFO ", message);
        }
    }

    public static void LogError(string message)
    {
        Debug.LogError(message);
        WriteToLogFile("ERROR", message);
    }

    /// <summary>
    /// Logs at most once per <paramref name="minIntervalSeconds"/> for the same key; lines in
    /// between are dropped.
    /// </summary>
    public static void LogThrottled(string key, string message, double minIntervalSeconds, bool isDebug = false)
    {
        DateTime now = DateTime.UtcNow;
        lock (lastThrottledLog)
        {
            if (lastThrottledLog.TryGetValue(key, out DateTime last) && (now - last).TotalSeconds < minIntervalSeconds)
            {
                return;
            }
            lastThrottledLog[key] = now;
        }
        Log(message, isDebug);
    }

    private static void WriteToLogFile(string level, string message)
    {
        lock (fileLock)
        {
            if (logFileUnavailable)
            {
                return;
            }

            try
            {
                if (logWriter == null)
                {
                    OpenLogFile();
                }
                logWriter.WriteLine($"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff}] {level} {message}");
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                // Without a writable log file the Unity log still has every line.
                logFileUnavailable = true;
                logWriter = null;
                Debug.LogWarning($"[EventLogger] Log file unavailable: {exception.Message}");
            }
        }
    }

    private static void OpenLogFile()
    {
        string folder = Application.persistentDataPath;
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, logFileName);
        if (File.Exists(path))
        {
            File.Copy(path, Path.Combine(folder, previousLogFileName), true);
        }
        logWriter = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
    }
}
