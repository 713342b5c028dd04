/*
 * Runs the tower side of an IFR arrival, from final approach to ground handoff. OnEvaluate first
 * serves a pending pilot go-around call, established report or clear-of-runway report, and
 * otherwise walks the landing-phase aircraft; it returns on the first script produced. For each
 * aircraft it resolves the runway, deletes AI aircraft stuck far from it, keeps the runway
 * controller's lists current, blocks the runway inside clearance distance, chooses between landing
 * clearance and go-around, then issues vacate and ground handoff scripts. AircraftStateFlags
 * carries the progress between calls.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Tower/Landing Handler Listener")]
    public class TowerLandingHandlerListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(
            ControllerAI atcAI, bool isProxy)
        {
            // Pending requests are scanned before the controlled aircraft, so a pilot call always
            // takes precedence over the landing sequence in the same evaluation.
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var atcRequest = atcAI.PendingRequests[i];
                
                // ---- GO-AROUND (pilot declared) ----
                if (atcRequest is TowerGoAroundRequest)
                {
                    Aircraft aircraft5 = atcRequest.Aircraft;
                    AircraftStateFlags flags5 = aircraft5.AircraftStateFlags;
                    string rw5 = flags5.assignedRunway;
                    EventLogger.Log(
                        $"[DepartureEval] Go-around (pilot declared): {aircraft5.FlightPlan.planCallsign} rwy {rw5}",
                        false);
                    // Runway controller lists are only touched at the player airport, which is the
                    // same guard used throughout this method.
                    if (atcAI.Airport.isPlayerAirport)
                        atcAI.Airport.airportInstance.RunwayController.TryRemoveAircraftApproaching(rw5, aircraft5);
                    GoAroundContextScript goAround = new GoAroundContextScript(aircraft5, atcAI, isProxy, true, false);
                    flags5.SetToGoAroundState();
                    atcAI.HandleRequest(atcRequest);
                    // Without an approach frequency the aircraft stays on tower after the
                    // go-around.
                    if (atcAI.Airport.hasApproachFrequency)
                        atcAI.HandoffAircraft(aircraft5);
                    return (true, goAround, aircraft5);
                }

                // ---- TOWER_ESTABLISHED_REQUEST ----
                if (atcRequest is ReportEstablishedRequest)
                {
                    // hasSpokenContinue lets ReturnRequestActions offer the go-around action even
                    // before landing clearance is granted.
                    atcRequest.Aircraft.AircraftStateFlags.hasSpokenContinue = true;
                    var tower_established_script = new TraconAcknowledgeEstablishedScript(
                        atcRequest.Aircraft, atcAI, isProxy);
                    atcAI.HandleRequest(atcRequest);
                    return (true, tower_established_script, atcRequest.Aircraft);
                }

                // ---- TOWER_CLEAR_OF_RUNWAY_ACK ----
                if (atcRequest is ReportClearOfRunwayRequest)
                {
                    Aircraft cacRunwayAircraft = atcRequest.Aircraft;
                    // A clear-of-runway report from an aircraft missing from
                    // IFR_ControlledAircraft is left pending, and the scan moves on to the next
                    // request.
                    if (AITaskBase.ReturnListContains(atcAI.IFR_ControlledAircraft, cacRunwayAircraft))
                    {
                        atcAI.HandleRequest(atcRequest);
                        AircraftStateFlags cacFlags = cacRunwayAircraft.AircraftStateFlags;
                        // Once this is set, ReturnRequestActions stops offering the
                        // clear-of-runway action.
                        cacFlags.hasReportedClearOfRunway = true;
                        if (cacFlags.hasLanded && atcAI.Airport.hasGroundFrequency)
                        {
                            var groundHandoff = new TowerGroundHandoffScript(cacRunwayAircraft, atcAI, isProxy, true, false);
                            atcAI.HandoffAircraft(cacRunwayAircraft);
                            return (true, groundHandoff, cacRunwayAircraft);
                        }
                        // No ground frequency: tower keeps the aircraft. Assign gate
                        // up front and emit the taxi-to-gate instruction immediately.
                        else if (cacFlags.hasLanded && atcAI.Airport != null && !atcAI.Airport.hasGroundFrequency)
                        {
                            // The gate is assigned here only if the landing sequence has not
                            // already completed an assignment.
                            if (!cacFlags.gateAssignmentComplete)
                                ScriptCommon.TryAssignGate(cacRunwayAircraft, atcAI);
                            cacFlags.hasTaxiInstructions = true;
                            // If no gate could be assigned, a no-gate-available script is returned
                            // instead. hasTaxiInstructions is set either way, which also hides the
                            // clear-of-runway action.
                            ScriptGenerator taxiSeq = cacFlags.gateAssignmentComplete
                                ? (ScriptGenerator)new TaxiToGateEvaluatorScript(cacRunwayAircraft, atcAI, isProxy, true, false)
                                : new TaxiToGateNoAvailable(cacRunwayAircraft, atcAI, isProxy, true);
                            return (true, taxiSeq, cacRunwayAircraft);
                        }
                        else
                        {
                            // Otherwise just acknowledge the report.
                            return (true, new ClearOfRunwayAckScript(cacRunwayAircraft, atcAI, isProxy, false), cacRunwayAircraft);
                        }
                    }
                }
            }

            // Second pass: each landing-phase aircraft that ReturnAircraftCanBeHandled accepts and
            // that has an assigned runway goes through the stages below in order.
            for (int i = 0; i < atcAI.IFR_ControlledAircraft.Count; i++)
            {
                var aircraft = atcAI.IFR_ControlledAircraft[i];
                if (!atcAI.ReturnAircraftCanBeHandled(aircraft)) continue;

                var stateFlags = aircraft.AircraftStateFlags;
                if (!stateFlags.isLandingPhase) continue;

                string assignedRunwayId = stateFlags.assignedRunway;
                if (string.IsNullOrEmpty(assignedRunwayId)) continue;
                // A player aircraft whose runway cannot be resolved is not removed; it is simply
                // skipped on every pass.
                if (!atcAI.Airport.runwaysById.TryGetValue(assignedRunwayId, out RunwayDetails runwayDetails)
                    || runwayDetails == null)
                {
                    // The assigned runway can't be resolved: remove the orphaned AI aircraft.
                    if (!aircraft.IsPlayer) aircraft.Remove(true);
                    continue;
                }

                WorldCoordinate aircraftCoord = aircraft.WorldPosition.worldCoord;
                WorldCoordinate rwCoord = runwayDetails.ReturnLandCoord();
                // This is the clearance distance in miles, rounded to a whole number; for example,
                // 7.6 becomes 8. It serves both as the radius for blocking the runway and as the
                // track-mile limit for the clearance decision.
                int gs_nm = Mathf.RoundToInt(aircraft.AircraftPerformanceData.arrivalLegs.landingClearanceDistance);


                // ---- PHANTOM DELETE ----
                // An AI aircraft holding a landing reservation that stays far away from the
                // runway for a sustained time releases the runway and is deleted.
                if (!aircraft.IsPlayer
                    && aircraft.HasLogicController
                    && stateFlags.blockedRunwayOnLanding
                    && !stateFlags.isGoingAround
                    && !stateFlags.enteredGoAroundState
                    && !aircraft.AircraftData.IsOnGround)
                {
                    // True distance from aircraft to threshold.
                    float aircraftRwDist = TransformUtilities.WorldCoordDistanceMilesFloat(rwCoord, aircraftCoord);
                    // 10nm of slack past gs_nm before stuck-detection arms.
                    if (aircraftRwDist > gs_nm + 10)
                    {
                        // A negative start time means the timer is not running, so the first pass
                        // out of range stamps Time.time. Example: with gs_nm 8, an aircraft at 19
                        // miles (more than 18) for 8 seconds in a row is deleted; dropping back to
                        // 17 miles resets the timer to -1.
                        if (stateFlags.landingDivergenceStartTime < 0f)
                            stateFlags.landingDivergenceStartTime = Time.time;
                        if (Time.time - stateFlags.landingDivergenceStartTime >= 8f)
                        {
                            if (atcAI.Airport.isPlayerAirport)
                            {
                                var rc = atcAI.Airport.airportInstance.RunwayController;
                                // The aircraft is taken off all three runway lists before Remove,
                                // so none of them still holds it afterwards.
                                rc.TryRemoveAircraftFromTakeoffLandings(assignedRunwayId, aircraft);
                                rc.TryRemoveAircraftApproaching(assignedRunwayId, aircraft);
                                rc.TryRemoveAircraftAssigned(assignedRunwayId, aircraft);
                            }
                            EventLogger.Log(
                                $"[PhantomDelete] Removed stuck landing reservation {aircraft.FlightPlan.planCallsign} on {assignedRunwayId}: trueDist={aircraftRwDist:F1}nm >> clearance={gs_nm}nm. Traffic will repopulate.",
                                true);
                            aircraft.Remove(true);
                            // The removed aircraft gets no further processing on this pass.
                            continue;
                        }
                    }
                    else
                    {
                        stateFlags.landingDivergenceStartTime = -1f;
                    }
                }

                // Track who's inbound. Airborne aircraft are approaching; once on the
                // ground they are taken off the approaching and assigned lists.
                if (atcAI.Airport.isPlayerAirport)
                {
                    var rc = atcAI.Airport.airportInstance.RunwayController;
                    if (!aircraft.AircraftData.IsOnGround)
                    {
                        // These updates run on every evaluation, so an aircraft that touches down
                        // is taken off the approaching and assigned lists on its next pass.
                        rc.TryAddAircraftToApproaching(assignedRunwayId, aircraft);
                    }
                    else
                    {
                        rc.TryRemoveAircraftApproaching(assignedRunwayId, aircraft);
                        rc.TryRemoveAircraftAssigned(assignedRunwayId, aircraft);
                    }
                }

                // ---- 1. PRE-TOUCHDOWN: block the runway once within clearance distance ----
                if (!stateFlags.blockedRunwayOnLanding)
                {
                    // Until the runway is first blocked, an aircraft farther than gs_nm in a
                    // straight line is skipped entirely, including the clearance and touchdown
                    // stages. After blockedRunwayOnLanding is set, this check no longer applies.
                    if (TransformUtilities.WorldCoordDistanceMilesFloat(rwCoord, aircraftCoord) > gs_nm)
                        continue; // too far away to worry about
                    var runwayController = atcAI.Airport.isPlayerAirport ? atcAI.Airport.airportInstance.RunwayController : null;
                    if (runwayController) // null when this is not the player airport
                    {
                        runwayController.AddAircraftToTakeoffLandings(assignedRunwayId, aircraft);
                    }
                    stateFlags.blockedRunwayOnLanding = true; //so that it only enters here ONCE Per Landing
                }
                if (!stateFlags.isGoingAround)
                {
                    // ---- 2. PRE-TOUCHDOWN: landing clearance + go-around check ----
                    if (stateFlags.hasLandingClearance) ScriptCommon.TryAssignGate(aircraft, atcAI);
                    if (!aircraft.AircraftData.IsOnGround)
                    {
                        // Beyond gs_nm the aircraft gets neither clearance nor go-around this
                        // pass. IsWithinTrackMiles measures straight-line distance on final and
                        // track miles otherwise.
                        if (!IsWithinTrackMiles(aircraft, aircraftCoord, runwayDetails, gs_nm)) continue;

                        string departureBlockReason = null;
                        // True means nothing blocks this arrival. The checks form an else-if
                        // chain, so only the first conflict found sets it false and records
                        // departureBlockReason, which drives the logging and the circuit handling
                        // below.
                        bool shouldDelayClearance = true;
                        if (atcAI.Airport.isPlayerAirport)
                        {
                            if (atcAI.Airport.airportInstance.RunwayController
                                .ReturnRunwayHasAircraftTakeoffLandingsQueryDirection(assignedRunwayId, aircraft))
                            {
                                shouldDelayClearance = false;
                                departureBlockReason = "takeoffLandingQuery";
                            }
                            else if (atcAI.Airport.airportInstance.RunwayController
                                .ReturnAllAircraftOnRunwayById(assignedRunwayId, aircraft).Count != 0)
                            {
                                shouldDelayClearance = false;
                                departureBlockReason = "onRunwayList";
                            }
                            else if (atcAI.Airport.airportInstance.RunwayController
                                .HasAircraftClearedToLandAhead(assignedRunwayId, aircraft))
                            {
                                shouldDelayClearance = false;
                                departureBlockReason = "clearedToLandDefense";
                            }
                        }

                        // Defer landing clearance while a circuit aircraft is:
                        //   (a) on Final,
                        //   (b) on Base,
                        //   (c) blockedRunwayOnLanding,
                        //   (d) on Downwind with vfrHasReportFinalInstruction, or
                        //   (e) extending downwind or orbiting while an arrival is
                        //       already cleared to land.
                        var circuitManager = atcAI.Airport.airportInstance?.CircuitManager;
                        // The circuit scan runs only when the aircraft is uncleared and no runway
                        // conflict was found, so the reason "vfrCircuit" can only come from this
                        // block.
                        if (!stateFlags.hasLandingClearance && shouldDelayClearance && atcAI.Airport.isPlayerAirport
                            && circuitManager != null)
                        {
                            bool anyArrivalClearedToLand =
                                atcAI.Airport.airportInstance.RunwayController
                                    .HasAircraftClearedToLand(assignedRunwayId, null);
                            var circuitTraffic = circuitManager.GetCircuitAircraft(assignedRunwayId);
                            for (int ci = 0; ci < circuitTraffic.Count; ci++)
                            {
                                var cs = circuitTraffic[ci];
                                if (cs.Aircraft == null || cs.Aircraft == aircraft) continue;
                                var csFlags = cs.Aircraft.AircraftStateFlags;
                                // Example: a circuit aircraft on Downwind without a report-final
                                // instruction, and neither extending nor orbiting, does not block.
                                // The same aircraft while orbiting blocks only when some arrival
                                // is already cleared to land.
                                bool blocker =
                                    cs.CurrentLeg == CircuitLeg.Base
                                    || cs.CurrentLeg == CircuitLeg.Final
                                    || csFlags.blockedRunwayOnLanding
                                    || (cs.CurrentLeg == CircuitLeg.Downwind
                                        && csFlags.vfrHasReportFinalInstruction)
                                    || ((csFlags.isExtendingDownwind || csFlags.isOrbiting)
                                        && anyArrivalClearedToLand);
                                if (!blocker) continue;
                                shouldDelayClearance = false;
                                departureBlockReason = "vfrCircuit";
                                break;
                            }
                        }

                        // The slowdown applies only to AI arrivals, and only once per delay
                        // because delayedForVfrCircuit is checked first.
                        if (departureBlockReason == "vfrCircuit"
                            && !stateFlags.delayedForVfrCircuit
                            && !aircraft.IsPlayer)
                        {
                            stateFlags.delayedForVfrCircuit = true;
                            stateFlags.blockSpeedInstructions = true;
                            float vfrApproachSpeed = ScriptCommon.EstimateApproachSpeedKnots(aircraft);
                            // The speed is half the estimated approach speed, converted from knots
                            // to metres per second at 0.5144444 per knot. For example, 140 kt
                            // becomes 70 kt, which is about 36.0 m/s.
                            aircraft.SetDesiredSpeed(vfrApproachSpeed * 0.5144444f);
                        }
                        if (departureBlockReason != "vfrCircuit"
                            && stateFlags.delayedForVfrCircuit)
                        {
                            // When the circuit no longer blocks, or another reason applies, the
                            // delay is lifted and both speed fields are reset to -1.
                            stateFlags.delayedForVfrCircuit = false;
                            stateFlags.blockSpeedInstructions = false;
                            stateFlags.assignedSpeed = -1;
                            stateFlags.instructionOnSpeed = -1;
                        }

                        // Debug toggle: withholds landing clearance and forces the go-around branch.
                        bool debugForceGoAround = aircraft.HasLogicController
                                                  && aircraft.AILogicController.DebugGoAroundOnLanding;

                        // Clearance is granted only when no conflict was found and the debug
                        // toggle is off. At the player airport the traffic already cleared and
                        // approaching is logged first.
                        if (!stateFlags.hasLandingClearance && shouldDelayClearance && !debugForceGoAround)
                        {
                            if (atcAI.Airport.isPlayerAirport)
                            {
                                var rcGc = atcAI.Airport.airportInstance.RunwayController;
                                var tlGc = rcGc.ReturnAllAircraftInTakeoffLandingList(assignedRunwayId, aircraft);
                                var apGc = rcGc.ReturnAllAircraftApproaching(assignedRunwayId, aircraft);
                                float distGc = TransformUtilities.WorldCoordDistanceMilesFloat(rwCoord, aircraftCoord);
                                string tlCs = tlGc.Count > 0 ? string.Join(",", tlGc.ConvertAll(a => DescribeLandingTraffic(a, rwCoord))) : "none";
                                string apCs = apGc.Count > 0 ? string.Join(",", apGc.ConvertAll(a => DescribeLandingTraffic(a, rwCoord))) : "none";
                                EventLogger.Log(
                                    $"[LandClear] Granting {aircraft.FlightPlan.planCallsign}{(aircraft.IsPlayer ? "(player)" : "")} rwy {assignedRunwayId} at {distGc:F1}nm | alreadyCleared:[{tlCs}] | approaching:[{apCs}]",
                                    false);
                            }
                            var landingSequenceScript = new LandingClearanceScript(aircraft, atcAI, isProxy, false);
                            stateFlags.hasLandingClearance = true;
                            return (true, landingSequenceScript, aircraft);
                        }

                        // A go-around happens within 1 mile, by the same distance rule, when a
                        // conflict exists or the debug toggle is set; this also applies to an
                        // aircraft already cleared. Between gs_nm and 1 mile with a conflict,
                        // nothing is returned and the check repeats on the next evaluation.
                        if (IsWithinTrackMiles(aircraft, aircraftCoord, runwayDetails, 1)
                            && (!shouldDelayClearance || debugForceGoAround))
                        {                          
                            if (atcAI.Airport.isPlayerAirport)
                            {
                                atcAI.Airport.airportInstance.RunwayController.TryRemoveAircraftApproaching(assignedRunwayId, aircraft);
                            }
                            if (atcAI.Airport.isPlayerAirport)
                            {
                                var rcGa = atcAI.Airport.airportInstance.RunwayController;
                                var onRwGa = rcGa.ReturnAllAircraftOnRunwayById(assignedRunwayId, aircraft);
                                var tlGa = rcGa.ReturnAllAircraftInTakeoffLandingList(assignedRunwayId, aircraft);
                                var apGa = rcGa.ReturnAllAircraftApproaching(assignedRunwayId, aircraft);
                                float distGa = TransformUtilities.WorldCoordDistanceMilesFloat(rwCoord, aircraftCoord);
                                string onRwCs = onRwGa.Count > 0 ? string.Join(", ", onRwGa.ConvertAll(a => DescribeRunwayConflict(a, rwCoord))) : "none";
                                string tlCs = tlGa.Count > 0 ? string.Join(", ", tlGa.ConvertAll(a => DescribeRunwayConflict(a, rwCoord))) : "none";
                                string apCs = apGa.Count > 0 ? string.Join(", ", apGa.ConvertAll(a => DescribeRunwayConflict(a, rwCoord))) : "none";
                                // When no block reason was recorded, tell debug-forced go-arounds
                                // apart from the rest.
                                string reasonStr = departureBlockReason ?? (debugForceGoAround ? "debugForced" : "unknown");
                                EventLogger.Log(
                                    $"[DepartureEval] Go-around: {aircraft.FlightPlan.planCallsign} rwy {assignedRunwayId} at {distGa:F1}nm | trip:{reasonStr} | takeoffLanding:[{tlCs}] | onRunway:[{onRwCs}] | approaching:[{apCs}]{(debugForceGoAround ? " | DEBUG_FORCED" : "")}",
                                    false);
                            }
                            if (atcAI.Airport.isPlayerAirport)
                            {
                                var rcCulprit = atcAI.Airport.airportInstance.RunwayController;
                                var culeprits = rcCulprit.ReturnAllAircraftOnRunwayById(assignedRunwayId, aircraft);
                                var tlRowCulprits = rcCulprit.ReturnAllAircraftInTakeoffLandingList(assignedRunwayId, aircraft);
                                var apCulprits = rcCulprit.ReturnAllAircraftApproaching(assignedRunwayId, aircraft);
                                // Priority: physically on-runway → takeoff/landing list →
                                // approaching.
                                Aircraft culprit = culeprits != null && culeprits.Count > 0 ? culeprits[0]
                                    : (tlRowCulprits != null && tlRowCulprits.Count > 0 ? tlRowCulprits[0]
                                    : (apCulprits != null && apCulprits.Count > 0 ? apCulprits[0] : null));
                                stateFlags.goAroundCausedBy = culprit != null && culprit.FlightPlan != null
                                    ? culprit.FlightPlan.planCallsign : string.Empty;
                            }
                            stateFlags.SetToGoAroundState();
                            var go_around_script = new GoAroundContextScript(aircraft, atcAI, isProxy, false, false);
                            return (true, go_around_script, aircraft);
                        }
                    }

                    // ---- 3. POST-TOUCHDOWN: cleared to land and slowed down on the runway ----
                    if (stateFlags.hasLandingClearance && atcAI.Airport.isPlayerAirport && aircraft.AircraftData.IsOnGround)
                    {
                        // The limits are in knots: a player aircraft must slow below 50 and an AI
                        // aircraft below 99. A speed of zero does not count, and hasLanded makes
                        // this stage fire only once per landing.
                        int exit_speed_limit = aircraft.IsPlayer ? 50 : 99;
                        if (aircraft.AircraftData.GroundSpeedKnots < exit_speed_limit
                            && aircraft.AircraftData.GroundSpeedKnots > 0
                            && !stateFlags.hasLanded)
                        {
                            var vacateRunwayScript = new VacateRunwayScript(aircraft, atcAI, isProxy);
                            stateFlags.hasLanded = true;
                            // Wake is registered on the runway at the moment the aircraft is told
                            // to vacate.
                            atcAI.Airport.airportInstance.RunwayController.AddWakeFromAircraft(assignedRunwayId, aircraft);
                            return (true, vacateRunwayScript, aircraft);
                        }
                    }

                    // ---- 4. POST-TOUCHDOWN: off the runway, hand off to ground ----
                    if (stateFlags.hasLanded
                        && !AirportRunwayController.ReturnIsAircraftOnRunway(aircraft, runwayDetails, atcAI.CommonData.PlayerData, 30f)
                        && atcAI.Airport.hasGroundFrequency)
                    {
                        var transfer_to_ground_script = new TowerGroundHandoffScript(aircraft, atcAI, isProxy);
                        atcAI.HandoffAircraft(aircraft);
                        return (true, transfer_to_ground_script, aircraft);
                    }
                }
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI,
            CommonData commonData)
        {
            var stateFlags = aircraft.AircraftStateFlags;
            // The guards limit the actions to IFR aircraft in the landing phase that this
            // controller can handle.
            if (!atcAI.ReturnAircraftCanBeHandled(aircraft)) return null;
            if (stateFlags.isVfr) return null;
            if (!stateFlags.isLandingPhase) return null;
            List<PlayerAction> playerActions = new List<PlayerAction>();
            if (stateFlags.hasLandingClearance || stateFlags.hasSpokenContinue)
            {
                if (!stateFlags.hasLanded && !stateFlags.isGoingAround)
                {
                    playerActions.Add(new GoAroundRequestAction(aircraft, commonData));
                }
            }
            // The established report is offered to every aircraft that passes the guards, whatever
            // its stage.
            playerActions.Add(new ReportEstablishedAction(aircraft, commonData, false));
            if (stateFlags.hasLanded && !stateFlags.hasReportedClearOfRunway
                && !stateFlags.hasTaxiInstructions // tracking when plane reports clear of runway, its too late to issue taxi instructions to the plane
                && aircraft.AircraftData.IsOnGround)
            {
                playerActions.Add(new ReportClearOfRunwayAction(aircraft, commonData));
            }

            return playerActions;
        }
        
        /// <summary>
        /// Uses straight-line distance to the landing coordinate when the current waypoint is valid
        /// and on final; otherwise it uses the track miles remaining along the path from the
        /// aircraft's map position. The second argument to ReturnTrackMilesRemaining is false after
        /// an earlier go-around.
        /// </summary>
        private bool IsWithinTrackMiles(Aircraft aircraft, WorldCoordinate aircraftCoord,
            RunwayDetails runway, int miles)
        {
            Waypoint wp = aircraft.WaypointPath.CurrentWaypoint;
            if (!wp.Equals(Waypoint.invalidWaypoint) && runway != null && wp.isFinal)
            {
                return TransformUtilities.WorldCoordDistanceMilesFloat(runway.ReturnLandCoord(), aircraftCoord) <= miles;
            }

            AircraftStateFlags states = aircraft.AircraftStateFlags;
            Vector3 mapSegmentCoord = TransformUtilities.TransformCoord(aircraftCoord, aircraft.CommonData.PlayerData);
            return aircraft.WaypointPath.ReturnTrackMilesRemaining(
                mapSegmentCoord,
                !states.wasGoingAround
            ) <= miles;
        }

        /// <summary>
        /// Builds one entry for the landing clearance log: callsign, distance to the threshold to
        /// one decimal, and the clearance, landing-phase and go-around flags.
        /// </summary>
        private static string DescribeLandingTraffic(Aircraft other, WorldCoordinate rwCoord)
        {
            var flags = other.AircraftStateFlags;
            float dist = TransformUtilities.WorldCoordDistanceMilesFloat(rwCoord, other.WorldPosition.worldCoord);
            return $"{other.FlightPlan.planCallsign}(dist:{dist:F1}nm,landClr:{flags.hasLandingClearance},landPhase:{flags.isLandingPhase},goAround:{flags.isGoingAround})";
        }

        /// <summary>
        /// Builds a fuller entry for the go-around log. The flight and logic states read "n/a" when
        /// the aircraft has no AILogicController or no current logic state.
        /// </summary>
        private static string DescribeRunwayConflict(Aircraft other, WorldCoordinate rwCoord)
        {
            var flags = other.AircraftStateFlags;
            var data = other.AircraftData;
            float dist = TransformUtilities.WorldCoordDistanceMilesFloat(rwCoord, other.WorldPosition.worldCoord);
            var logic = other.AILogicController;
            string flightState = logic != null ? logic.CurrentFlightState.ToString() : "n/a";
            string logicState = logic != null && logic.CurrentLogicState != null ? logic.CurrentLogicState.GetType().Name : "n/a";
            return $"{other.FlightPlan.planCallsign}(onGnd:{data.IsOnGround},everOnGnd:{data.HasEverBeenOnGround},gs:{data.GroundSpeedKnots}kts,"
                   + $"tkoff:{flags.hasTakeoffClearance},luaw:{flags.lineupAndWaitInstruction},"
                   + $"landPhase:{flags.isLandingPhase},landClr:{flags.hasLandingClearance},landed:{flags.hasLanded},"
                   + $"goAround:{flags.isGoingAround},wasGoAround:{flags.wasGoingAround},"
                   + $"distToThresh:{dist:F1}nm,"
                   + $"turnarounds:{flags.turnaroundCount},state:{flightState}/{logicState})";
        }
    }
}
