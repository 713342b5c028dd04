using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using AICommunicationSystem;
using FrequencyManagement;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// The scene's radio parts for one airport (Gatwick ground, offering a radio check and answering free-form calls): common data, a VFR
/// player aircraft tuned to it, the controller, the speech state handler, the action controller, the speech engines (voices off),
/// the LLM controller and the given UI parts, with the few asset contents the code cannot do without.
/// </summary>
sealed class RadioRig : SceneRig
{
    public RadioRig(params Type[] ui)
    {
        TestScene.Clear();
        Data = Asset<CommonData>("commonData");
        Player = Part<PlayerAircraft>();
        foreach (var t in new[] { typeof(PlayerActionController), typeof(SpeechEngine.SpeechGenerator), typeof(Speech.SpeechStateHandler),
            typeof(ControllerVoices.ControllerCharacterManager), typeof(RalroFen.RalroFen), typeof(ToolbarServer), typeof(SpeechEngine.SpeechRecognitionEngine) }.Concat(ui))
            Part(t);
        var voice = Asset<ControllerVoices.ControllerCharacter>("c");
        Asset<ControllerVoices.ControllerCharacterSet>("set").Controllers.Add(voice);
        Data.AutoRespondCharacterSet.AutoRespondCharacters.Add(new ControllerVoices.AutoRespondCharacterSet.AutoRespondCharacter { character = voice });
        Asset<VoiceQualityValue>("controllerVoiceQuality").speechVoiceQuality = SpeechEngine.SpeechGenerator.SpeechVoiceQuality.Off;
        Wire.Set(Part<AccentLookup>(), "accentMap", new Texture2D(360, 180));
        Wire.Set(Data.LLMControllerPersonalityPromptPool, "personalityPrompts", new List<RalroFen.LLMControllerPersonalityPromptPool.LLMPersonalityPrompt>
            { new RalroFen.LLMControllerPersonalityPromptPool.LLMPersonalityPrompt { personalityPrompt = "Calm and brief." } });
        Wire.Set(Part<SpeechEngine.SpeechGenerator>(), "staticClips", Enumerable.Range(0, 6).Select(i => AudioClip.Create("static" + i, 100, 1, 8000, false)).ToList());
        Value("voicesEnabledSetting", true);
        Value("ApplicationReady", true);
        var prefab = PlayerLoop.CreatePrefab("Ground", typeof(ControllerAI), typeof(ControllerAICommunicator));
        var ai = prefab.GetComponent<ControllerAI>();
        Wire.Set(ai, "<StateMachine>k__BackingField", prefab.GetComponent<ControllerAICommunicator>());
        Wire.Set(prefab.GetComponent<ControllerAICommunicator>(), "atcAI", ai);
        Wire.Set(ai, "aiTasks", new List<AITaskBase> { ScriptableObject.CreateInstance<RadioCheckRequestListener>(), ScriptableObject.CreateInstance<SystemListener>() });
        Fill(ai);
        Wire.Set(Part<FrequencyManager>(), "controllerAIs", new List<FrequencyManager.ControllerFrequency> { new FrequencyManager.ControllerFrequency(Frequency.Ground, ai) });
        Asset<LogEvent>("onLogCommunication").OnEvent += (text, type, toPlayer) => Log.Add(type + ": " + text);
        var airport = JsonConvert.DeserializeObject<Airport>(@"{icaoId:'EGKK',name:'London Gatwick',latitude:51.148056,longitude:-0.190278,
            elevationFeet:202,transitionLevel:6000,hasGroundFrequency:true,runways:[],gates:[],comms:[{frequency:5,commValue:'121.800',commName:'GATWICK GROUND'}]}");
        airport.SetAreaCodeAndRegion();
        Data.AirportData.AddAirport(airport);
        Data.PlayerData.SetPlayerWorldCoord(airport.WorldCoord);
        foreach (var go in made) go.SetActive(true);
        TestScene.Frames(2);
        Player.FlightPlan.planCallsign = "BAW123";
        Player.AircraftData.SetFlightNumber("123");
        Player.AircraftData.SetCallsign("BAW", Data);
        Player.AircraftStateFlags.isVfr = true;
        Player.FlightPlan.planDepartureIcao = Player.FlightPlan.planDestinationIcao = "EGKK";
        Data.PlayerData.SetComm1("121.800");
        TestScene.Frames(2);
    }

    protected override string Key(string key) => key.Replace("submittedvalue", "submitted");

    protected override void Fill(object o, int depth = 0, GameObject owner = null)
    {
        for (var t = o.GetType(); t != null && t.Assembly != typeof(Object).Assembly && depth < 4; t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (!f.IsPublic && !f.IsDefined(typeof(SerializeField)) || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                var v = f.GetValue(o);
                if (v != null && !(v is Object uo && !uo)) continue;
                var ft = f.FieldType;
                // A GameObject or a UI part of a component is its own child object, named after the field.
                if (o is Component c && (ft == typeof(GameObject) || typeof(Component).IsAssignableFrom(ft) && ft.Assembly != typeof(PlayerAircraft).Assembly))
                {
                    var child = new GameObject(f.Name, ft == typeof(GameObject) ? Type.EmptyTypes : new[] { ft });
                    child.transform.SetParent(c.transform);
                    f.SetValue(o, ft == typeof(GameObject) ? child : child.GetComponent(ft));
                    if (ft != typeof(GameObject)) Fill(child.GetComponent(ft), depth + 1);
                    continue;
                }
                if (ft.IsAbstract || ft == typeof(GameObject) || ft.IsPrimitive) continue;
                if (typeof(ScriptableObject).IsAssignableFrom(ft)) f.SetValue(o, Asset(ft, f.Name));
                else if (typeof(Component).IsAssignableFrom(ft)) f.SetValue(o, Part(ft));
                else if (typeof(Object).IsAssignableFrom(ft) && ft.GetConstructor(Type.EmptyTypes) != null) f.SetValue(o, Activator.CreateInstance(ft));
                else if (ft.IsClass && ft.IsSerializable && ft != typeof(string) && !ft.IsArray && ft.GetConstructor(Type.EmptyTypes) != null)
                {
                    var n = Activator.CreateInstance(ft);
                    f.SetValue(o, n);
                    Fill(n, depth + 1);
                }
            }
    }

    public bool Atc(string part) => Log.Any(l => l.StartsWith("ATC") && l.Contains(part));

    // The controller has answered a radio check.
    public bool RadioChecked => Atc("5 by 5") || Atc("loud and clear") || Atc("readability 5");
}

/// <summary>
/// The program's services on this machine, where its settings point: the project's service stand-in signed in as a new user (no
/// answer given), or the given answer in its place, by the service a request names (request text, or the byte count of a
/// speech-to-text stream; null answers 404).
/// </summary>
sealed class LocalServices : IDisposable
{
    readonly HttpListener listener;
    readonly Func<string, string, string> answer;

    public LocalServices(Func<string, string, string> answer = null)
    {
        this.answer = answer;
        int port = TestScene.FreePort();
        string url = "http://127.0.0.1:" + port + "/";
        Environment.SetEnvironmentVariable("SERVER_URL", url);
        Environment.SetEnvironmentVariable(UnityEngine.Networking.UnityWebRequest.RedirectSetting, url.TrimEnd('/'));
        if (answer == null)
        {
            if (Environment.GetEnvironmentVariable("SERVICES_DATA_PATH") == null)
                Environment.SetEnvironmentVariable("SERVICES_DATA_PATH", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "speech-tests-" + Environment.ProcessId));
            listener = Services.Program.Start(port);
            using var http = new System.Net.Http.HttpClient();
            var user = new { user_name = "pilot" + Guid.NewGuid().ToString("N"), password = "secret", email = Guid.NewGuid() + "@example.com" };
            var signedIn = Newtonsoft.Json.Linq.JObject.Parse(http.PostAsync(url + "lm/api/v1/register_user",
                new System.Net.Http.StringContent(JsonConvert.SerializeObject(user))).Result.Content.ReadAsStringAsync().Result);
            MetarHandler.UpdateToken((string)signedIn["jwt_token"]);
            return;
        }
        listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        Task.Run(async () => { while (listener.IsListening) Handle(await listener.GetContextAsync()); });
    }

    async void Handle(HttpListenerContext c)
    {
        string service = c.Request.Headers["TALTAREX-Service"] ?? c.Request.Url.AbsolutePath;
        if (c.Request.IsWebSocketRequest)
        {
            var ws = (await c.AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[1 << 16];
            long bytes = 0;
            WebSocketReceiveResult r;
            while ((r = await ws.ReceiveAsync(buffer, default)).MessageType == WebSocketMessageType.Binary) bytes += r.Count;
            await ws.SendAsync(Encoding.UTF8.GetBytes(answer(service, bytes.ToString()) ?? ""), WebSocketMessageType.Text, true, default);
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
            return;
        }
        string reply = answer(service, new System.IO.StreamReader(c.Request.InputStream).ReadToEnd());
        c.Response.StatusCode = reply == null ? 404 : 200;
        if (reply != null) c.Response.OutputStream.Write(Encoding.UTF8.GetBytes(reply));
        c.Response.Close();
    }

    // A chat-completion envelope with the given message content.
    public static string Chat(object content) =>
        JsonConvert.SerializeObject(new { choices = new[] { new { finish_reason = "stop", message = new { role = "assistant", content = content as string ?? JsonConvert.SerializeObject(content) } } } });

    public void Dispose()
    {
        listener.Close();
        Environment.SetEnvironmentVariable("SERVER_URL", null);
        Environment.SetEnvironmentVariable(UnityEngine.Networking.UnityWebRequest.RedirectSetting, null);
    }
}

// J10, J11: the pilot heard through the microphone (push-to-talk, speech-to-text at the services stand-in), or typing and clicking
// on the ATC screen, on the flight at the gate.
[Collection(AtTheGate.Name)]
public class SpeechTests
{
    readonly ProgramFlight flight;
    public SpeechTests(ProgramFlight flight)
    {
        this.flight = flight;
        flight.Pace = 10;
        flight.Sim(("com1", "121.800"));
    }

    bool RadioChecked => flight.Atc("5 by 5") || flight.Atc("loud and clear") || flight.Atc("readability 5") || flight.Atc("confirm asking for radio check");

    // J10: held push-to-talk records the microphone, the stream is recognised and the words posted; the controller answers them.
    [Fact]
    public void J10_A_spoken_call_is_heard_and_answered()
    {
        // J32: the microphone test opened on the ATC screen returns to it, where push-to-talk is taken again
        flight.Click("microphoneTestButton");
        flight.Click("basePackageUpsellModal/cancelButton");   // the upsell opens once, off the ATC screen
        flight.Click("concludeTestButton");
        flight.Speak("easy eight four zero one, radio check");
        flight.Check(flight.Until(() => RadioChecked));
        Assert.Contains("radio", flight.Data.SpeechTranscription.LastTranscription.ToLowerInvariant());
    }

    // A call heard as nothing frees the microphone and draws no answer.
    [Fact]
    public void A_silent_call_frees_the_microphone()
    {
        System.IO.File.WriteAllBytes(ProgramFlight.Microphone, SaveWav.Save("silence", AudioClip.Create("silence", 16000, 1, 16000, false)));
        flight.Check(flight.Until(() => flight.RadioFree));
        flight.Mark();
        flight.Hold("<Joystick>/trigger", 1);
        flight.Frames(100);
        flight.Check(flight.Until(() => flight.RadioFree));
        Assert.False(flight.Atc(""), string.Join("\n", flight.Log));
    }

    // J11: the action menu offers the tuned controller's requests; a clicked entry and a typed call both reach it.
    [Fact]
    public void J11_Clicked_and_typed_calls_are_answered()
    {
        flight.Check(flight.Until(() => flight.RadioFree && flight.Actions.Contains("Radio Check")));
        Assert.Contains("Wind Check", flight.Actions);
        flight.Choose("Radio Check");
        flight.Check(flight.Until(() => RadioChecked));
        flight.Say("radio check");
        flight.Check(flight.Until(() => RadioChecked));
        Assert.Equal("Player: Radio check", flight.Log.Last(l => l.StartsWith("Player")));
    }
}

