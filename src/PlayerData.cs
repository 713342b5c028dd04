/*
 * Holds the player aircraft's simulator state as a Unity ScriptableObject asset: position,
 * altitudes, headings, speeds, radios, transponder and sim clock, written from outside through
 * public fields and setters. It also tracks the current flight leg, preferring the remembered
 * origin and destination over the flight plan once a leg is set. TickBaroDatumOffset runs once per
 * frame to slew a barometric offset toward its raw value. The clock helpers recompute zulu
 * seconds, local time and a weekly traffic second count together. Many helpers act on the
 * registered PlayerAircraft, so RegisterPlayerAircraft must be called before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ATC;
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Player Data Asset")]
public class PlayerData : ScriptableObject
{
    /// <summary>
    /// Source of DebugData for LogReplayTotal, and of AirportData for IsAirportSameAsPlayer and
    /// gate assignment in SetToLanding.
    /// </summary>
    [SerializeField] private CommonData commonData;
    [Header("Sim Data")]
    public double playerLatitude;
    public double playerLongitude;
    public float altitude;
    public float pressureAltitude;
    public float trueAltitude;
    public float trueHeading;
    public float magneticHeading;
    public int airspeedKnots;
    public int groundVelocity;
    public int groundAltitude;
    public float ambientWindDirection;
    public float ambientWindVelocity;
    public bool isOnGround = true;
    public string transponderValue;
    public bool transponderOn;
    public bool transponderIdent;
    /// <summary>
    /// Hidden from the inspector but still serialized, because it is public and has no
    /// NonSerialized attribute.
    /// </summary>
    [HideInInspector] public bool captureTransponderAsAssigned;
    public string comm1Value;
    [Range(0, 1)] public float comm1Vol;
    public bool comm1On;
    public string comm2Value;
    [Range(0, 1)] public float comm2Vol;
    public bool comm2On;
    public bool comm1Receive;
    public bool comm2Receive;
    public bool comm1Transmit;
    public bool comm2Transmit;
    public bool areEnginesRunning;
    public string aircraftType;
    public int simZuluSecondsOfDay;
    public int simDayOfWeekNum;
    public int simDayOfYearNum;
    public TimeOfDay timeOfDay;
    public int simLocalSecondsOfDay;
    public bool simWith24HoursOfNow;
    public int simZuluOffsetSeconds;
    public bool simIsActive;
    public bool simIs2024;
    [HideInInspector] public PlayerAircraft playerAircraft;
    [HideInInspector] public List<WorldPosition> debugPushbackPositions;
    [HideInInspector] public int debugPushbackIndex;
    [HideInInspector] public int debugTaxiPathIndex;
    /// <summary>
    /// NonSerialized fields like this one are not saved into the asset, so they revert to their
    /// defaults whenever the object is reloaded.
    /// </summary>
    [NonSerialized] public float DebugComplianceDelaySeconds;
    [NonSerialized] public bool DebugComplianceAnticipate;
    /// <summary>
    /// Uses an OrdinalIgnoreCase comparer, so a lookup for "abc123" matches a stored "ABC123".
    /// </summary>
    [NonSerialized] public readonly HashSet<string> retiredPlayerCallsigns = new(StringComparer.OrdinalIgnoreCase);
    // Flight-leg tracking, remembered so it survives post-landing reassignment
    [NonSerialized] public string currentLegOriginIcao = string.Empty;
    [NonSerialized] public string currentLegDestinationIcao = string.Empty;

    /// <summary>
    /// Sets the current flight leg's origin and destination.
    /// </summary>
    public void SetCurrentLeg(string originIcao, string destinationIcao)
    {
        // A null argument becomes an empty string, so the leg fields are never null after this
        // call, and both codes are upper-cased.
        currentLegOriginIcao = (originIcao ?? string.Empty).ToUpperInvariant();
        currentLegDestinationIcao = (destinationIcao ?? string.Empty).ToUpperInvariant();
    }

    /// <summary>
    /// Called when the player aircraft lands at an airport. Promotes the landed airport to the new origin.
    /// If the landed airport is the current destination, the destination is cleared; otherwise it is kept.
    /// </summary>
    public void NotifyLandedAt(string icao, FlightPlan plan)
    {
        if (string.IsNullOrEmpty(icao)) return;
        icao = icao.ToUpperInvariant();

        // Resolved before the origin is overwritten below, so the lookup still sees the old leg
        // or, if no leg is set, the plan's destination.
        string dest = ResolveLegDestinationIcao(plan);
        bool isAssignedDestination = string.Equals(icao, dest, StringComparison.OrdinalIgnoreCase);

        // Example with origin ABCD and destination WXYZ: landing at "wxyz" matches, so the
        // destination is cleared and the origin becomes WXYZ. Landing at EFGH instead keeps WXYZ
        // as the destination and makes EFGH the origin.
        currentLegDestinationIcao = isAssignedDestination ? string.Empty : (dest ?? string.Empty).ToUpperInvariant();
        currentLegOriginIcao = icao;
    }

    /// <summary>Returns the current leg's origin icao, falling back to plan.planDepartureIcao.</summary>
    public string ResolveLegOriginIcao(FlightPlan plan)
    {
        if (!string.IsNullOrEmpty(currentLegOriginIcao)) return currentLegOriginIcao;
        return plan?.planDepartureIcao ?? string.Empty;
    }

    /// <summary>
    /// Returns the current leg's destination icao. If a leg is in progress (origin non-empty) the destination
    /// may legitimately be empty.
    /// </summary>
    public string ResolveLegDestinationIcao(FlightPlan plan)
    {
        // Once a leg has an origin, the stored destination is returned even when it is empty. This
        // keeps a finished leg from being refilled with the plan's destination.
        if (!string.IsNullOrEmpty(currentLegOriginIcao))
        {
            return currentLegDestinationIcao;
        }
        return plan?.planDestinationIcao ?? string.Empty;
    }

    // DO NOT CHANGE THESE -------------------------------------------------------------------
    [field: SerializeField] public int ZuluHours { get; private set; }
    [field: SerializeField] public int ZuluMinutes { get; private set; }
    [field: SerializeField] public int LocalTimeZoneOffset { get; private set; }
    [field: SerializeField] public int LocalHours { get; private set; }
    [field: SerializeField] public int LocalMinutes { get; private set; }
    [field: SerializeField] public int TrafficSeconds { get; private set; }
    //----------------------------------------------------------------------------------------
    private void SetZuluSimTimeInSeconds()
    {
        simZuluSecondsOfDay = ZuluHours * 60 * 60 + ZuluMinutes * 60 % 86400;
        // Adding 86400 and taking the remainder again folds C#'s negative remainder back into
        // range. For example, zulu 3600 with offset -5 gives -14400, then 72000, which is 20:00
        // local.
        simLocalSecondsOfDay = (((((simZuluSecondsOfDay + LocalTimeZoneOffset * 60 * 60) % 86400) + 86400) % 86400));
        int whatHourIsZulu = simZuluSecondsOfDay / 60 / 60;
        // With zulu hour 1 and offset -5, this gives -4 % 24 = -4, and the next line lifts it to
        // 20.
        LocalHours = (whatHourIsZulu + LocalTimeZoneOffset) % 24;
        if (LocalHours < 0) LocalHours += 24;
        // Local minutes copy zulu minutes because the offset is applied only in whole hours.
        LocalMinutes = ZuluMinutes;
        // Counts seconds from the start of the week. On day 2 at 01:00 zulu, this gives 2 * 86400
        // + 3600 = 176400.
        TrafficSeconds = simDayOfWeekNum * 60 * 60 * 24 + simZuluSecondsOfDay;
    }
    private void SetZuluSimTimeInNow()
    {
        // Takes hour, minute and weekday from the machine's UTC clock. DayOfWeek numbers Sunday as
        // 0, which matches SimDaysWeek.
        DateTime now = DateTime.UtcNow;
        ZuluHours = now.Hour;
        ZuluMinutes = now.Minute;
        simZuluSecondsOfDay = now.Hour * 60 * 60 + now.Minute * 60 % 86400;
        simDayOfWeekNum = (int)now.DayOfWeek;
        simLocalSecondsOfDay = (((((simZuluSecondsOfDay + LocalTimeZoneOffset * 60 * 60) % 86400) + 86400) % 86400));
        int whatHourIsZulu = simZuluSecondsOfDay / 60 / 60;
        LocalHours = (whatHourIsZulu + LocalTimeZoneOffset) % 24;
        if (LocalHours < 0) LocalHours += 24;
        LocalMinutes = ZuluMinutes;
        TrafficSeconds = simDayOfWeekNum * 60 * 60 * 24 + simZuluSecondsOfDay;
    }
    private void AddZuluHour()
    {
        // The remainder wraps midnight, so adding an hour at 23:30 zulu gives 00:30. The day of
        // week and TrafficSeconds are left as they were.
        simZuluSecondsOfDay = (simZuluSecondsOfDay + 60 * 60) % 86400;
        simLocalSecondsOfDay = (((((simZuluSecondsOfDay + LocalTimeZoneOffset * 60 * 60) % 86400) + 86400) % 86400)); ;
        int whatHourIsZulu = simZuluSecondsOfDay / 60 / 60;
        SetZuluHours(whatHourIsZulu);
        LocalHours = (whatHourIsZulu + LocalTimeZoneOffset) % 24;
        if (LocalHours < 0) LocalHours += 24;
        LocalMinutes = ZuluMinutes;
    }
    public void SetTrafficSeconds(int trafficSeconds) => TrafficSeconds = trafficSeconds;
    public void SetZuluHours(int hours)
    {
        // Zulu hours wrap into 0..23 for non-negative input, so 26 becomes 2. Local hours apply
        // the offset and are lifted back into range when they go negative.
        ZuluHours = hours % 24;
        LocalHours = (hours + LocalTimeZoneOffset) % 24;
        if (LocalHours < 0) LocalHours += 24;
    }
    public void SetZuluMins(int mins)
    {
        // Zulu and local minutes are given the same value because time zones are offset only by
        // whole hours here.
        ZuluMinutes = mins % 60;
        LocalMinutes = mins % 60;
    }
    [field: SerializeField] public bool EnableDebugCircle { get; set; }
    [field: SerializeField] public bool EnableDebugPushback { get; set; }
    [field: SerializeField] public bool EnableDebugTaxi { get; set; }
    [field: SerializeField] public bool EnableDebugFlight { get; private set; }
    [field: SerializeField] public bool EnableLogReplay { get; set; }
    public int LogReplayIndex { get; set; }
    /// <summary>
    /// Each link is null-conditional, so a missing commonData, DebugData or point list yields 0
    /// instead of throwing.
    /// </summary>
    public int LogReplayTotal => commonData?.DebugData?.logReplayPoints?.Count ?? 0;
    private void ResetReplayIndex()
    {
        LogReplayIndex = 0;
    }
    private void SpeedTaxi()
    {
        airspeedKnots = 15;
        groundVelocity = 15;
    }
    private void SpeedClimb()
    {
        int climbSpeed = playerAircraft.AircraftPerformanceData.climb.First().speed;
        airspeedKnots = climbSpeed;
        // Ground speed is the airspeed plus the aircraft's ground speed differential. Climb uses
        // the first climb entry, and descent below uses the last descent entry.
        groundVelocity = climbSpeed + playerAircraft.AircraftData.GroundSpeedDifferentialKnots;
    }
    private void SpeedCruise()
    {
        int cruiseSpeed = playerAircraft.AircraftPerformanceData.cruise.speed;
        airspeedKnots = cruiseSpeed;
        groundVelocity = cruiseSpeed + playerAircraft.AircraftData.GroundSpeedDifferentialKnots;
    }
    private void SpeedDescent()
    {
        int descentSpeed = playerAircraft.AircraftPerformanceData.descent.Last().speed;
        airspeedKnots = descentSpeed;
        groundVelocity = descentSpeed + playerAircraft.AircraftData.GroundSpeedDifferentialKnots;
    }
    private void SpeedApproach()
    {
        int approachSpeed = playerAircraft.AircraftPerformanceData.arrivalLegs.finalApproachSpeed;
        airspeedKnots = approachSpeed;
        groundVelocity = approachSpeed + playerAircraft.AircraftData.GroundSpeedDifferentialKnots;
    }
    [field: SerializeField] public bool EnableAssignedAlt { get; private set; }
    /// <summary>
    /// Range attributes only limit inspector editing. Values assigned from code are not clamped.
    /// </summary>
    [field: SerializeField, Range(150, 500)] public int CircleSpeedKnots { get; set; } = 280;
    [field: SerializeField, Range(5000, 45000)] public int CircleAltitudeFeet { get; set; } = 35000;
    [field: SerializeField] public bool EnableAutoClimbDescend { get; private set; } = true;
    [field: SerializeField] public bool EnableVNav { get; private set; } = true;
    /// <summary>
    /// Each of these gates needs EnableDebugFlight together with its own toggle. The assigned
    /// altitude and heading values matter only while VNav or LNav is off.
    /// </summary>
    bool VerticalValid => EnableDebugFlight && EnableAutoClimbDescend;
    bool AssignedAltVisible => VerticalValid && !EnableVNav;
    private void ComplyAltitudeInstruction()
    {
        // On the ground, all three altitudes snap to the nearest airport's elevation. In the air,
        // only the ClimbToAltitude target is set to the assigned altitude, and the current
        // altitudes are left unchanged.
        if (playerAircraft.AircraftData.IsOnGround)
        {
            Airport closesAirport = playerAircraft.ReturnClosestAirport();
            if (closesAirport == null) return;

            altitude = closesAirport.elevationFeet;
            pressureAltitude = closesAirport.elevationFeet;
            trueAltitude = closesAirport.elevationFeet;
        }
        else
        {
            ClimbToAltitude = playerAircraft.AircraftStateFlags.assignedAltitude;
        }
    }
    [field: SerializeField] public bool EnableAssignedHeading { get; private set; }
    [field: SerializeField, Range(0, 360)] public int TurnToHeading { get; private set; }
    [field: SerializeField] public int ClimbToAltitude { get; private set; } = 10000;
    [field: SerializeField] public bool EnableAutoHeading { get; private set; } = true;
    [field: SerializeField] public bool EnableLNav { get; private set; } = true;
    [field: SerializeField, Range(0, 6000)] public int VerticalSpeedFpm { get; private set; } = 1800;
    [field: SerializeField, Range(0, 30)] public int BankAngleDegrees { get; private set; } = 25;
    [field: SerializeField, Range(0.5f, 5)] public float CircleTurnRate { get; set; } = 1.5f;
    bool HeadingValid => EnableDebugFlight && EnableAutoHeading;
    bool AssignedHeadingVisible => HeadingValid && !EnableLNav;
    bool AutoClimbingEnabled => EnableDebugFlight && EnableAutoClimbDescend;
    bool AutoHeadingEnabled => EnableDebugFlight && EnableAutoHeading;
    public WorldCoordinate PlayerWorldCoord => new WorldCoordinate(playerLatitude, playerLongitude);
    // Baro setting offset (feet): trueAltitude - pressureAltitude, clamped to +/-1500 ft.
    public float BaroDatumOffsetRawFeet => trueAltitude != 0f
        ? Mathf.Clamp(trueAltitude - pressureAltitude, -1500f, 1500f)
        : 0f;
    [NonSerialized] private float baroDatumOffsetSlewedFeet;
    [NonSerialized] private bool baroDatumOffsetPrimed;
    [NonSerialized] private float baroDatumOffsetLastTickTime;
    /// <summary>
    /// 8.333333 ft per second is about 500 ft per minute, so a 200 ft jump in the raw offset takes
    /// about 24 seconds to be fully reflected.
    /// </summary>
    private const float baroOffsetSlewFeetPerSecond = 8.333333f;
    private const float baroShapeZeroAltFeet = 145442f;
    private const float baroTropopauseFeet = 36089f;
    public float BaroDatumOffsetFeet => baroDatumOffsetSlewedFeet;
    // Call once per frame to advance the slew toward the raw offset.
    public void TickBaroDatumOffset()
    {
        float now = Time.time;
        float raw = BaroDatumOffsetRawFeet;
        if (!baroDatumOffsetPrimed)
        {
            // The first value with sim data is copied directly rather than slewed, so readers
            // never see a ramp up from zero at startup.
            if (trueAltitude == 0f) return; // wait for first sim frame
            baroDatumOffsetSlewedFeet = raw;
            baroDatumOffsetPrimed = true;
            baroDatumOffsetLastTickTime = now;
            return;
        }
        // Clamped at zero so a time that does not advance cannot move the value backwards. A 0.1 s
        // frame allows a step of about 0.83 ft toward the raw offset.
        float deltaT = Mathf.Max(now - baroDatumOffsetLastTickTime, 0f);
        baroDatumOffsetLastTickTime = now;
        baroDatumOffsetSlewedFeet = Mathf.MoveTowards(baroDatumOffsetSlewedFeet, raw, baroOffsetSlewFeetPerSecond * deltaT);
    }
    private static float BaroOffsetShape(float altitudeFeet)
    {
        // The shape is a straight line that equals 1 at 0 ft and falls toward 0 at
        // baroShapeZeroAltFeet. Altitudes are clamped to -2000..baroTropopauseFeet first.
        float clamped = Mathf.Clamp(altitudeFeet, -2000f, baroTropopauseFeet);
        return 1f - clamped / baroShapeZeroAltFeet;
    }
    // Pressure offset at altitudeFeet, scaled by the shape line relative to the aircraft's own altitude.
    public float ReturnBaroDatumOffsetAtAltitude(float altitudeFeet)
    {
        // Reads the slewed offset, not the raw one, so lookups at other altitudes also change
        // smoothly.
        float raw = BaroDatumOffsetFeet;
        if (raw == 0f) return 0f;
        float acRatio = BaroOffsetShape(trueAltitude);
        if (acRatio < 0.7f) return raw;
        // With an offset of 300 ft, an aircraft at 10000 ft (shape 0.9312) and a target at 30000
        // ft (shape 0.7937), the result is 300 * 0.8523, about 255.7 ft.
        return raw * (BaroOffsetShape(altitudeFeet) / acRatio);
    }
    public void RegisterPlayerAircraft(PlayerAircraft playerAircraft) => this.playerAircraft = playerAircraft;
    public void SetTurnToHeading(int heading) => TurnToHeading = heading;
    public void SetClimbToAltitude(int altitude) => ClimbToAltitude = altitude;
    private void OnEnable()
    {
    }
    public bool IsAirportSameAsPlayer(string requestIcao)
    {
        // The search starts from a 9999 limit, so only airports within that distance can be
        // picked.
        float newDistance = 9999.0f;
        Airport closestAirport = null;
        // Only airports flagged isPlayerAirport are considered. Because an equal distance does not
        // skip, the later airport of a tie wins.
        foreach (Airport anAirport in commonData.AirportData.Airports.FindAll(anAirport => anAirport.isPlayerAirport))
        {
            float distance = TransformUtilities.WorldCoordDistanceMilesFloat(PlayerWorldCoord, anAirport.WorldCoord);
            if (distance > newDistance) continue;
            newDistance = distance;
            closestAirport = anAirport;
        }
        if (closestAirport == null) return false;
        // Plain string equality here is case-sensitive, unlike the leg helpers, which upper-case
        // codes.
        return closestAirport.icaoId == requestIcao;
    }
    public void SetPlayerWorldCoord(WorldCoordinate coord)
    {
        playerLatitude = coord.latitude;
        playerLongitude = coord.longitude;
    }
    public void SetComm1(string newValue, bool forceTune = false)
    {
        // Every radio setter does nothing until a PlayerAircraft is registered.
        if (!playerAircraft) return;
        string trimmed = StringUtilities.TrimFrequency(newValue);
        // Skips retuning when the trimmed value already matches, unless forceTune is set. The
        // debug senders below rely on forceTune to resend the same frequency.
        if (!forceTune && trimmed == comm1Value) return;
        comm1Value = trimmed;
        playerAircraft.TryTuneFrequency(comm1Value);
    }
    public void SetComm1Double(double newValue)
    {
        if (!playerAircraft) return;
        // Formats to three decimals, so 118.7 becomes "118.700". Unlike SetComm1, this value does
        // not go through TrimFrequency.
        string newValueString = newValue.ToString($"0.000");
        if (newValueString == comm1Value) return;
        comm1Value = newValueString;
        playerAircraft.TryTuneFrequency(newValueString);
    }
    public void SetComm2(string newValue, bool forceTune = false)
    {
        if (!playerAircraft) return;
        string trimmed = StringUtilities.TrimFrequency(newValue);
        if (!forceTune && trimmed == comm2Value) return;
        comm2Value = trimmed;
        // Comm 2 changes go to OnComm2FrequencyChanged, while comm 1 goes through
        // TryTuneFrequency.
        playerAircraft.OnComm2FrequencyChanged(comm2Value);
    }
    public void SetComm2Double(double newValue)
    {
        if (!playerAircraft) return;
        string newValueString = newValue.ToString($"0.000");
        if (newValueString == comm2Value) return;
        comm2Value = newValueString;
        playerAircraft.OnComm2FrequencyChanged(newValueString);
    }
    private void MoveForwardTaxi()
    {
        // Rotates a forward vector by the true heading about the vertical axis, scales it by 2,
        // and converts the point back to latitude and longitude. The flight variants use 33.333
        // and 100. Heading and altitude stay as they were.
        WorldCoordinate newPosition = TransformUtilities.InverseTransformCoord(Quaternion.Euler(0, trueHeading, 0) * Vector3.forward * 2.0f, this);
        playerLatitude = newPosition.latitude;
        playerLongitude = newPosition.longitude;
    }
    private void MoveForwardFlightSmall()
    {
        WorldCoordinate newFlightPosition = TransformUtilities.InverseTransformCoord(Quaternion.Euler(0, trueHeading, 0) * Vector3.forward * 33.333f, this);
        playerLatitude = newFlightPosition.latitude;
        playerLongitude = newFlightPosition.longitude;
    }
    private void MoveForwardFlightLarge()
    {
        WorldCoordinate newFlightPosition = TransformUtilities.InverseTransformCoord(Quaternion.Euler(0, trueHeading, 0) * Vector3.forward * 100.0f, this);
        playerLatitude = newFlightPosition.latitude;
        playerLongitude = newFlightPosition.longitude;
    }
    private void MoveAlongLivePathSmall() => MoveAlongLivePath(0.1f);
    private void MoveAlongLivePathLarge() => MoveAlongLivePath(0.333f);
    private void MoveToStartOfStar()
    {
        // Does nothing when the plan has no STAR. Otherwise it moves only the position to the
        // first waypoint of the STAR procedure.
        if (!playerAircraft.FlightPlan.planHasStar) return;
        WorldPosition startWorldPos = playerAircraft.FlightPlan.assignedStar.ReturnFirstWaypointInProcedure().worldPos;
        playerLatitude = startWorldPos.worldCoord.latitude;
        playerLongitude = startWorldPos.worldCoord.longitude;
    }
    public void ComplyAlititudeInstruction()
    {
        // Unlike the private ComplyAltitudeInstruction, the in-air branch writes the assigned
        // altitude directly into all three altitude fields.
        if (playerAircraft.AircraftData.IsOnGround)
        {
            Airport closesAirport = playerAircraft.ReturnClosestAirport();
            if (closesAirport == null) return;

            altitude = closesAirport.elevationFeet;
            pressureAltitude = closesAirport.elevationFeet;
            trueAltitude = closesAirport.elevationFeet;
        }
        else
        {
            altitude = playerAircraft.AircraftStateFlags.assignedAltitude;
            pressureAltitude = playerAircraft.AircraftStateFlags.assignedAltitude;
            trueAltitude = playerAircraft.AircraftStateFlags.assignedAltitude;
        }
    }
    private void SetToLanding()
    {
        // Sets the state flags as if every call and clearance up to the approach had already
        // happened, while leaving landing clearance and continue unspoken.
        playerAircraft.AircraftStateFlags.assignedRunway = playerAircraft.FlightPlan.planDestRunway;
        playerAircraft.AircraftStateFlags.isOnApproach = true;
        playerAircraft.AircraftStateFlags.hasTaxiInstructions = false;
        playerAircraft.AircraftStateFlags.isClearedIf = true;
        playerAircraft.AircraftStateFlags.isClearedIaf = true;
        playerAircraft.AircraftStateFlags.waitingCallFieldInSight = true;
        playerAircraft.AircraftStateFlags.calledFieldInSight = true;
        playerAircraft.AircraftStateFlags.vectoringSession.Reset();
        playerAircraft.AircraftStateFlags.waitingCallReadyDescent = true;
        playerAircraft.AircraftStateFlags.hasDescentInstruction = true;
        playerAircraft.AircraftStateFlags.hasReachedCruise = true;
        playerAircraft.AircraftStateFlags.isLandingPhase = true;
        playerAircraft.AircraftStateFlags.hasLandingClearance = false;
        playerAircraft.AircraftStateFlags.hasSpokenContinue = false;
        bool isGeneralAviation = playerAircraft.AircraftPerformanceData.isGA;

        // Gate assignment uses the airport closest to the aircraft right now, not the plan's
        // destination airport.
        playerAircraft.ReturnClosestAirport().airportInstance.GateController.AssignGateByPositionPlayer(playerAircraft, commonData, false, false);
        // Loads the assigned approach's waypoints into the aircraft's path.
        playerAircraft.WaypointPath.PopulatePath(playerAircraft.FlightPlan.assignedApproach.Waypoints, true);
    }
    private void SetToDescent()
    {
        playerAircraft.AircraftStateFlags.waitingCallReadyDescent = true;
        playerAircraft.AircraftStateFlags.hasDescentInstruction = true;
        FlightPlan fp = playerAircraft.FlightPlan;
        // A STAR takes precedence over the enroute route. With neither, only the descent flags
        // change.
        if (fp.planHasStar)
        {
            playerAircraft.WaypointPath.PopulatePath(playerAircraft.FlightPlan.assignedStar.Path.Waypoints, true);
        }
        else if (fp.planHasRoute)
        {
            playerAircraft.WaypointPath.PopulatePath(playerAircraft.FlightPlan.route.Waypoints, true);
        }
    }
    private void SetToClimbOut()
    {
        playerAircraft.AircraftStateFlags.waitingCallReadyDescent = false;
        playerAircraft.AircraftStateFlags.hasDescentInstruction = false;
    }
    [SerializeField, HideInInspector] private WorldCoordinate debugCachedPosition;
    [SerializeField, HideInInspector] private float debugCachedHeading;
    [SerializeField] private AirportData airportData;

    private void DebugRestorePositon()
    {
        playerLatitude = debugCachedPosition.latitude;
        playerLongitude = debugCachedPosition.longitude;
        trueHeading = debugCachedHeading;
    }
    public void SetPlayerToFirstAirport()
    {
        if (this.playerAircraft == null || this.playerAircraft.FlightPlan == null) return;

        // Looks the airport up in this asset's own airportData field, not in
        // commonData.AirportData.
        Airport airport = this.airportData.ReturnAirportByIcao(this.playerAircraft.FlightPlan.planDepartureIcao);

        if (airport == null) return;

        this.playerLatitude = airport.latitude;
        this.playerLongitude = airport.longitude;
    }

    private void SetPlayerToSecondAirport()
    {
        if (this.playerAircraft == null || this.playerAircraft.FlightPlan == null) return;

        Airport airport = this.airportData.ReturnAirportByIcao(this.playerAircraft.FlightPlan.planDestinationIcao);

        if (airport == null) return;

        this.playerLatitude = airport.latitude;
        this.playerLongitude = airport.longitude;
    }

    private void DebugCachePosition()
    {
        // Pairs with DebugRestorePositon, which restores this serialized position and heading.
        debugCachedPosition = this.PlayerWorldCoord;
        debugCachedHeading = trueHeading;
    }
    private void DebugSendComm1()
    {
        if (string.IsNullOrEmpty(comm1Value)) return;
        SetComm1(comm1Value, forceTune: true);
    }

    private void DebugSendComm2()
    {
        if (string.IsNullOrEmpty(comm2Value)) return;
        SetComm2(comm2Value, forceTune: true);
    }

    private void StopComm2()
    {
        if (string.IsNullOrEmpty(comm2Value)) return;
        // Forces "0.000" through SetComm2, but only when a comm 2 value is already set.
        SetComm2("0.000", forceTune: true);
    }

    private void MoveAlongLivePath(float amount)
    {
        WaypointPath playerPath = playerAircraft.WaypointPath;
        // Reads the path's current progress and offsets it. The path itself is not advanced here,
        // and the result is clamped to 0..1.
        float newProgress = playerPath.CurrentSegmentProgress;
        newProgress += amount;
        newProgress = Mathf.Clamp01(newProgress);
        Waypoint last = playerPath.LastWaypoint;
        Waypoint current = playerPath.CurrentWaypoint;
        if (current.Equals(Waypoint.invalidWaypoint)) return;
        WorldCoordinate lastCoord;
        Vector3 lastPos;
        // With no previous waypoint, the segment runs from the aircraft's current position to the
        // next waypoint instead.
        if (last.Equals(Waypoint.invalidWaypoint))
        {
            lastCoord = playerAircraft.WorldPosition.worldCoord;
            lastPos = playerAircraft.WorldPosition.Position;
            current = playerPath.NextWaypoint;
        }
        else
        {
            lastCoord = last.worldPos.worldCoord;
            lastPos = last.worldPos.Position;
        }
        WorldCoordinate currentCoord = current.worldPos.worldCoord;
        Vector3 currentPos = current.worldPos.Position;
        WorldCoordinate newPosition = TransformUtilities.LerpWorldCoords(lastCoord, currentCoord, newProgress);
        playerLatitude = newPosition.latitude;
        playerLongitude = newPosition.longitude;

        // The heading comes from the segment's direction in world space. True and magnetic heading
        // both get the same value.
        Vector3 direction = (currentPos - lastPos).normalized;
        float directionHeading = PositionUtilities.ReturnHeadingFromVector(direction, 0);
        trueHeading = directionHeading;
        magneticHeading = directionHeading;
    }
    private void PrintMagneticDeclination()
    {
        Debug.Log(PositionUtilities.CalculateMagneticDeclination((int)trueHeading, (int)magneticHeading));
    }
    /// <summary>
    /// Ordered to match System.DayOfWeek, so Sunday is 0, the numbering that SetZuluSimTimeInNow
    /// stores in simDayOfWeekNum.
    /// </summary>
    public enum SimDaysWeek
    {
        Sunday,
        Monday,
        Tuesday,
        Wednesday,
        Thursday,
        Friday,
        Saturday
    }
    public enum SimDaysWeekShort
    {
        Sun,
        Mon,
        Tue,
        Wed,
        Thu,
        Fri,
        Sat
    }
    public enum TimeOfDay
    {
        Morning,
        Day,
        Afternoon,
        Evening,
    }
}
