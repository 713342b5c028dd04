/*
 * Waits tick by tick for a clearance, started communication and a finished readback. It then
 * concludes through TrafficIFRClearanceState, which undocks any jetway and moves on to Pushback,
 * or to Taxi when pushback is skipped. With comms ignored it sets both flags and concludes at
 * once.
 */
using Debugging.Performance;

namespace TrafficAI
{
    public class WaitingForClearanceState : TrafficLogicStateBase
    {
        TrafficIFRClearanceState trafficIfrClearanceState;
        IStateMachine parentStateMachine;

        public WaitingForClearanceState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficIFRClearanceState trafficIfrClearanceState) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
            this.trafficIfrClearanceState = trafficIfrClearanceState;
        }

        public override void OnTick()
        {
            if (logicController.DebugIgnoreComms)
            {
                Flags.hasIfrClearance = true;
                Flags.ifrClearanceRequestSubmitted = true;
                trafficIfrClearanceState.ConcludeClearance();
                return;
            }

            if (!Flags.hasIfrClearance) return;
            if (!Flags.trafficCommunicationStarted) return;

            // Wait for our readback
            if (!logicController.ReturnAndConsumeCommunicationComplete()) return;

            trafficIfrClearanceState.ConcludeClearance();
        }
    }
}
