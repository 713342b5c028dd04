/*
 * On entry it spawns a tug only when none has been spawned, syncs the tug to the pushback spline
 * path with OnTugConnected as its callback, and sets the tug moving toward the aircraft.
 */
using Pathing;
using UnityEngine;

namespace TrafficAI
{
    // Spawns the pushback tug if needed, sends it to the aircraft and starts
    // the pushback once the tug has connected.
    public class RequestWaitTugState : TrafficLogicStateBase
    {
        IStateMachine parentStateMachine;

        TrafficSplineController splineController => logicController.SplineController;
        AIAircraftPushbackTugController tugController => logicController.PushbackTugController;

        public RequestWaitTugState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficPushbackState trafficPushbackState) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnEnter()
        {
            if (!tugController.tugSpawnedFlag)
                tugController.SpawnTug();

            tugController.Sync(splineController.SplinePath, OnTugConnected);
            tugController.SetPushbackState(AIAircraftPushbackTugController.PushbackState.MoveToAircraft);
        }

        void OnTugConnected()
        {
            // Runs when the tug controller reports the connection; it moves the parent machine on
            // to DoPushbackState.
            parentStateMachine.PushSubstate<DoPushbackState>();
        }
    }
}
