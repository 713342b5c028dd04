/*
 * ScriptableObject event channel that reports an error message with optional flags to return to
 * the main menu or to quit; both flags default to false on the delegate and on Invoke.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Error Event")]
public class ErrorEvent : ScriptableObject
{
    public delegate void EventHandler(string error, bool kickToMainMenu = false, bool quitApplication = false);
    public event EventHandler OnEvent;

    public void Invoke(string error, bool kickToMainMenu = false, bool quitApplication = false)
    {
        OnEvent?.Invoke(error, kickToMainMenu, quitApplication);
    }
}
