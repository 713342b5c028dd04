/*
 * Parameterless ScriptableObject event channel whose Invoke does nothing when no handler is
 * subscribed.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Void Event")]
public class VoidEvent : ScriptableObject
{
    public delegate void EventHandler();
    public event EventHandler OnEvent;

    public void Invoke()
    {
        OnEvent?.Invoke();
    }
}
