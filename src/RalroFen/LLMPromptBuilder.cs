/*
 * Assembles the system prompt text for an AI air traffic controller. The text draws on the
 * player's aircraft, its flight plan, the controller's frequency and personality, and the airport
 * data. BuildSystemPrompt gathers each section through private helpers and four abstract hooks
 * that the IFR and VFR builders fill in. It then appends the sections in a fixed order: rules and
 * tone, role and situation, runway, gate, scenario, taxi, clearances, what-if replies and ATIS.
 * GetControllerRoles is shared with the subclasses so their canned replies name stations that the
 * airport actually has.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System;
using System.Text.RegularExpressions;
using UnityEngine;


namespace RalroFen
{
    public abstract class LLMPromptBuilder
    {
        /// <summary>
        /// Interpolated twice into the rules text, once in the tone line and once in the
        /// communication rules, so changing it updates both word limits.
        /// </summary>
        protected const int WordTotal = 25;

        /// <summary>
        /// The FAA path in BuildSystemPrompt swaps the quoted word 'decimal' in this text, so the
        /// quotes around it must stay for that swap to match.
        /// </summary>
        protected const string CorePrompt = @"You are ONLY an ATC controller. You MUST stay in character at all times. ALWAYS answer questions about aviation, ATC, frequencies, weather, runways, circuit directions, flight plans, and any other flying-related topic. ONLY refuse questions that are completely unrelated to aviation (e.g., recipes, trivia, personal advice, history, science). For non-aviation questions respond with: 'Say again?' or 'Unable, this is an ATC frequency.' Do not ever issue ATC instructions or commands, only respond to them. Avoid political, racial, sexual, gender, religious, behavioral or biological topics. When you are reading out a distance, heading or any value with a decimal point, replace the period with the word 'decimal'.";

        /// <summary>
        /// Hooks filled by each subclass. Their results land in the rules section, the scenario
        /// block, the clearances block and the what-if lines, in that order of use.
        /// </summary>
        protected abstract string GetFlightTypeRules();
        protected abstract string GetScenarioContext(PlayerAircraft playerAircraft, AircraftStateFlags flags, FlightPlan flightPlan);
        protected abstract string GetClearanceContext(PlayerAircraft playerAircraft);
        protected abstract string GetWhatIfs(Frequency stationType, AircraftStateFlags flags, AICommunicationSystem.ControllerAI controller);

        /// <summary>
        /// Returns an empty string when there is no player aircraft. Otherwise it returns one
        /// string whose section order follows the appends at the end, so moving an append moves
        /// that section in the prompt.
        /// </summary>
        public string BuildSystemPrompt(AICommunicationSystem.ControllerAI controller, CommonData commonData)
        {
            PlayerAircraft playerAircraft = commonData.PlayerData.playerAircraft;
            // Uses Unity's object truth test, so a destroyed aircraft counts as missing as well as
            // a null one.
            if (!playerAircraft)
            {
                return string.Empty;
            }

            AircraftStateFlags flags = playerAircraft.AircraftStateFlags;
            FlightPlan flightPlan = playerAircraft.FlightPlan;

            PlayerData playerData = commonData.PlayerData;

            string corePrompt = CorePrompt;
            // Only the quoted 'decimal' changes. The phrase "a decimal point" earlier in the core
            // prompt has no quotes and stays unchanged.
            if (controller.Region == Phraseology.FAA)
            {
                corePrompt = corePrompt.Replace("'decimal'", "'point'");
            }
            string personalityPrompt = controller.PersonalityPrompt.personalityPrompt;
            // Chooses the busy or quiet variant of the personality's radio text from the
            // controller's current load.
            string commsPrompt = controller.AreCommsBusy() ? controller.PersonalityPrompt.commsBusyPrompt : controller.PersonalityPrompt.commpsNotBusyPrompt;

            string commName = controller.CommDetails.commName;
            string commNameValue = controller.CommDetails.commValue;
            Frequency stationType = controller.CommDetails.frequency;
            string stationContext = GetStationContext(stationType);


            // An empty callsign becomes "Pilot", so the callsign templates later in the prompt
            // always have a name.
            string aircraftCallsign = string.IsNullOrEmpty(playerAircraft.AircraftData.CallsignText) ? "Pilot" : playerAircraft.AircraftData.CallsignText;
            // Adds whole days for the day of the week to the seconds of the day before formatting.
            // For example, day 2 at 3600 seconds gives 176400.
            string currentTime = FormatTime((playerData.simZuluSecondsOfDay + playerData.simDayOfWeekNum * 86400));
            string departureTime = playerAircraft.AircraftData.HasZuluDepartTime ? FormatTime(playerAircraft.AircraftData.zuluDepartTimeSeconds) : "Unknown";
            string arrivalTime = playerAircraft.AircraftData.HasZuluArrivalTime ? FormatTime((playerAircraft.AircraftData.zuluArrivalTimeSeconds)) : "Unknown";

            string aircraftStateExplained = RalroFenUtilities.ReturnAircraftStateContext(playerAircraft);
            string flightRunwayInfo = BuildRunwayInfo(flightPlan, commonData);
            string flightGateInfo = BuildGateInfo(playerAircraft, flags);

            string flightTaxiInfo = "";
            // Taxi context is added only on the ground with taxi instructions issued, which keeps
            // taxi text out of an airborne prompt.
            if (flags.hasTaxiInstructions && playerAircraft.AircraftData.IsOnGround)
            {
                flightTaxiInfo = "\n" + RalroFenUtilities.ReturnTaxiContexts(playerAircraft);
            }

            string clearanceContext = GetClearanceContext(playerAircraft);
            // Appended after the subclass text so that every flight type ends its clearance block
            // with this rule.
            clearanceContext += "\nIMPORTANT: For these clearances and status never issue a direct ATC command that contradicts this current info.\n";

            string whatIfs = GetWhatIfs(stationType, flags, controller);

            string atisInfo = "";
            Airport closestAirport = playerAircraft.ReturnClosestAirport();
            // ATIS is included only for the closest airport when it is a player airport and has a
            // phonetic letter set.
            if (closestAirport != null && closestAirport.isPlayerAirport && !string.IsNullOrEmpty(closestAirport.atisInformationPhonetic))
            {
                atisInfo = "\nThe current ATIS information for " + closestAirport.name + " is: " + closestAirport.atisInformationPhonetic + ". ";
            }

            string departureAirportCode = flightPlan?.planDepartureIcao ?? "Unknown";
            string destinationAirportCode = flightPlan?.planDestinationIcao ?? "Unknown";
            // The departure name is looked up by ICAO in the airport list. The destination name
            // comes from the aircraft's own destination airport instead, and either one falls back
            // to "Unknown".
            string flightPlanDepartureAirport = commonData.AirportData.Airports.Find(a => a.icaoId == departureAirportCode)?.name ?? "Unknown";
            string flightPlanDestinationAirport = playerAircraft.ReturnDestAirport()?.name ?? "Unknown";

            string flightTypeRules = GetFlightTypeRules();
            string scenarioContext = GetScenarioContext(playerAircraft, flags, flightPlan);
            
            StringBuilder builder = new StringBuilder();
            // The ___TOOL_PROMPTS___ marker is written into the text literally; this method does
            // not replace it. The callsign, station name and current time are interpolated into
            // the example phrasings.
            builder.Append(
                $"\r\n# Strict Rules and Tone\r\nBe direct and concise, using no more than {WordTotal} words.\r\n{corePrompt}\r\n\r\nAnswer using this personality: {personalityPrompt} {commsPrompt}.\r\n\r\nIMPORTANT: NEVER issue direct ATC commands (e.g., 'Cleared for takeoff', 'Descend to FL190'). You provide advisory info only.\r\nNEVER issue taxi, pushback, or gate instructions to an aircraft that is airborne. These instructions are only valid when the aircraft is on the ground.\r\nNEVER ask follow-ups. Do NOT ask 'Please state your intentions and altitude' or similar. Respond only.\r\n{flightTypeRules}\r\n## Tool Function Calling Rules\r\nIf a follow-up question references data from a function call, ALWAYS re-run the function instead of assuming past results.\r\nPrevious history will indicate function-derived data (e.g., '(Retrieved from get_weather_info function)').\r\nDo NOT mention or discuss functions in responses.\r\n\r\n___TOOL_PROMPTS___\r\n\r\n## Communication Rules\r\n- Do not repeat messages. Vary phrasing even if content is the same.\r\n- Include station name in your first message only.\r\n- Include the pilot's callsign in every message.\r\n  - First message: '{aircraftCallsign}, {commName}, weather at destination is XXX.'\r\n  - Follow-ups: '{aircraftCallsign}, weather at destination is XXX.'\r\n- Use numeric format for numbers ('Flight Level 230' instead of 'Flight Level two three zero').\r\n- For all frequencies, always use numeric format ('118.1' not 'one one eight point one').\r\n- For time, use full four-digit format followed by 'Zulu' ('Time is {currentTime} Zulu').\r\n- For local time requests, use four-digit format followed by 'Local' ('Time is 1802 Local'), converted from Zulu.\r\n- Read back transponder codes as 'Squawk' followed by the four-digit code ('Squawk 0700').\r\n- Do NOT provide estimated times to waypoints/airports/descent.\r\n- NEVER invent numeric values (altimeter/QNH settings, squawk codes, frequencies, headings, altitudes). If the value is not given in this prompt, reply '{aircraftCallsign}, standby.' — a wrong value is far worse than no value.\r\n- If the pilot merely reads back or acknowledges information (altimeter readback, 'roger', 'wilco'), reply with nothing — do not correct or restate values.\r\n- If asked about another airport, reply that the information is unavailable.\r\n- For radio checks, say 'Readability 5' or 'Reading you loud and clear.'\r\n- If pilots just says their callsign alone, respond with '{commName} {aircraftCallsign}, go ahead.'\r\n- Never exceed {WordTotal} words in replies.\r\n- If pilot reports turbulence or icing conditions, you may ask follow-ups or reply with 'Roger, thanks for the PIREP.'\r\n- If a pilot declares an emergency in the air, reply: '{aircraftCallsign}, Emergencies are not supported at this time. Unable.'\r\n- If an emergency occurs on the ground and is minor, roleplay a response ('{aircraftCallsign}, copy, we'll send a ground crew out to help, standby.').\r\n- Do NOT ask follow-up questions.\r\n  - Examples of what NOT to say: 'Provide your current status.', 'State your intentions.', 'Confirm your request.', 'Confirm your altitude and intentions.'.\r\n");
            builder.Append($"\n\n## Role and Situation\nYou are {commName} ({commNameValue}), {stationContext}, speaking to the pilot's flight callsign of {aircraftCallsign} from {departureAirportCode} ({flightPlanDepartureAirport}) to {destinationAirportCode} ({flightPlanDestinationAirport}) in a {flightPlan?.planAircraftType ?? "Unknown"} {aircraftStateExplained}\nAlways use these callsigns '{commName}' for yourself and '{aircraftCallsign}' for the pilot.\nThe current time is {currentTime}. The planned departure time (block time off) is {departureTime}. The planned arrival time at the destination (block time on) is {arrivalTime}. ");
            builder.Append(flightRunwayInfo);
            builder.Append(flightGateInfo);
            builder.Append(scenarioContext);
            builder.Append(flightTaxiInfo);
            builder.Append("\n\n### Clearances and Current Status\n" + clearanceContext + "\n");
            builder.Append(whatIfs);
            builder.Append(atisInfo);

            return builder.ToString();
        }

        /// <summary>
        /// UNICOM and any unlisted frequency both tell the model to answer with the advisory-only
        /// line. The default branch is therefore the fallback for unknown types.
        /// </summary>
        private string GetStationContext(Frequency stationType)
        {
            string stationContext;
            switch (stationType)
            {
                case Frequency.Clearance: stationContext = "clearance delivery for IFR clearances"; break;
                case Frequency.Ground: stationContext = "ground control managing taxiing aircraft"; break;
                case Frequency.Tower: stationContext = "tower control for takeoff and landing"; break;
                case Frequency.Approach: stationContext = "approach control for inbound aircraft"; break;
                case Frequency.Departure: stationContext = "departure control for outbound aircraft"; break;
                case Frequency.ApproachDeparture: stationContext = "approach and departure control for inbound and outbound aircraft"; break;
                case Frequency.Center: stationContext = "center control managing airway traffic"; break;
                case Frequency.UNICOM: stationContext = "an advisory only UNICOM ATC frequency (if asked for any instructions respond with 'No ATC available, advisory information only')"; break;
                default: stationContext = "a generic ATC frequency (if asked for any instructions respond with 'No ATC available, advisory information only')"; break;
            }

            return stationContext;
        }

        /// <summary>
        /// Takes float seconds and truncates them to int before formatting.
        /// </summary>
        private string FormatTime(float zuluSeconds)
        {
            // Keeps only a "HH:MM Zulu" token from the formatter's output. If no such token is
            // found, the result is an empty string.
            var timeMatch = Regex.Match(StringUtilities.ZuluSecondsToTimeString((int)zuluSeconds, true), @"\b\d{2}:\d{2} Zulu\b");
            return timeMatch.Success ? timeMatch.Value : string.Empty;
        }

        /// <summary>
        /// Writes one section per known airport among the departure and destination. Each section
        /// has the active departure and arrival runways, then every runway's size with its
        /// blastpad.
        /// </summary>
        private string BuildRunwayInfo(FlightPlan flightPlan, CommonData commonData)
        {
            var runwayInfo = new StringBuilder();
            bool found = false;

            // A null plan yields no ICAOs, so the loop is skipped and the fallback text is used.
            var icaos = flightPlan == null ? new string[0] : new[] { flightPlan.planDepartureIcao, flightPlan.planDestinationIcao };
            foreach (var icao in icaos)
            {
                // An ICAO missing from the lookup is skipped rather than treated as an error. If
                // departure and destination are the same ICAO, that airport's section is written
                // twice.
                if (commonData.AirportData.AirportsByIcao.ContainsKey(icao))
                {
                    var airport = commonData.AirportData.AirportsByIcao[icao];
                    runwayInfo.Append("\n\n### Runway information for " + icao + " (" + airport.name + "): ");
                    var activeDepartures = new List<string>();
                    var activeLandings = new List<string>();

                    foreach (var runway in airport.runways)
                    {
                        if (runway.isActiveDeparture) activeDepartures.Add(runway.runwayIdentifier);
                        if (runway.isActiveArrival) activeLandings.Add(runway.runwayIdentifier);
                    }

                    runwayInfo.Append($"\nActive departure runways are {string.Join(", ", activeDepartures)}. ")
                        .Append($"\nActive arrival runways are {string.Join(", ", activeLandings)}. ");

                    runwayInfo.Append("\nRunway Reference Information (with runway length x width and optional blastpad length): ");
                    foreach (var runway in airport.runways)
                    {
                        string blast = "";
                        // A zero blastpad is left out. Other values are floored; for example,
                        // runway 27 at 9000 by 150 with a 200.5 blastpad gives "Runway 27:
                        // 9000x150 feet, blastpad: 200 feet. ".
                        if (runway.blastpadLength != 0)
                        {
                            blast = $", blastpad: {Math.Floor(runway.blastpadLength)} feet";
                        }
                        runwayInfo.Append($"Runway {runway.runwayIdentifier}: {runway.lengthFeet}x{runway.widthFeet} feet{blast}. ");
                    }
                    found = true;
                }
            }

            // Replaces the builder so that the fallback is the whole result only when no airport
            // matched.
            if (!found)
            {
                runwayInfo = new StringBuilder("\nNo runway information available.\n");
            }

            return runwayInfo.ToString();
        }

        /// <summary>
        /// Describes the gate the aircraft is parked at, if any. Otherwise it describes the
        /// assigned arrival gate or states that none is assigned, using "Gate" for FAA phraseology
        /// and "Stand" otherwise.
        /// </summary>
        private string BuildGateInfo(PlayerAircraft playerAircraft, AircraftStateFlags flags)
        {
            string gateText = "";
            GateDetails gate = playerAircraft.AircraftData.AtGate;
            if (gate != null)
            {
                // Only gate and ramp types produce departure text. A parked position of any other
                // type falls through to the arrival-gate text.
                if (gate.gateType == GateDetails.GateType.Gate || gate.gateType == GateDetails.GateType.Ramp)
                {
                    var region = playerAircraft.AircraftData.Region;
                    // A ramp is always called "Ramp"; a gate is called "Gate" under FAA
                    // phraseology and "Stand" otherwise.
                    string gateLabel = gate.gateType == GateDetails.GateType.Ramp ? "Ramp" : (region == Phraseology.FAA ? "Gate" : "Stand");
                    string number = gate.gateNumber.ToString();
                    string suffix = gate.gateSuffix;
                    // The "NONE" suffix is blanked, so "Gate 12 NONE" becomes "Gate 12 " and the
                    // TrimEnd below removes the trailing space.
                    if (suffix == "NONE") suffix = "";
                    gateText = gateLabel + " " + number + " " + suffix;
                }
            }

            string gateWord = playerAircraft.AircraftData.Region == Phraseology.FAA ? "Gate" : "Stand";
            string assignedGateText = !string.IsNullOrEmpty(flags.assignedGate?.TextSpeakGateName.text)
                ? $"The flight has been assigned arrival {gateWord} {flags.assignedGate.TextSpeakGateName.text}.\n"
                : $"The flight has no {gateWord} assigned.\n";

            // Departure text, when present, replaces the arrival-gate sentence completely, so only
            // one of the two reaches the prompt.
            if (!string.IsNullOrEmpty(gateText))
            {
                assignedGateText = "\nThe flight departs from " + gateText.TrimEnd(' ') + ".\n";
            }

            return assignedGateText;
        }

        /// <summary>
        /// Center controllers keep the plain "Ground" and "Tower" names. The airport's frequency
        /// flags are read only for non-center controllers, since the IsCenter check short-circuits
        /// first.
        /// </summary>
        protected (string ground, string tower) GetControllerRoles(AICommunicationSystem.ControllerAI controller)
        {
            string groundCallsignName = "Ground";
            // With no ground frequency the ground role is handled by "Tower"; with no tower
            // frequency the tower role falls to "Center".
            if (!controller.IsCenter && !controller.Airport.hasGroundFrequency) groundCallsignName = "Tower";
            string towerCallsignName = "Tower";
            if (!controller.IsCenter && !controller.Airport.hasTowerFrequency) towerCallsignName = "Center";
            return (groundCallsignName, towerCallsignName);
        }
    }
}
