// Stand-in for Michsky.MUIP.CustomInputField (a text field of the Michsky UI kit): wraps a TMP_InputField and tracks whether its label is raised.
using TMPro;
using UnityEngine;

namespace Michsky.MUIP
{
    public class CustomInputField : MonoBehaviour
    {
        public TMP_InputField inputText;

        /// <summary>True while the field shows as active (focused or holding text).</summary>
        public bool isActive { get; private set; }

        private void Awake()
        {
            if (inputText == null) inputText = GetComponent<TMP_InputField>() ?? gameObject.AddComponent<TMP_InputField>();
        }

        public void AnimateIn()
        {
            isActive = true;
        }

        /// <summary>Lowers the label, unless the field holds text.</summary>
        public void AnimateOut()
        {
            if (inputText != null && !string.IsNullOrEmpty(inputText.text)) return;
            isActive = false;
        }

        public void UpdateState()
        {
            if (inputText != null && !string.IsNullOrEmpty(inputText.text)) AnimateIn();
            else AnimateOut();
        }

        public void UpdateStateInstant()
        {
            UpdateState();
        }
    }
}
