// Stand-in for Michsky.MUIP.ModalWindowManager (a modal window of the Michsky UI kit): opens, closes, shows its title and description, raises its events.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Michsky.MUIP
{
    public class ModalWindowManager : MonoBehaviour
    {
        public Image windowIcon;
        public TextMeshProUGUI windowTitle;
        public TextMeshProUGUI windowDescription;
        public Button confirmButton;
        public Button cancelButton;

        public Sprite icon;
        public string titleText = "Title";
        [TextArea] public string descriptionText = "Description here";

        public UnityEvent onOpen = new UnityEvent();
        public UnityEvent onClose = new UnityEvent();
        public UnityEvent onConfirm = new UnityEvent();
        public UnityEvent onCancel = new UnityEvent();

        public bool isOn;

        private string shownTitle;
        private string shownDescription;

        private void Awake()
        {
            // A window built without its text objects gets its own, so callers can write to them.
            if (windowTitle == null) windowTitle = CreateText("Title");
            if (windowDescription == null) windowDescription = CreateText("Description");

            if (confirmButton != null) confirmButton.onClick.AddListener(Confirm);
            if (cancelButton != null) cancelButton.onClick.AddListener(Cancel);
        }

        private void Start()
        {
            UpdateUI();
        }

        private TextMeshProUGUI CreateText(string part)
        {
            var child = new GameObject(name + " " + part);
            child.transform.SetParent(transform, false);
            return child.AddComponent<TextMeshProUGUI>();
        }

        /// <summary>Writes titleText, descriptionText and icon into the window.</summary>
        public void UpdateUI()
        {
            if (windowIcon != null && icon != null) windowIcon.sprite = icon;
            if (windowTitle != null) windowTitle.text = titleText;
            if (windowDescription != null) windowDescription.text = descriptionText;
            shownTitle = titleText;
            shownDescription = descriptionText;
        }

        public void Open()
        {
            if (isOn) return;
            gameObject.SetActive(true);
            isOn = true;
            // Text set through titleText/descriptionText since the last UpdateUI is shown; text
            // written straight into the window's text objects is left as it is.
            if (!string.Equals(shownTitle, titleText) || !string.Equals(shownDescription, descriptionText))
                UpdateUI();
            onOpen.Invoke();
        }

        public void Close()
        {
            if (!isOn) return;
            isOn = false;
            onClose.Invoke();
            gameObject.SetActive(false);
        }

        /// <summary>What the confirm button does: raises onConfirm, then closes.</summary>
        public void Confirm()
        {
            onConfirm.Invoke();
            Close();
        }

        /// <summary>What the cancel button does: raises onCancel, then closes.</summary>
        public void Cancel()
        {
            onCancel.Invoke();
            Close();
        }
    }
}
