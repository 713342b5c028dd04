/*
 * ScriptableObject event channel that hands an Airport to subscribed handlers; Invoke does nothing
 * when none are subscribed.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Airport Event")]
public class AirportEvent : ScriptableObject
{
    public delegate void EventHandler(Airport airport);
    public event EventHandler OnEvent;

    public void Invoke(Airport airport)
    {
        OnEvent?.Invoke(airport);
    }
}
