/*
 * Loads an airport, then checks gate by gate and runway by runway whether a pushback path can be
 * calculated, painting tested gates blue and failed ones red. AsyncLoadAirport clears and loads
 * the named airport, waits until CommonData lists an airport, moves the player coordinates there
 * and fills _gates with gates of the chosen types. The tests read _gates, so that load must finish
 * first. Each test builds an outgoing taxi readback to a runway centre, passes its points to
 * CalculatePushbackPath and records the gate as failed when the result is null. The variants
 * differ in whether and when outgoing paths are generated and in the forward vector passed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Pathing;
using UnityEngine;
using UnityEngine.Splines;

public class DebugPushbackPoints : MonoBehaviour
{
    [SerializeField] private Aircraft aircraft;
    [SerializeField] private List<GateDetails.GateType> gateTypes;
    [SerializeField] private Transform testPos;
    
    public AirportData airportData;
    public AirportLoader airportLoader;
    public string airportToLoad;

    [SerializeField] private CommonData commonData;
    /// <summary>
    /// When true, Start begins loading the airport at once.
    /// </summary>
    public bool invokeOnStart = true;
    /// <summary>
    /// One gate can appear here several times, once per runway it failed for. Neither this list nor
    /// pushBackFails is reset, so results from successive runs add up.
    /// </summary>
    private readonly List<GateDetails> _failedGates = new();
    
    private readonly List<GateDetails> _gates = new();

    /// <summary>
    /// Counts every failed gate-runway pair, repeats included.
    /// </summary>
    private int pushBackFails;

    private void Start()
    {
        if (invokeOnStart)
        {
            LoadAirport();
        }
    }

    private void LoadAirport()
    {
        StartCoroutine(AsyncLoadAirport());
    }
    
    /// <summary>
    /// Runs a single pushback check from testPos toward the first runway's centre and logs whether
    /// a path came back.
    /// </summary>
    private void TestSpecificPoint()
    {
        if (!aircraft)
        {
            Debug.LogError("Please assign an aircraft to the DebugPushbackPath script.");
            return;
        }
        
        var airport = airportData.Airports[0];
        var graph = airport.airportInstance.Pathing;
        var runway = airport.runways[0];
        var endPos = runway.ReturnCenterPos(commonData.PlayerData);
        var runwayId = runway.runwayIdentifier;

        // Outgoing paths are generated around the test position, with the last argument true,
        // before the readback starts from that same position.
        graph.GenerateOutgoingPathByGateRadius(new WorldPosition(testPos.position, commonData.PlayerData), runwayId, true);
        var points = graph.PathCalculator.ReturnTaxiReadback(testPos.position, endPos, runwayId,
            new List<string>(), TaxiDirection.Outgoing, Vector3.forward, false, false, true, true,
            TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false).taxiPointPath.ToList();
        
        var positions = graph.PathCalculator.CalculatePushbackPath(points, aircraft);
        
        Debug.Log($"Success: {positions is not null}");
    }
    
    
    private IEnumerator AsyncLoadAirport()
    {
        airportLoader.ClearAirportData();
        airportLoader.LoadAirport(airportToLoad, true);

        // Suspends the coroutine frame by frame until the loader has added an airport to
        // CommonData.
        yield return new WaitUntil(() => commonData.AirportData.Airports.Count > 0);

        // Player latitude and longitude are moved to the loaded airport's coordinate before gates
        // are gathered.
        commonData.PlayerData.playerLatitude = airportData.Airports[0].WorldCoord.latitude;
        commonData.PlayerData.playerLongitude = airportData.Airports[0].WorldCoord.longitude;

        var airport = airportData.Airports[0];
        // Cleared first so a reload does not duplicate gates.
        _gates.Clear();
        _gates.AddRange(airport.ReturnGatesOfType(gateTypes));
    }

    private void TestSmartPushBack()
    {
        if (!aircraft)
        {
            Debug.LogError("Please assign an aircraft to the DebugPushbackPath script.");
            return;
        }
        
        var airport = airportData.Airports[0];
        var graph = airport.airportInstance.Pathing;

        // Runways form the outer loop, so each gate is tested once per runway; for example, 2
        // runways and 30 gates give 60 readbacks and up to 60 failure entries.
        foreach (var runway in airport.runways)
        {
            var endPos = runway.ReturnCenterPos(commonData.PlayerData);

            foreach (var gate in _gates)
            {
                var startPos = gate.Position;

                var points = graph.PathCalculator.ReturnTaxiReadback(startPos, endPos,
                    runway.runwayIdentifier, new List<string>(), TaxiDirection.Outgoing, Vector3.left,
                    false, false, false, true,
                    TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false).taxiPointPath.ToList();
                
                var positions = graph.PathCalculator.CalculatePushbackPath(points, aircraft);
                
                
                // A non-null path counts as success; only null results are recorded.
                if (positions is not null) continue;
                
                _failedGates.Add(gate);
                pushBackFails++;
            }
        }
    }

    /// <summary>
    /// Coroutine that first generates outgoing paths for every gate type toward each runway, then
    /// tests every gate against every runway.
    /// </summary>
    private IEnumerator TestPrecomputePushBack()
    {
        if (!aircraft)
        {
            Debug.LogError("Please assign an aircraft to the DebugPushbackPath script.");
            yield break;
        }
        
        var airport = airportData.Airports[0];
        var graph = airport.airportInstance.Pathing;

        foreach (var runway in airport.runways)
        {
            // Yields one frame per runway so generation is spread across frames.
            yield return null;
            var endPos = runway.ReturnCenterPos(commonData.PlayerData);

            foreach (var gateType in gateTypes)
            {
                graph.GeneateOutgoingPathsForGateType(gateType, endPos, airport,
                    airport.airportInstance.Pathing, TaxiDirection.Outgoing, runway.runwayIdentifier);
            }
        }

        // The test pass starts only after paths for all runways have been generated.
        foreach (var runway in airport.runways)
        {
            yield return null;
            var endPos = runway.ReturnCenterPos(commonData.PlayerData);

            foreach (var gate in _gates)
            {
                var startPos = gate.Position;

                var points = graph.PathCalculator.ReturnTaxiReadback(startPos, endPos,
                    runway.runwayIdentifier, new List<string>(), TaxiDirection.Outgoing, Vector3.left,
                    false, false, false, true,
                    TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false).taxiPointPath.ToList();

                var positions = graph.PathCalculator.CalculatePushbackPath(points, aircraft);
                
                
                if (positions is not null) continue;
                
                _failedGates.Add(gate);
                pushBackFails++;
            }
        }
    }

    /// <summary>
    /// Generates outgoing paths for each gate and runway just before that gate's readback, all
    /// within one frame.
    /// </summary>
    private void TestOnDemandPushBack()
    {
        if (!aircraft)
        {
            Debug.LogError("Please assign an aircraft to the DebugPushbackPath script.");
            return;
        }
        
        var airport = airportData.Airports[0];
        var graph = airport.airportInstance.Pathing;

        foreach (var runway in airport.runways)
        {
            var endPos = runway.ReturnCenterPos(commonData.PlayerData);

            foreach (var gate in _gates)
            {
                // The extended-threshold flag is taken from the assigned aircraft's state flags.
                graph.GenerateOutgoingPathByGateRadius(new WorldPosition(gate.Position, commonData.PlayerData), runway.runwayIdentifier, aircraft.AircraftStateFlags.assignedExtendedThreshold);
                
                var startPos = gate.Position;

                var points = graph.PathCalculator.ReturnTaxiReadback(startPos, endPos,
                    runway.runwayIdentifier, new List<string>(), TaxiDirection.Outgoing, Vector3.forward,
                    false, false, true, true,
                    TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false).taxiPointPath.ToList();

                var positions = graph.PathCalculator.CalculatePushbackPath(points, aircraft);
                
                
                if (positions is not null) continue;
                
                _failedGates.Add(gate);
                pushBackFails++;
            }
        }
    }
    
    /// <summary>
    /// Same per-gate generation and test as TestOnDemandPushBack, but run as a coroutine that
    /// yields one frame before each runway.
    /// </summary>
    private IEnumerator TestOnDemandPushBack2()
    {
        if (!aircraft)
        {
            Debug.LogError("Please assign an aircraft to the DebugPushbackPath script.");
            yield break;
        }
        
        var airport = airportData.Airports[0];
        var graph = airport.airportInstance.Pathing;

        foreach (var runway in airport.runways)
        {
            yield return null;
            var endPos = runway.ReturnCenterPos(commonData.PlayerData);

            foreach (var gate in _gates)
            {
                graph.GenerateOutgoingPathByGateRadius(new WorldPosition(gate.Position, commonData.PlayerData), runway.runwayIdentifier, aircraft.AircraftStateFlags.assignedExtendedThreshold);
                
                var startPos = gate.Position;

                var points = graph.PathCalculator.ReturnTaxiReadback(startPos, endPos,
                    runway.runwayIdentifier, new List<string>(), TaxiDirection.Outgoing, Vector3.forward,
                    false, false, true, true,
                    TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false).taxiPointPath.ToList();

                var positions = graph.PathCalculator.CalculatePushbackPath(points, aircraft);
                
                
                if (positions is not null) continue;
                
                _failedGates.Add(gate);
                pushBackFails++;
            }
        }
    }

    /// <summary>
    /// Failed gates are drawn slightly larger (0.6 against 0.5) so the red sphere covers the blue
    /// one at the same gate.
    /// </summary>
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.blue;
        foreach (var gate in _gates)
        {
            Gizmos.DrawSphere(gate.Position, 0.5f);
        }
        
        Gizmos.color = Color.red;
        foreach (var gate in _failedGates.Distinct())
        {
            Gizmos.DrawSphere(gate.Position, 0.6f);
        }
        
        Gizmos.color = Color.white;
    }
}
