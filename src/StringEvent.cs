/*
 * ScriptableObject event channel carrying one string to subscribed handlers; Invoke does nothing
 * when none are subscribed.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/String Event")]
public class StringEvent : ScriptableObject
{
    public delegate void EventHandler(string value);
    public event EventHandler OnEvent;

    public void Invoke(string value)
    {
        OnEvent?.Invoke(value);
    }
}
