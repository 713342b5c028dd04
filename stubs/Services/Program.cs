// Stand-in for the program's web services and the outside services it calls: one local HTTP server on 127.0.0.1
// (account, message of the day, products, parking, traffic data, speech-to-text, speech relay, LLM relay, the
// live-traffic broker and API, the flight-planning service, METARs). Requests come either straight (the service
// gateway address, which names the service in the program's service header) or redirected from their own hosts with
// the path kept and the original host in X-Forwarded-Host; routes go by that header, then by path.
//   Services [port]             serve (port also from SERVICES_PORT, default 8080)
//   Services build-db [sql db]  build the world database from its SQL text
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Services
{
    public static class Program
    {
        public static string DataPath { get; private set; }
        public static string AppDataPath { get; private set; }
        public static int Port { get; private set; }

        public static int Main(string[] args)
        {
            DataPath = Setting("SERVICES_DATA_PATH", Path.Combine(ProjectFolder(), "data"));
            AppDataPath = Setting("SERVICES_APPDATA_PATH", Path.Combine(ProjectFolder(), "..", "..", "src"));

            if (args.Length > 0 && args[0] == "build-db")
            {
                string sql = args.Length > 2 ? args[1] : WorldDb.DefaultSqlPath;
                string db = args.Length > 2 ? args[2] : WorldDb.DefaultDbPath;
                WorldDb.Build(sql, db);
                Console.WriteLine($"built {db} from {sql}");
                return 0;
            }

            Start(args.Length > 0 && int.TryParse(args[0], out int p) ? p : int.Parse(Setting("SERVICES_PORT", "8080")));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>Starts listening on 127.0.0.1:<paramref name="port"/>; requests are served on another thread until the listener is closed.</summary>
        public static HttpListener Start(int port)
        {
            DataPath ??= Setting("SERVICES_DATA_PATH", Path.Combine(ProjectFolder(), "data"));
            AppDataPath ??= Setting("SERVICES_APPDATA_PATH", Path.Combine(ProjectFolder(), "..", "..", "src"));
            Port = port;
            WorldDb.EnsureBuilt();

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            listener.Start();
            Log($"listening on http://127.0.0.1:{Port}/ (data {DataPath})");
            new Thread(() => Serve(listener)) { IsBackground = true, Name = "services" }.Start();
            return listener;
        }

        static void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException) { break; }
                Task.Run(() => Router.HandleAsync(context));
            }
        }

        public static string Setting(string name, string fallback)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        /// <summary>The folder holding Services.csproj (looked for upwards from the binary), else the working folder.</summary>
        static string ProjectFolder()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "Services.csproj")))
                    return dir.FullName;
            return Directory.GetCurrentDirectory();
        }

        public static void Log(string message)
        {
            Console.WriteLine($"[services {DateTime.Now:HH:mm:ss}] {message}");
        }
    }

    /// <summary>One exchange: the request body read once, and the answer written once.</summary>
    public class Exchange
    {
        public HttpListenerContext Context { get; }
        public HttpListenerRequest Request => Context.Request;
        public string Path { get; }
        public string Service { get; }
        public string Host { get; }
        public byte[] Body { get; }
        public string Text => Encoding.UTF8.GetString(Body);

        public Exchange(HttpListenerContext context)
        {
            Context = context;
            Path = context.Request.Url.AbsolutePath;
            Service = context.Request.Headers["TALTAREX-Service"] ?? string.Empty;
            Host = context.Request.Headers["X-Forwarded-Host"] ?? context.Request.UserHostName ?? string.Empty;
            using (var ms = new MemoryStream())
            {
                if (context.Request.HasEntityBody)
                    context.Request.InputStream.CopyTo(ms);
                Body = ms.ToArray();
            }
        }

        public string Query(string name) => Request.QueryString[name];

        public void Send(int status, string contentType, byte[] body)
        {
            var response = Context.Response;
            response.StatusCode = status;
            if (body != null && body.Length > 0)
            {
                response.ContentType = contentType;
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            response.Close();
        }

        public void SendText(int status, string text) => Send(status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text ?? string.Empty));

        public void SendJson(int status, object value) =>
            Send(status, "application/json", Encoding.UTF8.GetBytes(value is string s ? s : Newtonsoft.Json.JsonConvert.SerializeObject(value)));

        public void SendEmpty(int status) => Send(status, null, null);
    }
}
