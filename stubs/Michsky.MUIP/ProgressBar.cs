// Stand-in for Michsky.MUIP.ProgressBar (a progress bar of the Michsky UI kit): holds its percent, runs on its own at speed while isOn.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Michsky.MUIP
{
    public class ProgressBar : MonoBehaviour
    {
        [Serializable]
        public class ProgressBarEvent : UnityEvent<float> { }

        public Image loadingBar;

        public bool isOn;
        public bool restart;
        public float currentPercent;
        public float speed;
        public float minValue = 0;
        public float maxValue = 100;
        public ProgressBarEvent onValueChanged = new ProgressBarEvent();

        private void Update()
        {
            if (!isOn) return;
            currentPercent += speed * Time.deltaTime;
            if (currentPercent >= maxValue) currentPercent = restart ? minValue : maxValue;
            else if (currentPercent <= minValue) currentPercent = restart ? maxValue : minValue;
            UpdateUI();
        }

        public void SetPercent(float value)
        {
            currentPercent = value;
            UpdateUI();
            onValueChanged.Invoke(currentPercent);
        }

        /// <summary>Shows currentPercent on the bar's fill.</summary>
        public void UpdateUI()
        {
            if (loadingBar != null) loadingBar.fillAmount = Mathf.InverseLerp(minValue, maxValue, currentPercent);
        }
    }
}
