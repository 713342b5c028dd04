/*
 * Builds the "request traffic information" call to the tuned station at an uncontrolled field. It
 * recognises the call by "traffic information" or "any traffic" and returns
 * AerodromeServiceTrafficInfoRequest.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// VFR Aerodrome Service request-traffic-info action. Pilot asks the station
    /// what other traffic is around at an uncontrolled field.
    /// </summary>
    public class AerodromeServiceRequestTrafficInfoAction : VFRPlayerAction
    {
        public AerodromeServiceRequestTrafficInfoAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Request Traffic Information";
            actionLlmHint = "The pilot asks the uncontrolled-field station what other traffic is around. Phrases: 'request traffic information', 'any traffic', 'traffic information'.";
            passIfAnyEvaluatorsFound = true;

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Evaluated on each regeneration, so the prefix follows whichever controller is tuned
            // at that moment. With none tuned, only the callsign remains, as in "Callsign, request
            // traffic information."
            string userCommName = aircraft.TunedControllerAI != null
                ? StringUtilities.CapitalizeFirstLetterInAllWords(aircraft.TunedControllerAI.CommDetails.commName) + ", "
                : "";

            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    new TextSpeakPhrase(
                        userCommName + aircraft.AircraftData.CallsignText + ", request traffic information.",
                        userCommName + aircraft.AircraftData.CallsignSpoken + ", request traffic information.")
                }
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("traffic information", KeywordParseRule.Exact));
            // "any traffic" is not in the generated wording; it accepts the informal question
            // named in the hint.
            parseEvaluator.keywords.Add(new ParseKeyword("any traffic", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new AerodromeServiceTrafficInfoRequest(aircraft);
        }
    }
}
