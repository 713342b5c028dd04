/*
 * Idle top-level state that only reports FlightState.WaitingForSpawn; its enter and exit hooks are
 * empty, so any further behavior lies with TrafficLogicTopStateBase.
 */
namespace TrafficAI
{
    public class TrafficWaitingForSpawnState : TrafficLogicTopStateBase
    {
        // Properties
        public override FlightState FlightState { get; protected set; } = FlightState.WaitingForSpawn;

        public TrafficWaitingForSpawnState(TrafficLogicController logicController) : base(logicController)
        {
        }

        // Methods
        public override void OnEnter()
        {

        }

        public override void OnExit()
        {

        }
    }
}
