/// <summary>
/// Leg of an aerodrome circuit. The names other than None and Unknown are spoken in lower case.
/// </summary>
public enum CircuitLeg
{
    None,
    Upwind,
    Crosswind,
    Downwind,
    Base,
    Final,
    Unknown,
}
