/*
 * Each frame, derives one SpeechInputState from shared flags, writes it to the speech state asset,
 * and disables the mic in every state except MicReady. It also keeps pending markers for a
 * submitted request. These are set when RequestSubmittedValue turns non-empty or a transcription
 * ends with a valid result. They are cleared when the player's request is submitted, the player's
 * speech plays, or a back-and-forth exchange ends. A reset event stops speech recognition and
 * clears the markers.
 */
using UnityEngine;

namespace Speech
{
    public class SpeechStateHandler : MonoBehaviour
    {
        [SerializeField]
        private BoolValue isPlayerRequestSubmitted;
        [SerializeField]
        private VoidEvent onStopAllSpeechAndReset;
        [SerializeField]
        private SpeechStateAsset speechState;
        [SerializeField]
        private PlayerActionStack actionStack;

        /// <summary>
        /// Remembers that a transcription was running last frame, so its end is seen on the next
        /// frame.
        /// </summary>
        private bool wasAwaitingTranscription;
        private bool pendingTranscriptionResult;
        private bool pendingButtonAction;
        private bool wasInBackAndForthMode;
        /// <summary>
        /// Holds the last RequestSubmittedValue seen; only a change of that value sets or clears
        /// the pending button action.
        /// </summary>
        private string lastRequestSubmittedValue = "";

        [field: SerializeField]
        public SpeechEngine.SpeechGenerator SpeechGenerator { get; private set; }
        [field: SerializeField]
        public SpeechTranscription SpeechTranscription { get; private set; }

        [field: SerializeField]
        public StringValue RequestSubmittedValue { get; private set; }
        [field: SerializeField]
        public BoolValue AwaitingTranscription { get; private set; }
        [field: SerializeField]
        public BoolValue AwaitingFrequencyClear { get; private set; }
        [field: SerializeField]
        public BoolValue AwaitingSpeech { get; private set; }
        [field: SerializeField]
        public BoolValue SpeechPlayingIsPlayer { get; private set; }
        [field: SerializeField]
        public BoolValue SpeechPlaying { get; private set; }
        [field: SerializeField]
        public BoolValue MicDisabledState { get; private set; }
        [field: SerializeField]
        public BoolValue IsRunningMicTest { get; private set; }
        [field: SerializeField]
        public BoolValue SpeechError { get; private set; }
        [field: SerializeField]
        public BoolValue AtisPlaying { get; private set; }

        /// <summary>
        /// Leaves lastRequestSubmittedValue as it is, so a value already seen does not mark a
        /// pending action again after a reset.
        /// </summary>
        private void ResetStateMachine()
        {
            SpeechEngine.SpeechRecognitionEngine.main.StopAllProcessing();
            AwaitingSpeech.SetValue(false);
            AwaitingTranscription.SetValue(false);
            MicDisabledState.SetValue(false);
            SpeechError.SetValue(false);
            wasAwaitingTranscription = false;
            pendingTranscriptionResult = false;
            pendingButtonAction = false;
            wasInBackAndForthMode = false;
        }

        private void Update()
        {
            // Compares against last frame's value: a new non-empty request marks a pending button
            // action, while clearing the value drops both pending markers.
            if (RequestSubmittedValue.Value != lastRequestSubmittedValue)
            {
                if (!string.IsNullOrEmpty(RequestSubmittedValue.Value))
                {
                    pendingButtonAction = true;
                }
                else
                {
                    pendingButtonAction = false;
                    pendingTranscriptionResult = false;
                }
                lastRequestSubmittedValue = RequestSubmittedValue.Value;
            }

            // Runs after the request check, so a request arriving while transcription runs is
            // cleared in the same frame.
            if (AwaitingTranscription.Value)
            {
                wasAwaitingTranscription = true;
                pendingTranscriptionResult = false;
                pendingButtonAction = false;
            }
            else if (wasAwaitingTranscription)
            {
                // On the frame after transcription ends, a valid result is marked pending; a null
                // result counts as no result.
                var result = SpeechTranscription.PeekResult();
                pendingTranscriptionResult = result != null && result.IsValid;
                wasAwaitingTranscription = false;
            }

            if (isPlayerRequestSubmitted.Value)
            {
                pendingTranscriptionResult = false;
                pendingButtonAction = false;
            }

            if (SpeechPlaying.Value && SpeechPlayingIsPlayer.Value)
            {
                pendingTranscriptionResult = false;
                pendingButtonAction = false;
            }

            bool isInBackAndForthMode = actionStack != null && actionStack.HasResponses;
            // The markers are dropped when the exchange ends, not while it runs.
            if (wasInBackAndForthMode && !isInBackAndForthMode)
            {
                pendingTranscriptionResult = false;
                pendingButtonAction = false;
            }
            wasInBackAndForthMode = isInBackAndForthMode;

            bool shouldShowRequestSubmitted = !isInBackAndForthMode && (pendingTranscriptionResult || pendingButtonAction || isPlayerRequestSubmitted.Value);

            // Priority runs top to bottom: transcription, listening, player speech, other speech
            // or ATIS, then a submitted request, and otherwise MicReady.
            if (AwaitingTranscription.Value)
            {
                speechState.SetValue(SpeechInputState.AwaitingTranscription);
            }
            else if (AwaitingSpeech.Value)
            {
                speechState.SetValue(SpeechInputState.AwaitingSpeech);
            }
            else if (SpeechPlaying.Value && SpeechPlayingIsPlayer.Value)
            {
                speechState.SetValue(SpeechInputState.PlayerAutoRespond);
            }
            else if (SpeechPlaying.Value)
            {
                speechState.SetValue(SpeechInputState.NonPlayerSpeaking);
            }
            else if (AtisPlaying.Value)
            {
                speechState.SetValue(SpeechInputState.NonPlayerSpeaking);
            }
            else if (shouldShowRequestSubmitted)
            {
                speechState.SetValue(SpeechInputState.RequestSubmitted);
            }
            else if (pendingButtonAction)
            {
                speechState.SetValue(SpeechInputState.RequestSubmitted);
            }
            else
            {
                speechState.SetValue(SpeechInputState.MicReady);
            }

            MicDisabledState.SetValue(speechState.State != SpeechInputState.MicReady);
        }

        private void Start()
        {
            AwaitingTranscription.SetValue(false);
            MicDisabledState.SetValue(false);
        }

        private void OnEnable()
        {
            // Subscribed only while enabled, so a disabled handler ignores the reset event.
            onStopAllSpeechAndReset.OnEvent += ResetStateMachine;
        }

        private void OnDisable()
        {
            onStopAllSpeechAndReset.OnEvent -= ResetStateMachine;
        }
    }
}
