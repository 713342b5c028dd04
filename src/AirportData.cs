using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using UnityEngine;
using UnityEngine.Diagnostics;

// Scriptable Object to load all the downloaded airport datasets
[CreateAssetMenu(menuName = "TorriLio/Airport Data Asset")]
public class AirportData : ScriptableObject
{
    // Fires on a mid-session unload while the airport's AirportInstance still
    // exists, so subscribers can tear down what is bound to it.
    [Tooltip("Fired with an airport ICAO immediately BEFORE its AirportInstance " +
             "is destroyed during a mid-session unload (flight turnaround). " +
             "Subscribers (FrequencyManager, AIAircraftManager) tear down " +
             "controllers + traffic bound to that field while the instance is " +
             "still alive.")]
    [SerializeField] private StringEvent onAirportUnloading;

    /// <summary>
    /// Airports and AirportsByIcao must hold the same entries; every add and remove updates both.
    /// </summary>
    [field: SerializeField] public List<Airport> Airports { get; private set; } = new List<Airport>();
    public Dictionary<string, Airport> AirportsByIcao { get; private set; } = new Dictionary<string, Airport>();

    public bool ReturnHasAirportLoaded(string icao)
    {
        return AirportsByIcao.ContainsKey(icao);
    }

    // True when a loaded airport has no taxi points. Unknown ICAOs return false.
    public bool ReturnIsAirportTrafficOnly(string icao)
    {
        if (!AirportsByIcao.ContainsKey(icao)) { return false; }
        // Null and empty taxi-point lists both count as traffic-only.
        return AirportsByIcao[icao].rawTaxiPoints == null
               || AirportsByIcao[icao].rawTaxiPoints.Count() == 0;
    }

    public Airport ReturnAirportByIcao(string icao)
    {
        if (!AirportsByIcao.ContainsKey(icao)) { return null; }
        return AirportsByIcao[icao];
    }

    public void AddAirport(Airport airport)
    {
        // If already loaded replace it
        if (AirportsByIcao.ContainsKey(airport.icaoId))
        {
            var existing = Airports.FirstOrDefault(a => a.icaoId == airport.icaoId);
            if (existing != null) { Airports[Airports.IndexOf(existing)] = airport; }
            AirportsByIcao[airport.icaoId] = airport;
            return;
        }

        Airports.Add(airport);
        AirportsByIcao.Add(airport.icaoId, airport);
    }

    // Removes an airport from both the list and the ICAO index.
    public void RemoveAirport(Airport airport)
    {
        if (!AirportsByIcao.ContainsKey(airport.icaoId)) { return; }
        Airports.Remove(airport);
        AirportsByIcao.Remove(airport.icaoId);
    }

    // Removes ONLY an airport that is still Dynamic from both indices and
    // tells the loader to forget it.
    public void RemoveDynamicAirport(string icao)
    {
        if (!AirportsByIcao.TryGetValue(icao, out Airport airport)) { return; }
        // Player and Traffic airports are never removed here.
        if (airport.Lifecycle != AirportLifecycle.Dynamic) { return; }
        // Fired before removal so subscribers can still look the airport up.
        onAirportUnloading?.Invoke(icao);
        RemoveAirport(airport);
        AirportLoader.Main?.ForgetAirport(icao);
    }

    // Re-stamps a Dynamic airport to Traffic. Any other airport, or an unknown
    // icao, is left unchanged.
    public void ClaimForTraffic(string icao)
    {
        if (string.IsNullOrEmpty(icao)) { return; }
        if (!AirportsByIcao.TryGetValue(icao, out Airport airport)) { return; }
        // Checks lifecycleMark, while RemoveDynamicAirport checks Lifecycle.
        if (airport.lifecycleMark != AirportLifecycle.Dynamic) { return; }
        airport.lifecycleMark = AirportLifecycle.Traffic;
    }

    /// <summary>
    /// Only clears player ownership and destroys the instance; the airport stays in both indices.
    /// </summary>
    public void RemovePlayerAirports(List<string> excludeAirportsFromRemoval)
    {
        // Iterates a copy of the keys so the dictionary can be touched inside the loop.
        AirportsByIcao.Keys.ToList().ForEach(icao =>
        {
            if (!AirportsByIcao[icao].isPlayerAirport) { return; }
            if (excludeAirportsFromRemoval.Contains(icao)) { return; }

            var airport = AirportsByIcao[icao];
            airport.isPlayerAirport = false;
            // Fire BEFORE the instance is destroyed so subscribers still have
            // the live instance to match on.
            onAirportUnloading?.Invoke(icao);
            if (airport.airportInstance != null)
            {
                airport.airportInstance.DestroyInstance();
                airport.airportInstance = null;
            }
        });
    }

    // Demotes a player airport back to traffic scenery: clears its player
    // ownership and re-stamps it Traffic. The airport instance is not torn
    // down here.
    public void DemoteToTrafficAirport(string icao)
    {
        if (!AirportsByIcao.TryGetValue(icao, out Airport airport)) { return; }
        if (!airport.isPlayerAirport) { return; }
        airport.isPlayerAirport = false;
        airport.lifecycleMark = AirportLifecycle.Traffic;
    }

    public void ClearAirportData()
    {
        Airports.Clear();
        AirportsByIcao.Clear();
    }

    private void OnValidate()
    {
        // Rebuilt from the serialised list because the dictionary is not serialised; duplicate
        // ICAOs keep the first entry.
        AirportsByIcao.Clear();

        // rebuild cache from current list
        foreach (var airport in Airports)
        {
            string icao = airport.icaoId;
            if (!AirportsByIcao.ContainsKey(icao))
            {
                AirportsByIcao.Add(icao, airport);
                airport.DefineRunwaysById();
            }
        }
    }

    // ---- IATA resolution (runtime user input) -------------------------------
    // Airports are keyed by ICAO, so IATA codes are resolved via the nav
    // database's airport.iata column. Loaded lazily once; falls back to an
    // empty mapping on load failure.
    private Dictionary<string, string> iataToIcao;
    private Dictionary<string, string> icaoToIata;

    private void EnsureIataMappingLoaded()
    {
        // Loaded once; after a failed load the maps stay empty for the rest of the session, with
        // no retry.
        if (iataToIcao != null) { return; }
        iataToIcao = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        icaoToIata = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        try
        {
            using (var db = new DatabaseConnection())
            {
                db.ExecuteQuery("SELECT ident, iata FROM airport WHERE iata IS NOT NULL AND iata != ''",
                    (IDataRecord reader) =>
                    {
                        var icao = reader.IsDBNull(0) ? null : reader.GetString(0);
                        var iata = reader.IsDBNull(1) ? null : reader.GetString(1);
                        if (string.IsNullOrEmpty(icao) || string.IsNullOrEmpty(iata)) { return; }
                        // Keep the first mapping per code.
                        if (!iataToIcao.ContainsKey(iata)) { iataToIcao[iata] = icao; }
                        if (!icaoToIata.ContainsKey(icao)) { icaoToIata[icao] = iata; }
                    });
                EventLogger.Log($"[AirportData] Loaded IATA mapping: {iataToIcao.Count} entries.", true);
            }
        }
        catch (System.Exception ex)
        {
            EventLogger.Log($"[AirportData] Failed to load IATA mapping: {ex.Message}", true);
        }
    }

    // Reverse map ICAO -> IATA ("" if unknown).
    public string ReturnIataForIcao(string icao)
    {
        if (string.IsNullOrEmpty(icao)) { return string.Empty; }
        EnsureIataMappingLoaded();
        return icaoToIata.TryGetValue(icao, out var iata) ? iata : string.Empty;
    }

    // Resolve a user-entered code (IATA or ICAO) to the dataset ICAO key (upper-cased).
    // Returns empty string if unresolved, matching the existing "" not-found convention.
    public string ResolveToIcao(string code)
    {
        if (string.IsNullOrEmpty(code)) { return string.Empty; }
        EnsureIataMappingLoaded();
        var upper = code.ToUpper();
        // A code counts as ICAO when it has an IATA entry, e.g. "egll" returns "EGLL".
        if (icaoToIata.ContainsKey(upper)) { return upper; }        // already an ICAO code
        if (iataToIcao.TryGetValue(upper, out var icao)) { return icao; }
        // 4-letter fallback: ICAO codes are 4 letters, IATA 3, so a 4-char input
        // that the DB doesn't know is passed through as an ICAO code.
        return upper.Length == 4 ? upper : string.Empty;        // unknown
    }

    // Forward map IATA -> ICAO ("" if unknown).
    public string ReturnIcaoForIata(string iata)
    {
        if (string.IsNullOrEmpty(iata)) { return string.Empty; }
        EnsureIataMappingLoaded();
        // Lookup ignores case because the maps use OrdinalIgnoreCase.
        return iataToIcao.TryGetValue(iata, out var icao) ? icao : string.Empty;
    }
}
