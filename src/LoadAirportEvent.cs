/*
 * ScriptableObject event channel that requests an airport load by ICAO code, with flags for
 * loading from file, traffic use and forcing. Callers of Invoke must always pass the scenery code
 * explicitly.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Load Airport Event")]
public class LoadAirportEvent : ScriptableObject
{
    public delegate void EventHandler(string icao, bool loadAirportFromFile, string sceneryCode = "", bool isTraffic = false, bool forceLoad = false);
    public event EventHandler OnEvent;

    public void Invoke(string icao, bool loadAirportFromFile, string sceneryCode, bool isTraffic = false, bool forceLoad = false)
    {
        OnEvent?.Invoke(icao, loadAirportFromFile, sceneryCode, isTraffic, forceLoad);
    }
}
