using Speech;
using UnityEngine;

/// <summary>
/// Manages the in-game action overlays: the speech/request panels, the traffic transmitting
/// overlay and the radio tuning transition.
/// </summary>
namespace UI {
    /// <summary>
    /// Drives the speech overlay from shared speech state each frame. The traffic overlay and the
    /// frequency-clear latch take priority over the state switch below.
    /// </summary>
    public class ActionOverlay : MonoBehaviour
    {
        [SerializeField]
        private StringValue requestSubmitted;
        [SerializeField]
        private SpeechStateAsset speechState;
        [SerializeField]
        private Animator animator;

        [SerializeField]
        private GameObject speakingPanel;
        [SerializeField]
        private GameObject requestPanel;

        [SerializeField]
        private GameObject awaitingSpeechPanel;
        [SerializeField]
        private GameObject checkPanel;

        [SerializeField]
        private GameObject processingGroup;
        [SerializeField]
        private GameObject requestGroup;


        /// <summary>
        /// Group shown while the radio tuning animation plays
        /// </summary>
        [SerializeField]
        private GameObject changeFrequencyGroup;
        [SerializeField]
        private CanvasGroup trafficSpeakingGroup;
        [SerializeField]
        private Animator changeFrequencyAnimator;
        [SerializeField]
        private TMPro.TextMeshProUGUI requestText;
        [SerializeField]
        private TMPro.TextMeshProUGUI commsText;
        [SerializeField]
        private BoolValue speechPlayingIsPlayer;
        [SerializeField]
        private BoolValue speechTargetIsPlayer;
        [SerializeField]
        private TransmissionValue transmissionFromValue;
        [SerializeField]
        private BoolValue awaitingFrequencyClear;

        [Tooltip("When false, the SimBrief download panel is showing (initial flight setup or a turnaround). The traffic-transmitting overlay is suppressed while it is so it doesn't render on top of that panel.")]
        [SerializeField]
        private BoolValue isFlightplanDownloaded;

        [Space]
        [SerializeField]
        private GameObject transmittingSprite;
        [SerializeField]
        private GameObject generatingSprite;

        [Space]
        [SerializeField]
        private VoidEvent onTuneRadioAnimation;

        private const string propertyOverlayOn = "OverlayOn";

        // Settling debounce: the overlay only applies a SpeechInputState once it has held steady
        // for one frame, so a transient same-frame flicker can't paint a state for a single frame.
        private bool settledFlag;
        // Latches while the player waits for the frequency to clear.
        private bool awaitingFrequencyClearFlag;
        private SpeechInputState lastSpeechState;

        private void Update(){
            // The traffic overlay is evaluated first; while it is up, the speech panels below stay hidden.
            bool commsOverlayActive = SetCommsOverlay();
            // Entering the wait is edge-triggered, so the request panel is painted once with the
            // submitted text rather than every frame.
            if(awaitingFrequencyClear.Value && !awaitingFrequencyClearFlag){
                awaitingFrequencyClearFlag = true;

                speakingPanel.SetActive(false);
                requestPanel.SetActive(true);
                awaitingSpeechPanel.SetActive(false);
                checkPanel.SetActive(false);
                requestGroup.SetActive(true);
                processingGroup.SetActive(false);

                requestText.text = requestSubmitted.Value;
                SetAnimator(true);
            }
            else if(!awaitingFrequencyClear.Value && awaitingFrequencyClearFlag){
                awaitingFrequencyClearFlag = false;
            }

            // While latched, the speech state is ignored entirely, so the request panel stays up
            // even if the state moves on.
            if(awaitingFrequencyClearFlag){
                return;
            }

            // Panels are left as they are during the radio transition.
            if(speechState.State == SpeechInputState.TransitionReady){
                return;
            }

            // A changed state only records itself and restarts the debounce; nothing is painted on
            // that frame.
            if(speechState.State != lastSpeechState){
                settledFlag = false;
                lastSpeechState = speechState.State;
                return;
            }

            // The second frame with the same state arms the flag; painting starts on the third
            // frame of a steady state.
            if(!settledFlag){
                settledFlag = true;
                return;
            }

            // Stays false for any state not listed, and for the guarded cases when their condition
            // fails, which animates the overlay off.
            bool show = false;
            switch(speechState.State){
                case SpeechInputState.MicReady:
                    show = false;
                    speakingPanel.SetActive(false);
                    requestPanel.SetActive(false);
                    awaitingSpeechPanel.SetActive(false);
                    checkPanel.SetActive(true);
                    break;

                case SpeechInputState.AwaitingSpeech:
                    // Skipped while the traffic overlay owns this state, since it has already
                    // hidden these panels.
                    if(!commsOverlayActive &&
                        (speechTargetIsPlayer.Value ||
                        speechPlayingIsPlayer.Value ||
                        transmissionFromValue.Audible))
                    {
                        show = true;
                        speakingPanel.SetActive(false);
                        requestPanel.SetActive(false);
                        awaitingSpeechPanel.SetActive(true);
                        checkPanel.SetActive(false);
                    }
                    break;

                case SpeechInputState.AwaitingTranscription:
                    show = true;
                    speakingPanel.SetActive(false);
                    requestPanel.SetActive(true);
                    awaitingSpeechPanel.SetActive(false);
                    checkPanel.SetActive(false);
                    requestGroup.SetActive(false);
                    processingGroup.SetActive(true);
                    break;

                case SpeechInputState.RequestSubmitted:
                    show = true;
                    speakingPanel.SetActive(false);
                    requestPanel.SetActive(true);
                    awaitingSpeechPanel.SetActive(false);
                    checkPanel.SetActive(false);

                    requestGroup.SetActive(true);
                    processingGroup.SetActive(false);
                    requestText.text = requestSubmitted.Value;
                    break;

                case SpeechInputState.NonPlayerSpeaking:
                    // Only shown when the transmission can be heard and the traffic overlay is not
                    // already covering it.
                    if(!commsOverlayActive && transmissionFromValue.Audible){
                        show = true;
                        speakingPanel.SetActive(true);
                        requestPanel.SetActive(false);
                        awaitingSpeechPanel.SetActive(false);
                        checkPanel.SetActive(false);
                    }
                    break;

                case SpeechInputState.PlayerAutoRespond:
                    show = true;
                    speakingPanel.SetActive(true);
                    requestPanel.SetActive(false);
                    awaitingSpeechPanel.SetActive(false);
                    checkPanel.SetActive(false);
                    break;
            }
            SetAnimator(show);
        }

        /// <summary>
        /// Radio tuning animation finished: hide the group.
        /// </summary>
        public void TuneRadioAnimationComplete(){
            changeFrequencyGroup.SetActive(false);
        }

        /// <summary>
        /// Drive the traffic "transmitting" group: it fades in while a non-player transmission is
        /// audible (NonPlayerSpeaking) or an answer is being generated (AwaitingSpeech), labelled
        /// by the source of the transmission. Returns true while the overlay is up, so Update can
        /// skip repainting its panels that frame.
        /// </summary>
        private bool SetCommsOverlay(){
            SpeechInputState state = speechState.State;

            // Suppressed while the SimBrief flight-plan panel is up so it can't render on top of it.
            bool show = ((isFlightplanDownloaded == null || isFlightplanDownloaded.Value)
                && (state == SpeechInputState.NonPlayerSpeaking
                || state == SpeechInputState.AwaitingSpeech)
                && !speechTargetIsPlayer.Value
                && !speechPlayingIsPlayer.Value
                && transmissionFromValue.Audible);

            // The group eases toward full or zero opacity at rate 5 per second; at 60 fps each
            // frame closes about 8% of the gap.
            float alpha = show ? 1f : 0f;

            trafficSpeakingGroup.alpha = Mathf.Lerp(
                trafficSpeakingGroup.alpha,
                alpha,
                Time.deltaTime * 5f);

            // Text and sprites are only updated while showing, so the fade-out keeps the last
            // label.
            if(show){
                bool generating = state == SpeechInputState.AwaitingSpeech;
                string action = generating ? "GENERATING" : "TRANSMITTING";
                string type = transmissionFromValue.Value switch {
                        TransmissionValue.TransmissionType.Atc => "ATC",
                        TransmissionValue.TransmissionType.Atis => "ATIS",
                        TransmissionValue.TransmissionType.Awos => "AWOS",
                        TransmissionValue.TransmissionType.Asos => "ASOS",
                        TransmissionValue.TransmissionType.Awis => "AWIS",
                        TransmissionValue.TransmissionType.Awib => "AWIB",
                        _ => "TRAFFIC"
                    };

                string traffic = $"{type} {action}";
                commsText.text = traffic;

                generatingSprite.SetActive(generating);
                transmittingSprite.SetActive(!generating);

                speakingPanel.SetActive(false);
                awaitingSpeechPanel.SetActive(false);
                checkPanel.SetActive(false);
            }

            return show;
        }

        /// <summary>
        /// Shows the tuning group and plays its transition when the radio is tuned.
        /// </summary>
        private void OnPlayTuneRadioAnimation(){
            changeFrequencyGroup.SetActive(true);
            changeFrequencyAnimator.Play("Transition");
        }

        private void SetAnimator(bool state)
        {
            animator.SetBool(propertyOverlayOn, state);
        }

        private void Awake()
        {
            // Starts hidden so neither overlay flashes on the first frame before Update settles.
            animator.SetBool(propertyOverlayOn, false);
            trafficSpeakingGroup.alpha = 0f;

            awaitingFrequencyClearFlag = false;
        }

        /// <summary>
        /// Hide the tuning group when the overlay is enabled.
        /// </summary>
        private void OnEnable()
        {
            // Resets the tuning group when re-enabled so a transition cut off by disabling is not
            // left on screen.
            changeFrequencyGroup.SetActive(false);
            onTuneRadioAnimation.OnEvent += OnPlayTuneRadioAnimation;
        }

        private void OnDisable()
        {
            onTuneRadioAnimation.OnEvent -= OnPlayTuneRadioAnimation;
        }
    }
}
