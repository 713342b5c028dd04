/*
 * Shares one CommDetails value as a Unity asset; SetValue replaces it without raising any
 * notification, unlike BoolValue.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Data/Comm Details Value")]
public class CommDetailsValue : ScriptableObject
{

    [field: SerializeField]
    public CommDetails Value { get; private set; }

    public void SetValue(CommDetails value)
    {
        this.Value = value;
    }

}
