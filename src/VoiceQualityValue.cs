using UnityEngine;

//A scriptable object to store the voice quality setting.
[CreateAssetMenu(menuName = "TorriLio/Data/Voice Quality Value")]
public class VoiceQualityValue : ScriptableObject
{
    /// <summary>
    /// Public field, set in the inspector or by code; it has no change event.
    /// </summary>
    public SpeechEngine.SpeechGenerator.SpeechVoiceQuality speechVoiceQuality;
}
