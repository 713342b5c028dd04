/// <summary>
/// Radio phraseology of a region: FAA (United States) or ICAO (everywhere else).
/// </summary>
public enum Phraseology
{
    FAA,
    ICAO,
}
