/*
 * Sequences arriving traffic by speed control. Every three seconds it gathers airborne AI arrivals
 * and the player that have a runway and a live flight spline, groups them by destination and
 * runway, orders each group, and gives followers target ground speeds that keep wake separation
 * from the most constraining aircraft ahead. Targets become either silent desired-speed overrides
 * or assigned speeds whose radio call Update delivers later through the tuned controller.
 * SequenceState entries in trackedAircraft carry speeds and timers across cycles, while a
 * commitment and a ceiling hold the player's commands. The rebuilt per-runway arrival registry
 * lets CanFitArrival accept or refuse new arrivals.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using AICommunicationSystem;
using AICommunicationSystem.IFR;
using TrafficAI;

/// <summary>
/// Speeds held in SequenceState are ground-speed knots; each aircraft's
/// GroundSpeedDifferentialKnots is subtracted to get the indicated airspeed that is spoken or sent
/// to SetDesiredSpeed in m/s.
/// </summary>
public class AIAircraftSequencer : MonoBehaviour
{
    /// <summary>
    /// Returns the callsign of the aircraft that last constrained this AI's sequencer
    /// speed, if the AI is currently within a spacing sequence. Returns null if the AI
    /// is not sequenced or no recent constraint is known.
    /// </summary>
    public static string ReturnSpacingLeaderCallsign(Aircraft aircraft)
    {
        // Reads through the registered singleton, so with no enabled sequencer, or a null
        // aircraft, the answer is null.
        if (s_main == null || aircraft == null)
        {
            return null;
        }

        SequenceState state;
        // An aircraft the sequencer has never touched has no state and yields null.
        if (!s_main.trackedAircraft.TryGetValue(aircraft.GetInstanceID(), out state))
        {
            return null;
        }

        // The test is on commandedSpeedKnots, not isSequenced. An aircraft that is in a group but
        // flying without a sequencer restriction returns null, as does one released to normal
        // speed, since every release path sets the value to -1.
        if (state.commandedSpeedKnots <= 0)
        {
            return null;
        }

        // The callsign is written by EvaluateSpeedForEntry (the chosen leader, or null when there
        // is none) and by ApplyConvergenceConstraints (the other aircraft of a converging pair),
        // whichever ran last for this aircraft.
        if (!string.IsNullOrEmpty(state.lastConstrainingLeaderCallsign))
        {
            return state.lastConstrainingLeaderCallsign;
        }

        return null;
    }

    /// <summary>
    /// Source of the AI aircraft list; GatherSequenceEntries and WouldCreateCommittedTrackConflict
    /// both read its ActiveAircraft.
    /// </summary>
    [SerializeField] private AIAircraftManager aircraftManager = null;
    /// <summary>
    /// Supplies the player aircraft and its on-ground flag, which are merged into the candidate
    /// list each cycle.
    /// </summary>
    [SerializeField] private CommonData commonData = null;

    /// <summary>
    /// Seconds between full Evaluate passes; pending verbals are still processed every frame.
    /// </summary>
    private const float DutyCycleInterval = 3f;
    private float dutyCycleTimer = 0f;

    /// <summary>
    /// Minimum seconds between spoken commands for AI followers, and the wait before
    /// cleared-approach speed changes and releases; the player uses PlayerMinCommandInterval
    /// instead.
    /// </summary>
    private const float MinCommandInterval = 45f;
    /// <summary>
    /// Separation ratio (effective distance over required separation) below which a pair counts as
    /// critical: interval gates are bypassed and resume protection no longer holds.
    /// </summary>
    private const float CriticalSeparationRatio = 0.7f;
    /// <summary>
    /// Multiplier on required separation when the player is the leader, and the same-ETA multiplier
    /// in CanFitArrival; 5 NM required becomes 6 NM.
    /// </summary>
    private const float PlayerSeparationBuffer = 1.2f;
    /// <summary>
    /// Convergence triggers at three times the required separation, e.g. 4 NM required gives a 12
    /// NM trigger.
    /// </summary>
    private const float ConvergenceEarlyTrigger = 3f;
    private const float ConvergenceSameRouteRatio = 1.5f;
    /// <summary>
    /// Default merge speed that turns required separation into a time gap when the chosen leader is
    /// not on a converging course.
    /// </summary>
    private const float ConvergenceMergeSpeedKnots = 250f;
    /// <summary>
    /// Aircraft farther than this along track are not sequenced; CanFitArrival also uses it as the
    /// distance limit for queues of two or fewer slots.
    /// </summary>
    private const float MaxDistanceNM = 150f;
    /// <summary>
    /// Below this along-track distance an aircraft is left out of sequencing unless it is in
    /// landing phase or has speed instructions blocked.
    /// </summary>
    private const float MinDistanceNM = 2f;
    /// <summary>
    /// Inside this distance, when a follower is closer than required, the speed floor may drop to
    /// ten knots below the leader's ground speed so the gap can open.
    /// </summary>
    private const float DecelBlendStartNM = 30f;

    /// <summary>
    /// Zone boundaries: beyond 80 NM is the far zone, beyond 30 NM the mid zone, otherwise the
    /// close zone; a distance exactly on a boundary falls into the nearer zone.
    /// </summary>
    private const float FarZoneMinNM = 80f;
    private const float MidZoneMinNM = 30f;
    /// <summary>
    /// Knots taken off the leader's ground speed when a follower is inside required separation, by
    /// zone. The value 10 of CloseZoneReduction is also reused as a 10 NM sort threshold and a 10
    /// kt minimum ground speed.
    /// </summary>
    private const float FarZoneReduction = 20f;
    private const float MidZoneReduction = 15f;
    private const float CloseZoneReduction = 10f;
    /// <summary>
    /// Ground-speed floors for the far and mid zones; in the close zone the floor is the estimated
    /// final approach speed.
    /// </summary>
    private const float FarZoneFloor = 200f;
    private const float MidZoneFloor = 170f;
    /// <summary>
    /// Altitude floors for indicated airspeed: above 20000 ft at least 250 kt, above 10000 ft at
    /// least 220 kt, lower down only the approach speed.
    /// </summary>
    private const float HighAltitudeIasFloorKnots = 250f;
    private const float MidAltitudeIasFloorKnots = 220f;
    private const float HighAltitudeFloorFeet = 20000f;
    private const float MidAltitudeFloorFeet = 10000f;

    // Max IAS below airframe ceiling the far-zone floor may sit, so spacing pressure
    // cannot freeze an AI at a commanded speed far above what it can physically hold.
    private const float FarZoneMaxReductionFromProfileKnots = 30f;

    // Minimum drift between log cadences so the same residual value is not logged every cycle.
    private const float ResidualLogStepSeconds = 30f;
    /// <summary>
    /// Lowest value a close follower's floor may take when it is dropped below its leader's ground
    /// speed.
    /// </summary>
    private const float AbsoluteMinSpeedKnots = 110f;
    /// <summary>
    /// CanFitArrival refuses a ninth slot on the same airport and runway key.
    /// </summary>
    private const int MaxArrivalsPerRunway = 8;
    /// <summary>
    /// Player release thresholds by zone (close 1.5, mid 1.3, far 1.15): the player is freed only
    /// once separation reaches this multiple of required, higher than the AI values in
    /// GetReleaseThreshold.
    /// </summary>
    private const float PlayerCloseReleaseThreshold = 1.5f;
    private const float PlayerMidReleaseThreshold = 1.300f;
    private const float PlayerFarReleaseThreshold = 1.150f;
    /// <summary>
    /// Player commands are spoken at most every 90 s unless separation is critical.
    /// </summary>
    private const float PlayerMinCommandInterval = 90f;
    /// <summary>
    /// Knots by which ApplyPlayerComfortAdjustments speeds up the aircraft ahead of a restricted
    /// player.
    /// </summary>
    private const float PlayerComfortNudgeKnots = 15f;
    private const float PlayerComfortAggressiveNudgeKnots = 30f;
    /// <summary>
    /// Within 30 s of the last command, critical-separation changes smaller than 30 kt (player) or
    /// 20 kt (AI) are not spoken.
    /// </summary>
    private const float PlayerCriticalMinVerbalInterval = 30f;
    /// <summary>
    /// After a release the player is left alone for 60 s and AI for 30 s, unless separation becomes
    /// critical.
    /// </summary>
    private const float PlayerResumeProtectionSeconds = 60f;
    private const float AICriticalMinVerbalInterval = 30f;
    private const int AICriticalMinSpeedDelta = 20;
    /// <summary>
    /// Minimum spacing between spoken AI instructions across all aircraft; the player's
    /// instructions ignore it but restart it when delivered.
    /// </summary>
    private const float GlobalVerbalMinGap = 15f;
    private const float AIResumeProtectionSeconds = 30f;
    /// <summary>
    /// Ratio at or above which an AI follower in the release band is fully released rather than
    /// matched to its leader's ground speed.
    /// </summary>
    private const float AIHardReleaseThreshold = 1.5f;
    /// <summary>
    /// Target changes smaller than 20 kt from the current commanded speed are ignored while
    /// separation is not critical.
    /// </summary>
    private const int SpeedDeadBandKnots = 20;
    /// <summary>
    /// A path stretch is tried only after a residual delay of at least 45 s persists for three
    /// consecutive cycles.
    /// </summary>
    private const float StretchMinResidualSeconds = 45f;
    private const int StretchHysteresisCycles = 3;
    /// <summary>
    /// A player commitment lasts at most 180 s and counts as complied once airspeed is within 15 kt
    /// of the committed value; releasing the player needs two consecutive cycles above the
    /// threshold.
    /// </summary>
    private const float PlayerCommitmentTimeout = 180f;
    private const float PlayerComplianceThreshold = 15f;
    private const int PlayerStableReleaseCycles = 2;

    /// <summary>
    /// Player destination and runway cached each Evaluate; ShouldSuppressVerbal compares AI against
    /// them, and null means every AI verbal is suppressed.
    /// </summary>
    private string playerDestIcao = null;
    private string playerAssignedRunway = null;

    /// <summary>
    /// Per-aircraft memory kept across cycles. Speeds are ground-speed knots with -1 meaning no
    /// restriction; times are Time.time seconds with -999 meaning never.
    /// </summary>
    private class SequenceState
    {
        public Aircraft aircraft;
        /// <summary>
        /// Last target stored by the command, override and release paths; a positive value means
        /// the sequencer is holding this aircraft.
        /// </summary>
        public int commandedSpeedKnots = -1;
        /// <summary>
        /// Set by IssueSpeedCommand and the release paths but not by silent overrides, so interval
        /// gates measure from the last spoken or released command.
        /// </summary>
        public float commandedTime = -999f;
        public bool verbalDelivered = false;
        public bool convergenceConstrained = false;
        public float convergenceConstrainedTime = -999f;
        /// <summary>
        /// Time of the last release; drives the resume-protection windows and the same-frame skip
        /// in ApplyConvergenceConstraints.
        /// </summary>
        public float lastResumeTime = -999f;
        /// <summary>
        /// Speed held just before the last release, used as the reference for chatter checks when
        /// no speed is currently commanded.
        /// </summary>
        public int lastCommandedBeforeResume = -1;
        /// <summary>
        /// True while the aircraft is sequenced; ReleaseUnsequencedAircraft acts on states that are
        /// true but whose aircraft was not sequenced this cycle.
        /// </summary>
        public bool isSequenced = false;
        public string lastConstrainingLeaderCallsign = null;
        /// <summary>
        /// Instance ID of the leader chosen by EvaluateSpeedForEntry, -1 if none;
        /// EvaluatePlayerSpeed copies it into the commitment.
        /// </summary>
        public int lastConstrainingLeaderId = -1;
        /// <summary>
        /// Residual-delay bookkeeping for path stretching: last computed shortfall, consecutive
        /// qualifying cycles, whether a stretch succeeded, and the last value written to the log.
        /// </summary>
        public float residualDelaySeconds = 0f;
        public int residualDelayCycles = 0;
        public bool stretchIssued = false;
        public float lastLoggedResidualSeconds = 0f;
    }

    /// <summary>
    /// Keyed by GetInstanceID; entries are added lazily by the evaluation methods and removed only
    /// by CleanupStaleStates.
    /// </summary>
    private readonly Dictionary<int, SequenceState> trackedAircraft = new Dictionary<int, SequenceState>();

    /// <summary>
    /// Holds a spoken player speed until the player complies, its leader leaves the sequence, or
    /// 180 s pass, so the player is not handed a new speed every cycle.
    /// </summary>
    private class PlayerSpeedCommitment
    {
        public bool isActive = false;
        public int committedSpeed = 0;
        public int constrainingLeaderInstanceId = -1;
        public float commitTime = 0f;
        public int consecutiveReleaseCycles = 0;
    }
    private PlayerSpeedCommitment playerCommitment = new PlayerSpeedCommitment();
    /// <summary>
    /// Cap applied inside IssueSpeedCommand for the player only, with int.MaxValue meaning none. It
    /// is set just before a call and reset right after, so it never outlives one evaluation.
    /// </summary>
    private int playerSpeedCeiling = int.MaxValue;

    /// <summary>
    /// Player ETA in seconds from this cycle's entry, -1 when there is no player; used by the
    /// 300-second window in ShouldSuppressVerbal.
    /// </summary>
    private float playerEtaSeconds = -1f;

    /// <summary>
    /// A spoken speed instruction waiting for delivery; speedKnots is indicated airspeed rounded to
    /// 10 kt and must still match the aircraft's assignedSpeed when delivered.
    /// </summary>
    private class PendingVerbal
    {
        public Aircraft aircraft;
        public int speedKnots;
    }

    /// <summary>
    /// Per-cycle snapshot of one candidate aircraft, recreated on every gather and reordered and
    /// tagged by the ordering helpers.
    /// </summary>
    private class SequenceEntry
    {
        public Aircraft aircraft;
        public float trackDistanceNM;
        public float groundSpeedKnots;
        public float etaSeconds;
        public float targetEtaSeconds;
        public float finalApproachSpeedKnots;
        public bool isPlayer;
        public bool noCommand;
        public bool isOnFinal;
        public bool isOnCommittedTrack;
        /// <summary>
        /// Root index from the union-find in ComputeCommittedTrackGroups, meaningful only within
        /// the list it was computed for; -1 when not on a shared final track.
        /// </summary>
        public int committedGroupId = -1;
    }

    /// <summary>
    /// Registry record for one arrival on an airport and runway key. instanceId -1 marks a pending
    /// reservation from CanFitArrival that expires 60 s after createdTime; live slots leave
    /// createdTime at its default.
    /// </summary>
    public struct ArrivalSlot
    {
        public int instanceId;
        public float trackDistanceNM;
        public float groundSpeedKnots;
        public float etaSeconds;
        public AircraftData.WakeDesignation wakeCategory;
        public bool isPlayer;
        public Vector3 position;
        public string callsign;
        public float createdTime;
        public bool etaFromSpline;
    }

    /// <summary>
    /// At most one queued verbal per aircraft; QueueVerbalCommand replaces older ones.
    /// </summary>
    private readonly List<PendingVerbal> pendingVerbals = new List<PendingVerbal>();
    /// <summary>
    /// Instance IDs that reached the spoken path of IssueSpeedCommand this cycle, letting
    /// ApplyConvergenceConstraints revise that command silently instead of queuing a second one.
    /// </summary>
    private readonly HashSet<int> commandedThisCycle = new HashSet<int>();
    private float lastGlobalVerbalTime = -999f;
    private readonly List<DebugEntry> debugEntries = new List<DebugEntry>();
    /// <summary>
    /// Reused scratch collections; gatherEntriesScratch is the very list GatherSequenceEntries
    /// returns, so its contents are valid only until the next gather.
    /// </summary>
    private readonly HashSet<int> emptySequencedSet = new HashSet<int>();
    private readonly List<SequenceEntry> gatherEntriesScratch = new List<SequenceEntry>();
    private readonly List<Aircraft> gatherActiveScratch = new List<Aircraft>();
    private readonly List<int> staleKeysScratch = new List<int>();
    /// <summary>
    /// Keys are destination ICAO and runway joined by an underscore, the same format Evaluate and
    /// CanFitArrival build.
    /// </summary>
    private readonly Dictionary<string, List<ArrivalSlot>> arrivalRegistry =
        new Dictionary<string, List<ArrivalSlot>>();

    // Main-thread singleton instance, registered in OnEnable, cleared in OnDisable. Set
    // on Unity's main thread and read from it, so no synchronization is required.
    private static AIAircraftSequencer s_main;

    /// <summary>
    /// Starting the timer at the current time delays the first Evaluate by one duty cycle.
    /// </summary>
    private void Start()
    {
        dutyCycleTimer = Time.time;
    }

    private void Update()
    {
        // Runs every frame so queued instructions go out as soon as the controller accepts them
        // and rate limits allow.
        ProcessPendingVerbals();

        if (Time.time - dutyCycleTimer < DutyCycleInterval)
        {
            return;
        }
        // Reset to now instead of advancing by the interval, so a long frame never triggers
        // back-to-back evaluations; the spacing is at least three seconds.
        dutyCycleTimer = Time.time;

        Evaluate();
    }

    private void OnEnable()
    {
        // The last enabled instance wins; OnDisable clears the field only if it still points at
        // this instance, so disabling an older one cannot clear a newer registration.
        s_main = this;
    }

    private void OnDisable()
    {
        if (s_main == this)
        {
            s_main = null;
        }
    }

    /// <summary>
    /// One sequencing pass. Groups are ordered before speeds are evaluated, followers before
    /// convergence constraints (which read commandedThisCycle), and the registry is refreshed
    /// before release and cleanup.
    /// </summary>
    private void Evaluate()
    {
        debugEntries.Clear();
        commandedThisCycle.Clear();

        // The returned list is the reused scratch list, not a copy.
        List<SequenceEntry> sequence = GatherSequenceEntries();
        // With nothing to sequence, every previously sequenced aircraft is released through an
        // empty set and the arrival registry is left as it was.
        if (sequence.Count == 0)
        {
            emptySequencedSet.Clear();
            ReleaseUnsequencedAircraft(emptySequencedSet);
            CleanupStaleStates();
            return;
        }

        // Cache player's destination and runway for arrival verbal matching
        playerDestIcao = null;
        // Cleared first so a cycle without the player leaves these null and -1, which makes
        // ShouldSuppressVerbal silence all AI verbals.
        playerAssignedRunway = null;
        playerEtaSeconds = -1f;
        // Only the first player entry is used.
        for (int i = 0; i < sequence.Count; i++)
        {
            if (sequence[i].isPlayer)
            {
                playerDestIcao = sequence[i].aircraft.FlightPlan.planDestinationIcao;
                playerAssignedRunway = sequence[i].aircraft.AircraftStateFlags.assignedRunway;
                playerEtaSeconds = sequence[i].etaSeconds;
                break;
            }
        }

        // Groups by destination plus runway; aircraft with an empty runway are left out.
        Dictionary<string, List<SequenceEntry>> runwayGroups = new Dictionary<string, List<SequenceEntry>>();
        for (int i = 0; i < sequence.Count; i++)
        {
            string rw = sequence[i].aircraft.AircraftStateFlags.assignedRunway;
            if (!string.IsNullOrEmpty(rw))
            {
                string groupKey = sequence[i].aircraft.FlightPlan.planDestinationIcao + "_" + rw;
                if (!runwayGroups.ContainsKey(groupKey))
                {
                    runwayGroups[groupKey] = new List<SequenceEntry>();
                }
                runwayGroups[groupKey].Add(sequence[i]);
            }
        }

        // Track which aircraft IDs are actively sequenced this cycle
        HashSet<int> sequencedThisCycle = new HashSet<int>();

        // Single-aircraft groups get no speed logic and their aircraft are not added to
        // sequencedThisCycle, so one that was sequenced before is released; the group still feeds
        // the arrival registry.
        foreach (KeyValuePair<string, List<SequenceEntry>> kvp in runwayGroups)
        {
            List<SequenceEntry> entries = kvp.Value;
            if (entries.Count < 2)
            {
                continue;
            }

            // Primary order is ETA, ties broken by track distance. When both aircraft are within
            // 10 NM track distance alone decides, e.g. 4 NM sorts ahead of 6 NM even if its ETA is
            // later.
            entries.Sort((a, b) =>
            {
                bool aInCloseZone = a.trackDistanceNM < CloseZoneReduction;
                bool bInCloseZone = b.trackDistanceNM < CloseZoneReduction;
                // Only override spline-derived ETA vs track order when BOTH aircraft are inside the
                // close zone (very short finals where coarse ETA granularity leaves overtakes unflagged).
                if (aInCloseZone && bInCloseZone)
                {
                    return a.trackDistanceNM.CompareTo(b.trackDistanceNM);
                }
                int byEta = a.etaSeconds.CompareTo(b.etaSeconds);
                if (byEta == 0)
                {
                    return a.trackDistanceNM.CompareTo(b.trackDistanceNM);
                }
                return byEta;
            });

            // Three ordering passes in this order: adjacent swaps by track distance within 15 NM,
            // shared-final-track grouping, then reordering each group by track distance.
            // CorrectCommittedTrackOrder needs the group IDs the second pass writes.
            StabilizeCloseTrackOrder(entries);
            ComputeCommittedTrackGroups(entries);
            CorrectCommittedTrackOrder(entries);

            // Leader is always sequenced, even in landing phase — it keeps flying normally
            int leaderId = entries[0].aircraft.GetInstanceID();
            sequencedThisCycle.Add(leaderId);

            // A player at the head of the group has nobody to follow, so any held commitment is
            // dropped.
            if (entries[0].isPlayer && playerCommitment.isActive)
            {
                playerCommitment.isActive = false;
            }

            // The leader is adjusted only if it already has state, e.g. from an earlier cycle as a
            // follower; no state is created for it here.
            if (trackedAircraft.TryGetValue(leaderId, out SequenceState leaderState))
            {
                leaderState.isSequenced = true;
                // A leader still under a sequencer speed is released once inside 5 NM.
                if (leaderState.commandedSpeedKnots > 0 && entries[0].trackDistanceNM < 5f)
                {
                    if (entries[0].aircraft.IsPlayer)
                    {
                        // Do not release the player's speed restriction until approach
                        // clearance has been issued.
                        bool playerBlockedBeforeApproach = HasApproachClearanceBeenIssued(entries[0].aircraft);
                        // playerBlockedBeforeApproach is true when clearance has been issued, so
                        // the player is released only after IF, IAF or field-in-sight clearance.
                        if (playerBlockedBeforeApproach)
                        {
                            IssueResumeNormalSpeed(entries[0].aircraft, leaderState);
                        }
                    }
                    else
                    {
                        IssueResumeNormalSpeed(entries[0].aircraft, leaderState);
                    }
                }
                else if (entries[0].aircraft.AircraftData.Altitude < MidAltitudeFloorFeet && leaderState.commandedSpeedKnots > 250)
                {
                    IssueSpeedCommand(entries[0].aircraft, 250, leaderState);
                }
            }

            // Followers
            for (int i = 1; i < entries.Count; i++)
            {
                int followerId = entries[i].aircraft.GetInstanceID();
                sequencedThisCycle.Add(followerId);

                // EvaluatePlayerSpeed handles state creation internally
                if (entries[i].isPlayer)
                {
                    EvaluatePlayerSpeed(entries, i);
                }
                else
                {
                    EvaluateSpeedForEntry(entries, i);
                }
            }

            // Runs after all followers so it can revise speeds already commanded this cycle; the
            // comfort step then reads the resulting flags.
            ApplyConvergenceConstraints(entries);
            ApplyPlayerComfortAdjustments(entries);
        }

        // The registry is rebuilt from every group, including single-aircraft ones.
        RefreshArrivalRegistry(runwayGroups);
        ReleaseUnsequencedAircraft(sequencedThisCycle);
        CleanupStaleStates();
    }

    /// <summary>
    /// Builds the cycle's candidates. Filters in order: airborne and not enroute traffic, assigned
    /// runway, live spline not done, 0 to 150 NM along track, not under 2 NM unless decelerating,
    /// AI beyond 50 NM descending or landing, ground speed at least 10 kt.
    /// </summary>
    private List<SequenceEntry> GatherSequenceEntries()
    {
        gatherEntriesScratch.Clear();
        List<SequenceEntry> entries = gatherEntriesScratch;

        gatherActiveScratch.Clear();
        ReadOnlyCollection<Aircraft> allAI = aircraftManager.ActiveAircraft;
        for (int i = 0; i < allAI.Count; i++)
        {
            Aircraft a = allAI[i];
            if (!a.AircraftData.IsOnGround && !a.AircraftData.IsEnrouteTraffic)
            {
                gatherActiveScratch.Add(a);
            }
        }
        List<Aircraft> combined = gatherActiveScratch;

        // The player is added only when present, airborne and not already in the AI list, so it
        // never appears twice.
        if (commonData.PlayerData.playerAircraft && !commonData.PlayerData.isOnGround && !combined.Contains(commonData.PlayerData.playerAircraft))
        {
            combined.Add(commonData.PlayerData.playerAircraft);
        }

        for (int c = 0; c < combined.Count; c++)
        {
            Aircraft aircraft = combined[c];
            if (string.IsNullOrEmpty(aircraft.AircraftStateFlags.assignedRunway))
            {
                continue;
            }

            FlightSpline spline = aircraft.FlightSplineLink;
            if (spline == null || !spline.HasFlightSpline || spline.IsDone)
            {
                continue;
            }

            if (aircraft.IsPlayer)
            {
                // The player's spline parameter is resynchronised from its current position before
                // distance and ETA are queried.
                spline.SetSplineTFromPosition(aircraft.AnchorCoord, aircraft.transform.position, out _);
            }

            float trackDistanceNM = aircraft.DistanceToDestinationNm();
            // A negative distance is treated as unknown and skipped.
            if (trackDistanceNM < 0f || trackDistanceNM > MaxDistanceNM)
            {
                continue;
            }

            // Landing-phase or speed-blocked aircraft stay in the sequence below 2 NM so they can
            // still act as leaders.
            bool inDecelPhase = aircraft.AircraftStateFlags.isLandingPhase
                || aircraft.AircraftStateFlags.blockSpeedInstructions;
            if (trackDistanceNM < MinDistanceNM && !inDecelPhase)
            {
                continue;
            }

            // AI more than 50 NM out count only in the descend or land substates; a missing logic
            // controller gives a null substate and is skipped.
            if (!aircraft.IsPlayer && trackDistanceNM > 50f)
            {
                string substate = aircraft.AILogicController?.Substate;
                if (substate != "DescendFlightState" && substate != "LandFlightState")
                {
                    continue;
                }
            }

            float currentGroundSpeed = aircraft.AircraftData.GroundSpeedKnots;
            // Below 10 kt the aircraft is skipped, which also keeps the fallback ETA division away
            // from zero.
            if (currentGroundSpeed < CloseZoneReduction)
            {
                continue;
            }
            float estimatedApproachSpeed = EstimateFinalApproachSpeed(aircraft);

            // Aircraft that cannot take speed commands: blocked ones, and landing-phase ones
            // already below 95 kt ground speed.
            bool noCommand = aircraft.AircraftStateFlags.blockSpeedInstructions
                || (aircraft.AircraftStateFlags.isLandingPhase && currentGroundSpeed < 95f);

            // Fallback ETA when the spline gives none: distance over speed times 3600, e.g. 30 NM
            // at 240 kt is 450 s. A noCommand aircraft is assumed to fly at least its approach
            // speed.
            float eta = aircraft.EtaToDestinationSeconds();
            float targetEta;
            if (eta > 0f)
            {
                // The spline-integrated ETA wins whenever it is available.
                targetEta = eta;
            }
            else
            {
                float assumedSpeed = noCommand
                    ? Mathf.Max(currentGroundSpeed, estimatedApproachSpeed)
                    : currentGroundSpeed;
                targetEta = trackDistanceNM / assumedSpeed * 3600f;
            }

            // etaSeconds and targetEtaSeconds start equal; isOnFinal is false when there is no
            // waypoint path.
            entries.Add(new SequenceEntry
            {
                aircraft = aircraft,
                trackDistanceNM = trackDistanceNM,
                groundSpeedKnots = currentGroundSpeed,
                etaSeconds = targetEta,
                targetEtaSeconds = targetEta,
                finalApproachSpeedKnots = estimatedApproachSpeed,
                isPlayer = aircraft.IsPlayer,
                noCommand = noCommand,
                isOnFinal = aircraft.WaypointPath?.CurrentWaypoint.isFinal ?? false
            });
        }

        return entries;
    }

    /// <summary>
    /// Checks every pair in one ordered group for aircraft converging from different directions and
    /// slows the trailing one; pairs flying roughly the same route are left to
    /// EvaluateSpeedForEntry.
    /// </summary>
    private void ApplyConvergenceConstraints(List<SequenceEntry> sequence)
    {
        HashSet<int> constrainedThisCycle = new HashSet<int>();

        for (int nearIdx = 0; nearIdx < sequence.Count; nearIdx++)
        {
            // Grounded aircraft and those within 1 NM never form part of a pair.
            if (sequence[nearIdx].aircraft.AircraftData.IsOnGround || sequence[nearIdx].trackDistanceNM < 1f)
            {
                continue;
            }

            for (int farIdx = nearIdx + 1; farIdx < sequence.Count; farIdx++)
            {
                if (sequence[farIdx].aircraft.AircraftData.IsOnGround || sequence[farIdx].trackDistanceNM < 1f)
                {
                    continue;
                }

                float physicalNM = WorldDistanceToNM(Vector3.Distance(
                    sequence[nearIdx].aircraft.transform.position,
                    sequence[farIdx].aircraft.transform.position));
                float alongPathNM = Mathf.Abs(sequence[nearIdx].trackDistanceNM - sequence[farIdx].trackDistanceNM);
                // Same-route test: if the aircraft are more than 0.5 NM apart along track and the
                // straight-line gap is at most 1.5 times that, they are skipped. E.g. 10 NM along
                // track and 12 NM apart is skipped; 20 NM apart is checked.
                if (alongPathNM > 0.5f && physicalNM <= alongPathNM * 1.500f)
                {
                    continue;
                }

                // Required separation uses the earlier-sorted aircraft as leading; the trigger is
                // three times it, e.g. Heavy then Medium gives 5 NM and a 15 NM trigger.
                float requiredSeparationNM = DetermineRequiredSeparation(
                    sequence[nearIdx].aircraft.AircraftData.AirframeWakeType,
                    sequence[farIdx].aircraft.AircraftData.AirframeWakeType);
                float convergenceTriggerNM = requiredSeparationNM * ConvergenceEarlyTrigger;

                if (physicalNM >= convergenceTriggerNM)
                {
                    continue;
                }

                // The trailing (wake-conservative) aircraft is the one that must be slowed.
                // Normally that's the farther-from-threshold one, but when an aircraft inside
                // this pair has no command authority (noCommand) we defer to the other so the
                // protective speed is not dropped on exactly the aircraft that cannot receive it.
                AIAircraftSequencer.SequenceEntry firstNearCandidate = sequence[nearIdx].trackDistanceNM >= sequence[farIdx].trackDistanceNM ? sequence[nearIdx] : sequence[farIdx];
                AIAircraftSequencer.SequenceEntry secondFarCandidate = object.ReferenceEquals(firstNearCandidate, sequence[nearIdx]) ? sequence[farIdx] : sequence[nearIdx];
                if (firstNearCandidate.noCommand)
                {
                    (firstNearCandidate, secondFarCandidate) = (secondFarCandidate, firstNearCandidate);
                }
                SequenceEntry nearEntry = firstNearCandidate;
                SequenceEntry farEntry = secondFarCandidate;

                if (nearEntry.noCommand)
                {
                    continue;
                }

                Aircraft nearAircraft = nearEntry.aircraft;
                // Speed-blocked aircraft are left alone as well.
                if (nearAircraft.AircraftStateFlags.blockSpeedInstructions)
                {
                    continue;
                }

                // A cleared aircraft on or near final already at required separation is not slowed
                // further.
                if (IsOnOrApproachingFinal(nearAircraft) && HasApproachClearanceBeenIssued(nearAircraft)
                    && physicalNM >= requiredSeparationNM)
                {
                    continue;
                }

                int nearId = nearAircraft.GetInstanceID();
                // State is created here if missing, so convergence can constrain an aircraft
                // EvaluateSpeedForEntry has not tracked, such as a group leader.
                if (!trackedAircraft.TryGetValue(nearId, out SequenceState nearTracked))
                {
                    nearTracked = new SequenceState { aircraft = nearAircraft };
                    trackedAircraft[nearId] = nearTracked;
                }
                // Skips an aircraft released at this same Time.time, i.e. earlier in this cycle,
                // so a release is not immediately undone.
                if (nearTracked.lastResumeTime >= 0f && Mathf.Approximately(nearTracked.lastResumeTime, Time.time))
                {
                    continue;
                }
                // Speed scales with how deep inside the trigger the pair is: 6 NM against a 15 NM
                // trigger gives 0.4, Lerp(0.3, 0.9, 0.4) = 0.54, so 240 kt for the other aircraft
                // becomes about 130 kt before the floor.
                float proportionalSeverity = Mathf.Clamp01(physicalNM / convergenceTriggerNM);
                float convergenceSpeed = farEntry.groundSpeedKnots * Mathf.Lerp(0.3f, 0.9f, proportionalSeverity);

                // The floor is the larger of the zone floor and the altitude-based IAS floor, the
                // latter turned into ground speed by adding the differential.
                float floor = GetZoneFloor(nearEntry.trackDistanceNM, nearEntry.finalApproachSpeedKnots);
                int diff = nearEntry.aircraft.AircraftData.GroundSpeedDifferentialKnots;
                float realisticFloor = GetMinimumRealisticIas(nearEntry.aircraft, nearEntry.finalApproachSpeedKnots) + diff;
                floor = Mathf.Max(floor, realisticFloor);
                // Within 30 NM a floor above the other aircraft's ground speed would keep the gap
                // from opening, so it drops to that speed minus 10 kt, but not below 110 kt.
                if (floor > farEntry.groundSpeedKnots && nearEntry.trackDistanceNM < 30f)
                {
                    floor = Mathf.Max(farEntry.groundSpeedKnots - CloseZoneReduction, AbsoluteMinSpeedKnots);
                }

                // Rounded to the nearest 10 kt. While a speed is held, a result not below it is
                // not applied, but the aircraft still counts as constrained.
                int targetSpeed = (int)((MathF.Round(Mathf.Max(convergenceSpeed, floor) / 10f) * 10));
                if (nearTracked.commandedSpeedKnots > 0 && targetSpeed >= nearTracked.commandedSpeedKnots)
                {
                    constrainedThisCycle.Add(nearId);
                    continue;
                }

                // While the player holds a commitment, the ceiling keeps this command from
                // exceeding the committed speed; it is reset after the command.
                if (nearAircraft.IsPlayer && playerCommitment.isActive)
                {
                    playerSpeedCeiling = playerCommitment.committedSpeed;
                }

                // If a spoken command already went out this cycle, the speed is changed silently
                // and the queued verbal is rewritten to the new indicated speed, so a single
                // instruction carries the latest value.
                if (commandedThisCycle.Contains(nearId))
                {
                    IssueSilentSpeedOverride(nearAircraft, targetSpeed, nearTracked);
                    AIAircraftSequencer.PendingVerbal existingVerbal = pendingVerbals.Find((PendingVerbal p) => p.aircraft == nearAircraft);
                    if (existingVerbal != null)
                    {
                        // Ground speed back to indicated: subtract the differential and round to
                        // 10 kt, e.g. 170 with a 20 kt differential gives 150.
                        int updatedSpeedKnots = Mathf.RoundToInt((targetSpeed - nearAircraft.AircraftData.GroundSpeedDifferentialKnots) / 10f) * 10;
                        existingVerbal.speedKnots = updatedSpeedKnots;
                        nearAircraft.AircraftStateFlags.assignedSpeed = updatedSpeedKnots;
                        nearAircraft.AircraftStateFlags.instructionOnSpeed = updatedSpeedKnots;
                    }
                }
                else
                {
                    float timeSinceLastCommand = Time.time - nearTracked.commandedTime;

                    // For AI, a change under 20 kt within 30 s of the last command time stays
                    // silent.
                    if (!nearAircraft.IsPlayer && timeSinceLastCommand < 30f
                        && nearTracked.commandedSpeedKnots > 0
                        && Mathf.Abs(targetSpeed - nearTracked.commandedSpeedKnots) < 20)
                    {
                        IssueSilentSpeedOverride(nearAircraft, targetSpeed, nearTracked);
                    }
                    else
                    {
                        IssueSpeedCommand(nearAircraft, targetSpeed, nearTracked);
                    }
                }

                if (nearAircraft.IsPlayer)
                {
                    playerSpeedCeiling = int.MaxValue;
                }

                // Marks the aircraft so follower release logic holds it while the conflict
                // persists; the other aircraft becomes the reported spacing leader.
                nearTracked.convergenceConstrained = true;
                nearTracked.convergenceConstrainedTime = Time.time;
                nearTracked.lastConstrainingLeaderCallsign = farEntry.aircraft.FlightPlan?.planCallsign;
                constrainedThisCycle.Add(nearId);
                debugEntries.Add(new DebugEntry
                {
                    aircraft = nearAircraft,
                    info = (nearAircraft.FlightPlan.planCallsign + $": {targetSpeed}kts CONVERGE ") + $"(phys:{physicalNM:F1} req:{requiredSeparationNM:F0}nm " + "near:" + farEntry.aircraft.FlightPlan.planCallsign + ")"
                });
            }
        }

        // Clear the convergence flag for tracked aircraft in this group that were not constrained
        // this cycle, so the follower release logic can free them.
        for (int i = 0; i < sequence.Count; i++)
        {
            // Aircraft not constrained in this pass lose the flag, including those
            // EvaluateSpeedForEntry marked earlier this cycle, so the flag survives only while
            // this pass keeps confirming it.
            int seqId = sequence[i].aircraft.GetInstanceID();
            if (trackedAircraft.TryGetValue(seqId, out SequenceState seqState)
                && seqState.convergenceConstrained && !constrainedThisCycle.Contains(seqId))
            {
                seqState.convergenceConstrained = false;
            }
        }
    }

    /// <summary>
    /// Speeds up the aircraft directly ahead of a restricted player when the player is neither
    /// critically close nor past its release threshold, widening the gap toward that threshold.
    /// </summary>
    private void ApplyPlayerComfortAdjustments(List<SequenceEntry> sequence)
    {
        int playerEntryIndex = -1;
        for (int i = 0; i < sequence.Count; i++)
        {
            if (sequence[i].isPlayer)
            {
                playerEntryIndex = i;
                break;
            }
        }

        if (playerEntryIndex < 0)
        {
            return;
        }

        SequenceEntry playerEntry = sequence[playerEntryIndex];
        int playerId = playerEntry.aircraft.GetInstanceID();
        if (!trackedAircraft.TryGetValue(playerId, out SequenceState playerState))
        {
            return;
        }

        // Nothing to do unless the player is currently restricted.
        if (playerState.commandedSpeedKnots <= 0)
        {
            return;
        }

        if (playerEntryIndex > 0)
        {
            // followerEntry is the entry one place earlier in the sorted group, i.e. the aircraft
            // ahead of the player; only a commandable AI under a sequencer speed that is not
            // convergence-constrained is nudged.
            SequenceEntry followerEntry = sequence[playerEntryIndex - 1];
            if (!followerEntry.isPlayer && !followerEntry.noCommand)
            {
                int followerId = followerEntry.aircraft.GetInstanceID();
                if (trackedAircraft.TryGetValue(followerId, out SequenceState followerState)
                    && followerState.commandedSpeedKnots > 0
                    && !followerState.convergenceConstrained)
                {
                    float requiredNM = DetermineRequiredSeparation(
                        followerEntry.aircraft.AircraftData.AirframeWakeType,
                        playerEntry.aircraft.AircraftData.AirframeWakeType);
                    float playerDistNM = WorldDistanceToNM(Vector3.Distance(
                        playerEntry.aircraft.transform.position,
                        followerEntry.aircraft.transform.position));
                    // Ratio of straight-line gap to required separation, with the aircraft ahead
                    // as leading.
                    float sepRatio = playerDistNM / requiredNM;

                    float playerReleaseThreshold = GetPlayerReleaseThreshold(playerEntry.trackDistanceNM);
                    // The earlier return guarantees a positive commanded speed, so this is true
                    // and the 30 kt nudge is the one used.
                    bool playerCommissionNeeded = playerState.commandedSpeedKnots > 0;
                    // The band runs from 0.7 up to, but not including, the player's release
                    // threshold, e.g. 0.7 to 1.5 in the close zone.
                    bool inComplianceBand = sepRatio >= CriticalSeparationRatio && sepRatio < playerReleaseThreshold;

                    if (inComplianceBand)
                    {
                        float nudgeKnots = playerCommissionNeeded ? PlayerComfortAggressiveNudgeKnots : PlayerComfortNudgeKnots;
                        // Cap is 250 kt below 10000 ft, otherwise the aircraft's base speed
                        // converted from m/s to knots.
                        float followerMaxIAS = followerEntry.aircraft.AircraftData.Altitude < 10000f
                            ? 250f
                            : followerEntry.aircraft.ReturnBaseSpeedMetersPerSecond() / 0.5144444f;
                        float followerSpeedKnots = followerState.commandedSpeedKnots > 0 ? followerState.commandedSpeedKnots : followerEntry.groundSpeedKnots;
                        // E.g. commanded 200 kt plus 30 gives 230, within a 250 kt cap; a 10 kt
                        // differential leaves 220 kt IAS, about 113 m/s. The speed goes straight
                        // to SetDesiredSpeed while the stored commanded speed stays as it was.
                        float nudgedSpeed = Mathf.Min(followerSpeedKnots + nudgeKnots, followerMaxIAS);
                        float nudgedMps = (nudgedSpeed - followerEntry.aircraft.AircraftData.GroundSpeedDifferentialKnots) * 0.5144444f;
                        followerEntry.aircraft.SetDesiredSpeed(nudgedMps);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Tries to turn a ground-speed target into a spoken instruction. Each gate below may instead
    /// apply it silently for AI, drop it for the player, or release; only the path reaching the end
    /// sets assignedSpeed, queues a verbal and marks commandedThisCycle.
    /// </summary>
    private void IssueSpeedCommand(Aircraft aircraft, int speedKnots, SequenceState state)
    {
        AircraftStateFlags flags = aircraft.AircraftStateFlags;
        // Set before any gate, so the flag is on even when a gate returns early.
        flags.sequencerSpeedActive = true;

        // Player targets above the ceiling are lowered to it; if that equals the current command
        // there is nothing new to say.
        if (aircraft.IsPlayer && speedKnots > playerSpeedCeiling)
        {
            speedKnots = playerSpeedCeiling;
            if (speedKnots == state.commandedSpeedKnots)
            {
                return;
            }
        }

        // Indicated target is ground speed minus the differential, rounded to 10 kt: 230 kt with a
        // 20 kt differential gives 210.
        int diff = aircraft.AircraftData.GroundSpeedDifferentialKnots;
        float targetIas = speedKnots - diff;
        int minimumSpeedKnots = Mathf.RoundToInt(targetIas / 10f) * 10;

        float estimatedApproachSpeed = EstimateFinalApproachSpeed(aircraft);
        // Targets below the approach speed are raised to the rounded approach speed for the
        // player, recomputing the ground-speed value; AI get the speed silently, where the
        // realistic floor applies.
        if (targetIas < estimatedApproachSpeed)
        {
            if (aircraft.IsPlayer)
            {
                minimumSpeedKnots = Mathf.RoundToInt(estimatedApproachSpeed / 10f) * 10;
                targetIas = minimumSpeedKnots;
                speedKnots = minimumSpeedKnots + diff;
            }
            else
            {
                IssueSilentSpeedOverride(aircraft, speedKnots, state);
                return;
            }
        }

        // Above the airframe ceiling nothing is spoken: AI fly the IAS directly, and for both the
        // state records the speed and the command time.
        int maxSpeedCeiling = GetAirframeSpeedCeiling(aircraft);
        if (minimumSpeedKnots > maxSpeedCeiling)
        {
            if (!aircraft.IsPlayer)
            {
                float number = targetIas * 0.5144444f;
                aircraft.SetDesiredSpeed(number);
            }
            state.commandedSpeedKnots = speedKnots;
            state.commandedTime = UnityEngine.Time.time;
            return;
        }

        // With landing phase or landing clearance no instruction is spoken; AI still receive the
        // speed silently.
        if (aircraft.AircraftStateFlags.isLandingPhase || aircraft.AircraftStateFlags.hasLandingClearance)
        {
            flags.sequencerSpeedActive = false;
            if (!aircraft.IsPlayer)
            {
                IssueSilentSpeedOverride(aircraft, speedKnots, state);
            }
            return;
        }

        bool isOnFinal = aircraft.WaypointPath?.CurrentWaypoint.isFinal == true;
        // Speed increases on final are never spoken.
        if (isOnFinal && state.commandedSpeedKnots > 0 && speedKnots > state.commandedSpeedKnots)
        {
            if (!aircraft.IsPlayer)
            {
                IssueSilentSpeedOverride(aircraft, speedKnots, state);
            }
            return;
        }

        bool wasOnFinal = aircraft.WaypointPath?.CurrentWaypoint.isFinal == true;
        // Off final, instructions below 180 kt IAS are not spoken; AI get them silently and the
        // player gets nothing.
        if (!wasOnFinal && minimumSpeedKnots < 180)
        {
            if (!aircraft.IsPlayer)
            {
                IssueSilentSpeedOverride(aircraft, speedKnots, state);
            }
            return;
        }

        // On final only a value equal to the rounded approach speed is spoken, e.g. 140 kt for a
        // Medium, since 13.5 rounds to 14.
        if (wasOnFinal)
        {
            int approachPhaseSpeed = (int)((MathF.Round(estimatedApproachSpeed / 10f) * 10));
            if (minimumSpeedKnots != approachPhaseSpeed)
            {
                if (!aircraft.IsPlayer)
                {
                    IssueSilentSpeedOverride(aircraft, speedKnots, state);
                }
                return;
            }
        }

        AircraftStateFlags flags2 = aircraft.AircraftStateFlags;

        // If the player is already flying at or past the new value in the direction of change,
        // e.g. told 220, now 200 and flying 195, the restriction is released silently instead.
        if (aircraft.IsPlayer && flags2.instructionOnSpeed > 0)
        {
            int currentInstruction = flags2.instructionOnSpeed;
            int actualSpeed = aircraft.AircraftData.AirSpeedKnots;

            bool speedOutpacesInstruction = (minimumSpeedKnots < currentInstruction && actualSpeed <= minimumSpeedKnots)
                || (minimumSpeedKnots > currentInstruction && actualSpeed >= minimumSpeedKnots);

            if (speedOutpacesInstruction)
            {
                ReleaseSpeedSilently(aircraft, state);
                return;
            }
        }

        // AI instructions are spoken only for traffic relevant to the player (same destination and
        // runway, ETA within 300 s); other AI get the speed silently.
        if (!aircraft.IsPlayer && ShouldSuppressVerbal(aircraft, flags2))
        {
            IssueSilentSpeedOverride(aircraft, speedKnots, state);
            return;
        }

        // assignedSpeed and instructionOnSpeed hold the IAS to speak; ProcessPendingVerbals drops
        // an AI verbal if assignedSpeed changes before delivery.
        flags2.assignedSpeed = minimumSpeedKnots;
        flags2.instructionOnSpeed = minimumSpeedKnots;

        if (!aircraft.IsPlayer)
        {
            // The player's speed is never forced here; it only gets the instruction.
            float speedMps = targetIas * 0.5144444f;
            aircraft.SetDesiredSpeed(speedMps);
        }

        // State keeps the ground-speed value. Clearing lastResumeTime ends any resume-protection
        // window, and verbalDelivered stays false until the instruction is actually spoken.
        state.commandedSpeedKnots = speedKnots;
        state.commandedTime = UnityEngine.Time.time;
        state.verbalDelivered = false;
        state.lastResumeTime = -999f;
        QueueVerbalCommand(aircraft, minimumSpeedKnots);
        commandedThisCycle.Add(aircraft.GetInstanceID());
    }

    /// <summary>
    /// Sets the speed without speaking. The IAS is raised to the altitude floor, e.g. 220 kt for a
    /// Medium at 15000 ft, while the state keeps the requested ground speed; commandedTime is not
    /// touched, so interval gates keep counting from the last spoken command.
    /// </summary>
    private void IssueSilentSpeedOverride(Aircraft aircraft, int speedKnots, SequenceState state)
    {
        aircraft.AircraftStateFlags.sequencerSpeedActive = true;

        int diff = aircraft.AircraftData.GroundSpeedDifferentialKnots;
        float targetIas = speedKnots - diff;

        float estimatedApproachSpeed = EstimateFinalApproachSpeed(aircraft);
        float floor = GetMinimumRealisticIas(aircraft, estimatedApproachSpeed);
        if (targetIas < floor)
        {
            targetIas = floor;
        }

        float num = targetIas * 0.5144444f;
        aircraft.SetDesiredSpeed(num);
        state.commandedSpeedKnots = speedKnots;
    }

    /// <summary>
    /// Ends a restriction without speaking: assignment and queued verbals cleared, AI desired speed
    /// reset with -1, and the release time recorded, which starts resume protection and fills
    /// lastCommandedBeforeResume.
    /// </summary>
    private void ReleaseSpeedSilently(Aircraft aircraft, SequenceState state)
    {
        AircraftStateFlags flags = aircraft.AircraftStateFlags;

        if (aircraft.IsPlayer)
        {
            playerCommitment.isActive = false;
        }

        flags.sequencerSpeedActive = false;
        flags.assignedSpeed = -1;
        flags.instructionOnSpeed = -1;
        pendingVerbals.RemoveAll((PendingVerbal p) => p.aircraft == aircraft);

        if (!aircraft.IsPlayer)
        {
            aircraft.SetDesiredSpeed(-1f);
        }

        state.lastCommandedBeforeResume = state.commandedSpeedKnots;
        state.lastResumeTime = Time.time;
        state.commandedSpeedKnots = -1;
        state.commandedTime = Time.time;
        state.convergenceConstrained = false;
        state.isSequenced = false;
        state.verbalDelivered = false;
    }

    /// <summary>
    /// Ends a restriction. Landing aircraft are released silently; a player on or near final is
    /// released only after the resume script runs; otherwise state is cleared and a resume is
    /// spoken only if the original instruction had been spoken.
    /// </summary>
    private void IssueResumeNormalSpeed(Aircraft aircraft, SequenceState state)
    {
        AircraftStateFlags flags = aircraft.AircraftStateFlags;

        if (aircraft.IsPlayer)
        {
            playerCommitment.isActive = false;
        }

        // Landing phase or landing clearance: silent release with the same state reset as
        // ReleaseSpeedSilently.
        if (flags.isLandingPhase || flags.hasLandingClearance)
        {
            flags.sequencerSpeedActive = false;
            if (!aircraft.IsPlayer)
            {
                aircraft.SetDesiredSpeed(-1f);
            }
            flags.assignedSpeed = -1;
            flags.instructionOnSpeed = -1;
            pendingVerbals.RemoveAll((PendingVerbal p) => p.aircraft == aircraft);
            state.lastCommandedBeforeResume = state.commandedSpeedKnots;
            state.lastResumeTime = Time.time;
            state.commandedSpeedKnots = -1;
            state.commandedTime = Time.time;
            state.convergenceConstrained = false;
            state.isSequenced = false;
            state.verbalDelivered = false;
            return;
        }

        // For the player near final the resume script runs first; if the controller refuses it the
        // method returns with SequenceState untouched and the commanded speed still positive, so
        // the release is attempted again next cycle. Without a controller, or with instructions
        // blocked, the release goes ahead silently.
        if (aircraft.IsPlayer && IsOnOrApproachingFinal(aircraft))
        {
            flags.assignedSpeed = -1;
            flags.instructionOnSpeed = -1;
            pendingVerbals.RemoveAll((PendingVerbal p) => p.aircraft == aircraft);

            if (aircraft.TunedControllerAI != null && !flags.blockSpeedInstructions)
            {
                // hasEnteredSpeedRestriction is set before the script runs and cleared again only
                // if the controller refuses it.
                flags.hasEnteredSpeedRestriction = true;
                ControllerAI attCtrl = aircraft.TunedControllerAI;
                VectorInstructionScript clearScript = new VectorInstructionScript(
                    aircraft, attCtrl, false, false, false, true, false, false, false);
                if (!attCtrl.GenerateAndRunScript(clearScript, aircraft))
                {
                    flags.hasEnteredSpeedRestriction = false;
                    return;
                }
            }

            state.lastCommandedBeforeResume = state.commandedSpeedKnots;
            state.lastResumeTime = Time.time;
            state.commandedSpeedKnots = -1;
            state.commandedTime = Time.time;
            state.convergenceConstrained = false;
            state.isSequenced = false;
            state.verbalDelivered = false;
            flags.sequencerSpeedActive = false;
            return;
        }

        flags.sequencerSpeedActive = false;

        if (!aircraft.IsPlayer)
        {
            aircraft.SetDesiredSpeed(-1f);
        }

        flags.assignedSpeed = -1;
        flags.instructionOnSpeed = -1;
        pendingVerbals.RemoveAll((PendingVerbal p) => p.aircraft == aircraft);

        // Read before the state reset below clears verbalDelivered.
        bool verbalWasSpoken = state.verbalDelivered;
        // An AI resume is spoken only if its original speed was spoken and it is still relevant to
        // the player.
        if (verbalWasSpoken && !aircraft.IsPlayer && ShouldSuppressVerbal(aircraft, flags))
        {
            verbalWasSpoken = false;
        }

        if (aircraft.IsPlayer && IsOnOrApproachingFinal(aircraft))
        {
            verbalWasSpoken = true;
        }

        state.lastCommandedBeforeResume = state.commandedSpeedKnots;
        state.lastResumeTime = Time.time;
        state.commandedSpeedKnots = -1;
        state.commandedTime = Time.time;
        state.convergenceConstrained = false;
        state.isSequenced = false;
        state.verbalDelivered = false;

        if (!verbalWasSpoken)
        {
            return;
        }

        // With no tuned controller, or with instructions blocked, the release stays silent.
        ControllerAI controller = aircraft.TunedControllerAI;
        if (controller != null && !flags.blockSpeedInstructions)
        {
            flags.hasEnteredSpeedRestriction = true;
            VectorInstructionScript script = new VectorInstructionScript(aircraft, controller,
                false, false, false, true, false, false, false);
            if (!controller.GenerateAndRunScript(script, aircraft))
            {
                flags.hasEnteredSpeedRestriction = false;
            }
        }
    }

    /// <summary>
    /// Returns true (stay silent) unless the aircraft shares the player's destination and runway
    /// and, when both ETAs are known, arrives within 300 s of the player. E.g. player 900 s, AI
    /// 1250 s: 350 s apart, suppressed. With no player in the sequence everything is suppressed.
    /// </summary>
    private bool ShouldSuppressVerbal(Aircraft aircraft, AircraftStateFlags flags)
    {
        string aircraftDest = aircraft.FlightPlan.planDestinationIcao;

        if (string.IsNullOrEmpty(playerDestIcao) || aircraftDest != playerDestIcao)
        {
            return true;
        }

        if (string.IsNullOrEmpty(playerAssignedRunway) || flags.assignedRunway != playerAssignedRunway)
        {
            return true;
        }

        if (playerEtaSeconds > 0f)
        {
            float aircraftEta = aircraft.EtaToDestinationSeconds();
            if (aircraftEta > 0f && Mathf.Abs(aircraftEta - playerEtaSeconds) > 300f)
            {
                return true;
            }
        }

        return false;
    }

    private void QueueVerbalCommand(Aircraft aircraft, int speedKnots)
    {
        // Replaces any earlier queued verbal for the same aircraft.
        pendingVerbals.RemoveAll((PendingVerbal p) => p.aircraft == aircraft);
        pendingVerbals.Add(new PendingVerbal
        {
            aircraft = aircraft,
            speedKnots = speedKnots
        });
    }

    /// <summary>
    /// Delivers queued speed instructions, iterating backwards so RemoveAt skips nothing. An entry
    /// leaves the queue when delivered, superseded or invalid, and stays while the controller is
    /// missing, the global gap has not elapsed, or the script is refused.
    /// </summary>
    private void ProcessPendingVerbals()
    {
        for (int i = pendingVerbals.Count - 1; i >= 0; i--)
        {
            PendingVerbal pending = pendingVerbals[i];
            // The second test catches destroyed Unity objects that are not null references.
            if (pending.aircraft == null || !pending.aircraft)
            {
                pendingVerbals.RemoveAt(i);
                continue;
            }

            AircraftStateFlags flags = pending.aircraft.AircraftStateFlags;
            if (flags.blockSpeedInstructions)
            {
                pendingVerbals.RemoveAt(i);
                continue;
            }

            // If assignedSpeed changed after queuing, a player with an assigned speed has the
            // verbal follow the new value, while any other verbal is dropped.
            if (flags.assignedSpeed != pending.speedKnots)
            {
                if (pending.aircraft.IsPlayer && flags.HasAssignedSpeed)
                {
                    pending.speedKnots = flags.assignedSpeed;
                }
                else
                {
                    pendingVerbals.RemoveAt(i);
                    continue;
                }
            }

            // When LastSpokenSpeedSame is set the entry counts as delivered without running a
            // script.
            if (flags.LastSpokenSpeedSame)
            {
                MarkVerbalDelivered(pending.aircraft);
                pendingVerbals.RemoveAt(i);
                continue;
            }

            ControllerAI controller = pending.aircraft.TunedControllerAI;
            if (controller == null)
            {
                continue;
            }

            // AI instructions wait at least 15 s after the last spoken one; the player's skip this
            // wait.
            if (!pending.aircraft.IsPlayer && Time.time - lastGlobalVerbalTime < GlobalVerbalMinGap)
            {
                continue;
            }

            VectorInstructionScript script = new VectorInstructionScript(
                pending.aircraft, controller,
                false, false, false, true, false, false, false);

            // Success stamps the global gap timer, for the player too, and sets verbalDelivered,
            // which later decides whether a resume is spoken.
            if (controller.GenerateAndRunScript(script, pending.aircraft))
            {
                lastGlobalVerbalTime = Time.time;
                MarkVerbalDelivered(pending.aircraft);
                pendingVerbals.RemoveAt(i);
            }
        }
    }

    private void MarkVerbalDelivered(Aircraft aircraft)
    {
        int id = aircraft.GetInstanceID();
        if (trackedAircraft.TryGetValue(id, out SequenceState state))
        {
            state.verbalDelivered = true;
        }
    }

    /// <summary>
    /// Frees aircraft that were sequenced before but are not in sequencedThisCycle. Only state
    /// values change during the loop, not the dictionary's keys, which the foreach requires.
    /// </summary>
    private void ReleaseUnsequencedAircraft(HashSet<int> sequencedThisCycle)
    {
        foreach (KeyValuePair<int, SequenceState> kvp in trackedAircraft)
        {
            SequenceState state = kvp.Value;

            if (state.isSequenced && !sequencedThisCycle.Contains(kvp.Key))
            {
                // Destroyed aircraft are only unflagged; CleanupStaleStates removes them.
                if (state.aircraft == null || !state.aircraft)
                {
                    state.isSequenced = false;
                    continue;
                }

                // Landing or blocked aircraft get their assignment cleared without a resume
                // instruction.
                if (state.aircraft.AircraftStateFlags.isLandingPhase
                    || state.aircraft.AircraftStateFlags.blockSpeedInstructions)
                {
                    AircraftStateFlags flags = state.aircraft.AircraftStateFlags;
                    flags.assignedSpeed = -1;
                    flags.instructionOnSpeed = -1;
                    Aircraft exitAircraft = state.aircraft;
                    pendingVerbals.RemoveAll((PendingVerbal p) => p.aircraft == exitAircraft);
                    state.isSequenced = false;
                    flags.sequencerSpeedActive = false;
                }
                else if (state.commandedSpeedKnots > 0)
                {
                    // Still restricted: released through IssueResumeNormalSpeed, which may speak a
                    // resume.
                    IssueResumeNormalSpeed(state.aircraft, state);
                }
                else
                {
                    state.isSequenced = false;
                }
            }
        }
    }

    /// <summary>
    /// Drops state for destroyed aircraft and for grounded ones no longer sequenced. Keys are
    /// collected first and removed afterwards because a Dictionary cannot be changed while it is
    /// enumerated.
    /// </summary>
    private void CleanupStaleStates()
    {
        staleKeysScratch.Clear();
        foreach (KeyValuePair<int, SequenceState> kvp in trackedAircraft)
        {
            SequenceState state = kvp.Value;
            if (state.aircraft == null || !state.aircraft)
            {
                staleKeysScratch.Add(kvp.Key);
            }
            else if (state.aircraft.AircraftData.IsOnGround && !state.isSequenced)
            {
                staleKeysScratch.Add(kvp.Key);
            }
        }

        for (int i = 0; i < staleKeysScratch.Count; i++)
        {
            trackedAircraft.Remove(staleKeysScratch[i]);
        }
    }

    /// <summary>
    /// Required separation in NM for a leading and trailing wake pair: Super leading gives 8/7/6/4
    /// for Light/Medium/Heavy/Super, Heavy leading 6/5/4/4, Medium leading Light 5, every other
    /// pair 4. Order matters: Heavy then Light is 6, Light then Heavy is 4.
    /// </summary>
    private static float DetermineRequiredSeparation(
        AircraftData.WakeDesignation leading,
        AircraftData.WakeDesignation trailing)
    {
        if (leading == AircraftData.WakeDesignation.Super)
        {
            return trailing switch
            {
                AircraftData.WakeDesignation.Light  => 8f,
                AircraftData.WakeDesignation.Medium => 7f,
                AircraftData.WakeDesignation.Heavy  => 6f,
                AircraftData.WakeDesignation.Super  => 4f,
                _ => 4f
            };
        }

        if (leading == AircraftData.WakeDesignation.Heavy)
        {
            return trailing switch
            {
                AircraftData.WakeDesignation.Light  => 6f,
                AircraftData.WakeDesignation.Medium => 5f,
                AircraftData.WakeDesignation.Heavy  => 4f,
                AircraftData.WakeDesignation.Super  => 4f,
                _ => 4f
            };
        }

        if (leading == AircraftData.WakeDesignation.Medium
            && trailing == AircraftData.WakeDesignation.Light)
        {
            return 5f;
        }

        return 4f;
    }

    /// <summary>
    /// E.g. 100 NM gives 20 kt, 50 NM gives 15 kt, exactly 30 NM gives 10 kt.
    /// </summary>
    private static float GetZoneReduction(float trackDistanceNM)
    {
        if (trackDistanceNM > FarZoneMinNM) return FarZoneReduction;
        if (trackDistanceNM > MidZoneMinNM) return MidZoneReduction;
        return CloseZoneReduction;
    }

    /// <summary>
    /// Zone ground-speed floor: 200 kt beyond 80 NM, 170 kt beyond 30 NM, otherwise the approach
    /// speed passed in.
    /// </summary>
    private static float GetZoneFloor(float trackDistanceNM, float approachSpeed)
    {
        if (trackDistanceNM > FarZoneMinNM) return FarZoneFloor;
        if (trackDistanceNM > MidZoneMinNM) return MidZoneFloor;
        return approachSpeed;
    }

    /// <summary>
    /// Minimum IAS at the current altitude: a Medium (135 kt) gets 250 at 25000 ft, 220 at 15000
    /// ft, 135 at 8000 ft. Callers add the differential to compare it with ground speeds.
    /// </summary>
    private static float GetMinimumRealisticIas(Aircraft aircraft, float approachSpeedKnots)
    {
        float alt = aircraft.AircraftData.Altitude;
        if (alt > HighAltitudeFloorFeet)
        {
            return Mathf.Max(approachSpeedKnots, HighAltitudeIasFloorKnots);
        }
        if (alt > MidAltitudeFloorFeet)
        {
            return Mathf.Max(approachSpeedKnots, MidAltitudeIasFloorKnots);
        }
        return approachSpeedKnots;
    }

    /// <summary>
    /// AI release thresholds, the separation ratio needed before a restriction is lifted: 1.05 far,
    /// 1.08 mid, 1.10 close.
    /// </summary>
    private static float GetReleaseThreshold(float trackDistanceNM)
    {
        if (trackDistanceNM > FarZoneMinNM) return 1.050f;
        if (trackDistanceNM > MidZoneMinNM) return 1.080f;
        return 1.100f;
    }

    private static float GetPlayerReleaseThreshold(float trackDistanceNM)
    {
        if (trackDistanceNM > FarZoneMinNM) return PlayerFarReleaseThreshold;
        if (trackDistanceNM > MidZoneMinNM) return PlayerMidReleaseThreshold;
        return PlayerCloseReleaseThreshold;
    }

    /// <summary>
    /// Highest IAS from the performance model at the current altitude, using the descent profile
    /// once cruise was reached and the climb profile before, rounded up to 10 kt (243 becomes 250).
    /// planCruiseLevelFeet must parse as a float; float.Parse throws otherwise. A new processor is
    /// built on every call.
    /// </summary>
    private static int GetAirframeSpeedCeiling(Aircraft aircraft)
    {
        float cruiseLevelFeet = float.Parse(aircraft.FlightPlan.planCruiseLevelFeet);
        AircraftPerformanceProcessor perfProc = new AircraftPerformanceProcessor(
            aircraft.AircraftPerformanceData, cruiseLevelFeet, 0f);

        float currentAlt = aircraft.AircraftData.Altitude;
        float maxIAS = aircraft.AircraftStateFlags.hasReachedCruise
            ? perfProc.GetDescentKnots(currentAlt)
            : perfProc.GetClimbKnots(currentAlt);

        return (int)((Mathf.CeilToInt(maxIAS / 10f) * 10f));
    }

    /// <summary>
    /// Finds where two routes start sharing their final waypoints. Both lists are walked backwards
    /// from their last usable waypoint, skipping go-around, invalid and position-less ones, pairing
    /// waypoints while they lie within 1 NM; the earliest matched indices are returned, or (-1, -1)
    /// if a list has no usable waypoint or the last usable ones already differ.
    /// </summary>
    private static System.ValueTuple<int, int> FindCommittedTrackStart(List<Waypoint> waypointsA, List<Waypoint> waypointsB)
    {
        int indexA = waypointsA.Count - 1;
        while (indexA >= 0 && (waypointsA[indexA].isGoAround || waypointsA[indexA].Equals(Waypoint.invalidWaypoint) || waypointsA[indexA].worldPos == null))
        {
            indexA--;
        }

        int indexB = waypointsB.Count - 1;
        while (indexB >= 0 && (waypointsB[indexB].isGoAround || waypointsB[indexB].Equals(Waypoint.invalidWaypoint) || waypointsB[indexB].worldPos == null))
        {
            indexB--;
        }

        if (indexA < 0 || indexB < 0)
        {
            return new System.ValueTuple<int, int>(-1, -1);
        }

        int committedStartA = -1;
        int committedStartB = -1;

        // E.g. A ends X, F, R and B ends Y, F2, R2, with F and F2 and R and R2 within 1 NM but X
        // and Y farther apart: R/R2 match, F/F2 match, X/Y end the walk, and the indices of F and
        // F2 are returned.
        while (indexA >= 0 && indexB >= 0)
        {
            Waypoint waypointA = waypointsA[indexA];
            Waypoint waypointB = waypointsB[indexB];

            if (waypointA.Equals(Waypoint.invalidWaypoint) || waypointA.worldPos == null)
            {
                indexA--;
                continue;
            }
            if (waypointB.Equals(Waypoint.invalidWaypoint) || waypointB.worldPos == null)
            {
                indexB--;
                continue;
            }

            if (waypointA.isGoAround)
            {
                indexA--;
                continue;
            }
            if (waypointB.isGoAround)
            {
                indexB--;
                continue;
            }

            if (WorldDistanceToNM(Vector3.Distance(waypointA.worldPos.Position, waypointB.worldPos.Position)) <= 1f)
            {
                committedStartA = indexA;
                committedStartB = indexB;
                indexA--;
                indexB--;
            }
            else
            {
                break;
            }
        }

        return new System.ValueTuple<int, int>(committedStartA, committedStartB);
    }

    /// <summary>
    /// Links aircraft that are both already on a shared final route into groups by union-find over
    /// list indices and tags each member with its root index. Pairs are checked all against all,
    /// each with a backward waypoint walk.
    /// </summary>
    private void ComputeCommittedTrackGroups(List<SequenceEntry> sequence)
    {
        for (int i = 0; i < sequence.Count; i++)
        {
            sequence[i].isOnCommittedTrack = false;
            sequence[i].committedGroupId = -1;
        }

        if (sequence.Count < 2)
        {
            return;
        }

        int[] parent = new int[sequence.Count];
        for (int i = 0; i < parent.Length; i++)
        {
            parent[i] = i;
        }

        // Find with path halving: each step points a node at its grandparent, shortening later
        // lookups.
        int Find(int x)
        {
            while (parent[x] != x)
            {
                parent[x] = parent[parent[x]];
                x = parent[x];
            }
            return x;
        }

        // Union attaches the first root under the second; the group ID is whichever root remains.
        void Union(int a, int b)
        {
            int ra = Find(a);
            int rb = Find(b);
            if (ra != rb)
            {
                parent[ra] = rb;
            }
        }

        for (int i = 0; i < sequence.Count; i++)
        {
            WaypointPath pathA = sequence[i].aircraft.WaypointPath;
            if (pathA == null || pathA.Waypoints.Count == 0)
            {
                continue;
            }

            for (int j = i + 1; j < sequence.Count; j++)
            {
                WaypointPath pathB = sequence[j].aircraft.WaypointPath;
                if (pathB == null || pathB.Waypoints.Count == 0)
                {
                    continue;
                }

                (int committedStartA, int committedStartB) = FindCommittedTrackStart(pathA.Waypoints, pathB.Waypoints);
                if (committedStartA < 0 || committedStartB < 0)
                {
                    continue;
                }

                // Joined only when each aircraft's current waypoint index is at or past the start
                // of the shared part, so two routes that merge later are not grouped yet.
                bool aInCommittedZone = pathA.WaypointIndex >= committedStartA;
                bool bInCommittedZone = pathB.WaypointIndex >= committedStartB;

                if (aInCommittedZone && bInCommittedZone)
                {
                    sequence[i].isOnCommittedTrack = true;
                    sequence[j].isOnCommittedTrack = true;
                    Union(i, j);
                }
            }
        }

        // Only flagged entries get a group ID; the rest keep -1 from the reset above.
        for (int i = 0; i < sequence.Count; i++)
        {
            if (sequence[i].isOnCommittedTrack)
            {
                sequence[i].committedGroupId = Find(i);
            }
        }
    }

    /// <summary>
    /// Bubble-sort passes that swap neighbours out of track-distance order only when they are
    /// within 15 NM of each other; farther pairs keep their ETA order. Stops after a pass without
    /// swaps or after Count passes. E.g. A at 20 NM ahead of B at 12 NM is swapped; A at 40 NM
    /// ahead of B at 12 NM is not.
    /// </summary>
    private static void StabilizeCloseTrackOrder(List<SequenceEntry> sequence)
    {
        bool swapped = true;
        for (int pass = 0; swapped && pass < sequence.Count; pass++)
        {
            swapped = false;
            for (int i = 0; i < sequence.Count - 1; i++)
            {
                SequenceEntry a = sequence[i];
                SequenceEntry b = sequence[i + 1];

                if (Mathf.Abs(a.trackDistanceNM - b.trackDistanceNM) > 15f)
                {
                    continue;
                }

                if (a.trackDistanceNM > b.trackDistanceNM)
                {
                    sequence[i] = b;
                    sequence[i + 1] = a;
                    swapped = true;
                }
            }
        }
    }

    /// <summary>
    /// Within each committed group the positions its members hold are refilled with the same
    /// members sorted by track distance; other entries stay put. E.g. members at positions 1 and 3
    /// with 9 and 5 NM become 5 NM at position 1 and 9 NM at position 3.
    /// </summary>
    private static void CorrectCommittedTrackOrder(List<SequenceEntry> sequence)
    {
        Dictionary<int, List<int>> groups = new Dictionary<int, List<int>>();
        for (int i = 0; i < sequence.Count; i++)
        {
            if (sequence[i].committedGroupId >= 0)
            {
                int groupId = sequence[i].committedGroupId;
                if (!groups.ContainsKey(groupId))
                {
                    groups[groupId] = new List<int>();
                }
                groups[groupId].Add(i);
            }
        }

        foreach (KeyValuePair<int, List<int>> group in groups)
        {
            List<int> indices = group.Value;
            if (indices.Count < 2)
            {
                continue;
            }

            List<SequenceEntry> groupEntries = new List<SequenceEntry>(indices.Count);
            foreach (int idx in indices)
            {
                groupEntries.Add(sequence[idx]);
            }
            groupEntries.Sort((a, b) => a.trackDistanceNM.CompareTo(b.trackDistanceNM));

            for (int i = 0; i < indices.Count; i++)
            {
                sequence[indices[i]] = groupEntries[i];
            }
        }
    }

    /// <summary>
    /// Reports a conflict when the proposed arrival and a live slot are both already on a shared
    /// final route and their track-distance order and ETA order disagree. Pending slots, and
    /// aircraft not found in the AI list, are ignored.
    /// </summary>
    private bool WouldCreateCommittedTrackConflict(List<Waypoint> proposedWaypoints,
        int proposedWaypointIndex, float proposedTrackDistanceNM, float proposedETA, string registryKey)
    {
        if (proposedWaypoints == null || proposedWaypoints.Count == 0)
        {
            return false;
        }

        if (!arrivalRegistry.TryGetValue(registryKey, out List<ArrivalSlot> existingSlots) || existingSlots.Count == 0)
        {
            return false;
        }

        ReadOnlyCollection<Aircraft> allAI = aircraftManager.ActiveAircraft;

        foreach (ArrivalSlot slot in existingSlots)
        {
            if (slot.instanceId == -1)
            {
                continue;
            }

            Aircraft existingAircraft = null;
            // Linear search of the active AI list for each slot's instance ID.
            foreach (Aircraft a in allAI)
            {
                if (a.GetInstanceID() == slot.instanceId)
                {
                    existingAircraft = a;
                    break;
                }
            }

            if (existingAircraft == null)
            {
                continue;
            }

            WaypointPath existingPath = existingAircraft.WaypointPath;
            if (existingPath == null || existingPath.Waypoints.Count == 0)
            {
                continue;
            }

            (int committedStartIdx, int existingCommittedStartIdx) = FindCommittedTrackStart(
                proposedWaypoints, existingPath.Waypoints);

            if (committedStartIdx < 0 || existingCommittedStartIdx < 0)
            {
                continue;
            }

            bool aInZone = proposedWaypointIndex >= committedStartIdx;
            bool bInZone = existingPath.WaypointIndex >= existingCommittedStartIdx;
            if (!aInZone || !bInZone)
            {
                continue;
            }

            // Each test is true when the proposed aircraft is ahead of the slot, one by distance
            // and one by ETA; a mismatch means an overtake on a shared track.
            bool newIsFarther = proposedTrackDistanceNM < slot.trackDistanceNM;
            bool newHasLaterEta = proposedETA < slot.etaSeconds;

            if (newIsFarther != newHasLaterEta)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Rebuilds the registry from this cycle's groups. Pending reservations younger than 60 s are
    /// carried over and merged into their key unless a live slot lies within 3 NM along track,
    /// which counts as already present. Each key's list is sorted by track distance.
    /// </summary>
    private void RefreshArrivalRegistry(Dictionary<string, List<SequenceEntry>> runwayGroups)
    {
        Dictionary<string, List<ArrivalSlot>> pendingSlots =
            new Dictionary<string, List<ArrivalSlot>>();
        float now = Time.time;
        foreach (KeyValuePair<string, List<ArrivalSlot>> prev in arrivalRegistry)
        {
            foreach (ArrivalSlot slot in prev.Value)
            {
                if (slot.instanceId == -1 && (now - slot.createdTime) < 60f)
                {
                    if (!pendingSlots.ContainsKey(prev.Key))
                    {
                        pendingSlots[prev.Key] = new List<ArrivalSlot>();
                    }
                    pendingSlots[prev.Key].Add(slot);
                }
            }
        }

        arrivalRegistry.Clear();
        foreach (KeyValuePair<string, List<SequenceEntry>> kvp in runwayGroups)
        {
            List<ArrivalSlot> slots = new List<ArrivalSlot>(kvp.Value.Count);
            foreach (SequenceEntry entry in kvp.Value)
            {
                // A positive spline ETA replaces the entry's ETA, and etaFromSpline records which
                // one was used.
                float etaForSlot = entry.etaSeconds;
                bool etaFromSpline = false;
                float cachedSplineEta = entry.aircraft.EtaToDestinationSeconds();
                if (cachedSplineEta > 0f)
                {
                    etaForSlot = cachedSplineEta;
                    etaFromSpline = true;
                }

                slots.Add(new ArrivalSlot
                {
                    instanceId = entry.aircraft.GetInstanceID(),
                    trackDistanceNM = entry.trackDistanceNM,
                    groundSpeedKnots = entry.groundSpeedKnots,
                    etaSeconds = etaForSlot,
                    wakeCategory = entry.aircraft.AircraftData.AirframeWakeType,
                    isPlayer = entry.isPlayer,
                    position = entry.aircraft.transform.position,
                    callsign = entry.aircraft.FlightPlan.planCallsign,
                    etaFromSpline = etaFromSpline
                });
            }

            if (pendingSlots.TryGetValue(kvp.Key, out List<ArrivalSlot> injected))
            {
                foreach (ArrivalSlot inj in injected)
                {
                    bool alreadyPresent = false;
                    foreach (ArrivalSlot existing in slots)
                    {
                        if (Mathf.Abs(existing.trackDistanceNM - inj.trackDistanceNM) < 3f)
                        {
                            alreadyPresent = true;
                            break;
                        }
                    }
                    if (!alreadyPresent)
                    {
                        slots.Add(inj);
                    }
                }
            }

            slots.Sort((a, b) => a.trackDistanceNM.CompareTo(b.trackDistanceNM));
            arrivalRegistry[kvp.Key] = slots;
        }

        // Reservations whose key has no group this cycle are kept on their own.
        foreach (KeyValuePair<string, List<ArrivalSlot>> kvp in pendingSlots)
        {
            if (!arrivalRegistry.ContainsKey(kvp.Key))
            {
                List<ArrivalSlot> sorted = new List<ArrivalSlot>(kvp.Value);
                sorted.Sort((a, b) => a.trackDistanceNM.CompareTo(b.trackDistanceNM));
                arrivalRegistry[kvp.Key] = sorted;
            }
        }
    }

    /// <summary>
    /// Decides whether a new arrival at a given track distance can join an airport and runway
    /// queue, recording a pending slot on acceptance unless dryRun is set. Refusal comes from a
    /// full queue, the queue's distance limit, a shared-track order conflict, or a separation
    /// conflict with any slot.
    /// </summary>
    public bool CanFitArrival(string airportIcao, string runwayId,
        float proposedTrackDistanceNM, AircraftData.WakeDesignation proposedWake,
        Vector3 proposedPosition, WaypointPath proposedWaypointPath = null, FlightSpline proposedFlightSpline = null,
        string proposedCallsign = null, bool dryRun = false)
    {
        string key = airportIcao + "_" + runwayId;
        float cruiseSpeedKnots = EstimateCruiseSpeed(proposedWake);
        float proposedETA = 0f;
        bool proposedEtaFromSpline = false;

        // ETA comes from the spline at its end (t = 1) when it contains the arrival; otherwise
        // distance over the wake-class cruise estimate, e.g. 100 NM for a Medium at 280 kt gives
        // about 1286 s.
        if (proposedFlightSpline != null && proposedFlightSpline.HasFlightSpline &&
            proposedFlightSpline.ContainsArrival)
        {
            proposedETA = proposedFlightSpline.EvaluateTime(1f);
            proposedEtaFromSpline = proposedETA > 0f;
        }
        if (!proposedEtaFromSpline)
        {
            proposedETA = (proposedTrackDistanceNM / cruiseSpeedKnots) * 3600f;
        }

        // An empty or missing queue always accepts.
        if (!arrivalRegistry.TryGetValue(key, out List<ArrivalSlot> existingSlots) || existingSlots.Count == 0)
        {
            if (!dryRun)
            {
                InjectPendingArrivalSlot(key, proposedTrackDistanceNM, proposedWake,
                    proposedPosition, proposedETA, proposedCallsign, proposedEtaFromSpline);
            }
            return true;
        }

        if (existingSlots.Count >= MaxArrivalsPerRunway)
        {
            return false;
        }

        // The longer the queue, the closer the new arrival must be: up to 2 slots 150 NM, 3 or 4
        // slots 120, 5 or 6 slots 95, 7 slots 80; 8 is already refused.
        float queueMaxDistance;
        int queueLen = existingSlots.Count;
        if (queueLen <= 2)
        {
            queueMaxDistance = MaxDistanceNM;
        }
        else if (queueLen <= 4)
        {
            queueMaxDistance = 120f;
        }
        else if (queueLen <= 6)
        {
            queueMaxDistance = 95f;
        }
        else
        {
            queueMaxDistance = FarZoneMinNM;
        }
        if (proposedTrackDistanceNM > queueMaxDistance)
        {
            return false;
        }

        // Checked only when the caller supplies a waypoint path.
        if (proposedWaypointPath != null && proposedWaypointPath.Waypoints.Count > 0)
        {
            if (WouldCreateCommittedTrackConflict(proposedWaypointPath.Waypoints,
                proposedWaypointPath.WaypointIndex,
                proposedTrackDistanceNM, proposedETA, key))
            {
                return false;
            }
        }

        for (int i = 0; i < existingSlots.Count; i++)
        {
            ArrivalSlot slot = existingSlots[i];

            float requiredNM;
            // The one farther out is treated as trailing, so the nearer aircraft's wake is used as
            // leading.
            if (proposedTrackDistanceNM > slot.trackDistanceNM)
            {
                requiredNM = DetermineRequiredSeparation(slot.wakeCategory, proposedWake);
            }
            else
            {
                requiredNM = DetermineRequiredSeparation(proposedWake, slot.wakeCategory);
            }

            float currentPhysicalNM = WorldDistanceToNM(Vector3.Distance(proposedPosition, slot.position));

            float alongPathNM_ = Mathf.Abs(proposedTrackDistanceNM - slot.trackDistanceNM);
            // Converging here means more than 0.5 NM along track and a straight-line gap above 1.5
            // times that, mirroring the same-route test in ApplyConvergenceConstraints.
            bool converging = alongPathNM_ > 0.5f && currentPhysicalNM > alongPathNM_ * 1.5f;
            float etaDelta = Mathf.Abs(proposedETA - slot.etaSeconds);

            bool conflict = false;
            float predictedSeparationNM = 0f;
            string reason = null;

            if (converging)
            {
                // For converging traffic the track order and ETA order must agree; otherwise the
                // ETA gap at the slower approach speed must reach three times the required
                // separation. E.g. 4 NM required gives 12 NM, and a 240 s gap at 135 kt is 9 NM, a
                // conflict.
                bool trkFirst = proposedTrackDistanceNM > slot.trackDistanceNM;
                bool etaFirst = proposedETA > slot.etaSeconds;
                if (trkFirst != etaFirst)
                {
                    conflict = true;
                    reason = $"CONVERGE INVERSION (propTrk:{proposedTrackDistanceNM:F1} slotTrk:{slot.trackDistanceNM:F1} " +
                        $"propETA:{proposedETA:F0} slotETA:{slot.etaSeconds:F0})";
                }

                if (!conflict)
                {
                    float commonApproachSpeed = Mathf.Min(
                        EstimateFinalApproachSpeed(proposedWake),
                        EstimateFinalApproachSpeed(slot.wakeCategory));
                    predictedSeparationNM = etaDelta * commonApproachSpeed / 3600f;

                    float convergenceTriggerNM = requiredNM * ConvergenceEarlyTrigger;
                    if (predictedSeparationNM < convergenceTriggerNM)
                    {
                        conflict = true;
                        reason = $"CONVERGE (predSep:{predictedSeparationNM:F1} < req:{convergenceTriggerNM:F1} mergeSpd:{commonApproachSpeed:F0})";
                    }
                }
            }
            else
            {
                // On the same route a proposed aircraft farther out but with an earlier ETA would
                // overtake; otherwise the ETA gap at the slower approach speed must reach 1.2
                // times required. E.g. 5 NM required needs 6 NM, which at 135 kt is 160 s.
                float commonApproachSpeed = Mathf.Min(
                    EstimateFinalApproachSpeed(proposedWake),
                    EstimateFinalApproachSpeed(slot.wakeCategory));
                predictedSeparationNM = etaDelta * commonApproachSpeed / 3600f;

                bool settledOvertake = proposedTrackDistanceNM > slot.trackDistanceNM
                    && proposedETA < slot.etaSeconds;
                if (settledOvertake)
                {
                    conflict = true;
                    reason = $"OVERTAKE (propTrk:{proposedTrackDistanceNM:F1}>slotTrk:{slot.trackDistanceNM:F1} " +
                        $"but propETA:{proposedETA:F0}<slotETA:{slot.etaSeconds:F0} slotGS:{slot.groundSpeedKnots:F0})";
                }
                else
                {
                    float sameEtaThreshold = requiredNM * PlayerSeparationBuffer;
                    if (predictedSeparationNM < sameEtaThreshold)
                    {
                        conflict = true;
                        reason = $"SAME ETA (predSep:{predictedSeparationNM:F1} < req:{sameEtaThreshold:F1})";
                    }
                }
            }

            if (conflict)
            {
                return false;
            }
        }

        // dryRun skips the reservation, so the check changes nothing.
        if (!dryRun)
        {
            InjectPendingArrivalSlot(key, proposedTrackDistanceNM, proposedWake,
                proposedPosition, proposedETA, proposedCallsign, proposedEtaFromSpline);
        }

        return true;
    }

    /// <summary>
    /// Adds a reservation with instance ID -1 stamped with the current time, so
    /// RefreshArrivalRegistry keeps it for 60 s; its ground speed is the wake-class cruise
    /// estimate. The list stays sorted by track distance.
    /// </summary>
    private void InjectPendingArrivalSlot(string key, float trackDistanceNM,
        AircraftData.WakeDesignation wake, Vector3 position, float etaSeconds,
        string callsign = "(pending)", bool etaIsFromSpline = true)
    {
        float cruiseSpeedKnots = EstimateCruiseSpeed(wake);

        ArrivalSlot pendingSlot = new ArrivalSlot
        {
            instanceId = -1,
            trackDistanceNM = trackDistanceNM,
            groundSpeedKnots = cruiseSpeedKnots,
            etaSeconds = etaSeconds,
            wakeCategory = wake,
            isPlayer = false,
            position = position,
            callsign = callsign ?? "(pending)",
            createdTime = Time.time,
            etaFromSpline = etaIsFromSpline
        };

        if (!arrivalRegistry.TryGetValue(key, out List<ArrivalSlot> slots))
        {
            slots = new List<ArrivalSlot>();
            arrivalRegistry[key] = slots;
        }

        slots.Add(pendingSlot);
        slots.Sort((a, b) => a.trackDistanceNM.CompareTo(b.trackDistanceNM));
    }

    private static float EstimateFinalApproachSpeed(Aircraft aircraft)
    {
        return EstimateFinalApproachSpeed(aircraft.AircraftData.AirframeWakeType);
    }

    private static float SplineDistanceToNM(float worldDistance)
    {
        return worldDistance / 185.2f;
    }

    /// <summary>
    /// Divides by 185.2 world units per nautical mile; every physical distance in this class goes
    /// through here.
    /// </summary>
    private static float WorldDistanceToNM(float worldDistance)
    {
        return worldDistance / 185.2f;
    }

    /// <summary>
    /// Rough approach speeds by wake class: Light 90, Medium 135, Heavy 150, Super 160, anything
    /// else 135.
    /// </summary>
    private static float EstimateFinalApproachSpeed(AircraftData.WakeDesignation wake)
    {
        return wake switch
        {
            AircraftData.WakeDesignation.Light => 90f,
            AircraftData.WakeDesignation.Medium => 135f,
            AircraftData.WakeDesignation.Heavy => 150f,
            AircraftData.WakeDesignation.Super => 160f,
            _ => 135f
        };
    }

    /// <summary>
    /// Rough cruise speeds by wake class (Light 120, Medium 280, Heavy 350, Super 400, otherwise
    /// 280), used only by CanFitArrival and its reservations.
    /// </summary>
    private static float EstimateCruiseSpeed(AircraftData.WakeDesignation wake)
    {
        return wake switch
        {
            AircraftData.WakeDesignation.Light => 120f,
            AircraftData.WakeDesignation.Medium => 280f,
            AircraftData.WakeDesignation.Heavy => 350f,
            AircraftData.WakeDesignation.Super => 400f,
            _ => 280f
        };
    }

    /// <summary>
    /// True on the final waypoint or once past the IF or IAF; false without a waypoint path.
    /// </summary>
    private static bool IsOnOrApproachingFinal(Aircraft aircraft)
    {
        if (aircraft.WaypointPath == null)
        {
            return false;
        }

        Waypoint current = aircraft.WaypointPath.CurrentWaypoint;
        return current.isFinal || current.isPastIfOrIaf;
    }

    /// <summary>
    /// Any one of IF clearance, IAF clearance or field in sight counts as cleared for approach.
    /// </summary>
    private static bool HasApproachClearanceBeenIssued(Aircraft aircraft)
    {
        AircraftStateFlags flags = aircraft.AircraftStateFlags;
        return flags.isClearedIf
            || flags.isClearedIaf
            || flags.calledFieldInSight;
    }

    /// <summary>
    /// Core follower logic: picks the most constraining aircraft ahead, applies resume protection
    /// and cleared-approach rules, then releases, holds, or computes a clamped target ground speed
    /// and passes it through dead-band and interval gates before speaking it or applying it
    /// silently.
    /// </summary>
    private void EvaluateSpeedForEntry(List<SequenceEntry> sequence, int index)
    {
        SequenceEntry entry = sequence[index];
        Aircraft aircraft = entry.aircraft;
        AircraftStateFlags flags = aircraft.AircraftStateFlags;
        int aircraftId = aircraft.GetInstanceID();

        if (!trackedAircraft.TryGetValue(aircraftId, out SequenceState tracked))
        {
            tracked = new SequenceState { aircraft = aircraft };
            trackedAircraft[aircraftId] = tracked;
        }
        // Marked sequenced before the early returns so an aircraft that cannot take commands is
        // not released.
        tracked.isSequenced = true;
        tracked.aircraft = aircraft;

        if (entry.noCommand)
        {
            return;
        }

        if (flags.blockSpeedInstructions)
        {
            return;
        }

        // Below 10000 ft a held speed above 250 kt is corrected first; the leader search waits for
        // the next cycle.
        if (aircraft.AircraftData.Altitude < 10000f && tracked.commandedSpeedKnots > 250)
        {
            IssueSpeedCommand(aircraft, 250, tracked);
            return;
        }

        // Best-leader accumulators; leaderEntry stays null when no aircraft ahead qualifies.
        SequenceEntry leaderEntry = null;
        float leaderDistNM = 0f;
        float requiredSeparationNM = float.MaxValue;
        bool useApproachNormaliser = false;
        float convergenceTargetSpeed = ConvergenceMergeSpeedKnots;

        // Every aircraft ahead in the order is a candidate, not only the immediate predecessor.
        for (int j = 0; j < index; j++)
        {
            SequenceEntry potentialLeader = sequence[j];
            if (potentialLeader.aircraft.AircraftData.IsOnGround)
            {
                continue;
            }
            if (potentialLeader.trackDistanceNM < 1f)
            {
                continue;
            }

            // In the same shared-track group a candidate farther out along track is actually
            // behind, so it is skipped even though it sorted earlier.
            if (entry.isOnCommittedTrack && potentialLeader.isOnCommittedTrack
                && entry.committedGroupId == potentialLeader.committedGroupId
                && potentialLeader.trackDistanceNM > entry.trackDistanceNM)
            {
                continue;
            }

            float leaderRequired = DetermineRequiredSeparation(
                potentialLeader.aircraft.AircraftData.AirframeWakeType,
                aircraft.AircraftData.AirframeWakeType);

            if (potentialLeader.isPlayer)
            {
                // Following the player requires 20% more, e.g. 4 NM becomes 4.8 NM.
                leaderRequired *= PlayerSeparationBuffer;
            }

            float alongPathDistNM = entry.trackDistanceNM - potentialLeader.trackDistanceNM;
            float physicalDistMetres = Vector3.Distance(
                aircraft.transform.position,
                potentialLeader.aircraft.transform.position);
            float physicalDistNM = WorldDistanceToNM(physicalDistMetres);

            // Converging when the straight-line gap is more than twice the along-track gap, a
            // stricter test than the 1.5 used in ApplyConvergenceConstraints and CanFitArrival.
            bool onConvergingCourse = Mathf.Abs(alongPathDistNM) > 0.5f
                && physicalDistNM > Mathf.Abs(alongPathDistNM) * 2f;

            float effectiveDistNM;
            bool potentialLeaderIsConstrained = false;
            float potentialConvergenceSpeed = ConvergenceMergeSpeedKnots;

            if (onConvergingCourse)
            {
                // Converging candidates more than 10 NM farther out, or ones neither nearer nor
                // arriving earlier, are skipped.
                if (potentialLeader.trackDistanceNM > entry.trackDistanceNM + 10f)
                {
                    continue;
                }

                if (entry.etaSeconds - potentialLeader.etaSeconds <= 0f
                    && potentialLeader.trackDistanceNM >= entry.trackDistanceNM)
                {
                    continue;
                }

                // Within 30 NM and faster than approach speed, the spline ETA is blended toward
                // distance over approach speed with weight 1 − distance/30. E.g. 15 NM at 135 kt
                // is 400 s; blended half and half with a 300 s spline ETA it becomes 350 s.
                float leaderETA = potentialLeader.etaSeconds;
                float leaderEta_approachSpeed = EstimateFinalApproachSpeed(potentialLeader.aircraft);
                if (potentialLeader.trackDistanceNM < MidZoneMinNM && potentialLeader.groundSpeedKnots > leaderEta_approachSpeed)
                {
                    float leaderActualTime = potentialLeader.trackDistanceNM / leaderEta_approachSpeed * 3600f;
                    float leaderEta_blend = 1f - (potentialLeader.trackDistanceNM / MidZoneMinNM);
                    leaderETA = Mathf.Lerp(potentialLeader.etaSeconds, leaderActualTime, leaderEta_blend);
                }

                float followerETA = entry.etaSeconds;
                float followerEta_approachSpeed = EstimateFinalApproachSpeed(entry.aircraft);
                if (entry.trackDistanceNM < MidZoneMinNM && entry.groundSpeedKnots > followerEta_approachSpeed)
                {
                    float followerActualTime = entry.trackDistanceNM / followerEta_approachSpeed * 3600f;
                    float followerEta_blend = 1f - (entry.trackDistanceNM / MidZoneMinNM);
                    followerETA = Mathf.Lerp(entry.etaSeconds, followerActualTime, followerEta_blend);
                }

                // Effective distance is the smaller of the predicted gap (ETA gap at the slower
                // approach speed, e.g. 120 s at 135 kt is 4.5 NM) and the physical gap, never
                // below 0.1 NM; beyond 1.5 times required the candidate is ignored.
                float predictedETASeparation = followerETA - leaderETA;
                potentialConvergenceSpeed = Mathf.Min(
                    EstimateFinalApproachSpeed(potentialLeader.aircraft),
                    EstimateFinalApproachSpeed(aircraft));
                float predictedSeparationNM = predictedETASeparation * potentialConvergenceSpeed / 3600f;
                effectiveDistNM = Mathf.Max(0.1f, Mathf.Min(predictedSeparationNM, physicalDistNM));
                potentialLeaderIsConstrained = true;

                if (effectiveDistNM > leaderRequired * 1.5f)
                {
                    continue;
                }
            }
            else
            {
                // Same-route candidates must be at least 0.25 NM ahead and within three times
                // required separation; their physical gap is the effective distance.
                if (alongPathDistNM < 0.25f)
                {
                    continue;
                }
                if (physicalDistNM > leaderRequired * 3f)
                {
                    continue;
                }
                effectiveDistNM = physicalDistNM;
            }

            // Ratios rather than distances are compared, e.g. a Light 5 NM ahead needing 4 NM
            // (1.25) loses to a Heavy 7 NM ahead needing 6 NM (1.17).
            float candidateRatio = effectiveDistNM / leaderRequired;
            float bestRatio = leaderEntry != null ? leaderDistNM / requiredSeparationNM : float.MaxValue;
            if (candidateRatio < bestRatio)
            {
                leaderEntry = potentialLeader;
                leaderDistNM = effectiveDistNM;
                requiredSeparationNM = leaderRequired;
                useApproachNormaliser = potentialLeaderIsConstrained;
                // The chosen leader decides whether the ETA-normalised calculation is used and at
                // which merge speed.
                convergenceTargetSpeed = potentialLeaderIsConstrained ? potentialConvergenceSpeed : ConvergenceMergeSpeedKnots;
            }
        }

        // Written every evaluation, so a cycle with no leader clears the callsign
        // ReturnSpacingLeaderCallsign reports.
        tracked.lastConstrainingLeaderId = leaderEntry != null ? leaderEntry.aircraft.GetInstanceID() : -1;
        tracked.lastConstrainingLeaderCallsign = leaderEntry != null ? leaderEntry.aircraft.FlightPlan?.planCallsign : null;

        // Resume protection: within 60 s (player) or 30 s (AI) of a release nothing is done unless
        // separation is critical; with no leader the ratio is MaxValue and the method returns.
        if (entry.isPlayer
            && tracked.lastResumeTime >= 0f
            && (Time.time - tracked.lastResumeTime) < PlayerResumeProtectionSeconds)
        {
            float sepRatio = leaderEntry != null ? leaderDistNM / requiredSeparationNM : float.MaxValue;
            if (sepRatio >= CriticalSeparationRatio)
            {
                return;
            }
        }

        if (!entry.isPlayer
            && tracked.lastResumeTime >= 0f
            && (Time.time - tracked.lastResumeTime) < AIResumeProtectionSeconds)
        {
            float sepRatio = leaderEntry != null ? leaderDistNM / requiredSeparationNM : float.MaxValue;
            if (sepRatio >= CriticalSeparationRatio)
            {
                return;
            }
        }

        // Cleared for approach on or near final: landing aircraft are released; with a leader the
        // target is the rounded approach speed, changed only at least 45 s after the last command
        // and outside the 60 s resume window unless critical; without a leader, a restriction is
        // released after 45 s.
        if (IsOnOrApproachingFinal(aircraft) && HasApproachClearanceBeenIssued(aircraft))
        {
            if (aircraft.AircraftStateFlags.isLandingPhase)
            {
                if (tracked.commandedSpeedKnots > 0)
                {
                    IssueResumeNormalSpeed(aircraft, tracked);
                }
                return;
            }

            if (leaderEntry != null)
            {
                // MathF.Round rounds halves to even: 135 gives 140, and 145 also gives 140.
                int finalApproachSpeed = (int)(MathF.Round(entry.finalApproachSpeedKnots / 10f) * 10);
                if (tracked.commandedSpeedKnots != finalApproachSpeed
                    && !(tracked.lastResumeTime >= 0f
                        && (Time.time - tracked.lastResumeTime) < PlayerResumeProtectionSeconds
                        && requiredSeparationNM > 0f
                        && leaderDistNM / requiredSeparationNM >= CriticalSeparationRatio)
                    && (Time.time - tracked.commandedTime) >= MinCommandInterval)
                {
                    IssueSpeedCommand(aircraft, finalApproachSpeed, tracked);
                }
            }
            else if (tracked.commandedSpeedKnots > 0
                && (Time.time - tracked.commandedTime) >= MinCommandInterval)
            {
                IssueResumeNormalSpeed(aircraft, tracked);
            }
            return;
        }

        // No qualifying leader: any restriction is released.
        if (leaderEntry == null)
        {
            if (tracked.commandedSpeedKnots > 0)
            {
                IssueResumeNormalSpeed(aircraft, tracked);
            }
            return;
        }

        // leaderGroundSpeed holds the separation ratio, effective distance over required
        // separation, used by every release and criticality test below.
        float leaderGroundSpeed = requiredSeparationNM > 0f ? leaderDistNM / requiredSeparationNM : float.MaxValue;

        float releaseTensionMet = entry.isPlayer
            ? GetPlayerReleaseThreshold(entry.trackDistanceNM)
            : GetReleaseThreshold(entry.trackDistanceNM);

        // At or above the release threshold: a convergence-constrained aircraft is held, the
        // player needs two consecutive cycles, AI at 1.5 or more are released, and AI below 1.5
        // are silently aligned to the leader's ground speed if 20 kt or more away. E.g. ratio 1.2
        // at 20 NM, leader 214 kt gives 210, and a 240 kt command is reset to 210.
        if (leaderGroundSpeed >= releaseTensionMet)
        {
            if (tracked.convergenceConstrained)
            {
                return;
            }

            if (tracked.commandedSpeedKnots > 0)
            {
                if (entry.isPlayer)
                {
                    playerCommitment.consecutiveReleaseCycles++;

                    if (playerCommitment.consecutiveReleaseCycles < PlayerStableReleaseCycles)
                    {
                        return;
                    }

                    IssueResumeNormalSpeed(aircraft, tracked);
                    playerCommitment.isActive = false;
                }
                else if (leaderGroundSpeed >= AIHardReleaseThreshold)
                {
                    IssueResumeNormalSpeed(aircraft, tracked);
                }
                else
                {
                    int leaderSpeedForAlignment = (int)(MathF.Round(leaderEntry.groundSpeedKnots / 10f) * 10);

                    if (MathF.Abs(leaderSpeedForAlignment - tracked.commandedSpeedKnots) >= SpeedDeadBandKnots)
                    {
                        IssueSilentSpeedOverride(aircraft, leaderSpeedForAlignment, tracked);
                    }
                }
            }
            return;
        }

        if (entry.isPlayer)
        {
            // Any cycle below the threshold restarts the player's release count.
            playerCommitment.consecutiveReleaseCycles = 0;
        }

        float leaderSpeed = leaderEntry.groundSpeedKnots;

        float num;
        // ETA-normalised path: residual delay is the time the required separation takes at the
        // merge speed minus the predicted ETA gap, spread over the remaining flight. E.g. 5 NM at
        // 135 kt is 133 s, gap 100 s leaves 33 s; 40 NM at 250 kt takes 576 s, so 40 / (609 /
        // 3600) ≈ 236 kt.
        if (useApproachNormaliser)
        {
            float convergenceLeaderETA = leaderEntry.etaSeconds;
            float convergenceLeaderETA_approachSpeed = EstimateFinalApproachSpeed(leaderEntry.aircraft);
            if (leaderEntry.trackDistanceNM < MidZoneMinNM
                && leaderEntry.groundSpeedKnots > convergenceLeaderETA_approachSpeed)
            {
                float convergenceLeaderActualTime = leaderEntry.trackDistanceNM / convergenceLeaderETA_approachSpeed * 3600f;
                float convergenceLeaderBlend = 1f - (leaderEntry.trackDistanceNM / MidZoneMinNM);
                convergenceLeaderETA = Mathf.Lerp(leaderEntry.etaSeconds, convergenceLeaderActualTime, convergenceLeaderBlend);
            }

            float convergenceFollowerETA = entry.etaSeconds;
            float convergenceFollowerETA_approachSpeed = EstimateFinalApproachSpeed(entry.aircraft);
            if (entry.trackDistanceNM < MidZoneMinNM
                && entry.groundSpeedKnots > convergenceFollowerETA_approachSpeed)
            {
                float convergenceFollowerActualTime = entry.trackDistanceNM / convergenceFollowerETA_approachSpeed * 3600f;
                float convergenceFollowerBlend = 1f - (entry.trackDistanceNM / MidZoneMinNM);
                convergenceFollowerETA = Mathf.Lerp(entry.etaSeconds, convergenceFollowerActualTime, convergenceFollowerBlend);
            }

            float convergenceETASeparation = convergenceFollowerETA - convergenceLeaderETA;
            float convergenceResidualDelay = (requiredSeparationNM / convergenceTargetSpeed * 3600f) - convergenceETASeparation;
            if (convergenceResidualDelay > 0f
                && entry.trackDistanceNM > 0f
                && entry.groundSpeedKnots > 0f)
            {
                float convergencePredictedDuration = (entry.trackDistanceNM / entry.groundSpeedKnots) * 3600f
                    + convergenceResidualDelay;
                num = entry.trackDistanceNM / (convergencePredictedDuration / 3600f);
            }
            else
            {
                num = entry.groundSpeedKnots;
            }

            // The flag makes the release branch hold this aircraft; ApplyConvergenceConstraints
            // clears it at the end of the cycle unless its own pair test constrains the aircraft.
            tracked.convergenceConstrained = true;
            tracked.convergenceConstrainedTime = Time.time;
        }
        else if (leaderGroundSpeed >= 1f)
        {
            num = leaderSpeed;
        }
        else
        {
            float reduction = GetZoneReduction(entry.trackDistanceNM);
            num = leaderSpeed - reduction;
        }

        int diff = aircraft.AircraftData.GroundSpeedDifferentialKnots;

        // Upper limit in ground speed: 250 kt IAS below 10000 ft, the airframe ceiling for the
        // player, or the base speed converted from m/s for AI, each plus the differential.
        float maxIas;
        if (aircraft.AircraftData.Altitude < 10000f)
        {
            maxIas = 250f + diff;
        }
        else if (aircraft.IsPlayer)
        {
            maxIas = GetAirframeSpeedCeiling(aircraft) + diff;
        }
        else
        {
            maxIas = aircraft.ReturnBaseSpeedMetersPerSecond() * 1.9438444f + diff;
        }

        // Lower limit is the larger of the zone and altitude floors; far-zone AI may not be slowed
        // more than 30 kt below their maximum.
        float zoneFloor = GetZoneFloor(entry.trackDistanceNM, entry.finalApproachSpeedKnots);
        float realisticFloor = GetMinimumRealisticIas(aircraft, entry.finalApproachSpeedKnots) + diff;
        zoneFloor = Mathf.Max(zoneFloor, realisticFloor);
        if (!entry.isPlayer && entry.trackDistanceNM > FarZoneMinNM)
        {
            zoneFloor = Mathf.Max(zoneFloor, maxIas - FarZoneMaxReductionFromProfileKnots);
        }

        // Inside 30 NM, with separation already short and a floor above the leader's speed, the
        // floor drops to leader minus 10 kt, at least 110, so the gap can still open.
        if (leaderGroundSpeed < 1f && zoneFloor > leaderSpeed && entry.trackDistanceNM < DecelBlendStartNM)
        {
            zoneFloor = Mathf.Max(leaderSpeed - CloseZoneReduction, AbsoluteMinSpeedKnots);
        }

        float unconstrainedNum = num;

        num = Mathf.Clamp(num, zoneFloor, maxIas);

        // When the wanted speed was cut off by the floor, the time speed cannot absorb is distance
        // × (3600/wanted − 3600/floor), with wanted at least 60 kt. E.g. 40 NM, wanted 180, floor
        // 220: 40 × (20 − 16.36) ≈ 145 s.
        if (unconstrainedNum < zoneFloor && leaderGroundSpeed < 1f && entry.trackDistanceNM > 0f)
        {
            float effectiveSpeed = Mathf.Max(unconstrainedNum, 60f);
            float residualSeconds = entry.trackDistanceNM
                * (3600f / effectiveSpeed - 3600f / zoneFloor);

            tracked.residualDelaySeconds = residualSeconds;
            // Logged once it reaches 45 s and afterwards only after growing by another 30 s.
            if (residualSeconds >= StretchMinResidualSeconds
                && residualSeconds >= tracked.lastLoggedResidualSeconds + ResidualLogStepSeconds)
            {
                tracked.lastLoggedResidualSeconds = residualSeconds;
                EventLogger.Log(
                    $"[SeqResidual] callsign={aircraft.FlightPlan.planCallsign}|"
                    + $"residual={residualSeconds:F0}s|trk={entry.trackDistanceNM:F0}nm|"
                    + $"alt={aircraft.AircraftData.Altitude:F0}ft|floorGS={zoneFloor:F0}|"
                    + $"wantedGS={unconstrainedNum:F0}|ldr={leaderEntry.aircraft.FlightPlan.planCallsign}",
                    false);
            }

            // After three consecutive cycles at 45 s or more a path stretch for the residual is
            // requested; once one succeeds, stretchIssued blocks further attempts.
            if (residualSeconds >= StretchMinResidualSeconds && !tracked.stretchIssued)
            {
                tracked.residualDelayCycles += 1;
                if (tracked.residualDelayCycles >= StretchHysteresisCycles)
                {
                    bool stretched = VectorPathStretcher.TryStretch(aircraft, residualSeconds);
                    if (stretched)
                    {
                        tracked.stretchIssued = true;
                    }
                }
            }
            else if (residualSeconds < StretchMinResidualSeconds)
            {
                tracked.residualDelayCycles = 0;
            }
        }
        else
        {
            tracked.residualDelayCycles = 0;
            tracked.residualDelaySeconds = 0f;
            tracked.lastLoggedResidualSeconds = 0f;
        }

        // Rounded to 10 kt, halves to even.
        int targetSpeed = (int)((MathF.Round(num / 10f) * 10));

        // Within 20 kt of the current command and not critical: nothing changes.
        if (tracked.commandedSpeedKnots > 0
            && MathF.Abs(targetSpeed - tracked.commandedSpeedKnots) < SpeedDeadBandKnots
            && leaderGroundSpeed >= CriticalSeparationRatio)
        {
            return;
        }

        float timeSinceLastCommand = Time.time - tracked.commandedTime;
        bool criticalSeparation = leaderGroundSpeed < CriticalSeparationRatio;
        float minInterval = entry.isPlayer ? PlayerMinCommandInterval : MinCommandInterval;

        // Inside the minimum interval (45 s AI, 90 s player) and not critical, AI get the new
        // speed silently and the player gets nothing.
        if (timeSinceLastCommand < minInterval && !criticalSeparation)
        {
            if (!aircraft.IsPlayer && targetSpeed != tracked.commandedSpeedKnots)
            {
                IssueSilentSpeedOverride(aircraft, targetSpeed, tracked);
            }
            return;
        }

        // Critical but recent: a player change under 30 kt from the current or pre-release speed
        // within 30 s is skipped.
        if (entry.isPlayer && criticalSeparation && timeSinceLastCommand < PlayerCriticalMinVerbalInterval)
        {
            int priorCommand = tracked.commandedSpeedKnots > 0
                ? tracked.commandedSpeedKnots
                : tracked.lastCommandedBeforeResume;
            if (priorCommand > 0 && MathF.Abs(targetSpeed - priorCommand) < 30)
            {
                return;
            }
        }

        // Critical but recent for AI: a change under 20 kt within 30 s is applied silently.
        if (!entry.isPlayer && criticalSeparation && timeSinceLastCommand < AICriticalMinVerbalInterval
            && MathF.Abs(targetSpeed - tracked.commandedSpeedKnots) < AICriticalMinSpeedDelta)
        {
            IssueSilentSpeedOverride(aircraft, targetSpeed, tracked);
            return;
        }

        int referenceSpeed = tracked.commandedSpeedKnots > 0
            ? tracked.commandedSpeedKnots
            : tracked.lastCommandedBeforeResume;

        if (referenceSpeed > 0 && timeSinceLastCommand < 15f
            && MathF.Abs(targetSpeed - referenceSpeed) < 30
            && !criticalSeparation)
        {
            if (!aircraft.IsPlayer)
            {
                IssueSilentSpeedOverride(aircraft, targetSpeed, tracked);
            }
            return;
        }

        // The target now goes through IssueSpeedCommand, whose gates may still apply it silently;
        // the debug line is added either way.
        IssueSpeedCommand(aircraft, targetSpeed, tracked);
        debugEntries.Add(new DebugEntry
        {
            aircraft = aircraft,
            info = $"{aircraft.FlightPlan.planCallsign}: {targetSpeed}kts " +
                   $"(sep:{leaderDistNM:F1}/{requiredSeparationNM:F0}nm ratio:{leaderGroundSpeed:F2} " +
                   $"ldrGS:{leaderSpeed:F0} ldr:{leaderEntry.aircraft.FlightPlan.planCallsign})"
        });
    }

    /// <summary>
    /// Leaders within 1 NM of the threshold no longer keep a player commitment alive.
    /// </summary>
    private const float CommittedTrackToleranceNM = 1f;

    /// <summary>
    /// Wraps EvaluateSpeedForEntry with the player commitment: while the player is working toward a
    /// committed speed, re-evaluation is skipped, and afterwards any positive commanded speed
    /// becomes the new commitment.
    /// </summary>
    private void EvaluatePlayerSpeed(List<SequenceEntry> sequence, int index)
    {
        Aircraft playerAircraft = sequence[index].aircraft;
        int playerId = playerAircraft.GetInstanceID();

        if (!trackedAircraft.TryGetValue(playerId, out SequenceState state))
        {
            state = new SequenceState { aircraft = playerAircraft };
            trackedAircraft[playerId] = state;
        }
        state.isSequenced = true;
        state.aircraft = playerAircraft;

        bool isOnOrPastApproachClearance = IsOnOrApproachingFinal(playerAircraft)
            && HasApproachClearanceBeenIssued(playerAircraft);

        // Approach clearance on or near final ends the commitment.
        if (isOnOrPastApproachClearance && playerCommitment.isActive)
        {
            playerCommitment.isActive = false;
        }

        // Evaluation resumes when the leader has left, the player is within 15 kt of the committed
        // speed, or 180 s have passed; the ceiling then keeps any new spoken speed at or below the
        // committed one.
        if (playerCommitment.isActive && state.commandedSpeedKnots > 0 && !isOnOrPastApproachClearance)
        {
            bool leaderStillValid = IsLeaderInSequence(sequence, playerCommitment.constrainingLeaderInstanceId);

            float currentDelta = Mathf.Abs(playerAircraft.AircraftData.AirSpeedKnots - playerCommitment.committedSpeed);
            bool playerComplied = currentDelta <= PlayerComplianceThreshold;

            bool timedOut = (Time.time - playerCommitment.commitTime) > PlayerCommitmentTimeout;

            if (!leaderStillValid || playerComplied || timedOut)
            {
                playerSpeedCeiling = playerCommitment.committedSpeed;
            }
            else
            {
                return;
            }
        }

        int commandedBefore = state.commandedSpeedKnots;

        EvaluateSpeedForEntry(sequence, index);

        int commandedAfter = state.commandedSpeedKnots;
        // Reset right after evaluation so the ceiling affects only this call.
        playerSpeedCeiling = int.MaxValue;

        // Recorded on every evaluation that leaves a restriction, so commitTime restarts even when
        // the speed did not change.
        if (commandedAfter > 0 && !isOnOrPastApproachClearance)
        {
            playerCommitment.isActive = true;
            playerCommitment.committedSpeed = commandedAfter;
            playerCommitment.constrainingLeaderInstanceId = state.lastConstrainingLeaderId;
            playerCommitment.commitTime = Time.time;
            playerCommitment.consecutiveReleaseCycles = 0;
        }
        else if (commandedAfter <= 0 && commandedBefore <= 0)
        {
            playerCommitment.isActive = false;
        }
    }

    /// <summary>
    /// True only if the leader ID is still in this group, airborne and at least 1 NM out.
    /// </summary>
    private static bool IsLeaderInSequence(List<SequenceEntry> sequence, int leaderInstanceId)
    {
        if (leaderInstanceId == -1)
        {
            return false;
        }

        for (int i = 0; i < sequence.Count; i++)
        {
            if (sequence[i].aircraft.GetInstanceID() == leaderInstanceId)
            {
                if (sequence[i].aircraft.AircraftData.IsOnGround)
                {
                    return false;
                }
                if (sequence[i].trackDistanceNM < CommittedTrackToleranceNM)
                {
                    return false;
                }
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Debug text per aircraft, filled during each cycle and cleared at the start of Evaluate.
    /// </summary>
    private struct DebugEntry
    {
        public Aircraft aircraft;
        public string info;
    }
}
