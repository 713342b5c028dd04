using System.IO;
using System.Linq;
using Debugging;
using Debugging.Performance;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>J34: the debug and performance tools - the FPS counter, the jitter overlay and its telemetry, spike captures, the frame
/// budget.</summary>
[Collection(AtTheGate.Name)]
public class DebugTests
{
    readonly ProgramFlight flight;

    public DebugTests(ProgramFlight flight) => this.flight = flight;

    // In a flight, the options' FPS switch shows the frame rate; F8 arms the jitter overlay, which then draws the telemetry of the
    // frames and captures a slow frame as a spike; F8 again disarms it and the spike file holds the frame.
    [Fact]
    public void Fps_counter_and_jitter_overlay_capture_a_slow_frame()
    {
        flight.Click("optionsButton");
        flight.Click("basePackageUpsellModal/cancelButton");   // the upsell opens once, off the ATC screen
        flight.Click("showFpsSwitch");
        flight.Click("closeOptionsButton");
        var fps = (GameObject)Wire.Get(flight.Part<FpsDisplay>(), "fpsObject");
        flight.Check(flight.Until(() => fps.activeSelf && ((TextMeshProUGUI)Wire.Get(flight.Part<FpsDisplay>(), "fpsText")).text == "50 FPS", 3));

        int spikes = SpikeCapture.RowsWritten;
        flight.Key("F8");
        Assert.True(InjectionTelemetry.Gate);
        flight.Frames(60);
        TestScene.Frames(1, fps: 10);   // the machine stalls for a tenth of a second
        flight.Frames(60);
        Assert.Equal(spikes + 1, SpikeCapture.RowsWritten);
        string shown = (string)Wire.Get(flight.Part<JitterOverlay>(), "cachedDisplay");
        Assert.Contains("maxFrame(10s): 100.0 ms", shown);
        Assert.Contains($"spikes(>50ms): {spikes + 1}", shown);

        flight.Key("F8");
        Assert.False(InjectionTelemetry.Gate);
        Assert.Equal("100.00", File.ReadAllLines(SpikeCapture.LastPath)[^1].Split(',')[1]);
        flight.Click("optionsButton");
        flight.Click("basePackageUpsellModal/cancelButton");
        flight.Click("showFpsSwitch");
        flight.Click("closeOptionsButton");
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
