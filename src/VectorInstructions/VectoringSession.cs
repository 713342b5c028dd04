using UnityEngine;

namespace VectorInstructions
{
    /// <summary>
    /// ATC-theory vectoring brain: the single source of truth for "what kind of vectors
    /// are we giving this aircraft and why, and what should happen next?"
    /// </summary>
    public class VectoringSession
    {
        /// <summary>
        /// None means closed. Open, TransitionTo, Close and Reset all write this value.
        /// </summary>
        public VectoringMode Mode { get; private set; } = VectoringMode.None;

        /// <summary>
        /// The mode that was in effect before the most recent transition (or the current mode
        /// if nothing has changed since init). Used by NonComplianceHandler to know what to
        /// resume after HOLD/query clearance.
        /// </summary>
        public VectoringMode PreviousMode { get; private set; } = VectoringMode.None;

        /// <summary>
        /// Phase 5b: state of the most recent ATC "leave" call (e.g. "resume own navigation"):
        /// the aircraft's heading when it was spoken, the course it was told to leave on, the
        /// time, and optionally the fix it refers to. Kept so the divergence transfer rule can
        /// later tell whether the pilot actually turned off onto that course.
        /// </summary>
        public bool HasPendingLeaveCall { get; private set; }  = false;
        /// <summary>
        /// Sentinel -1 means no call is pending. RegressPendingLeaveCall and Reset restore it.
        /// </summary>
        public float PendingCallHeadingTrue { get; private set; } = -1f; // heading at time of call
        public float PendingLeaveCourseTrue { get; private set; } = -1f; // the "leave" course given
        public float PendingCallTime { get; private set; } = -1f;
        public WorldCoordinate PendingLeaveFixCoord { get; private set; }
        public bool HasPendingLeaveFixCoord { get; private set; } = false;
        /// <summary>
        /// Set once by LeaveFixIsBehind and cleared by each new leave call or regression. It keeps
        /// the first time the fix was found behind.
        /// </summary>
        public float LeaveFixPassedTime { get; private set; } = -1f;

        /// <summary>
        /// Phase 5: fix-passed leave rule. True once the stored leave fix lies behind the
        /// aircraft (bearing to it at least 90 degrees off the current heading); the time it
        /// was first found behind is recorded in LeaveFixPassedTime.
        /// </summary>
        public bool LeaveFixIsBehind(Aircraft aircraft)
        {
            if (!HasPendingLeaveFixCoord) return false;
            float bearingToFix = TransformUtilities.WorldCoordBearingBetween(aircraft.WorldPosition.worldCoord, PendingLeaveFixCoord);
            // Being at least 90 degrees off the heading means the fix lies abeam or behind. For
            // example, heading 360 with the fix bearing 180 gives 180 and counts as behind.
            bool behind = Mathf.Abs(Mathf.DeltaAngle(aircraft.AircraftData.HeadingTrue, bearingToFix)) >= 90f;
            // Only the first detection is recorded, so repeated polling does not move the
            // timestamp.
            if (behind && LeaveFixPassedTime < 0f)
                LeaveFixPassedTime = Time.time;
            return behind;
        }

        public bool IsOpen => Mode != VectoringMode.None;

        /// <summary>
        /// Phase 4 pilot-compliance query state. Triggered when the aircraft is observed not
        /// complying with an instruction for a sustained duration while in vector state, before
        /// any divergence counters would fire.
        /// </summary>
        public bool NonComplianceQueried { get; private set; }  = false;
        public float NonComplianceQueryTime { get; private set; } = -1f;
        public bool NonComplianceHold { get; private set; }  = false;

        /// <summary>
        /// Time at which non-compliance was first observed. -1 means none is being tracked
        /// (default state / reset by Open(), TransitionTo(), Close() and ClearNonCompliance()).
        /// </summary>
        public float NonComplianceSince { get; private set; } = -1f;

        public string EntryInstruction { get; private set; } = string.Empty;
        public float EntryTime { get; private set; } = -1f;

        public void MarkNonComplianceObserved()
        {
            // Keeps the earliest observation, so the duration is measured from when non-compliance
            // first began.
            if (NonComplianceSince < 0f)
                NonComplianceSince = Time.time;
        }

        public void MarkNonComplianceQueried(Aircraft aircraft)
        {
            NonComplianceQueried = true;
            NonComplianceQueryTime = Time.time;
            Log(aircraft, "nonCompliance=queried");
        }

        /// <summary>
        /// Non-compliance persisted past the query window: the aircraft is marked as held and
        /// routine vectors are suspended while this is set.
        /// </summary>
        public void SetNonComplianceHold(Aircraft aircraft)
        {
            NonComplianceHold = true;
            Log(aircraft, "nonCompliance=HOLD (routine vectors suspended)");
        }

        /// <summary>
        /// Clears both the query and hold states - used when the aircraft resumes compliance,
        /// or when an explicit controller action (new instruction, hand-off) overrides the
        /// non-compliance situation.
        /// </summary>
        public void ClearNonCompliance(Aircraft aircraft, string why)
        {
            // When nothing is set, this returns early, which avoids logging a clear that changes
            // nothing.
            if (!NonComplianceQueried && !NonComplianceHold && NonComplianceSince < 0f)
                return;

            NonComplianceQueried = false;
            NonComplianceQueryTime = -1f;
            NonComplianceHold = false;
            NonComplianceSince = -1f;
            Log(aircraft, "nonCompliance=cleared (" + why + ")");
        }

        private void ResetNonComplianceSilent()
        {
            NonComplianceQueried = false;
            NonComplianceQueryTime = -1f;
            NonComplianceHold = false;
            NonComplianceSince = -1f;
        }

        /// <summary>
        /// Compared against the heading at the call, so small drift below 15 degrees never counts
        /// as a turn-off.
        /// </summary>
        public const float DivergenceTurnDeg = 15.0f; // pilot turned this far off the heading held at the leave call

        /// <summary>
        /// Record that a "leave" call (e.g. "advise on course", "resume own navigation") was
        /// just spoken, capturing the current heading, the leave course, the time and an
        /// optional leave fix.
        /// </summary>
        public void RecordLeaveCall(Aircraft aircraft, float leaveCourseTrue, string instruction,
            WorldCoordinate leaveFixCoord = default, bool hasLeaveFixCoord = false)
        {
            HasPendingLeaveCall = true;
            PendingCallHeadingTrue = aircraft.AircraftData.HeadingTrue;
            PendingLeaveCourseTrue = leaveCourseTrue;
            PendingCallTime = Time.time;
            PendingLeaveFixCoord = leaveFixCoord;
            HasPendingLeaveFixCoord = hasLeaveFixCoord;
            // A new call restarts fix-passed timing, even if the previous fix had already been
            // passed.
            LeaveFixPassedTime = -1f;
            Log(aircraft, $"leaveCallSpoken|h0={(int)PendingCallHeadingTrue}|leaveCourse={(int)leaveCourseTrue}|instr={instruction}");
        }

        /// <summary>
        /// Clear a pending leave call (e.g. the pilot is genuinely off course again, or a
        /// new leave call replaces this one).
        /// </summary>
        public void RegressPendingLeaveCall(Aircraft aircraft, string reason)
        {
            if (!HasPendingLeaveCall) return;
            HasPendingLeaveCall = false;
            PendingCallHeadingTrue = -1f;
            PendingLeaveCourseTrue = -1f;
            // PendingCallTime and PendingLeaveFixCoord keep their old values. Only the flags gate
            // their use.
            HasPendingLeaveFixCoord = false;
            LeaveFixPassedTime = -1f;
            Log(aircraft, $"leaveCallRegressed|reason={reason}");
        }

        /// <summary>
        /// Divergence transfer rule: true once the pilot has actually turned off after a
        /// pending "leave" call, i.e. the observed heading has (a) moved at least
        /// DivergenceTurnDeg away from the heading held when the call was spoken and
        /// (b) is now closer to the leave course than that heading was.
        /// </summary>
        public bool DivergenceTransferSatisfied(Aircraft aircraft)
        {
            if (!HasPendingLeaveCall) return false;

            float h = aircraft.AircraftData.HeadingTrue;
            float diverged = Mathf.Abs(Mathf.DeltaAngle(h, PendingCallHeadingTrue));
            if (diverged < DivergenceTurnDeg) return false;

            float distToLeave  = Mathf.Abs(Mathf.DeltaAngle(h, PendingLeaveCourseTrue));
            // This is the baseline angle from the call heading to the leave course. The turn must
            // end strictly closer to the leave course. For example, with a call heading of 090 and
            // a leave course of 180, turning to 120 gives 60 < 90 and is satisfied, while turning
            // to 060 diverges 30 but gives 120 and is not satisfied.
            float distToCourse = Mathf.Abs(Mathf.DeltaAngle(PendingCallHeadingTrue, PendingLeaveCourseTrue));
            return distToLeave < distToCourse;
        }

        /// <summary>
        /// Opening over an already open mode is allowed, and it records the old mode as
        /// PreviousMode. Any pending leave call is dropped, but its stored values stay.
        /// </summary>
        public void Open(Aircraft aircraft, VectoringMode mode, string entryInstruction)
        {
            var from = Mode;
            PreviousMode = from;
            Mode = mode;
            EntryInstruction = entryInstruction;
            EntryTime = Time.time;
            HasPendingLeaveCall = false;
            ResetNonComplianceSilent();
            Log(aircraft, $"mode={from}->{Mode}|entry={entryInstruction}");
        }

        /// <summary>
        /// Unlike Open, this keeps a pending leave call, so the call can still transfer across a
        /// mode change. Non-compliance still resets.
        /// </summary>
        public void TransitionTo(Aircraft aircraft, VectoringMode mode, string instruction)
        {
            var from = Mode;
            PreviousMode = from;
            Mode = mode;
            EntryInstruction = instruction;
            EntryTime = Time.time;
            ResetNonComplianceSilent();
            Log(aircraft, $"mode={from}->{Mode}|transition={instruction}");
        }

        public void Close(Aircraft aircraft, string exitInstruction)
        {
            // Closing an already closed session does nothing, so PreviousMode is not overwritten
            // with None.
            if (Mode == VectoringMode.None) return;
            var from = Mode;
            PreviousMode = from;
            Mode = VectoringMode.None;
            HasPendingLeaveCall = false;
            ResetNonComplianceSilent();
            Log(aircraft, $"mode={from}->None|exit={exitInstruction}");
        }

        /// <summary>
        /// Clears everything, including PreviousMode and the leave data, without logging.
        /// </summary>
        public void Reset()
        {
            Mode = VectoringMode.None;
            PreviousMode = VectoringMode.None;
            EntryInstruction = string.Empty;
            EntryTime = -1f;
            HasPendingLeaveCall = false;
            PendingCallHeadingTrue = -1f;
            PendingLeaveCourseTrue = -1f;
            PendingCallTime = -1f;
            HasPendingLeaveFixCoord = false;
            LeaveFixPassedTime = -1f;
            ResetNonComplianceSilent();
        }

        private static void Log(Aircraft aircraft, string detail)
        {
            // Reads the flight plan, waypoint path and aircraft data, so aircraft must not be null
            // on any logging path.
            EventLogger.Log("[Vectoring] callsign=" + aircraft.FlightPlan.planCallsign + "|" + detail +
                "|curr=" + (aircraft.WaypointPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint) ? "-" : aircraft.WaypointPath.CurrentWaypoint.nameId) +
                $"|alt={(int)aircraft.AircraftData.Altitude}|hdgT={(int)aircraft.AircraftData.HeadingTrue}", true);
        }
    }
}
