using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>J6: a flight starts behind the gate (the product check stays in force; the flight at the gate begins at StartProgram, which
/// the fly button calls once it is allowed) with the simulator and bridge stand-ins.</summary>
[Collection(AtTheGate.Name)]
public class FlightTests
{
    readonly ProgramFlight flight;
    public FlightTests(ProgramFlight flight) => this.flight = flight;

    [Fact]
    public void StartProgram_connects_the_bridge_and_simulator_and_opens_the_atc_screen()
    {
        var ui = flight.Main;
        var server = Singleton<ServerCommunicator>.main;
        Assert.True(server.IsConnected && server.IsSimConnected);
        var player = flight.Data.PlayerData;
        Assert.Equal(51.1556, player.playerLatitude, 3);
        Assert.True(player.simIs2024);
        Assert.True(Singleton<ToolbarServer>.main.IsToolbarServerRunning);
        Assert.True(Singleton<CPDLCSystem.CPDLC_Relay>.main.CPDLC_SERVER_STARTED);
        Assert.True(AirspaceData.VolumeCount > 0);
        var windows = (Michsky.MUIP.WindowManager)Wire.Get(ui, "windowManger");
        Assert.Equal(UI.MainInterface.windowNameAtc, windows.windows[windows.currentWindowIndex].windowName);
        // Escape in a flight opens the exit modal with its own title (cancelled, so the shared flight goes on)
        flight.Key("Escape");
        var exit = (Michsky.MUIP.ModalWindowManager)Wire.Get(ui, "exitFlightModal");
        Assert.Equal((true, "Exit Flight"), (exit.isOn, exit.windowTitle.text));
        flight.Click("exitFlightModal/cancelButton");
        // with a flight running, closing the window asks first (cancelled likewise)
        Assert.False((bool)Wire.Call(ui, "OnWantsToQuit"));
        Assert.True(ApplicationQuitGuard.QuitBlocked);
        flight.Click("closeApplicationModal/cancelButton");
        // the player's plan downloaded during the flight, which stays on the ATC screen
        var plan = player.playerAircraft.FlightPlan;
        Assert.Equal(("EGKK", "EGJJ", "MID1X", "ORTAC1J"), (plan.planDepartureIcao, plan.planDestinationIcao, plan.plannedSid, plan.plannedStar));
        flight.Check(flight.Errors.Count == 0);
    }
}

/// <summary>A VFR flight from a plan file: the plan the player chose on the main menu (the path the browse dialog left in the
/// preferences) is handed to the importer and imported as the flight starts. The VFR start stops at the build's check; the rest runs
/// behind it.</summary>
public class PlanFileFlight : ProgramFlight
{
    protected override void Prefer() => PlayerPrefs.SetString("flightPlanFilePath", Root + "tests/data/vfr-egkk-egjj.pln");

    protected override void Start(UI.MainInterface ui)
    {
        ui.SetUIFlightType(1);
        ui.SetVFRSource(2);
        ui.StartProgram();
        Data.PlayerData.simIs2024 = true;
        ui.StartCoroutine((System.Collections.IEnumerator)Wire.Call(ui, "WaitForSeverRunningAsync"));
        ui.StartCoroutine((System.Collections.IEnumerator)Wire.Call(ui, "StartProgramAsync"));
    }
}

[TestCaseOrderer("InOrder", "Tests")]
public class PlanFileTests : IClassFixture<PlanFileFlight>
{
    readonly PlanFileFlight flight;
    public PlanFileTests(PlanFileFlight flight) => this.flight = flight;

    [Fact]
    public void A_vfr_flight_from_a_plan_file_imports_the_chosen_plan()
    {
        var plan = flight.Player.FlightPlan;
        Assert.Equal(("EGKK", "EGJJ", "VFR"), (plan.planDepartureIcao, plan.planDestinationIcao, plan.planFlightRules));
    }

    // Imported again, from a plan whose departure airport has no data (neither in the simulator nor in the world database): the
    // import stops with the error that the airport could not be loaded.
    [Fact]
    public void A_plan_file_from_an_airport_without_data_is_refused()
    {
        string pln = Path.Combine(Path.GetTempPath(), "no-airport.pln");
        File.WriteAllText(pln, File.ReadAllText(AppContext.BaseDirectory + "../../../../tests/data/vfr-egkk-egjj.pln").Replace("EGKK", "ZZZZ"));
        ((StringValue)Wire.Get(flight.Main, "flightPlanPath")).SetValue(pln);
        flight.Part<UI.SimbriefDownloadPanel>().OnImportFromMsfsButton();
        var error = (Michsky.MUIP.ModalWindowManager)Wire.Get(flight.Part<UI.MainInterfaceErrorHandler>(), "fatalErrorModal");
        flight.Check(flight.Until(() => error.isOn && error.windowDescription.text.StartsWith("Airport ZZZZ could not be loaded."), 90));
    }

    // The same from the planning service (the menu the error left the player on): its plan from that airport is refused likewise.
    [Fact]
    public void A_downloaded_plan_from_an_airport_without_data_is_refused()
    {
        string plans = Services.Program.DataPath + "/flightplans/";
        File.WriteAllText(plans + "700099.json", File.ReadAllText(plans + "700001.json").Replace("EGKK", "ZZZZ"));
        var error = (Michsky.MUIP.ModalWindowManager)Wire.Get(flight.Part<UI.MainInterfaceErrorHandler>(), "fatalErrorModal");
        error.Close();
        flight.Data.SimbriefId.SetValue("700099");
        flight.Part<UI.SimbriefDownloadPanel>().OnDownloadSimbriefButton();
        flight.Check(flight.Until(() => error.isOn && error.windowDescription.text.StartsWith("Airport ZZZZ could not be loaded."), 90));
    }
}

/// <summary>The bridge's port choice (J6's rule).</summary>
public class FlightRules
{
    const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    // The bridge's config as it was (the port choice writes it).
    static readonly string ConfigBefore = File.Exists(Constants.serverConfigFilePath) ? File.ReadAllText(Constants.serverConfigFilePath) : "";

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
}
