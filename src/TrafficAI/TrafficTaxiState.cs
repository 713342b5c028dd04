/*
 * Runs the taxi phase for both arrivals and departures. On entry it builds a taxi path: to the
 * assigned gate after landing, otherwise to the target or planned departure runway. It then
 * generates the taxi spline from that path and pushes the first substate, and every later tick is
 * forwarded to the active substate. Departures also tune ground or an untowered center frequency,
 * join the runway's departing list, free their gate, and are promoted in the reservation system
 * after pushback. Before the application is ready, or when taxi instructions are already held, it
 * starts in TaxiState; otherwise it starts by tuning ground.
 */
using Debugging.Performance;
using UnityEngine;
using Unity.Profiling;

namespace TrafficAI
{
    public class TrafficTaxiState : StateMachineStateBase
    {
        // Properties
        public override FlightState FlightState { get; protected set; } = FlightState.Taxi;
        public bool TaxiOntoRunway { get; set; } = false;
        /// <summary>
        /// Starts true and is reset to true on each entry; it is changed only through
        /// SetHasBlockers.
        /// </summary>
        public bool HasBlockers { get; private set; } = true;

        // Attributes
        private TrafficSplineController splineController => logicController.SplineController;

        // Constructor
        public TrafficTaxiState(TrafficLogicController logicController) : base(logicController)
        {
            subStates.Add(new TaxiTuneGroundState(this, logicController));
            subStates.Add(new RequestTaxiInstructionsState(this, logicController));
            subStates.Add(new WaitingForTaxiInstructionsState(this, logicController));
            subStates.Add(new TaxiState(this, logicController, this));
            subStates.Add(new SwitchToTowerTaxiState(this, logicController));
            subStates.Add(new WaitingForTakeoffClearanceState(this, logicController, this));
            subStates.Add(new WaitingInDepartureQueueState(this, logicController, this));
        }

        public void SetHasBlockers(bool value) => HasBlockers = value;

        public void SetTaxiOntoRunway(bool value) => TaxiOntoRunway = value;

        public override void OnEnter()
        {
            // Reset on each entry so a runway taxi from a previous pass does not carry over.
            this.TaxiOntoRunway = false;
            AircraftStateFlags sf = aircraft.AircraftStateFlags;

            if (sf.isLandingPhase)
            {
                logicController.CurrentAirport.airportInstance.RunwayController.CleanupOnAircraftRemoval(aircraft);
                GateDetails gate = sf.assignedGate;
                // A landed aircraft without an assigned gate is put back to waiting for spawn and
                // removed.
                if (gate == null)
                {
                    logicController.PushFlightState(FlightState.WaitingForSpawn);
                    aircraft.Remove(true);
                    return;
                }
                logicController.GeneratePathToGate(gate);
                sf.ResetForLandedTaxi();
            }
            else
            {
                // A runway target already set on the spline controller takes precedence over the
                // flight plan's departure runway.
                string targetRwy = !string.IsNullOrEmpty(this.splineController.RunwayTargetId)
                    ? this.splineController.RunwayTargetId
                    : aircraft.FlightPlan.planDepartRunway;

                if (!logicController.GenerateTaxiPathToRunway(targetRwy, true, sf.assignedExtendedThreshold))
                {
                    EventLogger.Log($"[Pathing] {aircraft.name} TAXI_PATH_FAILED rwy={targetRwy} at {logicController.CurrentAirport?.icaoId} - removing aircraft");
                    aircraft.Remove(true);
                    return;
                }

                // Fall back to center when ground can't be tuned and no controller is tuned.
                if (!logicController.TryTuneGround() && aircraft.TunedControllerAI == null)
                    logicController.TryTuneCenterUntowered();

                // The runway controller may be missing at any level of the chain; registration is
                // then skipped.
                AirportRunwayController taxiRc = logicController.CurrentAirport?.airportInstance?.RunwayController;
                if (taxiRc != null && !string.IsNullOrEmpty(targetRwy))
                    taxiRc.TryAddAircraftToDeparting(targetRwy, aircraft);

                aircraft.AircraftData.TrySetGateUnoccupied();

                if (sf.hasPushbackClearance && this.splineController.ReservationSystem != null)
                    this.splineController.ReservationSystem.PromoteAfterPushback(aircraft);
            }

            // Runs for both arrivals and departures, after their path has been generated.
            splineController.GenerateTaxiSplinePath();

            HasBlockers = true;

            // This early return also skips the taxi injection event at the end of OnEnter.
            if (!logicController.CommonData.ApplicationReady.Value)
            {
                this.PushSubstate<TaxiState>();
                return;
            }
            else
            {
                if (aircraft.AircraftStateFlags.hasTaxiInstructions)
                {
                    this.PushSubstate<TaxiState>();
                }
                else
                {
                    this.PushSubstate<TaxiTuneGroundState>();
                }
            }
            aircraft.AircraftData.TrafficInjector.AircraftToTaxiState(this.aircraft);
        }

        public override void OnExit()
        {
            if (currentSubstate == null)
                return;
            currentSubstate.OnExit();
        }

        public override void OnTick()
        {
            if (currentSubstate == null)
                return;
            using ProfilerMarker.AutoScope tickScope = InjectionTelemetry.MarkerSubstateOnTick.Auto();
            currentSubstate.OnTick();
        }

    }
}
