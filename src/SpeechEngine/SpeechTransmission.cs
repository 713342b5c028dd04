/*
 * Holds everything needed to voice and present one radio transmission: the phrase, the kind of
 * speaker, the voice character, the log type, and position and signal strength for radio
 * rendering, plus flags such as whether to post a transcription or skip speech generation. It is a
 * mutable bag of public fields filled by a single constructor.
 */
using UnityEngine;

namespace SpeechEngine
{
    public class SpeechTransmission
    {
        public enum TransmissionType
        {
            ATIS,
            Player,
            ATC,
            Traffic
        }

        public TextSpeakPhrase textSpeakPhrase;
        public TransmissionType transmissionType;
        // Type of controller if speaking as ATC. Player Controller needs not be defined.
        public ControllerVoices.ControllerCharacter character;
        public int characterLocalIndex;
        // Used to colour transcription and log incoming/outgoing chatter.
        public UI.TransmissionLogType logType;
        // Should this chatter be written as a transcription of the radio.
        public bool postAsTranscription;
        public string outputFileToPath;
        public int staticIntensityIndex;
        // For radio rendering
        public WorldCoordinate worldCoord;
        public float radioStrengthMiles;
        public bool speaksTree;
        public bool useAudioTone;
        // Aircraft snapshot index.
        public int snapshotIndex;
        // Boosts the speed of voice chatter.
        public float speedBoost;

        /// <summary>
        /// Resolved target aircraft. Null means no specific target.
        /// </summary>
        public Aircraft targetAircraft;
        public bool isSpeakingToPlayer;

        public int backgroundChatterIndex;

        public bool doNotGenerateSpeech;

        /// <summary>
        /// Not a constructor parameter, so it only has a value when a caller assigns it after
        /// construction.
        /// </summary>
        public RadioChannel channel;

        /// <summary>
        /// Required arguments cover the phrase, speaker, log type, snapshot, position, signal range
        /// and tree flag. The optional arguments default to no target, not speaking to the player,
        /// posting a transcription, static intensity 0, no tone, chatter index 0, generating
        /// speech, and a speed boost of 0. Every parameter is copied into the field of the same
        /// name.
        /// </summary>
        public SpeechTransmission(TextSpeakPhrase textSpeakPhrase,
            TransmissionType transmissionType,
            ControllerVoices.ControllerCharacter character,
            int characterLocalIndex,
            UI.TransmissionLogType logType,
            int snapshotIndex,
            WorldCoordinate worldCoord,
            float radioStrengthMiles,
            bool speaksTree,
            Aircraft targetAircraft = null,
            bool isSpeakingToPlayer = false,
            bool postAsTranscription = true,
            string outputFileToPath = "",
            int staticIntensityIndex = 0,
            bool useAudioTone = false,
            int backgroundChatterIndex = 0,
            bool doNotGenerateSpeech = false,
            float speedBoost = 0)
        {
            this.textSpeakPhrase = textSpeakPhrase;
            this.character = character;
            this.characterLocalIndex = characterLocalIndex;
            this.transmissionType = transmissionType;
            this.logType = logType;
            this.snapshotIndex = snapshotIndex;
            this.worldCoord = worldCoord;
            this.radioStrengthMiles = radioStrengthMiles;
            this.speaksTree = speaksTree;
            this.targetAircraft = targetAircraft;
            this.isSpeakingToPlayer = isSpeakingToPlayer;
            this.postAsTranscription = postAsTranscription;
            this.outputFileToPath = outputFileToPath;
            this.staticIntensityIndex = staticIntensityIndex;
            this.useAudioTone = useAudioTone;
            this.backgroundChatterIndex = backgroundChatterIndex;
            this.doNotGenerateSpeech = doNotGenerateSpeech;
            this.speedBoost = speedBoost;
        }
    }
}
