/*
 * Finds a taxi path between two scene transforms at the airport named by targetAirportIcao and
 * keeps it in path. TestPathIndices resets path and airport and rejects an unknown ICAO or an
 * airport whose isPlayerAirport flag is false. It then requests an outgoing readback with an empty
 * runway id and a zero forward vector. SetFirstAirportIcao fills the ICAO from the first loaded
 * airport.
 */
using System.Collections.Generic;
using Pathing;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Profiling;

public class DebugTaxiPathIndexTester : MonoBehaviour
{
    [SerializeField] private string targetAirportIcao;

    [Space]
    [SerializeField] private Transform startPos;
    [SerializeField] private Transform endPos;
    
    [SerializeField] private CommonData commonData;

    private Airport airport;
    private List<TaxiPoint> path = new();

    public void TestPathIndices()
    {
        path.Clear();
        airport = null;

        if (!commonData.AirportData.AirportsByIcao.ContainsKey(targetAirportIcao))
        {
            Debug.LogError("Airport " + targetAirportIcao + " not found in data.");
            return;
        }
        
        airport = commonData.AirportData.AirportsByIcao[targetAirportIcao];
        
        // Only an airport flagged as the player airport is treated as having a pathing graph.
        if (!airport.isPlayerAirport)
        {
            Debug.LogError("Airport " + targetAirportIcao + " does not contain a graph.");
            return;
        }
        
        var taxiReadback = airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(startPos.position,
            endPos.position, string.Empty, new List<string>(), TaxiDirection.Outgoing, Vector3.zero,
            false, false, false, true,
            TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false);
        
        // On an empty result, path stays as the empty list cleared at the start.
        if (taxiReadback.taxiPointPath.Count == 0)
        {
            Debug.LogError("No path found given start and end positions.");
            return;
        }
        
        path = taxiReadback.taxiPointPath;
    }
    
    public void SetFirstAirportIcao()
    {
        targetAirportIcao = commonData.AirportData.Airports[0].icaoId;
    }
}
