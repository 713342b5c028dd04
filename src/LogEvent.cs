using UI;
using UnityEngine;

/// <summary>
/// ScriptableObject event channel that hands a log message, its TransmissionLogType and a flag
/// saying whether it is for the player to subscribed handlers.
/// </summary>
[CreateAssetMenu(menuName = "TorriLio/Events/Log Event")]
public class LogEvent : ScriptableObject
{
    public delegate void EventHandler(string value, TransmissionLogType logType, bool toPlayer);
    public event EventHandler OnEvent;

    public void Invoke(string value, TransmissionLogType logType, bool toPlayer)
    {
        OnEvent?.Invoke(value, logType, toPlayer);
    }
}
