using UnityEngine;

namespace Debugging.Performance
{
    /// <summary>
    /// In-scene IMGUI overlay that surfaces the per-frame injection telemetry recorded by
    /// <see cref="InjectionTelemetry"/>. No screenshots needed – the numbers render over
    /// whatever scene is currently loaded. The collector stays dormant until <c>F8</c> is
    /// pressed; the cached display text reduces sustained running costs to roughly one
    /// snapshot per half second while the overlay is visible.
    ///
    /// Auto-spawns at scene-load via <see cref="RuntimeInitializeOnLoadMethodAttribute"/>,
    /// so no scene-setup step is required to use it.
    /// </summary>
    public class JitterOverlay : MonoBehaviour
    {
        private const KeyCode TOGGLE_KEY = KeyCode.F8;
        private const float REFRESH_INTERVAL_SECONDS = 0.5f;
        private const float PANEL_WIDTH = 320f;
        private const float PANEL_HEIGHT = 168f;
        // Track panel sits below the telemetry panel and hosts track-armed frame capture.
        private const float TRACK_PANEL_HEIGHT = 110f;
        private const float MARGIN = 8f;

        private float nextRefreshAt = 0f;
        // Initial value is what shows before the first refresh tick.
        private string cachedDisplay = "Jitter overlay armed. Press F8 to enable telemetry.";
        // Editable buffer for the tracked-callsign text field; persists across refresh ticks.
        private string trackedCallsignInput = "";
        private string trackDurationInput = "30";
        private GUIStyle labelStyle = null;
        private Texture2D bgTex = null;

        /// <summary>
        /// Runs once, after the first scene loads. DontDestroyOnLoad keeps this object alive
        /// through later loads, so there is one overlay for the whole session and no scene needs to
        /// contain it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AutoSpawn()
        {
            GameObject go = new GameObject("[InjectionTelemetryOverlay]");
            DontDestroyOnLoad(go);
            go.AddComponent<JitterOverlay>();
        }

        /// <summary>
        /// The three capture Ticks below run every frame whether or not the panel is visible. Each
        /// one checks InjectionTelemetry.Gate itself and does nothing while it is off.
        /// </summary>
        private void Update()
        {
            // Toggle telemetry collection.
            if (Input.GetKeyDown(TOGGLE_KEY))
            {
                // F8 is the only place that flips the gate here. Every switch to on clears the old
                // samples, so a snapshot never mixes two separate viewing windows.
                InjectionTelemetry.Gate = !InjectionTelemetry.Gate;
                if (InjectionTelemetry.Gate)
                {
                    // Clear stale samples so the next snapshot reflects the window we're watching,
                    // and pre-seed the cached display so the panel has something to show.
                    InjectionTelemetry.Reset();
                    cachedDisplay = "Jitter telemetry ON. Collecting…";
                }
                else
                {
                    cachedDisplay = "Jitter telemetry OFF. Press F8 to re-arm.";
                }

                // Drop the rebuild timer so the next OnGUI repaints immediately.
                nextRefreshAt = 0f;
            }

            // Record the frame delta only while injection was gated on, so the snapshot's dt min/max
            // window matches the window the user actually saw the overlay in.
            if (InjectionTelemetry.Gate)
            {
                // Unscaled delta keeps pause or time-scale changes from showing up as jitter in
                // the frame statistics.
                InjectionTelemetry.RecordFrame(Time.unscaledDeltaTime);
            }

            JitterCsvCapture.Tick();
            AircraftTrackCapture.Tick();
            SpikeCapture.Tick();
        }

        /// <summary>
        /// OnGUI fires several times per frame (Layout, Repaint and input events). The drawing
        /// calls must run on all of them, but the text rebuild is tied to Repaint only.
        /// </summary>
        private void OnGUI()
        {
            // Don't draw outside of play mode.
            if (!Application.isPlaying)
            {
                return;
            }

            // Only paint while the user has armed telemetry with F8. Toggling Gate off does not
            // destroy the overlay GameObject (it persists via DontDestroyOnLoad), so cleanup is
            // OnDestroy, not OnDisable.
            if (!InjectionTelemetry.Gate)
            {
                return;
            }

            // Built on the first drawn frame, so the texture and style are only allocated once
            // telemetry has been armed at least once. They are reused after that.
            if (labelStyle == null)
            {
                BuildStyle();
            }

            // Rebuild the display text only during Repaint events at a fixed cadence; in between,
            // the cached string is drawn.
            if (Event.current.type == EventType.Repaint && Time.unscaledTime >= nextRefreshAt)
            {
                // Example: a refresh at unscaledTime 12.3 s sets the next one for 12.8 s, so there
                // is at most one string.Format every 0.5 s.
                RefreshDisplay();
                nextRefreshAt = Time.unscaledTime + REFRESH_INTERVAL_SECONDS;
            }

            // Explicit safety pin on the GUI matrix: draw with identity and restore the previous
            // matrix afterwards.
            Matrix4x4 prevMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.identity;

            // Panel background + label.
            Rect panelRect = new Rect(MARGIN, MARGIN, PANEL_WIDTH, PANEL_HEIGHT);
            GUI.DrawTexture(panelRect, bgTex, ScaleMode.StretchToFill);
            Rect labelRect = new Rect(panelRect.x + 10f, panelRect.y + 8f,
                panelRect.width - 20f, panelRect.height - 12f);
            GUI.Label(labelRect, cachedDisplay, labelStyle);

            // Bottom control panel: a text field + button to arm AircraftTrackCapture on a chosen
            // callsign, plus the capture progress line.
            float panelY = 182f;
            Rect trackPanelRect = new Rect(MARGIN, panelY, PANEL_WIDTH, TRACK_PANEL_HEIGHT);
            GUI.DrawTexture(trackPanelRect, bgTex, ScaleMode.StretchToFill);

            GUI.Label(new Rect(trackPanelRect.x + 10f, panelY + 6f, 80f, 22f), "Track AC:", labelStyle);
            // The callsign field caps input at 16 characters. The duration field below caps it at
            // 4 characters, so the largest value it can hold is 9999.
            trackedCallsignInput = GUI.TextField(
                new Rect(trackPanelRect.x + 96f, panelY + 6f, 215f, 22f), trackedCallsignInput, 16);

            GUI.Label(new Rect(trackPanelRect.x + 10f, panelY + 32f, 80f, 22f), "Duration:", labelStyle);
            trackDurationInput = GUI.TextField(
                new Rect(trackPanelRect.x + 96f, panelY + 32f, 60f, 22f), trackDurationInput, 4);
            GUI.Label(new Rect(trackPanelRect.x + 162f, panelY + 32f, 30f, 22f), "sec", labelStyle);

            if (GUI.Button(new Rect(trackPanelRect.x + 10f, panelY + 58f, 301f, 24f),
                "Arm Frame Capture"))
            {
                AircraftTrackCapture.TrackedCallsign = trackedCallsignInput;
                // Text that does not parse falls back to 30 s. Text that parses, including 0 or
                // negative numbers, is passed to Arm unchanged.
                if (!int.TryParse(trackDurationInput, out int seconds))
                {
                    seconds = 30;
                }
                AircraftTrackCapture.Arm(seconds);
            }

            GUI.Label(new Rect(trackPanelRect.x + 10f, panelY + 84f, trackPanelRect.width - 20f, 22f),
                AircraftTrackCapture.CaptureState, labelStyle);

            // The previous matrix is restored so that GUI drawn later in the same frame keeps its
            // own transform.
            GUI.matrix = prevMatrix;
        }

        private void BuildStyle()
        {
            // A 1x1 texture stretched to fill each panel gives the 82%-opaque black background.
            // HideAndDontSave keeps it out of the hierarchy and out of scene-unload cleanup, so
            // OnDestroy has to release it.
            bgTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            bgTex.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.82f));
            bgTex.Apply();
            bgTex.hideFlags = HideFlags.HideAndDontSave;

            labelStyle = new GUIStyle();
            labelStyle.fontSize = 14;
            labelStyle.richText = false;
            labelStyle.wordWrap = false;
            labelStyle.normal.textColor = new Color(0.95f, 0.95f, 0.95f);
            labelStyle.alignment = TextAnchor.UpperLeft;
            labelStyle.padding = new RectOffset(0, 0, 0, 0);
        }

        private void OnDestroy()
        {
            if (bgTex != null)
            {
                Destroy(bgTex);
            }
        }

        // Pull a fresh snapshot to populate the cached display string.
        // Called only inside Repaint events when the cadence timer has expired,
        // so allocation here (string.Format) is amortized over half-second windows.
        private void RefreshDisplay()
        {
            // The snapshot is read at the refresh cadence, not every frame, so the cost of the
            // statistics computation is paid at most twice per second.
            InjectionTelemetry.Snapshot snap = InjectionTelemetry.ComputeSnapshot();
            string captureState = JitterCsvCapture.CaptureState;
            cachedDisplay = string.Format(
                "Inject Jitter  [F8 toggle]\n" +
                "AC: {0}   frame σ: {1:0.00} ms   P99: {2:0.0} ms\n" +
                "maxFrame(10s): {3:0.0} ms\n" +
                "inject σ(med): {4:0.00} ms   P99(med): {5:0.0} ms\n" +
                "budget: thr {6:0} ms   skips {7}   starve {8}\n" +
                "spikes(>{9:0}ms): {10}\n" +
                "CSV: {11}",
                snap.aircraftCount,
                snap.frameDtStddevMs, snap.frameDtP99Ms,
                snap.maxFrameMs10s,
                snap.injectIntervalMedianStddevMs, snap.injectIntervalMedianP99Ms,
                FrameBudget.ThresholdMs,
                FrameBudget.TotalSkipsSinceReset,
                FrameBudget.StarvationEventsSinceReset,
                SpikeCapture.ThresholdMs,
                SpikeCapture.RowsWritten,
                captureState);
        }
    }
}
