/*
 * Sets process-wide state on Awake: an en-US culture for the main thread and for new threads, a
 * frame-rate cap with vSync off, running in the background, no stack traces for plain logs,
 * script-driven physics and high process priority. It then instantiates the configured prefabs and
 * remembers them. A restore-defaults event destroys every other root object in the active scene
 * while keeping these, itself, cameras and the AITraffic root. Player prefs are wiped once per
 * build version listed in Constants, keeping the login values, and terrain files are closed on
 * quit unless the quit guard blocks it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Collections;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

public class ProjectMaster : MonoBehaviour
{
    [SerializeField] private List<GameObject> instantiatePrefabs = new List<GameObject>();
    private List<GameObject> instancedObjects = new List<GameObject>();
    [SerializeField] private IntValue targetFpsSetting;
    [SerializeField] private CommonData commonData;
    [SerializeField] private VoidEvent restoreAllDefaults;

    private const string resetPrefix = "ResetPrefs_"; // append version to this

    private int targetFrameRate = 60;
    public static void RestoreDefaultScreenSize()
    {
        Screen.SetResolution(1500, 800, false);
    }

    public void SetTargetFramerate(int fpsIndex)
    {
        // Out-of-range indexes are pinned to the ends: 9 selects index 7 and -1 selects index 0.
        fpsIndex = Mathf.Clamp(fpsIndex, 0, 7);
        this.targetFrameRate = Constants.fpsTargets[fpsIndex];
        SetTargetFramerate();
    }

    private void SetTargetFramerate()
    {
        Application.targetFrameRate = targetFrameRate;
    }

    private void DeleteAllInstanceObjects()
    {
        List<GameObject> elements = new List<GameObject>();
        SceneManager.GetActiveScene().GetRootGameObjects(elements);

        // Only root objects are checked; children are destroyed along with their root.
        foreach (GameObject element in elements)
        {
            if (element == this.gameObject)
            {
                continue;
            }
            if (element.name == "AITraffic")
            {
                continue;
            }
            if (element.GetComponent<Camera>())
            {
                continue;
            }
            if (this.instancedObjects.Contains(element))
            {
                continue;
            }
            Destroy(element);
        }
    }

    private void Awake()
    {   
        CultureInfo customCulture = CultureInfo.GetCultureInfo("en-US");
        // Set the culture manually so number formatting does not depend on the system
        CultureInfo.DefaultThreadCurrentCulture = customCulture;
        Thread.CurrentThread.CurrentCulture = customCulture;

        Application.targetFrameRate = this.targetFrameRate;
        QualitySettings.vSyncCount = 0;

        // Keep running while the window is unfocused.
        Application.runInBackground = true;
        
        // No stack traces for plain logs and warnings (set both)
        Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
        Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
        
        // With Script mode, physics advances only when code calls Physics.Simulate.
        Physics.simulationMode = SimulationMode.Script;

        System.Diagnostics.Process.GetCurrentProcess().PriorityClass = System.Diagnostics.ProcessPriorityClass.High; // -  (win only feature) prioritize the game

        // instantiate our prefabs
        for (int i = 0; i < instantiatePrefabs.Count; i++)
        {
            GameObject newObject = Instantiate(instantiatePrefabs[i]);
            instancedObjects.Add(newObject);
        }
        
        StartCoroutine(SetTargetFramerateAsync());
        TryResetPlayerPrefsOnUpdate();
        targetFpsSetting.OnValueChanged += SetTargetFramerate;

        TerrainQuery.WarmUp();
    }
    private void Start()
    {
        restoreAllDefaults.OnEvent += DeleteAllInstanceObjects;
    }

    private void OnApplicationQuit()
    {
        if (ApplicationQuitGuard.QuitBlocked)
        {
            return;
        }
        // StartCoroutine runs the body up to its first yield immediately, so CloseTerrainFiles is
        // called inside this quit callback.
        StartCoroutine(TryCloseTerrainFiles());
    }
    private IEnumerator TryCloseTerrainFiles()
    {
        TerrainWrapper.CloseTerrainFiles();
        yield return null;
    }
    /// <summary>
    /// One flag key per build version, so the wipe below runs at most once per version.
    /// </summary>
    private string ResetKey => resetPrefix + this.commonData.VersionMaster.BuildVersion.Version;
    private void TryResetPlayerPrefsOnUpdate()
    {
        // Read before DeleteAll so these two values can be written back after the wipe.
        int rememberMe = PlayerPrefs.GetInt("rememberMe");
        string sessionId = PlayerPrefs.GetString("sessionId");
        
        // Only versions listed in Constants trigger a wipe; any other version returns at once.
        if (!Constants.resetPlayerPrefsOnVersion.Contains(commonData.VersionMaster.BuildVersion.Version))
        {
            return;
        }
        if (PlayerPrefs.HasKey(this.ResetKey))
        {
            return;
        }
        
        PlayerPrefs.DeleteAll();
        PlayerPrefs.SetInt(this.ResetKey, 1);
        
        // Preserve account identity across the prefs wipe.
        PlayerPrefs.SetInt("rememberMe", rememberMe);
        PlayerPrefs.SetString("sessionId", sessionId);
        
        EventLogger.Log("DELETE ALL PREFS");
    }

    private void OnDestroy()
    {
        this.restoreAllDefaults.OnEvent -= DeleteAllInstanceObjects;
        this.targetFpsSetting.OnValueChanged -= SetTargetFramerate;
    }
    private IEnumerator SetTargetFramerateAsync()
    {
        // Applies the stored rate a second time, one second after Awake.
        yield return new WaitForSeconds(1); // required
        Application.targetFrameRate = this.targetFrameRate;
    }
}
