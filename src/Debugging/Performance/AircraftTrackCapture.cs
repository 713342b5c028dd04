using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Debugging.Performance
{
/// <summary>
/// Targeted companion to <see cref="JitterCsvCapture"/>: per-packet trace of the
/// distance between consecutive injection packets for ONE aircraft. The aggregate
/// per-aircraft statistics can hide a single packet-to-packet jump, so this logs every
/// packet of a selected aircraft:
///   t, dtMs, deltaM, impliedMps, impliedKts, acSpeedKts, altFt, lat, lon
/// where deltaM is the local flat-earth distance from the previous packet and impliedKts
/// is what that corresponds to as ground speed at the packet cadence. A teleport shows as
/// deltaM far above the per-packet implied motion at the aircraft's reported speed. The
/// selection is a CALLSIGN, taken from <see cref="TrackedCallsign"/> when the capture is
/// armed.
/// </summary>
public static class AircraftTrackCapture
{
    private static StreamWriter s_writer;
    private static double s_stopAt;
    private static int s_rowsWritten;
    private static bool s_active;
    private static int s_requestedDurationSec;

    // Previous injected packet for the current callsign.
    private static bool s_hasLast;
    private static WorldCoordinate s_lastCoord;
    private static double s_lastTime;

    private static string s_lastPath = "(none)";

    public static string LastPath => s_lastPath;

    // Callsign of the aircraft being traced. Empty matches nothing (safe default).
    public static string TrackedCallsign = "";
    private static string s_activeCallsign = "";

    // Callsigns seen while armed — surfaced in the logger overlay and as a warning on an
    // empty file, so a wrong callsign names itself instead of looking like nothing worked.
    private static readonly HashSet<string> s_seenCallsigns =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private const int SEEN_CAP = 32;

    public static string CaptureState
    {
        get
        {
            if (!s_active)
            {
                return string.IsNullOrEmpty(TrackedCallsign)
                    ? "off"
                    : $"idle, will track '{TrackedCallsign}'";
            }
            double remaining = s_stopAt - Time.unscaledTimeAsDouble;
            return $"tracking '{s_activeCallsign}' — {Mathf.CeilToInt((float)remaining)}s left, {s_rowsWritten} rows";
        }
    }

    public static string SeenCallsigns
    {
        get
        {
            if (s_seenCallsigns.Count == 0) return "(none yet)";
            var sb = new System.Text.StringBuilder();
            int i = 0;
            foreach (var cs in s_seenCallsigns)
            {
                if (i++ > 0) sb.Append(", ");
                sb.Append(cs);
            }
            return sb.ToString();
        }
    }

    public static void Arm(int durationSeconds)
    {
        // Re-arming ends the previous capture first, so only one writer is ever open and the old
        // file is flushed before a new one starts.
        if (s_active) Close();

        if (string.IsNullOrEmpty(TrackedCallsign))
        {
            Debug.LogWarning("[AircraftTrackCapture] TrackedCallsign is empty — nothing to track.");
            return;
        }
        // The window is clamped to 5..600 seconds; for example 2 becomes 5 and 3600 becomes 600.
        durationSeconds = Mathf.Clamp(durationSeconds, 5, 600);
        s_requestedDurationSec = durationSeconds;
        // The callsign is trimmed once here, and incoming callsigns are trimmed before the
        // comparison, so stray whitespace on either side still matches.
        s_activeCallsign = TrackedCallsign.Trim();
        // The seen list belongs to this capture only, so a warning about an empty file names what
        // flew during this window and not during an earlier one.
        s_seenCallsigns.Clear();
        string filename = $"taltarex_track_{s_activeCallsign}_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
        string path = Path.Combine(Application.persistentDataPath, filename);
        try
        {
            s_writer = new StreamWriter(path, false, System.Text.Encoding.UTF8);
            s_writer.WriteLine("t,dtMs,deltaM,impliedMps,impliedKts,acSpeedKts,altFt,lat,lon");
            s_lastPath = path;
            s_active = true;
            s_rowsWritten = 0;
            // Without clearing this, the first row of a new capture would measure distance from a
            // packet left over from the previous capture.
            s_hasLast = false;
            s_stopAt = Time.unscaledTimeAsDouble + durationSeconds;
            Debug.Log($"[AircraftTrackCapture] armed for {durationSeconds}s tracking '{s_activeCallsign}' → {path}");
        }
        catch (Exception e)
        {
            Debug.LogError($"[AircraftTrackCapture] failed to open {path}: {e.Message}");
            // If the header write throws after the file opened, the half-open writer is disposed
            // here so no file handle leaks.
            s_writer?.Dispose();
            s_writer = null;
            s_active = false;
        }
    }

    /// <summary>
    /// Called once per injection on the INJECTION-OBJECT path: every aircraft flows
    /// through the its injection managers → GeocentricState.SetData → here, so one hook
    /// sees them all. Cost while inactive is one flag check.
    /// The injectionObject path can feed more than one aircraft per frame, so keep the
    /// per-aircraft state tiny there.
    /// </summary>
    public static void RecordIfMatch(string callsign, WorldCoordinate worldCoord,
                                     float airSpeedKnots, float altitudeFeet)
    {
        if (!s_active) return;
        if (string.IsNullOrEmpty(callsign)) return;
        // This records every callsign seen, matching or not, up to the cap. It runs before the
        // match test so a wrong callsign can still be diagnosed from the list.
        if (s_seenCallsigns.Count < SEEN_CAP) s_seenCallsigns.Add(callsign);
        if (!string.Equals(callsign.Trim(), s_activeCallsign, StringComparison.OrdinalIgnoreCase)) return;

        double now = Time.unscaledTimeAsDouble;

        // The first matching packet only sets the baseline. Rows need a previous packet, so N
        // matching packets produce N-1 rows.
        if (!s_hasLast)
        {
            s_lastCoord = worldCoord;
            s_lastTime = now;
            s_hasLast = true;
            return;
        }

        double dtSec = now - s_lastTime;
        // Two packets in the same frame share the same unscaled time. Skipping them avoids a
        // division by zero in impliedMps, and the baseline keeps the earlier packet.
        if (dtSec <= 0d) return;

        // Local flat-earth (equirectangular) distance in metres between the two packets.
        double lat1 = s_lastCoord.latitude * Deg2Rad;
        double lat2 = worldCoord.latitude * Deg2Rad;
        double dLat = lat2 - lat1;
        double dLon = (worldCoord.longitude - s_lastCoord.longitude) * Deg2Rad;
        // Scaling longitude by the cosine of the mid-latitude shrinks east-west degrees toward the
        // poles. At 60° latitude, 0.001° of longitude is about 111.2 m × 0.5 = 55.6 m.
        double midLat = 0.5 * (lat1 + lat2);
        double northM = dLat * EarthRadiusM;
        double eastM = dLon * Math.Cos(midLat) * EarthRadiusM;
        double deltaM = Math.Sqrt(northM * northM + eastM * eastM);

        // For example, 50 m over 0.2 s gives 250 m/s, which is about 486 kts.
        double impliedMps = deltaM / dtSec;
        double impliedKts = impliedMps * MpsToKnots;

        try
        {
            // These numbers are formatted with the current culture, so a locale that uses a
            // decimal comma would clash with the comma separators.
            s_writer.Write(now.ToString("F4"));
            s_writer.Write(',');
            s_writer.Write((dtSec * 1000d).ToString("F3"));
            s_writer.Write(',');
            s_writer.Write(deltaM.ToString("F3"));
            s_writer.Write(',');
            s_writer.Write(impliedMps.ToString("F3"));
            s_writer.Write(',');
            s_writer.Write(impliedKts.ToString("F2"));
            s_writer.Write(',');
            s_writer.Write(airSpeedKnots.ToString("F1"));
            s_writer.Write(',');
            s_writer.Write(altitudeFeet.ToString("F0"));
            s_writer.Write(',');
            s_writer.Write(worldCoord.latitude.ToString("F6"));
            s_writer.Write(',');
            s_writer.WriteLine(worldCoord.longitude.ToString("F6"));
            s_rowsWritten++;
        }
        catch (Exception e)
        {
            Debug.LogError($"[AircraftTrackCapture] write failed: {e.Message}");
            // Close ends the capture, so a single failed write stops all later writes to this
            // file.
            Close();
            return;
        }

        // The baseline moves forward only after a row is written, so each deltaM is measured from
        // the last packet that was logged.
        s_lastCoord = worldCoord;
        s_lastTime = now;
    }

    /// <summary>6,371 km mean Earth radius; good to ~0.5% which is plenty for a per-packet
    /// distance metric.</summary>
    private const double EarthRadiusM = 6371000d;
    private const double Deg2Rad = Math.PI / 180d;
    private const double MpsToKnots = 1.9438444924406;

    /// <summary>
    /// Called from Logger.Update. Closes the writer when the recording window expires.
    /// </summary>
    public static void Tick()
    {
        if (!s_active) return;
        // Expiry is only checked here, so a capture can run past its window by up to one frame of
        // Tick calls.
        if (Time.unscaledTimeAsDouble >= s_stopAt) Close();
    }

    private static void Close()
    {
        if (s_writer != null)
        {
            try { s_writer.Flush(); s_writer.Dispose(); } catch { /* already disposed */ }
            s_writer = null;
        }
        // Empty file = the callsign never matched. Say so, and say what IS flying,
        // so the field report explains itself.
        if (s_active && s_rowsWritten == 0)
            Debug.LogWarning($"[AircraftTrackCapture] closed with 0 rows — callsign '{s_activeCallsign}' did not match any aircraft. Seen: {SeenCallsigns}");
        else if (s_active)
            Debug.Log($"[AircraftTrackCapture] closed after {s_rowsWritten} rows → {s_lastPath}");
        s_active = false;
        s_hasLast = false;
    }
}
}
