/*
 * Debug component that injects AI aircraft at one airport through
 * aircraftManager.OnInjectDebugAircraft, finding the airport by ICAO code in commonData. Each
 * spawn method resolves and caches the airport instance. It then picks a start position: a random
 * gate, the path point nearest a configured transform, or the start point of a runway. It passes
 * the flight state that fits that position. Start records the time, and Update returns early until
 * spawnTime seconds have passed since then.
 */
using System.Collections.Generic;
using TrafficAI;
using UnityEngine;

public class DebugTaxiSpawner : MonoBehaviour
{
    /// <summary>
    /// Seconds after Start that Update waits; the Range attribute keeps the inspector value between
    /// 1 and 500.
    /// </summary>
    [Range(1.0f, 500)]
    [SerializeField]
    private float spawnTime = 5f;

    [SerializeField]
    private bool spawnOutgoing = true;
    [SerializeField]
    private int numOutgoing = 1;

    [SerializeField]
    private bool spawnIncoming = true;
    [SerializeField]
    private int numIncoming = 1;

    [SerializeField]
    private bool trafficIgnoreComms = false;

    /// <summary>
    /// Key into commonData.AirportData.AirportsByIcao. The parked and runway spawns check it first
    /// and log an error when it is absent, while the pushback and taxi spawns index with it
    /// directly.
    /// </summary>
    [SerializeField]
    private string targetAirportIcao;
    [SerializeField]
    private string landingRunways;
    /// <summary>
    /// Comma-separated runway ids; only the first entry is read, by the runway spawn.
    /// </summary>
    [SerializeField]
    private string departingRunways;

    /// <summary>
    /// When set, the pushback and taxi spawns start at the path point nearest spawnOutgoingTrans
    /// instead of at a random gate.
    /// </summary>
    [SerializeField]
    private bool useOutgoingTransform;
    [SerializeField]
    private bool useOutgoingTargetTransform;
    [SerializeField]
    private bool useIncomingTransform;
    [SerializeField]
    private bool useIncomingTargetTransform;

    [SerializeField]
    private Transform spawnOutgoingTrans;
    [SerializeField]
    private Transform spawnOutgoingTargetTrans;
    [SerializeField]
    private Transform spawnIncomingTrans;
    [SerializeField]
    private Transform spawnIncomingTargetTrans;

    [Space]
    [SerializeField] private CommonData commonData;
    [SerializeField] private Aircraft aiAircraft;
    [SerializeField] private TrafficAI.AIAircraftManager aircraftManager;
    [SerializeField] private TrafficAI.AIAircraftLiveryList aiLiveryList;

    /// <summary>
    /// Overwritten by each spawn method with the instance of the airport it looked up.
    /// </summary>
    private AirportInstance airportInstance;

    /// <summary>
    /// Time.time captured in Start; Update measures elapsed time against it.
    /// </summary>
    private float startTime;

    /// <summary>
    /// Injects one aircraft in the Pushback state. With useOutgoingTransform it spawns at the path
    /// point nearest spawnOutgoingTrans and returns early, so no gate is linked to the aircraft.
    /// Otherwise it takes a random gate and records the injected aircraft as parked there.
    /// </summary>
    private void SpawnPushbackAircraft()
    {
        var airportDetails = commonData.AirportData.AirportsByIcao[targetAirportIcao];
        airportInstance = airportDetails.airportInstance;

        var departingRunwayArray = departingRunways.Split(",");
        var landingRunwayArray = landingRunways.Split(",");

        // Limits the random gate choice to entries of GateType.Gate.
        var gateArgs = new HashSet<GateDetails.GateType>() { GateDetails.GateType.Gate };

        if (useOutgoingTransform)
        {
            // Snaps the free transform position onto the airport's pathing network, so the
            // aircraft starts on a point the path calculator knows.
            Vector3 outgoingPos = airportInstance.Pathing.PathCalculator.ReturnNearestPointToPosition(spawnOutgoingTrans.position).Position;
            Aircraft aircraft = aircraftManager.OnInjectDebugAircraft(outgoingPos, FlightState.Pushback, trafficIgnoreComms);
            return;
        }

        GateDetails chosenGate = airportInstance.GateController.ReturnRandomGate(gateArgs, true);
        Vector3 pos = chosenGate.Position;

        Aircraft injectedAircraft = aircraftManager.OnInjectDebugAircraft(pos, FlightState.Pushback, trafficIgnoreComms);
        // Links the chosen gate to the new aircraft; the transform branch above returns before
        // this step.
        chosenGate.SetParkedAircaft(injectedAircraft);
    }

    /// <summary>
    /// Chooses its position the same way as the pushback spawn, but injects in the Taxi state and
    /// does not link the gate to the aircraft.
    /// </summary>
    private void SpawnTaxiAircraft()
    {
        var airportDetails = commonData.AirportData.AirportsByIcao[targetAirportIcao];
        airportInstance = airportDetails.airportInstance;


        var departingRunwayArray = departingRunways.Split(",");
        var landingRunwayArray = landingRunways.Split(",");

        var gateArgs = new HashSet<GateDetails.GateType>() { GateDetails.GateType.Gate };

        Vector3 pos;
        if (useOutgoingTransform)
        {
            Vector3 outgoingPos = airportInstance.Pathing.PathCalculator.ReturnNearestPointToPosition(spawnOutgoingTrans.position).Position;
            pos = outgoingPos;
        }
        else
        {
            GateDetails chosenGate = airportInstance.GateController.ReturnRandomGate(gateArgs, true);
            pos = chosenGate.Position;
        }

        Aircraft aircraft = aircraftManager.OnInjectDebugAircraft(pos, FlightState.Taxi, trafficIgnoreComms);
        // Set on the returned aircraft after injection, so OnInjectDebugAircraft must return a
        // non-null aircraft here.
        aircraft.AircraftStateFlags.hasPushbackClearance = true;
    }

    /// <summary>
    /// Checks that the ICAO key exists, logging and returning when it does not, then injects a
    /// Parked aircraft at a random gate without linking the gate.
    /// </summary>
    private void SpawnParkedAircraft()
    {
        if (!commonData.AirportData.AirportsByIcao.ContainsKey(targetAirportIcao))
        {
            Debug.LogError($"Airport {targetAirportIcao} not found!");
            return;
        }

        var departingRunwayArray = departingRunways.Split(",");
        var landingRunwayArray = landingRunways.Split(",");

        airportInstance = commonData.AirportData.AirportsByIcao[targetAirportIcao].airportInstance;

        AirportGateController gateController = airportInstance.GateController;
        var gateArgs = new HashSet<GateDetails.GateType>() { GateDetails.GateType.Gate };

        GateDetails chosenGate = gateController.ReturnRandomGate(gateArgs, true);
        Vector3 pos = chosenGate.Position;

        aircraftManager.OnInjectDebugAircraft(pos, FlightState.Parked, trafficIgnoreComms);
    }

    /// <summary>
    /// Checks the airport key, then injects a Takeoff-state aircraft at the first point that the
    /// runway path reports for the first departing runway id.
    /// </summary>
    private void SpawnAircraftAtRunway()
    {
        if (!commonData.AirportData.AirportsByIcao.ContainsKey(targetAirportIcao))
        {
            Debug.LogError($"Airport {targetAirportIcao} not found!");
            return;
        }

        airportInstance = commonData.AirportData.AirportsByIcao[targetAirportIcao].airportInstance;

        var departingRunwayArray = departingRunways.Split(",");
        var landingRunwayArray = landingRunways.Split(",");

        // Splitting an empty string yields one empty element, so index 0 always exists and this
        // test catches an empty departingRunways field.
        if(string.IsNullOrEmpty(departingRunwayArray[0]))
        {
            Debug.LogError("Runway not found!");
            return;
        }

        // The first departing id both selects the runway path and is passed again to choose which
        // start/end points come back; element 0 of that result is the spawn position.
        Vector3 pos = airportInstance.Pathing.ReturnRunwayPathById(departingRunwayArray[0]).ReturnStartEndPoints(departingRunwayArray[0], false)[0];
        aircraftManager.OnInjectDebugAircraft(pos, FlightState.Takeoff, trafficIgnoreComms);
    }

    /// <summary>
    /// Injects a Pushback-state aircraft at a position the caller gives, with no airport lookup or
    /// gate selection.
    /// </summary>
    private Aircraft InjectAircraft(Vector3 injectPos)
    {
        var departingRunwayArray = departingRunways.Split(",");
        var landingRunwayArray = landingRunways.Split(",");

        return aircraftManager.OnInjectDebugAircraft(injectPos, FlightState.Pushback, trafficIgnoreComms);
    }

    private void Start()
    {
        startTime = Time.time;
    }

    private void Update()
    {
        var timePassed = Time.time - startTime;

        // For example, with spawnTime 5 and Start at Time.time 2.0, every frame before 7.0 exits
        // here.
        if (timePassed < spawnTime)
            return;


    }
}
