using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

//Pre-computed departure/destination route data loaded from the route CSV. One route per
//departure/destination pair, with its route description, geographic midpoint and cruise altitude.
//
//The search fields below are just for convenience; they can all be modified and searched for in editor.
//
[CreateAssetMenu(menuName = "TorriLio/Traffic Routes Asset")]
public class TrafficRoutes : ScriptableObject
{
    //A single unique departure->destination pair and its route description.
    [Serializable]
    public struct RouteEntry
    {
        public string originIcao;       //e.g. "KATL"
        public string destinationIcao;  //e.g. "KBNA"
        public string route;            //human-readable route string
        public double midLat;           //geographic midpoint, decimal degrees (pre-computed)
        public double midLon;
        public int cruiseAltFeet;       //most common cruise altitude in feet (pre-computed)
    }

    [field: SerializeField]
    public List<RouteEntry> RouteData { get; private set; } = new List<RouteEntry>();

    //Fast lookup by "ORIGINDESTINATION" (both ICAO, uppercase, concatenated). Built in code.
    public Dictionary<string, RouteEntry> RoutesByKey { get; private set; } = new Dictionary<string, RouteEntry>();

    [SerializeField] private string searchOrigin;
    [SerializeField] private string searchDestination;

    private static string MakeKey(string originIcao, string destinationIcao)
    {
        // Plain concatenation, for example "katl"+"kbna" gives "KATLKBNA"; a null side counts as
        // empty.
        return (originIcao ?? string.Empty).ToUpperInvariant() + (destinationIcao ?? string.Empty).ToUpperInvariant();
    }

    //Looks up the route for an origin/destination ICAO pair (case-insensitive).
    public bool TryGetRoute(string originIcao, string destinationIcao, out RouteEntry entry)
    {
        entry = default;

        if (string.IsNullOrEmpty(originIcao) || string.IsNullOrEmpty(destinationIcao))
            return false;

        return RoutesByKey.TryGetValue(MakeKey(originIcao, destinationIcao), out entry);
    }

    //Returns true if the pair has a stored route.
    public bool HasRoute(string originIcao, string destinationIcao)
    {
        if (string.IsNullOrEmpty(originIcao) || string.IsNullOrEmpty(destinationIcao))
            return false;

        return RoutesByKey.ContainsKey(MakeKey(originIcao, destinationIcao));
    }

    private void Awake()
    {
        BuildDictionary();
    }

    private void OnValidate()
    {
        BuildDictionary();
    }

    private void BuildDictionary()
    {
        RoutesByKey.Clear();

        if (RouteData == null)
            return;

        // Always true after Clear whenever there are routes, so the dictionary is replaced with
        // one sized to RouteData.Count.
        if (RoutesByKey.Count == 0 && RouteData.Count > 0)
            RoutesByKey = new Dictionary<string, RouteEntry>(RouteData.Count);

        foreach (var entry in RouteData)
        {
            // Rows without both ICAO codes are kept in RouteData but cannot be looked up.
            if (string.IsNullOrEmpty(entry.originIcao) || string.IsNullOrEmpty(entry.destinationIcao))
                continue;

            //Last write wins so re-imports overwrite stale pairs.
            RoutesByKey[MakeKey(entry.originIcao, entry.destinationIcao)] = entry;
        }
    }

    //Parses one CSV field as a number, defaulting to 0 on any parse failure.
    private static double ParseDouble(string s)
    {
        // Invariant culture so "33.64" parses the same in every locale; bad input becomes 0.
        return double.TryParse(
            s,
            System.Globalization.NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out double value) ? value : 0.0;
    }

    private void LoadTrafficRoutes()
    {
        // Clears before checking the file, so a missing CSV leaves the asset empty.
        RouteData.Clear();

        string path = Constants.rawTrafficRoutesPath;

        if (!File.Exists(path))
        {
            EventLogger.Log("[TrafficRoutes] Source CSV not found at " + path);
            return;
        }

        string[] lines = File.ReadAllLines(path);
        RouteData.Capacity = Mathf.Max(RouteData.Capacity, lines.Length);

        int skipped = 0;

        //Skip header row.
        for (int i = 1; i < lines.Length; i++)
        {
            string line = lines[i];

            if (string.IsNullOrWhiteSpace(line))
                continue;

            string[] cols = line.Split(',');

            //Need at least the route column + the three trailing scalars (altitude, midLat, midLon).
            if (cols.Length < 10)
            {
                skipped++;
                continue;
            }

            // The last three fields are read from the end so a route with commas in it does not
            // move them.
            int last = cols.Length - 1;          //Altitude - 1000ft
            int secondLast = cols.Length - 2;    //MID Lon
            int thirdLast = cols.Length - 3;     //MID Lat

            string origin = cols[0].Trim();
            string destination = cols[1].Trim();

            if (string.IsNullOrEmpty(origin) || string.IsNullOrEmpty(destination))
            {
                skipped++;
                continue;
            }

            //The route description may itself contain commas, which our naive Split(',') spreads
            //across columns index 6..thirdLast. Re-join those columns and trim surrounding whitespace.
            string route = thirdLast > 6
                ? string.Join(",", cols, 6, thirdLast - 6).Trim()
                : cols[6].Trim();

            if (string.IsNullOrWhiteSpace(route))
            {
                skipped++;
                continue;
            }

            RouteEntry entry = new RouteEntry
            {
                originIcao = origin,
                destinationIcao = destination,
                route = route,
                midLat = ParseDouble(cols[thirdLast]),
                midLon = ParseDouble(cols[secondLast]),
                cruiseAltFeet = Mathf.RoundToInt((float)ParseDouble(cols[last]))
            };

            RouteData.Add(entry);
        }

        BuildDictionary();

        // The route count can be larger than the pair count when the CSV repeats a pair.
        EventLogger.Log(
            $"[TrafficRoutes] Loaded {RouteData.Count} routes ({RoutesByKey.Count} unique pairs), skipped {skipped} malformed lines.");
    }

    private void ClearTrafficRoutes()
    {
        RouteData.Clear();
        RoutesByKey.Clear();
    }

    private void SearchRoute()
    {
        if (TryGetRoute(searchOrigin, searchDestination, out RouteEntry entry))
        {
            EventLogger.Log($"[TrafficRoutes] {searchOrigin}->{searchDestination}: " +
                      $"route='{entry.route}' " +
                      $"cruise={entry.cruiseAltFeet}ft MID=({entry.midLat:F4},{entry.midLon:F4})");
        }
        else
        {
            EventLogger.Log($"[TrafficRoutes] No route found for {searchOrigin}->{searchDestination}");
        }
    }
}
