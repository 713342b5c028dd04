/*
 * Parameterless ScriptableObject event channel: Invoke calls the subscribed handlers and does
 * nothing when there are none.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Audio SFX Event")]
public class AudioSFXEvent : ScriptableObject
{
    public delegate void EventHandler();
    public event EventHandler OnEvent;

    public void Invoke()
    {
        OnEvent?.Invoke();
    }
}
