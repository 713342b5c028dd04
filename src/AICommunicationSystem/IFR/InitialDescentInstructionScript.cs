/*
 * Builds the controller's "report ready for descent" call for an inbound IFR aircraft and the
 * pilot's replies. For ICAO phraseology the instruction text is left empty, and only the landing
 * runway and, when present, the altimeter setting go to the info box. Other regions get an
 * "expect" instruction from the shared initial descent builder. Whether that text is empty drives
 * capitalization, the readbacks and the verify reply. The player may acknowledge first; "Ready for
 * Descent" pushes the descent instruction script, and on completion the controller refreshes its
 * actions for this aircraft.
 */
using System;
using System.Text;
using static StringUtilities;
using static AICommunicationSystem.ScriptCommon;

namespace AICommunicationSystem.IFR
{
    public class InitialDescentInstructionScript : ScriptGenerator
    {
        public InitialDescentInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) :
            base(
                targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            string icao = TargetAircraft.FlightPlan.planDestinationIcao;
            // The destination ICAO must be a key of AirportsByIcao.
            Airport airport = commonData.AirportData.AirportsByIcao[icao];

            Phraseology phraseology = ControllerAI.Region;
            // Validation runs before the runway phrase below is built from planDestRunway.
            TargetAircraft.FlightPlan.GetAndValidateDestRunway(TargetAircraft, commonData,
                out bool destRunwayWasInvalid, true);
            TextSpeakPhrase textSpeakRunway =
                ReturnTextSpeakRunway(TargetAircraft.FlightPlan.planDestRunway,
                    TargetAircraft.AircraftData.Region);

            StringBuilder approachBuilder;
            StringBuilder approachBuilderSpoken;
            System.Collections.Generic.List<InfoBoxItemData.InfoBoxData> infoBoxData;

            if (phraseology == Phraseology.ICAO)
            {
                (string altimeterWord, TextSpeakPhrase altString) =
                    StringUtilities.ReturnAltimeterParsed(airport.metar, phraseology);

                approachBuilder = new StringBuilder(string.Empty);
                approachBuilderSpoken = new StringBuilder(string.Empty);

                infoBoxData = new System.Collections.Generic.List<InfoBoxItemData.InfoBoxData>
                {
                    new InfoBoxItemData.InfoBoxData("Landing Runway", textSpeakRunway.text)
                };
                // An empty altimeter text adds no info box row, which leaves only the landing
                // runway.
                if (!string.IsNullOrEmpty(altString.text))
                    infoBoxData.Add(new InfoBoxItemData.InfoBoxData(altimeterWord, altString.text));
            }
            else
            {
                (approachBuilder, approachBuilderSpoken, infoBoxData) =
                    ReturnInitialDescentInstruction(TargetAircraft, airport, textSpeakRunway,
                        commonData);
            }


            // This is true only outside ICAO phraseology, when the builder returned text; the ICAO
            // branch always leaves both builders empty.
            bool addedExpectOrVectorInstruction = approachBuilder.Length > 0;

            string expectWithTrailingSpace =
                addedExpectOrVectorInstruction ? $"{approachBuilder} " : string.Empty;
            string expectWithTrailingSpaceSpoken =
                addedExpectOrVectorInstruction ? $"{approachBuilderSpoken} " : string.Empty;
            // This form is used where the instruction opens the pilot's sentence, so its first
            // letter is capitalized and a comma separates it from the rest.
            string expectWithComma = addedExpectOrVectorInstruction
                ? $"{CapitalizeFirstInSentence(approachBuilder.ToString())}, "
                : string.Empty;
            string expectWithCommaSpoken = addedExpectOrVectorInstruction
                ? $"{CapitalizeFirstInSentence(approachBuilderSpoken.ToString())}, "
                : string.Empty;

            // The capital letter depends on what comes before it. After the instruction text it
            // starts a new sentence ("callsign, <instruction> Report ready for descent."). With no
            // instruction it follows the callsign comma directly ("callsign, report ready for
            // descent.").
            string pilotReadyForDescentResponse;
            if (phraseology == Phraseology.ICAO)
                pilotReadyForDescentResponse = addedExpectOrVectorInstruction
                    ? "Call when ready for descent."
                    : "call when ready for descent.";
            else
                pilotReadyForDescentResponse = addedExpectOrVectorInstruction
                    ? "Report ready for descent."
                    : "report ready for descent.";

            // The same capitalization rule applies to the verify reply given by both evaluators
            // below.
            string atcVerifyWithCallSignSuffix = addedExpectOrVectorInstruction
                ? $"Verify ready for descent."
                : $"verify ready for descent.";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {expectWithTrailingSpace}{pilotReadyForDescentResponse}",
                $"{callsignSpoken}, {expectWithTrailingSpaceSpoken}{pilotReadyForDescentResponse}");
            
            foreach (InfoBoxItemData.InfoBoxData infoBox in infoBoxData)
                atcComm.infoBoxItemData.NewInfoBoxItem(infoBox.title, infoBox.info);

            pilotComm = script.NewPilotCommunication();

            // Only the player gets a separate acknowledgement choice; the "Ready for Descent"
            // action below is added for every aircraft.
            if (TargetAircraft.IsPlayer)
            {
                action = pilotComm.NewAction(TargetAircraft, commonData, acknowledgeInstruction);
                action.clearFailedEvaluators = true;

                // With an instruction, the readback repeats it before "call when ready"; without
                // one, it is a plain "Wilco".
                if (addedExpectOrVectorInstruction)
                    action.transmission.NewPhrase(
                        $"{expectWithComma}call when ready, {callsignText}.",
                        $"{expectWithCommaSpoken}call when ready, {callsignSpoken}.");
                else
                    action.transmission.NewPhrase(
                        $"Wilco, {callsignText}.",
                        $"Wilco, {callsignSpoken}.");

                // Besides "wilco", "roger" and "call when ready", close variants such as "will
                // go", "wilko" and "call 1 ready" are accepted, along with the bare word "call".
                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword("wilco", KeywordParseRule.Exact);
                evaluator.NewKeyword("roger", KeywordParseRule.Exact);
                evaluator.NewKeyword("will co", KeywordParseRule.Exact);
                evaluator.NewKeyword("will go", KeywordParseRule.Exact);
                evaluator.NewKeyword("wilko", KeywordParseRule.Exact);
                evaluator.NewKeyword("let you know", KeywordParseRule.Exact);
                evaluator.NewKeyword("let know", KeywordParseRule.Exact);
                evaluator.NewKeyword("call when ready", KeywordParseRule.Exact);
                evaluator.NewKeyword("call 1 ready", KeywordParseRule.Exact);
                evaluator.NewKeyword("we will call", KeywordParseRule.Exact);
                evaluator.NewKeyword("call", KeywordParseRule.Exact);

                evaluator.atcResponse.NewPhrase($"{callsignText}, {expectWithTrailingSpace}{atcVerifyWithCallSignSuffix}",
                    $"{callsignSpoken}, {expectWithTrailingSpaceSpoken}{atcVerifyWithCallSignSuffix}");
            }

            action = pilotComm.NewAction(TargetAircraft, commonData, "Ready for Descent");
            action.clearFailedEvaluators = true;

            if (addedExpectOrVectorInstruction)
                action.transmission.NewPhrase(
                    $"{expectWithComma}ready for descent, {callsignText}.",
                    $"{expectWithCommaSpoken}ready for descent, {callsignSpoken}.");
            else
                action.transmission.NewPhrase(
                    $"Ready for descent, {callsignText}.",
                    $"Ready for descent, {callsignSpoken}.");

            // This accepts loose forms such as "ready descend" and the bare "now".
            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword("ready for descent", KeywordParseRule.Exact);
            evaluator.NewKeyword("ready 4 descent", KeywordParseRule.Exact);
            evaluator.NewKeyword("ready descent", KeywordParseRule.Exact);
            evaluator.NewKeyword("ready descend", KeywordParseRule.Exact);
            evaluator.NewKeyword("ready to descend", KeywordParseRule.Exact);
            evaluator.NewKeyword("ready now", KeywordParseRule.Exact);
            evaluator.NewKeyword("now", KeywordParseRule.Exact);

            evaluator.atcResponse.NewPhrase($"{callsignText}, {expectWithTrailingSpace}{atcVerifyWithCallSignSuffix}",
                $"{callsignSpoken}, {expectWithTrailingSpaceSpoken}{atcVerifyWithCallSignSuffix}");

            // Reporting ready hands over to the descent instruction script, which is constructed
            // with false.
            action.pushScriptOnSuccess =
                new DescentInstructionScript(TargetAircraft, ControllerAI, IsProxy, false);

            return script;
        }

        /// <summary>
        /// This override refreshes the controller's actions for this aircraft in place of the base
        /// completion handler, which is not called.
        /// </summary>
        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
