/*
 * Loads aircraft parking positions from a JSON file into a serialized list on a Unity asset, one
 * record per JSON entry holding airport, operator, aircraft type, a domestic flag and a
 * WorldCoordinate built from latitude and longitude.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Newtonsoft.Json;

[CreateAssetMenu(menuName = "TorriLio/Airport Parking Asset")]
public class AirportParking : ScriptableObject
{
    [field: SerializeField]
    public List<AirportParkingData> AirportParkingList { get; private set; } = new List<AirportParkingData>();

    private void Awake()
    {
    }

	private void OnValidate()
	{
    }

	/// <summary>
	/// Clears first so a reload replaces rather than appends, and keeps the file's order. Values
	/// are copied as they are, with no check for duplicates or missing fields.
	/// </summary>
	void LoadAiportParking() {
        AirportParkingList.Clear();

        List<AircraftParkingJson> rawData = JsonConvert.DeserializeObject<List<AircraftParkingJson>>(File.ReadAllText(Constants.rawAirportParkingPath));

        foreach (var rawParkingData in rawData)
        {
            AirportParkingData parkingData = new AirportParkingData()
            {
                airportICAO = rawParkingData.airportICAO,
                aircraftOpeartor = rawParkingData.aircraftOperator,
                aircraftType = rawParkingData.aircraftType,
                isDomestic = rawParkingData.domestic,
                parkingPosition = new WorldCoordinate(rawParkingData.lat, rawParkingData.lon)
            };
            AirportParkingList.Add(parkingData);
        }
    }

    void ClearAirportParking()
    {
        AirportParkingList.Clear();
    }

    [Serializable]
    public struct AirportParkingData {
        public string airportICAO;
        public string aircraftOpeartor;
        public string aircraftType;
        public bool isDomestic;
        public WorldCoordinate parkingPosition;
    }
}

/// <summary>
/// Raw JSON shape; numeric and boolean keys deserialize directly, so an absent lat, lon or domestic
/// stays 0 or false.
/// </summary>
[Serializable]
public class AircraftParkingJson {
    public string airportICAO {
        get; set;
    }
    public string aircraftOperator {
        get; set;
    }
    public string aircraftType {
        get; set;
    }
    public double lat {
        get; set;
    }
    public double lon {
        get; set;
    }
    public bool domestic {
        get; set;
    }
}
