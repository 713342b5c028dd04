/*
 * Switches the menu title: the title of the window being left goes into the previous label, the
 * new window's title into the current label, then the title animator plays Idle and then
 * Transition.
 */
using UnityEngine;

namespace UI
{
    public class MenuTitleSetter : MonoBehaviour
    {
        [SerializeField]
        private Animator titleAnimator;
        [SerializeField]
        private TMPro.TextMeshProUGUI titleCurrent;
        [SerializeField]
        private TMPro.TextMeshProUGUI titlePrevious;

        [Space]
        [SerializeField]
        private System.Collections.Generic.List<string> windowTitles = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Index of the window shown last; it starts at 0, so the first call shows entry 0 as the
        /// previous title.
        /// </summary>
        private int prevIndex;

        public void OnSetWindow(int index)
        {
            titlePrevious.text = windowTitles[prevIndex];
            titleCurrent.text = windowTitles[index];
            titleAnimator.Play("Idle");
            titleAnimator.Play("Transition");

            prevIndex = index;
        }
    }
}
