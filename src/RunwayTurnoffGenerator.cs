using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Pathing;
public static class RunwayTurnoffGenerator
{
    // --- Exit-angle limits -------------------------------------------------------------
    // ExitAngle = turnoff's offset from the runway centreline, measured on the chord of the
    // exit path via ReturnExitChordAngle().
    private const float highSpeedExitMaxAngle = 35f;   // straight exits permitted up to here
    /// <summary>
    /// Connections from 75° up to but not including 92° count as wide and are used only as a last
    /// speed-compatible resort.
    /// </summary>
    private const float narrowConnectionMaxAngle = 75f; // connections below this count as narrow
    /// <summary>
    /// 92° and above points back across the runway.
    /// </summary>
    private const float wideConnectionMaxAngle = 92f;  // connections at or above this are never taken

    /// <summary>
    /// Returns the highest speed at the turnoff point (in game units) that the given exit angle permits:
    ///   &lt;=35°: 60 kt · &lt;=45°: 45 kt · &lt;=60°: 35 kt · &gt;60°: 15 kt.
    /// </summary>
    public static float MaxSpeedForExitAngle(float angleDeg)
    {
        // Bands are inclusive at their upper edge, so exactly 45° still allows 45 kt.
        float kt = angleDeg <= highSpeedExitMaxAngle ? 60f
            : angleDeg <= 45f ? 45f
            : angleDeg <= 60f ? 35f
            : 15f;
        // Knots to m/s, then 10 m per game unit: 60 kt gives 60 × 0.5144 × 0.1 ≈ 3.09 units/s.
        return kt * 0.5144444f * 0.1f; // knots -> m/s -> game units
    }

    /// <summary>
    /// Overload that discards the effective exit angle.
    /// </summary>
    public static List<TaxiPoint> Generate(string destinationIcao, string destinationRunway,
                    Vector3 startPoint, CommonData commonData, Vector3 gatePosition,
                    float touchdownSpeed = 0f, float brakingDecel = 0f)
        => Generate(destinationIcao, destinationRunway, startPoint, commonData, gatePosition,
                    out _, touchdownSpeed, brakingDecel);

    /// <summary>
    /// Returns an empty list when the airport, its pathing, or the runway id is unknown;
    /// effectiveExitAngle stays 0 in those cases.
    /// </summary>
    public static List<TaxiPoint> Generate(string destinationIcao, string destinationRunway,
                    Vector3 startPoint, CommonData commonData, Vector3 gatePosition,
                    out float effectiveExitAngle, float touchdownSpeed = 0f, float brakingDecel = 0f)
    {
        effectiveExitAngle = 0f;

        AirportData data = commonData.AirportData;
        if (!data.AirportsByIcao.TryGetValue(destinationIcao, out Airport destinationAirport)) return new List<TaxiPoint>();

        if (destinationAirport == null || destinationAirport.airportInstance?.Pathing == null) return new List<TaxiPoint>();
        if (!destinationAirport.runwaysById.TryGetValue(destinationRunway, out RunwayDetails rwyDetails)) return new List<TaxiPoint>();

        string runwayId = destinationRunway;
        RunwayPath runwayPath = destinationAirport.airportInstance.Pathing.ReturnRunwayPathById(runwayId);
        // When the given id names the runway's end, start and end are swapped so coordA is always
        // the landing threshold.
        bool isEnd = runwayPath.IdentifierEnd == runwayId;
        
        WorldCoordinate coordA = isEnd ? runwayPath.EndCoordExtended : runwayPath.StartCoordExtended;
        WorldCoordinate coordB = isEnd ? runwayPath.StartCoordExtended : runwayPath.EndCoordExtended;

        Vector3 runwayStart = TransformUtilities.TransformCoord(coordA, commonData.PlayerData);
        Vector3 runwayEnd = TransformUtilities.TransformCoord(coordB, commonData.PlayerData);

        // Airport-local frame anchored at the runway details' start, used for centreline distances.
        WorldCoordinate airportAnchor = new WorldCoordinate(rwyDetails.latitudeStart, rwyDetails.longitudeStart);
        // Centreline distances use this airport-local frame rather than the player-relative
        // positions above.
        Vector3 runwayStartLocal = TransformUtilities.TransformCoord(coordA, airportAnchor);
        Vector3 runwayEndLocal   = TransformUtilities.TransformCoord(coordB, airportAnchor);

        Vector3 toFlySegment = startPoint - runwayStart;
        // Touchdown distance is the straight distance from the threshold to startPoint, not its
        // projection on the centreline.
        float touchdownDistance = toFlySegment.magnitude;
        Vector3 runwayDir = (runwayEnd - runwayStart).normalized;

        // Speed gating applies only when both speed and deceleration are positive; otherwise every
        // option counts as speed compatible.
        bool hasPerformanceData = touchdownSpeed > 0f && brakingDecel > 0f;

        // Candidates are turnoff points on the runway centreline past the touchdown point, nearest first.
        var allPoints = runwayPath.AllPointsInRunway;
        // Points within 0.5 units of the centreline, beyond touchdown, with both a runway and a
        // taxi link.
        var allTurnoffPoints = allPoints
            .Where(tp => DistanceToRunway(TransformUtilities.TransformCoord(tp.WorldCoord, airportAnchor), runwayStartLocal, runwayEndLocal) < 0.5f)
            .Where(tp => Vector3.Distance(runwayStart, tp.Position) > touchdownDistance)
            .Where(IsTurnoffCandidate)
            .OrderBy(tp => Vector3.Distance(runwayStart, tp.Position))
            .ToList();
        // A zero gatePosition still yields a direction from the threshold toward the origin, so a
        // side is always chosen.
        Vector3 gateDirection = (gatePosition - runwayStart).normalized;
        var leftRightToGate = PositionUtilities.ReturnLeftRightFromVectors(runwayDir, gateDirection, false);

        var outcome = SelectTurnoff(allTurnoffPoints, runwayPath, runwayStart, runwayDir, touchdownDistance, leftRightToGate, airportAnchor, runwayStartLocal, runwayEndLocal, gatePosition, hasPerformanceData, touchdownSpeed, brakingDecel, out effectiveExitAngle);
        // Second pass: any point past touchdown with a non-runway link leading away from the
        // centreline, for exits not on the centreline itself.
        if (outcome.Count > 0) return CullNodesCloseToRunway(outcome, airportAnchor, runwayStartLocal, runwayEndLocal);

        // Otherwise try every point past touchdown that leads away from the centreline.
        var parallelCandidates = allPoints.Where(tp => Vector3.Distance(runwayStart, tp.Position) > touchdownDistance).Where(tp => LeadsAwayFromCentreline(tp, airportAnchor, runwayStartLocal, runwayEndLocal)).OrderBy(tp => Vector3.Distance(runwayStart, tp.Position)).ToList();
        outcome = SelectTurnoff(parallelCandidates, runwayPath, runwayStart, runwayDir, touchdownDistance, leftRightToGate, airportAnchor, runwayStartLocal, runwayEndLocal, gatePosition, hasPerformanceData, touchdownSpeed, brakingDecel, out effectiveExitAngle);
        if (outcome.Count > 0) return CullNodesCloseToRunway(outcome, airportAnchor, runwayStartLocal, runwayEndLocal);

        return new List<TaxiPoint>();
    }

    /// <summary>
    /// A valid turnoff, with the quantities the selector ranks on. DistancePastTouchdown is the distance of the path's
    /// first point beyond the touchdown point; ConnectionAngle is the angle of the connection leaving the runway
    /// centreline; ExitAngle is the angle the path leaves the centreline at, measured on the chord of the exit path.
    /// SpeedCompatible is the touchdown-speed gate.
    /// </summary>
    private class TurnoffOption
    {
        /// <summary>
        /// Starts at the connection's end point, not at the runway node it was reached from.
        /// </summary>
        public List<TaxiPoint> Points;
        public float DistancePastTouchdown;
        public float ConnectionAngle;
        public float ExitAngle;
        public bool SpeedCompatible;
    }

    /// <summary>
    /// Returns an empty list and an effective angle of 0 when nothing reaches a hold-short.
    /// </summary>
    private static List<TaxiPoint> SelectTurnoff(List<TaxiPoint> nodes,
                                                 RunwayPath runwayPath,
                                                 Vector3 runwayStart, Vector3 runwayDir,
                                                 float touchdownDistance,
                                                 PositionUtilities.LeftRight leftRightToGate,
                                                 WorldCoordinate airportAnchor,
                                                 Vector3 runwayStartLocal, Vector3 runwayEndLocal,
                                                 Vector3 gatePosition,
                                                 bool hasPerformanceData, float touchdownSpeed, float brakingDecel,
                                                 out float effectiveExitAngle)
    {
        effectiveExitAngle = 0f;

        // Walk every candidate FIRST, keeping only the valid ones, THEN choose.
        List<TurnoffOption> options = CollectTurnoffOptions(nodes, runwayPath, runwayStart, runwayDir, touchdownDistance, leftRightToGate, airportAnchor, runwayStartLocal, runwayEndLocal, gatePosition, hasPerformanceData, touchdownSpeed, brakingDecel);

        // Preference order: nearest narrow exit within 35° that is speed compatible, then any
        // nearest speed-compatible narrow exit, then the nearest speed-compatible wide one.
        var narrows = options.Where(o => o.ConnectionAngle < narrowConnectionMaxAngle).ToList();
        TurnoffOption chosen =
            narrows.FirstOrDefault(o => o.SpeedCompatible && o.ExitAngle <= highSpeedExitMaxAngle) ??
            narrows.FirstOrDefault(o => o.SpeedCompatible) ??
            options.FirstOrDefault(o => o.ConnectionAngle >= narrowConnectionMaxAngle && o.SpeedCompatible);

        if (chosen != null)
        {
            effectiveExitAngle = chosen.ExitAngle;
            return chosen.Points;
        }

        // All candidates speed-blocked: take the furthest node whose path reaches a hold-short.
        for (int i = nodes.Count - 1; i >= 0; i--)
        {
            var (success, _, turnoffPoints) = FollowRunwayTurnoff(nodes[i], runwayPath, runwayDir, leftRightToGate, airportAnchor, runwayStartLocal, runwayEndLocal, true, gatePosition);
            if (success)
            {
                float connAngle = turnoffPoints.Count > 1 ? Vector3.Angle(runwayDir, (turnoffPoints[1].Position - turnoffPoints[0].Position).normalized) : 0f;
                // Drops the runway node so the path starts at the first off-runway point, matching
                // the shape of collected options.
                if (turnoffPoints.Count > 1) turnoffPoints.RemoveAt(0);
                float chord = ReturnExitChordAngle(turnoffPoints, runwayDir);
                effectiveExitAngle = connAngle < narrowConnectionMaxAngle ? chord : Mathf.Max(connAngle, chord);
                return turnoffPoints;
            }
        }
        return new List<TaxiPoint>();
    }

    private static List<TurnoffOption> CollectTurnoffOptions(List<TaxiPoint> nodes,
                                                             RunwayPath runwayPath,
                                                             Vector3 runwayStart, Vector3 runwayDir,
                                                             float touchdownDistance,
                                                             PositionUtilities.LeftRight leftRightToGate,
                                                             WorldCoordinate airportAnchor,
                                                             Vector3 runwayStartLocal, Vector3 runwayEndLocal,
                                                             Vector3 gatePosition,
                                                             bool hasPerformanceData, float touchdownSpeed, float brakingDecel)
    {
        var options = new List<TurnoffOption>();
        // The same exit path can be reached from several nodes or connections; its first point's
        // id keeps only the earliest copy.
        var seen = new HashSet<System.Guid>();

        foreach (var node in nodes)
        {
            // Distance is measured straight from the threshold and clamped at zero for nodes short
            // of touchdown.
            float travel = Mathf.Max(0f, Vector3.Distance(runwayStart, node.Position) - touchdownDistance);
            float speedAtTurnoff = hasPerformanceData ? SpeedAtDistance(touchdownSpeed, brakingDecel, travel) : 0f;

            foreach (var connectedPath in node.Connections)
            {
                if (connectedPath.pathType == TaxiConnection.PathType.Runway) continue;

                float angle = Vector3.Angle(runwayDir, (connectedPath.endPoint.Position - node.Position).normalized);
                if (angle >= wideConnectionMaxAngle) continue; // hard cap: never enter across the runway

                // Index 0 below is valid because FollowRunwayTurnoff always returns at least its
                // start point.
                var (success, _, points) = FollowRunwayTurnoff(connectedPath.endPoint, runwayPath, runwayDir, leftRightToGate, airportAnchor, runwayStartLocal, runwayEndLocal, true, gatePosition);
                if (success && seen.Add(points[0].InstanceId))
                {
                    // The real exit angle: chord over the whole exit path. For narrow connections
                    // it is the chord alone; otherwise the larger of connection and chord.
                    float chordAngle = ReturnExitChordAngle(points, runwayDir);
                    // Example: a 40° connection with a 20° chord gives 20°; an 80° connection with
                    // a 20° chord gives 80°.
                    float effExit = angle < narrowConnectionMaxAngle ? chordAngle : Mathf.Max(angle, chordAngle);

                    options.Add(new TurnoffOption
                    {
                        Points = points,
                        DistancePastTouchdown = Mathf.Max(0f, Vector3.Distance(runwayStart, points[0].Position) - touchdownDistance),
                        ConnectionAngle = angle,
                        ExitAngle = effExit,
                        SpeedCompatible = !hasPerformanceData || speedAtTurnoff <= MaxSpeedForExitAngle(effExit),
                    });
                }
            }
        }

        // OrderBy is stable, so options at equal distance keep the order they were collected in.
        return options.OrderBy(o => o.DistancePastTouchdown).ToList();
    }

    // --- Overloads for arriving aircraft ---
    public static List<TaxiPoint> Generate(FlightPlan flightPlan, Vector3 startPoint, CommonData commonData, AircraftStateFlags aircraftStateFlags,
                    float touchdownSpeed = 0f, float brakingDecel = 0f)
        => Generate(flightPlan, startPoint, commonData, aircraftStateFlags, out _, touchdownSpeed, brakingDecel);

    public static List<TaxiPoint> Generate(FlightPlan flightPlan, Vector3 startPoint, CommonData commonData, AircraftStateFlags aircraftStateFlags,
                    out float effectiveExitAngle, float touchdownSpeed = 0f, float brakingDecel = 0f)
    {
        // Without a complete gate assignment the gate position is zero, which turns off gate
        // steering in FollowRunwayTurnoff.
        Vector3 gatePos = (aircraftStateFlags.gateAssignmentComplete &&
                          aircraftStateFlags.assignedGate != null &&
                          aircraftStateFlags.assignedGate.airportInstance != null)
            ? aircraftStateFlags.assignedGate.Position : Vector3.zero;

        return Generate(flightPlan.planDestinationIcao, flightPlan.planDestRunway,
                    startPoint, commonData, gatePos, out effectiveExitAngle, touchdownSpeed, brakingDecel);
    }

    public static List<TaxiPoint> Generate(FlightPlan flightPlan, Vector3 startPoint, CommonData commonData, GateDetails futureGate,
                                           float touchdownSpeed = 0f, float brakingDecel = 0f)
        => Generate(flightPlan, startPoint, commonData, futureGate, out _, touchdownSpeed, brakingDecel);

    public static List<TaxiPoint> Generate(FlightPlan flightPlan, Vector3 startPoint, CommonData commonData, GateDetails futureGate,
                                           out float effectiveExitAngle, float touchdownSpeed = 0f, float brakingDecel = 0f)
    {
        return Generate(flightPlan.planDestinationIcao, flightPlan.planDestRunway,
                    startPoint, commonData, futureGate.Position,
                    out effectiveExitAngle, touchdownSpeed, brakingDecel);
    }

    /// <summary>
    /// Follows a runway-exit taxi path from a runway connection until it reaches a hold-short point.
    ///
    /// Each step only considers connections that turn less than 130° from the current heading and lie
    /// on the given side of the runway (or ahead). Near the runway the connection furthest from the
    /// centreline wins; once clear of the runway, the connection pointing most toward the gate wins.
    /// Stops at a hold-short, a dead end, or after 30 points.
    /// </summary>
    /// <param name="taxiPoint">Starting point (runway connection point)</param>
    /// <param name="path">The runway to be exited</param>
    /// <param name="runwayDir">Runway direction vector</param>
    /// <param name="clampLeftRight">Which side of the runway leads to gate (used for clamping)</param>
    /// <param name="airportAnchor">World anchor for runwayStart/End</param>
    /// <param name="runwayStartLocal">Runway start position in airport-local coordinates</param>
    /// <param name="runwayEndLocal">Runway end position in airport-local coordinates</param>
    /// <param name="cullRunway">Whether to cull runway-only connections (true for aircraft needing to exit)</param>
    /// <param name="gatePosition">Gate position used for steering once clear of the runway; zero to disable</param>
    /// <returns>Tuple with success flag, cumulative angle, and list of points</returns>
    private static (bool success, float angle, List<TaxiPoint> points)  FollowRunwayTurnoff(TaxiPoint taxiPoint, RunwayPath path, Vector3 runwayDir, PositionUtilities.LeftRight clampLeftRight, WorldCoordinate airportAnchor, Vector3 runwayStartLocal, Vector3 runwayEndLocal, bool cullRunway, Vector3 gatePosition = default)
    {
        bool reachedHoldShort = taxiPoint.IsRunwayHoldShort;
        // Runway width converted to metres then to game units (10 m per unit); beyond this
        // distance from the centreline steering switches to the gate.
        double runwayWidth = TransformUtilities.FeetToMeters(path.WidthFeet) * 0.1f;

        TaxiPoint currentPoint = taxiPoint;
        List<TaxiPoint> pointList = new List<TaxiPoint>{ taxiPoint };
        float angle = 0f;
        if (reachedHoldShort) return (reachedHoldShort, angle, pointList);

        do
        {
            // The first step uses the runway heading because there is no previous segment yet.
            Vector3 dir = pointList.Count == 1
                ? runwayDir : (pointList[^1].Position - pointList[^2].Position).normalized;

            var pickGateward = currentPoint.Connections
                .Where(c => !cullRunway || c.pathType != TaxiConnection.PathType.Runway)
                .Where(c => Vector3.Angle((c.endPoint.Position - currentPoint.Position).normalized, dir) < 130f)
                .Where(c => PositionUtilities.ReturnLeftRightFromVectors(runwayDir, (c.endPoint.Position - currentPoint.Position).normalized, true) == clampLeftRight
                         || PositionUtilities.ReturnLeftRightFromVectors(runwayDir, (c.endPoint.Position - currentPoint.Position).normalized, true) == PositionUtilities.LeftRight.Front)
                .OrderByDescending(c => {
                    float connDist = DistanceToRunway(TransformUtilities.TransformCoord(c.endPoint.WorldCoord, airportAnchor), runwayStartLocal, runwayEndLocal);
                    float currDist = DistanceToRunway(TransformUtilities.TransformCoord(currentPoint.WorldCoord, airportAnchor), runwayStartLocal, runwayEndLocal);
                    // Off the runway, the connection whose direction best matches the bearing to
                    // the gate wins; on the runway, the one ending furthest from the centreline
                    // wins.
                    if (gatePosition.sqrMagnitude > 0f && currDist > runwayWidth)
                    {
                        Vector3 connDir = (c.endPoint.Position - currentPoint.Position).normalized;
                        return Vector3.Dot(connDir, (gatePosition - currentPoint.Position).normalized);
                    }
                    return connDist;
                }).FirstOrDefault();

            if (pickGateward != null)
            {
                pointList.Add(pickGateward.endPoint);
                angle += Vector3.Angle(dir, (pickGateward.endPoint.Position - currentPoint.Position).normalized);
            }
            currentPoint = pickGateward != null ? pickGateward.endPoint : null;
            if (currentPoint != null && currentPoint.IsRunwayHoldShort)
            {
                reachedHoldShort = true;
            }
        } while (currentPoint != null && !currentPoint.IsRunwayHoldShort && pointList.Count < 30);

        return (reachedHoldShort, angle, pointList);
    }

    private static float DistanceToRunway(Vector3 pos, Vector3 startPos, Vector3 endPos)
    {
        // Distance to the line through the two points; whether the projection is clamped to the
        // segment depends on PointAlongPath.
        Vector3 linePoint = TransformUtilities.PointAlongPath(startPos, endPos, pos);

        // Calculate the distance between the point and its projection on the runway line
        return Vector3.Distance(pos, linePoint);
    }

    /// <summary>
    /// Drops interior points that lie within `runwayThreshold` of the runway centreline and sit
    /// no further than `proximityThreshold` from a neighbouring point. The first and last points
    /// are always kept.
    /// </summary>
    public static List<TaxiPoint> CullNodesCloseToRunway(
        List<TaxiPoint> points, WorldCoordinate airportAnchor,
        Vector3 rwStartLocal, Vector3 rwEndLocal, float proximityThreshold = 0.65f, float runwayThreshold = 1f)
    {
        var kept = new List<TaxiPoint>();
        if (points.Count > 0) kept.Add(points[0]);
        // Paths of one or two points are returned as they are.
        for (int i = 1; i < points.Count - 1; i++)
        {
            var tp = points[i];
            if (DistanceToRunway(TransformUtilities.TransformCoord(tp.WorldCoord, airportAnchor), rwStartLocal, rwEndLocal) < runwayThreshold)
            {
                var pro = points[i - 1];
                var next = points[i + 1];
                float distToRun = Vector3.Distance(pro.Position, tp.Position);
                float distToRunAfter = Vector3.Distance(tp.Position, next.Position);
                // A near-runway point is kept only if both its neighbours are more than
                // proximityThreshold away.
                if (distToRun > proximityThreshold && distToRunAfter > proximityThreshold)
                    kept.Add(tp);
            }
            else
            {
                kept.Add(tp);
            }
        }
        if (points.Count > 1) kept.Add(points[^1]);
        return kept;
    }

    // Straight deceleration: v² = v0² − 2·a·d. Returns the speed still carried after
    // `distance` of rollout.
    private static float SpeedAtDistance(float v0, float decel, float distance)
    {
        // With no speed left the result is 0, never NaN from a negative root.
        float v2 = v0 * v0 - 2f * decel * distance; // acceleration is a magnitude: subtract.
        return v2 > 0f ? Mathf.Sqrt(v2) : 0f;
    }

    /// <summary>A point is a turnoff candidate if it has at least one runway connection and at
    /// least one non-runway connection.</summary>
    private static bool IsTurnoffCandidate(TaxiPoint tp)
    {
        int runwayLinks = 0, taxiLinks = 0;
        for (int i = 0; i < tp.Connections.Count; i++)
        {
            if (tp.Connections[i].pathType == TaxiConnection.PathType.Runway) runwayLinks++;
            else taxiLinks++;
        }
        return runwayLinks >= 1 && taxiLinks >= 1;
    }

    /// <summary>True if some non-runway connection of the point ends further from the runway
    /// centreline than the point itself.</summary>
    private static bool LeadsAwayFromCentreline(TaxiPoint tp, WorldCoordinate airportAnchor, Vector3 rwStart, Vector3 rwEnd)
    {
        float heightPosition = DistanceToRunway(TransformUtilities.TransformCoord(tp.WorldCoord, airportAnchor), rwStart, rwEnd);
        for (int i = 0; i < tp.Connections.Count; i++)
        {
            var c = tp.Connections[i];
            if (c.pathType != TaxiConnection.PathType.Runway &&
                DistanceToRunway(TransformUtilities.TransformCoord(c.endPoint.WorldCoord, airportAnchor), rwStart, rwEnd) > heightPosition)
                return true;
        }
        return false;
    }

    /// <summary>Angle between the runway direction and the chord from the path's first point
    /// to its last point.</summary>
    private static float ReturnExitChordAngle(List<TaxiPoint> path, Vector3 runwayDir)
    {
        // Paths of fewer than two points, or with a near-zero chord, report 0°.
        if (path.Count < 2) return 0f;
        Vector3 chord = path[^1].Position - path[0].Position;
        if (chord.sqrMagnitude < 0.0001f) return 0f; // Degenerate path with no length.
        return Vector3.Angle(runwayDir, chord.normalized);
    }
}
