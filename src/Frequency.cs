/// <summary>
/// Service type of a radio frequency. Airport files carry it as a number, so the order is fixed; where services share a channel the higher value is the one that counts (Airport.DefineHasComms).
/// </summary>
public enum Frequency
{
    None,
    UNKNOWN,
    ATIS,
    AWOS,
    Clearance,
    Ground,
    Tower,
    UNICOM,
    Approach,
    Departure,
    ApproachDeparture,
    Center,
    Radio,
    FlightService,
    Information,
    FIS,
}
