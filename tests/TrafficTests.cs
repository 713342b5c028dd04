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
        Scenario(0);   // a new session: the simulator drops what an earlier one injected, and the jetway controller starts anew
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

    // J23: a scheduled flight is parked at its gate at the player's airport, injected into the simulator (which answers with
    // its object), frozen with its lights out, and the gate's jetway docks to it.
    [Fact]
    public void ParkedFlightIsInjectedAndDocked()
    {
        var manager = TrafficScene();
        manager.OnInjectAircraftFromTrafficFlight(Flight("BAW123", "G-EUPT", 51.15575, -0.16634), a320, 0, isParked: true);
        Assert.True(Wire.Wait(() => manager.ActiveAircraftCount == 1));
        Aircraft parked = manager.ActiveAircraft[0];
        Assert.Equal((TrafficAI.FlightState.Parked, "GEUPT"), (parked.AILogicController.CurrentFlightState, parked.AircraftData.TailNumber));
        Assert.NotNull(parked.AircraftData.AtGate);

        Aircraft spawned = null;
        Assert.True(parked.AircraftData.TrafficInjector.TryInjectAircraftFromFeeder(parked, false, a => spawned = a));
        Assert.True(Wire.Wait(() => spawned != null));
        Assert.True(parked.AircraftData.InSim && parked.AircraftData.SimObjectId > 0 && parked.AircraftData.isStateFrozen);

        var sim = Singleton<ServerCommunicator>.main.simConnectBindingWrapper;
        int stand = parked.AircraftData.AtGate.parkingIndex;
        Assert.True(JetwayDockingController.Instance.TryDock(parked));
        double x = 0, y, z;
        Assert.True(Wire.Wait(() => sim.TaltarexJetwayGetHandlePos(stand, out x, out y, out z) && Math.Abs(x - 12) > 1, 5));
        Assert.False(JetwayDockingController.Instance.ConsumeDockFailure(parked.AircraftData.SimObjectId));
    }

    /// <summary>MessagePack of strings, numbers, flags, arrays and maps, as the live-traffic API answers.</summary>
    static void Pack(System.IO.BinaryWriter w, object v)
    {
        switch (v)
        {
            case string s: w.Write((byte)0xd9); w.Write((byte)s.Length); w.Write(System.Text.Encoding.ASCII.GetBytes(s)); break;
            case double d: w.Write((byte)0xcb); w.Write(BitConverter.GetBytes(BitConverter.DoubleToInt64Bits(d)).Reverse().ToArray()); break;
            case bool b: w.Write((byte)(b ? 0xc3 : 0xc2)); break;
            case object[] a: w.Write((byte)(0x90 | a.Length)); foreach (object e in a) Pack(w, e); break;
            case Dictionary<string, object> m: w.Write((byte)(0x80 | m.Count)); foreach (var kv in m) { Pack(w, kv.Key); Pack(w, kv.Value); } break;
        }
    }

    // J24: the live-traffic account is linked by device code (the user code is shown, the token is polled for until the user
    // has approved, with the PKCE verifier of the challenge sent first), then the feed polls positions around the player with
    // that token and tracks each flight.
    [Fact]
    public void LiveTrafficLinksByDeviceCodeAndFeeds()
    {
        Wire.Reset();
        var commonData = Wire.Asset<CommonData>();
        commonData.PlayerData.SetPlayerWorldCoord(new WorldCoordinate(51.15, -0.19));
        var positions = new System.IO.MemoryStream();
        Pack(new System.IO.BinaryWriter(positions), new Dictionary<string, object> { ["aircraft"] = new object[] { new Dictionary<string, object> {
            ["id"] = "3a1f", ["callsign"] = "EZY12AB", ["reg"] = "G-EZWA", ["type"] = "A320", ["lat"] = 51.2, ["lon"] = -0.1, ["alt"] = 3000.0, ["onGround"] = false } } });
        int polls = 0;
        using var service = new Wire.Service((path, tag, body) =>
            tag == "navigraph_device_auth" ? (200, Wire.Text("{\"device_code\":\"dc-1\",\"user_code\":\"WXYZ-1234\",\"verification_uri\":\"https://example.org/device\",\"expires_in\":60,\"interval\":1}"))
            : tag == "navigraph_poll_token" && ++polls == 1 ? (400, Wire.Text("{\"error\":\"authorization_pending\"}"))
            : tag == "navigraph_poll_token" ? (200, Wire.Text("{\"access_token\":\"at-1\",\"refresh_token\":\"rt-1\",\"expires_in\":3600}"))
            : path.StartsWith("/v1/real-traffic/positions/nearby?lat=51.1") ? (200, positions.ToArray()) : (404, Array.Empty<byte>()));
        var auth = Wire.Make<Navigraph.NavigraphAuthManager>();
        string code = null;
        auth.OnDeviceCodeIssued += (user, uri, expires) => code = user;
        auth.BeginLink();
        Assert.True(Wire.Wait(() => auth.IsLinked, 10));
        Assert.Equal(("WXYZ-1234", 2), (code, polls));
        var challenge = Newtonsoft.Json.Linq.JObject.Parse(service.Requests[0].body)["code_challenge"].ToString();
        var verifier = Newtonsoft.Json.Linq.JObject.Parse(service.Requests[2].body)["code_verifier"].ToString();
        Assert.Equal(challenge, Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_'));

        Wire.Make<TrafficAI.TrafficDataFeeder>(f => Wire.Set(f, "firstTrafficInjectionCycle", false));
        Wire.Asset<BoolValue>("liveTrafficEnabledSetting").SetValue(true);
        var feed = Wire.Make<Navigraph.NavigraphTrafficFeed>();
        Assert.True(Wire.Wait(() => feed.ByFlightId.ContainsKey("3a1f"), 10));
        Assert.Equal(("EZY12AB", "G-EZWA", 3000, false), (feed.ByFlightId["3a1f"].callsign, feed.ByFlightId["3a1f"].registration,
            feed.ByFlightId["3a1f"].altitudeFeet, feed.ByFlightId["3a1f"].isOnGround));
        Assert.Contains(service.Requests, r => r.path.StartsWith("/v1/real-traffic") && r.tag == "Bearer at-1");
    }

    [System.Runtime.InteropServices.DllImport("TaltarexSimConnect.dll")]
    static extern int simUseSettingsFile(string path);   // the simulator stand-in's scenario file (its test hook)

    /// <summary>Reopens the simulator on a copy of its scenario with the player's airspeed set; returns the copy's path.</summary>
    static string Scenario(int airspeedKnots, string path = null)
    {
        string ini = System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "simulator.ini"));
        ini = System.Text.RegularExpressions.Regex.Replace(ini, @"airspeed_kt = \d+", "airspeed_kt = " + airspeedKnots);
        if (path != null)
        {
            System.IO.File.WriteAllText(path, ini);
            System.IO.File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(5));
            return path;
        }
        new SimConnectBindingWrapper().CloseSimConnect();
        path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"simulator-{Environment.ProcessId}.ini");
        System.IO.File.WriteAllText(path, ini);
        Assert.Equal(0, simUseSettingsFile(path));
        Wire.Make<ServerCommunicator>().ConnectToSimconnectDLL();
        return path;
    }

    // J30: arriving, the ground-handling add-on's menu is walked to the gate ATC assigned (its number found among the add-on's
    // parking names) with no follow-me; stopped at the gate, its services menu is walked to request the pushback.
    [Fact]
    public void GroundHandlingTakesGateAndPushback()
    {
        Wire.Reset();
        string scenario = Scenario(15);
        var gsx = Wire.Make<GSX>();
        Wire.Set(gsx, "menuFile", "gsx-menu");   // where the install root from the (Windows) registry leads
        Wire.Set(gsx, "gsxArrivalEnabled", true);
        Wire.Set(gsx, "gsxDepartureEnabled", true);

        gsx.ExecuteGateAssignmentFlow("GATE_A", "2", "NONE");
        Assert.True(Wire.Wait(() => gsx.gateSelectionComplete && System.IO.File.ReadAllLines("gsx-menu").FirstOrDefault() == "Select handling operator"));
        GSX.gsxSetMenuOpen(1);
        Assert.Equal(new[] { "Change parking?", "Gate 2 (Stand 2)" }, System.IO.File.ReadAllLines("gsx-menu").Take(2));

        Scenario(0, scenario);
        System.Threading.Thread.Sleep(300);   // the simulator looks at its scenario file at most four times a second
        System.Threading.Tasks.Task.Run(gsx.ExecutePushbackFlow);   // its menu is closed again 10 s later
        Assert.True(Wire.Wait(() => (bool)Wire.Get(gsx, "pushbackSelectionComplete")));
        Assert.Equal(1f, GSX.gsxGetPushbackStatus());
    }

    // J28: the traffic map's viewers get the traffic on the map server every two seconds, and a viewer's remove button takes the
    // aircraft out of the program and the simulator.
    [Fact]
    public void TrafficMapShowsAndRemovesAircraft()
    {
        var manager = TrafficScene();
        manager.OnInjectAircraftFromTrafficFlight(Flight("BAW456", "G-EUPU", 51.15575, -0.16634), a320, 0, isParked: true);
        Assert.True(Wire.Wait(() => manager.ActiveAircraftCount == 1));
        var map = (TrafficMapHandler)Wire.Get(manager, "trafficMapHandler");
        Wire.Call(map, "StartTrafficMapServer");   // as StartMapServerUpdater, without the network discovery of the map relay
        map.StartCoroutine((System.Collections.IEnumerator)Wire.Call(map, "SendDataLoop"));
        try
        {
            using var viewer = new DatalinkTests.Client("ws://127.0.0.1:41717/");
            var update = Newtonsoft.Json.Linq.JObject.Parse(viewer.WaitFor("{\"type\":\"aircraft-update\""));
            var shown = update["data"].First(a => (string)a["callsign"] == "BAW456");
            Assert.Equal(("Parked", "A320", "EGKK", "EGJJ"), ((string)shown["state"], (string)shown["type"], (string)shown["icaoFrom"], (string)shown["icaoTo"]));
            Assert.Contains(update["data"], a => (bool)a["isPlayer"] && (string)a["callsign"] == "GST01");

            viewer.Send("{\"type\":\"remove-aircraft\",\"callsign\":\"BAW456\"}");
            Assert.True(Wire.Wait(() => manager.ActiveAircraftCount == 0));
        }
        finally { UnityEngine.Object.DestroyImmediate(map.gameObject); }
    }

    // J23 feed: the traffic service's answer for the week window (the player's own callsign, and airports on the exclusion list
    // for this simulator, dropped) is grouped by airframe, and a flight due out of the player's airport in three hours is given
    // a livery of its airline and parked at a gate there.
    [Fact]
    public void FeedParksScheduledTraffic()
    {
        var manager = TrafficScene();
        var commonData = Wire.Asset<CommonData>();
        Wire.Call(commonData.AircraftLiveries2024BravoATG, "LoadAircraftLiveries2024BravoATGDB");
        int now = commonData.PlayerData.simDayOfWeekNum * 86400 + commonData.PlayerData.simZuluSecondsOfDay;
        TrafficAI.TrafficFlightDB Ryanair(string callsign, string reg, string to) => new TrafficAI.TrafficFlightDB
        {
            Callsign = callsign, Flight = "FR" + callsign.Substring(3), Operator = "RYR", Type = "B738", Registration = reg, OrigIcao = "EGKK",
            OrigLat = 51.15575, OrigLon = -0.16476, DestIcao = to, DestLat = 49.2079, DestLon = -2.1955, OrigZuluSecs = now + 10800, DestZuluSecs = now + 14400,
        };
        string flights = Newtonsoft.Json.JsonConvert.SerializeObject(new[] { Ryanair("RYR1AB", "EI-DCL", "EGJJ"), Ryanair("GST01", "EI-DCM", "EGJJ"), Ryanair("RYR2CD", "EI-DCN", "LFPG") });
        using var service = new Wire.Service((path, tag, body) =>
        {
            if (path.EndsWith("exclusions")) return (200, Wire.Text("[{\"Icao\":\"LFPG\",\"Msfs2024\":true}]"));
            System.Threading.Thread.Sleep(500);   // the week's schedule takes longer than the short list
            return (200, Wire.Text(flights));
        });
        Environment.SetEnvironmentVariable("TRAFFIC_DATA_URL", service.Url);
        var models = Wire.Make<TrafficAI.TrafficModelManager>();
        var feeder = Wire.Make<TrafficAI.TrafficDataFeeder>(manager, models);
        Wire.Asset<IntValue>("activeTrafficGroundDensitySetting").SetValue(3);
        foreach (string setting in new[] { "activeTrafficEnabledSetting", "trafficReadyForSpawning" }) Wire.Asset<BoolValue>(setting).SetValue(true);
        Wire.Asset<VoidEvent>("onInitializeTrafficDataFeeder").Invoke();
        try
        {
            Assert.True(Wire.Wait(() => manager.ActiveAircraftCount == 1, 30));
            Aircraft parked = manager.ActiveAircraft[0];
            Assert.Equal(("RYR1AB", "EIDCL", "Boeing 737-800"), (parked.FlightPlan.planCallsign, parked.AircraftData.TailNumber, parked.AircraftData.TrafficTitle));
            Assert.Equal(TrafficAI.FlightState.Parked, parked.AILogicController.CurrentFlightState);
            var range = Newtonsoft.Json.Linq.JObject.Parse(service.Requests.First(r => r.path == "/ds/api/v4/range").body);
            Assert.Equal(("EGKK", "EGJJ"), ((string)range["orig"], (string)range["dest"]));
            Assert.InRange((long)range["low_end_player"], now - 10800L, now - 10798L);   // the simulator's clock has run on
            Assert.Equal(new[] { "EIDCL" }, ((System.Collections.IList)Wire.Get(feeder, "trafficFlights")).Cast<TrafficAI.TrafficFlightDB>().Select(f => f.Registration));
            // every airline and type of the traffic service's schedule has a model of its airline among the simulator's liveries
            string schedule = System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "../../../../stubs/Services/data/traffic_flights.json"));
            foreach (var f in Newtonsoft.Json.JsonConvert.DeserializeObject<TrafficAI.TrafficFlightDB[]>(schedule))
            {
                TrafficAI.Livery livery = models.MatchLiveries(f.Operator, f.Type, f.Registration, "", false, commonData);
                Assert.Equal((f.Operator, f.Type), (livery?.airline, livery?.icaoType));
            }
        }
        finally { Environment.SetEnvironmentVariable("TRAFFIC_DATA_URL", null); }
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
        Assert.True(aircraft.AircraftStateFlags.hasIfrClearance);
        Assert.True(Wire.Wait(() => sim.TaltarexJetwayGetHandlePos(0, out x, out y, out z) && Math.Abs(x - 12) < 0.01, 5));
    }

    // Jetway results: at a stand with two bridges, a single-bridge dock for a medium aircraft is refused as ambiguous and not
    // counted as a failure to retry, while a heavy gets every bridge of the stand docked to it.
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
            Assert.Equal(2, sim.TaltarexJetwayUndockAllByParking(heavy.AircraftData.SimObjectId, 2));
        }
        finally { Application.logMessageReceivedThreaded -= listen; }
    }

    // Live traffic against parked AI: the parked aircraft with the live one's registration (however written), else its callsign,
    // else the nearest of its airline and type; an AI that has left the parked state never matches.
    [Fact]
    public void LiveAircraftMatchesParkedTraffic()
    {
        var manager = TrafficScene();
        foreach (var (callsign, reg, lon) in new[] { ("BAW123", "G-EUPT", -0.16634), ("BAW456", "G-EUPU", -0.16476) })
            manager.OnInjectAircraftFromTrafficFlight(Flight(callsign, reg, 51.15575, lon), a320, 0, isParked: true);
        Assert.True(Wire.Wait(() => manager.ActiveAircraftCount == 2));
        Aircraft a1 = manager.ActiveAircraft.First(a => a.FlightPlan.planCallsign == "BAW123"), a3 = manager.ActiveAircraft.First(a => a != a1);
        Airport egkk = Wire.Asset<CommonData>().AirportData.ReturnAirportByIcao("EGKK");
        (Navigraph.ParkedAircraftMatcher.MatchKind, Aircraft) Match(string reg, string callsign, string airline, double lon = -0.165)
        {
            var live = new Navigraph.NavigraphRealTrafficAircraft { registration = reg, callsign = callsign, airline = airline, aircraftType = "A320", latitude = 51.1557, longitude = lon };
            return (Navigraph.ParkedAircraftMatcher.TryMatch(live, egkk, out Aircraft match), match);
        }
        Assert.Equal((Navigraph.ParkedAircraftMatcher.MatchKind.Registration, a1), Match("g eupt", "EZY99", "EZY"));
        Assert.Equal((Navigraph.ParkedAircraftMatcher.MatchKind.Callsign, a3), Match("G-ZZZZ", "baw456", "EZY"));
        Assert.Equal((Navigraph.ParkedAircraftMatcher.MatchKind.AirlineAndType, a1), Match(null, null, "BAW", -0.1662));
        Assert.Equal((Navigraph.ParkedAircraftMatcher.MatchKind.None, null), Match(null, null, "EZY"));
        a1.AILogicController.PushFlightState(TrafficAI.FlightState.WaitingForSpawn);
        Assert.Equal((Navigraph.ParkedAircraftMatcher.MatchKind.AirlineAndType, a3), Match("G-EUPT", null, "BAW", -0.1662));
    }
}
