/*
 * Picks the next taxi-phase substate once ground frequency is tuned, based on how far the
 * taxi-instruction exchange has gone. Debug mode and hold-for-release aircraft skip the exchange:
 * they set both taxi flags themselves and push TaxiState at once.
 */
namespace TrafficAI
{
    public class TaxiTuneGroundState : TrafficLogicStateBase
    {
        // Attributes
        private IStateMachine parentStateMachine;


        public TaxiTuneGroundState(IStateMachine parentStateMachine, TrafficLogicController logicController) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        // Methods
        public override void OnTick()
        {
            if (logicController.DebugIgnoreComms)
            {
                Flags.hasTaxiInstructions = true;
                Flags.taxiToRunwayRequestSubmitted = true;
                parentStateMachine.PushSubstate<TaxiState>();
                return;
            }
            // Hold-for-release aircraft never request taxi. They wait only until the tuned
            // controller stops talking to them, consume any pending completion, and then treat
            // taxi as granted.
            if (aircraft.FlightPlan.holdForRelease)
            {
                if (logicController.IsTunedControllerCommunicatingWithUs())
                    return;

                logicController.ReturnAndConsumeCommunicationComplete();
                Flags.hasTaxiInstructions = true;
                Flags.taxiToRunwayRequestSubmitted = true;
                parentStateMachine.PushSubstate<TaxiState>();
                return;
            }
            // Tuning can take several ticks, and nothing below runs until TryTuneGround reports
            // success.
            if (!logicController.TryTuneGround())
                return;

            // Instructions already held are checked first, so an aircraft that has them is never
            // sent back to request or wait again.
            if (Flags.hasTaxiInstructions)
            {
                parentStateMachine.PushSubstate<TaxiState>();
            }
            else if (Flags.taxiToRunwayRequestSubmitted)
            {
                parentStateMachine.PushSubstate<WaitingForTaxiInstructionsState>();
            }
            else
            {
                parentStateMachine.PushSubstate<RequestTaxiInstructionsState>();
            }
        }

    }
}
