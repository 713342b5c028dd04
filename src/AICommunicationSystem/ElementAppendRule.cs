namespace AICommunicationSystem
{
    /// <summary>
    /// How a phrase element is combined with the elements already in a transmission.
    /// </summary>
    public enum ElementAppendRule
    {
        Join,
        Replace,
        // A whole reply of its own ("Negative, ground on ..."), so it replaces the joined one.
        Standalone = Replace,
    }
}
