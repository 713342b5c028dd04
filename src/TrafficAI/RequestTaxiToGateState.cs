/*
 * Handles a landed traffic aircraft asking for a gate. On entry it removes the aircraft unless its
 * closest airport exists and is the player airport, and clears go-around state. It then tunes
 * ground, else tower, or with neither marks taxi instructions as given and goes straight to Taxi.
 * Each tick it continues only once the controller is on the chosen frequency and
 * ReturnAircraftAnnounced is false. It then marks the aircraft landed, turns its lights off,
 * assigns a gate once and submits the taxi-to-gate request once before handing over to
 * WaitTaxiToGateInstructionState.
 */
using AICommunicationSystem.IFR;
using UnityEngine;

namespace TrafficAI
{
    public class RequestTaxiToGateState : TrafficLogicStateBase
    {
        TrafficSplineController SplineController => logicController.SplineController;
        TaxiReservationSystem reservationSystem => CurrentAirport.airportInstance.ReservationSystem;
        IStateMachine parentStateMachine;

        // Which ground-ish frequency the aircraft is currently tuned to.
        // None == no ground or tower facility present — procedures are treated
        // as pre-authorized.
        Frequency tuningToFrequency;

        public RequestTaxiToGateState(IStateMachine parent, TrafficLogicController logicController) : base(logicController)
        {
            parentStateMachine = parent;
        }

        public override void OnEnter()
        {
            aircraft.AircraftData.SetIsOnGround(true);

            // Announce ground / tower section to ATC
            var airport = aircraft.ReturnClosestAirport();
            if (airport == null)
            {
                aircraft.Remove(true);
                EventLogger.Log("[Ground] Aircraft (" + aircraft.AircraftData.Callsign + ") trying to tune ground/tower, but no closest airport is found! Removing aircraft.", false);
                return;
            }

            if (!airport.isPlayerAirport)
            {
                aircraft.Remove(true);
                EventLogger.Log("[Ground] Aircraft (" + aircraft.AircraftData.Callsign + ") is entering taxi state on a non instanced airport! Removing aircraft.", false);
                return;
            }

            var flags = aircraft.AircraftStateFlags;

            flags.ResetGoAroundState();
            // TrafficFlightState pushes RequestTaxiToGateState only while this flag is false, so
            // setting it stops that push from repeating.
            flags.clearOfRunwayLanding = true;

            // Prefer ground frequency, fall back to tower.
            if (airport.hasGroundFrequency)
            {
                tuningToFrequency = Frequency.Ground;
                // The tune result is ignored here; OnTick's frequency check holds progress until
                // the controller on that frequency is tuned.
                logicController.TryTuneController(Frequency.Ground);
                return;
            }

            if (airport.hasTowerFrequency)
            {
                tuningToFrequency = Frequency.Tower;
                logicController.TryTuneController(Frequency.Tower);
                return;
            }

            tuningToFrequency = Frequency.None;
            // With no ground or tower facility there is nobody to request from, so instructions
            // are treated as already given.
            flags.hasTaxiInstructions = true;
            logicController.PushFlightState(FlightState.Taxi);
        }

        public override void OnTick()
        {
            // The last position is stored on every tick, including ticks that return early below.
            logicController.VelocityController.StoreLastPosition(transform.position);

            var flags = aircraft.AircraftStateFlags;

            // Wait for tuned controller to be ready before announcing
            if (!aircraft.TunedControllerAI)
                return;

            // Allow announcements while tuned to ground OR tower (if ground is missing)
            if (tuningToFrequency == Frequency.Ground &&
                aircraft.TunedControllerAI.CommDetails.frequency != Frequency.Ground)
                return;

            if (tuningToFrequency == Frequency.Tower &&
                aircraft.TunedControllerAI.CommDetails.frequency != Frequency.Tower)
                return;

            // Let tuned controller take responsibility before posting an ATC message.
            if (aircraft.TunedControllerAI.ReturnAircraftAnnounced(aircraft)) return;

            // Make sure aircraft has status is set as landed so it appears correctly in leaderboards
            if (!aircraft.AircraftStateFlags.hasLanded)
                aircraft.AircraftStateFlags.hasLanded = true;

            // Turn off landing and strobe lights after landing
            if (aircraft.AircraftData.InSim)
            {
                aircraft.AircraftData.TrafficInjector.UpdateAircraftLandingLights(aircraft, false);
                aircraft.AircraftData.TrafficInjector.UpdateAircraftStrobeLights(aircraft, false);
            }
            aircraft.AircraftData.SetIsLandingLightOn(false);

            if (!flags.gateAssignmentComplete)
            {
                GateDetails assignedGate = null;

                // The gate search is centred on the flight plan's destination park position, or on
                // the aircraft's current position when that equals invalidCoord. The accuracy flag
                // comes from the flight plan.
                assignedGate = aircraft.TunedControllerAI.Airport.airportInstance.GateController.AssignGateByPositionTraffic(aircraft,
                    logicController.CommonData, false, false, aircraft.FlightPlan.TrafficDestinationParkPosition.Equals(WorldCoordinate.invalidCoord) ? aircraft.WorldPosition.worldCoord : aircraft.FlightPlan.TrafficDestinationParkPosition, 
                    true, false, aircraft.FlightPlan.TrafficDestinationParkPositionAccurate);
                // Once a gate is stored, gateAssignmentComplete skips the search on later ticks. A
                // failed search removes the aircraft instead.
                if (assignedGate != null)
                {
                    flags.assignedGate = assignedGate;
                    flags.gateAssignmentComplete = true;
                }
                else
                {
                    // No gate to taxi to — remove the aircraft.
                    EventLogger.Log($"[Traffic] {aircraft.AircraftData.TrafficExternalId}: could not find a gate for parking - removing", true);
                    aircraft.Remove(true);
                    return;
                }
            }

            if (flags.taxiToGateRequestSubmitted) return;
            // The flag is set only after a successful submit, so the request goes out once and a
            // failed submit is retried on the next tick.
            if (!logicController.TrySubmitRequestNoAction<TaxiToAssignedGateRequestAction>()) return;
            flags.taxiToGateRequestSubmitted = true;
            parentStateMachine.PushSubstate<WaitTaxiToGateInstructionState>();
        }
    }
}
