/*
 * Runs a microphone check in which the user reads a fixed phrase and the transcription is scored
 * against it by edit distance. StartTest checks that a microphone is selected and starts the
 * sequence coroutine. The coroutine counts down, holds push-to-talk while listening, waits for a
 * transcription, then shows a score and a message, switching between the intro, test, processing
 * and result frames. Update animates the countdown scale and the result bar every frame.
 * ConcludeTest may run at any point: it stops the coroutine and uses the flags kept by the
 * sequence to undo push-to-talk and the transcription subscription.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Michsky.MUIP;

namespace UI{

    public class MicrophoneTest : MonoBehaviour{

#region References

        [SerializeField] private Gradient accuracyGradiant;

        [SerializeField] private TMPro.TextMeshProUGUI countdownText;
        [SerializeField] private TMPro.TextMeshProUGUI resultText;
        [SerializeField] private TMPro.TextMeshProUGUI testReadText;

        [SerializeField] private ProgressBar progressBar;
        [SerializeField] private UnityEngine.UI.Image progressBarImage;
        [SerializeField] private GameObject introFrame;
        [SerializeField] private GameObject testFrame;
        [SerializeField] private GameObject resultFrame;
        [SerializeField] private GameObject processingFrame;
        [SerializeField] private GameObject speechEnginePrefab;

        [SerializeField] private MainInterface mainInterface;

        [Space]
        [SerializeField] private Transform countdownTransform;
#endregion


#region Events
        [Space]
        [SerializeField] private StringEvent onNewSpeechTranscription;
        [SerializeField] private ErrorEvent onDisplayError;
        [SerializeField] private BoolEvent onPushToTalk;

#endregion

#region Values
        [SerializeField] private BoolValue isRunningMicTest;
        [SerializeField] private StringValue micInputSelection;
        [SerializeField] private CommonData commonData;
#endregion

        /// <summary>
        /// Once CountdownAsync sets this it stays true, so Update keeps easing the countdown scale
        /// toward 1.
        /// </summary>
        private bool scaleCount = false;
        /// <summary>
        /// Lets Update ease the progress bar toward testResultPercent.
        /// </summary>
        private bool lerpBar = false;

        private float testResultPercent;

        private string testOutput = string.Empty;
        /// <summary>
        /// These flags record what the sequence has done, so ConcludeTest releases push-to-talk and
        /// unsubscribes only when needed.
        /// </summary>
        private bool subscribedToSpeechOutput = false;
        private bool pushToTalkHeld = false;
        private bool hasTranscription = false;
        private GameObject deleteObjectWhenComplete;

#region Public Methods
        public void Inititalize(){

            this.introFrame.SetActive(true);
            this.testFrame.SetActive(false);
            this.resultFrame.SetActive(false);
        }

        public void StartTest(){

            // With no microphone selected, the user sees a non-fatal error and the test closes
            // before any speech state changes.
            if(string.IsNullOrEmpty(this.micInputSelection.Value)){
                onDisplayError.Invoke("No microphone has been selected! Please select a microphone and try again.", false, false);
                this.mainInterface.ConcludeMicrophoneTest();
                return;
            }

            // The mic state is reset before the test; ConcludeTest repeats the same three steps,
            // so the speech system ends up ready either way.
            this.commonData.MicDisabledState.SetValue(false);
            this.commonData.SpeechState.SetValue(Speech.SpeechInputState.MicReady);
            this.commonData.SpeechTranscription.ClearTranscription();

            StartCoroutine(TestSequenceAsync());
        }

        public void ConcludeTest(){

            this.isRunningMicTest.SetValue(false);

            // Stopping coroutines first means the sequence cannot set the flags again after the
            // cleanup below.
            StopAllCoroutines();
            if(this.pushToTalkHeld){
                onPushToTalk.Invoke(false);
                this.pushToTalkHeld = false;
            }
            if(subscribedToSpeechOutput){
                onNewSpeechTranscription.OnEvent -= SpeechOutput;
            }

            if(this.deleteObjectWhenComplete){   
                GameObject.Destroy(this.deleteObjectWhenComplete);
            }

            this.mainInterface.ConcludeMicrophoneTest();

            this.commonData.MicDisabledState.SetValue(false);
            this.commonData.SpeechState.SetValue(Speech.SpeechInputState.MicReady);
            this.commonData.SpeechTranscription.ClearTranscription();
        }
#endregion

#region Private Methods
        /// <summary>
        /// Runs the speech test seequence
        /// </summary>
        private IEnumerator TestSequenceAsync(){

            this.isRunningMicTest.SetValue(true);

            this.subscribedToSpeechOutput = false;
            this.hasTranscription = false;

            // Set up frames

            this.introFrame.SetActive(false);
            this.testFrame.SetActive(true);
            this.resultFrame.SetActive(false);
            this.processingFrame.SetActive(false);

            // compareText is the wording used for scoring, and testText is what is shown to read;
            // after normalisation only their letters and digits are compared.
            string compareText = "united 253 turn left heading 060 contact departure 125.2";
            string testText = "United 253, turn left heading 060. Contact departure 125.2.";
            
            this.testReadText.text = testText;

            yield return CountdownAsync();

            // Prepare to recieve transciption

            this.lerpBar = false;
            // The subscription starts only after the countdown, so anything transcribed earlier is
            // not scored.
            onNewSpeechTranscription.OnEvent += SpeechOutput;
            this.subscribedToSpeechOutput = true;

            // First, wait for speech engine...

            while(!SpeechEngine.SpeechRecognitionEngine.exists){
                yield return null;
            }

            SpeechEngine.SpeechRecognitionEngine.main.StartProcessingMicHasInput();

            this.testOutput = string.Empty;

            onPushToTalk.Invoke(true);
            this.pushToTalkHeld = true;

            float startTime = Time.time;
            float stopSpeakingTime = 0;
            bool testComplete = false;
            bool isSpeaking = false;
            bool hasSpokenAtAll = false;

            // The listening loop ends 2.5 s after speech stops, or 10 s after the start in any
            // case. For example, speaking from 1 s to 6 s ends it at about 8.5 s, and never
            // speaking ends it at 10 s.
            while(!testComplete){

                if(SpeechEngine.SpeechRecognitionEngine.main.MicDetectsInput){
                    isSpeaking = true;
                    hasSpokenAtAll = true;
                }
                else if(hasSpokenAtAll && isSpeaking){
                    // Just stopped speaking
                    stopSpeakingTime = Time.time;
                    isSpeaking = false;
                }

                // If started speaking and stopped speaking more than 2.5 seconds ago then set complete

                if(!isSpeaking && hasSpokenAtAll){
                    if((Time.time - stopSpeakingTime) > 2.5f){
                        testComplete = true;
                    }
                }
                
                // Test has run for too long, time it out
                if((Time.time - startTime) > 10){
                    // On timeout the loop ends without waiting another frame.
                    testComplete = true;
                }
                else{
                    yield return null;
                }
            }

            onPushToTalk.Invoke(false);
            this.pushToTalkHeld = false;
            this.isRunningMicTest.SetValue(false);

            this.introFrame.SetActive(false);
            this.testFrame.SetActive(false);
            this.resultFrame.SetActive(false);
            this.processingFrame.SetActive(true);

            // Wait for a transcription, for up to ten seconds unless no audio was detected

            startTime = Time.time;

            // The wait lasts up to ten more seconds and ends early once a transcription arrives or
            // the engine reports that no audio was heard.
            while(!hasTranscription && !SpeechEngine.SpeechRecognitionEngine.main.NoAudioDetected && (Time.time - startTime) < 10){
                yield return null;
            }
                
            // Process output

            this.testResultPercent = 0;
            this.lerpBar = true;
            onNewSpeechTranscription.OnEvent -= SpeechOutput;
            this.subscribedToSpeechOutput = false;

            bool noTestResultsFound = false;
            int score = 999;

            if(string.IsNullOrEmpty(this.testOutput)){
                noTestResultsFound = true;
            }
            else{
                // Both strings lose punctuation and spaces and are lowercased, so only letters and
                // digits affect the distance.
                compareText = StringUtilities.RemovePunctuationAndSpaces(compareText);
                this.testOutput = StringUtilities.RemovePunctuationAndSpaces(this.testOutput);

                score = StringUtilities.GetDamerauLevenshteinDistance(compareText.ToLower(), this.testOutput.ToLower());
                EventLogger.Log(string.Format("TEST RESULT SCORE: {0}", score), true);
                // The distance is clamped to 0..20 and mapped linearly to a percentage: a score of
                // 3 gives (1 - 3/20) * 100 = 85%, and 20 or more gives 0%.
                score = Mathf.Clamp(score, 0, 20);

                this.testResultPercent = (1 - (score / 20.0f)) * 100.0f;
            }

            // Resetting the bar to zero makes the result animate up from empty through Update.
            this.progressBar.currentPercent = 0;
            this.progressBar.speed = 0;

            this.introFrame.SetActive(false);
            this.testFrame.SetActive(false);
            this.resultFrame.SetActive(true);
            this.processingFrame.SetActive(false);

            this.lerpBar = true;

            string output;

            if(noTestResultsFound){
                output = "No audio was detected. Please ensure you mic is set up correctly.";
            }
            else{
                
                // Message bands: 0 is perfect, 1 to 3 is near perfect, 4 to 8 is degraded, and 9
                // or more is a failure.
                if(score == 0){
                    output = "Perfect accuracy! You\'re all set!";
                }
                else if(score < 4){
                    output = "Near perfect accuracy. You may experience some missed communications but they should be rare.";
                }
                else if(score < 9){
                    output = "We missed quite a few words. You will experience degrated recognition.";
                }
                else{
                    output = "We missed almost all the words. Check your microphone is working correctly and please try again.";
                }
            }

            this.resultText.text = output;
        }


        /// <summary>
        /// Empty transcriptions are ignored; each non-empty one replaces the previous one, so the
        /// last one received is scored.
        /// </summary>
        private void SpeechOutput(string output){
            
            if(string.IsNullOrEmpty(output)){
                return;
            }

            this.testOutput = output;
            this.hasTranscription = true;
        }

        /// <summary>
        /// The countdown shows 5 and then, once per second, decrements and resets the scale to 2,
        /// which Update eases back toward 1 to make a pulse. The text is hidden as soon as it
        /// reaches 0, about five seconds in.
        /// </summary>
        private IEnumerator CountdownAsync(){
            
            this.scaleCount = true;
            this.countdownText.gameObject.SetActive(true);

            int countdownValue = 5;
            this.countdownText.text = "5";

            this.countdownTransform.localScale = new Vector3(2, 2, 1);

            while(countdownValue > 0){
                yield return new WaitForSeconds(1);
                countdownValue--;
                this.countdownText.text = countdownValue.ToString();
                this.countdownTransform.localScale = new Vector3(2, 2, 1);
            }

            this.countdownText.gameObject.SetActive(false);
        }

        private void Update(){

            if(this.lerpBar){
                // Lerping by deltaTime * 5 eases the bar toward its target, and the bar colour is
                // taken from the gradient at the current fill fraction (0 to 1).
                this.progressBar.SetPercent(Mathf.Lerp(this.progressBar.currentPercent, this.testResultPercent, Time.deltaTime * 5));
                this.progressBarImage.color = this.accuracyGradiant.Evaluate(Mathf.Clamp01(this.progressBar.currentPercent / 100.0f));
            }

            if(this.scaleCount){
                float f = this.countdownTransform.localScale.x;
                f = Mathf.Lerp(f,1,Time.deltaTime * 5);
                this.countdownTransform.localScale = new Vector3(f, f, 1);
            }
        }
#endregion


        private void Start(){
            // The shared flag starts false, so no test is reported as running before one starts.
            this.isRunningMicTest.SetValue(false);
        }

    }

}
