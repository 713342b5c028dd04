/*
 * Describes one parking spot at an airport and tracks the aircraft parked there. SyncAirport must
 * run before Position or ReturnRestPosition is used. It binds the airport instance and builds the
 * sample, display and spoken names. It also turns the BiasZ and BiasX offsets from the airport's
 * latitude and longitude into a world coordinate, and merges the gate's airline codes into the
 * gate controller's shared list. BuildSameNumberOverlaps links gates that share a number and whose
 * circles overlap. SetParkedAircaft and ClearParkedAircraft set and clear the occupancy that
 * IsOccupied reports.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[System.Serializable]
public class GateDetails
{
    public string gateName;
    public int gateNumber;
    public string gateSuffix;

    public float BiasX;
    public float BiasZ;
    public float radius;

    /// <summary>
    /// This stays invalidCoord until SyncAirport computes it.
    /// </summary>
    public WorldCoordinate WorldCoord { get; private set; } = WorldCoordinate.invalidCoord;
    public float heading;
    public bool outgoingPathGenerated = false;

    public GateType gateType;

    public int numberAirlines;

    /// <summary>
    /// This must be set before SyncAirport, because its Select needs a non-null list.
    /// </summary>
    public List<Airline> Airlines { private get; set; }

    public List<string> AllowedAirlineCodes;

    public Aircraft ParkedAircraft { get; private set; }
    public AirportInstance airportInstance { get; private set; }

    public bool IsOccupied { get { return ParkedAircraft != null; } }

    public int parkingIndex = -1;

    // Gates with the same number whose spot areas overlap this one.
    [field: System.NonSerialized] public List<GateDetails> SameNumberOverlappingGates { get; private set; }

    /// <summary>
    /// The position is converted again on every read through TransformCoord with the instance's
    /// player data; airportInstance is null until SyncAirport runs.
    /// </summary>
    public Vector3 Position { get { return TransformUtilities.TransformCoord(WorldCoord, airportInstance.CommonData.PlayerData); } }
    public string GateNameNumberInternal { get { return $"{gateName}_{gateNumber}_{gateSuffix}"; } }

    public string GateSampleName { get; private set; }
    public TextSpeakPhrase TextSpeakGateName { get; private set; }

    public void SyncAirport(AirportInstance airportInstance, CommonData commonData)
    {
        // A null suffix becomes empty, so the name parsers below get "" rather than null.
        if (gateSuffix == null) { gateSuffix = ""; }
        
        this.airportInstance = airportInstance;
        GateSampleName = StringUtilities.ParseGateSampleName(gateNumber, gateName, gateSuffix);
        TextSpeakGateName = new TextSpeakPhrase(
            StringUtilities.ParseGateName(gateType, gateNumber, gateName, gateSuffix),
            StringUtilities.ParseGateNameSpoken(gateType, gateNumber, gateName, gateSuffix, commonData)
         );

        WorldCoordinate parentCoord = new WorldCoordinate(airportInstance.Airport.latitude, airportInstance.Airport.longitude);
        // BiasZ is passed before BiasX as the two offsets from the airport's reference latitude
        // and longitude.
        WorldCoord = SphericalUtilities.CalculateNewPositionLatLongVincenty(parentCoord, BiasZ, BiasX);

        AllowedAirlineCodes = Airlines.Select(a => a.AirlineName).ToList();
        // The codes are appended and the list is then rebuilt through a HashSet, so the shared
        // list holds each airline code once.
        airportInstance.GateController.existsAirlineGateMapping.AddRange(AllowedAirlineCodes);
        airportInstance.GateController.existsAirlineGateMapping = new HashSet<string>(airportInstance.GateController.existsAirlineGateMapping).ToList();
    }

    // Pair gates that share a gate number and whose spot areas overlap.
    public static void BuildSameNumberOverlaps(List<GateDetails> gates)
    {
        // Gates are grouped by number first, so only gates with the same number are compared
        // pairwise.
        var byNumber = new Dictionary<int, List<GateDetails>>();
        foreach (var gate in gates)
        {
            // The list is reset for every gate, so a rebuild drops old partners; a gate with no
            // overlap ends with null, not an empty list.
            gate.SameNumberOverlappingGates = null;
            if (!byNumber.TryGetValue(gate.gateNumber, out var group))
            {
                group = new List<GateDetails>();
                byNumber[gate.gateNumber] = group;
            }
            group.Add(gate);
        }

        foreach (var group in byNumber.Values)
        {
            if (group.Count < 2) { continue; }
            for (var i = 0; i < group.Count; i++)
            {
                for (var j = i + 1; j < group.Count; j++)
                {
                    var dx = group[i].BiasX - group[j].BiasX;
                    var dz = group[i].BiasZ - group[j].BiasZ;
                    var reach = group[i].radius + group[j].radius;
                    // Squared distance is compared with the squared radius sum, and circles that
                    // only touch don't pair. E.g. with offsets 3 and 4 apart (distance 5) and
                    // radii 2 and 2 (reach 4), 25 >= 16 gives no pair.
                    if (dx * dx + dz * dz >= reach * reach) { continue; }

                    (group[i].SameNumberOverlappingGates ??= new List<GateDetails>()).Add(group[j]);
                    (group[j].SameNumberOverlappingGates ??= new List<GateDetails>()).Add(group[i]);
                }
            }
        }
    }

    public Vector3 ReturnRestPosition(AircraftData aircraftData)
    {
        var directionOfGate = PositionUtilities.ReturnVectorFromHeading(heading);
        float wingAdjuster; 

        // Bigger spots reserve more margin: radius 60 gives 10, 30 gives 7 and 10 gives 4. Exactly
        // 50 or 15 take the smaller step.
        if (radius > 50) { wingAdjuster = 10; }
        else if (radius > 15) { wingAdjuster = 7; }
        else { wingAdjuster = 4; }

        // ParkingOffsetX is multiplied by 0.3048, the feet-to-metres factor, and the result is
        // scaled by 0.1. E.g. radius 30 with offset 20 gives (30 - 7 - 6.096) * 0.1 = 1.6904 along
        // the heading; a negative result moves the point the other way.
        float adjustedAmount = (radius - wingAdjuster - aircraftData.ParkingOffsetX * 0.3048f) * 0.1f;
        return Position + (directionOfGate * adjustedAmount);
    }

    /// <summary>
    /// This records the aircraft here and also tells its AircraftData which gate it holds;
    /// ClearParkedAircraft clears only this side.
    /// </summary>
    public void SetParkedAircaft(Aircraft aircraft)
    {
        ParkedAircraft = aircraft;
        aircraft.AircraftData.SetGateOccupied(this);
    }

    public void ClearParkedAircraft()
    {
        ParkedAircraft = null;
    }

    /// <summary>
    /// Explicit numeric values keep serialised gate types stable if members are reordered.
    /// </summary>
    [System.Serializable]
    public enum GateType
    {
        None = 0,
        Ramp = 1,
        Cargo = 2,
        MilitaryCargo = 3,
        MilitaryCombat = 4,
        Gate = 5,
        Dock = 6
    }
}
