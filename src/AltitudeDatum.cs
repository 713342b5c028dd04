/// <summary>
/// Reference of an airspace limit: above mean sea level, above ground, or no ceiling.
/// </summary>
public enum AltitudeDatum
{
    Msl,
    Agl,
    Unlimited,
}
