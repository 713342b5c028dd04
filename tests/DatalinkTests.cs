using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CPDLCSystem;
using UnityEngine;
using Xunit;

public class DatalinkTests
{
    static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    static string Get(string path, out int status)
    {
        var task = http.GetAsync("http://localhost:57700" + path);
        Wire.Wait(() => task.IsCompleted, 15);   // the relay answers in the frames, as real time passes
        status = (int)task.Result.StatusCode;
        return task.Result.Content.ReadAsStringAsync().Result;
    }

    // A CPDLC packet carries "/data2/{min}/{mrn}/{response}/" before its text: the message number becomes the message's id and the
    // header is cut from the text, a telex has none; a predeparture clearance request is read word by word; replies, standbys
    // and the requests that need a logon are told apart by their words.
    [Fact]
    public void DatalinkMessagesAreRead()
    {
        Wire.Reset();
        Wire.Make<CPDLC_Relay>();
        var climb = new CPDLCMessage.Message("GST01", "EGTT", CPDLCMessage.MESSAGE_TYPE.CPDLC, "/DATA2/12/7/WU/REQUEST CLIMB TO FL350");
        climb.parseCPDLCHeadersIntoMessage();
        Assert.Equal((12, "7", CPDLCHeader.ResponseRequired.WU, "REQUEST CLIMB TO FL350"), (climb.ID, climb.header.MRN, climb.header.ResponseCode, climb.ReturnMessageWithoutCPDLCHeader()));
        var telex = new CPDLCMessage.Message("GST01", "EGTT", CPDLCMessage.MESSAGE_TYPE.TELEX, "/DATA2/13//N/HELLO");
        telex.parseCPDLCHeadersIntoMessage();
        Assert.Null(telex.header);
        var wilco = new CPDLCMessage.Message("GST01", "EGTT", CPDLCMessage.MESSAGE_TYPE.CPDLC, "/data2/14/12/N/WILCO");   // as the flight computer sends it
        wilco.parseCPDLCHeadersIntoMessage();
        Assert.Equal(("12", "WILCO"), (wilco.header.MRN, wilco.ReturnMessageWithoutCPDLCHeader()));

        var pdc = CPDLCMessage.ParseClearance("REQUEST PREDEP CLEARANCE GST01 B738 TO EGJJ AT EGKK STAND 14 ATIS C");
        Assert.Equal(("GST01", "B738", "EGJJ", "EGKK", "14", "C"), (pdc.Callsign, pdc.AircraftType, pdc.Destination, pdc.Departure, pdc.StandNumber, pdc.AtisInformation));

        bool[] Kinds(string text)
        {
            var m = new CPDLCMessage.Message("GST01", "EGTT", CPDLCMessage.MESSAGE_TYPE.CPDLC, text);
            return new[] { m.IsAMessageResponse(), m.IsAStandbyResponse(), m.IsAConfirmationResponse(), m.IsARejectionResponse(), m.IsALogonRelatedMessage(), m.IsAMessageThatRequiresLogin() };
        }
        Assert.Equal(new[] { true, false, true, false, false, false }, Kinds("WILCO"));
        Assert.Equal(new[] { true, false, false, true, false, false }, Kinds("UNABLE"));
        Assert.Equal(new[] { false, true, false, false, false, false }, Kinds("STBY"));
        Assert.Equal(new[] { false, false, false, false, true, false }, Kinds("REQUEST LOGON"));
        Assert.Equal(new[] { false, false, false, false, false, true }, Kinds("REQUEST DIRECT TO LAM"));
        Assert.Equal(new[] { false, false, false, false, false, false }, Kinds("REQUEST WEATHER DEVIATION NORTH"));
    }

    // The station answers what the pilot sends to the airport the aircraft is at, after a controller's delay: a request it cannot
    // handle gets a reply quoting it, a request that needs a logon is dropped unanswered, and a logon to an airport is refused.
    [Fact]
    public void StationAnswersDropsAndRefusesDownlinks()
    {
        Wire.Reset();
        var commonData = Wire.Asset<CommonData>();
        foreach (var (icao, lon) in new[] { ("EGKK", -0.19), ("EHAM", 4.76) })
            commonData.AirportData.AddAirport(new Airport { icaoId = icao, name = icao, latitude = 51.5, longitude = lon, region = Phraseology.ICAO });
        var relay = Wire.Make<CPDLC_Relay>();
        var player = Wire.Make<PlayerAircraft>();
        player.FlightPlan.planCallsign = "GST01";
        (player.FlightPlan.planDepartureIcao, player.FlightPlan.planDestinationIcao) = ("EGKK", "EHAM");
        Wire.Make<CPDLC_Server>();
        commonData.IsFlightplanDownloaded.SetValue(true);
        commonData.ApplicationReady.SetValue(true);
        var log = new List<string>();
        Wire.Asset<LogEvent>().OnEvent += (text, type, toPlayer) => log.Add(type + ":" + text);
        TestScene.Frames(2);   // the station starts with an empty relay

        var hello = new CPDLCMessage.Message("GST01", "EGKK", CPDLCMessage.MESSAGE_TYPE.CPDLC, "WHEN CAN WE EXPECT LOWER");
        relay.AddCPDLCMessage(hello);
        foreach (string text in new[] { "REQUEST DIRECT TO LAM", "REQUEST LOGON" })
            relay.AddCPDLCMessage(new CPDLCMessage.Message("GST01", "EGKK", CPDLCMessage.MESSAGE_TYPE.CPDLC, text));

        Assert.True(Wire.Wait(() => relay.GetCPDLCMessagesFromStation("EGKK").Length == 1));
        CPDLCMessage.Message reply = relay.GetCPDLCMessagesForStation("GST01")[0];
        Assert.Equal(("NO MESSAGE HANDLING AVAILABLE FOR THIS REQUEST", hello.ID.ToString()), (reply.content, reply.header.MRN));
        Assert.Equal(new[] { "CPDLC_Pilot:WHEN CAN WE EXPECT LOWER", "CPDLC_ATC:NO MESSAGE HANDLING AVAILABLE FOR THIS REQUEST" }, log);
        Assert.Empty(relay.GetCPDLCMessagesFromStation("GST01"));
    }

    // A predeparture clearance lists the SID's transition in its info box; a SID flown without one lists it empty (null text
    // threw there, and the station never answered again).
    [Fact]
    public void SidWithoutTransitionIsListedEmpty()
    {
        Wire.Reset();
        var sid = new ProcedureRoute("EGKK", new TextSpeakPhrase("MID1X"), string.Empty, new List<Waypoint>(), Wire.Asset<CommonData>(), true);
        var item = Wire.Make<UI.InfoBoxItem>();
        var info = new GameObject("info").AddComponent<TMPro.TextMeshProUGUI>();
        Wire.Set(item, "titleText", new GameObject("title").AddComponent<TMPro.TextMeshProUGUI>());
        Wire.Set(item, "infoText", info);
        Wire.Set(item, "backgroundImage", new GameObject("background").AddComponent<UnityEngine.UI.Image>());
        item.Sync("Transition", sid.TransitionName.text, 1, 1);
        Assert.Equal("", info.text);
    }

    /// <summary>A websocket client of a local server: what it has received, in order.</summary>
    internal sealed class Client : IDisposable
    {
        readonly ClientWebSocket ws = new ClientWebSocket();
        public readonly ConcurrentQueue<string> Got = new ConcurrentQueue<string>();

        public Client(string url)
        {
            var open = ws.ConnectAsync(new Uri(url), CancellationToken.None);
            Assert.True(Wire.Wait(() => open.IsCompleted) && ws.State == WebSocketState.Open);
            Task.Run(async () =>
            {
                var buffer = new byte[1 << 16];
                var message = new System.IO.MemoryStream();
                while (ws.State == WebSocketState.Open)
                {
                    var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;   // a long message comes in frames
                    if (r.MessageType != WebSocketMessageType.Close) Got.Enqueue(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                }
            });
        }

        public void Send(string text) => ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

        public string WaitFor(string prefix) =>
            Wire.Wait(() => Got.Any(m => m.StartsWith(prefix))) ? Got.First(m => m.StartsWith(prefix)) : null;

        public void Dispose() => ws.Abort();
    }
}

/// <summary>J27, J28, J29: the flight's outside clients at the gate - the flight computer's datalink through the local relay, the companion
/// toolbar on its websocket server and a traffic-map viewer; then, airborne, the airspace the toolbar lists.</summary>
[TestCaseOrderer("InOrder", "Tests")]
public class DatalinkFlightTests : IClassFixture<ProgramFlight>
{
    static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    readonly ProgramFlight flight;

    public DatalinkFlightTests(ProgramFlight flight)
    {
        this.flight = flight;
        flight.Pace = 5;
    }

    // The flight computer's request to the relay, as its datalink client sends it.
    string Relay(string type, string packet = "")
    {
        var task = http.GetStringAsync($"http://localhost:57700/connect.html?from={flight.Player.FlightPlan.planCallsign}&to=EGKK&type={type}&packet={Uri.EscapeDataString(packet)}");
        flight.Until(() => task.IsCompleted, 10);
        return task.Result;
    }

    // J27: the pilot asks for a predeparture clearance by datalink; the station at the airport sends the plan's clearance after a
    // controller's delay, and the pilot's WILCO to that uplink clears the flight.
    [Fact]
    public void Predeparture_clearance_by_datalink_and_its_wilco_clear_the_flight()
    {
        var plan = flight.Player.FlightPlan;
        Assert.Equal("ok", Relay("telex", $"REQUEST PREDEP CLEARANCE {plan.planCallsign} {plan.planAircraftType} TO EGJJ AT EGKK STAND 2 ATIS A"));
        string uplink = "";
        flight.Check(flight.Until(() => (uplink = Relay("poll")).Contains("CLRD"), 40));   // after the controller's delay
        var clearance = System.Text.RegularExpressions.Regex.Match(uplink, @"^ok \{EGKK cpdlc \{/data2/(\d+)/\d*/WU/CLRD TO @EGJJ@ RWY @26L@ DEP @MID1X@ .*SQUAWK @(\d{4})@");
        Assert.True(clearance.Success, uplink);
        Assert.False(flight.Player.AircraftStateFlags.hasIfrClearance);

        Assert.Equal("ok", Relay("cpdlc", $"/data2/1/{clearance.Groups[1].Value}/N/WILCO"));
        flight.Check(flight.Until(() => flight.Player.AircraftStateFlags.hasIfrClearance, 20));
        Assert.Equal(clearance.Groups[2].Value, flight.Player.AircraftStateFlags.assignedSquawk.ToString());
        Assert.Contains("CPDLC_ATC: CLRD TO EGJJ RWY 26L DEP MID1X", string.Join("\n", flight.Log));
    }

    // J28: the companion toolbar gets the flight's state on connecting, tunes COM1 in the simulator, and chooses an action that the
    // tuned controller answers on its log; a traffic-map viewer gets the player's aircraft.
    [Fact]
    public void Toolbar_tunes_and_acts_and_the_traffic_map_shows_the_player()
    {
        using var toolbar = new DatalinkTests.Client("ws://127.0.0.1:41716/");
        flight.Check(toolbar.WaitFor("Facility:") != null);
        Assert.StartsWith("DATIS: EGKK|" + flight.Data.AirportData.ReturnAirportByIcao("EGKK").atisInformationLetter + "|EGKK ATIS", toolbar.WaitFor("DATIS: EGKK"));

        toolbar.Send("set_frequency:121.800");
        flight.Check(flight.Until(() => toolbar.Got.Contains("Facility: Gatwick Ground|121.800")));
        Assert.Equal("121.800", flight.Data.PlayerData.comm1Value);   // as the simulator reports its radio back
        flight.Mark();
        toolbar.Send("set_action:Radio Check");
        flight.Check(flight.Until(() => flight.Atc("EASY 8401") && toolbar.Got.Contains(flight.Log.Last(l => l.StartsWith("ATC: ")))));
        toolbar.Send("set_autotune:true");   // the ATC screen's auto-tune switch, as the toolbar sets it
        flight.Check(flight.Until(() => flight.Data.AutoTuneRadio.Value));
        toolbar.Send("set_autotune:false");

        using var map = new DatalinkTests.Client("ws://127.0.0.1:41717/");
        var update = Newtonsoft.Json.Linq.JObject.Parse(map.WaitFor("{\"type\":\"aircraft-update\"") ?? "{}");
        var player = update["data"]?.FirstOrDefault(a => (bool)a["isPlayer"]);
        Assert.Equal(("EZY8401", "EGKK", "EGJJ", true), ((string)player?["callsign"], (string)player?["icaoFrom"], (string)player?["icaoTo"], (bool?)player?["onGround"] ?? false));
    }

    // J29: climbing away, the toolbar lists the centre that controls the en-route sector of the world database at the aircraft's
    // position, with its datalink logon code; tuned, it is the controller the player talks to.
    [Fact]
    public void Airborne_the_sector_centre_is_listed_with_its_logon_and_tunes()
    {
        using var toolbar = new DatalinkTests.Client("ws://127.0.0.1:41716/");
        flight.Sim(("latitude", "51.0"), ("longitude", "-0.9"), ("altitude_ft", "10000"), ("on_ground", "0"), ("airspeed_kt", "250"), ("heading_true", "250"));
        flight.Check(flight.Until(() => !flight.Data.PlayerData.isOnGround));
        toolbar.Send("frequencies");
        var listed = Newtonsoft.Json.Linq.JArray.Parse(toolbar.WaitFor("Frequencies: ")?.Substring("Frequencies: ".Length) ?? "[]");
        var centre = listed.FirstOrDefault(f => (string)f["frequencyType"] == "Center");
        Assert.Equal(("London Control", "127.430", "EGTT"), ((string)centre?["commName"], (string)centre?["frequencyValue"], (string)centre?["logonCode"]));

        toolbar.Send("set_frequency:127.430");
        flight.Check(flight.Until(() => flight.Player.TunedControllerAI?.CommDetails.commName == "London Control"));
    }
}
