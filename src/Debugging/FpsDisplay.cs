/*
 * Shows a smoothed frame rate in a text label and lets a shared bool setting switch the label on
 * and off. Update moves a running frame time 10% of the way toward each new frame's delta before
 * inverting it, so a jump from 16.7 ms to 33.3 ms changes the reading gradually. A setting change
 * that arrives before Start marks visibility as overridden, so Start's default hide does not undo
 * it.
 */
#nullable enable
using TMPro;
using UnityEngine;

namespace Debugging
{
    public class FpsDisplay : MonoBehaviour
    {
        [SerializeField] private GameObject? fpsObject;
        [SerializeField] private TextMeshProUGUI? fpsText;
        [SerializeField] private BoolValue? showFpsSetting;

        private float deltaTime;
        private bool overrideDefaultVisibility;

        private void SetVisibility(bool state)
        {
            overrideDefaultVisibility = true;
            fpsObject!.SetActive(state);
        }

        private void Update()
        {
            deltaTime += (Time.deltaTime - deltaTime) * 0.1f;
            float fps = 1.0f / deltaTime;
            fpsText!.text = $"{fps:0.} FPS";
        }

        private void Start()
        {
            if (overrideDefaultVisibility) return;
            fpsObject!.SetActive(false);
        }

        private void OnEnable()
        {
            showFpsSetting!.OnValueChanged += SetVisibility;
        }

        private void OnDisable()
        {
            showFpsSetting!.OnValueChanged -= SetVisibility;
        }
    }
}
