/*
 * Checks an email entered twice before handing it on. Every edit of the fields recomputes
 * EmailsMatch, whose setter also switches the match and no-match indicators. The Enter button, or
 * the Enter key event, rejects mismatched input, checks the lowercased address against a pattern,
 * and then either invokes onCommitEvent with it or shows an error. Enabling the panel clears both
 * fields and subscribes the Tab and Enter key events. Tab moves focus through inputFields in a
 * cycle.
 */
using System.Collections.Generic;
using Michsky.MUIP;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UI
{
    public class EmailValidator : MonoBehaviour
    {
        [SerializeField] private CustomInputField emailBase;
        [SerializeField] private CustomInputField emailConfirm;

        [Header("Refs")]
        [SerializeField] private MainInterfaceErrorHandler errorHandler;
        [SerializeField] private GameObject noMatch;
        [SerializeField] private GameObject match;

        [Header("Key Events")]
        [SerializeField] private VoidEvent onTabKeyDown;
        [SerializeField] private VoidEvent onEnterKeyDown;

        [Space]
        [SerializeField] private List<CustomInputField> inputFields = new List<CustomInputField>();

        [Space]
        [SerializeField] private UnityEvent<string> onCommitEvent;
        [SerializeField] private UnityEvent onCancelEvent;

        private bool emailsMatch;
        /// <summary>
        /// All writes go through this setter, so the two indicators always show opposite states of
        /// the stored flag.
        /// </summary>
        private bool EmailsMatch
        {
            get => emailsMatch;
            set
            {
                emailsMatch = value;
                match.SetActive(value);
                noMatch.SetActive(!value);
            }
        }

        public void OnEmailValueChanged()
        {
            // An empty first field never counts as a match, even when both fields are empty.
            bool validInput = !string.IsNullOrEmpty(emailBase.inputText.text);

            // The comparison uses the raw text and is case-sensitive; lowercasing only affects the
            // value that is validated and committed.
            EmailsMatch = validInput && emailBase.inputText.text == emailConfirm.inputText.text;
        }

        public void OnEnterButton()
        {
            string email = emailBase.inputText.text.ToLower();

            if (!EmailsMatch)
            {
                errorHandler.DisplayError("Emails do not match!", false, false);
                return;
            }

            // Email must not be one of the invalid inputs (None)
            // Email must match the required format
            if (email.Length >= 4 && System.Text.RegularExpressions.Regex.IsMatch(email, @"^(?!None$)(?!\s*$)[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}$"))
            {
                onCommitEvent.Invoke(email);
            }
            else
            {
                errorHandler.DisplayError("Invalid Email! Please enter a valid email.", false, false);
            }
        }

        public void OnCancelButton()
        {
            onCancelEvent.Invoke();
        }

        public void OnPanelOpened()
        {
            ClearInputs();
        }

        public void ClearInputs()
        {
            emailBase.inputText.text = string.Empty;
            emailConfirm.inputText.text = string.Empty;
            EmailsMatch = false;
        }

        private void TabItem()
        {
            for (int i = 0; i < inputFields.Count; i++)
            {
                if (inputFields[i].inputText.isFocused)
                {
                    // Focus wraps around: with three fields, Tab from index 2 moves to index 0. If
                    // no field has focus, nothing happens.
                    int nextIndex = (i + 1) % inputFields.Count;
                    inputFields[nextIndex].inputText.Select();
                    inputFields[nextIndex].inputText.ActivateInputField();
                    break;
                }
            }
        }

        private void OnEnable()
        {
            // Each time the panel is enabled it starts with empty fields and the indicators show
            // no match.
            OnPanelOpened();
            
            onTabKeyDown.OnEvent += TabItem;
            // The Enter key runs the same checks as the button.
            onEnterKeyDown.OnEvent += OnEnterButton;
        }
        
        private void OnDisable()
        {
            onTabKeyDown.OnEvent -= TabItem;
            onEnterKeyDown.OnEvent -= OnEnterButton;
        }
    }
}
