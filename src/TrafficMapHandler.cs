/*
 * Publishes the simulated traffic picture to two consumers: browser-style map clients on a
 * loopback WebSocket server, and a Socket.IO endpoint found over mDNS or a localhost port scan.
 * StartMapServerUpdater starts the server and two coroutines. SendDataLoop snapshots the active
 * aircraft every interval, builds TrafficMapData entries with status sentences plus Simlink
 * positions, serializes on a worker task, caches the JSON for late joiners and broadcasts it.
 * SimlinkConnectionLoop rediscovers and reconnects whenever socketAvailable is false. State
 * crosses threads through wsClients under clientsLock and through the pendingRemovals queue, which
 * socket callbacks fill and the main thread drains.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SocketIOClient;
using SocketIOClient.Common;                  // TransportProtocol
using Makaretu.Dns;
using TrafficAI;
using UnityEngine;
using WebSocketSharp;
using WebSocketSharp.Server;
using Debug = UnityEngine.Debug;
using MessageEventArgs = WebSocketSharp.MessageEventArgs;

/// <summary>
/// Nothing runs until StartMapServerUpdater is called, and that call must come after Awake has
/// built the cached waits the coroutines yield. The last instance to run OnEnable is the one that
/// new map clients pull their first snapshot from.
/// </summary>
public class TrafficMapHandler : MonoBehaviour
{
    /// <summary>
    /// Supplies the player aircraft, the player's leg ICAO resolution and the sim clock used in
    /// each aircraft-update message.
    /// </summary>
    [SerializeField] private CommonData commonData;
    /// <summary>
    /// Source of ActiveAircraft for every payload, and the target of removals requested from a map
    /// client.
    /// </summary>
    [SerializeField] private AIAircraftManager aircraftManager;

    /// <summary>
    /// Created once in Awake and reused by every yield in both loops, so no new wait object is
    /// allocated on each pass.
    /// </summary>
    private WaitForSeconds sendInterval;
    private WaitForSeconds pingInterval;
    private WaitForSeconds discoveryRetryInterval;
    /// <summary>
    /// Set true by the socket's OnConnected handler and set false by OnDisconnected, a failed emit
    /// or DisconnectAndDisposeSocket. While it is false SimlinkConnectionLoop keeps rediscovering;
    /// only while it is true does SendDataLoop emit traffic.
    /// </summary>
    private bool socketAvailable;

    // Incoming-command wire format for messages sent BY map clients to this server.
    [Serializable]
    private class TrafficMapMessage
    {
        /// <summary>
        /// Only the value "remove-aircraft" is acted on in OnMessage; any other type is read and
        /// then ignored.
        /// </summary>
        public string type;
        /// <summary>
        /// Compared by exact string match against FlightPlan.planCallsign when the queued removal
        /// is processed.
        /// </summary>
        public string callsign;
    }

    /// <summary>
    /// One element of the data array in an aircraft-update message. It is serialized with null
    /// values ignored, so fields left null (freq fields, status, statusDetails, statusSeverity,
    /// who) are absent from the JSON rather than sent as null.
    /// </summary>
    public class TrafficMapData
    {
        public string callsign;
        /// <summary>
        /// Narrowed from the world coordinate's latitude and longitude to float for the map
        /// payload; the Simlink payload keeps the unnarrowed values.
        /// </summary>
        public float lat;
        public float lon;
        /// <summary>
        /// Declared float, but BuildTrafficMapData casts heading and altitude through int first, so
        /// they carry whole values; for example a true heading of 270.9 is sent as 270.
        /// </summary>
        public float heading;
        public float alt;
        public float speed;
        public float groundspeed;
        public string type;
        /// <summary>
        /// "Player" for the player's aircraft, otherwise the name of the AI logic controller's
        /// current flight state.
        /// </summary>
        public string state;
        public string icaoFrom;
        public string icaoTo;
        public string timeFrom;
        public string timeTo;
        /// <summary>
        /// For AI traffic this is the traffic livery, or the traffic title when no livery is set;
        /// always empty for the player.
        /// </summary>
        public string livery;
        public string tailNumber;
        public bool inSim;
        public bool onGround;
        public bool isPlayer;
        /// <summary>
        /// Always false for the player, whatever the aircraft data says.
        /// </summary>
        public bool atDestination;
        public string sid;
        public string star;
        public string depRunway;
        public string arrRunway;
        public string category;
        public float lengthMeters;
        /// <summary>
        /// freq, freqName and freqType are filled only when the aircraft is tuned to a controller
        /// whose comm value is non-empty; otherwise they stay null and are dropped from the JSON.
        /// </summary>
        public string freq;
        public string freqName;
        public string freqType;
        public string status;             // pre-formatted human sentence, e.g. "Going around (behind XXX123)"
        public string[] statusDetails;    // ordered secondary context lines
        public byte? statusSeverity;      // 0 informational | 1 normal ATC instruction | 2 off-nominal
        public string who;                // related callsign, dashboard-filterable
    }

    /// <summary>
    /// Port of the loopback WebSocket server that map clients connect to on path "/".
    /// </summary>
    private const int TrafficMapPort = 41717;
    /// <summary>
    /// Distance limits in nautical miles for the live-follow phase tests in TrySetArrivalStatus:
    /// landing within 8, low-altitude approach within 25, and descending approach within 60.
    /// </summary>
    private const float kMapApproachMaxDistNm = 60f;
    private const float kMapLowAltMaxDistNm = 25f;
    private const float kMapLandingMaxDistNm = 8f;

    /// <summary>
    /// Used only for the aircraft-update message; the clear-all and aircraft-remove messages are
    /// serialized with default settings.
    /// </summary>
    private static readonly JsonSerializerSettings s_mapSerializerSettings = new JsonSerializerSettings
    {
        NullValueHandling = NullValueHandling.Ignore
    };

    /// <summary>
    /// Guards wsClients. Both are static because TrafficMapClient sessions are created by the
    /// server and reach the list without a reference to a handler instance.
    /// </summary>
    private static readonly object clientsLock = new object();
    private static readonly List<TrafficMapClient> wsClients = new List<TrafficMapClient>();
    /// <summary>
    /// Callsigns queued by OnMessage for removal. The list is locked on itself, not on clientsLock,
    /// and drained by ProcessPendingRemovals.
    /// </summary>
    private static readonly List<string> pendingRemovals = new List<string>();

    /// <summary>
    /// Null whenever the server is stopped; StopTrafficMapServer resets it even if stopping throws.
    /// </summary>
    private WebSocketServer wsServer;

    /// <summary>
    /// One session per connected map client, created by the WebSocketSharp server for the "/"
    /// service. It registers itself in wsClients, sends the cached snapshot on open and turns
    /// remove requests into queued callsigns.
    /// </summary>
    public class TrafficMapClient : WebSocketBehavior
    {
        protected override void OnOpen()
        {
            lock (clientsLock)
            {
                // Registered before the initial state is sent, so this client also receives
                // broadcasts from then on.
                wsClients.Add(this);
            }
            EventLogger.Log("[TrafficMapHandler] Traffic map client connected.");
            // Skipped when no instance has been enabled yet; the client then waits for the next
            // broadcast.
            s_instance?.SendInitialState(this);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            lock (clientsLock)
            {
                // Removing an entry that RemoveClient or StopTrafficMapServer already dropped does
                // nothing.
                wsClients.Remove(this);
            }
            EventLogger.Log("[TrafficMapHandler] Traffic map client disconnected.");
        }

        protected override void OnError(ErrorEventArgs e)
        {
            // Errors are only logged; the session leaves the list on close, on a failed send, or
            // when a broadcast finds its socket not open.
            EventLogger.Log("[TrafficMapHandler] Traffic map client error: " + e.Message);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            try
            {
                // Malformed JSON throws and lands in the catch below; data that deserializes to
                // null leaves msg null, so the type check fails quietly.
                var msg = JsonConvert.DeserializeObject<TrafficMapMessage>(e.Data);
                // A remove request with a null or empty callsign is ignored.
                if (msg?.type == "remove-aircraft" && !string.IsNullOrEmpty(msg.callsign))
                {
                    // Defer removal to Unity's main thread (see ProcessPendingRemovals) so
                    // aircraftManager isn't mutated/read off-thread while SendDataLoop iterates it.
                    lock (pendingRemovals)
                    {
                        pendingRemovals.Add(msg.callsign);
                    }
                }
            }
            catch
            {
                // Ignore unrecognized messages from map clients
            }
        }
    }

    /// <summary>
    /// Waits of 2 s between map sends, 10 s between connection checks while connected, and 5 s
    /// between failed discovery or connect attempts.
    /// </summary>
    void Awake()
    {
        sendInterval = new WaitForSeconds(2f);
        pingInterval = new WaitForSeconds(10f);
        discoveryRetryInterval = new WaitForSeconds(5f);
    }

    /// <summary>
    /// Safe to call again: StopAllCoroutines ends any running loops first, and
    /// StartTrafficMapServer stops an existing server, so repeated calls leave one server and one
    /// copy of each loop.
    /// </summary>
    public void StartMapServerUpdater()
    {
        StopAllCoroutines();
        StartTrafficMapServer();
        StartCoroutine(SendDataLoop());
        // This loop restarts the mDNS listener itself when it begins, so no separate mDNS start is
        // needed here.
        StartCoroutine(SimlinkConnectionLoop());
    }

    /// <summary>
    /// Returns without sending when no map client is connected. lastPayloadJson is not cleared, so
    /// a client that connects later still receives the last snapshot until the next send replaces
    /// it.
    /// </summary>
    public void DeleteAllDataFromApiSync()
    {
        // Fire and forget
        BroadcastToClients(JsonConvert.SerializeObject(new
        {
            type = "clear-all"
        }));
    }

    /// <summary>
    /// Only tells map clients to drop the callsign; aircraftManager is not touched here.
    /// </summary>
    public void DeleteDataFromApiSync(string aircraftToDelete)
    {
        BroadcastToClients(JsonConvert.SerializeObject(new
        {
            type = "aircraft-remove",
            callsign = aircraftToDelete
        }));
    }


    # region Map Startup

    /// <summary>
    /// Any running server is stopped first so two instances never compete for the port. A start
    /// failure is only logged; the loops keep running, and broadcasts then find no clients.
    /// </summary>
    private void StartTrafficMapServer()
    {
        StopTrafficMapServer();

        try
        {
            // Bound to the loopback address, so only processes on this machine can connect.
            wsServer = new WebSocketServer(System.Net.IPAddress.Loopback, TrafficMapPort);
            wsServer.AddWebSocketService<TrafficMapClient>("/");
            wsServer.Start();
            EventLogger.Log("[TrafficMapHandler] Traffic map WebSocket server started on ws://127.0.0.1:" + TrafficMapPort + "/");
        }
        catch (Exception e)
        {
            EventLogger.Log("[TrafficMapHandler] Failed to start traffic map WebSocket server: " + e.Message, true);
        }
    }

    /// <summary>
    /// No-op when the server was never started. The finally block nulls the server and empties the
    /// client list even if Stop throws, so the next start begins from a clean state.
    /// </summary>
    private void StopTrafficMapServer()
    {
        if (wsServer == null) return;

        try
        {
            wsServer.Stop();
        }
        catch (Exception e)
        {
            EventLogger.Log("[TrafficMapHandler] Error stopping traffic map server: " + e.Message, true);
        }
        finally
        {
            wsServer = null;
            lock (clientsLock)
            {
                // The sessions belonged to the stopped server, so none of them can be sent to
                // again.
                wsClients.Clear();
            }
        }
    }

    /// <summary>
    /// Copies the client list under the lock and sends outside it, so sends and RemoveClient calls
    /// never change the list being iterated and the lock is never held across network work.
    /// </summary>
    private void BroadcastToClients(string message)
    {
        TrafficMapClient[] clientsSnapshot;
        lock (clientsLock)
        {
            // With no clients the method returns before copying anything.
            if (wsClients.Count == 0) return;
            clientsSnapshot = wsClients.ToArray();
        }

        foreach (TrafficMapClient clientSession in clientsSnapshot)
        {
            WebSocketSharp.WebSocket socket = clientSession.Context.WebSocket;
            // A session whose socket is no longer open is dropped from the list instead of being
            // sent to.
            if (socket.ReadyState != WebSocketSharp.WebSocketState.Open)
            {
                RemoveClient(clientSession);
                continue;
            }

            try
            {
                // Async send, per-client, so a slow/stalled client can't block the Unity
                // main thread (SendDataLoop/SendInitialState are the caller).
                Task.Run(() =>
                {
                    // A send that throws on the worker thread removes that client; RemoveClient is
                    // static and takes clientsLock, so it can run from any thread.
                    try { socket.Send(message); }
                    catch { RemoveClient(clientSession); }
                });
            }
            catch
            {
                // Covers a failure to schedule the task itself.
                RemoveClient(clientSession);
            }
        }
    }

    private static void RemoveClient(TrafficMapClient clientSession)
    {
        lock (clientsLock)
        {
            wsClients.Remove(clientSession);
        }
    }

    /// <summary>
    /// Called from OnOpen. The cached JSON is read once into a local so it cannot change between
    /// the empty check and the send. It is empty until SendDataLoop has serialized at least once,
    /// and that only happens while a client is connected. A client that connects after all others
    /// left therefore gets the snapshot from the last time any client was listening.
    /// </summary>
    internal void SendInitialState(TrafficMapClient clientSession)
    {
        string payload = lastPayloadJson;
        if (string.IsNullOrEmpty(payload)) return;

        WebSocketSharp.WebSocket socket = clientSession.Context.WebSocket;
        if (socket.ReadyState != WebSocketSharp.WebSocketState.Open) return;

        try
        {
            Task.Run(() => socket.Send(payload));
        }
        catch (Exception e)
        {
            EventLogger.Log("[TrafficMapHandler] Failed to send initial state: " + e.Message);
        }
    }

    /// <summary>
    /// Copies and clears the queue under its lock, then removes aircraft outside it, so OnMessage
    /// never waits on aircraft manager work. Because SendDataLoop calls this on the main thread,
    /// queued removals are applied at most once per send interval.
    /// </summary>
    private void ProcessPendingRemovals()
    {
        List<string> toRemove;
        lock (pendingRemovals)
        {
            if (pendingRemovals.Count == 0) return;
            toRemove = new List<string>(pendingRemovals);
            pendingRemovals.Clear();
        }

        foreach (string cs in toRemove)
        {
            // First aircraft whose callsign matches. A callsign queued twice, or one already gone,
            // finds nothing the second time and is skipped without a log line.
            Aircraft ac = aircraftManager.ActiveAircraft.FirstOrDefault(a => a.FlightPlan.planCallsign == cs);
            if (ac != null)
            {
                // The aircraft is blacklisted and deleted from the sim as well as removed from the
                // manager.
                aircraftManager.RemoveAircraft(ac, addToBlacklist: true, deleteFromSim: true);
                EventLogger.Log($"[TrafficMap] Deleted {ac.FlightPlan.planCallsign} via map button");
            }
        }
    }
    #endregion


    # region Simlink Discovery (mDNS primary)
    //
    // Simlink publishes a `_simlink._tcp` service over multicast DNS; a localhost scan of
    // the fallback ports is used when no mDNS answer arrives.
    private MulticastService mdns;
    /// <summary>
    /// Null when the listener is stopped or failed to start; DiscoverSimlinkAsync then skips the
    /// mDNS step and goes straight to the port scan.
    /// </summary>
    private ServiceDiscovery serviceDiscovery;
    /// <summary>
    /// Probed in array order on localhost; the first port that accepts a TCP connection wins.
    /// </summary>
    private static readonly int[] SimlinkFallbackPorts = { 5917, 5918, 5919 };

    /// <summary>
    /// Replaced on each connect attempt and set to null by DisconnectAndDisposeSocket.
    /// </summary>
    private SocketIOClient.SocketIO client;

    // Latest serialized map payload (same JSON as SendDataLoop broadcasts), kept so a map
    // client that connects later gets current state immediately.
    private string lastPayloadJson;
    /// <summary>
    /// Static so that TrafficMapClient sessions, which hold no handler reference, can reach the
    /// cached payload.
    /// </summary>
    private static TrafficMapHandler s_instance;

    /// <summary>
    /// Hand-off between the mDNS event handler, which writes them, and DiscoverSimlinkAsync, which
    /// resets and polls them; a null host means no answer has arrived in the current round.
    /// </summary>
    private string mdnsDiscoveredHost;
    private int mdnsDiscoveredPort;

    /// <summary>
    /// Runs on the main thread and never blocks it: each async step is started as a task and the
    /// coroutine yields one frame at a time until it completes. While connected it only rechecks
    /// the flag every 10 s. On a drop it discovers and connects again, waiting 5 s after a failed
    /// discovery or a failed connect.
    /// </summary>
    private IEnumerator SimlinkConnectionLoop()
    {
        // Started once per loop start; StartMdnsListener tears down any earlier listener first.
        StartMdnsListener();
        while (true)
        {
            if (socketAvailable)
            {
                yield return pingInterval;
                continue;
            }

            // Fresh discovery attempt (mDNS primary + localhost fallback) on every disconnect.
            Task<(string host, int port)> discoveryTask = DiscoverSimlinkAsync();
            // Polled every frame so discovery, which can take several seconds, never stalls
            // rendering.
            while (!discoveryTask.IsCompleted)
            {
                yield return null;
            }

            (string foundHost, int foundPort) = discoveryTask.Result;
            // A null host is the "nothing found" result from DiscoverSimlinkAsync.
            if (foundHost == null)
            {
                // Nothing on the LAN and no fallback answered. Quiet retry.
                yield return discoveryRetryInterval;
                continue;
            }

            EventLogger.Log($"[TrafficMapHandler] Simlink discovered at {foundHost}:{foundPort}");

            // ConnectSimlinkAsync replaces any existing client before connecting.
            Task<bool> connectTask = ConnectSimlinkAsync(foundHost, foundPort);
            while (!connectTask.IsCompleted)
            {
                yield return null;
            }

            // On success nothing waits here; the next pass reads socketAvailable as set by the
            // connection handlers.
            if (!connectTask.Result)
            {
                // Found but couldn't connect. Wait briefly, then re-discover so a transient
                // failure doesn't strand us.
                EventLogger.Log("[TrafficMapHandler] Simlink connection failed. Retrying in 5s.");
                yield return discoveryRetryInterval;
            }
        }
    }

    /// <summary>
    /// On any failure the partly built listener is torn down again, leaving both fields null, so
    /// discovery falls back to the localhost scan.
    /// </summary>
    private void StartMdnsListener()
    {
        StopMdnsListener();
        try
        {
            mdns = new MulticastService();
            serviceDiscovery = new ServiceDiscovery(mdns);
            serviceDiscovery.ServiceInstanceDiscovered += OnSimlinkInstanceDiscovered;
            mdns.Start();
        }
        catch (Exception e)
        {
            EventLogger.Log("[TrafficMapHandler] mDNS listener failed to start: " + e.Message);
            StopMdnsListener();
        }
    }

    /// <summary>
    /// The handler is unsubscribed before disposal so a late answer cannot write discovered host
    /// data. Each field is checked on its own, so this also clears a half-started listener.
    /// </summary>
    private void StopMdnsListener()
    {
        if (serviceDiscovery != null)
        {
            serviceDiscovery.ServiceInstanceDiscovered -= OnSimlinkInstanceDiscovered;
            serviceDiscovery.Dispose();
            serviceDiscovery = null;
        }
        if (mdns != null)
        {
            mdns.Stop();
            mdns = null;
        }
    }

    /// <summary>
    /// Pulls host + port out of a discovered DNS-SD instance: port from the SRV record, host
    /// from an A record in the additional records when present, otherwise the SRV target.
    /// Port and host are stashed in instance state; the discovery task polls them.
    /// </summary>
    private void OnSimlinkInstanceDiscovered(object sender, ServiceInstanceDiscoveryEventArgs e)
    {
        // The trailing dot of the fully qualified name is trimmed; a null name becomes empty and
        // fails the suffix check below.
        string instanceName = e.ServiceInstanceName?.ToString().TrimEnd('.') ?? string.Empty;
        // Case-insensitive suffix filter, so answers for other service types are ignored.
        if (!instanceName.EndsWith("._simlink._tcp.local", StringComparison.OrdinalIgnoreCase)) return;

        // An SRV record in the answers is preferred over one in the additional records; with
        // neither, the event is dropped.
        SRVRecord srv = e.Message.Answers.OfType<SRVRecord>().FirstOrDefault()
                     ?? e.Message.AdditionalRecords.OfType<SRVRecord>().FirstOrDefault();
        if (srv == null) return;

        // Only the first IPv4 A record is used; without one the SRV target name, less its trailing
        // dot, becomes the host.
        ARecord a = e.Message.AdditionalRecords.OfType<ARecord>().FirstOrDefault();
        string host = a?.Address.ToString() ?? srv.Target.ToString().TrimEnd('.');

        // These two fields are the only output of this handler; DiscoverSimlinkAsync polls the
        // host field.
        mdnsDiscoveredHost = host;
        mdnsDiscoveredPort = srv.Port;

        EventLogger.Log($"[TrafficMapHandler] mDNS discovered Simlink: {host}:{srv.Port}");
    }

    /// <summary>
    /// mDNS first (3s query window), then localhost scan on the fallback ports.
    /// Returning a null host means "neither path answered".
    /// </summary>
    private async Task<(string host, int port)> DiscoverSimlinkAsync()
    {
        // Reset at the start of each round so an answer from an earlier round is never reused.
        mdnsDiscoveredHost = null;
        mdnsDiscoveredPort = 0;

        if (serviceDiscovery != null)
        {
            try
            {
                // Answers arrive later through OnSimlinkInstanceDiscovered rather than as a return
                // value; a query error is logged and the wait below still runs.
                serviceDiscovery.QueryServiceInstances(new DomainName("_simlink._tcp"));
            }
            catch (Exception e)
            {
                EventLogger.Log("[TrafficMapHandler] mDNS query error: " + e.Message);
            }

            // Polls every 100 ms for up to 3 s, so an answer is picked up within about 100 ms of
            // arriving.
            DateTime deadline = DateTime.UtcNow.AddSeconds(3);
            while (mdnsDiscoveredHost == null && DateTime.UtcNow < deadline)
            {
                await Task.Delay(100);
            }

            if (mdnsDiscoveredHost != null)
            {
                return (mdnsDiscoveredHost, mdnsDiscoveredPort);
            }
        }

        // Fallback: same-machine scan.
        foreach (int port in SimlinkFallbackPorts)
        {
            // Each probe can take up to 2 s, so with no mDNS answer and nothing listening a full
            // round takes roughly 3 s plus 3 × 2 s before it returns (null, 0).
            if (await ServicePingAsync("localhost", port))
            {
                return ("localhost", port);
            }
        }

        return (null, 0);
    }

    private async Task<bool> ConnectSimlinkAsync(string host, int port)
    {
        DisconnectAndDisposeSocket();

        var uri = new Uri($"http://{host}:{port}{SimlinkNamespace}");

        // The Auth object goes out with the handshake and asks to publish on telemetry.traffic
        // with no subscriptions.
        client = new SocketIO(uri, new SocketIOOptions
        {
            Transport = TransportProtocol.WebSocket,   // skip Engine.IO polling for speed
            Reconnection = false,                      // we re-discover on disconnect instead
            Auth = new
            {
                clientId = "torrilio",
                clientName = "TorriLio",
                requestedChannels = new { publish = new[] { "telemetry.traffic" }, subscribe = Array.Empty<string>() },
                streaming = true
            }
        });

        client.OnConnected += (sender, e) =>
        {
            socketAvailable = true;
            EventLogger.Log("[TrafficMapHandler] Simlink v2 connected.");
        };

        // A drop clears the flag; SimlinkConnectionLoop notices at its next check, within the 10 s
        // wait, and starts a fresh discovery.
        client.OnDisconnected += (sender, e) =>
        {
            socketAvailable = false;
            EventLogger.Log("[TrafficMapHandler] Simlink v2 disconnected. Will re-discover.");
        };

        client.OnError += (sender, e) =>
        {
            EventLogger.Log($"[TrafficMapHandler] Simlink v2 error: {e}.");
        };

        // Returns true once ConnectAsync completes without throwing; any exception becomes false
        // and is logged.
        try
        {
            await client.ConnectAsync();
            return true;
        }
        catch (Exception e)
        {
            EventLogger.Log("[TrafficMapHandler] Simlink v2 connect error: " + e.Message);
            return false;
        }
    }
    #endregion

    /// <summary>
    /// Every send interval: builds the map payload (AI traffic plus the player) and broadcasts
    /// it to connected map clients, and emits the AI traffic positions to Simlink when connected.
    /// </summary>
    private IEnumerator SendDataLoop()
    {
        // The wait comes first, so the first payload goes out one send interval after the loop
        // starts.
        while (true)
        {
            yield return sendInterval;
            // Removals requested since the last pass are applied before the snapshot, so a deleted
            // aircraft is not in this frame's payload.
            ProcessPendingRemovals();

            // Copied once so the yields below iterate a fixed list even if the manager's
            // collection changes between frames.
            List<Aircraft> active = aircraftManager.ActiveAircraft.ToList(); // snapshot off lazy enumerator
            // Capacity includes one extra slot for the player's entry.
            var mapPayload = new List<TrafficMapData>(active.Count + 1);
            var simlinkPayload = new List<SimlinkTrafficPosition>(active.Count);

            int counter = 0;
            foreach (Aircraft ac in active)
            {
                mapPayload.Add(BuildTrafficMapData(ac, false));
                simlinkPayload.Add(BuildSimlinkTrafficPosition(ac));

                // Yields after every tenth aircraft to spread the work over frames; with 25
                // aircraft it yields after the 10th and the 20th. Entries in one payload can
                // therefore come from different frames.
                if (++counter % 10 == 0)
                {
                    yield return null;
                }
            }

            // The player is added to the map payload only; the Simlink payload holds AI traffic
            // alone.
            if (commonData.PlayerData.playerAircraft != null)
            {
                mapPayload.Add(BuildTrafficMapData(commonData.PlayerData.playerAircraft, true));
            }

            // Read once under the lock; the map JSON is built and cached only when someone is
            // listening, while the Simlink list above is always built.
            bool hasMapClients;
            lock (clientsLock)
            {
                hasMapClients = wsClients.Count > 0;
            }

            if (hasMapClients)
            {
                Aircraft player = commonData.PlayerData.playerAircraft;
                // Both ICAOs are empty strings when there is no player aircraft.
                string depIcao = player != null ? commonData.PlayerData.ResolveLegOriginIcao(player.FlightPlan) : string.Empty;
                string arrIcao = player != null ? commonData.PlayerData.ResolveLegDestinationIcao(player.FlightPlan) : string.Empty;

                // Day-of-week enum name, then hours and minutes of the zulu seconds of day; for
                // example 50700 s gives "14:05Z". The hh specifier shows only the hours part, so a
                // full day or more drops its whole days.
                string simTime = $"{(PlayerData.SimDaysWeek)commonData.PlayerData.simDayOfWeekNum} {TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay):hh\\:mm}Z";

                // Serialization runs on a worker task so large payloads do not stall the frame;
                // mapPayload is not touched on the main thread until it finishes.
                Task<string> serializeTask = Task.Run(() => JsonConvert.SerializeObject(new
                {
                    type = "aircraft-update",
                    data = mapPayload,
                    depIcao = depIcao,
                    arrIcao = arrIcao,
                    simTime = simTime
                }, s_mapSerializerSettings));

                // Checked once per frame until the serializer task completes.
                yield return new WaitUntil(() => serializeTask.IsCompleted);

                string json = serializeTask.Result;
                // Cached before broadcasting so a client connecting from now on receives this
                // snapshot through SendInitialState.
                lastPayloadJson = json;
                BroadcastToClients(json);
            }

            // Not awaited; EmitTrafficAsync catches its own failures and clears the flag.
            if (socketAvailable)
            {
                // Fire-and-forget.
                EmitTrafficAsync(simlinkPayload);
            }
        }
    }

    /// <summary>
    /// Maps one Aircraft into the map's JSON schema. Shared by the player and AI branches —
    /// both read from the same Aircraft model — with isPlayer used to swap in the player's
    /// own route, livery and status.
    /// </summary>
    private TrafficMapData BuildTrafficMapData(Aircraft ac, bool isPlayer)
    {
        // Fields come straight from the aircraft model. Where isPlayer is set, the state is
        // "Player", atDestination is false, livery is empty and both ICAOs come from the player's
        // leg resolution instead of the plan's fields. Departure and arrival times are empty
        // strings, not null, when no display time exists, so their keys are still sent.
        var data = new TrafficMapData
        {
            callsign = ac.FlightPlan.planCallsign,
            lat = (float)ac.WorldPosition.worldCoord.latitude,
            lon = (float)ac.WorldPosition.worldCoord.longitude,
            heading = (int)ac.AircraftData.HeadingTrue,
            alt = (int)ac.AircraftData.Altitude,
            speed = ac.AircraftData.AirSpeedKnots,
            groundspeed = ac.AircraftData.GroundSpeedKnots,
            type = ac.AircraftData.IcaoType,
            state = isPlayer ? "Player" : ac.AILogicController.CurrentFlightState.ToString(),
            inSim = ac.AircraftData.InSim,
            onGround = ac.AircraftData.IsOnGround,
            isPlayer = isPlayer,
            atDestination = !isPlayer && ac.AircraftData.TrafficAtDestination,
            icaoFrom = isPlayer
                ? commonData.PlayerData.ResolveLegOriginIcao(ac.FlightPlan)
                : ac.FlightPlan.planDepartureIcao,
            icaoTo = isPlayer
                ? commonData.PlayerData.ResolveLegDestinationIcao(ac.FlightPlan)
                : ac.FlightPlan.planDestinationIcao,
            livery = isPlayer ? string.Empty : !string.IsNullOrEmpty(ac.AircraftData.TrafficLivery) ? ac.AircraftData.TrafficLivery : ac.AircraftData.TrafficTitle,
            timeFrom = ac.AircraftData.HasDisplayDepartZulu
                ? StringUtilities.ZuluSecondsToTimeString(ac.AircraftData.DisplayDepartZuluSeconds)
                : string.Empty,
            timeTo = ac.AircraftData.HasDisplayArrivalZulu
                ? StringUtilities.ZuluSecondsToTimeString(ac.AircraftData.DisplayArrivalZuluSeconds)
                : string.Empty,
            tailNumber = ac.AircraftData.TailNumber,
            sid = ac.FlightPlan.assignedSid?.ProcedureName.text ?? string.Empty,
            star = ac.FlightPlan.assignedStar?.ProcedureName.text ?? string.Empty,
            depRunway = ac.FlightPlan.planDepartRunway,
            arrRunway = ac.FlightPlan.planDestRunway,
            category = GetAircraftCategory(ac),
            lengthMeters = ac.AircraftData.AircraftLengthMeters
        };

        // Null when the aircraft is not tuned to any controller.
        CommDetails comm = ac.TunedControllerAI != null ? ac.TunedControllerAI.CommDetails : null;
        if (comm != null && !string.IsNullOrEmpty(comm.commValue))
        {
            data.freq = comm.commValue;
            // Name falls back from the title to the plain name to the frequency enum's name.
            data.freqName = !string.IsNullOrEmpty(comm.commNameTitle) ? comm.commNameTitle
                          : !string.IsNullOrEmpty(comm.commName)      ? comm.commName
                          : comm.frequency.ToString();
            // Unmapped enum names give null, so freqType is left out of the JSON.
            data.freqType = ReturnFreqShortCode(comm.frequency.ToString());
        }

        // Exactly one of the two status builders runs; either may leave status null.
        if (isPlayer)
        {
            SetPlayerStatus(ac, data);
        }
        else
        {
            SetGroundStatus(ac, data);
        }

        // Live-follow status: currently live, or left live-follow within the last 5 min
        // (with reason). Severity 0 = informational; only fires when nothing else set a status.
        if (!isPlayer && string.IsNullOrEmpty(data.status))
        {
            AircraftStateFlags aiFlags = ac.AircraftStateFlags;
            if (aiFlags.isLiveFollow)
            {
                data.status = "Live position";
                data.statusSeverity = 0;
            }
            else if (aiFlags.liveFollowExitRealtime > 0f
                     && Time.realtimeSinceStartup - aiFlags.liveFollowExitRealtime < 300f)
            {
                data.status = string.IsNullOrEmpty(aiFlags.liveFollowExitCause)
                    ? "Was live position" : "Was live (" + aiFlags.liveFollowExitCause + ")";
                data.statusSeverity = 0;
            }
        }

        return data;
    }

    /// <summary>
    /// Maps frequency enum names onto the short codes the map's freqType expects.
    /// </summary>
    private static string ReturnFreqShortCode(string frequencyEnumName)
    {
        switch (frequencyEnumName)
        {
            case "Tower": return "TWR";
            case "Ground": return "GND";
            case "Approach": return "APP";
            case "ApproachDeparture": return "APP";
            case "Departure": return "DEP";
            case "Center": return "CTR";
            case "Clearance": return "CLR";
            case "ATIS": return "ATIS";
            case "UNICOM": return "UNI";
            case "Information": return "INF";
            case "Radio": return "RDO";
            case "FlightService": return "FSS";
            default: return null;
        }
    }

    # region Map Status Sentences

    // who is set to the aircraft that caused the go-around so the map can render
    // "Going around (behind XXXn)" and filter on that callsign.
    private bool TrySetGoAroundStatus(Aircraft ac, AircraftStateFlags f, TrafficMapData data)
    {
        if (!f.isGoingAround)
        {
            return false;
        }

        string causedBy = !string.IsNullOrEmpty(f.goAroundCausedBy)
            ? f.goAroundCausedBy
            : ReturnRunwayOccupantCallsign(ac, f.assignedRunway);
        if (!string.IsNullOrEmpty(causedBy))
        {
            data.who = causedBy;
            data.status = "Going around (behind " + causedBy + ")";
        }
        else
        {
            data.status = "Going around";
        }
        data.statusSeverity = 2;
        return true;
    }

    /// <summary>
    /// Callsign of the aircraft taking off or landing on, sitting on, or approaching the
    /// runway; null when there is none.
    /// </summary>
    private string ReturnRunwayOccupantCallsign(Aircraft ac, string runwayId)
    {
        if (string.IsNullOrEmpty(runwayId))
        {
            return null;
        }

        // Uses the airport closest to ac, not its destination; with no airport or runway
        // controller the result is null.
        AirportRunwayController rwyController = ac.ReturnClosestAirport()?.airportInstance?.RunwayController;
        if (rwyController == null)
        {
            return null;
        }

        Aircraft occupant = rwyController.ReturnHasAircraftTakingOffOrLanding(runwayId, ac);
        if (occupant == null)
        {
            var onRunway = rwyController.ReturnAllAircraftOnRunwayById(runwayId, ac);
            if (onRunway != null && onRunway.Count > 0)
            {
                occupant = onRunway[0];
            }
        }

        if (occupant == null)
        {
            var approaching = rwyController.ReturnAllAircraftApproaching(runwayId, ac);
            if (approaching != null && approaching.Count > 0)
            {
                occupant = approaching[0];
            }
        }

        if (occupant == null || occupant.FlightPlan == null)
        {
            return null;
        }

        return occupant.FlightPlan.planCallsign;
    }

    /// <summary>
    /// Arrival-state status for airborne aircraft from AircraftStateFlags: landing clearance,
    /// live-follow phases, on approach, then spacing. Speed-restricted arrivals carry the
    /// assigned speed in statusDetails.
    /// </summary>
    private bool TrySetArrivalStatus(Aircraft ac, AircraftStateFlags f, TrafficMapData data)
    {
        if (ac.AircraftData.IsOnGround)
        {
            return false;
        }

        // Label against the destination ICAO, such as "ABCD 27L"; without an assigned runway it is
        // just "runway".
        string destLabel = ReturnRunwayLabel(ac.FlightPlan.planDestinationIcao, f.assignedRunway);

        // Assigned speed: the player's restriction until it has been flown, or the AI
        // velocity controller's desired speed (converted to knots). Live-follow aircraft
        // have none.
        int assignedSpeed = -1;
        // For the player the restriction counts only until the aircraft has entered it; AI traffic
        // uses the velocity controller's desired speed, and live-follow traffic gets none.
        if (ac.IsPlayer)
        {
            if (f.assignedSpeed > 0 && !f.hasEnteredSpeedRestriction)
            {
                assignedSpeed = f.assignedSpeed;
            }
        }
        else if (!f.isLiveFollow && ac.HasLogicController && ac.AILogicController.VelocityController != null)
        {
            float desiredSpeed = ac.AILogicController.VelocityController.DesiredSpeed;
            if (desiredSpeed > 0f)
            {
                // Converted to knots and rounded; for example a desired speed of 72 gives 139.96,
                // shown as 140.
                assignedSpeed = Mathf.RoundToInt(desiredSpeed * 1.9438444f);
            }
        }

        // Name the traffic ahead when the arrival is spacing behind a leader.
        bool asrInstruction = assignedSpeed > 0;
        string spacingLeader = asrInstruction ? AIAircraftSequencer.ReturnSpacingLeaderCallsign(ac) : null;
        // For example 180 kt behind XXX123 gives "180 kt (spacing - XXX123)"; without a leader it
        // gives "180 kt (spacing)"; without a speed the detail is null.
        string[] asrSpacingDetail = !asrInstruction ? null : (spacingLeader != null
            ? new[] { assignedSpeed + " kt (spacing - " + spacingLeader + ")" }
            : new[] { assignedSpeed + " kt (spacing)" });

        // Landing clearance outranks every later arrival line, the live-follow phases included.
        if (f.hasLandingClearance)
        {
            data.status = "Cleared to land " + destLabel;
            data.statusSeverity = 1;
            data.statusDetails = asrSpacingDetail;
            return true;
        }

        // Live-follow aircraft: phase derived from distance and height above the destination.
        if (f.isLiveFollow)
        {
            // Falls back to the flight plan's destination runway when no runway is assigned.
            string liveRunway = ReturnRunwayLabel(ac.FlightPlan.planDestinationIcao,
                !string.IsNullOrEmpty(f.assignedRunway) ? f.assignedRunway : ac.FlightPlan.planDestRunway);
            Airport liveDestAirport = ac.ReturnDestAirport();
            // Height above the destination's elevation; -1 when the destination airport is
            // unknown, which fails every height test so only the descending test can still match.
            float liveAglFt = liveDestAirport != null
                ? ac.AircraftData.LiveFixLatest.altitudeFeet - liveDestAirport.elevationFeet
                : -1f;
            // A negative distance fails every phase test.
            float liveDistNm = ac.DistanceToDestinationNm();
            bool liveDescending = TrafficAI.LiveFollowCruiseState.LiveTrackIsDescending(ac);
            // For example 6 nm out at 1200 ft above the field is landing; 20 nm at 8000 ft is
            // approach; 50 nm while descending is approach; 50 nm level is neither and falls
            // through to the checks below.
            bool liveLandingPhase = liveDistNm >= 0f && liveDistNm <= kMapLandingMaxDistNm
                && liveAglFt >= 0f && liveAglFt <= 1500f;
            bool liveApproachPhase = (liveDistNm >= 0f && liveDistNm <= kMapLowAltMaxDistNm
                    && liveAglFt >= 0f && liveAglFt <= 12000f)
                || (liveDescending && liveDistNm >= 0f && liveDistNm <= kMapApproachMaxDistNm);
            if (liveLandingPhase || liveApproachPhase)
            {
                data.status = liveLandingPhase ? "Landing " + liveRunway + " (live)" : "On approach " + liveRunway + " (live)";
                data.statusSeverity = 1;
                return true;
            }
            // Descending but outside every phase window gives an informational line.
            if (liveDescending)
            {
                data.status = "Descending (live)";
                data.statusSeverity = 0;
                return true;
            }
            // Live-follow aircraft never fall through to the non-live arrival branches below.
            return false;
        }

        // Being flagged for landing or approach is not enough on its own; the substate test below
        // must also match.
        bool arrivalCandidate = f.isLandingPhase || f.isOnApproach;
        if (arrivalCandidate)
        {
            // On approach once the logic controller is descending or landing (or there is
            // no logic controller).
            if (ac.AILogicController == null
                || ac.AILogicController.Substate == "DescendFlightState"
                || ac.AILogicController.Substate == "LandFlightState")
            {
                // Also reached when no logic controller exists, as long as the aircraft is flagged
                // for landing or approach.
                data.status = "On approach " + destLabel;
                data.statusSeverity = 1;
                data.statusDetails = asrSpacingDetail;
                return true;
            }
        }

        // Spacing line when only a speed restriction applies.
        if (asrInstruction)
        {
            data.status = spacingLeader != null
                ? string.Format("Spacing - {0} - {1} kt", spacingLeader, assignedSpeed)
                : string.Format("Spacing - {0} kt", assignedSpeed);
            data.statusSeverity = 1;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Applies after landing until the aircraft is flagged clear of the runway; the label uses the
    /// destination ICAO.
    /// </summary>
    private bool TrySetVacatingStatus(Aircraft ac, AircraftStateFlags f, TrafficMapData data)
    {
        if (!f.hasLanded || f.clearOfRunwayLanding)
        {
            return false;
        }

        string runwayLabel = ReturnRunwayLabel(ac.FlightPlan.planDestinationIcao, f.assignedRunway);
        data.status = "Vacating " + runwayLabel;
        data.statusSeverity = 1;
        return true;
    }

    /// <summary>
    /// With takeoff clearance an aircraft on the ground always reads "Taking off". Once airborne
    /// the line stays only while the aircraft is still in the runway's takeoff-landing list, and it
    /// drops out when the controller or assigned runway is missing.
    /// </summary>
    private bool TrySetTakeoffStatus(Aircraft ac, AircraftStateFlags f, TrafficMapData data)
    {
        if (!f.hasTakeoffClearance)
        {
            return false;
        }

        // Once airborne, keep "Taking off" only while the aircraft is still in the
        // runway's takeoff-landing list.
        if (!ac.AircraftData.IsOnGround)
        {
            AirportRunwayController rwCtrl = ac.ReturnClosestAirport()?.airportInstance?.RunwayController;
            if (rwCtrl == null || string.IsNullOrEmpty(f.assignedRunway))
            {
                return false;
            }

            // Searched for ac itself; once it leaves the list the status chain moves on and an
            // airborne aircraft gets no line.
            List<Aircraft> onRunway = rwCtrl.ReturnAllAircraftInTakeoffLandingList(f.assignedRunway, null);
            if (onRunway == null || !onRunway.Contains(ac))
            {
                return false;
            }
        }

        string label = ReturnRunwayLabel(ac.FlightPlan.planDepartureIcao, f.assignedRunway);
        data.status = "Taking off " + label;
        data.statusSeverity = 1;
        return true;
    }

    /// <summary>
    /// For example ("ABCD", "27L") gives "ABCD 27L", (empty, "27L") gives "27L", and an empty
    /// runway gives "runway" whatever the ICAO.
    /// </summary>
    private static string ReturnRunwayLabel(string icao, string runway)
    {
        if (string.IsNullOrEmpty(runway))
        {
            return "runway";
        }

        return !string.IsNullOrEmpty(icao) ? icao + " " + runway : runway;
    }

    /// <summary>
    /// The player's chain uses flags only, without logic states. It checks go-around, arrival and
    /// takeoff first, gives airborne players nothing else, then checks vacating, the two pushback
    /// flags and finally taxi lines. Without flags there is no status at all.
    /// </summary>
    private void SetPlayerStatus(Aircraft ac, TrafficMapData data)
    {
        AircraftStateFlags f = ac.AircraftStateFlags;
        if (f == null)
        {
            return;
        }

        if (TrySetGoAroundStatus(ac, f, data))
        {
            return;
        }

        if (TrySetArrivalStatus(ac, f, data))
        {
            return;
        }

        if (TrySetTakeoffStatus(ac, f, data))
        {
            return;
        }

        if (!ac.AircraftData.IsOnGround)
        {
            // No status line assigned unless on the ground — Map clears residual text on null.
            return;
        }

        if (TrySetVacatingStatus(ac, f, data))
        {
            return;
        }

        // Awaiting clearance is checked before a held pushback, so with both flags set the
        // awaiting line wins.
        if (f.waitingPushbackClearance)
        {
            data.status = "Awaiting pushback";
            data.statusSeverity = 1;
            return;
        }

        if (f.pushbackHalt)
        {
            data.status = "Pushback held";
            data.statusSeverity = 1;
            return;
        }

        SetTaxiStatus(ac, f, data);
    }
    #endregion

    #region Ground MapData Helper

    /// <summary>
    /// Status for AI aircraft, derived read-only from the logic state and AircraftStateFlags.
    /// </summary>
    private void SetGroundStatus(Aircraft ac, TrafficMapData data)
    {
        TrafficLogicController controller = ac.AILogicController;
        if (controller == null)
        {
            return;
        }

        TrafficLogicTopStateBase currentState = controller.CurrentLogicState;
        if (currentState == null)
        {
            return;
        }

        AircraftStateFlags f = ac.AircraftStateFlags;
        if (f == null)
        {
            return;
        }

        if (TrySetGoAroundStatus(ac, f, data))
        {
            return;
        }

        if (TrySetArrivalStatus(ac, f, data))
        {
            return;
        }

        if (TrySetTakeoffStatus(ac, f, data))
        {
            return;
        }

        if (!ac.AircraftData.IsOnGround)
        {
            // No status line assigned unless on the ground (or one of the airborne-ok
            // paths above) — Map clears residual text on null.
            return;
        }

        // Checked after the airborne paths but before vacating, so a spawning aircraft shows
        // nothing.
        if (currentState is TrafficWaitingForSpawnState)
        {
            // No status while waiting to spawn.
            return;
        }

        if (TrySetVacatingStatus(ac, f, data))
        {
            return;
        }

        // Vacating is checked before this, so only aircraft that are not vacating stay silent
        // while parked.
        if (currentState is TrafficParkedState)
        {
            return;
        }

        // Inside the pushback state only the two pushback flags give a line, and the taxi lines
        // are never reached.
        if (currentState is TrafficPushbackState)
        {
            if (f.waitingPushbackClearance)
            {
                data.status = "Awaiting pushback";
                data.statusSeverity = 1;
                return;
            }

            if (f.pushbackHalt)
            {
                data.status = "Pushback held";
                data.statusSeverity = 1;
            }

            return;
        }

        // In the takeoff state only a line-up instruction gives a line; other takeoff phases show
        // something only if TrySetTakeoffStatus matched earlier.
        if (currentState is TrafficTakeoffState)
        {
            if (f.lineupAndWaitInstruction)
            {
                data.status = "Lining up";
                data.statusSeverity = 1;
                PopulateDepartureHoldDetail(ac, f, data, includeQueue: false);
            }

            return;
        }

        if (currentState is TrafficTaxiState)
        {
            SetTaxiStatus(ac, f, data);
        }
    }

    /// <summary>
    /// Taxi-phase status: lining up, holding to cross, holding short, holding for or giving
    /// way to traffic, holding position, re-routing or stuck.
    /// </summary>
    private void SetTaxiStatus(Aircraft ac, AircraftStateFlags f, TrafficMapData data)
    {
        // Without an assigned runway the hold-short runway's two identifiers are joined with a
        // slash, for example "09/27"; with neither, the label is "runway".
        string assignedRunway = !string.IsNullOrEmpty(f.assignedRunway)
            ? f.assignedRunway
            : f.runwayHoldShort != null ? f.runwayHoldShort.IdentifierStart + "/" + f.runwayHoldShort.IdentifierEnd
                                        : null;
        // Uses the closest airport's ICAO, falling back to the departure ICAO.
        string airportIcao = ac.ReturnClosestAirport()?.icaoId ?? ac.FlightPlan.planDepartureIcao;
        string label = ReturnRunwayLabel(airportIcao, assignedRunway);

        // Waits under 30 s get no suffix; for example 95.2 s rounds to 95 and adds " (1:35)".
        int taxiWaitSecs = Mathf.RoundToInt(f.waitingForTaxiAircraftTime);
        string taxiDot = taxiWaitSecs >= 30 ? " (" + FormatWait(taxiWaitSecs) + ")" : "";

        // Lining up on the runway reads as "lining up" rather than "taxiing" — checked
        // before the crossing/hold-short lines since those flags overlap mid-lineup.
        if (f.lineupAndWaitInstruction)
        {
            data.status = "Lining up";
            data.statusSeverity = 1;
            PopulateDepartureHoldDetail(ac, f, data, includeQueue: false);
            return;
        }

        // An aircraft ready for departure reads as "holding short" rather than
        // "holding to cross".
        bool atHoldShortNode = f.finalTaxiPoint != null && f.runwayHoldShort != null
            && f.finalTaxiPoint.RunwayHoldShortTarget == f.runwayHoldShort;
        // Aircraft in the landing phase are never departure-ready, so arrivals waiting at a runway
        // still read as crossing.
        bool departureReady = !f.isLandingPhase && (f.isReadyForDeparture || f.holdShortRunwayInstruction || atHoldShortNode);

        if ((f.isWaitingRunwayCrossing || f.isWaitingRunwayHoldShort) && !departureReady)
        {
            // Names the hold-short runway when there is one; for example a 45 s wait gives
            // "Holding to cross ABCD 09/27 (0:45)".
            string crossLabel = f.runwayHoldShort != null
                ? ReturnRunwayLabel(airportIcao, f.runwayHoldShort.IdentifierStart + "/" + f.runwayHoldShort.IdentifierEnd)
                : label;
            int crossWaitSecs = Mathf.RoundToInt(f.waitingRunwayCrossingTime);
            string crossDot = crossWaitSecs >= 30 ? " (" + FormatWait(crossWaitSecs) + ")" : "";
            data.status = "Holding to cross " + crossLabel + crossDot;
            data.statusSeverity = 1;
            return;
        }

        // Includes the queue position in the detail lines, unlike the lining-up case.
        if (f.isWaitingRunwayHoldShort || f.isReadyForDeparture || f.holdShortRunwayInstruction)
        {
            data.status = "Holding short " + label;
            data.statusSeverity = 1;
            PopulateDepartureHoldDetail(ac, f, data, includeQueue: true);
            return;
        }

        // A blocking aircraft without a flight plan leaves who null, and the line reads "Holding
        // for traffic".
        if (f.holdingForTaxiAircraft != null)
        {
            data.who = f.holdingForTaxiAircraft.FlightPlan != null ? f.holdingForTaxiAircraft.FlightPlan.planCallsign : null;
            data.status = "Holding for " + WhoOr(data.who, "traffic") + taxiDot;
            data.statusSeverity = 1;
            return;
        }

        if (f.isWaitingForTaxiBlocker && !string.IsNullOrEmpty(f.waitingForBlockerAircraft))
        {
            data.who = f.waitingForBlockerAircraft;
            data.status = "Holding for " + f.waitingForBlockerAircraft + taxiDot;
            data.statusSeverity = 1;
            return;
        }

        string other = f.groundResolverOther;
        // Only the three interaction types below give a line; any other value falls through to the
        // holding-position check.
        switch (f.groundResolverInteraction)
        {
            case GroundInteractionType.OncomingMerge:
                data.who = NullIfEmpty(other);
                data.status = "Giving way to " + WhoOr(other, "traffic") + taxiDot;
                data.statusSeverity = 1;
                return;

            // Returns even when not vocalizing, so a same-direction follow never shows the
            // holding-position or reroute lines.
            case GroundInteractionType.SameDirectionFollow:
                // Only speak once the stop outlasts the normal taxi cadence —
                // a brisk bunching shows no line at all.
                if (f.groundResolverVocalize)
                {
                    data.who = NullIfEmpty(other);
                    data.status = "Giving way to " + WhoOr(other, "traffic") + taxiDot;
                    data.statusSeverity = 1;
                }
                return;

            // This case adds no wait suffix.
            case GroundInteractionType.DepartureSequence:
                // descriptor says "Following ...", not "giving way" — close-up continuation taxi
                data.who = NullIfEmpty(other);
                data.status = "Following " + WhoOr(other, "traffic");
                data.statusSeverity = 1;
                return;
        }

        if (f.isToldToHoldTaxiPosition)
        {
            data.status = "Holding position";
            data.statusSeverity = 1;
            return;
        }

        // Only Reroute and Remove give a line; the Remove case is severity 2, and any other kind
        // leaves status null.
        switch (f.groundResolverKind)
        {
            case TaxiDecisionKind.Reroute:
                data.status = "Re-routing";
                data.statusSeverity = 1;
                return;

            case TaxiDecisionKind.Remove:
                data.status = "Stuck — no route" + taxiDot;
                data.statusSeverity = 2;
                return;
        }
    }

    /// <summary>
    /// Populates statusDetails for an aircraft holding for departure: queue position when
    /// there is one, otherwise the aircraft using the runway and any wake turbulence wait.
    /// </summary>
    private void PopulateDepartureHoldDetail(Aircraft ac, AircraftStateFlags f, TrafficMapData data, bool includeQueue)
    {
        string runwayId = f.assignedRunway;
        AirportRunwayController rwCtrl = ac.ReturnClosestAirport()?.airportInstance?.RunwayController;
        if (rwCtrl == null || string.IsNullOrEmpty(runwayId))
        {
            return;
        }

        var details = new List<string>();

        // For example a position of 3 adds "#3 in queue" and skips the lead and wake lines.
        int queuePos = includeQueue ? rwCtrl.ReturnDepartureQueuePosition(runwayId, ac) : 1;
        if (includeQueue && queuePos > 1)
        {
            details.Add(string.Format("#{0} in queue", queuePos));
        }

        if (queuePos <= 1)
        {
            // The lead must be a different aircraft with a flight plan; it is also stored in who
            // so the map can filter on it.
            Aircraft lead = rwCtrl.ReturnHasAircraftTakingOffOrLanding(runwayId, ac);
            if (lead != null && lead != ac && lead.FlightPlan != null)
            {
                string leadCs = lead.FlightPlan.planCallsign;
                data.who = leadCs;

                AircraftStateFlags leadF = lead.AircraftStateFlags;
                // An arriving lead reads "Landing" while airborne and "Vacating" once on the
                // ground; any other lead reads "Departing".
                bool leadArriving = leadF != null && (leadF.isLandingPhase || leadF.hasLanded || leadF.hasLandingClearance);
                if (leadArriving && !lead.AircraftData.IsOnGround)
                {
                    details.Add("Landing " + leadCs);
                }
                else if (leadArriving)
                {
                    details.Add("Vacating " + leadCs);
                }
                else
                {
                    details.Add("Departing " + leadCs);
                }
            }

            if (rwCtrl.ReturnWakeBlocksDepartureById(runwayId, ac.AircraftData.AirframeWakeType))
            {
                // Rounded up, so 0.2 s left shows "Wake (0:01)"; zero or less shows plain "Wake".
                int wakeSecs = Mathf.CeilToInt(rwCtrl.ReturnWakeSeparationRemainingById(runwayId, ac.AircraftData.AirframeWakeType));
                details.Add(wakeSecs > 0 ? "Wake (" + FormatWait(wakeSecs) + ")" : "Wake");
            }
        }

        // With no lines statusDetails stays as it was and, on a fresh entry, is left out of the
        // JSON.
        if (details.Count > 0)
        {
            data.statusDetails = details.ToArray();
        }
    }

    /// <summary>
    /// Used to print a placeholder word when a callsign is null or empty.
    /// </summary>
    private static string WhoOr(string who, string fallback)
    {
        return string.IsNullOrEmpty(who) ? fallback : who;
    }

    /// <summary>
    /// Turns an empty callsign into null so who is omitted from the JSON instead of sent as "".
    /// </summary>
    private static string NullIfEmpty(string s)
    {
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>
    /// Minutes and zero-padded seconds: 95 gives "1:35", 605 gives "10:05", and negatives clamp to
    /// "0:00".
    /// </summary>
    private static string FormatWait(int seconds)
    {
        if (seconds < 0) seconds = 0;
        return $"{seconds / 60}:{seconds % 60:00}";
    }
    #endregion

    #region Map Status Sentences

    /// <summary>
    /// Maps the aircraft's performance configId onto a map category, falling back to the
    /// wake category when no configId is set.
    /// </summary>
    private static string GetAircraftCategory(Aircraft ac)
    {
        string configId = ac.AircraftPerformanceData.configId;
        string icao = ac.AircraftData.IcaoType;
        bool isJumboWide = !string.IsNullOrEmpty(icao) && (icao.StartsWith("B74") || icao.StartsWith("A34"));

        if (!string.IsNullOrEmpty(configId))
        {
            if (configId == "super_jet" || isJumboWide)
            {
                return "4jet";
            }
            if (configId == "heavy_jet" || configId == "medium_jet")
            {
                return "2jet";
            }
            if (configId == "light_jet")
            {
                return "bizjet";
            }
            if (configId == "heavy_turboprop" || configId == "medium_turboprop")
            {
                return "2prop";
            }
            if (configId == "heavy_prop" || configId == "medium_prop")
            {
                return "2prop";
            }
            if (configId == "light_turboprop")
            {
                return "1turboprop";
            }
            if (configId == "light_prop")
            {
                return "1prop";
            }
        }

        // Fallback when configId isn't set.
        switch (ac.AircraftData.AirframeWakeType)
        {
            // Medium and Heavy wake both map to "2jet".
            case AircraftData.WakeDesignation.Medium:
            case AircraftData.WakeDesignation.Heavy:
                return "2jet";
            case AircraftData.WakeDesignation.Super:
                return "4jet";
            default:
                // Every other wake value, Light included, maps to "1prop".
                return "1prop";
        }
    }
    #endregion

    #region Sim Link

    // Socket.IO namespace this producer connects to; traffic goes out on the
    // telemetry.traffic event.
    private const string SimlinkNamespace = "/v1/source";

    /// <summary>
    /// Builds one Simlink positions[] item for an aircraft, keyed by its external traffic id.
    /// The transponder code is left out when it isn't set.
    /// </summary>
    private SimlinkTrafficPosition BuildSimlinkTrafficPosition(Aircraft ac)
    {
        int xpdr = 0;
        if (!string.IsNullOrEmpty(ac.AircraftData.TransponderValue))
            int.TryParse(ac.AircraftData.TransponderValue, out xpdr);

        var position = new SimlinkTrafficPosition
        {
            Key = ac.AircraftData.TrafficExternalId,
            Aircraft = new SimlinkTrafficAircraftData
            {
                Callsign = ac.FlightPlan.planCallsign,
                Type = ac.AircraftData.IcaoType,
                Position = new SimlinkPosition { Latitude = ac.WorldPosition.worldCoord.latitude, Longitude = ac.WorldPosition.worldCoord.longitude },
                Altitude = new SimlinkAltitude { True = ac.AircraftData.Altitude },
                Speed = new SimlinkSpeed { Gs = ac.AircraftData.GroundSpeedKnots, Ias = ac.AircraftData.AirSpeedKnots },
                Heading = new SimlinkHeading { True = ac.AircraftData.HeadingTrue },
                Attitude = new SimlinkAttitude(),
                Transponder = xpdr > 0 ? xpdr : (int?)null,
            },
        };

        return position;
    }

    /// <summary>
    /// Runs without being awaited. A failed emit clears socketAvailable so SimlinkConnectionLoop
    /// rediscovers, and the stale client is disposed by the next ConnectSimlinkAsync.
    /// </summary>
    private async void EmitTrafficAsync(List<SimlinkTrafficPosition> payload)
    {
        // The positions array goes out as the single event argument.
        try
        {
            await client.EmitAsync("telemetry.traffic", new object[] { payload });
        }
        catch (Exception e)
        {
            // Emit failed — mark disconnected so the discovery loop retries, mDNS or
            // fallback, rather than silently dropping frames.
            EventLogger.Log("[TrafficMapHandler] Simlink v2 emit failed, marking disconnected: " + e.Message);
            socketAvailable = false;
        }
    }

    /// <summary>
    /// True only if the TCP connect finishes within 2 s and the socket reports connected. A refused
    /// connection throws and gives false, and the connection is closed again when the client is
    /// disposed.
    /// </summary>
    private async Task<bool> ServicePingAsync(string address, int port)
    {
        try
        {
            using (TcpClient clientTcp = new TcpClient())
            {
                Task connectTask = clientTcp.ConnectAsync(address, port);
                Task timeoutTask = Task.Delay(2000);
                Task completed = await Task.WhenAny(connectTask, timeoutTask);

                return completed == connectTask && clientTcp.Connected;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Disconnects and disposes the Simlink socket so the discovery loop can run
    /// DiscoverSimlinkAsync again after a drop.
    /// </summary>
    private void DisconnectAndDisposeSocket()
    {
        if (client == null)
        {
            return;
        }

        try
        {
            client.DisconnectAsync();
        }
        catch (Exception e)
        {
            EventLogger.Log("[TrafficMapHandler] Error disconnecting socket: " + e.Message, true);
        }
        finally
        {
            socketAvailable = false;
            client.Dispose();
            client = null;
        }
    }
    #endregion

    // Skipped while quitting is blocked; OnDisable performs the same shutdown.
    private void OnApplicationQuit()
    {
        if (ApplicationQuitGuard.QuitBlocked) return;
        StopAllCoroutines();
        // Fire-and-forget clear to any connected map clients before the WebSocket server goes down,
        // so the panel doesn't keep ghost aircraft after exit.
        BroadcastToClients(JsonConvert.SerializeObject(new { type = "clear-all" }));
        StopTrafficMapServer();
        StopMdnsListener();
        DisconnectAndDisposeSocket();
    }

    /// <summary>
    /// Tears down the server, the mDNS listener and the socket without a clear-all message.
    /// Enabling the component again only sets s_instance; StartMapServerUpdater has to be called to
    /// restart the loops.
    /// </summary>
    private void OnDisable()
    {
        StopAllCoroutines();
        StopTrafficMapServer();
        StopMdnsListener();
        DisconnectAndDisposeSocket();
    }

    private void OnEnable()
    {
        // The most recently enabled instance wins if more than one exists.
        s_instance = this; // newly connected map clients get the current snapshot from this instance
    }
}
