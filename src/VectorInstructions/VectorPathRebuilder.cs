/*
 * Decides on each call whether a player aircraft's waypoint path is rebuilt, passing a fixed chain
 * of gates: enabled and player checks, path size, final or cleared approaches, in-vector state,
 * compliance with the target behind, trigger detection, reaction time, cooldown and index range.
 * Approach modes regenerate the approach and repopulate the path from it; other modes splice the
 * aircraft's actual position in place of the current waypoint. The rebound flag and VectorTube's
 * outer-shell request are consumed at the start whatever the outcome. lastRebuildTime is the only
 * state the instance keeps, serving as a cooldown shared by both rebuild kinds, and Reset clears
 * it.
 */
using UnityEngine;
using System.Collections.Generic;

namespace VectorInstructions
{
    // Rebuilds an aircraft's waypoint path when its actual position deviates
    // significantly from the planned path.
    //
    // Rebuild triggers:
    //   1. Actual cross-track distance exceeds the configured threshold
    //   2. Aircraft has laterally overshot an approach vector segment
    //   3. A turn-bound rebound or an outer boundary replan was requested
    //
    // Approach segments regenerate the approach from the aircraft's position;
    // other segments replace the current waypoint with the aircraft's actual position.
    public class VectorPathRebuilder
    {
        /// <summary>
        /// -1 means no rebuild yet, so the cooldown check is skipped.
        /// </summary>
        private float lastRebuildTime = -1f;

        public bool EvaluateAndRebuild(
            Aircraft aircraft,
            TargetHeadingParameters targetParams,
            float currentTime)
        {
            if (!targetParams.EnablePathRegeneration) return false;
            if (!aircraft.IsPlayer) return false;

            WaypointPath path = aircraft.WaypointPath;
            // Fewer than two waypoints leave nothing after the current one to keep.
            if (path == null || path.Waypoints.Count < 2) return false;

            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            AircraftVectorInstructionData vectorData = aircraft.VectorInstructionData;
            Waypoint anchorWp = path.LastWaypoint;

            // Never touch terminal path or hard-locked clearances.
            if (!anchorWp.Equals(Waypoint.invalidWaypoint) && anchorWp.isFinal) return false;
            if (flags.isClearedIf || flags.isClearedIaf) return false;

            VectoringSession sess = flags.vectoringSession;
            // Recovery counts as an approach segment only when it followed a runway or approach
            // vectoring mode.
            bool isApproachSegment =
                sess.Mode == VectoringMode.VectorsToRunway ||
                (sess.Mode == VectoringMode.Recovery && sess.PreviousMode == VectoringMode.VectorsToRunway) ||
                sess.Mode == VectoringMode.VectorsToApproach ||
                (sess.Mode == VectoringMode.Recovery && sess.PreviousMode == VectoringMode.VectorsToApproach);

            // Cross-track deviation is ignored until the aircraft has some progress along its
            // segment.
            bool hasSegmentProgress = vectorData.percentAlongSegmentActual > 0f;

            bool reboundRebuildRequested = vectorData.reboundRebuildRequested;
            // Cleared at once, so the request is consumed even if a later gate returns false.
            if (reboundRebuildRequested) vectorData.reboundRebuildRequested = false;

            // ── VectorTube: outer shell = unconditional replan (plan abandoned) ──
            bool shellRequested = VectorTube.ConsumeOuterBoundaryReplan(aircraft);
            // An outer-shell replan is handled as a rebound, bypassing the in-vector and
            // reaction-time gates but not the compliance, cooldown or index checks.
            if (shellRequested) reboundRebuildRequested = true;

            bool inVectorPath = isApproachSegment || sess.Mode == VectoringMode.GoAround;

            // On approach or go-around paths, only aircraft already under a vector instruction are
            // rebuilt unless a rebound is requested.
            if (!reboundRebuildRequested && inVectorPath && !flags.wasInVectorInstruction)
                return false;

            // A compliant aircraft is only rebuilt when its target lies behind it.
            if (AircraftVectorCalculator.IsCompliantWithLastInstruction(aircraft, vectorData))
            {
                bool targetBehindAircraft = false;
                Waypoint currentWp = path.CurrentWaypoint;
                if (!currentWp.Equals(Waypoint.invalidWaypoint))
                {
                    Vector3 toTarget = currentWp.worldPos.Position - aircraft.transform.position;
                    toTarget.y = 0f;
                    if (toTarget.sqrMagnitude > 1f)
                    {
                        float bearingToTarget = VectoringUtilities.ReturnHeading(toTarget.normalized);
                        // Behind means at least 100 degrees off the nose: heading 090 with bearing
                        // 200 is 110 degrees, so it is behind; a target within one unit is never
                        // behind.
                        targetBehindAircraft = Mathf.Abs(Mathf.DeltaAngle(aircraft.AircraftData.HeadingTrue, bearingToTarget)) >= 100f;
                    }
                }
                if (!targetBehindAircraft) return false;
            }

            // ── Determine rebuild trigger ────────────────────────────────────
            // Approach segments use the tighter cross-track threshold.
            float crossTrackThreshold = isApproachSegment
                ? targetParams.CrossTrackDeviationMeters
                : targetParams.PathRebuildCrossTrackThresholdMeters;

            bool hasCrossTrackDeviation =
                hasSegmentProgress &&
                vectorData.actualCrossTrackDistanceMeters >= crossTrackThreshold;

            bool nodeReplanRequested;
            // When VectorTube is authoritative, its node replan request decides; cross-track
            // deviation alone is only logged.
            if (VectorTube.Authoritative && aircraft.IsPlayer)
            {
                nodeReplanRequested = VectorTube.ConsumeNodeReplanRequest(aircraft);
                if (hasCrossTrackDeviation && !nodeReplanRequested)
                {
                    VectorTube.NoteLegacyWouldFire(aircraft, "RebuilderCrossTrack");
                }
            }
            else nodeReplanRequested = hasCrossTrackDeviation;

            bool hasOvershot = isApproachSegment && vectorData.segmentOvershotLaterally;

            // A rebound forces the replan whatever the cross-track or tube result.
            if (reboundRebuildRequested) nodeReplanRequested = true;

            bool needsRebuild = nodeReplanRequested || hasOvershot;
            if (!needsRebuild) return false;

            // ── Reaction-time guard ──────────────────────────────────────────
            float reactionDelay = vectorData.reactionTimeTracker != null
                ? vectorData.reactionTimeTracker.TotalDelaySeconds
                : targetParams.ReactionTimeBudgetSeconds;

            // Waits for the reaction delay after the last instruction: last at 100 s with an 8 s
            // delay blocks rebuilds until 108 s, unless a rebound was requested.
            if (!reboundRebuildRequested && vectorData.lastInstructionTime >= 0f &&
                (currentTime - vectorData.lastInstructionTime) < reactionDelay)
                return false;

            // Global cooldown
            if (lastRebuildTime >= 0f &&
                (currentTime - lastRebuildTime) < targetParams.PathRebuildCooldownSeconds)
                return false;

            int currentIdx = path.WaypointIndex;
            // The current waypoint must have at least one waypoint after it.
            if (currentIdx < 0 || currentIdx >= path.Waypoints.Count - 1) return false;

            // Label for the log only, chosen in priority order shell, rebound, overshoot,
            // cross-track.
            string trigger = shellRequested ? "OUTER-SHELL (plan abandoned — unconditional)"
                : reboundRebuildRequested ? "turn-bound-rebound"
                : hasOvershot ? "overshoot"
                : "crosstrack";

            // ── Approach vector segments: regenerate from actual position ────
            if (isApproachSegment)
            {
                string approachIcao = aircraft.FlightPlan.planDestinationIcao;
                Dictionary<string, Airport> airports = aircraft.CommonData.AirportData.AirportsByIcao;
                // Without a known destination airport no approach can be regenerated.
                if (string.IsNullOrEmpty(approachIcao) || !airports.ContainsKey(approachIcao)) return false;
                Airport approachAirport = airports[approachIcao];
                if (approachAirport == null) return false;

                // Preserve vector state across the internal approach regeneration
                AircraftVectorInstructionData savedVECT = aircraft.VectorInstructionData;
                // Saved before regeneration and restored after, so the vector data, in-vector flag
                // and last spoken heading are the same afterwards.
                bool savedWasInVector = flags.wasInVectorInstruction;
                int savedHeading = flags.lastVectorInstruction != null ? flags.lastVectorInstruction.VectorHeading : -1;

                // A failed regeneration returns without starting the cooldown.
                if (!Singleton<FlightPlanningUtilities>.main.RegenerateApproach(approachAirport, aircraft, aircraft.CommonData, true, false))
                    return false;

                aircraft.RestoreVectorInstructionData(savedVECT);
                flags.wasInVectorInstruction = savedWasInVector;
                if (flags.lastVectorInstruction != null)
                    flags.lastVectorInstruction.RestoreSpokenHeading(savedHeading);

                // The path is rebuilt from the assigned approach's waypoints.
                path.PopulatePath(aircraft.FlightPlan.assignedApproach.Waypoints, true);
                lastRebuildTime = currentTime;
                EventLogger.Log(
                    $"[PathRebuild] callsign={aircraft.FlightPlan.planCallsign}|mode=chain-reanchor" +
                    $"|purpose={sess.Mode}|trigger={trigger}" +
                    $"|crossTrack={vectorData.actualCrossTrackDistanceMeters:F0}m" +
                    $"|ac=({aircraft.WorldPosition.worldCoord.latitude:F4},{aircraft.WorldPosition.worldCoord.longitude:F4}" +
                    $",{(int)aircraft.AircraftData.Altitude}ft,hdg{(int)aircraft.AircraftData.HeadingTrue})" +
                    $"|legs={aircraft.FlightPlan.assignedApproach.Waypoints.Count}", false);

                // Both rebuild kinds end by resetting VectorTube's state.
                VectorTube.ResetAfterReplan(aircraft);
                return true;
            }

            // ── Standard vector segment: keep waypoints, patch deviation point ─
            Waypoint oldWp = path.Waypoints[currentIdx];

            WorldPosition actualWorldPos = new WorldPosition(
                aircraft.WorldPosition.worldCoord,
                aircraft.CommonData.PlayerData);

            Waypoint replacementWp = new Waypoint(
                actualWorldPos,
                oldWp.isInFlightPlan,
                oldWp.plannedAlt);

            replacementWp.SetVectorName("Rebuild", 0);

            // Replace the deviation waypoint with the aircraft's actual position;
            // keep everything else in sequence.
            List<Waypoint> newWaypoints = new List<Waypoint>();
            newWaypoints.Add(replacementWp);
            // Waypoints before the current index are dropped: 5 waypoints at index 2 become
            // [Rebuild, wp3, wp4].
            for (int i = currentIdx + 1; i < path.Waypoints.Count; i++)
                newWaypoints.Add(path.Waypoints[i]);

            WorldCoordinate prevWc = oldWp.worldPos.worldCoord;
            var nextWpEntry = path.Waypoints.Count > currentIdx + 1 ? path.Waypoints[currentIdx + 1] : Waypoint.invalidWaypoint;
            // The index check above ensures a next waypoint exists; (0,0) only fills the log.
            WorldCoordinate nextWc = nextWpEntry.Equals(Waypoint.invalidWaypoint) ? new WorldCoordinate(0, 0) : nextWpEntry.worldPos.worldCoord;
            WorldCoordinate newWc = actualWorldPos.worldCoord;

            path.PopulatePath(newWaypoints, true);
            lastRebuildTime = currentTime;

            EventLogger.Log(
                $"[PathRebuild] callsign={aircraft.FlightPlan.planCallsign}" +
                $"|mode=keep-waypoints|trigger={trigger}" +
                $"|crossTrack={vectorData.actualCrossTrackDistanceMeters:F0}m" +
                $"|ac=({newWc.latitude:F4},{newWc.longitude:F4},{(int)aircraft.AircraftData.Altitude}ft" +
                $",hdg{(int)aircraft.AircraftData.HeadingTrue})" +
                $"|currentIdx={currentIdx}" +
                $"|prevWp={oldWp.nameId}({prevWc.latitude:F4},{prevWc.longitude:F4})" +
                $"|targetWp={nextWpEntry.nameId}({nextWc.latitude:F4},{nextWc.longitude:F4})" +
                $"|remainingWps={newWaypoints.Count - 1}",
                false);

            VectorTube.ResetAfterReplan(aircraft);
            return true;
        }

        // Reset throttle on new vector assignment
        public void Reset()
        {
            // Lets the next rebuild ignore the cooldown.
            lastRebuildTime = -1f;
        }
    }
}
