/*
 * Editor-facing asset that holds the ICAO list for a facility regeneration run and starts the run
 * by spawning a loader object. The list that is actually run is cachedList, a copy of
 * facilityIcaos. The loader consumes the list it is given, so a started run empties cachedList as
 * airports are processed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Data/Load Facilities Data Asset")]
public class LoadFacilitiesDataAsset : ScriptableObject
{
    [SerializeField][Space()] private List<string> facilityIcaos = new List<string>();
    [SerializeField] private List<string> cachedList = new List<string>();
    [SerializeField] private FacilityApiLoaderObject loadFacilityJsonPrefab;

    /// <summary>
    /// Procedures-only refresh: comma-separated ICAOs to restrict to. Empty = the whole player list.
    /// </summary>
    [SerializeField, Tooltip("Procedures-only refresh: comma-separated ICAOs to restrict to. Empty = the whole player list.")]
    private string proceduresOnlyIcaoFilter = string.Empty;
    
    public void StartLoadFacilityData()
    {
        // Creates a fresh loader for each run, because each loader destroys itself when it
        // finishes.
        FacilityApiLoaderObject loadFacilityObject = Instantiate(loadFacilityJsonPrefab);
        loadFacilityObject.LoadFacilitiesIntoJsonFiles(cachedList);
    }
    public void StartLoadTrafficFacilityData()
    {
        Debug.LogError("[FacilityLoad] Traffic facility regeneration is editor-only.");
    }
    public void StartLoadProceduresOnlyFacilityData()
    {
        Debug.LogError("[FacilityLoad] Procedures-only refresh is editor-only.");
    }
    private void CopyListToCached()
    {
        // ToList makes a separate copy, so later edits to facilityIcaos leave cachedList
        // unchanged.
        cachedList = facilityIcaos.ToList();
    }
    private void DedupListAndSort()
    {
        // Duplicates are removed first, then the list is sorted: ["B", "A", "B"] becomes ["A",
        // "B"].
        facilityIcaos = facilityIcaos.Distinct().ToList();
        facilityIcaos.Sort();
    }

    private void LoadRawFileNames()
    {
        string facilitiesToLoadPath = Path.Combine(Constants.assetsPath, "Editor/StreamingAirports/DebugAirports");
        string[] debugFacilities = Directory.GetFiles(facilitiesToLoadPath);

        List<string> icaosToLoad = new List<string>();

        for(int i = 0; i < debugFacilities.Length; i++)
        {
            string fileName = debugFacilities[i];
            if (fileName.EndsWith("_raw.json"))
            {
                // Turns a full path into its ICAO by stripping the directory and the suffix, e.g.
                // DebugAirports\ABCD_raw.json gives ABCD; files without the _raw.json suffix are
                // skipped.
                string replaceBackwards = fileName.Replace(facilitiesToLoadPath + "\\", string.Empty);
                replaceBackwards = replaceBackwards.Replace("_raw.json", string.Empty);
                icaosToLoad.Add(replaceBackwards);
            }
        }

        facilityIcaos = icaosToLoad.ToList();
        // Both lists receive independent copies of the scanned codes.
        cachedList = icaosToLoad.ToList();
    }
}
