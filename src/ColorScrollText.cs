using UnityEngine;

using TMPro;

/// <summary>
/// Scrolls colors on simple text objects. For MOTD feature, this is looped over the duration of the cycle for a nice color effect in the MOTD box.
/// Good for text that fades from one color to another.
/// </summary>
public class ColorScrollText : MonoBehaviour
{
    [SerializeField] private Gradient colorGrad;
    [SerializeField] private float cycleDuration;
    [SerializeField] private TextMeshProUGUI targetText;

    private float startTime;

    private void OnEnable()
    {
        startTime = Time.time;
    }

    private void Update()
    {
        float time = Time.time - startTime;

        // A cycleDuration of 0 divides by zero and yields NaN or infinity before the clamp.
        float cycle = Mathf.Clamp01(time / cycleDuration);

        if (time > cycleDuration)
        {
            // Restarts the time base once a cycle has finished, so each pass ends on the
            // gradient's last colour.
            startTime = Time.time;
        }

        Color grad = colorGrad.Evaluate(cycle);
        targetText.color = grad;
    }
}
