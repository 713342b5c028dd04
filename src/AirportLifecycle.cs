/// <summary>
/// Why an airport record is loaded: for traffic, as a dynamic nearby airport, or as the player's airport.
/// </summary>
public enum AirportLifecycle
{
    Traffic,
    Dynamic,
    Player,
}
