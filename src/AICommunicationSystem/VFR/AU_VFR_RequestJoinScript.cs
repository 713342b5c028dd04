
/*
 * Supplies the Australian wording for the inbound request-join flow by overriding hooks of
 * VFR_RequestJoinScriptBase. The hooks give the callsign query, the controller's first reply and
 * the pilot's position-report phrases. A last hook works out a join type and pushes the join
 * clearance script. The reply can mark the runway as passed on through the aircraft's state flags.
 * That clearance script reads the assigned runway from the same flags.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// AU VFR inbound request-join flow. The shared skeleton lives in VFR_RequestJoinScriptBase;
    /// this subclass supplies the Australian phraseology:
    ///   - runway in use on the initial call
    ///   - position report with ATIS or QNH, inbound
    ///   - join clearance with alternatives
    /// </summary>
    public class AU_VFR_RequestJoinScript : VFR_RequestJoinScriptBase
    {
        public AU_VFR_RequestJoinScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck)
            : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck)
        {
        }

        /// <summary>
        /// This is the query used when the caller's callsign has to be checked; it is a fixed
        /// phrase with no keyword.
        /// </summary>
        protected override TextSpeakPhrase GetCallsignVerificationPhrase()
        {
            return new TextSpeakPhrase("Aircraft calling, say callsign.");
        }

        protected override void BuildInitialATCCommunication(Script script)
        {
            string greeting = ScriptCommon.Greeting(ControllerAI.CommonData);
            // The greeting is trimmed and given one leading space, so "{callsign},{greetingTrim}
            // {facility}" reads "ABC, Tower" with no greeting and "ABC, good morning Tower" with
            // one.
            string greetingTrim  = !string.IsNullOrEmpty(greeting) ? " " + greeting.Trim() : "";

            string runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
            string runwayText = "";
            string runwaySpeak = "";
            // The runway clause and the hasReceivedRunwayInfo flag depend on a runway already
            // being assigned; with an empty id the reply has no runway and the flag is left as it
            // was.
            if (!string.IsNullOrEmpty(runwayId))
            {
                TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);
                // ATC says "X in use"
                runwayText  = $", runway {tsRunway.text} in use";
                runwaySpeak = $", runway {tsRunway.speak} in use";

                // mark that the runway in use has been passed on
                TargetAircraft.AircraftStateFlags.hasReceivedRunwayInfo = true;
            }

            // The runway strings are empty when no runway is assigned, so this single template
            // covers both cases.
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                $"{callsignText},{greetingTrim} {ControllerAI.CommDetails.commName}{runwayText}, pass your message.",
                $"{callsignSpoken},{greetingTrim} {ControllerAI.CommDetails.commName}{runwaySpeak}, pass your message.");
        }

        protected override void BuildPilotPositionReport(Script script, CommonData commonData,
            Airport currentAirport, int distanceMiles, string direction, int altitude)
        {
            // --- ATIS / received-info clause ---
            string atisText = "";
            string atisSpeak = "";
            // The ATIS clause needs both an ATIS frequency and a non-empty information letter; the
            // display text uses the letter and the spoken text uses its phonetic form.
            bool atisReceived = currentAirport.hasAtisFrequency && !string.IsNullOrEmpty(currentAirport.atisInformationLetter);
            if (atisReceived)
            {
                atisText  = $", received {currentAirport.atisInformationLetter}";
                atisSpeak = $", received {currentAirport.atisInformationPhonetic}";
            }

            string qnh = $"{currentAirport.llmMetarData.QNH}";
            // QNH is offered only as a fallback when no ATIS was received and the formatted value
            // is non-empty; the spoken form spells it "Q N H" letter by letter.
            bool qnhReceivedText = !atisReceived && !string.IsNullOrEmpty(qnh);
            string qnhText  = qnhReceivedText ? $", QNH {qnh}" : "";
            string qnhSpeak = qnhReceivedText ? $", Q N H {qnh}" : "";

            // --- position string shared by both callsign variants ---
            string positionText  = $"{distanceMiles} miles to the {direction} of {currentAirport.name}";
            // By default the position is distance and direction from the airport, with the
            // distance in words for speech.
            string positionSpeak = $"{StringUtilities.NumberToWords(distanceMiles)} miles to the {direction} of {currentAirport.name}";

            // A designated inbound point found near the aircraft (search limit 15f) replaces the
            // distance/direction position entirely.
            AirportVRP nearestDesignatedPoint = AuInboundPointLookup.NearestDesignatedPoint(currentAirport, TargetAircraft, 15f);
            if (nearestDesignatedPoint != null)
            {
                float nearestMiles = TransformUtilities.WorldCoordDistanceMilesFloat(TargetAircraft.WorldPosition.worldCoord, nearestDesignatedPoint.VRP.Position);
                // Within 2.0 miles of the point only its name is used; farther out it becomes
                // "approaching" plus the name, so 1.5 miles gives the bare name and 4 miles gives
                // "approaching" plus the name.
                positionText = nearestMiles <= 2.0f
                    ? nearestDesignatedPoint.DisplayName
                    : $"approaching {nearestDesignatedPoint.DisplayName}";
                // The speech form reuses the display string, so no number-to-words conversion
                // applies to a designated point.
                positionSpeak = positionText;
            }

            // --- two variants: airframe name and ICAO type designator ---
            string fullCallsignText = TargetAircraft.AircraftData.AirframeName;
            string designatorText   = TargetAircraft.AircraftData.IcaoType;
            // The ICAO type is converted to its spoken form; when the type is empty the spoken
            // variant falls back to the airframe name, while the display variant keeps the empty
            // designator.
            string designatorSpeak  = !string.IsNullOrEmpty(designatorText) ? StringUtilities.ParseRegistrationToSpoken(designatorText).Trim() : fullCallsignText;

            pilotComm = script.NewPilotCommunication(false);
            // The action is created with empty text, and the two accepted phrasings are added
            // below as separate transmission phrases.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true, "", "");
            action.cacheTranscription = true;

            // Altitude is written as digits with "FT" for display and as words with "feet" for
            // speech; the QNH and ATIS clauses follow in that order, and at most one of them is
            // non-empty.
            action.transmission.NewPhrase(
                $"{fullCallsignText}, {positionText}, altitude {altitude}FT{qnhText}{atisText}, inbound, {callsignText}.",
                $"{fullCallsignText}, {positionSpeak}, altitude {StringUtilities.NumberToWords(altitude)} feet{qnhSpeak}{atisSpeak}, inbound, {callsignSpoken}.");

            // designator-form variant so players using the ICAO type still match
            action.transmission.NewPhrase(
                $"{designatorText}, {positionText}, altitude {altitude}FT{qnhText}{atisText}, inbound, {callsignText}.",
                $"{designatorSpeak}, {positionSpeak}, altitude {StringUtilities.NumberToWords(altitude)} feet{qnhSpeak}{atisSpeak}, inbound, {callsignSpoken}.");
            // This evaluator is created with default arguments and no keywords, so the report is
            // not checked element by element.
            evaluator = action.parseEntry.NewEvaluator();
        }

        protected override void BuildAfterPositionReport(Script script, CommonData commonData)
        {
            // the join type is picked before the clearance so its wording can be locked in
            EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(false);
            Airport currentAirport = ControllerAI.Airport;
            // The join type is decided here, before the clearance script exists, and passed in so
            // that script builds the wording for that one type.
            VFRJoinType joinType = DetermineBestJoinType(TargetAircraft, currentAirport, ControllerAI);
            evalComm.pushScriptOnStart = new AU_VFR_JoinClearanceWithAlternativesScript(
                TargetAircraft, ControllerAI, IsProxy, joinType);
        }
    }
}
