/*
 * Runs a traffic aircraft's airborne phases as a hierarchical state machine. StateMachineStateBase
 * keeps a list of pre-built substates and switches between them by type, exiting the old one
 * before entering the new one and recording the new name on the logic controller. Each phase state
 * holds its parent as an IStateMachine. On every OnTick it runs a FlightController routine, then
 * asks the parent to push the next phase when its conditions hold. Climb leads to cruise or
 * descent, cruise and descent can lead to live-follow, descent leads to landing, and go-around
 * returns to descent. The cruise, descend and land OnEnter methods set the flight phase and remove
 * the aircraft if that fails; each entry tunes a frequency unless a controller is already tuned.
 */
using Newtonsoft.Json;
using Pathing;
using System.Linq;

using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// This file defines all "normal" states for aircraft simulation behavior
    /// by subclassing the base states. It is as close to writing a statechart
    /// as you can get in C#.
    /// 
    /// Beware of large if statements as they are an indication that something
    /// is incorrectly abstracted, use the state design pattern to guide you.
    /// </summary>
    public interface IStateMachine
    {
        public void PushSubstate<T>() where T : TrafficLogicStateBase;
    }

    /// <summary>
    /// A state that effectively behaves as a stack of hsm substates.
    /// </summary>
    public abstract class StateMachineStateBase : TrafficLogicTopStateBase, IStateMachine
    {
        protected readonly System.Collections.Generic.List<TrafficLogicStateBase> subStates = new();
        public TrafficLogicStateBase currentSubstate { get; private set; }

        public StateMachineStateBase(TrafficLogicController logicController) : base(logicController)
        {
        }

        /// <summary>
        /// Switches the statechart to the registered substate of the given type,
        /// exiting the current one first.
        /// </summary>
        /// <typeparam name="T">The type of substate to push</typeparam>
        public void PushSubstate<T>() where T : TrafficLogicStateBase
        {
            // OfType also matches subclasses, so the first matching entry in list order wins. The
            // type must already be in subStates, or substate is null and the GetType call below
            // throws.
            T substate = subStates.OfType<T>().FirstOrDefault();
            // currentSubstate is null only before the first push; afterward, the old state always
            // exits before the new one enters.
            currentSubstate?.OnExit();

            logicController.Substate = substate.GetType().Name;
            currentSubstate = substate;
            currentSubstate.OnEnter();
        }

        public bool IsSubstateSame<T>() where T : TrafficLogicStateBase
        {
            // True for T or any type derived from it.
            return currentSubstate is T;
        }
        
    }

    /// <summary>
    /// The base state for all state in the statechart.
    /// </summary>
    public abstract class TrafficLogicStateBase
    {
        /// <summary>
        /// The accessors below go through the logic controller on every use, so they always reflect
        /// its current aircraft and airport.
        /// </summary>
        protected readonly TrafficLogicController logicController;
        protected Aircraft aircraft => logicController.Aircraft;
        protected Transform transform => logicController.transform;
        protected AICommunicationSystem.ControllerAI TunedControllerAI => aircraft.TunedControllerAI;
        protected Airport CurrentAirport => logicController.CurrentAirport;
        protected AircraftStateFlags Flags => aircraft.AircraftStateFlags;

        public TrafficLogicStateBase(TrafficLogicController logicController)
        {
            this.logicController = logicController;
        }

        /// <summary>
        /// Hooks default to no-ops so each state overrides only what it needs.
        /// </summary>
        public virtual void OnTick() { }
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
    }

    /// <summary>
    /// Base state for high level "phases of flight", ie, mapped to the FlightState enum.
    /// Also ensures `FlightState` is set. In hindsight, this is a bit redundant.
    /// </summary>
    public abstract class TrafficLogicTopStateBase : TrafficLogicStateBase
    {
        public abstract FlightState FlightState { get; protected set; }

        public TrafficLogicTopStateBase(TrafficLogicController logicController) : base(logicController) { }
    }

    /// <summary>
    /// The climb state of flight.
    /// </summary>
    public class ClimbFlightState : TrafficLogicStateBase
    {
        /// <summary>
        /// Used only to switch to a sibling phase; the state never holds the other states directly.
        /// </summary>
        IStateMachine parent;

        public ClimbFlightState(IStateMachine parent, TrafficLogicController logicController) : base(logicController)
        {
            this.parent = parent;
        }

        public override void OnEnter()
        {
            var flags = aircraft.AircraftStateFlags;
            // Entering climb marks both clearances as granted, whatever the flags held before.
            flags.hasIfrClearance = true;
            flags.hasTakeoffClearance = true;

            // At or below 10,000 ft the aircraft tunes the airport's departure frequency, and
            // above that it tunes Center. Tuning is skipped when a controller is already
            // tuned.
            if (!aircraft.TunedControllerAI)
            {
                var frequencyType = aircraft.AircraftData.Altitude <= 10000f ? CurrentAirport.GetDepartureFrequencyType() : Frequency.Center;
                logicController.TryTuneController(frequencyType);
            }
            // Takes the aircraft off the airport instances it was registered with. A SID path is
            // loaded only when no waypoints exist, so an existing path is kept.
            aircraft.AircraftData.TrafficManager.UnregisterAircaftFromAirportInstances(aircraft);
            if (!aircraft.WaypointPath.HasWaypoints && aircraft.FlightPlan.planHasSid)
                aircraft.WaypointPath.PopulatePath(aircraft.FlightPlan.assignedSid.Path.Waypoints, true);
        }

        public override void OnTick()
        {
            FlightController.Departure(aircraft, aircraft.AILogicController.FlightSpline);

            // The cruise level is stored as text. If it cannot be parsed, this check never fires.
            // Otherwise the switch happens 150 ft short of it; for example, "35000" triggers at
            // 34,850 ft.
            if (float.TryParse(aircraft.FlightPlan.planCruiseLevelFeet, out float cruiseLevel) &&
                aircraft.AircraftData.Altitude >= (cruiseLevel - 150))
            {
                parent.PushSubstate<CruiseFlightState>();
            }

            // Retunes Center once handed off there. Otherwise, after a TRACON handoff, departure
            // is tuned once the aircraft is more than 1500 ft above the origin field; for example,
            // with a field at 500 ft, that happens at 2,100 ft.
            if (aircraft.TunedControllerAI != null
                && aircraft.AircraftStateFlags.handedOffCenter
                && aircraft.TunedControllerAI.CommDetails.frequency != Frequency.Center)
            {
                logicController.TryTuneController(Frequency.Center);
            }
            else if (aircraft.TunedControllerAI != null
                && !aircraft.AircraftStateFlags.handedOffCenter
                && aircraft.AircraftStateFlags.handedOffTracon
                && aircraft.TunedControllerAI.CommDetails.frequency != CurrentAirport.GetDepartureFrequencyType()
                && (int)aircraft.AircraftData.Altitude - aircraft.FlightPlan.planOriginAirportAltitude > 1500)
            {
                logicController.TryTuneDeparture();
            }

            var currentWaypoint = aircraft.WaypointPath.CurrentWaypoint;

            if (currentWaypoint.Equals(Waypoint.invalidWaypoint))
                return;

            // Switches to descent when the next waypoint belongs to a STAR or approach, or is
            // neither in the flight plan nor a departure vector.
            if (currentWaypoint.isStar || currentWaypoint.isApproach ||
                (!currentWaypoint.isInFlightPlan && !currentWaypoint.isDepartureVector))
            {
                parent.PushSubstate<DescendFlightState>();
            }
        }
    }

    /// <summary>
    /// The crusie state of flight. 
    /// </summary>
    public class CruiseFlightState : TrafficLogicStateBase
    {
        IStateMachine parent;

        const float acceleration = .1f;
        /// <summary>
        /// The live-follow check runs at most every 2 s. The timer starts at 0, so the first check
        /// happens on the first tick that gets past the descent test, and the timer keeps its value
        /// across re-entries.
        /// </summary>
        const float liveFollowCheckInterval = 2f;
        float liveFollowCheckTimer;

        public CruiseFlightState(IStateMachine parent, TrafficLogicController logicController) : base(logicController)
        {
            this.parent = parent;
        }

        public override void OnEnter()
        {
            // If the flight phase cannot be set, the aircraft is removed and entry stops before
            // any tuning.
            if (!FlightPlanningUtilities.SetFlightPhase(aircraft, FlightState.Cruise, logicController.CommonData))
            {
                EventLogger.Log($"[Traffic] Aircraft {aircraft.name} was unable to set their flight state. Removing aircraft.", isDebug: true);
                aircraft.Remove(true);
                return;
            }

            // Any tuned controller is kept; Center is tuned only when none is.
            if (aircraft.TunedControllerAI)
                return;

            logicController.TryTuneController(Frequency.Center);
        }

        public override void OnTick()
        {
            FlightController.Fly(aircraft, aircraft.AILogicController.FlightSpline);

            var currentWaypoint = aircraft.WaypointPath.CurrentWaypoint;
            if (currentWaypoint.Equals(Waypoint.invalidWaypoint))
                return;

            // Unlike climb, STAR or approach waypoints trigger descent only once the aircraft is
            // established in the arrival; off-plan, non-vector waypoints still trigger it
            // directly.
            if (((currentWaypoint.isStar || currentWaypoint.isApproach)
                     && TrafficFlightState.IsEstablishedInArrival(aircraft))
                || (!currentWaypoint.isInFlightPlan && !currentWaypoint.isDepartureVector))
            {
                parent.PushSubstate<DescendFlightState>();
                return;
            }

            liveFollowCheckTimer -= Time.deltaTime;
            if (liveFollowCheckTimer > 0f)
                return;
            liveFollowCheckTimer = liveFollowCheckInterval;

            // If live-follow does not apply, the aircraft is re-anchored for a later capture
            // instead.
            if (LiveFollowCruiseState.ShouldEnter(aircraft))
                parent.PushSubstate<LiveFollowCruiseState>();
            else
                LiveFollowCruiseState.TryReanchorForCapture(aircraft);
        }
    }

    /// <summary>
    /// The desend state of flight.
    /// </summary>
    public class DescendFlightState : TrafficLogicStateBase
    {
        IStateMachine parent;

        const float acceleration = .1f;
        const float liveFollowCheckInterval = 2f;
        float liveFollowCheckTimer;

        public DescendFlightState(IStateMachine parent, TrafficLogicController logicController) : base(logicController)
        {
            this.parent = parent;
        }

        public override void OnEnter()
        {
            if (!FlightPlanningUtilities.SetFlightPhase(aircraft, FlightState.Descend, logicController.CommonData))
            {
                EventLogger.Log($"[Traffic] Aircraft {aircraft.name} was unable to set their flight state. Removing aircraft.", isDebug: true);
                aircraft.Remove(true);
                return;
            }

            if (aircraft.TunedControllerAI)
                return;

            // Above 10,000 ft, Center is tuned. At or below it, the approach frequency is tuned
            // and the aircraft is marked as on approach; for example, entering at 8,000 ft does
            // both.
            var frequencyType = aircraft.AircraftData.Altitude > 10000f ? Frequency.Center : CurrentAirport.GetApproachFrequencyType();
            if (aircraft.AircraftData.Altitude <= 10000f)
                aircraft.AircraftStateFlags.isOnApproach = true;
            logicController.TryTuneController(frequencyType);
        }

        public override void OnTick()
        {
            // false means no landing-speed hold, unlike LandFlightState, which passes a computed
            // flag.
            FlightController.Land(aircraft, aircraft.AILogicController.FlightSpline, false);

            // The landing-phase flag takes priority and is checked every tick, before the
            // throttled live-follow check.
            if (aircraft.AircraftStateFlags.isLandingPhase)
            {
                parent.PushSubstate<LandFlightState>();
                return;
            }

            liveFollowCheckTimer -= Time.deltaTime;
            if (liveFollowCheckTimer > 0f)
                return;
            liveFollowCheckTimer = liveFollowCheckInterval;

            // Aircraft bound for the player's airport never switch to live-follow from descent.
            if (aircraft.AircraftData.TrafficDestinationIsPlayerAirport)
                return;

            if (!LiveFollowCruiseState.ShouldEnter(aircraft))
                return;

            parent.PushSubstate<LiveFollowCruiseState>();
        }
    }

    /// <summary>
    /// Go around state for aircraft.
    /// </summary>
    public class GoAroundState : TrafficLogicStateBase
    {
        bool hasUnregistered = false;
        IStateMachine parent;

        bool isSplineReady;
        public GoAroundState(IStateMachine parent, TrafficLogicController logicController) : base(logicController)
        {
            this.parent = parent;
        }


        public override void OnEnter()
        {
            // Flags are reset on every entry, so a second go-around repeats the unregister and
            // waits for a new spline.
            hasUnregistered = false;
            aircraft.AircraftStateFlags.enteredGoAroundState = true;
            isSplineReady = false;
            // The spline is built asynchronously from the current altitude. The callback installs
            // it and sets the ready flag, and ticks before that do nothing.
            logicController.StartCoroutine(FlightSplineGenerator.GenerateFlightSplineCoroutine(aircraft, aircraft.AircraftData.Altitude, true, splineData =>
            {
                logicController.UpdateFlightSpline(splineData);
                isSplineReady = true;
            }));
        }

        public override void OnTick()
        {
            if (!isSplineReady) return;
            FlightController.Departure(aircraft, aircraft.AILogicController.FlightSpline);

            // Unregisters from airport instances once, after the go-around has passed the airport.
            if (!hasUnregistered && aircraft.AircraftStateFlags.hasGoAroundPassedAirport)
            {
                hasUnregistered = true;
                aircraft.AircraftData.TrafficManager.UnregisterAircaftFromAirportInstances(aircraft);
            }

            // Returns to descent as soon as the current waypoint is no longer part of the flight
            // plan.
            if (!aircraft.WaypointPath.CurrentWaypoint.isInFlightPlan)
                parent.PushSubstate<DescendFlightState>();
        }
    }

    /// <summary>
    /// Landing state for aircraft.
    /// </summary>
    public class LandFlightState : TrafficLogicStateBase
    {
        IStateMachine parent;

        /// <summary>
        /// The flare starts below 30 ft AGL or within 25 ft of field elevation, sinks at half the
        /// AGL per second within 1.5..10 ft/s, and touches down at 0.5 ft.
        /// </summary>
        const float GroundFlareStartAgl = 30f;
        const float GroundFlareTouchdownAgl = 0.5f;
        const float GroundFlareGain = 0.5f;
        const float GroundFlareMinSinkFps = 1.5f;
        const float GroundFlareMaxSinkFps = 10f;
        const float GroundFlareCaptureDelta = 25f;

        /// <summary>
        /// Null when the current airport has no live instance; the registration check below tests
        /// for that.
        /// </summary>
        private TaxiReservationSystem reservationSystem => CurrentAirport.airportInstance?.ReservationSystem;

        public LandFlightState(IStateMachine parent, TrafficLogicController logicController) : base(logicController)
        {
            this.parent = parent;
        }

        public override void OnEnter()
        {
            var flags = aircraft.AircraftStateFlags;
            var airportData = logicController.CommonData.AirportData;

            // Regenerate go-around path might fail if the airport was recreated outside of the playable envelope,
            // leaving the arrival runway missing from Airport.runwaysById. Drop the spawn instead of throwing.
            string destinationIcao = aircraft.FlightPlan.planDestinationIcao;
            if (!airportData.AirportsByIcao.TryGetValue(destinationIcao, out Airport destinationAirport)
                || !destinationAirport.runwaysById.ContainsKey(aircraft.FlightPlan.planDestRunway))
            {
                EventLogger.Log($"[Traffic] {aircraft.name} could not resolve arrival runway {aircraft.FlightPlan.planDestRunway} at {destinationIcao} (airport reloading?). Removing aircraft.", isDebug: true);
                aircraft.Remove(true);
                return;
            }

            // The go-around route is built on entry, so a missed approach already has a path to
            // follow.
            FlightPlanningUtilities.main.GenerateGoAroundPath(aircraft.FlightPlan, destinationAirport, flags.assignedExtendedThreshold, aircraft);

            if (!FlightPlanningUtilities.SetFlightPhase(aircraft, FlightState.Land, logicController.CommonData))
            {
                EventLogger.Log($"[Traffic] Aircraft {aircraft.name} was unable to set their flight state. Removing aircraft.", isDebug: true);
                aircraft.Remove(true);
                return;
            }

            if (aircraft.TunedControllerAI)
                return;

            logicController.TryTuneController(CurrentAirport.GetApproachFrequencyType());
        }

        /// <summary>
        /// The speed-instruction block is always lifted on exit. Speed is zeroed only when the exit
        /// is not a go-around, so a go-around keeps flying at its current speed.
        /// </summary>
        public override void OnExit()
        {
            aircraft.AircraftStateFlags.blockSpeedInstructions = false;
            if (aircraft.AircraftStateFlags.isGoingAround)
                return;
            logicController.VelocityController.NullifySpeed();
        }

        public override void OnTick()
        {
            // Height of the aircraft's reference point above the destination field. Example: 1,350
            // ft altitude, a 1,000 ft field and an 8 ft CG height give 342.
            float altitudeDifference = aircraft.AircraftData.Altitude - aircraft.FlightPlan.planDestinationAirportAltitude - aircraft.AircraftData.CGHeightFeet;
            aircraft.AircraftData.SetLandingAltitudeDelta(altitudeDifference);

            if (!aircraft.AircraftData.IsOnGround)
            {
                // Below 200 ft in the sim, the object's ground altitude is polled each tick; only
                // positive readings replace the stored AGL.
                if (altitudeDifference < 200f && aircraft.AircraftData.InSim && aircraft.AircraftData.SimObjectId > 0)
                {
                    double groundAlt = aircraft.AircraftData.TrafficInjector.GetObjectGroundAlt(aircraft.AircraftData.SimObjectId);
                    if (groundAlt > 0) aircraft.AircraftData.SetSimAltitudeAboveGround((float)groundAlt);
                }
                float agl = aircraft.AircraftData.SimAltitudeAboveGround;
                // A negative AGL means no ground reading (the rollout branch stores -1), and it
                // disables the flare.
                bool hasGroundReading = aircraft.AircraftData.InSim && agl >= 0f;
                bool flareCapture = aircraft.AircraftStateFlags.isLandingPhase && altitudeDifference < GroundFlareCaptureDelta;
                bool flareActive = hasGroundReading && (agl < GroundFlareStartAgl || flareCapture);
                aircraft.AircraftStateFlags.groundFlareActive = flareActive;
                if (flareActive)
                {
                    // Example: 12 ft AGL sinks 6 ft/s; 2 ft gives 1, which is raised to the 1.5
                    // minimum; 30 ft gives 15, which is capped at 10.
                    float sink = Mathf.Clamp(agl * GroundFlareGain, GroundFlareMinSinkFps, GroundFlareMaxSinkFps) * Time.deltaTime;
                    aircraft.AircraftData.SetAltitude(aircraft.AircraftData.Altitude - sink);
                    // Touchdown sets the on-ground flag, so the next tick takes the rollout branch
                    // below.
                    if (agl <= GroundFlareTouchdownAgl)
                    {
                        aircraft.AircraftStateFlags.groundFlareActive = false;
                        aircraft.AircraftData.SetIsOnGround(true);
                    }
                }

                // Speed is held between 10 ft altitude and 300 ft above the field. The
                // desired-speed override is cancelled only on the tick the hold begins, because
                // the block flag is still false then.
                bool holdLandingSpeed = aircraft.AircraftData.Altitude > 10f && altitudeDifference < 300f;
                if (!aircraft.AircraftStateFlags.blockSpeedInstructions && holdLandingSpeed)
                    logicController.VelocityController.CancelDesiredSpeed();
                aircraft.AircraftStateFlags.blockSpeedInstructions = holdLandingSpeed;

                FlightController.Land(aircraft, aircraft.AILogicController.FlightSpline, holdLandingSpeed);
                // The tower arrival request is sent only when the tuned controller already has
                // this aircraft registered.
                if (aircraft.AircraftStateFlags.isLandingPhase && !aircraft.AircraftStateFlags.hasLandingClearance)
                {
                    if (!aircraft.TunedControllerAI) return;
                    if (!aircraft.TunedControllerAI.ReturnAircraftRegistered(aircraft, aircraft.AircraftStateFlags.isIfr)) return;
                    logicController.TrySubmitRequestAction<AICommunicationSystem.IFR.TowerArrivalRequestAction>();
                }

                // At the player's airport, once landing is cleared, the runway path is resolved
                // and the aircraft is registered with the airport instance; the HasReservation
                // check limits this to ticks where no reservation exists yet.
                if (CurrentAirport.isPlayerAirport &&
                    aircraft.AircraftStateFlags.isLandingPhase &&
                    aircraft.AircraftStateFlags.hasLandingClearance &&
                    logicController.CurrentAirport.airportInstance != null &&
                    reservationSystem != null &&
                    !reservationSystem.HasReservation(aircraft) &&
                    !string.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
                {
                    var airport = logicController.CurrentAirport;
                    string planDestRunway = aircraft.FlightPlan.planDestRunway;
                    airport.airportInstance.Pathing.ReturnRunwayPathById(planDestRunway);
                    airport.airportInstance.RegisterAircraft(aircraft);
                }
            }
            else
            {
                // Rollout: the aircraft follows the landing spline, its altitude comes from its
                // scene height, and braking slows it toward zero.
                FlightController.MoveAlongSplineLanding(aircraft, aircraft.AILogicController.FlightSpline, true);

                aircraft.AircraftData.SetSimAltitudeAboveGround(-1);
                aircraft.AircraftStateFlags.groundFlareActive = false;
                float currentAltitude = logicController.ReturnAltitudeFromY();
                aircraft.AircraftData.SetAltitude(currentAltitude);
                logicController.VelocityController.Break();

                // Pins the sim object's forced altitude to 0 during rollout.
                if (aircraft.AircraftData.InSim)
                    aircraft.AircraftData.TrafficInjector.AircraftForceAlt(aircraft.AircraftData.SimObjectId, 0d);

                // Reversers and spoilers deploy above 80 kt and retract below 60 kt only if they
                // were set, so the 60–80 kt band changes nothing and retraction runs once.
                if (aircraft.AircraftData.GroundSpeedKnots > 80)
                {
                    if (aircraft.AircraftData.InSim)
                    {
                        aircraft.AircraftData.TrafficInjector.AircraftReversersOn(aircraft);
                        aircraft.AircraftData.TrafficInjector.AircraftSpoilersOn(aircraft);
                    }
                    aircraft.AircraftData.SetIsSpoilerSet(true);
                }

                if (aircraft.AircraftData.GroundSpeedKnots < 60 && aircraft.AircraftData.isSpoilerSet)
                {
                    if (aircraft.AircraftData.InSim)
                    {
                        aircraft.AircraftData.TrafficInjector.AircraftReversersOff(aircraft);
                        aircraft.AircraftData.TrafficInjector.AircraftSpoilersOff(aircraft);
                        aircraft.AircraftData.TrafficInjector.AircraftFlapsRetract(aircraft);
                    }
                    aircraft.AircraftData.SetIsSpoilerSet(false);
                    aircraft.AircraftData.SetIsFlapsSet(false);
                }
            }
        }
    }
}
