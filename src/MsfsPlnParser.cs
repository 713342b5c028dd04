/*
 * Locates a flight plan file in the simulator's local data folders and turns either an MSFS .PLN
 * file or a .lnmpln file into a PlnData result. FindPlnFilePath probes a fixed list of candidate
 * paths, and ParsePlnFile picks a parser by file extension. Each parser loads the XML, reads the
 * header fields, and converts each usable waypoint into a RouteRawWaypoint with invariant-culture
 * coordinate strings. Waypoints that cannot be placed are logged and counted rather than failing
 * the whole plan. Any exception while loading or walking the XML is caught and returned as an
 * error with isValid left false.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using UnityEngine;

public static class MsfsPlnParser
{
    /// <summary>
    /// Result of a parse. When isValid is false, error holds the reason and the other fields hold
    /// whatever was read before the failure. The parsers always create waypoints as a non-null
    /// list. Fields that were never found stay null rather than empty. The sidName, starName,
    /// approachType and runway fields are only filled by the MSFS PLN parser.
    /// </summary>
    public struct PlnData
    {
        public bool isValid;
        public string error;
        public string departureIcao;
        public string destinationIcao;
        public string cruiseAltitude;
        public string flightType;
        public string departureRunway;
        public string destinationRunway;
        public string sidName;
        public string starName;
        public string approachType;
        public List<RouteRawWaypoint> waypoints;
        /// <summary>
        /// Counts waypoints dropped for missing or unparseable positions. Airport entries that the
        /// MSFS parser skips on purpose are not counted here.
        /// </summary>
        public int skippedWaypoints;
    }

    /// <summary>
    /// Returns the first candidate CUSTOMFLIGHT.PLN that exists, or an empty string when none does.
    /// The empty result is the same whether or not an FLT file was found, so callers can only test
    /// for empty.
    /// </summary>
    public static string FindPlnFilePath(bool simIs2024)
    {
        string localAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        string roamingAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        var candidates = new List<string>();

        // The simIs2024 flag only changes the search order. When it is true, the two locations
        // under the "2024" roaming folder and its matching package folder are tried first.
        // Otherwise they are tried last, after the other package and roaming folders.
        if (simIs2024)
        {
            candidates.Add(Path.Combine(localAppData, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalState", "MISSIONS\\Custom\\CustomFlight\\CUSTOMFLIGHT.PLN"));
            candidates.Add(Path.Combine(roamingAppData, "Microsoft Flight Simulator 2024", "MISSIONS\\Custom\\CustomFlight\\CUSTOMFLIGHT.PLN"));
        }

        candidates.Add(Path.Combine(localAppData, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalState", "MISSIONS\\Custom\\CustomFlight\\CUSTOMFLIGHT.PLN"));
        candidates.Add(Path.Combine(roamingAppData, "Microsoft Flight Simulator", "MISSIONS\\Custom\\CustomFlight\\CUSTOMFLIGHT.PLN"));

        if (!simIs2024)
        {
            candidates.Add(Path.Combine(localAppData, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalState", "MISSIONS\\Custom\\CustomFlight\\CUSTOMFLIGHT.PLN"));
            candidates.Add(Path.Combine(roamingAppData, "Microsoft Flight Simulator 2024", "MISSIONS\\Custom\\CustomFlight\\CUSTOMFLIGHT.PLN"));
        }

        // The first existing path wins, so a stale plan in an earlier location hides a newer one
        // in a later location.
        foreach (string path in candidates)
        {
            EventLogger.Log($"[MsfsPlnParser] Checking PLN path: {path} — exists: {File.Exists(path)}");
            if (File.Exists(path))
            {
                EventLogger.Log($"[MsfsPlnParser] Found PLN file at: {path}");
                return path;
            }
        }

        // Detect FLT file (user started a free flight without a world map flight plan)
        var fltCandidates = new List<string>();
        // The FLT search uses the same folder order as the PLN search. It only adds a log line
        // explaining the likely cause to the user; its result is never returned.
        if (simIs2024)
        {
            fltCandidates.Add(Path.Combine(localAppData, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalState", "MISSIONS\\Custom\\CustomFlight\\CustomFlight.FLT"));
            fltCandidates.Add(Path.Combine(roamingAppData, "Microsoft Flight Simulator 2024", "MISSIONS\\Custom\\CustomFlight\\CustomFlight.FLT"));
        }
        fltCandidates.Add(Path.Combine(localAppData, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalState", "MISSIONS\\Custom\\CustomFlight\\CustomFlight.FLT"));
        fltCandidates.Add(Path.Combine(roamingAppData, "Microsoft Flight Simulator", "MISSIONS\\Custom\\CustomFlight\\CustomFlight.FLT"));
        if (!simIs2024)
        {
            fltCandidates.Add(Path.Combine(localAppData, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalState", "MISSIONS\\Custom\\CustomFlight\\CustomFlight.FLT"));
            fltCandidates.Add(Path.Combine(roamingAppData, "Microsoft Flight Simulator 2024", "MISSIONS\\Custom\\CustomFlight\\CustomFlight.FLT"));
        }
        foreach (string fltPath in fltCandidates)
        {
            if (File.Exists(fltPath))
            {
                EventLogger.Log($"[MsfsPlnParser] No PLN found but FLT exists at: {fltPath} — user likely started a Free Flight without setting up a World Map flight plan.");
                return string.Empty;
            }
        }

        EventLogger.Log("[MsfsPlnParser] No PLN or FLT files found. MSFS may not be installed or data path is non-standard.");
        return string.Empty;
    }

    /// <summary>
    /// Checks that the file exists before dispatching, so neither parser sees a missing path. That
    /// failure returns a result with an empty waypoint list and an error message.
    /// </summary>
    public static PlnData ParsePlnFile(string filePath)
    {
        var result = new PlnData
        {
            isValid = false,
            waypoints = new List<RouteRawWaypoint>()
        };

        if (!File.Exists(filePath))
        {
            result.error = "Flight plan file not found.";
            return result;
        }

        // The extension match ignores case, so ".LNMPLN" also takes the lnmpln path. Every other
        // extension is parsed as MSFS PLN XML.
        string ext = Path.GetExtension(filePath).ToLowerInvariant();
        if (ext == ".lnmpln")
        {
            return ParseLnmplnFile(filePath);
        }

        return ParseMsfsPlnFile(filePath);
    }

    /// <summary>
    /// Reads an lnmpln plan, where airports appear inside the waypoint list instead of as header
    /// fields. For that reason the departure and destination checks run only after the loop has
    /// finished.
    /// </summary>
    private static PlnData ParseLnmplnFile(string filePath)
    {
        var result = new PlnData
        {
            isValid = false,
            waypoints = new List<RouteRawWaypoint>()
        };

        try
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(filePath);

            // The "//" XPath matches a Flightplan element at any depth and takes the first match
            // in document order. Element names are case-sensitive.
            XmlNode fpNode = doc.SelectSingleNode("//Flightplan");
            if (fpNode == null)
            {
                result.error = "Invalid lnmpln file — missing Flightplan element.";
                return result;
            }

            result.cruiseAltitude = GetNodeText(fpNode, "Header/CruisingAlt");
            result.flightType = GetNodeText(fpNode, "Header/FlightplanType");

            XmlNodeList waypointNodes = fpNode.SelectNodes("Waypoints/Waypoint");
            if (waypointNodes == null || waypointNodes.Count == 0)
            {
                result.error = "lnmpln file has no waypoints.";
                return result;
            }

            // Waypoints are processed in file order. That order decides which AIRPORT entry
            // becomes the departure and which becomes the destination.
            for (int i = 0; i < waypointNodes.Count; i++)
            {
                XmlNode wp = waypointNodes[i];
                string wpType = GetNodeText(wp, "Type");
                string wpIdent = GetNodeText(wp, "Ident");
                XmlNode posNode = wp.SelectSingleNode("Pos");

                if (posNode == null)
                {
                    EventLogger.Log($"[MsfsPlnParser] Skipped lnmpln waypoint '{wpIdent}': missing Pos element");
                    result.skippedWaypoints++;
                    continue;
                }

                // Pos carries the position as attributes. The null-conditional access covers nodes
                // with no attribute collection, and Alt may be missing.
                string latStr = posNode.Attributes?["Lat"]?.Value;
                string lonStr = posNode.Attributes?["Lon"]?.Value;
                string altStr = posNode.Attributes?["Alt"]?.Value;

                if (string.IsNullOrEmpty(latStr) || string.IsNullOrEmpty(lonStr))
                {
                    EventLogger.Log($"[MsfsPlnParser] Skipped lnmpln waypoint '{wpIdent}': missing Lat/Lon");
                    result.skippedWaypoints++;
                    continue;
                }

                // Coordinates are parsed with the invariant culture so that a comma-decimal system
                // locale cannot misread "51.5". If either value fails to parse, the waypoint is
                // dropped.
                if (!double.TryParse(latStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) ||
                    !double.TryParse(lonStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
                {
                    EventLogger.Log($"[MsfsPlnParser] Skipped lnmpln waypoint '{wpIdent}': invalid Lat/Lon values");
                    result.skippedWaypoints++;
                    continue;
                }

                // AIRPORT types provide departure/destination ICAO
                if (string.Equals(wpType, "AIRPORT", System.StringComparison.OrdinalIgnoreCase))
                {
                    // The first AIRPORT entry becomes the departure. Every later one overwrites
                    // destinationIcao, so with three airports the third is the destination. An
                    // airport entry with a missing or bad Pos was already skipped above and sets
                    // neither field.
                    if (string.IsNullOrEmpty(result.departureIcao))
                    {
                        result.departureIcao = wpIdent;
                    }
                    else
                    {
                        result.destinationIcao = wpIdent;
                    }
                }
                else
                {
                    // Map LNM type to FixKind
                    string fixKind = MapLnmWaypointType(wpType);

                    // Build route waypoint
                    double alt = 0;
                    // A missing or unparseable Alt leaves alt at 0. Any value that is not positive
                    // is stored as "0", and positive values are truncated, so 1234.9 becomes
                    // "1234".
                    if (!string.IsNullOrEmpty(altStr))
                    {
                        double.TryParse(altStr, NumberStyles.Float, CultureInfo.InvariantCulture, out alt);
                    }

                    var routeWp = new RouteRawWaypoint
                    {
                        fixId = wpIdent,
                        fixName = GetNodeText(wp, "Name"),
                        fixType = fixKind,
                        lat = lat.ToString(CultureInfo.InvariantCulture),
                        lon = lon.ToString(CultureInfo.InvariantCulture),
                        planAltitude = alt > 0 ? ((int)alt).ToString() : "0",
                        isSidStar = false
                    };

                    // Use ident as name if name is empty
                    if (string.IsNullOrEmpty(routeWp.fixName))
                    {
                        routeWp.fixName = wpIdent;
                    }

                    result.waypoints.Add(routeWp);
                }
            }

            // These checks run after the loop, so a file whose airports all had bad positions
            // still fails here even though its waypoints were collected.
            if (string.IsNullOrEmpty(result.departureIcao))
            {
                result.error = "lnmpln file has no departure airport.";
                return result;
            }

            if (string.IsNullOrEmpty(result.destinationIcao))
            {
                result.error = "lnmpln file has no destination airport.";
                return result;
            }

            result.isValid = true;
            EventLogger.Log($"[MsfsPlnParser] Parsed lnmpln: {result.departureIcao} → {result.destinationIcao}, {result.waypoints.Count} waypoints ({result.skippedWaypoints} skipped), type={result.flightType}");
        }
        catch (System.Exception ex)
        {
            result.error = $"Failed to parse lnmpln file: {ex.Message}";
            Debug.LogError($"[MsfsPlnParser] {result.error}\n{ex.StackTrace}");
        }

        return result;
    }

    /// <summary>
    /// Only VOR, VORDME and DME map to "vor", and only NDB maps to "ndb". Every other type,
    /// including a null or empty one, becomes "fix".
    /// </summary>
    private static string MapLnmWaypointType(string lnmType)
    {
        if (string.IsNullOrEmpty(lnmType)) return "fix";

        switch (lnmType.ToUpperInvariant())
        {
            case "VOR": return "vor";
            case "VORDME": return "vor";
            case "DME": return "vor";
            case "NDB": return "ndb";
            case "WAYPOINT": return "fix";
            case "USER": return "fix";
            default: return "fix";
        }
    }

    /// <summary>
    /// Reads an MSFS PLN. The airports come from header elements, while SID, runway and approach
    /// details sit on the first and last ATCWaypoint entries. The departure and destination checks
    /// therefore run before any waypoint is read.
    /// </summary>
    private static PlnData ParseMsfsPlnFile(string filePath)
    {
        var result = new PlnData
        {
            isValid = false,
            waypoints = new List<RouteRawWaypoint>()
        };

        try
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(filePath);

            XmlNode fpNode = doc.SelectSingleNode("//FlightPlan.FlightPlan");
            if (fpNode == null)
            {
                result.error = "Invalid PLN file — missing FlightPlan element.";
                return result;
            }

            // GetNodeText returns an empty string for a missing element, so a missing DepartureID
            // fails the check below rather than throwing.
            result.departureIcao = GetNodeText(fpNode, "DepartureID");
            result.destinationIcao = GetNodeText(fpNode, "DestinationID");
            result.cruiseAltitude = GetNodeText(fpNode, "CruisingAlt");
            result.flightType = GetNodeText(fpNode, "FPType");

            if (string.IsNullOrEmpty(result.departureIcao))
            {
                result.error = "PLN file has no departure airport.";
                return result;
            }

            if (string.IsNullOrEmpty(result.destinationIcao))
            {
                result.error = "PLN file has no destination airport.";
                return result;
            }

            // Only direct ATCWaypoint children of the flight plan node are selected. A plan with
            // none is still valid, and it is returned with an empty waypoint list and no runway or
            // procedure data.
            XmlNodeList waypointNodes = fpNode.SelectNodes("ATCWaypoint");
            if (waypointNodes == null || waypointNodes.Count == 0)
            {
                // No intermediate waypoints — direct departure to destination
                result.isValid = true;
                return result;
            }

            // isFirstWaypoint is cleared after the first pass, so departure details are read from
            // the first node only.
            bool isFirstWaypoint = true;
            bool isLastWaypoint = false;

            for (int i = 0; i < waypointNodes.Count; i++)
            {
                XmlNode wp = waypointNodes[i];
                // With a single ATCWaypoint, one node is both first and last. Its RunwayNumberFP
                // then fills departureRunway and destinationRunway alike.
                isLastWaypoint = (i == waypointNodes.Count - 1);

                string wpId = wp.Attributes?["id"]?.Value ?? "";
                string wpType = GetNodeText(wp, "ATCWaypointType");
                string worldPos = GetNodeText(wp, "WorldPosition");

                if (string.IsNullOrEmpty(wpId))
                {
                    EventLogger.Log($"[MsfsPlnParser] WARNING: Waypoint at index {i} has no ID");
                }

                // Extract SID from first waypoint
                if (isFirstWaypoint)
                {
                    // The SID name is taken only from the first node. Nodes without a DepartureFP
                    // element leave sidName null.
                    string sidName = GetNodeText(wp, "DepartureFP");
                    if (!string.IsNullOrEmpty(sidName))
                    {
                        result.sidName = sidName;
                    }

                    string runwayNum = GetNodeText(wp, "RunwayNumberFP");
                    string runwayDesig = GetNodeText(wp, "RunwayDesignatorFP");
                    if (!string.IsNullOrEmpty(runwayNum))
                    {
                        result.departureRunway = BuildRunwayString(runwayNum, runwayDesig);
                    }

                    isFirstWaypoint = false;
                }

                // Extract arrival info from last waypoint
                if (isLastWaypoint)
                {
                    string starName = GetNodeText(wp, "ArrivalFP");
                    if (!string.IsNullOrEmpty(starName))
                    {
                        result.starName = starName;
                    }

                    string approachType = GetNodeText(wp, "ApproachTypeFP");
                    if (!string.IsNullOrEmpty(approachType))
                    {
                        result.approachType = approachType;
                    }

                    // The destination runway uses the same number/designator pair as the
                    // departure, read from the last node. For example, "27" with "RIGHT" gives
                    // "27R".
                    string runwayNum = GetNodeText(wp, "RunwayNumberFP");
                    string runwayDesig = GetNodeText(wp, "RunwayDesignatorFP");
                    if (!string.IsNullOrEmpty(runwayNum))
                    {
                        result.destinationRunway = BuildRunwayString(runwayNum, runwayDesig);
                    }
                }

                // Skip Airport waypoints — they are handled by departure/destination airport logic
                if (string.Equals(wpType, "Airport", System.StringComparison.OrdinalIgnoreCase))
                {
                    // This skip comes after the first/last metadata blocks, so airport entries
                    // still supply runway and procedure data. They are neither added to the route
                    // nor counted as skipped.
                    continue;
                }

                // Parse world position
                if (string.IsNullOrEmpty(worldPos))
                {
                    EventLogger.Log($"[MsfsPlnParser] Skipped waypoint '{wpId}': missing WorldPosition");
                    result.skippedWaypoints++;
                    continue;
                }

                (double lat, double lon, double alt) = ParseWorldPosition(worldPos);
                // ParseWorldPosition signals any failure with NaN coordinates, so this one check
                // covers bad formats as well as exceptions.
                if (double.IsNaN(lat) || double.IsNaN(lon))
                {
                    EventLogger.Log($"[MsfsPlnParser] Skipped waypoint '{wpId}': invalid coordinates in '{worldPos}'");
                    result.skippedWaypoints++;
                    continue;
                }

                // Map ATCWaypointType to FixKind
                string fixKind = MapWaypointType(wpType);

                // Extract altitude from Alt1FP or world position
                string altStr = GetNodeText(wp, "Alt1FP");
                // A non-empty Alt1FP is passed through as text without any check. Otherwise the
                // world-position altitude is truncated when positive, or "0" is used, so 235.91
                // becomes "235".
                string planAlt = string.IsNullOrEmpty(altStr) ? (alt > 0 ? ((int)alt).ToString() : "0") : altStr;

                var routeWp = new RouteRawWaypoint
                {
                    fixId = wpId,
                    fixName = wpId,  // No separate name in PLN; use ID
                    fixType = fixKind,
                    lat = lat.ToString(CultureInfo.InvariantCulture),
                    lon = lon.ToString(CultureInfo.InvariantCulture),
                    planAltitude = planAlt,
                    isSidStar = false  // MSFS doesn't explicitly mark SID/STAR points in the waypoint list
                };

                result.waypoints.Add(routeWp);
            }

            result.isValid = true;
            EventLogger.Log($"[MsfsPlnParser] Parsed PLN: {result.departureIcao} → {result.destinationIcao}, {result.waypoints.Count} waypoints ({result.skippedWaypoints} skipped), type={result.flightType}");
        }
        catch (System.Exception ex)
        {
            result.error = $"Failed to parse PLN file: {ex.Message}";
            Debug.LogError($"[MsfsPlnParser] {result.error}\n{ex.StackTrace}");
        }

        return result;
    }

    /// <summary>
    /// Parses a world position string like "N51° 30' 44.05",W013° 26' 3.36",+000235.91"
    /// into latitude, longitude, and altitude.
    /// </summary>
    private static (double lat, double lon, double alt) ParseWorldPosition(string worldPos)
    {
        // An empty input returns NaN coordinates, which the caller treats as an invalid position.
        // A coordinate that fails to parse becomes NaN while the other values are still returned.
        if (string.IsNullOrEmpty(worldPos))
        {
            return (double.NaN, double.NaN, 0);
        }

        try
        {
            // Split into 3 parts: lat part, lon part, alt part
            // Format: N51° 30' 44.05",W013° 26' 3.36",+000235.91"
            string[] parts = SplitWorldPosition(worldPos);
            // With fewer than three parts, not even the plain comma split found an altitude, so
            // the whole position is rejected.
            if (parts.Length < 3)
            {
                return (double.NaN, double.NaN, 0);
            }

            double lat = ParseDmsCoordinate(parts[0].Trim());
            double lon = ParseDmsCoordinate(parts[1].Trim());
            double alt = 0;

            // If the altitude text does not parse, TryParse leaves alt at 0. That counts as "no
            // altitude" for the planAltitude fallback.
            double.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out alt);

            return (lat, lon, alt);
        }
        catch (System.Exception ex)
        {
            EventLogger.Log($"[MsfsPlnParser] Failed to parse WorldPosition '{worldPos}': {ex.Message}");
            return (double.NaN, double.NaN, 0);
        }
    }

    /// <summary>
    /// Splits a WorldPosition string on the commas that directly follow a closing double quote.
    /// Format: N51° 30' 44.05",W013° 26' 3.36",+000235.91"
    /// Falls back to a plain comma split if fewer than three parts are found.
    /// </summary>
    private static string[] SplitWorldPosition(string worldPos)
    {
        // Only a comma that directly follows a double quote ends a part. For `N51° 30'
        // 44.05",W013° 26' 3.36",+000235.91"`, this yields the latitude text, the longitude text,
        // and the remaining altitude text. Commas elsewhere stay inside a part.
        List<string> parts = new List<string>();
        int start = 0;
        for (int i = 0; i < worldPos.Length; i++)
        {
            if (worldPos[i] == ',' && i > 0 && worldPos[i - 1] == '"')
            {
                // This comma follows a closing quote — it separates two parts
                parts.Add(worldPos.Substring(start, i - start));
                start = i + 1;
            }
        }
        // Add the last part (altitude)
        if (start < worldPos.Length)
        {
            parts.Add(worldPos.Substring(start));
        }

        // The fallback splits on every comma and may return more than three parts. The caller
        // reads only the first three.
        if (parts.Count < 3)
        {
            // Fallback: just split on comma
            return worldPos.Split(',');
        }

        return parts.ToArray();
    }

    /// <summary>
    /// Parses a DMS coordinate string like N51° 30' 44.05" or W013° 26' 3.36"
    /// into decimal degrees.
    /// </summary>
    private static double ParseDmsCoordinate(string dms)
    {
        // An empty string returns NaN. An input made only of quotes or spaces becomes empty after
        // trimming, and reading its first character then throws, which ParseWorldPosition catches.
        if (string.IsNullOrEmpty(dms)) return double.NaN;

        // Remove surrounding quotes
        string original = dms;
        // Trimming the quotes first removes the trailing seconds marker, so the seconds value is
        // not left with a stray quote when split.
        dms = dms.Trim().Trim('"');

        bool isSouthOrWest = false;

        // First char might be a direction letter
        char firstChar = dms[0];
        // Only a leading S or W negates the result. Any leading letter is removed, so N and E give
        // positive values and a coordinate with no letter is taken as positive.
        if (firstChar == 'S' || firstChar == 'W')
        {
            isSouthOrWest = true;
        }

        // Remove the direction letter
        if (char.IsLetter(firstChar))
        {
            dms = dms.Substring(1).Trim();
        }

        // Replace DMS symbols with delimiters: °, ', "
        dms = dms.Replace("°", "|").Replace("'", "|").Replace("\"", "").Trim();
        // Degree and minute marks become separators, and empty entries are dropped. For example,
        // "51° 30' 44.05" turns into "51| 30| 44.05" and splits to "51", " 30" and " 44.05", with
        // each part trimmed before parsing.
        string[] components = dms.Split(new[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries);

        if (components.Length < 2)
        {
            EventLogger.Log($"[MsfsPlnParser] Failed to parse DMS coordinate '{original}': not enough components ({components.Length})");
            return double.NaN;
        }

        if (!double.TryParse(components[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double degrees) ||
            !double.TryParse(components[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double minutes))
        {
            EventLogger.Log($"[MsfsPlnParser] Failed to parse DMS coordinate '{original}': invalid degrees/minutes");
            return double.NaN;
        }

        double seconds = 0;
        // Seconds are optional. A missing or unparseable seconds value contributes 0.
        if (components.Length >= 3)
        {
            double.TryParse(components[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
        }

        // Worked example: 51 + 30/60 + 44.05/3600 gives about 51.512236. For W013° 26' 3.36", 13 +
        // 26/60 + 3.36/3600 gives about 13.434267, which becomes -13.434267 after the sign is
        // applied.
        double decimalDegrees = degrees + minutes / 60.0 + seconds / 3600.0;

        // Apply sign based on direction
        if (isSouthOrWest)
        {
            return -decimalDegrees;
        }

        return decimalDegrees;
    }

    /// <summary>
    /// Only a single-digit number is padded, and longer numbers are used as given. For example, "9"
    /// with "LEFT" gives "09L", while "27" with "NONE" or an empty designator gives "27".
    /// </summary>
    private static string BuildRunwayString(string number, string designator)
    {
        if (string.IsNullOrEmpty(number)) return string.Empty;

        // Number should be zero-padded to 2 digits (e.g. "9" -> "09")
        if (number.Length == 1) number = "0" + number;

        // Designator: LEFT -> L, RIGHT -> R, CENTER -> C
        if (string.IsNullOrEmpty(designator) || string.Equals(designator, "NONE", System.StringComparison.OrdinalIgnoreCase))
        {
            return number;
        }

        // Designators other than LEFT, RIGHT and CENTER, matched without regard to case, are
        // dropped, and the bare number is returned.
        switch (designator.ToUpperInvariant())
        {
            case "LEFT": return number + "L";
            case "RIGHT": return number + "R";
            case "CENTER": return number + "C";
            default: return number;
        }
    }

    /// <summary>
    /// The comparison ignores case. Only "vor" and "ndb" keep their own kind, and every other type,
    /// including a missing one, is treated as a generic "fix".
    /// </summary>
    private static string MapWaypointType(string atcWaypointType)
    {
        if (string.IsNullOrEmpty(atcWaypointType)) return "fix";

        switch (atcWaypointType.ToLowerInvariant())
        {
            case "vor": return "vor";
            case "ndb": return "ndb";
            case "intersection": return "fix";
            case "user": return "fix";
            case "atc": return "fix";
            default: return "fix";
        }
    }

    private static string GetNodeText(XmlNode parent, string childName)
    {
        // childName is an XPath relative to parent, so paths such as "Header/CruisingAlt" work. A
        // missing node returns an empty string rather than null, and the text is trimmed.
        return parent.SelectSingleNode(childName)?.InnerText?.Trim() ?? string.Empty;
    }
}
