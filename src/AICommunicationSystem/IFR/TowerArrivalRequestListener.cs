/*
 * Handles an IFR arrival's first call to tower. OnEvaluate takes the first pending
 * TowerArrivalRequest, announces the aircraft, puts it into the landing phase with clearance reset
 * and marks the request handled. It then runs a chain of runway and VFR circuit checks on the
 * assigned runway. If all of them pass it grants landing clearance and returns
 * LandingClearanceScript; otherwise it returns TowerLandingContinueScript, and
 * TowerLandingHandlerListener can clear the aircraft later because isLandingPhase is now set.
 * ReturnRequestActions offers the call to an airborne aircraft that has a descent instruction, is
 * at this airport and has not been announced.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Tower/Arrival Request Listener")]
    public class TowerArrivalRequestListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var atcRequest = atcAI.PendingRequests[i];
                if (!(atcRequest is TowerArrivalRequest)) continue;

                Aircraft aircraftToAssign = atcRequest.Aircraft;

                var stateFlags = aircraftToAssign.AircraftStateFlags;

                atcAI.AnnounceAircraft(aircraftToAssign);

                // Clearance is reset so that whichever path follows starts from an uncleared
                // state.
                stateFlags.hasLandingClearance = false;
                stateFlags.isLandingPhase = true;

                string assignedRunwayId = stateFlags.assignedRunway;
                atcAI.HandleRequest(atcRequest);

                // True here means the arrival may be cleared to land; each later check can only
                // turn it false. At a non-player airport every check yields true, so clearance is
                // granted there. First check: the runway controller reports no aircraft taking off
                // or landing (the query returns null).
                var shouldDelayLandingCheck =
                    atcAI.Airport.isPlayerAirport
                        ? atcAI.Airport.airportInstance.RunwayController.ReturnHasAircraftTakingOffOrLanding(assignedRunwayId, aircraftToAssign) == null
                        : true;

                if (shouldDelayLandingCheck)
                {
                    // Second check, run only if the first passed: no aircraft listed on the
                    // runway.
                    shouldDelayLandingCheck = atcAI.Airport.isPlayerAirport
                                              ? atcAI.Airport.airportInstance.RunwayController.ReturnAllAircraftOnRunwayById(assignedRunwayId, aircraftToAssign).Count == 0
                                              : true;
                }

                if (shouldDelayLandingCheck && atcAI.Airport.isPlayerAirport)
                {
                    // Third check: the runway controller does not report an aircraft cleared to
                    // land on this runway.
                    shouldDelayLandingCheck =
                        !atcAI.Airport.airportInstance.RunwayController.HasAircraftClearedToLand(
                            assignedRunwayId, aircraftToAssign);
                }

                if (shouldDelayLandingCheck && atcAI.Airport.isPlayerAirport)
                {
                    var cm = atcAI.Airport.airportInstance?.CircuitManager;
                    if (cm != null)
                    {
                        // The first circuit aircraft that is not null, not this arrival and
                        // neither extending downwind nor orbiting withholds clearance and sets
                        // delayedForVfrCircuit. The landing handler clears that flag and resets
                        // speeds once the circuit no longer blocks.
                        var circuitTraffic = cm.GetCircuitAircraft(assignedRunwayId);
                        for (int ci = 0; ci < circuitTraffic.Count; ci++)
                        {
                            var cs = circuitTraffic[ci];
                            if (cs.Aircraft == null || cs.Aircraft == aircraftToAssign) continue;
                            var csFlags = cs.Aircraft.AircraftStateFlags;
                            // Circuit traffic that is extending downwind or orbiting does not
                            // hold up the arrival; any other circuit aircraft does.
                            if (csFlags.isExtendingDownwind || csFlags.isOrbiting) continue;

                            shouldDelayLandingCheck = false;
                            stateFlags.delayedForVfrCircuit = true;
                            break;
                        }
                    }
                }

                if (shouldDelayLandingCheck && atcAI.Airport.isPlayerAirport
                                            && atcAI.Airport.airportInstance.RunwayController.HasVfrDepartureWaiting(assignedRunwayId))
                {
                    // The distance is measured from the airport's coordinate, not the threshold.
                    // Example: a VFR departure is waiting and the arrival is 7 miles out, so
                    // clearance is withheld and the aircraft is flagged; at 4 miles it would still
                    // be cleared.
                    float nmToRunway = TransformUtilities.WorldCoordDistanceMilesFloat(
                        atcAI.Airport.WorldCoord, aircraftToAssign.WorldPosition.worldCoord);
                    if (nmToRunway > 5f)
                    {
                        shouldDelayLandingCheck = false;
                        stateFlags.delayedForVfrCircuit = true;
                    }
                }

                if (shouldDelayLandingCheck)
                {
                    var clearanceScript = new LandingClearanceScript(aircraftToAssign, atcAI, isProxy, false);
                    // Setting the flag makes the landing handler skip its own clearance branch for
                    // this aircraft.
                    stateFlags.hasLandingClearance = true;

                    return (true, clearanceScript, aircraftToAssign);
                }
                else
                {
                    // hasLandingClearance stays false, so the landing handler decides clearance
                    // once the aircraft is within its clearance distance.
                    var towerLanding = new TowerLandingContinueScript(aircraftToAssign, atcAI, isProxy, false);
                    return (true, towerLanding, aircraftToAssign);
                }
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI,
            CommonData commonData)
        {
            // The arrival call is offered only after descent, in the air, for this airport, and
            // only before the aircraft has been announced.
            if (!aircraft.AircraftStateFlags.hasDescentInstruction) return null;
            if (aircraft.AircraftData.IsOnGround) return null;
            if (!atcAI.ReturnIsAircraftAtThisAirport(aircraft)) return null;
            if (atcAI.ReturnAircraftAnnounced(aircraft)) return null;

            return new List<PlayerAction>()
            {
                new TowerArrivalRequestAction(aircraft, commonData),
            };
        }
    }
}
