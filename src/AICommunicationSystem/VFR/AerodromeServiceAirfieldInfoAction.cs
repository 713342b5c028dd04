using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// VFR Aerodrome Service airfield information action. The pilot asks the station for
    /// the runway in use, wind, QNH and traffic.
    /// </summary>
    public class AerodromeServiceAirfieldInfoAction : VFRPlayerAction
    {
        public AerodromeServiceAirfieldInfoAction(Aircraft aircraft, CommonData commonData)
            : base(aircraft, commonData)
        {
            actionName = "Request Airfield Information";
            actionLlmHint = "The pilot asks an uncontrolled field's radio or information station for the airfield information (runway in use, wind, QNH, traffic). Phrases: 'request airfield information', 'request airfield details', 'request field information'.";
            passIfAnyEvaluatorsFound = true;

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // The call is prefixed with the station name only when a station is tuned.
            string userCommName = aircraft.TunedControllerAI != null
                ? StringUtilities.CapitalizeFirstLetterInAllWords(aircraft.TunedControllerAI.CommDetails.commName) + ", "
                : "";

            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>()
                {
                    new TextSpeakPhrase(
                        userCommName + aircraft.AircraftData.CallsignText + ", request airfield information.",
                        userCommName + aircraft.AircraftData.CallsignSpoken + ", request airfield information.")
                }
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("airfield information", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("airfield details", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("field information", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("airfield info", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new AerodromeServiceAirfieldInfoRequest(aircraft);
        }
    }
}
