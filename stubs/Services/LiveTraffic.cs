// Stand-in for the live-traffic service: the program's OAuth broker (device authorization with PKCE, token poll and
// refresh; the user approves the code on this server's /device page) and the positions API, which answers the
// aircraft kept in data/live_traffic.json within the asked radius, as MessagePack, to a bearer of a token it issued.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public static class LiveTraffic
    {
        class DeviceGrant
        {
            public string DeviceCode, UserCode, Challenge;
            public DateTime Expires;
            public bool? Approved;
        }

        class Grant
        {
            public string RefreshToken, Scope;
            public DateTime AccessExpires;
        }

        const int DeviceCodeSeconds = 600, AccessSeconds = 3600;
        static readonly ConcurrentDictionary<string, DeviceGrant> devices = new ConcurrentDictionary<string, DeviceGrant>();
        static readonly ConcurrentDictionary<string, Grant> accessTokens = new ConcurrentDictionary<string, Grant>();
        static readonly ConcurrentDictionary<string, string> refreshTokens = new ConcurrentDictionary<string, string>();

        static JObject Body(Exchange x)
        {
            try { return JObject.Parse(x.Text); }
            catch (JsonException) { return new JObject(); }
        }

        static void OAuthError(Exchange x, int status, string error, string description) =>
            x.SendJson(status, new { error, error_description = description });

        static string Random(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public static void DeviceAuth(Exchange x)
        {
            if (Accounts.Validate(x.Request.Headers["X-Auth"]) == null) { OAuthError(x, 401, "invalid_token", "Session token not valid."); return; }
            JObject body = Body(x);
            string challenge = (string)body["code_challenge"];
            if (string.IsNullOrEmpty(challenge) || (string)body["code_challenge_method"] != "S256") { OAuthError(x, 400, "invalid_request", "PKCE S256 challenge needed."); return; }
            const string letters = "BCDFGHJKLMNPQRSTVWXZ";
            string userCode = new string(Enumerable.Range(0, 8).Select(_ => letters[RandomNumberGenerator.GetInt32(letters.Length)]).ToArray()).Insert(4, "-");
            var grant = new DeviceGrant { DeviceCode = Random(24), UserCode = userCode, Challenge = challenge, Expires = DateTime.UtcNow.AddSeconds(DeviceCodeSeconds) };
            devices[grant.DeviceCode] = grant;
            string page = $"http://127.0.0.1:{Program.Port}/device";
            Program.Log($"device code {userCode} issued; approve it at {page}");
            x.SendJson(200, new
            {
                device_code = grant.DeviceCode,
                user_code = userCode,
                verification_uri = page,
                verification_uri_complete = page + "?user_code=" + userCode,
                expires_in = DeviceCodeSeconds,
                interval = 5,
            });
        }

        /// <summary>GET shows the code and the choice; POST user_code=...&amp;decision=approve|deny records it.</summary>
        public static void VerificationPage(Exchange x)
        {
            if (x.Request.HttpMethod == "POST")
            {
                var form = System.Web.HttpUtility.ParseQueryString(x.Text);
                string code = (form["user_code"] ?? "").Trim().ToUpperInvariant();
                DeviceGrant grant = devices.Values.FirstOrDefault(d => d.UserCode == code && d.Expires > DateTime.UtcNow);
                if (grant == null) { Html(x, 404, "No pending request has this code."); return; }
                grant.Approved = form["decision"] == "approve";
                Program.Log($"device code {code} {(grant.Approved == true ? "approved" : "denied")}");
                Html(x, 200, grant.Approved == true ? "Linked. You can close this page." : "The request was denied.");
                return;
            }
            string given = WebUtility.HtmlEncode(x.Query("user_code") ?? "");
            Html(x, 200, "<form method=\"post\">Code: <input name=\"user_code\" value=\"" + given + "\"> " +
                         "<button name=\"decision\" value=\"approve\">Approve</button> <button name=\"decision\" value=\"deny\">Deny</button></form>");
        }

        static void Html(Exchange x, int status, string body) =>
            x.Send(status, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<html><body>" + body + "</body></html>"));

        public static void PollToken(Exchange x)
        {
            JObject body = Body(x);
            string deviceCode = (string)body["device_code"] ?? "";
            if (!devices.TryGetValue(deviceCode, out DeviceGrant grant)) { OAuthError(x, 400, "invalid_grant", "Unknown device code."); return; }
            if (grant.Expires < DateTime.UtcNow) { devices.TryRemove(deviceCode, out _); OAuthError(x, 400, "expired_token", "The device code has expired."); return; }
            if (grant.Approved == false) { devices.TryRemove(deviceCode, out _); OAuthError(x, 400, "access_denied", "The user denied the request."); return; }
            if (grant.Approved == null) { OAuthError(x, 400, "authorization_pending", "Waiting for the user."); return; }
            string verifier = (string)body["code_verifier"] ?? "";
            string expected = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            if (expected != grant.Challenge) { OAuthError(x, 400, "invalid_grant", "The code verifier does not match."); return; }
            devices.TryRemove(deviceCode, out _);
            x.SendJson(200, Issue((string)body["scope"] ?? "", Random(32)));
        }

        public static void Refresh(Exchange x)
        {
            string token = (string)Body(x)["refresh_token"] ?? "";
            if (!refreshTokens.TryRemove(token, out string scope)) { OAuthError(x, 400, "invalid_grant", "Unknown refresh token."); return; }
            x.SendJson(200, Issue(scope, Random(32)));
        }

        static object Issue(string scope, string refreshToken)
        {
            string access = Random(32);
            accessTokens[access] = new Grant { RefreshToken = refreshToken, Scope = scope, AccessExpires = DateTime.UtcNow.AddSeconds(AccessSeconds) };
            refreshTokens[refreshToken] = scope;
            return new { access_token = access, refresh_token = refreshToken, id_token = "", expires_in = AccessSeconds, token_type = "Bearer", scope };
        }

        /// <summary>GET ?lat&amp;lon&amp;radiusKm with a bearer token → MessagePack array of aircraft maps within the radius.</summary>
        public static void Positions(Exchange x)
        {
            string auth = x.Request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || !accessTokens.TryGetValue(auth.Substring(7), out Grant grant) || grant.AccessExpires < DateTime.UtcNow)
            {
                OAuthError(x, 401, "invalid_token", "Bearer token not valid.");
                return;
            }
            if (!double.TryParse(x.Query("lat"), NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)
                || !double.TryParse(x.Query("lon"), NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
            {
                OAuthError(x, 400, "invalid_request", "lat and lon are needed.");
                return;
            }
            double radius = double.TryParse(x.Query("radiusKm"), NumberStyles.Float, CultureInfo.InvariantCulture, out double r) ? r : 100;
            var aircraft = JArray.Parse(File.ReadAllText(Path.Combine(Program.DataPath, "live_traffic.json"))).OfType<JObject>()
                .Where(a => DistanceKm(lat, lon, (double)a["lat"], (double)a["lon"]) <= radius)
                .ToList();
            Program.Log($"live traffic near {lat:F3},{lon:F3} within {radius} km: {aircraft.Count}");
            x.Send(200, "application/msgpack", MessagePack.Write(new JArray(aircraft)));
        }

        static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
        {
            double p1 = lat1 * Math.PI / 180, p2 = lat2 * Math.PI / 180, dp = p2 - p1, dl = (lon2 - lon1) * Math.PI / 180;
            double a = Math.Sin(dp / 2) * Math.Sin(dp / 2) + Math.Cos(p1) * Math.Cos(p2) * Math.Sin(dl / 2) * Math.Sin(dl / 2);
            return 6371.0 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }
    }

    /// <summary>Writes JSON values as MessagePack (maps, arrays, strings, integers, float64, booleans, nil).</summary>
    public static class MessagePack
    {
        public static byte[] Write(JToken token)
        {
            var ms = new MemoryStream();
            Write(ms, token);
            return ms.ToArray();
        }

        static void Write(Stream s, JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var obj = (JObject)token;
                    Header(s, obj.Count, 0x80, 0xde, 0xdf);
                    foreach (var property in obj.Properties())
                    {
                        String(s, property.Name);
                        Write(s, property.Value);
                    }
                    break;
                case JTokenType.Array:
                    var array = (JArray)token;
                    Header(s, array.Count, 0x90, 0xdc, 0xdd);
                    foreach (JToken item in array) Write(s, item);
                    break;
                case JTokenType.String: String(s, (string)token); break;
                case JTokenType.Integer:
                    long v = (long)token;
                    if (v >= 0 && v <= 0x7f) s.WriteByte((byte)v);
                    else if (v < 0 && v >= -32) s.WriteByte((byte)(sbyte)v);
                    else { s.WriteByte(0xd3); BigEndian(s, BitConverter.GetBytes(v)); }
                    break;
                case JTokenType.Float: s.WriteByte(0xcb); BigEndian(s, BitConverter.GetBytes((double)token)); break;
                case JTokenType.Boolean: s.WriteByte((bool)token ? (byte)0xc3 : (byte)0xc2); break;
                default: s.WriteByte(0xc0); break;
            }
        }

        static void Header(Stream s, int count, int fix, int op16, int op32)
        {
            if (count < 16) s.WriteByte((byte)(fix | count));
            else if (count <= ushort.MaxValue) { s.WriteByte((byte)op16); BigEndian(s, BitConverter.GetBytes((ushort)count)); }
            else { s.WriteByte((byte)op32); BigEndian(s, BitConverter.GetBytes(count)); }
        }

        static void String(Stream s, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            if (bytes.Length < 32) s.WriteByte((byte)(0xa0 | bytes.Length));
            else if (bytes.Length <= byte.MaxValue) { s.WriteByte(0xd9); s.WriteByte((byte)bytes.Length); }
            else if (bytes.Length <= ushort.MaxValue) { s.WriteByte(0xda); BigEndian(s, BitConverter.GetBytes((ushort)bytes.Length)); }
            else { s.WriteByte(0xdb); BigEndian(s, BitConverter.GetBytes(bytes.Length)); }
            s.Write(bytes, 0, bytes.Length);
        }

        static void BigEndian(Stream s, byte[] bytes)
        {
            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
            s.Write(bytes, 0, bytes.Length);
        }
    }
}
