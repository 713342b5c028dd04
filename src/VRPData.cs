using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>
/// Holds the full list of Visual Reporting Points (VRPs) for the project, across all countries.
///
/// VRPs are plain-language, human-readable checkpoints used by pilots of visual (non-IFR) traffic
/// to orient themselves and report their position to ATC. They are imported from a CSV
/// (Name, Lat, Lon, one unused column, associated ICAO codes) and saved into a ScriptableObject asset.
/// Each VRP stores its country, set at import time from the country chosen for the import.
/// </summary>
[CreateAssetMenu(menuName = "TorriLio/VRP Data Asset")]
public class VRPData : ScriptableObject
{
    [SerializeField]
    List<VRPPoint> vrpPoints = new List<VRPPoint>();

    /// <summary>Which country to tag imported VRPs with.</summary>
    [Tooltip("Country to tag rows with when importing a CSV.")]
    [SerializeField]
    VRPCountry importCountry;

    public IReadOnlyList<VRPPoint> VRPPoints => vrpPoints;

    /// <summary>
    /// Imports VRP points from a CSV file (header on the first line). Columns, in order: Name, Lat, Lon,
    /// a column that is not read, and the associated ICAO code(s) separated by commas. Coordinates are in
    /// degrees-minutes-seconds form (e.g. "513737.15N", "0003614.77W").
    ///
    /// Every row is tagged with the selected <paramref name="country" />.
    /// </summary>
    /// <param name="country">Which country to tag the imported rows with.</param>
    /// <returns>Tuple of (imported, skipped).</returns>
    public (int imported, int skipped) ImportFromCsvFile(string filePath, VRPCountry country)
    {
        // A missing or blank path returns (0, 0) before the remove below, so existing points for
        // the country survive a bad path.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            Debug.LogError("[VRP] CSV not found: " + filePath);
            return (0, 0);
        }

        // Full replace for the chosen country only - other countries are untouched.
        vrpPoints.RemoveAll(p => p != null && p.countryCode == country);

        // Reads the whole file at once; an empty file or a header-only file imports nothing but
        // has still cleared the country's points.
        string[] lines = File.ReadAllLines(filePath);
        int imported = 0, skipped = 0;

        // i = 1 skips the header row.
        for (int i = 1; i < lines.Length; i++)
        {
            string line = lines[i];
            // Blank lines are dropped without counting as skipped, so skipped counts only
            // malformed rows.
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // Fewer than five fields means the ICAO column is missing; extra fields beyond five
            // are ignored.
            List<string> fields = ParseCsvLine(line);
            if (fields.Count < 5)
            {
                skipped++;
                continue;
            }

            string vrpName = fields[0].Trim();
            if (string.IsNullOrEmpty(vrpName))
            {
                skipped++;
                continue;
            }

            // Both coordinates must parse or the row is skipped; the warning keeps the raw text so
            // the bad cell can be found.
            if (!TryParseDms(fields[1], isLongitude: false, out double latitude) ||
                !TryParseDms(fields[2], isLongitude: true, out double longitude))
            {
                Debug.LogWarning($"[VRP] Skipped '{vrpName}' - bad coordinates ('{fields[1]}', '{fields[2]}')");
                skipped++;
                continue;
            }

            // Associated aerodromes come from the fifth column as a comma-separated list of ICAO codes.
            var associatedIcaos = new List<string>();
            // A quoted fifth field like "EGLL, EGKK" arrives here whole, because the CSV parser
            // kept its inner commas; an empty field yields an empty list.
            foreach (string part in fields[4].Split(','))
            {
                // Upper-cased so "egll" and "EGLL" compare equal later.
                string icao = part.Trim().ToUpperInvariant();
                if (!string.IsNullOrEmpty(icao))
                {
                    associatedIcaos.Add(icao);
                }
            }

            vrpPoints.Add(new VRPPoint
            {
                name = vrpName,
                latitude = latitude,
                longitude = longitude,
                countryCode = country,
                associatedIcaos = associatedIcaos
            });

            imported++;
        }

        Debug.Log($"[VRP] Imported {imported} {country} VRPs ({skipped} skipped). Total points: {vrpPoints.Count}.");
        return (imported, skipped);
    }

    // Minimal CSV parser: handles double-quoted fields containing commas.
    static List<string> ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var sb = new System.Text.StringBuilder();
        bool inQuotes = false;

        // Quote characters are dropped, not kept; a doubled quote inside a quoted field toggles
        // twice and leaves no quote in the text.
        foreach (char c in line)
        {
            if (c == '"')
            {
                inQuotes = !inQuotes;
            }
            else if (c == ',' && !inQuotes)
            {
                fields.Add(sb.ToString());
                sb.Clear();
            }
            else
            {
                sb.Append(c);
            }
        }

        // The last field has no trailing comma, so it is added after the loop; an empty line still
        // yields one empty field.
        fields.Add(sb.ToString());
        return fields;
    }

    /// <summary>
    /// Parses a raw DMS coordinate from the CSV into decimal degrees.
    /// Format: DDMMSS[.ss]H or DDDMMSS[.ss]H where H is the hemisphere letter (N/S for latitude, E/W for longitude).
    /// Latitude has a 2-digit degree field; longitude has 3.
    /// </summary>
    static bool TryParseDms(string raw, bool isLongitude, out double result)
    {
        result = 0;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        raw = raw.Trim();
        // The hemisphere letter is the last character; lower-case letters are accepted.
        char hemisphere = char.ToUpperInvariant(raw[raw.Length - 1]);
        // Any of N/S/E/W is accepted for either axis, so a latitude ending in E still parses.
        if (hemisphere != 'N' && hemisphere != 'S' && hemisphere != 'E' && hemisphere != 'W')
        {
            return false;
        }

        string digits = raw.Substring(0, raw.Length - 1);
        int degreeFieldLength = isLongitude ? 3 : 2;
        // Latitude needs at least 6 digits (DDMMSS), longitude at least 7 (DDDMMSS).
        if (digits.Length < degreeFieldLength + 4) // need degrees + at least MMSS
        {
            return false;
        }

        // Degrees and minutes must be plain integers; only the seconds part may carry a decimal
        // fraction.
        if (!double.TryParse(digits.Substring(0, degreeFieldLength), NumberStyles.Integer, CultureInfo.InvariantCulture, out double degrees) ||
            !double.TryParse(digits.Substring(degreeFieldLength, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out double minutes) ||
            !double.TryParse(digits.Substring(degreeFieldLength + 2), NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
        {
            return false;
        }

        // Example: "513737.15N" gives 51 + 37/60 + 37.15/3600 = 51.627 degrees. Minutes or seconds
        // above 59 are not rejected.
        result = degrees + (minutes / 60.0) + (seconds / 3600.0);
        // South and west become negative, matching the usual signed decimal-degree convention.
        if (hemisphere == 'S' || hemisphere == 'W')
        {
            result = -result;
        }

        return true;
    }
}

/// <summary>A single Visual Reporting Point. Serializable so the editor can show/edit the list.</summary>
[Serializable]
public class VRPPoint
{
    [Tooltip("VRP name, e.g. \"ASCOT\" or \"M25 JUNCTION 4\".")]
    public string name;

    [Tooltip("Latitude in decimal degrees.")]
    public double latitude;

    [Tooltip("Longitude in decimal degrees.")]
    public double longitude;

    [Tooltip("Country this VRP belongs to. Set at import time.")]
    public VRPCountry countryCode;

    /// <summary>The VRP's location as a world coordinate (same lat/lon space aircraft/airports use).</summary>
    public WorldCoordinate Position => new WorldCoordinate(latitude, longitude);

    [Tooltip("ICAO code(s) of the aerodrome(s) this VRP is associated with.")]
    public List<string> associatedIcaos = new List<string>();
}
