/*
 * Decides on each tick whether to speak a new heading vector to an aircraft, and which heading to
 * give. QueryIssueInstruction first runs OnTickUpdateSegmentData, which samples the current
 * waypoint leg at a speed-projected position and may advance the path by one leg. It then may
 * rebuild the path and asks EvaluateTriggers for a reason. After that it applies wind correction,
 * a final-intercept track and terrain checks, and drops turns that are too large or too close to
 * the last heading. The aircraft's AircraftVectorInstructionData is the shared state: segment
 * fields come from the update, and last-instruction, timing and terrain fields are written when
 * issuing. Calls to the Diag methods are compiled only when UNITY_EDITOR is defined.
 */
using UnityEngine;

namespace VectorInstructions
{
    public class AircraftVectorCalculator
    {
        public enum PositionRelativeToLine
        {
            Left,
            Right,
            Centered
        }

        /// <summary>
        /// Result of one SampleSegment call for the leg from Waypoints[segmentIndex] to
        /// Waypoints[segmentIndex + 1]. Distance fields are world distances divided by 0.1, the
        /// same scale the rest of this class stores as meters.
        /// </summary>
        private struct VectorSegmentReturnData
        {
            public int segmentIndex;
            public Vector3 lastSegment;
            public Vector3 currentSegment;
            public bool isCurrentNodeFinalApproach;
            public Vector3 pointOnSegment;
            public float distToSegmentEnd;
            public float distToPointOnSegment;
            public bool reachedSegmentEndAlongTrack;
            public bool segmentNearComplete;
            public PositionRelativeToLine sideOfPlane;
            public float turnAngleDeg;
            public float turnLeadMeters;
        }

        /// <summary>
        /// Applies within this distance of the destination, as measured by
        /// WorldCoordDistanceMilesFloat. Inside it, an approaching aircraft gets a 1000 ft terrain
        /// buffer instead of 2000 ft, unless the terminal area is mountainous.
        /// </summary>
        private const float TerminalAreaNm = 40f;
        /// <summary>
        /// A player on an Initial or SegmentAdvance reason is never told to turn more than this.
        /// The instruction is withheld instead.
        /// </summary>
        private const float MaxSpokenTurnDegrees = 110f;
        /// <summary>
        /// A track deviation of 90° or more is treated as the target being behind the aircraft.
        /// This stops the compliance suppression from holding back a correction.
        /// </summary>
        private const float TargetBehindDeviationDegrees = 90f;
        /// <summary>
        /// A turn counts as finished once the heading is within 10° of the last instructed heading.
        /// </summary>
        private const float TurnCompleteDeltaDegrees = 10f;
        /// <summary>
        /// Within 15° of a heading counts as established. This is used for segment capture,
        /// compliance checks and the start of a sizeable turn.
        /// </summary>
        private const float EstablishedHeadingDeltaDegrees = 15f;

        private PlayerData playerData;
        private TargetHeadingParameters targetParams;
        private WindEstimator windEstimator;
        /// <summary>
        /// A single rebuilder is kept for the life of the calculator, so its state carries across
        /// ticks and aircraft.
        /// </summary>
        private VectorPathRebuilder pathRebuilder = new VectorPathRebuilder();

        public AircraftVectorCalculator(PlayerData playerData, TargetHeadingParameters targetParams, WindEstimator windEstimator)
        {
            this.playerData = playerData;
            this.targetParams = targetParams;
            this.windEstimator = windEstimator;
        }

        /// <summary>
        /// Returns null when nothing should be said this tick. Otherwise it returns the new
        /// instruction after recording it in the aircraft's instruction data. Even on a null return
        /// it may have advanced the path, rebuilt it, written HUD diagnostics, or changed terrain
        /// timers and flags.
        /// </summary>
        public VectorInstructionIssued QueryIssueInstruction(Aircraft aircraft, AircraftVectorCalculatorParemeters vectorParams)
        {
            // Runs first so that segmentCompleted, currentSegmentPos and the cross-track fields
            // describe this tick before any trigger reads them.
            OnTickUpdateSegmentData(aircraft, vectorParams);

            var instructionData = aircraft.VectorInstructionData;
            var flags = aircraft.AircraftStateFlags;

            // Always advance the reaction-time tracker so we observe heading changes
            // even when we decide not to issue.
            instructionData.reactionTimeTracker.OnTick(aircraft.AircraftData.HeadingTrue, Time.time);

            // A rebuild needs targetParams. After one, the segment is sampled again on the new
            // path. segmentCompleted is then cleared, because an advance flagged by the first
            // sample belonged to the old path.
            bool pathRebuilt = targetParams != null && pathRebuilder.EvaluateAndRebuild(aircraft, targetParams, Time.time);
            if (pathRebuilt)
            {
                OnTickUpdateSegmentData(aircraft, vectorParams);
                instructionData.segmentCompleted = false;
            }

            var currentWaypoint = aircraft.WaypointPath.CurrentWaypoint;
            // Only IF or IAF waypoints count as vectorable legs, and an invalid current waypoint
            // is never vectorable.
            bool isCurrentVectorable = !currentWaypoint.Equals(Waypoint.invalidWaypoint)
                                       && (currentWaypoint.isIF || currentWaypoint.isIAF);
            bool isVectorBetweenLegs = !currentWaypoint.Equals(Waypoint.invalidWaypoint)
                                       && currentWaypoint.isVectorBetweenLegs;

            // True when the aircraft is established on the leg from the current to the next
            // waypoint: within 0.5 NM of it and within 15° of its heading. A degenerate leg or a
            // missing next waypoint leaves it false.
            bool leaveManualSegmentHeadingHold = false;
            if (isCurrentVectorable)
            {
                var scheduleCheckNext = aircraft.WaypointPath.NextWaypoint;
                if (!scheduleCheckNext.Equals(Waypoint.invalidWaypoint))
                {
                    var segmentStart = currentWaypoint.worldPos.Position.ReturnWith(y: 0f);
                    var segmentEnd = scheduleCheckNext.worldPos.Position.ReturnWith(y: 0f);
                    Vector3 segmentDir = segmentEnd - segmentStart;
                    if (segmentDir.sqrMagnitude > 0.001f)
                    {
                        segmentDir = segmentDir.normalized;
                        var aircraftPos = aircraft.transform.position.ReturnWith(y: 0f);
                        Vector3 toAircraft = aircraftPos - segmentStart;
                        // The cross product's y component divided by the unit leg direction is the
                        // perpendicular offset. Dividing by 0.1 and then by 1852 gives nautical
                        // miles. Example: an offset of 92.6 world units gives 926 m, which is 0.5
                        // NM.
                        float crossNm = Mathf.Abs(Vector3.Cross(segmentDir, toAircraft).y) / 0.1f / 1852f;
                        float headingDelta = Mathf.Abs(Mathf.DeltaAngle(aircraft.AircraftData.HeadingTrue, VectoringUtilities.ReturnHeading(segmentDir)));
                        leaveManualSegmentHeadingHold = crossNm <= 0.5f && headingDelta <= EstablishedHeadingDeltaDegrees;
                    }
                }
            }

            // An approaching aircraft already established on a vectorable leg gets nothing, unless
            // that waypoint asks for vectors between legs.
            if (flags.isOnApproach && isCurrentVectorable && !isVectorBetweenLegs && leaveManualSegmentHeadingHold)
                return null;

            // The target is the far end of the current leg, as set by SetVectorData.
            Vector3 segmentPosLast = instructionData.currentSegmentPos;
            Vector3 aircraftPos0 = aircraft.transform.position.ReturnWith(y: 0f);
            // Uses the lead time to project the aircraft forward: targetParams' budget or 10 s,
            // replaced by the tracker's measured delay once it has one. The heading then points
            // from where the aircraft will be when the pilot reacts, not from where it is now.
            float tgtReactionTime = targetParams != null
                ? targetParams.ReactionTimeBudgetSeconds
                : 10f;
            if (instructionData.reactionTimeTracker.HasValidEstimate)
            {
                tgtReactionTime = instructionData.reactionTimeTracker.TotalDelaySeconds;
            }
            Vector3 aircraftPosProjected = PositionUtilities.ProjectAircraftPositionBySpeed(aircraft, tgtReactionTime).ReturnWith(y: 0f);
            float targetHeading = VectoringUtilities.ReturnHeading((segmentPosLast - aircraftPosProjected).normalized);

            // Measured from the unprojected position, so the HUD distance and the threshold
            // interpolation use the aircraft's actual range to the target.
            float distMeters = Vector3.Distance(aircraftPos0, segmentPosLast) / 0.1f;
            float distToTargetNm = distMeters / 1852f;

            // Wind correction
            float airSpeed = FlightPlan.IasToTasKnots(aircraft.AircraftData.AirSpeedKnots, aircraft.AircraftData.Altitude);
            float headingForWind = targetHeading;
            float windCorrectionDeg = 0f;
            // Wind correction needs an estimator with a valid estimate and a positive true
            // airspeed. windCorrectionDeg is signed, from the target heading to the corrected
            // heading.
            if (windEstimator != null && windEstimator.HasValidEstimate && airSpeed > 0f)
            {
                var (correctedHeading, _) = windEstimator.ComputeWindCorrectedHeading(targetHeading, airSpeed);
                windCorrectionDeg = Mathf.DeltaAngle(targetHeading, correctedHeading);
                headingForWind = correctedHeading;
            }

            // Track-deviation magnitude measured against the wind-corrected
            // heading so a crab is not persistently read as deviation.
            float aircraftTrackDegrees = aircraft.AircraftData.HeadingTrue;
            // Comparing against the corrected heading means a steady crab angle into the wind does
            // not count as deviation.
            float trackDeviationMagnitude = Mathf.Abs(Mathf.DeltaAngle(aircraftTrackDegrees, headingForWind));
            float deviationThresholdDegrees = ComputeTrackDeviationThreshold(distToTargetNm);

            // Populate diagnostics for the HUD regardless of whether a new
            // instruction gets issued this tick.
            instructionData.trackDeviationDegrees = trackDeviationMagnitude;
            instructionData.trackDeviationThreshold = deviationThresholdDegrees;
            instructionData.distanceToTargetMeters = distMeters;
            instructionData.windCorrectionAngleDeg = windCorrectionDeg;
            instructionData.targetWaypointPosition = segmentPosLast;

            bool shouldIssue;
            string instructionReason;
            // A rebuilt path skips the triggers, so the min-interval and compliance checks cannot
            // hold back the replan.
            if (!pathRebuilt)
            {
                (shouldIssue, instructionReason) = EvaluateTriggers(aircraft, instructionData, flags, trackDeviationMagnitude, deviationThresholdDegrees);
            }
            else
            {
                // The path was rebuilt: force an issue this tick.
                shouldIssue = true;
                instructionReason = "Replan";
            }
            if (!shouldIssue) return null;

            // Recalculate command based on the segment that will be flown.
            if (instructionReason == "SegmentAdvance")
            {
                // On a segment advance the heading follows the new leg's own direction rather than
                // the bearing to its end point. Wind is recomputed from that heading. If the leg
                // has no length, the bearing-based heading from above stays.
                Vector3 newSegmentDir = (instructionData.currentSegmentPos - instructionData.lastSegmentPos).normalized;
                if (newSegmentDir.sqrMagnitude > 0.001f)
                {
                    targetHeading = VectoringUtilities.ReturnHeading(newSegmentDir);
                    headingForWind = targetHeading;
                    windCorrectionDeg = 0f;
                    if (windEstimator != null && windEstimator.HasValidEstimate && airSpeed > 0f)
                    {
                        var (recomputedHeading, _) = windEstimator.ComputeWindCorrectedHeading(targetHeading, airSpeed);
                        windCorrectionDeg = Mathf.DeltaAngle(targetHeading, recomputedHeading);
                        headingForWind = recomputedHeading;
                    }
                }
            }

            // Determine if on approach for voice selection
            bool onApproach;
            // In the code shown, onApproach only decides whether the final-intercept track below
            // is skipped. A player counts as on approach in VectorsToRunway mode, or in Recovery
            // mode entered from it.
            if (aircraft.IsPlayer)
            {
                var session = flags.vectoringSession;
                onApproach = session.Mode == VectoringMode.VectorsToRunway
                             || (session.Mode == VectoringMode.Recovery
                                 && session.PreviousMode == VectoringMode.VectorsToRunway);
            }
            else
            {
                onApproach = false;
                // An AI aircraft counts as on approach only when it is flagged approaching, has no
                // approach in its plan, its destination is known, and the approach type for the
                // assigned runway is Visual.
                if (flags.isOnApproach && !aircraft.FlightPlan.planHasApproach)
                {
                    var destIcao = aircraft.FlightPlan.planDestinationIcao;
                    var airportsByIcao = aircraft.CommonData.AirportData.AirportsByIcao;
                    if (!string.IsNullOrEmpty(destIcao) && airportsByIcao.ContainsKey(destIcao))
                    {
                        var destAirport = airportsByIcao[destIcao];
                        var approachType = aircraft.ReturnApproachType(destAirport, flags.assignedRunway);
                        onApproach = approachType == Airport.ApproachType.Visual;
                    }
                }
            }

            // Final-approach course intercept: when the current waypoint is a final fix,
            // blend the straight course with a tangent-intercept track.
            var finalCurrentWaypoint = aircraft.WaypointPath.CurrentWaypoint;
            var finalNextWaypoint = aircraft.WaypointPath.NextWaypoint;
            // Applies when the current waypoint is a final fix and the leg to the next waypoint
            // has length. The intercept track then replaces the heading, and wind is recomputed
            // from it.
            if (!onApproach && finalCurrentWaypoint.isFinal
                && !finalCurrentWaypoint.Equals(Waypoint.invalidWaypoint)
                && !finalNextWaypoint.Equals(Waypoint.invalidWaypoint))
            {
                Vector3 finalSegStart = finalCurrentWaypoint.worldPos.Position.ReturnWith(y: 0f);
                Vector3 finalSegDelta = finalNextWaypoint.worldPos.Position.ReturnWith(y: 0f) - finalSegStart;
                if (finalSegDelta.sqrMagnitude > 0.001f)
                {
                    float finalTheta;
                    targetHeading = VectoringUtilities.ReturnFinalInterceptTrack(
                        finalSegStart, finalSegDelta, aircraftPos0,
                        distToTargetNm, out finalTheta);
                    // Keep instruction heading and WCA consistent with the intercept track.
                    headingForWind = targetHeading;
                    windCorrectionDeg = 0f;
                    if (windEstimator != null && windEstimator.HasValidEstimate && airSpeed > 0f)
                    {
                        float interceptCorrected = windEstimator.ComputeWindCorrectedHeading(targetHeading, airSpeed).Item1;
                        windCorrectionDeg = Mathf.DeltaAngle(targetHeading, interceptCorrected);
                        headingForWind = interceptCorrected;
                    }
                    // Only this suffix is stripped when the reason is compared later. A terrain
                    // suffix added below stays in the reason.
                    instructionReason += " (final-intercept)";
                }
            }

            // Terrain validation: check if projected path intersects terrain.
            // Only active when the aircraft is meaningfully off its intended path.
            bool terrainCandidateOffPath = targetParams != null && instructionData.actualCrossTrackDistanceMeters > targetParams.CrossTrackDeviationMeters;
            // Terrain is scanned only when validation is enabled and the aircraft is farther off
            // its leg than CrossTrackDeviationMeters.
            if (targetParams != null && targetParams.EnableTerrainValidation && terrainCandidateOffPath)
            {
                var acWorldCoord = aircraft.WorldPosition.worldCoord;
                float acAlt = aircraft.AircraftData.Altitude;
                // Tighter buffer on approach inside the terminal area of a
                // non-mountainous destination; 2000 ft otherwise.
                int bufferFeet = 2000;
                Airport airport = aircraft.ReturnDestAirport();

                // All four conditions must hold for the 1000 ft buffer. A missing destination
                // airport keeps 2000 ft.
                if (airport != null
                    && flags.isOnApproach
                    && TransformUtilities.WorldCoordDistanceMilesFloat(acWorldCoord, airport.WorldCoord) <= TerminalAreaNm
                    && !airport.ReturnIsMountainousTerminalArea())
                {
                    bufferFeet = 1000;
                }
                // Scan only the remaining segment plus a bounded margin.
                float cappedMaxCheckDist = Mathf.Min(
                    targetParams.TerrainLookAheadNm,
                    distToTargetNm + 2f);
                // The scan distance is the look-ahead limit or the remaining distance plus 2 NM,
                // whichever is smaller. Example: a 15 NM look-ahead with 4 NM to go gives a 6 NM
                // scan.
                var terrainResult = TerrainValidator.ValidateHeading(
                    acWorldCoord, headingForWind, acAlt, cappedMaxCheckDist, bufferFeet);

                // On the first unsafe tick the trouble timer starts. It is not restarted while the
                // trouble lasts, so the cleared log reports the whole duration.
                if (!terrainResult.isSafe)
                {
                    instructionData.terrainConflictRequiredAltFeet = terrainResult.requiredAltitudeFeet;
                    if (instructionData.terrainTroubleStartTime < 0f)
                        instructionData.terrainTroubleStartTime = Time.time;

                    // A negative result means no heading within the configured deviation of the
                    // intended heading passed the scan.
                    float safeHeading = TerrainValidator.FindSafeHeading(
                        acWorldCoord, headingForWind, acAlt,
                        targetParams.TerrainMaxHeadingDeviationDeg, cappedMaxCheckDist, bufferFeet);

                    // The fallback order is: the direct bearing from the current position back to
                    // the target, then a search up to 180° either side. If both fail, the
                    // instruction is suppressed.
                    if (safeHeading < 0f)
                    {
                        // No safe heading in local window — check if direct course back to
                        // target is itself terrain-safe.
                        float reverseSearch = VectoringUtilities.ReturnHeading((segmentPosLast - aircraftPos0).normalized);
                        if (TerrainValidator.ValidateHeading(
                                acWorldCoord, reverseSearch, acAlt, cappedMaxCheckDist, bufferFeet).isSafe)
                        {
                            headingForWind = reverseSearch;
                            instructionReason += " (terrain-rejoin)";
                        }
                        else
                        {
                            // Direct course toward target also terrain-blocked. Search ±180° of
                            // original heading for any safe escape.
                            float escapeHeading = TerrainValidator.FindSafeHeading(
                                acWorldCoord, headingForWind, acAlt,
                                180f, cappedMaxCheckDist, bufferFeet);
                            if (escapeHeading >= 0f)
                            {
                                headingForWind = escapeHeading;
                                instructionReason += " (terrain-escape)";
                            }
                            else
                            {
                                // The conflict is logged once. The flag stays set through later
                                // suppressed ticks until an instruction gets past this point.
                                if (!instructionData.isTerrainConflictActive)
                                {
                                    EventLogger.Log($"[VectorV2] {aircraft.FlightPlan.planCallsign}: No safe heading found — terrain conflict, suppressing instruction (alt={acAlt:F0}ft buffer={bufferFeet} scan={cappedMaxCheckDist:F1}nm reqAlt={terrainResult.requiredAltitudeFeet})", false);
                                    instructionData.isTerrainConflictActive = true;
                                }
                                // Returning here skips the flag reset below, so
                                // isTerrainConflictActive remains true.
                                return null;
                            }
                        }
                    }
                    else
                    {
                        headingForWind = safeHeading;
                        instructionReason += " (terrain-adjusted)";
                    }
                }
                else if (instructionData.terrainTroubleStartTime >= 0f)
                {
                    // A clear scan after earlier trouble resets the timer and the required
                    // altitude.
                    EventLogger.Log($"[VectorV2] {aircraft.FlightPlan.planCallsign}: Terrain trouble cleared after {Time.time - instructionData.terrainTroubleStartTime:F0}s", false);
                    instructionData.terrainTroubleStartTime = -1f;
                    instructionData.terrainConflictRequiredAltFeet = -1;
                }
            }

            // Back within the cross-track limit also ends any trouble. This runs even when terrain
            // validation is disabled.
            if (!terrainCandidateOffPath && instructionData.terrainTroubleStartTime >= 0f)
            {
                EventLogger.Log($"[VectorV2] {aircraft.FlightPlan.planCallsign}: Terrain trouble cleared (back on path) after {Time.time - instructionData.terrainTroubleStartTime:F0}s", false);
                instructionData.terrainTroubleStartTime = -1f;
                instructionData.terrainConflictRequiredAltFeet = -1;
            }

            // Reset terrain conflict flag if we're now issuing normal instructions
            if (instructionData.isTerrainConflictActive)
            {
                // Any tick that reaches this point has a usable heading, so an earlier conflict is
                // treated as resolved.
                EventLogger.Log($"[VectorV2] {aircraft.FlightPlan.planCallsign}: Terrain conflict resolved, resuming heading instructions", false);
                instructionData.isTerrainConflictActive = false;
            }

            // Compute final vector and heading AFTER terrain validation may have adjusted headingForWind
            Vector3 forwardVector = PositionUtilities.ReturnVectorFromHeading(headingForWind);
            // Headings are whole degrees from 1 to 360. For example, 0.4 rounds to 0 and is stored
            // as 360, while 359.6 rounds to 360.
            int heading = Mathf.RoundToInt(headingForWind);
            if (heading == 0) heading = 360;

            float currentTrack = aircraftTrackDegrees;
            var currentVectorWp = aircraft.WaypointPath.CurrentWaypoint;
            bool isAlignedToLocalizerPre = !currentVectorWp.Equals(Waypoint.invalidWaypoint) && currentVectorWp.isAlignedToLocalizer;
            // Waypoints aligned to the localizer skip this test. Elsewhere, a zero result from the
            // left/right query ends the tick with no instruction.
            if (!isAlignedToLocalizerPre)
            {
                int lrVal = (int)PositionUtilities.ReturnLeftRightFromBearing(currentTrack, forwardVector, true);
                if (lrVal == 0)
                {
                    return null;
                }
            }
            // The trigger's reason without the final-fix suffix added above.
            string triggerReason = instructionReason.Replace(" (final-intercept)", string.Empty);
            // Soundness check: a player aircraft should not be told to make a dramatic turn
            // on an initial or segment-advance instruction.
            if (aircraft.IsPlayer && !isAlignedToLocalizerPre)
            {
                // Example: a track of 10° and a heading of 150° need a 140° turn, which is over
                // 110°. If the pilot is still complying, the anomaly is logged. Otherwise a
                // rebound rebuild is requested. Either way nothing is spoken.
                if (triggerReason == "Initial" || triggerReason == "SegmentAdvance")
                {
                    float turnNeeded = Mathf.Abs(Mathf.DeltaAngle(aircraftTrackDegrees, headingForWind));
                    if (turnNeeded > MaxSpokenTurnDegrees)
                    {
                        if (IsCompliantWithLastInstruction(aircraft, instructionData))
                        {
                            string currentName = aircraft.WaypointPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint)
                                ? "-"
                                : aircraft.WaypointPath.CurrentWaypoint.nameId;
                            EventLogger.Log($"[VectorGuard] callsign={aircraft.FlightPlan.planCallsign}|anomaly=compliantTurnBound|reason={instructionReason}|turn={turnNeeded:0}|hdgT={(int)aircraftTrackDegrees}|curr={currentName}", true);
                            return null;
                        }
                        // Set here for a later tick to act on. This method only raises the flag.
                        instructionData.reboundRebuildRequested = true;
                        return null;
                    }
                }
            }

            if (instructionData.lastIssuedInstruction != null)
            {
                // Segment advances, replans and tube adjustments use the smaller duplicate buffer
                // (5° by default, 10° otherwise), so a small but genuine course change can still
                // be spoken.
                float dynamicThreshold = (triggerReason == "SegmentAdvance"
                    || triggerReason == "Replan"
                    || triggerReason == "TubeAdjust")
                    ? (targetParams != null ? targetParams.HeadingDedupSegmentAdvanceDeg : 5f)
                    : (targetParams != null ? targetParams.HeadingDedupBufferDeg : 10f);

                // A heading within the buffer of the last spoken one is dropped. The
                // last-instruction state is left unchanged, so timing still counts from the
                // earlier instruction.
                if (VectoringUtilities.CompareHeadingsWithinBuffer(instructionData.lastIssuedInstruction.heading, heading, dynamicThreshold))
                {
                    return null;
                }
            }

            VectorInstructionIssued vectorInstructionIssued = new VectorInstructionIssued()
            {
                issuePosition = new WorldPosition(aircraftPos0, playerData),
                issueDirection = forwardVector,
                heading = heading,
                issueReason = instructionReason
            };

            // Taken before the tracking fields are overwritten, so the log shows the turn the
            // previous instruction asked for.
            float prevTurnDeltaDeg = instructionData.lastIssuedInstruction != null
                ? Mathf.DeltaAngle(instructionData.headingTrueAtLastInstruction, instructionData.lastIssuedInstruction.heading)
                : 0f;

            // Update tracking.
            instructionData.lastRelativeSideToSegment = instructionData.relativeSideToSegment;
            // The compliance checks compare later headings against this track recorded at issue
            // time.
            instructionData.headingTrueAtLastInstruction = aircraftTrackDegrees;
            instructionData.lastIssuedInstruction = vectorInstructionIssued;
            instructionData.lastInstructionTime = Time.time;
            instructionData.lastTriggerReason = instructionReason;
            // Lets the tracker time how long the pilot takes to start turning. That delay feeds
            // the projection lead time on later ticks.
            instructionData.reactionTimeTracker.OnInstructionIssued(heading, aircraftTrackDegrees, Time.time);

            aircraft.AddDebugIssuedVectorInstruction(vectorInstructionIssued);

            // Only player aircraft write the per-instruction diagnostic line.
            if (aircraft.IsPlayer)
            {
                float turnOntoTDeltaDeg = Mathf.DeltaAngle(aircraftTrackDegrees, heading);
                float projectedNm = Vector3.Distance(aircraftPos0, aircraftPosProjected) / 0.1f / 1852f;
                WindEstimator diagWind = aircraft.WindEstimator;
                string windSummary = diagWind != null
                    ? $"{(int)diagWind.WindSpeedKnots}kt/{(int)diagWind.WindDirectionFrom}deg valid={diagWind.HasValidEstimate}"
                    : "n/a";
                EventLogger.Log($"[VectorIssue] reason={instructionReason} | cmdTrue={heading:000} | acTrue={(int)aircraftTrackDegrees:000} | turnDeg={turnOntoTDeltaDeg:+0;-0} | prevTurn={prevTurnDeltaDeg:+0;-0} | target={aircraft.WaypointPath.CurrentWaypoint.nameId} | distNm={distToTargetNm:F1} | xtkM={(int)instructionData.actualCrossTrackDistanceMeters} | trackDev={trackDeviationMagnitude:F1}/{deviationThresholdDegrees:F1} | wind={windSummary} | wca={windCorrectionDeg:F1} | projNm={projectedNm:F2} | gs={aircraft.AircraftData.GroundSpeedKnots}", true);
            }

            return vectorInstructionIssued;
        }

        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        private void DiagBegin(AircraftVectorInstructionData data, float trackDeviation, float thresholdDeg)
        {
            VectorTriggerDiagnostics diagnostics = data.triggerDiagnostics;
            if (diagnostics == null)
            {
                return;
            }

            // Resets the record set and adds three rows. TrackDeviation is armed above its
            // threshold, CrossTrack is armed above the configured or default 1500 m, and
            // SegmentAdvance is armed when segmentCompleted is set. A segment end held back by the
            // lateral gate is shown as blocked.
            diagnostics.Begin();
            diagnostics.secondsSinceLastInstruction = data.lastInstructionTime >= 0f ? Time.time - data.lastInstructionTime : -1f;
            diagnostics.targetBehindAircraft = trackDeviation >= TargetBehindDeviationDegrees;

            VectorTriggerRecord trackRecord = diagnostics.Add("TrackDeviation", trackDeviation, thresholdDeg, "deg");
            if (trackRecord != null)
            {
                trackRecord.armed = trackDeviation > thresholdDeg;
            }

            float crossTrackThreshold = targetParams != null ? targetParams.CrossTrackDeviationMeters : 1500f;
            VectorTriggerRecord crossTrackRecord = diagnostics.Add("CrossTrack", data.actualCrossTrackDistanceMeters, crossTrackThreshold, "m");
            if (crossTrackRecord != null)
            {
                crossTrackRecord.armed = data.actualCrossTrackDistanceMeters > crossTrackThreshold;
            }

            VectorTriggerRecord segmentRecord = diagnostics.Add("SegmentAdvance", data.distanceToSegmentEndMeters, 0f, "m to end");
            if (segmentRecord != null)
            {
                segmentRecord.armed = data.segmentCompleted;
                if (!data.segmentCompleted && data.segmentOvershotLaterally)
                {
                    segmentRecord.blockedBy = $"lateral gate ({data.lateralDistanceToSegment:0}m off)";
                }
            }
        }

        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        private void DiagBlock(AircraftVectorInstructionData data, string triggerName, string reason)
        {
            VectorTriggerDiagnostics diagnostics = data.triggerDiagnostics;
            if (diagnostics == null)
            {
                return;
            }

            // Marks the first record with a matching name. An unknown name changes nothing. An
            // armed record that is blocked flags the tick as armed but suppressed.
            for (int index = 0; index < diagnostics.Count; index++)
            {
                if (diagnostics[index].name == triggerName)
                {
                    diagnostics[index].blockedBy = reason;
                    if (diagnostics[index].armed)
                    {
                        diagnostics.armedButSuppressed = true;
                    }
                    return;
                }
            }
        }

        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        private void DiagFired(AircraftVectorInstructionData data, string reason)
        {
            data.triggerDiagnostics?.MarkFired(reason);
        }

        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        private void DiagPreBail(AircraftVectorInstructionData data, string reason)
        {
            VectorTriggerDiagnostics diagnostics = data.triggerDiagnostics;
            if (diagnostics == null)
            {
                return;
            }

            // Records an early exit before any trigger row exists, such as the minimum-interval
            // bail.
            diagnostics.Begin();
            diagnostics.preTriggerBail = reason;
            diagnostics.secondsSinceLastInstruction = data.lastInstructionTime >= 0f ? Time.time - data.lastInstructionTime : -1f;
        }

        /// <summary>
        /// Returns true when the heading is within 15° of the last instruction. It also returns
        /// true when the pilot is still partway through a turn of more than 15° toward it, in the
        /// same direction, with the remaining turn smaller than at issue and above 10°. Missing
        /// data or a negative last heading gives false.
        /// </summary>
        public static bool IsCompliantWithLastInstruction(
            Aircraft aircraft,
            AircraftVectorInstructionData instructionData)
        {
            VectorInstructionIssued last = instructionData != null
                ? instructionData.lastIssuedInstruction
                : null;
            if (last == null || last.heading < 0)
            {
                return false;
            }

            float currentHeading = aircraft.AircraftData.HeadingTrue;
            // 15 deg exceeds the 10 deg turn-complete bar so an already-established pilot
            // is never reported non-compliant by pilot-response latency inside that margin.
            if (Mathf.Abs(Mathf.DeltaAngle(currentHeading, last.heading)) < EstablishedHeadingDeltaDegrees)
            {
                return true;
            }

            // Example: track 0° at issue, instruction 90°, track now 40°. diffAtIssue is 90 and
            // diffNow is 50; both are positive and 50 is under 90, so the pilot is compliant. With
            // the track now at 330°, diffNow is 120, so not compliant.
            float diffAtIssue = Mathf.DeltaAngle(
                instructionData.headingTrueAtLastInstruction, last.heading);
            float diffNow = Mathf.DeltaAngle(currentHeading, last.heading);
            bool wasOppositeTurn = Mathf.Abs(diffAtIssue) > EstablishedHeadingDeltaDegrees;
            bool haventFinishedTurn = Mathf.Abs(diffNow) > TurnCompleteDeltaDegrees;
            bool turningTowardInstruction = Mathf.Abs(diffNow) < Mathf.Abs(diffAtIssue);
            bool sameTurnDirection = Mathf.Sign(diffNow) == Mathf.Sign(diffAtIssue);
            return wasOppositeTurn && haventFinishedTurn && turningTowardInstruction && sameTurnDirection;
        }

        // Returns (shouldIssue, instructionReason).
        private (bool, string) EvaluateTriggers(
            Aircraft aircraft,
            AircraftVectorInstructionData instructionData,
            AircraftStateFlags flags,
            float trackDeviation,
            float thresholdDeg)
        {
            // Returns whether to issue and the reason name. Triggers are checked in order: minimum
            // interval, Initial, SegmentAdvance, last-leg cutoff, TrackDeviation,
            // CrossTrackDeviation, TubeAdjust. The first match wins. It consumes segmentCompleted
            // and sets lastInstructionCorrective.
            if (targetParams != null && instructionData.lastInstructionTime >= 0f)
            {
                float secondsSinceLast = Time.time - instructionData.lastInstructionTime;
                float minInterval = instructionData.isCurrentNodeFinalApproach
                    ? targetParams.MinInstructionIntervalFinalSeconds
                    : targetParams.MinInstructionIntervalSeconds;
                // Example: a 20 s interval with 12 s elapsed bails with "min interval
                // (12.0/20.0s)". The exceptions are an initial instruction or a completed segment.
                if (secondsSinceLast < minInterval)
                {
                    bool isInitial =
                        !flags.wasInVectorInstruction &&
                        !flags.hasEnteredManualTurnLeg &&
                        !flags.hasSpokenLeavingStar;
                    if (!isInitial && !instructionData.segmentCompleted)
                    {
                        string minIntervalContext = $"min interval ({secondsSinceLast:0.0}/{minInterval:0.0}s)";
                        DiagPreBail(instructionData, minIntervalContext);
                        return (false, string.Empty);
                    }
                }
            }

            // With none of the three session flags set, every tick returns Initial. The flags are
            // not changed here.
            if (!flags.wasInVectorInstruction && !flags.hasEnteredManualTurnLeg && !flags.hasSpokenLeavingStar)
            {
                instructionData.segmentCompleted = false;
                instructionData.lastInstructionCorrective = false;
                return (true, "Initial");
            }

            // The flag set by SetVectorData is consumed here, so one advance yields one
            // instruction.
            if (instructionData.segmentCompleted)
            {
                instructionData.segmentCompleted = false;
                instructionData.lastInstructionCorrective = false;
                return (true, "SegmentAdvance");
            }

            // Player on the last segment: no corrective triggers.
            if (aircraft.IsPlayer && aircraft.WaypointPath.WaypointIndex + 1 >= aircraft.WaypointPath.Waypoints.Count - 1)
            {
                // A player on the final leg gets no corrective triggers. Example: with 5 waypoints
                // and index 3, 3 + 1 ≥ 4, so no corrective instruction is issued.
                return (false, string.Empty);
            }

            if (aircraft.IsPlayer && trackDeviation > thresholdDeg)
            {
                bool suppressForCompliance = false;
                if (instructionData.lastIssuedInstruction != null)
                {
                    float currentHeading = aircraft.AircraftData.HeadingTrue;
                    float deltaToLast = Mathf.Abs(Mathf.DeltaAngle(currentHeading, instructionData.lastIssuedInstruction.heading));
                    bool targetBehind = trackDeviation >= TargetBehindDeviationDegrees;
                    // Held back while the aircraft already flies within 15° of the last heading,
                    // unless the target is behind.
                    if (deltaToLast < EstablishedHeadingDeltaDegrees && !targetBehind)
                    {
                        suppressForCompliance = true;
                    }

                    float diffAtIssue = Mathf.DeltaAngle(instructionData.headingTrueAtLastInstruction, instructionData.lastIssuedInstruction.heading);
                    float diffNow = Mathf.DeltaAngle(currentHeading, instructionData.lastIssuedInstruction.heading);
                    float absDiffAtIssue = Mathf.Abs(diffAtIssue);
                    bool turnComplete = Mathf.Abs(diffNow) <= TurnCompleteDeltaDegrees;
                    // Also held back mid-turn toward a turn of more than 15°. The exception is a
                    // target behind the aircraft after the turn is done, which means the last
                    // heading no longer fits.
                    if (absDiffAtIssue > EstablishedHeadingDeltaDegrees
                        && Mathf.Abs(diffNow) < absDiffAtIssue
                        && Mathf.Sign(diffNow) == Mathf.Sign(diffAtIssue)
                        && !(targetBehind && turnComplete))
                    {
                        suppressForCompliance = true;
                    }
                }

                if (!suppressForCompliance)
                {
                    // While VectorTube is authoritative, these legacy triggers are only reported
                    // to it and never fire.
                    if (VectorTube.Authoritative)
                    {
                        VectorTube.NoteLegacyWouldFire(aircraft, "TrackDeviation");
                    }
                    else
                    {
                        instructionData.lastInstructionCorrective = true;
                        return (true, "TrackDeviation");
                    }
                }
            }

            // Only after the real position has passed the leg start, so the gap before reaching
            // the leg is not counted as cross-track error.
            if (aircraft.IsPlayer && instructionData.percentAlongSegmentActual > 0f)
            {
                float crossTrackThreshold = targetParams != null ? targetParams.CrossTrackDeviationMeters : 1500f;
                if (instructionData.actualCrossTrackDistanceMeters > crossTrackThreshold)
                {
                    bool turningToLast = false;
                    if (instructionData.lastIssuedInstruction != null)
                    {
                        float diffNow = Mathf.DeltaAngle(aircraft.AircraftData.HeadingTrue, instructionData.lastIssuedInstruction.heading);
                        float diffAtIssue = Mathf.DeltaAngle(instructionData.headingTrueAtLastInstruction, instructionData.lastIssuedInstruction.heading);
                        // Same mid-turn test as IsCompliantWithLastInstruction, without its 15°
                        // early-true case.
                        turningToLast = Mathf.Abs(diffAtIssue) > EstablishedHeadingDeltaDegrees
                            && Mathf.Abs(diffNow) > TurnCompleteDeltaDegrees
                            && Mathf.Abs(diffNow) < Mathf.Abs(diffAtIssue)
                            && Mathf.Sign(diffNow) == Mathf.Sign(diffAtIssue);
                    }

                    if (!turningToLast)
                    {
                        if (VectorTube.Authoritative)
                        {
                            VectorTube.NoteLegacyWouldFire(aircraft, "CrossTrackDeviation");
                        }
                        else
                        {
                            instructionData.lastInstructionCorrective = true;
                            return (true, "CrossTrackDeviation");
                        }
                    }
                }
            }

            // Fires only while the tube is authoritative and has a pending request for this
            // aircraft, which ConsumeAdjustRequest takes.
            if (VectorTube.Authoritative && aircraft.IsPlayer && VectorTube.ConsumeAdjustRequest(aircraft))
            {
                instructionData.lastInstructionCorrective = true;
                return (true, "TubeAdjust");
            }

            return (false, string.Empty);
        }

        // Threshold the aircraft's heading deviation against before deciding to issue a
        // corrective instruction. Lerps between the close/far bounds over
        // [CloseDistanceNm, FarDistanceNm]. Operates on wind-corrected heading.
        private float ComputeTrackDeviationThreshold(float distToTargetNm)
        {
            // Without targetParams the threshold is a flat 15°.
            if (targetParams == null)
            {
                return 15f;
            }

            float closeNm = targetParams.CloseDistanceNm;
            float farNm = targetParams.FarDistanceNm;
            float closeThreshold = targetParams.HeadingDeviationThresholdClose;
            float farThreshold = targetParams.HeadingDeviationThresholdFar;

            // InverseLerp clamps to 0..1. Example: close 2 NM at 10°, far 10 NM at 30°, at 6 NM
            // gives t = 0.5 and a threshold of 20°. Beyond 10 NM it stays at 30°.
            float t = Mathf.InverseLerp(closeNm, farNm, distToTargetNm);
            return Mathf.Lerp(closeThreshold, farThreshold, t);
        }

        /// <summary>
        /// Public, so it can run without issuing. QueryIssueInstruction calls it once per tick, and
        /// again after a rebuild.
        /// </summary>
        public void OnTickUpdateSegmentData(Aircraft aircraft, AircraftVectorCalculatorParemeters vectorParams)
        {
            AircraftVectorInstructionData instructionData = aircraft.VectorInstructionData;

            Vector3 aircraftForwardDir = PositionUtilities.ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue);

            // The previous tick's values are saved before SetVectorData overwrites them. Running
            // it twice in one tick therefore makes them equal.
            instructionData.lastPercentAlongSegment = instructionData.percentAlongSegment;
            instructionData.lastLateralDistanceToSegment = instructionData.lateralDistanceToSegment;
            instructionData.lastHeadingErrorCoefficent = instructionData.headingErrorCoefficent;

            // The look-ahead time depends on ground speed and is bounded by the parameters'
            // minimum and maximum seconds.
            float projectedTimeSeconds = VectoringUtilities.ReturnProjectedTimeSeconds(
                aircraft.AircraftData.GroundSpeedKnots,
                vectorParams.ProjectedTimeSecondsMin,
                vectorParams.ProjectedTimeSecondsMax);
            Vector3 projectedPos = PositionUtilities.ProjectAircraftPositionBySpeed(aircraft, projectedTimeSeconds).ReturnWith(y: 0f);
            Vector3 aircraftPos = aircraft.transform.position.ReturnWith(y: 0f);

            SetVectorData(aircraft, projectedPos, aircraftForwardDir, aircraftPos, vectorParams);
        }

        /// <summary>
        /// Samples the leg at the projected position and may advance the path by one leg. It then
        /// writes the segment progress, side, distances, heading error, leg ends and cross-track
        /// fields to the instruction data.
        /// </summary>
        private void SetVectorData(
            Aircraft aircraft,
            Vector3 projectedPos,
            Vector3 forwardDir,
            Vector3 originPos,
            AircraftVectorCalculatorParemeters vectorParams)
        {
            WaypointPath path = aircraft.WaypointPath;

            // With fewer than two waypoints there is no leg, and every segment field keeps its
            // previous value.
            if (path.Waypoints.Count < 2)
            {
                return;
            }

            AircraftVectorInstructionData instructionData = aircraft.VectorInstructionData;

            VectorSegmentReturnData sliceValuedInstruction = SampleSegment(path, projectedPos, aircraft, vectorParams);

            // Flag segment ends whose along-track bound was held by the lateral gate.
            instructionData.segmentOvershotLaterally =
                sliceValuedInstruction.reachedSegmentEndAlongTrack && !sliceValuedInstruction.segmentNearComplete;

            // Advances only when the sample is near complete, the leg end is not the last
            // waypoint, and that waypoint is not in the flight plan. Example: with 4 waypoints,
            // index 1 can advance because 2 < 3, but index 2 cannot. At most one advance happens
            // per call.
            if (sliceValuedInstruction.segmentNearComplete
                && sliceValuedInstruction.segmentIndex + 1 < path.Waypoints.Count - 1
                && !path.Waypoints[sliceValuedInstruction.segmentIndex + 1].isInFlightPlan)
            {
                instructionData.segmentCompleted = true;
                path.AdvanceIndex();
                sliceValuedInstruction = SampleSegment(path, projectedPos, aircraft, vectorParams);
            }

            instructionData.relativeSideToSegment = sliceValuedInstruction.sideOfPlane;

            // Latched to true here and never cleared in this method.
            if (instructionData.lastInstructionCorrective && sliceValuedInstruction.sideOfPlane == PositionRelativeToLine.Centered)
            {
                instructionData.relativeSideToSegmentWasCenter = true;
            }

            // Writes .percentAlongSegment
            instructionData.percentAlongSegment = VectoringUtilities.InverseLerp(sliceValuedInstruction.lastSegment, sliceValuedInstruction.currentSegment, sliceValuedInstruction.pointOnSegment);

            // Compute actual pos on segment where the aircraft is, we also need
            // an updated sample position for computing percentAlongSegmentActual.
            Vector3 actualPosOnSegment = path.ReturnPositionOnPathFromSamplePos(sliceValuedInstruction.lastSegment, sliceValuedInstruction.currentSegment, originPos);
            // Uses the real position, while percentAlongSegment above uses the projected one.
            // Values of 0 or less mean the aircraft has not reached the leg start.
            instructionData.percentAlongSegmentActual = VectoringUtilities.InverseLerp(sliceValuedInstruction.lastSegment, sliceValuedInstruction.currentSegment, actualPosOnSegment);

            instructionData.distanceToSegmentEndMeters = sliceValuedInstruction.distToSegmentEnd;
            instructionData.closestPointOnSegment = sliceValuedInstruction.pointOnSegment; // where is the closest point to the segment?
            instructionData.lateralDistanceToSegment = sliceValuedInstruction.distToPointOnSegment; // how far away from the segment is the aircraft?
            instructionData.headingErrorCoefficent = VectoringUtilities.ReturnHeadingErrorCoefficent(sliceValuedInstruction.currentSegment, projectedPos, forwardDir);

            instructionData.isCurrentNodeFinalApproach = sliceValuedInstruction.isCurrentNodeFinalApproach;

            instructionData.lastSegmentPos = sliceValuedInstruction.lastSegment;
            instructionData.currentSegmentPos = sliceValuedInstruction.currentSegment;

            // Diagnostic: compute actual cross-track distance from the current segment.
            // Used by CrossTrackDeviation trigger and instruction HUD.
            {
                Vector3 segStart = sliceValuedInstruction.lastSegment.ReturnWith(y: 0f);
                Vector3 segDelta = sliceValuedInstruction.currentSegment.ReturnWith(y: 0f) - segStart;
                // The magnitude of the cross product with the unit leg direction is the
                // perpendicular distance to the infinite line through the leg, divided by 0.1. A
                // zero-length leg reports 0.
                if (segDelta.sqrMagnitude > 0.001f)
                {
                    Vector3 toNow = originPos - segStart;
                    instructionData.actualCrossTrackDistanceMeters = Vector3.Cross(segDelta.normalized, toNow).magnitude / 0.1f;
                }
                else
                {
                    instructionData.actualCrossTrackDistanceMeters = 0f;
                }
            }

            // Player aircraft also feed the VectorTube shadow evaluation every tick.
            if (aircraft.IsPlayer)
            {
                VectorTube.EvaluateShadow(aircraft, instructionData, path);
            }

            // Watchdog: game-side silence detector (debug logging only, no runtime gating)
            AircraftStateFlags flagsWd = aircraft.AircraftStateFlags;
            // Logging only. It fires when an uncleared player is past the leg start and off path
            // by more than the limit, and nothing has been said for over 60 s (or ever). It logs
            // at most once per 60 s.
            if (aircraft.IsPlayer
                && targetParams != null
                && instructionData.percentAlongSegmentActual > 0f
                && !flagsWd.calledFieldInSight
                && !flagsWd.isClearedIf
                && !flagsWd.isClearedIaf
                && !flagsWd.hasSpokenClearedLocalizer
                && instructionData.actualCrossTrackDistanceMeters > targetParams.CrossTrackDeviationMeters)
            {
                bool silenced = instructionData.lastInstructionTime < 0f
                    || Time.time - instructionData.lastInstructionTime > 60f;
                if (silenced && Time.time - instructionData.lastWatchdogLogTime > 60f)
                {
                    instructionData.lastWatchdogLogTime = Time.time;
                    int silenceSec = instructionData.lastInstructionTime >= 0f
                        ? (int)(Time.time - instructionData.lastInstructionTime)
                        : -1;
                    EventLogger.Log($"[VectorWatchdog] callsign={aircraft.FlightPlan.planCallsign}|silent={silenceSec}s|xtk={(int)instructionData.actualCrossTrackDistanceMeters}m|target={aircraft.WaypointPath.CurrentWaypoint.nameId}|lastReason={instructionData.lastTriggerReason}", true);
                }
            }
        }

        /// <summary>
        /// Reads Waypoints[WaypointIndex] and Waypoints[WaypointIndex + 1], so the index must be
        /// below Count − 1. A leg counts as near complete only if it is close to its end along the
        /// track, close to the leg sideways, and the real aircraft is past the leg start.
        /// </summary>
        private VectorSegmentReturnData SampleSegment(
            WaypointPath path,
            Vector3 projectedPos,
            Aircraft aircraft,
            AircraftVectorCalculatorParemeters vectorParams)
        {
            VectorSegmentReturnData data = default(VectorSegmentReturnData);
            data.segmentIndex = path.WaypointIndex;
            data.lastSegment = path.Waypoints[data.segmentIndex].worldPos.Position;
            data.currentSegment = path.Waypoints[data.segmentIndex + 1].worldPos.Position;
            data.isCurrentNodeFinalApproach = path.Waypoints[data.segmentIndex + 1].isFinal;

            // The buffer before a final node comes from its own parameter.
            float completeBufferMeters = data.isCurrentNodeFinalApproach
                ? vectorParams.SegmentNearCompleteIsNextFinalBufferMeters
                : vectorParams.SegmentNearCompleteBufferMeters;

            data.turnAngleDeg = 0f;
            data.turnLeadMeters = 0f;

            // Lead the turn onto the leg after a final node.
            if (aircraft.IsPlayer && data.isCurrentNodeFinalApproach && data.segmentIndex + 2 < path.Waypoints.Count)
            {
                // For a player approaching a final node that has a following leg, the turn lead is
                // added to the buffer, so the leg completes earlier on sharper turns.
                Vector3 nextNode = path.Waypoints[data.segmentIndex + 2].worldPos.Position;
                (data.turnAngleDeg, data.turnLeadMeters) = ComputeTurnAnticipationMeters(
                    data.lastSegment, data.currentSegment, nextNode, aircraft, vectorParams);
                completeBufferMeters += data.turnLeadMeters;
            }

            // The projected point is placed on the leg. Both distances use the division by 0.1.
            data.pointOnSegment = path.ReturnPositionOnPathFromSamplePos(data.lastSegment, data.currentSegment, projectedPos);
            data.distToSegmentEnd = Vector3.Distance(data.pointOnSegment, data.currentSegment) / 0.1f;
            data.distToPointOnSegment = Vector3.Distance(data.pointOnSegment, projectedPos) / 0.1f;

            Vector3 aircraftPos = aircraft.transform.position.ReturnWith(y: 0f);
            Vector3 aircraftPosOnSegment = path.ReturnPositionOnPathFromSamplePos(data.lastSegment, data.currentSegment, aircraftPos);
            // Uses the real position, so a projection that reaches the leg before the aircraft
            // does cannot complete it.
            bool aircraftPastSegmentStart = VectoringUtilities.InverseLerp(data.lastSegment, data.currentSegment, aircraftPosOnSegment) > 0f;

            data.reachedSegmentEndAlongTrack = data.distToSegmentEnd <= completeBufferMeters;
            // Example: a 500 buffer with 400 to go but 2000 off the leg, above the lateral buffer,
            // sets reachedSegmentEndAlongTrack without segmentNearComplete. SetVectorData reports
            // that as a lateral overshoot.
            data.segmentNearComplete = data.reachedSegmentEndAlongTrack
                && data.distToPointOnSegment <= vectorParams.SegmentNearCompleteLateralBufferMeters
                && aircraftPastSegmentStart;
            // Positions within SegmentCenterBufferMeters of the leg line are meant to read as
            // Centered.
            data.sideOfPlane = VectoringUtilities.ReturnSideOfPlane(projectedPos, data.currentSegment, data.lastSegment, vectorParams.SegmentCenterBufferMeters);
            return data;
        }

        // Returns (turnAngleDeg, turnLeadMeters) for the turn at currentSegment.
        private (float, float) ComputeTurnAnticipationMeters(
            Vector3 lastSegment,
            Vector3 currentSegment,
            Vector3 nextNode,
            Aircraft aircraft,
            AircraftVectorCalculatorParemeters vectorParams)
        {
            // Both legs are flattened, so the turn angle ignores height. A near-zero leg gives no
            // angle and no lead.
            Vector3 inbound = currentSegment - lastSegment;
            inbound.y = 0f;
            Vector3 outbound = nextNode - currentSegment;
            outbound.y = 0f;
            if (inbound.sqrMagnitude < 0.0001f || outbound.sqrMagnitude < 0.0001f)
            {
                return (0f, 0f);
            }

            float turnAngle = Vector3.Angle(inbound, outbound);
            // Turns at or below the reference angle need no lead, because the completion buffer
            // already covers them.
            if (turnAngle <= vectorParams.TurnAnticipationReferenceAngleDeg)
            {
                return (turnAngle, 0f);
            }

            float speedKnots = aircraft.AircraftData.GroundSpeedKnots;
            int assignedSpeed = aircraft.AircraftStateFlags.assignedSpeed;
            // Example: 250 kt ground speed with 180 kt assigned uses 200 kt. A speed of 0 means
            // none is assigned, and the ground speed is kept.
            if (assignedSpeed > 0 && assignedSpeed + 20f < speedKnots)
            {
                speedKnots = assignedSpeed + 20f;
            }

            // Knots to meters per second. Below 1 m/s no lead is computed.
            float speedMps = speedKnots * 0.5144444f;
            if (speedMps < 1f)
            {
                return (turnAngle, 0f);
            }

            float cappedAngle = Mathf.Min(turnAngle, vectorParams.TurnAnticipationMaxAngleDeg);
            float bankRad = vectorParams.TurnAnticipationBankDeg * Mathf.Deg2Rad;
            // Standard level-turn radius, v² / (g · tan bank). Example: 180 kt is 92.6 m/s, and at
            // a 25° bank the radius is 8575 / 4.574 ≈ 1875 m.
            float turnRadius = speedMps * speedMps / (9.81f * Mathf.Tan(bankRad));
            float referenceRad = vectorParams.TurnAnticipationReferenceAngleDeg * Mathf.Deg2Rad;
            float cappedRad = cappedAngle * Mathf.Deg2Rad;
            // The lead is the distance to start the turn beyond what the reference angle already
            // allows. Continuing the example with a 90° turn and a 30° reference gives 1875 × (1 −
            // 0.268) ≈ 1372 m. The turn angle is first capped at TurnAnticipationMaxAngleDeg.
            float leadMeters = turnRadius * (Mathf.Tan(cappedRad * 0.5f) - Mathf.Tan(referenceRad * 0.5f));
            if (leadMeters <= 0f)
            {
                return (turnAngle, 0f);
            }

            float inboundMeters = inbound.magnitude / 0.1f;
            leadMeters = Mathf.Min(leadMeters, vectorParams.TurnAnticipationMaxLeadMeters);
            // The lead is capped at the maximum, and then at 75% of the inbound leg length, so a
            // short leg cannot complete as soon as it begins.
            leadMeters = Mathf.Min(leadMeters, inboundMeters * 0.75f);
            return (turnAngle, leadMeters);
        }
    }
}
