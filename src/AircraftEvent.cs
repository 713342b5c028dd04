/*
 * ScriptableObject event channel that passes an Aircraft to subscribed handlers; Invoke does
 * nothing when none are subscribed.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Aircraft Event")]
public class AircraftEvent : ScriptableObject
{
    public delegate void EventHandler(Aircraft value);
    public event EventHandler OnEvent;

    public void Invoke(Aircraft value)
    {
        OnEvent?.Invoke(value);
    }
}
