/*
 * Drives a one-airport-at-a-time regeneration run over a list of ICAO codes, as a coroutine on a
 * throwaway object. Both entry points cancel any running coroutine. They then wait until the
 * application is ready and the server link reports a sim connection. The traffic path asks
 * ServerCommunicator for each airport and polls its readiness flag under a timeout. The other path
 * raises the load-airport event and waits for AirportData to hold the airport before removing it
 * again. Airports are taken from the end of the caller's list and removed from it, and the object
 * destroys itself when the run ends.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class FacilityApiLoaderObject : MonoBehaviour
{
    [SerializeField] private LoadAirportEvent onLoadAirport;
    [SerializeField] private CommonData commonData;
    
    public void LoadFacilitiesIntoJsonFiles(List<string> airportsToLoad)
    {
        // Only one run per object: starting a new one cancels any run still in progress.
        StopAllCoroutines();
        StartCoroutine(LoadFacilitiesIntoJsonFilesAsync(airportsToLoad));
    }

    const float trafficRequestFloorSeconds = 0f;
    /// <summary>
    /// Per-airport cap on waiting for the traffic roundtrip; once it passes, the airport is counted
    /// as a timeout and skipped.
    /// </summary>
    const float trafficRequestTimeoutSeconds = 30f;
    /// <summary>
    /// A progress line is logged after every 25th airport.
    /// </summary>
    const int trafficProgressLogEvery = 25;

    public void LoadTrafficFacilitiesIntoJsonFiles(List<string> airportsToLoad)
    {
        StopAllCoroutines();
        StartCoroutine(LoadTrafficFacilitiesIntoJsonFilesAsync(airportsToLoad));
    }

    IEnumerator LoadTrafficFacilitiesIntoJsonFilesAsync(List<string> airportsToLoad)
    {
        while (!commonData.ApplicationReady.Value)
        {
            yield return null;
        }
        while (!ServerCommunicator.exists || !ServerCommunicator.main.IsSimConnected)
        {
            yield return null;
        }

        // Waits one more second after the connection reports ready before sending the first
        // request.
        yield return new WaitForSeconds(1);
        int totalToLoad = airportsToLoad.Count;
        int loaded = 0;
        int timedOut = 0;
        float startTime = Time.realtimeSinceStartup;

        EventLogger.Log($"[FacilityLoad] STARTING TRAFFIC FACILITY REGENERATION | airports={totalToLoad}", true);

        // Walks backwards so RemoveAt(i) never shifts an index still to be visited; the caller's
        // list is emptied as the run advances.
        for (int i = airportsToLoad.Count - 1; i >= 0; i--)
        {
            string icao = airportsToLoad[i];
            ServerCommunicator.main.RequestTrafficFacilityData(icao);

            // Wait for this airport's roundtrip to complete, bounded by a hard timeout
            // so a hung request can't stall the whole run.
            float deadline = Time.realtimeSinceStartup + trafficRequestTimeoutSeconds;
            bool done = false;
            while (Time.realtimeSinceStartup < deadline)
            {
                if (ServerCommunicator.main.IsFacilityDataReady())
                {
                    done = true;
                    break;
                }
                yield return null;
            }
            if (!done)
            {
                timedOut++;
                EventLogger.Log($"[FacilityLoad] TIMEOUT after {(int)trafficRequestTimeoutSeconds}s | {icao} | skipping", true);
            }

            airportsToLoad.RemoveAt(i);
            // loaded counts every airport handled, timeouts included, so it equals totalToLoad
            // when the loop ends.
            loaded++;

            if (loaded % trafficProgressLogEvery == 0)
            {
                float elapsed = Time.realtimeSinceStartup - startTime;
                // Example: 25 airports in 50 s gives 2.00 s per airport; with 100 in total, 75
                // remain, so 2.00 × 75 / 60 = 2.5 min estimated.
                float secondsPerAirport = elapsed / loaded;
                int remaining = totalToLoad - loaded;
                float remainingMinutes = (secondsPerAirport * remaining) / 60;
                EventLogger.Log(
                    $"[FacilityLoad] Progress | {loaded}/{totalToLoad} | {secondsPerAirport:F2}s per airport | " +
                    $"timeouts={timedOut} | est remaining={remainingMinutes:F1} min", true);
            }
        }

        float totalMinutes = (Time.realtimeSinceStartup - startTime) / 60;
        EventLogger.Log(
            $"[FacilityLoad] TRAFFIC FACILITY REGENERATION COMPLETE | {loaded}/{totalToLoad} | " +
            $"timeouts={timedOut} | {totalMinutes:F1} min", true);
        EventLogger.Log("[FacilityLoad] Files were written directly into the project. If this run was started WITHOUT the traffic server argument, run TorriLio/Debug/Traffic Facilities/Copy Generated Traffic Airports Into Project before leaving Play mode.", true);

        // The loader removes its own object, so each run needs a new instance.
        Destroy(gameObject);
    }

    IEnumerator LoadFacilitiesIntoJsonFilesAsync(List<string> airportsToLoad, bool isTraffic = false)
    {
        while (!commonData.ApplicationReady.Value)
        {
            yield return null;
        }
        while (!ServerCommunicator.exists || !ServerCommunicator.main.IsSimConnected)
        {
            yield return null;
        }
        yield return new WaitForSeconds(1);
        if (isTraffic)
        {
            EventLogger.Log("[FacilityLoad] STARTING DOWNLOAD OF TRAFFIC DEBUG FACILITY DATA");
        }
        else
        {
            EventLogger.Log("[FacilityLoad] STARTING DOWNLOAD OF DEBUG FACILITY DATA");
        }
        
        for(int i = airportsToLoad.Count - 1; i >= 0; i--)
        {
            // Each airport is preceded by a fixed five-second pause, so a run of n airports takes
            // at least 5n seconds.
            yield return new WaitForSeconds(5);
            string icao = airportsToLoad[i];

            if (isTraffic)
            {
                // The two branches differ only in the fourth argument, which carries the traffic
                // flag.
                onLoadAirport.Invoke(icao, false, string.Empty, true, false);
            }
            else
            {
                onLoadAirport.Invoke(icao, false, string.Empty, false, false);
            }
            // Only the non-traffic path blocks until AirportData reports the airport as loaded.
            if (!isTraffic)
            {
                while (!commonData.AirportData.ReturnHasAirportLoaded(icao))
                {
                    yield return null;
                }
            }

            EventLogger.Log($"[FacilityLoad] Created local raw file for {icao}");
            airportsToLoad.RemoveAt(i);
            // After loading, the airport is taken back out of AirportData, so loaded airports
            // don't pile up there during the run.
            Airport newAirport = commonData.AirportData.ReturnAirportByIcao(icao);
            if(newAirport != null)
            {
                commonData.AirportData.RemoveAirport(newAirport);
            }
        }
        EventLogger.Log("[FacilityLoad] FACILITY DATA PROCESS COMPLETE!");
        Destroy(gameObject);
    }
}
