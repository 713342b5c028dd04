/*
 * Holds one aircraft's identity, performance limits, schedule times, sim telemetry flags and
 * traffic metadata, and derives from them the callsign strings used for display, speech output and
 * speech keyword matching. Callers feed values through the Set methods. SetCallsign and SetRegion
 * rebuild the full text and spoken callsign, and RefreshShortenedCallsign builds the shortened
 * forms; all of them read the current FlightNumber, Region, AirframeName and wake class, so those
 * should be set first. The callsign getters return the shortened form only while the tuned
 * controller lists this aircraft as shortened. Static wake tables give separation times, and a
 * two-entry LiveFix history tracks the latest position reports.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Serializable so Unity can show and persist the fields marked with SerializeField, including
/// auto-property backing fields reached through the field: target.
/// </summary>
[System.Serializable]
public class AircraftData
{
    // Design notes:
    // I have to hand-manage the below values since it's assuming the controller has a fresh visibility from the flight straight to the aircraft
    // (Which may not be the case in some regions like NY Metro)
    // Flights less than this value get sent to Local, they'll never go to Departure
    [SerializeField] public int centerCallDirectMiles = 100;

    /// <summary>
    /// Raw callsign as last set. The text and spoken builders read this field directly rather than
    /// the Callsign property, so they always start from the full form.
    /// </summary>
    [SerializeField] private string callsign;
    [SerializeField] private string callsignText;
    [SerializeField] public string CallsignTextFull;
    [SerializeField] public string CallsignSpokenFull;
    [SerializeField] private string callsignSpoken;
    private string callsignKeywordShort;

    /// <summary>
    /// Sentinel shared by the four zulu time properties. Each starts at -1, so a time of zero
    /// seconds still counts as set.
    /// </summary>
    public const int kZuluTimeNotSet = -1;

    [field: SerializeField] public Aircraft Aircraft { get; private set; } // Reference to Aircraft Entity

    [field: SerializeField] public string CallsignIcao { get; private set; }
    // text callsign from OC services, by default.  However,
    // Shortened callsigns can impede some aircraft identification
    // therefore we'll use the full callsign and track a "short callsign" by
    // pronounciation recognition
    public string Callsign {
        // Returns the shortened callsign only when one exists and the controller tuned by the
        // linked Aircraft reports it in its shortened list. A missing Aircraft or controller makes
        // the null-conditional chain yield null, which is not equal to true, so the full callsign
        // is used.
        get
        {
            if (!String.IsNullOrEmpty(callsignShort)
                      && ((Aircraft?.TunedControllerAI?.IsAircraftInShortenedCallsignList(Aircraft) == true)))
                  {
                      return callsignShort;
                  }
                  return callsign;
        }
        // Setting stores the raw value only. No derived string changes until
        // RegenerateCallsignTextAndSpoken or RefreshShortenedCallsign runs, and SetCallsign
        // handles the first of these.
        set
        {
            callsign = value;
        }
    }
    public string CallsignText {
        // Same shortened-list test as Callsign, but it yields the display text. That text includes
        // the wake suffix and, under FAA rules, the airframe type prefix.
        get
        {
            if (!String.IsNullOrEmpty(callsignShort)
                      && ((Aircraft?.TunedControllerAI?.IsAircraftInShortenedCallsignList(Aircraft) == true)))
                  {
                      return callsignTextShort;
                  }
                  return callsignText;
        }
        set {
            callsignText = value;
        }
      }
    public string CallsignSpoken { 
        // Same shortened-list test again, yielding the pronunciation string used for speech.
        get
        {
            if (!String.IsNullOrEmpty(callsignShort)
                      && ((Aircraft?.TunedControllerAI?.IsAircraftInShortenedCallsignList(Aircraft) == true)))
                  {
                      return callsignSpokenShort;
                  }
                  return callsignSpoken;
        }
        set {
            callsignSpoken = value;
        }
    }
    /// <summary>
    /// The shortened forms are filled only by RefreshShortenedCallsign and are cleared to empty
    /// when a flight number exists. An empty callsignShort is what makes every getter fall back to
    /// the full form.
    /// </summary>
    [field: SerializeField] private string callsignShort { get; set; } // Shortened callsign, if applicable
    [field: SerializeField] private string callsignTextShort { get; set; }
    [field: SerializeField] private string callsignSpokenShort { get; set; }

    /// <summary>
    /// Exposes the raw shortened callsign whether or not the controller currently uses it.
    /// </summary>
    public string CallsignShortForm
    {
        get => callsignShort;
    }

    // Compact form used for speech keywords (e.g. "American 1840").
    public string CallsignKeyword
    {
        // The fallback is CallsignTextFull, which RegenerateCallsignTextAndSpoken copies from the
        // unshortened display text, flight number and wake suffix included.
        get
        {
            if (!String.IsNullOrEmpty(callsignShort)
                && Aircraft?.TunedControllerAI?.IsAircraftInShortenedCallsignList(Aircraft) == true)
            {
                return callsignKeywordShort;
            }
            return CallsignTextFull;
        }
    }

    // Display-oriented callsign string that includes the shortened callign followed by wake turbulence
    public string CallsignTextShortenedDisplay { get; private set; }

    /// <summary>
    /// A non-empty flight number switches the spoken callsign to airline style and disables every
    /// shortened callsign form.
    /// </summary>
    [field: SerializeField] public string FlightNumber { get; private set; } // Flight number, if applicable
    [field: SerializeField] public string TailNumber { get; private set; } // Tail number, if applicable
    [field: SerializeField] public Phraseology Region { get; private set; } // FAA or ICAO
    [field: SerializeField] public float Altitude {get; private set;} // Real-world altitude type, in feet
    [field: SerializeField] public float GroundAltitude {get; private set;} // Real-world ground altitude, in feet
    [field: SerializeField] public int AirSpeedKnots { get; private set; } // Real-world airspeed, in knots
    [field: SerializeField] public int GroundSpeedKnots { get; private set; } // Real-world ground speed, in knots
    [field: SerializeField] public int GroundSpeedDifferentialKnots { get; private set; } // Ground speed differential, in knots
    [field: SerializeField] public bool IsOnGround {get; private set;}
    [field: SerializeField] public bool HasEverBeenOnGround {get; private set;}
    [field: SerializeField] public WorldCoordinate TopOfDescent { get; private set; } = WorldCoordinate.invalidCoord;
    [field: SerializeField] public string TransponderValue { get; private set; }
    [field: SerializeField] public string IcaoType { get; private set; }
    [field: SerializeField] public string AirframeName { get; private set; }
    [field: SerializeField] public bool IsCargo { get; private set; }

    /// <summary>
    /// ICAO wake designation (weight class) for merge / wake separation. Separate from traffic
    /// sim <c>AircraftCategory</c> SIZE rules.
    /// </summary>
    public enum WakeDesignation
    {
        Light = 0,
        Medium = 1,
        Heavy = 2,
        Super = 3
    }
    /// <summary>
    /// Defaults to Light (value 0) until SetWakeTurbulenceDesignation runs, so callsigns built
    /// before then carry no wake suffix.
    /// </summary>
    [field: SerializeField] public WakeDesignation AirframeWakeType { get; private set; }
    [field: SerializeField] public int MaxFlightLevelFeet { get; private set; }
    [field: SerializeField] public int MinRunwayLengthTakeoff { get; private set; }
    [field: SerializeField] public int MinRunwayLengthLanding { get; private set; }
    [field: SerializeField] public float CGHeightFeet { get; private set; }
    [field: SerializeField] public float StaticPitchDegrees { get; private set; }
    [field: SerializeField] public float ParkingOffsetX { get; private set; }
    [field: SerializeField] public float ParkingOffsetZ { get; private set; }
    [field: SerializeField] public int ParkingRadius { get; private set; }
    [field: SerializeField] public float AircraftLengthMeters { get; private set; }
    [field: SerializeField] public GateDetails AtGate { get; private set; }

    //////// FLIGHT DATA FROM SIM
    [field: SerializeField] public float HeadingMagnetic { get; private set; }
    [field: SerializeField] public float HeadingTrue { get; private set; }
    [field: SerializeField] public float Pitch { get; private set; }
    [field: SerializeField] public float Roll { get; private set; }
    [field: SerializeField] public TrafficAI.SimInjector TrafficInjector {get ; private set; }
    [field: SerializeField] public TrafficAI.AIAircraftManager TrafficManager {get; private set;}
    [field: SerializeField] public bool InSim { get; private set; }
    [field: SerializeField] public bool InjectingSim { get; private set; }
    [field: SerializeField] public bool IsParked { get; private set; }
    [field: SerializeField] public bool isGearDown { get; private set; }
    /// <summary>
    /// These sim readings start at -1 until the first sim value is written.
    /// </summary>
    [field: SerializeField] public float LandingAltitudeDelta { get; private set; } = -1f;
    [field: SerializeField] public float SimAltitudeAboveGround { get; private set; } = -1f;
    [field: SerializeField] public float SimPlaneAltitude { get; private set; } = -1f;
    [field: SerializeField] public bool isLandingLightOn { get; private set; }
    [field: SerializeField] public bool isPrimaryLightOn { get; private set; }
    [field: SerializeField] public bool isPreDepartureNavOn { get; private set; }
    [field: SerializeField] public bool isJetwayDockRequested { get; private set; }
    [field: SerializeField] public bool isFlapsSet { get; private set; }
    [field: SerializeField] public bool isSpoilerSet { get; private set; }
    [field: SerializeField] public bool isStateFrozen { get; private set; }
    [field: SerializeField] public bool isArrival10UpdateDone { get; private set; }
    [field: SerializeField] public bool isArrival5UpdateDone { get; private set; }
    [field: SerializeField] public int zuluDepartTimeSeconds { get; private set; } = -1;
    [field: SerializeField] public int zuluArrivalTimeSeconds { get; private set; } = -1;
    [field: SerializeField] public int zuluOffBlockTimeSeconds { get; private set; } = -1;
    [field: SerializeField] public int zuluDisplayArrivalTimeSeconds { get; private set; } = -1;
    /// <summary>
    /// Starts at -1 until SetSimObjectId runs. Engine state changes are sent to the sim under this
    /// id.
    /// </summary>
    [field: SerializeField] public int SimObjectId { get; private set; } = -1;

    /// <summary>
    /// Each Has check compares against the -1 sentinel, so passing -1 to a setter clears the time
    /// again.
    /// </summary>
    public bool HasZuluDepartTime { get { return zuluDepartTimeSeconds != kZuluTimeNotSet; } }
    public bool HasZuluArrivalTime { get { return zuluArrivalTimeSeconds != kZuluTimeNotSet; } }
    public bool HasZuluOffBlock { get { return zuluOffBlockTimeSeconds != kZuluTimeNotSet; } }
    public bool HasZuluDisplayArrival { get { return zuluDisplayArrivalTimeSeconds != kZuluTimeNotSet; } }
    /// <summary>
    /// Display times prefer the off-block and display-arrival values when they are set. For
    /// example, off-block 3600 and depart 4200 shows 3600, while an unset off-block shows 4200.
    /// </summary>
    public int DisplayDepartZuluSeconds => HasZuluOffBlock ? zuluOffBlockTimeSeconds : zuluDepartTimeSeconds;
    public int DisplayArrivalZuluSeconds => HasZuluDisplayArrival ? zuluDisplayArrivalTimeSeconds : zuluArrivalTimeSeconds;
    /// <summary>
    /// True when either source is set, so it guards DisplayDepartZuluSeconds against returning the
    /// -1 sentinel; the arrival pair works the same way.
    /// </summary>
    public bool HasDisplayDepartZulu => HasZuluOffBlock || HasZuluDepartTime;
    public bool HasDisplayArrivalZulu => HasZuluDisplayArrival || HasZuluArrivalTime;
    [field: SerializeField] public bool ForceGear { get; private set; } = false;
    /// <summary>
    /// A negative result from the type lookup means the ICAO type has no known radius, so the
    /// caller's fallback is stored instead. A radius of zero is accepted as known.
    /// </summary>
    public void setParkingRadius(CommonData commonData, int fallbackRadius)
    {
        // lookup the radius based on the type, else if unknown, use the fallback (as for v1 parking, gate spots are fixed)
        int radius = commonData.AircraftTypes.ReturnRadius(IcaoType);
        // normal
        if (radius >= 0)
        {
            ParkingRadius = radius;
            return;
        }
        // Alternative
        ParkingRadius = fallbackRadius;
        return;
    }

    /// <summary>
    /// Effective radius (m) used for "parked on another stand" checks. Prefer fuselage/ length for
    /// wide parking classes when length is known and ICAO class radius is smaller.
    /// </summary>
    public float ReturnParkingConflictRadiusMeters()
    {
        // Uses half the fuselage length when that exceeds the class radius, then adds the fixed
        // buffer. For example, radius 20 with length 70 gives 35 + 2 = 37 m, while length 30 gives
        // 15, which is smaller, so the result is 20 + 2 = 22 m. A length of zero leaves the class
        // radius in place.
        float radius = ParkingRadius;
        if (AircraftLengthMeters > 0f && AircraftLengthMeters * 0.5f > radius)
            radius = AircraftLengthMeters * 0.5f;
        return radius + parkingConflictBufferMeters;
    }

    // Additional lateral buffer (m) added to ICAO parking class/length radius for conflict checks.
    private const float parkingConflictBufferMeters = 2f;
    
    /// <summary>
    /// Stores the traffic manager and injector. SetEngineData forwards engine changes to the sim
    /// only once the injector reference is present.
    /// </summary>
    public void DefineAircraftInjectorManager(TrafficAI.AIAircraftManager trafficManager, TrafficAI.SimInjector trafficInjector)
    {
        TrafficManager = trafficManager;
        TrafficInjector = trafficInjector;
    }
    public void SetHeadingMagnetic(float headingMagnetic)
    {
        HeadingMagnetic = headingMagnetic;
    }
    public void SetHeadingTrue(float headingTrue)
    {
        HeadingTrue = headingTrue;
    }
    public void SetPitch(float pitch)
    {
        Pitch = pitch;
    }
    public void SetRoll(float roll)
    {
        Roll = roll;
    }
    public void SetAltitude(float altitude)
    {
        Altitude = altitude;
    }
    public void SetIsGearDown(bool gearDown)
    {
        isGearDown = gearDown;
    }
    public void SetLandingAltitudeDelta(float altitudeDelta)
    {
        LandingAltitudeDelta = altitudeDelta;
    }
    public void SetSimAltitudeAboveGround(float altitude)
    {
        SimAltitudeAboveGround = altitude;
    }
    public void SetSimPlaneAltitude(float altitude)
    {
        SimPlaneAltitude = altitude;
    }
    public void SetIsLandingLightOn(bool landingLightOn)
    {
        isLandingLightOn = landingLightOn;
    }
    public void SetIsPrimaryLightOn(bool primaryLightOn)
    {
        isPrimaryLightOn = primaryLightOn;
    }
    public void SetIsPreDepartureNavOn(bool preDepartureNavOn)
    {
        isPreDepartureNavOn = preDepartureNavOn;
    }
    public void SetIsJetwayDockRequested(bool jetwayDockRequested)
    {
        isJetwayDockRequested = jetwayDockRequested;
    }
    public void SetIsFlapsSet(bool flapsSet)
    {
        isFlapsSet = flapsSet;
    }
    public void SetIsSpoilerSet(bool spoilerSet)
    {
        isSpoilerSet = spoilerSet;
    }
    public void SetIsStateFrozen(bool stateFrozen)
    {
        isStateFrozen = stateFrozen;
    }
    public void SetGroundAltitude(float altitude)
    {
        GroundAltitude = altitude;
    }
    public void SetAirSpeedKnots(int speedKnots)
    {
        AirSpeedKnots = speedKnots;
    }
    public void SetGroundSpeedKnots(int speedKnots)
    {
        GroundSpeedKnots = speedKnots;
    }
    public void SetIsCargo(bool isCargo)
    {
        // Once derived from Cargo database, don't ever change it
        if (IsCargo) { return; }

        IsCargo = isCargo;
    }
    public void SetMaxFlightLevel(int maxFlightLevel)
    {
        MaxFlightLevelFeet = maxFlightLevel;
    }
    public void SetMinRunwayLengthTakeoff(int minRunwayLength)
    {
        MinRunwayLengthTakeoff = minRunwayLength;
    }
    public void SetMinRunwayLengthLanding(int minRunwayLength)
    {
        MinRunwayLengthLanding = minRunwayLength;
    }
    public void SetCGHeight(float cgHeight)
    {
        CGHeightFeet = cgHeight;
    }
    public void SetStaticPitch(float staticPitch)
    {
        StaticPitchDegrees = staticPitch;
    }
    public void SetParkingOffsetX(float offsetX)
    {
        ParkingOffsetX = offsetX;
    }
    public void SetParkingOffsetZ(float offsetZ)
    {
        ParkingOffsetZ = offsetZ;
    }
    public void SetAircraftLength(float lengthMeters)
    {
        AircraftLengthMeters = lengthMeters;
    }

    /// <summary>Distance from nose/center offset to front wheel (game units at 0.1 scale), matches aircraft model.</summary>
    public float FrontWheelOffsetUnity
    {
        get
        {
            // ParkingOffsetX is taken as feet: 0.3048 converts it to meters and 0.1 applies the
            // game scale, so 50 ft gives 1.524 units. At or below 0.1 the offset counts as absent
            // and 40% of the length is used, so a 40 m aircraft gives 1.6 units. TailOffsetUnity
            // subtracts this from the scaled length, leaving 2.4 units in that case.
            if (ParkingOffsetX > 0.1f)
            {
                return ParkingOffsetX * 0.3048f * 0.1f;
            }
            return AircraftLengthMeters * 0.4f * 0.1f;
        }
    }

    /// <summary>Distance from fuselage center to tail (game units at 0.1 scale), matches aircraft model.</summary>
    public float TailOffsetUnity => (AircraftLengthMeters * 0.1f) - FrontWheelOffsetUnity;
    /// <summary>
    /// Passing any value other than -1 marks this time as present for the Has checks.
    /// </summary>
    public void SetZuluDepartTime(int seconds)
    {
        zuluDepartTimeSeconds = seconds;
    }
    public void SetZuluArrivalTime(int seconds)
    {
        zuluArrivalTimeSeconds = seconds;
    }
    public void SetZuluOffBlockTime(int seconds)
    {
        zuluOffBlockTimeSeconds = seconds;
    }
    public void SetZuluDisplayArrivalTime(int seconds)
    {
        zuluDisplayArrivalTimeSeconds = seconds;
    }
    /// <summary>
    /// Maps the single-letter ICAO wake category. Anything unrecognized, including null or a
    /// lowercase letter, becomes Medium. The callsign strings copy the wake suffix when they are
    /// built, so this should run before SetCallsign and RefreshShortenedCallsign.
    /// </summary>
    public void SetWakeTurbulenceDesignation(string designation)
    {
        switch (designation)
        {
            case "L":
                AirframeWakeType = WakeDesignation.Light;
                break;
            case "M":
                AirframeWakeType = WakeDesignation.Medium;
                break;
            case "H":
                AirframeWakeType = WakeDesignation.Heavy;
                break;
            case "J":
                AirframeWakeType = WakeDesignation.Super;
                break;
            default:
                AirframeWakeType = WakeDesignation.Medium;
                break;
        }
    }
    public void SetIsParked(bool isParked)
    {
        IsParked = isParked;
    }
    public void SetForceGear(bool forceGear)
    {
        ForceGear = forceGear;
    }
    /// <summary>
    /// HasEverBeenOnGround latches true on the first grounded report and is never cleared here, so
    /// it remembers a touchdown even after the aircraft is airborne again.
    /// </summary>
    public void SetIsOnGround(bool state)
    {
        IsOnGround = state;
        if(state) { HasEverBeenOnGround = true; }
    }
    public void SetIsArrival10UpdateDone(bool state) { isArrival10UpdateDone = state; }
    public void SetIsArrival5UpdateDone(bool state) { isArrival5UpdateDone = state; }
    public void SetInSim(bool state)
    {
        InSim = state;
    }
    public void SetInjectingSim(bool state)
    {
        InjectingSim = state;
    }
    public void SetSimObjectId(int objectid)
    {
        SimObjectId = objectid;
    }
    /// <summary>
    /// The full callsign strings are rebuilt only when the region actually changes, because the
    /// spoken flight number depends on Region. The shortened forms are rebuilt on every call
    /// because they branch on Region and also track the current callsign.
    /// </summary>
    public void SetRegion(Phraseology region, CommonData commonData)
    {
        var last = Region;
        Region = region;
        if (last != region)
        {
            RegenerateCallsignTextAndSpoken(commonData);
        }
        RefreshShortenedCallsign(commonData);
    }

    /// <summary>
    /// Reads the raw callsign field, the current wake class, AirframeName and FlightNumber at call
    /// time. It must therefore run after SetCallsign and after any of those values change, or the
    /// shortened strings keep old values.
    /// </summary>
    public void RefreshShortenedCallsign(CommonData commonData)
    {
        // Flights with assigned numbers (scheduled in data, also always commercial) don't do shortenened callsigns
        if (!String.IsNullOrEmpty(FlightNumber))
        {
            callsignShort = string.Empty;
            callsignTextShort = string.Empty;
            callsignSpokenShort = string.Empty;
            callsignKeywordShort = string.Empty;
            CallsignTextShortenedDisplay = string.Empty;
            return;
        }
        // In ICAO shortening, the lookup key comes from ShortenCallsignICAO with its flag false
        // and the text form with its flag true. The keyword and display copies reuse the text form
        // unchanged.
        if (Region == Phraseology.ICAO)
        {
            callsignShort = StringUtilities.ShortenCallsignICAO(callsign, false);
            callsignTextShort = (StringUtilities.ShortenCallsignICAO(callsign, true) + ReturnWakeDesignation()).Trim();
            callsignKeywordShort = callsignTextShort;
            CallsignTextShortenedDisplay = callsignTextShort;
            
            // The pronunciation lookup is keyed on the shortened callsign. Its result is then run
            // through the registration speller before the wake suffix is appended.
            var callsignTest = commonData.AirlineCodes.ReturnCallsignPronunciationByCallsign(callsignShort);
            callsignSpokenShort = (StringUtilities.ParseRegistrationToSpoken(callsignTest) + ReturnWakeDesignation()).TrimEnd();
        }
        else
        {
            // Keep numeric suffix when shortening tail numbers (strip trailing letters only).
            string shortenedCallsign = StringUtilities.ShortenCallsignFAA(callsign);

            // Under FAA phrasing, the first word of the airframe name becomes a type prefix; for
            // example, "Boeing 737-800" yields "Boeing ". The prefix goes into the display text
            // and speech but is left out of the keyword, so keyword matching uses the bare
            // shortened callsign plus wake suffix.
            string airframePrefix = ReturnAirframeTypePrefix();
            string typePrefix = string.IsNullOrEmpty(airframePrefix) ? "" : airframePrefix + " ";

            // Display text keeps aircraft type (e.g. "Boeing American 1840 Heavy").
            callsignShort = shortenedCallsign;
            // With no airframe name the prefix is empty, and Trim removes any stray space. A Light
            // or Medium aircraft with no name therefore gets just the shortened callsign.
            callsignTextShort = (typePrefix + shortenedCallsign + ReturnWakeDesignation()).Trim();
            callsignKeywordShort = (shortenedCallsign + ReturnWakeDesignation()).Trim();
            CallsignTextShortenedDisplay = callsignTextShort;

            var callsignTest = commonData.AirlineCodes.ReturnCallsignPronunciationByCallsign(shortenedCallsign);
            // Spoken: aircraft type prefix (unpronounceable literal), then registration-as-airline pronunciation.
            callsignSpokenShort = (typePrefix + StringUtilities.ParseRegistrationToSpoken(callsignTest) + ReturnWakeDesignation()).TrimEnd();
        }
    }
    public void SetTransponderValue(string value)
    {
        TransponderValue = value;
    }
    public void SetFlightNumber(string flightNumber)
    {
        FlightNumber = flightNumber;
    }
    /// <summary>
    /// These two flags decide IsEnrouteTraffic, which is true only when neither the departure nor
    /// the destination is the player airport.
    /// </summary>
    public void SetTrafficDepartureIsPlayerAirport(bool isPlayerAirport)
    {
        TrafficDepartureIsPlayerAirport = isPlayerAirport;
    }
    public void SetTrafficDestinationIsPlayerAirport(bool isPlayerAirport)
    {
        TrafficDestinationIsPlayerAirport = isPlayerAirport;
    }
    [field: SerializeField] public bool TrafficAtDestination { get; private set; }
    [field: SerializeField] public bool TrafficInitialCall { get; private set; } = false;
    [field: SerializeField] public bool TrafficDepartureIsPlayerAirport { get; private set; }
    [field: SerializeField] public bool TrafficDestinationIsPlayerAirport { get; private set; }
    [field: SerializeField] public string TrafficExternalId { get; private set; }
    [field: SerializeField] public string TrafficTitle { get; private set; }
    [field: SerializeField] public string TrafficLivery { get; private set; }
    [field: SerializeField] public TrafficAI.ModelAuthor TrafficModelAuthor { get; private set; }
    /// <summary>
    /// True only for two of the model-author values; every other author reports false.
    /// </summary>
    public bool UsesNativeTrafficAnimation => TrafficModelAuthor == TrafficAI.ModelAuthor.BravoATG || TrafficModelAuthor == TrafficAI.ModelAuthor.MS24;
    [field: SerializeField] public bool TaxiUsesLandingLight { get; private set; }
    [field: SerializeField] public WorldCoordinate TrafficClimbPosition { get; private set; }
    [field: SerializeField] public WorldCoordinate TrafficDescendPosition { get; private set; }

    /// <summary>
    /// IsHeavy and IsSuper each test one exact class, so a Super aircraft is not IsHeavy.
    /// </summary>
    public bool IsHeavy => AirframeWakeType == WakeDesignation.Heavy;
    public bool IsSuper => AirframeWakeType == WakeDesignation.Super;

    public bool IsEnrouteTraffic => !TrafficDepartureIsPlayerAirport && !TrafficDestinationIsPlayerAirport;
    public void SetTrafficExternalId(string externalId)
    {
        TrafficExternalId = externalId;
    }
    /// <summary>
    /// Two engine records, each holding rotation data. SetEngineData recreates both if either is
    /// null.
    /// </summary>
    [field: SerializeField] public EngineData EngineData1 { get; private set; }
    [field: SerializeField] public EngineData EngineData2 { get; private set; }

    public void SetEngineData(int engineIndex, int nodal1, int nodal2)
    {
        // in case we erroneously wipe them out
        if (EngineData1 == null || EngineData2 == null)
        {
            ResetEngines();
        }

        // engineIndex 0 updates EngineData1, and any other value updates EngineData2. When the
        // update reports success, the aircraft is in the sim and the injector reference is
        // present, engines engineIndex + 1 and engineIndex + 3 are switched on. Index 0 therefore
        // signals engines 1 and 3, and index 1 signals engines 2 and 4.
        var success = false;
        // 1-2
        if (engineIndex == 0)
        {
            success = EngineData1.SetEngineRotationData(nodal1, nodal2);
        }
        // 3-4
        else
        {
            success = EngineData2.SetEngineRotationData(nodal1, nodal2);
        }

        // if it worked, and we're live with a sim ID, and injecting into the sim
        if (success && InSim && TrafficInjector)
        {
            TrafficInjector.AircraftEngineStateChange(SimObjectId, engineIndex + 1, true);
            TrafficInjector.AircraftEngineStateChange(SimObjectId, engineIndex + 3, true);
        }
    }

    /// <summary>
    /// Replaces both records with fresh EngineData instances, discarding any rotation data held
    /// before.
    /// </summary>
    public void ResetEngines()
    {
        EngineData1 = new EngineData();
        EngineData2 = new EngineData();
    }
    [field: SerializeField] public int SimGroundVelocity { get; private set; }

    public void SetSimGroundVelocity(int groundVelocity)
    {
        SimGroundVelocity = groundVelocity;
    }

    /// <summary>
    /// Estimates how far ground speed sits above or below indicated airspeed. It converts IAS to
    /// TAS with a pressure-ratio approximation, scales the wind by an altitude curve relative to
    /// the player's altitude, adds the wind component along the true heading, and stores the
    /// truncated difference. On the ground the result is forced to zero.
    /// </summary>
    public void CalculateGroundSpeedDifferential(float windDirectionDeg, float windVelocityKnots, float playerAltitudeFt)
    {
        if (IsOnGround)
        {
            GroundSpeedDifferentialKnots = 0; // On the ground, no differential
            return;
        }

        // Aircraft calculations stay physics-realistic (no wind curve adjustment)
        float altitude = Mathf.Max(Altitude, 0f); // AGL in feet, ensure non-negative

        // Calculate density ratio sigma (ρ/ρ0) using ISA standard atmosphere model
        float sigma;
        // 36,089 ft is the ISA tropopause. Above it the ratio starts from 0.7519, which equals 1 -
        // 6.875e-6 × 36089 to four places, so the two branches meet at the boundary before the
        // exponential decay takes over.
        if (altitude <= 36089f)
        {
            // Troposphere (0 to 36,089 ft): sigma ≈ (1 - 6.875e-6 * h)^4.2559
            float pressureRatio = Mathf.Pow(1 - 6.875e-6f * altitude, 4.2559f);
            sigma = pressureRatio; // Assuming temperature effects are minimal for this approximation
        }
        else
        {
            // Lower Stratosphere (above 36,089 ft): exponential decay from the value at 36,089 ft
            float p0_36089 = Mathf.Pow(0.7519f, 4.2559f); // Ratio at 36,089 ft
            float exponent = -(altitude - 36089f) / 20806f;
            float pressureRatio = p0_36089 * Mathf.Exp(exponent);
            sigma = pressureRatio;
        }

        // Calculate TAS for aircraft using IAS and density ratio
        float tasAircraft = AirSpeedKnots / Mathf.Sqrt(sigma);

        // TAS is IAS divided by the square root of the ratio: at 10,000 ft the ratio is about
        // 0.7385, so 250 kt IAS becomes about 290.9 kt. The wind curve rises from 0.15 at sea
        // level toward 1.0 with this 12,000 ft scale and is used for both aircraft and player; at
        // 10,000 ft it is about 0.631.
        float windExponentialFactor = 12000f;

        // Wind effect magnitude (how much wind affects the aircraft)
        float windMagnitude = 0.15f + 0.85f * (1 - Mathf.Exp(-altitude / windExponentialFactor));

        // Player altitude, floored at 100 ft
        float playerAltitude = Mathf.Max(playerAltitudeFt, 100f);
        // The player's curve value is the divisor, so wind is scaled by the ratio of the aircraft
        // curve to the player curve. The 100 ft floor gives about 0.157, so an aircraft at 10,000
        // ft sees the wind boosted about four times.
        float playerEffectiveWindVelocity = 0.15f + 0.85f * (1 - Mathf.Exp(-playerAltitude / windExponentialFactor));

        float effectiveWindVelocity = windVelocityKnots;

        // Apply wind curve compensation to effective wind velocity: higher altitude curve = boost
        float effectiveWindVelocityCompensated = effectiveWindVelocity * (windMagnitude / playerEffectiveWindVelocity);

        // Calculate wind effect component (parallel to aircraft heading) using compensated velocity
        // E = W * cos(θ' - θ) where θ = direction wind goes to (wind FROM + 180°), θ' = aircraft heading
        float windDirectionRad = (windDirectionDeg + 180f) * Mathf.Deg2Rad; // Convert wind FROM direction to direction wind goes TO
        // Adding 180 degrees turns the FROM direction into the direction the wind blows toward, so
        // the cosine is +1 for a pure tailwind and -1 for a pure headwind. For example, heading
        // 090 with wind from 270 at 20 kt gives cos(360°) = 1 and an effect of about 80.3 kt after
        // the boost.
        float headingRad = HeadingTrue * Mathf.Deg2Rad; // Convert aircraft heading to radians

        // Calculate wind effect parallel to aircraft heading (component of wind along aircraft direction)
        float windEffect = effectiveWindVelocityCompensated * Mathf.Cos(windDirectionRad - headingRad);

        // Ground speed = TAS + Wind Effect
        float groundSpeedCalculated = tasAircraft + windEffect;

        // The cast truncates toward zero. Continuing the example, 290.9 + 80.3 - 250 is about
        // 121.2, stored as 121. Subtracting IAS rather than TAS means the differential includes
        // the altitude TAS gain as well as the wind.
        int groundSpeedDifferentialKnots = (int)(groundSpeedCalculated - AirSpeedKnots);

        // Store corrected ground speed for immediate use
        GroundSpeedDifferentialKnots = groundSpeedDifferentialKnots;
    }

    /// <summary>
    /// Releases the gate's parked record and drops the reference, so a second call finds null and
    /// does nothing.
    /// </summary>
    public void TrySetGateUnoccupied()
    {
        if (AtGate != null)
        {
            AtGate.ClearParkedAircraft();
            AtGate = null;
        }
    }
    public void SetAirframeData(AirframeData airframe)
    {
        Airframe = airframe;
    }
    /// <summary>
    /// Only records the gate reference; clearing the gate's own parked record happens in
    /// TrySetGateUnoccupied.
    /// </summary>
    public void SetGateOccupied(GateDetails gate)
    {
        AtGate = gate;
    }
    public void SetTrafficAtDestination(bool atDestination)
    {
        TrafficAtDestination = atDestination;
    }
    public void SetTrafficInitialCall(bool initialCall)
    {
        TrafficInitialCall = initialCall;
    }
    public void SetTrafficClimbPosition(WorldCoordinate climbPosition)
    {
        TrafficClimbPosition = climbPosition;
    }
    public void SetTrafficDescendPosition(WorldCoordinate descendPosition)
    {
        TrafficDescendPosition = descendPosition;
    }
    [field: SerializeField] public AircraftData.AirframeData Airframe;

    #region Radio
    // Azure/OS may be needed for radio pronunciations

    

    // Since the shortened callsign is also well-known-callsign-rule based 
    public void SetCallsign(string callsign, CommonData commonData)
    {
        // Assigns through the Callsign setter, which writes the raw field that
        // RegenerateCallsignTextAndSpoken then reads.
        Callsign = callsign;
        
        // Ok so, Pronunciations can change at runtime by the user :(
        // in theory we would want this to be fixed for the object even at load
        RegenerateCallsignTextAndSpoken(commonData);
    }

    public void RegenerateCallsignTextAndSpoken(CommonData commonData)
    {
        // The pronunciation is looked up from the raw callsign, never from a shortened form.
        var callsignTest = commonData.AirlineCodes.ReturnCallsignPronunciationByCallsign(callsign);

        // Joins callsign, flight number and wake suffix, trims the result and collapses runs of
        // two or more spaces. With no flight number and a Heavy class, "N123AB" + " " + "" + "
        // Heavy" has two spaces in the middle and becomes "N123AB Heavy".
        CallsignText = Regex.Replace((callsign + " " + FlightNumber + ReturnWakeDesignation()).Trim(), @" {2,}", " ");
            // Copied after the setter so the full copy holds the same unshortened string that the
            // shortened getters bypass.
            CallsignTextFull = callsignText;

        // Without a flight number the pronunciation is spelled as a registration. With one, it is
        // kept as is and followed by the flight number spoken under the current Region rules, so
        // Region should be set before this runs.
        CallsignSpoken = Regex.Replace(((string.IsNullOrEmpty(FlightNumber)
                    ? StringUtilities.ParseRegistrationToSpoken(callsignTest)
                    : callsignTest)
                + " " + (string.IsNullOrEmpty(FlightNumber) ? "" : StringUtilities.ParseFlightNumberToSpoken(FlightNumber, Region))
                + ReturnWakeDesignation())
                .TrimEnd(), @" {2,}", " ");

            CallsignSpokenFull = callsignSpoken;
        
    }
    public void SetCallsignIcao(string icaocallsign)
    {
        CallsignIcao = icaocallsign;
    }
    public void SetIcaoType(string icaotype)
    {
        IcaoType = icaotype;
    }
    public void SetAirframeName(string airframeName)
    {
        AirframeName = airframeName;
    }

    /// <summary>
    /// Returns the first space-separated word of the trimmed airframe name, or the whole name if it
    /// has no space. Leading spaces are trimmed first, so a found space is never at index zero; for
    /// example, "Airbus A320" gives "Airbus".
    /// </summary>
    string ReturnAirframeTypePrefix()
    {
        if (string.IsNullOrEmpty(AirframeName))
        {
            return string.Empty;
        }

        string trimmed = AirframeName.Trim();
        int separatorIndex = trimmed.IndexOf(' ');
        return separatorIndex > 0 ? trimmed.Substring(0, separatorIndex) : trimmed;
    }
    public void SetTailNumber(string tailnumber)
    {
        TailNumber = tailnumber;
    }
    public void SetTrafficTitle(string title)
    {
        TrafficTitle = title;
    }
    public void SetTrafficLivery(string livery)
    {
        TrafficLivery = livery;
    }
    public void SetTrafficModelAuthor(TrafficAI.ModelAuthor author)
    {
        TrafficModelAuthor = author;
    }
    public void SetTaxiUsesLandingLight(bool value)
    {
        TaxiUsesLandingLight = value;
    }
    
    #endregion
        #region WAKE
    /// <summary>
    /// The leading space lets callers append the suffix straight after a callsign. Light and Medium
    /// add nothing, so those callsigns carry no wake word.
    /// </summary>
    public string ReturnWakeDesignation()
    {
        switch (AirframeWakeType)
        {
            case WakeDesignation.Heavy:
                return " Heavy";
            case WakeDesignation.Super:
                return " Super";
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Gives the required gap in seconds between a leader and the follower behind it; only a
    /// heavier leader ahead of a lighter follower needs a gap. For example, Heavy leading Light
    /// needs 120 and Super leading Heavy needs 120, while Super behind Super, or any follower
    /// behind Light, needs 0.
    /// </summary>
    public static float RequiredWakeSeparationSeconds(WakeDesignation leader, WakeDesignation follower)
    {
        switch (leader)
        {
            case WakeDesignation.Super:
                switch (follower)
                {
                    case WakeDesignation.Light:
                    case WakeDesignation.Medium:
                        return 180f;
                    case WakeDesignation.Heavy:
                        return 120f;
                    default:
                        return 0f;
                }
            case WakeDesignation.Heavy:
                return follower == WakeDesignation.Medium || follower == WakeDesignation.Light ? 120f : 0f;
            case WakeDesignation.Medium:
                return follower == WakeDesignation.Light ? 120f : 0f;
            default:
                return 0f;
        }
    }

    /// <summary>
    /// Largest wake separation (seconds) any follower class needs behind this leader class.
    /// Used by the radar merge solver as the symmetric wake-time proxy.
    /// </summary>
    public static float MaxWakeSeparationForLeader(WakeDesignation leader)
    {
        // Each value is the largest entry in that leader's row of RequiredWakeSeparationSeconds:
        // 180 for Super, 120 for Heavy and Medium, and 0 for Light.
        switch (leader)
        {
            case WakeDesignation.Super:
                return 180f;
            case WakeDesignation.Heavy:
                return 120f;
            case WakeDesignation.Medium:
                return 120f;
            default:
                return 0f;
        }
    }
        #endregion
        #region LiveFix
    /// <summary>
    /// Two-deep history: each push shifts the latest fix into the previous slot and discards the
    /// older previous one.
    /// </summary>
    public LiveFix LiveFixLatest { get; private set; }
    public LiveFix LiveFixPrevious { get; private set; }

    /// <summary>
    /// A default LiveFix has a receivedRealtime of zero. Before any push, or after ClearLiveFixes,
    /// HasLiveFix is therefore false and the age is float.MaxValue.
    /// </summary>
    public bool HasLiveFix => LiveFixLatest.IsValid;
    public float LiveFixAgeSeconds => LiveFixLatest.AgeSeconds;

    public void PushLiveFix(LiveFix fix)
    {
        LiveFixPrevious = LiveFixLatest;
        LiveFixLatest = fix;
    }

    public void ClearLiveFixes()
    {
        LiveFixLatest = default;
        LiveFixPrevious = default;
    }
    #endregion
        #region CenterData

    /// <summary>
    /// Plain holder for a frequency lookup's input and result. inputRange starts at 1 and the
    /// strings start empty, so unset results are not null.
    /// </summary>
    public class CenterData
    {
        public double inputFrequency;
        public string inputCenterName = "";
        public double inputRange = 1;
        public double latitude;
        public double longitude;
        public double foundLatitude;
        public double foundLongitude;
        public string foundCenterName = "";
        public string foundFrequency = "";
        public double distanceFromHere;

    }

    #endregion

    /// <summary>
    /// Plain airframe performance values, attached through SetAirframeData and exposed by the
    /// Airframe field; no method here reads them.
    /// </summary>
    public class AirframeData
    {
        public double wingSpan;
        public double takeoffSpeed;
        public double climbSpeed;
        public double cruiseSpeed;
        public double approachSpeed;
        public double landingSpeed;
        public double cruiseAlt;
        public double descentRate;
    }
}

/// <summary>
/// A timestamped position report. Validity is inferred from the receive time, so a fix must carry a
/// positive realtime stamp or it reads as absent.
/// </summary>
public struct LiveFix
{
    public WorldCoordinate coord;
    public int altitudeFeet;
    public int headingDegrees;
    public int groundSpeedKnots;
    public int verticalRateFpm;
    /// <summary>Unity.time.realtimeSinceStartup</summary>
    public float receivedRealtime;
    public bool IsValid => receivedRealtime > 0f;
    /// <summary>
    /// Age is measured against Time.realtimeSinceStartup, which keeps running regardless of time
    /// scale. Invalid fixes report float.MaxValue, so any freshness threshold treats them as stale.
    /// </summary>
    public float AgeSeconds => IsValid ? (Time.realtimeSinceStartup - receivedRealtime) : float.MaxValue;
}
