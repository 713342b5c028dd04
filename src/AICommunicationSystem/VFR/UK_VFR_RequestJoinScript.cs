using System;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Request-join flow for UK fields: initial contact, the pilot's position report with a landing
    /// or circuits intention, then the intention evaluator.
    /// </summary>
    public class UK_VFR_RequestJoinScript : VFR_RequestJoinScriptBase
    {
        // True when called after the standby annunciation (aircraft returned from deferred-intention standby).
        private readonly bool afterStandby;

        public UK_VFR_RequestJoinScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck, bool afterStandby = false)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck)
        {
            // When true, the initial call gains "sorry for the delay" after the unit name.
            this.afterStandby = afterStandby;
        }

        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            // Used when the callsign can't be confirmed; the pilot must restate it before the
            // exchange continues.
            return new TextSpeakPhrase("Aircraft calling, say callsign.");
        }

        /// <summary>
        /// UK-flavoured initial contact: squawk, QNH and runway in use (when assigned),
        /// then "pass your message".
        /// </summary>
        protected override void BuildInitialATCCommunication(Script script)
        {
            var airport = ControllerAI.Airport;

            // Stamp a single unique squawk at initial contact; all later requests reuse this value.
            if (!TargetAircraft.AircraftStateFlags.HasAssignedSquawk)
            {
                // The squawk is generated only once per aircraft; later scripts read
                // assignedSquawk and skip this branch, so the code stays the same across repeated
                // contacts.
                int squawkCode = VfrSquawkLookup.GenerateSquawk(airport.vfrSquawkBlockMin, airport.vfrSquawkBlockMax);
                TargetAircraft.AircraftStateFlags.assignedSquawk = VfrSquawkLookup.FormatSquawk(squawkCode);
            }
            string assignedSquawk = TargetAircraft.AircraftStateFlags.assignedSquawk;

            // QNH at initial contact so the pilot is ready when asked to join.
            var (_, qnhSpeak) = StringUtilities.ReturnAltimeterParsed(airport.metar, airport.region);
            // With no QNH parsed from the METAR, both suffixes stay empty and no QNH chip or
            // hasReceivedQNH flag is set, so a later clearance will still pass it.
            bool hasQnh = !string.IsNullOrEmpty(qnhSpeak.text);
            string qnhTextSuffix   = hasQnh ? $", {qnhSpeak.text}"  : "";
            string qnhSpeakSuffix  = hasQnh ? $", {qnhSpeak.speak}" : "";

            // Greeting phrase from terminology data (empty when region doesn't use greetings).
            string greetingPhrase = ScriptCommon.Greeting(ControllerAI.CommonData);
            // The leading space keeps "callsign, greeting unit," spaced correctly; with no
            // greeting the phrase becomes "callsign, unit,".
            string greetingText  = !string.IsNullOrEmpty(greetingPhrase) ? $" {greetingPhrase.Trim()}" : "";

            // Runway in use, only when a runway is already assigned.
            string runwaySuffix      = "";
            string runwaySuffixSpeak = "";
            string assignedRunway    = TargetAircraft.AircraftStateFlags.assignedRunway;
            if (!string.IsNullOrEmpty(assignedRunway))
            {
                TextSpeakPhrase runwayPhrase  = ScriptCommon.ReturnTextSpeakRunway(assignedRunway, ControllerAI.Region);
                runwaySuffix      = $", runway {runwayPhrase.text} in use";
                runwaySuffixSpeak = $", runway {runwayPhrase.speak} in use";
                // Marks the runway as given so the say-intentions call doesn't repeat it.
                TargetAircraft.AircraftStateFlags.hasReceivedRunwayInfo = true;
            }

            // "pass your message" opener — no direction, no circuit assignment.
            string sorryClause = afterStandby ? " sorry for the delay," : "";
            // Text and spoken forms are built in parallel; any clause added to one must be added
            // to the other.
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                $"{callsignTextFull}," +
                $"{greetingText} {ControllerAI.CommDetails.commName}," +
                $"{sorryClause} squawk {assignedSquawk}{qnhTextSuffix}{runwaySuffix}, pass your message.",
                $"{callsignSpokenFull}," +
                $"{greetingText} {ControllerAI.CommDetails.commName}," +
                $"{sorryClause} squawk {assignedSquawk}{qnhSpeakSuffix}{runwaySuffixSpeak}, pass your message.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", assignedSquawk);
            if (hasQnh)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("QNH", qnhSpeak.text);
                // Set only when a QNH was actually transmitted; the join clearance checks this
                // flag to decide whether to repeat it.
                TargetAircraft.AircraftStateFlags.hasReceivedQNH = true;
            }
        }

        /// <summary>
        /// UK-flavoured position report: includes the aircraft type, origin/destination and a
        /// Landing / Circuits intention hook.
        /// </summary>
        protected override void BuildPilotPositionReport(Script script, CommonData commonData, Airport currentAirport, int distanceMiles, string direction, int altitude)
        {
            // Same METAR parse as at initial contact; when it yields nothing, the report omits the
            // "on QNH" clause.
            var (_, qnhSpeak) = StringUtilities.ReturnAltimeterParsed(currentAirport.metar, currentAirport.region);
            string qnhText = !string.IsNullOrEmpty(qnhSpeak.text) ? $" on {qnhSpeak.text}" : "";
            string qnhSpeakText = !string.IsNullOrEmpty(qnhSpeak.speak) ? $" on {qnhSpeak.speak}" : "";

            // Aircraft type name (display name).
            string typeName = TargetAircraft.AircraftData.AirframeName;

            // VRP join request, appended to both the text and the spoken report.
            string requestedVrpName  = TargetAircraft.AircraftStateFlags.requestedJoinVrpName;
            // The infobox and spoken suffixes are identical today, but they are kept separate so
            // the two forms can diverge.
            string joinRequestInfoboxSuffix = string.IsNullOrEmpty(requestedVrpName)
                ? string.Empty
                : $", request join via {requestedVrpName}";
            string joinRequestText = string.IsNullOrEmpty(requestedVrpName) ? string.Empty
                : $", request join via {requestedVrpName}";

            // Origin segment: "from {origin} to {destination}" or empty if no flight plan.
            string originSegment = string.Empty;

            string planDepartureIcao = TargetAircraft.FlightPlan?.planDepartureIcao;
            // The origin is named only when it is a different, known airport with a name; a local
            // flight, an unknown ICAO or a missing flight plan gives no "from ... to ..." segment.
            if (!string.IsNullOrEmpty(planDepartureIcao)
                && !string.Equals(planDepartureIcao, currentAirport.icaoId, StringComparison.OrdinalIgnoreCase)
                && commonData.AirportData.AirportsByIcao.TryGetValue(planDepartureIcao, out Airport departureAirport)
                && !string.IsNullOrEmpty(departureAirport.name))
            {
                originSegment = $", from {departureAirport.name} to {currentAirport.name}";
            }

            // Build the infobox-visible text (numeric/compact style for visual readability).
            string infoboxText =
                $"{typeName}{originSegment}, {distanceMiles} miles to the {direction} of {currentAirport.name}, " +
                $"altitude {altitude}FT{qnhText}" +
                $", VFR{joinRequestInfoboxSuffix}";

            // Build the radio-speakable text (digits spoken as words by StringUtilities.NumberToWords).
            string speakableText =
                $"{typeName}{originSegment}, {StringUtilities.NumberToWords(distanceMiles)} miles to the {direction} " +
                $"of {currentAirport.name}, altitude {StringUtilities.NumberToWords(altitude)} feet" +
                $"{qnhSpeakText}, VFR{joinRequestText}";

            // Two alternative pilot actions: whichever the pilot's speech matches sets the
            // intention taken up by the next script.
            pilotComm = script.NewPilotCommunication(false);

            // --- Intention A: Landing ---
            action = pilotComm.NewAction(TargetAircraft, commonData, "Inbound for Landing", true,
                $"{infoboxText}, inbound for landing, {callsignText}.",
                $"{speakableText}, inbound for landing, {callsignSpoken}.");
            // Caching the transcription lets later scripts read the intention words from
            // SpeechTranscription.
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            // --- Intention B: Circuits ---
            action = pilotComm.NewAction(TargetAircraft, commonData, "Inbound for Circuits", true,
                $"{infoboxText}, inbound for circuits, {callsignText}.",
                $"{speakableText}, inbound for circuits, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }

        /// <summary>
        /// Chains into the UK intention evaluator.
        /// </summary>
        protected override void BuildAfterPositionReport(Script script, CommonData commonData)
        {
            ScriptGenerator intentionEvaluatorScript = new UK_VFR_IntentionEvaluatorScript(
                TargetAircraft, ControllerAI, IsProxy);
            // An evaluator communication with no phrases: its only role is to push the intention
            // evaluator script once this point is reached.
            var compositeComm = script.NewEvaluatorCommunication(false);
            compositeComm.pushScriptOnStart = intentionEvaluatorScript;
        }
    }
}
