/*
 * Every updateInterval seconds, this re-finds the player aircraft's position along its flight
 * path. Without takeoff clearance, it takes the path out of the shared FlightSplineDB. With
 * clearance, it rebuilds the path through a generator coroutine when the aircraft drifts beyond
 * 200 from it, a rebuild is forced, or the generator reports the path stale. isRegenerating blocks
 * overlapping rebuilds until the coroutine's callback loads and re-registers the path. When the
 * telemetry gate is on, state from before the rebuild is saved and compared with the new path.
 */
using UnityEngine;

// A Unity Spline wrapper for aircraft.
public class PlayerAircraftFlightSpline : MonoBehaviour, IAircraftFlightSpline
{
    [SerializeField]private PlayerAircraft playerAircraft;
    // Timer.
    [SerializeField]private float updateInterval;
    [SerializeField]private bool showPlayerSplinePosition;
    /// <summary>
    /// Starts at zero, so the first Update already runs a tick for any positive frame time.
    /// </summary>
    private float updateTimer;
    /// <summary>
    /// Written by SetSplineTFromPosition and compared against 200 in the rebuild test.
    /// </summary>
    private float distToSplinePoint;
    // Player Spline Position
    private readonly FlightSpline flightSpline = new FlightSpline();
    public FlightSpline FlightSpline => flightSpline;
    private Vector3 playerSplinePos = Vector3.zero;
    /// <summary>
    /// Set when a rebuild coroutine starts and cleared by its callback, so only one rebuild runs at
    /// a time.
    /// </summary>
    private bool isRegenerating;

    /// <summary>
    /// Disabling only the component leaves coroutines running, so the flag is cleared only when the
    /// GameObject itself is inactive.
    /// </summary>
    private void OnDisable()
    {
        // Deactivating the GameObject stops the generation coroutine, so its callback never runs.
        if (!gameObject.activeInHierarchy)
            isRegenerating = false;
    }

    private void Update()
    {
        updateTimer -= Time.deltaTime;
        if (updateTimer < 0)
        {
            // Reset rather than accumulated, so overshoot past zero is dropped and ticks drift by
            // up to a frame.
            updateTimer = updateInterval;
            if (!flightSpline.IsEmpty)
            {
                // distToSplinePoint keeps its last value while the path is empty, so the rebuild
                // test below reads a stale distance until a path exists.
                // The player's object stays at the origin; the path is sampled at its altitude, as the path was built.
                playerSplinePos = flightSpline.SetSplineTFromPosition(
                    playerAircraft.AnchorCoord, GizmoUtilities.ReturnGizmoDrawPosition(playerAircraft.transform.position, playerAircraft.AircraftData.Altitude), out distToSplinePoint);
            }

            // Without clearance the path is unregistered each tick and the return skips any
            // rebuild.
            if (!playerAircraft.AircraftStateFlags.hasTakeoffClearance)
            {
                if (!flightSpline.IsEmpty)
                    Singleton<FlightSplineDB>.main.RemoveSpline(flightSpline);
                return;
            }
            
            Singleton<FlightPlanningUtilities>.main.EnsureRuntimePathInSyncBySignature(playerAircraft, flightSpline);
            // isRegenerating is checked first, so the distance, force flag and staleness are not
            // evaluated while a rebuild is pending.
            if (!isRegenerating && (distToSplinePoint > 200 || playerAircraft.AircraftStateFlags.forceSplineRegeneration || FlightSplineGenerator.IsPathStale(flightSpline, playerAircraft)))
            {
                EventLogger.Log("[Spline] Rebuilding Player Spline", false);
                // Unregistered before the rebuild; the callback registers it again.
                if (!flightSpline.IsEmpty)
                    Singleton<FlightSplineDB>.main.RemoveSpline(flightSpline);
                    
                // Captured here so the callback's closure sees the value from before regeneration.
                bool hadOldSpline = !flightSpline.IsEmpty;
                Vector3 preRegenWorldPos = Vector3.zero;
                Vector3 preOldSplineEval = Vector3.zero;
                float preOldSplineT = 0f;
                WorldCoordinate preOldAnchor = default;
                if (hadOldSpline && Debugging.Performance.InjectionTelemetry.Gate)
                {
                    preRegenWorldPos = playerAircraft.transform.position;
                    preOldSplineT = flightSpline.SplineT;
                    preOldAnchor = flightSpline.AnchorCoord;
                    flightSpline.EvaluatePosition(
                        playerAircraft.WorldPosition.worldCoord, out preOldSplineEval, out _, out _);
                }

                // Generation is asynchronous; no further rebuild starts until this callback runs.
                isRegenerating = true;
                StartCoroutine(FlightSplineGenerator.GenerateFlightSplineCoroutine(
                            playerAircraft,
                            playerAircraft.AircraftData.Altitude, false, (splineData) =>
                {
                    isRegenerating = false;
                    flightSpline.Initialize(splineData);
                    Singleton<FlightSplineDB>.main.AddSpline(flightSpline);

                    // The gate is re-read in the callback; if it was off when the rebuild started,
                    // the saved values are still zero and default.
                    if (hadOldSpline && Debugging.Performance.InjectionTelemetry.Gate)
                    {
                        flightSpline.EvaluatePosition(
                            playerAircraft.WorldPosition.worldCoord, out Vector3 evalNew, out _, out _);
                        const float kmhPerUnitSpeed = 10f;
                        // Distances are scaled by ten for the metre log, so a 3.2 gap logs as
                        // 32.0m.
                        float aircraftVsNewM = Vector3.Distance(preRegenWorldPos, evalNew) * kmhPerUnitSpeed;
                        float oldVsNewM = Vector3.Distance(preOldSplineEval, evalNew) * kmhPerUnitSpeed;
                        WorldCoordinate acCoord = playerAircraft.WorldPosition.worldCoord;
                        WorldCoordinate newAnchor = flightSpline.AnchorCoord;
                        Debug.Log("[SplineRegen] PLAYER"
                                 + $"|aircraft->newSpline={aircraftVsNewM:F1}m"
                                 + $"|oldSpline->newSpline={oldVsNewM:F1}m"
                                 + $"|oldT={preOldSplineT:F3}"
                                 + $"|acPos=({acCoord.latitude:F4},{acCoord.longitude:F4})"
                                 + $"|oldAnchor=({preOldAnchor.latitude:F4},{preOldAnchor.longitude:F4})"
                                 + $"|newAnchor=({newAnchor.latitude:F4},{newAnchor.longitude:F4})");
                    }
                }));
            }
        }
    }
}
