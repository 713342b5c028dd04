/*
 * Static helpers that answer airport and radio questions from a local database, each opening its
 * own DatabaseConnection and disposing it before returning. The frequency check turns MHz strings
 * into integer kHz values and looks them up in the com table with one IN query. The name lookup
 * binds the ICAO id as a command parameter. The magnetic-variation and elevation lookups build
 * quoted literals through EscapeSqlLiteral and follow a Try pattern, returning false with a zero
 * out value when no non-null row exists.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System;
using UnityEngine;

public class AirportDataExtractorLocal
{
    /// <summary>
    /// True if any com station transmits on one of the given frequency forms in the 118-137 MHz range.
    /// For 25 kHz-raster frequencies the 5 kHz lower partner is also accepted, since frequencies
    /// may be stored with or without channel spacing applied.
    /// </summary>
    public static bool AnyStationUsesFrequency(IEnumerable<string> frequencyForms)
    {
        // A null sequence, or one with no usable entries (see the count check below), returns
        // false without touching the database.
        if (frequencyForms == null) return false;
        var kHzVariants = new List<string>();
        foreach (string form in frequencyForms)
        {
            if (string.IsNullOrEmpty(form)) continue;
            // Entries that are empty, not numeric under invariant culture, or outside 118.000
            // inclusive to 137.000 exclusive are skipped, not rejected as a whole.
            if (!float.TryParse(form, NumberStyles.Float, CultureInfo.InvariantCulture, out float mhz)) continue;
            if (mhz < 118f || mhz >= 137f) continue;
            // Rounding after scaling absorbs float error, so "118.025" becomes 118025 even though
            // 118.025f * 1000 is not exactly that.
            int kHz = (int)Math.Round(mhz * 1000);
            string exact = kHz.ToString(CultureInfo.InvariantCulture);
            if (!kHzVariants.Contains(exact)) kHzVariants.Add(exact);
            // Example: 118025 % 50 == 25, so 118020 is also searched; 118000 % 50 == 0, so only
            // 118000 is.
            if (kHz % 50 == 25)
            {
                string offset = (kHz - 5).ToString(CultureInfo.InvariantCulture);
                if (!kHzVariants.Contains(offset)) kHzVariants.Add(offset); // 25 kHz-raster offset partner
            }
        }
        // Nothing usable was parsed, so no query is run.
        if (kHzVariants.Count == 0) return false;
        bool found = false;
        string commandText = $"SELECT 1 FROM com WHERE frequency IN ({string.Join(",", kHzVariants)}) LIMIT 1";
        using (DatabaseConnection dbconnection = new DatabaseConnection())
        {
            // With LIMIT 1 the callback runs at most once, and any matching row sets found.
            dbconnection.ExecuteQuery(commandText, (IDataRecord record) => { found = true; });
        }
        return found;
    }
    /// <summary>
    /// Returns the airport_name of the last row read, or an empty string when no row matches; a
    /// null ICAO is bound as an empty string.
    /// </summary>
    public static string ReturnAirportNameFromDb(string icao)
    {
        string airportName = string.Empty;

        string commandText = "Select airport_name from airport where ident is @icao";
        using (DatabaseConnection dbconnection = new DatabaseConnection())
        {
            using (var command = dbconnection.conn.CreateCommand())
            {
                command.CommandText = commandText;
                IDbDataParameter icaoParameter = command.CreateParameter();
                icaoParameter.ParameterName = "@icao";
                icaoParameter.Value = icao ?? string.Empty;
                command.Parameters.Add(icaoParameter);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        airportName = reader[0].ToString();
                    }
                }
            }
        }
        return airportName;
    }

    public static bool TryGetAirportMagVar(string icao, out float magVar)
    {
        float result = 0f;
        bool found = false;

        string commandText = $"SELECT mag_var FROM airport WHERE ident = '{EscapeSqlLiteral(icao)}' AND mag_var IS NOT NULL LIMIT 1";
        using (DatabaseConnection dbconnection = new DatabaseConnection())
        {
            dbconnection.ExecuteQuery(commandText, (IDataRecord record) =>
            {
                if (record.IsDBNull(0)) return;
                // The stored double is narrowed to float; the out value stays 0 unless a non-null
                // row is read.
                result = (float)record.GetDouble(0);
                found = true;
            });
        }

        magVar = result;
        return found;
    }

    public static bool TryGetAirportElevation(string icao, out int elevationFeet)
    {
        int result = 0;
        bool found = false;

        string commandText = $"SELECT altitude FROM airport WHERE ident = '{EscapeSqlLiteral(icao)}' AND altitude IS NOT NULL LIMIT 1";
        using (DatabaseConnection dbconnection = new DatabaseConnection())
        {
            dbconnection.ExecuteQuery(commandText, (IDataRecord record) =>
            {
                if (record.IsDBNull(0)) return;
                // Convert.ToInt32 rounds a fractional stored value to the nearest integer rather
                // than truncating it.
                result = Convert.ToInt32(record.GetValue(0));
                found = true;
            });
        }

        elevationFeet = result;
        return found;
    }

    /// <summary>
    /// Doubles each single quote so the value stays one SQL string literal, e.g. O'X becomes O''X;
    /// null becomes an empty string.
    /// </summary>
    private static string EscapeSqlLiteral(string value)
    {
        return (value ?? string.Empty).Replace("'", "''");
    }
}
