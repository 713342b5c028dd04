/*
 * Plans and runs a traffic aircraft's pushback. On entry it builds an outbound route from the
 * stand toward the departure runway entry and derives a push path from that route. It then
 * reserves the taxi route from the push end onward, or returns the aircraft to Parked when no push
 * path comes back. On each tick it places blockers on the stored push positions once and advances
 * the pushback spline. It also releases blockers the aircraft has passed and concludes the
 * substate once the speed profile, spline and tug all report done. The shared TrafficPushbackState
 * carries the start flag, start time, engine index and push positions between ticks.
 */
using AICommunicationSystem.IFR;
using System.Collections.Generic;
using System.Linq;
using Pathing;
using UnityEngine;

namespace TrafficAI
{
    public class DoPushbackState : TrafficLogicStateBase
    {
        AIAircraftPushbackTugController tugController => logicController.PushbackTugController;
        TrafficSplineController splineController => logicController.SplineController;

        TrafficPushbackState trafficPushbackState;
        /// <summary>
        /// Index of the next push position whose blocker is still in place; it advances by one for
        /// each blocker removed.
        /// </summary>
        int blockersCleared;

        public DoPushbackState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficPushbackState trafficPushbackState) : base(logicController)
        {
            this.trafficPushbackState = trafficPushbackState;
        }

        public override void OnEnter()
        {
            var dstRnwyId = aircraft.FlightPlan.planDepartRunway;

            // When the flight plan's departure runway is not known at the current airport, entry
            // returns without building a path or reservation.
            if (!CurrentAirport.runwaysById.ContainsKey(dstRnwyId))
                return;

            var pathCalculator = CurrentAirport.airportInstance.Pathing.PathCalculator;
            var aircraftPosition = transform.position;

            // Use the validated runway entry point if there is one, otherwise the closest
            // taxi point on the extended runway.
            var entryPointPosition = aircraft.ValidatedRunwayEntryPoint != Vector3.zero
                ? aircraft.ValidatedRunwayEntryPoint
                : CurrentAirport.airportInstance.Pathing.ReturnRunwayPathById(dstRnwyId).ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(dstRnwyId, aircraftPosition);

            // Walk from the gate to the first junction, then continue with a taxi readback
            // from that junction to the runway entry.
            var gateWalk = pathCalculator.WalkGateToJunction(aircraftPosition, 50);
            List<TaxiPoint> neutralPath;
            // A walk needs at least two points to have a junction distinct from its start; with
            // fewer points, or null, the whole route is computed straight from the aircraft
            // position.
            if (gateWalk != null && gateWalk.Count >= 2)
            {
                var junctionPos = gateWalk.Last().Position;
                var taxiReadback = pathCalculator.ReturnTaxiReadback(
                    junctionPos, entryPointPosition, dstRnwyId,
                    aircraft.RunwayIdCrossingsIssued.ToList(), TaxiDirection.Outgoing, Vector3.zero, false,
                    false, true, true, TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false);

                neutralPath = new List<TaxiPoint>(gateWalk);
                var readbackPath = taxiReadback.taxiPointPath;
                // The loop starts at 1 because the readback begins at the junction, which is
                // already the last walk point; for example, walk [A,B,J] and readback [J,C,D] give
                // [A,B,J,C,D].
                for (int i = 1; i < readbackPath.Count; i++) neutralPath.Add(readbackPath[i]);
            }
            else
            {
                neutralPath = pathCalculator.ReturnTaxiReadback(
                    aircraftPosition, entryPointPosition, dstRnwyId,
                    aircraft.RunwayIdCrossingsIssued.ToList(), TaxiDirection.Outgoing, Vector3.zero, false,
                    false, true, true, TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false).taxiPointPath.ToList();
            }

            // A null or empty push path means there is no usable push, so the aircraft is put back
            // into Parked and nothing is reserved.
            var pushPath = pathCalculator.CalculatePushbackPath(neutralPath, aircraft);
            if (pushPath == null || pushPath.Count == 0)
            {
                logicController.PushFlightState(FlightState.Parked);
                return;
            }

            // Reserve the taxi path from the push endpoint to the runway entry.
            var pushEndPos = pushPath.Last().Position;
            // Unlike the two earlier readbacks, this one starts at the push end and passes
            // string.Empty instead of the departure runway id.
            var fullReadback = pathCalculator.ReturnTaxiReadback(
                pushEndPos, entryPointPosition, string.Empty,
                aircraft.RunwayIdCrossingsIssued.ToList(), TaxiDirection.Outgoing, Vector3.zero, false,
                false, true, true, TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false);

            CurrentAirport.airportInstance.ReservationSystem.RegisterNewReservation(aircraft, fullReadback.taxiPointPath.ToList());
        }

        public override void OnTick()
        {
            // The start flag limits this block to the first tick: it stamps the start time and
            // adds a blocker for each stored push position.
            if (!trafficPushbackState.StartPushbackFlag)
            {
                trafficPushbackState.SetStartPushbackFlag(true);
                trafficPushbackState.SetPushbackTime(Time.time);

                foreach (var f in trafficPushbackState.PushbackPositions)
                    CurrentAirport.airportInstance.TaxiManager.AddTaxiBlocker(aircraft, f, false, 4f);
            }

            var splineCompleted = splineController.OnTickPushback();

            // Trigger the tug disconnect once the pushback spline is complete.
            if (splineCompleted && tugController.DoDisconnectReadyFlag)
                tugController.SetPushbackState(AIAircraftPushbackTugController.PushbackState.WaitDisconnectTug);

            var pushbackPositions = trafficPushbackState.PushbackPositions;

            var blockers = CurrentAirport.airportInstance.TaxiManager.ReturnBlockersForAircraft(aircraft);

            // Remove blockers in order until reaching a push node the aircraft is still close to
            // or has not yet passed.
            if (blockers != null && blockersCleared < pushbackPositions.Count)
            {
                // A node counts as cleared once the aircraft has passed it along the path and is over
                // a tenth of its own length away, for example 4 m for a 40 m aircraft.
                float clearDist = aircraft.AircraftData.AircraftLengthMeters * 0.1f;
                Vector3 aircraftPos = transform.position;
                // Each pass pairs blockers[0] with the position at blockersCleared and removes it
                // only when the aircraft is more than clearDist from that node.
                while (blockersCleared < pushbackPositions.Count && blockers.Count > 0
                       && Vector3.Distance(aircraftPos, pushbackPositions[blockersCleared].Position) > clearDist)
                {
                    var nodePos = pushbackPositions[blockersCleared].Position;
                    // Travel direction at the node comes from the previous node, or for the first
                    // node points toward the next one. With a single position it is zero, which
                    // skips the passed test.
                    var pathDir = blockersCleared > 0
                        ? nodePos - pushbackPositions[blockersCleared - 1].Position
                        : blockersCleared + 1 < pushbackPositions.Count
                            ? pushbackPositions[blockersCleared + 1].Position - nodePos
                            : Vector3.zero;
                    // Being far from a node is not enough, because the aircraft may still be
                    // approaching it. For example, with the previous node at z=0 and this node at
                    // z=10, the direction is +10. An aircraft at z=3 is 7 m away, which exceeds 4
                    // m, but the dot product is -70, so the loop stops there.
                    if (pathDir != Vector3.zero && Vector3.Dot(aircraftPos - nodePos, pathDir) <= 0f)
                        break;

                    CurrentAirport.airportInstance.TaxiManager.RemoveTaxiBlocker(aircraft, blockers[0]);
                    blockersCleared++;
                }
            }

            var tugSync = tugController.IsTugSequenceComplete;
            // A true result while the engine index is 0 only ends the first phase, not the whole
            // pushback.
            var pushbackOutcome = logicController.VelocityController.CalculatePushbackNodalSpeeds(trafficPushbackState.StartPushbackTime, trafficPushbackState.StartEngineIndex);
            
            // The first completion restarts the timer and moves the index to 1. The outcome is
            // then cleared so the pushback cannot conclude in this same tick.
            if (pushbackOutcome && trafficPushbackState.StartEngineIndex == 0)
            {
                trafficPushbackState.SetPushbackTime(Time.time);
                trafficPushbackState.SetStateEngineIndex(1);
                pushbackOutcome = false;
            }

            // All three must hold in one tick: the second phase is done, the spline is complete
            // and the tug sequence is complete.
            if (pushbackOutcome && splineCompleted && tugSync)
                trafficPushbackState.ConcludePushbackSubstate();
        }
    }
}
