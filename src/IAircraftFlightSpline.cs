/// <summary>
/// A component that holds the flight spline an aircraft follows.
/// </summary>
public interface IAircraftFlightSpline
{
    FlightSpline FlightSpline { get; }
}
