/*
 * Builds the controller's arrival clearance for an aircraft inbound to its destination, followed
 * by the pilot's readback choices. GenerateScript first validates the destination runway. It then
 * picks one of four phrasings from the region phraseology, whether a STAR is filed and two
 * aircraft state flags, building the text, spoken and info-box versions together. For a non-ICAO
 * aircraft that has already had its initial instruction, an "advise ready to copy" exchange comes
 * before the clearance. The pilot can accept the clearance or request a different runway, and the
 * request pushes a runway change script.
 */
using System;
using System.Collections.Generic;
using System.Text;
using static StringUtilities;
using static AICommunicationSystem.ScriptCommon;
using Random = UnityEngine.Random;

namespace AICommunicationSystem.IFR
{
    public class ExpectStarInstructionScript : ScriptGenerator
    {
        public ExpectStarInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(
            targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            Script script = new Script(OnScriptComplete);

            string icao = TargetAircraft.FlightPlan.planDestinationIcao;
            // The destination ICAO must be a key of AirportsByIcao, because every later branch
            // reads runway and approach data from this airport.
            Airport airport = commonData.AirportData.AirportsByIcao[icao];
            
            Phraseology phraseology = ControllerAI.Region;

            // The validated runway is written back into the flight plan before any phrase reads
            // planDestRunway, so the spoken runway, the info box and the approach type all use the
            // same value.
            TargetAircraft.FlightPlan.planDestRunway =
                TargetAircraft.FlightPlan.GetAndValidateDestRunway(
                    TargetAircraft, commonData, out var destRunwayWasInvalid, true);
            
            // When the filed runway was rejected, the approach is regenerated for this airport
            // before the approach name or STAR phrases below are read.
            if (destRunwayWasInvalid)
                Singleton<FlightPlanningUtilities>.main.RegenerateApproach(airport, TargetAircraft, commonData,
                    false, false);

            TextSpeakPhrase textSpeakRunway =
                ReturnTextSpeakRunway(TargetAircraft.FlightPlan.planDestRunway,
                    TargetAircraft.AircraftData.Region);

            bool isIcao = phraseology == Phraseology.ICAO;
            bool icaoNoStar = isIcao && !TargetAircraft.FlightPlan.planHasStar;
            // Both flags must be set. hasSpokenClearedStar is set at the end of this method
            // whenever a STAR is filed, so a later call for the same aircraft, once its descent
            // has changed, counts as a reclearance.
            bool alreadyHasInitialInstruction =
                flags.hasChangedDescent && flags.hasSpokenClearedStar;
            // Only non-ICAO aircraft with a filed STAR repeat their existing STAR here; ICAO
            // aircraft with a STAR take the first branch below instead and get "recleared".
            bool useReclearanceOldStar = !isIcao && TargetAircraft.FlightPlan.planHasStar &&
                                         alreadyHasInitialInstruction;

            StringBuilder starBuilder;
            StringBuilder starBuilderSpoken;
            List<InfoBoxItemData.InfoBoxData> infoBoxData;
            // The branches are checked in this order: ICAO with STAR, ICAO without STAR, non-ICAO
            // reclearance, and otherwise the shared initial descent builder. That last case covers
            // every non-ICAO aircraft without a STAR or without both flags. The instruction word
            // chosen further down follows the same order and must stay in step with it.
            if (isIcao && TargetAircraft.FlightPlan.planHasStar)
            {
                TextSpeakPhrase icaoStarName = TargetAircraft.FlightPlan.assignedStar.ProcedureName;
                starBuilder =
                    new StringBuilder($"{icaoStarName.text} arrival, runway {textSpeakRunway.text}");
                starBuilderSpoken =
                    new StringBuilder($"{icaoStarName.speak} arrival, runway {textSpeakRunway.speak}");
                infoBoxData = new List<InfoBoxItemData.InfoBoxData>
                    {
                        new InfoBoxItemData.InfoBoxData("STAR", icaoStarName.text),
                        new InfoBoxItemData.InfoBoxData("Arrival Runway", textSpeakRunway.text)
                    };
            }
            else if (icaoNoStar)
            {
                // Only the Procedure approach type takes the flight plan's named approach; every
                // other approach type gets the generated "visual approach runway" wording and a
                // "Visual" info box entry.
                bool isVisual = TargetAircraft.ReturnApproachType(airport, TargetAircraft.FlightPlan.planDestRunway) ==
                                Airport.ApproachType.Procedure;
                if (isVisual)
                {
                    TextSpeakPhrase icaoApproachName = TargetAircraft.FlightPlan.approachName;
                    starBuilder = new StringBuilder(icaoApproachName.text);
                    starBuilderSpoken = new StringBuilder(icaoApproachName.speak);
                    infoBoxData = new List<InfoBoxItemData.InfoBoxData>
                        {
                            new InfoBoxItemData.InfoBoxData("Approach", icaoApproachName.text),
                            new InfoBoxItemData.InfoBoxData("Arrival Runway", textSpeakRunway.text)
                        };
                }
                else
                {
                    starBuilder = new StringBuilder($"visual approach runway {textSpeakRunway.text}");
                    starBuilderSpoken = new StringBuilder($"visual approach runway {textSpeakRunway.speak}");
                    infoBoxData = new List<InfoBoxItemData.InfoBoxData>
                        {
                            new InfoBoxItemData.InfoBoxData("Approach", "Visual"),
                            new InfoBoxItemData.InfoBoxData("Arrival Runway", textSpeakRunway.text)
                        };
                }
            }
            else if (useReclearanceOldStar)
            {
                // This is the same wording as the ICAO STAR branch, but it is spoken with no
                // instruction word in front.
                TextSpeakPhrase nonIcaoOldStarName = TargetAircraft.FlightPlan.assignedStar.ProcedureName;
                starBuilder =
                    new StringBuilder($"{nonIcaoOldStarName.text} arrival, runway {textSpeakRunway.text}");
                starBuilderSpoken =
                    new StringBuilder($"{nonIcaoOldStarName.speak} arrival, runway {textSpeakRunway.speak}");
                infoBoxData = new List<InfoBoxItemData.InfoBoxData>
                    {
                        new InfoBoxItemData.InfoBoxData("STAR", nonIcaoOldStarName.text),
                        new InfoBoxItemData.InfoBoxData("Arrival Runway", textSpeakRunway.text)
                    };
            }
            else
            {
                (starBuilder, starBuilderSpoken, infoBoxData) =
                    ReturnInitialDescentInstruction(TargetAircraft, airport, textSpeakRunway,
                        commonData);
            }

            // It stays empty in every path here, so it adds nothing between the callsign and the
            // instruction word.
            string replyBackText = string.Empty;

            // Example: a non-ICAO aircraft with both flags set but no STAR still gets this reroute
            // preamble, then an "expect" instruction from the initial descent builder.
            if (alreadyHasInitialInstruction && !isIcao)
            {
                atcComm = script.NewAtcCommunication();
                // Two phrasings are added to the same ATC transmission.
                atcComm.transmission.NewPhrase($"{callsignText}, amendment to your route advise ready to copy.",
                    $"{callsignSpoken}, amendment to your route advise ready to copy.");
                atcComm.transmission.NewPhrase($"{callsignText}, I have a traffic management reroute for you, advise ready to copy.",
                    $"{callsignSpoken}, I have a traffic management reroute for you, advise ready to copy.");

                string genericAck = ReturnGenericAcknowledge();

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.readyToCopy);
                action.clearFailedEvaluators = true;
                action.transmission.NewPhrase(
                    $"{CapitalizeFirstInSentence(genericAck)}, ready to copy, {callsignText}.",
                    $"{CapitalizeFirstInSentence(genericAck)}, ready to copy, {callsignSpoken}.");

                // passOnAnyResponse lets any pilot reply to the preamble advance to the clearance
                // that follows.
                evaluator = action.parseEntry.NewEvaluator();
                evaluator.passOnAnyResponse =
                    true;
            }

            // Example: ICAO with a STAR and both flags set gives "recleared", so the ATC line
            // reads "callsign, recleared <star> arrival, runway <rwy>.". A non-ICAO reclearance
            // gives an empty word, so the line reads "callsign, <star> arrival, runway <rwy>.".
            string instructionWord; 
            if (isIcao && TargetAircraft.FlightPlan.planHasStar)
                instructionWord = alreadyHasInitialInstruction ? "recleared" : "cleared";
            else if (icaoNoStar)
                instructionWord = "vectoring for";
            else if (useReclearanceOldStar)
                instructionWord = string.Empty;
            else
                instructionWord = "expect";
            
            string instructionWordCapitalized = CapitalizeFirstInSentence(instructionWord);

            // The trailing space is added only when there is a word, so an empty instruction word
            // leaves no double space after the callsign comma. The capitalized form gets the same
            // treatment for the pilot readback, where it opens the sentence.
            string instructionWithTrailingSpace = string.IsNullOrEmpty(instructionWord) ? string.Empty : instructionWord + " ";
            string instructionWordCapitalizedWithTrailingSpace = string.IsNullOrEmpty(instructionWordCapitalized) ? string.Empty : instructionWordCapitalized + " ";
            
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {replyBackText}{instructionWithTrailingSpace}{starBuilder}.",
                $"{callsignSpoken}, {replyBackText}{instructionWithTrailingSpace}{starBuilderSpoken}.");
            // The info box items go on the clearance transmission only, not on the reroute
            // preamble.
            foreach (InfoBoxItemData.InfoBoxData infoBox in infoBoxData)
                atcComm.infoBoxItemData.NewInfoBoxItem(infoBox.title, infoBox.info);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Accept Clearance");
            action.clearFailedEvaluators = true;
            action.transmission.NewPhrase(
                $"{instructionWordCapitalizedWithTrailingSpace}{starBuilder}, {callsignText}.",
                $"{instructionWordCapitalizedWithTrailingSpace}{starBuilderSpoken}, {callsignSpoken}.");

            // The readback is checked against the instruction words and "arrival" or "landing";
            // the reply set on this evaluator is "verify instruction".
            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword("expect", KeywordParseRule.Exact);
            evaluator.NewKeyword("cleared", KeywordParseRule.Exact);
            evaluator.NewKeyword("recleared", KeywordParseRule.Exact);
            evaluator.NewKeyword("vectoring", KeywordParseRule.Exact);
            evaluator.NewKeyword("arrival", KeywordParseRule.Exact);
            evaluator.NewKeyword("landing", KeywordParseRule.Exact);

            evaluator.atcResponse.NewPhrase($"{callsignText}, verify instruction.",
                $"{callsignSpoken}, verify instruction.");

            // This is a second choice on the same pilot communication, offered alongside accepting
            // the clearance.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Request Different Runway");
            action.clearFailedEvaluators = true;
            action.transmission.NewPhrase($"Can we get a different runway, please? {callsignText}.",
                $"Can we get a different runway, please? {callsignSpoken}.");

            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword("request", KeywordParseRule.Exact);
            evaluator.NewKeyword("different runway", KeywordParseRule.Exact);
            evaluator.NewKeyword("can we get", KeywordParseRule.Exact);

            // A successful request hands control to the runway change script.
            action.pushScriptOnSuccess =
                new RequestRunwayChangeEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, true, false);

            // The flag is set while the script is being generated, before any of its transmissions
            // run. Aircraft without a STAR never set it, so they never meet the reclearance
            // condition.
            if (TargetAircraft.FlightPlan.planHasStar)
                flags.hasSpokenClearedStar = true;

            return script;
        }
    }
}
