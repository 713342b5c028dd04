/*
 * A scene component that listens for three events while enabled and responds by loading airports
 * and the player aircraft, or by starting a SimBrief download or an MSFS plan import. The two
 * flight-plan handlers pass the playerAircraft field, which is set only once the load-objects
 * event has run. In the editor, debug airports and player-flagged airports are requested, and in
 * that debug mode the aircraft waits for the first loaded airport before moving to it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ObjectLoader : MonoBehaviour
{
    [SerializeField] private SimbriefDownloader simbriefDownloaderPrefab;
    [SerializeField] private MsfsFlightPlanImporter msfsImporterPrefab;
    [SerializeField] private PlayerAircraft playerAircraftPrefab;
    [SerializeField] private VoidEvent onLoadObjects;
    [SerializeField] private VoidEvent onLoadSimbriefDownloader;
    [SerializeField] private VoidEvent onLoadMsfsImporter;
    [SerializeField] private StringValue flightPlanPath;
    [SerializeField] private LoadAirportEvent onLoadAirport;
    [SerializeField] private CommonData commonData;
    private PlayerAircraft playerAircraft;

    private void LoadObjects()
    {
        StartCoroutine(LoadObjectsAsync());
    }

    private IEnumerator LoadObjectsAsync()
    {
        // Development mode needs both the editor and a non-empty debug airport list. Outside the
        // editor, no airports are requested here.
        bool development = Application.isEditor && commonData.DebugData.DebugLoadAirports.Count > 0;

        if (Application.isEditor)
        {
            if (development)
            {
                foreach (string icaoId in commonData.DebugData.DebugLoadAirports)
                {
                    onLoadAirport.Invoke(icaoId, true, string.Empty, false, false);
                }
            }

            List<string> icaoIds = new();
            foreach (Airport airport in commonData.AirportData.Airports)
            {
                if (airport != null && airport.isPlayerAirport)
                {
                    icaoIds.Add(airport.icaoId);
                }
            }

            foreach (string icaoId in icaoIds)
            {
                onLoadAirport.Invoke(icaoId, true, string.Empty, false, false);
            }
        }

        // The coroutine reaches this line before its first yield, so the aircraft already exists
        // when LoadObjects returns.
        playerAircraft = Instantiate(playerAircraftPrefab);

        if (development)
        {
            // The loop polls once per frame until an airport appears, then places the aircraft at
            // the first entry.
            while (commonData.AirportData.Airports.Count == 0)
            {
                yield return null;
            }

            playerAircraft.WorldPosition.SetPositionToWorldCoord(commonData.AirportData.Airports[0].WorldCoord);
        }
    }

    private void LoadSimbriefFlightPlan()
    {
        SimbriefDownloader simbriefDownloader = Instantiate(simbriefDownloaderPrefab);
        simbriefDownloader.DownloadFlightPlan(commonData.SimbriefId.Value, playerAircraft);
    }

    private void LoadMsfsFlightPlan()
    {
        MsfsFlightPlanImporter importer = Instantiate(msfsImporterPrefab);

        // Priority: Unity Inspector path override → auto-detect
        string manualPath = flightPlanPath.Value;
        // A non-empty path set in the Inspector overrides auto-detection.
        if (!string.IsNullOrEmpty(manualPath))
        {
            EventLogger.Log($"[ObjectLoader] Using manual PLN path from Inspector: {manualPath}");
            importer.ImportFlightPlan(playerAircraft, manualPath);
        }
        else
        {
            importer.ImportFlightPlan(playerAircraft);
        }
    }

    private void OnEnable()
    {
        onLoadObjects.OnEvent += LoadObjects;
        onLoadSimbriefDownloader.OnEvent += LoadSimbriefFlightPlan;
        onLoadMsfsImporter.OnEvent += LoadMsfsFlightPlan;
    }

    private void OnDisable()
    {
        onLoadObjects.OnEvent -= LoadObjects;
        onLoadSimbriefDownloader.OnEvent -= LoadSimbriefFlightPlan;
        onLoadMsfsImporter.OnEvent -= LoadMsfsFlightPlan;
    }
}
