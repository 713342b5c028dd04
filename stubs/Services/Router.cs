// Stand-in for the routing of the program's service hosts: picks the service for a request by the program's service
// header the gateway callers send, else by the path the caller used (kept when the request is redirected here).
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Services
{
    public static class Router
    {
        public static async Task HandleAsync(System.Net.HttpListenerContext context)
        {
            if (context.Request.IsWebSocketRequest)
            {
                string tag = context.Request.Headers["TALTAREX-Service"] ?? string.Empty;
                Program.Log($"WS {context.Request.Url.AbsolutePath} service={tag}");
                if (tag == "en_stream_recog")
                    await Speech.StreamAsync(context);
                else
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                }
                return;
            }

            Exchange x;
            try { x = new Exchange(context); }
            catch (Exception e)
            {
                Program.Log("bad request: " + e.Message);
                try { context.Response.StatusCode = 400; context.Response.Close(); } catch { }
                return;
            }

            Program.Log($"{x.Request.HttpMethod} {x.Host}{x.Request.Url.PathAndQuery}{(x.Service.Length > 0 ? " service=" + x.Service : "")}");
            try
            {
                if (!Route(x))
                    x.SendText(404, "No such service here.");
            }
            catch (Exception e)
            {
                Program.Log($"error on {x.Path}: {e}");
                try { x.SendText(500, "Service error: " + e.Message); } catch { }
            }
        }

        static bool Route(Exchange x)
        {
            string method = x.Request.HttpMethod;
            switch (x.Service)
            {
                case "en_recog": Speech.Transcribe(x); return true;
                case "commandMatch":
                case "chat": LlmRelay.Complete(x); return true;
                case "llm-upload": Accounts.AuditUpload(x); return true;
                case "navigraph_device_auth": LiveTraffic.DeviceAuth(x); return true;
                case "navigraph_poll_token": LiveTraffic.PollToken(x); return true;
                case "navigraph_refresh": LiveTraffic.Refresh(x); return true;
                case "": break;
                default: return false;
            }

            string path = x.Path.TrimEnd('/');
            if (path.StartsWith("/lm/api/v1/", StringComparison.Ordinal))
                return Accounts.Route(x, path.Substring("/lm/api/v1/".Length));
            if (path == "/gen_link") { Accounts.PasswordLink(x); return true; }
            if (path.StartsWith("/api/v1/discord/account/", StringComparison.Ordinal)) { Accounts.Discord(x); return true; }

            switch (path)
            {
                case "/ds/api/v4/parking": DataServices.Parking(x); return true;
                case "/ds/api/v4/range": DataServices.TrafficRange(x); return true;
                case "/ds/api/v2/exclusions": DataServices.Exclusions(x); return true;
                case "/api/xml.fetcher.php": DataServices.FlightPlan(x); return true;
                case "/metar": DataServices.Metar(x); return true;
                case "/v1/real-traffic/positions/nearby": LiveTraffic.Positions(x); return true;
                case "/device": LiveTraffic.VerificationPage(x); return true;
            }

            // The speech relay is posted to its host's root with the voice and the text in the body.
            if (path == "" && method == "POST" && IsSpeechRelay(x))
            {
                Speech.Speak(x);
                return true;
            }
            if (path == "" && method == "GET")
            {
                x.SendText(200, "Local stand-in for the program's services.");
                return true;
            }
            return false;
        }

        static bool IsSpeechRelay(Exchange x)
        {
            if (x.Host.StartsWith("servicev2.speechrelay.", StringComparison.OrdinalIgnoreCase)) return true;
            try { return JObject.Parse(x.Text)["payload"]?["text"] != null; }
            catch { return false; }
        }
    }
}
