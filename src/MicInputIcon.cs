using UnityEngine;

using UnityEngine.UI;

/// <summary>
/// UI RADIO INPUT ICON
/// Lights the microphone icon while push-to-talk is held and fades it out
/// over a short time after release.
/// </summary>
public class MicInputIcon : MonoBehaviour
{
    [SerializeField] private Gradient fade;

    [SerializeField] private Image icon;

    [SerializeField] private BoolEvent onPushToTalk;

    bool isListening = false;
    /// <summary>
    /// Set well in the past so the fade has already run out before the first press.
    /// </summary>
    float startTime = -9999;
    const float fadeTime = 1.5f;

    private void PushToTalkButton(bool state)
    {
        isListening = state;

        // Release keeps startTime as the press time, so the fade is timed from the press, not from
        // the release.
        if (state == false)
            return;

        startTime = Time.time;
        icon.color = fade.Evaluate(1);
    }

    private void Update()
    {
        if (isListening)
            return;

        // Goes from 1 down to 0 over 1.5 s measured from startTime.
        float transition = 1 - Mathf.Clamp01((Time.time - startTime) / fadeTime);

        icon.color = fade.Evaluate(transition);
    }

    void OnEnable()
    {
        onPushToTalk.OnEvent += PushToTalkButton;
    }

    private void OnDisable()
    {
        onPushToTalk.OnEvent -= PushToTalkButton;
    }
}
