using Debugging.Performance;

namespace TrafficAI
{
    public class TuneClearanceState : TrafficLogicStateBase
    {
        TrafficIFRClearanceState trafficIfrClearanceState;
        IStateMachine parentStateMachine;

        public TuneClearanceState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficIFRClearanceState trafficIfrClearanceState) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
            this.trafficIfrClearanceState = trafficIfrClearanceState;
        }

        /// <summary>
        /// Runs every tick until a tune succeeds; the first facility in the order below that
        /// succeeds wins.
        /// </summary>
        public override void OnTick()
        {
            if (logicController.DebugIgnoreComms)
            {
                Flags.hasIfrClearance = true;

                trafficIfrClearanceState.ConcludeClearance();
                return;
            }

            // Release holds are cleared here before any new clearance exchange starts.
            aircraft.FlightPlan.holdForRelease = false;

            // Tune to clearance delivery if it exists at the airport, otherwise tune ground
            // If neither exists, then tune tower, then center at untowered airports
            bool success = logicController.TryTuneClearance();
            if (!success) success = logicController.TryTuneGround();
            if (!success) success = logicController.TryTuneTower();
            if (!success) success = logicController.TryTuneCenterUntowered();
            // No facility reachable: keep retrying each tick without changing state.
            if (!success) return;

            // Tune was successful, but since this is still called every tick, if clearance/request
            // were processed since tune was successful we need to return out of sub state now
            if (Flags.hasIfrClearance)
            {
                trafficIfrClearanceState.ConcludeClearance();
            }
            else if (Flags.ifrClearanceRequestSubmitted)
            {
                parentStateMachine.PushSubstate<WaitingForClearanceState>();
            }
            else parentStateMachine.PushSubstate<RequestClearanceState>();
        }
    }
}
