// Stand-in for the program's account service (/lm/api/v1/*, the password-link and chat-link hosts): keeps the accounts
// it is given in data/accounts.json (register, login, restore session, password and email change, logout, session
// token refresh). It owns no store: no product is ever owned, and every licence, version-set or code query is refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public static class Accounts
    {
        class Account
        {
            public string user_name;
            public string password;     // as the program sends it (a hex SHA-256 of the typed password)
            public string email;
            public string hardware_id;
            public DateTime created;
        }

        class Session
        {
            public string user_name;
            public string hardware_id;
        }

        class Store
        {
            public string token_secret;
            public List<Account> accounts = new List<Account>();
            public Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        }

        static readonly object sync = new object();
        static Store store;

        static string StorePath => Path.Combine(Program.DataPath, "accounts.json");
        static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

        static Store Load()
        {
            if (store != null) return store;
            store = File.Exists(StorePath) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(StorePath)) : new Store();
            if (string.IsNullOrEmpty(store.token_secret))
            {
                store.token_secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                Save();
            }
            return store;
        }

        static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
            string temp = StorePath + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(store, Formatting.Indented));
            File.Move(temp, StorePath, true);
        }

        public static bool Route(Exchange x, string name)
        {
            switch (name)
            {
                case "register_user": Register(x); return true;
                case "login_1": Login(x); return true;
                case "restore_session_1": Restore(x); return true;
                case "user_products": Products(x); return true;
                case "product_viewed": WithSession(x, "session_id", _ => x.SendText(200, "ok")); return true;
                case "logout": Logout(x); return true;
                case "token_refresh": TokenRefresh(x); return true;
                case "update_password": UpdatePassword(x); return true;
                case "email_check": EmailCheck(x); return true;
                case "update_email": UpdateEmail(x); return true;
                case "user_version_set": WithSession(x, "session_id", _ => x.SendJson(200, "[]")); return true;
                case "add_version_set": WithSession(x, "session_id", _ => x.SendText(403, "No version set is available for this password.")); return true;
                case "redeem_code": WithSession(x, "session_id", _ => x.SendText(403, "This code cannot be redeemed.")); return true;
                case "motd": x.SendEmpty(204); return true;
                case "llm_audit": x.SendText(200, "ok"); return true;
                default: return false;
            }
        }

        static JObject Json(Exchange x)
        {
            try { return x.Body.Length == 0 ? new JObject() : JObject.Parse(x.Text); }
            catch (JsonException) { return null; }
        }

        static string Field(JObject body, string name) => body?[name]?.Type == JTokenType.String ? (string)body[name] : null;

        static Account Find(string userName) =>
            store.accounts.FirstOrDefault(a => string.Equals(a.user_name, userName, StringComparison.OrdinalIgnoreCase));

        // The one products answer, in a session and on its own: nothing owned, nothing to confirm.
        static readonly string[] NoProducts = new string[0];

        static object SessionResponse(string sessionId, Account account) => new
        {
            session = sessionId,
            jwt_token = IssueToken(sessionId),
            user_name = account.user_name,
            user_email = account.email,
            max_units = 0,
            units_remaining = 0,
            owned_products = NoProducts,
            discord_user_name = "",
            discord_id = "",
        };

        static string NewSession(Account account, string hardwareId)
        {
            string id = Guid.NewGuid().ToString();
            store.sessions[id] = new Session { user_name = account.user_name, hardware_id = hardwareId ?? "" };
            Save();
            return id;
        }

        static void Register(Exchange x)
        {
            JObject body = Json(x);
            string name = Field(body, "user_name")?.Trim(), password = Field(body, "password"), email = Field(body, "email")?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(email) || !email.Contains('@'))
            {
                x.SendText(400, "A user name, a password and a valid email are needed.");
                return;
            }
            lock (sync)
            {
                Load();
                if (Find(name) != null) { x.SendText(409, "This user name is already taken."); return; }
                if (store.accounts.Any(a => a.email == email)) { x.SendText(409, "This email is already in use."); return; }
                var account = new Account { user_name = name, password = password, email = email, hardware_id = Field(body, "hardware_id") ?? "", created = DateTime.UtcNow };
                store.accounts.Add(account);
                string session = NewSession(account, account.hardware_id);
                Program.Log($"registered {name}");
                x.SendJson(200, SessionResponse(session, account));
            }
        }

        static void Login(Exchange x)
        {
            JObject body = Json(x);
            lock (sync)
            {
                Load();
                Account account = Find(Field(body, "user_name") ?? "");
                if (account == null || !FixedEquals(account.password, Field(body, "password")))
                {
                    x.SendEmpty(401);
                    return;
                }
                string session = NewSession(account, Field(body, "hardware_id"));
                x.SendJson(200, SessionResponse(session, account));
            }
        }

        static void Restore(Exchange x)
        {
            JObject body = Json(x);
            lock (sync)
            {
                Load();
                string id = Field(body, "session_id") ?? "";
                if (!store.sessions.TryGetValue(id, out Session session) || session.hardware_id != (Field(body, "hardware_id") ?? "")
                    || Find(session.user_name) is not Account account)
                {
                    x.SendEmpty(401);
                    return;
                }
                x.SendJson(200, SessionResponse(id, account));
            }
        }

        /// <summary>Runs the action with the account of the session named in the query or the body; 401 without one.</summary>
        static void WithSession(Exchange x, string field, Action<Account> action)
        {
            string id = x.Query(field) ?? Field(Json(x), field);
            lock (sync)
            {
                Load();
                if (id == null || !store.sessions.TryGetValue(id, out Session session) || Find(session.user_name) is not Account account)
                {
                    x.SendText(401, "Session not found.");
                    return;
                }
                action(account);
            }
        }

        static void Products(Exchange x) =>
            WithSession(x, "session_id", _ => x.SendJson(200, new { owned_products = NoProducts, product_confirmations = NoProducts }));

        static void Logout(Exchange x)
        {
            string id = Field(Json(x), "session_id");
            lock (sync)
            {
                Load();
                if (id != null && store.sessions.Remove(id)) Save();
            }
            x.SendText(200, "ok");
        }

        static void TokenRefresh(Exchange x) => WithSession(x, "session", _ => x.SendJson(200, new { jwt_token = IssueToken(Field(Json(x), "session")) }));

        static void UpdatePassword(Exchange x)
        {
            string password = Field(Json(x), "password");
            WithSession(x, "session", account =>
            {
                if (string.IsNullOrEmpty(password)) { x.SendText(400, "No password given."); return; }
                account.password = password;
                Save();
                x.SendText(200, "ok");
            });
        }

        static void EmailCheck(Exchange x)
        {
            string email = Field(Json(x), "user_email")?.Trim().ToLowerInvariant() ?? "";
            WithSession(x, "session_id", account =>
                x.SendText(200, store.accounts.Any(a => a != account && a.email == email) ? "in_use" : "unique"));
        }

        static void UpdateEmail(Exchange x)
        {
            string email = Field(Json(x), "user_email")?.Trim().ToLowerInvariant() ?? "";
            WithSession(x, "session_id", account =>
            {
                if (!email.Contains('@') || store.accounts.Any(a => a != account && a.email == email)) { x.SendText(409, "Email not available."); return; }
                account.email = email;
                Save();
                x.SendText(200, "ok");
            });
        }

        /// <summary>Password reset: there is no mail here, so the link that would be mailed is written to the log.</summary>
        public static void PasswordLink(Exchange x)
        {
            string email = Field(Json(x), "user_email")?.Trim().ToLowerInvariant() ?? "";
            lock (sync)
            {
                Load();
                Account account = store.accounts.FirstOrDefault(a => a.email == email);
                if (account == null) { x.SendText(404, "No account with this email."); return; }
                Program.Log($"password link for {account.user_name}: no mail is sent from this machine; change the password while signed in");
            }
            x.SendText(200, "ok");
        }

        /// <summary>The chat-account link: no account is ever linked here.</summary>
        public static void Discord(Exchange x)
        {
            if (x.Request.HttpMethod == "GET")
                x.Send(200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<html><body>Linking a chat account is not available on this machine.</body></html>"));
            else
                x.SendText(404, "No linked account.");
        }

        public static void AuditUpload(Exchange x)
        {
            if (Validate(x.Request.Headers["X-Auth"]) == null) { x.SendText(401, "Token not valid."); return; }
            x.SendText(200, "ok");
        }

        // ---- session tokens (HS256 JWT signed with the store's secret) ----

        static string IssueToken(string sessionId)
        {
            lock (sync)
            {
                Load();
                store.sessions.TryGetValue(sessionId ?? "", out Session session);
                long exp = DateTimeOffset.UtcNow.Add(TokenLifetime).ToUnixTimeSeconds();
                string header = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
                string payload = B64(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { sid = sessionId, sub = session?.user_name, exp })));
                return header + "." + payload + "." + Sign(header + "." + payload);
            }
        }

        /// <summary>The user name a live session token belongs to, or null.</summary>
        public static string Validate(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            string[] parts = token.Split('.');
            if (parts.Length != 3) return null;
            lock (sync)
            {
                Load();
                if (!FixedEquals(Sign(parts[0] + "." + parts[1]), parts[2])) return null;
                JObject payload;
                try { payload = JObject.Parse(Encoding.UTF8.GetString(FromB64(parts[1]))); }
                catch { return null; }
                if ((long?)payload["exp"] < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
                return store.sessions.TryGetValue((string)payload["sid"] ?? "", out Session session) ? session.user_name : null;
            }
        }

        static string Sign(string data)
        {
            using var hmac = new HMACSHA256(Convert.FromHexString(store.token_secret));
            return B64(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        static string B64(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        static byte[] FromB64(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }

        static bool FixedEquals(string a, string b) =>
            a != null && b != null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
    }
}
