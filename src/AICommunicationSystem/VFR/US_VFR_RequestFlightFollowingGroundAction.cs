/*
 * Builds the pilot action for asking for flight following while still on the ground. The
 * constructor sets the menu label and hint text, RegenerateAction builds one text and spoken
 * phrase pair from the callsign plus one keyword evaluator, and ReturnRequest hands back a
 * VFR_GroundFlightFollowingRequest for the aircraft.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    // Ground request for VFR flight following before departure.
    public class US_VFR_RequestFlightFollowingGroundAction : VFRPlayerAction
    {
        public US_VFR_RequestFlightFollowingGroundAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Flight Following";
            actionLlmHint = "The pilot requests VFR flight following (radar advisory) before departure, to be pre-coordinated on the ground.";
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            // Unlike the taxi actions, this phrase names no station, only the callsign.
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
            {
                new TextSpeakPhrase(
                    aircraft.AircraftData.CallsignText + ", request flight following.",
                    aircraft.AircraftData.CallsignSpoken + ", request flight following.")
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            // The keywords run from the full phrase down to single words, so a transcript that
            // says only "following" or "advisories" still contains a keyword of this evaluator.
            parseEvaluator.keywords.Add(new ParseKeyword("flight following", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("following", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("advisories", KeywordParseRule.Exact));

            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_GroundFlightFollowingRequest(aircraft);
        }
    }
}
