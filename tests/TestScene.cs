using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The engine stand-in keeps one scene per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs the stand-in's frame loop for tests and clears the scene between them.</summary>
public static class TestScene
{
    /// <summary>Before any test: the program's data as it ships, copied to a folder the program may write in.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void ShipData()
    {
        string temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "atc-tests-" + Environment.ProcessId);
        string shipped = System.IO.Path.GetFullPath(AppContext.BaseDirectory + "../../../../src/Data");
        foreach (string file in System.IO.Directory.GetFiles(shipped, "*", System.IO.SearchOption.AllDirectories))
        {
            string target = System.IO.Path.Combine(temp, "Data", System.IO.Path.GetRelativePath(shipped, file));
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
            System.IO.File.Copy(file, target, true);
        }
        Environment.SetEnvironmentVariable("UNITY_DATA_PATH", temp + "/Data");
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", temp + "/Persistent");
    }

    /// <summary>Runs frames of a fixed length (1/fps seconds) until the condition holds; false if it never did.</summary>
    public static bool RunUntil(Func<bool> condition, int maxFrames = 500, int fps = 50)
    {
        Time.captureFramerate = fps;
        for (int i = 0; i < maxFrames; i++)
        {
            if (condition()) return true;
            PlayerLoop.RunFrame();
        }
        return condition();
    }

    public static void Frames(int count, int fps = 50) => RunUntil(() => false, count, fps);

    // A loopback port nothing listens on.
    public static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        try { return ((System.Net.IPEndPoint)probe.LocalEndpoint).Port; } finally { probe.Stop(); }
    }

    public static void Clear()
    {
        PlayerLoop.Initialize();
        var roots = new List<GameObject>();
        SceneManager.GetActiveScene().GetRootGameObjects(roots);
        foreach (GameObject root in roots) UnityEngine.Object.DestroyImmediate(root);
    }
}

/// <summary>
/// Parts and assets made as a scene makes them: one part a type (made inactive, filled, woken by the rig), one shared asset a type,
/// the small value and event assets one a field name.
/// </summary>
abstract class SceneRig
{
    static readonly HashSet<string> PerName = new HashSet<string> { "BoolValue", "IntValue", "FloatValue", "StringValue", "VoidEvent", "StringEvent",
        "BoolEvent", "IntEvent", "FloatEvent", "AudioSFXEvent", "VoiceQualityValue", "ModelPriorityValue", "TransmissionValue", "CommDetailsValue" };
    readonly Dictionary<string, ScriptableObject> assets = new Dictionary<string, ScriptableObject>();
    protected readonly Dictionary<Type, Component> parts = new Dictionary<Type, Component>();
    protected readonly List<GameObject> made = new List<GameObject>();
    public readonly List<string> Log = new List<string>();
    public CommonData Data;
    public PlayerAircraft Player;

    public T Part<T>() where T : Component => (T)Part(typeof(T));

    protected Component Part(Type t)
    {
        if (parts.TryGetValue(t, out var c)) return c;
        var go = new GameObject(t.Name);
        go.SetActive(false);
        made.Add(go);
        parts[t] = c = go.AddComponent(t);
        Fill(c);
        return c;
    }

    public T Asset<T>(string field = null) where T : ScriptableObject => (T)Asset(typeof(T), field);

    public ScriptableObject Asset(Type t, string field)
    {
        string key = Key(PerName.Contains(t.Name) ? t.Name + ":" + field.Trim('<', '_').Replace(">k__BackingField", "").ToLowerInvariant() : t.FullName);
        if (assets.TryGetValue(key, out var a)) return a;
        assets[key] = a = ScriptableObject.CreateInstance(t);
        Fill(a);
        return a;
    }

    // Where the rig's scene joins assets of other names.
    protected virtual string Key(string key) => key;

    public void Value(string field, bool value) => Asset<BoolValue>(field).SetValue(value);

    // Fills the serialized references still empty, as the scene's references would be.
    protected abstract void Fill(object o, int depth = 0, GameObject owner = null);
}

/// <summary>
/// The services' stand-in for a test: answers http requests by path (the gateway and redirected hosts point here while it
/// lives) and holds websockets open (the bridge's port is written to its config the way the program writes it).
/// </summary>
sealed class Serve : IDisposable
{
    readonly System.Net.HttpListener http = new System.Net.HttpListener();
    readonly int port;
    readonly List<System.Net.WebSockets.WebSocket> sockets = new List<System.Net.WebSockets.WebSocket>();

    // The flight-planning and METAR services, answering from the service stand-in's data.
    public static string Stubs(string path) => path.StartsWith("/metar") ? Data("metars.txt") : path.StartsWith("/api/xml.fetcher.php") ? Data("flightplans/default.json") : null;
    static string Data(string file) => System.IO.File.ReadAllText(AppContext.BaseDirectory + "../../../../stubs/Services/data/" + file);

    public Serve(Func<string, string> answer)
    {
        port = TestScene.FreePort();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        Point();
        System.Threading.Tasks.Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                if (ctx.Request.IsWebSocketRequest)
                {
                    var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
                    lock (sockets) sockets.Add(ws);   // held, or the socket is collected and closes
                    _ = ws.ReceiveAsync(new byte[1 << 16], default);
                    continue;
                }
                string text = answer(ctx.Request.Url.PathAndQuery);
                ctx.Response.StatusCode = text == null ? 404 : 200;
                ctx.Response.OutputStream.Write(System.Text.Encoding.UTF8.GetBytes(text ?? ""));
                ctx.Response.Close();
            }
        });
    }

    public void Point()
    {
        Environment.SetEnvironmentVariable("TALTAREX_SERVER_URL", $"http://127.0.0.1:{port}/");
        Environment.SetEnvironmentVariable("UNITY_WEBREQUEST_REDIRECT", $"http://127.0.0.1:{port}");
        KeyBindingMapper.UpdatePortInConfigFile(port);
    }

    public void Dispose()
    {
        http.Close();
        Environment.SetEnvironmentVariable("TALTAREX_SERVER_URL", null);
        Environment.SetEnvironmentVariable("UNITY_WEBREQUEST_REDIRECT", null);
    }
}
