/*
 * Turns a speech transmission into radio audio. Its text runs through a chain of word conversions
 * and is rendered to a file by a premium or a local engine. The file is loaded back as a clip
 * through a web request and played with click, static, tone, chatter and aircraft background
 * layers. InvokeSpeechAudio is the entry point: it cancels any running routine and starts
 * InvokeSpeechAudioAsync, which runs GenerateSpeechFileAsync, then LoadAudioClipCoroutine, then
 * PlayAudioClip, with the isLoading flag linking the last two. State shared with other code lives
 * in value assets (speaking flags, awaiting flag, error flag, file lock), and most of it is
 * written only by the non-proxy, non-COM2 instance. AudioBucket keeps a pool of sources with at
 * most one tracked as active.
 */
using ControllerVoices;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UI;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace SpeechEngine
{
    public class SpeechGenerator : MonoBehaviour
    {
        // The main instance handles incoming transmissions; a COM2 instance may
        // exist alongside it, and COM2 transmissions are forwarded to it.
        private static bool localInitialized = false;
        /// <summary>
        /// Set in OnEnable by a COM2 instance and cleared in OnDisable only if it still points at
        /// that instance, so the most recently enabled COM2 instance receives forwarded requests.
        /// </summary>
        public static SpeechGenerator Com2Instance { get; private set; }

        // Basic and Local voices are the local-family qualities.
        public static bool IsLocalFamily(SpeechVoiceQuality quality)
        {
            return quality == SpeechVoiceQuality.Local || quality == SpeechVoiceQuality.Basic;
        }
        /// <summary>
        /// Captured from the inspector volume in Start, before any request can zero the tone, so a
        /// request with useAudioTone can restore the full level.
        /// </summary>
        private float toneMaxVolume;

        /// <summary>
        /// False from the start of a request until playback ends, an error path returns, or
        /// StopSpeechAudio runs; starts true so the first request is accepted.
        /// </summary>
        public bool IsReady { get; private set; } = true;
        private bool myFileLocked = false; // true when THIS instance has locked lockSpeechFile

        /// <summary>
        /// Each instance owns its own engine objects; the current voice quality picks one per
        /// request.
        /// </summary>
        private SpeechEnginePremium enginePremium = new SpeechEnginePremium();
        private SpeechEngineLocal engineLocal = new SpeechEngineLocal();

        /// <summary>
        /// Every assignment, true or false, re-evaluates all audio layers, so setting this is also
        /// how the static, tone, chatter and background sounds start and stop.
        /// </summary>
        public bool IsPlaying
        {
            get { return isPlaying; }
            set
            {
                // The voice quality that applies to the current transmission:
                // traffic uses the traffic setting, everything else the controller one.
                bool useEffectiveVoiceOff = ((currentTransmission != null
                    && currentTransmission.transmissionType == SpeechTransmission.TransmissionType.Traffic)
                        ? trafficVoiceQuality.speechVoiceQuality
                        : controllerVoiceQuality.speechVoiceQuality) == SpeechVoiceQuality.Off;

                isPlaying = value;

                // the proxy instance writes no global speech state
                if (!isProxy)
                {
                    speechPlaying.SetValue(value);
                }

                // every instance plays its own static / callout tone
                if (value && !staticSource.isPlaying && !useEffectiveVoiceOff)
                {
                    staticSource.Play();
                }
                else
                {
                    staticSource.Stop();
                }

                // Background chatter belongs to ATC transmissions only; the transmission chooses
                // which bucket source plays.
                if (
                    value
                    && currentTransmission != null
                    && currentTransmission.transmissionType == SpeechTransmission.TransmissionType.ATC
                    && !chatterBucket.IsPlaying
                    && !useEffectiveVoiceOff
                )
                {
                    chatterBucket.Play(currentTransmission.backgroundChatterIndex);
                }
                else
                {
                    chatterBucket.Stop();
                }

                if (value && !toneSource.isPlaying && !useEffectiveVoiceOff)
                {
                    toneSource.Play();
                }
                else
                {
                    toneSource.Stop();
                }

                // Everything below concerns only traffic transmissions that name a target
                // aircraft.
                if (currentTransmission == null)
                    return;

                if (currentTransmission.transmissionType != SpeechTransmission.TransmissionType.Traffic)
                    return;

                if (currentTransmission.targetAircraft == null)
                    return;

                Aircraft a = currentTransmission.targetAircraft;

                // An aircraft already in the map reuses its stored source. When voices are Off,
                // the else branch below also does nothing, so Add never sees a duplicate key.
                if (backgroundSourceByAircraft.ContainsKey(currentTransmission?.targetAircraft) && !useEffectiveVoiceOff)
                {
                    AudioSource clipSource = backgroundSourceByAircraft[currentTransmission.targetAircraft];

                    // Aircraft on the ground get no engine background, even if a source was stored
                    // earlier.
                    if (value && !clipSource.isPlaying && !a.AircraftData.IsOnGround)
                    {
                        clipSource.Play();
                    }
                    else
                    {
                        clipSource.Stop();
                    }
                }
                else
                {
                    if (value && !a.AircraftData.IsOnGround && !useEffectiveVoiceOff)
                    {
                        Aircraft.AircraftBackgroundType? backgroundType = currentTransmission?.targetAircraft?.ReturnBackgroundSfxType();
                        // A null background type becomes the enum's default value and goes through
                        // the switch like any other value; a type with no case leaves returnSource
                        // null and adds no entry.
                        Aircraft.AircraftBackgroundType backgroundTypeValue = backgroundType.GetValueOrDefault();
                        AudioSource returnSource = null;

                        switch (backgroundTypeValue)
                        {
                            case Aircraft.AircraftBackgroundType.LightProp:
                                returnSource = lightPropBucket.ReturnRandomSource();
                                backgroundSourceByAircraft.Add(currentTransmission.targetAircraft, returnSource);
                                break;

                            case Aircraft.AircraftBackgroundType.TurboProp:
                                returnSource = turboPropBucket.ReturnRandomSource();
                                backgroundSourceByAircraft.Add(currentTransmission.targetAircraft, returnSource);
                                break;

                            case Aircraft.AircraftBackgroundType.Jet:
                                returnSource = jetBucket.ReturnRandomSource();
                                backgroundSourceByAircraft.Add(currentTransmission.targetAircraft, returnSource);
                                break;
                        }

                        if (returnSource)
                        {
                            returnSource.Play();
                        }
                    }
                }
            }
        }

        public bool IsReadyAndNotPlaying
        {
            get
            {
                // True only between requests: not generating, not loading and not playing.
                return IsReady && !IsPlaying;
            }
        }
        /// <summary>
        /// Set and cleared by InvokeSpeechAudioAsync, and also cleared by StopSpeechAudio; Update
        /// uses it with IsPlaying to decide that the radio is idle.
        /// </summary>
        public bool IsRunningSpeechRoutine { get; private set; }
        public SpeechTransmission CurrentSpeechRequest { get; private set; }

        public bool isControllerVoiceLocal
        {
            get
            {
                return IsLocalFamily(controllerVoiceQuality.speechVoiceQuality);
            }
        }

        // --- Serialized fields ---
        [Space]
        [SerializeField]
        private List<AudioClip> staticClips = new List<AudioClip>();
        [SerializeField]
        private bool isProxy = false; // plays a forwarded transmission but writes no global speech state / UI

        // Which radio this instance voices. Set at spawn (ProjectMaster creates the
        // COM2 instance with Com2) before the first InvokeSpeechAudio.
        [Tooltip("Which radio this generator voices. The COM2 monitor instance (SpeechEngine_Com2, spawned by ProjectMaster) sets Com2 AND isProxy (no global speech-state/UI writes), routes its sources to the Comm2 mixer group, and writes its own output file.")]
        [SerializeField]
        private RadioChannel channel = RadioChannel.Com1;
        /// <summary>
        /// Receives each loaded clip. The previous clip is destroyed when it is replaced, and the
        /// local engine is also given this source when it is initialized.
        /// </summary>
        [Space]
        [SerializeField]
        private AudioSource playbackSource;
        [SerializeField]
        private AudioSource staticSource;
        [SerializeField]
        private AudioSource toneSource;
        /// <summary>
        /// Only its audioMixer is used, to set the exposed volume parameter for this instance's
        /// channel.
        /// </summary>
        [Tooltip("The channel's mixer group — Comm1 on the main instance, Comm2 on the monitor instance (field name is historical).")]
        [SerializeField]
        private AudioMixerGroup comm1Group;

        [Space]
        [SerializeField]
        private AudioSource sfx_clickStart;
        [SerializeField]
        private AudioSource sfx_clickEnd;
        /// <summary>
        /// Maps each aircraft to the background source first picked for it, so later traffic from
        /// the same aircraft keeps the same engine sound.
        /// </summary>
        private Dictionary<Aircraft, AudioSource> backgroundSourceByAircraft = new Dictionary<Aircraft, AudioSource>();
        [Space]
        [SerializeField]
        private AudioBucket chatterBucket;
        [SerializeField]
        private AudioBucket lightPropBucket;
        [SerializeField]
        private AudioBucket turboPropBucket;
        [SerializeField]
        private AudioBucket jetBucket;

        [Space]
        [SerializeField]
        private SpeechTransmissionEvent onGenerateSpeechRequest;
        [SerializeField]
        private SessionInformationAsset sessionAsset;

        [Space]
        [SerializeField]
        private CommonData commonData;
        [SerializeField]
        private VoiceQualityValue controllerVoiceQuality;
        [SerializeField]
        private VoiceQualityValue trafficVoiceQuality;
        [SerializeField]
        private BoolValue voicesEnabledSetting;
        [SerializeField]
        private BoolValue speechPlaying;
        [SerializeField]
        private BoolValue speechPlayingIsPlayer;
        [SerializeField]
        private BoolValue speechTargetIsPlayer;
        [SerializeField]
        private TransmissionValue transmittionTarget;
        /// <summary>
        /// Set to true when conversion starts and to false after loading, on error or on stop; only
        /// non-proxy instances write it.
        /// </summary>
        [SerializeField]
        private BoolValue awaitingSpeech;
        /// <summary>
        /// Passed to the engine and set by LoadAudioClipCoroutine. GenerateSpeechFileAsync reads it
        /// after each stage to decide whether to abort.
        /// </summary>
        [SerializeField]
        private BoolValue speechError;
        /// <summary>
        /// Passed to the engine during conversion and released here on error, on preemption and on
        /// stop.
        /// </summary>
        [SerializeField]
        private BoolValue lockSpeechFile;
        [SerializeField]
        private IntEvent onSetSnapshotIndex;
        [SerializeField]
        private IntValue characterCounter;
        [SerializeField]
        private BoolValue radioDegredationSetting;
        [SerializeField]
        private VoidEvent onSetHeadsetSnapshot;
        [SerializeField]
        private PlayerData playerData;

        [SerializeField]
        private VoidEvent onStopAllSpeechAndReset;

        [Space]
        [SerializeField]
        private LogEvent onLogCommunication;
        [SerializeField]
        private ErrorEvent onDisplayError;

        /// <summary>
        /// Read by the IsPlaying setter to choose the voice quality and the layers. It is set when
        /// generation begins and cleared on the Off, error and premium completion paths and in
        /// StopSpeechAudio.
        /// </summary>
        private SpeechTransmission currentTransmission;
        private Coroutine activeSpeechRoutine;
        /// <summary>
        /// Handshake flag: LoadAudioClipCoroutine holds it true while fetching and decoding, and
        /// PlayAudioClip waits until it is false.
        /// </summary>
        private bool isLoading = false;
        /// <summary>
        /// True only for the duration of StopSpeechAudio; LoadAudioClipCoroutine checks it after
        /// each wait so it can stop early.
        /// </summary>
        private bool stopRequested = false;
        private bool isPlaying = false;
        /// <summary>
        /// Per-instance counts of premium characters, split between player requests and all other
        /// requests.
        /// </summary>
        private int characterCount = 0;
        private int aiCharacterCount = 0;

        /// <summary>
        /// Inspector inputs used only by TestAudio and TestAllAudios to build a transmission by
        /// hand.
        /// </summary>
        [Multiline(3)]
        [SerializeField]
        private string testString;
        [SerializeField]
        private ControllerVoices.ControllerCharacter character;
        /// <summary>
        /// Indexes staticClips, so it must stay within that list's length.
        /// </summary>
        [Range(0, 6)]
        [SerializeField]
        private int staticIndex = 0;
        [Range(0, 4)]
        [SerializeField]
        private int snapshotIndex = 0;
        [SerializeField]
        private bool useAudioTone;
        [SerializeField]
        private SpeechTransmission.TransmissionType transmissionType;
        [SerializeField]
        private WorldCoordinate worldCoord;
        [SerializeField]
        private float radioStrengthMiles;
        [SerializeField]
        private List<ControllerVoices.ControllerCharacter> testCharacters = new List<ControllerVoices.ControllerCharacter>();

        /// <summary>
        /// Runs every frame: it stops any layer left playing once the instance is idle, then sets
        /// the channel's mixer volume from the player's radio state.
        /// </summary>
        private void Update()
        {
            if (!IsPlaying && !IsRunningSpeechRoutine)
            {
                if (staticSource.isPlaying)
                    staticSource.Stop();

                if (toneSource.isPlaying)
                    toneSource.Stop();

                if (chatterBucket.IsPlaying)
                    chatterBucket.Stop();
            }

            // radio on + receive + volume gate the channel mixer group
            // (Comm1 on the main instance, Comm2 on the monitor instance).
            string channelVolumeParameter = channel == RadioChannel.Com2 ? "Comm2_Volume" : "Comm1_Volume";
            bool channelOn = channel == RadioChannel.Com2 ? (playerData.comm2On && playerData.comm2Receive) : (playerData.comm1On && playerData.comm1Receive);
            float channelVolume = channel == RadioChannel.Com2 ? playerData.comm2Vol : playerData.comm1Vol;
            // The parameter name chosen above follows the channel, so a COM2 instance never
            // changes the Comm1 level.
            if (!commonData.CockpitRadioControls.Value)
            {
                // cockpit radio controls disabled: the radio has no effect on volume
                comm1Group.audioMixer.SetFloat(channelVolumeParameter, 1.0f);
            }
            else if (!channelOn)
            {
                // radio off / receive off: mute the mixer group
                comm1Group.audioMixer.SetFloat(channelVolumeParameter, -80);
            }
            else
            {
                // Worked example: a radio volume of 0.5 with a bias curve returning 0.5 gives
                // Lerp(-50, 1, 0.5) = -24.5 dB; volumes above 1 clamp to 1 before the curve.
                float volume = Mathf.Clamp01(channelVolume);
                float biasedVolume = commonData.RadioVolumeBias.Evaluate(volume);
                float v = Mathf.Lerp(-50f, 1f, biasedVolume);
                comm1Group.audioMixer.SetFloat(channelVolumeParameter, v);
            }
        }

        /// <summary>
        /// Subscriptions here are paired with removals in OnDisable so that re-enabling the object
        /// never registers a handler twice.
        /// </summary>
        private void OnEnable()
        {
            VoiceAssignmentLogger.RegisterQualitySettings(controllerVoiceQuality, trafficVoiceQuality);

            // publish the secondary-channel engine instance
            if (channel == RadioChannel.Com2)
                Com2Instance = this;

            // A proxy subscribes to nothing and plays only what the main instance forwards through
            // Com2Instance.
            if (isProxy)
                return;

            onGenerateSpeechRequest.OnEvent += InvokeSpeechAudio;
            onStopAllSpeechAndReset.OnEvent += StopSpeechAudio;
        }

        private void OnDisable()
        {
            if (staticSource != null && staticSource.isPlaying)
                staticSource.Stop();

            if (toneSource != null && toneSource.isPlaying)
                toneSource.Stop();

            if (chatterBucket != null && chatterBucket.IsPlaying)
                 chatterBucket.Stop();

            if (Com2Instance == this)
                Com2Instance = null;

            if (isProxy)
                return;

            onGenerateSpeechRequest.OnEvent -= InvokeSpeechAudio;
            onStopAllSpeechAndReset.OnEvent -= StopSpeechAudio;
        }

        /// <summary>
        /// Initializes the local engine up front, so a local request does not have to initialize it
        /// mid-request.
        /// </summary>
        private void Start()
        {
            InitializeSpeechEngineLocal();
            characterCount = 0;
            toneMaxVolume = toneSource.volume;
        }

        /// <summary>
        /// Deletes the default COM1 output file, and only in the editor.
        /// </summary>
        private void OnDestroy()
        {
            if (isProxy)
                return; // never own the shared generated-speech file
            if (!Application.isEditor)
                return; // only the editor clears the generated-speech file

            File.Delete(Constants.generatedSpeechPath);
        }

        /// <summary>
        /// Checks run in a fixed order: channel routing, the global voices switch, the no-speech
        /// flag, then preemption of any running request.
        /// </summary>
        public void InvokeSpeechAudio(SpeechTransmission speechRequest)
        {
            // A COM2 transmission reaching the main instance is handed to the
            // COM2 instance, if one exists; the main instance never plays it.
            if (speechRequest.channel == RadioChannel.Com2 && channel == RadioChannel.Com1)
            {
                if (Com2Instance != null)
                {
                    Com2Instance.InvokeSpeechAudio(speechRequest); // forward to the live twin
                }
                return;
            }

            // With voices disabled, the transcript is logged only when requested, whereas
            // doNotGenerateSpeech below always logs it.
            if (!voicesEnabledSetting.Value)
            {
                if (speechRequest.postAsTranscription)
                {
                    LogCommunication(speechRequest);
                }
                return;
            }

            if (speechRequest.doNotGenerateSpeech)
            {
                LogCommunication(speechRequest);
                return;
            }

            // An empty output path means generate and play. A supplied path means write the file
            // there without playing it.
            bool playSpeech = string.IsNullOrEmpty(speechRequest.outputFileToPath);

            // A new request preempts the running one: playback stops, layers stop through the
            // IsPlaying setter, and the file lock is released only if this instance took it.
            if (IsRunningSpeechRoutine && activeSpeechRoutine != null)
            {
                StopCoroutine(activeSpeechRoutine);
                playbackSource.Stop();
                IsPlaying = false;
                isLoading = false;
                if (!isProxy)
                    awaitingSpeech.SetValue(false);
                if (myFileLocked)
                {
                    lockSpeechFile.SetValue(false);
                    myFileLocked = false;
                }
            }

            // The handle is kept so the next request can cancel this routine.
            activeSpeechRoutine = StartCoroutine(InvokeSpeechAudioAsync(speechRequest, playSpeech, speechRequest.outputFileToPath));
        }

        /// <summary>
        /// Public, so callers can also run generation directly, for example with playSpeech false
        /// to produce a file without playback.
        /// </summary>
        public IEnumerator InvokeSpeechAudioAsync(SpeechTransmission speechRequest, bool playSpeech = true, string overrideAudioPath = "")
        {
            IsRunningSpeechRoutine = true;
            CurrentSpeechRequest = speechRequest;
            IsReady = false;
            // Assigning false here stops any layers still running from a previous request before
            // the new one is set up.
            IsPlaying = false;

            // Each channel writes its own generated-speech file unless the caller
            // supplies an output path.
            string comm2DefaultPath = (channel == RadioChannel.Com2) ? Constants.generatedSpeechPathCom2 : Constants.generatedSpeechPath;
            // Example: a COM2 instance with no override writes to generatedSpeechPathCom2, so the
            // two radios never share a default file.
            string audioPath = string.IsNullOrEmpty(overrideAudioPath) ? comm2DefaultPath : overrideAudioPath;
            // Runs as a nested iterator inside this coroutine. The flags below are cleared only
            // after generation and playback finish, or after any early yield break in the
            // generator.
            yield return GenerateSpeechFileAsync(speechRequest, playSpeech, audioPath);

            CurrentSpeechRequest = null;
            IsRunningSpeechRoutine = false;
        }

        private IEnumerator GenerateSpeechFileAsync(SpeechTransmission speechRequest, bool playFileOnCreation, string audioPath)
        {
            // Empty speak text is a no-op: the instance becomes ready at once and nothing is
            // logged.
            if (string.IsNullOrEmpty(speechRequest.textSpeakPhrase.speak))
            {
                IsReady = true;
                yield break;
            }

            // Set before any IsPlaying assignment in this request, so the setter picks the layers
            // for this transmission.
            currentTransmission = speechRequest;
            string inputSpeech = speechRequest.textSpeakPhrase.speak;
            ControllerCharacter character = speechRequest.character;
            bool isPlayerRequest = speechRequest.transmissionType == SpeechTransmission.TransmissionType.Player;
            float speechSpeedBoost = speechRequest.speedBoost;

            bool isSecondaryChannel = channel == RadioChannel.Com2;

            // the shared SO speech state + transmittion target belong to the
            // controller (main) radio; a COM2 instance must not overwrite them
            if (!isSecondaryChannel)
            {
                speechPlayingIsPlayer.SetValue(isPlayerRequest);
                speechTargetIsPlayer.SetValue(speechRequest.isSpeakingToPlayer);

                // Player transmissions leave the transmission target unchanged; ATC and traffic
                // are always tagged with Com1.
                if (speechRequest.transmissionType == SpeechTransmission.TransmissionType.ATC)
                {
                    transmittionTarget.SetValue(TransmissionValue.TransmissionType.Atc, RadioChannel.Com1);
                }
                else if (speechRequest.transmissionType != SpeechTransmission.TransmissionType.Player)
                {
                    transmittionTarget.SetValue(TransmissionValue.TransmissionType.Traffic, RadioChannel.Com1);
                }
            }

            SpeechEngine engine;

            // Index 0 mutes the static and keeps the previous clip. Any other index scales static
            // by distance: at 10 miles with a 40-mile range the volume is min(10, 40) / 40 = 0.25,
            // and at 60 miles it is 40 / 40 = 1.
            if (speechRequest.staticIntensityIndex == 0)
            {
                staticSource.volume = 0.0f;
            }
            else
            {
                WorldCoordinate playerWorldCoords = playerData.PlayerWorldCoord;
                WorldCoordinate speakerWorldCoords = speechRequest.worldCoord;
                if (radioDegredationSetting.Value)
                {
                    float worldDistance = TransformUtilities.WorldCoordDistanceMilesFloat(playerWorldCoords, speakerWorldCoords);
                    float radioStrength = speechRequest.radioStrengthMiles;
                    float normalizedValue = Mathf.Min(worldDistance, radioStrength) / radioStrength;
                    float clampedNormalizedValue = Mathf.Clamp01(normalizedValue);
                    staticSource.volume = clampedNormalizedValue;
                }
                else
                {
                    staticSource.volume = 0;
                }
                staticSource.clip = staticClips[speechRequest.staticIntensityIndex];
            }

            // The tone source's volume is zeroed rather than stopped, because the IsPlaying setter
            // always starts it.
            if (speechRequest.useAudioTone)
            {
                toneSource.volume = toneMaxVolume;
            }
            else
            {
                toneSource.volume = 0;
            }

            SpeechVoiceQuality useQuality =
                speechRequest.transmissionType == SpeechTransmission.TransmissionType.Traffic
                ? trafficVoiceQuality.speechVoiceQuality
                : controllerVoiceQuality.speechVoiceQuality;

            // This fallback happens before the text conversions, so a session without remaining
            // time also gets local punctuation handling and respellings.
            if (useQuality == SpeechVoiceQuality.Premium && sessionAsset.HasNoTimeRemaining)
            {
                useQuality = SpeechVoiceQuality.Local;
            }

            // Each conversion takes the previous one's output; only the punctuation step and the
            // respelling step depend on the voice family.
            inputSpeech = WordConverter.ConvertAirframeNamesToSpoken(inputSpeech, commonData);
            inputSpeech = WordConverter.ConvertAirframeTypeToSpoken(inputSpeech);
            inputSpeech = WordConverter.ConvertNumericsToWords(inputSpeech, speechRequest.speaksTree);
            inputSpeech = WordConverter.ConvertFullStringNouns(inputSpeech, commonData);
            inputSpeech = WordConverter.RemovePunctuationAnomalies(inputSpeech, IsLocalFamily(useQuality));
            inputSpeech = WordConverter.RemoveNameAnomalies(inputSpeech);
            inputSpeech = WordConverter.ConvertAbbreviationsToPhonetic(inputSpeech);
            // Local voices get pronunciation respellings.
            if (IsLocalFamily(useQuality))
            {
                inputSpeech = WordConverter.ApplyLocalVoiceRespellings(inputSpeech);
            }
            inputSpeech = inputSpeech.ToLower();

            // A character without a premium voice falls back to the local engine.
            if (useQuality == SpeechVoiceQuality.Premium && !character.HasPremium)
            {
                useQuality = SpeechVoiceQuality.Local;
            }

            switch (useQuality)
            {
                // The quality reaches Off only through the settings, so the IsPlaying setter keeps
                // every layer silent during this one-second window.
                case SpeechVoiceQuality.Off:
                    if (speechRequest.postAsTranscription)
                    {
                        LogCommunication(speechRequest);
                    }

                    IsPlaying = true;
                    // while muted, the radio stays busy for a simulated playback window
                    IsReady = false;
                    yield return new WaitForSeconds(1.0f);
                    IsPlaying = false;
                    IsReady = true;
                    currentTransmission = null;
                    yield break;

                case SpeechVoiceQuality.Premium:
                    engine = enginePremium;
                    break;

                // The local engine writes WAV, so for example a path ending in speech.mp3 becomes
                // speech.wav; a path without .mp3 is left as it is.
                default: // SpeechVoiceQuality.Basic and .Local
                    if (!localInitialized)
                    {
                        InitializeSpeechEngineLocal();
                    }

                    engine = engineLocal;
                    audioPath = audioPath.Replace(".mp3", ".wav");
                    break;
            }

            if (!isProxy)
            {
                awaitingSpeech.SetValue(true);
            }

            // The lock is marked as owned before conversion starts, so preemption or a stop during
            // conversion releases it.
            engine.SelectVoice(character, commonData);
            myFileLocked = true;

            // The engine reports failure through speechError and manages lockSpeechFile; this
            // coroutine reads both afterwards.
            yield return engine.ConvertTextToSpeechAsync(inputSpeech, audioPath, onDisplayError, speechError, lockSpeechFile, speechSpeedBoost, speechRequest.characterLocalIndex);

            // After a successful conversion this instance no longer counts the lock as its own.
            if (!speechError.Value)
            {
                myFileLocked = false;
            }

            // The transcript is logged after conversion but before loading and playback, whether
            // or not conversion failed.
            if (speechRequest.postAsTranscription)
            {
                LogCommunication(speechRequest);
            }

            // On a conversion error the request ends here: the lock and flags are reset and
            // nothing is loaded or played.
            if (speechError.Value)
            {
                lockSpeechFile.SetValue(false);
                myFileLocked = false;
                speechPlayingIsPlayer.SetValue(false);
                speechTargetIsPlayer.SetValue(false);
                IsReady = true;
                if (!isProxy)
                {
                    awaitingSpeech.SetValue(false);
                }
                currentTransmission = null;
                yield break;
            }

            // The file type must match the engine's output: WAV for the local family and MPEG for
            // premium. This waits until the load coroutine finishes.
            yield return StartCoroutine(LoadAudioClipCoroutine(audioPath, IsLocalFamily(useQuality) ? AudioType.WAV : AudioType.MPEG));

            if (!isProxy)
            {
                awaitingSpeech.SetValue(false);
            }

            // Loading sets speechError when the request fails or the decode times out.
            if (speechError.Value)
            {
                if (!isSecondaryChannel)
                {
                    speechPlayingIsPlayer.SetValue(false);
                    speechTargetIsPlayer.SetValue(false);
                }
                IsReady = true;
                currentTransmission = null;
                yield break;
            }

            if (isPlayerRequest)
            {
                onSetHeadsetSnapshot.Invoke();
            }
            else if (!isProxy)
            {
                // the shared master snapshot index belongs to the controller instance
                onSetSnapshotIndex.Invoke(speechRequest.snapshotIndex);
            }

            if (isPlayerRequest)
            {
                EventLogger.Log($"[VoiceName] Key: {character.name}, Snapshot: {speechRequest.snapshotIndex}", false);
            }

            // When playback is skipped, the clip is still left on playbackSource.
            if (playFileOnCreation)
            {
                yield return PlayAudioClip();
            }

            // a COM2 instance leaves the shared player-speaking state to the controller radio
            if (!isSecondaryChannel)
            {
                speechPlayingIsPlayer.SetValue(false);
                speechTargetIsPlayer.SetValue(false);
            }

            // Only premium requests are counted, using the length of the converted, lowercased
            // text; for example, "cleared to land" adds 15.
            if (useQuality == SpeechVoiceQuality.Premium)
            {
                if (isPlayerRequest)
                {
                    characterCount += inputSpeech.Length;
                    EventLogger.Log("Total characters sent to Service: " + characterCount, false);
                }
                else
                {
                    aiCharacterCount += inputSpeech.Length;
                    EventLogger.Log("Total AI characters sent to Service: " + aiCharacterCount, false);
                }

                characterCounter.SetValue(characterCounter.Value + inputSpeech.Length);

                currentTransmission = null;
            }
        }

        /// <summary>
        /// StopAllCoroutines ends every coroutine on this component, including an in-progress load
        /// and TestAllAudiosAsync.
        /// </summary>
        public void StopSpeechAudio()
        {
            stopRequested = true;

            // The lock is released through commonData's lock asset, and also after an error even
            // if this instance no longer owned it.
            if (myFileLocked || speechError.Value)
            {
                commonData.LockSpeechFile.SetValue(false);
            }

            StopAllCoroutines();
            activeSpeechRoutine = null;
            playbackSource.Stop();
            // Setting IsPlaying to false also stops the static, tone, chatter and background
            // layers through the setter.
            IsPlaying = false;
            IsReady = true;
            isLoading = false;
            myFileLocked = false;
            if (!isProxy)
            {
                awaitingSpeech.SetValue(false);
            }

            // only the controller-radio instance owns the shared player-speaking flag
            if (channel != RadioChannel.Com2)
            {
                speechPlayingIsPlayer.SetValue(false);
                speechTargetIsPlayer.SetValue(false);
            }
            IsRunningSpeechRoutine = false;
            CurrentSpeechRequest = null;
            currentTransmission = null;
            stopRequested = false;
        }

        private void LogCommunication(SpeechTransmission speechRequest)
        {
            // a transmission that addresses the player's aircraft
            bool _toPlayer = speechRequest.targetAircraft != null
                             && commonData.PlayerData.playerAircraft != null
                             && commonData.PlayerData.playerAircraft == speechRequest.targetAircraft;

            // the COM2 instance prefixes its log line so the two radios
            // can be told apart
            string logText = channel == RadioChannel.Com2 ? "[COM2] " + speechRequest.textSpeakPhrase.text : speechRequest.textSpeakPhrase.text;
            onLogCommunication.Invoke(logText, speechRequest.logType, _toPlayer);
        }

        /// <summary>
        /// Waits for any load to finish. It then starts the layers, the start click and the speech
        /// together, polls each frame until the speech ends, and plays the end click before marking
        /// the instance ready.
        /// </summary>
        private IEnumerator PlayAudioClip()
        {
            IsPlaying = false;

            while (isLoading)
            {
                yield return null;
            }

            IsPlaying = true;
            sfx_clickStart.Play();
            playbackSource.Play();

            while (playbackSource.isPlaying)
            {
                yield return null;
            }

            sfx_clickEnd.Play();
            IsPlaying = false;
            IsReady = true;
        }

        /// <summary>
        /// Fetches the generated file as a clip, then waits for it to decode. Every exit path
        /// clears isLoading so PlayAudioClip cannot wait forever.
        /// </summary>
        private IEnumerator LoadAudioClipCoroutine(string audioPath, AudioType fType)
        {
            isLoading = true;

            // The using block disposes the request on every exit, including the early yield
            // breaks.
            using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(audioPath, fType))
            {
                yield return www.SendWebRequest();

                if (stopRequested)
                {
                    isLoading = false;
                    yield break;
                }

                if (www.result != UnityWebRequest.Result.Success)
                {
                    EventLogger.LogError($"[SpeechGenerator] LoadAudioClip failed: {www.error}");
                    speechError.SetValue(true);
                    onDisplayError.Invoke("An error occurred contacting the speech service. TorriLio may not work as expected.", false, false);
                    isLoading = false;
                    yield break;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(www);
                float loadStart = Time.time;

                // Decoding has a five-second limit measured in game time: a load that starts at
                // 12.0 and is still running after 17.0 is abandoned and counted as an error.
                while (clip.loadState == AudioDataLoadState.Loading)
                {
                    if (stopRequested)
                    {
                        Destroy(clip);
                        isLoading = false;
                        yield break;
                    }
                    if (Time.time - loadStart > 5f)
                    {
                        EventLogger.LogError("[SpeechGenerator] AudioClip load timeout");
                        Destroy(clip);
                        speechError.SetValue(true);
                        isLoading = false;
                        yield break;
                    }
                    yield return null;
                }

                // The old clip is destroyed before it is replaced so that clips from earlier
                // requests do not build up.
                if (clip != null)
                {
                    if (playbackSource.clip != null)
                    {
                        Destroy(playbackSource.clip);
                    }
                    playbackSource.clip = clip;
                }

                isLoading = false;
            }
        }

        /// <summary>
        /// Called from Start of every instance and lazily by local requests; the engine sees the
        /// first-use flag as true only once across all instances.
        /// </summary>
        private void InitializeSpeechEngineLocal()
        {
            engineLocal.InitializeSpeechEngineLocal(playbackSource, !localInitialized);
            localInitialized = true;
        }

        /// <summary>
        /// Puts the test transmission at the player's position. The distance is then zero, so
        /// static volume becomes min(0, r) / r = 0.
        /// </summary>
        private void CopyPlayerWorldCoord()
        {
            worldCoord = playerData.PlayerWorldCoord;
        }

        /// <summary>
        /// Builds a transmission from the inspector test fields and sends it through the normal
        /// entry point, so routing and voice settings apply as for real traffic.
        /// </summary>
        private void TestAudio()
        {
            SpeechTransmission transmission = new SpeechTransmission(new TextSpeakPhrase(testString), transmissionType, character, 0, TransmissionLogType.Player, snapshotIndex, worldCoord, radioStrengthMiles, true);
            transmission.staticIntensityIndex = staticIndex;
            transmission.useAudioTone = useAudioTone;
            InvokeSpeechAudio(transmission);
        }

        private void TestAllAudios()
        {
            StartCoroutine(TestAllAudiosAsync());
        }

        /// <summary>
        /// Sends one request per test character every two seconds; a request still running when the
        /// next one arrives is preempted by InvokeSpeechAudio.
        /// </summary>
        private IEnumerator TestAllAudiosAsync()
        {
            for (int i = 0; i < testCharacters.Count; i++)
            {
                TextSpeakPhrase tp = new TextSpeakPhrase(testString);
                ControllerCharacter ac = testCharacters[i];

                SpeechTransmission transmission = new SpeechTransmission(tp, transmissionType, ac, ac.LocalVoiceIndex, TransmissionLogType.Player, snapshotIndex, worldCoord, radioStrengthMiles, true);
                transmission.staticIntensityIndex = staticIndex;
                transmission.useAudioTone = useAudioTone;
                InvokeSpeechAudio(transmission);

                yield return new WaitForSeconds(2.0f);
            }
        }

        /// <summary>
        /// Off is 0, so a default-initialized value means voices are off.
        /// </summary>
        public enum SpeechVoiceQuality
        {
            Off = 0,
            Basic = 1,
            Premium = 2,
            Local = 3,
        }
    }

    /// <summary>
    /// A pool of sources in which only the source chosen by Play is tracked; sources handed out by
    /// ReturnRandomSource are not tracked.
    /// </summary>
    [System.Serializable]
    public class AudioBucket
    {
        [SerializeField]
        private List<AudioSource> sfxSources = new List<AudioSource>();

        private AudioSource activeSource;

        public bool IsPlaying
        {
            get
            {
                // Becomes false as soon as the active source finishes, even though Stop has not
                // cleared it.
                return activeSource != null && activeSource.isPlaying;
            }
        }

        /// <summary>
        /// While the active source is still playing, the call is ignored and its index is dropped;
        /// otherwise the source at index, which must be valid, becomes active.
        /// </summary>
        public void Play(int index)
        {
            if (activeSource != null && activeSource.isPlaying)
            {
                return;
            }
            else
            {
                activeSource = sfxSources[index];
                activeSource.Play();
            }
        }

        /// <summary>
        /// Clearing activeSource lets the next Play pick any index again.
        /// </summary>
        public void Stop()
        {
            if (activeSource == null)
            {
                return;
            }
            else
            {
                activeSource.Stop();
                activeSource = null;
            }
        }

        public AudioSource ReturnRandomSource()
        {
            // Random.Range with ints excludes the upper bound, so any element can be returned; the
            // list must not be empty.
            return sfxSources[UnityEngine.Random.Range(0, sfxSources.Count)];
        }
    }
}
