/*
 * ScriptableObject event channel that passes a Camera to subscribed handlers; Invoke does nothing
 * when none are subscribed.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Taxi Map Registration Event")]
public class TaxiMapRegistrationEvent : ScriptableObject
{
    public delegate void EventHandler(Camera targetCamera);
    public event EventHandler OnEvent;

    public void Invoke(Camera targetCamera)
    {
        OnEvent?.Invoke(targetCamera);
    }
}
