
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Generates the non-circuit VFR arrival clearance script.
    ///
    /// Uses the airport's vfrZoneEntryAlt for the altitude and includes
    /// the runway assignment so the pilot knows what to expect.
    /// </summary>
    public class AU_VFR_ArrivalClearanceScript : ScriptGenerator
    {
        // the sequencer passes in the "number N" prefix and spoken twin
        private readonly string sequenceText;
        /// <summary>
        /// Both parts, text and spoken, are added straight after the runway, so the sequencer must
        /// supply any leading comma itself or pass empty strings.
        /// </summary>
        private readonly string sequenceSpeak;
        // set when the clearance is issued straight after the position check, so the position isn't repeated
        private readonly bool alreadyIdentified;

        public AU_VFR_ArrivalClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string sequenceText, string sequenceSpeak, bool alreadyIdentified = false)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.sequenceText = sequenceText;
            this.sequenceSpeak = sequenceSpeak;
            this.alreadyIdentified = alreadyIdentified;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            Airport currentAirport = ControllerAI.Airport;

            // the sequencer pre-assigns the runway and the controller repeats it here, so no re-assignment
            string runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
            // The runway is read as already assigned, so it must be set before this script is
            // generated.
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);

            // present position, for the "identified ..." part
            var (positionShort, positionLong) = VFR_PassMessageForServiceAction.ResolvePresentPosition(TargetAircraft);

            // altimeter setting, appended only when available
            TextSpeakPhrase tsQnh = StringUtilities.ReturnAltimeterParsed(currentAirport.metar, currentAirport.region).Item2;
            // The altimeter clause is left out of the clearance, the readback and the info box
            // whenever no altimeter could be parsed from the METAR.
            bool hasQnh = !string.IsNullOrEmpty(tsQnh.text);
            string qnhText  = hasQnh ? ", " + tsQnh.text : "";
            string qnhSpeak = hasQnh ? ", " + tsQnh.speak : "";

            int altitude = currentAirport.vfrZoneEntryAlt;
            // The altitude is shown as digits in the text and as words in speech, so 1500 gives
            // "1500" and "one thousand five hundred" or whatever NumberToWords returns.
            string altitudeWords = StringUtilities.NumberToWords(altitude);

            // position came from the check, so it's not repeated here
            string identifyText = alreadyIdentified ? "" : $"identified {positionShort}. ";
            // The same flag decides both the text and the spoken form, so the displayed and spoken
            // lines never disagree about the position.
            string identifySpeak = alreadyIdentified ? "" : $"identified {positionLong}. ";

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {identifyText}Cleared to {currentAirport.name}, not above {altitude} feet, expect runway {tsRunway.text}{sequenceText}{qnhText}. Report field in sight.",
                $"{callsignSpoken}, {identifySpeak}Cleared to {currentAirport.name}, not above {altitudeWords} feet, expect runway {tsRunway.speak}{sequenceSpeak}{qnhSpeak}. Report field in sight.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Airways Clearance", $"Cleared to<br>{currentAirport.name}");
            atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", $"Not above<br>{altitude} ft");
            atcComm.infoBoxItemData.NewInfoBoxItem("Expect Runway", tsRunway.text);
            if (hasQnh)
            {
                // The "QNH " prefix is removed because the box title already says QNH.
                atcComm.infoBoxItemData.NewInfoBoxItem("QNH", tsQnh.text.Replace("QNH ", ""));
            }
            atcComm.infoBoxItemData.NewInfoBoxItem("Report", "Field in sight");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(
                TargetAircraft, commonData, "Readback", true,
                $"Cleared to {currentAirport.name}, not above {altitude} feet, runway {tsRunway.text}{qnhText}, {callsignText}.",
                $"Cleared to {currentAirport.name}, not above {altitudeWords} feet, runway {tsRunway.speak}{qnhSpeak}, {callsignSpoken}.");

            // not above altitude
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The readback must contain the exact altitude number. If it does not, ATC asks for
            // "not above" to be read back.
            evaluator.NewKeyword($"{altitude}", KeywordParseRule.NumericExact, "", "");
            evaluator.atcResponse.NewPhrase(
                $"readback not above {altitude} feet",
                $"readback not above {altitudeWords} feet");

            // expect runway
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // A null runway phrase falls back to an empty keyword instead of throwing.
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact, "", "");
            evaluator.atcResponse.NewPhrase("expect runway " + tsRunway.text, "expect runway " + tsRunway.speak);

            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
