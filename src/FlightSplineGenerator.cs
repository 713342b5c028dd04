using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Splines;
using ATC;
using Random     = UnityEngine.Random;
using Spline     = UnityEngine.Splines.Spline;
using Unity.Mathematics;
using FlightPoint = FlightSplineGenerator.FlightPoint;
using Debugging.Performance;
using Interpolators = UnityEngine.Splines.Interpolators;

public static class FlightSplineGenerator
{
    private const float shortenLandingRatio = 0.9f;
    private const float takeoffExtraPointAlt = 1500f;
    private const float takeoffExtraPointDist1 = 0.65f;
    private const float takeoffExtraPointDist2 = 0.85f;
    private const float maximumPruneAngle = 20f;
    private const float tangentDefaultLength = 10f;
    private const float tangentMaxLength = 150f;
    private const float minWindowSlideLengthNm = 50f;
    private const int minForwardWaypoints = 2;
    private const float maxCosineRatioDrift = 0.005f;

    // Frame gate: at most one heavy spline-generation step per frame across all aircraft.
    private static int s_lastHeavyHalfFrame = -1;

    // Route vertices turning by less than this angle (~3 degrees) get no geometric turn anticipation.
    private const float routeTurnMinAngleRad = 0.052f;

    // Data channels written by GenerateSpline and covered by the spline fingerprint.
    private static readonly string[] splineFingerprintChannels = { "horizontalSpeed", "verticalSpeed", "maxPitch", "maxBank", "extraPitch", "travelTime" };

    // Spline.SetDirtyNoNotify is not public; looked up once so bulk creation can skip
    // the per-operation change notifications and publish the changes in one go.
    private static readonly MethodInfo s_setDirtyNoNotify =
        typeof(UnityEngine.Splines.Spline).GetMethod(
            "SetDirtyNoNotify",
            BindingFlags.Instance | BindingFlags.NonPublic);

    private static bool s_warnedNoFastCreatePath;

    /// <summary>
    /// Generates a flight spline based on the aircraft's flight plan and current state
    /// </summary>
    /// <returns> Generated FlightSplineData, </returns>
    // The waypoint step and the spline step run on different frames; the spline step waits
    // until no other heavy step has run in the current frame.
    public static IEnumerator GenerateFlightSplineCoroutine(
        Aircraft aircraft,
        double currentAlt,
        bool generateGoAround,
        Action<FlightSplineData> onComplete)
    {
        // Flags are set before the first yield so other code can see a regeneration is in progress
        // for the whole coroutine span.
        aircraft.AircraftStateFlags.splineRegnerating = true;
        aircraft.AircraftStateFlags.forceSplineRegeneration = false;

        SplineContainer container = aircraft.GetNewSpline();
        Vector3 position = aircraft.WorldPosition.Position;
        // Feet to metres, then times 0.1 into Unity units; every Unity-space length here uses this
        // 1:10 scale.
        float altitude = (float)TransformUtilities.FeetToMeters(currentAlt) * 0.1f;
        float cgAltitude = (float)TransformUtilities.FeetToMeters(aircraft.AircraftData.CGHeightFeet) * 0.1f;

        List<FlightPoint> flightPoints = null;
        bool containsArrival = false;

        if (generateGoAround)
        {
            using (InjectionTelemetry.MarkerSplineGenerate.Auto())
            {
                (flightPoints, containsArrival) = GenerateWaypoints(aircraft, altitude, cgAltitude, true);
            }
            // Splits waypoint generation and spline building across frames so both heavy steps
            // never land in the same frame.
            yield return null;

            // If a heavy step already ran this frame, wait for the next one.
            while (s_lastHeavyHalfFrame == Time.frameCount)
            {
                yield return null;
            }
            s_lastHeavyHalfFrame = Time.frameCount;

            // With no points the container keeps whatever spline it already holds; the result is
            // still returned.
            if (flightPoints.Count > 0)
            {
                using (InjectionTelemetry.MarkerSplineGenerate.Auto())
                {
                    // Go-around splines are not culled, so the full go-around path is kept ahead
                    // of the prepended aircraft position.
                    GenerateSpline(container, flightPoints, position + Vector3.up * altitude, aircraft.CommonData, cullSpline: false);
                }
            }
            flightPoints = null;
        }
        else
        {
            using (InjectionTelemetry.MarkerSplineGenerate.Auto())
            {
                (flightPoints, containsArrival) = GenerateWaypoints(aircraft, altitude, cgAltitude, false);
            }
            yield return null;

            while (s_lastHeavyHalfFrame == Time.frameCount)
            {
                yield return null;
            }
            s_lastHeavyHalfFrame = Time.frameCount;

            if (flightPoints.Count > 0)
            {
                using (InjectionTelemetry.MarkerSplineGenerate.Auto())
                {
                    GenerateSpline(container, flightPoints, position + Vector3.up * altitude, aircraft.CommonData, cullSpline: true);
                }
            }
            flightPoints = null;
        }

        FlightSplineData result;
        using (InjectionTelemetry.MarkerSplineWaypointIds.Auto())
        {
            // Waypoint ids are read after the yields, so they come from the flight plan as it
            // stands when the spline finishes; IsPathStale compares against this list.
            List<Waypoint> waypoints = generateGoAround
                ? aircraft.FlightPlan.goAround.Waypoints
                : aircraft.FlightPlan.ReturnCompletePath(false, false, false, false).Waypoints;
            string[] ids = new string[waypoints.Count];
            for (int i = 0; i < waypoints.Count; i++)
            {
                ids[i] = waypoints[i].nameId;
            }
            result = new FlightSplineData
            {
                anchorCoord = aircraft.AnchorCoord,
                container = container,
                waypointIds = ids,
                pool = aircraft.SplinePool,
                containsArrival = containsArrival,
                isGoAround = generateGoAround,
                segmentSignature = aircraft.FlightPlan.ComputeSegmentGeometrySignature()
            };
        }

        // Fingerprint the finished spline when the telemetry gate is on.
        if (InjectionTelemetry.Gate && container != null && container.Spline != null)
        {
            LogSplineFingerprint(container.Spline, aircraft.FlightPlan?.planCallsign, generateGoAround);
        }

        aircraft.AircraftStateFlags.splineRegnerating = false;
        onComplete?.Invoke(result);
    }

    /// <summary>
    /// Fingerprints a finished spline (knot geometry + the 6 data channels) and logs one line.
    /// Hash covers knot Position / TangentIn / TangentOut / Rotation and every data point (FNV-1a).
    /// </summary>
    private static void LogSplineFingerprint(Spline spline, string callsign, bool isGoAround)
    {
        // 2166136261 is the FNV-1a 32-bit offset basis; 16777619 in Fold is the FNV prime.
        uint geomHash = 2166136261u;
        uint dataHash = 2166136261u;

        for (int i = 0; i < spline.Count; i++)
        {
            BezierKnot knot = spline[i];
            geomHash = FoldFloat3(geomHash, knot.Position);
            geomHash = FoldFloat3(geomHash, knot.TangentIn);
            geomHash = FoldFloat3(geomHash, knot.TangentOut);
            geomHash = Fold(geomHash, knot.Rotation.value.x);
            geomHash = Fold(geomHash, knot.Rotation.value.y);
            geomHash = Fold(geomHash, knot.Rotation.value.z);
            geomHash = Fold(geomHash, knot.Rotation.value.w);
        }

        int dataPoints = 0;
        foreach (string channel in splineFingerprintChannels)
        {
            // GetOrCreateFloatData adds an empty channel if one is missing, so fingerprinting can
            // add channels to a spline that lacks them.
            SplineData<float> data = spline.GetOrCreateFloatData(channel);
            dataPoints += data.Count;
            for (int i = 0; i < data.Count; i++)
            {
                DataPoint<float> dp = data[i];
                dataHash = Fold(dataHash, dp.Index);
                dataHash = Fold(dataHash, dp.Value);
            }
        }

        EventLogger.Log(
            $"[SplineFingerprint] {callsign}|goAround={isGoAround}|knots={spline.Count}|" +
            $"geomHash={geomHash:X8}|dataHash={dataHash:X8}|dataPoints={dataPoints}|len={spline.GetLength():F2}",
            false);
    }

    // FNV-folds a float's hash code (one xor and multiply, no allocation).
    private static uint Fold(uint h, float v) => unchecked((h ^ (uint)v.GetHashCode()) * 16777619u);

    private static uint FoldFloat3(uint h, float3 v)
    {
        h = Fold(h, v.x);
        h = Fold(h, v.y);
        return Fold(h, v.z);
    }

    /// <summary>
    /// Determines whether the current path should be considered stale and needing regeneration
    /// </summary>
    /// <param name="spline">Current flight spline</param>
    /// <param name="aircraft">Aircraft</param>
    /// <returns>True if path is stale and should be regenerated, otherwise false</returns>
    public static bool IsPathStale(FlightSpline spline,  Aircraft aircraft)
    {
        // Never replace the spline during a go-around.
        if (aircraft.AircraftStateFlags.isGoingAround
            || aircraft.AircraftStateFlags.enteredGoAroundState)
        {
            return false;
        }

        // Never replace the spline while landing or on approach.
        if (aircraft.AircraftStateFlags.isLandingPhase || aircraft.AircraftStateFlags.isOnApproach)
        {
            return false;
        }

        // Anchor latitude moved enough to change the longitude scale noticeably
        if (!spline.IsEmpty)
        {
            // The longitude scale follows cos(latitude); a relative drift above 0.005 between
            // spline anchor and aircraft anchor forces a rebuild. For example 50° to about 50.24°
            // already passes it.
            float splineCenterRatio = Mathf.Cos(Mathf.Deg2Rad * (float)spline.AnchorCoord.latitude);
            float aircraftCenterRatio = Mathf.Cos(Mathf.Deg2Rad * (float)aircraft.AnchorCoord.latitude);
            // Guards division at the poles, where the cosine is near zero.
            if (Mathf.Abs(splineCenterRatio) > 1e-6f
                && Mathf.Abs(1f - (aircraftCenterRatio / splineCenterRatio)) > maxCosineRatioDrift)
            {
                return true;
            }
        }

        // A windowed spline without the arrival is stale once the arrival comes within the trigger horizon.
        if (!spline.IsEmpty && !spline.ContainsArrival)
        {
            var flyPath = aircraft.FlightPlan
                .ReturnCompletePath(false, false, false, false)
                .Waypoints;
            if (flyPath.Count > 0)
            {
                // The nearest route waypoint by straight-line distance stands in for the
                // aircraft's position along the route.
                Vector3 pos = aircraft.WorldPosition.Position;
                int estimatedIdx = 0;
                float nearestSqr = float.MaxValue;
                for (int i = 0; i < flyPath.Count; i++)
                {
                    float d = (pos - flyPath[i].worldPos.Position).sqrMagnitude;
                    if (d < nearestSqr) { nearestSqr = d; estimatedIdx = i; }
                }
                float cruiseMetersFast = (float)TransformUtilities.FeetToMeters(
                    float.Parse(aircraft.FlightPlan.planCruiseLevelFeet));
                float landingAlt = 0f;
                CommonData cdFast = aircraft.CommonData;
                if (!string.IsNullOrEmpty(aircraft.FlightPlan.planDestinationIcao) &&
                    cdFast != null && cdFast.AirportData != null &&
                    cdFast.AirportData.AirportsByIcao.TryGetValue(aircraft.FlightPlan.planDestinationIcao, out Airport destAptFast))
                {
                    landingAlt = (float)TransformUtilities.FeetToMeters(destAptFast.elevationFeet);
                }
                AircraftPerformanceProcessor perfFast = new AircraftPerformanceProcessor(
                    aircraft.AircraftPerformanceData, cruiseMetersFast, landingAlt);
                float estTasMetersPerSec = CruiseTasMetersPerSecond(perfFast, cruiseMetersFast);

                // Stale only when the arrival has come within the trigger horizon; a still-distant
                // arrival keeps the window.
                var (_, inclusionFlips) = EvaluateArrivalInclusion(flyPath, estimatedIdx, pos, estTasMetersPerSec);
                if (inclusionFlips) return true;
            }
        }

        // A windowed spline that is more than half flown and still long enough gets slid forward.
        if (!spline.IsEmpty && !spline.ContainsArrival && spline.SplineT > 0.5f
            && spline.SplineLength / 0.1f / 1852f > minWindowSlideLengthNm)
        {
            return true;
        }

        // Normal case for waypoint comparison
        List<Waypoint> completePath = aircraft.FlightPlan.ReturnCompletePath(false, false, false, false).Waypoints;

        // Waypoint count changed
        if (spline.WaypointIDs.Count != completePath.Count)
        {
            return true;
        }

        // Compare path waypoints to spline waypoints
        for (int i = 0; i < completePath.Count; i++)
        {
            // If not matching, regenerate spline
            if (spline.WaypointIDs[i] != completePath[i].nameId)
            {
                return true;
            }
        }

        return false;
    }

    // Finds the first arrival-flow waypoint and whether it lies within the arrival trigger horizon
    // (flying time from the aircraft along the path at cruise speed). arrivalIdx is -1 when the
    // path has no arrival-flow waypoint.
    private static (int arrivalIdx, bool included) EvaluateArrivalInclusion(
        IReadOnlyList<Waypoint> all, int aircraftIdx, Vector3 aircraftPos, float cruiseSpeed)
    {
        int arrivalIdx = -1;
        for (int i = 0; i < all.Count; i++)
        {
            if (IsArrivalFlow(all[i])) { arrivalIdx = i; break; }
        }
        if (arrivalIdx < 0)
        {
            return (-1, false);
        }
        // An arrival at or behind the nearest waypoint is always included.
        if (arrivalIdx <= aircraftIdx)
        {
            return (arrivalIdx, true);
        }
        // The factor 10 turns Unity units into metres (tangentDefaultLength happens to be 10); the
        // distance is taken along the path from the aircraft to the first arrival waypoint.
        float count = tangentDefaultLength;
        float distance = (all[aircraftIdx].worldPos.Position - aircraftPos).magnitude * count;
        for (int i = aircraftIdx + 1; i <= arrivalIdx; i++)
        {
            distance += (all[i].worldPos.Position - all[i - 1].worldPos.Position).magnitude * count;
        }
        float triggerLength = SplineWindowConfig.WindowSeconds * SplineWindowConfig.ArrivalTriggerMultiplier;
        // For example 200 km at 240 m/s is about 833 s; the arrival is included if that is within
        // WindowSeconds times ArrivalTriggerMultiplier.
        return (arrivalIdx, distance / cruiseSpeed <= triggerLength);
    }

    /// <summary>
    /// Generates waypoints for the flight spline based on the aircraft's flight plan and current state
    /// </summary>
    /// <param name="aircraft">Aircraft from which to get flight plan and path</param>
    /// <param name="aircraftUnityAltitude">Aircraft's current altitude in Unity units, </param>
    /// <param name="aircraftCGOffset">Aircraft's CG altitude offset in Unity units, used for landing</param>
    /// <param name="generateGoAround">Whether to generate a go-around spline</param>
    /// <returns>A collection of FlightPoints representing the flight path</returns>
    private static (List<FlightPoint> points, bool containsArrival) GenerateWaypoints(
        Aircraft aircraft, float aircraftUnityAltitude, float aircraftCGOffset, bool generateGoAround)
    {
        FlightPlan flightPlan = aircraft.FlightPlan;
        AircraftPerformance.AircraftPerformanceData aircraftData = aircraft.AircraftPerformanceData;
        CommonData commonData = aircraft.CommonData;
        AircraftStateFlags flags = aircraft.AircraftStateFlags;

        // Get target cruise altitude
        float cruiseAltMeters = (float)TransformUtilities.FeetToMeters(float.Parse(flightPlan.planCruiseLevelFeet));
        // Flight plan cruise alt, unity units
        float unityCruiseAlt = cruiseAltMeters * 0.1f;

        // Create performance processor from aircraft data
        float landingAltitude = 0f;
        if (!string.IsNullOrEmpty(flightPlan.planDestinationIcao) &&
            commonData.AirportData.AirportsByIcao.TryGetValue(flightPlan.planDestinationIcao, out var destAirport))
        {
            landingAltitude = (float)TransformUtilities.FeetToMeters(destAirport.elevationFeet);
        }
        AircraftPerformanceProcessor performanceProcessor = new AircraftPerformanceProcessor(
            aircraftData,
            cruiseAltMeters,
            landingAltitude);

        var flightPoints = new List<FlightPoint>();
        // Stays true for the full path and the go-around; only the cruise window can clear it.
        bool containsArrival = true;
        if (!generateGoAround)
        {
            flightPoints.AddRange(GenerateTakeoffPoints(flightPlan, commonData, flags, performanceProcessor, aircraftUnityAltitude, flags.assignedExtendedThreshold));
        }

        if (!generateGoAround)
        {
            // Cruise window: routes that take longer than the arrival trigger horizon to fly
            // only get the look-ahead window around the aircraft.
            var flyPath = flightPlan.ReturnCompletePath(false, false, false, false).Waypoints;
            float slideLengthMeters = 0f;
            for (int i = 1; i < flyPath.Count; i++)
            {
                slideLengthMeters += TransformUtilities.WorldCoordDistanceMilesFloat(flyPath[i - 1].worldPos.worldCoord, flyPath[i].worldPos.worldCoord);
            }

            float estTasMetersPerSec = CruiseTasMetersPerSecond(
                performanceProcessor, cruiseAltMeters);

            // The route length in nautical miles is converted with 1852 m/nm and divided by cruise
            // TAS; if flying time exceeds the arrival trigger horizon, only a window is generated
            // and the arrival may be left out.
            if (slideLengthMeters * 1852f / estTasMetersPerSec
                > SplineWindowConfig.WindowSeconds * SplineWindowConfig.ArrivalTriggerMultiplier)
            {
                var (slideWaypoints, windowContainsArrival) = ApplyCruiseWindow(
                    flyPath, aircraft, performanceProcessor, cruiseAltMeters);
                flightPoints.AddRange(ProcessWaypoints(
                    slideWaypoints, cruiseAltMeters, performanceProcessor, flightPlan, commonData, flags.assignedExtendedThreshold,
                    dropLastWaypoint: windowContainsArrival));
                // When the window leaves out the arrival, no landing or turnoff points are added
                // and the spline stops at the window end.
                containsArrival = windowContainsArrival;
            }
            else
            {
                flightPoints.AddRange(GenerateFromPath(flightPlan, performanceProcessor, commonData, flags.assignedExtendedThreshold));
                containsArrival = true;
            }
        }

        if (generateGoAround)
        {
            flightPoints.AddRange(GenerateFromGoAround(flightPlan, performanceProcessor, commonData, flags.assignedExtendedThreshold));
        }

        if (containsArrival || generateGoAround) // Landing profile shared between regular path & go-around arrivals
        {
            flightPoints.AddRange(GenerateLandingPoints(flightPlan, commonData, performanceProcessor, aircraftCGOffset));
        }

        // If arrival, & valid runway, generate turnoff
        if ((containsArrival || generateGoAround) && !string.IsNullOrEmpty(flightPlan.planDestRunway))
        {
            // Indexer rather than TryGetValue: a missing destination airport throws here.
            Airport arrivalAirport = commonData.AirportData.AirportsByIcao[flightPlan.planDestinationIcao];

            // Assign the future gate before generating the turnoff, so the turnoff can use it
            GateDetails assignedGate = null;
            // The gate is assigned before the turnoff is built so the turnoff generator can aim
            // toward it; once assignment is complete, the overload without a gate is used.
            if (!flags.gateAssignmentComplete && arrivalAirport.airportInstance != null)
            {
                assignedGate = arrivalAirport.airportInstance.GateController.AssignGateByPositionTraffic(
                    aircraft, commonData, false, false,
                    flightPlan.TrafficDestinationParkPosition, false, true,
                    flightPlan.TrafficDestinationParkPositionAccurate);
            }

            // Touchdown speed and braking; brake harder when another aircraft is close behind on the same runway
            float touchdownSpeed = performanceProcessor.GetLanding().horizontalSpeed * 0.1f;
            float decelMultiplier = 0.8f;
            AirportRunwayController runwayController = arrivalAirport.airportInstance?.RunwayController;
            if (runwayController != null)
            {
                // Closest incoming aircraft flying the arrival runway (from flight plan)
                var (incoming, incomingDistance) = runwayController.ReturnClosestIncomingAircraft(
                    flightPlan.planDestRunway, aircraft);
                if (incoming != null)
                {
                    const float startingDecelerationDistance = 8f;
                    const float maximumDecelerationDistance = 3f;
                    const float maximumDecelerationMultipler = 1f;
                    // Braking ramps from 0.8 at 8 units or more to 1.0 at 3 units or less; for
                    // example an aircraft 5.5 units behind gives t = 0.5 and a multiplier of 0.9.
                    float linear = Mathf.InverseLerp(startingDecelerationDistance, maximumDecelerationDistance, incomingDistance);
                    decelMultiplier = Mathf.Lerp(0.8f, maximumDecelerationMultipler, linear);
                }
            }
            float brakingDecel = performanceProcessor.brakingForceUnityUnits * decelMultiplier;

            IEnumerable<FlightPoint> runwayTurnoffPoints = GenerateRunwayTurnoff(
                flightPlan, flightPoints[^2].Position, commonData, flags,
                touchdownSpeed, brakingDecel, assignedGate);
            if (runwayTurnoffPoints.Count() > 0)
            {
                // Turnoff found - keep the aircraft after landing
                flags.destroyAtRunwayTurnoff = false;
                flightPoints.RemoveAt(flightPoints.Count - 1);
                flightPoints.AddRange(runwayTurnoffPoints);
            }
            else
            {
                // No turnoff - aircraft will despawn after landing
                flags.destroyAtRunwayTurnoff = true;
            }
        }

        // Order matters: pruning first removes redundant points, then altitudes are limited along
        // the final point spacing, then cruise start/end tangents are set on the points that
        // remain.
        PrunePoints(flightPoints);
        LimitAltitudes(flightPoints);
        StraightenCruise(flightPoints, unityCruiseAlt);

        return (flightPoints, containsArrival);
    }

    // Cuts the route down to the waypoints within the look-ahead window around the aircraft.
    // Departure waypoints are always kept, arrival-flow waypoints only when the arrival is within
    // the trigger horizon; the window ends once its flying time exceeds the window length and
    // enough waypoints ahead of the aircraft are included.
    private static (List<Waypoint> window, bool includeArrival) ApplyCruiseWindow(
        IReadOnlyList<Waypoint> all, Aircraft aircraft, AircraftPerformanceProcessor performance, float cruiseAltMeters)
    {
        float avgTasMetersPerSec = CruiseTasMetersPerSecond(performance, cruiseAltMeters);

        Vector3 aircraftPos = aircraft.WorldPosition.Position;
        float count = tangentDefaultLength;
        float windowSeconds = SplineWindowConfig.WindowSeconds;
        int estimatedIdx = 0;
        float nearestSqr = float.MaxValue;
        for (int i = 0; i < all.Count; i++)
        {
            float d = (aircraftPos - all[i].worldPos.Position).sqrMagnitude;
            if (d < nearestSqr) { nearestSqr = d; estimatedIdx = i; }
        }
        // startIdx is where the window begins and estimatedIdx is the aircraft's position; they
        // differ when waypoints behind the aircraft are kept.
        int startIdx = estimatedIdx;

        // Aircraft still closer to the departure than to the destination
        bool cruiseLegal = false;
        if (aircraft.CommonData != null
            && aircraft.CommonData.AirportData != null)
        {
            AirportData airportData = aircraft.CommonData.AirportData;
            if (airportData.AirportsByIcao.TryGetValue(aircraft.FlightPlan.planDepartureIcao, out Airport departureAirport)
                && airportData.AirportsByIcao.TryGetValue(aircraft.FlightPlan.planDestinationIcao, out Airport destinationAirport))
            {
                WorldCoordinate acCoord = aircraft.WorldPosition.worldCoord;
                float nmToDep  = TransformUtilities.WorldCoordDistanceMilesFloat(acCoord, departureAirport.WorldCoord);
                float nmToDest = TransformUtilities.WorldCoordDistanceMilesFloat(acCoord, destinationAirport.WorldCoord);
                // Closer to departure than destination counts as the departure half; only then can
                // the window be restarted from the first waypoint.
                cruiseLegal = nmToDep <= nmToDest;
            }
        }

        // On the ground in the departure half the whole route starts from index 0, so the window
        // time is counted from the first waypoint.
        if (aircraft.AircraftData.IsOnGround && cruiseLegal)
        {
            startIdx = 0;
            estimatedIdx = 0;
        }
        else if (!aircraft.AircraftStateFlags.hasReachedCruise && cruiseLegal)
        {
            startIdx = 0;
        }

        var (arrivalIdx, includeArrival) = EvaluateArrivalInclusion(
            all, estimatedIdx, aircraftPos, avgTasMetersPerSec);

        // An included arrival that starts behind the current start pulls the window back to it;
        // otherwise airborne aircraft keep up to three waypoints behind.
        if (includeArrival && arrivalIdx >= 0 && arrivalIdx < startIdx)
        {
            startIdx = arrivalIdx;
        }
        else if (!aircraft.AircraftData.IsOnGround)
        {
            // Keep a few waypoints behind the aircraft
            startIdx = Mathf.Max(0, startIdx - 3);
        }

        var window = new List<Waypoint>(64);
        float windowTimeSeconds = 0f;
        Vector3 lastPosition = aircraftPos;
        int forwardCount = 0;

        for (int i = startIdx; i < all.Count; i++)
        {
            Waypoint current = all[i];
            bool aheadOfAircraft = i > estimatedIdx;

            // Window time only accumulates from the aircraft's position forward; waypoints behind
            // are added without using up window time.
            if (i >= estimatedIdx)
            {
                float legLength = (current.worldPos.Position - lastPosition).magnitude * count;
                windowTimeSeconds += legLength / avgTasMetersPerSec;
                lastPosition = current.worldPos.Position;
            }

            bool isDeparture = current.isSid || current.isDepartureVector;
            bool isArrival = IsArrivalFlow(current);

            if (isDeparture)
            {
                window.Add(current);
                if (aheadOfAircraft) forwardCount++;
            }
            else if (isArrival)
            {
                if (includeArrival)
                {
                    window.Add(current);
                    if (aheadOfAircraft) forwardCount++;
                }
            }
            else
            {
                // Only plain route waypoints can end the window; departure and included arrival
                // waypoints are never cut, and at least two waypoints ahead are always kept.
                if (i >= estimatedIdx && windowTimeSeconds > windowSeconds && !includeArrival
                    && forwardCount >= minForwardWaypoints)
                {
                    break;
                }
                window.Add(current);
                if (aheadOfAircraft) forwardCount++;
            }
        }

        return (window, includeArrival);
    }

    // Arrival-flow membership: star/approach/final/past-if/approach-vector.
    private static bool IsArrivalFlow(Waypoint w) =>
        w.isStar || w.isApproach || w.isFinal || w.isPastIfOrIaf || w.isApproachVector;

    /// <summary>
    /// Generate spline path to it is on the runway turnoff
    /// </summary>
    /// <param name="flightPlan"> Flight plan, </param>
    /// <param name="position"> Aircraft position, </param>
    /// <param name="commonData"> Common data used, </param>
    /// <param name="aircraftStateFlags"> Used to output start coords, </param>
    /// <param name="touchdownSpeed"> Touchdown speed </param>
    /// <param name="brakingDecel"> Deceleration rate </param>
    /// <returns> List of FlightPoints for the runway turnoff path </returns>
    private static IEnumerable<FlightPoint> GenerateRunwayTurnoff(
        FlightPlan flightPlan, Vector3 position, CommonData commonData, AircraftStateFlags aircraftStateFlags,
        float touchdownSpeed = 0f, float brakingDecel = 0f, GateDetails futureGate = null)
    {
        Airport arrivalAirport = commonData.AirportData.AirportsByIcao[flightPlan.planDestinationIcao];
        float landingAltitude = (float)TransformUtilities.FeetToMeters(arrivalAirport.elevationFeet) * 0.1f;
        float runwayLandingAngle;
        // The overload with a gate plans the exit toward that gate; both return the runway exit
        // angle through runwayLandingAngle.
        List<Pathing.TaxiPoint> pathPoints = futureGate == null
            ? RunwayTurnoffGenerator.Generate(flightPlan, position, commonData, aircraftStateFlags, out runwayLandingAngle, touchdownSpeed, brakingDecel)
            : RunwayTurnoffGenerator.Generate(flightPlan, position, commonData, futureGate, out runwayLandingAngle, touchdownSpeed, brakingDecel);

        List<FlightPoint> turnoffFlightPoints = new List<FlightPoint>(pathPoints.Count);

        for (int i = 0; i < pathPoints.Count; i++)
        {
            turnoffFlightPoints.Add(new FlightPoint
            {
                Position = pathPoints[i].Position,
                Altitude = landingAltitude,
                IsFixed = true,
                Tension = 1.0f,
                Performance = new AircraftPerformanceProcessor.Performance()
                {
                    verticalSpeed = 0f,
                    maxBank = 0f,
                    maxPitch = 0f,
                    horizontalSpeed = 10f
                }
            });
        }

        // Add runway roll-out points before the turnoff
        if (turnoffFlightPoints.Count > 0)
        {
            string runwayStr = flightPlan.planDestRunway;
            Vector3[] rwyCoords = arrivalAirport.airportInstance.Pathing.ReturnRunwayPathById(runwayStr).ReturnStartEndPoints(runwayStr, false);
            // Points from the runway end toward its start; the roll-out points sit at fixed unit
            // offsets from the projected first turnoff point.
            Vector3 runwayDirection = (rwyCoords[0] - rwyCoords[1]).normalized;

            // Positions before the first turnoff point is overwritten below
            Vector3 runwayTurnoffStart = turnoffFlightPoints[0].Position;
            Vector3 runwayTurnoffEnd = turnoffFlightPoints[^1].Position;

            Vector3 touchdownProjection = TransformUtilities.PointAlongPath(rwyCoords[0], rwyCoords[1], turnoffFlightPoints[0].Position);
            Vector3 runwayHeading = (rwyCoords[1] - rwyCoords[0]).normalized;
            runwayHeading.y = 0f;
            Vector3 chordDir = (runwayTurnoffEnd - runwayTurnoffStart).normalized;
            chordDir.y = 0f;
            float chordAngle = 0f;
            if (chordDir.sqrMagnitude > 0.001f)
            {
                chordDir.Normalize();
                chordAngle = Vector3.Angle(runwayHeading, chordDir);
            }

            // Turnoff speed cap and roll-out points depend on the exit angle
            float turnoffAngle = Mathf.Max(runwayLandingAngle, 0f);
            // The exit speed cap is converted to Unity-scaled speed (/0.1); 1.9438444 turns metres
            // per second into knots for the log.
            float turnoffSpeedCap = RunwayTurnoffGenerator.MaxSpeedForExitAngle(turnoffAngle) / 0.1f;
            float turnoffAngleT = Mathf.Clamp01(turnoffAngle / 90f);
            // Steeper exits place the roll-out points closer: 14 and 9 units back at 0°, 12 and 3
            // units at 90°.
            float runwayStartFraction = Mathf.Lerp(14f, 12f, turnoffAngleT);
            float runwayEndFraction = Mathf.Lerp(9f, 3f, turnoffAngleT);
            EventLogger.Log(
                $"[Turnoff] {flightPlan.planCallsign} angle: {turnoffAngle:F0} (chord {chordAngle:F0}) - turnoff speed : {turnoffSpeedCap * 1.9438444f:F0}kt",
                false);

            Vector3 firstPointPos = touchdownProjection + runwayDirection * runwayStartFraction;
            Vector3 secondPointPos = touchdownProjection + runwayDirection * runwayEndFraction;

            FlightPoint firstFlightPoint = turnoffFlightPoints[0];
            firstFlightPoint.Position = firstPointPos;
            firstFlightPoint.Performance.horizontalSpeed = turnoffSpeedCap;
            firstFlightPoint.TangentMode = TangentMode.AutoSmooth;
            firstFlightPoint.TangentAlignment = TangentAlignment.In;
            turnoffFlightPoints[0] = firstFlightPoint;

            FlightPoint secondFlightPoint = new FlightPoint
            {
                Position = secondPointPos,
                Altitude = landingAltitude,
                Performance = new AircraftPerformanceProcessor.Performance()
                {
                    horizontalSpeed = turnoffSpeedCap
                },
                TangentMode = TangentMode.AutoSmooth,
                TangentAlignment = TangentAlignment.In
            };
            // Final order: moved first point, second roll-out point, original exit start, then the
            // rest of the turnoff path.
            turnoffFlightPoints.Insert(1, secondFlightPoint);

            FlightPoint extraPoint = new FlightPoint
            {
                Position = runwayTurnoffStart,
                Altitude = landingAltitude,
                Performance = new AircraftPerformanceProcessor.Performance()
                {
                    horizontalSpeed = turnoffSpeedCap
                },
                TangentMode = TangentMode.AutoSmooth,
                TangentAlignment = TangentAlignment.In
            };
            turnoffFlightPoints.Insert(2, extraPoint);

            aircraftStateFlags.turnoffProjectionPointTraffic = new WorldPosition(secondPointPos, commonData.PlayerData);
        }

        return turnoffFlightPoints;
    }

    /// <summary>
    /// Generates the spline path
    /// </summary>
    /// <param name="container"> Spline to generate path to, </param>
    /// <param name="points"> Generated flight points, </param>
    /// <param name="position"> Position for generating path (excluding C.G offset), </param>
    /// <param name="commonData"> Common data for the simulation</param>
    /// <param name="cullSpline"> Whether to attempt to cull the start of the spline to its closest point along the actual generated spline </param>
    private static void GenerateSpline(SplineContainer container, List<FlightPoint> points, Vector3 position, CommonData commonData, bool cullSpline)
    {
        Spline spline;
        using (InjectionTelemetry.MarkerSplineCreate1.Auto())
        {
            spline = CreateSpline(container, points);
        }

        // Cull the points behind the aircraft's nearest spot on the spline and prepend the aircraft's position
        using (InjectionTelemetry.MarkerSplineCullProject.Auto())
        {
            // The spline is built once only to find the aircraft's nearest spot, then rebuilt
            // after culling and prepending.
            float firstNearestT = SplineProgressUtility.FirstNearestT(spline, position);

            float firstNearestKnot = UnityEngine.Splines.SplineUtility.ConvertIndexUnit(
                spline, firstNearestT, PathIndexUnit.Normalized, PathIndexUnit.Knot);

            if (firstNearestKnot > -1)
            {
                if (cullSpline)
                {
                    // Removes every point up to and including the knot just behind the nearest
                    // spot; if that would empty the list, the last point is kept.
                    if (firstNearestKnot + 1f < points.Count)
                    {
                        points.RemoveRange(0, (int)firstNearestKnot + 1);
                    }
                    else
                    {
                        points.RemoveRange(0, points.Count - 1);
                    }
                }

                FlightPoint prepend = points[0];
                // The aircraft's own position is prepended with the spline tangent at the nearest
                // spot, so the new path starts on the heading the aircraft is already flying.
                FlightPoint courseEchoFlightPoint = new FlightPoint
                {
                    Performance = prepend.Performance,
                    Position = new Vector3(position.x, 0f, position.z),
                    Altitude = position.y,
                    TangentMode = TangentMode.Continuous,
                    TangentAlignment = TangentAlignment.Custom,
                    CustomTangent = (Vector3)UnityEngine.Splines.SplineUtility.EvaluateTangent(spline, firstNearestT)
                };
                points.Insert(0, courseEchoFlightPoint);
            }
        }

        // Re-create with the aircraft position inserted
        using (InjectionTelemetry.MarkerSplineCreate2.Auto())
        {
            spline = CreateSpline(container, points);
        }

        // Populate data
        SplineData<float> horizontalSpeedSplineData = new SplineData<float>();
        SplineData<float> verticalSpeedSplineData = new SplineData<float>();
        SplineData<float> maxPitchSplineData = new SplineData<float>();
        SplineData<float> maxBankSplineData = new SplineData<float>();
        SplineData<float> trueAirspeedSplineData = new SplineData<float>();

        int touchDownIndex = -1;
        using (InjectionTelemetry.MarkerSplineDataPopulate.Auto())
        {
            for (int i = 0; i < points.Count; i++)
            {
                AircraftPerformanceProcessor.Performance pointPerformance = points[i].Performance;

                // Data points are indexed by knot, matching the knot count of the rebuilt spline
                // one to one.
                horizontalSpeedSplineData.Add(new DataPoint<float>(i, pointPerformance.horizontalSpeed));
                verticalSpeedSplineData.Add(new DataPoint<float>(i, pointPerformance.verticalSpeed));
                maxPitchSplineData.Add(new DataPoint<float>(i, pointPerformance.maxPitch));
                maxBankSplineData.Add(new DataPoint<float>(i, pointPerformance.maxBank));

                float altitudeFeet = (float)TransformUtilities.MetersToFeet(points[i].Altitude / 0.1f);
                float trueAirspeedMetersPerSec = IasToTasMetersPerSecond(pointPerformance.horizontalSpeed, altitudeFeet);
                trueAirspeedSplineData.Add(new DataPoint<float>(i, trueAirspeedMetersPerSec));
            }

            for (int i = 0; i < points.Count; i++)
            {
                if (points[i].IsTouchdownPoint)
                {
                    touchDownIndex = i;
                    break;
                }
            }
        }

        SplineData<float> extraPitchSplineData;
        using (InjectionTelemetry.MarkerSplineLandingPitch.Auto())
        {
            // With no touchdown point the index is -1; the pitch samples are still added relative
            // to that converted distance.
            extraPitchSplineData = GenerateLandingPitch(spline, touchDownIndex, commonData.LandingProfile);
        }

        SplineData<float> travelTimeSplineData;
        using (InjectionTelemetry.MarkerSplineTravelTime.Auto())
        {
            travelTimeSplineData = GenerateTravelTime(spline, trueAirspeedSplineData, points);
        }

        spline.SetFloatData("horizontalSpeed", horizontalSpeedSplineData);
        spline.SetFloatData("verticalSpeed", verticalSpeedSplineData);
        spline.SetFloatData("maxPitch", maxPitchSplineData);
        spline.SetFloatData("maxBank", maxBankSplineData);
        spline.SetFloatData("extraPitch", extraPitchSplineData);
        spline.SetFloatData("travelTime", travelTimeSplineData);
    }

    /// <summary>
    /// Creates a new spline with given control points
    /// </summary>
    /// <param name="container"> Spline to generate path to, </param>
    /// <param name="points"> Generated flight points, </param>
    /// <returns> <see cref="Spline"/> with the given control points </returns>
    // Uses the no-notify fast path when Spline.SetDirtyNoNotify is available, otherwise the
    // regular notifying calls.
    private static Spline CreateSpline(SplineContainer container, List<FlightPoint> points)
    {
        if (s_setDirtyNoNotify == null)
        {
            if (!s_warnedNoFastCreatePath)
            {
                s_warnedNoFastCreatePath = true;
                UnityEngine.Debug.LogWarning("[FlightSpline] Spline.SetDirtyNoNotify not found (splines package changed?) - CreateSpline fast path disabled, using legacy notify path.");
            }
            return CreateSplineLegacy(container, points);
        }
        return CreateSplineFast(container, points);
    }

    private static Spline CreateSplineFast(SplineContainer container, List<FlightPoint> points)
    {
        Spline spline = container[0];
        spline.Clear();

        BezierKnot[] knots = new BezierKnot[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            knots[i] = new BezierKnot(points[i].Position + Vector3.up * points[i].Altitude);
        }

        spline.Knots = knots;

        for (int i = 0; i < points.Count; i++)
        {
            // Setting every knot to AutoSmooth first gives neighbours valid positions before
            // per-knot modes and tangents are applied below.
            spline.SetTangentModeNoNotify(i, TangentMode.AutoSmooth, BezierTangent.Out);
        }

        for (int i = 0; i < points.Count; i++)
        {
            FlightPoint point = points[i];

            if (point.TangentMode == TangentMode.AutoSmooth)
            {
                spline.SetAutoSmoothTensionNoNotify(i, point.Tension);
            }
            else if (spline.GetTangentMode(i) != point.TangentMode)
            {
                spline.SetTangentModeNoNotify(i, point.TangentMode, BezierTangent.In);
            }

            if (point.TangentMode == TangentMode.Continuous)
            {
                // The end knots use their own position as the missing neighbour and are forced to
                // align toward the neighbour they have.
                float3 prev = i == 0 ? spline[i].Position : spline[i - 1].Position;
                float3 next = i == points.Count - 1 ? spline[i].Position : spline[i + 1].Position;
                var align = i == 0 ? TangentAlignment.Out :
                    i == points.Count - 1 ? TangentAlignment.In :
                    points[i].TangentAlignment;

                if (point.TangentAlignment == TangentAlignment.Custom)
                {
                    spline.SetKnotNoNotify(i, SetCustomTangent(spline[i], prev, next, point.CustomTangent), BezierTangent.Out);
                }
                else
                {
                    spline.SetKnotNoNotify(i, StraightenKnot(spline[i], prev, next, alignIn: align == TangentAlignment.In), BezierTangent.Out);
                }
            }
        }

        // Publishes all no-notify edits in one change instead of one per knot.
        s_setDirtyNoNotify.Invoke(spline, null);
        return spline;
    }

    private static Spline CreateSplineLegacy(SplineContainer container, List<FlightPoint> points)
    {
        Spline spline = container[0];
        spline.Clear();

        BezierKnot[] knots = new BezierKnot[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            knots[i] = new BezierKnot(points[i].Position + Vector3.up * points[i].Altitude);
        }

        spline.Knots = knots;

        spline.SetTangentMode(TangentMode.AutoSmooth);

        for (int i = 0; i < points.Count; i++)
        {
            FlightPoint point = points[i];

            if (point.TangentMode == TangentMode.AutoSmooth)
            {
                spline.SetAutoSmoothTension(i, point.Tension);
            }
            else
            {
                spline.SetTangentMode(i, point.TangentMode, BezierTangent.In);
            }

            if (point.TangentMode == TangentMode.Continuous)
            {
                float3 prev = i == 0 ? spline[i].Position : spline[i - 1].Position;
                float3 next = i == points.Count - 1 ? spline[i].Position : spline[i + 1].Position;
                var align = i == 0 ? TangentAlignment.Out :
                    i == points.Count - 1 ? TangentAlignment.In :
                    points[i].TangentAlignment;

                if (point.TangentAlignment == TangentAlignment.Custom)
                {
                    spline.SetKnot(i, SetCustomTangent(spline[i], prev, next, point.CustomTangent), BezierTangent.Out);
                }
                else
                {
                    spline.SetKnot(i, StraightenKnot(spline[i], prev, next, alignIn: align == TangentAlignment.In), BezierTangent.Out);
                }
            }
        }

        return spline;
    }

    /// <summary>
    /// Populates the landing pitch spline data
    /// - Uses the touchDownIndex to calculate the touch down distance on the spline, adds it to sampled points
    /// </summary>
    /// <param name="spline"> Spline to add data to </param>
    /// <param name="touchDownIndex"> Index of touch down point on spline </param> 
    /// <param name="landingProfile"> LandingProfile for landing pitch calculations </param>
    /// <returns> Landing spline pitch data </returns>
    private static SplineData<float> GenerateLandingPitch(Spline spline, int touchDownIndex, TrafficLandingProfile landingProfile)
    {
        SplineData<float> extraPitchSplineData = new SplineData<float>();
        extraPitchSplineData.PathIndexUnit = PathIndexUnit.Normalized;

        float touchDownDistance = UnityEngine.Splines.SplineUtility.ConvertIndexUnit(
            spline, touchDownIndex, PathIndexUnit.Knot, PathIndexUnit.Distance);
        float splineLengthWorldUnits = spline.GetLength();

        foreach (var sample in landingProfile.SampleUniform(50))
        {
            // Samples are offset from the touchdown point
            extraPitchSplineData.Add((touchDownDistance + sample.Item1) / splineLengthWorldUnits, sample.Item2);
        }

        return extraPitchSplineData;
    }

    /// <summary>
    /// Generates a point to point path from the runway start heading the end position to the first waypoint
    /// </summary>
    /// <param name="flightPlan"> FlightPlan used for deriving points, </param>
    /// <param name="commonData"> Common simulation data, </param>
    /// <param name="flags"> Used to save final position, </param>
    /// <param name="performance"> AircraftPerformanceProcessor to calculate performance data on points, </param>
    /// <param name="aircraftAltitudeUnity"> Aircraft's current altitude for calculating climb points </param> 
    /// <param name="extendedTakeoff"> Whether to take off from extended threshold position </param>
    /// <returns> A collection of FlightPoints representing a takeoff path </returns>
    private static List<FlightPoint> GenerateTakeoffPoints(FlightPlan flightPlan, CommonData commonData,
        AircraftStateFlags flags, AircraftPerformanceProcessor performance, float aircraftAltitudeUnity,
        bool extendedTakeoff)
    {
        var flightPoints = new List<FlightPoint>();

        if (!commonData.AirportData.AirportsByIcao.TryGetValue(flightPlan.planDepartureIcao, out Airport departureAirport))
        {
            return flightPoints;
        }

        if (!departureAirport.runwaysById.TryGetValue(flightPlan.planDepartRunway, out RunwayDetails runwayDetails))
        {
            return flightPoints;
        }

        Vector3 startPosition = runwayDetails.ReturnStartPos(commonData.PlayerData, extendedTakeoff);
        Vector3 endPosition = runwayDetails.ReturnEndPos(commonData.PlayerData);
        Vector3 runwayDirection = (endPosition - startPosition).normalized;

        float runwaySlope = runwayDetails.slope;
        // Rotation happens at 80% of the runway length or the takeoff distance, whichever is
        // shorter.
        float finalSegmentLength = Mathf.Min((float)TransformUtilities.FeetToMeters(
            extendedTakeoff ? runwayDetails.lengthFeetExtended : runwayDetails.lengthFeet) * 0.8f * 0.1f,
            performance.takeoffDistanceUnityUnits);

        // Rotation point along the runway
        Vector3 cornerLocation = startPosition + runwayDirection * finalSegmentLength;
        flags.takeoffWorldPos = new WorldPosition(cornerLocation, commonData.PlayerData);
        float cornerAltitude = aircraftAltitudeUnity + runwaySlope * finalSegmentLength;
        double currentAltFeet = TransformUtilities.MetersToFeet(aircraftAltitudeUnity / 0.1f);

        // First point
        flightPoints.Add(new FlightPoint
        {
            Position = startPosition,
            Altitude = aircraftAltitudeUnity,
            Performance = performance.GetStart(),
            TangentMode = TangentMode.Linear,
            TangentAlignment = TangentAlignment.Out,
            IsFixed = true,
            Tension = 1.0f
        });

        // Point just before rotation, aligned with the runway
        AircraftPerformanceProcessor.Performance takeoffPerformance = performance.GetTakeoff();
        flightPoints.Add(new FlightPoint
        {
            Position = cornerLocation - runwayDirection * 0.5f,
            Altitude = cornerAltitude,
            Performance = takeoffPerformance,
            TangentMode = TangentMode.Continuous,
            TangentAlignment = TangentAlignment.Custom,
            CustomTangent = runwayDirection,
            IsFixed = true,
            Tension = 1.0f
        });

        // Rotation point
        flightPoints.Add(new FlightPoint
        {
            Position = cornerLocation,
            Altitude = cornerAltitude,
            Performance = takeoffPerformance,
            TangentMode = TangentMode.AutoSmooth,
            TangentAlignment = TangentAlignment.In,
            IsFixed = true,
            Tension = 1.0f
        });

        // Add a few secondary points after the runway, so it doesn't do a sharp turn right after takeoff
        Vector3 secondaryFinalPosition = endPosition + runwayDirection * (TransformUtilities.NauticalMilesToMeters(takeoffExtraPointDist1) * 0.1f);
        Vector3 tertiaryFinalPosition = endPosition + runwayDirection * (TransformUtilities.NauticalMilesToMeters(takeoffExtraPointDist2) * 0.1f);

        float extraPointAltFeet = takeoffExtraPointAlt;
        float cornerAltitudeDelta = (float)TransformUtilities.FeetToMeters(extraPointAltFeet) * 0.1f;
        AircraftPerformanceProcessor.Performance revisedPerformance = performance.GetPerformance(AircraftPerformanceProcessor.State.Climb, (float)TransformUtilities.FeetToMeters(currentAltFeet + extraPointAltFeet));
        // Wings level during the initial climb.
        revisedPerformance.maxBank = 0f;

        flightPoints.Add(new FlightPoint
        {
            Position = secondaryFinalPosition,
            Altitude = cornerAltitude + cornerAltitudeDelta,
            Performance = revisedPerformance,
            IsFixed = true,
            TangentMode = TangentMode.AutoSmooth,
            TangentAlignment = TangentAlignment.In,
            Tension = 1.0f
        });
        flightPoints.Add(new FlightPoint
        {
            Position = tertiaryFinalPosition,
            Altitude = cornerAltitude + cornerAltitudeDelta,
            Performance = revisedPerformance,
            IsFixed = true,
            TangentMode = TangentMode.AutoSmooth,
            TangentAlignment = TangentAlignment.Out,
            Tension = 1.0f
        });

        return flightPoints;
    }

    /// <summary>
    /// Generates a point to point path from the last waypoint to the runway end position
    /// </summary>
    /// <param name="flightPlan"> FlightPlan used for deriving points, </param>
    /// <param name="commonData"> Common simulation data, </param>
    /// <param name="performance"> AircraftPerformanceProcessor to calculate performance data on points, </param>
    /// <param name="aircraftCGOffset"> Aircraft's CG Height, for altitude </param>
    /// <returns> A collection of FlightPoints representing a landing path </returns>
    private static List<FlightPoint> GenerateLandingPoints(FlightPlan flightPlan, CommonData commonData, AircraftPerformanceProcessor performance, float aircraftCGOffset)
    {
        if (string.IsNullOrEmpty(flightPlan.planDestRunway) || string.IsNullOrEmpty(flightPlan.planDestinationIcao))
        {
            return new List<FlightPoint>();
        }

        var flightPoints = new List<FlightPoint>();
        if (!commonData.AirportData.AirportsByIcao.TryGetValue(flightPlan.planDestinationIcao, out var arrivalAirport))
        {
            return flightPoints;
        }

        if (!arrivalAirport.runwaysById.TryGetValue(flightPlan.planDestRunway, out RunwayDetails destinationRunway))
        {
            return flightPoints;
        }

        Vector3 startPosition = destinationRunway.ReturnLandPos(commonData.PlayerData);
        Vector3 runwayDirection = destinationRunway.ReturnRunwayDir(commonData.PlayerData);
        // Feet to metres (0.3048) then to Unity units (0.1), the same scale used for every
        // altitude and distance in this file.
        float runwayLengthUnityUnits = destinationRunway.lengthFeet * 0.3048f * 0.1f;

        // Touchdown 1000 ft past the landing position
        Vector3 touchdownPosition = startPosition
                                     + (float)TransformUtilities.FeetToMeters(1000.0) * 0.1f * runwayDirection;
        Vector3 rolloutEndPosition = touchdownPosition + runwayLengthUnityUnits * shortenLandingRatio * runwayDirection;

        float rolloutLength = Vector3.Distance(touchdownPosition, rolloutEndPosition);
        AircraftPerformanceProcessor.Performance landingPerformance = performance.GetLanding();
        float landingSpeed = landingPerformance.horizontalSpeed * 0.1f;
        float touchdownSpeedTarget = 2.0577776f; // 40 kt in Unity units
        float brakingForceUnityUnits = performance.brakingForceUnityUnits;
        float basePreTouchdownDistance = 0f;

        if (landingSpeed > touchdownSpeedTarget && brakingForceUnityUnits > 0f)
        {
            basePreTouchdownDistance = (landingSpeed * landingSpeed - touchdownSpeedTarget * touchdownSpeedTarget)
                                       / (2f * brakingForceUnityUnits);
        }

        Vector3 landingCornerPosition = touchdownPosition + basePreTouchdownDistance * runwayDirection;
        // If the runway roll-out is shorter than the braking distance, the second point is clamped
        // to the roll-out end so it stays on the runway.
        Vector3 touchdownFlightPointPosition = rolloutLength < basePreTouchdownDistance ? rolloutEndPosition : landingCornerPosition;

        float destinationAltitude = (float)TransformUtilities.FeetToMeters(arrivalAirport.elevationFeet) * 0.1f;

        // The touchdown point keeps its altitude in LimitAltitudes and marks where
        // GenerateLandingPitch anchors the landing pitch profile.
        FlightPoint flatteningFinalSplineControlPoint = new FlightPoint
        {
            Performance = landingPerformance,
            Altitude = destinationAltitude + aircraftCGOffset,
            Position = touchdownPosition,
            TangentMode = TangentMode.Linear,
            TangentAlignment = TangentAlignment.Out,
            IsFixed = true,
            IsTouchdownPoint = true
        };
        // Wings level at touchdown.
        flatteningFinalSplineControlPoint.Performance.maxBank = 0f;

        flightPoints.Add(flatteningFinalSplineControlPoint);
        flightPoints.Add(new FlightPoint
        {
            Altitude = destinationAltitude + aircraftCGOffset,
            Position = touchdownFlightPointPosition,
            Tension = 0f,
            Performance = landingPerformance,
            TangentMode = TangentMode.Linear,
            TangentAlignment = TangentAlignment.None,
            IsFixed = true
        });

        return flightPoints;
    }

    /// <summary>
    /// Generates a path points from the flight plan
    /// </summary>
    /// <param name="flightPlan"> Flight plan to generate points from </param>
    /// <param name="performance"> AircraftPerformanceProcessor to calculate performance data on points, </param>
    /// <param name="commonData"> Common simulation/airport data </param>
    /// <returns></returns>
    private static List<FlightPoint> GenerateFromPath(FlightPlan flightPlan, AircraftPerformanceProcessor performance, CommonData commonData, bool extendedThreshold)
    {
        WaypointPath completePath = flightPlan.ReturnCompletePath(false, false, false, false);
        // int.Parse here, unlike float.Parse elsewhere, throws if the cruise level has a decimal
        // part.
        float cruiseAlt = (float)TransformUtilities.FeetToMeters(int.Parse(flightPlan.planCruiseLevelFeet));
        return ProcessWaypoints(completePath.Waypoints, cruiseAlt, performance, flightPlan, commonData, extendedThreshold);
    }

    /// <summary>
    /// Generate a path from a given flight plan's go around
    /// </summary>
    /// <param name="flightPlan"> Flight plan, </param>
    /// <param name="performance"> Aircraft performance, </param>
    /// <param name="commonData"> Common data, </param>
    /// <returns> Returns generated path for go around part, without takeoff or landing phase </returns>
    private static List<FlightPoint> GenerateFromGoAround(FlightPlan flightPlan, AircraftPerformanceProcessor performance, CommonData commonData, bool extendedThreshold)
    {
        WaypointPath goAroundPath = flightPlan.goAround;
        float cruiseAlt = (float)TransformUtilities.FeetToMeters(int.Parse(flightPlan.planCruiseLevelFeet));
        return ProcessWaypoints(goAroundPath.Waypoints, cruiseAlt, performance, flightPlan, commonData, extendedThreshold);
    }

    /// <summary>
    /// Processes the waypoints from a flight plan into flight points
    /// </summary>
    /// <param name="waypoints"> Waypoints to process, </param>
    /// <param name="performance"> Aircraft performance, </param>
    /// <param name="flightPlan"> Flight plan, </param>
    /// <param name="commonData"> Common data,  </param>
    /// <param name="dropLastWaypoint"> Skip last waypoint from path (usually ending runway) </param>
    private static List<FlightPoint> ProcessWaypoints(
        IReadOnlyList<Waypoint> waypoints, float cruiseAlt, AircraftPerformanceProcessor performance,
        FlightPlan flightPlan, CommonData commonData,
        bool extendedThreshold, bool dropLastWaypoint = true)
    {
        var flightPoints = new List<FlightPoint>(waypoints.Count);
        float currentMaxSpeed = 0f;

        if (!commonData.AirportData.AirportsByIcao.TryGetValue(flightPlan.planDestinationIcao, out Airport arrivalAirport))
        {
            return flightPoints;
        }

        if (!arrivalAirport.runwaysById.TryGetValue(flightPlan.planDestRunway, out RunwayDetails destinationRunway))
        {
            return flightPoints;
        }

        WorldCoordinate runwayCoord = destinationRunway.ReturnStartCoord(extendedThreshold);
        Vector3 runwayDirection = destinationRunway.ReturnRunwayDir(commonData.PlayerData);
        runwayDirection = runwayDirection.normalized;

        AircraftPerformanceProcessor.State state = AircraftPerformanceProcessor.State.Climb;
        if (waypoints.Count > 0)
        {
            Waypoint first = waypoints[0];
            // Paths that start inside an arrival flow, or on a route point at or above cruise,
            // start in cruise instead of climb.
            if (first.isStar || first.isApproach || first.isFinal || first.isPastIfOrIaf || first.isApproachVector)
            {
                state = AircraftPerformanceProcessor.State.Cruise;
            }
            else if (first.isRoute && (float)TransformUtilities.FeetToMeters(first.plannedAlt) >= cruiseAlt)
            {
                state = AircraftPerformanceProcessor.State.Cruise;
            }
        }

        // By default the last waypoint, usually the destination runway, is skipped because the
        // landing points replace it.
        int finalIndex = dropLastWaypoint ? waypoints.Count - 1 : waypoints.Count;

        for (int i = 0; i < finalIndex; i++)
        {
            Waypoint wpt = waypoints[i];
            if (wpt.excludeFromAITrafficSpline)
            {
                continue;
            }

            // Despite its name this holds metres.
            float altitudeFeet = (float)TransformUtilities.FeetToMeters(wpt.plannedAlt);

            if (state == AircraftPerformanceProcessor.State.Climb && wpt.isGoAround && wpt.isApproach)
            {
                state = AircraftPerformanceProcessor.State.Approach;
            }

            // Don't change state if on go around
            if (wpt.isGoAround == false)
            {
                if (state == AircraftPerformanceProcessor.State.Climb && altitudeFeet >= cruiseAlt)
                {
                    state = AircraftPerformanceProcessor.State.Cruise;
                }
                else if (state == AircraftPerformanceProcessor.State.Cruise && altitudeFeet < cruiseAlt)
                {
                    state = AircraftPerformanceProcessor.State.Descend;
                }
                else if (state == AircraftPerformanceProcessor.State.Descend &&
                         TransformUtilities.WorldCoordDistanceMilesFloat(wpt.worldPos.worldCoord, runwayCoord) < tangentDefaultLength)
                {
                    state = AircraftPerformanceProcessor.State.Approach;
                }
            }

            AircraftPerformanceProcessor.Performance performanceData = performance.GetPerformance(state, altitudeFeet);
            if (wpt.isFinal)
            {
                performanceData.maxBank = 0f;
            }

            if (wpt.speedRestriction > 0)
            {
                // Speed restrictions are in knots; 0.5144444 converts to metres per second. In
                // descent and approach the last restriction keeps capping the following waypoints.
                performanceData.horizontalSpeed = performanceData.horizontalSpeed > wpt.speedRestriction * 0.5144444f
                    ? wpt.speedRestriction * 0.5144444f
                    : performanceData.horizontalSpeed;

                if (state == AircraftPerformanceProcessor.State.Descend ||
                    state == AircraftPerformanceProcessor.State.Approach)
                {
                    currentMaxSpeed = wpt.speedRestriction;
                }
            }

            if (state == AircraftPerformanceProcessor.State.Descend ||
                state == AircraftPerformanceProcessor.State.Approach)
            {
                if (currentMaxSpeed > 0f)
                {
                    performanceData.horizontalSpeed = performanceData.horizontalSpeed > currentMaxSpeed * 0.5144444f
                        ? currentMaxSpeed * 0.5144444f
                        : performanceData.horizontalSpeed;
                }
            }

            Vector3 position = wpt.worldPos.Position;
            // Turn anticipation for non-route flight plan waypoints: move the vertex back along the
            // inbound leg by a speed-based distance, at most to 75% of the leg.
            if (i > 0 && !wpt.isFinal && !wpt.isRoute
                && wpt.isInFlightPlan && !wpt.isGoAround)
            {
                Waypoint previousWaypoint = waypoints[i - 1];
                // Anticipation distance is 30 s of flight at the point speed, in Unity units; for
                // example 100 m/s gives 300 units, limited to 75% of the inbound leg.
                float turnTranslationMeters = performanceData.horizontalSpeed * 30f * 0.1f;
                if (Vector3.Distance(wpt.worldPos.Position, previousWaypoint.worldPos.Position) * 0.75 < turnTranslationMeters)
                {
                    position = Vector3.Lerp(previousWaypoint.worldPos.Position, wpt.worldPos.Position, 0.75f);
                }
                else
                {
                    position = TransformUtilities.LerpPositionByDistance(
                        wpt.worldPos.Position,
                        previousWaypoint.worldPos.Position,
                        turnTranslationMeters);
                }
            }
            // Geometric turn anticipation for route vertices: slide the vertex back along the inbound leg
            // by the tangent distance of a turn at maximum bank, at most 75% of the inbound leg.
            else if (i > 0 && i < waypoints.Count - 1 && wpt.isRoute && !wpt.isDepartureVector
                     && !wpt.isFinal
                     && wpt.isInFlightPlan && !wpt.isGoAround)
            {
                Waypoint previousWaypoint = waypoints[i - 1];
                Waypoint nextWaypoint = waypoints[i + 1];
                Vector3 inbound = wpt.worldPos.Position - previousWaypoint.worldPos.Position;
                Vector3 outbound = nextWaypoint.worldPos.Position - wpt.worldPos.Position;
                float inboundLength = inbound.magnitude;
                float outboundLength = outbound.magnitude;
                if (inboundLength > 0.0001f && outboundLength > 0.0001f
                    && performanceData.maxBank > 0.01f
                    && performanceData.horizontalSpeed > 1f)
                {
                    float turnAngle = Mathf.Acos(Mathf.Clamp(Vector3.Dot(inbound / inboundLength, outbound / outboundLength), -1f, 1f));
                    if (turnAngle > routeTurnMinAngleRad)
                    {
                        // Turn radius r = v^2 / (g*tan(bank)), in Unity units
                        float radiusMeters = performanceData.horizontalSpeed * performanceData.horizontalSpeed
                                             / (9.81f * Mathf.Tan(performanceData.maxBank * Mathf.Deg2Rad))
                                             * 0.1f;
                        // The vertex moves back by r * tan(turn/2), the tangent length of the turn
                        // circle; for example r = 100 and a 90° turn gives 100 units.
                        float turnDistance = radiusMeters * Mathf.Tan(turnAngle * 0.5f);
                        turnDistance = Mathf.Min(turnDistance, inboundLength * 0.75f);
                        position = wpt.worldPos.Position - (inbound / inboundLength) * turnDistance;
                    }
                }
            }

            // Only final fixes aligned with the runway use the runway-direction tangent.
            bool useRunwayTangent = wpt.isFinal;
            if (wpt.isFinal && i < waypoints.Count - 2)
            {
                Vector3 nextFix = waypoints[i + 1].worldPos.Position - wpt.worldPos.Position;
                // The runway tangent is used only when the leg to the next fix is parallel to the
                // runway in either direction, within 0.001 of the dot product.
                useRunwayTangent = Mathf.Abs(Mathf.Abs(Vector3.Dot(runwayDirection.normalized, nextFix.normalized)) - 1f) < 0.001f;
            }

            flightPoints.Add(new FlightPoint
            {
                Altitude = altitudeFeet * 0.1f,
                Position = position,
                Performance = performanceData,
                IsFixed = !wpt.isInFlightPlan,
                IsRoute = wpt.isRoute && !wpt.isDepartureVector,
                Tension = 0.5f,
                TangentMode = useRunwayTangent ? TangentMode.Continuous : TangentMode.AutoSmooth,
                TangentAlignment = useRunwayTangent ? TangentAlignment.Custom : TangentAlignment.Out,
                CustomTangent = useRunwayTangent ? runwayDirection : Vector3.zero
            });
        }

        return flightPoints;
    }

    /// <summary>
    /// Converts indicated airspeed to true airspeed using the standard atmosphere density ratio
    /// </summary>
    /// <param name="iasMetersPerSecond"> Indicated airspeed </param>
    /// <param name="altitudeFeet"> Altitude in feet </param>
    /// <returns> True airspeed </returns>
    private static float IasToTasMetersPerSecond(float iasMetersPerSecond, float altitudeFeet)
    {
        altitudeFeet = Mathf.Max(altitudeFeet, 0f);

        float sigma;
        if (altitudeFeet <= 36089f)
        {
            // Standard-atmosphere density ratio up to the tropopause at 36089 ft; above it density
            // decays exponentially with a 20806 ft scale height.
            sigma = Mathf.Pow(1f - 6.875e-06f * altitudeFeet, 4.2559f);
        }
        else
        {
            float sigmaTrop = Mathf.Pow(0.7519f, 4.2559f);
            float deltaAltitudeFeet = (altitudeFeet - 36089f) / 20806f;
            sigma = sigmaTrop * Mathf.Exp(-deltaAltitudeFeet);
        }

        // TAS = IAS / sqrt(density ratio); for example at 36089 ft the ratio is about 0.30, so 130
        // m/s IAS gives about 237 m/s TAS.
        return iasMetersPerSecond / Mathf.Sqrt(sigma);
    }

    private static float CruiseTasMetersPerSecond(AircraftPerformanceProcessor performance, float cruiseAltMeters)
    {
        var cruisePerformance = performance.GetPerformance(AircraftPerformanceProcessor.State.Cruise, cruiseAltMeters);
        if (cruisePerformance.horizontalSpeed <= 1f)
        {
            // 240 m/s is used when the performance data gives no usable cruise speed, so callers
            // never divide by zero.
            return 240f;
        }

        float cruiseTas = IasToTasMetersPerSecond(cruisePerformance.horizontalSpeed, (float)TransformUtilities.MetersToFeet(cruiseAltMeters));
        return cruiseTas > 1f ? cruiseTas : cruisePerformance.horizontalSpeed;
    }

    /// <summary>
    /// Creates horizontal speed integral data (projects from distance to time)
    /// </summary>
    /// <param name="spline"> Spline to project on </param>
    /// <param name="speed"> True airspeed data points </param>
    /// <param name="points"> Flight points </param>
    /// <param name="fineDelta"> Integration time step (turns/descent) </param>
    /// <param name="coarseDelta"> Coarse integration time step (route cruise) </param>
    /// <returns> SplineData of time vs distance integral </returns>
    private static SplineData<float> GenerateTravelTime(Spline spline, SplineData<float> speed, List<FlightPoint> points, float fineDelta = 1f, float coarseDelta = 30f)
    {
        SplineData<float> travelTimeSplineData = new SplineData<float>();
        travelTimeSplineData.PathIndexUnit = PathIndexUnit.Distance;
        
        float splineLength = spline.GetLength();
        var lerpFloat = new Interpolators.LerpFloat();

        // A zero, NaN or infinite length gets a single (0, 0) sample so callers always find at
        // least one data point.
        if (splineLength <= 0 || float.IsNaN(splineLength) || float.IsInfinity(splineLength))
        {
            travelTimeSplineData.Add(0f, 0f);
            return travelTimeSplineData;
        }

        int pointCount = points.Count;
        int pointIndex = 0;
        float nextPointDistance = pointCount >= 2 ? Vector3.Distance(points[0].Position, points[1].Position) : float.MaxValue;
        float elapsedTime = 0f;
        // Distance integration walks the spline in fixed time steps; each step adds speed*step
        // (scaled by 0.1 into Unity units) and records (distance, time), so the data maps distance
        // along the spline to elapsed seconds.
        float distanceConsumed = 0f;
        int safetyCounter = 0;
        bool hitStallFloor = false;
        MonotoneSplineCursor travelTimeCursor = new MonotoneSplineCursor(spline);

        while (distanceConsumed < splineLength)
        {
            // Update points
            while (pointIndex < pointCount - 2 && distanceConsumed > nextPointDistance)
            {
                pointIndex++;
                nextPointDistance += Vector3.Distance(points[pointIndex].Position, points[pointIndex + 1].Position);
            }

            // Legs between two route points are cruise legs and use the coarse step; for example
            // at 240 m/s and a 30 s step one sample covers 720 Unity units, while turns and
            // descent use 1 s steps.
            bool isTransitionPoint = pointIndex < pointCount - 1 && points[pointIndex].IsRoute && points[pointIndex + 1].IsRoute;
            float stepDelta = isTransitionPoint ? coarseDelta : fineDelta;

            float t = travelTimeCursor.DistanceToKnotUnit(distanceConsumed);
            // Floor for NaN/zero/negative speed samples so the loop always progresses
            float speedValue = speed.Evaluate(spline, t, lerpFloat) * 0.1f * stepDelta;
            // The negated comparison also catches NaN, which fails every comparison, so the loop
            // always moves forward at least 0.1 * step per iteration.
            if (!(speedValue > 0f))
            {
                speedValue = 0.1f * stepDelta;
                hitStallFloor = true;
            }
            distanceConsumed += speedValue;
            elapsedTime += stepDelta;

            travelTimeSplineData.Add(distanceConsumed, elapsedTime);

            safetyCounter++;
            // Hard cap on samples so a very long spline or tiny speeds cannot block the frame
            // indefinitely; the data then ends short of the spline length.
            if (safetyCounter >= 500000)
            {
                EventLogger.Log(($"[FlightSpline] GenerateTravelTime hit the {500000}-sample cap (len={splineLength:F0}, pts={pointCount}) - aborting integration to avoid a main-thread hang."), true);
                break;
            }
        }

        if (hitStallFloor)
        {
            EventLogger.Log(($"[FlightSpline] GenerateTravelTime progress floor engaged (zero/NaN speed sample) - the old loop would have stalled here. len={splineLength:F0}, pts={pointCount}, samples={safetyCounter}."), false);
        }

        return travelTimeSplineData;
    }

    /// <summary>
    /// Limits the altitude of flight points based on their performance data
    /// </summary>
    /// <param name="flightPoints"> Flight points </param>
    /// <remarks> This mutates the flight points! </remarks>
    private static void LimitAltitudes(List<FlightPoint> flightPoints)
    {
        for (int i = 0; i < flightPoints.Count - 1; i++)
        {
            FlightPoint firstPoint = flightPoints[i];
            FlightPoint secondPoint = flightPoints[i + 1];
            float distanceBetween = Vector3.Distance(firstPoint.Position, secondPoint.Position);

            // Don't mutate touchdown point
            if (secondPoint.IsTouchdownPoint == false)
            {
                // Each point's altitude is limited by what the previous point's performance allows
                // over the distance between them, so limits carry forward along the list.
                secondPoint.Altitude = firstPoint.Performance.GetAltitude(firstPoint.Altitude, secondPoint.Altitude, distanceBetween);
                flightPoints[i + 1] = secondPoint;
            }
        }
    }

    /// <summary>
    /// Prunes duplicate flight points and points on near-straight segments.
    /// </summary>
    /// <param name="flightPoints"> Flight points </param>
    /// <remarks> This mutates the flight points! </remarks>
    private static void PrunePoints(List<FlightPoint> flightPoints)
    {
        HashSet<FlightPoint> duplicatePoints = new();

        // Remove duplicate points
        for (int i = 1; i < flightPoints.Count - 1; i++)
        {
            FlightPoint current = flightPoints[i];
            FlightPoint prev = flightPoints[i - 1];

            // If another point is at the same pos, remove this point
            if (current.Position == prev.Position)
            {
                // The HashSet compares whole struct values, so any other point with identical
                // fields is removed too.
                duplicatePoints.Add(prev);
            }
        }

        for (int i = flightPoints.Count - 1; i >= 0; i--)
        {
            if (duplicatePoints.Contains(flightPoints[i]))
            {
                flightPoints.RemoveAt(i);
            }
        }

        duplicatePoints.Clear();

        // Prune angles between waypoint
        for (int i = 1; i < flightPoints.Count - 1; i++)
        {
            FlightPoint point = flightPoints[i];
            Vector3 nextDir = (flightPoints[i + 1].Position - point.Position).normalized;
            Vector3 prevDir = (flightPoints[i].Position - flightPoints[i - 1].Position).normalized;

            // Nearly straight points (under 20°) are dropped and both neighbours become fixed, so
            // the next point cannot also be removed and long straights keep their anchor points.
            if (!point.IsFixed && Vector3.Angle(prevDir, nextDir) < maximumPruneAngle)
            {
                duplicatePoints.Add(point);

                FlightPoint afterPoint = flightPoints[i + 1];
                FlightPoint beforePoint = flightPoints[i - 1];

                afterPoint.IsFixed = true;
                beforePoint.IsFixed = true;

                flightPoints[i + 1] = afterPoint;
                flightPoints[i - 1] = beforePoint;
            }
        }

        for (int i = flightPoints.Count - 1; i >= 0; i--)
        {
            if (duplicatePoints.Contains(flightPoints[i]))
            {
                flightPoints.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Forces horizontal alignment on the path before cruise and after touching down from cruise
    /// </summary>
    /// <param name="flightPoints"> Flight points </param>
    /// <param name="cruiseAlt"> Cruise altitude, in Unity units </param>
    /// <remarks> Mutates flight points </remarks>
    private static void StraightenCruise(List<FlightPoint> flightPoints, float cruiseAlt)
    {
        int iStart = -1;
        int iEnd = -1;

        // Forward direction
        for (int i = 0; i < flightPoints.Count; i++)
        {
            // The first and last points at or above cruise altitude get tangents along their legs,
            // so the cruise segment stays level instead of bulging in smoothing.
            if (flightPoints[i].Altitude >= cruiseAlt)
            {
                if (iStart < 0)
                {
                    iStart = i;
                }

                iEnd = i;
            }
        }

        // Point at cruise start
        if (iStart >= 0)
        {
            FlightPoint startPt = flightPoints[iStart];
            startPt.TangentMode = TangentMode.Continuous;
            startPt.TangentAlignment = TangentAlignment.Out;
            flightPoints[iStart] = startPt;
        }

        // Point at cruise end
        if (iEnd >= 0)
        {
            FlightPoint endPt = flightPoints[iEnd];
            endPt.TangentMode = TangentMode.Continuous;
            endPt.TangentAlignment = TangentAlignment.In;
            flightPoints[iEnd] = endPt;
        }
    }

    /// <summary>
    /// Creates a BezierKnot with custom tangent based on given alignment positions
    /// </summary>
    /// <param name="knot"> BezierKnot to straighten </param>
    /// <param name="inPos"> In position </param>
    /// <param name="outPos"> Out position </param>
    /// <returns> Straightened <see cref="BezierKnot"/> </returns>
    private static BezierKnot SetCustomTangent(BezierKnot knot, float3 inPos, float3 outPos, Vector3 customTangent, float tension = 0.5f)
    {
        knot.Rotation = quaternion.LookRotation(
            customTangent.normalized,
            math.up()
        );

        // Tangent lengths are half the neighbour distance, capped at 150 units, along the knot's
        // local forward that the rotation points at the custom tangent.
        knot.TangentOut = math.forward() * math.min(
            math.distance(knot.Position, outPos) * tension,
            tangentMaxLength
        );

        knot.TangentIn = -math.forward() * math.min(
            math.distance(knot.Position, inPos) * tension,
            tangentMaxLength
        );

        return knot;
    }

    /// <summary>
    /// Creates a BezierKnot with tangents facing straight towards the next/previous BezierKnot
    /// </summary>
    /// <param name="knot"> BezierKnot to straighten </param>
    /// <param name="inPos"> In position </param>
    /// <param name="outPos"> Out position </param>
    /// <param name="alignIn"> Whether to align to the previous position </param>
    /// <returns> Straightened <see cref="BezierKnot"/> </returns>
    private static BezierKnot StraightenKnot(BezierKnot knot, float3 inPos, float3 outPos, bool alignIn = true, float tension = 0.5f)
    {
        // If the knot sits on its neighbour the normalised direction is NaN.
        float3 tangentSource = alignIn
            ? math.normalize(knot.Position - inPos)
            : math.normalize(outPos - knot.Position);

        knot.Rotation = quaternion.LookRotation(
            tangentSource,
            math.up()
        );

        knot.TangentOut = math.forward() * (tangentDefaultLength * tension);
        knot.TangentIn = -math.forward() * (tangentDefaultLength * tension);

        return knot;
    }

    /// <summary>
    /// Flight point with performance data and alignment options
    /// </summary>
    public struct FlightPoint
    {
        public Vector3 Position;
        // Altitude above MSL, but below CG height
        public float Altitude;
        public AircraftPerformanceProcessor.Performance Performance;
        public TangentMode TangentMode;
        public TangentAlignment TangentAlignment;
        public bool IsFixed;
        public bool IsTouchdownPoint;
        public bool IsRoute;
        public Vector3 CustomTangent;
        public float Tension;

        /// <summary>
        /// Creates default flight point
        /// </summary>
        /// <param name="performance"> Performance data to use </param>
        /// <returns> FlightPoint with everything filled out except for position, position is set to <see cref="Vector3.zero"/> </returns>
        public static FlightPoint CreateDefault(AircraftPerformanceProcessor.Performance performance)
        {
            return new FlightPoint
            {
                Position = Vector3.zero,
                Altitude = 0f,
                Performance = performance,
                TangentMode = TangentMode.AutoSmooth,
                TangentAlignment = TangentAlignment.None,
                IsFixed = false,
                IsTouchdownPoint = false,
                CustomTangent = Vector3.zero,
                Tension = 0f
            };
        }
    }

    /// <summary>
    /// Control tangent alignments
    /// </summary>
    public enum TangentAlignment
    {
        None,
        In,
        Out,
        Custom,
    }

    public struct FlightSplineData
    {
        public string[] waypointIds;
        public SplineContainer container;
        public WorldCoordinate anchorCoord;
        public SplineContainerPool pool;
        public bool containsArrival;
        public bool isGoAround;
        public int segmentSignature;
    }
}
