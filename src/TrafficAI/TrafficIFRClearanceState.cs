using Debugging.Performance;
using UnityEngine;
using UnityEngine.Splines;

namespace TrafficAI
{
    // This TrafficFlightState is a little different because we are mostly just tuning controller and waiting, not flying
    // But we still put it in the flight states because it's far simpler
    public class TrafficIFRClearanceState : StateMachineStateBase
    {
        TrafficSplineController splineController => logicController.SplineController;
        public override FlightState FlightState { get; protected set; } = FlightState.IFRClearance;

        public TrafficIFRClearanceState(TrafficLogicController logicController) : base(logicController)
        {
            subStates.Add(new TuneClearanceState(this, logicController, this));
            subStates.Add(new RequestClearanceState(this, logicController, this));
            subStates.Add(new WaitingForClearanceState(this, logicController, this));
        }

        public void ConcludeClearance()
        {
            // Read before undocking so the chosen next state does not depend on anything the
            // undock changes.
            var skipPushback = Flags.skipPushback;

            // Release a docked jetway before moving on to pushback / taxi.
            JetwayDockingController.Instance?.TryUndock(aircraft);

            logicController.PushFlightState(skipPushback ? FlightState.Taxi : FlightState.Pushback);
        }

        public override void OnEnter()
        {
            // Each entry restarts at tuning; submitted flags still let tuning skip ahead.
            this.PushSubstate<TuneClearanceState>();
        }

        public override void OnTick()
        {
            if (currentSubstate == null) return;

            using (InjectionTelemetry.MarkerSubstateOnTick.Auto())
                currentSubstate.OnTick();
        }

        public override void OnExit()
        {
            // The transponder is set on every exit, whichever path ended the clearance.
            logicController.TrySetTransponder();
        }
    }
}
