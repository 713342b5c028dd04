/*
 * Turns the live state of the pilot's aircraft and the scene into text that is handed to a
 * language model answering as air traffic control. Each public Return… method reads one area and
 * writes it as sentences or as a JSON-like string with single quotes: the route, airport
 * frequencies, clearances, taxi route, weather, nearby traffic, or how busy an airport is. The
 * inputs are a PlayerAircraft with its AircraftStateFlags, flight plan and WaypointPath, or the
 * shared CommonData airport and aircraft sets. GetLlmCurrentContext calls several of these
 * builders and files each result under a RAG topic in an LLMContextResponse; the weather and
 * traffic builders are called separately. The class has no fields, so each call works only from
 * its arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pathing;
using UnityEngine;


namespace RalroFen
{
    public static class RalroFenUtilities
    {
        /// <summary>
        /// Generates readable context for the LLM about the pilot's waypoint plan.
        /// </summary>
        /// <param name="playerAircraft">The pilot's aircraft.</param>
        /// <returns>Waypoint plan string for context.</returns>
        public static string ReturnPlayerWaypointContext(PlayerAircraft playerAircraft)
        {
            // Establish any useful sources
            AircraftStateFlags stateFlags = playerAircraft.AircraftStateFlags;
            WaypointPath waypointPath = playerAircraft.WaypointPath;
            // The waypoints are copied into a list so the loop below can index them and look one
            // waypoint ahead with i + 1.
            List<Waypoint> waypointPathWaypoints = waypointPath.Waypoints.ToList();

            // Pilot's waypoint plan is empty, return early
            if (waypointPathWaypoints.Count == 0)
            {
                // An empty plan returns before WaypointIndex or the current and next waypoints are
                // read, so no list, TOD or deny instruction is produced. The leading space lets
                // the text join whatever context comes before it.
                return " The pilot's flight plan is empty. The pilot has not filed a flight plan or has not yet entered a route.";
            }

            // This index sets both where the printed list starts and which entries get the LAST
            // PASSED and CURRENT TARGET labels.
            int waypointPathWaypointIndex = waypointPath.WaypointIndex;

            // Generate last and next passed waypoint info
            StringBuilder lastNextString = new StringBuilder();
            Waypoint currentWaypoint = waypointPath.CurrentWaypoint;
            Waypoint nextWaypoint = waypointPath.NextWaypoint;
            // Waypoint.invalidWaypoint works as a "none" marker. Each sentence is added only for a
            // real waypoint. If both are invalid, lastNextString stays empty and the final context
            // opens straight with the remaining-waypoint count.
            if (!currentWaypoint.Equals(Waypoint.invalidWaypoint))
            {
                // Build string for the waypoint currently being flown to
                string lastWaypointName = FormatWaypointName(currentWaypoint);
                // The straight-line world-coordinate distance from the aircraft is written with
                // one decimal, so 12.345 becomes "12.3".
                string lastWaypointDistanceFromPlayer = TransformUtilities.WorldCoordDistanceMilesFloat(playerAircraft.WorldPosition.worldCoord, currentWaypoint.worldPos.worldCoord).ToString("0.0");
                lastNextString.Append("The pilot is currently heading towards " + lastWaypointName + " which is " + lastWaypointDistanceFromPlayer + " miles away. ");
            }

            if (!nextWaypoint.Equals(Waypoint.invalidWaypoint))
            {
                // Build string for next waypoint
                string nextWaypointName = FormatWaypointName(nextWaypoint);
                lastNextString.Append("The waypoint after that is " + nextWaypointName + ". ");
            }
            // Clamp value to not fail if pilot is somehow heading to a negative waypoint index
            int startingIndex = Mathf.Max(waypointPathWaypointIndex, 0);

            // Generate list of waypoints
            StringBuilder waypointListString = new StringBuilder();
            int simpleWaypointIndex = 1; // Track waypoint list index separately from index in WaypointPath
            // Waypoints before the path index are left out. With 6 waypoints and index 2, i runs
            // 2..5. They print as Waypoint 1..4 through simpleWaypointIndex, which matches the "6
            // − 2 = 4 waypoints" count in the final text.
            for (int i = startingIndex; i < waypointPathWaypoints.Count; i++)
            {
                Waypoint wp = waypointPathWaypoints[i];
                int plannedAlt = wp.plannedAlt;
                // The type words are joined with no separator, except that IAF carries its own ",
                // ". An approach fix that is both IAF and IF therefore reads "ApproachIAF, IF",
                // and a waypoint with no flags gets no Type clause.
                string isSidString = wp.isSid ? "SID" : "";
                string isStarString = wp.isStar ? "STAR" : "";
                string isApproachString = wp.isApproach ? "Approach" : "";
                string isIafString = wp.isIAF ? "IAF, " : "";
                string isIfString = wp.isIF ? "IF" : "";
                // These defaults stay in place only for the last waypoint in the list, which has
                // no following leg to measure.
                string nextWaypointHeading = "Final waypoint";
                string nextWaypointDistance = "N/A";

                string distanceFromPlayerToWaypoint =
                    TransformUtilities.WorldCoordDistanceMilesFloat(playerAircraft.WorldPosition.worldCoord,wp.worldPos.worldCoord).ToString("0.0");

                // If there is a valid waypoint after this index, return the vector direction of next waypoint from current waypoint
                if (i < waypointPathWaypoints.Count - 1)
                {
                    // The heading to the next fix comes from the direction vector between the two
                    // waypoint positions. It is normalised, converted by ReturnHeadingFromVector
                    // and rounded to whole degrees.
                    Waypoint nextWaypointData = waypointPathWaypoints[i + 1];
                    Vector3 wpToNextWaypointDirection = nextWaypointData.worldPos.Position - wp.worldPos.Position;
                    int nextWaypointHeadingInt = Mathf.RoundToInt(PositionUtilities.ReturnHeadingFromVector(wpToNextWaypointDirection.normalized));
                    nextWaypointHeading = nextWaypointHeadingInt.ToString();
                    
                    // The leg length is measured between the two waypoints, not from the aircraft,
                    // and uses the same one-decimal mile format as the pilot distance.
                    nextWaypointDistance = TransformUtilities.WorldCoordDistanceMilesFloat(wp.worldPos.worldCoord, nextWaypointData.worldPos.worldCoord).ToString("0.0");
                }

                string[] flags = new[] { isSidString, isStarString, isApproachString, isIafString, isIfString };
                // The Type clause is added only when at least one flag string is non-empty, so
                // plain waypoints don't end in a bare ", Type: ".
                bool hasFlags = flags.Any(s => !string.IsNullOrEmpty(s));
                string typesString = string.Empty;
                if (hasFlags)
                {
                    typesString = ", Type: " + isSidString + isStarString + isApproachString + isIafString + isIfString;
                }
                string nameFormatted = FormatWaypointName(wp);
                string nextHeadingString = string.Empty;
                // nextWaypointHeading starts as "Final waypoint" and is otherwise a number, so
                // this check passes every time and the heading clause is always written.
                if (!string.IsNullOrEmpty(nextWaypointHeading))
                {
                    nextHeadingString = "Heading to next: " + nextWaypointHeading + " degrees, ";
                }
                
                string highlightString = string.Empty;
                // Labels appear only after the path has started. The entry at WaypointIndex is
                // marked as last passed and the one right after it as the current target. Before
                // the path starts, no entry is labelled.
                if ((i == waypointPathWaypointIndex) && waypointPath.PathStarted)
                {
                    highlightString = " [LAST PASSED]";
                }
                else if ((i == waypointPathWaypointIndex + 1) && waypointPath.PathStarted)
                {
                    highlightString = " [CURRENT TARGET]";
                }
                // For example, one entry reads "Waypoint 1: Kilo (ID: KLO), Planned Altitude: 5000
                // feet, Type: SID. Pilot distance to fix: 3.2 miles. Heading to next: 90 degrees,
                // Distance to next: 7.5 miles. ".
                waypointListString.Append($"Waypoint {simpleWaypointIndex}: {nameFormatted}{highlightString}, Planned Altitude: {plannedAlt} feet{typesString}. " +
                                          $"Pilot distance to fix: {distanceFromPlayerToWaypoint} miles. {nextHeadingString}Distance to next: {nextWaypointDistance} miles. ");
                simpleWaypointIndex++;

            }

            // Generate TOD String if one is calculated
            StringBuilder todStringBuilder = new StringBuilder();
            // The TOD block is written only when the aircraft has a TopOfDescent position.
            // Otherwise a single "not yet determined" sentence takes its place, so the context
            // always says something about TOD.
            if (playerAircraft.TopOfDescent != null)
            {
                todStringBuilder.Append(" The pilots top of descent (TOD) information is as follows: ");
                // The distance to TOD comes from the state flags as a whole number, not from a
                // distance measured here.
                int distanceToTod = stateFlags.distanceToTod;
                todStringBuilder.Append($"Distance to TOD: {distanceToTod} miles. ");
                WorldPosition todPos = playerAircraft.TopOfDescent;
                // Latitude is read through LatitudeFloat and longitude as the stored double, so
                // the two are printed with different precision.
                float todLat = todPos.worldCoord.LatitudeFloat;
                double todLong = todPos.worldCoord.longitude;
                todStringBuilder.Append($"TOD Latitude: {todLat}, TOD Longitude: {todLong}. ");
                Waypoint todAfter = stateFlags.todAfterWaypoint;
                Waypoint todBefore = stateFlags.todBeforeWaypoint;
                // The waypoints on either side of TOD use their raw spoken names, not the
                // FormatWaypointName form used in the list.
                todStringBuilder.Append("TOD sits between waypoints (" + todBefore.nameSpoken + ") and (" + todAfter.nameSpoken + "). ");
            }
            // No TOD data, return fail string
            else
            {
                todStringBuilder.Append(" The pilot's top of descent (TOD) has not yet been determined.");
            }
            // The parts are joined in a fixed order: current and next waypoint sentences, the
            // remaining count, an instruction to deny route or procedure changes, the waypoint
            // list, then the TOD text.
            string context = $"{lastNextString}The pilot's remaining flight plan contains {waypointPathWaypoints.Count - startingIndex} waypoints listed in route order. ";
            context += "If the pilot asks about changing a waypoint or about changing their approach/SID/STAR, deny the request. Each waypoint represents a part of the pilot's route. The waypoints are as follows: " + waypointListString + todStringBuilder;
            return context;
        }
        
        /// <summary>
        /// Gives readable names for the language model. A spoken name starting with "vector_" (any
        /// case) becomes "Vectors", and one starting with "runwaydepart" becomes "Runway
        /// departure". Any other name is capitalised and followed by its ID, so "kilo" with ID
        /// "KLO" becomes "Kilo (ID: KLO)".
        /// </summary>
        private static string FormatWaypointName(Waypoint wp)
        {
            // Format name to be more readable by LLM and pilot
            if (wp.nameSpoken.StartsWith("vector_", StringComparison.OrdinalIgnoreCase))
            {
                return "Vectors";
            }
            else if (wp.nameSpoken.StartsWith("runwaydepart", StringComparison.OrdinalIgnoreCase))
            {
                return "Runway departure";
            }
            else
            {
                return StringUtilities.CapitalizeFirstInString(wp.nameSpoken) + " (ID: " + wp.nameId + ")";
            }
        }
        
        /// <summary>
        /// Generates a string with the a list of airport frequencies for both the pilot's departing and destination airports.
        /// </summary>
        /// <param name="playerAircraft">Pilot aircraft. Must be player aircraft.</param>
        /// <param name="commonData">CommonData script.</param>
        /// <returns>A string containing every possible airport frequency the pilot's departure and destination airports possess.</returns>
        public static string ReturnAirportFrequencyContexts(PlayerAircraft playerAircraft, CommonData commonData)
        {
            // The Unity object truth test sends back an empty string when the aircraft reference
            // is missing or destroyed, so callers can append the result unchanged.
            if (!playerAircraft)
            {
                return String.Empty;
            }
            
            FlightPlan pilotFlightPlan = playerAircraft.FlightPlan;
            StringBuilder airportFreqStringBuilder = new StringBuilder(" Airport frequency information: ");
            bool hasAirportIcaos = false;
            
            // The departure airport is handled first, then the destination. An ICAO not found in
            // AirportsByIcao is skipped without text. If both ICAOs are the same, that airport is
            // listed twice.
            foreach (string airportIcao in new[] { pilotFlightPlan.planDepartureIcao, pilotFlightPlan.planDestinationIcao })
            {
                if (commonData.AirportData.AirportsByIcao.ContainsKey(airportIcao))
                {
                    hasAirportIcaos = true;
                    string airportName = commonData.AirportData.AirportsByIcao[airportIcao].name;
                    airportFreqStringBuilder.Append(airportName + " (" + airportIcao + "): ");
                    Airport airport = commonData.AirportData.AirportsByIcao[airportIcao];

                    // Every known airport is listed with all eight frequency kinds in this fixed
                    // order. A kind the airport lacks is still named, with "Is not available", so
                    // the model can say a service does not exist.
                    Frequency[] frequencies =
                    {
                        Frequency.ATIS,
                        Frequency.AWOS,
                        Frequency.Clearance,
                        Frequency.Ground,
                        Frequency.Tower,
                        Frequency.Departure,
                        Frequency.Approach,
                        Frequency.UNICOM
                    };

                    // isFirst suppresses the comma before the first frequency only, giving "ATIS:
                    // 127.65, AWOS: Is not available, …".
                    bool isFirst = true;
                    foreach (Frequency frequency in frequencies)
                    {
                        string comma = isFirst ? string.Empty : ", ";
                        var commDetails = airport.ReturnCommDetailsByFrequency(frequency, "");

                        if (commDetails == null)
                        {
                            airportFreqStringBuilder.Append($"{comma}{frequency.ToString()}: Is not available");
                        }
                        else
                        {
                            // Stored values are shortened before printing, so "118.100" appears as
                            // "118.1" (see TrimTrailingZeros).
                            string formattedFrequency = TrimTrailingZeros(commDetails.commValue);
                            airportFreqStringBuilder.Append($"{comma}{frequency.ToString()}: {formattedFrequency}");
                        }
                        isFirst = false;
                    }
                    airportFreqStringBuilder.Append(". ");
                }
            }

            // The spoken-digits instruction is added once, after all airports, not once per
            // airport.
            airportFreqStringBuilder.Append(".\n\nSay frequencies as full individual digits, e.g., 'one one eight decimal one zero zero' is said '118.100'.\n");
            
            // If neither ICAO matched, the whole builder is replaced, which drops the header and
            // the pronunciation instruction as well.
            if (!hasAirportIcaos)
            {
                airportFreqStringBuilder = new StringBuilder("No airport frequencies available. ");
            }

            return airportFreqStringBuilder.ToString();
        }
        
        private static string TrimTrailingZeros(string frequency)
        {
            // Zeros are trimmed only when there is a decimal point, so a whole value such as "100"
            // keeps its zeros. "118.100" becomes "118.1", and "121.000" trims to "121." and then
            // gets a zero back to read "121.0".
            if (frequency.Contains("."))
            {
                frequency = frequency.TrimEnd('0');
                if (frequency.EndsWith("."))
                {
                    frequency += "0"; // Re-add '0' after the decimal point if it was trimmed
                }
            }
            return frequency;
        }
        
        /// <summary>
        /// Generates a LLM context string containing all of the pilot's clearance and instruction status, based off of status enums in
        /// CommandProcessor.
        /// </summary>
        /// <param name="playerAircraft">Pilot aircraft, must be player aircraft.</param>
        /// <returns>A string ready to be added to llm chat info.</returns>
        public static string ReturnClearanceFlagContexts(PlayerAircraft playerAircraft, bool isVfr = false)
        {
            // Empty output for a missing aircraft lets GetLlmCurrentContext add the entry without
            // checks.
            if (!playerAircraft)
            {
                return string.Empty;
            }
            AircraftStateFlags stateFlags = playerAircraft.AircraftStateFlags;
            bool isOnGround = playerAircraft.AircraftData.IsOnGround;
            
            StringBuilder stateStringBuilder = new StringBuilder();
            // In VFR mode the IFR clearance and descent-instruction phrases are left out entirely,
            // not reported as missing.
            if (!isVfr)
            {
                stateStringBuilder.Append(stateFlags.hasIfrClearance ? "Has an IFR clearance, " : "Does not have an IFR clearance, ");
            }
            // Pushback, taxi and hold phrases apply only while AircraftData reports the aircraft
            // on the ground. Once airborne, these flags are not mentioned.
            if (isOnGround)
            {
                stateStringBuilder.Append(stateFlags.hasPushbackClearance ? "Is cleared to push back from gate, " : "Is not cleared to push back from gate, ");
                stateStringBuilder.Append(stateFlags.hasTaxiInstructions ? "Has taxi instructions, " : "Does not have taxi instructions, ");
                // The hold phrase appears only when the flag is set. When it is clear, nothing is
                // added.
                stateStringBuilder.Append(stateFlags.isToldToHoldTaxiPosition ? "Has been told to hold and to wait for traffic, " : "");
            }
            // A takeoff clearance outranks line-up-and-wait. Only when there is no takeoff
            // clearance is the line-up instruction reported, and with neither set both are denied
            // in one phrase.
            if (stateFlags.hasTakeoffClearance)
            {
                stateStringBuilder.Append("Is cleared for takeoff, ");
            }
            else if (stateFlags.lineupAndWaitInstruction)
            {
                stateStringBuilder.Append("Is not cleared for takeoff, Cleared to 'line up and wait', ");
            }
            else
            {
                stateStringBuilder.Append("Is not cleared for takeoff, Is not cleared to 'line up and wait', ");
            }
            if (!isVfr)
            {
                stateStringBuilder.Append(stateFlags.hasDescentInstruction ? "Has descent instructions, " : "Does not have descent instructions, ");
            }
            stateStringBuilder.Append(stateFlags.hasLandingClearance ? "Has landing clearance, " : "Does not have landing clearance, ");
            // The null-conditional access makes a null assigned gate, or one with an empty spoken
            // name, read as not assigned. A gate whose spoken name is "B 12" yields "Is assigned
            // an arrival gate, ramp or stand (B 12), ".
            stateStringBuilder.Append(!string.IsNullOrEmpty(stateFlags.assignedGate?.TextSpeakGateName.speak) ? "Is assigned an arrival gate, ramp or stand (" + stateFlags.assignedGate.TextSpeakGateName.speak + "), " : "Is not assigned an arrival gate, ramp or stand, ");

            // The circuit runway is reported only in VFR mode and only when one is set.
            if (isVfr && !string.IsNullOrEmpty(stateFlags.vfrCircuitRunway))
            {
                stateStringBuilder.Append("Is in the circuit for runway " + stateFlags.vfrCircuitRunway + ", ");
            }

            // Remove redundant ", "
            if (stateStringBuilder.Length > 2 && stateStringBuilder.ToString().Substring(stateStringBuilder.Length - 2) == ", ")
            {
                // Every path appends at least the takeoff and gate phrases, each ending in ", ".
                // This replaces the last one with ". ", so "…ramp or stand, " ends as "…ramp or
                // stand. ".
                stateStringBuilder.Remove(stateStringBuilder.Length - 2, 2).Append(". ");
            }
            // The ground/air sentence comes before the status list and uses the same IsOnGround
            // value that chose the ground-only phrases.
            string stateString = isOnGround ? "The pilot is on the ground. " : "The pilot is in the air. ";
            return $"The pilot's clearance and instruction statuses are as follows: {stateString}{stateStringBuilder}";
        }
        
        /// <summary>
        /// Generates string with taxiway information for the pilot's aircraft.
        /// </summary>
        /// <param name="playerAircraft">Pilot aircraft, must be player aircraft.</param>
        /// <returns>String containing taxi information.</returns>
        public static string ReturnTaxiContexts(PlayerAircraft playerAircraft)
        {
            if (!playerAircraft)
            {
                return string.Empty;
            }
            AircraftStateFlags stateFlags = playerAircraft.AircraftStateFlags;
            
            // Without taxi instructions the model is told to send the pilot to request taxi
            // instead of inventing a route.
            if (!stateFlags.hasTaxiInstructions)
            {
                return "The pilot has not yet received taxi instructions. If they ask about their taxi instructions do not issue ones. Tell them they need to make a taxi request and to check the frequency.";
            }
            
            // A missing readback, or one with no taxiway names, is reported as taxi at the pilot's
            // discretion with no route list.
            if (playerAircraft.TaxiReadback == null || playerAircraft.TaxiReadback.taxiIcao.Count == 0)
            {
                return "The pilot has received taxi instructions to proceed at pilot's discretion, no further routing will be supplied.";
            }
            
            StringBuilder taxiStrings = new StringBuilder();
            // The invalidConnection marker means nothing has been written yet. It controls both
            // the first-entry test and whether a relative position can be given.
            TaxiPathCalculator.TaxiPointConnection lastTaxiConnection = TaxiPathCalculator.TaxiPointConnection.invalidConnection;
            int i = 1;
            bool isFirst = true;
            foreach (var taxiConnection in playerAircraft.TaxiReadback.taxiConnectionPath)
            {
                // Consecutive connections on the same taxiway name collapse into one entry. A
                // route A, A, B, B, A lists A, B, A, because only a change from the previously
                // written name starts a new entry.
                if (lastTaxiConnection.Equals(TaxiPathCalculator.TaxiPointConnection.invalidConnection) ||
                    taxiConnection.icao != lastTaxiConnection.icao)
                {
                    string icao = taxiConnection.icao;
                    // Connections with no taxiway name are skipped completely. They don't advance
                    // the entry counter or replace the last written connection.
                    if (!string.IsNullOrEmpty(icao))
                    {
                        // The spoken taxiway name is the phonetic letter form from WordConverter,
                        // with any digits from ReturnNumbersInString added after a space.
                        string numbers = StringUtilities.ReturnNumbersInString(icao, false);
                        string letters = WordConverter.ConvertLettersToPhonetic(icao);
                        if (!string.IsNullOrEmpty(numbers))
                        {
                            letters = letters + " " + numbers;
                        }

                        // The world distance from the aircraft is divided by 0.1, so 30 becomes
                        // 300, before MetersToFeet converts it. The result is then rounded to
                        // whole feet.
                        double distanceToPilot =
                            TransformUtilities.MetersToFeet(Vector3.Distance(
                                playerAircraft.WorldPosition.Position, (taxiConnection.point.Position)) / 0.1f);
                        distanceToPilot = Mathf.RoundToInt((float)distanceToPilot);

                        string isRunwayHoldShort = taxiConnection.point.IsRunwayHoldShort ? "Yes" : "No";
                        string separatingSpace = isFirst ? "" : " ";
                        taxiStrings.Append($"{separatingSpace}Taxi point {i}: ICAO: {letters}, Distance from pilot: {distanceToPilot} feet, Is a runway hold short: {isRunwayHoldShort}, ");
                        
                        // Relative position is given only from the second entry on. It compares
                        // this point with the previously written point, seen against a vector
                        // built from the pilot's true heading, and keeps only the first string of
                        // the returned pair.
                        if (!lastTaxiConnection.Equals(TaxiPathCalculator.TaxiPointConnection.invalidConnection))
                        {
                            Vector3 pilotDirection = PositionUtilities.ReturnVectorFromHeading(playerAircraft.AircraftData.HeadingTrue);
                            // Return the point direction string from the player's perspective
                            string taxiPointDirection = PositionUtilities.ReturnDirectionStrings(taxiConnection.point.Position, lastTaxiConnection.point.Position, pilotDirection).Item1;
                            
                            taxiStrings.Append("Position to pilot: " + taxiPointDirection + ". ");
                        }
                        // Only written entries update the last connection, so the next same-name
                        // test and the direction comparison are always made against a point that
                        // was actually listed.
                        lastTaxiConnection = taxiConnection;
                        i++;
                    }

                }
            }

            // The assigned departure runway, when set, follows the last taxi point.
            if (!string.IsNullOrEmpty(stateFlags.assignedRunway))
            {
                taxiStrings.Append("The pilot has been assigned departure runway " + stateFlags.assignedRunway + ". ");
            }
            
            // Entries are in the order of taxiConnectionPath, which this header describes to the
            // model as closest to farthest.
            return "The pilot has received taxi instructions. Use this info to describe the taxi route to the pilot if asked. The route is as follows in order from closest to farthest, observing hold shorts for runways:\n" +
                   taxiStrings;
        }
        
        /// <summary>
        /// Returns a weather context info string for a LLM.
        /// </summary>
        /// <param name="commonData">An instance of the CommonData script from the scene.</param>
        /// <returns>A string holding the weather info for both the setting departure and destination airports.</returns>
        public static string ReturnWeatherContexts(CommonData commonData, Phraseology region)
        {
            // Chooses the pressure field name per airport, "altimeter" when its QNH is in inches
            // and "QNH" otherwise, so each airport block can use a different key.
            string FieldName(Airport s) => s.llmMetarData.qnhIsInches ? "altimeter" : "QNH";

            // Weather is built only after the flight plan download has finished and a player
            // aircraft exists. Otherwise a one-field JSON-like description is returned.
            if (!commonData.IsFlightplanDownloaded.Value || !commonData.PlayerData.playerAircraft)
            {
                return "{description: 'Weather data is currently unavailble. '}";
            }

            AirportData airportData = commonData.AirportData;
            PlayerAircraft playerAircraft = commonData.PlayerData.playerAircraft;
            // The nearest airport is used only for the closest_airport field at the end.
            Airport nearestAirport = playerAircraft.ReturnClosestAirport();
            // Both flight-plan ICAOs must be keys of AirportsByIcao, because these indexer lookups
            // have no ContainsKey guard like the one in ReturnAirportFrequencyContexts.
            Airport departureAirport = airportData.AirportsByIcao[playerAircraft.FlightPlan.planDepartureIcao];
            Airport destinationAirport = airportData.AirportsByIcao[playerAircraft.FlightPlan.planDestinationIcao];


            // Only the exact string "0" counts as calm. Otherwise direction and speed are joined,
            // so "270" and "15" give "270 at 15".
            string departureAirportWind = departureAirport.llmMetarData.windSpeed == "0" ? "calm" : departureAirport.llmMetarData.windDirectionDegrees + " at " + departureAirport.llmMetarData.windSpeed;
            string destinationAirportWind = destinationAirport.llmMetarData.windSpeed == "0" ? "calm" : destinationAirport.llmMetarData.windDirectionDegrees + " at " + destinationAirport.llmMetarData.windSpeed;
            
            string qfeStringDepart = string.Empty;
            string qfeStringDestination = string.Empty;

            // QFE is computed from QNH, field elevation and the inches flag, and is added only
            // under ICAO phraseology. In other regions the QFE strings stay empty and the field is
            // omitted.
            if (region == Phraseology.ICAO)
            {
                TextSpeakPhrase departureAirportQFE = StringUtilities.CalculateQFE(departureAirport.llmMetarData.QNH, departureAirport.elevationFeet, departureAirport.llmMetarData.qnhIsInches);
                TextSpeakPhrase destinationAirportQFE = StringUtilities.CalculateQFE(destinationAirport.llmMetarData.QNH, destinationAirport.elevationFeet, destinationAirport.llmMetarData.qnhIsInches);
                qfeStringDepart = ", QFE: '" + departureAirportQFE.text + "'";
                qfeStringDestination = ", QFE: '" + destinationAirportQFE.text + "'";
            }

            StringBuilder weatherString = new StringBuilder();
            // The output looks like JSON but uses single-quoted values and is built by
            // concatenation, so a quote inside an airport name is not escaped.
            weatherString.Append("{ weather_info: ");
            weatherString.Append("{ departure_airport: { airport_name: '" + departureAirport.name +
                                 "', airport_icao: '" + playerAircraft.FlightPlan.planDepartureIcao + "', weather_time_zulu: '" + 
                                 departureAirport.llmMetarData.weatherTime +
                                 "', winds_direction_in_degrees_speed_in_knots: '" + departureAirportWind +
                                 "', visibility_miles: '" + departureAirport.llmMetarData.visibilitySM +
                                 "', temperature_degrees: '" + departureAirport.llmMetarData.temperature +
                                 "', " + FieldName(departureAirport) + ": '" + departureAirport.llmMetarData.QNH + "'" + qfeStringDepart +
                                 ", transition_level: '" + departureAirport.llmMetarData.transitionLevel + "' }, ");
            weatherString.Append("destination_airport: { airport_name: '" + destinationAirport.name +
                                 "', airport_icao: '" + playerAircraft.FlightPlan.planDestinationIcao + "', weather_time_zulu: '" + 
                                 destinationAirport.llmMetarData.weatherTime +
                                 "', winds_direction_in_degrees_speed_in_knots: '" + destinationAirportWind +
                                 "', visibility_miles: '" + destinationAirport.llmMetarData.visibilitySM +
                                 "', temperature_degrees: '" + destinationAirport.llmMetarData.temperature +
                                 "', " + FieldName(destinationAirport) + ": '" + destinationAirport.llmMetarData.QNH + "'" + qfeStringDestination +
                                 ", transition_level: '" + destinationAirport.llmMetarData.transitionLevel + "' }, ");


            // The pilot often asks about a station they are currently talking to (approach/tower/etc.) rather than the
            // departure or destination airport. Include that station's weather explicitly so the model does not have to
            // pick it out of the closest_airport field and quote the wrong airport.
            Airport tunedAirport = playerAircraft.TunedControllerAI != null ? playerAircraft.TunedControllerAI.Airport : null;
            // The tuned station gets its own block only when it is a third airport, different from
            // departure and destination, and has a non-empty QNH. This keeps a station without
            // weather data out of the list.
            if (tunedAirport != null && tunedAirport != departureAirport && tunedAirport != destinationAirport && !string.IsNullOrEmpty(tunedAirport.llmMetarData.QNH))
            {
                string tunedStationWind = tunedAirport.llmMetarData.windSpeed == "0"
                    ? "calm"
                    : tunedAirport.llmMetarData.windDirectionDegrees + " at " + tunedAirport.llmMetarData.windSpeed;
                string qfeStringTuned = string.Empty;
                if (region == Phraseology.ICAO)
                {
                    TextSpeakPhrase tunedAirportQFE = StringUtilities.CalculateQFE(tunedAirport.llmMetarData.QNH, tunedAirport.elevationFeet, tunedAirport.llmMetarData.qnhIsInches);
                    qfeStringTuned = ", QFE: '" + tunedAirportQFE.text + "'";
                }

                weatherString.Append("tuned_station_airport: { airport_name: '" + tunedAirport.name +
                                     "', airport_icao: '" + tunedAirport.icaoId + "', note: 'the station the pilot is currently talking to - use THIS airport for weather/QNH questions unless the pilot names another', weather_time_zulu: '" +
                                     tunedAirport.llmMetarData.weatherTime +
                                     "', winds_direction_in_degrees_speed_in_knots: '" + tunedStationWind +
                                     "', visibility_miles: '" + tunedAirport.llmMetarData.visibilitySM +
                                     "', temperature_degrees: '" + tunedAirport.llmMetarData.temperature +
                                     "', " + FieldName(tunedAirport) + ": '" + tunedAirport.llmMetarData.QNH + "'" + qfeStringTuned + " }, ");
            }

            // The closest airport goes in as its own braced object after the airport blocks, and
            // the last append closes the weather_info and outer braces.
            weatherString.Append("{ closest_airport: '" + nearestAirport.icaoId + "' }");
            weatherString.Append("} }");
            return weatherString.ToString();
        }
        
        /// <summary>
        /// Returns a dump of context about nearby aircraft. NOTE: Uses player position when return data because current implementation of aircraft
        /// info is stale.
        /// </summary>
        /// <param name="findCallsign">Callsign of the aircraft the pilot asked about.</param>
        /// <param name="commonData">Instance of CommonData.</param>
        public static string ReturnTrafficContextsJson(string findCallsign, CommonData commonData)
        {
            // The choice between ground and air traffic follows PlayerData.isOnGround. The ground
            // list shows only ground traffic and the air list only airborne traffic.
            if (commonData.PlayerData.isOnGround)
            {
                return ReturnTrafficGroundContextsJson(findCallsign, commonData);
            }

            return ReturnTrafficAirContextsJson(findCallsign, commonData);
        }


        public static string ReturnTrafficGroundContextsJson(string findCallsign, CommonData commonData)
        {
            // The "no nearby traffic" text is returned only when the whole active set is empty. If
            // aircraft exist but none pass the filters and range check, the method returns an
            // empty string.
            if (commonData.ActiveAircraftRuntimeSet.Items.Count == 0)
            {
                return "{description: 'The pilot has no nearby traffic. '}";
            }

            PlayerAircraft player = commonData.PlayerData.playerAircraft;
            if (!player)
            {
                return string.Empty;
            }

            
            Vector3 playerPos = commonData.PlayerData.playerAircraft.WorldPosition.Position;
            StringBuilder trafficStringBuilder = new StringBuilder();

            // Only non-null aircraft on the ground are kept. They are sorted with moving aircraft
            // before parked ones (false orders before true), then by distance from the player.
            var sortedTraffic = commonData.ActiveAircraftRuntimeSet.Items
                .Where(x => x != null && x.AircraftData.IsOnGround)
                .OrderBy(x => x.AircraftData.IsParked)
                .ThenBy(x => Vector3.Distance(playerPos, x.transform.position)).ToArray();

            int i = 1;
            foreach (var temp in sortedTraffic)
            {
                Vector3 tempAircraftPosition = temp.WorldPosition.Position; 
                
                float distance = Vector3.Distance(playerPos, tempAircraftPosition);
                // Aircraft more than 150 world units away are skipped. The loop continues instead
                // of stopping because parked aircraft are sorted after moving ones, so a near
                // parked aircraft can follow a far moving one.
                if (distance > 150f)
                {
                    continue;
                }

                string flightNumber = StringUtilities.ReturnNumbersInString(temp.AircraftData.FlightNumber, false);
                // The requested aircraft is matched on the numbers ReturnNumbersInString takes
                // from the requested callsign and from each flight number. Both must be non-empty,
                // so any aircraft with the same number is treated as the requested one.
                bool isPrioritizedAircraftCallsign = !string.IsNullOrEmpty(findCallsign) && !string.IsNullOrEmpty(flightNumber) && StringUtilities.ReturnNumbersInString(findCallsign, false) == flightNumber;
                
                // Return only the player's requested aircraft and then the next 10 closest aircraft
                if (i < 10 || isPrioritizedAircraftCallsign)
                {
                    // While i is below 10, at most nine aircraft are listed in sorted order. A
                    // matching requested aircraft is added even after that limit, and it also
                    // advances i.
                    string icaoAircraftType = temp.AircraftData.IcaoType;
                    string airframeType = string.IsNullOrEmpty(temp.AircraftData.AirframeName) ? icaoAircraftType : temp.AircraftData.AirframeName;
                    var aircraftWakeType = temp.AircraftData.AirframeWakeType;
                    string callsignString = string.IsNullOrEmpty(temp.AircraftData.CallsignText)
                        ? "Unknown"
                        : temp.AircraftData.CallsignText;
                    string squawk = string.IsNullOrEmpty(temp.FlightPlan.squawkCode) ? "Unknown" : temp.FlightPlan.squawkCode;
                    int groundAlt = Mathf.RoundToInt(temp.AircraftData.Altitude);
                    int heading = Mathf.RoundToInt(temp.AircraftData.HeadingTrue);
                    int groundSpeed = temp.AircraftData.GroundSpeedKnots;
                    string departure = string.IsNullOrEmpty(temp.FlightPlan.planDepartureIcao)
                        ? "Unknown"
                        : temp.FlightPlan.planDepartureIcao;
                    string arrival = string.IsNullOrEmpty(temp.FlightPlan.planDestinationIcao)
                        ? "Unknown"
                        : temp.FlightPlan.planDestinationIcao;



                    // The opening bracket and coverage note are written only with the first listed
                    // aircraft, so output with no aircraft has no brackets at all.
                    if (i == 1)
                    {
                        trafficStringBuilder.Append("[ {traffic_coverage: 'You are a ground station and do not have details about aircraft in the air. '}, ");
                    }
                    
                    trafficStringBuilder.Append("{ aircraft_traffic: { aircraft_type: '" + icaoAircraftType + "', airframe_name: '" + airframeType + "', callsign: '" + callsignString + "', " + 
                                                $" wake_category: '{aircraftWakeType}', squawk: '{squawk}', heading_in_degrees: '{heading}', ground_speed_knots: '{groundSpeed}', altitude_in_feet: '{groundAlt}', " +
                                                " departure_airport_code: '" + departure + "', destination_airport_code: '" + arrival + "', ");

                    string stateString = ReturnAircraftStateContext(temp);
                    trafficStringBuilder.Append("current_state: '" + stateString + "', ");

                    // The world distance is multiplied by 10, then by 3.28084 (feet per metre) or
                    // divided by 1852 (metres per nautical mile). A distance of 100 gives 3281
                    // feet and 1000 / 1852 ≈ 0.54, which rounds to 1.
                    int distanceInFeet = Mathf.RoundToInt(distance * 10 * 3.28084f);
                    int distanceInNauticalMiles = Mathf.RoundToInt(distance * 10 / 1852f);
                    Vector3 pilotDirection = PositionUtilities.ReturnVectorFromHeading(player.AircraftData.HeadingTrue);
                    // The pair gives a direction from the player's position and heading plus a
                    // height word. "level" is changed to "level with" so the relative_position
                    // text reads as a phrase.
                    var (relativeDirection, higherLower) = PositionUtilities.ReturnDirectionStrings(player.transform.position, 
                        temp.transform.position, pilotDirection);
                    if (higherLower == "level")
                    {
                        higherLower = "level with";
                    }
                    trafficStringBuilder.Append($" distance_in_feet: '{distanceInFeet}', distance_in_miles: '{distanceInNauticalMiles}', relative_position: '{relativeDirection} {higherLower}' }} }}");
                    i++;
                }
            }

            // The closing bracket is added only if an opening one was written.
            if (trafficStringBuilder.Length > 0)
            {
                trafficStringBuilder.Append("]");
            }
            
            return trafficStringBuilder.ToString();
        }
        
        /// <summary>
        /// Returns a dump of context about nearby air aircraft. NOTE: Uses player position when return data because current implementation of aircraft
        /// info is stale.
        /// </summary>
        /// <param name="findCallsign">Callsign of the aircraft the pilot asked about.</param>
        /// <param name="commonData">Instance of CommonData.</param>
        /// <returns>JSON-like formatted string.</returns>
        public static string ReturnTrafficAirContextsJson(string findCallsign, CommonData commonData)
        {
            // The air version sends back a plain sentence rather than a JSON-like object when the
            // active set is empty.
            if (commonData.ActiveAircraftRuntimeSet.Items.Count == 0)
            {
                return "The pilot has no nearby traffic. ";
            }

            PlayerAircraft player = commonData.PlayerData.playerAircraft;
            if (!player)
            {
                return string.Empty;
            }

            Vector3 playerPos = commonData.PlayerData.playerAircraft.WorldPosition.Position;
            StringBuilder trafficStringBuilder = new StringBuilder();

            // Only airborne aircraft are kept, sorted purely by distance between transform
            // positions.
            var sortedTraffic = commonData.ActiveAircraftRuntimeSet.Items
                .Where(x => x != null && !x.AircraftData.IsOnGround)
                .OrderBy(x => Vector3.Distance(playerPos, x.transform.position)).ToArray();

            int i = 1;
            foreach (var temp in sortedTraffic)
            {
                Vector3 tempAircraftPosition = temp.WorldPosition.Position; 
                
                float worldCoordDistanceFormatted = TransformUtilities.WorldCoordDistanceMilesFloat(player.WorldPosition.worldCoord, temp.WorldPosition.worldCoord);
                // Range here is 50 miles in world coordinates, not the world-unit distance used
                // for ground traffic.
                if (worldCoordDistanceFormatted > 50f)
                {
                    continue;
                }

                string flightNumber = StringUtilities.ReturnNumbersInString(temp.AircraftData.FlightNumber, false);
                bool isPrioritizedAircraftCallsign = !string.IsNullOrEmpty(findCallsign) && !string.IsNullOrEmpty(flightNumber) && StringUtilities.ReturnNumbersInString(findCallsign, false) == flightNumber;
                
                // Return only the player's requested aircraft and then the next closest aircraft
                if (i < 20 || isPrioritizedAircraftCallsign)
                {
                    // The cap is i below 20, so up to nineteen aircraft plus any matching
                    // requested aircraft are listed.
                    string icaoAircraftType = temp.AircraftData.IcaoType;
                    string airframeType = string.IsNullOrEmpty(temp.AircraftData.AirframeName) ? icaoAircraftType : temp.AircraftData.AirframeName;
                    var aircraftWakeType = temp.AircraftData.AirframeWakeType;
                    string callsignString = string.IsNullOrEmpty(temp.AircraftData.CallsignText)
                        ? "Unknown"
                        : temp.AircraftData.CallsignText;
                    string squawk = string.IsNullOrEmpty(temp.FlightPlan.squawkCode) ? "Unknown" : temp.FlightPlan.squawkCode;
                    // Altitude is rounded to an integer and then passed through
                    // RoundToNearestHundred, and speed below is airspeed, whereas the ground list
                    // prints exact altitude and ground speed.
                    int airAlt = Mathf.RoundToInt(temp.AircraftData.Altitude).RoundToNearestHundred();
                    int heading = Mathf.RoundToInt(temp.AircraftData.HeadingTrue);
                    int speed = temp.AircraftData.AirSpeedKnots;
                    string departure = string.IsNullOrEmpty(temp.FlightPlan.planDepartureIcao)
                        ? "Unknown"
                        : temp.FlightPlan.planDepartureIcao;
                    string arrival = string.IsNullOrEmpty(temp.FlightPlan.planDestinationIcao)
                        ? "Unknown"
                        : temp.FlightPlan.planDestinationIcao;



                    if (i == 1)
                    {
                        trafficStringBuilder.Append("[ {traffic_coverage: 'You are an air station and do not have details about aircraft on the ground. '}, ");
                    }
                    
                    trafficStringBuilder.Append("{ aircraft_traffic: { aircraft_type: '" + icaoAircraftType + "', airframe_name: '" + airframeType + "', callsign: '" + callsignString + "', " + 
                                                $" wake_category: '{aircraftWakeType}', squawk: '{squawk}', heading_in_degrees: '{heading}', air_speed_knots: '{speed}', altitude_in_feet: '{airAlt}', " +
                                                " departure_airport_code: '" + departure + "', destination_airport_code: '" + arrival + "', ");

                    string stateString = ReturnAircraftStateContext(temp);
                    trafficStringBuilder.Append("current_state: '" + stateString + "', ");

                    // Stale info return
                    int pilotToAircraftBearingPreRound =
                        Mathf.RoundToInt(PositionUtilities.ReturnBearingToPosition(tempAircraftPosition,
                            playerPos, player.ReturnMagneticDeclination()));
                    // The bearing uses the positions and the player's magnetic declination, is
                    // rounded to an integer, then passed through RoundToNearestTen. Against the
                    // player's true heading it gives a relative bearing that
                    // GetCompassDirectionClock turns into a clock direction.
                    int pilotToAircraftBearing = pilotToAircraftBearingPreRound.RoundToNearestTen();
                    
                    string relativeDirection = StringUtilities.GetCompassDirectionClock(
                        PositionUtilities.ReturnRelativeBearing(player.AircraftData.HeadingTrue, pilotToAircraftBearing)).text;
                    // The distance is printed as the unrounded float, unlike the rounded values in
                    // the ground list.
                    trafficStringBuilder.Append(
                        $"distance_in_miles: '{worldCoordDistanceFormatted}', relative_position: '{relativeDirection}' }} }}");

                    i++;
                }
            }

            if (trafficStringBuilder.Length > 0)
            {
                trafficStringBuilder.Append("]");
            }
            
            return trafficStringBuilder.ToString();
        }
        
        /// <summary>
        /// Describes an aircraft's phase as a sentence fragment. The player's fragment starts "who
        /// is currently" so it can follow a name, and any other aircraft gets a standalone " The
        /// aircraft is …" sentence.
        /// </summary>
        public static string ReturnAircraftStateContext(Aircraft aircraft)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(aircraft.IsPlayer ? "who is currently " : " The aircraft is ");
            AircraftStateFlags.FlightState flightState = aircraft.AircraftStateFlags.ReturnFlightState(aircraft.AircraftData);
            Airport nearestAirport = aircraft.ReturnClosestAirport();

            switch (flightState)
            {
                // Gate, taxi, takeoff, approach, landing and shutdown phases name the ICAO of the
                // aircraft's closest airport. Climb, cruise and descent name no airport.
                case AircraftStateFlags.FlightState.AtGate:
                    stringBuilder.Append("at the gate of " + nearestAirport.icaoId + " airport. ");
                    break;
                case AircraftStateFlags.FlightState.Pushback:
                    stringBuilder.Append("pushing back from the gate. ");
                    break;
                case AircraftStateFlags.FlightState.TaxiOut:
                    stringBuilder.Append("taxiing out of " + nearestAirport.icaoId + " airport. ");
                    break;
                case AircraftStateFlags.FlightState.Takeoff:
                    stringBuilder.Append("taking off from " + nearestAirport.icaoId + " airport. ");
                    break;
                case AircraftStateFlags.FlightState.Climb:
                    stringBuilder.Append("climbing. ");
                    break;
                case AircraftStateFlags.FlightState.Cruise:
                    stringBuilder.Append("cruising. ");
                    break;
                case AircraftStateFlags.FlightState.Descent:
                    stringBuilder.Append("descending to approach. ");
                    break;
                case AircraftStateFlags.FlightState.Approach:
                    stringBuilder.Append("approaching " + nearestAirport.icaoId + " airport. ");
                    break;
                case AircraftStateFlags.FlightState.Landing:
                    stringBuilder.Append("landing at " + nearestAirport.icaoId + " airport. ");
                    break;
                case AircraftStateFlags.FlightState.TaxiIn:
                    stringBuilder.Append("taxiing in at " + nearestAirport.icaoId + " airport. ");
                    break;
                case AircraftStateFlags.FlightState.Shutdown:
                    stringBuilder.Append("shut down at " + nearestAirport.icaoId + " airport. ");
                    break;
                // Any state not listed falls back to "on the ground".
                default:
                    stringBuilder.Append(" currently on the ground. ");
                    break;
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns a string containing various information about an airport's current state. Used by the LLM to insert contextual awareness data into prompts.
        /// </summary>
        /// <param name="airport">Airport to provide context for.</param>
        /// <returns>A context string.</returns>
        public static string ReturnAirportContext(AirportInstance airport)
        {
            // Summarises load at one airport instance: counts by phase for the aircraft it holds,
            // then a per-runway line for each active runway.
            StringBuilder contextStringBuilder = new StringBuilder();

            // Each count below calls ReturnFlightState up to twice per aircraft. Aircraft in
            // climb, cruise, descent, approach or pushback fall in none of the three counts.
            List<Aircraft> aircraftInRadius = airport.AircraftAtAirport.ToList();

            // Count taxiing aircraft
            int taxiCount = aircraftInRadius.Count(x => x.AircraftStateFlags.ReturnFlightState(x.AircraftData) == AircraftStateFlags.FlightState.TaxiIn ||
                                                        x.AircraftStateFlags.ReturnFlightState(x.AircraftData) == AircraftStateFlags.FlightState.TaxiOut);

            // Count parked aircraft
            int parkedCount = aircraftInRadius.Count(x => x.AircraftStateFlags.ReturnFlightState(x.AircraftData) == AircraftStateFlags.FlightState.Shutdown ||
                                                          x.AircraftStateFlags.ReturnFlightState(x.AircraftData) == AircraftStateFlags.FlightState.AtGate);

            // Count takeoff and landing aircraft
            int takeoffLandingCount = aircraftInRadius.Count(x => x.AircraftStateFlags.ReturnFlightState(x.AircraftData) == AircraftStateFlags.FlightState.Takeoff ||
                                                                  x.AircraftStateFlags.ReturnFlightState(x.AircraftData) == AircraftStateFlags.FlightState.Landing);

            contextStringBuilder.Append($"Airport traffic: {parkedCount} parked, {taxiCount} taxiing, and {takeoffLandingCount} taking off or landing. ");

            // Get list of all relevant runway located at this airport
            HashSet<string> runwayIdents = airport.Airport.runways
                .Where(r => r.isActiveDeparture || r.isActiveArrival)
                .Select(r => r.runwayIdentifier)
                .ToHashSet();

            // The runway controller supplies the landing and takeoff counts per runway identifier.
            AirportRunwayController runwayController = airport.RunwayController;

            // The HashSet lists each identifier once, even when its runway is active for both
            // departures and arrivals.
            foreach (string runwayId in runwayIdents)
            {
                // Count aircraft waiting to takeoff or have been handed off to tower, but not assigned to runway
                var aircraftWaitingToCrossHoldShort = airport.ReturnAircraftWaitingToCrossTargetRunway(runwayId, 0f);
                // Aircraft waiting for takeoff are the subset of those waiting at this runway's
                // hold short that are assigned this runway and already handed off to tower.
                int waitingForTakeoffCount = aircraftWaitingToCrossHoldShort.Count(x => x.AircraftStateFlags.assignedRunway == runwayId && x.AircraftStateFlags.handedOffTower);
                int landingCount = runwayController.ReturnAircraftLandingCount(runwayId);
                int takeoffCount = runwayController.ReturnAircraftTakeoffCount(runwayId);

                // A line reads, for example, "Runway 27L: 3 waiting to cross, 1 waiting for
                // takeoff, 2 landing, 0 taking off. ".
                contextStringBuilder.Append($"Runway {runwayId}: {aircraftWaitingToCrossHoldShort.Count} waiting to cross, {waitingForTakeoffCount} waiting for takeoff, {landingCount} landing, {takeoffCount} taking off. ");
            }

            return contextStringBuilder.ToString();
        }

        /// <summary>
        /// Returns a RAG context for the LLM using the CommonData's player aircraft object.
        /// </summary>
        /// <param name="commonData">An instance of the CommonData scriptable object.</param>
        /// <returns>The topic context response.</returns>
        public static LLMContextResponse GetLlmCurrentContext(CommonData commonData, AICommunicationSystem.ControllerAI tunedController)
        {
            // With no player aircraft, an empty response is returned, so callers get no entries
            // instead of null.
            PlayerAircraft playerAircraft = commonData.PlayerData.playerAircraft;
            if (!playerAircraft)
            {
                return new LLMContextResponse();
            }
            
            PlayerData player = commonData.PlayerData;
            
            LLMContextResponse contextInfoResponse = new LLMContextResponse();
            
            // Speeds
            if (player.isOnGround)
            {
                // On the ground only a note that movement data is unavailable is filed, so the
                // model doesn't quote speeds or altitude while taxiing.
                contextInfoResponse.Add(LLMRagDataAsset.LLMRagTopic.RagTopic.Movement,
                    "Current airspeed, altitude or heading data is NOT available as you're on the ground. ");
            }
            else
            {
                // Airborne values are each rounded with Mathf.Round and filed as separate Movement
                // entries, one per quantity.
                contextInfoResponse.Add(LLMRagDataAsset.LLMRagTopic.RagTopic.Movement,
                    $"Airspeed is {Mathf.Round(player.airspeedKnots)} knots. ");
                contextInfoResponse.Add(LLMRagDataAsset.LLMRagTopic.RagTopic.Movement,
                    $"Groundspeed is {Mathf.Round(player.groundVelocity)} knots. ");
                contextInfoResponse.Add(LLMRagDataAsset.LLMRagTopic.RagTopic.Movement,
                    $"Altitude is {Mathf.Round(player.altitude)} feet. ");
                contextInfoResponse.Add(LLMRagDataAsset.LLMRagTopic.RagTopic.Movement,
                    $"Heading is {Mathf.Round(player.magneticHeading)} degrees. ");
            }

            // Squawk
            if (!string.IsNullOrEmpty(playerAircraft.FlightPlan.squawkCode))
            {
                // The squawk is filed twice under different wording ("Squawk" and "Transponder
                // code"), and only when one is assigned.
                contextInfoResponse.Add(LLMRagDataAsset.LLMRagTopic.RagTopic.Squawk,
                    $"Squawk is " + playerAircraft.FlightPlan.squawkCode + ". ");
                contextInfoResponse.Add(LLMRagDataAsset.LLMRagTopic.RagTopic.Squawk,
                    $"Transponder code is " + playerAircraft.FlightPlan.squawkCode + ". ");
            }
            
            // Airport Context

            // Find nearest airport and return context about it
            Airport pilotNearestAirport = playerAircraft.ReturnClosestAirport();
            // Airport density is added only when a closest airport exists and is marked as a
            // player airport, because ReturnAirportContext needs its airportInstance.
            if (pilotNearestAirport != null && pilotNearestAirport.isPlayerAirport)
            {
                contextInfoResponse.Add(LLMRagDataAsset.LLMRagTopic.RagTopic.AirportDensityData, ReturnAirportContext(pilotNearestAirport.airportInstance));
            }


            // Flightplan context
            contextInfoResponse.Add(LLMRagDataAsset.LLMRagTopic.RagTopic.FlightPlan,
                ReturnPlayerWaypointContext(playerAircraft));

            
            // Clearance context
            contextInfoResponse.Add(LLMRagDataAsset.LLMRagTopic.RagTopic.TaxiInformation,
                ReturnTaxiContexts(playerAircraft));
            
            // The clearance builder gets the aircraft's own VFR flag, which controls whether IFR
            // and descent phrases appear.
            contextInfoResponse.Add(LLMRagDataAsset.LLMRagTopic.RagTopic.Clearances,
                ReturnClearanceFlagContexts(playerAircraft, playerAircraft.AircraftStateFlags.isVfr));
            
            // Frequency context
            contextInfoResponse.Add(LLMRagDataAsset.LLMRagTopic.RagTopic.Frequency,
                ReturnAirportFrequencyContexts(playerAircraft, commonData));
            

            
            // Entries are in a fixed order: movement, squawk, airport density, flight plan, taxi,
            // clearances, frequencies. Weather and traffic are not part of this response.
            return contextInfoResponse;
        }

        /// <summary>
        /// Holds topic-tagged context snippets in the order they were added, and several entries
        /// can share one topic.
        /// </summary>
        public class LLMContextResponse
        {
            public List<LLMContextResponseEntry> entries = new List<LLMContextResponseEntry>();

            /// <summary>
            /// Add appends without checking for duplicates, so one topic can hold several entries,
            /// as Movement does when airborne.
            /// </summary>
            public void Add(LLMRagDataAsset.LLMRagTopic.RagTopic topic, string content)
            {
                entries.Add(new LLMContextResponseEntry { topic =  topic, content = content });
            }
            public struct LLMContextResponseEntry
            {
                public LLMRagDataAsset.LLMRagTopic.RagTopic topic;
                public string content;
                /// <summary>
                /// topicString gives the enum member's name, for example "FlightPlan", for use as a
                /// text label.
                /// </summary>
                public string topicString => topic.ToString();
            }
        }
    }
}
