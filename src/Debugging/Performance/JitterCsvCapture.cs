using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Debugging.Performance
{
/// <summary>
/// Captures one sampled row every <see cref="SAMPLE_INTERVAL_SECONDS"/> while armed,
/// writing to Application.persistentDataPath/taltarex_jitter_(yyyyMMdd_HHmmss).csv.
/// The capture runs for the duration passed to <see cref="Arm"/> and then closes itself.
/// Each row carries frame-delta stddev + p99 over the last 256 frames, the largest frame
/// delta of the last ten seconds, the median over aircraft of injection-interval
/// stddev + p99 over the last 256 injections, and the cumulative frame budget counters
/// (one read of InjectionTelemetry per row, no separate snapshot drift).
/// Drift findings can be visually verified by loading the CSV and plotting
/// (frameP99Ms, injectStddevMedMs) as a rolling time series.
/// </summary>
public static class JitterCsvCapture
{
    private const float SAMPLE_INTERVAL_SECONDS = 0.25f;

    private static StreamWriter s_writer;
    private static float s_nextSampleAt;
    private static float s_stopAt;
    private static int s_rowsWritten;
    private static bool s_active;
    private static string s_lastPath = "(none)";

    public static string LastPath => s_lastPath;
    private static int s_requestedDurationSec;

    /// <summary>State string for the logger overlay header field.</summary>
    public static string CaptureState
    {
        get
        {
            if (!s_active)
            {
                // The "(none)" sentinel marks that no capture has opened a file yet.
                return s_lastPath != "(none)"
                    ? $"idle (last: {Path.GetFileName(s_lastPath)})"
                    : "off";
            }

            // Time is kept as a float here, unlike the double used in AircraftTrackCapture. Over a
            // long session, float time loses sub-millisecond resolution.
            float remaining = s_stopAt - Time.unscaledTime;
            return $"armed {Mathf.CeilToInt(remaining)}s left, {s_rowsWritten} rows";
        }
    }

    /// <summary>
    /// Arm a capture for <paramref name="durationSeconds"/>, opening a fresh
    /// timestamped CSV in Application.persistentDataPath. A capture already running
    /// is closed first.
    /// </summary>
    public static void Arm(int durationSeconds)
    {
        // A reused writer would mix two captures' rows under one header. Closing first also logs
        // the old row count.
        if (s_active) Close(); // ensure exactly one writer at a time

        durationSeconds = Mathf.Clamp(durationSeconds, 5, 600);
        s_requestedDurationSec = durationSeconds;

        string filename = $"taltarex_jitter_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
        string path = Path.Combine(Application.persistentDataPath, filename);
        try
        {
            s_writer = new StreamWriter(path, append: false, encoding: System.Text.Encoding.UTF8);
            s_writer.WriteLine(
                "t,deltaMs,aircraft,frameStddevMs,frameP99Ms,maxFrame10sMs," +
                "injectStddevMedMs,injectP99MedMs,budgetSkips,budgetStarve");
            s_lastPath = path;
            s_active = true;
            s_rowsWritten = 0;
            // Setting the first sample time to now makes Tick write a row on the first poll.
            s_nextSampleAt = Time.unscaledTime;
            s_stopAt = Time.unscaledTime + durationSeconds;
            Debug.Log($"[JitterCsvCapture] armed for {durationSeconds}s, writing to {path}");
        }
        catch (Exception e)
        {
            Debug.LogError($"[JitterCsvCapture] failed to open {path}: {e.Message}");
            s_writer?.Dispose();
            s_writer = null;
            s_active = false;
        }
    }

    /// <summary>
    /// Per-frame poll. Samples one CSV row per <see cref="SAMPLE_INTERVAL_SECONDS"/>
    /// while armed. Closes the writer when the recording window expires.
    /// </summary>
    public static void Tick()
    {
        if (!s_active) return;
        // Expiry is checked before sampling, so no row is written once the window has ended.
        if (Time.unscaledTime >= s_stopAt)
        {
            Close();
            return;
        }
        if (Time.unscaledTime < s_nextSampleAt) return;
        // The next sample is scheduled from now, not from the previous target, so slow frames
        // shift later samples instead of causing catch-up bursts.
        s_nextSampleAt = Time.unscaledTime + SAMPLE_INTERVAL_SECONDS;

        // This takes one snapshot per row, so all telemetry columns in a row come from the same
        // moment.
        InjectionTelemetry.Snapshot snap = InjectionTelemetry.ComputeSnapshot();

        try
        {
            // Numbers are formatted with the current culture, the same as in the track CSV.
            s_writer.Write(Time.unscaledTimeAsDouble.ToString("F3")); s_writer.Write(',');
            s_writer.Write((Time.unscaledDeltaTime * 1000.0).ToString("F3")); s_writer.Write(',');
            s_writer.Write(snap.aircraftCount); s_writer.Write(',');
            s_writer.Write(snap.frameDtStddevMs.ToString("F3")); s_writer.Write(',');
            s_writer.Write(snap.frameDtP99Ms.ToString("F3")); s_writer.Write(',');
            s_writer.Write(snap.maxFrameMs10s.ToString("F3")); s_writer.Write(',');
            s_writer.Write(snap.injectIntervalMedianStddevMs.ToString("F3")); s_writer.Write(',');
            s_writer.Write(snap.injectIntervalMedianP99Ms.ToString("F3")); s_writer.Write(',');
            // Cumulative since the last FrameBudget.Reset(): how many frames the queues
            // were deferred, and how many spike frames stayed over threshold anyway
            // because the hysteresis cap was hit.
            s_writer.Write(FrameBudget.TotalSkipsSinceReset); s_writer.Write(',');
            s_writer.WriteLine(FrameBudget.StarvationEventsSinceReset);
            s_rowsWritten++;
        }
        catch (Exception e)
        {
            Debug.LogError($"[JitterCsvCapture] write failed: {e.Message}");
            // A failed write ends the capture, and later Tick calls return immediately.
            Close();
        }
    }

    private static void Close()
    {
        if (s_writer != null)
        {
            // Flushing before Dispose makes sure the last buffered rows reach the file; an
            // exception here is swallowed so cleanup always finishes.
            try { s_writer.Flush(); s_writer.Dispose(); } catch { /* already disposed */ }
            s_writer = null;
        }
        if (s_active) Debug.Log($"[JitterCsvCapture] closed after {s_rowsWritten} rows → {s_lastPath}");
        s_active = false;
    }
}
}
