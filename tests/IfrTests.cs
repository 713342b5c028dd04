using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AICommunicationSystem;
using AICommunicationSystem.IFR;
using FrequencyManagement;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// J13-J16: a pilot's call to a controller (ControllerAI and its listener assets) and the controller's reply, through the scene's own parts.
public class IfrTests
{
    // The scene as the program would have it: common data, the managers, the frequency manager with a controller prefab (ControllerAI
    // and its listener assets) per frequency, the speech generator (voices off, so it logs each transmission), the speech state
    // handler, and the player aircraft prefab with its action controller; prefabs and assets filled as the scene fills them.
    sealed class Rig : SceneRig
    {
        int mark;
        public Airport Airport;

        // The flight-planning and METAR services answer where the program's settings point, and the bridge's websocket is held open;
        // the terrain folder is the one the start of the program makes.
        static readonly Serve Services = new Serve(Serve.Stubs);
        static Rig() => System.IO.Directory.CreateDirectory(Constants.terrainDonwloadPath);

        // The scene, then the start of a flight as the program makes it: the player aircraft, the flight plan downloaded, the airports
        // loaded; the player sits at EGKK on the ground.
        public Rig(params (Frequency frequency, Type[] tasks)[] controllers)
        {
            Services.Point();
            TestScene.Clear();
            Application.logMessageReceived += (c, st, t) => { if (t != LogType.Log) Log.Add(t + ": " + c.Split('\n')[0]); };
            Data = Asset<CommonData>("commonData");
            foreach (var t in new[] { typeof(SpeechEngine.SpeechGenerator), typeof(Speech.SpeechStateHandler), typeof(SpeechEngine.SpeechRecognitionEngine),
                typeof(AudioSource), typeof(ControllerVoices.ControllerCharacterManager), typeof(ServerCommunicator), typeof(MetarDownloader),
                typeof(FlightPlanningUtilities), typeof(CPDLCSystem.CPDLC_Server), typeof(CPDLCSystem.CPDLC_Relay), typeof(RalroFen.RalroFen) })
                Part(t);
            var character = Asset<ControllerVoices.ControllerCharacter>("character");
            var set = Asset<ControllerVoices.ControllerCharacterSet>("set");
            set.Controllers.Add(character);
            set.AccentAreaCodes.Add("EG");
            Wire.Set(Part<AccentLookup>(), "accentMap", new Texture2D(360, 180));
            Wire.Set(Part<ControllerVoices.ControllerCharacterManager>(), "characterSets", new List<ControllerVoices.ControllerCharacterSet> { set });
            Asset<VoiceQualityValue>("controllerVoiceQuality").speechVoiceQuality = SpeechEngine.SpeechGenerator.SpeechVoiceQuality.Off;
            Value("voicesEnabledSetting", true);
            foreach (var w in "Alfa Bravo Charlie Delta Echo Foxtrot Golf Hotel India Juliett Kilo Lima Mike November Oscar Papa Quebec Romeo Sierra Tango Uniform Victor Whiskey Xray Yankee Zulu".Split(' '))
                Data.PhoneticAlphabet.Alphabet.Add(w.Substring(0, 1), w);
            ((List<RalroFen.LLMControllerPersonalityPromptPool.LLMPersonalityPrompt>)Wire.Get(Data.LLMControllerPersonalityPromptPool, "personalityPrompts")).Add(new RalroFen.LLMControllerPersonalityPromptPool.LLMPersonalityPrompt());
            Data.AutoRespondCharacterSet.AutoRespondCharacters.Add(new ControllerVoices.AutoRespondCharacterSet.AutoRespondCharacter { character = character });
            Value("AutoRespond", false);
            Value("ApplicationReady", true);
            Value("AutoTuneRadio", true);
            Wire.Set(Part<SpeechEngine.SpeechGenerator>(), "staticClips", Enumerable.Range(0, 7).Select(i => AudioClip.Create("static" + i, 800, 1, 8000, false)).ToList());
            var list = new List<FrequencyManager.ControllerFrequency>();
            foreach (var (frequency, tasks) in controllers)
            {
                var prefab = PlayerLoop.CreatePrefab(frequency.ToString(), typeof(ControllerAI), typeof(ControllerAICommunicator));
                Wire.Set(prefab.GetComponent<ControllerAI>(), "aiTasks", tasks.Concat(Common).Select(t => (AITaskBase)ScriptableObject.CreateInstance(t)).ToList());
                list.Add(new FrequencyManager.ControllerFrequency(frequency, Prefab<ControllerAI>(prefab)));
            }
            Wire.Set(Part<FrequencyManager>(), "controllerAIs", list);
            Asset<LogEvent>("onLogCommunication").OnEvent += (text, type, toPlayer) => Log.Add(type + ": " + text);
            Wire.Set(Part<AirportLoader>(), "airportInstancePrefab", Prefab<AirportInstance>(PlayerLoop.CreatePrefab("AirportInstance", typeof(AirportInstance))));
            Wire.Set(Part<ObjectLoader>(), "playerAircraftPrefab", Prefab<PlayerAircraft>(PlayerLoop.CreatePrefab("Player", typeof(PlayerAircraft), typeof(PlayerActionController))));
            Wire.Set(Part<ObjectLoader>(), "simbriefDownloaderPrefab", Prefab<SimbriefDownloader>(PlayerLoop.CreatePrefab("SimbriefDownloader", typeof(SimbriefDownloader))));
            foreach (var c in parts.Values.ToList()) Fill(c);
            foreach (var go in made) go.SetActive(true);
            TestScene.Frames(2);
            Part<ServerCommunicator>().ConnectToSimConnectWS();
            Check(Wire.Wait(() => Part<ServerCommunicator>().IsConnected));
            Asset<VoidEvent>("onLoadObjects").Invoke();
            Data.SimbriefId.SetValue("123456");
            Asset<VoidEvent>("onLoadSimbriefDownloader").Invoke();
            Check(Wire.Wait(() => Asset<BoolValue>("isFlightplanDownloaded").Value));
            Player = Data.PlayerData.playerAircraft;
            Airport = Data.AirportData.ReturnAirportByIcao("EGKK");
            Data.PlayerData.SetPlayerWorldCoord(Airport.gates[0].WorldCoord);
        }

        T Prefab<T>(GameObject prefab) where T : Component
        {
            foreach (var c in prefab.GetComponents<MonoBehaviour>()) Fill(c, 0, prefab);
            return prefab.GetComponent<T>();
        }

        // Without the simulator, a controller's auto-tune goes out on the event the player's radio tunes by.
        protected override string Key(string key) => key.Replace("ontrytuneradio", "ontrytunefrequency");

        protected override void Fill(object o, int depth = 0, GameObject owner = null)
        {
            for (var t = o.GetType(); t != null && t.Assembly != typeof(Object).Assembly && depth < 4; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField)) || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    var v = f.GetValue(o);
                    var ft = f.FieldType;
                    if (v == null && ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) f.SetValue(o, Activator.CreateInstance(ft));
                    if (v == null && ft == typeof(string)) f.SetValue(o, "");
                    if (ft.IsClass && ft.IsSerializable && ft != typeof(string) && !ft.IsArray && !ft.IsGenericType && !typeof(Object).IsAssignableFrom(ft) && !ft.IsAbstract)
                    {
                        // Unity makes every serialized plain class, calling its constructor only when it has one without parameters.
                        if (v == null) f.SetValue(o, v = ft.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(ft) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(ft));
                        Fill(v, depth + 1, owner);
                        continue;
                    }
                    if (v != null && !(v is Object uo && !uo) || ft.IsAbstract) continue;
                    // A prefab the code instantiates: an object outside the scene holding the component.
                    if (f.Name.Contains("refab") && typeof(Component).IsAssignableFrom(ft)) f.SetValue(o, Prefab<Component>(PlayerLoop.CreatePrefab(f.Name, ft)).GetComponent(ft));
                    if (f.Name.Contains("refab") && ft == typeof(GameObject)) f.SetValue(o, PlayerLoop.CreatePrefab(f.Name));
                    if (f.Name.Contains("refab") || ft == typeof(GameObject)) continue;
                    if (typeof(ScriptableObject).IsAssignableFrom(ft)) f.SetValue(o, Asset(ft, f.Name));
                    else if (typeof(Component).IsAssignableFrom(ft) && owner != null)
                    {
                        // A prefab's references are its own components (engine parts; the airport's instance holds its controllers).
                        var c = owner.GetComponent(ft);
                        if (c == null && (owner.name == "AirportInstance" || ft.Assembly == typeof(Object).Assembly)) Fill(c = owner.AddComponent(ft), 0, owner);
                        f.SetValue(o, c);
                    }
                    else if (typeof(Component).IsAssignableFrom(ft)) f.SetValue(o, parts.Values.FirstOrDefault(ft.IsInstanceOfType));
                    else if (typeof(Object).IsAssignableFrom(ft) && ft.GetConstructor(Type.EmptyTypes) != null) f.SetValue(o, Activator.CreateInstance(ft));
                }
            // A data asset holds what its editor loader reads from the raw data files.
            var load = o is ScriptableObject ? o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).FirstOrDefault(m => m.Name.StartsWith("Load") && m.Name.EndsWith("DB") && m.GetParameters().Length == 0) : null;
            if (load != null)
            {
                load.Invoke(o, null);
                o.GetType().GetMethod("OnValidate", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(o, null);
            }
        }

        // The pilot types a call; true once the controller has answered it (or the frames ran out).
        public bool Say(string text, Func<bool> answered, int frames = 600)
        {
            // The pilot talks once the microphone is free and the controller waits for him (or is not in an exchange).
            TestScene.RunUntil(() => Data.SpeechState.State == Speech.SpeechInputState.MicReady && (Player.TunedControllerAI.State == ControllerAI.AIState.Evaluating
                || Wire.Get(Player.TunedControllerAI.StateMachine, "stateMachine") is PilotSpeakState));
            text ??= Reply;
            Log.Add("PILOT " + text);
            mark = Log.Count;
            Data.SpeechTranscription.PostTranscription(text, StringUtilities.ReturnWordsInStringAsList(text), false);
            return TestScene.RunUntil(answered, frames);
        }

        // The pilot calls; the controller's next words hold the expected part.
        public void Call(string pilot, string atc) => Check(Say(pilot, () => Atc(atc)));

        // The pilot reads back (as offered, by default) or calls, and the exchange ends.
        public void ReadBack(string pilot = null)
        {
            var ai = Player.TunedControllerAI;
            Check(Say(pilot, () => ai.State == ControllerAI.AIState.Evaluating && ai.PendingRequests.Count == 0));
        }

        public bool Tuned(Frequency f) => TestScene.RunUntil(() => Player.TunedControllerAI?.CommDetails.frequency == f);

        // Where the simulator reports the aircraft in flight, squawking as cleared.
        public void Fly(double lat, double lon, float feet, float heading)
        {
            var pd = Data.PlayerData;
            pd.isOnGround = false;
            pd.altitude = pd.pressureAltitude = feet;
            pd.airspeedKnots = pd.groundVelocity = 180;
            pd.trueHeading = pd.magneticHeading = heading;
            pd.transponderValue = Player.FlightPlan.squawkCode;
            pd.SetPlayerWorldCoord(new WorldCoordinate(lat, lon));
        }

        // What the action menu offers the pilot to read back.
        public string Reply => Data.ActionStack.ResponseActions.FirstOrDefault()?.transmission.ReturnRandomPhrase().speak ?? "";

        public void Tune(string frequency)
        {
            Data.PlayerData.SetComm1(frequency);
            TestScene.Frames(2);
        }

        // The controller has said this since the pilot last spoke.
        public bool Atc(string part) => Log.Skip(mark).Any(l => l.StartsWith("ATC") && l.Contains(part));

        public void Check(bool ok)
        {
            if (!ok) Assert.Fail(string.Join("\n", Log) + "\noffered: " + string.Join("|", Data.ActionStack.ResponseActions.Concat(Data.ActionStack.RequestActions).Select(a => a.actionName)));
        }
    }

    static readonly Type[] Common = { typeof(RadioCheckRequestListener), typeof(AircraftPirepListener),
        typeof(ExtrasRequestListener), typeof(SystemListener), typeof(AcknowledgmentListener) };
    static readonly Type[] Tower = { typeof(TowerDepartureRequestHandlerListener), typeof(TowerTakeoffHandler), typeof(TowerArrivalRequestListener),
        typeof(TowerLandingHandlerListener), typeof(WindCheckRequestListener) };
    static readonly Type[] Departure = { typeof(CenterWithYouListener), typeof(CenterRadarContact), typeof(TraconRadarContact), typeof(CenterHandoff), typeof(AITasking.Center.CenterClimbHandler),
        typeof(AircraftPathHandler), typeof(AircraftSpeedHandler), typeof(AircraftVectoringHandler), typeof(FlightChangeRequestListener), typeof(AircraftApproachHandler),
        typeof(AircraftDescentHandlerListener) };
    static readonly Type[] Delivery = { typeof(IfrCleranceRequestListener) };
    static readonly Type[] Ground = { typeof(GroundPushbackRequestHandlerListener), typeof(GroundTaxiDepartureRequestsListener), typeof(GroundRunwayCrossingClerance),
        typeof(GroundTaxiSituationHandler), typeof(GroundToTowerHandoff), typeof(GroundTaxiArrivalRequestsListener), typeof(WindCheckRequestListener) };

    [Fact]
    public void J16_RadioCheckWindCheckAndEmergencyAreAnswered()
    {
        var rig = new Rig((Frequency.Ground, Ground));
        rig.Tune("121.800");
        rig.Call("Gatwick ground, easy 8401, radio check", "EASY 8401, re");
        // Without the callsign the controller answers whoever called.
        rig.Call("Gatwick ground, radio check", "Aircraft calling for radio check");
        rig.Call("easy 8401, wind check", "Wind 240 degrees, 12 knots");
        rig.Call("mayday mayday mayday, easy 8401, engine failure", "EASY 8401, emergency calls");
    }

    // The ground part of an IFR departure from EGKK: clearance, pushback, taxi, each read back as the action menu offers it (after a
    // wrong readback first, when asked); ends on the tower frequency at the holding point.
    static void Taxi(Rig rig, bool wrongFirst)
    {
        rig.Tune("121.955");
        rig.Call("Gatwick delivery, easy 8401, request IFR clearance to Jersey", "cleared to Jersey");
        if (wrongFirst) rig.Call("cleared to Jersey, easy 8401", "Negative");
        rig.Call(null, "readback correct");
        if (wrongFirst) rig.Call("ground 121.5, easy 8401", "Negative, ground on 121.8.");
        rig.ReadBack();
        rig.Check(rig.Tuned(Frequency.Ground));
        rig.Call("Gatwick ground, easy 8401, request pushback and start", "approved");
        rig.ReadBack();
        rig.Call("easy 8401, request taxi", "taxi to holding point");
        if (wrongFirst) rig.Call("taxi, easy 8401", "Negative");
        rig.ReadBack();
        rig.Data.PlayerData.SetPlayerWorldCoord(rig.Player.AircraftStateFlags.finalTaxiPoint.WorldCoord);
        rig.Check(TestScene.RunUntil(() => rig.Atc("contact Gatwick Tower 124.225")));
        if (wrongFirst) rig.Call("tower 124.5, easy 8401", "Negative, tower on 124.225.");
        rig.ReadBack();
        rig.Check(rig.Tuned(Frequency.Tower));
    }

    [Fact]
    public void J13_IfrGroundClearancePushTaxiAndHandoffToTower()
    {
        var rig = new Rig((Frequency.Clearance, Delivery), (Frequency.Ground, Ground), (Frequency.Tower, Tower));
        Taxi(rig, true);
    }

    [Fact]
    public void J14_IfrTakeoffAndDeparture()
    {
        var rig = new Rig((Frequency.Clearance, Delivery), (Frequency.Ground, Ground), (Frequency.Tower, Tower), (Frequency.ApproachDeparture, Departure),
            (Frequency.Center, Departure));
        Taxi(rig, false);
        rig.Call("Gatwick tower, easy 8401, ready for departure", "runway 26L");
        rig.ReadBack();
        // The simulator reports the climb-out west of the field, squawking as cleared.
        rig.Fly(51.14, -0.30, 2500, 258);
        rig.Check(TestScene.RunUntil(() => rig.Atc("contact")));
        rig.ReadBack();
        rig.Check(rig.Tuned(Frequency.ApproachDeparture));
        // The departure unit identifies the aircraft and climbs it, then hands it to the center.
        rig.Call("Gatwick director, easy 8401, with you passing 2500", "identified, climb FL100");
        rig.ReadBack();
        rig.Check(TestScene.RunUntil(() => rig.Atc("contact London Control")));
        rig.ReadBack();
        rig.Check(rig.Tuned(Frequency.Center));
        rig.Call("London control, easy 8401, passing 5000", "continue climb to FL100");
        rig.ReadBack();
        rig.Call("easy 8401, request direct SAM", "confirm direct to SAM");
        rig.Call(null, "cleared direct to SAM");
        rig.ReadBack();
        // Flying south-west the level must be even.
        rig.Call("easy 8401, request new altitude flight level 230", "pick an even altitude");
        rig.Call("flight level 240, easy 8401", "new cruise altitude FL240");
        Assert.Equal("24000", rig.Player.FlightPlan.planCruiseLevelFeet);
    }

    [Fact]
    public void J15_IfrArrival()
    {
        var rig = new Rig((Frequency.Center, Departure), (Frequency.ApproachDeparture, Departure), (Frequency.Tower, Tower), (Frequency.Ground, Ground));
        rig.Fly(49.7, -1.6, 19000, 225);
        rig.Tune("125.200");
        rig.ReadBack("Jersey control, easy 8401, with you FL190");
        rig.Check(TestScene.RunUntil(() => rig.Atc("identified")));
        rig.Call("easy 8401, ready for descent", "descend");
        rig.ReadBack();
        rig.Fly(49.35, -1.85, 8000, 225);
        rig.Check(TestScene.RunUntil(() => rig.Atc("contact"), 1500));
        rig.ReadBack();
        rig.Check(rig.Tuned(Frequency.ApproachDeparture));
        // The approach unit takes over with the approach to expect.
        rig.Check(TestScene.RunUntil(() => rig.Atc("expect the ILS approach runway 26"), 1500));
        rig.ReadBack();
        // On the ILS: cleared for it, the pilot reports established and is handed to the tower, which clears the landing.
        rig.Fly(49.215, -2.07, 2000, 257);
        rig.Check(TestScene.RunUntil(() => rig.Atc("cleared ILS approach runway 26"), 1500));
        rig.ReadBack();
        rig.Call("easy 8401, established ILS runway 26", "contact Jersey Tower 119.455");
        // With auto-respond on, the pilot reads back and, once tuned to the tower, announces himself.
        rig.Value("AutoRespond", true);
        rig.Check(TestScene.RunUntil(() => rig.Atc("cleared to land"), 3000) && rig.Log.Contains("Player: Jersey Tower, EASY 8401, ILS approach runway 26."));
        rig.Value("AutoRespond", false);
        rig.ReadBack();
        // Touchdown and roll-out, then off the runway: the tower has the aircraft vacate and hands it to ground.
        var pd = rig.Data.PlayerData;
        var jersey = rig.Data.AirportData.ReturnAirportByIcao("EGJJ");
        pd.isOnGround = true;
        pd.altitude = pd.pressureAltitude = jersey.elevationFeet;
        pd.groundVelocity = pd.airspeedKnots = 40;
        pd.SetPlayerWorldCoord(jersey.WorldCoord);
        rig.Check(TestScene.RunUntil(() => rig.Atc("exit")));
        rig.ReadBack();
        pd.groundVelocity = pd.airspeedKnots = 10;
        pd.SetPlayerWorldCoord(jersey.gates[0].WorldCoord);
        rig.Check(TestScene.RunUntil(() => rig.Atc("121.905")));
        rig.ReadBack();
        rig.Check(rig.Tuned(Frequency.Ground));
        rig.Call("Jersey ground, easy 8401, request taxi to the gate", "say parking");
        rig.Call(null, "taxi");
        rig.ReadBack();
    }

    [Fact]
    public void CallWithoutCallsignIsAskedForIt()
    {
        var rig = new Rig((Frequency.Clearance, Delivery));
        rig.Tune("121.955");
        rig.Call("Gatwick delivery, request IFR clearance to Jersey", "Aircraft calling for clearance, say callsign.");
        rig.Call("easy 8401", "EASY 8401, Gatwick Delivery");
        rig.Check(rig.Atc("cleared to Jersey"));
    }

    [Fact]
    public void TunedFrequencyPicksItsController()
    {
        var rig = new Rig((Frequency.Clearance, Delivery), (Frequency.Ground, Ground), (Frequency.Center, Departure));
        rig.Tune("121.955");
        var delivery = rig.Player.TunedControllerAI;
        Assert.Equal(("Gatwick Delivery", Frequency.Clearance), (delivery.CommDetails.commName, delivery.CommDetails.frequency));
        rig.Tune("121.800");
        Assert.Equal(Frequency.Ground, rig.Player.TunedControllerAI.CommDetails.frequency);
        Assert.False(delivery.IsPlayerRegistered);
        rig.Tune("121.955");
        Assert.Same(delivery, rig.Player.TunedControllerAI);
        rig.Tune("118.000");
        Assert.Null(rig.Player.TunedControllerAI);
        rig.Fly(50.5, -0.5, 19000, 225);
        rig.Tune("127.430");
        Assert.True(rig.Player.TunedControllerAI.IsCenter);
        Assert.Equal("London Control", rig.Player.TunedControllerAI.CommDetails.commName);
    }
}
