/*
 * Holds one aircraft's flight plan: identity, airports, altitudes, squawk, and the SID, route,
 * STAR, approach and go-around segments, each as its own waypoint path. ReturnCompletePath joins
 * those segments in that order into one cached path. Cumulative distance and time arrays are built
 * along that path, and they answer remaining-distance, remaining-time and position-at-fraction
 * queries. The cache keys are segment waypoint counts plus a boundary-coordinate signature, and
 * both caches are rebuilt only when a key changes or InvalidateCompletePath resets them.
 * InitializeFlightPlan must run after the segments and cruise level are filled, because fix flags
 * and altitudes are derived from them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ATC;
using TrafficAI;

/// <summary>
/// Unity serializes the public fields of this class. Header and Space only arrange them in the
/// inspector.
/// </summary>
[System.Serializable]
public class FlightPlan
{
    [Header("Aircraft")]
    public string planAirlineIcao;
    public string planFlightNumber;
    public string planCallsign;
    public string planAircraftType;

    [Header("Airports")]
    public string planDepartureIcao;
    public string planDestinationIcao;
    public string planAlternateIcao;

    [Header("Procedures")]
    public bool doNotTransferToCenter;
    public bool holdForRelease;
    public bool forceVisualArrival;
    public bool lockRunwayAssignment; // when transitioning to approach, don't change runway

    public bool hasSelectedApproach;
    public Approach selectedApproach;

    [Header("Scenery")]
    public string planDepartureSceneryCode;
    public string planDestinationSceneryCode;
    public string planAlternateSceneryCode;

    [Header("Altitudes")]
    public int planInitialClimbAltFeet;
    public int planDepartureAltFeet;
    public bool planDepartureClimbsHigher;
    public string planCruiseLevelFeet;
    public int planMaxCeilingFeet;
    public string planOriginTransitionAltitude;
    public string planDestinationTransitionAltitude;
    public int planOriginAirportAltitude;
    public int planDestinationAirportAltitude;

    [Header("Transponder")]
    public string squawkCode;
    public string liveSquawkOverride;
    public string liveFlightId;

    [Header("Regional")]
    public bool isDomestic;

    [Header("Terminal Procedures")]
    public bool planHasRoute;
    public bool isRouteSingleFix;
    public bool planHasApproach;
    public bool planHasGoAroundProcedure;

    [Header("Flight Type")]
    public string planFlightRules; // IFR or VFR

    [Space]
    public bool planHasSid;
    public bool planHasStar;
    public ArrivalDescentRegime arrivalDescentRegime = ArrivalDescentRegime.Unset;

    [Space]
    public string plannedSid;
    public string plannedStar;
    public string simbriefPlannedStar;
    public string simbriefPlannedDepartRunway;
    public string simbriefPlannedDestRunway;

    [Space]
    public string plannedSidX;
    public string plannedStarX;

    [Space]
    public string plannedApproachX;
    public int plannedApproachTransitionCount;
    [Space]
    public bool lastInSidIsFirstInRoute;
    public bool lastInRouteIsFirstInStar;
    public bool lastInStarIsFirstInApproach;
    public bool lastInRouteIsFirstInApproach;
    public bool lastInSidIsFirstInApproach;
    /// <summary>
    /// True when the SID, the route or the STAR ends on the same named fix that the approach starts
    /// with. DefineJointFixes sets the inputs.
    /// </summary>
    public bool lastInFpIsFirstInApproach => lastInSidIsFirstInApproach || lastInRouteIsFirstInApproach || lastInStarIsFirstInApproach;
    [Space]
    public int shelfAltitide;

    [Space]
    public string approachNameRaw;
    public TextSpeakPhrase approachName;

    [Multiline(3)]
    public string planRouteRaw;

    [Space]
    public ProcedureRoute assignedSid;
    public WaypointPath route;
    public ProcedureRoute assignedStar;
    public WaypointPath assignedApproach;
    public WaypointPath goAround;

    [Header("Traffic")]
    public WorldCoordinate TrafficDepartureParkPosition = WorldCoordinate.invalidCoord;
    public bool TrafficDepartureParkPositionAccurate = true;
    public WorldCoordinate TrafficDestinationParkPosition = WorldCoordinate.invalidCoord;
    public bool TrafficDestinationParkPositionAccurate = true;
    public WorldCoordinate TrafficTOCPosition = WorldCoordinate.invalidCoord;
    public WorldCoordinate TrafficTODPosition = WorldCoordinate.invalidCoord;

    [Space]
    [HideInInspector]
    public Waypoint firstFixInFp = Waypoint.invalidWaypoint;
    [HideInInspector]
    public Waypoint firstRouteFixInFp = Waypoint.invalidWaypoint;
    [HideInInspector]
    public Waypoint lastRouteFixInFp = Waypoint.invalidWaypoint;
    [Space]
    public List<RouteRawWaypoint> planRouteRawWaypoints = new List<RouteRawWaypoint>();

    // OPTIMIZATION: Cache combined path - invalidate on flight plan changes
    private WaypointPath completePath;
    /// <summary>
    /// Both cached paths belong to this instance and are refilled in place on each persistent
    /// rebuild, so a caller holding one will see it change after the next rebuild.
    /// </summary>
    private WaypointPath completePathWithGoAround;
    /// <summary>
    /// Segment boundary signature recorded when the cached paths were last built. It is compared
    /// with ComputeSegmentGeometrySignature to detect changes the waypoint counts alone would miss.
    /// </summary>
    private int lastGeometrySignature = 0;

    // Cumulative distance (nm) along completePath, one entry per waypoint.
    // cumulativeDistanceNmAlongCompletePath[0] = 0, [i] = sum of miles for legs 0..i-1.
    // Lazily (re)built by EnsureRouteMetricsBuilt whenever the path is invalidated.
    private float[] cumulativeDistanceNmAlongCompletePath;
    // Parallel arrays for ETA-based position (time along path in seconds at each vertex).
    private float[] cumulativeTimeSecAlongCompletePath;
    /// <summary>
    /// Together with metricsBuiltForBasePathCount, this records which cache key the distance and
    /// time arrays were computed for.
    /// </summary>
    private int metricsBuiltForGeometrySignature = 0;

    public bool usingChartedGoAround = false;
    /// <summary>
    /// NonSerialized keeps these two fields out of Unity serialization, so they start from their
    /// initializers whenever an instance is deserialized.
    /// </summary>
    [System.NonSerialized]
    public List<Waypoint> chartedMissedApproach = new List<Waypoint>();
    // When true, the aircraft won't engage a charted missed approach even if
    // the data has one.
    [System.NonSerialized]
    public bool suppressChartedGoAround = false;

    /// <summary>
    /// Setting both count keys to -1 guarantees a cache miss, because a real waypoint count is
    /// never negative. Resetting the metrics key as well forces EnsureRouteMetricsBuilt to
    /// recompute, even if the rebuilt path comes back with the same counts.
    /// </summary>
    public void InvalidateCompletePath()
    {
        lastBasePathCount = -1; // Force cache invalidation
        lastGoAroundCount = -1;
        metricsBuiltForBasePathCount = -1; // route-distance cache also stale
    }

    /// <summary>
    /// A value of -1 marks these cache keys as not built. After a build they hold the summed
    /// base-segment count and the go-around count.
    /// </summary>
    private int lastBasePathCount = -1;
    private int lastGoAroundCount = -1;
    /// <summary>
    /// Totals start at -1 and become 0 when the complete path has fewer than two waypoints. The
    /// remaining-distance and remaining-time methods treat either as unavailable.
    /// </summary>
    private float totalRouteDistanceNm = -1f;
    private float totalRouteTimeSec = -1f;
    private int metricsBuiltForBasePathCount = -1;

    /// <summary>
    /// Builds a fresh plan with new path containers, copying identity, airports, altitudes,
    /// procedure names, runways and raw route text from the source. The waypoint lists go into new
    /// List instances, so later edits to the copy's lists do not touch the source's lists.
    /// </summary>
    public static FlightPlan CopyProceduresFromFlightPlan(FlightPlan copyFromFp, CommonData commonData)
    {
        FlightPlan newFlightPlan = new FlightPlan();
        newFlightPlan.planDepartureIcao = copyFromFp.planDepartureIcao;
        newFlightPlan.planDestinationIcao = copyFromFp.planDestinationIcao;
        newFlightPlan.planAirlineIcao = copyFromFp.planAirlineIcao;
        newFlightPlan.planFlightNumber = copyFromFp.planFlightNumber;
        newFlightPlan.planDepartureIcao = copyFromFp.planDepartureIcao;
        newFlightPlan.planDestinationIcao = copyFromFp.planDestinationIcao;
        newFlightPlan.planAlternateIcao = copyFromFp.planAlternateIcao;
        newFlightPlan.planInitialClimbAltFeet = copyFromFp.planInitialClimbAltFeet;
        newFlightPlan.planDepartureAltFeet = copyFromFp.planDepartureAltFeet;
        newFlightPlan.planDepartureClimbsHigher = copyFromFp.planDepartureClimbsHigher;
        newFlightPlan.planCruiseLevelFeet = copyFromFp.planCruiseLevelFeet;
        newFlightPlan.planMaxCeilingFeet = copyFromFp.planMaxCeilingFeet;
        newFlightPlan.planOriginTransitionAltitude = copyFromFp.planOriginTransitionAltitude;
        newFlightPlan.planDestinationTransitionAltitude = copyFromFp.planDestinationTransitionAltitude;
        newFlightPlan.planOriginAirportAltitude = copyFromFp.planOriginAirportAltitude;
        newFlightPlan.planDestinationAirportAltitude = copyFromFp.planDestinationAirportAltitude;
        newFlightPlan.planHasRoute = copyFromFp.planHasRoute;

        newFlightPlan.planHasSid = copyFromFp.planHasSid;
        newFlightPlan.planHasStar = copyFromFp.planHasStar;
        newFlightPlan.planHasGoAroundProcedure = copyFromFp.planHasGoAroundProcedure;

        newFlightPlan.planFlightRules = copyFromFp.planFlightRules;

        newFlightPlan.plannedSid = copyFromFp.plannedSid;
        newFlightPlan.plannedStar = copyFromFp.plannedStar;
        newFlightPlan.simbriefPlannedStar = copyFromFp.simbriefPlannedStar;
        newFlightPlan.simbriefPlannedDepartRunway = copyFromFp.simbriefPlannedDepartRunway;
        newFlightPlan.simbriefPlannedDestRunway = copyFromFp.simbriefPlannedDestRunway;

        newFlightPlan.plannedSidX = copyFromFp.plannedSidX;
        newFlightPlan.plannedStarX = copyFromFp.plannedStarX;

        newFlightPlan.hasSelectedApproach = copyFromFp.hasSelectedApproach;
        newFlightPlan.selectedApproach = copyFromFp.selectedApproach;

        // The SID and STAR start as empty procedures and are filled below only if the source flags
        // say it has them.
        newFlightPlan.assignedSid = new ProcedureRoute(string.Empty, new TextSpeakPhrase(), string.Empty, new List<Waypoint>(), commonData, false, false, false, 0);
        newFlightPlan.route = new WaypointPath();
        newFlightPlan.assignedStar = new ProcedureRoute(string.Empty, new TextSpeakPhrase(), string.Empty, new List<Waypoint>(), commonData, false, false, false, 0);
        newFlightPlan.assignedApproach = new WaypointPath();
        newFlightPlan.goAround = new WaypointPath();

        newFlightPlan.planDepartRunway = copyFromFp.planDepartRunway;
        newFlightPlan.planDestRunway = copyFromFp.planDestRunway;

        newFlightPlan.planRouteRaw = copyFromFp.planRouteRaw;
        // ToList creates a separate list, so adding or removing raw waypoints on the copy leaves
        // the source list unchanged.
        newFlightPlan.planRouteRawWaypoints = copyFromFp.planRouteRawWaypoints.ToList();

        // Departure vector waypoints are filtered out here, so the copied route holds only the
        // filed route fixes.
        List<Waypoint> tmpPath = copyFromFp.route.Waypoints.FindAll(aWaypoint => !aWaypoint.isDepartureVector).ToList();

        // The copy follows the source's planHasSid flag. A SID path that exists while the flag is
        // false is not copied.
        if (copyFromFp.planHasSid)
        {
            newFlightPlan.assignedSid.Path.PopulatePath(new List<Waypoint>(copyFromFp.assignedSid.Path.Waypoints), true);
        }

        if (copyFromFp.planHasRoute)
        {
            newFlightPlan.route.PopulatePath(tmpPath, true);
        }

        if (copyFromFp.planHasStar)
        {
            newFlightPlan.assignedStar.Path.PopulatePath(new List<Waypoint>(copyFromFp.assignedStar.Path.Waypoints), true);
        }

        // The approach and go-around segments are copied whatever the flags say. If they are
        // empty, the copy's paths are empty too.
        newFlightPlan.assignedApproach.PopulatePath(new List<Waypoint>(copyFromFp.assignedApproach.Waypoints), true);
        newFlightPlan.goAround.PopulatePath(new List<Waypoint>(copyFromFp.goAround.Waypoints), true);

        // A null charted missed approach in the source becomes an empty list in the copy, so the
        // copy never holds null there.
        newFlightPlan.chartedMissedApproach = copyFromFp.chartedMissedApproach != null
            ? new List<Waypoint>(copyFromFp.chartedMissedApproach)
            : new List<Waypoint>();
        newFlightPlan.usingChartedGoAround = copyFromFp.usingChartedGoAround;
        newFlightPlan.suppressChartedGoAround = copyFromFp.suppressChartedGoAround;

        // Propagate runway lock to the copy.
        newFlightPlan.lockRunwayAssignment = copyFromFp.lockRunwayAssignment;

        return newFlightPlan;
    }

    /// <summary>
    /// Falls back from the first route fix to the first STAR fix. It returns
    /// Waypoint.invalidWaypoint when neither segment has waypoints.
    /// </summary>
    public Waypoint ReturnFirstFixInRouteOrStar()
    {
        if (!this.route.HasWaypoints)
        {
            if (this.assignedStar != null && this.assignedStar.Path.HasWaypoints)
            {
                return this.assignedStar.Path.ReturnFirstWaypointInPath();
            }
            else
            {
                return Waypoint.invalidWaypoint;
            }
        }
        else
        {
            return this.route.Waypoints.First();
        }
    }

    /// <summary>
    /// Returns SID, route, STAR and approach joined in order, optionally followed by the go-around.
    /// With doNotCollateResults it always builds a new unpruned path and ignores the cache.
    /// Otherwise a cache hit returns the shared cached object, not a copy.
    /// </summary>
    public WaypointPath ReturnCompletePath(bool includeGoAround = false, bool doNotCollateResults = false, bool savePath = true, bool forceSave = false)
    {
        // forceSave only matters when savePath is false. Either flag being true makes a cache miss
        // rebuild and store the persistent paths.
        bool shouldSave = savePath || forceSave;
        if (doNotCollateResults)
        {
            return BuildPath(includeGoAround, false, true);
        }
        else
        {
            // This key is the sum of base segment counts, so two segments changing by opposite
            // amounts leave it equal. The geometry signature below is what tells those cases
            // apart.
            int currentHash = assignedSid.Path.Waypoints.Count + route.Waypoints.Count +
                              assignedStar.Path.Waypoints.Count + assignedApproach.Waypoints.Count;
            int goAroundHash = goAround.Waypoints.Count;
            // Only counts and first and last coordinates enter the signature. If an edit changes
            // interior fixes but keeps counts and endpoints, it needs InvalidateCompletePath
            // before the new shape is rebuilt.
            int currentGeometrySignature = ComputeSegmentGeometrySignature();

            // If geometry hasn't changed, return cached combined path
            if (currentHash == lastBasePathCount && goAroundHash == lastGoAroundCount && currentGeometrySignature == lastGeometrySignature)
            {
                // The go-around flag only chooses which cached object to return; both variants
                // share the same keys. A null entry falls through to a rebuild.
                WaypointPath cachedPath = includeGoAround ? completePathWithGoAround : completePath;
                if (cachedPath != null)
                {
                    return cachedPath;
                }
            }

            // On a miss with saving disabled, the stored paths and keys are left untouched. The
            // caller gets a new pruned path of its own.
            if (!shouldSave)
            {
                // Create transient path for lookups, optionally including goAround when requested.
                return BuildPath(includeGoAround, true, true);
            }

            // Build the current persistent path shapes in place.
            completePath = BuildPath(false, true, false, completePath);
            // Both variants are rebuilt together, so the single set of keys written below stays
            // valid for either includeGoAround value.
            completePathWithGoAround = BuildPath(true, true, false, completePathWithGoAround);

            // The keys are written only after both builds finish, so a later call can only see a
            // cache hit once the stored paths are complete.
            lastBasePathCount = currentHash;
            lastGoAroundCount = goAroundHash;
            lastGeometrySignature = currentGeometrySignature;

            return includeGoAround ? completePathWithGoAround : completePath;
        }
    }

    /// <summary>
    /// Combines each segment's boundary hash in a fixed order with the 17 and 31 multiply-add
    /// pattern. unchecked lets overflow wrap instead of throwing. Because the segment's position in
    /// the order affects the result, moving the same boundary fixes from the SID into the route
    /// gives a different signature.
    /// </summary>
    public int ComputeSegmentGeometrySignature()
    {
        int hash = 17;
        unchecked
        {
            hash = (hash * 31) + SegmentBoundaryGeometryHash(assignedSid?.Path?.Waypoints);
            hash = (hash * 31) + SegmentBoundaryGeometryHash(route?.Waypoints);
            hash = (hash * 31) + SegmentBoundaryGeometryHash(assignedStar?.Path?.Waypoints);
            hash = (hash * 31) + SegmentBoundaryGeometryHash(assignedApproach?.Waypoints);
            hash = (hash * 31) + SegmentBoundaryGeometryHash(goAround?.Waypoints);
        }
        return hash;
    }

    /// <summary>
    /// An empty or null segment contributes 0. Otherwise the hash mixes the waypoint count with the
    /// coordinates of the first and last waypoints only.
    /// </summary>
    private static int SegmentBoundaryGeometryHash(List<Waypoint> waypoints)
    {
        if (waypoints == null || waypoints.Count == 0)
        {
            return 0;
        }

        unchecked
        {
            int hash = waypoints.Count;
            hash = (hash * 31) + CoordGeometryHash(waypoints[0].worldPos.worldCoord);
            hash = (hash * 31) + CoordGeometryHash(waypoints[waypoints.Count - 1].worldPos.worldCoord);
            return hash;
        }
    }

    /// <summary>
    /// Rounds latitude and longitude to five decimal places, which is about 1 m of latitude.
    /// Smaller moves leave the hash equal. For example, latitude 51.47 and longitude -0.4543 give
    /// 5147000 × 397 − 45430 = 2043313570.
    /// </summary>
    private static int CoordGeometryHash(WorldCoordinate c)
    {
        unchecked
        {
            int lat = (int)System.Math.Round(c.latitude * 100000.0);
            int lon = (int)System.Math.Round(c.longitude * 100000.0);
            return (lat * 397) + lon;
        }
    }

    /// <summary>
    /// Transient builds always allocate a new path. Persistent builds clear and refill reuseTarget
    /// when one is given, keeping the object identity that callers of ReturnCompletePath may
    /// already hold.
    /// </summary>
    private WaypointPath BuildPath(bool includeGoAround, bool pruneWaypoints, bool transient, WaypointPath reuseTarget = null)
    {
        // Build into a reused target when possible. Transient callers keep the
        // original allocation path so their lifetime semantics remain unchanged.
        WaypointPath builtPath = transient || reuseTarget == null ? new WaypointPath() : reuseTarget;
        // Clear runs only on the reused object, because a freshly created path has nothing to
        // remove.
        if (builtPath == reuseTarget)
        {
            builtPath.Clear();
        }

        // Calculate total capacity upfront
        int totalCapacity = assignedSid.Path.Waypoints.Count +
                            route.Waypoints.Count +
                            assignedStar.Path.Waypoints.Count +
                            assignedApproach.Waypoints.Count +
                            (includeGoAround ? goAround.Waypoints.Count : 0);

        // Reserve capacity to avoid reallocations
        builtPath.Reserve(totalCapacity);

        // Build path in order
        builtPath.AddWaypointsToPath(assignedSid.Path.Waypoints, pruneWaypoints);
        // Segments are appended in flight order: SID, route, then STAR. pruneWaypoints is passed
        // to each so they are handled the same way.
        builtPath.AddWaypointsToPath(route.Waypoints, pruneWaypoints);
        builtPath.AddWaypointsToPath(assignedStar.Path.Waypoints, pruneWaypoints);
        // When pruning, the approach is joined through AddWaypointsToPathCollate instead of the
        // plain append used in the unpruned build.
        if (pruneWaypoints)
        {
            builtPath.AddWaypointsToPathCollate(assignedApproach.Waypoints, ref builtPath, true);
        }
        else
        {
            builtPath.AddWaypointsToPath(assignedApproach.Waypoints, false);
        }

        // The go-around is never pruned and comes only after the approach, so the base path is
        // always a prefix of the go-around variant.
        if (includeGoAround)
        {
            builtPath.AddWaypointsToPath(goAround.Waypoints, false);
        }

        return builtPath;
    }

    // Builds cumulative distance and time along the complete path (SID, route,
    // STAR, approach). Rebuilt only when the path geometry changes.
    private void EnsureRouteMetricsBuilt(AircraftPerformance.AircraftPerformanceData perf)
    {
        // Goes through the cache with saving on, which also refreshes lastBasePathCount and
        // lastGeometrySignature. The metrics are then compared against those keys.
        WaypointPath path = ReturnCompletePath(false, false, true);
        // With fewer than two waypoints there is no leg. The arrays become null and the totals 0,
        // and the keys are still recorded so this case is not rechecked until the path changes.
        if (path == null || path.Waypoints == null || path.Waypoints.Count < 2)
        {
            cumulativeDistanceNmAlongCompletePath = null;
            cumulativeTimeSecAlongCompletePath = null;
            totalRouteDistanceNm = 0f;
            totalRouteTimeSec = 0f;
            metricsBuiltForBasePathCount = lastBasePathCount;
            metricsBuiltForGeometrySignature = lastGeometrySignature;
            return;
        }
        // The cache key covers path shape only. A later call with different performance data
        // reuses times computed with the earlier data until the path changes.
        bool sameGeometry = cumulativeDistanceNmAlongCompletePath != null
            && cumulativeDistanceNmAlongCompletePath.Length == path.Waypoints.Count
            && metricsBuiltForBasePathCount == lastBasePathCount
            && metricsBuiltForGeometrySignature == lastGeometrySignature;
        if (sameGeometry)
        {
            return;
        }

        int n = path.Waypoints.Count;
        // Both arrays are reallocated only when the waypoint count changes. Otherwise they are
        // overwritten in place.
        if (cumulativeDistanceNmAlongCompletePath == null || cumulativeDistanceNmAlongCompletePath.Length != n)
        {
            cumulativeDistanceNmAlongCompletePath = new float[n];
            cumulativeTimeSecAlongCompletePath = new float[n];
        }

        cumulativeDistanceNmAlongCompletePath[0] = 0f;
        cumulativeTimeSecAlongCompletePath[0] = 0f;
        // Each slot adds one leg to the previous total. For example, a 12 nm leg at 480 kt TAS
        // adds 12 / 480 × 3600 = 90 s to the time array.
        for (int i = 1; i < n; i++)
        {
            var fromWp = path.Waypoints[i - 1];
            var toWp = path.Waypoints[i];
            float legMiles = TransformUtilities.WorldCoordDistanceMilesFloat(
                fromWp.worldPos.worldCoord, toWp.worldPos.worldCoord);
            float legTas = ReturnTasKnotsForLeg(fromWp, toWp, perf);
            // A leg of zero length, or one whose TAS is not above 1 kt, adds no time. This keeps
            // the time array non-decreasing and avoids dividing by zero.
            float legSeconds = (legTas > 1f && legMiles > 0f) ? (legMiles / legTas) * 3600f : 0f;
            cumulativeDistanceNmAlongCompletePath[i] = cumulativeDistanceNmAlongCompletePath[i - 1] + legMiles;
            cumulativeTimeSecAlongCompletePath[i] = cumulativeTimeSecAlongCompletePath[i - 1] + legSeconds;
        }

        // The last slot of each array is the total for the whole path. The remaining-distance and
        // remaining-time queries subtract from these totals.
        totalRouteDistanceNm = cumulativeDistanceNmAlongCompletePath[n - 1];
        totalRouteTimeSec = cumulativeTimeSecAlongCompletePath[n - 1];
        metricsBuiltForBasePathCount = lastBasePathCount;
        metricsBuiltForGeometrySignature = lastGeometrySignature;
    }

    // Per-leg TAS estimate from the cruise speed, with fixed speeds for
    // approach and terminal legs.
    private static float ReturnTasKnotsForLeg(Waypoint from, Waypoint to, AircraftPerformance.AircraftPerformanceData perf)
    {
        // Any leg touching an approach or final waypoint returns 160 kt directly as TAS, with no
        // altitude conversion.
        const float APPROACH_TAS = 160f;

        // The approach check runs before the SID and STAR checks, so a leg that is both approach
        // and STAR uses the approach speed.
        bool isApproachLeg = from.isApproach || to.isApproach || from.isFinal || to.isFinal;
        if (isApproachLeg)
        {
            return APPROACH_TAS;
        }

        bool isStarLeg = from.isStar || to.isStar;
        bool isSidLeg = from.isSid || to.isSid || from.isDepartureVector || to.isDepartureVector;
        // The aircraft's cruise speed is used only when a performance config id is set and the
        // speed is above 50 kt. Otherwise 280 kt is assumed.
        float cruiseIasKnots = !string.IsNullOrEmpty(perf.configId) && perf.cruise.speed > 50
            ? perf.cruise.speed
            : 280f;

        int fromAlt = from.plannedAlt;
        int toAlt = to.plannedAlt;
        // Uses the integer mean of the two planned altitudes. A mean of zero or below, such as
        // both waypoints lacking a planned altitude, is treated as 10000 ft.
        int avgAlt = (fromAlt + toAlt) / 2;
        if (avgAlt <= 0)
            avgAlt = 10000;

        float iasForLeg;
        if (isSidLeg || isStarLeg)
        {
            // Below 10000 ft, SID and STAR legs use 250 kt IAS. At or above it they use 85% of
            // cruise IAS, so a 280 kt cruise gives 238 kt.
            iasForLeg = avgAlt < 10000 ? 250f : cruiseIasKnots * 0.85f;
        }
        else
        {
            iasForLeg = cruiseIasKnots;
        }

        // For example, a SID leg at 250 kt IAS and 5000 ft average returns about 269 kt TAS.
        return IasToTasKnots(iasForLeg, avgAlt);
    }

    // IAS→TAS at altitude using standard atmosphere.
    internal static float IasToTasKnots(float iasKnots, float altitudeFeet)
    {
        // Negative altitudes are clamped to sea level, so the ratio never drops below 1 and TAS
        // never comes out below IAS.
        altitudeFeet = Mathf.Max(altitudeFeet, 0f);
        float relativePressure;
        // Up to 36089 ft the pressure ratio follows the troposphere power law. At 35000 ft it is
        // about 0.31, so 280 kt IAS becomes about 503 kt TAS.
        if (altitudeFeet <= 36089f)
        {
            relativePressure = Mathf.Pow(1f - (0.000006875f * altitudeFeet), 4.2559f);
        }
        else
        {
            // At 36089 ft the lower formula's base is 0.7519. The stratosphere branch starts from
            // that same value and then decays exponentially with a 20806 ft scale, so the curve
            // has no jump at the boundary.
            float pressureAt36089ft = Mathf.Pow(0.7519f, 4.2559f);
            float altitudeFactor = (altitudeFeet - 36089f) / 20806f;
            relativePressure = pressureAt36089ft * Mathf.Exp(-altitudeFactor);
        }
        // TAS is IAS divided by the square root of the pressure ratio. A ratio of 0.25 doubles the
        // speed.
        return iasKnots / Mathf.Sqrt(relativePressure);
    }

    // Full geometric route distance from filed origin to filed destination (including
    // approach path). Forces metric build if dirty. TAS-based; see ReturnTasKnotsForLeg.
    public float ReturnTotalRouteDistanceNm(AircraftPerformance.AircraftPerformanceData perf)
    {
        // This may rebuild both the path cache and the metrics before the cached total is
        // returned.
        EnsureRouteMetricsBuilt(perf);
        return totalRouteDistanceNm;
    }

    // Full estimated route time across the whole filed path (sum of per-leg distance/TAS).
    public float ReturnTotalRouteTimeSec(AircraftPerformance.AircraftPerformanceData perf)
    {
        EnsureRouteMetricsBuilt(perf);
        return totalRouteTimeSec;
    }

    // Remaining nm along the filed path from aircraft's current world position to the end of path.
    // Returns -1 if path metrics are unavailable (no SID/route/approach).
    public float RemainingRouteDistanceFromCurrentPosition(Aircraft aircraft)
    {
        // A null aircraft, a path with no legs, or a zero total all give -1, so callers must check
        // for a negative result before using it.
        if (aircraft == null) return -1f;
        EnsureRouteMetricsBuilt(aircraft.AircraftPerformanceData);
        // A total of exactly 0, which can come from coincident waypoints, is also reported as
        // unavailable.
        if (totalRouteDistanceNm <= 0f || cumulativeDistanceNmAlongCompletePath == null) return -1f;

        return ProjectOnPathAndReturnCovered(
            aircraft,
            cumulativeDistanceNmAlongCompletePath,
            totalRouteDistanceNm,
            out int _legIdx,
            out float _legT);
    }

    // Remaining seconds along the filed path from aircraft's current world position to the end.
    // Returns -1 if path metrics unavailable.
    public float RemainingRouteTimeFromCurrentPosition(Aircraft aircraft)
    {
        if (aircraft == null) return -1f;
        EnsureRouteMetricsBuilt(aircraft.AircraftPerformanceData);
        if (totalRouteTimeSec <= 0f || cumulativeTimeSecAlongCompletePath == null) return -1f;

        return ProjectOnPathAndReturnCovered(
            aircraft,
            cumulativeTimeSecAlongCompletePath,
            totalRouteTimeSec,
            out int _legIdx,
            out float _legT);
    }

    // Returns the amount remaining along the path from the point closest to the aircraft's world position.
    // Also writes projected leg index + within-leg t (0..1) into the out parameters.
    private float ProjectOnPathAndReturnCovered(
        Aircraft aircraft,
        float[] cumulativeArr,
        float total,
        out int projectedLegIndex,
        out float projectedLegT)
    {
        // The out values start at -1 and 0, and those are the values returned with -1 when the
        // path has no legs.
        projectedLegIndex = -1;
        projectedLegT = 0f;
        // The path is fetched again here rather than passed in, so cumulativeArr is indexed
        // against the same cached waypoint list EnsureRouteMetricsBuilt used.
        WaypointPath path = ReturnCompletePath(false, false, true);
        if (path == null || path.Waypoints == null || path.Waypoints.Count < 2) return -1f;

        Vector3 pos = aircraft.WorldPosition.Position;
        // Find the waypoint closest to the aircraft position.
        int bestLeg = 0;
        float bestDist = float.MaxValue;
        // Linear scan over all waypoints by squared world distance. On a tie the earlier waypoint
        // wins because the test is strictly less-than.
        for (int i = 0; i < path.Waypoints.Count; i++)
        {
            float d = (pos - path.Waypoints[i].worldPos.Position).sqrMagnitude;
            if (d < bestDist) { bestDist = d; bestLeg = i; }
        }

        // Prefer the neighbor segment if aircraft is between this waypoint and its next.
        if (bestLeg < path.Waypoints.Count - 1)
        {
            Vector3 a = path.Waypoints[bestLeg].worldPos.Position;
            Vector3 b = path.Waypoints[bestLeg + 1].worldPos.Position;
            float t = TransformUtilities.ReturnPercentAlongPath(a, b, pos); // 0..1 along this leg
            // Only a strictly interior t counts. t equal to 0 or 1 falls through to the
            // previous-leg check and then to the vertex case.
            if (t > 0f && t < 1f)
            {
                projectedLegIndex = bestLeg;
                projectedLegT = t;
                // For example, with cumulative values {0, 40, 100} and the aircraft a quarter of
                // the way along leg 1, covered = 40 + 0.25 × 60 = 55, so 45 remains.
                float legTotal = cumulativeArr[bestLeg + 1] - cumulativeArr[bestLeg];
                float legCovered = cumulativeArr[bestLeg] + t * legTotal;
                return Mathf.Max(0f, total - legCovered);
            }
        }

        // Possibly sitting on the previous leg.
        if (bestLeg > 0)
        {
            // This is tried only when the next leg did not contain the aircraft, which covers an
            // aircraft that is still approaching its nearest waypoint.
            Vector3 prev = path.Waypoints[bestLeg - 1].worldPos.Position;
            Vector3 curr = path.Waypoints[bestLeg].worldPos.Position;
            float t = TransformUtilities.ReturnPercentAlongPath(prev, curr, pos);
            if (t > 0f && t < 1f)
            {
                projectedLegIndex = bestLeg - 1;
                projectedLegT = t;
                float legTotal = cumulativeArr[bestLeg] - cumulativeArr[bestLeg - 1];
                float legCovered = cumulativeArr[bestLeg - 1] + t * legTotal;
                return Mathf.Max(0f, total - legCovered);
            }
        }

        // Aircraft is basically on the waypoint itself — measure from this slot.
        projectedLegIndex = bestLeg;
        // When neither neighbouring leg holds the aircraft, the remaining amount is measured from
        // the nearest waypoint itself, so the result jumps in whole-leg steps there.
        projectedLegT = 0f;
        return Mathf.Max(0f, total - cumulativeArr[bestLeg]);
    }

    // Given a route-fraction f in [0, 1], returns the world position along the filed path
    // at that fraction length (distance-based or time-based).
    public WorldCoordinate ReturnWorldCoordAtRouteFraction(AircraftPerformance.AircraftPerformanceData perf, float fraction, bool useTimeFraction)
    {
        // An invalid position result is reported as WorldCoordinate.invalidCoord rather than a
        // default coordinate.
        RoutePositionInfo info = GetPositionInfoAtRouteFraction(perf, fraction, useTimeFraction);
        return info.valid ? info.worldCoord : WorldCoordinate.invalidCoord;
    }

    // Returns full position info at a route-fraction, including leg and altitude interpolation.
    public RoutePositionInfo GetPositionInfoAtRouteFraction(AircraftPerformance.AircraftPerformanceData perf, float fraction, bool useTimeFraction)
    {
        // Every early return hands back this result with valid false, leaving all other fields at
        // their defaults.
        RoutePositionInfo result = new RoutePositionInfo { valid = false };
        // Metrics are built before the path is read, so the cumulative arrays match this path's
        // waypoint count.
        EnsureRouteMetricsBuilt(perf);

        // A path with fewer than two waypoints returns the invalid result before any array is
        // read.
        WaypointPath path = ReturnCompletePath(false, false, true);
        if (path == null || path.Waypoints == null || path.Waypoints.Count < 2)
            return result;

        // Both arrays are allocated and nulled together, so a non-null distance array means the
        // time array exists as well.
        float[] cumulativeArr = cumulativeDistanceNmAlongCompletePath;
        if (cumulativeArr == null) return result;  // safeguard, already checked with waypoints.count.

        // Out-of-range fractions are clamped, so -0.2 maps to the path start and 1.5 to the path
        // end.
        fraction = Mathf.Clamp01(fraction);
        float[] cumulative = useTimeFraction ? cumulativeTimeSecAlongCompletePath : cumulativeDistanceNmAlongCompletePath;
        float total = useTimeFraction ? totalRouteTimeSec : totalRouteDistanceNm;
        if (cumulative == null || total <= 0f) return result;

        // For example, cumulative values {0, 40, 100} with fraction 0.5 give target 50, which
        // falls on leg 1 at legT (50 − 40) / 60 ≈ 0.167.
        float target = fraction * total;

        // Find waypoint-leg `i` covering `target`
        int legIdx = 0;
        // Searches for the leg whose half-open range [start, end) contains the target. Zero-length
        // legs never match because their start equals their end.
        for (int i = 0; i < cumulative.Length - 1; i++)
        {
            if (cumulative[i] <= target && target < cumulative[i + 1])
            {
                legIdx = i;
                break;
            }
            // A target equal to the total matches no half-open range, so the search ends on the
            // last leg, where legT clamps to 1.
            if (i == cumulative.Length - 2) legIdx = i; // clamp to last leg
        }

        float legStart = cumulative[legIdx];
        float legEnd = cumulative[legIdx + 1];
        float legLen = legEnd - legStart;
        // Legs shorter than 0.0001 get legT 0, which places the point on the leg's start waypoint
        // instead of dividing by almost zero.
        float legT = legLen > 0.0001f ? Mathf.Clamp01((target - legStart) / legLen) : 0f;

        var fromWp = path.Waypoints[legIdx];
        var toWp = path.Waypoints[legIdx + 1];
        WorldCoordinate fromC = fromWp.worldPos.worldCoord;
        WorldCoordinate toC = toWp.worldPos.worldCoord;

        // Latitude and longitude are interpolated linearly, not along a great circle.
        result.worldCoord = new WorldCoordinate(
            fromC.latitude + (toC.latitude - fromC.latitude) * legT,
            fromC.longitude + (toC.longitude - fromC.longitude) * legT);

        // Interpolate altitude from waypoint endpoints
        int fromAlt = fromWp.plannedAlt;
        int toAlt = toWp.plannedAlt;
        // When one waypoint has no altitude restriction (plannedAlt=0), use the
        // other one's value for both — avoids false cruise plateaus at the
        // restriction waypoint while the aircraft is still heading to it.
        if (fromAlt <= 0 && toAlt > 0)
            fromAlt = toAlt;
        else if (toAlt <= 0 && fromAlt > 0)
            toAlt = fromAlt;
        else if (fromAlt <= 0 && toAlt <= 0)
        {
            // If parsing fails, cruiseAlt is 0 and the 30000 ft fallback applies. An unparsable
            // cruise level never throws here.
            int.TryParse(planCruiseLevelFeet, out int cruiseAlt);
            int fallback = cruiseAlt > 0 ? cruiseAlt : 30000;
            fromAlt = fallback;
            toAlt = fallback;
        }
        result.altitudeFt = Mathf.RoundToInt(Mathf.Lerp(fromAlt, toAlt, legT));

        result.legIndex = legIdx;
        result.legT = legT;
        result.wpFromCoord = fromC;
        result.wpToCoord = toC;

        result.valid = true;
        return result;
    }

    /// <summary>
    /// Value describing a point on the complete path. legIndex and legT refer to waypoint indices
    /// of the pruned, cached base path, not to individual segments.
    /// </summary>
    public struct RoutePositionInfo
    {
        public bool valid;
        public WorldCoordinate worldCoord;
        public int altitudeFt;
        public int legIndex;        // which leg side (0..n-2)
        public float legT;          // 0..1 within the leg
        public WorldCoordinate wpFromCoord;
        public WorldCoordinate wpToCoord;
    }

    [Header("Runways")]
    public string planDepartRunway = string.Empty;
    public string planDestRunway = string.Empty;

    /// <summary>
    /// The order matters. First fixes and joint fixes read the already assigned segments, and
    /// DefineJointFixes may flag the last waypoint before the altitude methods read the SID. Both
    /// altitude methods parse planCruiseLevelFeet, so it must hold an integer string before this
    /// call.
    /// </summary>
    public void InitializeFlightPlan(string departIcao, string destIcao, Phraseology departPhraseology, Phraseology destPhraseology, Airport departureAirport)
    {
        this.DefineFirstFixes();
        this.DefineJointFixes();

        this.SetInitialClimbAltitude(departureAirport);
        this.SetDepartureAltitude(departureAirport);

        this.SetSquawkCode(departIcao, destIcao, departPhraseology, destPhraseology);
    }

    ///<summary>
    ///Returns the destination runway, re-planning the arrival when a different runway is preferred
    ///</summary>
    public string GetAndValidateDestRunway(Aircraft aircraft, CommonData commonData, out bool regeneratedRunway, bool forceReScore = false)
    {
        // The out flag is true only on the path that replaces the runway. Every early return
        // leaves it false.
        regeneratedRunway = false;
        Airport destAirport = aircraft.ReturnDestAirport();
        FlightPlan currentFlightPlan = aircraft.FlightPlan;
        // The lock is read from the aircraft's current plan, while the runway returned comes from
        // this instance.
        if (currentFlightPlan.lockRunwayAssignment)
        {
            return this.planDestRunway;
        }

        // Once the landing phase has started, the runway is never rescored.
        if (aircraft.AircraftStateFlags.isLandingPhase)
        {
            return this.planDestRunway;
        }

        // If the aircraft is on its STAR or already on approach, keep its
        // runway as long as it's an active arrival runway at the destination.
        AircraftStateFlags desiredFlags = aircraft.AircraftStateFlags;
        // Counts as committed only for plans with a STAR. Plans without one are rescored below
        // even while on approach.
        bool hasCommittedToArrival =
            currentFlightPlan.planHasStar &&
            (desiredFlags.hasEnteredStar || desiredFlags.isOnApproach || desiredFlags.isLandingPhase);
        // A committed aircraft keeps its runway only if the destination still lists that runway as
        // an active arrival runway. Otherwise it falls through to rescoring.
        if (hasCommittedToArrival && destAirport != null && destAirport.runways != null)
        {
            bool plannedStillActive = false;
            foreach (RunwayDetails r in destAirport.runways)
            {
                if (r.runwayIdentifier == this.planDestRunway && r.isActiveArrival)
                {
                    plannedStillActive = true;
                    break;
                }
            }
            if (plannedStillActive)
            {
                return this.planDestRunway;
            }
        }

        // forceReScore is passed through to the airport's runway selection. This call needs a
        // non-null destination airport.
        string bestRunway = destAirport.GetArrivalRunwayForAircraft(aircraft, forceReScore);

        // Matching the current runway returns it unchanged, without regenerating the plan or
        // logging.
        if (bestRunway == this.planDestRunway)
        {
            return this.planDestRunway;
        }
        else
        {
            // The destination plan is regenerated before planDestRunway is set to the new runway,
            // so during regeneration this field still holds the old value.
            FlightPlanningUtilities.main.RegenerateDestinationPlan(destAirport, aircraft, commonData);

            EventLogger.Log($"[Arrival Runway Update] " + aircraft.FlightPlan.planCallsign + " from " + this.planDestRunway + " to " + bestRunway + " at " + destAirport.icaoId, false);
            this.planDestRunway = bestRunway;
            regeneratedRunway = true;

            // Register with the runway controller if aircraft is arriving at the player airport
            if (destAirport.isPlayerAirport && destAirport.airportInstance != null && aircraft.AILogicController != null)
            {
                // Registration happens only in the descend or land substates, only while airborne,
                // and with the runway from the aircraft's state flags.
                if (aircraft.AILogicController.Substate != null &&
                    (aircraft.AILogicController.Substate == nameof(DescendFlightState) ||
                        aircraft.AILogicController.Substate == nameof(LandFlightState)))
                {
                    string assignedRunway = aircraft.AircraftStateFlags.assignedRunway;
                    if (!aircraft.AircraftData.IsOnGround)
                    {
                        destAirport.airportInstance.RunwayController.TryAddAircraftToAssigned(assignedRunway, aircraft);
                    }
                }
            }

            return bestRunway;
        }
    }

    /// <summary>
    /// Returns -1 without an approach. Otherwise it returns the larger of the IF and IAF values.
    /// </summary>
    public int ReturnShelfAltFromApproach()
    {
        // For example, an IAF restricted to 4000 ft and an IF restricted to 3000 ft give 4000.
        if (!this.planHasApproach) return -1;

        int maxIfAlt = -1;
        // Each restricted IF overwrites the value with the higher bound of its restriction. The
        // first IF with no restriction stops the scan and keeps what was found so far.
        foreach (Waypoint approachWp in this.assignedApproach.Waypoints)
        {
            if (approachWp.isIF)
            {
                if (!approachWp.HasAltRestriction) break;
                // Max of the lower and upper bounds picks whichever bound is set when the other is
                // 0.
                maxIfAlt = Mathf.Max(approachWp.altRestrictionLower, approachWp.altRestrictionUpper);
            }
        }

        int maxIafAlt = -1;
        foreach (Waypoint approachWp in this.assignedApproach.Waypoints)
        {
            if (approachWp.isIAF)
            {
                if (!approachWp.HasAltRestriction) break;
                maxIafAlt = Mathf.Max(approachWp.altRestrictionLower, approachWp.altRestrictionUpper);
            }
        }

        // When neither the IF nor the IAF scan found a restriction, both stay -1 and the result is
        // -1.
        return Mathf.Max(maxIfAlt, maxIafAlt);
    }

    /// <summary>
    /// Sets the segment-join flags by comparing fix nameId values at segment boundaries. A flag
    /// whose pair of segments is missing is not assigned here and keeps its current value.
    /// </summary>
    public void DefineJointFixes()
    {
        if (planHasSid && planHasRoute)
        {
            Waypoint lastInSidWp = this.assignedSid.ReturnLastWaypointInProcedure();
            Waypoint firstInRouteWp = this.route.ReturnFirstWaypointInPath();
            // Joins are matched by fix name only, so two fixes with the same name at different
            // positions still count as a join.
            this.lastInSidIsFirstInRoute = lastInSidWp.nameId == firstInRouteWp.nameId;
        }

        if (this.planHasRoute && this.planHasStar)
        {
            Waypoint lastInRouteWp = this.route.ReturnLastWaypointInPath();
            Waypoint firstInStarWp = this.assignedStar.ReturnFirstWaypointInProcedure();
            this.lastInRouteIsFirstInStar = lastInRouteWp.nameId == firstInStarWp.nameId;
        }

        if (this.planHasRoute && this.planHasApproach)
        {
            Waypoint lastInRouteWp = this.route.ReturnLastWaypointInPath();
            Waypoint firstInApproachWp = this.assignedApproach.ReturnFirstWaypointInPath();
            this.lastInRouteIsFirstInApproach = lastInRouteWp.nameId == firstInApproachWp.nameId;
        }

        if (this.planHasSid && this.planHasApproach)
        {
            Waypoint lastInSidWp = this.assignedSid.ReturnLastWaypointInProcedure();
            Waypoint firstInApproachWp = this.assignedApproach.ReturnFirstWaypointInPath();
            this.lastInSidIsFirstInApproach = lastInSidWp.nameId == firstInApproachWp.nameId;
        }

        // The TOD clamp marking below runs only when some segment ends on the approach's first
        // fix.
        if (!this.lastInRouteIsFirstInApproach && !this.lastInStarIsFirstInApproach && !this.lastInSidIsFirstInApproach)
        {
            return;
        }

        // The flag is placed on the last waypoint of the latest present segment: STAR first, then
        // route, then SID. A segment with one waypoint or fewer is left unmarked.
        if (planHasStar)
        {
            if (this.assignedStar.Path.Waypoints.Count <= 1) return;
            Waypoint lastInStarWp = this.assignedStar.ReturnLastWaypointInProcedure();
            lastInStarWp.isTodClamp = true;
            // The flagged waypoint is stored back at the last index of the list it came from.
            this.assignedStar.Path.Waypoints[this.assignedStar.Path.Waypoints.Count - 1] = lastInStarWp;
        }
        else if (planHasRoute)
        {
            if (this.route.Waypoints.Count <= 1) return;
            Waypoint lastInStarWp = this.route.ReturnLastWaypointInPath();
            lastInStarWp.isTodClamp = true;
            this.route.Waypoints[this.route.Waypoints.Count - 1] = lastInStarWp;
        }
        else if (planHasSid)
        {
            if (this.assignedSid.Path.Waypoints.Count <= 1) return;
            Waypoint lastInStarWp = this.assignedSid.ReturnLastWaypointInProcedure();
            lastInStarWp.isTodClamp = true;
            this.assignedSid.Path.Waypoints[this.assignedSid.Path.Waypoints.Count - 1] = lastInStarWp;
        }
    }

    /// <summary>
    /// The route takes priority over the STAR for the first and last route fixes. Without either,
    /// both become invalidWaypoint.
    /// </summary>
    public void DefineFirstFixes()
    {
        // Checks whether the route has waypoints, not planHasRoute, so a route filled while the
        // flag is false still counts.
        if (this.route.HasWaypoints)
        {
            this.firstRouteFixInFp = this.route.ReturnFirstWaypointInPath(true);
            this.lastRouteFixInFp = this.route.ReturnLastWaypointInPath();
        }
        else if (this.planHasStar)
        {
            this.firstRouteFixInFp = this.assignedStar.ReturnFirstWaypointInProcedure();
            this.lastRouteFixInFp = this.assignedStar.ReturnLastWaypointInProcedure();
        }
        else
        {
            this.firstRouteFixInFp = Waypoint.invalidWaypoint;
            this.lastRouteFixInFp = Waypoint.invalidWaypoint;
        }

        // Without a SID, the first fix of the whole plan is the first route fix. That fix may be
        // the STAR's first fix or invalid.
        if (this.planHasSid)
        {
            this.firstFixInFp = this.assignedSid.ReturnFirstWaypointInProcedure();
        }
        else
        {
            this.firstFixInFp = this.firstRouteFixInFp;
        }
    }

    /// <summary>
    /// Chooses the first cleared climb altitude from region, SID restrictions and airport
    /// elevation, always capped at the cruise level. planCruiseLevelFeet must parse as an integer,
    /// or int.Parse throws.
    /// </summary>
    public void SetInitialClimbAltitude(Airport departureAirport)
    {
        int elevationFeet = departureAirport.elevationFeet;
        int cruiseAlt = int.Parse(this.planCruiseLevelFeet);

        // Without a SID the restriction counts as 0, so maxAltNeededInFeet reduces to the rounded
        // elevation.
        int sidAltRestrict = this.planHasSid ? this.assignedSid.HighestRestriction : 0;
        int maxAltNeededInFeet = ExtensionMethods.RoundToNearestThousand(sidAltRestrict + elevationFeet);

        // ICAO airports use the SID's lowest restriction when the highest restriction plus
        // elevation exceeds 5000 ft. Otherwise they use elevation plus 4000 ft.
        if (departureAirport.region == Phraseology.ICAO)
        {
            if (this.planHasSid && this.assignedSid.HasAltitudeRestrictions && maxAltNeededInFeet > 5000)
            {
                this.planInitialClimbAltFeet = ExtensionMethods.RoundToNearestThousand(this.assignedSid.LowestRestriction);
                if (this.planInitialClimbAltFeet > cruiseAlt)
                {
                    this.planInitialClimbAltFeet = cruiseAlt;
                }
                // This early return also skips the below-3000 ft adjustment at the end.
                return;
            }
            else
            {
                this.planInitialClimbAltFeet = ExtensionMethods.RoundToNearestThousand(4000 + elevationFeet);
            }
        }
        else
        {
            // Outside ICAO, a restricted SID uses its highest restriction without adding
            // elevation. Otherwise the altitude is elevation plus 6000 ft.
            if (this.planHasSid && this.assignedSid.HasAltitudeRestrictions)
            {
                this.planInitialClimbAltFeet = ExtensionMethods.RoundToNearestThousand(sidAltRestrict);
            }
            else
            {
                this.planInitialClimbAltFeet = ExtensionMethods.RoundToNearestThousand(6000 + elevationFeet);
            }
        }

        // For example, a cruise level of 5000 with a computed 6000 ft initial climb results in
        // 5000.
        if (this.planInitialClimbAltFeet > cruiseAlt)
        {
            this.planInitialClimbAltFeet = cruiseAlt;
        }

        // An initial climb below 3000 ft with a SID is raised to the SID's first restriction above
        // 3000, rounded and still capped at cruise. If no such restriction is found, it stays as
        // it is.
        if (this.planInitialClimbAltFeet < 3000 && this.planHasSid)
        {
            int sidRestrictAbove = this.assignedSid.ReturnFirstRestrictionAbove(3000);
            if (sidRestrictAbove > 0)
            {
                this.planInitialClimbAltFeet = Mathf.Min(
                    ExtensionMethods.RoundToNearestThousand(sidRestrictAbove), cruiseAlt);
            }
        }
    }

    /// <summary>
    /// Sets the departure hand-off altitude to half the cruise level, kept within 10000 to 19000 ft
    /// unless the cruise level is lower. A SID top altitude can then override it.
    /// </summary>
    public void SetDepartureAltitude(Airport departureAirport)
    {
        // planCruiseLevelFeet must parse as an integer, or int.Parse throws here.
        int cruiseAlt = int.Parse(this.planCruiseLevelFeet);
        // Integer division halves cruise before rounding, so a cruise level of 36000 gives 18000.
        this.planDepartureAltFeet = ExtensionMethods.RoundToNearestThousand(cruiseAlt / 2);

        // A cruise of 40000 halves to 20000, which is capped here to 19000.
        if (this.planDepartureAltFeet > 19000)
        {
            this.planDepartureAltFeet = 19000;
        }

        // A cruise of 15000 falls below the floor and becomes 10000. A cruise of 8000 becomes
        // 8000, because the floor never exceeds cruise.
        if (this.planDepartureAltFeet < 10000)
        {
            this.planDepartureAltFeet = Mathf.Min(cruiseAlt, 10000);
        }

        this.planDepartureClimbsHigher = true;

        // planDepartureClimbsHigher is set to true before this block, so it stays true whenever
        // there is no SID or the SID has no top altitude.
        if (this.planHasSid && this.assignedSid.HasTopAltitude)
        {
            // A SID top above 10000 ft becomes the departure altitude outright and marks the climb
            // as not going higher.
            if (this.assignedSid.TopAltitude > 10000)
            {
                this.planDepartureClimbsHigher = false;
            }

            // When the cruise level is at least 10000, the departure altitude is already 10000 or
            // more, so a SID top of 10000 or less never raises it.
            if (this.planDepartureClimbsHigher && this.assignedSid.TopAltitude > this.planDepartureAltFeet)
            {
                this.planDepartureAltFeet = this.assignedSid.TopAltitude;
            }
            else if (!this.planDepartureClimbsHigher)
            {
                this.planDepartureAltFeet = this.assignedSid.TopAltitude;
            }
        }
    }

    /// <summary>
    /// The code is chosen from the two airports and their phraseology regions. ResetFlightPlan
    /// releases it again.
    /// </summary>
    public void SetSquawkCode(string departIcao, string destIcao, Phraseology departPhraseology, Phraseology destPhraseology)
    {
        this.squawkCode = FlightPlanningUtilities.ReturnSquawkCode(departIcao, destIcao, departPhraseology, destPhraseology);
    }

    /// <summary>
    /// Counts a flight as domestic when both airport codes start with K, both with C, both with Y,
    /// or both share the same first two letters. Both codes need at least two characters, or
    /// Substring throws.
    /// </summary>
    public void SetFlightPlanDomesticStatus()
    {
        // For example, KAAA to KBBB is domestic through the K rule, and EGAA to EGBB is domestic
        // through the shared two-letter prefix.
        this.isDomestic = (this.planDepartureIcao.Substring(0, 1) == "K" && this.planDestinationIcao.Substring(0, 1) == "K") ||
                    (this.planDepartureIcao.Substring(0, 1) == "C" && this.planDestinationIcao.Substring(0, 1) == "C") ||
                    (this.planDepartureIcao.Substring(0, 1) == "Y" && this.planDestinationIcao.Substring(0, 1) == "Y") ||
                    (this.planDepartureIcao.Substring(0, 2) == this.planDestinationIcao.Substring(0, 2));
    }

    /// <summary>
    /// Emptying the go-around changes its waypoint count, so the next ReturnCompletePath rebuilds
    /// the with-go-around path.
    /// </summary>
    public void ClearGoAround()
    {
        // The charted list gets a new empty List instead of being cleared in place, so anything
        // still holding the old list keeps its contents.
        this.goAround.ClearPath();
        this.chartedMissedApproach = new List<Waypoint>();
        this.usingChartedGoAround = false;
        // suppressChartedGoAround is intentionally not cleared here.
    }

    /// <summary>
    /// Clears identity, altitudes, squawk, procedure names, first fixes, approach naming, raw route
    /// and runways. The procedure paths, callsign, selected approach and cached combined path are
    /// not touched here.
    /// </summary>
    public void ResetFlightPlan()
    {
        this.planAirlineIcao = string.Empty;
        this.planFlightNumber = string.Empty;
        this.planDepartureIcao = string.Empty;
        this.planDestinationIcao = string.Empty;
        this.planAlternateIcao = string.Empty;
        this.doNotTransferToCenter = false;
        this.holdForRelease = false;
        this.forceVisualArrival = false;

        this.planInitialClimbAltFeet = 0;
        this.planDepartureAltFeet = 0;
        this.planDepartureClimbsHigher = true;
        this.planCruiseLevelFeet = string.Empty;
        this.planMaxCeilingFeet = 0;
        this.planOriginTransitionAltitude = string.Empty;
        this.planDestinationTransitionAltitude = string.Empty;
        this.planOriginAirportAltitude = 0;
        this.planDestinationAirportAltitude = 0;

        // The current code is released before the field is emptied, because afterwards there would
        // be nothing left to release.
        FlightPlanningUtilities.ReleaseSquawkCode(this.squawkCode);
        this.squawkCode = string.Empty;

        this.planHasRoute = false;
        this.planFlightRules = string.Empty;

        this.planHasSid = false;
        this.planHasStar = false;
        this.arrivalDescentRegime = ArrivalDescentRegime.Unset;
        this.plannedSid = string.Empty;
        this.plannedStar = string.Empty;
        this.simbriefPlannedStar = string.Empty;
        this.simbriefPlannedDepartRunway = string.Empty;
        this.simbriefPlannedDestRunway = string.Empty;

        this.plannedSidX = string.Empty;
        this.plannedStarX = string.Empty;

        this.firstFixInFp = Waypoint.invalidWaypoint;
        this.firstRouteFixInFp = Waypoint.invalidWaypoint;
        this.lastRouteFixInFp = Waypoint.invalidWaypoint;

        this.plannedApproachX = string.Empty;
        this.plannedApproachTransitionCount = 0;
        this.approachNameRaw = string.Empty;
        this.approachName = new TextSpeakPhrase();

        this.planRouteRawWaypoints = new List<RouteRawWaypoint>();
        this.planRouteRaw = string.Empty;

        this.planDepartRunway = string.Empty;
        this.planDestRunway = string.Empty;
    }
}
