// Stand-in for Michsky.MUIP.SwitchManager (an on/off switch of the Michsky UI kit): holds isOn and raises its events when switched.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Michsky.MUIP
{
    public class SwitchManager : MonoBehaviour
    {
        [Serializable]
        public class SwitchEvent : UnityEvent<bool> { }

        public bool isOn = true;
        public Button switchButton;

        public SwitchEvent onValueChanged = new SwitchEvent();

        private void Awake()
        {
            if (switchButton == null) switchButton = GetComponent<Button>() ?? gameObject.AddComponent<Button>();
            switchButton.onClick.AddListener(AnimateSwitch);
        }

        /// <summary>What a click does: flips the switch, unless the component is disabled.</summary>
        public void AnimateSwitch()
        {
            if (!enabled) return;
            if (isOn) SetOff();
            else SetOn();
        }

        public void SetOn()
        {
            isOn = true;
            onValueChanged.Invoke(true);
        }

        public void SetOff()
        {
            isOn = false;
            onValueChanged.Invoke(false);
        }

        /// <summary>Sets the state without raising any event.</summary>
        public void SetStateNoMessages(bool state)
        {
            isOn = state;
        }
    }
}
