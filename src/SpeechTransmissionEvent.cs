/*
 * ScriptableObject event channel that passes a SpeechTransmission request to subscribed handlers;
 * Invoke does nothing when none are subscribed.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Speech Request Event")]
public class SpeechTransmissionEvent : ScriptableObject
{
    public delegate void EventHandler(SpeechEngine.SpeechTransmission request);
    public event EventHandler OnEvent;

    public void Invoke(SpeechEngine.SpeechTransmission request)
    {
        OnEvent?.Invoke(request);
    }
}
