// Stand-in for the simulator's facility data of the airports the scenery folder has no file for: made from the world
// database the program ships (Database/world.db where the bridge starts): the airport's position, elevation and
// variation, its runways and its frequencies, as AIRPORT, RUNWAY and FREQUENCY records in the simulator's units.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace SimBridge
{
    public static class WorldFacility
    {
        const double MetresPerFoot = 0.3048;

        /// <summary>
        /// The simulator's frequency type for a world database station type; information and radio stations are unicoms
        /// there. Other types (ATIS, AWOS, ASOS, FSS, CTAF) are named alike.
        /// </summary>
        static readonly Dictionary<string, string> FrequencyTypes = new Dictionary<string, string>
        {
            ["D"] = "CLEARANCE", ["G"] = "GROUND", ["T"] = "TOWER", ["A"] = "APPROACH", ["C"] = "CENTER",
            ["UC"] = "UNICOM", ["MC"] = "MULTICOM", ["INF"] = "UNICOM", ["RDO"] = "UNICOM",
        };

        /// <summary>The airport's facility data, or null when the world database does not hold the airport.</summary>
        public static JsonObject Read(string dbPath, string ident)
        {
            if (!File.Exists(dbPath)) return null;
            using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            conn.Open();
            JsonObject airport = null;
            double altitude = 0;
            Query(conn, "SELECT name, laty, lonx, altitude, mag_var FROM airport WHERE ident = $ident", ident, r =>
            {
                altitude = (r.IsDBNull(3) ? 0 : r.GetDouble(3)) * MetresPerFoot;
                airport = new JsonObject
                {
                    ["ICAO"] = ident, ["NAME"] = r.IsDBNull(0) ? ident : r.GetString(0), ["LATITUDE"] = r.GetDouble(1), ["LONGITUDE"] = r.GetDouble(2),
                    ["ALTITUDE"] = altitude, ["MAGVAR"] = r.IsDBNull(4) ? 0 : r.GetDouble(4),
                };
            });
            if (airport == null) return null;

            var runways = new JsonArray();
            Query(conn, "SELECT primary_name, secondary_name, surface, length, width, heading, laty, lonx FROM runway WHERE airport_ident = $ident", ident, r =>
            {
                var runway = new JsonObject
                {
                    ["LATITUDE"] = r.GetDouble(6), ["LONGITUDE"] = r.GetDouble(7), ["ALTITUDE"] = altitude, ["HEADING"] = r.GetDouble(5),
                    ["LENGTH"] = r.GetDouble(3) * MetresPerFoot, ["WIDTH"] = r.GetDouble(4) * MetresPerFoot, ["SURFACE"] = r.IsDBNull(2) ? null : r.GetString(2),
                };
                End(runway, "PRIMARY", r.GetString(0));
                End(runway, "SECONDARY", r.GetString(1));
                runways.Add(runway);
            });

            var frequencies = new JsonArray();
            Query(conn, "SELECT type, frequency, name FROM com WHERE airport_ident = $ident", ident, r =>
            {
                string type = r.GetString(0);
                frequencies.Add(new JsonObject
                {
                    ["TYPE"] = FrequencyTypes.GetValueOrDefault(type, type),
                    ["FREQUENCY"] = r.GetInt64(1) * 1000,   // kHz to hertz
                    ["NAME"] = r.IsDBNull(2) ? string.Empty : r.GetString(2),
                });
            });
            return new JsonObject { ["AIRPORT"] = airport, ["RUNWAY"] = runways, ["FREQUENCY"] = frequencies };
        }

        /// <summary>A runway end's number and designator from its name: "09L" gives 9 and "L".</summary>
        static void End(JsonObject runway, string end, string name)
        {
            string digits = name.TrimEnd('L', 'R', 'C', 'W');
            runway[end + "_NUMBER"] = int.Parse(digits);
            runway[end + "_DESIGNATOR"] = digits.Length < name.Length ? name.Substring(digits.Length) : "NONE";
        }

        static void Query(SqliteConnection conn, string sql, string ident, Action<SqliteDataReader> row)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("$ident", ident);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) row(reader);
        }
    }
}
