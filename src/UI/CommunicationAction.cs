/*
 * Shows one entry in a list of communication options: either a clickable player action or a notice
 * saying why no action is available. Sync stores the action and its position, sets up the text and
 * button, picks which of the two child objects is visible, and starts a slide-in delayed by that
 * position. OnEnable replays the slide-in for an entry that has already been synced. An action is
 * submitted either by the button or, for the entry at index 0 only, by the onDoActionOne event.
 * suppressAction lets each Sync submit at most once.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class CommunicationAction : MonoBehaviour
    {
        [SerializeField] private GameObject playerRequest;
        [SerializeField] private GameObject noActions;
        [SerializeField] private Button button;
        [SerializeField] private TextMeshProUGUI actionText;
        [SerializeField] private Animator animator;
        [SerializeField] private PlayerActionEvent onPlayerActionSubmitted;
        [SerializeField] private VoidEvent onDoActionOne;
        
        [SerializeField] private CommonData commonData;

        private float delayPerIndex = 0.35f;
        /// <summary>
        /// -1 means the entry has never been synced, so OnEnable skips the slide-in until Sync sets
        /// a real index.
        /// </summary>
        private int actionIndex = -1;

        private const string sequenceAnimProperty = "Sequence";

        private AICommunicationSystem.PlayerAction assignedAction;
        
        /// <summary>
        /// Read from the text component the first time a PlayerRequest is synced, then reused so
        /// later syncs keep the same auto-size bounds.
        /// </summary>
        private float baseFontSize = -1f;
        /// <summary>
        /// Cleared by every Sync and set by the first submission, whether from the button or from
        /// the index-0 event.
        /// </summary>
        private bool suppressAction;

        public void Sync(AICommunicationSystem.PlayerAction action, ActionType actionType, int actionIndex, float delayPerIndex)
        {
            assignedAction = action;

            this.actionIndex = actionIndex;
            this.delayPerIndex = delayPerIndex;
            suppressAction = false;

            // Setup displays
            if (actionType == ActionType.PlayerRequest)
            {
                actionText.text = action.DisplayName;
                // For example, a base size of 20 gives auto-sizing a range of 12 to 20, and names
                // that still don't fit end with an ellipsis.
                if (baseFontSize <= 0f)
                    baseFontSize = actionText.fontSize;
                actionText.enableAutoSizing = true;
                actionText.fontSizeMax = baseFontSize;
                actionText.fontSizeMin = baseFontSize * 0.6f;
                actionText.enableWordWrapping = false;
                actionText.overflowMode = TextOverflowModes.Ellipsis;
                button.enabled = true;
            }
            else
            {
                button.enabled = false;
            }

            playerRequest.SetActive(actionType == ActionType.PlayerRequest);
            noActions.SetActive(actionType != ActionType.PlayerRequest);

            // NoActions is not relabelled here, so it keeps whatever text the noActions label
            // already has.
            if (actionType == ActionType.RadioOff || actionType == ActionType.MonitorOnly || actionType == ActionType.OutOfRange)
            {
                var label = noActions.GetComponentInChildren<TextMeshProUGUI>(true);
                if (label != null)
                {
                    // The default arm can only be reached by OutOfRange, because the if above
                    // admits just these three types.
                    label.text = actionType switch
                    {
                        ActionType.RadioOff => "COM1 Radio Off",
                        ActionType.MonitorOnly => "Monitor Only",
                        _ => "Frequency Not In Range"
                    };
                }
            }

            // Play animation sequence
            if (gameObject.activeInHierarchy)
                StartCoroutine(SlideInAsync(actionIndex));
        }

        public void OnButtonPress()
        {
            if (assignedAction == null) return;
            if (suppressAction) return;
            suppressAction = true;
            
            onPlayerActionSubmitted.Invoke(assignedAction);
        }

        private IEnumerator SlideInAsync(int delayIndex)
        {
            // Entries are staggered by position: index 2 with 0.35 s per index waits 0.7 s before
            // the trigger.
            yield return new WaitForSeconds(delayIndex * delayPerIndex);
            
            animator.SetTrigger(sequenceAnimProperty);
        }

        private void TryFireEventOne()
        {
            // Only the first entry answers the shortcut event, so one event submits a single
            // action rather than every listed one.
            if (actionIndex != 0) return;
            if (assignedAction == null) return;
            if (suppressAction) return;
            suppressAction = true;
            
            onPlayerActionSubmitted.Invoke(assignedAction);
        }

        private void OnEnable()
        {
            onDoActionOne.OnEvent += TryFireEventOne;
            
            if (actionIndex == -1) return;
            StartCoroutine(SlideInAsync(actionIndex));
        }

        private void OnDisable()
        {
            onDoActionOne.OnEvent -= TryFireEventOne;
        }

        public enum ActionType
        {
            PlayerRequest,
            NoActions,
            RadioOff,
            MonitorOnly,
            OutOfRange,
        }
    }
}
