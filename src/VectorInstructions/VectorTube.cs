/*
 * Tracks, per aircraft, whether it has strayed from its planned corridor and turns each crossing
 * into a one-shot request that other code picks up. EvaluateShadow is the only writer. Each call
 * recomputes a lateral half-width from speed, bank, leg turn and reaction time, an outer shell one
 * turn diameter wider, and a descent utilisation from the remaining track miles. It then updates
 * flags in a ShadowState keyed by the aircraft's instance ID. The Consume methods read and clear
 * those flags, ResetAfterReplan clears the lateral and node state after a new plan, and the Is
 * methods and NoteLegacyWouldFire only read it, while state changes in EvaluateShadow are written
 * to EventLogger.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VectorInstructions
{
    /// <summary>
    /// The Safe Volume (safe trajectory tube). A pure-geometry, play-side layer
    /// that decides whether an aircraft needs a controller call based on the
    /// safe corridor between waypoints:
    ///   lateral half-width = the larger of the 1 nm containment floor and the
    ///                        turn-arc overshoot at the coming leg turn, plus
    ///                        the drift flown during pilot reaction;
    ///   vertical allowance = gradient utilisation against the performance
    ///                        descent rate.
    /// Outside the lateral boundary an adjust is queued; outside the outer
    /// shell or past the vertical limit a replan is queued. An action is
    /// issued once when crossing the boundary and re-armed only on re-entry
    /// past half the boundary (hysteresis), or when the deviation keeps
    /// growing. On the final leg, with the field in sight, or while recovery
    /// owns the aircraft, the tube stands down and only logs.
    /// </summary>
    public static class VectorTube
    {
        /// <summary>Safety margin re-entry utilisation (50%).</summary>
        private const float ReEntryFraction = 0.5f;
        /// <summary>
        /// A still-outside aircraft re-adjusts when its deviation exceeds the
        /// worst it reached since the breach by this fraction of the current
        /// half-width (0.25).
        /// </summary>
        private const float MonotonicWorseFraction = 0.25f;
        /// <summary>
        /// Knots to metres per second, so the turn radius formula v²/(g·tan bank) works in SI
        /// units.
        /// </summary>
        private const float MetersPerSecondPerKnot = 0.514444f;
        private const float FeetPerMeter = 3.28084f;
        private const float Gravity = 9.80665f;
        /// <summary>
        /// Bank floor in degrees; a zero or tiny bank from performance data would drive tan toward
        /// zero and the turn radius toward infinity.
        /// </summary>
        private const float MinBankDeg = 15f;
        /// <summary>
        /// Below this many track miles both descent checks return zero, which also makes the
        /// vertical test invalid for that tick.
        /// </summary>
        private const float MinRemainingNmForUtilisation = 1f;
        /// <summary>RNAV terminal containment floor (1 nm).</summary>
        private const float RnavTerminalContainmentMeters = 1852f;
        /// <summary>
        /// Angle whose sine turns the distance flown during the pilot's reaction into sideways
        /// drift.
        /// </summary>
        private const float DriftAngleDeg = 5f;
        /// <summary>Vertical warning fires at 85 % of the descent-rate utilisation.</summary>
        private const float ComfortUtilisation = 0.85f;
        /// <summary>Utilisation above this needs more track: a vertical replan.</summary>
        private const float TierTwoUtilisation = 1f;
        /// <summary>
        /// Vertical exit threshold, set below the 0.85 entry so a utilisation hovering near 0.85
        /// does not flip the state every tick.
        /// </summary>
        private const float VerticalReEntryUtilisation = 0.75f;

        public static bool Authoritative = true;

        /// <summary>
        /// One entry per aircraft, keyed by Unity instance ID and created on the first
        /// EvaluateShadow call; every query before that returns false.
        /// </summary>
        private static readonly Dictionary<int, ShadowState> states = new Dictionary<int, ShadowState>();

        /// <summary>
        /// Per-aircraft memory between evaluations; the outside flags give hysteresis and the
        /// pending fields are one-shot requests cleared by the Consume methods.
        /// </summary>
        private class ShadowState
        {
            /// <summary>
            /// True from a lateral breach until cross-track falls below half the half-width.
            /// </summary>
            public bool outsideLateral;
            public bool outsideVertical;
            public bool verticalTierTwo;
            public bool adjustPending;
            /// <summary>
            /// Largest cross-track seen during the current lateral breach, used as the base for the
            /// diverging re-adjust test; zero while inside.
            /// </summary>
            public float worstCrossSinceBreach;
            public bool nodeReplanPending;
            /// <summary>
            /// Set on an outer-shell breach and cleared on re-entry below half the outer distance.
            /// </summary>
            public bool outsideOuter;
            public bool outerReplanPending;
            public float halfWidthMeters;
            public float utilisation;
            public float verticalMarginFeet;
            public float crossTrackMeters;
            public bool verticalValid;
            public bool onFinalLeg;
            public bool fieldInSightStandDownLogged;
            /// <summary>
            /// Waypoint index seen on the previous evaluation; -1 means none yet, so the first
            /// evaluation after creation or ResetAfterReplan only records it.
            /// </summary>
            public int lastSegmentIndex = -1;
        }

        /// <summary>
        /// Lateral half-width of the tube: the turn-arc overshoot at the coming
        /// leg turn (floored at the RNAV containment) plus the lateral drift
        /// flown during the pilot's reaction time.
        /// </summary>
        public static float ComputeLateralHalfWidthMeters(Aircraft aircraft) {
            // Uses ground speed floored at 60 kt, converted to m/s; for example 240 kt gives about
            // 123.5 m/s.
            var currentTas = Mathf.Max(60f, aircraft.AircraftData.GroundSpeedKnots) * MetersPerSecondPerKnot;
            // Performance bank, 22 degrees by default, is floored at 15 degrees before conversion
            // to radians.
            var bankRad = Mathf.Max(MinBankDeg, ReturnPerformanceBankDeg(aircraft)) * Mathf.Deg2Rad;

            // Level-turn radius r = v²/(g·tan bank); at 123.5 m/s and 22 degrees, 15244 / 3.962
            // gives about 3848 m.
            var curveRadiusMeters = currentTas * currentTas / (Gravity * Mathf.Tan(bankRad));
            // Half of the leg turn, capped below a full reversal.
            var turnRad = Mathf.Clamp(ReturnLegTurnDeg(aircraft), 0f, 170f) * 0.5f * Mathf.Deg2Rad;
            // External distance of the turn arc, r·(sec(half turn) − 1), which is how far the arc
            // lies from the corner; a 90 degree turn at r = 3848 m gives 3848 × 0.414 ≈ 1594 m.
            var arcRadiusMeters = curveRadiusMeters * (1f / Mathf.Cos(turnRad) - 1f);

            // Reaction allowance: drift flown at a small angle while the pilot reacts.
            var reactionTracker = aircraft.VectorInstructionData?.reactionTimeTracker;
            // Without a reaction tracker a 12 second delay is assumed.
            var reactionSeconds = reactionTracker != null ? reactionTracker.TotalDelaySeconds : 12f;
            // With 12 s at 123.5 m/s, 1482 m flown at sin 5° ≈ 0.087 gives about 129 m of drift.
            var reactionDriftMeters = currentTas * reactionSeconds * Mathf.Sin(DriftAngleDeg * Mathf.Deg2Rad);

            // The 1852 m floor beats the 1594 m arc in the example, so the half-width is 1852 +
            // 129 ≈ 1981 m; a zero turn angle always leaves the floor.
            return Mathf.Max(RnavTerminalContainmentMeters, arcRadiusMeters) + reactionDriftMeters;
        }

        /// <summary>
        /// The outer (recovery) shell: the lateral half-width plus a full turn
        /// diameter at the current speed and bank.
        /// </summary>
        public static float ComputeOuterBoundaryMeters(Aircraft aircraft) {
            // Same speed and bank as ComputeLateralHalfWidthMeters, recomputed here.
            var currentTas = Mathf.Max(60f, aircraft.AircraftData.GroundSpeedKnots) * MetersPerSecondPerKnot;
            var bankDeg = Mathf.Max(MinBankDeg, ReturnPerformanceBankDeg(aircraft));
            var curveRadiusMeters = currentTas * currentTas / (Gravity * Mathf.Tan(bankDeg * Mathf.Deg2Rad));
            // Adds a full turn diameter; the example gives 1981 + 2 × 3848 ≈ 9677 m.
            return ComputeLateralHalfWidthMeters(aircraft) + 2f * curveRadiusMeters;
        }

        public static bool IsOutsideOuterBoundary(Aircraft aircraft) {
            // False for an aircraft that has never been evaluated.
            return states.TryGetValue(aircraft.GetInstanceID(), out var state) && state.outsideOuter;
        }

        /// <summary>
        /// Returns true at most once per queued outer-shell replan and clears the flag, so the
        /// caller acts on each breach once.
        /// </summary>
        public static bool ConsumeOuterBoundaryReplan(Aircraft aircraft)
        {
            if (!states.TryGetValue(aircraft.GetInstanceID(), out var state)) {
                return false;
            }
            if (!state.outerReplanPending) {
                return false;
            }
            state.outerReplanPending = false;
            return true;
        }

        /// <summary>
        /// Largest horizontal turn angle at the current and the next waypoint.
        /// </summary>
        private static float ReturnLegTurnDeg(Aircraft aircraft) {
            var path = aircraft.WaypointPath;
            var waypoints = path.Waypoints;
            var index = path.WaypointIndex;
            // With fewer than three waypoints or no next waypoint the turn is zero, so the
            // half-width falls back to the containment floor.
            if (waypoints == null || waypoints.Count < 3 || index < 0 || index + 1 >= waypoints.Count) {
                return 0f;
            }
            var turnDeg = 0f;
            // Turn at the current waypoint, between the leg flown in and the leg to the next
            // waypoint; skipped at index zero or when any of the three positions is missing.
            if (index - 1 >= 0
                && waypoints[index - 1].worldPos != null
                && waypoints[index].worldPos != null
                && waypoints[index + 1].worldPos != null) {
                var inbound = (waypoints[index].worldPos.Position - waypoints[index - 1].worldPos.Position).ReturnWith(null, 0f, null);
                var outbound = (waypoints[index + 1].worldPos.Position - waypoints[index].worldPos.Position).ReturnWith(null, 0f, null);
                // Vector3.Angle gives 0 to 180 degrees, so left and right turns count the same.
                turnDeg = Mathf.Max(turnDeg, Vector3.Angle(inbound, outbound));
            }
            // Turn at the next waypoint, checked only when a waypoint after it exists; the larger
            // of the two turns wins.
            if (index + 2 < waypoints.Count
                && waypoints[index].worldPos != null
                && waypoints[index + 1].worldPos != null
                && waypoints[index + 2].worldPos != null) {
                var inbound = (waypoints[index + 1].worldPos.Position - waypoints[index].worldPos.Position).ReturnWith(null, 0f, null);
                var outbound = (waypoints[index + 2].worldPos.Position - waypoints[index + 1].worldPos.Position).ReturnWith(null, 0f, null);
                turnDeg = Mathf.Max(turnDeg, Vector3.Angle(inbound, outbound));
            }
            return turnDeg;
        }

        /// <summary>
        /// Required descent gradient to the path's last planned altitude divided
        /// by the gradient the aircraft's performance descent rate can deliver.
        /// Zero when there is nothing to assess.
        /// </summary>
        public static float ComputeDescentUtilisation(Aircraft aircraft, WaypointPath path) {
            var waypoints = path.Waypoints;
            if (waypoints.Count == 0) {
                return 0f;
            }
            var last = waypoints[waypoints.Count - 1];
            // Zero when the last waypoint has no positive planned altitude or no position, which
            // EvaluateShadow reads as no vertical check.
            if (last.plannedAlt <= 0 || last.worldPos == null) {
                return 0f;
            }
            var remainingNm = path.ReturnTrackMilesRemaining(aircraft.transform.position, true);
            if (remainingNm < MinRemainingNmForUtilisation) {
                return 0f;
            }
            var excessFeet = aircraft.AircraftData.Altitude - last.plannedAlt;
            // Already at or below the target altitude, so no descent is needed.
            if (excessFeet <= 0f) {
                return 0f;
            }
            var requiredFeetPerNm = excessFeet / remainingNm;
            var groundSpeedKnots = Mathf.Max(60f, aircraft.AircraftData.GroundSpeedKnots);
            // Descent rate in m/s becomes ft/min (× 3.28084 × 60), and dividing by ground speed in
            // nm/min gives ft per nm; 9 m/s at 240 kt is 1771.7 / 4 ≈ 443 ft/nm.
            var availableFeetPerNm = Mathf.Abs(ReturnPerformanceDescentMs(aircraft)) * FeetPerMeter * 60f / (groundSpeedKnots / 60f);
            // A near-zero capability returns zero instead of producing a huge ratio.
            if (availableFeetPerNm <= 1f) {
                return 0f;
            }
            // Example: 9000 ft to lose over 20 nm needs 450 ft/nm, and 450 / 443 ≈ 1.02 is above
            // 1, so the vertical check escalates to tier two.
            return requiredFeetPerNm / availableFeetPerNm;
        }

        /// <summary>
        /// Feet of altitude still available at the comfort utilisation before
        /// the descent to the last planned altitude becomes tight.
        /// </summary>
        public static float ComputeVerticalMarginFeet(Aircraft aircraft, WaypointPath path) {
            // Shares the early exits of ComputeDescentUtilisation except the excess-altitude
            // check, so the margin can be positive when the aircraft is already below target.
            var waypoints = path.Waypoints;
            if (waypoints.Count == 0) {
                return 0f;
            }
            var last = waypoints[waypoints.Count - 1];
            if (last.plannedAlt <= 0 || last.worldPos == null) {
                return 0f;
            }
            var remainingNm = path.ReturnTrackMilesRemaining(aircraft.transform.position, true);
            if (remainingNm < MinRemainingNmForUtilisation) {
                return 0f;
            }
            var groundSpeedKnots = Mathf.Max(60f, aircraft.AircraftData.GroundSpeedKnots);
            var availableFeetPerNm = Mathf.Abs(ReturnPerformanceDescentMs(aircraft)) * FeetPerMeter * 60f / (groundSpeedKnots / 60f);
            // Highest altitude from which the descent fits at 85% of capability, minus the current
            // altitude; a 3000 ft target, 20 nm and 443 ft/nm give 3000 + 7531 = 10531 ft, so an
            // aircraft at 12000 ft has a margin of about −1469 ft.
            return last.plannedAlt + ComfortUtilisation * availableFeetPerNm * remainingNm - aircraft.AircraftData.Altitude;
        }

        /// <summary>
        /// Bank limit from the descent performance band containing the current altitude; 22 degrees
        /// when there is no data or the band's limit is not positive.
        /// </summary>
        private static float ReturnPerformanceBankDeg(Aircraft aircraft) {
            var performance = aircraft.AircraftPerformanceData;
            if (performance.descent == null || performance.descent.Count == 0) {
                return 22f;
            }
            // Altitude is in feet and the band limits in metres.
            var altMeters = aircraft.AircraftData.Altitude * 0.3048f;
            // FindIndex returns -1 when no band matches, and clamping to 0 then uses the first
            // band.
            var band = Mathf.Max(0, performance.descent.FindIndex(entry => entry.lowerAlt <= altMeters && entry.upperAlt > altMeters));
            if (!(performance.descent[band].maxBank > 0f)) {
                return 22f;
            }
            return performance.descent[band].maxBank;
        }

        /// <summary>
        /// Vertical speed of the matching descent band, 9 m/s when there is no data or it is zero;
        /// callers take the absolute value, so its sign does not matter.
        /// </summary>
        private static float ReturnPerformanceDescentMs(Aircraft aircraft) {
            var performance = aircraft.AircraftPerformanceData;
            if (performance.descent == null || performance.descent.Count == 0) {
                return 9f;
            }
            var altMeters = aircraft.AircraftData.Altitude * 0.3048f;
            var band = Mathf.Max(0, performance.descent.FindIndex(entry => entry.lowerAlt <= altMeters && entry.upperAlt > altMeters));
            if (performance.descent[band].vertical == 0f) {
                return 9f;
            }
            return performance.descent[band].vertical;
        }

        /// <summary>
        /// Evaluates the tube for one aircraft, logs boundary crossings and
        /// queues adjust/replan requests.
        /// </summary>
        public static void EvaluateShadow(Aircraft aircraft, AircraftVectorInstructionData data, WaypointPath path) {
            // State is created on the first call for an aircraft and kept for later ticks.
            var id = aircraft.GetInstanceID();
            if (!states.TryGetValue(id, out var state)) {
                state = new ShadowState();
                states[id] = state;
            }
            // With the field in sight every flag and request is cleared and the method returns
            // before any boundary check or segment tracking; the stand-down is logged once per
            // stretch of field-in-sight ticks.
            if (aircraft.AircraftStateFlags.calledFieldInSight) {
                if (!state.fieldInSightStandDownLogged) {
                    state.fieldInSightStandDownLogged = true;
                    Log(aircraft, "STAND-DOWN=field in sight (pilot navigates visually; remaining nodes advisory)");
                }
                state.adjustPending = false;
                state.nodeReplanPending = false;
                state.outerReplanPending = false;
                state.outsideLateral = false;
                state.outsideVertical = false;
                state.verticalTierTwo = false;
                state.outsideOuter = false;
                state.worstCrossSinceBreach = 0f;
                return;
            }
            // Re-arms the stand-down log for the next time the field is called in sight.
            state.fieldInSightStandDownLogged = false;

            var halfWidth = ComputeLateralHalfWidthMeters(aircraft);
            var cross = data.actualCrossTrackDistanceMeters;
            var utilisation = ComputeDescentUtilisation(aircraft, path);
            var margin = ComputeVerticalMarginFeet(aircraft, path);
            // Utilisation is zero on every early exit, so zero skips the vertical checks and the
            // vertical state keeps its last value.
            var verticalValid = utilisation > 0f;
            var finalLeg = ReturnIsFinalLeg(path);
            state.onFinalLeg = finalLeg;
            // Recovery owns the aircraft in recovery vectoring mode or while the current waypoint
            // is a vector bring-around point; breaches are then logged but not queued.
            var recoveryOwned = aircraft.AircraftStateFlags.vectoringSession.Mode == VectoringMode.Recovery
                || (!path.CurrentWaypoint.Equals(Waypoint.invalidWaypoint) && path.CurrentWaypoint.isVectorBringAround);
            state.halfWidthMeters = halfWidth;
            state.utilisation = utilisation;
            state.verticalMarginFeet = margin;
            state.crossTrackMeters = cross;
            state.verticalValid = verticalValid;
            var lastWaypoint = path.LastWaypoint;

            // Lateral boundary with hysteresis.
            if (!state.outsideLateral && cross > halfWidth) {
                state.outsideLateral = true;
                state.worstCrossSinceBreach = cross;
                if (finalLeg || recoveryOwned) {
                    Log(aircraft, string.Format("breach=lateral|cross={0:F0}m|halfWidth={1:F0}m|STAND-DOWN=final leg/recovery (clearance owns the aircraft)|liveTrigger={2}", cross, halfWidth, data.lastTriggerReason));
                } else {
                    state.adjustPending = true;
                    Log(aircraft, string.Format("breach=lateral|cross={0:F0}m|halfWidth={1:F0}m|action=adjust(rejoin-ahead)|liveTrigger={2}", cross, halfWidth, data.lastTriggerReason));
                }
            } else if (state.outsideLateral && cross < halfWidth * ReEntryFraction) {
                state.outsideLateral = false;
                state.worstCrossSinceBreach = 0f;
                if (!finalLeg && !recoveryOwned) {
                    state.adjustPending = true;
                    Log(aircraft, string.Format("reentry=lateral|cross={0:F0}m|band={1:F0}m|action=resume-course (close the intercept onto the leg)", cross, halfWidth * ReEntryFraction));
                } else {
                    state.adjustPending = false;
                    Log(aircraft, string.Format("reentry=lateral|cross={0:F0}m|band={1:F0}m|action=silence (final leg/recovery)", cross, halfWidth * ReEntryFraction));
                }
            } else if (state.outsideLateral && !finalLeg && !recoveryOwned && cross > state.worstCrossSinceBreach + halfWidth * MonotonicWorseFraction) {
                state.worstCrossSinceBreach = cross;
                state.adjustPending = true;
                Log(aircraft, string.Format("diverging=lateral|cross={0:F0}m|worst={1:F0}m|halfWidth={2:F0}m|action=re-adjust", cross, state.worstCrossSinceBreach, halfWidth));
            } else if (state.outsideLateral && cross > state.worstCrossSinceBreach) {
                state.worstCrossSinceBreach = cross;
            }

            // Outer (recovery) shell: breaching it means the plan itself must change.
            var outer = ComputeOuterBoundaryMeters(aircraft);
            // The outer replan is queued once per breach and only when recovery does not own the
            // aircraft; the final leg does not suppress it.
            if (!state.outsideOuter && cross > outer) {
                state.outsideOuter = true;
                if (recoveryOwned) {
                    Log(aircraft, string.Format("OUTER-SHELL breach|cross={0:F0}m|outer={1:F0}m|STAND-DOWN=recovery owns the aircraft", cross, outer));
                } else {
                    state.outerReplanPending = true;
                    Log(aircraft, string.Format("OUTER-SHELL breach|cross={0:F0}m|outer={1:F0}m|action=UNCONDITIONAL REPLAN (plan is wrong — bypasses compliance/hold)", cross, outer));
                }
            } else if (state.outsideOuter && cross < outer * ReEntryFraction) {
                state.outsideOuter = false;
                Log(aircraft, string.Format("OUTER-SHELL reentry|cross={0:F0}m", cross));
            }

            // Vertical boundary with hysteresis.
            if (verticalValid) {
                // Enters above 0.85 utilisation, or escalates once to tier two while already
                // outside when it passes 1.0; tier one only logs, and only tier two queues a node
                // replan.
                if ((!state.outsideVertical && utilisation > ComfortUtilisation)
                    || (state.outsideVertical && !state.verticalTierTwo && utilisation > TierTwoUtilisation)) {
                    state.outsideVertical = true;
                    string action;
                    if (utilisation > TierTwoUtilisation) {
                        state.verticalTierTwo = true;
                        if (!finalLeg && !recoveryOwned) {
                            state.nodeReplanPending = true;
                            action = "tier2(VERTICAL-REPLAN — needs more track) ACTION=replan";
                        } else {
                            action = "tier2(VERTICAL-REPLAN) STAND-DOWN=final leg/recovery";
                        }
                    } else {
                        action = "tier1(re-instruct — slack gone)";
                    }
                    Log(aircraft, string.Format("breach=vertical|util={0:F2}|comfort={1:F2}|margin={2:F0}ft|action={3}|liveTrigger={4}", utilisation, ComfortUtilisation, margin, action, data.lastTriggerReason));
                } else if (state.outsideVertical && utilisation < VerticalReEntryUtilisation) {
                    state.outsideVertical = false;
                    state.verticalTierTwo = false;
                    Log(aircraft, string.Format("reentry=vertical|util={0:F2}|would=silence", utilisation));
                }
            }

            // Segment advance: replan from position when the turn is taken outside the tube.
            var segmentIndex = path.WaypointIndex;
            if (state.lastSegmentIndex >= 0 && segmentIndex != state.lastSegmentIndex) {
                // Named after the path's last waypoint when it is valid, otherwise the current
                // waypoint prefixed with an arrow, otherwise a question mark.
                var nodeName = !lastWaypoint.Equals(Waypoint.invalidWaypoint)
                    ? lastWaypoint.nameId
                    : path.CurrentWaypoint.Equals(Waypoint.invalidWaypoint) ? "?" : "->" + path.CurrentWaypoint.nameId;
                string action;
                if (!state.outsideLateral) {
                    action = "turn-call (SegmentAdvance)";
                } else if (finalLeg) {
                    action = "STAND-DOWN=final leg (no replan)";
                } else if (recoveryOwned) {
                    action = "STAND-DOWN=recovery owns the aircraft (no replan)";
                } else {
                    state.nodeReplanPending = true;
                    action = "REPLAN-from-position";
                }
                Log(aircraft, string.Format("node={0}|insideLat={1}|insideVert={2}|action={3}", nodeName, !state.outsideLateral, !state.outsideVertical, action));
            }
            // Stored after the check so the next tick compares against this one.
            state.lastSegmentIndex = segmentIndex;
        }

        /// <summary>
        /// Final when the next waypoint is the last in the list, for example index 3 of 5 gives 4
        /// &gt;= 4, or when both the current and the last waypoint are approach points.
        /// </summary>
        private static bool ReturnIsFinalLeg(WaypointPath path) {
            var current = path.CurrentWaypoint;
            if (current.Equals(Waypoint.invalidWaypoint)) {
                return false;
            }
            var waypoints = path.Waypoints;
            if (waypoints != null && waypoints.Count > 0 && path.WaypointIndex + 1 >= waypoints.Count - 1) {
                return true;
            }
            var last = path.LastWaypoint;
            if (last.Equals(Waypoint.invalidWaypoint)) {
                return false;
            }
            var currentIsApproach = current.isFinal || current.isRunway || current.isIF || current.isIAF;
            var lastIsApproach = last.isFinal || last.isRunway || last.isIF || last.isIAF;
            return currentIsApproach & lastIsApproach;
        }

        /// <summary>
        /// Read-and-clear: true once per queued adjust, then false until EvaluateShadow queues
        /// another.
        /// </summary>
        public static bool ConsumeAdjustRequest(Aircraft aircraft) {
            if (!states.TryGetValue(aircraft.GetInstanceID(), out var state)) {
                return false;
            }
            if (!state.adjustPending) {
                return false;
            }
            state.adjustPending = false;
            return true;
        }

        /// <summary>
        /// Same read-and-clear rule for node replans, which are queued by vertical tier two or by a
        /// segment advance outside the tube.
        /// </summary>
        public static bool ConsumeNodeReplanRequest(Aircraft aircraft)
        {
            if (!states.TryGetValue(aircraft.GetInstanceID(), out var state)) {
                return false;
            }
            if (!state.nodeReplanPending) {
                return false;
            }
            state.nodeReplanPending = false;
            return true;
        }

        /// <summary>
        /// Clears the lateral breach, pending adjust and node replan, and the segment memory after
        /// a new plan; outer-shell and vertical state are kept.
        /// </summary>
        public static void ResetAfterReplan(Aircraft aircraft) {
            if (!states.TryGetValue(aircraft.GetInstanceID(), out var state)) {
                return;
            }
            state.outsideLateral = false;
            state.adjustPending = false;
            state.worstCrossSinceBreach = 0f;
            state.nodeReplanPending = false;
            state.lastSegmentIndex = -1;
        }

        public static bool IsOutsideLateral(Aircraft aircraft) {
            return states.TryGetValue(aircraft.GetInstanceID(), out var state) && state.outsideLateral;
        }

        /// <summary>
        /// Logs what the tube would do at a moment where the legacy trigger fires.
        /// </summary>
        public static void NoteLegacyWouldFire(Aircraft aircraft, string legacyReason) {
            // Reads the stored state only and does not evaluate; the tube action shown here
            // ignores recovery ownership.
            var outside = IsOutsideLateral(aircraft);
            var finalLeg = states.TryGetValue(aircraft.GetInstanceID(), out var state) && state.onFinalLeg;
            EventLogger.Log("[TubeDiff] callsign=" + aircraft.FlightPlan.planCallsign
                + "|legacy=WOULD-FIRE(" + legacyReason + ")"
                + "|tube=" + (outside ? "outside" : "inside") + (finalLeg ? " finalLeg" : string.Empty)
                + "|tubeAction=" + (outside && !finalLeg ? "adjust" : "silence")
                + "|curr=" + (aircraft.WaypointPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint) ? "-" : aircraft.WaypointPath.CurrentWaypoint.nameId)
                + string.Format("|alt={0}", (int)aircraft.AircraftData.Altitude), false);
        }

        /// <summary>
        /// Common log line: callsign, the detail, the current waypoint or '-', then altitude and
        /// true heading truncated to integers.
        /// </summary>
        private static void Log(Aircraft aircraft, string detail) {
            EventLogger.Log("[Tube] callsign=" + aircraft.FlightPlan.planCallsign
                + "|" + detail
                + "|curr=" + (aircraft.WaypointPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint) ? "-" : aircraft.WaypointPath.CurrentWaypoint.nameId)
                + string.Format("|alt={0}|hdgT={1}", (int)aircraft.AircraftData.Altitude, (int)aircraft.AircraftData.HeadingTrue), false);
        }
    }
}
