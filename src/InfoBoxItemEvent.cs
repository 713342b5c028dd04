/*
 * ScriptableObject event channel that delivers InfoBoxItemData to subscribed handlers; Invoke does
 * nothing when none are subscribed.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Info Box Item Event")]
public class InfoBoxItemEvent : ScriptableObject
{
    public delegate void EventHandler(AICommunicationSystem.InfoBoxItemData value);
    public event EventHandler OnEvent;

    public void Invoke(AICommunicationSystem.InfoBoxItemData value)
    {
        OnEvent?.Invoke(value);
    }
}
