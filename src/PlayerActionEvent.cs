using UnityEngine;

/// <summary>
/// Asset-based channel passing a player action to subscribers.
/// </summary>
[CreateAssetMenu(menuName = "TorriLio/Events/Player Action Event")]
public class PlayerActionEvent : ScriptableObject
{
    public delegate void EventHandler(AICommunicationSystem.PlayerAction value);
    public event EventHandler OnEvent;

    public void Invoke(AICommunicationSystem.PlayerAction value)
    {
        OnEvent?.Invoke(value);
    }
}
