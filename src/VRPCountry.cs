/// <summary>
/// Country a visual reference point was imported for.
/// </summary>
public enum VRPCountry
{
    UK,
    AU,
    US,
}
