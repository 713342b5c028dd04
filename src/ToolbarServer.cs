/*
 * Runs a loopback WebSocket server that mirrors flight, radio, comms and settings state to a
 * Toolbar client, and turns the client's text commands into calls on the game. Each frame, Unity's
 * Update polls game state and builds small JSON or pipe-delimited payloads, each prefixed with a
 * tag such as "LoadState: ". A payload is sent only when it differs from the cached last value.
 * All outbound text goes through one blocking queue drained by a background sender thread, while a
 * separate thread hosts the server. Socket callbacks in Echo hand Unity-touching work to a
 * concurrent queue that Update drains first. InitialData replays the cached payloads when a client
 * connects, and WipeSession resets them between flights.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Navigraph;
using System.Threading;
using System.Threading.Tasks;
using Speech;
using UnityEngine;

using WebSocketSharp;
using WebSocketSharp.Server;

using Newtonsoft.Json;

/// <summary>
/// Echo callbacks reach this component through Singleton&lt;ToolbarServer&gt;.main rather than
/// holding a reference, so every socket-side call lands on whichever instance the singleton
/// exposes.
/// </summary>
public class ToolbarServer : Singleton<ToolbarServer>
{
    /// <summary>
    /// ATC log kept for "atc_log" replay, guarded by messagesLock. AddLogMessage appends to it on
    /// the main thread, Echo copies it on socket threads, and WipeSession clears it.
    /// </summary>
    public static List<ATCLogMessage> messages = new List<ATCLogMessage>();

    /// <summary>
    /// Set by SetAction and read once by OnAwaitingFrequencyClearChanged as the queued request's
    /// text, then cleared there so it is not reused for a later queue.
    /// </summary>
    private string lastToolbarAction = string.Empty;

    // Last-known InfoBox payload, replayed to a freshly connected client.
    private string lastInfoBoxesJson = "[]";
    /// <summary>
    /// Empty means the Com2 row has nothing to show; UpdateMonitorStation compares against this to
    /// skip unchanged payloads.
    /// </summary>
    private string lastCom2Json = string.Empty;
    private string lastProgressJson = string.Empty;
    private string lastRadioMuteJson = string.Empty;
    /// <summary>
    /// The full and short callsigns are cached separately so EvaluateCallsignSync can compare plain
    /// strings before building any JSON.
    /// </summary>
    private string lastCallsignJson = string.Empty;
    private string lastCallsignFull = string.Empty;
    private string lastCallsignShort = string.Empty;
    // long.MinValue = never sent.
    private long lastPremiumUnits = long.MinValue;
    /// <summary>
    /// Whole LoadState JSON last sent; clearing it forces EvaluateLoadState to resend on its next
    /// run.
    /// </summary>
    private string lastLoadStateJson = string.Empty;
    /// <summary>
    /// Starting at -10 lets the very first start click pass the 3-second debounce even at
    /// unscaledTime 0, since 0 - (-10) = 10.
    /// </summary>
    private float lastStartFlightTime = -10f;
    /// <summary>
    /// Empty means no prompt is showing; ClearAppPrompt relies on this to avoid sending a redundant
    /// clear.
    /// </summary>
    private string lastPromptJson = string.Empty;
    /// <summary>
    /// Empty means no error overlay; ClearAppError returns early in that case.
    /// </summary>
    private string lastAppErrorJson = string.Empty;
    // Comms state (to Toolbar): ready / awaiting / processing / request / speaking / traffic / queued.
    private string lastCommsStateJson = string.Empty;
    // Text to show on the QUEUED row while the frequency is being cleared (captured when
    // the player's request is queued), so the Toolbar keeps showing the original request
    // instead of flipping to "Awaiting Response".
    private string queuedRequestText = string.Empty;

    /// <summary>
    /// Created and stopped on the server thread, and also stopped by StopServer if still set.
    /// </summary>
    private WebSocketServer wss;
    private Thread serverThread;
    private Thread senderThread;
    private CancellationTokenSource cancellationTokenSource;
    /// <summary>
    /// Static and replaced on every StartServer, then set to null by StopServer; Enqueue drops
    /// messages while it is null.
    /// </summary>
    private static BlockingCollection<OutboundMessage> outboundQueue;

    // Work from the WebSocket threads that must run on the main thread; drained in Update().
    private static readonly ConcurrentQueue<Action> mainThreadActions = new ConcurrentQueue<Action>();

    // Values are pushed to the Toolbar at most this often,
    // rather than on every individual fader movement.
    private volatile bool settingsDirty = false;
    /// <summary>
    /// Earliest unscaled time at which Update may push the next settings snapshot.
    /// </summary>
    private float nextSettingsSendTime = 0f;
    private const float settingsSendInterval = 0.25f;

    /// <summary>
    /// Progress is re-evaluated at most once per progressSendInterval, whether or not it changed.
    /// </summary>
    private float nextProgressSendTime = 0f;
    private const float progressSendInterval = 5f;
    /// <summary>
    /// The auth manager may not exist when this component starts, so Update subscribes lazily once
    /// and OnDisable resets this flag.
    /// </summary>
    private bool navigraphSubscribed = false;
    /// <summary>
    /// Set by NotifyFlightStarting and cleared by NotifyReturnedToMenu; gates flight start,
    /// quit-to-menu and the "menu" load state.
    /// </summary>
    private bool flightActive = false;
    /// <summary>
    /// Last taxi-arrow visibility seen by EvaluateTaxiArrowSync; a change marks settings dirty.
    /// </summary>
    private bool lastTaxiArrowsVisible = false;
    private bool lastCom1Muted = false;
    private bool lastCom2Muted = false;
    /// <summary>
    /// False until the first RadioMute message, so the first evaluation always sends even when both
    /// radios read unmuted and match the defaults.
    /// </summary>
    private bool radioMuteSent = false;
    // Set once a downloaded plan has been seen since the last wipe; afterwards a
    // missing plan reports as a turnaround.
    private bool planDownloadedThisSession = false;
    // Set by WipeSession: the retained plan would otherwise make the panel flicker
    // "Flight Ready". Held at "Loading Flight..." until the download or waiting state is reached.
    private bool holdReadyAfterWipe = false;

    /// <summary>
    /// Set true only by the server thread after wss.Start reports listening, and set false by
    /// StopServer; most send paths check it first.
    /// </summary>
    public bool IsToolbarServerRunning { get; private set; }

    // Single entry point for a Toolbar-initiated flight start (VFR / VFR_MSFS).
    // Triggered by the Toolbar's "start_flight" message.
    public void StartFlightFromToolbar(string mode)
    {
        // Re-entrancy guard: ignore while a flight is active and debounce rapid clicks.
        if (flightActive) { return; }
        // Debounce example: clicks at 12.0 and 13.5 seconds give a gap of 1.5, so the second is
        // ignored; a third click at 15.1 is 3.1 after the accepted one and passes.
        if (Time.unscaledTime - lastStartFlightTime < 3f) { return; }
        lastStartFlightTime = Time.unscaledTime;

        // FindFirstObjectByType searches the scene, which is why this method is reached through
        // the main-thread queue.
        var mainInterface = UnityEngine.Object.FindFirstObjectByType<UI.MainInterface>();
        if (mainInterface == null) { return; }
        // "VFR" and "VFR_MSFS" both set vfr, but only the exact string "VFR_MSFS" sets vfrMsfs;
        // any other mode passes false for both.
        bool vfr = mode.StartsWith("VFR");
        bool vfrMsfs = mode == "VFR_MSFS";
        mainInterface.StartFlightFromToolbar(vfr, vfrMsfs);
    }

    public void SetAppPrompt(string id, string title, string text, string yesLabel, string noLabel)
    {
        // The anonymous object's property names become the JSON keys the client reads. The payload
        // is cached even while the server is down, so InitialData can replay it.
        lastPromptJson = JsonConvert.SerializeObject(new { id, title, text, yesLabel, noLabel });
        if (IsToolbarServerRunning) { SendMessageToAllClients("Prompt: " + lastPromptJson); }
    }

    public void ClearAppPrompt()
    {
        // Already clear: return early so no redundant "Prompt: " message is broadcast.
        if (string.IsNullOrEmpty(lastPromptJson)) { return; }
        lastPromptJson = string.Empty;
        // A tag with an empty payload tells the client to dismiss the prompt.
        if (IsToolbarServerRunning) { SendMessageToAllClients("Prompt: "); }
    }

    public void AnswerAppPrompt(string id, bool yes)
    {
        // The prompt is cleared for any id, but only the "liveTrafficTime" answer is routed
        // anywhere.
        ClearAppPrompt();
        if (id == "liveTrafficTime")
        {
            var mainInterface = UnityEngine.Object.FindFirstObjectByType<UI.MainInterface>();
            if (mainInterface != null)
            {
                mainInterface.AnswerLiveTrafficTimePromptFromToolbar(yes);
            }
        }
    }

    // "Quit to Menu" from the Toolbar.
    public void QuitToMenuFromToolbar()
    {
        // Ignored in the menu, where there is no flight to leave.
        if (!flightActive) { return; }
        var mainInterface = UnityEngine.Object.FindFirstObjectByType<UI.MainInterface>();
        if (mainInterface != null)
        {
            mainInterface.OnQuitToMainMenu();
        }
    }

    // A raised application error, mirrored to the Toolbar as an overlay.
    public void SetAppError(string text, bool fatal, bool kicked)
    {
        // A null text becomes "", so the JSON always carries a string.
        lastAppErrorJson = JsonConvert.SerializeObject(new { text = text ?? "", fatal, kicked });
        if (IsToolbarServerRunning) { SendMessageToAllClients("AppError: " + lastAppErrorJson); }
    }

    public void ClearAppError()
    {
        if (string.IsNullOrEmpty(lastAppErrorJson)) { return; }
        lastAppErrorJson = string.Empty;
        if (IsToolbarServerRunning) { SendMessageToAllClients("AppError: "); }
    }

    // OK from the Toolbar: the error handler acknowledges the error if present,
    // otherwise we just drop the overlay.
    public void AcknowledgeAppError()
    {
        // When a handler exists, acknowledgement is left to it and this method does not call
        // ClearAppError itself.
        var handler = UnityEngine.Object.FindFirstObjectByType<UI.MainInterfaceErrorHandler>();
        if (handler != null)
        {
            handler.AcknowledgeFromToolbar();
        }
        else
        {
            ClearAppError();
        }
    }

    // Toolbar volume-panel "play" button ("controller" / "traffic" / "autoRespond").
    // Dispatch only — the options window owns the playback.
    public void PlayVoiceSample(string which)
    {
        // With no options window nothing happens; unknown sample names fall through the switch
        // silently.
        var manager = UI.OptionsWindowManager.Instance;
        if (manager == null) { return; }
        switch (which)
        {
            case "controller": manager.OnControllerVoiceSampleButton(); break;
            case "traffic": manager.OnTrafficVoiceSampleButton(); break;
            case "autoRespond": manager.OnPlayGuestVoiceSampleButton(); break;
        }
    }

    // Kick off the SimBrief plan download from the Toolbar's turnaround action,
    // equivalent to pressing the DOWNLOAD button.
    public void StartTurnaround()
    {
        // Not before the application is ready, and not while a plan is already downloaded or
        // downloading, so repeated turnaround clicks cannot start a second download.
        if (!commonData.ApplicationReady.Value) { return; }
        if (commonData.IsFlightplanDownloaded.Value || commonData.IsFlightplanDownloading.Value) { return; }

        var downloadPanel = UnityEngine.Object.FindFirstObjectByType<UI.SimbriefDownloadPanel>();
        if (downloadPanel != null)
        {
            downloadPanel.OnDownloadSimbriefButton();
        }
    }

    /// <summary>
    /// Callable from any thread; a null action is ignored rather than queued.
    /// </summary>
    public static void EnqueueMainThreadAction(Action action)
    {
        if (action != null)
        {
            mainThreadActions.Enqueue(action);
        }
    }

    private void Update()
    {
        // Drain main-thread funnel before anything else this frame so enqueued work lands in source order.
        while (mainThreadActions.TryDequeue(out var action))
        {
            // A failing action is logged and the loop continues with the remaining queued actions
            // in the same frame.
            try
            {
                action();
            }
            catch (Exception ex)
            {
                EventLogger.Log("[Toolbar] Main-thread action failed: " + ex.Message, true);
            }
        }

        // Subscribed once, as soon as the auth manager exists; link and unlink both just mark
        // settings dirty.
        if (!navigraphSubscribed && Singleton<NavigraphAuthManager>.exists)
        {
            Singleton<NavigraphAuthManager>.main.OnLinked += OnNavigraphLinkChanged;
            Singleton<NavigraphAuthManager>.main.OnUnlinked += OnNavigraphLinkChanged;
            navigraphSubscribed = true;
        }

        // Throttle example: marked dirty at t=10.0 with nextSettingsSendTime 0, a snapshot is sent
        // and the next send waits until 10.25. Further marks before 10.25 coalesce into one
        // snapshot at or after 10.25.
        if (settingsDirty && Time.unscaledTime >= nextSettingsSendTime)
        {
            nextSettingsSendTime = Time.unscaledTime + settingsSendInterval;
            // The timer advances even when nothing is sent. The flag stays set while the server is
            // down or the snapshot fails, so the send is retried each interval.
            if (IsToolbarServerRunning && SendSettingsSnapshot())
            {
                settingsDirty = false;
            }
        }

        // These polls run after the queued actions, so they already see any state those actions
        // changed this frame.
        EvaluateFlightProgress();
        EvaluateTaxiArrowSync();
        EvaluateLoadState();
        EvaluatePremiumUnitsSync();
        EvaluateCallsignSync();
        EvaluateRadioMuteSync();
    }

    // Unity -> Toolbar callsign sync: the player's full and shortened callsign, re-sent
    // only when either changes. Empty strings = no aircraft yet.
    private void EvaluateCallsignSync()
    {
        if (!IsToolbarServerRunning) { return; }
        string full = string.Empty;
        string shortened = string.Empty;
        var ac = commonData.PlayerData?.playerAircraft;
        // Without an aircraft, its data or a callsign text, both strings stay empty.
        if (ac != null && ac.AircraftData != null && !string.IsNullOrEmpty(ac.AircraftData.CallsignText))
        {
            full = ac.AircraftData.CallsignText;
            var s = ac.AircraftData.CallsignTextShortenedDisplay;
            shortened = s ?? string.Empty;
            // A short form identical to the full callsign is blanked, so the client shows only one
            // name.
            if (shortened == full) { shortened = string.Empty; }
        }
        if (full == lastCallsignFull && shortened == lastCallsignShort) { return; }
        lastCallsignFull = full;
        lastCallsignShort = shortened;
        // An empty JSON is still sent, as "Callsign: " with nothing after it, which tells the
        // client there is no aircraft.
        lastCallsignJson = full.Length == 0
            ? string.Empty
            : JsonConvert.SerializeObject(new { full, shortened });
        SendMessageToAllClients("Callsign: " + lastCallsignJson);
    }

    // Unity -> Toolbar radio mute sync, re-sent only when the mute state changes.
    private void EvaluateRadioMuteSync()
    {
        if (!IsToolbarServerRunning) { return; }
        // While the cockpit radio controls are off, both radios report as unmuted.
        bool enabled = commonData.CockpitRadioControls.Value;
        // A volume at or below 0.005 counts as muted: comm1Vol 0.004 reads muted, 0.01 does not.
        bool com1Raw = enabled && commonData.PlayerData.comm1Vol <= 0.005f;
        bool com2Raw = enabled && commonData.PlayerData.comm2Vol <= 0.005f;
        // Skip when already sent and both flags are unchanged.
        if (radioMuteSent && com1Raw == lastCom1Muted && com2Raw == lastCom2Muted) { return; }
        lastCom1Muted = com1Raw;
        lastCom2Muted = com2Raw;
        radioMuteSent = true;
        lastRadioMuteJson = JsonConvert.SerializeObject(new { com1Muted = com1Raw, com2Muted = com2Raw });
        SendMessageToAllClients("RadioMute: " + lastRadioMuteJson);
    }

    // Marks the settings snapshot dirty when the premium unit balance changes.
    private void EvaluatePremiumUnitsSync()
    {
        // Runs even while the server is down, since it only marks settings dirty; the send itself
        // still waits for the server.
        var options = UI.OptionsWindowManager.Instance;
        if (options == null) return;
        long current = options.ToolbarPremiumUnits;
        // lastPremiumUnits starts at long.MinValue, so the first read always differs and marks the
        // settings dirty once.
        if (current == lastPremiumUnits) return;
        // Marking dirty takes effect within one 250 ms send tick.
        lastPremiumUnits = current;
        settingsDirty = true;
    }

    // LoadState: the Toolbar's Flight panel mirrors the staged launch sequence, read off the
    // same flags the Unity sequence advances on. Sent only when the JSON changes.
    private void EvaluateLoadState()
    {
        if (!IsToolbarServerRunning) { return; }
        // The branches below are checked in priority order: menu, loading, downloaded (ready or
        // held), downloading, turnaround, then waiting.
        string state;
        string title = string.Empty;
        int progress = -1;
        if (!flightActive)
        {
            state = "menu";
        }
        else if (!commonData.ApplicationReady.Value)
        {
            state = "loading";
            title = "Loading Flight...";
        }
        else if (commonData.IsFlightplanDownloaded.Value)
        {
            // Stays pinned at loading until the plan flags leave the downloaded state, which
            // clears the hold in one of the branches below.
            if (holdReadyAfterWipe)
            {
                // Pinned at "Loading Flight..." after a wipe.
                state = "loading";
                title = "Loading Flight...";
            }
            else
            {
                state = "ready";
                // Once "ready" has been reached, a later absence of a plan reports as "turnaround"
                // instead of "waiting".
                planDownloadedThisSession = true;
            }
        }
        else if (commonData.IsFlightplanDownloading.Value)
        {
            // Reaching the download state ends the post-wipe hold, so the next downloaded state
            // shows "ready".
            holdReadyAfterWipe = false;
            state = "download";
            // Falls back to a fixed title when the title asset is absent or empty.
            title = simbriefDownloadTaskTitle != null && !string.IsNullOrEmpty(simbriefDownloadTaskTitle.Value)
                ? simbriefDownloadTaskTitle.Value
                : "Downloading Flightplan...";
            if (simbriefDownloadProgress != null)
            {
                // Progress stays -1 when no progress asset is assigned, and for every state except
                // download.
                progress = simbriefDownloadProgress.Value;
            }
        }
        else if (planDownloadedThisSession)
        {
            holdReadyAfterWipe = false;
            state = "turnaround";
        }
        else
        {
            holdReadyAfterWipe = false;
            state = "waiting";
            title = "Waiting for Flight Plan...";
        }
        // A null session asset counts as logged on.
        bool vfrHasLogon = sessionAsset == null || sessionAsset.IsLoggedIn;
        bool vfrAllowed = commonData.VersionMaster.BuildVersion.EnableVFR;
        string json = JsonConvert.SerializeObject(new { state, title, progress, vfrAllowed, vfrHasLogon });
        // Comparing the whole JSON means a change in any field, such as title, progress or either
        // VFR flag, triggers a send.
        if (json == lastLoadStateJson) { return; }
        lastLoadStateJson = json;
        SendMessageToAllClients("LoadState: " + json);
    }

    // Flight progress between the first two player airports, sent at most every
    // progressSendInterval seconds and only when it changes.
    private void EvaluateFlightProgress()
    {
        if (!IsToolbarServerRunning) { return; }
        if (Time.unscaledTime < nextProgressSendTime) { return; }
        // The timer advances before any check, so even an unchanged or empty result waits another
        // 5 seconds.
        nextProgressSendTime = Time.unscaledTime + progressSendInterval;
        string json = string.Empty;
        var playerAircraft = commonData.PlayerData?.playerAircraft;
        // The first two player airports in list order are taken as origin and destination.
        var playerAirports = commonData.AirportData.Airports.FindAll(x => x.isPlayerAirport);
        if (playerAircraft != null && playerAirports.Count >= 2)
        {
            Airport origin = playerAirports[0];
            Airport destination = playerAirports[1];
            double totalMiles = TransformUtilities.WorldCoordDistanceMiles(origin.WorldCoord, destination.WorldCoord);
            // Routes of 1 mile or less produce an empty payload instead of dividing by a tiny
            // distance.
            if (totalMiles > 1d)
            {
                double remainingMiles = TransformUtilities.WorldCoordDistanceMiles(playerAircraft.WorldPosition.worldCoord, destination.WorldCoord);
                // Example: total 200 miles, remaining 50, ratio 0.25, fraction 0.75, sent as 75.0.
                // Remaining 250 miles clamps the ratio to 1 and sends 0.
                double fraction = 1d - Math.Min(Math.Max(remainingMiles / totalMiles, 0d), 1d);
                json = JsonConvert.SerializeObject(new { origin = origin.icaoId ?? "", destination = destination.icaoId ?? "", progress = Math.Round(fraction * 100d, 1) });
            }
        }
        // Losing the route sends "Progress: " with an empty payload, which clears the client's
        // bar.
        if (json == lastProgressJson) { return; }
        lastProgressJson = json;
        SendMessageToAllClients("Progress: " + json);
    }

    private void OnNavigraphLinkChanged()
    {
        settingsDirty = true;
    }

    // Push the current monitor station to the Toolbar's Com2 row, cached
    // and deduped via lastCom2Json — no-op while unchanged.
    public void UpdateMonitorStation(string label)
    {
        string json;
        if (string.IsNullOrEmpty(label))
        {
            // An empty label clears the Com2 row.
            json = string.Empty;
        }
        else if (label == Constants.radio2Off)
        {
            // The radio2Off label passes through unchanged, with no initials and no monitor-only
            // flag.
            json = JsonConvert.SerializeObject(new { monitorStation = label, controllerInitials = "", monitorOnly = false });
        }
        else
        {
            // Example: "XYZ Radar [Monitor Only]" yields station "XYZ Radar" and monitorOnly true;
            // the initials come from comm2Value, or "" when that is null.
            bool monitorOnly = label.Contains("[Monitor Only]");
            string station = label.Replace("[Monitor Only]", "").Trim();
            string controllerInitials = commonData.PlayerData.comm2Value != null
                ? commonData.PlayerData.comm2Value
                : "";
            json = JsonConvert.SerializeObject(new { monitorStation = station, controllerInitials = controllerInitials, monitorOnly = monitorOnly });
        }

        // The cache is updated before the running check, so a change made while the server is down
        // is still replayed by InitialData.
        if (json == lastCom2Json) return;
        lastCom2Json = json;
        if (IsToolbarServerRunning)
        {
            SendMessageToAllClients("Com2: " + lastCom2Json);
        }
    }

    // Unity -> Toolbar Settings sync.
    // Mark the shared settings blob dirty; Update() pushes one snapshot
    // within settingsSendInterval — a slider drag is one message burst, not a flood.
    public void OnSettingsMutated()
    {
        settingsDirty = true;
    }

    // Main-thread only: reads Unity-side settings state and sends one Settings message.
    private bool SendSettingsSnapshot()
    {
        try
        {
            // Any exception returns false, which leaves settingsDirty set so Update retries on the
            // next interval.
            return BuildAndSendSettingsSnapshot();
        }
        catch (Exception e)
        {
            EventLogger.Log("[Toolbar] Settings snapshot failed: " + e.Message, true);
            return false;
        }
    }

    private bool BuildAndSendSettingsSnapshot()
    {
        var options = UI.OptionsWindowManager.Instance;
        // No options window means no snapshot; returning false keeps the settings dirty for a
        // later retry.
        if (options == null) { return false; }
        // Both linked and tier read as false or empty when the auth manager does not exist.
        bool navigraphLinked = Singleton<NavigraphAuthManager>.exists && Singleton<NavigraphAuthManager>.main.IsLinked;
        string tier = Singleton<NavigraphAuthManager>.exists
            ? Singleton<NavigraphAuthManager>.main.SubscriptionTier
            : string.Empty;
        // Ultimate tier; an unknown tier on a linked account counts as paid.
        bool navigraphPaid = navigraphLinked && (string.IsNullOrEmpty(tier) || tier.ToLowerInvariant().Contains("ultimate"));
        // These property names are the wire keys the client reads; renaming one changes the
        // protocol.
        string settings = JsonConvert.SerializeObject(new {
            voiceVolume = options.ToolbarVoiceVolume,
            uiSounds = options.ToolbarUiSounds,
            controllerVoice = options.ToolbarControllerVoice,
            trafficVoice = options.ToolbarTrafficVoice,
            trafficOn = options.ToolbarTrafficOn,
            parkedDensity = options.ToolbarParkedDensity,
            departuresDensity = options.ToolbarDeparturesDensity,
            arrivalsDensity = options.ToolbarArrivalsDensity,
            enrouteDensity = options.ToolbarEnrouteDensity,
            navigraphLiveTraffic = options.ToolbarLiveTraffic,
            navigraphLinked = navigraphLinked,
            navigraphPaid = navigraphPaid,
            taxiArrowsShown = Singleton<PlayerTaxiArrowController>.exists && Singleton<PlayerTaxiArrowController>.main.IsVisible,
            simIs2024 = commonData.PlayerData.simIs2024,
            dynamicVoiceOn = options.ToolbarDynamicVoice,
            dynamicVoiceGender = options.ToolbarDynamicVoiceGender,
            autoRespondVoice = options.ToolbarAutoRespondVoice,
            autoRespondVoiceOptions = options.ToolbarAutoRespondVoiceOptions,
            voiceQualityOptions = options.ToolbarVoiceQualityOptions,
            voiceGenderOptions = options.ToolbarVoiceGenderOptions,
            premiumUnits = options.ToolbarPremiumUnits,
            premiumUnitsMax = options.ToolbarPremiumUnitsMax
        });
        SendMessageToAllClients("Settings: " + settings);
        return true;
    }

    // Toolbar -> Unity setter for one settings key. Main-thread only.
    private void ApplySettingFromToolbar(string key, object value)
    {
        // Runs on the main thread, reached through the "set_setting" handler in Echo.
        var options = UI.OptionsWindowManager.Instance;
        if (options == null) { return; }
        try
        {
            switch (key)
            {
                case "voiceVolume":
                    // Values arrive as Json.NET primitives such as a double, long, bool or string
                    // and are converted per key; a value that cannot convert throws into the catch
                    // below.
                    options.ApplyExternalVoiceVolume(Convert.ToSingle(value));
                    break;
                case "uiSounds":
                    options.ApplyExternalUiSounds(Convert.ToBoolean(value));
                    break;
                case "controllerVoice":
                    // The boolean picks the controller voice (true) or the traffic voice (false).
                    options.ApplyExternalVoiceQuality(true, Convert.ToString(value));
                    break;
                case "trafficVoice":
                    options.ApplyExternalVoiceQuality(false, Convert.ToString(value));
                    break;
                case "trafficOn":
                    options.ApplyExternalTrafficOn(Convert.ToBoolean(value));
                    break;
                case "parkedDensity":
                case "departuresDensity":
                case "arrivalsDensity":
                case "enrouteDensity":
                    // The four density keys share one setter, which receives the key itself to
                    // tell them apart.
                    options.ApplyExternalDensity(key, Convert.ToInt32(value));
                    break;
                case "navigraphLiveTraffic":
                    options.ApplyExternalLiveTraffic(Convert.ToBoolean(value));
                    break;
                case "taxiArrowsShown":
                    SetTaxiArrowsShown(Convert.ToBoolean(value));
                    break;
                case "dynamicVoiceOn":
                    options.ApplyExternalDynamicVoice(Convert.ToBoolean(value));
                    break;
                case "dynamicVoiceGender":
                    options.ApplyExternalDynamicVoiceGender(Convert.ToInt32(value));
                    break;
                case "autoRespondVoice":
                    options.ApplyExternalAutoRespondVoice(Convert.ToInt32(value));
                    break;
                default:
                    // An unknown key is only logged; no state changes and settings are not marked
                    // dirty.
                    EventLogger.Log("[Toolbar] Unknown set_setting key: " + key, false);
                    break;
            }
        }
        catch (Exception e)
        {
            EventLogger.Log("[Toolbar] set_setting " + key + " failed: " + e.Message, true);
            settingsDirty = true; // push truth back over the wire
        }
    }

    // Show or hide the player's taxi arrows from the Toolbar. Main-thread.
    private void SetTaxiArrowsShown(bool shown)
    {
        // If the controller does not exist, nothing is shown or hidden, but the state is still
        // resent below.
        if (Singleton<PlayerTaxiArrowController>.exists)
        {
            if (shown) { Singleton<PlayerTaxiArrowController>.main.Show(); }
            else { Singleton<PlayerTaxiArrowController>.main.Hide(); }
        }
        settingsDirty = true; // resend the real state either way
    }

    // Re-sends settings when the taxi arrows' visibility changes from elsewhere.
    private void EvaluateTaxiArrowSync()
    {
        // Polling catches visibility changes made outside the Toolbar, which are then pushed with
        // the settings snapshot.
        bool visible = Singleton<PlayerTaxiArrowController>.exists && Singleton<PlayerTaxiArrowController>.main.IsVisible;
        if (visible == lastTaxiArrowsVisible) { return; }
        lastTaxiArrowsVisible = visible;
        settingsDirty = true;
    }

    public void NotifyFlightStarting()
    {
        // Enables flight-only behaviour: LoadState leaves "menu", and quit-to-menu and the
        // start-flight guard take effect.
        flightActive = true;
    }

    public void NotifyReturnedToMenu()
    {
        // WipeSession sets flightActive to true, so the false assignment must come after the call.
        WipeSession();
        flightActive = false;
    }

    // Clears the cached session state (log, cached JSONs, queue text) and tells the Toolbar to wipe.
    public void WipeSession()
    {
        // Marks the flight active; NotifyReturnedToMenu overrides this right after calling in.
        flightActive = true;
        // Locked because Echo copies this list on socket threads.
        lock (messagesLock) { messages.Clear(); }
        // "[]" rather than empty keeps the replayed InfoBoxes payload a valid JSON array.
        lastInfoBoxesJson = "[]";
        lastCom2Json = string.Empty;
        lastProgressJson = string.Empty;
        lastCommsStateJson = string.Empty;
        queuedRequestText = string.Empty;
        // Cleared so the next EvaluateLoadState resends even an unchanged state to the wiped
        // client.
        lastLoadStateJson = string.Empty;
        // The next download this session is a NEW flightplan.
        planDownloadedThisSession = false;
        // ClearAppPrompt broadcasts its own clear only if a prompt was showing.
        ClearAppPrompt();
        // Without this reset the previous aircraft's callsign would not be re-sent.
        lastCallsignJson = string.Empty;
        lastCallsignFull = string.Empty;
        lastCallsignShort = string.Empty;
        // Hold "Loading Flight..." while the retained plan still reads as downloaded.
        holdReadyAfterWipe = true;
        if (IsToolbarServerRunning)
        {
            // Radio mute, app error and settings caches are kept across the wipe; only the fields
            // reset above start over.
            SendMessageToAllClients("Wipe:");
        }
    }


    public void AddLogMessage(string from, string msg, bool toPlayer)
    {
        // Only non-player messages from "ATC" are relabelled "ATCTraffic"; for example ("ATC",
        // text, false) is stored as from "ATCTraffic".
        if (toPlayer == false)
        {
            if (from == "ATC")
            {
                from = "ATCTraffic";
            }
        }
        // Stored even while the server is down, so a later "atc_log" request can replay it.
        var logMsg = new ATCLogMessage(from, msg);
        lock (messagesLock)
        {
            messages.Add(logMsg);
        }
        if (IsToolbarServerRunning)
        {
            // Wire format is "From: Message", the same form the atc_log replay uses.
            SendMessageToAllClients(logMsg.From + ": " + logMsg.Message);
        }
    }

    // Sent to a freshly connected Toolbar client, so it doesn't have to wait
    // for the next update before its UI looks correct.
    public void InitialData()
    {
        // Called from Echo.OnOpen on the library's socket thread, and every message here is
        // broadcast to all connected clients, not only the new one.
        var playerAircraft = commonData.PlayerData.playerAircraft;
        var tunedController = (playerAircraft != null) ? playerAircraft.TunedControllerAI : null;
        if (tunedController != null)
        {
            SendMessageToAllClients("Facility: " + BuildFacilityPayload(tunedController.CommDetails.commName));
            SendMessageToAllClients("CPDLCCode: " + tunedController.CPDLCLogonCode);
        }
        else
        {
            SendMessageToAllClients("Facility: Nothing Tuned");
            SendMessageToAllClients("CPDLCCode: ");
        }

        // Booleans go out lowercased, as "true" or "false".
        SendMessageToAllClients("AutoTune: " + commonData.AutoTuneRadio.Value.ToString().ToLower());
        SendMessageToAllClients("AutoRespond: " + commonData.AutoRespond.Value.ToString().ToLower());
        // Without an aircraft an empty list is sent, which produces "Actions: []".
        UpdateActions(playerAircraft != null ? playerAircraft.ReturnActionsToolbar() : new List<AICommunicationSystem.PlayerAction>());
        SendDATIS();
        // Replay a still-queued request so a reconnecting client doesn't show "Awaiting Response".
        if (awaitingFrequencyClear.Value)
            SendMessageToAllClients("QueuedAction: " + requestSubmitted.Value);
        else
            SendMessageToAllClients("QueuedAction: ");
        // Send the last-known InfoBoxes so a reconnecting Toolbar
        // doesn't have to wait for the next update.
        SendMessageToAllClients("InfoBoxes: " + lastInfoBoxesJson);
        // Com2, Progress and Callsign are sent even when empty, so stale rows on the client clear;
        // the optional payloads below are sent only when non-empty.
        SendMessageToAllClients("Com2: " + lastCom2Json);
        if (!string.IsNullOrEmpty(lastRadioMuteJson))
        {
            SendMessageToAllClients("RadioMute: " + lastRadioMuteJson);
        }
        SendMessageToAllClients("Progress: " + lastProgressJson);
        if (!string.IsNullOrEmpty(lastCommsStateJson))
            SendMessageToAllClients("CommsState: " + lastCommsStateJson);
        if (!string.IsNullOrEmpty(lastLoadStateJson))
            SendMessageToAllClients("LoadState: " + lastLoadStateJson);
        if (!string.IsNullOrEmpty(lastAppErrorJson))
            SendMessageToAllClients("AppError: " + lastAppErrorJson);
        if (!string.IsNullOrEmpty(lastPromptJson))
            SendMessageToAllClients("Prompt: " + lastPromptJson);
        SendMessageToAllClients("Callsign: " + lastCallsignJson);
        SendMessageToAllClients("ToolbarVersion: " + (commonData.VersionMaster?.ToolbarVersion ?? ""));
        // The settings snapshot is not built here but pushed by the next eligible Update tick.
        settingsDirty = true; // next Update tick pushes the full snapshot
    }

    // Unity -> Toolbar InfoBox sync: every entry with a title or info is forwarded.
    public void UpdateInfoBoxes(List<AICommunicationSystem.InfoBoxItemData.InfoBoxData> items)
    {
        // Entries with both title and info empty are dropped, and null fields become "".
        var simplified = new List<object>(items.Count);
        foreach (var item in items)
        {
            if (string.IsNullOrEmpty(item.title) && string.IsNullOrEmpty(item.info)) continue;
            simplified.Add(new { title = item.title ?? "", info = item.info ?? "" });
        }
        // The cache is always updated, so InitialData can replay it even if the server was down at
        // the time.
        lastInfoBoxesJson = JsonConvert.SerializeObject(simplified);
        if (IsToolbarServerRunning)
        {
            SendMessageToAllClients("InfoBoxes: " + lastInfoBoxesJson);
        }
    }

    public void UpdateFacilityInitial()
    {
        // Sends only when a controller is tuned; unlike InitialData, nothing at all is sent when
        // none is tuned.
        var tunedController = commonData.PlayerData.playerAircraft.TunedControllerAI;
        if (IsToolbarServerRunning && tunedController != null)
        {
            SendMessageToAllClients("Facility: " + BuildFacilityPayload(tunedController.CommDetails.commName));
            SendMessageToAllClients("CPDLCCode: " + tunedController.CPDLCLogonCode);
        }
    }
    public void UpdateFacility(string facility)
    {
        if (IsToolbarServerRunning)
        {
            SendMessageToAllClients("Facility: " + BuildFacilityPayload(facility));
        }
    }
    private string BuildFacilityPayload(string facilityName)
    {
        // Payload is "name|comm1Value", for example facility "Tower" with comm1Value "118.700"
        // gives "Tower|118.700".
        return facilityName + "|" + commonData.PlayerData.comm1Value;
    }

    public void UpdateActions(List<AICommunicationSystem.PlayerAction> actions)
    {
        if (IsToolbarServerRunning)
        {
            // Example: visible actions "A" and "B" give "[A¬B¬]", with ¬ after every name,
            // including the last; hidden actions are skipped.
            string actionList = "[";
            foreach (var action in actions)
            {
                if (action.showAction)
                {
                    actionList += action.DisplayName + "¬";
                }
            }
            actionList += "]";
            SendMessageToAllClients("Actions: " + actionList);
        }
    }

    public Aircraft GetPlayerAircraft()
    {
        return commonData.PlayerData.playerAircraft;
    }

    public void SetFrequency(string frequency)
    {
        // Called directly on the socket thread; the frequency is dropped unless the simulator
        // connection is up.
        if (Singleton<ServerCommunicator>.main.IsSimConnected)
        {
            Singleton<ServerCommunicator>.main.SetCommFrequency(frequency);
        }
    }
    public void SetFrequencyCom2(string frequency )
    {
        if (Singleton<ServerCommunicator>.main.IsSimConnected)
        {
            Singleton<ServerCommunicator>.main.SetCom2Frequency(frequency);
        }
    }

    // Push the FREQUENCIES catalog for this session's player airports only (or the
    // closest airport when there are none), plus FIS units in range for VFR flights
    // and the Center frequency at the aircraft's position. Airports with zero
    // frequencies get a single "None" row.
    private void SendFrequencies(Echo target)
    {
        // Runs on the main thread for a "frequencies" request, and the reply is enqueued only to
        // the requesting client.
        var playerAircraft = commonData.PlayerData.playerAircraft;
        if (playerAircraft == null) { return; }

        var playerAirports = commonData.AirportData.Airports.FindAll(x => x.isPlayerAirport);
        // With no player airports, the closest airport is used; if none exists either, no reply is
        // sent.
        if (playerAirports.Count == 0)
        {
            var fallback = playerAircraft.ReturnClosestAirport();
            if (fallback != null) { playerAirports.Add(fallback); }
        }
        if (playerAirports.Count == 0) { return; }

        string freqs = "Frequencies: [";
        foreach (Airport airport in playerAirports)
        {
            int airportRows = 0;
            foreach (CommDetails airportComm in airport.comms)
            {
                Frequency frequency = airportComm.frequency;
                if (frequency == Frequency.Center) { continue; }   // Center is appended separately below
                var json = new {
                    icaoId = (airport.icaoId ?? ""),
                    airportName = (airport.name ?? ""),
                    frequencyValue = airportComm.commValue,
                    commName = airportComm.commName,
                    frequencyType = frequency.ToString(),
                    automatedStationType = airportComm.automatedStationType ?? "",
                    runwaysInUse = string.Join(" ", airport.GetActiveRunwaysStringList(airportComm))
                };
                freqs += JsonConvert.SerializeObject(json) + ",";
                airportRows++;
            }
            // Each airport contributes at least one row, so the list is never empty once an
            // airport is present.
            if (airportRows == 0)
            {
                var emptyJson = new {
                    icaoId = (airport.icaoId ?? ""),
                    airportName = (airport.name ?? ""),
                    frequencyValue = "",
                    commName = "",
                    frequencyType = "None",
                };
                freqs += JsonConvert.SerializeObject(emptyJson) + ",";
            }
        }
        // FIS / LARS units in range, for VFR flights only.
        bool isVfrForFrequencies = playerAircraft.AircraftStateFlags != null && playerAircraft.AircraftStateFlags.isVfr;
        if (isVfrForFrequencies && commonData.FisUnitData != null)
        {
            foreach (var fisUnit in commonData.FisUnitData.InRangeUnits)
            {
                if (fisUnit == null || string.IsNullOrEmpty(fisUnit.frequency)) continue;
                string serviceName;
                // FISO units use the display name alone; others add "LARS", with the sector in
                // between when one is set.
                if (fisUnit.provider == FisProvider.Fiso)
                {
                    serviceName = fisUnit.displayName;
                }
                else if (string.IsNullOrEmpty(fisUnit.sector))
                {
                    serviceName = fisUnit.displayName + " LARS";
                }
                else
                {
                    serviceName = fisUnit.displayName + " " + fisUnit.sector + " LARS";
                }
                var json = new {
                    icaoId = "",
                    airportName = "",
                    frequencyValue = StringUtilities.TrimFrequency(fisUnit.frequency),
                    commName = serviceName,
                    frequencyType = "VFR"
                };
                freqs += JsonConvert.SerializeObject(json) + ",";
            }
        }
        // Center frequency at the aircraft's position; skipped for VFR flights in "EG" areas.
        var centerFrequency = AirspaceData.GetCenterFrequencyAt(playerAircraft.WorldPosition.worldCoord, playerAircraft.AircraftData.Altitude, 0d);
        bool isVfr = playerAircraft.AircraftStateFlags != null && playerAircraft.AircraftStateFlags.isVfr;
        // For VFR flights, a center whose area code starts with "EG" is left out.
        bool vfrOnGuardOverride = isVfr && centerFrequency.AreaCode != null
            && centerFrequency.AreaCode.StartsWith("EG");
        if (!centerFrequency.IsEmpty && !vfrOnGuardOverride)
        {
            // Three decimals in invariant culture, so 132.6 becomes "132.600" whatever the
            // machine's decimal separator.
            var frequencyJson = centerFrequency.Frequency.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
            // VFR flights get no logon code.
            var logonCode = isVfr ? string.Empty
                : (string.IsNullOrEmpty(centerFrequency.CpdlcLogonCode) ? AirspaceData.GetCpdlcLogonCodeAt(playerAircraft.WorldPosition.worldCoord) : centerFrequency.CpdlcLogonCode);
            var centerJson = new {
                icaoId = "",
                airportName = "",
                frequencyValue = frequencyJson,
                commName = centerFrequency.CallSign,
                frequencyType = "Center",
                logonCode = (logonCode ?? "")
            };
            freqs += JsonConvert.SerializeObject(centerJson);
        }
        // Removes the comma after the last airport or FIS row, for example "[a,b," becomes "[a,b"
        // before "]" is appended.
        freqs = freqs.TrimEnd(',');
        Enqueue(target, freqs + "]");
    }

    // Submits a player action chosen on the Toolbar.
    public void SetAction(string action)
    {

        // Strip the ".." notation the Toolbar appends to chain actions.
        if (action != null && action.EndsWith(".."))
        {
            // Example: "Taxi.." becomes "Taxi".
            action = action.Substring(0, action.Length - "..".Length);
        }
        // Remembered so that, if the request gets queued, the QUEUED row shows the Toolbar's own
        // wording.
        lastToolbarAction = action;
        // Reached on the main thread through the "set_action" handler.
        commonData.PlayerData.playerAircraft.SubmitPlayerActionString(action);
    }

    public void SendAutoTune(bool value)
    {
        if (IsToolbarServerRunning)
        {
            SendMessageToAllClients("AutoTune: " + value.ToString().ToLower());
        }
    }
    public void SendAutoRespond(bool value)
    {
        if (IsToolbarServerRunning)
        {
            SendMessageToAllClients("AutoRespond: " + value.ToString().ToLower());
        }
    }

    public void SetAutoTune(bool value)
    {
        // Invoked directly from the socket thread by Echo.OnMessage, not through the main-thread
        // queue.
        onSetAutoTuneRadioToggle.Invoke(value);
    }
    public void SetAutoRespond(bool value)
    {
        onSetAutoRespondToggle.Invoke(value);
    }

    private void SetActionDisableState(SpeechInputState speechState)
    {
        // Subscribed to speech state changes in OnEnable; it only forwards to BroadcastCommsState.
        BroadcastCommsState(speechState);
    }

    // Maps the speech state + queued flag to the Toolbar COMMS display states,
    // distinguishing traffic transmissions from the player's own exchange.
    private void BroadcastCommsState(SpeechInputState state)
    {
        if (!IsToolbarServerRunning) { return; }
        // TransitionReady sends nothing, so the client keeps showing the previous state.
        if (state == SpeechInputState.TransitionReady) { return; }
        // Traffic means neither the speech target nor the playing speech belongs to the player.
        bool trafficSource = !commonData.SpeechTargetIsPlayer.Value
                          && !commonData.SpeechPlayingIsPlayer.Value;
        string comms;
        string text = string.Empty;
        // A queued request overrides every speech state and shows the text captured when it was
        // queued.
        if (awaitingFrequencyClear.Value)
        {
            comms = "queued";
            text = queuedRequestText;
        }
        else
        {
            switch (state)
            {
                case SpeechInputState.AwaitingSpeech:
                    if (trafficSource) { comms = "traffic"; text = TransmissionSourceLabel() + " Generating"; }
                    else { comms = "awaiting"; text = "Awaiting Response"; }
                    break;
                case SpeechInputState.AwaitingTranscription:
                    comms = "processing"; text = "Processing Request"; break;
                case SpeechInputState.RequestSubmitted:
                    comms = "request";
                    text = !string.IsNullOrEmpty(requestSubmitted.Value)
                        ? requestSubmitted.Value : "Request Submitted";
                    break;
                case SpeechInputState.NonPlayerSpeaking:
                    if (trafficSource) { comms = "traffic"; text = TransmissionSourceLabel() + " Transmitting"; }
                    else { comms = "speaking"; text = "Speaking"; }
                    break;
                case SpeechInputState.PlayerAutoRespond:
                    comms = "speaking"; text = "Speaking"; break;
                // Any other state shows "ready" with empty text.
                default: comms = "ready"; break;
            }
        }
        string json = JsonConvert.SerializeObject(new { comms = comms, text = text });
        // Unchanged states are not resent.
        if (json == lastCommsStateJson) { return; }
        lastCommsStateJson = json;
        SendMessageToAllClients("CommsState: " + json);
    }

    private string TransmissionSourceLabel()
    {
        // With no transmission asset assigned, the label falls back to "Traffic".
        if (transmissionFromValue == null) { return "Traffic"; }
        switch (transmissionFromValue.Value)
        {
            case TransmissionValue.TransmissionType.Atc: return "ATC";
            case TransmissionValue.TransmissionType.Atis: return "ATIS";
            case TransmissionValue.TransmissionType.Awos: return "AWOS";
            case TransmissionValue.TransmissionType.Asos: return "ASOS";
            case TransmissionValue.TransmissionType.Awis: return "AWIS";
            case TransmissionValue.TransmissionType.Awib: return "AWIB";
            default: return "Traffic";
        }
    }

    // On each queue edge, tell the Toolbar which request is queued (or that the
    // queue cleared), then refresh the comms state.
    private void OnAwaitingFrequencyClearChanged(bool value)
    {
        if (!IsToolbarServerRunning) { return; }
        if (value)
        {
            // Prefers the Toolbar's last action text, then the submitted request text, then "".
            // Example: after SetAction("Taxi"), "Taxi" is used even if requestSubmitted differs.
            string requestText = string.IsNullOrEmpty(lastToolbarAction)
                ? (requestSubmitted.Value ?? "")
                : lastToolbarAction;
            lastToolbarAction = string.Empty;
            // The QUEUED row falls back to "Request Queued", while the QueuedAction message
            // carries the raw, possibly empty, text.
            queuedRequestText = string.IsNullOrEmpty(requestText) ? "Request Queued" : requestText;
            SendMessageToAllClients("QueuedAction: " + requestText);
        }
        else
        {
            lastToolbarAction = string.Empty;
            queuedRequestText = string.Empty;
            SendMessageToAllClients("QueuedAction: ");
        }
        // Refreshes the comms row so it enters or leaves the queued state at once.
        BroadcastCommsState(commonData.SpeechState.State);
    }

    public void SendDonut()
    {
        if (IsToolbarServerRunning)
        {
            // A bare tag with no payload.
            SendMessageToAllClients("Donut:");
        }
    }

    // One "DATIS: {icao}|{informationLetter}|{text}" row per player airport, followed by
    // "DATIS_END:" so the Toolbar can retire vanished stations.
    public void SendDATIS()
    {
        if (!IsToolbarServerRunning) { return; }
        var playerAirports = commonData.AirportData.Airports.FindAll(x => x.isPlayerAirport);
        // With no player airports, neither rows nor "DATIS_END:" are sent.
        if (playerAirports.Count == 0) { return; }
        foreach (Airport airport in playerAirports)
        {
            string atisText = airport.atis.text ?? "";
            string informationLetter = airport.atisInformationLetter ?? "";
            string icao = airport.icaoId ?? "";
            // Example row: "DATIS: XXXX|B|text", where null fields become empty between the pipes.
            SendMessageToAllClients("DATIS: " + icao + "|" + informationLetter + "|" + atisText);
        }
        SendMessageToAllClients("DATIS_END:");
    }

    public void StartServer()
    {
        // Ends any previous sender (waiting up to 2 s) and disposes its queue and token before new
        // ones are created.
        outboundQueue?.CompleteAdding();
        cancellationTokenSource?.Cancel();
        if (senderThread != null && senderThread.IsAlive)
        {
            senderThread.Join(2000);
        }
        cancellationTokenSource?.Dispose();
        outboundQueue?.Dispose();

        cancellationTokenSource = new CancellationTokenSource();
        outboundQueue = new BlockingCollection<OutboundMessage>();
        serverThread = new Thread(() => StartWebSocketServer(cancellationTokenSource.Token));
        serverThread.Start();
        // The sender is a background thread; the server thread keeps the default foreground
        // setting.
        senderThread = new Thread(() => SenderLoop(cancellationTokenSource.Token))
        {
            IsBackground = true
        };
        senderThread.Start();
    }
    public void StopServer()
    {
        // Cleared first so the send paths that check this flag stop before teardown starts.
        IsToolbarServerRunning = false;
        // CompleteAdding lets the sender drain what is already queued, with up to 500 ms, before
        // cancellation cuts it off.
        outboundQueue?.CompleteAdding();
        if (senderThread != null && senderThread.IsAlive)
        {
            senderThread.Join(500);
        }
        // Cancellation ends the server thread's polling loop and the sender's consuming
        // enumeration.
        cancellationTokenSource?.Cancel();
        if (serverThread != null && serverThread.IsAlive)
        {
            // An unbounded join, but the server thread checks the token every 100 ms, so it ends
            // soon after cancellation.
            serverThread.Join();
        }
        if (senderThread != null && senderThread.IsAlive)
        {
            senderThread.Join(2000);
        }
        // The field is nulled before disposal so a concurrent Enqueue sees null and drops the
        // message.
        var q = outboundQueue;
        outboundQueue = null;
        q?.Dispose();
        // Stops wss here too if the server thread has not already done so.
        if (wss != null)
        {
            wss.Stop();
            wss = null;
        }
    }

    /// <summary>
    /// Shared by socket callbacks and the sender thread; every access goes through clientsLock.
    /// </summary>
    public static List<Echo> clients = new List<Echo>();
    private static readonly object clientsLock = new object();
    private static readonly object messagesLock = new object();

    [Serializable]
    public class ATCLogMessage
    {
        public string From;
        public string Message;

        public ATCLogMessage(string from, string msg)
        {
            From = from;
            Message = msg;
        }
    }

    /// <summary>
    /// With no clients, the message is dropped rather than queued; a later client gets state from
    /// InitialData instead.
    /// </summary>
    private static void SendMessageToAllClients(string message)
    {
        lock (clientsLock)
        {
            if (clients.Count == 0)
            {
                return;
            }
        }
        Enqueue(null, message);
    }

    private struct OutboundMessage
    {
        public Echo Target;
        public string Payload;
    }

    /// <summary>
    /// A null target means broadcast. Adding after CompleteAdding or disposal throws, and those
    /// exceptions are swallowed, so the message is simply lost.
    /// </summary>
    private static void Enqueue(Echo target, string payload)
    {
        var q = outboundQueue;
        if (q == null) { return; }
        try
        {
            q.Add(new OutboundMessage { Target = target, Payload = payload });
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    private static void SenderLoop(CancellationToken token)
    {
        // Captures the queue at start, so a StartServer that installs a new queue is served by its
        // own new sender.
        var q = outboundQueue;
        if (q == null) { return; }
        try
        {
            foreach (var msg in q.GetConsumingEnumerable(token))
            {
                Echo[] targets;
                if (msg.Target != null)
                {
                    targets = new[] { msg.Target };
                }
                else
                {
                    lock (clientsLock)
                    {
                        // A broadcast with no clients is skipped; continue here moves to the next
                        // queued message.
                        if (clients.Count == 0) continue;
                        // Copied to an array so the sends below happen outside the lock.
                        targets = clients.ToArray();
                    }
                }

                foreach (var client in targets)
                {
                    var ws = client?.Context?.WebSocket;
                    if (ws == null || ws.ReadyState != WebSocketSharp.WebSocketState.Open)
                    {
                        // Dead socket — drop it so the next broadcast doesn't
                        // enumerate it again.
                        RemoveClient(client);
                        continue;
                    }
                    try
                    {
                        ws.Send(msg.Payload);
                    }
                    catch
                    {
                        // A send that throws also removes the client, so later broadcasts skip it.
                        RemoveClient(client);
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (Exception e)
        {
            EventLogger.Log("[Toolbar] Sender loop error: " + e.Message, true);
        }
    }

    private static void RemoveClient(Echo client)
    {
        // A null client is ignored.
        if (client == null) return;
        lock (clientsLock)
        {
            clients.Remove(client);
        }
    }

    // One WebSocket connection from a Toolbar client. Callbacks run on library threads;
    // anything that must touch Unity state is handed to Update() via EnqueueMainThreadAction.
    public class Echo : WebSocketBehavior
    {
        protected override void OnOpen()
        {
            lock (clientsLock)
            {
                // Added before InitialData runs, so the replay broadcast includes this client.
                clients.Add(this);
            }
            EventLogger.Log("[Toolbar] Toolbar client connected", false);
            Singleton<ToolbarServer>.main.InitialData();
        }

        protected override void OnClose(CloseEventArgs e)
        {
            lock (clientsLock)
            {
                clients.Remove(this);
            }
            EventLogger.Log("[Toolbar] Toolbar client disconnected", false);
        }

        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
            EventLogger.Log("[Toolbar] Toolbar client error: " + e.Message, false);
            var wsException = e.Exception as WebSocketException;
            if (wsException != null)
            {
                EventLogger.Log("[Toolbar] WebSocketException in Echo: " + wsException.Message, false);
            }
            base.OnError(e);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            string msg = e.Data;
            // The log replay goes only to the requester through Enqueue(this), which also skips
            // the no-clients check.
            if (msg == "atc_log")
            {
                // Snapshot under the lock so a main-thread AddLogMessage can't change
                // the list mid-iteration.
                List<ATCLogMessage> snapshot;
                lock (messagesLock)
                {
                    snapshot = new List<ATCLogMessage>(messages);
                }
                foreach (var msg_ in snapshot)
                {
                    Enqueue(this, msg_.From + ": " + msg_.Message);
                }
            }
            else if (msg.StartsWith("set_frequency:"))
            {
                // A split limit of 2 keeps later colons in the value, so "set_frequency:1:2"
                // yields "1:2".
                var parts = msg.Split(new[] { ':' }, 2);
                if (parts.Length > 1)
                {
                    var frequency = parts[1].Trim();
                    // Called directly on the socket thread, not through the main-thread queue.
                    Singleton<ToolbarServer>.main.SetFrequency(frequency);
                }
            }
            else if (msg.StartsWith("set_frequency_com2:"))
            {
                var parts = msg.Split(new[] { ':' }, 2);
                if (parts.Length > 1)
                {
                    var frequency = parts[1].Trim();
                    Singleton<ToolbarServer>.main.SetFrequencyCom2(frequency);
                }
            }
            else if (msg.StartsWith("set_action:"))
            {
                var parts = msg.Split(new[] { ':' }, 2);
                if (parts.Length > 1)
                {
                    var action = parts[1].Trim();
                    EnqueueMainThreadAction(() => Singleton<ToolbarServer>.main.SetAction(action));
                }
            }
            else if (msg.StartsWith("set_autorespond:"))
            {
                var parts = msg.Split(new[] { ':' }, 2);
                if (parts.Length > 1)
                {
                    // Only "true", in any letter case, counts as true; anything else is false.
                    bool boolValue = parts[1].Trim().ToLower() == "true";
                    Singleton<ToolbarServer>.main.SetAutoRespond(boolValue);
                }
            }
            else if (msg.StartsWith("set_autotune:"))
            {
                var parts = msg.Split(new[] { ':' }, 2);
                if (parts.Length > 1)
                {
                    bool boolValue = parts[1].Trim().ToLower() == "true";
                    Singleton<ToolbarServer>.main.SetAutoTune(boolValue);
                }
            }
            else if (msg == "frequencies")
            {
                // The requester is captured so the main thread replies to this client only.
                Echo requester = this;
                EnqueueMainThreadAction(() => Singleton<ToolbarServer>.main.SendFrequencies(requester));
            }
            else if (msg == "datis")
            {
                // Broadcasts DATIS rows to all clients, directly from the socket thread.
                Singleton<ToolbarServer>.main.SendDATIS();
            }
            else if (msg.StartsWith("prompt_reply:"))
            {
                // Needs three parts. "prompt_reply:liveTrafficTime:yes" gives that id and true;
                // any answer other than "yes" counts as no.
                var parts = msg.Split(new[] { ':' }, 3);
                if (parts.Length > 2)
                {
                    var id = parts[1].Trim();
                    bool yes = parts[2].Trim() == "yes";
                    EnqueueMainThreadAction(() => Singleton<ToolbarServer>.main.AnswerAppPrompt(id, yes));
                }
            }
            else if (msg == "quit_to_menu")
            {
                EnqueueMainThreadAction(() => Singleton<ToolbarServer>.main.QuitToMenuFromToolbar());
            }
            else if (msg.StartsWith("start_flight:"))
            {
                var parts = msg.Split(new[] { ':' }, 2);
                if (parts.Length > 1)
                {
                    var mode = parts[1].Trim();
                    EnqueueMainThreadAction(() => Singleton<ToolbarServer>.main.StartFlightFromToolbar(mode));
                }
            }
            else if (msg.StartsWith("play_sample:"))
            {
                var parts = msg.Split(new[] { ':' }, 2);
                if (parts.Length > 1)
                {
                    var which = parts[1].Trim();
                    EnqueueMainThreadAction(() => Singleton<ToolbarServer>.main.PlayVoiceSample(which));
                }
            }
            else if (msg == "ack_error")
            {
                EnqueueMainThreadAction(() => Singleton<ToolbarServer>.main.AcknowledgeAppError());
            }
            else if (msg == "turnaround")
            {
                EnqueueMainThreadAction(() => Singleton<ToolbarServer>.main.StartTurnaround());
            }
            else if (msg == "settings")
            {
                // Only marks settings dirty; the snapshot goes to all clients on the next eligible
                // tick.
                Singleton<ToolbarServer>.main.OnSettingsMutated();
            }
            else if (msg == "ping")
            {
                // App-level heartbeat reply, to the sender only.
                Enqueue(this, "Pong:");
            }
            else if (msg.StartsWith("set_setting:"))
            {
                var parts = msg.Split(new[] { ':' }, 2);
                if (parts.Length > 1)
                {
                    try
                    {
                        // Expected shape: {"key":"voiceVolume","value":0.8}. A payload without
                        // both keys is ignored silently, and a parse error is logged.
                        var parsed = JsonConvert.DeserializeObject<Dictionary<string, object>>(parts[1].Trim());
                        if (parsed != null && parsed.TryGetValue("key", out var keyObj) && parsed.TryGetValue("value", out var valueObj))
                        {
                            // Setters mutate Unity state -> main thread.
                            string key = keyObj?.ToString();
                            EnqueueMainThreadAction(() => Singleton<ToolbarServer>.main.ApplySettingFromToolbar(key, valueObj));
                        }
                    }
                    catch (Exception ex)
                    {
                        EventLogger.Log("[Toolbar] Malformed set_setting payload: " + ex.Message, true);
                    }
                }
            }
        }
    }

    private void StartWebSocketServer(CancellationToken token)
    {
        try
        {
            // Bound to the loopback address only, so only local processes can connect.
            wss = new WebSocketServer(System.Net.IPAddress.Loopback, 41716);
            wss.AddWebSocketService<Echo>("/");

            wss.Start();
            // The running flag follows IsListening, so a start that does not listen leaves the
            // send paths disabled.
            IsToolbarServerRunning = wss.IsListening;
            EventLogger.Log("[Toolbar] WebSocket server started on ws://127.0.0.1:41716/", false);
        }
        catch (Exception e)
        {
            EventLogger.Log("[Toolbar] Failed to start Toolbar WebSocket server: " + e.Message, true);

            // On failure this thread ends after scheduling a retry in 5 seconds.
            RestartServerWithDelay();
            return;
        }

        // The thread stays alive only to stop wss once cancellation is requested.
        while (!token.IsCancellationRequested)
        {
            Thread.Sleep(100);
        }
        if (wss != null)
        {
            wss.Stop();
            wss = null;
        }
    }

    private void RestartServerWithDelay()
    {
        EventLogger.Log("[Toolbar] Restarting WebSocket server in 5 seconds...", false);
        // The continuation runs on a thread-pool thread and restarts only if nothing has set the
        // server running meanwhile.
        Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(_ =>
        {
            if (!IsToolbarServerRunning)
            {
                StartServer();
            }
        });
    }

    private void OnDestroy()
    {
        StopServer();
        serverThread = null;
        EventLogger.Log("[Toolbar] WebSocket server stopped", false);
    }

    void Start()
    {
        // Skips starting when a server is already running.
        if (!IsToolbarServerRunning)
        {
            StartServer();
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // Both handlers are removed again in OnDisable, keeping the pairs balanced across enable
        // cycles.
        commonData.SpeechState.OnSpeechStateChange += SetActionDisableState;
        awaitingFrequencyClear.OnValueChanged += OnAwaitingFrequencyClearChanged;
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        commonData.SpeechState.OnSpeechStateChange -= SetActionDisableState;
        awaitingFrequencyClear.OnValueChanged -= OnAwaitingFrequencyClearChanged;
        // Navigraph handlers are removed only if they were added, and the flag is reset so Update
        // subscribes again after re-enabling.
        if (navigraphSubscribed && Singleton<NavigraphAuthManager>.exists)
        {
            Singleton<NavigraphAuthManager>.main.OnLinked -= OnNavigraphLinkChanged;
            Singleton<NavigraphAuthManager>.main.OnUnlinked -= OnNavigraphLinkChanged;
        }
        navigraphSubscribed = false;
    }
    /// <summary>
    /// Assigned in the inspector and read throughout; most Evaluate methods dereference its members
    /// every frame.
    /// </summary>
    [UnityEngine.SerializeField] CommonData commonData;
    [UnityEngine.SerializeField] BoolEvent onSetAutoRespondToggle;
    [UnityEngine.SerializeField] BoolEvent onSetAutoTuneRadioToggle;
    /// <summary>
    /// True while the player's request waits for the frequency to clear; its changes drive
    /// OnAwaitingFrequencyClearChanged.
    /// </summary>
    [UnityEngine.SerializeField] BoolValue awaitingFrequencyClear;
    /// <summary>
    /// Text of the submitted request, shown on the request and queued rows and replayed by
    /// InitialData.
    /// </summary>
    [UnityEngine.SerializeField] StringValue requestSubmitted;
    [UnityEngine.SerializeField] TransmissionValue transmissionFromValue;
    [UnityEngine.SerializeField] StringValue simbriefDownloadTaskTitle;     // "Creating FlightPlan", etc.
    [UnityEngine.SerializeField] IntValue simbriefDownloadProgress;         // 0-100, or -1
    [UnityEngine.SerializeField] SessionInformationAsset sessionAsset;      // IsLoggedIn gates vfrHasLogon
}
