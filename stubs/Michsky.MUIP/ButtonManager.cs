// Stand-in for Michsky.MUIP.ButtonManager (a button of the Michsky UI kit): holds its text and interactable state, raises onClick when pressed.
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Michsky.MUIP
{
    public class ButtonManager : MonoBehaviour
    {
        public string buttonText = "Button";
        public Sprite buttonIcon;
        public TextMeshProUGUI normalText;
        public Image normalImage;
        public bool isInteractable = true;
        public Button buttonVar;
        public UnityEvent onClick = new UnityEvent();

        private void Awake()
        {
            if (buttonVar == null) buttonVar = GetComponent<Button>() ?? gameObject.AddComponent<Button>();
            buttonVar.onClick.AddListener(Click);
            UpdateUI();
        }

        /// <summary>What a press does: raises onClick while the button is interactable.</summary>
        public void Click()
        {
            if (!isInteractable || !enabled) return;
            onClick.Invoke();
        }

        public void Interactable(bool value)
        {
            isInteractable = value;
            if (buttonVar != null) buttonVar.interactable = value;
        }

        /// <summary>Shows buttonText, buttonIcon and isInteractable on the button.</summary>
        public void UpdateUI()
        {
            if (normalText != null) normalText.text = buttonText;
            if (normalImage != null && buttonIcon != null) normalImage.sprite = buttonIcon;
            if (buttonVar != null) buttonVar.interactable = isInteractable;
        }
    }
}
