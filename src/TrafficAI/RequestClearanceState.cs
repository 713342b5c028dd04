/*
 * Gets an IFR clearance request on file. It concludes at once if a clearance is already held, or
 * moves to waiting if a request was already submitted. Otherwise it tries to submit
 * IfrClearanceRequestAction and moves to WaitingForClearanceState on success. A failed submit
 * leaves the flag unset, so the next tick tries again.
 */
using Debugging.Performance;
using AICommunicationSystem.IFR;

namespace TrafficAI
{
    public class RequestClearanceState : TrafficLogicStateBase
    {
        TrafficIFRClearanceState trafficIfrClearanceState;
        IStateMachine parentStateMachine;

        public RequestClearanceState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficIFRClearanceState trafficIfrClearanceState) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
            this.trafficIfrClearanceState = trafficIfrClearanceState;
        }

        public override void OnTick()
        {
            // With comms ignored, both flags are set so later checks see a completed exchange, and
            // the clearance is concluded directly.
            if (logicController.DebugIgnoreComms)
            {
                Flags.hasIfrClearance = true;
                Flags.ifrClearanceRequestSubmitted = true;

                trafficIfrClearanceState.ConcludeClearance();
                return;
            }

            if (Flags.hasIfrClearance)
            {
                trafficIfrClearanceState.ConcludeClearance();
                return;
            }
            else if (Flags.ifrClearanceRequestSubmitted)
            {
                parentStateMachine.PushSubstate<WaitingForClearanceState>();
                return;
            }

            // Without a current airport nothing is submitted and the state keeps waiting.
            if (CurrentAirport == null) return;

            if (!logicController.TrySubmitRequestAction<IfrClearanceRequestAction>()) return;
            Flags.ifrClearanceRequestSubmitted = true;
            parentStateMachine.PushSubstate<WaitingForClearanceState>();
        }
    }
}
