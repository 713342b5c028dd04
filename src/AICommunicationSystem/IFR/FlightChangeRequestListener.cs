/*
 * Turns the controller's pending pilot requests into evaluator scripts and builds the list of
 * requests a player may make. OnEvaluate takes the first pending request of a known type, marks it
 * handled on the controller and returns the matching evaluator script for that aircraft; pending
 * requests of other types are passed over. ReturnRequestActions offers a departure runway change
 * on the ground before line-up or takeoff clearance, on clearance or ground frequency. Airborne,
 * it offers direct-to, altitude, arrival runway and approach change requests, on any frequency but
 * clearance, once the aircraft can be handled and has been announced.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/General/Flight Change Request Listener")]
    public class FlightChangeRequestListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Only one request is processed per call, since every matched branch returns.
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var request = atcAI.PendingRequests[i];

                if (request is AltitudeChangeRequest)
                {
                    var script = new RequestAltitudeChangeEvaluatorScript(request.Aircraft, atcAI, isProxy);
                    // Only altitude and direct-to evaluations are marked to try CPDLC handling;
                    // the runway and approach evaluators are not.
                    script.SetTryHandleAsCPDLC();

                    //Handled request doesnt mean it has been approved
                    atcAI.HandleRequest(request);

                    return (true, script, request.Aircraft);
                }

                if (request is DirectToFixRequest)
                {
                    var script = new RequestDirectToFixEvaluatorScript(request.Aircraft, atcAI, isProxy, false, false);
                    script.SetTryHandleAsCPDLC();

                    //Handled request doesnt mean it has been approved
                    atcAI.HandleRequest(request);

                    return (true, script, request.Aircraft);
                }

                if (request is RunwayChangeRequest)
                {
                    var script = new RequestRunwayChangeEvaluatorScript(request.Aircraft, atcAI, isProxy, false, false);

                    //Handled request doesnt mean it has been approved
                    atcAI.HandleRequest(request);

                    return (true, script, request.Aircraft);
                }

                if (request is DifferentDepartureRunwayRequest)
                {
                    // A different-departure-runway request uses the same evaluator as an arrival
                    // runway change.
                    var script = new RequestRunwayChangeEvaluatorScript(request.Aircraft, atcAI, isProxy, false, false);

                    //Handled request doesnt mean it has been approved
                    atcAI.HandleRequest(request);

                    return (true, script, request.Aircraft);
                }

                if (request is ApproachChangeRequest)
                {
                    var changeRequested = request.Aircraft;
                    var script = new RequestApproachChangeEvaluatorScript(changeRequested, atcAI, isProxy, false, false);
                    
                    //Handled request doesnt mean it has been approved
                    atcAI.HandleRequest(request);

                    return (true, script, request.Aircraft);
                }
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            // Non-player aircraft get null rather than an empty list.
            if (!aircraft.IsPlayer)
                return null;

            var aircraftState = aircraft.AircraftStateFlags;
            var playerActions = new List<PlayerAction>();

            // On the ground, the departure runway change is offered only with no takeoff
            // clearance, no line-up-and-wait, outside the landing phase, and on clearance or
            // ground frequency.
            if (aircraft.AircraftData.IsOnGround)
            {
                if (!aircraftState.hasTakeoffClearance)
                {
                    if (!aircraftState.lineupAndWaitInstruction)
                    {
                        if (!aircraftState.isLandingPhase)
                        {
                            if (atcAI.CommDetails.frequency == Frequency.Clearance || atcAI.CommDetails.frequency == Frequency.Ground)
                            {
                                var depRunwayChange = new RequestDepartureRunwayChangeAction(aircraft, commonData, atcAI);
                                playerActions.Add(depRunwayChange);
                            }
                        }
                    }
                }
            }
            else 
            {
                // Airborne on clearance frequency yields an empty list, while an aircraft the
                // controller cannot handle or has not announced yields null.
                if(atcAI.CommDetails.frequency != Frequency.Clearance)
                {
                    if (!atcAI.ReturnAircraftCanBeHandled(aircraft))
                        return null;

                    if (!atcAI.ReturnAircraftAnnounced(aircraft))
                        return null;

                    var courseToFix = new DirectToFixRequestAction(aircraft, commonData);
                    var altitudeRequest = new ChangeAltitudeRequestAction(aircraft, commonData);
                    var runwayChange = new RequestArrivalRunwayChangeAction(aircraft, commonData); 
                    var approachChange = new RequestApproachChange(aircraft, commonData);

                    playerActions.Add(courseToFix);
                    playerActions.Add(altitudeRequest);
                    playerActions.Add(runwayChange);
                    playerActions.Add(approachChange);
                }
            }

            // May be empty, for example on the ground after takeoff clearance.
            return playerActions;
        }
    }
}
