using Debugging.Performance;
using System;
using UnityEngine;
using System.Linq;
using AICommunicationSystem.IFR;

namespace TrafficAI
{
    /// <summary>
    /// Airborne top state; its substates run climb through landing plus the post-landing taxi
    /// request, and it owns the flight spline and its periodic rebuild.
    /// </summary>
    public class TrafficFlightState : StateMachineStateBase
    {
        public override FlightState FlightState { get; protected set; } = FlightState.Flight;
        const float updatePathInterval = 20f;
        /// <summary>
        /// Random first delay staggers path checks so aircraft spawned together do not all rebuild
        /// on the same frame.
        /// </summary>
        float updateTimer = UnityEngine.Random.Range(10f, 30f);
        bool isSplineReady = true;

        // Distance to the traffic's destination airport under which the
        // aircraft is considered "established" in its arrival.
        const float kArrivalStageEstablishedNm = 150f;

        public TrafficFlightState(TrafficLogicController logicController) : base(logicController)
        {
            subStates.Add(new ClimbFlightState(this, logicController));
            subStates.Add(new CruiseFlightState(this, logicController));
            subStates.Add(new LiveFollowCruiseState(this, logicController));
            subStates.Add(new DescendFlightState(this, logicController));
            subStates.Add(new LandFlightState(this, logicController));
            subStates.Add(new RequestTaxiToGateState(this, logicController));
            subStates.Add(new WaitTaxiToGateInstructionState(this, logicController));
            subStates.Add(new GoAroundState(this, logicController));
        }

        public override void OnEnter()
        {
            aircraft.AircraftData.SetIsOnGround(false);

            isSplineReady = true;

            // An empty runtime waypoint list means a mid-flight spawn, so the phase is inferred
            // from where the aircraft sits on the full flight plan path.
            if (aircraft.WaypointPath.Waypoints.Count == 0)
            {
                // Traffic not heading to the player's airport that qualifies for live follow
                // goes straight into live-follow cruise.
                if (!aircraft.AircraftData.TrafficDestinationIsPlayerAirport &&
                    LiveFollowCruiseState.ShouldEnter(aircraft))
                {
                    this.PushSubstate<LiveFollowCruiseState>();
                }
                else
                {
                    // Determine which section of waypoint path the aircraft is on
                    var path = aircraft.FlightPlan.ReturnCompletePath(false, true, false, false);
                    var waypoint = WaypointPath.ReturnCurrentWaypointFromPath(path.Waypoints.ToList(), aircraft.transform.position);

                    if (waypoint.isPastIfOrIaf || waypoint.isFinal)
                    {
                        // Close to the destination land, otherwise descend
                        var destAirport = aircraft.ReturnDestAirport();
                        float distToDest = destAirport != null
                            ? TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, destAirport.WorldCoord)
                            : float.MaxValue;
                        // Inside 15 miles of the destination past the IF or IAF the aircraft lands
                        // directly; a missing destination gives MaxValue and so always descends.
                        if (distToDest < 15f)
                            this.PushSubstate<LandFlightState>();
                        else
                            this.PushSubstate<DescendFlightState>();
                    }
                    // Established on an arrival or approach, or on a generated leg outside the flight plan
                    // that is neither an approach nor a departure vector: descend
                    else if ((waypoint.isStar || waypoint.isApproach) && IsEstablishedInArrival(aircraft)
                             || !waypoint.isInFlightPlan && !waypoint.isApproach && !waypoint.isDepartureVector)
                        this.PushSubstate<DescendFlightState>();
                    else if (waypoint.isRoute)
                    {
                        if (LiveFollowCruiseState.ShouldEnter(aircraft))
                            this.PushSubstate<LiveFollowCruiseState>();
                        else
                            this.PushSubstate<CruiseFlightState>();
                    }
                    // On a departure procedure, or on an ATC departure vector outside the flight plan: climb
                    else if (waypoint.isSid || (!waypoint.isInFlightPlan && waypoint.isDepartureVector))
                    {
                        this.PushSubstate<ClimbFlightState>();
                    }
                    else if (LiveFollowCruiseState.ShouldEnter(aircraft))
                    {
                        this.PushSubstate<LiveFollowCruiseState>();
                    }
                    else this.PushSubstate<CruiseFlightState>();
                }
                
            }
            // Will always be a path if spawned on the ground or when enabled from ramp stay
            else
            {
                this.PushSubstate<ClimbFlightState>();
            }

            // Rebuild the spline when forced or when the flight plan changed since the last build.
            if (aircraft.AircraftStateFlags.forceSplineRegeneration ||
                FlightSplineGenerator.IsPathStale(logicController.FlightSpline, aircraft))
            {
                // Substate ticks are held off until the coroutine delivers the spline, since they
                // would otherwise fly the old or empty path.
                isSplineReady = false;
                logicController.StartCoroutine(FlightSplineGenerator.GenerateFlightSplineCoroutine(aircraft,
                    aircraft.AircraftData.Altitude, false, (splineData) =>
                {
                    logicController.UpdateFlightSpline(splineData);
                    // The squawk is applied only once the new spline is in place, on both the
                    // rebuild and the no-rebuild path.
                    aircraft.AircraftData.SetTransponderValue(aircraft.FlightPlan.squawkCode);
                    aircraft.AircraftStateFlags.assignedSquawk = aircraft.FlightPlan.squawkCode;
                    isSplineReady = true;
                }));
            }
            else
            {
                aircraft.AircraftData.SetTransponderValue(aircraft.FlightPlan.squawkCode);
                aircraft.AircraftStateFlags.assignedSquawk = aircraft.FlightPlan.squawkCode;
            }
        }

        public override void OnExit()
        {
            logicController.ClearFlightSpline();
            isSplineReady = false;
        }

        /// <summary>
        /// Force immediate spline path rebuild (e.g., after backtrack).
        /// </summary>
        public void RequestImmediateSplineRebuild()
        {
            // Zero makes the next OnTick run the sync and staleness check at once instead of
            // waiting up to 20 seconds.
            updateTimer = 0f;
        }

        /// <summary>
        /// True when an aircraft is within kArrivalStageEstablishedNm of its
        /// destination airport, or when the aircraft or its destination is unknown.
        /// </summary>
        public static bool IsEstablishedInArrival(Aircraft aircraft)
        {
            // Unknown aircraft or destination counts as established, so callers lean towards
            // descending.
            if (aircraft == null) return true;

            Airport arrivalTarget = aircraft.ReturnDestAirport();
            if (arrivalTarget == null) return true;

            // For example at 140 miles out this is true and at 160 miles false.
            return TransformUtilities.WorldCoordDistanceMilesFloat(
                aircraft.WorldPosition.worldCoord, arrivalTarget.WorldCoord) <= kArrivalStageEstablishedNm;
        }

        public override void OnTick()
        {
            if (!isSplineReady) return;
            if (currentSubstate == null) return;

            using var _substate = InjectionTelemetry.MarkerSubstateOnTick.Auto();
            currentSubstate.OnTick();

            updateTimer -= Time.deltaTime;
            // Live-follow aircraft skip the periodic sync and rebuild.
            if (updateTimer <= 0f && !aircraft.AircraftStateFlags.isLiveFollow)
            {
                updateTimer = updatePathInterval;

                Singleton<FlightPlanningUtilities>.main.EnsureRuntimePathInSyncBySignature(aircraft, logicController.FlightSpline);

                // Periodic poll: rebuild the spline when the flight plan changed since the last build.
                using (InjectionTelemetry.MarkerSplineStaleAndKickoff.Auto())
                    if (aircraft.AircraftStateFlags.forceSplineRegeneration ||
                        FlightSplineGenerator.IsPathStale(logicController.FlightSpline, aircraft))
                    {
                        isSplineReady = false;
                        logicController.StartCoroutine(FlightSplineGenerator.GenerateFlightSplineCoroutine(aircraft,
                            aircraft.AircraftData.Altitude, false, (splineData) =>
                        {
                            logicController.UpdateFlightSpline(splineData);
                            isSplineReady = true;
                        }));
                    }
            }

            if (aircraft.AircraftData.TrafficInitialCall)
                logicController.ForceAnnounceOnFrequency();
            else
                logicController.TryAnnounceOnFrequency();

            var flags = aircraft.AircraftStateFlags;

            // Spline finished without an arrival segment: force a rebuild
            if (logicController.FlightSpline.IsDone && !logicController.FlightSpline.ContainsArrival)
            {
                // The flag is picked up by the next periodic check, which then rebuilds the
                // spline.
                aircraft.AircraftStateFlags.forceSplineRegeneration = true;
            }
            // Spline finished with the arrival.
            // At player airports → request taxi to a gate (or taxi if instructions exist).
            // Elsewhere → remove.
            else if (logicController.FlightSpline.IsDone)
            {
                if (flags.destroyAtRunwayTurnoff)
                {
                    EventLogger.Log($"[Traffic] Aircraft ({aircraft.FlightPlan.planCallsign}) was unable to find an exit from the runway and was removed.", true);
                    aircraft.Remove(true);
                    return;
                }

                // clearOfRunwayLanding is set on entering RequestTaxiToGateState, so this branch
                // acts once after the spline finishes.
                if (!flags.clearOfRunwayLanding)
                {
                    var airport = aircraft.ReturnClosestAirport();
                    // Assumes a closest airport exists here; a null result is not checked.
                    if (!airport.isPlayerAirport)
                    {
                        aircraft.Remove(true);
                        return;
                    }

                    if (!flags.hasTaxiInstructions)
                        this.PushSubstate<RequestTaxiToGateState>();
                    else
                        logicController.PushFlightState(FlightState.Taxi);
                }
            }

            // Go around override
            if (flags.isGoingAround && !flags.enteredGoAroundState)
            {
                // Runs every tick until the go-around state is entered, and returning skips the
                // descent check meanwhile.
                AircraftPathHandler.TryPushGoAround(aircraft, CurrentAirport);

                if (flags.isAssignedGoAroundPath && !IsSubstateSame<GoAroundState>())
                {
                    this.PushSubstate<GoAroundState>();
                }

                return;
            }

            // A pending descent instruction moves the aircraft into descent, unless live follow owns the descent timing.
            if (!LiveFollowCruiseState.LiveFollowOwnsDescentTiming(aircraft) &&
                !flags.isLandingPhase && flags.hasDescentInstruction && !IsSubstateSame<DescendFlightState>())
            {
                this.PushSubstate<DescendFlightState>();
            }
        }
    }
}
