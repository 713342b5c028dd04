using System;
using System.Collections.Generic;
using AICommunicationSystem;
using Debugging.Performance;
using FrequencyManagement;
using Pathing;
using Unity.Profiling;
using UnityEngine;
using static AICommunicationSystem.ControllerAI;

namespace TrafficAI
{
    /// <summary>
    /// Central controller for an AI-controlled (non-player) aircraft. Runs the flight state machine, tunes and
    /// communicates with ATC controllers, and drives the aircraft along its flight spline.
    /// </summary>
    public class TrafficLogicController : MonoBehaviour, IAircraftFlightSpline
    {
        /// <summary>
        /// Accessor to the aircraft this logic controller operates on
        /// </summary>
        [SerializeField]
        private Aircraft aircraft;
        public Aircraft Aircraft => aircraft;

        /// <summary>
        /// Event raised to register the aircraft on the taxi map
        /// </summary>
        [SerializeField]
        private AircraftEvent onRegisterTaxiMapAircraft;

        /// <summary>
        /// Event raised to unregister the aircraft from the taxi map
        /// </summary>
        [SerializeField]
        private AircraftEvent onUnregisterTaxiMapAircraft;

        /// <summary>
        /// Event for departing traffic aircraft
        /// </summary>
        [SerializeField]
        private StringEvent onDepartTrafficAircraft;
        
        /// <summary>
        /// Whether or not the scenario is in a post injection aftermath where complex calculations are being done
        /// </summary>
        [SerializeField, Header("Debugging")]
        private bool debugIgnoreComms;
        public bool DebugIgnoreComms => debugIgnoreComms;
        
        /// <summary>
        /// Whether or not to hold the aircraft for debugging
        /// </summary>
        [SerializeField] 
        private bool debugHoldAircraft;
        public bool DebugHoldAircraft => debugHoldAircraft;        
        
        /// <summary>
        /// Debug property to ensure no additional state logic beyond the injected values for transient mass injections
        /// </summary>
        [SerializeField] 
        private bool debugDisableLogicState;
        
        /// <summary>
        /// Whether or not to have an aircraft perform a default missed approach (go around) on landing clearance , and immediately abort the landing
        /// </summary>
        [SerializeField] 
        private bool debugGoAroundOnLanding;

        /// <summary>
        /// Whether or not to have an aircraft perform a default missed approach (go around) on landing clearance , and immediately abort the landing
        /// </summary>
        public bool DebugGoAroundOnLanding => debugGoAroundOnLanding;

        /// <summary>
        /// Sets whether or not the communications are disabled for debugging aircraft
        /// </summary>
        /// <param name="state">true if comms are disabled, false if not</param>
        public void SetDebugIgnoreCommsState(bool state)
        {
            debugIgnoreComms = state;
        }
        
        /// <summary>
        /// Accessor to the common data object, containing information about reservations
        /// </summary>
        [field: SerializeField]
        public CommonData CommonData { get; private set; }

        /// <summary>
        /// Accessor to the player data held by the common data object
        /// </summary>
        public PlayerData PlayerData => CommonData.PlayerData;

        /// <summary>
        /// Accessor to a spline controller used by the traffic logic controller
        /// </summary>
        private TrafficSplineController splineController;
        /// <summary>
        /// Lazily initializes the controller so that callers running before Start still get a
        /// VelocityController. The spline controller is built only once.
        /// </summary>
        public TrafficSplineController SplineController
        {
            get
            {
                if (!initialized)
                {
                    Initialize();
                }
                // Needs VelocityController, which Initialize creates, so the initialize check must
                // come first.
                if (splineController == null) splineController = new TrafficSplineController(this, VelocityController, aircraft);
                return splineController;
            }
        }
        
        /// <summary>
        /// Accessor to a velocity controller for handling smooth velocity
        /// </summary>
        public AircraftVelocityController VelocityController { get; private set; }

        /// <summary>
        /// Accessor to the state of the flight
        /// </summary>
        public FlightState CurrentFlightState => CurrentLogicState == null ? FlightState.None : CurrentLogicState.FlightState;

        /// <summary>
        /// Accessor to the underlying aircraft's simulator external id of the aircraft injected to the sim (i.e. MSFS)
        /// </summary>
        public string AircraftExternalId => aircraft.AircraftData.TrafficExternalId;
        
        /// <summary>
        /// Accessor to the underlying aircraft's current airport the aircraft is most near (whether or not it's taking off, landing, taxiing, is it)
        /// </summary>
        public Airport CurrentAirport => aircraft.ReturnClosestAirport();
        
        /// <summary>
        /// Current process state of the logic controller
        /// </summary>
        [field: SerializeField]
        public TrafficLogicTopStateBase CurrentLogicState { get; private set; }
        
        [field: SerializeField]
        public string Substate { get; set; } = "None";
        
        /// <summary>
        /// The anchor flight spline, tracing the aircraft's reference path on the ground and in the air
        /// </summary>
        public readonly FlightSpline FlightSpline = new();

        FlightSpline IAircraftFlightSpline.FlightSpline => FlightSpline;
        
        /// <summary>
        /// Event for frequency requests
        /// </summary>
        [field: SerializeField]
        public FrequencyManagement.ReturnControllerByCommEvent OnFrequencyRequestByComm { get; private set; }
        
        /// <summary>
        /// Pushback tug controller for this aircraft, if this aircraft needs it
        /// </summary>
        [field: SerializeField]
        public AIAircraftPushbackTugController PushbackTugController { get; private set; }

        /// <summary>
        /// Accessor to check if the player is ready to process logic for this controller class
        /// </summary>
        private bool isReadyProcessLogic;

        /// <summary>
        /// Accessor to the look at position for the axis on taxi
        /// </summary>
        [SerializeField, HideInInspector] private Vector3 lookAheadPos = Vector3.zero;

        /// <summary>
        /// Accessor to the profile config for this aircraft
        /// </summary>
        [SerializeField] private TrafficTaxiProfile taxiProfile;

        /// <summary>
        /// Accessor to the current taxi profile for this aircraft, if using a custom override
        /// </summary>
        public TrafficTaxiProfile TaxiProfile => useDebugTaxiProfile ? debugTaxiProfile : taxiProfile;

        /// <summary>
        /// Accessor to a potential debugging aircraft taxi profile to override the current one for testing
        /// </summary>
        [SerializeField] private bool useDebugTaxiProfile;

        /// <summary>
        /// Accessor to a potential debugging aircraft taxi profile to override the current one for testing
        /// </summary>
        [SerializeField] private TrafficTaxiProfile debugTaxiProfile;

        /// <summary>
        /// The freeze altitude of this aircraft, passed on to the simulator injection.
        ///
        /// Setting to (-1) or any negative number will prevent the freeze
        /// </summary>
        public float freezeAltitude { get; private set; } = -1;
        
        /// <summary>
        /// Accessor to store reservations for constant valuing; prevents repeated scans and operations
        /// </summary>
        public HashSet<RunwayPath> ReservedRunways { get; private set; } = new();

        /// <summary>
        /// Last applied heading, pitch and roll of the aircraft, used to filter out small attitude changes
        /// </summary>
        private float lastHeading = float.NaN; 
        
        private float lastPitch = float.NaN;    

        private float lastRoll = float.NaN;     

        /// <summary>
        /// The rotation the aircraft visuals are smoothed towards
        /// </summary>
        private Quaternion cachedRotTarget = Quaternion.identity;

        /// <summary>
        /// Minimum attitude change in degrees before the rotation target is updated
        /// </summary>
        private const float AttitudeEpsilonDeg = 0.05f;

        /// <summary>
        /// Arms a temporary altitude correction applied in Update while airborne. The argument is
        /// the real surface altitude above mean sea level at liftoff.
        /// </summary>
        public void ArmGroundRefOffset(float realSurfaceMsl)
        {
            // The liftoff reading must be taken from the current transform y before the offset is
            // computed. The drain in Update measures climb relative to this same value.
            groundRefSplineYAtLiftoff = ReturnAltitudeFromY();
            // The offset is the real surface MSL minus the spline-derived altitude. Adding it at
            // liftoff makes the injected altitude match the real surface, and the offset then
            // drains away with climb.
            GroundRefOffset = realSurfaceMsl - groundRefSplineYAtLiftoff;
            GroundRefArmed = true;
        }

        /// <summary>
        /// Resets the offset, the armed flag and the liftoff reading together, so a later
        /// ArmGroundRefOffset starts from a clean state.
        /// </summary>
        public void ClearGroundRefOffset()
        {
            GroundRefOffset = 0f;
            GroundRefArmed = false;
            groundRefSplineYAtLiftoff = 0f;
        }
        
        /// <summary>
        /// This method tries to set the flight state of this aircraft, changing the current logic state
        /// to a process state based on the flight state provided
        /// </summary>
        /// <param name="state">The requested flight state to tilt the current logic state affiliated with this aircraft</param>
        public void PushFlightState(FlightState state)
        {
            // Exit current logic state
            if (CurrentLogicState != null) CurrentLogicState.OnExit();
            
            // Process logic if entering into a logic state other than waiting for spawn
            isReadyProcessLogic = state != FlightState.WaitingForSpawn;

            // Trigger as appropriate
            switch (state)
            {
                case FlightState.WaitingForSpawn:
                    CurrentLogicState = new TrafficWaitingForSpawnState(this);
                    break;
                case FlightState.Parked:
                    CurrentLogicState = new TrafficParkedState(this);
                    break;
                case FlightState.IFRClearance:
                    CurrentLogicState = new TrafficIFRClearanceState(this);
                    break;
                case FlightState.Pushback:
                    CurrentLogicState = new TrafficPushbackState(this);
                    break;
                case FlightState.Taxi:
                    CurrentLogicState = new TrafficTaxiState(this);
                    break;
                case FlightState.Takeoff:
                    CurrentLogicState = new TrafficTakeoffState(this);
                    break;
                case FlightState.Flight:
                    CurrentLogicState = new TrafficFlightState(this);
                    break;
            }
            
            // Enter new state
            if (CurrentLogicState != null) CurrentLogicState.OnEnter();

            // Ensure this aircraft has a gameObject active
            aircraft.SetActiveInGame(true);
        }

        /// <summary>
        /// Sets the look ahead position used while taxiing
        /// </summary>
        /// <param name="pos">The look ahead position</param>
        public void SetLookAheadPosition(Vector3 pos)
        {
            lookAheadPos = pos;
        }

        /// <summary>
        /// Returns AircraftStateFlags.trafficCommunicationComplete once on the Aircraft state to
        /// mark the communications side as complete and all behaviors associated should be "handed off", if any.
        ///
        /// Consume transient lifetime boolean and set false if aircraft should not have behavior attempts
        /// </summary>
        /// <returns></returns>
        public bool ReturnAndConsumeCommunicationComplete()
        {
            // Both flags are cleared together, so the completion is reported as true only once per
            // communication. Later calls return false until a new communication completes.
            var stateFlags = aircraft.AircraftStateFlags;
            var commResult = stateFlags.trafficCommunicationComplete;

            if (commResult)
            {
                stateFlags.trafficCommunicationComplete = false;
                stateFlags.trafficCommunicationStarted = false;
            }

            return commResult;
        }

        /// <summary>
        /// Regenerates the flight spline from the provided data and registers it with the spline database.
        /// An existing spline is replaced and the aircraft is placed onto the new spline unless it is going around.
        /// </summary>
        /// <param name="data">The generated flight spline data</param>
        public void UpdateFlightSpline(FlightSplineGenerator.FlightSplineData data)
        {
            using (InjectionTelemetry.MarkerSplineApply.Auto())
            {
                // Captured before the spline is re-initialized. It decides whether the aircraft is
                // snapped onto the new spline and whether telemetry is logged.
                bool hadSpline = !FlightSpline.IsEmpty;
                Vector3 previousAircraftPos = Vector3.zero;
                Vector3 previousSplinePos = Vector3.zero;
                float previousSplineT = 0f;
                WorldCoordinate previousAnchor = default;

                // Capture the old spline state for regeneration telemetry
                if (hadSpline && InjectionTelemetry.Gate)
                {
                    previousAircraftPos = aircraft.transform.position;
                    previousSplineT = FlightSpline.SplineT;
                    previousAnchor = FlightSpline.AnchorCoord;
                    FlightSpline.EvaluatePosition(aircraft.WorldPosition.worldCoord, out previousSplinePos, out _, out _);
                }

                // The old spline must leave the database before Initialize overwrites it, then it
                // is added back. The same instance is reused, so adding without removing would
                // register it twice.
                if (!FlightSpline.IsEmpty)
                {
                    Singleton<FlightSplineDB>.main.RemoveSpline(FlightSpline);
                }

                FlightSpline.Initialize(data);
                Singleton<FlightSplineDB>.main.AddSpline(FlightSpline);

                // Place the aircraft onto the regenerated spline
                if (hadSpline && !data.isGoAround)
                {
                    aircraft.transform.position = FlightSpline.SetSplineTFromPosition(aircraft.AnchorCoord, aircraft.transform.position, out _);
                }

                if (hadSpline && InjectionTelemetry.Gate)
                {
                    FlightSpline.EvaluatePosition(aircraft.WorldPosition.worldCoord, out Vector3 newSplinePos, out _, out _);

                    // Distances are logged in meters at 10 per scene unit. This matches
                    // ReturnAltitudeFromY, where 0.1 unit is 1 meter.
                    const float unitsToMeters = 10f;
                    float aircraftToNewSpline = Vector3.Distance(previousAircraftPos, newSplinePos) * unitsToMeters;
                    float oldToNewSpline = Vector3.Distance(previousSplinePos, newSplinePos) * unitsToMeters;
                    WorldCoordinate aircraftCoord = aircraft.WorldPosition.worldCoord;
                    WorldCoordinate newAnchor = FlightSpline.AnchorCoord;
                    string callsign = aircraft != null && aircraft.FlightPlan != null ? aircraft.FlightPlan.planCallsign : "?";

                    Debug.Log("[SplineRegen] " + callsign +
                              $"|aircraft->newSpline={aircraftToNewSpline:F1}m" +
                              $"|oldSpline->newSpline={oldToNewSpline:F1}m" +
                              $"|oldT={previousSplineT:F3}" +
                              $"|acPos=({aircraftCoord.latitude:F4},{aircraftCoord.longitude:F4})" +
                              $"|oldAnchor=({previousAnchor.latitude:F4},{previousAnchor.longitude:F4})" +
                              $"|newAnchor=({newAnchor.latitude:F4},{newAnchor.longitude:F4})");
                }
            }
        }

        /// <summary>
        /// Removes the flight spline from the spline database and clears it
        /// </summary>
        public void ClearFlightSpline()
        {
            Singleton<FlightSplineDB>.main.RemoveSpline(FlightSpline);
            FlightSpline.Clear();
        }

        private float groundRefSplineYAtLiftoff;
        private const float GroundRefRampFeet = 1500f;
        
        public float GroundRefOffset { get; private set; }
        public bool GroundRefArmed { get; private set; }

        /// <summary>
        /// Updates the logic of the aircraft.
        /// </summary>
        private void Update()
        {
            // Return earlier if should not be updated
            if (!isReadyProcessLogic)
            {
                return;
            }

            using (InjectionTelemetry.MarkerInjectUpdate.Auto())
            {
                // Standard behaviors
                float currentHeading = aircraft.AircraftData.HeadingTrue;
                float currentPitch = aircraft.AircraftData.Pitch;
                float currentRoll = aircraft.AircraftData.Roll;

                // Handling for attitude updates, including threshold mechanism to prevent noisy rotations on SimData
                if (float.IsNaN(lastHeading) ||
                    Mathf.Abs(currentHeading - lastHeading) > AttitudeEpsilonDeg ||
                    Mathf.Abs(currentPitch - lastPitch) > AttitudeEpsilonDeg ||
                    Mathf.Abs(currentRoll - lastRoll) > AttitudeEpsilonDeg)
                {
                    // Update rotation and positional values for smooting lerp
                    cachedRotTarget = Quaternion.Euler(currentPitch, currentHeading, currentRoll);
                    
                    lastHeading = currentHeading;
                    lastPitch = currentPitch;
                    lastRoll = currentRoll;
                }

                // cachedRotTarget is calculated by threshold check >=0.05f angular attitude change on current
                Quaternion targetRotation = Quaternion.Slerp(aircraft.TrafficVisuals.transform.localRotation, cachedRotTarget, Time.deltaTime * 50);
                
                aircraft.TrafficVisuals.transform.rotation = targetRotation;
                // The transform follows WorldPosition before the logic tick. Any move the tick
                // makes to the transform is written back into the world coordinate further down in
                // the same frame.
                aircraft.transform.position = aircraft.WorldPosition.Position;

                // null state logic if not re-ready
                if (CurrentLogicState != null)
                {
                    // Process logic unless parked or logic is disabled for debugging
                    if (CurrentLogicState.FlightState != FlightState.Parked && !debugDisableLogicState)
                    {
                        using (InjectionTelemetry.MarkerLogicOnTick.Auto())
                        {
                            CurrentLogicState.OnTick();
                        }
                    }
                    
                    // Calculate ground tracking speed
                    if (CurrentLogicState.FlightState != FlightState.Parked && Aircraft.AircraftData.IsOnGround && !aircraft.AircraftStateFlags.splineRegnerating)
                    {
                        VelocityController.CalculateSpeedKnotsOnGround();
                    }

                    // Update state worldCoord when position is changed, instead of AircraftData.latitude/longitude
                    aircraft.WorldPosition.SetWorldCoordToPosition(aircraft.transform.position);

                    // Update the altitude from the spline while airborne
                    if (!aircraft.AircraftData.IsOnGround && !debugDisableLogicState && !aircraft.AircraftStateFlags.splineRegnerating && !aircraft.AircraftStateFlags.groundFlareActive)
                    {
                        // Create a freeze altitude near the ground if none is set
                        if (aircraft.AircraftData.SimAltitudeAboveGround >= 0 && aircraft.AircraftData.SimAltitudeAboveGround <= 2f && freezeAltitude < 0)
                        {
                            freezeAltitude = aircraft.AircraftData.Altitude;
                        }

                        // Injection
                        float currentAltitude = ReturnAltitudeFromY();

                        // Drain ground ref offset toward 0 as aircraft climbs above ground ref reading
                        if (GroundRefArmed)
                        {
                            // The offset fades out linearly over GroundRefRampFeet of climb after
                            // liftoff. For example, an offset of 200 ft at a 750 ft climb has a
                            // drain factor of 0.5, so 100 ft is added. At 1500 ft or more the
                            // factor is 0 and the offset is cleared.
                            float deltaSinceLiftoff = currentAltitude - groundRefSplineYAtLiftoff;
                            // Clamp01 keeps the factor in the range 0 to 1. A descent below the
                            // liftoff reading gives a negative delta, which clamps to a factor of
                            // 1, so the full offset is applied.
                            float drainFactor = 1f - Mathf.Clamp01(deltaSinceLiftoff / GroundRefRampFeet);
                            if (drainFactor <= 0f)
                            {
                                ClearGroundRefOffset();
                            }
                            else
                            {
                                // Apply the remaining ground ref offset to the spline altitude
                                currentAltitude += GroundRefOffset * drainFactor;
                            }
                        }

                       aircraft.AircraftData.SetAltitude(currentAltitude);
                    }
                    
                    // Ground speed calculation
                    aircraft.AircraftData.CalculateGroundSpeedDifferential(PlayerData.ambientWindDirection, PlayerData.ambientWindVelocity, PlayerData.altitude);

                    // Aircraft ground velocity/altitude fetch
                    if (aircraft.AircraftData.InSim)
                    {
                        // Cache allows for once per second interval while controlling multi-frame a/c
                        if (Time.time >= nextUpdateTime && !(aircraft.AILogicController.CurrentLogicState is TrafficParkedState))
                        {
                            // Query simulator aircraft velocity/altitude status
                            SimObjectData baseData =
                                aircraft.AircraftData.TrafficInjector.GetTrafficData(aircraft.AircraftData.SimObjectId);
                            // A default struct means the simulator returned no data. Skipping it
                            // keeps the previous ground and plane altitudes instead of writing
                            // zeros.
                            if (!baseData.Equals(default(SimObjectData)))
                            {
                                aircraft.AircraftData.SetGroundAltitude((float)baseData.groundAltitude);
                                aircraft.AircraftData.SetSimPlaneAltitude((float)baseData.planeAltitude);
                                aircraft.AircraftData.SetSimGroundVelocity((int)baseData.groundVelocity);
                            }

                            // The timer advances even when the query returned nothing, so a
                            // failing query is retried about once per second, not every frame.
                            nextUpdateTime = Time.time + 1f;
                        }
                        
                        // Inject aircraft to sim position and ground velocity
                        using (InjectionTelemetry.MarkerInjectPerAircraft.Auto())
                        {
                            InjectionTelemetry.RecordInjection(aircraft.AircraftData.SimObjectId);
                            aircraft.AircraftData.TrafficInjector.UpdateAircraft(
                                aircraft.AircraftData.SimObjectId,
                                aircraft,
                                false,
                                freezeAltitude);
                        }
                    }

                    Debugging.Performance.AircraftTrackCapture.RecordIfMatch(
                        aircraft.FlightPlan?.planCallsign,
                        aircraft.WorldPosition.worldCoord,
                        aircraft.AircraftData.AirSpeedKnots,
                        aircraft.AircraftData.Altitude);
                }
            }

        }

        private float nextUpdateTime;

        /// This property gets whether a controller is currently present and has in the past or is currently communicating
        /// with the player's character
        public bool IsTunedControllerCommunicatingWithUs()
        {
            ControllerAI controllerAI = aircraft.TunedControllerAI;
            if (controllerAI == null)
            {
                return false;
            }

            return controllerAI.State == AIState.Communicating &&
                   controllerAI.StateMachine.CommunicatingAircraft == aircraft;
        }

        /// <summary>
        /// Try to tune to clearance delivery frequency, if the instructed airport has one.
        /// </summary>
        /// <returns>True if successful, false if not</returns>
        public bool TryTuneClearance()
        {
            var hasClearance = CurrentAirport.hasClearanceFrequency;
            // Falls back to ground when the airport has no clearance delivery frequency.
            return TryTuneController(hasClearance ? Frequency.Clearance : Frequency.Ground);
        }

        /// <summary>
        /// Try to tune to ground frequency, if the instructed airport has one.
        /// </summary>
        /// <returns>True if successful, false if not</returns>
        public bool TryTuneGround()
        {
            var hasGround = CurrentAirport.hasGroundFrequency;
            // Falls back to tower when the airport has no ground frequency.
            return TryTuneController(hasGround ? Frequency.Ground : Frequency.Tower);
        }

        /// <summary>
        /// Try to tune to tower frequency, if the instructed airport has one.
        /// </summary>
        /// <returns>True if successful, false if not</returns>
        public bool TryTuneTower()
        {
            // No tower frequency available
            if (!CurrentAirport.hasTowerFrequency)
            {
                return false;
            }
            
            // Already tuned to tower
            if (aircraft.TunedControllerAI?.CommDetails.frequency == Frequency.Tower)
            {
                return true;
            }
            
            // No tower active
            if (!CurrentAirport.hasTowerFrequency)
            {
                return false;
            }
            
            return TryTuneController(Frequency.Tower);
        }

        /// <summary>
        /// Try to tune to departure frequency, if the instructed airport has one
        ///
        /// If airport does not have one, try to tune to center controller.
        /// </summary>
        /// <returns>True if successful, false if not</returns>
        public bool TryTuneDeparture()
        {
            return TryTuneController(CurrentAirport.hasDepartureFrequency ? CurrentAirport.GetDepartureFrequencyType() : Frequency.Center);
        }

        /// <summary>
        /// Try to tune to center frequency for untowered airports (no tower, no ground).
        /// Sets holdForRelease on the aircraft after tuning so the center controller
        /// does not issue an instruction until a clearance request is received.
        /// </summary>
        /// <returns>True if a center frequency was tuned, false if no center frequency found or airport is towered</returns>
        public bool TryTuneCenterUntowered()
        {
            if (CurrentAirport == null) return false;

            // Only applies to untowered airports
            if (CurrentAirport.hasGroundFrequency || CurrentAirport.hasTowerFrequency) return false;

            bool tuned = TryTuneController(Frequency.Center);

            if (tuned)
            {
                // Set only after a successful tune, so a failed tune never leaves holdForRelease
                // set.
                aircraft.FlightPlan.holdForRelease = true;
            }

            return tuned;
        }

        /// <summary>
        /// Try to tune to approach frequency, if the instructed airport has one
        ///
        /// If airport does not have one, try to tune to center controller.
        /// </summary>
        /// <returns>True if successful, false if not</returns>
        public bool TryTuneApproach()
        {
            return TryTuneController(CurrentAirport.hasApproachFrequency ? CurrentAirport.GetApproachFrequencyType() : Frequency.Center);
        }

        private void Start()
        {
            Initialize();
        }

        private bool initialized;
        private void Initialize()
        {
            // Guards against running twice, since both Start and the SplineController getter call
            // this method. A second run would register the aircraft on the taxi map again.
            if (initialized)
            {
                return;
            }
            
            VelocityController = new AircraftVelocityController(this);

            aircraft.AircraftStateFlags.hasFlightPlan = true;
            initialized = true;

            // Register on taxi map
            onRegisterTaxiMapAircraft.Invoke(aircraft);
        }

        /// <summary>
        /// Generates a path to a gate
        /// </summary>
        /// <param name="gate">The parking gate details to generate a path to</param>
        public void GeneratePathToGate(GateDetails gate)
        {
            SplineController.GenerateTaxiPathToGate(gate);
        }

        /// <summary>
        /// Unregisters an aircraft from the game event
        /// </summary>
        public void UnregisterAircraftTaxiMap()
        {
            onUnregisterTaxiMapAircraft.Invoke(aircraft);
        }

        /// <summary>
        /// Destroys the given game objects
        /// </summary>
        /// <param name="destroyObjects">The objects in a list that need to be destroyed after operations
        /// are complete</param>
        public void DestroyObjects(List<GameObject> destroyObjects)
        {
            foreach (GameObject destroyObject in destroyObjects)
            {
                Destroy(destroyObject);
            }
        }

        /// <summary>
        /// Tries to tune the controller communications to the target frequency
        /// </summary>
        /// <param name="tuneFrequency">The frequency to try and tune to</param>
        /// <returns>Whether or not tuning was successful</returns>
        public bool TryTuneController(Frequency tuneFrequency)
        {
            string comm = string.Empty;

            // Center frequencies come from the airspace at the aircraft's position and altitude.
            // Other types come from the nearest airport.
            if (tuneFrequency == Frequency.Center)
            {
                FrequencyCenter center = AirspaceData.GetCenterFrequencyAt(aircraft.WorldPosition.worldCoord, aircraft.AircraftData.Altitude, 0);
                if (center.IsEmpty) return false;
                comm = center.Frequency.ToString();
            }
            else
            {
                var runway = "";
                // The runway is the departure runway when the nearest airport is the departure
                // airport, otherwise the destination runway.
                if (aircraft.FlightPlan.planDepartureIcao == CurrentAirport.icaoId)
                {
                    runway = aircraft.FlightPlan.planDepartRunway;
                }
                else
                {
                    runway = aircraft.FlightPlan.planDestRunway;
                }

                comm = CurrentAirport.ReturnFrequencyByType(tuneFrequency, CommonData, runway);
            }

            if (string.IsNullOrEmpty(comm))
            {
                return false;
            }

            // Save pending requests from old controller's state machine before unregistering
            var oldController = aircraft.TunedControllerAI;
            List<AtcRequestBase> pendingRequests = null;
            bool wasAlreadyInGround = oldController != null
                                      && oldController.ReturnAircraftAnnounced(aircraft)
                                      && oldController.CommDetails.frequency == Frequency.Ground;

            if (oldController != null)
            {
                pendingRequests = oldController.ReturnPendingRequestsForAircraft(aircraft);
                oldController.UnregisterAircraft(aircraft);
            }

            // If no controller answers, the aircraft stays unregistered from the old controller
            // and keeps no pending requests.
            aircraft.SetControllerAI(OnFrequencyRequestByComm.Invoke(aircraft, comm));
            if (aircraft.TunedControllerAI == null)
            {
                return false;
            }

            aircraft.TunedControllerAI.RegisterAircraft(aircraft);
            TransferPendingRequests(pendingRequests, oldController, aircraft.TunedControllerAI);

            // Keep the announcement when staying on a ground frequency
            if (wasAlreadyInGround && aircraft.TunedControllerAI.CommDetails.frequency == Frequency.Ground)
            {
                aircraft.TunedControllerAI.AnnounceAircraft(aircraft);
            }

            return true;
        }

        /// <summary>
        /// Tries to tune the controller communications directly by frequency string
        /// </summary>
        /// <param name="comm">The raw frequency string to tune to (e.g. "121.9")</param>
        /// <returns>Whether or not tuning was successful</returns>
        public bool TryTuneFrequency(string comm)
        {
            if (string.IsNullOrEmpty(comm))
            {
                return false;
            }

            var controllerAI = OnFrequencyRequestByComm.Invoke(aircraft, comm);
            if (!controllerAI)
            {
                return false;
            }

            var currentController = aircraft.TunedControllerAI;

            // Returns false when the frequency resolves to the controller already tuned, so
            // callers can tell that nothing changed.
            if (currentController == controllerAI)
            {
                return false;
            }
            
            List<AtcRequestBase> pendingRequests = null;
            bool wasAlreadyInGround = currentController != null
                                      && currentController.ReturnAircraftAnnounced(aircraft)
                                      && currentController.CommDetails.frequency == Frequency.Ground;

            if (currentController != null)
            {
                pendingRequests = currentController.ReturnPendingRequestsForAircraft(aircraft);
                currentController.UnregisterAircraft(aircraft);
            }

            aircraft.SetControllerAI(controllerAI);
            if (aircraft.TunedControllerAI == null)
            {
                return false;
            }

            aircraft.TunedControllerAI.RegisterAircraft(aircraft);
            TransferPendingRequests(pendingRequests, currentController, aircraft.TunedControllerAI);

            if (wasAlreadyInGround && aircraft.TunedControllerAI.CommDetails.frequency == Frequency.Ground)
            {
                aircraft.TunedControllerAI.AnnounceAircraft(aircraft);
            }

            return true;
        }

        /// <summary>
        /// Transfers pending requests from an old controller to a new one if they share the same frequency
        /// </summary>
        private void TransferPendingRequests(
            List<AtcRequestBase> requests,
            ControllerAI oldController,
            ControllerAI newController)
        {
            if (requests == null) return;
            if (oldController == null || newController == null) return;
            // Requests move only between controllers of the same frequency type. Otherwise they
            // are dropped with the old registration.
            if (oldController.CommDetails.frequency != newController.CommDetails.frequency) return;

            foreach (var request in requests)
            {
                newController.AddRequest(request);
            }
        }

        /// <summary>
        /// Tries to submit a request, and if submitted successfully (is connected to a controller) returns true, otherwise false.
        /// </summary>
        /// <typeparam name="T">The type of AICommunicationSystem.PlayerAction to submit</typeparam>
        /// <returns></returns>
        public bool TrySubmitRequestAction<T>() where T : PlayerAction
        {
            // Each early return happens before an action is generated, so a refused request never
            // reaches the queue.
            if (!aircraft.TunedControllerAI.RadioCommsReady)
            {
                return false;
            }

            if (aircraft.TunedControllerAI.HoldCommsForPlayer)
            {
                return false;
            }

            if (aircraft.TunedControllerAI.ReturnAircraftHandedOff(aircraft))
            {
                return false;
            }

            var generatedAction = aircraft.TunedControllerAI.TryReturnAction<T>(aircraft);
            if (generatedAction == null)
            {
                return false;
            }

            // Generates the request object
            var newRequest = generatedAction.ReturnRequest();
            
            // Gather transcription phrase
            var requestTranscription = generatedAction.transmission.ReturnRandomPhrase();
            // The transcription is attached only when there is a request and the phrase has text.
            if (newRequest != null && !string.IsNullOrEmpty(requestTranscription.text))
            {
                newRequest.submittedTranscription = requestTranscription.text;
            }

            // Generates AircraftCommunicationScript
            var aircraftCommsScript = new AICommunicationSystem.IFR.GenericTrafficOutgoingScript(aircraft, aircraft.TunedControllerAI, false, requestTranscription);
            
            // Submits the communication to the controller
            aircraft.TunedControllerAI.SubmitTrafficCommunication(aircraft, aircraftCommsScript);
            
            // After submitting, can add the request to the pending queue
            aircraft.TunedControllerAI.AddRequest(newRequest);
            
            return true;            
        }
        
        /// <summary>
        /// Tries to submit a request without a traffic-side communication, useful for special calls
        /// </summary>
        /// <typeparam name="T">The type of AICommunicationSystem.PlayerAction to submit</typeparam>
        /// <returns></returns>
        public bool TrySubmitRequestNoAction<T>() where T : PlayerAction
        {
            // No readiness, hold or handoff checks here, unlike TrySubmitRequestAction. The
            // request is queued without any radio call.
            var generatedAction = aircraft.TunedControllerAI.TryReturnAction<T>(aircraft);
            if (generatedAction == null)
            {
                return false;
            }

            var newRequest = generatedAction.ReturnRequest();
            aircraft.TunedControllerAI.AddRequest(newRequest);
            
            return true;            
        }

        /// <summary>
        /// Generates a taxi path from a position on a spline, to the target position and taxi direction
        /// </summary>
        /// <param name="targetPos">The target position to move to</param>
        /// <param name="taxiDirection">The direction to taxi in</param>
        public void GenerateTaxiPathToTarget(Vector3 targetPos, TaxiDirection taxiDirection)
        {
            SplineController.GenerateTaxiPathToTarget(targetPos, taxiDirection);
        }

        /// <summary>
        /// Sets the freeze altitude of the aircraft
        /// </summary>
        /// <param name="alt">The altitude to freeze the aircraft at</param>
        public void SetFreezeAlt(float alt)
        {
            freezeAltitude = alt;
        }

        /// <summary>
        /// This method generates a taxi path for an aircraft to a runway
        /// </summary>
        /// <param name="runwayId">The runway id to generate a path to</param>
        /// <param name="pushReservation">If the reservation for the runway should be submitted,
        /// after submission deregister from the outgoing path</param>
        public bool GenerateTaxiPathToRunway(string runwayId, bool pushReservation, bool extendedThreshold)
        {
            try
            {
                var airport = aircraft.ReturnClosestAirport();

                if (airport == null)
                {
                    return false;
                }

                if (airport.runways.Count == 0)
                {
                    return false;
                }

                // An empty runway id defaults to the airport's first runway. Any id then has to
                // exist in runwaysById.
                runwayId = string.IsNullOrEmpty(runwayId) ? airport.runways[0].runwayIdentifier : runwayId;
                if (!airport.runwaysById.ContainsKey(runwayId))
                {
                    return false;
                }

                if (airport.airportInstance == null)
                {
                    return false;
                }

                // A zero vector means "no validated entry point", so the closest extended-runway
                // taxi point is used instead.
                var pathEnd = aircraft.ValidatedRunwayEntryPoint != Vector3.zero
                    ? aircraft.ValidatedRunwayEntryPoint
                    : airport.airportInstance.Pathing.ReturnRunwayPathById(runwayId).ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runwayId, transform.position);

                // Generate endpoint based on runway access
                airport.airportInstance.Pathing.GenerateOutgoingPathByGateRadius(aircraft.WorldPosition, runwayId,
                    aircraft.AircraftStateFlags.assignedExtendedThreshold);
                SplineController.GenerateTaxiPathToRunway(runwayId, pathEnd, pushReservation);
                // A missing final taxi point after generation is treated as a failed path, even if
                // nothing threw.
                if (aircraft.AircraftStateFlags.finalTaxiPoint == null)
                {
                    EventLogger.Log($"[Pathing] {aircraft.FlightPlan.planCallsign} TAXI_PATH_FAILED rwy={runwayId} reason=noFinalTaxiPoint validatedEntry={aircraft.ValidatedRunwayEntryPoint != Vector3.zero}", false);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                EventLogger.Log(
                    $"[Pathing] {aircraft.FlightPlan.planCallsign} would cause crash in GenerateTaxiPathToRunway - {e.Message}",
                    false);
                return false;
            }
        }

        /// <summary>
        /// Event call to set the reserved runways of the local storage
        /// </summary>
        /// <param name="paths">The cached paths that the aircraft has reserved queried from AircraftStateFlags</param>
        public void SetReservedRunways(HashSet<RunwayPath> paths)
        {
            ReservedRunways = paths;
        }

        /// <summary>
        /// This method tries to set the transponder of the aircraft to the correct code (mode C), and also update
        /// the external injected aircraft (mode A)
        /// </summary>
        public void TrySetTransponder()
        {
            var stateFlags = aircraft.AircraftStateFlags;
            
            // The local transponder value is set only when a squawk is assigned. The simulator is
            // updated whenever the aircraft is in the sim.
            if (stateFlags.HasAssignedSquawk)
            {
                aircraft.AircraftData.SetTransponderValue(stateFlags.assignedSquawk);
            }

            if (aircraft.AircraftData.InSim)
            {
                aircraft.AircraftData.TrafficInjector.UpdateTransponder(aircraft.AircraftData.SimObjectId,
                    stateFlags.assignedSquawk, true);
            }
            
        }

        /// <summary>
        /// This method tries to announce the presence of the aircraft on the controller
        /// </summary>
        public void TryAnnounceOnFrequency()
        {
            if (!aircraft.TunedControllerAI)
            {
                return;
            }

            // A silent call is made only when the aircraft is registered but not yet announced, or
            // announced and then handed off.
            if (!aircraft.TunedControllerAI.ReturnAircraftRegistered(aircraft, aircraft.AircraftStateFlags.isIfr))
            {
                return;
            }
            else if (aircraft.TunedControllerAI.ReturnAircraftAnnouncedAndNotHandedOff(aircraft))
            {
                return;
            }
            
            // Skip if already announced on this frequency
            var stateFlags = aircraft.AircraftStateFlags;
            var frequency = aircraft.TunedControllerAI.CommDetails.frequency;
            // Prevents repeated "with you" calls on the same frequency type. The frequency is
            // stored only after a successful submission.
            if (stateFlags.lastAnnouncedFrequency == frequency)
            {
                return;
            }

            if (!TrySubmitRequestAction<GenericWithYouAction>())
            {
                return;
            }

            stateFlags.lastAnnouncedFrequency = frequency;                                
        }
        
        /// <summary>
        /// This method force announces an aircraft with the controller's response queue
        /// </summary>
        public void ForceAnnounceOnFrequency()
        {
            if (!aircraft.TunedControllerAI)
            {
                return;
            }

            var stateFlags = aircraft.AircraftStateFlags;
            // Announces with no radio call and skips all readiness checks. The initial call flag
            // is cleared, and on center, radar contact is marked.
            aircraft.TunedControllerAI.AnnounceAircraft(aircraft);
            stateFlags.lastAnnouncedFrequency = aircraft.TunedControllerAI.CommDetails.frequency;
            if (aircraft.TunedControllerAI.IsCenter)
            {
                stateFlags.centerRadarContact = true;
            }

            aircraft.AircraftData.SetTrafficInitialCall(false);
        }

        /// <summary>
        /// This method returns the altitude from 3d space y axis conversion to real world values
        /// </summary>
        /// <returns>The real world altitude of the aircraft</returns>
        public float ReturnAltitudeFromY() =>
            aircraft.transform.position.y / 0.1f * 3.28084f;

        /// <summary>
        /// This method destroys the spline of the aircraft
        /// </summary>
        private void OnDestroy()
        {
            // The reservation is released only if a spline controller was ever created, so a
            // controller that never built one holds no reservation here.
            if (splineController != null)
            {
                splineController.DestroySpline();

                // Reservations are released after the spline is destroyed, so the aircraft no
                // longer holds runway or taxi slots.
                if (splineController.ReservationSystem)
                {
                    splineController.ReservationSystem.ReleaseReservation(aircraft);
                }
            }
        }
    }
}
