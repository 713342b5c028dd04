using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Pathing;
using FrequencyManagement;
using System.Linq;

/// <summary>
/// This is the loader that loads the basic extracted airports from generatedAirports folder
/// </summary>
public class AirportLoader : MonoBehaviour
{
    private HashSet<string> loadedAirports = new HashSet<string>();
    private HashSet<string> airportLoadRequests = new HashSet<string>();

    // Airports whose dynamic (pointer-driven) load already failed this session.
    // Without this memory a structurally broken airport re-enters the load on every
    // pointer pulse and writes its error box again and again.
    private readonly HashSet<string> dynamicLoadFailures = new HashSet<string>();

    // Airports whose traffic-tier facility file turned out to be unreadable this
    // session. Checked in LoadAirport so that neither the initial enqueue nor any
    // re-raise (pointer rotation/upgrade) of a known-broken airport reaches the
    // load and the error popup again.
    private readonly HashSet<string> trafficDataFailures = new HashSet<string>();

    /// <summary>True when a traffic load for this icao previously failed with unreadable data.</summary>
    public static bool IsTrafficLoadAbandoned(string icao)
    {
        return Main != null && Main.trafficDataFailures.Contains(icao);
    }

    [SerializeField] private CommonData commonData;
    [SerializeField] private AirportData airportData;
    [SerializeField] private LoadAirportEvent onLoadAirport;
    [SerializeField] private AirportEvent onDownloadMetarForAirport;
    [SerializeField] private VoidEvent onApplicationStart;
    [SerializeField] private AirportInstance airportInstancePrefab;
    [SerializeField] private AirportDataExtractorSim extractorSim;

    const int maxAirportLoadRequests = 50;
    private int airportLoadRequestCount = 0;

    [SerializeField] private string airportIcao;

    public void LoadAirportDynamic(string icao)
    {
        // A dynamic load is skipped when a load is already running, when it failed or was
        // unreadable earlier, when the sim is not connected, or when the airport is already known.
        if (airportLoadRequests.Contains(icao)) { return; }
        if (dynamicLoadFailures.Contains(icao)) { return; }
        if (trafficDataFailures.Contains(icao)) { return; }
        if (!Singleton<ServerCommunicator>.exists || !Singleton<ServerCommunicator>.main.IsSimConnected) { return; }
        if (airportData.ReturnAirportByIcao(icao) != null) { return; }

        airportLoadRequests.Add(icao);
        StartCoroutine(LoadTrafficAirportAsync(icao, "", true));
    }

    private void FailDynamicLoad(string icao, string reason)
    {
        EventLogger.Log("[AirportLoad] " + icao + " " + reason + " - aborting dynamic load silently", true);
        dynamicLoadFailures.Add(icao);
        airportLoadRequests.Remove(icao);
    }

    /// <summary>
    /// Finish VFR/ATIS preparation for an airport on demand. Idempotent: no-ops once
    /// vfrDataReady is set.
    /// </summary>
    public void EnsureVfrDataReady(Airport airport)
    {
        if (airport.vfrDataReady) { return; }

        // The flag is set before the work starts. If a later step throws, a second call will not
        // run the steps again.
        airport.vfrDataReady = true;
        airport.BuildVRPList(commonData.VRPData);
        airport.ApplyOpsFrequencies(commonData);
        airport.PruneFrequenciesNotTunable();
        airport.PruneDuplicateFrequencies();
        airport.SetPreferredFrequencies();

        // Runways are only picked from the METAR when none is active for arrival yet, so choices
        // already made are left alone. The missing-preferred-runway error is suppressed because
        // this can run in the background.
        if (airport.runways != null && !airport.runways.Exists(r => r.isActiveArrival))
        {
            airport.DefineRunwaysFromMetar(commonData, suppressNoPreferredRunwayError: true);
        }

        try
        {
            airport.atisInformationTime = System.TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay).ToString(@"hh\:mm");
            airport.GenerateAtis(commonData);
        }
        catch (System.Exception ex)
        {
            // Dynamic load runs in the background; an ATIS or runway problem here must
            // not fault the coroutine, so losing only the ATIS is the safe outcome.
            EventLogger.Log("[AirportLoad] " + airport.icaoId + " ATIS generation failed (" + ex.Message + ") - continuing without ATIS", true);
        }
    }

    private IEnumerator LoadAirportWhenSlotFreeAsync(string icao, bool loadAirportFromFile, string sceneryCode, bool forceLoad)
    {
        float start = Time.time;
        // Waits for the load already in progress for this icao to clear its request mark. After 60
        // seconds of game time it gives up without loading, so a load that never clears its mark
        // does not keep this coroutine alive forever.
        while (airportLoadRequests.Contains(icao))
        {
            if (Time.time - start > 60f)
            {
                yield break;
            }
            yield return null;
        }
        LoadAirport(icao, loadAirportFromFile, sceneryCode, false, forceLoad);
    }

    public void ForgetAirport(string icao)
    {
        loadedAirports.Remove(icao);
        airportLoadRequests.Remove(icao);
    }

    public bool IsLoadInFlight(string icao)
    {
        return airportLoadRequests.Contains(icao);
    }

    public void LoadAirport(string icao, bool loadAirportFromFile, string sceneryCode = "", bool isTraffic = false, bool forceLoad = false)
    {
        // Only one load per icao runs at a time. A second player request is queued until the slot
        // frees up, while a traffic request that arrives during a load is simply dropped.
        if (airportLoadRequests.Contains(icao))
        {
            if (!isTraffic)
            {
                StartCoroutine(LoadAirportWhenSlotFreeAsync(icao, loadAirportFromFile, sceneryCode, forceLoad));
            }
            return;
        }

        if (isTraffic && loadedAirports.Contains(icao))
        {
            return;
        }

        // Airports with unreadable traffic files never reach a load or an error popup again this
        // session. ClearAirportData does not empty this set.
        if (isTraffic && trafficDataFailures.Contains(icao))
        {
            return; // already known to be unreadable - never load (or popup) it again
        }

        airportLoadRequests.Add(icao);

        if (isTraffic)
        {
            StartCoroutine(LoadTrafficAirportAsync(icao, sceneryCode));
        }
        else
        {
            StartCoroutine(LoadAirportAsync(icao, loadAirportFromFile, sceneryCode, forceLoad));
        }
    }

    private IEnumerator LoadTrafficAirportAsync(string icao, string faa, bool dynamicTier = false)
    {
        // Holds the coroutine here until the number of in-progress traffic loads drops below
        // maxAirportLoadRequests (50). A waiting coroutine has not counted itself yet, so waiting
        // loads do not count toward the limit.
        while (airportLoadRequestCount >= maxAirportLoadRequests)
        {
            yield return null;
        }

        // Takes a budget slot once it is free. Every exit below must give it back with a decrement,
        // or the budget shrinks for good; the slot is released on the missing-file, locked-file,
        // unreadable, already-loaded, no-runway and success paths.
        airportLoadRequestCount++;

        AirportDataExtractorSim extractorSim = new AirportDataExtractorSim();

        System.Text.StringBuilder icaoFilePath = new System.Text.StringBuilder();

        if (Singleton<ServerCommunicator>.exists && Singleton<ServerCommunicator>.main.IsSimConnected)
        {
            // Asks the sim to write the facility file; the loop below then polls for it. Without a
            // sim connection, the cached traffic folder is read instead.
            Singleton<ServerCommunicator>.main.RequestTrafficFacilityData(string.IsNullOrEmpty(faa) ? icao : faa);
            icaoFilePath.Append(Constants.generatedJsonAiportPath);
        }
        else
        {
            icaoFilePath.Append(Constants.generatedJsonTrafficAiportPath);
        }

        // The file is named after faa when one is given, otherwise after icao, in upper case
        // either way. For example, icao "egll" with no faa gives "EGLL.traffic.json".
        icaoFilePath.Append(string.Format("{0}.traffic.json", string.IsNullOrEmpty(faa) ? icao.ToUpper() : faa.ToUpper()));

        float fileWaitStart = Time.time;
        while (!File.Exists(icaoFilePath.ToString()))
        {
            // Every traffic load, dynamic or not, gives up after 30 s.
            if (Time.time - fileWaitStart > 30f)
            {
                // The sim never wrote the facility file. The load slot taken above must
                // go back - otherwise the 50-slot budget drains for the whole session -
                // and the request mark must be released so a later request can retry.
                airportLoadRequestCount--;
                airportLoadRequests.Remove(icao);
                EventLogger.Log("[AirportLoad] " + icao + " traffic facility file never arrived - releasing load for a later retry", true);
                yield break;
            }
            yield return null;
        }

        // Check if the file is accessible (not locked)
        bool fileReady = false;
        int maxRetries = 10;
        int retries = 0;
        float retryDelay = 0.5f; // 0.5 seconds

        string filePath = icaoFilePath.ToString();

        while (!fileReady && retries < maxRetries)
        {
            try
            {
                // Try to open the file for read access
                using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    fileReady = true; // If successful, the file is accessible
                    stream.Close();
                }
            }
            catch
            {
                retries++; // Increment the retry count if an error occurs
            }

            if (!fileReady)
            {
                // Wait for a short period before retrying
                yield return new WaitForSeconds(retryDelay);
            }
        }

        // The request mark stays set on this path. For non-dynamic loads, this icao then stays
        // listed in airportLoadRequests and later traffic requests for it return early.
        if (!fileReady)
        {
            airportLoadRequestCount--;
            // Handle the case where the file could not be accessed after retries
            EventLogger.Log($"[AirportLoad] Failed to access the file {icaoFilePath} after {maxRetries} retries due to sharing violations.", true);
            if (dynamicTier) { FailDynamicLoad(icao, "traffic facility file inaccessible"); }
            yield break; // Exit the coroutine
        }
        // Parsing runs on a thread-pool thread so the frame is not blocked. The extractor is
        // created locally in this coroutine and hides the serialized field with the same name.
        Task<Airport> t = Task.Run(() => { return extractorSim.ExtractTrafficAirportDataFromFile(icao, faa, filePath); });
        while (!t.IsCompleted)
        {
            yield return null;
        }

        Airport airport = t.Result;

        if (airport == null)
        {
            // The file exists but its JSON could not be parsed. Release the slot, clear
            // the request mark, and remember the failure so this airport is never
            // dispatched again.
            airportLoadRequestCount--;
            airportLoadRequests.Remove(icao);
            trafficDataFailures.Add(icao);
            EventLogger.Log("[AirportLoad] " + icao + " traffic facility data unreadable - ignoring this airport for the rest of the session", true);
            yield break;
        }

        airport.metarUpdating = true;
        onDownloadMetarForAirport.Invoke(airport);
        // onDownloadMetarForAirport is expected to clear metarUpdating. Nothing here limits the
        // wait, so the coroutine keeps its slot until that happens.
        while (airport.metarUpdating) { yield return null; }

        airport.DefineRunwaysFromMetar(commonData, suppressNoPreferredRunwayError: dynamicTier);

        // Another load may have finished this icao while this one was waiting for the METAR. It
        // returns its slot and leaves without adding a second copy to airportData.
        if (loadedAirports.Contains(icao)) { airportLoadRequestCount--; yield break; }

        loadedAirports.Add(icao);

        airport.SetExtraRunwayDetails(commonData);
        airport.DefineRunwaysById();
        airport.ComputeCircuitDirections();

        // The icao is already in loadedAirports at this point. A traffic load that returns here
        // for lack of runways is not tried again by LoadAirport while that mark remains.
        if (airport.runways.Count == 0) { airportLoadRequestCount--; if (dynamicTier) { FailDynamicLoad(icao, "no runways"); } yield break; }

        // Traffic material only needs the basic radios and frequencies here; VFR points
        // and ATIS are prepared separately for dynamic loads.
        airport.LoadAerodromeServiceFrequencies();
        airport.LoadAwosFrequencies();
        airport.PruneFrequenciesNotTunable();
        airport.PruneDuplicateFrequencies();
        airport.SetPreferredFrequencies();

        airportData.AddAirport(airport);

        if (airportLoadRequests.Contains(icao)) { airportLoadRequests.Remove(icao); }

        if (dynamicTier)
        {
            EnsureVfrDataReady(airport);
            airport.lifecycleMark = AirportLifecycle.Dynamic;
            EventLogger.Log("[AirportLoad] " + airport.icaoId + " loaded as dynamic", true);
        }

        airportLoadRequestCount--;
    }

    private IEnumerator LoadAirportAsync(string icao, bool loadAirportFromFile, string faa, bool forceLoad)
    {
        double startTime = Time.realtimeSinceStartup;

        Airport preExisting = airportData.ReturnAirportByIcao(icao); // we allow airports current player selected flight plan to be overwritten by the sim, minus user saved stuff
        bool extractionAttempted = false;

        // In the editor, a player airport that already exists is kept as it is unless forceLoad is
        // set. In a built player, extraction always runs.
        if (!Application.isEditor || preExisting == null || !preExisting.isPlayerAirport || forceLoad)
        {
            extractionAttempted = true;
            AirportDataExtractorSim extractorSim = new AirportDataExtractorSim();

            if (loadAirportFromFile && !Singleton<ServerCommunicator>.main.loadRawfileOnly)
            {
                extractorSim.ExtractAirpotDataFromFile(icao, faa, airportData, loadAirportFromFile);
            }
            else if (Singleton<ServerCommunicator>.exists && Singleton<ServerCommunicator>.main.IsSimConnected)
            {
                yield return extractorSim.LoadAirportsAsync(icao, faa, airportData, loadAirportFromFile);
                // A raw-file-only session stops once the sim data has been fetched, without
                // building the airport.
                if (Singleton<ServerCommunicator>.main.loadRawfileOnly) { yield break; }
            }
            else
            {
                yield return extractorSim.LoadAirportFromLocalJsonAsync(icao, airportData);
            }
        }

        double endTime = Time.realtimeSinceStartup;
        double diff = endTime - startTime;

        EventLogger.Log($"[AirportLoad] {icao} load from sim took {(float)(diff * 1000)}ms", true);

        Airport airport = airportData.ReturnAirportByIcao(icao);
        if (airport == null) { airportLoadRequests.Remove(icao); yield break; } // if returned airport is null, means we couldn't load the airport for some reason

        if (extractionAttempted && airport == preExisting)
        {
            // Extraction ran but produced nothing - continuing would reset the airport
            // to an all-null shell and fail confusingly deep inside frequency code.
            EventLogger.Log("[AirportLoad] " + icao + " extraction produced no data - aborting player airport load", true);
            commonData.OnDisplayError.Invoke("Airport " + icao + " could not be loaded from the simulator. Please try importing your flight plan again.", true);
            airportLoadRequests.Remove(icao);
            yield break;
        }

        // Defensive: always make sure the collections downstream frequency code
        // dereferences are non-null.
        if (airport.runways == null) { airport.runways = new List<RunwayDetails>(); }
        if (airport.gates == null) { airport.gates = new List<GateDetails>(); }

        bool hasInstance = preExisting != null && preExisting.airportInstance != null;

        // If the airport is already loaded and has an instance, the load stops here, keeping the
        // built airport in place of the fresh extraction. forceLoad still builds it again.
        if ((loadedAirports.Contains(icao) && !forceLoad) && hasInstance) { airportData.AddAirport(preExisting); airportLoadRequests.Remove(icao); yield break; } // if we already loaded this airport, don't make it again

        airport.BuildVRPList(commonData.VRPData);

        if (Singleton<ServerCommunicator>.main.IsFacilityFatalErrorSeen())
        {
            commonData.OnDisplayError.Invoke("Fatal error: Bad scenery file, cannot continue with this airport: " + airport.name, true);
            yield break;
        }

        // parent normal airport object

        AirportInstance airportInstance = Instantiate(airportInstancePrefab);
        airportInstance.gameObject.name = icao.ToUpper();

        // add icao to loadedAirports
        if (!loadedAirports.Contains(icao))
            loadedAirports.Add(icao);

        // Runways whose start point equals their center have no length and are dropped.
        airport.runways.RemoveAll(x => x.latitudeStart == x.latitudeCenter && x.longitudeStart == x.longitudeCenter);

        // Runways that share an identifier are cut down to one, preferring a paved one, so the
        // duplicate check below catches only what this step could not resolve.
        airport.runways = airport.runways.GroupBy(r => r.runwayIdentifier)
        .SelectMany(g =>
        {
            if (g.Count() == 1)
            {
                return g;
            }
            var paved = g.Where(r => r.isPaved).ToList();
            return paved.Count > 0 ? paved.Take(1) : g.Take(1);
        })
        .ToList();

        if (airport.runways.GroupBy(x => x.runwayIdentifier).Where(g => g.Count() > 1).Any())
        {
            commonData.OnDisplayError.Invoke($"{airport.icaoId} contains duplicate runways for the same identifier, this airport can not be used." +
                "\nFor addon sceneries, check for an update from the scenery author." +
                "\nFor default airports, a future Asobo release may fix the problem, or look for a suitable addon scenery.", true);
            yield break;
        }

        // Sorting by true bearing fixes the order in which the pairing loop finds opposite ends.
        airport.runways.Sort((a, b) => a.trueBearingDegrees.CompareTo(b.trueBearingDegrees));
        List<RunwayDetails> convertedRunways = new List<RunwayDetails>();

        airport.SetExtraRunwayDetails(commonData);

        // Find Any Runways That Are Same Heading and Opposite Direction to One Another,
        // And Make Them One Runway for Navigation Purposes
        foreach (RunwayDetails runway in airport.runways)
        {
            if (convertedRunways.Contains(runway)) { continue; }

            foreach (RunwayDetails otherRunway in airport.runways)
            {
                // Two runway ends with the same center, compared as floats, are taken to be the
                // two directions of one strip and become a single RunwayPath.
                if (runway == otherRunway || !Mathf.Approximately((float)runway.longitudeCenter, (float)otherRunway.longitudeCenter)
                                          || !Mathf.Approximately((float)runway.latitudeCenter, (float)otherRunway.latitudeCenter)) { continue; }
                RunwayPath tempPath = new RunwayPath();
                tempPath.SetRunwayData(runway, otherRunway, commonData.PlayerData);

                convertedRunways.Add(runway);
                convertedRunways.Add(otherRunway);

                airportInstance.Pathing.AddRunwayPath(tempPath);
                break;
            }
        }

        // Find any runways that didn't have a duplicate, as they aren't seen in previous loop, and add them as well. (for seaplane bases and such)
        foreach (RunwayDetails runway in airport.runways)
        {
            if (convertedRunways.Contains(runway)) { continue; }
            // Runways that were not paired are only added when they have a single end. Other
            // unpaired runways get no path.
            if (runway.isSingleEnd)
            {
                RunwayPath tempPath = new RunwayPath();
                tempPath.SetSingleEndRunwayData(runway, commonData.PlayerData);

                convertedRunways.Add(runway);
                airportInstance.Pathing.AddRunwayPath(tempPath);
            }
        }

        airport.DefineRunwaysById();
        airport.ComputeCircuitDirections();

        if (airport.runways.Count == 0) { commonData.OnDisplayError.Invoke("No runways found for airport " + airport.icaoId + ", this airport can not be used currently.", true); yield break; }

        if (airport.gates.Count == 0)
        {
            EventLogger.Log("[AirportLoad] " + airport.icaoId + " has no parking - continuing load, gate operations will be unavailable", true);
        }

        // get rid of unpaved runways at this airport unless it is ONLY dirt strips
        if (airport.runways.Count(aRunway => aRunway.isPaved) > 0)
        {
            airport.runways.RemoveAll(aRunway => !aRunway.isPaved);
        }

        // Dont want any touchdown point with invalid lat/lon
        airport.runways.RemoveAll(x => x.latitudeEnd == 0 && x.longitudeEnd == 0);

        airport.isPlayerAirport = true;
        airportInstance.SyncAirport(airport);

        //it is necessary to preliminary assign ops frequencies for path computation only
        airport.ApplyOpsFrequencies(null);

        // Load Aerodrome Services and FSS/DEL Frequencies into Facet List
        airport.LoadAerodromeServiceFrequencies();
        airport.LoadAwosFrequencies();
        airport.PruneFrequenciesNotTunable();
        airport.PruneDuplicateFrequencies();
        airport.SetPreferredFrequencies();
        airportInstance.SyncControllers(airport);

        if (airportLoadRequests.Contains(icao)) { airportLoadRequests.Remove(icao); }

        foreach (GateDetails gateDetails in airport.gates)
        {
            // A radius above 10.0 counts the gate as airline parking. Anything else counts as
            // general aviation parking.
            if (gateDetails.radius > 10.0f) { airport.AirlineParkingCount++; }
            else { airport.GAParkingCount++; }

            gateDetails.SyncAirport(airportInstance, commonData);
        }

        GateDetails.BuildSameNumberOverlaps(airport.gates);

        // we should preload paths in a coroutine, so that return of loading airports comes sooner
        yield return airportInstance.Pathing.PathCalculator.GeneratePathingTreeAsync(airportInstance, airport);

        // Rebind controllers to the freshly built instance when the airport was
        // previously only loaded as traffic without an instance.
        if (preExisting != null && !preExisting.isPlayerAirport && preExisting.airportInstance == null)
        {
            FrequencyManager.Main?.RebindControllersToAirport(airport);
        }
    }

    /// <summary>
    /// The failure sets are left as they are, so airports that failed earlier stay skipped after an
    /// application restart event.
    /// </summary>
    public void ClearAirportData() { loadedAirports.Clear(); airportLoadRequests.Clear(); airportData.ClearAirportData(); }

    /// <summary>
    /// Currently active loader.
    /// </summary>
    public static AirportLoader Main { get; private set; }

    void OnEnable()
    {
        Main = this;
        onLoadAirport.OnEvent += LoadAirport;
        onApplicationStart.OnEvent += ClearAirportData;
    }

    void OnDisable()
    {
        // Main is cleared only when it still points to this loader, so a newer loader that is
        // already enabled keeps it.
        if (Main == this) { Main = null; }
        onLoadAirport.OnEvent -= LoadAirport;
        onApplicationStart.OnEvent -= ClearAirportData;
    }

    void DebugLoadAirport() { if (string.IsNullOrEmpty(airportIcao)) { return; } LoadAirport(airportIcao, true); }
}
