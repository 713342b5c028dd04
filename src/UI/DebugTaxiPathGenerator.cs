/*
 * Computes a taxi route from the player aircraft's current position to the start of its planned
 * departure runway at the nearest airport, and writes the route into the communication log as a
 * player entry. It returns silently when there is no player aircraft or no nearest airport.
 */
using System.Collections.Generic;
using System.Text;
using Pathing;
using UnityEngine;

namespace UI
{
    public class DebugTaxiPathGenerator : MonoBehaviour
    {
        [SerializeField] private CommonData commonData;
        [SerializeField] private LogEvent onLogCommunication;

        // Called from unity button
        public void DebugTaxiPathButton()
        {
            if (!commonData.PlayerData.playerAircraft) return;

            PlayerAircraft playerAircraft = commonData.PlayerData.playerAircraft;
            Airport airport = commonData.PlayerData.playerAircraft.ReturnClosestAirport();
            if (airport == null) return;

            string desiredRunway = playerAircraft.FlightPlan.planDepartRunway;
            Vector3 fromPosition = playerAircraft.WorldPosition.Position;
            // The runway is looked up by the flight plan's departure runway id, and the target
            // point is that runway's start position for the player's assigned threshold.
            Vector3 toPosition = airport.runwaysById[desiredRunway].ReturnStartPos(
                commonData.PlayerData,
                playerAircraft.AircraftStateFlags.assignedExtendedThreshold);
            
            // Outgoing direction, no preset list and the DirectionAndAngle search type are passed;
            // the remaining arguments are fixed constants.
            TaxiReadback pathResult = 
                airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(
                    fromPosition, 
                    toPosition, 
                    desiredRunway,
                    new List<string>(), 
                    TaxiDirection.Outgoing, 
                    Vector3.zero, 
                    false, 
                    false, 
                    false, 
                    true, 
                    TaxiPathCalculator.PathingSearchType.DirectionAndAngle,
                    false);

            StringBuilder result = new StringBuilder();
            result.Append("Taxi Path From Player Position: ");

            // An empty taxiIcao list is treated as no route, and the log then reads "Taxi Path
            // From Player Position: No Path Found!".
            if (pathResult.taxiIcao.Count == 0)
            {
                result.Append("No Path Found!");
                onLogCommunication.Invoke(result.ToString(), TransmissionLogType.Player, true);
                return;
            }

            foreach (string icao in pathResult.taxiIcao)
            {
                // For taxiIcao ["A", "B"], the text becomes "Taxi Path From Player Position:  (A)
                // (B) ".
                result.Append(" (" + icao + ") ");
            }
            
            onLogCommunication.Invoke(result.ToString(), TransmissionLogType.Player, true);
        }
    }
}
