using System;
using System.Collections.Generic;
using Pathing;
using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// Substate that moves the aircraft along its taxi spline. Every half second it decides from
    /// the taxi blockers, the reservation system and the traffic on the route ahead whether to
    /// proceed, slow, hold, re-route or ask for a blocking aircraft to be removed. It stops at
    /// runway hold-shorts it holds no crossing for; a departure stops at its final hold point and
    /// hands over to the tower substates, or rolls on to the takeoff state once cleared onto the
    /// runway; an arrival parks at its gate.
    /// </summary>
    public class TaxiState : TrafficLogicStateBase
    {
        // Seconds between traffic decisions; the aircraft moves every tick.
        private const float DecisionInterval = 0.5f;

        // Distances are scene units (10 m each).
        private const float PointReachedDistance = 0.5f;
        private const float StopReachedDistance = 0.3f;
        private const float TakeoffHandoverDistance = 0.5f;
        private const float ReservationLookahead = 6f;
        private const float TrafficLookahead = 10f;
        private const float CorridorHalfWidth = 1.5f;
        private const float FollowMargin = 1.5f;
        private const float FollowSlowBand = 4f;
        private const float MinFollowSpeedModifier = 0.3f;
        private const float MergeStandoff = 1f;
        private const int MovingKnots = 2;
        private const int RerouteAvoidNodes = 4;

        // Seconds.
        private const float FollowVocalizeSeconds = 15f;
        private const float RerouteAfterSeconds = 45f;
        private const float RerouteAvoidSeconds = 60f;
        private const int MaxReroutes = 3;
        private const float BlockedRemovalSeconds = 300f;
        private const float BlockedRemovalRetrySeconds = 30f;

        private readonly IStateMachine parentStateMachine;
        private readonly TrafficTaxiState trafficTaxiState;

        private List<TaxiPoint> trackedPath;
        // Index of the first point of the taxi path not yet passed.
        private int pathIndex;
        private float decisionTimer;
        private TaxiDecision decision = TaxiDecision.Proceed;
        private Vector3 lookAheadPos;
        private float holdStartTime = -1f;
        private Aircraft lastSwapTarget;
        private bool triedSwap;
        private bool rerouteTried;
        private int rerouteCount;
        private float nextRemovalRequestTime;
        private bool holdingAtCrossing;

        private TrafficSplineController SplineController => logicController.SplineController;
        private TaxiReservationSystem ReservationSystem => SplineController.ReservationSystem;
        private bool IsDeparture => SplineController.TaxiToRunway;

        public TaxiState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficTaxiState trafficTaxiState) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
            this.trafficTaxiState = trafficTaxiState;
        }

        public override void OnEnter()
        {
            // Decide on the first tick after (re-)entering.
            decisionTimer = 0f;
            lookAheadPos = transform.position;
        }

        public override void OnTick()
        {
            TrafficSplineController splineController = SplineController;
            // Without a spline the aircraft cannot move; OnTickTaxi logs the stall.
            if (splineController.SplinePath == null || splineController.TaxiPath == null || splineController.TaxiPath.Count == 0)
            {
                splineController.OnTickTaxi(true);
                return;
            }

            UpdatePathProgress();

            bool decisionTick = false;
            decisionTimer -= Time.deltaTime;
            if (decisionTimer <= 0f)
            {
                decisionTimer = DecisionInterval;
                decisionTick = true;
                decision = ResolveTraffic();
                if (!ApplyDecision(decision))
                    return;
                // A re-route replaces the path.
                UpdatePathProgress();
            }

            List<TaxiPoint> path = splineController.TaxiPath;
            int lastIndex = path.Count - 1;
            bool departingOntoRunway = IsDeparture && trafficTaxiState.TaxiOntoRunway;

            // A departure's stop is its final hold point (the path itself may run on onto the
            // runway); an arrival's is the end of the path at the gate.
            TaxiPoint finalPoint = IsDeparture ? Flags.finalTaxiPoint : null;
            int finalIndex = finalPoint != null ? IndexInRemainingPath(finalPoint.InstanceId) : -1;
            int stopIndex = finalIndex >= 0 ? finalIndex : lastIndex;
            TaxiPoint stopPoint = path[stopIndex];

            // An uncleared runway crossing before that stop comes first.
            int crossingIndex = FindCrossingHold(out RunwayHoldShort crossing);
            bool stopIsCrossing = crossingIndex >= 0 && crossingIndex <= stopIndex;
            if (stopIsCrossing)
                stopIndex = crossingIndex;

            float brakingDistance = BrakingDistance();
            float distToStop = DistanceAlongPath(stopIndex);
            bool atStop = distToStop <= StopReachedDistance
                          || (!stopIsCrossing && stopIndex == lastIndex && splineController.SplineLerpT >= 1f);

            bool holdPosition = logicController.DebugHoldAircraft;
            // A departure cleared onto the runway rolls through its final hold point without
            // stopping; every other stop is braked for.
            bool rollsThrough = departingOntoRunway && !stopIsCrossing;
            if (!rollsThrough && (atStop || distToStop <= brakingDistance + StopReachedDistance))
                holdPosition = true;

            if (decision.Kind == TaxiDecisionKind.Hold)
            {
                if (decision.HoldNode == null)
                {
                    holdPosition = true;
                }
                else
                {
                    // Merges are held a half length plus a margin short of the shared node.
                    int holdIndex = IndexInRemainingPath(decision.HoldNode.InstanceId);
                    float standoff = LengthUnits(aircraft) * 0.5f + MergeStandoff;
                    if (holdIndex < 0 || DistanceAlongPath(holdIndex) - standoff <= brakingDistance + StopReachedDistance)
                        holdPosition = true;
                }
            }

            float speedModifier = decision.Kind == TaxiDecisionKind.ProceedAtSpeed ? decision.SpeedModifier : 1f;
            splineController.OnTickTaxi(holdPosition, speedModifier);
            lookAheadPos = splineController.OnTickLookAhead();

            if (stopIsCrossing && atStop)
                HoldAtCrossing(crossing, crossingIndex);
            else
                ClearCrossingHold();

            if (stopIsCrossing)
            {
                HandleDepartureQueue(decisionTick);
                return;
            }

            if (IsDeparture)
            {
                if (departingOntoRunway && distToStop <= TakeoffHandoverDistance)
                {
                    HandOverToTakeoff(stopPoint);
                    return;
                }
                if (!departingOntoRunway && atStop)
                {
                    ArriveAtHoldPoint(stopPoint);
                    return;
                }
                HandleDepartureQueue(decisionTick);
            }
            else if (atStop)
            {
                ArriveAtGate();
            }
        }

        /// <summary>
        /// Advances pathIndex past every point the aircraft has reached or is beyond along the
        /// next leg, and trims the reservation to the route still ahead (from the point last
        /// passed), so aircraft behind are released from the ground already covered.
        /// </summary>
        private void UpdatePathProgress()
        {
            List<TaxiPoint> path = SplineController.TaxiPath;
            if (!ReferenceEquals(path, trackedPath))
            {
                trackedPath = path;
                pathIndex = 0;
            }

            Vector3 pos = Flat(transform.position);
            bool advanced = false;
            while (pathIndex < path.Count - 1)
            {
                Vector3 a = Flat(path[pathIndex].Position);
                Vector3 b = Flat(path[pathIndex + 1].Position);
                float distToA = Vector3.Distance(pos, a);
                bool passed = distToA <= PointReachedDistance
                              || (Vector3.Dot(pos - a, b - a) > 0f && distToA <= Vector3.Distance(a, b));
                if (!passed)
                    break;
                pathIndex++;
                advanced = true;
            }

            TaxiReservationSystem reservationSystem = ReservationSystem;
            if (advanced && reservationSystem != null && reservationSystem.HasReservation(aircraft))
            {
                int start = Mathf.Max(0, pathIndex - 1);
                reservationSystem.UpdateReservationPath(aircraft, path.GetRange(start, path.Count - start));
            }
        }

        #region Traffic decisions

        /// <summary>
        /// Taxi blockers at the look-ahead point come first, then merge points shared with
        /// aircraft ahead in the reservation queue, then traffic standing or moving on the route
        /// ahead.
        /// </summary>
        private TaxiDecision ResolveTraffic()
        {
            AirportTaxiManager.TaxiBlocker blocker = FindBlocker();
            trafficTaxiState.SetHasBlockers(blocker != null);
            if (blocker != null)
                return new TaxiDecision(TaxiDecisionKind.Hold, GroundInteractionType.None, blocker.blockingAircraft,
                    TaxiHoldReason.Blocker, vocalize: true);

            TaxiDecision reservationDecision = ResolveReservation();
            if (reservationDecision.Kind == TaxiDecisionKind.Hold)
                return reservationDecision;

            TaxiDecision trafficDecision = ResolveRouteTraffic();
            // A merge the other aircraft gives way at is reported when nothing else applies.
            if (trafficDecision.Kind == TaxiDecisionKind.Proceed && reservationDecision.Kind == TaxiDecisionKind.Defer)
                return reservationDecision;
            return trafficDecision;
        }

        /// <summary>
        /// The first taxi blocker of another aircraft covering the look-ahead point or the point
        /// halfway to it. Blockers the aircraft already stands inside are ignored so it can
        /// drive out of them.
        /// </summary>
        private AirportTaxiManager.TaxiBlocker FindBlocker()
        {
            AirportTaxiManager taxiManager = CurrentAirport?.airportInstance?.TaxiManager;
            if (taxiManager == null)
                return null;

            Vector3 pos = transform.position;
            Vector3[] queries = { lookAheadPos, Vector3.Lerp(pos, lookAheadPos, 0.5f) };
            foreach (Vector3 query in queries)
            {
                (bool collides, AirportTaxiManager.TaxiBlocker blocker) = taxiManager.DetectCollision(aircraft, query);
                if (!collides || blocker.blockingAircraft == aircraft)
                    continue;
                if (taxiManager.DetectCollisionSingleBlocker(pos, blocker))
                    continue;
                return blocker;
            }
            return null;
        }

        /// <summary>
        /// Near a point shared with an aircraft ahead in the reservation queue, tries once per
        /// aircraft to swap ahead of it; where that fails and the two routes truly merge there,
        /// holds short of the point. Following on the same route is left to the spacing check.
        /// </summary>
        private TaxiDecision ResolveReservation()
        {
            TaxiReservationSystem reservationSystem = ReservationSystem;
            if (reservationSystem == null)
                return TaxiDecision.Proceed;

            var (next, _, holdPoint) = reservationSystem.ReturnNextHoldPoint(aircraft);
            if (next == null || holdPoint == null)
            {
                ClearSwap();
                return TaxiDecision.Proceed;
            }
            if (next != lastSwapTarget)
                ClearSwap();

            int index = IndexInRemainingPath(holdPoint.InstanceId);
            if (index < 0)
                return TaxiDecision.Proceed;
            float along = DistanceAlongPath(index);
            // Already in the junction: clear it rather than stop in it.
            if (along > ReservationLookahead || along < LengthUnits(aircraft) * 0.5f)
                return TaxiDecision.Proceed;

            if (!triedSwap)
            {
                triedSwap = true;
                lastSwapTarget = next;
                if (reservationSystem.TrySwapReservationWithTargetAircraft(aircraft, next))
                    return TaxiDecision.Proceed;
            }

            if (!reservationSystem.IsTrueMergePoint(aircraft, next, holdPoint))
                return TaxiDecision.Proceed;

            // Both stopping for each other would lock the junction.
            if (next.AircraftStateFlags.holdingForTaxiAircraft == aircraft)
                return TaxiDecision.Defer(GroundInteractionType.OncomingMerge);

            return new TaxiDecision(TaxiDecisionKind.Hold, GroundInteractionType.OncomingMerge, next,
                TaxiHoldReason.Merge, holdNode: holdPoint, vocalize: true);
        }

        /// <summary>
        /// The closest aircraft on the ground within the route corridor ahead: holds inside the
        /// follow margin and slows within the band beyond it. Traffic that holds for this aircraft
        /// is left to give way.
        /// </summary>
        private TaxiDecision ResolveRouteTraffic()
        {
            AirportInstance airportInstance = CurrentAirport?.airportInstance;
            if (airportInstance == null)
                return TaxiDecision.Proceed;

            List<Vector3> polyline = BuildRoutePolyline(TrafficLookahead);
            if (polyline.Count < 2)
                return TaxiDecision.Proceed;

            float halfLength = LengthUnits(aircraft) * 0.5f;
            Aircraft nearest = null;
            float nearestGap = float.MaxValue;
            bool nearestOncoming = false;

            foreach (Aircraft other in airportInstance.AircraftAtAirport)
            {
                if (other == null || other == aircraft)
                    continue;
                AircraftData data = other.AircraftData;
                if (!data.IsOnGround || data.IsParked)
                    continue;
                if (other.AircraftStateFlags != null && other.AircraftStateFlags.holdingForTaxiAircraft == aircraft)
                    continue;
                if (!TaxiConflictResolver.TryProjectOntoRoute(polyline, other.transform.position, CorridorHalfWidth, out float along, out Vector3 routeDirection))
                    continue;

                float gap = along - halfLength - LengthUnits(other) * 0.5f;
                if (gap >= nearestGap)
                    continue;

                Vector3 otherFacing = PositionUtilities.ReturnVectorFromHeading(data.HeadingTrue);
                nearest = other;
                nearestGap = gap;
                nearestOncoming = data.GroundSpeedKnots > MovingKnots && Vector3.Dot(Flat(otherFacing).normalized, routeDirection) < -0.7f;
            }

            if (nearest == null || nearestGap > FollowMargin + FollowSlowBand)
                return TaxiDecision.Proceed;

            GroundInteractionType interaction = nearestOncoming
                ? GroundInteractionType.OncomingMerge
                : IsInDepartureSequence(nearest) ? GroundInteractionType.DepartureSequence : GroundInteractionType.SameDirectionFollow;

            if (nearestGap <= FollowMargin)
            {
                // A follow stop is only spoken of once it outlasts normal taxi bunching.
                bool vocalize = interaction != GroundInteractionType.SameDirectionFollow
                                || (holdStartTime >= 0f && Time.time - holdStartTime > FollowVocalizeSeconds);
                return new TaxiDecision(TaxiDecisionKind.Hold, interaction, nearest, TaxiHoldReason.Traffic, vocalize: vocalize);
            }

            float modifier = Mathf.Lerp(MinFollowSpeedModifier, 1f, (nearestGap - FollowMargin) / FollowSlowBand);
            return new TaxiDecision(TaxiDecisionKind.ProceedAtSpeed, interaction, nearest, speedModifier: modifier);
        }

        /// <summary>
        /// Publishes the decision on the state flags, and runs the escape hatches of a long hold:
        /// one re-route around a blocker or merge, then removal of whatever heads the blocking
        /// chain. Returns false when the aircraft asked for removal and should not tick on.
        /// </summary>
        private bool ApplyDecision(TaxiDecision taxiDecision)
        {
            Flags.SetGroundResolver(taxiDecision);

            bool held = taxiDecision.Kind == TaxiDecisionKind.Hold;
            if (held && holdStartTime < 0f)
                holdStartTime = Time.time;
            if (!held)
            {
                holdStartTime = -1f;
                rerouteTried = false;
            }

            bool blockerHold = held && taxiDecision.Reason == TaxiHoldReason.Blocker;
            bool trafficHold = held && !blockerHold && taxiDecision.Other != null;
            Flags.isWaitingForTaxiAircraft = trafficHold;
            Flags.holdingForTaxiAircraft = trafficHold ? taxiDecision.Other : null;
            Flags.isWaitingForTaxiBlocker = blockerHold;
            Flags.waitingForBlockerAircraft = blockerHold && taxiDecision.Other != null && taxiDecision.Other.FlightPlan != null
                ? taxiDecision.Other.FlightPlan.planCallsign
                : string.Empty;

            // Queuing behind departures is not being stuck.
            bool countsAsStuck = held && taxiDecision.Interaction != GroundInteractionType.DepartureSequence;
            Flags.waitingForTaxiAircraftTime = countsAsStuck ? Flags.waitingForTaxiAircraftTime + DecisionInterval : 0f;
            if (!countsAsStuck)
                return true;

            bool rerouteCase = taxiDecision.Reason == TaxiHoldReason.Blocker || taxiDecision.Interaction == GroundInteractionType.OncomingMerge;
            if (rerouteCase && !rerouteTried && rerouteCount < MaxReroutes && Time.time - holdStartTime > RerouteAfterSeconds)
            {
                rerouteTried = true;
                if (TryReroute())
                {
                    decision = new TaxiDecision(TaxiDecisionKind.Reroute, taxiDecision.Interaction, taxiDecision.Other, taxiDecision.Reason);
                    Flags.SetGroundResolver(decision);
                    return true;
                }
            }

            if (Flags.waitingForTaxiAircraftTime > BlockedRemovalSeconds && Time.time >= nextRemovalRequestTime)
            {
                nextRemovalRequestTime = Time.time + BlockedRemovalRetrySeconds;
                Flags.hasIssuedBlockedTaxiWarning = true;
                decision = new TaxiDecision(TaxiDecisionKind.Remove, taxiDecision.Interaction, taxiDecision.Other, TaxiHoldReason.Stuck);
                Flags.SetGroundResolver(decision);
                EventLogger.Log($"[Taxi] {aircraft.FlightPlan?.planCallsign} held {Flags.waitingForTaxiAircraftTime:F0}s ({taxiDecision}) - resolving blocking chain", false);
                AIAircraftManager manager = aircraft.AircraftData.TrafficManager;
                if (manager != null)
                {
                    manager.ActionBlockedAircraftRemoval(aircraft);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the route from the current position with the blocked stretch ahead penalised,
        /// and a new spline along it. Returns false when no route could be built.
        /// </summary>
        private bool TryReroute()
        {
            TaxiPathCalculator calculator = CurrentAirport?.airportInstance?.Pathing?.PathCalculator;
            List<TaxiPoint> path = SplineController.TaxiPath;
            if (calculator == null || path.Count - pathIndex < 2)
                return false;

            var avoid = new HashSet<Guid>();
            int avoidEnd = Mathf.Min(path.Count - 1, pathIndex + RerouteAvoidNodes);
            for (int i = pathIndex; i < avoidEnd; i++)
                avoid.Add(path[i].InstanceId);
            calculator.ArmRerouteAvoidance(avoid, RerouteAvoidSeconds);

            bool rerouted = false;
            if (IsDeparture)
            {
                rerouted = logicController.GenerateTaxiPathToRunway(SplineController.RunwayTargetId, true, Flags.assignedExtendedThreshold);
            }
            else if (Flags.assignedGate != null)
            {
                logicController.GeneratePathToGate(Flags.assignedGate);
                rerouted = !ReferenceEquals(SplineController.TaxiPath, path);
            }
            calculator.DisarmRerouteAvoidance();

            if (!rerouted || SplineController.TaxiPath.Count < 2)
                return false;

            rerouteCount++;
            SplineController.DestroySpline();
            SplineController.GenerateTaxiSplinePath();
            EventLogger.Log($"[Taxi] {aircraft.FlightPlan?.planCallsign} re-routed around {avoid.Count} blocked taxi points (reroute {rerouteCount}/{MaxReroutes})", false);
            return true;
        }

        private void ClearSwap()
        {
            lastSwapTarget = null;
            triedSwap = false;
        }

        private void ClearTrafficHold()
        {
            Flags.isWaitingForTaxiAircraft = false;
            Flags.holdingForTaxiAircraft = null;
            Flags.isWaitingForTaxiBlocker = false;
            Flags.waitingForBlockerAircraft = string.Empty;
            Flags.waitingForTaxiAircraftTime = 0f;
        }

        private static bool IsInDepartureSequence(Aircraft other)
        {
            AircraftStateFlags f = other.AircraftStateFlags;
            return f != null && (f.isWaitingRunwayHoldShort || f.isInDepartureQueue || f.isReadyForDeparture
                                 || f.isWaitingRunwayCrossing || f.lineupAndWaitInstruction);
        }

        #endregion

        #region Runway hold-shorts and hand-overs

        /// <summary>
        /// Index on the route ahead of the first runway hold-short of the taxi readback that has
        /// no crossing issued. Entries already crossed, passed or off the route are dropped from
        /// the readback, so its first entry is always the one the controller is asked to clear.
        /// </summary>
        private int FindCrossingHold(out RunwayHoldShort crossing)
        {
            crossing = default;
            TaxiReadback readback = aircraft.TaxiReadback;
            if (readback == null)
                return -1;

            List<RunwayHoldShort> holdShorts = readback.runwayHoldShorts;
            TaxiPoint finalPoint = IsDeparture ? Flags.finalTaxiPoint : null;
            while (holdShorts.Count > 0)
            {
                RunwayHoldShort holdShort = holdShorts[0];
                Guid pointId = holdShort.TaxiPointInstanceId;
                if (pointId == Guid.Empty && holdShort.PathToRunway != null && holdShort.PathToRunway.Count > 0)
                    pointId = holdShort.PathToRunway[holdShort.PathToRunway.Count - 1].point.InstanceId;

                int index = IndexInRemainingPath(pointId);
                bool stale = aircraft.RunwayIdCrossingsIssued.Contains(holdShort.RunwayIdentifier)
                             || index < 0
                             || DistanceAlongPath(index) < -PointReachedDistance
                             || (finalPoint != null && pointId == finalPoint.InstanceId);
                if (!stale)
                {
                    crossing = holdShort;
                    return index;
                }
                holdShorts.RemoveAt(0);
            }
            return -1;
        }

        /// <summary>
        /// Waiting at a crossing hold-short: publishes the wait for the ground controller, which
        /// clears waiting aircraft that have room to vacate the far side. Where no controller can
        /// (no ground or tower, or comms ignored) the aircraft clears itself once there is room
        /// and the runway is not blocked for crossing.
        /// </summary>
        private void HoldAtCrossing(RunwayHoldShort crossing, int index)
        {
            holdingAtCrossing = true;
            Flags.isWaitingRunwayHoldShort = true;
            Flags.runwayHoldShort = crossing.RunwayPathTarget;
            Flags.waitingRunwayCrossingTime += Time.deltaTime;
            Flags.hasRoomToEnterHoldShortRunway = TaxiCrossingUtilities.CheckExitRoomFromPath(
                SplineController.TaxiPath, index, crossing.RunwayPathTarget, LengthUnits(aircraft),
                CurrentAirport.runways, ReservationSystem, aircraft, true);

            bool selfClear = logicController.DebugIgnoreComms
                             || (!CurrentAirport.hasGroundFrequency && !CurrentAirport.hasTowerFrequency);
            if (!selfClear || !Flags.hasRoomToEnterHoldShortRunway)
                return;

            AirportRunwayController runwayController = CurrentAirport.airportInstance?.RunwayController;
            if (runwayController != null && runwayController.ReturnRunwayBlockedForCrossing(crossing.RunwayIdentifier, aircraft))
                return;
            aircraft.AddRunwayClearanceIssued(crossing.RunwayIdentifier);
        }

        private void ClearCrossingHold()
        {
            if (!holdingAtCrossing)
                return;
            holdingAtCrossing = false;
            Flags.isWaitingRunwayHoldShort = false;
            Flags.runwayHoldShort = null;
            Flags.waitingRunwayCrossingTime = 0f;
            Flags.hasRoomToEnterHoldShortRunway = false;
        }

        /// <summary>
        /// Once handed off to tower while still taxiing, the aircraft tunes tower and joins the
        /// departure queue substate, which sends the departure request on the way and hands back
        /// here; while queued it looks in there on every decision tick.
        /// </summary>
        private void HandleDepartureQueue(bool decisionTick)
        {
            if (!decisionTick || !IsDeparture || trafficTaxiState.TaxiOntoRunway)
                return;

            if (Flags.isInDepartureQueue)
            {
                parentStateMachine.PushSubstate<WaitingInDepartureQueueState>();
                return;
            }

            if (Flags.handedOffTower && aircraft.TunedControllerAI != null && logicController.TryTuneTower())
                parentStateMachine.PushSubstate<WaitingInDepartureQueueState>();
        }

        /// <summary>
        /// Stopped at the final hold point: tower takes over through the switch-to-tower and
        /// takeoff-clearance substates. At a field without tower a departure that is not held
        /// for release lines up on its own once the runway is clear.
        /// </summary>
        private void ArriveAtHoldPoint(TaxiPoint holdPoint)
        {
            SplineController.SetRunwayHoldShortPos(holdPoint);
            Flags.isWaitingRunwayHoldShort = true;
            Flags.runwayHoldShort = holdPoint.RunwayHoldShortTarget;

            if (logicController.DebugIgnoreComms)
            {
                parentStateMachine.PushSubstate<WaitingForTakeoffClearanceState>();
                return;
            }

            if (!CurrentAirport.hasTowerFrequency && !aircraft.FlightPlan.holdForRelease)
            {
                if (RunwayClearForSelfRelease())
                    trafficTaxiState.SetTaxiOntoRunway(true);
                return;
            }

            parentStateMachine.PushSubstate<SwitchToTowerTaxiState>();
        }

        /// <summary>
        /// Nothing takes off or lands on the departure runway, nothing stands on it and no
        /// arrival is closer than 5 nm (the same gates as a release request).
        /// </summary>
        private bool RunwayClearForSelfRelease()
        {
            AirportRunwayController runwayController = CurrentAirport.airportInstance?.RunwayController;
            string runwayId = SplineController.RunwayTargetId;
            if (runwayController == null || string.IsNullOrEmpty(runwayId))
                return true;
            return runwayController.ReturnHasAircraftTakingOffOrLanding(runwayId, aircraft) == null
                   && runwayController.ReturnAircraftWithinRunwayBoundsTakeoffLanding(runwayId, aircraft) == 0
                   && runwayController.ReturnClosestAircraftLandingDistance(runwayId, aircraft) >= 5f;
        }

        /// <summary>
        /// At the final hold point with clearance onto the runway: the taxi spline and
        /// reservation are given up and the takeoff state builds the line-up from here.
        /// </summary>
        private void HandOverToTakeoff(TaxiPoint holdPoint)
        {
            SplineController.SetRunwayHoldShortPos(holdPoint);
            ClearTrafficHold();
            ReservationSystem?.ReleaseReservation(aircraft);
            SplineController.DestroySpline();
            logicController.PushFlightState(FlightState.Takeoff);
        }

        /// <summary>
        /// At the gate: the reservation is released and the aircraft stops and parks, facing the
        /// gate's heading. A parked aircraft gets no more position updates, so its stop (the speed
        /// readouts the simulator is handed, not only the controller's speed) is sent here: the
        /// simulator moves an object on by the last speed it was given.
        /// </summary>
        private void ArriveAtGate()
        {
            ClearTrafficHold();
            ReservationSystem?.ReleaseReservation(aircraft);
            logicController.VelocityController.NullifySpeed();
            aircraft.AircraftData.SetAirSpeedKnots(0);
            aircraft.AircraftData.SetGroundSpeedKnots(0);
            aircraft.AircraftData.SetHeadingTrue(Flags.assignedGate.heading);
            logicController.PushFlightState(FlightState.Parked);
            aircraft.AircraftData.TrafficInjector.UpdateAircraft(aircraft.AircraftData.SimObjectId, aircraft, true);
        }

        #endregion

        #region Route geometry

        /// <summary>
        /// Index of the point with the given id on the route from the point last passed onwards,
        /// or -1.
        /// </summary>
        private int IndexInRemainingPath(Guid id)
        {
            List<TaxiPoint> path = SplineController.TaxiPath;
            for (int i = Mathf.Max(0, pathIndex - 1); i < path.Count; i++)
            {
                if (path[i] != null && path[i].InstanceId == id)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Distance along the route to the point at index; negative (the straight distance back)
        /// for a point already passed.
        /// </summary>
        private float DistanceAlongPath(int index)
        {
            List<TaxiPoint> path = SplineController.TaxiPath;
            Vector3 pos = Flat(transform.position);
            if (index < pathIndex)
                return -Vector3.Distance(pos, Flat(path[index].Position));

            float distance = Vector3.Distance(pos, Flat(path[pathIndex].Position));
            for (int i = pathIndex; i < index; i++)
                distance += Vector3.Distance(Flat(path[i].Position), Flat(path[i + 1].Position));
            return distance;
        }

        /// <summary>
        /// Route distance covered while braking from the current speed to a stop; the spline is
        /// travelled at a quarter of the speed in scene units per second.
        /// </summary>
        private float BrakingDistance()
        {
            float braking = logicController.TaxiProfile.TaxiBrakingForce;
            float speed = logicController.VelocityController.CurrentSpeed;
            return braking > 0f ? 0.25f * speed * speed / (2f * braking) : 0f;
        }

        private List<Vector3> BuildRoutePolyline(float maxLength)
        {
            List<TaxiPoint> path = SplineController.TaxiPath;
            var polyline = new List<Vector3> { Flat(transform.position) };
            float length = 0f;
            for (int i = pathIndex; i < path.Count && length < maxLength; i++)
            {
                Vector3 next = Flat(path[i].Position);
                length += Vector3.Distance(polyline[polyline.Count - 1], next);
                polyline.Add(next);
            }
            return polyline;
        }

        private static float LengthUnits(Aircraft a) => a.AircraftData.AircraftLengthMeters * 0.1f;

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        #endregion
    }
}
