/*
 * Exposes static status properties for loading a flight plan from a log, but Load only logs a
 * warning that it is editor-only, so every property keeps its initial empty or false value.
 */
using UnityEngine;

namespace Debugging
{
    public class LogFlightPlanLoader : MonoBehaviour
    {
        public static string Error { get; private set; } = string.Empty;
        public static string StatusMessage { get; private set; } = string.Empty;
        public static bool IsRunning { get; private set; }
        public static bool Succeeded { get; private set; }

        public static void Load(string logPath)
        {
            Debug.LogWarning("[LogFlightPlanLoader] Editor-only. Unavailable in builds.");
        }
    }
}
