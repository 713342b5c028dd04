/*
 * Runs the player's own aircraft in the ATC simulation. It copies simulator state from the shared
 * player data into the aircraft's position and data, routes comm1 tuning to a controller, and
 * turns toolbar, event and typed input into transmissions to that controller. Comm2 either starts
 * an ATIS/AWOS broadcast instance or attaches a passive monitor to a controller, and comm1 tuning
 * and the comm2 monitor are reconciled so they never hold the same controller. Queued player
 * submissions wait in a coroutine for the frequency to clear, and a flag blocks a second one until
 * the first is sent or a retune cancels it. Each frame, Update watches ground/air transitions,
 * rechecks out-of-range stations as the aircraft moves, drains the toolbar buffer and, in the
 * editor, runs the debug flight modes that write heading, altitude and position back into the
 * player data.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ControllerVoices;
using AICommunicationSystem;
using SpeechEngine;
using UnityEngine;
using Object = UnityEngine.Object;

public class PlayerAircraft : Aircraft
{
    [Header("Player Aircraft")]
    [SerializeField]
    private StringEvent onTryTuneFrequency;
    [SerializeField]
    private StringEvent onSetRadioTitle1;
    [SerializeField]
    private StringEvent onSetRadioTitle2;
    /// <summary>
    /// Holds the request and response actions. Wherever actions are looked up by name, the response
    /// list is searched whenever it has entries, and the request list only when it is empty.
    /// </summary>
    [SerializeField]
    private PlayerActionStack actionStack;
    /// <summary>
    /// Comm1 state. It holds the tuned controller's comm details, a placeholder for a broadcast or
    /// out-of-range frequency, or null when nothing is tuned or radio 1 is off.
    /// </summary>
    [SerializeField]
    private CommDetailsValue tunedFrequencyValue;
    /// <summary>
    /// Returns the controller serving a comm value for this aircraft, or null when none answers.
    /// Both comm1 tuning and the comm2 monitor use it.
    /// </summary>
    [SerializeField]
    private FrequencyManagement.ReturnControllerByCommEvent onFrequencyRequestByComm;
    [SerializeField]
    private PlayerActionEvent onPlayerActionSubmitted;
    [SerializeField]
    private StringEvent onPlayerTextActionSubmitted;
    [SerializeField]
    private AtisSpeechEngine atisProxyPrefab;
    [SerializeField]
    public VoidEvent onStopAllSpeechAndReset;
    /// <summary>
    /// Set back to false on every retune that stops speech.
    /// </summary>
    [SerializeField] 
    public BoolValue lockSpeechFile;
    /// <summary>
    /// True from the moment a queued submission starts until it is sent or interrupted.
    /// </summary>
    [SerializeField]
    public BoolValue awaitingFrequencyClear;
    /// <summary>
    /// Receives the name of each action queued through SubmitPlayerActionAsync.
    /// </summary>
    [SerializeField]
    private StringValue requestSubmitted;

    /// <summary>
    /// The live comm2 broadcast instance. While it exists, ReconcileCom2MonitorOnTune attaches no
    /// monitor, and it is destroyed before each new comm2 frequency is evaluated.
    /// </summary>
    private AtisSpeechEngine atisProxyInstance;
    private Coroutine playerRequestCoroutine;
    /// <summary>
    /// A one-shot request to announce on the next tune. It is cleared after any announce attempt
    /// and whenever auto respond is off.
    /// </summary>
    private bool announceOnFrequencyChange = false;
    /// <summary>
    /// Stops a second AnnounceSelfAsync from starting while one is still waiting for the radio.
    /// </summary>
    private bool announceSelfRunning = false;
    /// <summary>
    /// Blocks SubmitPlayerAction while a queued submission is pending. SubmitPlayerActionAsync and
    /// StopSubmitPlayerActionAsync both reset it.
    /// </summary>
    private bool isPlayerActionSubmitted = false;
    /// <summary>
    /// The last non-empty request list seen by RefreshRequestActions, kept as a copy.
    /// </summary>
    private List<PlayerAction> cachedActions = new List<PlayerAction>();

    /// <summary>
    /// Seconds between transition level lookups.
    /// </summary>
    private const float cachedTransLevelDutyCycle = 30f;
    /// <summary>
    /// Transition level in feet. The lookup only runs once 30 seconds have passed since Start, so
    /// this default of 18000 applies for the first 30 seconds.
    /// </summary>
    private int cachedTransitionLevel = 18000;
    private float cachedTransLevelStartTime;

    // Which action has been submitted from the toolbar but not yet submitted to the controller.
    private string playerActionToolbarBuffer = string.Empty;

    // Dynamic copilot character state. The character is resolved for the current airline, registration and
    // gender filter, and the reservation is held until it is released.
    private ControllerCharacter dynamicCopilotCharacter;
    /// <summary>
    /// -1 while no dynamic copilot voice is resolved.
    /// </summary>
    private int dynamicCopilotLocalIndex = -1;
    /// <summary>
    /// True only when a registry reservation was taken. The fixed fallback character is never
    /// reserved, so it is never released.
    /// </summary>
    private bool dynamicCopilotReserved;
    /// <summary>
    /// Together with the two fields below, this is the key the current copilot voice was resolved
    /// for. A change in any of the three triggers a new resolution.
    /// </summary>
    private string dynamicCopilotResolvedAirline;
    private string dynamicCopilotResolvedTail;
    private VoiceGender dynamicCopilotResolvedGender;

    /// <summary>
    /// The controller passively monitored on comm2. ClearCom2Monitor is the only place that
    /// detaches it cleanly.
    /// </summary>
    private ControllerAI monitoredControllerAI;
    /// <summary>
    /// The single running comm2 resolve retry, or null. HandleNonAtisComm2 stops it before it
    /// starts another.
    /// </summary>
    private Coroutine comm2ResolveRetry;
    /// <summary>
    /// Used with the two fields below to spot ground/air transitions and throttle the action
    /// refresh they cause.
    /// </summary>
    private bool lastOnGroundState = true;
    private bool onGroundStateInitialized = false;
    private float lastGroundEdgeRefreshTime = -999f;
    private bool groundEdgeRefreshPending = false;
    /// <summary>
    /// Set when the comm1 frequency exists somewhere but no station on it answers. While it is set,
    /// Update retunes as the aircraft moves.
    /// </summary>
    private bool tunedFrequencyOutOfRange = false;
    private float lastOutOfRangeRecheckTime = -999f;
    private WorldCoordinate lastOutOfRangeRecheckCoord;
    /// <summary>
    /// Update rechecks at most every 5 seconds, and only after the aircraft has moved at least 1
    /// unit of the distance helper since the last recheck.
    /// </summary>
    private const float outOfRangeRecheckSeconds = 5f;
    private const float outOfRangeRecheckMoveNm = 1f;
    /// <summary>
    /// The last frequency confirmed to exist. Retuning to it skips the existence search.
    /// </summary>
    private string knownValidFrequency = string.Empty;
    private bool logReplayInitialized = false;

    // Debug flight heading compliance state.
    private int pendingAtcHeading = -1;
    /// <summary>
    /// Time the pending heading was first seen, or -1 when no change is waiting.
    /// </summary>
    private float pendingAtcHeadingSince = -1f;
    private int adoptedAtcHeading = -1;

    // Log replay overshoot tracking.
    private int replayClosestTrackedIdx = -1;
    /// <summary>
    /// Closest distance reached so far to the point being tracked. float.MaxValue means nothing is
    /// measured yet.
    /// </summary>
    private float replayClosestApproachNm = float.MaxValue;

    /// <summary>
    /// Each read may trigger a lookup of the closest airport, through
    /// CacheAndReturnTransitionLevel.
    /// </summary>
    private int CachedTransitionLevel => CacheAndReturnTransitionLevel();
    public override WorldPosition WorldPosition
    {
        get
        {
            // The position is rebuilt from player data on every read, so any value the base class
            // stored is overwritten.
            base.WorldPosition.worldCoord = commonData.PlayerData.PlayerWorldCoord;
            return base.WorldPosition;
        }
    }
    public override AircraftData AircraftData
    {
        // Every read copies the current simulator values into the base data before returning it.
        // Callers always see live state, and each read also runs the transition level check.
        get
        {
            base.AircraftData.SetHeadingMagnetic(commonData.PlayerData.magneticHeading);
            base.AircraftData.SetHeadingTrue(commonData.PlayerData.trueHeading);
            base.AircraftData.SetIsOnGround(commonData.PlayerData.isOnGround);
            base.AircraftData.SetTransponderValue(commonData.PlayerData.transponderValue);
            // Above the transition level the pressure altitude is reported, otherwise the altitude.
            base.AircraftData.SetAltitude(this.CachedTransitionLevel < (int) commonData.PlayerData.altitude ? commonData.PlayerData.pressureAltitude : commonData.PlayerData.altitude);
            base.AircraftData.SetAirSpeedKnots(commonData.PlayerData.airspeedKnots);
            base.AircraftData.SetGroundSpeedKnots(commonData.PlayerData.groundVelocity);
            return base.AircraftData;
        }
    }

    /// <summary>
    /// With the dynamic copilot setting on, the voice matched to the flight is used. Otherwise the
    /// fixed auto-respond character is used, and its local voice index is applied before it is
    /// returned.
    /// </summary>
    public override ControllerCharacter ReturnCharacter()
    {
        if (commonData.DynamicCopilotVoiceSetting != null && commonData.DynamicCopilotVoiceSetting.Value)
            return ReturnDynamicCopilotCharacter();

        ControllerCharacter character = commonData.AutoRespondCharacterSet.CurrentAutoRespondCharacter;
        SetCharacterLocalIndex(character.LocalVoiceIndex);
        return commonData.AutoRespondCharacterSet.CurrentAutoRespondCharacter;
    }
    public override void SetControllerAI(ControllerAI controllerAI)
    {
        base.SetControllerAI(controllerAI);
        RefreshRequestActions(controllerAI);
    }

    // ---------------------------------------------------------------
    // DYNAMIC COPILOT
    //
    // When the copilot voice setting is dynamic the player holds a voice matched to the flight. The character is
    // re-resolved whenever the airline, registration or gender filter changes, and the reservation is held
    // until it is released.

    private ControllerCharacter ReturnDynamicCopilotCharacter()
    {
        // The airline is null without a flight plan. That counts as a change when compared with a
        // stored non-null airline.
        string airlineIcao = FlightPlan != null ? FlightPlan.planAirlineIcao : null;
        string tailNumber = AircraftData.TailNumber;
        VoiceGender genderFilter = ReturnDynamicCopilotGender();
        // Example: switching the gender setting from Unspecified to a specific gender forces a
        // release and a fresh assignment, even when the airline and registration are unchanged.
        if (dynamicCopilotCharacter == null || airlineIcao != dynamicCopilotResolvedAirline
            || tailNumber != dynamicCopilotResolvedTail || genderFilter != dynamicCopilotResolvedGender)
        {
            // Release comes before assign, so the previous reservation is returned to the registry
            // before a new one is taken.
            ReleaseDynamicCopilotVoice();
            AssignDynamicCopilotVoice(airlineIcao, tailNumber, genderFilter);
        }

        // The local index is applied on every call, not only when the voice changes.
        SetCharacterLocalIndex(dynamicCopilotLocalIndex);
        return dynamicCopilotCharacter;
    }

    /// <summary>
    /// Casts the stored setting value straight to VoiceGender. A missing setting means no gender
    /// filter.
    /// </summary>
    private VoiceGender ReturnDynamicCopilotGender()
    {
        if (commonData.DynamicCopilotGenderSetting == null)
            return VoiceGender.Unspecified;

        return (VoiceGender) commonData.DynamicCopilotGenderSetting.Value;
    }

    // The registration's dedicated voice, else the airline's voice, else the airline's default voice set.
    // With no airline and no registration match the copilot voice keeps the fixed auto-respond character.
    private void AssignDynamicCopilotVoice(string airlineIcao, string tailNumber, VoiceGender genderFilter)
    {
        ControllerCharacter character = DynamicVoiceSelector.ReturnDynamicCharacter(commonData, airlineIcao, tailNumber,
            out int localIndex, out DynamicVoiceSource source, genderFilter, true);

        // With no match, the fixed auto-respond character is used and nothing is reserved, so
        // dynamicCopilotReserved stays false.
        if (source == DynamicVoiceSource.None)
        {
            character = commonData.AutoRespondCharacterSet.CurrentAutoRespondCharacter;
            localIndex = character.LocalVoiceIndex;
            EventLogger.Log($"[DynamicCopilot] No airline ('{airlineIcao}') or registration ('{tailNumber}') match - using fixed copilot voice '{character.name}'", true);
        }
        else
        {
            VoiceReservationRegistry.Reserve(character);
            dynamicCopilotReserved = true;

            // Any source other than registration or airline is reported as the airline's default
            // voice set.
            string sourceDescription = source switch
            {
                DynamicVoiceSource.Registration => $"registration '{tailNumber}'",
                DynamicVoiceSource.Airline => $"airline '{airlineIcao}'",
                _ => $"airline '{airlineIcao}' (default voice set)"
            };

            // Example: a Female filter that finds only male voices logs ", requested Female but
            // none available - using Male".
            string genderDescription = genderFilter == VoiceGender.Unspecified ? string.Empty
                : character.Gender == genderFilter ? $", gender {genderFilter}"
                : $", requested {genderFilter} but none available - using {character.Gender}";

            EventLogger.Log($"[DynamicCopilot] Selected copilot voice '{character.name}' based on {sourceDescription}{genderDescription}", true);
        }

        // The resolution key is stored in the fallback case too, so the fixed voice is kept until
        // the airline, registration or gender filter changes.
        dynamicCopilotCharacter = character;
        dynamicCopilotLocalIndex = localIndex;
        dynamicCopilotResolvedAirline = airlineIcao;
        dynamicCopilotResolvedTail = tailNumber;
        dynamicCopilotResolvedGender = genderFilter;
    }

    // Resolves the copilot voice ahead of time so the first transmission already has a voice to use.
    public void PrepareDynamicCopilotVoice()
    {
        // Unlike ReturnDynamicCopilotCharacter, this always releases and reassigns, even when the
        // key is unchanged.
        if (commonData.DynamicCopilotVoiceSetting == null || !commonData.DynamicCopilotVoiceSetting.Value)
            return;

        string airlineIcao = FlightPlan != null ? FlightPlan.planAirlineIcao : null;
        string tailNumber = AircraftData.TailNumber;
        ReleaseDynamicCopilotVoice();
        AssignDynamicCopilotVoice(airlineIcao, tailNumber, ReturnDynamicCopilotGender());
    }

    // Gives the reserved voice back to the pool.
    public void ReleaseDynamicCopilotVoice()
    {
        // Only a reserved voice is handed back. The state is reset either way, so the next request
        // resolves from scratch.
        if (dynamicCopilotReserved && dynamicCopilotCharacter != null)
            VoiceReservationRegistry.Release(dynamicCopilotCharacter);

        dynamicCopilotReserved = false;
        dynamicCopilotCharacter = null;
        dynamicCopilotLocalIndex = -1;
        dynamicCopilotResolvedAirline = null;
        dynamicCopilotResolvedTail = null;
        dynamicCopilotResolvedGender = VoiceGender.Unspecified;
    }

    /// <summary>
    /// The request list is cleared first. A controller that returns null or an empty list therefore
    /// leaves the player with no request actions.
    /// </summary>
    public void RefreshRequestActions(ControllerAI controllerAI)
    {
        actionStack.ClearRequestActions();
        List<PlayerAction> requestActions = controllerAI.ReturnPlayerRequestFromTasks(this);
        if (requestActions == null || requestActions.Count == 0)
            return;

        // When the new list matches the cached one, ignoring order, the cache is kept and the
        // actions are re-added after the clear above.
        bool actionListsEqual = ObjectUtilities.ListsAreEqualIgnoreOrder(cachedActions, requestActions);
        // The cache is replaced only when the contents differ. The new list is still added to the
        // stack in both cases.
        if (!actionListsEqual)
            cachedActions = requestActions.ToList();

        actionStack.AddRequestActions(requestActions);
    }

    public void SetAnnounceOnFrequencyChange(bool state)
    {
        announceOnFrequencyChange = state;
    }
    /// <summary>
    /// Tunes comm1 to a comm value. It resolves the value to a controller, a broadcast placeholder,
    /// an out-of-range placeholder or nothing, and updates the title, actions and comm2 monitor to
    /// match. Update also calls it with the current comm1 value to recheck out-of-range stations.
    /// </summary>
    public void TryTuneFrequency(string commValue)
    {
        if (string.IsNullOrWhiteSpace(commValue))
            return;

        // This runs before the controller lookup, so flight service state is compared while
        // TunedControllerAI still refers to the station being left.
        TerminateFlightServiceOnTuneAway(commValue);

        // Leaving a unicom frequency clears its info box and unicom menu state. The check compares
        // the trimmed value with the controller's own comm value.
        if(TunedControllerAI != null
           && TunedControllerAI.IsUnicom
           && StringUtilities.TrimFrequency(commValue) != TunedControllerAI.CommDetails.commValue)
        {
            TunedControllerAI.OnUpdateInfoBoxItems.Invoke(new InfoBoxItemData{clearItems = true});
            AircraftStateFlags.unicomNoAtcReminderShown = false;
            AircraftStateFlags.showUnicomDepartSubMenu = false;
            AircraftStateFlags.showUnicomTaxiSubMenu = false;
            AircraftStateFlags.unicomPatternSubMenuCall = -1;
        }
        
        // With cockpit radio controls enabled and radio 1 switched off, annunciate radio 1 off and return.
        if (commonData.CockpitRadioControls.Value && !commonData.PlayerData.comm1On)
        {
            // The previous controller stays in TunedControllerAI here. Only the displayed comm
            // state and the actions are cleared.
            tunedFrequencyOutOfRange = false;
            tunedFrequencyValue.SetValue(null);
            onSetRadioTitle1.Invoke(Constants.radio1Off);
            actionStack.ClearRequestActions();
            actionStack.ClearResponseActions();
            return;
        }

        ControllerAI controllerAI = onFrequencyRequestByComm.Invoke(this, commValue);
        if (controllerAI == null)
        {
            // Distinguish "nothing is here" from "station exists but is out of range".
            if (tunedFrequencyOutOfRange
                && TunedControllerAI == null
                && tunedFrequencyValue.Value != null
                && tunedFrequencyValue.Value.commValue == FrequencyChannel.NormalizeTruncatedName(StringUtilities.TrimFrequency(commValue)))
                return;  // already tuned this out-of-range station, keep it

            // Nothing answers on this frequency, so the current controller is dropped and this
            // aircraft is unregistered from it.
            actionStack.ClearRequestActions();
            actionStack.ClearResponseActions();
            if (TunedControllerAI)
            {
                TunedControllerAI.UnregisterAircraft(this);
            }
            TunedControllerAI = null;
            // Passing null means no controller can match the monitor. With no monitor and no ATIS,
            // comm2 monitoring is attached again.
            ReconcileCom2MonitorOnTune(null);

            string trimmedValue = StringUtilities.TrimFrequency(commValue);
            // Broadcast frequencies get a placeholder showing their display name. They are not
            // flagged out of range, so Update never rechecks them.
            if (FrequencyManagement.BroadcastFrequencies.TryGetDisplayName(trimmedValue, out string broadcastName))
            {
                onStopAllSpeechAndReset.Invoke();
                commonData.SpeechTranscription.ClearTranscription();
                lockSpeechFile.SetValue(false);

                CommDetails placeholder = new CommDetails(trimmedValue)
                {
                    frequency = Frequency.None,
                    commName = broadcastName,
                    commNameTitle = broadcastName
                };

                tunedFrequencyOutOfRange = false;
                tunedFrequencyValue.SetValue(placeholder);
                SetCom1StationTitle(placeholder.commNameTitle);
                return;
            }

            // The frequency exists somewhere but no station answered. It is flagged out of range,
            // and the position is stored so Update retunes after the aircraft moves.
            if (trimmedValue == knownValidFrequency || FrequencyManagement.FrequencyExistence.ExistsAnywhere(trimmedValue, commonData, WorldPosition.worldCoord))
            {
                knownValidFrequency = trimmedValue;
                tunedFrequencyOutOfRange = true;
                lastOutOfRangeRecheckCoord = WorldPosition.worldCoord;

                CommDetails outOfRangeDetails = new CommDetails(trimmedValue)
                {
                    frequency = Frequency.None,
                    commName = trimmedValue,
                    commNameTitle = trimmedValue
                };

                tunedFrequencyValue.SetValue(outOfRangeDetails);
                SetCom1StationTitle(trimmedValue);
                return;
            }

            // The frequency does not exist anywhere.
            tunedFrequencyOutOfRange = false;
            tunedFrequencyValue.SetValue(null);
            SetCom1StationTitle(Constants.nothingTuned);
            return;
        }

        // A controller answered. Speech and transcription are reset, and comm1 shows the
        // controller's details and title.
        tunedFrequencyOutOfRange = false;
        onStopAllSpeechAndReset.Invoke();
        commonData.SpeechTranscription.ClearTranscription();
        lockSpeechFile.SetValue(false);
        tunedFrequencyValue.SetValue(controllerAI.CommDetails);
        SetCom1StationTitle(controllerAI.CommDetails.commNameTitle);
        // The queued submission reads TunedControllerAI only after waiting, so without this stop
        // it would send the old action to the newly tuned controller.
        StopSubmitPlayerActionAsync();
        // SetControllerAI also refreshes the request actions for the new controller.
        SetControllerAI(controllerAI);
        // Runs after SetControllerAI, so a comm2 monitor on this same controller is dropped.
        ReconcileCom2MonitorOnTune(controllerAI);
        ReconcileFlightServiceOnTune(controllerAI);

        // With auto respond off, a pending announce request is discarded rather than kept for a
        // later tune.
        if(!commonData.AutoRespond.Value)
        {
            announceOnFrequencyChange = false;
            return;
        }
        if (!announceOnFrequencyChange)
            return;

        if (announceSelfRunning)
            return;

        // AnnounceSelfAsync clears announceOnFrequencyChange on every exit path.
        StartCoroutine(AnnounceSelfAsync());
    }

    private void SetCom1StationTitle(string title)
    {
        // With cockpit radio controls on and radio 1 not receiving, the off label replaces the
        // station name.
        bool comm1Off = commonData.CockpitRadioControls.Value && !commonData.PlayerData.comm1Receive;
        onSetRadioTitle1.Invoke(comm1Off ? Constants.radio1Off : title);
    }

    // Tuning away from the current frequency closes the flight service sub menus. A requested but not yet
    // active flight service is reset; if it was awaiting a squawk, the conspicuity code is assigned back.
    private void TerminateFlightServiceOnTuneAway(string newCommValue)
    {
        AircraftStateFlags flags = AircraftStateFlags;
        // Retuning the same station leaves all flight service state untouched.
        if (TunedControllerAI != null && StringUtilities.TrimFrequency(newCommValue) == TunedControllerAI.CommDetails.commValue)
            return;

        flags.showFlightServiceSubMenu = false;
        flags.showChangingFrequencySubMenu = false;
        flags.showAltitudeChangeSubMenu = false;
        flags.usArrivalAwaitingSquawk = false;

        // Only a requested service that is not yet active is reset. An active service is handled
        // later by ReconcileFlightServiceOnTune.
        if (flags.flightServiceType != global::AircraftStateFlags.FlightServiceType.None) return;
        if (flags.requestedFlightServiceType == global::AircraftStateFlags.FlightServiceType.None) return;

        if (flags.vfrServiceAwaitingSquawk)
        {
            // The conspicuity code comes from the current controller's VFR region, or from the US
            // region when no controller is tuned.
            AICommunicationSystem.ControllerAI.AIRegion fssRegion = TunedControllerAI != null
                ? TunedControllerAI.VFRAIRegion : AICommunicationSystem.ControllerAI.AIRegion.US;
            flags.assignedSquawk = FrequencyManagement.FlightServiceSquawkPool.GetConspicuityCode(fssRegion);
        }
        flags.ResetFlightServiceState(false);
    }

    // Called on every tune while a flight service is active: re-announces on the served station, refreshes on
    // the handoff frequency, and on another flight service frequency clears the requested service.
    private void ReconcileFlightServiceOnTune(AICommunicationSystem.ControllerAI controllerAI)
    {
        AircraftStateFlags flags = AircraftStateFlags;

        // Only called after a controller was found, so controllerAI is not null here.
        if (flags.flightServiceType == global::AircraftStateFlags.FlightServiceType.None) return;

        // Back on the served station: the player's actions return.
        if (controllerAI.CommDetails.commValue == flags.flightServiceCommValue)
        {
            controllerAI.AnnounceAircraft(this);
            RefreshRequestActions(controllerAI);
            return;
        }

        // On the handoff frequency: refresh only.
        if (controllerAI.CommDetails.commValue == flags.vfrFfHandoffToCommValue)
        {
            RefreshRequestActions(controllerAI);
            return;
        }

        // Any station that is neither the served station, the handoff frequency nor a flight
        // service frequency leaves the service state as it is.
        bool isUsFlightServiceFrequency = AICommunicationSystem.VFR.VFR_FlightServiceListener.IsFlightServiceFrequency(controllerAI);
        if (!isUsFlightServiceFrequency)
            return;

        // On a different flight service position.
        flags.requestedFlightServiceType = global::AircraftStateFlags.FlightServiceType.None;
        flags.vfrServiceAwaitingSquawk = false;
        RefreshRequestActions(controllerAI);
    }

    /// <summary>
    /// Get the transition level, polling it from the closest airport at a set interval.
    /// </summary>
    private int CacheAndReturnTransitionLevel()
    {
        // Looks up again when the cached value is older than 30 seconds, or when the cache holds
        // -1. Example: with a lookup at t=40, reads at t=50 and t=70 return the cache, and a read
        // at t=71 looks up again.
        if (Time.time - cachedTransLevelStartTime > cachedTransLevelDutyCycle || cachedTransitionLevel == -1)
        {
            cachedTransLevelStartTime = Time.time;
            Airport closestAirport = ReturnClosestAirport();
            if(closestAirport == null)
            {
                cachedTransitionLevel = 18000;
                // With no closest airport, this call returns -1 and the cache holds 18000 for the
                // next 30 seconds. During this one read, any altitude above -1 reports pressure
                // altitude.
                return -1;
            }

            cachedTransitionLevel = closestAirport.transitionLevel; 
        }

        return cachedTransitionLevel;
    }
    private IEnumerator AnnounceSelfAsync()
    {
        // Every exit path below clears both announceSelfRunning and announceOnFrequencyChange.
        announceSelfRunning = true;
        if (TunedControllerAI == null)
        {
            announceSelfRunning = false;
            announceOnFrequencyChange = false;
            yield break;
        }
        // A null announce action means the controller has nothing for this aircraft to announce.
        PlayerAction announceAction = TunedControllerAI.TryReturnAnnounceAction(this);
        if (announceAction == null)
        {
            announceSelfRunning = false;
            announceOnFrequencyChange = false;
            yield break;
        }
        // When the radio is already free, a 1 second pause comes first. When it is busy, the loop
        // below waits until it frees.
        if (TunedControllerAI.RadioCommsReady)
            yield return new WaitForSeconds(1f);

        // Wait until free.        
        while (TunedControllerAI != null && !TunedControllerAI.RadioCommsReady)
            yield return null;

        // The player may have tuned away to nothing while waiting.
        if (TunedControllerAI == null)
        {
            announceSelfRunning = false;
            announceOnFrequencyChange = false;
            yield break;
        }
        

        // Checked after the wait, since the aircraft may have been announced in the meantime.
        if (TunedControllerAI.ReturnAircraftAnnounced(this))
        {
            announceSelfRunning = false;
            announceOnFrequencyChange = false;
            yield break;
        }

        TextSpeakPhrase phrase = announceAction.transmission.ReturnRandomPhrase();

        // Sends the controller a phrase picked at random from the announce action's transmission.
        GenericPlayerAutoScript genericPlayerAuto = new GenericPlayerAutoScript(this, TunedControllerAI, false, phrase);
        TunedControllerAI.SubmitGenericCommunication(this, genericPlayerAuto);

        announceOnFrequencyChange = false;
        announceSelfRunning = false;
    }

    // Called when radio 1 receive changes in the simulator. The aircraft stays tuned to its controller either way.
    public void OnComm1ReceiveChanged()
    {
        if (!commonData.CockpitRadioControls.Value)
            return; // feature disabled, ignore simulator changes

        if (!commonData.PlayerData.comm1On)
            return; // radio 1 itself is off, TryTuneFrequency handles the visual state

        // Receive off shows the off label but keeps the tuned controller. The actions are
        // resynchronised with the stack in both branches.
        if (!commonData.PlayerData.comm1Receive)
        {
            onSetRadioTitle1.Invoke(Constants.radio1Off);
            actionStack.ResyncAllActions();
            return;
        }

        CommDetails tuned = tunedFrequencyValue.Value;
        // Receive back on shows the tuned title again, or the nothing-tuned label.
        onSetRadioTitle1.Invoke(tuned != null ? tuned.commNameTitle : Constants.nothingTuned);
        actionStack.ResyncAllActions();
    }

    /// <summary>
    /// Refresh the radio titles from the current state.
    /// </summary>
    public void RefreshRadioTitles()
    {
        // The comm1 title is rewritten only when the radio is not silenced and something is tuned.
        // Otherwise the title is left as it is.
        if (!(commonData.CockpitRadioControls.Value && (!commonData.PlayerData.comm1On || !commonData.PlayerData.comm1Receive))
            && tunedFrequencyValue.Value != null)
            onSetRadioTitle1.Invoke(tunedFrequencyValue.Value.commNameTitle);

        // The comm2 title is refreshed only for a monitor. An ATIS title is left to
        // SetRadioTitle2Async.
        if (monitoredControllerAI != null && monitoredControllerAI.CommDetails != null)
            onSetRadioTitle2.Invoke(monitoredControllerAI.CommDetails.commNameTitle + " [Monitor Only]");
    }

    // Called when the player changes the comm2 frequency. An ATIS or AWOS at the departure or destination
    // airport (or otherwise the nearest one) is generated; any other frequency is monitored.
    public void OnComm2FrequencyChanged(string commValue)
    {
        // Power gate: when cockpit radio controls are enabled and radio 2 is off or not receiving,
        // skip ATIS and just display "Off".
        if (commonData.CockpitRadioControls.Value)
        {
            if (!commonData.PlayerData.comm2On || !commonData.PlayerData.comm2Receive)
            {
                onSetRadioTitle2.Invoke(Constants.radio2Off);
                return;
            }
        }

        // Any previous ATIS should stop before we evaluate the new frequency.
        if (atisProxyInstance)
        {
            // Any previous broadcast is stopped and destroyed, and its title blanked, so at most
            // one ATIS instance exists.
            atisProxyInstance.StopAtis();
            Object.Destroy(atisProxyInstance.gameObject);
            onSetRadioTitle2.Invoke(string.Empty);
        }

        // Find flight plan airports that use this frequency as ATIS or AWOS within 250 miles.
        string[] icaos =
        {
            FlightPlan != null ? FlightPlan.planDepartureIcao : null,
            FlightPlan != null ? FlightPlan.planDestinationIcao : null
        };

        // Index 0 checks the departure airport and index 1 the destination. A missing ICAO code or
        // an unknown airport is skipped.
        Dictionary<string, Airport> atcs = commonData.AirportData.AirportsByIcao;
        bool[] hasAtisOnFrequency = new bool[2];
        for (int i = 0; i < 2; i++)
        {
            if (icaos[i] == null || !atcs.ContainsKey(icaos[i]))
                continue;

            Airport icaoAirport = atcs[icaos[i]];
            Frequency freq = icaoAirport.ReturnFrequencyByComm(commValue);
            if (freq != Frequency.ATIS && freq != Frequency.AWOS)
                continue;

            float distance = TransformUtilities.WorldCoordDistanceMilesFloat(
                icaoAirport.WorldCoord,
                WorldPosition.worldCoord
            );
            // Airports farther than 250 miles do not count as using the frequency.
            if (distance > 250f)
                continue;

            hasAtisOnFrequency[i] = true;
        }

        bool bothAirportsHaveAtisOnFrequency = hasAtisOnFrequency[0] && hasAtisOnFrequency[1];

        Airport targetAirport;
        string atisIcao;
        // Example: when departure and destination share one ATIS frequency, the nearest airport
        // decides. If the nearest airport does not use it as ATIS or AWOS, comm2 falls back to
        // monitoring.
        if (bothAirportsHaveAtisOnFrequency)
        {
            Airport nearestAirport = ReturnClosestAirport();
            if (nearestAirport == null)
            {
                HandleNonAtisComm2(commValue);
                return;
            }

            switch (nearestAirport.ReturnFrequencyByComm(commValue))
            {
                case Frequency.ATIS:
                case Frequency.AWOS:
                    targetAirport = nearestAirport;
                    atisIcao = nearestAirport.icaoId;
                    break;

                default:
                    HandleNonAtisComm2(commValue);
                    return;
            }
        }
        else if (hasAtisOnFrequency[0])
        {
            targetAirport = atcs[icaos[0]];
            atisIcao = icaos[0];
        }
        else if (hasAtisOnFrequency[1])
        {
            targetAirport = atcs[icaos[1]];
            atisIcao = icaos[1];
        }
        else
        {
            // Neither flight plan airport matches, so every airport is searched. Finding none
            // makes comm2 a monitor.
            targetAirport = FindNearestAtisAirport(commValue);
            if (targetAirport == null)
            {
                HandleNonAtisComm2(commValue);
                return;
            }

            atisIcao = targetAirport.icaoId;
        }

        // A broadcast and a monitor are kept exclusive, so any monitor is dropped before the ATIS
        // starts.
        ClearCom2Monitor();

        // Airports that are neither the player's nor loaded get their VFR data prepared before the
        // broadcast is generated.
        if (!targetAirport.isPlayerAirport && targetAirport.airportInstance == null)
            AirportLoader.Main?.EnsureVfrDataReady(targetAirport);

        atisProxyInstance = Object.Instantiate(atisProxyPrefab);
        WorldCoordinate worldCoord = targetAirport.WorldCoord;
        TransmissionValue.TransmissionType broadcastType =
            AtisSpeechEngine.ResolveBroadcastType(targetAirport.ReturnCommDetailsByComm(commValue));
        string broadcastLabel = broadcastType.ToString().ToUpperInvariant();
        // ATIS broadcasts are labelled with the ICAO code, and other types with the airport name.
        // Example: a name "NORTH FIELD" becomes "North Field".
        string stationLabel = broadcastType != TransmissionValue.TransmissionType.Atis
                              && !string.IsNullOrEmpty(targetAirport.name)
            ? StringUtilities.CapitalizeFirstLetterInAllWords(targetAirport.name.ToLower())
            : atisIcao;

        // The title reads "Generating" until the broadcast plays, then SetRadioTitle2Async
        // replaces it.
        onSetRadioTitle2.Invoke($"(Generating {stationLabel} {broadcastLabel})");
        atisProxyInstance.GenerateAtis(targetAirport.icaoId, worldCoord, commonData, true, broadcastType);
        StartCoroutine(SetRadioTitle2Async(stationLabel, broadcastLabel));
    }

    /// <summary>
    /// The player's speed comes from player data, so a requested speed has no effect.
    /// </summary>
    public override void SetDesiredSpeed(float speed)
    {

    }
    public override float ReturnSpeedMetersPerSecond()
    {
        // Knots to metres per second. Example: 120 kt × 0.5144444 ≈ 61.7 m/s.
        return AircraftData.GroundSpeedKnots * 0.5144444f;
    }
    /// <summary>
    /// The base and minimum speeds both equal the current ground speed.
    /// </summary>
    public override float ReturnBaseSpeedMetersPerSecond()
    {
        return ReturnSpeedMetersPerSecond();
    }

    public override float ReturnMinSpeedMetersPerSecond()
    {
        return ReturnSpeedMetersPerSecond();
    }

    /// <summary>
    /// Finds the nearest airport using the given ATIS or AWOS frequency. Non player airports must be within 250 miles.
    /// </summary>
    private Airport FindNearestAtisAirport(string commValue)
    {
        Airport bestAirport = null;
        float bestDistance = float.MaxValue;
        WorldCoordinate playerCoord = WorldPosition.worldCoord;

        foreach (Airport airport in commonData.AirportData.Airports)
        {
            if (airport == null)
                continue;

            Frequency frequency = airport.ReturnFrequencyByComm(commValue);
            if (frequency != Frequency.ATIS && frequency != Frequency.AWOS)
                continue;

            float distance = TransformUtilities.WorldCoordDistanceMilesFloat(airport.WorldCoord, playerCoord);
            bool isExcludedNonPlayerAirport = !airport.isPlayerAirport && distance > 250f;
            if (isExcludedNonPlayerAirport)
                continue;

            // The comparison is strict, so on equal distances the first airport found is kept.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                bestAirport = airport;
            }
        }

        return bestAirport;
    }

    /// <summary>
    /// Handles a comm2 frequency with no ATIS station: attaches a monitor and shows the station name, or the
    /// raw frequency while no station can be resolved.
    /// </summary>
    private void HandleNonAtisComm2(string commValue)
    {
        TryAttachCom2Monitor(commValue);

        bool tunedToCommValue = monitoredControllerAI != null && monitoredControllerAI.CommDetails != null;
        string stationLabel = tunedToCommValue
            ? monitoredControllerAI.CommDetails.commNameTitle
            : ResolveComm2StationLabel(commValue);

        // With no station resolved, a broadcast frequency shows its display name.
        string trimmedCommValue = StringUtilities.TrimFrequency(commValue);
        // The broadcast display name replaces the label only when the label is still the raw
        // frequency.
        if (stationLabel == commValue && FrequencyManagement.BroadcastFrequencies.TryGetDisplayName(trimmedCommValue, out string broadcastName))
            stationLabel = broadcastName;

        // Any label that differs from the raw frequency gets the monitor suffix, including a
        // broadcast display name.
        bool monitoring = !string.IsNullOrEmpty(stationLabel) && stationLabel != commValue;
        onSetRadioTitle2.Invoke(monitoring ? $"{stationLabel} [Monitor Only]" : stationLabel);

        // An unresolved station is retried later, in case the aircraft comes within range.
        bool unresolved = !string.IsNullOrEmpty(commValue) && stationLabel == commValue;
        // Only one retry runs at a time. Any earlier one is stopped before a new one may start.
        if (comm2ResolveRetry != null)
        {
            StopCoroutine(comm2ResolveRetry);
            comm2ResolveRetry = null;
        }
        if (unresolved)
            comm2ResolveRetry = StartCoroutine(RetryComm2ResolveAsync(commValue));
    }

    /// <summary>
    /// Re-resolves comm2 periodically while its station is unresolved, and re-runs the frequency change once
    /// the station becomes nameable.
    /// </summary>
    private IEnumerator RetryComm2ResolveAsync(string commValue)
    {
        WaitForSeconds wait = new WaitForSeconds(5f);
        while (true)
        {
            yield return wait;

            // Moved on to another frequency - done. While the radio is silenced, keep waiting.
            if (commonData.PlayerData.comm2Value != commValue)
                yield break;
            if (commonData.CockpitRadioControls.Value && (!commonData.PlayerData.comm2On || !commonData.PlayerData.comm2Receive))
                continue;

            if (ResolveComm2StationLabel(commValue) != commValue)
                break;
        }

        // Cleared before the re-run, because the re-run may start a new retry and store it here.
        comm2ResolveRetry = null;
        OnComm2FrequencyChanged(commValue);
    }

    /// <summary>
    /// Attaches a passive monitor to the controller serving the given comm2 frequency. Any existing monitor is
    /// dropped first.
    /// </summary>
    private void TryAttachCom2Monitor(string commValue)
    {
        // The old monitor is always dropped, even when the new frequency attaches nothing.
        ClearCom2Monitor();
        if (string.IsNullOrEmpty(commValue))
            return;

        ControllerAI controllerAI = onFrequencyRequestByComm.Invoke(this, commValue);
        if (controllerAI == null)
            return;

        // ATIS/AWOS stations are one-way broadcasts.
        if (controllerAI.CommDetails != null
            && (controllerAI.CommDetails.frequency == Frequency.ATIS || controllerAI.CommDetails.frequency == Frequency.AWOS))
            return;

        // Already tuned on comm1; the two are kept mutually exclusive.
        if (controllerAI == TunedControllerAI)
            return;

        // Subscribing to despawn lets the reference be dropped when the controller disappears.
        // ClearCom2Monitor unsubscribes again.
        monitoredControllerAI = controllerAI;
        controllerAI.OnControllerDespawned += OnMonitoredControllerDespawned;
        controllerAI.SetPlayerMonitoring(true);
    }

    /// <summary>
    /// Detaches the passive monitor.
    /// </summary>
    private void ClearCom2Monitor()
    {
        // Unsubscribes and stops monitoring before dropping the reference. Comm2 speech is stopped
        // even when no monitor was attached.
        if (monitoredControllerAI != null)
        {
            monitoredControllerAI.OnControllerDespawned -= OnMonitoredControllerDespawned;
            monitoredControllerAI.SetPlayerMonitoring(false);
        }
        monitoredControllerAI = null;

        // Stop any monitor speech still playing.
        if (SpeechGenerator.Com2Instance != null)
            SpeechGenerator.Com2Instance.StopSpeechAudio();
    }

    /// <summary>
    /// The monitored controller is gone; drop the reference.
    /// </summary>
    private void OnMonitoredControllerDespawned(ControllerAI controller)
    {
        // Ignores despawns from controllers other than the current monitor.
        if (controller != monitoredControllerAI)
            return;

        ClearCom2Monitor();
    }

    /// <summary>
    /// Keeps the comm1 and comm2 monitors from overlapping. Tuning comm1 onto the monitored station drops the
    /// monitor; otherwise, with no monitor and no ATIS on comm2, the comm2 monitor is attached again.
    /// </summary>
    private void ReconcileCom2MonitorOnTune(ControllerAI newTunedAi)
    {
        // An existing monitor is kept unless comm1 now tunes the same controller. A monitor is
        // only attached here when none exists.
        if (monitoredControllerAI != null)
        {
            if (monitoredControllerAI == newTunedAi)
                ClearCom2Monitor();
            return;
        }

        // Never override an ATIS with a monitor attach.
        if (atisProxyInstance)
            return;

        TryAttachCom2Monitor(commonData.PlayerData.comm2Value);
    }

    /// <summary>
    /// Resolves the comm2 station label: the nearest airport station in range on this frequency, else a
    /// tunable FIS unit, else the frequency itself.
    /// </summary>
    private string ResolveComm2StationLabel(string commValue)
    {
        // A candidate matches by trimmed value or by equivalent channel. It must be within the
        // tune range for its frequency type, and non-player airports beyond 250 miles are
        // excluded.
        if (string.IsNullOrEmpty(commValue))
            return string.Empty;

        string trimmed = StringUtilities.TrimFrequency(commValue);

        Airport localAirport = null;
        CommDetails localCommDetails = null;
        float localDistance = float.MaxValue;
        WorldCoordinate playerCoord = WorldPosition.worldCoord;
        foreach (Airport airport in commonData.AirportData.Airports)
        {
            if (airport == null || airport.comms == null)
                continue;

            foreach (CommDetails commDetails in airport.comms)
            {
                if (commDetails == null || string.IsNullOrEmpty(commDetails.commValue))
                    continue;

                string candidateCommValue = commDetails.commValue;
                if (StringUtilities.TrimFrequency(candidateCommValue) != trimmed
                    && !FrequencyChannel.AreEquivalent(candidateCommValue, trimmed))
                    continue;

                float distance = TransformUtilities.WorldCoordDistanceMilesFloat(playerCoord, airport.WorldCoord);
                bool inRange = distance <= TuneRange.ForFrequency(commDetails.frequency);
                bool excluded = !airport.isPlayerAirport && distance > 250f;
                // Uses >= so that on equal distances the first match is kept.
                if (!inRange || excluded || distance >= localDistance)
                    continue;

                localDistance = distance;
                localAirport = airport;
                localCommDetails = commDetails;
            }
        }

        if (localCommDetails != null)
        {
            // A nearest station whose converted name is empty falls through to the FIS lookup.
            string localName = WordConverter.ConvertFrequencyName(localCommDetails.commName, localAirport,
                localCommDetails, localAirport.region, true);
            if (!string.IsNullOrEmpty(localName))
                return localName;
        }

        FisUnitData fisData = commonData.FisUnitData;
        if (fisData != null && fisData.TryGetTunableUnitByFrequency(trimmed, out FisUnit fisUnit))
            return fisUnit.radioCallsign;

        // Returns the untrimmed input, so callers detect "unresolved" by comparing the result with
        // what they passed in.
        return commValue;
    }

    private IEnumerator SetRadioTitle2Async(string stationLabel, string broadcastLabel = "ATIS")
    {
        // The instance can be destroyed by a later frequency change. The coroutine then ends
        // without touching the title.
        if (!atisProxyInstance)
        {
            yield break;
        }
        while (atisProxyInstance && !atisProxyInstance.IsPlayingAtis)
        {
            yield return null;
        }
        if (!atisProxyInstance)
        {
            yield break;
        }

        onSetRadioTitle2.Invoke(stationLabel + " " + broadcastLabel);
    }

    /// <summary>
    /// Entry point for the toolbar. Does not invoke the submit 
    /// </summary>
    /// <param name="actionName"></param>
    public void SubmitPlayerActionString(string actionName)
    {
        // Only stores the name. Update drains it once per frame, so a second call before then
        // overwrites the first.
        playerActionToolbarBuffer = actionName;
    }
    /// <summary>
    /// Entry point for the toolbar. Bypasses the buffer because the action name is known.
    /// </summary>
    /// <param name="actionName"></param>
    public void SubmitPlayerActionString(string actionName, bool generateVoice)
    {
        // Sends at once, without the pending-submission guard or the wait for a clear frequency.
        // The first action whose name matches is used, an unknown name does nothing, and
        // generateVoice is passed inverted.
        EventLogger.Log("[PlayerAction] TEA SumbitPlayerActionString: " + actionName, false);
        if (actionStack.HasResponses)
        {
            for (int i = 0; i < actionStack.ResponseActions.Count; i++)
            {
                if (actionStack.ResponseActions[i].actionName == actionName)
                {
                    SubmitPlayerAction(actionStack.ResponseActions[i], !generateVoice);
                    return;
                }
            }
        }
        else
        {
            for (int i = 0; i < actionStack.RequestActions.Count; i++)
            {
                if (actionStack.RequestActions[i].actionName == actionName)
                {
                    SubmitPlayerAction(actionStack.RequestActions[i], !generateVoice);
                    return;
                }
            }
        }
    }

    public void ProcessPlayerActionStringFromBuffer()
    {
        if (string.IsNullOrEmpty(playerActionToolbarBuffer))
            return;

        string actionName = playerActionToolbarBuffer;
        // The buffer is cleared before the search, so a name that matches nothing is dropped, not
        // retried.
        playerActionToolbarBuffer = string.Empty;

        if (actionStack.HasResponses)
        {
            for (int i = 0; i < actionStack.ResponseActions.Count; i++)
            {
                if (actionStack.ResponseActions[i].actionName != actionName)
                    continue;

                SubmitPlayerAction(actionStack.ResponseActions[i]);
                return;
            }
        }
        else
        {
            for (int i = 0; i < actionStack.RequestActions.Count; i++)
            {
                if (actionStack.RequestActions[i].actionName != actionName)
                    continue;

                SubmitPlayerAction(actionStack.RequestActions[i]);
                return;
            }
        }
    }

    public List<PlayerAction> ReturnActionsToolbar()
    {

        // Returns a copy of whichever list is active. Response actions take precedence when there
        // are any.
        if (!actionStack.HasResponses)
            return actionStack.RequestActions.ToList();

        return actionStack.ResponseActions.ToList();
    }
    /// <summary>
    /// Ignored with no tuned controller or while a submission is pending. A sub-menu expander only
    /// expands and refreshes the request actions, with no transmission.
    /// </summary>
    private void SubmitPlayerAction(PlayerAction invokeAction)
    {
        if (TunedControllerAI == null)
            return;

        if (isPlayerActionSubmitted)
            return;

        if (invokeAction.isSubMenuExpander)
        {
            invokeAction.OnSubMenuExpand();
            // Inform the controller of the action update.
            RefreshRequestActions(TunedControllerAI);
            return;
        }
        playerRequestCoroutine = StartCoroutine(SubmitPlayerActionAsync(invokeAction));
    }
    private IEnumerator SubmitPlayerActionAsync(PlayerAction invokeAction)
    {
        if (TunedControllerAI == null)
            yield break;


        // The flags are set before waiting, so the UI shows the pending request and further
        // submissions are blocked until it is sent.
        isPlayerActionSubmitted = true;
        awaitingFrequencyClear.SetValue(true);
        requestSubmitted.SetValue(invokeAction.actionName);

        // Also waits while the tuned controller is null. Tuning a new controller stops this
        // coroutine through StopSubmitPlayerActionAsync.
        while (!ReturnCommsReady())
            yield return null;

        EventLogger.Log("[PlayerAction] " + invokeAction.actionName, false);
        // The action is regenerated only after the wait, so its phrase reflects the state at send
        // time.
        invokeAction.RegenerateAction();
        TextSpeakPhrase phrase = invokeAction.transmission.ReturnRandomPhrase();

        GenericPlayerAutoScript genericPlayerAuto = new GenericPlayerAutoScript(this, TunedControllerAI, false, phrase);
        TunedControllerAI.SubmitPlayerActionCommunication(this, genericPlayerAuto, invokeAction, false);
        if (invokeAction.cacheTranscription)
            commonData.SpeechTranscription.CacheTranscription(); // Cache the previous transcription, since PlayerData.transcript is constantly updating.

        awaitingFrequencyClear.SetValue(false);
        isPlayerActionSubmitted = false; // Player actions can be resent.
    }

    // Submit player action interrupt
    private void StopSubmitPlayerActionAsync()
    {
        // Resets the flags so the next submission is accepted.
        if (playerRequestCoroutine == null)
            return;

        StopCoroutine(playerRequestCoroutine);
        awaitingFrequencyClear.SetValue(false);
        isPlayerActionSubmitted = false; // player actions can be resent.
    }

    // Submit player action from UI toolbar.
    private void SubmitPlayerAction(PlayerAction invokeAction, bool doNotGenerateSpeech)
    {
        // Sends at once, with no pending guard and no wait for the frequency.
        EventLogger.Log("[PlayerAction] SubmitPlayerActionDebug: " + invokeAction.actionName, false);
        if (TunedControllerAI == null)
            return;

        invokeAction.RegenerateAction();
        TextSpeakPhrase phrase = invokeAction.transmission.ReturnRandomPhrase();
        GenericPlayerAutoScript genericPlayerAuto = new GenericPlayerAutoScript(this, TunedControllerAI, false, phrase);
        TunedControllerAI.SubmitPlayerActionCommunication(this, genericPlayerAuto, invokeAction, doNotGenerateSpeech);
        if (invokeAction.cacheTranscription)
            commonData.SpeechTranscription.CacheTranscription(); // Cache the previous transcription, since PlayerData.transcript is constantly updating.

    }

    private void SubmitPlayerTextAction(string inputText)
    {
        if (TunedControllerAI == null)
            return;

        // The typed text is parsed with the tuned controller's region. It is sent with no action
        // and the speech flag set to true.
        TextSpeakPhrase phrase = StringUtilities.ParseLLMResponse(inputText, false, TunedControllerAI.Region, commonData);

        GenericPlayerAutoScript genericPlayerAuto = new GenericPlayerAutoScript(this, TunedControllerAI, false, phrase);
        TunedControllerAI.SubmitPlayerActionCommunication(this, genericPlayerAuto, null, true);
    }

    private bool ReturnCommsReady()
    {
        if (TunedControllerAI == null)
            return false;

        // Either the radio is clear, or the controller is already communicating with the player.
        return TunedControllerAI.RadioCommsReady
               || (TunedControllerAI.State == ControllerAI.AIState.Communicating
                   && TunedControllerAI.StateMachine.CommunicatingAircraft != null
                   && TunedControllerAI.StateMachine.CommunicatingAircraft.IsPlayer);
    }

    protected override void Start()
    {
        base.Start();
        // Comm1 starts with nothing tuned.
        tunedFrequencyValue.SetValue(null);

        if (!Application.isEditor)
        {
            // Outside the editor the debug model is destroyed. RunDebugFlight returns before using
            // it there.
            Destroy(debugModel);
        }

        // Starts the transition level timer, so the first lookup happens 30 seconds after Start.
        cachedTransLevelStartTime = Time.time;
        commonData.PlayerData.RegisterPlayerAircraft(this);
        drawLivePath = true;
        drawTod = true;
        SpeaksTree = false;
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // These subscriptions are removed in OnDisable, which also detaches any comm2 monitor.
        onTryTuneFrequency.OnEvent += TryTuneFrequency;
        onPlayerActionSubmitted.OnEvent += SubmitPlayerAction;
        onPlayerTextActionSubmitted.OnEvent += SubmitPlayerTextAction;
    }
    protected override void OnDisable()
    {
        base.OnDisable();
        ClearCom2Monitor();
        onTryTuneFrequency.OnEvent -= TryTuneFrequency;
        onPlayerActionSubmitted.OnEvent -= SubmitPlayerAction;
        onPlayerTextActionSubmitted.OnEvent -= SubmitPlayerTextAction;
    }

    // True while the tuned comm1 frequency exists but no station on it is in range.
    public bool TunedFrequencyOutOfRange => tunedFrequencyOutOfRange;

    protected override void Update()
    {
        base.Update();
        // Nothing below runs until the application reports it is ready.
        if (!commonData.ApplicationReady.Value)
            return;

        bool onGroundNow = AircraftData.IsOnGround;
        // The first frame only records the state, so starting in the air or on the ground is not
        // treated as a transition.
        if (!onGroundStateInitialized)
        {
            onGroundStateInitialized = true;
            lastOnGroundState = onGroundNow;
        }
        else if (onGroundNow != lastOnGroundState)
        {
            lastOnGroundState = onGroundNow;
            groundEdgeRefreshPending = true;
        }
        // Refreshes at most once every 2 seconds. Example: a touchdown at t=100 refreshes then,
        // and a bounce at t=101 waits until after t=102. With no tuned controller the refresh
        // stays pending.
        if (groundEdgeRefreshPending && TunedControllerAI != null && Time.time - lastGroundEdgeRefreshTime > 2f)
        {
            groundEdgeRefreshPending = false;
            lastGroundEdgeRefreshTime = Time.time;
            RefreshRequestActions(TunedControllerAI);
        }

        // Retunes with the current comm1 value, which either finds the station now in range or
        // keeps the placeholder.
        if (tunedFrequencyOutOfRange && Time.time - lastOutOfRangeRecheckTime > outOfRangeRecheckSeconds)
        {
            lastOutOfRangeRecheckTime = Time.time;
            if (TransformUtilities.WorldCoordDistanceMilesFloat(lastOutOfRangeRecheckCoord, WorldPosition.worldCoord) >= outOfRangeRecheckMoveNm)
            {
                lastOutOfRangeRecheckCoord = WorldPosition.worldCoord;
                TryTuneFrequency(commonData.PlayerData.comm1Value);
            }
        }

        // Backfill the aircraft length once the ICAO type is known.
        if (AircraftData.AircraftLengthMeters <= 0f && !string.IsNullOrEmpty(AircraftData.IcaoType))
        {
            // A length of zero or less from the type table leaves the length unset, and it is
            // looked up again next frame.
            float fallbackLength = commonData.AircraftTypes.ReturnLengthByIcao(AircraftData.IcaoType);
            if (fallbackLength > 0f)
                AircraftData.SetAircraftLength(fallbackLength);
        }

        // Drains the toolbar buffer once per frame.
        ProcessPlayerActionStringFromBuffer();
        RunDebugFlight();
    }

    /// <summary>
    /// Editor only. The modes are tried in the order circle, pushback, taxi and log replay, and the
    /// first active one returns early. Debug flight then moves the aircraft, with optional
    /// automatic climb and heading on top.
    /// </summary>
    private void RunDebugFlight()
    {
        if (!Application.isEditor) 
            return;

        float heading = AircraftData.HeadingTrue;
        float pitchAngle = AircraftData.Pitch;
        float roll = AircraftData.Roll;
        Quaternion flightDynamicsRot = Quaternion.Euler(pitchAngle, heading, roll);
        const float rotationSpeed = 50f;
        // The slerp factor is deltaTime × 50. At a 0.02 second frame the model turns all but none
        // of the way per frame, since the factor reaches 1.
        debugModel.transform.rotation = Quaternion.Slerp(debugModel.transform.localRotation, flightDynamicsRot, Time.deltaTime * rotationSpeed);

        Vector3 playerPosition = GizmoUtilities.ReturnGizmoDrawPosition(Vector3.zero, AircraftData.Altitude);
        debugModel.transform.position = playerPosition;

        PlayerData playerData = commonData.PlayerData;
        if (playerData.EnableDebugCircle)
        {
            // Example: a turn rate of 3 degrees per second over a 0.02 second frame adds 0.06
            // degrees.
            playerData.trueHeading = NormalizeHeading(playerData.trueHeading + playerData.CircleTurnRate * Time.deltaTime);
            playerData.magneticHeading = playerData.trueHeading;
            playerData.altitude = playerData.CircleAltitudeFeet;
            playerData.pressureAltitude = playerData.CircleAltitudeFeet;
            playerData.trueAltitude = playerData.CircleAltitudeFeet;
            playerData.airspeedKnots = playerData.CircleSpeedKnots;
            playerData.playerAircraft.AircraftData.CalculateGroundSpeedDifferential(playerData.ambientWindDirection, playerData.ambientWindVelocity, playerData.altitude);
            playerData.groundVelocity = playerData.CircleSpeedKnots + playerData.playerAircraft.AircraftData.GroundSpeedDifferentialKnots;

            Vector3 circleDirection = Quaternion.Euler(0f, playerData.trueHeading, 0f) * Vector3.forward;
            float speedMeters = playerData.groundVelocity * 0.5144444f;
            const float movementSpeed = 0.1f;
            // The step vector is scaled by 0.1 before it is converted back to a world coordinate.
            WorldCoordinate newWorldCoordCircle = TransformUtilities.InverseTransformCoord(circleDirection * speedMeters * movementSpeed * Time.deltaTime, commonData.PlayerData);

            // Update the world position in Unity
            commonData.PlayerData.playerLatitude = newWorldCoordCircle.latitude;
            commonData.PlayerData.playerLongitude = newWorldCoordCircle.longitude;
            return;
        }

        if (playerData.EnableDebugPushback)
        {
            // The pushback path is built once, on the first frame. A taxi path with fewer than two
            // points, no loaded airport or a short result turns the mode off.
            if (playerData.debugPushbackPositions == null)
            {
                List<Pathing.TaxiPoint> taxiPointPath = this.TaxiReadback.taxiPointPath;
                if (taxiPointPath == null || taxiPointPath.Count < 2)
                {
                    playerData.EnableDebugPushback = false;
                }
                else
                {
                    AirportInstance closestAirportInstance = ReturnClosestAirport()?.airportInstance;
                    if (closestAirportInstance == null)
                    {
                        playerData.EnableDebugPushback = false;
                    }
                    else
                    {
                        List<WorldPosition> pushbackPositions = closestAirportInstance.Pathing.PathCalculator.CalculatePushbackPath(taxiPointPath, this);
                        if (pushbackPositions == null || pushbackPositions.Count < 2)
                        {
                            playerData.EnableDebugPushback = false;
                        }
                        else
                        {
                            playerData.debugPushbackPositions = pushbackPositions;
                            playerData.debugPushbackIndex = 0;
                        }
                    }
                }
            }

            if (playerData.debugPushbackPositions != null)
            {
                // Past the last point, the mode ends and the path is discarded, so the next
                // pushback builds a fresh one.
                if (playerData.debugPushbackIndex >= playerData.debugPushbackPositions.Count)
                {
                    playerData.EnableDebugPushback = false;
                    playerData.debugPushbackPositions = null;
                    return;
                }

                Vector3 target = playerData.debugPushbackPositions[playerData.debugPushbackIndex].Position;
                float magnitude = target.magnitude;
                Vector3 direction = magnitude > 0.001f ? target / magnitude : Vector3.forward;
                
                float headingTowards = PositionUtilities.ReturnHeadingFromVector(direction);
                // The nose is turned away from the target while the aircraft moves towards it.
                // Example: a target bearing 090 gives a nose heading of 270.
                float headingOpposite = (headingTowards + 180f) % 360f;
                float headingDelta = Mathf.Abs(Mathf.DeltaAngle(playerData.trueHeading, headingOpposite));
                playerData.trueHeading = TurnTowardsHeading(playerData.trueHeading, headingOpposite, 20f * Time.deltaTime);
                playerData.magneticHeading = playerData.trueHeading;

                // Slows to 3 kt while the nose is more than 30 degrees off, otherwise 5 kt.
                int speed = headingDelta > 30f ? 3 : 5;
                playerData.airspeedKnots = speed;
                playerData.groundVelocity = speed;

                Vector3 pushbackDirection = Quaternion.Euler(0f, headingTowards, 0f) * Vector3.forward;
                float pushbackSpeedMeters = speed * 0.5144444f;
                const float pushbackMovementSpeed = 0.1f;
                WorldCoordinate newWorldCoord = TransformUtilities.InverseTransformCoord(pushbackDirection * pushbackSpeedMeters * pushbackMovementSpeed * Time.deltaTime, playerData);

                playerData.playerLatitude = newWorldCoord.latitude;
                playerData.playerLongitude = newWorldCoord.longitude;

                // Advances to the next point once within 2 units of it.
                if (magnitude < 2f)
                {
                    playerData.debugPushbackIndex++;
                }
                
                return;
            }
        }

        if (playerData.EnableDebugTaxi)
        {
            List<Pathing.TaxiPoint> taxiPath = this.TaxiReadback.taxiPointPath;
            // Taxi ends when there is no path or the index has passed its end.
            if (taxiPath == null || taxiPath.Count == 0 || playerData.debugTaxiPathIndex >= taxiPath.Count)
            {
                playerData.EnableDebugTaxi = false;
            }
            else
            {
                Vector3 target = taxiPath[playerData.debugTaxiPathIndex].Position - transform.position;
                float magnitude = target.magnitude;
                Vector3 direction = magnitude > 0.001f ? target / magnitude : Vector3.forward;

                float headingTowards = PositionUtilities.ReturnHeadingFromVector(direction, magneticDeclination: 0);
                float taxiDeltaHeading = Mathf.Abs(Mathf.DeltaAngle(playerData.trueHeading, headingTowards));

                playerData.trueHeading = TurnTowardsHeading(playerData.trueHeading, headingTowards, 30f * Time.deltaTime);
                playerData.magneticHeading = playerData.trueHeading;

                // Slows to 7 kt while more than 45 degrees off the bearing to the point, otherwise
                // 15 kt.
                int speed = taxiDeltaHeading > 45f ? 7 : 15;
                playerData.airspeedKnots = speed;
                playerData.groundVelocity = speed;

                Vector3 moveDirection = Quaternion.Euler(0f, playerData.trueHeading, 0f) * Vector3.forward;
                float groundSpeedMeters = speed * 0.5144444f;

                const float movementSpeed = 0.1f;
                WorldCoordinate newWorldCoord = TransformUtilities.InverseTransformCoord(moveDirection * groundSpeedMeters * movementSpeed * Time.deltaTime, playerData);

                playerData.playerLatitude = newWorldCoord.latitude;
                playerData.playerLongitude = newWorldCoord.longitude;

                if (magnitude < 2f)
                {
                    playerData.debugTaxiPathIndex++;
                    if (playerData.debugTaxiPathIndex >= taxiPath.Count)
                        playerData.EnableDebugTaxi = false;
                }

                return;
            }
        }

        // Clearing logReplayInitialized when replay is off makes the next replay start from the
        // point nearest the aircraft.
        if (playerData.EnableLogReplay)
        {
            RunDebugLogReplay(playerData);
            return;
        }
        else if (logReplayInitialized)
            logReplayInitialized = false;

        if (playerData.EnableDebugFlight)
        {
            playerData.magneticHeading = playerData.trueHeading;

            // Calculate and update ground velocity using windspeed and altitude.
            playerData.playerAircraft.AircraftData.CalculateGroundSpeedDifferential(playerData.ambientWindDirection, playerData.ambientWindVelocity, playerData.playerAircraft.AircraftData.Altitude);
            // Ground speed is the airspeed plus the wind differential computed just above.
            playerData.groundVelocity = playerData.airspeedKnots + playerData.playerAircraft.AircraftData.GroundSpeedDifferentialKnots;

            Vector3 moveDirection = Quaternion.Euler(0f, AircraftData.HeadingTrue, 0f) * Vector3.forward;
            float groundSpeedMeters = playerData.groundVelocity * 0.5144444f;
            const float movementSpeed = 0.1f;
            WorldCoordinate newWorldCoord = TransformUtilities.InverseTransformCoord(moveDirection * groundSpeedMeters * movementSpeed * Time.deltaTime, commonData.PlayerData);

            // Update the world position in Unity
            commonData.PlayerData.playerLatitude = newWorldCoord.latitude;
            commonData.PlayerData.playerLongitude = newWorldCoord.longitude;
        }

        if (playerData.EnableDebugFlight
            && playerData.EnableAutoClimbDescend)
        {
            if (playerData.EnableVNav)
            {
                Waypoint currentWaypoint = this.WaypointPath.CurrentWaypoint;
                // With no current waypoint, the altitude instruction is followed.
                if (currentWaypoint.Equals(Waypoint.invalidWaypoint))
                {
                    playerData.ComplyAlititudeInstruction();
                }
                else
                {
                    // For AboveUpper or unrestricted waypoints, the assigned altitude applies
                    // before cruise and the planned altitude after. Other restrictions always use
                    // the planned altitude.
                    if (currentWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.AboveUpper ||
                        currentWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.None)
                    {
                        playerData.SetClimbToAltitude(!playerData.playerAircraft.AircraftStateFlags.hasReachedCruise
                            ? playerData.playerAircraft.AircraftStateFlags.assignedAltitude
                            : this.WaypointPath.CurrentWaypoint.plannedAlt);
                    }
                    else
                    {
                        playerData.SetClimbToAltitude(this.WaypointPath.CurrentWaypoint.plannedAlt);
                    }
                }
            }
            else
            {
                if (playerData.EnableAssignedAlt)
                    playerData.SetClimbToAltitude(playerData.playerAircraft.AircraftStateFlags.assignedAltitude);
            }

            float newAltitude = playerData.altitude;
            // Vertical speed in feet per minute becomes feet per second. Example: 1800 fpm → 30
            // ft/s, or 0.6 ft in a 0.02 second frame.
            newAltitude = Mathf.MoveTowards(newAltitude, playerData.ClimbToAltitude, Time.deltaTime * (playerData.VerticalSpeedFpm / 60f));
            playerData.altitude = newAltitude;
            playerData.pressureAltitude = newAltitude;
            playerData.trueAltitude = newAltitude;
        }

        if (playerData.EnableDebugFlight
            && playerData.EnableAutoHeading)
        {
            // An anticipated custom vector heading overrides the bearing to the waypoint.
            if (playerData.EnableLNav && !this.WaypointPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint))
            {
                // Anticipation follows the controller's custom vector instruction instead of the path.
                VectorInstructions.VectorInstruction anticipateInstruction = playerData.DebugComplianceAnticipate ? AircraftStateFlags.customVectorInstruction : null;
                if (anticipateInstruction != null && anticipateInstruction.HasVectorInstruction && anticipateInstruction.VectorHeading >= 0)
                {
                    playerData.SetTurnToHeading(anticipateInstruction.VectorHeading);
                }
                else
                {
                    Vector3 waypointDirection = (this.WaypointPath.CurrentWaypoint.worldPos.Position - transform.position).normalized;
                    playerData.SetTurnToHeading((int)PositionUtilities.ReturnHeadingFromVector(waypointDirection));
                }
            }
            else if (playerData.EnableAssignedHeading)
            {
                // -1 means no ATC heading was found. The waypoint bearing is then flown, if there
                // is a waypoint.
                int atcHeading = -1;

                VectorInstructions.VectorInstructionIssued atcCommand = VectorInstructionData != null
                    ? VectorInstructionData.lastIssuedInstruction
                    : null;
                VectorInstructions.VectorInstruction updateInstruction = AircraftStateFlags.lastVectorInstruction;
                VectorInstructions.VectorInstruction customInstruction = AircraftStateFlags.customVectorInstruction;

                // While vectoring: the last vector instruction, else the custom instruction, else the last issued heading.
                if (AircraftStateFlags.vectoringSession.IsOpen)
                {
                    if (updateInstruction != null && updateInstruction.VectorHeading >= 0)
                    {
                        // Magnetic declination is removed and the result wrapped. Example: a
                        // vector of 005 with a declination of 10 gives Repeat(-5, 360) = 355.
                        atcHeading = Mathf.RoundToInt(Mathf.Repeat(updateInstruction.VectorHeading - ReturnMagneticDeclination(), 360f));
                        if (atcHeading <= 0) atcHeading = 360; // Heading 0 is flown as 360
                    }
                    else if (customInstruction != null && customInstruction.HasVectorInstruction && customInstruction.VectorHeading >= 0)
                    {
                        atcHeading = Mathf.RoundToInt(Mathf.Repeat(customInstruction.VectorHeading - ReturnMagneticDeclination(), 360f));
                        if (atcHeading <= 0) atcHeading = 360; // Heading 0 is flown as 360
                    }
                    else if (atcCommand != null && atcCommand.heading >= 0)
                    {
                        // The last issued heading is used without a declination adjustment.
                        atcHeading = atcCommand.heading;
                    }
                }
                else if (updateInstruction != null && updateInstruction.VectorHeading >= 0)
                {
                    atcHeading = Mathf.RoundToInt(Mathf.Repeat(updateInstruction.VectorHeading - ReturnMagneticDeclination(), 360f));
                    if (atcHeading <= 0) atcHeading = 360; // Heading 0 is flown as 360
                }
                else
                {
                    VectorInstructions.VectorInstruction windInstruction = AircraftStateFlags.customVectorInstruction;
                    // Outside a vectoring session, the custom instruction's heading is used
                    // without a declination adjustment.
                    if (windInstruction != null && windInstruction.HasVectorInstruction && windInstruction.VectorHeading >= 0)
                        atcHeading = windInstruction.VectorHeading;
                }

                // A direct-to-airport call with no heading issued flies the bearing to the destination airport,
                // unless cleared to the IF or IAF or the field has been called in sight.
                if (atcHeading < 0
                    && AircraftStateFlags.hasCalledDirectToAirport
                    && !AircraftStateFlags.isClearedIf
                    && !AircraftStateFlags.isClearedIaf
                    && !AircraftStateFlags.calledFieldInSight)
                {
                    string destinationId = FlightPlan.planDestinationIcao;
                    var airports = commonData.AirportData.AirportsByIcao;
                    if (!string.IsNullOrEmpty(destinationId) && airports.ContainsKey(destinationId))
                    {
                        // The bearing from the aircraft to the destination is rounded, and 0 is
                        // flown as 360.
                        atcHeading = Mathf.RoundToInt((float)TransformUtilities.WorldCoordBearingBetween(WorldPosition.worldCoord,
                            airports[destinationId].WorldCoord));
                        if (atcHeading <= 0) atcHeading = 360;
                    }
                }

                if (atcHeading >= 0)
                {
                    // Example: with a 3 second delay, a new heading of 270 first seen at t=10 is
                    // adopted at t=13. The start time is only set when none is running, so a
                    // further change inside the window keeps the original start time.
                    if (playerData.DebugComplianceDelaySeconds > 0f)
                    {
                        // A change of instruction is only adopted once it has persisted for the configured time,
                        // simulating the pilot's time to react to a radio call.
                        if (atcHeading != adoptedAtcHeading)
                        {
                            pendingAtcHeading = atcHeading;
                            if (pendingAtcHeadingSince < 0f)
                                pendingAtcHeadingSince = Time.time;

                            if (Time.time - pendingAtcHeadingSince >= playerData.DebugComplianceDelaySeconds)
                            {
                                adoptedAtcHeading = pendingAtcHeading;
                                pendingAtcHeadingSince = -1f;
                            }
                        }
                        else
                        {
                            // Matching the adopted heading again cancels any pending change.
                            pendingAtcHeadingSince = -1f;
                        }

                        // Until a heading has been adopted, the turn target is left as it is.
                        if (adoptedAtcHeading >= 0)
                            playerData.SetTurnToHeading(adoptedAtcHeading);
                    }
                    else
                    {
                        adoptedAtcHeading = atcHeading;
                        playerData.SetTurnToHeading(atcHeading);
                    }
                }
                else if (!this.WaypointPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint))
                {
                    Vector3 waypointDirection = (this.WaypointPath.CurrentWaypoint.worldPos.Position - transform.position).normalized;
                    playerData.SetTurnToHeading((int)PositionUtilities.ReturnHeadingFromVector(waypointDirection));
                }
            }

            // Rate of turn in degrees per second from the bank angle: 1091 x tan(bank) / speed in knots,
            // with the speed floored at 60 kt.
            float turnSpeedKnots = Mathf.Max(playerData.airspeedKnots, 60.0f);
            // Example: a 25 degree bank gives tan ≈ 0.466, and 1091 × 0.466 ≈ 509. At 120 kt that
            // is about 4.2 degrees per second, while at 40 kt the 60 kt floor gives about 8.5.
            float finalTurnRateDegreesPerSecond = 1091f * Mathf.Tan(playerData.BankAngleDegrees * Mathf.Deg2Rad) / turnSpeedKnots;
            playerData.trueHeading = TurnTowardsHeading(playerData.trueHeading, playerData.TurnToHeading, finalTurnRateDegreesPerSecond * Time.deltaTime);
        }
    }

    /// <summary>
    /// Starts the log replay at the point closest to the aircraft.
    /// </summary>
    private void InitializeLogReplayIndex(PlayerData playerData, List<DebugData.LogReplayPoint> replayPoints)
    {
        // A linear scan over every point. The strict comparison keeps the first point on equal
        // distances.
        WorldCoordinate playerCoord = new WorldCoordinate(playerData.playerLatitude, playerData.playerLongitude);
        float bestDistanceMiles = float.MaxValue;
        int bestIndex = 0;

        for (int i = 0; i < replayPoints.Count; i++)
        {
            WorldCoordinate pointCoord = new WorldCoordinate(replayPoints[i].lat, replayPoints[i].lon);
            float distanceMiles = TransformUtilities.WorldCoordDistanceMilesFloat(playerCoord, pointCoord);
            if (distanceMiles < bestDistanceMiles)
            {
                bestDistanceMiles = distanceMiles;
                bestIndex = i;
            }
        }

        playerData.LogReplayIndex = bestIndex;
        logReplayInitialized = true;
        // A new run restarts the closest-approach watch.
        replayClosestTrackedIdx = -1;
        replayClosestApproachNm = float.MaxValue;
    }

    // Distance to the next point below which the replay advances to it.
    private const float ReplayAdvanceGateNm = 0.5f;
    // Largest distance the aircraft may move in one frame; longer steps are clamped and the time scale drops.
    private const float ReplayMaxStepNm = 0.35f;
    // How far past its closest approach the aircraft may recede before the point counts as flown past.
    private const float ReplayOvershootToleranceNm = 1f;
    private void RunDebugLogReplay(PlayerData playerData)
    {
        List<DebugData.LogReplayPoint> replayPoints = commonData.DebugData.logReplayPoints;
        // Does nothing without replay points, leaving the replay enabled.
        if (replayPoints == null || replayPoints.Count == 0)
            return;

        if (!logReplayInitialized)
            InitializeLogReplayIndex(playerData, replayPoints);

        int currentIndex = playerData.LogReplayIndex;
        // Past the last point, the replay turns itself off and resets, so enabling it again
        // restarts from the nearest point.
        if (currentIndex >= replayPoints.Count)
        {
            playerData.EnableLogReplay = false;
            logReplayInitialized = false;
            return;
        }

        DebugData.LogReplayPoint currentPoint = replayPoints[currentIndex];

        playerData.airspeedKnots = currentPoint.spd;
        // A logged ground speed of zero or less falls back to the logged airspeed.
        playerData.groundVelocity = currentPoint.gs > 0 ? currentPoint.gs : currentPoint.spd;

        if (currentIndex < replayPoints.Count - 1)
        {
            DebugData.LogReplayPoint nextPoint = replayPoints[currentIndex + 1];
            WorldCoordinate currentCoord = new WorldCoordinate(playerData.playerLatitude, playerData.playerLongitude);
            WorldCoordinate currentPointCoord = new WorldCoordinate(currentPoint.lat, currentPoint.lon);
            WorldCoordinate nextPointCoord = new WorldCoordinate(nextPoint.lat, nextPoint.lon);

            float segmentMiles = TransformUtilities.WorldCoordDistanceMilesFloat(currentPointCoord, nextPointCoord);
            float positionMiles = TransformUtilities.WorldCoordDistanceMilesFloat(currentPointCoord, currentCoord);
            // Progress is the straight distance from the current point, clamped to the segment
            // length. Example: 1 of a 4 mile segment gives 0.25, so a 3000 to 5000 ft segment sets
            // 3500.
            float segmentProgress = segmentMiles > 0.001f ? Mathf.Clamp01(positionMiles / segmentMiles) : 0f;
            float newAltitude = Mathf.Lerp((float)currentPoint.alt, (float)nextPoint.alt, segmentProgress);

            playerData.altitude = newAltitude;
            playerData.pressureAltitude = newAltitude;
            playerData.trueAltitude = newAltitude;
            playerData.SetClimbToAltitude((int)newAltitude);
        }
        else
        {
            playerData.altitude = (float)currentPoint.alt;
            playerData.pressureAltitude = (float)currentPoint.alt;
            playerData.trueAltitude = (float)currentPoint.alt;
            playerData.SetClimbToAltitude((int)currentPoint.alt);
        }

        // The logged heading is used for the last point; otherwise the course towards the next point.
        float targetHeading = currentPoint.hdg;
        if (currentIndex < replayPoints.Count - 1)
        {
            DebugData.LogReplayPoint nextPoint = replayPoints[currentIndex + 1];

            WorldCoordinate currentPointCoord = new WorldCoordinate(currentPoint.lat, currentPoint.lon);
            WorldCoordinate nextPointCoord = new WorldCoordinate(nextPoint.lat, nextPoint.lon);

            WorldPosition currentPointPosition = new WorldPosition(currentPointCoord, commonData.PlayerData);
            WorldPosition nextPointPosition = new WorldPosition(nextPointCoord, commonData.PlayerData);

            Vector3 direction = (nextPointPosition.Position - currentPointPosition.Position).normalized;
            if (direction.sqrMagnitude > 0.001f)
                targetHeading = PositionUtilities.ReturnHeadingFromVector(direction);
        }

        // The heading turns towards the target at up to 45 degrees per second.
        float newHeading = Mathf.MoveTowardsAngle(playerData.trueHeading, targetHeading, 45f * Time.deltaTime);
        playerData.trueHeading = newHeading;
        playerData.magneticHeading = newHeading;
        playerData.SetTurnToHeading((int)newHeading);

        // Move the aircraft forward by the frame's ground speed step.
        playerData.playerAircraft.AircraftData.CalculateGroundSpeedDifferential(playerData.ambientWindDirection, playerData.ambientWindVelocity, playerData.playerAircraft.AircraftData.Altitude);
        Vector3 directionNow = Quaternion.Euler(0f, AircraftData.HeadingTrue, 0f) * Vector3.forward;
        float groundSpeedMeters = playerData.groundVelocity * 0.5144444f;
        float frameDeltaSeconds = Time.deltaTime;
        // Converts metres travelled this frame into nautical miles, using 1852 metres per nautical
        // mile.
        float frameStepMiles = groundSpeedMeters * frameDeltaSeconds / 1852f;
        float maxStepMiles = ReplayMaxStepNm;
        if (frameStepMiles > maxStepMiles)
        {
            // Example: a step of 0.7 nm gives a ratio of 0.5, so this frame's time is halved and a
            // time scale of x8 drops to x4. The time scale never goes below x1.
            float scaledStepDeltaSeconds = frameDeltaSeconds * (maxStepMiles / frameStepMiles);
            float adjustedTimeScale = Mathf.Max(1f, Time.timeScale * (maxStepMiles / frameStepMiles));
            // Steps beyond the limit are clamped and the time scale drops so the replay does not fly past its points.
            Debug.LogWarning($"[LogReplay] Step {frameStepMiles:F2} nm/frame exceeds the {ReplayAdvanceGateNm:F2} nm " +
                $"advance gate at x{Time.timeScale:F1} " +
                $"({frameDeltaSeconds * 1000:F0} ms frame, gs={playerData.groundVelocity:F0} kt) — replay would " +
                $"fly PAST its points. Clamping this frame's step and dropping the timescale to x{adjustedTimeScale:F1}.");
            frameDeltaSeconds = scaledStepDeltaSeconds;
            Time.timeScale = adjustedTimeScale;
        }
        // The same 0.1 step scale as the other debug modes is applied.
        WorldCoordinate newWorldCoord = TransformUtilities.InverseTransformCoord(directionNow * groundSpeedMeters * 0.1f * frameDeltaSeconds, commonData.PlayerData);

        commonData.PlayerData.playerLatitude = newWorldCoord.latitude;
        commonData.PlayerData.playerLongitude = newWorldCoord.longitude;

        if (currentIndex < replayPoints.Count - 1)
        {
            WorldCoordinate nextPointCoord = new WorldCoordinate(replayPoints[currentIndex + 1].lat, replayPoints[currentIndex + 1].lon);
            float distanceMiles = TransformUtilities.WorldCoordDistanceMilesFloat(new WorldCoordinate(commonData.PlayerData.playerLatitude, commonData.PlayerData.playerLongitude), nextPointCoord);
            // Within 0.5 of the next point, the replay advances and starts watching the following
            // point.
            if (distanceMiles < ReplayAdvanceGateNm)
            {
                playerData.LogReplayIndex = currentIndex + 1;
                replayClosestTrackedIdx = currentIndex + 1;
                replayClosestApproachNm = float.MaxValue;
            }
            else if (replayClosestTrackedIdx != currentIndex)
            {
                // A fresh approach to this point starts watching its own closest approach.
                replayClosestTrackedIdx = currentIndex;
                replayClosestApproachNm = distanceMiles;
            }
            else if (distanceMiles < replayClosestApproachNm)
            {
                // Still closing on the point; remember how close it got.
                replayClosestApproachNm = distanceMiles;
            }
            else if (distanceMiles - replayClosestApproachNm >= ReplayOvershootToleranceNm)
            {
                // The aircraft is receding from the point: it was flown past. Drop back to normal time and
                // advance the index so the replay re-targets.
                Debug.LogError($"[LogReplay] OVERSHOOT at index {currentIndex}/{replayPoints.Count}: closest approach to the next point was " +
                    $"{replayClosestApproachNm:F2} nm (gate {ReplayAdvanceGateNm:F2} nm) and the aircraft is now {distanceMiles:F2} nm away " +
                    $"and receding at x{Time.timeScale:F1}. The point was flown past — dropping to x1 and advancing the index so the " +
                    "replay re-targets. THIS RUN'S TRACK IS SUSPECT.");
                Time.timeScale = 1f;
                playerData.LogReplayIndex = currentIndex + 1;
                replayClosestTrackedIdx = currentIndex + 1;
                replayClosestApproachNm = float.MaxValue;
            }
        }
        else
        {
            // At the last point, the index is set past the end, so the next call turns the replay
            // off.
            playerData.LogReplayIndex = replayPoints.Count;
        }
    }

    /// <summary>
    /// Turns by at most turnAmount in the shorter direction, and snaps to the target when it is
    /// closer than that. Example: current 350, target 010, amount 5 → DeltaAngle is +20, so the
    /// result is 355.
    /// </summary>
    private float TurnTowardsHeading(float currentHeading, float targetHeading, float turnAmount)
    {
        currentHeading = NormalizeHeading(currentHeading);
        targetHeading = NormalizeHeading(targetHeading);

        float angleDifference = Mathf.DeltaAngle(currentHeading, targetHeading);

        if (Mathf.Abs(angleDifference) <= turnAmount)
        {
            currentHeading = targetHeading;
        }
        else
        {
            currentHeading += Mathf.Sign(angleDifference) * turnAmount;
        }

        return NormalizeHeading(currentHeading);
    }

    private float NormalizeHeading(float heading)
    {
        // The C# remainder keeps the sign of the dividend, so negative headings are shifted up.
        // Example: -30 → 330 and 370 → 10.
        heading %= 360;
        if (heading < 0)
        {
            heading += 360;
        }

        return heading;
    }
}
