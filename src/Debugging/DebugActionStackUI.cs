/*
 * Shows the player's pending actions as a debug list in a text box. While the component is
 * enabled, it rebuilds the text each time the action stack raises its update event.
 */
using System.Text;
using System.Linq;
using TMPro;
using UnityEngine;

namespace Debugging
{
    public class DebugActionStackUI : MonoBehaviour
    {
        [SerializeField] private PlayerActionStack actionStack;
        [SerializeField] private TMP_Text actionBox;

        public void UpdateActions()
        {
            // Response actions take priority, and request actions are listed only when there are
            // no responses.
            var actions = actionStack.HasResponses 
                ? actionStack.ResponseActions.ToList() 
                : actionStack.RequestActions.ToList();

            var sb = new StringBuilder();

            foreach (var action in actions)
            {
                sb.AppendLine($"> {action.actionName}<br>");
            }

            actionBox.text = sb.ToString();
        }

        private void OnEnable()
        {
            actionStack.OnActionsUpdated += UpdateActions;
        }

        private void OnDisable()
        {
            actionStack.OnActionsUpdated -= UpdateActions;
        }
    }
}
