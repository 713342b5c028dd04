/*
 * Marks a single input field valid or invalid by its length, showing one of two indicators. Every
 * edit rechecks it, and each enable clears the field first.
 */
using Michsky.MUIP;
using UnityEngine;

namespace UI
{
    public class InputValidator : MonoBehaviour
    {
        [SerializeField] private CustomInputField inputField;
        [SerializeField] private int minLength = 8;

        [SerializeField] private GameObject noMatch;
        [SerializeField] private GameObject match;
        
        private bool inputValid;

        private bool InputValid
        {
            get => inputValid;
            set
            {
                inputValid = value;
                match.SetActive(value);
                noMatch.SetActive(!value);
            }
        }

        public void OnInputChanged()
        {
            // With the default minLength of 8, seven characters show noMatch and eight show match.
            InputValid = inputField.inputText.text.Length >= minLength;
        }

        private void OnEnable()
        {
            inputField.inputText.text = string.Empty;
            OnInputChanged();
        }
    }
}
