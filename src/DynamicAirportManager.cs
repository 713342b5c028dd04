using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Player-proximity controller for <see cref="AirportLifecycle.Dynamic"/> airport records — the
/// single owner of their discovery, loading, refresh and eviction.
///
/// Invariants:
///   - protected records (fields the player is tuned to, or whose frequency is the active
///     flight-service / VFR join-hold frequency) and records still loading are never evicted;
///   - eviction is distance-only (with hysteresis) or cap-swap;
///   - a full cap is NEVER a silent freeze: a nearer field swaps out the farthest unprotected
///     dynamic record once it beats the farthest by <see cref="swapMarginNm"/>.
/// </summary>
public class DynamicAirportManager : MonoBehaviour {
    [SerializeField] private CommonData commonData;
    [SerializeField] private AirportData airportData;

    [Header("Tuning")]
    [SerializeField] private bool scannerEnabled = true;
    [Tooltip("Discover/evict dynamic airports on IFR flights too — tunable frequencies, COM2 ATIS/AWOS, station labels, area QNH.")]
    [SerializeField] private bool includeIfrFlights = true;
    [SerializeField] private float scanIntervalSeconds = 60f;
    [SerializeField, Range(10f, 150f)] private float discoveryRadiusNm = 50f;
    [Tooltip("Must sit above the discovery radius — the gap is the hysteresis band that stops boundary fields thrash-loading (OnValidate enforces it).")]
    [SerializeField, Range(15f, 200f)] private float evictionRadiusNm = 70f;
    [Tooltip("-1 = unlimited. 0 disables dynamic loading. When the cap is full, a strictly nearer field swaps out the farthest unprotected dynamic record.")]
    [FormerlySerializedAs("maxLightweightAirports"), SerializeField, Range(-1, 50)] private int maxDynamicAirports = 12;
    [Tooltip("Seconds between dequeued dynamic loads — paces a first scan over a dense area.")]
    [SerializeField] private float loadPacingSeconds = 2f;

    [Tooltip("Same asset AirportLoader uses — drives the dynamic-tier METAR refresh (instance-less records are never covered by the ATIS controller's 15-min cycle).")]
    [SerializeField] private AirportEvent onDownloadMetarForAirport;

    /// <summary>
    /// Starts far in the past so the first Update after enabling scans at once instead of waiting a
    /// full interval.
    /// </summary>
    private float lastScanTime = -999f;
    private readonly Queue<string> pendingLoads = new Queue<string>();
    private bool scanInFlight;
    private bool queueRunning;

    /// <summary>
    /// Written by the background query's continuation and read on the main thread; scanResultsReady
    /// is set only after this is assigned, and Update consumes it.
    /// </summary>
    private List<(string icao, double lat, double lon)> scanResults;
    private bool scanResultsReady;

    // --- Scan -----------------------------------------------------------------

    private bool RunScan() {
        PlayerAircraft playerAircraft = commonData.PlayerData.playerAircraft;
        if (playerAircraft == null) {
            return false;
        }

        var flags = playerAircraft.AircraftStateFlags;
        if (!flags.isVfr) {
            if (!includeIfrFlights || !flags.isIfr) {
                return false;
            }
        }

        var playerCoord = commonData.PlayerData.PlayerWorldCoord;
        // A player coordinate of exactly 0,0 is treated as not yet known, so no scan runs and the
        // scan timer is not advanced.
        if (playerCoord.latitude == 0 && playerCoord.longitude == 0) {
            return false;
        }

        // Set before the query starts so Update won't launch a second scan; the continuation
        // clears it even when the query throws, because the exception is caught inside the task.
        scanInFlight = true;
        var lat = playerCoord.latitude;
        var lon = playerCoord.longitude;
        // One degree of latitude is about 60 nm, so a 50 nm radius spans about 0.83 degrees each
        // way.
        var latSpanDeg = discoveryRadiusNm / 60.0;
        // Longitude degrees shrink by cos(lat); the floor of 0.1 caps the box width near the
        // poles. At 60 degrees, cos is 0.5, so 50 nm spans about 1.67 degrees of longitude.
        var cosLat = Math.Max(0.1, Math.Cos(lat * Math.PI / 180.0));
        var lonSpanDeg = discoveryRadiusNm / (60.0 * cosLat);
        // Open fields inside the bounding box with at least one station of these comm types.
        var query = FormattableString.Invariant($@"
        SELECT DISTINCT a.ident, a.laty, a.lonx
        FROM airport a
        JOIN com c ON c.airport_ident = a.ident
        WHERE a.laty BETWEEN {lat - latSpanDeg} AND {lat + latSpanDeg}
          AND a.lonx BETWEEN {lon - lonSpanDeg} AND {lon + lonSpanDeg}
          AND a.is_closed = 0
          AND c.type IN ('T', 'A', 'D', 'INF', 'RDO', 'UC', 'MC', 'FSS', 'AWOS', 'ASOS', 'AWS', 'AWI')");

        Task.Run(() => {
            var found = new List<(string icao, double lat, double lon)>();
            try {
                using (var db = new DatabaseConnection()) {
                    // Rows with a missing ident or coordinates that don't parse are dropped
                    // silently rather than failing the whole scan.
                    db.ExecuteQuery(query, record => {
                        var ident = record["ident"]?.ToString();
                        if (string.IsNullOrEmpty(ident)) {
                            return;
                        }
                        if (!double.TryParse(record["laty"]?.ToString(), out var aLat)) {
                            return;
                        }
                        if (!double.TryParse(record["lonx"]?.ToString(), out var aLon)) {
                            return;
                        }
                        found.Add((ident, aLat, aLon));
                    });
                }
            } catch (Exception e) {
                EventLogger.Log("[DynamicAirports] discovery query failed: " + e.Message, true);
            }

            return found;
        }).ContinueWith(t => {
            scanResults = t.Result;
            scanResultsReady = true;
            scanInFlight = false;
        });
        return true;
    }

    private void ConsumeScanResults() {
        // Cleared first, so a null result (or a vanished player) still counts as consumed.
        scanResultsReady = false;
        var results = scanResults;
        scanResults = null;
        if (results == null) {
            return;
        }

        PlayerAircraft playerAircraft = commonData.PlayerData.playerAircraft;
        if (playerAircraft == null) {
            return;
        }
        var playerCoord = commonData.PlayerData.PlayerWorldCoord;

        var candidates = new List<(string icao, float dist)>();
        foreach (var (icao, aLat, aLon) in results) {
            var dist = TransformUtilities.WorldCoordDistanceMilesFloat(playerCoord, new WorldCoordinate(aLat, aLon));
            if (dist > discoveryRadiusNm) {
                continue; // bounding-box corners
            }

            var plan = playerAircraft.FlightPlan;
            // Flight-plan departure and destination fields are skipped here and never queued by
            // the scanner.
            if (plan != null && (icao == plan.planDepartureIcao || icao == plan.planDestinationIcao)) {
                continue;
            }

            var existing = airportData.ReturnAirportByIcao(icao);
            if (existing != null) {
                // Already known — bring an instance-less record's VFR data up if it isn't ready yet.
                if (!existing.isPlayerAirport && existing.airportInstance == null && !existing.vfrDataReady) {
                    AirportLoader.Main?.EnsureVfrDataReady(existing);
                }
                continue;
            }

            // Queue.Contains is a linear search; it stops a field found by two scans from being
            // queued twice.
            if (pendingLoads.Contains(icao)) {
                continue;
            }

            candidates.Add((icao, dist));
        }

        // Nearest first when the cap forces a choice.
        candidates.Sort((a, b) => a.dist.CompareTo(b.dist));
        var count = CountDynamicAirports();
        foreach (var (icao, dist) in candidates) {
            // Queued loads count against the cap too, so a burst of candidates can't overshoot it
            // before any of them finish loading.
            if (maxDynamicAirports >= 0 && count + pendingLoads.Count >= maxDynamicAirports) {
                // Swap, don't starve: a nearer field displaces the farthest unprotected dynamic
                // record. Curated records are excluded inside TryEvictFarthestFor.
                if (!TryEvictFarthestFor(dist, playerCoord)) {
                    // Candidates are sorted nearest first, so once one can't win a swap no farther
                    // one can, and the loop stops.
                    break;
                }
                // A swap frees one slot, so the count drops by one to make room for this
                // candidate.
                count--;
            }

            pendingLoads.Enqueue(icao);
        }

        if (pendingLoads.Count > 0 && !queueRunning) {
            queueRunning = true;
            StartCoroutine(ProcessLoadQueue());
        }

        // Runs after queueing, so this scan's new fields are still pending and are not counted as
        // eviction targets.
        EvictOutOfRange(playerCoord);
    }

    // --- Loading --------------------------------------------------------------

    private IEnumerator ProcessLoadQueue() {
        while (pendingLoads.Count > 0) {
            var icao = pendingLoads.Dequeue();
            if (AirportLoader.Main == null) {
                break;
            }

            // The cap is checked again before each load, since swaps or other loads may have
            // filled it while the queue waited; anything still queued is dropped.
            if (maxDynamicAirports >= 0 && CountDynamicAirports() >= maxDynamicAirports) {
                pendingLoads.Clear();
                break;
            }

            AirportLoader.Main.LoadAirportDynamic(icao);

            // Pace on the load completing (or a generous timeout) rather than firing blind.
            var start = Time.time;
            // Polls once a second for up to 30 s; stops early when the record shows up as Dynamic,
            // the loader is gone, or the load is no longer in flight.
            while (Time.time - start < 30f) {
                var entry = airportData.ReturnAirportByIcao(icao);
                if ((entry != null && entry.Lifecycle == AirportLifecycle.Dynamic) ||
                    AirportLoader.Main == null || !AirportLoader.Main.IsLoadInFlight(icao)) {
                    break;
                }

                yield return new WaitForSeconds(1f);
            }

            // Spacing also applies after a timeout, so a stalled load still delays the next one.
            yield return new WaitForSeconds(loadPacingSeconds);
        }

        queueRunning = false;
    }

    // --- Eviction -------------------------------------------------------------

    private void EvictOutOfRange(WorldCoordinate playerCoord) {
        // Collected first and removed afterwards, because removing records while enumerating
        // airportData.Airports would change the collection being iterated.
        var toEvict = new List<string>();
        foreach (var airport in airportData.Airports) {
            if (airport == null || airport.Lifecycle != AirportLifecycle.Dynamic) {
                continue;
            }

            if (AirportLoader.Main != null && AirportLoader.Main.IsLoadInFlight(airport.icaoId)) {
                continue;
            }

            // Uses the eviction radius, not the discovery radius; fields in the band between the
            // two stay loaded, which is the hysteresis.
            if (TransformUtilities.WorldCoordDistanceMilesFloat(playerCoord, airport.WorldCoord) <= evictionRadiusNm) {
                continue;
            }

            if (IsAirportProtected(airport)) {
                continue;
            }

            toEvict.Add(airport.icaoId);
        }

        foreach (var icao in toEvict) {
            EventLogger.Log("[DynamicAirports] evicting dynamic " + icao + " (out of range)", true);
            airportData.RemoveDynamicAirport(icao);
        }
    }

    /// <summary>A record is protected while the player has COM1 or COM2 tuned to one of its
    /// frequencies, or one of its frequencies is the flight-service or VFR join/hold frequency
    /// currently in use.</summary>
    private bool IsAirportProtected(Airport airport) {
        PlayerAircraft playerAircraft = commonData.PlayerData.playerAircraft;
        // A record with no comms list can't match a frequency, so it is never protected.
        if (playerAircraft == null || airport.comms == null) {
            return false;
        }

        var flags = playerAircraft.AircraftStateFlags;
        var comm1 = commonData.PlayerData.comm1Value;
        var comm2 = commonData.PlayerData.comm2Value;
        if (!string.IsNullOrEmpty(comm1) && airport.ReturnCommDetailsByComm(comm1) != null) {
            return true;
        }

        if (!string.IsNullOrEmpty(comm2) && airport.ReturnCommDetailsByComm(comm2) != null) {
            return true;
        }

        foreach (var comm in airport.comms) {
            if (comm == null || string.IsNullOrEmpty(comm.commValue)) {
                continue;
            }

            if (comm.commValue == flags.flightServiceCommValue) {
                return true;
            }

            if (comm.commValue == flags.vfrJoinHoldCommValue) {
                return true;
            }
        }

        return false;
    }

    /// <summary>Swap rule: displace the farthest unprotected dynamic record for a strictly nearer
    /// candidate. Protected records and records still loading are never displaced; the curated
    /// table is excluded structurally since only dynamic-lifecycle records iterate.</summary>
    private bool TryEvictFarthestFor(float candidateDistNm, WorldCoordinate playerCoord) {
        Airport farthest = null;
        // Starting at -1 lets the first eligible record be taken even at distance 0.
        var farthestDist = -1f;
        foreach (var airport in airportData.Airports) {
            if (airport == null || airport.Lifecycle != AirportLifecycle.Dynamic) {
                continue;
            }

            if (AirportLoader.Main != null && AirportLoader.Main.IsLoadInFlight(airport.icaoId)) {
                continue;
            }

            if (IsAirportProtected(airport)) {
                continue;
            }

            var dist = TransformUtilities.WorldCoordDistanceMilesFloat(playerCoord, airport.WorldCoord);
            if (dist <= farthestDist) {
                continue;
            }

            farthestDist = dist;
            farthest = airport;
        }

        if (farthest == null) {
            return false;
        }

        // Strictly nearer only, and only by a margin: at equal distance the newcomer should not
        // carry its full pipeline cost just to be the target of the next scan's reverse swap.
        if (candidateDistNm + swapMarginNm >= farthestDist) {
            return false;
        }

        EventLogger.Log($"[DynamicAirports] swapping out {farthest.icaoId} ({farthestDist:F0} nm) for a nearer field ({candidateDistNm:F0} nm)", true);
        airportData.RemoveDynamicAirport(farthest.icaoId);
        return true;
    }

    private const float swapMarginNm = 10f;

    private int CountDynamicAirports() {
        var count = 0;
        foreach (var airport in airportData.Airports) {
            if (airport != null && airport.Lifecycle == AirportLifecycle.Dynamic) {
                count++;
            }
        }

        return count;
    }

    // --- Ambient METAR refresh ------------------------------------------------

    // Dynamic fields have no instance, so this manager owns their METAR cadence (every fifteen
    // minutes).
    private const float metarRefreshSeconds = 900f;

    private float lastMetarRefreshTime = -999f;
    private bool metarRefreshRunning;

    private static bool NeedsAmbientMetarRefresh(Airport a) {
        // Only fields the player can hear (vfrDataReady) — resident-only airports stay on the
        // EnsureVfrDataReady path.
        return a != null && !a.isPlayerAirport && a.airportInstance == null && a.vfrDataReady;
    }

    private IEnumerator RefreshDynamicMetars() {
        if (onDownloadMetarForAirport == null) {
            EventLogger.Log("[DynamicAirports] onDownloadMetarForAirport not wired - dynamic METAR refresh skipped", true);
            yield break;
        }

        // Set only after the wiring check, so a missing event leaves the flag false; Update still
        // waits the 15-minute interval before trying again.
        metarRefreshRunning = true;

        // Snapshot first: records may be added or removed while a fetch runs.
        var batch = new List<Airport>();
        foreach (var airport in airportData.Airports) {
            if (NeedsAmbientMetarRefresh(airport)) {
                batch.Add(airport);
            }
        }

        foreach (var airport in batch) {
            // Residency may end (instance spawn, eviction) while a fetch runs.
            if (!NeedsAmbientMetarRefresh(airport)) {
                continue;
            }

            var oldMetar = airport.metar;
            airport.metarUpdating = true;
            onDownloadMetarForAirport.Invoke(airport);
            // Waits for the download handler to clear metarUpdating; if it never clears, this
            // coroutine waits forever and no further refresh is started.
            while (airport.metarUpdating) {
                yield return null;
            }

            // Keep the last good report on a network miss.
            if (airport.metar == "FAILED" && oldMetar != "FAILED") {
                airport.metar = oldMetar;
            }

            // A failed fetch hands back the previously parsed (now stale) state: re-parsing would
            // churn it for nothing, so act only when a NEW report parsed.
            if (airport.metar == oldMetar) {
                continue;
            }

            // Re-parse the new report and regenerate the ATIS.
            airport.DefineRunwaysFromMetar(commonData, true);
            try {
                // Formats sim Zulu seconds as hh:mm, so 45900 s becomes "12:45".
                airport.atisInformationTime = TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay).ToString("hh\\:mm");
                airport.GenerateAtis(commonData);
            } catch (Exception e) {
                EventLogger.Log($"[DynamicAirports] {airport.icaoId} ambient metar re-parse failed: {e.Message}", true);
            }

            // Pace the re-parses — a fresh scan tier can hold several dynamic fields at once.
            yield return new WaitForSeconds(1f);
        }

        metarRefreshRunning = false;
    }

    private void Update() {
        if (!scannerEnabled) {
            return;
        }

        if (scanResultsReady) {
            ConsumeScanResults();
        }

        // Starts as soon as the scanner is enabled, because lastMetarRefreshTime starts at -999;
        // the clock restarts at launch, not when the refresh finishes.
        if (!metarRefreshRunning && Time.time - lastMetarRefreshTime >= metarRefreshSeconds) {
            lastMetarRefreshTime = Time.time;
            StartCoroutine(RefreshDynamicMetars());
        }

        // The METAR check above comes before this return, so a scan in flight never delays the
        // refresh.
        if (scanInFlight) {
            return;
        }

        if (Time.time - lastScanTime < scanIntervalSeconds) {
            return;
        }

        if (RunScan()) {
            // The timer moves only when a scan actually starts; a skipped scan (no aircraft, wrong
            // flight rules, unknown position) is retried on the next frame.
            lastScanTime = Time.time;
        }
    }

    private void OnValidate() {
        // Keeps at least a 5 nm hysteresis band; runs only in the editor when inspector values
        // change.
        if (evictionRadiusNm < discoveryRadiusNm + 5f) {
            evictionRadiusNm = discoveryRadiusNm + 5f;
        }
    }
}
