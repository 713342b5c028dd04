using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Clearance-agnostic VFR circuit spatial tracker. Computes where aircraft are
/// in the traffic pattern (upwind, crosswind, downwind, base, final) using
/// runway geometry and their transform position.
///
/// Core spatial logic: world coordinates → Unity space → rectangular pattern
/// around each active arrival runway → classify aircraft by nearest leg segment.
/// The registered aircraft lists per runway are kept here.
///
/// downwindOffsetNM: how far the downwind leg sits from the runway centreline.
/// circuitExtensionNM: how far the pattern extends past each runway end.
/// </summary>
public class CircuitManager : MonoBehaviour, IAirportController
{
    // ===== Inspector Settings =====
    [Header("Circuit Settings")]
    [Tooltip("Circuit traffic pattern direction. Left-hand is the worldwide default.")]
    [SerializeField] private CircuitDirection circuitDirection = CircuitDirection.Left;

    /// <summary>
    /// Downwind sits this far abeam the centreline. At 1.0 NM that is 185.2 Unity units, the same
    /// 185.2-per-NM factor used for every NM value in this class.
    /// </summary>
    [Header("Circuit Dimensions")]
    [Tooltip("Lateral offset from runway centerline to the downwind leg (NM). Standard is 0.5-1.0 NM.")]
    [SerializeField] private float downwindOffsetNM = 1.0f;

    /// <summary>
    /// Sets both the upwind overrun past the departure end and the final length before the
    /// threshold, so changing it moves P1 and P4 together.
    /// </summary>
    [Tooltip("How far past each runway end the pattern extends (NM). Controls upwind climb-out distance before crosswind turn, and final approach length.")]
    [SerializeField] private float circuitExtensionNM = 1.5f;

    // ===== Internal State =====
    private Airport linkedAirport;
    /// <summary>
    /// Stored so that geometry can be re-resolved against the current PlayerData, which is also the
    /// source of the Unity origin.
    /// </summary>
    private AirportInstance airportInstance;

    // Pre-computed circuit geometry per runway (world coordinates, rebuilt on airport init)
    private readonly Dictionary<string, CircuitGeometry> circuitGeometryByRunway = new Dictionary<string, CircuitGeometry>();

    // Aircraft currently registered on circuit, per runway
    private readonly Dictionary<string, List<CircuitAircraftState>> circuitAircraftByRunway = new Dictionary<string, List<CircuitAircraftState>>();

    // Track which runways were last built (for dynamic rebuild detection)
    private readonly HashSet<string> lastActiveRunways = new HashSet<string>();

    // Player aircraft: ground state from the previous cycle (for takeoff detection)
    private bool lastPlayerOnGround = true;

    // Periodic sampler — runs every dutyCycle seconds
    private const float dutyCycle = 2f;
    /// <summary>
    /// Compared against Time.time in Update. Starting at 0 means the first cycle can run once the
    /// first dutyCycle seconds of game time have passed.
    /// </summary>
    private float cycleTimer = 0f;
    /// <summary>
    /// Starts false, so no AGL crossing can fire until at least one cycle has seen the player below
    /// 100 ft.
    /// </summary>
    private bool lastPlayerBelowAGLThreshold = false;

    // Altitude gate: aircraft above (circuitAlt + this) get CircuitLeg.None
    private const float altitudeGateFeet = 1500f;

    // Segment matching tolerances
    private const float segmentMaxDistNM = 1.5f;
    /// <summary>
    /// Measured as an absolute DeltaAngle, so headings within ±60° of a leg's expected track count
    /// as matching, and wrap-around at 360 is handled.
    /// </summary>
    private const float headingToleranceDeg = 60f;

    // ===== IAirportController Implementation =====

    public void SyncAirport(Airport airport, AirportInstance airportInstance)
    {
        // Both references must be set before RebuildGeometry, because it reads them and returns
        // early when either is missing.
        this.linkedAirport = airport;
        this.airportInstance = airportInstance;

        // Refresh circuit direction from airport config
        if (!string.IsNullOrEmpty(airport.vfrDirectionOfCircuits))
        {
            // Any value containing "right", in any case, selects a right-hand circuit. Every other
            // non-empty value selects left, and an empty value keeps the current setting.
            circuitDirection = airport.vfrDirectionOfCircuits.ToLower().Contains("right") ? CircuitDirection.Right : CircuitDirection.Left;
        }

        // Clears all geometry and rebuilds it. The registered aircraft lists survive, so tracking
        // carries on across a resync.
        RebuildGeometry();
    }

    public void RebuildGeometry()
    {
        // Clearing first means an early return below leaves no geometry at all, so every leg query
        // returns None until a later rebuild succeeds.
        circuitGeometryByRunway.Clear();
        // Cleared together with the geometry so that Update's SetEquals check sees the change and
        // triggers another rebuild once data is available.
        lastActiveRunways.Clear();

        if (linkedAirport == null)
        {
            return;
        }

        if (linkedAirport.runwaysById == null || linkedAirport.runwaysById.Count == 0)
        {
            return;
        }

        float baseAlt = linkedAirport.vfrCircuitAlt;

        // Geometry is resolved relative to the player's data. Without it nothing is built, and
        // Update keeps retrying because the geometry count stays zero.
        var playerData = airportInstance != null ? airportInstance.CommonData.PlayerData : null;
        if (playerData == null)
        {
            return;
        }

        foreach (var kvp in linkedAirport.runwaysById)
        {
            string runwayId = kvp.Key;
            RunwayDetails rwDetails = kvp.Value;

            // Only active arrival runways get a circuit. Inactive runways lose their geometry, but
            // their aircraft lists are kept.
            if (!rwDetails.isActiveArrival)
            {
                continue;
            }

            // Determine circuit side based on traffic direction
            bool isLeftHand = !linkedAirport.GetCircuitDirection(runwayId).ToLower().Contains("right");

            // The per-runway direction from the airport is used here, not the circuitDirection
            // field set in SyncAirport.
            BuildGeometryForRunway(runwayId, rwDetails, playerData, isLeftHand, baseAlt);
            lastActiveRunways.Add(runwayId);
        }
    }

    private void BuildGeometryForRunway(string runwayId, RunwayDetails details, PlayerData playerData, bool isLeftHand, float circuitAltFeet)
    {
        // The start coordinate is treated as the landing threshold and the end coordinate as the
        // departure end. The direction between them defines the runway heading.
        WorldCoordinate thresholdCoord = details.ReturnStartCoord();
        WorldCoordinate departureEndCoord = details.ReturnEndCoord();

        Vector3 thresholdUnity = TransformUtilities.TransformCoord(thresholdCoord, playerData);
        Vector3 departureUnity = TransformUtilities.TransformCoord(departureEndCoord, playerData);

        // Flattened to the XZ plane so that runway length and heading ignore any elevation
        // difference between the ends.
        thresholdUnity.y = 0;
        departureUnity.y = 0;

        // Runway heading
        float runwayHeading = PositionUtilities.ReturnHeadingFromVector((departureUnity - thresholdUnity).normalized);

        // With a 0.5 NM runway (92.6 units) and a 1.5 NM extension (277.8 units),
        // UpwindEndAlongTrack is 370.4 and FinalStartAlongTrack is -277.8.
        float runwayLengthUnity = Vector3.Distance(thresholdUnity, departureUnity);

        // Convert NM offsets to Unity units (1 NM = 185.2 units)

        // Pattern dimensions from inspector fields (NM)
        float downwindOffsetUnity = downwindOffsetNM  * 185.2f;
        // At the default 1.5 NM this is 277.8 Unity units.
        float extensionUnity = circuitExtensionNM * 185.2f;

        // Pre-compute absolute positions along runway track
        float upwindEndAlongTrack = runwayLengthUnity + extensionUnity;  // C1: beyond departure end
        // A negative value means the point lies behind the threshold along the runway track.
        float finalStartAlongTrack = -extensionUnity;                      // C4: behind threshold

        var geometry = new CircuitGeometry
        {
            ThresholdCoord = thresholdCoord,
            DepartureEndCoord = departureEndCoord,
            RunwayHeading = runwayHeading,
            RunwayLengthUnity = runwayLengthUnity,
            ExtensionUnity = extensionUnity,
            LateralOffsetUnity = downwindOffsetUnity,
            CircuitAltFeet = circuitAltFeet,
            IsLeftHand = isLeftHand,
            UpwindEndAlongTrack = upwindEndAlongTrack,
            FinalStartAlongTrack = finalStartAlongTrack,
            DownwindOffsetUnity = downwindOffsetUnity
        };

        // An indexer assignment, so a rebuild overwrites any earlier geometry for this runway.
        circuitGeometryByRunway[runwayId] = geometry;

        // Never replaces an existing list, so aircraft registered before a rebuild stay tracked.
        if (!circuitAircraftByRunway.ContainsKey(runwayId))
        {
            circuitAircraftByRunway[runwayId] = new List<CircuitAircraftState>();
        }
    }

    /// <summary>
    /// Determine which circuit leg an aircraft is on for a given runway.
    /// Spatial classification based on aircraft transform position and heading.
    /// Used by both periodic tracker and UI queries.
    /// </summary>
    public CircuitLeg GetCircuitLeg(Aircraft aircraft, string runwayId)
    {
        // None is the answer for every missing input, and callers treat None as "not on the
        // circuit".
        if (aircraft == null || string.IsNullOrEmpty(runwayId)) return CircuitLeg.None;

        // Runways with no built geometry, such as inactive ones, always classify as None.
        if (!circuitGeometryByRunway.TryGetValue(runwayId, out CircuitGeometry geom)) return CircuitLeg.None;
        if (airportInstance == null) return CircuitLeg.None;

        PlayerData playerData = airportInstance.CommonData.PlayerData;
        if (playerData == null) return CircuitLeg.None;

        // Per-aircraft circuit direction override (falls back to airport default)
        bool isLeftHand = geom.IsLeftHand;
        string overrideDir = aircraft.AircraftStateFlags.overrideCircuitDirection;
        if (!string.IsNullOrEmpty(overrideDir))
        {
            // Any override other than "right", in any case, means left-hand. Unlike the airport
            // setting, this is an exact match, not a Contains check.
            isLeftHand = overrideDir.ToLower() != "right";
        }

        // Uses the cached-direction resolve when the aircraft's direction matches the runway's,
        // and flips the lateral side only for aircraft with a differing override.
        var resolved = (isLeftHand == geom.IsLeftHand)
            ? geom.Resolve(playerData)
            : geom.ResolveWithDirection(playerData, isLeftHand);

        // Altitude gate: only classify aircraft within pattern altitude band
        if (aircraft.AircraftData.Altitude > geom.CircuitAltFeet + altitudeGateFeet) return CircuitLeg.None;

        // Aircraft position (XZ only — vertical handled by altitude gate above)
        Vector3 aircraftPos = aircraft.transform.position;
        // The distance is horizontal only. Height is handled by the altitude gate, so an aircraft
        // below circuit altitude is still classified.
        aircraftPos.y = 0;

        // 1.5 NM gives 277.8 units. An aircraft farther than this from every leg is None.
        float segmentMaxDistUnity = segmentMaxDistNM * 185.2f; // NM → Unity units

        float runwayHeading = geom.RunwayHeading;
        // Example: a runway heading of 090 gives a reciprocal of 270. For a left-hand circuit the
        // lateral heading is 000 and its reciprocal 180. For right-hand they are 180 and 000.
        float runwayReciprocal = (geom.RunwayHeading + 180f) % 360f;
        float lateralHeading = isLeftHand
            ? (geom.RunwayHeading - 90f + 360f) % 360f
            : (geom.RunwayHeading + 90f) % 360f;
        float lateralReciprocal = (lateralHeading + 180f) % 360f;

        float aircraftHeading = aircraft.AircraftData.HeadingTrue;

        // Each segment tested below may replace the best match only when it is strictly closer and
        // the heading agrees, so when distances tie, the earlier leg in this order wins.
        float bestDist = float.MaxValue;
        CircuitLeg bestLeg = CircuitLeg.None;

        // Upwind: from departure end through P1 (first/upwind leg)
        CheckSegment(aircraftPos, resolved.DepartureEnd, resolved.P1, runwayHeading, aircraftHeading, segmentMaxDistUnity, CircuitLeg.Upwind, ref bestDist, ref bestLeg);

        // Crosswind: P1 → P2
        CheckSegment(aircraftPos, resolved.P1, resolved.P2, lateralHeading, aircraftHeading, segmentMaxDistUnity, CircuitLeg.Crosswind, ref bestDist, ref bestLeg);

        // Downwind: P2 → P3
        CheckSegment(aircraftPos, resolved.P2, resolved.P3, runwayReciprocal, aircraftHeading, segmentMaxDistUnity, CircuitLeg.Downwind, ref bestDist, ref bestLeg);

        // Base: P3 → P4 (close crosswind leg toward final)
        CheckSegment(aircraftPos, resolved.P3, resolved.P4, lateralReciprocal, aircraftHeading, segmentMaxDistUnity, CircuitLeg.Base, ref bestDist, ref bestLeg);

        // Final: P4 → Threshold
        CheckSegment(aircraftPos, resolved.P4, resolved.ThresholdPos, runwayHeading, aircraftHeading, segmentMaxDistUnity, CircuitLeg.Final, ref bestDist, ref bestLeg);

        // None is returned when no leg is within range with a matching heading, for example an
        // aircraft flying the pattern the wrong way round.
        return bestLeg;
    }

    /// <summary>
    /// Check if a point projects onto a segment and if the aircraft heading matches.
    /// Updates best match if this segment is closer.
    /// </summary>
    private static void CheckSegment(
        Vector3 point, Vector3 segA, Vector3 segB,
        float expectedHeading, float aircraftHeading,
        float maxDist, CircuitLeg leg,
        ref float bestDist, ref CircuitLeg bestLeg)
    {
        // The distance is checked before the heading, so a far segment is rejected without looking
        // at the heading.
        float dist = DistanceToSegment(point, segA, segB);
        if (dist > maxDist) return;
        // A strict closeness test: an equal distance keeps the leg that was checked earlier.
        if (dist >= bestDist) return;

        float headingDiff = Mathf.Abs(Mathf.DeltaAngle(aircraftHeading, expectedHeading));
        if (headingDiff > headingToleranceDeg) return;

        bestDist = dist;
        bestLeg = leg;
    }

    /// <summary>
    /// Distance from a point to a line segment (XZ plane only).
    /// </summary>
    private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float lenSq = ab.sqrMagnitude;
        // Treats a near-zero-length segment as a single point, which avoids dividing by zero in
        // the projection below.
        if (lenSq < 0.0001f) return Vector3.Distance(p, a);

        // The clamp to 0..1 keeps the projection on the segment, so points beyond either end
        // measure to the nearest endpoint.
        float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / lenSq);
        Vector3 projection = a + ab * t;
        return Vector3.Distance(p, projection);
    }

    /// <summary>
    /// Returns the queue position (1-based) for the given aircraft on the given runway.
    /// 1 = front of queue (closest to threshold, highest leg priority). Ties broken by proximity to threshold.
    /// </summary>
    public int GetQueuePosition(Aircraft aircraft, string runwayId)
    {
        // Invalid input reports position 1, so callers always get a rank of at least 1.
        if (aircraft == null || string.IsNullOrEmpty(runwayId)) return 1;

        // Use tracked leg (stable, assigned by periodic scan) with fallback to snapshot
        int playerLegPriority = GetLegPriority(GetTrackedLeg(aircraft, runwayId));

        // Compute threshold distance once (shared by player and competitors)
        if (!circuitGeometryByRunway.TryGetValue(runwayId, out CircuitGeometry geom)) return 1;
        if (airportInstance == null) return 1;
        PlayerData playerData = airportInstance.CommonData.PlayerData;
        if (playerData == null) return 1;
        var resolved = geom.Resolve(playerData);

        // Distances to the threshold break ties only between aircraft on the same leg priority.
        // Across different legs, the leg priority alone decides.
        float playerDistToThreshold = Vector3.Distance(aircraft.transform.position.ReturnWith(y: 0), resolved.ThresholdPos);

        int position = 0;
        if (circuitAircraftByRunway.TryGetValue(runwayId, out var registered))
        {
            foreach (var item in registered)
            {
                // The queried aircraft is skipped, so it never counts itself. Entries whose
                // aircraft has been destroyed are also ignored.
                if (item.Aircraft == null || item.Aircraft == aircraft) continue;
                int theirPriority = GetLegPriority(item.CurrentLeg);
                // An aircraft on a later leg, such as Final ahead of Base, is always counted as
                // ahead, whatever its distance.
                if (theirPriority > playerLegPriority)
                {
                    position++;
                }
                else if (theirPriority == playerLegPriority)
                {
                    float theirDistToThreshold = Vector3.Distance(item.Aircraft.transform.position.ReturnWith(y: 0), resolved.ThresholdPos);
                    // Strictly closer only, so two aircraft at the same distance do not count each
                    // other.
                    if (theirDistToThreshold < playerDistToThreshold) position++;
                }
            }
        }
        // Add aircraft that have been cleared to land (landing on axis, rollout, or queued for takeoff)
        position += airportInstance.RunwayController.ReturnAircraftClearedLandingCount(runwayId);

        // Converts the count of aircraft ahead to a 1-based rank. For example, 2 aircraft ahead
        // plus 1 cleared to land gives position 4.
        return position + 1;
    }

    /// <summary>
    /// Returns the nearest opposing aircraft on the same runway with higher queue priority than the given aircraft.
    /// Returns null if no higher-priority aircraft are on this runway.
    /// </summary>
    public Aircraft GetTrafficAhead(Aircraft aircraft, string runwayId)
    {
        if (aircraft == null || string.IsNullOrEmpty(runwayId)) return null;

        int playerLegPriority = GetLegPriority(GetTrackedLeg(aircraft, runwayId));

        if (!circuitGeometryByRunway.TryGetValue(runwayId, out CircuitGeometry geom)) return null;
        if (airportInstance == null) return null;
        PlayerData playerData = airportInstance.CommonData.PlayerData;
        if (playerData == null) return null;
        var resolved = geom.Resolve(playerData);

        Vector3 playerPos = aircraft.transform.position.ReturnWith(y: 0);
        float playerDistToThreshold = Vector3.Distance(playerPos, resolved.ThresholdPos);

        Aircraft nearestAhead = null;
        float nearestDist = float.MaxValue;

        if (circuitAircraftByRunway.TryGetValue(runwayId, out var registered))
        {
            foreach (var item in registered)
            {
                if (item.Aircraft == null || item.Aircraft == aircraft) continue;
                int theirPriority = GetLegPriority(item.CurrentLeg);

                bool isAhead = false;
                // Uses the same ahead rule as GetQueuePosition.
                if (theirPriority > playerLegPriority)
                {
                    isAhead = true;
                }
                else if (theirPriority == playerLegPriority)
                {
                    float theirDistToThreshold = Vector3.Distance(item.Aircraft.transform.position.ReturnWith(y: 0), resolved.ThresholdPos);
                    if (theirDistToThreshold < playerDistToThreshold) isAhead = true;
                }

                if (isAhead)
                {
                    Vector3 theirPos = item.Aircraft.transform.position.ReturnWith(y: 0);
                    // The nearest pick is by distance to the queried aircraft, so the result is the
                    // aircraft immediately ahead to follow.
                    float dist = Vector3.Distance(theirPos, playerPos);
                    if (dist < nearestDist)
                    {
                        nearestDist = dist;
                        nearestAhead = item.Aircraft;
                    }
                }
            }
        }

        return nearestAhead;
    }

    /// <summary>
    /// A higher number is closer to landing. None gets 0, so untracked or unclassified aircraft
    /// rank behind every leg.
    /// </summary>
    private static int GetLegPriority(CircuitLeg leg)
    {
        switch (leg)
        {
            case CircuitLeg.Final: return 5;
            case CircuitLeg.Base: return 4;
            case CircuitLeg.Downwind: return 3;
            case CircuitLeg.Crosswind: return 2;
            case CircuitLeg.Upwind: return 1;
            default: return 0;
        }
    }

    /// <summary>
    /// Register an aircraft as on the VFR circuit for a given runway.
    /// The initial leg is taken from a GetCircuitLeg() snapshot. Falls back to the first
    /// runway with geometry if the requested runway has none.
    /// </summary>
    public void RegisterCircuitAircraft(Aircraft aircraft, string runwayId)
    {
        if (aircraft == null || string.IsNullOrEmpty(runwayId)) return;

        // Remove from any other runway groups (aircraft should only be on one runway's circuit)
        foreach (var kvp in circuitAircraftByRunway)
        {
            // Removing from every runway first guarantees that an aircraft sits in at most one
            // list, even when it re-registers on another runway.
            kvp.Value.RemoveAll(s => s.Aircraft == aircraft);
        }

        if (!circuitGeometryByRunway.ContainsKey(runwayId))
        {
            if (circuitGeometryByRunway.Count > 0)
            {
                // Dictionary key order is not specified, so with several active runways this
                // fallback runway can be any one of them.
                runwayId = circuitGeometryByRunway.Keys.First();
            }
            else
            {
                // With no geometry at all the aircraft is left unregistered, having already been
                // removed from every list above.
                return;
            }
        }

        if (!circuitAircraftByRunway.TryGetValue(runwayId, out var list))
        {
            list = new List<CircuitAircraftState>();
            circuitAircraftByRunway[runwayId] = list;
        }

        // Always true here, since the removal above cleared this aircraft. It guards against
        // duplicates if that loop ever changes.
        if (!list.Any(s => s.Aircraft == aircraft))
        {
            var state = new CircuitAircraftState(aircraft);
            // A snapshot taken now, so queue ranking is correct immediately instead of waiting for
            // the next periodic cycle.
            state.CurrentLeg = GetCircuitLeg(aircraft, runwayId);
            list.Add(state);
            EventLogger.Log($"[VFR - Debug] CircuitManager: Registered {aircraft.AircraftData.CallsignText} on {runwayId}, initialLeg={state.CurrentLeg}", true);
        }
    }

    /// <summary>
    /// Remove an aircraft from all circuit lists (circuit abandoned, transferred, etc.).
    /// </summary>
    public void UnregisterCircuitAircraft(Aircraft aircraft)
    {
        if (aircraft == null) return;

        EventLogger.Log($"[VFR - Debug] CircuitManager: Unregistered {aircraft.AircraftData.CallsignText}", true);

        foreach (var kvp in circuitAircraftByRunway)
        {
            kvp.Value.RemoveAll(s => s.Aircraft == aircraft);
        }
    }

    /// <summary>
    /// Get the pre-computed circuit geometry for a runway (read-only).
    /// </summary>
    public CircuitGeometry GetGeometry(string runwayId)
    {
        if (string.IsNullOrEmpty(runwayId)) return null;
        circuitGeometryByRunway.TryGetValue(runwayId, out var geom);
        return geom;
    }

    [Serializable]
    private struct CircuitAircraftRow
    {
        public string Runway;
        public string Callsign;
        public CircuitLeg Leg;
        public string Direction;
    }

    /// <summary>
    /// Not referenced in this class. It flattens every list into rows, showing the override
    /// direction or the runway's default as its first letter, and "L" when neither is set.
    /// </summary>
    private List<CircuitAircraftRow> CircuitAircraftDisplay
    {
        get
        {
            var rows = new List<CircuitAircraftRow>();
            foreach (var kvp in circuitAircraftByRunway)
            {
                foreach (var state in kvp.Value)
                {
                    if (state.Aircraft == null) continue;
                    string dir = state.Aircraft.AircraftStateFlags.overrideCircuitDirection;
                    if (string.IsNullOrEmpty(dir) && linkedAirport != null)
                    {
                        dir = linkedAirport.GetCircuitDirection(kvp.Key);
                    }
                    rows.Add(new CircuitAircraftRow
                    {
                        Runway = kvp.Key,
                        Callsign = state.Aircraft.AircraftData.CallsignText,
                        Leg = state.CurrentLeg,
                        Direction = string.IsNullOrEmpty(dir) ? "L" : dir[0].ToString().ToUpper()
                    });
                }
            }
            return rows;
        }
    }

   
    /// <summary>
    /// Pre-computed circuit geometry for one runway direction (world coordinates).
    /// Runway-Relative Rectilinear Pattern: perfectly parallel legs aligned to runway heading.
    /// </summary>
    public class CircuitGeometry
    {
        public WorldCoordinate ThresholdCoord;
        public WorldCoordinate DepartureEndCoord;
        public float RunwayHeading;
        public float CircuitAltFeet;
        public bool IsLeftHand;

        // Unity-space values for segment matching
        public float RunwayLengthUnity;
        public float ExtensionUnity;
        public float LateralOffsetUnity;
        public float UpwindEndAlongTrack;
        public float FinalStartAlongTrack;
        public float DownwindOffsetUnity;

        /// <summary>
        /// Resolve geometry to Unity-space positions using airport-level direction.
        /// </summary>
        public ResolvedPositions Resolve(PlayerData playerData)
        {
            // Transforms the stored world coordinates on every call, so the positions follow any
            // change in the PlayerData origin instead of going stale.
            return ResolveWithDirection(playerData, IsLeftHand);
        }

        /// <summary>
        /// Resolve geometry to Unity-space positions with explicit direction.
        /// Flips the lateral offset sign for right-hand circuits while reusing pre-computed data.
        /// </summary>
        public ResolvedPositions ResolveWithDirection(PlayerData playerData, bool isLeftHand)
        {
            Vector3 thresholdPos = TransformUtilities.TransformCoord(ThresholdCoord, playerData);
            Vector3 departureEnd = TransformUtilities.TransformCoord(DepartureEndCoord, playerData);

            thresholdPos.y = 0;
            departureEnd.y = 0;

            // The positions are recomputed here rather than taken from RunwayLengthUnity, so only
            // the stored extension and offset lengths are reused.
            Vector3 runwayDir = (departureEnd - thresholdPos).normalized;

            // Left circuit: lateralDir = Cross(runwayDir, up)
            // Right circuit: lateralDir = Cross(up, runwayDir), the opposite side
            Vector3 lateralDir;
            if (isLeftHand)
            {
                // With runwayDir as +Z (north), Cross(forward, up) gives -X, which places a
                // left-hand circuit west of a northbound runway, on the pilot's left.
                Vector3 inwardFromThreshold = Vector3.Cross(runwayDir, Vector3.up);
                lateralDir = inwardFromThreshold.normalized;
            }
            else
            {
                // The opposite cross product gives +X, which places the pattern on the right of a
                // northbound runway.
                Vector3 outwardFromDeparture = Vector3.Cross(Vector3.up, runwayDir);
                lateralDir = outwardFromDeparture.normalized;
            }

            // Runway-relative rectangular geometry:
            // Upwind: extends ExtensionUnity past departure end
            // Crosswind: at the upwind end, turns laterally
            // Downwind: parallel to runway, extends past threshold by ExtensionUnity
            // Base: from downwind end back onto the extended centreline
            // Final: extended centreline to threshold
            //
            // P1 = upwind end (end of climb-out, start of crosswind)
            // P2 = downwind start (P1 offset laterally by LateralOffsetUnity)
            // P3 = downwind end (extended ExtensionUnity past threshold)
            // P4 = base end (final approach start, on the extended centreline)

            Vector3 P1 = departureEnd + runwayDir * ExtensionUnity;
            // Example: for a northbound runway with an extension of 277.8 and an offset of 185.2
            // on a left-hand circuit, P1 is 277.8 north of the departure end and P2 is 185.2 west
            // of P1.
            Vector3 P2 = P1 + lateralDir * LateralOffsetUnity;
            Vector3 P3 = thresholdPos - runwayDir * ExtensionUnity + lateralDir * LateralOffsetUnity;
            // P4 lies on the extended centreline, so base runs from P3 across to P4 and final from
            // P4 to the threshold.
            Vector3 P4 = thresholdPos - runwayDir * ExtensionUnity;

            return new ResolvedPositions
            {
                ThresholdPos = thresholdPos,
                DepartureEnd = departureEnd,
                RunwayDir = runwayDir,
                LateralDir = lateralDir,
                P1 = P1,
                P2 = P2,
                P3 = P3,
                P4 = P4
            };
        }
    }

    /// <summary>
    /// Resolved Unity-space positions for circuit geometry. Computed once per classification cycle.
    /// </summary>
    public struct ResolvedPositions
    {
        public Vector3 ThresholdPos;
        public Vector3 DepartureEnd;
        public Vector3 RunwayDir;
        public Vector3 LateralDir;
        public Vector3 P1; // Upwind end: DepartureEnd + Ext * RunwayDir (end of upwind, start of crosswind)
        public Vector3 P2; // Downwind start: P1 + Lat * LateralDir
        public Vector3 P3; // Downwind end: Th - Ext * RunwayDir + Lat * LateralDir
        public Vector3 P4; // Base end: Th - Ext * RunwayDir (beginning of final)
    }

    /// <summary>
    /// Tracks a single aircraft on the circuit for a specific runway.
    /// </summary>
    public class CircuitAircraftState
    {
        public Aircraft Aircraft;
        public CircuitLeg CurrentLeg;

        /// <summary>
        /// Create circuit aircraft state with no leg assigned yet.
        /// </summary>
        public CircuitAircraftState(Aircraft aircraft)
        {
            Aircraft = aircraft;
            // Stays None until the first classification. RegisterCircuitAircraft overwrites it
            // straight away.
            CurrentLeg = CircuitLeg.None;
        }

        public override string ToString()
        {
            string callsign = Aircraft != null ? Aircraft.AircraftData.CallsignText : "(null)";
            return $"{callsign} — {CurrentLeg}";
        }
    }

    // ===== Circuit Periodic Tracking =====

    /// <summary>
    /// Continuous circuit tracking. Every dutyCycle seconds, checks for runway
    /// rebuilds and updates progression leg for all tracked aircraft.
    /// Also detects player ground→airborne transitions and refreshes controller actions.
    /// </summary>
    private void Update()
    {
        // Periodic rebuild every dutyCycle seconds
        if (Time.time - cycleTimer < dutyCycle) return;
        // Stamped with the current time rather than advanced by dutyCycle, so a slow frame delays
        // every later cycle instead of catching up.
        cycleTimer = Time.time;

        if (linkedAirport == null || linkedAirport.runwaysById == null || linkedAirport.runwaysById.Count == 0) return;

        // Check if activeArrivalRunways changed — rebuild geometry if so
        var currentActiveRunways = new HashSet<string>();
        foreach (var kvp in linkedAirport.runwaysById)
        {
            if (kvp.Value.isActiveArrival) currentActiveRunways.Add(kvp.Key);
        }

        bool needsRebuild = false;

        // No geometry exists yet but airport has active arrival runways — build now
        if (circuitGeometryByRunway.Count == 0 && currentActiveRunways.Count > 0)
        {
            needsRebuild = true;
        }

        // Rebuilds only when the set of active arrival runways has changed. Changing only a
        // runway's circuit direction does not trigger a rebuild here.
        if (!needsRebuild && !currentActiveRunways.SetEquals(lastActiveRunways)) needsRebuild = true;

        if (needsRebuild) RebuildGeometry();

        // Update progression leg for all tracked aircraft
        UpdateTrackedAircraftLegs();

        // Player aircraft: periodic state check
        CheckPlayerCircuitState();
    }

    /// <summary>
    /// Updates the tracked progression leg for every registered aircraft.
    /// Called every dutyCycle seconds. Removes null-aircraft entries.
    /// </summary>
    private void UpdateTrackedAircraftLegs()
    {
        foreach (var kvp in circuitAircraftByRunway)
        {
            string runwayId = kvp.Key;
            List<CircuitAircraftState> list = kvp.Value;

            // Remove null-reference entries (aircraft destroyed / scene unloaded)
            list.RemoveAll(s => s.Aircraft == null);

            foreach (var state in list)
            {
                CircuitLeg oldLeg = state.CurrentLeg;
                CircuitLeg newLeg = GetCircuitLeg(state.Aircraft, runwayId);
                if (newLeg != oldLeg)
                {
                    // Logging is throttled per callsign and runway to one line every 10 s, so an
                    // aircraft flickering between legs at a boundary does not flood the log.
                    EventLogger.LogThrottled($"circuitleg:{state.Aircraft.AircraftData.CallsignText}:{runwayId}",
                        $"[VFR - Debug] CircuitManager: {state.Aircraft.AircraftData.CallsignText} leg {oldLeg} → {newLeg} on {runwayId}", 10f, true);
                }
                state.CurrentLeg = newLeg;
                // Mirrored onto the aircraft flags so that code holding only the aircraft can read
                // its leg without a runway ID.
                state.Aircraft.AircraftStateFlags.lastKnownCircuitLeg = newLeg;
            }
        }
    }

    /// <summary>
    /// Returns the tracked circuit leg for an aircraft on a given runway.
    /// Falls back to GetCircuitLeg() (snapshot) if not currently tracked.
    /// </summary>
    public CircuitLeg GetTrackedLeg(Aircraft aircraft, string runwayId)
    {
        if (aircraft == null || string.IsNullOrEmpty(runwayId)) return CircuitLeg.None;

        if (circuitAircraftByRunway.TryGetValue(runwayId, out var list))
        {
            foreach (var state in list)
            {
                if (state.Aircraft == aircraft) return state.CurrentLeg;
            }
        }

        // Untracked aircraft fall back to a live snapshot, so ranking still works for aircraft
        // that never registered.
        return GetCircuitLeg(aircraft, runwayId);
    }

    /// <summary>
    /// Returns all tracked aircraft on a given runway's circuit. Used by UI systems.
    /// </summary>
    public IReadOnlyList<CircuitAircraftState> GetCircuitAircraft(string runwayId)
    {
        if (string.IsNullOrEmpty(runwayId)) return Array.Empty<CircuitAircraftState>();

        if (circuitAircraftByRunway.TryGetValue(runwayId, out var list))
            return list;

        return Array.Empty<CircuitAircraftState>();
    }

    /// <summary>
    /// Returns the count of non-null tracked aircraft on a given runway's circuit.
    /// </summary>
    public int GetCircuitAircraftCount(string runwayId)
    {
        if (string.IsNullOrEmpty(runwayId)) return 0;

        if (circuitAircraftByRunway.TryGetValue(runwayId, out var list))
            return list.Count(s => s.Aircraft != null);

        return 0;
    }

    private void CheckPlayerCircuitState()
    {
        if (airportInstance == null) return;
        Aircraft playerRef = airportInstance.PlayerAircraftRef;
        if (playerRef == null) return;

        // Only track VFR player aircraft
        if (!playerRef.AircraftStateFlags.isVfr) return;

        string assignedRunway = playerRef.AircraftStateFlags.assignedRunway;
        if (string.IsNullOrEmpty(assignedRunway)) return;

        // The player is classified directly rather than through registration, so this works even
        // when the player is in no list.
        CircuitLeg currentLeg = GetCircuitLeg(playerRef, assignedRunway);

        // Cache player's leg for UI queries
        playerRef.AircraftStateFlags.lastKnownCircuitLeg = currentLeg;

        // Detect player ground→airborne transition (player took off)
        bool playerOnGround = playerRef.AircraftData.IsOnGround;
        // Fires once, on the cycle the ground flag flips, and only for a cleared VFR departure
        // that is not flying circuits. The flag is updated afterwards in every case.
        if (lastPlayerOnGround && !playerOnGround && playerRef.AircraftStateFlags.hasVFRClearance && playerRef.AircraftStateFlags.lookingForVFRDeparture && !playerRef.AircraftStateFlags.lookingForVFRCircuits)
        {
            EventLogger.Log($"[VFR - Debug] CircuitManager: Player ground→airborne transition, refreshing actions (departure)", true);
            if (playerRef.TunedControllerAI != null) playerRef.TunedControllerAI.TryRefreshActions(playerRef);
        }
        // Updated on every cycle for VFR players with an assigned runway, so an early return above
        // leaves a stale value that can produce a missed or late transition.
        lastPlayerOnGround = playerOnGround;

        if (!playerOnGround && playerRef.AircraftStateFlags.lookingForVFRCircuits && !playerRef.AircraftStateFlags.hasReportedCircuitIntentions)
        {
            // The height above the airport is taken from the airport elevation. With no linked
            // airport the elevation is 0, and AGL becomes the raw altitude.
            float landingAlt = playerRef.AircraftData.Altitude - (linkedAirport?.elevationFeet ?? 0);
            bool belowThreshold = landingAlt < 100f;
            // Fires only on an upward crossing, from below 100 ft to 100 ft or more, while the
            // player is airborne and has not yet reported circuit intentions.
            if (lastPlayerBelowAGLThreshold && !belowThreshold)
            {
                EventLogger.Log($"[VFR - Debug] CircuitManager: Player crossed 100ft AGL ({landingAlt:F0}ft), refreshing actions", true);
                playerRef.TunedControllerAI?.TryRefreshActions(playerRef);
            }
            lastPlayerBelowAGLThreshold = belowThreshold;
            return;
        }

        // Resetting to true outside that state means the first sampled cycle in it fires
        // immediately if the player is already at or above 100 ft AGL.
        lastPlayerBelowAGLThreshold = true;
    }
}
