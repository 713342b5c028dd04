using UnityEngine;

//Scriptable object of a string.
[CreateAssetMenu(menuName = "TorriLio/Data/String Value")]
public class StringValue : ScriptableObject
{
    //Getter for the value.
    [field: SerializeField]
    public string Value { get; private set; } = string.Empty;

    //Sets the value.
    public void SetValue(string value)
    {
        Value = value;
    }

    //Resets the value back to the default.
    public void Reset()
    {
        // Resets to an empty string, not to the value stored in the asset.
        Value = string.Empty;
    }
}
