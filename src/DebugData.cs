using AICommunicationSystem.IFR;
using Debugging;
using Debugging.Performance;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using ATC;
using CPDLC_Relay = CPDLCSystem.CPDLC_Relay;
using CPDLC_Server = CPDLCSystem.CPDLC_Server;
using CPDLCMessage = CPDLCSystem.CPDLCMessage;
using SpeechGenerator = SpeechEngine.SpeechGenerator;
using SttTelemetry = SpeechEngine.SttTelemetry;
using SttSample = SpeechEngine.SttSample;

[CreateAssetMenu(menuName = "TorriLio/Debugging/Debug Data Asset")]
public class DebugData : ScriptableObject
{
    private const string TAB_GENERAL = "Tabs/General";
    private const string TAB_AIRPORTS = "Tabs/Airports & METAR";
    private const string TAB_PARSER = "Tabs/Parser Tester";
    private const string TAB_FLIGHT = "Tabs/Flight Plan";
    private const string TAB_PRONUNCIATION = "Tabs/Pronunciation";
    private const string TAB_GSX = "Tabs/GSX";
    private const string TAB_CPDLC = "Tabs/CPDLC";
    private const string TAB_VFR = "Tabs/VFR";
    private const string TAB_PERF = "Tabs/Performance";
    private const string TAB_STATEDUMP = "Tabs/Claude State Dump";
    private const string TAB_AIRSPACEVIZ = "Tabs/Airspace Viz";
    private const string TAB_ANIMATOR = "Tabs/Animator Test";
    private const string TAB_STT = "Tabs/STT Testing";

    [SerializeField] private CommonData commonData;
    [SerializeField] private bool autoSetSquawk = true;
    [SerializeField] private bool forceAircraftGA = false;
    [SerializeField] private bool forceDoNotTransferToCenter = false;
    [SerializeField] private Airport.ApproachType forceApproachType = Airport.ApproachType.Undefined;
    [SerializeField] private bool skipOffFrequencyMessageDelays = false;
    [SerializeField] private bool deletePilotStorySavesOnStart = false;
    [SerializeField] private bool forceMSFS2024 = false;
    [SerializeField] private bool showAirportTaxiMapInEditor = false;
    [SerializeField] private bool drawTrafficIntersections = false;
    [Tooltip("Scene-view terrain mesh + terrain-clearance ribbons (editor, play mode). Spawns on play if ticked; select the TerrainDebugVisualizer object to tweak options")]
    [SerializeField] private bool showTerrainVisualizer = false;
    [Tooltip("Scene-view airspace volume outlines near the player, color-coded by class " +
             "(B red, C magenta, D blue, E grey, hazards orange). Spawns on play if ticked")]
    [SerializeField] private bool showAirspaceVisualizer = false;
    [SerializeField][Range(6, 14)] private int pathFontSize = 6;

    // Airspace visualizer options (rebuilt on change while playing)
    [Tooltip("Volumes whose footprint comes within this range of the player are drawn")]
    [SerializeField] private float airspaceVizRadiusNm = 50f;
    [Tooltip("Only volumes whose altitude band intersects [Min, Max] ft MSL are drawn")]
    [SerializeField] private int airspaceVizMinAltFt = 0;
    [SerializeField] private int airspaceVizMaxAltFt = 60000;
    [SerializeField] private bool airspaceVizShowBravo = true;
    [SerializeField] private bool airspaceVizShowCharlie = true;
    [SerializeField] private bool airspaceVizShowDelta = true;
    [SerializeField] private bool airspaceVizShowEcho = false;
    [Tooltip("Special Use Airspace hazard volumes")]
    [SerializeField] private bool airspaceVizShowHazards = false;
    [SerializeField] private bool airspaceVizShowOther = false;
    [SerializeField] private bool airspaceVizShowLabels = true;

    [Tooltip("Overlay the en-route sector layer: each controller's airspace outline " +
             "labelled with callsign, frequency and CPDLC logon code. Requires the " +
             "sector feature flag (EnableEnrouteSectors)")]
    [SerializeField] private bool airspaceVizShowSectors = false;
    [Tooltip("Only sectors whose altitude band intersects the [Min, Max] filter above are drawn")]
    [SerializeField] private bool airspaceVizSectorsUseAltFilter = true;

    // Bumped whenever a visualizer option changes; the visualizer watches it.
    [NonSerialized] public int AirspaceVizVersion = 0;
    [SerializeField] private int simulationSpeed = 1;
    [Tooltip("Append each AI aircraft's controlling en-route sector + frequency to its debug tag (refreshed ~1Hz per aircraft)")]
    [SerializeField] private bool showTrafficAirspaceData = false;

    [SerializeField] private VoiceQualityValue trafficVoiceQuality = null;
    // saved so acceleration can be exited cleanly
    [NonSerialized] private SpeechGenerator.SpeechVoiceQuality savedControllerQuality;
    [NonSerialized] private bool savedAutoRespond = false;
    [NonSerialized] private bool isAccelerated = false;
    [NonSerialized] private SpeechGenerator.SpeechVoiceQuality savedTrafficQuality;
    [NonSerialized] private bool savedSkipOffFrequencyDelays = false;

    [SerializeField] private VoiceQualityValue controllerVoiceQuality = null;
    [SerializeField] private bool drawAircraftData = true;
    [SerializeField] private bool verboseAircraftData = true;
    [SerializeField] private Debugging.DebugAircraftData debugAircraftData = null;
    //Debug loading 
    [SerializeField] private bool debugIncludeFSLTL = true;
    [SerializeField] private bool debugIncludeAIG = true;
    [SerializeField] private bool debugIncludeJustFlight = true;
    [SerializeField] private bool debugIncludeBravoATG = true;
    [SerializeField] private List<string> debugLoadAirports = new List<string>();

    //Metar Testing
    [SerializeField] private string windSpeed;
    [SerializeField] private AirportEvent onDownloadMetarForAirport;
    [SerializeField] private string windDirection;
    [SerializeField] private string overideMetar;
    [SerializeField] private bool overideWithIn24Hours = false;
    [SerializeField] private string overideUTCTime;
    [SerializeField] private string overideICAO;
    [SerializeField] private string calculatedOps;

    // ATIS Tester fields
    [SerializeField] private string atisTesterMetar;
    [SerializeField] private string atisTesterText;
    [SerializeField] private string atisTesterSpoken;

    [SerializeField] private string approachInput;
    [SerializeField] private List<string> waypointsRaw;
    [SerializeField] private string waypointName;
    [SerializeField] private string spokenRequestDirect;
    [SerializeField] private string spokenAltitudeRequest;
    [SerializeField] private string spokenAltitudeRequestCallsign;
    [SerializeField] private string testTranscriptionErrorConverter;
    [SerializeField] private SpeechConversionTable transcriptionErrorConverter;
    [SerializeField] private string spokenGateRequest;
    [SerializeField] private string spokenRunwayRequest;
    [SerializeField] private string transcriptionString;
    [SerializeField] private string wordsToNumbers;
    [SerializeField] private string procedureName;
    [SerializeField] private double terrainTestLatitude = 0;
    [SerializeField] private double terrainTestLongitude = 0;
    [SerializeField] private int terrainTestRadius = 0;
    [SerializeField] private int terrainTestOutput = 0;
    [SerializeField] private string testWordConvertInput;
    [SerializeField] private string testToWord;
    [SerializeField] private string deletePrefKey;
    [SerializeField] private string splitTaxiPath;
    [SerializeField] private List<string> taxiPathTester = new List<string>();
    [SerializeField] private GateDetails destinationGate = new GateDetails();
    [SerializeField] private string llmString;

    // Full speech normalization test
    [SerializeField] private string fullSpeechNormalizeInput;
    [SerializeField] private bool fullSpeechNormalizePrependCallsign = false;
    [Tooltip("Airline ICAO (e.g. BAW). If set, resolved to the callsign word via AirlineCodes (respects the VA-airlines preference). Leave empty to use the Callsign field directly.")]
    [SerializeField] private string fullSpeechNormalizeCallsignIcao;
    [Tooltip("Used when ICAO is empty: the callsign word (e.g. 'Speedbird') or a registration (e.g. 'N42PC'). This is the AircraftData.Callsign equivalent / pronunciation-dictionary key.")]
    [SerializeField] private string fullSpeechNormalizeCallsign;
    [Tooltip("Flight number (e.g. 123). Leave empty for the registration/GA path (callsign is phoneticised instead of being spoken with a flight number).")]
    [SerializeField] private string fullSpeechNormalizeFlightNumber;
    [Tooltip("Phraseology region - affects flight-number grouping in ParseFlightNumberToSpoken.")]
    [SerializeField] private Phraseology fullSpeechNormalizeRegion = Phraseology.FAA;
    [Tooltip("Mirrors speechRequest.speaksTree: when true '3' is spoken as 'tree' (aviation), otherwise 'three'.")]
    [SerializeField] private bool fullSpeechNormalizeSpeaksTree = true;
    [Tooltip("Mirrors the Local/Piper engine path: sets ExcludeLocalPause on RemovePunctuationAnomalies. " +
             "Leave true to match say.py.")]
    [SerializeField] private bool fullSpeechNormalizeForLocalEngine = true;

    // Procedure Tester
    [SerializeField] private string procedureConvertInput;
    [SerializeField] private string procedureConvertICAO;
    [SerializeField] public bool displayPlayerLogPath;
    [SerializeField] private string nounConvertInput;
    [SerializeField] private string waypointConvertInput;

    // GSX settings
    [SerializeField] private string gateName;
    [SerializeField] private string gateNumber;
    [SerializeField] private string gateSuffix;
    [SerializeField] private bool mcChoice = false;
    [SerializeField] private bool rcChoice = false;
    public List<Waypoint> playerLogWaypoints = new List<Waypoint>();
    public List<LogReplayPoint> logReplayPoints = new List<LogReplayPoint>();



    // ── CPDLC Testing Settings ────────────────────────────────────

    [SerializeField] private string cpdlcStationCode = "";
    [SerializeField] private string cpdlcAltitudeFl = "";
    [SerializeField] private string cpdlcDirectToFix = "";
    [SerializeField] private CPDLCMessage.MESSAGE_TYPE cpdlcCustomType;
    [SerializeField] private string cpdlcCustomFrom = "";
    [SerializeField] private string cpdlcCustomTo = "";
    [SerializeField] private string cpdlcCustomContent = "";

    [SerializeField] private bool showVrpWaypoints = false;

    // ── Performance Testing (Injection Telemetry + CSV Capture) ───
    //
    // Groups driving the Performance Testing block in the Inspector:
    //   1. IAP gate -- the runtime switch the telemetry counters honour.
    //   2. Injection telemetry -- the InjectionTelemetry instrumentation in
    //      plain-language fields with a snapshot button.
    //   3. CSV capture -- timed time-series recording.

    [Range(10, 600)][SerializeField] private int perfCsvDurationSeconds = 60;

    // Frame budget injection tuning
    [Range(16f, 200f)][SerializeField] private float perfFrameBudgetThresholdMs = 50f;
    [Range(1, 10)][SerializeField] private int perfFrameBudgetMaxSkips = 3;

    public bool LoadSimbriefOnStart { get { return loadSimbriefOnStart; } }
    [SerializeField] bool loadSimbriefOnStart = true;

    public bool AutoSetSquawk
    {
        get
        {
            return Application.isEditor && autoSetSquawk;
        }
    }
    public bool ForceAircraftGA
    {
        get
        {
            return Application.isEditor && forceAircraftGA;
        }
    }

    public bool DeletePilotStorySavesOnStart
    {
        get
        {
            return Application.isEditor && deletePilotStorySavesOnStart;
        }
    }

    public bool ForceDoNotTransferToCenter
    {
        get
        {
            return Application.isEditor && forceDoNotTransferToCenter;
        }
    }


    public Airport.ApproachType ForceApproachType
    {
        get
        {
            if (Application.isEditor)
                return forceApproachType;
            else
                return Airport.ApproachType.Undefined;
        }
    }


    public bool SkipOffFrequencyMessageDelays
    {
        get
        {
            return Application.isEditor && skipOffFrequencyMessageDelays;
        }
    }

    public bool ForceMSFS2024
    {
        get
        {
            return Application.isEditor && forceMSFS2024;
        }
    }

    public int PathFontSize
    {
        get
        {
            return pathFontSize;
        }
    }

    public bool DrawTrafficIntersections
    {
        get
        {
            return drawTrafficIntersections;
        }
    }

    public bool ShowAirportTaxiMapInEditor
    {
        get
        {
            return Application.isEditor && showAirportTaxiMapInEditor;
        }
    }

    public bool DrawAircraftData
    {
        get
        {
            return drawAircraftData;
        }
    }

    public bool VerboseAircraftData
    {
        get
        {
            return verboseAircraftData;
        }
    }

    private static IEnumerable<float> GetAirspaceVizRadiusOptions()
    {
        return new float[] { 50f, 100f, 250f, 500f, 750f, 1000f };
    }

    // ── Live player sector readouts ──
    // Play mode only.

    public string PlayerCurrentSector
    {
        get { return ResolvePlayerSectorDisplay(frequencyOnly: false); }
    }

    public string PlayerSectorFrequency
    {
        get { return ResolvePlayerSectorDisplay(frequencyOnly: true); }
    }

    private string ResolvePlayerSectorDisplay(bool frequencyOnly)
    {
        if (!Application.isPlaying)
            return "— (play mode only)";

        PlayerAircraft player = commonData != null ? commonData.PlayerData.playerAircraft : null;
        if (player == null)
            return "— (no player aircraft)";

        try
        {
            WorldCoordinate position = player.WorldPosition.worldCoord;
            EnrouteSector sector = AirspaceData.GetControllingSectorAt(position, player.AircraftData.Altitude);
            if (sector != null)
            {
                if (frequencyOnly)
                {
                    string frequency = sector.Frequency > 0f ? sector.Frequency.ToString("0.000") : "no freq";
                    return string.IsNullOrEmpty(sector.CpdlcLogonCode) ? frequency : frequency + " (CPDLC " + sector.CpdlcLogonCode + ")";
                }

                string altitudeBand = sector.MaxAltFt >= 100000
                    ? $"{sector.MinAltFt}ft+"
                    : $"{sector.MinAltFt}-{sector.MaxAltFt}ft";
                return sector.CallSign + " [" + sector.SectorId + "] " + altitudeBand;
            }

            FrequencyCenter center = AirspaceData.GetFrequencyCenter(position, 0d);
            if (center.IsEmpty)
                return "— (no coverage)";

            return frequencyOnly ? center.Frequency.ToString("0.000") : center.CallSign + " (legacy center)";
        }
        catch (Exception)
        {
            return "— (airspace data not ready)";
        }
    }

    // ── Live Airspace Viz ─────────────────────────────────────────

    // Bumped whenever a visualizer option changes so the visualizer rebuilds.
    private void BumpAirspaceVizVersion()
    {
        AirspaceVizVersion++;
    }


    public float AirspaceVizRadiusNm { get { return airspaceVizRadiusNm; } }
    public int AirspaceVizMinAltFt { get { return airspaceVizMinAltFt; } }
    public int AirspaceVizMaxAltFt { get { return airspaceVizMaxAltFt; } }
    public bool AirspaceVizShowBravo { get { return airspaceVizShowBravo; } }
    public bool AirspaceVizShowCharlie { get { return airspaceVizShowCharlie; } }
    public bool AirspaceVizShowDelta { get { return airspaceVizShowDelta; } }
    public bool AirspaceVizShowEcho { get { return airspaceVizShowEcho; } }
    public bool AirspaceVizShowHazards { get { return airspaceVizShowHazards; } }
    public bool AirspaceVizShowOther { get { return airspaceVizShowOther; } }
    public bool AirspaceVizShowLabels { get { return airspaceVizShowLabels; } }
    public bool AirspaceVizShowSectors { get { return airspaceVizShowSectors; } }
    public bool AirspaceVizSectorsUseAltFilter { get { return airspaceVizSectorsUseAltFilter; } }

    // ── Debug Aircraft Data (accessed by StateDump UI) ──

    public Debugging.DebugAircraftData DebugAircraftData
    {
        get { return debugAircraftData; }
    }

    public bool ShowTrafficAirspaceData { get { return showTrafficAirspaceData; } }

    /// <summary>
    /// Raises Unity's global time scale and, while accelerated, turns the controller and traffic
    /// voices off, skips off-frequency message delays and enables auto-respond.
    /// Voice state is saved on the first entry and restored when returning to 1x.
    /// </summary>
    private void ApplySimulationSpeed()
    {
        if (!Application.isPlaying) return;

        Time.timeScale = simulationSpeed;

        if (simulationSpeed > 1 && !isAccelerated)
        {
            // entering accelerated mode
            savedControllerQuality = controllerVoiceQuality != null
                ? controllerVoiceQuality.speechVoiceQuality
                : SpeechGenerator.SpeechVoiceQuality.Off;
            savedTrafficQuality = trafficVoiceQuality != null
                ? trafficVoiceQuality.speechVoiceQuality
                : SpeechGenerator.SpeechVoiceQuality.Off;
            savedSkipOffFrequencyDelays = skipOffFrequencyMessageDelays;
            savedAutoRespond = commonData != null && commonData.AutoRespond != null
                ? commonData.AutoRespond.Value
                : false;

            if (controllerVoiceQuality != null)
                controllerVoiceQuality.speechVoiceQuality = SpeechGenerator.SpeechVoiceQuality.Off;
            if (trafficVoiceQuality != null)
                trafficVoiceQuality.speechVoiceQuality = SpeechGenerator.SpeechVoiceQuality.Off;
            skipOffFrequencyMessageDelays = true;
            if (commonData?.AutoRespond != null)
                commonData.AutoRespond.SetValue(true);

            isAccelerated = true;
            Debug.Log("[DebugData] Time acceleration " + simulationSpeed + "x — voices off, auto-respond on");
        }
        else if (simulationSpeed == 1 && isAccelerated)
        {
            // leaving accelerated mode — restore saved settings
            if (controllerVoiceQuality != null)
                controllerVoiceQuality.speechVoiceQuality = savedControllerQuality;
            if (trafficVoiceQuality != null)
                trafficVoiceQuality.speechVoiceQuality = savedTrafficQuality;
            skipOffFrequencyMessageDelays = savedSkipOffFrequencyDelays;
            if (commonData?.AutoRespond != null)
                commonData.AutoRespond.SetValue(savedAutoRespond);

            isAccelerated = false;
            Debug.Log("[DebugData] Time acceleration off — settings restored");
        }
    }

    private static int[] GetSpeedOptions()
    {
        return new int[] { 1, 2, 4, 8 };
    }

    public List<string> DebugLoadAirports
    {
        get
        {
            return debugLoadAirports;
        }
    }

    public bool DebugIncludeFSLTL
    {
        get
        {
            return debugIncludeFSLTL;
        }
    }

    public bool DebugIncludeAIG
    {
        get
        {
            return debugIncludeAIG;
        }
    }

    public bool DebugIncludeJustFlight
    {
        get
        {
            return debugIncludeJustFlight;
        }
    }

    public bool DebugIncludeBravoATG
    {
        get
        {
            return debugIncludeBravoATG;
        }
    }

    public string OverideMetar
    {
        get
        {
            if (!Application.isEditor)
                return string.Empty;

            return overideMetar;
        }
    }

    public string OverideICAO
    {
        get
        {
            if (!Application.isEditor)
                return string.Empty;

            return overideICAO;
        }
    }

    public string WindDirection
    {
        get
        {
            if (!Application.isEditor)
                return string.Empty;

            return windDirection;
        }
    }

    public string WindSpeed
    {
        get
        {
            if (!Application.isEditor)
                return string.Empty;

            return windSpeed;
        }
    }

    public string CalculatedOps
    {
        get
        {
            if (!Application.isEditor)
                return string.Empty;

            return calculatedOps;
        }
    }

    public bool OverideWithIn24Hours
    {
        get
        {
            if (!Application.isEditor)
                return false;

            return overideWithIn24Hours;
        }
    }

    public DateTime? OverideUTCTime
    {
        get
        {
            if (!Application.isEditor || string.IsNullOrEmpty(overideUTCTime))
                return null;

            return DateTime.TryParse(overideUTCTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value)
                ? value : (DateTime?)null;
        }
    }

    public void RetrieveOps()
    {
        if (string.IsNullOrEmpty(overideMetar))
            return;

        Airport apt = commonData.AirportData.ReturnAirportByIcao(OverideICAO);
        apt.metar = overideMetar;
        apt.DefineRunwaysFromMetar(commonData, false);
    }

    public void UpdateMetars()
    {
        PlayerAircraft player = commonData.PlayerData.playerAircraft;
        Airport arrivalAirport = commonData.AirportData.ReturnAirportByIcao(player.FlightPlan.planDestinationIcao);
        onDownloadMetarForAirport.Invoke(arrivalAirport);
        Airport departureAirport = commonData.AirportData.ReturnAirportByIcao(player.FlightPlan.planDepartureIcao);
        onDownloadMetarForAirport.Invoke(departureAirport);
    }

    public void UpdateDepartureRunway()
    {
        PlayerAircraft player = commonData.PlayerData.playerAircraft;
        Airport departureAirport = commonData.AirportData.ReturnAirportByIcao(player.FlightPlan.planDepartureIcao);
        departureAirport.DefineRunwaysFromMetar(commonData, false);
    }

    public void UpdateDestinationRunway()
    {
        PlayerAircraft player = commonData.PlayerData.playerAircraft;
        Airport destinationAirport = commonData.AirportData.ReturnAirportByIcao(player.FlightPlan.planDestinationIcao);
        destinationAirport.DefineRunwaysFromMetar(commonData, false);
    }

    public void UpdateATIS()
    {
        PlayerAircraft player = commonData.PlayerData.playerAircraft;
        Airport departureAirport = commonData.AirportData.ReturnAirportByIcao(player.FlightPlan.planDepartureIcao);
        Airport destinationAirport = commonData.AirportData.ReturnAirportByIcao(player.FlightPlan.planDestinationIcao);

        foreach (Airport airport in new[] { departureAirport, destinationAirport })
        {
            if (airport == null) continue;
            airport.DefineRunwaysFromMetar(commonData, false);
            airport.GenerateAtis(commonData);
            Debug.Log("[DebugData] " + airport.icaoId + " METAR: " + airport.metar);
            Debug.Log("[DebugData] " + airport.icaoId + " ATIS: " + airport.atis.text);
        }
    }

    public void TestAtisFromMetar()
    {
        atisTesterText = string.Empty;
        atisTesterSpoken = string.Empty;

        try
        {
            if (string.IsNullOrWhiteSpace(atisTesterMetar))
            {
                atisTesterText = "ERROR: METAR input is empty.";
                return;
            }

            // Extract ICAO and zulu time from the raw METAR string
            if (!TryScanMetar(atisTesterMetar, out string icao, out string time))
            {
                atisTesterText = "ERROR: Could not find a 4-letter ICAO in the METAR string.";
                return;
            }

            if (string.IsNullOrEmpty(time))
                time = "0000";

            // Look up the real airport name from TALTAREX.db
            string airportName = icao;
            try
            {
                string dbName = AirportDataExtractorLocal.ReturnAirportNameFromDb(icao);
                if (!string.IsNullOrEmpty(dbName))
                    airportName = dbName;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[DebugData] TALTAREX.db name lookup failed for {icao}: {ex.Message}");
            }

            PhoneticAlphabet phoneticAlphabet = commonData.PhoneticAlphabet;
            Airport testAirport = new Airport()
            {
                icaoId = icao,
                name = airportName,
                atisInformationIndex = 1,
                atisInformationLetter = phoneticAlphabet.Alphabet.ElementAt(1).Key,
                runways = new List<RunwayDetails>()
                {
                    new RunwayDetails() { runwayIdentifier = "24L", isActiveArrival = true, isActiveDeparture = true }
                }
            };

            AirportATIS result = StringUtilities
                .ParseMetarToAtis(atisTesterMetar, 1, time, new List<int>(), testAirport, phoneticAlphabet, commonData).Item1;

            atisTesterText = result.text;
            atisTesterSpoken = result.speak;
        }
        catch (Exception ex)
        {
            atisTesterText = "ERROR: " + ex.Message;
            atisTesterSpoken = string.Empty;
        }
    }

    // Scans a METAR string for the first ICAO token and the Z-suffixed time group.
    // Stops once both have been found.
    private static bool TryScanMetar(string metar, out string icao, out string time)
    {
        icao = string.Empty;
        time = string.Empty;

        if (string.IsNullOrWhiteSpace(metar))
            return false;

        string[] tokens = metar.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < tokens.Length; i++)
        {
            string token = tokens[i];

            if (token == "METAR" || token == "SPECI" || token == "TAF")
                continue;

            if (string.IsNullOrEmpty(icao) && Regex.IsMatch(token, @"^[A-Z]{4}$"))
            {
                icao = token;
                continue;
            }

            if (string.IsNullOrEmpty(time) && Regex.IsMatch(token, @"^[0-9]{6}Z$"))
            {
                time = token.Substring(2, 4);
            }

            if (!string.IsNullOrEmpty(icao) && !string.IsNullOrEmpty(time))
                break;
        }

        return !string.IsNullOrEmpty(icao);
    }

    public void PrintApproaches()
    {
        PlayerAircraft player = commonData.PlayerData.playerAircraft;
        if (!player)
            return;

        string arrivalIcao = player.FlightPlan.planDestinationIcao;
        string destinationRunway = player.FlightPlan.planDestRunway;
        Airport destinationAirport = commonData.AirportData.ReturnAirportByIcao(arrivalIcao);

        foreach (Approach approach in destinationAirport.approaches.FindAll(x => { return x.runwayIdentifier == destinationRunway; }))
        {
            TextSpeakPhrase textSpeakPhrase = StringUtilities.ParseApproachProcedureNameFacilities(approach.approachType, approach.approachSuffix, approach.runwayIdentifier, commonData.PhoneticAlphabet);
            Debug.Log("-----------------------");
            Debug.Log("Text: " + textSpeakPhrase.text);
            Debug.Log("Speak: " + textSpeakPhrase.speak);
        }
        Debug.Log("-----------------------");
    }

    public void FindBestApproachMatch()
    {
        PlayerAircraft player = commonData.PlayerData.playerAircraft;
        if (!player)
            return;

        Approach approach = AICommunicationSystem.IFR.RequestApproachChangeEvaluatorScript.MatchApproachFromTranscription(player, approachInput, commonData);
        if(approach == null)
        {
            Debug.Log("No approach found");
            return;
        }
        TextSpeakPhrase textSpeakPhrase = StringUtilities.ParseApproachProcedureNameFacilities(approach.approachType, approach.approachSuffix, approach.runwayIdentifier, commonData.PhoneticAlphabet);
        Debug.Log("-----RESULT FOUND!--------");
        Debug.Log("Text: " + textSpeakPhrase.text);
        Debug.Log("Speak: " + textSpeakPhrase.speak);
        Debug.Log("--------------------------");
    }

    private void ComputePhoneticMatching()
    {
        PhoneticMatcher pm = new PhoneticMatcher(waypointsRaw);
        Debug.Log(pm.FindBestMatch(waypointName));
    }

    private void ExtractOperativeWord()
    {
        Debug.Log(PhoneticMatcher.FindOperativeWord(spokenRequestDirect));
    }

    private void ParseStringForWaypoint()
    {
        string opWord = PhoneticMatcher.FindOperativeWord(spokenRequestDirect);
        PhoneticMatcher pm = new PhoneticMatcher(waypointsRaw);
        Debug.Log(pm.FindBestMatch(opWord));
    }

    private void ExtractAltitude()
    {
        (string, string) altitudeAndRequest = StringUtilities.ReturnOperativeAltitude(StringUtilities.ReturnWordsInStringAsList(spokenAltitudeRequest), spokenAltitudeRequestCallsign);
        string operativeAltitude = altitudeAndRequest.Item1;
        string operativeCallsign = altitudeAndRequest.Item2;

        Debug.Log(operativeAltitude);
        Debug.Log(operativeCallsign);
        Debug.Log("---------------");
    }

    private void TestTranscriptionErrorConverter()
    {
        Debug.Log("Result: " + transcriptionErrorConverter.ConvertSpeech(testTranscriptionErrorConverter));
    }

    private void ExtractGate()
    {
        Debug.Log(PhoneticMatcher.FindGate(spokenGateRequest));
    }

    private void ExtractRunway()
    {
        Debug.Log(WordConverter.ConvertRunwayShorthandToFull(spokenRunwayRequest));
        Debug.Log(PhoneticMatcher.FindRunway(spokenRunwayRequest));
    }

    private void TestTranscriptionString()
    {
        Debug.Log(StringUtilities.ParseSpeechTranscription(transcriptionString, transcriptionErrorConverter));
    }

    private void TestWordsToNumbers()
    {
        string words = StringUtilities.WordsToNumbers(wordsToNumbers);
        words = StringUtilities.RemoveSpacesBeforeNumbers(words);
        Debug.Log("Result: " + words);
    }

    private void TestParseProcedureName()
    {
        TextSpeakPhrase output = StringUtilities.ParseProcedureName(procedureName, commonData, new WorldCoordinate());
        Debug.Log("Result: " + output.text);
        Debug.Log("Result: " + output.speak);
    }

    private void GetElevationAtPoint()
    {
        float _terrainTestOutput = TerrainWrapper.GetElevation(new WorldCoordinate(terrainTestLatitude, terrainTestLongitude));
        terrainTestOutput = (int)_terrainTestOutput;
    }

    private void GetMaxElevationInRadius()
    {
        float _terrainTestOutput = TerrainWrapper.GetMaxElevationInRadius(new WorldCoordinate(terrainTestLatitude, terrainTestLongitude), terrainTestRadius);
        terrainTestOutput = (int)_terrainTestOutput;
    }

    private void TestCentersForRoute()
    {
        foreach (Waypoint wpt in commonData.PlayerData.playerAircraft.FlightPlan.assignedSid.Path.Waypoints)
        {
            FrequencyCenter fc = AirspaceData.GetFrequencyCenter(wpt.worldPos.worldCoord);
            Debug.Log(string.Format("SID Waypoint: {0} has center: {1} at {2} on {3}", wpt.nameId, fc.CallSign, fc.RemoteName, fc.Frequency));
        }
        foreach (Waypoint wpt in commonData.PlayerData.playerAircraft.FlightPlan.route.Waypoints)
        {
            FrequencyCenter fc = AirspaceData.GetFrequencyCenter(wpt.worldPos.worldCoord);
            Debug.Log(string.Format("Route Waypoint: {0} has center: {1} at {2} on {3}", wpt.nameId, fc.CallSign, fc.RemoteName, fc.Frequency));
        }
        foreach (Waypoint wpt in commonData.PlayerData.playerAircraft.FlightPlan.assignedStar.Path.Waypoints)
        {
            FrequencyCenter fc = AirspaceData.GetFrequencyCenter(wpt.worldPos.worldCoord);
            Debug.Log(string.Format("STAR Waypoint: {0} has center: {1} at {2} on {3}", wpt.nameId, fc.CallSign, fc.RemoteName, fc.Frequency));
        }
    }

    public void TestWordConverterInput()
    {
        Debug.Log(WordConverter.ConvertAbbreviationsToPhonetic(testWordConvertInput));
    }

    public void TestToWord()
    {
        Debug.Log(WordConverter.ConvertErroneousNumberWords(testToWord));
    }

    // Delete specific player preference
    public void DeletePlayerPref()
    {
        PlayerPrefs.DeleteKey(deletePrefKey);
    }

    public void SplitTaxiPath()
    {
        if (splitTaxiPath.Contains(','))
        {
            taxiPathTester = splitTaxiPath.Split(',').Select(s => s.Trim()).ToList();
        } else
        {
            taxiPathTester = splitTaxiPath.Split(' ').Select(s => s.Trim()).ToList();
        }
    }

    public void TestTaxiPathCollation()
    {
        List<string> result = StringUtilities.CollateTaxiPath(taxiPathTester);

        StringBuilder sb = new StringBuilder();
        foreach (string item in result)
        {
            sb.Append(item + ", ");
        }

        Debug.Log(sb.ToString().TrimEnd(',', ' '));
    }

    public void GetPlayerDestinationGate()
    {
        PlayerAircraft player = commonData.PlayerData.playerAircraft;
        Airport PlayerArrivalAirport = commonData.AirportData.Airports.Find((Airport anAirport) => { return anAirport.icaoId == player.FlightPlan.planDestinationIcao; });
        destinationGate = PlayerArrivalAirport.airportInstance.GateController.AssignGateByPositionPlayer(player, commonData, false, false);
    }

    public void TestLLMParser()
    {
        Debug.Log("Text: " + StringUtilities.ParseLLMResponse(llmString, false, Phraseology.FAA, commonData).text);
        Debug.Log("Speech: " + StringUtilities.ParseLLMResponse(llmString, false, Phraseology.FAA, commonData).speak);
        Debug.Log("---------------");
    }

    public void ResetDataAnalyticsModals()
    {
        PlayerPrefs.DeleteKey("dontShowDataAnalyticsModal");
        PlayerPrefs.DeleteKey("ShareDataAnalytics");
    }

    public void RegenDeparturePlan()
    {
        PlayerAircraft player = commonData.PlayerData.playerAircraft;
        Airport departureAirport = commonData.AirportData.ReturnAirportByIcao(player.FlightPlan.planDepartureIcao);
        bool regenResult = Singleton<FlightPlanningUtilities>.main.RegenerateDeparturePlan(departureAirport, player, commonData);
        Debug.Log(string.Format("Departure Regeneration result: {0}", regenResult));
    }

    public void RegenArrivalPlan()
    {
        PlayerAircraft player = commonData.PlayerData.playerAircraft;
        Airport departureAirport = commonData.AirportData.ReturnAirportByIcao(player.FlightPlan.planDestinationIcao);
        bool regenResult = Singleton<FlightPlanningUtilities>.main.RegenerateDestinationPlan(departureAirport, player, commonData);
        Debug.Log(string.Format("Arrival Regeneration result: {0}", regenResult));
    }

    public void SetTurnaround()
    {
        PlayerAircraft player = commonData.PlayerData.playerAircraft;

        player.AircraftData.SetIsParked(true);
        player.SetTaxiReadback(new TaxiReadback(), true);
        player.ResetAircraftState();

        commonData.IsFlightplanDownloaded.SetValue(false);
        commonData.IsFlightplanDownloading.SetValue(false);

        commonData.OnResetSimbriefPanel.Invoke();
    }

    public void RunFullSpeechNormalization()
    {
        string input = fullSpeechNormalizeInput;
        string spokenCallsign = string.Empty;

        // speechRequest.createRequest prepends the callsign before the normalize* passes run,
        // so this mirrors that to match reality as closely as possible.
        if (fullSpeechNormalizePrependCallsign)
        {
            spokenCallsign = BuildSpokenCallsignForTest();
            if (!string.IsNullOrEmpty(spokenCallsign))
                input = string.IsNullOrEmpty(input) ? spokenCallsign : spokenCallsign + ", " + input;
        }

        string output = input;
        output = WordConverter.ConvertAirframeNamesToSpoken(output, commonData);
        output = WordConverter.ConvertAirframeTypeToSpoken(output);
        output = WordConverter.ConvertNumericsToWords(output, fullSpeechNormalizeSpeaksTree);
        output = WordConverter.ConvertFullStringNouns(output, commonData);
        output = WordConverter.RemovePunctuationAnomalies(output, ExcludeLocalPause: fullSpeechNormalizeForLocalEngine);
        output = WordConverter.RemoveNameAnomalies(output);
        output = WordConverter.ConvertAbbreviationsToPhonetic(output);
        // Local voice respellings are gated on the same flag as the pause exclusion above.
        if (fullSpeechNormalizeForLocalEngine)
            output = WordConverter.ApplyLocalVoiceRespellings(output);
        // Lower-cased so the displayed string is what the engines hear.
        output = output.ToLower();

        Debug.Log($"[FullSpeechNormalization] in=\"{fullSpeechNormalizeInput}\"{(fullSpeechNormalizePrependCallsign ? $" || spokenCallsign=\"{spokenCallsign}\"" : "")} || out=\"{output}\"");
    }

    /// <summary>Resolves the spoken callsign from either an airline ICAO (respects the VA-airlines preference)
    /// or a raw callsign/registration, then optionally appends the spoken flight number.</summary>
    private string BuildSpokenCallsignForTest()
    {
        string callsignSoFar = string.IsNullOrEmpty(fullSpeechNormalizeCallsignIcao)
            ? fullSpeechNormalizeCallsign
            : commonData.AirlineCodes.ReturnCallsignByIcao(fullSpeechNormalizeCallsignIcao, commonData);

        if (string.IsNullOrEmpty(callsignSoFar)) return string.Empty;

        string callsignPronunciation = commonData.AirlineCodes.ReturnCallsignPronunciationByCallsign(callsignSoFar);

        if (string.IsNullOrEmpty(fullSpeechNormalizeFlightNumber))
            return StringUtilities.ParseRegistrationToSpoken(callsignPronunciation).Trim();

        string flightNumber = StringUtilities.ParseFlightNumberToSpoken(fullSpeechNormalizeFlightNumber, fullSpeechNormalizeRegion);
        return (callsignPronunciation + " " + flightNumber).Trim();
    }

    public void LoadRouteLog()
    {
#if UNITY_EDITOR
        EditorRouteLogLoader.LoadRouteLog(this);
#else
        Debug.LogWarning("EditorRouteLogLoader is Editor-only. This method is unavailable in builds.");
#endif
    }

    public void DeleteRouteLog()
    {
        playerLogWaypoints.Clear();
        logReplayPoints.Clear();
        Debug.Log("[DebugData] Route log cleared.");
    }

    public void RunProcedureTest()
    {
        Debug.Log("Procedure Test Output: " + commonData.CustomUserDataAsset.ConvertProcedurePronunciation(procedureConvertInput, commonData, ""));
    }

    public void RunProcedureTestWithICAO()
    {
        Debug.Log("Procedure Test Output with ICAO " + procedureConvertICAO + ": " + commonData.CustomUserDataAsset.ConvertProcedurePronunciation(procedureConvertInput, commonData, procedureConvertICAO));
    }

    public void RunNounTest()
    {
        Debug.Log("Noun Test Output: " + commonData.CustomUserDataAsset.ConvertFullStringNouns(nounConvertInput));
    }

    public void RunWaypointTest()
    {
        Debug.Log("Waypoint Test Output: " + commonData.CustomUserDataAsset.ConvertWaypointPronunciation(waypointConvertInput, commonData.PlayerData.PlayerWorldCoord, false));
    }

    [Serializable]
    public class LogReplayPoint
    {
        public double lat;
        public double lon;
        public double alt;
        public float hdg;
        public int spd;
        public int gs;
        public string timeStr;
        public Waypoint waypoint;
    }

    public void StartSelctGateAction()
    {
        Debug.Log("Starting GSX gate action");
        Singleton<GSX>.main.ExecuteGateAssignmentFlow(gateName, gateNumber, gateSuffix);
    }

    public void ToggleGSXMenu()
    {
        mcChoice = !mcChoice;
        GSX.gsxSetMenuOpen(Convert.ToInt32(mcChoice));
    }
    public void ToggleGSXRemoteControl()
    {
        rcChoice = !rcChoice;
        GSX.gsxSetRemoteControl(Convert.ToInt32(rcChoice));
    }
    public void StartGSXPushbackAction()
    {
        Debug.Log("Starting GSX pushback action");
        Singleton<GSX>.main.ExecutePushbackFlow();
    }
    public void GetGSXStarted()
    {
        Debug.Log("GSX Started value is: " + GSX.gsxGetStarted().ToString());
    }


    private bool CPDLCServerStarted =>
        Singleton<CPDLC_Relay>.main != null &&
        Singleton<CPDLC_Relay>.main.CPDLC_SERVER_STARTED;

    public void StartCPDLCServer() => Singleton<CPDLC_Relay>.main.StartServer();
    public void StopCPDLCServer() => Singleton<CPDLC_Relay>.main.StopServer();

    // ground CPDLC monitor and methods

    private string _groundCPDLCAnchor => "";
    public void RequestCPDLCPdc() => Debugging.DebugCPDLCSimulator.SendPdcRequest(commonData);
    public void RequestCPDLCPushback() => Debugging.DebugCPDLCSimulator.SendPushbackRequest(commonData);
    public void RequestCPDLCTaxi() => Debugging.DebugCPDLCSimulator.SendTaxiRequest(commonData);

    private string _enrouteCPDLCAnchor => "";
    public void ClearCPDLCQueue() => Singleton<CPDLC_Relay>.main.ClearAllCPDLCMessages();

    private bool CPDLCLoggedIn => CPDLC_Server.PlayerLoggedIntoCPDLC;

    public void PrefillCurrentCenterCode()
    {
        string code = Debugging.DebugCPDLCSimulator.GetCurrentCenterLogonCode(commonData);

        if (string.IsNullOrEmpty(code))
        {
            Debug.LogWarning("[DebugCPDLCSim] No center found for current player position.");
            return;
        }

        cpdlcStationCode = code;
    }

    public void RequestCPDLCLogon() => Debugging.DebugCPDLCSimulator.SendLogon(commonData, cpdlcStationCode);
    public void RequestCPDLCLogoff() => Debugging.DebugCPDLCSimulator.SendLogoff(commonData);
    public void RequestCPDLCClimb() => Debugging.DebugCPDLCSimulator.SendAltitudeChange(commonData, cpdlcAltitudeFl, true);
    public void RequestCPDLCDescent() => Debugging.DebugCPDLCSimulator.SendAltitudeChange(commonData, cpdlcAltitudeFl, false);
    public void RequestCPDLCDirectTo() => Debugging.DebugCPDLCSimulator.SendDirectTo(commonData, cpdlcDirectToFix);

    private string PendingMrn => Debugging.DebugCPDLCSimulator.GetPendingInstructionDisplayMrn();
    private string PendingMessage => Debugging.DebugCPDLCSimulator.GetPendingInstructionDisplayContent();
    private string PendingResponseCode => Debugging.DebugCPDLCSimulator.GetPendingInstructionDisplayResponseCode();

    public void RespondWilco() => Debugging.DebugCPDLCSimulator.SendWilco(commonData);
    public void RespondRoger() => Debugging.DebugCPDLCSimulator.SendRoger(commonData);
    public void RespondAffirm() => Debugging.DebugCPDLCSimulator.SendAffirm(commonData);
    public void RespondUnable() => Debugging.DebugCPDLCSimulator.SendUnable(commonData);
    public void RespondNegative() => Debugging.DebugCPDLCSimulator.SendNegative(commonData);
    public void RespondStandby() => Debugging.DebugCPDLCSimulator.SendStandby(commonData);

    private string CPDLCQueueSnapshot => Debugging.DebugCPDLCSimulator.GetQueueSnapshot();

    public void RefreshCPDLCQueueView()
    {
    }

    public void ClearCPDLCQueueFromMonitor() => Singleton<CPDLC_Relay>.main.ClearAllCPDLCMessages();

    public void SendCPDLCCustom()
    {
        Debugging.DebugCPDLCSimulator.SendCustomMessage(
            commonData,
            cpdlcCustomFrom,
            cpdlcCustomTo,
            cpdlcCustomType,
            cpdlcCustomContent
        );
    }

    // set VFR flights
    public void SetVFRFlags()
    {
        commonData.PlayerData.playerAircraft.AircraftStateFlags.isVfr = true;
        commonData.PlayerData.playerAircraft.AircraftStateFlags.hasVFRClearance = true;
        commonData.PlayerData.playerAircraft.AircraftStateFlags.lookingForVFRCircuits = true;
    }

    public bool ShowVRPWaypoints
    {
        get
        {
            return showVrpWaypoints;
        }
    }

    // ── Injection Telemetry (IAP) ─────────────────────────────────
    // Plain-language wrappers on InjectionTelemetry's static counters so a tester
    // (or simulated MCP caller) can flip the gate, reset, and fetch a snapshot
    // without writing code.

    private string PerfGateStatus => InjectionTelemetry.Gate ? "ON" : "OFF";
    private int PerfAircraftTracked => !InjectionTelemetry.Gate ? 0 : InjectionTelemetry.ComputeSnapshot().aircraftCount;

    private void TogglePerfGate()
    {
        InjectionTelemetry.Gate = !InjectionTelemetry.Gate;

        if (InjectionTelemetry.Gate)
            InjectionTelemetry.Reset();

        Debug.Log("[DebugData] Injection telemetry gate: " + (InjectionTelemetry.Gate ? "ON" : "OFF"));
    }

    private void DumpPerfSnapshot()
    {
        InjectionTelemetry.Snapshot snap = InjectionTelemetry.ComputeSnapshot();

        // Console dump -- paste-friendly for bug reports
        Debug.Log(
            $"[InjectionJitterSnapshot] gate={InjectionTelemetry.Gate}" +
            $"|ac={snap.aircraftCount}" +
            $"|frameStddevMs={snap.frameDtStddevMs:F3}" +
            $"|frameP99Ms={snap.frameDtP99Ms:F3}" +
            $"|maxFrame10sMs={snap.maxFrameMs10s:F3}" +
            $"|injectStddevMedMs={snap.injectIntervalMedianStddevMs:F3}" +
            $"|injectP99MedMs={snap.injectIntervalMedianP99Ms:F3}");

        StringBuilder sb = new StringBuilder();
        InjectionTelemetry.AppendAircraftLines(sb, 16);
        if (sb.Length > 0)
            Debug.Log(sb.ToString());
    }

    // ── CSV Capture ───────────────────────────────────────────────
    // Arms JitterCsvCapture for a timed window and writes a readable CSV file.

    private void ArmPerfCsvCapture()
    {
        JitterCsvCapture.Arm(perfCsvDurationSeconds);
    }

    private string PerfCsvLastFile => JitterCsvCapture.LastPath;
    private string PerfCsvState => JitterCsvCapture.CaptureState;

    // Pushes the inspector value into FrameBudget.ThresholdMs.
    private void SyncFrameBudgetThreshold()
    {
        FrameBudget.ThresholdMs = perfFrameBudgetThresholdMs;
    }

    private void SyncFrameBudgetCap()
    {
        FrameBudget.MaxConsecutiveSkips = perfFrameBudgetMaxSkips;
    }

    // Live read-only display of the frame-budget skip and starvation counters.
    private int PerfFrameBudgetSkips => FrameBudget.TotalSkipsSinceReset;
    private int PerfFrameBudgetStarvation => FrameBudget.StarvationEventsSinceReset;

    private void ResetFrameBudgetCounters()
    {
        FrameBudget.Reset();
    }

    // ── Spline-window tuning ──────────────────────────────────────────────────
    // Two knobs live on SplineWindowConfig.

    private float PerfSplineWindowSeconds
    {
        get { return SplineWindowConfig.WindowSeconds; }
        set { SplineWindowConfig.WindowSeconds = value; }
    }

    private float PerfSplineArrivalTriggerMultiplier
    {
        get { return SplineWindowConfig.ArrivalTriggerMultiplier; }
        set { SplineWindowConfig.ArrivalTriggerMultiplier = value; }
    }

    // ── Aircraft Track Capture (Scoped Diagnostic) ────────────────
    // These controls let a tester pick one callsign and record the full object
    // path for it only.

    [SerializeField] private string perfTrackedCallsign = "";

    [Range(5, 120)][SerializeField] private int perfTrackDurationSeconds = 30;

    private void SyncTrackedCallsign()
    {
        AircraftTrackCapture.TrackedCallsign = perfTrackedCallsign;
    }

    private void ArmAircraftTrackCapture()
    {
        // Push the field into the static before arming so a user who typed a
        // callsign without tabbing out of the field still gets it tracked.
        AircraftTrackCapture.TrackedCallsign = perfTrackedCallsign;
        AircraftTrackCapture.Arm(perfTrackDurationSeconds);
    }

    private string PerfTrackState => AircraftTrackCapture.CaptureState;
    private string PerfTrackLastFile => AircraftTrackCapture.LastPath;
    private string PerfTrackSeen => AircraftTrackCapture.SeenCallsigns;

    public string debugOriginIcaoOverride = "";

    // ── Aircraft State Logger ──

    [SerializeField] private string aircraftCallsignSearch = "";

    /// <summary>
    /// MCP server trigger: set this to a callsign to trigger a log dump.
    /// Called via reflection from the MCP server's debug_aircraft_logger tool.
    /// </summary>
    public string TriggerAircraftStateLog
    {
        get => aircraftCallsignSearch;
        set
        {
            aircraftCallsignSearch = value;
            if (!string.IsNullOrEmpty(value))
            {
                Debug.Log($"[DebugData] MCP trigger received for aircraft: {value}");
                Debugging.DebugAircraftStateLogger.LogAircraftState(value);
            }
        }
    }

    /// <summary>
    /// MCP server trigger: triggers a listing of all aircraft.
    /// </summary>
    public bool TriggerListAllAircraft
    {
        get => false;
        set
        {
            if (value)
            {
                Debug.Log("[DebugData] MCP trigger received: List All Aircraft");
                Debugging.DebugAircraftStateLogger.ListAllAircraft();
            }
        }
    }

    private void LogAircraftState()
    {
        if (string.IsNullOrEmpty(aircraftCallsignSearch))
        {
            UnityEngine.Debug.LogWarning("[DebugData] Please enter a callsign to search for.");
            return;
        }
        Debugging.DebugAircraftStateLogger.LogAircraftState(aircraftCallsignSearch);
    }

    private void ListAllActiveAircraft()
    {
        Debugging.DebugAircraftStateLogger.ListAllAircraft();
    }

    private void LogPlayerState()
    {
        Debugging.DebugAircraftStateLogger.LogPlayerState();
    }

    // ── Airspace Position Dump ──
    [SerializeField] private string airspacePositionSearch = "";

    /// <summary>
    /// MCP trigger: send "lat,lon,alt" (e.g. "51.4775,-0.4614,5000") to dump the
    /// en-route sector airspace containing that position.
    /// </summary>
    public string TriggerAirspaceDump
    {
        get => airspacePositionSearch;
        set
        {
            airspacePositionSearch = value;
            if (!string.IsNullOrEmpty(value))
            {
                Debug.Log($"[DebugData] MCP trigger received for airspace position: {value}");
                Debugging.DebugAirspaceLogger.LogAirspaceAtPosition(value);
            }
        }
    }

    private void DumpAirspaceAtPosition()
    {
        if (string.IsNullOrEmpty(airspacePositionSearch))
        {
            Debug.LogWarning("[DebugData] Enter 'lat,lon,alt' (e.g. 51.4775,-0.4614,5000).");
            return;
        }
        Debugging.DebugAirspaceLogger.LogAirspaceAtPosition(airspacePositionSearch);
    }

    private void DumpAirspaceAtPlayer()
    {
        Debugging.DebugAirspaceLogger.LogAirspaceAtPlayer();
    }

    // ── Runway State Logger ──

    [SerializeField] private string airportRunwaySearch = "";

    /// <summary>
    /// MCP server trigger: set this to an airport ICAO or airport/runway to trigger a runway log dump.
    /// Called via reflection from the MCP server's debug_runway_state_logger tool.
    /// </summary>
    public string TriggerRunwayStateLog
    {
        get => airportRunwaySearch;
        set
        {
            airportRunwaySearch = value;
            if (!string.IsNullOrEmpty(value))
            {
                Debug.Log($"[DebugData] MCP trigger received for runway: {value}");
                Debugging.DebugAircraftStateLogger.LogRunwayState(value);
            }
        }
    }

    private void LogRunwayState()
    {
        if (string.IsNullOrEmpty(airportRunwaySearch))
        {
            UnityEngine.Debug.LogWarning("[DebugData] Please enter an airport ICAO or airport/runway (e.g. YSSY or YSSY/16R).");
            return;
        }
        Debugging.DebugAircraftStateLogger.LogRunwayState(airportRunwaySearch);
    }

    // ── Aircraft Performance Logger ──

    [SerializeField] private string aircraftTypeSearch = "";

    /// <summary>
    /// MCP server trigger: set this to an aircraft type to trigger a performance log dump.
    /// Called via reflection from the MCP server's debug_aircraft_logger tool.
    /// </summary>
    public string TriggerAircraftPerformanceLog
    {
        get => aircraftTypeSearch;
        set
        {
            aircraftTypeSearch = value;
            if (!string.IsNullOrEmpty(value))
            {
                Debug.Log($"[DebugData] MCP trigger received for aircraft type: {value}");
                LogAircraftPerformance();
            }
        }
    }

    internal void LogAircraftPerformance()
    {
        if (string.IsNullOrEmpty(aircraftTypeSearch) || commonData == null) return;

        string typeKey = aircraftTypeSearch.ToUpper();

        int minTakeoff = commonData.AircraftTypes.ReturnMinRunwayLengthTakeoff(typeKey);
        int minLanding = commonData.AircraftTypes.ReturnMinRunwayLengthLanding(typeKey);
        string perfProfile = commonData.AircraftTypes.ReturnPerformanceProfile(typeKey);
        string wake = commonData.AircraftTypes.ReturnWakebyIcao(typeKey);

        AircraftPerformance.AircraftPerformanceData perf = commonData.AircraftPerformance.AircraftPerformanceList
            .Find(p => p.configId == perfProfile);

        int minTakeoffFeet = Mathf.CeilToInt(minTakeoff * 3.28084f);
        int minLandingFeet = Mathf.CeilToInt(minLanding * 3.28084f);
        int perfTakeoffFeet = perf.configId != null ? Mathf.CeilToInt(perf.takeoff.distance * 3.28084f) : 0;
        int perfLandingFeet = perf.configId != null ? Mathf.CeilToInt(perf.landing.distance * 3.28084f) : 0;

        Debug.Log(
            $"[AircraftPerformance] {typeKey}" +
            $"|wake={wake}" +
            $"|profile={perfProfile}" +
            $"|minTakeoff={minTakeoff}m({minTakeoffFeet}ft)" +
            $"|minLanding={minLanding}m({minLandingFeet}ft)" +
            $"|perfTakeoffDist={perf.takeoff.distance}m({perfTakeoffFeet}ft)" +
            $"|perfLandingDist={perf.landing.distance}m({perfLandingFeet}ft)" +
            $"|takeoffSpeed={perf.takeoff.speed}kts" +
            $"|landingSpeed={perf.landing.speed}kts");
    }

    // ── Intersections for Aircraft Type ──

    [SerializeField] private string intersectionAirportSearch = "";

    /// <summary>
    /// Logs intersection distances filtered by a specific aircraft's takeoff performance.
    /// Uses the aircraft's minimum runway length requirement to show which intersections
    /// it can actually use, and calculates the remaining runway length in feet.
    /// </summary>
    internal void LogIntersectionsForAircraft()
    {
        if (string.IsNullOrEmpty(aircraftTypeSearch) || string.IsNullOrEmpty(intersectionAirportSearch) || commonData == null) return;

        string typeKey = aircraftTypeSearch.ToUpper();
        string airportIcao = intersectionAirportSearch.ToUpper();

        Airport airport = commonData.AirportData.ReturnAirportByIcao(airportIcao);
        if (airport == null)
        {
            Debug.LogWarning($"[IntersectionsForAircraft] Airport '{airportIcao}' not found");
            return;
        }

        IntersectionManager manager = airport.airportInstance?.IntersectionManager;
        if (manager == null)
        {
            Debug.LogWarning($"[IntersectionsForAircraft] No IntersectionManager for '{airportIcao}' (airport not loaded?)");
            return;
        }

        float minTakeoff = commonData.AircraftTypes.ReturnMinRunwayLengthTakeoff(typeKey);
        int takeoffDistFeet = Mathf.CeilToInt(minTakeoff * 3.28084f);

        StringBuilder output = new StringBuilder();
        output.AppendLine($"[IntersectionsForAircraft] {typeKey} at {airportIcao} | takeoffReq={minTakeoff}m({takeoffDistFeet}ft)");

        if (airport.runwaysById == null || airport.runwaysById.Count == 0)
        {
            output.AppendLine("  No runways loaded");
            Debug.Log(output.ToString());
            return;
        }

        foreach (var kvp in airport.runwaysById)
        {
            if (!kvp.Value.isActiveDeparture) continue;

            string runway = kvp.Key;
            var intersections = manager.GetIntersections(runway);

            if (intersections.Count == 0)
            {
                output.AppendLine($"  RWY {runway}: no intersections");
                continue;
            }

            // Filter to usable intersections
            var usable = intersections.FindAll(p => p.RemainingLengthFeet >= takeoffDistFeet);

            output.Append($"  RWY {runway} ({kvp.Value.lengthFeet}ft): {intersections.Count} total, {usable.Count} usable | ");
            foreach (var p in intersections)
            {
                bool isUsable = p.RemainingLengthFeet >= takeoffDistFeet;
                output.Append($"{p.TaxiwayIcao}={p.RemainingLengthFeet}ft({p.FractionAlongRunway:P0}){(isUsable ? "OK" : "SHORT")} ");
            }
            output.AppendLine();
        }

        Debug.Log(output.ToString());
    }

    // ── Controller State Logger ──

    [SerializeField] private string controllerSearch = "";

    /// <summary>
    /// MCP server trigger: set this to a controller role (e.g. "approach")
    /// or callsign to trigger a controller log dump. Empty list is triggered
    /// by LogAllControllers instead.
    /// </summary>
    public string TriggerControllerStateLog
    {
        get => controllerSearch;
        set
        {
            controllerSearch = value;
            if (!string.IsNullOrEmpty(value))
            {
                Debugging.DebugAircraftStateLogger.LogControllerState(value);
            }
        }
    }

    private void LogControllerState()
    {
        if (string.IsNullOrEmpty(controllerSearch))
        {
            Debugging.DebugAircraftStateLogger.ListAllControllers();
            return;
        }
        Debugging.DebugAircraftStateLogger.LogControllerState(controllerSearch);
    }

    // ── Procedure State Logger ──

    [SerializeField] private string procedureSearch = "";

    /// <summary>
    /// MCP server trigger: set this to an airport ICAO or airport/runway to trigger
    /// a procedure log dump (SIDs, STARs, approaches).
    /// </summary>
    public string TriggerProcedureStateLog
    {
        get => procedureSearch;
        set
        {
            procedureSearch = value;
            if (!string.IsNullOrEmpty(value))
            {
                Debug.Log($"[DebugData] MCP trigger received for procedures: {value}");
                Debugging.DebugAircraftStateLogger.LogProcedureState(value);
            }
        }
    }

    private void LogProcedureState()
    {
        if (string.IsNullOrEmpty(procedureSearch))
        {
            UnityEngine.Debug.LogWarning("[DebugData] Please enter an airport ICAO or airport/runway (e.g. EGLL or EGLL/27L).");
            return;
        }
        Debugging.DebugAircraftStateLogger.LogProcedureState(procedureSearch);
    }

    // ── FAA Airspace Class Logger ──

    [SerializeField] private string usAirspaceSearch = "";

    /// <summary>
    /// MCP server trigger: set this to a US airport ICAO (or comma-separated
    /// list) to log the FAA airspace class at the airport and any
    /// procedure-derived airspace at its SIDs/STARs.
    /// </summary>
    public string TriggerUsAirspaceClassLog
    {
        get => usAirspaceSearch;
        set
        {
            usAirspaceSearch = value;
            if (!string.IsNullOrEmpty(value))
            {
                Debug.Log($"[DebugData] MCP trigger received for US airspace class: {value}");
                Debugging.DebugAircraftStateLogger.LogUsAirspaceClass(value);
            }
        }
    }

    private void LogUsAirspaceClass()
    {
        if (string.IsNullOrEmpty(usAirspaceSearch))
        {
            UnityEngine.Debug.LogWarning("[DebugData] Please enter a US airport ICAO (e.g. KADS) or a comma-separated list.");
            return;
        }
        Debugging.DebugAircraftStateLogger.LogUsAirspaceClass(usAirspaceSearch);
    }

    [SerializeField] private string nativeAnimatorTargetCallsign = "";

    private void AnimFlaps0() => Debugging.DebugNativeAnimatorTrigger.SetFlapsTarget(nativeAnimatorTargetCallsign, 0f);
    private void AnimFlaps25() => Debugging.DebugNativeAnimatorTrigger.SetFlapsTarget(nativeAnimatorTargetCallsign, 25f);
    private void AnimFlaps50() => Debugging.DebugNativeAnimatorTrigger.SetFlapsTarget(nativeAnimatorTargetCallsign, 50f);
    private void AnimFlaps100() => Debugging.DebugNativeAnimatorTrigger.SetFlapsTarget(nativeAnimatorTargetCallsign, 100f);

    private void AnimSpoilersOff() => Debugging.DebugNativeAnimatorTrigger.SetSpoilersTarget(nativeAnimatorTargetCallsign, 0f);
    private void AnimSpoilersOn() => Debugging.DebugNativeAnimatorTrigger.SetSpoilersTarget(nativeAnimatorTargetCallsign, 100f);

    private void AnimEngineStart() => Debugging.DebugNativeAnimatorTrigger.StartEngineStartup(nativeAnimatorTargetCallsign);
    private void AnimEngineShutdown() => Debugging.DebugNativeAnimatorTrigger.ShutdownEngines(nativeAnimatorTargetCallsign);
    private void AnimThrottleIdle() => Debugging.DebugNativeAnimatorTrigger.SetEnginePower(nativeAnimatorTargetCallsign, 25, 60);
    private void AnimThrottleTaxi() => Debugging.DebugNativeAnimatorTrigger.SetEnginePower(nativeAnimatorTargetCallsign, 40, 75);
    private void AnimThrottleClimb() => Debugging.DebugNativeAnimatorTrigger.SetEnginePower(nativeAnimatorTargetCallsign, 85, 95);
    private void AnimThrottleTakeoff() => Debugging.DebugNativeAnimatorTrigger.SetEnginePower(nativeAnimatorTargetCallsign, 100, 100);

    private void AnimThrottle10() => Debugging.DebugNativeAnimatorTrigger.SetThrottlePercent(nativeAnimatorTargetCallsign, 10);
    private void AnimThrottle20() => Debugging.DebugNativeAnimatorTrigger.SetThrottlePercent(nativeAnimatorTargetCallsign, 20);
    private void AnimThrottle30() => Debugging.DebugNativeAnimatorTrigger.SetThrottlePercent(nativeAnimatorTargetCallsign, 30);
    private void AnimThrottle40() => Debugging.DebugNativeAnimatorTrigger.SetThrottlePercent(nativeAnimatorTargetCallsign, 40);
    private void AnimThrottle50() => Debugging.DebugNativeAnimatorTrigger.SetThrottlePercent(nativeAnimatorTargetCallsign, 50);
    private void AnimThrottle60() => Debugging.DebugNativeAnimatorTrigger.SetThrottlePercent(nativeAnimatorTargetCallsign, 60);
    private void AnimThrottle70() => Debugging.DebugNativeAnimatorTrigger.SetThrottlePercent(nativeAnimatorTargetCallsign, 70);
    private void AnimThrottle80() => Debugging.DebugNativeAnimatorTrigger.SetThrottlePercent(nativeAnimatorTargetCallsign, 80);
    private void AnimThrottle90() => Debugging.DebugNativeAnimatorTrigger.SetThrottlePercent(nativeAnimatorTargetCallsign, 90);
    private void AnimThrottle100() => Debugging.DebugNativeAnimatorTrigger.SetThrottlePercent(nativeAnimatorTargetCallsign, 100);

    private void AnimReverserOff() => Debugging.DebugNativeAnimatorTrigger.SetReverserActive(nativeAnimatorTargetCallsign, false);
    private void AnimReverserOn() => Debugging.DebugNativeAnimatorTrigger.SetReverserActive(nativeAnimatorTargetCallsign, true);

    private void AnimGearForceAirborne() => Debugging.DebugNativeAnimatorTrigger.ForceNotOnGround(nativeAnimatorTargetCallsign);
    private void AnimGearForceOnGround() => Debugging.DebugNativeAnimatorTrigger.ForceOnGround(nativeAnimatorTargetCallsign);
    private void AnimGearUp() => Debugging.DebugNativeAnimatorTrigger.SetGear(nativeAnimatorTargetCallsign, false);
    private void AnimGearDown() => Debugging.DebugNativeAnimatorTrigger.SetGear(nativeAnimatorTargetCallsign, true);

    private void AnimNavOn() => Debugging.DebugNativeAnimatorTrigger.SetLight(nativeAnimatorTargetCallsign, "nav", true);
    private void AnimNavOff() => Debugging.DebugNativeAnimatorTrigger.SetLight(nativeAnimatorTargetCallsign, "nav", false);
    private void AnimBeaconOn() => Debugging.DebugNativeAnimatorTrigger.SetLight(nativeAnimatorTargetCallsign, "beacon", true);
    private void AnimBeaconOff() => Debugging.DebugNativeAnimatorTrigger.SetLight(nativeAnimatorTargetCallsign, "beacon", false);
    private void AnimLandingOn() => Debugging.DebugNativeAnimatorTrigger.SetLight(nativeAnimatorTargetCallsign, "landing", true);
    private void AnimLandingOff() => Debugging.DebugNativeAnimatorTrigger.SetLight(nativeAnimatorTargetCallsign, "landing", false);
    private void AnimTaxiOn() => Debugging.DebugNativeAnimatorTrigger.SetLight(nativeAnimatorTargetCallsign, "taxi", true);
    private void AnimTaxiOff() => Debugging.DebugNativeAnimatorTrigger.SetLight(nativeAnimatorTargetCallsign, "taxi", false);
    private void AnimStrobeOn() => Debugging.DebugNativeAnimatorTrigger.SetLight(nativeAnimatorTargetCallsign, "strobe", true);
    private void AnimStrobeOff() => Debugging.DebugNativeAnimatorTrigger.SetLight(nativeAnimatorTargetCallsign, "strobe", false);
    private void AnimAllLightsOn() => Debugging.DebugNativeAnimatorTrigger.SetAllLights(nativeAnimatorTargetCallsign, true);
    private void AnimAllLightsOff() => Debugging.DebugNativeAnimatorTrigger.SetAllLights(nativeAnimatorTargetCallsign, false);

    // ── STT Testing ──
    //
    // Whisper inference telemetry + live sample viewer.

    [SerializeField] private bool sttTelemetryEnabled = false;
    [SerializeField] private int sttMaxSamples = 100;
    [SerializeField] private bool sttVerboseStreamingLogs = false;

    private List<SttSample> SttSamples => SttTelemetry.Samples;

    private void DumpSttSamples()
    {
        SttTelemetry.DumpAllToConsole();
    }

    private void ClearSttSamples()
    {
        SttTelemetry.Clear();
        Debug.Log("[SttPerf] Samples cleared.");
    }

    private void PrintSttSummary()
    {
        Debug.Log(SttTelemetry.SummaryReport());
    }

    // The fields above are plain asset values; they are pushed on asset load (OnEnable)
    // so the configured MaxSamples cap and Enabled state apply before any recording happens.
    private void PushSttSettings()
    {
        SttTelemetry.Enabled = sttTelemetryEnabled;
        SttTelemetry.MaxSamples = sttMaxSamples;
        SttTelemetry.VerboseStreamingLogs = sttVerboseStreamingLogs;
    }

    private void OnEnable()
    {
        PushSttSettings();
    }

    public void LoadRouteLogFromPath(string path)
    {
        Debug.LogWarning("EditorRouteLogLoader is Editor-only. This method is unavailable in builds.");
    }

    private (List<Waypoint>, List<LogReplayPoint>) ParseWaypointsFromFile(string path)
    {
        List<Waypoint> wpts = new List<Waypoint>(2048);
        List<LogReplayPoint> pts = new List<LogReplayPoint>(2048);
        int id = 1;

        // Read all lines — StreamReader so very large files don't blow up memory
        foreach (var line in File.ReadLines(path))
        {
            var latLonMatch = LatLonAltRegex.Match(line);
            if (!latLonMatch.Success)
                continue;

            // Invariant parsing handles locales with comma decimal separators
            if (!TryParseInvariantDouble(latLonMatch.Groups["lat"].Value, out double lat) ||
                !TryParseInvariantDouble(latLonMatch.Groups["lon"].Value, out double lon) ||
                !TryParseInvariantDouble(latLonMatch.Groups["alt"].Value, out double alt))
                continue;

            if (alt == 0)
                continue;

            // Time (both logger formats). Prefer the per-frame [PlayerState] timestamp
            // over the "time:" line.
            string timeStr = null;
            var playerStateTime = PlayerStateTimeRegex.Match(line);
            if (playerStateTime.Success) { timeStr = playerStateTime.Groups["time"].Value.Trim(); }
            else { var t = TimeRegex.Match(line); if (t.Success) timeStr = t.Groups["time"].Value.Trim(); }

            // Optional motion
            float hdg = 0f;
            int spd = 0, gs = 0;
            var motionState = HdgSpdGsRegex.Match(line);
            if (motionState.Success)
            {
                float.TryParse(motionState.Groups["hdg"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out hdg);
                int.TryParse(motionState.Groups["spd"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out spd);
                int.TryParse(motionState.Groups["gs"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out gs);
            }

            var wpt = CreateWaypoint(id, lat, lon, alt, timeStr);
            id++;
            wpts.Add(wpt);
            pts.Add(new LogReplayPoint { lat = lat, lon = lon, alt = alt, hdg = hdg, spd = spd, gs = gs, timeStr = timeStr, waypoint = wpt });
        }

        return (wpts, pts);
    }

    private bool TryParseInvariantDouble(string s, out double value)
    {
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    private Waypoint CreateWaypoint(int id, double lat, double lon, double alt, string timeStr)
    {
        Waypoint waypoint = new Waypoint();

        WorldCoordinate worldCoordinate = new WorldCoordinate(lat, lon);
        var pos = new WorldPosition(worldCoordinate, commonData.PlayerData);
        waypoint.worldPos = pos;
        waypoint.plannedAlt = (int)alt;

        // Keep both original name and a readable name
        string nameId = $"Log_{timeStr}";
        waypoint.SetName(nameId, $"Log {id}", commonData);

        return waypoint;
    }

    // Regex to parse lat/lon/alt from the logger
    private readonly Regex LatLonAltRegex = new Regex(
        @"lat:\s*(?<lat>-?\d+(\.\d+)?),\s*lon:\s*(?<lon>-?\d+(\.\d+)?),\s*alt:\s*(?<alt>-?\d+(\.\d+)?)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    static readonly Regex HdgSpdGsRegex = new Regex(
        @"hdg:\s*(?<hdg>-?\d+(\.\d+)?),\s*spd:\s*(?<spd>\d+),\s*gs:\s*(?<gs>\d+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    static readonly Regex TimeRegex = new Regex(
        @"time:\s*(?:[A-Za-z]+\s+)?(?<time>\d{1,2}:\d{2}(?::\d{2})?)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // "[PlayerState] <callsign> HH:mm ..." — per-frame state timestamp
    static readonly Regex PlayerStateTimeRegex = new Regex(
        @"\[PlayerState\]\s+\w+\s+(?<time>\d{1,2}:\d{2})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public void SetCalculatedOps(string Ops)
    {
        calculatedOps = Ops;
    }
}
