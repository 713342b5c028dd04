/// <summary>
/// ATIS notice codes (1 to 6, drawn by Airport.GenerateAtis) for wildlife and runway hold-short
/// notices; the other codes are in <see cref="ClosureIncident"/>.
/// </summary>
public static class BirdStrikeMediator
{
    public enum FluidMinorIncident
    {
        Bird = 1,
    }

    public enum ClosureMinorIncident
    {
        OEWReadbackHoldShorts = 2,
    }

    public enum ClosureMajorIncident
    {
        RunwayClosureChecks = 6,
    }
}
