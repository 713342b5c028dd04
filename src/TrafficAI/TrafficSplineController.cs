/*
 * Moves a taxiing aircraft along Unity splines built from airport taxi routes. The route methods
 * ask the airport's path calculator for a readback, keep its taxi points and hold shorts, and
 * register the route with the airport's reservation system. The spline builders turn points into a
 * SplineContainer under the aircraft's SplineHolder, reset progress to t = 0 and capture the
 * aircraft's anchor coordinate. Each frame, an OnTick method advances splineLerpT by speed divided
 * by splineLength, then writes the evaluated position and heading back to the aircraft. A spline
 * must be built before the tick methods run; only OnTickTaxi and OnSplineIdle check for a missing
 * one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Pathing;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

namespace TrafficAI
{
    /// <summary>
    /// Shared state: splinePath, splineLength, anchorCoord and splineLerpT are always replaced
    /// together by a builder, and every tick reads them as one set.
    /// </summary>
    public class TrafficSplineController
    {
        private readonly TrafficLogicController logicController;
        private readonly AircraftVelocityController velocityController;
        private readonly Aircraft aircraft;

        /// <summary>
        /// Active spline container; null until a builder runs. Ticks and evaluations use the
        /// container's first spline.
        /// </summary>
        private SplineContainer splinePath;
        /// <summary>
        /// Divisor that converts metres moved into spline t. GenerateTaxiSplinePath sets it to the
        /// straight-line sum over TaxiPath; the other builders measure the built curve with
        /// GetLength.
        /// </summary>
        private float splineLength;
        /// <summary>
        /// Anchor latitude/longitude captured when the spline was built. EvaluatePosition passes
        /// it, together with the aircraft's current anchor, to TransformPosition, so spline-local
        /// points keep the frame they were built in.
        /// </summary>
        private WorldCoordinate anchorCoord;
        /// <summary>
        /// Normalised progress along splinePath. Each builder resets it to 0, and the tick methods
        /// move it toward 1 (toward 0.9 for pushback).
        /// </summary>
        private float splineLerpT;
        /// <summary>
        /// Eased copy of the look-ahead query t; each OnTickLookAhead call moves it part of the way
        /// toward the raw query.
        /// </summary>
        private float lookAheadT;

        /// <summary>
        /// Points returned by CalculatePushbackPath; they become the pushback knots and are also
        /// returned to the caller.
        /// </summary>
        private List<WorldPosition> pushbackPositions;
        /// <summary>
        /// Target that OnTickTaxiPositionAndHold stops at; only the two runway-entry builders set
        /// it.
        /// </summary>
        private WorldPosition taxiPositionAndHold;
        /// <summary>
        /// Countdown that limits the null-spline log in OnTickTaxi to one message every 5 seconds.
        /// </summary>
        private float nullSplineLogTimer;

        /// <summary>
        /// Taken from the airport when a route is generated. While it is still null,
        /// RestoreTaxiRoute skips the reservation step.
        /// </summary>
        public TaxiReservationSystem ReservationSystem { get; private set; }
        public List<TaxiPoint> TaxiPath { get; private set; } = new List<TaxiPoint>();
        public List<RunwayHoldShort> RunwayHoldShorts { get; private set; } = new List<RunwayHoldShort>();
        /// <summary>
        /// Start point for both runway-entry builders; when null they fall back to the aircraft's
        /// own position.
        /// </summary>
        public TaxiPoint RunwayHoldShortPoint { get; private set; }
        public string RunwayTargetId { get; private set; }
        /// <summary>
        /// Set true only by GenerateTaxiPathToRunway (or a restore). It keeps the look-ahead active
        /// even on a path of two or fewer points.
        /// </summary>
        public bool TaxiToRunway { get; private set; }
        public SplineContainer SplinePath => splinePath;
        public float SplineLerpT => splineLerpT;

        /// <summary>
        /// These accessors go through logicController on every read, so they follow whatever the
        /// logic controller currently holds.
        /// </summary>
        private Airport CurrentAirport => logicController.CurrentAirport;
        private TrafficTaxiProfile TaxiProfile => logicController.TaxiProfile;
        /// <summary>
        /// Speed is read from the logic controller's velocity controller, not from the
        /// velocityController field passed to the constructor. Both are used in the tick methods.
        /// </summary>
        private float CurrentSpeed => logicController.VelocityController.CurrentSpeed;
        private AircraftVelocityController VelocityController => logicController.VelocityController;

        /// <summary>
        /// Only stores the collaborators; no route or spline exists until a generator runs.
        /// </summary>
        public TrafficSplineController(TrafficLogicController logicController, AircraftVelocityController velocityController, Aircraft aircraft)
        {
            this.logicController = logicController;
            this.velocityController = velocityController;
            this.aircraft = aircraft;
        }

        public void SetRunwayHoldShortPos(TaxiPoint point) => RunwayHoldShortPoint = point;

        /// Returns list of taxi points up to a total distance
        public List<TaxiPoint> ReturnTaxiPathToDist(float queryDist)
        {
            // With fewer than two points there is no segment to measure, so the method returns
            // null instead of an empty list.
            if (TaxiPath.Count < 2) return null;

            // The first point is never included, and the point that crosses queryDist is kept. For
            // example, with points 10 m apart and queryDist 15: i=1 gives 10 m and adds p1; i=2
            // gives 20 m > 15, so it adds p2 and stops. Result: [p1, p2].
            List<TaxiPoint> returnPath = new();
            float distSince = 0f;
            for (var i = 1; i < TaxiPath.Count; i++)
            {
                var p1 = TaxiPath[i];
                var p0 = TaxiPath[i-1];
                var dist = Vector3.Distance(p1.Position, p0.Position);
                
                distSince += dist;
                returnPath.Add(p1);

                if (distSince > queryDist)
                    break;
            }

            return returnPath;
        }

        /// <summary>
        /// Unit vector on the ground plane for the true heading; for example, a heading of 90 turns
        /// forward (0,0,1) into (1,0,0). The readback calls and the entry-route filters use it.
        /// </summary>
        private Vector3 AircraftFacing => Quaternion.Euler(0f, aircraft.AircraftData.HeadingTrue, 0f) * Vector3.forward;

        /// <summary>
        /// Plans a route to any position with no runway target, passing the runway crossings
        /// already issued. It replaces TaxiPath and hold shorts unconditionally and registers a new
        /// reservation. It builds no spline; GenerateTaxiSplinePath turns TaxiPath into one.
        /// </summary>
        public void GenerateTaxiPathToTarget(Vector3 targetPos, TaxiDirection taxiDirection)
        {
            // The Unity object check returns early when the airport has no Pathing component; the
            // previous route stays in place.
            if (!CurrentAirport.airportInstance.Pathing) return;
            var pathing = CurrentAirport.airportInstance.Pathing;
            var startPos = aircraft.transform.position;
            var readback = pathing.PathCalculator.ReturnTaxiReadback(
                startPos, targetPos,
                string.Empty, aircraft.RunwayIdCrossingsIssued.ToList(),
                taxiDirection, AircraftFacing,
                false, false, false, true);
            // The readback is stored on the aircraft before its lists are copied into this
            // controller.
            aircraft.SetTaxiReadback(readback);

            TaxiPath = readback.taxiPointPath.ToList();
            RunwayHoldShorts = readback.runwayHoldShorts.ToList();
            ReservationSystem = CurrentAirport.airportInstance.ReservationSystem;
            // This always registers a new reservation, unlike the runway variant, which updates an
            // existing one.
            ReservationSystem.RegisterNewReservation(aircraft, TaxiPath);

            TaxiToRunway = false;
        }

        /// <summary>
        /// Plans an outgoing route to a runway. Empty path or hold-short lists from the readback
        /// keep the previous ones. The reservation is touched only when pushReservation is true:
        /// updated if the aircraft already holds one, otherwise registered.
        /// </summary>
        public void GenerateTaxiPathToRunway(string runwayId, Vector3 targetPos, bool pushReservation)
        {
            var taxiDirection = TaxiDirection.Outgoing;
            if (!CurrentAirport.airportInstance.Pathing) return;
            var pathing = CurrentAirport.airportInstance.Pathing;
            var startPos = aircraft.transform.position;
            var readback = pathing.PathCalculator.ReturnTaxiReadback(
                startPos, targetPos,
                runwayId, aircraft.RunwayIdCrossingsIssued.ToList(),
                taxiDirection, AircraftFacing,
                false, false, false, true);
            aircraft.SetTaxiReadback(readback);

            if (readback.taxiPointPath.Count > 0)
                TaxiPath = readback.taxiPointPath.ToList();
            if (readback.runwayHoldShorts.Count > 0)
                RunwayHoldShorts = readback.runwayHoldShorts.ToList();
            // The final hold short for this runway is written to the aircraft flags even when the
            // path came back empty.
            aircraft.AircraftStateFlags.finalTaxiPoint = readback.ReturnFinalHoldShortInPath(runwayId);
            ReservationSystem = CurrentAirport.airportInstance.ReservationSystem;
            if (pushReservation)
            {
                if (ReservationSystem.HasReservation(aircraft))
                    ReservationSystem.UpdateReservationPath(aircraft, TaxiPath);
                else
                    ReservationSystem.RegisterNewReservation(aircraft, TaxiPath);
            }

            // The runway-entry builders later look up this id in runwaysById; an unknown id makes
            // them return without building.
            RunwayTargetId = runwayId;
            TaxiToRunway = true;
        }

        /// <summary>
        /// Plans an incoming route to a gate. If the readback is null or empty, the current route
        /// and reservation are left untouched and a log line is written.
        /// </summary>
        public void GenerateTaxiPathToGate(GateDetails gate)
        {
            var
                taxiDirection = TaxiDirection.Incoming;
            if (!CurrentAirport.airportInstance.Pathing) return;
            var pathing = CurrentAirport.airportInstance.Pathing;
            var startPos = aircraft.transform.position;
            var readback = pathing.PathCalculator.ReturnTaxiReadback(
                startPos, gate.Position,
                string.Empty, aircraft.RunwayIdCrossingsIssued.ToList(),
                taxiDirection, AircraftFacing,
                false, false, false, true);

            // Empty/failed readback: keep the current route rather than installing an empty one.
            if (readback == null || readback.taxiPointPath == null || readback.taxiPointPath.Count == 0)
            {
                EventLogger.Log($"[Pathing] {aircraft.FlightPlan?.planCallsign} GATE_PATH_FAILED — empty readback, route unchanged", false);
                return;
            }

            // The last path point is shifted along the vector for the gate heading by the gate
            // radius minus the aircraft's parking offset, converted from feet with 0.3048. For
            // example, radius 20 and offset 30 ft (9.144 m) gives a 10.856 m shift.
            var gateRightVec = PositionUtilities.ReturnVectorFromHeading(gate.heading);
            var extraRadiusOffset = gate.radius - (aircraft.AircraftData.ParkingOffsetX * 0.3048f);
            var destOffset = gateRightVec * extraRadiusOffset;
            // The offset is applied before the readback is stored and copied, so both the
            // aircraft's readback and TaxiPath hold the shifted end point.
            readback.taxiPointPath.Last().AddBiasOffset(destOffset.x, destOffset.z);

            aircraft.SetTaxiReadback(readback);

            TaxiPath = readback.taxiPointPath.ToList();
            RunwayHoldShorts = readback.runwayHoldShorts.ToList();
            ReservationSystem = CurrentAirport.airportInstance.ReservationSystem;
            ReservationSystem.RegisterNewReservation(aircraft, TaxiPath);

            TaxiToRunway = false;
        }

        /// <summary>
        /// Reinstalls a saved route by assigning the given lists directly. The reservation is
        /// synced only when a reservation system was obtained earlier and the path is not null.
        /// </summary>
        public void RestoreTaxiRoute(List<TaxiPoint> taxiPath, List<RunwayHoldShort> holdShorts, string runwayTargetId,
            bool taxiToRunway)
        {
            TaxiPath = taxiPath;
            RunwayHoldShorts = holdShorts;
            RunwayTargetId = runwayTargetId;
            TaxiToRunway = taxiToRunway;

            if (ReservationSystem == null || taxiPath == null) return;
            if (ReservationSystem.HasReservation(aircraft))
                ReservationSystem.UpdateReservationPath(aircraft, taxiPath);
            else
                ReservationSystem.RegisterNewReservation(aircraft, taxiPath);
        }

        public void OnTickTaxi(bool holdPosition, float speedModifier = 1f)
        {
            // Without a spline the aircraft is not moved. The log repeats at most every 5 s while
            // the condition lasts.
            if (splinePath == null)
            {
                nullSplineLogTimer -= Time.deltaTime;
                if (nullSplineLogTimer <= 0f)
                {
                    nullSplineLogTimer = 5f;
                    EventLogger.Log($"[TaxiStuck] {aircraft.FlightPlan?.planCallsign} OnTickTaxi called with null splinePath! TaxiPath={TaxiPath?.Count ?? -1} TaxiToRunway={TaxiToRunway}");
                }
                return;
            }

            // This first evaluation uses the t before advancing, so the stored last position is
            // where the aircraft stood at the start of this frame.
            EvaluatePosition(aircraft.AnchorCoord, splineLerpT, out var worldPos, out var worldTangent,
                out _);
            velocityController.StoreLastPosition(worldPos);

            // Above 1x, the step is split into round(timeScale) substeps of deltaTime/numIters at
            // the same speed. Their sum equals one full step unless MoveTowards clamps at 1.
            if (Time.timeScale > 1f)
            {
                var numIters = Mathf.RoundToInt(Time.timeScale);
                var dTXs = Time.deltaTime / numIters;
                for (var i = 0; i < numIters; i++)
                {
                    var moveStep = dTXs * CurrentSpeed * 0.25f;
                    // For example, speed 10, deltaTime 0.02 and factor 0.25 move 0.05 m; on a 100
                    // m spline t rises by 0.0005. MoveTowards never lets t pass 1.
                    splineLerpT = Mathf.MoveTowards(splineLerpT, 1f, moveStep / splineLength);
                }
            }
            else
            {
                var moveStep = Time.deltaTime * CurrentSpeed * 0.25f;
                splineLerpT = Mathf.MoveTowards(splineLerpT, 1f, moveStep / splineLength);
            }

            // Curvature at the new t sets the desired speed; holdPosition forces a target of 0
            // instead.
            var curvature = SplineUtility.EvaluateCurvature(splinePath[0], splineLerpT);
            var trueSpeed =
                holdPosition
                    ? 0f
                    : velocityController.ReturnDesiredSpeedFromCurvatureRatio(curvature) * speedModifier;
            velocityController.CalculateTaxiVelocity(trueSpeed, true);

            // Mathf.Lerp clamps its factor, so curvature 0 gives throttle 0.3, 0.5 gives 0.2, and
            // 1 or more gives 0.1. Holding always gives 0.1.
            var supposedThrottle = holdPosition ? 0.1f : Mathf.Lerp(0.1f, 0.3f, 1f-curvature);
            VelocityController.SetThrottleNormalized(supposedThrottle);

            // A second evaluation at the advanced t places the aircraft and supplies the tangent
            // for its heading.
            EvaluatePosition(aircraft.AnchorCoord, splineLerpT, out worldPos, out worldTangent,
                out _);
            aircraft.transform.position = worldPos;

            // Heading comes from the spline tangent, and true and magnetic heading are set to the
            // same value.
            var heading = PositionUtilities.ReturnHeadingFromVector(
                (Quaternion.LookRotation(worldTangent, Vector3.up) * Vector3.forward), 0);
            aircraft.AircraftData.SetHeadingTrue(heading);
            aircraft.AircraftData.SetHeadingMagnetic(heading);
        }

        /// <summary>
        /// Reverses the aircraft along the pushback spline. Heading is set opposite the tangent at
        /// the pre-step t, and target speed is set before the step. It returns true once t reaches
        /// 0.9; t stops there, so the final part of the spline is not travelled.
        /// </summary>
        public bool OnTickPushback()
        {
            EvaluatePosition(aircraft.AnchorCoord, splineLerpT, out var worldPos, out var worldTangent, out _);
            velocityController.StoreLastPosition(worldPos);

            RotateToTangentInverted(worldTangent);
            
            // The speed curve is sampled at progress t and scales the maximum. For example, a
            // curve value of 0.5 with a maximum of 3 gives a target of 1.5.
            var lerp = TaxiProfile.PushbackSpeedCurve.Evaluate(splineLerpT);
            var currentMaxSpeed = Mathf.Lerp(0f, TaxiProfile.PushbackMaxSpeed, lerp);
            if (logicController.DebugHoldAircraft) currentMaxSpeed = 0f;
            VelocityController
                .CalculateTaxiVelocity(currentMaxSpeed);

            if (Time.timeScale > 1f)
            {
                var numIters = Mathf.RoundToInt(Time.timeScale);
                var dTXs = Time.deltaTime / numIters;
                for (var i = 0; i < numIters; i++)
                {
                    var moveStep = dTXs * CurrentSpeed * 0.25f;
                    splineLerpT = Mathf.MoveTowards(splineLerpT, 0.9f, moveStep / splineLength);
                }
            }
            else
            {
                var moveStep = Time.deltaTime * CurrentSpeed * 0.25f;
                splineLerpT = Mathf.MoveTowards(splineLerpT, 0.9f, moveStep / splineLength);
            }

            EvaluatePosition(aircraft.AnchorCoord, splineLerpT, out worldPos, out worldTangent, out _);
            aircraft.transform.position = worldPos;

            return splineLerpT >= 0.9f;
        }

        /// <summary>
        /// Drives onto the runway along a spline from a runway-entry builder and stops at
        /// taxiPositionAndHold. There is no null check here, so a spline must exist.
        /// </summary>
        public void OnTickTaxiPositionAndHold()
        {
            EvaluatePosition(aircraft.AnchorCoord, splineLerpT, out var worldPos, out var worldTangent,
                out _);
            velocityController.StoreLastPosition(worldPos);

            var dist = Vector3.Distance(logicController.transform.position, taxiPositionAndHold.Position);
            // Holding requires both progress past 0.9 and the logic controller's transform within
            // 1.5 m of the hold target.
            var waitingAtHold = splineLerpT > 0.9 && dist < 1.5f;

            var curvature = SplineUtility.EvaluateCurvature(splinePath.Spline, splineLerpT);
            var trueSpeed = waitingAtHold ? 0f : velocityController.ReturnDesiredSpeedFromCurvatureRatio(curvature);
            velocityController.CalculateTaxiVelocity(trueSpeed, true);

            // Unlike OnTickTaxi, throttle is a fixed 0.3 while moving, not scaled by curvature.
            var supposedThrottle = waitingAtHold ? 0.1f : 0.3f;
            logicController.VelocityController.SetThrottleNormalized(supposedThrottle);

            if (Time.timeScale > 1f)
            {
                var numIters = Mathf.RoundToInt(Time.timeScale);
                var dTXs = Time.deltaTime / numIters;
                for (var i = 0; i < numIters; i++)
                {
                    var moveStep = dTXs * CurrentSpeed * 0.25f;
                    splineLerpT = Mathf.MoveTowards(splineLerpT, 1f, moveStep / splineLength);
                }
            }
            else
            {
                var moveStep = Time.deltaTime * CurrentSpeed * 0.25f;
                splineLerpT = Mathf.MoveTowards(splineLerpT, 1f, moveStep / splineLength);
            }

            EvaluatePosition(aircraft.AnchorCoord, splineLerpT, out worldPos, out worldTangent, out _);
            aircraft.transform.position = worldPos;

            // Heading is taken from the tangent after the move, facing the direction of travel.
            RotateToTangent(worldTangent);
        }

        /// <summary>
        /// Pins the aircraft to its current spline point without advancing t, and records the
        /// position as last position.
        /// </summary>
        public void OnTickThrottleUp()
        {
            EvaluatePosition(aircraft.AnchorCoord, splineLerpT, out var worldPos, out var worldTangent, out _);
            velocityController.StoreLastPosition(worldPos);
            aircraft.transform.position = worldPos;
        }

        public Vector3 OnTickLookAhead()
        {
            // Look-ahead is switched off only for a non-runway route of two or fewer points.
            var lookAheadDist = !TaxiToRunway && TaxiPath.Count <= 2 ? 0f : TaxiProfile.TaxiLookAheadDistance;
            // Distance scales with speed and is floored at the minimum. For example, speed 8 and
            // factor 3 give 24 m, raised to a minimum of 30; on a 300 m spline queryT = t + 0.1.
            var metresUpAhead = CurrentSpeed * lookAheadDist;
            if (lookAheadDist > 0f)
                metresUpAhead = Mathf.Max(metresUpAhead, TaxiProfile.TaxiMinLookAheadDistance);
            var queryT = splineLerpT + (metresUpAhead / splineLength);

            if (Time.timeScale > 1f)
            {
                lookAheadT = Mathf.Lerp(lookAheadT, queryT, Time.deltaTime / Time.timeScale);
            }
            else
            {
                lookAheadT = Mathf.Lerp(lookAheadT, queryT, Time.deltaTime);
            }

            // The point handed to the logic controller is evaluated at the raw queryT, not at the
            // eased lookAheadT.
            EvaluatePosition(aircraft.AnchorCoord, queryT, out var lookAheadPos, out _, out _);
            logicController.SetLookAheadPosition(lookAheadPos);
            return new Vector3(lookAheadPos.x, lookAheadPos.y, lookAheadPos.z);
        }

        /// Places the aircraft at its current spline t without moving it.
        public void OnSplineIdle()
        {
            // Without a spline this does nothing, leaving position and last position as they were.
            if (splinePath == null) return;
            EvaluatePosition(aircraft.AnchorCoord, splineLerpT, out var worldPos, out _, out _);
            velocityController.StoreLastPosition(worldPos);
            aircraft.transform.position = worldPos;
        }

        /// <summary>
        /// Builds the taxi spline from TaxiPath. With fewer than two points nothing is collected,
        /// so the method pushes Parked and returns; splinePath and t are not replaced.
        /// </summary>
        public void GenerateTaxiSplinePath()
        {
            var minimisedPointsList = new List<Vector3>();
            var distSincePrevPoint = 0f;
            splineLength = 0f;

            for (var i = 1; i < TaxiPath.Count; i++)
            {
                var p0 = TaxiPath[i - 1].Position;
                var p1 = TaxiPath[i].Position;
                var d = Vector3.Distance(p0, p1);

                distSincePrevPoint += d;
                splineLength += d;

                // A start point is kept only once 3 m have built up, except near the end of the
                // path. For example, six points 1 m apart collect indexes 2, 3, 4, 5.
                if (distSincePrevPoint < 3f && i < TaxiPath.Count - 2) continue;
                distSincePrevPoint = 0f;
                minimisedPointsList.Add(p0);

                // On the last segment the end point is added as well, so any path of two or more
                // points yields at least two collected points.
                if (i == TaxiPath.Count - 1) minimisedPointsList.Add(p1);
            }

            // Each spline gets its own GameObject named from callsign and type, parented under the
            // aircraft's SplineHolder at local zero.
            var go = new GameObject($"Spline_{aircraft.FlightPlan.planCallsign}-{aircraft.AircraftData.IcaoType}");
            go.transform.SetParent(aircraft.SplineHolder);
            go.transform.localPosition = Vector3.zero;
            var container = go.AddComponent<SplineContainer>();
            var updater = go.AddComponent<FlightSplineUpdater>();
            updater.Sync(logicController.CommonData, container);
            // The airport elevation goes to the updater when present, otherwise 0; the knots
            // themselves are built with height 0.
            updater.SetElevationOffset(CurrentAirport?.elevationFeet ?? 0);
            var spline = container[0];

            var pointCount = minimisedPointsList.Count;
            if (pointCount == 0)
            {
                logicController.PushFlightState(FlightState.Parked);
                return;
            }
            var knots = new BezierKnot[pointCount];

            var facingRot = Quaternion.LookRotation(
                PositionUtilities.ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue), Vector3.up);
            var initPos = logicController.transform.position;
            // Knot 0 is the aircraft's current position facing its true heading, not the first
            // collected point. Collected index 0 is dropped, so the six-point example gives knots
            // [aircraft, 3, 4, 5].
            knots[0] = new BezierKnot(new float3(initPos.x, 0f, initPos.z))
                { Rotation = facingRot };
            knots[0].TangentOut = new float3(0f, 0f, 1f);

            for (var i = 1; i < pointCount; i++)
            {
                var pos = minimisedPointsList[i];
                var knot = new BezierKnot(new float3(pos.x, 0f, pos.z));
                knots[i] = knot;
            }

            spline.Knots = knots;

            for (var i = 0; i < knots.Length; i++)
            {
                // Continuous mode on knot 0 keeps its explicit forward tangent along the heading;
                // every other knot is AutoSmooth.
                if (i == 0)
                    spline.SetTangentMode(0, TangentMode.Continuous);
                else
                    spline.SetTangentMode(i, TangentMode.AutoSmooth);
            }

            // Progress, container and anchor are replaced together so the next tick starts at the
            // aircraft's position.
            splineLerpT = 0f;
            splinePath = container;
            SetAnchorChord(aircraft);
        }

        /// generates a backing up spline when pushing back. Returns the spline points so the Taxi can reverse nicely
        public (bool, List<WorldPosition>) GeneratePushbackSpline() => GeneratePushbackSpline(TaxiPath);
        /// <summary>
        /// Builds the reverse spline from CalculatePushbackPath. It returns (false, null) when
        /// there is no airport, no pathing, or no computed path. On success it resets t and returns
        /// the positions used.
        /// </summary>
        public (bool, List<WorldPosition>) GeneratePushbackSpline(List<TaxiPoint> taxiPath)
        {
            if (CurrentAirport == null)
                return (false, null);

            if (!CurrentAirport.airportInstance.Pathing) return (false, null);
            var calculator = CurrentAirport.airportInstance.Pathing.PathCalculator;

            pushbackPositions = calculator.CalculatePushbackPath(taxiPath, aircraft);
            
            if (pushbackPositions == null) return (false, null);

            var go = new GameObject($"Spline_{aircraft.FlightPlan.planCallsign}-{aircraft.AircraftData.IcaoType}");
            go.transform.SetParent(aircraft.SplineHolder);
            go.transform.localPosition = Vector3.zero;
            var container = go.AddComponent<SplineContainer>();
            var updater = go.AddComponent<FlightSplineUpdater>();
            updater.Sync(logicController.CommonData, container);
            updater.SetElevationOffset(CurrentAirport?.elevationFeet ?? 0);
            var spline = container[0];

            var count = pushbackPositions.Count;
            var knots = new BezierKnot[count];
            for (var i = 0; i < count; i++)
            {
                var pushbackPos = pushbackPositions[i].Position;
                knots[i] = new BezierKnot(new float3(pushbackPos.x, 0f, pushbackPos.z));
            }

            // These reads need at least three pushback positions.
            var end = knots[knots.Length - 1].Position; 
            // BezierKnot is a struct, so this is a copy. Its changed tangents and rotation only
            // reach the spline through SetKnot below.
            var endMinusOne = knots[knots.Length - 2];
            var endMinusTwo = knots[knots.Length - 3].Position;
            // The second-to-last knot faces from the third-last toward the last position, with
            // both tangents of length 2 along that facing.
            var rotation = quaternion.LookRotation(end - endMinusTwo, new float3(0f, 2f, 0f));
            endMinusOne.TangentIn = endMinusOne.TangentOut = new float3(0f, 0f, 2f); 
            endMinusOne.Rotation = rotation;
            
            spline.Knots = knots;

            // AutoSmooth is applied to all knots first. The last two are then switched to
            // Continuous and Linear, and SetKnot runs after the modes so the custom tangents are
            // not recalculated away.
            spline.SetTangentMode(TangentMode.AutoSmooth);
            spline.SetTangentMode(count - 2, TangentMode.Continuous);
            spline.SetTangentMode(count - 1, TangentMode.Linear);

            spline.SetKnot(count - 2, endMinusOne);

            splinePath = container;
            splineLerpT = 0f;
            // Length is measured from the built curve, so t steps match real distance here.
            splineLength = spline.GetLength();
            
            SetAnchorChord(aircraft);

            return (true, pushbackPositions);
        }

        /// generates a backing up spline when taxiing onto the runway (backtrack). Approaches
        /// the backtrack entry directly, tees up, then follows the backtrack points.
        [CanBeNull]
        public GameObject GenerateTaxiOntoRunwayBacktrackSpline()
        {
            // Uses the closest airport for pathing and runway lookup, while elevation still comes
            // from CurrentAirport. Returns null when pathing, the runway or the backtrack points
            // are missing.
            var airport = aircraft.ReturnClosestAirport();
            if (!airport.airportInstance.Pathing) return null;

            var aircraftPos = logicController.transform.position;
            var holdShortPos = RunwayHoldShortPoint != null ? RunwayHoldShortPoint.Position : aircraftPos;
            if (!airport.runwaysById.TryGetValue(RunwayTargetId, out var runway)) return null;

            var start = runway.ReturnStartPos(logicController.PlayerData,
                aircraft.AircraftStateFlags.assignedExtendedThreshold);
            var end = runway.ReturnEndPos(logicController.PlayerData);
            // The direction is negated, pointing from runway end back toward start, which is the
            // backtrack direction.
            var runwayDir = -(end - start).normalized;

            // The point on the centreline abeam the hold short is the entry point.
            var lineupBasePos = TransformUtilities.PointAlongPath(start, end, holdShortPos);
            // The lineup knot lies 1.5 m and the extension 4 m from the abeam centreline point,
            // along the backtrack direction.
            var lineupPos = lineupBasePos + runwayDir * 1.5f;
            var extension = lineupBasePos + runwayDir * 4f;

            var facingRot = Quaternion.LookRotation(
                PositionUtilities.ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue), Vector3.up);
            var runwayRot = Quaternion.LookRotation(runwayDir, Vector3.up);

            var go = new GameObject($"Spline_Backtrack_{aircraft.FlightPlan.planCallsign}-{aircraft.AircraftData.IcaoType}");
            go.transform.SetParent(aircraft.SplineHolder);
            go.transform.localPosition = Vector3.zero;
            var container = go.AddComponent<SplineContainer>();
            var updater = go.AddComponent<FlightSplineUpdater>();
            updater.Sync(logicController.CommonData, container);
            updater.SetElevationOffset(CurrentAirport?.elevationFeet ?? 0);
            var spline = container[0];

            // Traverse the backtrack waypoint path from the aircraft to the lineup target.
            var backtrackPath = logicController.CommonData.OnGenerateRunwayBacktrackPoints.Invoke(start, end,
                runway.widthFeet);
            if (backtrackPath == null || backtrackPath.Count == 0) return null;

            // The last backtrack point becomes the hold target that OnTickTaxiPositionAndHold
            // stops at.
            var backtrackFinalPos = backtrackPath[^1].position;

            // The knot order is aircraft, lineup, extension, then every backtrack point in the
            // order returned.
            var fixedKnots = new[]
            {
                new BezierKnot(new float3(aircraftPos.x, 0f, aircraftPos.z), default, new float3(0f, 0f, 2f))
                    { Rotation = facingRot },
                new BezierKnot(new float3(lineupPos.x, 0f, lineupPos.z), new float3(0f, 0f, 2f), new float3(0f, 0f, 3f))
                    { Rotation = runwayRot },
                new BezierKnot(new float3(extension.x, 0f, extension.z), new float3(0f, 0f, 2f), new float3(0f, 0f, 3f))
                    { Rotation = runwayRot },
            };
            // Set the first knot's outgoing tangent to align with the aircraft's current heading.
            fixedKnots[0].TangentOut = math.forward() *
                                       math.distance(fixedKnots[0].Position, (float3)lineupBasePos) * 0.5f;

            var backtrackKnots = new List<BezierKnot>();
            backtrackKnots.AddRange(fixedKnots);
            backtrackPath.ForEach(point =>
            {
                var backtrackKnot = new BezierKnot(new float3(point.position.x, 0f, point.position.z))
                {
                    Rotation = point.rotation,
                };
                backtrackKnots.Add(backtrackKnot);
            });

            spline.Knots = backtrackKnots;
            // AutoSmooth is set on every knot after the knots are installed.
            spline.SetTangentMode(TangentMode.AutoSmooth);

            splineLength = container.Spline.GetLength();
            splinePath = container;
            SetAnchorChord(aircraft);

            splineLerpT = 0f;
            taxiPositionAndHold = new WorldPosition(backtrackFinalPos, logicController.PlayerData);
            return go;
        }

        /// <summary>
        /// Builds a forward lineup spline. It prefers a node route along the taxiway and falls back
        /// to a three-knot curve, then sets the hold target at the end of the entry. It returns
        /// without building when pathing or the runway is missing.
        /// </summary>
        public void GenerateTaxiOntoRunwaySpline()
        {
            var airport = aircraft.ReturnClosestAirport();
            if (!airport.airportInstance.Pathing) return;

            var aircraftPos = logicController.transform.position;
            var holdShortPos = RunwayHoldShortPoint != null ? RunwayHoldShortPoint.Position : aircraftPos;
            if (!airport.runwaysById.TryGetValue(RunwayTargetId, out var runway)) return;

            var start = runway.ReturnStartPos(logicController.PlayerData,
                aircraft.AircraftStateFlags.assignedExtendedThreshold);
            var end = runway.ReturnEndPos(logicController.PlayerData);
            // Here the direction runs from start to end, the take-off direction, unlike the
            // backtrack builder.
            var runwayDir = (end - start).normalized;

            var runwayRot = Quaternion.LookRotation(runwayDir, Vector3.up);
            var facingRot = Quaternion.LookRotation(
                PositionUtilities.ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue), Vector3.up);

            // Approach the runway nose first along the taxiway, teeing up on the centreline and
            // holding there for the lineup clearance.
            var calc = airport.airportInstance.Pathing.PathCalculator;
            var tookNodeRoute = TryBuildRunwayEntryPath(calc, runway, start, end, runwayDir,
                aircraftPos, holdShortPos, out var entryPath);

            var pointList = new List<BezierKnot>();
            Vector3 lineupHoldPos;

            if (tookNodeRoute)
            {
                // Knots follow the taxiway nodes and then the centreline points.
                var entryStart = new BezierKnot(new float3(aircraftPos.x, 0f, aircraftPos.z), default, new float3(0f, 0f, 2f)) { Rotation = facingRot };
                // The start tangent points along the heading with half the distance to the first
                // entry point.
                entryStart.TangentOut = math.forward() *
                    math.distance(entryStart.Position, (float3)entryPath[0]) * 0.5f;
                pointList.Add(entryStart);

                for (var i = 0; i < entryPath.Count; i++)
                {
                    var node = entryPath[i];
                    // Each knot faces the next node. The final node uses a point one metre down
                    // the runway, and a zero-length step falls back to the runway rotation.
                    var next = i + 1 < entryPath.Count ? entryPath[i + 1] : node + runwayDir;
                    var knot = new BezierKnot(new float3(node.x, 0f, node.z));
                    var outboundDir = next - node;
                    knot.Rotation = outboundDir.sqrMagnitude > 1e-6f
                        ? Quaternion.LookRotation(outboundDir.normalized, Vector3.up)
                        : runwayRot;
                    pointList.Add(knot);
                }
                // The entry path ends with three centreline points 1.5 m apart, so the hold target
                // sits 0.25 m beyond the last of them.
                lineupHoldPos = entryPath[^1] + runwayDir * 0.25f; // hold on the centreline at the last point
            }
            else
            {
                // Fallback when no node path could be routed along the taxiway: ease in from the
                // aircraft and straight down the centreline.
                var runwayTeeBasePos = TransformUtilities.PointAlongPath(start, end, holdShortPos);
                var aircraftAbeamPos = TransformUtilities.PointAlongPath(start, end, aircraftPos);
                var lineupPos = Vector3.Lerp(holdShortPos, runwayTeeBasePos, 0.75f) + runwayDir * 1.5f;
                var lineupExtension = runwayTeeBasePos + runwayDir * 8f;
                var lineupRot = Quaternion.LookRotation((lineupExtension - holdShortPos).normalized, Vector3.up);

                var entryStart = new BezierKnot(new float3(aircraftPos.x, 0f, aircraftPos.z), default, new float3(0f, 0f, 2f)) { Rotation = facingRot };
                entryStart.TangentOut = math.forward() *
                                        math.distance(entryStart.Position, (float3)aircraftAbeamPos) * 0.5f;
                pointList.Add(entryStart);
                pointList.Add(new BezierKnot(new float3(lineupPos.x, 0f, lineupPos.z), new float3(0f, 0f, 2f), new float3(0f, 0f, 3f)) { Rotation = lineupRot });
                pointList.Add(new BezierKnot(new float3(lineupExtension.x, 0f, lineupExtension.z), new float3(0f, 0f, -2.5f), new float3(0f, 0f, 5f)) { Rotation = runwayRot });
                lineupHoldPos = runwayTeeBasePos + runwayDir * 8.25f;
            }

            var go = new GameObject($"Spline_{aircraft.FlightPlan.planCallsign}-{aircraft.AircraftData.IcaoType}");
            go.transform.SetParent(aircraft.SplineHolder);
            go.transform.localPosition = Vector3.zero;
            var container = go.AddComponent<SplineContainer>();
            var updater = go.AddComponent<FlightSplineUpdater>();
            updater.Sync(logicController.CommonData, container);
            updater.SetElevationOffset(CurrentAirport?.elevationFeet ?? 0);
            // Reposition is called only in this builder, after elevation is set.
            updater.Reposition();
            var spline = container[0];

            spline.Knots = pointList;

            // The node route smooths all knots, then resets knot 0 to Continuous and rewrites it
            // to bring back its heading tangent. The fallback keeps every explicit tangent in
            // Continuous mode.
            if (tookNodeRoute)
            {
                spline.SetTangentMode(TangentMode.AutoSmooth);
                spline.SetTangentMode(0, TangentMode.Continuous);
                spline.SetKnot(0, pointList[0]); // restore the aircraft-facing start-direction tangent
            }
            else
            {
                spline.SetTangentMode(TangentMode.Continuous);
            }

            splineLength = container.Spline.GetLength();
            splinePath = container;
            SetAnchorChord(aircraft);

            splineLerpT = 0f;
            taxiPositionAndHold = new WorldPosition(lineupHoldPos, logicController.PlayerData);
        }

        /// <summary>
        /// Builds the on-surface path an aircraft follows to reach a runway centreline-aligned entry
        /// point: down the taxiway, then onto the centreline.
        /// Returns false when no path could be routed (caller falls back to a straight plot).
        /// </summary>
        private bool TryBuildRunwayEntryPath(TaxiPathCalculator calc, RunwayDetails runway, Vector3 runwayStart,
            Vector3 runwayEnd, Vector3 runwayDir, Vector3 aircraftPos, Vector3 useStartPos, out List<Vector3> entryPath)
        {
            // The tee is the centreline point abeam the hold short (useStartPos). The first
            // attempt targets 8 m past it so the aircraft drives forward onto the runway. Only a
            // fold-back failure triggers a retry at the tee itself; other failures return false.
            entryPath = null;
            if (calc == null) return false;

            var tee = TransformUtilities.PointAlongPath(runwayStart, runwayEnd, useStartPos);

            // Prefer a target past the tee so the aircraft enters by driving forward.
            if (TryBuildEntryForTarget(calc, runwayStart, runwayEnd, runwayDir, aircraftPos, useStartPos,
                    tee + runwayDir * 8f, out entryPath, out var reversed)) return true;

            // The route doubled back: plot the crossing straight to the runway at the tee instead.
            if (reversed && TryBuildEntryForTarget(calc, runwayStart, runwayEnd, runwayDir, aircraftPos,
                    useStartPos, tee, out entryPath, out _))
            {
                EventLogger.Log($"[LineupSpline] {aircraft.FlightPlan?.planCallsign} forward-target route folds back — using direct entry rwy={RunwayTargetId}", false);
                return true;
            }

            entryPath = null;
            return false;
        }

        /// <summary>Plots the runway-aligned entry route to a specific target; validates the result.</summary>
        private bool TryBuildEntryForTarget(TaxiPathCalculator calc, Vector3 runwayStart, Vector3 runwayEnd,
            Vector3 runwayDir, Vector3 aircraftPos, Vector3 useStartPos, Vector3 lineupTarget,
            out List<Vector3> entryPath, out bool reversed)
        {
            // Plans from the hold short, not the aircraft, to the target using shortest-path
            // search with no issued crossings. It then trims, checks and reshapes the route into
            // drive points. reversed is true only when the final fold-back check fails.
            entryPath = null;
            reversed = false;

            var readback = calc.ReturnTaxiReadback(
                useStartPos, lineupTarget,
                RunwayTargetId, new List<string>(),
                TaxiDirection.Outgoing, AircraftFacing,
                false, false, true, false,
                TaxiPathCalculator.PathingSearchType.ShortestPath);
            var route = readback?.taxiPointPath;
            if (route == null || route.Count < 2) return false;

            // Leading nodes that are not ahead of the aircraft are dropped.
            var points = new List<Vector3>(route.Count);
            foreach (var node in route)
            {
                if (node == null) continue;
                var nodePos = node.Position;
                // Leading nodes are skipped until one lies more than 0.1 m ahead along the facing;
                // every node after that is kept.
                if (points.Count != 0 || Vector3.Dot(nodePos - aircraftPos, AircraftFacing) > 0.1f)
                    points.Add(nodePos);
            }

            // Only routes of 2 to 20 kept nodes are accepted.
            if (points.Count < 2) return false;
            if (points.Count > 20) return false;

            // Distance travelled against the runway direction.
            var backtrack = 0f;
            var prev = useStartPos;
            foreach (var p in points)
            {
                var seg = p - prev;
                // Only motion against the runway direction counts. A 10 m segment opposite
                // runwayDir adds 10; forward or sideways segments add nothing. The total is only
                // logged.
                backtrack += Mathf.Max(0f, -Vector3.Dot(seg, runwayDir));
                prev = p;
            }

            // First node behind our facing means the aircraft would swing around to reach it.
            var toFirst = points[0] - aircraftPos;
            if (toFirst.sqrMagnitude > 1e-6f &&
                Vector3.Angle(toFirst, AircraftFacing) > 135f) return false;

            // The first node within 0.5 m of its own centreline projection marks where the route
            // reaches the runway; a route that never does is rejected.
            var onClStart = -1;
            for (var i = 0; i < points.Count; i++)
            {
                if (Vector3.Distance(points[i], TransformUtilities.PointAlongPath(runwayStart, runwayEnd, points[i])) < 0.5f)
                {
                    onClStart = i;
                    break;
                }
            }
            if (onClStart < 0) return false;

            // The first centreline node from which the route runs along the runway direction.
            var switchIdx = onClStart;
            // Scans the run of centreline nodes for the first whose next segment lies within about
            // 25.8° of the runway direction (cosine > 0.9). The last node counts as aligned.
            // Leaving the centreline ends the scan, and switchIdx stays at onClStart.
            for (var i = onClStart; i < points.Count; i++)
            {
                if (Vector3.Distance(points[i], TransformUtilities.PointAlongPath(runwayStart, runwayEnd, points[i])) >= 0.5f) break;
                var pointDir = i + 1 < points.Count ? points[i + 1] - points[i] : runwayDir;
                if (pointDir.sqrMagnitude > 1e-6f && Vector3.Dot(pointDir.normalized, runwayDir) > 0.9f)
                {
                    switchIdx = i;
                    break;
                }
            }

            // Nodes after the switch are discarded and replaced by three points 1.5, 3 and 4.5 m
            // down the centreline from the projected switch node.
            var drivePts = points.GetRange(0, switchIdx + 1);
            var switchPoint = TransformUtilities.PointAlongPath(runwayStart, runwayEnd, points[switchIdx]);
            for (var i = 1; i <= 3; i++)
                drivePts.Add(switchPoint + runwayDir * (1.5f * i));

            // Reject a route that folds back on itself.
            var cursor = aircraftPos;
            var lastDir = Vector3.zero;
            var hasDir = false;
            foreach (var p in drivePts)
            {
                var dir = p - cursor;
                if (dir.sqrMagnitude < 0.0001f) continue;
                if (hasDir && Vector3.Angle(lastDir, dir) > 135f)
                {
                    reversed = true;
                    return false;
                }
                lastDir = dir;
                hasDir = true;
                cursor = p;
            }

            entryPath = drivePts;
            EventLogger.Log($"[LineupSpline] {aircraft.FlightPlan?.planCallsign} node lineup OK rwy={RunwayTargetId} nodes={points.Count} onClStart={onClStart} switchIdx={switchIdx} knots={drivePts.Count} backtrack={backtrack:F1}", false);
            return true;
        }

        /// <summary>
        /// Returns the raw spline-local position at t, without the anchor transform
        /// EvaluatePosition applies, or Vector3.zero when no spline exists.
        /// </summary>
        public Vector3 ReturnPositionAlongSpline(float t)
        {
            if (splinePath == null) return Vector3.zero;

            SplineUtility.Evaluate(splinePath.Spline, t, out var pos, out _, out _);
            return pos;
        }

        /// <summary>
        /// Heading opposite the tangent, so the nose points away from the direction of travel while
        /// reversing.
        /// </summary>
        private void RotateToTangentInverted(Vector3 tangent)
        {
            var heading = PositionUtilities.ReturnHeadingFromVector(
                (Quaternion.LookRotation(-tangent, Vector3.up) * Vector3.forward), 0);
            aircraft.AircraftData.SetHeadingTrue(heading);
            aircraft.AircraftData.SetHeadingMagnetic(heading);
        }

        private void RotateToTangent(Vector3 tangent)
        {
            var heading = PositionUtilities.ReturnHeadingFromVector(
                (Quaternion.LookRotation(tangent, Vector3.up) * Vector3.forward), 0);
            aircraft.AircraftData.SetHeadingTrue(heading);
            aircraft.AircraftData.SetHeadingMagnetic(heading);
        }

        /// <summary>
        /// Builds a new coordinate from the aircraft anchor's latitude and longitude at spline
        /// build time, for later evaluations to use as reference.
        /// </summary>
        private void SetAnchorChord(Aircraft aircraft)
        {
            anchorCoord = new WorldCoordinate(aircraft.AnchorCoord.latitude,
                aircraft.AnchorCoord.longitude);
        }

        /// <summary>
        /// Needs a non-null splinePath. Only the position is moved into world space; tangent and up
        /// stay in spline-local space. Callers in this class ignore the returned flag.
        /// </summary>
        private bool EvaluatePosition(WorldCoordinate worldCoord, float t, out Vector3 pos,
            out Vector3 tangent, out Vector3 up)
        {
            var evaluated = SplineUtility.Evaluate(splinePath.Spline, t, out var localPos,
                out var localTangent,
                out var localUp);
            pos = TransformUtilities.TransformPosition(anchorCoord, worldCoord, localPos);
            tangent = localTangent;
            up = localUp;

            return evaluated;
        }

        public void DestroySpline()
        {
            // The Unity null check treats a destroyed container as missing. Otherwise the
            // container's GameObject is passed to the logic controller for destruction, and the
            // splinePath field is not cleared here.
            if (!splinePath) return;
            logicController.DestroyObjects(new List<GameObject> { splinePath.gameObject });
        }
    }
}
