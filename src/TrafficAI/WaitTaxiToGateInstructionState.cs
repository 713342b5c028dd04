/*
 * Holds a landed aircraft at zero taxi speed and zero throttle each tick until it has taxi
 * instructions, communication has started and its readback completes, then switches to Taxi.
 */
namespace TrafficAI
{
    public class WaitTaxiToGateInstructionState : TrafficLogicStateBase
    {
        public WaitTaxiToGateInstructionState(IStateMachine parent, TrafficLogicController logicController) : base(logicController)
        {
        }

        public override void OnTick()
        {
            logicController.VelocityController.StoreLastPosition(transform.position);
            logicController.VelocityController.CalculateTaxiVelocity(0, true);

            // Force throttle to zero
            logicController.VelocityController.SetThrottleNormalized(0f);

            var flags = aircraft.AircraftStateFlags;

            // Wait for the controller to release taxi instructions
            if (!flags.hasTaxiInstructions) return;


            // The checks run in order, so the readback completion is consumed only after
            // instructions exist and communication has started.
            if (!flags.trafficCommunicationStarted) return;

            // Wait for our readback
            if (!logicController.ReturnAndConsumeCommunicationComplete()) return;

            logicController.PushFlightState(FlightState.Taxi);
        }
    }
}
