namespace AICommunicationSystem
{
    public enum IfrSequencingDecision
    {
        NoThreat,
        IfrPriority,
        VfrPriority,
        Hold,
    }
}
