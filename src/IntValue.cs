/*
 * Shared int asset: components read Value, and SetValue stores a new value and then raises
 * OnValueChanged with it for every subscriber.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Data/Int Value")]
public class IntValue : ScriptableObject
{
    public delegate void ValueChangedHandler(int value);
    public event ValueChangedHandler OnValueChanged;
    [field: SerializeField]
    public int Value { get; private set; }
    public void SetValue(int value)
    {
        Value = value;
        OnValueChanged?.Invoke(value);
    }
}
