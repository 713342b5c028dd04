/*
 * Switches the tutorial menu's windows by name and opens external web pages through
 * Application.OpenURL. Starting an interactive chapter opens its window before telling the
 * controller to load the chapter. Start shows window index 0.
 */
using Michsky.MUIP;
using UnityEngine;

namespace Tutorial
{
    public class TutorialPanel : MonoBehaviour
    {
        [SerializeField] private WindowManager windowManager;
        [SerializeField] private InteractiveTutorialController interactiveTutorialController;

        private const string windowTrafficTutorial = "TrafficTutorial";
        private const string windowTutorialChapterSelection = "TutorialChapterSelection";
        private const string windowSelection = "Selection";
        private const string windowInteractiveTutorial = "InteractiveTutorial";
        private const string wikiUrl = "https://wiki.atcsim.example/";
        private const string fbwUrl = "https://api.flybywiresim.com/installer";

        /// <summary>
        /// Also called by the interactive controller when a chapter runs past its last step,
        /// returning the user to chapter selection.
        /// </summary>
        public void OnInteractiveTutorialButton()
        {
            windowManager.OpenWindow(windowTutorialChapterSelection);
        }

        public void OnWikiButton()
        {
            Application.OpenURL(wikiUrl);
        }

        public void OnFbwInstallerButton()
        {
            Application.OpenURL(fbwUrl);
        }

        public void OnTrafficTutorialButton()
        {
            windowManager.OpenWindow(windowTrafficTutorial);
        }
        /// <summary>
        /// Leaving the traffic tutorial returns to the selection window.
        /// </summary>
        public void OnTrafficBackButton()
        {
            ResetSelectionPanel();
        }

        public void OnStartInteractiveTutorial(int index)
        {
            // The window is opened before StartTutorial so the chapter loads into a visible page.
            windowManager.OpenWindow(windowInteractiveTutorial);
            interactiveTutorialController.StartTutorial(index);
        }

        public void ResetSelectionPanel()
        {
            windowManager.OpenWindow(windowSelection);
        }

        private void Start()
        {
            windowManager.OpenWindowByIndex(0);
        }
    }
}
