using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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
        Environment.SetEnvironmentVariable("SERVER_URL", $"http://127.0.0.1:{port}/");
        Environment.SetEnvironmentVariable("UNITY_WEBREQUEST_REDIRECT", $"http://127.0.0.1:{port}");
        KeyBindingMapper.UpdatePortInConfigFile(port);
    }

    public void Dispose()
    {
        http.Close();
        Environment.SetEnvironmentVariable("SERVER_URL", null);
        Environment.SetEnvironmentVariable("UNITY_WEBREQUEST_REDIRECT", null);
    }
}

/// <summary>Builds objects as the scene does: inactive, serialized asset fields filled (one shared asset a type, the small value and
/// event assets one a field name), then woken.</summary>
static class Wire
{
    static readonly Dictionary<string, ScriptableObject> assets = new Dictionary<string, ScriptableObject>();
    static readonly HashSet<string> perName = new HashSet<string> { "BoolValue", "IntValue", "FloatValue", "StringValue", "VoidEvent",
        "StringEvent", "BoolEvent", "IntEvent", "VoiceQualityValue", "TransmissionValue", "CommDetailsValue", "ModelPriorityValue" };
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    public static void Reset() { TestScene.Clear(); assets.Clear(); }

    public static T Asset<T>(string field = null) where T : ScriptableObject => (T)Asset(typeof(T), field);

    static ScriptableObject Asset(Type t, string field)
    {
        string key = perName.Contains(t.Name) ? t.Name + ":" + field?.Replace("k__BackingField", "").Trim('<', '>', '_').ToLowerInvariant() : t.Name;
        if (!assets.TryGetValue(key, out var so)) { assets[key] = so = ScriptableObject.CreateInstance(t); Fill(so); }
        return so;
    }

    public static void Fill(object o, params object[] refs) => Fill(o, 0, refs, false);

    /// <summary>Fills a prefab's components: component fields get the prefab's own component of that type, added if missing.</summary>
    public static void FillPrefab(GameObject prefab, params object[] refs)
    {
        foreach (Component c in prefab.GetComponents<Component>()) Fill(c, 0, refs, true);
    }

    static void Fill(object o, int depth, object[] refs, bool own)
    {
        for (Type t = o.GetType(); t != null && t.Assembly.GetName().Name == "Program"; t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(All))
            {
                Type ft = f.FieldType;
                object given = Array.Find(refs, r => ft.IsInstanceOfType(r)), value = f.GetValue(o);
                if (given != null) f.SetValue(o, given);
                else if (f.IsNotSerialized || ft.IsAbstract || !(f.IsPublic || f.IsDefined(typeof(SerializeField))) || value is UnityEngine.Object) { }
                else if (typeof(ScriptableObject).IsAssignableFrom(ft)) f.SetValue(o, Asset(ft, f.Name));
                else if (own && o is Component owner && typeof(MonoBehaviour).IsAssignableFrom(ft) && !f.Name.Contains("refab"))
                {
                    Component part = owner.gameObject.GetComponent(ft);
                    if (part == null) Fill(part = owner.gameObject.AddComponent(ft), depth + 1, refs, own);
                    f.SetValue(o, part);
                }
                else if (value == null && ft == typeof(string)) f.SetValue(o, "");
                else if (value == null && ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) f.SetValue(o, Activator.CreateInstance(ft));
                else if (depth < 5 && ft.IsClass && ft.IsSerializable && ft.Assembly == t.Assembly)
                {
                    // the engine deserializes every serialized plain class, making those it finds missing
                    if (value == null) f.SetValue(o, value = ft.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(ft) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(ft));
                    Fill(value, depth + 1, refs, own);
                }
            }
    }

    public static T Make<T>(params object[] refs) where T : Component => Make<T>(null, refs);

    /// <summary>The component on a new object of its name; `before` sets what the scene holds before the object wakes.</summary>
    public static T Make<T>(Action<T> before, params object[] refs) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        T c = go.AddComponent<T>();
        Fill(c, refs);
        before?.Invoke(c);
        go.SetActive(true);
        return c;
    }

    /// <summary>A stand-in web service on a free loopback port, answering each request with the handler's (status, body); the
    /// program's outside addresses are pointed at it (the Unity stand-in's redirect setting) until it is disposed.</summary>
    public sealed class Service : IDisposable
    {
        readonly System.Net.HttpListener listener = new System.Net.HttpListener();
        public readonly List<(string path, string tag, string body)> Requests = new List<(string, string, string)>();
        public readonly string Url;

        public Service(Func<string, string, string, (int, byte[])> handler)
        {
            Url = $"http://127.0.0.1:{TestScene.FreePort()}";
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            Environment.SetEnvironmentVariable("UNITY_WEBREQUEST_REDIRECT", Url);
            System.Threading.Tasks.Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    if (context.Request.IsWebSocketRequest)   // the bridge's socket: held open
                    {
                        _ = (await context.AcceptWebSocketAsync(null)).WebSocket.ReceiveAsync(new byte[4096], default);
                        continue;
                    }
                    string body = new System.IO.StreamReader(context.Request.InputStream).ReadToEnd();
                    string path = context.Request.Url.PathAndQuery, tag = context.Request.Headers["TALTAREX-Service"] ?? context.Request.Headers["Authorization"];
                    lock (Requests) Requests.Add((path, tag, body));
                    var (status, answer) = handler(path, tag, body);
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(answer);
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("UNITY_WEBREQUEST_REDIRECT", null);
            listener.Close();
        }
    }

    /// <summary>Frames until the condition holds, letting real time pass for work on other threads and processes.</summary>
    public static bool Wait(Func<bool> condition, float seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!TestScene.RunUntil(condition, 5) && DateTime.UtcNow < until) System.Threading.Thread.Sleep(5);
        return condition();
    }

    static FieldInfo Field(object o, string name)
    {
        for (Type t = o.GetType(); t != null; t = t.BaseType)
            if ((t.GetField(name, All) ?? t.GetField($"<{name}>k__BackingField", All)) is FieldInfo f) return f;
        throw new MissingFieldException(o.GetType().Name, name);
    }

    public static void Set(object o, string field, object value) => Field(o, field).SetValue(o, value);

    public static object Get(object o, string field) => Field(o, field).GetValue(o);

    public static object Call(object o, string method, params object[] args) =>
        o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(o, args);
}
