// Stand-in for the simulator bridge simconnect_ws: a local websocket server at
// ws://127.0.0.1:{sim_port}/sim_data (port from config.json in the working folder) that answers the
// program's facility-data requests by writing the airport JSON files it polls for, and carries
// push-to-talk and bound-key messages from the keys delivered to ws://127.0.0.1:{port}/input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SimBridge
{
    public static class Program
    {
        static readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> programClients = new ConcurrentDictionary<WebSocket, SemaphoreSlim>();
        static FacilityService facilities;
        static KeyBindings keys;
        static string metarToken;
        static string jwt;

        public static int Main(string[] args)
        {
            // stdout is a pipe the program never reads, so everything goes to stderr.
            metarToken = args.Length > 0 ? args[0] : string.Empty;
            Log($"started with a {metarToken.Length}-character METAR token");
            string mode = args.Length > 1 ? args[1] : string.Empty;
            string workDir = Directory.GetCurrentDirectory();

            keys = new KeyBindings(Path.Combine(workDir, "config.json"));
            if (!keys.Load())
            {
                Log("cannot read config.json in " + workDir);
                return 1;
            }
            facilities = new FacilityService(FindScenery(workDir), Path.Combine(workDir, "GeneratedAirports"), Path.Combine(workDir, "Database", "world.db"), mode);

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{keys.Port}/");
            try
            {
                listener.Start();
            }
            catch (Exception e)
            {
                Log($"cannot listen on port {keys.Port}: {e.Message}");
                return 1;
            }
            Log($"listening on ws://127.0.0.1:{keys.Port}/sim_data (scenery {facilities.SceneryPath}, mode '{mode}')");

            var stop = new CancellationTokenSource();
            WatchParent(stop);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Cancel(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Cancel();
            stop.Token.Register(() => { try { listener.Stop(); } catch { } });

            while (!stop.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch
                {
                    break;
                }
                _ = Task.Run(() => Handle(context, stop.Token));
            }
            return 0;
        }

        static string FindScenery(string workDir)
        {
            string env = Environment.GetEnvironmentVariable("SIM_SCENERY_PATH");
            if (!string.IsNullOrEmpty(env)) return env;
            string local = Path.Combine(workDir, "Scenery");
            if (Directory.Exists(local)) return local;
            return Path.Combine(AppContext.BaseDirectory, "Scenery");
        }

        /// <summary>
        /// The bridge lives as long as the program that started it: once its parent is gone it stops.
        /// </summary>
        static void WatchParent(CancellationTokenSource stop)
        {
            int parent = ParentId();
            if (parent <= 1) return;
            var thread = new Thread(() =>
            {
                while (!stop.IsCancellationRequested)
                {
                    Thread.Sleep(1000);
                    if (ParentId() != parent)
                    {
                        Log("program gone, stopping");
                        stop.Cancel();
                        Environment.Exit(0);
                    }
                }
            }) { IsBackground = true };
            thread.Start();
        }

        static int ParentId()
        {
            try
            {
                string stat = File.ReadAllText("/proc/self/stat");
                // "pid (comm) state ppid ...": comm may hold spaces, so read after the last ')'.
                string[] rest = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                return int.Parse(rest[1]);
            }
            catch
            {
                return -1;
            }
        }

        static async Task Handle(HttpListenerContext context, CancellationToken stop)
        {
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            try
            {
                if (path == "/input" && !context.Request.IsWebSocketRequest)
                {
                    // GET /input?key=32&state=down, for a plain HTTP client.
                    string key = context.Request.QueryString["key"];
                    string state = context.Request.QueryString["state"] ?? "press";
                    bool ok = key != null && await OnInput(state + " " + key);
                    context.Response.StatusCode = ok ? 204 : 400;
                    context.Response.Close();
                    return;
                }
                if (!context.Request.IsWebSocketRequest || (path != "/sim_data" && path != "/input"))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    return;
                }
                WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                if (path == "/sim_data")
                {
                    programClients[socket] = new SemaphoreSlim(1, 1);
                    Log("program connected");
                }
                try
                {
                    await Receive(socket, path == "/sim_data", stop);
                }
                finally
                {
                    programClients.TryRemove(socket, out _);
                    socket.Dispose();
                }
            }
            catch (Exception e)
            {
                Log("connection error: " + e.Message);
            }
        }

        static async Task Receive(WebSocket socket, bool fromProgram, CancellationToken stop)
        {
            var buffer = new byte[64 * 1024];
            var message = new MemoryStream();
            while (socket.State == WebSocketState.Open && !stop.IsCancellationRequested)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), stop);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                string text = Encoding.UTF8.GetString(message.ToArray());
                message.SetLength(0);
                if (fromProgram)
                {
                    string reply = OnProgramMessage(text);
                    if (reply != null) await Send(socket, reply);
                }
                else
                {
                    bool ok = await OnInput(text);
                    await SendRaw(socket, ok ? "ok" : "unknown input: " + text);
                }
            }
        }

        /// <summary>
        /// What the program sends: facility requests and polls, the session token, and key-binding
        /// reloads. Returns the reply, if any.
        /// </summary>
        static string OnProgramMessage(string text)
        {
            if (text == "ping") return "pong";
            if (text == "GetFacilitiesData") return facilities.Status();
            if (text == "KeyBindReload")
            {
                Log(keys.Load() ? "key bindings reloaded: " + string.Join(", ", keys.Bindings) : "key bindings unreadable, kept");
                return null;
            }
            int colon = text.IndexOf(':');
            string command = colon < 0 ? text : text.Substring(0, colon);
            string argument = colon < 0 ? string.Empty : text.Substring(colon + 1);
            switch (command)
            {
                case "LoadFacilitiesData":
                    facilities.Request(argument, traffic: false);
                    return null;
                case "LoadTrafficFacilitiesData":
                    facilities.Request(argument, traffic: true);
                    return null;
                case "UpdateJWT":
                    jwt = argument;
                    Log($"session token updated ({jwt.Length} characters)");
                    return null;
            }
            Log("unknown message: " + (text.Length > 80 ? text.Substring(0, 80) : text));
            return null;
        }

        /// <summary>
        /// A key as the keyboard hook would see it: "down VK", "up VK" or "press VK" (down then up),
        /// VK being the Windows virtual-key code the program saved in config.json. Keys bound to an
        /// action become the program's messages; other keys are ignored.
        /// </summary>
        static async Task<bool> OnInput(string text)
        {
            string[] parts = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || !int.TryParse(parts[1], out int vk) || vk <= 0) return false;
            string state = parts[0].ToLowerInvariant();
            if (state != "down" && state != "up" && state != "press") return false;
            foreach (string message in keys.MessagesFor(vk, state))
                await Broadcast(message);
            return true;
        }

        static async Task Broadcast(string message)
        {
            foreach (WebSocket socket in programClients.Keys.ToList())
            {
                try { await Send(socket, message); }
                catch (Exception e) { Log("send failed: " + e.Message); }
            }
        }

        static async Task Send(WebSocket socket, string message)
        {
            if (!programClients.TryGetValue(socket, out SemaphoreSlim gate))
            {
                await SendRaw(socket, message);
                return;
            }
            await gate.WaitAsync();
            try { await SendRaw(socket, message); }
            finally { gate.Release(); }
        }

        static Task SendRaw(WebSocket socket, string message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(message);
            return socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        public static void Log(string line)
        {
            Console.Error.WriteLine("[simconnect_ws] " + line);
        }
    }
}
