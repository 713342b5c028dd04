/*
 * Shares one boolean as a Unity asset; SetValue stores the new value and then notifies
 * OnValueChanged subscribers, even when it is unchanged.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Data/Bool Value")]
public class BoolValue : ScriptableObject
{
    public delegate void ValueChangedHandler(bool value);
    public event ValueChangedHandler OnValueChanged;

    [field: SerializeField] public bool Value { get; private set; }

    public void SetValue(bool value)
    {
        this.Value = value;
        OnValueChanged?.Invoke(value);
    }
}
