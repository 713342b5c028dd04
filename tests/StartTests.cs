using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>J1: the program starts from host/'s scene; ProjectMaster sets the culture and frame rate and instantiates its prefabs.</summary>
public class StartTests
{
    [Fact]
    public void ProjectMaster_starts_the_program()
    {
        TestScene.Clear();
        PlayerLoop.Initialize();
        var roots = Host.Scene.Build();
        try
        {
            var type = Host.Scene.FindType("ProjectMaster");
            Assert.True(type != null, "ProjectMaster is not in the build");
            var master = Object.FindObjectsOfType<Component>().FirstOrDefault(type.IsInstanceOfType);
            Assert.NotNull(master);
            Assert.Same(roots[0], master.gameObject);

            // Awake
            Assert.Equal("en-US", CultureInfo.DefaultThreadCurrentCulture?.Name);
            Assert.Equal("en-US", CultureInfo.CurrentCulture.Name);
            Assert.Equal(60, Application.targetFrameRate);
            Assert.Equal(0, QualitySettings.vSyncCount);
            Assert.True(Application.runInBackground);

            var prefabs = (List<GameObject>)Wire.Get(master, "instantiatePrefabs");
            var instanced = (List<GameObject>)Wire.Get(master, "instancedObjects");
            Assert.NotEmpty(prefabs);
            Assert.Equal(prefabs.Count, instanced.Count);

            // the clone holds the live interface (the prefab's copy does not wake)
            var mainInterface = Host.Scene.FindType("UI.MainInterface");
            Assert.NotNull(mainInterface);
            var live = (Behaviour)Object.FindObjectsOfType<Component>().FirstOrDefault(mainInterface.IsInstanceOfType);
            Assert.NotNull(live);
            Assert.Same(instanced[0].transform, live.transform.root);

            // the scene joins what one part raises and another hears under another name, and its data assets hold their data
            var data = (CommonData)Wire.Get(master, "commonData");
            var player = (PlayerAircraft)Wire.Get(Object.FindObjectOfType<ObjectLoader>(), "playerAircraftPrefab");
            Assert.Same(data.OnTryTuneRadio, Wire.Get(player, "onTryTuneFrequency"));
            Assert.Same(Object.FindObjectOfType<Speech.SpeechStateHandler>().RequestSubmittedValue,
                Wire.Get(player.GetComponent<PlayerActionController>(), "requestSubmitted"));
            Assert.Equal("Alfa", data.PhoneticAlphabet.Alphabet["A"]);
            Assert.NotEmpty(data.AirlineCodes.CallsignData);
            Assert.StartsWith("London", data.OnControllerVoiceRequest.Invoke("EG", new WorldCoordinate(51.15, -0.19), "EGKK").name);

            // the terrain warm-up started
            Assert.Equal(1, typeof(TerrainQuery).GetField("buildStarted", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));

            // Start, then the frame rate coroutine a second later: the rate stays one the options offer
            TestScene.Frames(60);
            Assert.Contains(Application.targetFrameRate, Constants.fpsTargets);
            Assert.Equal("en-US", CultureInfo.CurrentCulture.Name);

            // the frame-rate option picks by index, out-of-range indices snap to the ends
            var fps = (IntValue)Wire.Get(master, "targetFpsSetting");
            fps.SetValue(5);
            Assert.Equal(90, Application.targetFrameRate);
            fps.SetValue(99);
            Assert.Equal(144, Application.targetFrameRate);
            fps.SetValue(-1);
            Assert.Equal(24, Application.targetFrameRate);
        }
        finally
        {
            TestScene.Clear();
        }
    }

    // The version the program ships with is listed: its first start wipes the saved preferences once (the marker is written after the
    // wipe), keeping the account's rememberMe and remembered session; a later start of that version, and an unlisted version, keep them.
    [Fact]
    public void PlayerPrefs_reset_once_per_listed_version()
    {
        TestScene.Clear();
        var version = ScriptableObject.CreateInstance<VersionMasterAsset>();
        var data = ScriptableObject.CreateInstance<CommonData>();
        Wire.Set(data, "VersionMaster", version);
        void Start(string v)
        {
            version.BuildVersion.Version = v;
            var go = new GameObject("ProjectMaster");
            go.SetActive(false);
            var pm = go.AddComponent<ProjectMaster>();
            Wire.Set(pm, "commonData", data);
            Wire.Set(pm, "targetFpsSetting", ScriptableObject.CreateInstance<IntValue>());
            Wire.Set(pm, "restoreAllDefaults", ScriptableObject.CreateInstance<VoidEvent>());
            go.SetActive(true);
            Object.DestroyImmediate(go);
        }
        string shipped = (string)Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(
            System.IO.Path.Combine(Host.Scene.AssetsDirectory, "VersionMasterAsset.json")))["BuildVersion"]["Version"];
        try
        {
            PlayerPrefs.DeleteAll();
            PlayerPrefs.SetInt("rememberMe", 1);
            PlayerPrefs.SetString("sessionId", "session-42");
            PlayerPrefs.SetInt("autoTune", 1);
            Start("0.0.1");
            Assert.Equal(1, PlayerPrefs.GetInt("autoTune"));
            Assert.False(PlayerPrefs.HasKey("ResetPrefs_0.0.1"));

            Start(shipped);
            Assert.False(PlayerPrefs.HasKey("autoTune"));
            Assert.Equal(1, PlayerPrefs.GetInt("rememberMe"));
            Assert.Equal("session-42", PlayerPrefs.GetString("sessionId"));
            Assert.Equal(1, PlayerPrefs.GetInt("ResetPrefs_" + shipped));

            PlayerPrefs.SetInt("autoTune", 1);
            Start(shipped);
            Assert.Equal(1, PlayerPrefs.GetInt("autoTune"));
        }
        finally
        {
            PlayerPrefs.DeleteAll();
        }
    }
}
