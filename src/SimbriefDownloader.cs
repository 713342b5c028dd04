/*
 * Imports the player's flight plan from the Simbrief JSON fetcher and turns it into a flyable plan
 * for the given aircraft. DownloadFlightPlan starts the DownloadFlightPlanAsync coroutine. The
 * coroutine fetches the plan and checks it against any previous leg, then fills the FlightPlan and
 * AircraftData. It loads both airports through onLoadAirport and WaitForPlayerAirport, gets METAR,
 * settles runways and builds the SID, STAR, approach and go-around paths. It ends by placing the
 * aircraft and starting traffic. Progress goes to shared value objects through SetUIValue, and
 * every exit after the raw-file check clears the downloading flags and destroys this object, so
 * one instance serves one import.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using TrafficAI;
using Random = UnityEngine.Random;
using Navigraph;
public class SimbriefDownloader : MonoBehaviour
{
    #region Variables

    /// <summary>
    /// Shared data hub: airports, player state, aircraft type tables, airline codes and debug
    /// switches are all read and written through it.
    /// </summary>
    [SerializeField] private CommonData commonData;
    [SerializeField] private ErrorEvent onDisplayError;
    /// <summary>
    /// Invoked with the ICAO, false, the scenery code, false, and a last flag that is false for the
    /// departure airport and true for the destination.
    /// </summary>
    [SerializeField] private LoadAirportEvent onLoadAirport;
    [SerializeField] private StringEvent onSetPlayerCallsignUI;
    [SerializeField] private StringEvent onTryTuneFrequency;
    /// <summary>
    /// Cleared at the start of an import and on every reset. Its value is checked again after SID
    /// and STAR generation and after the altitude passes, so a raise from those steps aborts the
    /// import.
    /// </summary>
    [SerializeField] private BoolValue errorOccurredState;
    [SerializeField] private AirportEvent onDownloadMetarForAirport;
    [SerializeField] private VoidEvent onMidAirFlightModal;
    [SerializeField] private VoidEvent onInitializeTrafficDataFeeder;

    [Space(10)]
    [SerializeField] private StringValue simbriefDownloadTaskTitle;
    /// <summary>
    /// Percentage shown to the player, from 0 up to 100 on completion.
    /// </summary>
    [SerializeField] private IntValue simbriefDownloadProgress;
    [SerializeField] private BoolValue isFlightplanDownloaded;
    [SerializeField] private BoolValue isFlightplanDownloading;
    [SerializeField] private BoolValue isVfrFlightTabSelected;
    /// <summary>
    /// Raised while an import runs. It is lowered on the empty-id exit and on success.
    /// </summary>
    [SerializeField] private BoolValue micDisabledState;

    // Logs a progress message when a player airport load exceeds these spans, so a huge field that
    // is still loading correctly does not look hung. The message is diagnostic only - the load
    // itself is never abandoned because a wait finished without the airport being present
    private const float airportLoadProgressFirstLogSeconds = 120f;
    private const float airportLoadProgressLogSeconds = 60f;
    /// <summary>
    /// Result of the most recent WaitForPlayerAirport. It must be read right after that wait
    /// returns, because the next wait resets it.
    /// </summary>
    private bool airportLoadWaitFailed;

    #endregion
    /// <summary>
    /// Writes a banner to the log, then runs the import as a coroutine on this component.
    /// Destroying the GameObject therefore also ends the coroutine.
    /// </summary>
    public void DownloadFlightPlan(string simbriefId, Aircraft aircraft)
    {
        EventLogger.Log("", true);
        EventLogger.Log("**********FLIGHT STARTS BELOW***********", true);
        EventLogger.Log("", true);
        EventLogger.Log("[Simbrief] Starting Simbrief download...", true);

        StartCoroutine(DownloadFlightPlanAsync(simbriefId, aircraft));
    }

    /// <summary>
    /// True only when the airport is loaded and already flagged as a player airport. An airport
    /// loaded only for traffic returns false, so it is loaded again as a player airport.
    /// </summary>
    private bool IsAlreadyPlayerAirport(string icao)
    {
        if (!commonData.AirportData.ReturnHasAirportLoaded(icao))
        {
            return false;
        }

        var airport = commonData.AirportData.ReturnAirportByIcao(icao);
        return airport != null && airport.isPlayerAirport;
    }

    /// <summary>
    /// Runs the whole import across frames. The early checks run before the flight plan is reset,
    /// so a rejected plan leaves the previous leg untouched. Each later failure calls ResetOnError
    /// and stops.
    /// </summary>
    public IEnumerator DownloadFlightPlanAsync(string simbriefId, Aircraft aircraft)
    {
        // Raw-file-only mode leaves before any flag is changed or the object is destroyed.
        if (Singleton<ServerCommunicator>.main.loadRawfileOnly)
        {
            yield break;
        }
        // The mic stays disabled for the whole import and is re-enabled only on the empty-id exit
        // and at completion.
        isFlightplanDownloaded.SetValue(false);
        isFlightplanDownloading.SetValue(true);
        micDisabledState.SetValue(true);

        SetUIValue(0, "Downloading Flightplan...");

        // An empty id stops here, clearing the downloading and mic-disabled flags and destroying
        // the object.
        if (string.IsNullOrEmpty(simbriefId))
        {
            isFlightplanDownloading.SetValue(false);
            micDisabledState.SetValue(false);
            Destroy(gameObject);
            yield break;
        }
        errorOccurredState.SetValue(false);

        FlightPlan flightPlan = aircraft.FlightPlan;

        // A plan with both ends already set marks this import as a next leg flown from where the
        // previous one ended. That choice governs reloading, parking and traffic start-up further
        // down.
        bool flightPlanHasPreviousDeparture = !string.IsNullOrEmpty(flightPlan.planDepartureIcao) &&
                                              !string.IsNullOrEmpty(flightPlan.planDestinationIcao);

        // The id is sent as a parsed integer, so leading zeros do not reach the request.
        int simbriefIdInt = int.Parse(simbriefId);
        string url = $"https://www.simbrief.com/api/xml.fetcher.php?json=1&userid={simbriefIdInt}";
        var request = UnityWebRequest.Get(url);
        // Suspends until the request finishes. The result is read only after that.
        yield return request.SendWebRequest();

        // Any failed request ends the import with the plan reset and the has-plan flag cleared.
        if (request.result != UnityWebRequest.Result.Success)
        {
            onDisplayError.Invoke("Simbrief cannot be reached. Please try again.", true, false);

            flightPlan.ResetFlightPlan();
            aircraft.AircraftStateFlags.hasFlightPlan = false;
            errorOccurredState.SetValue(false);
            isFlightplanDownloading.SetValue(false);
            isFlightplanDownloaded.SetValue(false);
            Destroy(gameObject);
            yield break;
        }

        var message = request.downloadHandler.text;
        var result = JObject.Parse(message);

        JToken general = result["general"];
        JToken destination = result["destination"];
        JToken origin = result["origin"];
        JToken alternate = result["alternate"];
        JToken aircraftJToken = result["aircraft"];
        JToken atc = result["atc"];
        JToken times = result["times"];

        // Rejects a re-download of the same leg. If the previous plan was AAAA to BBBB and
        // Simbrief still returns AAAA to BBBB, the player has not generated the next leg yet.
        if (flightPlanHasPreviousDeparture && flightPlan.planDepartureIcao == origin["icao_code"].ToObject<string>() &&
            flightPlan.planDestinationIcao == destination["icao_code"].ToObject<string>())
        {
            onDisplayError.Invoke("Ensure you have generated your next planned leg in Simbrief.\nYour departure and destination are currently the same as the previous leg.", false, false);
            errorOccurredState.SetValue(false);
            isFlightplanDownloading.SetValue(false);
            isFlightplanDownloaded.SetValue(false);
            Destroy(gameObject);
            yield break;
        }

        // The new origin must be the previous destination. After AAAA to BBBB, a plan from BBBB
        // passes and one from CCCC is rejected.
        if (flightPlanHasPreviousDeparture && flightPlan.planDestinationIcao != origin["icao_code"].ToObject<string>())
        {
            onDisplayError.Invoke("Ensure you have generated your next planned leg in Simbrief.\nYour new departure airport must be the airport you are currently position at.", false, false);
            errorOccurredState.SetValue(false);
            isFlightplanDownloading.SetValue(false);
            isFlightplanDownloaded.SetValue(false);
            Destroy(gameObject);
            yield break;
        }
        // Saved before anything moves the player, so the editor path at the end can put a next-leg
        // player back at the same spot.
        var priorLatitude = commonData.PlayerData.playerLatitude;
        var priorLongitude = commonData.PlayerData.playerLongitude;
        // Kept for later: the previous departure may need demoting to a traffic airport, and the
        // previous callsign may need retiring.
        string previousDepartureIcao = flightPlanHasPreviousDeparture ? flightPlan.planDepartureIcao : string.Empty;
        string previousPlayerCallsign = flightPlanHasPreviousDeparture ? flightPlan.planCallsign : string.Empty;
        // The reset happens only after both leg checks have passed.
        flightPlan.ResetFlightPlan();

        // A next leg also clears the aircraft state and every path left from the previous leg, so
        // none of them leak into the new plan.
        if (flightPlanHasPreviousDeparture)
        {
            aircraft.ResetAircraftState();
            flightPlan.route.ClearPath();
            flightPlan.assignedApproach.ClearPath();
            flightPlan.assignedSid?.Clear();
            flightPlan.assignedStar?.Clear();
            flightPlan.ClearGoAround();
            flightPlan.hasSelectedApproach = false;
            flightPlan.selectedApproach = null;
            flightPlan.lockRunwayAssignment = false;
            flightPlan.liveFlightId = string.Empty;
            aircraft.SetTopOfDescent(null);
        }

        // Each missing top-level section gives the same bad-data message and a full reset.
        if (general == null)
        {
            OnBadDataError();
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        if (destination == null)
        {
            OnBadDataError();
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        if (origin == null)
        {
            OnBadDataError();
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        flightPlan.planRouteRaw = general["route"].ToObject<string>();
        // An empty element comes back as an empty JSON object, whose text is "{}". It is stored as
        // an empty string instead.
        flightPlan.planAirlineIcao = general["icao_airline"].ToString() == "{}" ? "" : general["icao_airline"].ToObject<string>();
        flightPlan.planFlightNumber = general["flight_number"].ToObject<string>();

        // Strip all but letters and numbers from the callsign, as Simbrief callsign contain tail number dashes and other random characters.

        var atcCallSign = atc["callsign"].ToObject<string>();
        // For example, "N123-AB" becomes "N123AB".
        flightPlan.planCallsign = new string(atcCallSign.Where(char.IsLetterOrDigit).ToArray());

        // With no airline code, the airline is taken as the callsign minus the flight number. For
        // example, callsign "ABC123" with flight number "123" gives "ABC".
        if (string.IsNullOrEmpty(flightPlan.planAirlineIcao) && !string.IsNullOrEmpty(flightPlan.planFlightNumber) &&
            !string.IsNullOrEmpty(flightPlan.planCallsign))
        {
            flightPlan.planAirlineIcao = flightPlan.planCallsign.Replace(flightPlan.planFlightNumber, "");
        }

        flightPlan.planAircraftType = aircraftJToken["icaocode"].ToObject<string>() ?? "";

        string aircraftIdToMatch = aircraftJToken["base_type"].ToObject<string>() ?? "";
        string aircraftNameJToken = aircraftJToken["name"].ToObject<string>() ?? "";

        // First cargo guess from the type and name suffixes. The airline-code lookup further down
        // replaces it.
        aircraft.AircraftData.SetIsCargo(
            aircraftIdToMatch.EndsWith("F")
         || aircraftNameJToken.EndsWith("QT")
         || aircraftNameJToken.EndsWith("BDSF")
         || aircraftNameJToken.EndsWith("BCF"));

        flightPlan.planDepartureIcao = origin["icao_code"].ToObject<string>();
        flightPlan.planDestinationIcao = destination["icao_code"].ToObject<string>();
        // The alternate may come as a list or as a single object. With a list, only the first
        // entry is used. An empty element has no values and gives an empty string.
        flightPlan.planAlternateIcao = alternate.HasValues
            ? alternate.Type == JTokenType.Array ? alternate.First["icao_code"].ToObject<string>() : alternate["icao_code"].ToObject<string>()
            : "";
        flightPlan.planDepartureSceneryCode = origin["faa_code"].ToString() == "{}" ? "" : origin["faa_code"].ToObject<string>();
        flightPlan.planDestinationSceneryCode = destination["faa_code"].ToString() == "{}" ? "" : destination["faa_code"].ToObject<string>();
        flightPlan.planAlternateSceneryCode = alternate.HasValues
            ? alternate.Type == JTokenType.Array
                ? alternate.First["faa_code"].ToString() == "{}" ? "" : alternate.First["faa_code"].ToObject<string>()
                : alternate["faa_code"].ToString() == "{}" ? "" : alternate["faa_code"].ToObject<string>()
            : "";

        flightPlan.planCruiseLevelFeet = general["initial_altitude"].ToObject<string>(); // very important in calculating vectoring

        // Add raw route data so this can be included in final transcript.

        JToken navlog = result["navlog"];
        // The detailed navlog is required, because the fix list below is read from it.
        if (navlog == null)
        {
            OnBadDataError();
            ResetOnError(flightPlan, aircraft);
            yield break;
        }
        if (navlog["fix"] == null)
        {
            OnBadDataError();
            ResetOnError(flightPlan, aircraft);
            yield break;
        }
        // Each navlog fix is copied as raw strings. A fix counts as part of a SID or STAR only
        // when is_sid_star is exactly "1".
        foreach (var waypoint in Newtonsoft.Json.Linq.JArray.Parse(navlog["fix"].ToString()))
        {
            var wptData = new RouteRawWaypoint
            {
                fixId = waypoint["ident"].ToString(),
                fixName = waypoint["name"].ToString(),
                fixType = waypoint["type"].ToString(),
                lat = waypoint["pos_lat"].ToString(),
                lon = waypoint["pos_long"].ToString(),
                planAltitude = waypoint["altitude_feet"].ToString(),
                isSidStar = (waypoint["is_sid_star"].ToString() == "1")
            };
            flightPlan.planRouteRawWaypoints.Add(wptData);
        }

        flightPlan.planDepartRunway = origin["plan_rwy"].ToObject<string>(); // changes may be applied later
        flightPlan.planDestRunway = destination["plan_rwy"].ToObject<string>(); // changes may be applied later

        // Keep a copy of the original flight plan runways as SimBrief issues them, as
        // planDepartRunway and planDestRunway may be updated later for in-sim availability.

        flightPlan.simbriefPlannedDepartRunway = flightPlan.planDepartRunway;
        flightPlan.simbriefPlannedDestRunway = flightPlan.planDestRunway;

        // The ICAO type drives the ceiling, airframe name, wake category, runway length limits and
        // performance profile set below.
        aircraft.AircraftData.SetIcaoType(aircraftJToken["icaocode"].ToObject<string>() ?? "");
        flightPlan.planMaxCeilingFeet = commonData.AircraftTypes.ReturnMaxAltbyIcao(aircraft.AircraftData.IcaoType ?? "");
        aircraft.AircraftData.SetAirframeName(commonData.AircraftTypes.ReturnNameByIcao(aircraft.AircraftData.IcaoType ?? ""));

        string reg = "";
        JToken regJToken = aircraftJToken["reg"];
        // The registration is used only when it is a string. An empty element or any other token
        // type gives an empty tail number.
        reg = regJToken != null && regJToken.Type == JTokenType.String ? regJToken.ToObject<string>() : "";
        aircraft.AircraftData.SetTailNumber(new string(reg.Where(char.IsLetterOrDigit).ToArray()));
        // Makes the airline agree with the callsign prefix. With airline "XYZ" and callsign
        // "ABC123", the airline becomes "ABC". A callsign equal to the tail number, such as
        // "N123AB", clears the airline instead.
        if (!string.IsNullOrEmpty(flightPlan.planAirlineIcao) && flightPlan.planCallsign.Length >= 3 &&
            flightPlan.planAirlineIcao != flightPlan.planCallsign.Substring(0, 3))
        {
            flightPlan.planAirlineIcao = flightPlan.planCallsign == aircraft.AircraftData.TailNumber
                ? ""
                : flightPlan.planCallsign.Substring(0, 3);
        }

        // The flight number is the callsign with the airline removed. For example, "ABC123" minus
        // "ABC" gives "123". With no airline it is empty.
        aircraft.AircraftData.SetFlightNumber(string.IsNullOrEmpty(flightPlan.planAirlineIcao)
            ? ""
            : flightPlan.planCallsign.Replace(flightPlan.planAirlineIcao, ""));
        aircraft.AircraftData.SetIsCargo(commonData.AirlineCodes.ReturnPlayerIsCargoByIcao(flightPlan.planAirlineIcao, aircraft.AircraftData.TailNumber, commonData));
        aircraft.AircraftData.SetWakeTurbulenceDesignation(commonData.AircraftTypes.ReturnWakebyIcao(aircraft.AircraftData.IcaoType ?? ""));

        // A tail-number or airline-less callsign is used as it is. Otherwise the spoken callsign
        // comes from the airline-code table.
        aircraft.AircraftData.SetCallsign(string.IsNullOrEmpty(flightPlan.planAirlineIcao) || flightPlan.planCallsign == aircraft.AircraftData.TailNumber
            ? flightPlan.planCallsign
            : commonData.AirlineCodes.ReturnCallsignByIcao(flightPlan.planAirlineIcao, commonData), commonData);

        aircraft.AircraftData.SetMaxFlightLevel(commonData.AircraftTypes.ReturnMaxAltbyIcao(aircraft.AircraftData.IcaoType ?? ""));
        aircraft.AircraftData.SetMinRunwayLengthTakeoff(commonData.AircraftTypes.ReturnMinRunwayLengthTakeoff(aircraft.AircraftData.IcaoType ?? ""));
        aircraft.AircraftData.SetMinRunwayLengthLanding(commonData.AircraftTypes.ReturnMinRunwayLengthLanding(aircraft.AircraftData.IcaoType ?? ""));

        onSetPlayerCallsignUI.Invoke(aircraft.AircraftData.CallsignText);

        string performanceProfile = commonData.AircraftTypes.ReturnPerformanceProfile(aircraft.AircraftData.IcaoType);
        // Chooses the performance entry whose configId matches the type's profile name.
        aircraft.SetAircraftPerformanceData(commonData.AircraftPerformance.AircraftPerformanceList.Find(aProfile => aProfile.configId == performanceProfile));

// Download airports

        string departureAirportString = flightPlan.planDepartureIcao;
        // A null scenery code becomes an empty string before it is passed to the loader.
        string departSceneryCode = string.IsNullOrEmpty(flightPlan.planDepartureSceneryCode)
            ? ""
            : flightPlan.planDepartureSceneryCode;

        SetUIValue(10, "Loading Airport " + departureAirportString + "...");

        // On a next leg the departure is the previous destination, which is normally still a
        // player airport, so it is not loaded again. A first leg always loads it.
        if (!(flightPlanHasPreviousDeparture && IsAlreadyPlayerAirport(departureAirportString)))
        {
            onLoadAirport.Invoke(departureAirportString, false, departSceneryCode, false, false);
            yield return WaitForPlayerAirport(departureAirportString);

            // A failed wait aborts the import before the destination is requested.
            if (airportLoadWaitFailed)
            {
                OnAirportLoadError(departureAirportString, flightPlan, aircraft);
                yield break;
            }
        }

        string destinationAirportString = flightPlan.planDestinationIcao;
        string destSceneryCode = string.IsNullOrEmpty(flightPlan.planDestinationSceneryCode)
            ? ""
            : flightPlan.planDestinationSceneryCode;

        SetUIValue(20, "Loading Airport " + destinationAirportString + "...");

        // A return leg, such as AAAA to BBBB followed by BBBB to AAAA, can find the destination
        // still loaded as a player airport. That airport is kept and only its ground-traffic latch
        // is cleared, so traffic is seeded there again.
        if (flightPlanHasPreviousDeparture && IsAlreadyPlayerAirport(destinationAirportString))
        {
            // An airport carried forward as the previous leg's destination will not be reloaded
            var carriedDestAirport = commonData.AirportData.ReturnAirportByIcao(destinationAirportString);
            if (carriedDestAirport != null)
            {
                carriedDestAirport.isInitialTrafficInserted = false;
                EventLogger.Log($"[Turnaround] Cleared ground seeding latch for repointed destination {destinationAirportString}", true);
            }
        }
        else
        {
            onLoadAirport.Invoke(destinationAirportString, false, destSceneryCode, false, true);
            yield return WaitForPlayerAirport(destinationAirportString);

            if (airportLoadWaitFailed)
            {
                OnAirportLoadError(destinationAirportString, flightPlan, aircraft);
                yield break;
            }
        }

        // Blocks only while a simulator is connected and not yet active. Without a connection,
        // such as in the editor, the import moves on at once.
        SetUIValue(30, "Waiting for Player to be Ready at " + departureAirportString);

        while (Singleton<ServerCommunicator>.main.IsSimConnected && !commonData.PlayerData.simIsActive)
        {
            yield return null;
        }

        // The performance data is read, its GA flag is set by the debug force or by its own value,
        // and the result is stored back through the setter.
        var updatedAircraftPerformance = aircraft.AircraftPerformanceData;
        updatedAircraftPerformance.isGA = commonData.DebugData.ForceAircraftGA || aircraft.AircraftPerformanceData.isGA;
        aircraft.SetAircraftPerformanceData(updatedAircraftPerformance);
        // The parking radius is the profile's simRadius, truncated to an integer.
        aircraft.AircraftData.setParkingRadius(commonData, (int)aircraft.AircraftPerformanceData.simRadius);

        // The departure is flagged as a player airport here, also on the path where it was not
        // reloaded.
        var departAirport = commonData.AirportData.ReturnAirportByIcao(departureAirportString);
        departAirport.isPlayerAirport = true;

        // When the planned runway is missing from the sim data, a renumbered neighbour is tried.
        // Any exception from that search, such as a runway number that cannot be parsed, counts as
        // no match.
        if (departAirport.runways.Count(runway => runway.runwayIdentifier == flightPlan.planDepartRunway) == 0)
        {
            string alternativeRunway;
            try
            {
                alternativeRunway = CheckAlternativeRunway(departAirport, flightPlan.planDepartRunway);
            }
            catch
            {
                alternativeRunway = string.Empty;
            }

            // With no match, the planned runway is cleared and the wind-based runway choice picks
            // it later.
            if (string.IsNullOrEmpty(alternativeRunway))
            {
                EventLogger.Log($"[AirportOps] Planned departure runway {flightPlan.planDepartRunway} does not exist in the sim for {departAirport.icaoId} and no renumbering match was found | clearing planned runway, wind will select the departure runway", true);
                flightPlan.planDepartRunway = string.Empty;
            }
            else
            {
                EventLogger.Log($"[AirportOps] Planned departure runway {flightPlan.planDepartRunway} is not available in the sim for {departAirport.icaoId} | updated to closest match {alternativeRunway} | procedures may not exist for this runway", true);
                flightPlan.planDepartRunway = alternativeRunway;
            }
        }

        // The airport is given the planned runway before its runways are defined from METAR.
        departAirport.simbriefRunway = flightPlan.planDepartRunway;
        // The ATIS time is the sim zulu time as hh:mm. For example, 49500 seconds gives "13:45".
        departAirport.atisInformationTime = TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay).ToString(@"hh\:mm");

        SetUIValue(40, "Building Path Tree for " + departureAirportString + "...");
        // One frame is yielded so the new progress text can be drawn.
        yield return null;

        // Each airport needs METAR before generating runways

        while (commonData.GlobalMetarUpdating.Value)
        {
            yield return null;
        }

        // The flag is raised before the request is sent, so the wait below cannot end before the
        // download starts. The wait ends only once something clears the flag.
        departAirport.metarUpdating = true;
        onDownloadMetarForAirport.Invoke(departAirport);

        while (departAirport.metarUpdating)
        {
            yield return null;
        }

        // The runways are defined for VFR when the filed flight rules are "V", and for IFR
        // otherwise.
        departAirport.DefineRunwaysFromMetar(commonData, atc["flight_rules"].ToObject<string>() == "V");

        // If no active departure runway comes out of the METAR, the import cannot continue.
        if (departAirport.runways.Count(runway => runway.isActiveDeparture) == 0)
        {
            onDisplayError.Invoke("Your departure airport has no active runways defined.\nThis is likely due to a discrepancy in runway data between scenery and AIRAC.\n\nTorriLio cannot continue.", false, false);
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        // A non-empty result means the planned runway is not a usable active runway, so it is
        // replaced by the returned one.
        string newDepartureRunwayIfInactive = departAirport.GetDepartureRunwayForAircraft(aircraft, commonData.PlayerData, false);

        if (!string.IsNullOrEmpty(newDepartureRunwayIfInactive))
        {
            flightPlan.planDepartRunway = newDepartureRunwayIfInactive;
            EventLogger.Log("Planned departure runway is not active, updated to closest active " + flightPlan.planDepartRunway, false);
        }

        // The approach type and conditions come from the METAR for the runway just settled, so
        // this must follow the runway change above.
        var (departureApproachType, departureApproachConditions) = departAirport.QueryApproachTypeFromMetar(aircraft.FlightPlan.planDepartRunway, commonData);
        departAirport.SetApproachType(departureApproachType);      // set approach type based on metar and aircraft flying (VFR/IFR)
        departAirport.SetApproachConditions(departureApproachConditions);

        // Generate ATIS now that runways and METAR are settled
        departAirport.GenerateAtis(commonData);

        // The airport's own transition level wins. Otherwise the Simbrief trans_alt is used and
        // written back to the airport. For example, "18000" sets the level to 18000, and an empty
        // value leaves it as it was.
        if (departAirport.transitionLevel > 0)
        {
            flightPlan.planOriginTransitionAltitude = departAirport.transitionLevel.ToString();
        }
        else
        {
            flightPlan.planOriginTransitionAltitude = origin["trans_alt"].ToObject<string>();
            if (!string.IsNullOrEmpty(flightPlan.planOriginTransitionAltitude))
            {
                departAirport.transitionLevel = int.Parse(flightPlan.planOriginTransitionAltitude);
            }
        }
        flightPlan.planOriginAirportAltitude = departAirport.elevationFeet;

        // Assign runway to aircraft

        aircraft.AircraftStateFlags.assignedRunway = flightPlan.planDepartRunway;

        // Download destination airport and its data

        var destAirport = commonData.AirportData.ReturnAirportByIcao(destinationAirportString);
        // The destination goes through the same steps as the departure: player flag, renumber
        // fallback, METAR, runways and ATIS.
        destAirport.isPlayerAirport = true;

        if (destAirport.runways.Count(runway => runway.runwayIdentifier == flightPlan.planDestRunway) == 0)
        {
            string alternativeRunway;
            try
            {
                alternativeRunway = CheckAlternativeRunway(destAirport, flightPlan.planDestRunway);
            }
            catch
            {
                alternativeRunway = string.Empty;
            }

            if (string.IsNullOrEmpty(alternativeRunway))
            {
                EventLogger.Log($"[AirportOps] Planned arrival runway {flightPlan.planDestRunway} does not exist in the sim for {destAirport.icaoId} and no renumbering match was found | clearing planned runway, wind will select the arrival runway", true);
                flightPlan.planDestRunway = string.Empty;
            }
            else
            {
                EventLogger.Log($"[AirportOps] Planned arrival runway {flightPlan.planDestRunway} is not available in the sim for {destAirport.icaoId} | updated to closest match {alternativeRunway} | procedures may not exist for this runway", true);
                flightPlan.planDestRunway = alternativeRunway;
            }
        }

        destAirport.atisInformationTime = TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay).ToString(@"hh\:mm");

        float distanceBetween = TransformUtilities.WorldCoordDistanceMilesFloat(departAirport.WorldCoord, destAirport.WorldCoord);
        bool bothHaveApproachAtc = departAirport.hasApproachFrequency && destAirport.hasApproachFrequency;
        // The && binds tighter than ||. The plan stays off centre when the debug force is set, or
        // when the airports are no more than 60 miles apart and both have approach ATC. At 45
        // miles with approach at both ends it stays off centre; if one end lacks approach, it does
        // not.
        flightPlan.doNotTransferToCenter = commonData.DebugData.ForceDoNotTransferToCenter || distanceBetween <= 60 && bothHaveApproachAtc;
        flightPlan.holdForRelease = !departAirport.hasGroundFrequency && !departAirport.hasTowerFrequency; // hold for release where there is no tower/ground atc

        destAirport.simbriefRunway = flightPlan.planDestRunway; // check later with metars

        SetUIValue(50, "Building Path Tree for " + destinationAirportString + "...");
        yield return null;

        // Each airport needs METAR before generating runways
        destAirport.metarUpdating = true;
        // Unlike the departure, this request does not first wait for the global METAR update to
        // finish.
        onDownloadMetarForAirport.Invoke(destAirport);

        while (destAirport.metarUpdating)
        {
            yield return null;
        }

        destAirport.DefineRunwaysFromMetar(commonData, atc["flight_rules"].ToObject<string>() == "V");

        // An arrival airport with no active arrival runway ends the import.
        if (destAirport.runways.Count(runway => runway.isActiveArrival) == 0)
        {
            onDisplayError.Invoke("Your arrival airport has no active runways defined.\nThis is likely due to a discrepancy in runway data between scenery and AIRAC.\n\nTorriLio cannot continue.", false, false);
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        // A non-empty result replaces the planned arrival runway with the active runway it
        // returns.
        string newArrivalRunwayIfInactive = destAirport.GetArrivalRunwayForAircraft(aircraft, false);

        if (!string.IsNullOrEmpty(newArrivalRunwayIfInactive))
        {
            flightPlan.planDestRunway = newArrivalRunwayIfInactive;
            EventLogger.Log($"[AirportOps] Planned arrival runway is not active, updated to best active {flightPlan.planDestRunway}", false);
        }

        var (arrivalApproachType, arrivalApproachConditions) = destAirport.QueryApproachTypeFromMetar(flightPlan.planDestRunway, commonData);
        destAirport.SetApproachType(arrivalApproachType);            // set approach type based on metar and aircraft flying (VFR/IFR)
        destAirport.SetApproachConditions(arrivalApproachConditions);
        // Generate ATIS now that runways and METAR are settled
        destAirport.GenerateAtis(commonData);

        // Same precedence as for the origin: the airport level first, then the Simbrief trans_alt,
        // which is also stored on the airport.
        if (destAirport.transitionLevel > 0)
        {
            flightPlan.planDestinationTransitionAltitude = destAirport.transitionLevel.ToString();
        }
        else
        {
            flightPlan.planDestinationTransitionAltitude = destination["trans_alt"].ToObject<string>();
            if (!string.IsNullOrEmpty(flightPlan.planDestinationTransitionAltitude))
            {
                destAirport.transitionLevel = int.Parse(flightPlan.planDestinationTransitionAltitude);
            }
        }

        flightPlan.planDestinationAirportAltitude = destAirport.elevationFeet;

        // Holds the success of each generation step. It starts true so the SID step runs. A false
        // result skips the steps after it and, with a message, aborts.
        bool alwaysTrue = true;

        // Holds the message from the most recent failing step. The STAR result overwrites the SID
        // result.
        string errorMsg = string.Empty;

        // Build route tree.

        FlightPlanParser.ExtractRouteData(flightPlan.planRouteRaw, aircraft, commonData);

        // Create the SID - we don't need to care about if they have assigned a procedure or not.

        if (alwaysTrue && flightPlan.planHasSid)
        {
            // Item1 is success and Item2 is the error message.
            var sidResult = ProcedureDataExtractor.GenerateSidBasedOnFlightPlan(flightPlan, commonData, aircraft.AircraftPerformanceData, true);
            alwaysTrue = sidResult.Item1;
            errorMsg = sidResult.Item2;
        }

        // Create the STAR - we don't need to care about if they have assigned a procedure or not.

        if (alwaysTrue && flightPlan.planHasStar)
        {
            var starResult = ProcedureDataExtractor.GenerateStarBasedOnFlightPlan(flightPlan, commonData, true);
            alwaysTrue = starResult.Item1;
            errorMsg = starResult.Item2;
        }

        // Waypoint pruning runs only when both SID and STAR generation succeeded.
        if (alwaysTrue)
        {
            Singleton<FlightPlanningUtilities>.main.PruneErroneousWaypoints(flightPlan, commonData);
        }

        // A failure that carries no message does not stop here. The checks that follow decide.
        if (!alwaysTrue && !string.IsNullOrEmpty(errorMsg))
        {
            onDisplayError.Invoke(errorMsg, false, false);
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        // Pruning can remove all route waypoints, so this is checked after it.
        if (!flightPlan.planHasSid && !flightPlan.planHasStar && !flightPlan.planHasRoute)
        {
            onDisplayError.Invoke("Your flight plan does not contain at least one SID, STAR or route waypoint more than 8nm from either airport.\n\nAdjust your flight plan and try again.", false, false);
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        // A SID or STAR that is present in the plan but produced an empty path is rejected.
        if (flightPlan.planHasSid && !flightPlan.assignedSid.Path.HasWaypoints)
        {
            onDisplayError.Invoke("Your flight plan's SID does not contain any waypoint data at this airport.\nIf this airport is default scenery, it appears to contain incomplete data.\n\nYour flight plan has not been downloaded.", false, false);
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        if (flightPlan.planHasStar && !flightPlan.assignedStar.Path.HasWaypoints)
        {
            onDisplayError.Invoke("Your flight plan's STAR does not contain any waypoint data at this airport.\nIf this airport is default scenery, it appears to contain incomplete data.\n\nYour flight plan has not been downloaded.", false, false);
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        // Catches an error raised by any of the steps since the flag was last cleared. One frame
        // is yielded so "Error!" is shown before the reset.
        if (errorOccurredState.Value)
        {
            SetUIValue(100, "Error!");
            yield return null;
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        // The shelf altitude is the FAF altitude of the arrival runway, set only when that runway
        // id is in the lookup, which an empty runway is not.
        if (destAirport.runwaysById.TryGetValue(flightPlan.planDestRunway, out RunwayDetails destRunway))
        {
            flightPlan.shelfAltitide = destRunway.fafAltitude;
        }

        // Create the approach procedures, which depends on there not being a runway mismatch

        if (destAirport.approachType == Airport.ApproachType.Procedure || flightPlan.planHasStar || flightPlan.planHasRoute)       // always generate even if planHasStar or pseudo waypoints will not be generated.
        {
            // Item1 is success and Item2 is the message. A failure with a message aborts, just as
            // for the SID and STAR.
            var approachResult = ProcedureDataExtractor.GenerateApproachFromRunwayFacilities(flightPlan.planDestRunway, flightPlan, destAirport, commonData);
            alwaysTrue = approachResult.Item1;
            errorMsg = approachResult.Item2;

            if (!alwaysTrue && !string.IsNullOrEmpty(errorMsg))
            {
                onDisplayError.Invoke(errorMsg, false, false);
                ResetOnError(flightPlan, aircraft);
                yield break;
            }

            // When the STAR's last fix is also the approach's first fix, the STAR takes the
            // approach's planned altitude there, so the two paths agree.
            if (flightPlan.lastInStarIsFirstInApproach)
            {
                Waypoint lastWpt = flightPlan.assignedStar.ReturnLastWaypointInProcedure();
                Waypoint firstWpt = flightPlan.assignedApproach.ReturnFirstWaypointInPath(false);
                if (lastWpt.nameId == firstWpt.nameId)
                {
                    flightPlan.assignedStar.UpdatePlannedAltWaypoint(lastWpt.nameId, firstWpt.plannedAlt);
                }
            }
        }

        // Here we will connect the arrival airport to last fix in the route assigned to the aircraft

        Singleton<FlightPlanningUtilities>.main.ConnectDestAirportToLastFixInRoute(aircraft, destAirport, flightPlan, false);

        // Any approach waypoint that fails validation is treated as bad plan data.
        if (!Singleton<FlightPlanningUtilities>.main.ValidateApproachWaypoints(flightPlan))
        {
            OnBadDataError();
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        // The airports kept as player airports are the new departure, the new destination and a
        // distinct previous departure. After AAAA to BBBB, a leg BBBB to CCCC keeps AAAA, BBBB and
        // CCCC and then demotes AAAA. A return leg BBBB to AAAA already keeps AAAA as the
        // destination, so AAAA is not demoted.
        List<string> airportsToKeep = new List<string> { departureAirportString, destinationAirportString };
        bool previousDepartureValid = flightPlanHasPreviousDeparture &&
                                      !string.IsNullOrEmpty(previousDepartureIcao) &&
                                      previousDepartureIcao != departureAirportString &&
                                      previousDepartureIcao != destinationAirportString;
        if (previousDepartureValid)
        {
            airportsToKeep.Add(previousDepartureIcao);
        }

        // Every other player airport is removed before the current leg is recorded.
        commonData.AirportData.RemovePlayerAirports(airportsToKeep);
        commonData.PlayerData.SetCurrentLeg(departureAirportString, destinationAirportString);
        if (previousDepartureValid)
        {
            commonData.AirportData.DemoteToTrafficAirport(previousDepartureIcao);
        }

        SetUIValue(60, "Calculating Terrain Avoidance...");
        yield return null;

        // The altitude passes run in this order. Localizer-aligned waypoints are assigned twice:
        // once before the altitude passes and again after the arrival runway altitude is set.
        Singleton<FlightPlanningUtilities>.main.AssignLocalizerAlignedWaypoints(flightPlan, destAirport);
        Singleton<FlightPlanningUtilities>.main.TrySetAltsAcrossAllFlightSegments(flightPlan, aircraft.IsPlayer);
        Singleton<FlightPlanningUtilities>.main.TryCopyAltsFromStartToEndFixes(flightPlan, aircraft.IsPlayer);
        Singleton<FlightPlanningUtilities>.main.CalculateSidAltitudes(flightPlan, departAirport, aircraft.AircraftPerformanceData);
        Singleton<FlightPlanningUtilities>.main.SetAltitudeOnArrivalRunway(destAirport, flightPlan);
        Singleton<FlightPlanningUtilities>.main.AssignLocalizerAlignedWaypoints(flightPlan, destAirport);
        Singleton<FlightPlanningUtilities>.main.AssignWaypointsPastIfOrIaf(flightPlan);

        // The go-around path is built only when nothing has raised the error flag so far.
        if (!errorOccurredState.Value)
        {
            SetUIValue(80, "Building Go Around...");
            yield return null;

            Singleton<FlightPlanningUtilities>.main.GenerateGoAroundPath(flightPlan, destAirport, aircraft.AircraftStateFlags.assignedExtendedThreshold, aircraft);

            if (!aircraft.FlightPlan.planHasSid && !aircraft.FlightPlan.planHasRoute && !aircraft.FlightPlan.planHasStar)
            {
                onDisplayError.Invoke("Your flight plan contains no SID, route or STAR. Please create another. Your flight plan has not been downloaded.", false, false);
                ResetOnError(flightPlan, aircraft);
                yield break;
            }
        }

        if (errorOccurredState.Value)
        {
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        // The aircraft's region is taken from the departure airport.
        aircraft.AircraftData.SetRegion(departAirport.region, commonData);

        // A VFR filing is accepted only when the build enables VFR. Otherwise the plan is reset
        // and the import stops.
        if (atc["flight_rules"].ToObject<string>() == "V")
        {
            if (!commonData.VersionMaster.BuildVersion.EnableVFR)
            {
                commonData.OnDisplayError.Invoke("VFR flight plan filed - VFR is not enabled in this version of TorriLio. Please refile your SimBrief flight plan using IFR rules.", true, false);
                ResetOnError(flightPlan, aircraft);
                yield break;
            }

            flightPlan.planFlightRules = "VFR";
            aircraft.AircraftStateFlags.isVfr = true;
        }
        else
        {
            flightPlan.planFlightRules = "IFR";
            aircraft.AircraftStateFlags.isIfr = true;
            // The IFR type is derived from the flight plan just built.
            aircraft.AircraftStateFlags.SetIfrType(aircraft.FlightPlan);
        }

        // IFR flights need parking and a taxiway network at both airports.
        if (flightPlan.planFlightRules == "IFR")
        {
            // depNoteStart means the airport has no gates, and depTrafficOnly is reported as a
            // missing taxiway network. Both together give "parking or taxiways".
            if (departAirport != null)
            {
                bool depNoteStart = departAirport.gates.Count == 0;
                bool depTrafficOnly = commonData.AirportData.ReturnIsAirportTrafficOnly(departureAirportString);
                if (depNoteStart || depTrafficOnly)
                {
                    string depWhat = depNoteStart && depTrafficOnly
                        ? "parking or taxiways"
                        : (depNoteStart ? "parking" : "a taxiway network");
                    onDisplayError.Invoke("No " + depWhat + " found for departure airport " + departAirport.icaoId + ", this airport cannot be used for an IFR flight.", true, false);
                    ResetOnError(flightPlan, aircraft);
                    yield break;
                }
            }
            if (destAirport != null)
            {
                bool destNoteStart = destAirport.gates.Count == 0;
                bool destTrafficOnly = commonData.AirportData.ReturnIsAirportTrafficOnly(destinationAirportString);
                if (destNoteStart || destTrafficOnly)
                {
                    string destWhat = destNoteStart && destTrafficOnly
                        ? "parking or taxiways"
                        : (destNoteStart ? "parking" : "a taxiway network");
                    onDisplayError.Invoke("No " + destWhat + " found for destination airport " + destAirport.icaoId + ", this airport cannot be used for an IFR flight.", true, false);
                    ResetOnError(flightPlan, aircraft);
                    yield break;
                }
            }
        }

        // The filed rules must match the flight tab the player chose. Each mismatch resets the
        // plan and stops.
        if (flightPlan.planFlightRules == "VFR" && !isVfrFlightTabSelected.Value)
        {
            onDisplayError.Invoke("Your SimBrief flight plan is filed as VFR, but you have selected IFR.\n\nPlease refile your SimBrief flight plan or start a VFR flight.", true, false);
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        if (flightPlan.planFlightRules == "IFR" && isVfrFlightTabSelected.Value)
        {
            onDisplayError.Invoke("Your SimBrief flight plan is filed as IFR, but you have selected VFR.\n\nPlease refile your SimBrief flight plan or start a IFR flight.", true, false);
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        // The has-plan flag is set just before InitializeFlightPlan, which the trailing comment
        // marks as the call that alerts the aircraft scripts.
        aircraft.AircraftStateFlags.hasFlightPlan = true;
        aircraft.FlightPlan.InitializeFlightPlan(departureAirportString, destinationAirportString, departAirport.region, destAirport.region, departAirport); // alerts aircraft scripts - must be last

        SetUIValue(80, "Reticulating Splines...");
        yield return new WaitForSeconds(0.35f);

        // The schedule times are Unix strings, turned into a weekday and seconds of that day.
        string scheduledOff = times["sched_off"].ToObject<string>();
        string scheduledOn = times["sched_on"].ToObject<string>();
        (int departDay, int departDaySeconds) = StringUtilities.UnixToWeekdayAndSeconds(scheduledOff);
        (int arrivalDay, int arrivalDaySeconds) = StringUtilities.UnixToWeekdayAndSeconds(scheduledOn);
        // These are seconds since the start of the week. For example, day 2 at 3600 s gives 2 *
        // 86400 + 3600 = 176400. A result of 0 or less is not stored.
        int departSeconds = departDay * 86400 + departDaySeconds;
        int arrivalSeconds = arrivalDay * 86400 + arrivalDaySeconds;

        if (departSeconds > 0)
        {
            commonData.PlayerData.playerAircraft.AircraftData.SetZuluDepartTime(departSeconds);
        }

        if (arrivalSeconds > 0)
        {
            commonData.PlayerData.playerAircraft.AircraftData.SetZuluArrivalTime(arrivalSeconds);
        }

        PrintFlightData(flightPlan, departAirport, destAirport, departSeconds, arrivalSeconds, aircraft.AircraftData.TailNumber);
        flightPlan.SetFlightPlanDomesticStatus();

        // A terrain collision gives only a warning, and the import carries on.
        if (Singleton<FlightPlanningUtilities>.main.CheckFlightPlanForAnyTerrainCollisions(flightPlan))
        {
            commonData.OnDisplayWarning.Invoke("Your flight plan contains terrain collision warnings that could not be avoided.\nYou may wish to review your plan before flying.");
        }

        // Comm1 is retuned only when its value parses as a number, such as "118.300".
        if (float.TryParse(commonData.PlayerData.comm1Value, out _))
        {
            onTryTuneFrequency.Invoke(commonData.PlayerData.comm1Value);
        }

        SetUIValue(85, "Loading Parking Data...");

        // Editor run without a simulator: the player is moved to the first airport, and one second
        // later the speeds of an aircraft on the ground are zeroed. A next leg restores the saved
        // position. A first leg loads parking and assigns a gate by position.
        if (!Singleton<ServerCommunicator>.main.IsSimConnected && Application.isEditor)
        {
            commonData.PlayerData.SetPlayerToFirstAirport();
            yield return new WaitForSeconds(1f);
            Airport closestAirport = commonData.PlayerData.playerAircraft.ReturnClosestAirport();

            if (commonData.PlayerData.playerAircraft.AircraftData.IsOnGround)
            {
                commonData.PlayerData.airspeedKnots = 0;
                commonData.PlayerData.groundVelocity = 0;

                if (flightPlanHasPreviousDeparture)
                {
                    commonData.PlayerData.playerLatitude = priorLatitude;
                    commonData.PlayerData.playerLongitude = priorLongitude;
                }
                else
                {
                    yield return closestAirport.airportInstance.GateController.AwaitLoadParkingDataPlayer(commonData.PlayerData, false);
                    closestAirport.airportInstance.GateController.AssignGateByPositionPlayer(aircraft, commonData, true, true);
                    commonData.PlayerData.ComplyAlititudeInstruction();
                }
            }
        }
        else
        {
            // With a simulator, only a first leg marks the player's closest gate as occupied. A
            // next leg keeps its current stand.
            yield return new WaitForSeconds(1f);
            Airport nearestAirport = commonData.PlayerData.playerAircraft.ReturnClosestAirport();

            // Mark closest parking as occupied

            if (!flightPlanHasPreviousDeparture)
            {
                nearestAirport.airportInstance.GateController.MarkPlayerClosetGateOccupied(commonData);
            }
        }

        // The destination's parking data is loaded on both paths.
        destAirport.airportInstance.GateController.LoadParkingDataPlayer(commonData.PlayerData);

        if (flightPlanHasPreviousDeparture)
        {
            ReconcilePlayerCallsignWithTraffic(previousPlayerCallsign, flightPlan.planCallsign);
        }

        // Traffic is started only on a first leg and only when spawning is ready. The check then
        // polls once a second until loading reports complete.
        if (!flightPlanHasPreviousDeparture && commonData.TrafficReadyForSpawning.Value)
        {
            SetUIValue(90, "Initializing Traffic...");

            onInitializeTrafficDataFeeder.Invoke();

            while (!commonData.TrafficLoadingComplete.Value)
            {
                yield return new WaitForSeconds(1);
            }
        }

        SetUIValue(100, "Completed!");
        micDisabledState.SetValue(false);

        // A player who starts airborne gets the mid-air modal after two seconds. The flag also
        // makes the transponder be captured as the assigned code below.
        bool showMidAirModal = false;
        if (aircraft.IsPlayer && !aircraft.AircraftData.IsOnGround)
        {
            yield return new WaitForSeconds(2);
            onMidAirFlightModal.Invoke();
            showMidAirModal = true;
        }

        if (aircraft.IsPlayer && aircraft.FlightPlan.planHasRoute)
        {
            // The direct-call distance is the last route fix's height above the destination
            // divided by 318, with a floor of 50. 29500 ft gives 92, and 10000 ft gives 31, which
            // rises to 50.
            float arrivalRateClimbAltAgl = MathF.Max(aircraft.FlightPlan.route.Waypoints.Last().plannedAlt - destAirport.elevationFeet, 0);
            aircraft.AircraftData.centerCallDirectMiles = (int)Mathf.Max(arrivalRateClimbAltAgl / 318, 50);
        }

        // Player's aircraft will have already been created by Simbrief Downloader, so updating transponder doesn't need to be yielded for the aircraft to be initialized
        if (commonData.DebugData.AutoSetSquawk)
        {
            commonData.PlayerData.transponderValue = aircraft.FlightPlan.squawkCode;
            aircraft.AircraftStateFlags.assignedSquawk = aircraft.FlightPlan.squawkCode;
        }

        if (showMidAirModal)
        {
            commonData.PlayerData.captureTransponderAsAssigned = true;
        }

        // Success flags are set three seconds before the object is destroyed, which gives the
        // progress display time to show "Completed!".
        isFlightplanDownloading.SetValue(false);
        isFlightplanDownloaded.SetValue(true);
        yield return new WaitForSeconds(3);
        Destroy(gameObject);
    }

    /// <summary>
    /// Shared failure exit. It resets the plan, clears the has-plan flag and the error and download
    /// flags, and destroys this object, which also ends the coroutine that runs on it.
    /// </summary>
    private void ResetOnError(FlightPlan flightPlan, Aircraft aircraft)
    {
        flightPlan.ResetFlightPlan();
        aircraft.AircraftStateFlags.hasFlightPlan = false;
        errorOccurredState.SetValue(false);
        isFlightplanDownloading.SetValue(false);
        isFlightplanDownloaded.SetValue(false);
        Destroy(gameObject);
    }

    /// <summary>
    /// Suspends until the airport is loaded and flagged as a player airport. It has no timeout; it
    /// logs progress, first after 120 s and then every 60 s, and fails (airportLoadWaitFailed) once
    /// the loader holds no load of it on two checks in a row (a request queued behind another load
    /// of the icao takes the load mark within a frame of that load releasing it). Real time is
    /// used, so the spans are unaffected by timeScale.
    /// </summary>
    private IEnumerator WaitForPlayerAirport(string icao)
    {
        // The failure flag is per wait, so a failure recorded for a destination airport that was
        // already loaded cannot poison the result of the departure airport wait that follows it

        airportLoadWaitFailed = false;

        float startTime = Time.realtimeSinceStartup;
        float nextProgressLog = startTime + airportLoadProgressFirstLogSeconds;
        // Trace: while the loader reports a load in flight, the count stays 0. The first check
        // without one makes it 1, and the second makes it 2, which fails. A missing loader counts
        // as no load, so that also fails after two checks.
        int checksWithoutLoad = 0;

        while (true)
        {
            if (IsAlreadyPlayerAirport(icao))
            {
                break;
            }

            checksWithoutLoad = AirportLoader.Main?.IsLoadInFlight(icao) == true ? 0 : checksWithoutLoad + 1;
            if (checksWithoutLoad > 1)
            {
                airportLoadWaitFailed = true;
                yield break;
            }

            // The first progress line comes 120 s after the start, and later ones come about 60 s
            // after the previous one.
            if (Time.realtimeSinceStartup >= nextProgressLog)
            {
                nextProgressLog = Time.realtimeSinceStartup + airportLoadProgressLogSeconds;
                EventLogger.Log($"[Simbrief] Still loading airport {icao} | {(int)(Time.realtimeSinceStartup - startTime)}s elapsed | large fields can take several minutes", true);
            }

            yield return null;
        }
    }

    /// <summary>
    /// Logs the failure, tells the player to retry, and performs the standard reset.
    /// </summary>
    private void OnAirportLoadError(string icao, FlightPlan flightPlan, Aircraft aircraft)
    {
        EventLogger.Log($"[Simbrief] Airport {icao} did not finish loading as a player airport - aborting import", true);
        onDisplayError.Invoke("Airport " + icao + " could not be loaded.\nPlease try importing your flight plan again.", false, false);
        ResetOnError(flightPlan, aircraft);
    }


    /// <summary>
    /// A retired callsign is recorded only when it differs from the new one, ignoring case, so
    /// "ABC123" and "abc123" count as the same. An empty new callsign stops after that step.
    /// </summary>
    private void ReconcilePlayerCallsignWithTraffic(string previousCallsign, string newCallsign)
    {
        // A repointed departure carries the callsign forward. Retire the previous callsign and
        // remove the new one from every traffic source.

        if (!string.IsNullOrEmpty(previousCallsign) &&
            !string.Equals(previousCallsign, newCallsign, StringComparison.OrdinalIgnoreCase))
        {
            commonData.PlayerData.retiredPlayerCallsigns.Add(previousCallsign);
            EventLogger.Log($"[Turnaround] Retired previous player callsign {previousCallsign} from traffic sources", true);
        }
        if (string.IsNullOrEmpty(newCallsign))
        {
            return;
        }

        // Each traffic source is searched separately, and a source that is absent is skipped.
        var manager = FindObjectOfType<AIAircraftManager>();
        if (manager != null) manager.RemovePlayerCallsignTraffic(newCallsign);

        var feeder = FindObjectOfType<TrafficDataFeeder>();
        if (feeder != null) feeder.ExcludeCallsign(newCallsign);

        if (Singleton<NavigraphTrafficFeed>.exists)
        {
            Singleton<NavigraphTrafficFeed>.main.PurgeTrackedCallsign(newCallsign);
        }
    }

    /// <summary>
    /// Writes a fixed block of flight details to the log, including a Simbrief dispatch link built
    /// from the plan with the raw route URL-encoded. It ends by preparing the copilot voice when a
    /// player aircraft exists.
    /// </summary>
    private void PrintFlightData(FlightPlan plan, Airport departAirport, Airport destinationAirport, int departSeconds, int arrivalSeconds, string tailNumber)
    {
        string simbriefFlightPlanEditorUrl =
           $"https://dispatch.simbrief.com/options/custom?airline={plan.planAirlineIcao}&fltnum={plan.planFlightNumber}&orig={plan.planDepartureIcao}&dest={plan.planDestinationIcao}&origrwy={plan.planDepartRunway}&destrwy={plan.planDestRunway}&type={plan.planAircraftType}&fl={plan.planCruiseLevelFeet}&reg={tailNumber}&route={WebUtility.UrlEncode(plan.planRouteRaw)}";

        EventLogger.Log("", true);
        EventLogger.Log("--------------------FLIGHT INFORMATION--------------------", true);
        EventLogger.Log("Version: " + commonData.VersionMaster.BuildVersion.Version, true);
        EventLogger.Log("MSFS: " + (commonData.PlayerData.simIs2024 ? "2024" : "2020"), true);
        EventLogger.Log("Import Source: Simbrief", true);
        EventLogger.Log("Player Callsign: " + plan.planCallsign, true); // not used for anything just noted in log
        EventLogger.Log("ICAO Airline: " + plan.planAirlineIcao, true);
        EventLogger.Log("Flight Number: " + plan.planFlightNumber, true);
        EventLogger.Log("Player Tail: " + tailNumber, true);
        EventLogger.Log("Flight Rules: " + plan.planFlightRules, true);
        EventLogger.Log("<->", false);

        EventLogger.Log("Departure Airport: " + plan.planDepartureIcao, true);
        EventLogger.Log("Departure Runway: " + plan.planDepartRunway, true);
        EventLogger.Log("SimBrief Planned Departure Runway: " + plan.simbriefPlannedDepartRunway, true);
        EventLogger.Log("Departure METAR: " + departAirport.metar, true);
        EventLogger.Log("Off blocks: " + StringUtilities.ZuluSecondsToTimeString(departSeconds, false), true);
        EventLogger.Log("<->", false);

        EventLogger.Log("Destination Airport: " + plan.planDestinationIcao, true);
        EventLogger.Log("Arrival Runway: " + plan.planDestRunway, true);
        EventLogger.Log("SimBrief Planned Arrival Runway: " + plan.simbriefPlannedDestRunway, true);
        EventLogger.Log("Arrival METAR: " + destinationAirport.metar, true);
        EventLogger.Log("On blocks: " + StringUtilities.ZuluSecondsToTimeString(arrivalSeconds, false), true);
        EventLogger.Log("<->", false);

        EventLogger.Log("Route RAW: " + plan.planRouteRaw, true);
        // Fixes are logged as name(lat,lon) with four decimals in the invariant culture, so the
        // decimal point does not depend on the machine's locale.
        if (plan.planHasRoute && plan.route.Waypoints.Count > 0)
        {
            StringBuilder airwaysLog = new StringBuilder();
            foreach (Waypoint waypoint in plan.route.Waypoints)
            {
                if (!string.IsNullOrEmpty(waypoint.nameId))
                {
                    if (airwaysLog.Length > 0) airwaysLog.Append(' ');
                    airwaysLog
                        .Append(waypoint.nameId).Append('(')
                        .Append(waypoint.worldPos.worldCoord.latitude.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                        .Append(waypoint.worldPos.worldCoord.longitude.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)).Append(')');
                }
            }
            if (airwaysLog.Length > 0) EventLogger.Log($"Route Fixes: {airwaysLog}", true);
        }
        EventLogger.Log($"Plan has SID: {plan.planHasSid}", true);
        if (plan.planHasSid)
        {
            EventLogger.Log("SID: " + plan.plannedSid, true);
        }
        if (plan.planHasSid)
        {
            EventLogger.Log("SID Trans: " + plan.plannedSidX, true);
        }
        EventLogger.Log("<->", false);
        EventLogger.Log($"Plan has STAR: {plan.planHasStar}", true);
        if (plan.planHasStar)
        {
            EventLogger.Log("STAR: " + plan.plannedStar, true);
        }
        if (plan.planHasStar)
        {
            EventLogger.Log("STAR Trans: " + plan.plannedStarX, true);
        }
        EventLogger.Log("<->", false);

        EventLogger.Log("Aircraft Type: " + plan.planAircraftType, true);
        if (plan.planFlightRules == "IFR")
        {
            EventLogger.Log("Initial Cruise Altitude: " + plan.planCruiseLevelFeet, true);
        }
        // The sim day number is cast to the day enum for its name, followed by the zulu time as
        // hh:mm.
        EventLogger.Log($"Zulu Sim Time: {(PlayerData.SimDaysWeek)commonData.PlayerData.simDayOfWeekNum} {TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay):hh\\:mm}", true);
        EventLogger.Log("SimBrief flight plan URL: " + simbriefFlightPlanEditorUrl, true);
        EventLogger.Log("------------------FLIGHT INFORMATION END------------------", true);
        EventLogger.Log("", true);

        if (commonData.PlayerData.playerAircraft != null)
        {
            commonData.PlayerData.playerAircraft.PrepareDynamicCopilotVoice();
        }
    }

    /// <summary>
    /// Shared message for missing or unusable plan data. The caller still has to call ResetOnError.
    /// </summary>
    private void OnBadDataError()
    {
        onDisplayError.Invoke("Your flight plan contains bad or incomplete data.\nEnsure 'Detailed Navlog' is enabled in SimBrief.\nEnsure your flight plan contains at least one SID, STAR or route waypoint more than 8nm from either airport.\n\nYour flight plan has not been downloaded.", false, false);
    }

    /// <summary>
    /// An empty task leaves the previous title in place and updates only the progress.
    /// </summary>
    private void SetUIValue(int progress, string task = "")
    {
        simbriefDownloadProgress.SetValue(progress);

        if (!string.IsNullOrEmpty(task))
        {
            simbriefDownloadTaskTitle.SetValue(task);
        }
    }

    /// <summary>
    /// First, any sim runway whose identifier contains the extracted number is accepted, and the
    /// bare number string is returned. Otherwise the neighbouring numbers are tried in the full
    /// identifier, upper first. If the number is "27", then "27L" becomes "28L" and then "26L". 36
    /// wraps to "01" and 1 wraps to "36". Null means no match.
    /// </summary>
    private string CheckAlternativeRunway(Airport airport, string flightPlanRunway)
    {
        // Initially just check renumbering; as renumbering can occur in MSFS when the magnetic declination changes

        string runwayNumberStr = StringUtilities.ConcatenateNumbers(flightPlanRunway);
        int runwayNumber = Int32.Parse(runwayNumberStr);
        int numRunways = Enumerable.Count(airport.runways, runway => runway.runwayIdentifier.Contains(runwayNumberStr));
        if (numRunways > 0)
        {
            return runwayNumberStr;
        }

        // "D2" keeps two digits, so 1 is written as "01".
        string newUpperNumberStr = (runwayNumber == 36 ? 1 : runwayNumber + 1).ToString("D2");
        string newLowerNumberStr = (runwayNumber == 1 ? 36 : runwayNumber - 1).ToString("D2");

        string flightPlanRunwayUpper = flightPlanRunway.Replace(runwayNumberStr, newUpperNumberStr);
        string flightPlanRunwayLower = flightPlanRunway.Replace(runwayNumberStr, newLowerNumberStr);

        if (Enumerable.Count(airport.runways, runway => runway.runwayIdentifier == flightPlanRunwayUpper) > 0)
        {
            return flightPlanRunwayUpper;
        }

        if (Enumerable.Count(airport.runways, runway => runway.runwayIdentifier == flightPlanRunwayLower) > 0)
        {
            return flightPlanRunwayLower;
        }

        return null;
    }
}
