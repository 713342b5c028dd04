using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class TrafficTests
{
    static Wire.Service bridge;

    /// <summary>The scene's traffic: the player's flight EGKK to EGJJ with both airports loaded, the simulator and its bridge
    /// connected, and the AI aircraft manager with its aircraft prefab, injector, spawner and traffic map.</summary>
    static TrafficAI.AIAircraftManager TrafficScene()
    {
        bridge?.Dispose();
        Wire.Reset();
        var commonData = Wire.Asset<CommonData>();
        foreach (var w in "Alfa Bravo Charlie Delta Echo Foxtrot Golf Hotel India Juliett Kilo Lima Mike November Oscar Papa Quebec Romeo Sierra Tango Uniform Victor Whiskey Xray Yankee Zulu".Split(' '))
            commonData.PhoneticAlphabet.Alphabet.Add(w.Substring(0, 1), w);
        var voices = ScriptableObject.CreateInstance<ControllerVoices.AirlineCharacterSet>();
        var set = ScriptableObject.CreateInstance<ControllerVoices.ControllerCharacterSet>();
        Wire.Fill(set);
        set.Controllers.Add(commonData.ApplicationCharacter);
        Wire.Set(voices, "ControllersSet", set);
        Wire.Set(commonData.AirlineCharacterMaster, "Defaultset", voices);
        commonData.IsSimconnectEnababled.SetValue(true);
        commonData.PlayerData.simIs2024 = true;   // as the start finds the simulator's process
        var player = Wire.Make<PlayerAircraft>();
        player.FlightPlan.planCallsign = "GST01";
        (player.FlightPlan.planDepartureIcao, player.FlightPlan.planDestinationIcao) = ("EGKK", "EGJJ");
        commonData.PlayerData.SetPlayerWorldCoord(new WorldCoordinate(51.1556, -0.1658));
        Scenario();   // a new session: the simulator drops what an earlier one injected, and the jetway controller starts anew
        typeof(JetwayDockingController).GetField("s_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        GameObject airportPrefab = PlayerLoop.CreatePrefab("Airport");
        var instance = airportPrefab.AddComponent<AirportInstance>();
        var injector = Wire.Make<TrafficAI.SimInjector>();
        Wire.Make<FlightSplineDB>();
        Wire.Make<FlightPlanningUtilities>();
        Wire.FillPrefab(airportPrefab, injector);
        Wire.Make<AirportLoader>(l => Wire.Set(l, "airportInstancePrefab", instance));
        foreach (string icao in new[] { "EGKK", "EGJJ" })
            Wire.Asset<LoadAirportEvent>("onLoadAirport").Invoke(icao, true, "");
        Assert.True(Wire.Wait(() => commonData.AirportData.ReturnAirportByIcao("EGKK")?.PathTreeReady == true
                                    && commonData.AirportData.ReturnAirportByIcao("EGJJ")?.PathTreeReady == true, 30));

        GameObject prefab = PlayerLoop.CreatePrefab("AIAircraft");
        new GameObject("Visuals").transform.SetParent(prefab.transform);
        var aircraft = prefab.AddComponent<Aircraft>();
        Wire.FillPrefab(prefab);
        Wire.Set(aircraft, "trafficVisualsHolder", prefab.transform.GetChild(0).gameObject);
        var map = Wire.Make<TrafficMapHandler>();
        var manager = Wire.Make<TrafficAI.AIAircraftManager>(aircraft, injector, map, Wire.Make<TrafficAI.AIAircraftSpawner>());
        Wire.Set(map, "aircraftManager", manager);
        bridge = new Wire.Service((path, tag, body) => (404, Array.Empty<byte>()));
        KeyBindingMapper.UpdatePortInConfigFile(new Uri(bridge.Url).Port);
        Singleton<ServerCommunicator>.main.ConnectToSimConnectWS();
        Assert.True(Wire.Wait(() => Singleton<ServerCommunicator>.main.IsSimConnected));
        return manager;
    }

    static TrafficAI.TrafficFlightDB Flight(string callsign, string registration, double lat, double lon) => new TrafficAI.TrafficFlightDB
    {
        Callsign = callsign, Flight = "BA" + callsign.Substring(3), Operator = "BAW", Type = "A320", Registration = registration,
        OrigIcao = "EGKK", OrigLat = lat, OrigLon = lon, DestIcao = "EGJJ", DestLat = 49.2079, DestLon = -2.1955, OrigZuluSecs = 3600, DestZuluSecs = 6600,
    };

    static readonly TrafficAI.Livery a320 = new TrafficAI.Livery { title = "Airbus A320neo Stand-in", icaoType = "A320", airline = "BAW", modelAuthor = TrafficAI.ModelAuthor.FSLTL };

    [System.Runtime.InteropServices.DllImport("TaltarexSimConnect.dll")]
    static extern int simUseSettingsFile(string path);   // the simulator stand-in's scenario file (its test hook)

    /// <summary>Reopens the simulator on its scenario (a new session).</summary>
    static void Scenario()
    {
        new SimConnectBindingWrapper().CloseSimConnect();
        Assert.Equal(0, simUseSettingsFile(System.IO.Path.Combine(AppContext.BaseDirectory, "simulator.ini")));
        Wire.Make<ServerCommunicator>().ConnectToSimconnectDLL();
    }

    // Traffic states: a parked aircraft sent to depart plans its flight and asks for clearance, waiting on the clearance frequency
    // while no station answers; once cleared (here with its radio calls skipped, as the debug switch does) it leaves its jetway
    // and moves on to pushback.
    [Fact]
    public void DepartingTrafficWaitsForClearanceThenLeavesJetway()
    {
        var manager = TrafficScene();
        manager.OnInjectAircraftFromTrafficFlight(Flight("BAW789", "G-EUPV", 51.15575, -0.16634), a320, 0, isParked: true);
        Assert.True(Wire.Wait(() => manager.ActiveAircraftCount == 1));
        manager.OnInjectAircraftFromTrafficFlight(Flight("BAW790", "G-EUPV", 51.15575, -0.16634), a320, 0, isParked: true);   // the same airframe, listed again
        Assert.False(Wire.Wait(() => manager.ActiveAircraftCount > 1, 3));
        Aircraft aircraft = manager.ActiveAircraft[0];
        aircraft.AircraftData.TrafficInjector.TryInjectAircraftFromFeeder(aircraft, true, null);
        Assert.True(Wire.Wait(() => aircraft.AircraftData.InSim) && JetwayDockingController.Instance.TryDock(aircraft));
        var sim = Singleton<ServerCommunicator>.main.simConnectBindingWrapper;
        double x = 0, y, z;
        Assert.True(Wire.Wait(() => sim.TaltarexJetwayGetHandlePos(0, out x, out y, out z) && Math.Abs(x - 12) > 1, 5));

        TrafficAI.TrafficLogicController logic = aircraft.AILogicController;
        manager.OnDepartAircraft(aircraft.AircraftData.TrafficExternalId);
        Wire.Wait(() => logic.CurrentFlightState == TrafficAI.FlightState.IFRClearance);
        int errors = 0;
        Application.LogCallback count = (text, stack, type) => errors += type == LogType.Exception ? 1 : 0;
        Application.logMessageReceived += count;
        TestScene.Frames(50);
        Application.logMessageReceived -= count;
        Assert.Equal(0, errors);
        Assert.Equal((TrafficAI.FlightState.IFRClearance, "TuneClearanceState"), (logic.CurrentFlightState, logic.Substate));
        logic.SetDebugIgnoreCommsState(true);
        Assert.True(Wire.Wait(() => logic.CurrentFlightState != TrafficAI.FlightState.IFRClearance));
        Assert.True(Wire.Wait(() => sim.TaltarexJetwayGetHandlePos(0, out x, out y, out z) && Math.Abs(x - 12) < 0.01, 5));
    }

    // Jetway results: at a stand with two bridges, a single-bridge dock for a medium aircraft is refused as ambiguous and not
    // counted as a failure to retry, while a heavy gets every bridge of the stand docked to it and undocked from it.
    [Fact]
    public void JetwaysDockByStandAndSize()
    {
        var manager = TrafficScene();
        var commonData = Wire.Asset<CommonData>();
        commonData.AircraftTypes.AircraftTypesList.Add(new AircraftTypes.AircraftTypeData { icaotype = "B762", wtc = "H", radius = 24 });
        commonData.AircraftTypes.EnsureDictionariesBuilt();
        var sim = Singleton<ServerCommunicator>.main.simConnectBindingWrapper;
        var log = new System.Collections.Concurrent.ConcurrentQueue<string>();
        Application.LogCallback listen = (text, stack, type) => log.Enqueue(text);
        Application.logMessageReceivedThreaded += listen;
        Aircraft AtStand3(string callsign, string type)
        {
            var flight = Flight(callsign, "G-" + callsign.Substring(3), 51.15575, -0.16476);
            flight.Type = type;
            manager.OnInjectAircraftFromTrafficFlight(flight, a320, 0, isParked: true);
            Assert.True(Wire.Wait(() => manager.ActiveAircraftCount == 1));
            Aircraft aircraft = manager.ActiveAircraft[0];
            aircraft.AircraftData.TrafficInjector.TryInjectAircraftFromFeeder(aircraft, true, null);
            Assert.True(Wire.Wait(() => aircraft.AircraftData.InSim) && JetwayDockingController.Instance.TryDock(aircraft));
            return aircraft;
        }
        double x = 0, y, z;
        try
        {
            Aircraft medium = AtStand3("BAW111", "A320");
            Assert.True(Wire.Wait(() => log.Any(l => l.Contains("dock BAW111 at Gate A3 -> more than one jetway at this stand (-33)"))));
            Assert.False(JetwayDockingController.Instance.ConsumeDockFailure(medium.AircraftData.SimObjectId));
            Assert.True(sim.TaltarexJetwayGetHandlePos(2, out x, out y, out z) && Math.Abs(x - 12) < 0.01);
            manager.RemoveAircraft(medium);

            Aircraft heavy = AtStand3("BAW222", "B762");
            Assert.True(heavy.AircraftData.IsHeavy);
            Assert.True(Wire.Wait(() => sim.TaltarexJetwayGetHandlePos(2, out x, out y, out z) && Math.Abs(x - 12) > 1, 5));
            Assert.True(JetwayDockingController.Instance.TryUndock(heavy));
            Assert.True(Wire.Wait(() => sim.TaltarexJetwayGetHandlePos(2, out x, out y, out z) && Math.Abs(x - 12) < 0.01, 5));
        }
        finally { Application.logMessageReceivedThreaded -= listen; }
    }
}

/// <summary>J23, J24: traffic around the player's flight at EGKK on a Sunday evening of the schedule, when the services' schedule has the
/// Jersey shuttle's airframe parked beside the player, TUI's Jersey departure at 21:05 parked on the player's other side and a flight from
/// Guernsey on its approach (the simulator's clock set in its scenario).</summary>
[TestCaseOrderer("InOrder", "Tests")]
public class TrafficFlightTests : IClassFixture<TrafficFlightTests.SundayEvening>
{
    public class SundayEvening : ProgramFlight
    {
        public SundayEvening() : base("123456", ("time", "2025-06-01T21:00:00")) { }
    }

    readonly ProgramFlight flight;
    readonly TrafficAI.AIAircraftManager traffic;

    public TrafficFlightTests(SundayEvening flight)
    {
        this.flight = flight;
        traffic = flight.Part<TrafficAI.AIAircraftManager>();
        flight.Pace = 5;
    }

    Aircraft Shuttle => traffic.ActiveAircraft.FirstOrDefault(a => a.AircraftData.TailNumber == "GEZOA");

    // J23: the schedule's arrival from Jersey is parked at the stand beside the player with a livery of its airline, injected into the
    // simulator and frozen there, and its stand's jetway docks to it.
    [Fact]
    public void Scheduled_arrival_is_parked_beside_the_player_injected_and_docked()
    {
        flight.Check(flight.Until(() => Shuttle?.AircraftData.InSim == true, 180));
        Aircraft shuttle = Shuttle;
        Assert.Equal(("EZY8402", TrafficAI.FlightState.Parked, 1), (shuttle.FlightPlan.planCallsign, shuttle.AILogicController.CurrentFlightState, shuttle.AircraftData.AtGate?.gateNumber));
        Assert.True(shuttle.AircraftData.SimObjectId > 0 && shuttle.AircraftData.isStateFrozen);
        Assert.Contains("easyjet", shuttle.AircraftData.TrafficLivery);

        var sim = Singleton<ServerCommunicator>.main.simConnectBindingWrapper;
        double x = 12, y, z;
        flight.Check(flight.Until(() => sim.TaltarexJetwayGetHandlePos(shuttle.AircraftData.AtGate.parkingIndex, out x, out y, out z) && Math.Abs(x - 12) > 1, 180));
    }

    // J23: at its departure time by the schedule (the simulator's clock set on to just before it), the aircraft parked at the stand on
    // the player's other side (a TUI flight) calls the airport's delivery by its airline's callsign, is cleared, and pushes back.
    [Fact]
    public void Scheduled_departure_calls_for_its_clearance_and_leaves_its_stand()
    {
        Aircraft Departing() => traffic.ActiveAircraft.FirstOrDefault(a => a.FlightPlan.planCallsign == "TOM5KL");
        flight.Check(flight.Until(() => Departing()?.AircraftData.InSim == true, 60));
        Aircraft aircraft = Departing();
        Assert.Equal((TrafficAI.FlightState.Parked, 3), (aircraft.AILogicController.CurrentFlightState, aircraft.AircraftData.AtGate?.gateNumber));
        Vector3 stand = aircraft.transform.position;
        int heard = flight.Log.Count;
        flight.Sim(("time", "2025-06-01T21:04:50"));
        flight.Check(flight.Until(() => flight.Log.Skip(heard).Any(l => l.StartsWith("Traffic: ") && l.Contains("TOMJET 5KL") && l.Contains("request IFR clearance")), 30));
        flight.Check(flight.Until(() => flight.Log.Skip(heard).Any(l => l.StartsWith("ATC: TOMJET 5KL, Gatwick Delivery") && l.Contains("cleared to Jersey")) && aircraft.AircraftStateFlags.hasIfrClearance, 30));
        flight.Check(flight.Until(() => aircraft.AILogicController.CurrentFlightState == TrafficAI.FlightState.Pushback && Vector3.Distance(stand, aircraft.transform.position) > 1, 60));
    }

    // J23: the schedule's Aurigny flight from Guernsey, on its approach as the session starts, comes down to the runway (the simulator
    // answering its height above the ground), lands on 26L, leaves by the runway's exit beyond the displaced landing threshold and taxis
    // to its stand, where minutes on it stands still (the simulator moves an object on by the last speed it was given), facing the
    // stand's heading.
    [Fact]
    public void Scheduled_arrival_lands_turns_off_and_parks()
    {
        flight.Pace = 20;
        Aircraft aircraft = null;
        flight.Check(flight.Until(() => (aircraft = traffic.ActiveAircraft.FirstOrDefault(a => a.FlightPlan.planCallsign == "AUR670"))?.AircraftData.InSim == true, 120));
        Assert.False(aircraft.AircraftData.IsOnGround || aircraft.AircraftStateFlags.destroyAtRunwayTurnoff);
        flight.Check(flight.Until(() => aircraft.AircraftData.Altitude < 201 || aircraft.AILogicController.CurrentFlightState == TrafficAI.FlightState.Taxi, 600));
        Assert.True(aircraft.AircraftData.Altitude >= 201, $"at {aircraft.AircraftData.Altitude} ft, below the runway at 202 ft");
        flight.Check(flight.Until(() => aircraft.AILogicController.CurrentFlightState == TrafficAI.FlightState.Parked, 600));
        Assert.Equal((40, aircraft), (aircraft.AircraftData.AtGate?.gateNumber, traffic.ActiveAircraft.FirstOrDefault(a => a.FlightPlan.planCallsign == "AUR670")));
        flight.Until(() => false, 180);
        Assert.Equal((0.0, aircraft.AircraftData.AtGate.heading), (aircraft.AircraftData.TrafficInjector.GetTrafficData(aircraft.AircraftData.SimObjectId).groundVelocity, aircraft.AircraftData.HeadingTrue));
    }

    // J24: the player links the live-traffic account from the account window (the main menu's, opened here and left for the ATC screen
    // again; the code the program shows is approved on the page it opens), turns live traffic on in the options, and the feed tracks the aircraft around the player; the live airframe of the
    // parked shuttle taxiing out sends the parked aircraft it matches on its way.
    [Fact]
    public void Live_traffic_links_by_device_code_and_its_taxiing_aircraft_moves_the_matched_parked_one()
    {
        flight.Check(flight.Until(() => Shuttle?.AircraftData.InSim == true, 180));
        // a live aircraft is the parked one of its callsign, else one of its airline and type; one that has left its stand never
        Airport egkk = flight.Data.AirportData.ReturnAirportByIcao("EGKK");
        (Navigraph.ParkedAircraftMatcher.MatchKind, Aircraft) Match(string reg, string callsign, string airline) =>
            (Navigraph.ParkedAircraftMatcher.TryMatch(new Navigraph.NavigraphRealTrafficAircraft { registration = reg, callsign = callsign, airline = airline, aircraftType = "A320",
                latitude = 51.1557, longitude = -0.165 }, egkk, out Aircraft match), match);
        Assert.Equal((Navigraph.ParkedAircraftMatcher.MatchKind.Callsign, Shuttle), Match("G-ZZZZ", "ezy8402", "BAW"));
        Assert.Equal((Navigraph.ParkedAircraftMatcher.MatchKind.AirlineAndType, Shuttle), Match(null, null, "EZY"));
        Assert.Equal((Navigraph.ParkedAircraftMatcher.MatchKind.None, null), Match(null, null, "BAW"));
        string page = "";
        Application.LogCallback browser = (text, stack, type) => { if (text.StartsWith("Application.OpenURL: ")) page = text.Substring("Application.OpenURL: ".Length); };
        Application.logMessageReceived += browser;
        try
        {
            flight.Part<UI.MainInterface>().OpenWindow("Account");
            flight.Click("linkNavigraphButton");
            var shown = Host.Commands.Find("navigraphUserName", out _).GetComponent<TMPro.TextMeshProUGUI>();
            flight.Check(flight.Until(() => page != "" && System.Text.RegularExpressions.Regex.IsMatch(shown.text, "[A-Z]{4}-[A-Z]{4}"), 20));
            using var http = new System.Net.Http.HttpClient();
            var approve = http.PostAsync(page, new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string>
                { ["user_code"] = System.Text.RegularExpressions.Regex.Match(shown.text, "[A-Z]{4}-[A-Z]{4}").Value, ["decision"] = "approve" }));
            flight.Check(flight.Until(() => approve.IsCompleted && approve.Result.IsSuccessStatusCode && shown.text.StartsWith("Linked"), 30));
        }
        finally { Application.logMessageReceived -= browser; }

        var stand = Shuttle.WorldPosition.worldCoord;
        // the shuttle's next flight, rolling off its stand, is among the live positions the service answers
        string positions = System.IO.Path.Combine(Services.Program.DataPath, "live_traffic.json"), shipped = System.IO.File.ReadAllText(positions);
        string Live(int knots) => shipped.TrimEnd().TrimEnd(']') + $",{{\"id\":\"lt0009\",\"callsign\":\"EZY8403\",\"registration\":\"G-EZOA\",\"type\":\"A320\",\"airline\":\"EZY\"," +
            $"\"origin\":\"EGKK\",\"destination\":\"EGJJ\",\"lat\":{stand.latitude:F5},\"lon\":{stand.longitude:F5},\"alt\":200,\"track\":180,\"gspeed\":{knots},\"vs\":0,\"onGround\":true}}]";
        try
        {
            System.IO.File.WriteAllText(positions, Live(8));
            flight.Part<UI.MainInterface>().OpenWindow("ATCInterface");
            flight.Click("optionsButton");
            flight.Click("liveTrafficSwitch");
            flight.Click("closeOptionsButton");
            var feed = flight.Part<Navigraph.NavigraphTrafficFeed>();
            flight.Check(flight.Until(() => feed.ByFlightId.ContainsKey("lt0001") && feed.ByFlightId.ContainsKey("lt0009"), 60));
            Assert.Equal(("BAW2701", "GEUYA", 4200, false), (feed.ByFlightId["lt0001"].callsign, StringUtilities.NormalizeRegistration(feed.ByFlightId["lt0001"].registration),
                feed.ByFlightId["lt0001"].altitudeFeet, feed.ByFlightId["lt0001"].isOnGround));
            flight.Check(flight.Until(() => Shuttle?.AILogicController.CurrentFlightState is TrafficAI.FlightState state && state != TrafficAI.FlightState.Parked, 120));
            Assert.Equal(Navigraph.ParkedAircraftMatcher.MatchKind.None, Match("G-EZOA", null, "EZY").Item1);
        }
        finally { System.IO.File.WriteAllText(positions, shipped); }
    }
}

/// <summary>J23: traffic around the player's flight at EGJJ stand A1 on a Saturday evening of the schedule, when the services' schedule
/// has Air Arabia's flight to Guernsey at 22:22 parked at stand A2 and easyJet's arrival from Gatwick due at that stand at 22:30 on its
/// way down to Jersey past ORTAC.</summary>
[TestCaseOrderer("InOrder", "Tests")]
public class TrafficJerseyTests : IClassFixture<TrafficJerseyTests.SaturdayEvening>
{
    public class SaturdayEvening : ProgramFlight
    {
        public SaturdayEvening() : base("700005", ("time", "2025-06-14T22:10:00"), ("latitude", "49.209654"), ("longitude", "-2.193858"),
            ("heading_true", "353"), ("com1", "121.905")) { }
    }

    readonly ProgramFlight flight;
    readonly TrafficAI.AIAircraftManager traffic;

    public TrafficJerseyTests(SaturdayEvening flight)
    {
        this.flight = flight;
        traffic = flight.Part<TrafficAI.AIAircraftManager>();
        flight.Pace = 10;
    }

    Aircraft Active(string callsign) => traffic.ActiveAircraft.FirstOrDefault(a => a.FlightPlan.planCallsign == callsign);

    // J23: the departure is parked at its stand and stays there while the arrival due at the same stand is made and flies on.
    [Fact]
    public void Scheduled_departure_stays_parked_at_its_stand_as_the_arrival_to_it_flies_in()
    {
        flight.Check(flight.Until(() => Active("ABY2JR")?.AircraftData.InSim == true && Active("EZY8467")?.AircraftData.InSim == true, 120));
        Aircraft departure = Active("ABY2JR"), arrival = Active("EZY8467");
        Assert.Equal((TrafficAI.FlightState.Parked, 2), (departure.AILogicController.CurrentFlightState, departure.AircraftData.AtGate?.gateNumber));
        Assert.Equal((TrafficAI.FlightState.Flight, false), (arrival.AILogicController.CurrentFlightState, arrival.AircraftData.IsOnGround));
    }
}
