/*
 * Drives a pushback tug for an AI aircraft from spawn to despawn. SpawnTug places a tug instance
 * ahead of the aircraft along its heading, and Sync stores the aircraft's spline and derives the
 * offsets and durations that later states read. SetPushbackState runs each state's entry actions:
 * it resets timers, changes the sim engine state and builds the return spline. Update then calls
 * the tick method for the current state every frame. Positions are worked out in X and Z, and the
 * height is copied from the aircraft on every write.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;

public class AIAircraftPushbackTugController : MonoBehaviour
{
    /// <summary>
    /// States listed in run order; the code advances MoveToAircraft, WaitDisconnectTug and
    /// MoveAwayFromAircraft by itself, while leaving Idle and SyncPositionToAircraft needs an
    /// outside call to SetPushbackState.
    /// </summary>
    public enum PushbackState
    {
        Idle,
        MoveToAircraft,
        SyncPositionToAircraft,
        WaitDisconnectTug,
        MoveAwayFromAircraft,
        AwaitDespawn
    }

    [SerializeField] private Aircraft aircraft;
    [SerializeField] private PushbackTugController pushbackTugPrefab;
    [SerializeField] private CommonData commonData;
    /// <summary>
    /// Seconds the tug lingers after entering AwaitDespawn before it destroys itself.
    /// </summary>
    private const float timeToDespawn = 60f;
    private float moveFromDuration;
    private PushbackState pushbackState;
    private PushbackTugController tugInstance;
    public bool tugSpawnedFlag;
    private SplineContainer aircraftSplinePath;
    private SplineContainer tugSplinePath;
    /// <summary>
    /// The wheel offset as a fraction of the aircraft spline's length, e.g. offsetUnits 0.4 on a
    /// 20-unit spline gives 0.02.
    /// </summary>
    private float splineOffset;
    private float offsetUnits;
    /// <summary>
    /// Spline parameter the tug last followed; in MoveAwayFromAircraft it is the start point of the
    /// eased return.
    /// </summary>
    private float followAircraftT;
    private float fromWheelOffsetMeters;
    private Action tugConnectedCallback;
    public bool IsTugSequenceComplete { get; private set; }
    /// <summary>
    /// Time.time captured on entry to the timed states, so every tick measures elapsed time from
    /// it.
    /// </summary>
    private float deltaTimer;
    /// <summary>
    /// Set once a sim injection is requested, so no second request is made while it is pending.
    /// </summary>
    private bool tugPendingSim;
    /// <summary>
    /// Frozen position that SetWorldPosition holds the tug at in Idle, WaitDisconnectTug and
    /// AwaitDespawn.
    /// </summary>
    private WorldPosition idleWorldPos;
    private WorldPosition spawnWorldPos;
    public bool DoDisconnectReadyFlag { get; private set; }
    private TrafficAI.TrafficTaxiProfile TaxiProfile
    {
        get
        {
            return aircraft.AILogicController.TaxiProfile;
        }
    }

    public void SpawnTug()
    {
        // Spawning is one-shot; later calls keep the existing instance.
        if (tugSpawnedFlag)
        {
            return;
        }

        // ParkingOffsetX is converted from feet to meters (0.3048) before the extra offset is
        // added.
        float nosewheelComp = aircraft.AircraftData.ParkingOffsetX * 0.3048f + aircraft.AircraftPerformanceData.tugExtraOffset;
        // The extra offset added above is subtracted again here: ParkingOffsetX 10 ft and
        // tugParkOffset 20 give 3.048 + 20 = 23.048 meters, and offsetUnits becomes 0.4048 when
        // the extra offset is 0.
        fromWheelOffsetMeters = aircraft.AircraftPerformanceData.tugParkOffset + nosewheelComp - aircraft.AircraftPerformanceData.tugExtraOffset;
        offsetUnits = nosewheelComp * 0.1f;
        var spawnInfo = ReturnAircraftStartOffsetPosition();
        var spawnPos = spawnInfo.Item1;
        var spawnRot = spawnInfo.Item2;
        tugInstance = Instantiate(pushbackTugPrefab, spawnPos, spawnRot);
        tugInstance.gameObject.name = "Tug_" + aircraft.gameObject.name;
        tugInstance.tugModel = aircraft.AircraftPerformanceData.tug;
        tugInstance.transform.SetParent(aircraft.AircraftData.TrafficManager.trafficTugHolder, worldPositionStays: true);
        idleWorldPos = new WorldPosition(tugInstance.transform.position, aircraft.CommonData.PlayerData);
        // Both snapshots start equal; spawnWorldPos later becomes the first knot of the return
        // spline, while idleWorldPos is overwritten in later states.
        spawnWorldPos = new WorldPosition(tugInstance.transform.position, aircraft.CommonData.PlayerData);
        tugSpawnedFlag = true;
    }

    /// <summary>
    /// Must be called before the tug follows the aircraft, since the sync and return ticks read the
    /// stored spline and duration.
    /// </summary>
    public void Sync(SplineContainer splinePath, Action OnTugConnected)
    {
        aircraftSplinePath = splinePath;
        tugConnectedCallback = OnTugConnected;
        float totalAircraftSplineLength = splinePath.CalculateLength();
        splineOffset = offsetUnits / totalAircraftSplineLength;
        // Return time is spline length over speed scaled by 0.1, e.g. length 50 at 5 m/s gives 50
        // / 0.5 = 100 seconds.
        moveFromDuration = totalAircraftSplineLength / (TaxiProfile.TugSpeedMetersPerSecond * 0.1f);
    }

    public void SetPushbackState(PushbackState state)
    {
        // Repeating the current state is ignored so its timer and entry actions are not re-run.
        if (pushbackState == state)
        {
            return;
        }

        // The connected callback fires on leaving MoveToAircraft, whatever the next state is.
        if (pushbackState == PushbackState.MoveToAircraft)
        {
            tugConnectedCallback?.Invoke();
        }

        pushbackState = state;

        switch (pushbackState)
        {
            case PushbackState.Idle:
                break;
            case PushbackState.MoveToAircraft:
                deltaTimer = Time.time;
                // Only a tug that the sim has assigned a positive object id gets the engine state
                // change.
                if (tugInstance && tugInstance.tugObjectId > 0)
                {
                    aircraft.AircraftData.TrafficInjector.AircraftEngineStateChange(tugInstance.tugObjectId, 1, true);
                }
                break;
            case PushbackState.WaitDisconnectTug:
                // The tug's current position is frozen so it stays put while disconnecting.
                idleWorldPos = new WorldPosition(tugInstance.transform.position, aircraft.CommonData.PlayerData);
                deltaTimer = Time.time;
                DoDisconnectReadyFlag = false;
                break;
            case PushbackState.MoveAwayFromAircraft:
                // Builds a fresh spline for the return trip from a copy of the aircraft's current
                // path knots.
                GameObject tugOffsetObj = new GameObject($"TugSpline_{aircraft.FlightPlan.planCallsign}-{aircraft.AircraftData.IcaoType}");
                tugOffsetObj.transform.SetParent(aircraft.SplineHolder);
                // The new container shares the aircraft path's X and Z origin so the copied local
                // knot positions line up.
                tugOffsetObj.transform.position = aircraft.AILogicController.SplineController.SplinePath.transform.position.ReturnWith(y: 0f);
                SplineContainer tugPathContainer = tugOffsetObj.AddComponent<SplineContainer>();
                Spline tugSpline = tugPathContainer.Spline;

                var knots = aircraft.AILogicController.SplineController.SplinePath.Spline.Knots.ToList();
                var last = new BezierKnot();

                // The last knot becomes the tug's current position in the new container's local
                // space.
                Vector3 tugEndPos = tugOffsetObj.transform.InverseTransformPoint(tugInstance.transform.position).ReturnWith(y: 0f);
                last.Position = tugEndPos;
                knots[knots.Count - 1] = last;

                // Point one unit behind the tug; it becomes the knot before the end and sets the
                // path's bend near the tug.
                Vector3 tugDir = (tugInstance.transform.position + (-tugInstance.transform.forward)).ReturnWith(y: 0f);
                tugDir = tugOffsetObj.transform.InverseTransformPoint(tugDir);

                Vector3 aircraftPathEndDir = tugOffsetObj.transform.InverseTransformPoint(aircraft.transform.position.ReturnWith(y: 0f));
                Vector3 toAircraftDir = (aircraftPathEndDir - tugEndPos).normalized;

                List<int> removeIndex = new List<int>();

                // Interior knots within about 60 degrees (dot above 0.5 on unit vectors) of the
                // tug-to-aircraft direction are dropped so the path does not run back through the
                // aircraft.
                for (var i = 1; i < (knots.Count - 1); i++)
                {
                    var knot = knots[i];
                    Vector3 cp = ((Vector3)knot.Position - tugEndPos).normalized;

                    if (Vector3.Dot(toAircraftDir, cp) > 0.5f)
                    {
                        removeIndex.Add(i);
                    }
                }

                // Indices are removed from the highest down so earlier indices stay valid.
                for (var i = (removeIndex.Count - 1); i >= 0; i--)
                {
                    knots.RemoveAt(removeIndex[i]);
                }

                var extraKnot = new BezierKnot();
                extraKnot.Position = tugDir;
                knots.Insert(knots.Count - 1, extraKnot);

                // The first knot becomes the spawn position, so the path ends where the tug first
                // appeared.
                var first = new BezierKnot();
                Vector3 worldPosMetersDelta = spawnWorldPos.Position.ReturnWith(y: 0f);
                Vector3 tugStartPos = tugOffsetObj.transform.InverseTransformPoint(worldPosMetersDelta);
                first.Position = tugStartPos;
                knots[0] = first;
                tugSpline.Knots = knots;
                tugSpline.SetTangentMode(TangentMode.AutoSmooth);
                tugSplinePath = tugPathContainer;
                // Starting at 1 makes the return ease from the spline's end (the tug) back toward
                // 0 (the spawn point).
                followAircraftT = 1f;
                deltaTimer = Time.time;
                break;
            case PushbackState.SyncPositionToAircraft:
                DoDisconnectReadyFlag = true;
                break;
            case PushbackState.AwaitDespawn:
                deltaTimer = Time.time;
                if (tugInstance && tugInstance.tugObjectId > 0)
                {
                    aircraft.AircraftData.TrafficInjector.AircraftEngineStateChange(tugInstance.tugObjectId, 1, false);
                }
                break;
        }
    }

    private void OnTickMoveToAircraft()
    {
        Vector3 targetPos = ReturnAircraftWheelOffsetPosition();
        // Both ends of the lerp are recomputed each frame, so the tug tracks the aircraft if it
        // moves while approaching.
        float moveT = Mathf.Clamp01((Time.time - deltaTimer) / TaxiProfile.TugMoveToDuration);
        float speedDelta = TaxiProfile.TugMoveToSpeedCurve.Evaluate(moveT);
        Vector3 setPos = Vector3.Lerp(ReturnAircraftStartOffsetPosition().Item1, targetPos, speedDelta);
        SetPosition(setPos);

        if (moveT >= 1f)
        {
            // Leaving this state also fires the connected callback inside SetPushbackState.
            SetPushbackState(PushbackState.SyncPositionToAircraft);
        }
    }

    private void OnTickSyncPositionToAircraft()
    {
        // Without a spline from Sync there is nothing to follow, so the tug is removed.
        if (!aircraftSplinePath)
        {
            RemoveTug();
            return;
        }

        SetPosition(ReturnAircraftWheelOffsetPosition());
        float splineT = aircraft.AILogicController.SplineController.SplineLerpT;
        // Heading lags the aircraft by splineOffset, e.g. SplineLerpT 0.5 and offset 0.02 give
        // 0.48, clamped to 0..1.
        followAircraftT = Mathf.Clamp01(splineT - splineOffset);
        aircraftSplinePath.Evaluate(followAircraftT, out var _, out var tan, out var _);
        Quaternion lookRot = Quaternion.LookRotation(tan, Vector3.up);
        tugInstance.transform.rotation = lookRot;
    }

    private void OnTickWaitDisconnectTug()
    {
        SetWorldPosition();
        // After TugDisconnectDuration seconds the tug starts moving away.
        float moveDelta = Mathf.Clamp01((Time.time - deltaTimer) / TaxiProfile.TugDisconnectDuration);

        if (moveDelta >= 1f)
        {
            SetPushbackState(PushbackState.MoveAwayFromAircraft);
        }
    }

    private void OnTickMoveFromAircraft()
    {
        // If either spline is gone the sequence is ended at once and the tug is removed.
        if (!tugSplinePath || !aircraftSplinePath)
        {
            if (tugSplinePath)
            {
                Destroy(tugSplinePath.gameObject);
            }
            IsTugSequenceComplete = true;
            RemoveTug();
            return;
        }

        float rawT = Mathf.Clamp01((Time.time - deltaTimer) / moveFromDuration);
        float clampedT = Mathf.Clamp01(TaxiProfile.TugMoveFromSpeedCurve.Evaluate(rawT));
        // The curve-eased value maps 1 to 0 back onto the spline, e.g. rawT 0.5 eased to 0.25
        // gives Lerp(1, 0, 0.25) = 0.75.
        clampedT = Mathf.Lerp(followAircraftT, 0f, clampedT);

        // Keeps the return spline's origin matched to the aircraft spline's, at height 0.
        tugSplinePath.transform.position = aircraftSplinePath.transform.position.ReturnWith(y: 0f);

        if (rawT >= 1f)
        {
            // The final position is frozen before AwaitDespawn, which restarts the timer.
            idleWorldPos = new WorldPosition(tugInstance.transform.position, aircraft.CommonData.PlayerData);
            SetPushbackState(PushbackState.AwaitDespawn);
            if (tugSplinePath)
            {
                Destroy(tugSplinePath.gameObject);
            }
            IsTugSequenceComplete = true;
            return;
        }

        tugSplinePath.Evaluate(clampedT, out float3 pos, out float3 dir, out _);

        Quaternion lookRot = Quaternion.LookRotation(dir, Vector3.up);
        SetPosition(pos);
        tugInstance.transform.rotation = lookRot;
    }

    private void OnTickAwaitDespawn()
    {
        // Update returns early without a tug instance, so the destroy below runs only while one
        // exists.
        float worldT = (Time.time - deltaTimer);

        if (tugInstance)
        {
            SetWorldPosition();
        }

        if (worldT < timeToDespawn)
        {
            return;
        }

        tugInstance.DestroySelf();
    }

    private (Vector3, Quaternion) ReturnAircraftStartOffsetPosition()
    {
        Vector3 pushDir = PositionUtilities.ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue);
        Quaternion lookRot = Quaternion.LookRotation(-pushDir, Vector3.up);
        // The spawn point lies fromWheelOffsetMeters scaled by 0.1 along the heading, e.g. 23.048
        // gives 2.3048 units, facing back toward the aircraft.
        return (aircraft.transform.position + (pushDir * (fromWheelOffsetMeters * 0.1f)), lookRot);
    }

    private Vector3 ReturnAircraftWheelOffsetPosition()
    {
        Vector3 pushDir = PositionUtilities.ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue);
        // The hookup point uses offsetUnits, which is shorter than the spawn offset by
        // tugParkOffset scaled by 0.1.
        return aircraft.transform.position + (pushDir * offsetUnits);
    }

    private void SetPosition(Vector3 targetPosXZ)
    {
        // Height comes from the aircraft's drawn position at its altitude, so the tug rides at the
        // aircraft's level.
        float yHeight = GizmoUtilities.ReturnGizmoDrawPosition(aircraft.transform.position, aircraft.AircraftData.Altitude).y;
        tugInstance.transform.position = new Vector3(targetPosXZ.x, yHeight, targetPosXZ.z);
    }

    private void SetWorldPosition()
    {
        SetPosition(idleWorldPos.Position);
    }

    public void RemoveTug()
    {
        if (tugInstance)
        {
            tugInstance.DestroySelf();
        }
    }

    private void Update()
    {
        // A destroyed aircraft takes its tug with it.
        if (!aircraft)
        {
            if (tugInstance)
            {
                tugInstance.DestroySelf();
            }
            return;
        }

        if (!tugInstance)
        {
            return;
        }

        if (aircraft.AircraftData.InSim)
        {
            var tugLatLng = TransformUtilities.InverseTransformCoord(tugInstance.transform.position, commonData.PlayerData);
            float tugHeadingDeg = PositionUtilities.ReturnHeadingFromVector(tugInstance.transform.forward);
            // The first frame in the sim only requests injection and skips the state tick.
            if (!tugPendingSim && tugInstance.tugObjectId <= 0)
            {
                aircraft.AircraftData.TrafficInjector.TryInjectTug(
                    aircraft.AircraftPerformanceData.tug,
                    "Tug_" + aircraft.AircraftData.TrafficExternalId,
                    tugLatLng.latitude, tugLatLng.longitude, tugHeadingDeg, tugInstance);
                tugPendingSim = true;
                return;
            }
            else if (tugPendingSim && tugInstance.tugObjectId > 0)
            {
                // Once the sim returns a positive id the pending flag clears.
                tugPendingSim = false;
            }
        }

        switch (pushbackState)
        {
            case PushbackState.Idle:
                if (tugInstance)
                {
                    SetWorldPosition();
                }
                break;
            case PushbackState.MoveToAircraft:
                OnTickMoveToAircraft();
                break;
            case PushbackState.SyncPositionToAircraft:
                OnTickSyncPositionToAircraft();
                break;
            case PushbackState.WaitDisconnectTug:
                OnTickWaitDisconnectTug();
                break;
            case PushbackState.MoveAwayFromAircraft:
                OnTickMoveFromAircraft();
                break;
            case PushbackState.AwaitDespawn:
                OnTickAwaitDespawn();
                break;
        }
    }
}
