/*
 * Each call walks the controller's IFR-controlled aircraft, player aircraft first, and returns the
 * first radio script the vectoring logic decides to send, with the aircraft it concerns, or
 * (false, null, null) when nothing is due. For player aircraft it first runs two watchdogs: one
 * for an open vectoring session that drifts from its last instruction, and one for a pending leave
 * call after leaving the STAR. Each asks the pilot to say heading, then places the session in a
 * hold or moves the aircraft onto a generated route. It then chooses between a leaving-fix call, a
 * cleared-direct call, or ticking the current vector instruction and scripting the vector. All
 * state lives in the aircraft's state flags, path and vectoring session, which are changed before
 * the script is returned; the class itself keeps only a reusable ordering list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Tower/Aircraft Vectoring Handler")]
    public class AircraftVectoringHandler : AITaskBase
    {
        /// <summary>
        /// Cleared and refilled at the start of each OnEvaluate, so one list is reused across calls
        /// and its contents are valid only within a single evaluation.
        /// </summary>
        private readonly List<Aircraft> playerPrioBuffer = new List<Aircraft>();

        /// <summary>
        /// Used for three timers: how long a player may be off the last instruction before the
        /// say-heading query, how long after a query before a hold or a route transfer, and how
        /// long after passing the leave fix before the leave-call query.
        /// </summary>
        private const float NonComplianceWindowSeconds = 30f;

        /// <summary>
        /// At most one script is produced per call: the loop returns on the first aircraft that
        /// needs a transmission and otherwise moves on to the next.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            var aircraftToHandle = atcAI.IFR_ControlledAircraft;

            // Two passes build the priority order: player aircraft first, then all others, each
            // group in the controller's order. Example: [A, P, B] with P the player becomes [P, A,
            // B].
            playerPrioBuffer.Clear();

            for(int i = 0; i < aircraftToHandle.Count; i++)
            {
                if(aircraftToHandle[i].IsPlayer)
                    playerPrioBuffer.Add(aircraftToHandle[i]);
            }

            for(int i = 0; i < aircraftToHandle.Count; i++)
            {
                if(!aircraftToHandle[i].IsPlayer)
                    playerPrioBuffer.Add(aircraftToHandle[i]);
            }

            var prioritizedList = playerPrioBuffer;
            for(int i = 0; i < prioritizedList.Count; i++)
            {
                var toHandle = prioritizedList[i];
                // Aircraft the controller cannot handle now and those flagged live-follow are
                // passed over.
                if (!atcAI.ReturnAircraftCanBeHandled(toHandle) || toHandle.AircraftStateFlags.isLiveFollow) continue;

                var nextWaypoint = toHandle.WaypointPath.CurrentWaypoint;
                var aircraftState = toHandle.AircraftStateFlags;
                // Metric altitude phrasing needs the build flag plus either the airport's own
                // setting or, when there is no airport, an area code beginning with "Z".
                bool useMetricAltitude = (atcAI.Airport?.usesMetricAltitude ?? atcAI.AreaCode.StartsWith("Z")) && atcAI.CommonData.VersionMaster.BuildVersion.EnableMetricAltitude;

                var currentInstruction = aircraftState.currentVectorInstruction;
                var lastVectorInstruction = aircraftState.lastVectorInstruction;


                // Both instruction objects are used without further null checks below (OnTick,
                // ResetInstruction, CopyInstruction), so an aircraft missing either is skipped.
                if (currentInstruction == null || lastVectorInstruction == null) continue;

                var penultimateWaypoint = toHandle.WaypointPath.LastWaypoint;

                // True only when both CurrentWaypoint and LastWaypoint are valid and flagged
                // isVectorBetweenLegs.
                bool isInVectorBetweenSegment = !nextWaypoint.Equals(Waypoint.invalidWaypoint) && nextWaypoint.isVectorBetweenLegs && !penultimateWaypoint.Equals(Waypoint.invalidWaypoint) && penultimateWaypoint.isVectorBetweenLegs;

                // Aircraft on the ground, cleared to the IF or IAF (unless inside a
                // vector-between-legs segment), reporting the field in sight, or already given the
                // localizer intercept get no vectoring calls.
                if (toHandle.AircraftData.IsOnGround) continue;
                if (aircraftState.isClearedIf && !isInVectorBetweenSegment) continue;
                if (aircraftState.isClearedIaf && !isInVectorBetweenSegment) continue;
                if (aircraftState.calledFieldInSight || currentInstruction.GaveInterceptLocalizer) continue;

                if (toHandle.IsPlayer && aircraftState.vectoringSession.IsOpen)
                {
                    var session = aircraftState.vectoringSession;
                    var piBearing = toHandle.VectorInstructionData?.lastIssuedInstruction;
                    bool compliant = VectorInstructions.AircraftVectorCalculator.IsCompliantWithLastInstruction(toHandle, toHandle.VectorInstructionData);

                    // While a hold is active the aircraft gets no calls at all, until it either
                    // breaches the outer boundary or complies again; either case clears the hold
                    // and processing continues.
                    if (session.NonComplianceHold)
                    {
                        if (VectorInstructions.VectorTube.IsOutsideOuterBoundary(toHandle))
                        {
                            session.ClearNonCompliance(toHandle, "outer-shell breach — ATC takes authority");
                        }
                        else if (compliant)
                        {
                            session.ClearNonCompliance(toHandle, "compliance resumed");
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else if (piBearing != null && !compliant)
                    {
                        // Reached only when an instruction has been issued and the player is not
                        // following it; the elapsed time is measured from
                        // session.NonComplianceSince.
                        session.MarkNonComplianceObserved();
                        float elapsed = Time.time - session.NonComplianceSince;

                        if (elapsed > NonComplianceWindowSeconds)
                        {
                            if (!session.NonComplianceQueried)
                            {
                                // The heading to read back is the last vector instruction's
                                // heading when it is non-negative. Otherwise it is the last issued
                                // bearing, adjusted for the magnetic declination, wrapped into
                                // 0–360, rounded to an integer and passed through
                                // RoundToNearestFive. Example: an adjusted 367.4 wraps to 7.4 and
                                // rounds to 7.
                                int issuedHdg = (aircraftState.lastVectorInstruction != null && aircraftState.lastVectorInstruction.VectorHeading >= 0)
                                    ? aircraftState.lastVectorInstruction.VectorHeading
                                    : Mathf.RoundToInt(Mathf.Repeat(PositionUtilities.AdjustHeadingWithDeclination(piBearing.heading, toHandle.ReturnMagneticDeclination()), 360f)).RoundToNearestFive();

                                // Marking the query before returning makes the next ticks take the
                                // second-window branch instead of asking again.
                                session.MarkNonComplianceQueried(toHandle);
                                return (true, new SayHeadingScript(toHandle, atcAI, isProxy, issuedHdg), toHandle);
                            }
                            else if (Time.time - session.NonComplianceQueryTime > NonComplianceWindowSeconds)
                            {
                                // Another full window without compliance after the query puts the
                                // session on hold, and the hold branch above then skips this
                                // aircraft on later ticks.
                                session.SetNonComplianceHold(toHandle);
                                continue;
                            }
                        }
                    }
                    else if (compliant)
                    {
                        // Compliance with no hold active clears the recorded non-compliance state.
                        session.ClearNonCompliance(toHandle, "compliance resumed");
                    }
                }
                else if (toHandle.IsPlayer && !aircraftState.vectoringSession.IsOpen
                         && aircraftState.vectoringSession.HasPendingLeaveCall
                         && aircraftState.hasSpokenLeavingStar
                         && !aircraftState.isClearedIf
                         && !aircraftState.isClearedIaf
                         && !aircraftState.calledFieldInSight)
                {
                    // Watchdog for a player whose session is closed but who still owes a leave
                    // call after reporting leaving the STAR; it escalates like the branch above,
                    // timed from when the leave fix was passed.
                    var session = aircraftState.vectoringSession;
                    if (session.DivergenceTransferSatisfied(toHandle))
                    {
                        session.ClearNonCompliance(toHandle, "leave-call turn begun");
                    }
                    else if (session.LeaveFixIsBehind(toHandle)
                             && session.LeaveFixPassedTime >= 0f
                             && Time.time - session.LeaveFixPassedTime > NonComplianceWindowSeconds)
                    {
                        if (!session.NonComplianceQueried)
                        {
                            // The queried heading comes from the pending leave course, rounded to
                            // an integer before the declination adjustment and wrapped to 0–360;
                            // rounding to fives follows on the next line.
                            int heading = Mathf.RoundToInt(Mathf.Repeat(PositionUtilities.AdjustHeadingWithDeclination(Mathf.RoundToInt(session.PendingLeaveCourseTrue), toHandle.ReturnMagneticDeclination()), 360f));
                            int roundedHeading = heading.RoundToNearestFive();
                            session.MarkNonComplianceQueried(toHandle);
                            return (true, new SayHeadingScript(toHandle, atcAI, isProxy, roundedHeading), toHandle);
                        }
                        else if (Time.time - session.NonComplianceQueryTime > NonComplianceWindowSeconds)
                        {
                            // After a second window the route is taken over by moving the aircraft
                            // onto a generated chain to its destination; with no destination
                            // airport this branch does nothing and processing continues.
                            var dest = toHandle.ReturnDestAirport();
                            if (dest != null)
                            {
                                session.ClearNonCompliance(toHandle, "authority taken (leave-call non-compliance)");
                                AircraftPathHandler.TransferOntoGeneratedChain(toHandle, toHandle.WaypointPath, toHandle.FlightPlan, dest, atcAI, "leave-call watchdog (pilot never turned)");
                            }
                        }
                    }
                }

                // When LastWaypoint is flagged final, only a visual approach keeps the aircraft in
                // vectoring; any other approach type skips it.
                if (!penultimateWaypoint.Equals(Waypoint.invalidWaypoint) && penultimateWaypoint.isFinal)
                {
                    var arrivalTargetAirport = toHandle.ReturnDestAirport();

                    var approachType = toHandle.ReturnApproachType(arrivalTargetAirport, aircraftState.assignedRunway);

                    if (approachType != Airport.ApproachType.Visual)
                        continue;
                }

                // Within 2 miles of a manual leg that has not been entered yet, the instruction is
                // reset and the leaving-fix call goes out; setting hasEnteredManualTurnLeg keeps
                // it to a single call.
                if (!nextWaypoint.Equals(Waypoint.invalidWaypoint) && nextWaypoint.isManualLeg && !aircraftState.hasEnteredManualTurnLeg && toHandle.WaypointPath.ReturnDistanceToCurrentMiles(toHandle.WorldPosition) < 2f)
                {
                    currentInstruction.ResetInstruction();

                    aircraftState.hasEnteredManualTurnLeg = true;

                    var script = new LeavingFixInstructionScript(toHandle, atcAI, isProxy);

                    return (true, script, toHandle);
                }


                // Inside a vector-between-legs segment with a course-to-fix head, the aircraft is
                // cleared direct unless it was already cleared direct to this same waypoint; in
                // that case nothing is sent and the loop moves on to the next aircraft.
                if (isInVectorBetweenSegment && nextWaypoint.isCourseToFix)
                {
                    if (!(string.IsNullOrEmpty(aircraftState.clearedDirectWaypointId) == false && aircraftState.clearedDirectWaypointId == nextWaypoint.nameId))
                    {
                        var wptPhrase = new TextSpeakPhrase(nextWaypoint.nameId, nextWaypoint.nameSpoken);
                        var altPhrase = default(TextSpeakPhrase);

                        if (nextWaypoint.HasAltRestriction)
                        {
                            int originTransitionAltitude = int.Parse(toHandle.FlightPlan.planOriginTransitionAltitude);
                            altPhrase = StringUtilities.GetFormattedAltRestriction(wptPhrase, nextWaypoint.altitudeRestrictionType, nextWaypoint.altRestrictionLower, nextWaypoint.altRestrictionUpper, originTransitionAltitude, atcAI.Region, useMetricAltitude);
                        }

                        var script = new ClearedDirectScript(toHandle, atcAI, isProxy, wptPhrase, altPhrase, false);
                        script.SetTryHandleAsCPDLC();

                        // The path index is advanced and the segment flags are reset before
                        // returning, so the next evaluation sees the following waypoint, and
                        // clearedDirectWaypointId blocks a repeat clearance.
                        toHandle.WaypointPath.AdvanceIndex();

                        aircraftState.hasEnteredVectorBetweenLegs = false;
                        aircraftState.hasEnteredManualTurnLeg = false;
                        aircraftState.wasInVectorInstruction = false;
                        aircraftState.clearedDirectWaypointId = nextWaypoint.nameId;

                        if (aircraftState.currentVectorInstruction != null)
                        {
                            aircraftState.currentVectorInstruction.ResetInstruction();
                        }

                        if (toHandle.IsPlayer)
                        {
                            aircraftState.vectoringSession.Close(toHandle, $"cleared direct {nextWaypoint.nameId} (CF)");
                        }

                        return (true, script, toHandle);
                    }
                }
                else
                {
                    // True only on the tick the segment is first entered; it is passed to the
                    // vector script below.
                    bool justEnteredVectorBetweenLegs = false;
                    // First entry into a segment resets the instruction and switches or opens the
                    // player's session in between-waypoints mode; hasEnteredVectorBetweenLegs
                    // makes this happen once per segment.
                    if (isInVectorBetweenSegment && !aircraftState.hasEnteredVectorBetweenLegs)
                    {
                        currentInstruction.ResetInstruction();
                        aircraftState.hasEnteredVectorBetweenLegs = true;
                        justEnteredVectorBetweenLegs = true;
                        if (toHandle.IsPlayer)
                        {
                            var session = aircraftState.vectoringSession;
                            if (session.IsOpen)
                            {
                                session.TransitionTo(toHandle, VectorInstructions.VectoringMode.VectorsBetweenWaypoints, "vector-between-legs segment entered");
                            }
                            else
                            {
                                session.Open(toHandle, VectorInstructions.VectoringMode.VectorsBetweenWaypoints, "vector-between-legs segment entered");
                            }
                        }
                    }

                    // OnTick updates the current instruction given the last issued one; the flags
                    // it leaves decide below whether a vector script or a cleared-direct is sent.
                    currentInstruction.OnTick(lastVectorInstruction);

                    // Re-read after OnTick. VectorsBetweenWaypoints can advance past its IF on the same tick that it issues the
                    // ClearedToFix turn; the next iteration of this loop must evaluate the new head
                    // (a CourseToFix), not the IF, or the clearedToFix Say is silently dropped.
                    nextWaypoint = toHandle.WaypointPath.CurrentWaypoint;
                    penultimateWaypoint = toHandle.WaypointPath.LastWaypoint;
                    isInVectorBetweenSegment = !nextWaypoint.Equals(Waypoint.invalidWaypoint) && nextWaypoint.isVectorBetweenLegs && !penultimateWaypoint.Equals(Waypoint.invalidWaypoint) && penultimateWaypoint.isVectorBetweenLegs;

                    // An aircraft waiting to call ready for descent that has no descent
                    // instruction gets nothing more this tick.
                    if (aircraftState.waitingCallReadyDescent && !aircraftState.hasDescentInstruction) continue;

                    bool currentHasHeadingInstruction = currentInstruction.HasVectorInstruction && currentInstruction.VectorLR == PositionUtilities.LeftRight.Front;

                    // True when there is nothing new to say: no vector other than a straight-ahead
                    // (Front) heading, and no altitude or speed instruction. A cleared-direct may
                    // then be sent; otherwise the else branch scripts the vector. Example: a Front
                    // heading alone with no altitude or speed instruction lands here.
                    if (!(currentInstruction.HasVectorInstruction && !currentHasHeadingInstruction || currentInstruction.HasAltInstruction || currentInstruction.HasSpeedInstruction))
                    {
                        var wptPhrase = new TextSpeakPhrase(nextWaypoint.nameId, nextWaypoint.nameSpoken);

                        var altPhrase = default(TextSpeakPhrase);

                        if (nextWaypoint.HasAltRestriction)
                        {
                            int originTransitionAltitude = int.Parse(toHandle.FlightPlan.planOriginTransitionAltitude);
                            var region = atcAI.Region;
                            altPhrase = StringUtilities.GetFormattedAltRestriction(wptPhrase, nextWaypoint.altitudeRestrictionType, nextWaypoint.altRestrictionLower, nextWaypoint.altRestrictionUpper, originTransitionAltitude, region, useMetricAltitude);
                        }


                        // An aircraft heading to an IF inside a segment is excluded from the
                        // in-flight-plan direct below.
                        bool isClearedIfAircraft = isInVectorBetweenSegment && nextWaypoint.isIF;

                        // A VectorHeading of -1 means no heading was assigned, so the direct check
                        // is skipped.
                        bool approachingInFlightPlanWaypoint = currentInstruction.IsInVectorSegment && nextWaypoint.isInFlightPlan && currentInstruction.VectorHeading != -1 && !isClearedIfAircraft;

                        bool alreadyClearedDirect = !string.IsNullOrEmpty(aircraftState.clearedDirectWaypointId) && aircraftState.clearedDirectWaypointId == nextWaypoint.nameId;

                        if (approachingInFlightPlanWaypoint && !alreadyClearedDirect)
                        {
                            int instructedHeading = currentInstruction.VectorHeading;
                            int currentHeading = Mathf.RoundToInt(toHandle.AircraftData.HeadingTrue);

                            // The direct clearance waits until the aircraft's true heading is
                            // within 15 degrees of the instructed one; for example, instructed 090
                            // and flying 100 qualifies, while flying 120 does not.
                            if (PositionUtilities.ValueWithinBearing(instructedHeading, currentHeading, 15))
                            {
                                bool hasInternalName = nextWaypoint.isTrafficTrackingWaypoint || nextWaypoint.hasInternalName;
                                var script = new ClearedDirectScript(toHandle, atcAI, isProxy, wptPhrase, altPhrase, hasInternalName);
                                script.SetTryHandleAsCPDLC();

                                aircraftState.hasEnteredVectorBetweenLegs = false;
                                aircraftState.hasEnteredManualTurnLeg = false;
                                aircraftState.wasInVectorInstruction = false;
                                // Unlike the course-to-fix branch, the path index is not advanced
                                // here.
                                aircraftState.clearedDirectWaypointId = wptPhrase.text;

                                if (toHandle.IsPlayer)
                                {
                                    aircraftState.vectoringSession.Close(toHandle, $"cleared direct {wptPhrase.text}");
                                }

                                return (true, script, toHandle);
                            }
                        }

                        // After leaving a vector segment that was scripted earlier, one
                        // cleared-direct to the next named waypoint is sent unless the aircraft is
                        // on approach; the flag is cleared first, so no retry happens even when no
                        // call is made.
                        if (!currentInstruction.IsInVectorSegment && aircraftState.wasInVectorInstruction)
                        {
                            aircraftState.wasInVectorInstruction = false;

                            if (!string.IsNullOrEmpty(nextWaypoint.nameId) && !aircraftState.isOnApproach)
                            {
                                bool hasInternalName = nextWaypoint.isTrafficTrackingWaypoint || nextWaypoint.hasInternalName;
                                var script = new ClearedDirectScript(toHandle, atcAI, isProxy, wptPhrase, altPhrase, hasInternalName);
                                script.SetTryHandleAsCPDLC();

                                aircraftState.hasEnteredVectorBetweenLegs = false;
                                aircraftState.hasEnteredManualTurnLeg = false;
                                aircraftState.clearedDirectWaypointId = wptPhrase.text;

                                if (toHandle.IsPlayer)
                                {
                                    aircraftState.vectoringSession.Close(toHandle, $"cleared direct {wptPhrase.text} (segment exit)");
                                }

                                return (true, script, toHandle);
                            }
                        }
                    }
                    else
                    {
                        // The three flags are true only when the aircraft has not entered a
                        // vector-between-legs segment.
                        bool hasNoVectorInstruction = !aircraftState.hasEnteredVectorBetweenLegs;
                        var script = new VectorInstructionScript(toHandle, atcAI, isProxy, hasNoVectorInstruction, hasNoVectorInstruction, hasNoVectorInstruction, justEnteredVectorBetweenLegs, false, true);

                        // Only replans fully describe the new vector.
                        if (currentInstruction.HasVectorInstruction && currentInstruction.LastIssueReason.StartsWith("Replan"))
                        {
                            script.SetForceVectorContext();
                        }

                        // Player only: open a session matching the vectoring stage just scripted when none is open yet.
                        if (toHandle.IsPlayer && !aircraftState.vectoringSession.IsOpen && currentInstruction.HasVectorInstruction)
                        {
                            // The mode is chosen from the next waypoint's flags in the order
                            // tested; a waypoint with none of these flags and no approach state
                            // keeps between-waypoints mode.
                            var mode = VectorInstructions.VectoringMode.VectorsBetweenWaypoints;
                            if (nextWaypoint.isVectorBringAround) mode = VectorInstructions.VectoringMode.Recovery;
                            else if (nextWaypoint.isDepartureVector) mode = VectorInstructions.VectoringMode.VectorsForDeparture;
                            else if (nextWaypoint.isVectorBetweenLegs) mode = VectorInstructions.VectoringMode.VectorsBetweenWaypoints;
                            else if (nextWaypoint.isApproachVector || aircraftState.isOnApproach)
                            {
                                mode = VectorInstructions.VectoringMode.VectorsToApproach;
                                if (!toHandle.FlightPlan.planHasApproach)
                                {
                                    // Visual approach (no published approach) - route to the runway path instead of the approach-fix path
                                    string destIcao = toHandle.FlightPlan.planDestinationIcao;
                                    var airportsByIcao = atcAI.CommonData.AirportData.AirportsByIcao;
                                    if (!string.IsNullOrEmpty(destIcao) && airportsByIcao.ContainsKey(destIcao) && toHandle.ReturnApproachType(airportsByIcao[destIcao], aircraftState.assignedRunway) == Airport.ApproachType.Visual)
                                    {
                                        mode = VectorInstructions.VectoringMode.VectorsToRunway;
                                    }
                                }
                            }

                            aircraftState.vectoringSession.Open(toHandle, mode, "vector instruction (catch-all net)");
                        }

                        // wasInVectorInstruction enables the later segment-exit direct, and
                        // copying into lastVectorInstruction records what was issued for the next
                        // OnTick and the heading query.
                        aircraftState.wasInVectorInstruction = true;
                        lastVectorInstruction.CopyInstruction(currentInstruction);

                        return (true, script, toHandle);
                    }
                }
            }

            // No aircraft needed a transmission on this call.
            return (false, null, null);
        }

        /// <summary>
        /// This task offers the player no request actions.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            return null;
        }
    }
}
