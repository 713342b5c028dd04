using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using System.IO;


// Script that holds relation between ICAO aircraft type and wind turbulence category
// Created using FAA ICAO list - https://www.faa.gov/air_traffic/publications/atpubs/cnt_html/appendix_a.html
[CreateAssetMenu(menuName = "TorriLio/Aircraft Types Asset")]
public class AircraftTypes : ScriptableObject
{
    [System.Serializable]
    public struct AircraftTypeData
    {
        public string icaotype; 
        public int flightLevelMax;
        public int minRunwayLengthTakeoff;
        public int minRunwayLengthLanding;
        public string wtc;
        public int radius; // Nautical mile radius required for takeoff and landing
        public string performanceProfile; // Default BADA perf profile for better flight tracking
        public string fallbackTypes; // Fallback list for airliner generation
        public float length; // Fuselage length in meters for visual separation calculations
        public string airframeName; // FAA airframe model name for debugging and type legend display
    }

    [field: SerializeField] public List<AircraftTypeData> AircraftTypesList { get; private set; } = new List<AircraftTypeData>();

    // Dictionary to store WTC by icao aircraft type
    public Dictionary<string, string> WakeByIcao { get; private set; } = new Dictionary<string, string>();
    // Dictionary to store max altitude by icao aircraft type
    public Dictionary<string, int> MaxAltByIcao { get; private set; } = new Dictionary<string, int>();
    // Dictionary to store min runway length for takeoff by icao aircraft type
    public Dictionary<string, int> MinRunwayTakeoffByIcao { get; private set; } = new Dictionary<string, int>();
    // Dictionary to store min runway length for landing by icao aircraft type
    public Dictionary<string, int> MinRunwayLandingByIcao { get; private set; } = new Dictionary<string, int>();
    // Dictionary to store radius (in nautical miles) by icao aircraft type
    public Dictionary<string, int> RadiusByIcao { get; private set; } = new Dictionary<string, int>();
    // Dictionary to store BADA performance profile by icao aircraft type
    public Dictionary<string, string> PerformanceProfileByIcao { get; private set; } = new Dictionary<string, string>();
    // Dictionary to store fallback types by icao aircraft type
    public Dictionary<string, string> FallbackTypesByIcao { get; private set; } = new Dictionary<string, string>();
    // Dictionary to store fuselage length in meters by icao aircraft type
    public Dictionary<string, float> LengthByIcao { get; private set; } = new Dictionary<string, float>();
    // Dictionary to store aircraft type name by icao aircraft type
    public Dictionary<string, string> NameByIcao { get; private set; } = new Dictionary<string, string>();

    // Method to return WTC by icao aircraft type (defaults to M because that is most used)
    public string ReturnWakebyIcao(string icaotype)
    {
        // A null type is not caught here and fails at ToUpper; only the empty string gets the
        // default.
        if (icaotype == "")
            return "M";
        // Keys are matched after upper-casing, so the dictionaries only answer for entries whose
        // icaotype was stored in upper case.
        icaotype = icaotype.ToUpper();
        if (WakeByIcao.ContainsKey(icaotype))
        {
            return WakeByIcao[icaotype];
        }

        return "M";
    }

    // Method to return max alt by icao aircraft type (defaults to 41000 because that is max value for airliner generation)
    public int ReturnMaxAltbyIcao(string icaotype)
    {
        if (icaotype == "")
            return 41000;
        icaotype = icaotype.ToUpper();
        if (MaxAltByIcao.ContainsKey(icaotype))
        {
            return MaxAltByIcao[icaotype];
        }

        return 41000;
    }

    // Computes an operational cruise alt that respects the airframe's max alt.
    // Prevents parented departures from ending up above what their performance
    // profile can actually hold (e.g. placeholder DB icaotypes that map to
    // airframes with a lower FL limit after performance profile resolution).
    public int ReturnCruiseAltbyIcao(string icaotype, int cruiseAlt = 41000)
    {
        // A zero cruise altitude means none was given and is treated as the 41000 ceiling before
        // rounding.
        if (cruiseAlt == 0)
            cruiseAlt = 41000;
        // Rounding happens before the cap, so a requested 36500 becomes 37000 and is then limited
        // by the type's ceiling.
        cruiseAlt = cruiseAlt.RoundToNearestThousand();

        // Unknown or empty types are capped at 36000 here, lower than the 41000 that
        // ReturnMaxAltbyIcao gives for the same input.
        if (icaotype == "")
            return Mathf.Min(cruiseAlt, 36000);

        icaotype = icaotype.ToUpper();
        if (MaxAltByIcao.ContainsKey(icaotype))
            return Mathf.Min(cruiseAlt, MaxAltByIcao[icaotype]);

        return Mathf.Min(cruiseAlt, 36000);
    }

    // Method to return min runway length for takeoff by icao aircraft type (defaults to 1550 because that is min value for airliner based on default jets dimensions)
    public int ReturnMinRunwayLengthTakeoff(string icaotype)
    {
        
        if (icaotype == "")
            return 1550;
        icaotype = icaotype.ToUpper();
        if (MinRunwayTakeoffByIcao.ContainsKey(icaotype))
        {
            return MinRunwayTakeoffByIcao[icaotype];
        }

        return 1550;
    }

    // Method to return min runway length for landing by icao aircraft type (defaults to 1550 because that is min value for airliner based on default jets dimensions)
    public int ReturnMinRunwayLengthLanding(string icaotype)
    {
        if (icaotype == "") // 1550 because that is min value for airliner based on default jets dimensions
            return 1550;
        icaotype = icaotype.ToUpper();
        if (MinRunwayLandingByIcao.ContainsKey(icaotype))
        {
            return MinRunwayLandingByIcao[icaotype];
        }

        return 1550;
    }

    public int ReturnRadius(string icaotype)
    {
        if (icaotype == "") // default to circular 10nm radius, for turbulence purposes
            return 10;
        icaotype = icaotype.ToUpper();
        if (RadiusByIcao.ContainsKey(icaotype))
        {
            return RadiusByIcao[icaotype];
        }

        // Unknown non-empty types return -1 rather than the 10nm default, so callers must treat a
        // negative radius as "no data".
        return -1;
    }

    // Returns the BADA performance profile for an ICAO type, falling back to "light_jet"
    public string ReturnPerformanceProfile(string icaotype)
    {
        if (icaotype == "")
            return "light_jet";
        icaotype = icaotype.ToUpper();
        if (PerformanceProfileByIcao.ContainsKey(icaotype))
        {
            return PerformanceProfileByIcao[icaotype];
        }
        return "light_jet";
    }

    // Returns the ICAO-type fallback list for an aircraft type, or empty string when unavailable.
    public string ReturnFallbackTypes(string icaotype)
    {
        if (icaotype == "")
            return "";
        icaotype = icaotype.ToUpper();
        if (FallbackTypesByIcao.ContainsKey(icaotype))
        {
            return FallbackTypesByIcao[icaotype];
        }
        return "";
    }

    // Return fuselage length in meters by icao aircraft type (defaults to 0 for unknown aircraft)
    public float ReturnLengthByIcao(string icaotype)
    {
        if (icaotype == "")
            return 0f;
        icaotype = icaotype.ToUpper();
        if (LengthByIcao.ContainsKey(icaotype))
        {
            return LengthByIcao[icaotype];
        }
        return 0f;
    }

    // Return aircraft type name by icao aircraft type (defaults to the icaotype itself)
    public string ReturnNameByIcao(string icaotype)
    {
        // Unlike the other lookups, null is accepted; an unknown type echoes the upper-cased code
        // back as its name.
        if (string.IsNullOrEmpty(icaotype))
            return "";
        icaotype = icaotype.ToUpper();
        if (NameByIcao.ContainsKey(icaotype))
        {
            return NameByIcao[icaotype];
        }
        return icaotype;
    }

    // Return ICAO types whose 2-character model suffix matches the given FAA model_number.
    // This is used to bridge the gap between FAA registration DB (where model_number is
    // only 2 chars, e.g. "18" for 737-800) and the aircraft types DB (full 4-char codes,
    // e.g. "B738" for 737-800). Returns empty list when no match is found.
    public List<string> FindIcaoByModelSuffix(string modelNumber)
    {
        List<string> suffixMatches = new List<string>();
        if (string.IsNullOrEmpty(modelNumber))
            return suffixMatches;
        modelNumber = modelNumber.ToUpper();

        // Search all known ICAO types for one ending with the given model suffix
        // e.g. modelNumber "18" matches "B738"; modelNumber "H25B" matches "HA25B"
        // Uses ICAO type length (4+ chars) as filter because model_number (2+ chars)
        // is always shorter, preventing false matches like "18" matching "II"
        foreach (string icao in NameByIcao.Keys)
        {
            // Requiring the ICAO code to be strictly longer means an exact match such as "B738"
            // for "B738" is never returned; only longer codes ending in the suffix are.
            if (icao.Length > modelNumber.Length && icao.EndsWith(modelNumber))
            {
                suffixMatches.Add(icao);
            }
        }

        return suffixMatches;
    }

    // Initialize the dictionaries on Awake or OnValidate
    private void Awake() // needed for startsettings building dictionaries on load in build
    {
        BuildDictionary();
    }

    private void OnValidate()
    {
        BuildDictionary();
    }

    private void OnEnable() // needed for startsettings building dictionaries on load in build
    {
        BuildDictionary();
    }

    // Force rebuild when dictionaries are empty or count mismatch (Unity serialization quirk)
    public void EnsureDictionariesBuilt()
    {
        // FallbackTypesByIcao stands in for all nine dictionaries, since BuildDictionary fills
        // them together. Duplicate icaotypes in the list keep the count below the list count, so
        // the rebuild then runs on every call.
        if (AircraftTypesList != null && AircraftTypesList.Count > 0 &&
            (FallbackTypesByIcao.Count != AircraftTypesList.Count))
        {
            BuildDictionary();
        }
    }

    // Populate the dictionaries from the list
    private void BuildDictionary()
    {
        WakeByIcao.Clear();
        MaxAltByIcao.Clear();
        MinRunwayTakeoffByIcao.Clear();
        MinRunwayLandingByIcao.Clear();
        RadiusByIcao.Clear();
        PerformanceProfileByIcao.Clear();
        FallbackTypesByIcao.Clear();
        LengthByIcao.Clear();
        NameByIcao.Clear();

        // A repeated icaotype overwrites the earlier one, so the last entry in the list wins in
        // every dictionary.
        foreach (AircraftTypeData aircraft in AircraftTypesList)
        {
            WakeByIcao[aircraft.icaotype] = aircraft.wtc;
            MaxAltByIcao[aircraft.icaotype] = aircraft.flightLevelMax;
            MinRunwayTakeoffByIcao[aircraft.icaotype] = aircraft.minRunwayLengthTakeoff;
            MinRunwayLandingByIcao[aircraft.icaotype] = aircraft.minRunwayLengthLanding;
            RadiusByIcao[aircraft.icaotype] = aircraft.radius;
            PerformanceProfileByIcao[aircraft.icaotype] = aircraft.performanceProfile;
            FallbackTypesByIcao[aircraft.icaotype] = aircraft.fallbackTypes;
            LengthByIcao[aircraft.icaotype] = aircraft.length;
            NameByIcao[aircraft.icaotype] = aircraft.airframeName;
        }
    }

    // Method to load aircraft types from the JSON file, to be called by the LoadDatabase method in startSettings.cs
    private void LoadAircraftTypeDB()
    {
        // The dictionaries are not rebuilt here; they keep the old data until BuildDictionary runs
        // again.
        AircraftTypesList.Clear();
        // Holds the list of aircraft types from JSON file
        List<AircraftTypeJson> jsonData = JsonConvert.DeserializeObject<List<AircraftTypeJson>>(File.ReadAllText(Constants.rawAircraftTypesPath));
        
        HashSet<string> seenIcaoTypes = new HashSet<string>();
        foreach (AircraftTypeJson aircraftJson in jsonData)
        {
            AircraftTypeData aircraftType = new AircraftTypeData
            {
                icaotype = aircraftJson.icaotype,
                flightLevelMax = int.Parse(aircraftJson.flightlevelmax),
                minRunwayLengthTakeoff = int.Parse(aircraftJson.minrunwaylengthtakeoff), 
                minRunwayLengthLanding = int.Parse(aircraftJson.minrunwaylengthlanding),
                wtc = aircraftJson.wtc,
                radius = aircraftJson.radius,
                performanceProfile = aircraftJson.performanceprofile,
                fallbackTypes = aircraftJson.fallbackType,
                length = aircraftJson.length,
                airframeName = aircraftJson.airframename ?? ""
            };
            seenIcaoTypes.Add(aircraftJson.icaotype);
            AircraftTypesList.Add(aircraftType);
            
        }
    }

    // Method to delete aircraft types, to be called by the SyncDatasheets method in startSettings.cs
    private void ClearAircraftTypes()
    {
       AircraftTypesList.Clear();
       MinRunwayTakeoffByIcao.Clear();
       MinRunwayLandingByIcao.Clear();
       MaxAltByIcao.Clear();
       WakeByIcao.Clear();
       RadiusByIcao.Clear();
       PerformanceProfileByIcao.Clear();
       FallbackTypesByIcao.Clear();
       LengthByIcao.Clear();
       NameByIcao.Clear();
    }
}
