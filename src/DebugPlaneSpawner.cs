/*
 * Injects debug aircraft in a chosen flight state into the first loaded airport. Each spawn helper
 * calls SpawnAircraft, which asks PositionByState for a position and possibly a gate, then hands
 * the position to the AIAircraftManager. Takeoff aircraft start at the first point
 * ReturnStartEndPoints gives for the first runway. With useOutgoingTransform set, other non-parked
 * states snap to the graph point nearest a marker transform. Every other case takes a random gate
 * or ramp.
 */
using System.Collections.Generic;
using TrafficAI;
using UnityEngine;

public class DebugPlaneSpawner : MonoBehaviour
{
    [SerializeField] private bool trafficIgnoreComms;
    [SerializeField] private bool useOutgoingTransform;
    [SerializeField] private Transform spawnOutgoingTrans;
    [Space]
    [SerializeField] private CommonData commonData;
    [SerializeField] private AIAircraftManager aircraftManager;

    private readonly HashSet<GateDetails.GateType> gateTypes = new()
    {
        GateDetails.GateType.Gate,
        GateDetails.GateType.Ramp,
    };

    private Aircraft SpawnAircraft(FlightState state)
    {
        var pos = PositionByState(state, out var gate);
        var debugAircraft = aircraftManager.OnInjectDebugAircraft(pos, state, trafficIgnoreComms);

        if (gate is null) return debugAircraft;
        
        // Only parked and pushback aircraft claim the gate, so a taxi aircraft spawned at a gate
        // leaves it unassigned.
        if (state is FlightState.Parked or FlightState.Pushback) 
            gate.SetParkedAircaft(debugAircraft);
        
        return debugAircraft;
    }

    private Vector3 PositionByState(FlightState state, out GateDetails gate)
    {
        var airportInstance = commonData.AirportData.Airports[0].airportInstance;
        var pathingManager = airportInstance.Pathing;
        // gate stays null unless the random-gate branch runs, and SpawnAircraft uses that to
        // decide whether a gate is marked.
        gate = null;

        Vector3 spawnPos;

        if (state == FlightState.Takeoff)
        {
            var runwayToSpawnAt = airportInstance.Airport.runways[0].runwayIdentifier;
            spawnPos = pathingManager.ReturnRunwayPathById(runwayToSpawnAt)
                .ReturnStartEndPoints(runwayToSpawnAt, true)[0];
        }
        else if (useOutgoingTransform && state != FlightState.Parked)
        {
            spawnPos = pathingManager.PathCalculator.ReturnNearestPointToPosition(
                spawnOutgoingTrans.position, false).Position;
        }
        else
        {
            gate = airportInstance.GateController.ReturnRandomGate(gateTypes, true);
            spawnPos = gate.Position;
        }

        return spawnPos;
    }

    private void SpawnPushbackAircraft()
    {
        SpawnAircraft(FlightState.Pushback);
    }

    private void SpawnTaxiAircraft()
    {
        var debugAircraft = SpawnAircraft(FlightState.Taxi);
        // Set after spawning so the taxi aircraft starts out already holding pushback clearance.
        debugAircraft.AircraftStateFlags.hasPushbackClearance = true;
    }

    private void SpawnParkedAircraft()
    {
        SpawnAircraft(FlightState.Parked);
    }

    private void SpawnAircraftAtRunway()
    {
        SpawnAircraft(FlightState.Takeoff);
    }
}
