namespace AICommunicationSystem
{
    /// <summary>
    /// VFR procedures to use where the controller's own region has none; the value is stored in PlayerPrefs.
    /// </summary>
    public enum VfrFallbackRegion
    {
        Auto,
        US,
        UK,
        AU,
        NativeDefault,
    }
}
