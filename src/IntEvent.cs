/*
 * ScriptableObject event channel carrying a single int to subscribed handlers, ignored when none
 * subscribe.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Int Event")]
public class IntEvent : ScriptableObject
{
    public delegate void EventHandler(int value);
    public event EventHandler OnEvent;

    public void Invoke(int value)
    {
        OnEvent?.Invoke(value);
    }
}
