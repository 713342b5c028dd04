using UnityEngine;

/// <summary>
/// Tracks whether the application may quit. A quit requested while a flight is running is held
/// back (QuitBlocked) until the player confirms; ForceQuit approves it and quits.
/// </summary>
public static class ApplicationQuitGuard
{
    /// <summary>
    /// Set when the last quit request was refused, so OnApplicationQuit handlers leave the bridge,
    /// relays and data in place.
    /// </summary>
    public static bool QuitBlocked { get; set; }

    /// <summary>True once a quit has been approved; later quit requests pass.</summary>
    public static bool QuitApproved { get; private set; }

    public static void ForceQuit()
    {
        QuitApproved = true;
        QuitBlocked = false;
        Application.Quit();
    }
}
