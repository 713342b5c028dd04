/*
 * Holds the per-aircraft flags, assignments and timers that clearances, pilot menus and traffic
 * logic read and write, along with the reset routines that return groups of that state to their
 * starting values. Many fields use sentinels instead of nullable types: -1 for unset numbers and
 * times, empty strings or null for unset identifiers, and invalid constants for waypoints and
 * coordinates. The resets are layered. ClearVFRForFrequencyChange calls ResetForVFRGroundArrival,
 * which calls ResetVFRState, which in turn calls the zone-transit, join-hold and circuit-hold
 * resets, so each outer call also clears everything the inner ones do. ReturnFlightState reads
 * these flags to derive a coarse flight phase, so the order in which clearances set and clear them
 * decides the reported phase.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Splines;

/// <summary>
/// Serializable lets Unity save these public fields and show them in the inspector, grouped by the
/// Header attributes; fields tagged NonSerialized are left out of that.
/// </summary>
[System.Serializable]
public class AircraftStateFlags
{
    /// <summary>
    /// Counts squawk reminders. ResetSquawkVerification returns it to 0 together with
    /// lastSquawkNagAt, so the count and its timestamp restart as a pair.
    /// </summary>
    [System.NonSerialized] public int squawkNagCount = 0;

    // Enums
    public enum FlightState
    {
        /// <summary>
        /// These are the values ReturnFlightState chooses from. AtGate is its fallback when no
        /// other flag combination matches.
        /// </summary>
        AtGate,
        Pushback,
        TaxiOut,
        Takeoff,
        Climb,
        Cruise,
        Descent,
        Approach,
        Landing,
        TaxiIn,
        Shutdown
    }

    public enum AerodromeServiceStage
    {
        /// <summary>
        /// ResetVFRState returns aerodromeServiceStage to None when a VFR session ends.
        /// </summary>
        None,
        TaxiOut,
        Inbound,
        InCircuit,
        Final
    }

    public enum FlightServiceType
    {
        /// <summary>
        /// None is the default for flightServiceType, requestedFlightServiceType,
        /// preZoneFlightServiceType and vfrPostCasServiceChoice, and the resets restore it.
        /// </summary>
        None,
        Basic,
        Traffic,
        FlightFollowing,
        RadarControl
    }

    public enum IfrType
    {
        /// <summary>
        /// SetIfrType stores NoSid when the plan has no SID. The four RNav values cover every
        /// combination of having a top altitude and having altitude restrictions.
        /// </summary>
        NoSid,
        VectorsSid,
        RNavHasTopAltAndHasRestrictions,
        RNavNoTopAltAndHasRestrictions,
        RNavNoTopAltAndNoRestrictions,
        RNavHasTopAltAndNoRestrictions
    }

    public enum VFRLandingIntention
    {
        /// <summary>
        /// The two text properties below map None differently: vfrLandingIntentionText gives
        /// "None", while vfrLandingClearanceText falls to its default of "to land".
        /// </summary>
        None,
        TouchAndGo,
        LowApproach,
        FullStopLanding,
        StopAndGo,
        TheOption
    }

    public enum VfrDepartureMenuStage
    {
        /// <summary>
        /// ResetVFRState returns the departure menu to None, which closes the mode, VRP and
        /// direction lists.
        /// </summary>
        None,
        ModeChoice,
        VRPList,
        DirectionList
    }

    // Ground ops / general assignments (ATC-issued or system-generated at spawn)
    [Header("Assignments")]
    public int assignedAltitude = -1;
    /// <summary>
    /// assignedAltitude and assignedSpeed use -1 for "none". HasAssignedAlt and HasAssignedSpeed
    /// also treat 0 as none, so either value reads as unassigned.
    /// </summary>
    public int assignedSpeed = -1;
    /// <summary>
    /// An empty string means no squawk. HasAssignedSquawk tests this with IsNullOrEmpty, so null
    /// would also read as unassigned.
    /// </summary>
    public string assignedSquawk = string.Empty;
    [System.NonSerialized] public string verifiedAssignedSquawk = string.Empty; // ownship's squawk as relayed by tower
    [System.NonSerialized] public float assignedSquawkAt = -1f; // world time AssignSquawk allocated it
    [System.NonSerialized] public float lastSquawkNagAt = -1f;
    /// <summary>
    /// HasAssignedRunway is true only when this string is non-empty.
    /// </summary>
    public string assignedRunway = string.Empty;
    /// <summary>
    /// SetVFRCircuitActive writes this field and ResetVFRState empties it, so it is only populated
    /// while a circuit session is active.
    /// </summary>
    public string vfrCircuitRunway = string.Empty;
    public bool assignedExtendedThreshold = true;

    // Navigation data (waypoints, SIDs, STARs, airway choices)
    [Header("TOD")] public int distanceToTod = 0;
    public string clearedDirectWaypointId = string.Empty;
    /// <summary>
    /// Both top-of-descent waypoints start at Waypoint.invalidWaypoint, which serves as their unset
    /// marker instead of null.
    /// </summary>
    public Waypoint todAfterWaypoint = Waypoint.invalidWaypoint;
    public Waypoint todBeforeWaypoint = Waypoint.invalidWaypoint;

    // Gate assignment
    public bool gateAssignmentComplete = false;
    public GateDetails assignedGate;
    public string gateDoesNotExist = string.Empty;
    public GateDetails unapplicableGate;
    public bool realWorldGate = false;

    // Center assignment
    public CommDetails assignedCenter;
    public WorldPosition takeoffWorldPos;
    public AICommunicationSystem.ControllerAI previousCenterController;
    public AICommunicationSystem.ControllerAI priorPreviousCenterController;
    /// <summary>
    /// Starts at WorldCoordinate.invalidCoord as its unset marker.
    /// </summary>
    public WorldCoordinate lastCenterHandoffCoord = WorldCoordinate.invalidCoord;

    // Clearance state flags
    [Header("Descent")] public bool waitingCallReadyDescent = false;
    public bool hasDescentInstruction = false;
    public string clearedDescentWaypointId = string.Empty;
    public bool hasApproachInstruction = false;
    public bool hasEnteredStar = false;
    public bool forceExpectStar = false;
    public bool descentWaypointSeen = false; // 'descend via' reached

    // Vectoring state
    [Header("Vectoring")] public bool wasInVectorInstruction = false;
    /// <summary>
    /// Created fresh with each instance and excluded from serialization, so a saved copy carries no
    /// vectoring session.
    /// </summary>
    [System.NonSerialized] public VectorInstructions.VectoringSession vectoringSession = new VectorInstructions.VectoringSession();

    /// <summary>
    /// SetToGoAroundState calls ResetGaveLocalizerVector on this instruction, so it needs a value
    /// before a go-around is entered.
    /// </summary>
    public VectorInstructions.VectorInstruction currentVectorInstruction;
    public VectorInstructions.VectorInstruction lastVectorInstruction;
    public VectorInstructions.VectorInstruction customVectorInstruction;

    public bool hasEnteredVectorBetweenLegs = false;
    public bool hasEnteredManualTurnLeg = false;
    /// <summary>
    /// -1 marks no speed value recorded.
    /// </summary>
    public int instructionOnSpeed = -1;

    [Header("Saftey Flags")]
    public bool safteyPathNotStartedAtCruise = false;
    public bool safteyLoadedDescent = false;
    public bool safteyLoadedApproach = false;

    [Header("Speed")]
    public bool hasEnteredSpeedRestriction = false;
    public bool sequencerSpeedActive = false;

    // Flight type
    [Header("Flight Type")] public bool isIfr = false;
    public bool isVfr = false;
    public IfrType ifrType = IfrType.NoSid;

    // Flight state
    [Header("Flight State")] public bool hasFlightPlan = false;
    public bool hasIfrClearance = false;
    public bool hasChangedDescent = false;
    public bool finalDescentPathComplete = false;
    public float pushbackDeniedTime = -1f; // Records when the last pushback/taxi clearance was denied by ATC
    public string goAroundCausedBy = string.Empty; // Callsign of the arrival on our runway; blank if GA wasn't blockage-caused

    /// <summary>
    /// -1 means no defer window has started.
    /// </summary>
    public float clearanceFeasibilityDeferStartTime = -1f;
    public float blowthroughLastCrossNm = -1f;       // NM signed; >0 past native IDA, <=0 on approach side;

    // Clearance Text Flags
    [Header("Clearance Flags")] public bool stateNewRunwayInIfrClearance = false;

    // Ground operations
    [Header("Ground Flags")] public bool pushbackHalt = false;
    public bool waitingPushbackClearance = false;
    public bool pushbackFollowUpRefreshed = false;
    public bool hasPushbackClearance = false;
    public bool taxiHoldShort = false;
    public bool hasTaxiInstructions = false;
    public bool wrongfulPushbackWarning = false;
    public bool isWaitingRunwayCrossing = false;
    public float waitingRunwayCrossingTime = 0f;
    public Pathing.TaxiPoint finalTaxiPoint = null;

    // Tower departure operations
    [Header("Tower Departure Flags")] public bool holdShortRunwayInstruction = false;
    public bool holdShortRunwayBacktrackInstruction = false;
    public bool lineupAndWaitInstruction = false;
    public bool isReadyForDeparture = false;
    public bool isInDepartureQueue = false;
    public bool hasTakeoffClearance = false;
    public bool wrongfulTakeoffWarning = false;
    public bool squawkReminder = false;
    public bool transponderOffReminder = false;
    public bool readyForRadarContact = false;
    public bool givenRadarContact = false;
    public bool isBacktrackDeparture = false;
    public bool hasBacktrackInstruction = false;
    public bool noDelayTakeoff = false;
    public bool spawnedOnRunwayForDeparture = false;
    public int turnaroundCount = 0;

    // Tower arrival operations
    [Header("Tower Arrival Flags")] public bool hasSpokenContinue = false; // For backtracking departures
    public bool isLandingPhase = false;
    public bool hasLandingClearance = false;
    public bool hasLanded = false;
    public bool hasReportedClearOfRunway = false;
    public bool delayedForVfrCircuit = false;

    // Go around flags
    [Header("Go Around Flags")] public bool isGoingAround = false;
    public bool wasGoingAround = false;
    public bool isGoingAroundFromVisual = false;
    public bool isAssignedGoAroundPath = false;
    public bool hasGoAroundPassedAirport = false;
    /// <summary>
    /// ResetGoAroundState returns this to -1, together with the other go-around fields.
    /// </summary>
    public float landingDivergenceStartTime = -1f;
    /// <summary>
    /// ResetForLandedTaxi returns this field and the three after it to -1, empty and false. That
    /// lets the one-shot STAR reselection happen again on the aircraft's next arrival.
    /// </summary>
    public float liveFollowExitRealtime = -1f; // Realtime when live-follow bypass was last exited
    public string liveFollowExitCause = string.Empty;   // Which gate closed the pipe
    public float liveReanchorRealtime = -1f; // Realtime we re-selected a STAR post-exit (anchors the watchdog)
    public bool liveStarReselected = false;    // One-shot per arrival: forbids repeat re-selection

    // Approach referencing flags
    [Header("Approach Flags")] public bool traconHandlesApproach = false;
    public bool isOnApproach = false;
    public bool isClearedIaf = false;
    public bool isClearedIf = false;
    public bool calledEstablished = false;
    public bool refreshedOnHoldForRelease = false;
    public bool hasApproachChanged = false;  // Reset to false every phaseEntry, flagged true when ATC issue approach instructions to pilot
    public bool clearanceFeasibilityDeferLogged = false;
    public bool fallbackClearanceDeclinedLogged = false;
    public int blowthroughCount = 0;
    public int blowthroughInitialSide = int.MinValue; // +1 vectors side, -1 other, MinValue not anchored
    public bool terrainEscalationIssued = false; // Explicit terrain escalation has fired for this arrival
    public bool hasDescentApproachTransition = false; // After reaching cleared descent alt with no approach, allow speakApproachPath
    public bool waitingCallFieldInSight = false;
    public bool calledFieldInSight = false;

    // Center assigned flags
    [Header("Center Flags")] public bool centerRadarContact = false;
    public bool centerAcknowledgeGoAround = false;
    public bool hasReachedCruise = false;

    // Direct to airport override (from sequencing coordinator)
    [Header("Direct to Airport Flags")] public bool isInClearedDirectToAirportSegment = false;
    [Header("Intersection Departure")] public bool isIntersectionDeparture = false;
    public int intersectionToraFeet = 0;
    [Header("VFR")] public bool hasVFRClearance = false;
    public bool hasStartupClearance = false;
    public bool lookingForVFRCircuits = false;
    public bool lookingForVFRDeparture = false;
    public string vfrCircuitAirportIcao = string.Empty; // Remote VFR circuit ownership, empty when arrival/departure at this airport
    public bool usVfrDepartureClearanceIssued = false;
    public bool usVfrDepartureWantsFF = false;
    public bool usVfrDepartureBoundaryCalled = false;
    public bool usClosedTrafficRedirectIssued = false;
    public bool usAirspaceViolationCalled = false;
    public bool usFfBravoCleared = false;
    public bool usFfBravoEntered = false;
    public float usFfBravoTrackLostAt = -1f;
    public string usFfBravoClearedComplex = string.Empty;
    public string usFfBravoLeavingCalledComplex = string.Empty;
    public string usFfBravoSkimAdvisedComplex = string.Empty;
    public string usFfCoordinatedAirspaceName = string.Empty; // Empty for Bravo; name for non-Bravo coordinated airspace
    public string vfrFfHandoffToCommValue = string.Empty;
    public string vfrFfHandoffToIcao = string.Empty;
    public string vfrFfHandoffToName = string.Empty;
    public float usIdentGateCodeMatchedAt = -1f;
    public string usArrivalTowerCommValue = string.Empty;
    public string usArrivalSatelliteIcao = string.Empty;
    public string usFfBravoComplexName = string.Empty;
    public bool usIdentRequested = false;
    public bool usArrivalAwaitingSquawk = false;
    public bool unicomNoAtcReminderShown = false;
    public bool showAltitudeChangeSubMenu = false;
    public bool altitudeChangeSubMenuIsClimb = false;
    public bool isOverheadJoin = false;
    public bool hasReportedOverhead = false;
    public bool hasReportedDeadside = false;
    public bool hasVrpJoinRouting = false;
    public string joinRoutingVrpName = string.Empty;
    public double joinRoutingVrpLat = 0.0;
    public double joinRoutingVrpLon = 0.0;
    public bool hasReportedJoinVrpOverhead = false;
    public bool joinVrpInRange = false;
    [System.NonSerialized] public int vfrTrafficAdvisoryCategory = 0; // 0=none, 1=deadside, 2=opposite, 3=downwind, 4=opposite+downwind, 5=overhead
    public bool hasReportedCircuitIntentions = false;
    [System.NonSerialized] public AirspaceVolume arrivalZoneVolume = null;
    public bool hasVfrZoneClearance = false;
    public bool hasReportedAerodromeInSight = false;
    public bool aerodromeInSightInRange = false;

    public bool hasZoneTransitClearance = false;//hasVfrZoneClearance here really means we can enter into any airspace
    public bool isTransitingZone = false;
    public bool showCircuitIntentionSubMenu = false;

    // Transit fields
    public string transitVrpEntryName = string.Empty;
    public double transitVrpEntryLat = 0.0;
    public double transitVrpEntryLon = 0.0;
    public string transitVrpExitName = string.Empty;
    public double transitVrpExitLat = 0.0;
    public double transitVrpExitLon = 0.0;
    public bool hasReportedTransitEntry = false;
    public bool hasReportedTransitExit = false;
    public bool transitZoneEntered = false;
    public bool vfrTransitAwaitingMessage = false;
    public bool vfrTransitPendingClearance = false;
    public FlightServiceType preZoneFlightServiceType = FlightServiceType.None;
    public string transitChosenEntryVrpName = string.Empty;
    public string transitChosenExitVrpName = string.Empty;
    public bool showTransitVrpSubMenu = false;
    public bool vfrTransitAwaitingSquawk = false;
    public string vfrTransitCommValue = string.Empty;
    public string vfrTransitRunwayId = string.Empty;

    // Tower handoff / re-entry state
    public bool showTransitChangeVrpSubMenu = false;
    public bool showClearOfRunwaySubMenu = false;
    public bool vfrTransitHandedToTower = false;
    public bool vfrTransitAwaitingTowerCheckIn = false;
    public string vfrTransitTowerCommValue = string.Empty; // Tower frequency cached at preTransit
    public string vfrTransitRadarCommName = string.Empty; // For "Calling {approach}"

    // Transit crossing-clearance state
    public bool vfrTransitCrossingApproved = false;
    public bool vfrTransitOrbiting = false;
    public bool vfrTransitEnteredAtz = false;
    public bool vfrTransitRecontactRadar = false;
    public bool transitReportsRequired = false;

    // VFR join-hold: call perpendicular to the active runway, hold VRP mode
    public bool vfrJoinCallbackPending = false;
    public bool vfrJoinHolding = false;
    public string vfrJoinHoldVrpName = string.Empty;
    public int vfrJoinHoldExpectZuluSecs = -1; // UTC seconds-of-day the traffic transits the VRP
    public int vfrJoinHoldJoinType = 0;        // 0 = non-overhead, 1 = overhead, 2 = deadside
    public bool vfrJoinHoldRevised = false;    // Revision allowance (single relaxed return)
    [System.NonSerialized] public float vfrJoinHoldStartTime = -1f; // game-time the hold began, for debug logging only (not parity-safe)
    public string vfrJoinHoldCommValue = string.Empty;

    public bool showLeaveZoneVrpMenu = false;
    public bool showLeaveZoneCompassMenu = false;
    public bool leaveZoneAwaitingRouting = false;
    public bool showRequestJoinSubMenu = false;
    public string requestedJoinVrpName = string.Empty;
    public bool showRunwayChangeSubMenu = false;
    /// <summary>
    /// Uses null, not an empty string, for "no request", and ResetVFRState restores null. Checks on
    /// it must therefore test for null.
    /// </summary>
    public string requestedRunwayChange = null;
    public bool hasReportedFinal = false;
    public VfrDepartureMenuStage vfrDepartureMenuStage = VfrDepartureMenuStage.None;
    public string requestedVfrDepartureDirection = null;
    public string requestedVfrDepartureVrp = null;
    public bool vfrHasReportFinalInstruction = false;
    public bool hasReceivedRunwayInfo = false;
    public bool hasReceivedQNH = false;
    public CircuitLeg lastKnownCircuitLeg = CircuitLeg.None;
    public string overrideCircuitDirection = null;  // Null = use airport default; "left"/"right" = hold-triggered override
    public bool joinDirectionFlipped = false;        // Which leg we're currently flying direction-flipped; null overrideCircuitDirection reverts

    public bool showUsAirborneDepartureMenu = false;
    public bool usAirborneDepartureWantsFF = false;
    public bool usAirborneDepartureCoordinated = false;

    public bool showArrivalIntentionSubMenu = false;
    public bool showJoinIntentionSubMenu = false;
    public bool showStartupIntentionSubMenu = false;
    public bool showTaxiIntentionSubMenu = false;
    public bool showIntersectionIntentionSubMenu = false;
    public bool showFfDepartureDirectionSubMenu = false;
    public bool showChangeIntentionSubMenu = false;

    // Circuit hold state (tower-controlled holding in the traffic pattern)
    [Header("VFR Circuit Hold")] public bool isExtendingDownwind = false;
    public bool isOrbiting = false;
    public bool hasCircuitHoldInstruction = false; // Returned around, waiting at a position
    public bool orbitAwaitingLegDeparture = false;
    public bool isVfrGoAround = false;
    public bool vfrSequencedAheadOfIfr = false; // "Continue X instead" decline accepted: VFR held ahead of IFR arrivals

    // Call-me VFR TIS handoff (in-sight issued immediately, aircraft calls back on activity)
    public bool awaitingTrafficInSightReport = false;
    public bool sequencedAwaitingClearance = false;

    // One-shot: atc asked the pilot to report TIS on downwind, matched in checkPilotTrafficInSight.
    public bool atcRequestedReportDownwind = false;

    // VFR landing intentions
    public VFRLandingIntention vfrLandingIntention = VFRLandingIntention.None;
    public VFRLandingIntention lastVfrLandingIntention = VFRLandingIntention.None;
    /// <summary>
    /// Display label for the current intention; for example, StopAndGo gives "Stop and Go". A value
    /// outside the enum gives "Unknown".
    /// </summary>
    public string vfrLandingIntentionText
    {
        get
        {
            switch (vfrLandingIntention)
            {
                case VFRLandingIntention.None:
                    return "None";
                case VFRLandingIntention.TouchAndGo:
                    return "Touch and Go";
                case VFRLandingIntention.LowApproach:
                    return "Low Approach";
                case VFRLandingIntention.FullStopLanding:
                    return "Full Stop Landing";
                case VFRLandingIntention.StopAndGo:
                    return "Stop and Go";
                case VFRLandingIntention.TheOption:
                    return "The Option";
                default:
                    return "Unknown";
            }
        }
    }

    // Pronoun-free fragment used in clearance prose where the pilot already knows whether this is an original clearance or a reclearance (e.g. buildVfrCircuitReEntryTransmission)
    public string vfrLandingClearanceText
    {
        // The default arm covers both None and FullStopLanding, so an aircraft with no stated
        // intention is cleared "to land"; TheOption gives "for the option".
        get
        {
            switch (vfrLandingIntention)
            {
                case VFRLandingIntention.TouchAndGo: return "touch and go";
                case VFRLandingIntention.LowApproach: return "low approach";
                case VFRLandingIntention.FullStopLanding: return "to land";
                case VFRLandingIntention.StopAndGo: return "stop and go";
                case VFRLandingIntention.TheOption: return "for the option";
                default: return "to land";
            }
        }
    }

    // VFR flight services
    [Header("VFR Flight Services")] public FlightServiceType flightServiceType = FlightServiceType.None;
    public FlightServiceType requestedFlightServiceType = FlightServiceType.None;
    public bool showFlightServiceSubMenu = false;
    public bool vfrAwaitingRequestChoice = false;
    public bool reducedTrafficInfo = false;
    public bool showChangingFrequencySubMenu = false;
    public string requestedFrequencyChangeStation = string.Empty;
    public string requestedFrequencyChangeComm = string.Empty;
    [System.NonSerialized] public float flightServiceStartTime = -1f;
    [System.NonSerialized] public string flightServiceCommValue = string.Empty;
    /// <summary>
    /// Keyed by an int target id. ResetFlightServiceState empties this in place rather than
    /// replacing it, and its null-conditional call tolerates a missing instance.
    /// </summary>
    [System.NonSerialized] public Dictionary<int, (float, float)> recentTrafficCallouts = new Dictionary<int, (float, float)>();
    [System.NonSerialized] public Dictionary<int, float> recentRiskAlerts = new Dictionary<int, float>();
    [System.NonSerialized] public float lastFlightInfoBroadcastTime = -1f;
    [System.NonSerialized] public int pendingTrafficResponseTargetId = 0;
    /// <summary>
    /// Emptied by ResetFlightServiceState, together with the callout and risk-alert maps, when
    /// flight service ends.
    /// </summary>
    [System.NonSerialized] public HashSet<int> sightedTraffic = new HashSet<int>();

    // Aerodrome service session state
    public AerodromeServiceStage aerodromeServiceStage = AerodromeServiceStage.None;
    public bool aerodromeServiceCircuits = false;
    public bool aerodromeServiceReportedLeaving = false;

    // UNICOM service state
    public bool showUnicomDepartSubMenu = false;
    public bool showUnicomTaxiSubMenu = false;
	/// <summary>
	/// -1 means no pattern menu call is pending. ResetVFRState restores -1.
	/// </summary>
	public int unicomPatternSubMenuCall = -1;
    public bool unicomTaxiedForCircuits = false;
    public bool unicomAirborneInRange = false;
    public bool unicomPostLanding = false;
	
    public bool aerodromeServiceAwaitingTrafficInfoMessage = false;
    public bool aerodromeServiceHoldingPosition = false;
    public bool aerodromeServiceTakingOffReported = false;
    public bool aerodromeServiceWasOnGround = true;      // Last-frame IsOnGround, drives air→ground edge for phase-ladder re-init after goAround
    public bool atcGreetingGiven = false;
    [System.NonSerialized] public int calledTrafficTargetId = 0;
    [System.NonSerialized] public float calledTrafficAt = -1f;
    [System.NonSerialized] public float lastTrafficCalloutTime = -1f;
    public bool vfrServiceAwaitingSquawk = false;
    public bool vfrDepartureHandedToApproach = false;
    public bool vfrDepartureCheckedInWithApproach = false;

    // Arrival zone departure handled by an arriving-zone approach. Did the
    // aircraft enter the departure zone after the transfer, and have we called
    // the approach about the boundary this aircraft is now approaching?
    // Mirrors usVfrDepartureBoundaryCalled on the arrival-zone branch.
    public bool vfrDepartureSeenInsideZone = false;
    public bool hasReportedDepartureZoneBoundary = false;

    // Airspace zone volume the aircraft is currently approaching
    [System.NonSerialized] public AirspaceVolume departureZoneVolume = null;

    // CAS exit announcement and choice state
    public bool vfrCasExitNoticeGiven = false;
    public bool vfrCasExitChoiceMade = false;
    public FlightServiceType vfrPostCasServiceChoice = FlightServiceType.None;
    public bool vfrGroundFlightFollowingRequested = false;
    public bool vfrTaxiWantsFF = false; // Arrivals: pilot tagged "FF to destination" at taxi; drives the post-land CAS modifier
    public bool vfrFfDestReleaseArmed = false; // FF→FF handoff transfers to the pilot's own destination tower rather than the approach-control defaults
    public string vfrGroundFfResolvedCommValue = string.Empty; // Exit-zone tower, resolved at taxi-out
    public string vfrGroundFfResolvedName = string.Empty;
    public string vfrDepartureAirportIcao = string.Empty;
    public string requestedIntersectionIcao = string.Empty; // Intersection Departure flags


    /// <summary>
    /// Both sides start at -1. A fresh aircraft with no assigned altitude therefore reads as "same"
    /// (-1 == -1), and so does one after ResetForLandedTaxi if nothing is assigned.
    /// </summary>
    public bool LastSpokenAltSame => lastSpokenAltitude == assignedAltitude;
    public bool LastSpokenSpeedSame => lastSpokenSpeed == assignedSpeed;
    
	
	/// <summary>
	/// IsNullOrEmpty treats both null and empty as no squawk.
	/// </summary>
	public bool HasAssignedSquawk => !string.IsNullOrEmpty(assignedSquawk);
    public bool HasAssignedRunway => !string.IsNullOrEmpty(assignedRunway);
    /// <summary>
    /// Example: with assignedAltitude 0 or -1 this is false; with 5000 it is true.
    /// </summary>
    public bool HasAssignedAlt => assignedAltitude != -1 && assignedAltitude != 0;
    public bool HasAssignedSpeed => assignedSpeed != -1 && assignedSpeed != 0;

    // Publish assignment in pilot-facing rules rather than radar rules. Chinese-metric airports fly odd thousands above 5,000 and even thousands below, so assignments snap to the nearest such level up front and every consumer is correct without re-deriving it.
    public void SetAssignedAltitude(int feet, bool useChineseMetric, float heading = -1f)
    {
        // When useChineseMetric is false the value is stored unchanged. Passing -1 or 0 then
        // leaves HasAssignedAlt false, which clears the assignment. The heading is passed straight
        // through to the snapping helper.
        assignedAltitude = useChineseMetric ? AltitudeUtilities.SnapToChineseLevel(feet, heading) : feet;
    }
      // ADVISORY: Timeout / pushback / ATC confirm. Pilot ack is voice-driven.
    public void ResetSquawkVerification()
    {
        // Only the verification and reminder state is cleared; assignedSquawk itself stays, so
        // HasAssignedSquawk is unchanged afterwards.
        verifiedAssignedSquawk = string.Empty;
        assignedSquawkAt = -1f;
        squawkNagCount = 0;
        lastSquawkNagAt = -1f;
    }
    /// <summary>
    /// -1 means not recorded. ResetForLandedTaxi restores -1 for both this and
    /// directInstructionTime.
    /// </summary>
    public float leavingStarInstructionTime = -1f;
    public float directInstructionTime = -1f;

    // When true, the "Beginning arc/vectors" speech is suppressed for the first vector
    // fired after a direct-to-waypoint clearance (e.g., "direct KEMMY"). The suppression
    // ends once the aircraft actually turns onto vectors (wasInVectorInstruction flips
    // true), so subsequent arc transitions and end-of-vectors statements announce normally.
    public bool suppressInitialVectorAfterDirect = false;
    /// <summary>
    /// -1 and empty mean nothing has been spoken yet. ResetForLandedTaxi restores these values, and
    /// they are the left-hand side of LastSpokenAltSame and LastSpokenSpeedSame.
    /// </summary>
    public int lastSpokenAltitude = -1;
    public int lastSpokenSpeed = -1;
    public string lastSpokenAltimeter = string.Empty;

    // Flags for Departure / Arrival Comms
    [Header("AI Traffic Flags")] public bool trafficCommunicationStarted = false;
    public bool trafficCommunicationComplete = false;
    public bool handedOffTower = false;
    public bool handedOffTracon = false;
    public bool handedOffCenter = false;
    public bool ifrClearanceRequestSubmitted = false;
    public bool takeoffRequestSubmitted = false;
    public bool taxiToRunwayRequestSubmitted = false;
    public bool taxiToGateRequestSubmitted = false;
    public bool pushbackRequestSubmitted = false;
    public bool isWaitingRunwayHoldShort = false;
    public bool blockedRunwayOnLanding = false;
    public bool clearOfRunwayLanding = false;
    public bool enteredGoAroundState = false;
    /// <summary>
    /// ResetForLandedTaxi nulls this and runwayThreshold at the same time as it clears their
    /// waiting flags.
    /// </summary>
    public Pathing.RunwayPath runwayHoldShort;
    public bool isWaitingRunwayThreshold = false;
    public Pathing.RunwayPath runwayThreshold;
    public WorldPosition runwayTakeoffPos;
    public Frequency lastAnnouncedFrequency;
    public bool destroyAtRunwayTurnoff = false;
    public bool hasNoTaxiPath = false;
    public WorldPosition turnoffProjectionPointTraffic;

    // Flags for specific APP vectoring actions
    public bool needsSpeakLeavingStar = false;
    [Header("Spoken Flags")] public bool hasSpokenRadarContact = false;
    public bool hasSpokenVectorsForApproach = false;
    public bool hasSpokenVectorsAirport = false;
    public bool hasSpokenOffCourse = false;
    public bool hasSpokenClearedLocalizer = false;
    public bool hasSpokenLeavingStar = false;
    public bool hasSpokenExpectStar = false;
    public bool hasSpokenClearedStar = false;
    public bool hasSpokenDescendViaStar = false;
    public bool hasCalledDirectToAirport = false;

    [Header("AI Traffic Takeoff Pitch")] public float takeoffPitchTimer = 0f;
    public bool startedTakeoffPitch = false;
    public bool isTakeoffPitchComplete = false;

    [Header("AI Traffic Landing Flare")] public float flareTimer = 0f;
    public bool startedFlare = false;
    public bool isFlareComplete = false;
    public bool groundFlareActive = false;

    // Taxi Wait
    [Space]
    public bool hasRoomToEnterHoldShortRunway = false;
    public bool isWaitingForTaxiAircraft = false;
    public Aircraft holdingForTaxiAircraft = null;
    public float waitingForTaxiAircraftTime = 0f;
    public bool hasIssuedBlockedTaxiWarning = false;
    public bool blockSpeedInstructions = false;
    public bool splineRegnerating = false;
    public bool forceSplineRegeneration = false;

    public bool isLiveFollow = false;       // spawnAircraft has wired queuedWp directly; bypasses anchor/splice/ensureQueuedWaypointAvailable
    public bool isToldToHoldTaxiPosition = false;
    public bool isWaitingForTaxiBlocker = false;

    // Ground pipeline diagnostic trace (writeStateDebug only)
    public string waitingForBlockerAircraft = string.Empty;
    public GroundHoldSource groundHoldSource = GroundHoldSource.None;
    public GroundInteractionType groundInteraction = GroundInteractionType.None;
    public string groundHoldOther = string.Empty;
    public GroundEscapeHatch groundArmedHatch = GroundEscapeHatch.None;
    public float groundHatchCountdown = -1f;

    // Resolver output snapshot
    public TrafficAI.TaxiDecisionKind groundResolverKind = TrafficAI.TaxiDecisionKind.Proceed;
    public GroundInteractionType groundResolverInteraction = GroundInteractionType.None;
    public string groundResolverOther = string.Empty;
    public bool groundResolverVocalize = false;
    public float groundResolverSpeed = 1f;
    /// <summary>
    /// Sets the length of the three parallel latch arrays below. Slot i in each array describes the
    /// same latch.
    /// </summary>
    public const int MergeLatchSlots = 3; // Per-pair anchor latches surviving resolvePairAction cycles (tickResolvePair clears pairResult on exit)
    /// <summary>
    /// The arrays are readonly references, so they are always these same instances, and
    /// ResetMergeLatch clears them in place. The explicit size must equal the number of initializer
    /// elements or the code won't compile, so changing MergeLatchSlots also means editing these
    /// three initializer lists.
    /// </summary>
    public readonly string[] mergeLatchOther = new string[MergeLatchSlots] { string.Empty, string.Empty, string.Empty };
    public readonly float[] mergeLatchPendingSince = new float[MergeLatchSlots] { -1f, -1f, -1f };
    public readonly float[] mergeLatchLastSeen = new float[MergeLatchSlots] { -1f, -1f, -1f };

    public string debugHoldReason = string.Empty; // AI debug-panel scratch, one tick only

    [Header("AI Traffic Debugging")] public bool skipPushback = false;

    public string intersectionTaxiwayIcao = string.Empty;

    /// <summary>
    /// playerData is needed to build runwayTakeoffPos at the origin. Every other field takes its
    /// initializer value.
    /// </summary>
    public AircraftStateFlags(PlayerData playerData)
    {
        runwayTakeoffPos = new WorldPosition(Vector3.zero, playerData);
    }

    /// <summary>
    /// Drops landing and approach-clearance progress so the approach sequence can be flown again.
    /// Both isGoingAround and wasGoingAround are set; ResetGoAroundState later clears only
    /// isGoingAround, so wasGoingAround stays true until ResetForLandedTaxi.
    /// </summary>
    public void SetToGoAroundState()
    {
        isGoingAround = true;
        wasGoingAround = true;
        hasLandingClearance = false;
        waitingCallFieldInSight = false;
        calledFieldInSight = false;
        calledEstablished = false;
        isClearedIaf = false;
        isClearedIf = false;
        hasDescentApproachTransition = false;
        currentVectorInstruction.ResetGaveLocalizerVector();
        // Set to true, not false, so the "vectors for approach" statement is treated as already
        // spoken during the go-around. Every neighbouring line resets to false instead.
        hasSpokenVectorsForApproach = true;
        hasGoAroundPassedAirport = false;
        centerAcknowledgeGoAround = false;
        hasSpokenClearedLocalizer = false;
        wasInVectorInstruction = false;
        hasEnteredVectorBetweenLegs = false;
    }

    /// <summary>
    /// Ends the active go-around but leaves wasGoingAround and the approach flags cleared by
    /// SetToGoAroundState untouched. goAroundCausedBy is emptied so the next go-around starts with
    /// no blocking callsign.
    /// </summary>
    public void ResetGoAroundState()
    {
        blockedRunwayOnLanding = false;
        landingDivergenceStartTime = -1f;
        isAssignedGoAroundPath = false;
        isGoingAround = false;
        enteredGoAroundState = false;
        goAroundCausedBy = string.Empty;
    }

    /// <summary>
    /// Clears departure, handoff, spoken-phrase and taxi-wait state after landing. isLandingPhase,
    /// hasLanded and hasTaxiInstructions are left alone, so ReturnFlightState can go on reporting
    /// TaxiIn.
    /// </summary>
    public void ResetForLandedTaxi()
    {
        holdShortRunwayInstruction = false;
        holdShortRunwayBacktrackInstruction = false;
        lineupAndWaitInstruction = false;
        isReadyForDeparture = false;
        isInDepartureQueue = false;
        hasTakeoffClearance = false;
        wrongfulTakeoffWarning = false;
        squawkReminder = false;
        transponderOffReminder = false;
        readyForRadarContact = false;
        givenRadarContact = false;
        isBacktrackDeparture = false;
        hasBacktrackInstruction = false;
        noDelayTakeoff = false;
        spawnedOnRunwayForDeparture = false;
        wasGoingAround = false;
        isLiveFollow = false;
        liveFollowExitRealtime = -1f;
        liveFollowExitCause = string.Empty;
        liveReanchorRealtime = -1f;
        liveStarReselected = false;
        pushbackHalt = false;
        waitingPushbackClearance = false;
        pushbackDeniedTime = -1f;
        pushbackFollowUpRefreshed = false;
        hasPushbackClearance = false;
        wrongfulPushbackWarning = false;
        ifrClearanceRequestSubmitted = false;
        takeoffRequestSubmitted = false;
        taxiToRunwayRequestSubmitted = false;
        pushbackRequestSubmitted = false;
        handedOffTower = false;
        handedOffTracon = false;
        handedOffCenter = false;
        hasSpokenRadarContact = false;
        hasSpokenVectorsForApproach = false;
        hasSpokenVectorsAirport = false;
        hasSpokenOffCourse = false;
        hasSpokenClearedLocalizer = false;
        hasSpokenLeavingStar = false;
        leavingStarInstructionTime = -1f;
        needsSpeakLeavingStar = false;
        suppressInitialVectorAfterDirect = false;
        directInstructionTime = -1f;
        hasSpokenExpectStar = false;
        hasSpokenClearedStar = false;
        hasSpokenDescendViaStar = false;
        hasCalledDirectToAirport = false;
        lastSpokenAltitude = -1;
        lastSpokenSpeed = -1;
        lastSpokenAltimeter = string.Empty;
        trafficCommunicationStarted = false;
        trafficCommunicationComplete = false;
        takeoffPitchTimer = 0f;
        startedTakeoffPitch = false;
        isTakeoffPitchComplete = false;
        // Kept true after landing. Every ReturnFlightState branch from Cruise down through
        // Pushback requires hasDescentInstruction to be false, so none of those departure phases
        // can be reported for this aircraft.
        hasDescentInstruction = true;
        hasDescentApproachTransition = false;
        sequencerSpeedActive = false;
        finalTaxiPoint = null;
        isWaitingRunwayHoldShort = false;
        runwayHoldShort = null;
        isWaitingRunwayThreshold = false;
        runwayThreshold = null;
        isWaitingForTaxiAircraft = false;
        holdingForTaxiAircraft = null;
        waitingForTaxiAircraftTime = 0f;
        hasIssuedBlockedTaxiWarning = false;
        isToldToHoldTaxiPosition = false;
        debugHoldReason = string.Empty;
        // The merge latches and ground trace are cleared through their own helpers, so these
        // resets stay in step with ResetMergeLatch and ResetGroundTrace.
        ResetMergeLatch();
        ResetGroundTrace();
    }

    /// <summary>
    /// Restores the same values as the field initializers: None, empty, -1, Proceed and a speed
    /// modifier of 1.
    /// </summary>
    public void ResetGroundTrace()
    {
        groundHoldSource = GroundHoldSource.None;
        groundInteraction = GroundInteractionType.None;
        groundHoldOther = string.Empty;
        groundArmedHatch = GroundEscapeHatch.None;
        groundHatchCountdown = -1f;
        groundResolverKind = TrafficAI.TaxiDecisionKind.Proceed;
        groundResolverInteraction = GroundInteractionType.None;
        groundResolverOther = string.Empty;
        groundResolverVocalize = false;
        groundResolverSpeed = 1f;
    }

    /// <summary>
    /// plan and, when planHasSid is true, plan.assignedSid must be non-null. A Vectors SID is
    /// checked before any altitude data, so it gets VectorsSid whatever its restrictions.
    /// </summary>
    public void SetIfrType(FlightPlan plan)
    {
        if (!plan.planHasSid)
        {
            ifrType = IfrType.NoSid;
        }
        else if (plan.assignedSid.Type == ProcedureRoute.ProcedureType.Vectors)
        {
            ifrType = IfrType.VectorsSid;
        }
        else if (plan.assignedSid.HasTopAltitude && plan.assignedSid.HasAltitudeRestrictions)
        {
            // Example: a SID with both a top altitude and restrictions lands here. A SID with
            // neither reaches the final else and gets RNavNoTopAltAndNoRestrictions.
            ifrType = IfrType.RNavHasTopAltAndHasRestrictions;
        }
        else if (!plan.assignedSid.HasTopAltitude && plan.assignedSid.HasAltitudeRestrictions)
        {
            ifrType = IfrType.RNavNoTopAltAndHasRestrictions;
        }
        else if (plan.assignedSid.HasTopAltitude && !plan.assignedSid.HasAltitudeRestrictions)
        {
            ifrType = IfrType.RNavHasTopAltAndNoRestrictions;
        }
        else
        {
            ifrType = IfrType.RNavNoTopAltAndNoRestrictions;
        }
    }

    /// <summary>
    /// Writes each of the MergeLatchSlots entries back to its initial value: an empty callsign and
    /// -1 times.
    /// </summary>
    public void ResetMergeLatch()
    {
        for (int i = 0; i < MergeLatchSlots; i++)
        {
            mergeLatchOther[i] = string.Empty;
            mergeLatchPendingSince[i] = -1f;
            mergeLatchLastSeen[i] = -1f;
        }
    }

    /// <summary>
    /// Copies a resolver decision into the snapshot fields. Only the other aircraft's callsign is
    /// kept, not a reference to it.
    /// </summary>
    public void SetGroundResolver(TrafficAI.TaxiDecision d)
    {
        groundResolverKind = d.Kind;
        groundResolverInteraction = d.Interaction;
        // Falls back to an empty string when the decision names no other aircraft, or when that
        // aircraft has no flight plan.
        groundResolverOther = d.Other != null && d.Other.FlightPlan != null ? d.Other.FlightPlan.planCallsign : string.Empty;
        groundResolverVocalize = d.Vocalize;
        groundResolverSpeed = d.SpeedModifier;
    }

    /// <summary>
    /// Overwrites all five hold-trace fields in one call, so stale values from an earlier hold
    /// can't mix with the new ones.
    /// </summary>
    public void SetGroundTrace(GroundHoldSource source, GroundInteractionType interaction, string other, GroundEscapeHatch hatch, float countdown)
    {
        groundHoldSource = source;
        groundInteraction = interaction;
        groundHoldOther = other;
        groundArmedHatch = hatch;
        groundHatchCountdown = countdown;
    }

    public void SetHasIFRClearance(bool cleared)
    {
        hasIfrClearance = cleared;
    }

    public void SetHasVFRStartupClearance(bool cleared)
    {
        hasStartupClearance = cleared;
    }

    public void SetHasVFRClearance(bool cleared)
    {
        hasVFRClearance = cleared;
    }

    public void SetLookingForVFRCircuits(bool cleared)
    {
        lookingForVFRCircuits = cleared;
    }

    public void SetLookingForVFRDeparture(bool cleared)
    {
        lookingForVFRDeparture = cleared;
    }

    /// <summary>
    /// Starts a circuit session without granting hasVFRClearance. Clearing both the current and
    /// last intention makes the pilot state a fresh landing intention.
    /// </summary>
    public void BeginCircuitSessionFromGround()
    {
        lookingForVFRCircuits = true;
        vfrLandingIntention = VFRLandingIntention.None;
        lastVfrLandingIntention = VFRLandingIntention.None;
    }

    /// <summary>
    /// Grants the VFR clearance together with the circuit mode and runway in one step.
    /// </summary>
    public void SetVFRCircuitActive(string circuitRunwayId, string airportIcao = null)
    {
        EventLogger.Log($"[VFR - Debug] SetVFRCircuitActive: runway={circuitRunwayId} airport={airportIcao}", true);
        hasVFRClearance = true;
        lookingForVFRCircuits = true;
        vfrCircuitRunway = circuitRunwayId;
        // A null or empty airportIcao keeps the previous owner instead of clearing it;
        // ResetVFRState doesn't touch this field.
        if (!string.IsNullOrEmpty(airportIcao)) vfrCircuitAirportIcao = airportIcao;
    }

    /// <summary>
    /// As with the circuit call, a null or empty ICAO leaves vfrDepartureAirportIcao as it was.
    /// </summary>
    public void SetVFRDepartureActive(string airportIcao = null)
    {
        EventLogger.Log($"[VFR - Debug] SetVFRDepartureActive (airport={airportIcao})", true);
        hasVFRClearance = true;
        lookingForVFRDeparture = true;
        if (!string.IsNullOrEmpty(airportIcao)) vfrDepartureAirportIcao = airportIcao;
    }

    /// <summary>
    /// Passing true down the chain clears hasVFRClearance in ResetVFRState. This method then also
    /// clears the landing-progress and VFR go-around flags, which the ground-arrival reset leaves
    /// as they are.
    /// </summary>
    public void ClearVFRForFrequencyChange()
    {
        EventLogger.Log("[VFR - Debug] ClearVFRForFrequencyChange", true);
        ResetForVFRGroundArrival(true);
        isLandingPhase = false;
        hasLanded = false;
        hasReportedClearOfRunway = false;
        isVfrGoAround = false;
    }

    /// <summary>
    /// Leaves the circuit itself active and clears only holding, orbiting and sequencing state.
    /// ResetVFRState and ResetForCircuitReEntry both call it.
    /// </summary>
    public void ResetCircuitHoldState()
    {
        EventLogger.Log($"[VFR - Debug] ResetCircuitHoldState (was extending={isExtendingDownwind}, orbiting={isOrbiting}, holdInst={hasCircuitHoldInstruction})", true);
        isExtendingDownwind = false;
        isOrbiting = false;
        hasCircuitHoldInstruction = false;
        orbitAwaitingLegDeparture = false;
        vfrSequencedAheadOfIfr = false;
        awaitingTrafficInSightReport = false;
        sequencedAwaitingClearance = false;
        vfrHasReportFinalInstruction = false;
    }

    /// <summary>
    /// Prepares another lap of the circuit. It clears the landing outcome and reports but keeps
    /// lookingForVFRCircuits, hasVFRClearance and vfrCircuitRunway, so the circuit session
    /// continues.
    /// </summary>
    public void ResetForCircuitReEntry()
    {
        EventLogger.Log($"[VFR - Debug] ResetForCircuitReEntry (landingIntention={vfrLandingIntention}, hadLandingClearance={hasLandingClearance})", true);
        isLandingPhase = false;
        hasLanded = false;
        hasReportedClearOfRunway = false;
        hasLandingClearance = false;
        blockedRunwayOnLanding = false;
        hasTaxiInstructions = false;
        vfrLandingIntention = VFRLandingIntention.None;
        hasReportedCircuitIntentions = false;
        showCircuitIntentionSubMenu = false;
        showChangeIntentionSubMenu = false;
        hasReportedFinal = false;
        atcRequestedReportDownwind = false;
        isOverheadJoin = false;
        hasReportedOverhead = false;
        hasReportedDeadside = false;

        // The override is tested before joinDirectionFlipped is cleared. Only an override that
        // came from a direction flip is dropped; an override set without a flip survives the
        // re-entry.
        if (joinDirectionFlipped) overrideCircuitDirection = null;
        joinDirectionFlipped = false;
        ResetIntersectionDepartureState();
        ResetCircuitHoldState();
    }

    /// <summary>
    /// removeClearance is passed through to ResetVFRState. This method adds the startup, taxi,
    /// landing and takeoff clearances and the intersection-departure state on top of that reset.
    /// </summary>
    public void ResetForVFRGroundArrival(bool removeClearance = false)
    {
        EventLogger.Log($"[VFR - Debug] ResetForVFRGroundArrival (removeClearance={removeClearance})", true);
        ResetVFRState(removeClearance);
        hasStartupClearance = false;
        hasTaxiInstructions = false;
        hasLandingClearance = false;
        blockedRunwayOnLanding = false;
        vfrLandingIntention = VFRLandingIntention.None;
        hasTakeoffClearance = false;
        isReadyForDeparture = false;
        ResetIntersectionDepartureState();
    }

    /// <summary>
    /// The broad VFR session reset. It closes every VFR sub-menu, clears join, zone and departure
    /// progress, and calls the transit, join-hold and circuit-hold resets. Flight-service fields
    /// are not touched here; ResetFlightServiceState handles those. hasVFRClearance is cleared only
    /// when removeClearance is true.
    /// </summary>
    public void ResetVFRState(bool removeClearance = false)
    {
        EventLogger.Log($"[VFR - Debug] ResetVFRState (removeClearance={removeClearance}, wasCircuits={lookingForVFRCircuits}, wasDeparture={lookingForVFRDeparture}, leg={lastKnownCircuitLeg})", true);
        lookingForVFRCircuits = false;
        lookingForVFRDeparture = false;
        usVfrDepartureClearanceIssued = false;
        usClosedTrafficRedirectIssued = false;
        usVfrDepartureWantsFF = false;
        usVfrDepartureBoundaryCalled = false;
        usAirspaceViolationCalled = false;
        usArrivalAwaitingSquawk = false;
        usArrivalTowerCommValue = string.Empty;
        usArrivalSatelliteIcao = string.Empty;
        hasReportedCircuitIntentions = false;
        showCircuitIntentionSubMenu = false;
        showStartupIntentionSubMenu = false;
        showTaxiIntentionSubMenu = false;
        showFfDepartureDirectionSubMenu = false;
        showUsAirborneDepartureMenu = false;
        usAirborneDepartureWantsFF = false;
        usAirborneDepartureCoordinated = false;
        showIntersectionIntentionSubMenu = false;
        showArrivalIntentionSubMenu = false;
        showChangeIntentionSubMenu = false;
        showJoinIntentionSubMenu = false;
        showRunwayChangeSubMenu = false;
        vfrDepartureMenuStage = VfrDepartureMenuStage.None;
        showFlightServiceSubMenu = false;
        vfrAwaitingRequestChoice = false;
        showUnicomDepartSubMenu = false;
        showUnicomTaxiSubMenu = false;
		unicomPatternSubMenuCall = -1;
        unicomTaxiedForCircuits = false;
        unicomAirborneInRange = false;
        unicomPostLanding = false;
        requestedRunwayChange = null;
        requestedVfrDepartureDirection = null;
        requestedVfrDepartureVrp = null;
        lastVfrLandingIntention = VFRLandingIntention.None;
        hasReportedFinal = false;
        vfrHasReportFinalInstruction = false;
        isOverheadJoin = false;
        hasReportedOverhead = false;
        hasReportedDeadside = false;
        hasVrpJoinRouting = false;
        joinRoutingVrpName = string.Empty;
        joinRoutingVrpLat = 0.0;
        joinRoutingVrpLon = 0.0;
        hasReportedJoinVrpOverhead = false;
        joinVrpInRange = false;
        arrivalZoneVolume = null;
        leaveZoneAwaitingRouting = false;
        showLeaveZoneVrpMenu = false;
        showLeaveZoneCompassMenu = false;
        hasVfrZoneClearance = false;
        hasReportedAerodromeInSight = false;
        aerodromeInSightInRange = false;
        vfrDepartureHandedToApproach = false;
        vfrDepartureCheckedInWithApproach = false;
        vfrDepartureSeenInsideZone = false;
        hasReportedDepartureZoneBoundary = false;
        departureZoneVolume = null;
        vfrCasExitNoticeGiven = false;
        vfrCasExitChoiceMade = false;
        vfrPostCasServiceChoice = FlightServiceType.None;
        vfrGroundFlightFollowingRequested = false;
        vfrTaxiWantsFF = false;
        vfrGroundFfResolvedCommValue = string.Empty;
        vfrGroundFfResolvedName = string.Empty;
        aerodromeServiceStage = AerodromeServiceStage.None;
        aerodromeServiceCircuits = false;
        aerodromeServiceReportedLeaving = false;
        showChangingFrequencySubMenu = false;
        requestedFrequencyChangeStation = string.Empty;
        requestedFrequencyChangeComm = string.Empty;
        aerodromeServiceAwaitingTrafficInfoMessage = false;
        aerodromeServiceHoldingPosition = false;
        aerodromeServiceTakingOffReported = false;
        vfrDepartureAirportIcao = string.Empty;
        atcGreetingGiven = false;
        // These three helpers run after the fields above have been cleared. Each one only writes
        // its own group, so the order among them doesn't change the result.
        ResetZoneTransitState();
        ResetJoinHoldState();
        showRequestJoinSubMenu = false;
        requestedJoinVrpName = string.Empty;
        hasReceivedRunwayInfo = false;
        hasReceivedQNH = false;
        lastKnownCircuitLeg = CircuitLeg.None;
        vfrCircuitRunway = string.Empty;
        overrideCircuitDirection = null;
        joinDirectionFlipped = false;
        ResetCircuitHoldState();
        if (removeClearance)
            hasVFRClearance = false;
    }

    /// <summary>
    /// Restores the intersection-departure fields to off, empty and zero TORA.
    /// </summary>
    public void ResetIntersectionDepartureState()
    {
        isIntersectionDeparture = false;
        intersectionTaxiwayIcao = string.Empty;
        intersectionToraFeet = 0;
        requestedIntersectionIcao = string.Empty;
    }

    /// <summary>
    /// Clears every zone-transit field, including the transit sub-menus, tower handoff and crossing
    /// state. preZoneFlightServiceType is returned to None.
    /// </summary>
    public void ResetZoneTransitState()
    {
        hasZoneTransitClearance = false;
        isTransitingZone = false;
        transitVrpEntryName = string.Empty;
        transitVrpEntryLat = 0.0;
        transitVrpEntryLon = 0.0;
        transitVrpExitName = string.Empty;
        transitVrpExitLat = 0.0;
        transitVrpExitLon = 0.0;
        hasReportedTransitEntry = false;
        hasReportedTransitExit = false;
        transitZoneEntered = false;
        vfrTransitAwaitingMessage = false;
        vfrTransitPendingClearance = false;
        preZoneFlightServiceType = FlightServiceType.None;
        showTransitVrpSubMenu = false;
        showTransitChangeVrpSubMenu = false;
        showClearOfRunwaySubMenu = false;
        transitChosenEntryVrpName = string.Empty;
        transitChosenExitVrpName = string.Empty;
        vfrTransitAwaitingSquawk = false;
        vfrTransitCommValue = string.Empty;
        vfrTransitRunwayId = string.Empty;
        vfrTransitHandedToTower = false;
        vfrTransitAwaitingTowerCheckIn = false;
        vfrTransitTowerCommValue = string.Empty;
        vfrTransitRadarCommName = string.Empty;
        vfrTransitCrossingApproved = false;
        vfrTransitOrbiting = false;
        vfrTransitEnteredAtz = false;
        vfrTransitRecontactRadar = false;
        transitReportsRequired = false;
    }

    /// <summary>
    /// Besides the hold fields, this also clears usArrivalAwaitingSquawk and
    /// usArrivalTowerCommValue. A join-hold reset on its own therefore drops a pending arrival
    /// squawk too.
    /// </summary>
    public void ResetJoinHoldState()
    {
        vfrJoinCallbackPending = false;
        vfrJoinHolding = false;
        vfrJoinHoldExpectZuluSecs = -1;
        vfrJoinHoldJoinType = 0;
        vfrJoinHoldVrpName = string.Empty;
        vfrJoinHoldRevised = false;
        vfrJoinHoldStartTime = -1f;
        vfrJoinHoldCommValue = string.Empty;
        usArrivalAwaitingSquawk = false;
        usArrivalTowerCommValue = string.Empty;
    }

    /// <summary>
    /// Ends the flight service and clears traffic-callout memory. With preserveBravoLayer true, the
    /// Bravo clearance, entry, track-loss and coordinated-airspace fields are kept, while the
    /// service type and everything else is still reset.
    /// </summary>
    public void ResetFlightServiceState(bool preserveBravoLayer = false)
    {
        reducedTrafficInfo = false;
        flightServiceType = FlightServiceType.None;
        requestedFlightServiceType = FlightServiceType.None;
        vfrServiceAwaitingSquawk = false;
        if (!preserveBravoLayer)
        {
            usFfBravoComplexName = string.Empty;
            usFfBravoCleared = false;
            usFfBravoEntered = false;
            usFfBravoTrackLostAt = -1f;
            usFfBravoClearedComplex = string.Empty;
            usFfBravoLeavingCalledComplex = string.Empty;
            usFfBravoSkimAdvisedComplex = string.Empty;
            usFfCoordinatedAirspaceName = string.Empty;
        }
        vfrFfHandoffToCommValue = string.Empty;
        vfrFfHandoffToIcao = string.Empty;
        vfrFfHandoffToName = string.Empty;
        vfrFfDestReleaseArmed = false;
        showAltitudeChangeSubMenu = false;
        altitudeChangeSubMenuIsClimb = false;
        usIdentGateCodeMatchedAt = -1f;
        usIdentRequested = false;
        showFlightServiceSubMenu = false;
        vfrAwaitingRequestChoice = false;
        showChangingFrequencySubMenu = false;
        requestedFrequencyChangeStation = string.Empty;
        requestedFrequencyChangeComm = string.Empty;
        aerodromeServiceAwaitingTrafficInfoMessage = false;
        aerodromeServiceHoldingPosition = false;
        // The null-conditional calls let this reset run even when one of the collections is
        // absent.
        recentTrafficCallouts?.Clear();
        recentRiskAlerts?.Clear();
        sightedTraffic?.Clear();
        pendingTrafficResponseTargetId = 0;
        calledTrafficTargetId = 0;
        calledTrafficAt = -1f;
        lastTrafficCalloutTime = -1f;
        flightServiceStartTime = -1f;
        flightServiceCommValue = string.Empty;
        lastFlightInfoBroadcastTime = -1f;
    }
    
    /// <summary>
    /// Checks run from most to least specific and the first match wins. Example: landed with taxi
    /// instructions gives TaxiIn; landed without them, and with hasDescentInstruction true, matches
    /// nothing below and ends at AtGate.
    /// </summary>
    public FlightState ReturnFlightState(AircraftData aircraftData)
    {
        bool isOnGround = aircraftData.IsOnGround;

        // Parked outranks every flag, so a parked aircraft is Shutdown whatever its clearances.
        if (aircraftData.IsParked) return FlightState.Shutdown;
        if (isLandingPhase && hasLanded && hasTaxiInstructions) return FlightState.TaxiIn;
        if (isLandingPhase && !hasLanded) return FlightState.Approach;
        // Any aircraft holding a descent instruction outside the landing phase is Descent. This
        // includes one that has not yet taken off.
        if (hasDescentInstruction && !isLandingPhase) return FlightState.Descent;
        // Cruise is tested before Climb, so once hasReachedCruise is set the aircraft never
        // reports Climb again.
        if (!hasDescentInstruction && hasReachedCruise) return FlightState.Cruise;
        if (!hasDescentInstruction && hasTakeoffClearance && !isOnGround) return FlightState.Climb;
        // Takeoff and Climb differ only in IsOnGround: the same takeoff clearance gives Takeoff on
        // the runway and Climb once airborne.
        if (!hasDescentInstruction && hasTakeoffClearance && isOnGround) return FlightState.Takeoff;
        if (!hasDescentInstruction && hasTaxiInstructions && !hasTakeoffClearance && isOnGround) return FlightState.TaxiOut;
        // Pushback applies only while no taxi instructions are held. Once taxi instructions
        // arrive, the TaxiOut check above matches first.
        if (!hasDescentInstruction && !hasTaxiInstructions && hasPushbackClearance && isOnGround) return FlightState.Pushback;

        return FlightState.AtGate;
    }
}
