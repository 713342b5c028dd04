/*
 * Top-level parked state whose entry transition depends on the aircraft's history. A landed
 * aircraft goes to landed-park, leaves its tuned controller, loses its spline, is marked at
 * destination and raises the turnaround event. An aircraft with no taxi path also goes to
 * landed-park, and any other aircraft goes back to the clearance state. It then clears the
 * assigned runway, and at the player airport also clears the aircraft's taxi blockers and runway
 * occupancy. The aircraft stays marked as parked until exit.
 */
using Debugging;

namespace TrafficAI
{
    public class TrafficParkedState : TrafficLogicTopStateBase
    {
        public override FlightState FlightState { get; protected set; } = FlightState.Parked;

        public TrafficParkedState(TrafficLogicController logicController) : base(logicController)
        {
        }


        public override void OnEnter()
        {
            if (aircraft.AircraftStateFlags.hasLanded)
            {
                aircraft.AircraftData.TrafficInjector.AircraftToLandedParkState(aircraft);

                // The unregister call is skipped when no controller is tuned.
                if(aircraft.TunedControllerAI)
                    aircraft.TunedControllerAI.UnregisterAircraft(aircraft);

                aircraft.AILogicController.SplineController.DestroySpline();

                aircraft.AircraftData.SetTrafficAtDestination(true);
                aircraft.AircraftData.TrafficManager.onTrafficTurnaround.Invoke(aircraft);
            }
            else if (aircraft.AircraftStateFlags.hasNoTaxiPath)
            {
                aircraft.AircraftData.TrafficInjector.AircraftToLandedParkState(aircraft);
            }
            else
            {
                aircraft.AircraftData.TrafficInjector.AircraftToClearanceState(aircraft);
            }

            aircraft.AircraftStateFlags.assignedRunway = string.Empty;

            // Clear taxi blockers and runway occupant when aircraft arrives at gate.
            var airport = aircraft.ReturnClosestAirport();
            if (airport != null && airport.isPlayerAirport)
            {
                airport.airportInstance.TaxiManager.ClearTaxiBlockers(aircraft);
                airport.airportInstance.RunwayController.CleanupOnAircraftRemoval(aircraft);
            }

            aircraft.AircraftData.SetIsParked(true);
        }

        public override void OnExit()
        {
            aircraft.AircraftData.SetIsParked(false);
        }
    }
}
