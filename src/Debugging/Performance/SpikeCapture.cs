using System;
using System.IO;
using System.Text;
using Unity.Profiling;
using UnityEngine;

namespace Debugging.Performance
{
    /// <summary>
    /// Event-triggered companion to <see cref="JitterCsvCapture"/>. Instead of writing a row per
    /// frame, this records only the frames that matter (spike frames).
    ///
    /// Always-on while <see cref="InjectionTelemetry.Gate"/> is true — independent of the track
    /// capture arm, so you can produce spike sessions without recording the whole flight.
    ///
    /// Output columns:
    /// <list type="bullet">
    /// <item><description><c>t</c> - <c>Time.unscaledTimeAsDouble</c></description></item>
    /// <item><description><c>frameMs</c> - <c>Time.unscaledDeltaTime * 1000</c></description></item>
    /// <item><description><c>aircraft</c> - active AI aircraft count</description></item>
    /// <item><description><c>frameStddevMs</c> - rolling σ of unscaled-dt</description></item>
    /// <item><description><c>injectStddevMedMs</c> - median σ of per-AC inject intervals</description></item>
    /// <item><description><c>budgetSkips</c> - cumulative FrameBudget skips since reset</description></item>
    /// <item><description><c>budgetStarve</c> - cumulative FrameBudget starvation events since reset</description></item>
    /// <item><description><c>injectUpdateMs</c> / <c>logicOnTickMs</c> / <c>injectPerAircraftMs</c> /
    ///   <c>simConnectCallMs</c> / <c>controllerUpdateMs</c> / <c>controllerTaskEvalMs</c> /
    ///   <c>taxiFindPathMs</c> / <c>splineGenerateMs</c> / <c>splineStaleAndKickoffMs</c> /
    ///   <c>substateOnTickMs</c></description></item>
    /// <item><description><c>gcAllocKB</c> - managed bytes allocated during this frame (KB)</description></item>
    /// <item><description><c>gcUsedMB</c> - managed heap in use (MB)</description></item>
    /// <item><description><c>gcCollectCount</c> - last value of the GC.Collect profiler recorder</description></item>
    /// </list>
    ///
    /// Activation per row: <c>frameMs &gt;= <see cref="ThresholdMs"/></c> OR
    /// <c>gcAllocBytes &gt;= <see cref="GcAllocThresholdBytes"/></c>. Threshold hits are
    /// rate-limited to ≤1 row per 10 milliseconds so a sustained-high-alloc burst doesn't flood the
    /// log.
    /// </summary>
    public static class SpikeCapture
    {
        /// <summary>
        /// Frame-time threshold that triggers a row. Default 50 ms.
        /// </summary>
        public static float ThresholdMs = 50f;

        /// <summary>
        /// Managed-bytes-allocated-in-frame threshold that triggers a row, independent of
        /// frame time. This catches GC bursts that don't individually push frame time over
        /// <see cref="ThresholdMs"/>. Default 10 MB per frame.
        /// Set to 0 to disable the GC trigger entirely.
        /// </summary>
        public static long GcAllocThresholdBytes = 10L * 1024 * 1024;

        // Min interval between successive rows. 10 ms = at most 100 rows/sec.
        private const float MIN_GAP_BETWEEN_LOGS_MS = 10f;

        /// <summary>
        /// All state is static, so it outlives scenes and overlay objects. One file and one set of
        /// recorders exist per process.
        /// </summary>
        private static StreamWriter s_writer = null;
        private static int s_rowsWritten = 0;
        private static string s_lastPath = "(none)";
        /// <summary>
        /// Starting at 0 means the first spike after startup passes the rate limit, unless it falls
        /// within the first 10 ms of unscaled time.
        /// </summary>
        private static double s_lastLogTime = 0.0;

        // ---------- Profiler recorders ----------
        private static ProfilerRecorder s_recInjectUpdate;
        private static ProfilerRecorder s_recLogicOnTick;
        private static ProfilerRecorder s_recInjectPerAircraft;
        private static ProfilerRecorder s_recSimConnectCall;
        private static ProfilerRecorder s_recControllerUpdate;
        private static ProfilerRecorder s_recControllerTaskEval;
        private static ProfilerRecorder s_recTaxiFindPath;
        private static ProfilerRecorder s_recSplineGenerate;
        private static ProfilerRecorder s_recSplineStaleAndKickoff;
        private static ProfilerRecorder s_recSubstateOnTick;
        private static ProfilerRecorder s_recGcAllocFrame;
        private static ProfilerRecorder s_recGcUsedMemory;
        private static ProfilerRecorder s_recGcCollect;
        private static bool s_recordersStarted = false;

        /// <summary>
        /// Safe to call repeatedly. Tick calls it on each frame where the gate is on and the
        /// recorders are stopped.
        /// </summary>
        private static void StartRecorders()
        {
            if (s_recordersStarted) return;

            // The marker names must match the profiler markers used elsewhere, character for
            // character. Each recorder's column in the row depends on this.
            s_recInjectUpdate = ProfilerRecorder.StartNew(ProfilerCategory.Scripts, "TALTAREX.Inject.Update");
            s_recLogicOnTick = ProfilerRecorder.StartNew(ProfilerCategory.Scripts, "TALTAREX.Logic.OnTick");
            s_recInjectPerAircraft = ProfilerRecorder.StartNew(ProfilerCategory.Scripts, "TALTAREX.Inject.PerAircraft");
            s_recSimConnectCall = ProfilerRecorder.StartNew(ProfilerCategory.Scripts, "TALTAREX.Inject.SimConnectCall");
            s_recControllerUpdate = ProfilerRecorder.StartNew(ProfilerCategory.Scripts, "TALTAREX.Controller.Update");
            s_recControllerTaskEval = ProfilerRecorder.StartNew(ProfilerCategory.Scripts, "TALTAREX.Controller.TaskEval");
            s_recTaxiFindPath = ProfilerRecorder.StartNew(ProfilerCategory.Scripts, "TALTAREX.Pathing.TaxiFindPath");
            s_recSplineGenerate = ProfilerRecorder.StartNew(ProfilerCategory.Scripts, "TALTAREX.Spline.Generate");
            s_recSplineStaleAndKickoff = ProfilerRecorder.StartNew(ProfilerCategory.Scripts, "TALTAREX.Spline.StaleAndKickoff");
            s_recSubstateOnTick = ProfilerRecorder.StartNew(ProfilerCategory.Scripts, "TALTAREX.Logic.SubstateOnTick");
            // These memory counters report bytes. The timing markers above report nanoseconds.
            s_recGcAllocFrame = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame");
            s_recGcUsedMemory = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Used Memory");
            s_recGcCollect = ProfilerRecorder.StartNew(ProfilerCategory.Internal, "GC.Collect");

            s_recordersStarted = true;
        }

        /// <summary>
        /// Each recorder is disposed only if Valid. The flag is then cleared, so the next gate-on
        /// starts a fresh set.
        /// </summary>
        private static void DisposeRecorders()
        {
            if (!s_recordersStarted) return;

            if (s_recInjectUpdate.Valid) s_recInjectUpdate.Dispose();
            if (s_recLogicOnTick.Valid) s_recLogicOnTick.Dispose();
            if (s_recInjectPerAircraft.Valid) s_recInjectPerAircraft.Dispose();
            if (s_recSimConnectCall.Valid) s_recSimConnectCall.Dispose();
            if (s_recControllerUpdate.Valid) s_recControllerUpdate.Dispose();
            if (s_recControllerTaskEval.Valid) s_recControllerTaskEval.Dispose();
            if (s_recTaxiFindPath.Valid) s_recTaxiFindPath.Dispose();
            if (s_recSplineGenerate.Valid) s_recSplineGenerate.Dispose();
            if (s_recSplineStaleAndKickoff.Valid) s_recSplineStaleAndKickoff.Dispose();
            if (s_recSubstateOnTick.Valid) s_recSubstateOnTick.Dispose();
            if (s_recGcAllocFrame.Valid) s_recGcAllocFrame.Dispose();
            if (s_recGcUsedMemory.Valid) s_recGcUsedMemory.Dispose();
            if (s_recGcCollect.Valid) s_recGcCollect.Dispose();

            s_recordersStarted = false;
        }

        /// <summary>
        /// Example: 2,500,000 ns → 2.5 ms.
        /// </summary>
        private static double NsToMs(long ns) => ns / 1e6;

        public static int RowsWritten => s_rowsWritten;
        public static string LastPath => s_lastPath;

        /// <summary>
        /// Per-frame hook. Drives recorder samples (only while collection is active) and writes a
        /// CSV row if either threshold is breached and the log rate limit clears. Safe to call
        /// every frame — short-circuits when the gate is off.
        ///
        /// Recorders are started/disposed on gate transition so no profiling work runs while
        /// <see cref="InjectionTelemetry.Gate"/> is off.
        /// </summary>
        public static void Tick()
        {
            // The gate is checked first, so turning telemetry off immediately closes the file and
            // stops all profiling work, even mid-session.
            if (!InjectionTelemetry.Gate)
            {
                // Gate off: close the file (if open) and dispose recorders. Both are no-ops when
                // the relevant resource is already torn down, so repeated Tick() calls while the
                // gate lingers off are free.
                if (s_writer != null) Close();
                if (s_recordersStarted) DisposeRecorders();
                return;
            }

            if (!s_recordersStarted) StartRecorders();

            float dtMs = Time.unscaledDeltaTime * 1000f;
            // An invalid recorder reads as 0 bytes, so the GC trigger cannot fire without it.
            long gcAllocBytes = s_recGcAllocFrame.Valid ? s_recGcAllocFrame.LastValue : 0L;

            bool frameTimeTrigger = dtMs >= ThresholdMs;
            // The > 0 check is what makes a threshold of 0 mean "disabled". Without it, 0 >= 0
            // would fire on every frame.
            bool gcAllocTrigger = GcAllocThresholdBytes > 0L && gcAllocBytes >= GcAllocThresholdBytes;
            if (!frameTimeTrigger && !gcAllocTrigger) return;

            double now = Time.unscaledTimeAsDouble;
            // Example: a row at 10.000 s blocks a spike at 10.006 s (6 ms < 10 ms). A spike at
            // 10.011 s is written.
            if ((now - s_lastLogTime) * 1000.0 < MIN_GAP_BETWEEN_LOGS_MS) return;
            // The timestamp is updated before the file is opened or written, so a failed open or
            // write still uses up the 10 ms slot.
            s_lastLogTime = now;

            if (gcAllocTrigger)
            {
                // The warning is logged even if the file then fails to open.
                Debug.LogWarning($"[SpikeCapture] GC burst: {gcAllocBytes / (1024f * 1024f):F1} MB allocated this frame (frameMs={dtMs:F1})");
            }

            // The file is created lazily at the first qualifying frame, so a session with no
            // spikes leaves no file. Each new open picks a name from the current second. A reopen
            // within that same second overwrites the earlier file, because append is false.
            if (s_writer == null) Open();
            // Open clears s_writer when it fails. That failure is logged on every qualifying frame
            // that tries again.
            if (s_writer == null) return; // already logged the failure

            try
            {
                // Computed once per written row. Spike frames pay for a full snapshot on top of
                // their own cost.
                InjectionTelemetry.Snapshot snap = InjectionTelemetry.ComputeSnapshot();

                double injectUpdateMs = NsToMs(s_recInjectUpdate.LastValue);
                double logicOnTickMs = NsToMs(s_recLogicOnTick.LastValue);
                double injectPerAircraftMs = NsToMs(s_recInjectPerAircraft.LastValue);
                double simConnectCallMs = NsToMs(s_recSimConnectCall.LastValue);
                double controllerUpdateMs = NsToMs(s_recControllerUpdate.LastValue);
                double controllerTaskEvalMs = NsToMs(s_recControllerTaskEval.LastValue);
                double taxiFindPathMs = NsToMs(s_recTaxiFindPath.LastValue);
                double splineGenerateMs = NsToMs(s_recSplineGenerate.LastValue);
                double splineStaleAndKickoffMs = NsToMs(s_recSplineStaleAndKickoff.LastValue);
                double substateOnTickMs = NsToMs(s_recSubstateOnTick.LastValue);
                double gcAllocKB = gcAllocBytes / 1024.0;
                double gcUsedMB = s_recGcUsedMemory.LastValue / (1024.0 * 1024.0);
                long gcCollectCount = s_recGcCollect.LastValue;

                // The column order must match the header written in Open exactly. Add or remove a
                // field in both places together.
                s_writer.Write(now.ToString("F4"));
                s_writer.Write(',');
                s_writer.Write(dtMs.ToString("F2"));
                s_writer.Write(',');
                s_writer.Write(snap.aircraftCount);
                s_writer.Write(',');
                s_writer.Write(snap.frameDtStddevMs.ToString("F3"));
                s_writer.Write(',');
                s_writer.Write(snap.injectIntervalMedianStddevMs.ToString("F3"));
                s_writer.Write(',');
                s_writer.Write(FrameBudget.TotalSkipsSinceReset);
                s_writer.Write(',');
                s_writer.Write(FrameBudget.StarvationEventsSinceReset);
                s_writer.Write(',');
                s_writer.Write(injectUpdateMs.ToString("F2"));
                s_writer.Write(',');
                s_writer.Write(logicOnTickMs.ToString("F2"));
                s_writer.Write(',');
                s_writer.Write(injectPerAircraftMs.ToString("F2"));
                s_writer.Write(',');
                s_writer.Write(simConnectCallMs.ToString("F2"));
                s_writer.Write(',');
                s_writer.Write(controllerUpdateMs.ToString("F2"));
                s_writer.Write(',');
                s_writer.Write(controllerTaskEvalMs.ToString("F2"));
                s_writer.Write(',');
                s_writer.Write(taxiFindPathMs.ToString("F2"));
                s_writer.Write(',');
                s_writer.Write(splineGenerateMs.ToString("F2"));
                s_writer.Write(',');
                s_writer.Write(splineStaleAndKickoffMs.ToString("F2"));
                s_writer.Write(',');
                s_writer.Write(substateOnTickMs.ToString("F2"));
                s_writer.Write(',');
                s_writer.Write(gcAllocKB.ToString("F1"));
                s_writer.Write(',');
                s_writer.Write(gcUsedMB.ToString("F1"));
                s_writer.Write(',');
                // WriteLine ends the row. It must stay the last write.
                s_writer.WriteLine(gcCollectCount);
                s_rowsWritten++;
            }
            catch (Exception ex)
            {
                // After a failed write the file is closed. The next spike opens a new file, which
                // resets RowsWritten to 0.
                Debug.LogError($"[SpikeCapture] write failed: {ex.Message}");
                Close();
            }
        }

        private static void Open()
        {
            string fileName = $"taltarex_spikes_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
            string path = Path.Combine(Application.persistentDataPath, fileName);
            try
            {
                s_writer = new StreamWriter(path, false, Encoding.UTF8);
                // The header is the first line of every file. Row field order depends on it.
                s_writer.WriteLine("t,frameMs,aircraft,frameStddevMs,injectStddevMedMs,budgetSkips,budgetStarve,injectUpdateMs,logicOnTickMs,injectPerAircraftMs,simConnectCallMs,controllerUpdateMs,controllerTaskEvalMs,taxiFindPathMs,splineGenerateMs,splineStaleAndKickoffMs,substateOnTickMs,gcAllocKB,gcUsedMB,gcCollectCount");
                s_lastPath = path;
                // RowsWritten counts rows in the current file only, not across the whole session.
                s_rowsWritten = 0;
                Debug.Log($"[SpikeCapture] opened spike log → {path} (threshold {ThresholdMs}ms)");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[SpikeCapture] failed to open {path}: {ex.Message}");
                // Covers a constructor that succeeded before the header write threw, so the
                // half-opened stream is released.
                s_writer?.Dispose();
                s_writer = null;
            }
        }

        private static void Close()
        {
            // Calling this while already closed does nothing. Tick relies on that for repeated
            // gate-off frames.
            if (s_writer == null) return;
            try
            {
                s_writer.Flush();
                s_writer.Dispose();
                Debug.Log($"[SpikeCapture] closed after {s_rowsWritten} spikes → {s_lastPath}");
            }
            catch { /* best effort */ }
            // Cleared even if Flush or Dispose threw, so the next spike always tries a fresh Open.
            s_writer = null;
        }
    }
}
