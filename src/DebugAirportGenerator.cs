/*
 * Clears and loads the named airport through the loader, then waits in a coroutine until the
 * shared data holds at least one airport. It then marks the active departure and arrival runways
 * on the first airport from comma-separated identifier lists, falls back to that airport's first
 * runway, flags the airport as the player's, copies its coordinates into player data, and raises
 * the traffic-feeder event last.
 */
using UnityEngine;
using System.Collections;
using System.Linq;

//Generates / loads and sets up the airport data used when the game is started.
public class DebugAirportGenerator : MonoBehaviour
{
    //Fields.
    public bool invokeOnStart = true;
    public AirportData airportData; public AirportLoader airportLoader;
    [SerializeField] private CommonData commonData;
    public string airportToLoad; public string departingRunway; public string landingRunway;
    [SerializeField] private VoidEvent onInitializeTrafficDataFeeder;

    //Loads the airport on start.
    private void LoadAirport()
    {
        StartCoroutine(AsyncLoadAirport());
    }

    private IEnumerator AsyncLoadAirport()
    {
        airportLoader.ClearAirportData();

        airportLoader.LoadAirport(airportToLoad, true, "", false, false);

        // Waits until the shared data has an airport, so the runway defaults below can read it.
        while (commonData.AirportData.Airports.Count == 0)
            yield return null;

        if (departingRunway == "")
            departingRunway = airportData.Airports[0].runways[0].runwayIdentifier;

        if (landingRunway == "")
            landingRunway = airportData.Airports[0].runways[0].runwayIdentifier;

        // For example, "27L,27R" splits into two identifiers. Matching is exact, so a space after
        // a comma would match no runway.
        string[] departingRunways = departingRunway.Split(',');
        string[] landingRunways = landingRunway.Split(',');

        foreach (var runway in airportData.Airports[0].runways)
        {
            runway.isActiveDeparture = departingRunways.Contains(runway.runwayIdentifier);
            runway.isActiveArrival = landingRunways.Contains(runway.runwayIdentifier);

        }

        // If no identifier matched, the first runway becomes active, so the airport is never left
        // without a departure runway.
        if (!airportData.Airports[0].runways.Any(r => r.isActiveDeparture))
            airportData.Airports[0].runways[0].isActiveDeparture = true;

        if (!airportData.Airports[0].runways.Any(r => r.isActiveArrival))
            airportData.Airports[0].runways[0].isActiveArrival = true;

        airportData.Airports[0].isPlayerAirport = true;

        commonData.PlayerData.playerLatitude = airportData.Airports[0].WorldCoord.latitude;
        commonData.PlayerData.playerLongitude = airportData.Airports[0].WorldCoord.longitude;

        // Raised only after the runways and player position are set, so listeners see the final
        // setup.
        onInitializeTrafficDataFeeder.Invoke();
    }

    private void Start()
    {
        if (!invokeOnStart)
            return;

        LoadAirport();
    }
}
