/*
 * Turns a pending VFR arrival taxi request into a ground-controller reply, and builds the menu
 * actions for it. OnEvaluate scans the controller's pending requests and takes the first
 * VFR_ArrivalTaxiRequest. If the request's intentions are validated,
 * BuildValidatedArrivalTaxiScript picks the script from the aircraft's state; otherwise a
 * region-specific request script is built. The aircraft is announced and the request handled
 * before returning, so one call acts on at most one request. ReturnRequestActions shows the menu
 * only to an aircraft that has landed here without taxi instructions, and switches to an intention
 * sub-menu when the aircraft's flag asks for it.
 */
using System;
using System.Collections.Generic;
using AICommunicationSystem.IFR;
using UnityEngine;
using Random = UnityEngine.Random;

namespace AICommunicationSystem.VFR {
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Ground/VFR Arrival Taxi Request Listener")]
    public class VFR_ArrivalTaxiRequestListener : AITaskBase {
        public override (
            bool,
            ScriptGenerator,
            Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy) {
            // The loop returns on the first matching request, so any later arrival taxi requests
            // wait for the next evaluation.
            for (int i = 0; i < atcAI.PendingRequests.Count; i++) {
                AtcRequestBase request = atcAI.PendingRequests[i];
                Aircraft aircraft = request.Aircraft;
                AircraftStateFlags aircraftState = aircraft.AircraftStateFlags;

                if (!(request is VFR_ArrivalTaxiRequest))
                    continue;

                ScriptGenerator newScript = null;
                // Without validated intentions the aircraft first gets the region's phrasing for a
                // taxi request; with them, the reply follows from the aircraft's state flags.
                if (((VFR_ArrivalTaxiRequest)request).IntentionsValidated) {
                    newScript = BuildValidatedArrivalTaxiScript(aircraft, atcAI, isProxy);
                }
                else {
                    switch (atcAI.VFRAIRegion) {
                        case ControllerAI.AIRegion.US:
                            newScript = new US_VFR_ArrivalRequestTaxiScript(aircraft, atcAI, isProxy, false);
                            break;
                        case ControllerAI.AIRegion.UK:
                            newScript = new UK_VFR_ArrivalRequestTaxiScript(aircraft, atcAI, isProxy, false);
                            break;
                        case ControllerAI.AIRegion.AU:
                            newScript = new AU_VFR_ArrivalRequestTaxiScript(aircraft, atcAI, isProxy, false);
                            break;
                        default:
                            EventLogger.Log("[VFR - Debug] VFR_ArrivalTaxiRequestListener: Error.. unknown AI Region supplied");
                            break;
                    }
                }

                // Announcing and handling run before returning, whichever branch built the script.
                atcAI.AnnounceAircraft(aircraft);
                atcAI.HandleRequest(request);

                return (true, newScript, aircraft);

            }

            return (false, null, null);
        }

        /// <summary>
        /// Priority runs circuits or departure first, then a completed gate assignment, then the
        /// gate evaluator. Every branch sets hasTaxiInstructions, and that flag is what makes
        /// ReturnRequestActions stop offering the taxi request.
        /// </summary>
        internal static ScriptGenerator BuildValidatedArrivalTaxiScript(Aircraft aircraft, ControllerAI atcAI, bool isProxy) {
            AircraftStateFlags aircraftState = aircraft.AircraftStateFlags;
            // An aircraft that wants to fly again is reset for circuit re-entry and its gate
            // assignment cleared, so it is taxied to a runway rather than a gate.
            if (aircraftState.lookingForVFRDeparture || aircraftState.lookingForVFRCircuits) {
                aircraftState.ResetForCircuitReEntry();
                aircraftState.hasTaxiInstructions = true;
                aircraftState.gateAssignmentComplete = false;
                aircraftState.assignedGate = null;
                // The planned departure runway is kept only if it names a runway at this airport.
                // An empty value, or an identifier not in atcAI.Airport.runways, is replaced by
                // the airport's pick for this aircraft.
                if (string.IsNullOrEmpty(aircraft.FlightPlan.planDepartRunway)
                    || !atcAI.Airport.runways.Exists(r => r.runwayIdentifier == aircraft.FlightPlan.planDepartRunway))
                    aircraft.FlightPlan.planDepartRunway = atcAI.Airport.GetDepartureRunwayForAircraft(
                        aircraft, atcAI.CommonData.PlayerData);
                return new TaxiToRunwayInstructionScript(aircraft, atcAI, isProxy, false);
            }

            if (aircraftState.gateAssignmentComplete) {
                aircraftState.hasTaxiInstructions = true;
                return new TaxiToGateInstructionFinal(aircraft, atcAI, isProxy, false);
            }

            aircraftState.hasTaxiInstructions = true;
            // With no gate yet, the evaluator script is built with both trailing flags true,
            // unlike the other scripts here.
            return new TaxiToGateEvaluatorScript(aircraft, atcAI, isProxy, true, true);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI,
            CommonData commonData) {
            // Each check returns null, meaning no action is offered: the aircraft must be in its
            // landing phase, landed, on the ground at this controller's airport and not yet
            // holding taxi instructions.
            if (!aircraft.AircraftStateFlags.isLandingPhase)
                return null;
            if (!aircraft.AircraftStateFlags.hasLanded)
                return null;
            if (!aircraft.AircraftData.IsOnGround)
                return null;
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft))
                return null;
            if (aircraft.AircraftStateFlags.hasTaxiInstructions)
                return null;

            // The sub-menu lists three intentions numbered 1 to 3 plus a cancel entry; only the
            // circuits label and phrase change by region, with US controllers using closed
            // traffic.
            if (aircraft.AircraftStateFlags.showArrivalIntentionSubMenu) {
                bool isUs = atcAI.VFRAIRegion == ControllerAI.AIRegion.US;
                string circuitsLabel = isUs ? "Closed Traffic" : "Circuits";
                string circuitsPhrase = isUs ? "for closed traffic" : "for circuits";
                return new List<PlayerAction> {
                    new VFR_ArrivalIntentionAction(aircraft, commonData,
                        VFR_ArrivalIntentionAction.ArrivalIntention.Parking, "Taxi to Parking", 1, "for circuits"),
                    new VFR_ArrivalIntentionAction(aircraft, commonData,
                        VFR_ArrivalIntentionAction.ArrivalIntention.Circuits, circuitsLabel, 2, circuitsPhrase),
                    new VFR_ArrivalIntentionAction(aircraft, commonData,
                        VFR_ArrivalIntentionAction.ArrivalIntention.Departure, "VFR Departure", 3, "for circuits"),
                    new VFR_CancelSubMenuAction(aircraft, commonData)
                };
            }
            // Without the sub-menu flag, a single taxi request action is offered.
            return new List<PlayerAction> {
                new VFR_ArrivalTaxiRequestAction(aircraft, commonData)
            };
        }
    }
}
