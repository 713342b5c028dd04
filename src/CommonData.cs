/*
 * Bundles, in one editor-created asset, serialized references to the program's shared data assets,
 * setting and state values, event channels and an active-aircraft runtime set. Each reference is a
 * read-only property whose backing field Unity serializes, so code holding this asset can reach
 * them without separate references. The only runtime logic is a timed flag.
 * BeginPlayerTransmissionConsumption stamps the current game time, and
 * IsPlayerTransmissionBeingConsumed then reads true for up to 15 seconds after that stamp.
 * EndPlayerTransmissionConsumption clears it sooner.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

using RalroFen;
using ATC;

/// <summary>
/// CreateAssetMenu adds this type to the editor's Create menu under the given path. Because every
/// setter is private, the references are filled in through the inspector on the created asset
/// rather than from code.
/// </summary>
[CreateAssetMenu (menuName = "TorriLio/Common Data")]
public class CommonData : ScriptableObject
{
    // Resources //
    [field: Header ("References")]

    [field: SerializeField]
    public VersionMasterAsset VersionMaster { get; private set; }
    /// <summary>
    /// Targeting the compiler-generated backing field with SerializeField lets Unity save and show
    /// the value in the inspector, while the public property stays read-only to other code.
    /// </summary>
    [field: SerializeField]
    public PlayerData PlayerData { get; private set; }
    [field: SerializeField]
    public AirportData AirportData { get; private set; }
    [field: SerializeField]
    public PhoneticAlphabet PhoneticAlphabet { get; private set; }
    [field: SerializeField]
    public SpeechTranscription SpeechTranscription { get; private set; }
    [field: SerializeField]
    public PlayerActionStack ActionStack { get; private set; }
    [field: SerializeField]
    public AirlineCodes AirlineCodes { get; private set; }
    [field: SerializeField]
    public AirlineExclusions AirlineExclusions { get; private set; }
    [field: SerializeField]
    public AigRegMapping AigRegistrationMapping { get; private set; }
    [field: SerializeField]
    public LiveryRegistrationOverrides LiveryRegistrationOverrides { get; private set; }
    [field: SerializeField]
    public AirlineOperators AirlineOperators { get; private set; }
    [field: SerializeField]
    public AirportOps AirportOps { get; private set; }
    [field: SerializeField]
    public AirportParking AirportParking { get; private set; }
    [field: SerializeField]
    public AirportTransLevels AirportTransLevels { get; private set; }
    [field: SerializeField]
    public AircraftTypes AircraftTypes { get; private set; }
    /// <summary>
    /// FormerlySerializedAs makes Unity load data saved under the backing-field name
    /// "&lt;LarsUnitData&gt;k__BackingField" into this property. Without it, assets stored under
    /// that name would come back with this reference empty.
    /// </summary>
    [field: FormerlySerializedAs ("<LarsUnitData>k__BackingField")]
    [field: SerializeField]
    public FisUnitData FisUnitData { get; private set; }
    [field: SerializeField]
    public VRPData VRPData { get; private set; }
    [field: SerializeField]
    public TrafficRoutes TrafficRoutes { get; private set; }
    [field: SerializeField]
    public AircraftLiveries2024 AircraftLiveries2024 { get; private set; }
    [field: SerializeField]
    public AircraftLiveries2024BravoATG AircraftLiveries2024BravoATG { get; private set; }
    [field: SerializeField]
    public RunwayThresholdLengths RunwayThresholdLengths { get; private set; }
    [field: SerializeField]
    public AircraftPerformance AircraftPerformance { get; private set; }
    [field: SerializeField]
    public ControllerVoices.ControllerCharacter ApplicationCharacter { get; private set; }
    [field: SerializeField]
    public ControllerVoices.AirlineCharacterMaster AirlineCharacterMaster { get; private set; }
    [field: SerializeField]
    public ControllerVoices.RegistrationPrefixVoiceMap RegistrationPrefixVoiceMap { get; private set; }
    [field: SerializeField]
    public ControllerVoices.AutoRespondCharacterSet AutoRespondCharacterSet { get; private set; }

    /// <summary>
    /// Settings here are references to separate value assets, not plain fields. Reading or changing
    /// one goes through that referenced asset, not through this object.
    /// </summary>
    [field: SerializeField]
    public BoolValue DynamicCopilotVoiceSetting { get; private set; }

    [field: SerializeField]
    public IntValue DynamicCopilotGenderSetting { get; private set; }
    [field: SerializeField]
    public IntValue VfrFallbackRegionSetting { get; private set; }

    // Events //
    [field: SerializeField]
    public ControllerVoiceRequestEvent OnControllerVoiceRequest { get; private set; }
    [field: SerializeField]
    public FrequencyManagement.ReturnControllerByCommEvent OnFrequencyRequestByComm { get; private set; }
    [field: SerializeField]
    public FrequencyManagement.ReturnCenterByCoordEvent OnReturnCenterByCoord { get; private set; }

    [field: SerializeField]
    public CustomUserDataAsset CustomUserDataAsset { get; private set; }

    [field: SerializeField]
    public StringEvent OnTryTuneRadio { get; private set; }
    [field: SerializeField]
    public ErrorEvent OnDisplayError { get; private set; }
    [field: SerializeField]
    public StringEvent OnDisplayWarning { get; private set; }
    [field: SerializeField]
    public PathGenerationEvent OnReturnVectorPath { get; private set; }
    [field: SerializeField]
    public VectorInstructions.AircraftVectorCalculatorParemeters VectorCalculatorPeremeters { get; private set; }
    [field: SerializeField]
    public VectorInstructions.TargetHeadingParameters TargetHeadingParameters { get; private set; }
    [field: SerializeField]
    public VectorInstructions.WindEstimatorParameters WindEstimatorParameters { get; private set; }
    [field: SerializeField]
    public DebugData DebugData { get; private set; }

    // States //
    [field: Header ("States")]

    [field: SerializeField]
    public BoolValue AutoRespond { get; private set; }
    [field: SerializeField]
    public BoolValue AutoTuneRadio { get; private set; }
    [field: SerializeField]
    public BoolValue SpeechPlaying { get; private set; }
    [field: SerializeField]
    public BoolValue AwaitingSpeech { get; private set; }
    [field: SerializeField]
    public BoolValue PushToTalkDown { get; private set; }
    [field: SerializeField]
    public BoolValue ErrorOccurredState { get; private set; }
    [field: SerializeField]
    public StringValue SimbriefId { get; private set; }
    [field: SerializeField]
    public StringValue CachedCPDLCMessage { get; private set; }
    [field: SerializeField]
    public Speech.SpeechStateAsset SpeechState { get; private set; }
    [field: SerializeField]
    public BoolValue MicDisabledState { get; private set; }
    [field: SerializeField]
    public BoolValue ApplicationReady { get; private set; }
    [field: SerializeField]
    public BoolValue LockSpeechFile { get; private set; }
    [field: SerializeField]
    public BoolValue LockMetarRegeneration { get; private set; }
    [field: SerializeField]
    public BoolValue GlobalMetarUpdating { get; private set; }
    [field: SerializeField]
    public BoolValue LockRunwayRegeneration { get; private set; }
    [field: SerializeField]
    public BoolValue PreferVaAirlines { get; private set; }
    [field: SerializeField]
    public BoolValue CockpitRadioControls { get; private set; }
    [field: SerializeField]
    public BoolValue IsFlightplanDownloaded { get; private set; }
    [field: SerializeField]
    public BoolValue IsFlightplanDownloading { get; private set; }
    [field: SerializeField]
    public BoolValue TrafficLoadingComplete { get; private set; }
    [field: SerializeField]
    public BoolValue TrafficReadyForSpawning { get; private set; }
    [field: SerializeField]
    public BoolValue AwaitingFrequencyClear { get; private set; }
    [field: SerializeField]
    public BoolValue SpeechPlayingIsPlayer { get; private set; }
    [field: SerializeField]
    public BoolValue SpeechTargetIsPlayer { get; private set; }
    [field: SerializeField]
    public BoolValue IsSimconnectEnababled { get; private set; }
    [field: SerializeField]
    public BoolValue IsRalroFenEnabled { get; private set; }

    /// <summary>
    /// IsAnyGsxEnabled below reads the last two of these four settings.
    /// </summary>
    [field: SerializeField]
    public BoolValue ShareDataAnalyticsSetting { get; private set; }
    [field: SerializeField]
    public BoolValue UseMS24GAModelsSetting { get; private set; }
    [field: SerializeField]
    public BoolValue GsxDepartureSetting { get; private set; }
    [field: SerializeField]
    public BoolValue GsxArrivalSetting { get; private set; }

    /// <summary>
    /// Time.time is never negative, so -1 marks no active consumption. NonSerialized keeps this
    /// field out of the saved asset, so the stamp is never written into it and the field starts at
    /// -1 when the object is constructed.
    /// </summary>
    [System.NonSerialized] private float playerTransmissionLockStart = -1f;
    /// <summary>
    /// Measured in seconds of Time.time, the same clock used for the stamp.
    /// </summary>
    private const float playerTransmissionLockTimeout = 15f;

    /// <summary>
    /// Evaluation short-circuits. When the departure setting is true, the arrival setting is not
    /// read.
    /// </summary>
    public bool IsAnyGsxEnabled => GsxDepartureSetting.Value || GsxArrivalSetting.Value;

    /// <summary>
    /// Both conditions must hold. For example, after a Begin call at Time.time 100, this reads true
    /// while the time is below 115. From 115 onward it reads false even if
    /// EndPlayerTransmissionConsumption was never called, so a missing End call cannot hold the
    /// flag on indefinitely.
    /// </summary>
    public bool IsPlayerTransmissionBeingConsumed =>
        playerTransmissionLockStart >= 0f &&
        (Time.time - playerTransmissionLockStart) < playerTransmissionLockTimeout;

    /// <summary>
    /// A second call before End restarts the 15-second window from the current time rather than
    /// adding to the one already running. A Begin at 100 followed by one at 110 keeps the flag true
    /// until 125.
    /// </summary>
    public void BeginPlayerTransmissionConsumption()
    {
        playerTransmissionLockStart = Time.time;
    }

    /// <summary>
    /// Restoring the -1 marker makes IsPlayerTransmissionBeingConsumed read false at once, whatever
    /// time has passed. Calling this when nothing is active leaves the state unchanged.
    /// </summary>
    public void EndPlayerTransmissionConsumption()
    {
        playerTransmissionLockStart = -1f;
    }

    [field: SerializeField]
    public TrafficLandingProfile LandingProfile { get; private set; }

    // Events //
    [field: Header ("Events")]

    [field: SerializeField]
    public SpeechTransmissionEvent OnGenerateSpeechRequest { get; private set; }
    /// <summary>
    /// VoidEvent assets carry no payload. Unlike the typed events around them, they only signal
    /// that something happened.
    /// </summary>
    [field: SerializeField]
    public VoidEvent OnNewPlayerTaxiReadback { get; private set; }
    [field: SerializeField]
    public VoidEvent OnResetSimbriefPanel { get; private set; }
    [field: SerializeField]
    public AirportAltitudeUpdateEvent OnAirportElevationUpdate { get; private set; }
    [field: SerializeField]
    public RunwayBacktrackGenerationEvent OnGenerateRunwayBacktrackPoints { get; private set; }

    // Runtime sets //
    [field: Header ("Runtime Sets")]

    [field: SerializeField]
    public ActiveAircraftRuntimeSet ActiveAircraftRuntimeSet { get; private set; }

    /// <summary>
    /// Header only labels the fields that follow in the inspector. It has no effect on
    /// serialization or runtime behaviour.
    /// </summary>
    [field: Header ("RALROFEN")]

    [field: SerializeField]
    public LLMRagDataAsset LLMRagDataAsset { get; private set; }

    [field: SerializeField]
    public LLMControllerPersonalityPromptPool LLMControllerPersonalityPromptPool { get; private set; }

    [field: Header ("Audio Bias")]

    [field: SerializeField]
    public AnimationCurve RadioVolumeBias { get; private set; }
}
