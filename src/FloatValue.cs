/*
 * Shared float asset: components read Value, and SetValue stores a new value and then raises
 * OnValueChanged with it for every subscriber.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Data/Float Value")]
public class FloatValue : ScriptableObject
{
    public delegate void ValueChangedHandler(float value);
    public event ValueChangedHandler OnValueChanged;
    [field: SerializeField] public float Value { get; private set; }
    public void SetValue(float value)
    {
        Value = value;
        OnValueChanged?.Invoke(value);
    }
}
