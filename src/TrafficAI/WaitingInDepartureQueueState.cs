/*
 * Marks the aircraft as queued for departure on entry. Each tick it either moves the aircraft
 * toward the runway once lineup or takeoff clearance is held, or submits a tower departure
 * request. Every path that reaches the end of a tick pushes TaxiState.
 */
using UnityEngine;

namespace TrafficAI
{
    public class WaitingInDepartureQueueState : TrafficLogicStateBase
    {
        private TrafficTaxiState trafficTaxiState;
        private IStateMachine parentStateMachine;

        public WaitingInDepartureQueueState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficTaxiState trafficTaxiState) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
            this.trafficTaxiState = trafficTaxiState;
        }

        public override void OnEnter()
        {
            Flags.isInDepartureQueue = true;
        }

        public override void OnTick()
        {
            logicController.VelocityController.StoreLastPosition(transform.position);

            // Check for takeoff clearance while in queue
            if (Flags.lineupAndWaitInstruction || Flags.hasTakeoffClearance)
            {
                EventLogger.Log($"[DepartureQueue] {aircraft.FlightPlan?.planCallsign} received clearance while in queue " +
                    $"(lineup={Flags.lineupAndWaitInstruction}, takeoff={Flags.hasTakeoffClearance}). " +
                    $"Setting TaxiOntoRunway and transitioning to TaxiState.");
                // Clearing the queue flag together with setting TaxiOntoRunway marks the aircraft
                // as having left the queue for the runway.
                Flags.isInDepartureQueue = false;
                this.trafficTaxiState.SetTaxiOntoRunway(true);
                
                // Clear hold short status when cleared to the departure path.
                Flags.isWaitingRunwayHoldShort = false;
                Flags.runwayHoldShort = null;
                
                parentStateMachine.PushSubstate<TaxiState>();
                return;
            }

            // The clearance check comes first, so a debug aircraft that already has clearance
            // still gets TaxiOntoRunway set.
            if (logicController.DebugIgnoreComms)
            {
                Flags.takeoffRequestSubmitted = true;
                parentStateMachine.PushSubstate<TaxiState>();
                return;
            }

            // Submit take-off request from the departure queue - but not for hold-for-release
            // aircraft, which issue a release request instead (see WaitingForTakeoffClearanceState).
            if (!Flags.takeoffRequestSubmitted && !aircraft.FlightPlan.holdForRelease
                && logicController.TrySubmitRequestAction<AICommunicationSystem.IFR.TowerDepartureRequestAction>())
            {
                Flags.takeoffRequestSubmitted = true;
            }

            // TaxiState is pushed whether or not a request was sent on this tick.
            parentStateMachine.PushSubstate<TaxiState>();
        }
    }
}
