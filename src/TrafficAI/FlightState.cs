namespace TrafficAI
{
    /// <summary>
    /// State of an AI traffic aircraft's logic controller, in the order a flight passes through them.
    /// </summary>
    public enum FlightState
    {
        None,
        WaitingForSpawn,
        Parked,
        IFRClearance,
        Pushback,
        Taxi,
        Takeoff,
        Flight,
        Cruise,
        Descend,
        Land,
    }
}
