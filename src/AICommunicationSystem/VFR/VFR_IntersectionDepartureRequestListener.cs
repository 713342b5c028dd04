/*
 * Answers a pending intersection departure request and builds the player's intersection departure
 * menu. An aircraft that already holds a VFR clearance, circuit or departure intent, or a US
 * departure clearance gets taxi instructions to a chosen intersection, or the intersection choice
 * script when no intersection is fixed yet. Any other aircraft is marked "PENDING" and sent
 * through the regional taxi request script, so its intent is gathered first. The menu side offers
 * a single request action, or, while the sub-menu flag is set, either intent choices or one entry
 * per available intersection.
 */
using AICommunicationSystem;
using AICommunicationSystem.IFR;
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Ground AI listener for VFR aircraft to request intersection departures.
    /// Handles the listener for taxi-to-intersection requests.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Ground/Intersection Departure Request Listener")]
    public class VFR_IntersectionDepartureRequestListener : AITaskBase
    {
        /// <summary>
        /// Only the first VFR_IntersectionDepartureRequest in PendingRequests is handled per
        /// evaluation; other request types are passed over.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var request = atcAI.PendingRequests[i];
                var aircraft = request.Aircraft;

                if (request is VFR_IntersectionDepartureRequest)
                {
                    ScriptGenerator script;
                    // This four-flag test matches hasVfrDepartureOrCircuits in
                    // ReturnRequestActions, so the reply and the menu agree on whether intent is
                    // already known.
                    if(aircraft.AircraftStateFlags.hasVFRClearance || aircraft.AircraftStateFlags.lookingForVFRCircuits || aircraft.AircraftStateFlags.lookingForVFRDeparture || aircraft.AircraftStateFlags.usVfrDepartureClearanceIssued)
                    {
                        // Taxi can be issued only when an intersection is actually named; a null,
                        // empty or "PENDING" value falls through to the choice script.
                        if (aircraft.AircraftStateFlags.isIntersectionDeparture && !string.IsNullOrEmpty(aircraft.AircraftStateFlags.requestedIntersectionIcao) && aircraft.AircraftStateFlags.requestedIntersectionIcao != "PENDING")
                        {
                            aircraft.AircraftStateFlags.hasTaxiInstructions = true;
                            script = new TaxiToRunwayInstructionScript(aircraft, atcAI, isProxy, true);
                        }
                        else
                        {
                            // Target intersection not yet known (e.g. voice said "request intersection"); go to intersection choice.
                            string runwayName = aircraft.FlightPlan.planDepartRunway;
                            // The intersection list may be null if the airport instance or its
                            // intersection manager is missing, and it is passed to the choice
                            // script as is.
                            var availableIntersections = atcAI.Airport.airportInstance?.IntersectionManager?.GetIntersectionsForAircraft(runwayName, aircraft);
                            script = new VFR_IntersectionChoiceScript(aircraft, atcAI, isProxy, availableIntersections);
                        }
                    }
                    else
                    {
                        // "PENDING" records that an intersection was asked for before intent was
                        // known; VFR_TaxiRequestListener checks this marker and opens the
                        // intersection choice once intent has been given.
                        aircraft.AircraftStateFlags.requestedIntersectionIcao = "PENDING";
                        switch (atcAI.VFRAIRegion)
                        {
                            case ControllerAI.AIRegion.US:
                                script = new US_VFR_RequestTaxiScript(aircraft, atcAI, isProxy, false);
                                break;
                            case ControllerAI.AIRegion.UK:
                                script = new UK_VFR_RequestTaxiScript(aircraft, atcAI, isProxy, false);
                                break;
                            case ControllerAI.AIRegion.AU:
                                script = new AU_VFR_RequestTaxiScript(aircraft, atcAI, isProxy, false);
                                break;
                            default:
                                // An unknown region is logged and returns a null script, but the
                                // request is still announced and handled below, so it leaves the
                                // queue.
                                EventLogger.Log("[VFR - Debug] VFR_IntersectionDepartureRequestListener: Error.. unknown AI Region supplied", true);
                                script = null;
                                break;
                        }
                    }

                    // The request is removed through HandleRequest only after the script is built,
                    // and the aircraft is returned with the script so the caller can run it.
                    atcAI.AnnounceAircraft(aircraft);
                    atcAI.HandleRequest(request);
                    return (true, script, aircraft);
                }
            }

            return (false, null, null);
        }

        /// <summary>
        /// Offers intersection actions only to a ground aircraft at this airport with a departure
        /// runway, no taxi instructions yet, no intersection departure already set, no descent
        /// instruction and not landing.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            if (aircraft.AircraftStateFlags.hasDescentInstruction) return null;
            if (aircraft.AircraftStateFlags.isLandingPhase) return null;
            
            if (aircraft.AircraftData.IsOnGround == false) return null;
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) return null;
            if (aircraft.AircraftStateFlags.hasTaxiInstructions) return null;
            if (aircraft.AircraftStateFlags.isIntersectionDeparture) return null;
            
            // Must have a departure runway
            string runwayName = aircraft.FlightPlan.planDepartRunway;
            if (string.IsNullOrEmpty(runwayName)) return null;
            
            var availableIntersections = atcAI.Airport.airportInstance?.IntersectionManager?.GetIntersectionsForAircraft(runwayName, aircraft);
            // An empty intersection list for the runway hides the menu, so no intersection option
            // appears where none can be flown.
            if (availableIntersections == null || availableIntersections.Count == 0) return null;

            bool hasVfrDepartureOrCircuits = aircraft.AircraftStateFlags.hasVFRClearance || aircraft.AircraftStateFlags.lookingForVFRCircuits ||
                                             aircraft.AircraftStateFlags.lookingForVFRDeparture ||
                                             aircraft.AircraftStateFlags.usVfrDepartureClearanceIssued;

            // The sub-menu flag switches between the single request entry and a second-level list
            // that ends in a cancel action.
            if (aircraft.AircraftStateFlags.showIntersectionIntentionSubMenu)
            {
                if (hasVfrDepartureOrCircuits)
                {
                    var intersectionActions = new List<PlayerAction>();
                    // Choices are numbered from 1 in the order the intersection manager returns;
                    // for three intersections the numbers are 1, 2, 3, and cancel comes last.
                    int actionIdx = 1;
                    foreach (var int_point in availableIntersections)
                    {
                        intersectionActions.Add(new VFR_IntersectionDepartureChoiceAction(aircraft, commonData, int_point, actionIdx++));
                    }
                    intersectionActions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                    return intersectionActions;
                }

                bool isUS = atcAI.VFRAIRegion == ControllerAI.AIRegion.US;
                // The US wording uses "closed traffic" and other regions use "circuits"; only the
                // first intent entry gets the regional taxi label.
                string circuitActionLabel = isUS ? "Intersection: Closed Traffic" : "Intersection: Circuits";
                string circuitTaxiLabel = isUS ? "for closed traffic" : "for circuits";

                var ffIntentActions = new List<PlayerAction>
                {
                    new VFR_IntersectionIntentionAction(aircraft, commonData, VFR_IntersectionIntentionAction.IntersectionIntention.Circuits,
                        circuitActionLabel, 1, circuitTaxiLabel),
                    new VFR_IntersectionIntentionAction(aircraft, commonData, VFR_IntersectionIntentionAction.IntersectionIntention.Departure,
                        "Intersection: Departure", 2, "for circuits")
                };
                if (isUS)
                {
                    // Flight following is offered only when the airport has an approach frequency
                    // or a US en-route approach handoff can be found for this aircraft.
                    bool ffOffered = atcAI.Airport.hasApproachFrequency ||
                        VFR_ServiceCoverageMonitorListener.TryGetUsEnRouteApproachHandoff(aircraft, atcAI, out _, out _, out _, excludeDestination: false);
                    if (ffOffered)
                    {
                        ffIntentActions.Add(new VFR_IntersectionIntentionAction(aircraft, commonData, VFR_IntersectionIntentionAction.IntersectionIntention.DepartureWithFF,
                            "Intersection: Departure w/ Flight Following", 3, "for circuits"));
                    }
                }
                // Cancel is added after the optional flight-following entry, so it is always the
                // final item in the list.
                ffIntentActions.Add(new VFR_CancelSubMenuAction(aircraft, commonData));
                return ffIntentActions;
            }
            else
            {
                // With the sub-menu closed, only the opening request action is shown, whether or
                // not intent is known.
                var actions = new List<PlayerAction>
                {
                    new VFR_IntersectionDepartureRequestAction(aircraft, commonData)
                };
                return actions;
            }
        }
    }
}
