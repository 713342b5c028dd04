using System;
using System.Collections.Generic;
using System.Text;
using Unity.Profiling;
using UnityEngine;

namespace Debugging.Performance
{
/// <summary>
/// Diagnostics for injection jitter. Recording is gated by <see cref="Gate"/> so
/// the hot paths pay one predicted branch per call when diagnostics are off.
///
/// Two jobs:
/// 1. Quantitative jitter: a per-aircraft ring buffer of recent injection timestamps.
///    Stddev/p99 of injection intervals, plus frame-delta variance (a long frame directly
///    delays every injection because the sim thread idles until Update sets the bool).
/// 2. Per-section Profiler markers ("TALTAREX.Inject.Update", "TALTAREX.Logic.OnTick") that show
///    up as named slices in the profiler.
///
/// Concurrency: aircraft dictionary and ring buffers are written from the sim thread only
/// (AircraftInjectionManager.Update + GeocentricState.SetData, which run during that same
/// thread). Frame-delta ring is written from main. Read paths (Logger.Update) only do
/// aggregate computations.
/// </summary>
public static class InjectionTelemetry
{
    /// <summary>Enables recording of injection and frame timings.</summary>
    public static bool Gate;

    public static readonly ProfilerMarker MarkerInjectUpdate       = new("TALTAREX.Inject.Update");
    public static readonly ProfilerMarker MarkerLogicOnTick        = new("TALTAREX.Logic.OnTick");
    public static readonly ProfilerMarker MarkerInjectPerAircraft  = new("TALTAREX.Inject.PerAircraft");
    public static readonly ProfilerMarker MarkerSimConnectCall     = new("TALTAREX.Inject.SimConnectCall");
    public static readonly ProfilerMarker MarkerControllerUpdate      = new("TALTAREX.Controller.Update");
    public static readonly ProfilerMarker MarkerControllerTaskEval    = new("TALTAREX.Controller.TaskEval");
    public static readonly ProfilerMarker MarkerTaxiFindPath                = new("TALTAREX.Pathing.TaxiFindPath");
    public static readonly ProfilerMarker MarkerFindPathHeapPop             = new("TALTAREX.Pathing.FindPath.HeapPop");
    // Per-neighbor expansion sub-splits inside FindPath's A* inner loop.
    public static readonly ProfilerMarker MarkerFindPathNeighborLoop        = new("TALTAREX.Pathing.FindPath.NeighborLoop");
    public static readonly ProfilerMarker MarkerFindPathCostCalc            = new("TALTAREX.Pathing.FindPath.CostCalc");
    public static readonly ProfilerMarker MarkerFindPathRunwayDir           = new("TALTAREX.Pathing.FindPath.RunwayDirCheck");
    public static readonly ProfilerMarker MarkerFindPathRetrace             = new("TALTAREX.Pathing.FindPath.Retrace");
    // Per-call coarseness tree build (called from inside FindPath's
    // HeapPop section, but kept as its own top-level matrix row).
    public static readonly ProfilerMarker MarkerPathingTreeBuild            = new("TALTAREX.Pathing.TreeBuild");
    public static readonly ProfilerMarker MarkerSplineGenerate              = new("TALTAREX.Spline.Generate");
    public static readonly ProfilerMarker MarkerSplineStaleAndKickoff       = new("TALTAREX.Spline.StaleAndKickoff");

    // Section matrix: per-fn breakdown of Spline.Generate's cost.
    // Each marker wraps exactly one bounded sub-step inside Spline.cs.
    public static readonly ProfilerMarker MarkerSplineCreate1                    = new("TALTAREX.Spline.Gen.CreateSpline1");
    public static readonly ProfilerMarker MarkerSplineCullProject                = new("TALTAREX.Spline.Gen.CullProjection");
    public static readonly ProfilerMarker MarkerSplineCreate2                    = new("TALTAREX.Spline.Gen.CreateSpline2");
    public static readonly ProfilerMarker MarkerSplineDataPopulate               = new("TALTAREX.Spline.Gen.DataPopulate");
    public static readonly ProfilerMarker MarkerSplineLandingPitch               = new("TALTAREX.Spline.Gen.LandingPitch");
    public static readonly ProfilerMarker MarkerSplineTravelTime                 = new("TALTAREX.Spline.Gen.TravelTime");
    public static readonly ProfilerMarker MarkerSplineWaypointIds                = new("TALTAREX.Spline.Gen.CollectWaypointIds");
    public static readonly ProfilerMarker MarkerSplineFirstNearestT              = new("TALTAREX.Spline.Proj.FirstNearestT");

    // Per-section matrix split: orchestrator-level Regenerate sub-bounds.
    public static readonly ProfilerMarker MarkerSplineApply                      = new("TALTAREX.Spline.Regen.Apply");
    public static readonly ProfilerMarker MarkerSplineArcLengthLut               = new("TALTAREX.Spline.Regen.ArcLengthLut");
    public static readonly ProfilerMarker MarkerSplineReAnchor                   = new("TALTAREX.Spline.Regen.ReAnchor");

    // Per-substate handler matrix row. Wrapped around the switch
    // body inside Controller.OnTick (NOT around OnTick itself, which already
    // has MarkerLogicOnTick).
    public static readonly ProfilerMarker MarkerSubstateOnTick                = new("TALTAREX.Logic.SubstateOnTick");

    private sealed class AircraftStats
    {
        /// <summary>
        /// Holds raw timestamps rather than intervals: n stored stamps yield n-1 intervals.
        /// </summary>
        public readonly double[] timestamps = new double[RING_SIZE];
        public int writeIdx;
        public int count;
        public double lastSeen;
    }

    // Dictionary keyed by SimObject.Id (matches the rest of the codebase, e.g.
    // InjectionManager.BulkObjects). Bounded in practice to the active-aircraft cap.
    private static readonly Dictionary<int, AircraftStats> s_aircraft =
        new(capacity: 128);

    /// <summary>
    /// Samples kept per ring buffer. A power of two so <see cref="RING_MASK"/> can wrap
    /// the write indices.
    /// </summary>
    private const int RING_SIZE = 256;
    /// <summary>
    /// With a size of 256 the mask is 255, so (255 + 1) &amp; 255 wraps the index back to 0 without
    /// a modulo.
    /// </summary>
    private const int RING_MASK = RING_SIZE - 1;

    /// <summary>
    /// Call at the very start of AircraftInjectionManager.Update in the aircraftObject branch
    /// (sim thread, before the injector is pumped). Lock-free: only the sim thread mutates
    /// the dictionary and rings.
    /// </summary>
    public static void RecordInjection(int simObjectId)
    {
        if (!Gate) return;

        // Real time since startup is read instead of frame time, so injections made within one
        // frame still get distinct timestamps.
        double now = Time.realtimeSinceStartupAsDouble;
        // Entries are created on first sight and removed only by ForgetAircraft or Reset, so
        // aircraft that are never forgotten stay in the dictionary.
        if (!s_aircraft.TryGetValue(simObjectId, out var st))
        {
            st = new AircraftStats();
            s_aircraft[simObjectId] = st;
        }
        st.timestamps[st.writeIdx] = now;
        st.writeIdx = (st.writeIdx + 1) & RING_MASK;
        // The count saturates at RING_SIZE, and from then on the oldest stamp is overwritten.
        if (st.count < RING_SIZE) st.count++;
        st.lastSeen = now;
    }

    /// <summary>
    /// Call from Logger.Update (or InjectionManager.Update) once per frame to capture
    /// the main-thread frame delta ring.
    /// </summary>
    public static void RecordFrame(float deltaTime)
    {
        if (!Gate) return;
        s_frameDeltas[s_frameWriteIdx] = deltaTime;
        s_frameWriteIdx = (s_frameWriteIdx + 1) & RING_MASK;
        if (s_frameCount < RING_SIZE) s_frameCount++;

        // 10 s max-frame-delta with expiry so a single spike doesn't pin to the row
        // forever.
        double now = Time.realtimeSinceStartupAsDouble;
        double deltaMs = deltaTime * 1000.0;
        // The 10 s window is a fixed block, not a sliding one. The first frame after expiry starts
        // a new block, so the maximum can cover up to 10 s.
        if (now > s_maxFrameMs10sExpireAt)
        {
            s_maxFrameMs10s = deltaMs;
            s_maxFrameMs10sExpireAt = now + 10.0;
        }
        else if (deltaMs > s_maxFrameMs10s)
        {
            s_maxFrameMs10s = deltaMs;
        }
    }

    /// <summary>
    /// Drop telemetry state for a single aircraft that has been removed from the simulation.
    /// </summary>
    public static void ForgetAircraft(int simObjectId) => s_aircraft.Remove(simObjectId);

    /// <summary>
    /// Clears all telemetry state, including the frame budget counters, so per-run CSVs
    /// don't carry leftover telemetry state.
    /// </summary>
    public static void Reset()
    {
        s_aircraft.Clear();
        Array.Clear(s_frameDeltas, 0, RING_SIZE);
        s_frameWriteIdx = 0;
        s_frameCount = 0;
        s_maxFrameMs10s = 0;
        s_maxFrameMs10sExpireAt = 0;
        // Resetting FrameBudget here keeps the budget counters in the same CSV rows aligned with
        // the freshly cleared telemetry.
        FrameBudget.Reset();
    }

    public struct Snapshot
    {
        public int aircraftCount;
        public double frameDtStddevMs;
        public double frameDtP99Ms;
        public double maxFrameMs10s;

        // Median per-aircraft on each metric: gives one run-summary value comparable across
        // separate Debug.Log lines in one capture.
        public double injectIntervalMedianStddevMs;
        public double injectIntervalMedianP99Ms;
    }

    // Reused scratch for the per-aircraft medians, so ComputeSnapshot doesn't allocate
    // a fresh List<double> pair per call.
    private static readonly List<double> s_acStddevScratch = new(128);
    private static readonly List<double> s_acP99Scratch = new(128);

    public static Snapshot ComputeSnapshot()
    {
        var snap = new Snapshot();
        snap.aircraftCount = s_aircraft.Count;
        snap.maxFrameMs10s = s_maxFrameMs10s;

        if (s_frameCount > 1)
        {
            double sum = 0;
            // Ring order does not matter for mean, stddev or percentile, so the first s_frameCount
            // slots are read directly. Once the ring is full, that is all 256.
            for (int i = 0; i < s_frameCount; i++) sum += s_frameDeltas[i];
            double mean = sum / s_frameCount;
            double v = 0;
            for (int i = 0; i < s_frameCount; i++)
            {
                double d = s_frameDeltas[i] - mean;
                v += d * d;
            }
            // This is the population stddev (dividing by n), and it is converted from seconds to
            // ms.
            snap.frameDtStddevMs = Math.Sqrt(v / s_frameCount) * 1000.0;
            snap.frameDtP99Ms = PercentileMs(s_frameDeltas, s_frameCount, 0.99);
        }

        if (s_aircraft.Count > 0)
        {
            var stddevs = s_acStddevScratch;
            var p99s = s_acP99Scratch;
            stddevs.Clear();
            p99s.Clear();
            foreach (var kv in s_aircraft)
            {
                var st = kv.Value;
                // Fewer than 3 stamps give fewer than 2 intervals, which ComputeIntervalStats
                // would report as zero. Skipping them keeps zeros out of the median.
                if (st.count < 3) continue;
                ComputeIntervalStats(st, out double sd, out double p9);
                stddevs.Add(sd);
                p99s.Add(p9);
            }
            if (stddevs.Count > 0)
            {
                stddevs.Sort();
                p99s.Sort();
                // For an even count this takes the upper middle element; with 4 aircraft it is
                // index 2.
                snap.injectIntervalMedianStddevMs = stddevs[stddevs.Count / 2];
                // The two lists are sorted independently, so the median stddev and the median p99
                // may come from different aircraft.
                snap.injectIntervalMedianP99Ms = p99s[p99s.Count / 2];
            }
        }

        return snap;
    }

    /// <summary>
    /// Stddev + p99 in milliseconds for one aircraft's ring buffer of recent injection
    /// timestamps. Writes the intervals into a shared scratch buffer; cost is
    /// O(RING_SIZE * log) per call.
    /// </summary>
    private static void ComputeIntervalStats(AircraftStats st,
                                              out double stddevMs, out double p99Ms)
    {
        int n = st.count;
        // This finds the oldest stamp. For example, writeIdx 3 with count 256 gives (3 - 256 +
        // 256) & 255 = 3; writeIdx 10 with count 5 gives 5.
        int readStart = (st.writeIdx - n + RING_SIZE) & RING_MASK;
        double prev = st.timestamps[readStart];

        // First pass: store intervals in scratch.
        var intervals = s_intervalScratch;
        int m = 0;
        double sum = 0;
        for (int i = 1; i < n; i++)
        {
            int idx = (readStart + i) & RING_MASK;
            double t = st.timestamps[idx];
            double interval = t - prev;
            intervals[m++] = interval;
            sum += interval;
            prev = t;
        }
        // The count check in the callers guarantees at least 2 intervals here. This guard covers
        // any direct call.
        if (m < 2) { stddevMs = 0; p99Ms = 0; return; }

        double mean = sum / m;
        double v = 0;
        for (int i = 0; i < m; i++)
        {
            double d = intervals[i] - mean;
            v += d * d;
        }
        stddevMs = Math.Sqrt(v / m) * 1000.0;
        p99Ms = PercentileMs(intervals, m, 0.99);
    }

    /// <summary>
    /// Direct percentile in ms over the first <paramref name="count"/> samples of the
    /// passed buffer. Sorts a copy so the source buffer is not mutated.
    /// </summary>
    private static double PercentileMs(double[] samples, int count, double pct)
    {
        var copy = new double[count];
        Array.Copy(samples, copy, count);
        Array.Sort(copy);
        // This uses the nearest-rank method: 256 samples at 0.99 give ceil(253.44) - 1 = 253.
        // Count must be at least 1, or the clamp range inverts.
        int idx = Mathf.Clamp((int)Math.Ceiling(pct * count) - 1, 0, count - 1);
        // The buffers hold seconds, so the result is converted to ms here.
        return copy[idx] * 1000.0;
    }

    /// <summary>
    /// Logger.Update integration entrypoint. Appends one [InjectionJitter] line per
    /// aircraft to the caller's StringBuilder; bounded cost per call.
    /// </summary>
    public static void AppendAircraftLines(StringBuilder sb, int maxAircraft = 32)
    {
        int took = 0;
        foreach (var kv in s_aircraft)
        {
            // The cap limits how many lines are appended, and aircraft skipped for having too few
            // samples do not count toward it.
            if (took >= maxAircraft) break;
            var st = kv.Value;
            if (st.count < 3) continue; // not enough samples for a useful interval window
            ComputeIntervalStats(st, out double sd, out double p9);
            sb.Append("[InjectionJitter] simId=")
              .Append(kv.Key).Append("|samples=")
              .Append(st.count).Append("|stddevMs=")
              .Append(sd.ToString("F3")).Append("|p99Ms=")
              .Append(p9.ToString("F3")).Append('\n');
            took++;
        }
    }

    private static readonly double[] s_frameDeltas = new double[RING_SIZE];
    private static int s_frameWriteIdx;
    private static int s_frameCount;
    private static readonly double[] s_intervalScratch = new double[RING_SIZE];
    /// <summary>Largest main-thread frame delta (ms) seen in the last 10s.</summary>
    private static double s_maxFrameMs10s;
    private static double s_maxFrameMs10sExpireAt;
}
}
