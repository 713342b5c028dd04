/*
 * Parses a JSON flight-plan document into an aircraft's FlightPlan and AircraftData, then builds
 * the aircraft's route and path from it. LoadRouteData first copies the plan fields and appends
 * each navlog fix as a raw string waypoint. It then fills type data through CommonData lookups and
 * calls ExtractRouteData, which takes SID and STAR names from the route string and turns the
 * non-procedure fixes into a deduplicated WaypointPath. SID generation, STAR generation and
 * pruning follow, and the aircraft's WaypointPath is populated last. ExtractRouteDataAI builds the
 * same deduplicated route for AI aircraft, but does not parse the route string.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using static ExtensionMethods;

public static class FlightPlanParser
{
    /// <summary>
    /// Returns false only when the general, origin, destination, atc or aircraft block, or the
    /// navlog fixes, are missing. A SID or STAR failure is logged and still returns true.
    /// </summary>
    public static bool LoadRouteData(string str, Aircraft aircraft, CommonData commonData)
    {
        FlightPlan flightPlan = aircraft.FlightPlan;

        // Malformed JSON throws here instead of returning false.
        JObject json = JObject.Parse(str);
        JToken general = json["general"];
        JToken destination = json["destination"];
        JToken origin = json["origin"];
        JToken alternate = json["alternate"];
        JToken aircraftType = json["aircraft"];
        JToken atc = json["atc"];
        // A missing alternate block gives empty alternate fields.
        if (general == null || destination == null || origin == null || atc == null || aircraftType == null)
        {
            return false;
        }

        flightPlan.planRouteRaw = general["route"].ToObject<string>();
        // A field given as an empty JSON object prints as "{}" and becomes an empty string, so it
        // is never converted with ToObject.
        flightPlan.planAirlineIcao = general["icao_airline"].ToString() == "{}"
            ? ""
            : general["icao_airline"].ToObject<string>();
        flightPlan.planFlightNumber = general["flight_number"].ToObject<string>();
        flightPlan.planCallsign = atc["callsign"].ToObject<string>();

        // With no airline ICAO, it is taken as the callsign minus the flight number; for example,
        // callsign "ABC123" with flight number "123" gives "ABC".
        if (string.IsNullOrEmpty(flightPlan.planAirlineIcao) && !string.IsNullOrEmpty(flightPlan.planFlightNumber) &&
            !string.IsNullOrEmpty(flightPlan.planCallsign))
        {
            flightPlan.planAirlineIcao = flightPlan.planCallsign.Replace(flightPlan.planFlightNumber, "");
        }
        
        flightPlan.planDepartureIcao = origin["icao_code"].ToObject<string>();
        flightPlan.planDestinationIcao = destination["icao_code"].ToObject<string>();
        // The alternate may be an array, in which case its first element is used, or a single
        // object; a missing or empty block gives "".
        flightPlan.planAlternateIcao = alternate != null && alternate.HasValues
            ? alternate.Type == JTokenType.Array ? alternate.First["icao_code"].ToObject<string>()
            : alternate["icao_code"].ToObject<string>() : "";
        flightPlan.planDepartureSceneryCode = origin["faa_code"].ToString() == "{}"
            ? ""
            : origin["faa_code"].ToObject<string>();
        flightPlan.planDestinationSceneryCode = destination["faa_code"].ToString() == "{}"
            ? ""
            : destination["faa_code"].ToObject<string>();
        flightPlan.planAlternateSceneryCode = alternate != null && alternate.HasValues
            ? alternate.Type == JTokenType.Array ? (alternate.First["faa_code"].ToString() == "{}"
                ? ""
                : alternate.First["faa_code"].ToObject<string>())
            : (alternate["faa_code"].ToString() == "{}"
                ? ""
                : alternate["faa_code"].ToObject<string>())
            : "";
        flightPlan.planCruiseLevelFeet = general["initial_altitude"].ToObject<string>();

        JToken navlog = json["navlog"];
        if (navlog == null || navlog["fix"] == null)
        {
            return false;
        }

        // Fix values stay as raw strings and are parsed later by the route builders; isSidStar is
        // true only when is_sid_star is exactly "1".
        foreach (JToken fix in JArray.Parse(navlog["fix"].ToString()))
        {
            RouteRawWaypoint routeRawWaypoint = new RouteRawWaypoint
            {
                fixId = fix["ident"].ToString(),
                fixName = fix["name"].ToString(),
                fixType = fix["type"].ToString(),
                lat = fix["pos_lat"].ToString(),
                lon = fix["pos_long"].ToString(),
                planAltitude = fix["altitude_feet"].ToString(),
                isSidStar = fix["is_sid_star"].ToString() == "1",
            };
            flightPlan.planRouteRawWaypoints.Add(routeRawWaypoint);
        }

        flightPlan.planDepartRunway = origin["plan_rwy"].ToObject<string>();
        flightPlan.planDestRunway = destination["plan_rwy"].ToObject<string>();

        // A non-empty airline ICAO is forced to the callsign's first three characters; for
        // example, "XYZ" with callsign "ABC123" becomes "ABC".
        if (!string.IsNullOrEmpty(flightPlan.planAirlineIcao) && flightPlan.planAirlineIcao != flightPlan.planCallsign.Substring(0, 3))
        {
            flightPlan.planAirlineIcao = flightPlan.planCallsign.Substring(0, 3);
        }
        
        // airline/callsign data
        aircraft.AircraftData.SetFlightNumber(
            string.IsNullOrEmpty(flightPlan.planAirlineIcao) ? "" : flightPlan.planCallsign.Replace(flightPlan.planAirlineIcao, ""));
        // The flight number set above is the callsign with the ICAO removed ("ABC123" gives
        // "123"). The spoken callsign comes from the airline table when an ICAO exists, else the
        // raw callsign is used.
        aircraft.AircraftData.SetCallsign(
            string.IsNullOrEmpty(flightPlan.planAirlineIcao)
                ? flightPlan.planCallsign
                : commonData.AirlineCodes.ReturnCallsignByIcao(flightPlan.planAirlineIcao, commonData), commonData);
        aircraft.AircraftData.SetIsCargo(
            commonData.AirlineCodes.ReturnPlayerIsCargoByIcao(flightPlan.planAirlineIcao, "",
                commonData));
        // Every type lookup below is keyed on this ICAO type, with null passed as "".
        aircraft.AircraftData.SetIcaoType(aircraftType["icaocode"].ToObject<string>() ?? "");

        flightPlan.planMaxCeilingFeet =
            commonData.AircraftTypes.ReturnMaxAltbyIcao(aircraft.AircraftData.IcaoType ?? "");
        aircraft.AircraftData.SetAirframeName(
            commonData.AircraftTypes.ReturnNameByIcao(aircraft.AircraftData.IcaoType ?? ""));
        aircraft.AircraftData.SetWakeTurbulenceDesignation(
            commonData.AircraftTypes.ReturnWakebyIcao(aircraft.AircraftData.IcaoType ?? ""));
        aircraft.AircraftData.SetMaxFlightLevel(
            commonData.AircraftTypes.ReturnMaxAltbyIcao(aircraft.AircraftData.IcaoType ?? ""));
        aircraft.AircraftData.SetMinRunwayLengthTakeoff(
            commonData.AircraftTypes.ReturnMinRunwayLengthTakeoff(
                aircraft.AircraftData.IcaoType ?? ""));
        aircraft.AircraftData.SetMinRunwayLengthLanding(
            commonData.AircraftTypes.ReturnMinRunwayLengthLanding(
                aircraft.AircraftData.IcaoType ?? ""));

        bool success = true;
        string errMsg = "";
        // This has to run before the checks below, because it sets planHasSid, planHasStar and the
        // planned procedure names they depend on.
        ExtractRouteData(flightPlan.planRouteRaw, aircraft, commonData);
        if (success && flightPlan.planHasSid)
        {
            (success, errMsg) = ProcedureDataExtractor.GenerateSidBasedOnFlightPlan(flightPlan, commonData, aircraft.AircraftPerformanceData, aircraft.IsPlayer);
        }

        // The STAR is only generated if SID generation succeeded, so errMsg holds the first
        // failure.
        if (success && flightPlan.planHasStar)
        {
            (success, errMsg) = ProcedureDataExtractor.GenerateStarBasedOnFlightPlan(flightPlan, commonData, aircraft.IsPlayer);
        }

        // Pruning only runs when both procedures were built without error.
        if (success)
        {
            Singleton<FlightPlanningUtilities>.main.PruneErroneousWaypoints(flightPlan, commonData);
        }
        
        if (!success)
        {
            EventLogger.LogError(errMsg);
        }

        // The path is populated even after a procedure failure, which is why LoadRouteData still
        // returns true then.
        aircraft.WaypointPath.PopulatePath(flightPlan.ReturnCompletePath(false, false, true, false).Waypoints, true);

        return true;
    }

    /// <summary>
    /// Builds the route from the raw navlog fixes that LoadRouteData stored. For player aircraft it
    /// also reads the planned SID, SID transition, STAR and STAR transition from the route string's
    /// words.
    /// </summary>
    public static void ExtractRouteData(string routeRaw, Aircraft aircraft, CommonData commonData)
    {
        WorldCoordinate worldCoord = aircraft.WorldPosition.worldCoord;

        List<Waypoint> waypoints = new List<Waypoint>();
        List<string> rwptWords = StringUtilities.ReturnWordsInStringAsList(routeRaw);
        string sid = string.Empty;
        string sidx = string.Empty;
        string stx = string.Empty;
        string star = string.Empty;
        bool hasSid = false;
        bool hasStar = false;

        List<Waypoint> waypointsNoDups = new List<Waypoint>();
        // A route exists only with two or more words, or a single word that is neither "DCT" nor
        // the destination ICAO. For example, "DCT" alone leaves an empty route and no SID or STAR.
        if (rwptWords.Count > 1 ||
            (rwptWords.Count == 1 && rwptWords[0] != "DCT" && rwptWords[0] != aircraft.FlightPlan.planDestinationIcao))
        {
            // AI aircraft leave every procedure name empty here.
            if (aircraft.IsPlayer)
            {
                // Example: for words "ABC1A XYZ UL9 DEF GHI2B", the SID is ABC1A, the SID
                // transition XYZ, the STAR GHI2B and the STAR transition DEF. A STAR needs at
                // least three words, and any "DCT" in these positions cancels that part.
                hasSid = rwptWords[0] != "DCT";
                sid = hasSid ? rwptWords[0] : "";

                sidx = hasSid && aircraft.IsPlayer && rwptWords.Count > 1 && rwptWords[1] != "DCT" ? rwptWords[1] : "";

                hasStar = (rwptWords.Count > 2) && rwptWords[rwptWords.Count - 1] != "DCT";
                star = hasStar ? rwptWords[rwptWords.Count - 1] : "";

                stx = hasStar && rwptWords[rwptWords.Count - 2] != "DCT" ? rwptWords[rwptWords.Count - 2] : "";
            }

            // Only fixes not flagged as SID/STAR become route waypoints; procedure legs come from
            // the SID and STAR generators. Coordinates are parsed with the invariant culture, so
            // "." is the decimal point in any locale, and a non-integer altitude makes int.Parse
            // throw.
            foreach (RouteRawWaypoint rwpt in aircraft.FlightPlan.planRouteRawWaypoints)
            {
                if (!rwpt.isSidStar)
                {
                    WorldCoordinate wc = new WorldCoordinate
                    {
                        latitude = double.Parse(rwpt.lat, CultureInfo.InvariantCulture),
                        longitude = double.Parse(rwpt.lon, CultureInfo.InvariantCulture),
                    };
                    WorldPosition wp = new WorldPosition(wc, commonData.PlayerData);
                    Waypoint waypt = new Waypoint(wp, true)
                    {
                        isVor = rwpt.fixType == "vor",
                        isInFlightPlan = true,
                        isProcedure = true,
                        isRoute = true,
                        plannedAlt = int.Parse(rwpt.planAltitude).RoundToNearestThousand(),
                    };
                    waypt.SetName(rwpt.fixId, rwpt.fixName, commonData);
                    waypoints.Add(waypt);
                }
            }


            // add all waypoints to a waypoint queue removing duplicates
            foreach (Waypoint waypoint in waypoints)
            {
                // The first waypoint with each nameId is kept and TOC is dropped. TOD is never
                // added to the list, so every TOD passes the check and the last one sets the top
                // of descent.
                if (!waypointsNoDups.Any(c => c.nameId == waypoint.nameId) && waypoint.nameId != "TOC")
                {
                    if (waypoint.nameId == "TOD")
                    {
                        aircraft.SetTopOfDescent(waypoint.worldPos);
                    }
                    else
                    {
                        waypointsNoDups.Add(waypoint);
                    }
                }
            }
        }


        // isRouteSingleFix is true only for exactly one fix; an empty route gives false for both
        // flags and an empty WaypointPath.
        aircraft.FlightPlan.planHasRoute = waypointsNoDups.Count > 0;
        aircraft.FlightPlan.isRouteSingleFix = waypointsNoDups.Count == 1;
        aircraft.FlightPlan.planHasSid = hasSid;
        aircraft.FlightPlan.plannedSid = sid;
        aircraft.FlightPlan.plannedSidX = sidx;
        aircraft.FlightPlan.planHasStar = hasStar;
        aircraft.FlightPlan.plannedStar = star;
        aircraft.FlightPlan.plannedStarX = stx;
        aircraft.FlightPlan.simbriefPlannedStar = star;
        aircraft.FlightPlan.route = new WaypointPath(waypointsNoDups);
    }

    /// <summary>
    /// Builds the route for AI aircraft from planRouteRawWaypoints without reading the route
    /// string. SID and STAR presence is taken from whatever plannedSid and plannedStar already
    /// hold.
    /// </summary>
    public static void ExtractRouteDataAI(Aircraft aircraft, CommonData commonData)
    {
        WorldCoordinate worldCoord = aircraft.WorldPosition.worldCoord;

        List<Waypoint> waypointsFP = new List<Waypoint>();
        foreach (RouteRawWaypoint rwpt in aircraft.FlightPlan.planRouteRawWaypoints)
        {
            // Fixes without a latitude string are skipped along with SID/STAR fixes.
            if (!rwpt.isSidStar && rwpt.lat != null)
            {
                WorldCoordinate wc = new WorldCoordinate
                {
                    latitude = double.Parse(rwpt.lat, CultureInfo.InvariantCulture),
                    longitude = double.Parse(rwpt.lon, CultureInfo.InvariantCulture),
                };

                WorldPosition wp = new WorldPosition(wc, commonData.PlayerData);
                Waypoint waypt = new Waypoint(wp, true)
                {
                    isVor = rwpt.fixType == "vor",
                    isInFlightPlan = true,
                    isProcedure = true,
                    isRoute = true,
                    plannedAlt = int.Parse(rwpt.planAltitude).RoundToNearestThousand(),
                };
                // The ident is passed as both the name id and the display name, unlike the player
                // path, which uses the fix name.
                waypt.SetName(rwpt.fixId, rwpt.fixId, commonData);
                waypointsFP.Add(waypt);
            }
        }

        // add all waypoints to a waypoint queue removing duplicates
        List<Waypoint> waypointsNoDups = new List<Waypoint>();
        foreach (Waypoint waypoint in waypointsFP)
        {
            // Same deduplication rules as ExtractRouteData: first name wins, TOC is dropped, and
            // each TOD only sets the top of descent.
            if (!waypointsNoDups.Any(c => c.nameId == waypoint.nameId) && waypoint.nameId != "TOC")
            {
                if (waypoint.nameId == "TOD")
                {
                    aircraft.SetTopOfDescent(waypoint.worldPos);
                }
                else
                {
                    waypointsNoDups.Add(waypoint);
                }
            }
        }

        // isRouteSingleFix, the planned procedure names and the transitions are left unchanged
        // here.
        aircraft.FlightPlan.planHasRoute = waypointsNoDups.Count > 0;
        aircraft.FlightPlan.planHasSid = aircraft.FlightPlan.plannedSid != "";
        aircraft.FlightPlan.planHasStar = aircraft.FlightPlan.plannedStar != "";
        aircraft.FlightPlan.route = new WaypointPath(waypointsNoDups);
    }
}
