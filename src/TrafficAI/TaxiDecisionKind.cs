namespace TrafficAI
{
    public enum TaxiDecisionKind
    {
        Proceed,
        ProceedAtSpeed,
        Hold,
        Defer,
        Reroute,
        Remove,
    }
}
