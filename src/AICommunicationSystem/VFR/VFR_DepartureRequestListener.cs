/*
 * Handles VFR departure requests from aircraft on the ground for the tower. OnEvaluate scans the
 * controller's pending requests for the first VFR_DepartureRequest it can answer. An aircraft
 * without VFR clearance has its circuit or departure set up, is announced and gets a regional
 * ready-for-departure reply; in the US region it may instead be cleared for takeoff or lined up
 * straight away. An aircraft that already holds clearance is run through
 * DepartureEvaluationService, and the recommended action picks the hold, line-up or takeoff
 * script. ReturnRequestActions decides when the player is offered the request, and
 * CreateVFRTakeoffScript picks the regional takeoff wording.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Tower/Departure Request Listener")]
    public class VFR_DepartureRequestListener : AITaskBase
    {
        

        /// <summary>
        /// Returns (true, script, aircraft) for the first request that yields a reply, or (false,
        /// null, null) when none does. Where a path applies flags through
        /// DepartureEvaluationService, it does so before the script object is constructed.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var request = atcAI.PendingRequests[i];
                var aircraft = request.Aircraft;
                if (request is VFR_DepartureRequest)
                {
                    var flags = aircraft.AircraftStateFlags;

                    // A departure request is only acted on while the aircraft is on the ground; an
                    // airborne requester is left in the list untouched.
                    if (!aircraft.AircraftData.IsOnGround)
                        continue;

                    // First contact: the aircraft has no VFR clearance yet, so its circuit or
                    // departure state is set up before any reply is chosen.
                    if (!flags.hasVFRClearance)
                    {
                        if (flags.lookingForVFRCircuits)
                        {
                            // Circuit runway choice: keep the assigned runway if it is an active
                            // arrival runway, otherwise take the first active arrival runway, and
                            // fall back to the assigned runway when none is active. Example:
                            // assigned 27 that is not active for arrivals, with 09 active, gives
                            // 09; with no active arrival runway it stays 27.
                            string departRwy = flags.assignedRunway;
                            string cfgArr = atcAI.Airport.runways
                                .FirstOrDefault(r => r.isActiveArrival)?.runwayIdentifier;
                            flags.SetVFRCircuitActive(
                                atcAI.Airport.runways.FirstOrDefault(r => r.runwayIdentifier == departRwy)?.isActiveArrival == true
                                    ? departRwy : cfgArr ?? departRwy,
                                atcAI.Airport?.icaoId);
                        }
                        else
                            flags.SetVFRDepartureActive(atcAI.Airport?.icaoId);
                        // Set after either branch, so it applies to circuit and departure aircraft
                        // alike.
                        flags.isReadyForDeparture = true;

                        // AnnounceAircraft runs before any reply is chosen, so it happens on every
                        // path out of this branch.
                        atcAI.AnnounceAircraft(aircraft);

                        // US region only, and only with an assigned runway: the reply may skip the
                        // ready-for-departure exchange and clear the aircraft for takeoff or
                        // line-up at once, depending on the evaluation.
                        if (atcAI.VFRAIRegion == ControllerAI.AIRegion.US
                            && (flags.lookingForVFRDeparture || flags.lookingForVFRCircuits))
                        {
                            string departureRunway = flags.assignedRunway;
                            if (!string.IsNullOrEmpty(departureRunway))
                            {
                                var evalResult = DepartureEvaluationService.EvaluateDeparture(
                                    aircraft, atcAI, isProxy);

                                // Immediate takeoff applies only when the evaluation built no
                                // script of its own. The GetLastWakeOnRunway result is read before
                                // ApplyTakeoffClearanceFlags runs, and it is passed into the
                                // takeoff script.
                                if (evalResult.Script == null &&
                                    evalResult.RecommendedAction == DepartureEvaluationService.DepartureAction.ClearedForTakeoff)
                                {
                                    var lastWake = DepartureEvaluationService.GetLastWakeOnRunway(atcAI, departureRunway);
                                    bool isCommandVFR = DepartureEvaluationService.IsCommand(flags);
                                    DepartureEvaluationService.ApplyTakeoffClearanceFlags(
                                        aircraft, atcAI, departureRunway, evalResult.PointAlongRunway);
                                    atcAI.AddAircraftToShortenedCallsignList(aircraft);
                                    var s = CreateVFRTakeoffScript(aircraft, atcAI, isProxy, isCommandVFR, lastWake);
                                    // The request is closed on the takeoff path; the line-up path
                                    // below does not pass it to HandleRequest.
                                    atcAI.HandleRequest(request);
                                    return (true, s, aircraft);
                                }
                                else if (evalResult.Script == null &&
                                         evalResult.RecommendedAction == DepartureEvaluationService.DepartureAction.LineupAndWait &&
                                         !flags.isIntersectionDeparture)
                                {
                                    // Line-up and wait is not given here for intersection
                                    // departures; those fall through to the ready-for-departure
                                    // reply below.
                                    bool isCommVFR = DepartureEvaluationService.IsCommand(flags);
                                    DepartureEvaluationService.ApplyLineupAndWaitFlags(aircraft, atcAI, departureRunway);
                                    atcAI.AddAircraftToShortenedCallsignList(aircraft);
                                    var lw = new AircraftTakeoffLineupAndWaitScript(aircraft, atcAI, isProxy, isCommVFR);
                                    atcAI.AllowResetActions(aircraft);
                                    return (true, lw, aircraft);
                                }
                            }
                        }

                        // This is the default reply for every region. It also covers US aircraft
                        // whose evaluation gave neither takeoff nor line-up. For a region other
                        // than US, UK or AU the switch only logs, so the returned tuple carries a
                        // null script.
                        ScriptGenerator readyForDeparture = null;
                        switch (atcAI.VFRAIRegion)
                        {
                            case ControllerAI.AIRegion.US:
                                readyForDeparture = new US_VFR_ReadyForDepartureScript(aircraft, atcAI, isProxy, false);
                                break;
                            case ControllerAI.AIRegion.UK:
                                readyForDeparture = new UK_VFR_ReadyForDepartureScript(aircraft, atcAI, isProxy, false);
                                break;
                            case ControllerAI.AIRegion.AU:
                                readyForDeparture = new AU_VFR_ReadyForDepartureScript(aircraft, atcAI, isProxy, false);
                                break;
                            default:
                                EventLogger.Log("[VFR - Debug] VFR_DepartureRequestListener: Error.. unknown AI Region supplied", true);
                                break;
                        }
                        atcAI.AllowResetActions(aircraft);
                        return (true, readyForDeparture, aircraft);
                    }
                    else if (atcAI.ReturnAircraftCanBeHandled(aircraft))
                    {
                        // Reached only when ReturnAircraftCanBeHandled allows it. If takeoff
                        // clearance has already been given, the request is closed with no reply
                        // and the scan moves on to the next request.
                        if (flags.hasTakeoffClearance)
                        {
                            atcAI.HandleRequest(request);
                        }
                        else if (aircraft.AircraftData.IsOnGround)
                        {
                            string departureRunway = flags.assignedRunway;
                            if (!string.IsNullOrEmpty(departureRunway))
                            {
                                var evalResult = DepartureEvaluationService.EvaluateDeparture(
                                    aircraft, atcAI, isProxy);

                                // A script supplied by the evaluation takes precedence over the
                                // recommended action and closes the request.
                                if (evalResult.Script != null)
                                {
                                    atcAI.HandleRequest(request);
                                    return (true, evalResult.Script, aircraft);
                                }

                                // Cases that break out of this switch produce no reply; the
                                // request is not closed and the scan moves on to the next request.
                                switch (evalResult.RecommendedAction)
                                {
                                    // AcknowledgeQueuePosition gets no reply from this listener.
                                    case DepartureEvaluationService.DepartureAction.AcknowledgeQueuePosition:
                                        break;
                                        
                                    // Hold short: the flags are set first, then a hold-position
                                    // script names the occupying aircraft and the announced queue
                                    // position.
                                    case DepartureEvaluationService.DepartureAction.HoldShort:
                                        DepartureEvaluationService.ApplyHoldShortFlags(aircraft);
                                        var holdManual = new AircraftTakeoffHoldPositionScript(
                                            aircraft, atcAI, isProxy, evalResult.OccupyingAircraft,
                                            evalResult.AnnouncedQueuePosition, true);
                                        atcAI.AllowResetActions(aircraft);
                                        return (true, holdManual, aircraft);

                                    case DepartureEvaluationService.DepartureAction.LineupAndWait:
                                        // Intersection departures are never lined up. They get a
                                        // hold-short instead, but only if no hold-short, takeoff
                                        // or line-up instruction is already in force, so a repeat
                                        // evaluation does not issue it again.
                                        if (flags.isIntersectionDeparture)
                                        {
                                            if (!flags.holdShortRunwayInstruction &&
                                                !flags.hasTakeoffClearance &&
                                                !flags.lineupAndWaitInstruction)
                                            {
                                                DepartureEvaluationService.ApplyHoldShortFlags(aircraft);
                                                var holdIntersection = new AircraftTakeoffHoldPositionScript(
                                                    aircraft, atcAI, isProxy, evalResult.OccupyingAircraft,
                                                    evalResult.AnnouncedQueuePosition, true);
                                                atcAI.AllowResetActions(aircraft);
                                                return (true, holdIntersection, aircraft);
                                            }
                                        }
                                        else
                                        {
                                            bool isCommand = DepartureEvaluationService.IsCommand(flags);
                                            DepartureEvaluationService.ApplyLineupAndWaitFlags(aircraft, atcAI, departureRunway);
                                            var lineup = new AircraftTakeoffLineupAndWaitScript(
                                                aircraft, atcAI, isProxy, isCommand);
                                            atcAI.AllowResetActions(aircraft);
                                            return (true, lineup, aircraft);
                                        }
                                        break;

                                    // Backtrack is answered with the same takeoff clearance as
                                    // ClearedForTakeoff, and PointAlongRunway is passed into the
                                    // takeoff flags.
                                    case DepartureEvaluationService.DepartureAction.Backtrack:
                                    case DepartureEvaluationService.DepartureAction.ClearedForTakeoff:
                                        var vfrLastWake = DepartureEvaluationService.GetLastWakeOnRunway(atcAI, departureRunway);
                                        bool isCommandVFR = DepartureEvaluationService.IsCommand(flags);
                                        DepartureEvaluationService.ApplyTakeoffClearanceFlags(
                                            aircraft, atcAI, departureRunway, evalResult.PointAlongRunway);
                                        var vfrTakeoff = CreateVFRTakeoffScript(aircraft, atcAI, isProxy, isCommandVFR, vfrLastWake);
                                        atcAI.HandleRequest(request);
                                        return (true, vfrTakeoff, aircraft);

                                    // Any other action gets a hold-short only if the evaluation
                                    // says the aircraft cannot proceed and no runway instruction
                                    // is in force. This path passes QueuePosition, where the other
                                    // hold-short paths pass AnnouncedQueuePosition.
                                    default:
                                        if (!evalResult.CanProceed &&
                                            !flags.holdShortRunwayInstruction && 
                                            !flags.hasTakeoffClearance && 
                                            !flags.lineupAndWaitInstruction)
                                        {
                                            DepartureEvaluationService.ApplyHoldShortFlags(aircraft);
                                            var holdDefault = new AircraftTakeoffHoldPositionScript(
                                                aircraft, atcAI, isProxy, evalResult.OccupyingAircraft,
                                                evalResult.QueuePosition, true);
                                            atcAI.AllowResetActions(aircraft);
                                            return (true, holdDefault, aircraft);
                                        }
                                        break;
                                }
                            }
                        }
                    }
                }
            }

            return (false, null, null);
        }

        /// <summary>
        /// Builds the regional takeoff clearance; any region other than UK or AU gets the US
        /// script.
        /// </summary>
        private static ScriptGenerator CreateVFRTakeoffScript(Aircraft aircraft, ControllerAI atcAI, bool isProxy, bool isCommand, AircraftData.WakeDesignation lastWake)
        {
            return atcAI.VFRAIRegion switch
            {
                ControllerAI.AIRegion.US => new US_VFR_TakeoffClearanceScript(aircraft, atcAI, isProxy, isCommand, lastWake),
                ControllerAI.AIRegion.UK => new UK_VFR_TakeoffClearanceScript(aircraft, atcAI, isProxy, isCommand, lastWake),
                ControllerAI.AIRegion.AU => new AU_VFR_TakeoffClearanceScript(aircraft, atcAI, isProxy, isCommand, lastWake),
                _                       => new US_VFR_TakeoffClearanceScript(aircraft, atcAI, isProxy, isCommand, lastWake)
            };
        }
        
        /// <summary>
        /// Offers the player the departure request only for an aircraft that meets all of these: on
        /// the ground at this airport, has taxi instructions, has neither VFR clearance nor a
        /// descent instruction, and wants circuits or a VFR departure. Each failed check returns
        /// null rather than an empty list.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (aircraft.AircraftStateFlags.hasDescentInstruction)
                return null;

            if (!aircraft.AircraftData.IsOnGround)
                return null;

            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft))
                return null;

            if (aircraft.AircraftStateFlags.hasVFRClearance)
                return null;

            if (!aircraft.AircraftStateFlags.hasTaxiInstructions)
                return null;

            if (!aircraft.AircraftStateFlags.lookingForVFRCircuits &&
                !aircraft.AircraftStateFlags.lookingForVFRDeparture)
                return null;


            return new List<PlayerAction>
            {
                new VFR_DepartureRequestAction(aircraft, commonData)
            };
        }
    }
}
