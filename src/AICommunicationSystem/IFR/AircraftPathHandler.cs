/*
 * Keeps each IFR-controlled aircraft's waypoint path in step with its flight phase. It marks STAR
 * entry and loads descent, approach or regenerated destination legs once the current path runs
 * out. It installs a go-around path when a go-around starts, and it moves the player from the last
 * arrival or route fix onto generated fixes while opening a vectoring session. OnEvaluate does all
 * of this as side effects and always returns no script. Its state lives in AircraftStateFlags,
 * where one-shot flags such as safteyLoadedDescent, safteyLoadedApproach, finalDescentPathComplete
 * and isAssignedGoAroundPath latch so that each load happens once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/General/Aircraft Path Handler")]
    public class AircraftPathHandler : AITaskBase
    {
        /// <summary>
        /// Advances the path and opens the session at once, without the guards used in
        /// OpenSessionIfEnteredGeneratedChain. A plan without an approach uses VisualArrival unless
        /// the destination is known and its approach type for the assigned runway is not Visual. A
        /// plan with an approach always uses Arrival. The trigger text only becomes part of the
        /// session's reason string.
        /// </summary>
        internal static void TransferOntoGeneratedChain(Aircraft aircraft, WaypointPath path, FlightPlan fp, Airport airport, ControllerAI atcAI, string trigger)
        {
            bool isVisual = !fp.planHasApproach;
            if (isVisual)
            {
                string destIcao = fp.planDestinationIcao;
                var airports = atcAI.CommonData.AirportData.AirportsByIcao;
                if (!string.IsNullOrEmpty(destIcao) && airports.ContainsKey(destIcao))
                    isVisual = aircraft.ReturnApproachType(airports[destIcao], aircraft.AircraftStateFlags.assignedRunway) == Airport.ApproachType.Visual;
            }

            Singleton<FlightPlanningUtilities>.main.AdvanceFlightPath(path, aircraft, airport, atcAI.CommonData);
            aircraft.AircraftStateFlags.vectoringSession.Open(
                aircraft,
                isVisual ? VectorInstructions.VectoringMode.VisualArrival : VectorInstructions.VectoringMode.Arrival,
                "leave-fix call (" + trigger + ")");
        }

        // Opens the vectoring session once the player has moved onto a generated fix outside the flight plan.
        private static void OpenSessionIfEnteredGeneratedChain(Aircraft aircraft, WaypointPath path, FlightPlan fp, ControllerAI atcAI, string entryText)
        {
            // Each guard below simply returns, so this can be called on every pass. It opens a
            // session only for the player, only when none is open, and not after field in sight or
            // an IF or IAF clearance.
            if (!aircraft.IsPlayer)
                return;

            var session = aircraft.AircraftStateFlags.vectoringSession;
            if (session.IsOpen)
                return;

            var flags = aircraft.AircraftStateFlags;
            if (flags.calledFieldInSight || flags.isClearedIf || flags.isClearedIaf)
                return;

            var current = path.CurrentWaypoint;
            // The current fix must be a generated one: not in the flight plan, not a runway and
            // not a bridge.
            if (current.Equals(Waypoint.invalidWaypoint) || current.isInFlightPlan || current.isRunway || current.isBridge)
                return;

            var last = path.LastWaypoint;
            if (last.Equals(Waypoint.invalidWaypoint))
                return;
            // Because a bridge start returns here, the segBridge value written into the reason
            // below is always false.
            if (last.isBridge)
                return;

            // This uses the same visual-or-arrival rule as TransferOntoGeneratedChain.
            bool isVisual = !fp.planHasApproach;
            if (isVisual)
            {
                string destIcao = fp.planDestinationIcao;
                var airports = atcAI.CommonData.AirportData.AirportsByIcao;
                if (!string.IsNullOrEmpty(destIcao) && airports.ContainsKey(destIcao))
                    isVisual = aircraft.ReturnApproachType(airports[destIcao], aircraft.AircraftStateFlags.assignedRunway) == Airport.ApproachType.Visual;
            }

            string segment = $"segStart={last.nameId} segBridge={last.isBridge}";
            session.Open(
                aircraft,
                isVisual ? VectorInstructions.VectoringMode.VisualArrival : VectorInstructions.VectoringMode.Arrival,
                entryText + " (" + segment + ")");
        }

        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.IFR_ControlledAircraft.Count; i++)
            {
                var aircraft = atcAI.IFR_ControlledAircraft[i];

                bool hasCurrentWaypoint = !aircraft.WaypointPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint);
                bool currentIsStar = hasCurrentWaypoint && aircraft.WaypointPath.CurrentWaypoint.isStar;
                // hasEnteredStar latches true once either the current fix or the previous fix is a
                // STAR fix; nothing in this file sets it back.
                bool lastIsStar = !aircraft.WaypointPath.LastWaypoint.Equals(Waypoint.invalidWaypoint) && aircraft.WaypointPath.LastWaypoint.isStar;

                if (currentIsStar || lastIsStar)
                    aircraft.AircraftStateFlags.hasEnteredStar = true;

                FlightPlanningUtilities.TryAssignAircraftFlightPath(aircraft);

                var flags = aircraft.AircraftStateFlags;
                var waypointPath = aircraft.WaypointPath;
                var flightPlan = aircraft.FlightPlan;

                

                // The leave call was already spoken and the aircraft has overflown onto a generated
                // fix: open the vectoring session after the fact.
                if (aircraft.IsPlayer && !flags.vectoringSession.IsOpen
                    && (flags.hasSpokenLeavingStar || flags.suppressInitialVectorAfterDirect)
                    && (flags.hasDescentInstruction || flags.isOnApproach)
                    && !flags.calledFieldInSight && !flags.isClearedIf && !flags.isClearedIaf
                    && hasCurrentWaypoint
                    && !waypointPath.CurrentWaypoint.isInFlightPlan && !waypointPath.CurrentWaypoint.isDepartureVector && !waypointPath.CurrentWaypoint.isGoAround
                    && atcAI.CommonData.AirportData.AirportsByIcao.ContainsKey(flightPlan.planDestinationIcao))
                {
                    // The helper repeats the player, open-session and clearance guards, and also
                    // rejects runway fixes and segments that start at a bridge.
                    OpenSessionIfEnteredGeneratedChain(aircraft, waypointPath, flightPlan, atcAI, "overfly crossing (post-hoc, entry call spoken)");
                }

                
                // lastWaypointInFp is the final route fix, or invalid when the plan has no route.
                // routeEndpointBehind only says that this fix and a current fix both exist before
                // descent; the regeneration test later also requires the current fix to be that
                // same route fix.
                Waypoint lastWaypointInFp = !flightPlan.planHasRoute ? Waypoint.invalidWaypoint : flightPlan.route.ReturnLastWaypointInPath();
                bool routeEndpointBehind = !flags.hasDescentInstruction && !lastWaypointInFp.Equals(Waypoint.invalidWaypoint) && !waypointPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint);

                // The descent zone is entered within the top of descent distance plus 30 nm.
                bool todCrossed = false;
                if (aircraft.TopOfDescent != null)
                {
                    // With a top-of-descent distance of 100 nm the zone is 130 nm, so 120 nm
                    // between the top-of-descent point and the aircraft's point along its path
                    // counts as crossed. Without a top of descent, todCrossed stays false.
                    float distanceToDescendZone = aircraft.ReturnTodDistance(atcAI.Region) + 30f;
                    float distance = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.TopOfDescent.worldCoord, aircraft.ReturnAircraftPointAlongPath());
                    todCrossed = distance < distanceToDescendZone;
                }

                // Once the path reaches a route fix, or the plan has no route, the forced advance
                // below is disarmed for good.
                if (!flags.safteyPathNotStartedAtCruise && hasCurrentWaypoint)
                {
                    if (aircraft.WaypointPath.CurrentWaypoint.isRoute || !aircraft.FlightPlan.planHasRoute)
                    {
                        flags.safteyPathNotStartedAtCruise = true;
                    }
                }
                
                // A player at cruise whose path never started gets one forced advance toward the
                // destination; the flag is set first so this happens only once.
                if (aircraft.IsPlayer && flags.hasReachedCruise && !flags.safteyPathNotStartedAtCruise
                    && !aircraft.WaypointPath.PathHasStarted
                    && atcAI.CommonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDestinationIcao))
                {
                    flags.safteyPathNotStartedAtCruise = true;
                    Airport saftyAirport = atcAI.CommonData.AirportData.AirportsByIcao[aircraft.FlightPlan.planDestinationIcao];
                    Singleton<FlightPlanningUtilities>.main.AdvanceFlightPath(waypointPath, aircraft, saftyAirport, atcAI.CommonData);
                }

                // Descent legs load only after the current path is finished and its current fix is
                // valid and neither a route nor a STAR fix.
                bool loadDescentNow = hasCurrentWaypoint
                    && !waypointPath.CurrentWaypoint.isRoute
                    && !waypointPath.CurrentWaypoint.isStar
                    && waypointPath.PathComplete;
                if (flags.hasDescentInstruction && !flags.safteyLoadedApproach && !flags.safteyLoadedDescent && loadDescentNow)
                {
                    flags.safteyLoadedDescent = true;
                    // A STAR is preferred over the route. With neither, the flag still latches and
                    // nothing is loaded.
                    if (flightPlan.planHasStar)
                        aircraft.WaypointPath.PopulatePath(aircraft.FlightPlan.assignedStar.Path.Waypoints, true);
                    else if (flightPlan.planHasRoute)
                        aircraft.WaypointPath.PopulatePath(aircraft.FlightPlan.route.Waypoints, true);
                }



                bool loadApproachNow = !waypointPath.CurrentWaypoint.isStar && !waypointPath.CurrentWaypoint.isApproach && waypointPath.PathComplete;

                if (flags.hasApproachInstruction && !flags.safteyLoadedApproach && loadApproachNow)
                {
                    flags.safteyLoadedApproach = true;

                    // An approach is preferred, then a STAR. With neither, the flag latches and
                    // the path is left unchanged.
                    if (flightPlan.planHasApproach)
                        aircraft.WaypointPath.PopulatePath(aircraft.FlightPlan.assignedApproach.Waypoints, true);
                    else if (flightPlan.planHasStar)
                        aircraft.WaypointPath.PopulatePath(aircraft.FlightPlan.assignedStar.Path.Waypoints, true);
                }


                

                // All later handover work needs the destination airport; with an unknown
                // destination the aircraft gets only the steps above.
                if (atcAI.CommonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDestinationIcao))
                {
                    Airport airport = atcAI.CommonData.AirportData.AirportsByIcao[aircraft.FlightPlan.planDestinationIcao];

                    // Final Approach Stage
                    if (!aircraft.AircraftStateFlags.finalDescentPathComplete)
                    {
                        // Regeneration fires once: on entering the descent zone or, before any
                        // descent instruction, on reaching the final route fix.
                        if (todCrossed || (routeEndpointBehind && waypointPath.CurrentWaypoint.isRoute && waypointPath.CurrentWaypoint.nameId == lastWaypointInFp.nameId))
                        {
                            if (!atcAI.CommonData.PlayerData.playerAircraft.FlightPlan.lockRunwayAssignment && aircraft.FlightPlan != null)
                                aircraft.FlightPlan.GetAndValidateDestRunway(aircraft, atcAI.CommonData, out _);

                            // The returned value says whether the final bearing changed, and it is
                            // stored in hasChangedDescent.
                            bool finalBearingChanged = Singleton<FlightPlanningUtilities>.main.RegenerateDestinationPlan(airport, aircraft, atcAI.CommonData);
                            aircraft.AircraftStateFlags.hasChangedDescent = finalBearingChanged;
                            aircraft.AircraftStateFlags.finalDescentPathComplete = true;

                            if (aircraft.IsPlayer)
                                Singleton<FlightPlanningUtilities>.main.TryLockRunwayRegeneration(aircraft);
                        }
                    }

                    // A pass that installs a go-around path skips every handover below;
                    // TryPushGoAround returns true only on the pass that installs it.
                    if (!TryPushGoAround(aircraft, airport))
                    {
                        // A lead-in exists when the approach has more than one fix, its first fix
                        // is not in the flight plan, and the route does not end on that first fix.
                        bool approachHasWaypointLeadIn = flightPlan.assignedApproach.Waypoints.Count > 1 && !flightPlan.assignedApproach.ReturnFirstWaypointInPath(false).isInFlightPlan && !flightPlan.lastInRouteIsFirstInApproach;

                        bool onStarWithLeadIn = aircraft.IsPlayer && !waypointPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint) && waypointPath.CurrentWaypoint.isStar && flightPlan.planHasStar
                            && approachHasWaypointLeadIn;

                        // The player is at the last STAR fix only when onStarWithLeadIn holds and
                        // the current fix's name matches the STAR's final procedure fix.
                        bool atLastStarFix = onStarWithLeadIn && waypointPath.CurrentWaypoint.nameId == flightPlan.assignedStar.ReturnLastWaypointInProcedure().nameId;

                        // This is the route-only counterpart of atLastStarFix, for plans without a
                        // STAR.
                        bool atRouteEnd = aircraft.IsPlayer && !waypointPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint) && waypointPath.CurrentWaypoint.isRoute && !flightPlan.planHasStar && flightPlan.planHasRoute
                            && approachHasWaypointLeadIn && waypointPath.CurrentWaypoint.nameId == flightPlan.route.ReturnLastWaypointInPath().nameId;

                        // T2: after the leave call, the transfer happens as soon as the session
                        // reports the divergence satisfied, without waiting for the segment end.
                        if ((atLastStarFix || atRouteEnd) && flags.hasSpokenLeavingStar && flags.vectoringSession.DivergenceTransferSatisfied(aircraft))
                        {
                            TransferOntoGeneratedChain(aircraft, waypointPath, flightPlan, airport, atcAI, "T2 divergence after leave call");
                        }
                        else if (waypointPath.PathNextComplete)
                        {
                            // && binds tighter than ||, so this reads as PathComplete, or a known
                            // segment distance of 3 miles or less. A value of -1 means unknown, so
                            // at -1 only a completed path passes, while 2.5 passes.
                            if (waypointPath.PathComplete || waypointPath.DistanceToSegmentEndMiles != -1 && waypointPath.DistanceToSegmentEndMiles <= 3f)
                            {
                                // Hand over from the arrival only after the leave call was spoken at its last fix.
                                if (onStarWithLeadIn && (!atLastStarFix || !flags.hasSpokenLeavingStar))
                                {
                                    // The log is throttled under a per-callsign key. The continue
                                    // then skips the rest of this aircraft's pass, so the handover
                                    // waits for the leave call at the last STAR fix.
                                    EventLogger.LogThrottled("handoverDefer:" + flightPlan.planCallsign,
                                        $"[Vectoring] callsign={flightPlan.planCallsign}|handoverDeferred|current={waypointPath.CurrentWaypoint.nameId}|onLastStarFix={atLastStarFix}|spokenLeave={flags.hasSpokenLeavingStar}|distToSegEnd={waypointPath.DistanceToSegmentEndMiles:F1}",
                                        30d, true);
                                    continue;
                                }

                                if (atLastStarFix)
                                {
                                    // T1: the aircraft has overflown the last STAR fix after the
                                    // leave call, so it moves straight onto the generated chain.
                                    TransferOntoGeneratedChain(aircraft, waypointPath, flightPlan, airport, atcAI, "T1 overfly after leave call");
                                }
                                else if (Constants.EnableStageBNonStarArrival)
                                {
                                    // When Stage B is enabled, every other arrival advances
                                    // normally and then gets a guarded attempt to open a session.
                                    Singleton<FlightPlanningUtilities>.main.AdvanceFlightPath(waypointPath, aircraft, airport, atcAI.CommonData);
                                    OpenSessionIfEnteredGeneratedChain(aircraft, waypointPath, flightPlan, atcAI, "route-end handover (Stage B corridor)");
                                }
                                else
                                {
                                    // A player on a route without a STAR who is still farther from
                                    // the destination than centerCallDirectMiles gets a cleared
                                    // path and the direct-to-airport flag instead of an advance.
                                    // For example, with a 40-mile limit, 55 miles out clears the
                                    // path, while 30 miles out falls through to the advance.
                                    if (aircraft.IsPlayer && flightPlan.planHasRoute && !flightPlan.planHasStar && !flags.isInClearedDirectToAirportSegment && waypointPath.CurrentWaypoint.isRoute)
                                    {
                                        var destAirport = atcAI.CommonData.AirportData.AirportsByIcao[flightPlan.planDestinationIcao];
                                        var dist = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, destAirport.WorldCoord);
                                        var centerDist = aircraft.AircraftData.centerCallDirectMiles;
                                        if (dist > centerDist)
                                        {
                                            flags.isInClearedDirectToAirportSegment = true;
                                            waypointPath.ClearPath();
                                            EventLogger.Log("[AircraftPathHandler] Setting direct to airport flag for single fix route.", false);
                                            continue;
                                        }
                                    }
                                    // Once the aircraft is flagged direct, later passes skip the
                                    // advance, so this code does not refill the emptied path.
                                    if (!flags.isInClearedDirectToAirportSegment)
                                    {
                                        Singleton<FlightPlanningUtilities>.main.AdvanceFlightPath(waypointPath, aircraft, airport, atcAI.CommonData);
                                        OpenSessionIfEnteredGeneratedChain(aircraft, waypointPath, flightPlan, atcAI, "route/segment-end handover");
                                    }
                                }
                            }
                        }
                    }
                }

            }
            return (false, null, null);
        }



        public static bool TryPushGoAround(Aircraft aircraft, Airport airport)
        {

            // A null airport returns false, letting the caller carry on with the normal handover.
            if (airport == null)
                return false;

            var flags = aircraft.AircraftStateFlags;
            var waypointPath = aircraft.WaypointPath;

            // This runs once per go-around: isAssignedGoAroundPath latches, so later passes return
            // false while isGoingAround stays set.
            if (flags.isGoingAround && !flags.isAssignedGoAroundPath)
            {
                flags.isAssignedGoAroundPath = true;
                waypointPath.PopulatePath(ReturnInstalledGoAroundPath(aircraft, airport));
                VectorInstructions.VectorTube.ResetAfterReplan(aircraft);

                if (aircraft.IsPlayer)
                    flags.vectoringSession.Open(
                        aircraft,
                        VectorInstructions.VectoringMode.GoAround,
                        "go-around path installed");

                // For non-procedure approaches, approach fixes in the new path are marked as
                // outside the flight plan. The off-course check and the session helper use
                // isInFlightPlan to tell plan legs from generated ones.
                if (!Singleton<FlightPlanningUtilities>.main.ReturnIsProcedureApproach(aircraft, airport))
                {
                    for (int i = 0; i < waypointPath.Waypoints.Count; i++)
                    {
                        var waypoint = waypointPath.Waypoints[i];
                        if (waypoint.isApproach)
                        {
                            waypoint.isInFlightPlan = false;
                            waypointPath.Waypoints[i] = waypoint;
                        }
                    }
                }
                return true;
            }
            return false;
        }

        // Installs the charted go-around, skipping the charted nodes that already lie behind the aircraft.
        private static List<Waypoint> ReturnInstalledGoAroundPath(Aircraft aircraft, Airport airport)
        {
            // A null or empty charted procedure returns an empty list, without even the start
            // node.
            var charted = aircraft.FlightPlan.goAround.Waypoints;
            var installed = new List<Waypoint>();
            if (charted == null || charted.Count == 0)
                return installed;

            // The first node sits at the aircraft's current position and is flagged as go-around,
            // so the path begins where the aircraft is.
            var start = new Waypoint(new WorldPosition(aircraft.WorldPosition.worldCoord, aircraft.CommonData.PlayerData), true)
            {
                isGoAround = true
            };
            start.SetName("GoAroundStart", string.Empty, aircraft.CommonData);
            installed.Add(start);

            Vector3 aircraftPosition = aircraft.WorldPosition.Position;
            Vector3 forward = ReturnGoAroundForwardDirection(aircraft, airport);
            int firstAhead = -1;
            // Nodes are scanned in charted order. The first node whose horizontal offset has a
            // positive dot product with the forward direction starts the kept part, and any later
            // nodes are kept even if they lie behind. With 5 charted nodes of which the first 2
            // are behind, firstAhead is 2 and the list holds the start node plus 3 charted nodes.
            for (int i = 0; i < charted.Count; i++)
            {
                Vector3 offset = charted[i].worldPos.Position - aircraftPosition;
                offset.y = 0f;
                if (Vector3.Dot(offset, forward) > 0f)
                {
                    firstAhead = i;
                    break;
                }
            }

            // If no node lies ahead, the whole procedure is used rather than an empty one.
            if (firstAhead < 0)
            {
                EventLogger.Log($"[GoAround] {aircraft.FlightPlan.planCallsign}: all {charted.Count} charted nodes behind at push - installing the procedure unchanged", aircraft.IsPlayer);
                firstAhead = 0;
            }

            for (int i = firstAhead; i < charted.Count; i++)
                installed.Add(charted[i]);

            EventLogger.Log($"[GoAround] {aircraft.FlightPlan.planCallsign} path installed"
                + $"|charted={charted.Count}"
                + $"|droppedBehind={firstAhead}"
                + $"|installed={installed.Count}"
                + $"|firstFlown={(installed.Count > 1 ? installed[1].nameId : "none")}", false);
            return installed;
        }

        private static Vector3 ReturnGoAroundForwardDirection(Aircraft aircraft, Airport airport)
        {
            string runwayName = aircraft.AircraftStateFlags.assignedRunway;
            // The assigned runway's flattened direction is preferred. A missing runway, or a
            // vector whose squared length is no more than 0.0001, falls back to the aircraft's
            // true heading.
            if (!string.IsNullOrEmpty(runwayName) && airport.runwaysById != null
                && airport.runwaysById.TryGetValue(runwayName, out RunwayDetails runway))
            {
                Vector3 runwayDir = runway.ReturnRunwayDir(aircraft.CommonData.PlayerData);
                runwayDir.y = 0f;
                if (runwayDir.sqrMagnitude > 0.0001f)
                    return runwayDir.normalized;
            }

            float heading = aircraft.AircraftData.HeadingTrue;
            // The heading becomes a horizontal unit vector with x = sin and z = cos, so 0° gives
            // +z and 90° gives +x.
            return new Vector3(Mathf.Sin(heading * Mathf.Deg2Rad), 0f, Mathf.Cos(heading * Mathf.Deg2Rad));
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            return null;
        }
    }
}
