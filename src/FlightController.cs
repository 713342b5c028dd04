/*
 * Moves an aircraft along its FlightSpline once per call, with separate entry points per flight
 * phase. TakeOff, Departure, Land and Fly choose the velocity-controller arguments (nodal1,
 * nodal2) and call one of three movers. Each mover records the current spline position and
 * advances AnchorCoord by frame time × current speed × 0.1. It then derives heading from the
 * spline tangent and writes pitch, roll and transform position. TakeOff and Departure then apply
 * gear and light rules through TakeoffDepartureState. Land handles removal, touchdown, gear,
 * lights and landing-phase flags. Timers for takeoff pitch and flare live in AircraftStateFlags,
 * so they only progress while these methods keep being called. The three placement methods
 * teleport an aircraft instead. Positions use metres scaled by 0.1, as the altitude conversions
 * show.
 */
using UnityEngine;
using System;

public static class FlightController
{
    /// <summary>
    /// Acceleration passed to SetVelocity by the takeoff and cruise movers; the placement methods
    /// pass their own literal 5f.
    /// </summary>
    const float acceleration = 5f;

    public static void TakeOff(Aircraft aircraft, FlightSpline spline)
    {
        AircraftStateFlags flags = aircraft.AircraftStateFlags;

        // The dedicated takeoff mover is used only when a takeoff target exists and the aircraft
        // is still on the ground. Otherwise the normal mover runs with gear-dependent arguments.
        bool isTakingOffFromGround = flags.takeoffWorldPos != null && aircraft.AircraftData.IsOnGround;
        if (isTakingOffFromGround)
        {
            Vector3 direction = (flags.takeoffWorldPos.Position - aircraft.transform.position).normalized;
            // A negative dot product means the takeoff point lies behind the current heading, and
            // then the on-ground flag is cleared. Otherwise, inside the sim with a valid object
            // id, the sim's altitude freezes the AI altitude when it is positive.
            bool shouldSnapToGround = Vector3.Dot(PositionUtilities.ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue), direction) < 0;

            if (shouldSnapToGround)
            {
                aircraft.AircraftData.SetIsOnGround(false);
            }
            else if (aircraft.AircraftData.InSim && aircraft.AircraftData.SimObjectId > 0)
            {
                double alt = ServerCommunicator.main.simConnectBindingWrapper.GetPlaneAlt(aircraft.AircraftData.SimObjectId);
                if (alt > 0)
                    aircraft.AILogicController.SetFreezeAlt((float)alt);
            }

            MoveAlongSplineTakeoff(aircraft, spline, 100, 100);
        }
        else
        {
            // Gear down uses 100/100, and gear up uses 60/90.
            MoveAlongSpline(aircraft, spline, aircraft.AircraftData.isGearDown ? 100 : 60, aircraft.AircraftData.isGearDown ? 100 : 90);
        }

        TakeoffDepartureState(aircraft);
    }

    public static void Departure(Aircraft aircraft, FlightSpline spline)
    {
        MoveAlongSpline(aircraft, spline, 60, 85);
        TakeoffDepartureState(aircraft);
    }

    private static void TakeoffDepartureState(Aircraft aircraft)
    {
        // Gear retracts once the aircraft is more than 150 ft above the origin airport. The local
        // flag is cleared after the try block even if the sim calls throw, so the retraction is
        // attempted only once.
        bool shouldGearUp = aircraft.AircraftData.isGearDown &&
            aircraft.AircraftData.Altitude - aircraft.FlightPlan.planOriginAirportAltitude > 150f;

        if (shouldGearUp)
        {
            try
            {
                if (aircraft.AircraftData.InSim)
                    aircraft.AircraftData.TrafficInjector.AircraftGearUp(aircraft.AircraftData.SimObjectId);

                // Resets the freeze altitude to -1 together with the gear retraction.
                aircraft.AILogicController.SetFreezeAlt(-1f);
            }
            catch (Exception e)
            {
                EventLogger.Log("[FlightController] " + e.Message, true);
            }

            aircraft.AircraftData.SetIsGearDown(false);
        }

        // Above 10000 ft the landing lights turn off and flaps retract. As with the gear, the
        // local flags change even when the sim call fails.
        bool shouldTurnOffLights = aircraft.AircraftData.isLandingLightOn && aircraft.AircraftData.Altitude > 10000f;

        if (shouldTurnOffLights)
        {
            try
            {
                if (aircraft.AircraftData.InSim)
                {
                    aircraft.AircraftData.TrafficInjector.UpdateAircraftLandingLights(aircraft, false);
                    aircraft.AircraftData.TrafficInjector.AircraftFlapsRetract(aircraft);
                }
            }
            catch (Exception e)
            {
                EventLogger.Log("[FlightController] " + e.Message, true);
            }

            aircraft.AircraftData.SetIsLandingLightOn(false);
            aircraft.AircraftData.SetIsFlapsSet(false);
        }
    }

    public static void Land(Aircraft aircraft, FlightSpline spline, bool isAboutToTouchdown)
    {
        // A LandingAltitudeDelta of -1 means no delta is known, so absolute altitude is used
        // instead. For example, a delta of 1.5 counts as touched down, but an unknown delta at 800
        // ft altitude does not.
        float delta = aircraft.AircraftData.LandingAltitudeDelta == -1f ? aircraft.AircraftData.Altitude : aircraft.AircraftData.LandingAltitudeDelta;
        bool touchedDown = delta < 2f;
        // Traffic that touches down somewhere other than the player's airport is removed at once,
        // and nothing else runs this call.
        bool shouldRemove = touchedDown && !aircraft.AircraftData.TrafficDestinationIsPlayerAirport;

        if (shouldRemove)
        {
            aircraft.AircraftData.TrafficManager.RemoveAircraft(aircraft, true, true);
            return;
        }

        if (isAboutToTouchdown)
        {
            // Near touchdown the landing mover handles movement and the flare; otherwise the
            // normal mover runs with slower arguments after touchdown.
            MoveAlongSplineLanding(aircraft, spline, touchedDown);
        }
        else
        {
            MoveAlongSpline(aircraft, spline, touchedDown ? 30 : 40, touchedDown ? 60 : 70);
        }

        // The on-ground flag is set only after touchdown, and only when the flare has finished or
        // ground speed is below 25 knots. It is skipped while groundFlareActive is set.
        if (touchedDown && !aircraft.AircraftData.IsOnGround && !aircraft.AircraftStateFlags.groundFlareActive)
        {
            if (aircraft.AircraftStateFlags.isFlareComplete ||
                aircraft.AircraftData.GroundSpeedKnots < 25)
            {
                aircraft.AircraftData.SetIsOnGround(true);
            }
        }

        // Gear, landing lights and flaps deploy together below 2000 ft above the destination
        // airport. Because the local flags are set afterwards, they are not retried each frame.
        bool shouldGearDown = !aircraft.AircraftData.isGearDown && aircraft.AircraftData.Altitude - aircraft.FlightPlan.planDestinationAirportAltitude < 2000f;
        if (shouldGearDown)
        {
            try
            {
                if (aircraft.AircraftData.InSim)
                {
                    aircraft.AircraftData.TrafficInjector.AircraftGearDown(aircraft.AircraftData.SimObjectId);
                    aircraft.AircraftData.TrafficInjector.UpdateAircraftLandingLights(aircraft, true);
                    aircraft.AircraftData.TrafficInjector.AircraftFlapsSet(aircraft);
                }
            }
            catch (Exception e)
            {
                EventLogger.Log("[FlightController] " + e.Message, true);
            }

            aircraft.AircraftData.SetIsGearDown(true);
            aircraft.AircraftData.SetIsLandingLightOn(true);
            aircraft.AircraftData.SetIsFlapsSet(true);
        }

        // Landing phase and clearance are granted together, once, within 100 ft of the
        // destination, unless a go-around has been entered.
        bool shouldSetLandingPhase =
            !aircraft.AircraftStateFlags.enteredGoAroundState &&
            aircraft.AircraftData.Altitude - aircraft.FlightPlan.planDestinationAirportAltitude < 100f &&
            !aircraft.AircraftStateFlags.isLandingPhase;

        if (shouldSetLandingPhase)
        {
            aircraft.AircraftStateFlags.isLandingPhase = true;
            aircraft.AircraftStateFlags.hasLandingClearance = true;
        }

        // Independently of the gear rule, the lights and flaps come on below 10000 ft.
        bool shouldTurnOnLights = !aircraft.AircraftData.isLandingLightOn && aircraft.AircraftData.Altitude < 10000f;
        if (shouldTurnOnLights)
        {
            try
            {
                if (aircraft.AircraftData.InSim)
                {
                    aircraft.AircraftData.TrafficInjector.UpdateAircraftLandingLights(aircraft, true);
                    aircraft.AircraftData.TrafficInjector.AircraftFlapsSet(aircraft);
                }
            }
            catch (Exception e)
            {
                EventLogger.Log("[FlightController] " + e.Message, true);
            }

            aircraft.AircraftData.SetIsLandingLightOn(true);
            aircraft.AircraftData.SetIsFlapsSet(true);
        }
    }

    public static void Fly(Aircraft aircraft, FlightSpline spline)
    {
        MoveAlongSpline(aircraft, spline, 40, 70);

    }




    /// <summary>
    /// Unlike MoveAlongSpline, this ignores the ground-speed differential. It drives pitch from a
    /// timed takeoff curve instead of easing toward the spline pitch.
    /// </summary>
    public static void MoveAlongSplineTakeoff(Aircraft aircraft, FlightSpline spline, int nodal1 = 40, int nodal2 = 70)
    {
        if (spline.IsDone || spline.IsEmpty)
            return;

        var ai = aircraft.AILogicController;

        spline.EvaluatePosition(aircraft.AnchorCoord, out var currentPos, out _, out _);
        ai.VelocityController.StoreLastPosition(currentPos);

        spline.EvaluateMovement(out var speed, out _, out var currentPitch);
        float currentSpeedKnots = ai.VelocityController.CurrentSpeed;
        _ = aircraft.AircraftData.GroundSpeedDifferentialKnots;

        // Distance advanced this frame; for example, a 0.02 s frame at speed 60 moves 0.12 units
        // along the spline.
        float distance = Time.deltaTime * currentSpeedKnots * 0.1f;

        spline.MoveForward(aircraft.AnchorCoord, distance, out var posUp, out var tangent, out var up);

        RotateToTangent(aircraft, tangent, up);

        float currentPitchAngle = aircraft.AircraftData.StaticPitchDegrees;

        var flags = aircraft.AircraftStateFlags;
        var profile = ai.TaxiProfile;



        // Trigger pitch up once within the takeoff pitch distance
        if (!flags.startedTakeoffPitch)
        {
            // Until the pitch-up starts, each call resets isTakeoffPitchComplete. The pitch-up
            // begins once the aircraft is within pitchDistanceOffset of the takeoff point, and the
            // start time is recorded.
            Vector3 targetPos = flags.takeoffWorldPos.Position;
            float dist = Vector3.Distance(aircraft.transform.position, targetPos);
            flags.isTakeoffPitchComplete = false;
            if (dist < aircraft.AircraftPerformanceData.takeoff.pitchDistanceOffset)
            {
                flags.startedTakeoffPitch = true;
                flags.takeoffPitchTimer = Time.time;
            }
        }

        if (flags.startedTakeoffPitch && !flags.isTakeoffPitchComplete)
        {
            float elapsed = Time.time - flags.takeoffPitchTimer;
            // Progress is elapsed / TakeoffPitchDuration, clamped to 0..1; for example, 1 s into a
            // 2 s duration gives t = 0.5. The curve output blends from the static pitch toward the
            // smaller of the performance pitch offset and the spline pitch.
            float t = Mathf.Clamp01(elapsed / profile.TakeoffPitchDuration);
            float curveValue = profile.TakeoffPitchCurve.Evaluate(t);

            float targetPitch = Mathf.Min(aircraft.AircraftPerformanceData.takeoff.pitchAngleOffset, currentPitch);
            currentPitchAngle = Mathf.LerpAngle(aircraft.AircraftData.StaticPitchDegrees, targetPitch, curveValue);

            // When the curve output reaches 1, the final pitch is written once and the aircraft
            // leaves the ground. After that the pitch is no longer rewritten, so it holds.
            if (Mathf.Approximately(curveValue, 1f))
            {
                flags.isTakeoffPitchComplete = true;
                aircraft.AircraftData.SetPitch(currentPitchAngle);

                if (aircraft.AircraftData.IsOnGround)
                {
                    aircraft.AircraftData.SetIsOnGround(false);
                }
            }
        }



        if (!flags.isTakeoffPitchComplete)
        {
            aircraft.AircraftData.SetPitch(currentPitchAngle);
        }


        aircraft.AircraftData.SetRoll(0f); // Keep it flat on takeoff roll

        aircraft.transform.position = posUp;
        ai.VelocityController.SetVelocity(speed, acceleration, nodal1, nodal2);
    }


    /// <summary>
    /// Landing movement never calls SetVelocity. Speed changes only after touchdown, through
    /// CalculateLandingVelocity; before that the controller keeps its current speed.
    /// </summary>
    public static void MoveAlongSplineLanding(Aircraft aircraft, FlightSpline spline, bool hasTouchedDown)
    {
        if (spline.IsDone || spline.IsEmpty)
            return;

        Vector3 posUp, tangent, normal;


        var ai = aircraft.AILogicController;

        spline.EvaluatePosition(aircraft.AnchorCoord, out var currentPos, out _, out _);
        ai.VelocityController.StoreLastPosition(currentPos);

        if (hasTouchedDown)
        {
            // The horizontal distance is measured to a point slightly ahead on the spline, with Y
            // ignored. Within 2 the target speed is 1. Within 50 it is the spline's current
            // horizontal speed. Otherwise it is the profile's LandingSpeedTarget.
            spline.EvaluatePositionFuture(aircraft.AnchorCoord, 1f, out var nextPos, out _, out _);

            var dist = Vector3.Distance(aircraft.transform.position.ReturnWith(y: 0), nextPos.ReturnWith(y: 0));

            var distanceToTargetTouchdown = 50f;

            bool willArriveSoon = dist < distanceToTargetTouchdown;

            var hasTouchedDownUnnecessarily = dist < 2f;

            var calculatedVelocity = willArriveSoon ?
                hasTouchedDownUnnecessarily ? 1f : spline.EvaluateCurrentHorizontalSpeedKnots() : ai.TaxiProfile.LandingSpeedTarget;

            ai.VelocityController.CalculateLandingVelocity(aircraft, calculatedVelocity);
        }

        float currentSpeedKnots = ai.VelocityController.CurrentSpeed;
        _ = aircraft.AircraftData.GroundSpeedDifferentialKnots;

        float distance = Time.deltaTime * currentSpeedKnots * 0.1f;

        spline.MoveForward(aircraft.AnchorCoord, distance, out posUp, out tangent, out normal);

        RotateToTangent(aircraft, tangent, normal);


        float currentPitchAngle = aircraft.AircraftData.StaticPitchDegrees;


        // --- Flare Logic ---



        float altitudeDelta = aircraft.AircraftData.LandingAltitudeDelta;

        var flags = aircraft.AircraftStateFlags;
        var profile = ai.TaxiProfile;





        // The flare starts once, when the altitude delta is known (≥ 0) and below
        // StartFlareAtAltitude. The start time is recorded for the timer below.
        if (altitudeDelta >= 0f && !flags.isFlareComplete && !flags.startedFlare && altitudeDelta < profile.StartFlareAtAltitude)
        {
            flags.startedFlare = true;
            flags.flareTimer = Time.time;
        }

        if (flags.startedFlare)
        {
            float elapsed = Time.time - flags.flareTimer;
            float t = Mathf.Clamp01(elapsed / profile.FlareDuration);
            float curveValue = profile.LandingFlareCurve.Evaluate(t);

            // The flare target pitch is clamped to between -10 and 0. For example, -3 with an
            // offset of -2 gives -5, while -8 with -5 would give -13 and becomes -10.
            float minFlarePitch = Mathf.Clamp(profile.MaxFlarePitch + aircraft.AircraftPerformanceData.landing.flareAngleOffset, -10f, 0);
            currentPitchAngle = Mathf.LerpAngle(aircraft.AircraftData.StaticPitchDegrees, minFlarePitch, curveValue);
            // The flare completes once elapsed ≥ FlareDuration. startedFlare stays true, so this
            // block keeps running, but the next line then overrides its result.
            if (Mathf.Approximately(t, 1f))
                flags.isFlareComplete = true;
        }

        // After the flare completes, pitch returns to the static pitch.
        currentPitchAngle = flags.isFlareComplete ? aircraft.AircraftData.StaticPitchDegrees : currentPitchAngle;


        aircraft.AircraftData.SetPitch(currentPitchAngle);
        aircraft.AircraftData.SetRoll(0f);

        aircraft.transform.position = posUp;
    }


    public static void MoveAlongSpline(Aircraft aircraft, FlightSpline spline, int nodal1 = 40, int nodal2 = 70)
    {

        if (spline.IsDone || spline.IsEmpty)
            return;

        var ai = aircraft.AILogicController;

        // 1. Evaluate current position before moving
        spline.EvaluatePosition(aircraft.AnchorCoord, out var currentPos, out _, out _);
        ai.VelocityController.StoreLastPosition(currentPos);

        // 2. Evaluate dynamic speed, bank, pitch
        spline.EvaluateMovement(out var speed, out var roll, out var pitch);
        // The ground-speed differential is in knots; × 0.5144444 converts it to m/s before adding
        // it to the controller's current speed.
        float currentSpeed = ai.VelocityController.CurrentSpeed + (aircraft.AircraftData.GroundSpeedDifferentialKnots * 0.5144444f);
        float distance = Time.deltaTime * currentSpeed * 0.1f;

        // 3. Move the spline progress forward
        spline.MoveForward(aircraft.AnchorCoord, distance, out var posUp, out var tangent, out var up);

        RotateToTangent(aircraft, tangent, up);

        float calmingSpeed = 2;
        // Pitch and roll ease toward the spline values by deltaTime × 2 of the remaining gap. At
        // 60 fps that is about 3.3% per frame, which avoids snapping at spline joins.
        pitch = Mathf.LerpAngle(aircraft.AircraftData.Pitch, pitch, Time.deltaTime * calmingSpeed);
        roll = Mathf.LerpAngle(aircraft.AircraftData.Roll, roll, Time.deltaTime * calmingSpeed);

        aircraft.AircraftData.SetPitch(pitch);
        aircraft.AircraftData.SetRoll(roll);
        aircraft.transform.position = posUp;

        // The 250-knot cap below 10000 ft limits only the target handed to SetVelocity, not the
        // distance already moved this frame.
        if (aircraft.AircraftData.Altitude < 10000)
        {
            // 250 knots in m/s
            speed = Mathf.Min(speed, 128.6111f);
        }
        ai.VelocityController.SetVelocity(speed, acceleration, nodal1, nodal2);

    }



    /// <summary>
    /// Percentages outside 0..1 are ignored. Altitude is rebuilt from the scene Y by undoing the
    /// 0.1 scale and converting metres to feet; for example, y = 30 gives 300 m, or about 984 ft.
    /// </summary>
    public static void PositionAircraftAtPercentage(Aircraft aircraft, FlightSpline spline, double percentage, bool setSpeed = false)
    {
        if (percentage < 0 || percentage > 1) return;

        float length = spline.SplineLength;

        spline.SetPercentage(aircraft.AnchorCoord, (float)percentage, out var posUp, out var tangent, out var up);

        spline.EvaluateMovement(out var speed, out var roll, out var pitch);
        RotateToTangent(aircraft, tangent, up);

        aircraft.AircraftData.SetPitch(pitch);
        aircraft.AircraftData.SetRoll(roll);
        aircraft.AircraftData.SetAltitude(posUp.y / 0.1f * 3.28084f);

        aircraft.transform.position = posUp;

        // IMPORTANT: Update rotate-sphere world position from local pos
        aircraft.WorldPosition.SetWorldCoordToPosition(posUp);
        // The extra true argument is passed only by the placement methods.
        if (setSpeed)
            aircraft.AILogicController.VelocityController.SetVelocity(speed, 5f, 40, 70, true);
    }

    /// <summary>
    /// Positions the aircraft along the flight plan at a fraction of the route.
    /// </summary>
    public static void PositionAircraftAtRoutePercent(Aircraft aircraft, FlightSpline spline, double timeFraction, bool setSpeed = false)
    {
        // Fractions outside 0..1 are ignored. When the flight plan cannot resolve the fraction,
        // placement falls back to a plain spline percentage.
        if (timeFraction < 0 || timeFraction > 1) return;

        FlightPlan.RoutePositionInfo info = aircraft.FlightPlan.GetPositionInfoAtRouteFraction(aircraft.AircraftPerformanceData, (float)timeFraction, true);
        if (!info.valid)
        {
            PositionAircraftAtPercentage(aircraft, spline, timeFraction, setSpeed);
            return;
        }

        PlayerData playerData = aircraft.CommonData.PlayerData;
        Vector3 worldPos = TransformUtilities.TransformCoord(info.worldCoord, playerData);
        // Feet to metres to scene units; for example, 10000 ft gives 3048 m, or 304.8 units.
        worldPos.y = info.altitudeFt * 0.3048f * 0.1f;

        Vector3 wpFrom = TransformUtilities.TransformCoord(info.wpFromCoord, playerData);
        Vector3 wpTo = TransformUtilities.TransformCoord(info.wpToCoord, playerData);
        Vector3 tangent = wpTo - wpFrom;
        tangent.y = 0;
        // Heading follows the flattened leg between the surrounding waypoints. If they nearly
        // coincide, the existing heading is kept.
        if (tangent.sqrMagnitude > 0.0001f)
        {
            tangent.Normalize();
            float heading = PositionUtilities.ReturnHeadingFromVector(tangent);
            aircraft.AircraftData.SetHeadingTrue(heading);
            aircraft.AircraftData.SetHeadingMagnetic(heading);
        }

        aircraft.AircraftData.SetPitch(0f);
        aircraft.AircraftData.SetRoll(0f);
        aircraft.AircraftData.SetAltitude(info.altitudeFt);

        aircraft.transform.position = worldPos;
        aircraft.WorldPosition.SetWorldCoordToPosition(worldPos);

        if (spline != null && !spline.IsEmpty)
        {
            // The spline parameter is resynced to the new position so later movers continue from
            // here.
            spline.SetSplineTFromPosition(aircraft.AnchorCoord, worldPos, out _);
        }

        // The aircraft has jumped, so forceSplineRegeneration is raised for whatever consumes that
        // flag.
        aircraft.AircraftStateFlags.forceSplineRegeneration = true;

        if (setSpeed && aircraft.AILogicController != null && aircraft.AILogicController.VelocityController != null)
        {
            // Cruise speed comes from the performance data only when a config id exists and its
            // speed exceeds 50 knots. Otherwise 280 knots is used, which is about 144.04 m/s after
            // conversion.
            float cruiseKnots = (!string.IsNullOrEmpty(aircraft.AircraftPerformanceData.configId) && aircraft.AircraftPerformanceData.cruise.speed > 50)
                ? aircraft.AircraftPerformanceData.cruise.speed : 280f;
            float speedMs = cruiseKnots * 0.5144444f;
            aircraft.AILogicController.VelocityController.SetVelocity(speedMs, 5f, 40, 70, true);
        }
    }

    /// <summary>
    /// Positions the aircraft at a world coordinate and altitude.
    /// </summary>
    public static void PositionAircraftAtWorldCoord(Aircraft aircraft, FlightSpline spline, WorldCoordinate coord, int altitudeFeet, int headingDegrees, bool setSpeed = false)
    {
        // A negative heading leaves the current heading untouched; altitude uses the same
        // feet-to-scene conversion as the route placement.
        PlayerData playerData = aircraft.CommonData.PlayerData;
        Vector3 worldPos = TransformUtilities.TransformCoord(coord, playerData);
        worldPos.y = altitudeFeet * 0.3048f * 0.1f;

        aircraft.transform.position = worldPos;
        aircraft.WorldPosition.SetWorldCoordToPosition(worldPos);
        aircraft.AircraftData.SetAltitude(altitudeFeet);
        aircraft.AircraftData.SetPitch(0f);
        aircraft.AircraftData.SetRoll(0f);

        if (headingDegrees >= 0)
        {
            aircraft.AircraftData.SetHeadingTrue(headingDegrees);
            aircraft.AircraftData.SetHeadingMagnetic(headingDegrees);
        }

        if (spline != null && !spline.IsEmpty)
        {
            spline.SetSplineTFromPosition(aircraft.AnchorCoord, worldPos, out _);
        }

        aircraft.AircraftStateFlags.forceSplineRegeneration = true;

        if (setSpeed && aircraft.AILogicController != null && aircraft.AILogicController.VelocityController != null)
        {
            float cruiseKnots = (!string.IsNullOrEmpty(aircraft.AircraftPerformanceData.configId) && aircraft.AircraftPerformanceData.cruise.speed > 50)
                ? aircraft.AircraftPerformanceData.cruise.speed : 280f;
            float speedMs = cruiseKnots * 0.5144444f;
            aircraft.AILogicController.VelocityController.SetVelocity(speedMs, 5f, 40, 70, true);
        }
    }



    /// <summary>
    /// LookRotation(tangent, up) × forward gives the normalized tangent direction, and that
    /// direction is converted to a heading. The magnetic heading is set equal to the true heading
    /// with no variation applied.
    /// </summary>
    private static void RotateToTangent(Aircraft aircraft, Vector3 tangent, Vector3 up)
    {
        var forwardsnormal = Quaternion.LookRotation(tangent, up) * Vector3.forward;
        aircraft.AircraftData.SetHeadingTrue(PositionUtilities.ReturnHeadingFromVector(forwardsnormal));
        aircraft.AircraftData.SetHeadingMagnetic(aircraft.AircraftData.HeadingTrue);
    }


}
