using System.IO;
using System.Linq;
using UnityEngine;

public static class FlightPlanDebugLoader {
    static string[] paths;

    /// <summary>
    /// Runs once before first use, listing every file in the DebugPaths folder except Unity .meta
    /// files.
    /// </summary>
    static FlightPlanDebugLoader() {
        paths = Directory
        .GetFiles(Path.Combine(Constants.assetsPath, "Editor/StreamingAirports/DebugPaths"))
        .Where(p => !p.EndsWith(".meta"))
        .ToArray();
    }

    public static string LoadFlightPathJson(string airportIcao) {
        string icao = airportIcao.ToLowerInvariant();
        // Picks a random file whose name starts with the ICAO code, ignoring case, so repeated
        // calls can return different plans.
        var path = paths
        .Where(p => Path.GetFileName(p).ToLowerInvariant().StartsWith(icao))
        .OrderBy(p => Random.value)
        .FirstOrDefault();
        if (!string.IsNullOrEmpty(path)) {
            return File.ReadAllText(path);
        }
        // Returns an empty string when no file matches.
        return "";
    }
}
