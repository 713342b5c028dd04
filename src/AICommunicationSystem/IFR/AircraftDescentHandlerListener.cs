/*
 * Picks the next descent-phase instruction a controller AI gives. A pending ready-for-descent
 * request is answered first. Otherwise it scans the IFR aircraft for the first one that needs an
 * expect-STAR notice, a descend-via-STAR clearance, a handoff or approach instruction, a
 * leaving-STAR or leaving-route call, or an altitude step-down. OnEvaluate stops at the first
 * match and returns (true, script, aircraft), or (false, null, null) when nothing applies, so it
 * issues at most one instruction per call. Flags on AircraftStateFlags carry progress between
 * calls and stop the one-shot calls from repeating. Step-down targets come from
 * TryComputeStepDownTarget, which keeps them at or above the approach shelf and times them either
 * by a distance-based descent profile or by how near the aircraft is to its assigned altitude.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using VectorInstructions;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// The Unity attribute lets this task be created as an asset from the editor's create menu.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/General/Aircraft Descent Handler")]
    public class AircraftDescentHandlerListener : AITaskBase
    {

        // Descent profiles: when true, step-downs are timed against the most restrictive profile
        // altitude along the remaining route.
        internal static bool UseProfileTimedStepdowns = true;

        /// <summary>
        /// Descent gradient in feet per nautical mile. It is passed to the profile computation and
        /// turns lead distance into lead height in ReturnProfileTriggerLeadFeet, where 12.5 miles
        /// of lead becomes 12.5 × 318 = 3975 ft.
        /// </summary>
        internal const float FeetPerNmOn3Deg = 318f;
        /// <summary>
        /// Lower bound on the profile trigger lead: ReturnProfileTriggerLeadFeet takes the larger
        /// of this and its speed-based value, so the lead is never below 2000 ft.
        /// </summary>
        internal const float ProfileTriggerLeadFeet = 2000f;

        /// <summary>
        /// Returns as soon as one instruction is found. Pending requests come before controlled
        /// aircraft, and aircraft are checked in list order, so an earlier aircraft can hold back a
        /// later one until the next evaluation. When a branch returns a script, every flag it sets
        /// has already been written.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Descent
            for (var index = 0; index < atcAI.PendingRequests.Count; index++)
            {
                var pendingRequest = atcAI.PendingRequests[index];

                // Only ReadyDescentRequest entries are answered here. Other request types are
                // passed over and left in the list, and the first matching request ends the call.
                if (pendingRequest is ReadyDescentRequest)
                {

                    var planeState = pendingRequest.Aircraft.AircraftStateFlags;
                    // The final argument is true for this reply to the aircraft's own request,
                    // while the descend-via-STAR clearance further down passes false.
                    var descentScript = new DescentInstructionScript(pendingRequest.Aircraft, atcAI, isProxy, true);
                    // Setting hasDescentInstruction stops ReturnRequestActions from offering the
                    // ready-descent action again. It is also one of the gates of the main descent
                    // block below. hasReachedCruise is marked at the same time, whatever the
                    // aircraft's actual altitude.
                    planeState.hasDescentInstruction = true;
                    planeState.hasReachedCruise = true;

                    atcAI.HandleRequest(pendingRequest);
                    return (true, descentScript, pendingRequest.Aircraft);
                }
            }

            // Controlled aircraft are examined in list order. The first one that produces an
            // instruction ends the whole call.
            for (var index = 0; index < atcAI.IFR_ControlledAircraft.Count; index++)
            {
                Aircraft aircraft = atcAI.IFR_ControlledAircraft[index];
                var aircraftStateFlags = aircraft.AircraftStateFlags;

                // Aircraft the controller cannot handle right now, or with no flight plan, are
                // skipped, because everything below reads FlightPlan.
                if (!atcAI.ReturnAircraftCanBeHandled(aircraft))
                    continue;

                if (!aircraftStateFlags.hasFlightPlan)
                    continue;

                // The expect-STAR notices need a routed flight plan.
                if (aircraft.FlightPlan.planHasRoute)
                {
                    var tod = aircraft.TopOfDescent;
                    // A 20-mile pad is added to the top-of-descent distance. For example, a
                    // reported 30 miles becomes 50, so an aircraft whose path point is 45 miles
                    // from the top of descent already counts as close.
                    var todDistance = aircraft.ReturnTodDistance(atcAI.Region) + 20;

                    // Counts as planning a STAR if the plan has one, or if its route, SID or STAR
                    // ends at the approach's first fix.
                    var plansToUseStar = aircraft.FlightPlan.lastInRouteIsFirstInApproach || aircraft.FlightPlan.lastInSidIsFirstInApproach || aircraft.FlightPlan.lastInStarIsFirstInApproach || aircraft.FlightPlan.planHasStar;
                    var destinationRunwayWaypoint = aircraft.FlightPlan.route != null ? aircraft.FlightPlan.route.ReturnLastWaypointInPath() : Waypoint.invalidWaypoint;
                    // With no route the last waypoint is the invalid waypoint. A missing position
                    // gives float.MaxValue, so the 20-mile test below cannot pass by accident.
                    var distanceToLastRoutePoint = destinationRunwayWaypoint.worldPos == null ? float.MaxValue : TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, destinationRunwayWaypoint.worldPos.worldCoord);

                    var distanceToPathTop = TransformUtilities.WorldCoordDistanceMilesFloat(tod.worldCoord, aircraft.ReturnAircraftPointAlongPath());
                    // && binds tighter than ||. The aircraft is close when forceExpectStar is set,
                    // or when it is under 20 miles from the last route point and plans a STAR, or
                    // when it is within the padded top-of-descent distance.
                    var isInCloseProximityToField = aircraftStateFlags.forceExpectStar || distanceToLastRoutePoint < 20 && plansToUseStar || distanceToPathTop < todDistance;

                    // The STAR notice is given only after the final descent path is complete, and
                    // only before any descent instruction has been issued. hasSpokenExpectStar
                    // makes it a one-time call.
                    if (aircraft.FlightPlan.planHasStar && aircraftStateFlags.finalDescentPathComplete && isInCloseProximityToField && !aircraftStateFlags.hasSpokenExpectStar && !aircraftStateFlags.hasDescentInstruction)
                    {
                        // Latched before returning, so the next evaluation does not repeat the
                        // notice.
                        aircraftStateFlags.hasSpokenExpectStar = true;

                        var descendViaScript = new ExpectStarInstructionScript(aircraft, atcAI, isProxy);

                        return (true, descendViaScript, aircraft);
                    }

                    // Without a STAR, the same notice is keyed to the distance from the approach's
                    // first waypoint. Unlike the STAR case, it does not check
                    // hasDescentInstruction.
                    if (!aircraft.FlightPlan.planHasStar)
                    {
                        var firstApproachWaypoint = aircraft.FlightPlan.assignedApproach.ReturnFirstApproachWaypoint();
                        // An invalid first approach waypoint means there is no position to
                        // measure, so the notice is skipped.
                        if (!firstApproachWaypoint.Equals(Waypoint.invalidWaypoint))
                        {
                            float distanceToApproach = TransformUtilities.WorldCoordDistanceMilesFloat(
                                aircraft.WorldPosition.worldCoord,
                                firstApproachWaypoint.worldPos.worldCoord);

                            // Same 20-mile threshold and the same one-time flag as the STAR case,
                            // so only one of the two notices is ever given.
                            if (aircraftStateFlags.finalDescentPathComplete && distanceToApproach < 20 && !aircraftStateFlags.hasSpokenExpectStar)
                            {
                                aircraftStateFlags.hasSpokenExpectStar = true;
                                var expectStarScript = new ExpectStarInstructionScript(aircraft, atcAI, isProxy);
                                return (true, expectStarScript, aircraft);
                            }
                        }
                    }
                }

                // Main descent block. It runs only for aircraft that are waiting on the
                // ready-descent call, already hold a descent instruction, and are not going
                // around, cleared to the IAF or IF, or reporting the field in sight.
                if (aircraftStateFlags.waitingCallReadyDescent && aircraftStateFlags.hasDescentInstruction && !aircraftStateFlags.isGoingAround && !aircraftStateFlags.isClearedIaf && !aircraftStateFlags.isClearedIf && !aircraftStateFlags.calledFieldInSight)
                {
                    var region = atcAI.Region;
                    var planHasStar = aircraft.FlightPlan.planHasStar;
                    // Altitude restrictions are only read from a STAR when the plan has one, so a
                    // plan without a STAR is treated as unrestricted.
                    var hasAltitudeRestrictions = planHasStar && aircraft.FlightPlan.assignedStar.HasAltitudeRestrictions;
                    var planDestinationIcao = aircraft.FlightPlan.planDestinationIcao;
                    // The lookup may return null. The checks below that use the airport test for
                    // null first.
                    var destinationAirport = atcAI.CommonData.AirportData.ReturnAirportByIcao(planDestinationIcao);
                    var waypoint = aircraft.WaypointPath.CurrentWaypoint;

                    var aiIsCenter = atcAI.IsCenter;
                    // An approach-frequency controller is treated like a center for the
                    // descend-via-STAR clearance.
                    var centerControlling = aiIsCenter || atcAI.CommDetails.frequency == Frequency.Approach;
                    var starHasAltRestriction = planHasStar && aircraft.FlightPlan.assignedStar.ReturnLowestAltRestriction() > 0;

                    // ICAO descend-via-STAR clearance. It needs a restricted STAR whose lowest
                    // restriction is positive, and no active vector segment.
                    // hasSpokenDescendViaStar limits it to once.
                    if (centerControlling && region == Phraseology.ICAO && !aircraftStateFlags.hasSpokenDescendViaStar && planHasStar && hasAltitudeRestrictions && starHasAltRestriction && !aircraftStateFlags.currentVectorInstruction.IsInVectorSegment)
                    {
                        var highestStarAlt = aircraft.FlightPlan.assignedStar.ReturnHighestPlannedAlt();
                        // The altitude is truncated to int before the comparison. For example,
                        // with a highest STAR altitude of 24000, an aircraft at 24000.7 ft becomes
                        // 24000 and qualifies. A STAR with no positive planned altitude never
                        // qualifies.
                        if (highestStarAlt > 0 && (int)aircraft.AircraftData.Altitude <= highestStarAlt)
                        {
                            aircraftStateFlags.hasSpokenDescendViaStar = true;

                            var descendViaScript = new DescentInstructionScript(aircraft, atcAI, isProxy, false);

                            return (true, descendViaScript, aircraft);
                        }
                    }

                    // For arrivals to the player's airport, the aircraft is offered to that
                    // airport's runway controller for its assigned runway on every evaluation.
                    // This step does not return, so evaluation continues below.
                    if (destinationAirport != null && destinationAirport.isPlayerAirport && aircraftStateFlags.hasDescentInstruction)
                    {
                        var runway = aircraftStateFlags.assignedRunway;

                        if (!aircraft.AircraftData.IsOnGround)
                        {
                            destinationAirport.airportInstance.RunwayController.TryAddAircraftToAssigned(runway, aircraft);
                        }
                    }

                    var doNotTransferToCenter = aircraft.FlightPlan.doNotTransferToCenter;
                    // True when exactly one of doNotTransferToCenter and aiIsCenter holds. A
                    // center handles the transfer for normal plans, and a non-center controller
                    // handles it for plans marked not to go to center. Aircraft already given an
                    // approach instruction or already on approach are excluded.
                    if (((!doNotTransferToCenter && aiIsCenter) || (doNotTransferToCenter && !aiIsCenter)) && !aircraftStateFlags.hasApproachInstruction && !aircraftStateFlags.isOnApproach)
                    {
                        var hasApproachFrequency = destinationAirport != null && destinationAirport.hasApproachFrequency;

                        aircraft.ReturnDestAirport();

                        // Track miles to the destination are measured along the full path, with
                        // its index moved to the aircraft's current waypoint, starting from the
                        // aircraft's world position.
                        var destPath = aircraft.FlightPlan.ReturnCompletePath(false, false, false, false);
                        var currentWaypoint = aircraft.WaypointPath.CurrentWaypoint;
                        destPath.SetIndexFromSampleId(currentWaypoint.nameId, false);
                        var distanceFromDest = destPath.ReturnTrackMilesRemaining(aircraft.transform.position, true);
                        bool onFafWaypoint = false;
                        // onFafWaypoint is set when the plan ends at the approach's first fix and
                        // the aircraft is within 20 miles of that fix.
                        if (aircraft.FlightPlan.planHasApproach && aircraft.FlightPlan.lastInFpIsFirstInApproach)
                        {
                            Waypoint firstApproachWaypoint = aircraft.FlightPlan.assignedApproach.ReturnFirstWaypointInPath(false);
                            if (!firstApproachWaypoint.Equals(Waypoint.invalidWaypoint) && TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, firstApproachWaypoint.worldPos.worldCoord) < 20f)
                            {
                                onFafWaypoint = true;
                            }
                        }
                        // Only ICAO and FAA phraseology get a handoff or approach trigger. Any
                        // other region falls through to the leaving and step-down checks.
                        if (region == Phraseology.ICAO)
                        {
                            // hasEnteredStar latches as soon as a STAR plan's current waypoint is
                            // a STAR waypoint. Nothing here ever clears it.
                            if (!aircraftStateFlags.hasEnteredStar)
                            {
                                aircraftStateFlags.hasEnteredStar = planHasStar && waypoint.isStar;
                            }

                            var isBelow10kft = aircraft.AircraftData.Altitude <= 10000;
                            var isMovingToStar = planHasStar && !waypoint.isStar;
                            // Past the STAR means the aircraft has entered it and its current
                            // waypoint is no longer a STAR waypoint.
                            var isPastStarWaypoint = aircraftStateFlags.hasEnteredStar && isMovingToStar;

                            // Any one trigger is enough. For example, an aircraft at 12000 ft
                            // still on the STAR with 35 track miles left qualifies by distance
                            // alone.
                            if (onFafWaypoint || isBelow10kft || isPastStarWaypoint || distanceFromDest < 40)
                            {
                                // With an approach frequency, the aircraft is handed off to
                                // approach. Without one, this controller keeps it and gives the
                                // approach instruction itself.
                                if (hasApproachFrequency)
                                {
                                    aircraftStateFlags.isOnApproach = true;
                                    aircraftStateFlags.traconHandlesApproach = true;

                                    // The approach is regenerated with its fourth argument true
                                    // when the current waypoint is invalid, a bridge, or neither a
                                    // STAR nor a route waypoint.
                                    var plansToUseStarProcedures2 = !waypoint.Equals(Waypoint.invalidWaypoint) && !waypoint.isBridge && (waypoint.isStar || waypoint.isRoute);
                                    FlightPlanningUtilities.main.RegenerateApproach(destinationAirport, aircraft, atcAI.CommonData, !plansToUseStarProcedures2, false);
                                    // In the ICAO branch the handoff is made before the handoff
                                    // script is built. The FAA branch below builds the script
                                    // first.
                                    atcAI.HandoffAircraft(aircraft);

                                    var approachHandoffScript = new ApproachHandoffScript(aircraft, atcAI, isProxy, destinationAirport);

                                    return (true, approachHandoffScript, aircraft);
                                }

                                aircraftStateFlags.isOnApproach = true;
                                // The destination runway is revalidated and stored before the
                                // approach is regenerated. The out value is discarded.
                                aircraftStateFlags.assignedRunway = aircraft.FlightPlan.GetAndValidateDestRunway(aircraft, atcAI.CommonData, out _);

                                var plansToUseStarProcedures3 = !waypoint.Equals(Waypoint.invalidWaypoint) && !waypoint.isBridge && (waypoint.isStar || waypoint.isRoute);
                                FlightPlanningUtilities.main.RegenerateApproach(destinationAirport, aircraft, atcAI.CommonData, !plansToUseStarProcedures3, false);
                                // hasApproachInstruction, together with isOnApproach, keeps this
                                // transfer block from running again for the aircraft.
                                aircraftStateFlags.hasApproachInstruction = true;

                                var traconApproachScript = new TraconApproachInstructionScript(aircraft, atcAI, isProxy);

                                return (true, traconApproachScript, aircraft);
                            }
                        }
                        else if (region == Phraseology.FAA)
                        {
                            // FAA triggers use a 50-mile track distance or an approach waypoint as
                            // current waypoint. There is no altitude trigger.
                            if (onFafWaypoint || distanceFromDest < 50 || aircraft.WaypointPath.CurrentWaypoint.isApproach)
                            {
                                if (hasApproachFrequency)
                                {
                                    aircraftStateFlags.isOnApproach = true;
                                    aircraftStateFlags.traconHandlesApproach = true;

                                    var plansToUseStarProcedures2 = !waypoint.Equals(Waypoint.invalidWaypoint) && !waypoint.isBridge && (waypoint.isStar || waypoint.isRoute);
                                    FlightPlanningUtilities.main.RegenerateApproach(destinationAirport, aircraft, atcAI.CommonData, !plansToUseStarProcedures2, false);

                                    // The steps are the same as the ICAO handoff, but the script
                                    // is constructed before HandoffAircraft is called.
                                    var approachHandoffScript = new ApproachHandoffScript(aircraft, atcAI, isProxy, destinationAirport);

                                    atcAI.HandoffAircraft(aircraft);

                                    return (true, approachHandoffScript, aircraft);
                                }

                                aircraftStateFlags.isOnApproach = true;
                                aircraftStateFlags.assignedRunway = aircraft.FlightPlan.GetAndValidateDestRunway(aircraft, atcAI.CommonData, out _);

                                var plansToUseStarProcedures3 = !waypoint.Equals(Waypoint.invalidWaypoint) && !waypoint.isBridge && (waypoint.isStar || waypoint.isRoute);
                                FlightPlanningUtilities.main.RegenerateApproach(destinationAirport, aircraft, atcAI.CommonData, !plansToUseStarProcedures3, false);
                                aircraftStateFlags.hasApproachInstruction = true;

                                var traconApproachScript = new TraconApproachInstructionScript(aircraft, atcAI, isProxy);

                                return (true, traconApproachScript, aircraft);
                            }
                        }
                    }

                    // Leaving-STAR call. The approach needs at least two waypoints because indices
                    // 0 and 1 are read below, and the aircraft must already have entered the STAR.
                    if (planHasStar && aircraft.FlightPlan.assignedApproach.Waypoints.Count > 1 && aircraftStateFlags.hasEnteredStar)
                    {
                        // The STAR is taken to continue to the airport when the approach's first
                        // waypoint is not in the flight plan and the route does not end at the
                        // approach's first fix.
                        var plansToUseStarToAirport = !aircraft.FlightPlan.assignedApproach.ReturnFirstWaypointInPath(false).isInFlightPlan && !aircraft.FlightPlan.lastInRouteIsFirstInApproach;
                        var lastStarWaypoint = aircraft.FlightPlan.assignedStar.ReturnLastWaypointInProcedure();

                        // needsSpeakLeavingStar latches once the current waypoint is the STAR's
                        // last waypoint, so the call can still be given after the aircraft has
                        // moved past it.
                        var requestInstructionAtLastStarWaypoint = plansToUseStarToAirport && waypoint.nameId == lastStarWaypoint.nameId;
                        if (requestInstructionAtLastStarWaypoint)
                        {
                            aircraftStateFlags.needsSpeakLeavingStar = true;
                        }

                        // && binds tighter than ||. On the last STAR waypoint, the call waits
                        // until more than 65% of the segment is flown, for example at 0.7 but not
                        // at 0.6. Otherwise it fires on a later STAR waypoint once the latch is
                        // set.
                        if (requestInstructionAtLastStarWaypoint && aircraft.WaypointPath.CurrentSegmentProgress > 0.65f || !requestInstructionAtLastStarWaypoint && plansToUseStarToAirport && aircraftStateFlags.needsSpeakLeavingStar && waypoint.isStar)
                        {
                            if (!aircraftStateFlags.hasSpokenLeavingStar)
                            {
                                // Approach waypoint 1 is passed first and waypoint 0 second to the
                                // vector calculation. The recorded heading below uses the same
                                // pair.
                                var secondWaypoint = aircraft.FlightPlan.assignedApproach.Waypoints[0];
                                var firstWaypoint = aircraft.FlightPlan.assignedApproach.Waypoints[1];

                                if (aircraft.IsPlayer)
                                {
                                    // Called only for the player's aircraft, before the new vector
                                    // instruction is computed.
                                    FlightPlanningUtilities.main.TryLockMetarRegeneration(aircraft);
                                }

                                // The custom vector is reset, recomputed from the two approach
                                // waypoints, and copied into lastVectorInstruction, so both hold
                                // the same leave instruction.
                                aircraftStateFlags.customVectorInstruction.ResetInstruction();
                                aircraftStateFlags.customVectorInstruction.CalculateCustomVectorInstruction(firstWaypoint, secondWaypoint);
                                aircraftStateFlags.lastVectorInstruction.CopyInstruction(aircraftStateFlags.customVectorInstruction);

                                var leavingStarScript = new LeavingStarInstructionScript(aircraft, atcAI, isProxy);
                                aircraftStateFlags.hasSpokenLeavingStar = true;

                                if (aircraft.IsPlayer)
                                {
                                    // The direction runs from approach waypoint 0 to waypoint 1,
                                    // with the vertical component removed. The 0.001
                                    // squared-length guard skips recording when the two points
                                    // nearly coincide, because normalising a near-zero vector
                                    // gives no usable heading.
                                    Vector3 directionVector = (firstWaypoint.worldPos.Position - secondWaypoint.worldPos.Position).ReturnWith(y: 0f);
                                    if (directionVector.sqrMagnitude > 0.001f)
                                    {
                                        // The leave call is recorded with the heading, a text
                                        // label and the STAR's last waypoint coordinate. When that
                                        // waypoint has no position, the default coordinate is
                                        // passed with the last flag false.
                                        aircraftStateFlags.vectoringSession.RecordLeaveCall(
                                            aircraft,
                                            PositionUtilities.ReturnHeadingFromVector(directionVector.normalized),
                                            $"leave {lastStarWaypoint.nameId}",
                                            lastStarWaypoint.worldPos?.worldCoord ?? default,
                                            lastStarWaypoint.worldPos != null);
                                    }
                                }

                                var speakDistance = aircraft.WaypointPath.DistanceToSegmentEndMiles;
                                var starGroundSpeed = aircraft.AircraftData.GroundSpeedKnots;

                                // This is the time to the end of the current segment; Time.time
                                // already runs at the current time scale. For example, 10 miles at
                                // 300 kt gives 10/300*3600 = 120 s. A zero distance or speed gives
                                // an immediate time.
                                var timeTillInstruction = (speakDistance > 0 && starGroundSpeed > 0 ? speakDistance / starGroundSpeed * 3600f : 0f);

                                aircraftStateFlags.leavingStarInstructionTime = Time.time + timeTillInstruction;
                                // Clearing hasApproachChanged ends any climb bypass, because
                                // AllowClimbBypass reads it.
                                aircraftStateFlags.hasApproachChanged = false;

                                return (true, leavingStarScript, aircraft);
                            }
                        }
                    }
                    else if (!planHasStar && aircraft.FlightPlan.planHasRoute && aircraft.FlightPlan.assignedApproach.Waypoints.Count > 1
                             && !aircraft.FlightPlan.assignedApproach.ReturnFirstWaypointInPath(false).isInFlightPlan
                             && !aircraft.FlightPlan.lastInRouteIsFirstInApproach && !aircraftStateFlags.hasCalledDirectToAirport && destinationAirport != null)
                    {
                        var lastRouteWaypoint = aircraft.FlightPlan.route.ReturnLastWaypointInPath();
                        if (!lastRouteWaypoint.Equals(Waypoint.invalidWaypoint) && lastRouteWaypoint.worldPos != null)
                        {
                            var distanceFromRouteWaypointToAirport = TransformUtilities.WorldCoordDistanceMilesFloat(lastRouteWaypoint.worldPos.worldCoord, destinationAirport.WorldCoord);
                            // The last route waypoint must lie within 40 miles of the airport
                            // under ICAO, or 50 miles otherwise, before a leaving-route call is
                            // considered.
                            var distanceFromWaypoint = region == Phraseology.ICAO ? 40f : 50f;

                            // The aircraft counts as on the airport route waypoint when its
                            // current waypoint is a route waypoint with the same name as the
                            // route's last waypoint.
                            var aircraftIsOnAirportRouteWaypoint = waypoint.isRoute && waypoint.nameId == lastRouteWaypoint.nameId;

                            if (distanceFromRouteWaypointToAirport < distanceFromWaypoint)
                            {
                                float planeSpeed = aircraft.AircraftData.GroundSpeedKnots;
                                const float milesPerMin = 2.5f;
                                // slo_mo is 5 miles for GA. Otherwise it is the larger of 8 and
                                // the clamped ground speed divided by 60 and multiplied by 2.5.
                                // For example, 300 kt gives 12.5 miles, and anything under 200 kt
                                // gives 200/60 × 2.5 ≈ 8.33 miles.
                                float slo_mo = aircraft.AircraftPerformanceData.isGA ? 5f : Mathf.Max(8f, Mathf.Clamp(planeSpeed, 200f, 500f) / 60f * milesPerMin);
                                var distToLastRouteWaypoint = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, lastRouteWaypoint.worldPos.worldCoord);

                                // The latch is set once the aircraft is within slo_mo miles of the
                                // last route waypoint while that waypoint is current.
                                if (aircraftIsOnAirportRouteWaypoint && distToLastRouteWaypoint <= slo_mo)
                                {
                                    aircraftStateFlags.needsSpeakLeavingStar = true;
                                }

                                // The call is given only while the current waypoint is still a
                                // route waypoint, and only once because of hasSpokenLeavingStar,
                                // which the STAR case also uses.
                                if (aircraftStateFlags.needsSpeakLeavingStar && waypoint.isRoute && !aircraftStateFlags.hasSpokenLeavingStar)
                                {
                                    var secondWaypoint = aircraft.FlightPlan.assignedApproach.Waypoints[0];
                                    var firstWaypoint = aircraft.FlightPlan.assignedApproach.Waypoints[1];

                                    if (aircraft.IsPlayer)
                                    {
                                        FlightPlanningUtilities.main.TryLockMetarRegeneration(aircraft);
                                    }

                                    aircraftStateFlags.customVectorInstruction.ResetInstruction();
                                    aircraftStateFlags.customVectorInstruction.CalculateCustomVectorInstruction(firstWaypoint, secondWaypoint);
                                    aircraftStateFlags.lastVectorInstruction.CopyInstruction(aircraftStateFlags.customVectorInstruction);

                                    // The same leaving script as the STAR case, but the last route
                                    // waypoint is passed as an extra argument.
                                    var leavingRouteScript = new LeavingStarInstructionScript(aircraft, atcAI, isProxy, lastRouteWaypoint);
                                    aircraftStateFlags.hasSpokenLeavingStar = true;

                                    if (aircraft.IsPlayer)
                                    {
                                        Vector3 directionVector = (firstWaypoint.worldPos.Position - secondWaypoint.worldPos.Position).ReturnWith(y: 0f);
                                        if (directionVector.sqrMagnitude > 0.001f)
                                        {
                                            aircraftStateFlags.vectoringSession.RecordLeaveCall(
                                                aircraft,
                                                PositionUtilities.ReturnHeadingFromVector(directionVector.normalized),
                                                $"leave {lastRouteWaypoint.nameId}",
                                                lastRouteWaypoint.worldPos?.worldCoord ?? default,
                                                lastRouteWaypoint.worldPos != null);
                                        }
                                    }

                                    var speakDistance = aircraft.WaypointPath.DistanceToSegmentEndMiles;
                                    var starGroundSpeed = aircraft.AircraftData.GroundSpeedKnots;

                                    var timeTillInstruction = (speakDistance > 0 && starGroundSpeed > 0 ? speakDistance / starGroundSpeed * 3600f : 0f);

                                    // Same timing as the STAR case. For example, 10 miles at 300
                                    // kt gives 120 s.
                                    aircraftStateFlags.leavingStarInstructionTime = Time.time + timeTillInstruction;
                                    // As in the STAR case, clearing hasApproachChanged ends any
                                    // climb bypass after this call.
                                    aircraftStateFlags.hasApproachChanged = false;

                                    return (true, leavingRouteScript, aircraft);
                                }
                            }
                        }
                    }

                    // Metric altitudes follow the controller's airport setting when there is an
                    // airport. Otherwise they follow whether the area code starts with "Z". Either
                    // way they are used only when the build version enables metric altitude.
                    bool usesMetricAltitude = (atcAI.Airport?.usesMetricAltitude ?? atcAI.AreaCode.StartsWith("Z")) && atcAI.CommonData.VersionMaster.BuildVersion.EnableMetricAltitude;

                    // The four branches below are exclusive. They cover an unrestricted STAR, a
                    // restricted STAR under ICAO, a restricted STAR under FAA, and no STAR or a
                    // player on runway vectors. The STAR branches skip aircraft in an active
                    // vector segment.
                    if (planHasStar && !hasAltitudeRestrictions && !aircraftStateFlags.currentVectorInstruction.IsInVectorSegment)
                    {
                        var assignAlt = aircraftStateFlags.assignedAltitude;
                        if (assignAlt > 0)
                        {
                            // Under pilot's-discretion STARs only the halving or profile step-down
                            // is used. The waypoint step is turned off by passing false.
                            if (aircraft.FlightPlan.arrivalDescentRegime == ArrivalDescentRegime.StarPilotsDiscretion)
                            {
                                // Pilot's discretion STAR: step the assigned altitude down toward
                                // the approach without waypoint-based steps.
                                var (canStepDown, decentTarget) = TryComputeStepDownTarget(aircraft, false);
                                if (canStepDown)
                                {
                                    aircraftStateFlags.SetAssignedAltitude(decentTarget, usesMetricAltitude, aircraft.ReturnRouteBearing());
                                    // Only the third boolean differs from the waypoint-based
                                    // scripts below, which pass true there.
                                    var vectorScript = new VectorInstructionScript(aircraft, atcAI, isProxy, false, true, false, false, false, false);
                                    vectorScript.SetTryHandleAsCPDLC();

                                    aircraftStateFlags.hasApproachChanged = false;

                                    return (true, vectorScript, aircraft);
                                }
                            }
                            else if (string.IsNullOrEmpty(aircraftStateFlags.clearedDescentWaypointId))
                            {
                                // Cleared FL path: fallback step-down so the aircraft still descends
                                // toward its approach even before any crossing waypoint has been
                                // cleared to descend at.
                                var (canStepDown, decentTarget) = TryComputeStepDownTarget(aircraft);
                                if (canStepDown)
                                {
                                    aircraftStateFlags.SetAssignedAltitude(decentTarget, usesMetricAltitude, aircraft.ReturnRouteBearing());
                                    var vectorScript = new VectorInstructionScript(aircraft, atcAI, isProxy, false, true, false, false, false, false);
                                    vectorScript.SetTryHandleAsCPDLC();

                                    aircraftStateFlags.hasApproachChanged = false;

                                    return (true, vectorScript, aircraft);
                                }
                            }
                            else
                            {
                                // Cleared FL + one crossing waypoint: decent to that waypoint has
                                // been cleared to descend. Once it's reached, advance to the next
                                // waypoint that offers a real altitude reduction.
                                var trimmedPath = aircraft.FlightPlan.ReturnCompletePath(false, true, false, false);

                                Waypoint clearedWaypoint = Waypoint.invalidWaypoint;
                                int clearedWaypointIndex = -1;
                                for (int w = 0; w < trimmedPath.Waypoints.Count; w++)
                                {
                                    var candidate = trimmedPath.Waypoints[w];
                                    if (candidate.nameId == aircraftStateFlags.clearedDescentWaypointId)
                                    {
                                        clearedWaypoint = trimmedPath.Waypoints[w];
                                        clearedWaypointIndex = w;
                                        break;
                                    }
                                }

                                // If the cleared waypoint is not on the trimmed path, nothing is
                                // issued. This branch never falls back to TryComputeStepDownTarget
                                // while a cleared waypoint ID is stored.
                                if (clearedWaypointIndex >= 0)
                                {
                                    float progSpeedKnots = aircraft.AircraftData.GroundSpeedKnots;
                                    float progMilesPerMin = aircraft.AircraftPerformanceData.isGA
                                        ? 5f
                                        : Mathf.Max(8f, Mathf.Clamp(progSpeedKnots, 200f, 500f) / 60f * 2.5f);
                                    // The cleared waypoint counts as reached within one
                                    // speed-based distance of it. For example, 400 kt gives 400/60
                                    // × 2.5 ≈ 16.7 miles, and GA uses 5 miles.
                                    bool clearedWaypointReached = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, clearedWaypoint.worldPos.worldCoord) <= progMilesPerMin;
                                    if (clearedWaypointReached)
                                    {
                                        Waypoint nextDescentWaypoint = Waypoint.invalidWaypoint;
                                        // The next waypoint must offer more than a 2000 ft drop.
                                        // For example, with 12000 assigned, a 10000 ft waypoint is
                                        // skipped (exactly 2000) and a 9000 ft waypoint is taken.
                                        // SID, invalid and unplanned waypoints are ignored.
                                        for (int w = clearedWaypointIndex + 1; w < trimmedPath.Waypoints.Count; w++)
                                        {
                                            var candidate = trimmedPath.Waypoints[w];
                                            if (candidate.Equals(Waypoint.invalidWaypoint))
                                                continue;
                                            if (candidate.isSid)
                                                continue;
                                            if (candidate.plannedAlt <= 0)
                                                continue;
                                            if (assignAlt - candidate.plannedAlt <= 2000)
                                                continue;
                                            nextDescentWaypoint = candidate;
                                            break;
                                        }

                                        if (!nextDescentWaypoint.Equals(Waypoint.invalidWaypoint))
                                        {
                                            var highestApproachAlt = aircraft.FlightPlan.assignedApproach != null
                                                ? aircraft.FlightPlan.assignedApproach.ReturnHighestPlannedAltInPath(0, false, false)
                                                : 0;

                                            // The waypoint's altitude is rounded to the nearest
                                            // thousand and kept at or above the approach's highest
                                            // planned altitude. For example, 8700 becomes 9000,
                                            // but with an approach high point of 11000 the target
                                            // is 11000.
                                            var nextTarget = Mathf.Max(ExtensionMethods.RoundToNearestThousand(nextDescentWaypoint.plannedAlt), highestApproachAlt);
                                            // A target that is not below the current assignment is
                                            // skipped, unless a recent approach change allows the
                                            // climb bypass.
                                            if (nextTarget < aircraftStateFlags.assignedAltitude || AllowClimbBypass(aircraft))
                                            {
                                                aircraftStateFlags.SetAssignedAltitude(nextTarget, usesMetricAltitude, aircraft.ReturnRouteBearing());

                                                // The stored waypoint ID moves to the new descent
                                                // waypoint, so the next pass waits for the aircraft
                                                // to reach that one instead.
                                                aircraftStateFlags.clearedDescentWaypointId = nextDescentWaypoint.nameId;
                                                aircraftStateFlags.descentWaypointSeen = false;

                                                var vectorScript = new VectorInstructionScript(aircraft, atcAI, isProxy, false, true, true, false, false, false);
                                                vectorScript.SetTryHandleAsCPDLC();

                                                aircraftStateFlags.hasApproachChanged = false;

                                                return (true, vectorScript, aircraft);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (planHasStar && hasAltitudeRestrictions && !aircraftStateFlags.currentVectorInstruction.IsInVectorSegment && region == Phraseology.ICAO)
                    {
                        if (!aircraftStateFlags.isClearedIf && !aircraftStateFlags.isClearedIaf)
                        {
                            var assignAlt = aircraftStateFlags.assignedAltitude;
                            if (assignAlt > 0)
                            {
                                var currentWaypoint = aircraft.WaypointPath.CurrentWaypoint;
                                string currentWaypointNameId = currentWaypoint.nameId;

                                var trimmedPath = aircraft.FlightPlan.ReturnCompletePath(false, true, false, false);
                                // The scans start at the aircraft's current waypoint in the
                                // trimmed path.
                                trimmedPath.SetIndexFromSampleId(currentWaypointNameId, false);

                                int indexOfUpcomingWaypointOnCurrentAlt = -1;
                                // The first scan wants a restricted waypoint planned at exactly
                                // the assigned altitude. Each scan stops at the first approach
                                // waypoint that is not also a STAR waypoint, so it never runs into
                                // the approach proper.
                                for (int w = trimmedPath.WaypointIndex; w < trimmedPath.Waypoints.Count; w++)
                                {
                                    var candidate = trimmedPath.Waypoints[w];
                                    bool isApproach = candidate.isStar && candidate.isApproach;

                                    if (candidate.isApproach && !isApproach)
                                        break;

                                    if (candidate.isSid)
                                        continue;

                                    if (candidate.HasAltRestriction && candidate.plannedAlt > 0 && candidate.plannedAlt == assignAlt)
                                    {
                                        indexOfUpcomingWaypointOnCurrentAlt = w;
                                        break;
                                    }
                                }

                                // If no restricted waypoint matches, the scan is repeated
                                // accepting any waypoint planned at the assigned altitude.
                                if (indexOfUpcomingWaypointOnCurrentAlt < 0)
                                {
                                    for (int w = trimmedPath.WaypointIndex; w < trimmedPath.Waypoints.Count; w++)
                                    {
                                        var candidate = trimmedPath.Waypoints[w];
                                        bool isApproach = candidate.isStar && candidate.isApproach;

                                        if (candidate.isApproach && !isApproach)
                                            break;

                                        if (candidate.isSid)
                                            continue;

                                        if (candidate.plannedAlt > 0 && candidate.plannedAlt == assignAlt)
                                        {
                                            indexOfUpcomingWaypointOnCurrentAlt = w;
                                            break;
                                        }
                                    }
                                }

                                // Without a waypoint matching the assignment there is no reference
                                // point, so no instruction is issued this pass.
                                if (indexOfUpcomingWaypointOnCurrentAlt >= 0)
                                {
                                    var clearedWaypoint = trimmedPath.Waypoints[indexOfUpcomingWaypointOnCurrentAlt];

                                    Waypoint crossingWaypoint = Waypoint.invalidWaypoint;
                                    int crossingAlt = 0;
                                    // The crossing waypoint is the next restricted waypoint after
                                    // the matched one whose planned altitude is below the current
                                    // assignment.
                                    for (int w = indexOfUpcomingWaypointOnCurrentAlt + 1; w < trimmedPath.Waypoints.Count; w++)
                                    {
                                        var candidate = trimmedPath.Waypoints[w];
                                        bool isApproach = candidate.isStar && candidate.isApproach;
                                        if (candidate.isApproach && !isApproach)
                                            break;

                                        if (candidate.isSid) continue;
                                        if (!candidate.HasAltRestriction) continue;
                                        if (candidate.plannedAlt <= 0) continue;
                                        if (candidate.plannedAlt >= assignAlt) continue;

                                        crossingWaypoint = candidate;
                                        crossingAlt = candidate.plannedAlt;
                                        break;
                                    }

                                    if (!crossingWaypoint.Equals(Waypoint.invalidWaypoint) && crossingAlt > 0)
                                    {
                                        float progSpeedKnots = aircraft.AircraftData.GroundSpeedKnots;
                                        float progMilesPerMin = aircraft.AircraftPerformanceData.isGA
                                            ? 5f
                                            : Mathf.Max(8f, Mathf.Clamp(progSpeedKnots, 200f, 500f) / 60f * 2.5f);
                                        bool clearedWaypointReached = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, clearedWaypoint.worldPos.worldCoord) <= progMilesPerMin;
                                        if (clearedWaypointReached)
                                        {
                                            // The crossing altitude is kept at or above the plan's
                                            // shelf and rounded to the nearest hundred. For
                                            // example, a 6000 ft crossing with a 7000 ft shelf
                                            // becomes 7000, and with 7000 already assigned and no
                                            // bypass nothing is issued.
                                            crossingAlt = ExtensionMethods.RoundToNearestHundred(Mathf.Max(crossingAlt, aircraft.FlightPlan.shelfAltitide));

                                            if (crossingAlt < aircraftStateFlags.assignedAltitude || AllowClimbBypass(aircraft))
                                            {
                                                aircraftStateFlags.SetAssignedAltitude(crossingAlt, usesMetricAltitude, aircraft.ReturnRouteBearing());
                                                {
                                                    var vectorScript = new VectorInstructionScript(aircraft, atcAI, isProxy, false, true, true, false, false, false);
                                                    vectorScript.SetTryHandleAsCPDLC();

                                                    // A crossing restriction is attached when the
                                                    // matched waypoint has a lower bound (AboveLower or
                                                    // AtLower) or an upper bound (AboveUpper) above the
                                                    // new altitude. For example, an AboveLower 9000
                                                    // waypoint with a new target of 7000 gets one.
                                                    if ((clearedWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.AboveUpper
                                                          || clearedWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.AboveLower
                                                          || clearedWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.AtLower))
                                                    {
                                                        int comparisonAlt = clearedWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.AboveUpper
                                                            ? clearedWaypoint.altRestrictionUpper
                                                            : clearedWaypoint.altRestrictionLower;

                                                        if (comparisonAlt > 0 && crossingAlt < comparisonAlt)
                                                        {
                                                            vectorScript.SetCrossingRestriction(clearedWaypoint);
                                                        }
                                                    }

                                                    aircraftStateFlags.hasApproachChanged = false;

                                                    return (true, vectorScript, aircraft);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (planHasStar && hasAltitudeRestrictions && !aircraftStateFlags.currentVectorInstruction.IsInVectorSegment && region == Phraseology.FAA)
                    {
                        if (!aircraftStateFlags.isClearedIf && !aircraftStateFlags.isClearedIaf)
                        {
                            var currentWaypoint = aircraft.WaypointPath.CurrentWaypoint;

                            // Only considered while the current waypoint itself has no altitude
                            // restriction.
                            if (!currentWaypoint.HasAltRestriction)
                            {
                                string currentWaypointNameId = currentWaypoint.nameId;
                                var trimmedPath = aircraft.FlightPlan.ReturnCompletePath(false, true, false, false);
                                trimmedPath.SetIndexFromSampleId(currentWaypointNameId, false);

                                bool hasAltitudeWaypoint = false;

                                // Any restricted STAR waypoint from the current index onward
                                // blocks this step-down.
                                for (int w = trimmedPath.WaypointIndex; w < trimmedPath.Waypoints.Count; w++)
                                {
                                    var checkedWaypoint = trimmedPath.Waypoints[w];
                                    if (checkedWaypoint.isStar && checkedWaypoint.HasAltRestriction)
                                    {
                                        hasAltitudeWaypoint = true;
                                        break;
                                    }
                                }

                                if (!hasAltitudeWaypoint)
                                {
                                    // Next waypoint with a planned altitude in the trimmed path,
                                    // searched with the arguments -1, true and true.
                                    var destinationWaypoint = trimmedPath.ReturnNextWaypointWithPlannedAlt(-1, true, true);

                                    if (!destinationWaypoint.Equals(Waypoint.invalidWaypoint))
                                    {
                                        int targetAlt = destinationWaypoint.plannedAlt;

                                        if (targetAlt > 0)
                                        {
                                            // Kept at or above the shelf and rounded to the
                                            // nearest hundred. For example, 4850 with a 3000 ft
                                            // shelf becomes 4900, or 4800 under different
                                            // rounding, but never below 3000.
                                            targetAlt = ExtensionMethods.RoundToNearestHundred(Mathf.Max(targetAlt, aircraft.FlightPlan.shelfAltitide));

                                            if (targetAlt < aircraftStateFlags.assignedAltitude || AllowClimbBypass(aircraft))
                                            {
                                                aircraftStateFlags.SetAssignedAltitude(targetAlt, usesMetricAltitude, aircraft.ReturnRouteBearing());
                                                var vectorScript = new VectorInstructionScript(aircraft, atcAI, isProxy, false, true, true, false, false, false);
                                                vectorScript.SetTryHandleAsCPDLC();

                                                aircraftStateFlags.hasApproachChanged = false;

                                                return (true, vectorScript, aircraft);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (!planHasStar || (aircraft.IsPlayer && (aircraftStateFlags.vectoringSession.Mode == VectoringMode.VectorsToRunway
                        || (aircraftStateFlags.vectoringSession.Mode == VectoringMode.Recovery
                            && aircraftStateFlags.vectoringSession.PreviousMode == VectoringMode.VectorsToRunway))))
                    {
                        // No STAR, or a player aircraft being vectored to the runway: keep stepping
                        // it down toward the approach.
                        var (canStepDown, stepDownTarget) = TryComputeStepDownTarget(aircraft);
                        if (canStepDown)
                        {
                            aircraftStateFlags.SetAssignedAltitude(stepDownTarget, usesMetricAltitude, aircraft.ReturnRouteBearing());
                            var vectorScript = new VectorInstructionScript(aircraft, atcAI, isProxy, false, true, false, false, false, false);
                            vectorScript.SetTryHandleAsCPDLC();

                            aircraftStateFlags.hasApproachChanged = false;

                            return (true, vectorScript, aircraft);
                        }
                    }
                }
            }
            // No request and no aircraft produced an instruction on this evaluation.
            return (false, null, null);
        }

        // Allows an assignment that is not lower than the current one after an approach change,
        // except while a player aircraft's vectoring session is open.
        private static bool AllowClimbBypass(Aircraft aircraft)
        {
            var flags = aircraft.AircraftStateFlags;
            // hasApproachChanged is cleared by every leaving or altitude instruction OnEvaluate
            // returns, so the bypass lasts only until the next such instruction.
            return flags.hasApproachChanged
                   && (!aircraft.IsPlayer || !flags.vectoringSession.IsOpen);
        }

        // Shared step-down decision. With allowWaypointStep the current waypoint's planned altitude
        // is tried first; otherwise the assigned altitude is halved down to the approach shelf.
        internal static (bool canStepDown, int target) TryComputeStepDownTarget(Aircraft aircraft, bool allowWaypointStep = true)
        {
            var states = aircraft.AircraftStateFlags;
            var currentWaypoint = aircraft.WaypointPath.CurrentWaypoint;

            // No descent while on a runway waypoint.
            if (currentWaypoint.isRunway)
                return (false, 0);

            // Already cleared to IAF/IF: the approach plate owns descent from here.
            if (states.isClearedIf || states.isClearedIaf || states.calledFieldInSight || currentWaypoint.isFinal)
                return (false, 0);

            int assignedAlt = states.assignedAltitude;
            // Halving and waypoint steps are both measured against a positive assignment. Zero or
            // a negative value means there is nothing to step from.
            if (assignedAlt <= 0)
                return (false, 0);

            // Shelf floor: the approach's highest planned altitude or the flight plan's shelf altitude.
            int shelfFloor = Mathf.Max(
                aircraft.FlightPlan.assignedApproach != null
                    ? aircraft.FlightPlan.assignedApproach.ReturnHighestPlannedAltInPath(0, false, true)
                    : 0,
                aircraft.FlightPlan.shelfAltitide);

            // 1) Waypoint enforcement: current waypoint's own plannedAlt is safe to descend at
            int currentPlanned = currentWaypoint.plannedAlt;
            // The waypoint step applies only when the current waypoint's planned altitude is
            // positive, below the assignment, and the waypoint is not a bridge.
            if (allowWaypointStep && currentPlanned > 0 && currentPlanned < assignedAlt && !currentWaypoint.isBridge)
            {
                float planeSpeed = aircraft.AircraftData.GroundSpeedKnots;
                const float milesPerMin = 2.5f;
                // Same distance formula as OnEvaluate. For example, 250 kt gives 250/60 × 2.5 ≈
                // 10.4 miles, and GA uses 5 miles.
                float slo_mo = aircraft.AircraftPerformanceData.isGA ? 5f : Mathf.Max(8f, Mathf.Clamp(planeSpeed, 200f, 500f) / 60f * milesPerMin);
                var distToCurrentWp = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, currentWaypoint.worldPos.worldCoord);

                if (distToCurrentWp <= slo_mo)
                {
                    // Only the plan's shelf altitude is applied here, not the approach-based
                    // floor. For example, planned 6000 with a 5000 ft shelf and 9000 assigned
                    // returns (true, 6000).
                    int waypointTarget = ExtensionMethods.RoundToNearestHundred(Mathf.Max(currentPlanned, aircraft.FlightPlan.shelfAltitide));
                    if (waypointTarget < assignedAlt || AllowClimbBypass(aircraft))
                        return (true, waypointTarget);
                }
            }

            // The halving step needs a positive floor. Without one the aircraft keeps its
            // altitude, even if the waypoint step did not apply.
            if (shelfFloor <= 0)
                return (false, 0);

            // Integer halving, then rounding to the nearest thousand, floored at shelfFloor. For
            // example, 16000 with a 5000 ft floor gives 8000, 8000 gives 5000, and 5000 gives
            // 5000, which is not lower and so is refused unless bypassed.
            int halvedAssigned = Mathf.Max(ExtensionMethods.RoundToNearestThousand(assignedAlt / 2), shelfFloor);
            // Skip a halving that would climb - unless an approach re-brief authorised a recovery step.
            if (halvedAssigned >= assignedAlt && !AllowClimbBypass(aircraft))
                return (false, 0);

            // Profile mode: step down only once the assigned altitude is within the trigger lead of the profile altitude.
            if (UseProfileTimedStepdowns)
            {
                // A profile altitude of zero or below, including the -1 returned when no track
                // miles remain, falls through to the altitude-window check.
                float profileAltitude = ComputeProfileAltitude(aircraft);
                if (profileAltitude > 0f)
                {
                    // The step waits while the assignment is more than the lead below the profile.
                    // For example, with a 12000 ft profile and a 3975 ft lead the threshold is
                    // 8025: an assignment of 10000 steps, and 7000 waits.
                    if (assignedAlt < profileAltitude - ReturnProfileTriggerLeadFeet(aircraft))
                        return (false, 0);

                    return (true, halvedAssigned);
                }
            }

            // Otherwise only once the aircraft is close to its assigned altitude
            int currentAlt = Mathf.RoundToInt(aircraft.AircraftData.Altitude);
            float speedKnots = aircraft.AircraftData.GroundSpeedKnots;
            // Non-GA window grows linearly from 2000 ft at 150 kt to 5000 ft at 500 kt. For
            // example, 325 kt gives 2000 + 175 × 3000/350 = 3500 ft.
            int n = aircraft.AircraftPerformanceData.isGA ? 2000
                : 2000 + Mathf.RoundToInt(Mathf.Clamp(speedKnots - 150f, 0f, 350f) * (5000f - 2000f) / (500f - 150f)); //2000-5000ft window depending on ground speed.
            // The current altitude, rounded to an int, must be within the window of the assignment
            // before the next halving is given.
            if (!AltitudeUtilities.ReturnWithinAltitude(currentAlt, assignedAlt, n))
                return (false, 0);

            return (true, halvedAssigned);
        }

        // Distance-timed descent profiles (behind UseProfileTimedStepdowns).

        // Profile altitude (feet) along the remaining route, or -1 when no track miles remain.
        internal static float ComputeProfileAltitude(Aircraft aircraft)
        {
            // The full path has its index moved to the current waypoint, matching the
            // track-distance measure OnEvaluate uses for handoffs.
            var profilePath = aircraft.FlightPlan.ReturnCompletePath(false, false, false, false);
            profilePath.SetIndexFromSampleId(aircraft.WaypointPath.CurrentWaypoint.nameId, false);
            if (profilePath.ReturnTrackMilesRemaining(aircraft.transform.position, true) <= 0f)
                return -1f;

            Airport destinationAirport = aircraft.ReturnDestAirport();
            // An unknown destination is treated as sea level, so the profile is measured from an
            // elevation of 0 ft.
            int destinationElevationFeet = destinationAirport != null ? destinationAirport.elevationFeet : 0;
            // The most restrictive profile altitude ahead, computed from the aircraft position,
            // the destination elevation and the 318 ft-per-mile gradient.
            return profilePath.ReturnMostRestrictiveProfileAltitude(
                aircraft.transform.position, destinationElevationFeet, FeetPerNmOn3Deg);
        }

        // Widens with ground speed so the descent starts early enough.
        internal static float ReturnProfileTriggerLeadFeet(Aircraft aircraft)
        {
            float speedKnots = Mathf.Clamp(aircraft.AircraftData.GroundSpeedKnots, 150f, 500f);
            // Speed is clamped to 150–500 kt and turned into 2.5 minutes of flying at the 318
            // ft-per-mile gradient. For example, 300 kt gives 12.5 miles, or 3975 ft, and 150 kt
            // gives 1987.5 ft, raised to 2000.
            return Mathf.Max(ProfileTriggerLeadFeet, speedKnots / 60f * 2.5f * FeetPerNmOn3Deg);
        }

        /// <summary>
        /// Offers the ready-descent action only to a center controller, and only for an aircraft it
        /// can handle that has no descent instruction yet. In every other case it returns null
        /// rather than an empty list.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (!atcAI.ReturnAircraftCanBeHandled(aircraft))
                return null;

            if (!atcAI.IsCenter)
                return null;

            // Once OnEvaluate answers a ReadyDescentRequest it sets hasDescentInstruction, so the
            // action stops being offered.
            if (!aircraft.AircraftStateFlags.hasDescentInstruction)
            {
                return new List<PlayerAction>
                {
                    new ReadyDescentAction(aircraft, commonData)
                };
            }

            return null;
        }
    }
}
