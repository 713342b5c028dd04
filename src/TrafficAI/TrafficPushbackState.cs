/*
 * Plans the departure pushback and starts it. On entry the pushback state walks from the gate to
 * the nearest junction, then builds a taxi readback to the departure runway. It tries candidate
 * entry points in a fixed order: a cached entry point, a cost-evaluated entry point, the closest
 * on-runway point, then the on-runway point nearest the threshold. It stops at the first candidate
 * that gives a usable path, joins that path to the gate walk, and turns the result into the
 * pushback spline before pushing the request substate. Each failure along the way marks the
 * aircraft as having no taxi path and pushes the Parked flight state. ConcludePushbackSubstate
 * hands the aircraft on to Taxi.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using Pathing;

namespace TrafficAI
{
    public class TrafficPushbackState : StateMachineStateBase
    {
        public override FlightState FlightState { get; protected set; } = FlightState.Pushback;
        // state
        private List<WorldPosition> pushbackPositions;

        /// <summary>
        /// These three values are written only through the Set methods below, which are public so
        /// other states can record pushback progress here.
        /// </summary>
        public int StartEngineIndex { get; private set; }
        public float StartPushbackTime { get; private set; }
        public bool StartPushbackFlag { get; private set; }

        private TrafficSplineController splineController
        {
            get { return logicController.SplineController; }  // Access parent's method
        }

        public ReadOnlyCollection<WorldPosition> PushbackPositions
        {
            // AsReadOnly wraps the existing list instead of copying it, so callers see the same
            // points the state holds.
            get { return pushbackPositions.AsReadOnly(); }
        }

        public TrafficPushbackState(TrafficLogicController logicController) : base(logicController)
        {
            // Substates are pushed by type through PushSubstate<T>, so each type is registered
            // once; order here does not decide the sequence.
            subStates.Add(new RequestPushbackState(this, logicController, this));
            subStates.Add(new WaitPushbackInstructionState(this, logicController, this));
            subStates.Add(new RequestWaitTugState(this, logicController, this));
            subStates.Add(new DoPushbackState(this, logicController, this));
        }

        public void SetStateEngineIndex(int index)
        {
            this.StartEngineIndex = index;
        }

        public void SetPushbackTime(float time)
        {
            this.StartPushbackTime = time;
        }

        public void SetStartPushbackFlag(bool flag)
        {
            this.StartPushbackFlag = flag;
        }

        public void ConcludePushbackSubstate()
        {
            // Leaving pushback is done by replacing the whole flight state with Taxi rather than
            // pushing another substate.
            logicController.PushFlightState(FlightState.Taxi);
        }

        public override void OnEnter()
        {
            // Checks if aircraft generated a runway path without the runway existing
            string depRunway = aircraft.FlightPlan.planDepartRunway;
            // Guards the runwaysById indexer used in the planning phase, which would throw for an
            // unknown runway id.
            if (!CurrentAirport.runwaysById.ContainsKey(depRunway))
            {
                aircraft.AircraftStateFlags.hasNoTaxiPath = true;
                EventLogger.Log($"[Ground] {aircraft.name} is trying to create path to runway {depRunway} that does not exist at airport {CurrentAirport.icaoId}.", false);
                logicController.PushFlightState(FlightState.Parked);
                return;
            }

            var calculator = CurrentAirport.airportInstance.Pathing.PathCalculator;
            Vector3 personPos = aircraft.WorldPosition.Position;
            var runwayPath = CurrentAirport.airportInstance.Pathing.ReturnRunwayPathById(depRunway);

            // ── Phase 1: Gate Walk (unconditional prefix) ──
            // Walk backward from the gate to the nearest junction (or taxiway child).
            // This ensures the aircraft always has a clear path to walk before backtracking.
            List<TaxiPoint> gateWalkPoints = calculator.WalkGateToJunction(personPos, 50);
            // A gate walk needs at least two points to form a segment. With fewer, planning starts
            // at the aircraft's own position and no walk is prepended later.
            Vector3 junctionPos = (gateWalkPoints != null && gateWalkPoints.Count >= 2)
                ? gateWalkPoints.Last().Position
                : personPos; // fallback: start from gate

            TaxiReadback readback = null;

            // ── Phase 2: Full planning - cost-optimal entry point selection ──
            bool pathFound = false;
            Vector3 bestEntryPoint = Vector3.zero;

            // Use cached validated entry point if available
            Vector3 cached = aircraft.ValidatedRunwayEntryPoint;
            // Vector3.zero means no cached entry point. It is also the value stored back when
            // planning fails, so a failed aircraft skips this check next time.
            if (cached != Vector3.zero)
            {
                readback = calculator.ReturnTaxiReadback(
                    junctionPos, cached, depRunway,
                    aircraft.RunwayIdCrossingsIssued.ToList(),
                    TaxiDirection.Outgoing, Vector3.zero,
                    false, false, true,
                    true,
                    TaxiPathCalculator.PathingSearchType.DirectionAndAngle);

                // The cached point only needs a non-empty path, whereas a freshly evaluated point
                // must also report a hold-short on the target runway.
                if (readback != null && readback.taxiPointPath.Count > 0)
                {
                    pathFound = true;
                    bestEntryPoint = cached;
                }
                else
                {
                    EventLogger.Log($"[Pushback] {aircraft.name} rwy={depRunway} cached entry point - no path found, re-evaluating", false);
                }
            }

            if (!pathFound)
            {
                var rd = CurrentAirport.runwaysById[depRunway];
                var (cost, runwaydestinationPosition) = CurrentAirport.EvaluateRunwayDepartureCost(
                    aircraft,
                    logicController.PlayerData,
                    rd,
                    relaxTora: true);

                // A zero position from the cost evaluation means no candidate was found, so no
                // readback is attempted and the fallbacks run.
                if (runwaydestinationPosition != Vector3.zero)
                {
                    readback = calculator.ReturnTaxiReadback(
                        junctionPos, runwaydestinationPosition, depRunway,
                        aircraft.RunwayIdCrossingsIssued.ToList(),
                        TaxiDirection.Outgoing, Vector3.zero,
                        false, false, true,
                        true,
                        TaxiPathCalculator.PathingSearchType.DirectionAndAngle);

                    if (readback != null && readback.taxiPointPath.Count > 0 && readback.targetRunwayHasHoldShort)
                    {
                        pathFound = true;
                        bestEntryPoint = runwaydestinationPosition;
                        EventLogger.Log(
                            $"[Pushback] {aircraft.name} rwy={depRunway} EP via EvaluateRunwayDepartureCost(relaxTora) cost={cost:F0}",
                            false);
                    }
                }

                // ── Phase 3: Fallback - closest on-runway point ──
                if (!pathFound)
                {
                    Vector3 fullRunwayPathDestination = runwayPath.ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(depRunway, personPos);
                    readback = calculator.ReturnTaxiReadback(
                        junctionPos, fullRunwayPathDestination, depRunway,
                        aircraft.RunwayIdCrossingsIssued.ToList(),
                        TaxiDirection.Outgoing, Vector3.zero,
                        false, false, true,
                        true,
                        TaxiPathCalculator.PathingSearchType.DirectionAndAngle);

                    // This fallback is accepted on the hold-short flag alone; the path's point
                    // count is not checked here. The combined length check further down still
                    // applies.
                    pathFound = readback != null && readback.targetRunwayHasHoldShort;
                    if (pathFound)
                        bestEntryPoint = fullRunwayPathDestination;

                    EventLogger.Log(
                        $"[Pushback] {aircraft.name} rwy={depRunway} FALLBACK (closest on-runway) hasHoldShort={pathFound}",
                        false);
                }

                // ── Phase 4: Secondary fallback - on-runway point closest to the threshold ──
                if (!pathFound)
                {
                    Vector3 interiorDestination = runwayPath.ReturnClosestOnRunwayPointToThreshold(depRunway);
                    // Vector3.zero from the lookup means no interior point exists, and planning
                    // ends without a path.
                    if (interiorDestination != Vector3.zero)
                    {
                        readback = calculator.ReturnTaxiReadback(
                            junctionPos, interiorDestination, depRunway,
                            aircraft.RunwayIdCrossingsIssued.ToList(),
                            TaxiDirection.Outgoing, Vector3.zero,
                            false, false, true,
                            true,
                            TaxiPathCalculator.PathingSearchType.DirectionAndAngle);

                        pathFound = readback != null && readback.targetRunwayHasHoldShort;
                        if (pathFound)
                            bestEntryPoint = interiorDestination;

                        EventLogger.Log(
                            $"[Pushback] {aircraft.name} rwy={depRunway} SECONDARY FALLBACK (interior terminus) hasHoldShort={pathFound}",
                            false);
                    }
                }
            }

            // Cache the validated entry point so DoPushbackState doesn't need to re-evaluate it
            aircraft.SetValidatedRunwayEntryPoint(bestEntryPoint);

            if (!pathFound)
            {
                aircraft.AircraftStateFlags.hasNoTaxiPath = true;
                EventLogger.Log($"[Pushback] {aircraft.name} rwy={depRunway} FAILED - no valid path", false);
                logicController.PushFlightState(FlightState.Parked);
                return;
            }

            // Combine gate walk + taxi readback into full path
            List<TaxiPoint> taxiPath;
            // The readback starts at the last gate-walk point. For example, a gate walk [G, A, J]
            // and a readback [J, B, C] combine to [G, A, J, B, C], and the loop starting at index
            // 1 drops the repeated J.
            if (gateWalkPoints != null && gateWalkPoints.Count >= 2)
            {
                taxiPath = new List<TaxiPoint>(gateWalkPoints);
                // Skip first point of readback (duplicate of last gate walk point)
                List<TaxiPoint> taxiPoints = readback.taxiPointPath;
                for (int i = 1; i < taxiPoints.Count; i++)
                    taxiPath.Add(taxiPoints[i]);
            }
            else
            {
                taxiPath = readback.taxiPointPath.ToList();
            }

            // Check if path is too short to generate a valid outgoing direction spline immediately.
            if (taxiPath.Count < 3)
            {
                aircraft.AircraftStateFlags.hasNoTaxiPath = true;
                EventLogger.Log($"[Pushback] {aircraft.name} rwy={depRunway} FAILED - taxi path too short ({taxiPath.Count} points)", false);
                logicController.PushFlightState(FlightState.Parked);
                return;
            }

            (bool splineCreated, List<WorldPosition> outgoingPoints) createSplineResults =
                splineController.GeneratePushbackSpline(taxiPath);
            bool pathCreated = createSplineResults.splineCreated;

            if (!pathCreated)
            {
                aircraft.AircraftStateFlags.hasNoTaxiPath = true;
                EventLogger.Log($"[Pushback] {aircraft.name} failed to generate pushback spline.", false);
                logicController.PushFlightState(FlightState.Parked);
                return;
            }

            // Assigned only after the spline succeeds; the early returns above leave any earlier
            // value in place.
            pushbackPositions = createSplineResults.outgoingPoints;

            // Fire inject event
            aircraft.AircraftData.TrafficInjector.AircraftToPushbackState(aircraft);

            // Push the request immediately
            PushSubstate<RequestPushbackState>();
        }

        public override void OnTick()
        {
            // After an early return to Parked no substate was pushed, so ticks do nothing.
            if (currentSubstate == null)
                return;

            using (Debugging.Performance.InjectionTelemetry.MarkerSubstateOnTick.Auto())
                currentSubstate.OnTick();
        }

        public override void OnExit()
        {
            // Runs however the state ends, including after the aircraft was sent to Parked, where
            // no spline may have been built.
            splineController.DestroySpline();

            if (aircraft.AircraftData.InSim)
            {
                aircraft.AircraftData.TrafficInjector.TriggerControlCheck(aircraft.AircraftData.SimObjectId);
            }
        }
    }

    /// <summary>
    /// Waits after the pushback request until clearance is held and the clearance exchange has
    /// finished, then moves on to waiting for the tug.
    /// </summary>
    public class WaitPushbackInstructionState : TrafficLogicStateBase
    {
        private IStateMachine parentStateMachine;

        public WaitPushbackInstructionState(
            IStateMachine parentStateMachine,
            TrafficLogicController logicController,
            TrafficPushbackState trafficPushbackState)
            : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnTick()
        {
            if (logicController.DebugIgnoreComms)
            {
                // With comms ignored, both flags are forced and the tug wait is skipped entirely.
                Flags.pushbackRequestSubmitted = true;
                Flags.hasPushbackClearance = true;
                parentStateMachine.PushSubstate<DoPushbackState>();
                return;
            }
            if (!Flags.hasPushbackClearance)
                return;

            // This will only proceed if communications are done AND it's not doing it right away at subscribe, which would mean the plane needs to push immediately
            if (!Flags.trafficCommunicationStarted)
                return;
            // Reached only once clearance is held and communication has started, so the completion
            // check is never made before both are true.
            if (!logicController.ReturnAndConsumeCommunicationComplete())
                return;

            parentStateMachine.PushSubstate<RequestWaitTugState>();
        }
    }
}
