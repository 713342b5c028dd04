/*
 * Tracks, for each runway surface of one airport, which aircraft are assigned, approaching,
 * departing, queued to depart, taking off or landing, or physically on the runway, and answers
 * occupancy, spacing, crossing and wake questions from those lists. SyncAirport must run first: it
 * maps both end identifiers of each runway path to the same path object, creates one empty list
 * per path in every collection and precomputes where runways cross in plan view. Callers then move
 * aircraft between lists with the add and remove methods. Update works on a two-second cadence: it
 * copies grounded takeoff/landing aircraft onto the runway list, drops finished or out-of-bounds
 * entries and takes rolling departures out of the queue, and a once-a-minute sweep clears stale
 * entries. Wake state per path lives in a nested WakeTurbulence timer plus a last-designation map
 * that decays every 180 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Every per-runway collection is keyed by Pathing.RunwayPath, not by runway end, so both
/// identifiers of one runway read and write the same lists; an aircraft listed as approaching one
/// end is counted when the opposite end is queried too.
/// </summary>
public class AirportRunwayController : MonoBehaviour, IAirportController
{
    // Aircraft are within the runway bounds
    private HashSet<Aircraft> aircraftWithinRunwayFlag = new();

    // Aircraft assigned by the AI - these aircraft have been ordered to land (NOT LANDED) but haven't been marked approaching yet
    private Dictionary<Pathing.RunwayPath, List<Aircraft>> aircraftAssigned = new();

    // Aircraft approaching the runway - these aircraft are being turned towards the runway, but haven't landed yet
    private Dictionary<Pathing.RunwayPath, List<Aircraft>> aircraftApproaching = new();
    // Aircraft departing these runways
    private Dictionary<Pathing.RunwayPath, List<Aircraft>> aircraftDeparting = new();
    // Aircraft taking off/ Landing on a runway
    private Dictionary<Pathing.RunwayPath, List<Aircraft>> aircraftTakeoffLandingRunways = new();
    // Aircraft on the ground for each runway object (ready for take off or landed)
    private Dictionary<Pathing.RunwayPath, List<Aircraft>> aircraftOnRunway = new();

    // Departure queue per runway path: aircraft waiting their turn to line up and take off.
    // Aircraft leave it once they roll with takeoff clearance, get airborne or park.
    private Dictionary<Pathing.RunwayPath, List<Aircraft>> aircraftDepartureQueue = new();

    // Queue-stall escape hatch: when an aircraft's remaining taxi distance hasn't decreased for this long,
    // TryPromoteReadyAtHoldShort may move a ready aircraft at the hold line ahead of it.
    private const float queueFrontStallSeconds = 30f;
    /// <summary>
    /// Created on an aircraft's first stall check and refreshed whenever its remaining taxi
    /// distance drops; entries are removed when the aircraft is taken out through
    /// TryRemoveAircraftFromDepartureQueue.
    /// </summary>
    private Dictionary<Aircraft, (float lastDistance, float lastProgressTime)> queueProgressTracker = new();

    // Wake turbulence timer on each runway path segment
    private Dictionary<Pathing.RunwayPath, WakeTurbulence> wakeOnRunways = new();
    // Wake type on each runway
    private Dictionary<Pathing.RunwayPath, AircraftData.WakeDesignation> lastWakeOnRunway = new();

    /// <summary>
    /// Static, so switching it off disables crossing deconfliction for every controller instance at
    /// once: IntersectionHeldByArrival then reports no blocker and
    /// ReturnCrossingArrivalClearSeconds returns 0.
    /// </summary>
    public static bool UseRunwayIntersectionDeconfliction = true;

    /// <summary>
    /// Seeds all three interval timers with the current time, so the first runway check, wake decay
    /// and stale sweep each happen one full interval after the component starts.
    /// </summary>
    void Start()
    {
        checkStartTime = Time.time;
        wakeDowngradeStartTime = Time.time;
        staleCheckStartTime = Time.time;
    }

    /// <summary>
    /// Update does its list maintenance at most once per this many seconds; the wake decay and the
    /// removal of destroyed aircraft from the bounds flag set are checked before this throttle,
    /// every frame.
    /// </summary>
    private const float runwayCheckInterval = 2f;
    private float checkStartTime;

    // Wake downgrades one severity step every this interval
    private const float wakeDowngradeInterval = 180f;
    private float wakeDowngradeStartTime;

    // Every so often, clean up dictionary objects.
    private const float staleCheckInterval = 60f;
    private float staleCheckStartTime;

    /// <summary>
    /// Used both as the landing-distance limit in ReturnRunwayBlockedForCrossing and as the radius
    /// around the arrival threshold within which approaching aircraft become crossing candidates.
    /// </summary>
    private const float crossRunwayLandingDistance = 3f; // nm

    /// <summary>
    /// Both links are set by SyncAirport; HasAircraftClearedToLandAhead looks up runway details
    /// through the airport and the crossing methods take player data from the instance, returning
    /// false or zero while the link they need is null.
    /// </summary>
    private Airport linkedAirport;
    private AirportInstance linkedAirportInstance;

    // Map runway ID -> runwayPath for quick lookup
    private Dictionary<string, Pathing.RunwayPath> runwayPathById = new Dictionary<string, Pathing.RunwayPath>();

    // Lightweight crossing metadata: per runway ID, locations on the OTHER runway where landing traffic can invalidate crossing
    private struct RunwayCrossing
    {
        /// <summary>
        /// The runway that crosses the one whose identifier this entry is filed under.
        /// </summary>
        public Pathing.RunwayPath Other;
        /// <summary>
        /// Fraction along Other measured from its StartCoord, 0 at the start and 1 at the end;
        /// callers turn it into 1 minus the value when the active arrival threshold is the end.
        /// </summary>
        public float OtherFractionFromStart;
    }
    /// <summary>
    /// Keyed by each end identifier; both ends of one runway receive identical entries because the
    /// stored fraction is measured on the other runway, not on their own.
    /// </summary>
    private Dictionary<string, List<RunwayCrossing>> runwayCrossingsById = new Dictionary<string, List<RunwayCrossing>>();

    /// <summary>
    /// Adds every approaching aircraft on all runways to <paramref name="results"/>.
    /// </summary>
    public void CollectApproachingAircraft(List<Aircraft> results)
    {
        // Appends to results without clearing it; TryAddAircraftToApproaching keeps an aircraft in
        // only one path's list, so each aircraft appears once unless the caller's list already
        // held it.
        foreach (var kvp in aircraftApproaching)
        {
            foreach (var aircraft in kvp.Value)
            {
                if (aircraft == null) continue;
                results.Add(aircraft);
            }
        }
    }

    /// <summary>
    /// Adds every departing or on-runway aircraft that is on the ground to <paramref name="results"/>, once each.
    /// </summary>
    public void CollectDepartingAircraft(List<Aircraft> results)
    {
        // The departing and on-runway lists can hold the same aircraft, since Update copies into
        // the runway list without touching departing, so the Contains check keeps each one single;
        // airborne entries are skipped in both passes.
        foreach (var kvp in aircraftDeparting)
        {
            foreach (var aircraft in kvp.Value)
            {
                if (aircraft == null) continue;
                if (!aircraft.AircraftData.IsOnGround) continue;
                if (!results.Contains(aircraft))
                    results.Add(aircraft);
            }
        }

        foreach (var kvp in aircraftOnRunway)
        {
            foreach (var aircraft in kvp.Value)
            {
                if (aircraft == null) continue;
                if (!aircraft.AircraftData.IsOnGround) continue;
                if (!results.Contains(aircraft))
                    results.Add(aircraft);
            }
        }
    }

    /// <summary>
    /// Both end identifiers resolve to the same path, so this lookup cannot tell which end was
    /// asked for; methods that need the specific end compare runwayId with IdentifierStart
    /// afterwards.
    /// </summary>
    private bool TryGetRunwayPath(string runwayId, out Pathing.RunwayPath path)
    {
        return runwayPathById.TryGetValue(runwayId, out path);
    }

    /// <summary>
    /// True if pos is past point along runway toward end, beyond margin.
    /// </summary>
    public bool AlongRunwayPastPoint(string runwayId, Vector3 pos, Vector3 point, float marginUnits, out float pastUnits)
    {
        pastUnits = 0f;
        if (!TryGetRunwayPath(runwayId, out var path))
            return false;
        // ReturnStartEndPoints orders the two ends by this identifier, so only an ID that names
        // one of this path's ends is accepted.
        if (runwayId != path.IdentifierStart && runwayId != path.IdentifierEnd)
            return false;
        path.ReturnStartEndPoints(runwayId, false, out var start, out var end);
        // Measured on the horizontal plane: pos and point are projected onto the unit direction
        // from start towards end, and the difference of the projections is how far pos lies beyond
        // point. Example: start at x 0, end at x 100, point at x 40, pos at x 55 and margin 10
        // give pastUnits 15 and true; pos at x 30 gives -10 and false.
        Vector3 along = end - start;
        along.y = 0f;
        // A runway with no horizontal length has no direction to project onto, so the answer is
        // false with pastUnits left at 0.
        if (along.sqrMagnitude < 1e-6f)
            return false;
        along.Normalize();
        Vector3 origin = start.ReturnWith(y: 0f);
        float posT = Vector3.Dot(pos.ReturnWith(y: 0f) - origin, along);
        float pointT = Vector3.Dot(point.ReturnWith(y: 0f) - origin, along);
        pastUnits = posT - pointT;
        return pastUnits > marginUnits;
    }

    /// <summary>True if the two runway IDs refer to the same underlying runway surface (either end).</summary>
    public bool SameRunwaySurface(string idA, string idB)
    {
        // Empty IDs never match; identical IDs match even when they are not in the map, while two
        // different IDs match only when both map to the same path, as the two ends of one runway
        // do.
        if (string.IsNullOrEmpty(idA) || string.IsNullOrEmpty(idB)) return false;
        if (idA == idB) return true;
        if (!runwayPathById.TryGetValue(idA, out var a)) return false;
        if (!runwayPathById.TryGetValue(idB, out var b)) return false;
        return a == b;
    }

    /// <summary>
    /// Resets every collection before rebuilding, so aircraft tracked for the previous airport are
    /// forgotten and have to be added again by callers after a sync.
    /// </summary>
    public void SyncAirport(Airport airport, AirportInstance airportInstance)
    {
        linkedAirport = airport;
        linkedAirportInstance = airportInstance;

        runwayPathById.Clear();
        aircraftTakeoffLandingRunways.Clear();
        aircraftOnRunway.Clear();
        wakeOnRunways.Clear();
        lastWakeOnRunway.Clear();
        aircraftApproaching.Clear();
        aircraftDeparting.Clear();
        aircraftAssigned.Clear();
        aircraftDepartureQueue.Clear();
        aircraftWithinRunwayFlag.Clear();

        // Iterate runway paths to key per-runway collections by IdentifierStart/IdentifierEnd
        foreach (var runway in airport.airportInstance.Pathing.RunwayPaths)
        {
            // Both ends point at this path, which is why every later lookup by either end lands on
            // the same per-path lists.
            runwayPathById[runway.IdentifierStart] = runway;
            runwayPathById[runway.IdentifierEnd] = runway;
            aircraftTakeoffLandingRunways[runway] = new List<Aircraft>();
            aircraftOnRunway[runway] = new List<Aircraft>();
            wakeOnRunways[runway] = new WakeTurbulence();
            // Each runway starts with Light as its last-wake designation, the same value
            // ReturnLastWakeOnRunwayById falls back to for unknown IDs.
            lastWakeOnRunway[runway] = AircraftData.WakeDesignation.Light;
            aircraftApproaching[runway] = new List<Aircraft>();
            aircraftDeparting[runway] = new List<Aircraft>();
            aircraftAssigned[runway] = new List<Aircraft>();
            aircraftDepartureQueue[runway] = new List<Aircraft>();
        }

        // Crossings are rebuilt from the airportInstance argument each time the airport is synced,
        // after the identifier map is filled.
        BuildRunwayCrossings(airportInstance);
    }

    /// <summary>
    /// Precompute runway-path intersections. Both ends of each runway record the other runway
    /// and the fraction along it at which the crossing lies.
    /// </summary>
    private void BuildRunwayCrossings(AirportInstance airportInstance)
    {
        // Cleared first so that a sync without pathing data leaves no crossings from an earlier
        // airport.
        runwayCrossingsById.Clear();
        if (airportInstance?.Pathing?.RunwayPaths == null)
            return;

        PlayerData playerData = airportInstance.CommonData.PlayerData;
        List<Pathing.RunwayPath> paths = new List<Pathing.RunwayPath>();
        // Null and repeated path objects are filtered out so each unordered pair of distinct
        // runways is tested exactly once by the i < j loops below.
        foreach (var path in airportInstance.Pathing.RunwayPaths)
        {
            if (path == null || paths.Contains(path))
                continue;
            paths.Add(path);
        }

        for (int i = 0; i < paths.Count; i++)
        {
            for (int j = i + 1; j < paths.Count; j++)
            {
                Pathing.RunwayPath a = paths[i];
                Pathing.RunwayPath b = paths[j];
                // Coordinates are turned into world positions with the player data, and the
                // intersection test uses x and z only, so runways are found to cross in plan view
                // whatever their elevation.
                Vector3 aPos1 = TransformUtilities.TransformCoord(a.StartCoord, playerData);
                Vector3 aPos2 = TransformUtilities.TransformCoord(a.EndCoord, playerData);
                Vector3 bPos1 = TransformUtilities.TransformCoord(b.StartCoord, playerData);
                Vector3 bPos2 = TransformUtilities.TransformCoord(b.EndCoord, playerData);

                if (MathUtilities.TryGetSegmentIntersection(
                    new Vector2(aPos1.x, aPos1.z),
                    new Vector2(aPos2.x, aPos2.z),
                    new Vector2(bPos1.x, bPos1.z),
                    new Vector2(bPos2.x, bPos2.z),
                    out _,
                    out float localACrossing,
                    out float localBCrossing))
                {
                    // Each end of a is filed with b's fraction measured from b's start, and each
                    // end of b with a's fraction from a's start. Example: runways meeting 30%
                    // along b and 60% along a give both ends of a the value 0.3 and both ends of b
                    // the value 0.6.
                    AddRunwayCrossing(a.IdentifierStart, b, localBCrossing);
                    AddRunwayCrossing(a.IdentifierEnd, b, localBCrossing);
                    AddRunwayCrossing(b.IdentifierStart, a, localACrossing);
                    AddRunwayCrossing(b.IdentifierEnd, a, localACrossing);
                }
            }
        }
    }

    private void AddRunwayCrossing(string moverId, Pathing.RunwayPath other, float otherFractionFromStart)
    {
        // An empty identifier is not filed, so a runway end without an ID simply has no crossings.
        if (string.IsNullOrEmpty(moverId))
            return;

        // Lists are created lazily, so only identifiers with at least one crossing appear as keys
        // and lookups for others fail and return early in the callers.
        if (!runwayCrossingsById.TryGetValue(moverId, out var crossings))
        {
            crossings = new List<RunwayCrossing>();
            runwayCrossingsById[moverId] = crossings;
        }

        crossings.Add(new RunwayCrossing
        {
            Other = other,
            OtherFractionFromStart = otherFractionFromStart
        });
    }

    /// <summary>
    /// True if an arrival on a runway crossing <paramref name="runwayId"/> owns the intersection.
    /// </summary>
    /// <param name="runwayId">Runway the mover is using.</param>
    /// <param name="mover">Aircraft requesting the check (ourselves).</param>
    /// <param name="blocker">The arrival that owns the crossing, if any.</param>
    public bool IntersectionHeldByArrival(string runwayId, Aircraft mover, out Aircraft blocker)
    {
        blocker = null;

        // The static switch makes the whole check report no blocker.
        if (!UseRunwayIntersectionDeconfliction) return false;
        if (string.IsNullOrEmpty(runwayId))
            return false;
        if (!runwayCrossingsById.TryGetValue(runwayId, out var crossings) || crossings.Count == 0)
            return false;
        if (linkedAirportInstance == null)
            return false;

        PlayerData playerData = linkedAirportInstance.CommonData.PlayerData;

        // Crossings are checked in the order they were filed and the first owning arrival ends the
        // search, so with several crossings the blocker is the first one found, not the nearest.
        foreach (var crossing in crossings)
        {
            Pathing.RunwayPath other = crossing.Other;
            if (other == null)
                continue;

            // Only a crossing runway with an active arrival end can hold the intersection; when
            // both of its ends are active, the start end is taken as the threshold.
            bool arrivalAtStart = other.RunwayDetailsStart != null && other.RunwayDetailsStart.isActiveArrival;
            bool arrivalAtEnd = other.RunwayDetailsEnd != null && other.RunwayDetailsEnd.isActiveArrival;
            if (!arrivalAtStart && !arrivalAtEnd)
                continue;

            // Evaluate the runway from the arrival threshold towards the far end
            Vector3 runwayARrivalPos, runwayArrivalOtherEnd;
            float crossingFracFromRunwayArrival;
            if (arrivalAtStart)
            {
                runwayARrivalPos = TransformUtilities.TransformCoord(other.StartCoord, playerData);
                runwayArrivalOtherEnd = TransformUtilities.TransformCoord(other.EndCoord, playerData);
                crossingFracFromRunwayArrival = crossing.OtherFractionFromStart;
            }
            else
            {
                runwayARrivalPos = TransformUtilities.TransformCoord(other.EndCoord, playerData);
                runwayArrivalOtherEnd = TransformUtilities.TransformCoord(other.StartCoord, playerData);
                // The stored fraction counts from the start coordinate, so measuring from the end
                // threshold flips it: a crossing 0.3 from the start is 0.7 from the end.
                crossingFracFromRunwayArrival = 1f - crossing.OtherFractionFromStart;
            }
            if (CrossingOwnedByArrival(other, runwayARrivalPos, runwayArrivalOtherEnd,
                    crossingFracFromRunwayArrival, mover, out var thisBlocker))
            {
                blocker = thisBlocker;
                return true;
            }
        }

        return false;
    }

    private bool CrossingOwnedByArrival(Pathing.RunwayPath other,
        Vector3 thresholdPos, Vector3 farEndPos, float crossingFracFromThreshold,
        Aircraft mover, out Aircraft blocker)
    {
        // Ownership is judged with positions as fractions of the runway from the threshold (0) to
        // the far end (1); an arrival still short of the threshold has a negative fraction and
        // therefore has not passed the crossing.
        blocker = null;

        // An arrival owns the crossing while it hasn't passed it and its projected turnoff isn't before it

        Vector3 runwayVec = farEndPos - thresholdPos;
        float runwayLenSq = runwayVec.sqrMagnitude;
        // Projects a position onto the runway axis and divides by the squared length, giving 0 at
        // the threshold and 1 at the far end; it is only called after the zero-length guard below,
        // so the division never uses a near-zero length.
        float FracOf(Vector3 pos) =>
            Vector3.Dot(pos - thresholdPos, runwayVec) / runwayLenSq;

        bool Owns(Aircraft arrival)
        {
            if (arrival == null || arrival == mover)
                return false;
            // An arrival more than 0.02 of the runway past the crossing has already gone by it.
            // Example: with the crossing at 0.5, an arrival at 0.53 no longer owns it while one at
            // 0.51 still does.
            if (FracOf(arrival.WorldPosition.Position) > crossingFracFromThreshold + 0.02f)
                return false;
            // The arrival's projected turnoff point limits how far along the runway it will use
            float arrivalRunwayEndByFrac = 1f;
            // A valid projected turnoff shortens the stretch the arrival will use; a turnoff at or
            // behind the threshold (fraction 0 or less) is ignored and the whole runway is
            // assumed.
            WorldPosition projPoint = arrival.AircraftStateFlags.turnoffProjectionPointTraffic;
            if (projPoint != null && !projPoint.worldCoord.Equals(WorldCoordinate.invalidCoord))
            {
                float turnoffFrac = FracOf(projPoint.Position);
                if (turnoffFrac > 0f)
                    arrivalRunwayEndByFrac = turnoffFrac;
            }
            // A crossing beyond the turnoff plus 0.02 will not be reached by the arrival. Example:
            // a crossing at 0.5 is not owned when the turnoff is at 0.4, but is owned when the
            // turnoff is at 0.6.
            if (crossingFracFromThreshold > arrivalRunwayEndByFrac + 0.02f)
                return false;
            return true;
        }

        if (runwayLenSq <= 0.0001f)
            return false;

        // The candidate list is the shared buffer, so it is walked to the end here before any
        // other call can refill it.
        List<Aircraft> candidates = CollectCrossingArrivalCandidates(other, thresholdPos, mover);
        for (int i = 0; i < candidates.Count; i++)
        {
            if (Owns(candidates[i]))
            {
                blocker = candidates[i];
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the longest time in seconds until an arrival that owns a crossing on this runway reaches the intersection.
    /// 0 when nothing owns any crossings on this runway.
    /// </summary>
    public float ReturnCrossingArrivalClearSeconds(string runwayId, Aircraft mover)
    {
        if (!UseRunwayIntersectionDeconfliction) return 0f;
        if (string.IsNullOrEmpty(runwayId))
            return 0f;
        if (!runwayCrossingsById.TryGetValue(runwayId, out var crossings) || crossings.Count == 0)
            return 0f;
        if (linkedAirportInstance == null)
            return 0f;

        PlayerData playerData = linkedAirportInstance.CommonData.PlayerData;
        float maxClearSeconds = 0f;

        // Each crossing picks its threshold the same way as IntersectionHeldByArrival, and the
        // largest time over all crossings and candidates is returned, so the mover waits for the
        // last owning arrival to reach its intersection.
        foreach (var crossing in crossings)
        {
            Pathing.RunwayPath other = crossing.Other;
            if (other == null)
                continue;
            bool arrivalAtStart = other.RunwayDetailsStart != null && other.RunwayDetailsStart.isActiveArrival;
            bool arrivalAtEnd = other.RunwayDetailsEnd != null && other.RunwayDetailsEnd.isActiveArrival;
            if (!arrivalAtStart && !arrivalAtEnd)
                continue;

            Vector3 thresholdPos, farEndPos;
            float crossingFracFromThreshold;
            if (arrivalAtStart)
            {
                thresholdPos = TransformUtilities.TransformCoord(other.StartCoord, playerData);
                farEndPos = TransformUtilities.TransformCoord(other.EndCoord, playerData);
                crossingFracFromThreshold = crossing.OtherFractionFromStart;
            }
            else
            {
                thresholdPos = TransformUtilities.TransformCoord(other.EndCoord, playerData);
                farEndPos = TransformUtilities.TransformCoord(other.StartCoord, playerData);
                crossingFracFromThreshold = 1f - crossing.OtherFractionFromStart;
            }

            Vector3 runwayVec = farEndPos - thresholdPos;
            float runwayLenSq = runwayVec.sqrMagnitude;
            if (runwayLenSq <= 0.0001f)
                continue;

            // The world length divided by 0.1 is treated as meters, the same scale
            // CollectCrossingArrivalCandidates converts to nautical miles with 1852.
            float runwayLengthMeters = Mathf.Sqrt(runwayLenSq) / 0.1f;
            List<Aircraft> candidates = CollectCrossingArrivalCandidates(other, thresholdPos, mover);
            for (int i = 0; i < candidates.Count; i++)
            {
                Aircraft arrival = candidates[i];
                // The past-the-crossing and turnoff filters below are the same ones Owns applies
                // in CrossingOwnedByArrival, written out inline here.
                float arrivalFrac = Vector3.Dot(arrival.WorldPosition.Position - thresholdPos, runwayVec) / runwayLenSq;
                if (arrivalFrac > crossingFracFromThreshold + 0.02f)
                    continue;

                WorldPosition projPoint = arrival.AircraftStateFlags.turnoffProjectionPointTraffic;
                if (projPoint != null && !projPoint.worldCoord.Equals(WorldCoordinate.invalidCoord))
                {
                    float turnoffFrac = Vector3.Dot(projPoint.Position - thresholdPos, runwayVec) / runwayLenSq;
                    if (turnoffFrac > 0f && crossingFracFromThreshold > turnoffFrac + 0.02f)
                        continue;
                }

                // Distance is taken along the axis from the arrival to the crossing; an arrival
                // still on final has a negative fraction, so its distance includes the part before
                // the threshold. Example: crossing at 0.5, arrival at 0.1 on a 3000 m runway gives
                // 1200 m.
                float distanceMeters = (crossingFracFromThreshold - arrivalFrac) * runwayLengthMeters;
                // An arrival level with or just past the crossing, within the 0.02 tolerance kept
                // above, adds no waiting time.
                if (distanceMeters <= 0f)
                    continue;

                // A ground speed of 20 knots or less is replaced by the final approach speed, and
                // 130 knots is used when that is not positive, so the division below never uses a
                // zero speed.
                float approxSpeedKnots = arrival.AircraftData.GroundSpeedKnots;
                if (approxSpeedKnots <= 20f)
                    approxSpeedKnots = arrival.AircraftPerformanceData.arrivalLegs.finalApproachSpeed;
                if (approxSpeedKnots <= 0f)
                    approxSpeedKnots = 130f;

                // Knots times 0.5144444 gives meters per second; continuing the example, 140 knots
                // is about 72 m/s, so 1200 m clears in about 16.7 seconds.
                float metersPerSecond = approxSpeedKnots * 0.5144444f;
                float clearSeconds = distanceMeters / metersPerSecond;

                if (clearSeconds > maxClearSeconds)
                    maxClearSeconds = clearSeconds;
            }
        }

        return maxClearSeconds;
    }

    /// <summary>
    /// Departure-side instructions win: an aircraft with takeoff clearance or a line up and wait
    /// instruction does not count as an arrival even if a landing flag is still set.
    /// </summary>
    private static bool IsArrivalUsingRunway(Aircraft ac)
    {
        if (ac == null)
            return false;
        AircraftStateFlags flags = ac.AircraftStateFlags;
        if (flags.hasTakeoffClearance || flags.lineupAndWaitInstruction)
            return false;
        return flags.isLandingPhase || flags.hasLandingClearance || flags.hasLanded;
    }

    /// <summary>
    /// Reused by every call of CollectCrossingArrivalCandidates to avoid allocating, so each call
    /// overwrites the result of the previous one.
    /// </summary>
    private readonly List<Aircraft> crossingArrivalBuffer = new List<Aircraft>();

    private List<Aircraft> CollectCrossingArrivalCandidates(Pathing.RunwayPath other,
        Vector3 thresholdPos, Aircraft mover)
    {
        List<Aircraft> buffer = crossingArrivalBuffer;
        // Gathers aircraft that could own a crossing on the other runway: arrivals already on it
        // or on its takeoff/landing list, plus approaching aircraft within three nautical miles of
        // the threshold, each added once.
        buffer.Clear();

        if (aircraftOnRunway.TryGetValue(other, out var onOther))
        {
            foreach (var ac in onOther)
            {
                if (ac == mover)
                    continue;
                // IsArrivalUsingRunway also rejects null entries, so no separate null check is
                // needed in these two loops.
                if (!IsArrivalUsingRunway(ac))
                    continue;
                if (!buffer.Contains(ac))
                    buffer.Add(ac);
            }
        }
        if (aircraftTakeoffLandingRunways.TryGetValue(other, out var tolr))
        {
            foreach (var ac in tolr)
            {
                if (ac == mover)
                    continue;
                if (!IsArrivalUsingRunway(ac))
                    continue;
                if (!buffer.Contains(ac))
                    buffer.Add(ac);
            }
        }
        // Approaching aircraft skip the IsArrivalUsingRunway test; distance to the threshold alone
        // decides, converting world distance to meters and then to nautical miles. Example: 4000 m
        // is about 2.16 nm and is kept, 6000 m is about 3.24 nm and is skipped.
        if (aircraftApproaching.TryGetValue(other, out var approaching))
        {
            foreach (var ac in approaching)
            {
                if (ac == null || ac == mover || buffer.Contains(ac))
                    continue;
                float measuringDistanceMeters = Vector3.Distance(ac.WorldPosition.Position, thresholdPos) / 0.1f;
                if (measuringDistanceMeters / 1852f > crossRunwayLandingDistance) continue;
                buffer.Add(ac);
            }
        }

        return buffer;
    }

    // These have a buffer in NM where the runway is cleared
    public bool ReturnRunwayBlockedForCrossing(string id, Aircraft excludeFromSearch = null)
    {
        // Any aircraft on the runway list that is not under a line up and wait instruction blocks
        // a crossing outright.
        if (ReturnAircraftWithinRunwayBoundsTakeoffLanding(id, excludeFromSearch) > 0) return true;
        // Otherwise the first takeoff/landing entry blocks when it is on the ground, or when the
        // first landing-phase entry is within three nautical miles of the takeoff end; with no
        // landing-phase entry that distance is float.MaxValue and does not block.
        Aircraft takeoffLandingAircraft = ReturnHasAircraftTakingOffOrLanding(id, excludeFromSearch);
        return (takeoffLandingAircraft != null && (takeoffLandingAircraft.AircraftData.IsOnGround ||
            ReturnClosestAircraftLandingDistance(id, excludeFromSearch) <= crossRunwayLandingDistance));
    }

    public Aircraft ReturnHasAircraftTakingOffOrLanding(string runwayId, Aircraft excludeFromSearch = null)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return null;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return null;
        }

        if (!aircraftTakeoffLandingRunways.TryGetValue(path, out var list))
        {
            return null;
        }

        // Returns the first non-null entry in list order, not the closest, so the result depends
        // on the order aircraft were added.
        foreach (var aircraft in list)
        {
            if (aircraft == null) continue;
            if (excludeFromSearch != null && aircraft == excludeFromSearch) continue;
            return aircraft;
        }

        return null;
    }

    /// <summary>
    /// Returns an aircraft on the takeoff/landing list of this runway that is in the landing phase, or null if none.
    /// </summary>
    public Aircraft ReturnHasAircraftLanding(string runwayId, Aircraft excludeFromSearch = null)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return null;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return null;
        }

        if (!aircraftTakeoffLandingRunways.TryGetValue(path, out var list))
        {
            return null;
        }

        foreach (var aircraft in list)
        {
            if (aircraft == null) continue;
            if (excludeFromSearch != null && aircraft == excludeFromSearch) continue;
            if (aircraft.AircraftStateFlags.isLandingPhase) return aircraft;
        }

        return null;
    }

    /// <summary>
    /// True when another aircraft approaching or landing on this runway has landing clearance and is still airborne.
    /// </summary>
    public bool HasAircraftClearedToLand(string runwayId, Aircraft excludeFromSearch = null)
    {
        if (string.IsNullOrEmpty(runwayId))
            return false;

        if (!TryGetRunwayPath(runwayId, out var path))
            return false;

        // Both the approaching and takeoff/landing lists are searched because a cleared arrival
        // can sit in either; grounded aircraft are skipped so a landed aircraft still holding the
        // clearance flag does not count.
        if (aircraftApproaching.TryGetValue(path, out var approaching))
        {
            for (int i = 0; i < approaching.Count; i++)
            {
                var ac = approaching[i];
                if (ac == null) continue;
                if (excludeFromSearch != null && ac == excludeFromSearch) continue;
                if (!ac.AircraftStateFlags.hasLandingClearance) continue;
                if (ac.AircraftData.IsOnGround) continue;
                return true;
            }
        }

        if (aircraftTakeoffLandingRunways.TryGetValue(path, out var onRunway))
        {
            for (int i = 0; i < onRunway.Count; i++)
            {
                var ac = onRunway[i];
                if (ac == null) continue;
                if (excludeFromSearch != null && ac == excludeFromSearch) continue;
                if (!ac.AircraftStateFlags.hasLandingClearance) continue;
                if (ac.AircraftData.IsOnGround) continue;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when another airborne arrival with landing clearance is strictly closer to the landing point of
    /// <paramref name="runwayId"/> than <paramref name="queryAircraft"/>.
    /// </summary>
    public bool HasAircraftClearedToLandAhead(string runwayId, Aircraft queryAircraft)
    {
        if (string.IsNullOrEmpty(runwayId) || queryAircraft == null)
            return false;

        if (!TryGetRunwayPath(runwayId, out var path))
            return false;

        if (linkedAirport == null)
            return false;
        if (!linkedAirport.runwaysById.TryGetValue(runwayId, out var runwayDetails) || runwayDetails == null)
            return false;

        // Distances are measured from the landing coordinate of this end's runway details, so
        // unlike the path-level lists the answer depends on which end was asked for.
        WorldCoordinate landCoord = runwayDetails.ReturnLandCoord();
        float queryDist = TransformUtilities.WorldCoordDistanceMilesFloat(landCoord, queryAircraft.WorldPosition.worldCoord);

        if (aircraftApproaching.TryGetValue(path, out var approaching))
        {
            for (int i = 0; i < approaching.Count; i++)
            {
                var ac = approaching[i];
                if (ac == null || ac == queryAircraft) continue;
                if (!ac.AircraftStateFlags.hasLandingClearance) continue;
                if (ac.AircraftData.IsOnGround) continue;
                // Only strictly closer counts: an aircraft at exactly the query aircraft's
                // distance is not ahead.
                if (TransformUtilities.WorldCoordDistanceMilesFloat(landCoord, ac.WorldPosition.worldCoord) < queryDist)
                    return true;
            }
        }

        if (aircraftTakeoffLandingRunways.TryGetValue(path, out var onRunway))
        {
            for (int i = 0; i < onRunway.Count; i++)
            {
                var ac = onRunway[i];
                if (ac == null || ac == queryAircraft) continue;
                if (!ac.AircraftStateFlags.hasLandingClearance) continue;
                if (ac.AircraftData.IsOnGround) continue;
                if (TransformUtilities.WorldCoordDistanceMilesFloat(landCoord, ac.WorldPosition.worldCoord) < queryDist)
                    return true;
            }
        }

        return false;
    }

    public int ReturnAircraftLandingCount(string runwayId)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return 0;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return 0;
        }

        if (!aircraftTakeoffLandingRunways.TryGetValue(path, out var list))
        {
            return 0;
        }

        int count = 0;
        foreach (var aircraft in list)
        {
            if (aircraft == null) continue;
            // Only landing-phase entries are counted, so departures on the same list do not raise
            // this count.
            if (!aircraft.AircraftStateFlags.isLandingPhase) continue;
            count++;
        }

        return count;
    }

    /// <summary>
    /// Count of aircraft in the landing phase (as in <see cref="ReturnAircraftLandingCount"/>) that also hold landing clearance.
    /// </summary>
    public int ReturnAircraftClearedLandingCount(string runwayId)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return 0;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return 0;
        }

        if (!aircraftTakeoffLandingRunways.TryGetValue(path, out var list))
        {
            return 0;
        }

        int count = 0;
        foreach (var aircraft in list)
        {
            if (aircraft == null) continue;
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (!flags.isLandingPhase) continue;
            if (!flags.hasLandingClearance) continue;
            count++;
        }

        return count;
    }

    /// <summary>
    /// Approaching aircraft on runway-end <paramref name="runwayId"/> that are not blocked from landing.
    /// </summary>
    public int ReturnAircraftApproachingCount(string runwayId, Aircraft excludeAircraft = null)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return 0;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return 0;
        }

        if (!aircraftApproaching.TryGetValue(path, out var list))
        {
            return 0;
        }

        int count = 0;
        foreach (var aircraft in list)
        {
            if (aircraft == null) continue;
            if (excludeAircraft != null && aircraft == excludeAircraft) continue;
            // Aircraft flagged blockedRunwayOnLanding are left out, unlike
            // ReturnApproachingAircraftCount, which counts every non-null approaching aircraft.
            if (aircraft.AircraftStateFlags.blockedRunwayOnLanding) continue;
            count++;
        }

        return count;
    }

    /// <summary>
    /// Adds non-blocked aircraft approaching runway <paramref name="runwayId"/> to <paramref name="buffer"/>.
    /// </summary>
    public void CollectAircraftApproaching(string runwayId, List<Aircraft> buffer)
    {
        if (string.IsNullOrEmpty(runwayId) || buffer == null)
            return;

        if (!TryGetRunwayPath(runwayId, out var path))
            return;

        if (!aircraftApproaching.TryGetValue(path, out var list))
            return;

        foreach (var aircraft in list)
        {
            if (aircraft == null) continue;
            if (aircraft.AircraftStateFlags.blockedRunwayOnLanding) continue;
            // Appends to the caller's buffer without clearing it first.
            buffer.Add(aircraft);
        }
    }

    /// <summary>
    /// True if the aircraft lies within the runway's width (plus buffer) of the runway centreline.
    /// </summary>
    public static bool ReturnIsAircraftOnRunway(Aircraft aircraft, RunwayDetails runway, PlayerData playerData, float bufferFeet = 30f)
    {
        Vector3 start = runway.ReturnLandPos(playerData);
        Vector3 end = runway.ReturnEndPos(playerData);
        Vector3 position = aircraft.WorldPosition.Position;
        // The aircraft position is reduced to its closest point on the line from the landing
        // position to the end position, and DistanceWithinFeet tests the gap between the two
        // against the runway width with the buffer added.
        Vector3 closestPoint = TransformUtilities.PointAlongPath(start, end, position);
        return PositionUtilities.DistanceWithinFeet(runway.widthFeet, position, closestPoint, bufferFeet);
    }

    /// <summary>
    /// Number of approaching aircraft delayed for VFR circuit on this runway path.
    /// </summary>
    public int ReturnAircraftDelayedForVfrCount(string runwayId)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return 0;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return 0;
        }

        if (!aircraftApproaching.TryGetValue(path, out var list))
        {
            return 0;
        }

        int count = 0;
        foreach (var aircraft in list)
        {
            if (aircraft == null) continue;
            if (aircraft.AircraftStateFlags.blockedRunwayOnLanding) continue;
            // Counted only when the aircraft is also not blocked from landing, matching
            // ReturnAircraftApproachingCount.
            if (!aircraft.AircraftStateFlags.delayedForVfrCircuit) continue;
            count++;
        }

        return count;
    }


    public void TryAddAircraftToApproaching(string runwayId, Aircraft aircraft)
    {
        if (aircraft == null || string.IsNullOrEmpty(runwayId))
        {
            return;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return;
        }

        // Removing from every other path first keeps the aircraft in at most one approaching list,
        // so reassigning an arrival to another runway moves it instead of duplicating it.
        foreach (var kvp in aircraftApproaching)
        {
            if (kvp.Key != path)
            {
                kvp.Value.Remove(aircraft);
            }
        }

        if (!aircraftApproaching.TryGetValue(path, out var list))
        {
            return;
        }
        // Adding twice to the same path is a no-op, which keeps the counts from double-counting an
        // aircraft.
        if (list.Contains(aircraft))
        {
            return;
        }
        list.Add(aircraft);
    }

    /// <summary>
    /// Removes <paramref name="aircraft"/> from approaching on <paramref name="runwayId"/> only.
    /// </summary>
    public void TryRemoveAircraftApproaching(string runwayId, Aircraft aircraft)
    {
        if (aircraft == null || string.IsNullOrEmpty(runwayId))
        {
            return;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return;
        }

        if (!aircraftApproaching.TryGetValue(path, out var list))
        {
            return;
        }

        list.Remove(aircraft);
    }

    /// <summary>
    /// Unlike ReturnAircraftApproachingCount, blocked aircraft are counted and an unknown ID
    /// returns 0 without a log entry.
    /// </summary>
    public int ReturnApproachingAircraftCount(string runwayId, Aircraft excludeAircraft = null)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return 0;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            return 0;
        }

        if (!aircraftApproaching.TryGetValue(path, out var list))
        {
            return 0;
        }

        int count = 0;
        foreach (var aircraft in list)
        {
            if (aircraft == null) continue;
            if (excludeAircraft != null && aircraft == excludeAircraft) continue;
            count++;
        }

        return count;
    }

    /// <summary>
    /// Distance in nautical miles from the takeoff end of the runway to the first landing aircraft on its
    /// takeoff/landing list. Returns float.MaxValue if no qualifying aircraft or id unknown.
    /// </summary>
    public float ReturnClosestAircraftLandingDistance(string runwayId, Aircraft excludeFromSearch)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return float.MaxValue;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return float.MaxValue;
        }

        if (!aircraftTakeoffLandingRunways.TryGetValue(path, out var list))
        {
            return float.MaxValue;
        }


        // ReturnStartEndPoints returns takeoff and landing order for the runway
        Vector3 takeoffPos = path.ReturnStartEndPoints(runwayId, false)[0];

        // Holds the first landing-phase entry in list order; no distances are compared when
        // choosing it.
        Aircraft furthestFromTakeoff = null;

        // Look for the first item in the list of aircraft that fit criteria.
        foreach (var aircraft in list)
        {
            if (aircraft == null) continue;
            if (excludeFromSearch != null && aircraft == excludeFromSearch) continue;
            if (!aircraft.AircraftStateFlags.isLandingPhase) continue;
            furthestFromTakeoff = aircraft;
            break;
        }

        if (furthestFromTakeoff != null)
        {
            // Uses the aircraft's transform position; world distance divided by 0.1 is converted
            // as meters to nautical miles, so 5556 m gives 3 nm, exactly the
            // crossRunwayLandingDistance limit.
            float distance = TransformUtilities.MetersToNauticalMiles(Vector3.Distance(takeoffPos, furthestFromTakeoff.transform.position) / 0.1f);
            return distance;
        }

        return float.MaxValue;
    }

    public void ClearApproachingAircraft()
    {
        // Empties the lists but keeps one per path, so later adds still find their path key.
        foreach (var kvp in aircraftApproaching)
        {
            kvp.Value.Clear();
        }
    }

    /// <summary>
    ///  Adds aircraft to the "Assigned" aircraft list for runwayId, removing it from the other runways' assigned lists.
    ///  The aircraft has been ordered to land but is not yet approaching.
    /// </summary>
    public void TryAddAircraftToAssigned(string runwayId, Aircraft aircraft)
    {
        if (aircraft == null || string.IsNullOrEmpty(runwayId))
        {
            return;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return;
        }

        // Same move-not-duplicate rule as the approaching list: the aircraft is taken off every
        // other path before being added here.
        foreach (var kvp in aircraftAssigned)
        {
            if (kvp.Key != path)
            {
                kvp.Value.Remove(aircraft);
            }
        }

        if (!aircraftAssigned.TryGetValue(path, out var list))
        {
            return;
        }
        if (list.Contains(aircraft))
        {
            return;
        }
        list.Add(aircraft);
    }

    /// <summary>
    /// Removes <paramref name="aircraft"/> from assigned on <paramref name="runwayId"/> only.
    /// </summary>
    public void TryRemoveAircraftAssigned(string runwayId, Aircraft aircraft)
    {
        if (aircraft == null || string.IsNullOrEmpty(runwayId))
        {
            return;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return;
        }

        if (!aircraftAssigned.TryGetValue(path, out var list))
        {
            return;
        }

        list.Remove(aircraft);
    }

    public int ReturnAircraftAssignedToRunwayCount(string runwayId)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return 0;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return 0;
        }

        if (!aircraftAssigned.TryGetValue(path, out var list))
        {
            return 0;
        }

        return list.Count;
    }

    /// <summary>
    /// Returns the distance in miles from aircraftCoord to the closest aircraft assigned to the runway.
    /// Returns float.MaxValue if no aircraft assigned to that runway
    /// </summary>
    public float ReturnAircraftAssignedToRunwayClosestDistance(string runwayId, WorldCoordinate aircraftCoord)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return float.MaxValue;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return float.MaxValue;
        }

        if (!aircraftAssigned.TryGetValue(path, out var list))
        {
            return float.MaxValue;
        }

        float smallestDistance = float.MaxValue;

        foreach (var aircraftInList in list)
        {
            if (aircraftInList == null) continue;

            // WorldCoordDistanceMilesFloat gives miles; the minimum over all non-null entries is
            // returned, with float.MaxValue meaning nothing was assigned.
            float feetDistance = TransformUtilities.WorldCoordDistanceMilesFloat(aircraftCoord, aircraftInList.WorldPosition.worldCoord);

            if (feetDistance < smallestDistance)
            {
                smallestDistance = feetDistance;
            }
        }

        return smallestDistance;
    }

    /// <summary>
    /// Weighted assigned arrival count for runway selection:
    /// an aircraft at the airport counts 1, 0.5 at 10 mi, edging down to 0 at 20 mi.
    /// </summary>
    public float ReturnAircraftAssignedToRunwayWeightedScore(string runwayId, WorldCoordinate airportCoord)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return 0f;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            return 0f;
        }

        if (!aircraftAssigned.TryGetValue(path, out var list))
        {
            return 0f;
        }

        // Weighted score on assigned-but-not-yet-landed arrivals. Each counts as ~1 when closest,
        // and drops to 0 once back past ~20 mi from the airport.
        const float weightedRadiusMiles = 20f;
        float score = 0f;

        foreach (var aircraftInList in list)
        {
            if (aircraftInList == null) continue;

            float distanceMiles = TransformUtilities.WorldCoordDistanceMilesFloat(airportCoord, aircraftInList.WorldPosition.worldCoord);
            if (distanceMiles >= weightedRadiusMiles) continue;

            // Linear weight from 1 at zero distance down to 0 at 20 miles: an arrival at 5 miles
            // adds 0.75 and one at 15 adds 0.25, so together they score 1.0; anything at 20 miles
            // or more was skipped above.
            score += 1f - (distanceMiles / weightedRadiusMiles);
        }

        return score;
    }

    public void ClearAssignedAircraft()
    {
        // Keeps each path's list and only empties it, so later adds still find their path key.
        foreach (var kvp in aircraftAssigned)
        {
            kvp.Value.Clear();
        }
    }

    public void TryAddAircraftToDeparting(string runwayId, Aircraft aircraft)
    {
        if (aircraft == null || string.IsNullOrEmpty(runwayId))
        {
            return;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return;
        }

        // An aircraft departs from at most one runway path; adding it here takes it off every
        // other path's departing list.
        foreach (var kvp in aircraftDeparting)
        {
            if (kvp.Key != path)
            {
                kvp.Value.Remove(aircraft);
            }
        }

        if (!aircraftDeparting.TryGetValue(path, out var list))
        {
            return;
        }
        if (list.Contains(aircraft))
        {
            return;
        }
        list.Add(aircraft);
    }

    /// <summary>
    /// Removes <paramref name="aircraft"/> from departing on <paramref name="runwayId"/> only.
    /// </summary>
    public void TryRemoveAircraftDeparting(string runwayId, Aircraft aircraft)
    {
        if (aircraft == null || string.IsNullOrEmpty(runwayId))
        {
            return;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return;
        }

        if (!aircraftDeparting.TryGetValue(path, out var list))
        {
            return;
        }

        list.Remove(aircraft);
    }

    public void ClearDepartingAircraft()
    {
        foreach (var kvp in aircraftDeparting)
        {
            kvp.Value.Clear();
        }
    }

    #region Departure Queue
    // The departure queue orders aircraft ready for departure on each runway path.
    // Entries leave the queue when they are handed off to line up / take off, once they roll,
    // or when they become airborne or parked.

    /// <summary>
    /// Appends the aircraft to the departure queue of <paramref name="runwayId"/>, removing it from the queues of other runways.
    /// </summary>
    /// <param name="runwayId"></param>
    /// <param name="aircraft"></param>
    public void TryAddAircraftToDepartureQueue(string runwayId, Aircraft aircraft)
    {
        if (aircraft == null || string.IsNullOrEmpty(runwayId)) return;

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return;
        }

        foreach (var kvp in aircraftDepartureQueue)
        {
            if (kvp.Key != path)
            {
                kvp.Value.Remove(aircraft);
            }
        }

        if (!aircraftDepartureQueue.TryGetValue(path, out var list))
        {
            return;
        }
        // An aircraft already queued keeps its place; re-adding it never moves it to the back.
        if (list.Contains(aircraft))
        {
            return;
        }
        list.Add(aircraft);
    }

    /// <summary>
    /// Queue-stall escape hatch for the hold-short gate.
    /// When readyAircraft waits at the hold line, it is moved ahead of the run of preceding queue entries that
    /// share its hold-short point, are not themselves waiting there, and whose remaining taxi distance hasn't
    /// shrunk for queueFrontStallSeconds.
    /// </summary>
    /// <returns>
    /// true only when readyAircraft was moved forward in the queue; false otherwise (not queued, already at the front,
    /// not waiting at hold short, no hold-short point, or nothing eligible ahead).
    /// </returns>
    public bool TryPromoteReadyAtHoldShort(string runwayId, Aircraft readyAircraft)
    {
        if (readyAircraft == null || string.IsNullOrEmpty(runwayId)) return false;
        if (!TryGetRunwayPath(runwayId, out var path)) return false;
        if (!aircraftDepartureQueue.TryGetValue(path, out var list)) return false;

        int readyIndex = list.IndexOf(readyAircraft);
        // Index 0 is already the front and -1 means not queued; in both cases nothing moves.
        if (readyIndex <= 0) return false;
        if (!readyAircraft.AircraftStateFlags.isWaitingRunwayHoldShort) return false;

        // The hold-short point is the aircraft's final taxi point; queue entries ahead must share
        // it, compared by InstanceId.
        Pathing.TaxiPoint holdShort = readyAircraft.AircraftStateFlags.finalTaxiPoint;
        if (holdShort == null) return false;

        // Walk forward through the slots ahead of readyAircraft while they are stalled
        // at the same hold-short point and not waiting at the line themselves.
        int insertAt = readyIndex;
        // Scans towards the front, widening the jump while each slot is null or a stalled,
        // non-waiting aircraft bound for the same hold line, and stops at the first slot that is
        // not. Example: queue A, B, C, R with R waiting at line H, B and C bound for H, stalled
        // and not waiting, A bound elsewhere: insertAt goes 2 then 1 and the queue becomes A, R,
        // B, C.
        for (int i = readyIndex - 1; i >= 0; i--)
        {
            Aircraft candidate = list[i];
            if (candidate == null)
            {
                // Null slots are stepped over so they do not halt the promotion.
                insertAt = i;
                continue;
            }
            var candFlags = candidate.AircraftStateFlags;
            bool sameHoldShort = candFlags.finalTaxiPoint != null
                                 && candFlags.finalTaxiPoint.InstanceId == holdShort.InstanceId;
            // Evaluation order matters: IsQueueAircraftStalled is reached only for same-line,
            // non-waiting candidates, and its first call for an aircraft starts that aircraft's
            // timer and reports not stalled, so an aircraft is jumped only after it has been
            // observed for queueFrontStallSeconds.
            if (!sameHoldShort || candFlags.isWaitingRunwayHoldShort || !IsQueueAircraftStalled(candidate))
                break;
            insertAt = i;
        }

        if (insertAt >= readyIndex) return false;

        // Removal comes before insertion; because insertAt is below readyIndex, removing first
        // does not shift the target slot.
        list.RemoveAt(readyIndex);
        list.Insert(insertAt, readyAircraft);

        string readyCallsign = readyAircraft.FlightPlan?.planCallsign ?? "<no-cs>";
        string holdShortId = holdShort.ReturnFirstConnectionWithIcao() ?? "NULL";
        EventLogger.Log(
            $"[DepartureQueue] HOLDSHORT_PROMOTE {runwayId} {readyCallsign}(ftp={holdShortId}) {readyIndex}->{insertAt} past {readyIndex - insertAt} stalled same-hold-short aircraft",
            false);
        return true;
    }

    private bool IsQueueAircraftStalled(Aircraft aircraft)
    {
        // This check has a side effect: it records the first distance seen and refreshes the
        // record only when the remaining distance drops by more than 0.5. Example: first seen at
        // 100 at time 10, a reading of 99.8 at time 20 is no progress, and at time 40 the 30
        // seconds since time 10 make it stalled.
        float distance = ReturnRemainingTaxiDistance(aircraft);

        // First sighting starts the timer.
        if (!queueProgressTracker.TryGetValue(aircraft, out var record))
        {
            queueProgressTracker[aircraft] = (distance, Time.time);
            return false;
        }

        // Any measurable progress resets the timer.
        const float progressEpsilon = 0.5f; // remaining-distance must drop by more than this
        // A rising distance does not reset the record, and float.MaxValue from an aircraft without
        // a taxi path never counts as progress against an earlier float.MaxValue, since
        // subtracting 0.5 leaves it unchanged in float precision.
        if (distance < record.lastDistance - progressEpsilon)
        {
            queueProgressTracker[aircraft] = (distance, Time.time);
            return false;
        }

        return Time.time - record.lastProgressTime >= queueFrontStallSeconds;
    }

    /// <summary>
    /// Sum of the segment lengths along the aircraft's current taxi path;
    /// float.MaxValue when there is no taxi path.
    /// </summary>
    private float ReturnRemainingTaxiDistance(Aircraft aircraft)
    {
        List<Pathing.TaxiPoint> taxiPath =
            aircraft.AILogicController?.SplineController?.TaxiPath;
        if (taxiPath == null || taxiPath.Count < 2)
            return float.MaxValue;

        // The sum covers every segment from the first taxi point to the last rather than from the
        // aircraft's position, so the result changes only when the taxi path's points change.
        float remaining = 0f;
        for (int i = 1; i < taxiPath.Count; i++)
            remaining += Vector3.Distance(taxiPath[i - 1].Position, taxiPath[i].Position);
        return remaining;
    }

    /// <summary>
    /// True when an aircraft in the departure queue for runwayId is VFR, ready for departure, but without takeoff clearance.
    /// </summary>
    public bool HasVfrDepartureWaiting(string runwayId)
    {
        if (string.IsNullOrEmpty(runwayId)) return false;
        if (!TryGetRunwayPath(runwayId, out var path)) return false;
        if (!aircraftDepartureQueue.TryGetValue(path, out var list)) return false;
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] == null) continue;
            var flags = list[i].AircraftStateFlags;
            // Only VFR aircraft that are ready but still without takeoff clearance count.
            if (flags.isVfr && flags.isReadyForDeparture && !flags.hasTakeoffClearance) return true;
        }
        return false;
    }

    /// <summary>
    /// Removes <paramref name="aircraft"/> from the departure queue on <paramref name="runwayId"/>.
    /// Operates only on the queue -- does not touch aircraftOnRunway or aircraftDeparting.
    /// </summary>
    public void TryRemoveAircraftFromDepartureQueue(string runwayId, Aircraft aircraft)
    {
        if (aircraft == null || string.IsNullOrEmpty(runwayId)) return;

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return;
        }

        if (!aircraftDepartureQueue.TryGetValue(path, out var list)) return;
        if (list.IndexOf(aircraft) < 0) return; // not queued -> no-op
        list.Remove(aircraft);
        // The stall record is dropped with the queue entry, so if the aircraft is queued again its
        // stall timer restarts from its next first sighting.
        queueProgressTracker.Remove(aircraft);
    }

    /// <summary>
    /// Counts departures on the runway surface that are not yet rolling: lined up and waiting, cleared but below 50 knots,
    /// or backtracking without takeoff clearance.
    /// </summary>
    public int ReturnDepartingNotYetRollingCount(string runwayId)
    {
        if (string.IsNullOrEmpty(runwayId)) return 0;
        if (!TryGetRunwayPath(runwayId, out var path)) return 0;
        if (!aircraftOnRunway.TryGetValue(path, out var list)) return 0;

        int count = 0;
        for (int i = 0; i < list.Count; i++)
        {
            var aircraft = list[i];
            if (aircraft == null) continue;
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            // Arrivals on the runway are excluded before the departure-side tests.
            if (flags.isLandingPhase || flags.hasLanded) continue;

            // pre-takeoff: holding on the runway awaiting clearance/lineup
            bool preTakeoff = (flags.lineupAndWaitInstruction && !flags.hasTakeoffClearance)
                              || (flags.hasTakeoffClearance && aircraft.AircraftData.GroundSpeedKnots < 50)
                              || (flags.hasBacktrackInstruction && !flags.hasTakeoffClearance);
            if (preTakeoff) count++;
        }
        return count;
    }

    /// <summary>
    /// True if aircraftA sits ahead of (or at the same slot as) aircraftB in the departure queue for runwayId.
    /// </summary>
    public bool ReturnIsAircraftAheadInDepartureQueue(string runwayId, Aircraft aircraftA, Aircraft aircraftB)
    {
        if (aircraftA == null || aircraftB == null || string.IsNullOrEmpty(runwayId)) return false;
        if (!TryGetRunwayPath(runwayId, out var path)) return false;
        if (!aircraftDepartureQueue.TryGetValue(path, out var list)) return false;

        int idxA = list.IndexOf(aircraftA);
        int idxB = list.IndexOf(aircraftB);
        if (idxA < 0 || idxB < 0) return false;
        // The less-or-equal makes an aircraft count as ahead of itself when A and B are the same.
        return idxA <= idxB;
    }
    #endregion

    public int ReturnAircraftDepartingFromRunwayCount(string runwayId)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return 0;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return 0;
        }

        if (!aircraftDeparting.TryGetValue(path, out var list))
        {
            return 0;
        }

        // Simple count of all aircraft departing from runway id
        return list.Count;
    }

    /// <summary>
    /// Returns number of aircraft in the departure queue of a runway that have neither takeoff clearance nor a line up and wait instruction
    /// </summary>
    /// <returns></returns>
    public int ReturnWaitingDepartureCount(string runwayId)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return 0;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            return 0;
        }

        // Key search in the departure queue
        if (!aircraftDepartureQueue.TryGetValue(path, out var list))
        {
            return 0;
        }

        int count = 0;
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] == null) continue;

            var flags = list[i].AircraftStateFlags;
            // Aircraft already cleared for takeoff or told to line up and wait are no longer
            // waiting, so only those with neither are counted.
            if (!flags.hasTakeoffClearance && !flags.lineupAndWaitInstruction) count++;
        }

        return count;
    }

    /// <summary>
    /// 1-based departure queue position for <paramref name="aircraft"/> on <paramref name="runwayId"/>: 1 means the aircraft is at the head
    /// of the queue. Returns 1 when the runway is unknown, the aircraft is null, it has no queue entry or isReadyForDeparture is false.
    /// </summary>
    public int ReturnDepartureQueuePosition(string runwayId, Aircraft aircraft)
    {
        // Every fallback returns 1, so callers see an unqueued or not-ready aircraft as if it were
        // first in line.
        if (aircraft == null || string.IsNullOrEmpty(runwayId)) return 1;
        if (!TryGetRunwayPath(runwayId, out var path)) return 1;
        // Only aircraft ready for departure are polled against the queue
        if (!aircraft.AircraftStateFlags.isReadyForDeparture) return 1;
        if (!aircraftDepartureQueue.TryGetValue(path, out var list)) return 1;

        int idx = list.IndexOf(aircraft);
        if (idx < 0) return 1;
        return idx + 1;
    }

    /// <summary>
    /// Live departure queue list for runway, or <c>null</c> if the runway id is unknown. Callers may use it to
    /// reorder entries.
    /// </summary>
    public List<Aircraft> ReturnDepartureQueueList(string runwayId)
    {
        if (string.IsNullOrEmpty(runwayId)) return null;
        if (!TryGetRunwayPath(runwayId, out var path)) return null;
        if (!aircraftDepartureQueue.TryGetValue(path, out var list)) return null;
        // The live list is returned, not a copy; reordering it changes the queue that the
        // promotion and position methods read, and Update and the sweep may remove entries from
        // it.
        return list;
    }

    /// <summary>
    /// Closest approaching aircraft to this runway end and its distance in miles, rounded to a whole number.
    /// </summary>
    public (Aircraft closestIncoming, int distanceInFeet) ReturnClosestIncomingAircraft(string runwayId)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return (null, 0);
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return (null, 0);
        }

        if (!aircraftApproaching.TryGetValue(path, out var list) || list.Count == 0)
        {
            return (null, 0);
        }

        // Coordinate of the runway end matching runwayId
        WorldCoordinate arrivalRunwayCoord;
        // Distances are taken from the end named by runwayId: StartCoord when it is the start
        // identifier, EndCoord otherwise.
        if (path.IdentifierStart == runwayId)
            arrivalRunwayCoord = path.StartCoord;
        else
            arrivalRunwayCoord = path.EndCoord;
        if (arrivalRunwayCoord.Equals(WorldCoordinate.invalidCoord))
        {
            return (null, 0);
        }

        Aircraft closest = null;
        float bestFeet = float.MaxValue;

        foreach (var aircraft in list)
        {
            if (aircraft == null) continue;

            // The value comes from WorldCoordDistanceMilesFloat and is rounded with
            // Mathf.RoundToInt for the second tuple item, so 2.6 becomes 3 and 2.5 becomes 2,
            // since halves round to even.
            float distFeet = TransformUtilities.WorldCoordDistanceMilesFloat(arrivalRunwayCoord, aircraft.WorldPosition.worldCoord);
            if (distFeet < bestFeet)
            {
                bestFeet = distFeet;
                closest = aircraft;
            }
        }

        if (closest != null)
            return (closest, UnityEngine.Mathf.RoundToInt(bestFeet));
        
        return (null, 0);
    }
    
    /// <summary>Returns the closest approaching aircraft and its distance in miles for the runway</summary>
    /// <param name="runwayId"></param>
    /// <param name="excludeAircraft">Aircraft left out of the search</param>
    /// <returns></returns>
    public (Aircraft closestIncoming, float distanceMiles) ReturnClosestIncomingAircraft(string runwayId, Aircraft excludeAircraft)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return (null, 0);
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            return (null, 0);
        }

        if (!aircraftApproaching.TryGetValue(path, out var list) || list.Count == 0)
        {
            return (null, 0);
        }

        // Coordinate of the runway end matching runwayId
        WorldCoordinate arrivalRunwayCoord;
        if (path.IdentifierStart == runwayId)
            arrivalRunwayCoord = path.StartCoord;
        else
            arrivalRunwayCoord = path.EndCoord;
        if (arrivalRunwayCoord.Equals(WorldCoordinate.invalidCoord))
        {
            return (null, 0);
        }

        Aircraft closest = null;
        float bestDistMiles = float.MaxValue;

        foreach (var aircraft in list)
        {
            if (aircraft == null) continue;
            // Passing null as excludeAircraft excludes nothing, because null entries were already
            // skipped.
            if (aircraft == excludeAircraft) continue;
            float mi = TransformUtilities.WorldCoordDistanceMilesFloat(arrivalRunwayCoord, aircraft.WorldPosition.worldCoord);
            if (mi < bestDistMiles)
            {
                bestDistMiles = mi;
                closest = aircraft;
            }
        }

        if (closest != null)
        {
            return (closest, bestDistMiles);
        }

        return (null, 0);
    }

    /// <summary>
    /// Returns the closest incoming aircraft to the runway (miles) and its
    /// ground speed in knots (falls back to the arrival-leg final approach speed
    /// when the ground speed is zero).
    /// </summary>
    public (Aircraft closestIncoming, float distanceMiles, int groundSpeedKnots) ReturnClosestIncomingAircraftWithSpeed(string runwayId)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return (null, 0f, 0);
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            return (null, 0f, 0);
        }

        if (!aircraftApproaching.TryGetValue(path, out var list) || list.Count == 0)
        {
            return (null, 0f, 0);
        }

        // Coordinate of the runway end matching runwayId
        WorldCoordinate arrivalRunwayCoord;
        if (path.IdentifierStart == runwayId)
            arrivalRunwayCoord = path.StartCoord;
        else
            arrivalRunwayCoord = path.EndCoord;
        if (arrivalRunwayCoord.Equals(WorldCoordinate.invalidCoord))
        {
            return (null, 0f, 0);
        }

        Aircraft closest = null;
        float bestDistMiles = float.MaxValue;

        foreach (var aircraft in list)
        {
            if (aircraft == null) continue;
            float mi = TransformUtilities.WorldCoordDistanceMilesFloat(arrivalRunwayCoord, aircraft.WorldPosition.worldCoord);
            if (mi < bestDistMiles)
            {
                bestDistMiles = mi;
                closest = aircraft;
            }
        }

        if (closest == null)
        {
            return (null, 0f, 0);
        }

        // A ground speed of zero or less falls back to the final approach speed from performance
        // data.
        int speed = closest.AircraftData.GroundSpeedKnots;
        if (speed <= 0)
        {
            speed = closest.AircraftPerformanceData.arrivalLegs.finalApproachSpeed;
        }

        return (closest, bestDistMiles, speed);
    }

    /// <summary>
    /// Closest airborne aircraft assigned to the runway, its distance in miles and its final approach speed.
    /// </summary>
    public (Aircraft closestAssigned, float distanceMiles, int groundSpeedKnots) ReturnClosestAssignedAircraftWithSpeed(string runwayId)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return (null, 0f, 0);
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            return (null, 0f, 0);
        }

        if (!aircraftAssigned.TryGetValue(path, out var list) || list.Count == 0)
        {
            return (null, 0f, 0);
        }

        // Coordinate of the runway end matching runwayId
        WorldCoordinate arrivalRunwayCoord;
        if (path.IdentifierStart == runwayId)
            arrivalRunwayCoord = path.StartCoord;
        else
            arrivalRunwayCoord = path.EndCoord;
        if (arrivalRunwayCoord.Equals(WorldCoordinate.invalidCoord))
        {
            return (null, 0f, 0);
        }

        Aircraft closest = null;
        float bestDistMiles = float.MaxValue;

        foreach (var aircraft in list)
        {
            if (aircraft == null) continue;
            // Grounded assigned aircraft are skipped; the speed returned below is always the final
            // approach speed, not the current ground speed.
            if (aircraft.AircraftData.IsOnGround) continue;
            float mi = TransformUtilities.WorldCoordDistanceMilesFloat(arrivalRunwayCoord, aircraft.WorldPosition.worldCoord);
            if (mi < bestDistMiles)
            {
                bestDistMiles = mi;
                closest = aircraft;
            }
        }

        if (closest == null)
        {
            return (null, 0f, 0);
        }

        int speed = closest.AircraftPerformanceData.arrivalLegs.finalApproachSpeed;
        return (closest, bestDistMiles, speed);
    }

    public int ReturnAircraftTakeoffCount(string runwayId)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return 0;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return 0;
        }

        if (!aircraftTakeoffLandingRunways.TryGetValue(path, out var list))
        {
            return 0;
        }

        int count = 0;
        foreach (var aircraft in list)
        {
            if (aircraft == null) continue;
            if (!aircraft.AircraftStateFlags.hasTakeoffClearance) continue;
            count++;
        }

        return count;
    }

    /// <summary>
    /// True if another aircraft taking off or landing on the runway lies ahead of <paramref name="aircraftA"/>'s heading.
    /// </summary>
    public bool ReturnRunwayHasAircraftTakeoffLandingsQueryDirection(string runwayId, Aircraft aircraftA)
    {
        // Unity's boolean conversion treats a destroyed aircraft as false, the same test the loop
        // applies to list entries.
        if (!aircraftA)
        {
            return false;
        }

        if (string.IsNullOrEmpty(runwayId))
        {
            return false;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return false;
        }

        if (!aircraftTakeoffLandingRunways.TryGetValue(path, out var list))
        {
            return false;
        }

        foreach (var aircraft in list)
        {
            if (!aircraft) continue;
            if (aircraft == aircraftA) continue;
            Vector3 heading = PositionUtilities.ReturnVectorFromHeading(aircraftA.AircraftData.HeadingTrue);
            Vector3 toOther = (aircraft.transform.position - aircraftA.transform.position).normalized;
            // A non-negative dot product of the heading vector and the direction to the other
            // aircraft places it within 90 degrees either side of the heading, which counts as
            // ahead; an aircraft exactly abeam counts too.
            if (Vector3.Dot(heading, toOther) < 0f) continue;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Removes the aircraft from every runway collection.
    /// </summary>
    public void CleanupOnAircraftRemoval(Aircraft aircraft)
    {
        if (aircraft == null)
        {
            return;
        }

        // Every per-path collection and the bounds flag set lose this aircraft, so no runway list
        // keeps a reference after removal.
        foreach (var kvp in aircraftTakeoffLandingRunways)
        {
            if (kvp.Value.Contains(aircraft))
            {
                kvp.Value.Remove(aircraft);
            }
        }

        foreach (var list in aircraftOnRunway.Values)
        {
            list.Remove(aircraft);
        }
        foreach (var list in aircraftApproaching.Values)
        {
            list.Remove(aircraft);
        }
        foreach (var list in aircraftAssigned.Values)
        {
            list.Remove(aircraft);
        }
        foreach (var list in aircraftDeparting.Values)
        {
            list.Remove(aircraft);
        }
        foreach (var list in aircraftDepartureQueue.Values)
        {
            list.Remove(aircraft);
        }

        aircraftWithinRunwayFlag.Remove(aircraft);
    }

    public void AddAircraftToTakeoffLandings(string runwayId, Aircraft aircraft)
    {
        if (aircraft == null || string.IsNullOrEmpty(runwayId))
        {
            return;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return;
        }

        if (!aircraftTakeoffLandingRunways.TryGetValue(path, out var list))
        {
            return;
        }
        // Duplicates are ignored, but unlike the approaching and departing adders this does not
        // remove the aircraft from other paths' lists.
        if (list.Contains(aircraft))
        {
            return;
        }
        list.Add(aircraft);
    }

    public void TryRemoveAircraftFromTakeoffLandings(string runwayId, Aircraft aircraft)
    {
        if (aircraft == null || string.IsNullOrEmpty(runwayId))
        {
            return;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            return;
        }

        if (!aircraftTakeoffLandingRunways.TryGetValue(path, out var list))
        {
            return;
        }

        list.Remove(aircraft);
    }

    public void TryRemoveAircraftFromOnRunway(string runwayId, Aircraft aircraft)
    {
        if (aircraft == null || string.IsNullOrEmpty(runwayId))
        {
            return;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            return;
        }

        if (!aircraftOnRunway.TryGetValue(path, out var list))
        {
            return;
        }

        list.Remove(aircraft);
        // The bounds flag is dropped too, so if the aircraft comes back onto the runway list
        // Update treats it as not yet inside.
        aircraftWithinRunwayFlag.Remove(aircraft);
    }

    public int ReturnAircraftWithinRunwayBoundsTakeoffLanding(string runwayId, Aircraft excludeAircraft)
    {
        return ReturnAircraftOnRunwayCount(runwayId, excludeAircraft, false);
    }

    public int ReturnAircraftWithinRunwayBoundsLineupAndWait(string runwayId, Aircraft excludeAircraft)
    {
        return ReturnAircraftOnRunwayCount(runwayId, excludeAircraft, true);
    }

    /// <summary>
    /// Counts aircraft on the runway whose line up and wait state matches <paramref name="lineupAndWaitOnly"/>.
    /// </summary>
    public int ReturnAircraftOnRunwayCount(string runwayId, Aircraft excludeAircraft, bool lineupAndWaitOnly)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return 0;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            return 0;
        }

        if (!aircraftOnRunway.TryGetValue(path, out var list))
        {
            return 0;
        }

        int count = 0;
        foreach (var aircraft in list)
        {
            if (aircraft == null) continue;
            // excludeAircraft is tested with Unity's boolean conversion, so passing null excludes
            // nothing.
            if (excludeAircraft && aircraft == excludeAircraft) continue;
            // With lineupAndWaitOnly false only aircraft without the line up and wait instruction
            // are counted, with true only those with it. Example: one aircraft lined up and
            // waiting plus one on landing rollout give a count of 1 either way.
            if (lineupAndWaitOnly != aircraft.AircraftStateFlags.lineupAndWaitInstruction) continue;
            count++;
        }

        return count;
    }

    public List<Aircraft> ReturnAllAircraftOnRunwayById(string runwayId, Aircraft excludeAircraft)
    {
        // A new list is built on each call, so callers may change it without touching the tracked
        // runway list.
        List<Aircraft> result = new List<Aircraft>();
        if (string.IsNullOrEmpty(runwayId))
        {
            return result;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return result;
        }

        if (!aircraftOnRunway.TryGetValue(path, out var list))
        {
            return result;
        }

        // Shortcut for the single-entry case; the loop below would return the same empty list.
        if (list.Count == 1 && list[0] == excludeAircraft)
        {
            return result;
        }

        foreach (var aircraft in list)
        {
            if (aircraft == null) continue;
            if (excludeAircraft && aircraft == excludeAircraft) continue;
            result.Add(aircraft);
        }

        return result;
    }

    public List<Aircraft> ReturnAllAircraftInTakeoffLandingList(string runwayId, Aircraft excludeAircraft)
    {
        List<Aircraft> result = new List<Aircraft>();
        if (string.IsNullOrEmpty(runwayId))
        {
            return result;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            return result;
        }

        if (!aircraftTakeoffLandingRunways.TryGetValue(path, out var list))
        {
            return result;
        }

        foreach (var aircraft in list)
        {
            if (aircraft == null) continue;
            if (excludeAircraft && aircraft == excludeAircraft) continue;
            result.Add(aircraft);
        }

        return result;
    }

    public List<Aircraft> ReturnAllAircraftApproaching(string runwayId, Aircraft excludeAircraft)
    {
        List<Aircraft> result = new List<Aircraft>();
        if (string.IsNullOrEmpty(runwayId))
        {
            return result;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            return result;
        }

        if (!aircraftApproaching.TryGetValue(path, out var list))
        {
            return result;
        }

        foreach (var aircraft in list)
        {
            if (aircraft == null) continue;
            if (excludeAircraft && aircraft == excludeAircraft) continue;
            result.Add(aircraft);
        }

        return result;
    }

    /// <summary>
    /// Adds the aircraft to the on-runway list, taking it off the departing list of that runway first.
    /// </summary>
    public void AddAircraftOnRunwayById(string runwayId, Aircraft aircraft)
    {
        if (aircraft == null || string.IsNullOrEmpty(runwayId))
        {
            return;
        }

        // Runs before the identifier check, so an aircraft moving onto the runway stops counting
        // as departing from that runway.
        TryRemoveAircraftDeparting(runwayId, aircraft);

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return;
        }

        if (!aircraftOnRunway.TryGetValue(path, out var list))
        {
            return;
        }
        if (list.Contains(aircraft))
        {
            return;
        }
        list.Add(aircraft);
    }

    #region Wake Turbulence

    public bool ReturnWakeOnRunwayByPath(Pathing.RunwayPath path)
    {
        if (!wakeOnRunways.ContainsKey(path))
        {
            return false;
        }

        // Asking for the wake can also expire it: ReturnHasWake clears its flag once the leader's
        // maximum separation time has passed.
        return wakeOnRunways[path].ReturnHasWake();
    }

    public bool ReturnWakeOnRunwayById(string runwayId)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return false;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return false;
        }

        if (!wakeOnRunways.TryGetValue(path, out var wake))
        {
            return false;
        }

        return wake.ReturnHasWake();
    }

    public AircraftData.WakeDesignation ReturnLastWakeOnRunwayById(string runwayId)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return AircraftData.WakeDesignation.Light;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return AircraftData.WakeDesignation.Light;
        }

        if (!lastWakeOnRunway.TryGetValue(path, out var wakeDesignation))
        {
            return AircraftData.WakeDesignation.Light;
        }

        return wakeDesignation;
    }

    public void AddWakeToRunwayByPath(Pathing.RunwayPath path, AircraftData.WakeDesignation wakeDesignation)
    {
        if (!wakeOnRunways.ContainsKey(path))
        {
            return;
        }

        // The timer restarts from now and the designation is replaced, so a new leader overwrites
        // any remaining wake, even a heavier one.
        wakeOnRunways[path].SetWakeTurbulence(wakeDesignation);
        lastWakeOnRunway[path] = wakeDesignation;
    }

    public void AddWakeToRunwayById(string runwayId, AircraftData.WakeDesignation wakeDesignation)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            EventLogger.Log("[AirportRunwayController] Unknown runway ID: " + runwayId, false);
            return;
        }

        if (!wakeOnRunways.TryGetValue(path, out var wake))
        {
            return;
        }

        wake.SetWakeTurbulence(wakeDesignation);
        lastWakeOnRunway[path] = wakeDesignation;
    }

    public void AddWakeFromAircraft(string runwayId, Aircraft aircraft)
    {
        // aircraft must not be null; its airframe wake type becomes the runway's new wake leader.
        AddWakeToRunwayById(runwayId, aircraft.AircraftData.AirframeWakeType);
    }

    public bool ReturnWakeBlocksDepartureById(string runwayId, AircraftData.WakeDesignation followerDesignation)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return false;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            return false;
        }

        if (!wakeOnRunways.TryGetValue(path, out var wake))
        {
            return false;
        }

        // Unknown or empty IDs and runways without a wake entry report no block.
        return wake.BlocksDeparture(followerDesignation);
    }

    public float ReturnWakeSeparationRemainingById(string runwayId, AircraftData.WakeDesignation followerDesignation)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return 0f;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            return 0f;
        }

        if (!wakeOnRunways.TryGetValue(path, out var wake))
        {
            return 0f;
        }

        return wake.RemainingSeparation(followerDesignation);
    }

    /// <summary>
    /// True while the follower still has to wait behind the runway's wake; returns the leader's designation and the seconds left.
    /// </summary>
    public bool TryGetWakeHold(string runwayId, AircraftData.WakeDesignation followerDesignation,
        out AircraftData.WakeDesignation leaderDesignation, out float remainingSeconds)
    {
        leaderDesignation = AircraftData.WakeDesignation.Light;
        remainingSeconds = 0f;

        if (string.IsNullOrEmpty(runwayId))
        {
            return false;
        }

        if (!TryGetRunwayPath(runwayId, out var path))
        {
            return false;
        }

        if (!wakeOnRunways.TryGetValue(path, out var wake))
        {
            return false;
        }

        // A hold exists only while the required separation for this leader and follower pair has
        // time left. Example: a 120-second requirement set at time 100 leaves 70 seconds at time
        // 150, and at time 220 no hold is reported.
        remainingSeconds = wake.RemainingSeparation(followerDesignation);
        if (remainingSeconds <= 0f)
        {
            return false;
        }

        leaderDesignation = wake.LeaderDesignation;
        return true;
    }

    #endregion

    private void Update()
    {
        // Runs every frame: prunes destroyed aircraft from the bounds flag set and applies wake
        // decay, then at most every two seconds rebuilds runway occupancy in a fixed order before
        // the stale sweep.
        if (aircraftWithinRunwayFlag.Count > 0)
        {
            // A destroyed Unity object compares equal to null, so this drops aircraft whose
            // objects are gone.
            aircraftWithinRunwayFlag.RemoveWhere(aircraft => aircraft == null);
        }

        // Downgrade the last wake on each runway one step
        if (Time.time - wakeDowngradeStartTime > wakeDowngradeInterval)
        {
            // Keys are copied to a list so the dictionary is not enumerated while values are
            // assigned into it.
            foreach (var path in lastWakeOnRunway.Keys.ToList())
            {
                AircraftData.WakeDesignation wake = lastWakeOnRunway[path];
                // Steps the designation one enum value lower every interval; at the lowest value
                // it is set to Light.
                if (wake > 0)
                {
                    lastWakeOnRunway[path] = wake - 1;
                }
                else
                {
                    lastWakeOnRunway[path] = AircraftData.WakeDesignation.Light;
                }
            }
            // The decay timer restarts here; adding a new wake does not reset it, so decay keeps
            // its own cadence independent of new traffic.
            wakeDowngradeStartTime = Time.time;
        }

        if (Time.time - checkStartTime < runwayCheckInterval)
        {
            return;
        }
        checkStartTime = Time.time;

        // Takeoff/landing aircraft on the ground are on the runway
        foreach (var path in aircraftTakeoffLandingRunways.Keys)
        {
            // This copy must run before the drop step below: a touched-down arrival is removed
            // from the takeoff/landing list in that step, so copying first keeps it tracked on the
            // runway.
            List<Aircraft> takeoffLandings = aircraftTakeoffLandingRunways[path];
            for (int i = 0; i < takeoffLandings.Count; i++)
            {
                Aircraft aircraft = takeoffLandings[i];
                // Lists are indexed by path directly because SyncAirport created an entry for
                // every path in each collection.
                if (aircraft == null || !aircraft.AircraftData.IsOnGround) continue;
                if (!aircraftOnRunway[path].Contains(aircraft))
                {
                    aircraftOnRunway[path].Add(aircraft);
                }
            }
        }

        // Track whether aircraft on the runway are within its bounds
        foreach (var path in aircraftOnRunway.Keys)
        {
            List<Aircraft> onRunway = aircraftOnRunway[path];
            if (onRunway.Count == 0) continue;

            // Destroyed aircraft are removed in a separate backward pass so the bounds pass works
            // only on live entries.
            for (int i = onRunway.Count - 1; i >= 0; i--)
            {
                if (onRunway[i] == null)
                {
                    onRunway.RemoveAt(i);
                }
            }

            // Iterating backwards lets an entry be removed at the current index without skipping
            // the next one.
            for (int i = onRunway.Count - 1; i >= 0; i--)
            {
                Aircraft aircraft = onRunway[i];
                if (aircraft == null) continue;

                // Uses the path's own start identifier and flattened positions, so the bounds are
                // the same whichever end is active; DistanceWithinFeet compares the offset from
                // the closest centreline point against the path width with a 5-foot buffer.
                Vector3[] endPoints = path.ReturnStartEndPoints(path.IdentifierStart, true);
                Vector3 flatPosition = aircraft.transform.position.ReturnWith(y: 0f);
                Vector3 closestPoint = TransformUtilities.ReturnPositionAlongPath(endPoints[0], endPoints[1], flatPosition);
                bool withinBounds = PositionUtilities.DistanceWithinFeet(path.WidthFeet, closestPoint, flatPosition, 5f);
                AircraftStateFlags flags = aircraft.AircraftStateFlags;
                bool flagged = aircraftWithinRunwayFlag.Contains(aircraft);

                // Backtracking aircraft without takeoff clearance keep their state
                if (flagged && flags.hasBacktrackInstruction && !flags.hasTakeoffClearance) continue;

                // Entering the bounds sets the flag, leaving them after being flagged removes the
                // aircraft from the runway, and an aircraft never seen inside is removed once
                // handedOffTracon is set; otherwise the state is kept. A flagged backtracking
                // aircraft without takeoff clearance skipped these steps above, so it stays even
                // if it drifts outside.
                if (withinBounds && !flagged)
                {
                    aircraftWithinRunwayFlag.Add(aircraft);
                }
                else if (!withinBounds && flagged)
                {
                    onRunway.Remove(aircraft);
                    aircraftWithinRunwayFlag.Remove(aircraft);
                }
                else if (!flagged && flags.handedOffTracon)
                {
                    onRunway.Remove(aircraft);
                }
            }
        }

        // Drop aircraft that are done taking off or landing
        foreach (var path in aircraftTakeoffLandingRunways.Keys)
        {
            List<Aircraft> takeoffLandings = aircraftTakeoffLandingRunways[path];
            for (int i = 0; i < takeoffLandings.Count; i++)
            {
                Aircraft aircraft = takeoffLandings[i];
                // The index is decremented after each removal because this loop runs forward.
                if (aircraft == null)
                {
                    takeoffLandings.RemoveAt(i);
                    i--;
                    continue;
                }

                AircraftStateFlags flags = aircraft.AircraftStateFlags;
                if (aircraft.AircraftData.IsParked)
                {
                    takeoffLandings.RemoveAt(i);
                    i--;
                    continue;
                }

                // A non-landing aircraft 5 miles or more from both runway ends no longer affects
                // this runway.
                if (!flags.isLandingPhase)
                {
                    float distanceToStart = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, path.StartCoord);
                    float distanceToEnd = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, path.EndCoord);
                    if (distanceToStart >= 5f && distanceToEnd >= 5f)
                    {
                        takeoffLandings.RemoveAt(i);
                        i--;
                        continue;
                    }
                }

                // A going-around aircraft stays until it has passed the airport, whatever its
                // other flags, because the branch below is not reached for it.
                if (flags.isGoingAround)
                {
                    if (flags.hasGoAroundPassedAirport)
                    {
                        takeoffLandings.RemoveAt(i);
                        i--;
                    }
                }
                else if (flags.isLandingPhase == aircraft.AircraftData.IsOnGround)
                {
                    // Landed on the ground, or airborne after takeoff
                    takeoffLandings.RemoveAt(i);
                    i--;
                }
            }
        }

        // Aircraft rolling with takeoff clearance leave the departure queue
        foreach (var path in aircraftDepartureQueue.Keys)
        {
            List<Aircraft> queue = aircraftDepartureQueue[path];
            for (int i = queue.Count - 1; i >= 0; i--)
            {
                Aircraft aircraft = queue[i];
                if (aircraft == null)
                {
                    queue.RemoveAt(i);
                    continue;
                }

                AircraftStateFlags flags = aircraft.AircraftStateFlags;
                // A cleared aircraft is taken out of the queue once above 50 knots; the hasLanded
                // test keeps an arrival that still carries takeoff clearance from being treated as
                // a rolling departure.
                if (flags.hasTakeoffClearance && !flags.hasLanded && aircraft.AircraftData.GroundSpeedKnots > 50)
                {
                    queue.RemoveAt(i);
                }
            }
        }

        // The sweep throttles itself to once per minute, so calling it on every runway check costs
        // little.
        SweepStaleLists();
    }

    private void SweepStaleLists()
    {
        if (Time.time - staleCheckStartTime < staleCheckInterval)
        {
            return;
        }
        staleCheckStartTime = Time.time;

        // Assigned aircraft that are on the ground no longer count as inbound to the runway.
        foreach (var list in aircraftAssigned.Values)
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                Aircraft aircraft = list[i];
                if (aircraft == null)
                    list.RemoveAt(i);
                else if (aircraft.AircraftData.IsOnGround)
                    list.RemoveAt(i);
            }
        }

        // Going-around aircraft leave the approaching list here and need to be added again to
        // approach.
        foreach (var list in aircraftApproaching.Values)
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                Aircraft aircraft = list[i];
                if (aircraft == null)
                    list.RemoveAt(i);
                else if (aircraft.AircraftData.IsOnGround)
                    list.RemoveAt(i);
                else if (aircraft.AircraftStateFlags.isGoingAround)
                    list.RemoveAt(i);
            }
        }

        // Departing entries are dropped once airborne, or when parked without IFR clearance; a
        // parked aircraft holding IFR clearance stays listed.
        foreach (var list in aircraftDeparting.Values)
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                Aircraft aircraft = list[i];
                if (aircraft == null)
                    list.RemoveAt(i);
                else if (!aircraft.AircraftData.IsOnGround)
                    list.RemoveAt(i);
                else if (aircraft.AircraftData.IsParked && !aircraft.AircraftStateFlags.hasIfrClearance)
                    list.RemoveAt(i);
            }
        }

        // Handed-off airborne non-landing aircraft are dropped; arrivals and grounded aircraft are
        // left to Update.
        foreach (var list in aircraftTakeoffLandingRunways.Values)
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                Aircraft aircraft = list[i];
                if (aircraft == null)
                    list.RemoveAt(i);
                else if (aircraft.AircraftStateFlags.handedOffTracon && !aircraft.AircraftStateFlags.isLandingPhase && !aircraft.AircraftData.IsOnGround)
                    list.RemoveAt(i);
            }
        }

        // Parked aircraft, and landed ones clear of the runway, leave the runway list and lose
        // their bounds flag together, keeping the two in step.
        foreach (var list in aircraftOnRunway.Values)
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                Aircraft aircraft = list[i];
                if (aircraft == null)
                {
                    list.RemoveAt(i);
                    continue;
                }

                AircraftStateFlags flags = aircraft.AircraftStateFlags;
                if (aircraft.AircraftData.IsParked)
                {
                    list.RemoveAt(i);
                    aircraftWithinRunwayFlag.Remove(aircraft);
                }
                else if (flags.hasLanded && flags.clearOfRunwayLanding)
                {
                    list.RemoveAt(i);
                    aircraftWithinRunwayFlag.Remove(aircraft);
                }
            }
        }

        // Queue entries must be on the ground and not parked; an airborne entry has departed and a
        // parked one is not waiting to depart.
        foreach (var list in aircraftDepartureQueue.Values)
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                Aircraft aircraft = list[i];
                if (aircraft == null)
                    list.RemoveAt(i);
                else if (!aircraft.AircraftData.IsOnGround)
                    list.RemoveAt(i);
                else if (aircraft.AircraftData.IsParked)
                    list.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Per-path timer for the most recent wake leader: the start time and leader designation are
    /// set together, and every query measures elapsed time from that start.
    /// </summary>
    [Serializable]
    private class WakeTurbulence
    {
        private bool hasWake;
        private float wakeStartTime;
        private AircraftData.WakeDesignation leaderDesignation;

        public AircraftData.WakeDesignation LeaderDesignation => leaderDesignation;

        public void SetWakeTurbulence(AircraftData.WakeDesignation leader)
        {
            wakeStartTime = Time.time;
            leaderDesignation = leader;
            hasWake = true;
        }

        public bool ReturnHasWake()
        {
            if (!hasWake)
            {
                return false;
            }

            // Expiry is lazy: only this method clears hasWake, using the leader's maximum
            // separation, while BlocksDeparture and RemainingSeparation may still see hasWake true
            // but rely on elapsed time and report no hold once their required time has passed.
            hasWake = Time.time - wakeStartTime < AircraftData.MaxWakeSeparationForLeader(leaderDesignation);
            return hasWake;
        }

        public bool BlocksDeparture(AircraftData.WakeDesignation follower)
        {
            if (!hasWake)
            {
                return false;
            }

            float requiredSeconds = AircraftData.RequiredWakeSeparationSeconds(leaderDesignation, follower);
            return Time.time - wakeStartTime < requiredSeconds;
        }

        public float RemainingSeparation(AircraftData.WakeDesignation follower)
        {
            if (!hasWake)
            {
                return 0f;
            }

            // Clamped at zero so callers can test for a positive result to decide whether to hold.
            float remaining = AircraftData.RequiredWakeSeparationSeconds(leaderDesignation, follower) - (Time.time - wakeStartTime);
            return remaining > 0f ? remaining : 0f;
        }
    }
}
