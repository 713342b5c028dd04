namespace TrafficAI
{
    public enum TaxiHoldReason
    {
        None,
    }
}
