namespace AICommunicationSystem
{
    /// <summary>
    /// How a phrase element is combined with the elements already in a transmission.
    /// </summary>
    public enum ElementAppendRule
    {
        Join,
        Replace,
        Standalone,
    }
}
