using System;
using System.Collections.Generic;
using System.Linq;
using ATC;
using UnityEngine;

/// <summary>
/// Flight planning work shared by the flight plan importers, the traffic manager and the ATC
/// scripts: the squawk code pool, flight phases, procedure altitudes, approach, departure and
/// go-around paths, and keeping each aircraft's runtime path in step with its flight plan.
/// The runtime path (Aircraft.WaypointPath) holds one or more plan segments in flying order:
/// SID, route, STAR, approach, go-around.
/// </summary>
public class FlightPlanningUtilities : Singleton<FlightPlanningUtilities>
{
    [SerializeField] private CommonData commonData;

    // Flight phases as passed by the mid-air start panel and the traffic states.
    private const int PhaseClimb = 0;
    private const int PhaseCruise = 1;
    private const int PhaseDescend = 2;
    private const int PhaseLand = 3;

    // Route fixes closer than this to either airport are dropped; the procedures cover that area.
    private const float AirportProximityPruneNm = 8f;
    // Lead-in geometry used when no performance data gives its own.
    private const float DefaultFinalLegNm = 8f;
    private const float DefaultGaFinalLegNm = 4f;
    private const float DefaultBaseLegNm = 5f;
    private const float InterceptLegNm = 3f;
    // A fix this close to the extended centreline (and inside the range) is on the localizer.
    private const float LocalizerCrossTrackNm = 0.3f;
    private const float LocalizerRangeNm = 30f;
    // Longest believable leg inside an approach or between the plan and the approach.
    private const float MaxApproachLegNm = 100f;
    private const float MaxApproachJoinNm = 250f;
    // Spacing of generated traffic route points.
    private const float TrafficRouteSpacingNm = 150f;

    private readonly Dictionary<Aircraft, int> runtimePathSignatures = new Dictionary<Aircraft, int>();

    private enum PathSegment
    {
        None,
        Sid,
        Route,
        Star,
        Approach,
        GoAround,
    }

    #region Squawk codes

    private static readonly object squawkLock = new object();
    private static readonly HashSet<string> claimedSquawkCodes = new HashSet<string>();
    private static readonly System.Random squawkRandom = new System.Random();
    // Emergency, conspicuity and VFR codes are never handed out as discrete codes.
    private static readonly HashSet<string> reservedSquawkCodes = new HashSet<string>
    {
        "0000", "1000", "1200", "2000", "7000", "7001", "7004", "7500", "7600", "7700", "7777",
    };

    /// <summary>
    /// Hands out a free discrete code for a flight between the two airports and marks it in use.
    /// Domestic and international flights draw from different leading digits, and the departure
    /// airport's VFR block is avoided. Returns an empty string only when every code is in use.
    /// </summary>
    public static string ReturnSquawkCode(string departIcao, string destIcao, Phraseology departPhraseology, Phraseology destPhraseology)
    {
        bool domestic = ReturnIsDomesticPair(departIcao, destIcao);
        bool faa = departPhraseology == Phraseology.FAA && destPhraseology == Phraseology.FAA;
        int[] leadingDigits = faa
            ? (domestic ? new[] { 2, 3, 4, 5, 6 } : new[] { 2, 3 })
            : (domestic ? new[] { 3, 4, 5, 6 } : new[] { 1, 2 });
        VfrSquawkLookup.SquawkBlock vfrBlock = VfrSquawkLookup.GetBlock(departIcao);

        lock (squawkLock)
        {
            for (int attempt = 0; attempt < 64; attempt++)
            {
                int code = leadingDigits[squawkRandom.Next(leadingDigits.Length)] * 1000 +
                           squawkRandom.Next(8) * 100 + squawkRandom.Next(8) * 10 + squawkRandom.Next(8);
                string squawk = VfrSquawkLookup.FormatSquawk(code);
                if (code >= vfrBlock.min && code <= vfrBlock.max) continue;
                if (reservedSquawkCodes.Contains(squawk) || claimedSquawkCodes.Contains(squawk)) continue;
                claimedSquawkCodes.Add(squawk);
                return squawk;
            }

            // The preferred block is crowded: take the first free code of the whole octal range.
            for (int octal = 1; octal < 4096; octal++)
            {
                string squawk = Convert.ToString(octal, 8).PadLeft(4, '0');
                int code = int.Parse(squawk);
                if (code >= vfrBlock.min && code <= vfrBlock.max) continue;
                if (reservedSquawkCodes.Contains(squawk) || claimedSquawkCodes.Contains(squawk)) continue;
                claimedSquawkCodes.Add(squawk);
                return squawk;
            }
        }

        EventLogger.Log("[Squawk] Every discrete squawk code is in use", false);
        return string.Empty;
    }

    /// <summary>
    /// Marks a given code (such as one supplied by a live feed) as in use and returns it in its
    /// four-digit form. A code that is not a valid octal squawk is replaced by a free one.
    /// </summary>
    public static string ClaimSquawkCode(string squawkCode)
    {
        string normalized = NormalizeSquawk(squawkCode);
        if (normalized == null)
        {
            return ReturnSquawkCode(string.Empty, string.Empty, Phraseology.ICAO, Phraseology.ICAO);
        }

        lock (squawkLock)
        {
            claimedSquawkCodes.Add(normalized);
        }
        return normalized;
    }

    /// <summary>
    /// Returns a code to the pool so it can be handed out again.
    /// </summary>
    public static void ReleaseSquawkCode(string squawkCode)
    {
        string normalized = NormalizeSquawk(squawkCode);
        if (normalized == null) return;

        lock (squawkLock)
        {
            claimedSquawkCodes.Remove(normalized);
        }
    }

    private static string NormalizeSquawk(string squawkCode)
    {
        if (string.IsNullOrWhiteSpace(squawkCode)) return null;
        string trimmed = squawkCode.Trim();
        if (trimmed.Length > 4) return null;
        foreach (char c in trimmed)
        {
            if (c < '0' || c > '7') return null;
        }
        return trimmed.PadLeft(4, '0');
    }

    private static bool ReturnIsDomesticPair(string departIcao, string destIcao)
    {
        if (string.IsNullOrEmpty(departIcao) || string.IsNullOrEmpty(destIcao)) return false;
        char departFirst = char.ToUpperInvariant(departIcao[0]);
        char destFirst = char.ToUpperInvariant(destIcao[0]);
        if (departFirst == destFirst && (departFirst == 'K' || departFirst == 'C' || departFirst == 'Y')) return true;
        return departIcao.Length >= 2 && destIcao.Length >= 2 &&
               string.Equals(departIcao.Substring(0, 2), destIcao.Substring(0, 2), StringComparison.OrdinalIgnoreCase);
    }

    #endregion

    #region Flight phase

    /// <summary>
    /// Sets the aircraft up for a traffic flight state. Returns false when the state is not a
    /// phase of flight or the plan cannot be flown in it.
    /// </summary>
    public static bool SetFlightPhase(Aircraft aircraft, TrafficAI.FlightState flightState, CommonData commonData)
    {
        int phase;
        switch (flightState)
        {
            case TrafficAI.FlightState.Takeoff:
            case TrafficAI.FlightState.Flight:
                phase = PhaseClimb;
                break;
            case TrafficAI.FlightState.Cruise:
                phase = PhaseCruise;
                break;
            case TrafficAI.FlightState.Descend:
                phase = PhaseDescend;
                break;
            case TrafficAI.FlightState.Land:
                phase = PhaseLand;
                break;
            default:
                EventLogger.Log($"[FlightPlanning] {flightState} is not a phase of flight", false);
                return false;
        }

        return SetFlightPhase(aircraft, phase, commonData);
    }

    /// <summary>
    /// Sets the aircraft's state flags and runtime path for a phase of flight: 0 climb, 1 cruise,
    /// 2 descent, 3 approach and landing. Players get the plan segment of that phase; traffic gets
    /// the whole plan, with the position snapped onto it. Returns false when the aircraft has no
    /// usable plan for the phase.
    /// </summary>
    public static bool SetFlightPhase(Aircraft aircraft, int flightPhase, CommonData commonData)
    {
        if (aircraft == null || flightPhase < PhaseClimb || flightPhase > PhaseLand) return false;
        if (exists) main.ReturnCommonData(commonData != null ? commonData : aircraft.CommonData);

        FlightPlan plan = aircraft.FlightPlan;
        AircraftStateFlags flags = aircraft.AircraftStateFlags;
        if (plan == null || flags == null || !flags.hasFlightPlan) return false;
        if (!int.TryParse(plan.planCruiseLevelFeet, out int cruiseFeet) || cruiseFeet <= 0) return false;
        if (flightPhase == PhaseLand && (plan.assignedApproach == null || !plan.assignedApproach.HasWaypoints)) return false;

        List<Waypoint> waypoints = aircraft.IsPlayer
            ? ReturnSegmentWaypointsForPhase(plan, flightPhase)
            : ReturnCompleteWaypoints(plan);
        if (waypoints.Count == 0) return false;

        ApplyPhaseFlags(aircraft, flags, flightPhase, cruiseFeet);

        WaypointPath path = aircraft.WaypointPath;
        if (path == null) return false;

        bool repopulate = aircraft.IsPlayer || !path.HasWaypoints || !RuntimePathBelongsToPlan(path, plan);
        if (repopulate)
        {
            path.PopulatePath(waypoints, true);
            if (!aircraft.AircraftData.IsOnGround)
            {
                path.SnapIndexToPosition(aircraft.WorldPosition.Position);
            }

            if (exists)
            {
                main.RecordRuntimePathSignature(aircraft);
            }
        }

        EventLogger.Log($"[FlightPlanning] {plan.planCallsign} flight phase set to {ReturnPhaseName(flightPhase)}" +
                        $"|path={path.Waypoints.Count}|current={path.CurrentWaypoint.nameId}", aircraft.IsPlayer);
        return true;
    }

    private static void ApplyPhaseFlags(Aircraft aircraft, AircraftStateFlags flags, int flightPhase, int cruiseFeet)
    {
        FlightPlan plan = aircraft.FlightPlan;

        flags.hasIfrClearance = true;
        flags.hasTakeoffClearance = true;

        switch (flightPhase)
        {
            case PhaseClimb:
                flags.hasReachedCruise = false;
                flags.hasDescentInstruction = false;
                flags.waitingCallReadyDescent = false;
                flags.isOnApproach = false;
                flags.isLandingPhase = false;
                break;

            case PhaseCruise:
                flags.hasReachedCruise = true;
                flags.isOnApproach = false;
                flags.isLandingPhase = false;
                if (aircraft.IsPlayer)
                {
                    flags.hasDescentInstruction = false;
                    flags.waitingCallReadyDescent = false;
                }
                if (!flags.HasAssignedAlt)
                {
                    flags.assignedAltitude = cruiseFeet;
                }
                break;

            case PhaseDescend:
                flags.hasReachedCruise = true;
                flags.hasDescentInstruction = true;
                flags.isLandingPhase = false;
                if (aircraft.IsPlayer)
                {
                    flags.waitingCallReadyDescent = true;
                }
                break;

            case PhaseLand:
                flags.hasReachedCruise = true;
                flags.hasDescentInstruction = true;
                flags.isOnApproach = true;
                flags.isLandingPhase = true;
                flags.assignedRunway = plan.planDestRunway;
                if (aircraft.IsPlayer)
                {
                    flags.hasTaxiInstructions = false;
                    flags.isClearedIf = true;
                    flags.isClearedIaf = true;
                    flags.waitingCallFieldInSight = true;
                    flags.calledFieldInSight = true;
                    flags.vectoringSession.Reset();
                    flags.waitingCallReadyDescent = true;
                    flags.hasLandingClearance = false;
                    flags.hasSpokenContinue = false;
                }
                break;
        }
    }

    private static string ReturnPhaseName(int flightPhase)
    {
        switch (flightPhase)
        {
            case PhaseClimb: return "climb";
            case PhaseCruise: return "cruise";
            case PhaseDescend: return "descent";
            default: return "landing";
        }
    }

    #endregion

    #region Runtime path

    /// <summary>
    /// Gives an aircraft with a flight plan but an empty runtime path the plan segment that fits
    /// its state (traffic gets the whole plan): departure on the ground and in the climb, route in
    /// cruise, arrival once descending and the approach once on it. Aircraft cleared direct to the airport or flying a
    /// go-around keep their empty or installed path. Returns true when a path was assigned.
    /// </summary>
    public static bool TryAssignAircraftFlightPath(Aircraft aircraft)
    {
        if (aircraft == null || aircraft.FlightPlan == null || aircraft.WaypointPath == null) return false;

        AircraftStateFlags flags = aircraft.AircraftStateFlags;
        if (!flags.hasFlightPlan || flags.isVfr) return false;
        if (aircraft.WaypointPath.HasWaypoints) return false;
        if (flags.isInClearedDirectToAirportSegment || flags.isGoingAround || flags.isAssignedGoAroundPath) return false;

        int phase;
        if (flags.isLandingPhase || flags.isOnApproach) phase = PhaseLand;
        else if (flags.hasDescentInstruction) phase = PhaseDescend;
        else if (flags.hasReachedCruise) phase = PhaseCruise;
        else phase = PhaseClimb;

        List<Waypoint> waypoints = aircraft.IsPlayer
            ? ReturnSegmentWaypointsForPhase(aircraft.FlightPlan, phase)
            : ReturnCompleteWaypoints(aircraft.FlightPlan);
        if (waypoints.Count == 0) return false;

        aircraft.WaypointPath.PopulatePath(waypoints, true);
        if (!aircraft.AircraftData.IsOnGround)
        {
            aircraft.WaypointPath.SnapIndexToPosition(aircraft.WorldPosition.Position);
        }

        if (exists)
        {
            main.RecordRuntimePathSignature(aircraft);
        }

        EventLogger.Log($"[FlightPlanning] {aircraft.FlightPlan.planCallsign} assigned {ReturnPhaseName(phase)} path" +
                        $"|count={aircraft.WaypointPath.Waypoints.Count}|current={aircraft.WaypointPath.CurrentWaypoint.nameId}", false);
        return true;
    }

    /// <summary>
    /// Moves the runtime path on to the next plan segment after the one being flown (SID, route,
    /// STAR, approach; after the go-around, the approach again). An approach that has not been built
    /// yet is generated from the aircraft's position first. Returns true when a new segment was loaded.
    /// </summary>
    public bool AdvanceFlightPath(WaypointPath path, Aircraft aircraft, Airport airport, CommonData commonData)
    {
        if (path == null || aircraft == null || aircraft.FlightPlan == null) return false;
        commonData = ReturnCommonData(commonData != null ? commonData : aircraft.CommonData);

        FlightPlan plan = aircraft.FlightPlan;
        Waypoint reference = path.CurrentWaypoint;
        if (reference.Equals(Waypoint.invalidWaypoint)) reference = path.LastWaypoint;
        if (reference.Equals(Waypoint.invalidWaypoint)) reference = path.ReturnLastWaypointInPath();

        PathSegment current = ReturnSegmentOfWaypoint(reference, plan);
        PathSegment[] order;
        switch (current)
        {
            case PathSegment.Sid:
                order = new[] { PathSegment.Route, PathSegment.Star, PathSegment.Approach };
                break;
            case PathSegment.Route:
                order = new[] { PathSegment.Star, PathSegment.Approach };
                break;
            case PathSegment.Star:
            case PathSegment.GoAround:
                order = new[] { PathSegment.Approach };
                break;
            case PathSegment.None:
                order = new[] { PathSegment.Sid, PathSegment.Route, PathSegment.Star, PathSegment.Approach };
                break;
            default:
                // Nothing follows the approach.
                return false;
        }

        foreach (PathSegment next in order)
        {
            List<Waypoint> waypoints = ReturnSegmentWaypoints(plan, next);
            if (next == PathSegment.Approach && waypoints.Count == 0 && airport != null)
            {
                if (RegenerateApproach(airport, aircraft, commonData, true, false))
                {
                    // The regeneration installs the approach from the aircraft's position itself.
                    return true;
                }
                waypoints = ReturnSegmentWaypoints(plan, next);
            }

            if (waypoints.Count == 0) continue;

            path.PopulatePath(waypoints, true);
            if (aircraft.WaypointPath == path)
            {
                VectorInstructions.VectorTube.ResetAfterReplan(aircraft);
                RecordRuntimePathSignature(aircraft);
            }

            EventLogger.Log($"[FlightPlanning] {plan.planCallsign} path advanced {current} -> {next}" +
                            $"|count={path.Waypoints.Count}|first={path.ReturnFirstWaypointInPath().nameId}", aircraft.IsPlayer);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Rebuilds the aircraft's runtime path from its flight plan, keeping the same plan segments
    /// it holds now and the waypoint it is flying to (by id, then by name, else by position).
    /// </summary>
    public void SyncRuntimePathToPlan(Aircraft aircraft)
    {
        if (aircraft == null || aircraft.FlightPlan == null || aircraft.WaypointPath == null) return;

        FlightPlan plan = aircraft.FlightPlan;
        WaypointPath path = aircraft.WaypointPath;

        HashSet<PathSegment> segments = new HashSet<PathSegment>();
        foreach (Waypoint waypoint in path.Waypoints)
        {
            PathSegment segment = ReturnSegmentOfWaypoint(waypoint, plan);
            if (segment != PathSegment.None) segments.Add(segment);
        }

        List<Waypoint> rebuilt = new List<Waypoint>();
        foreach (PathSegment segment in new[] { PathSegment.Sid, PathSegment.Route, PathSegment.Star, PathSegment.Approach, PathSegment.GoAround })
        {
            if (segments.Contains(segment)) rebuilt.AddRange(ReturnSegmentWaypoints(plan, segment));
        }

        if (rebuilt.Count == 0)
        {
            RecordRuntimePathSignature(aircraft);
            return;
        }

        int savedIndex = path.WaypointIndex;
        Waypoint savedWaypoint = path.ReturnWaypointAtIndex(savedIndex);

        path.PopulatePath(rebuilt, true);

        if (!savedWaypoint.Equals(Waypoint.invalidWaypoint) && path.Waypoints.Exists(w => w.instanceId == savedWaypoint.instanceId))
        {
            path.RestoreWaypointIndex(savedWaypoint.instanceId, savedIndex);
        }
        else if (savedWaypoint.Equals(Waypoint.invalidWaypoint) || savedWaypoint.hasInternalName ||
                 !path.SetIndexFromSampleId(savedWaypoint.nameId))
        {
            path.SnapIndexToPosition(aircraft.WorldPosition.Position);
        }

        RecordRuntimePathSignature(aircraft);
        EventLogger.Log($"[FlightPlanning] {plan.planCallsign} runtime path synced to plan" +
                        $"|segments={string.Join(",", segments)}|count={path.Waypoints.Count}|index={path.WaypointIndex}", false);
    }

    /// <summary>
    /// Called periodically: when the plan's segment signature has changed since the runtime path
    /// was last checked and waypoints still ahead are no longer in the plan, the runtime path is
    /// rebuilt. A spline built from an older plan geometry is flagged for regeneration outside the
    /// approach, landing and go-around. Returns true when the runtime path was rebuilt.
    /// </summary>
    public bool EnsureRuntimePathInSyncBySignature(Aircraft aircraft, FlightSpline flightSpline)
    {
        if (aircraft == null || aircraft.FlightPlan == null) return false;

        AircraftStateFlags flags = aircraft.AircraftStateFlags;
        if (!flags.hasFlightPlan) return false;

        FlightPlan plan = aircraft.FlightPlan;
        int signature = plan.ComputeSegmentGeometrySignature();

        bool splineFromOlderPlan = flightSpline != null && !flightSpline.IsEmpty && flightSpline.BuiltFromSegmentSignature != signature;
        if (splineFromOlderPlan && !flags.isGoingAround && !flags.enteredGoAroundState && !flags.isLandingPhase && !flags.isOnApproach)
        {
            flags.forceSplineRegeneration = true;
        }

        if (runtimePathSignatures.TryGetValue(aircraft, out int syncedSignature) && syncedSignature == signature)
        {
            return false;
        }

        WaypointPath path = aircraft.WaypointPath;
        // An installed go-around starts at the aircraft's own position, which is not a plan fix.
        if (path == null || flags.isAssignedGoAroundPath) return false;

        if (!path.HasWaypoints || flags.isInClearedDirectToAirportSegment || RuntimePathBelongsToPlan(path, plan))
        {
            RecordRuntimePathSignature(aircraft);
            return false;
        }

        SyncRuntimePathToPlan(aircraft);
        return true;
    }

    /// <summary>
    /// Applies plan changes (such as new altitudes) to the runtime path: altitude and speed data
    /// are copied onto the matching waypoints, the path is rebuilt if fixes ahead have gone from
    /// the plan, and the top of descent and flight spline are recomputed.
    /// </summary>
    public void UpdateFlightPath(Aircraft aircraft)
    {
        if (aircraft == null || aircraft.FlightPlan == null || aircraft.WaypointPath == null) return;

        FlightPlan plan = aircraft.FlightPlan;
        plan.InvalidateCompletePath();

        Dictionary<Guid, Waypoint> planWaypoints = ReturnPlanWaypointsById(plan);
        WaypointPath path = aircraft.WaypointPath;
        bool fixesAheadMissing = false;
        for (int i = 0; i < path.Waypoints.Count; i++)
        {
            Waypoint waypoint = path.Waypoints[i];
            if (planWaypoints.TryGetValue(waypoint.instanceId, out Waypoint source))
            {
                waypoint.plannedAlt = source.plannedAlt;
                waypoint.altRestrictionLower = source.altRestrictionLower;
                waypoint.altRestrictionUpper = source.altRestrictionUpper;
                waypoint.altitudeRestrictionType = source.altitudeRestrictionType;
                waypoint.speedRestriction = source.speedRestriction;
                waypoint.speedRestrictionType = source.speedRestrictionType;
                waypoint.groundElevation = source.groundElevation;
                path.Waypoints[i] = waypoint;
            }
            else if (i > path.WaypointIndex && !waypoint.hasInternalName)
            {
                fixesAheadMissing = true;
            }
        }

        AircraftStateFlags flags = aircraft.AircraftStateFlags;
        if (fixesAheadMissing && !flags.isAssignedGoAroundPath)
        {
            SyncRuntimePathToPlan(aircraft);
        }

        // Cleared so the next read recomputes it from the updated altitudes.
        aircraft.SetTopOfDescent(null);

        if (!flags.isLandingPhase && !flags.isGoingAround)
        {
            flags.forceSplineRegeneration = true;
        }
    }

    private void RecordRuntimePathSignature(Aircraft aircraft)
    {
        if (aircraft == null || aircraft.FlightPlan == null) return;

        // Destroyed aircraft are dropped now and then so the table does not grow without bound.
        if (runtimePathSignatures.Count > 256)
        {
            List<Aircraft> stale = runtimePathSignatures.Keys.Where(a => a == null).ToList();
            foreach (Aircraft gone in stale) runtimePathSignatures.Remove(gone);
        }

        runtimePathSignatures[aircraft] = aircraft.FlightPlan.ComputeSegmentGeometrySignature();
    }

    /// <summary>
    /// True when every waypoint still ahead on the runtime path is part of the plan. Internal
    /// points other code patches in (such as a rebuilt vector start) are not plan fixes and are
    /// ignored.
    /// </summary>
    private static bool RuntimePathBelongsToPlan(WaypointPath path, FlightPlan plan)
    {
        Dictionary<Guid, Waypoint> planWaypoints = ReturnPlanWaypointsById(plan);
        for (int i = Mathf.Max(0, path.WaypointIndex); i < path.Waypoints.Count; i++)
        {
            Waypoint waypoint = path.Waypoints[i];
            if (planWaypoints.ContainsKey(waypoint.instanceId)) continue;
            if (waypoint.hasInternalName && i <= path.WaypointIndex + 1) continue;
            return false;
        }
        return true;
    }

    private static Dictionary<Guid, Waypoint> ReturnPlanWaypointsById(FlightPlan plan)
    {
        Dictionary<Guid, Waypoint> byId = new Dictionary<Guid, Waypoint>();
        foreach (PathSegment segment in new[] { PathSegment.Sid, PathSegment.Route, PathSegment.Star, PathSegment.Approach, PathSegment.GoAround })
        {
            List<Waypoint> list = ReturnSegmentList(plan, segment);
            if (list == null) continue;
            foreach (Waypoint waypoint in list)
            {
                byId[waypoint.instanceId] = waypoint;
            }
        }
        return byId;
    }

    private static PathSegment ReturnSegmentOfWaypoint(Waypoint waypoint, FlightPlan plan)
    {
        if (waypoint.Equals(Waypoint.invalidWaypoint)) return PathSegment.None;
        if (waypoint.isGoAround) return PathSegment.GoAround;
        if (waypoint.isSid) return PathSegment.Sid;
        if (waypoint.isStar) return PathSegment.Star;
        if (waypoint.isRoute || waypoint.isDepartureVector) return PathSegment.Route;
        if (waypoint.isApproach || waypoint.isFinal || waypoint.isRunway || waypoint.isApproachVector ||
            waypoint.isBridge || waypoint.isVectorBetweenLegs)
        {
            return PathSegment.Approach;
        }

        // Otherwise look the fix up in the plan, by id and then by name.
        foreach (PathSegment segment in new[] { PathSegment.Sid, PathSegment.Route, PathSegment.Star, PathSegment.Approach, PathSegment.GoAround })
        {
            List<Waypoint> list = ReturnSegmentList(plan, segment);
            if (list != null && list.Exists(w => w.instanceId == waypoint.instanceId)) return segment;
        }
        if (!string.IsNullOrEmpty(waypoint.nameId) && !waypoint.hasInternalName)
        {
            foreach (PathSegment segment in new[] { PathSegment.Sid, PathSegment.Route, PathSegment.Star, PathSegment.Approach })
            {
                List<Waypoint> list = ReturnSegmentList(plan, segment);
                if (list != null && list.Exists(w => w.nameId == waypoint.nameId)) return segment;
            }
        }

        return PathSegment.None;
    }

    private static List<Waypoint> ReturnSegmentList(FlightPlan plan, PathSegment segment)
    {
        if (plan == null) return null;
        switch (segment)
        {
            case PathSegment.Sid: return plan.assignedSid?.Path?.Waypoints;
            case PathSegment.Route: return plan.route?.Waypoints;
            case PathSegment.Star: return plan.assignedStar?.Path?.Waypoints;
            case PathSegment.Approach: return plan.assignedApproach?.Waypoints;
            case PathSegment.GoAround: return plan.goAround?.Waypoints;
            default: return null;
        }
    }

    /// <summary>
    /// A copy of one plan segment, so the runtime path never shares a list with the plan.
    /// </summary>
    private static List<Waypoint> ReturnSegmentWaypoints(FlightPlan plan, PathSegment segment)
    {
        List<Waypoint> list = ReturnSegmentList(plan, segment);
        return list == null ? new List<Waypoint>() : new List<Waypoint>(list);
    }

    private static List<Waypoint> ReturnCompleteWaypoints(FlightPlan plan)
    {
        List<Waypoint> waypoints = new List<Waypoint>();
        foreach (PathSegment segment in new[] { PathSegment.Sid, PathSegment.Route, PathSegment.Star, PathSegment.Approach })
        {
            waypoints.AddRange(ReturnSegmentWaypoints(plan, segment));
        }
        return waypoints;
    }

    private static List<Waypoint> ReturnSegmentWaypointsForPhase(FlightPlan plan, int flightPhase)
    {
        PathSegment[] order;
        switch (flightPhase)
        {
            case PhaseClimb:
                order = new[] { PathSegment.Sid, PathSegment.Route, PathSegment.Star, PathSegment.Approach };
                break;
            case PhaseCruise:
                order = new[] { PathSegment.Route, PathSegment.Star, PathSegment.Approach };
                break;
            case PhaseDescend:
                order = new[] { PathSegment.Star, PathSegment.Route, PathSegment.Approach };
                break;
            default:
                order = new[] { PathSegment.Approach };
                break;
        }

        foreach (PathSegment segment in order)
        {
            List<Waypoint> waypoints = ReturnSegmentWaypoints(plan, segment);
            if (waypoints.Count > 0) return waypoints;
        }
        return new List<Waypoint>();
    }

    #endregion

    #region Plan building and cleaning

    /// <summary>
    /// Removes waypoints that would make the plan unflyable: unnamed fixes and fixes without a
    /// real position, route fixes within 8 nm of either airport (the procedures cover that area),
    /// route fixes the SID or STAR already fly, and isolated far-off spikes from bad data.
    /// </summary>
    public void PruneErroneousWaypoints(FlightPlan flightPlan, CommonData commonData)
    {
        if (flightPlan == null) return;
        commonData = ReturnCommonData(commonData);

        Airport departure = commonData != null && commonData.AirportData != null ? commonData.AirportData.ReturnAirportByIcao(flightPlan.planDepartureIcao) : null;
        Airport destination = commonData != null && commonData.AirportData != null ? commonData.AirportData.ReturnAirportByIcao(flightPlan.planDestinationIcao) : null;

        int removed = 0;
        List<Waypoint> sid = flightPlan.assignedSid?.Path?.Waypoints;
        List<Waypoint> star = flightPlan.assignedStar?.Path?.Waypoints;
        if (sid != null) removed += sid.RemoveAll(w => !IsValidCoord(w.worldPos));
        if (star != null) removed += star.RemoveAll(w => !IsValidCoord(w.worldPos));

        List<Waypoint> route = flightPlan.route?.Waypoints;
        if (route != null)
        {
            // Fixes the procedures fly themselves; the joining fixes at the ends stay.
            HashSet<string> sidInterior = new HashSet<string>();
            if (sid != null)
            {
                for (int i = 0; i < sid.Count - 1; i++) sidInterior.Add(sid[i].nameId);
            }
            HashSet<string> starInterior = new HashSet<string>();
            if (star != null)
            {
                for (int i = 1; i < star.Count; i++) starInterior.Add(star[i].nameId);
            }

            removed += route.RemoveAll(w =>
            {
                if (w.isDepartureVector || w.isTrafficTrackingWaypoint) return false;
                if (!IsValidCoord(w.worldPos) || string.IsNullOrEmpty(w.nameId)) return true;
                if (sidInterior.Contains(w.nameId) || starInterior.Contains(w.nameId)) return true;
                if (departure != null && DistanceNm(w.worldPos.worldCoord, departure.WorldCoord) < AirportProximityPruneNm) return true;
                if (destination != null && DistanceNm(w.worldPos.worldCoord, destination.WorldCoord) < AirportProximityPruneNm) return true;
                return false;
            });

            removed += RemoveRouteSpikes(flightPlan, route, departure, destination);

            flightPlan.planHasRoute = route.Count > 0;
            flightPlan.isRouteSingleFix = route.Count == 1;
        }

        flightPlan.InvalidateCompletePath();
        if (removed > 0)
        {
            EventLogger.Log($"[FlightPlanning] {flightPlan.planCallsign} pruned {removed} erroneous waypoint(s)", false);
        }
    }

    /// <summary>
    /// Drops route fixes whose detour is far out of proportion to the leg they sit on, which is
    /// what a fix resolved to the wrong place looks like.
    /// </summary>
    private static int RemoveRouteSpikes(FlightPlan plan, List<Waypoint> route, Airport departure, Airport destination)
    {
        int removed = 0;
        bool changed = true;
        while (changed && route.Count > 0)
        {
            changed = false;
            for (int i = 0; i < route.Count; i++)
            {
                if (route[i].isDepartureVector || route[i].isTrafficTrackingWaypoint) continue;

                WorldCoordinate? previous = i > 0 ? route[i - 1].worldPos.worldCoord : ReturnRouteNeighbour(plan, departure, true);
                WorldCoordinate? next = i < route.Count - 1 ? route[i + 1].worldPos.worldCoord : ReturnRouteNeighbour(plan, destination, false);
                if (!previous.HasValue || !next.HasValue) continue;

                WorldCoordinate here = route[i].worldPos.worldCoord;
                float detour = DistanceNm(previous.Value, here) + DistanceNm(here, next.Value);
                float direct = DistanceNm(previous.Value, next.Value);
                if (detour > direct * 3f + 200f)
                {
                    EventLogger.Log($"[FlightPlanning] {plan.planCallsign} route fix {route[i].nameId} removed (detour {detour:F0} nm for {direct:F0} nm)", false);
                    route.RemoveAt(i);
                    removed++;
                    changed = true;
                    break;
                }
            }
        }
        return removed;
    }

    private static WorldCoordinate? ReturnRouteNeighbour(FlightPlan plan, Airport airport, bool before)
    {
        List<Waypoint> procedure = before ? plan.assignedSid?.Path?.Waypoints : plan.assignedStar?.Path?.Waypoints;
        if (procedure != null && procedure.Count > 0)
        {
            return before ? procedure[procedure.Count - 1].worldPos.worldCoord : procedure[0].worldPos.worldCoord;
        }
        return airport != null ? airport.WorldCoord : (WorldCoordinate?)null;
    }

    /// <summary>
    /// Builds a route for traffic without a filed one: the top of climb, points every 150 nm
    /// along the way, and the top of descent, all at the cruise level.
    /// </summary>
    public bool CreateTrafficRouteWaypoints(FlightPlan flightPlan, WorldCoordinate topOfClimb, WorldCoordinate topOfDescent, Airport destinationAirport)
    {
        if (flightPlan == null || destinationAirport == null) return false;
        PlayerData playerData = ReturnCommonData(null)?.PlayerData;
        if (playerData == null)
        {
            EventLogger.Log("[FlightPlanning] No player data to place traffic route waypoints", false);
            return false;
        }

        if (!IsValidCoord(topOfClimb))
        {
            Waypoint sidEnd = flightPlan.assignedSid != null ? flightPlan.assignedSid.ReturnLastWaypointInProcedure() : Waypoint.invalidWaypoint;
            if (sidEnd.Equals(Waypoint.invalidWaypoint)) return false;
            topOfClimb = sidEnd.worldPos.worldCoord;
        }
        if (!IsValidCoord(topOfDescent))
        {
            Waypoint starStart = flightPlan.assignedStar != null ? flightPlan.assignedStar.ReturnFirstWaypointInProcedure() : Waypoint.invalidWaypoint;
            topOfDescent = starStart.Equals(Waypoint.invalidWaypoint) ? destinationAirport.WorldCoord : starStart.worldPos.worldCoord;
        }

        int.TryParse(flightPlan.planCruiseLevelFeet, out int cruiseFeet);

        List<WorldCoordinate> points = new List<WorldCoordinate>();
        // On a short flight the climb ends past the start of the descent: one point between them.
        if (DistanceNm(topOfClimb, destinationAirport.WorldCoord) <= DistanceNm(topOfDescent, destinationAirport.WorldCoord))
        {
            points.Add(TransformUtilities.LerpWorldCoords(topOfClimb, topOfDescent, 0.5f));
        }
        else
        {
            float total = DistanceNm(topOfClimb, topOfDescent);
            int legs = Mathf.Max(1, Mathf.CeilToInt(total / TrafficRouteSpacingNm));
            for (int i = 0; i <= legs; i++)
            {
                points.Add(TransformUtilities.LerpWorldCoords(topOfClimb, topOfDescent, i / (float)legs));
            }
        }

        List<Waypoint> route = new List<Waypoint>();
        for (int i = 0; i < points.Count; i++)
        {
            Waypoint waypoint = new Waypoint(new WorldPosition(points[i], playerData), true, cruiseFeet > 0 ? cruiseFeet : 0);
            waypoint.isRoute = true;
            waypoint.isTrafficTrackingWaypoint = true;
            waypoint.SetVectorName("TrafficRoute", i);
            route.Add(waypoint);
        }

        if (flightPlan.route == null) flightPlan.route = new WaypointPath();
        flightPlan.route.PopulatePath(route, false);
        flightPlan.planHasRoute = true;
        flightPlan.isRouteSingleFix = route.Count == 1;
        flightPlan.TrafficTOCPosition = topOfClimb;
        flightPlan.TrafficTODPosition = topOfDescent;
        flightPlan.InvalidateCompletePath();
        return true;
    }

    /// <summary>
    /// Builds runway-aligned vectors from the departure runway to the first fix of the plan for
    /// a departure without a SID. Vectors of an earlier build are replaced. Returns true when
    /// vectors were added.
    /// </summary>
    public bool TryBuildDepartureVectors(FlightPlan flightPlan, Airport departureAirport, CommonData commonData, bool extendedThreshold,
        AircraftPerformance.AircraftPerformanceData performanceData)
    {
        if (flightPlan == null || departureAirport == null) return false;
        commonData = ReturnCommonData(commonData);

        if (flightPlan.route == null) flightPlan.route = new WaypointPath();
        int removed = flightPlan.route.Waypoints.RemoveAll(w => w.isDepartureVector && !w.isSid);

        if (flightPlan.planHasSid && flightPlan.assignedSid != null && flightPlan.assignedSid.Path.HasWaypoints)
        {
            if (removed > 0) flightPlan.InvalidateCompletePath();
            return false;
        }

        if (departureAirport.runwaysById == null || string.IsNullOrEmpty(flightPlan.planDepartRunway) ||
            !departureAirport.runwaysById.TryGetValue(flightPlan.planDepartRunway, out RunwayDetails runway))
        {
            return false;
        }

        Waypoint target = Waypoint.invalidWaypoint;
        foreach (PathSegment segment in new[] { PathSegment.Route, PathSegment.Star, PathSegment.Approach })
        {
            List<Waypoint> list = ReturnSegmentList(flightPlan, segment);
            if (list != null && list.Count > 0)
            {
                target = list[0];
                break;
            }
        }
        if (target.Equals(Waypoint.invalidWaypoint) || commonData == null) return false;

        float runwayHeading = TransformUtilities.WorldCoordBearingBetween(runway.ReturnStartCoord(extendedThreshold), runway.ReturnEndCoord());
        Waypoint liftOff = new Waypoint(new WorldPosition(runway.ReturnEndCoord(), commonData.PlayerData), false, departureAirport.elevationFeet);
        liftOff.SetVectorName("RW" + runway.runwayIdentifier, 0);
        liftOff.leavingHeading = Mathf.RoundToInt(runwayHeading);

        List<Waypoint> vectors = ReturnVectorsBetweenWaypoints(liftOff, target, performanceData, true, true);
        if (vectors == null || vectors.Count == 0)
        {
            if (removed > 0) flightPlan.InvalidateCompletePath();
            return false;
        }

        for (int i = 0; i < vectors.Count; i++)
        {
            Waypoint vector = vectors[i];
            vector.isSid = false;
            vector.isRoute = false;
            vectors[i] = vector;
        }

        flightPlan.route.Waypoints.InsertRange(0, vectors);
        flightPlan.InvalidateCompletePath();
        EventLogger.Log($"[FlightPlanning] {flightPlan.planCallsign} departure vectors from {runway.runwayIdentifier} to {target.nameId}|count={vectors.Count}", false);
        return true;
    }

    /// <summary>
    /// Vectors for a manual (heading) leg: the aircraft holds the first fix's leaving heading for a
    /// straight segment sized by its turn radius, then, for large turns, a turn point, before it
    /// proceeds to the next fix. Returns null when the heading already points at the next fix or
    /// the fixes are too close for vectors.
    /// </summary>
    public List<Waypoint> ReturnVectorsBetweenWaypoints(Waypoint fromWaypoint, Waypoint toWaypoint,
        AircraftPerformance.AircraftPerformanceData performanceData, bool isDepartureVector, bool silent = false)
    {
        if (fromWaypoint.Equals(Waypoint.invalidWaypoint) || toWaypoint.Equals(Waypoint.invalidWaypoint)) return null;
        if (fromWaypoint.worldPos == null || toWaypoint.worldPos == null) return null;

        PlayerData playerData = ReturnCommonData(null)?.PlayerData;
        if (playerData == null)
        {
            if (!silent) EventLogger.Log("[FlightPlanning] No player data to place vectors", false);
            return null;
        }

        WorldCoordinate from = fromWaypoint.worldPos.worldCoord;
        WorldCoordinate to = toWaypoint.worldPos.worldCoord;
        float heading = ((fromWaypoint.leavingHeading % 360) + 360) % 360;
        float bearingToTarget = TransformUtilities.WorldCoordBearingBetween(from, to);
        float turn = Mathf.DeltaAngle(heading, bearingToTarget);
        float legNm = DistanceNm(from, to);

        if (Mathf.Abs(turn) < 5f) return null;

        float speedKnots = performanceData.isGA ? 110f : 210f;
        if (performanceData.climb != null && performanceData.climb.Count > 0 && performanceData.climb[0].speed > 0)
        {
            speedKnots = performanceData.climb[0].speed;
        }
        float speedMetersPerSecond = speedKnots * 0.514444f;
        float turnRadiusNm = speedMetersPerSecond * speedMetersPerSecond / (9.81f * Mathf.Tan(25f * Mathf.Deg2Rad)) / 1852f;
        float straightNm = Mathf.Max(2f, 2f * turnRadiusNm);

        // Not enough room to fly the heading and still turn to the fix.
        if (legNm < straightNm + turnRadiusNm) return null;

        List<WorldCoordinate> points = new List<WorldCoordinate> { ProjectNm(from, heading, straightNm) };
        if (Mathf.Abs(turn) > 90f)
        {
            points.Add(ProjectNm(points[0], heading + Mathf.Sign(turn) * 90f, 2f * turnRadiusNm));
        }

        int startAlt = Mathf.Max(0, fromWaypoint.plannedAlt);
        List<Waypoint> vectors = new List<Waypoint>();
        float travelledNm = 0f;
        WorldCoordinate previous = from;
        for (int i = 0; i < points.Count; i++)
        {
            travelledNm += DistanceNm(previous, points[i]);
            previous = points[i];

            Waypoint vector = new Waypoint(new WorldPosition(points[i], playerData), false);
            vector.SetVectorName(string.IsNullOrEmpty(fromWaypoint.nameId) ? "VEC" : fromWaypoint.nameId, i);
            vector.isDepartureVector = isDepartureVector;
            vector.isSid = fromWaypoint.isSid;
            vector.isStar = fromWaypoint.isStar;
            vector.isApproach = fromWaypoint.isApproach;
            vector.isInFlightPlan = false;
            vector.leavingHeading = i == 0 ? Mathf.RoundToInt(heading) : Mathf.RoundToInt(bearingToTarget);

            int alt = startAlt;
            if (isDepartureVector)
            {
                alt = Mathf.RoundToInt(AltitudeUtilities.ReturnAltForClimbMiles(startAlt, travelledNm, performanceData));
                if (toWaypoint.plannedAlt > startAlt) alt = Mathf.Min(alt, toWaypoint.plannedAlt);
            }
            vector.plannedAlt = alt > 0 ? alt.RoundToNearestHundred() : 0;
            vectors.Add(vector);
        }

        if (!silent)
        {
            EventLogger.Log($"[FlightPlanning] vectors {fromWaypoint.nameId} -> {toWaypoint.nameId}|heading={heading:F0}|turn={turn:F0}|count={vectors.Count}", false);
        }
        return vectors;
    }

    /// <summary>
    /// Joins the end of the plan (STAR, route or SID) to the destination runway: the approach is
    /// closed with the runway, a plan without a procedure approach gets a visual final, and an
    /// approach that does not start at the last fix is reached by generated vectors or, when
    /// vectors are not wanted or the airport gives none, by a single bridge fix. Returns false
    /// when the runway or the last fix cannot be found.
    /// </summary>
    public bool ConnectDestAirportToLastFixInRoute(Aircraft aircraft, Airport destAirport, FlightPlan flightPlan, bool generateApproachVectors = true)
    {
        if (aircraft == null || destAirport == null || flightPlan == null) return false;
        CommonData cd = ReturnCommonData(aircraft.CommonData);
        if (cd == null) return false;

        if (!TryReturnRunway(destAirport, flightPlan.planDestRunway, out RunwayDetails runway))
        {
            EventLogger.Log($"[FlightPlanning] {flightPlan.planCallsign} arrival runway {flightPlan.planDestRunway} not found at {destAirport.icaoId}", aircraft.IsPlayer);
            return false;
        }

        Waypoint lastFix = ReturnLastFixInPlan(flightPlan);
        if (lastFix.Equals(Waypoint.invalidWaypoint) || !IsValidCoord(lastFix.worldPos))
        {
            EventLogger.Log($"[FlightPlanning] {flightPlan.planCallsign} has no fix to join the arrival to", aircraft.IsPlayer);
            return false;
        }

        List<Waypoint> approach = ReturnApproachWithoutLeadIn(aircraft, destAirport, flightPlan, runway, cd);
        Waypoint entry = approach[0];

        bool joined = entry.nameId == lastFix.nameId ||
                      DistanceNm(entry.worldPos.worldCoord, lastFix.worldPos.worldCoord) < 0.5f;
        if (!joined)
        {
            float inboundBearing = ReturnInboundBearing(approach, runway);
            List<Waypoint> leadIn;
            if (generateApproachVectors && !destAirport.doNotGenerateApproachVectors)
            {
                leadIn = BuildLeadIn(ReturnInterceptChainCoords(lastFix.worldPos.worldCoord, entry.worldPos.worldCoord, inboundBearing,
                        InterceptLegNm, ReturnBaseLegNm(aircraft.AircraftPerformanceData), 0),
                    "APP", cd.PlayerData, false, false);
            }
            else
            {
                leadIn = BuildLeadIn(new List<WorldCoordinate> { ReturnBridgeCoord(lastFix.worldPos.worldCoord, entry.worldPos.worldCoord, inboundBearing) },
                    "BRIDGE", cd.PlayerData, true, false);
            }
            approach.InsertRange(0, leadIn);
        }

        flightPlan.assignedApproach.PopulatePath(approach, false);
        flightPlan.InvalidateCompletePath();
        return true;
    }

    /// <summary>
    /// The approach of the plan without lead-ins generated earlier and ending at the runway, or a
    /// visual final when the plan has no procedure approach.
    /// </summary>
    private List<Waypoint> ReturnApproachWithoutLeadIn(Aircraft aircraft, Airport destAirport, FlightPlan flightPlan, RunwayDetails runway, CommonData cd)
    {
        if (flightPlan.assignedApproach == null) flightPlan.assignedApproach = new WaypointPath();

        List<Waypoint> approach = new List<Waypoint>(flightPlan.assignedApproach.Waypoints);
        approach.RemoveAll(w => !w.isProcedure && (w.isApproachVector || w.isBridge));

        if (!flightPlan.planHasApproach || approach.Count == 0 || !approach.Exists(w => w.isProcedure || w.isFinal))
        {
            return BuildVisualFinal(aircraft, destAirport, runway, cd);
        }

        if (!approach[approach.Count - 1].isRunway)
        {
            approach.Add(BuildRunwayWaypoint(destAirport, runway, cd, false));
        }
        return approach;
    }

    /// <summary>
    /// Visual final: the final leg start (treated as the IF), a short final point and the runway,
    /// on the extended centreline on a 3 degree path.
    /// </summary>
    private List<Waypoint> BuildVisualFinal(Aircraft aircraft, Airport destAirport, RunwayDetails runway, CommonData cd)
    {
        float finalNm = ReturnFinalLegNm(aircraft != null ? aircraft.AircraftPerformanceData : default);
        float shortFinalNm = Mathf.Min(2f, finalNm * 0.5f);
        WorldCoordinate threshold = runway.ReturnLandCoord();
        float outbound = (ReturnRunwayBearing(runway) + 180f) % 360f;
        int elevation = destAirport.elevationFeet;

        List<Waypoint> final = new List<Waypoint>();
        float[] distances = { finalNm, shortFinalNm };
        for (int i = 0; i < distances.Length; i++)
        {
            Waypoint waypoint = new Waypoint(new WorldPosition(ProjectNm(threshold, outbound, distances[i]), cd.PlayerData), false);
            waypoint.SetVectorName("FINAL", i);
            waypoint.isApproach = true;
            waypoint.isFinal = true;
            waypoint.isIF = i == 0;
            waypoint.isAlignedToLocalizer = true;
            waypoint.isTodClamp = true;
            waypoint.plannedAlt = (elevation + Mathf.RoundToInt(AltitudeUtilities.ReturnAltitudeDeltaForDescentMiles(distances[i]))).RoundToNearestHundred();
            final.Add(waypoint);
        }

        final.Add(BuildRunwayWaypoint(destAirport, runway, cd, false));
        return final;
    }

    private static Waypoint BuildRunwayWaypoint(Airport airport, RunwayDetails runway, CommonData cd, bool isGoAround)
    {
        Waypoint waypoint = new Waypoint(new WorldPosition(runway.ReturnLandCoord(), cd.PlayerData), !isGoAround, airport.elevationFeet);
        waypoint.SetName("RW" + runway.runwayIdentifier, string.Empty, cd);
        waypoint.isRunway = true;
        waypoint.isFinal = true;
        waypoint.isApproach = true;
        waypoint.isGoAround = isGoAround;
        return waypoint;
    }

    private static List<Waypoint> BuildLeadIn(List<WorldCoordinate> coords, string vectorName, PlayerData playerData, bool isBridge, bool isBringAround)
    {
        List<Waypoint> leadIn = new List<Waypoint>();
        for (int i = 0; i < coords.Count; i++)
        {
            Waypoint waypoint = new Waypoint(new WorldPosition(coords[i], playerData), false);
            waypoint.SetVectorName(vectorName, i);
            waypoint.isApproach = true;
            waypoint.isBridge = isBridge;
            waypoint.isApproachVector = !isBridge;
            waypoint.isVectorBringAround = isBringAround;
            leadIn.Add(waypoint);
        }
        return leadIn;
    }

    /// <summary>
    /// A single join fix on the extended inbound course before the approach entry, so a direct
    /// join meets the approach lined up.
    /// </summary>
    private static WorldCoordinate ReturnBridgeCoord(WorldCoordinate from, WorldCoordinate entry, float inboundBearing)
    {
        float distance = DistanceNm(from, entry);
        float bridgeNm = Mathf.Clamp(distance * 0.5f, 1f, InterceptLegNm);
        return ProjectNm(entry, inboundBearing + 180f, bridgeNm);
    }

    /// <summary>
    /// Vector points (in flying order) from an origin to an entry point flown on a given inbound
    /// course: a straight intercept when the origin is already out in front within 30 degrees of
    /// the course, otherwise a base turn on the origin's side (or the given side), preceded by a
    /// downwind point when the origin is abeam or past the entry.
    /// </summary>
    private static List<WorldCoordinate> ReturnInterceptChainCoords(WorldCoordinate origin, WorldCoordinate entry, float inboundBearing,
        float interceptNm, float baseNm, int sidePreference)
    {
        List<WorldCoordinate> chain = new List<WorldCoordinate>();
        float unitsPerNm = TransformUtilities.NauticalMilesToMeters(1f);
        float interceptUnits = interceptNm * unitsPerNm;
        float baseUnits = baseNm * unitsPerNm;

        Vector3 offset = TransformUtilities.TransformCoord(origin, entry);
        offset.y = 0f;
        if (offset.magnitude < interceptUnits * 0.5f) return chain;

        float radians = inboundBearing * Mathf.Deg2Rad;
        Vector3 inbound = new Vector3(Mathf.Sin(radians), 0f, Mathf.Cos(radians));
        Vector3 back = -inbound;
        Vector3 right = Vector3.Cross(Vector3.up, inbound).normalized;

        float along = Vector3.Dot(offset, back);
        float lateral = Vector3.Dot(offset, right);
        float offCourseDegrees = Mathf.Acos(Mathf.Clamp(Vector3.Dot(offset.normalized, back), -1f, 1f)) * Mathf.Rad2Deg;
        int side = sidePreference != 0 ? (sidePreference > 0 ? 1 : -1) : (lateral >= 0f ? 1 : -1);

        Vector3 intercept = back * interceptUnits;
        List<Vector3> points = new List<Vector3>();
        if (sidePreference == 0 && along > interceptUnits && offCourseDegrees <= 30f)
        {
            // Already out in front: an intercept point unless the origin is on the course.
            if (Mathf.Abs(lateral) > 0.5f * unitsPerNm) points.Add(intercept);
        }
        else
        {
            if (along < interceptUnits)
            {
                Vector3 downwind = right * side * baseUnits + back * Mathf.Min(along, 0f);
                if ((downwind - offset).magnitude > 0.5f * unitsPerNm) points.Add(downwind);
            }
            points.Add(back * interceptUnits + right * side * baseUnits);
            points.Add(intercept);
        }

        foreach (Vector3 point in points)
        {
            chain.Add(TransformUtilities.InverseTransformCoord(point, entry));
        }
        return chain;
    }

    /// <summary>
    /// Checks the approach and go-around before the plan is accepted: every point must have a real
    /// position, legs must be of believable length, and the approach must start within reach of
    /// the end of the plan.
    /// </summary>
    public bool ValidateApproachWaypoints(FlightPlan flightPlan)
    {
        if (flightPlan == null) return false;

        List<Waypoint> approach = flightPlan.assignedApproach?.Waypoints;
        if (approach == null || approach.Count == 0)
        {
            // A plan without a procedure approach flies a visual one; with an approach the points
            // must exist.
            return !flightPlan.planHasApproach;
        }

        HashSet<Guid> seen = new HashSet<Guid>();
        for (int i = 0; i < approach.Count; i++)
        {
            Waypoint waypoint = approach[i];
            if (!IsValidCoord(waypoint.worldPos))
            {
                EventLogger.Log($"[FlightPlanning] Approach waypoint {waypoint.nameId} has no valid position", true);
                return false;
            }
            if (!seen.Add(waypoint.instanceId))
            {
                EventLogger.Log($"[FlightPlanning] Approach waypoint {waypoint.nameId} appears twice", true);
                return false;
            }
            if (i > 0 && DistanceNm(approach[i - 1].worldPos.worldCoord, waypoint.worldPos.worldCoord) > MaxApproachLegNm)
            {
                EventLogger.Log($"[FlightPlanning] Approach leg {approach[i - 1].nameId} -> {waypoint.nameId} is too long", true);
                return false;
            }
        }

        Waypoint lastFix = ReturnLastFixInPlan(flightPlan);
        if (!lastFix.Equals(Waypoint.invalidWaypoint) && IsValidCoord(lastFix.worldPos) &&
            DistanceNm(lastFix.worldPos.worldCoord, approach[0].worldPos.worldCoord) > MaxApproachJoinNm)
        {
            EventLogger.Log($"[FlightPlanning] Approach starts too far from {lastFix.nameId}", true);
            return false;
        }

        if (flightPlan.goAround != null && flightPlan.goAround.Waypoints.Exists(w => !IsValidCoord(w.worldPos)))
        {
            EventLogger.Log("[FlightPlanning] Go-around waypoint has no valid position", true);
            return false;
        }

        return true;
    }

    /// <summary>
    /// True when any leg of the plan runs at or below the terrain under it (with a 300 ft margin).
    /// Runway and final legs are left out, and legs without terrain data are skipped.
    /// </summary>
    public bool CheckFlightPlanForAnyTerrainCollisions(FlightPlan flightPlan)
    {
        if (flightPlan == null) return false;

        List<Waypoint> path = ReturnCompleteWaypoints(flightPlan);
        bool collision = false;
        for (int i = 0; i < path.Count - 1; i++)
        {
            Waypoint a = path[i];
            Waypoint b = path[i + 1];
            if (a.isRunway || b.isRunway || (a.isFinal && b.isFinal)) continue;
            if (!IsValidCoord(a.worldPos) || !IsValidCoord(b.worldPos)) continue;

            int legAlt;
            if (a.plannedAlt > 0 && b.plannedAlt > 0) legAlt = Mathf.Min(a.plannedAlt, b.plannedAlt);
            else legAlt = Mathf.Max(a.plannedAlt, b.plannedAlt);
            if (legAlt <= 0) continue;

            int terrain = TerrainQuery.GetMaxAlongSegmentFeet(a.worldPos.worldCoord, b.worldPos.worldCoord);
            if (terrain < 0) continue;

            if (terrain + 300 > legAlt)
            {
                collision = true;
                EventLogger.Log($"[FlightPlanning] Terrain {terrain} ft on {a.nameId} -> {b.nameId} at {legAlt} ft", false);
            }
        }
        return collision;
    }

    #endregion

    #region Altitudes

    /// <summary>
    /// Sets planned altitudes from the cruise level. The route, STAR and approach get a 3 degree
    /// descent profile built back from the runway and capped at cruise; with forceSet existing
    /// altitudes are recomputed too, otherwise only missing ones are filled. With
    /// onlyDuringCruise only the fixes flown at cruise change: the route's cruise plateau moves
    /// to the new level and anything above it comes down. Returns false without a cruise level.
    /// </summary>
    public bool TrySetAltsAcrossAllFlightSegments(FlightPlan flightPlan, bool forceSet = false, bool onlyDuringCruise = false)
    {
        if (flightPlan == null) return false;
        if (!int.TryParse(flightPlan.planCruiseLevelFeet, out int cruiseFeet) || cruiseFeet <= 0) return false;

        List<Waypoint> sid = flightPlan.assignedSid?.Path?.Waypoints;
        List<Waypoint> route = flightPlan.route?.Waypoints;
        List<Waypoint> star = flightPlan.assignedStar?.Path?.Waypoints;
        List<Waypoint> approach = flightPlan.assignedApproach?.Waypoints;

        if (onlyDuringCruise)
        {
            if (route != null)
            {
                int routeTop = 0;
                foreach (Waypoint waypoint in route)
                {
                    if (!waypoint.isDepartureVector && waypoint.plannedAlt > routeTop) routeTop = waypoint.plannedAlt;
                }

                for (int i = 0; i < route.Count; i++)
                {
                    Waypoint waypoint = route[i];
                    if (waypoint.isDepartureVector) continue;
                    if (waypoint.plannedAlt <= 0 || waypoint.plannedAlt >= routeTop || waypoint.plannedAlt > cruiseFeet)
                    {
                        waypoint.plannedAlt = cruiseFeet;
                        route[i] = waypoint;
                    }
                }
            }

            ClampToCruise(sid, cruiseFeet);
            ClampToCruise(star, cruiseFeet);
            ClampToCruise(approach, cruiseFeet);
            flightPlan.InvalidateCompletePath();
            return true;
        }

        List<Waypoint>[] segments = { route, star, approach };
        List<Waypoint> combined = new List<Waypoint>();
        foreach (List<Waypoint> segment in segments)
        {
            if (segment != null) combined.AddRange(segment);
        }

        if (combined.Count > 0)
        {
            Waypoint last = combined[combined.Count - 1];
            int startingAlt = last.isRunway || last.plannedAlt <= 0
                ? ReturnDestinationElevation(flightPlan)
                : last.plannedAlt;

            WaypointPath profile = new WaypointPath();
            profile.AddWaypointsToPath(combined, false);
            profile.CalculateAltitudesOnPath(startingAlt, cruiseFeet, -1, !forceSet);

            int index = 0;
            foreach (List<Waypoint> segment in segments)
            {
                if (segment == null) continue;
                for (int i = 0; i < segment.Count; i++)
                {
                    segment[i] = profile.Waypoints[index++];
                }
            }
        }

        ClampToCruise(sid, cruiseFeet);
        flightPlan.InvalidateCompletePath();
        return true;
    }

    private static void ClampToCruise(List<Waypoint> waypoints, int cruiseFeet)
    {
        if (waypoints == null) return;
        for (int i = 0; i < waypoints.Count; i++)
        {
            Waypoint waypoint = waypoints[i];
            if (waypoint.plannedAlt <= cruiseFeet) continue;
            waypoint.plannedAlt = cruiseFeet;
            waypoints[i] = waypoint;
        }
    }

    /// <summary>
    /// Where one segment ends on the fix the next one starts with, the end fix takes the planned
    /// altitude of the start fix so both agree. For the player a charted restriction on the end
    /// fix is kept. Returns the number of fixes changed.
    /// </summary>
    public int TryCopyAltsFromStartToEndFixes(FlightPlan flightPlan, bool isPlayer)
    {
        if (flightPlan == null) return 0;

        List<List<Waypoint>> segments = new List<List<Waypoint>>();
        foreach (PathSegment segment in new[] { PathSegment.Sid, PathSegment.Route, PathSegment.Star, PathSegment.Approach })
        {
            List<Waypoint> list = ReturnSegmentList(flightPlan, segment);
            if (list != null && list.Count > 0) segments.Add(list);
        }

        int changed = 0;
        for (int s = 0; s < segments.Count - 1; s++)
        {
            List<Waypoint> ending = segments[s];
            List<Waypoint> starting = segments[s + 1];
            Waypoint endFix = ending[ending.Count - 1];
            Waypoint startFix = starting[0];

            if (string.IsNullOrEmpty(endFix.nameId) || endFix.nameId != startFix.nameId) continue;
            if (startFix.plannedAlt <= 0 || endFix.plannedAlt == startFix.plannedAlt) continue;
            if (isPlayer && endFix.HasAltRestriction) continue;

            endFix.plannedAlt = startFix.plannedAlt;
            ending[ending.Count - 1] = endFix;
            changed++;
        }

        if (changed > 0) flightPlan.InvalidateCompletePath();
        return changed;
    }

    /// <summary>
    /// Climb altitudes for the SID from the departure field elevation up to cruise, with the
    /// aircraft's climb performance and the SID restrictions.
    /// </summary>
    public bool CalculateSidAltitudes(FlightPlan flightPlan, Airport departureAirport, AircraftPerformance.AircraftPerformanceData performanceData)
    {
        if (flightPlan == null || departureAirport == null) return false;
        if (flightPlan.assignedSid == null || flightPlan.assignedSid.Path == null || !flightPlan.assignedSid.Path.HasWaypoints) return false;
        if (!int.TryParse(flightPlan.planCruiseLevelFeet, out int cruiseFeet) || cruiseFeet <= 0) return false;

        WorldCoordinate reference = TryReturnRunway(departureAirport, flightPlan.planDepartRunway, out RunwayDetails runway)
            ? runway.ReturnEndCoord()
            : departureAirport.WorldCoord;

        flightPlan.assignedSid.Path.CalculateClimbAltitudesOnPath(departureAirport.elevationFeet, cruiseFeet, performanceData, reference);
        flightPlan.InvalidateCompletePath();
        return true;
    }

    /// <summary>
    /// Runway points of the approach are planned at the destination field elevation.
    /// </summary>
    public void SetAltitudeOnArrivalRunway(Airport destAirport, FlightPlan flightPlan)
    {
        if (destAirport == null || flightPlan == null || flightPlan.assignedApproach == null) return;

        if (flightPlan.planDestinationAirportAltitude == 0)
        {
            flightPlan.planDestinationAirportAltitude = destAirport.elevationFeet;
        }

        List<Waypoint> approach = flightPlan.assignedApproach.Waypoints;
        for (int i = 0; i < approach.Count; i++)
        {
            Waypoint waypoint = approach[i];
            if (!waypoint.isRunway) continue;
            waypoint.plannedAlt = destAirport.elevationFeet;
            approach[i] = waypoint;
        }
        flightPlan.InvalidateCompletePath();
    }

    /// <summary>
    /// Top of descent adjustment for the route: route fixes after the top of descent are brought
    /// down on a straight profile from cruise at the top of descent to the first arrival
    /// altitude. Without a known top of descent a 3 degree descent is used.
    /// </summary>
    public bool AdjustTODWaypointRouteWaypoints(FlightPlan flightPlan, WorldPosition topOfDescent)
    {
        if (flightPlan == null || flightPlan.route == null || !flightPlan.route.HasWaypoints) return false;
        if (!int.TryParse(flightPlan.planCruiseLevelFeet, out int cruiseFeet) || cruiseFeet <= 0) return false;

        List<Waypoint> route = flightPlan.route.Waypoints;

        // The first arrival fix with an altitude anchors the end of the descent.
        Waypoint anchor = Waypoint.invalidWaypoint;
        foreach (PathSegment segment in new[] { PathSegment.Star, PathSegment.Approach })
        {
            List<Waypoint> list = ReturnSegmentList(flightPlan, segment);
            if (list != null && list.Count > 0)
            {
                anchor = list[0];
                break;
            }
        }
        if (anchor.Equals(Waypoint.invalidWaypoint)) anchor = route[route.Count - 1];
        int anchorAlt = anchor.plannedAlt > 0 ? anchor.plannedAlt : ReturnDestinationElevation(flightPlan);
        if (anchorAlt >= cruiseFeet) return false;

        // Distance along the route from each route fix to the anchor.
        float[] toAnchorNm = new float[route.Count];
        float accumulated = anchor.Equals(route[route.Count - 1]) ? 0f : DistanceNm(route[route.Count - 1].worldPos.worldCoord, anchor.worldPos.worldCoord);
        for (int i = route.Count - 1; i >= 0; i--)
        {
            if (i < route.Count - 1) accumulated += DistanceNm(route[i].worldPos.worldCoord, route[i + 1].worldPos.worldCoord);
            toAnchorNm[i] = accumulated;
        }

        float descentNm = AltitudeUtilities.ReturnMilesForDescent(cruiseFeet - anchorAlt);
        WorldCoordinate todCoord = topOfDescent != null && IsValidCoord(topOfDescent.worldCoord) ? topOfDescent.worldCoord
            : IsValidCoord(flightPlan.TrafficTODPosition) ? flightPlan.TrafficTODPosition : WorldCoordinate.invalidCoord;
        if (IsValidCoord(todCoord))
        {
            // The top of descent sits on the leg it is closest to; measure from there.
            int nearest = 0;
            float nearestNm = float.MaxValue;
            for (int i = 0; i < route.Count; i++)
            {
                float d = DistanceNm(todCoord, route[i].worldPos.worldCoord);
                if (d < nearestNm) { nearestNm = d; nearest = i; }
            }
            float todToAnchor = toAnchorNm[nearest] + (DistanceNm(todCoord, anchor.worldPos.worldCoord) > toAnchorNm[nearest] ? nearestNm : -nearestNm);
            if (todToAnchor > 1f) descentNm = todToAnchor;
        }

        bool changed = false;
        for (int i = 0; i < route.Count; i++)
        {
            Waypoint waypoint = route[i];
            if (waypoint.isDepartureVector || (waypoint.isTrafficTrackingWaypoint && waypoint.nameId == "LIVE_START")) continue;
            if (toAnchorNm[i] >= descentNm) continue;

            int profileAlt = (anchorAlt + Mathf.RoundToInt((cruiseFeet - anchorAlt) * (toAnchorNm[i] / descentNm))).RoundToNearestThousand();
            profileAlt = Mathf.Clamp(profileAlt, anchorAlt, cruiseFeet);
            int existing = waypoint.plannedAlt > 0 ? waypoint.plannedAlt : cruiseFeet;
            if (profileAlt >= existing) continue;

            waypoint.plannedAlt = profileAlt;
            route[i] = waypoint;
            changed = true;
        }

        if (changed) flightPlan.InvalidateCompletePath();
        return changed;
    }

    #endregion

    #region Approach marking

    /// <summary>
    /// Marks the approach fixes that sit on the extended runway centreline of the arrival runway
    /// as aligned to the localizer.
    /// </summary>
    public void AssignLocalizerAlignedWaypoints(FlightPlan flightPlan, Airport destAirport)
    {
        if (flightPlan == null || destAirport == null || flightPlan.assignedApproach == null) return;
        if (!TryReturnRunway(destAirport, flightPlan.planDestRunway, out RunwayDetails runway)) return;

        WorldCoordinate threshold = runway.ReturnLandCoord();
        float outbound = (ReturnRunwayBearing(runway) + 180f) % 360f;

        List<Waypoint> approach = flightPlan.assignedApproach.Waypoints;
        for (int i = 0; i < approach.Count; i++)
        {
            Waypoint waypoint = approach[i];
            if (waypoint.isRunway || !IsValidCoord(waypoint.worldPos)) continue;

            float distance = DistanceNm(threshold, waypoint.worldPos.worldCoord);
            float offDegrees = Mathf.Abs(Mathf.DeltaAngle(TransformUtilities.WorldCoordBearingBetween(threshold, waypoint.worldPos.worldCoord), outbound));
            float crossTrack = distance * Mathf.Sin(offDegrees * Mathf.Deg2Rad);
            bool aligned = distance > 0f && distance <= LocalizerRangeNm && offDegrees < 90f && crossTrack <= LocalizerCrossTrackNm;

            if (waypoint.isAlignedToLocalizer == aligned) continue;
            waypoint.isAlignedToLocalizer = aligned;
            approach[i] = waypoint;
        }
        flightPlan.InvalidateCompletePath();
    }

    /// <summary>
    /// Flags the approach fixes after the IF (or, without one, the IAF) as past the IF/IAF, and
    /// those after the IF as past the IF.
    /// </summary>
    public void AssignWaypointsPastIfOrIaf(FlightPlan flightPlan)
    {
        if (flightPlan == null || flightPlan.assignedApproach == null) return;

        List<Waypoint> approach = flightPlan.assignedApproach.Waypoints;
        int ifIndex = approach.FindIndex(w => w.isIF);
        int iafIndex = approach.FindIndex(w => w.isIAF);
        int anchor = ifIndex >= 0 ? ifIndex : iafIndex;

        for (int i = 0; i < approach.Count; i++)
        {
            Waypoint waypoint = approach[i];
            waypoint.isPastIfOrIaf = anchor >= 0 && i > anchor;
            waypoint.isPastIF = ifIndex >= 0 && i > ifIndex;
            approach[i] = waypoint;
        }
        flightPlan.InvalidateCompletePath();
    }

    /// <summary>
    /// Spoken name of the planned approach transition. When the approach joins its legs by an
    /// intercept (a heading leg into a later fix), the fix being intercepted is named instead;
    /// with several, the outermost from the airport.
    /// </summary>
    public static TextSpeakPhrase ResolveApproachTransitionSpeech(FlightPlan flightPlan, CommonData commonData, WorldCoordinate airportCoord)
    {
        if (flightPlan == null || string.IsNullOrEmpty(flightPlan.plannedApproachX)) return new TextSpeakPhrase();

        List<Waypoint> approach = flightPlan.assignedApproach != null ? flightPlan.assignedApproach.Waypoints : new List<Waypoint>();
        bool airportKnown = IsValidCoord(airportCoord);

        Waypoint intercepted = Waypoint.invalidWaypoint;
        float interceptedDistance = -1f;
        for (int i = 1; i < approach.Count; i++)
        {
            Waypoint waypoint = approach[i];
            if (!waypoint.isVectorBetweenLegs || waypoint.hasInternalName || waypoint.legType == "FM" || string.IsNullOrEmpty(waypoint.nameId)) continue;

            // The fix must follow the heading leg, directly or through the point inserted for it.
            bool afterHeadingLeg = approach[i - 1].legType == "FM" ||
                                   (approach[i - 1].hasInternalName && i > 1 && approach[i - 2].legType == "FM");
            if (!afterHeadingLeg) continue;

            float distance = airportKnown ? DistanceNm(airportCoord, waypoint.worldPos.worldCoord) : 0f;
            if (intercepted.Equals(Waypoint.invalidWaypoint) || (airportKnown && distance > interceptedDistance))
            {
                intercepted = waypoint;
                interceptedDistance = distance;
            }
        }

        if (!intercepted.Equals(Waypoint.invalidWaypoint))
        {
            return new TextSpeakPhrase(intercepted.nameId, intercepted.nameSpoken);
        }

        string transition = flightPlan.plannedApproachX;
        Waypoint named = approach.Find(w => w.nameId == transition);
        if (named.Equals(Waypoint.invalidWaypoint) && flightPlan.assignedStar?.Path != null)
        {
            named = flightPlan.assignedStar.Path.Waypoints.Find(w => w.nameId == transition);
        }
        if (named.Equals(Waypoint.invalidWaypoint) && flightPlan.route != null)
        {
            named = flightPlan.route.Waypoints.Find(w => w.nameId == transition);
        }

        return named.Equals(Waypoint.invalidWaypoint)
            ? new TextSpeakPhrase(transition, transition)
            : new TextSpeakPhrase(transition, named.nameSpoken);
    }

    /// <summary>
    /// The approaches the aircraft can be offered at its destination: those for its arrival
    /// runway first, then those for the other active arrival runways, then those not tied to a
    /// runway.
    /// </summary>
    public List<Approach> ReturnApproachesForAircraft(Aircraft aircraft)
    {
        List<Approach> approaches = new List<Approach>();
        if (aircraft == null || aircraft.FlightPlan == null) return approaches;

        Airport airport = aircraft.ReturnDestAirport();
        if (airport == null || airport.approaches == null) return approaches;

        string runwayId = !string.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway)
            ? aircraft.FlightPlan.planDestRunway
            : aircraft.AircraftStateFlags.assignedRunway;

        approaches.AddRange(airport.approaches.Where(a => a.runwayIdentifier == runwayId));

        if (airport.runways != null)
        {
            foreach (RunwayDetails runway in airport.runways)
            {
                if (!runway.isActiveArrival || runway.runwayIdentifier == runwayId) continue;
                approaches.AddRange(airport.approaches.Where(a => a.runwayIdentifier == runway.runwayIdentifier));
            }
            approaches.AddRange(airport.approaches.Where(a => !airport.runways.Exists(r => r.runwayIdentifier == a.runwayIdentifier)));
        }

        return approaches;
    }

    /// <summary>
    /// True when the aircraft flies a procedure (not visual) approach to its runway here.
    /// </summary>
    public bool ReturnIsProcedureApproach(Aircraft aircraft, Airport airport)
    {
        if (aircraft == null || airport == null || aircraft.FlightPlan == null) return false;
        if (!aircraft.FlightPlan.planHasApproach) return false;

        string runwayId = aircraft.AircraftStateFlags.HasAssignedRunway
            ? aircraft.AircraftStateFlags.assignedRunway
            : aircraft.FlightPlan.planDestRunway;
        return aircraft.ReturnApproachType(airport, runwayId) != Airport.ApproachType.Visual;
    }

    #endregion

    #region Regeneration

    /// <summary>
    /// Rebuilds the approach for the arrival runway, keeping the STAR and route. The approach is
    /// joined to the end of the plan, or with fromAircraftPosition to the aircraft's present
    /// position by vectors to the IF (flagged as a bring-around when asked), which the runtime
    /// path then flies at once. Returns true when an approach path exists afterwards.
    /// </summary>
    public bool RegenerateApproach(Airport airport, Aircraft aircraft, CommonData commonData, bool fromAircraftPosition = false, bool bringAround = false)
    {
        if (airport == null || aircraft == null || aircraft.FlightPlan == null) return false;
        commonData = ReturnCommonData(commonData != null ? commonData : aircraft.CommonData);
        if (commonData == null) return false;

        FlightPlan plan = aircraft.FlightPlan;
        AircraftStateFlags flags = aircraft.AircraftStateFlags;

        string runwayId = ReturnArrivalRunway(plan, flags, airport);
        if (string.IsNullOrEmpty(runwayId))
        {
            EventLogger.Log($"[FlightPlanning] {plan.planCallsign} has no arrival runway at {airport.icaoId} to build an approach for", aircraft.IsPlayer);
            return false;
        }
        plan.planDestRunway = runwayId;
        RunwayDetails runway = airport.runwaysById[runwayId];

        var (generated, message) = ProcedureDataExtractor.GenerateApproachFromRunwayFacilities(runwayId, plan, airport, commonData);
        if (!generated && !string.IsNullOrEmpty(message) && !fromAircraftPosition)
        {
            EventLogger.Log($"[FlightPlanning] {plan.planCallsign} approach regeneration failed: {message}", aircraft.IsPlayer);
            return false;
        }
        if (!generated)
        {
            // No procedure approach: fly a visual final.
            plan.planHasApproach = false;
            plan.assignedApproach = new WaypointPath();
        }

        bool connected = fromAircraftPosition
            ? ConnectApproachToPosition(aircraft, airport, plan, runway, commonData, bringAround)
            : ConnectDestAirportToLastFixInRoute(aircraft, airport, plan, true);
        if (!connected) return false;

        if (plan.goAround == null || !plan.goAround.HasWaypoints)
        {
            GenerateGoAroundPath(plan, airport, flags.assignedExtendedThreshold, aircraft);
        }

        TrySetAltsAcrossAllFlightSegments(plan);
        SetAltitudeOnArrivalRunway(airport, plan);
        AssignLocalizerAlignedWaypoints(plan, airport);
        AssignWaypointsPastIfOrIaf(plan);

        if (fromAircraftPosition)
        {
            // Vectors from present position never ask for a climb.
            int ceiling = Mathf.Max(Mathf.RoundToInt(aircraft.AircraftData.Altitude).RoundToNearestHundred(), plan.assignedApproach.ReturnFirstWaypointInPath().plannedAlt);
            List<Waypoint> approach = plan.assignedApproach.Waypoints;
            for (int i = 0; i < approach.Count; i++)
            {
                Waypoint waypoint = approach[i];
                if (!waypoint.isApproachVector || waypoint.plannedAlt <= ceiling) continue;
                waypoint.plannedAlt = ceiling;
                approach[i] = waypoint;
            }
        }
        plan.InvalidateCompletePath();

        WaypointPath path = aircraft.WaypointPath;
        if (path != null)
        {
            if (fromAircraftPosition)
            {
                path.PopulatePath(ReturnSegmentWaypoints(plan, PathSegment.Approach), true);
                VectorInstructions.VectorTube.ResetAfterReplan(aircraft);
                RecordRuntimePathSignature(aircraft);
            }
            else if (ReturnSegmentOfWaypoint(path.CurrentWaypoint, plan) == PathSegment.Approach && !flags.isAssignedGoAroundPath)
            {
                path.PopulatePath(ReturnSegmentWaypoints(plan, PathSegment.Approach), true);
                path.SnapIndexToPosition(aircraft.WorldPosition.Position);
                VectorInstructions.VectorTube.ResetAfterReplan(aircraft);
                RecordRuntimePathSignature(aircraft);
            }
        }

        flags.forceSplineRegeneration = true;

        EventLogger.Log($"[FlightPlanning] {plan.planCallsign} approach regenerated|runway={runwayId}|name={plan.approachNameRaw}" +
                        $"|fromPosition={fromAircraftPosition}|bringAround={bringAround}|count={plan.assignedApproach.Waypoints.Count}", aircraft.IsPlayer);
        return plan.assignedApproach.HasWaypoints;
    }

    /// <summary>
    /// Joins the approach at its IF (the final leg start for a visual) from the aircraft's
    /// present position.
    /// </summary>
    private bool ConnectApproachToPosition(Aircraft aircraft, Airport airport, FlightPlan plan, RunwayDetails runway, CommonData cd, bool bringAround)
    {
        List<Waypoint> approach = ReturnApproachWithoutLeadIn(aircraft, airport, plan, runway, cd);

        int entryIndex = Mathf.Max(0, approach.FindIndex(w => w.isIF));
        if (!bringAround)
        {
            // An aircraft already inside the IF joins the first approach point still ahead of it.
            WorldCoordinate threshold = runway.ReturnLandCoord();
            float aircraftToRunwayNm = DistanceNm(aircraft.WorldPosition.worldCoord, threshold);
            if (DistanceNm(approach[entryIndex].worldPos.worldCoord, threshold) > aircraftToRunwayNm)
            {
                for (int k = entryIndex + 1; k < approach.Count - 1; k++)
                {
                    if (DistanceNm(approach[k].worldPos.worldCoord, threshold) < aircraftToRunwayNm - InterceptLegNm)
                    {
                        entryIndex = k;
                        break;
                    }
                }
            }
        }
        if (entryIndex > 0)
        {
            approach.RemoveRange(0, entryIndex);
            plan.lastInStarIsFirstInApproach = false;
            plan.lastInRouteIsFirstInApproach = false;
            plan.lastInSidIsFirstInApproach = false;
        }

        Waypoint entry = approach[0];
        List<WorldCoordinate> chain = ReturnInterceptChainCoords(aircraft.WorldPosition.worldCoord, entry.worldPos.worldCoord,
            ReturnInboundBearing(approach, runway), InterceptLegNm, ReturnBaseLegNm(aircraft.AircraftPerformanceData), 0);
        approach.InsertRange(0, BuildLeadIn(chain, bringAround ? "BRINGAROUND" : "RADAR", cd.PlayerData, false, bringAround));

        plan.assignedApproach.PopulatePath(approach, false);
        plan.InvalidateCompletePath();
        return true;
    }

    /// <summary>
    /// Rebuilds the arrival for the plan's destination runway: the STAR for that runway, the
    /// approach and its join, altitudes and the go-around. On failure the previous arrival is put
    /// back and false is returned.
    /// </summary>
    public bool RegenerateDestinationPlan(Airport destAirport, Aircraft aircraft, CommonData commonData)
    {
        if (destAirport == null || aircraft == null || aircraft.FlightPlan == null) return false;
        commonData = ReturnCommonData(commonData != null ? commonData : aircraft.CommonData);
        if (commonData == null) return false;

        FlightPlan plan = aircraft.FlightPlan;
        AircraftStateFlags flags = aircraft.AircraftStateFlags;
        if (!TryReturnRunway(destAirport, plan.planDestRunway, out RunwayDetails runway))
        {
            EventLogger.Log($"[FlightPlanning] {plan.planCallsign} arrival runway {plan.planDestRunway} not found at {destAirport.icaoId}", aircraft.IsPlayer);
            return false;
        }

        ArrivalSnapshot snapshot = new ArrivalSnapshot(plan);

        if (plan.planHasStar || !string.IsNullOrEmpty(plan.plannedStar) || !string.IsNullOrEmpty(plan.plannedStarX))
        {
            var (starBuilt, starMessage) = ProcedureDataExtractor.GenerateStarBasedOnFlightPlan(plan, commonData, aircraft.IsPlayer);
            if (!starBuilt)
            {
                snapshot.Restore(plan);
                EventLogger.Log($"[FlightPlanning] {plan.planCallsign} arrival regeneration failed: {starMessage}", aircraft.IsPlayer);
                return false;
            }
        }

        var (approachBuilt, approachMessage) = ProcedureDataExtractor.GenerateApproachFromRunwayFacilities(runway.runwayIdentifier, plan, destAirport, commonData);
        if (!approachBuilt)
        {
            if (!string.IsNullOrEmpty(approachMessage))
            {
                snapshot.Restore(plan);
                EventLogger.Log($"[FlightPlanning] {plan.planCallsign} arrival regeneration failed: {approachMessage}", aircraft.IsPlayer);
                return false;
            }
            plan.planHasApproach = false;
            plan.assignedApproach = new WaypointPath();
        }

        if (!ConnectDestAirportToLastFixInRoute(aircraft, destAirport, plan, !aircraft.IsPlayer))
        {
            snapshot.Restore(plan);
            return false;
        }

        TrySetAltsAcrossAllFlightSegments(plan);
        TryCopyAltsFromStartToEndFixes(plan, aircraft.IsPlayer);
        SetAltitudeOnArrivalRunway(destAirport, plan);
        AssignLocalizerAlignedWaypoints(plan, destAirport);
        AssignWaypointsPastIfOrIaf(plan);
        GenerateGoAroundPath(plan, destAirport, flags.assignedExtendedThreshold, aircraft);

        plan.InvalidateCompletePath();
        plan.DefineFirstFixes();
        plan.DefineJointFixes();

        if (!aircraft.AircraftData.IsOnGround)
        {
            flags.assignedRunway = runway.runwayIdentifier;
        }

        if (aircraft.WaypointPath != null && aircraft.WaypointPath.HasWaypoints && !flags.isAssignedGoAroundPath)
        {
            SyncRuntimePathToPlan(aircraft);
        }

        aircraft.SetTopOfDescent(null);
        if (!flags.isLandingPhase && !flags.isGoingAround)
        {
            flags.forceSplineRegeneration = true;
        }

        EventLogger.Log($"[FlightPlanning] {plan.planCallsign} arrival regenerated|runway={runway.runwayIdentifier}" +
                        $"|star={(plan.planHasStar ? plan.plannedStar : "none")}|approach={plan.approachNameRaw}", aircraft.IsPlayer);
        return true;
    }

    /// <summary>
    /// Rebuilds the departure: keeps the planned departure runway while it is active (a new one
    /// is chosen otherwise), regenerates the SID for it or runway vectors without one, recomputes
    /// the climb, and gives an aircraft that has not started its path the new departure.
    /// </summary>
    public bool RegenerateDeparturePlan(Airport departureAirport, Aircraft aircraft, CommonData commonData)
    {
        return RegenerateDeparture(departureAirport, aircraft, commonData, false);
    }

    /// <summary>
    /// Sets up the departure before a clearance: when the runway is no longer active, the SID no
    /// longer serves it, the aircraft has no usable path, or a rebuild is asked for
    /// (overrideSetupSID), the departure is regenerated. immediatelyExecute regenerates in any
    /// case and puts the new departure on the runtime path even when it has started. Returns true
    /// when the departure was regenerated.
    /// </summary>
    public bool SetupDepartureRegeneration(Airport airport, Aircraft aircraft, bool overrideSetupSID, bool immediatelyExecute)
    {
        if (airport == null || aircraft == null || aircraft.FlightPlan == null) return false;
        CommonData cd = ReturnCommonData(aircraft.CommonData);
        if (cd == null) return false;

        FlightPlan plan = aircraft.FlightPlan;
        bool runwayActive = TryReturnRunway(airport, plan.planDepartRunway, out RunwayDetails runway) && runway.isActiveDeparture;
        bool sidServesRunway = !plan.planHasSid || airport.sids == null ||
                               airport.sids.Exists(s => s.name == plan.plannedSid &&
                                                        (s.runwayTransitions == null || s.runwayTransitions.Count == 0 ||
                                                         s.runwayTransitions.Exists(t => t.runwayIdentifier == plan.planDepartRunway)));
        bool pathMissing = aircraft.WaypointPath == null || aircraft.WaypointPath.Waypoints.Count <= 1;

        if (!overrideSetupSID && !immediatelyExecute && runwayActive && sidServesRunway && !pathMissing)
        {
            return false;
        }

        return RegenerateDeparture(airport, aircraft, cd, immediatelyExecute);
    }

    private bool RegenerateDeparture(Airport departureAirport, Aircraft aircraft, CommonData commonData, bool forceRuntimePath)
    {
        if (departureAirport == null || aircraft == null || aircraft.FlightPlan == null) return false;
        commonData = ReturnCommonData(commonData != null ? commonData : aircraft.CommonData);
        if (commonData == null) return false;

        FlightPlan plan = aircraft.FlightPlan;
        AircraftStateFlags flags = aircraft.AircraftStateFlags;

        bool runwayActive = TryReturnRunway(departureAirport, plan.planDepartRunway, out RunwayDetails currentRunway) && currentRunway.isActiveDeparture;
        bool runwayLocked = aircraft.IsPlayer && commonData.LockRunwayRegeneration != null && commonData.LockRunwayRegeneration.Value &&
                            currentRunway != null;
        if (!runwayActive && !runwayLocked)
        {
            string newRunway = departureAirport.GetDepartureRunwayForAircraft(aircraft, commonData.PlayerData);
            if (string.IsNullOrEmpty(newRunway))
            {
                EventLogger.Log($"[FlightPlanning] {plan.planCallsign} found no departure runway at {departureAirport.icaoId}", aircraft.IsPlayer);
                return false;
            }
            EventLogger.Log($"[FlightPlanning] {plan.planCallsign} departure runway {plan.planDepartRunway} -> {newRunway}", aircraft.IsPlayer);
            plan.planDepartRunway = newRunway;
        }

        if (!TryReturnRunway(departureAirport, plan.planDepartRunway, out _)) return false;

        if (aircraft.AircraftData.IsOnGround)
        {
            flags.assignedRunway = plan.planDepartRunway;
        }

        if (!string.IsNullOrEmpty(plan.plannedSid))
        {
            plan.planHasSid = true;
            ProcedureDataExtractor.GenerateSidBasedOnFlightPlan(plan, commonData, aircraft.AircraftPerformanceData, aircraft.IsPlayer);
        }

        TryBuildDepartureVectors(plan, departureAirport, commonData, flags.assignedExtendedThreshold, aircraft.AircraftPerformanceData);
        CalculateSidAltitudes(plan, departureAirport, aircraft.AircraftPerformanceData);
        TryCopyAltsFromStartToEndFixes(plan, aircraft.IsPlayer);

        plan.InvalidateCompletePath();
        plan.DefineFirstFixes();
        plan.DefineJointFixes();
        if (int.TryParse(plan.planCruiseLevelFeet, out int cruiseFeet) && cruiseFeet > 0)
        {
            plan.SetInitialClimbAltitude(departureAirport);
            plan.SetDepartureAltitude(departureAirport);
        }
        flags.SetIfrType(plan);

        WaypointPath path = aircraft.WaypointPath;
        if (path != null && (forceRuntimePath || (aircraft.AircraftData.IsOnGround && !path.PathHasStarted)))
        {
            List<Waypoint> departure = aircraft.IsPlayer ? ReturnSegmentWaypointsForPhase(plan, PhaseClimb) : ReturnCompleteWaypoints(plan);
            if (departure.Count > 0)
            {
                path.PopulatePath(departure, true);
                if (!aircraft.AircraftData.IsOnGround)
                {
                    path.SnapIndexToPosition(aircraft.WorldPosition.Position);
                }
                RecordRuntimePathSignature(aircraft);
            }
        }

        flags.forceSplineRegeneration = true;
        EventLogger.Log($"[FlightPlanning] {plan.planCallsign} departure regenerated|runway={plan.planDepartRunway}" +
                        $"|sid={(plan.planHasSid ? plan.plannedSid : "vectors")}|ifrType={flags.ifrType}", aircraft.IsPlayer);
        return true;
    }

    /// <summary>
    /// Go-around path for the arrival: the charted missed approach when the plan has one (and it
    /// is not suppressed), otherwise a climb straight ahead to the go-around altitude and a
    /// circuit on the airport's circuit side back to the final approach and the runway.
    /// </summary>
    public bool GenerateGoAroundPath(FlightPlan flightPlan, Airport destAirport, bool extendedThreshold, Aircraft aircraft)
    {
        if (flightPlan == null || destAirport == null) return false;
        if (flightPlan.goAround == null) flightPlan.goAround = new WaypointPath();

        bool hasCharted = flightPlan.chartedMissedApproach != null && flightPlan.chartedMissedApproach.Count > 0;
        if (hasCharted && !flightPlan.suppressChartedGoAround)
        {
            flightPlan.goAround.PopulatePath(new List<Waypoint>(flightPlan.chartedMissedApproach), false);
            flightPlan.usingChartedGoAround = true;
            flightPlan.planHasGoAroundProcedure = true;
            flightPlan.InvalidateCompletePath();
            return true;
        }

        CommonData cd = ReturnCommonData(aircraft != null ? aircraft.CommonData : null);
        if (cd == null || !TryReturnRunway(destAirport, flightPlan.planDestRunway, out RunwayDetails runway))
        {
            flightPlan.goAround.ClearPath();
            flightPlan.usingChartedGoAround = false;
            flightPlan.InvalidateCompletePath();
            return false;
        }

        AircraftPerformance.AircraftPerformanceData performance = aircraft != null ? aircraft.AircraftPerformanceData : default;
        int elevation = destAirport.elevationFeet;
        int goAroundAlt = AltitudeUtilities.RoundUpToNearest500(elevation + (performance.isGA ? 1500 : 3000));
        if (int.TryParse(flightPlan.planCruiseLevelFeet, out int cruiseFeet) && cruiseFeet > elevation)
        {
            goAroundAlt = Mathf.Min(goAroundAlt, cruiseFeet);
        }

        float landingBearing = ReturnRunwayBearing(runway);
        float climbNm = Mathf.Clamp(AltitudeUtilities.ReturnMilesForClimb(elevation, goAroundAlt, performance), 2f, 6f);
        float finalNm = ReturnFinalLegNm(performance);
        WorldCoordinate threshold = runway.ReturnStartCoord(extendedThreshold);
        WorldCoordinate climbOut = ProjectNm(runway.ReturnEndCoord(), landingBearing, climbNm);
        WorldCoordinate finalStart = ProjectNm(threshold, landingBearing + 180f, finalNm);
        int side = string.Equals(destAirport.GetCircuitDirection(runway.runwayIdentifier), "right", StringComparison.OrdinalIgnoreCase) ? 1 : -1;

        List<Waypoint> goAround = new List<Waypoint>();

        Waypoint climbOutWaypoint = new Waypoint(new WorldPosition(climbOut, cd.PlayerData), true, goAroundAlt);
        climbOutWaypoint.SetVectorName("GoAround", 0);
        climbOutWaypoint.isGoAround = true;
        climbOutWaypoint.leavingHeading = Mathf.RoundToInt(landingBearing);
        goAround.Add(climbOutWaypoint);

        List<Waypoint> circuit = BuildLeadIn(ReturnInterceptChainCoords(climbOut, finalStart, landingBearing, InterceptLegNm,
            ReturnBaseLegNm(performance), side), "GoAroundCircuit", cd.PlayerData, false, false);
        for (int i = 0; i < circuit.Count; i++)
        {
            Waypoint waypoint = circuit[i];
            waypoint.isGoAround = true;
            waypoint.plannedAlt = goAroundAlt;
            goAround.Add(waypoint);
        }

        Waypoint finalWaypoint = new Waypoint(new WorldPosition(finalStart, cd.PlayerData), false);
        finalWaypoint.SetVectorName("GoAroundFinal", 0);
        finalWaypoint.isGoAround = true;
        finalWaypoint.isApproach = true;
        finalWaypoint.isFinal = true;
        finalWaypoint.isAlignedToLocalizer = true;
        finalWaypoint.plannedAlt = Mathf.Min(goAroundAlt,
            (elevation + Mathf.RoundToInt(AltitudeUtilities.ReturnAltitudeDeltaForDescentMiles(finalNm))).RoundToNearestHundred());
        goAround.Add(finalWaypoint);

        goAround.Add(BuildRunwayWaypoint(destAirport, runway, cd, true));

        flightPlan.goAround.PopulatePath(goAround, false);
        flightPlan.usingChartedGoAround = false;
        flightPlan.planHasGoAroundProcedure = false;
        flightPlan.InvalidateCompletePath();

        EventLogger.Log($"[FlightPlanning] {flightPlan.planCallsign} go-around built|runway={runway.runwayIdentifier}" +
                        $"|alt={goAroundAlt}|side={(side > 0 ? "right" : "left")}|count={goAround.Count}", false);
        return true;
    }

    #endregion

    #region Regeneration locks

    /// <summary>
    /// Stops the player's arrival runway from being changed by weather updates.
    /// </summary>
    public bool TryLockRunwayRegeneration(Aircraft aircraft)
    {
        return TrySetLock(aircraft, aircraft != null && aircraft.CommonData != null ? aircraft.CommonData.LockRunwayRegeneration : null, true, "runway");
    }

    public bool TryUnlockRunwayRegeneration(Aircraft aircraft)
    {
        return TrySetLock(aircraft, aircraft != null && aircraft.CommonData != null ? aircraft.CommonData.LockRunwayRegeneration : null, false, "runway");
    }

    /// <summary>
    /// Stops weather updates from regenerating the player's approach.
    /// </summary>
    public bool TryLockMetarRegeneration(Aircraft aircraft)
    {
        return TrySetLock(aircraft, aircraft != null && aircraft.CommonData != null ? aircraft.CommonData.LockMetarRegeneration : null, true, "METAR");
    }

    public bool TryUnlockMetarRegeneration(Aircraft aircraft)
    {
        return TrySetLock(aircraft, aircraft != null && aircraft.CommonData != null ? aircraft.CommonData.LockMetarRegeneration : null, false, "METAR");
    }

    /// <summary>
    /// Only the player's aircraft drives the shared locks; returns true when the value changed.
    /// </summary>
    private static bool TrySetLock(Aircraft aircraft, BoolValue lockValue, bool locked, string label)
    {
        if (aircraft == null || !aircraft.IsPlayer || lockValue == null) return false;
        if (lockValue.Value == locked) return false;

        lockValue.SetValue(locked);
        EventLogger.Log($"[FlightPlanning] {label} regeneration {(locked ? "locked" : "unlocked")}", false);
        return true;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// The given CommonData, remembered for calls that come without one; otherwise the one this
    /// component was given.
    /// </summary>
    private CommonData ReturnCommonData(CommonData preferred)
    {
        if (preferred != null)
        {
            if (commonData == null) commonData = preferred;
            return preferred;
        }
        return commonData;
    }

    /// <summary>
    /// The plan's destination elevation, looked up from the airport when the plan has none yet.
    /// </summary>
    private int ReturnDestinationElevation(FlightPlan plan)
    {
        if (plan.planDestinationAirportAltitude != 0) return plan.planDestinationAirportAltitude;
        CommonData cd = ReturnCommonData(null);
        Airport destination = cd != null && cd.AirportData != null ? cd.AirportData.ReturnAirportByIcao(plan.planDestinationIcao) : null;
        return destination != null ? destination.elevationFeet : 0;
    }

    private static string ReturnArrivalRunway(FlightPlan plan, AircraftStateFlags flags, Airport airport)
    {
        if (TryReturnRunway(airport, plan.planDestRunway, out _)) return plan.planDestRunway;
        if (TryReturnRunway(airport, flags.assignedRunway, out _)) return flags.assignedRunway;
        return null;
    }

    private static bool TryReturnRunway(Airport airport, string runwayId, out RunwayDetails runway)
    {
        runway = null;
        if (airport == null || airport.runwaysById == null || string.IsNullOrEmpty(runwayId)) return false;
        return airport.runwaysById.TryGetValue(runwayId, out runway) && runway != null;
    }

    /// <summary>
    /// The last fix the plan flies before the approach: the STAR's, else the route's, else the
    /// SID's.
    /// </summary>
    private static Waypoint ReturnLastFixInPlan(FlightPlan plan)
    {
        if (plan.planHasStar && plan.assignedStar != null && plan.assignedStar.Path.HasWaypoints)
            return plan.assignedStar.ReturnLastWaypointInProcedure();
        if (plan.planHasRoute && plan.route != null && plan.route.HasWaypoints)
            return plan.route.ReturnLastWaypointInPath();
        if (plan.planHasSid && plan.assignedSid != null && plan.assignedSid.Path.HasWaypoints)
            return plan.assignedSid.ReturnLastWaypointInProcedure();
        return Waypoint.invalidWaypoint;
    }

    /// <summary>
    /// Landing direction of the runway, from its threshold toward its far end.
    /// </summary>
    private static float ReturnRunwayBearing(RunwayDetails runway)
    {
        WorldCoordinate start = runway.ReturnLandCoord();
        WorldCoordinate end = runway.ReturnEndCoord();
        if (Math.Abs(start.latitude - end.latitude) < 1e-7 && Math.Abs(start.longitude - end.longitude) < 1e-7)
        {
            return (float)runway.trueBearingDegrees;
        }
        return TransformUtilities.WorldCoordBearingBetween(start, end);
    }

    /// <summary>
    /// Course flown through the first approach point: toward the next point, or the runway
    /// heading for a single point.
    /// </summary>
    private static float ReturnInboundBearing(List<Waypoint> approach, RunwayDetails runway)
    {
        for (int i = 1; i < approach.Count; i++)
        {
            if (DistanceNm(approach[0].worldPos.worldCoord, approach[i].worldPos.worldCoord) > 0.1f)
            {
                return TransformUtilities.WorldCoordBearingBetween(approach[0].worldPos.worldCoord, approach[i].worldPos.worldCoord);
            }
        }
        return ReturnRunwayBearing(runway);
    }

    private static float ReturnFinalLegNm(AircraftPerformance.AircraftPerformanceData performance)
    {
        if (performance.arrivalLegs.finalLegDistance > 0f) return performance.arrivalLegs.finalLegDistance;
        return performance.isGA ? DefaultGaFinalLegNm : DefaultFinalLegNm;
    }

    private static float ReturnBaseLegNm(AircraftPerformance.AircraftPerformanceData performance)
    {
        if (performance.arrivalLegs.baseLegDistance > 0f) return performance.arrivalLegs.baseLegDistance;
        return performance.isGA ? DefaultBaseLegNm * 0.5f : DefaultBaseLegNm;
    }

    private static float DistanceNm(WorldCoordinate a, WorldCoordinate b)
    {
        return TransformUtilities.WorldCoordDistanceMilesFloat(a, b);
    }

    private static WorldCoordinate ProjectNm(WorldCoordinate start, float bearing, float nauticalMiles)
    {
        float normalized = ((bearing % 360f) + 360f) % 360f;
        return TransformUtilities.WorldCoordProjectionByBearingMeters(start, normalized, nauticalMiles * 1852f);
    }

    private static bool IsValidCoord(WorldPosition position)
    {
        return position != null && IsValidCoord(position.worldCoord);
    }

    /// <summary>
    /// The same test the procedure extractor uses: zero and -1 mark a missing coordinate.
    /// </summary>
    private static bool IsValidCoord(WorldCoordinate coord)
    {
        if (double.IsNaN(coord.latitude) || double.IsNaN(coord.longitude)) return false;
        if (Math.Abs(coord.latitude) > 90.0 || Math.Abs(coord.longitude) > 180.0) return false;
        return coord.latitude != 0 && coord.longitude != 0 && coord.latitude != -1 && coord.longitude != -1;
    }

    /// <summary>
    /// The arrival parts of a plan, kept so a failed regeneration can put them back.
    /// </summary>
    private class ArrivalSnapshot
    {
        private readonly ProcedureRoute assignedStar;
        private readonly bool planHasStar;
        private readonly string plannedStar;
        private readonly string plannedStarX;
        private readonly WaypointPath assignedApproach;
        private readonly List<Waypoint> approachWaypoints;
        private readonly bool planHasApproach;
        private readonly string approachNameRaw;
        private readonly TextSpeakPhrase approachName;
        private readonly string plannedApproachX;
        private readonly int plannedApproachTransitionCount;
        private readonly int shelfAltitude;
        private readonly List<Waypoint> goAround;
        private readonly List<Waypoint> chartedMissedApproach;
        private readonly bool usingChartedGoAround;
        private readonly bool lastInStarIsFirstInApproach;
        private readonly bool lastInRouteIsFirstInApproach;
        private readonly bool lastInSidIsFirstInApproach;
        private readonly List<Waypoint> routeWaypoints;
        private readonly List<Waypoint> sidWaypoints;

        public ArrivalSnapshot(FlightPlan plan)
        {
            assignedStar = plan.assignedStar;
            planHasStar = plan.planHasStar;
            plannedStar = plan.plannedStar;
            plannedStarX = plan.plannedStarX;
            assignedApproach = plan.assignedApproach;
            approachWaypoints = CopyWaypoints(plan.assignedApproach);
            planHasApproach = plan.planHasApproach;
            approachNameRaw = plan.approachNameRaw;
            approachName = plan.approachName;
            plannedApproachX = plan.plannedApproachX;
            plannedApproachTransitionCount = plan.plannedApproachTransitionCount;
            shelfAltitude = plan.shelfAltitide;
            goAround = CopyWaypoints(plan.goAround);
            chartedMissedApproach = plan.chartedMissedApproach;
            usingChartedGoAround = plan.usingChartedGoAround;
            lastInStarIsFirstInApproach = plan.lastInStarIsFirstInApproach;
            lastInRouteIsFirstInApproach = plan.lastInRouteIsFirstInApproach;
            lastInSidIsFirstInApproach = plan.lastInSidIsFirstInApproach;
            routeWaypoints = CopyWaypoints(plan.route);
            sidWaypoints = CopyWaypoints(plan.assignedSid?.Path);
        }

        public void Restore(FlightPlan plan)
        {
            plan.assignedStar = assignedStar;
            plan.planHasStar = planHasStar;
            plan.plannedStar = plannedStar;
            plan.plannedStarX = plannedStarX;
            plan.assignedApproach = assignedApproach;
            RestoreWaypoints(plan.assignedApproach, approachWaypoints);
            plan.planHasApproach = planHasApproach;
            plan.approachNameRaw = approachNameRaw;
            plan.approachName = approachName;
            plan.plannedApproachX = plannedApproachX;
            plan.plannedApproachTransitionCount = plannedApproachTransitionCount;
            plan.shelfAltitide = shelfAltitude;
            RestoreWaypoints(plan.goAround, goAround);
            plan.chartedMissedApproach = chartedMissedApproach;
            plan.usingChartedGoAround = usingChartedGoAround;
            plan.lastInStarIsFirstInApproach = lastInStarIsFirstInApproach;
            plan.lastInRouteIsFirstInApproach = lastInRouteIsFirstInApproach;
            plan.lastInSidIsFirstInApproach = lastInSidIsFirstInApproach;
            RestoreWaypoints(plan.route, routeWaypoints);
            RestoreWaypoints(plan.assignedSid?.Path, sidWaypoints);
            plan.InvalidateCompletePath();
        }

        private static List<Waypoint> CopyWaypoints(WaypointPath path)
        {
            return path != null ? new List<Waypoint>(path.Waypoints) : null;
        }

        private static void RestoreWaypoints(WaypointPath path, List<Waypoint> waypoints)
        {
            if (path == null || waypoints == null) return;
            path.Waypoints.Clear();
            path.Waypoints.AddRange(waypoints);
        }
    }

    #endregion
}
