/*
 * Handles tower departure requests waiting on the controller and offers the departure request as a
 * player action. OnEvaluate walks the controller's pending requests, asks
 * DepartureEvaluationService to judge each departure request, and turns the result into one
 * outgoing script plus aircraft flag changes. It returns on the first request that produces a
 * script, so only one instruction goes out per call. HandleRequest is called only when evaluation
 * supplies its own script and in the backtrack and takeoff-clearance cases. Every other outcome
 * leaves the request pending, so it is judged again on a later call. ReturnRequestActions offers
 * the request only to aircraft on the ground at this airport that are not in landing phase, have
 * no runway instruction yet and are not marked holdForRelease.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Tower/Departure Request Listener")]
    public class TowerDepartureRequestHandlerListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Requests of any other type are skipped, and the first departure request that yields
            // a script ends the scan.
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var x = atcAI.PendingRequests[i];
                if (x is not TowerDepartureRequest request) continue;
                var aircraft = x.Aircraft;
                var flags = aircraft.AircraftStateFlags;
                var runway = flags.assignedRunway;
                // AnnounceAircraft runs for every departure request before evaluation, even when
                // no script results.
                atcAI.AnnounceAircraft(aircraft);
                var result = DepartureEvaluationService.EvaluateDeparture(aircraft, atcAI, isProxy);
                // A script supplied by the evaluation wins over RecommendedAction, and the request
                // is handled at once.
                if (result.Script != null)
                {
                    atcAI.HandleRequest(x);
                    return (true, result.Script, aircraft);
                }
                var action = result.RecommendedAction;
                switch (action)
                {
                    case DepartureEvaluationService.DepartureAction.AcknowledgeQueuePosition:
                        // The queue position is spoken only once per request. After that this case
                        // falls to break and the scan moves on to the next request.
                        if (!request.queuePositionAcknowledged)
                        {
                            return IssueQueuePositionAcknowledgment(
                                atcAI, request, aircraft, isProxy,
                                result.AnnouncedQueuePosition);
                        }
                        break;
                    case DepartureEvaluationService.DepartureAction.HoldShort:
                        // Once the queue position has been acknowledged, hold short is applied
                        // only through flags, with no radio call. Otherwise a spoken hold-short
                        // instruction is issued.
                        if (request.queuePositionAcknowledged)
                        {
                            atcAI.AllowResetActions(aircraft);
                            DepartureEvaluationService.ApplyHoldShortFlags(aircraft);
                        }
                        else
                        {
                            return IssueHoldShortInstruction(
                                atcAI, aircraft, isProxy, result.OccupyingAircraft,
                                result.AnnouncedQueuePosition);
                        }
                        break;
                    case DepartureEvaluationService.DepartureAction.LineupAndWait:
                        {
                            // HandleRequest is not called here, so the request stays pending and
                            // is evaluated again on later calls.
                            var isCommand = DepartureEvaluationService.IsCommand(flags);
                            var script = new AircraftTakeoffLineupAndWaitScript(aircraft, atcAI, isProxy, isCommand);
                            atcAI.AllowResetActions(aircraft);
                            DepartureEvaluationService.ApplyLineupAndWaitFlags(aircraft, atcAI, runway);
                            return (true, script, aircraft);
                        }
                    case DepartureEvaluationService.DepartureAction.Backtrack:
                        {
                            var script = new BacktrackRunwayInstructionScript(aircraft, atcAI, isProxy);
                            DepartureEvaluationService.ApplyBacktrackFlags(aircraft, atcAI, runway);
                            atcAI.HandleRequest(x);
                            return (true, script, aircraft);
                        }
                    case DepartureEvaluationService.DepartureAction.ClearedForTakeoff:
                        {
                            // The wake from the last aircraft on this runway is passed into the
                            // clearance script.
                            var wake = DepartureEvaluationService.GetLastWakeOnRunway(atcAI, runway);
                            var isCommand = DepartureEvaluationService.IsCommand(flags);
                            var script = new TakeoffClearanceScript(aircraft, atcAI, isProxy, isCommand, wake);
                            DepartureEvaluationService.ApplyTakeoffClearanceFlags(aircraft, atcAI, runway, result.PointAlongRunway);
                            // AnnounceAircraft runs a second time, after the takeoff-clearance
                            // flags have been applied.
                            atcAI.AnnounceAircraft(aircraft);
                            atcAI.HandleRequest(x);
                            return (true, script, aircraft);
                        }
                    default:
                        // Safety net: if CanProceed is false but no special handler was triggered,
                        // issue hold short so the request doesn't resolve without an action.
                        if (!result.CanProceed && !flags.holdShortRunwayInstruction
                            && !flags.hasTakeoffClearance && !flags.lineupAndWaitInstruction)
                        {
                            // This mirrors the HoldShort case: hold short is silent after the
                            // queue acknowledgment and spoken before it.
                            if (request.queuePositionAcknowledged)
                            {
                                atcAI.AllowResetActions(aircraft);
                                DepartureEvaluationService.ApplyHoldShortFlags(aircraft);
                            }
                            else
                            {
                                return IssueHoldShortInstruction(
                                    atcAI, aircraft, isProxy, result.OccupyingAircraft,
                                    result.AnnouncedQueuePosition);
                            }
                        }
                        break;
                }
            }

            // No pending departure request produced a script on this pass.
            return (false, null, null);
        }

        /// <summary>
        /// Setting queuePositionAcknowledged here stops OnEvaluate from repeating the queue message
        /// for this request on later calls.
        /// </summary>
        private (bool, ScriptGenerator, Aircraft) IssueQueuePositionAcknowledgment(
            ControllerAI atcAI, TowerDepartureRequest request, Aircraft aircraft, bool isProxy, int queuePosition)
        {
            var script = new AircraftQueuePositionScript(aircraft, atcAI, isProxy, queuePosition);
            request.queuePositionAcknowledged = true;
            atcAI.AllowResetActions(aircraft);
            return (true, script, aircraft);
        }

        private (bool, ScriptGenerator, Aircraft) IssueHoldShortInstruction(
            ControllerAI atcAI, Aircraft aircraft, bool isProxy,
            Aircraft occupyingAircraft, int queueCount)
        {
            var script = new AircraftTakeoffHoldPositionScript(aircraft, atcAI, isProxy, occupyingAircraft, queueCount, false);
            atcAI.AllowResetActions(aircraft);
            DepartureEvaluationService.ApplyHoldShortFlags(aircraft);
            return (true, script, aircraft);
        }

        /// <summary>
        /// Each exclusion returns null rather than an empty list. An aircraft already holding
        /// short, lined up or cleared gets no new request action.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (aircraft.AircraftStateFlags.isLandingPhase) return null;
            if (!aircraft.AircraftData.IsOnGround) return null;
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) return null;
            if (aircraft.AircraftStateFlags.hasTakeoffClearance) return null;
            if (aircraft.AircraftStateFlags.lineupAndWaitInstruction) return null;
            if (aircraft.AircraftStateFlags.holdShortRunwayInstruction) return null;
            if (aircraft.FlightPlan.holdForRelease) return null;

            var action = new TowerDepartureRequestAction(aircraft, commonData);
            return new List<PlayerAction>() { action };
        }
    }
}
