/*
 * Issues VFR traffic-pattern entry clearances and handles a pilot's request for a different entry.
 * The alternatives script first records the runway and registers the aircraft with the airport's
 * circuit manager to get a sequence number. It then builds a straight-in, base or downwind
 * clearance with readback evaluators and, where offered, pilot actions requesting the other
 * entries. When those are offered, it queues a result evaluator that scans the transcribed words.
 * For a newly requested entry, that evaluator pushes a standalone base or downwind clearance
 * script, or the straight-in clearance script. Each completion writes clearance or circuit state
 * into the aircraft's flags and then refreshes the controller's actions.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_JoinClearanceWithAlternativesScript : ScriptGenerator
    {
        /// <summary>
        /// Entry type issued by this clearance. It decides which Build method runs, whether
        /// alternative requests are offered, and what OnScriptComplete records.
        /// </summary>
        private readonly VFRJoinType assignedJoinType;
        /// <summary>
        /// Set in GenerateScript before any Build call, because the Build methods resolve the join
        /// direction from it and OnScriptComplete passes it on for a downwind entry.
        /// </summary>
        private string storedRunwayId;

        public US_VFR_JoinClearanceWithAlternativesScript(
            Aircraft         targetAircraft,
            ControllerAI     controllerAI,
            bool             isProxy,
            VFRJoinType      assignedJoinType)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.assignedJoinType = assignedJoinType;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script     newScript  = new Script(OnScriptComplete);

            // --- Runway ---
            string runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
            storedRunwayId  = runwayId;
            // Runway in text and speak form; the speak form becomes the RunwayExact keyword in
            // every readback evaluator built below.
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);

            // --- Airport / circuit ---
            Airport currentAirport = ControllerAI.Airport;
            // The flag is raised only when a runway is actually assigned; an empty or null runway
            // leaves it as it was.
            if (!TargetAircraft.AircraftStateFlags.hasReceivedRunwayInfo && !string.IsNullOrEmpty(runwayId))
                TargetAircraft.AircraftStateFlags.hasReceivedRunwayInfo = true;

            // Without an airport instance there is no circuit manager, and the clearance carries
            // no sequence number.
            CircuitManager circuitManager = currentAirport.airportInstance != null
                ? currentAirport.airportInstance.CircuitManager
                : null;
            string         trafficInfo    = "";
            if (circuitManager != null)
            {
                // Registration comes before the queue lookup so the aircraft has a position.
                // Position 3 appends ", number " followed by 3 in words; position 1 or less adds
                // nothing.
                circuitManager.RegisterCircuitAircraft(TargetAircraft, runwayId);
                int queuePosition = circuitManager.GetQueuePosition(TargetAircraft, runwayId);
                if (queuePosition > 1)
                    trafficInfo = ", number " + StringUtilities.NumberToWords(queuePosition);
            }

            // Any join type other than straight-in or base falls through to the downwind
            // clearance.
            if (assignedJoinType == VFRJoinType.StraightIn)
            {
                BuildStraightInClearance(newScript, commonData, currentAirport, tsRunway, trafficInfo);
            }
            else if (assignedJoinType == VFRJoinType.Base)
            {
                BuildBaseClearance(newScript, commonData, currentAirport, tsRunway, trafficInfo);
            }
            else // Downwind
            {
                BuildDownwindClearance(newScript, commonData, currentAirport, tsRunway, trafficInfo);
            }

            // The alternative-entry evaluator is added whenever the Build methods offered the
            // "Request ..." actions: always for straight-in, otherwise only when not looking for circuits.
            if (!TargetAircraft.AircraftStateFlags.lookingForVFRCircuits || assignedJoinType == VFRJoinType.StraightIn)
            {
                // The result evaluator receives the assigned join type, so a request for the entry
                // already issued pushes nothing.
                EvaluatorCommunication eval = newScript.NewEvaluatorCommunication(true);
                eval.pushScriptOnStart = new US_VFR_JoinTypeResultEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, assignedJoinType);
            }

            return newScript;
        }

        /// <summary>
        /// Downwind entry: asks for a midfield report, checks the direction word, and offers
        /// straight-in or base requests when the aircraft is not looking for circuits.
        /// </summary>
        private void BuildDownwindClearance(Script script, CommonData commonData,
                                            Airport currentAirport, TextSpeakPhrase tsRunway, string trafficInfo)
        {
            var (atisLetter, tsAltimeter) = StringUtilities.ReturnAltimeterParsed(currentAirport.metar, currentAirport.region);
            bool hasAltimeter = !string.IsNullOrEmpty(tsAltimeter.text);
            // When the parsed label is "Altimeter", the written clause reads ", altimeter " plus
            // the value; any other label gets only ", " before the value. The spoken clause always
            // uses ", " and the speak form. Both are empty without altimeter text.
            string altText     = hasAltimeter ? (atisLetter == "Altimeter"
                                    ? ", altimeter " + tsAltimeter.text
                                    : ", "           + tsAltimeter.text) : "";
            string spokenAlt   = hasAltimeter ? ", " + tsAltimeter.speak : "";

            // Any resolved direction containing "right", in any letter case, becomes right;
            // everything else, including an empty result, becomes left.
            string direction   = VFR_RequestJoinScriptBase.ResolveJoinDirection(TargetAircraft, currentAirport, storedRunwayId)
                                     .ToLower().Contains("right") ? "right" : "left";
            string greeting    = ScriptCommon.Greeting(commonData);
            // An empty greeting leaves the callsign, a comma, one space and the ATC name;
            // otherwise the trimmed greeting sits between the comma and the name.
            string gretText    = string.IsNullOrEmpty(greeting) ? "" : " " + greeting.Trim();
            string atcCallsign = ControllerAI.CommDetails.commName;

            atcComm = script.NewAtcCommunication(false);
            // The sequence number comes before the altimeter clause here, the reverse of the
            // straight-in phrasing.
            atcComm.transmission.NewPhrase(
                callsignText + "," + gretText + " " + atcCallsign +
                    ", enter " + direction + " downwind runway " + tsRunway.text +
                    ", report midfield downwind" + trafficInfo + altText + ".",
                callsignSpoken + "," + gretText + " " + atcCallsign +
                    ", enter " + direction + " downwind runway " + tsRunway.speak +
                    ", report midfield downwind" + trafficInfo + spokenAlt + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Runway",
                tsRunway.text);
            // The direction is capitalised for display, giving for example "Left downwind".
            atcComm.infoBoxItemData.NewInfoBoxItem("Pattern Entry",
                StringUtilities.CapitalizeFirstLetterInAllWords(direction) + " downwind");
            if (hasAltimeter)
                atcComm.infoBoxItemData.NewInfoBoxItem("Altimeter", tsAltimeter.text);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            action    = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Enter " + direction + " downwind runway " + tsRunway.text +
                    ", report midfield" + altText + ", " + callsignText + ".",
                "Enter " + direction + " downwind runway " + tsRunway.speak +
                    ", report midfield" + spokenAlt + ", " + callsignSpoken + ".");

            // Two Join evaluators check the readback: one for the runway in its spoken form, one
            // for the direction word, each with its own ATC response phrase.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase(
                "enter " + direction + " downwind runway " + tsRunway.text,
                "enter " + direction + " downwind runway " + tsRunway.speak);

            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(direction ?? "", KeywordParseRule.Exact);
            evaluator.atcResponse.NewPhrase(direction + " downwind", direction + " downwind");

            // Alternative entries are offered only when the aircraft is not looking for circuits.
            // This matches the condition under which GenerateScript adds the result evaluator.
            if (!TargetAircraft.AircraftStateFlags.lookingForVFRCircuits)
            {
                action = pilotComm.NewAction(TargetAircraft, commonData, "Request Straight-In", true,
                    "Request straight-in, " + callsignText + ".",
                    "Request straight-in, " + callsignSpoken + ".");
                // Each request action caches its transcription and gets a keyword-free standalone
                // evaluator.
                action.cacheTranscription = true;
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

                action = pilotComm.NewAction(TargetAircraft, commonData, "Request Base Entry", true,
                    "Request base entry, " + callsignText + ".",
                    "Request base entry, " + callsignSpoken + ".");
                action.cacheTranscription = true;
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            }
        }

        /// <summary>
        /// Base entry mirrors the downwind builder with three differences. It asks for a report on
        /// final, checks the fixed keyword "base" instead of the direction, and offers straight-in
        /// or downwind as alternatives.
        /// </summary>
        private void BuildBaseClearance(Script script, CommonData commonData,
                                        Airport currentAirport, TextSpeakPhrase tsRunway, string trafficInfo)
        {
            var (atisLetter, tsAltimeter) = StringUtilities.ReturnAltimeterParsed(currentAirport.metar, currentAirport.region);
            bool hasAltimeter = !string.IsNullOrEmpty(tsAltimeter.text);
            string altText     = hasAltimeter ? (atisLetter == "Altimeter"
                                    ? ", altimeter " + tsAltimeter.text
                                    : ", "           + tsAltimeter.text) : "";
            string spokenAlt   = hasAltimeter ? ", " + tsAltimeter.speak : "";

            string direction   = VFR_RequestJoinScriptBase.ResolveJoinDirection(TargetAircraft, currentAirport, storedRunwayId)
                                     .ToLower().Contains("right") ? "right" : "left";
            string greeting    = ScriptCommon.Greeting(commonData);
            string gretText    = string.IsNullOrEmpty(greeting) ? "" : " " + greeting.Trim();
            string atcCallsign = ControllerAI.CommDetails.commName;

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                callsignText + "," + gretText + " " + atcCallsign +
                    ", enter " + direction + " base runway " + tsRunway.text +
                    ", report final" + trafficInfo + altText + ".",
                callsignSpoken + "," + gretText + " " + atcCallsign +
                    ", enter " + direction + " base runway " + tsRunway.speak +
                    ", report final" + trafficInfo + spokenAlt + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Runway",
                tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Pattern Entry",
                StringUtilities.CapitalizeFirstLetterInAllWords(direction) + " base");
            if (hasAltimeter)
                atcComm.infoBoxItemData.NewInfoBoxItem("Altimeter", tsAltimeter.text);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            action    = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Enter " + direction + " base runway " + tsRunway.text +
                    ", report final" + altText + ", " + callsignText + ".",
                "Enter " + direction + " base runway " + tsRunway.speak +
                    ", report final" + spokenAlt + ", " + callsignSpoken + ".");

            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase(
                "enter " + direction + " base runway " + tsRunway.text,
                "enter " + direction + " base runway " + tsRunway.speak);

            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword("base", KeywordParseRule.Exact);
            evaluator.atcResponse.NewPhrase(direction + " base", direction + " base");

            if (!TargetAircraft.AircraftStateFlags.lookingForVFRCircuits)
            {
                action = pilotComm.NewAction(TargetAircraft, commonData, "Request Straight-In", true,
                    "Request straight-in, " + callsignText + ".",
                    "Request straight-in, " + callsignSpoken + ".");
                action.cacheTranscription = true;
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

                action = pilotComm.NewAction(TargetAircraft, commonData, "Request Downwind Entry", true,
                    "Request to enter downwind, " + callsignText + ".",
                    "Request to enter downwind, " + callsignSpoken + ".");
                action.cacheTranscription = true;
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            }
        }

        /// <summary>
        /// Straight-in entry adds the airport wind when it is available. It always offers downwind
        /// and base requests, whatever lookingForVFRCircuits holds.
        /// </summary>
        private void BuildStraightInClearance(Script script, CommonData commonData,
                                              Airport currentAirport, TextSpeakPhrase tsRunway, string trafficInfo)
        {
            var (atisLetter, tsAltimeter) = StringUtilities.ReturnAltimeterParsed(currentAirport.metar, currentAirport.region);
            bool hasAltimeter = !string.IsNullOrEmpty(tsAltimeter.text);
            string altText     = hasAltimeter ? (atisLetter == "Altimeter"
                                    ? ", altimeter " + tsAltimeter.text
                                    : ", "           + tsAltimeter.text) : "";
            string spokenAlt   = hasAltimeter ? ", " + tsAltimeter.speak : "";

            string wind        = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
            // Every "000" substring in the wind text becomes "360", so a wind reported from 000 is
            // read as 360.
            if (!string.IsNullOrEmpty(wind) && wind.Contains("000"))
                wind = wind.Replace("000", "360");

            string greeting    = ScriptCommon.Greeting(commonData);
            string gretText    = string.IsNullOrEmpty(greeting) ? "" : " " + greeting.Trim();
            string atcCallsign = ControllerAI.CommDetails.commName;

            atcComm = script.NewAtcCommunication(false);
            // With wind, two alternative phrasings are registered, one with and one without the
            // wind; without wind, only the second one exists.
            if (!string.IsNullOrEmpty(wind))
            {
                atcComm.transmission.NewPhrase(
                    callsignText + "," + gretText + " " + atcCallsign +
                        ", make straight-in runway " + tsRunway.text + ", " +
                        wind + altText + trafficInfo + ", report 3 mile final.",
                    callsignSpoken + "," + gretText + " " + atcCallsign +
                        ", make straight-in runway " + tsRunway.speak + ", " +
                        wind + spokenAlt + trafficInfo + ", report 3 mile final.");
            }
            // Here the altimeter precedes the sequence number, the reverse of the downwind and
            // base phrasings.
            atcComm.transmission.NewPhrase(
                callsignText + "," + gretText + " " + atcCallsign +
                    ", make straight-in runway " + tsRunway.text +
                    altText + trafficInfo + ", report 3 mile final.",
                callsignSpoken + "," + gretText + " " + atcCallsign +
                    ", make straight-in runway " + tsRunway.speak +
                    spokenAlt + trafficInfo + ", report 3 mile final.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Runway",
                tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Join Type",
                "Straight-In");
            if (hasAltimeter)
                atcComm.infoBoxItemData.NewInfoBoxItem("Altimeter", tsAltimeter.text);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            action    = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Straight-in runway " + tsRunway.text + altText + ", report 3 mile final, " + callsignText + ".",
                "Straight-in runway " + tsRunway.speak + spokenAlt + ", report 3 mile final, " + callsignSpoken + ".");

            // Only the runway is checked; a straight-in readback has no direction keyword.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase(
                "straight-in runway " + tsRunway.text,
                "straight-in runway " + tsRunway.speak);

            // These requests are always added, which is why GenerateScript adds the result
            // evaluator for every straight-in.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Request Downwind Entry", true,
                "Request to enter downwind, " + callsignText + ".",
                "Request to enter downwind, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            action = pilotComm.NewAction(TargetAircraft, commonData, "Request Base Entry", true,
                "Request base entry, " + callsignText + ".",
                "Request base entry, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }

        /// <summary>
        /// Straight-in and base both mark intentions as reported and grant the VFR clearance; base
        /// also records the circuit airport when one exists. Downwind instead activates the circuit
        /// on the runway stored at generation, with a null ICAO when the controller has no airport.
        /// </summary>
        public override void OnScriptComplete()
        {
            if (assignedJoinType == VFRJoinType.StraightIn)
            {
                TargetAircraft.AircraftStateFlags.hasReportedCircuitIntentions = true;
                TargetAircraft.AircraftStateFlags.SetHasVFRClearance(true);
            }
            else if (assignedJoinType == VFRJoinType.Base)
            {
                TargetAircraft.AircraftStateFlags.hasReportedCircuitIntentions = true;
                TargetAircraft.AircraftStateFlags.SetHasVFRClearance(true);
                if (ControllerAI.Airport != null)
                    TargetAircraft.AircraftStateFlags.vfrCircuitAirportIcao = ControllerAI.Airport.icaoId;
            }
            else
            {
                TargetAircraft.AircraftStateFlags.SetVFRCircuitActive(
                    storedRunwayId, ControllerAI.Airport?.icaoId);
            }

            // Refreshing last lets the controller's actions see the flags just written.
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }

    /// <summary>
    /// Picks a follow-up clearance from the pilot's words after an alternative-entry request. It
    /// builds no communication when no new entry is found.
    /// </summary>
    public class US_VFR_JoinTypeResultEvaluatorScript : ScriptGenerator
    {
        private readonly VFRJoinType assignedJoinType;

        public US_VFR_JoinTypeResultEvaluatorScript(
            Aircraft     targetAircraft,
            ControllerAI controllerAI,
            bool         isProxy,
            VFRJoinType  assignedJoinType)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.assignedJoinType = assignedJoinType;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script     newScript  = new Script(OnScriptComplete);

            // Falls back to LastWords when the current word list is empty.
            List<string> words = commonData.SpeechTranscription.Words;
            if (words.Count == 0)
                words = commonData.SpeechTranscription.LastWords;

            bool chosenStraightIn = false;
            bool chosenDownwind   = false;
            bool chosenBase       = false;

            // Matching is by substring on lower-cased words, so "straight-in" sets the straight-in
            // flag and any word containing "base" sets the base flag.
            foreach (string word in words)
            {
                string lowerWord = word.ToLower();
                if (lowerWord.Contains("straight")) chosenStraightIn = true;
                if (lowerWord.Contains("downwind")) chosenDownwind   = true;
                if (lowerWord.Contains("base"))     chosenBase       = true;
            }

            // Priority is straight-in, then base, then downwind; a request for the entry already
            // assigned is passed over in favour of the next. Example: with downwind assigned, the
            // words "request base entry" push the base clearance. With base assigned, the same
            // words push nothing, and the Script is returned empty.
            if (chosenStraightIn && assignedJoinType != VFRJoinType.StraightIn)
            {
                EvaluatorCommunication eval = newScript.NewEvaluatorCommunication(false);
                eval.pushScriptOnStart = new US_VFR_StraightInClearanceScript(TargetAircraft, ControllerAI, IsProxy);
            }
            else if (chosenBase && assignedJoinType != VFRJoinType.Base)
            {
                EvaluatorCommunication eval = newScript.NewEvaluatorCommunication(false);
                eval.pushScriptOnStart = new US_VFR_BaseClearanceScript(TargetAircraft, ControllerAI, IsProxy);
            }
            else if (chosenDownwind && assignedJoinType != VFRJoinType.Downwind)
            {
                EvaluatorCommunication eval = newScript.NewEvaluatorCommunication(false);
                eval.pushScriptOnStart = new US_VFR_JoinClearanceScript(TargetAircraft, ControllerAI, IsProxy);
            }

            return newScript;
        }
    }

    /// <summary>
    /// Standalone base-entry clearance pushed by the result evaluator. Unlike the alternatives
    /// builder, it has no greeting or ATC name and offers no further requests.
    /// </summary>
    public class US_VFR_BaseClearanceScript : ScriptGenerator
    {
        public US_VFR_BaseClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script     newScript  = new Script(OnScriptComplete);

            // The runway is read afresh from the aircraft flags and used directly for the
            // direction and for circuit registration.
            string          runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);

            Airport currentAirport = ControllerAI.Airport;
            var (atisLetter, tsAltimeter) = StringUtilities.ReturnAltimeterParsed(currentAirport.metar, currentAirport.region);
            bool hasAltimeter = !string.IsNullOrEmpty(tsAltimeter.text);
            string altText     = hasAltimeter ? (atisLetter == "Altimeter"
                                    ? ", altimeter " + tsAltimeter.text
                                    : ", "           + tsAltimeter.text) : "";
            string spokenAlt   = hasAltimeter ? ", " + tsAltimeter.speak : "";

            string direction   = VFR_RequestJoinScriptBase.ResolveJoinDirection(TargetAircraft, currentAirport, runwayId)
                                     .ToLower().Contains("right") ? "right" : "left";

            CircuitManager circuitManager = currentAirport.airportInstance != null
                ? currentAirport.airportInstance.CircuitManager
                : null;
            string         trafficInfo    = "";
            if (circuitManager != null)
            {
                // Registration precedes the queue lookup, as in the alternatives script; position
                // 1 or less adds no number.
                circuitManager.RegisterCircuitAircraft(TargetAircraft, runwayId);
                int queuePosition = circuitManager.GetQueuePosition(TargetAircraft, runwayId);
                if (queuePosition > 1)
                    trafficInfo = ", number " + StringUtilities.NumberToWords(queuePosition);
            }

            atcComm = newScript.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                callsignText + ", enter " + direction + " base runway " + tsRunway.text +
                    ", report final" + trafficInfo + altText + ".",
                callsignSpoken + ", enter " + direction + " base runway " + tsRunway.speak +
                    ", report final" + trafficInfo + spokenAlt + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Runway",
                tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Pattern Entry",
                StringUtilities.CapitalizeFirstLetterInAllWords(direction) + " base");
            if (hasAltimeter)
                atcComm.infoBoxItemData.NewInfoBoxItem("Altimeter", tsAltimeter.text);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = newScript.NewPilotCommunication(false);
            action    = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Enter " + direction + " base runway " + tsRunway.text + ", report final" + altText + ", " + callsignText + ".",
                "Enter " + direction + " base runway " + tsRunway.speak + ", report final" + spokenAlt + ", " + callsignSpoken + ".");

            // The readback is checked for the spoken runway and the fixed word "base".
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase("enter " + direction + " base runway " + tsRunway.text, "enter " + direction + " base runway " + tsRunway.speak);

            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword("base", KeywordParseRule.Exact);
            evaluator.atcResponse.NewPhrase(direction + " base", direction + " base");

            return newScript;
        }

        /// <summary>
        /// Among these scripts, only this completion clears isOverheadJoin. It also grants the
        /// clearance and records the circuit airport.
        /// </summary>
        public override void OnScriptComplete()
        {
            TargetAircraft.AircraftStateFlags.isOverheadJoin = false;
            TargetAircraft.AircraftStateFlags.hasReportedCircuitIntentions = true;
            TargetAircraft.AircraftStateFlags.SetHasVFRClearance(true);
            if (ControllerAI.Airport != null)
                TargetAircraft.AircraftStateFlags.vfrCircuitAirportIcao = ControllerAI.Airport.icaoId;

            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }

    /// <summary>
    /// Standalone downwind-entry clearance pushed by the result evaluator, without a greeting, ATC
    /// name or alternative requests.
    /// </summary>
    public class US_VFR_JoinClearanceScript : ScriptGenerator
    {
        private string storedRunwayId;

        public US_VFR_JoinClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script     newScript  = new Script(OnScriptComplete);

            string runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
            // Stored so that OnScriptComplete activates the circuit on the runway that was
            // actually cleared, even if the assigned runway changes afterward.
            storedRunwayId  = runwayId;
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);

            Airport currentAirport = ControllerAI.Airport;
            var (atisLetter, tsAltimeter) = StringUtilities.ReturnAltimeterParsed(currentAirport.metar, currentAirport.region);
            bool hasAltimeter = !string.IsNullOrEmpty(tsAltimeter.text);
            string altText     = hasAltimeter ? (atisLetter == "Altimeter"
                                    ? ", altimeter " + tsAltimeter.text
                                    : ", "           + tsAltimeter.text) : "";
            string spokenAlt   = hasAltimeter ? ", " + tsAltimeter.speak : "";

            string direction   = VFR_RequestJoinScriptBase.ResolveJoinDirection(TargetAircraft, currentAirport, runwayId)
                                     .ToLower().Contains("right") ? "right" : "left";

            CircuitManager circuitManager = currentAirport.airportInstance != null
                ? currentAirport.airportInstance.CircuitManager
                : null;
            string         trafficInfo    = "";
            if (circuitManager != null)
            {
                circuitManager.RegisterCircuitAircraft(TargetAircraft, runwayId);
                int queuePosition = circuitManager.GetQueuePosition(TargetAircraft, runwayId);
                if (queuePosition > 1)
                    trafficInfo = ", number " + StringUtilities.NumberToWords(queuePosition);
            }

            atcComm = newScript.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                callsignText + ", enter " + direction + " downwind runway " + tsRunway.text +
                    ", report midfield downwind" + trafficInfo + altText + ".",
                callsignSpoken + ", enter " + direction + " downwind runway " + tsRunway.speak +
                    ", report midfield downwind" + trafficInfo + spokenAlt + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Runway",
                tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Pattern Entry",
                StringUtilities.CapitalizeFirstLetterInAllWords(direction) + " downwind");
            if (hasAltimeter)
                atcComm.infoBoxItemData.NewInfoBoxItem("Altimeter", tsAltimeter.text);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = newScript.NewPilotCommunication(false);
            action    = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Enter " + direction + " downwind runway " + tsRunway.text + ", report midfield" + altText + ", " + callsignText + ".",
                "Enter " + direction + " downwind runway " + tsRunway.speak + ", report midfield" + spokenAlt + ", " + callsignSpoken + ".");

            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase("enter " + direction + " downwind runway " + tsRunway.text, "enter " + direction + " downwind runway " + tsRunway.speak);

            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The direction word, left or right, is the second keyword alongside the spoken
            // runway.
            evaluator.NewKeyword(direction ?? "", KeywordParseRule.Exact);
            evaluator.atcResponse.NewPhrase(direction + " downwind", direction + " downwind");

            return newScript;
        }

        public override void OnScriptComplete()
        {
            // Activates the circuit with the stored runway; the ICAO is null when the controller
            // has no airport.
            TargetAircraft.AircraftStateFlags.SetVFRCircuitActive(
                storedRunwayId, ControllerAI.Airport?.icaoId);

            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
