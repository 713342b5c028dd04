// Stand-in for the program's data services and the flight-planning service, answering from files under data/:
// real-world parking (parking.json), the traffic schedule by time window (traffic_flights.json), airport exclusions
// (exclusions.json), flight plans by user id (flightplans/<id>.json) and METARs (metars.txt, one report a line,
// issued at :20 and :50 past the hour).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public static class DataServices
    {
        static string DataFile(string name) => Path.Combine(Program.DataPath, name);

        static JObject Body(Exchange x)
        {
            try { return JObject.Parse(x.Text); }
            catch (JsonException) { return null; }
        }

        /// <summary>POST {session_id, operator, registration, type, orig_icao, dest_icao, day_num} → [{DestLat, DestLon}].</summary>
        public static void Parking(Exchange x)
        {
            JObject body = Body(x);
            if (body == null) { x.SendText(400, "Body is not JSON."); return; }
            string dest = ((string)body["dest_icao"] ?? "").ToUpperInvariant();
            string op = ((string)body["operator"] ?? "").ToUpperInvariant();
            var all = JObject.Parse(File.ReadAllText(DataFile("parking.json")));
            var spots = (all[dest] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            // The operator's own stands when it has any at this airport, else every stand.
            var own = spots.Where(s => string.Equals((string)s["operator"], op, StringComparison.OrdinalIgnoreCase)).ToList();
            x.SendJson(200, (own.Count > 0 ? own : spots).Select(s => new { DestLat = (double)s["lat"], DestLon = (double)s["lon"] }).Distinct());
        }

        /// <summary>
        /// POST {session_id, low_end, high_end, orig, dest, low_end_player, high_end_player} (seconds into the UTC week, -1
        /// for none) → the flights airborne in the general window plus the flights to or from the player's airports that
        /// depart or arrive in the player window.
        /// </summary>
        public static void TrafficRange(Exchange x)
        {
            JObject body = Body(x);
            if (body == null) { x.SendText(400, "Body is not JSON."); return; }
            long low = (long?)body["low_end"] ?? -1, high = (long?)body["high_end"] ?? -1;
            long lowP = (long?)body["low_end_player"] ?? -1, highP = (long?)body["high_end_player"] ?? -1;
            var airports = new[] { (string)body["orig"], (string)body["dest"] }.Where(a => !string.IsNullOrEmpty(a)).Select(a => a.ToUpperInvariant()).ToList();

            var flights = JArray.Parse(File.ReadAllText(DataFile("traffic_flights.json"))).OfType<JObject>();
            var chosen = flights.Where(f =>
            {
                long dep = (long)f["OrigZuluSecs"], arr = (long)f["DestZuluSecs"];
                bool general = low >= 0 && high >= 0 && dep <= high && arr >= low;
                bool player = lowP >= 0 && highP >= 0
                    && (airports.Contains(((string)f["OrigIcao"] ?? "").ToUpperInvariant()) || airports.Contains(((string)f["DestIcao"] ?? "").ToUpperInvariant()))
                    && ((dep >= lowP && dep <= highP) || (arr >= lowP && arr <= highP));
                return general || player;
            }).ToList();
            Program.Log($"traffic range {low}-{high}, player {string.Join("/", airports)} {lowP}-{highP}: {chosen.Count} flights");
            x.SendJson(200, new JArray(chosen).ToString(Formatting.None));
        }

        /// <summary>The data files carry a comment line; answers are the JSON alone.</summary>
        static string Clean(string file) => JsonConvert.DeserializeObject<JToken>(File.ReadAllText(file)).ToString(Formatting.None);

        public static void Exclusions(Exchange x) => x.SendJson(200, Clean(DataFile("exclusions.json")));

        /// <summary>GET ?json=1&amp;userid=N → the flight plan filed under that user id.</summary>
        public static void FlightPlan(Exchange x)
        {
            string id = x.Query("userid") ?? "";
            if (!long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out _)) { x.SendText(400, "Error: no user id given."); return; }
            string file = DataFile(Path.Combine("flightplans", id + ".json"));
            if (!File.Exists(file)) { x.SendText(400, "Error: no flight plan for this user."); return; }
            x.SendJson(200, Clean(file));
        }

        /// <summary>GET ?ids=EGKK,EGJJ → the reports for those stations, one a line, as issued at the last :20 or :50.</summary>
        public static void Metar(Exchange x)
        {
            var ids = (x.Query("ids") ?? "").ToUpperInvariant().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            DateTime now = DateTime.UtcNow;
            DateTime issued = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute >= 50 ? 50 : now.Minute >= 20 ? 20 : 50, 0, DateTimeKind.Utc);
            if (now.Minute < 20) issued = issued.AddHours(-1);
            string stamp = issued.ToString("ddHHmm", CultureInfo.InvariantCulture) + "Z";
            var lines = File.ReadAllLines(DataFile("metars.txt"))
                .Where(l => l.Length > 5 && ids.Contains(l.Substring(0, 4)))
                .Select(l => System.Text.RegularExpressions.Regex.Replace(l, "^(\\w{4}) \\d{6}Z", "$1 " + stamp))
                .ToList();
            if (lines.Count == 0) { x.SendEmpty(204); return; }
            x.SendText(200, string.Join("\n", lines) + "\n");
        }
    }
}
