/*
 * Defines a hidden action for a pilot who reports a medical emergency on board. It holds a fixed
 * callsign message and an evaluator of four exact keywords, and it yields a
 * ReportMedicalEmergencyRequest for the same aircraft.
 */
using System.Collections.Generic;

namespace AICommunicationSystem
{
    public class MedicalEmergencyReportAction : PlayerAction
    {
        public MedicalEmergencyReportAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report Medical Emergency";
            actionLlmHint = "The pilot is reporting a medical emergency on board the aircraft. Common phrases: 'We have a medical emergency on board.', 'Medical emergency on board.'.";
            // Set to false against the base default of true, which leaves the action out of the
            // shown list.
            showAction = false;

            RegenerateAction();
        }
        public override void RegenerateAction()
        {
            // Rebuilt from the current callsign each time RegenerateAction runs.
            transmission = new Transmission
            {
                textSpeakPhrases = new List<TextSpeakPhrase>
                {
                    new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}, report medical emergency onboard.", $"{aircraft.AircraftData.CallsignSpoken}, report medical emergency onboard."),
                }
            };

            ParseEvaluator eval0 = new ParseEvaluator();
            // "medical emergency" appears inside each of the other three keywords, yet all four
            // are kept as separate entries.
            eval0.keywords.Add(new ParseKeyword("report medical emergency", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("medical emergency", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("we have a medical emergency", KeywordParseRule.Exact));
            eval0.keywords.Add(new ParseKeyword("we got a medical emergency", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(eval0);
        }
        public override AtcRequestBase ReturnRequest()
        {
            return new ReportMedicalEmergencyRequest(aircraft);
        }
    }
}
