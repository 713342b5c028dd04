/*
 * One info box row. Sync sets its title and info text, picks an even or odd background from its
 * index, and starts a slide-in delayed by its delay index. SetText changes the text alone, without
 * the animation. After the first slide-in, the stored delay becomes the row index, so re-enabling
 * replays the animation with a delay based on the row's position.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class InfoBoxItem : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI titleText;
        [SerializeField] private TextMeshProUGUI infoText;
        [SerializeField] private Image backgroundImage;
        [SerializeField] private Animator animator;

        [Space]
        [SerializeField] private Color evenColor;
        [SerializeField] private Color oddColor;

        /// <summary>
        /// -1 in either field means the row has never been synced; OnEnable checks delayIndex to
        /// skip the animation.
        /// </summary>
        private int index = -1;
        private int delayIndex = -1;

        private const string transitionInKey = "TransitionIn";
        private const float delayPerIndex = 0.15f;

        public void Sync(string title, string info, int index, int delayIndex)
        {
            this.delayIndex = delayIndex;
            this.index = index;

            titleText.text = title;

            // Info is passed through CapitalizeFirstLetterInAllWords only when GetStringAllLower
            // reports it as all lower case; other text is shown as given.
            if (StringUtilities.GetStringAllLower(info))
            {
                info = StringUtilities.CapitalizeFirstLetterInAllWords(info);
            }

            infoText.text = info;
            // Colours alternate by index: index 1 gets oddColor and index 2 gets evenColor.
            backgroundImage.color = index % 2 == 0? evenColor : oddColor;

            if (!gameObject.activeInHierarchy) return;
            
            // Play animation sequence
            StartCoroutine(SlideInAsync(delayIndex));
        }

        // Updates the displayed text without replaying the slide-in animation.
        public void SetText(string title, string info)
        {
            titleText.text = title;
            infoText.text = info;
        }

        private IEnumerator SlideInAsync(int delayIndex)
        {
            // Delay index 3 waits 0.45 s before the trigger.
            yield return new WaitForSeconds(delayIndex * delayPerIndex);
            animator.SetTrigger(transitionInKey);
            // From now on the delay equals the row index, so a row at index 5 waits 0.75 s when
            // re-enabled.
            this.delayIndex = index;
        }

        private void OnEnable()
        {
            if (delayIndex == -1) return;

            // Play animation sequence
            StartCoroutine(SlideInAsync(delayIndex));
        }
    }
}
