/*
 * ScriptableObject event channel that forwards an airport ICAO code and its new elevation to
 * subscribed handlers; without subscribers Invoke does nothing.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Airport Altitude Update Event")]
public class AirportAltitudeUpdateEvent : ScriptableObject
{
    public delegate void EventHandler(string icao, int newElevation);
    public event EventHandler OnEvent;

    public void Invoke(string icao, int newElevation)
    {
        OnEvent?.Invoke(icao, newElevation);
    }
}
