/*
 * Keeps one lazily created instance that maps input action names to the device ID they were last
 * bound to. Names are cut to the text after the last '/' both when storing and when looking up, so
 * "Map/Fire" and "Fire" share one entry.
 */
using System.Collections.Generic;
using UnityEngine;

public class InputBindingInstance
{
    private static InputBindingInstance instance;

    Dictionary<string, int> boundDeviceIds = new Dictionary<string, int>();

    private InputBindingInstance() { }

    public static InputBindingInstance Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new InputBindingInstance();
            }
            return instance;
        }
    }

    /// <summary>
    /// A name without '/' comes back unchanged, and a name ending in '/' gives an empty key.
    /// </summary>
    public static string NormalizeInputActionName(string actionName)
    {
        string[] parts = actionName.Split('/');
        return parts[parts.Length - 1];
    }

    public void UpdateDeviceId(string actionName, int deviceId)
    {
        actionName = NormalizeInputActionName(actionName);

        boundDeviceIds[actionName] = deviceId;
    }

    /// <summary>
    /// Returns null when the action has never been bound, which InputManager treats as accepting
    /// any device.
    /// </summary>
    public int? GetDeviceId(string actionName)
    {
        actionName = NormalizeInputActionName(actionName);
        if (boundDeviceIds.ContainsKey(actionName))
        {
            return boundDeviceIds[actionName];
        }
        return null;
    }
}
