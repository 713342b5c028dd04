using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Paths the program reads and writes, and values shared across it. Data that ships with the
/// program lives under the streaming assets folder, next to the simulator bridge that writes the
/// airport files and reads the server config; files the program generates at run time live under
/// the persistent data folder.
/// </summary>
public static class Constants
{
    #region Shipped data
    public static readonly string assetsPath = Application.dataPath;
    public static readonly string databaseFile = Application.streamingAssetsPath + "/Database/world.db";

    private static readonly string rawDataPath = Application.streamingAssetsPath + "/RawData/";
    public static readonly string rawAircraftPerformancePath = rawDataPath + "AircraftPerformance.json";
    public static readonly string rawAircraftLiveries2024Path = rawDataPath + "AircraftLiveries2024.json";
    public static readonly string rawAircraftLiveries2024BravoATGPath = rawDataPath + "AircraftLiveries2024BravoATG.json";
    public static readonly string rawAigMappingsPath = rawDataPath + "AigMappings.json";
    public static readonly string rawAircraftTypesPath = rawDataPath + "AircraftTypes.json";
    public static readonly string rawAirlinesPath = rawDataPath + "Airlines.json";
    public static readonly string rawOperatorsPath = rawDataPath + "Operators.json";
    public static readonly string rawAirportParkingPath = rawDataPath + "AirportParking.json";
    public static readonly string rawAirportsOpsPath = rawDataPath + "AirportsOps.json";
    public static readonly string rawAirportsTransAltsPath = rawDataPath + "AirportsTransAlts.json";
    public static readonly string rawRunwayThresholdLengthsPath = rawDataPath + "RunwayThresholdLengths.json";
    public static readonly string rawLiveryRegOverridesPath = rawDataPath + "livery_reg_overrides.json";
    public static readonly string rawTrafficRoutesPath = rawDataPath + "TrafficRoutes.csv";

    public static readonly string pronunciationTablePath = Application.streamingAssetsPath + "/CustomData/Pronunciation.csv";
    public static readonly string topAltsTablePath = Application.streamingAssetsPath + "/CustomData/TopAltitudes.csv";

    // Editor only: model folder scanned in place of the simulator's packages.
    public static readonly string trafficDebugModelsPath = assetsPath + "/Editor/TrafficModels";
    #endregion

    #region Shared with the simulator bridge
    public static readonly string serverConfigFilePath = Application.streamingAssetsPath + "/config.json";
    // Airport facility files the bridge writes, named <ICAO>.json and <ICAO>.traffic.json.
    public static readonly string generatedJsonAiportPath = Application.streamingAssetsPath + "/GeneratedAirports/";
    public static readonly string generatedJsonTrafficAiportPath = Application.streamingAssetsPath + "/GeneratedAirports/Traffic/";
    // Terrain tiles: downloaded by the bridge and read by GlobeReader from the same folder.
    public static readonly string terrainDonwloadPath = Application.streamingAssetsPath + "/Terrain";
    public static readonly string terrainDataPath = terrainDonwloadPath;
    #endregion

    #region Generated at run time
    private static readonly string speechPath = Application.persistentDataPath + "/";
    public static readonly string generatedSpeechPath = speechPath + "speech.mp3";
    public static readonly string generatedSpeechPathWav = speechPath + "speech.wav";
    public static readonly string generatedSpeechPathCom2 = speechPath + "speech_com2.mp3";
    // ATIS/AWOS broadcast written by the ATIS generator.
    public static readonly string generatedWavPath = speechPath + "atis.wav";
    #endregion

    #region Radio
    public const string radio1Off = "Off";
    public const string radio2Off = "Off";
    public const string nothingTuned = "Nothing Tuned";

    // Unanswered transmissions are repeated this many times before the controller gives up.
    public const int transmissionRepeatMax = 2;
    // Failed readbacks allowed before the controller moves on, unless a communication overrides it.
    public const int transmissionFailureCountMax = 3;
    #endregion

    #region Procedures
    // Approach types in order of preference when an approach is chosen for an arrival.
    public static readonly string[] ApproachOrder =
    {
        "ILS", "RNAV", "GPS", "LOCALIZER", "LDA", "SDF", "VORDME", "VOR", "NDBDME", "NDB", "LOCALIZER_BACK_COURSE",
    };

    // Routed arrivals without a STAR are handed onto the approach at the end of the route.
    public const bool EnableStageBNonStarArrival = true;
    #endregion

    #region Application
    // Frame rates offered in the options, by dropdown index (3, 60 fps, is the default).
    public static readonly int[] fpsTargets = { 24, 30, 45, 60, 75, 90, 120, 144 };

    // Build versions whose first start clears the saved preferences.
    public static readonly List<string> resetPlayerPrefsOnVersion = new List<string> { "1.0.0" };
    #endregion
}
