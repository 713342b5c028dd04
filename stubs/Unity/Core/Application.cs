// Stand-in for UnityEngine.Application: paths (from environment settings), version, frame rate, quitting and the log events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, LinuxServer = 43, WindowsServer = 44, OSXServer = 45
    }

    public enum StackTraceLogType { None = 0, ScriptOnly = 1, Full = 2 }
    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }
    public enum ApplicationInstallMode { Unknown = 0, Store = 1, DeveloperBuild = 2, Adhoc = 3, Enterprise = 4, Editor = 5 }
    public enum ApplicationSandboxType { Unknown = 0, NotSandboxed = 1, Sandboxed = 2, SandboxBroken = 3 }

    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese,
        Finnish, French, German, Greek, Hebrew, Hugarian, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian,
        Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish,
        Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown, Hungarian = 18
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public delegate void LowMemoryCallback();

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
        public static string temporaryCachePath => Dir("UNITY_TEMPORARY_CACHE_PATH", Path.Combine(WorkingFolder, "Cache"));
        public static string consoleLogPath => Path.Combine(persistentDataPath, "Player.log").Replace('\\', '/');
        public static string absoluteURL => "";

        public static string version => Setting("UNITY_APP_VERSION", "1.0");
        public static string productName => Setting("UNITY_PRODUCT_NAME", "Program");
        public static string companyName => Setting("UNITY_COMPANY_NAME", "DefaultCompany");
        public static string identifier => Setting("UNITY_APP_IDENTIFIER", "com." + companyName + "." + productName);
        public static string unityVersion => "6000.0.0f1";
        public static string buildGUID => "00000000000000000000000000000000";
        public static string cloudProjectId => "";
        public static bool genuine => true;
        public static bool genuineCheckAvailable => false;
        public static ApplicationInstallMode installMode => ApplicationInstallMode.Unknown;
        public static ApplicationSandboxType sandboxType => ApplicationSandboxType.NotSandboxed;

        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isBatchMode => Setting("UNITY_BATCH_MODE", "0") == "1";
        public static bool isMobilePlatform => false;
        public static bool isConsolePlatform => false;
        public static bool isFocused { get; internal set; } = true;
        public static bool runInBackground { get; set; }
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;

        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        public static SystemLanguage systemLanguage
        {
            get
            {
                var name = System.Globalization.CultureInfo.CurrentUICulture.EnglishName.Split(' ')[0];
                return Enum.TryParse(name, out SystemLanguage l) ? l : (string.IsNullOrEmpty(name) || name == "Invariant" ? SystemLanguage.English : SystemLanguage.Unknown);
            }
        }

        public static NetworkReachability internetReachability =>
            System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() ? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable;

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
        public static event Action<bool> focusChanged;
        public static event LowMemoryCallback lowMemory;
        public static event Action<string> deepLinkActivated;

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

        internal static void SetFocus(bool focus)
        {
            if (isFocused == focus) return;
            isFocused = focus;
            focusChanged?.Invoke(focus);
        }

        internal static void RaiseLowMemory() => lowMemory?.Invoke();
        internal static void RaiseDeepLink(string url) => deepLinkActivated?.Invoke(url);

        // ---- actions ----
        public static void Quit() => PlayerLoop.RequestQuit(0);
        public static void Quit(int exitCode) => PlayerLoop.RequestQuit(exitCode);
        public static void Unload() => PlayerLoop.RequestQuit(0);

        // No browser here: the address is written to the log.
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);

        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.HasScene(levelName);
        public static bool CanStreamedLevelBeLoaded(int levelIndex) => levelIndex >= 0 && levelIndex < SceneManagement.SceneManager.sceneCountInBuildSettings;
        public static bool HasUserAuthorization(UserAuthorization mode) => mode == UserAuthorization.Microphone ? Microphone.devices.Length > 0 : false;
        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode) { var op = new AsyncOperation(); op.MarkDone(); return op; }
    }

    public enum UserAuthorization { WebCam = 1, Microphone = 2 }
}
