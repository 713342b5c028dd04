using UnityEngine;

/// <summary>
/// Shared release predicates for the hold-short -> cleared-for-takeoff gate, so that every caller
/// uses the same constants and predicate.
/// </summary>
public static class RunwayReleaseGates {
    public const float ProximityBlockFeet = 500.0f;

    public const int CrossingOccupancySeconds = 25;
    public const int CrossingBufferSeconds = 10;

    // Arrival distance that blocks the crossing when no speed estimate is available.
    public const float FallbackArrivalDistanceNm = 3.0f;

    public const float ArrivalGoAroundGateNm = 1.0f;

    public const float CrossBehindMarginFeet = 500.0f;
    public const float CrossBehindConditionWindowFeet = 3000.0f;

    /// <summary>
    /// Backwards-compatible wrapper — drops the cross-behind diagnostic. For callers that don't
    /// need the human-handoff distinction.
    /// </summary>
    public static bool CrossingBlocked(
        AirportRunwayController rc,
        string runwayId,
        Vector3 crossingPos,
        Aircraft aircraft,
        out Aircraft blocker) {
        return CrossingBlocked(rc, runwayId, crossingPos, aircraft, out blocker, out _);
    }

    /// <summary>
    /// True iff some aircraft is physically or procedurally on the runway and occupying
    /// it past <paramref name="crossingPos"/>, or an arrival is too close. On true,
    /// <paramref name="blocker"/> is the aircraft the controlling gate should yield to.
    /// Additionally surfaces a CROSS-BEHIND diagnostic via <paramref name="crossBehindTraffic"/>:
    /// a cleared departure that has already passed the crossing and is still within the
    /// condition window. When both outputs are set, the caller can distinguish a live physical
    /// gate from a cross-behind handoff.
    /// </summary>
    public static bool CrossingBlocked(
        AirportRunwayController rc,
        string runwayId,
        Vector3 crossingPos,
        Aircraft aircraft,
        out Aircraft blocker,
        out Aircraft crossBehindTraffic) {
        blocker = null;
        crossBehindTraffic = null;
        // With no controller or runway id the crossing is treated as blocked, so it is not
        // released.
        if (rc == null || string.IsNullOrEmpty(runwayId)) {
            return true;
        }

        // 50 ft in metres, about 15.24 m.
        float crossingBlockRadius = 50.0f * 0.3048f;

        // Scan 1: every aircraft on the runway. Cleared or landing traffic blocks unless it is a
        // departure that has already passed the crossing; any aircraft physically at the
        // crossing blocks regardless.
        var landings = rc.ReturnAllAircraftOnRunwayById(runwayId, aircraft);
        if (landings != null) {
            foreach (var occ in landings) {
                if (occ == null) continue;
                var of = occ.AircraftStateFlags;
                // A landing or landed aircraft occupies the runway when its assigned runway is
                // empty or on the same surface; a takeoff clearance counts on any runway.
                bool runwayOccupyingPhysical = of.isLandingPhase || of.hasLanded;
                bool runwayOccupyingCleared = of.hasTakeoffClearance
                    || (runwayOccupyingPhysical && (string.IsNullOrEmpty(of.assignedRunway) || rc.SameRunwaySurface(of.assignedRunway, runwayId)));
                if (runwayOccupyingCleared && DepartureHasPassedCrossing(rc, occ, of, crossingPos, out bool withinConditionWindow)) {
                    // Cross-BEHIND: not a cleared blocker — the departure has already
                    // passed the crossing.
                    runwayOccupyingCleared = false;
                    if (withinConditionWindow) {
                        crossBehindTraffic = occ;
                    }
                    // An aircraft still physically at the crossing blocks below.
                }
                if (runwayOccupyingCleared) {
                    blocker = occ;
                    return true;
                }
                // Runs even when the departure has passed, so an aircraft still within 50 ft of
                // the crossing blocks.
                float d = Vector3.Distance(occ.WorldPosition.Position, crossingPos);
                if (d < crossingBlockRadius) {
                    blocker = occ;
                    return true;
                }
            }
        }

        // Scan 2: the aircraft taking off or landing. A departure on the ground blocks until it
        // has passed the crossing; then the closest incoming arrival is checked.
        var takingOff = rc.ReturnHasAircraftTakingOffOrLanding(runwayId, aircraft);
        if (takingOff != null) {
            if (takingOff.AircraftData.IsOnGround) {
                var of = takingOff.AircraftStateFlags;
                bool crossBehindCandidate = false;
                // If the flags are null this counts as not passed, so the departure blocks.
                bool runwayOccupyingCleared = of != null &&
                    DepartureHasPassedCrossing(rc, takingOff, of, crossingPos, out crossBehindCandidate);
                if (!runwayOccupyingCleared) {
                    blocker = takingOff;
                    return true;
                }
                if (crossBehindCandidate && crossBehindTraffic == null) {
                    crossBehindTraffic = takingOff;
                }
            }
            // Checked whether or not the departure is on the ground, once it is no longer
            // blocking.
            var (incomingAc, incomingDistanceNm, incomingSpeedKnots) = rc.ReturnClosestIncomingAircraftWithSpeed(runwayId);
            if (incomingAc != null && incomingDistanceNm > 0f && incomingSpeedKnots > 0) {
                // Speed-aware: seconds until the arrival is within one mile, at its current speed.
                float secToCrossing = Mathf.Max(incomingDistanceNm - 1f, 0f) / incomingSpeedKnots * 3600f;
                const float kDepartureRollToCrossingSec = 35f;
                if (secToCrossing <= kDepartureRollToCrossingSec) {
                    blocker = incomingAc;
                    return true;
                }
            } else {
                // Speed estimate unavailable — fall back to the distance-only test.
                float fallbackArrivalDistanceMiles = rc.ReturnClosestAircraftLandingDistance(runwayId, aircraft);
                if (fallbackArrivalDistanceMiles <= FallbackArrivalDistanceNm) {
                    // In this fallback the blocker reported is the departure, not the arrival.
                    blocker = takingOff;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// True when the departure has already run past the crossing point along its assigned
    /// runway. Used by both scans of CrossingBlocked. Requires takeoff clearance, no landing
    /// or backtrack state, a non-empty assignedRunway and a known position.
    /// <paramref name="withinConditionWindow"/> is set when the departure is still within
    /// 300 ft past the crossing.
    /// </summary>
    static bool DepartureHasPassedCrossing(
        AirportRunwayController rc,
        Aircraft occ,
        AircraftStateFlags of,
        Vector3 crossingPos,
        out bool withinConditionWindow) {
        withinConditionWindow = false;
        // Only a departure cleared for takeoff can have passed the crossing.
        if (!of.hasTakeoffClearance) {
            return false;
        }
        // An arriving or landed aircraft never counts as a departure past the crossing, even
        // with a stale takeoff-clearance flag.
        if (of.isLandingPhase || of.hasLanded) {
            return false;
        }
        // A backtracking departure turns around on the runway, so it never counts as past
        // the crossing.
        if (of.hasBacktrackInstruction || of.isBacktrackDeparture) {
            return false;
        }
        if (string.IsNullOrEmpty(of.assignedRunway)) {
            return false;
        }
        // Position-based check: the departure has passed the crossing when its position is at
        // or beyond it along the assigned runway's heading.
        if (occ.WorldPosition == null) {
            return false;
        }
        float aircraftLengthForRelaxation = occ.AircraftData != null && occ.AircraftData.AircraftLengthMeters > 0.0f
            ? occ.AircraftData.AircraftLengthMeters : 40f;
        // 50 ft plus a tenth of half the aircraft's length.
        float runwayVacateLateralHalfWidthMeters = 50.0f * 0.3048f + aircraftLengthForRelaxation * 0.5f * 0.1f;
        bool distancePastOk = rc.AlongRunwayPastPoint(
            of.assignedRunway,
            occ.WorldPosition.Position,
            crossingPos,
            runwayVacateLateralHalfWidthMeters,
            out float distancePast);
        if (!distancePastOk) {
            return false;
        }
        // 91.44 m is 300 ft.
        withinConditionWindow = distancePast <= 91.44f;
        return true;
    }
}
