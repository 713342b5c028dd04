/*
 * Places an AI departure aircraft partway along its taxi route to a runway and puts it straight
 * into the taxi state with its departure clearances already marked as granted. TryInjectMidTaxi
 * works out how far the aircraft should have taxied from the time since its scheduled departure,
 * keeps that distance short of the final taxi point, moves it off runway nodes and away from
 * nearby traffic, and then moves the aircraft there. TryInjectAtPosition leaves the aircraft where
 * it is and instead rewrites its off-block and arrival times to fit the taxi from that spot. Both
 * methods generate a taxi path through the aircraft's logic controller, read it back from its
 * spline controller, point the aircraft along the first segment and set the same state flags. The
 * private helpers measure distance along that path, find the point at a given distance, and test
 * positions against runway nodes and other ground traffic.
 */
using System.Collections.Generic;
using Pathing;
using UnityEngine;

namespace TrafficAI
{
    public static class MidTaxiInjector
    {
        private const float TaxiSpeedKnots = 10f;
        private const float KnotsToMetersPerSec = 0.5144f;
        /// <summary>
        /// Seconds after the departure time before taxiing is counted; elapsed time up to this adds
        /// no distance.
        /// </summary>
        private const float PreTaxiOffsetSeconds = 240f;
        /// <summary>
        /// Earliest spawn distance as a fraction of path length: on a 1000-unit path the spawn is
        /// never placed before 50 units.
        /// </summary>
        private const float MinProgressFraction = 0.05f;
        /// <summary>
        /// Largest gap kept before the final taxi point. It is cut to half that point's distance
        /// when the point is less than 100 units along the path.
        /// </summary>
        private const float HoldShortSafetyMarginUnits = 50f;
        private const float MinAircraftSeparationUnits = 12f;
        private const float FallbackMaxProgressFraction = 0.85f;
        private const float CollisionStepBackUnits = 5f;
        private const int MaxCollisionRetries = 12;
        private const float RunwayForwardStepUnits = 5f;
        /// <summary>
        /// Zulu times wrap at one week, so every time difference and derived time is reduced modulo
        /// this value.
        /// </summary>
        private const int SecondsInWeek = 604800;
        /// <summary>
        /// Fixed off-block-to-alignment window that the live-position variant fits its taxi into.
        /// </summary>
        private const int OffBlockToAlignSeconds = 1200;

        /// <summary>
        /// Returns true only when the aircraft has been placed and configured; each failure logs a
        /// skip reason and returns false. Failures from the second path generation onward leave the
        /// aircraft at its new position.
        /// </summary>
        public static bool TryInjectMidTaxi(
            Aircraft aircraft,
            Airport departureAirport,
            string departureRunway,
            int departureZuluSecs,
            int simZuluSecs)
        {
            if (aircraft == null || departureAirport == null || string.IsNullOrEmpty(departureRunway))
            {
                EventLogger.Log($"[MidTaxi] skip reason=badArgs rwy={departureRunway}", false);
                return false;
            }

            string cs = aircraft.FlightPlan.planCallsign;
            string icao = departureAirport.icaoId;
            TrafficLogicController logic = aircraft.AILogicController;
            if (logic == null)
            {
                EventLogger.Log($"[MidTaxi] {cs} skip reason=noLogicController at {icao} rwy={departureRunway}", false);
                return false;
            }

            // This first path starts from the aircraft's current position and is used only to
            // measure length and to choose the spawn point.
            if (!logic.GenerateTaxiPathToRunway(departureRunway, false, false))
            {
                EventLogger.Log($"[MidTaxi] {cs} skip reason=pathGenFailed at {icao} rwy={departureRunway}", false);
                return false;
            }

            List<TaxiPoint> path = logic.SplineController.TaxiPath;
            if (path == null || path.Count < 2)
            {
                EventLogger.Log($"[MidTaxi] {cs} skip reason=pathTooShort nodes={(path == null ? 0 : path.Count)} at {icao} rwy={departureRunway}", false);
                return false;
            }

            // Length is the sum of straight-line distances between consecutive nodes, and the same
            // measure is used by both path helpers below.
            float totalLen = 0f;
            for (int i = 1; i < path.Count; ++i)
                totalLen += Vector3.Distance(path[i - 1].Position, path[i].Position);
            if (totalLen <= 0f)
            {
                EventLogger.Log($"[MidTaxi] {cs} skip reason=zeroLength at {icao} rwy={departureRunway}", false);
                return false;
            }

            // A negative difference wraps into the week: sim 100 and departure 200 give -100, then
            // 604700 s, which in practice ends at the alreadyAirborne check. A difference of
            // exactly zero is rejected as not yet departed.
            int elapsedSec = (simZuluSecs - departureZuluSecs) % SecondsInWeek;
            if (elapsedSec < 0) elapsedSec += SecondsInWeek;
            if (elapsedSec <= 0)
            {
                EventLogger.Log($"[MidTaxi] {cs} skip reason=notYetDeparted elapsed={elapsedSec}s at {icao} rwy={departureRunway}", false);
                return false;
            }

            float speedMps = KnotsToMetersPerSec;
            float taxingSec = elapsedSec - PreTaxiOffsetSeconds;
            // The distance is taxiing seconds times speedMps. For example, 600 s elapsed leaves
            // 360 s of taxi, giving 360 × 0.5144 ≈ 185 units; anything up to 240 s gives 0.
            float targetDistance = Mathf.Max(0f, taxingSec) * speedMps;

            // If the computed distance reaches the end of the path, the aircraft would already be
            // past its taxi, so it is not injected.
            if (targetDistance >= totalLen)
            {
                float fullTaxiSec = totalLen / speedMps;
                EventLogger.Log($"[MidTaxi] {cs} skip reason=alreadyAirborne elapsed={elapsedSec}s offset={PreTaxiOffsetSeconds:0}s fullTaxi={fullTaxiSec:0}s airborneAfter={PreTaxiOffsetSeconds + fullTaxiSec:0}s pathLen={totalLen:0}u at {icao} rwy={departureRunway}", false);
                return false;
            }

            // Check whether the generated path already ends at the runway
            // hold-short (expected - GenerateTaxiPathToRunway stops there). If
            // FinalTaxiPoint is within the path and close to totalLen, no cap
            // is needed; otherwise fall back to a soft cap so weird paths
            // don't push aircraft onto the runway.
            float minTargetDist = totalLen * MinProgressFraction;
            // A result of 0 (the final point is the first node) or -1 (not on the path) both fall
            // to the fallback cap below.
            float finalPtDist = DistanceAlongPathToPoint(path, aircraft.AircraftStateFlags.finalTaxiPoint);
            float maxTargetDist;
            if (finalPtDist > 0f)
            {
                // With the final point 400 units along the path, the margin is 50 and the cap is
                // 350. At 60 units the margin is 30 and the cap becomes 30, unless the 5% minimum
                // is higher.
                float virtualMargin = Mathf.Min(HoldShortSafetyMarginUnits, finalPtDist * 0.5f);
                maxTargetDist = Mathf.Max(minTargetDist, finalPtDist - virtualMargin);
            }
            else
            {
                maxTargetDist = totalLen * FallbackMaxProgressFraction;
            }

            // Distances past the cap are rejected rather than clamped, while short distances are
            // raised to the minimum below.
            if (targetDistance > maxTargetDist)
            {
                EventLogger.Log($"[MidTaxi] {cs} skip reason=tooCloseToRunway targetDist={targetDistance:0}u maxDist={maxTargetDist:0}u distToFinalTP={finalPtDist:0}u pathLen={totalLen:0}u at {icao} rwy={departureRunway}", false);
                return false;
            }
            if (targetDistance < minTargetDist)
                targetDistance = minTargetDist;

            // The tangent output is discarded; only the spawn position is used here.
            if (!FindPointAlongPath(path, targetDistance, out Vector3 spawnPos, out _))
            {
                EventLogger.Log($"[MidTaxi] {cs} skip reason=pointWalkFailed at {icao} rwy={departureRunway}", false);
                return false;
            }

            // The spawn point can still land on a runway node, so push the
            // spawn forward along the path until it's clear of every runway
            // node, without passing the maximum target distance.
            TaxiPathCalculator runwayPC = (departureAirport.airportInstance != null && departureAirport.airportInstance.Pathing != null)
                ? departureAirport.airportInstance.Pathing.PathCalculator
                : null;
            // The walk moves forward in 5-unit steps and stops as soon as the nearest path node is
            // not a runway node. It fails if it would pass the cap or if a point lookup fails.
            float runwayWalkAheadUnits = 0f;
            if (runwayPC != null && IsPositionWithinRunway(runwayPC, spawnPos))
            {
                float startDist = targetDistance;
                bool foundClear = false;
                while (true)
                {
                    targetDistance += RunwayForwardStepUnits;
                    if (targetDistance > maxTargetDist) break;
                    if (!FindPointAlongPath(path, targetDistance, out spawnPos, out _))
                    {
                        foundClear = false;
                        break;
                    }
                    if (!IsPositionWithinRunway(runwayPC, spawnPos))
                    {
                        foundClear = true;
                        break;
                    }
                }
                if (!foundClear)
                {
                    EventLogger.Log($"[MidTaxi] {cs} skip reason=onRunwayNoClearAhead targetDist={targetDistance:0}u maxDist={maxTargetDist:0}u pathLen={totalLen:0}u at {icao} rwy={departureRunway}", false);
                    return false;
                }
                // Kept only for the success log line.
                runwayWalkAheadUnits = targetDistance - startDist;
                // Collision step-back must not return onto the runway.
                minTargetDist = Mathf.Max(minTargetDist, targetDistance);
            }

            AirportTaxiManager trafficManager = departureAirport.airportInstance != null
                ? departureAirport.airportInstance.TaxiManager
                : null;

            // Each retry steps 5 units back toward the path start, so at most 12 × 5 = 60 units
            // are tried. The step-back stops early if it would pass the minimum distance, which
            // after a runway walk is the first clear point.
            int retries = 0;
            while (retries < MaxCollisionRetries)
            {
                // Both the taxi manager's blocker check and the separation check must pass; the
                // blocker check is skipped when the airport has no instance.
                bool blockerCollision = trafficManager != null && trafficManager.DetectCollision(aircraft, spawnPos).Item1;
                bool aircraftTooClose = IsTooCloseToOtherAircraft(aircraft, departureAirport, spawnPos, out Aircraft nearestAircraft, out float nearestDist);
                if (!blockerCollision && !aircraftTooClose)
                    break;

                // For example, starting at 185 units with a minimum of 50, the retries test 180,
                // 175, 170, and so on.
                targetDistance -= CollisionStepBackUnits;
                if (targetDistance < minTargetDist)
                {
                    string nearestCs = nearestAircraft != null ? (nearestAircraft.FlightPlan?.planCallsign ?? "<no-cs>") : "none";
                    EventLogger.Log($"[MidTaxi] {cs} skip reason=collisionNoClearSpot retries={retries} blockerHit={blockerCollision} nearestAircraft={nearestCs} nearestDist={nearestDist:0.0}u at {icao} rwy={departureRunway}", false);
                    return false;
                }
                if (!FindPointAlongPath(path, targetDistance, out spawnPos, out _))
                {
                    EventLogger.Log($"[MidTaxi] {cs} skip reason=pointWalkFailed retries={retries} at {icao} rwy={departureRunway}", false);
                    return false;
                }
                retries++;
            }

            // The loop exits with this count only after its twelfth step-back, and that final
            // position is treated as a failure.
            if (retries >= MaxCollisionRetries)
            {
                EventLogger.Log($"[MidTaxi] {cs} skip reason=collisionRetriesExhausted at {icao} rwy={departureRunway}", false);
                return false;
            }

            float progress = targetDistance / totalLen * 100f;

            // Both the transform and the world coordinate are set so that the path regenerated
            // next is built after the move.
            aircraft.transform.position = spawnPos;
            aircraft.WorldPosition.SetWorldCoordToPosition(spawnPos);

            // The path is generated again after the move, and its first segment supplies the
            // heading.
            if (!logic.GenerateTaxiPathToRunway(departureRunway, false, false))
            {
                EventLogger.Log($"[MidTaxi] {cs} skip reason=pathGenFailedFromSpawn at {icao} rwy={departureRunway}", false);
                return false;
            }

            List<TaxiPoint> spawnPath = logic.SplineController.TaxiPath;
            if (spawnPath == null || spawnPath.Count < 2)
            {
                EventLogger.Log($"[MidTaxi] {cs} skip reason=spawnPathTooShort nodes={(spawnPath == null ? 0 : spawnPath.Count)} at {icao} rwy={departureRunway}", false);
                return false;
            }

            Vector3 heading = (spawnPath[1].Position - spawnPath[0].Position).normalized;
            // A near-zero first segment leaves the current heading unchanged; true and magnetic
            // headings receive the same value.
            if (heading.sqrMagnitude > 0.0001f)
            {
                float headingDeg = PositionUtilities.ReturnHeadingFromVector(heading, 0);
                aircraft.AircraftData.SetHeadingTrue(headingDeg);
                aircraft.AircraftData.SetHeadingMagnetic(headingDeg);
            }

            // These flags mark the aircraft as already cleared, pushed back and given taxi
            // instructions, so it enters the taxi state without those requests.
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            flags.isIfr = true;
            flags.hasIfrClearance = true;
            flags.ifrClearanceRequestSubmitted = true;
            flags.assignedSquawk = aircraft.FlightPlan.squawkCode;
            bool metric = departureAirport.usesMetricAltitude;
            flags.SetAssignedAltitude(aircraft.FlightPlan.planInitialClimbAltFeet, metric, aircraft.ReturnRouteBearing());
            flags.assignedRunway = departureRunway;
            flags.hasPushbackClearance = true;
            flags.pushbackRequestSubmitted = true;
            flags.hasTaxiInstructions = true;
            flags.taxiToRunwayRequestSubmitted = true;

            aircraft.AILogicController.PushFlightState(FlightState.Taxi);
            aircraft.AILogicController.TrySetTransponder();
            if (aircraft.TunedControllerAI != null)
            {
                aircraft.TunedControllerAI.AnnounceAircraft(aircraft);
                aircraft.TunedControllerAI.AddAircraftToShortenedCallsignList(aircraft);
            }

            // Only this variant queues the aircraft for departure, and only at the player's
            // airport.
            if (departureAirport.isPlayerAirport && departureAirport.airportInstance != null)
                departureAirport.airportInstance.RunwayController.TryAddAircraftToDeparting(departureRunway, aircraft);

            // The backtrack flag is set only when the runway id is found in the airport's runway
            // table and a taxi readback exists.
            if (aircraft.TaxiReadback != null && departureAirport.runwaysById.TryGetValue(departureRunway, out RunwayDetails runwayDetails))
                flags.isBacktrackDeparture = aircraft.TaxiReadback.ReturnRunwayBacktrack(runwayDetails, aircraft.AILogicController.PlayerData);

            EventLogger.Log($"[MidTaxi] {aircraft.FlightPlan.planCallsign} injected at {departureAirport.icaoId} rwy={departureRunway}, progress={progress:0.0}% elapsed={elapsedSec}s taxiSec={Mathf.Max(0f, taxingSec):0}s pathLen={totalLen:0}u retries={retries} runwayWalk={runwayWalkAheadUnits:0}u", false);
            return true;
        }

        // Live-position variant: keeps the aircraft at its current world
        // position, then computes the taxi path from there to the selected
        // runway. The off-block time is set so that the scheduled window up
        // to alignment covers at least the taxi duration from here.
        public static bool TryInjectAtPosition(
            Aircraft aircraft,
            Airport departureAirport,
            string departureRunway,
            int simZuluSecs)
        {
            // Unlike TryInjectMidTaxi, this method does not move the aircraft or check for nearby
            // traffic. It adjusts the schedule instead and returns true once the flags are set.
            if (aircraft == null || departureAirport == null || string.IsNullOrEmpty(departureRunway))
            {
                EventLogger.Log($"[MidTaxiLive] skip reason=badArgs rwy={departureRunway}", false);
                return false;
            }

            string cs = aircraft.FlightPlan.planCallsign;
            string icao = departureAirport.icaoId;
            TrafficLogicController logic = aircraft.AILogicController;
            if (logic == null)
            {
                EventLogger.Log($"[MidTaxiLive] {cs} skip reason=noLogicController at {icao} rwy={departureRunway}", false);
                return false;
            }

            // If the aircraft is already on a runway node, starting a taxi
            // from there would begin past a hold short, so refuse.
            TaxiPathCalculator currentRunwayPC = (departureAirport.airportInstance != null
                && departureAirport.airportInstance.Pathing != null
                && departureAirport.airportInstance.Pathing.PathCalculator != null)
                ? departureAirport.airportInstance.Pathing.PathCalculator
                : null;
            if (currentRunwayPC != null)
            {
                // Only the nearest node is checked, using the same test as IsPositionWithinRunway;
                // when the airport has no path calculator, the check is skipped.
                TaxiPoint onNode = currentRunwayPC.ReturnNearestPointToPosition(aircraft.transform.position, false);
                if (onNode != null && onNode.IsPointWithinRunway)
                {
                    EventLogger.Log($"[MidTaxiLive] {cs} skip reason=onRunway at {icao} rwy={departureRunway} (live position snaps to a runway node - would start past a hold short).", false);
                    return false;
                }
            }

            if (!logic.GenerateTaxiPathToRunway(departureRunway, false, false))
            {
                EventLogger.Log($"[MidTaxiLive] {cs} skip reason=pathGenFailed at {icao} rwy={departureRunway}", false);
                return false;
            }

            List<TaxiPoint> path = logic.SplineController.TaxiPath;
            if (path == null || path.Count < 2)
            {
                EventLogger.Log($"[MidTaxiLive] {cs} skip reason=pathTooShort nodes={(path == null ? 0 : path.Count)} at {icao} rwy={departureRunway}", false);
                return false;
            }

            float totalLen = 0f;
            for (int i = 1; i < path.Count; ++i)
                totalLen += Vector3.Distance(path[i - 1].Position, path[i].Position);

            float speedMps = KnotsToMetersPerSec;
            // There is no zero-length check here: an empty path gives a duration of 0 and the full
            // 1200 s offset.
            int pathDurationSec = speedMps > 0f ? Mathf.RoundToInt(totalLen / speedMps) : 0;

            // Off-block lies before now by whatever part of the fixed
            // off-block-to-align window the taxi from here does not cover.
            int alignOffsetSec = Mathf.Max(0, OffBlockToAlignSeconds - pathDurationSec);
            // For example, a 300-unit path takes 300 / 0.5144 ≈ 583 s, giving an offset of 617.
            // With sim time 1000 the off-block is 383; with sim time 300 it wraps to 604483. The
            // double modulo keeps negative results inside the week.
            int liveOffBlock = ((simZuluSecs - alignOffsetSec) % SecondsInWeek + SecondsInWeek) % SecondsInWeek;
            aircraft.AircraftData.SetZuluOffBlockTime(liveOffBlock);

            // Arrival = off-block + off-block-to-align window + route time.
            float totalRouteSec = aircraft.FlightPlan.ReturnTotalRouteTimeSec(aircraft.AircraftPerformanceData);
            if (totalRouteSec > 0f)
            {
                // For example, off-block 383 with a 3600 s route gives 383 + 1200 + 3600 = 5183.
                // With no positive route time, the arrival time is left as it was.
                int liveArrival = ((liveOffBlock + OffBlockToAlignSeconds + Mathf.RoundToInt(totalRouteSec)) % SecondsInWeek + SecondsInWeek) % SecondsInWeek;
                aircraft.AircraftData.SetZuluDisplayArrivalTime(liveArrival);
            }

            // Heading comes from the path's first segment, which was generated from the aircraft's
            // current position.
            Vector3 heading = (path[1].Position - path[0].Position).normalized;
            if (heading.sqrMagnitude > 0.0001f)
            {
                float headingDeg = PositionUtilities.ReturnHeadingFromVector(heading, 0);
                aircraft.AircraftData.SetHeadingTrue(headingDeg);
                aircraft.AircraftData.SetHeadingMagnetic(headingDeg);
            }

            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            flags.isIfr = true;
            flags.hasIfrClearance = true;
            flags.ifrClearanceRequestSubmitted = true;
            flags.assignedSquawk = aircraft.FlightPlan.squawkCode;
            bool metric = departureAirport.usesMetricAltitude;
            flags.SetAssignedAltitude(aircraft.FlightPlan.planInitialClimbAltFeet, metric, aircraft.ReturnRouteBearing());
            flags.assignedRunway = departureRunway;
            flags.hasPushbackClearance = true;
            flags.pushbackRequestSubmitted = true;
            flags.hasTaxiInstructions = true;
            flags.taxiToRunwayRequestSubmitted = true;

            aircraft.AILogicController.PushFlightState(FlightState.Taxi);
            aircraft.AILogicController.TrySetTransponder();
            if (aircraft.TunedControllerAI != null)
            {
                aircraft.TunedControllerAI.AnnounceAircraft(aircraft);
                aircraft.TunedControllerAI.AddAircraftToShortenedCallsignList(aircraft);
            }

            if (aircraft.TaxiReadback != null && departureAirport.runwaysById.TryGetValue(departureRunway, out RunwayDetails runwayDetails))
                flags.isBacktrackDeparture = aircraft.TaxiReadback.ReturnRunwayBacktrack(runwayDetails, aircraft.AILogicController.PlayerData);

            EventLogger.Log($"[MidTaxiLive] {cs} injected at {icao} rwy={departureRunway} from live position, pathNodes={path.Count}", false);
            return true;
        }

        /// <summary>
        /// Scans every aircraft at the airport and keeps the nearest one that is on the ground and
        /// not parked, skipping self and null entries. Returns true when that nearest aircraft is
        /// closer than 12 units.
        /// </summary>
        private static bool IsTooCloseToOtherAircraft(
            Aircraft self,
            Airport airport,
            Vector3 spawnPos,
            out Aircraft nearest,
            out float nearestDist)
        {
            nearest = null;
            nearestDist = float.MaxValue;
            // With no airport instance, no traffic is checked and the output stays null at
            // float.MaxValue.
            if (airport.airportInstance == null) return false;
            System.Collections.ObjectModel.ReadOnlyCollection<Aircraft> atAirport = airport.airportInstance.AircraftAtAirport;
            for (int i = 0; i < atAirport.Count; i++)
            {
                Aircraft other = atAirport[i];
                if (other == null || other == self) continue;
                AircraftData otherData = other.AircraftData;
                if (otherData == null || !otherData.IsOnGround || otherData.IsParked) continue;
                float dist = Vector3.Distance(other.transform.position, spawnPos);
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearest = other;
                }
            }
            // The nearest aircraft and distance are reported even when they are far enough away,
            // and the caller uses them in its skip log.
            return nearest != null && nearestDist < MinAircraftSeparationUnits;
        }

        // True if the nearest path node to the position is flagged
        // IsPointWithinRunway.
        private static bool IsPositionWithinRunway(TaxiPathCalculator pathCalculator, Vector3 position)
        {
            TaxiPoint nearestNode = pathCalculator.ReturnNearestPointToPosition(position, false);
            return nearestNode != null && nearestNode.IsPointWithinRunway;
        }

        /// <summary>
        /// Returns the cumulative length from the first node to the first node with a matching
        /// InstanceId, or -1 when any input is null or empty or no node matches.
        /// </summary>
        private static float DistanceAlongPathToPoint(List<TaxiPoint> path, TaxiPoint target)
        {
            if (path == null || target == null || path.Count == 0) return -1f;

            float acc = 0f;
            for (int i = 0; i < path.Count; ++i)
            {
                // A match on the first node returns 0, which TryInjectMidTaxi treats the same as
                // no match.
                if (path[i] != null && path[i].InstanceId == target.InstanceId)
                    return acc;
                if (i + 1 < path.Count)
                    acc += Vector3.Distance(path[i].Position, path[i + 1].Position);
            }

            return -1f;
        }

        /// <summary>
        /// Returns the point at a given distance along the path, with the direction of the segment
        /// containing it. Distances are clamped, so the method fails only for a null path or one
        /// with fewer than two nodes.
        /// </summary>
        private static bool FindPointAlongPath(List<TaxiPoint> path, float targetDist, out Vector3 point, out Vector3 tangent)
        {
            point = Vector3.zero;
            tangent = Vector3.forward;

            if (path == null || path.Count < 2) return false;
            // Zero or negative distances give the first node; a zero-length first segment then
            // gives a zero tangent.
            if (targetDist <= 0f)
            {
                point = path[0].Position;
                tangent = (path[1].Position - path[0].Position).normalized;
                return true;
            }

            float acc = 0f;
            for (int i = 1; i < path.Count; ++i)
            {
                Vector3 a = path[i - 1].Position;
                Vector3 b = path[i].Position;
                float segLen = Vector3.Distance(a, b);

                // The first segment whose end reaches the target holds the point. For example,
                // segments of 100 and 50 units with a target of 120 give t = 20/50 = 0.4 on the
                // second segment.
                if (acc + segLen >= targetDist)
                {
                    // A degenerate segment yields its start point, and the tangent keeps its
                    // previous value.
                    float t = segLen > 0.0001f ? (targetDist - acc) / segLen : 0f;
                    point = Vector3.Lerp(a, b, t);
                    Vector3 dir = b - a;
                    if (dir.sqrMagnitude > 0.0001f)
                        tangent = dir.normalized;
                    return true;
                }

                acc += segLen;
            }

            // A target beyond the total length gives the last node and the direction of the final
            // segment.
            int n = path.Count - 1;
            point = path[n].Position;
            tangent = (path[n].Position - path[n - 1].Position).normalized;
            return true;
        }
    }
}
