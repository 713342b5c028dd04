/*
 * Runs the takeoff phase as a chain of substates: taxi onto the runway and hold, an optional
 * throttle-up on held brakes, then the takeoff roll. TrafficTakeoffState builds the
 * taxi-onto-runway spline on entry, or jumps straight to the roll for aircraft spawned on the
 * runway. During the roll it hands over to the Flight state once the aircraft is more than 500 ft
 * above the origin airport and 5 knots above its takeoff speed. TakeoffRollState waits for an
 * asynchronously generated flight spline and re-arms the ground altitude reference at liftoff. It
 * also forces the aircraft airborne if it keeps rolling well past Vr.
 */
using System;
using System.Linq;
using AICommunicationSystem.IFR;
using UnityEngine;

namespace TrafficAI
{
    public class TakeoffRollState : TrafficLogicStateBase
    {
        /// <summary>
        /// Set by the spline coroutine's callback; OnTick does nothing until the flight spline
        /// exists.
        /// </summary>
        private bool splineReady;
        private const float LiftoffFailsafeMarginKnots = 10f;    // GS by which an on-ground aircraft counts as "past Vr"
        private const float LiftoffFailsafeSustainSeconds = 3f;  // how long it must sit in that state before we force liftoff
        private float liftoffFailsafeTimer = 0f;
        /// <summary>
        /// Once set, the failsafe does not run again until the next OnEnter.
        /// </summary>
        private bool liftoffFailsafeFired = false;
        /// <summary>
        /// Starts true so that the first tick reporting airborne is treated as the liftoff
        /// transition.
        /// </summary>
        private bool wasOnGround = true;

        public TakeoffRollState(TrafficLogicController logicController) : base(logicController) { }

        public override void OnEnter()
        {
            splineReady = false;

            // Clear leftover flight-altitude ground ref from last flight; takeoff re-arms in OnTick.
            logicController.ClearGroundRefOffset();
            wasOnGround = true;

            liftoffFailsafeTimer = 0f;
            liftoffFailsafeFired = false;

            // Refreshes the stored altitude from the sim before the spline is generated. A
            // non-positive reading is ignored and the previous value kept.
            if (aircraft.AircraftData.InSim && aircraft.AircraftData.SimObjectId > 0)
            {
                double ground = ServerCommunicator.main.simConnectBindingWrapper.GetPlaneAlt(aircraft.AircraftData.SimObjectId);
                if (ground > 0)
                    aircraft.AircraftData.SetSimPlaneAltitude((float)ground);
            }

            // The spline starts from SimPlaneAltitude when it is above -1; otherwise it starts
            // from AircraftData.Altitude. For example, an unset SimPlaneAltitude of -1 falls back
            // to Altitude.
            logicController.StartCoroutine(
                FlightSplineGenerator.GenerateFlightSplineCoroutine(
                    aircraft,
                    (aircraft.AircraftData.SimPlaneAltitude > -1f
                        ? aircraft.AircraftData.SimPlaneAltitude
                        : aircraft.AircraftData.Altitude),
                    false,
                    splineData =>
                    {
                        logicController.UpdateFlightSpline(splineData);
                        splineReady = true;
                    }));
        }

        public override void OnTick()
        {
            if (!splineReady)
                return;

            // Called on every tick once the spline is ready, whether on the ground or airborne.
            FlightController.TakeOff(aircraft, aircraft.AILogicController.FlightSpline);

            // Refresh the ground reference on the liftoff transition.
            // Altitude now goes through AGL->MSL (ArmGroundRefOffset), which
            // is exact at the moment of liftoff.
            bool onGround = aircraft.AircraftData.IsOnGround;
            // True only on the single tick where the ground flag flips from on to off.
            if (wasOnGround && !onGround && aircraft.AircraftData.InSim && aircraft.AircraftData.SimObjectId > 0)
            {
                double planeAltAtLiftoff = ServerCommunicator.main.simConnectBindingWrapper.GetPlaneAlt(aircraft.AircraftData.SimObjectId);
                // Uses the live sim reading if positive, else the stored altitude; the ground
                // reference is armed only when the result is positive.
                float mslNow = planeAltAtLiftoff > 0
                    ? (float)planeAltAtLiftoff
                    : aircraft.AircraftData.SimPlaneAltitude;

                if (mslNow > 0f)
                {
                    aircraft.AircraftData.SetSimPlaneAltitude(mslNow);
                    logicController.ArmGroundRefOffset(mslNow);
                }
            }

            LiftoffFailsafe(onGround);

            // Updated after the checks so the next tick compares against this tick's ground state.
            wasOnGround = onGround;
        }

        // Force liftoff if the aircraft keeps rolling on the ground past Vr for a sustained time.
        private void LiftoffFailsafe(bool onGround)
        {
            if (liftoffFailsafeFired)
                return;

            // Being airborne clears any accumulated time, so the failsafe only counts an unbroken
            // ground roll.
            if (!onGround)
            {
                liftoffFailsafeTimer = 0f;
                return;
            }

            var data = aircraft.AircraftData;
            float vr = aircraft.AircraftPerformanceData.takeoff.speed;
            // For example, with Vr 140 kt the ground speed must exceed 150 kt. A Vr of 0 or less
            // disables the failsafe.
            bool pastVr = vr > 0f && data.GroundSpeedKnots > vr + LiftoffFailsafeMarginKnots;
            if (!pastVr)
            {
                liftoffFailsafeTimer = 0f;
                return;
            }

            // Accumulates frame time while the aircraft stays on the ground past Vr. Any tick that
            // breaks the condition resets it, so 3 continuous seconds are needed.
            liftoffFailsafeTimer += Time.deltaTime;
            if (liftoffFailsafeTimer < LiftoffFailsafeSustainSeconds)
                return;

            // Sustained stuck-on-ground - force an airborne transition
            data.SetIsOnGround(false);
            liftoffFailsafeFired = true;

            EventLogger.Log(
                $"[StuckTakeoff] {aircraft.FlightPlan.planCallsign} liftoff failsafe forced airborne — rolled past Vr on the ground for {LiftoffFailsafeSustainSeconds}s"
                + $" (gs={data.GroundSpeedKnots} Vr={vr} twp={(aircraft.AircraftStateFlags.takeoffWorldPos == null ? "NULL" : "set")})."
                , true);
        }
    }

    /// <summary>
    /// Drives the aircraft onto the runway and holds it there until the lineup and backtrack
    /// communication allows it to continue. It then records the takeoff position and moves to
    /// throttle-up or straight to the roll.
    /// </summary>
    public class TaxiToPositionAndHoldState : TrafficLogicStateBase
    {
        private IStateMachine parentStateMachine;
        /// <summary>
        /// Counts from OnEnter while this substate ticks; once past 120 s, a stopped aircraft stops
        /// waiting for its communication.
        /// </summary>
        private float waitingTime = 0f;

        private TrafficSplineController SplineController
        {
            get { return logicController.SplineController; }  // Access parent's method
        }

        private float CurrentSpeed
        {
            get { return logicController.VelocityController.CurrentSpeed; }  // Access parent's method
        }

        public TaxiToPositionAndHoldState(IStateMachine parentStateMachine, TrafficLogicController logicController)
            : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnEnter()
        {
            waitingTime = 0;
        }

        public override void OnTick()
        {
            SplineController.OnTickTaxiPositionAndHold();

            // Approximately treats any speed within float tolerance of zero as stopped.
            bool aircraftStopped = Mathf.Approximately(CurrentSpeed, 0f);
            bool backtrackMissing = logicController.DebugIgnoreComms || !Flags.lineupAndWaitInstruction;
            // The completion check is only evaluated when a lineup instruction exists and
            // communication has started, because of short-circuiting. With no lineup instruction,
            // backtrackComplete is simply true.
            bool backtrackComplete = (Flags.lineupAndWaitInstruction && Flags.trafficCommunicationStarted && logicController.ReturnAndConsumeCommunicationComplete())
                                     || !Flags.lineupAndWaitInstruction;

            waitingTime += Time.deltaTime;

            bool skipBacktrack = false;

            // Without comms ignored, a pending lineup instruction makes backtrackMissing false.
            // Such an aircraft therefore continues only through this timeout, after 120 s stopped
            // with its exchange unfinished.
            if (aircraftStopped && waitingTime > 120f && !backtrackMissing && !backtrackComplete)
            {
                skipBacktrack = true;
            }

            // Step 1: Wait for backtrack instructions
            if (skipBacktrack || (aircraftStopped && backtrackMissing && backtrackComplete))
            {
                bool holdForRelease = aircraft.FlightPlan.holdForRelease;
                // With a backtrack instruction and no hold for release, the first pass submits the
                // tower departure request and returns; a rejected submission retries next tick.
                // Later passes wait until that exchange has started and completed. A timeout skip
                // bypasses both branches.
                if (!skipBacktrack && !holdForRelease && Flags.hasBacktrackInstruction && !Flags.takeoffRequestSubmitted)
                {
                    // Push the takeoff request
                    if (!logicController.TrySubmitRequestAction<TowerDepartureRequestAction>())
                        return;

                    Flags.takeoffRequestSubmitted = true;
                    return; // Wait until the communication has begun
                }
                else if (!skipBacktrack && !holdForRelease && Flags.hasBacktrackInstruction && Flags.takeoffRequestSubmitted)
                {
                    if (!Flags.trafficCommunicationStarted)
                        return; // Wait until the communication has begun

                    if (!logicController.ReturnAndConsumeCommunicationComplete())
                        return; // Wait until the communication has ended
                }

                // Step 2: Do the takeoff roll
                Flags.runwayTakeoffPos = new WorldPosition(transform.position, logicController.CommonData.PlayerData);

                // Aircraft flagged for no-delay takeoff skip the throttle-up hold, so that
                // substate's OnExit, which destroys the spline, does not run for them.
                if (Flags.noDelayTakeoff)
                    parentStateMachine.PushSubstate<TakeoffRollState>();
                else
                    parentStateMachine.PushSubstate<ThrottleUpHoldState>(); // Holds break release and slowly pushes throttle to takeoff throttle amount
            }
        }
    }

    public class ThrottleUpHoldState : TrafficLogicStateBase
    {
        /// <summary>
        /// Set on entry and used both for the throttle ramp and the exit timing.
        /// </summary>
        private float togaStartTime;
        private IStateMachine parentStateMachine;

        private TrafficSplineController SplineController
        {
            get { return logicController.SplineController; }  // Access parent's method
        }

        public ThrottleUpHoldState(
            IStateMachine parentStateMachine,
            TrafficLogicController logicController) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnEnter()
        {
            togaStartTime = Time.time;
        }

        public override void OnTick()
        {
            SplineController.OnTickThrottleUp();

            TrafficTaxiProfile taxiProfile = logicController.TaxiProfile; // Assume it's not modified

            float powerUpDuration = taxiProfile.TogaPowerDuration;

            // Increase throttle over time up to takeoff limit
            float normalized = (Time.time - togaStartTime) / powerUpDuration;
            float normalizedPower = taxiProfile.TogaPowerUpCurve.Evaluate(normalized);

            logicController.VelocityController.SetThrottleNormalized(normalizedPower);

            // Recomputed every tick after the throttle is set.
            logicController.VelocityController.CalculateTakeoffTogaNodals();

            // Leaves for the roll on the first tick after the full power-up duration has elapsed.
            if (Time.time - togaStartTime > powerUpDuration)
            {
                parentStateMachine.PushSubstate<TakeoffRollState>();
            }
        }

        public override void OnExit()
        {
            // The roll does not use the taxi spline; it waits for its own flight spline built in
            // its OnEnter.
            SplineController.DestroySpline();
        }
    }

    public class TrafficTakeoffState : StateMachineStateBase
    {
        public override FlightState FlightState { get; protected set; } = FlightState.Takeoff;

        private TrafficSplineController splineController
        {
            get { return logicController.SplineController; }  // Access parent's method
        }

        public TrafficTakeoffState(TrafficLogicController logicController) : base(logicController)
        {
            // Substates are reached by type through PushSubstate<T>; each type is registered once.
            subStates.Add(new TaxiToPositionAndHoldState(this, logicController));
            subStates.Add(new ThrottleUpHoldState(this, logicController));
            subStates.Add(new TakeoffRollState(logicController));
        }

        public override void OnEnter()
        {
            // Skip taxi if aircraft is already on the runway and is just here for takeoff, and no taxi path is given
            if (aircraft.AircraftStateFlags.spawnedOnRunwayForDeparture)
            {
                // These flags are cleared before the roll, so a later entry takes the normal
                // taxi-onto-runway path.
                aircraft.AircraftStateFlags.spawnedOnRunwayForDeparture = false;
                aircraft.AircraftStateFlags.isWaitingRunwayHoldShort = false;
                aircraft.AircraftStateFlags.runwayHoldShort = null;
                aircraft.AircraftData.TrafficInjector.AircraftToLineUpState(aircraft);
                PushSubstate<TakeoffRollState>();
                logicController.TrySetTransponder();
                return;
            }
            // The aircraft needs a taxi path to depart
            else if (!splineController.TaxiToRunway && !logicController.GenerateTaxiPathToRunway(aircraft.FlightPlan.planDepartRunway, true, aircraft.AircraftStateFlags.assignedExtendedThreshold))
            {
                // Remove if no taxi path could be found
                aircraft.Remove(true);
                EventLogger.Log($"[Pushback] Aircraft {aircraft.name} was unable to generate a taxi path to the runway. Removing aircraft.", false);
                return;
            }

            // Reset runway-hold flags
            var stateFlags = aircraft.AircraftStateFlags;
            stateFlags.isWaitingRunwayHoldShort = false;
            stateFlags.runwayHoldShort = null;

            // Backtracks and regular departures need different spline generation
            if (stateFlags.isBacktrackDeparture)
            {
                // A null from the backtrack generator means failure and removes the aircraft; the
                // regular spline's result is not checked.
                if (splineController.GenerateTaxiOntoRunwayBacktrackSpline() == null)
                {
                    aircraft.Remove(true);
                    EventLogger.Log($"[Backtrack] {aircraft.name} failed to generate backtrack spline. Removing aircraft.", false);
                    return;
                }
            }
            else
            {
                splineController.GenerateTaxiOntoRunwaySpline();
            }

            // Fire inject event
            aircraft.AircraftData.TrafficInjector.AircraftToLineUpState(aircraft);

            PushSubstate<TaxiToPositionAndHoldState>();
            logicController.TrySetTransponder();
        }

        public override void OnExit()
        {
            // Only the active substate's OnExit is run, which for the throttle-up hold destroys
            // the spline.
            if (currentSubstate == null)
                return;
            currentSubstate.OnExit();
        }

        public override void OnTick()
        {
            if (currentSubstate == null)
                return;

            using (Debugging.Performance.InjectionTelemetry.MarkerSubstateOnTick.Auto())
                currentSubstate.OnTick();

            // For example, with an origin altitude of 1000 ft and a takeoff speed of 140 kt,
            // handover needs an integer altitude above 1500 ft and an airspeed above 145 kt. An
            // altitude of 1500.9 truncates to 1500 and does not qualify.
            if (currentSubstate is TakeoffRollState)
            {
                // Change to regular flight control only once the aircraft is about 500 feet above airport altitude and 5 knots above plane departure speed
                if (((int)aircraft.AircraftData.Altitude - aircraft.FlightPlan.planOriginAirportAltitude) > 500
                    && aircraft.AircraftData.AirSpeedKnots > aircraft.AircraftPerformanceData.takeoff.speed + 5f)
                {
                    logicController.PushFlightState(FlightState.Flight);
                }
            }
        }
    }
}
