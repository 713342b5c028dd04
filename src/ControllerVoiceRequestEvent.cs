/*
 * ScriptableObject request channel that asks a subscriber for a ControllerCharacter, given an area
 * code, a world coordinate and an airport ICAO code.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Controller Voice Request Event")]
public class ControllerVoiceRequestEvent : ScriptableObject
{
    public delegate ControllerVoices.ControllerCharacter EventHandler(string areaCode, WorldCoordinate value, string airportIcao);
    public event EventHandler OnEvent;

    public ControllerVoices.ControllerCharacter Invoke(string areaCode, WorldCoordinate value, string airportIcao)
    {
        // With no subscriber this returns null; with several, only the last handler's result comes
        // back.
        return OnEvent?.Invoke(areaCode, value, airportIcao);
    }
}
