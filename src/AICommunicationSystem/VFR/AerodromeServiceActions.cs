/*
 * Composes the replies an aerodrome information, radio or flight service station gives an
 * aircraft, and the exchanges that carry them. A static helper class builds traffic, wind, runway,
 * QNH and other phrases, most of them as pairs of display text and spoken form. Four
 * ScriptGenerator subclasses call these helpers to build ATC transmissions, pilot readback actions
 * and info box items. Aircraft state flags change either while a script is generated (start-up
 * clearance) or in OnScriptComplete (runway info, QNH, service stage), and each OnScriptComplete
 * shown then calls TryRefreshActions. The taxi script stores routedRunwayId and deliveredQnh
 * during GenerateScript, and OnScriptComplete reads them afterwards, so the two must run in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pathing;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Helpers without state that read the controller's airport, frequency, METAR and player wind.
    /// TextSpeakPhrase results pair the text shown on screen with the form read aloud.
    /// </summary>
    public static class AerodromeServicePhrases
    {
        /// <summary>
        /// The two phrasings of an empty traffic report; Traffic picks one, and IsNoTrafficPhrase
        /// recognises both.
        /// </summary>
        public const string NoTraffic = "no reported traffic";
        public const string NoKnownTraffic = "no known traffic";

        // Climbing-out departures are reported within this range of the field.
        const float climbOutReportRangeNm = 5f;

        /// <summary>
        /// Exact, case-sensitive comparison: only a report that Traffic built with no aircraft
        /// matches, never a "traffic is ..." report or a circuit count.
        /// </summary>
        public static bool IsNoTrafficPhrase(string trafficText)
        {
            return trafficText == NoTraffic || trafficText == NoKnownTraffic;
        }

        /// <summary>
        /// Builds a traffic report for the controller's airport that leaves out exclude. Circuit
        /// and approach aircraft are gathered into entries, and departures into departureEntries
        /// only when includeDeparting is true. With nothing found, a quiet phrase is returned; more
        /// than two circuit entries are counted; otherwise each entry is described and all are
        /// joined. At most one departure entry is ever spoken.
        /// </summary>
        public static TextSpeakPhrase Traffic(ControllerAI atcAI, Aircraft exclude, bool includeDeparting = false)
        {
            // Two phrasings for the empty answer, picked at random.
            string quiet = UnityEngine.Random.value < 0.5f ? NoTraffic : NoKnownTraffic;
            // Serves as the early return when airport data is missing and when no aircraft
            // qualify, with the same string for text and speech.
            TextSpeakPhrase result = new TextSpeakPhrase(quiet, quiet);

            Airport airport = atcAI.Airport;
            AirportInstance airportInstance = airport?.airportInstance;
            // Without an airport instance or runway table there is nothing to look up, so the
            // quiet phrase is returned.
            if (airportInstance == null || airport.runwaysById == null)
            {
                return result;
            }

            // Circuit traffic first, then approaches the circuit is not tracking,
            // which are marked with CircuitLeg.None.
            List<(Aircraft aircraft, CircuitLeg leg, string runwayId)> entries =
                new List<(Aircraft, CircuitLeg, string)>();

            // Each runway's circuit is queried on its own, so a circuit entry's runwayId is the
            // runway whose circuit it flies.
            if (airportInstance.CircuitManager != null)
            {
                foreach (string runwayId in airport.runwaysById.Keys)
                {
                    foreach (CircuitManager.CircuitAircraftState state in airportInstance.CircuitManager.GetCircuitAircraft(runwayId))
                    {
                        Aircraft entry = state.Aircraft;
                        // Null entries, the excluded aircraft and aircraft on the ground are
                        // skipped, so only airborne circuit traffic is reported.
                        if (entry == null || entry == exclude || entry.AircraftData.IsOnGround)
                        {
                            continue;
                        }
                        entries.Add((entry, state.CurrentLeg, runwayId));
                    }
                }
            }

            if (airportInstance.RunwayController != null)
            {
                List<Aircraft> approaching = new List<Aircraft>();
                // CollectApproachingAircraft fills the list passed in. Approaches carry no runway
                // of their own, so every one is tagged with a single runway.
                airportInstance.RunwayController.CollectApproachingAircraft(approaching);
                // Called without an aircraft, so this is the active departure runway, else the
                // active arrival runway, else the first listed runway.
                string activeApproachRunway = ActiveRunwayId(atcAI);

                for (int i = 0; i < approaching.Count; i++)
                {
                    Aircraft entry = approaching[i];
                    if (entry == null || entry == exclude || entry.AircraftData.IsOnGround)
                    {
                        continue;
                    }
                    // An aircraft already in a circuit keeps its circuit entry and leg, because
                    // circuit entries are added first and duplicates are dropped here.
                    if (entries.Exists(e => e.aircraft == entry))
                    {
                        continue;
                    }
                    // CircuitLeg.None makes DescribeEntry give a distance or "on approach" instead
                    // of a leg name.
                    entries.Add((entry, CircuitLeg.None, activeApproachRunway));
                }
            }

            // Each tuple holds the display form in item1 and the spoken form in item2. They are
            // built separately because runway names differ between the two forms.
            List<(string item1, string item2)> departureEntries = new List<(string item1, string item2)>();
            List<(string item1, string item2)> departingEntries = new List<(string item1, string item2)>();
            List<(string item1, string item2)> climbOutEntries = new List<(string item1, string item2)>();

            // The two calls in this file leave includeDeparting false, so for them departures are
            // never reported.
            if (includeDeparting && airportInstance.RunwayController != null)
            {
                List<Aircraft> departing = new List<Aircraft>();
                airportInstance.RunwayController.CollectDepartingAircraft(departing);
                for (int i = 0; i < departing.Count; i++)
                {
                    Aircraft entry = departing[i];
                    // Unlike the lists above, departing aircraft on the ground are kept, since
                    // DescribeDeparting reports them as taxiing or lining up.
                    if (entry == exclude || entries.Exists(e => e.aircraft == entry))
                    {
                        continue;
                    }
                    // DescribeDeparting runs once for each form so the runway can be given as text
                    // or as speech.
                    departingEntries.Add((DescribeDeparting(entry, atcAI, spoken: false), DescribeDeparting(entry, atcAI, spoken: true)));
                }

                // Airborne departures from this field that are not landing, still
                // below the zone entry altitude and within range of the field are
                // reported as climbing out.
                foreach (Aircraft entry in atcAI.AllControlledAircraft)
                {
                    // The climb-out scan covers every aircraft the controller handles and keeps
                    // only airborne ones.
                    if (entry == null || entry == exclude || entry.AircraftData.IsOnGround)
                    {
                        continue;
                    }
                    if (entries.Exists(e => e.aircraft == entry))
                    {
                        continue;
                    }
                    // Aircraft already reported as departing are not listed again as climbing out.
                    if (departing.Contains(entry))
                    {
                        continue;
                    }
                    FlightPlan plan = entry.FlightPlan;
                    // Only aircraft whose filed departure airport matches this field's ICAO
                    // identifier count; the comparison ignores case.
                    if (plan == null || !string.Equals(plan.planDepartureIcao, airport.icaoId, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Aircraft in a landing phase, or above the airport's vfrZoneEntryAlt, are
                    // left out.
                    if (entry.AircraftStateFlags.isLandingPhase || entry.AircraftData.Altitude > airport.vfrZoneEntryAlt)
                    {
                        continue;
                    }
                    // Distance from the airport reference point to the aircraft, compared against
                    // climbOutReportRangeNm.
                    if (TransformUtilities.WorldCoordDistanceMilesFloat(airport.WorldCoord, entry.WorldPosition.worldCoord) > climbOutReportRangeNm)
                    {
                        continue;
                    }
                    climbOutEntries.Add((DescribeClimbOut(entry, atcAI, spoken: false), DescribeClimbOut(entry, atcAI, spoken: true)));
                }

                // Climbing-out traffic is listed ahead of the departures still on the ground.
                departureEntries.AddRange(climbOutEntries);
                // Climb-outs go first, so departureEntries[0] is an airborne departure whenever
                // there is one; a lining-up or taxiing aircraft is mentioned only when nothing is
                // climbing out.
                departureEntries.AddRange(departingEntries);
            }

            // Neither circuit, approach nor departure traffic was found, so the randomly chosen
            // quiet phrase is returned.
            if (entries.Count == 0 && departureEntries.Count == 0)
            {
                return result;
            }

            // With more than two aircraft in the circuit, they are counted rather
            // than described one by one.
            if (entries.Count > 2)
            {
                // The count is spelled by NumberToWords and the "traffic is" prefix is dropped.
                // Three circuit aircraft plus a departure give the count, then ", and ", then the
                // first departure description. Text and speech share the count string.
                string inCircuit = StringUtilities.NumberToWords(entries.Count) + " aircraft reported in the circuit";
                return departureEntries.Count == 0
                    ? new TextSpeakPhrase(inCircuit, inCircuit)
                    : new TextSpeakPhrase(inCircuit + ", and " + departureEntries[0].item1, inCircuit + ", and " + departureEntries[0].item2);
            }

            // Parallel lists keep the display and spoken descriptions in the same order, so
            // JoinTrafficParts produces matching sentences.
            List<string> parts = new List<string>();
            List<string> spokenParts = new List<string>();
            foreach ((Aircraft aircraft, CircuitLeg leg, string runwayId) in entries)
            {
                parts.Add(DescribeEntry((aircraft, leg, runwayId), atcAI, spoken: false));
                spokenParts.Add(DescribeEntry((aircraft, leg, runwayId), atcAI, spoken: true));
            }

            // Only the first departure is appended, so this path has at most three parts: two
            // circuit entries and one departure.
            if (departureEntries.Count > 0)
            {
                parts.Add(departureEntries[0].item1);
                spokenParts.Add(departureEntries[0].item2);
            }

            return new TextSpeakPhrase("traffic is " + JoinTrafficParts(parts), "traffic is " + JoinTrafficParts(spokenParts));
        }

        /// <summary>
        /// Joins phrases into one clause: one part stays as it is, two become "A, and B", and three
        /// or more become "A, B, and C". Traffic calls it only after confirming at least one entry,
        /// so the list is never empty.
        /// </summary>
        static string JoinTrafficParts(List<string> parts)
        {
            if (parts.Count == 1)
            {
                return parts[0];
            }
            if (parts.Count == 2)
            {
                return parts[0] + ", and " + parts[1];
            }

            string joined = string.Empty;
            // Every part but the last is comma-separated; the last is added after ", and ".
            for (int i = 0; i < parts.Count - 1; i++)
            {
                if (i > 0)
                {
                    joined += ", ";
                }
                joined += parts[i];
            }
            return joined + ", and " + parts[parts.Count - 1];
        }

        // An airborne departure from this field, climbing out.
        static string DescribeClimbOut(Aircraft aircraft, ControllerAI atcAI, bool spoken = false)
        {
            string type = aircraft.AircraftData.AirframeName;
            string kind = string.IsNullOrEmpty(type) ? "an aircraft" : "a " + type;

            string runwayId = aircraft.AircraftStateFlags.assignedRunway;
            if (string.IsNullOrEmpty(runwayId))
            {
                return kind + " in the climb";
            }

            // The runway phrase uses the controller's phraseology region, and its speak form is
            // chosen when spoken is true.
            TextSpeakPhrase runway = ScriptCommon.ReturnTextSpeakRunway(runwayId, atcAI.Region);
            return kind + " in the climb, runway " + (spoken ? runway.speak : runway.text);
        }

        /// <summary>
        /// Describes a departure still on the ground from its airframe name, its takeoff clearance
        /// and any assigned runway.
        /// </summary>
        static string DescribeDeparting(Aircraft aircraft, ControllerAI atcAI, bool spoken = false)
        {
            string type = aircraft.AircraftData.AirframeName;
            string kind = string.IsNullOrEmpty(type) ? "an aircraft" : "a " + type;

            // With takeoff clearance it is lining up, otherwise still taxiing.
            string runwayId = aircraft.AircraftStateFlags.assignedRunway;
            // Stays empty without an assigned runway, so the description ends with the verb
            // phrase.
            string runway = string.Empty;
            if (!string.IsNullOrEmpty(runwayId))
            {
                TextSpeakPhrase named = ScriptCommon.ReturnTextSpeakRunway(runwayId, atcAI.Region);
                runway = " runway " + (spoken ? named.speak : named.text);
            }

            // hasTakeoffClearance picks "lining up"; otherwise the aircraft is "taxiing for" its
            // runway.
            string present = aircraft.AircraftStateFlags.hasTakeoffClearance ? "lining up" : "taxiing for";
            return kind + " " + present + runway;
        }

        /// <summary>
        /// Describes one circuit or approach entry as "a TYPE, POSITION" plus ", runway X" when the
        /// entry has a runway id. Final legs and untracked approaches are given as a distance;
        /// other legs use the enum name in lower case.
        /// </summary>
        static string DescribeEntry((Aircraft aircraft, CircuitLeg leg, string runwayId) entry, ControllerAI atcAI, bool spoken = false)
        {
            string type = entry.aircraft.AircraftData.AirframeName;
            // The runway phrase is built before the empty check, but it is used only when runwayId
            // is not empty.
            TextSpeakPhrase runway = ScriptCommon.ReturnTextSpeakRunway(entry.runwayId, atcAI.Region);
            string runwayClause = string.IsNullOrEmpty(entry.runwayId)
                ? string.Empty
                : ", runway " + (spoken ? runway.speak : runway.text);

            string position;
            if (entry.leg == CircuitLeg.Final || entry.leg == CircuitLeg.None)
            {
                // Approach entries have leg None and circuit finals have Final; both are placed by
                // distance to the runway start.
                int miles = FinalDistanceNm(entry.aircraft, entry.runwayId, atcAI);
                // -1 means no airport was available, so only the leg is named: "on final" for a
                // circuit final, "on approach" for an untracked approach.
                if (miles < 0)
                {
                    position = entry.leg == CircuitLeg.Final ? "on final" : "on approach";
                }
                else if (miles < 1)
                {
                    position = "short final";
                }
                else
                {
                    // 3.4 statute miles convert to about 2.95 nautical miles, which round to 3 and
                    // give "3 mile final"; the spoken form spells the number with NumberToWords.
                    position = (spoken ? StringUtilities.NumberToWords(miles) : miles.ToString()) + " mile final";
                }
            }
            else
            {
                position = entry.leg.ToString().ToLowerInvariant();
            }

            return "a " + type + ", " + position + runwayClause;
        }

        /// <summary>
        /// Returns the rounded distance in nautical miles from the aircraft to the start of the
        /// given runway, or to the airport reference point when the runway id is empty or unknown.
        /// Returns -1 only when the controller has no airport, and otherwise never a negative
        /// value.
        /// </summary>
        static int FinalDistanceNm(Aircraft aircraft, string runwayId, ControllerAI atcAI)
        {
            Airport airport = atcAI.Airport;
            if (airport == null)
            {
                return -1;
            }

            WorldCoordinate target = airport.WorldCoord;
            if (!string.IsNullOrEmpty(runwayId)
                && airport.runwaysById != null
                && airport.runwaysById.TryGetValue(runwayId, out RunwayDetails runway))
            {
                // The runway start coordinates are used as the threshold the aircraft is
                // approaching.
                target = new WorldCoordinate(runway.latitudeStart, runway.longitudeStart);
            }

            float miles = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, target);
            // One statute mile is 0.868976 nautical miles, so 5 statute miles becomes 4.34 and
            // rounds to 4.
            return Mathf.RoundToInt(miles * 0.868976f); // miles -> nautical miles
        }

        /// <summary>
        /// True only for the Information frequency; the start-up and taxi scripts use it to pick
        /// their wording.
        /// </summary>
        public static bool IsInformation(ControllerAI atcAI)
        {
            return atcAI.CommDetails.frequency == Frequency.Information;
        }

        /// <summary>
        /// Both the Information and Radio frequencies return true; no other frequency does.
        /// </summary>
        public static bool UsesPassYourMessage(ControllerAI atcAI)
        {
            return atcAI.CommDetails.frequency == Frequency.Information
                || atcAI.CommDetails.frequency == Frequency.Radio;
        }

        /// <summary>
        /// True only for a flight service frequency at an airport that is neither in the canada
        /// case nor inside the alaska box. A null controller or missing CommDetails gives false,
        /// while a flight service controller without an airport gives true.
        /// </summary>
        public static bool IsConusFss(ControllerAI atcAI)
        {
            if (atcAI?.CommDetails == null || atcAI.CommDetails.frequency != Frequency.FlightService)
            {
                return false;
            }

            Airport airport = atcAI.Airport;
            if (airport == null)
            {
                return true;
            }

            string icao = airport.icaoId ?? string.Empty;
            // ICAO identifiers beginning with C or P both count as the canada case; an airport
            // with a null identifier is tested as an empty string, which matches neither.
            bool canada = icao.StartsWith("C") || icao.StartsWith("P");
            // A box around Alaska, by position.
            bool alaska = airport.WorldCoord.latitude > 51.0 && airport.WorldCoord.longitude < -125.0
                && airport.WorldCoord.longitude > -180.0;
            return !canada && !alaska;
        }

        /// <summary>
        /// Returns the wind phrase for the airport, or an empty string. ReturnWindAtAirport is
        /// tried first. When it gives nothing, a METAR wind group is built from the player's
        /// ambient wind and parsed by the same METAR routine, and the result gets the ICAO
        /// "surface" prefix where that phraseology applies.
        /// </summary>
        public static string SurfaceWind(ControllerAI atcAI)
        {
            if (atcAI.Airport == null)
            {
                return string.Empty;
            }

            string wind = ScriptCommon.ReturnWindAtAirport(atcAI.Airport, atcAI.CommonData);
            if (string.IsNullOrEmpty(wind))
            {
                PlayerData player = atcAI.CommonData.PlayerData;
                int velocity = Mathf.RoundToInt(player.ambientWindVelocity);
                // Only speeds from 0 to 99 can be written as the two-digit speed in the METAR
                // group; any other speed leaves the wind empty.
                if (velocity >= 0 && velocity < 100)
                {
                    // Rounds to the nearest ten degrees and wraps into 0–359. For example 347
                    // gives 350, and -25 gives -20 (RoundToInt rounds -2.5 to even), which wraps
                    // to 340.
                    int normalisedDirection = (Mathf.RoundToInt(player.ambientWindDirection / 10f) * 10 % 360 + 360) % 360;
                    if (normalisedDirection == 0)
                    {
                        // METAR writes north as 360, so a rounded 0 becomes 360 and 4 degrees
                        // yields "36012KT" at 12 knots.
                        normalisedDirection = 360;
                    }

                    // Calm wind is written as 00000KT. Otherwise a three-digit direction and a
                    // two-digit speed are used, so 350 degrees at 8 knots becomes "35008KT".
                    string liveMetar = velocity == 0
                        ? "00000KT"
                        : string.Format("{0:000}{1:00}KT", normalisedDirection, velocity);
                    string windAtAirport = StringUtilities.GetWindFromMetar(
                        liveMetar,
                        atcAI.Airport.magneticDeclination,
                        atcAI.CommonData,
                        atcAI.Airport.region).Item1;

                    if (!string.IsNullOrEmpty(windAtAirport))
                    {
                        // "surface wind" is shortened to "wind" so that the ICAO step below adds
                        // the prefix the same way for both wind sources.
                        wind = windAtAirport.Replace("surface wind", "wind");
                        if (wind.Contains("000"))
                        {
                            // A parsed direction of "000" is spoken as 360.
                            wind = wind.Replace("000", "360");
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(wind))
            {
                return string.Empty;
            }

            // ICAO phraseology speaks it as "surface wind".
            if (atcAI.Region == Phraseology.ICAO && wind.StartsWith("wind"))
            {
                return "surface " + wind;
            }
            return wind;
        }

        /// <summary>
        /// Returns the spoken and displayed form of the runway chosen by ActiveRunwayId, or an
        /// empty pair when the airport has no runways.
        /// </summary>
        public static TextSpeakPhrase ActiveRunway(ControllerAI atcAI, Aircraft aircraft = null)
        {
            string id = ActiveRunwayId(atcAI, aircraft);
            if (string.IsNullOrEmpty(id))
            {
                return new TextSpeakPhrase(string.Empty, string.Empty);
            }
            return ScriptCommon.ReturnTextSpeakRunway(id, atcAI.Region);
        }

        /// <summary>
        /// Chooses the runway for an aircraft, or for the field when aircraft is null. Returns an
        /// empty string when the airport or its runway list is missing or empty.
        /// </summary>
        public static string ActiveRunwayId(ControllerAI atcAI, Aircraft aircraft = null)
        {
            Airport airport = atcAI.Airport;
            List<RunwayDetails> runways = airport?.runways;
            if (runways == null || runways.Count == 0)
            {
                return string.Empty;
            }

            // A departure from this field that filed one of its runways gets that runway.
            string planned = aircraft?.FlightPlan?.planDepartRunway;
            // The filed runway is used only when the departure ICAO identifier matches this
            // airport exactly (a case-sensitive comparison) and runwaysById contains that runway
            // id.
            if (aircraft?.FlightPlan != null
                && airport.icaoId == aircraft.FlightPlan.planDepartureIcao
                && !string.IsNullOrEmpty(planned)
                && airport.runwaysById != null
                && airport.runwaysById.ContainsKey(planned))
            {
                return planned;
            }

            // Otherwise the active departure runway, then the active arrival
            // runway, then the first one listed.
            RunwayDetails active = runways.Find(runway => runway.isActiveDeparture)
                ?? runways.Find(runway => runway.isActiveArrival)
                ?? runways[0];

            return active.runwayIdentifier;
        }

        /// <summary>
        /// Reported only for UK-region controllers with an airport; a METAR that does not parse
        /// gives an empty string.
        /// </summary>
        public static string TemperatureDewPoint(ControllerAI atcAI)
        {
            if (atcAI.Airport == null || atcAI.VFRAIRegion != ControllerAI.AIRegion.UK)
            {
                return string.Empty;
            }
            var (temperatureDewpoint, validParse) = StringUtilities.ReturnTemperatureDewPointParsed(atcAI.Airport.metar);
            return validParse ? temperatureDewpoint : string.Empty;
        }

        /// <summary>
        /// Only airports in the ICAO phraseology region are considered; ShouldAdviseDensityAltitude
        /// decides from the field elevation and METAR.
        /// </summary>
        public static string DensityAltitudeAdvisory(ControllerAI atcAI)
        {
            Airport airport = atcAI.Airport;
            if (airport == null || airport.region != Phraseology.ICAO)
            {
                return string.Empty;
            }
            return StringUtilities.ShouldAdviseDensityAltitude(airport.elevationFeet, airport.metar)
                ? "check density altitude"
                : string.Empty;
        }

        /// <summary>
        /// Returns the altimeter setting as display text, spoken text and a validity flag. The flag
        /// is false, with both strings empty, when there is no METAR or the parse gives no text;
        /// callers test it before adding the QNH.
        /// </summary>
        public static (string text, string speak, bool valid) Qnh(ControllerAI atcAI)
        {
            string metar = atcAI.Airport?.metar;
            if (string.IsNullOrEmpty(metar))
            {
                return (string.Empty, string.Empty, false);
            }

            (string altimeter, TextSpeakPhrase altimeterSpoken) = StringUtilities.ReturnAltimeterParsed(
                metar, atcAI.Airport.region);
            if (string.IsNullOrEmpty(altimeterSpoken.text))
            {
                return (string.Empty, string.Empty, false);
            }

            // When the parsed phrase already begins with "QNH" it is used as it is; otherwise the
            // altimeter label from the parse is put in front.
            string text = altimeterSpoken.text.StartsWith("QNH")
                ? altimeterSpoken.text
                : altimeter + " " + altimeterSpoken.text;

            return (text, altimeterSpoken.speak, true);
        }
    }

    /// <summary>
    /// Answers a pilot report with a single ATC transmission and expects no pilot reply.
    /// </summary>
    public class AerodromeServiceRogerScript : ScriptGenerator
    {
        readonly bool includeTraffic;
        readonly bool includeSignoff;
        readonly bool includeWind;
        readonly bool turnaroundAvailable;

        /// <summary>
        /// A circuit report or a lining-up call is answered with traffic, lining up also with the
        /// surface wind; leaving is answered with a sign-off; the short acknowledgement of a
        /// vacated runway ends the flight.
        /// </summary>
        public AerodromeServiceRogerScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool reportCircuits,
            bool saidLeaving,
            bool isInLineUp,
            bool shortAcknowledgement = false
            ) : base(targetAircraft, controllerAI, isProxy)
        {
            this.includeTraffic = reportCircuits || isInLineUp;
            this.includeSignoff = saidLeaving;
            this.includeWind = isInLineUp;
            this.turnaroundAvailable = shortAcknowledgement;
        }

        /// <summary>
        /// Builds "CALLSIGN, roger" followed by the optional traffic, wind and sign-off segments
        /// and a final full stop. The sign-off string is appended without an added comma, and the
        /// wind string is the same in the text and spoken forms.
        /// </summary>
        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            TextSpeakPhrase traffic = includeTraffic
                ? AerodromeServicePhrases.Traffic(ControllerAI, TargetAircraft)
                : new TextSpeakPhrase(string.Empty, string.Empty);
            // When traffic is included, even the quiet "no reported traffic" phrasing is appended.
            string trafficSegment = includeTraffic ? ", " + traffic.text : "";
            string trafficSegmentSpoken = includeTraffic ? ", " + traffic.speak : "";
            string signoffSegment = includeSignoff
                ? ScriptCommon.Signoff(ControllerAI.Region, ControllerAI.CommonData, includeGoodFlight: true, alwaysSignoff: true)
                : "";
            string windSegment = string.Empty;
            if (includeWind)
            {
                string wind = AerodromeServicePhrases.SurfaceWind(ControllerAI);
                if (!string.IsNullOrEmpty(wind))
                {
                    windSegment = ", " + wind;
                }
            }

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                 callsignText + ", roger" + trafficSegment + windSegment + signoffSegment + ".",
                 callsignSpoken + ", roger" + trafficSegmentSpoken + windSegment + signoffSegment + ".");

            // This tests the sign-off string, not includeSignoff, so an empty sign-off still
            // counts as having nothing to add.
            if (!includeTraffic && !includeWind && string.IsNullOrEmpty(signoffSegment))
            {
                // With nothing to add, a plain thanks is offered as an alternative reply.
                atcComm.transmission.NewPhrase(
                    (callsignText + ", thank you."),
                    (callsignSpoken + ", thank you."));
            }

            // Shows the player that the flight is over and how to start a new one.
            if (turnaroundAvailable)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem(
                    "Flight Complete",
                    "Start another by requesting Taxi<br>or pressing Escape");
            }

            return script;
        }
    }

    /// <summary>
    /// Handles a start-up call. On the Information frequency start-up is approved; on other
    /// frequencies the controller replies "roger" with the current traffic. The pilot's
    /// acknowledgement is then expected, and an optional follow-on script runs after it.
    /// </summary>
    public class AerodromeServiceStartupScript : ScriptGenerator
    {
        readonly ScriptGenerator chainNext;

        public AerodromeServiceStartupScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, ScriptGenerator chainNext = null) : base(targetAircraft, controllerAI, isProxy)
        {
            // chainNext may be null, in which case nothing follows the acknowledgement.
            this.chainNext = chainNext;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            bool atInformation = AerodromeServicePhrases.IsInformation(ControllerAI);

            atcComm = script.NewAtcCommunication(false);

            if (atInformation)
            {
                atcComm.transmission.NewPhrase(callsignText + ", start-up approved.", callsignSpoken + ", start-up approved.");
            }
            else
            {
                // Traffic leaves out the calling aircraft and reports no departures.
                TextSpeakPhrase traffic = AerodromeServicePhrases.Traffic(ControllerAI, TargetAircraft);
                atcComm.transmission.NewPhrase(callsignText + ", roger, " + traffic.text + ".", callsignSpoken + ", roger, " + traffic.speak + ".");
            }

            pilotComm = script.NewPilotCommunication(false);
            // The expected acknowledgement matches the controller's wording: "Starting up" after
            // an approval, "Roger" after a traffic reply.
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, "Acknowledge", true,
                atInformation ? ("Starting up, " + callsignText + ".") : ("Roger, " + callsignText + "."),
                atInformation ? ("Starting up, " + callsignSpoken + ".") : ("Roger, " + callsignSpoken + ".")
                );
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // Any pilot response passes, so the exact wording of the acknowledgement is never
            // checked.
            evaluator.passOnAnyResponse = true;

            if (chainNext != null)
            {
                // The follow-on script is pushed only when the acknowledgement action succeeds.
                action.pushScriptOnSuccess = chainNext;
            }

            // The clearance flag is set as soon as the script is built, before the pilot
            // acknowledges.
            TargetAircraft.AircraftStateFlags.hasStartupClearance = true;

            return script;
        }

        /// <summary>
        /// Lets the controller rebuild the actions it offers now that start-up has been handled.
        /// </summary>
        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }

    /// <summary>
    /// Gives a departing aircraft its runway and QNH, and on the Information frequency a taxi
    /// instruction. A full routed taxi is used when the field's taxi paths can produce one;
    /// otherwise a plain holding-point or runway instruction is given. OnScriptComplete records
    /// what was delivered.
    /// </summary>
    public class AerodromeServiceTaxiInfoScript : ScriptGenerator
    {
        /// <summary>
        /// Set only by a successful routed taxi; OnScriptComplete copies it to the aircraft's
        /// assigned runway.
        /// </summary>
        string routedRunwayId;
        /// <summary>
        /// True when this exchange included the QNH; OnScriptComplete then marks the QNH as
        /// received.
        /// </summary>
        bool deliveredQnh;

        public AerodromeServiceTaxiInfoScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            bool atInformation = AerodromeServicePhrases.IsInformation(ControllerAI);
            TextSpeakPhrase runway = AerodromeServicePhrases.ActiveRunway(ControllerAI, TargetAircraft);

            var (qnhText, qnhSpeak, qnhValid) = AerodromeServicePhrases.Qnh(ControllerAI);
            string wind = AerodromeServicePhrases.SurfaceWind(ControllerAI);
            if (TargetAircraft.AircraftStateFlags.hasReceivedQNH)
            {
                // An aircraft that already holds the QNH is not given it again, and deliveredQnh
                // then stays false.
                qnhValid = false;
            }
            deliveredQnh = qnhValid;

            string greeting = ScriptCommon.GreetingOnce(ControllerAI.CommonData, TargetAircraft);
            // The greeting is trimmed and given one leading space, and an empty greeting adds
            // nothing.
            string greetingPart = !string.IsNullOrEmpty(greeting) ? " " + greeting.Trim() : "";
            string qnhTextPart = qnhValid ? ", " + qnhText : "";
            string qnhSpeakPart = qnhValid ? ", " + qnhSpeak : "";
            string windSegment = string.Empty;
            if (!string.IsNullOrEmpty(wind))
            {
                windSegment = ", " + wind;
            }

            // On the information frequency, a routed taxi is given when the
            // field can build one.
            if (atInformation && TryBuildRoutedTaxi(script, greetingPart, qnhTextPart, qnhSpeakPart))
            {
                return script;
            }

            // UK phraseology drops the "to the".
            bool atMachine = ControllerAI.VFRAIRegion == ControllerAI.AIRegion.UK;
            string toHoldingPoint = atMachine ? "taxi holding point" : "taxi to the holding point";
            string toHoldingPointCap = atMachine ? "Taxi holding point" : "Taxi to the holding point";

            atcComm = script.NewAtcCommunication(false);
            // The Information frequency gives a holding-point instruction with runway and QNH but
            // no wind. Other frequencies give the runway, wind and QNH without a taxi instruction.
            if (atInformation)
            {
                atcComm.transmission.NewPhrase(
                    callsignText + "," + greetingPart + " " + toHoldingPoint + " runway " + runway.text + qnhTextPart + ".",
                    callsignSpoken + "," + greetingPart + " " + toHoldingPoint + " runway " + runway.speak + qnhSpeakPart + "."
                );
            }
            else
            {
                atcComm.transmission.NewPhrase(
                    callsignText + "," + greetingPart + " runway " + runway.text + windSegment + qnhTextPart + ".",
                    callsignSpoken + "," + greetingPart + " runway " + runway.speak + windSegment + qnhSpeakPart + "."
                );
            }

            pilotComm = script.NewPilotCommunication(false);
            // The expected readback repeats the runway and any QNH, with "taxiing" added when no
            // taxi instruction was given.
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, "Readback", true,
                atInformation
                    ? (toHoldingPointCap + " runway " + runway.text + qnhTextPart + ", " + callsignText + ".")
                    : ("Runway " + runway.text + qnhTextPart + ", taxiing, " + callsignText + "."),
                atInformation
                    ? (toHoldingPointCap + " runway " + runway.speak + qnhSpeakPart + ", " + callsignSpoken + ".")
                    : ("Runway " + runway.speak + qnhSpeakPart + ", taxiing, " + callsignSpoken + ".")
                );
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // Any pilot response passes, so the readback wording is never checked on this path.
            evaluator.passOnAnyResponse = true;

            return script;
        }

        /// <summary>
        /// Tries to build a full taxi clearance from the aircraft's position to the selected
        /// runway. It needs a ready path tree, a path for that runway, and a readback that names at
        /// least one taxiway and holds short of no runway. On success it stores the readback on the
        /// aircraft, fills the script and returns true.
        /// </summary>
        bool TryBuildRoutedTaxi(Script script, string greetingPart, string qnhTextPart, string qnhSpeakPart)
        {
            Airport airport = ControllerAI.Airport;
            if (airport?.airportInstance == null || !airport.PathTreeReady)
            {
                return false;
            }

            string selectedRunway = AerodromeServicePhrases.ActiveRunwayId(ControllerAI, TargetAircraft);
            if (string.IsNullOrEmpty(selectedRunway))
            {
                return false;
            }

            Pathing.RunwayPath runwayPath = airport.airportInstance.Pathing.ReturnRunwayPathById(selectedRunway);
            if (runwayPath == null)
            {
                return false;
            }

            Vector3 parking = TargetAircraft.WorldPosition.Position;
            // The route starts from the taxi point on the runway path's extended runway that is
            // closest to the aircraft's current position.
            Vector3 startPoint = runwayPath.ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(selectedRunway, parking);

            // The search runs outgoing and passes the runway crossings already issued to this
            // aircraft.
            TaxiReadback readback = airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(
                parking, startPoint, selectedRunway,
                TargetAircraft.RunwayIdCrossingsIssued.ToList(), TaxiDirection.Outgoing,
                Vector3.zero, false, false, false, true, TaxiPathCalculator.PathingSearchType.DirectionAndAngle, false);

            // A null readback, or one with no taxiways named, cannot be phrased as a route.
            if (readback == null || readback.taxiIcao.Count == 0)
            {
                return false;
            }

            // A route that holds short of a runway falls back to the plain instruction.
            if (readback.runwayHoldShorts.Count > 0)
            {
                return false;
            }

            CommonData commonData = ControllerAI.CommonData;
            Phraseology region = airport.region;

            // The readback is stored only after every check has passed, so a failed attempt leaves
            // the aircraft's taxi state unchanged.
            TargetAircraft.SetTaxiReadback(readback, true);
            if (TargetAircraft.IsPlayer)
            {
                // Only the player's aircraft records the final hold-short point as its taxi end.
                TargetAircraft.AircraftStateFlags.finalTaxiPoint = readback.ReturnFinalHoldShortInPath(selectedRunway);
            }
            routedRunwayId = selectedRunway;

            TextSpeakPhrase runway = ScriptCommon.ReturnTextSpeakRunway(selectedRunway, region);
            // route is parsed without a region and is used for the keyword check and the "taxi
            // via" clarification. routeSpoken is parsed with the airport's region and is used in
            // both transmissions.
            TextSpeakPhrase route = StringUtilities.ParseTaxiRoute(readback, commonData);
            TextSpeakPhrase routeSpoken = StringUtilities.ParseTaxiRoute(readback, commonData, region);
            TextSpeakPhrase crossings = StringUtilities.ParseTaxiCrossings(readback);
            string crossingsSegment = !string.IsNullOrEmpty(crossings.text) ? ", " + crossings.text : "";
            string crossingsSegmentSpoken = !string.IsNullOrEmpty(crossings.speak) ? ", " + crossings.speak : "";

            // The hold-short point at the end of the route, named after its first
            // connection that carries an identifier, and its phonetic form.
            string holdLine = string.Empty;
            string holdLineSpoken = string.Empty;
            // The hold-short point is looked up again here so it can name the holding point in the
            // phrases.
            TaxiPoint holdPoint = readback.ReturnFinalHoldShortInPath(selectedRunway);
            if (holdPoint != null)
            {
                string designation = holdPoint.ReturnFirstConnectionWithIcao();
                if (!string.IsNullOrEmpty(designation))
                {
                    holdLine = designation;
                    // The spoken form reads the designation letter by letter in the phonetic
                    // alphabet.
                    holdLineSpoken = WordConverter.ConvertLettersToPhonetic(designation);
                }
            }

            // UK phraseology drops the "to".
            bool machineFrequencies = ControllerAI.VFRAIRegion == ControllerAI.AIRegion.UK;
            string machineToHolding = machineFrequencies ? "taxi holding point" : "taxi to holding point";
            string machineToHoldingCap = machineFrequencies ? "Taxi holding point" : "Taxi to holding point";

            atcComm = script.NewAtcCommunication(false);
            // With a named holding point the instruction reads "taxi holding point X, runway R,
            // via ROUTE"; without one the holding point name is left out.
            if (!string.IsNullOrEmpty(holdLine))
            {
                atcComm.transmission.NewPhrase(
                    callsignText + "," + greetingPart + " " + machineToHolding + " " + holdLine + ", runway " + runway.text + ", via " + routeSpoken.text + crossingsSegment + qnhTextPart + ".",
                    callsignSpoken + "," + greetingPart + " " + machineToHolding + " " + holdLineSpoken + ", runway " + runway.speak + ", via " + routeSpoken.speak + crossingsSegmentSpoken + qnhSpeakPart + "."
                );
            }
            else
            {
                atcComm.transmission.NewPhrase(
                    callsignText + "," + greetingPart + " " + machineToHolding + " runway " + runway.text + ", via " + routeSpoken.text + crossingsSegment + qnhTextPart + ".",
                    callsignSpoken + "," + greetingPart + " " + machineToHolding + " runway " + runway.speak + ", via " + routeSpoken.speak + crossingsSegmentSpoken + qnhSpeakPart + "."
                );
            }
            atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", runway.text);

            int via = 0;
            // Entries starting with XRW are runway crossings and are shown with that prefix
            // removed. The other entries are numbered taxiways, so ["A", "XRW09", "B"] gives Taxi
            // Via 1 A, Cross Runway 09, Taxi Via 2 B.
            foreach (string icao in readback.taxiIcao)
            {
                if (icao.StartsWith("XRW", StringComparison.OrdinalIgnoreCase))
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem("Cross Runway", icao.Substring(3));
                }
                else
                {
                    // The list stops after eleven taxiways.
                    atcComm.infoBoxItemData.NewInfoBoxItem("Taxi Via " + (++via), icao);
                    // The check comes after the item is added, so the eleventh taxiway is still
                    // listed; any later taxiways and crossings are dropped.
                    if (via > 10)
                    {
                        break;
                    }
                }
            }
            if (!string.IsNullOrEmpty(holdLine))
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("Hold Position", holdLine);
            }

            pilotComm = script.NewPilotCommunication(false);
            // The action is created with empty phrases, and the readback phrases are added to its
            // transmission below.
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.taxiReadback, true, "", "");

            if (!string.IsNullOrEmpty(holdLine))
            {
                action.transmission.NewPhrase(
                    machineToHoldingCap + " " + holdLine + ", runway " + runway.text + ", via " + routeSpoken.text + crossingsSegment + qnhTextPart + ", " + callsignText + ".",
                    machineToHoldingCap + " " + holdLineSpoken + ", runway " + runway.speak + ", via " + routeSpoken.speak + crossingsSegmentSpoken + qnhSpeakPart + ", " + callsignSpoken
                );
            }
            else
            {
                action.transmission.NewPhrase(
                    machineToHoldingCap + " runway " + runway.text + ", via " + routeSpoken.text + crossingsSegment + qnhTextPart + ", " + callsignText + ".",
                    machineToHoldingCap + " runway " + runway.speak + ", via " + routeSpoken.speak + crossingsSegmentSpoken + qnhSpeakPart + ", " + callsignSpoken
                );
            }

            // Two joined evaluators check the readback: the first needs the exact runway and asks
            // the pilot to clarify it, the second needs the exact taxi route and repeats it.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(runway.speak ?? "", KeywordParseRule.RunwayExact, "", "");
            evaluator.atcResponse.NewPhrase("clarify runway " + runway.text, "clarify runway " + runway.speak);

            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(route.speak ?? "", KeywordParseRule.TaxiExact, "", "");
            evaluator.atcResponse.NewPhrase("taxi via " + route.text, "taxi via " + route.speak);

            return true;
        }

        /// <summary>
        /// Runs after GenerateScript, so routedRunwayId and deliveredQnh reflect the clearance just
        /// built. Runway info is always marked as received, taxi instructions only on the
        /// Information frequency, and the service stage moves to TaxiOut before the controller
        /// refreshes its actions.
        /// </summary>
        public override void OnScriptComplete()
        {
            if (!string.IsNullOrEmpty(routedRunwayId))
            {
                // The routed taxi fixes the runway this aircraft was given.
                TargetAircraft.AircraftStateFlags.assignedRunway = routedRunwayId;
            }
            TargetAircraft.AircraftStateFlags.hasReceivedRunwayInfo = true;
            if (deliveredQnh)
            {
                TargetAircraft.AircraftStateFlags.hasReceivedQNH = true;
            }
            if (AerodromeServicePhrases.IsInformation(ControllerAI))
            {
                TargetAircraft.AircraftStateFlags.hasTaxiInstructions = true;
            }
            TargetAircraft.AircraftStateFlags.aerodromeServiceStage = AircraftStateFlags.AerodromeServiceStage.TaxiOut;
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }

    /// <summary>
    /// Acknowledges a pilot report with one of two alternative phrasings, marks it filed in the
    /// info box, and refreshes the controller's actions when the script completes.
    /// </summary>
    public class AerodromeServicePirepAckScript : ScriptGenerator
    {
        public AerodromeServicePirepAckScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                (callsignText + ", roger, PIREP copied, thank you."),
                (callsignSpoken + ", roger, PIREP copied, thank you."));
            atcComm.transmission.NewPhrase(
                (callsignText + ", PIREP received, thanks for the report."),
                (callsignSpoken + ", PIREP received, thanks for the report."));
            atcComm.infoBoxItemData.NewInfoBoxItem("PIREP", "Filed");
            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
