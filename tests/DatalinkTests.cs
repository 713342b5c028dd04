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

    // J27: the flight computer's datalink goes through the local relay: a downlink is queued for the station with its header
    // read, an uplink is handed out once to the aircraft it is for, and ACARS answers METARs of the plan's airports.
    [Fact]
    public void RelayCarriesDownlinksUplinksAndMetars()
    {
        Wire.Reset();
        var commonData = Wire.Asset<CommonData>();
        commonData.AirportData.AddAirport(new Airport { icaoId = "EGKK", name = "Gatwick", metar = "EGKK 011200Z 25008KT 9999 FEW030 18/10 Q1013" });
        var relay = Wire.Make<CPDLC_Relay>();
        relay.StartServer();
        try
        {
            Assert.Equal("ok", Get("/connect.html?from=gst01&to=EGKK&type=cpdlc&packet=/data2/7//y/request logon", out _));
            CPDLCMessage.Message down = Assert.Single(relay.GetCPDLCMessagesFromStation("GST01"));
            Assert.Equal((7, "REQUEST LOGON", CPDLCHeader.ResponseRequired.Y), (down.ID, down.content, down.header.ResponseCode));

            relay.AddCPDLCMessage(new CPDLCMessage.Message("EGKK", "GST01", CPDLCMessage.MESSAGE_TYPE.CPDLC, "logon accepted",
                new CPDLCHeader("7", CPDLCHeader.ResponseRequired.NE)));
            string poll = Get("/connect.html?from=GST01&to=EGKK&type=POLL", out _);
            Assert.Matches(@"^ok \{EGKK cpdlc \{/data2/\d+/7/NE/LOGON ACCEPTED\}\}\n$", poll);
            Assert.Equal("ok", Get("/connect.html?from=GST01&to=EGKK&type=POLL", out _).Trim());

            Assert.Equal(commonData.AirportData.Airports[0].metar, Get("/acars/metar/egkk", out int ok));
            Assert.Equal("no_airport_found", Get("/acars/metar/LFPG", out int missing));
            Assert.Equal((200, 404), (ok, missing));
            Get("/connect.html?from=GST01&to=EGKK&type=SELCAL", out int bad);
            Assert.Equal(400, bad);
        }
        finally { relay.StopServer(); }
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
                while (ws.State == WebSocketState.Open)
                {
                    var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                    if (r.MessageType != WebSocketMessageType.Close) Got.Enqueue(Encoding.UTF8.GetString(buffer, 0, r.Count));
                }
            });
        }

        public void Send(string text) => ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

        public string WaitFor(string prefix) =>
            Wire.Wait(() => Got.Any(m => m.StartsWith(prefix))) ? Got.First(m => m.StartsWith(prefix)) : null;

        public void Dispose() => ws.Abort();
    }

    // J28: the companion toolbar connects to the program's websocket server, gets the current state at once, and drives the
    // program: its heartbeat is answered, a toggle reaches the program's setting event, and the radio log reaches it.
    [Fact]
    public void ToolbarGetsStateAndDrivesProgram()
    {
        Wire.Reset();
        var commonData = Wire.Asset<CommonData>();
        commonData.AutoTuneRadio.SetValue(true);
        var kk = new Airport { icaoId = "EGKK", isPlayerAirport = true, atisInformationLetter = "C", atis = new AirportATIS("GATWICK INFORMATION CHARLIE", "") };
        commonData.AirportData.AddAirport(kk);
        var toolbar = Wire.Make<ToolbarServer>();
        bool? autoRespond = null;
        Wire.Asset<BoolEvent>("onSetAutoRespondToggle").OnEvent += v => autoRespond = v;
        Assert.True(Wire.Wait(() => toolbar.IsToolbarServerRunning));
        try
        {
            using var client = new Client("ws://127.0.0.1:41716/");
            Assert.Equal("AutoTune: true", client.WaitFor("AutoTune:"));
            Assert.Equal("Facility: Nothing Tuned", client.WaitFor("Facility:"));
            Assert.Equal("DATIS: EGKK|C|GATWICK INFORMATION CHARLIE", client.WaitFor("DATIS:"));

            client.Send("ping");
            Assert.NotNull(client.WaitFor("Pong:"));
            client.Send("set_autorespond:TRUE");
            Assert.True(Wire.Wait(() => autoRespond == true));
            toolbar.AddLogMessage("ATC", "GST01 contact tower", false);
            Assert.Equal("ATCTraffic: GST01 contact tower", client.WaitFor("ATCTraffic:"));
        }
        finally { UnityEngine.Object.DestroyImmediate(toolbar.gameObject); }
    }
}
