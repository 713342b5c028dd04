using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>J6: a flight starts behind the gate (the product check stays in force; the test begins at StartProgram, which the fly
/// button calls once it is allowed) with the simulator and bridge stand-ins.</summary>
public class FlightTests
{
    const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));

    // The program's data as it ships, where the program already reads it (Constants' folders are fixed at first use), with the
    // bridge's run.bat beside it.
    static readonly string Streaming = Path.GetDirectoryName(Constants.serverConfigFilePath);

    static FlightTests()
    {
        Copy(Root + "src/Data/StreamingAssets", Streaming);
        File.Copy(Root + "stubs/SimBridge/run.bat", Streaming + "/run.bat", true);
        string config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        Environment.SetEnvironmentVariable("SIM_BRIDGE_EXE", Root + $"stubs/SimBridge/bin/{config}/net10.0/simconnect_ws");
    }

    static void Copy(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (!File.Exists(target)) File.Copy(file, target);
        }
    }

    // The bridge's config as it was (the flight and the port choice write it).
    static readonly string ConfigBefore = File.Exists(Constants.serverConfigFilePath) ? File.ReadAllText(Constants.serverConfigFilePath) : "";

    static object Get(object o, string field) => o.GetType().GetField(field, Fields).GetValue(o);

    static Michsky.MUIP.SwitchManager Switch(object ui, string name) => (Michsky.MUIP.SwitchManager)Get(ui, name);

    static string error;
    static void OnLog(string text, string stack, LogType type) { if (text.StartsWith("ERROR DIALOG")) error = text; }

    [Fact]
    public void StartProgram_connects_the_bridge_and_simulator_and_opens_the_atc_screen()
    {
        TestScene.Clear();
        PlayerLoop.Initialize();
        using var sim = Process.Start(AppContext.BaseDirectory + "FlightSimulator2024");
        // the bridge starts in the streaming assets folder the program writes its config to
        string streaming = Environment.GetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH");
        Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", Streaming);
        // the services stand-in with its data (the plan service answers flightplans/123456.json), in the folder it first started with
        Environment.SetEnvironmentVariable("SERVICES_DATA_PATH", Path.Combine(Path.GetTempPath(), "flight-tests-" + Environment.ProcessId));
        using var services = new LocalServices();
        Copy(Root + "stubs/Services/data", Services.Program.DataPath);
        try
        {
            Host.Scene.Build();
            TestScene.Frames(1);   // the main menu is up before the player presses fly
            var ui = UnityEngine.Object.FindObjectOfType<UI.MainInterface>();
            // the main menu as the player leaves it: a Simbrief ID typed, SimConnect on, the debug download switches off
            ((Michsky.MUIP.CustomInputField)Get(ui, "ifrSimbriefIdInput")).inputText.text = "123456";
            Switch(ui, "simConnectToggle").isOn = true;
            foreach (var name in new[] { "downloadFacilities", "downloadFacilitiesTraffic", "downloadFacilitiesProceduresOnly" }) Switch(ui, name).isOn = false;
            Application.logMessageReceived += OnLog;
            ui.StartProgram();
            // frames at the real pace: the program looks for the bridge's process a second after starting it
            Assert.True(TestScene.RunUntil(() => { Thread.Sleep(20); return (bool)Get(ui, "programStarted") || error != null; }, 1500));
            Assert.Null(error);

            var server = Singleton<ServerCommunicator>.main;
            Assert.True(server.IsConnected && server.IsSimConnected);
            var player = ((CommonData)Get(ui, "commonData")).PlayerData;
            Assert.Equal(51.1556, player.playerLatitude, 3);
            Assert.True(player.simIs2024);
            Assert.True(Singleton<ToolbarServer>.main.IsToolbarServerRunning);
            Assert.True(Singleton<CPDLCSystem.CPDLC_Relay>.main.CPDLC_SERVER_STARTED);
            Assert.True(AirspaceData.VolumeCount > 0);
            var windows = (Michsky.MUIP.WindowManager)Get(ui, "windowManger");
            Assert.Equal(UI.MainInterface.windowNameAtc, windows.windows[windows.currentWindowIndex].windowName);
            // with a flight running, closing the window asks first
            Assert.False((bool)ui.GetType().GetMethod("OnWantsToQuit", Fields).Invoke(ui, null));
            Assert.True(ApplicationQuitGuard.QuitBlocked);
            // the player's plan downloads during the flight, which stays on the ATC screen
            var downloaded = ((CommonData)Get(ui, "commonData")).IsFlightplanDownloaded;
            Assert.True(TestScene.RunUntil(() => { Thread.Sleep(20); return downloaded.Value || error != null; }, 1500));
            Assert.Null(error);
            var plan = player.playerAircraft.FlightPlan;
            Assert.Equal(("EGKK", "EGJJ", "MID1X", "ORTAC1J"), (plan.planDepartureIcao, plan.planDestinationIcao, plan.plannedSid, plan.plannedStar));
            Assert.Equal(UI.MainInterface.windowNameAtc, windows.windows[windows.currentWindowIndex].windowName);
        }
        finally
        {
            Application.logMessageReceived -= OnLog;
            if (Singleton<CPDLCSystem.CPDLC_Relay>.exists) Singleton<CPDLCSystem.CPDLC_Relay>.main.StopServer();
            if (Singleton<ToolbarServer>.exists) Singleton<ToolbarServer>.main.StopServer();
            KillBridge();
            sim.Kill();
            TestScene.Clear();
            ApplicationQuitGuard.QuitBlocked = false;
            Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", streaming);
            File.WriteAllText(Constants.serverConfigFilePath, ConfigBefore);
        }
    }

    // The bridge's port: the saved one while it is free, else a free one of the fixed candidates, written to the bridge's config
    // with the key bindings kept; a forced new port never repeats the saved one; none free fails the start.
    [Fact]
    public void FindOpenPort_keeps_a_free_saved_port_else_saves_a_free_candidate()
    {
        var go = new GameObject("MainInterface");
        go.SetActive(false);
        var ui = go.AddComponent<UI.MainInterface>();
        Func<bool, bool> find = force => (bool)typeof(UI.MainInterface).GetMethod("FindOpenPort", Fields).Invoke(ui, new object[] { force });
        int[] candidates = { 49152, 49200, 49350, 49500, 49650, 49800, 50000, 50200, 50350, 50500, 50700, 50850, 51000, 51200, 51400,
            51600, 51800, 52000, 52200, 52400, 52600, 52800, 53000, 53200, 53400, 53600, 53800, 54000, 54200, 54400 };
        var held = new List<System.Net.Sockets.TcpListener>();
        try
        {
            var first = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            first.Start();
            int saved = ((System.Net.IPEndPoint)first.LocalEndpoint).Port;
            File.WriteAllText(Constants.serverConfigFilePath, $"{{\"sim_port\":{saved},\"key_bindings\":[0,32,0,0,4]}}");
            held.Add(first);
            Assert.True(find(false));
            var config = KeyBindingMapper.ReadConfigFromFile();
            Assert.Contains(config.sim_port, candidates);
            Assert.Equal(new[] { 0, 32, 0, 0, 4 }, config.key_bindings);

            first.Stop();
            held.Clear();
            KeyBindingMapper.UpdatePortInConfigFile(saved);
            Assert.True(find(false));
            Assert.Equal(saved, KeyBindingMapper.ReadConfigFromFile().sim_port);

            KeyBindingMapper.UpdatePortInConfigFile(candidates[0]);
            Assert.True(find(true));
            Assert.NotEqual(candidates[0], KeyBindingMapper.ReadConfigFromFile().sim_port);

            foreach (int port in candidates)
                try { var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port); l.Start(); held.Add(l); } catch { }
            Assert.False(find(true));
        }
        finally
        {
            foreach (var l in held) l.Stop();
            File.WriteAllText(Constants.serverConfigFilePath, ConfigBefore);
            UnityEngine.Object.DestroyImmediate(go);
        }
    }

    // The bridge the program started (run.bat hands over to it, so its parent is this process).
    static void KillBridge()
    {
        foreach (var p in Process.GetProcessesByName("simconnect_ws"))
            try { if (File.ReadAllText($"/proc/{p.Id}/stat").Split(") ")[1].Split(' ')[1] == Environment.ProcessId.ToString()) p.Kill(); } catch { }
    }
}
