/*
 * Waits after a taxi request until instructions arrive and the exchange carrying them completes,
 * then pushes TaxiState.
 */
using UnityEngine;

namespace TrafficAI
{
    public class WaitingForTaxiInstructionsState : TrafficLogicStateBase
    {
        // Properties
        private IStateMachine parentStateMachine;

        private TrafficSplineController SplineController => logicController.SplineController;

        // Constructor
        public WaitingForTaxiInstructionsState(IStateMachine parentStateMachine, TrafficLogicController logicController) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        // Methods
        public override void OnTick()
        {
            logicController.VelocityController.StoreLastPosition(transform.position);
            if (logicController.DebugIgnoreComms)
            {
                Flags.hasTaxiInstructions = true;
                Flags.taxiToRunwayRequestSubmitted = true;
                parentStateMachine.PushSubstate<TaxiState>();
                // For aircraft in the sim, the injector's AircraftForceAlt is called with 0.0 for
                // this SimObjectId before the state returns.
                if(aircraft.AircraftData.InSim)
                {
                    this.aircraft.AircraftData.TrafficInjector.AircraftForceAlt(this.aircraft.AircraftData.SimObjectId, 0.0);
                }
                return;
            }

            SplineController.OnSplineIdle();

            // Three gates are checked in order: instructions held, communication started,
            // completion consumed. Any unmet gate returns and is checked again on the next tick.
            if (!Flags.hasTaxiInstructions)
                return;

            if (!Flags.trafficCommunicationStarted)
                return;

            if (!logicController.ReturnAndConsumeCommunicationComplete())
                return;

            parentStateMachine.PushSubstate<TaxiState>();
        }

    }
}
