using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>
/// Finds the ICAO type designator of the player's aircraft by scanning the simulator's
/// installed packages for the aircraft.cfg (or, for 2024, livery.cfg) whose FLTSIM title
/// matches the TITLE SimVar, then reading icao_type_designator from the [GENERAL] section of
/// that aircraft's aircraft.cfg. Returns an empty string when nothing matches.
/// </summary>
public static class MsfsAircraftCfgResolver
{
    private static readonly Regex installedPackagesRegex = new Regex("InstalledPackagesPath\\s+\"([^\"]*)\"");

    /// <summary>
    /// The install matching <paramref name="simIs2024"/> is searched first and the other one
    /// after it, Store config before the standalone one, the same order the traffic model
    /// scan uses.
    /// </summary>
    public static string TryResolveIcaoFromDisk(string airframeTitle, bool simIs2024)
    {
        if (string.IsNullOrWhiteSpace(airframeTitle)) return string.Empty;
        string wantedTitle = airframeTitle.Trim();

        foreach (bool is2024 in new[] { simIs2024, !simIs2024 })
        {
            string packagesPath = FindInstalledPackagesPath(is2024);
            if (string.IsNullOrEmpty(packagesPath) || !Directory.Exists(packagesPath)) continue;

            // Community first: an add-on overriding a default aircraft's title wins.
            var roots = new List<string> { Path.Combine(packagesPath, "Community") };
            string official = Path.Combine(packagesPath, "Official");
            if (Directory.Exists(official)) roots.AddRange(Directory.GetDirectories(official));

            foreach (string root in roots)
            {
                string icao = ScanRoot(root, wantedTitle, is2024);
                if (!string.IsNullOrEmpty(icao)) return icao;
            }
        }

        EventLogger.Log($"[MsfsImport] Disk scan found no aircraft.cfg with TITLE '{wantedTitle}'", true);
        return string.Empty;
    }

    /// <summary>
    /// Reads InstalledPackagesPath from UserCfg.opt. Empty when neither config file exists or
    /// the entry is missing.
    /// </summary>
    private static string FindInstalledPackagesPath(bool is2024)
    {
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string standalonePath = is2024
            ? Path.Combine(roaming, "Microsoft Flight Simulator 2024", "UserCfg.opt")
            : Path.Combine(roaming, "Microsoft Flight Simulator", "UserCfg.opt");
        string storePath = is2024
            ? Path.Combine(local, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt")
            : Path.Combine(local, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt");

        foreach (string cfg in new[] { storePath, standalonePath })
        {
            if (!File.Exists(cfg)) continue;
            try
            {
                Match match = installedPackagesRegex.Match(File.ReadAllText(cfg));
                if (match.Success && !string.IsNullOrWhiteSpace(match.Groups[1].Value))
                    return match.Groups[1].Value;
            }
            catch (Exception e)
            {
                EventLogger.Log($"[MsfsImport] Could not read {cfg}: {e.Message}", true);
            }
        }
        return string.Empty;
    }

    private static string ScanRoot(string root, string wantedTitle, bool is2024)
    {
        if (!Directory.Exists(root)) return string.Empty;

        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            MatchCasing = MatchCasing.CaseInsensitive
        };

        try
        {
            foreach (string file in Directory.EnumerateFiles(root, "aircraft.cfg", options))
            {
                if (!FileHasTitle(file, wantedTitle)) continue;
                string icao = ReadIcaoDesignator(file);
                if (!string.IsNullOrEmpty(icao))
                {
                    EventLogger.Log($"[MsfsImport] TITLE '{wantedTitle}' found in {file}", true);
                    return icao;
                }
            }

            // 2024 keeps liveries in their own livery.cfg below the aircraft folder; the type
            // comes from the nearest aircraft.cfg above it.
            if (is2024)
            {
                foreach (string file in Directory.EnumerateFiles(root, "livery.cfg", options))
                {
                    if (!FileHasTitle(file, wantedTitle)) continue;
                    for (var dir = new FileInfo(file).Directory?.Parent; dir != null; dir = dir.Parent)
                    {
                        string aircraftCfg = Path.Combine(dir.FullName, "aircraft.cfg");
                        if (!File.Exists(aircraftCfg)) continue;
                        string icao = ReadIcaoDesignator(aircraftCfg);
                        if (!string.IsNullOrEmpty(icao))
                        {
                            EventLogger.Log($"[MsfsImport] TITLE '{wantedTitle}' found in {file}", true);
                            return icao;
                        }
                        break;
                    }
                }
            }
        }
        catch (Exception e)
        {
            EventLogger.Log($"[MsfsImport] Disk scan of {root} stopped: {e.Message}", true);
        }
        return string.Empty;
    }

    /// <summary>
    /// True when a [FLTSIM.n] section of the file has title equal to <paramref name="wantedTitle"/>,
    /// ignoring case and quotes.
    /// </summary>
    private static bool FileHasTitle(string file, string wantedTitle)
    {
        foreach (var (section, line) in ReadSectionLines(file))
        {
            if (!section.StartsWith("FLTSIM")) continue;
            if (TryReadKey(line, "title", out string title)
                && string.Equals(title, wantedTitle, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// icao_type_designator from the [GENERAL] section, upper-cased; empty when absent.
    /// </summary>
    private static string ReadIcaoDesignator(string aircraftCfg)
    {
        foreach (var (section, line) in ReadSectionLines(aircraftCfg))
        {
            if (section != "GENERAL") continue;
            if (TryReadKey(line, "icao_type_designator", out string icao) && !string.IsNullOrEmpty(icao))
                return icao.ToUpperInvariant();
        }
        return string.Empty;
    }

    /// <summary>
    /// The non-empty lines of a cfg file, comments stripped, each with the upper-cased name of
    /// the section it stands in.
    /// </summary>
    private static IEnumerable<(string section, string line)> ReadSectionLines(string file)
    {
        string section = string.Empty;
        foreach (string raw in File.ReadLines(file))
        {
            string line = StripComment(raw);
            if (line.Length == 0) continue;
            if (line[0] == '[')
            {
                section = line.Trim('[', ']').Trim().ToUpperInvariant();
                continue;
            }
            yield return (section, line);
        }
    }

    private static bool TryReadKey(string line, string key, out string value)
    {
        value = string.Empty;
        int eq = line.IndexOf('=');
        if (eq <= 0) return false;
        if (!string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) return false;
        value = line.Substring(eq + 1).Trim().Trim('"').Trim();
        return true;
    }

    /// <summary>Drops a ';' or '//' comment, except inside quotes.</summary>
    private static string StripComment(string raw)
    {
        bool inQuotes = false;
        for (int i = 0; i < raw.Length; i++)
        {
            char ch = raw[i];
            if (ch == '"') inQuotes = !inQuotes;
            else if (!inQuotes && (ch == ';' || (ch == '/' && i + 1 < raw.Length && raw[i + 1] == '/')))
                return raw.Substring(0, i).Trim();
        }
        return raw.Trim();
    }
}
