/*
 * Substates that drive taxi-phase communications. One submits the taxi request once and advances
 * when instructions arrive. The other sets flaps, then moves to waiting for takeoff clearance
 * after tuning tower or when the flight holds for release.
 */
using System;
using UnityEngine;
using AICommunicationSystem.IFR;

namespace TrafficAI
{
    public class RequestTaxiInstructionsState : TrafficLogicStateBase
    {
        private IStateMachine parentStateMachine;

        public RequestTaxiInstructionsState(
            IStateMachine parentStateMachine,
            TrafficLogicController logicController) : base(logicController) 
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnTick()
        {
            logicController.VelocityController.StoreLastPosition(transform.position);
            if(logicController.DebugIgnoreComms)
            {
                // With comms ignored, instructions are treated as received and taxi starts at
                // once.
                Flags.hasTaxiInstructions = true;
                Flags.taxiToRunwayRequestSubmitted = true;
                parentStateMachine.PushSubstate<TaxiState>();
                return;
            }
            // Handle led out FSM for pushback and AC forced push instructions
            if (Flags.hasTaxiInstructions)
            {
                parentStateMachine.PushSubstate<TaxiState>();
                if (aircraft.AircraftData.InSim)
                {
                    aircraft.AircraftData.TrafficInjector.AircraftForceAlt(aircraft.AircraftData.SimObjectId, 0);
                }
                return;
            }

            // Set only after a successful submission, so the request goes out once and the next
            // tick moves to waiting.
            if (Flags.taxiToRunwayRequestSubmitted)
            {
                // Go to waiting for instructions state
                parentStateMachine.PushSubstate<WaitingForTaxiInstructionsState>();
                return;
            }

            if (CurrentAirport == null)
                return;

            // Try to submit the request
            if (!logicController.TrySubmitRequestAction<TaxiToRunwayRequestAction>())
                return; // Keep waiting until request submitted
            
            Flags.taxiToRunwayRequestSubmitted = true;
        }
    }

    public class SwitchToTowerTaxiState : TrafficLogicStateBase
    {
        private IStateMachine parentStateMachine;

        public SwitchToTowerTaxiState(IStateMachine parentStateMachine, TrafficLogicController logicController) : base(logicController) 
        {
            this.parentStateMachine = parentStateMachine;
        }
        public override void OnTick()
        {
            // Set flaps position to 0 upon switching to tower
            if(aircraft.AircraftData.InSim)
                aircraft.AircraftData.TrafficInjector.AircraftFlapsSet(aircraft);

            // The flaps step repeats on every tick while this substate is active.
            aircraft.AircraftData.SetIsFlapsSet(true);

            // Can't switch yet if not handed off
            if (CurrentAirport.hasTowerFrequency && !Flags.handedOffTower)
                return;

            // Change to tower frequency and change state where it waits for takeoff clearance
            if(logicController.TryTuneTower())
            {
                parentStateMachine.PushSubstate<WaitingForTakeoffClearanceState>();
                return;
            }
            
            // If tower cannot be tuned, only hold-for-release flights move on; others retry next
            // tick.
            if (aircraft.FlightPlan.holdForRelease)
            {
                parentStateMachine.PushSubstate<WaitingForTakeoffClearanceState>();
            }
        }
    }
}
