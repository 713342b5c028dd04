/*
 * Turns a sim PLN flight-plan file plus live aircraft identity read over SimConnect into a VFR
 * flight: it fills the FlightPlan and the Aircraft data, loads both airports, fetches their
 * weather, settles runways and approaches, and starts traffic. ImportFlightPlan starts the
 * ImportFlightPlanAsync coroutine, which runs numbered steps in a fixed order and yields frames
 * while it waits on identity reads, airport loads, METAR downloads and traffic loading. The
 * aircraft type comes from a chain of fallbacks, and each candidate must pass IsKnownIcaoType
 * against the aircraft types database. Failures go through OnError, which resets the plan and
 * flags and destroys this GameObject; a finished import also destroys it after a short delay. The
 * serialized value assets carry progress and busy state to the UI for the whole run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public class MsfsFlightPlanImporter : MonoBehaviour
{
    internal const string debugIdentityKey = "TALTAREX_DebugFlight_UseFakeIdentity";
    internal const string debugAtcTypeKey = "TALTAREX_DebugFlight_AtcType";
    internal const string debugAtcModelKey = "TALTAREX_DebugFlight_AtcModel";
    internal const string debugAtcIdKey = "TALTAREX_DebugFlight_AtcId";
    internal const string debugTitleKey = "TALTAREX_DebugFlight_Title";

    [SerializeField]
    private CommonData commonData;
    /// <summary>
    /// Raised by OnError with the message, the fatal flag and false; every call in this class
    /// leaves fatal at its default of true.
    /// </summary>
    [SerializeField]
    private ErrorEvent onDisplayError;
    /// <summary>
    /// Raised once per airport with the ICAO and four further arguments; the departure request
    /// passes false as the last argument and the destination request passes true.
    /// </summary>
    [SerializeField]
    private LoadAirportEvent onLoadAirport;
    [SerializeField]
    private StringEvent onSetPlayerCallsignUI;
    [SerializeField]
    private StringEvent onTryTuneFrequency;
    [SerializeField]
    private BoolValue errorOccurredState;
    [SerializeField]
    private AirportEvent onDownloadMetarForAirport;
    [SerializeField]
    private VoidEvent onInitializeTrafficDataFeeder;

    [Space]
    [SerializeField]
    private StringValue simbriefDownloadTaskTitle;
    [SerializeField]
    private IntValue simbriefDownloadProgress;
    /// <summary>
    /// Set false at the start, true only at the successful end, and false again by OnError.
    /// </summary>
    [SerializeField]
    private BoolValue isFlightplanDownloaded;
    [SerializeField]
    private BoolValue isFlightplanDownloading;
    /// <summary>
    /// Kept true for the whole import and cleared both on completion and in OnError.
    /// </summary>
    [SerializeField]
    private BoolValue micDisabledState;

    /// <summary>
    /// WaitForPlayerAirport writes its first "still loading" line after 120 s of real time, then
    /// one every 60 s after that.
    /// </summary>
    private const float airportLoadProgressFirstLogSeconds = 120f;
    private const float airportLoadProgressLogSeconds = 60f;

    /// <summary>
    /// Output of WaitForPlayerAirport, since a coroutine cannot return a value. It is reset at the
    /// start of each wait, so it must be read right after each yield return of that coroutine and
    /// before the next wait starts.
    /// </summary>
    private bool airportLoadWaitFailed;

    public void ImportFlightPlan(Aircraft aircraft)
    {
        // A null path makes the coroutine search the standard sim locations for the PLN file
        // instead of opening a given one.
        ImportFlightPlan(aircraft, null);
    }

    /// <summary>
    /// Writes a banner to the event log and returns at once. The import goes on across frames as a
    /// coroutine owned by this MonoBehaviour, so it stops if this GameObject is destroyed or
    /// disabled.
    /// </summary>
    public void ImportFlightPlan(Aircraft aircraft, string plnFilePath)
    {
        EventLogger.Log("", true);
        EventLogger.Log("**********FLIGHT STARTS BELOW***********", true);
        EventLogger.Log("", true);
        EventLogger.Log("[MsfsImport] Starting MSFS flight plan import...", true);

        if (!string.IsNullOrEmpty(plnFilePath))
        {
            EventLogger.Log("[MsfsImport] Using specified PLN file: " + plnFilePath, true);
        }
        else
        {
            EventLogger.Log("[MsfsImport] Auto-detecting PLN file from standard MSFS locations...", true);
        }

        StartCoroutine(ImportFlightPlanAsync(aircraft, plnFilePath));
    }

    private IEnumerator ImportFlightPlanAsync(Aircraft aircraft, string plnFilePath)
    {
        // This exit comes before any flag or UI value is touched and before OnError could run, so
        // the GameObject is not destroyed on this path.
        if (Singleton<ServerCommunicator>.main.loadRawfileOnly)
        {
            yield break;
        }

        FlightPlan flightPlan = aircraft.FlightPlan;

        // Checked before the busy flags are raised. OnError still clears them, which leaves the UI
        // idle.
        if (!commonData.VersionMaster.BuildVersion.EnableVFR)
        {
            OnError("VFR flights are not enabled in this version of TorriLio.", flightPlan, aircraft);
            yield break;
        }

        isFlightplanDownloaded.SetValue(false);
        isFlightplanDownloading.SetValue(true);
        micDisabledState.SetValue(true);
        // Each SetUIValue call sets the progress percentage and the task line in one step. The
        // percentages only rise through the run, from 0 to 100.
        SetUIValue(0, "Locating MSFS Flight Plan...");

        errorOccurredState.SetValue(false);

        // ==================== STEP 1: Locate PLN File ====================

        string resolvedPlnPath;
        // An explicit path is used only if the file exists. Otherwise FindPlnFilePath searches by
        // sim version from simIs2024, and an empty result means no plan was found.
        if (!string.IsNullOrEmpty(plnFilePath))
        {
            if (!System.IO.File.Exists(plnFilePath))
            {
                OnError("Specified PLN file not found:\n" + plnFilePath, flightPlan, aircraft);
                yield break;
            }
            resolvedPlnPath = plnFilePath;
        }
        else
        {
            resolvedPlnPath = MsfsPlnParser.FindPlnFilePath(commonData.PlayerData.simIs2024);
            if (string.IsNullOrEmpty(resolvedPlnPath))
            {
                OnError("No MSFS flight plan found.\nPlease set up a flight in the MSFS World Map before importing.", flightPlan, aircraft);
                yield break;
            }
        }

        // ==================== STEP 2: Parse PLN File ====================

        SetUIValue(5, "Parsing Flight Plan...");

        // An invalid parse ends the import, and the parser's own error text is appended to the
        // message shown to the player.
        MsfsPlnParser.PlnData plnData = MsfsPlnParser.ParsePlnFile(resolvedPlnPath);
        if (!plnData.isValid)
        {
            OnError("Failed to read MSFS flight plan:\n" + plnData.error, flightPlan, aircraft);
            yield break;
        }

        // ==================== STEP 3: Resolve Aircraft Identity ====================
        // The PLN file has no reliable aircraft type field. Read everything the sim
        // provides and let AircraftIdentityResolver make the best decision.

        SetUIValue(10, "Reading Aircraft Identity...");

        bool useFakeIdentity = false;
        // useFakeIdentity is false, so this check applies and a disconnected sim ends the import
        // before any identity read.
        if (!useFakeIdentity && !Singleton<ServerCommunicator>.main.IsSimConnected)
        {
            OnError("SimConnect is not connected.\nTorriLio needs a live connection to MSFS to read aircraft identity data.", flightPlan, aircraft);
            yield break;
        }

        // The fields start empty, so a failed or absent read leaves "" rather than null for all
        // the resolution steps below.
        string atcType = "";
        string atcModel = "";
        string atcId = "";
        string airframeTitle = "";

        if (!useFakeIdentity)
        {
            // Retry up to 10 frames if first read returns garbage
            // (AddToClientDataDefinition is async; data may not be in the buffer yet)
            Singleton<ServerCommunicator>.main.simConnectBindingWrapper.GetAircraftIdentity();
            // The read before the loop only primes SimConnect and its result is dropped. Each
            // attempt waits one frame and then reads again, up to 10 reads. The loop stops at the
            // first read where type, model or ID is non-empty printable ASCII; the title is not
            // tested. After 10 failed reads the last values are kept and resolution goes on, so
            // the later steps may still fail on them.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                yield return null;
                AircraftIdentityData ids = Singleton<ServerCommunicator>.main.simConnectBindingWrapper.GetAircraftIdentity();
                atcType = ids.atcType?.Trim() ?? "";
                atcModel = ids.atcModel?.Trim() ?? "";
                atcId = ids.atcId?.Trim() ?? "";
                airframeTitle = ids.title?.Trim() ?? "";
                if (HasValidIdentityData(atcType) || HasValidIdentityData(atcModel) || HasValidIdentityData(atcId))
                    break;
                if (attempt == 9)
                    EventLogger.Log($"[MsfsImport] WARNING: SimConnect identity data still invalid after {10} attempts", true);
            }
        }

        EventLogger.Log($"[MsfsImport] Raw SimConnect identity: ATC TYPE='{atcType}', ATC MODEL='{atcModel}', ATC ID='{atcId}', TITLE='{airframeTitle}'", true);

        // ---- Identity resolution (ATC MODEL/TYPE → name mapping → TITLE → disk scan) ----
        string icaoTypeId = "";

        // STEP 3a: ATC MODEL first
        if (!string.IsNullOrEmpty(atcModel))
        {
            // The "TT:" and then "$$:" prefixes are stripped from atcModel itself, so the
            // variant-suffix step, the name mapping and the final error log all see the stripped
            // text. A candidate is kept only if IsKnownIcaoType accepts it.
            if (atcModel.StartsWith("TT:")) atcModel = atcModel.Substring(3).Trim();
            if (atcModel.StartsWith("$$:")) atcModel = atcModel.Substring(3).Trim();
            string extracted = TryExtractIcaoFromSimVar(atcModel);
            if (!string.IsNullOrEmpty(extracted) && IsKnownIcaoType(extracted))
                icaoTypeId = extracted;
            else if (!string.IsNullOrEmpty(extracted))
                EventLogger.Log($"[MsfsImport] ATC MODEL candidate '{extracted}' not found in DB, trying ATC TYPE", true);
        }

        // STEP 3b: ATC TYPE as ICAO
        if (string.IsNullOrEmpty(icaoTypeId) && !string.IsNullOrEmpty(atcType))
        {
            // Reached only when the model gave no known type; atcType is stripped in place the
            // same way before extraction.
            if (atcType.StartsWith("TT:")) atcType = atcType.Substring(3).Trim();
            if (atcType.StartsWith("$$:")) atcType = atcType.Substring(3).Trim();
            string extracted = TryExtractIcaoFromSimVar(atcType);
            if (!string.IsNullOrEmpty(extracted) && IsKnownIcaoType(extracted))
                icaoTypeId = extracted;
            else if (!string.IsNullOrEmpty(extracted))
                EventLogger.Log($"[MsfsImport] ATC TYPE candidate '{extracted}' not found in DB, trying disk scan", true);
        }

        // STEP 3b-prime: Strip variant suffix from multi-variant ICAO codes (e.g. "B437-AS3A" → "B437")
        if (string.IsNullOrEmpty(icaoTypeId))
        {
            // Model first, then type. A code such as "C172-G1000" has its dash at index 4 and
            // gives the base "C172", which must be in the DB. A dash at index 0 or 1, as in
            // "A-32", or no dash at all (-1) skips that source.
            foreach (string source in new[] { atcModel, atcType })
            {
                if (string.IsNullOrEmpty(source)) continue;
                string m = source;
                if (m.StartsWith("$$:")) m = m.Substring(3).Trim();
                if (m.StartsWith("TT:")) m = m.Substring(3).Trim();
                string extracted = TryExtractIcaoFromSimVar(m);
                if (string.IsNullOrEmpty(extracted)) continue;
                int dashIdx = extracted.IndexOf('-');
                if (dashIdx < 2) continue;
                string baseIcao = extracted.Substring(0, dashIdx).Trim();
                if (!string.IsNullOrEmpty(baseIcao) && IsKnownIcaoType(baseIcao))
                {
                    EventLogger.Log($"[MsfsImport] Resolved ICAO '{baseIcao}' by stripping variant suffix from '{extracted}'", true);
                    icaoTypeId = baseIcao;
                    break;
                }
            }
        }

        // STEP 3c: Model name mapping (MAKE/MODEL text)
        if (string.IsNullOrEmpty(icaoTypeId))
        {
            // Here the type is tried before the model. Values are uppercased because
            // TryMapModelNameToIcao matches exactly. Manufacturer-only names such as "CESSNA" are
            // skipped in this pass, so a specific name like "SKYHAWK" gives C172 ahead of any
            // manufacturer default.
            string[] candidates = new[] { atcType, atcModel };
            foreach (string source in candidates)
            {
                if (string.IsNullOrEmpty(source)) continue;
                string modelName = TryExtractIcaoFromSimVar(source)?.ToUpper();
                if (!string.IsNullOrEmpty(modelName) && !IsGenericManufacturerFallback(modelName))
                {
                    string mapped = TryMapModelNameToIcao(modelName);
                    if (!string.IsNullOrEmpty(mapped))
                    {
                        if (!IsKnownIcaoType(mapped))
                            EventLogger.Log($"[MsfsImport] Model name mapping '{modelName}' → '{mapped}' rejected: '{mapped}' not in aircraft DB", true);
                        else
                        {
                            EventLogger.Log($"[MsfsImport] Resolved ICAO '{mapped}' from model name mapping '{modelName}'", true);
                            icaoTypeId = mapped;
                            break;
                        }
                    }
                }
            }

            // STEP 3e: Generic manufacturer fallback
            if (string.IsNullOrEmpty(icaoTypeId))
            {
                // A second pass over the same sources in which manufacturer-only names are
                // allowed. For example, atcType "PIPER" maps to P28A only when no specific model
                // name resolved first. Mapped codes must still be in the DB.
                foreach (string source in candidates)
                {
                    if (string.IsNullOrEmpty(source)) continue;
                    string modelName2 = TryExtractIcaoFromSimVar(source)?.ToUpper();
                    if (!string.IsNullOrEmpty(modelName2))
                    {
                        string mapped = TryMapModelNameToIcao(modelName2);
                        if (!string.IsNullOrEmpty(mapped))
                        {
                            if (!IsKnownIcaoType(mapped))
                                EventLogger.Log($"[MsfsImport] Generic manufacturer mapping '{modelName2}' → '{mapped}' rejected: '{mapped}' not in aircraft DB", true);
                            else
                            {
                                EventLogger.Log($"[MsfsImport] Resolved ICAO '{mapped}' from generic manufacturer fallback '{modelName2}'", true);
                                icaoTypeId = mapped;
                                break;
                            }
                        }
                    }
                }
            }
        }

        // STEP 3d: TITLE words
        if (string.IsNullOrEmpty(icaoTypeId) && !string.IsNullOrEmpty(airframeTitle))
        {
            // The title is split on spaces, underscores and slashes. For "Cessna Skyhawk G1000",
            // pass 0 skips CESSNA, maps SKYHAWK to C172 and stops. Pass 1 tries only manufacturer
            // words and runs only if pass 0 found nothing. The break leaves the word loop, and the
            // for condition then stops further passes.
            string[] words = airframeTitle.Split(new[] { ' ', '_', '/' }, System.StringSplitOptions.RemoveEmptyEntries);
            for (int pass = 0; pass < 2 && string.IsNullOrEmpty(icaoTypeId); pass++)
            {
                foreach (string word in words)
                {
                    string upperWord = word.ToUpper();
                    bool isGenericWord = IsGenericManufacturerFallback(upperWord);
                    if (pass == 0 && isGenericWord) continue;
                    if (pass == 1 && !isGenericWord) continue;
                    string mapped = TryMapModelNameToIcao(upperWord);
                    if (!string.IsNullOrEmpty(mapped))
                    {
                        if (!IsKnownIcaoType(mapped))
                            EventLogger.Log($"[MsfsImport] TITLE word '{word}' → '{mapped}' rejected: '{mapped}' not in aircraft DB", true);
                        else
                        {
                            EventLogger.Log($"[MsfsImport] Resolved ICAO '{mapped}' from TITLE word '{word}'", true);
                            icaoTypeId = mapped;
                            break;
                        }
                    }
                }
            }
        }

        // STEP 3e: aircraft.cfg disk scan using TITLE
        if (string.IsNullOrEmpty(icaoTypeId) && !string.IsNullOrEmpty(airframeTitle))
        {
            EventLogger.Log($"[MsfsImport] SimVar fallback failed, trying disk scan with TITLE='{airframeTitle}'", true);
            // The result of this disk lookup is not run through IsKnownIcaoType. An unknown code
            // is caught later by the airframe name lookup and its error messages.
            icaoTypeId = MsfsAircraftCfgResolver.TryResolveIcaoFromDisk(airframeTitle, commonData.PlayerData.simIs2024);
            if (!string.IsNullOrEmpty(icaoTypeId))
                EventLogger.Log($"[MsfsImport] Resolved ICAO '{icaoTypeId}' from aircraft.cfg on disk", true);
        }

        // Reached only when every fallback above left the type empty. The log records the stripped
        // model and type plus the title for diagnosis.
        if (string.IsNullOrEmpty(icaoTypeId))
        {
            EventLogger.Log($"[MsfsImport] Could not determine ICAO type from ATC MODEL ('{atcModel}'), ATC TYPE ('{atcType}'), or disk scan (TITLE='{airframeTitle}')", true);
            OnError("Aircraft type could not be detected from MSFS.\nUnable to identify this aircraft.\n\nPlease submit a bug report, to fly this aircraft please file a flight plan via Simbrief.", flightPlan, aircraft);
            yield break;
        }

        // ---- Registration: ATC ID (tail number) ----
        if (string.IsNullOrEmpty(atcId))
        {
            // The tail number is needed because it becomes both the plan callsign and the
            // aircraft's callsign below.
            OnError("Aircraft registration could not be detected from MSFS.\nUnable to read a tail number for this aircraft.\n\nPlease submit a bug report, to fly this aircraft please file a flight plan via Simbrief.", flightPlan, aircraft);
            yield break;
        }

        // ---- Full airframe name from AircraftTypes.csv ----
        string airframeName = commonData.AircraftTypes.ReturnNameByIcao(icaoTypeId);
        // The test for an unknown type matches IsKnownIcaoType: the name is missing, or it is just
        // the code echoed back in upper case. In that case exactly one model-suffix match replaces
        // icaoTypeId and its name. Several matches or none end the import with a message that
        // names the cause.
        if (string.IsNullOrEmpty(airframeName) || airframeName == icaoTypeId.ToUpper())
        {
            var suffixMatches = commonData.AircraftTypes.FindIcaoByModelSuffix(icaoTypeId);
            if (suffixMatches.Count == 1)
            {
                string prev = icaoTypeId;
                icaoTypeId = suffixMatches[0];
                airframeName = commonData.AircraftTypes.ReturnNameByIcao(icaoTypeId);
                EventLogger.Log($"[MsfsImport] Resolved model '{prev}' via suffix match → {icaoTypeId} ({airframeName})", true);
            }
            else
            {
                if (suffixMatches.Count > 1)
                {
                    string matchList = string.Join(", ", suffixMatches);
                    EventLogger.Log($"[MsfsImport] ICAO type '{icaoTypeId}' has multiple suffix matches: {matchList}", true);
                    OnError($"Aircraft model '{icaoTypeId}' matches multiple types in the database: {matchList}.\n\n Please submit a bug report, to fly this aircraft please file a flight plan via Simbrief.", flightPlan, aircraft);
                }
                else
                {
                    EventLogger.Log($"[MsfsImport] ICAO type '{icaoTypeId}' not found in aircraft database", true);
                    OnError($"Aircraft type '{icaoTypeId}' is not recognized by TorriLio.\nThis aircraft type is not in our database.\n\nPlease submit a bug report, to fly this aircraft please file a flight plan via Simbrief.", flightPlan, aircraft);
                }
                yield break;
            }
        }

        EventLogger.Log($"[MsfsImport] Aircraft identity: icaoType={icaoTypeId}, id={atcId}, airframe={airframeName}", true);

        // ==================== STEP 4: Build Flight Plan from PLN Data ====================

        SetUIValue(15, "Building Flight Plan...");

        // The plan is reset before any field is written, so each import starts from a fresh plan.
        flightPlan.ResetFlightPlan();

        // Set flight rules - MSFS 2020/2024 always refers to them as VFR flights and never IFR
        flightPlan.planFlightRules = "VFR";
        // Departure
        flightPlan.planDepartureIcao = plnData.departureIcao;
        // Destination
        flightPlan.planDestinationIcao = plnData.destinationIcao;
        // Aircraft type = resolved ICAO type id (not from PLN, which often has no valid type field)
        flightPlan.planAircraftType = icaoTypeId;
        // ATC ID = tail number from MSFS (this is the only reliable source)
        flightPlan.planCallsign = atcId;
        // No airline/flight number for GA
        flightPlan.planAirlineIcao = "";
        flightPlan.planFlightNumber = "";

        // Cruise altitude from PLN
        if (!string.IsNullOrEmpty(plnData.cruiseAltitude) && plnData.cruiseAltitude != "0")
        {
            // The value is parsed with the invariant culture and truncated by the int cast. For
            // example, "4500.0" gives "4500" and "3500.9" gives "3500". An empty, "0" or
            // unparseable value gives the 2000 ft default.
            if (double.TryParse(plnData.cruiseAltitude,
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double altVal))
            {
                flightPlan.planCruiseLevelFeet = ((int)altVal).ToString();
            }
            else
            {
                // PLN has a non-empty but unparseable altitude value — default to 2000ft
                flightPlan.planCruiseLevelFeet = "2000";
                EventLogger.Log($"[MsfsImport] WARNING: Could not parse cruise altitude '{plnData.cruiseAltitude}', defaulting to 2000ft", true);
            }
        }
        else
        {
            flightPlan.planCruiseLevelFeet = "2000";
            EventLogger.Log("[MsfsImport] WARNING: No cruise altitude in PLN, defaulting to 2000ft", true);
        }

        // Departure runway from PLN (may be empty for many VFR flights)
        if (!string.IsNullOrEmpty(plnData.departureRunway))
        {
            flightPlan.planDepartRunway = plnData.departureRunway;
        }
        else
        {
            EventLogger.Log("[MsfsImport] WARNING: No departure runway specified in PLN", true);
        }

        // Destination runway from PLN (may be empty for many VFR flights)
        if (!string.IsNullOrEmpty(plnData.destinationRunway))
        {
            flightPlan.planDestRunway = plnData.destinationRunway;
        }
        else
        {
            EventLogger.Log("[MsfsImport] WARNING: No destination runway specified in PLN", true);
        }

        // SimBrief planned runway values (used later for METAR comparison)
        flightPlan.simbriefPlannedDepartRunway = flightPlan.planDepartRunway;
        flightPlan.simbriefPlannedDestRunway = flightPlan.planDestRunway;

        // Add intermediate waypoints to the route
        if (plnData.waypoints != null && plnData.waypoints.Count > 0)
        {
            // Waypoints are appended in PLN order. The departure and destination are not part of
            // this list; they live in the ICAO fields above.
            foreach (RouteRawWaypoint waypoint in plnData.waypoints)
            {
                flightPlan.planRouteRawWaypoints.Add(waypoint);
            }
        }
        else
        {
            // Direct VFR flights may legitimately have no intermediate waypoints
            // (departure → destination directly). This is not an error.
            EventLogger.Log("[MsfsImport] WARNING: No intermediate waypoints in PLN (direct flight)", true);
        }

        if (plnData.skippedWaypoints > 0)
        {
            EventLogger.Log($"[MsfsImport] WARNING: {plnData.skippedWaypoints} waypoint(s) skipped due to invalid coordinates", true);
        }

        // ==================== STEP 5: Set Aircraft Data ====================

        aircraft.AircraftData.SetIcaoType(icaoTypeId);
        aircraft.AircraftData.SetAirframeName(airframeName);
        aircraft.AircraftData.SetTailNumber(atcId);
        // Set player callsign from registration (tail number). No airline prefix for GA.
        aircraft.AircraftData.SetCallsign(atcId, commonData);
        // No flight number for GA
        aircraft.AircraftData.SetFlightNumber("");
        aircraft.AircraftData.SetIsCargo(false);

        // Set wake turbulence and max altitude based on aircraft type
        aircraft.AircraftData.SetWakeTurbulenceDesignation(commonData.AircraftTypes.ReturnWakebyIcao(icaoTypeId));
        // One DB value, the maximum altitude, feeds both the aircraft's max flight level and the
        // plan's ceiling.
        aircraft.AircraftData.SetMaxFlightLevel(commonData.AircraftTypes.ReturnMaxAltbyIcao(icaoTypeId));
        aircraft.AircraftData.SetMinRunwayLengthTakeoff(commonData.AircraftTypes.ReturnMinRunwayLengthTakeoff(icaoTypeId));
        aircraft.AircraftData.SetMinRunwayLengthLanding(commonData.AircraftTypes.ReturnMinRunwayLengthLanding(icaoTypeId));
        flightPlan.planMaxCeilingFeet = commonData.AircraftTypes.ReturnMaxAltbyIcao(icaoTypeId);

        onSetPlayerCallsignUI.Invoke(aircraft.AircraftData.CallsignText);

        // Set performance profile
        string performanceProfile = commonData.AircraftTypes.ReturnPerformanceProfile(icaoTypeId);
        // The profile is chosen by the type's performance profile id. When no entry has that
        // configId, Find returns the default of the element type.
        aircraft.SetAircraftPerformanceData(commonData.AircraftPerformance.AircraftPerformanceList
            .Find(aProfile => aProfile.configId == performanceProfile));

        // ==================== STEP 6: Load Departure Airport ====================

        string departIcao = flightPlan.planDepartureIcao;
        SetUIValue(20, "Loading Airport " + departIcao + "...");

        // Only a request is raised here, and the airport arrives later. WaitForPlayerAirport
        // blocks until it exists as a player airport, and airportLoadWaitFailed must be tested
        // straight after.
        onLoadAirport.Invoke(departIcao, false, "", false, false);

        // Airports still load asynchronously — wait until the departure airport exists and is
        // marked as the player's airport. MSFS imports are never "flying in progress."
        yield return WaitForPlayerAirport(departIcao);
        if (airportLoadWaitFailed)
        {
            OnError($"Airport {departIcao} could not be loaded.\nPlease try importing your flight plan again.", flightPlan, aircraft);
            yield break;
        }

        // Load destination airport
        string destIcao = flightPlan.planDestinationIcao;
        SetUIValue(30, "Loading Airport " + destIcao + "...");

        // The destination must be loaded before the runway, METAR and InitializeFlightPlan steps
        // that look it up by ICAO.
        onLoadAirport.Invoke(destIcao, false, "", false, true);

        // Same wait for destination — it must exist before FlightPlan.InitializeFlightPlan runs.
        yield return WaitForPlayerAirport(destIcao);
        if (airportLoadWaitFailed)
        {
            OnError($"Airport {destIcao} could not be loaded.\nPlease try importing your flight plan again.", flightPlan, aircraft);
            yield break;
        }

        // Wait for player to be ready at gate
        SetUIValue(35, "Waiting for Player to be Ready at " + departIcao);
        // The loop waits while the sim is connected and not yet active. If the connection drops,
        // the loop ends and the import goes on without waiting.
        while (Singleton<ServerCommunicator>.main.IsSimConnected && !commonData.PlayerData.simIsActive)
        {
            yield return null;
        }

        // ==================== STEP 7: Refine Aircraft State ====================

        var playerPerformanceData = aircraft.AircraftPerformanceData;
        // The debug flag can force GA handling, and an aircraft already marked GA stays GA. The
        // data is read, changed and written back through SetAircraftPerformanceData instead of
        // being changed in place. The parking radius comes from simRadius truncated to an int.
        playerPerformanceData.isGA = commonData.DebugData.ForceAircraftGA || aircraft.AircraftPerformanceData.isGA;
        aircraft.SetAircraftPerformanceData(playerPerformanceData);
        aircraft.AircraftData.setParkingRadius(commonData, (int)aircraft.AircraftPerformanceData.simRadius);

        // ==================== STEP 8: Check Runways ====================

        Airport departureAirport = commonData.AirportData.ReturnAirportByIcao(departIcao);
        departureAirport.isPlayerAirport = true;

        // Check/validate PLN runway against actual available runways
        // Tier 0: if the PLN doesn't specify a runway at all, skip validation entirely
        // and let the METAR-based query determine the runway later.
        bool hasPlannedDepartureRunway = !string.IsNullOrEmpty(flightPlan.planDepartRunway);
        // Validation runs only when the PLN named a runway that matches no identifier exactly.
        // CheckAlternativeRunway calls int.Parse, which throws when the runway's number text does
        // not parse. The catch turns that into an empty runway, so the METAR-chosen runway is
        // used.
        if (hasPlannedDepartureRunway && departureAirport.runways.Count(runway =>
            runway.runwayIdentifier == flightPlan.planDepartRunway) == 0)
        {
            try
            {
                string runwayCheck = CheckAlternativeRunway(departureAirport, flightPlan.planDepartRunway);
                if (string.IsNullOrEmpty(runwayCheck))
                {
                    EventLogger.Log($"[MsfsImport] Planned runway {flightPlan.planDepartRunway} does not exist at {departIcao}, will use METAR-determined runway", false);
                    flightPlan.planDepartRunway = "";
                }
                else
                {
                    EventLogger.Log($"[MsfsImport] Planned runway {flightPlan.planDepartRunway} updated to closest match {runwayCheck}", false);
                    flightPlan.planDepartRunway = runwayCheck;
                }
            }
            catch (Exception ex)
            {
                EventLogger.Log($"[MsfsImport] WARNING: Departure runway validation failed for '{flightPlan.planDepartRunway}': {ex.Message}. Will use METAR-determined runway.", true);
                flightPlan.planDepartRunway = "";
            }
        }

        // The runway stored for the airport is the validated one, which may be empty. The ATIS
        // time is the sim zulu time as hh:mm; for example, 49500 seconds gives "13:45".
        departureAirport.simbriefRunway = flightPlan.planDepartRunway;
        departureAirport.atisInformationTime = TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay).ToString(@"hh\:mm");

        // ==================== STEP 9: Weather for Departure Airport ====================

        SetUIValue(40, "Downloading Weather for " + departIcao + "...");
        // One frame lets the progress text draw. The first loop waits for any global METAR update
        // to finish. The airport's metarUpdating flag is raised before the request, and the second
        // loop holds until the download handler clears it.
        yield return null;

        while (commonData.GlobalMetarUpdating.Value)
        {
            yield return null;
        }

        departureAirport.metarUpdating = true;
        onDownloadMetarForAirport.Invoke(departureAirport);

        while (departureAirport.metarUpdating)
        {
            yield return null;
        }

        // Active runways are set from the fresh METAR, and the import stops if none is active for
        // departure, since no departure runway could be assigned.
        departureAirport.DefineRunwaysFromMetar(commonData, true);

        if (departureAirport.runways.Count(runway => runway.isActiveDeparture) == 0)
        {
            OnError("Your departure airport has no active runways defined.\nThis is likely due to a discrepancy in runway data between scenery and AIRAC.\n\nTorriLio cannot continue.", flightPlan, aircraft);
            yield break;
        }

        // Get departure runway
        string builtDepartRwy = departureAirport.GetDepartureRunwayForAircraft(aircraft, commonData.PlayerData, false);
        if (!string.IsNullOrEmpty(builtDepartRwy))
        {
            flightPlan.planDepartRunway = builtDepartRwy;
            EventLogger.Log($"[MsfsImport] Departure runway updated to active runway {flightPlan.planDepartRunway}", false);
        }

        // If PLN had no departure runway, use the METAR-determined active
        if (string.IsNullOrEmpty(flightPlan.planDepartRunway))
        {
            // The check above guarantees an active departure runway, so this picks the first one
            // in list order unless its identifier is null.
            RunwayDetails firstActive = departureAirport.runways.FirstOrDefault(r => r.isActiveDeparture);
            if (firstActive.runwayIdentifier != null)
            {
                flightPlan.planDepartRunway = firstActive.runwayIdentifier;
                EventLogger.Log($"[MsfsImport] No departure runway specified, using active runway {flightPlan.planDepartRunway}", false);
            }
        }

        // The query returns a pair. Item1 is stored as the approach type and Item2 as the approach
        // conditions, both for the final departure runway, before the ATIS is generated from them.
        var depApproachTypes = departureAirport.QueryApproachTypeFromMetar(flightPlan.planDepartRunway, commonData);
        Airport.ApproachType depApproach1 = depApproachTypes.Item1;
        Airport.ApproachType depApproach2 = depApproachTypes.Item2;
        departureAirport.SetApproachType(depApproach1);
        departureAirport.SetApproachConditions(depApproach2);

        departureAirport.GenerateAtis(commonData);

        // A transition level of zero or less leaves the plan's origin transition altitude as it
        // was after the reset.
        if (departureAirport.transitionLevel > 0)
        {
            flightPlan.planOriginTransitionAltitude = departureAirport.transitionLevel.ToString();
        }

        flightPlan.planOriginAirportAltitude = departureAirport.elevationFeet;
        // The final departure runway is also the one assigned to the aircraft for clearances.
        aircraft.AircraftStateFlags.assignedRunway = flightPlan.planDepartRunway;

        // ==================== STEP 10: Check Runways for Destination Airport ====================

        Airport destinationAirport = commonData.AirportData.ReturnAirportByIcao(destIcao);
        destinationAirport.isPlayerAirport = true;

        // Check/validate PLN runway against actual available runways
        bool hasPlannedDestinationRunway = !string.IsNullOrEmpty(flightPlan.planDestRunway);
        // Same validation as for departure. An exact match, an empty PLN runway or a caught
        // exception leads to the METAR-based choice in step 11.
        if (hasPlannedDestinationRunway && destinationAirport.runways.Count(runway =>
            runway.runwayIdentifier == flightPlan.planDestRunway) == 0)
        {
            try
            {
                string runwayCheck = CheckAlternativeRunway(destinationAirport, flightPlan.planDestRunway);
                if (string.IsNullOrEmpty(runwayCheck))
                {
                    EventLogger.Log($"[MsfsImport] Planned dest runway {flightPlan.planDestRunway} does not exist at {destIcao}, will use METAR-determined runway", false);
                    flightPlan.planDestRunway = "";
                }
                else
                {
                    EventLogger.Log($"[MsfsImport] Planned dest runway {flightPlan.planDestRunway} updated to closest match {runwayCheck}", false);
                    flightPlan.planDestRunway = runwayCheck;
                }
            }
            catch (Exception ex)
            {
                EventLogger.Log($"[MsfsImport] WARNING: Destination runway validation failed for '{flightPlan.planDestRunway}': {ex.Message}. Will use METAR-determined runway.", true);
                flightPlan.planDestRunway = "";
            }
        }

        destinationAirport.simbriefRunway = flightPlan.planDestRunway;
        destinationAirport.atisInformationTime = TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay).ToString(@"hh\:mm");

        // Short flights between airports with approach control stay off center
        float distanceMiles = TransformUtilities.WorldCoordDistanceMilesFloat(
            departureAirport.WorldCoord, destinationAirport.WorldCoord);

        bool bothAirportsHaveApproach = departureAirport.hasApproachFrequency && destinationAirport.hasApproachFrequency;
        // The distance limit is the value of airportLoadProgressLogSeconds, 60 miles. For example,
        // a 45-mile leg between two airports that both have approach frequencies sets
        // doNotTransferToCenter, and the debug flag sets it whatever the distance.
        flightPlan.doNotTransferToCenter = commonData.DebugData.ForceDoNotTransferToCenter || (distanceMiles <= airportLoadProgressLogSeconds && bothAirportsHaveApproach);

        // A departure with neither a ground nor a tower frequency requires the flight to hold for
        // release.
        flightPlan.holdForRelease = !departureAirport.hasGroundFrequency && !departureAirport.hasTowerFrequency;

        // ==================== STEP 11: Weather for Destination Airport ====================

        SetUIValue(50, "Downloading Weather for " + destIcao + "...");
        yield return null;

        // The flag is raised before the request, as for departure, and the loop waits until the
        // download handler clears it.
        destinationAirport.metarUpdating = true;
        onDownloadMetarForAirport.Invoke(destinationAirport);

        while (destinationAirport.metarUpdating)
        {
            yield return null;
        }

        destinationAirport.DefineRunwaysFromMetar(commonData, true);

        // The same check as for departure, but for arrival-active runways. The first active
        // arrival runway fills an empty destination runway below.
        if (destinationAirport.runways.Count(runway => runway.isActiveArrival) == 0)
        {
            OnError("Your arrival airport has no active runways defined.\nThis is likely due to a discrepancy in runway data between scenery and AIRAC.\n\nTorriLio cannot continue.", flightPlan, aircraft);
            yield break;
        }

        // Get arrival runway
        string builtArrivalRwy = destinationAirport.GetArrivalRunwayForAircraft(aircraft, false);
        if (!string.IsNullOrEmpty(builtArrivalRwy))
        {
            flightPlan.planDestRunway = builtArrivalRwy;
            EventLogger.Log($"[MsfsImport] Arrival runway updated to active runway {flightPlan.planDestRunway}", false);
        }

        // If PLN had no destination runway, use the METAR-determined active
        if (string.IsNullOrEmpty(flightPlan.planDestRunway))
        {
            RunwayDetails firstActive = destinationAirport.runways.FirstOrDefault(r => r.isActiveArrival);
            if (firstActive.runwayIdentifier != null)
            {
                flightPlan.planDestRunway = firstActive.runwayIdentifier;
                EventLogger.Log($"[MsfsImport] No arrival runway specified, using active runway {flightPlan.planDestRunway}", false);
            }
        }

        var arrApproachTypes = destinationAirport.QueryApproachTypeFromMetar(flightPlan.planDestRunway, commonData);
        Airport.ApproachType arrApproach1 = arrApproachTypes.Item1;
        Airport.ApproachType arrApproach2 = arrApproachTypes.Item2;
        destinationAirport.SetApproachType(arrApproach1);
        destinationAirport.SetApproachConditions(arrApproach2);

        destinationAirport.GenerateAtis(commonData);

        if (destinationAirport.transitionLevel > 0)
        {
            flightPlan.planDestinationTransitionAltitude = destinationAirport.transitionLevel.ToString();
        }

        flightPlan.planDestinationAirportAltitude = destinationAirport.elevationFeet;

        List<string> playerAirportsToRemove = new List<string> { departIcao, destIcao };
        // Both ICAOs go to the call together, in departure-then-destination order, after both
        // airports have their runways, approach data and ATIS set.
        commonData.AirportData.RemovePlayerAirports(playerAirportsToRemove);

        commonData.PlayerData.SetCurrentLeg(departIcao, destIcao);

        // ==================== STEP 12: Set VFR Flight ====================

        SetUIValue(70, "Setting VFR Flight Rules...");
        yield return null;
        // These flags are set before the route and procedure steps below, which take the aircraft
        // as input.
        aircraft.AircraftStateFlags.isVfr = true;

        aircraft.AircraftStateFlags.hasFlightPlan = true;
        aircraft.AircraftData.SetRegion(departureAirport.region, commonData);

        // A VFR plan has no SID or STAR: its path is the PLN's waypoints only.
        FlightPlanParser.ExtractRouteDataAI(aircraft, commonData);
        ProcedureDataExtractor.GenerateSidBasedOnFlightPlan(flightPlan, commonData, aircraft.AircraftPerformanceData, false);
        ProcedureDataExtractor.GenerateStarBasedOnFlightPlan(flightPlan, commonData, false);

        flightPlan.InitializeFlightPlan(departIcao, destIcao, departureAirport.region, destinationAirport.region, departureAirport);

        // ==================== STEP 13: Post-Processing ====================

        SetUIValue(80, "Reticulating Splines...");
        // This is a pause in scaled game time with the progress text showing, before the domestic
        // status is worked out.
        yield return new WaitForSeconds(0.35f);

        flightPlan.SetFlightPlanDomesticStatus();

        // Tune departure frequency
        if (float.TryParse(commonData.PlayerData.comm1Value, out _))
        {
            // The frequency is tuned only when comm1Value parses as a float; an empty or
            // non-numeric value is logged instead.
            onTryTuneFrequency.Invoke(commonData.PlayerData.comm1Value);
        }
        else
        {
            EventLogger.Log($"[MsfsImport] WARNING: Could not parse departure frequency '{commonData.PlayerData.comm1Value}'", true);
        }

        // Load parking data
        SetUIValue(85, "Loading Parking Data...");

        // In the editor with no sim, the player is placed at the first airport, and after one
        // second a grounded player is given parking data and a gate by position. With a sim, the
        // gate nearest the player is marked occupied after one second. The destination's parking
        // is loaded in both cases.
        if (!Singleton<ServerCommunicator>.main.IsSimConnected && Application.isEditor)
        {
            commonData.PlayerData.SetPlayerToFirstAirport();
            yield return new WaitForSeconds(1f);
            Airport closestAirport = commonData.PlayerData.playerAircraft.ReturnClosestAirport();

            if (commonData.PlayerData.playerAircraft.AircraftData.IsOnGround)
            {
                yield return closestAirport.airportInstance.GateController.AwaitLoadParkingDataPlayer(commonData.PlayerData, false);
                closestAirport.airportInstance.GateController.AssignGateByPositionPlayer(aircraft, commonData, true, true);
                commonData.PlayerData.ComplyAlititudeInstruction();
            }
        }
        else
        {
            yield return new WaitForSeconds(1f);
            commonData.PlayerData.playerAircraft.ReturnClosestAirport().airportInstance.GateController.MarkPlayerClosetGateOccupied(commonData);
        }

        destinationAirport.airportInstance.GateController.LoadParkingDataPlayer(commonData.PlayerData, true);

        // Initialize traffic
        if (commonData.TrafficReadyForSpawning.Value)
        {
            SetUIValue(90, "Initializing Traffic...");
            onInitializeTrafficDataFeeder.Invoke();

            if (!commonData.TrafficLoadingComplete.Value)
            {
                yield return new WaitForSeconds(1f);

                while (!commonData.TrafficLoadingComplete.Value)
                {
                    yield return null;
                }
            }
        }

        // Print flight data summary
        PrintFlightData(flightPlan, departureAirport, destinationAirport, aircraft.AircraftData.TailNumber);

        // The busy flags come down and the downloaded flag goes up together. The three-second wait
        // keeps "Completed!" visible before the GameObject, and this coroutine with it, is
        // destroyed.
        SetUIValue(100, "Completed!");
        micDisabledState.SetValue(false);
        isFlightplanDownloading.SetValue(false);
        isFlightplanDownloaded.SetValue(true);

        yield return new WaitForSeconds(3f);
        Destroy(gameObject);
    }

    /// <summary>
    /// Reports the error, resets the plan, clears hasFlightPlan and all busy and state flags, then
    /// destroys this GameObject. Destroy takes effect at the end of the frame, so every caller
    /// follows OnError with yield break to keep later steps from running in that same frame.
    /// </summary>
    private void OnError(string message, FlightPlan flightPlan, Aircraft aircraft, bool fatal = true)
    {
        onDisplayError.Invoke(message, fatal, false);
        flightPlan.ResetFlightPlan();
        aircraft.AircraftStateFlags.hasFlightPlan = false;
        errorOccurredState.SetValue(false);
        micDisabledState.SetValue(false);
        isFlightplanDownloading.SetValue(false);
        isFlightplanDownloaded.SetValue(false);

        Destroy(gameObject);
    }

    /// <summary>
    /// Waits until the airport is loaded and flagged as the player's airport, with elapsed-time
    /// progress lines in the event log. Fails (airportLoadWaitFailed) once the loader holds no load
    /// of it on two checks in a row: a request queued behind another load of the icao takes the
    /// load mark within a frame of that load releasing it.
    /// </summary>
    private IEnumerator WaitForPlayerAirport(string icao)
    {
        // The fail flag is cleared first so that a result from an earlier wait cannot leak into
        // this one.
        airportLoadWaitFailed = false;

        // Real time since startup ignores timeScale, so the progress lines keep their 120 s and 60
        // s spacing even when the game is paused or slowed.
        float startTime = Time.realtimeSinceStartup;
        float nextProgressLog = startTime + airportLoadProgressFirstLogSeconds;
        int checksWithoutLoad = 0;

        while (true)
        {
            // Each frame first checks whether the airport has arrived as a player airport. Success
            // is checked before the failure counter, so an airport that arrives in the same frame
            // the loader lets go still counts as loaded.
            Airport airport = commonData.AirportData.ReturnAirportByIcao(icao);
            if (airport != null && airport.isPlayerAirport)
            {
                yield break;
            }

            // The counter drops to 0 whenever the loader reports a load in flight for this ICAO,
            // and a missing loader counts as no load. The wait fails on the second check in a row
            // without a load: the first miss gives 1, the next frame gives 2, which is greater
            // than 1.
            checksWithoutLoad = AirportLoader.Main?.IsLoadInFlight(icao) == true ? 0 : checksWithoutLoad + 1;
            if (checksWithoutLoad > 1)
            {
                airportLoadWaitFailed = true;
                yield break;
            }

            if (Time.realtimeSinceStartup >= nextProgressLog)
            {
                // The next log time is measured from now, so the lines come at about 120 s, 180 s,
                // 240 s and so on after the wait began.
                nextProgressLog = Time.realtimeSinceStartup + airportLoadProgressLogSeconds;
                EventLogger.Log($"[MsfsImport] Still loading airport {icao} | {(int)(Time.realtimeSinceStartup - startTime)}s elapsed | large fields can take several minutes", true);
            }

            yield return null;
        }
    }

    /// <summary>
    /// Prints comprehensive flight data summary
    /// </summary>
    private void PrintFlightData(FlightPlan plan, Airport departAirport, Airport destinationAirport, string tailNumber)
    {
        EventLogger.Log("", true);
        EventLogger.Log("--------------------FLIGHT INFORMATION--------------------", true);
        EventLogger.Log("Version: " + commonData.VersionMaster.BuildVersion.Version, true);
        EventLogger.Log("MSFS: " + (commonData.PlayerData.simIs2024 ? "2024" : "2020"), true);
        EventLogger.Log("Import Source: MSFS Flight Plan", true);
        EventLogger.Log("Flight Rules: " + plan.planFlightRules, true);
        EventLogger.Log("Player Callsign: " + plan.planCallsign, true);
        EventLogger.Log("Player Tail: " + tailNumber, true);
        EventLogger.Log("<->", false);
        EventLogger.Log("Departure Airport: " + plan.planDepartureIcao, true);
        EventLogger.Log("Departure Runway: " + plan.planDepartRunway, true);
        EventLogger.Log("SimBrief Planned Departure Runway: " + plan.simbriefPlannedDepartRunway, true);
        EventLogger.Log("Departure METAR: " + departAirport.metar, true);
        EventLogger.Log("<->", false);
        EventLogger.Log("Destination Airport: " + plan.planDestinationIcao, true);
        EventLogger.Log("Arrival Runway: " + plan.planDestRunway, true);
        EventLogger.Log("SimBrief Planned Arrival Runway: " + plan.simbriefPlannedDestRunway, true);
        EventLogger.Log("Arrival METAR: " + destinationAirport.metar, true);
        EventLogger.Log("<->", false);
        EventLogger.Log("Aircraft Type: " + plan.planAircraftType, true);
        EventLogger.Log("Cruise Altitude: " + plan.planCruiseLevelFeet, true);
        EventLogger.Log($"Waypoints: {plan.planRouteRawWaypoints.Count}", true);
        // The day number is cast to the SimDaysWeek enum so the log shows its name, followed by
        // the zulu time of day as hh:mm.
        EventLogger.Log($"Zulu Sim Time: {(PlayerData.SimDaysWeek)commonData.PlayerData.simDayOfWeekNum} {TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay):hh\\:mm}", true);
        EventLogger.Log("------------------FLIGHT INFORMATION END------------------", true);
        EventLogger.Log("", true);

        // The copilot voice is prepared only once a player aircraft exists, so a missing one just
        // skips this step.
        if (commonData.PlayerData.playerAircraft != null)
        {
            commonData.PlayerData.playerAircraft.PrepareDynamicCopilotVoice();
        }
    }

    /// <summary>
    /// An empty task updates only the percentage and leaves the previous task text on screen.
    /// </summary>
    private void SetUIValue(int progress, string task = "")
    {
        simbriefDownloadProgress.SetValue(progress);
        if (!string.IsNullOrEmpty(task))
            simbriefDownloadTaskTitle.SetValue(task);
    }

    /// <summary>
    /// Checks if a planned runway exists at the airport, and finds a closest alternative if not
    /// </summary>
    private string CheckAlternativeRunway(Airport airport, string flightPlanRunway)
    {
        // The number text must parse as an int, or int.Parse throws a FormatException. Both
        // callers catch it and clear the runway.
        string runwayNumberStr = StringUtilities.ConcatenateNumbers(flightPlanRunway);
        int runwayNumberValue = int.Parse(runwayNumberStr);

        // Check if the base runway number exists
        if (airport.runways.Count(runway => runway.runwayIdentifier.Contains(runwayNumberStr)) > 0)
        {
            return runwayNumberStr;
        }

        // Try 1 number above and below
        int upperNumber = runwayNumberValue == 36 ? 1 : runwayNumberValue + 1;
        int lowerNumber = runwayNumberValue == 1 ? 36 : runwayNumberValue - 1;

        string upperNumberStr = upperNumber.ToString("D2");
        string lowerNumberStr = lowerNumber.ToString("D2");

        // Replace swaps the number text inside the planned name. For example, "27L" yields "28L"
        // and "26L". The upper neighbour is tried before the lower one, and null means neither
        // exists.
        string flightPlanRunwayUpper = flightPlanRunway.Replace(runwayNumberStr, upperNumberStr);
        string flightPlanRunwayLower = flightPlanRunway.Replace(runwayNumberStr, lowerNumberStr);

        if (airport.runways.Count(runway => runway.runwayIdentifier == flightPlanRunwayUpper) > 0)
        {
            return flightPlanRunwayUpper;
        }
        else if (airport.runways.Count(runway => runway.runwayIdentifier == flightPlanRunwayLower) > 0)
        {
            return flightPlanRunwayLower;
        }

        return null;
    }

    /// <summary>
    /// Attempts to extract a clean ICAO aircraft designator from a SimVar value.
    /// </summary>
    private static string TryExtractIcaoFromSimVar(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";

        // A value without "ATCCOM" that does not start with "AIRCRAFT." is returned unchanged as a
        // plain designator. Key-style values try two layouts, and "" comes back when neither fits,
        // so callers skip that source.
        if (!value.Contains("ATCCOM") && !value.StartsWith("AIRCRAFT."))
            return value;

        // First layout: the text after the first space, up to the next dot. For example, "ATCCOM.X
        // C172.0.text" gives "C172".
        int spaceIdx = value.IndexOf(' ');
        if (spaceIdx >= 0 && spaceIdx < value.Length - 1)
        {
            string after = value.Substring(spaceIdx + 1);
            int dotIdx = after.IndexOf('.');
            if (dotIdx > 0)
            {
                string icao = after.Substring(0, dotIdx).Trim();
                if (!string.IsNullOrEmpty(icao))
                {
                    EventLogger.Log($"[MsfsImport] Extracted '{icao}' from localization key '{value}'", true);
                    return icao;
                }
            }
        }

        // Second layout: the segment between the first and second dots, cut after its last
        // underscore. For example, "ATCCOM.AC_MODEL_C172.0.text" gives the segment "AC_MODEL_C172"
        // and then "C172".
        int firstDot = value.IndexOf('.');
        if (firstDot >= 0 && firstDot < value.Length - 1)
        {
            string after = value.Substring(firstDot + 1);
            int secondDot = after.IndexOf('.');
            if (secondDot > 0)
            {
                string segment = after.Substring(0, secondDot);
                int lastUnderscore = segment.LastIndexOf('_');
                if (lastUnderscore >= 0 && lastUnderscore < segment.Length - 1)
                {
                    string icao = segment.Substring(lastUnderscore + 1).Trim();
                    if (!string.IsNullOrEmpty(icao))
                    {
                        EventLogger.Log($"[MsfsImport] Extracted '{icao}' from underscore-separated key '{value}'", true);
                        return icao;
                    }
                }
            }
        }

        return "";
    }

    /// <summary>
    /// Checks whether an ICAO type designator exists in the aircraft types database.
    /// </summary>
    private bool IsKnownIcaoType(string icao)
    {
        // This uses the same test as the airframe name lookup in the import. A name that only
        // echoes the code in upper case counts as unknown, and the code is accepted only through
        // exactly one model-suffix match. A null or empty code is rejected at once.
        if (string.IsNullOrEmpty(icao)) return false;
        string airframeName = commonData.AircraftTypes.ReturnNameByIcao(icao);
        if (!string.IsNullOrEmpty(airframeName) && airframeName != icao.ToUpper())
            return true;
        var suffixMatches = commonData.AircraftTypes.FindIcaoByModelSuffix(icao);
        return suffixMatches.Count == 1;
    }

    private static bool IsGenericManufacturerFallback(string modelName)
    {
        // These seven names name only a manufacturer. Each also maps to a single default type in
        // TryMapModelNameToIcao, so the callers try them only after every specific model name has
        // failed.
        switch (modelName)
        {
            case "CESSNA":  case "PIPER": case "BEECHCRAFT": case "MOONEY":
            case "CIRRUS":  case "LANCAIR": case "LANCE-AIR":
                return true;
            default:
                return false;
        }
    }

    private static string TryMapModelNameToIcao(string modelName)
    {
        if (string.IsNullOrEmpty(modelName)) return "";
        // The match is exact and case-sensitive, so callers uppercase first. Several names share a
        // code; for example, WARRIOR, ARCHER and CHEROKEE all give P28A. Any other name gives "",
        // and callers still check each result with IsKnownIcaoType.
        switch (modelName)
        {
            case "WARRIOR":     return "P28A";
            case "ARCHER":      return "P28A";
            case "CHEROKEE":    return "P28A";
            case "DAKOTA":      return "P28B";
            case "ARROW":       return "P28R";
            case "TURBOARROW":  return "P28T";
            case "PA28":        return "P28A";
            case "PA28-236":    return "P28B";
            case "PA28-161":    return "P28A";
            case "PA28-181":    return "P28A";
            case "PA28R":       return "P28R";
            case "PA28R-201":   return "P28R";
            case "PA28RT":      return "P28T";
            case "COMANCHE":    return "PA24";
            case "LANCE":       return "P32R";
            case "SARATOGA":    return "P32R";
            case "SENECA":      return "PA34";
            case "SEMINOLE":    return "PA44";
            case "TOMAHAWK":    return "PA38";
            case "CADET":       return "P28A";
            case "PIPER":       return "P28A";
            case "CUB":         return "J3";
            case "SUPERCUB":    return "PA18";
            case "SKYHAWK":     return "C172";
            case "SKYLANE":     return "C182";
            case "C182Q":       return "C182";
            case "C182RG":      return "C82R";
            case "C182 RG":    return "C82R";
            case "C182RGII":    return "C82R";
            case "C182 RG II": return "C82R";
            case "414AW":       return "C414";
            case "C414AW":      return "C414";
            case "STATIONAIR":  return "C206";
            case "CENTURION":   return "C210";
            case "CARAVAN":     return "C208";
            case "CITATION":    return "C525";
            case "CESSNA":      return "C172";
            case "BONANZA":     return "BE36";
            case "BARON":       return "BE58";
            case "KINGAIR":     return "BE20";
            case "DUCHESS":     return "BE76";
            case "MUSKETEER":   return "BE23";
            case "SUNDOWNER":   return "BE23";
            case "MENTOR":      return "T34P";
            case "T34A":        return "T34P";
            case "T34B":        return "T34P";
            case "T-34A":       return "T34P";
            case "T-34B":       return "T34P";
            case "B200":        return "BE20";
            case "BEECHCRAFT":  return "BE36";
            case "MOONEY":      return "M20P";
            case "OVATION":     return "EXPR";
            case "ACCLAIM":     return "ESCP";
            case "CIRRUS":      return "SR22";
            case "DIAMOND":     return "DA40";
            case "DIAMONDSTAR": return "DA40";
            case "TWINSTAR":    return "DA42";
            case "LANCAIR":     return "LNC2";
            case "LANCE-AIR":   return "LNC2";
            case "EVOLUTION":   return "EVOT";
            case "SAVANNAH":    return "SVNH";
            case "35A":         return "LJ35";
            case "LEARJET":     return "LJ35";
            case "ROBIN":       return "DR40";
            case "VISIONJET":   return "SF50";
            case "KODIAK":      return "KODI";
            case "A-32":        return "AP32";
            case "VIXXEN":      return "AP32";
            case "S6S":         return "COY2";
            case "S-6S":        return "COY2";
            case "S6":          return "COY2";
            case "S-6":         return "COY2";
            case "COYOTE":      return "COY2";
            case "RANS":        return "COY2";
            case "JOBY":        return "JAS4";
            case "JAS-4":       return "JAS4";
            case "GA-8":        return "GA8";
            case "GA8":         return "GA8";
            case "AIRVAN":      return "GA8";
            case "DHC-4":       return "DHC4";
            case "CARIBOU":     return "DHC4";
            case "P-51":        return "P51";
            case "MUSTANG":     return "P51";
            case "F-16":        return "F16";
            case "F-18":        return "F18S";
            case "T-6":         return "T6";
            case "TEXAN":       return "T6";
            case "C-130":       return "C130";
            case "HERCULES":    return "C130";
            case "C-17":        return "C17";
            default:            return "";
        }
    }

    private static bool HasValidIdentityData(string value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        // Only printable ASCII, 0x20 to 0x7E, passes. A string holding a control character such as
        // NUL, or a letter like 'é' (0xE9), fails, and so does an empty string.
        for (int i = 0; i < value.Length; i++)
        {
            if (value[i] < 0x20 || value[i] > 0x7E)
                return false;
        }
        return true;
    }
}
