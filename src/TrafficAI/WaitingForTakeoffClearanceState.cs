/*
 * Holds an aircraft short of the runway until it may enter, then sets TaxiOntoRunway on the shared
 * TrafficTaxiState and pushes TaxiState. On each tick it first acts on any lineup-and-wait or
 * takeoff clearance already held. Otherwise it submits one request: a tower departure request, or
 * a release request for hold-for-release aircraft. It then waits for that reply exchange to
 * complete before moving on. Hold-for-release aircraft also record themselves on the airport's
 * runway controller when they are released.
 */
using UnityEngine;

namespace TrafficAI
{
    public class WaitingForTakeoffClearanceState : TrafficLogicStateBase
    {
        // Properties
        private TrafficTaxiState trafficTaxiState;
        private IStateMachine parentStateMachine;
        // True if this aircraft issued its request (tower departure request, or
        // release request for hold-for-release aircraft) while in this state, so its reply
        // must be awaited before continuing.
        private bool announcedInThisState;

        private TrafficSplineController SplineController => logicController.SplineController;

        // Constructor
        public WaitingForTakeoffClearanceState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficTaxiState trafficTaxiState) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
            this.trafficTaxiState = trafficTaxiState;
        }

        // Methods
        public override void OnEnter()
        {
            // Reset on every entry so that a request sent from another state, such as the
            // departure queue, is not waited on here. The queue flag is cleared because
            // WaitingInDepartureQueueState sets it while queued.
            announcedInThisState = false;
            Flags.isInDepartureQueue = false;
        }

        public override void OnTick()
        {
            // Done before any early return, so the position is stored on every tick.
            logicController.VelocityController.StoreLastPosition(transform.position);
            // Debug mode fakes a submitted request and a lineup clearance and sends the aircraft
            // straight onto the runway.
            if (logicController.DebugIgnoreComms)
            {
                Flags.takeoffRequestSubmitted = true;
                Flags.lineupAndWaitInstruction = true;
                this.trafficTaxiState.SetTaxiOntoRunway(true);
                parentStateMachine.PushSubstate<TaxiState>();
                return;
            }

            // A clearance may already be held on entry. If an exchange is in progress, the state
            // waits until its completion is consumed before moving.
            if (Flags.lineupAndWaitInstruction || Flags.hasTakeoffClearance)
            {
                if (Flags.trafficCommunicationStarted &&
                    !logicController.ReturnAndConsumeCommunicationComplete())
                    return;

                if (aircraft.FlightPlan.holdForRelease)
                    ApplyUntoweredReleaseBookkeeping();

                this.trafficTaxiState.SetTaxiOntoRunway(true);
                parentStateMachine.PushSubstate<TaxiState>();
                return;
            }

            // takeoffRequestSubmitted outlives this state, so a request already sent from the
            // queue is not repeated. A failed send returns early and tries again on the next tick.
            if (!Flags.takeoffRequestSubmitted)
            {
                // Non-hold-for-release aircraft submit a tower departure request.
                // Hold-for-release aircraft issue a release request instead.
                bool sent = aircraft.FlightPlan.holdForRelease
                    ? TrySubmitReleaseRequest()
                    : logicController.TrySubmitRequestAction<AICommunicationSystem.IFR.TowerDepartureRequestAction>();
                if (!sent)
                    return;

                Flags.takeoffRequestSubmitted = true;
                announcedInThisState = true;
                return;
            }

            SplineController.OnSplineIdle();

            // Only a request sent from this state is waited on: first for its communication to
            // start, then for its completion to be consumed.
            if (announcedInThisState)
            {
                if (!Flags.trafficCommunicationStarted)
                    return;
                if (!logicController.ReturnAndConsumeCommunicationComplete())
                    return;
            }

            // Backtrack departures need a backtrack instruction rather than a clearance. The
            // submitted flag is reset so that a later pass through this state sends a fresh
            // request.
            if (Flags.isBacktrackDeparture)
            {
                if (!Flags.hasBacktrackInstruction)
                    return;
                Flags.takeoffRequestSubmitted = false;
            }
            else if (!Flags.hasTakeoffClearance && !Flags.lineupAndWaitInstruction)
            {
                return;
            }

            this.trafficTaxiState.SetTaxiOntoRunway(true);
            parentStateMachine.PushSubstate<TaxiState>();
        }

        /// <summary>
        /// Returns false so the caller retries on the next tick while the runway is busy. When no
        /// runway controller or assigned runway exists, the checks are skipped and the request is
        /// sent at once.
        /// </summary>
        private bool TrySubmitReleaseRequest()
        {
            // Don't pull onto the runway path while another aircraft is actively using the runway,
            // approaching/landing on it, or already staged in LAW below the hold short line.
            AirportRunwayController rc = logicController.CurrentAirport?.airportInstance?.RunwayController;
            string assignedRunwayId = Flags.assignedRunway;
            if (rc != null && !string.IsNullOrEmpty(assignedRunwayId))
            {
                if (rc.ReturnHasAircraftTakingOffOrLanding(assignedRunwayId, aircraft) != null)
                    return false;
                if (rc.ReturnAircraftWithinRunwayBoundsTakeoffLanding(assignedRunwayId, aircraft) > 0)
                    return false;
                if (rc.ReturnAircraftWithinRunwayBoundsLineupAndWait(assignedRunwayId, aircraft) > 0)
                    return false;
                // A closest landing distance below 5, for example 3.2, blocks the request, while 5
                // or more lets it through.
                if (rc.ReturnClosestAircraftLandingDistance(assignedRunwayId, aircraft) < 5f)
                    return false;
            }

            return logicController.TrySubmitRequestAction<AICommunicationSystem.IFR.HoldForReleaseRequestAction>();
        }

        /// <summary>
        /// Enters the aircraft on the runway controller by hand: it is removed from the departure
        /// queue, added as on the runway and as taking off, and its wake is added. Hold-short state
        /// is then cleared. It does nothing if the controller or runway id is missing.
        /// </summary>
        private void ApplyUntoweredReleaseBookkeeping()
        {
            string rwyId = Flags.assignedRunway;
            AirportRunwayController rc = logicController.CurrentAirport?.airportInstance?.RunwayController;
            if (rc == null || string.IsNullOrEmpty(rwyId))
                return;

            rc.TryRemoveAircraftFromDepartureQueue(rwyId, aircraft);
            rc.AddAircraftOnRunwayById(rwyId, aircraft);
            rc.AddAircraftToTakeoffLandings(rwyId, aircraft);
            rc.AddWakeToRunwayById(rwyId, aircraft.AircraftData.AirframeWakeType);

            Flags.isWaitingRunwayHoldShort = false;
            Flags.runwayHoldShort = null;

            // Backtrack departures are marked as already holding their backtrack instruction.
            if (Flags.isBacktrackDeparture)
                Flags.hasBacktrackInstruction = true;
        }
    }
}
