using System.Collections;
using Michsky.MUIP;
using TMPro;
using UnityEngine;

namespace UI
{
    /// <summary>
    /// Shows flight plan download and import progress on a sliding shade, and animates the Download
    /// Flight button while no download is running.
    /// </summary>
    public class SimbriefDownloadPanel : MonoBehaviour
    {
        [SerializeField] private Animator simbriefDownloadAnimator;
        
        [SerializeField] private GameObject downloadButtonPanel;
        [SerializeField] private GameObject loadingBarPanel;
        [SerializeField] private ProgressBar loadingBar;
        [SerializeField] private TextMeshProUGUI loadingTitle;
        [SerializeField] private CanvasGroup panelCanvasGroup;

        [Space]
        [SerializeField] private GameObject downloadFlightButton;
        [SerializeField] private UIGradient downloadFlightGradient;
        [SerializeField] private float gradientSwingTime = 1f;
        [SerializeField] private float gradientPauseTime = 0.5f;

        [Space]
        [SerializeField] private StringValue simbriefDownloadTaskTitle;
        [SerializeField] private IntValue simbriefDownloadProgress;
        [SerializeField] private BoolValue isApplicationReady;
        [SerializeField] private BoolValue isFlightplanDownloaded;
        [SerializeField] private BoolValue isFlightplanDownloading;
        [SerializeField] private VoidEvent onLoadSimbriefDownloader;
        [SerializeField] private VoidEvent onLoadMsfsImporter;
        [SerializeField] private VoidEvent onResetSimbriefDownloadPanel;

        /// <summary>
        /// This must match the bool parameter name in the animator controller.
        /// </summary>
        private const string isDownKey = "IsDown";
        private float loadingBarProgressAt;
        private bool isDownloading;
        private bool isPanelDown;
        private bool sequenceComplete;
        private bool isDownloadButtonActive;
        private Coroutine gradientSwingRoutine;

        /// <summary>
        /// Callback for the download simbrief button being pressed
        /// </summary>
        public void OnDownloadSimbriefButton()
        {
            onLoadSimbriefDownloader.Invoke();
            // Progress and the smoothed bar both restart at zero, so the bar does not slide back
            // down from the last run.
            simbriefDownloadProgress.SetValue(0);
            loadingBarProgressAt = 0f;
            SetButtonState(false);
            SetDownloadFlightButtonActive(false);
        }

        /// <summary>
        /// Callback for the import from MSFS button being pressed
        /// </summary>
        public void OnImportFromMsfsButton()
        {
            onLoadMsfsImporter.Invoke();
            simbriefDownloadProgress.SetValue(0);
            loadingBarProgressAt = 0f;
            SetButtonState(false);
            SetDownloadFlightButtonActive(false);
        }

        /// <summary>
        /// Reset panel to the main state
        /// </summary>
        public void OnInitializePanel()
        {
            // Returns the panel to its idle state; sequenceComplete is cleared so the next
            // download can finish again.
            SetShadeDown(false);
            SetButtonState(true);
            sequenceComplete = false;
            isDownloading = false;
        }

        /// <summary>
        /// Sync UI to the main state
        /// </summary>
        /// <param name="state"> true if button should be active </param>
        private void SetButtonState(bool state)
        {
            downloadButtonPanel.SetActive(state);
            loadingBarPanel.SetActive(!state);
        }

        /// <summary>
        /// Sets the panel to the active "down" state or inactive "up" state
        /// </summary>
        /// <param name="down"> bool to set the panel state </param>
        private void SetShadeDown(bool down)
        {
            isPanelDown = down;
            // While the shade is up, the canvas group lets clicks pass through to what is under
            // it.
            panelCanvasGroup.blocksRaycasts = down;
            simbriefDownloadAnimator.SetBool(isDownKey, down);
        }
        
        /// <summary>
        /// Toggles the gradient animation on the Download Flight button
        /// </summary>
        /// <param name="state"> bool to set the button state </param>
        private void SetDownloadFlightButtonActive(bool state)
        {
            // Repeated calls with the same state return here without restarting the gradient
            // animation.
            if (isDownloadButtonActive == state)
            {
                return;
            }

            isDownloadButtonActive = state;
            downloadFlightButton.SetActive(state);

            // Any running swing stops before a new one starts, so two coroutines never drive the
            // offset at once.
            if (gradientSwingRoutine != null)
            {
                StopCoroutine(gradientSwingRoutine);
                gradientSwingRoutine = null;
            }

            if (state)
            {
                gradientSwingRoutine = StartCoroutine(GradientSwingAsync());
            }
        }

        /// <summary>
        /// Swings the button gradient back and forth between -1 and 1
        /// </summary>
        private IEnumerator GradientSwingAsync()
        {
            var pause = new WaitForSeconds(gradientPauseTime);
            
            while (true)
            {
                // Yielding a nested IEnumerator runs it to the end before the next step.
                yield return GradientSweepAsync(-1f, 1f);
                yield return pause;

                yield return GradientSweepAsync(1f, -1f);
                yield return pause;
            }
        }

        /// <summary>
        /// Linearly interpolates between two gradient offset values over gradientSwingTime using Time.deltaTime
        /// </summary>
        /// <param name="from"> starting offset </param>
        /// <param name="to"> ending offset </param>
        private IEnumerator GradientSweepAsync(float from, float to)
        {
            var elapsed = 0f;
            // The last frame can overshoot, but Mathf.Lerp clamps t, so the offset ends exactly at
            // the target. A swing time of zero or less skips the sweep.
            while (elapsed < gradientSwingTime)
            {
                elapsed += Time.deltaTime;
                downloadFlightGradient.Offset = Mathf.Lerp(from, to, elapsed / gradientSwingTime);
                yield return null;
            }
        }

        /// <summary>
        /// Wait a couple seconds and then bring the panel back up after a successful download
        /// </summary>
        private IEnumerator SequenceCompleteAsync()
        {
            yield return new WaitForSeconds(1.5f);
            SetShadeDown(false);
        }
        
        /// <summary>
        /// Check for updates on the Simbrief download status and report it to the user
        /// </summary>
        private void Update()
        {
            // Nothing updates until the application reports ready, including the progress bar.
            if (!isApplicationReady.Value)
            {
                return;
            }
            
            // An externally started download also lowers the shade, not only the two buttons.
            if (isFlightplanDownloading.Value && !isDownloading)
            {
                isDownloading = true;
                SetButtonState(false);
                SetDownloadFlightButtonActive(false);
                SetShadeDown(true);
            }

            var downloadProgressAt = simbriefDownloadProgress.Value;
            // Moves about 3*deltaTime of the remaining gap each frame; at 60 fps that is 5%, so
            // the bar eases toward the target.
            loadingBarProgressAt = Mathf.Lerp(loadingBarProgressAt, downloadProgressAt, Time.deltaTime * 3);
            loadingBar.SetPercent(loadingBarProgressAt);
            loadingTitle.text = simbriefDownloadTaskTitle.Value;

            // Wait for progress bar to complete
            if (sequenceComplete)
            {
                return;
            }

            if (isFlightplanDownloaded.Value)
            {
                // The completion sequence runs only when the shade is down; otherwise each frame
                // returns here without action.
                if (isPanelDown)
                {
                    sequenceComplete = true;
                    StartCoroutine(SequenceCompleteAsync());
                }

                return;
            }

            if (isFlightplanDownloading.Value)
            {
                return;
            }

            // A download that ended without a finished plan restores the buttons and raises the
            // shade.
            if (isDownloading)
            {
                isDownloading = false;
                SetButtonState(true);
                SetShadeDown(false);
            }

            // Show the Download Flight button once all other states are ruled out
            SetDownloadFlightButtonActive(true);
        }
        
        private void OnEnable()
        {
            onResetSimbriefDownloadPanel.OnEvent += OnInitializePanel;
            // Reset on enable because OnDisable stops the coroutine without clearing this flag.
            isDownloadButtonActive = false;
            downloadFlightButton.SetActive(false);
        }

        private void OnDisable()
        {
            onResetSimbriefDownloadPanel.OnEvent -= OnInitializePanel;
            if (gradientSwingRoutine != null)
            {
                StopCoroutine(gradientSwingRoutine);
                gradientSwingRoutine = null;
            }
        }
    }
}
