/// <summary>
/// ICAO airspace class as written in the airspace table; None when a volume has no class.
/// </summary>
public enum AirspaceClass
{
    None,
    A,
    B,
    C,
    D,
    E,
    F,
    G,
}
