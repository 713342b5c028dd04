/*
 * Overhead report for the airfield: one "{callsign}, overhead" phrase, three overhead keywords,
 * and a VFR_ReportOverheadRequest from ReturnRequest.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    public class VFR_ReportOverheadAction : VFRPlayerAction
    {
        public VFR_ReportOverheadAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Report Overhead";
            actionLlmHint = "The pilot is reporting that they are overhead the airfield. Common phrases: 'Overhead.','Reporting overhead.','Report overhead'.";
            passIfAnyEvaluatorsFound = true;
            // Built after the hint and flag are set; no priority is assigned.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>
            {
                new TextSpeakPhrase(
                    $"{aircraft.AircraftData.CallsignText}, overhead.",
                    $"{aircraft.AircraftData.CallsignSpoken}, overhead.")
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("overhead", KeywordParseRule.Exact));
            // Longer report wordings are registered alongside the bare word "overhead".
            parseEvaluator.keywords.Add(new ParseKeyword("report overhead", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("reporting overhead", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Only the aircraft is passed on; the request carries no extra data.
            return new VFR_ReportOverheadRequest(aircraft);
        }
    }
}
