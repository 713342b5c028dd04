/*
 * Tracks the heading, altitude, speed and distance-to-next call-outs due to one aircraft while it
 * flies a vector segment of its waypoint path. OnTick is the per-tick path: it checks the segment,
 * picks an anchor waypoint, lets AircraftVectorCalculator decide whether a heading is issued,
 * refreshes the altitude, speed and distance flags, and then compares the heading with the
 * previous instruction passed in. CalculateCustomVectorInstruction computes a heading directly
 * from a given waypoint pair, using a final-course intercept track when no origin waypoint is
 * given. A localizer intercept is latched once in gaveInterceptLocalizer and handed out once
 * through ReturnAndConsumeLocalizerInstruction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VectorInstructions
{
    public class VectorInstruction
    {
        public bool HasVectorInstruction { get; private set; } = false;
        public bool HasAltInstruction { get; private set; } = false;
        public bool HasSpeedInstruction { get; private set; } = false;
        public bool HasAnyInstruction => HasVectorInstruction || HasAltInstruction || HasSpeedInstruction;

        public bool SpeakDistanceToNextVector { get; private set; } = false;
        public int DistToNextVectorMiles { get; private set; } = 0;

        public PositionUtilities.LeftRight VectorLR { get; private set; }
        /// <summary>
        /// Magnetic heading rounded to five degrees; -1 means no heading has been computed, and
        /// ResetInstruction puts it back to -1.
        /// </summary>
        public int VectorHeading { get; private set; } = -1;

        /// <summary>
        /// Pads to three digits, so a heading of 90 reads "090".
        /// </summary>
        public string VectorHeadingFormatted => VectorHeading.ToString("000");
        public string LastIssueReason { get; private set; } = string.Empty;

        public bool GaveInterceptLocalizer => gaveInterceptLocalizer;

        public AircraftVectorCalculator VectorCalculator => vectorCalculator;

        Aircraft aircraft;
        AircraftVectorCalculatorParemeters vectorParemeters;
        AircraftVectorCalculator vectorCalculator;
        /// <summary>
        /// One-shot flag set when a localizer intercept is latched and cleared by
        /// ReturnAndConsumeLocalizerInstruction or ClearPendingInstructions.
        /// </summary>
        bool hasLocalizerInterceptInstruction = false;
        /// <summary>
        /// Stays true until ResetGaveLocalizerVector, so the intercept is latched only once per
        /// approach.
        /// </summary>
        bool gaveInterceptLocalizer = false;
        /// <summary>
        /// Instance id of the anchor waypoint whose distance was last spoken, so each anchor's
        /// distance is announced once.
        /// </summary>
        Guid spokeDistanceToNextVectorId = Guid.Empty;

        //On localizer "radar vector" now refers to a route from the plotted path. The player must request these
        //So don't mix up a localizer capture instruction with a radar vector instruction which are distinctly different (though similar)
        public VectorInstruction(Aircraft aircraft, AircraftVectorCalculatorParemeters vectorParemeters, CommonData commonData)
        {
            this.aircraft = aircraft;
            this.vectorParemeters = vectorParemeters;

            // Each instruction owns its calculator, built with this aircraft's wind estimator.
            this.vectorCalculator = new AircraftVectorCalculator(commonData.PlayerData, commonData.TargetHeadingParameters, aircraft.WindEstimator);
        }

        static bool WpIsVector(Waypoint wp)
        {
            // && binds tighter than ||: a valid waypoint is a vector if it is neither in the
            // flight plan nor a bridge, or if it is flagged as a vector between legs.
            return !wp.Equals(Waypoint.invalidWaypoint)
                && (!wp.isInFlightPlan && !wp.isBridge || wp.isVectorBetweenLegs);
        }

        public bool LastWpIsVector =>
            WpIsVector(aircraft.WaypointPath.LastWaypoint);

        public bool CurrentWpIsVector =>
            WpIsVector(aircraft.WaypointPath.CurrentWaypoint);

        public bool NextWpIsVector =>
            WpIsVector(aircraft.WaypointPath.NextWaypoint);

        public bool IsInVectorSegment
        {
            get
            {
                // A segment needs the current waypoint to be a vector; when the previous waypoint
                // is a bridge the segment is not counted.
                if (!CurrentWpIsVector) { return false; }

                // Fixes edge-case bug where Path had not yet started, so current waypoint was vector BUT last waypoint
                // should be considered as not exist. This would previously cause Vector instruction to be considered 
                // valid when it was not
                Waypoint last = aircraft.WaypointPath.LastWaypoint;
                if (!last.Equals(Waypoint.invalidWaypoint) && last.isBridge) { return false; }

                Waypoint current = aircraft.WaypointPath.CurrentWaypoint;
                // A between-legs vector counts only once the preceding waypoint is itself a
                // vector; other vector waypoints count at once.
                return current.Equals(Waypoint.invalidWaypoint)
                    || !current.isVectorBetweenLegs
                    || LastWpIsVector;
            }
        }

        public void ResetGaveLocalizerVector()
        {
            gaveInterceptLocalizer = false;
        }

        // Restores spoken heading when loading a saved instruction (bypasses OnTick change detection)
        public void RestoreSpokenHeading(int heading)
        {
            // Sets only the heading, so OnTick's comparison against the previous instruction sees
            // the restored value.
            VectorHeading = heading;
        }
        /*
         * Called externally by aircraft with a provided set of waypoints to execute
         */
        public void CalculateCustomVectorInstruction(Waypoint vectorWp, Waypoint fromWp)
        {
            // Set before the try, so it stays true even if a guard below returns early or an
            // exception is caught.
            HasVectorInstruction = true;
            // With no origin waypoint, the origin is the aircraft position projected ahead by
            // ProjectAircraftPositionBySpeed.
            Vector3 fromWorldPos = fromWp.Equals(Waypoint.invalidWaypoint) ? PositionUtilities.ProjectAircraftPositionBySpeed(aircraft, 15) : fromWp.worldPos.Position;

            try
            {
                if (aircraft.WaypointPath == null) return;

                Waypoint currentWp = aircraft.WaypointPath.CurrentWaypoint;
                if (currentWp.Equals(Waypoint.invalidWaypoint)) return;
                // Same localizer latch as QueryHeadingInstruction: the first time the current
                // waypoint is localizer-aligned, a player's vectoring session is closed.
                if (currentWp.isAlignedToLocalizer && !gaveInterceptLocalizer)
                {
                    hasLocalizerInterceptInstruction = true;
                    gaveInterceptLocalizer = true;
                    HasVectorInstruction = true;

                    if (aircraft.IsPlayer) aircraft.AircraftStateFlags.vectoringSession.Close(aircraft, "intercept localizer");
                }

                Vector3 aircraftWorldPos = fromWorldPos;
                Vector3 inboundDir = (vectorWp.worldPos.Position - aircraftWorldPos).normalized;

                bool useFinalCourse = false;
                // The final-course intercept applies only when no origin waypoint was given; a
                // zero direction falls back to the straight bearing below.
                if (fromWp.Equals(Waypoint.invalidWaypoint))
                {
                    Vector3 finalCourseDir = ReturnFinalCourseDirection(vectorWp);
                    if (finalCourseDir != Vector3.zero)
                    {
                        Vector3 aircraftPos = aircraft.transform.position.ReturnWith(y: 0f);
                        float distToFix = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, vectorWp.worldPos.worldCoord);
                        float headingTrue = VectoringUtilities.ReturnFinalInterceptTrack(
                            vectorWp.worldPos.Position.ReturnWith(y: 0f), finalCourseDir,
                            aircraftPos, distToFix,
                            out float bankAngle);
                        // The true intercept track becomes a magnetic heading rounded to five, and
                        // inboundDir is replaced so the left/right turn matches the intercept
                        // track, not the direct bearing.
                        this.VectorHeading = Mathf.RoundToInt(PositionUtilities.AdjustHeadingWithDeclination(headingTrue, aircraft.ReturnMagneticDeclination())).RoundToNearestFive();
                        inboundDir = PositionUtilities.ReturnVectorFromHeading(headingTrue);
                        useFinalCourse = true;
                    }
                }

                if (!useFinalCourse)
                {
                    this.VectorHeading = Mathf.RoundToInt(PositionUtilities.ReturnHeadingFromVector(inboundDir, aircraft.ReturnMagneticDeclination())).RoundToNearestFive();
                }
                // A heading that rounds to 0 is stored as 360 so it is read as north.
                if (this.VectorHeading == 0) this.VectorHeading = 360;

                float trueHeading = aircraft.AircraftData.HeadingTrue;
                // Compares the aircraft's true heading with the true inbound direction to choose
                // the turn side.
                this.VectorLR = PositionUtilities.ReturnLeftRightFromBearing(trueHeading, inboundDir);
            }
            catch (Exception e)
            {
                // Errors are logged, not rethrown; fields already set before the failure keep
                // their values.
                EventLogger.LogError("CalculateVectorInstruction: for " + aircraft.FlightPlan.planCallsign + " " + e.Message + " ");
            }
        }

        Vector3 ReturnFinalCourseDirection(Waypoint anchorWp)
        {
            // Only final, IF or localizer-aligned anchors have a final course.
            if (anchorWp.Equals(Waypoint.invalidWaypoint)) return Vector3.zero;
            if (!anchorWp.isFinal && !anchorWp.isIF && !anchorWp.isAlignedToLocalizer) return Vector3.zero;

            WaypointPath path = aircraft.WaypointPath;
            if (path == null || path.Waypoints == null) return Vector3.zero;

            List<Waypoint> waypoints = path.Waypoints;
            // Finds the anchor by instanceId; an anchor that is last in the list, absent, or
            // followed by an invalid waypoint yields zero.
            for (int i = 0; i < waypoints.Count - 1; i++)
            {
                if (waypoints[i].instanceId != anchorWp.instanceId) continue;
                Waypoint next = waypoints[i + 1];
                if (next.Equals(Waypoint.invalidWaypoint)) return Vector3.zero;
                Vector3 dir = (next.worldPos.Position.ReturnWith(y: 0f) - anchorWp.worldPos.Position.ReturnWith(y: 0f));
                // Horizontal direction from the anchor to the next waypoint; points closer than
                // about 0.03 units (squared length 0.001) give zero.
                return dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.zero;
            }
            return Vector3.zero;
        }

        public void ResetInstruction()
        {
            HasVectorInstruction = false;
            HasAltInstruction = false;
            HasSpeedInstruction = false;
            VectorHeading = -1;
            LastIssueReason = string.Empty;
            // The localizer latch and one-shot flag are not cleared here.
            aircraft.ResetVectorInstructionData();
        }

        public void ClearPendingInstructions()
        {
            // Leaves the speed flag and the heading untouched.
            HasVectorInstruction = false;
            HasAltInstruction = false;
            hasLocalizerInterceptInstruction = false;
        }

        public bool ReturnAndConsumeLocalizerInstruction()
        {
            // Read-and-clear, so a single caller receives each localizer intercept once.
            bool result = hasLocalizerInterceptInstruction;
            hasLocalizerInterceptInstruction = false;
            return result;
        }

        public void OnTick(VectorInstruction lastInstruction)
        {
            // Leaving a vector segment clears every flag and the heading.
            if (!IsInVectorSegment) { ResetInstruction(); return; }

            //vector radar to a fix if gave intercept instruction
            Waypoint vectorWp = aircraft.WaypointPath.CurrentWaypoint;
            bool currentIsBridgeVector = !vectorWp.Equals(Waypoint.invalidWaypoint) && vectorWp.isVectorBetweenLegs;
            // After the intercept is latched, a between-legs vector gets no heading, only altitude
            // and speed checks.
            if (gaveInterceptLocalizer && currentIsBridgeVector)
            {
                HasVectorInstruction = false;
                QueryAltInstruction();
                QuerySpeedInstruction();
                return;
            }

            Waypoint anchorWp = ReturnVectorWp();
            // Invalid when the path has not started and its next waypoint is invalid.
            if (anchorWp.Equals(Waypoint.invalidWaypoint)) { ResetInstruction(); return; }

            AircraftVectorInstructionData vectorData = aircraft.VectorInstructionData;

            // Seed lastInstructionTime from the leaving-STAR moment so the reaction time
            // counts from then rather than from the first issued vector.
            if (vectorData.lastInstructionTime < 0f)
            {
                AircraftStateFlags flags = aircraft.AircraftStateFlags;
                if (flags.hasSpokenLeavingStar && flags.leavingStarInstructionTime >= 0f)
                {
                    vectorData.lastInstructionTime = flags.leavingStarInstructionTime;
                    // Cleared so the leaving-STAR time seeds the instruction time only once.
                    flags.leavingStarInstructionTime = -1f;
                }
            }

            // The heading query runs first because it may latch the localizer intercept that the
            // gate below reads.
            bool headingChanged = QueryHeadingInstruction(anchorWp);
            QueryAltInstruction();
            QuerySpeedInstruction();
            QuerySpeakDistanceToNext();

            // Only keep HasVectorInstruction = true if the computed heading actually differs from
            // the last vector instruction, so the same heading is not spoken again.
            // Mandatory instructions (localizer intercept) bypass the gate since they must always speak.
            if (headingChanged && !hasLocalizerInterceptInstruction && VectorHeading == lastInstruction.VectorHeading)
                headingChanged = false;

            // Overwrites the true set inside QueryHeadingInstruction; e.g. previous 270 and new
            // 270 gives false, new 275 gives true.
            HasVectorInstruction = headingChanged;
        }

        public void CopyInstruction(VectorInstruction copy)
        {
            // Copies only the heading, not the flags.
            this.VectorHeading = copy.VectorHeading;
        }

        public void RecalculateInstruction()
        {
            Waypoint anchorWp = ReturnVectorWp();
            // If the calculator issues nothing, the previous heading is kept but the flag is still
            // set.
            QueryHeadingInstruction(anchorWp);
            HasVectorInstruction = true;
        }

        public void QueryAltInstruction()
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;

            //Controller doesn't have to issue alt instruction to 1000ft - floor cap only applies to path data
            if (flags.assignedAltitude != -1 && flags.assignedAltitude < 1000)
            {
                // Writes the raised floor back into the shared flags; -1 means no assigned
                // altitude.
                flags.assignedAltitude = 1000;
            }
            // Don't re-issue if current altitude is within ±500ft of assigned (handles vertical path deviations)
            bool withinAltitude = AltitudeUtilities.ReturnWithinAltitude((int)aircraft.AircraftData.Altitude, flags.assignedAltitude, 500);

            // Don't issue a climb if pilot has been cleared down to an intermediate altitude
            // or is cleared for an approach (initial approach altitude may be below current and would trigger false climb)
            bool wantsToClimb = (int)aircraft.AircraftData.Altitude < flags.assignedAltitude;
            bool isDescentCleared = flags.hasDescentInstruction || flags.hasApproachInstruction;
            // Blocks only climbs while descent or approach is cleared, e.g. at 5000 ft assigned
            // 6000 with an approach clearance gives no instruction.
            bool climbAllowed = !wantsToClimb || !isDescentCleared;

            HasAltInstruction = flags.HasAssignedAlt && !flags.LastSpokenAltSame && !withinAltitude && climbAllowed;
        }

        public void QuerySpeedInstruction()
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;

            // Also fires when a speed restriction was entered but no speed is assigned (-1).
            HasSpeedInstruction = (flags.HasAssignedSpeed && !flags.LastSpokenSpeedSame) 
                                    || (flags.hasEnteredSpeedRestriction && flags.assignedSpeed == -1);
        }

        bool QueryHeadingInstruction(
            Waypoint vectorWp)
        {
            VectorInstructionIssued issued = vectorCalculator.QueryIssueInstruction(aircraft, vectorParemeters);

            // Null means the calculator issues nothing this tick; heading and turn side keep their
            // last values.
            if (issued == null) return false;

            LastIssueReason = issued.issueReason;

            Waypoint currentWp = aircraft.WaypointPath.CurrentWaypoint;
            if (currentWp.Equals(Waypoint.invalidWaypoint)) return false;
            if (currentWp.isAlignedToLocalizer && !gaveInterceptLocalizer)
            {
                hasLocalizerInterceptInstruction = true;
                gaveInterceptLocalizer = true;
                HasVectorInstruction = true;

                if (aircraft.IsPlayer) aircraft.AircraftStateFlags.vectoringSession.Close(aircraft, "intercept localizer");
            }

            // Unlike the custom path, a heading rounding to 0 is not changed to 360 here.
            VectorHeading = Mathf.RoundToInt(
                    PositionUtilities.ReturnHeadingFromVector(
                        issued.issueDirection, aircraft.ReturnMagneticDeclination()))
                .RoundToNearestFive();

            float trueHeading = aircraft.AircraftData.HeadingTrue;
            VectorLR = PositionUtilities.ReturnLeftRightFromBearing(trueHeading, issued.issueDirection);

            return true;
        }

        void QuerySpeakDistanceToNext()
        {
            // Cleared on every call, so the flag is true for at most one tick per anchor.
            DistToNextVectorMiles = 0;
            SpeakDistanceToNextVector = false;

            if (!LastWpIsVector && !CurrentWpIsVector) { return; }

            if (aircraft.WaypointPath.LastWaypoint.Equals(Waypoint.invalidWaypoint)) { return; }

            WorldCoordinate aircraftPos = aircraft.WorldPosition.worldCoord;
            Waypoint anchorWp = aircraft.WaypointPath.LastWaypoint;
            Waypoint targetWp = aircraft.WaypointPath.CurrentWaypoint;

            if (targetWp.isAlignedToLocalizer) { return; }
            if (anchorWp.instanceId == spokeDistanceToNextVectorId) { return; }

            WorldCoordinate targetPos = targetWp.worldPos.worldCoord;
            bool isFinal = anchorWp.isFinal || targetWp.isFinal;

            // Distance runs from the aircraft to the current waypoint, not from the anchor.
            DistToNextVectorMiles = Mathf.RoundToInt(TransformUtilities.WorldCoordDistanceMilesFloat(aircraftPos, targetPos));

            // Rounded first: 14.6 miles becomes 15 and is spoken, 14.4 becomes 14 and is not;
            // final legs are never announced.
            SpeakDistanceToNextVector = !isFinal && DistToNextVectorMiles >= 15;

            if (SpeakDistanceToNextVector)
            {
                spokeDistanceToNextVectorId = anchorWp.instanceId;
            }
        }

        /// <summary>
        /// Priority: next waypoint for a vector path that has not started and has more than one
        /// waypoint, then the current vector, then the last vector.
        /// </summary>
        Waypoint ReturnVectorWp()
        {
            // If the path was just refreshed but has not started yet, use the next waypoint as the anchor.
            if (CurrentWpIsVector && !aircraft.WaypointPath.PathHasStarted && aircraft.WaypointPath.Waypoints.Count > 1)
                return aircraft.WaypointPath.NextWaypoint;

            if (CurrentWpIsVector)
                return aircraft.WaypointPath.CurrentWaypoint;

            if (LastWpIsVector)
                return aircraft.WaypointPath.LastWaypoint;

            return Waypoint.invalidWaypoint;
        }
    }
}
