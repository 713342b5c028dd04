/// <summary>
/// ATIS notice codes (1 to 6, drawn by Airport.GenerateAtis) for work and restrictions around the
/// airport; the other codes are in <see cref="BirdStrikeMediator"/>.
/// </summary>
public enum ClosureIncident
{
    CraneOperations = 3,
    UnauthorisedAirspaceIncursion = 4,
    RectificationChecks = 5,
}
