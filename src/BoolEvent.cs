/*
 * ScriptableObject event channel that carries one bool to subscribed handlers and is ignored when
 * none subscribe.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Bool Event")]
public class BoolEvent : ScriptableObject
{
    public delegate void EventHandler(bool value);
    public event EventHandler OnEvent;

    public void Invoke(bool value)
    {
        OnEvent?.Invoke(value);
    }
}
