/*
 * Builds the inbound pilot's "request join" call, prefixed with the tuned station's name when a
 * controller is tuned. It recognises the call by "join" or "inbound" and returns
 * AerodromeServiceJoinRequest.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// VFR Aerodrome Service request-join action. Inbound pilot asks for
    /// joining information.
    /// </summary>
    public class AerodromeServiceRequestJoinAction : VFRPlayerAction
    {
        public AerodromeServiceRequestJoinAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Request Join";
            actionLlmHint = "The pilot inbound to an uncontrolled field requests joining information. Phrases: 'request join', 'inbound', 'request joining information'.";
            passIfAnyEvaluatorsFound = true;

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The station name is capitalised word by word and followed by a comma. With no tuned
            // controller the call starts at the callsign, as in "Callsign, request join."
            string userCommName = aircraft.TunedControllerAI != null
                ? StringUtilities.CapitalizeFirstLetterInAllWords(aircraft.TunedControllerAI.CommDetails.commName) + ", "
                : "";

            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    new TextSpeakPhrase(
                        userCommName + aircraft.AircraftData.CallsignText + ", request join.",
                        userCommName + aircraft.AircraftData.CallsignSpoken + ", request join.")
                }
            };

            // "inbound" is accepted even though the generated call does not contain it, matching
            // the phrases listed in the hint.
            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("join", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("inbound", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new AerodromeServiceJoinRequest(aircraft);
        }
    }
}
