/*
 * Turns an HTML-style colour string into a Unity Color through ColorUtility.TryParseHtmlString,
 * logging an error and returning black when parsing fails.
 */
using UnityEngine;

public static class ColorUtilities
{
    public static Color ColorFromHex(string hex)
    {
        bool successfulConversion = ColorUtility.TryParseHtmlString(hex, out Color color);

        if (successfulConversion)
        {
            return color;
        }
        else
        {
            EventLogger.LogError($"Cannot convert {hex} to color!");
            return Color.black;
        }
    }
}
