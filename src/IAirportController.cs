/// <summary>
/// A component on an airport's instance object that is brought up to date when the airport loads
/// (AirportInstance.SyncControllers).
/// </summary>
public interface IAirportController
{
    void SyncAirport(Airport airport, AirportInstance airportInstance);
}
