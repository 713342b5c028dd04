// Stand-in for the simulator bridge's facility translation: turns the simulator's facility data
// for one airport (AIRPORT, RUNWAY, FREQUENCY, TAXI_PARKING, TAXI_POINT, TAXI_PATH, TAXI_NAME
// records, in the simulator's units: metres, degrees true, hertz) into the program's airport JSON.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace SimBridge
{
    public static class FacilityConverter
    {
        const double FeetPerMetre = 3.28083989501;
        const double EarthRadius = 6371008.8;

        static readonly string[] FrequencyTypes =
        {
            "NONE", "ATIS", "MULTICOM", "UNICOM", "CTAF", "GROUND", "TOWER", "CLEARANCE", "APPROACH",
            "DEPARTURE", "CENTER", "FSS", "AWOS", "ASOS", "CLEARANCE_PRE_TAXI", "REMOTE_CLEARANCE_DELIVERY",
        };

        static readonly string[] ParkingNames = BuildParkingNames();
        static readonly string[] Designators = { "", "L", "R", "C", "W", "A", "B" };
        static readonly string[] PavedSurfaces = { "ASPHALT", "CONCRETE", "BITUMINOUS", "TARMAC", "MACADAM", "BRICK", "CEMENT" };

        static string[] BuildParkingNames()
        {
            var names = new List<string> { "NONE", "PARKING", "N_PARKING", "NE_PARKING", "E_PARKING", "SE_PARKING", "S_PARKING", "SW_PARKING", "W_PARKING", "NW_PARKING", "GATE", "DOCK" };
            for (char c = 'A'; c <= 'Z'; c++) names.Add("GATE_" + c);
            return names.ToArray();
        }

        public static JsonObject Convert(JsonNode facility, bool traffic)
        {
            JsonNode airport = facility["AIRPORT"] ?? throw new FormatException("no AIRPORT record");
            string icao = Text(airport, "ICAO");
            if (string.IsNullOrEmpty(icao)) throw new FormatException("AIRPORT has no ICAO");
            double lat = Number(airport, "LATITUDE"), lon = Number(airport, "LONGITUDE");

            JsonArray runways = Runways(Records(facility, "RUNWAY"));
            JsonArray approaches = Copy(facility["approaches"]);
            bool hasIls = runways.Any(r => r["hasIls"].GetValue<bool>());

            var result = new JsonObject
            {
                ["icaoId"] = icao.ToUpperInvariant(),
                ["name"] = Text(airport, "NAME"),
                ["hasIfr"] = hasIls || approaches.Count > 0,
                ["latitude"] = lat,
                ["longitude"] = lon,
                ["elevationFeet"] = (int)Math.Round(Number(airport, "ALTITUDE") * FeetPerMetre),
                ["magneticVariation"] = Number(airport, "MAGVAR", 0),
                ["runways"] = runways,
                ["comms"] = Comms(Records(facility, "FREQUENCY")),
                ["approaches"] = approaches,
                ["sids"] = Copy(facility["sids"]),
                ["stars"] = Copy(facility["stars"]),
            };
            // A traffic airport carries runways, procedures and comms, not the ground network.
            if (traffic)
            {
                result["gates"] = new JsonArray();
                result["rawTaxiPoints"] = new JsonArray();
            }
            else
            {
                List<JsonNode> parkings = Records(facility, "TAXI_PARKING");
                result["gates"] = Gates(parkings);
                result["rawTaxiPoints"] = TaxiPoints(icao.ToUpperInvariant(), Records(facility, "TAXI_POINT"), parkings,
                    Records(facility, "TAXI_PATH"), Records(facility, "TAXI_NAME"));
            }
            return result;
        }

        // ---- runways ---------------------------------------------------------------------------

        static JsonArray Runways(List<JsonNode> records)
        {
            var ends = new JsonArray();
            foreach (JsonNode r in records)
            {
                double heading = Number(r, "HEADING");
                double lengthM = Number(r, "LENGTH"), widthM = Number(r, "WIDTH");
                if (lengthM <= 0) throw new FormatException("RUNWAY without LENGTH");
                string primary = RunwayId(r, "PRIMARY");
                string secondary = RunwayId(r, "SECONDARY");
                bool parallel = records.Any(o => o != r && AngleBetween(Number(o, "HEADING"), heading) < 10);
                if (primary != null)
                    ends.Add(RunwayEnd(r, "PRIMARY", primary, secondary, heading, lengthM, widthM, parallel));
                if (secondary != null)
                    ends.Add(RunwayEnd(r, "SECONDARY", secondary, primary, Normalize(heading + 180), lengthM, widthM, parallel));
            }
            return ends;
        }

        static string RunwayId(JsonNode r, string end)
        {
            int number = (int)Number(r, end + "_NUMBER", 0);
            if (number <= 0 || number > 36) return null;
            JsonNode d = r[end + "_DESIGNATOR"];
            string designator = d == null ? "" :
                d.GetValueKind() == System.Text.Json.JsonValueKind.Number ? Designators[Math.Clamp(d.GetValue<int>(), 0, Designators.Length - 1)] :
                d.GetValue<string>() switch { "LEFT" => "L", "RIGHT" => "R", "CENTER" => "C", "WATER" => "W", "NONE" => "", var s => s };
            return number.ToString("00", CultureInfo.InvariantCulture) + designator;
        }

        /// <summary>
        /// One runway end: Extended is where its pavement begins, Start its landing threshold (past
        /// any displaced threshold), End the far end of the pavement.
        /// </summary>
        static JsonObject RunwayEnd(JsonNode r, string end, string id, string reverse, double heading, double lengthM, double widthM, bool parallel)
        {
            double lat = Number(r, "LATITUDE"), lon = Number(r, "LONGITUDE");
            double altFt = Number(r, "ALTITUDE") * FeetPerMetre;
            double displacedM = Number(r[end + "_THRESHOLD"], "LENGTH", 0);
            Destination(lat, lon, heading + 180, lengthM / 2, out double extLat, out double extLon);
            Destination(extLat, extLon, heading, displacedM, out double startLat, out double startLon);
            Destination(lat, lon, heading, lengthM / 2, out double endLat, out double endLon);
            string surface = Text(r, "SURFACE")?.ToUpperInvariant();
            string ils = Text(r, end + "_ILS_ICAO");
            var result = new JsonObject
            {
                ["runwayIdentifier"] = id,
                ["latitudeStartExtended"] = extLat,
                ["longitudeStartExtended"] = extLon,
                ["latitudeStart"] = startLat,
                ["longitudeStart"] = startLon,
                ["altitudeStart"] = altFt,
                ["latitudeCenter"] = lat,
                ["longitudeCenter"] = lon,
                ["altitudeCenter"] = altFt,
                ["latitudeEnd"] = endLat,
                ["longitudeEnd"] = endLon,
                ["altitudeEnd"] = altFt,
                // The program keeps the true bearing under this name.
                ["magneticBearingDegrees"] = heading,
                ["lengthFeet"] = (int)Math.Round(lengthM * FeetPerMetre),
                ["widthFeet"] = (int)Math.Round(widthM * FeetPerMetre),
                ["slope"] = Number(r, "SLOPE", 0),
                ["lengthFeetLanding"] = (int)Math.Round((lengthM - displacedM) * FeetPerMetre),
                ["lengthFeetExtended"] = (int)Math.Round(lengthM * FeetPerMetre),
                ["hasParallel"] = parallel,
                ["hasIls"] = !string.IsNullOrEmpty(ils),
                ["reverseRunwayIdentifier"] = reverse ?? string.Empty,
                ["isSingleEnd"] = reverse == null,
                ["isPaved"] = surface == null || PavedSurfaces.Contains(surface),
            };
            foreach (string part in new[] { "BLASTPAD", "THRESHOLD", "OVERRUN" })
            {
                JsonNode p = r[end + "_" + part];
                string name = part.ToLowerInvariant();
                result[name + "Length"] = Number(p, "LENGTH", 0);
                result[name + "Width"] = Number(p, "WIDTH", 0);
                result[name + "Enable"] = (int)Number(p, "ENABLE", p == null ? 0 : 1);
            }
            return result;
        }

        // ---- frequencies -----------------------------------------------------------------------

        static JsonArray Comms(List<JsonNode> records)
        {
            var comms = new JsonArray();
            foreach (JsonNode f in records)
            {
                JsonNode t = f["TYPE"];
                string type = t == null ? "NONE" :
                    t.GetValueKind() == System.Text.Json.JsonValueKind.Number ? FrequencyTypes.ElementAtOrDefault(t.GetValue<int>()) ?? "NONE" :
                    t.GetValue<string>().ToUpperInvariant();
                double value = Number(f, "FREQUENCY");
                // Hertz as the simulator gives them; a value already in MHz is taken as it is.
                double mhz = value > 1000 ? value / 1e6 : value;
                string name = Text(f, "NAME") ?? string.Empty;
                comms.Add(new JsonObject
                {
                    ["frequency"] = ProgramFrequency(type),
                    ["commValue"] = mhz.ToString("0.000", CultureInfo.InvariantCulture),
                    ["commName"] = name,
                    ["commNameTitle"] = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name.ToLowerInvariant()),
                    ["frequencyTypeAsString"] = type,
                });
            }
            return comms;
        }

        /// <summary>
        /// The program's Frequency enum value for a simulator frequency type.
        /// </summary>
        static int ProgramFrequency(string type)
        {
            switch (type)
            {
                case "ATIS": return 2;
                case "AWOS": case "ASOS": return 3;
                case "CLEARANCE": case "CLEARANCE_PRE_TAXI": case "REMOTE_CLEARANCE_DELIVERY": return 4;
                case "GROUND": return 5;
                case "TOWER": return 6;
                case "UNICOM": case "MULTICOM": case "CTAF": return 7;
                case "APPROACH": case "DEPARTURE": return 10;
                case "CENTER": return 11;
                case "FSS": return 13;
                default: return 1;
            }
        }

        // ---- parking and the taxi network ------------------------------------------------------

        static JsonArray Gates(List<JsonNode> parkings)
        {
            var gates = new JsonArray();
            for (int i = 0; i < parkings.Count; i++)
            {
                JsonNode p = parkings[i];
                List<string> airlines = (p["AIRLINE_CODES"] as JsonArray)?.Select(a => a.GetValue<string>()).ToList() ?? new List<string>();
                gates.Add(new JsonObject
                {
                    ["gateName"] = EnumText(p["NAME"], ParkingNames, "NONE"),
                    ["gateNumber"] = (int)Number(p, "NUMBER", 0),
                    ["gateSuffix"] = Suffix(p["SUFFIX"]),
                    ["BiasX"] = Number(p, "BIAS_X"),
                    ["BiasZ"] = Number(p, "BIAS_Z"),
                    ["radius"] = Number(p, "RADIUS", 0),
                    ["heading"] = Number(p, "HEADING", 0),
                    ["gateType"] = GateType((int)Number(p, "TYPE", 0)),
                    ["numberAirlines"] = airlines.Count,
                    ["Airlines"] = new JsonArray(airlines.Select(a => (JsonNode)new JsonObject { ["AirlineName"] = a }).ToArray()),
                    ["AllowedAirlineCodes"] = new JsonArray(airlines.Select(a => (JsonNode)a).ToArray()),
                    ["parkingIndex"] = i,
                });
            }
            return gates;
        }

        /// <summary>
        /// The program's GateType for a simulator parking type: ramps, cargo, military cargo,
        /// military combat, gates, docks.
        /// </summary>
        static int GateType(int type)
        {
            switch (type)
            {
                case 1: case 2: case 3: case 4: case 14: return 1;
                case 5: return 2;
                case 6: return 3;
                case 7: return 4;
                case 8: case 9: case 10: case 15: return 5;
                case 11: return 6;
                default: return 0;
            }
        }

        static string Suffix(JsonNode s)
        {
            if (s == null) return "NONE";
            if (s.GetValueKind() == System.Text.Json.JsonValueKind.Number)
            {
                int n = s.GetValue<int>();
                return n >= 1 && n <= 26 ? ((char)('A' + n - 1)).ToString() : "NONE";
            }
            return s.GetValue<string>();
        }

        /// <summary>
        /// Taxi points, then one point for each parking spot at its offset; each path joins its two
        /// ends both ways. A parking path's END is the parking spot's index.
        /// </summary>
        static JsonArray TaxiPoints(string icao, List<JsonNode> points, List<JsonNode> parkings, List<JsonNode> paths, List<JsonNode> names)
        {
            var all = new List<JsonObject>();
            foreach (JsonNode p in points)
                all.Add(Point(icao, all.Count, (int)Number(p, "TYPE", 1), (int)Number(p, "ORIENTATION", 0), Number(p, "BIAS_X"), Number(p, "BIAS_Z")));
            int firstParking = all.Count;
            foreach (JsonNode p in parkings)
                all.Add(Point(icao, all.Count, 1, 0, Number(p, "BIAS_X"), Number(p, "BIAS_Z")));

            foreach (JsonNode path in paths)
            {
                int type = (int)Number(path, "TYPE", 1);
                bool parking = type == 3;
                int start = (int)Number(path, "START");
                int end = (int)Number(path, "END") + (parking ? firstParking : 0);
                if (start < 0 || start >= all.Count || end < 0 || end >= all.Count)
                    throw new FormatException($"TAXI_PATH {start}-{end} names no point");
                string name = type == 2 ? RunwayPathName(path) : names.ElementAtOrDefault((int)Number(path, "NAME_INDEX", -1)) is JsonNode n ? Text(n, "NAME") : string.Empty;
                float widthFeet = (float)(Number(path, "WIDTH", 0) * FeetPerMetre);
                Connect(all[start], all[end], name, parking, type, widthFeet);
                Connect(all[end], all[start], name, parking, type, widthFeet);
            }
            var result = new JsonArray();
            foreach (JsonObject p in all)
            {
                p["isTerminus"] = p["connections"].AsArray().Count != 2;   // where paths end or meet, not where one path goes on into the next
                result.Add(p);
            }
            return result;
        }

        static string RunwayPathName(JsonNode path)
        {
            int number = (int)Number(path, "RUNWAY_NUMBER", 0);
            if (number <= 0) return string.Empty;
            int d = (int)Number(path, "RUNWAY_DESIGNATOR", 0);
            return number.ToString("00", CultureInfo.InvariantCulture) + Designators[Math.Clamp(d, 0, Designators.Length - 1)];
        }

        static JsonObject Point(string icao, int index, int type, int orientation, double biasX, double biasZ)
        {
            return new JsonObject
            {
                ["guid"] = $"{icao}-{index}",
                ["pointType"] = type,
                ["orientation"] = orientation,
                ["biasX"] = biasX,
                ["biasZ"] = biasZ,
                ["connections"] = new JsonArray(),
            };
        }

        static void Connect(JsonObject from, JsonObject to, string name, bool isGate, int type, float widthFeet)
        {
            from["connections"].AsArray().Add(new JsonObject
            {
                ["icao"] = name ?? string.Empty,
                ["widthFeet"] = widthFeet,
                ["pathType"] = type,
                ["isGate"] = isGate,
                ["taxiPointGuid"] = to["guid"].GetValue<string>(),
            });
        }

        // ---- helpers ---------------------------------------------------------------------------

        static List<JsonNode> Records(JsonNode facility, string name)
        {
            return (facility[name] as JsonArray)?.Where(n => n != null).ToList() ?? new List<JsonNode>();
        }

        static JsonArray Copy(JsonNode node)
        {
            return node is JsonArray a ? (JsonArray)a.DeepClone() : new JsonArray();
        }

        static double Number(JsonNode node, string name, double? fallback = null)
        {
            JsonNode v = node?[name];
            if (v == null)
            {
                if (fallback.HasValue) return fallback.Value;
                throw new FormatException($"missing {name}");
            }
            return v.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? double.Parse(v.GetValue<string>(), CultureInfo.InvariantCulture)
                : v.GetValue<double>();
        }

        static string Text(JsonNode node, string name)
        {
            JsonNode v = node?[name];
            return v == null ? null : v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString();
        }

        static string EnumText(JsonNode v, string[] names, string fallback)
        {
            if (v == null) return fallback;
            if (v.GetValueKind() == System.Text.Json.JsonValueKind.Number) return names.ElementAtOrDefault(v.GetValue<int>()) ?? fallback;
            return v.GetValue<string>();
        }

        static double Normalize(double heading)
        {
            heading %= 360;
            return heading < 0 ? heading + 360 : heading;
        }

        static double AngleBetween(double a, double b)
        {
            double d = Math.Abs(Normalize(a) - Normalize(b)) % 180;
            return Math.Min(d, 180 - d);
        }

        static void Destination(double lat, double lon, double bearing, double metres, out double outLat, out double outLon)
        {
            double d = metres / EarthRadius, b = bearing * Math.PI / 180;
            double p1 = lat * Math.PI / 180, l1 = lon * Math.PI / 180;
            double p2 = Math.Asin(Math.Sin(p1) * Math.Cos(d) + Math.Cos(p1) * Math.Sin(d) * Math.Cos(b));
            double l2 = l1 + Math.Atan2(Math.Sin(b) * Math.Sin(d) * Math.Cos(p1), Math.Cos(d) - Math.Sin(p1) * Math.Sin(p2));
            outLat = p2 * 180 / Math.PI;
            outLon = (l2 * 180 / Math.PI + 540) % 360 - 180;
        }
    }
}
