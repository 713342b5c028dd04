/*
 * Chooses each tick how the aircraft reaches pushback. Hold-for-release flights wait until the
 * tuned controller stops talking to them, mark pushback as requested and cleared, and then go to
 * RequestWaitTugState. Other flights must tune ground first. They then resume waiting, start
 * pushing, or submit PushbackRequestAction and wait for instructions.
 */
using AICommunicationSystem.IFR;
using UnityEngine;
using UnityEngine.Splines;

namespace TrafficAI
{
    public class RequestPushbackState : TrafficLogicStateBase
    {
        TrafficPushbackState trafficPushbackState;
        IStateMachine parentStateMachine;

        public RequestPushbackState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficPushbackState trafficPushbackState) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
            this.trafficPushbackState = trafficPushbackState;
        }

        public override void OnTick()
        {
            if (logicController.DebugIgnoreComms)
            {
                Flags.pushbackRequestSubmitted = true;
                Flags.hasPushbackClearance = true;
                parentStateMachine.PushSubstate<DoPushbackState>();
                return;
            }

            if (aircraft.FlightPlan.holdForRelease)
            {
                if (logicController.IsTunedControllerCommunicatingWithUs()) return;
                // The return value is ignored; the call is made only for its consuming effect.
                logicController.ReturnAndConsumeCommunicationComplete();
                Flags.pushbackRequestSubmitted = true;
                Flags.hasPushbackClearance = true;
                parentStateMachine.PushSubstate<RequestWaitTugState>();
                return;
            }

            if (!logicController.TryTuneGround()) return;

            // Submitted is checked before cleared, so an aircraft with both flags set goes to
            // WaitPushbackInstructionState rather than DoPushbackState.
            if (Flags.pushbackRequestSubmitted)
            {
                parentStateMachine.PushSubstate<WaitPushbackInstructionState>();
                return;
            }
            else if (Flags.hasPushbackClearance)
            {
                parentStateMachine.PushSubstate<DoPushbackState>();
                return;
            }

            if (!logicController.TrySubmitRequestAction<PushbackRequestAction>()) return;
            Flags.pushbackRequestSubmitted = true;
            parentStateMachine.PushSubstate<WaitPushbackInstructionState>();
        }
    }
}
