/*
 * Checks that a password and its confirmation agree and meet a minimum length, shows a match or
 * no-match marker, and hands the password on through onCommitEvent when it is accepted.
 * OnPasswordValueChanged recomputes the PasswordsMatch property, and that property's setter keeps
 * the two marker objects in step with the flag. OnEnterButton reads the stored flag, so it relies
 * on OnPasswordValueChanged having run after the last edit. While the component is enabled, shared
 * Tab and Enter events drive focus cycling and submission, and enabling it also clears both
 * fields.
 */
using System.Collections.Generic;
using Michsky.MUIP;
using UnityEngine;
using UnityEngine.Events;

namespace UI
{
    public class PasswordValidator : MonoBehaviour
    {
        [SerializeField] private CustomInputField passwordBase;
        [SerializeField] private CustomInputField passwordConfirm;
        [Header("Refs")]
        [SerializeField] private MainInterfaceErrorHandler errorHandler;
        [SerializeField] private GameObject noMatch;
        [SerializeField] private GameObject match;

        [Header("Key Events")]
        [SerializeField] private VoidEvent onTabKeyDown;
        [SerializeField] private VoidEvent onEnterKeyDown;
        
        [Space]
        [SerializeField] private UnityEvent<string> onCommitEvent;
        [SerializeField] private UnityEvent onCancelEvent;

        [Space]
        [SerializeField] private List<CustomInputField> inputFields = new ();

        /// <summary>
        /// Both the match check and the submit check use this value, but the error message in
        /// OnEnterButton writes 8 out on its own, so the two must be changed together.
        /// </summary>
        private const int MinimumPasswordLength = 8;

        private bool passwordsMatch;

        /// <summary>
        /// Assigning this property is the only place here that toggles match and noMatch, so after
        /// every assignment exactly one of the two markers is shown.
        /// </summary>
        private bool PasswordsMatch
        {
            get => passwordsMatch;
            set
            {
                passwordsMatch = value;
                match.SetActive(value);
                noMatch.SetActive(!value);
            }
        }
        
        /// <summary>
        /// Update UI according to input password correctness
        /// </summary>
        public void OnPasswordValueChanged()
        {
            var underMinLength = passwordBase.inputText.text.Length < MinimumPasswordLength;
            var isEmpty = string.IsNullOrEmpty(passwordBase.inputText.text);
            // A match needs at least 8 characters in the first field and identical text in both
            // fields. For example, "abc" in both fields gives false because it is too short, so
            // the no-match marker shows.
            PasswordsMatch = !(underMinLength | isEmpty) && passwordBase.inputText.text == passwordConfirm.inputText.text;
        }

        /// <summary>
        /// Validate and passes input password if valid
        /// </summary>
        public void OnEnterButton()
        {
            if (!PasswordsMatch)
            {
                errorHandler.DisplayError("Passwords do not match!", false, false);
                return;
            }
            
            // This is reached only when the flag is true. It re-reads the current text, so a short
            // password still cannot be committed if the text changed without
            // OnPasswordValueChanged running.
            if (passwordBase.inputText.text.Length < MinimumPasswordLength)
            {
                errorHandler.DisplayError("Password must be at least 8 characters!", false, false);
                return;
            }
            
            onCommitEvent.Invoke(passwordBase.inputText.text);
        }

        /// <summary>
        /// Cancel changes
        /// </summary>
        public void OnCancelButton()
        {
            onCancelEvent.Invoke();
        }
        
        /// <summary>
        /// When the panel is opened, clear the inputs
        /// </summary>
        public void OnPanelOpened()
        {
            ClearInputs();
        }

        /// <summary>
        /// Clears the inputs of the panel
        /// </summary>
        public void ClearInputs()
        {
            passwordBase.inputText.text = string.Empty;
            passwordConfirm.inputText.text = string.Empty;
            // Resetting through the property rather than the backing field also hides the match
            // marker and shows noMatch.
            PasswordsMatch = false;
        }

        /// <summary>
        /// Change the input focus
        /// </summary>
        private void TabItem()
        {
            for (var i = 0; i < inputFields.Count; i++)
            {
                if (inputFields[i].inputText.isFocused)
                {
                    // Focus wraps to the first field after the last one: with three fields, focus
                    // on index 2 moves to (2 + 1) % 3 = 0. If no field is focused, the loop ends
                    // without moving focus.
                    var next = (i + 1) % inputFields.Count;
                    inputFields[next].inputText.Select();
                    inputFields[next].inputText.ActivateInputField();
                    return;
                }
            }
        }
        
        private void OnEnable()
        {
            OnPanelOpened();
            
            // OnDisable removes these same handlers, so each enable adds exactly one subscription
            // and repeated enable cycles do not stack calls.
            onTabKeyDown.OnEvent += TabItem;
            onEnterKeyDown.OnEvent += OnEnterButton;
        }
        
        private void OnDisable()
        {
            onTabKeyDown.OnEvent -= TabItem;
            onEnterKeyDown.OnEvent -= OnEnterButton;
        }
    }
}
