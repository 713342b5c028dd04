/*
 * Holds the per-aircraft state shared by the player and traffic: flight plan, aircraft data, state
 * flags, performance data, waypoint path, radio voice and airport registration. Awake builds the
 * world position, a default voice character and fresh state flags, and Start then fills the flags'
 * three vector instruction slots; ResetAircraftState rebuilds the flags and calls Start again for
 * the same reason. Each frame Update advances the waypoint path, ticks the player's wind
 * estimator, refreshes active vector segments, and for the player restores vectoring after a
 * bring-around and logs owned-versus-derived mode changes. Registration with a player airport is
 * re-checked on a ten-second cycle. InitializeTraffic claims a voice character in a shared
 * registry, and OnDestroy releases that claim before removing the aircraft from its traffic
 * manager.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AICommunicationSystem;
using ControllerVoices;
using UnityEngine;
using UnityEngine.Splines;
using VectorInstructions;
using ATC;
using static ATC.AircraftPerformance;
using static GizmoUtilities;
using static PositionUtilities;
using static TransformUtilities;

public class Aircraft : MonoBehaviour
{
    /// <summary>
    /// Awake, Update and most helpers dereference this without a null check, so it must be assigned
    /// before the component wakes.
    /// </summary>
    [SerializeField]
    protected CommonData commonData;

    [field: SerializeField]
    public FlightPlan FlightPlan { get; private set; } = new FlightPlan();

    [field: SerializeField]
    public virtual AircraftData AircraftData { get; private set; } = new AircraftData();

    /// <summary>
    /// Rebuilt from PlayerData in Awake and ResetAircraftState; its current, last and custom vector
    /// instructions only exist after Start has run on the new flags.
    /// </summary>
    [field: SerializeField]
    public AircraftStateFlags AircraftStateFlags { get; protected set; }

    /// <summary>
    /// Set through SetAircraftPerformanceData, which first writes any positive minimum runway
    /// lengths from AircraftData into the takeoff and landing distances.
    /// </summary>
    [field: SerializeField]
    public AircraftPerformanceData AircraftPerformanceData { get; private set; }

    [field: SerializeField]
    public TrafficAI.TrafficLogicController AILogicController { get; private set; }

    [field: SerializeField]
    public WorldCoordinate MidPointPosition { get; private set; }

    /// <summary>
    /// Starts at coordinate 0,0 in Awake; the airport distance and route bearing helpers read its
    /// worldCoord.
    /// </summary>
    public virtual WorldPosition WorldPosition { get; private set; }

    // Nullable: created on first access when the aircraft data opts into native traffic animation.
    public NativeTrafficAnimator NativeAnim
    {
        get
        {
            // Built once and cached; later reads return the same animator even if the opt-in flag
            // changes, and null is returned while none exists and the data does not opt in.
            if (nativeAnim == null && AircraftData != null && AircraftData.UsesNativeTrafficAnimation)
            {
                nativeAnim = new NativeTrafficAnimator
                {
                    TaxiUsesLandingLight = AircraftData.TaxiUsesLandingLight,
                };
            }

            return nativeAnim;
        }
    }

    /// <summary>
    /// Kept out of Unity serialization so the animator is only ever created by the NativeAnim
    /// getter.
    /// </summary>
    [NonSerialized]
    private NativeTrafficAnimator nativeAnim;

    // Forward offset for the front axle, along the aircraft's heading.
    public Vector3 FrontWheelPosition
    {
        get
        {
            // Both this and TailPosition offset along true heading, and their offsets are already
            // in Unity units, unlike the meter length used for the debug model.
            var heading = ReturnVectorFromHeading(AircraftData.HeadingTrue);
            return transform.position + heading * AircraftData.FrontWheelOffsetUnity;
        }
    }

    // Aft offset for the tail, along the aircraft's heading.
    public Vector3 TailPosition
    {
        get
        {
            var heading = ReturnVectorFromHeading(AircraftData.HeadingTrue);
            return transform.position - heading * AircraftData.TailOffsetUnity;
        }
    }

    [Header("Models and Icons")]
    [SerializeField]
    protected GameObject trafficVisualsHolder;

    [SerializeField]
    protected GameObject trafficIconQuad;

    [SerializeField]
    protected GameObject debugModel;

    public GameObject TrafficVisuals
    {
        get { return trafficVisualsHolder; }
    }

    // Cached native length of the debug model; negative until measured.
    private float debugModelNativeLength = -1f;

    // Scales the editor debug model so its length matches the aircraft's length.
    public void ScaleDebugModelToAircraftLength()
    {
        // Runs only in the editor, with a debug model and a positive aircraft length; otherwise
        // the model keeps its current scale.
        if (!Application.isEditor || debugModel == null || AircraftData.AircraftLengthMeters <= 0f) return;

        // The model's unscaled length is measured once and cached for later calls.
        if (debugModelNativeLength < 0f)
        {
            var renderers = debugModel.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return;

            // Unites the world-space bounds of every child renderer so the measured length covers
            // the whole model.
            var bounds = renderers[0].bounds;
            for (var i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }

            // Dividing the world depth by the current local z scale gives the length at scale 1,
            // so later rescaling does not change the cached value.
            debugModelNativeLength = bounds.size.z / debugModel.transform.localScale.z;
            if (debugModelNativeLength <= 0f) return;
        }

        // Meters become Unity units at 0.1 per meter; for a 40 m aircraft and a native length of
        // 20, the scale is 40 × 0.1 / 20 = 0.2, applied uniformly on all axes.
        var scale = AircraftData.AircraftLengthMeters * 0.1f / debugModelNativeLength;
        debugModel.transform.localScale = Vector3.one * scale;
    }

    [SerializeField]
    protected bool drawHeightStands = true;

    [SerializeField]
    protected bool drawVectorDebugHelpers = true;

    [field: Space]
    [field: SerializeField]
    public WaypointPath WaypointPath { get; private set; }

    public Transform SplineHolder { get; private set; }

    public SplineContainerPool SplinePool { get; private set; }

    public bool IsPlayer => this is PlayerAircraft;

    public VectorInstruction CurrentVectorInstruction => AircraftStateFlags.currentVectorInstruction;

    public CommonData CommonData => commonData;

    public WorldCoordinate AnchorCoord => commonData.PlayerData.PlayerWorldCoord;

    public WindEstimator WindEstimator { get; private set; }

    public AircraftVectorInstructionData VectorInstructionData { get; private set; } =
        new AircraftVectorInstructionData();

    [SerializeField]
    protected bool drawPlannedPath;

    [SerializeField]
    protected bool drawPlannedGoAround;

    [SerializeField]
    protected bool drawLivePath;

    [SerializeField]
    protected bool drawTod;

    [SerializeField]
    protected bool drawIntersectPoints;

    [SerializeField]
    protected bool drawForwardVisionCone;

    [SerializeField, Range(10, 110)]
    protected float forwardVisionConeHalfAngleDeg = 70;

    [SerializeField, Range(.5f, 10)]
    protected float forwardVisionConeRangeNm = 3;

    [SerializeField]
    protected bool drawDepartureCoord;

    [SerializeField]
    protected bool drawAssignedGate;

    /// <summary>
    /// Matching is exact and case-sensitive, and any id not listed falls through to None;
    /// heavy_prop is grouped with the turboprops, not with LightProp.
    /// </summary>
    public AircraftBackgroundType ReturnBackgroundSfxType()
    {
        var performance = AircraftPerformanceData;

        if (performance.configId == "light_prop" || performance.configId == "medium_prop") return AircraftBackgroundType.LightProp;
        if (performance.configId == "light_turboprop" ||
            performance.configId == "medium_turboprop" ||
            performance.configId == "heavy_turboprop" ||
            performance.configId == "heavy_prop") return AircraftBackgroundType.TurboProp;
        if (performance.configId == "light_jet" ||
            performance.configId == "medium_jet" ||
            performance.configId == "heavy_jet" ||
            performance.configId == "super_jet") return AircraftBackgroundType.Jet;

        return AircraftBackgroundType.None;
    }

    public enum AircraftBackgroundType
    {
        None,
        LightProp,
        TurboProp,
        Jet
    }

    #region TRAFFIC DATA AND METHODS

    /// <summary>
    /// Only ever added to through AddDebugIssuedVectorInstruction.
    /// </summary>
    private List<VectorInstructions.VectorInstructionIssued> debugVectorInstructionsIssued =
        new(); //This is for debug only

    /// <summary>
    /// These two remember the derived and owned vectoring modes seen on the last change, so Update
    /// compares them only when either changes and logs each divergence once rather than every
    /// frame.
    /// </summary>
    private VectoringMode lastDerivedMode = VectoringMode.None;
    private VectoringMode lastOwnedMode = VectoringMode.None;

    public void AddDebugIssuedVectorInstruction(VectorInstructionIssued instruction)
    {
        debugVectorInstructionsIssued.Add(instruction);
    }

    /// <summary>
    /// The player is never removed here, and without a traffic manager nothing happens;
    /// addToBlacklist is passed on to the manager, and OnDestroy passes false.
    /// </summary>
    public void Remove(bool addToBlacklist = true)
    {
        if (IsPlayer) return;
        if (AircraftData.TrafficManager == null) return;
        AircraftData.TrafficManager.RemoveAircraft(this, addToBlacklist);
    }

    /// <summary>
    /// Replaces the state flags, runway entry point, taxi readback and waypoint path and clears the
    /// parked, pre-departure nav and jetway flags, then calls Start so the new flags get vector
    /// instructions; the cached top of descent, crossing list and vector instruction data are left
    /// as they were.
    /// </summary>
    public void ResetAircraftState()
    {
        AircraftStateFlags = new AircraftStateFlags(commonData.PlayerData);
        validatedRunwayEntryPosition = null;
        taxiReadback = new TaxiReadback();
        WaypointPath = new WaypointPath();
        AircraftData.SetIsParked(false);
        AircraftData.SetIsPreDepartureNavOn(false);
        AircraftData.SetIsJetwayDockRequested(false);
        Start();
    }

    /// <summary>
    /// Both headings are rounded to whole degrees before the declination is derived from them.
    /// </summary>
    public virtual int ReturnMagneticDeclination()
    {
        var headingToUse = Mathf.RoundToInt(AircraftData.HeadingTrue);
        var headingToRef = Mathf.RoundToInt(AircraftData.HeadingMagnetic);
        return CalculateMagneticDeclination(headingToUse, headingToRef);
    }

    public void ResetVectorInstructionData()
    {
        VectorInstructionData = new AircraftVectorInstructionData();
    }

    /// <summary>
    /// A null argument leaves the current data in place.
    /// </summary>
    public void RestoreVectorInstructionData(AircraftVectorInstructionData data)
    {
        if (data == null)
        {
            return;
        }

        VectorInstructionData = data;
    }

    #endregion

    #region COMM DATA AND METHODS

    /// <summary>
    /// Interval for UpdateAirportState; the cycle start time begins at zero, so the first check
    /// happens once ten seconds of game time have passed.
    /// </summary>
    protected const float stateUpdateDutyCycleSeconds = 10f;
    protected float stateUpdateCycleStartTime;
    protected AirportInstance registeredWithAirport;
    /// <summary>
    /// Null means no entry point; ValidatedRunwayEntryPoint reports that as Vector3.zero.
    /// </summary>
    protected WorldPosition validatedRunwayEntryPosition;

    public virtual void SetControllerAI(ControllerAI controllerAI)
    {
        // Re-setting the same controller is a no-op, avoiding a duplicate registration, unless the aircraft was registered before
        // its flight plan gave it its rules (a start on the frequency): the tune after the plan registers it under them.
        if (TunedControllerAI == controllerAI && (controllerAI == null || controllerAI.ReturnAircraftRegistered(this, AircraftStateFlags.isIfr)
            || !AircraftStateFlags.isIfr && !AircraftStateFlags.isVfr)) return;
        // The previous controller is left first so the aircraft does not stay registered with
        // both.
        if (TunedControllerAI != null) TunedControllerAI.UnregisterAircraft(this);

        TunedControllerAI = controllerAI;
        TunedControllerAI.RegisterAircraft(this);
    }

    public bool UseRadioTone { get; protected set; }

    public bool HasRegisteredAirport => registeredWithAirport != null;

    public AirportInstance RegisteredAirport
    {
        get { return registeredWithAirport; }
    }

    public RadioCommunicationProperties RadioProperties
    {
        get { return radioProperties; }
    }

    public ControllerAI TunedControllerAI { get; protected set; }

    public ControllerAI LastAnnouncedController { get; set; }

    public bool HasLogicController => AILogicController != null;

    public TaxiReadback TaxiReadback => taxiReadback;

    public Vector3 ValidatedRunwayEntryPoint =>
        validatedRunwayEntryPosition == null ? Vector3.zero : validatedRunwayEntryPosition.Position;

    /// <summary>
    /// Vector3.zero clears the entry point, so a point exactly at the origin cannot be stored.
    /// </summary>
    public void SetValidatedRunwayEntryPoint(Vector3 entryPoint)
    {
        validatedRunwayEntryPosition = entryPoint != Vector3.zero
            ? new WorldPosition(entryPoint, commonData.PlayerData)
            : null;
    }

    /// <summary>
    /// Each access wraps the live list, so callers see later additions and clears but cannot change
    /// the list.
    /// </summary>
    public ReadOnlyCollection<string> RunwayIdCrossingsIssued =>
        new(runwayIdCrossingsIssued);

    #endregion

    #region Aircraft Settings

    public void SetMidPointPosition(WorldCoordinate midPosition)
    {
        MidPointPosition = midPosition;
    }
    

    public void CopyFlightPlan(FlightPlan copyPlan)
    {
        FlightPlan = copyPlan;
    }

    #endregion

    #region Traffic communication Settings

    public void InitializeTraffic(Transform splineHolder, SplineContainerPool splinePool = null)
    {
        // The ICAO callsign and tail number are what the voice selector chooses a character from.
        var callsign = AircraftData.CallsignIcao;

        SplineHolder = splineHolder;
        SplinePool = splinePool;

        // Release the previous character's claim before this aircraft is assigned a new one.
        if (voiceUsageAcquired)
            VoiceUsageRegistry.Release(character, VoiceUserKind.Traffic);

        // The selector also writes the character's local voice index into characterLocalIndex.
        character =
            DynamicVoiceSelector.ReturnDynamicCharacter(
                commonData,
                callsign,
                AircraftData.TailNumber,
                out characterLocalIndex,
                out _);

        // Voice assignment debug trace.
        VoiceAssignmentLogger.LogTrafficAssignment(AircraftData.CallsignTextFull, character);

        // The flag lets OnDestroy or a later InitializeTraffic release this claim exactly once.
        VoiceUsageRegistry.Acquire(character, VoiceUserKind.Traffic);
        voiceUsageAcquired = true;

        // Radio properties are randomized per aircraft, and so are its engines reset.
        radioProperties.InitializeRandom();
        AircraftData.ResetEngines();

        // The integer Random.Range excludes its upper bound, so this is 0 or 1, an even chance.
        SpeaksTree = UnityEngine.Random.Range(0, 2) == 0;
    }

    /// <summary>
    /// Starts at -1; Awake sets it from the application character, and InitializeTraffic overwrites
    /// it from the selector.
    /// </summary>
    [SerializeField]
    protected int characterLocalIndex = -1;

    public bool SpeaksTree { get; protected set; }

    #endregion

    #region Flight Path Settings

    /// <summary>
    /// When a spline containing the arrival exists, its remaining length in Unity units is used:
    /// dividing by 0.1 gives meters and by 1852 gives nautical miles, so 3704 units is 37040 m, or
    /// 20 NM. Otherwise the flight plan route distance is used.
    /// </summary>
    public float DistanceToDestinationNm(FlightSpline spline = null)
    {
        spline ??= FlightSplineLink;
        if (spline != null && !spline.IsEmpty && spline.ContainsArrival)
        {
            return spline.RemainingDistance / 0.1f / 1852f;
        }

        return FlightPlan.RemainingRouteDistanceFromCurrentPosition(this);
    }

    /// <summary>
    /// The spline's time at its end is the arrival time; a non-positive value, or no arrival
    /// spline, falls back to the flight plan's remaining route time.
    /// </summary>
    public float EtaToDestinationSeconds()
    {
        var spline = FlightSplineLink;
        if (spline != null && !spline.IsEmpty && spline.ContainsArrival)
        {
            var arrivalTime = spline.EvaluateTime(1f);
            if (arrivalTime > 0f) return arrivalTime;
        }

        return FlightPlan.RemainingRouteTimeFromCurrentPosition(this);
    }

    /// <summary>
    /// Precedence runs from a forced visual arrival, to the selected approach, to the airport's own
    /// type; an airport with no approaches, or none for this runway, yields Visual.
    /// </summary>
    public Airport.ApproachType ReturnApproachType(Airport airport, string runwayId)
    {
        if (FlightPlan.forceVisualArrival)
        {
            return Airport.ApproachType.Visual;
        }

        if (FlightPlan.hasSelectedApproach)
        {
            return FlightPlan.selectedApproach.isVisual ? Airport.ApproachType.Visual : Airport.ApproachType.Procedure;
        }

        if (airport.approaches.Count == 0) return Airport.ApproachType.Visual;

        if (!airport.approaches.Exists(anApproach => anApproach.runwayIdentifier == runwayId))
            return Airport.ApproachType.Visual;

        return airport.approachType;
    }

    /// <summary>
    /// An empty or missing callsign on either side never matches, so two aircraft without callsigns
    /// are not treated as the same.
    /// </summary>
    public bool IsCallsignSame(Aircraft otherAircraft)
    {
        if (string.IsNullOrEmpty(AircraftData.CallsignIcao)) return false;
        if (string.IsNullOrEmpty(otherAircraft.AircraftData.CallsignIcao)) return false;
        return AircraftData.CallsignIcao == otherAircraft.AircraftData.CallsignIcao;
    }

    /// <summary>
    /// The base is 10 NM for general aviation, 20 when non-ICAO phraseology meets a STAR with
    /// altitude restrictions, otherwise 15; non-GA aircraft above 200 kt add 2.5 minutes of flight
    /// at a speed clamped to 500 kt. At 300 kt under ICAO that is 15 + 300 / 60 × 2.5 = 27.5 NM,
    /// while at exactly 200 kt no offset is added.
    /// </summary>
    public float ReturnTodDistance(Phraseology useRegion)
    {
        var isIcao = useRegion == Phraseology.ICAO;
        var nmToStartTodLerpAt = AircraftPerformanceData.isGA ? 10 :
            !isIcao && FlightPlan.planHasStar && FlightPlan.assignedStar.HasAltitudeRestrictions ? 20 : 15;
        var gs = AircraftData.GroundSpeedKnots;
        var speedBasedOffset = 0f;
        if (!AircraftPerformanceData.isGA && gs > 200)
        {
            speedBasedOffset = (Mathf.Clamp(gs, 200f, 500f) / 60f) * 2.5f;
        }

        return nmToStartTodLerpAt + speedBasedOffset;
    }

    #endregion

    #region Position and Movement Settings

    /// <summary>
    /// Cached top of descent; replaced only through SetTopOfDescent.
    /// </summary>
    private WorldPosition topOfDescent;

    public WorldPosition TopOfDescent
    {
        get
        {
            // Without a flight plan there is no top of descent.
            if (!AircraftStateFlags.hasFlightPlan)
                return null;

            // Computed from the altitude at the first access and then kept, so later altitude
            // changes do not move it; a null result is recomputed on the next access.
            if (topOfDescent == null)
            {
                var currentFlightPlan = FlightPlan;
                var allWaypointsToSolve = currentFlightPlan.ReturnCompletePath();
                topOfDescent = allWaypointsToSolve.CalculateTodOnPath((int)AircraftData.Altitude, this,
                    commonData.PlayerData);
            }

            return topOfDescent;
        }
    }

    public void SetTopOfDescent(WorldPosition tod)
    {
        topOfDescent = tod;
    }

    /// <summary>
    /// The debug model follows the active state, and the traffic icon is shown only when active and
    /// on the ground.
    /// </summary>
    public bool IsActiveInGame
    {
        get { return isActiveInGame; }
        set
        {
            isActiveInGame = value;
            if (debugModel) debugModel.SetActive(value);
            if (trafficIconQuad) trafficIconQuad.SetActive(value && AircraftData.IsOnGround);
        }
    }

    #endregion

    /// <summary>
    /// Falls back in order: heading when there is no flight plan, the bearing to the next route
    /// waypoint, the bearing between departure and destination airports, and finally heading.
    /// </summary>
    public float ReturnRouteBearing()
    {
        if (!AircraftStateFlags.hasFlightPlan) return AircraftData.HeadingTrue;
        var next = WaypointPath.NextWaypoint;
        if (!next.Equals(Waypoint.invalidWaypoint) && next.isRoute)
            return WorldCoordBearingBetween(WorldPosition.worldCoord, next.worldPos.worldCoord);
        var dep = FlightPlan.planDepartureIcao;
        var dest = FlightPlan.planDestinationIcao;
        if (!string.IsNullOrEmpty(dep) && !string.IsNullOrEmpty(dest) &&
            commonData.AirportData.AirportsByIcao.ContainsKey(dep) &&
            commonData.AirportData.AirportsByIcao.ContainsKey(dest))
            return WorldCoordBearingBetween(commonData.AirportData.AirportsByIcao[dep].WorldCoord,
                commonData.AirportData.AirportsByIcao[dest].WorldCoord);
        return AircraftData.HeadingTrue;
    }

    #region Transponder

// For the player, a matching squawk is only accepted once it has been held for the
// fallback time, unless the player is pressing ident.
public bool CheckTransponderWithIdent(float identFallbackSeconds)
{
    // The match time lives on the state flags, so it is discarded whenever the flags are rebuilt.
    var s = AircraftStateFlags;
    // A mismatch clears the match time, so the next match starts the wait again.
    if (!CheckTransponder())
    {
        s.usIdentGateCodeMatchedAt = -1f;
        return false;
    }
    // Traffic is accepted on the first matching check.
    if (!IsPlayer) return true;
    // Pressing ident skips the wait.
    if (commonData.PlayerData.transponderIdent) return true;
    // Start the wait the first time the code matches.
    if (s.usIdentGateCodeMatchedAt < 0f)
    {
        s.usIdentGateCodeMatchedAt = Time.time;
        return false;
    }
    // With a fallback of 5 s and a first match at t = 100, this returns true from t = 105.
    return Time.time - s.usIdentGateCodeMatchedAt >= identFallbackSeconds;
}

public bool CheckTransponder()
{
    // With the transponder off no code can match.
    if (IsTransponderOff()) return false;

    // The flight plan code is checked first; a match is copied into assignedSquawk so later checks
    // still pass against it.
    var code = FlightPlan != null ? FlightPlan.squawkCode : null;
    if (!string.IsNullOrEmpty(code) &&
        AircraftData.TransponderValue == code)
    {
        if (AircraftStateFlags.assignedSquawk != code) AircraftStateFlags.assignedSquawk = code;
        return true;
    }

    // Without a flight plan match, only a squawk assigned earlier can satisfy the check.
    return AircraftStateFlags.HasAssignedSquawk &&
           AircraftData.TransponderValue == AircraftStateFlags.assignedSquawk;
}
#endregion


    
    /// <summary>
    /// Only the player raises the taxi map event, and only when asked to.
    /// </summary>
    public void SetTaxiReadback(TaxiReadback taxiReadback, bool pushToTaxiMap = false)
    {
        this.taxiReadback = taxiReadback;

        if (pushToTaxiMap && this is PlayerAircraft)
        {
            commonData.OnNewPlayerTaxiReadback.Invoke();
        }
    }

    /// <summary>
    /// Duplicates are kept; the list is emptied only by ResetAllTaxiInstructions.
    /// </summary>
    public void AddRunwayClearanceIssued(string runwayId)
    {
        runwayIdCrossingsIssued.Add(runwayId);
    }

    public void AssignPath(WaypointPath waypointPath)
    {
        WaypointPath = waypointPath;
    }

    public virtual ControllerVoices.ControllerCharacter ReturnCharacter()
    {
        return character;
    }

    public virtual int ReturnCharacterLocalIndex()
    {
        return characterLocalIndex;
    }

    public void SetCharacterLocalIndex(int newIndex)
    {
        characterLocalIndex = newIndex;
    }

    public void UnRegisterWithAirport()
    {
        if (HasRegisteredAirport)
        {
            registeredWithAirport.UnregisterAircraft(this);
            registeredWithAirport = null;
        }
    }

    // Registers with the closest player airport when below 1000 above its elevation,
    // and unregisters when climbing above it (unless circling or going around).
    protected void UpdateAirportState()
    {
        // An inactive aircraft drops its registration at once, outside the duty cycle.
        if (!IsActiveInGame)
        {
            if (HasRegisteredAirport)
            {
                registeredWithAirport.UnregisterAircraft(this);
                registeredWithAirport = null;
            }

            return;
        }

        // Throttled: the rest runs at most once per duty cycle.
        if (Time.time - stateUpdateCycleStartTime < stateUpdateDutyCycleSeconds) return;
        stateUpdateCycleStartTime = Time.time;

        // Only the departure or destination airport of the flight plan is considered, not any
        // airport nearby.
        var airport = ReturnClosestAirport();
        if (airport == null) return;
        if (!airport.isPlayerAirport) return;
        if (airport.airportInstance == null) return;

        float airportElevation = airport.elevationFeet;
        var heightAboveAirport = AircraftData.Altitude - airportElevation;

        // Registration happens below 1000 ft above field; at 500 ft elevation and 1400 ft altitude
        // the height is 900, so it registers. A refused registration is retried on a later cycle.
        if (!HasRegisteredAirport && heightAboveAirport < 1000f)
        {
            var airportInstance = airport.airportInstance;
            if (!airportInstance.RegisterAircraft(this)) return;
            registeredWithAirport = airportInstance;
            return;
        }

        // Exactly 1000 ft above field neither registers nor unregisters; circuit flying and a
        // go-around in progress or just ended keep the registration.
        if (HasRegisteredAirport && heightAboveAirport > 1000f && !AircraftStateFlags.lookingForVFRCircuits)
        {
            if (AircraftStateFlags.isGoingAround || AircraftStateFlags.wasGoingAround) return;
            registeredWithAirport.UnregisterAircraft(this);
            registeredWithAirport = null;
        }
    }

    public virtual void SetDesiredSpeed(float speed)
    {
        AILogicController.VelocityController.SetDesiredSpeed(speed);
    }

    public virtual float ReturnSpeedMetersPerSecond()
    {
        return AILogicController.VelocityController.CurrentSpeed;
    }

    public virtual float ReturnBaseSpeedMetersPerSecond()
    {
        return AILogicController.VelocityController.BaseSpeed;
    }

    /// <summary>
    /// Base speed minus 40 m/s.
    /// </summary>
    public virtual float ReturnMinSpeedMetersPerSecond()
    {
        return ReturnBaseSpeedMetersPerSecond() - 40;
    }

    /// <summary>
    /// At the path terminus the aircraft's own position is returned instead of a point projected
    /// onto the current segment.
    /// </summary>
    public WorldCoordinate ReturnAircraftPointAlongPath()
    {
        if (WaypointPath.LastIsTermimus)
        {
            return WorldPosition.worldCoord;
        }

        return WaypointPath.ReturnWorldPosOnCurrentSegment(WorldPosition, commonData.PlayerData).worldCoord;
    }

    /// <summary>
    /// Positive minimum runway lengths from AircraftData are written into the passed data before it
    /// is stored.
    /// </summary>
    public void SetAircraftPerformanceData(AircraftPerformanceData performanceData)
    {
        if (AircraftData.MinRunwayLengthTakeoff > 0)
        {
            performanceData.takeoff.distance = AircraftData.MinRunwayLengthTakeoff;
        }

        if (AircraftData.MinRunwayLengthLanding > 0)
        {
            performanceData.landing.distance = AircraftData.MinRunwayLengthLanding;
        }

        AircraftPerformanceData = performanceData;
    }

    /// <summary>
    /// Clears the taxi flag, the readback and every runway crossing recorded so far.
    /// </summary>
    public void ResetAllTaxiInstructions()
    {
        AircraftStateFlags.hasTaxiInstructions = false;
        taxiReadback = new TaxiReadback();
        runwayIdCrossingsIssued.Clear();
    }

    /// <summary>
    /// Linear scan over every airport, skipping null or unnamed entries; ties keep the earlier
    /// airport, and null is returned when none qualify.
    /// </summary>
    public Airport ReturnNearestAirportToPosition()
    {
        Airport chosenAirport = null;
        var chosenDistance = float.MaxValue;
        var worldPos = WorldPosition.worldCoord;
        var airports = commonData.AirportData.Airports;
        for (var i = 0; i < airports.Count; i++)
        {
            var airport = airports[i];
            if (airport == null || string.IsNullOrEmpty(airport.name)) continue;

            var airportDistance = WorldCoordDistanceMilesFloat(airport.WorldCoord, worldPos);
            if (airportDistance >= chosenDistance) continue;
            chosenDistance = airportDistance;
            chosenAirport = airport;
        }

        return chosenAirport;
    }

    /// <summary>
    /// Both known gives the nearer one, otherwise whichever of departure or destination is known,
    /// else null.
    /// </summary>
    public Airport ReturnClosestAirport()
    {
        var departureIcao = FlightPlan.planDepartureIcao;
        var destinationIcao = FlightPlan.planDestinationIcao;
        var directory = commonData.AirportData.AirportsByIcao;

        if (directory.ContainsKey(departureIcao) && directory.ContainsKey(destinationIcao))
        {
            return ReturnClosestOfTwoAirports(
                directory[departureIcao],
                directory[destinationIcao]
            );
        }

        if (directory.ContainsKey(departureIcao)) return directory[departureIcao];

        if (directory.ContainsKey(destinationIcao)) return directory[destinationIcao];

        return null;
    }

    /// <summary>
    /// Indexes the directory directly, unlike ReturnDepartureAirport, which goes through
    /// ReturnAirportByIcao.
    /// </summary>
    public Airport ReturnOriginAirport()
    {
        var departureIcao = FlightPlan.planDepartureIcao;
        return commonData.AirportData.AirportsByIcao[departureIcao];
    }

    public Airport ReturnDestinationAirport()
    {
        var departureIcao = FlightPlan.planDestinationIcao;
        return commonData.AirportData.AirportsByIcao[departureIcao];
    }

    /// <summary>
    /// When the distances are equal, airportB is returned.
    /// </summary>
    public Airport ReturnClosestOfTwoAirports(Airport airportA, Airport airportB)
    {
        var airportDistanceA =
            WorldCoordDistanceMilesFloat(WorldPosition.worldCoord, airportA.WorldCoord);
        var airportDistanceB =
            WorldCoordDistanceMilesFloat(WorldPosition.worldCoord, airportB.WorldCoord);

        return airportDistanceA < airportDistanceB ? airportA : airportB;
    }

    /// <summary>
    /// A pool, when present, supplies the container; otherwise a new object is built with a spline
    /// container, a flight spline updater synced to it, and a spline data reader, parented under
    /// SplineHolder when one is set.
    /// </summary>
    public SplineContainer GetNewSpline()
    {
        if (SplinePool != null)
        {
            return SplinePool.Get("Spline_" + FlightPlan.planCallsign + "-" + AircraftData.IcaoType);
        }

        var newSpline = new GameObject("Spline_" +
                                       FlightPlan.planCallsign + "-" + AircraftData
                                           .IcaoType);

        if (SplineHolder)
        {
            newSpline.transform.SetParent(SplineHolder);
        }

        var splineComponent = newSpline.AddComponent<SplineContainer>();

        var flightSplineUpdater = newSpline.AddComponent<FlightSplineUpdater>();
        flightSplineUpdater.Sync(commonData, splineComponent);

        newSpline.AddComponent<TrafficAI.SplineDataReader>();
        return splineComponent;
    }

    public Airport ReturnDepartureAirport()
    {
        return commonData.AirportData.ReturnAirportByIcao(FlightPlan.planDepartureIcao);
    }

    public Airport ReturnDestAirport()
    {
        return commonData.AirportData.ReturnAirportByIcao(FlightPlan.planDestinationIcao);
    }

    /// <summary>
    /// Only the player can have the transponder off, and only while cockpit radio controls are
    /// enabled.
    /// </summary>
    public bool IsTransponderOff()
    {
        return commonData.CockpitRadioControls.Value && IsPlayer && !commonData.PlayerData.transponderOn;
    }

    #region Taxi Communication

    protected TaxiReadback taxiReadback = new();
    protected List<string> runwayIdCrossingsIssued = new();

    #endregion

    private bool isActiveInGame;


    #region Flight Spline

    // Whether this aircraft holds a claim on its character in the voice usage registry.
    private bool voiceUsageAcquired;

    /// <summary>
    /// Cached flight spline; FlightSplineLink fills it on first success.
    /// </summary>
    private FlightSpline flightSplineLink;

    public FlightSpline FlightSplineLink
    {
        get
        {
            // Once found, the spline is kept; a missing IAircraftFlightSpline component is not
            // cached, so the lookup repeats on each access.
            if (flightSplineLink != null) return flightSplineLink;

            var vectorInstructionHolder = GetComponent<IAircraftFlightSpline>();
            if (vectorInstructionHolder == null)
            {
                return null;
            }

            flightSplineLink = vectorInstructionHolder.FlightSpline;
            return flightSplineLink;
        }
    }

    public void SetActiveInGame(bool active)
    {
        IsActiveInGame = active;
    }

    #endregion

    #region Mono Behavior

    protected virtual void Start()
    {
        // These three are created here rather than in Awake; ResetAircraftState relies on calling
        // Start again to refill them after rebuilding the flags.
        AircraftStateFlags.currentVectorInstruction =
            new VectorInstruction(this, commonData.VectorCalculatorPeremeters, commonData);
        AircraftStateFlags.lastVectorInstruction =
            new VectorInstruction(this, commonData.VectorCalculatorPeremeters, commonData);
        AircraftStateFlags.customVectorInstruction =
            new VectorInstruction(this, commonData.VectorCalculatorPeremeters, commonData);
    }

    protected virtual void Awake()
    {
        // The position starts at coordinate 0,0 until the aircraft is placed.
        WorldPosition = new WorldPosition(new WorldCoordinate(0d, 0d), commonData.PlayerData);
        // Every aircraft starts with the application character; InitializeTraffic replaces it for
        // traffic.
        character = commonData.ApplicationCharacter;
        characterLocalIndex = character.LocalVoiceIndex;

        AircraftStateFlags = new AircraftStateFlags(commonData.PlayerData);

        if (!Application.isEditor)
        {
            // Outside the editor the debug model is destroyed, and only Update's editor branch
            // moves it.
            Destroy(debugModel);
        }

        var isPlayer = this is PlayerAircraft;
        // The player is active from the start; traffic stays inactive until SetActiveInGame.
        IsActiveInGame = isPlayer;
        if (isPlayer)
        {
            // The player has no traffic icon, and only the player gets a wind estimator, when its
            // parameters exist.
            Destroy(trafficIconQuad);
            if (commonData.WindEstimatorParameters != null)
            {
                WindEstimator = new WindEstimator(commonData.WindEstimatorParameters);
            }
        }
    }

    protected virtual void OnUpdateAirportElevation(string icao, int newElevation)
    {
        // A parked aircraft at its origin takes the new elevation as its altitude.
        if (FlightPlan.planDepartureIcao == icao)
        {
            FlightPlan.planOriginAirportAltitude = newElevation;
            if (!AircraftData.TrafficAtDestination && AircraftData.IsParked)
            {
                AircraftData.SetAltitude(newElevation);
            }
        }

        //Update destination airport if parked
        if (FlightPlan.planDestinationIcao == icao)
        {
            FlightPlan.planDestinationAirportAltitude = newElevation;
            // A parked aircraft at its destination takes the new elevation as its altitude.
            if (AircraftData.TrafficAtDestination && AircraftData.IsParked)
            {
                AircraftData.SetAltitude(newElevation);
            }

            //Update altitude on flight spline if we are already landing
            if (HasLogicController && AircraftStateFlags.isLandingPhase)
            {
                // A landing aircraft's spline is regenerated from its current altitude, and the
                // result is handed to the logic controller.
                StartCoroutine(
                    FlightSplineGenerator.GenerateFlightSplineCoroutine(this, AircraftData.Altitude,
                        false,
                        splineData => { AILogicController.UpdateFlightSpline(splineData); }));
            }
        }
    }

    protected virtual void OnEnable()
    {
        // Paired with OnDisable so a disabled aircraft no longer receives elevation updates.
        commonData.OnAirportElevationUpdate.OnEvent += OnUpdateAirportElevation;
    }

    protected virtual void OnDisable()
    {
        commonData.OnAirportElevationUpdate.OnEvent -= OnUpdateAirportElevation;
    }

    protected virtual void OnDestroy()
    {
        // Retire the character's claim in the voice usage registry, then leave the traffic list.
        if (voiceUsageAcquired)
        {
            VoiceUsageRegistry.Release(character, VoiceUserKind.Traffic);
            voiceUsageAcquired = false;
        }

        // Passing false removes the aircraft without blacklisting it.
        Remove(false);
    }

    protected virtual void Update()
    {
        // Nothing runs until the application reports it is ready.
        if (!commonData.ApplicationReady.Value)
        {
            return;
        }

        if (WaypointPath != null)
        {
            // The path is advanced from the transform position and current altitude each frame.
            WaypointPath.ProgressPath(this, transform.position, AircraftData.Altitude, commonData.PlayerData);
        }

        if (IsPlayer && WindEstimator != null)
        {
            WindEstimator.OnTick(AircraftData, WorldPosition.worldCoord, Time.time);
        }

        // The property pattern also skips this when no current instruction exists.
        if (CurrentVectorInstruction is { IsInVectorSegment: true })
        {
            CurrentVectorInstruction.VectorCalculator.OnTickUpdateSegmentData(this,
                commonData.VectorCalculatorPeremeters);
        }

        if (IsPlayer && AircraftStateFlags.hasFlightPlan)
        {
            var session = AircraftStateFlags.vectoringSession;
            // In recovery, once the current waypoint is valid and no longer a bring-around point,
            // the previous mode is restored; with none recorded, an approach in the plan gives
            // VectorsToApproach, otherwise Vectored.
            if (session.Mode == VectoringMode.Recovery)
            {
                var curr = WaypointPath.CurrentWaypoint;
                if (!curr.Equals(Waypoint.invalidWaypoint) && !curr.isVectorBringAround)
                {
                    var restore = session.PreviousMode != VectoringMode.None
                        ? session.PreviousMode
                        : FlightPlan.planHasApproach ? VectoringMode.VectorsToApproach : VectoringMode.Vectored;
                    session.TransitionTo(this, restore, "bring-around box complete (rejoin)");
                }
            }

            // The derived mode comes from the observer and the owned mode from the session; they
            // are compared only when either has changed since the last comparison.
            var derived = VectoringSessionObserver.Derive(this);
            var ownedNow = AircraftStateFlags.vectoringSession.Mode;
            if (derived != lastDerivedMode || ownedNow != lastOwnedMode)
            {
                // VectorsToApproach deriving to VectorsBetweenWaypoints is not a divergence.
                var benign = ownedNow == VectoringMode.VectorsToApproach
                             && derived == VectoringMode.VectorsBetweenWaypoints;
                if (ownedNow != derived && !benign)
                {
                    EventLogger.Log($"[Vectoring] callsign={FlightPlan.planCallsign}|divergence" +
                                    $"|owned={ownedNow}|derived={derived}" +
                                    $"|curr={(WaypointPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint) ? "-" : WaypointPath.CurrentWaypoint.nameId)}" +
                                    $"|alt={(int)AircraftData.Altitude}");
                }
                lastDerivedMode = derived;
                lastOwnedMode = ownedNow;
            }
        }

        // Runs after vectoring so it uses this frame's active state.
        UpdateAirportState();

        if (trafficIconQuad)
        {
            // The icon tracks the aircraft horizontally at a fixed height of 8.
            trafficIconQuad.transform.position =
                new Vector3(transform.position.x, 8f, transform.position.z);
        }

        if (Application.isEditor)
        {
            // In the editor the debug model is drawn at the gizmo position for the current
            // altitude, and the icon follows the taxi map debug setting.
            var pos = ReturnGizmoDrawPosition(transform.position, AircraftData.Altitude);
            debugModel.transform.position = pos;
            if (trafficIconQuad)
                trafficIconQuad.SetActive(commonData.DebugData.ShowAirportTaxiMapInEditor);
        }
    }

    /// <summary>
    /// Reasons are tried in a fixed priority: runway hold reasons, runway crossing, following taxi
    /// traffic, a taxi blocker, an ATC hold, any remaining debug reason, and otherwise an empty
    /// string.
    /// </summary>
    public string ReturnDebugWaitReason()
    {
        var s = AircraftStateFlags;
        if (s == null) return "";
        if ((s.lineupAndWaitInstruction || s.isReadyForDeparture || s.isWaitingRunwayHoldShort) &&
            !string.IsNullOrEmpty(s.debugHoldReason)) return s.debugHoldReason;
        if (s.isWaitingRunwayCrossing)
            return "Waiting to cross " + (s.runwayHoldShort != null
                ? (s.runwayHoldShort.IdentifierStart + "/" + s.runwayHoldShort.IdentifierEnd)
                : "runway");
        if (s.holdingForTaxiAircraft != null)
            return "Behind " + (s.holdingForTaxiAircraft.FlightPlan != null
                ? s.holdingForTaxiAircraft.FlightPlan.planCallsign : "traffic") + " (taxi)";
        if (s.isWaitingForTaxiBlocker && !string.IsNullOrEmpty(s.waitingForBlockerAircraft))
            return "Blocked by " + s.waitingForBlockerAircraft;
        if (s.isToldToHoldTaxiPosition) return "ATC: hold position";
        if (!string.IsNullOrEmpty(s.debugHoldReason)) return s.debugHoldReason;
        return "";
    }

    /// <summary>
    /// Randomized in InitializeTraffic and exposed through RadioProperties.
    /// </summary>
    private RadioCommunicationProperties radioProperties = new();

    /// <summary>
    /// Serialized so it shows in the inspector; Awake and InitializeTraffic overwrite it.
    /// </summary>
    [SerializeField]
    protected ControllerVoices.ControllerCharacter character;

    #endregion
}
