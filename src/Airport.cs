/*
 * Holds one airport's static data (runways, gates, procedures, comm rows, taxi points) and its
 * live operating state, and turns weather and operations data into runway and frequency choices.
 * DefineRunwaysFromMetar resets each runway's active departure and arrival flags, then re-derives
 * them from the METAR wind, the ops record for the ICAO, the sim clock and weekday, and
 * simbriefRunway, and finally raises OnActiveRunwaysRedefined. The Load*, Apply* and Prune*
 * methods edit the comms list in place, and several of them end by calling DefineHasComms so the
 * has* flags match the list that the frequency lookups read. Runway assignment for aircraft reads
 * the active flags; at the player airport it also scores taxi routes to each runway entry point
 * through the pathing objects on airportInstance. SetExtraRunwayDetails derives runway geometry,
 * lengths, parallels and backtrack classes, and rekeys runwaysById when it renames a runway, so
 * DefineRunwaysById is expected to have run on the same runway list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Pathing;
using UnityEngine;

[Serializable]
public class Airport {
    public string icaoId;
    public string name;
    public bool hasIfr;
    public bool speedDescriptorsAvailable;
    public double latitude;
    public double longitude;
    public int elevationFeet;
    public string areaCode;
    public float magneticVariation;
    /// <summary>
    /// Runway bearings and the METAR wind direction in this class are corrected with
    /// magneticDeclination, not magneticVariation.
    /// </summary>
    public int magneticDeclination;
    public int transitionLevel;
    /// <summary>
    /// Set by SetAreaCodeAndRegion; decides the first element of the visual approach result and the
    /// default VFR squawk block.
    /// </summary>
    public Phraseology region;
    public bool usesMetricAltitude;
    public bool isPlayerAirport;
    public AirportLifecycle lifecycleMark;

    /// <summary>
    /// The player airport reports AirportLifecycle.Player whatever lifecycleMark holds; every other
    /// airport reports the stored mark.
    /// </summary>
    public AirportLifecycle Lifecycle => isPlayerAirport ? AirportLifecycle.Player : lifecycleMark;
    public bool vfrDataReady;
    public bool hasAtisFrequency;
    public bool hasClearanceFrequency;
    /// <summary>
    /// Set by DefineHasComms whenever any Approach or Departure row is present, whether or not it
    /// came from ops data; GetDepartureFrequencyType and GetApproachFrequencyType need it before
    /// they return the specific type.
    /// </summary>
    public bool hasOperationsDefinedFrequencies;
    public bool hasSpecificApproachFrequency;
    public bool hasSpecificDepartureFrequency;
    public bool hasApproachDepartureFrequency;
    public bool hasTowerFrequency;
    public bool hasGroundFrequency;

    /// <summary>
    /// A shared approach/departure row counts as both a departure and an approach service, so
    /// either derived flag is true when only that row exists.
    /// </summary>
    public bool hasDepartureFrequency => hasSpecificDepartureFrequency || hasApproachDepartureFrequency;
    public bool hasApproachFrequency => hasSpecificApproachFrequency || hasApproachDepartureFrequency;
    public string atisInformationPhonetic;
    public string atisInformationLetter;
    /// <summary>
    /// Passed together with atisInformationTime into ParseMetarToAtis by GenerateAtis.
    /// </summary>
    public int atisInformationIndex;
    public string atisInformationTime;
    public bool metarUpdating;
    public AirportATIS atis;
    public AirportATIS awos;
    public LLMFormattedMetar llmMetarData;
    public ApproachType approachType;
    public ApproachType approachConditions;
    public int AirlineParkingCount;
    public int GAParkingCount;
    /// <summary>
    /// Refreshed from the ops record on every runway recomputation in DefineRunwaysFromMetarCore;
    /// false when the ICAO has no ops data.
    /// </summary>
    public bool ForceGates;
    public bool isInitialTrafficInserted;
    public bool isTrafficInjectionUnderway;
    /// <summary>
    /// Refreshed alongside ForceGates from the ops record's noVectors value; false without ops
    /// data.
    /// </summary>
    public bool doNotGenerateApproachVectors;

    /// <summary>
    /// Pathing, the runway controller and the AI request events are reached through this instance,
    /// so the runway cost, usage and traffic methods need it set. ApplyOpsFrequencies treats a
    /// missing instance combined with an override CommonData as a validation run.
    /// </summary>
    [Space]
    public AirportInstance airportInstance;

    [Space]
    public List<GateDetails> gates;
    public List<RunwayDetails> runways;
    public List<Approach> approaches;
    public List<Sid> sids;
    public List<Star> stars;
    public List<CommDetails> comms;
    /// <summary>
    /// Source for ClassifyRunwayBacktrackEntries; each point is placed by its bias offsets from the
    /// airport reference and counts only when one of its connections is a taxi, parking or path
    /// segment.
    /// </summary>
    public List<TaxiPointRaw> rawTaxiPoints;

    // VFR flags
    [Space]
    [Header("VFR Flags")]
    public int vfrSquawkBlockMin = 7000;
    /// <summary>
    /// 7000 in both bounds is the unset marker that ApplyRegionVfrDefaults checks; any other value
    /// in either bound is kept as data-supplied.
    /// </summary>
    public int vfrSquawkBlockMax = 7000;
    /// <summary>
    /// Last fallback of GetCircuitDirection, after the parallel rule and the runway's own
    /// direction.
    /// </summary>
    public string vfrDirectionOfCircuits = "left";

    /// <summary>
    /// False when airportInstance is missing; otherwise mirrors the path calculator's readiness.
    /// </summary>
    public bool PathTreeReady => airportInstance && airportInstance.Pathing.PathCalculator.PathTreeReady;

    /// <summary>
    /// A new value on each read, built from latitude and longitude; the distance, bearing, terrain
    /// and airspace queries in this class start from it.
    /// </summary>
    public WorldCoordinate WorldCoord => new WorldCoordinate(latitude, longitude);

    /// <summary>
    /// Circuit direction for a runway: the parallel-runway rule first, then the
    /// runway's own data, then the airport default.
    /// </summary>
    public string GetCircuitDirection(string runwayId) {
        // Unknown or unindexed runways go straight to the airport default. Example:
        // GetCircuitDirection("27L") while 27R is active returns "left" even if 27L stores
        // "right", because the parallel rule is consulted before the runway's own data.
        if (runwaysById == null || !runwaysById.TryGetValue(runwayId, out var runway))
            return vfrDirectionOfCircuits ?? "left";
        var rejoin = ResolveParallelCircuitDirection(runwayId);
        if (rejoin != null) return rejoin;
        if (!string.IsNullOrEmpty(runway.vfrCircuitDirection))
            return runway.vfrCircuitDirection;
        return vfrDirectionOfCircuits ?? "left";
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the runway part and the airport default are
    /// alternatives: a non-null vfrDirectionOfCircuits alone makes this true, and that field starts
    /// as "left".
    /// </summary>
    public bool HasExplicitCircuitDirection(string runwayId) =>
        (runwaysById != null && runwaysById.TryGetValue(runwayId, out var runway))
            && (ResolveParallelCircuitDirection(runwayId) != null
            || !string.IsNullOrEmpty(runway.vfrCircuitDirection))
        || vfrDirectionOfCircuits != null;

    /// <summary>
    /// A parallel runway flies its circuit on the side away from the other
    /// runway of the pair, once that runway is active; null otherwise.
    /// </summary>
    private string ResolveParallelCircuitDirection(string runwayId) {
        // Needs at least a number and a suffix character; an empty or single-character id returns
        // null before runwaysById is read. runwaysById must be non-null here, which both callers
        // check first.
        if (string.IsNullOrEmpty(runwayId) || runwayId.Length < 2) return null;
        char suffix = runwayId[runwayId.Length - 1];
        if (suffix != 'L' && suffix != 'R') return null;
        // Builds the opposite parallel by swapping the final letter: "09R" gives "09L". Centre
        // runways and unsuffixed ids have already returned null above.
        var other = runwayId.Substring(0, runwayId.Length - 1) + (suffix == 'L' ? 'R' : 'L');
        if (!runwaysById.TryGetValue(other, out var otherRunway)) return null;
        // Only a partner active for departures or arrivals pushes the circuit outward; with the
        // partner idle the runway falls back to its own data or the airport default.
        if (!otherRunway.isActiveDeparture && !otherRunway.isActiveArrival) return null;
        // The circuit turns away from the partner: a right-hand parallel flies right-hand circuits
        // and a left-hand one left-hand circuits.
        return suffix == 'R' ? "right" : "left";
    }
    /// <summary>
    /// Set by GenerateAwos when neither this airport nor any airport in range supplied a METAR; not
    /// serialised.
    /// </summary>
    [NonSerialized] public bool awosGeneratedWithoutSource;
    /// <summary>
    /// Rebuilt from scratch by BuildVRPList; starts as an empty list rather than null so readers
    /// can iterate before the first build.
    /// </summary>
    public List<AirportVRP> VRPs { get; private set; } = new List<AirportVRP>();
    /// <summary>
    /// Radius passed to ReturnNearestMetarWithinRange, inside which another airport's METAR may be
    /// used for AWOS output.
    /// </summary>
    private const float awosBorrowedMetarRangeNm = 30f;

    /// <summary>
    /// Search radius handed to the airspace query when checking whether a nearby center transmits
    /// on a comm row's channel.
    /// </summary>
    private const float centerCollisionStripRangeNm = 30f;

    /// <summary>
    /// Cached terrain class for ReturnIsMountainousTerminalArea: 0 means not yet measured, 1
    /// non-mountainous, 2 mountainous.
    /// </summary>
    private int terminalTerrainClass = 0;
    /// <summary>
    /// Relief in feet above field elevation beyond which the terminal area counts as mountainous;
    /// ApplyRegionVfrDefaults also reads this constant.
    /// </summary>
    private const int MountainousReliefFeet = 3000;

    /// <summary>
    /// 27,780 m is 15 nm at 1,852 m per nm, the radius sampled for the terrain maximum.
    /// </summary>
    private const double TerrainClassRadiusMeters = 27780d;
    
    /// <summary>
    /// Filled by DefineRunwaysById; when two rows share an identifier only the first is indexed.
    /// SetExtraRunwayDetails moves a key when it renames a runway to a centre designator.
    /// </summary>
    public Dictionary<string, RunwayDetails> runwaysById = new Dictionary<string, RunwayDetails>();

    /// <summary>
    /// Empties the list first, so a null vrpData or missing icaoId leaves no stale points. A point
    /// is kept only when its associatedIcaos contains the upper-cased ICAO exactly; its bearing
    /// from the airport becomes a compass cardinal and its distance is rounded to a whole number.
    /// </summary>
    public void BuildVRPList(VRPData vrpData) {
        VRPs.Clear();
        if (vrpData == null || string.IsNullOrEmpty(icaoId)) return;
        var code = icaoId.ToUpperInvariant();
        foreach (var vrp in vrpData.VRPPoints) {
            if (vrp == null || vrp.associatedIcaos == null) continue;
            if (!vrp.associatedIcaos.Contains(code)) continue;
            var bearing = TransformUtilities.WorldCoordBearingBetween(WorldCoord, vrp.Position);
            VRPs.Add(new AirportVRP {
                VRP = vrp,
                cardinalFromAirport = StringUtilities.GetCompassDirectionCardinal(bearing),
                distanceNm = Mathf.RoundToInt(TransformUtilities.WorldCoordDistanceMilesFloat(WorldCoord, vrp.Position))
            });
        }
    }

    /// <summary>
    /// Clears then refills, so calling it again after the runway list changes drops old keys.
    /// GetCircuitDirection, ComputeCircuitDirections and QueryApproachTypeFromMetar look runways up
    /// through this index and find nothing until it has run.
    /// </summary>
    public void DefineRunwaysById() {
        runwaysById.Clear();
        foreach (var r in runways) {
            if (!runwaysById.ContainsKey(r.runwayIdentifier)) {
                runwaysById.Add(r.runwayIdentifier, r);
            }
        }
    }
    
    /// <summary>
    /// Field elevation plus 1,000 ft, rounded to the nearest hundred with Math.Round's default
    /// ties-to-even rule: elevation 433 gives 1,400, elevation 450 gives 1,400 (14.5 rounds to 14)
    /// and elevation 550 gives 1,600.
    /// </summary>
    public int vfrCircuitAlt {
        get {
            return (int)(Math.Round((elevationFeet + 1000) / 100.0) * 100);
        }
    }

    /// <summary>
    /// Same rounding as vfrCircuitAlt with a 2,000 ft offset: elevation 433 gives 2,400.
    /// </summary>
    public int vfrZoneEntryAlt {
        get {
            return (int)(Math.Round((elevationFeet + 2000) / 100.0) * 100);
        }
    }

    /// <summary>
    /// Computed exactly like vfrZoneEntryAlt, so the two values always agree.
    /// </summary>
    public int vfrDepartureMaxAlt {
        get {
            return (int)(Math.Round((elevationFeet + 2000) / 100.0) * 100);
        }
    }

    #region warmup 
    /// <summary>
    /// Static, so a subscriber hears every airport; raised after every runway recomputation through
    /// DefineRunwaysFromMetar, even when no runway became active.
    /// </summary>
    public static event Action<Airport> OnActiveRunwaysRedefined;

    #endregion
    
    
    
    #region setup
    
    /// <summary>
    /// The short-runway relaxation flag passes through to the core; the error log fires only when
    /// the airport has runways, none of them ended up active for either role, and the caller did
    /// not suppress it. Subscribers are notified last, once the flags are final.
    /// </summary>
    public void DefineRunwaysFromMetar(CommonData commonData, bool relaxShortRunwayFloorForVfr = false, bool suppressNoPreferredRunwayError = false) {
        DefineRunwaysFromMetarCore(commonData, relaxShortRunwayFloorForVfr);
        if (!suppressNoPreferredRunwayError && runways.Count > 0 && !runways.Any(r => r.isActiveDeparture || r.isActiveArrival))
            EventLogger.LogError($"[AirportOps] {icaoId}: no preferred runway could be chosen");
        OnActiveRunwaysRedefined?.Invoke(this);
    }
    
    
    
    /// <summary>
    /// Runs a chain of passes, most of which return once they activate something, so the first pass
    /// that succeeds decides: missing METAR, complex flows, the ops low-wind list, calm wind with
    /// simbriefRunway (with and without ops data), then per-runway wind status with headwind,
    /// crosswind, tailwind and low-crosswind fallbacks, a top-up for the player aircraft's length
    /// needs, and last an exact simbriefRunway match. Runways under the length floor are left out
    /// from the complex flows through the player top-up.
    /// </summary>
    private void DefineRunwaysFromMetarCore(CommonData commonData, bool relaxShortRunwayFloorForVfr = false) {

        // Floor in feet; after relaxation it is 0 and lets every runway through.
        int runwayLengthCheck = 1550; // feet

        // When every runway is under the short-runway floor (VFR-only airports),
        // the floor is dropped so the airport still gets active runways.
        if (relaxShortRunwayFloorForVfr && runways.Count > 0 &&
            !runways.Any(r => r.lengthFeet >= runwayLengthCheck)) {
            EventLogger.Log($"[AirportOps] {icaoId}: all runways below the {runwayLengthCheck}ft short-runway floor - relaxing limit to 0..", isPlayerAirport);
            runwayLengthCheck = 0;
        }
        
        // Every flag and type list is cleared first so nothing from a previous weather picture
        // survives; magnetic bearings are refreshed because the wind comparison below uses them.
        foreach (var runway in runways) {
            runway.isActiveDeparture = false;
            runway.isActiveArrival = false;
            runway.isActiveDepartureTypeContraints = null;
            runway.isActiveArrivalTypeContraints = null;
            
            runway.SetMagneticBearing(magneticDeclination);
        }
        // FAILED is treated like an empty METAR. Only non-player airports take the simbriefRunway
        // shortcut; the player airport falls through with no wind, so unless an ops or calm pass
        // settles it, every runway later rates as headwind.
        if (string.IsNullOrEmpty(metar) || metar == "FAILED") {
            if (!isPlayerAirport) {
                EventLogger.Log("[METAR] Trying to assign active runways to airport " + icaoId + ", but no metar data exists using simbrief data.", false);
                foreach (var runway in runways.Where(aRunway => aRunway.isPaved)) {
                    // At an IFR airport a paved runway without any approach procedure stays
                    // inactive here; at a non-IFR airport every paved runway is considered.
                    if (!runway.hasAnyProcedure && hasIfr) continue;

                    // Both roles use the same comparison of ReturnNumbersInString values, so a
                    // runway whose value equals that of simbriefRunway becomes active for
                    // departures and arrivals together. No length floor applies on this path.
                    runway.isActiveDeparture =
                        StringUtilities.ReturnNumbersInString(runway.runwayIdentifier) ==
                        StringUtilities.ReturnNumbersInString(simbriefRunway);
                    runway.isActiveArrival =
                        StringUtilities.ReturnNumbersInString(runway.runwayIdentifier) ==
                        StringUtilities.ReturnNumbersInString(simbriefRunway);
                }
                return;
            }
        }
        // Scans the words for the first one TryParseMetarWindGroup accepts and stops there; wind
        // shear groups, words of one or two characters and words not ending in KT or MPS are
        // skipped.
        var metarParts = StringUtilities.ReturnWordsInStringAsList(metar);
        var wind = "";
        var windSpeed = 0;
        var gust = 0;
        var isMeterPerSecond = false;
        foreach (var part in metarParts) {
            if (part.Length < 3) continue;
            if (part.StartsWith("WS")) continue;
            if (!part.EndsWith("KT") && !part.EndsWith("MPS")) continue;
            if (part != icaoId) {
                if (StringUtilities.TryParseMetarWindGroup(part, out int windDirDeg, out bool windVrb,
                        out int speedVal, out int gustVal, out bool unitMps)) {
                    isMeterPerSecond = unitMps;
                    windSpeed = speedVal;
                    gust = gustVal;
                    // The debug wind direction, when set, replaces the parsed direction for both
                    // fixed and variable winds.
                    if (windVrb)
                        wind = string.IsNullOrEmpty(commonData.DebugData.WindDirection) ? "VRB" : commonData.DebugData.WindDirection;
                    else
                        wind = string.IsNullOrEmpty(commonData.DebugData.WindDirection) ? windDirDeg.ToString("D3") : commonData.DebugData.WindDirection;
                    // A numeric debug speed replaces the parsed speed and removes the gust, so the
                    // debug value alone drives the wind calculations.
                    if (!string.IsNullOrEmpty(commonData.DebugData.WindSpeed)) {
                        if (int.TryParse(commonData.DebugData.WindSpeed, out int debugData)) {
                            windSpeed = debugData;
                            gust = 0;
                        }
                    }

                    break;
                }
            }
        }
        // headwindComponent receives the wind direction corrected by magneticDeclination and
        // crosswindComponent the sustained speed in knots; GetRunwayStatus is later called with
        // crosswindComponent as its speed and headwindComponent as its direction.
        var headwindComponent = 0;
        var crosswindComponent = 0;
        
        // Larger of sustained speed and gust in knots; the flow, low-wind and calm tests use it,
        // while per-runway status uses the sustained speed only. It stays 0 when the wind is
        // variable or was not found.
        var totalWindSpeed = 0;
        // Variable or absent wind leaves all three values at 0.
        if (wind != "" && wind != "VRB") {
            headwindComponent = Mathf.RoundToInt(PositionUtilities.AdjustHeadingWithDeclination(int.Parse(wind), this.magneticDeclination));
            // Metres per second convert at 1.9438444 knots each and are truncated: 5 MPS gives 9
            // kt. Example: a group read as 15 kt gusting 25 kt gives crosswindComponent 15 and
            // totalWindSpeed 25.
            crosswindComponent = isMeterPerSecond ? (int)(windSpeed * 1.9438444f) : windSpeed;
            int gustKt = isMeterPerSecond ? (int)(gust * 1.9438444f) : gust;
            totalWindSpeed = Mathf.Max(crosswindComponent, gustKt);
        }

        // Airport operations data
        var ops = commonData.AirportOps.ReturnOpsByIcao(icaoId);
        // ReturnOpsByIcao's nullable result is read through .Value throughout, and a null icao
        // inside it marks an airport without ops data. These two flags say whether ops name
        // primary runways for each role; when false, primary filtering is skipped for that role.
        bool opsHasDeparting = ops.Value.primaryDepartingRunways != null && ops.Value.primaryDepartingRunways.Count > 0;
        bool opsHasArrival = ops.Value.primaryArrivalRunways != null && ops.Value.primaryArrivalRunways.Count > 0;
        ForceGates = ops.Value.icao != null && ops.Value.forceGates;
        doNotGenerateApproachVectors = ops.Value.icao != null && ops.Value.noVectors;

        // Every flow whose wind speed, wind direction, time window and weekday all match adds its
        // runways; matches accumulate across flows rather than replacing one another.
        if (ops.Value.icao != null && ops.Value.runwayFlows != null && ops.Value.runwayFlows.Count() != 0) {
            var simulatedTime = commonData.PlayerData.simLocalSecondsOfDay;
            var dayNum = commonData.PlayerData.simDayOfWeekNum;
            var activeFlowsString = new List<string>();
            foreach (var flow in ops.Value.runwayFlows) {
                // The speed range is half-open: a flow with min 0 and max 10 matches 9 kt but not
                // 10 kt.
                bool windSpeedMatch = flow.windSpeed.min <= totalWindSpeed && totalWindSpeed < flow.windSpeed.max;
                bool windDirMatch = PositionUtilities.IsBearingBetween(headwindComponent, flow.windDir.min, flow.windDir.max);
                // Compared against the sim's local seconds of day; IsTimeInRange handles the 0/0
                // and past-midnight cases.
                bool timeMatch = IsTimeInRange(flow.timeRange.min, flow.timeRange.max, simulatedTime);
                bool dayMatch = flow.dayRange.Contains(dayNum);

                if (!windSpeedMatch || !windDirMatch || !timeMatch || !dayMatch)
                    continue;

                activeFlowsString.Add(flow.name);

                for (int i = 0; i < runways.Count; i++) {
                    if (runways[i].lengthFeet < runwayLengthCheck)
                        continue;

                    bool isDeparting = flow.departingRunways.Contains(runways[i].runwayIdentifier);
                    bool isArriving = flow.arrivalRunways.Contains(runways[i].runwayIdentifier);

                    // A runway already set by an earlier matching flow stays active, since the
                    // flag is only written while it is false.
                    if (!runways[i].isActiveDeparture)
                        runways[i].isActiveDeparture = isDeparting;
                    // An empty aircraftType list leaves the constraint null, meaning any type;
                    // non-empty lists from several flows are merged and deduplicated. Example:
                    // flows listing {A, B} and {B, C} leave {A, B, C}.
                    if (isDeparting && flow.aircraftType.Count > 0) {
                        if (runways[i].isActiveDepartureTypeContraints == null) {
                            runways[i].isActiveDepartureTypeContraints = flow.aircraftType.ToList();
                        }
                        else {
                            runways[i].isActiveDepartureTypeContraints.AddRange(flow.aircraftType.ToList());
                            runways[i].isActiveDepartureTypeContraints = runways[i].isActiveDepartureTypeContraints.Distinct().ToList();
                        }
                    }

                    if (!runways[i].isActiveArrival)
                        runways[i].isActiveArrival = isArriving;
                    if (isArriving && flow.aircraftType.Count > 0) {
                        if (runways[i].isActiveArrivalTypeContraints == null) {
                            runways[i].isActiveArrivalTypeContraints = flow.aircraftType.ToList();
                        }
                        else {
                            runways[i].isActiveArrivalTypeContraints.AddRange(flow.aircraftType.ToList());
                            runways[i].isActiveArrivalTypeContraints = runways[i].isActiveArrivalTypeContraints.Distinct().ToList();
                        }
                    }
                }
            }

            EventLogger.Log("[AirportOps] " + icaoId + " complex flows operational: " + string.Join(", ", activeFlowsString), isPlayerAirport);
            // The editor-only debug readout is written only for the airport named by the debug
            // override ICAO.
            if (UnityEngine.Application.isEditor) {
                if (!string.IsNullOrEmpty(commonData.DebugData.OverideICAO) && icaoId == commonData.DebugData.OverideICAO) {
                    commonData.DebugData.SetCalculatedOps("Complex flows operational: " + string.Join(", ", activeFlowsString));
                }
            }
            // A successful flow match ends the whole selection; when no runway got a flag,
            // selection continues with the wind passes below.
            if (runways.Any(r => r.isActiveDeparture || r.isActiveArrival))
                return;

            EventLogger.Log($"[AirportOps] {icaoId} complex flows matched no runways, falling back to wind logic", isPlayerAirport);
        }
        
        // Applies when the gust-inclusive speed is at or below the ops lowWindSpeed, or the wind
        // is variable.
        if (ops.Value.icao != null && ops.Value.lowWindRunways != null && ops.Value.lowWindRunways.Count > 0) {
            if (totalWindSpeed <= ops.Value.lowWindSpeed || wind == "VRB") {
                bool foundDep = false;
                bool foundArr = false;
                for (int i = 0; i < runways.Count; i++) {
                    if (runways[i].lengthFeet < runwayLengthCheck)
                        continue;

                    // An empty primary list allows every low-wind runway for that role.
                    runways[i].isActiveDeparture =
                        (ops.Value.primaryDepartingRunways.Count == 0 ||
                         ops.Value.primaryDepartingRunways.Contains(runways[i].runwayIdentifier)) &&
                        ops.Value.lowWindRunways.Contains(runways[i].runwayIdentifier);

                    runways[i].isActiveArrival =
                        (ops.Value.primaryArrivalRunways.Count == 0 ||
                         ops.Value.primaryArrivalRunways.Contains(runways[i].runwayIdentifier)) &&
                        ops.Value.lowWindRunways.Contains(runways[i].runwayIdentifier);
                    foundDep = foundDep || runways[i].isActiveDeparture;
                    foundArr = foundArr || runways[i].isActiveArrival;
                }

                // Both roles must be served to stop here. If only one was found, the flags set in
                // this pass stay on the runways, and later passes skip runways already active.
                if (foundDep && foundArr) {
                    EventLogger.Log("[AirportOps] " + icaoId + ": Low wind ops " + string.Join(", ", ops.Value.lowWindRunways),
                        isPlayerAirport);
                    if (UnityEngine.Application.isEditor) {
                        if (!string.IsNullOrEmpty(commonData.DebugData.OverideICAO) && icaoId == commonData.DebugData.OverideICAO) {
                            commonData.DebugData.SetCalculatedOps("Low wind ops " + string.Join(", ", ops.Value.lowWindRunways));
                        }
                    }

                    return;
                }
            }
        }

        // Ops data without a low-wind list: calm means 2 kt or less, or variable wind, and the
        // runway comes from simbriefRunway filtered by the primary lists.
        if (ops.Value.icao != null)
        {
            if (ops.Value.lowWindRunways == null || ops.Value.lowWindRunways.Count == 0)
            {
                if (totalWindSpeed <= 2 || wind == "VRB")
                {
                    // An empty simbriefRunway gives no calm-wind choice and selection moves on to
                    // the wind-status passes.
                    if (simbriefRunway != string.Empty)
                    {
                        var simbriefNum = StringUtilities.ReturnNumbersInString(simbriefRunway);
                        bool foundDep = false;
                        bool foundArr = false;
                        for (int i = 0; i < runways.Count; i++)
                        {
                            if (runways[i].lengthFeet < runwayLengthCheck)
                                continue;

                            bool match = StringUtilities.ReturnNumbersInString(runways[i].runwayIdentifier) == simbriefNum;

                            runways[i].isActiveDeparture =
                                match &&
                                (!opsHasDeparting ||
                                 ops.Value.primaryDepartingRunways.Contains(runways[i].runwayIdentifier));

                            runways[i].isActiveArrival =
                                match &&
                                (!opsHasArrival ||
                                 ops.Value.primaryArrivalRunways.Contains(runways[i].runwayIdentifier));
                            foundDep = foundDep || runways[i].isActiveDeparture;
                            foundArr = foundArr || runways[i].isActiveArrival;
                        }

                        // As above, finding only one role returns nothing but leaves the flags
                        // this pass set.
                        if (foundDep && foundArr)
                        {
                            EventLogger.Log("[AirportOps] " + icaoId +
                                            ": Low wind ops using simbrief direction " + simbriefRunway +
                                            " filtered by primary runways", isPlayerAirport);
                            if (UnityEngine.Application.isEditor)
                            {
                                if (!string.IsNullOrEmpty(commonData.DebugData.OverideICAO) &&
                                    icaoId == commonData.DebugData.OverideICAO)
                                {
                                    commonData.DebugData.SetCalculatedOps("Low wind ops using simbrief direction " +
                                                                          simbriefRunway +
                                                                          " filtered by primary runways");
                                }
                            }

                            return;
                        }
                    }
                }
            }
        }
        
        // Without ops data the calm limit is strict: 2 kt counts as calm for an ops airport above
        // but not here; 1 kt counts in both.
        if (ops.Value.icao == null) {
            if (totalWindSpeed < 2 || wind == "VRB") {
                if (simbriefRunway != string.Empty) {
                    bool foundDep = false;
                    bool foundArr = false;
                    for (int i = 0; i < runways.Count; i++) {
                        if (runways[i].lengthFeet < runwayLengthCheck)
                            continue;

                        runways[i].isActiveDeparture =
                            StringUtilities.ReturnNumbersInString(runways[i].runwayIdentifier) ==
                            StringUtilities.ReturnNumbersInString(simbriefRunway);
                        runways[i].isActiveArrival =
                            StringUtilities.ReturnNumbersInString(runways[i].runwayIdentifier) ==
                            StringUtilities.ReturnNumbersInString(simbriefRunway);
                        foundDep = foundDep || runways[i].isActiveDeparture;
                        foundArr = foundArr || runways[i].isActiveArrival;
                    }

                    if (foundDep && foundArr) {
                        EventLogger.Log("[AirportOps] " + icaoId + ": Low wind using simbrief " + simbriefRunway,
                            isPlayerAirport);
                        if (UnityEngine.Application.isEditor) {
                            if (!string.IsNullOrEmpty(commonData.DebugData.OverideICAO) &&
                                icaoId == commonData.DebugData.OverideICAO) {
                                commonData.DebugData.SetCalculatedOps("Low wind using simbrief " + simbriefRunway);
                            }
                        }

                        return;
                    }
                }
            }
        }

        // Status per identifier, computed once from the sustained speed and corrected direction; a
        // repeated identifier keeps the status of its first row.
        var runwayStatuses = new Dictionary<string, RunwayWindStatus>();
        var runwayDataStatuses = new Dictionary<string, RunwayWindStatusData>();
        foreach (var runway in runways) {
            var status = GetRunwayStatus(runway, crosswindComponent, headwindComponent);
            if (!runwayStatuses.ContainsKey(runway.runwayIdentifier)) {
                runwayDataStatuses.Add(runway.runwayIdentifier, status);
                runwayStatuses.Add(runway.runwayIdentifier, status.windStatus);
            }
        }

        EventLogger.Log("[AirportOps] " + icaoId + ": " + string.Join(", ", runwayStatuses.Select(x => x.Key + " " + x.Value.ToString()).ToArray()), isPlayerAirport);
        
        if (UnityEngine.Application.isEditor) {
            if (!string.IsNullOrEmpty(commonData.DebugData.OverideICAO) && icaoId == commonData.DebugData.OverideICAO) {
                commonData.DebugData.SetCalculatedOps("Runway status: " + string.Join(", ", runwayStatuses.Select(x => x.Key + " " + x.Value.ToString()).ToArray()));
            }
        }

        // Candidate list for the wind passes below; runways under the floor never become active
        // from wind.
        var filteredRunways = runways.Where(r => r.lengthFeet >= runwayLengthCheck).ToList();

        bool foundDeparture = false;
        bool foundArrival = false;
        bool foundPrimaryDeparture = false;
        bool foundPrimaryArrival = false;
        bool foundFallbackDeparture = false;
        bool foundFallbackArrival = false;

        // Whether any eligible runway (only primaries, when ops name them) has headwind or low
        // crosswind. The low-crosswind branches in the next loop only run when the matching pool
        // exists.
        bool hasDeparturePool = opsHasDeparting
            ? filteredRunways.Any(aRunway =>
                ops.Value.primaryDepartingRunways.Contains(aRunway.runwayIdentifier) &&
                (runwayStatuses[aRunway.runwayIdentifier] == RunwayWindStatus.Headwind ||
                 runwayStatuses[aRunway.runwayIdentifier] == RunwayWindStatus.LowCrosswind))
            : filteredRunways.Any(aRunway =>
                runwayStatuses[aRunway.runwayIdentifier] == RunwayWindStatus.Headwind ||
                runwayStatuses[aRunway.runwayIdentifier] == RunwayWindStatus.LowCrosswind);

        bool hasArrivalPool = opsHasArrival
            ? filteredRunways.Any(aRunway =>
                ops.Value.primaryArrivalRunways.Contains(aRunway.runwayIdentifier) &&
                (runwayStatuses[aRunway.runwayIdentifier] == RunwayWindStatus.Headwind ||
                 runwayStatuses[aRunway.runwayIdentifier] == RunwayWindStatus.LowCrosswind))
            : filteredRunways.Any(aRunway =>
                runwayStatuses[aRunway.runwayIdentifier] == RunwayWindStatus.Headwind ||
                runwayStatuses[aRunway.runwayIdentifier] == RunwayWindStatus.LowCrosswind);

        // Headwind runways are activated for each allowed role, then low-crosswind ones. The
        // reciprocal check makes list order matter: of two opposite ends that both rate as
        // headwind in calm air, the one met first wins and the other is refused.
        foreach (var runway in filteredRunways) {
            if (runway.isActiveDeparture || runway.isActiveArrival)
                continue;

            if (runwayStatuses[runway.runwayIdentifier] == RunwayWindStatus.Headwind) {
                // With no ops data, or no primaries for the role, any runway qualifies; otherwise
                // it must be listed as primary.
                if (ops.Value.icao == null || (!opsHasDeparting ||
                                               ops.Value.primaryDepartingRunways.Contains(
                                                   runway.runwayIdentifier))) {
                    // Activated only while its reciprocal is not already active for departures.
                    runway.isActiveDeparture = !ReverseRunwayActive(runways, runway.reverseRunwayIdentifier, true);
                    if (runway.isActiveDeparture) foundDeparture = true;
                }

                if (ops.Value.icao == null || (!opsHasArrival || ops.Value.primaryArrivalRunways.Contains(
                        runway.runwayIdentifier))) {
                    // IFR airports only take arrivals on runways with an approach procedure.
                    if (hasIfr == false || runway.hasAnyProcedure) {
                        runway.isActiveArrival = !ReverseRunwayActive(runways, runway.reverseRunwayIdentifier, false);
                        if (runway.isActiveArrival) foundArrival = true;
                    }
                }
            }

            // A runway's status is either headwind or low crosswind, so at most one of these
            // branches sets a given runway's flags.
            if (hasDeparturePool && runwayStatuses[runway.runwayIdentifier] == RunwayWindStatus.LowCrosswind) {
                if (ops.Value.icao == null ||
                    (!opsHasDeparting || ops.Value.primaryDepartingRunways.Contains(runway.runwayIdentifier))) {
                    runway.isActiveDeparture = !ReverseRunwayActive(runways, runway.reverseRunwayIdentifier, true);
                    if (runway.isActiveDeparture) foundPrimaryDeparture = true;
                }
            }

            if (hasArrivalPool && runwayStatuses[runway.runwayIdentifier] == RunwayWindStatus.LowCrosswind) {
                if (ops.Value.icao == null ||
                    (!opsHasArrival || ops.Value.primaryArrivalRunways.Contains(runway.runwayIdentifier))) {
                    if (!hasIfr || runway.hasAnyProcedure) {
                        runway.isActiveArrival = !ReverseRunwayActive(runways, runway.reverseRunwayIdentifier, false);
                        if (runway.isActiveArrival) foundPrimaryArrival = true;
                    }
                }
            }
        }

        // Used only when neither headwind nor low crosswind gave a departure runway. Candidates
        // are ordered by strongest headwind, then weakest crosswind, and the best plus every
        // candidate within 1° of its true bearing is activated, so a parallel pair goes active
        // together. Example: a best runway at 268.4° also brings in a parallel at 268.9° but not
        // the reciprocals near 88°.
        if (!foundDeparture && !foundPrimaryDeparture) {
            var candidates = filteredRunways.Where(r =>
                    runwayStatuses[r.runwayIdentifier] == RunwayWindStatus.Crosswind &&
                    !r.isActiveDeparture &&
                    (ops.Value.icao == null || !opsHasDeparting ||
                     ops.Value.primaryDepartingRunways.Contains(r.runwayIdentifier)))
                .ToList();

            if (candidates.Any()) {
                var ordered = OrderCrosswindCandidates(candidates, runwayDataStatuses).First();
                foreach (var runway in candidates) {
                    if (ordered.trueBearingDegrees + 1 >= runway.trueBearingDegrees &&
                        runway.trueBearingDegrees >= ordered.trueBearingDegrees - 1) {
                        runway.isActiveDeparture = !ReverseRunwayActive(runways, runway.reverseRunwayIdentifier, true);
                        if (runway.isActiveDeparture) foundFallbackDeparture = true;
                    }
                }
            }
        }

        // Same crosswind fallback for arrivals, with the IFR approach-procedure rule added.
        if (!foundArrival && !foundPrimaryArrival) {
            var candidates = filteredRunways.Where(r =>
                    runwayStatuses[r.runwayIdentifier] == RunwayWindStatus.Crosswind &&
                    !r.isActiveArrival &&
                    (ops.Value.icao == null || !opsHasArrival ||
                     ops.Value.primaryArrivalRunways.Contains(r.runwayIdentifier)) &&
                    (!hasIfr || r.hasAnyProcedure))
                .ToList();

            if (candidates.Any()) {
                var ordered = OrderCrosswindCandidates(candidates, runwayDataStatuses).First();
                foreach (var runway in candidates) {
                    if (ordered.trueBearingDegrees + 1 >= runway.trueBearingDegrees &&
                        runway.trueBearingDegrees >= ordered.trueBearingDegrees - 1) {
                        runway.isActiveArrival = !ReverseRunwayActive(runways, runway.reverseRunwayIdentifier, false);
                        if (runway.isActiveArrival) foundFallbackArrival = true;
                    }
                }
            }
        }

        // Used when no headwind, low-crosswind or crosswind runway was found for departures.
        // Whether the reciprocal blocks is decided by ReciprocalBlocksTailwindFallback, which can
        // look at both roles.
        if (!foundDeparture && !foundPrimaryDeparture && !foundFallbackDeparture) {
            foreach (var runway in filteredRunways) {
                if (runwayStatuses[runway.runwayIdentifier] != RunwayWindStatus.Tailwind || runway.isActiveDeparture) continue;
                if (ops.Value.icao == null || !opsHasDeparting ||
                    ops.Value.primaryDepartingRunways.Contains(runway.runwayIdentifier)) {
                    runway.isActiveDeparture = !ReciprocalBlocksTailwindFallback(
                        runways, runway.reverseRunwayIdentifier, ops, true);
                }
            }
        }

        // Arrival tailwind fallback, limited to runways with a procedure at IFR airports.
        if (!foundArrival && !foundPrimaryArrival && !foundFallbackArrival) {
            foreach (var runway in filteredRunways) {
                if (runwayStatuses[runway.runwayIdentifier] != RunwayWindStatus.Tailwind || runway.isActiveArrival) continue;
                if (ops.Value.icao == null || !opsHasArrival ||
                    ops.Value.primaryArrivalRunways.Contains(runway.runwayIdentifier)) {
                    if (!hasIfr || runway.hasAnyProcedure) {
                        runway.isActiveArrival = !ReciprocalBlocksTailwindFallback(
                            runways, runway.reverseRunwayIdentifier, ops, false);
                    }
                }
            }
        }

        // Any still-idle low-crosswind runway is activated here without the pool condition, under
        // the same primary, reciprocal and IFR rules.
        foreach (var runway in filteredRunways) {
            if (runway.isActiveDeparture || runway.isActiveArrival) continue;

            if (runwayStatuses[runway.runwayIdentifier] == RunwayWindStatus.LowCrosswind) {
                if (ops.Value.icao == null || (!opsHasDeparting ||
                                               ops.Value.primaryDepartingRunways.Contains(
                                                   runway.runwayIdentifier))) {
                    runway.isActiveDeparture = !ReverseRunwayActive(runways, runway.reverseRunwayIdentifier, true);
                    if (runway.isActiveDeparture) foundFallbackDeparture = true;
                }
            }

            if (runwayStatuses[runway.runwayIdentifier] == RunwayWindStatus.LowCrosswind) {
                if (ops.Value.icao == null || (!opsHasArrival || ops.Value.primaryArrivalRunways.Contains(
                        runway.runwayIdentifier))) {
                    if (hasIfr == false || runway.hasAnyProcedure) {
                        runway.isActiveArrival = !ReverseRunwayActive(runways, runway.reverseRunwayIdentifier, false);
                        if (runway.isActiveArrival) foundFallbackArrival = true;
                    }
                }
            }
        }

        // Minimum lengths are stored in metres and converted at 3.28084 ft/m, so 1,800 m needs
        // 5,905 ft. If no active runway for a role reaches that by lengthFeetExtended, every
        // eligible non-tailwind runway long enough is added for that role.
        if (isPlayerAirport && commonData.PlayerData.playerAircraft != null) {
            int playerMinDepartureFeet =
                (int)(commonData.PlayerData.playerAircraft.AircraftData.MinRunwayLengthTakeoff * 3.28084f);
            int playerMinArrivalFeet =
                (int)(commonData.PlayerData.playerAircraft.AircraftData.MinRunwayLengthLanding * 3.28084f);

            bool departureRunwayAdequate = runways.Any(r =>
                r.isActiveDeparture && r.lengthFeetExtended >= playerMinDepartureFeet);

            bool arrivalRunwayAdequate = runways.Any(r =>
                r.isActiveArrival && r.lengthFeetExtended >= playerMinArrivalFeet);

            if (!departureRunwayAdequate) {
                var supplementaryRunways = filteredRunways.Where(r =>
                    !r.isActiveDeparture &&
                    r.lengthFeetExtended >= playerMinDepartureFeet &&
                    runwayStatuses.ContainsKey(r.runwayIdentifier) &&
                    runwayStatuses[r.runwayIdentifier] != RunwayWindStatus.Tailwind &&
                    (ops.Value.icao == null || ops.Value.primaryDepartingRunways.Count == 0 ||
                     ops.Value.primaryDepartingRunways.Contains(r.runwayIdentifier))
                ).ToList();

                foreach (var runway in supplementaryRunways) {
                    // The reciprocal check still applies, so a long runway whose opposite end is
                    // already active stays off.
                    runway.isActiveDeparture = !ReverseRunwayActive(runways, runway.reverseRunwayIdentifier, true);
                }

                if (supplementaryRunways.Any(r => r.isActiveDeparture)) {
                    EventLogger.Log($"[AirportOps] {icaoId}: Activated supplementary departure runway(s) for player aircraft length requirement", isPlayerAirport);
                }
            }

            if (!arrivalRunwayAdequate) {
                var supplementaryRunways = filteredRunways.Where(r =>
                    !r.isActiveArrival &&
                    r.lengthFeetExtended >= playerMinArrivalFeet &&
                    runwayStatuses.ContainsKey(r.runwayIdentifier) &&
                    runwayStatuses[r.runwayIdentifier] != RunwayWindStatus.Tailwind &&
                    (ops.Value.icao == null || ops.Value.primaryArrivalRunways.Count == 0 ||
                     ops.Value.primaryArrivalRunways.Contains(r.runwayIdentifier)) &&
                    (!hasIfr || r.hasAnyProcedure)
                ).ToList();

                foreach (var runway in supplementaryRunways) {
                    runway.isActiveArrival = !ReverseRunwayActive(runways, runway.reverseRunwayIdentifier, false);
                }

                if (supplementaryRunways.Any(r => r.isActiveArrival)) {
                    EventLogger.Log($"[AirportOps] {icaoId}: Activated supplementary arrival runway(s) for player aircraft length requirement", isPlayerAirport);
                }
            }
        }

        // With no departure (or arrival) runway at all, only the runway whose identifier equals
        // simbriefRunway exactly is activated: number and suffix must both match, and no length
        // floor applies. An empty simbriefRunway can leave a role without a runway, which
        // DefineRunwaysFromMetar logs when both roles are empty.
        if (!runways.Any(r => r.isActiveDeparture)) {
            foreach (var runway in runways) {
                runway.isActiveDeparture = runway.runwayIdentifier == simbriefRunway;
            }
        }
        if (!runways.Any(r => r.isActiveArrival)) {
            foreach (var runway in runways) {
                runway.isActiveArrival = runway.runwayIdentifier == simbriefRunway;
            }
        }
    }
    
    /// <summary>
    /// headSpeed is positive for a headwind and negative for a tailwind; crossSpeed is always a
    /// magnitude. The crosswind fallback sorts candidates on these two values.
    /// </summary>
    public struct RunwayWindStatusData {
        public RunwayWindStatus windStatus;
        public float headSpeed;
        public float crossSpeed;

        public override string ToString() {
            return $"{windStatus} - head: {headSpeed}, cross: {crossSpeed}";
        }
    }

    /// <summary>
    /// Holder for the coroutine cost evaluation's output, since an iterator cannot return a value;
    /// the defaults, float.MaxValue and a zero point, mean the runway is unusable.
    /// </summary>
    public class RunwayCostResult {
        public float Cost = float.MaxValue;
        public Vector3 EntryPoint = Vector3.zero;
    }

    /// <summary>
    /// Range test on seconds of day. 0 to 0 means all day. A start below the end is a same-day
    /// window with an exclusive end; otherwise the window wraps midnight. Example: 79,200 to 21,600
    /// (22:00 to 06:00) matches 3,600 (01:00) and rejects 43,200 (noon).
    /// </summary>
    private bool IsTimeInRange(int timeMin, int timeMax, int currentTime) {
        if (timeMin == 0 && timeMax == 0) {
            return true;
        }
        
        if (timeMin < timeMax) {
            return currentTime >= timeMin && currentTime < timeMax;
        }
        
        return currentTime >= timeMin || currentTime < timeMax;
    }
    
    public enum ApproachType {
        Undefined,
        Procedure,
        Visual
    }
    
    public enum RunwayWindStatus {
        Headwind,
        Crosswind,
        Tailwind,
        LowCrosswind
    }

    /// <summary>
    /// True when the runway named reverseRunwayIdentifier is already active in the same role; the
    /// other role is ignored.
    /// </summary>
    private bool ReverseRunwayActive(List<RunwayDetails> runways, string reverseRunwayIdentifier, bool isDeparture) {
        return runways.Any(r => ((isDeparture && r.isActiveDeparture) || (!isDeparture && r.isActiveArrival)) && r.runwayIdentifier == reverseRunwayIdentifier);
    }

    /// <summary>
    /// True when that runway is active in either role.
    /// </summary>
    private bool ReverseRunwayActiveFallback(List<RunwayDetails> runways, string reverseRunwayIdentifier) {
        return runways.Any(r =>
            (r.isActiveDeparture || r.isActiveArrival) && r.runwayIdentifier == reverseRunwayIdentifier);
    }

    /// <summary>
    /// Without ops data any active reciprocal blocks. With ops data, a reciprocal that ops list as
    /// primary for this role blocks when active in either role; one that is not primary blocks only
    /// when active in the same role.
    /// </summary>
    private bool ReciprocalBlocksTailwindFallback(List<RunwayDetails> runways, string reverseRunwayIdentifier,
        AirportOps.AirportOperations? ops, bool isDeparture) {
        if (ops.Value.icao == null)
            return ReverseRunwayActiveFallback(runways, reverseRunwayIdentifier);

        var reciprocalPrimaryList = isDeparture ? ops.Value.primaryDepartingRunways : ops.Value.primaryArrivalRunways;
        bool reciprocalIsPrimaryForRole = reciprocalPrimaryList != null && reciprocalPrimaryList.Contains(reverseRunwayIdentifier);

        if (!reciprocalIsPrimaryForRole)
            return ReverseRunwayActive(runways, reverseRunwayIdentifier, isDeparture);

        return ReverseRunwayActiveFallback(runways, reverseRunwayIdentifier);
    }
    
    /// <summary>
    /// Highest headSpeed first, then lowest crossSpeed; the first element becomes the crosswind
    /// fallback's reference runway.
    /// </summary>
    private static IOrderedEnumerable<RunwayDetails> OrderCrosswindCandidates(
        List<RunwayDetails> candidates,
        Dictionary<string, RunwayWindStatusData> runwayDataStatuses) {
        return candidates
            .OrderByDescending(r => runwayDataStatuses[r.runwayIdentifier].headSpeed)
            .ThenBy(r => runwayDataStatuses[r.runwayIdentifier].crossSpeed);
    }
    
    /// <summary>
    /// A speed of 0 (calm, variable or absent wind) rates every runway as headwind. The reference
    /// heading is the runway's magnetic bearing turned 180°, so wind from straight ahead gives a
    /// cosine of -1. Example: runway 090°, wind from 120° at 20 kt gives headwind 17.3 and
    /// crosswind 10, so Headwind; wind from 150° gives 10 and 17.3, at or above 17 kt, so
    /// Crosswind; wind from 270° gives a positive value, so Tailwind.
    /// </summary>
    private RunwayWindStatusData GetRunwayStatus(RunwayDetails aRunway, int windSpeed, int windDirection) {
        if (windSpeed == 0) {
            return new RunwayWindStatusData()
            {
                windStatus = RunwayWindStatus.Headwind,
                headSpeed = 0,
                crossSpeed = 0,
            };
        }
        
        double runwayHeading = (aRunway.magneticBearingDegrees - 180 + 360) % 360;
        double angleDifference = (windDirection - runwayHeading + 360) % 360;
        double headwind = windSpeed * Math.Cos(MathUtilities.ConvertDegToRad(angleDifference));
        double crosswind = windSpeed * Math.Sin(MathUtilities.ConvertDegToRad(angleDifference));
        RunwayWindStatus status;
        // Any positive value, however small, is a tailwind, even when the crosswind part is
        // larger.
        if (headwind > 0) {
            status = RunwayWindStatus.Tailwind;
        }
        else if (Math.Abs(headwind) >= Math.Abs(crosswind)) {
            status = RunwayWindStatus.Headwind;
        }
        else if (Math.Abs(crosswind) < crosswindThresholdKnots) {
            status = RunwayWindStatus.LowCrosswind;
        }
        else {
            status = RunwayWindStatus.Crosswind;
        }
        return new RunwayWindStatusData()
        {
            windStatus = status,
            headSpeed = (float)-headwind,
            crossSpeed = (float)Math.Abs(crosswind),
        };
    }
    
    // Crosswind (knots) below which a crosswind runway counts as low crosswind.
    private const double crosswindThresholdKnots = 17.0;
    
    #endregion
    #region config
    
    /// <summary>
    /// Adds flight-information, radio and flight-service channels from the com table for airports
    /// without a tower row. Query order puts INF first, then RDO, then the rest, so when two types
    /// name one channel the first creates the row and a later one only retypes it if it is still
    /// UNICOM or FlightService.
    /// </summary>
    public void LoadAerodromeServiceFrequencies() {
        // Single quotes are doubled so the ICAO sits inside the SQL string literal; a null ICAO
        // queries for an empty one.
        var escapedIcao = (icaoId ?? string.Empty).Replace("'", "''");
        var query = $@"
        SELECT type, frequency, name
        FROM com
        WHERE airport_ident = '{escapedIcao}'
          AND type IN ('T', 'INF', 'RDO', 'FSS')
        ORDER BY CASE type WHEN 'INF' THEN 0 WHEN 'RDO' THEN 1 ELSE 2 END";

        // Rows are collected first and the connection closed before comms is touched; rows with no
        // type or a non-numeric frequency are dropped.
        var rows = new List<(string type, long freq, string name)>();
        using (var db = new DatabaseConnection()) {
            db.ExecuteQuery(query, (record) => {
                var type = record["type"]?.ToString();
                if (string.IsNullOrEmpty(type)) return;
                if (!long.TryParse(record["frequency"]?.ToString(), out var freq)) return;
                rows.Add((type, freq, record["name"]?.ToString()));
            });
        }

        // Airports with a tower row are left as they are.
        if (rows.Exists(r => r.type == "T")) return;

        bool changed = false;
        foreach (var (type, freq, name) in rows) {
            // Database frequencies are in kHz; only 118,000 to 136,999 is kept.
            if (freq < 118000 || freq >= 137000) continue;

            // Flight service rows only apply in Canada, the Pacific and Alaska.
            if (type == "FSS" && !(icaoId.StartsWith("C") || icaoId.StartsWith("P") || (WorldCoord.latitude > 51.0 && WorldCoord.longitude < -125.0 && WorldCoord.longitude > -180.0))) continue;

            // kHz becomes MHz text with three decimals: 118250 gives "118.250" and 121005 gives
            // "121.005" before NormalizeTruncatedName.
            string commValue = FrequencyChannel.NormalizeTruncatedName(
                $"{freq / 1000}.{freq % 1000:000}");

            var existing = comms.Find(c => c.commValue == commValue);
            if (existing != null) {
                // An existing UNICOM or flight-service row on the same channel is retyped to the
                // database service; a row of any other type is left alone, and no new row is added
                // for that channel either way.
                if (existing.frequency == Frequency.UNICOM || existing.frequency == Frequency.FlightService) {
                    existing.frequency = type switch {
                        "INF" => Frequency.Information,
                        "RDO" => Frequency.Radio,
                        _ => Frequency.FlightService
                    };
                    changed = true;
                }
                continue;
            }

            var commDetails = new CommDetails(commValue);
            commDetails.frequency = type switch {
                "INF" => Frequency.Information,
                "RDO" => Frequency.Radio,
                _ => Frequency.FlightService
            };
            // The name falls back from the database name to the upper-cased airport name, then to
            // the ICAO.
            commDetails.commName = !string.IsNullOrEmpty(name) ? name : (!string.IsNullOrEmpty(this.name) ? this.name.ToUpper() : icaoId);
            comms.Add(commDetails);
            changed = true;
        }

        // has* flags are recomputed only if a row was added or retyped.
        if (changed) DefineHasComms();
    }

    /// <summary>
    /// Adds automated weather channels only when the airport has neither an ATIS nor an AWOS row
    /// yet. Query order puts ASOS rows first, then AWOS, then the other types, so the first row for
    /// a channel wins and later ones on it are skipped.
    /// </summary>
    public void LoadAwosFrequencies() {
        if (comms.Exists(c => c.frequency == Frequency.ATIS)) return;
        if (comms.Exists(c => c.frequency == Frequency.AWOS)) return;

        // ASOS/AWOS rows come first; AWS/AWI remain fallback.
        var escapedIcao = (icaoId ?? string.Empty).Replace("'", "''");
        var query = $@"
        SELECT type, frequency, name
        FROM com
        WHERE airport_ident = '{escapedIcao}'
          AND type IN ('AWOS', 'ASOS', 'AWS', 'AWI')
        ORDER BY CASE type WHEN 'ASOS' THEN 0 WHEN 'AWOS' THEN 1 ELSE 2 END";
        var rows = new List<(long freq, string name, string type)>();
        using (var db = new DatabaseConnection()) {
            db.ExecuteQuery(query, (record) => {
                // Unlike the service loader, rows with an empty type are kept; only a non-numeric
                // frequency drops a row.
                if (!long.TryParse(record["frequency"]?.ToString(), out var freq)) return;
                rows.Add((freq, record["name"]?.ToString(), record["type"]?.ToString()));
            });
        }

        bool changed = false;
        foreach (var (freq, name, type) in rows) {
            if (freq < 118000 || freq >= 137000) continue;

            string commValue = FrequencyChannel.NormalizeTruncatedName(
                $"{freq / 1000}.{freq % 1000:000}");

            // An existing row of any type on the channel blocks the AWOS row.
            if (comms.Exists(c => c.commValue == commValue)) continue;

            var commDetails = new CommDetails(commValue) {
                frequency = Frequency.AWOS,
                commName = !string.IsNullOrEmpty(name) ? name
                    : (!string.IsNullOrEmpty(this.name) ? this.name.ToUpper() : icaoId),
                automatedStationType = type // ASOS vs AWOS qualifier for ATIS AUTO line
            };
            comms.Add(commDetails);
            changed = true;
        }

        if (changed) DefineHasComms();
    }

    /// <summary>
    /// Replaces or supplements tower, ground, departure and approach rows with per-runway values
    /// from the ops record. Runs for the player airport, or for a non-player airport with no
    /// airportInstance when a CommonData is passed in.
    /// </summary>
    public void ApplyOpsFrequencies(CommonData commonDataOverride = null) {
        bool engineValidationMode = isPlayerAirport == false && airportInstance == null && commonDataOverride != null;
        if (isPlayerAirport == false && engineValidationMode == false)
            return;
        var ops = (commonDataOverride != null ? commonDataOverride.AirportOps : airportInstance.CommonData.AirportOps).ReturnOpsByIcao(icaoId);
        // Without per-runway ops frequencies every Departure and Approach row is dropped, leaving
        // any shared approach/departure rows in place, and the method returns before
        // DefineHasComms.
        if (ops == null || ops.Value.runwayFrequencies == null || ops.Value.runwayFrequencies.Count == 0) {
            comms.RemoveAll(aComm => aComm.frequency == Frequency.Departure);
            hasSpecificDepartureFrequency = false;
            comms.RemoveAll(aComm => aComm.frequency == Frequency.Approach);
            hasSpecificApproachFrequency = false;
            return;
        }

        var replacedTower = false;
        var replacedGround = false;
        var replacedDepr = false;
        var replacedApp = false;
        var replacedApproachDeparture = false;
        // For each ops entry, an ops-created row of the same type whose value starts with the ops
        // frequency gains the entry's runways; otherwise a new ops row is added. Only a newly
        // created row sets the replaced flag for its type.
        foreach (var opsFreq in ops.Value.runwayFrequencies) {
            if (!string.IsNullOrEmpty(opsFreq.towerComm.frequency)) {
                var existing = comms.Find(aComm => aComm.frequency == Frequency.Tower && aComm.fromOperations && aComm.commValue.StartsWith(opsFreq.towerComm.frequency));
                if (existing == null) {
                    existing = new CommDetails(opsFreq.towerComm.frequency) {
                        frequency = Frequency.Tower,
                        commName = opsFreq.towerComm.name.ToUpper(),
                        runwayIds = opsFreq.runwayid.ToList(),
                        fromOperations = true
                    };
                    replacedTower = true;
                    comms.Add(existing);
                } else {
                    // Runway ids may repeat across entries; GetActiveRunwaysStringList drops
                    // repeats when listing them.
                    existing.runwayIds.AddRange(opsFreq.runwayid.ToList());
                }
            }
            if (!string.IsNullOrEmpty(opsFreq.groundComm.frequency)) {
                var existing = comms.Find(aComm => aComm.frequency == Frequency.Ground && aComm.fromOperations && aComm.commValue.StartsWith(opsFreq.groundComm.frequency));
                if (existing == null) {
                    existing = new CommDetails(opsFreq.groundComm.frequency) {
                        frequency = Frequency.Ground,
                        commName = opsFreq.groundComm.name.ToUpper(),
                        runwayIds = opsFreq.runwayid.ToList(),
                        fromOperations = true
                    };
                    replacedGround = true;
                    comms.Add(existing);
                } else {
                    existing.runwayIds.AddRange(opsFreq.runwayid.ToList());
                }
            }
            // A single frequency in both the approach and departure slots is one
            // shared approach/departure service, not separate Departure and
            // Approach entries.
            if (opsFreq.departureComm.frequency != opsFreq.approachComm.frequency) {
                if (!string.IsNullOrEmpty(opsFreq.departureComm.frequency)) {
                    var existing = comms.Find(aComm => aComm.frequency == Frequency.Departure && aComm.fromOperations && aComm.commValue.StartsWith(opsFreq.departureComm.frequency));
                    if (existing == null) {
                        existing = new CommDetails(opsFreq.departureComm.frequency) {
                            frequency = Frequency.Departure,
                            commName = opsFreq.departureComm.name.ToUpper(),
                            runwayIds = opsFreq.runwayid.ToList(),
                            fromOperations = true
                        };
                        replacedDepr = true;
                        comms.Add(existing);
                    } else {
                        existing.runwayIds.AddRange(opsFreq.runwayid.ToList());
                    }
                }
                if (!string.IsNullOrEmpty(opsFreq.approachComm.frequency)) {
                    var existing = comms.Find(aComm => aComm.frequency == Frequency.Approach && aComm.fromOperations && aComm.commValue.StartsWith(opsFreq.approachComm.frequency));
                    if (existing == null) {
                        existing = new CommDetails(opsFreq.approachComm.frequency) {
                            frequency = Frequency.Approach,
                            commName = opsFreq.approachComm.name.ToUpper(),
                            runwayIds = opsFreq.runwayid.ToList(),
                            fromOperations = true
                        };
                        replacedApp = true;
                        comms.Add(existing);
                    } else {
                        existing.runwayIds.AddRange(opsFreq.runwayid.ToList());
                    }
                }
            } else if (!string.IsNullOrEmpty(opsFreq.departureComm.frequency)) {
                // Equal departure and approach values take over an existing approach/departure
                // row, matched by prefix or else the first such row; when there is none, no row is
                // created for this entry.
                var existing = comms.Find(aComm => aComm.frequency == Frequency.ApproachDeparture && aComm.commValue.StartsWith(opsFreq.departureComm.frequency));
                if (existing == null) {
                    existing = comms.Find(aComm => aComm.frequency == Frequency.ApproachDeparture);
                }
                if (existing != null) {
                    // Legacy values may not match by prefix, so the ops value is taken over.
                    existing.commValue = opsFreq.departureComm.frequency;
                    existing.commName = opsFreq.departureComm.name.ToUpper();
                    existing.runwayIds = opsFreq.runwayid;
                    existing.fromOperations = true;
                    replacedApproachDeparture = true;
                    comms.Add(existing);
                }
            }
        }

        // Once an ops row of a type has been created, every non-ops row of that type is removed.
        if (replacedTower) {
            comms.RemoveAll(aComm => aComm.frequency == Frequency.Tower && aComm.fromOperations == false);
            this.hasTowerFrequency = comms.Exists(aComm => aComm.frequency == Frequency.Tower && aComm.fromOperations);
        }

        if (replacedGround) {
            comms.RemoveAll(aComm => aComm.frequency == Frequency.Ground && aComm.fromOperations == false);
            this.hasGroundFrequency = comms.Exists(aComm => aComm.frequency == Frequency.Ground && aComm.fromOperations);
        }

        // Approach and departure rows are cleared together: both specific types must have been
        // created from ops, or a shared row taken over, before the non-ops approach, departure and
        // shared rows go.
        if ((replacedDepr && replacedApp) || replacedApproachDeparture) {
            comms.RemoveAll(aComm => aComm.frequency == Frequency.ApproachDeparture && aComm.fromOperations == false);
            comms.RemoveAll(aComm => aComm.frequency == Frequency.Approach && aComm.fromOperations == false);
            comms.RemoveAll(aComm => aComm.frequency == Frequency.Departure && aComm.fromOperations == false);
            this.hasApproachDepartureFrequency = comms.Exists(aComm => aComm.frequency == Frequency.ApproachDeparture && aComm.fromOperations);
            this.hasSpecificDepartureFrequency = comms.Exists(aComm => aComm.frequency == Frequency.Departure && aComm.fromOperations);
            this.hasSpecificApproachFrequency = comms.Exists(aComm => aComm.frequency == Frequency.Approach && aComm.fromOperations);
        }

        // Service rows sharing a channel with an ops row give way to the ops data.
        var opsSourcedServices = new[] {
            Frequency.UNICOM, Frequency.Radio, Frequency.FlightService, Frequency.Information
        };
        // Walks backwards so RemoveAt does not shift rows still to be visited. A UNICOM, radio,
        // flight-service or information row is removed when an ops row has exactly the same value.
        for (int i = comms.Count - 1; i >= 0; i--) {
            if (!opsSourcedServices.Contains(comms[i].frequency)) continue;
            int idx = i;
            var opsRow = comms.Find(aComm => aComm.fromOperations && aComm.commValue == comms[idx].commValue);
            if (opsRow == null) continue;
            EventLogger.Log($"[Comms] {icaoId}: {comms[i].frequency} row at {comms[i].commValue} conflicts with the ops " +
                $"{opsRow.frequency} '{opsRow.commName}' - row removed in favour of ops data", true);
            comms.RemoveAt(i);
        }

        // Recomputes every has* flag from the final list, replacing the values set in the blocks
        // above.
        DefineHasComms();
    }

    /// <summary>
    /// Rebuilds the has* flags from comms from scratch. Tower, ground and clearance count only when
    /// ReturnSharedIsLower passes for the row; any Approach or Departure row also sets the
    /// ops-defined flag.
    /// </summary>
    public void DefineHasComms() {
        this.hasAtisFrequency = false;
        this.hasClearanceFrequency = false;
        this.hasSpecificApproachFrequency = false;
        this.hasSpecificDepartureFrequency = false;
        this.hasApproachDepartureFrequency = false;
        this.hasOperationsDefinedFrequencies = false;
        this.hasTowerFrequency = false;
        this.hasGroundFrequency = false;
        foreach (var aCommDetails in comms) {
            if (aCommDetails.frequency == Frequency.ATIS) {
                this.hasAtisFrequency = true;
            }
            if (aCommDetails.frequency == Frequency.ApproachDeparture) {
                this.hasApproachDepartureFrequency = true;
            }
            if (aCommDetails.frequency == Frequency.Approach) {
                this.hasSpecificApproachFrequency = true;
                this.hasOperationsDefinedFrequencies = true;
            }
            if (aCommDetails.frequency == Frequency.Departure) {
                this.hasSpecificDepartureFrequency = true;
                this.hasOperationsDefinedFrequencies = true;
            }
            if (aCommDetails.frequency == Frequency.Tower && ReturnSharedIsLower(aCommDetails)) {
                this.hasTowerFrequency = true;
            }
            if (aCommDetails.frequency == Frequency.Ground && ReturnSharedIsLower(aCommDetails)) {
                this.hasGroundFrequency = true;
            }
            if (aCommDetails.frequency == Frequency.Clearance && ReturnSharedIsLower(aCommDetails)) {
                this.hasClearanceFrequency = true;
            }
        }
    }

    /// <summary>
    /// Compares Frequency enum values: true when this row's value is not lower than that of every
    /// type recorded as sharing its channel, with UNICOM ignored for a tower row. An empty shared
    /// list returns true. sharedFrequencies is filled in PruneDuplicateFrequencies.
    /// </summary>
    private bool ReturnSharedIsLower(CommDetails commDetails) {
        int currentFreq = (int)commDetails.frequency;
        for (int i = 0; i < commDetails.sharedFrequencies.Count; i++) {
            if (commDetails.frequency == Frequency.Tower && commDetails.sharedFrequencies[i] == Frequency.UNICOM) {
                continue;
            }

            int sharedFreq = (int)commDetails.sharedFrequencies[i];
            if (currentFreq >= sharedFreq) continue;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Marks a row preferred when its value appears among the channels the com table lists for this
    /// airport, and clears the mark on every other row. Preferred rows win in ReturnFrequencyByType
    /// and ReturnCommDetailsByFrequency when no runway-specific row fits.
    /// </summary>
    public void SetPreferredFrequencies() {
        var escapedIcao = (this.icaoId ?? string.Empty).Replace("'", "''");
        var query = $@"
        SELECT frequency 
        FROM com
        WHERE airport_ident = '{escapedIcao}'
        ORDER BY frequency";
        // Database values are in kHz and are formatted as MHz text. A comm is marked preferred only
        // when its commValue matches that text exactly.
        var frequencies = new HashSet<string>();
        
        using (DatabaseConnection database = new DatabaseConnection()) {
            database.ExecuteQuery(query, record => {
                if (!long.TryParse(record["frequency"]?.ToString(), out var freq)) return;
                frequencies.Add(FrequencyChannel.NormalizeTruncatedName($"{freq / 1000}.{freq % 1000:000}"));
            });
        }

        foreach (var comm in comms) {
            if (frequencies.Contains(comm.commValue)) {
                comm.preferred = true;
            } else {
                comm.preferred = false;
            }
        }
    }

    /// <summary>
    /// Several passes follow: duplicate channels across types, the service-authority pass, the
    /// sharedFrequencies rebuild with ordering and center-row removal, then the UNICOM/tower and
    /// center clash passes. duplicates holds every row whose channel appears more than once, sorted
    /// by Frequency enum value.
    /// </summary>
    public void PruneDuplicateFrequencies() {
        var duplicates = comms
            .GroupBy(c => c.commValue)
            .Where(g => g.Skip(1).Any())
            .SelectMany(c => c)
            .OrderBy(c => c.frequency)
            .ToList();
        var alreadyCheckedFrequencies = new List<CommDetails>();
        for (int i = 0; i < duplicates.Count; i++) {
            var duplicate = duplicates[i];
            // Clearance and ground on one channel are kept together.
            if (ReturnIsSharedClearanceGround(duplicate))
                continue;
            // When a type has a single entry, that entry keeps the channel and other types on it
            // are removed. Otherwise this duplicate is dropped. i steps back past the removed entries.
            if (ReturnCommsOfFreqType(duplicate.frequency) == 1) {
                alreadyCheckedFrequencies.Add(duplicate);
                foreach (var aComm in duplicates) {
                    if (aComm.commValue != duplicate.commValue)
                        continue;
                    if (aComm.frequency == duplicate.frequency)
                        continue;
                    RemoveComm(aComm);
                }
                // Example: duplicates [a(X), b(Y), c(X), d(Y)] with c alone in its type at i = 2:
                // one earlier X entry, so i becomes 0, both X entries leave to give [b, d], and
                // the loop increment resumes at d, b having been handled already.
                i -= duplicates.Take(i).Count(c => c.commValue == duplicate.commValue) + 1;
                duplicates.RemoveAll(c => c.commValue == duplicate.commValue);
            } else {
                // RemoveComm removes one row of this type and value from comms; the duplicates
                // list itself keeps the entry.
                RemoveComm(duplicate);
            }
        }

        // Service-tier pass: a channel listed under several services keeps only
        // its highest-authority row, ops rows first.
        for (int i = comms.Count - 1; i >= 0; i--) {
            // Rank 0 marks types outside the service tiers, which neither lose nor win in this
            // pass.
            int rankI = FrequencyPrecedence.ServiceAuthorityRank(comms[i].frequency);
            if (rankI == 0) continue;
            int idx = i;
            // Another ranked row on the same channel wins when it is from ops and this one is not;
            // with equal origin it wins only with a strictly higher rank. A non-ops row thus
            // yields to an ops row whatever the ranks.
            if (comms.Exists(c => c != comms[idx] && FrequencyPrecedence.ServiceAuthorityRank(c.frequency) != 0 && c.commValue == comms[idx].commValue &&
                                  (c.fromOperations != comms[idx].fromOperations ? c.fromOperations : FrequencyPrecedence.ServiceAuthorityRank(c.frequency) > rankI))) {
                EventLogger.Log($"[Comms] {icaoId}: {comms[i].frequency} row at {comms[i].commValue} shares the carrier " +
                    "with a higher-authority ATC row - removed, proxy tasks provide the service", true);
                comms.RemoveAt(i);
                DefineHasComms();
            }
        }

        // Each row records the type of every other row on its channel; ReturnSharedIsLower reads
        // this list.
        foreach (var aComm in comms) {
            foreach (var bComm in comms) {
                if (aComm.Equals(bComm))
                    continue;
                if (aComm.commValue != bComm.commValue) {
                    continue;
                }

                aComm.sharedFrequencies.Add(bComm.frequency);
            }
        }

        // Sorted by Frequency enum value, highest first, and assigned as a new list.
        this.comms = comms.OrderBy(t => t.frequency).Reverse().ToList();

        // Center rows are removed only after they have been recorded in the shared lists above.
        for (int i = comms.Count - 1; i >= 0; i--) {
            if (comms[i].frequency == Frequency.Center) {
                comms.RemoveAt(i);
            }
        }

        DefineHasComms();
        
        // A UNICOM row on a tower channel goes, and so does an approach/departure
        // row on the channel of the center covering the airport.
        var closestCenter = AirspaceData.GetCenterFrequencyAt(this.WorldCoord, this.elevationFeet);
        // With no center found, the initial "0.000" is what the approach and departure rows are
        // compared against.
        var closestCenterFreq = "0.000";
        if (!closestCenter.IsEmpty) {
            closestCenterFreq = StringUtilities.TrimFrequency($"{closestCenter.Frequency}");
        }
        // Walking backwards, a UNICOM row is dropped when a tower row shares its channel;
        // otherwise a departure, approach or shared approach/departure row is dropped when its
        // value equals the covering center's trimmed frequency. Flags are rebuilt after each
        // removal.
        for (int i = comms.Count - 1; i >= 0; i--) {
            var clashingComm = comms.Exists(t => {
                if (t.commValue != comms[i].commValue)
                    return false;
                if (comms[i].frequency != Frequency.UNICOM)
                    return false;
                Frequency[] clashingTypes = { Frequency.Tower };
                if (!clashingTypes.Contains(t.frequency))
                    return false;
                return true;
            });
            if (clashingComm) {
                comms.RemoveAt(i);
                DefineHasComms();
            } else {
                Frequency[] clashCheck = { Frequency.Departure, Frequency.Approach, Frequency.ApproachDeparture };
                if (clashCheck.Contains(comms[i].frequency)) {
                    if (comms[i].commValue == closestCenterFreq) {
                        comms.RemoveAt(i);
                        DefineHasComms();
                    }
                }
            }
        }

        // Flight service and radio rows on a channel that a nearby center transmits
        // on belong to the center. A radio row is only checked when another radio
        // channel exists at the airport.
        for (int i = comms.Count - 1; i >= 0; i--) {
            if (comms[i].frequency != Frequency.FlightService && comms[i].frequency != Frequency.Radio)
                continue;
            if (comms[i].frequency == Frequency.Radio) {
                int idx = i;
                if (!comms.Exists(c => c.frequency == Frequency.Radio && c.commValue != comms[idx].commValue))
                    continue;
            }

            // The first center found on the channel or one of its alternates removes the row and
            // is named in the log.
            var carrier = ReturnCenterSharingCarrier(comms[i].commValue);
            if (carrier.IsEmpty) continue;

            EventLogger.Log($"[Comms] Duplicate frequency {comms[i].commValue} at {icaoId}: " +
                $"{comms[i].frequency} row shares the carrier with center {carrier.CallSign} " +
                "- row removed, center owns it", true);
            comms.RemoveAt(i);
            DefineHasComms();
        }
    }

    /// Center transmitting on this channel, or on one of its 25/8.33 kHz
    /// alternates, near the airport.
    private FrequencyCenter ReturnCenterSharingCarrier(string commValue) {
        // Exact value first, then the alternates from FrequencyChannel; values that do not parse
        // as invariant-culture numbers are skipped. default, whose IsEmpty the caller tests, means
        // no center.
        var asPassed = new List<string> { commValue };
        asPassed.AddRange(FrequencyChannel.GetAlternates(commValue));
        foreach (var arg in asPassed) {
            if (!double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                continue;
            var center = AirspaceData.GetCenterFrequencyNear(WorldCoord, parsed, centerCollisionStripRangeNm);
            if (!center.IsEmpty)
                return center;
        }
        return default;
    }

    /// <summary>
    /// Keeps rows whose value parses between 118 inclusive and 137 exclusive; anything else is
    /// removed without rebuilding the has* flags.
    /// </summary>
    public void PruneFrequenciesNotTunable() {
        for (int i = comms.Count - 1; i >= 0; i--) {
            if (float.Parse(comms[i].commValue) < 137 &&
                float.Parse(comms[i].commValue) >= 118) continue;
            
            comms.RemoveAt(i);
        }
    }
    
    #endregion

    /// <summary>
    /// Player-airport usage penalty for a runway: grows with aircraft departing
    /// from or assigned to it, and with how close the nearest assigned one is.
    /// </summary>
    public double ReturnRunwayPenaltyByUsage(string runwayId, WorldCoordinate aircraftCoord) {
        // Example: 2 departing plus 1 assigned gives 0.3; the nearest assigned aircraft at
        // distance 10 gives (40 - 10) / 20 = 1.5, for a factor of 2.8. Distances are clamped to
        // 0.1..40, so the proximity term runs from 0 to 1.995. Non-player airports return the
        // neutral 1.
        if (!isPlayerAirport) return 1d;
        int departingCount = airportInstance.RunwayController.ReturnAircraftDepartingFromRunwayCount(runwayId);
        int assignedCount = airportInstance.RunwayController.ReturnAircraftAssignedToRunwayCount(runwayId);
        float closestDistance = airportInstance.RunwayController.ReturnAircraftAssignedToRunwayClosestDistance(runwayId, aircraftCoord);
        int totalCount = assignedCount + departingCount;
        float proximityPenalty = (40f - Mathf.Clamp(closestDistance, 0.1f, 40f)) / 20f;
        return 1d + 0.1 * totalCount + proximityPenalty;
    }

    /// <summary>
    /// Scores one runway for a departing aircraft: the taxi cost to the final hold short of the
    /// best entry point plus a busyness term, paired with that entry point. float.MaxValue with a
    /// zero point means the runway cannot be used. relaxTora lets a runway shorter than the takeoff
    /// need through and then also skips the per-entry-point length check.
    /// </summary>
    public System.ValueTuple<float, Vector3> EvaluateRunwayDepartureCost(Aircraft aircraft, PlayerData playerData, RunwayDetails runway, bool relaxTora = false) {
        var pathing = airportInstance.Pathing;
        Vector3 sp = aircraft.WorldPosition.Position;
        string rwId = runway.runwayIdentifier;
        var runwayPath = airportInstance.Pathing.ReturnRunwayPathById(rwId);
        if (runwayPath == null) return (float.MaxValue, Vector3.zero);
        int reqTakeoffFeet = (int)(aircraft.AircraftData.MinRunwayLengthTakeoff * 3.28084f);
        // Longest distance, in feet, an entry point may lie beyond its hold short along the runway
        // before it is dropped; applied when the runway does not allow backtrack entry.
        float btThresholdFeet = pathing.PathCalculator.CostAsset.BacktrackMinRunwayTravelMeters * 3.28084f;

        bool runwayShorterThanReq = reqTakeoffFeet > 0 && runway.lengthFeet < reqTakeoffFeet;
        if (!relaxTora && reqTakeoffFeet > 0 && runway.lengthFeet < reqTakeoffFeet) {
            EventLogger.Log($"[RunwaySelect] {aircraft.FlightPlan.planCallsign} {rwId} REJECTED (TORA) runwayLen={runway.lengthFeet}ft req={reqTakeoffFeet}ft", aircraft.IsPlayer);
            return (float.MaxValue, Vector3.zero);
        }

        // Routes start from the junction reached from the gate when that walk returns at least two
        // points, otherwise from the aircraft itself.
        var walked = pathing.PathCalculator.WalkGateToJunction(sp, 50);
        Vector3 pathStart = walked != null && walked.Count >= 2 ? walked.Last().Position : sp;

        // Entry points combine the runway path's taxi entries and every hold short for the runway.
        // If backtrack entry is allowed and none leaves at least 98% of the length (7,840 ft of
        // 8,000), the runway start position is added as a full-length option.
        List<Vector3> allEntryPoints = runwayPath.ReturnAllTaxiEntryPoints(rwId, sp);
        foreach (var holdShort in pathing.PathCalculator.ReturnHoldShortsForRunway(rwId)) {
            allEntryPoints.Add(holdShort.Position);
        }
        if (runwayPath.AllowsBacktrackEntry(rwId)) {
            int minRemainingForExisting = (int)(runway.lengthFeet * 0.98f);
            bool hasExisting = false;
            foreach (var ep in allEntryPoints) {
                if (runwayPath.CalculateRemainingFeetFromPoint(rwId, ep) >= minRemainingForExisting) { hasExisting = true; break; }
            }
            if (!hasExisting) allEntryPoints.Add(runway.ReturnStartPos(playerData, true));
        }
        bool preferFullLength = true;

        var validCandidates = new List<(Vector3 ep, float cost, float costAtHs, int remainingFeet)>();
        // The three candidate lists stay index-aligned: entry i of each describes the same
        // candidate, so every removal below touches all three.
        var candidateUngated = new List<bool>();
        var candidateCrossesOwnRunway = new List<bool>();
        int validCount = 0;
        int toraRejectedCount = 0;
        int bestRejectedRemainingFeet = 0;
        for (int i = 0; i < allEntryPoints.Count; i++) {
            var endPos = allEntryPoints[i];
            var readback = pathing.PathCalculator.ReturnTaxiReadback(pathStart, endPos, rwId, new List<string>(), TaxiDirection.Outgoing, Vector3.zero, false, false, true, true, TaxiPathCalculator.PathingSearchType.DirectionAndAngle);
            if (readback == null || readback.taxiPointPath.Count == 0) continue;
            // An entry whose route has no hold short for this runway is removed from the runway
            // path's entry points and skipped.
            if (!readback.targetRunwayHasHoldShort) { runwayPath.RemoveInvalidEntryPoint(rwId, endPos); continue; }

            int remainingFeet = runwayPath.CalculateRemainingFeetFromPoint(rwId, endPos);

            // Entry points leaving less than the takeoff need are counted and the best remaining
            // length is remembered for the gap log; this check is skipped when the runway itself
            // is short and relaxTora let it through.
            if (!runwayShorterThanReq && reqTakeoffFeet > 0 && remainingFeet < reqTakeoffFeet) {
                toraRejectedCount++;
                if (remainingFeet > bestRejectedRemainingFeet) bestRejectedRemainingFeet = remainingFeet;
                continue;
            }

            var holdShort = readback.ReturnFinalHoldShortInPath(rwId);
            // Example: threshold 656 ft, an entry leaving 7,000 ft and a hold short leaving 6,000
            // ft: the 1,000 ft difference exceeds it and the entry is dropped.
            if (!runwayPath.AllowsBacktrackEntry(rwId) && holdShort != null) {
                int remainingFeetAtHs = runwayPath.CalculateRemainingFeetFromPoint(rwId, holdShort.Position);
                if (remainingFeet - remainingFeetAtHs > btThresholdFeet)
                    continue;
            }

            // validCount counts entries that passed the filters even if their path cost is outside
            // the usable range, so it can be positive while validCandidates stays empty.
            validCount++;
            float chosenPathCost = readback.pathCost;
            int chosenHsIdx = holdShort != null ? readback.taxiPointPath.IndexOf(holdShort) : -1;
            // Cost at the final hold short is the g-cost stored for that node, or the whole path
            // cost when the hold short is absent or its index is out of range.
            float chosenCostAtHs = chosenHsIdx >= 0 && chosenHsIdx < readback.pathNodeGCosts.Count
                ? readback.pathNodeGCosts[chosenHsIdx]
                : readback.pathCost;
            if (chosenPathCost > 0 && chosenPathCost < float.MaxValue) {
                validCandidates.Add((endPos, chosenPathCost, chosenCostAtHs, remainingFeet));
                candidateUngated.Add(readback.crossedActiveRunwayUngated);
                // Crosses the departure runway's centreline before the final
                // hold short (the first node is the gate itself).
                candidateCrossesOwnRunway.Add(chosenHsIdx > 0
                    && runwayPath.PathCrossesCenterlineBeforeIndex(readback.taxiPointPath, chosenHsIdx));
            }
        }

        // If at least one candidate avoids crossing an active runway ungated, every ungated
        // crosser is dropped.
        if (validCandidates.Count > 0) {
            bool anyGated = false;
            for (int k = 0; k < candidateUngated.Count; k++) {
                if (!candidateUngated[k]) { anyGated = true; break; }
            }
            if (anyGated) {
                for (int k = validCandidates.Count - 1; k >= 0; k--) {
                    if (candidateUngated[k]) {
                        validCandidates.RemoveAt(k);
                        candidateUngated.RemoveAt(k);
                        candidateCrossesOwnRunway.RemoveAt(k);
                    }
                }
            }
        }

        // Prune entry points whose route crosses the departure runway itself
        // whenever a non-crossing sibling survived.
        if (validCandidates.Count > 0) {
            // Pruning happens only when at least one non-crossing candidate exists, so a runway
            // whose every route crosses it still gets a result.
            bool anyNonCrossing = false;
            for (int k = 0; k < candidateCrossesOwnRunway.Count; k++) {
                if (!candidateCrossesOwnRunway[k]) { anyNonCrossing = true; break; }
            }
            if (anyNonCrossing) {
                int prunedCrossers = 0;
                for (int k = validCandidates.Count - 1; k >= 0; k--) {
                    if (candidateCrossesOwnRunway[k]) {
                        validCandidates.RemoveAt(k);
                        candidateUngated.RemoveAt(k);
                        candidateCrossesOwnRunway.RemoveAt(k);
                        prunedCrossers++;
                    }
                }
                if (prunedCrossers > 0)
                    EventLogger.Log($"[RunwaySelectEP] {aircraft.FlightPlan.planCallsign} {rwId} pruned {prunedCrossers} EP(s) whose route crosses the departure runway itself ({validCandidates.Count} remain)", aircraft.IsPlayer);
            }
        }

        // Every filtered entry failing only on length means the runway is refused, with a possible
        // scenery-gap log.
        if (validCount == 0 && toraRejectedCount > 0) {
            LogHoldShortGapIfPresent(aircraft, runway, rwId, reqTakeoffFeet, bestRejectedRemainingFeet, toraRejectedCount);
            return (float.MaxValue, Vector3.zero);
        }

        float totalCost = float.MaxValue;
        float costAtHs = float.MaxValue;
        Vector3 entryPointToUse = Vector3.zero;

        // The selection pool is the candidates within 98% of full length, or all candidates if
        // none is. Each scores costAtHs plus perFootCost for every foot it gives up against the
        // longest in the pool. Example with perFootCost 0.5 on 8,000 ft: A at 300 leaving 7,950
        // beats B at 260 leaving 7,850, since B scores 310.
        if (validCandidates.Count > 0) {
            var best = validCandidates[0];
            foreach (var c in validCandidates) {
                if (c.costAtHs < best.costAtHs) best = c;
            }
            if (preferFullLength) {
                var floor = (int)(runway.lengthFeet * 0.98f);
                var pool = new List<int>();
                for (int k = 0; k < validCandidates.Count; k++) {
                    if (validCandidates[k].remainingFeet >= floor) pool.Add(k);
                }
                var extendThresholdPool = pool.Count > 0;
                if (!extendThresholdPool) {
                    // No EP reaches near the runway's actual threshold: pick from all candidates
                    // but still weight toward higher remainingFeet via the margin score below.
                    EventLogger.Log($"[RunwaySelectEP] {aircraft.FlightPlan.planCallsign} {rwId} EXT_THRESHOLD_POOL_EMPTY: no EP at or above {floor}ft (runway {runway.lengthFeet}ft) — falling back to full candidate pool", false);
                    for (int k = 0; k < validCandidates.Count; k++) pool.Add(k);
                }
                int maxRemaining = 0;
                foreach (var k in pool) {
                    if (validCandidates[k].remainingFeet > maxRemaining) maxRemaining = validCandidates[k].remainingFeet;
                }
                float perFootCost = pathing.PathCalculator.CostAsset.RunwayMarginCostPerFoot;
                int bestIdx = -1;
                float bestScore = float.MaxValue;
                foreach (var k in pool) {
                    var c = validCandidates[k];
                    float adjustedScore = c.costAtHs + (maxRemaining - c.remainingFeet) * perFootCost;
                    if (bestIdx < 0 || adjustedScore < bestScore) { bestScore = adjustedScore; bestIdx = k; }
                }
                var picked = validCandidates[bestIdx];
                totalCost = picked.cost;
                costAtHs = picked.costAtHs;
                entryPointToUse = picked.ep;
            } else {
                totalCost = best.cost; costAtHs = best.costAtHs; entryPointToUse = best.ep;
            }
        }

        // With no filtered entry at all, the route goes to the nearest taxi point inside the
        // extended runway, then to the on-runway point closest to the threshold; each counts only
        // when its route has a hold short.
        if (validCount == 0) {
            Vector3 onCenterline = runwayPath.ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(rwId, sp);
            var fallbackRb = pathing.PathCalculator.ReturnTaxiReadback(pathStart, onCenterline, rwId, new List<string>(), TaxiDirection.Outgoing, Vector3.zero, false, false, true, true, TaxiPathCalculator.PathingSearchType.DirectionAndAngle);
            if (fallbackRb != null && fallbackRb.targetRunwayHasHoldShort) {
                var holdShortTref = fallbackRb.ReturnFinalHoldShortInPath(rwId);
                { int idx = holdShortTref != null ? fallbackRb.taxiPointPath.IndexOf(holdShortTref) : -1; costAtHs = idx >= 0 && idx < fallbackRb.pathNodeGCosts.Count ? fallbackRb.pathNodeGCosts[idx] : fallbackRb.pathCost; }
                totalCost = fallbackRb.pathCost;
                entryPointToUse = onCenterline;
            } else {
                Vector3 farEnd = runwayPath.ReturnClosestOnRunwayPointToThreshold(rwId);
                if (farEnd != Vector3.zero) {
                    var farRb = pathing.PathCalculator.ReturnTaxiReadback(pathStart, farEnd, rwId, new List<string>(), TaxiDirection.Outgoing, Vector3.zero, false, false, true, true, TaxiPathCalculator.PathingSearchType.DirectionAndAngle);
                    if (farRb != null && farRb.targetRunwayHasHoldShort) {
                        var holdShortTref = farRb.ReturnFinalHoldShortInPath(rwId);
                        { int idx = holdShortTref != null ? farRb.taxiPointPath.IndexOf(holdShortTref) : -1; costAtHs = idx >= 0 && idx < farRb.pathNodeGCosts.Count ? farRb.pathNodeGCosts[idx] : farRb.pathCost; }
                        totalCost = farRb.pathCost;
                        entryPointToUse = farEnd;
                    }
                }
            }
        }

        // Any case that found no route reaches here with float.MaxValue and is rejected.
        if (totalCost >= float.MaxValue) return (float.MaxValue, Vector3.zero);

        // The returned score uses the cost to the hold short, not the full path cost. Example:
        // hold-short cost 500, 100 per aircraft, 2 departing and a weighted assigned score of 0.5
        // gives 500 + 250 = 750.
        float hsCost = costAtHs;
        int departingCount = airportInstance.RunwayController.ReturnAircraftDepartingFromRunwayCount(rwId);
        float assignedWeighted = airportInstance.RunwayController.ReturnAircraftAssignedToRunwayWeightedScore(rwId, WorldCoord);
        int assignedCount = airportInstance.RunwayController.ReturnAircraftAssignedToRunwayCount(rwId);
        float scalePerAircraft = pathing.PathCalculator.CostAsset.RunwayBusynessCostPerAircraft;
        float busynessPenalty = scalePerAircraft * departingCount + scalePerAircraft * assignedWeighted;
        float totalScore = hsCost + busynessPenalty;
        EventLogger.Log($"[RunwaySelect] {aircraft.FlightPlan.planCallsign} {rwId} A*hs={hsCost:F0} ep={entryPointToUse != Vector3.zero} dep={departingCount} arr={assignedCount}(wt={assignedWeighted:F2}) busyness={busynessPenalty:F0} total={totalScore:F0}", aircraft.IsPlayer);

        return (totalScore, entryPointToUse);
    }

    /// <summary>
    /// Re-picks the player's entry point when the cached route crosses the
    /// departure runway before its final hold short.
    /// </summary>
    public bool TryRevalidatePlayerEntryPoint(
        Aircraft aircraft,
        PlayerData playerData,
        string runwayId,
        TaxiReadback routeToCheck,
        Vector3 currentEndPos,
        out Vector3 revalidatedEntryPoint
    ) {
        // Starts as the current entry point so callers can use the out value even when false is
        // returned.
        revalidatedEntryPoint = currentEndPos;
        if (routeToCheck == null) return false;

        var runwayPath = airportInstance.Pathing.ReturnRunwayPathById(runwayId);
        if (runwayPath == null) return false;

        var holdShort = routeToCheck.ReturnFinalHoldShortInPath(runwayId);
        int holdShortIdx = holdShort != null ? routeToCheck.taxiPointPath.IndexOf(holdShort) : -1;
        // Index 0 is the start node, so a hold short there, or none at all, ends the check.
        if (holdShortIdx <= 0) return false;
        if (!runwayPath.PathCrossesCenterlineBeforeIndex(routeToCheck.taxiPointPath, holdShortIdx)) return false;

        if (!runwaysById.TryGetValue(runwayId, out var runway)) return false;

        // Fresh evaluation from the aircraft's current position with length rules in force; a zero
        // result or a move of 1 unit or less keeps the cached point.
        var result = EvaluateRunwayDepartureCost(aircraft, playerData, runway);
        var bestEntry = result.Item2;
        if (bestEntry == Vector3.zero || Vector3.Distance(bestEntry, currentEndPos) <= 1f) return false;

        EventLogger.Log($"[RunwaySelectEP] {aircraft.FlightPlan.planCallsign} {runwayId} cached EP route crosses the departure runway — re-validated from current position, EP moved {Vector3.Distance(bestEntry, currentEndPos):F0} units", true);
        aircraft.SetValidatedRunwayEntryPoint(bestEntry);
        revalidatedEntryPoint = bestEntry;
        return true;
    }

    /// <summary>
    /// Coroutine form of EvaluateRunwayDepartureCost with the same filters and thresholds, writing
    /// into result instead of returning. It yields one frame before each entry-point route and
    /// before each fallback route, so the route searches spread over frames.
    /// </summary>
    public IEnumerator EvaluateRunwayDepartureCostCoroutine(Aircraft aircraft, PlayerData playerData, RunwayDetails runway, RunwayCostResult result, bool relaxTora = false) {
        var pathing = airportInstance.Pathing;
        Vector3 startPos = aircraft.WorldPosition.Position;
        string runwayId = runway.runwayIdentifier;
        var runwayPath = airportInstance.Pathing.ReturnRunwayPathById(runwayId);
        if (runwayPath == null) {
            result.Cost = float.MaxValue;
            result.EntryPoint = Vector3.zero;
            yield break;
        }

        int requiredTakeoffFeet = (int)(aircraft.AircraftData.MinRunwayLengthTakeoff * 3.28084f);
        float backtrackThresholdFeet = pathing.PathCalculator.CostAsset.BacktrackMinRunwayTravelMeters * 3.28084f;

        bool runwayShorterThanRequired = requiredTakeoffFeet > 0 && runway.lengthFeet < requiredTakeoffFeet;
        if (!relaxTora && requiredTakeoffFeet > 0 && runway.lengthFeet < requiredTakeoffFeet) {
            EventLogger.Log($"[RunwaySelect] {aircraft.FlightPlan.planCallsign} {runwayId} REJECTED (TORA) runwayLen={runway.lengthFeet}ft req={requiredTakeoffFeet}ft", aircraft.IsPlayer);
            result.Cost = float.MaxValue; result.EntryPoint = Vector3.zero;
            yield break;
        }

        var walkedCoroutine = pathing.PathCalculator.WalkGateToJunction(startPos, 50);
        Vector3 pathStartPos = walkedCoroutine != null && walkedCoroutine.Count >= 2 ? walkedCoroutine.Last().Position : startPos;

        List<Vector3> allEntryPoints = runwayPath.ReturnAllTaxiEntryPoints(runwayId, startPos);
        foreach (var holdShort in pathing.PathCalculator.ReturnHoldShortsForRunway(runwayId)) {
            allEntryPoints.Add(holdShort.Position);
        }
        if (runwayPath.AllowsBacktrackEntry(runwayId)) {
            int minRemainingForExisting = (int)(runway.lengthFeet * 0.98f);
            bool hasExisting = false;
            foreach (var ep in allEntryPoints) {
                if (runwayPath.CalculateRemainingFeetFromPoint(runwayId, ep) >= minRemainingForExisting) { hasExisting = true; break; }
            }
            if (!hasExisting) allEntryPoints.Add(runway.ReturnStartPos(playerData, true));
        }
        bool preferFullLength = true;

        var validCandidates = new List<(Vector3 ep, float cost, float costAtHs, int remainingFeet)>();
        var candidateUngated = new List<bool>();
        var candidateCrossesOwnRunway = new List<bool>();
        int validCount = 0;
        int toraRejectedCount = 0;
        int bestRejectedRemainingFeet = 0;
        for (int i = 0; i < allEntryPoints.Count; i++) {
            // The yield comes before the route search, so even the first entry costs a frame.
            yield return null;
            var endPos = allEntryPoints[i];
            var readback = pathing.PathCalculator.ReturnTaxiReadback(pathStartPos, endPos, runwayId, new List<string>(), TaxiDirection.Outgoing, Vector3.zero, false, false, true, true, TaxiPathCalculator.PathingSearchType.DirectionAndAngle);
            if (readback == null || readback.taxiPointPath.Count == 0) continue;
            if (!readback.targetRunwayHasHoldShort) { runwayPath.RemoveInvalidEntryPoint(runwayId, endPos); continue; }

            int remainingFeet = runwayPath.CalculateRemainingFeetFromPoint(runwayId, endPos);

            if (!runwayShorterThanRequired && requiredTakeoffFeet > 0 && remainingFeet < requiredTakeoffFeet) {
                toraRejectedCount++;
                if (remainingFeet > bestRejectedRemainingFeet) bestRejectedRemainingFeet = remainingFeet;
                continue;
            }

            var holdShort = readback.ReturnFinalHoldShortInPath(runwayId);
            if (!runwayPath.AllowsBacktrackEntry(runwayId) && holdShort != null) {
                int remainingFeetAtHs = runwayPath.CalculateRemainingFeetFromPoint(runwayId, holdShort.Position);
                if (remainingFeet - remainingFeetAtHs > backtrackThresholdFeet)
                    continue;
            }

            validCount++;
            float epTotalCost = readback.pathCost;
            var epHsIdxNode = holdShort != null ? readback.taxiPointPath.IndexOf(holdShort) : -1;
            float epCostAtHs = epHsIdxNode >= 0 && epHsIdxNode < readback.pathNodeGCosts.Count
                ? readback.pathNodeGCosts[epHsIdxNode]
                : readback.pathCost;

            if (epTotalCost > 0 && epTotalCost < float.MaxValue) {
                validCandidates.Add((endPos, epTotalCost, epCostAtHs, remainingFeet));
                candidateUngated.Add(readback.crossedActiveRunwayUngated);
                candidateCrossesOwnRunway.Add(epHsIdxNode > 0 && runwayPath.PathCrossesCenterlineBeforeIndex(readback.taxiPointPath, epHsIdxNode));
            }
        }

        if (validCandidates.Count > 0) {
            bool anyGated = false;
            for (int k = 0; k < candidateUngated.Count; k++) {
                if (!candidateUngated[k]) { anyGated = true; break; }
            }
            if (anyGated) {
                for (int k = validCandidates.Count - 1; k >= 0; k--) {
                    if (candidateUngated[k]) {
                        validCandidates.RemoveAt(k);
                        candidateUngated.RemoveAt(k);
                        candidateCrossesOwnRunway.RemoveAt(k);
                    }
                }
            }
        }

        // Drops candidates whose route crosses the departure runway before the hold short, when a
        // non-crossing one exists.
        if (validCandidates.Count > 0) {
            bool anyNonCrossing = false;
            for (int k = 0; k < candidateCrossesOwnRunway.Count; k++) {
                if (!candidateCrossesOwnRunway[k]) { anyNonCrossing = true; break; }
            }
            if (anyNonCrossing) {
                int prunedCrossers = 0;
                for (int k = validCandidates.Count - 1; k >= 0; k--) {
                    if (candidateCrossesOwnRunway[k]) {
                        validCandidates.RemoveAt(k);
                        candidateUngated.RemoveAt(k);
                        candidateCrossesOwnRunway.RemoveAt(k);
                        prunedCrossers++;
                    }
                }
                if (prunedCrossers > 0)
                    EventLogger.Log($"[RunwaySelectEP] {aircraft.FlightPlan.planCallsign} {runwayId} pruned {prunedCrossers} EP(s) whose route crosses the departure runway itself ({validCandidates.Count} remain)", aircraft.IsPlayer);
            }
        }

        // Unlike the synchronous version, this path also logs a TORA rejection line before the gap
        // check.
        if (validCount == 0 && toraRejectedCount > 0) {
            EventLogger.Log($"[RunwaySelect] {aircraft.FlightPlan.planCallsign} {runwayId} REJECTED (TORA) req={requiredTakeoffFeet}ft all {toraRejectedCount} EPs rejected", aircraft.IsPlayer);
            LogHoldShortGapIfPresent(aircraft, runway, runwayId, requiredTakeoffFeet, bestRejectedRemainingFeet, toraRejectedCount);
            result.Cost = float.MaxValue; result.EntryPoint = Vector3.zero;
            yield break;
        }

        float bestCost = float.MaxValue;
        float bestCostAtHs = float.MaxValue;
        Vector3 bestEntryPoint = Vector3.zero;

        if (validCandidates.Count > 0) {
            var best = validCandidates[0];
            foreach (var c in validCandidates) {
                if (c.costAtHs < best.costAtHs) best = c;
            }
            if (preferFullLength) {
                var floor = (int)(runway.lengthFeet * 0.98f);
                var pool = new List<int>();
                for (int k = 0; k < validCandidates.Count; k++) {
                    if (validCandidates[k].remainingFeet >= floor) pool.Add(k);
                }
                var extendThresholdPool = pool.Count > 0;
                if (!extendThresholdPool) {
                    for (int k = 0; k < validCandidates.Count; k++) pool.Add(k);
                }
                int maxRemaining = 0;
                foreach (var k in pool) {
                    if (validCandidates[k].remainingFeet > maxRemaining) maxRemaining = validCandidates[k].remainingFeet;
                }
                float perFootCost = pathing.PathCalculator.CostAsset.RunwayMarginCostPerFoot;
                int bestIdx = -1;
                float bestScore = float.MaxValue;
                foreach (var k in pool) {
                    var c = validCandidates[k];
                    float adjustedScore = c.costAtHs + (maxRemaining - c.remainingFeet) * perFootCost;
                    if (bestIdx < 0 || adjustedScore < bestScore) { bestScore = adjustedScore; bestIdx = k; }
                }
                var picked = validCandidates[bestIdx];
                bestCost = picked.cost;
                bestCostAtHs = picked.costAtHs;
                bestEntryPoint = picked.ep;
            } else {
                bestCost = best.cost; bestCostAtHs = best.costAtHs; bestEntryPoint = best.ep;
            }
        }

        // Each fallback route search waits for its own frame.
        if (validCount == 0) {
            yield return null;
            Vector3 onCenterline = runwayPath.ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runwayId, startPos);
            var fallbackReadback = pathing.PathCalculator.ReturnTaxiReadback(pathStartPos, onCenterline, runwayId, new List<string>(), TaxiDirection.Outgoing, Vector3.zero, false, false, true, true, TaxiPathCalculator.PathingSearchType.DirectionAndAngle);
            if (fallbackReadback != null && fallbackReadback.targetRunwayHasHoldShort) {
                var holdShortTref = fallbackReadback.ReturnFinalHoldShortInPath(runwayId);
                { int idx = holdShortTref != null ? fallbackReadback.taxiPointPath.IndexOf(holdShortTref) : -1; bestCostAtHs = idx >= 0 && idx < fallbackReadback.pathNodeGCosts.Count ? fallbackReadback.pathNodeGCosts[idx] : fallbackReadback.pathCost; }
                bestCost = fallbackReadback.pathCost;
                bestEntryPoint = onCenterline;
            } else {
                Vector3 onRunwayTarget = runwayPath.ReturnClosestOnRunwayPointToThreshold(runwayId);
                if (onRunwayTarget != Vector3.zero) {
                    yield return null;
                    var replayReadback = pathing.PathCalculator.ReturnTaxiReadback(pathStartPos, onRunwayTarget, runwayId, new List<string>(), TaxiDirection.Outgoing, Vector3.zero, false, false, true, true, TaxiPathCalculator.PathingSearchType.DirectionAndAngle);
                    if (replayReadback != null && replayReadback.targetRunwayHasHoldShort) {
                        var holdShortTref = replayReadback.ReturnFinalHoldShortInPath(runwayId);
                        { int idx = holdShortTref != null ? replayReadback.taxiPointPath.IndexOf(holdShortTref) : -1; bestCostAtHs = idx >= 0 && idx < replayReadback.pathNodeGCosts.Count ? replayReadback.pathNodeGCosts[idx] : replayReadback.pathCost; }
                        bestCost = replayReadback.pathCost;
                        bestEntryPoint = onRunwayTarget;
                    }
                }
            }
        }

        // Every exit writes the unusable pair or the final score into result, so callers can read
        // it once the coroutine has finished.
        if (bestCost >= float.MaxValue) { result.Cost = float.MaxValue; result.EntryPoint = Vector3.zero; yield break; }

        float hsCost = bestCostAtHs;
        int departingCount = airportInstance.RunwayController.ReturnAircraftDepartingFromRunwayCount(runwayId);
        float assignedWeighted = airportInstance.RunwayController.ReturnAircraftAssignedToRunwayWeightedScore(runwayId, WorldCoord);
        int assignedCount = airportInstance.RunwayController.ReturnAircraftAssignedToRunwayCount(runwayId);
        float scalePerAircraft = pathing.PathCalculator.CostAsset.RunwayBusynessCostPerAircraft;
        float busynessPenalty = scalePerAircraft * departingCount + scalePerAircraft * assignedWeighted;
        float finalizedScore = hsCost + busynessPenalty;
        EventLogger.Log($"[RunwaySelect] {aircraft.FlightPlan.planCallsign} {runwayId} A*hs={hsCost:F0} ep={bestEntryPoint != Vector3.zero} dep={departingCount} arr={assignedCount}(wt={assignedWeighted:F2}) busyness={busynessPenalty:F0} total={finalizedScore:F0}", aircraft.IsPlayer);

        result.Cost = finalizedScore;
        result.EntryPoint = bestEntryPoint;
    }

    /// <summary>
    /// Names a gap between the best straight entry the taxi layout offers and the
    /// best hold-short-gated entry, at most once per airport/runway per session.
    /// </summary>
    private static readonly HashSet<string> s_holdShortGapReported = new HashSet<string>();

    /// <summary>
    /// Needs a runway long enough for the aircraft and a backtrack classification that found a
    /// straight entry. btFeet falls back to 656 when no cost asset is loaded. Example: straight
    /// entry 9,000 ft and best gated entry 7,000 ft give a 2,000 ft gap, above 656, so the line is
    /// logged.
    /// </summary>
    void LogHoldShortGapIfPresent(Aircraft aircraft, RunwayDetails runway, string runwayId,
        int requiredTakeoffFeet, int bestGatedEntryFeet, int rejectedCount) {
        if (requiredTakeoffFeet <= 0 || runway.lengthFeet < requiredTakeoffFeet) return;
        if (!runway.runwayBacktrackClassified || runway.bestStraightEntryFeet <= 0) return;
        float btFeet = PathingCostAsset.Main != null
            ? PathingCostAsset.Main.BacktrackMinRunwayTravelMeters * 3.28084f
            : 656f;
        int gap = runway.bestStraightEntryFeet - bestGatedEntryFeet;
        if (gap <= btFeet) return;
        if (!s_holdShortGapReported.Add(icaoId + "/" + runwayId)) return;
        EventLogger.Log($"[HoldShortGap] {icaoId} {runwayId} | scenery data defect: taxi layout has an entry at " +
            $"{runway.bestStraightEntryFeet}ft but best hold-short-gated entry is {bestGatedEntryFeet}ft | " +
            $"gap {gap}ft | runway {runway.lengthFeet}ft | {rejectedCount} candidate EP(s), none within " +
            $"{btFeet:F0}ft of the threshold | refusing departure for {aircraft.FlightPlan.planCallsign} " +
            $"({aircraft.AircraftData.IcaoType}, needs {requiredTakeoffFeet}ft) | departures from this end are " +
            $"refused for any type needing more than {bestGatedEntryFeet}ft", true);
    }

    #region runway assignment

    /// <summary>
    /// Picks a departure runway among active ones using progressively looser filters, then prefers
    /// the planned runway, its reciprocal, a cost search at the player airport, and finally the
    /// first candidate. On the ground at the player airport the chosen entry point is cached on the
    /// aircraft.
    /// </summary>
    public string GetDepartureRunwayForAircraft(Aircraft aircraft, PlayerData playerData, bool ignoreRunwayLength = false) {
        string planDepartRunway = aircraft.FlightPlan.planDepartRunway;
        // A planned runway unknown at this airport is treated as no plan.
        if (!runways.Exists(aRunway => aRunway.runwayIdentifier == planDepartRunway))
            planDepartRunway = "";

        var validRunways = new List<RunwayDetails>();
        if (!ignoreRunwayLength) {
            // The stored minimum is in metres; 1,200 m becomes 3,937 ft.
            int minRunwayLengthFeet = (int)(aircraft.AircraftData.MinRunwayLengthTakeoff * 3.28084f);
            int maxRunwayLengthFeet = int.MaxValue;
            // AI general aviation gets a length cap of 1.9 times its minimum, applied only when
            // every active runway long enough for it is already within the cap.
            if (!aircraft.IsPlayer && aircraft.AircraftPerformanceData.isGA) {
                int gaMaxLength = (int)(minRunwayLengthFeet * 1.9);
                var longEnoughRunways = runways.Where(aRunway =>
                    aRunway.isActiveDeparture && aRunway.lengthFeetExtended >= minRunwayLengthFeet).ToList();
                if (longEnoughRunways.Count > 0 && longEnoughRunways.All(r => r.lengthFeetExtended <= gaMaxLength))
                    maxRunwayLengthFeet = gaMaxLength;
            }
            validRunways = runways.Where(aRunway =>
                aRunway.isActiveDeparture &&
                aRunway.lengthFeetExtended >= minRunwayLengthFeet &&
                aRunway.lengthFeetExtended <= maxRunwayLengthFeet &&
                (aRunway.isActiveDepartureTypeContraints == null ||
                 aRunway.isActiveDepartureTypeContraints.Contains(aircraft.AircraftPerformanceData.configId))).ToList();
            // Filter fallback chain: length, cap and type; then length and type; then type only;
            // then any active departure runway.
            if (!validRunways.Any()) {
                validRunways = runways.Where(aRunway =>
                    aRunway.isActiveDeparture &&
                    (aRunway.isActiveDepartureTypeContraints == null ||
                     aRunway.isActiveDepartureTypeContraints.Contains(aircraft.AircraftPerformanceData.configId)) &&
                    aRunway.lengthFeetExtended >= minRunwayLengthFeet).ToList();
            }
        }
        if (!validRunways.Any()) {
            validRunways = runways.Where(aRunway =>
                aRunway.isActiveDeparture &&
                (aRunway.isActiveDepartureTypeContraints == null ||
                 aRunway.isActiveDepartureTypeContraints.Contains(aircraft.AircraftPerformanceData.configId))).ToList();
        }
        if (!validRunways.Any()) {
            validRunways = runways.Where(aRunway => aRunway.isActiveDeparture).ToList();
        }
        // General aviation tries shortest runways first, everyone else longest first; this order
        // decides the fallback pick and cost ties, since a later runway must score strictly lower
        // to win.
        validRunways = aircraft.AircraftPerformanceData.isGA
            ? validRunways.OrderBy(aRunway => aRunway.lengthFeet).ToList()
            : validRunways.OrderByDescending(aRunway => aRunway.lengthFeet).ToList();
        string validRunwayIds = string.Join(",", validRunways.Select(r => r.runwayIdentifier));

        // The planned runway not being a candidate leads to the reciprocal, cost or fallback
        // branches; the exact-match branch is at the end.
        if (!validRunways.Any(aRunway => aRunway.runwayIdentifier == planDepartRunway)) {
            // Reciprocal of the plan: a planned "27" with only "09" active returns "09".
            var reverseRunway = validRunways.FirstOrDefault(aRunway => aRunway.reverseRunwayIdentifier == planDepartRunway);
            if (reverseRunway != null) {
                if (aircraft.AircraftData.IsOnGround && isPlayerAirport) {
                    var entryPoint = EvaluateRunwayDepartureCost(aircraft, playerData, reverseRunway).Item2;
                    if (entryPoint != Vector3.zero) aircraft.SetValidatedRunwayEntryPoint(entryPoint);
                }
                if (isPlayerAirport) {
                    EventLogger.Log($"[RunwayAlloc] {aircraft.FlightPlan.planCallsign} planned={planDepartRunway} validRunways=[{validRunwayIds}] branch=reverse result={reverseRunway.runwayIdentifier} cachedEP={aircraft.ValidatedRunwayEntryPoint != Vector3.zero}", aircraft.IsPlayer);
                }
                return reverseRunway.runwayIdentifier;
            }

            if (aircraft.AircraftData.IsOnGround && isPlayerAirport) {
                EventLogger.Log("[RunwayAlloc] " + aircraft.FlightPlan.planCallsign + " planned=" + planDepartRunway + " validRunways=[" + validRunwayIds + "] branch=distanceBusyness", aircraft.IsPlayer);
                float bestTotalCost = float.MaxValue;
                RunwayDetails bestRunway = null;
                Vector3 bestEntryPoint = Vector3.zero;
                // Runways scoring float.MaxValue never beat the starting value, so if every one
                // fails the plain fallback below is used.
                foreach (var candidateRunway in validRunways) {
                    var (cost, entryPoint) = EvaluateRunwayDepartureCost(aircraft, playerData, candidateRunway);
                    if (cost < bestTotalCost) {
                        bestTotalCost = cost;
                        bestRunway = candidateRunway;
                        bestEntryPoint = entryPoint;
                    }
                }
                if (bestRunway != null) {
                    if (bestEntryPoint != Vector3.zero) aircraft.SetValidatedRunwayEntryPoint(bestEntryPoint);
                    EventLogger.Log($"[RunwayAlloc] {aircraft.FlightPlan.planCallsign} branch=distanceBusyness result={bestRunway.runwayIdentifier} cost={bestTotalCost:F0} cachedEP={bestEntryPoint != Vector3.zero}", aircraft.IsPlayer);
                    return bestRunway.runwayIdentifier;
                }
            } else if (isPlayerAirport) {
                EventLogger.Log($"[RunwayAlloc] {aircraft.FlightPlan.planCallsign} planned={planDepartRunway} isOnGround={aircraft.AircraftData.IsOnGround} validRunways=[{validRunwayIds}] branch=fallback (distanceBusyness skipped)", aircraft.IsPlayer);
            }

            // First candidate in sort order, else any active departure runway, else the airport's
            // first runway.
            var fallbackRunway = validRunways.FirstOrDefault() ?? runways.FirstOrDefault(aRunway => aRunway.isActiveDeparture);
            if (fallbackRunway != null) {
                if (isPlayerAirport) {
                    EventLogger.Log("[RunwayAlloc] " + aircraft.FlightPlan.planCallsign + " branch=fallback result=" + fallbackRunway.runwayIdentifier, aircraft.IsPlayer);
                }
                return fallbackRunway.runwayIdentifier;
            }
            if (isPlayerAirport) {
                EventLogger.Log("[RunwayAlloc] " + aircraft.FlightPlan.planCallsign + " branch=finalFallback result=" + runways.First().runwayIdentifier, aircraft.IsPlayer);
            }
            return runways.First().runwayIdentifier;
        }

        if (aircraft.AircraftData.IsOnGround && isPlayerAirport) {
            // First succeeds here because this point is reached only when the plan is among the
            // candidates.
            var plannedRunway = validRunways.First(aRunway => aRunway.runwayIdentifier == planDepartRunway);
            var entryPoint = EvaluateRunwayDepartureCost(aircraft, playerData, plannedRunway).Item2;
            if (entryPoint != Vector3.zero) aircraft.SetValidatedRunwayEntryPoint(entryPoint);
        }
        if (isPlayerAirport) {
            EventLogger.Log($"[RunwayAlloc] {aircraft.FlightPlan.planCallsign} planned={planDepartRunway} validRunways=[{validRunwayIds}] branch=exactMatch result={planDepartRunway} cachedEP={aircraft.ValidatedRunwayEntryPoint != Vector3.zero}", aircraft.IsPlayer);
        }
        return planDepartRunway;
    }

    /// <summary>
    /// Coroutine twin of GetDepartureRunwayForAircraft with the same filters and branch order,
    /// using the coroutine cost evaluation and reporting through onComplete. Each path calls
    /// onComplete once before the iterator ends.
    /// </summary>
    public IEnumerator GetDepartureRunwayForAircraftAsync(Aircraft aircraft, PlayerData playerData, Action<string> onComplete, bool ignoreRunwayLength = false) {
        string planDepartRunway = aircraft.FlightPlan.planDepartRunway;
        if (!runways.Exists(aRunway => aRunway.runwayIdentifier == planDepartRunway))
            planDepartRunway = "";

        var validRunways = new List<RunwayDetails>();
        if (!ignoreRunwayLength) {
            int minRunwayLengthFeet = (int)(aircraft.AircraftData.MinRunwayLengthTakeoff * 3.28084f);
            int maxRunwayLengthFeet = int.MaxValue;
            if (!aircraft.IsPlayer && aircraft.AircraftPerformanceData.isGA) {
                int gaMaxLength = (int)(minRunwayLengthFeet * 1.9);
                var longEnoughRunways = runways.Where(aRunway =>
                    aRunway.isActiveDeparture && aRunway.lengthFeetExtended >= minRunwayLengthFeet).ToList();
                if (longEnoughRunways.Count > 0 && longEnoughRunways.All(r => r.lengthFeetExtended <= gaMaxLength))
                    maxRunwayLengthFeet = gaMaxLength;
            }
            validRunways = runways.Where(aRunway =>
                aRunway.isActiveDeparture &&
                aRunway.lengthFeetExtended >= minRunwayLengthFeet &&
                aRunway.lengthFeetExtended <= maxRunwayLengthFeet &&
                (aRunway.isActiveDepartureTypeContraints == null ||
                 aRunway.isActiveDepartureTypeContraints.Contains(aircraft.AircraftPerformanceData.configId))).ToList();
            if (!validRunways.Any()) {
                validRunways = runways.Where(aRunway =>
                    aRunway.isActiveDeparture &&
                    (aRunway.isActiveDepartureTypeContraints == null ||
                     aRunway.isActiveDepartureTypeContraints.Contains(aircraft.AircraftPerformanceData.configId)) &&
                    aRunway.lengthFeetExtended >= minRunwayLengthFeet).ToList();
            }
        }
        if (!validRunways.Any()) {
            validRunways = runways.Where(aRunway =>
                aRunway.isActiveDeparture &&
                (aRunway.isActiveDepartureTypeContraints == null ||
                 aRunway.isActiveDepartureTypeContraints.Contains(aircraft.AircraftPerformanceData.configId))).ToList();
        }
        if (!validRunways.Any()) {
            validRunways = runways.Where(aRunway => aRunway.isActiveDeparture).ToList();
        }
        validRunways = aircraft.AircraftPerformanceData.isGA
            ? validRunways.OrderBy(aRunway => aRunway.lengthFeet).ToList()
            : validRunways.OrderByDescending(aRunway => aRunway.lengthFeet).ToList();
        string validRunwayIds = string.Join(",", validRunways.Select(r => r.runwayIdentifier));

        if (!validRunways.Any(aRunway => aRunway.runwayIdentifier == planDepartRunway)) {
            var reverseRunway = validRunways.FirstOrDefault(aRunway => aRunway.reverseRunwayIdentifier == planDepartRunway);
            if (reverseRunway != null) {
                if (aircraft.AircraftData.IsOnGround && isPlayerAirport) {
                    var reverseResult = new RunwayCostResult();
                    yield return EvaluateRunwayDepartureCostCoroutine(aircraft, playerData, reverseRunway, reverseResult);
                    if (reverseResult.EntryPoint != Vector3.zero) aircraft.SetValidatedRunwayEntryPoint(reverseResult.EntryPoint);
                }
                if (isPlayerAirport) {
                    EventLogger.Log($"[RunwayAlloc] {aircraft.FlightPlan.planCallsign} planned={planDepartRunway} validRunways=[{validRunwayIds}] branch=reverse result={reverseRunway.runwayIdentifier} cachedEP={aircraft.ValidatedRunwayEntryPoint != Vector3.zero}", aircraft.IsPlayer);
                }
                onComplete.Invoke(reverseRunway.runwayIdentifier);
                yield break;
            }

            if (aircraft.AircraftData.IsOnGround && isPlayerAirport) {
                EventLogger.Log("[RunwayAlloc] " + aircraft.FlightPlan.planCallsign + " planned=" + planDepartRunway + " validRunways=[" + validRunwayIds + "] branch=distanceBusyness", aircraft.IsPlayer);
                float bestTotalCost = float.MaxValue;
                RunwayDetails bestRunway = null;
                Vector3 bestEntryPoint = Vector3.zero;
                foreach (var candidateRunway in validRunways) {
                    var candidateResult = new RunwayCostResult();
                    yield return EvaluateRunwayDepartureCostCoroutine(aircraft, playerData, candidateRunway, candidateResult);
                    if (candidateResult.Cost < bestTotalCost) {
                        bestTotalCost = candidateResult.Cost;
                        bestRunway = candidateRunway;
                        bestEntryPoint = candidateResult.EntryPoint;
                    }
                }
                if (bestRunway != null) {
                    if (bestEntryPoint != Vector3.zero) aircraft.SetValidatedRunwayEntryPoint(bestEntryPoint);
                    EventLogger.Log($"[RunwayAlloc] {aircraft.FlightPlan.planCallsign} branch=distanceBusyness result={bestRunway.runwayIdentifier} cost={bestTotalCost:F0} cachedEP={bestEntryPoint != Vector3.zero}", aircraft.IsPlayer);
                    onComplete.Invoke(bestRunway.runwayIdentifier);
                    yield break;
                }
            } else if (isPlayerAirport) {
                EventLogger.Log($"[RunwayAlloc] {aircraft.FlightPlan.planCallsign} planned={planDepartRunway} isOnGround={aircraft.AircraftData.IsOnGround} validRunways=[{validRunwayIds}] branch=fallback (distanceBusyness skipped)", aircraft.IsPlayer);
            }

            var fallbackRunway = validRunways.FirstOrDefault() ?? runways.FirstOrDefault(aRunway => aRunway.isActiveDeparture);
            if (fallbackRunway != null) {
                if (isPlayerAirport) {
                    EventLogger.Log("[RunwayAlloc] " + aircraft.FlightPlan.planCallsign + " branch=fallback result=" + fallbackRunway.runwayIdentifier, aircraft.IsPlayer);
                }
                onComplete.Invoke(fallbackRunway.runwayIdentifier);
            } else {
                if (isPlayerAirport) {
                    EventLogger.Log("[RunwayAlloc] " + aircraft.FlightPlan.planCallsign + " branch=finalFallback result=" + runways.First().runwayIdentifier, aircraft.IsPlayer);
                }
                onComplete.Invoke(runways.First().runwayIdentifier);
            }
            yield break;
        }

        if (aircraft.AircraftData.IsOnGround && isPlayerAirport) {
            var plannedRunway = validRunways.First(aRunway => aRunway.runwayIdentifier == planDepartRunway);
            var plannedResult = new RunwayCostResult();
            yield return EvaluateRunwayDepartureCostCoroutine(aircraft, playerData, plannedRunway, plannedResult);
            if (plannedResult.EntryPoint != Vector3.zero) aircraft.SetValidatedRunwayEntryPoint(plannedResult.EntryPoint);
        }
        if (isPlayerAirport) {
            EventLogger.Log($"[RunwayAlloc] {aircraft.FlightPlan.planCallsign} planned={planDepartRunway} validRunways=[{validRunwayIds}] branch=exactMatch result={planDepartRunway} cachedEP={aircraft.ValidatedRunwayEntryPoint != Vector3.zero}", aircraft.IsPlayer);
        }
        onComplete.Invoke(planDepartRunway);
    }

    /// <summary>
    /// Picks a landing runway: keeps a valid planned runway unless forceReScore, lets the player
    /// use simbriefRunway or its reciprocal, then ranks by distance times usage penalty, preferring
    /// runways with any approach procedure. An unknown planned runway is cleared on the flight plan
    /// itself.
    /// </summary>
    public string GetArrivalRunwayForAircraft(Aircraft aircraft, bool forceReScore = false) {
        if (!runways.Exists(aRunway => aRunway.runwayIdentifier == aircraft.FlightPlan.planDestRunway))
            aircraft.FlightPlan.planDestRunway = "";

        int minRunwayLengthFeet = (int)(aircraft.AircraftData.MinRunwayLengthLanding * 3.28084f);
        int maxRunwayLengthFeet = int.MaxValue;
        if (!aircraft.IsPlayer && aircraft.AircraftPerformanceData.isGA) {
            // The AI general aviation cap is 1.8 times the landing minimum in feet, and landing
            // checks use lengthFeet rather than the extended length used for departures.
            int gaMaxLength = (int)(aircraft.AircraftData.MinRunwayLengthLanding * 1.8 * 3.28084f);
            var longEnoughRunways = runways.FindAll(aRunway =>
                aRunway.isActiveArrival && aRunway.lengthFeet >= minRunwayLengthFeet);
            if (longEnoughRunways.Count > 0 && longEnoughRunways.All(r => r.lengthFeet <= gaMaxLength))
                maxRunwayLengthFeet = gaMaxLength;
        }

        var validRunways = runways.FindAll(aRunway =>
            aRunway.isActiveArrival &&
            (aRunway.isActiveArrivalTypeContraints == null ||
             aRunway.isActiveArrivalTypeContraints.Contains(aircraft.AircraftPerformanceData.configId)) &&
            aRunway.lengthFeet >= minRunwayLengthFeet &&
            aRunway.lengthFeet <= maxRunwayLengthFeet);
        // Fallbacks drop the type and cap, then the length limit.
        if (validRunways.Count == 0) {
            validRunways = runways.FindAll(aRunway => aRunway.isActiveArrival && aRunway.lengthFeet >= minRunwayLengthFeet);
            if (validRunways.Count == 0)
                validRunways.AddRange(runways.FindAll(aRunway => aRunway.isActiveArrival));
        }
        validRunways = aircraft.AircraftPerformanceData.isGA
            ? validRunways.OrderBy(aRunway => aRunway.lengthFeet).ToList()
            : validRunways.OrderByDescending(aRunway => aRunway.lengthFeet).ToList();

        if (!forceReScore && validRunways.Exists(aRunway => aRunway.runwayIdentifier == aircraft.FlightPlan.planDestRunway))
            return aircraft.FlightPlan.planDestRunway;

        if (aircraft.IsPlayer) {
            if (validRunways.Exists(aRunway => aRunway.runwayIdentifier == simbriefRunway))
                return simbriefRunway;
            if (validRunways.Exists(aRunway => aRunway.reverseRunwayIdentifier == simbriefRunway))
                return validRunways.Find(aRunway => aRunway.reverseRunwayIdentifier == simbriefRunway).runwayIdentifier;
        }

        if (validRunways.Count > 0) {
            // Ranks from the traffic descend position when set, else the current position; if both
            // are invalid only the usage penalty orders the runways.
            WorldCoordinate comparePosition = !aircraft.AircraftData.TrafficDescendPosition.Equals(WorldCoordinate.invalidCoord)
                ? aircraft.AircraftData.TrafficDescendPosition
                : aircraft.WorldPosition.worldCoord;
            if (comparePosition.Equals(WorldCoordinate.invalidCoord)) {
                return validRunways
                    .OrderBy(aRunway => ReturnRunwayPenaltyByUsage(aRunway.runwayIdentifier, aircraft.WorldPosition.worldCoord))
                    .First().runwayIdentifier;
            }

            // Score is distance to the runway start times the usage penalty. Example: 3 miles at
            // penalty 1.2 scores 3.6 and beats 4 miles at 1.0. The best-ranked runway with a
            // procedure wins over a better-ranked one without.
            var rankedRunways = validRunways.OrderBy(aRunway =>
                TransformUtilities.WorldCoordDistanceMiles(new WorldCoordinate(aRunway.latitudeStart, aRunway.longitudeStart), comparePosition) *
                ReturnRunwayPenaltyByUsage(aRunway.runwayIdentifier, aircraft.WorldPosition.worldCoord)).ToList();
            var procedureRunway = rankedRunways.Find(aRunway => aRunway.hasAnyProcedure);
            if (procedureRunway != null)
                return procedureRunway.runwayIdentifier;
            if (rankedRunways.First() != null)
                return rankedRunways.First().runwayIdentifier;
            return validRunways.First().runwayIdentifier;
        }

        // With no active arrival runway, the player gets simbriefRunway; others get any runway
        // active for either role, then the first runway.
        if (!string.IsNullOrEmpty(simbriefRunway) && aircraft.IsPlayer)
            return simbriefRunway;

        validRunways = runways.FindAll(aRunway => aRunway.isActiveArrival || aRunway.isActiveDeparture);
        if (validRunways.Count > 0)
            return validRunways.First().runwayIdentifier;
        return runways.First().runwayIdentifier;
    }

    #endregion

    public List<Sid> ReturnSidsPlaceholderNotUsed => null;

    /// <summary>
    /// SimBrief-reported runway label (e.g. "06L"), used when weather and
    /// operations data give no preference.
    /// </summary>
    public string simbriefRunway = string.Empty;

    #region dynamic usage
    
    // Approach type AI for descending
    public void SetApproachType(ApproachType approachType) => this.approachType = approachType;
    
    // To verify runway selection post metar / simbrief
    public void SetApproachConditions(ApproachType approachConditions) => this.approachConditions = approachConditions;

    // Terminal area counts as mountainous when terrain within 15 nm rises more
    // than the relief limit above the field.
    public bool ReturnIsMountainousTerminalArea() {
        // Measured once and cached; a negative maximum means terrain is not loaded, so mountainous
        // is returned without caching and the next call measures again. Example: field 500 ft and
        // highest terrain 4,000 ft gives relief 3,500, above 3,000, so class 2.
        if (terminalTerrainClass == 0) {
            int maxTerrain = TerrainQuery.GetMaxInRadiusFeet(WorldCoord, TerrainClassRadiusMeters);
            if (maxTerrain < 0) {
                // Terrain data not available yet: assume mountainous so vectors start high.
                return true;
            }
            int relief = maxTerrain - elevationFeet;
            terminalTerrainClass = relief > MountainousReliefFeet ? 2 : 1;
            EventLogger.Log($"[VectorV2] {icaoId} terminal terrain class: {(terminalTerrainClass == 2 ? "MOUNTAINOUS (2,000 ft buffer)" : "non-mountainous (1,000 ft buffer)")} | maxTerrain={maxTerrain} field={elevationFeet}", false);
        }
        return terminalTerrainClass == 2;
    }
    
    /// <summary>
    /// Parses the METAR into ceiling, visibility and thunderstorm flags, then returns (approach
    /// type, conditions). visibilityMiles and visibilityKms are written as a side effect before any
    /// early return. Checks run in this order: debug override, unknown runway, missing METAR,
    /// thunderstorm, then the visual test.
    /// </summary>
    public (ApproachType, ApproachType) QueryApproachTypeFromMetar(string runwayId, CommonData commonData) {

        var metarWords = StringUtilities.ReturnWordsInStringAsList(metar);
        visibilityMiles = -1;
        visibilityKms = -1;
        var ceiling = 9999;
        bool defaultToVisualApproach = false;
        bool hasThunderstorms = false;
        bool inRemarks = false;

        for (var index = 0; index < metarWords.Count; index++) {
            var s = metarWords[index];
            var prevWord = index > 0 ? metarWords[index - 1] : null;

            // Once RMK is seen, later thunderstorm and vertical-visibility groups are ignored;
            // cloud and visibility groups are still read.
            if (s == "RMK") {
                inRemarks = true;
            }

            if (!inRemarks) {
                if (s.StartsWith("TS") || s.StartsWith("+TS") || s.StartsWith("-TS") || s.StartsWith("VCTS")) {
                    hasThunderstorms = true;
                }
            }

            // Any word containing OVC or BKN sets the ceiling from its ReturnNumbersInString value
            // times 100, keeping the lowest: BKN025 gives 2,500 ft.
            if (s.Contains("OVC") || s.Contains("BKN")) {
                var thousandsNum = StringUtilities.ReturnNumbersInString(s);
                if (thousandsNum != "") {
                    var lowestCeiling = int.Parse(thousandsNum) * 100;
                    if (lowestCeiling < ceiling)
                        ceiling = lowestCeiling;
                }
            }

            if (s.StartsWith("VV") && !inRemarks) {
                var heightNum = StringUtilities.ReturnNumbersInString(s);
                if (heightNum != "") {
                    var verticalVisibility = int.Parse(heightNum) * 100;
                    if (verticalVisibility < ceiling) { 
                        ceiling = verticalVisibility;
                    }
                }
            }

            // Statute miles are floored to whole miles: a parsed 2.5 becomes 2.
            if (s.EndsWith("SM") && StringUtilities.TryParseMetarVisibilitySM(s, prevWord, out float visibilitySM, out _)) {
                visibilityMiles = Mathf.FloorToInt(visibilitySM);
            }
            else if (s.EndsWith("KM")) {
                var visNum = StringUtilities.ReturnNumbersInString(s);
                if (visNum != "") {
                    visibilityKms = int.Parse(visNum);
                }
            }

            if (s.Equals("CAVOK")) defaultToVisualApproach = true;
            if (s.Equals("NCD"))
                defaultToVisualApproach = true;
            if (s.Equals("SKC"))
                defaultToVisualApproach = true;
            if (s.Equals("CLR"))
                defaultToVisualApproach = true;
            // 9999, the METAR metre group for 10 km or more, sets 10 km.
            if (s.Equals("9999"))
                visibilityKms = 10;

            // Words starting with "is" act as flags: one containing IFR zeroes both visibilities,
            // and isVFR forces visual.
            if (s.StartsWith("is")) {
                if (s.Contains("IFR")) {
                    visibilityMiles = 0;
                    visibilityKms = 0;
                }
                if (s.Contains("isVFR"))
                    defaultToVisualApproach = true;
            }
        }

        if (commonData.DebugData.ForceApproachType != ApproachType.Undefined) {
            return (commonData.DebugData.ForceApproachType, commonData.DebugData.ForceApproachType);
        }

        if (string.IsNullOrEmpty(runwayId) || !runwaysById.ContainsKey(runwayId)) {
            EventLogger.Log("[METAR] Trying to assign approach type to runway " + runwayId +
                            " but runway does not exist at " + icaoId + ".", true);
            return (ApproachType.Undefined, ApproachType.Undefined);
        }

        if (string.IsNullOrEmpty(metar) || metar == "FAILED") {
            EventLogger.Log("[METAR] Trying to assign approach type to airport " + icaoId +
                            ", but no metar data exists.", true);
            return (ApproachType.Procedure, ApproachType.Procedure);
        }

        if (hasThunderstorms) {
            EventLogger.Log($"[METAR] {icaoId}: thunderstorm in METAR — forcing procedure approaches", true);
            return (ApproachType.Procedure, ApproachType.Procedure);
        }

        var isICAO = region == Phraseology.ICAO;
        // Visual needs 8 or more miles or kilometres and a ceiling above 4,000 ft, or a clear-sky
        // word. Example: 10SM BKN050 gives visual; 9999 BKN030 gives procedure because the 3,000
        // ft ceiling is too low. In ICAO regions the first element stays Procedure even under
        // visual conditions.
        if (((visibilityMiles >= 8 || visibilityKms >= 8) && ceiling > 4000) || defaultToVisualApproach) {
            return (isICAO ? ApproachType.Procedure : ApproachType.Visual, ApproachType.Visual);
        } else {
            return (ApproachType.Procedure, ApproachType.Procedure);
        }
    }

    #endregion
    
    /// <summary>
    /// Fills vfrCircuitDirection from terrain for runways that have none; runways ending in L or R
    /// are left alone, while centre runways go through the terrain check. A null terrain result
    /// leaves the runway empty so GetCircuitDirection falls back to the airport default.
    /// </summary>
    public void ComputeCircuitDirections() {
        foreach (var kv in runwaysById) {
            var runway = kv.Value;
            if (!string.IsNullOrEmpty(runway.vfrCircuitDirection))
                continue;

            var suffix = kv.Key[kv.Key.Length - 1];
            switch (suffix) {
                case 'L':
                case 'R':
                    // Parallel runways get their circuit from GetCircuitDirection, not from terrain.
                    continue;
            }

            var resolved = ResolveTerrainCircuitDirection(runway);
            if (resolved != null) {
                runway.vfrCircuitDirection = resolved;
            }
        }
    }

    /// <summary>
    /// Samples terrain 1 nm (1,852 m) either side of the start, centre and end, keeping the highest
    /// reading per side; a negative reading counts as no data, and both sides need one reading. A
    /// side reaching 500 ft below vfrCircuitAlt is flagged and the circuit goes the other way; both
    /// or neither flagged gives null. Example: field 400 ft, threshold 900, left 1,200, right 600
    /// gives "right".
    /// </summary>
    private string ResolveTerrainCircuitDirection(RunwayDetails runway) {
        const float corridorLateralMeters = 1852f;
        float trueBearing = (float)runway.trueBearingDegrees;
        float leftPerp  = (trueBearing - 90f + 360f) % 360f;
        float rightPerp = (trueBearing + 90f) % 360f;

        WorldCoordinate startPoint = runway.ReturnStartCoord(false);
        WorldCoordinate centerPoint = runway.ReturnCenterCoord();
        WorldCoordinate endPoint = runway.ReturnEndCoord();
        WorldCoordinate[] lineSegmentPoints = { startPoint, centerPoint, endPoint };

        int circuitAltAtLeftCorridor = int.MinValue;
        int circuitAltAtRightCorridor = int.MinValue;
        bool sampledLeft = false;
        bool sampledRight = false;

        for (int i = 0; i < lineSegmentPoints.Length; i++) {
            WorldCoordinate leftCorridor = TransformUtilities.WorldCoordProjectionByBearingMeters(lineSegmentPoints[i], leftPerp, corridorLateralMeters);
            int leftElevFt = TerrainWrapper.GetElevation(leftCorridor);
            if (leftElevFt >= 0) {
                sampledLeft = true;
                if (leftElevFt > circuitAltAtLeftCorridor) circuitAltAtLeftCorridor = leftElevFt;
            }

            WorldCoordinate rightCorridor = TransformUtilities.WorldCoordProjectionByBearingMeters(lineSegmentPoints[i], rightPerp, corridorLateralMeters);
            int rightElevFt = TerrainWrapper.GetElevation(rightCorridor);
            if (rightElevFt >= 0) {
                sampledRight = true;
                if (rightElevFt > circuitAltAtRightCorridor) circuitAltAtRightCorridor = rightElevFt;
            }
        }

        if (!sampledLeft || !sampledRight) return null;

        int thresholdFt = vfrCircuitAlt - 500;
        bool leftEdgeFlagged = circuitAltAtLeftCorridor >= thresholdFt;
        bool rightEdgeFlagged = circuitAltAtRightCorridor >= thresholdFt;

        if (leftEdgeFlagged && !rightEdgeFlagged) return "right";
        if (rightEdgeFlagged && !leftEdgeFlagged) return "left";
        return null;
    }
    
    /// <summary>
    /// Formats as " (27L, 27R)" for appending after a frequency; empty when no runway applies.
    /// </summary>
    public string GetActiveRunwaysString(CommDetails commDetails) {
        List<string> runways = GetActiveRunwaysStringList(commDetails);
        if (runways.Count() <= 0) return "";
        return " (" + string.Join(", ", runways) + ")";
    }

    /// <summary>
    /// Lists the comm's runwayIds that are active in the role its type serves: departure types see
    /// departure runways, approach types arrival runways, ground and tower both. Order follows
    /// runwayIds and repeats are dropped.
    /// </summary>
    public List<string> GetActiveRunwaysStringList(CommDetails commDetails) {
        if (this.runways == null || commDetails.runwayIds == null || commDetails.runwayIds.Count == 0)
            return new List<string>();
        List<string> runways = new List<string>();
        var possibleComms = new List<RunwayDetails>();
        Frequency[] departureFreqs = {
            Frequency.Departure, Frequency.ApproachDeparture, Frequency.Ground, Frequency.Tower
        };
        Frequency[] arrivalFreqs = { Frequency.Approach, Frequency.ApproachDeparture, Frequency.Ground, Frequency.Tower };
        if (departureFreqs.Contains(commDetails.frequency)) {
            possibleComms.AddRange(this.runways.FindAll(aRunway => aRunway.isActiveDeparture));
        }

        if (arrivalFreqs.Contains(commDetails.frequency)) {
            possibleComms.AddRange(this.runways.FindAll(aRunway => aRunway.isActiveArrival));
        }

        foreach (var runwayId in commDetails.runwayIds) {
            var runway = possibleComms.Find(aRunway => aRunway.runwayIdentifier == runwayId);
            if (runway != null) {
                if (!runways.Contains(runway.runwayIdentifier))
                    runways.Add(runway.runwayIdentifier);
            }
        }

        return runways;
    }
    
    // Need to provide specific approach frequencies if complex operations and airport has operations data
    public Frequency GetDepartureFrequencyType() {
        // The specific departure type only when ops-defined frequencies exist; otherwise the
        // shared service, and Approach when there is none.
        if (this.hasOperationsDefinedFrequencies && this.hasSpecificDepartureFrequency)
            return Frequency.Departure;
        return this.hasApproachDepartureFrequency ? Frequency.ApproachDeparture : Frequency.Approach;
    }

    /// <summary>
    /// Unlike departures, an approach with no shared row returns None.
    /// </summary>
    public Frequency GetApproachFrequencyType() {
        if (this.hasOperationsDefinedFrequencies && this.hasSpecificApproachFrequency)
            return Frequency.Approach;
        return this.hasApproachDepartureFrequency ? Frequency.ApproachDeparture : Frequency.None;
    }
    
    #region frequency helpers

    /// <summary>
    /// An exact match on the trimmed value is tried before 25/8.33 kHz equivalence, so an identical
    /// row wins; non-numeric input returns None.
    /// </summary>
    public Frequency ReturnFrequencyByComm(string commValue) {
        if (string.IsNullOrEmpty(commValue)) return Frequency.None;
        if (!float.TryParse(commValue, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            return Frequency.None;
        var trimmedValue = StringUtilities.TrimFrequency(commValue);
        foreach (var comm in comms) {
            if (trimmedValue == comm.commValue) return comm.frequency;
        }
        foreach (var comm in comms) {
            if (FrequencyChannel.AreEquivalent(trimmedValue, comm.commValue)) return comm.frequency;
        }
        return Frequency.None;
    }

    /// <summary>
    /// Three tiers: a row of the type that serves currentRunway (a row with null runwayIds serves
    /// every runway), then a preferred row, then any row of the type; null when the type is absent.
    /// </summary>
    public CommDetails ReturnCommDetailsByFrequency(Frequency frequency, string currentRunway = "") {
        if (!string.IsNullOrEmpty(currentRunway)) {
            foreach (var comm in comms) {
                if (comm.frequency != frequency)
                    continue;
                if (comm.runwayIds != null) {
                    if (!comm.runwayIds.Exists(aRunway => aRunway == currentRunway))
                        continue;
                }
                return comm;
            }
        }

        foreach (var comm in comms) {
            if (comm.frequency == frequency && comm.preferred) return comm;
        }

        foreach (var comm in comms) {
            if (comm.frequency == frequency) return comm;
        }

        return null;
    }

    /// <summary>
    /// Same two-step match as ReturnFrequencyByComm but returns the row, logging when only channel
    /// equivalence matched; null for empty or non-numeric input.
    /// </summary>
    public CommDetails ReturnCommDetailsByComm(string commValue) {
        if (string.IsNullOrEmpty(commValue)) return null;
        if (!float.TryParse(commValue, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            return null;
        var trimmedValue = StringUtilities.TrimFrequency(commValue);
        foreach (var comm in comms) {
            if (trimmedValue == comm.commValue) return comm;
        }
        foreach (var comm in comms) {
            if (FrequencyChannel.AreEquivalent(trimmedValue, comm.commValue)) {
                EventLogger.Log("[Comms] Tuned " + trimmedValue + " matched " + comm.commValue + " via 25/8.33 channel equivalence (" + icaoId + ")", true);
                return comm;
            }
        }
        return null;
    }

    /// <summary>
    /// Needs both specific flags; then compares the values chosen for the runway, so one value
    /// listed under both types still counts as shared.
    /// </summary>
    public bool RunwayHasSeperateDepartureApproachComms(string runwayId, CommonData commonData) {
        if (!hasSpecificApproachFrequency || !hasSpecificDepartureFrequency)
            return false;
        string departureFrequency = ReturnFrequencyByType(Frequency.Departure, commonData, runwayId);
        string approachFrequency = ReturnFrequencyByType(Frequency.Approach, commonData, runwayId);
        return departureFrequency != approachFrequency;
    }
    
    /// <summary>
    /// Frequency value of the given type, preferring one that serves the current
    /// runway, then a preferred one, then any.
    /// </summary>
    public string ReturnFrequencyByType(Frequency frequency, CommonData commonData, string currentRunway = "") {
        var commsToCheck = comms;

        bool checkRunways = !string.IsNullOrEmpty(currentRunway);

        // First: try to find a runway specific frequency
        if (checkRunways) {
            foreach (var comm in commsToCheck) {
                if (comm.frequency != frequency)
                    continue;
                // A row with null runwayIds counts as serving any runway and can be returned in
                // this first tier.
                if (comm.runwayIds != null) {
                    if (!comm.runwayIds.Exists(aRunway => aRunway == currentRunway))
                        continue;
                }
                return comm.commValue;
            }
        }

        foreach (var comm in commsToCheck) {
            if (comm.frequency == frequency && comm.preferred) {
                return comm.commValue;
            }
        }

        // Then just return the primary frequency
        foreach (var comm in commsToCheck) {
            if (comm.frequency == frequency) {
                return comm.commValue;
            }
        }

        // Empty string, not null, when the type is absent.
        return string.Empty;
    }

    public bool ReturnHasFrequency(Frequency frequency) {
        foreach (var comm in comms) {
            if (comm.frequency == frequency) {
                return true;
            }
        }

        return false;
    }
    #endregion // frequency helpers
    
    /// <summary>
    /// Needs an icaoId of at least two characters. The area code is its first two characters
    /// upper-cased; K, PH, PA, PG, TJ and TI prefixes use FAA phraseology and Z prefixes metric
    /// altitudes. VFR squawk defaults run afterwards because they read region and areaCode.
    /// </summary>
    public void SetAreaCodeAndRegion() {
        areaCode = this.icaoId.Substring(0, 2).ToUpper();
        region = areaCode.StartsWith("K") || areaCode.StartsWith("PH") || areaCode.StartsWith("PA") || areaCode.StartsWith("PG") || areaCode.StartsWith("TJ") || areaCode.StartsWith("TI") ? 
            Phraseology.FAA : Phraseology.ICAO;
        usesMetricAltitude = areaCode.StartsWith("Z");
        ApplyRegionVfrDefaults();
    }

    // Region default VFR squawk block, unless one was already set from data.
    private void ApplyRegionVfrDefaults() {
        // 7000 in both bounds counts as unset, so data-supplied blocks are kept. FAA regions get
        // the single code 1200, Y area codes a fixed single code, and others their block from
        // VfrSquawkLookup.
        if (vfrSquawkBlockMin != 7000 || vfrSquawkBlockMax != 7000) return;
        if (region == Phraseology.FAA) {
            vfrSquawkBlockMin = 1200;
            vfrSquawkBlockMax = 1200;
        } else if (areaCode.StartsWith("Y")) {
            vfrSquawkBlockMin = MountainousReliefFeet;
            vfrSquawkBlockMax = MountainousReliefFeet;
        } else {
            var block = VfrSquawkLookup.GetBlock(icaoId);
            vfrSquawkBlockMin = block.min;
            vfrSquawkBlockMax = block.max;
        }
    }

    #region preops
    
    /// <summary>
    /// Notice ids are chosen once per ICAO and cached on this instance, so repeated ATIS generation
    /// keeps the same notices. Integer Random.Range excludes its upper bound: Range(0, 2) yields 0
    /// or 1, so at most one notice from 1 to 6 is picked.
    /// </summary>
    public void GenerateAtis(CommonData commonData) {
        string key = this.icaoId;
        List<int> noticeIds;

        if (AtisNoticesCached.ContainsKey(key)) {
            noticeIds = AtisNoticesCached[key];
        }
        else {
            noticeIds = new List<int>();
            var possibleNums = new List<int>() { 1, 2, 3, 4, 5, 6 };

            int numberToChoose = UnityEngine.Random.Range(0, 2);
            if (numberToChoose > 0) {
                for (int i = 0; i < numberToChoose; i++) {
                    int randomIndex = UnityEngine.Random.Range(0, possibleNums.Count);
                    noticeIds.Add(possibleNums[randomIndex]);
                    possibleNums.RemoveAt(randomIndex);
                }
            }
            AtisNoticesCached.Add(key, noticeIds);
        }

        (atis, llmMetarData) = StringUtilities.ParseMetarToAtis(metar, atisInformationIndex, atisInformationTime, noticeIds, this, commonData.PhoneticAlphabet, commonData);
    }
    
    /// <summary>
    /// When this airport has none, the METAR of the nearest other airport within range is used;
    /// awosGeneratedWithoutSource records when neither exists, and parsing then runs on the empty
    /// or FAILED text.
    /// </summary>
    public void GenerateAwos(CommonData commonData, bool auStyle = false) {
        // Without a METAR of its own, the nearest station's METAR within range is used.
        var metarForAwos = metar;
        if (string.IsNullOrEmpty(metarForAwos) || metarForAwos == "FAILED")
            metarForAwos = ReturnNearestMetarWithinRange(commonData, awosBorrowedMetarRangeNm);
        awosGeneratedWithoutSource = string.IsNullOrEmpty(metarForAwos) || metarForAwos == "FAILED";
        awos = StringUtilities.ParseMetarToAwos(metarForAwos, this, commonData, auStyle);
    }

    /// <summary>
    /// Same source rules as GenerateAwos, without generating anything.
    /// </summary>
    public bool HasUsableAwosSource(CommonData commonData) =>
        (!string.IsNullOrEmpty(metar) && metar != "FAILED") ||
        !string.IsNullOrEmpty(ReturnNearestMetarWithinRange(commonData, awosBorrowedMetarRangeNm));

    /// <summary>
    /// Nearest airport with a usable METAR strictly closer than maxNm; a tie keeps the first found,
    /// and an empty string means none.
    /// </summary>
    private string ReturnNearestMetarWithinRange(CommonData commonData, float maxNm) {
        var airports = commonData?.AirportData?.Airports;
        if (airports == null) return string.Empty;
        string best = string.Empty;
        var bestDist = maxNm;
        foreach (var other in airports) {
            if (other == null || ReferenceEquals(other, this)) continue;
            if (string.IsNullOrEmpty(other.metar) || other.metar == "FAILED") continue;
            var dist = TransformUtilities.WorldCoordDistanceMilesFloat(other.WorldCoord, WorldCoord);
            if (dist >= bestDist) continue;
            bestDist = dist;
            best = other.metar;
        }
        return best;
    }
    
    /// <summary>
    /// The request key joins ICAO and both parking counts with colons, for example "ABCD:12:5";
    /// airportInstance must be set.
    /// </summary>
    public void GenerateStaticAircraft() {
        string key = this.icaoId;
        string staticKeys = $"{key}:{AirlineParkingCount}:{GAParkingCount}";
        airportInstance.OnRequestStaticAIAircraft.Invoke(staticKeys);
    }

    public void GenerateGroundAircraft() {
        airportInstance.OnRequestGroundAIAircraft.Invoke(icaoId);
    }
    #endregion
    
    #region data processing
    /// <summary>
    /// Per-instance cache of ATIS notice ids keyed by ICAO; since GenerateAtis always uses this
    /// airport's own ICAO, it holds at most one entry.
    /// </summary>
    private Dictionary<string, List<int>> AtisNoticesCached = new Dictionary<string, List<int>>();
    /// <summary>
    /// Raw METAR text; empty or FAILED means none, which runway selection, approach type and AWOS
    /// each handle on their own.
    /// </summary>
    public string metar = string.Empty;
    /// <summary>
    /// Written by QueryApproachTypeFromMetar; -1 means no value was read.
    /// </summary>
    public int visibilityMiles = -1;
    public int visibilityKms = -1;
    
    /// <summary>
    /// Derives runway geometry and flags in a fixed order: threshold data for paired ends, start
    /// points, ILS and procedure flags, parallels, end points, single-end mirroring, centre
    /// renaming, magnetic bearings, extended length and slope, then backtrack classification. Later
    /// steps read what earlier ones wrote.
    /// </summary>
    public void SetExtraRunwayDetails(CommonData commonData) {
        WorldCoordinate aircraftAnchor = new WorldCoordinate(latitude, longitude);
        foreach (var r1 in this.runways) {
            foreach (var r2 in this.runways) {
                // Two ends sharing a centre coordinate are treated as one strip; threshold data
                // found for one end sets its threshold length and copies length and centre to both
                // ends.
                if (r1 != r2) {
                    if (Mathf.Approximately((float)r1.longitudeCenter, (float)r2.longitudeCenter)
                        && Mathf.Approximately((float)r1.latitudeCenter, (float)r2.latitudeCenter)) {
                        RunwayThresholdLengths.RunwayThresholdLengthsData? threshold = commonData.RunwayThresholdLengths.RunwayThresholdLengthsList.FirstOrDefault(
                            aThreshold => aThreshold.runwayId == r2.runwayIdentifier && aThreshold.icaoId == this.icaoId);
                        if (threshold.HasValue && threshold.Value.icaoId != null) {
                            // thresholdLengthFeet times 0.3048 stores metres in thresholdLength,
                            // which later steps treat as metres.
                            r2.thresholdLength = threshold.Value.thresholdLengthFeet * 0.3048f;
                            r2.lengthFeet = threshold.Value.runwayLengthFeet;
                            r2.latitudeCenter = threshold.Value.centerLat;
                            r2.longitudeCenter = threshold.Value.centerLon;
                            r1.lengthFeet = r2.lengthFeet;
                            r1.latitudeCenter = r2.latitudeCenter;
                            r1.longitudeCenter = r2.longitudeCenter;
                        }
                    }
                }
            }
        }
        foreach (var runway in this.runways) {
            // Lengths in metres are scaled by 0.1 before being used as offsets in TransformCoord
            // space: 8,000 ft is 2,438.4 m, 243.84 units, half 121.92. The start sits half a
            // length from the centre toward the raw start; latitudeStart gets that point moved a
            // further threshold length outward, latitudeStartExtended the point itself.
            float adjustedRunwayLength = (runway.lengthFeet * 0.3048f) * 0.1f;
            float adjustedThresholdLength = runway.thresholdLength * 0.1f;
            float halfAdjustedRunwayLength = adjustedRunwayLength / 2;

            Vector3 center = TransformUtilities.TransformCoord(
                new WorldCoordinate(runway.latitudeCenter, runway.longitudeCenter), aircraftAnchor);
            Vector3 dirToStart = (TransformUtilities.TransformCoord(
                new WorldCoordinate(runway.latitudeStart, runway.longitudeStart), aircraftAnchor) - center).normalized;

            Vector3 startPos = center + halfAdjustedRunwayLength * dirToStart;
            WorldCoordinate startExtendedPos =
                TransformUtilities.InverseTransformCoord(startPos - adjustedThresholdLength * dirToStart,
                    aircraftAnchor);
            WorldCoordinate startShortenedPos =
                TransformUtilities.InverseTransformCoord(startPos, aircraftAnchor);

            runway.latitudeStart = startExtendedPos.latitude;
            runway.longitudeStart = startExtendedPos.longitude;
            runway.latitudeStartExtended = startShortenedPos.latitude;
            runway.longitudeStartExtended = startShortenedPos.longitude;
        }
        foreach (var r1 in this.runways) {
            // hasIls needs an approach of type ILS for the runway; hasAnyProcedure any approach at
            // all.
            var approach = this.approaches.Where(appoach => appoach.runwayIdentifier == r1.runwayIdentifier && appoach.approachType == "ILS").ToList();
            r1.hasIls = approach.Count() > 0;
        }
        foreach (var r2 in this.runways) {
            var approach = this.approaches.Where(appoach => appoach.runwayIdentifier == r2.runwayIdentifier).ToList();
            r2.hasAnyProcedure = approach.Count() > 0;
        }
        // hasParallel is set when another runway has the same ReturnNumbersInString value, as 27L
        // and 27R do; the reciprocal 09 end does not count.
        foreach (var r1 in this.runways) {
            foreach (var r2 in this.runways) {
                if (r1 != r2) {
                    var r1Number = StringUtilities.ReturnNumbersInString(r1.runwayIdentifier);
                    var r2Number = StringUtilities.ReturnNumbersInString(r2.runwayIdentifier);
                    if (r1Number == r2Number) {
                        r1.hasParallel = true;
                        break;
                    }
                }
            }
        }
        foreach (var r1 in this.runways) {
            foreach (var r2 in this.runways) {
                // Each end's end coordinate is the start of the other end sharing its centre.
                if (r1 != r2) {
                    if (Mathf.Approximately((float)r1.longitudeCenter, (float)r2.longitudeCenter)
                        && Mathf.Approximately((float)r1.latitudeCenter, (float)r2.latitudeCenter)) {
                        r1.latitudeEnd = r2.latitudeStart;
                        r1.longitudeEnd = r2.longitudeStart;
                        r1.altitudeEnd = r2.altitudeStart;
                        break;
                    }
                }
            }
        }
        // Without such a partner and with a known length, the end is mirrored across the centre,
        // half a scaled length from it, at the start altitude.
        foreach (var r1 in this.runways) {
            if (r1.latitudeEnd == 0 && r1.longitudeEnd == 0 && r1.lengthFeet != 0) {
                r1.isSingleEnd = true;
                float adjustedRunwayLength = (r1.lengthFeet * 0.3048f) * 0.1f;
                float halfAdjustedRunwayLength = adjustedRunwayLength / 2;

                Vector3 center = TransformUtilities.TransformCoord(
                    new WorldCoordinate(r1.latitudeCenter, r1.longitudeCenter), aircraftAnchor);
                Vector3 dirToStart = (TransformUtilities.TransformCoord(
                    new WorldCoordinate(r1.latitudeStart, r1.longitudeStart), aircraftAnchor) - center).normalized;

                Vector3 endPos = center - halfAdjustedRunwayLength * dirToStart;
                WorldCoordinate endPosCoord = TransformUtilities.InverseTransformCoord(endPos, aircraftAnchor);
                r1.latitudeEnd = endPosCoord.latitude;
                r1.longitudeEnd = endPosCoord.longitude;
                r1.altitudeEnd = r1.altitudeStart;
            }
        }
        // An unsuffixed runway with parallels gets the C suffix when both an L and an R share its
        // number: 09 with 09L and 09R becomes 09C. runwaysById is rekeyed only if it already holds
        // the old id.
        foreach (var r1 in this.runways) {
            if (r1.hasParallel && !r1.runwayIdentifier.Contains("L") &&
                !r1.runwayIdentifier.Contains("R") && !r1.runwayIdentifier.Contains("C")) {
                var r1Number = StringUtilities.ReturnNumbersInString(r1.runwayIdentifier);
                var hasL = false;
                var hasR = false;
                foreach (var r2 in this.runways) {
                    var r2Number = StringUtilities.ReturnNumbersInString(r2.runwayIdentifier);
                    if (r1Number == r2Number) {
                        if (r2.runwayIdentifier.Contains("L")) {
                            hasL = true;
                        }
                        if (r2.runwayIdentifier.Contains("R")) {
                            hasR = true;
                        }
                    }
                }
                if (hasL) {
                    if (hasR) {
                        r1.runwayIdentifier = r1Number + "C";
                        if (runwaysById.ContainsKey(r1Number)) {
                            var tempRunway = runwaysById[r1Number];
                            runwaysById.Remove(r1Number);
                            runwaysById.Add(r1.runwayIdentifier, tempRunway);
                        }
                    }
                }
            }
        }
        foreach (var aRunway in this.runways) {
            aRunway.SetMagneticBearing(magneticDeclination);
        }
        foreach (var aRunway in this.runways) {
            // Zero length zeroes slope and extended length. Otherwise an unset extended length
            // becomes the length plus the threshold in feet (thresholdLength metres times
            // 3.28084). Slope is the altitude change over length: 40 ft over 8,000 ft gives 0.005.
            if (aRunway.lengthFeet == 0) { 
                aRunway.slope = 0; 
                aRunway.lengthFeetExtended = 0;
            } else {
                if (aRunway.lengthFeetExtended == 0 && aRunway.thresholdLength == 0)
                    aRunway.lengthFeetExtended = aRunway.lengthFeet;
                if (aRunway.lengthFeetExtended == 0 && aRunway.thresholdLength > 0)
                    aRunway.lengthFeetExtended = (aRunway.lengthFeet + (int)(aRunway.thresholdLength * 3.28084f));
                float diff = (float)(aRunway.altitudeEnd - aRunway.altitudeStart);
                aRunway.slope = diff / aRunway.lengthFeet;
            }
        }
        ClassifyRunwayBacktrackEntries(aircraftAnchor);
    }

    /// <summary>
    /// Per runway, finds the most upstream movement-surface taxi point inside the
    /// runway rectangle and records the runway length remaining from it. A runway
    /// with no such entry, or whose best entry leaves more than the minimum
    /// travel behind, requires a backtrack.
    /// </summary>
    void ClassifyRunwayBacktrackEntries(WorldCoordinate airportAnchor) {
        // The minimum travel defaults to 200 m (656 ft) when no cost asset is loaded.
        if (rawTaxiPoints == null || rawTaxiPoints.Count == 0) return;
        float minRunwayTravelFeet = (PathingCostAsset.Main != null
            ? PathingCostAsset.Main.BacktrackMinRunwayTravelMeters
            : 200f) * 3.28084f;

        // Project each movement-surface taxi point into local space once.
        var localPoints = new List<Vector3>(rawTaxiPoints.Count);
        // Only points with at least one taxi, parking or path connection count; each is positioned
        // from its bias offsets with a Vincenty projection from the anchor, then converted to
        // local space.
        foreach (var tp in rawTaxiPoints) {
            if (tp.connections == null) continue;
            bool isMovementSurface = false;
            foreach (var conn in tp.connections) {
                var type = (TaxiConnection.PathType)conn.pathType;
                if (type == TaxiConnection.PathType.Taxi || type == TaxiConnection.PathType.Parking ||
                    type == TaxiConnection.PathType.Path) {
                    isMovementSurface = true;
                    break;
                }
            }
            if (!isMovementSurface) continue;
            var wc = SphericalUtilities.CalculateNewPositionLatLongVincenty(airportAnchor, tp.biasZ, tp.biasX);
            localPoints.Add(TransformUtilities.TransformCoord(wc, airportAnchor));
        }
        if (localPoints.Count == 0) return;

        foreach (var runway in this.runways) {
            if (runway.lengthFeet <= 0) continue;

            // Opposite end shares the same centre coordinate.
            RunwayDetails oppositeEnd = null;
            foreach (var r2 in this.runways) {
                if (r2 == runway) continue;
                if (Mathf.Approximately((float)r2.longitudeCenter, (float)runway.longitudeCenter)
                    && Mathf.Approximately((float)r2.latitudeCenter, (float)runway.latitudeCenter)) {
                    oppositeEnd = r2;
                    break;
                }
            }

            // Runway line: this end's start -> opposite end's start. A single-end
            // row has no opposite end and falls back to the raw end coordinate.
            Vector3 lineStart = TransformUtilities.TransformCoord(
                new WorldCoordinate(runway.latitudeStartExtended, runway.longitudeStartExtended), airportAnchor);
            Vector3 lineEnd = oppositeEnd != null
                ? TransformUtilities.TransformCoord(
                    new WorldCoordinate(oppositeEnd.latitudeStartExtended, oppositeEnd.longitudeStartExtended), airportAnchor)
                : TransformUtilities.TransformCoord(
                    new WorldCoordinate(runway.latitudeEnd, runway.longitudeEnd), airportAnchor);

            var runDir = lineEnd - lineStart;
            var lenSq = runDir.sqrMagnitude;

            // Without a valid runway line the runway stays unclassified.
            if (lenSq <= 0f) continue;

            int bestStraightEntryFeet = -1;
            foreach (var point in localPoints) {
                if (!PositionUtilities.ReturnPointWithinRectangle(point, lineStart, lineEnd, runway.widthFeet))
                    continue;

                // t is the point's fraction along the line from this end's start; remaining is the
                // length beyond it, floored at 0. Example: t = 0.25 on 8,000 ft leaves 6,000 ft.
                var t = Vector3.Dot(point - lineStart, runDir) / lenSq;
                var remainingFeet = Mathf.Max(0, (int)((1f - t) * runway.lengthFeet));
                if (remainingFeet > bestStraightEntryFeet) bestStraightEntryFeet = remainingFeet;
            }

            // Backtrack is required when no point lies on the runway (best stays -1) or the best
            // leaves more than the minimum travel behind: 7,500 of 8,000 ft gives a 500 ft gap,
            // under 656, so no backtrack; 6,000 gives 2,000, so backtrack. Only runways with a
            // point on them are logged.
            runway.requiresRunwayBacktrack = bestStraightEntryFeet <= 0 ||
                                             runway.lengthFeet - bestStraightEntryFeet > minRunwayTravelFeet;
            runway.runwayBacktrackClassified = true;
            runway.bestStraightEntryFeet = bestStraightEntryFeet;
            if (bestStraightEntryFeet >= 0) {
                EventLogger.Log(
                    $"[BacktrackClass] {icaoId} {runway.runwayIdentifier} " +
                    $"length={runway.lengthFeet}ft bestStraight={bestStraightEntryFeet}ft " +
                    $"gap={runway.lengthFeet - bestStraightEntryFeet}ft thr={minRunwayTravelFeet:F0}ft " +
                    $"requiresBacktrack={runway.requiresRunwayBacktrack}", false);
            }
        }
    }

    public bool ReturnHasGateOfType(GateDetails.GateType gateType) {
        var gate = gates.Find(x => x.gateType == gateType);
        return gate != null;
    }
    
    /// <summary>
    /// Logs an error and returns an empty list when the airport has no gates at all; otherwise
    /// filters by type, keeping list order.
    /// </summary>
    public List<GateDetails> ReturnGatesOfType(List<GateDetails.GateType> returnGatesOfType) {
        var gateDetails = new List<GateDetails>();
        if (gates.Count == 0) {
            EventLogger.LogError("No gate data found at airport " + icaoId + "!");
            return gateDetails;
        }
        foreach (var gate in gates) {
            if (returnGatesOfType.Contains(gate.gateType)) {
                gateDetails.Add(gate);
            }
        }
        
        return gateDetails;
    }

    #region Distance to Player

    public float DistanceToPlayer = float.MaxValue;

    #endregion
    #endregion

    #region gate management

    /// <summary>
    /// Fuzzy gate lookup by Damerau-Levenshtein distance between the input and the gate's name plus
    /// number; names longer than two characters are left out of the compared text. The first gate
    /// with the smallest distance wins, and null comes back when there are no gates.
    /// </summary>
    public GateDetails TryReturnGateDetailsFromInput(string input) {
        int num1 = 9999;
        GateDetails gateDetails = null;
        foreach (var t in this.gates) {
            string str1 = t.gateName.Length > 2 ? string.Empty : t.gateName;
            int num2 = StringUtilities.GetDamerauLevenshteinDistance($"{str1}{t.gateNumber}", input);
            if (num2 < num1) {
                num1 = num2;
                gateDetails = t;
            }
        }

        return gateDetails;
    }

    #endregion
    #region compute

    /// <summary>
    /// PruneDuplicateFrequencies treats a count of 1 as a type with a single channel, which then
    /// keeps its channel against other types.
    /// </summary>
    private int ReturnCommsOfFreqType(Frequency frequency) {
        int num = 0;
        for (int index = 0; index < comms.Count; ++index) {
            if (comms[index].frequency == frequency) {
                ++num;
            }
        }
        return num;
    }

    // A clearance/ground pair sharing one channel keeps both rows.
    private bool ReturnIsSharedClearanceGround(CommDetails commDetails) {
        if (commDetails.frequency != Frequency.Clearance && commDetails.frequency != Frequency.Ground)
            return false;
        var counterpart = commDetails.frequency == Frequency.Clearance ? Frequency.Ground : Frequency.Clearance;
        return comms.Exists(aComm => aComm.commValue == commDetails.commValue && aComm.frequency == counterpart);
    }

    /// <summary>
    /// Removes only the last row matching both type and value, then rebuilds the flags.
    /// </summary>
    private void RemoveComm(CommDetails comm) {
        for (int index = comms.Count - 1; index >= 0; --index) {
            if (comm.frequency == comms[index].frequency &&
                !(comm.commValue != comms[index].commValue)) {
                comms.RemoveAt(index);
                DefineHasComms();
                break;
            }
        }
    }

    /// <summary>
    /// Clears the first gate whose GateNameNumberInternal matches; no match does nothing.
    /// </summary>
    public void MarkGateAvailable(GateDetails aGate) {
        for (int i = 0; i < gates.Count; i++) {
            if (gates[i].GateNameNumberInternal != aGate.GateNameNumberInternal) continue;
            gates[i].ClearParkedAircraft();
            break;
        }
    }

    #endregion
}
