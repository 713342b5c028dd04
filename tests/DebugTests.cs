using System.IO;
using System.Linq;
using Debugging;
using Debugging.Performance;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>J34: the debug and performance tools - the FPS counter, the jitter overlay and its telemetry, spike and jitter captures,
/// the frame budget.</summary>
public class DebugTests
{
    [Fact]
    public void Fps_counter_and_jitter_overlay_capture_spikes_and_timed_csv()
    {
        TestScene.Clear();
        InjectionTelemetry.Gate = false;
        var fps = new GameObject("FpsDisplay");
        fps.SetActive(false);
        var display = fps.AddComponent<FpsDisplay>();
        var counter = new GameObject("fpsObject");
        var show = ScriptableObject.CreateInstance<BoolValue>();
        Wire.Set(display, "fpsObject", counter);
        Wire.Set(display, "fpsText", counter.AddComponent<TextMeshProUGUI>());
        Wire.Set(display, "showFpsSetting", show);
        fps.SetActive(true);
        // the overlay and the frame-budget pump spawn themselves when the scene has loaded
        PlayerLoop.RuntimeInitialize(RuntimeInitializeLoadType.AfterSceneLoad);
        var spawned = new[] { Object.FindObjectOfType<JitterOverlay>().gameObject, Object.FindObjectOfType<FrameBudgetPump>().gameObject };
        try
        {
            TestScene.Frames(100);
            Assert.False(counter.activeSelf);
            show.SetValue(true);
            Assert.True(counter.activeSelf);
            Assert.Equal("50 FPS", counter.GetComponent<TextMeshProUGUI>().text);

            Input.PressKey(KeyCode.F8);
            TestScene.Frames(2);
            Assert.True(InjectionTelemetry.Gate);
            JitterCsvCapture.Arm(5);
            TestScene.Frames(50);
            TestScene.Frames(2, fps: 10);
            TestScene.Frames(300);
            Assert.StartsWith("idle", JitterCsvCapture.CaptureState);
            var rows = File.ReadAllLines(JitterCsvCapture.LastPath);
            Assert.InRange(rows.Length, 19, 22);
            Assert.Equal("100.000", rows[^1].Split(',')[5]);

            Assert.Equal(2, SpikeCapture.RowsWritten);
            Assert.True(FrameBudget.TotalSkipsSinceReset >= 1);
            var snap = InjectionTelemetry.ComputeSnapshot();
            Assert.Equal(100, snap.maxFrameMs10s, 3);

            Input.PressKey(KeyCode.F8);
            TestScene.Frames(2);
            Assert.False(InjectionTelemetry.Gate);
            var spikes = File.ReadAllLines(SpikeCapture.LastPath);
            Assert.Equal(3, spikes.Length);
            Assert.Equal("100.00", spikes[1].Split(',')[1]);
        }
        finally
        {
            InjectionTelemetry.Gate = false;
            foreach (var go in spawned) Object.DestroyImmediate(go);
            TestScene.Clear();
        }
    }

    // From the player's input: with telemetry on (F8), the overlay's track field takes a callsign and its arm button starts a capture file.
    [Fact]
    public void Jitter_overlay_arm_button_captures_the_typed_callsign()
    {
        TestScene.Clear();
        InjectionTelemetry.Gate = false;
        PlayerLoop.RuntimeInitialize(RuntimeInitializeLoadType.AfterSceneLoad);
        var spawned = new[] { Object.FindObjectOfType<JitterOverlay>().gameObject, Object.FindObjectOfType<FrameBudgetPump>().gameObject };
        void Enter(string line)
        {
            var steps = Host.Commands.Run(line);
            while (steps.MoveNext()) TestScene.Frames(1);
            TestScene.Frames(1);
        }
        try
        {
            Enter("click Arm Frame Capture");
            Assert.Equal("off", AircraftTrackCapture.CaptureState);
            Enter("key F8");
            Enter("type \"Track AC:\" DAL12");
            Enter("type Duration: 5");
            Enter("click Arm Frame Capture");
            Assert.StartsWith("tracking 'DAL12' — 5s left", AircraftTrackCapture.CaptureState);
            TestScene.Frames(260);
            Assert.Equal("idle, will track 'DAL12'", AircraftTrackCapture.CaptureState);
            Assert.Equal("t,dtMs,deltaM,impliedMps,impliedKts,acSpeedKts,altFt,lat,lon", File.ReadAllLines(AircraftTrackCapture.LastPath)[0]);
        }
        finally
        {
            InjectionTelemetry.Gate = false;
            AircraftTrackCapture.TrackedCallsign = "";
            foreach (var go in spawned) Object.DestroyImmediate(go);
            TestScene.Clear();
        }
    }

    // A frame over the threshold gates the next drains, at most MaxConsecutiveSkips frames in a row; the capped frame counts as
    // starvation and ends the streak; a frame of exactly the threshold is within budget.
    [Fact]
    public void Frame_budget_gates_spikes_up_to_the_cap()
    {
        FrameBudget.Reset();
        var gated = Enumerable.Range(0, 5).Select(_ => { FrameBudget.BeginFrame(60f); return FrameBudget.Exhausted; }).ToArray();
        Assert.Equal(new[] { true, true, true, false, true }, gated);
        Assert.Equal(4, FrameBudget.TotalSkipsSinceReset);
        Assert.Equal(1, FrameBudget.StarvationEventsSinceReset);
        FrameBudget.BeginFrame(FrameBudget.ThresholdMs);
        Assert.False(FrameBudget.Exhausted);
        Assert.Equal(0, FrameBudget.ConsecutiveSkips);
        FrameBudget.Reset();
    }

    // Frame statistics: population stddev and nearest-rank p99 over the last 256 frames (the ring wraps), nothing while the gate is off.
    [Fact]
    public void Telemetry_frame_stddev_and_p99_over_the_ring()
    {
        InjectionTelemetry.Gate = true;
        InjectionTelemetry.Reset();
        try
        {
            for (int i = 0; i < 99; i++) InjectionTelemetry.RecordFrame(0.02f);
            InjectionTelemetry.RecordFrame(0.1f);
            var snap = InjectionTelemetry.ComputeSnapshot();
            Assert.Equal(7.96, snap.frameDtStddevMs, 2);
            Assert.Equal(20, snap.frameDtP99Ms, 3);
            InjectionTelemetry.RecordFrame(0.1f);
            Assert.Equal(100, InjectionTelemetry.ComputeSnapshot().frameDtP99Ms, 3);

            for (int i = 0; i < 256; i++) InjectionTelemetry.RecordFrame(0.03f);
            snap = InjectionTelemetry.ComputeSnapshot();
            Assert.Equal(0, snap.frameDtStddevMs, 3);
            Assert.Equal(30, snap.frameDtP99Ms, 3);

            InjectionTelemetry.Gate = false;
            InjectionTelemetry.RecordFrame(1f);
            InjectionTelemetry.RecordInjection(7);
            Assert.Equal(30, InjectionTelemetry.ComputeSnapshot().frameDtP99Ms, 3);
            Assert.Equal(0, InjectionTelemetry.ComputeSnapshot().aircraftCount);
        }
        finally
        {
            InjectionTelemetry.Gate = false;
            InjectionTelemetry.Reset();
        }
    }
}
