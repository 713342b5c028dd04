using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AICommunicationSystem;
using AICommunicationSystem.VFR;
using FrequencyManagement;
using UnityEngine;
using Xunit;

// The airspace and circuit rules the VFR flows rest on (the flows themselves run from the program's scene below), on a rig.
public class VfrTests
{
    // A square volume of the given half-width (nm) around a point, floor and ceiling in feet MSL.
    static AirspaceVolume Volume(string name, AirspaceClass cls, int floor, int ceiling, double lat, double lon, double halfNm)
    {
        double dLat = halfNm / 60, dLon = halfNm / (60 * Math.Cos(lat * Math.PI / 180));
        var corners = new[] { new WorldCoordinate(lat - dLat, lon - dLon), new WorldCoordinate(lat + dLat, lon - dLon),
            new WorldCoordinate(lat + dLat, lon + dLon), new WorldCoordinate(lat - dLat, lon + dLon) };
        return new AirspaceVolume(name, AirspaceCategory.Controlled, cls, false, floor, AltitudeDatum.Msl, ceiling, AltitudeDatum.Msl,
            lon - dLon, lat - dLat, lon + dLon, lat + dLat, corners);
    }

    static Airport Field(string icao, string name, double lat, double lon, bool runway, params Frequency[] comms) => new Airport
    {
        icaoId = icao, name = name, latitude = lat, longitude = lon,
        runways = runway ? new List<RunwayDetails> { new RunwayDetails { runwayIdentifier = "09", latitudeCenter = lat, longitudeCenter = lon, lengthFeet = 3000 } } : new List<RunwayDetails>(),
        comms = comms.Select((f, i) => new CommDetails("12" + i + ".500") { frequency = f }).ToList(),
    };

    [Fact]
    public void AirspaceClassificationOnATinyAirspaceSet()
    {
        var index = typeof(AirspaceData).GetField("volumeIndex", BindingFlags.Static | BindingFlags.NonPublic);
        _ = AirspaceData.VolumeCount;
        var worldIndex = index.GetValue(null);
        index.SetValue(null, new AirspaceVolumeIndex(new[]
        {
            Volume("ALPHA CTR", AirspaceClass.D, 0, 2500, 50, 5, 5), Volume("ALPHA CTA", AirspaceClass.D, 1500, 3500, 50, 5, 10),
            Volume("BRAVO CTR", AirspaceClass.D, 0, 2500, 50, 7, 5), Volume("WIDE TMA", AirspaceClass.A, 2000, 9000, 50, 7, 15),
            Volume("LOW TMA", AirspaceClass.A, 2000, 9000, 52, 5, 5),
            Volume("DELTAVILLE CLASS D", AirspaceClass.D, 0, 2500, 40, -100, 4), Volume("DELTAVILLE TRSA", AirspaceClass.C, 2500, 4500, 40, -100, 10),
            Volume("METRO CLASS C AREA A", AirspaceClass.C, 0, 4000, 40, -98, 5), Volume("METRO CLASS C AREA B", AirspaceClass.C, 1200, 4000, 40, -97.85, 5),
            Volume("CAPITAL CTR", AirspaceClass.D, 0, 2500, -35, 149, 5), Volume("CAPITAL CTA", AirspaceClass.C, 0, 8500, -35, 149, 3),
        }));
        try
        {
            (UkTowerFieldClass, string, int) Uk(Airport a) => (UkTowerFieldClassification.Classify(a, out string zone, out int alt), zone, alt);
            // Own zone: radar unit, tower only, or a pocket in another name's controlled airspace.
            Assert.Equal(UkTowerFieldClass.CtrOwner, Uk(Field("EGZA", "Alpha", 50, 5, true, Frequency.Tower, Frequency.Approach)).Item1);
            Assert.Equal(UkTowerFieldClass.TowerField, Uk(Field("EGZJ", "Alpha", 50, 5, true, Frequency.Tower)).Item1);
            Assert.Equal(UkTowerFieldClass.Contained, Uk(Field("EGZB", "Bravo", 50, 7, true, Frequency.Tower)).Item1);
            // Inside a neighbour's zone, with or without a tower; beside it; under a low shelf; alone with an ATZ; nothing known.
            Assert.Equal(UkTowerFieldClass.DelegatedFull, Uk(Field("EGZD", "Delta", 50.075, 5, true, Frequency.Tower)).Item1);
            Assert.Equal(UkTowerFieldClass.Regional, Uk(Field("EGZE", "Echo", 50.075, 5, true, Frequency.Radio)).Item1);
            Assert.Equal((UkTowerFieldClass.Delegated, "Alpha", 1000), Uk(Field("EGZF", "Foxtrot", 49.88, 5, true, Frequency.Radio)));
            Assert.Equal((UkTowerFieldClass.Delegated, "Low", 1500), Uk(Field("EGZG", "Golf", 52, 5, true)));
            Assert.Equal((UkTowerFieldClass.AtzOnly, "", 2000), Uk(Field("EGZH", "Hotel", 55, 5, true)));
            Assert.Equal(UkTowerFieldClass.Standard, Uk(Field("EGZI", "India", 55, 8, false)).Item1);
            Assert.True(UkTowerFieldClassification.IsNoRadarTower(Field("EGZJ", "Alpha", 50, 5, true, Frequency.Tower), null));

            // US: a Delta surface area ringed by its own TRSA; a field under another's Charlie shelf; the complex's sectors.
            UsAirspaceInfo delta = UsAirspaceClassification.Classify(Field("KDVL", "Deltaville Regional", 40, -100, true));
            Assert.Equal((UsSurfaceClass.Delta, "DELTAVILLE TRSA", true), (delta.surfaceClass, delta.trsaName, delta.IsTrsaPrimary));
            UsAirspaceInfo shelf = UsAirspaceClassification.Classify(Field("KSHF", "Shelby", 40, -97.85, true));
            Assert.Equal((UsSurfaceClass.Uncontrolled, true, AirspaceClass.C, 1200), (shelf.surfaceClass, shelf.HasShelf, shelf.shelfClass, shelf.shelfBaseFeet));
            Assert.Equal(2, UsAirspaceClassification.GetComplexVolumes("METRO CLASS C AREA B", AirspaceClass.C).Count);
            Assert.Equal("Metro", UsAirspaceClassification.SpokenComplexName("METRO CLASS C AREA A"));
            // AU: Charlie over Delta where both reach the ground.
            Assert.Equal(AuSurfaceClass.Charlie, AuAirspaceClassification.Classify(Field("YCAP", "Capital", -35, 149, true)).surfaceClass);

            // Proximity: inside with a lateral margin, distance to the edge, and the way out.
            var zone = UsAirspaceClassification.GetComplexVolumes("ALPHA CTR", AirspaceClass.D);
            var outside = new WorldCoordinate(50 + 5.5 / 60, 5);
            Assert.True(AirspaceProximity.TryIsInsideVolumes(zone, outside, 1000, 1f, 0, out bool inside) && inside);
            Assert.True(AirspaceProximity.TryIsInsideVolumes(zone, outside, 1000, 0f, 0, out inside) && !inside);
            Assert.True(AirspaceProximity.TryGetDistanceToVolumesNm(zone, outside, int.MaxValue, out float nm) && Math.Abs(nm - 0.5f) < 0.1f);
            Assert.True(AirspaceProximity.TryGetExitVectorFromVolumes(zone, new WorldCoordinate(50, 5 + 4.0 / 60 / Math.Cos(50 * Math.PI / 180)), 1000,
                out float bearing, out float exitNm, out int shelfFloor));
            Assert.True(Math.Abs(bearing - 90) < 5 && Math.Abs(exitNm - 1) < 0.1f && shelfFloor == 0);
        }
        finally { index.SetValue(null, worldIndex); }
    }

    // J18 (US): the landing intention is read from whole words, "following" is no low approach; and the readback of a touch and go
    // with its "make left traffic" is no request for a change.
    [Fact]
    public void CircuitIntentionIsReadFromThePilotsWords()
    {
        object Call(string method, string said, params object[] more) => typeof(US_VFR_DownwindClearanceEvalScript)
            .GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, more.Prepend(said.Split(' ').ToList()).ToArray());
        Assert.Equal(AircraftStateFlags.VFRLandingIntention.FullStopLanding, (AircraftStateFlags.VFRLandingIntention?)Call("DetectIntentionFromWords", "N123AB, following the Cessna, full stop"));
        Assert.Null(Call("ParseIntentionChange", "Cleared touch and go runway 36, after the touch and go, make left traffic, N123AB.",
            AircraftStateFlags.VFRLandingIntention.TouchAndGo));
    }

    [Fact]
    public void CircuitLegsAndSequencing()
    {
        var s = new VfrScene("EGKK");
        var circuit = s.Airport.airportInstance.CircuitManager;
        var traffic = s.Traffic();
        CircuitLeg Leg(Aircraft a) => circuit.GetCircuitLeg(a, "26L");
        // Left-hand circuits on 26L: downwind lies south of the runway, flown eastbound.
        s.Fly(1, 168, 1200, 78);
        Assert.Equal(CircuitLeg.Downwind, Leg(s.Player));
        s.Fly(1, 168, 1200, 168);
        Assert.Equal(CircuitLeg.None, Leg(s.Player));
        s.Fly(1, 168, 3000, 78);
        Assert.Equal(CircuitLeg.None, Leg(s.Player));
        s.Fly(1, 168, 1200, 78);
        s.Place(traffic, 3, 78, 800, 258);
        Assert.Equal(CircuitLeg.Final, Leg(traffic));
        circuit.RegisterCircuitAircraft(s.Player, "26L");
        circuit.RegisterCircuitAircraft(traffic, "26L");
        Assert.Equal((2, traffic), (circuit.GetQueuePosition(s.Player, "26L"), circuit.GetTrafficAhead(s.Player, "26L")));
        s.Place(traffic, 2, 258, 800, 258);
        circuit.RegisterCircuitAircraft(traffic, "26L");
        Assert.Equal((CircuitLeg.Upwind, 1, null), (Leg(traffic), circuit.GetQueuePosition(s.Player, "26L"), circuit.GetTrafficAhead(s.Player, "26L")));
    }

    // J18 (AU Class C, Gatwick in a Class C zone taken as an Australian field): the arrival clearance numbers the joining aircraft after
    // the traffic ahead of it only; one 2 nm ahead and three behind make it number 2.
    [Fact]
    public void ArrivalSequenceCountsOnlyTheTrafficAhead()
    {
        var index = typeof(AirspaceData).GetField("volumeIndex", BindingFlags.Static | BindingFlags.NonPublic);
        _ = AirspaceData.VolumeCount;
        var worldIndex = index.GetValue(null);
        index.SetValue(null, new AirspaceVolumeIndex(new[] { Volume("GATWICK CTR", AirspaceClass.C, 0, 8500, 51.148056, -0.190278, 20) }));
        try
        {
            var s = new VfrScene("EGKK", (Frequency.ApproachDeparture, new[] { typeof(VFR_ApproachRequestJoinListener) }));
            s.Airport.areaCode = "YM";
            foreach (float nm in new[] { 6f, 11, 13, 15 })
            {
                var t = s.Traffic();
                s.Place(t, nm, 77, 2000, 257);
                t.WorldPosition.SetWorldCoordToPosition(t.transform.position);
                s.Airport.airportInstance.RunwayController.TryAddAircraftToApproaching("26L", t);
            }
            s.Fly(8, 77, 2000, 257);
            (s.Player.FlightPlan.squawkCode, s.Data.PlayerData.transponderValue, s.Data.PlayerData.transponderOn) = ("4521", "4521", true);
            s.Tune("126.825");
            s.Say("Gatwick Director, GABCD, inbound");
            s.Hear("expect runway 26L, number 2,");
        }
        finally { index.SetValue(null, worldIndex); }
    }

    // J18: a pilot who names the runway he wants in a runway change request is given it, not asked which one he prefers.
    [Fact]
    public void RunwayChangeRequestGivesTheRunwayNamed()
    {
        var s = new VfrScene("EGKK", (Frequency.Tower, new[] { typeof(VFR_RunwayChangeRequestListener) }));
        var f = s.Player.AircraftStateFlags;
        s.Airport.runways.ForEach(r => r.isActiveArrival = true);   // both in use, as at a field of several runways
        (f.hasVFRClearance, f.lookingForVFRCircuits, f.assignedRunway) = (true, true, "26L");
        s.Fly(2, 168, 1200, 78);
        s.Tune("124.225");
        s.Say("Gatwick Tower, GABCD, request runway 08R");
        s.Hear("approved, runway 08R");
        Assert.DoesNotContain(s.Radio.Lines, l => l.Contains("preferred runway"));
    }
}

// The scene a VFR flow needs: shared assets, the player aircraft, a frequency manager whose controller prefabs carry the listeners,
// the airport loaded through the program's own loader, and a radio that plays each transmission for a frame.
sealed class VfrScene : SceneRig
{
    public readonly List<string> Errors = new List<string>();
    public readonly Airport Airport;
    public readonly VfrRadio Radio;

    public VfrScene(string icao, params (Frequency frequency, Type[] listeners)[] controllers)
    {
        TestScene.Clear();
        Application.logMessageReceived += (c, st, t) => { if (t == LogType.Exception) Errors.Add(c + st); };
        Data = Asset<CommonData>();
        Data.AutoRespond.SetValue(true);
        Data.ApplicationReady.SetValue(true);
        Data.OnControllerVoiceRequest.OnEvent += (a, c, i) => Asset<ControllerVoices.ControllerCharacter>();
        ((List<RalroFen.LLMControllerPersonalityPromptPool.LLMPersonalityPrompt>)Wire.Get(Data.LLMControllerPersonalityPromptPool, "personalityPrompts"))
            .Add(new RalroFen.LLMControllerPersonalityPromptPool.LLMPersonalityPrompt());
        Data.AutoRespondCharacterSet.AutoRespondCharacters.Add(new ControllerVoices.AutoRespondCharacterSet.AutoRespondCharacter { character = Data.ApplicationCharacter });

        foreach (var w in "Alpha Bravo Charlie Delta Echo Foxtrot Golf Hotel India Juliett Kilo Lima Mike November Oscar Papa Quebec Romeo Sierra Tango Uniform Victor Whiskey X-ray Yankee Zulu".Split(' '))
            Data.PhoneticAlphabet.Alphabet[w.Substring(0, 1)] = w;
        Component<ServerCommunicator>();
        var instance = PlayerLoop.CreatePrefab("AirportInstance", typeof(AirportInstance), typeof(Pathing.AirportPathing), typeof(Pathing.TaxiPathCalculator),
            typeof(AirportAtisController), typeof(AirportGateController), typeof(TaxiReservationSystem), typeof(AirportRunwayController),
            typeof(AirportTaxiManager), typeof(CircuitManager), typeof(IntersectionManager));
        foreach (var c in instance.GetComponents<Component>()) Fill(c, 0, instance);
        var loader = Component<AirportLoader>(inactive: true);
        Wire.Set(loader, "airportInstancePrefab", instance.GetComponent<AirportInstance>());
        loader.gameObject.SetActive(true);
        string metar = icao + " 131220Z 25008KT 9999 FEW030 12/06 Q1013", data = Path.Combine(AppContext.BaseDirectory, "../../../data/"),
            file = data + (File.Exists(data + icao + ".json") ? icao : "vfr-field") + ".json";
        if (icao != "EGKK")
        {
            // A small field near the player, loaded as the loader loads a traffic airport (a US one by its FAA id) before readying its VFR data.
            Airport = new AirportDataExtractorSim().ExtractTrafficAirportDataFromFile(icao, icao[0] == 'K' ? icao.Substring(1) : "", file);
            Airport.metar = metar;
            Airport.DefineRunwaysFromMetar(Data);
            Airport.SetExtraRunwayDetails(Data);
            Airport.DefineRunwaysById();
            Data.AirportData.AddAirport(Airport);
        }
        else
        {
            loader.LoadAirport(icao, true);
            Wire.Wait(() => Data.AirportData.ReturnAirportByIcao(icao)?.PathTreeReady == true, 20);
            Airport = Data.AirportData.ReturnAirportByIcao(icao);
            Airport.metar = metar;
        }
        loader.EnsureVfrDataReady(Airport);

        var pd = Data.PlayerData;
        pd.playerLatitude = Airport.latitude;
        pd.playerLongitude = Airport.longitude;
        pd.altitude = pd.pressureAltitude = pd.trueAltitude = Airport.elevationFeet;
        pd.isOnGround = true;
        pd.comm1On = pd.comm1Receive = true;
        pd.comm1Vol = 1;
        Player = Component<PlayerAircraft>();
        Player.FlightPlan.planDepartureIcao = Player.FlightPlan.planDestinationIcao = icao;
        Player.FlightPlan.planDepartRunway = Player.FlightPlan.planDestRunway = Airport.runways.First(r => r.isActiveDeparture).runwayIdentifier;
        ProcedureDataExtractor.GenerateSidBasedOnFlightPlan(Player.FlightPlan, Data, Player.AircraftPerformanceData);
        ProcedureDataExtractor.GenerateStarBasedOnFlightPlan(Player.FlightPlan, Data, true);
        Player.AircraftData.SetCallsign("GABCD", Data);
        Player.AircraftData.SetRegion(Airport.region, Data);
        Player.AircraftStateFlags.isVfr = Player.AircraftStateFlags.hasFlightPlan = true;
        Component<PlayerActionController>();
        Radio = Component<VfrRadio>();

        var fm = Component<FrequencyManager>(inactive: true);
        foreach (var (frequency, listeners) in controllers)
        {
            var prefab = PlayerLoop.CreatePrefab(frequency + "Controller", typeof(ControllerAICommunicator), typeof(ControllerAI));
            var ai = prefab.GetComponent<ControllerAI>();
            Fill(ai, 0, prefab);
            Fill(prefab.GetComponent<ControllerAICommunicator>(), 0, prefab);
            foreach (var t in listeners) ((List<AITaskBase>)Wire.Get(ai, "aiTasks")).Add((AITaskBase)ScriptableObject.CreateInstance(t));
            ((List<FrequencyManager.ControllerFrequency>)Wire.Get(fm, "controllerAIs")).Add(new FrequencyManager.ControllerFrequency(frequency, ai));
        }
        fm.gameObject.SetActive(true);
        TestScene.Frames(150); // the airport's periodic work (circuit geometry) settles
    }

    public List<PlayerAction> Actions => Data.ActionStack.RequestActions.ToList();

    public void Tune(string frequency) { Data.PlayerData.SetComm1(frequency); TestScene.Frames(2); }

    // The pilot clicks an action of the menu or of the controller's pending exchange.
    public void Click(string name)
    {
        Radio.Lines.Clear();
        PlayerAction Find() => Data.ActionStack.ResponseActions.Concat(Data.ActionStack.RequestActions).FirstOrDefault(a => a.actionName == name);
        TestScene.RunUntil(() => Find() != null);
        Asset<PlayerActionEvent>().Invoke(Find() ?? throw new Exception("no action " + name));
        TestScene.Frames(2);
    }

    // The pilot speaks: the transcription goes to the action controller as the speech engine posts it.
    public void Say(string text)
    {
        Radio.Lines.Clear();
        Data.SpeechTranscription.PostTranscription(text, text.Split(' ').ToList(), false);
        TestScene.Frames(2);
    }

    // The simulator moves the player: distance (nm) and bearing from the field, altitude (ft), airborne.
    public void Fly(float nm, float bearing, float altitude, float heading = -1)
    {
        var c = TransformUtilities.WorldCoordProjectionByBearingMeters(Airport.WorldCoord, bearing, nm * 1852f);
        var pd = Data.PlayerData;
        Radio.Lines.Clear();
        (pd.playerLatitude, pd.playerLongitude, pd.trueHeading, pd.isOnGround) = (c.latitude, c.longitude, heading < 0 ? bearing : heading, false);
        pd.altitude = pd.pressureAltitude = pd.trueAltitude = altitude;
    }

    // A traffic aircraft in the scene, and the traffic system's placing of it relative to the player.
    public Aircraft Traffic() => Component<Aircraft>();

    public void Place(Aircraft a, float nm, float bearing, float altitude, float heading)
    {
        a.transform.position = TransformUtilities.TransformCoord(TransformUtilities.WorldCoordProjectionByBearingMeters(Airport.WorldCoord, bearing, nm * 1852f), Data.PlayerData);
        a.AircraftData.SetAltitude(altitude);
        a.AircraftData.SetHeadingTrue(heading);
    }

    public bool Run(Func<bool> until, int frames = 3000) => TestScene.RunUntil(until, frames);

    // Waits for a transmission since the pilot's last call or move that holds the text.
    public void Hear(string text)
    {
        if (!Run(() => Radio.Lines.Any(l => l.Contains(text)))) throw new Exception($"not heard '{text}' after:\n" + string.Join("\n", Radio.History));
        TestScene.Frames(10); // the transmission ends before the pilot answers
    }

    T Component<T>(bool inactive = false) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        var c = go.AddComponent<T>();
        Fill(c, 0, go);
        if (!inactive) go.SetActive(true);
        return c;
    }

    // Fills the serialized references the scene would: assets by type, and components of this object.
    protected override void Fill(object o, int depth = 0, GameObject owner = null)
    {
        for (var t = o.GetType(); t != null && t.Assembly != typeof(UnityEngine.Object).Assembly; t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (!(f.IsPublic && !f.IsNotSerialized || f.IsDefined(typeof(SerializeField)))) continue;
                var (v, ft) = (f.GetValue(o), f.FieldType);
                if (v == null && typeof(ScriptableObject).IsAssignableFrom(ft) && !ft.IsAbstract) f.SetValue(o, Asset(ft, f.Name));
                else if (v == null && owner != null && typeof(Component).IsAssignableFrom(ft)) f.SetValue(o, owner.gameObject.GetComponent(ft) ?? UnityEngine.Object.FindObjectsOfType<Component>().FirstOrDefault(ft.IsInstanceOfType));
                // Unity's serializer makes every serializable plain class field.
                else if (depth < 4 && ft.IsSerializable && ft.IsClass && !ft.IsAbstract && !typeof(UnityEngine.Object).IsAssignableFrom(ft)
                    && ft.Assembly != typeof(object).Assembly && (v != null || ft.GetConstructor(Type.EmptyTypes) != null))
                {
                    if (v == null) f.SetValue(o, v = Activator.CreateInstance(ft));
                    Fill(v, depth + 1);
                }
            }
    }
}

// The speech engine's part: each transmission is logged and plays for one frame, then the microphone is ready (as the state handler
// shows it while the controller awaits a reply).
sealed class VfrRadio : MonoBehaviour
{
    [SerializeField] CommonData commonData;
    public readonly List<string> Lines = new List<string>(), History = new List<string>();
    readonly Queue<Speech.SpeechInputState> next = new Queue<Speech.SpeechInputState>();

    void OnEnable() => commonData.OnGenerateSpeechRequest.OnEvent += r =>
    {
        Lines.Add(r.transmissionType + ": " + r.textSpeakPhrase.text);
        History.Add(Lines[^1]);
        bool atc = r.transmissionType != SpeechEngine.SpeechTransmission.TransmissionType.Player;
        next.Enqueue(atc ? Speech.SpeechInputState.NonPlayerSpeaking : Speech.SpeechInputState.PlayerAutoRespond);
        next.Enqueue(Speech.SpeechInputState.None);
    };

    void Update() { if (next.Count > 0) commonData.SpeechState.SetValue(next.Dequeue()); }
}

/// <summary>J17, J19, J20: a VFR flight of G-ABCD from Gatwick to Headcorn, started as the program starts one behind the VFR build check,
/// flown by moving the aircraft in the simulator and worked on the radio by typed calls and the action menu.</summary>
[TestCaseOrderer("InOrder", "Tests")]
public class VfrFlightTests : IClassFixture<VfrFlightTests.ToHeadcorn>
{
    public class ToHeadcorn : ProgramFlight
    {
        public ToHeadcorn() : base("700001") { Pace = 5; }
        protected override bool Vfr => true;
    }

    readonly ProgramFlight flight;
    AircraftStateFlags Flags => flight.Player.AircraftStateFlags;

    public VfrFlightTests(ToHeadcorn flight) => this.flight = flight;

    /// <summary>The simulator's aircraft, airborne at a distance (nm) and bearing from a field.</summary>
    void Fly(double lat, double lon, double nm, double bearing, int feet, int heading, int knots = 100) => flight.Sim(
        ("latitude", (lat + nm / 60 * Math.Cos(bearing * Math.PI / 180)).ToString("F6", System.Globalization.CultureInfo.InvariantCulture)),
        ("longitude", (lon + nm / 60 * Math.Sin(bearing * Math.PI / 180) / Math.Cos(lat * Math.PI / 180)).ToString("F6", System.Globalization.CultureInfo.InvariantCulture)),
        ("altitude_ft", feet.ToString()), ("on_ground", "0"), ("airspeed_kt", knots.ToString()), ("heading_true", heading.ToString()));

    /// <summary>Reads back (or acknowledges) what the controller said, from the action menu.</summary>
    void Readback()
    {
        static bool Reply(string action) => action.StartsWith("Readback") || action.StartsWith("Acknowledge");
        flight.Check(flight.Until(() => flight.RadioFree && flight.Actions.Any(Reply), 60));
        flight.Choose(flight.Actions.First(Reply));
    }

    // J17: start-up and taxi from Gatwick Ground (by a VRP the departure menu lists), the zone departure and take-off from the tower at
    // the holding point, the handoff to Director once airborne, radar contact, and the zone boundary report.
    [Fact]
    public void Uk_departure_from_startup_to_the_zone_boundary()
    {
        flight.Sim(("com1", "121.800"));
        flight.Say("Gatwick Ground, G-ABCD request startup VFR departure");
        flight.Hear("startup approved");
        Readback();
        flight.Choose("Request Taxi..");
        flight.Choose("Departure: By VRP..");
        flight.Choose("VRP: East Grinstead");
        flight.Hear("taxi holding point B, runway 26L");
        Readback();
        Assert.True(Flags.hasStartupClearance && Flags.hasTaxiInstructions && Flags.requestedVfrDepartureVrp == "East Grinstead");

        flight.Sim(("latitude", "51.151360"), ("longitude", "-0.171993"), ("heading_true", "180"));   // at holding point B
        flight.Sim(("com1", "124.225"));
        flight.Say("Gatwick Tower, G-ABCD ready for departure");
        flight.Hear("cleared to leave the London Gatwick control zone");
        Readback();
        string squawk = System.Text.RegularExpressions.Regex.Match(flight.Log.Last(l => l.Contains("control zone")), @"squawk (\d{4})").Groups[1].Value;
        flight.Sim(("transponder", squawk), ("transponder_state", "4"));
        flight.Hear("runway 26L, cleared for takeoff");
        Readback();

        Fly(51.148056, -0.190278, 3, 270, 1500, 260);
        flight.Hear("contact Gatwick Director 126.825");
        Readback();
        Assert.True(Flags.vfrDepartureHandedToApproach);
        flight.Sim(("com1", "126.825"));
        flight.Say("Gatwick Director, G-ABCD passing altitude 1500 feet");
        flight.Hear("identified, radar control service");
        Readback();
        Assert.Equal(AircraftStateFlags.FlightServiceType.RadarControl, Flags.flightServiceType);

        Fly(51.148056, -0.190278, 9, 90, 2000, 90);
        flight.Choose("Report at Zone Boundary");
        flight.Check(flight.Until(() => Flags.vfrCasExitNoticeGiven && flight.Actions.Contains("Basic Service"), 30));
    }

    // J19: leaving controlled airspace, in the London FIS's coverage, the player takes the Basic Service Director offers.
    [Fact]
    public void Basic_service_on_leaving_controlled_airspace()
    {
        Assert.Contains(flight.Data.FisUnitData.InRangeUnits, u => u.radioCallsign == "London Information");
        flight.Choose("Basic Service");
        flight.Hear("Basic Service, report changing frequency");
        Readback();
        // the service Director gives outside its airspace, kept under its own type (the code names it Basic only when spoken)
        Assert.Equal((AircraftStateFlags.FlightServiceType.RadarControl, "126.825", true),
            (Flags.flightServiceType, Flags.flightServiceCommValue, Flags.vfrCasExitChoiceMade));
    }

    // J20: at Headcorn, a field with only an air/ground radio, the player asks to join and is given the runway and circuit, reports
    // downwind and final, and lands.
    [Fact]
    public void Air_ground_radio_at_headcorn_gives_the_join_and_takes_the_circuit_reports()
    {
        Fly(51.156667, 0.641667, 6, 270, 1500, 90);
        flight.Sim(("com1", "122.005"));
        flight.Choose("Request Join");
        flight.Hear("Headcorn runway 28, left-hand circuit");
        Readback();
        Fly(51.156667, 0.641667, 1, 190, 1000, 100);
        flight.Check(flight.Until(() => flight.RadioFree && flight.Actions.Any(a => a.StartsWith("Report Downwind")), 60));
        flight.Choose(flight.Actions.First(a => a.StartsWith("Report Downwind")));
        flight.Hear("GABCD");
        Assert.Contains(flight.Log, l => l.StartsWith("Player") && l.Contains("downwind runway 28"));   // the join's runway, not Gatwick's
        Fly(51.156667, 0.641667, 1.5, 100, 500, 280);
        flight.Check(flight.Until(() => flight.RadioFree && flight.Actions.Any(a => a.StartsWith("Report Final")), 60));
        flight.Choose(flight.Actions.First(a => a.StartsWith("Report Final")));
        flight.Hear("surface wind");
    }
}

/// <summary>J18: a VFR flight of G-ABCD from Headcorn to Gatwick, joining Gatwick's zone through Director, landing on the tower's
/// clearance and taxiing in on Ground's.</summary>
public class VfrArrivalTests : IClassFixture<VfrArrivalTests.ToGatwick>
{
    public class ToGatwick : ProgramFlight
    {
        public ToGatwick() : base("700003", ("latitude", "51.155452"), ("longitude", "0.641107"), ("heading_true", "10"), ("com1", "122.005")) { Pace = 5; }
        protected override bool Vfr => true;
    }

    readonly ProgramFlight flight;
    AircraftStateFlags Flags => flight.Player.AircraftStateFlags;

    public VfrArrivalTests(ToGatwick flight) => this.flight = flight;

    void Fly(double nm, double bearing, int feet, int heading, int knots = 100) => flight.Sim(
        ("latitude", (51.148056 + nm / 60 * Math.Cos(bearing * Math.PI / 180)).ToString("F6", System.Globalization.CultureInfo.InvariantCulture)),
        ("longitude", (-0.190278 + nm / 60 * Math.Sin(bearing * Math.PI / 180) / Math.Cos(51.148 * Math.PI / 180)).ToString("F6", System.Globalization.CultureInfo.InvariantCulture)),
        ("altitude_ft", feet.ToString()), ("on_ground", feet < 300 ? "1" : "0"), ("airspeed_kt", knots.ToString()), ("heading_true", heading.ToString()));

    /// <summary>Reads back (or acknowledges) what the controller said when the menu asks for it.</summary>
    void ReadbackIfAsked()
    {
        static bool Reply(string action) => action.StartsWith("Readback") || action.StartsWith("Acknowledge");
        if (flight.Until(() => flight.RadioFree && flight.Actions.Any(Reply), 10)) flight.Choose(flight.Actions.First(Reply));
    }

    void Choose(string prefix)
    {
        flight.Check(flight.Until(() => flight.RadioFree && flight.Actions.Any(a => a.StartsWith(prefix)), 60));
        flight.Choose(flight.Actions.First(a => a.StartsWith(prefix)));
    }

    // J18: the join from Director (a straight-in approach cleared into the zone by a VRP), the tower's landing clearance on final, the
    // landing, and the taxi to parking from Ground.
    [Fact]
    public void Uk_join_landing_and_taxi_in_at_gatwick()
    {
        Fly(12, 90, 2000, 270);
        flight.Sim(("com1", "126.825"));
        flight.Say("Gatwick Director, G-ABCD request join");
        flight.Hear("pass your message");
        string squawk = System.Text.RegularExpressions.Regex.Match(flight.Log.Last(l => l.Contains("pass your message")), @"squawk (\d{4})").Groups[1].Value;
        flight.Sim(("transponder", squawk), ("transponder_state", "4"));
        Choose("Inbound for Landing");
        flight.Hear("cleared to enter the London Gatwick control zone VFR, route via East Grinstead");
        Choose("Readback");
        Fly(6, 80, 1500, 257);
        Choose("Aerodrome in Sight");
        flight.Hear("contact London Gatwick Tower 124.225");
        flight.Sim(("com1", "124.225"));
        Choose("Announce On Frequency");
        flight.Hear("report final");
        ReadbackIfAsked();
        Fly(3, 77, 1000, 257);
        Choose("Report Final");
        flight.Hear("cleared to land");
        ReadbackIfAsked();
        Assert.True(Flags.hasLandingClearance);
        Fly(0, 77, 202, 257, 40);
        flight.Check(flight.Until(() => Flags.hasLanded, 60));
        Choose("Acknowledge");   // the tower's word to vacate
        Choose("Report Clear of Runway");
        flight.Hear("contact ground 121.8");
        ReadbackIfAsked();
        flight.Sim(("com1", "121.800"));
        flight.Say("Gatwick Ground, G-ABCD request taxi to parking");
        flight.Hear("taxi to Ramp");
        ReadbackIfAsked();
        flight.Check(flight.Until(() => Flags.hasTaxiInstructions));
    }
}

/// <summary>J17 in the US: a VFR flight of N123AB, a Cessna 152, from Oshkosh's ramp, out of the Class D surface area of the world database.</summary>
public class VfrUsDepartureTests : IClassFixture<VfrUsDepartureTests.FromOshkosh>
{
    public class FromOshkosh : ProgramFlight
    {
        public FromOshkosh() : base("700004", ("latitude", "43.984653"), ("longitude", "-88.554582"), ("heading_true", "267"), ("com1", "121.900")) { Pace = 5; }
        protected override bool Vfr => true;
    }

    readonly ProgramFlight flight;

    public VfrUsDepartureTests(FromOshkosh flight) => this.flight = flight;

    /// <summary>The simulator's aircraft airborne, the miles north of the field.</summary>
    void Fly(double nm, int feet) => flight.Sim(("latitude", (43.984444 + nm / 60).ToString("F6", System.Globalization.CultureInfo.InvariantCulture)),
        ("longitude", "-88.556944"), ("altitude_ft", feet.ToString()), ("on_ground", "0"), ("airspeed_kt", "100"), ("heading_true", "0"));

    void Answer()
    {
        static bool Reply(string action) => action.StartsWith("Readback") || action.StartsWith("Acknowledge");
        if (flight.Until(() => flight.RadioFree && flight.Actions.Any(Reply), 10)) flight.Choose(flight.Actions.First(Reply));
    }

    // J17 (US): taxi from Ground, take-off from the tower at the holding point, and the tower's frequency change once the aircraft
    // leaves the Class D surface area.
    [Fact]
    public void Us_departure_is_released_leaving_the_class_d()
    {
        flight.Say("Oshkosh Ground, N123AB, at the ramp, request taxi for VFR departure");
        flight.Hear("runway 36 taxi via A");
        Answer();
        flight.Sim(("latitude", "43.974068"), ("longitude", "-88.555377"), ("heading_true", "0"));   // at the holding point of 36
        flight.Sim(("com1", "118.500"));
        flight.Say("Oshkosh Tower, N123AB, ready for departure runway 36");
        flight.Hear("cleared for takeoff");
        Answer();
        // the plan's C152, a type the aircraft data doesn't list, takes the light_jet profile, and the cleared flight's path is built
        flight.Check(flight.Until(() => !flight.Part<PlayerAircraftFlightSpline>().FlightSpline.IsEmpty) && flight.Player.AircraftPerformanceData.configId == "light_jet");
        Fly(4.5, 1500);
        flight.Frames(300);
        Assert.False(flight.Atc("frequency change approved"));
        Fly(6.5, 2000);
        flight.Hear("frequency change approved");

        // J20: on the unicom, a typed call that matches no announcement leaves the radio free again.
        flight.Sim(("com1", "122.800"));
        flight.Say("Wittman traffic, Cessna 123AB, 6 miles north");
        flight.Check(flight.Until(() => flight.RadioFree, 30));
    }
}

/// <summary>J17 in Australia: a VFR flight of VH-ABC from Moorabbin's ramp, cleared out of its Class D zone.</summary>
public class VfrAuDepartureTests : IClassFixture<VfrAuDepartureTests.FromMoorabbin>
{
    public class FromMoorabbin : ProgramFlight
    {
        public FromMoorabbin() : base("700002", ("latitude", "-37.975742"), ("longitude", "145.100622"), ("heading_true", "88"), ("com1", "119.900")) { Pace = 5; }
        protected override bool Vfr => true;
    }

    readonly ProgramFlight flight;

    public VfrAuDepartureTests(FromMoorabbin flight) => this.flight = flight;

    /// <summary>The simulator's aircraft airborne, the miles southeast of the field.</summary>
    void Fly(double nm, int feet) => flight.Sim(("latitude", (-37.975833 - nm / 60 * Math.Sqrt(0.5)).ToString("F6", System.Globalization.CultureInfo.InvariantCulture)),
        ("longitude", (145.102222 + nm / 60 * Math.Sqrt(0.5) / Math.Cos(37.976 * Math.PI / 180)).ToString("F6", System.Globalization.CultureInfo.InvariantCulture)),
        ("altitude_ft", feet.ToString()), ("on_ground", "0"), ("airspeed_kt", "100"), ("heading_true", "135"));

    void Answer()
    {
        static bool Reply(string action) => action.StartsWith("Readback") || action.StartsWith("Acknowledge");
        if (flight.Until(() => flight.RadioFree && flight.Actions.Any(Reply), 60)) flight.Choose(flight.Actions.First(Reply));
    }

    // J17, J19 (AU): taxi from Ground for a VFR departure (the intention Ground asks for, from the action menu), the tower at the
    // holding point clears the departure out of the zone, then lines it up behind a medium's wake; once out, the frequency change
    // (to the conspicuity code) and Melbourne Centre's Basic Service, then a zone transit back through Moorabbin with the routing
    // left to the tower.
    [Fact]
    public void Au_departure_is_cleared_out_of_the_zone()
    {
        flight.Say("Moorabbin Ground, VH-ABC, at the ramp, request taxi");
        flight.Hear("say intentions");
        flight.Choose("VFR Departure");
        flight.Hear("taxi to holding point");
        Answer();
        flight.Sim(("latitude", "-37.970398"), ("longitude", "145.101297"), ("heading_true", "90"));   // at the holding point of 17L
        flight.Sim(("com1", "118.100"));
        flight.Say("Moorabbin Tower, VH-ABC, ready for departure");
        flight.Hear("cleared to leave the Moorabbin control zone");
        string squawk = System.Text.RegularExpressions.Regex.Match(flight.Log.Last(l => l.Contains("control zone")), @"squawk (\d{4})").Groups[1].Value;
        flight.Player.ReturnClosestAirport().airportInstance.RunwayController.AddWakeToRunwayById("17L", AircraftData.WakeDesignation.Medium);   // a medium just departed
        flight.Sim(("transponder", squawk), ("transponder_state", "4"));
        Answer();
        flight.Hear("lineup and wait");
        Answer();
        flight.Hear("cleared for takeoff", 180);   // once the wake's two minutes are up
        Answer();

        Fly(8, 1500);
        flight.Choose("Request Frequency Change");
        flight.Hear("squawk 1200");
        Answer();
        flight.Sim(("transponder", "1200"), ("com1", "135.700"));
        flight.Choose("Request Service..");
        flight.Choose("Request: Basic Service");
        flight.Hear("pass your message");
        flight.Choose("Pass Message");
        flight.Hear("Basic Service, squawk");
        Assert.False(flight.Atc("squawk " + squawk));   // not the departure's code, which the frequency change replaced
        flight.Sim(("transponder", System.Text.RegularExpressions.Regex.Match(flight.Log.Last(l => l.Contains("Basic Service, squawk")), @"squawk (\d{4})").Groups[1].Value));
        Answer();

        flight.Sim(("com1", "118.100"));
        flight.Choose("Request Zone Transit");
        flight.Hear("go ahead");
        flight.Choose("Pass Message..");
        flight.Choose("Routing: ATC Decides");
        flight.Hear("cleared to enter the Moorabbin control zone");
    }
}

/// <summary>J17 at Jersey: a VFR flight of G-ABCD in a Cessna 172 from Jersey's GA parking to Guernsey.</summary>
public class VfrJerseyDepartureTests : IClassFixture<VfrJerseyDepartureTests.FromJersey>
{
    public class FromJersey : ProgramFlight
    {
        public FromJersey() : base("700006", ("atc_type", "CESSNA"), ("atc_model", "C172"), ("latitude", "49.209762"), ("longitude", "-2.192553"),
            ("heading_true", "353"), ("com1", "134.680")) { Pace = 5; }
        protected override bool Vfr => true;
    }

    readonly ProgramFlight flight;

    public VfrJerseyDepartureTests(FromJersey flight) => this.flight = flight;

    // J17: with runway 26 in use, Ground offers an intersection departure (C near the threshold, A half-way along the runway); the player
    // takes A and is given taxi to its holding point.
    [Fact]
    public void Ground_offers_an_intersection_departure()
    {
        // on the ATIS until the field has its runway in use (from its METAR), then on Ground
        flight.Check(flight.Until(() => flight.Data.AirportData.ReturnAirportByIcao("EGJJ").runways.Any(r => r.isActiveDeparture)));
        flight.Sim(("com1", "121.905"));
        flight.Choose("Request Intersection Departure..");
        flight.Choose("Intersection: Departure");
        flight.Hear("runway 26, advise which intersection you can accept");
        flight.Check(flight.Until(() => flight.Actions.Contains("Intersection C (4929 feet available)") && flight.Actions.Contains("Intersection A (2799 feet available)")));
        flight.Choose("Intersection A (2799 feet available)");
        flight.Hear("taxi holding point A, runway 26");
        Assert.True(flight.Player.AircraftStateFlags.isIntersectionDeparture);
    }
}
