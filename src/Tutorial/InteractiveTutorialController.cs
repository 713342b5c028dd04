/*
 * Runs an interactive tutorial chapter as a sequence of steps, each shown on a window page chosen
 * by the step's type. StartTutorial loads a chapter and its first step. The next and retry buttons
 * move the step index and call PushNextPage, which opens the page, prepares image timestamps for
 * voice-over steps and resets the page through InitializePage. Update then ticks the current step
 * each frame: voice-over steps drive a fill bar and timed example images, recording steps wait for
 * a finished take, and playback steps track the replay. The Next button stays disabled until the
 * step's condition is met, except on playback steps.
 */
using Michsky.MUIP;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tutorial
{
    public class InteractiveTutorialController : MonoBehaviour
    {
        [SerializeField] private TutorialMasterAsset tutorialMasterAsset;
        [SerializeField] private WindowManager pageWindowManager;
        [SerializeField] private TutorialPanel tutorialPanel;
        [SerializeField] private TutorialMicrophoneController tutorialMicrophoneController;
        [SerializeField] private ButtonManager nextButton;

        [SerializeField] private AudioSource voPlaybackSource;
        [SerializeField] private Slider volumeSlider;
        [SerializeField] private GameObject recordingSavedCover;

        [Space]
        [SerializeField] private TextMeshProUGUI stepHeaderText;

        [Space]
        [SerializeField] private Image voFillbar;
        [SerializeField] private Image exampleImage;
        [SerializeField] private CanvasGroup exampleImageCanvas;

        [Space]
        [SerializeField] private Animator microphoneIconAnimator;
        [SerializeField] private GameObject startRecordingButton;
        [SerializeField] private GameObject stopRecordingButton;
        [SerializeField] private TextMeshProUGUI recordingTextToRead;
        [SerializeField] private Image playbackFillbar;

        [SerializeField] private AudioSource micOnSfx, micOffSfx;
        [SerializeField] private AudioSource nextReadySfx, nextPressSfx;
        [SerializeField] private AudioSource showImageSfx, nextImageSfx;

        [Space]
        [SerializeField] private List<StepPageData> pagesPerStepType = new List<StepPageData>();

        /// <summary>
        /// Zero-based; the header shows it plus one.
        /// </summary>
        private int currentStepIndex;
        private TutorialMasterAsset.TutorialChapter currentChapter;
        private TutorialStepBase currentStep;
        /// <summary>
        /// Latched: once true it stays true until InitializePage or ReplayRecordingButton clears
        /// it.
        /// </summary>
        private bool isPlaybackComplete;
        private bool hasUserRecorded;

        /// <summary>
        /// Sorted by timestamp in PushNextPage so one advancing index can walk them in time order;
        /// currentImageTimestampIndex points at the next entry not yet applied.
        /// </summary>
        private List<TutorialStepVO.ImageTimestamp> currentStepImageTimestamps;
        private int currentImageTimestampIndex;
        private Sprite currentImageSprite;
        /// <summary>
        /// Native height of the current image, used as the target height the image eases toward.
        /// </summary>
        private float imageTimestampNativeSizeY;

        private const string boolMicOnKey = "MicrophoneOn";
        private const bool useDebugTimings = false;

        [System.Serializable]
        private struct StepPageData
        {
            public TutorialStepBase.StepType stepTypeToPage;
            public int windowIndex;
        }

        public void StopAllSfx()
        {
            voPlaybackSource.Stop();
            micOnSfx.Stop();
            micOffSfx.Stop();
            nextReadySfx.Stop();
            nextPressSfx.Stop();
            showImageSfx.Stop();
            nextImageSfx.Stop();
        }

        public void StartTutorial(int index)
        {
            // Puts the volume slider back to full each time a chapter starts.
            volumeSlider.value = 1;
            currentStepIndex = 0;
            currentChapter = tutorialMasterAsset.ReturnChapterByIndex(index);

            // With no chapter the error is logged and currentChapter stays null, so Update does
            // nothing.
            if (currentChapter == null)
            {
                OnNoChapterError();
                return;
            }

            currentStep = currentChapter.ReturnStepByIndex(currentStepIndex);
            PushNextPage();
        }

        public void OnNextStepButton()
        {
            nextPressSfx.Play();

            if (currentStep == null)
            {
                OnNoChapterError();
                return;
            }

            // Pre-increment advances the index before the lookup; when the lookup yields null past
            // the last step, control goes back to the panel's chapter selection.
            currentStep = currentChapter.ReturnStepByIndex(++currentStepIndex);
            if (currentStep == null)
            {
                tutorialPanel.OnInteractiveTutorialButton();
                return;
            }

            PushNextPage();
        }

        public void OnClickStartRecordingButton()
        {
            recordingSavedCover.SetActive(false);
            microphoneIconAnimator.SetBool(boolMicOnKey, true);
            startRecordingButton.SetActive(false);
            stopRecordingButton.SetActive(true);
            tutorialMicrophoneController.StartListening();
            micOnSfx.Play();
        }

        public void OnClickStopRecordingButton()
        {
            microphoneIconAnimator.SetBool(boolMicOnKey, false);
            startRecordingButton.SetActive(true);
            stopRecordingButton.SetActive(false);
            tutorialMicrophoneController.StopListeningAndProcessData();

            // Next is enabled directly here, so when OnTickUserRecordingStep runs it finds the
            // button already interactable and the ready sound is not played for this step.
            hasUserRecorded = true;
            recordingSavedCover.SetActive(true);
            nextButton.Interactable(true);
            micOffSfx.Play();
        }

        public void SetPlaybackVolume()
        {
            voPlaybackSource.volume = volumeSlider.value;
        }

        public void RetryRecordingButton()
        {
            StopAllSfx();

            if (currentStep == null)
            {
                OnNoChapterError();
                return;
            }

            // Moves back one step and rebuilds that page, so InitializePage resets its state as on
            // first arrival.
            currentStep = currentChapter.ReturnStepByIndex(--currentStepIndex);
            PushNextPage();
        }

        public void ReplayRecordingButton()
        {
            // Clearing the fill bar and the completion latch lets OnTickUserPlaybackStep track
            // this replay from the start.
            playbackFillbar.fillAmount = 0;
            isPlaybackComplete = false;
            voPlaybackSource.Play();
        }

        private void SetNextButtonInteractiveState(bool state)
        {
            if (state)
            {
                // The ready sound plays only when enabling; callers check isInteractable first so
                // it does not repeat every frame.
                nextReadySfx.Play();
            }

            nextButton.Interactable(state);
        }

        private void PushNextPage()
        {
            // The header is written before the null check, using TotalSteps from the chapter.
            stepHeaderText.text = string.Format("STEP {0}/{1}", currentStepIndex + 1, currentChapter.TotalSteps);

            if (currentStep == null)
            {
                OnNoChapterError();
                return;
            }

            TutorialStepBase.StepType stepType = currentStep.Type;
            int index = pagesPerStepType.FirstOrDefault(x => x.stepTypeToPage == stepType).windowIndex;
            pageWindowManager.OpenWindowByIndex(index);

            if (currentStep is TutorialStepVO vo)
            {
                currentImageTimestampIndex = 0;
                // Only voice-over steps set this list; other step types leave it untouched, and
                // only the voice-over tick reads it.
                currentStepImageTimestamps = vo.ImageTimestamps.OrderBy(a => a.timestamp).ToList();
            }

            InitializePage();
        }

        private void OnTickVOStep()
        {
            // Fraction of the clip played, clamped to 0..1; 3 s into a 12 s clip gives 0.25.
            float percent = Mathf.Clamp01(voPlaybackSource.time / voPlaybackSource.clip.length);

            if (!isPlaybackComplete)
            {
                // Playback counts as complete at the end of the clip or as soon as the source
                // stops playing for any reason, including StopAllSfx.
                isPlaybackComplete = percent >= 1 || !voPlaybackSource.isPlaying;
            }

            if (!isPlaybackComplete)
            {
                voFillbar.fillAmount = percent;
            }
            else
            {
                voFillbar.fillAmount = 1;
            }

            Sprite spriteToSet = null;
            // At most one timestamp is applied per frame; if several have passed, they are applied
            // on successive frames.
            if (currentStepImageTimestamps != null && currentStepImageTimestamps.Count > 0 &&
                currentImageTimestampIndex < currentStepImageTimestamps.Count &&
                voPlaybackSource.time >= currentStepImageTimestamps[currentImageTimestampIndex].timestamp)
            {
                // A delete entry clears the current image, leaving spriteToSet null so the image
                // fades and shrinks away.
                if (currentStepImageTimestamps[currentImageTimestampIndex].deleteImage)
                {
                    currentImageSprite = null;
                }
                else
                {
                    spriteToSet = currentStepImageTimestamps[currentImageTimestampIndex].imageAtTimestamp;
                }
                ++currentImageTimestampIndex;
            }

            // Captured before any new sprite is stored, so the code below can tell a first image
            // from a replacement.
            bool hadPreviousImageSprite = currentImageSprite != null;

            if (spriteToSet)
            {
                currentImageSprite = spriteToSet;
            }

            bool hasImageSprite = currentImageSprite != null;
            if (hasImageSprite)
            {
                // The image object is turned on here but not turned off below; when there is no
                // sprite it is hidden by fading alpha and height to zero instead.
                exampleImage.gameObject.SetActive(true);
            }

            float canvasTarget = hasImageSprite ? 1 : 0;
            // Lerp with deltaTime*2 is an exponential ease: at 60 fps each frame covers about 3.3%
            // of the remaining gap.
            exampleImageCanvas.alpha = Mathf.Lerp(exampleImageCanvas.alpha, canvasTarget, Time.deltaTime * 2);

            if (hasImageSprite && exampleImage.sprite != currentImageSprite)
            {
                exampleImage.sprite = currentImageSprite;
                exampleImage.SetNativeSize();
                // The native height is stored as the target; for a first image the height is then
                // set to 0 so it grows in, while a replacement keeps its current height.
                imageTimestampNativeSizeY = exampleImage.rectTransform.sizeDelta.y;

                if (!hadPreviousImageSprite)
                {
                    showImageSfx.Play();

                    Vector2 newTargetVector = new Vector2(exampleImage.rectTransform.sizeDelta.x, 0);
                    exampleImage.rectTransform.sizeDelta = newTargetVector;
                }
                else
                {
                    nextImageSfx.Play();
                }
            }

            if (hasImageSprite)
            {
                Vector2 newVector = new Vector2(exampleImage.rectTransform.sizeDelta.x, imageTimestampNativeSizeY);
                exampleImage.rectTransform.sizeDelta = Vector2.Lerp(exampleImage.rectTransform.sizeDelta, newVector, Time.deltaTime * 2);
            }
            else
            {
                Vector2 newVector = new Vector2(exampleImage.rectTransform.sizeDelta.x, 0);
                exampleImage.rectTransform.sizeDelta = Vector2.Lerp(exampleImage.rectTransform.sizeDelta, newVector, Time.deltaTime * 2);
            }

            // Next is enabled once voice-over playback completes; the isInteractable check keeps
            // the ready sound from replaying each frame.
            if (isPlaybackComplete)
            {
                if (!nextButton.isInteractable)
                {
                    SetNextButtonInteractiveState(true);
                }
            }
        }

        private void OnTickUserRecordingStep()
        {
            // Waits until OnClickStopRecordingButton has marked a recording as made.
            if (!hasUserRecorded)
            {
                return;
            }

            if (nextButton.isInteractable)
            {
                return;
            }

            SetNextButtonInteractiveState(true);
        }

        private void OnTickUserPlaybackStep()
        {
            // Same progress logic as the voice-over tick, but only the playback fill bar is
            // driven; Next was already enabled when the page opened.
            float percent = Mathf.Clamp01(voPlaybackSource.time / voPlaybackSource.clip.length);

            if (!isPlaybackComplete)
            {
                isPlaybackComplete = percent >= 1 || !voPlaybackSource.isPlaying;
            }

            if (!isPlaybackComplete)
            {
                playbackFillbar.fillAmount = percent;
            }
            else
            {
                playbackFillbar.fillAmount = 1;
            }
        }

        private void InitializePage()
        {

            // Resets the page state for the step's type; each cast assumes the step object is the
            // subclass matching its Type.
            switch (currentStep.Type)
            {
                case TutorialStepBase.StepType.TutorialVO:
                    SetNextButtonInteractiveState(false);
                    voFillbar.fillAmount = 0;
                    isPlaybackComplete = false;
                    currentImageSprite = null;
                    voPlaybackSource.clip = (currentStep as TutorialStepVO).VOClip;
                    voPlaybackSource.Play();
                    break;
                case TutorialStepBase.StepType.UserRecording:
                    string text = (currentStep as TutorialUserRecordingStep).TextToRead;
                    recordingTextToRead.text = text;
                    hasUserRecorded = false;
                    SetNextButtonInteractiveState(false);
                    recordingSavedCover.SetActive(false);
                    startRecordingButton.SetActive(true);
                    stopRecordingButton.SetActive(false);
                    break;
                case TutorialStepBase.StepType.UserPlayback:
                    playbackFillbar.fillAmount = 0;
                    isPlaybackComplete = false;
                    voPlaybackSource.Play();
                    // Playback steps enable Next at once rather than waiting for the replay.
                    SetNextButtonInteractiveState(true);
                    break;
            }
        }

        private void Update()
        {
            // Nothing ticks until a chapter and a step are loaded.
            if(currentChapter == null)
            {
                return;
            }

            if(currentStep == null)
            {
                return;
            }

            switch (currentStep.Type)
            {
                case TutorialStepBase.StepType.TutorialVO:
                    OnTickVOStep();
                    break;
                case TutorialStepBase.StepType.UserRecording:
                    OnTickUserRecordingStep();
                    break;
                case TutorialStepBase.StepType.UserPlayback:
                    OnTickUserPlaybackStep();
                    break;
            }

        }

        private void OnNoChapterError()
        {
            Debug.LogError("No chapter found! Check the asset data!");
        }
    }
}
