using Pathing;
using System.Collections.Generic;
using UnityEngine;

namespace VectorInstructions
{
    /// <summary>
    /// Holds information about the aircrafts previous instructions so that the next ones won't duplicate them in quick succession
    /// </summary>
    public class AircraftVectorInstructionData
    {
        /// <summary>
        /// Used with the other last* fields so the next instruction can be compared against the
        /// previous one and not repeated too soon.
        /// </summary>
        public HashSet<int> skipIndcies = new HashSet<int>();
        public float lateralDistanceToSegment = 0;
        public float lastLateralDistanceToSegment = 0;
        public float percentAlongSegment = 0;
        public float lastPercentAlongSegment = 0;
        public float percentAlongSegmentActual = 0;
        /// <summary>
        /// -1 means no closest index has been recorded yet.
        /// </summary>
        public int closestIndex = -1;
        public Vector3 closestPointOnSegment = Vector3.zero;
        public float distanceToSegmentEndMeters = 0;
        public bool segmentOvershotLaterally = false;
        public AircraftVectorCalculator.PositionRelativeToLine relativeSideToSegment;
        public AircraftVectorCalculator.PositionRelativeToLine lastRelativeSideToSegment;
        public bool relativeSideToSegmentWasCenter = false;
        public Vector3 lastSegmentPos;
        public Vector3 currentSegmentPos;
        public float headingErrorCoefficent;
        public float lastHeadingErrorCoefficent = 0;
        public Vector3 instructionIssuePosition = Vector3.zero;
        public bool lastInstructionCorrective = false;
        public bool instructionUseOutgoingDir = false;

        /// <summary>
        /// Negative values are the starting state for these timers and markers, before any
        /// instruction or event is recorded.
        /// </summary>
        public float issueSuppressTimer = -1;
        /// <summary>
        /// Starts at -999 so the first log check sees a long time since the last one.
        /// </summary>
        public float lastWatchdogLogTime = -999;
        public float terrainTroubleStartTime = -1f;
        /// <summary>
        /// -1 means no required altitude has been recorded.
        /// </summary>
        public int terrainConflictRequiredAltFeet = -1;
        public float lastInstructionTime = -1;
        public bool segmentCompleted = false;
        public bool isCurrentNodeFinalApproach = false;
        /// <summary>
        /// Support for suppressing error-based recommendations (angle/direction) when overlapping or duplicate issues when they are issued in quick succession
        /// </summary>
        public float timerErrorSuppression = 0;
        public float pathErrorDampening = 0;
        public float actualCrossTrackDistanceMeters = 0;
        public VectorInstructionIssued lastIssuedInstruction;
        public float headingTrueAtLastInstruction;
        public ReactionTimeTracker reactionTimeTracker = new ReactionTimeTracker();
        public VectorTriggerDiagnostics triggerDiagnostics = new VectorTriggerDiagnostics();
        public bool reboundRebuildRequested;
        public bool isTerrainConflictActive;
        public float trackDeviationDegrees;
        public float trackDeviationThreshold;
        public float distanceToTargetMeters;
        public float windCorrectionAngleDeg;
        public Vector3 targetWaypointPosition;
        public string lastTriggerReason;
    }
    /// <summary>
    /// Holds information of the previous vector instructions
    /// </summary>
    public class VectorInstructionIssued
    {
        public WorldPosition issuePosition;
        public Vector3 issueDirection;
        public int heading;
        public string issueReason;
    }
}
