/*
 * Decides which departure clearance the controller should give next for one aircraft on its
 * assigned runway, and provides the flag and runway-controller updates to apply once that
 * clearance is issued. EvaluateDeparture resolves the runway and the aircraft's projected point on
 * it, then gates on the flight plan and on proximity. It then walks an ordered decision chain in
 * which the first matching branch returns; most holds come back with CanProceed false and no
 * action. Evaluation also writes state: it can set backtrack flags on the aircraft and add it to
 * the departure queue. The flags set by the Apply methods steer the next evaluation; for example,
 * a backtrack instruction later yields ClearedForTakeoff.
 */
using AICommunicationSystem.IFR;
using Pathing;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// Decision service for departure hold-short/lineup/takeoff policy.
    /// Returns a recommendation; the caller issues the matching clearance.
    /// </summary>
    public static class DepartureEvaluationService
    {
        /// <summary>
        /// Safety margin in seconds, added to the time-to-airborne estimate in the backtrack timing
        /// check and the line-up timing check before comparing with the next arrival's time to the
        /// 1nm gate.
        /// </summary>
        private const float DepartureTimingMarginSeconds = 15f;

        /// <summary>
        /// Only NoFlightPlan and NotNearRunway come with a prepared Script; the other actions leave
        /// the caller to build the matching transmission.
        /// </summary>
        public enum DepartureAction
        {
            None,
            /// <summary>
            /// Returned with a NoFlightPlanScript before any queue or runway checks run.
            /// </summary>
            NoFlightPlan,
            /// <summary>
            /// Returned with an AircraftNotNearDepartureRunwayScript when the proximity gate fails.
            /// </summary>
            NotNearRunway,
            AcknowledgeQueuePosition,
            HoldShort,
            LineupAndWait,
            Backtrack,
            ClearedForTakeoff
        }

        /// <summary>
        /// Outcome of one evaluation. When CanProceed is false, RecommendedAction usually stays
        /// None, meaning "keep holding, issue nothing new".
        /// </summary>
        public class DepartureEvaluationResult
        {
            public bool CanProceed { get; set; }
            public DepartureAction RecommendedAction { get; set; }
            /// <summary>
            /// Set only for the NoFlightPlan and NotNearRunway outcomes; otherwise null.
            /// </summary>
            public ScriptGenerator Script { get; set; }
            /// <summary>
            /// Runway traffic that blocks this departure: either the aircraft taking off or
            /// landing, or one found through the taxi reservation chain.
            /// </summary>
            public Aircraft OccupyingAircraft { get; set; }
            /// <summary>
            /// One-based position in the runway's departure queue; it starts at 1 until the runway
            /// controller is queried.
            /// </summary>
            public int QueuePosition { get; set; }
            /// <summary>
            /// Queue position plus the count of departures already cleared but not yet rolling, so
            /// the figure spoken to the pilot includes aircraft ahead that have left the queue.
            /// </summary>
            public int AnnouncedQueuePosition { get; set; }
            public bool IsBacktrackDeparture { get; set; }
            public RunwayDetails TargetRunway { get; set; }
            /// <summary>
            /// Aircraft position projected onto the runway start-to-end line;
            /// ApplyTakeoffClearanceFlags uses it as the player's takeoff position.
            /// </summary>
            public Vector3 PointAlongRunway { get; set; }
        }

        /// <summary>
        /// The isProxy flag is only forwarded to the two scripts built here; it does not change any
        /// decision.
        /// </summary>
        public static DepartureEvaluationResult EvaluateDeparture(
            Aircraft aircraft,
            ControllerAI atcAI,
            bool isProxy)
        {
            var result = new DepartureEvaluationResult
            {
                CanProceed = false,
                RecommendedAction = DepartureAction.None,
                QueuePosition = 1,
                AnnouncedQueuePosition = 1
            };

            // Without an airport instance nothing can be evaluated, so the default result is
            // returned (None, CanProceed false).
            if (atcAI.Airport == null || atcAI.Airport.airportInstance == null)
                return result;

            var flags = aircraft.AircraftStateFlags;
            string runwayId = flags.assignedRunway;

            // An assigned runway that is not in this airport's table also yields the default
            // result with no script.
            if (!atcAI.Airport.runwaysById.TryGetValue(runwayId, out var targetRunway))
                return result;

            result.TargetRunway = targetRunway;

            var startPos = targetRunway.ReturnStartPos(atcAI.CommonData.PlayerData, false);
            var endPos = targetRunway.ReturnEndPos(atcAI.CommonData.PlayerData);
            var aircraftPos = aircraft.WorldPosition.Position;
            // Computed before the gates so it is available both to the runway-width proximity test
            // and to callers issuing a takeoff clearance.
            var pointAlongRunway = TransformUtilities.ReturnIntersectionAlongPlane(startPos, endPos, aircraftPos);
            result.PointAlongRunway = pointAlongRunway;

            // No flight plan → return script
            if (!flags.hasFlightPlan)
            {
                result.RecommendedAction = DepartureAction.NoFlightPlan;
                result.Script = new NoFlightPlanScript(aircraft, atcAI, isProxy);
                return result;
            }

            // Backtrack pre-evaluation
            if (!flags.hasTaxiInstructions)
            {
                var endTaxiPos = aircraft.WorldPosition.Position;
                // Prefers an already validated entry point. Vector3.zero is treated as "none", in
                // which case the runway path supplies the closest taxi point within the extended
                // runway relative to the start position.
                var destinationTaxiPoint = aircraft.ValidatedRunwayEntryPoint != Vector3.zero
                    ? aircraft.ValidatedRunwayEntryPoint
                    : atcAI.Airport.airportInstance.Pathing.ReturnRunwayPathById(runwayId)
                        .ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runwayId, startPos);

                var taxiReadback = atcAI.Airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(
                    endTaxiPos, destinationTaxiPoint, runwayId,
                    aircraft.RunwayIdCrossingsIssued.ToList(),
                    TaxiDirection.Outgoing, Vector3.zero, false, false, false, true,
                    TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false);

                flags.isBacktrackDeparture = taxiReadback.ReturnRunwayBacktrack(
                    targetRunway, atcAI.CommonData.PlayerData);
            }

            result.IsBacktrackDeparture = flags.isBacktrackDeparture;

            // Distance gate
            bool isNearPos = EvaluateRunwayProximity(aircraft, flags, targetRunway, aircraftPos, pointAlongRunway, atcAI);
            if (!isNearPos)
            {
                result.RecommendedAction = DepartureAction.NotNearRunway;
                result.Script = new AircraftNotNearDepartureRunwayScript(aircraft, atcAI, isProxy);
                return result;
            }

            // Reservation lookup
            var runwayController = atcAI.Airport.airportInstance.RunwayController;
            var reservationSystem = atcAI.Airport.airportInstance.ReservationSystem;

            // Excludes this aircraft itself; null means no other aircraft is currently taking off
            // or landing on the runway.
            var occupyingAircraft = runwayController.ReturnHasAircraftTakingOffOrLanding(runwayId, aircraft);
            bool runwayInUse = occupyingAircraft != null;

            // Queue handling
            bool hasDepartureAccess = flags.hasTakeoffClearance || flags.lineupAndWaitInstruction;
            // Aircraft that already hold a line-up or takeoff clearance have left the queue (see
            // the Apply methods), so only the others are re-added. The call is named Try and may
            // be a no-op for one already queued.
            if (!flags.hasTakeoffClearance && !flags.lineupAndWaitInstruction)
            {
                runwayController.TryAddAircraftToDepartureQueue(runwayId, aircraft);
            }

            result.QueuePosition = runwayController.ReturnDepartureQueuePosition(runwayId, aircraft);
            // Example: queue position 2 with one departure cleared but not yet rolling gives an
            // announced position of 3.
            result.AnnouncedQueuePosition = result.QueuePosition + runwayController.ReturnDepartingNotYetRollingCount(runwayId);

            // Fills occupyingAircraft from the reservation chain only when the runway controller
            // found none; an existing value is kept.
            CalculateOccupyingAircraft(aircraft, runwayId, reservationSystem, ref occupyingAircraft);
            result.OccupyingAircraft = occupyingAircraft;

            // Lineup-and-wait count and takeoff/landing count within runway bounds. Both exclude
            // this aircraft and are summed for the blocks that treat any presence as occupied.
            var occupyingAircrafts = runwayController.ReturnAircraftWithinRunwayBoundsLineupAndWait(runwayId, aircraft);
            var occupyingAircrafts2 = runwayController.ReturnAircraftWithinRunwayBoundsTakeoffLanding(runwayId, aircraft);
            int occupyingAircraftsCount2 = occupyingAircrafts2 + occupyingAircrafts;

            // Named as it stands: the number of aircraft waiting to cross this runway, with 30
            // passed as the search argument. It is used later only in the occupancy checks.
            var aircraftGoAround = atcAI.Airport.airportInstance
                .ReturnAircraftWaitingToCrossTargetRunway(runwayId, 30f).Count;

            bool runwayOccupied = result.OccupyingAircraft != null;

            // VFR safety check: player departure during visual separation
            if (runwayOccupied
                && flags.hasVFRClearance
                && occupyingAircraft != null
                && !occupyingAircraft.AircraftData.IsOnGround)
            {
                var runwayLandCoord_vfr = targetRunway.ReturnLandCoord();
                float distToTouchdown_vfr = TransformUtilities.WorldCoordDistanceMilesFloat(
                    occupyingAircraft.WorldPosition.worldCoord, runwayLandCoord_vfr);

                if (distToTouchdown_vfr > 3f)
                {
                    runwayOccupied = false;
                    runwayInUse = false;
                }
            }

            // Decision chain — each path sets proposed action + CanProceed

            // Already queued without departure access: acknowledge queue position.
            if (flags.isInDepartureQueue && !hasDepartureAccess && !flags.holdShortRunwayInstruction)
            {
                result.RecommendedAction = DepartureAction.AcknowledgeQueuePosition;
                result.CanProceed = true;
                return result;
            }

            if (!flags.holdShortRunwayInstruction && !hasDepartureAccess)
            {
                // With no instruction yet, any sign of traffic (occupier, aircraft ahead in the
                // queue, a lined-up aircraft, or a takeoff or landing in progress) yields a
                // hold-short instruction before any timing is considered.
                if (runwayOccupied || result.QueuePosition > 1 || occupyingAircrafts > 0 || runwayInUse)
                {
                    result.RecommendedAction = DepartureAction.HoldShort;
                    result.CanProceed = true;
                    return result;
                }
            }

            // Backtrack instruction already issued — clear for takeoff
            if (flags.isBacktrackDeparture && flags.hasBacktrackInstruction)
            {
                result.RecommendedAction = DepartureAction.ClearedForTakeoff;
                result.CanProceed = true;
                return result;
            }

            // Lineup instruction: aircraft is on the runway, waiting for takeoff clearance
            if (flags.lineupAndWaitInstruction)
            {
                // A lined-up aircraft is held, not re-instructed, while wake separation is still
                // running, any aircraft is within runway bounds, or an arrival is already cleared
                // to land.
                bool wakeBlocks = runwayController.ReturnWakeBlocksDepartureById(runwayId, aircraft.AircraftData.AirframeWakeType);
                if (wakeBlocks || occupyingAircraftsCount2 > 0 || runwayController.HasAircraftClearedToLand(runwayId))
                {
                    result.CanProceed = false;
                    return result;
                }

                var closestArrival = runwayController.ReturnClosestIncomingAircraftWithSpeed(runwayId);
                Aircraft lineupArrival = closestArrival.Item1;
                float lineupArrivalDistNm = closestArrival.Item2;
                int lineupArrivalSpeed = closestArrival.Item3;
                // Falls back to the closest aircraft merely assigned to the runway when no
                // incoming aircraft with speed is reported.
                if (lineupArrival == null)
                {
                    var closestAssigned = runwayController.ReturnClosestAssignedAircraftWithSpeed(runwayId);
                    lineupArrival = closestAssigned.Item1;
                    lineupArrivalDistNm = closestAssigned.Item2;
                    lineupArrivalSpeed = closestAssigned.Item3;
                }

                var lineupHoldReasons = new List<string>();
                // Arrivals with zero distance or zero speed are ignored, which also avoids
                // dividing by zero below.
                if (lineupArrival != null && lineupArrivalDistNm > 0f && lineupArrivalSpeed > 0)
                {
                    float distanceToGateNm = lineupArrivalDistNm - 1f;
                    if (distanceToGateNm <= 0f)
                    {
                        lineupHoldReasons.Add($"LUAW: arrival short final ({Cs(lineupArrival)} {lineupArrivalDistNm:F1}nm)");
                    }
                    else
                    {
                        // Seconds until the arrival reaches 1nm before the threshold. Example: 4nm
                        // at 120kt gives 3/120*3600 = 90s; with 60s of runway occupancy the limit
                        // is 75s, so takeoff is allowed. At 3.5nm it would be 75s and the aircraft
                        // is held.
                        float secondsToGate = distanceToGateNm / lineupArrivalSpeed * 3600f;
                        int occupancySeconds = aircraft.AircraftPerformanceData
                            .takeoff.expectedRunwayOccupancySeconds;
                        if (secondsToGate <= occupancySeconds + 15)
                            lineupHoldReasons.Add($"LUAW: arrival spacing ({Cs(lineupArrival)} {lineupArrivalDistNm:F1}nm)");
                    }
                }

                // A crossing runway whose intersection is held by an arrival also keeps the
                // lined-up aircraft waiting.
                if (runwayController.IntersectionHeldByArrival(runwayId, aircraft, out var lineupBlocker))
                    lineupHoldReasons.Add("Crossing runway arrival (" + Cs(lineupBlocker) + ")");

                // The reason strings are only counted here; any entry means hold.
                if (lineupHoldReasons.Count > 0)
                {
                    result.CanProceed = false;
                    return result;
                }

                result.RecommendedAction = DepartureAction.ClearedForTakeoff;
                result.CanProceed = true;
                return result;
            }

            // Proceed gate: block if this aircraft is still behind others in the departure queue
            if (result.QueuePosition > 1 && !hasDepartureAccess)
            {
                // Gives the runway controller a chance to promote an aircraft that is ready at the
                // hold-short point. Positions are re-read only when it succeeds, so a stale
                // position is never used after a reorder.
                if (runwayController.TryPromoteReadyAtHoldShort(runwayId, aircraft))
                {
                    result.QueuePosition = runwayController.ReturnDepartureQueuePosition(runwayId, aircraft);
                    result.AnnouncedQueuePosition = result.QueuePosition
                        + runwayController.ReturnDepartingNotYetRollingCount(runwayId);
                }

                if (result.QueuePosition > 1)
                {
                    result.CanProceed = false;
                    return result;
                }
            }

            // AI aircraft must be waiting at the hold-short point
            if (!aircraft.IsPlayer && !flags.isWaitingRunwayHoldShort && !hasDepartureAccess)
            {
                result.CanProceed = false;
                return result;
            }

            // True when wake separation from a previous movement still blocks this aircraft's wake
            // category; checked again in the occupancy block below.
            bool rcwInvolved = runwayController.ReturnWakeBlocksDepartureById(runwayId, aircraft.AircraftData.AirframeWakeType);

            // Backtrack / Lineup and Wait eligibility while the runway is in use
            if (!flags.holdShortRunwayBacktrackInstruction
                && !flags.lineupAndWaitInstruction
                && occupyingAircrafts == 0)
            {
                if (rcwInvolved || occupyingAircrafts2 > 0 || runwayInUse)
                {
                    bool reservedForArrival = false;
                    // On an active arrival runway, a landing clearance already issued reserves the
                    // runway and rules out lining up.
                    if (targetRunway.isActiveArrival && runwayController.HasAircraftClearedToLand(runwayId))
                        reservedForArrival = true;

                    if (!reservedForArrival && targetRunway.isActiveArrival)
                    {
                        var closestIncoming = runwayController.ReturnClosestIncomingAircraft(runwayId);
                        // Item2 is compared as a whole-number distance: an arrival 3 or less away
                        // counts as short final.
                        if (closestIncoming.Item1 != null && closestIncoming.Item2 <= 3)
                            reservedForArrival = true; // short final -> no line-up
                    }

                    // Circuit traffic on base/final blocks the line-up
                    if (!reservedForArrival && atcAI.Airport.isPlayerAirport)
                    {
                        var cm = atcAI.Airport.airportInstance.CircuitManager;
                        if (cm != null)
                        {
                            var circuitAircraft = cm.GetCircuitAircraft(runwayId);
                            for (int i = 0; i < circuitAircraft.Count; i++)
                            {
                                var state = circuitAircraft[i];
                                if (state.Aircraft == null) continue;
                                if (state.CurrentLeg == CircuitLeg.Base || state.CurrentLeg == CircuitLeg.Final
                                    || state.Aircraft.AircraftStateFlags.blockedRunwayOnLanding
                                    || state.Aircraft.AircraftStateFlags.vfrHasReportFinalInstruction)
                                {
                                    reservedForArrival = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (!reservedForArrival)
                    {
                        if (flags.isBacktrackDeparture)
                        {
                            // Holds the backtrack when the next arrival would reach its 1nm gate
                            // before this aircraft could backtrack and get airborne with the
                            // margin. Example: estimate 110s + 15s margin = 125s, so an arrival
                            // 120s out blocks.
                            if (UseDepartureTimingBudget && !flags.holdShortRunwayBacktrackInstruction)
                            {
                                float backtrackArrivalSeconds = NextArrivalGoAroundSeconds(
                                    runwayId, runwayController, out var backtrackArrival);
                                if (backtrackArrival != null && backtrackArrivalSeconds >= 0f)
                                {
                                    float airborneSeconds = EstimateTimeToAirborneSeconds(
                                        aircraft, targetRunway, runwayId, runwayController, atcAI, true);
                                    if (backtrackArrivalSeconds <= airborneSeconds + DepartureTimingMarginSeconds)
                                    {
                                        result.CanProceed = false;
                                        return result;
                                    }
                                }
                            }

                            // Marks that the backtrack/hold-short decision was taken. This also
                            // keeps the enclosing block from being entered again on later
                            // evaluations.
                            flags.holdShortRunwayBacktrackInstruction = true;
                            // If no hold-short instruction exists yet, one is recommended now.
                            // Otherwise the aircraft keeps holding with no new instruction.
                            if (!flags.holdShortRunwayInstruction)
                            {
                                result.RecommendedAction = DepartureAction.HoldShort;
                                result.CanProceed = true;
                                return result;
                            }

                            result.CanProceed = false;
                            return result;
                        }

                        // Aircraft still rolling slowly on the runway — wait
                        if (occupyingAircrafts2 > 0)
                        {
                            var rollingAircraft = runwayController.ReturnHasAircraftTakingOffOrLanding(runwayId, aircraft);
                            if (rollingAircraft != null
                                && rollingAircraft.AircraftData.IsOnGround
                                && rollingAircraft.AircraftData.GroundSpeedKnots < 40)
                            {
                                result.CanProceed = false;
                                return result;
                            }
                        }

                        float secondsToArrival = NextArrivalGoAroundSeconds(runwayId, runwayController, out var nextArrival);
                        if (nextArrival != null && secondsToArrival >= 0f)
                        {
                            // Zero means the arrival is already inside its 1nm gate.
                            if (secondsToArrival <= 0f)
                            {
                                result.CanProceed = false;
                                return result;
                            }

                            // Example with the budget off: 50s of occupancy + 60 = 110s, and with
                            // the 15s margin an arrival 120s out still blocks the line-up while
                            // one 130s out does not.
                            float requiredSeconds = UseDepartureTimingBudget
                                ? EstimateTimeToAirborneSeconds(aircraft, targetRunway, runwayId, runwayController, atcAI, false)
                                : aircraft.AircraftPerformanceData.takeoff.expectedRunwayOccupancySeconds + 60f;
                            if (secondsToArrival <= requiredSeconds + DepartureTimingMarginSeconds)
                            {
                                result.CanProceed = false;
                                return result;
                            }
                        }

                        result.RecommendedAction = DepartureAction.LineupAndWait;
                        result.CanProceed = true;
                        return result;
                    }
                }
            }

            // Occupancy checks
            if (runwayOccupied && !flags.lineupAndWaitInstruction)
            {
                result.CanProceed = false;
                return result;
            }

            if (occupyingAircrafts > 0 && !flags.lineupAndWaitInstruction)
            {
                result.CanProceed = false;
                return result;
            }

            // Three or more aircraft waiting to cross hold the departure only when the runway is
            // otherwise idle, which leaves room for them to cross.
            if (aircraftGoAround > 2 && !runwayInUse && !flags.lineupAndWaitInstruction)
            {
                result.CanProceed = false;
                return result;
            }

            // Any aircraft within runway bounds, lined up or taking off or landing, blocks takeoff
            // here.
            if (occupyingAircraftsCount2 > 0)
            {
                result.CanProceed = false;
                return result;
            }

            if (rcwInvolved)
            {
                result.CanProceed = false;
                return result;
            }

            // Circuit traffic guard: hold the departure while circuit aircraft
            // are on base/final or are extending downwind/orbiting.
            if (atcAI.Airport.isPlayerAirport)
            {
                var circuitMgr = atcAI.Airport.airportInstance?.CircuitManager;
                if (circuitMgr != null)
                {
                    var circuitAircraft = circuitMgr.GetCircuitAircraft(runwayId);
                    for (int i = 0; i < circuitAircraft.Count; i++)
                    {
                        var state = circuitAircraft[i];
                        if (state.Aircraft == null) continue;

                        if (state.CurrentLeg == CircuitLeg.Base || state.CurrentLeg == CircuitLeg.Final
                            || state.CurrentLeg == CircuitLeg.Unknown || state.Aircraft.AircraftStateFlags.vfrHasReportFinalInstruction)
                        {
                            // Unknown-leg aircraft only block once they have reported
                            if (state.CurrentLeg != CircuitLeg.Unknown || state.Aircraft.AircraftStateFlags.hasReportedCircuitIntentions
                                || state.Aircraft.AircraftStateFlags.vfrHasReportFinalInstruction)
                            {
                                result.CanProceed = false;
                                return result;
                            }
                        }
                        else
                        {
                            if (state.Aircraft.AircraftStateFlags.isExtendingDownwind && !flags.lineupAndWaitInstruction)
                            {
                                result.CanProceed = false;
                                return result;
                            }

                            // Orbiting traffic stops blocking once three or more departures are
                            // waiting, so the queue can drain.
                            if (state.Aircraft.AircraftStateFlags.isOrbiting && !flags.lineupAndWaitInstruction
                                && runwayController.ReturnWaitingDepartureCount(runwayId) < 3)
                            {
                                result.CanProceed = false;
                                return result;
                            }
                        }
                    }
                }
            }

            // Backtrack: hold while an arrival is within 10nm, otherwise authorize backtrack
            if (flags.isBacktrackDeparture && !flags.hasBacktrackInstruction)
            {
                var incoming = runwayController.ReturnClosestIncomingAircraft(runwayId);
                var nearArrival = incoming.Item1;
                int nearDist = incoming.Item2;
                if (nearArrival != null && nearDist < 10.0f)
                {
                    result.CanProceed = false;
                    return result;
                }

                result.RecommendedAction = DepartureAction.Backtrack;
                result.CanProceed = true;
                return result;
            }

            // Collect arrival timing blockers
            var holdReasons = new List<string>();

            // Same 1nm-gate timing as the lineup branch but with a 30s margin. Example: 4nm at
            // 120kt gives 90s, and with 60s of occupancy 90 <= 90, so the aircraft is held.
            if (!flags.lineupAndWaitInstruction)
            {
                var primaryArrival = runwayController.ReturnClosestIncomingAircraftWithSpeed(runwayId);
                Aircraft arrivalAircraft = primaryArrival.Item1;
                float arrivalDistNm = primaryArrival.Item2;
                int arrivalSpeed = primaryArrival.Item3;
                if (arrivalAircraft == null)
                {
                    var assignedArrival = runwayController.ReturnClosestAssignedAircraftWithSpeed(runwayId);
                    arrivalAircraft = assignedArrival.Item1;
                    arrivalDistNm = assignedArrival.Item2;
                    arrivalSpeed = assignedArrival.Item3;
                }

                if (arrivalAircraft != null && arrivalDistNm > 0f && arrivalSpeed > 0)
                {
                    float gateDistNm = arrivalDistNm - 1f;
                    if (gateDistNm <= 0f)
                    {
                        holdReasons.Add($"Arrival short final ({Cs(arrivalAircraft)} {arrivalDistNm:F1}nm)");
                    }
                    else
                    {
                        float gateSeconds = gateDistNm / arrivalSpeed * 3600f;
                        int occSecs = aircraft.AircraftPerformanceData.takeoff.expectedRunwayOccupancySeconds;
                        if (gateSeconds <= occSecs + 30)
                            holdReasons.Add($"Arrival spacing ({Cs(arrivalAircraft)} {arrivalDistNm:F1}nm)");
                    }
                }
            }

            // The crossing-runway arrival check applies to every remaining departure.
            if (runwayController.IntersectionHeldByArrival(
                    runwayId, aircraft, out var crossingBlocker))
                holdReasons.Add("Crossing runway arrival (" + Cs(crossingBlocker) + ")");

            if (holdReasons.Count > 0)
            {
                result.CanProceed = false;
                return result;
            }

            // Reached only when every gate above passed; the caller should follow with
            // ApplyTakeoffClearanceFlags.
            result.RecommendedAction = DepartureAction.ClearedForTakeoff;
            result.CanProceed = true;
            return result;
        }

        #region Private Helpers

        /// <summary>
        /// Queued aircraft are always treated as near. AI aircraft start as near and player
        /// aircraft as far. A known final taxi point overrides that default with a 350m test, and a
        /// runway-width test against the projected point is the last chance.
        /// </summary>
        private static bool EvaluateRunwayProximity(
            Aircraft aircraft,
            AircraftStateFlags flags,
            RunwayDetails targetRunway,
            Vector3 aircraftPos,
            Vector3 pointAlongRunway,
            ControllerAI atcAI)
        {
            // In departure queue — proceed
            if (flags.isInDepartureQueue)
                return true;

            bool isNearPos = !aircraft.IsPlayer;

            // Check with final taxi point
            if (flags.finalTaxiPoint != null)
            {
                var finalPoint = flags.finalTaxiPoint.Position;
                // This can turn an AI aircraft's default true into false when it is more than 350m
                // from its final taxi point; the width test below may still pass it.
                isNearPos = PositionUtilities.DistanceWithinMeters(350f, aircraftPos, finalPoint);
            }

            // Check with runway width
            if (!isNearPos)
            {
                isNearPos = PositionUtilities.DistanceWithinFeet(
                    targetRunway.widthFeet, aircraftPos, pointAlongRunway, 200);
            }

            return isNearPos;
        }

        /// <summary>
        /// Follows the taxi hold-point chain starting at this aircraft, at most 50 steps. It looks
        /// for an aircraft assigned to the same runway, without a descent instruction, whose
        /// reservation comparison does not come back as this aircraft.
        /// </summary>
        private static void CalculateOccupyingAircraft(
            Aircraft aircraft,
            string runwayId,
            TaxiReservationSystem reservationSystem,
            ref Aircraft occupyingAircraft)
        {
            int counter = 50;
            var localAircraft = aircraft;
            // The counter bounds the walk in case the hold-point chain loops back on itself.
            while (counter > 0)
            {
                var result = reservationSystem.ReturnNextHoldPoint(localAircraft);
                var heldAircraft = result.Item1;
                if (heldAircraft == null)
                    break;

                if (heldAircraft.AircraftStateFlags.assignedRunway == runwayId
                    && !heldAircraft.AircraftStateFlags.hasDescentInstruction)
                {
                    var other = reservationSystem.ReturnShortestOfTwoReservations(heldAircraft, aircraft);
                    if (other == null || (other != null && other != aircraft))
                    {
                        // Only fills an empty reference: if the caller already had an occupier,
                        // that one is kept and the walk stops.
                        if (occupyingAircraft != null)
                            break;
                        occupyingAircraft = heldAircraft;
                        return;
                    }
                }

                // Moves one link further, asking next for the hold point of the aircraft just
                // examined.
                localAircraft = heldAircraft;
                counter--;
            }
        }

        /// <summary>
        /// Sets only the instruction flag; queue membership is left as it was.
        /// </summary>
        public static void ApplyHoldShortFlags(Aircraft aircraft)
        {
            aircraft.AircraftStateFlags.holdShortRunwayInstruction = true;
        }

        /// <summary>
        /// Moves the aircraft from the departure queue onto the runway, so the next evaluation
        /// takes the lineup branch and no longer re-queues it.
        /// </summary>
        public static void ApplyLineupAndWaitFlags(Aircraft aircraft, ControllerAI atcAI, string runwayId)
        {
            var runwayController = atcAI.Airport.airportInstance.RunwayController;
            runwayController.TryRemoveAircraftFromDepartureQueue(runwayId, aircraft);
            runwayController.AddAircraftOnRunwayById(runwayId, aircraft);
            aircraft.AircraftStateFlags.lineupAndWaitInstruction = true;
        }

        /// <summary>
        /// Registers the aircraft on the runway and sets hasBacktrackInstruction; with
        /// isBacktrackDeparture still set, the next evaluation recommends takeoff. Earlier hold and
        /// line-up flags are cleared so they don't hold it back.
        /// </summary>
        public static void ApplyBacktrackFlags(Aircraft aircraft, ControllerAI atcAI, string runwayId)
        {
            var runwayController = atcAI.Airport.airportInstance.RunwayController;
            var flags = aircraft.AircraftStateFlags;
            runwayController.AddAircraftOnRunwayById(runwayId, aircraft);
            flags.holdShortRunwayBacktrackInstruction = false;
            flags.holdShortRunwayInstruction = false;
            flags.lineupAndWaitInstruction = false;
            flags.hasBacktrackInstruction = true;
        }

        public static void ApplyTakeoffClearanceFlags(
            Aircraft aircraft,
            ControllerAI atcAI,
            string runwayId,
            Vector3 pointAlongRunway)
        {
            // Order of registration: out of the queue, onto the runway, into takeoffs/landings,
            // and the wake recorded. Later evaluations of other aircraft then see this one as an
            // occupier and as a wake source.
            var runwayController = atcAI.Airport.airportInstance.RunwayController;
            var flags = aircraft.AircraftStateFlags;

            runwayController.TryRemoveAircraftFromDepartureQueue(runwayId, aircraft);
            runwayController.AddAircraftOnRunwayById(runwayId, aircraft);
            runwayController.AddAircraftToTakeoffLandings(runwayId, aircraft);
            runwayController.AddWakeToRunwayById(runwayId, aircraft.AircraftData.AirframeWakeType);

            // Only the player gets an explicit takeoff position, taken from the projected point
            // computed during evaluation.
            if (aircraft.IsPlayer)
            {
                flags.runwayTakeoffPos = new WorldPosition(pointAlongRunway, atcAI.CommonData.PlayerData);
            }

            flags.holdShortRunwayInstruction = false;
            flags.lineupAndWaitInstruction = false;

            // An aircraft that has already landed is registered on the runway but not given the
            // takeoff clearance flag.
            if (!flags.hasLanded)
            {
                flags.hasTakeoffClearance = true;
            }
        }

        public static AircraftData.WakeDesignation GetLastWakeOnRunway(
            ControllerAI atcAI, string runwayId)
        {
            return atcAI.Airport.airportInstance.RunwayController.ReturnLastWakeOnRunwayById(runwayId);
        }

        /// <summary>
        /// True when the aircraft holds a hold-short or line-up-and-wait instruction.
        /// </summary>
        public static bool IsCommand(AircraftStateFlags flags)
        {
            return flags.holdShortRunwayInstruction || flags.lineupAndWaitInstruction;
        }

        /// <summary>
        /// Calls to this method are compiled only when UNITY_EDITOR is defined.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        private static void SetHoldReason(AircraftStateFlags flags, string reason)
        {
            flags.debugHoldReason = reason;
        }

        /// <summary>
        /// Callsign for hold-reason text, or "?" when there is no aircraft or flight plan.
        /// </summary>
        private static string Cs(Aircraft aircraft)
        {
            if (aircraft == null || aircraft.FlightPlan == null)
                return "?";
            return aircraft.FlightPlan.planCallsign;
        }

        #endregion

        #region Backtrack Timing Helpers

        /// <summary>
        /// Simulation-wide toggle for the timing-based backtrack and lineup gate
        /// (departure aircraft only). When false, backtracks skip the arrival timing
        /// check and line-ups use only the aircraft's runway occupancy time plus a margin.
        /// </summary>
        public static bool UseDepartureTimingBudget = true;
        /// Estimated seconds for a departure aircraft to become airborne, from its
        /// current position. Includes backtrack taxi time, remaining wake separation,
        /// crossing-arrival clearance time and the aircraft's own runway-occupancy time.
        private static float EstimateTimeToAirborneSeconds(
            Aircraft aircraft,
            RunwayDetails targetRunway,
            string runwayId,
            AirportRunwayController runwayController,
            ControllerAI atcAI,
            bool isBacktrack)
        {
            // Start-to-runway backtrack time. Example with a distance of 60: 60/0.1 = 600, then
            // 600/12 + 20 = 70 added to the 12s base.
            float seconds = 12f; // ATC clearance / ground contact round trip

            if (isBacktrack)
            {
                var runwayStart = targetRunway.ReturnStartPos(atcAI.CommonData.PlayerData, false);
                float taxiSeconds = Vector3.Distance(
                    aircraft.WorldPosition.Position, runwayStart) / 0.1f;
                seconds += taxiSeconds / 12f + 20f;
            }

            var wakeType = aircraft.AircraftData.AirframeWakeType;

            // Existing aircraft on runway still has to clear wake separation.
            float wakeSep = runwayController.ReturnWakeSeparationRemainingById(runwayId, wakeType);

            // A preceding departure (takeoff clearance, no landing clearance) raises the wake wait
            // to at least the required separation between its wake category and this aircraft's.
            var occupyingAircraft = runwayController.ReturnHasAircraftTakingOffOrLanding(runwayId, aircraft);
            if (occupyingAircraft != null
                && occupyingAircraft.AircraftStateFlags.hasTakeoffClearance
                && !occupyingAircraft.AircraftStateFlags.hasLandingClearance)
            {
                wakeSep = Mathf.Max(
                    wakeSep,
                    AircraftData.RequiredWakeSeparationSeconds(
                        occupyingAircraft.AircraftData.AirframeWakeType, wakeType));
            }

            seconds += wakeSep;
            // Adds the time reported for crossing-runway arrivals to clear; the runway controller
            // returns this value.
            seconds += runwayController.ReturnCrossingArrivalClearSeconds(runwayId, aircraft);

            // Own runway occupancy (from performance data)
            seconds += aircraft.AircraftPerformanceData.takeoff
                .expectedRunwayOccupancySeconds;

            return seconds;
        }

        /// <summary>
        /// Returns seconds until the closest arrival on this runway reaches a point
        /// 1nm before the threshold (0 if already inside it). Returns -1 when there
        /// is no arrival with a usable distance and speed.
        /// </summary>
        private static float NextArrivalGoAroundSeconds(
            string runwayId,
            AirportRunwayController runwayController,
            out Aircraft arrival)
        {
            // Tries incoming aircraft first, then aircraft assigned to the runway, as in the
            // inline timing checks of EvaluateDeparture.
            var closestIncoming = runwayController.ReturnClosestIncomingAircraftWithSpeed(runwayId);
            var incomingAircraft = closestIncoming.Item1;
            float distanceToThresholdNm = closestIncoming.Item2;
            int speedKnots = closestIncoming.Item3;

            if (incomingAircraft == null)
            {
                var closestAssigned = runwayController.ReturnClosestAssignedAircraftWithSpeed(runwayId);
                incomingAircraft = closestAssigned.Item1;
                distanceToThresholdNm = closestAssigned.Item2;
                speedKnots = closestAssigned.Item3;
            }

            arrival = incomingAircraft;
            // Returns -1 for no usable arrival, so callers test arrival != null and a non-negative
            // result before using the time.
            if (incomingAircraft == null || distanceToThresholdNm <= 0f || speedKnots <= 0)
                return -1f;

            float distanceToGateNm = distanceToThresholdNm - 1f;
            if (distanceToGateNm <= 0f) return 0f;
            // Example: 5nm at 150kt gives (4/150)*3600 = 96s to the 1nm gate.
            float secondsToGate = (distanceToGateNm / speedKnots) * 3600f;
            return secondsToGate;
        }

        #endregion
    }
}
