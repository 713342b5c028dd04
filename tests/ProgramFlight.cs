using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UI;
using Xunit;
using Xunit.Abstractions;

/// <summary>
/// A flight started as the program starts one: the host's scene (<c>Host.Scene.Build()</c>), the product check left in force and the
/// flight begun behind it (<c>UI.MainInterface.StartProgram()</c>, which the fly button calls once it is allowed), with the simulator
/// (its scenario a copy of stubs/Simulator/simulator.ini with the given [aircraft] keys), the bridge and the services stand-ins.
/// The player is then reached through the program's own inputs: clicks, typing and keys (Host.Commands), the simulator's scenario
/// (<see cref="Sim"/>) and the services' data. Tests of one flight phase share one (an xunit class or collection fixture).
/// </summary>
public class ProgramFlight : IDisposable
{
    protected static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
    // The program's data as it ships, where the program reads it (Constants' folders are fixed at first use), the bridge's run.bat beside it.
    static readonly string Streaming = Path.GetDirectoryName(Constants.serverConfigFilePath);
    static readonly string Scenario = Path.Combine(Path.GetTempPath(), $"program-flight-{Environment.ProcessId}.ini");
    /// <summary>What the microphone hears (a WAV file, read from its start at each push-to-talk).</summary>
    public static readonly string Microphone = Path.Combine(Path.GetTempPath(), $"program-flight-{Environment.ProcessId}.wav");

    [System.Runtime.InteropServices.DllImport("TaltarexSimConnect.dll")]
    static extern int simUseSettingsFile(string path);   // the simulator stand-in's scenario file (its test hook)

    readonly Process sim;
    readonly LocalServices services;
    readonly string configBefore, streamingBefore;
    string scenario;

    public readonly Component Main;
    public readonly CommonData Data;
    public PlayerAircraft Player => Data.PlayerData.playerAircraft;
    /// <summary>The transmissions as the program logs them ("ATC: ...", "Player: ..."), and errors and exceptions of its log.</summary>
    public readonly List<string> Log = new List<string>(), Errors = new List<string>();
    int mark;

    /// <summary>At EGKK gate A2 (the scenario as it ships), the flight plan EGKK-EGJJ.</summary>
    public ProgramFlight() : this("123456") { }

    /// <param name="planId">the id typed in the main menu: the planning service answers with the plan filed under it (its data's flightplans/&lt;id&gt;.json)</param>
    /// <param name="aircraft">[aircraft] keys of the simulator's scenario (position, heading, radios...) set before the start</param>
    protected ProgramFlight(string planId, params (string key, string value)[] aircraft)
    {
        Copy(Root + "src/Data/StreamingAssets", Streaming);
        File.Copy(Root + "stubs/SimBridge/run.bat", Streaming + "/run.bat", true);
        Environment.SetEnvironmentVariable("SIM_BRIDGE_EXE", Root + $"stubs/SimBridge/bin/{new DirectoryInfo(AppContext.BaseDirectory).Parent.Name}/net10.0/simconnect_ws");
        configBefore = File.Exists(Constants.serverConfigFilePath) ? File.ReadAllText(Constants.serverConfigFilePath) : "";
        streamingBefore = Environment.GetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH");
        Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", Streaming);
        Directory.CreateDirectory(Constants.terrainDonwloadPath);

        // the services stand-in with its data, in the folder it first started with
        if (Environment.GetEnvironmentVariable("SERVICES_DATA_PATH") == null)
            Environment.SetEnvironmentVariable("SERVICES_DATA_PATH", Path.Combine(Path.GetTempPath(), "program-flight-" + Environment.ProcessId));
        services = new LocalServices();
        Environment.SetEnvironmentVariable("TRAFFIC_DATA_URL", Environment.GetEnvironmentVariable("SERVER_URL").TrimEnd('/'));   // the schedule's range queries
        Copy(Root + "stubs/Services/data", Services.Program.DataPath);
        Copy(Root + "tests/data/flightplans", Services.Program.DataPath + "/flightplans");   // the tests' plans besides

        // the simulator on its scenario, its clock (else "now") at a night hour when the services' schedule has no flights, so that no
        // traffic of the hour the tests run holds the runway
        scenario = File.ReadAllText(AppContext.BaseDirectory + "simulator.ini");
        Sim(aircraft.Prepend(("time", "2025-06-04T02:00:00")).ToArray());
        new SimConnectBindingWrapper().CloseSimConnect();
        typeof(JetwayDockingController).GetField("s_instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);   // the simulator's jetway data went with its session: the program's jetway controller starts anew, as at a start
        Assert.Equal(0, simUseSettingsFile(Scenario));
        sim = Process.Start(AppContext.BaseDirectory + "FlightSimulator2024");

        // the machine's microphone, and a returning player's preferences
        Environment.SetEnvironmentVariable(UnityEngine.Microphone.WavSetting, Microphone);
        TestScene.Clear();
        PlayerPrefs.DeleteAll();
        foreach (var key in new[] { "agreementsSeen", "firststart", "mainMenuIntro", "dontShowDataAnalyticsModal" }) PlayerPrefs.SetInt(key, 1);
        foreach (var version in Constants.resetPlayerPrefsOnVersion) PlayerPrefs.SetInt("ResetPrefs_" + version, 1);
        Prefer();
        PlayerLoop.Initialize();
        Application.logMessageReceived += OnLog;
        foreach (var stage in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                                      RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad })
            PlayerLoop.RuntimeInitialize(stage);
        Host.Scene.Build();
        PlayerLoop.RuntimeInitialize(RuntimeInitializeLoadType.AfterSceneLoad);   // as host/Program.cs loads the scene
        TestScene.Frames(1);
        Main = UnityEngine.Object.FindObjectOfType<UI.MainInterface>();
        Data = (CommonData)Wire.Get(Main, "commonData");
        ((LogEvent)Wire.Get(UnityEngine.Object.FindObjectOfType<UI.TransmissionLogController>(), "onLogCommunication")).OnEvent += OnTransmission;

        // the main menu as a signed-in player sees it (its fly button stays off: nothing is owned), left with the plan's id typed,
        // the simulator connection on and the debug download switches off
        ((UI.MainInterface)Main).OpenWindow(UI.MainInterface.windowNameMainMenu);
        Frames(2);
        ((Michsky.MUIP.CustomInputField)Wire.Get(Main, "ifrSimbriefIdInput")).inputText.text = planId;
        ((Michsky.MUIP.SwitchManager)Wire.Get(Main, "simConnectToggle")).isOn = true;
        foreach (var name in new[] { "downloadFacilities", "downloadFacilitiesTraffic", "downloadFacilitiesProceduresOnly" })
            ((Michsky.MUIP.SwitchManager)Wire.Get(Main, name)).isOn = false;
        Start((UI.MainInterface)Main);
        // A VFR start stops at the check that VFR is this build's experimental branch's; a VFR flight begins behind it: started as
        // the fly button starts one, with the VFR tab's flag that the plan download checks.
        if (Vfr) ((BoolValue)Wire.Get(Main, "isVfrFlightTabSelected")).SetValue(true);
        Check(Until(() => (bool)Wire.Get(Main, "programStarted"), 30));
        Check(Until(() => Data.IsFlightplanDownloaded.Value, 30));
        Check(Until(() => Player.FlightPlan.planDepartureIcao is string icao && Data.AirportData.ReturnAirportByIcao(icao)?.PathTreeReady == true, 30));
    }

    /// <summary>The flight is a VFR one.</summary>
    protected virtual bool Vfr => false;

    /// <summary>What the player chose at an earlier start (the preferences the program reads as it starts).</summary>
    protected virtual void Prefer() { }

    /// <summary>What the fly button does once it is allowed.</summary>
    protected virtual void Start(UI.MainInterface ui) => ui.StartProgram();

    protected static void Copy(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (!File.Exists(target)) File.Copy(file, target);
        }
    }

    void OnLog(string text, string stack, LogType type)
    {
        if (type == LogType.Exception || type == LogType.Error || text.StartsWith("ERROR DIALOG")) lock (Errors) Errors.Add(type + ": " + text.Split('\n')[0]);
    }

    void OnTransmission(string text, TransmissionLogType type, bool toPlayer) => Log.Add(type + ": " + text);

    /// <summary>Sets [aircraft] (or [world]) keys of the simulator's scenario (as a user edits it while it runs) and lets the program see them.</summary>
    public void Sim(params (string key, string value)[] aircraft)
    {
        int end = scenario.IndexOf("\n[airport ");   // the aircraft's and the world's keys, not the airports'
        string keys = scenario[..end];
        foreach (var (key, value) in aircraft)
            keys = Regex.IsMatch(keys, $@"(?m)^{key} = .*$") ? Regex.Replace(keys, $@"(?m)^{key} = .*$", $"{key} = {value}")
                : keys.Replace("[aircraft]\n", $"[aircraft]\n{key} = {value}\n");
        scenario = keys + scenario[end..];
        File.WriteAllText(Scenario, scenario);
        if (sim == null) return;
        Thread.Sleep(300);   // the simulator looks at its scenario at most four times a second
        Frames(30);
    }

    /// <summary>How many times faster than real time the program's clock may run (real time passes for the work of other threads
    /// and processes: the bridge's start, network answers, speech written to files).</summary>
    public float Pace = 1;

    public static string Number(double value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Frames of 1/50 s until the condition holds; false if it did not within the seconds of the program's clock. The test's
    /// thread runs them with the engine's synchronization context (the program's awaits go on in its frames, as in the engine, and not on
    /// the test runner's context, which holds the test until they end).</summary>
    public bool Until(Func<bool> condition, float seconds = 20)
    {
        PlayerLoop.Initialize();
        var clock = Stopwatch.StartNew();
        float start = Time.time;
        return TestScene.RunUntil(() =>
        {
            double ahead = (Time.time - start) / Pace - clock.Elapsed.TotalSeconds;
            if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            return condition();
        }, (int)(seconds * 50));
    }

    public void Frames(int count) => Until(() => false, count / 50f);

    public void Click(string name)
    {
        Host.Commands.Click(name);
        Frames(1);
    }

    public void Type(string name, string text)
    {
        var steps = Host.Commands.Type(name, text);
        while (steps.MoveNext()) Frames(1);
    }

    public void Key(string name)
    {
        var steps = Host.Commands.Key(name);
        while (steps.MoveNext()) Frames(1);
        Frames(2);
    }

    /// <summary>Holds a control (a joystick button, say) down for the seconds of real time, as a hand holds push-to-talk.</summary>
    public void Hold(string control, float seconds)
    {
        var steps = Host.Commands.Key(control);
        steps.MoveNext();
        float pace = Pace;
        Pace = 1;
        Until(() => false, seconds);
        Pace = pace;
        while (steps.MoveNext()) Frames(1);
    }

    // ---- the radio, as the player works it ----

    Component Keyboard => (Component)UnityEngine.Object.FindObjectOfType<UI.MoveableKeyboardController>();
    UnityEngine.UI.Button SendButton => Keyboard.transform.Find("sendButton").GetComponent<UnityEngine.UI.Button>();

    /// <summary>The microphone is free and the tuned controller neither talks nor waits to talk.</summary>
    public bool RadioFree => Data.SpeechState.State == Speech.SpeechInputState.MicReady && UnityEngine.Object.FindObjectsOfType<SpeechEngine.SpeechGenerator>().All(g => !g.IsPlaying)
        && (!(Player.TunedControllerAI is AICommunicationSystem.ControllerAI ai) || ai.State == AICommunicationSystem.ControllerAI.AIState.Evaluating
            || Wire.Get(ai.StateMachine, "stateMachine") is AICommunicationSystem.PilotSpeakState);

    /// <summary>Types a call on the ATC screen's keyboard and sends it once the send button takes it (the mic free, the
    /// controller not in an exchange).</summary>
    public void Say(string text)
    {
        if (!((GameObject)Wire.Get(Keyboard, "content")).activeSelf) Click("keyboardButton");
        Check(Until(() => SendButton.interactable && RadioFree, 60));
        Mark();
        Type("messageInput", text);
        Click("sendButton");
    }

    /// <summary>Speaks a call into the microphone (espeak-ng's voice, written to the WAV the microphone reads) and holds
    /// push-to-talk while it plays.</summary>
    public void Speak(string text)
    {
        Process.Start("espeak-ng", new[] { "-v", "en-us+klatt2", "-s", "150", "-w", Microphone, text }).WaitForExit();
        Check(Until(() => RadioFree, 60));
        Mark();
        Hold("<Joystick>/trigger", 1 + text.Length / 12f);
    }

    /// <summary>The entries of the action menu (what the player may say now).</summary>
    public string[] Actions => Items.Select(a => a.GetComponentInChildren<TMPro.TextMeshProUGUI>(false).text).ToArray();
    UI.CommunicationAction[] Items => UnityEngine.Object.FindObjectOfType<CommunicationActionPanel>().gameObject.GetComponentsInChildren<UI.CommunicationAction>();

    /// <summary>Clicks the action menu's entry once it is offered and the radio is free.</summary>
    public void Choose(string action)
    {
        Check(Until(() => RadioFree && Actions.Contains(action), 60));
        Mark();
        Press(((UnityEngine.UI.Button)Wire.Get(Items.First(a => a.GetComponentInChildren<TMPro.TextMeshProUGUI>(false).text == action), "button")).gameObject);
    }

    // Entries of a list share a name, so the mouse clicks this one as Host.Commands.Click clicks a named one.
    void Press(GameObject button)
    {
        var pointer = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left };
        UnityEngine.EventSystems.ExecuteEvents.Execute(button, pointer, UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
        Frames(1);
    }

    /// <summary>Tunes COM1 from the ATC screen's radio list: its button opens the list, the station's frequency is clicked.</summary>
    public void TuneFromRadioList(string frequency)
    {
        Click("radioListButton");
        var entry = UnityEngine.Object.FindObjectsOfType<UI.RadioCommEntry>().First(e => ((TMPro.TextMeshProUGUI)Wire.Get(e, "radioText")).text == frequency);
        Press(entry.GetComponentInChildren<UnityEngine.UI.Button>(false).gameObject);
        Check(Until(() => Data.PlayerData.comm1Value == frequency));
    }

    /// <summary>Clicks the readback the action menu offers first, once the controller waits for it.</summary>
    public void ReadBack()
    {
        Check(Until(() => RadioFree && Data.ActionStack.HasResponses && Actions.FirstOrDefault() == Data.ActionStack.ResponseActions[0].DisplayName, 60));
        Choose(Actions[0]);
    }

    /// <summary>Tunes COM1 in the simulator to the station the controller last named (by its frequency, else by its name in the
    /// airports' data).</summary>
    public void TuneAsTold()
    {
        string said = Log.Last(l => l.StartsWith("ATC"));
        var numbers = Regex.Matches(said, @"\d{3}\.\d{1,3}");
        Sim(("com1", numbers.Count > 0 ? numbers.Last().Value
            : Data.AirportData.AirportsByIcao.Values.SelectMany(a => a.comms).First(c => said.Contains(c.commNameTitle)).commValue));
    }

    /// <summary>Switches the options' ground-handling switches on (closing the options saves them): the add-on's setup then looks up its
    /// install in the registry, which can't be read here (README), and says so. What it takes once the registry names the install
    /// stands in for that: the menu file the add-on writes there (the simulator stand-in's, its scenario's [gsx] menu_file) and the
    /// handling the switches chose.</summary>
    public void GroundHandlingOn(params string[] switches)
    {
        Click("optionsButton");
        foreach (string name in switches) Click(name);
        Click("closeOptionsButton");
        var error = (Michsky.MUIP.ModalWindowManager)Wire.Get(Part<UI.MainInterfaceErrorHandler>(), "fatalErrorModal");
        Check(Until(() => error.isOn && error.windowDescription.text.StartsWith("Could not find GSX install location!"), 5));
        error.Close();
        var gsx = Part<GSX>();
        Wire.Set(gsx, "menuFile", "gsx-menu");
        Wire.Set(gsx, "gsxArrivalEnabled", Data.GsxArrivalSetting.Value);
        Wire.Set(gsx, "gsxDepartureEnabled", Data.GsxDepartureSetting.Value);
    }

    /// <summary>Waits for the controller to say this (since the last call).</summary>
    public void Hear(string part, float seconds = 60) => Check(Until(() => Atc(part), seconds));

    public T Part<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>();

    /// <summary>Marks the log: <see cref="Atc"/> looks at what came after.</summary>
    public void Mark() => mark = Log.Count;

    /// <summary>The controller has said this since the mark.</summary>
    public bool Atc(string part) => Log.Skip(mark).Any(l => l.StartsWith("ATC") && l.Contains(part));

    /// <summary>Fails with the log when the condition does not hold.</summary>
    public void Check(bool ok)
    {
        if (!ok) Assert.Fail(string.Join("\n", Log.Concat(Errors)) + "\noffered: " + string.Join("|", Actions));
    }

    public void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        if (Singleton<CPDLCSystem.CPDLC_Relay>.exists) Singleton<CPDLCSystem.CPDLC_Relay>.main.StopServer();
        if (Singleton<ToolbarServer>.exists) Singleton<ToolbarServer>.main.StopServer();
        // the bridge the program started (run.bat hands over to it, so its parent is this process)
        foreach (var p in Process.GetProcessesByName("simconnect_ws"))
            try { if (File.ReadAllText($"/proc/{p.Id}/stat").Split(") ")[1].Split(' ')[1] == Environment.ProcessId.ToString()) p.Kill(); } catch { }
        sim?.Kill();
        TestScene.Clear();
        foreach (var kept in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))   // those kept across loads
            if (kept != null && kept.transform.parent == null) UnityEngine.Object.DestroyImmediate(kept);
        ApplicationQuitGuard.QuitBlocked = false;
        services.Dispose();
        Environment.SetEnvironmentVariable("TRAFFIC_DATA_URL", null);
        new SimConnectBindingWrapper().CloseSimConnect();
        simUseSettingsFile(AppContext.BaseDirectory + "simulator.ini");
        Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", streamingBefore);
        Environment.SetEnvironmentVariable(UnityEngine.Microphone.WavSetting, null);
        File.WriteAllText(Constants.serverConfigFilePath, configBefore);
    }
}

/// <summary>The job tests that share one flight at the gate at EGKK (each sets the radios and position it needs).</summary>
[CollectionDefinition(Name)]
public class AtTheGate : ICollectionFixture<ProgramFlight>
{
    public const string Name = "A flight at the gate";
}

/// <summary>Runs a class's tests in the order they are written (the steps of one flight phase).</summary>
public class InOrder : Xunit.Sdk.ITestCaseOrderer
{
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase =>
        cases.OrderBy(c => ((Xunit.Sdk.ReflectionMethodInfo)c.TestMethod.Method).MethodInfo.MetadataToken);
}
