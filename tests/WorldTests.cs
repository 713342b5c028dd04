using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// J7, J8, J9: the airports, plan and weather of a flight started at the gate at EGKK.
[Collection(AtTheGate.Name)]
public class WorldTests
{
    readonly ProgramFlight flight;
    public WorldTests(ProgramFlight flight) => this.flight = flight;

    Airport Airport(string icao) => flight.Data.AirportData.ReturnAirportByIcao(icao);

    // J7: the departure comes from the program's airport file, the destination from the simulator's facility data (which the
    // bridge writes); each gets its runways from the METAR wind and its controllers synced to it.
    [Fact]
    public void J7_The_flight_loads_its_airports_with_runways_from_the_metar()
    {
        Airport gatwick = Airport("EGKK"), jersey = Airport("EGJJ");
        Assert.True(gatwick.PathTreeReady && jersey.PathTreeReady);
        Assert.True(File.Exists(Path.Combine(Application.streamingAssetsPath, "GeneratedAirports", "EGJJ.json")));
        Assert.Equal(new[] { "AUR", "BAW", "EZY" }, jersey.airportInstance.GateController.existsAirlineGateMapping.OrderBy(a => a));
        // the wind (240 and 250 degrees) favours the westerly runways
        Assert.Equal(("26L", "26"), (gatwick.runways.Single(r => r.isActiveDeparture).runwayIdentifier, jersey.runways.Single(r => r.isActiveArrival).runwayIdentifier));
        Assert.Contains(gatwick.comms, c => c.commValue == "121.800" && c.preferred);   // the world database lists GATWICK GROUND
        foreach (var airport in new[] { gatwick, jersey })
        {
            var instance = airport.airportInstance;
            Assert.Equal(airport.icaoId, instance.name);
            Assert.All(airport.gates, g => Assert.Same(instance, g.airportInstance));
            Assert.NotEmpty(instance.Pathing.RunwayPaths);
            Assert.NotNull(airport.atisInformationLetter);
        }
    }

    // J8: the plan filed under the typed id comes from the planning service with its route; the SID and STAR are those of the
    // airports' data for the active runways, entered and left at the route's first and last fixes, and the approach is built.
    [Fact]
    public void J8_The_plan_downloads_with_its_procedures()
    {
        FlightPlan plan = flight.Player.FlightPlan;
        Assert.Equal(("EGKK", "EGJJ", "26L", "26"), (plan.planDepartureIcao, plan.planDestinationIcao, plan.planDepartRunway, plan.planDestRunway));
        Assert.Contains(plan.route.Waypoints, w => w.nameId == "SAM");
        Assert.Equal(("MID1X", "MID", "ORTAC1J", "ORTAC", 6000), (plan.plannedSid, plan.plannedSidX, plan.plannedStar, plan.plannedStarX, plan.assignedSid.TopAltitude));
        Assert.Equal(new[] { "CF26", "FF26", "RW26" }, plan.assignedApproach.Waypoints.Skip(1).Select(w => w.nameId));
        Assert.NotEmpty(plan.goAround.Waypoints);
    }

    // J9: the ATIS is written from the METAR the service gives; tuned on COM1, its broadcast is spoken into a file and played.
    [Fact]
    public void J9_The_atis_follows_the_metar_and_plays_when_tuned()
    {
        Airport gatwick = Airport("EGKK");
        Assert.StartsWith("EGKK ATIS " + gatwick.atisInformationLetter, gatwick.atis.text);
        Assert.Contains("24012KT 9999 FEW035 14/07 Q1016 RWY 26 LEFT IN USE", gatwick.atis.text);
        // tuned once no transmission is being spoken: one the tune cuts off still writes the speech file that the ATIS waits for
        flight.Check(flight.Until(() => flight.RadioFree && Object.FindObjectsOfType<SpeechEngine.SpeechGenerator>().All(g => !g.IsRunningSpeechRoutine), 60));
        flight.Sim(("com1", "136.525"));
        var station = flight.Player.TunedControllerAI;
        Assert.Equal("136.525", station.CommDetails.commValue);
        var source = (AudioSource)Wire.Get(station.AtisSpeechEngine, "atisSource");
        flight.Check(flight.Until(() => station.AtisSpeechEngine.IsPlayingAtis && source.isPlaying));
        Assert.True(source.clip.length > 5, source.clip.length + " " + station.Airport.atis.speak);
        flight.Sim(("com1", "121.955"));
        flight.Check(flight.Until(() => !source.isPlaying));
    }
}

// Rules and branches of J7, J8, J9, J25, J26, and J29: airports, flight plans, METAR/ATIS, taxi routing, vectoring, airspace.
public class WorldRules
{
    // ---- the scene's part: objects made inactive, their serialized references filled, then woken ----
    static readonly Dictionary<string, ScriptableObject> assets = new Dictionary<string, ScriptableObject>();

    // The world DB built from its SQL text as the services' stand-in builds it, where build.sh has not.
    static WorldRules()
    {
        Directory.CreateDirectory(Constants.terrainDonwloadPath);   // as the program's start makes it for the bridge's downloads
        if (!File.Exists(Constants.databaseFile)) Services.WorldDb.Build(Path.ChangeExtension(Constants.databaseFile, ".sql"), Constants.databaseFile);
    }

    static void NewScene()
    {
        TestScene.Clear();
        assets.Clear();
        var alphabet = Asset<PhoneticAlphabet>();
        foreach (var w in "Alfa Bravo Charlie Delta Echo Foxtrot Golf Hotel India Juliett Kilo Lima Mike November Oscar Papa Quebec Romeo Sierra Tango Uniform Victor Whiskey Xray Yankee Zulu".Split(' '))
            alphabet.Alphabet.Add(w.Substring(0, 1), w);
    }

    static T Asset<T>(string field = "") where T : ScriptableObject => (T)Asset(typeof(T), field);

    static ScriptableObject Asset(Type t, string field)
    {
        string key = t.Name.EndsWith("Value") || t.Name.EndsWith("Event") ? t.Name + ":" + field.Trim('<').Split('>')[0].TrimStart('_').ToLowerInvariant() : t.Name;
        if (assets.TryGetValue(key, out var so)) return so;
        assets[key] = so = ScriptableObject.CreateInstance(t);
        Fill(so, null);
        return so;
    }

    static void Fill(object o, GameObject owner)
    {
        for (Type t = o.GetType(); t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != null; t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (!(f.IsPublic || f.IsDefined(typeof(SerializeField))) || (f.GetValue(o) is Object v && v)) continue;
                Type ft = f.FieldType;
                if (typeof(ScriptableObject).IsAssignableFrom(ft) && !ft.IsAbstract) f.SetValue(o, Asset(ft, f.Name));
                else if (f.Name.Contains("refab") && ft == typeof(GameObject)) f.SetValue(o, PlayerLoop.CreatePrefab(f.Name));
                else if (!(typeof(Component).IsAssignableFrom(ft) || ft == typeof(GameObject)) || owner == null) continue;
                else if (f.Name.Contains("refab")) f.SetValue(o, Prefab(ft));
                else if (ft == typeof(GameObject) || typeof(Transform).IsAssignableFrom(ft) || ft.Namespace == "TMPro" || ft.Namespace == "UnityEngine.UI")
                {
                    // a UI part: its own child object, named after the field
                    var child = new GameObject(f.Name, typeof(RectTransform));
                    child.transform.SetParent(owner.transform, false);
                    f.SetValue(o, ft == typeof(GameObject) ? child : child.GetComponent(ft) ?? child.AddComponent(ft));
                }
                else f.SetValue(o, owner.GetComponent(ft) ?? owner.AddComponent(ft));
            }
    }

    static T Make<T>() where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        T c = go.AddComponent<T>();
        FillAll(go);
        go.SetActive(true);
        return c;
    }

    // A prefab as the project holds it: its script and the components it names on one object, filled, outside the scene.
    static T Prefab<T>() where T : MonoBehaviour => (T)Prefab(typeof(T));

    static Component Prefab(Type t)
    {
        GameObject prefab = PlayerLoop.CreatePrefab(t.Name, t);
        FillAll(prefab);
        return prefab.GetComponent(t);
    }

    // Every script on the object, with those they add to it.
    static void FillAll(GameObject go)
    {
        for (int i = 0; i < go.GetComponents<MonoBehaviour>().Length; i++) Fill(go.GetComponents<MonoBehaviour>()[i], go);
    }

    // The player's aircraft as ObjectLoader makes it, where the simulator reports it.
    static PlayerAircraft Player(WorldCoordinate at, float altitudeFeet, float headingTrue, bool vfr)
    {
        PlayerAircraft player = Object.Instantiate(Prefab<PlayerAircraft>());
        TestScene.Frames(1);
        PlayerData data = Asset<PlayerData>();
        data.SetPlayerWorldCoord(at);
        data.altitude = data.pressureAltitude = altitudeFeet;
        data.trueHeading = data.magneticHeading = headingTrue;
        data.airspeedKnots = data.groundVelocity = 180;
        player.AircraftStateFlags.isVfr = vfr;
        return player;
    }

    /// <summary>The scene's airport loader, with the bridge's communicator beside it (not connected).</summary>
    static void AirportLoader()
    {
        Make<ServerCommunicator>();
        Make<AirportLoader>();
    }

    /// <summary>Loads EGKK from the program-shaped airport JSON the way a player flight loads it.</summary>
    static Airport LoadEgkk()
    {
        AirportLoader();
        Asset<LoadAirportEvent>("onLoadAirport").Invoke("EGKK", true, "");
        Airport airport = null;
        Assert.True(Wire.Wait(() => (airport = Asset<AirportData>().ReturnAirportByIcao("EGKK")) != null && airport.PathTreeReady, 20));
        return airport;
    }

    // J7: a traffic load of an airport whose facility file never comes gives up after 30 s and frees the airport's load mark.
    [Fact]
    public void TrafficLoad_WithoutFacilityFile_GivesUp()
    {
        NewScene();
        AirportLoader();
        Asset<LoadAirportEvent>("onLoadAirport").Invoke("ZZZZ", false, "", true);
        TestScene.Frames(50 * 31);
        Assert.False(global::AirportLoader.Main.IsLoadInFlight("ZZZZ"));
    }

    // J7: a hundred traffic loads asked for at once all run, 50 at a time (each gives up after 30 s: no facility files here).
    [Fact]
    public void TrafficLoads_AskedForAtOnce_AllRun()
    {
        NewScene();
        AirportLoader();
        string[] icaos = Enumerable.Range(0, 100).Select(i => "Z" + i.ToString("000")).ToArray();
        foreach (string icao in icaos) Asset<LoadAirportEvent>("onLoadAirport").Invoke(icao, false, "", true);
        TestScene.Frames(50 * 62);
        Assert.DoesNotContain(icaos, global::AirportLoader.Main.IsLoadInFlight);
    }

    [Fact]
    public void J9_NewMetar_AdvancesAtisLetter_AndRunways()
    {
        NewScene();
        string metar = "EGKK 121250Z 24012KT 9999 FEW035 14/07 Q1016";
        using var service = new Serve(path => metar == null ? null : metar + "\n");
        Make<MetarDownloader>();
        Airport airport = LoadEgkk();
        AirportAtisController atis = airport.airportInstance.AtisController;

        // the letter wraps after Zulu; the wind now favours 08R
        airport.atisInformationIndex = 25;
        metar = "EGKK 121320Z 07015KT 9999 FEW035 14/07 Q1012";
        atis.CreateNewAtis(airport);
        Assert.True(Wire.Wait(() => airport.atis.text?.Contains("Q1012") == true));
        Assert.Equal("A", airport.atisInformationLetter);
        Assert.True(airport.runwaysById["08R"].isActiveArrival);

        // a failed download keeps the report and the letter
        metar = null;
        atis.CreateNewAtis(airport);
        TestScene.Frames(5);
        Assert.True(Wire.Wait(() => !airport.metarUpdating));
        TestScene.Frames(2);
        Assert.Equal(("EGKK 121320Z 07015KT 9999 FEW035 14/07 Q1012", "A"), (airport.metar, airport.atisInformationLetter));
    }

    [Fact]
    public void J29_Airspace_Sector_Fis_NearestVor_AroundGatwick()
    {
        NewScene();
        AirspaceData.Initialize(true);   // as the flight's start does with the build's en-route sector setting
        var gatwick = new WorldCoordinate(51.148056, -0.190278);
        Assert.Equal(AirspaceClass.D, AirspaceData.GetControllingClass(gatwick, 1500));
        Assert.Equal(AirspaceClass.A, AirspaceData.GetControllingClass(gatwick, 3000));
        Assert.Contains(AirspaceData.GetAirspacesAt(gatwick, 1500), v => v.Name == "GATWICK CTR");
        Assert.True(AirspaceData.IsInDanger(new WorldCoordinate(50.65, -0.8), 1000) && !AirspaceData.IsInDanger(new WorldCoordinate(50.65, -0.8), 3000));
        Assert.Equal("EGTT", AirspaceData.GetCpdlcLogonCodeAt(gatwick));
        Assert.True(AirspaceData.GetFrequencyCenter(new WorldCoordinate(0, -150)).IsEmpty);   // mid-Pacific: no region in range
        Assert.Equal("S29", AirspaceData.GetControllingSectorAt(gatwick, 10000).SectorId);
        Assert.True(NearestVorResolver.TryGetNearest(gatwick, 50, out string vor, out _, out float nm));
        Assert.Equal(("Ockham", 13), (vor, (int)nm));

        var farnborough = new FisUnit { displayName = "Farnborough", frequency = "125.250", latitude = 51.2758, longitude = -0.7763, coverageRadiusNm = 25, verticalLimitFt = 5000 };
        var newquay = new FisUnit { displayName = "Newquay", frequency = "133.400", latitude = 50.4406, longitude = -4.9954, coverageRadiusNm = 40 };
        Asset<FisUnitData>().FisUnits.AddRange(new[] { farnborough, newquay });
        Player(gatwick, 2000, 0, true);
        Make<FisRangeManager>();
        TestScene.Frames(2);
        Assert.Equal(new[] { farnborough }, Asset<FisUnitData>().InRangeUnits);
        Assert.True(Asset<FisUnitData>().TryGetTunableUnitByFrequency("133.400", out _) && !Asset<FisUnitData>().TryGetInRangeUnitByFrequency("133.400", out _));
        Asset<PlayerData>().altitude = 6000;
        TestScene.Frames(300);
        Assert.Empty(Asset<FisUnitData>().InRangeUnits);
    }

    /// <summary>
    /// Terrain as the bridge downloads it: the 30-arc-second tile b10g (90°W-0°, 90°N-50°N, int16 metres), sea level but for a block
    /// of high ground. The reader is told to look again, as after a download.
    /// </summary>
    static void TerrainTile(double lat0, double lat1, double lon0, double lon1, short metres)
    {
        string file = Path.Combine(Constants.terrainDataPath, "b10g");
        using (var f = new FileStream(file, FileMode.Create))
        {
            f.SetLength(4800L * 10800 * 2);
            for (int row = (int)((90 - lat1) * 120); row < (90 - lat0) * 120; row++)
            {
                f.Position = ((long)row * 10800 + (int)((lon0 + 90) * 120)) * 2;
                for (int col = (int)((lon0 + 90) * 120); col < (lon1 + 90) * 120; col++) f.Write(BitConverter.GetBytes(metres));
            }
        }
        TerrainWrapper.Reader.OpenFiles();
    }

    [Fact]
    public void Vectors_turn_away_from_terrain()
    {
        NewScene();
        TerrainTile(51.9, 52.1, -1.85, -1.75, 1500);
        try
        {
            var at = new WorldCoordinate(52.04, -2.0);
            PlayerAircraft player = Player(at, 3000, 45, false);
            player.FlightPlan.planDestinationIcao = "EGJJ";
            player.WaypointPath.PopulatePath(new List<Waypoint> { Fix("V0", 52.0, -2.0), Fix("FIXAA", 52.0, -1.0) }, true);
            TestScene.Frames(2);
            var vectors = player.AircraftStateFlags.currentVectorInstruction;
            vectors.OnTick(player.AircraftStateFlags.lastVectorInstruction);
            Assert.True(vectors.HasVectorInstruction);
            Assert.Contains("terrain", vectors.LastIssueReason);
            Assert.True(VectorInstructions.TerrainValidator.ValidateHeading(at, vectors.VectorHeading, 3000, 10).isSafe);
            Assert.False(VectorInstructions.TerrainValidator.ValidateHeading(at, 95, 3000, 10).isSafe);
        }
        finally
        {
            File.Delete(Path.Combine(Constants.terrainDataPath, "b10g"));
            TerrainWrapper.Reader.OpenFiles();
        }
    }

    [Fact]
    public void WindEstimate_AtCruise_ReadsTrueAirspeed()
    {
        NewScene();
        PlayerAircraft player = Player(new WorldCoordinate(52.0, -2.0), 35000, 90, false);
        PlayerData data = Asset<PlayerData>();
        Asset<CommonData>().ApplicationReady.SetValue(true);
        data.isOnGround = false;
        data.airspeedKnots = 250;   // indicated; 449 kt true at FL350, so in still air the ground speed is 449 kt
        data.groundVelocity = 449;
        for (int frame = 0; frame < 50 * 30; frame++)   // 30 s due east, as the bridge reports it
        {
            data.playerLongitude += 449 / 3600.0 * 0.02 / (60 * Math.Cos(52.0 * Math.PI / 180));
            TestScene.Frames(1);
        }
        Assert.True(player.WindEstimator.HasValidEstimate);
        Assert.True(player.WindEstimator.WindSpeedKnots < 10, player.WindEstimator.WindSpeedKnots + " kt");
    }

    static Waypoint Fix(string name, double lat, double lon)
    {
        var fix = new Waypoint(new WorldPosition(new WorldCoordinate(lat, lon), Asset<PlayerData>()), false);
        fix.SetName(name, name, Asset<CommonData>());
        return fix;
    }

    [Fact]
    public void Route_KeepsOneOfTwoCloseFlightPlanFixes()
    {
        NewScene();
        Waypoint first = Fix("AAAAA", 52.0, -2.0), second = Fix("BBBBB", 52.0, -1.99);   // under half a mile apart
        first.isInFlightPlan = second.isInFlightPlan = true;
        var path = new WaypointPath(new List<Waypoint> { first, second }, true);
        Assert.Single(path.Waypoints);
    }

    [Fact]
    public void DirectToFix_HeadingAndTurnSide()
    {
        NewScene();
        PlayerAircraft player = Player(new WorldCoordinate(52.0, -2.0), 3000, 45, false);
        player.WaypointPath.PopulatePath(new List<Waypoint> { Fix("EAST", 52.0, -1.0) }, true);
        TestScene.Frames(2);
        var vectors = player.AircraftStateFlags.customVectorInstruction;
        vectors.CalculateCustomVectorInstruction(player.WaypointPath.CurrentWaypoint, Waypoint.invalidWaypoint);
        Assert.Equal((90, PositionUtilities.LeftRight.Right), (vectors.VectorHeading, vectors.VectorLR));
        Asset<PlayerData>().trueHeading = 150;
        Asset<PlayerData>().magneticHeading = 140;   // variation 10° east: headings are spoken magnetic
        player.WaypointPath.PopulatePath(new List<Waypoint> { Fix("NORTH", 52.5, -2.0) }, true);
        vectors.CalculateCustomVectorInstruction(player.WaypointPath.CurrentWaypoint, Waypoint.invalidWaypoint);
        Assert.Equal((350, PositionUtilities.LeftRight.Left), (vectors.VectorHeading, vectors.VectorLR));
    }

    [Fact]
    public void DynamicAirports_FarOnesEvicted_UnlessTuned()
    {
        NewScene();
        AirportData airports = Asset<AirportData>();
        foreach (var (icao, lat, lon, freq) in new[] { ("EGJJ", 49.2079, -2.1955, "119.455"), ("EGJB", 49.4350, -2.6020, "119.855"), ("EGLL", 51.4775, -0.4614, "118.505") })
            airports.AddAirport(new Airport { icaoId = icao, latitude = lat, longitude = lon, lifecycleMark = AirportLifecycle.Dynamic,
                comms = new List<CommDetails> { new CommDetails(freq) { frequency = Frequency.Tower } } });
        Player(new WorldCoordinate(51.148056, -0.190278), 2000, 0, true);
        Asset<PlayerData>().comm1Value = "119.855";
        Make<DynamicAirportManager>();
        Assert.True(Wire.Wait(() => !airports.ReturnHasAirportLoaded("EGJJ")));
        Assert.True(airports.ReturnHasAirportLoaded("EGJB") && airports.ReturnHasAirportLoaded("EGLL"));
    }

    [Fact]
    public void SimulatorPlan_ParsedWithRunwaysProceduresAndFixes()
    {
        string pln = Path.Combine(Path.GetTempPath(), "world-tests-" + Environment.ProcessId + ".PLN");
        File.WriteAllText(pln, @"<?xml version=""1.0"" encoding=""UTF-8""?><SimBase.Document><FlightPlan.FlightPlan>
<FPType>IFR</FPType><CruisingAlt>19000</CruisingAlt><DepartureID>EGKK</DepartureID><DestinationID>EGJJ</DestinationID>
<ATCWaypoint id=""EGKK""><ATCWaypointType>Airport</ATCWaypointType><WorldPosition>N51° 8' 53.00"",W0° 11' 25.00"",+000202.00</WorldPosition>
<DepartureFP>MID1X</DepartureFP><RunwayNumberFP>26</RunwayNumberFP><RunwayDesignatorFP>LEFT</RunwayDesignatorFP></ATCWaypoint>
<ATCWaypoint id=""SAM""><ATCWaypointType>VOR</ATCWaypointType><WorldPosition>N50° 57' 19.00"",W1° 20' 42.00"",+019000.00</WorldPosition></ATCWaypoint>
<ATCWaypoint id=""EGJJ""><ATCWaypointType>Airport</ATCWaypointType><WorldPosition>N49° 12' 28.60"",W2° 11' 43.80"",+000277.00</WorldPosition>
<ArrivalFP>ORTAC1J</ArrivalFP><ApproachTypeFP>ILS</ApproachTypeFP><RunwayNumberFP>26</RunwayNumberFP></ATCWaypoint>
</FlightPlan.FlightPlan></SimBase.Document>");
        MsfsPlnParser.PlnData plan = MsfsPlnParser.ParsePlnFile(pln);
        File.Delete(pln);
        Assert.True(plan.isValid, plan.error);
        Assert.Equal(("EGKK", "EGJJ", "26L", "26", "MID1X", "ORTAC1J", "ILS"),
            (plan.departureIcao, plan.destinationIcao, plan.departureRunway, plan.destinationRunway, plan.sidName, plan.starName, plan.approachType));
        RouteRawWaypoint sam = Assert.Single(plan.waypoints);
        Assert.Equal(("SAM", 50.9553, -1.345), (sam.fixId, Math.Round(double.Parse(sam.lat, System.Globalization.CultureInfo.InvariantCulture), 4), Math.Round(double.Parse(sam.lon, System.Globalization.CultureInfo.InvariantCulture), 4)));
        Assert.False(MsfsPlnParser.ParsePlnFile(pln).isValid);
    }
}
