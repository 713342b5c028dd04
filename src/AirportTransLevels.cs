/*
 * Loads per-airport transition altitude and transition level numbers from a JSON file into a
 * serialized list on a Unity asset and answers lookups by ICAO code, returning 0 when nothing is
 * known.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Newtonsoft.Json;

[CreateAssetMenu(menuName = "TorriLio/Airport Trans Levels")]
public class AirportTransLevels : ScriptableObject
{

    [field: SerializeField]
    public List<AirportTransAlt> AirportTransitionLevels { get; private set; } = new List<AirportTransAlt>();

    /// <summary>
    /// Returns 0 for an empty code or no match, because List.Find returns a default struct; only
    /// the query is uppercased, so stored codes must be uppercase to match.
    /// </summary>
    public int ReturnTransAltByIcao(string icao)
    {
        if (icao == "") { return 0; }
        icao = icao.ToUpper();
        return AirportTransitionLevels.Find(x => x.icao == icao).transitionAltitude;
    }

    /// <summary>
    /// Same lookup rules as ReturnTransAltByIcao, returning the level field instead.
    /// </summary>
    public int ReturnTransLevelByIcao(string icao)
    {
        if (icao == "") { return 0; }
        icao = icao.ToUpper();
        return AirportTransitionLevels.Find(x => x.icao == icao).transitionLevel;
    }

    void LoadAirportTransAltsDB() {
        AirportTransitionLevels.Clear();

        List<AirportTransAltJSON> rawData = JsonConvert.DeserializeObject<List<AirportTransAltJSON>>(File.ReadAllText(Constants.rawAirportsTransAltsPath));


        foreach (var rawTransAlt in rawData) {
            AirportTransAlt airport = new AirportTransAlt();
            airport.icao = rawTransAlt.airport_identifier;
            // Absent or empty values leave the field at 0; non-numeric text makes Int32.Parse
            // throw and stops the load with only earlier airports added.
            if (!String.IsNullOrEmpty(rawTransAlt.transition_altitude)) {
                airport.transitionAltitude = Int32.Parse(rawTransAlt.transition_altitude);
            }
            if (!String.IsNullOrEmpty(rawTransAlt.transition_level)) {
                airport.transitionLevel = Int32.Parse(rawTransAlt.transition_level);
            }
            AirportTransitionLevels.Add(airport);
        }
    }

    void ClearAirportTransAlts() {
        AirportTransitionLevels.Clear();
    }

    [Serializable]
    public struct AirportTransAlt {
        public string icao;
        public int transitionAltitude;
        public int transitionLevel;
    }
}

[Serializable]
public struct AirportTransAltJSON {
    public string airport_identifier {
        get; set;
    }
    public string transition_altitude {
        get; set;
    }
    public string transition_level {
        get; set;
    }
}
