using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Extends a sequencing plane's final approach to absorb residual delay.
/// The first of the two final waypoints (and a preceding approach-vector
/// waypoint, if any) is moved outward along the runway centreline; the
/// runway and the last final waypoint stay fixed.
/// </summary>
public static class VectorPathStretcher
{
    /// <summary>Feature switch; TryStretch is a no-op while off.</summary>
    public static bool EnablePathStretch = false;

    /// <summary>Stretches shorter than this are not applied.</summary>
    const float MinStretchNm = 1f;

    /// <summary>Cap on the added path length per call.</summary>
    const float MaxStretchNm = 8f;

    /// <summary>
    /// Try to stretch the plane's final approach to absorb residualDelaySeconds
    /// of delay at its current ground speed. Refuses anything that is not a
    /// clean inbound: no approach cleared, not landing or going around, not
    /// already on a final waypoint or the runway, and flying at least 60 kt.
    /// Returns true when the route was extended.
    /// </summary>
    public static bool TryStretch(Aircraft aircraft, float residualDelaySeconds)
    {
        if (!EnablePathStretch) return false;
        if (aircraft == null || aircraft.IsPlayer) return false;

        AircraftStateFlags flags = aircraft.AircraftStateFlags;
        FlightPlan plan = aircraft.FlightPlan;
        if (plan == null) return false;
        if (plan.planHasApproach) return false;
        if (plan.assignedApproach == null || plan.assignedApproach.Waypoints == null) return false;
        if (flags.isClearedIf || flags.isClearedIaf || flags.calledFieldInSight) return false;
        if (flags.isLandingPhase || flags.isGoingAround || flags.hasLandingClearance) return false;
        if (aircraft.WaypointPath.CurrentWaypoint.isFinal) return false;

        List<Waypoint> approachWps = plan.assignedApproach.Waypoints;
        // Three entries are needed so the runway and both final indices below are valid.
        if (approachWps.Count < 3) return false;

        // The approach must end in the runway preceded by two final waypoints.
        int runwayIdx = approachWps.Count - 1;
        if (!approachWps[runwayIdx].isRunway) return false;
        int lastFinalIdx = runwayIdx - 1;
        int firstFinalIdx = runwayIdx - 2;
        if (!approachWps[lastFinalIdx].isFinal || !approachWps[firstFinalIdx].isFinal) return false;

        Waypoint currentWp = aircraft.WaypointPath.CurrentWaypoint;
        if (currentWp.Equals(Waypoint.invalidWaypoint)) return false;
        // A plane already heading for the final waypoints or the runway is left alone.
        if (currentWp.instanceId == approachWps[firstFinalIdx].instanceId
            || currentWp.instanceId == approachWps[lastFinalIdx].instanceId
            || currentWp.instanceId == approachWps[runwayIdx].instanceId)
        {
            return false;
        }

        float gs = aircraft.AircraftData.GroundSpeedKnots;
        if (gs < 60f) return false;

        // Added path: the distance flown during the residual delay, capped at
        // MaxStretchNm; anything below MinStretchNm is not worth applying.
        float stretchNmAdded = UnityEngine.Mathf.Clamp(residualDelaySeconds * gs / 3600f, 0f, MaxStretchNm);
        if (stretchNmAdded < MinStretchNm) return false;

        PlayerData playerData = aircraft.CommonData.PlayerData;

        // Direction: from the runway outward along the centreline.
        Vector3 runwayPos = approachWps[runwayIdx].worldPos.Position;
        Vector3 centerlineDir = (approachWps[lastFinalIdx].worldPos.Position - runwayPos).normalized;
        // normalized returns a zero vector when runway and last final coincide, so this rejects a
        // degenerate centreline.
        if (centerlineDir.sqrMagnitude < 0.5f) return false;

        // Example: 2 nm becomes 2 * 1852 * 0.1 = 370.4 world units.
        float displacementUnits = stretchNmAdded * 1852f * 0.1f;

        DisplaceWaypoint(approachWps, firstFinalIdx, centerlineDir * displacementUnits, playerData);
        int vectorIdx = firstFinalIdx - 1;
        // The vector waypoint moves by the same offset so the leg into the first final keeps its
        // direction; bridge waypoints stay put.
        if (vectorIdx >= 0 && approachWps[vectorIdx].isApproachVector && !approachWps[vectorIdx].isBridge)
        {
            DisplaceWaypoint(approachWps, vectorIdx, centerlineDir * displacementUnits, playerData);
        }
        // The cached complete path must be invalidated before the runtime path is resynced from
        // the plan.
        plan.InvalidateCompletePath();

        // The runtime path still holds the pre-stretch coordinates: resync it
        // and force the drawn spline to be rebuilt.
        Singleton<FlightPlanningUtilities>.main.SyncRuntimePathToPlan(aircraft);
        // Without this flag the drawn spline would keep showing the old approach.
        flags.forceSplineRegeneration = true;

        EventLogger.Log($"[SeqStretch] callsign={plan.planCallsign}|stretchNm={stretchNmAdded:F1}|residualDelay={residualDelaySeconds:F0}s|gs={gs:F0}|rwy={plan.planDestRunway}", false);

        return true;
    }

    /// <summary>Move an approach waypoint by the given world displacement,
    /// keeping its WorldCoordinate consistent with WorldPosition.</summary>
    static void DisplaceWaypoint(List<Waypoint> wps, int index, Vector3 displacement, PlayerData playerData)
    {
        Waypoint wp = wps[index];
        WorldCoordinate newPos = TransformUtilities.InverseTransformCoord(
            wp.worldPos.Position + displacement, playerData);
        wp.worldPos = new WorldPosition(newPos, playerData);
        // Written back so the list holds the moved entry; if Waypoint is a value type, the local
        // is only a copy.
        wps[index] = wp;
    }
}
