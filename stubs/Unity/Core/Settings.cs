// Stand-in for UnityEngine.QualitySettings, Cursor, SystemInfo and Physics settings: values the program sets and reads back.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public static class QualitySettings
    {
        // Unity's desktop default quality level syncs to the display; the program sets 0 to let targetFrameRate rule.
        static int s_VSyncCount = 1;
        public static int vSyncCount { get => s_VSyncCount; set => s_VSyncCount = Math.Max(0, Math.Min(4, value)); }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum CursorMode { Auto = 0, ForceSoftware = 1 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        internal static Texture2D s_Texture;
        internal static Vector2 s_Hotspot;

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            s_Texture = texture;
            s_Hotspot = hotspot;
        }
    }

    public static class SystemInfo
    {
        static string s_DeviceId;

        // A stable identifier of this machine (a setting may give it), hashed as Unity's is.
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (s_DeviceId != null) return s_DeviceId;
                var set = Environment.GetEnvironmentVariable("UNITY_DEVICE_ID");
                if (!string.IsNullOrEmpty(set)) return s_DeviceId = set;
                string source = Environment.MachineName;
                foreach (var f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    try { if (File.Exists(f)) { source += File.ReadAllText(f).Trim(); break; } } catch (Exception) { }
                }
                var hash = SHA1.HashData(Encoding.UTF8.GetBytes(source));
                var sb = new StringBuilder();
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return s_DeviceId = sb.ToString();
            }
        }
    }

    public enum SimulationMode { FixedUpdate = 0, Update = 1, Script = 2 }

    public static class Physics
    {
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;
    }
}
