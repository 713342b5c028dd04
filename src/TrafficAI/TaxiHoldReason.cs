namespace TrafficAI
{
    /// <summary>
    /// Why a taxi decision holds, re-routes or removes an aircraft.
    /// </summary>
    public enum TaxiHoldReason
    {
        None,
        Traffic,
        Merge,
        Blocker,
        Stuck,
    }
}
